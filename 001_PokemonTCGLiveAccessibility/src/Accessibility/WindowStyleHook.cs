/*
 * Finds this process's game window, forces it to carry normal top-level application window styles,
 * and subclasses its window procedure. Attach can be called repeatedly: it locates the window
 * once, logs diagnostics once, rechecks the styles on every call and installs the hook once.
 * Detach restores the previous procedure only while the hook is still the active one. The hook
 * state lives in static fields shared by all instances, while the window handle, one-time flags
 * and logging counters are per instance. The hook forwards every message to the original procedure
 * except WM_GETOBJECT, which it logs a few times and answers with default handling.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using MelonLoader;
using Localization2;

namespace Accessibility
{
    internal sealed class WindowStyleHook
    {
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// EnumWindows callback state: it records the first visible window of ProcessId whose class
        /// name starts with StringTable.DN(), and returns false to stop the enumeration once that
        /// window is found.
        /// </summary>
        private sealed class ProcessWindowFinder
        {
            public uint ProcessId;
            public IntPtr FoundWindow;

            internal bool OnEnumWindowForProcess(IntPtr hWnd, IntPtr lParam)
            {
                WindowStyleHook.GetWindowThreadProcessId(hWnd, out uint processId);
                if (processId != ProcessId)
                    return true;
                if (!WindowStyleHook.IsWindowVisible(hWnd))
                    return true;
                // The buffer capacity is passed as the maximum length, so longer class names are
                // truncated rather than overflowing the buffer.
                StringBuilder className = new StringBuilder(256);
                WindowStyleHook.GetClassName(hWnd, className, className.Capacity);
                if (className.ToString().StartsWith(StringTable.DN(), StringComparison.Ordinal))
                {
                    FoundWindow = hWnd;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Logs handle, visibility, class name, title and both style words for every top-level
        /// window of ProcessId, visible or not; it always returns true so the enumeration covers
        /// all windows.
        /// </summary>
        private sealed class WindowInfoLogger
        {
            public uint ProcessId;

            internal bool LogWindowCallback(IntPtr hWnd, IntPtr lParam)
            {
                WindowStyleHook.GetWindowThreadProcessId(hWnd, out uint processId);
                if (processId != ProcessId)
                    return true;
                StringBuilder className = new StringBuilder(256);
                WindowStyleHook.GetClassName(hWnd, className, className.Capacity);
                StringBuilder title = new StringBuilder(256);
                WindowStyleHook.GetWindowText(hWnd, title, title.Capacity);
                uint style = (uint)WindowStyleHook.GetWindowLong(hWnd, GWL_STYLE);
                uint exStyle = (uint)WindowStyleHook.GetWindowLong(hWnd, GWL_EXSTYLE);
                bool visible = WindowStyleHook.IsWindowVisible(hWnd);
                FileLogger.Log(string.Format(StringTable.Dn(), hWnd.ToInt64(), visible, className, title, style, exStyle));
                return true;
            }
        }

        /// <summary>
        /// Signature of a Win32 window procedure; InstallHook marshals an instance of it to a
        /// native function pointer.
        /// </summary>
        private delegate IntPtr WindowProcDelegate(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Per-instance state: the cached window handle, one-time flags for diagnostics, the first
        /// style change and the hook, plus the counters that rate-limit reapply warnings.
        /// </summary>
        private IntPtr _windowHandle = IntPtr.Zero;
        private bool _diagnosticsLogged;
        private bool _styleApplied;
        private bool _hooked;
        private int _reapplyCount;
        private int _checkCounter;
        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        private const int GWLP_WNDPROC = -4;
        /// <summary>
        /// Standard Win32 style bits. WS_OVERLAPPEDWINDOW (0xCF0000) is WS_CAPTION | WS_SYSMENU |
        /// WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX, that is 0xC00000 + 0x80000 + 0x40000 +
        /// 0x20000 + 0x10000.
        /// </summary>
        private const uint WS_POPUP = 2147483648u;
        private const uint WS_CAPTION = 12582912u;
        private const uint WS_SYSMENU = 524288u;
        private const uint WS_THICKFRAME = 262144u;
        private const uint WS_MINIMIZEBOX = 131072u;
        private const uint WS_MAXIMIZEBOX = 65536u;
        private const uint WS_OVERLAPPEDWINDOW = 13565952u;
        private const uint WS_EX_NOACTIVATE = 134217728u;
        private const uint WS_EX_TOOLWINDOW = 128u;
        private const uint WS_EX_APPWINDOW = 262144u;
        private const uint SWP_NOSIZE = 1u;
        private const uint SWP_NOMOVE = 2u;
        private const uint SWP_NOZORDER = 4u;
        private const uint SWP_NOACTIVATE = 16u;
        private const uint SWP_FRAMECHANGED = 32u;
        /// <summary>
        /// WM_GETOBJECT requests an accessibility object from a window; OBJID_CLIENT and
        /// OBJID_WINDOW are the lParam values that ask for the client area and for the whole
        /// window.
        /// </summary>
        private const uint WM_GETOBJECT = 61u;
        private const long OBJID_WINDOW = 0L;
        private const long OBJID_CLIENT = -4L;
        /// <summary>
        /// Minimum number of ApplyWindowStyle calls between two reapply warnings.
        /// </summary>
        private const int LogInterval = 120;
        /// <summary>
        /// Shared by all instances: the procedure replaced by the hook, the hook's function
        /// pointer, the delegate behind that pointer, and how many WM_GETOBJECT messages have been
        /// logged.
        /// </summary>
        private static IntPtr s_originalWndProc = IntPtr.Zero;
        private static IntPtr s_hookWndProc = IntPtr.Zero;
        /// <summary>
        /// Held in a static field so the garbage collector cannot reclaim the delegate while
        /// Windows still calls it through the function pointer.
        /// </summary>
        private static WindowProcDelegate s_wndProc;
        private static int s_getObjectLogCount;

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

        [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll", EntryPoint = "IsWindow")]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int index, int newValue);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", SetLastError = true)]
        private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr newValue);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

        [DllImport("user32.dll", EntryPoint = "CallWindowProcW")]
        private static extern IntPtr CallWindowProc(IntPtr previousProc, IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "DefWindowProc")]
        private static extern IntPtr DefWindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Each call retries the window search while no handle is cached, and returns early if none
        /// is found. Diagnostics run before the hook is installed, so their WM_GETOBJECT probes
        /// reach the window's original procedure.
        /// </summary>
        public void Attach()
        {
            if (_windowHandle == IntPtr.Zero)
                _windowHandle = FindGameWindow();
            if (_windowHandle == IntPtr.Zero)
                return;
            if (!_diagnosticsLogged)
            {
                LogWindowDiagnostics(_windowHandle);
                _diagnosticsLogged = true;
            }
            // Runs on every call and writes the styles again whenever they differ from the
            // required set.
            ApplyWindowStyle(_windowHandle);
            if (!_hooked)
            {
                InstallHook(_windowHandle);
                _hooked = true;
            }
        }

        /// <summary>
        /// Required state: WS_POPUP clear and every WS_OVERLAPPEDWINDOW bit set, with
        /// WS_EX_APPWINDOW set and WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW clear. For example, style
        /// 0x80000000 with exStyle 0x08000080 becomes style 0x00CF0000 with exStyle 0x00040000.
        /// </summary>
        private void ApplyWindowStyle(IntPtr hWnd)
        {
            uint style = (uint)GetWindowLong(hWnd, GWL_STYLE);
            uint exStyle = (uint)GetWindowLong(hWnd, GWL_EXSTYLE);
            bool styleOk = (style & WS_POPUP) == 0u && (style & WS_OVERLAPPEDWINDOW) == WS_OVERLAPPEDWINDOW;
            bool exStyleOk = (exStyle & WS_EX_APPWINDOW) != 0u && (exStyle & WS_EX_NOACTIVATE) == 0u && (exStyle & WS_EX_TOOLWINDOW) == 0u;
            // Counts every check, including those that change nothing, and is reset only when a
            // warning is logged.
            _checkCounter++;
            if (styleOk && exStyleOk)
                return;
            uint newStyle = (style & ~WS_POPUP) | WS_OVERLAPPEDWINDOW;
            uint newExStyle = (exStyle & ~WS_EX_NOACTIVATE & ~WS_EX_TOOLWINDOW) | WS_EX_APPWINDOW;
            // The first change logs old and new values. Later changes add to the reapply count,
            // and a warning is logged only once at least LogInterval checks have passed since the
            // last one, so if the styles drift on every call, a warning appears every 120th call
            // after the first warning.
            if (!_styleApplied)
            {
                FileLogger.Log(string.Format(StringTable.BY(), style, newStyle, exStyle, newExStyle));
            }
            else
            {
                _reapplyCount++;
                if (_checkCounter >= LogInterval)
                {
                    FileLogger.LogWarning(string.Format(StringTable.By(), _reapplyCount, style, exStyle));
                    _checkCounter = 0;
                }
            }
            SetWindowLong(hWnd, GWL_STYLE, (int)newStyle);
            SetWindowLong(hWnd, GWL_EXSTYLE, (int)newExStyle);
            // Frame style changes take visible effect only after SetWindowPos with
            // SWP_FRAMECHANGED; the other flags keep size, position, z-order and activation as
            // they are.
            SetWindowPos(hWnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
            // After the first change the styles are read back and logged, showing which bits
            // Windows actually kept.
            if (!_styleApplied)
            {
                uint appliedStyle = (uint)GetWindowLong(hWnd, GWL_STYLE);
                uint appliedExStyle = (uint)GetWindowLong(hWnd, GWL_EXSTYLE);
                FileLogger.Log(string.Format(StringTable.BZ(), appliedStyle, appliedExStyle));
                _styleApplied = true;
            }
        }

        /// <summary>
        /// Returns IntPtr.Zero when no matching window exists. EnumWindows runs synchronously, so
        /// the local callback delegate stays alive for the whole enumeration.
        /// </summary>
        private static IntPtr FindGameWindow()
        {
            ProcessWindowFinder finder = new ProcessWindowFinder();
            finder.ProcessId = (uint)Process.GetCurrentProcess().Id;
            finder.FoundWindow = IntPtr.Zero;
            EnumWindows(new EnumWindowsProc(finder.OnEnumWindowForProcess), IntPtr.Zero);
            return finder.FoundWindow;
        }

        /// <summary>
        /// Logs the process id, the process's MainWindowHandle and every window of the process,
        /// then sends WM_GETOBJECT for the client and window objects to hWnd and logs both raw
        /// results.
        /// </summary>
        private void LogWindowDiagnostics(IntPtr hWnd)
        {
            WindowInfoLogger logger = new WindowInfoLogger();
            Process process = Process.GetCurrentProcess();
            logger.ProcessId = (uint)process.Id;
            FileLogger.Log(string.Format(StringTable.Bz(), logger.ProcessId, process.MainWindowHandle.ToInt64()));
            EnumWindows(new EnumWindowsProc(logger.LogWindowCallback), IntPtr.Zero);
            IntPtr clientResult = SendMessage(hWnd, WM_GETOBJECT, IntPtr.Zero, (IntPtr)OBJID_CLIENT);
            IntPtr windowResult = SendMessage(hWnd, WM_GETOBJECT, IntPtr.Zero, (IntPtr)OBJID_WINDOW);
            FileLogger.Log(string.Format(StringTable.bA(), clientResult.ToInt64(), windowResult.ToInt64()));
        }

        /// <summary>
        /// Restores the original procedure only while the hook is still installed on a live window.
        /// If the window is gone, or another procedure has replaced the hook, it only clears
        /// _hooked, because restoring then would discard that later procedure.
        /// </summary>
        public void Detach()
        {
            if (!_hooked)
            {
                FileLogger.Log(StringTable.ba());
                return;
            }
            if (_windowHandle == IntPtr.Zero || !IsWindow(_windowHandle))
            {
                FileLogger.Log(string.Format(StringTable.bB(), _windowHandle.ToInt64()));
                _hooked = false;
                return;
            }
            IntPtr currentProc = GetWindowLongPtr(_windowHandle, GWLP_WNDPROC);
            if (currentProc != s_hookWndProc)
            {
                FileLogger.LogWarning(string.Format(StringTable.bb(), currentProc.ToInt64(), s_hookWndProc.ToInt64()));
                _hooked = false;
                return;
            }
            // SetWindowLongPtr returns the previous procedure, so zero is treated as failure;
            // _hooked stays true in that case, so a later call tries again.
            if (SetWindowLongPtr(_windowHandle, GWLP_WNDPROC, s_originalWndProc) == IntPtr.Zero)
            {
                FileLogger.LogError(string.Format(StringTable.bC(), Marshal.GetLastWin32Error()));
                return;
            }
            _hooked = false;
            FileLogger.Log(StringTable.bc());
        }

        /// <summary>
        /// Until s_originalWndProc is set, every message gets default handling. WM_GETOBJECT is
        /// never forwarded to the original procedure: the first eight are logged, and all of them
        /// get DefWindowProc's result.
        /// </summary>
        private static IntPtr HookWndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            if (s_originalWndProc == IntPtr.Zero)
                return DefWindowProc(hWnd, msg, wParam, lParam);
            if (msg == WM_GETOBJECT)
            {
                if (s_getObjectLogCount < 8)
                {
                    s_getObjectLogCount++;
                    FileLogger.Log(string.Format(StringTable.bD(), lParam.ToInt64(), s_getObjectLogCount));
                }
                return DefWindowProc(hWnd, msg, wParam, lParam);
            }
            return CallWindowProc(s_originalWndProc, hWnd, msg, wParam, lParam);
        }

        /// <summary>
        /// SetWindowLongPtr returns the procedure being replaced, which is kept so HookWndProc can
        /// forward to it and Detach can restore it. s_hookWndProc records the installed pointer, so
        /// Detach can tell whether the hook is still current.
        /// </summary>
        private static void InstallHook(IntPtr hWnd)
        {
            s_wndProc = new WindowProcDelegate(HookWndProc);
            IntPtr functionPointerForDelegate = Marshal.GetFunctionPointerForDelegate(s_wndProc);
            s_originalWndProc = SetWindowLongPtr(hWnd, GWLP_WNDPROC, functionPointerForDelegate);
            s_hookWndProc = functionPointerForDelegate;
            FileLogger.Log(string.Format(StringTable.bd(), s_originalWndProc.ToInt64(), functionPointerForDelegate.ToInt64()));
        }
    }
}
