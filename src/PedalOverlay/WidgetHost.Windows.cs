using System.Numerics;
using System.Runtime.ExceptionServices;
using RaceOverlay.App;
using RaceOverlay.Rendering;
using Gauges = RaceOverlay.Rendering.OverlayRenderer;
using StreamStatsLayout = RaceOverlay.Rendering.OverlayLayout;

namespace PedalOverlay;

/// <summary>
/// The widgets on screen (Windows): one click-through, always-on-top window per widget with a composition surface,
/// placed on the display the widgets show on, redrawn when its display, look or size changes. In edit mode the windows
/// take the mouse: a drag moves a widget, a drag from its lower right corner sizes it, both snapping to the display's
/// edges and the other widgets, and the place is saved for that display.
/// </summary>
internal sealed partial class WidgetHost
{
    private const string WidgetWindowClass = "TrofeoOverlays.Widget";
    private const int SnapDistance = 12; // DIPs
    private const int Grip = 16;         // DIPs of the corner that sizes a widget

    /// <summary>
    /// Held in a static field so the delegate the native window class calls is never collected.
    /// </summary>
    private static readonly NativeMethods.WindowProc widgetProc = WidgetProc;
    /// <summary>
    /// Registered once, the first time a widget window is made.
    /// </summary>
    private static readonly Lazy<bool> widgetClass = new(() => NativeMethods.RegisterWindowClass(WidgetWindowClass, widgetProc));
    /// <summary>
    /// All windows of all hosts map to their owner here. Every read and write takes the lock.
    /// </summary>
    private static readonly Dictionary<nint, (WidgetHost Host, WidgetKind Kind)> byWindow = [];
    /// <summary>
    /// One per thread: RethrowCaptured only sees what was caught on the thread that calls it.
    /// </summary>
    [ThreadStatic] private static ExceptionDispatchInfo? captured;

    private readonly Window?[] windows = new Window?[Kinds.Length];
    private GraphicsHost? gpu;
    private IReadOnlyList<MonitorInfo> monitors = [];
    private MonitorInfo? shownOn;
    private long monitorsAt = long.MinValue;

    private sealed class Window(nint handle, CompositionSurface surface)
    {
        public nint Handle = handle;
        public CompositionSurface Surface = surface;
        public ScreenRect Rect;
        public float Scale;          // pixels a DIP
        public double Size = 1;      // the widget's own scale
        public float Opacity = 1;
        public (object? Display, WidgetStyle Look, float Scale) Drawn;
        public bool Shown;
        public (int X, int Y, ScreenRect Rect, double Size, bool Resize)? Drag;
    }

    /// <summary>Hands the messages waiting on the overlay thread to their windows (hotkeys, the mouse in edit mode).</summary>
    public static void PumpMessages()
    {
        // Takes every waiting message of this thread's windows, removing each as it is read (last
        // argument 1).
        while (NativeMethods.PeekMessageW(out var message, 0, 0, 0, 1))
        {
            NativeMethods.TranslateMessage(in message);
            NativeMethods.DispatchMessageW(in message);
        }
    }

    /// <summary>Throws on the overlay thread what a window procedure caught: it can't cross the native frames.</summary>
    public static void RethrowCaptured()
    {
        var fault = captured;
        // Cleared before throwing, so each fault is thrown only once.
        captured = null;
        fault?.Throw();
    }

    /// <summary>
    /// Forces Monitor to read the displays again on its next call.
    /// </summary>
    partial void AppliedToWindows() => monitorsAt = long.MinValue;

    partial void Show(WidgetKind kind, WidgetDisplay? display)
    {
        if (dependencies is null)
            return;
        var window = windows[(int)kind];
        if (display is null)
        {
            if (window is { Shown: true })
            {
                // The 3 adds no-size and no-move, so hiding leaves the rect as it was.
                NativeMethods.SetWindowPos(window.Handle, 0, 0, 0, 0, 0, NativeMethods.SwpHideWindow | NativeMethods.SwpNoActivate | 3);
                window.Shown = false;
            }
            return;
        }
        var shown = Monitor();
        if (shown is null)
            return;
        var look = looks[(int)kind];
        var w = settings.Widgets.Get(kind);
        var place = WindowPlacement.PlaceOn(settings, kind, shown);
        // During a resize drag the size being dragged wins over the saved scale.
        double size = window?.Drag is { Resize: true } ? window.Size : place.Scale;
        var anchor = AnchorOf(kind);
        (int, int) SizeAt(uint dpi)
        {
            // Pixels per CSS unit: size 1.5 at 144 dpi gives 2.25.
            float px = (float)(size * dpi / 96);
            int pad = look.GetBoxShadowMargin(px);
            // The CSS size plus the shadow margin on both sides: Css.X 200 at 2.25 with pad 10
            // gives 450 + 20 = 470.
            return ((int)MathF.Round(display.Css.X * px) + 2 * pad, (int)MathF.Round(display.Css.Y * px) + 2 * pad);
        }
        // While dragging, the window keeps its dragged position and only its size is worked out
        // again. Otherwise the layout places it.
        var (rect, dpi, _, _) = window?.Drag is not null ? (window.Rect with { Width = SizeAt(shown.Dpi).Item1, Height = SizeAt(shown.Dpi).Item2 }, shown.Dpi, true, false)
            : OverlayLayout.LayoutOverlay(place.X, place.Y, SizeAt, monitors, shown, anchor, place.W, place.H,
                OverlayLayout.GetKeepModes(w.GrowX, w.GrowY, anchor, place.X is null));
        float scale = (float)(size * dpi / 96);
        if (window is null)
        {
            gpu ??= new GraphicsHost();
            _ = widgetClass.Value;
            // Click-through (WsExTransparent) only outside edit mode. EditModeSet flips it on
            // windows that already exist.
            nint handle = NativeMethods.CreateWindowExW(NativeMethods.WsExNoRedirectionBitmap | NativeMethods.WsExTopmost | NativeMethods.WsExToolWindow
                | NativeMethods.WsExNoActivate | NativeMethods.WsExLayered | (EditMode ? 0 : NativeMethods.WsExTransparent),
                WidgetWindowClass, kind.Title(), NativeMethods.WsPopup, rect.X, rect.Y, rect.Width, rect.Height, 0, 0, NativeMethods.GetModuleHandleW(null), 0);
            // Full opacity (255) through the alpha flag (2). The surface's own opacity does the
            // fading.
            NativeMethods.SetLayeredWindowAttributes(handle, 0, 255, 2);
            // Messages sent while the window is being created find no owner yet and go to
            // DefWindowProcW.
            lock (byWindow)
                byWindow[handle] = (this, kind);
            windows[(int)kind] = window = new Window(handle, new CompositionSurface(gpu, handle, rect.Width, rect.Height, (float)w.Opacity))
            { Opacity = (float)w.Opacity };
        }
        // The window is moved and sized only when its rect changed or it was hidden.
        if (rect != window.Rect || !window.Shown)
        {
            window.Surface.Resize(rect.Width, rect.Height);
            NativeMethods.SetWindowPos(window.Handle, NativeMethods.HwndTopmost, rect.X, rect.Y, rect.Width, rect.Height,
                NativeMethods.SwpNoActivate | NativeMethods.SwpShowWindow);
            window.Rect = rect;
            window.Shown = true;
        }
        (window.Scale, window.Size) = (scale, size);
        if (window.Opacity != (float)w.Opacity)
            window.Surface.SetOpacity(window.Opacity = (float)w.Opacity);
        // No redraw while the display, look and scale equal what was last drawn.
        if (window.Drawn.Equals((display.Display, look, scale)))
            return;
        var dc = window.Surface.BeginFrame();
        int margin = look.GetBoxShadowMargin(scale);
        // Drawing starts inside the shadow margin that SizeAt added on each side.
        dc.Transform = Matrix3x2.CreateTranslation(margin, margin);
        display.Draw(dc, look, scale, gpu!);
        // Drawn is recorded only for a frame that reached the screen.
        if (window.Surface.EndFrame(true))
            window.Drawn = (display.Display, look, scale);
        else
        {
            // The device went: everything on it is made again, and the widget is drawn at its next turn.
            foreach (var each in windows)
                each?.Surface.Release();
            // The surfaces are released before the device is rebuilt, then made again on it.
            // Clearing Drawn makes every widget redraw.
            gpu!.Reinitialize();
            foreach (var each in windows)
            {
                each?.Surface.CreateComposition();
                if (each is not null)
                    each.Drawn = default;
            }
        }
    }

    // The display the widgets show on, the monitors read again every few seconds; where the sim runs is kept as Auto's.
    private MonitorInfo? Monitor()
    {
        long now = clock.GetTimestamp();
        // Read again at most every 3 seconds, or at once after AppliedToWindows.
        if (monitorsAt == long.MinValue || clock.GetElapsedTime(monitorsAt, now) > TimeSpan.FromSeconds(3))
        {
            monitorsAt = now;
            monitors = dependencies!.Connected();
            // Auto follows the monitor closest to the sim's window. A change is saved and also
            // kept in the live settings.
            if (monitors.Count > 0 && dependencies.IracingWindow() is { } game
                && WindowPlacement.FindClosestWindow(game, monitors).Id is var id && id != settings.AutoDisplay)
            {
                settings = settings with { AutoDisplay = id };
                save?.Invoke(s => s with { AutoDisplay = id });
            }
            // Worked out again on each reading, so a changed AutoDisplay or monitor list takes
            // effect here.
            shownOn = WindowPlacement.FindDefaultWindow(settings, monitors);
        }
        return shownOn;
    }

    // Where a widget goes with no place of its own; the boards that name none stack down the right.
    private WidgetAnchor AnchorOf(WidgetKind kind) => DefaultAnchor(kind, Stacked(kind));

    /// <summary>A kind's place with none of its own, a board <paramref name="stacked"/> DIPs below the right-top corner.</summary>
    internal static WidgetAnchor DefaultAnchor(WidgetKind kind, int stacked) => kind switch
    {
        WidgetKind.Pedals => Gauges.DefaultOptions,
        WidgetKind.Inputs => OverlayRenderer.DefaultLayout,
        WidgetKind.ReferenceGraph => GraphOverlay.DefaultLayout,
        WidgetKind.InputsPanel => PedalRenderer.DefaultTheme,
        WidgetKind.Dash => GaugeOverlayRenderer.DefaultWindow,
        WidgetKind.Abs => WheelMarker.Layout,
        WidgetKind.LapTimes => LapTimesRenderer.LapTimesStyle,
        WidgetKind.LapHistory => LapTableRenderer.DefaultTableStyle,
        WidgetKind.Consistency => DashPainter.DefaultDashOptions,
        WidgetKind.CarLeftRight => LabelRenderer.DefaultPlace,
        WidgetKind.Chat => ChatRenderer.DefaultPlace,
        WidgetKind.PitExit => ChartRenderer.DefaultPlace,
        WidgetKind.PitHelper => PitHelperRenderer.DefaultPlace,
        WidgetKind.FlagPanel => FlagPanelRenderer.DefaultOptions,
        WidgetKind.Weather => WeatherRowRenderer.DefaultLayout,
        WidgetKind.Stints => StintsRenderer.DefaultStyle,
        WidgetKind.StreamStats => StreamStatsLayout.DefaultDrawOptions,
        WidgetKind.Traffic => WeatherPainter.DefaultLayout,
        _ => WidgetAnchor.RightTop with { MarginY = WidgetAnchor.RightTop.MarginY + stacked },
    };

    /// <summary>The boards down the right, top first.</summary>
    internal static readonly WidgetKind[] StackedBoards =
        [WidgetKind.Standings, WidgetKind.SpectatorStandings, WidgetKind.Relative, WidgetKind.Fuel, WidgetKind.TrackMap, WidgetKind.Wind];

    // DIPs below the right-top corner: the boards before this one on the right, with a gap between.
    private int Stacked(WidgetKind kind)
    {
        // Only boards before this one that are turned on, have a display and have no X of their
        // own add height. Say one is 300 tall: the next starts 300 + LargeSpacing down.
        int y = 0;
        foreach (var other in StackedBoards)
        {
            if (other == kind)
                break;
            if (displays[(int)other] is { } d && settings.Widgets.Get(other) is { Enabled: true, X: null })
                y += (int)MathF.Ceiling(d.Css.Y) + OverlayLayout.LargeSpacing;
        }
        return y;
    }

    partial void EditModeSet()
    {
        // Every widget is due again at once: a timestamp of 0 is long past.
        Array.Clear(madeAt);
        foreach (var window in windows)
        {
            if (window is null)
                continue;
            // Changes only the click-through bit and keeps the rest of the window's style.
            nint style = NativeMethods.GetWindowLongPtrW(window.Handle, NativeMethods.GwlExStyle);
            NativeMethods.SetWindowLongPtrW(window.Handle, NativeMethods.GwlExStyle,
                EditMode ? style & ~(nint)NativeMethods.WsExTransparent : style | (nint)NativeMethods.WsExTransparent);
        }
    }

    partial void ReleaseWindows()
    {
        foreach (var window in windows)
        {
            if (window is null)
                continue;
            // The surface goes before its window. The map entry is removed before DestroyWindow,
            // so the messages of its destruction go to DefWindowProcW.
            window.Surface.Dispose();
            lock (byWindow)
                byWindow.Remove(window.Handle);
            NativeMethods.DestroyWindow(window.Handle);
        }
        Array.Clear(windows);
        // The device is disposed only after every surface made on it.
        gpu?.Dispose();
        gpu = null;
    }

    private static nint WidgetProc(nint hwnd, uint message, nint wParam, nint lParam)
    {
        // An exception can't cross the native frames, so it is kept for RethrowCaptured. Only the
        // first is kept until then, and the message still gets its default handling.
        try
        {
            (WidgetHost Host, WidgetKind Kind) owner;
            bool found;
            lock (byWindow)
                found = byWindow.TryGetValue(hwnd, out owner);
            // 0 when Mouse handled the message, so Windows does nothing more with it.
            if (found && owner.Host.Mouse(owner.Kind, message))
                return 0;
        }
        catch (Exception e)
        {
            captured ??= ExceptionDispatchInfo.Capture(e);
        }
        return NativeMethods.DefWindowProcW(hwnd, message, wParam, lParam);
    }

    // Edit mode's drag: from the lower right corner it sizes the widget, anywhere else it moves it.
    private bool Mouse(WidgetKind kind, uint message)
    {
        // Outside edit mode, or when the cursor can't be read, every message gets its default
        // handling.
        if (!EditMode || windows[(int)kind] is not { } window || !NativeMethods.GetCursorPos(out var at))
            return false;
        var shown = Monitor();
        switch (message)
        {
            case NativeMethods.WmLButtonDown:
                // 16 DIPs in pixels: at scale 1.5 the corner is 24 px square.
                int grip = (int)(Grip * window.Scale);
                window.Drag = (at.X, at.Y, window.Rect, window.Size, at.X >= window.Rect.Right - grip && at.Y >= window.Rect.Bottom - grip);
                // Capture keeps the moves coming while the cursor leaves the window.
                NativeMethods.SetCapture(window.Handle);
                return true;
            case NativeMethods.WmMouseMove when window.Drag is { } drag:
                // Read only for a drag: this runs for every message the window gets in edit mode.
                var bounds = shown?.Area ?? window.Rect;
                // 12 DIPs at the display's dpi: 18 px at 144 dpi, 12 px with no display.
                int snap = (int)(SnapDistance * (shown?.Dpi ?? 96) / 96);
                // The other shown widgets are the edges to snap to.
                var others = windows.Where(w => w is { Shown: true } && w != window).Select(w => w!.Rect).ToArray();
                if (drag.Resize)
                {
                    // The widget's size at its own scale 1, the way the corner moves when it grows.
                    double unit = drag.Size > 0 ? 1 / drag.Size : 1;
                    window.Size = OverlayLayout.FindScaleToFit(drag.Rect, drag.Rect.Width * unit, drag.Rect.Height * unit, at.X, at.Y, bounds, others, snap);
                }
                else
                {
                    // The start rect plus how far the cursor has moved since the button went down.
                    var moved = drag.Rect with { X = drag.Rect.X + at.X - drag.X, Y = drag.Rect.Y + at.Y - drag.Y };
                    window.Rect = OverlayLayout.SnapToNeighbours(moved, bounds, others, snap);
                    // The 1 adds no-size, so the zero width and height are ignored.
                    NativeMethods.SetWindowPos(window.Handle, NativeMethods.HwndTopmost, window.Rect.X, window.Rect.Y, 0, 0, NativeMethods.SwpNoActivate | 1);
                }
                madeAt[(int)kind] = 0;
                return true;
            case NativeMethods.WmLButtonUp when window.Drag is not null:
                NativeMethods.ReleaseCapture();
                window.Drag = null;
                var r = window.Rect;
                // Saved to two decimals, and kept that way in the live settings too.
                double size = Math.Round(window.Size, 2);
                Func<Settings, Settings> placed = s => WindowPlacement.WithLayoutUpdated(s, shown,
                    l => l.With(kind, l.Get(kind) with { X = r.X, Y = r.Y, Scale = size, W = r.Width, H = r.Height }));
                settings = placed(settings);
                save?.Invoke(placed);
                return true;
            // Losing capture ends the drag without saving the place.
            case NativeMethods.WmCaptureChanged:
                window.Drag = null;
                return false;
        }
        return false;
    }
}
