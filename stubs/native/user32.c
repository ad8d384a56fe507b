/* Stand-in for the Win32 window calls (user32) WindowFix makes: one visible top-level game window for this process. */
#include <stdint.h>
#include <unistd.h>

typedef int BOOL;
typedef int (*WNDENUMPROC)(void *hwnd, intptr_t lparam);

enum { GWL_STYLE = -16, GWL_EXSTYLE = -20 };
#define WS_POPUP 0x80000000u
#define WS_VISIBLE 0x10000000u

static struct { uint32_t style, exstyle; } window = { WS_POPUP | WS_VISIBLE, 0 };
static const char class_name[] = "UnityWndClass";

static int valid(void *hwnd) { return hwnd == (void *)&window; }

BOOL EnumWindows(WNDENUMPROC proc, intptr_t lparam) { proc(&window, lparam); return 1; }

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    if (!valid(hwnd)) return 0;
    if (pid) *pid = (uint32_t)getpid();
    return (uint32_t)getpid();
}

BOOL IsWindowVisible(void *hwnd) { return valid(hwnd) && (window.style & WS_VISIBLE) != 0; }

/* Copies the class name as UTF-16, as the wide Win32 call does; returns the characters copied. */
int GetClassNameW(void *hwnd, uint16_t *buf, int max)
{
    if (!valid(hwnd) || !buf || max <= 0) return 0;
    int n = 0;
    for (; class_name[n] && n < max - 1; n++) buf[n] = (uint16_t)class_name[n];
    buf[n] = 0;
    return n;
}

static uint32_t *field(void *hwnd, int index)
{
    if (!valid(hwnd)) return 0;
    return index == GWL_STYLE ? &window.style : index == GWL_EXSTYLE ? &window.exstyle : 0;
}

int32_t GetWindowLongW(void *hwnd, int index) { uint32_t *f = field(hwnd, index); return f ? (int32_t)*f : 0; }

/* Returns the previous value, as Win32 does. */
int32_t SetWindowLongW(void *hwnd, int index, int32_t value)
{
    uint32_t *f = field(hwnd, index);
    if (!f) return 0;
    int32_t old = (int32_t)*f;
    *f = (uint32_t)value;
    return old;
}

BOOL SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, uint32_t flags) { return valid(hwnd); }
