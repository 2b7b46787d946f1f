using RaceOverlay.App;

namespace PedalOverlay;

/// <summary>
/// The monitors, the one the widgets show on (the chosen one, or where iRacing ran last) and each widget's place on
/// it. Every display keeps its own places (<see cref="Settings.Layouts"/>); without one saved, a widget's own X, Y and
/// scale stand.
/// </summary>
internal static partial class WindowPlacement
{
    private const string GameWindow = "iRacing.com Simulator";

    /// <summary>The connected monitors, their areas in physical pixels and their DPI.</summary>
    public static IReadOnlyList<MonitorInfo> EnumerateWindows()
    {
        var found = new List<MonitorInfo>();
        NativeMethods.EnumDisplayMonitors(0, 0, (nint monitor, nint _, ref NativeMethods.Rect _, nint _) =>
        {
            var info = new NativeMethods.MonitorInfoEx { Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.MonitorInfoEx>() };
            if (NativeMethods.GetMonitorInfoW(monitor, ref info))
            {
                uint dpi = NativeMethods.GetDpiForMonitor(monitor, 0, out uint x, out _) == 0 ? x : 96;
                var r = info.Monitor;
                found.Add(new MonitorInfo(info.Device, new ScreenRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top), dpi, (info.Flags & 1) != 0));
            }
            return true;
        }, 0);
        return found;
    }

    /// <summary>The sim's picture on the desktop, when its window is up; null otherwise.</summary>
    public static ScreenRect? FindGameWindowArea()
    {
        nint window = NativeMethods.FindWindowW(null, GameWindow);
        if (window == 0 || !NativeMethods.IsWindowVisible(window) || NativeMethods.IsIconic(window)
            || !NativeMethods.GetClientRect(window, out var client))
            return null;
        var corner = new NativeMethods.Point();
        NativeMethods.ClientToScreen(window, ref corner);
        return client.Right > 0 && client.Bottom > 0 ? new ScreenRect(corner.X, corner.Y, client.Right, client.Bottom) : null;
    }

    /// <summary>The sim's renderer settings, as text; empty when there are none.</summary>
    public static string ReadSettingsText()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "iRacing", "rendererDX11Monitor.ini");
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    public static MonitorInfo? FindWindowById(string id, Settings settings, IReadOnlyList<MonitorInfo> displays) =>
        displays.FirstOrDefault(d => d.Id == id);

    /// <summary>
    /// Where the widgets show: the chosen display, or with Auto the one iRacing ran on last; the main one when that
    /// is not connected.
    /// </summary>
    public static MonitorInfo? FindDefaultWindow(Settings settings, IReadOnlyList<MonitorInfo> displays) =>
        FindWindowById(settings.Display == Settings.Auto ? settings.AutoDisplay ?? "" : settings.Display, settings, displays)
        ?? displays.FirstOrDefault(d => d.Primary) ?? displays.FirstOrDefault();

    /// <summary>A display as the settings name it: its size, and where it is when another has that size too.</summary>
    public static string GetWindowLabel(MonitorInfo? display, IReadOnlyList<MonitorInfo> displays) =>
        display is null ? "no display" : display.Label + BuildLabelSuffix(display, displays);

    public static string BuildLabelSuffix(MonitorInfo display, IReadOnlyList<MonitorInfo> displays) =>
        displays.Count(d => d.Label == display.Label) > 1
            ? Localization.Labels.FG() + display.Area.X + Localization.Labels.mO() + display.Area.Y : "";

    /// <summary>A widget's place on the display the widgets show on.</summary>
    public static WidgetPlace GetWidgetPlace(Settings settings, WidgetKind kind, IReadOnlyList<MonitorInfo> displays) =>
        PlaceOn(settings, kind, FindDefaultWindow(settings, displays));

    internal static WidgetPlace PlaceOn(Settings settings, WidgetKind kind, MonitorInfo? display)
    {
        var w = settings.Widgets.Get(kind);
        return settings.Layouts.Get(display?.Id ?? Settings.Auto)?.Get(kind) ?? new WidgetPlace { X = w.X, Y = w.Y, Scale = w.Scale };
    }

    /// <summary>The settings with a display's layout changed (the layout of Auto when there is no display).</summary>
    public static Settings WithLayoutUpdated(Settings settings, MonitorInfo? display, Func<DisplayLayout, DisplayLayout> change)
    {
        string id = display?.Id ?? Settings.Auto;
        var layout = settings.Layouts.Get(id);
        if (layout is null)
        {
            // A display's first layout starts from the places the widgets have now.
            layout = new DisplayLayout();
            foreach (var kind in Enum.GetValues<WidgetKind>())
                layout = layout.With(kind, PlaceOn(settings, kind, display));
        }
        return settings with { Layouts = settings.Layouts.With(id, change(layout)) };
    }
}
