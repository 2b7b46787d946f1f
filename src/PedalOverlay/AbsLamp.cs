/*
 * Decides whether the ABS lamp is lit, and in what colour, from an input sample and the ABS
 * options, then draws it as a ring with four arcs and a label. Highlight turns a sample into a lit
 * flag and an RGB value. WheelMarker paints a background panel into a per-host cache only when the
 * cache asks for a refresh. Each call then draws the ring, arcs and label on top in the state's
 * colour. Layout places the lamp to the right of the pedal overlay.
 */
using System;
using System.Numerics;
using Vortice.Mathematics;
using RaceOverlay.App;
using RaceOverlay.Race;
using RaceOverlay.Rendering;
using Gauges = RaceOverlay.Rendering.OverlayRenderer; // not PedalOverlay.OverlayRenderer, the input graph

namespace PedalOverlay;

/// Estado de pintura da lâmpada ABS.
internal readonly record struct Highlight(bool Lit, int Rgb = 0xF59E0B) {
    /// Segundos que a lâmpada fica acesa depois de `blinkStart`.
    public const double BlinkWindow = 0.25;

    /// Acesa com `Abs`, ou dentro de `BlinkWindow` a partir de `blinkStart` (NaN = nunca),
    /// e só na fase acesa do pisca.
    public static Highlight FromSample(in global::App.Fuel.Projection.InputFrame s, AbsOptions options, double blinkStart = double.NaN) => new(
        IsLitInWindow(s.Abs, s.Time, blinkStart) && OverlaySnapshot.IsOnGrid(s.Time, AbsOptions.Hz(options.Blink)),
        ColorOf(options));
    /// <summary>
    /// Abs alone lights the lamp. Otherwise the time must fall in [start, start + 0.25): with start
    /// 10.0, time 10.2 is lit and 10.25 is not. A NaN start never lights, since every comparison
    /// with NaN is false.
    /// </summary>
    internal static bool IsLitInWindow(bool abs, double time, double start)
        => abs || (double.IsFinite(time) && time >= start && time - start < BlinkWindow);

    /// Pré-visualização — acesa e fixa.
    public static Highlight FromOptions(AbsOptions options) => new(true, ColorOf(options));

    /// <summary>
    /// An unparsable colour falls back to the record's default Rgb.
    /// </summary>
    private static int ColorOf(AbsOptions options)
        => !WidgetSettings.TryParseColor(options.Color, out var rgb) ? 0xF59E0B : rgb;
}

/// Desenho da lâmpada ABS — um círculo com quatro arcos à volta e o rótulo por baixo.
internal static class WheelMarker {
    public const float Padding = 8;
    /// <summary>
    /// Passed to cache.Refresh in Draw; the ring transform uses the same factor 48 as a literal.
    /// </summary>
    public const int Scale = 48;

    /// <summary>
    /// Stroke width, radii and angles are in unit space and are multiplied by 48 in Draw, so 0.27
    /// becomes a 12.96 px ring radius at scale 1.
    /// </summary>
    internal const float StrokeWidth = .075f;
    internal const float MarkerRadius = .27f;
    internal const float ArcRadius = .43f;
    /// <summary>
    /// Degrees; each arc runs from 12° to 52° before being mirrored into its quadrant.
    /// </summary>
    internal const float StartAngle = 12;
    internal const float EndAngle = 52;

    internal static readonly Color4 UnlitColor = WidgetPainter.WhiteWithAlpha(.22f);
    /// <summary>
    /// Round caps apply only to the arcs; the ellipse is stroked without this style.
    /// </summary>
    private static readonly Vortice.Direct2D1.ID2D1StrokeStyle RoundStroke = GraphicsHost.d2dFactory.CreateStrokeStyle(new Vortice.Direct2D1.StrokeStyleProperties {
        StartCap = Vortice.Direct2D1.CapStyle.Round, EndCap = Vortice.Direct2D1.CapStyle.Round,
        LineJoin = Vortice.Direct2D1.LineJoin.Round, MiterLimit = 10
    });
    /// <summary>
    /// Built once, on the first Draw that needs it.
    /// </summary>
    private static readonly Lazy<Vortice.Direct2D1.ID2D1PathGeometry> ArcGeometry = new(() => {
        Vortice.Direct2D1.ID2D1PathGeometry geometry = GraphicsHost.d2dFactory.CreatePathGeometry();
        using var sink = geometry.Open();
        // The sign pairs (x, y) mirror one arc into all four quadrants.
        foreach (int x in (int[])[-1, 1]) {
            foreach (int y in (int[])[-1, 1]) {
                sink.BeginFigure(Point(StartAngle), Vortice.Direct2D1.FigureBegin.Hollow);
                // Mirroring a single axis reverses orientation, so the sweep flips when x*y is
                // negative to keep every arc on the short path.
                sink.AddArc(new Vortice.Direct2D1.ArcSegment(Point(EndAngle), new Size(ArcRadius, ArcRadius), 0,
                    x * y > 0 ? Vortice.Direct2D1.SweepDirection.Clockwise : Vortice.Direct2D1.SweepDirection.CounterClockwise,
                    Vortice.Direct2D1.ArcSize.Small));
                // Left open so no chord joins the arc's ends.
                sink.EndFigure(Vortice.Direct2D1.FigureEnd.Open);

                Vector2 Point(float degrees) =>
                    new(x * ArcRadius * MathF.Cos(degrees * float.Pi / 180), y * ArcRadius * MathF.Sin(degrees * float.Pi / 180));
            }
        }
        sink.Close();
        return geometry;
    });
    private static readonly float LabelHeight = float.Ceiling(36.48f);
    /// <summary>
    /// 64 wide and ceil(36.48) + 16 = 53 high.
    /// </summary>
    private static readonly Vector2 BaseSize = new(64, LabelHeight + 2 * Padding);

    /// <summary>
    /// Computed once from the example frame with default pedal options: half the overlay's width,
    /// plus 12, plus half the lamp's width of 32.
    /// </summary>
    public static readonly WidgetAnchor Layout = new(false, true, 0, Gauges.DefaultOptions.MarginY, false, true,
        (int)MathF.Ceiling(Gauges.OverlaySize(OverlaySnapshot.FromOptions(global::App.Fuel.Projection.InputFrame.ExampleFrame,
            new PedalsOptions(), UnitSystem.Metric, null, default)).X / 2f)
        + 12 + (int)MathF.Ceiling(BaseSize.X / 2f));

    /// <summary>
    /// (32, 26.5): the horizontal middle, and the middle of the label-height band below the top
    /// padding.
    /// </summary>
    internal static Vector2 Centre => new(32, Padding + LabelHeight / 2);
    private static float LabelSize =>
        float.Round(17.28f / WidgetPainter.MeasureTextWidth(Localization.Labels.Sp(), 100, Vortice.DirectWrite.FontWeight.Bold, 0, Localization.Labels.SQ()) * 100 * 2) / 2;

    public static Vector2 GetMarkerSize(in Highlight state) => BaseSize;

    /// <summary>
    /// Banker's rounding applies, so scale 1.5 gives (96, 80) from 79.5.
    /// </summary>
    public static (int, int) GetScaledSize(in Highlight state, float scale)
        => ((int)float.Round(BaseSize.X * scale), (int)float.Round(BaseSize.Y * scale));

    /// Desenha a lâmpada à escala `scale`: o fundo vem da cache, o círculo, os arcos
    /// e o rótulo são pintados por cima na cor do estado.
    public static void Draw(Vortice.Direct2D1.ID2D1DeviceContext context, in Highlight state, in WidgetStyle look,
                            float scale, GraphicsHost host)
    {
        // One cache per host, created on first use.
        var cache = host.indexCache ??= new RenderCache<int>();
        var (width, height) = GetScaledSize(state, scale);
        // When Refresh returns true, the panel and glow are repainted in unscaled units, hence the
        // division by scale.
        if (cache.Refresh(context, Scale, look, scale, width, height, look.GetBoxShadowMargin(scale))) {
            var style = OverlayPainter.CreateStyle(look);
            WidgetPainter.DrawPanel(context, cache.Brush, style, width / scale, height / scale, 4);
            if (style.Glass)
                WidgetPainter.DrawGlow(context, style, width / scale, height / scale, 4);
            cache.Restore(context);
        }
        cache.DrawTo(context);
        // Saved so that both later transforms compose onto it and it can be put back at the end.
        var transform = ((Vortice.Direct2D1.ID2D1RenderTarget)context).Transform;
        var brush = cache.Brush;
        var color = state.Lit ? WidgetPainter.FromRgb(state.Rgb, 1) : UnlitColor;
        var centre = Centre;
        // One brush, set once here, strokes the ring, the arcs and the label.
        brush.Color = color;
        ((Vortice.Direct2D1.ID2D1RenderTarget)context).Transform = Matrix3x2.CreateScale(48) * Matrix3x2.CreateTranslation(centre) * Matrix3x2.CreateScale(scale) * transform;
        // The transform already scales by 48 and moves to Centre, so the ring sits at the origin.
        Vector2 origin = Vector2.Zero;
        ((Vortice.Direct2D1.ID2D1RenderTarget)context).DrawEllipse(new(ref origin, MarkerRadius, MarkerRadius), brush, StrokeWidth);
        ((Vortice.Direct2D1.ID2D1RenderTarget)context).DrawGeometry(ArcGeometry.Value, brush, StrokeWidth, RoundStroke);
        ((Vortice.Direct2D1.ID2D1RenderTarget)context).Transform = Matrix3x2.CreateScale(scale) * transform;
        // LabelSize measures the text at size 100 and scales it so its width is 17.28, rounded to
        // the nearest half point.
        var labelSize = LabelSize;
        // Centred horizontally on the lamp and placed 0.35 × labelSize below its centre.
        WidgetPainter.DrawText(context, brush, Localization.Labels.Sp(),
            centre.X - WidgetPainter.MeasureTextWidth(Localization.Labels.Sp(), labelSize, Vortice.DirectWrite.FontWeight.Bold, 0, Localization.Labels.SQ()) / 2,
            centre.Y + 0.7f * labelSize / 2, labelSize, Vortice.DirectWrite.FontWeight.Bold, 0, color, false, null, Localization.Labels.SQ());
        ((Vortice.Direct2D1.ID2D1RenderTarget)context).Transform = transform;
    }
}
