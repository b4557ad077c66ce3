/*
 * user32 entry points of NativeMethods (see NativeMethods.cs). A second declaration of an entry
 * point binds the same export as the first through EntryPoint.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Interop2
{
    public partial class NativeMethods
    {
        private const string User32 = "user32.dll";

        #region Window rectangles and placement

        [DllImport(User32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, ref NativeRect rect);

        [DllImport(User32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetClientRect(IntPtr hWnd, ref NativeRect rect);

        [DllImport(User32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        /// <summary>Moves a window without sizing, reordering or activating it.</summary>
        public static bool SetWindowLocation(IntPtr hWnd, int x, int y) => SetWindowPos(hWnd, IntPtr.Zero, x, y, 0, 0, SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_NOZORDER | SetWindowPosFlags.SWP_NOACTIVATE);

        [DllImport(User32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowPlacement(IntPtr hWnd, ref WindowAttributeData placement);

        [DllImport(User32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPlacement(IntPtr hWnd, ref WindowAttributeData placement);

        [DllImport(User32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetTitleBarInfo(IntPtr hWnd, ref WindowPlacementInfo info);

        [DllImport(User32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ScreenToClient(IntPtr hWnd, ref NativePoint point);

        [DllImport(User32, EntryPoint = "ClientToScreen", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ClientToScreen(IntPtr hWnd, ref NativePoint point);

        [DllImport(User32)]
        public static extern int GetDpiForWindow(IntPtr hWnd);

        [DllImport(User32, EntryPoint = "GetDpiForWindow")]
        public static extern uint GetDpiForWindowUInt(IntPtr hWnd);

        [DllImport(User32, EntryPoint = "GetSystemMetricsForDpi")]
        public static extern int GetSystemMetricsForDpi(int index, uint dpi);

        #endregion Window rectangles and placement

        #region Window state and styles

        [DllImport(User32, EntryPoint = "GetWindowLongW", SetLastError = true)]
        public static extern uint GetWindowLong(IntPtr hWnd, int index);

        [DllImport(User32, EntryPoint = "SetWindowLongW", SetLastError = true)]
        public static extern int SetWindowLong(IntPtr hWnd, int index, uint newLong);

        [DllImport(User32, EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
        public static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr newLong);

        [DllImport(User32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetLayeredWindowAttributes(IntPtr hWnd, out uint colorKey, out byte alpha, out uint flags);

        [DllImport(User32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetLayeredWindowAttributes(IntPtr hWnd, uint colorKey, byte alpha, uint flags);

        [DllImport(User32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ShowWindow(IntPtr hWnd, int command);

        [DllImport(User32)]
        public static extern int IsIconic(IntPtr hWnd);

        [DllImport(User32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport(User32, EntryPoint = "IsWindowVisible")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport(User32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnableWindow(IntPtr hWnd, [MarshalAs(UnmanagedType.Bool)] bool enable);

        [DllImport(User32, SetLastError = true)]
        public static extern int SetWindowRgn(IntPtr hWnd, IntPtr region, [MarshalAs(UnmanagedType.Bool)] bool redraw);

        [DllImport(User32)]
        public static extern int GetWindowRgn(IntPtr hWnd, IntPtr region);

        #endregion Window state and styles

        #region Window relations and lookup

        [DllImport(User32)]
        public static extern IntPtr WindowFromPoint(NativePoint point);

        [DllImport(User32)]
        public static extern IntPtr ChildWindowFromPointEx(IntPtr parent, NativePoint point, uint flags);

        [DllImport(User32)]
        public static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);

        [DllImport(User32, SetLastError = true)]
        public static extern IntPtr GetWindow(IntPtr hWnd, uint command);

        [DllImport(User32, EntryPoint = "GetTopWindow", SetLastError = true)]
        public static extern IntPtr GetTopWindow(IntPtr hWnd);

        [DllImport(User32)]
        public static extern IntPtr GetShellWindow();

        [DllImport(User32, EntryPoint = "GetDesktopWindow")]
        public static extern IntPtr GetDesktopWindow();

        [DllImport(User32)]
        public static extern IntPtr GetForegroundWindow();

        [DllImport(User32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport(User32, EntryPoint = "SetForegroundWindow")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool FocusWindow(IntPtr hWnd);

        [DllImport(User32, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowTitle);

        [DllImport(User32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumWindows(WindowEnumProc callback, IntPtr lParam);

        [DllImport(User32, EntryPoint = "EnumChildWindows")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr lParam);

        [DllImport(User32, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport(User32, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport(User32, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

        [DllImport(User32, SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport(User32, EntryPoint = "GetWindowThreadProcessId", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, ref int processId);

        #endregion Window relations and lookup

        #region Window properties

        [DllImport(User32, CharSet = CharSet.Unicode)]
        public static extern IntPtr GetProp(IntPtr hWnd, string name);

        [DllImport(User32, CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetProp(IntPtr hWnd, string name, IntPtr data);

        [DllImport(User32, CharSet = CharSet.Unicode)]
        public static extern IntPtr RemoveProp(IntPtr hWnd, string name);

        #endregion Window properties

        #region Window creation

        [DllImport(User32, EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern ushort RegisterClassEx(ref WindowClassEx windowClass);

        [DllImport(User32, EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateWindowEx(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport(User32, EntryPoint = "DestroyWindow", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DestroyWindow(IntPtr hWnd);

        [DllImport(User32, EntryPoint = "DefWindowProcW")]
        public static extern IntPtr DefWindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        #endregion Window creation

        #region Messages

        [DllImport(User32, EntryPoint = "SendMessageW")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport(User32, CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport(User32, EntryPoint = "PostThreadMessageW", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PostThreadMessage(uint threadId, uint msg, UIntPtr wParam, IntPtr lParam);

        [DllImport(User32, EntryPoint = "GetMessageW")]
        public static extern int GetMessage(out NativeMessage msg, IntPtr hWnd, uint filterMin, uint filterMax);

        [DllImport(User32, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, SendMessageFlags flags, uint timeout, IntPtr result);

        [DllImport(User32, EntryPoint = "SendMessageTimeoutW", SetLastError = true)]
        public static extern IntPtr SendAppBarMessageTimeout(IntPtr hWnd, int msg, UIntPtr wParam, ref AppBarInfo lParam, SendMessageFlags flags, uint timeout, out UIntPtr result);

        #endregion Messages

        #region Hooks and events

        [DllImport(User32, EntryPoint = "SetWindowsHookExW", SetLastError = true)]
        public static extern IntPtr SetWindowsHookEx(int hookType, HookProc callback, IntPtr module, uint threadId);

        [DllImport(User32, EntryPoint = "UnhookWindowsHookEx", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool UnhookWindowsHookEx(IntPtr hook);

        [DllImport(User32, EntryPoint = "CallNextHookEx")]
        public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

        [DllImport(User32)]
        public static extern IntPtr SetWinEventHook(WinEventType eventMin, WinEventType eventMax, IntPtr module, WinEventProc callback, uint processId, uint threadId, WinEventFlags flags);

        [DllImport(User32, EntryPoint = "UnhookWinEvent")]
        public static extern int UnhookWinEvent(IntPtr hook);

        [DllImport(User32, EntryPoint = "NotifyWinEvent")]
        public static extern void NotifyWinEvent(uint eventType, IntPtr hWnd, int objectId, int childId);

        #endregion Hooks and events

        #region Monitors, cursor and keyboard

        [DllImport(User32)]
        public static extern IntPtr MonitorFromPoint(NativePoint point, MonitorDefault flags);

        [DllImport(User32)]
        public static extern IntPtr MonitorFromPoint(POINT point, MonitorDefault flags);

        [DllImport(User32)]
        public static extern IntPtr MonitorFromRect(ref NativeRect rect, MonitorDefault flags);

        [DllImport(User32)]
        public static extern IntPtr MonitorFromWindow(IntPtr hWnd, MonitorDefault flags);

        [DllImport(User32, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetMonitorInfo(IntPtr monitor, [In, Out] MonitorInfo info);

        [DllImport(User32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc callback, IntPtr data);

        [DllImport(User32, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref MonitorInfoEx devMode);

        [DllImport(User32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetCursorPos(out NativePoint point);

        [DllImport(User32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetCursorPos(out POINT point);

        [DllImport(User32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetCursorInfo(ref WindowPlacement2 info);

        [DllImport(User32, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr LoadImage(IntPtr instance, IntPtr name, uint type, int cx, int cy, uint load);

        [DllImport(User32)]
        public static extern short GetKeyState(int virtualKey);

        #endregion Monitors, cursor and keyboard

        #region Device contexts

        [DllImport(User32)]
        public static extern IntPtr GetWindowDC(IntPtr hWnd);

        [DllImport(User32)]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);

        [DllImport(User32, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PrintWindow(IntPtr hWnd, IntPtr hdc, uint flags);

        #endregion Device contexts
    }
}
