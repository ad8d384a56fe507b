using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using PokemonTCGLiveAccessibility.Util;

namespace PokemonTCGLiveAccessibility
{
    /// <summary>
    /// Keeps the game's top-level window a normal overlapped app window (caption, frame, taskbar
    /// entry) instead of a borderless popup, so the screen reader treats it as an application.
    /// Both mods call Tick once per frame; the style is re-checked every few frames and re-applied
    /// when something reset it.
    /// </summary>
    internal sealed class WindowFix
    {
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        private const uint WS_POPUP = 0x80000000u;
        private const uint WS_OVERLAPPEDWINDOW = 0x00CF0000u;
        private const uint WS_EX_TOOLWINDOW = 0x00000080u;
        private const uint WS_EX_APPWINDOW = 0x00040000u;
        private const uint WS_EX_NOACTIVATE = 0x08000000u;
        private const uint SWP_FLAGS = 0x0001u | 0x0002u | 0x0004u | 0x0010u | 0x0020u; // NOSIZE|NOMOVE|NOZORDER|NOACTIVATE|FRAMECHANGED
        // Unity's player window class.
        private const string GameWindowClass = "UnityWndClass";
        private const int CheckInterval = 30;

        private IntPtr _window = IntPtr.Zero;
        private int _frames;
        private int _reapplied;
        private bool _failed;

        [DllImport("user32", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

        [DllImport("user32", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong(IntPtr hWnd, int index);

        [DllImport("user32", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong(IntPtr hWnd, int index, int newValue);

        [DllImport("user32", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// Cheap per-frame call: only every CheckInterval-th frame does any window work. Until the
        /// window is found, each check searches for it again. A missing user32 disables the fix.
        /// </summary>
        public void Tick()
        {
            if (_failed || _frames++ % CheckInterval != 0) return;
            try
            {
                if (_window == IntPtr.Zero)
                {
                    _window = FindGameWindow();
                    if (_window == IntPtr.Zero) return;
                    Log.Info($"WindowFix: game window 0x{_window.ToInt64():X}");
                }
                Apply();
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                _failed = true;
                Log.Warn($"WindowFix: window calls unavailable ({e.Message}); window style left as is");
            }
        }

        private void Apply()
        {
            uint style = (uint)GetWindowLong(_window, GWL_STYLE);
            uint ex = (uint)GetWindowLong(_window, GWL_EXSTYLE);
            uint newStyle = (style & ~WS_POPUP) | WS_OVERLAPPEDWINDOW;
            uint newEx = (ex & ~(WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE)) | WS_EX_APPWINDOW;
            if (newStyle == style && newEx == ex) return;
            SetWindowLong(_window, GWL_STYLE, (int)newStyle);
            SetWindowLong(_window, GWL_EXSTYLE, (int)newEx);
            // The frame only picks up the new style after SetWindowPos with FRAMECHANGED; size,
            // position, z-order and activation stay as they are.
            SetWindowPos(_window, IntPtr.Zero, 0, 0, 0, 0, SWP_FLAGS);
            // The first change is the expected one; later ones mean the game reset the style. Resets
            // are logged the first time and then every 100th time.
            if (_reapplied++ == 0)
                Log.Info($"WindowFix: style 0x{style:X8} -> 0x{newStyle:X8}, exstyle 0x{ex:X8} -> 0x{newEx:X8}");
            else if (_reapplied % 100 == 2)
                Log.Warn($"WindowFix: style reset to 0x{style:X8}, exstyle 0x{ex:X8}; re-applied ({_reapplied - 1} resets)");
        }

        /// <summary>First visible top-level window of this process with Unity's window class.</summary>
        private static IntPtr FindGameWindow()
        {
            uint pid = (uint)Process.GetCurrentProcess().Id;
            IntPtr found = IntPtr.Zero;
            var name = new StringBuilder(256);
            EnumWindows((hWnd, _) =>
            {
                GetWindowThreadProcessId(hWnd, out uint owner);
                if (owner != pid || !IsWindowVisible(hWnd)) return true;
                name.Clear();
                GetClassName(hWnd, name, name.Capacity);
                if (!name.ToString().StartsWith(GameWindowClass, StringComparison.Ordinal)) return true;
                found = hWnd;
                return false;
            }, IntPtr.Zero);
            return found;
        }
    }
}
