using System.Numerics;
using LapTiming;
using PedalOverlay;
using RaceOverlay.Overlay;
using RaceOverlay.Race;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace RaceOverlay.Rendering;

/// <summary>
/// The track map's static layer (outline, wind colours, ticks, labels, legend) kept as a bitmap and redrawn only when
/// the layout, look or scale changes, the outline's geometries fitted onto the 300 × 300 canvas, and the live car dots
/// drawn over it each frame.
/// </summary>
internal sealed class TrackMapCache : IDisposable
{
    /// <summary>Wind levels per class: 0 (none) to 6 (full), as GetWindColorBlended reads them.</summary>
    private const int Levels = 7;
    /// <summary>
    /// Space kept free on each side of the canvas when Fit scales the outline.
    /// </summary>
    private const float Pad = 24f;

    private readonly RenderCache<Layer> layer = new();
    private TrackShape? shape;
    private WindClass[]? classes;
    private byte[]? levels;
    private int rotate = int.MinValue;
    private float scale = 1f;
    private Vector2 centre, offset;

    /// <summary>The map's turn clockwise, in radians: the north arrow and the start-line arrow turn with it.</summary>
    public float AngleRad { get; private set; }

    /// <summary>The whole outline, for the glass style's shadow under the coloured lines.</summary>
    public ID2D1Geometry Loop { get; private set; } = GraphicsHost.d2dFactory.CreatePathGeometry();

    /// <summary>The outline's stretches, one geometry per wind class and level (see <see cref="SegmentWind"/>).</summary>
    public ID2D1Geometry?[] Lines { get; private set; } = new ID2D1Geometry?[5 * Levels];

    /// <summary>
    /// Example: index 15 is class 2, level 1.
    /// </summary>
    public static (WindClass, int) SegmentWind(int index) => ((WindClass)(index / Levels), index % Levels);

    /// <summary>A point of the shape (metres, y north) on the canvas (y down), turned by <see cref="AngleRad"/>.</summary>
    public Vector2 ToCanvas(double x, double y)
    {
        float sin = MathF.Sin(AngleRad), cos = MathF.Cos(AngleRad);
        // Clockwise turn with y north. The next line flips y for the downward canvas and centres
        // on the bounds' middle.
        var turned = new Vector2((float)x * cos + (float)y * sin, -(float)x * sin + (float)y * cos);
        return offset + new Vector2(turned.X - centre.X, centre.Y - turned.Y) * scale;
    }

    /// <summary>Redraws the static layer when it is out of date and gives its bitmap, <paramref name="margin"/> wider on each side.</summary>
    public ID2D1Bitmap Refresh(ID2D1DeviceContext context, in TrackMapStyle d, in WidgetStyle look, float scale, int width, int height, int margin)
    {
        // Width and height are in pixels. The layer is drawn in units of pixels divided by scale.
        if (layer.Refresh(context, new Layer(d), in look, scale, width, height, margin))
        {
            TrackOverlayRenderer.DrawTrackLayer(context, in d, in look, scale, width / scale, height / scale, this);
            layer.Restore(context);
        }
        return layer.Bitmap!;
    }

    /// <summary>Fits the outline to the canvas and splits it by wind; the same shape, wind and turn keep what was built.</summary>
    public void Update(TrackShape shape, WindClass[]? classes, byte[]? levels, int rotate)
    {
        // Arrays are compared by reference. A new array with the same contents still rebuilds
        // everything.
        if (ReferenceEquals(shape, this.shape) && classes == this.classes && levels == this.levels && rotate == this.rotate)
            return;
        this.shape = shape;
        this.classes = classes;
        this.levels = levels;
        this.rotate = rotate;
        AngleRad = rotate == TrackMapStyle.AutoRotate ? BestFit(shape) : rotate * MathF.PI / 180f;
        scale = Fit(shape, AngleRad, out centre);
        // The canvas is square, so both coordinates of its middle are CanvasWidth / 2.
        offset = new Vector2(TrackOverlayRenderer.CanvasWidth / 2f);

        int count = shape.XPoints.Length;
        // The old geometry is released before the replacement is built.
        Loop.Dispose();
        var loop = GraphicsHost.d2dFactory.CreatePathGeometry();
        using (var sink = loop.Open())
        {
            // Needs at least one point. The figure is closed back to point 0.
            sink.BeginFigure(ToCanvas(shape.XPoints[0], shape.YPoints[0]), FigureBegin.Hollow);
            for (int i = 1; i < count; i++)
                sink.AddLine(ToCanvas(shape.XPoints[i], shape.YPoints[i]));
            sink.EndFigure(FigureEnd.Closed);
            sink.Close();
        }
        Loop = loop;

        // Each run of points in one bucket becomes a figure of that bucket's geometry.
        var runs = new List<(int From, int To)>[Lines.Length];
        // Groups consecutive points by bucket. Runs break at the array end, so matching buckets at
        // both ends become two figures.
        for (int i = 0; i < count;)
        {
            int bucket = Bucket(i, count), end = i + 1;
            while (end < count && Bucket(end, count) == bucket)
                end++;
            (runs[bucket] ??= []).Add((i, end));
            i = end;
        }
        for (int b = 0; b < Lines.Length; b++)
        {
            // Old geometries are always disposed. A bucket with no run becomes null, and DrawTrack
            // skips it.
            Lines[b]?.Dispose();
            Lines[b] = runs[b] == null ? null : Figures(runs[b], shape);
        }
    }

    /// <summary>The cars on the outline: the others first, the focus car on top in the highlight colour.</summary>
    public void DrawHighlights(ID2D1DeviceContext context, in TrackMapStyle d, Color4 highlight)
    {
        var view = d.View;
        // Dots are drawn only over the shape Update last fitted. Any other view draws nothing.
        if (view.Shape == null || view.Cars == null || !ReferenceEquals(view.Shape, shape))
            return;
        using var brush = context.CreateSolidColorBrush(highlight);
        // A labelled dot is twice as large to hold its text.
        float radius = (d.Labels == DotLabel.None ? TrackOverlayRenderer.DotRadius : TrackOverlayRenderer.DotRadius * 2f) * d.DotSize;
        foreach (var car in view.Cars)
        {
            // Two passes, so the focus car is drawn last and sits on top.
            if (!car.IsFocus)
                DrawDot(context, brush, in car, d.Labels, WidgetPainter.FromRgb(car.ClassColor < 0 ? 0xFFFFFF : car.ClassColor), radius, d.DotSize);
        }
        foreach (var car in view.Cars)
        {
            if (!car.IsFocus)
                continue;
            if (d.Warn && car.OffTrack)
            {
                brush.Color = TrackOverlayRenderer.WithAlpha(OverlayPainter.OrangeColor, 0.9f);
                context.DrawEllipse(new Ellipse(Position(car.Pct), radius * 2.2f, radius * 2.2f), brush, 2f);
            }
            DrawDot(context, brush, in car, DotLabel.None, highlight, radius * 1.3f, d.DotSize);
        }
    }

    private void DrawDot(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, in CarState car, DotLabel label, Color4 color,
        float radius, float size)
    {
        Vector2 at = Position(car.Pct);
        brush.Color = new Color4(0f, 0f, 0f, 0.6f);
        // A dark disc one unit wider gives the dot an edge on any line colour.
        context.FillEllipse(new Ellipse(at, radius + 1f, radius + 1f), brush);
        brush.Color = color;
        context.FillEllipse(new Ellipse(at, radius, radius), brush);
        string text = TrackOverlayRenderer.GetDotLabelText(in car, label);
        if (text.Length == 0)
            return;
        float fontSize = TrackOverlayRenderer.LabelFontSize * size;
        float width = WidgetPainter.MeasureTextWidth(text, fontSize, FontWeight.Bold, 0f, Localization.Labels.SQ());
        WidgetPainter.DrawTextWithShadow(context, brush, text, at.X - width / 2f, at.Y - fontSize * 1.55f / 2f, fontSize,
            FontWeight.Bold, 0f, TrackOverlayRenderer.GetContrastingTextColor(color), false, null, Localization.Labels.SQ(), 1.55f);
    }

    private Vector2 Position(double pct)
    {
        shape!.SampleAt(pct, out double x, out double y);
        return ToCanvas(x, y);
    }

    /// <summary>The wind bucket of outline point <paramref name="i"/>; the class and level arrays may be coarser than the outline.</summary>
    private int Bucket(int i, int count)
    {
        // The long product avoids overflow. Example: 4 classes over 512 points put point 300 in
        // class 300 × 4 / 512 = 2.
        var wind = classes is { Length: > 0 } c ? c[(int)((long)i * c.Length / count)] : WindClass.None;
        // Missing levels mean full strength. Values above 6 are clamped to 6.
        int level = levels is { Length: > 0 } l ? Math.Min((int)l[(int)((long)i * l.Length / count)], Levels - 1) : Levels - 1;
        return (int)wind * Levels + level;
    }

    private ID2D1Geometry Figures(List<(int From, int To)> runs, TrackShape shape)
    {
        int count = shape.XPoints.Length;
        var geometry = GraphicsHost.d2dFactory.CreatePathGeometry();
        using var sink = geometry.Open();
        foreach (var (from, to) in runs)
        {
            sink.BeginFigure(ToCanvas(shape.XPoints[from], shape.YPoints[from]), FigureBegin.Hollow);
            // Up to the next run's first point, so the stretches join without gaps.
            for (int i = from + 1; i <= to; i++)
                sink.AddLine(ToCanvas(shape.XPoints[i % count], shape.YPoints[i % count]));
            sink.EndFigure(FigureEnd.Open);
        }
        sink.Close();
        return geometry;
    }

    /// <summary>The scale that fits the turned outline inside the canvas's padding, and the centre of its bounds.</summary>
    private static float Fit(TrackShape shape, float angle, out Vector2 centre)
    {
        float sin = MathF.Sin(angle), cos = MathF.Cos(angle);
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (int i = 0; i < shape.XPoints.Length; i++)
        {
            float x = shape.XPoints[i] * cos + shape.YPoints[i] * sin, y = -shape.XPoints[i] * sin + shape.YPoints[i] * cos;
            (minX, maxX, minY, maxY) = (MathF.Min(minX, x), MathF.Max(maxX, x), MathF.Min(minY, y), MathF.Max(maxY, y));
        }
        centre = new Vector2((minX + maxX) / 2f, (minY + maxY) / 2f);
        // The floor of 1 keeps a single-point shape from dividing by zero.
        float extent = MathF.Max(MathF.Max(maxX - minX, maxY - minY), 1f);
        // Example: 300 − 2 × 24 = 252 units over the larger side of the bounds.
        return (TrackOverlayRenderer.CanvasWidth - 2f * Pad) / extent;
    }

    /// <summary>The turn, in steps of 5°, at which the outline fills the square canvas best.</summary>
    private static float BestFit(TrackShape shape)
    {
        float best = 0f, bestScale = 0f;
        // 0–175° is enough, because a turn of 180° gives the same bounds. Strict > keeps the first
        // angle on ties.
        for (int deg = 0; deg < 180; deg += 5)
        {
            float angle = deg * MathF.PI / 180f, fit = Fit(shape, angle, out _);
            if (fit > bestScale)
                (best, bestScale) = (angle, fit);
        }
        return best;
    }

    public void Dispose()
    {
        layer.Dispose();
        Loop.Dispose();
        foreach (var line in Lines)
            line?.Dispose();
    }

    /// <summary>The layer's key: two styles are the same layer when <see cref="TrackMapStyle.IsSameLayout"/> says so.</summary>
    private readonly record struct Layer(TrackMapStyle Style)
    {
        public bool Equals(Layer other) => Style.IsSameLayout(other.Style);

        /// <summary>
        /// IsSameLayout has no matching hash, so every key shares one hash to stay consistent with
        /// Equals.
        /// </summary>
        public override int GetHashCode() => 0;
    }
}
