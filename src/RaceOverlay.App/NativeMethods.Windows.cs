/*
 * These declarations mirror Win32 layouts and signatures field for field, so the marshaller can
 * hand them straight to the system. RegisterWindowClass is the only method with a body; it fills a
 * WNDCLASSEXW and registers it. WindowPlacement enumerates monitors through EnumDisplayMonitors,
 * GetMonitorInfoW and GetDpiForMonitor, and finds the sim's window with FindWindowW, GetClientRect
 * and ClientToScreen.
 */
using System.Runtime.InteropServices;

namespace RaceOverlay.App;

// user32, kernel32 and shcore for the overlay thread (its message-only window and hotkeys), the widgets' windows and
// the monitors they are placed on (Windows only).
internal static partial class NativeMethods
{
    internal delegate nint WindowProc(nint hwnd, uint message, nint wParam, nint lParam);

    /// <summary>
    /// EnumDisplayMonitors calls this once per monitor before it returns; returning false stops the
    /// walk, so EnumerateWindows returns true to see every monitor.
    /// </summary>
    internal delegate bool MonitorEnumProc(nint monitor, nint hdc, ref Rect rect, nint data);

    // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 and HWND_MESSAGE
    internal static readonly nint HwndSpecialFour = -4;
    /// <summary>
    /// Given as the parent to CreateWindowExW, it makes a window that receives messages but is
    /// never shown.
    /// </summary>
    internal static readonly nint HwndMessageOnly = -3;
    /// <summary>
    /// Given as SetWindowPos's insert-after window, it puts the window above every non-topmost one.
    /// </summary>
    internal static readonly nint HwndTopmost = -1;

    internal const uint WsPopup = 0x80000000;
    /// <summary>
    /// Transparent lets mouse input fall through to the window beneath, ToolWindow keeps the window
    /// off the taskbar, NoActivate stops clicks from taking focus, and Layered is needed before
    /// SetLayeredWindowAttributes has any effect.
    /// </summary>
    internal const uint WsExTransparent = 0x20, WsExToolWindow = 0x80, WsExTopmost = 0x8, WsExLayered = 0x80000,
        WsExNoActivate = 0x08000000, WsExNoRedirectionBitmap = 0x00200000;
    /// <summary>
    /// The index Get/SetWindowLongPtrW use to read and rewrite the extended styles, for example to
    /// add or clear WsExTransparent.
    /// </summary>
    internal const int GwlExStyle = -20;
    internal const uint SwpNoActivate = 0x10, SwpShowWindow = 0x40, SwpHideWindow = 0x80;
    /// <summary>
    /// After SetCapture, mouse moves keep arriving even outside the window; WmCaptureChanged
    /// arrives when the capture is lost.
    /// </summary>
    internal const uint WmMouseMove = 0x200, WmLButtonDown = 0x201, WmLButtonUp = 0x202, WmCaptureChanged = 0x215;

    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect
    {
        /// <summary>
        /// Right and Bottom lie one past the area, so width is Right − Left: a monitor at Left
        /// 1920, Right 3840 is 1920 wide.
        /// </summary>
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Point
    {
        public int X, Y;
    }

    // MSG
    [StructLayout(LayoutKind.Sequential)]
    internal struct Message
    {
        public nint Window;
        public uint Id;
        public nint WParam, LParam;
        public uint Time;
        public Point At;
    }

    // WNDCLASSEXW
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public uint Size, Style;
        public nint Proc;
        public int ClassExtra, WindowExtra;
        public nint Instance, Icon, Cursor, Background;
        public string? MenuName, ClassName;
        public nint SmallIcon;
    }

    // MONITORINFOEXW
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct MonitorInfoEx
    {
        /// <summary>
        /// Must hold the struct's size before GetMonitorInfoW is called, as EnumerateWindows sets
        /// it.
        /// </summary>
        public uint Size;
        public Rect Monitor, Work;
        /// <summary>
        /// Bit 0x1 marks the primary monitor; EnumerateWindows reads it as Primary.
        /// </summary>
        public uint Flags;
        /// <summary>
        /// An inline buffer of 32 UTF-16 characters, copied out up to its terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Device;
    }

    // The class is registered once per process; the delegate must outlive it (callers keep it in a static).
    internal static bool RegisterWindowClass(string name, WindowProc proc)
    {
        var wc = new WindowClass
        {
            Size = (uint)Marshal.SizeOf<WindowClass>(),
            Proc = Marshal.GetFunctionPointerForDelegate(proc),
            Instance = GetModuleHandleW(null),
            ClassName = name,
        };
        // RegisterClassExW returns 0 on failure, which includes a class of that name already being
        // registered.
        return RegisterClassExW(ref wc) != 0;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassExW(ref WindowClass wc);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint CreateWindowExW(uint exStyle, string className, string? windowName, uint style, int x, int y,
        int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint GetModuleHandleW(string? name);

    [DllImport("user32.dll")]
    internal static extern nint SetThreadDpiAwarenessContext(nint context);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    internal static extern bool UnregisterHotKey(nint window, int id);

    [DllImport("user32.dll")]
    internal static extern bool DestroyWindow(nint window);

    [DllImport("user32.dll")]
    internal static extern bool PostMessageW(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    internal static extern nint DefWindowProcW(nint window, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Sleeps until input of the wakeMask kinds arrives or the milliseconds pass; the queue is then
    /// drained with PeekMessageW, TranslateMessage and DispatchMessageW.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern uint MsgWaitForMultipleObjectsEx(uint count, nint[]? handles, uint milliseconds, uint wakeMask, uint flags);

    [DllImport("user32.dll")]
    internal static extern bool PeekMessageW(out Message message, nint window, uint first, uint last, uint remove);

    [DllImport("user32.dll")]
    internal static extern bool TranslateMessage(in Message message);

    [DllImport("user32.dll")]
    internal static extern nint DispatchMessageW(in Message message);

    [DllImport("user32.dll")]
    internal static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    internal static extern bool SetLayeredWindowAttributes(nint window, uint key, byte alpha, uint flags);

    [DllImport("user32.dll")]
    internal static extern nint GetWindowLongPtrW(nint window, int index);

    [DllImport("user32.dll")]
    internal static extern nint SetWindowLongPtrW(nint window, int index, nint value);

    [DllImport("user32.dll")]
    internal static extern bool GetCursorPos(out Point point);

    [DllImport("user32.dll")]
    internal static extern nint SetCapture(nint window);

    [DllImport("user32.dll")]
    internal static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    internal static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfoEx info);

    /// <summary>
    /// Returns an HRESULT where 0 is success; EnumerateWindows falls back to 96 DPI otherwise.
    /// </summary>
    [DllImport("shcore.dll")]
    internal static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint FindWindowW(string? className, string? windowName);

    [DllImport("user32.dll")]
    internal static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    internal static extern bool IsIconic(nint window);

    /// <summary>
    /// The client rectangle's Left and Top are always 0, so Right and Bottom are its width and
    /// height; FindGameWindowArea maps the origin with ClientToScreen for the screen corner.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern bool GetClientRect(nint window, out Rect rect);

    [DllImport("user32.dll")]
    internal static extern bool ClientToScreen(nint window, ref Point point);
}
