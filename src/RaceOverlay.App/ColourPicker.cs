using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RaceOverlay.App;

// The colour popup: a field for saturation and brightness at the hue waiting on the bar, and the bar beneath it.
internal sealed class ColourPicker : Border
{
    /// <summary>
    /// Field width and height in pixels; BarH is both the bar's height and the knob's diameter.
    /// </summary>
    private const double W = 200, H = 128, BarH = 14;
    private const double Step = 0.02;   // One arrow key, as a fraction of the field.
    private const double HueStep = 2;   // Likewise around the bar's 360.

    // Red at both ends, so the slider wraps around instead of stopping.
    internal static readonly LinearGradientBrush Rainbow = MakeRainbow();

    private readonly Rectangle hueFill = new();
    private readonly Grid knob;
    private readonly Border hueKnob;
    private double hue, sat, val;
    /// <summary>
    /// Null until the first pick or show, so the first colour handed to Show is always drawn.
    /// </summary>
    private int? last;

    // `focus` is the shared ring, so the two places a reader can be standing look the same.
    public ColourPicker(string label, Style focus)
    {
        // Easy to miss beside a saturated spectrum, which has no dark edge of its own.
        knob = new Grid
        {
            Width = BarH, Height = BarH,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Children =
            {
                new Ellipse { Stroke = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), StrokeThickness = 1 },
                new Ellipse { Stroke = Brushes.White, StrokeThickness = 2, Margin = new Thickness(1) },
            },
        };
        hueKnob = new Border
        {
            Width = 6, Height = 18,
            CornerRadius = new CornerRadius(2), BorderThickness = new Thickness(2), BorderBrush = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
        };
        SetResourceReference(BackgroundProperty, "Surface");
        SetResourceReference(BorderBrushProperty, "BorderStrong");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(12);
        AutomationProperties.SetName(this, label + ", colour picker");

        // Focusable so the focus that moved here from the button stops where it lands - otherwise it has nowhere
        // to go once the popup closes and focus falls to the window.
        Field = new Border
        {
            Focusable = true, FocusVisualStyle = focus, Cursor = Cursors.Cross,
            Child = new Grid
            {
                Width = W, Height = H, Background = Brushes.Transparent,
                Children =
                {
                    hueFill,
                    new Rectangle { Fill = new LinearGradientBrush(Colors.White, Color.FromArgb(0, 255, 255, 255), new Point(0, 0), new Point(1, 0)) },
                    new Rectangle { Fill = new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Colors.Black, new Point(0, 0), new Point(0, 1)) },
                    knob,
                },
            },
        };
        AutomationProperties.SetName(Field, label + ", saturation and brightness");
        Bar = new Border
        {
            Margin = new Thickness(0, 10, 0, 0),
            Focusable = true, FocusVisualStyle = focus, Cursor = Cursors.Hand,
            Child = new Grid
            {
                Width = W, Height = 18, Background = Brushes.Transparent,
                Children =
                {
                    new Border { Height = BarH, CornerRadius = new CornerRadius(3), Background = Rainbow },
                    hueKnob,
                },
            },
        };
        AutomationProperties.SetName(Bar, label + ", hue");

        Child = new StackPanel { Children = { Field, Bar } };
        // Across is saturation and down is darkness, so the top edge is full brightness; a
        // captured drag past the edge is clamped by Pick.
        Drag(Field, p => Pick(hue, p.X / W, 1 - p.Y / H));
        // A drag past either end of the bar wraps round through Pick rather than stopping, e.g. x
        // = 210 gives 378, which lands on 18.
        Drag(Bar, p => Pick(p.X / W * 360, sat, val));

        // Up gives dy = -1, so brightness rises by Step; with Shift, one press moves 0.1.
        Field.KeyDown += (_, e) => Keys(e, (dx, dy) => Pick(hue, sat + dx * Step, val - dy * Step));
        // Right and Up both raise the hue and Left and Down lower it, 2 degrees a press or 10 with
        // Shift.
        Bar.KeyDown += (_, e) => Keys(e, (dx, dy) => Pick(hue + (dx - dy) * HueStep, sat, val));
        // A preview handler on the popup sees Enter and Escape before the field or the bar does.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter || e.Key == Key.Escape) { Done?.Invoke(); e.Handled = true; }   // Dismisses; never commits.
        };
        // With everything at zero, the knob starts in the bottom-left corner and the hue knob at
        // red.
        Draw();
    }

    // Fires on every pick.
    public event Action<int>? Picked;
    // Enter or Escape: the reader has finished.
    public event Action? Done;

    internal Border Field { get; }
    internal Border Bar { get; }
    internal (double H, double S, double V) Hsv => (hue, sat, val);

    /// <summary>
    /// Packed as 0xRRGGBB; each byte cast keeps only the low eight bits of its shift.
    /// </summary>
    private static Color Colour(int rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    private static LinearGradientBrush MakeRainbow()
    {
        GradientStopCollection stops = [];
        // Seven stops at 0, 60 ... 360 degrees; i * 60 % 360 turns the last one back into hue 0.
        for (int i = 0; i <= 6; i++) { stops.Add(new GradientStop(Colour(Rgb(i * 60 % 360, 1, 1)), i / 6d)); }
        LinearGradientBrush brush = new(stops, new Point(0, 0), new Point(1, 0));
        // Frozen because the brush is static and shared; a frozen brush can't be changed and can
        // be used from any thread.
        brush.Freeze();
        return brush;
    }

    // The press captures the pointer, so a drag that runs off the side keeps working.
    private void Drag(UIElement target, Action<Point> pick)
    {
        // Focus goes first so the arrow keys act on whichever part was just clicked.
        target.MouseLeftButtonDown += (_, e) => { target.Focus(); target.CaptureMouse(); pick(e.GetPosition(target)); e.Handled = true; };
        target.MouseMove += (_, e) => { if (target.IsMouseCaptured) { pick(e.GetPosition(target)); } };
        target.MouseLeftButtonUp += (_, _) => target.ReleaseMouseCapture();
    }

    // The axes match the box: up brightens, right saturates. Shift takes five, for reaching a colour sooner.
    private static void Keys(KeyEventArgs e, Action<int, int> move)
    {
        int by = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 5 : 1;
        (int dx, int dy) = e.Key switch
        {
            Key.Left => (-by, 0),
            Key.Right => (by, 0),
            Key.Down => (0, by),
            Key.Up => (0, -by),
            _ => (0, 0),
        };
        // Other keys stay unhandled, so Tab and the like still move focus.
        if (dx == 0 && dy == 0) { return; }
        move(dx, dy);
        e.Handled = true;
    }

    internal void FocusField() => Field.Focus();

    // The hue wraps round; saturation and brightness are held to 0..1.
    internal void Pick(double h, double s, double v)
    {
        // Remainder on a double keeps the sign, so -4 becomes 356 and 370 becomes 10.
        hue = ((h % 360) + 360) % 360;
        sat = Math.Clamp(s, 0, 1);
        val = Math.Clamp(v, 0, 1);
        Draw();
        int rgb = Rgb(hue, sat, val);
        // Set before Picked fires, so a handler that sends this colour straight back to Show
        // changes nothing.
        last = rgb;
        Picked?.Invoke(rgb);
    }

    // Reinstates a colour handed to it.
    internal void Show(int rgb)
    {
        // Going back through RGB would lose the hue of a grey, so a colour this picker just
        // produced keeps the knobs where they are.
        if (rgb == last) { return; }
        last = rgb;
        double r = (rgb >> 16 & 255) / 255d, g = (rgb >> 8 & 255) / 255d, b = (rgb & 255) / 255d;
        double hi = Math.Max(r, Math.Max(g, b)), span = hi - Math.Min(r, Math.Min(g, b));
        // A grey has no hue, so the last hue stays.
        if (span > 0)
        {
            // Example: 0xFF8000 gives r = 1, g ≈ 0.502, b = 0, span 1, so the hue is about 30.
            hue = hi == r ? 60 * (((g - b) / span % 6 + 6) % 6) : hi == g ? 60 * ((b - r) / span + 2) : 60 * ((r - g) / span + 4);
        }
        // Black has no saturation, so the last saturation stays.
        if (hi > 0)
        { sat = span / hi; }
        val = hi;
        Draw();
    }

    /// <summary>
    /// Takes h in 0..360 and s, v in 0..1. Example: h = 30, s = v = 1 gives c = 1, x = 0.5, m = 0,
    /// so 0xFF8000.
    /// </summary>
    internal static int Rgb(double h, double s, double v)
    {
        // The clamp absorbs small floating-point overshoot; 127.5 rounds to the even 128.
        static int Channel(double m) => (int)Math.Round(Math.Clamp(m, 0d, 1) * 255);
        double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
        (double r, double g, double b) = h switch
        {
            < 60 => (c, x, 0d),
            < 120 => (x, c, 0d),
            < 180 => (0d, c, x),
            < 240 => (0d, x, c),
            < 300 => (x, 0d, c),
            _ => (c, 0d, x),
        };
        return Channel(r + m) << 16 | Channel(g + m) << 8 | Channel(b + m);
    }

    private void Draw()
    {
        // The base is the pure hue; the white and black gradients laid over it supply saturation
        // and brightness.
        hueFill.Fill = new SolidColorBrush(Colour(Rgb(hue, 1, 1)));
        // The knob's own corner is at its own offset, so it's the middle that sits on the point.
        knob.Margin = new Thickness(sat * W - BarH / 2, (1 - val) * H - BarH / 2, 0, 0);
        // Centres the 6-wide knob on the hue, so at hue 0 it hangs 3 pixels left of the bar.
        hueKnob.Margin = new Thickness(hue / 360 * W - hueKnob.Width / 2, 0, 0, 0);
    }
}
