/*
 * Renders a sample of the selected widget into a frozen bitmap inside a rounded scene, with a
 * caption above and a hint below; for Inputs with the reference graph enabled, a second sample is
 * drawn underneath. Any change to the kind, the settings, the size, the DPI or the Practice, Pit
 * and Spectating flags goes through Queue, which folds the requests into one Render at Background
 * priority. Render fits the samples into the space left after the caption and hint, never past the
 * placement scale, and reports through Want the height it would need at full scale. It redraws
 * only when the display, style and pixel sizes differ from the last draw. Nothing draws until
 * Show(Settings) has run and a non-null kind is shown; a drawing failure disables the preview for
 * good.
 */
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using PedalOverlay;
using RaceOverlay.Rendering;

using M = System.Windows.Media;
using Matrix3x2 = System.Numerics.Matrix3x2;
using W = System.Windows;

namespace RaceOverlay.App {
// The settings preview: the overlay itself, drawn with the overlay's own code directly
// into a Direct2D context.
public sealed class Preview : Decorator {
internal const double Pad = 20;
/// <summary>
/// Opacity factor for a turned-off widget when dim is set: a widget at opacity 1 shows at 0.4.
/// </summary>
const double Off = 0.4;
internal const double Gap = 12;
readonly StackPanel panel;
WidgetKind? kind;
Settings? settings;
GraphicsHost? gpu;
(object?, WidgetStyle, int, int, object?, WidgetStyle, int, int) drawn;
/// <summary>
/// failed and closed are never cleared, so either one stops all later rendering.
/// </summary>
bool queued, failed, closed, practice, pit, spectating;
// Runs before each draw.
internal Action? BeforeDraw;
readonly TextBlock caption = new() { Margin = new W.Thickness(2, 0, 0, 8) };
readonly TextBlock hint = new();
readonly Grid scene = MainWindow.Scene(new W.CornerRadius(14));
readonly Image image = new() {
    Stretch = M.Stretch.Uniform, HorizontalAlignment = W.HorizontalAlignment.Center,
    VerticalAlignment = W.VerticalAlignment.Center };
// Underneath the widget, for Inputs with the reference graph turned on.
readonly Image second = new() { Stretch = M.Stretch.Uniform, HorizontalAlignment = W.HorizontalAlignment.Center,
    Margin = new W.Thickness(0, Gap, 0, 0), Visibility = W.Visibility.Collapsed };
bool dim = true;
internal IReadOnlyList<MonitorInfo> Monitors { get; set; } = Array.Empty<MonitorInfo>();
/// <summary>
/// Starts at infinity so the first real height always raises WantedChanged.
/// </summary>
internal double Wanted { get; private set; } = double.PositiveInfinity;

public Preview() {
    caption.SetResourceReference(StyleProperty, "Text.Group");
    hint.SetResourceReference(StyleProperty, "Text.Hint");
    var stack = new StackPanel {
        HorizontalAlignment = W.HorizontalAlignment.Center,
        VerticalAlignment = W.VerticalAlignment.Center,
        Children = { image, second } };
    Grid.SetRowSpan(stack, 2);
    AutomationProperties.SetLabeledBy(image, caption);
    AutomationProperties.SetName(second, WidgetKinds.Title(WidgetKind.ReferenceGraph) + " preview");
    scene.Children.Add(stack);
    Child = panel = new StackPanel {
        VerticalAlignment = W.VerticalAlignment.Top,
        Children = { caption, scene, hint } };
    // A size change alters the fit, and so the scale.
    SizeChanged += (_, _) => Queue();
}

internal long Renders { get; private set; }
internal GraphicsHost? Device => gpu;
internal TextBlock Caption => caption;
internal TextBlock Hint => hint;
internal Image Image => image;
internal Image Second => second;
// The two states whose appearance isn't a setting: practice for Standings, and a car in the
// pits for Fuel. Setting either re-draws.
internal bool Practice {
    get => practice;
    set { practice = value; Queue(); }
}
// Height in DIPs, Pad and the 1 included; the window sizes itself to this.
internal event Action? WantedChanged;
// Shown in the caption instead of the widget's own name.
internal string? Subject { get; set; }
internal bool Pit {
    get => pit;
    set { pit = value; Queue(); }
}
internal bool Spectating {
    get => spectating;
    set { spectating = value; Queue(); }
}

// Null hides the preview. `dim` greys out a widget that is turned off.
internal void Show(WidgetKind? kind, string hint, bool dim = true) {
    this.kind = kind;
    this.dim = dim;
    panel.Visibility = kind == null ? W.Visibility.Collapsed : W.Visibility.Visible;
    this.hint.Text = hint;
    // Skipped after a failure, so "Preview unavailable" stays in the caption.
    if (kind is { } k && !failed) caption.Text = (Subject ?? WidgetKinds.Title(k)) + " preview";
    Queue();
}
internal void Show(Settings s) { settings = s; Queue(); }
internal void Close() { closed = true; gpu?.Dispose(); gpu = null; }
protected override void OnDpiChanged(W.DpiScale oldDpi, W.DpiScale newDpi) => Queue();
void Queue() {
    // While a render is pending, further requests add nothing; one pass reads the latest state.
    if (queued || closed || failed) return;
    queued = true;
    Dispatcher.BeginInvoke(Render, System.Windows.Threading.DispatcherPriority.Background);
}

void Render() {
    // Cleared first, so a Queue raised during this pass, such as a resize caused by WantedChanged,
    // schedules another pass.
    queued = false;
    if (closed || failed || Visibility != W.Visibility.Visible
        || settings is not { } s || kind is not { } k) return;
    var w = s.Widgets.Get(k);
    double scale = WindowPlacement.GetWidgetPlace(s, k, Monitors).Scale;
    // The practice look applies only to Standings, and never while spectating.
    var sample = WidgetHost.Make(k, s, k == WidgetKind.Standings && practice && !spectating, null,
        k == WidgetKind.Fuel && pit, k == WidgetKind.Standings && spectating);
    var under = k == WidgetKind.Inputs && s.Widgets.ReferenceGraph.Enabled
        ? WidgetHost.Make(WidgetKind.ReferenceGraph, s, false, null, false, false) : null;
    double dpi = M.VisualTreeHelper.GetDpi(this).DpiScaleX;
    // The height left for the scene once the caption and the hint are placed.
    double below = ActualHeight - caption.ActualHeight - caption.Margin.Bottom - hint.ActualHeight - hint.Margin.Top;
    // With scale 1.5, a width of 440, Css.X 300, below 300 and Css.Y 100: (440−40)/300 = 1.33 and
    // (300−40)/100 = 2.6, so limit is 1.33 and the caption says scaled down.
    double limit = Math.Min(scale, Math.Min((ActualWidth - 2 * Pad) / sample.Css.X, (below - 2 * Pad) / sample.Css.Y)),
        limitB = 0, height = sample.Css.Y * scale;
    bool scaled = limit < scale;
    if (under != null) {
        limitB = WindowPlacement.GetWidgetPlace(s, WidgetKind.ReferenceGraph, Monitors).Scale;
        height += Gap + under.Css.Y * limitB;
        // One factor f, capped at 1, shrinks both samples together so that the wider one fits
        // across and the stacked heights plus Gap fit down.
        double f = Math.Min(1, Math.Min(
            (ActualWidth - 2 * Pad) / Math.Max(sample.Css.X * scale, under.Css.X * limitB),
            (below - 2 * Pad - Gap) / (sample.Css.Y * scale + under.Css.Y * limitB)));
        limit = scale * f; limitB *= f; scaled = f < 1;
    }
    // Before the first layout pass there is no valid height to report.
    if (caption.ActualHeight > 0)
        Want(Margin.Top + Margin.Bottom + caption.ActualHeight + caption.Margin.Bottom
             + hint.ActualHeight + hint.Margin.Top + 2 * Pad + height + 1);
    // Placement scale times DPI scale gives device pixels per CSS unit; at limit 1.33 and a DPI
    // scale of 1.5, px is 2, so Css.X 300 becomes 600 pixels.
    float px = (float)(limit * dpi), px2 = (float)(limitB * dpi);
    int w1 = (int)MathF.Round(sample.Css.X * px), h1 = (int)MathF.Round(sample.Css.Y * px);
    int w2 = under == null ? 0 : (int)MathF.Round(under.Css.X * px2),
        h2 = under == null ? 0 : (int)MathF.Round(under.Css.Y * px2);
    caption.Text = (Subject ?? WidgetKinds.Title(k)) + " preview"
        + (w.Enabled ? "" : " · turned off") + (scaled ? " · scaled down to fit" : "");
    image.Opacity = w.Opacity * (w.Enabled || !dim ? 1 : Off);
    second.Opacity = s.Widgets.ReferenceGraph.Opacity;
    // Too little room for even one pixel; the caption and opacity above are still updated.
    if (w1 < 1 || h1 < 1 || (under != null && (w2 < 1 || h2 < 1))) return;
    var look = WidgetStyle.FromSettings(s, k);
    var look2 = under == null ? default : WidgetStyle.FromSettings(s, WidgetKind.ReferenceGraph);
    (object?, WidgetStyle, int, int, object?, WidgetStyle, int, int) want =
        (sample.Display, look, w1, h1, under?.Display, look2, w2, h2);
    // The last drawn tuple is compared with the tuple's Equals, so repeated resizes that keep the
    // same pixel sizes skip the GPU work.
    if (drawn.Equals(want)) return;
    // Room for the box shadow on every side.
    int pad = look.GetBoxShadowMargin(px), pad2 = under == null ? 0 : look2.GetBoxShadowMargin(px2);
    int tw = w1 + 2 * pad, th = h1 + 2 * pad;
    int tw2 = w2 + 2 * pad2, th2 = h2 + 2 * pad2;
    try {
        // Created once and reused; it is disposed only on failure or Close.
        gpu ??= new GraphicsHost(true);
        var g = gpu;
        image.Source = Bitmap(g, tw, th, dc => {
            // Called once per bitmap, so twice when the reference graph is shown.
            BeforeDraw?.Invoke();
            // Shifts the widget by the shadow margin so the shadow fits inside the bitmap on every
            // side.
            dc.Transform = Matrix3x2.CreateTranslation(pad, pad);
            sample.Draw(dc, look, px, g);
        });
        second.Source = under == null ? null : Bitmap(g, tw2, th2, dc => {
            BeforeDraw?.Invoke();
            dc.Transform = Matrix3x2.CreateTranslation(pad2, pad2);
            under.Draw(dc, look2, px2, g);
        });
    } catch {
        // Set before the rethrow, so Queue and Render ignore all later requests.
        failed = true;
        caption.Text = "Preview unavailable";
        scene.Visibility = hint.Visibility = W.Visibility.Collapsed;
        gpu?.Dispose(); gpu = null;
        throw;
    }
    // Pixels to DIPs.
    image.Width = tw / dpi; image.Height = th / dpi;
    second.Visibility = under == null ? W.Visibility.Collapsed : W.Visibility.Visible;
    second.Width = tw2 / dpi; second.Height = th2 / dpi;
    // The scene height is set explicitly, so the stacked images plus Pad on each side decide it.
    scene.Height = image.Height + (under == null ? 0 : Gap + second.Height) + 2 * Pad;
    // Recorded only after both bitmaps succeed, so a failed draw is never treated as current.
    drawn = want;
    Renders++;
}
void Want(double height) {
    // Raises the event only on a real change, which avoids a resize loop.
    if (height == Wanted) return;
    Wanted = height;
    WantedChanged?.Invoke();
}

internal static BitmapSource Bitmap(GraphicsHost gpu, int w, int h,
    Action<Vortice.Direct2D1.ID2D1DeviceContext> draw) {
    // ReadPixels renders into a w×h target and hands back the pixels with their row pitch, so the
    // buffer holds pitch×h bytes.
    return gpu.ReadPixels(new(w, h), draw, (bits, pitch) => {
        // 96 DPI puts the picture at 1:1 pixels.
        var bs = BitmapSource.Create(w, h, 96, 96, M.PixelFormats.Pbgra32,
            null, bits, pitch * h, pitch);
        bs.Freeze();
        return bs;
    });
}
}

}
