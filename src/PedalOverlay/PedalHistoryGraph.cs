/*
 * Paints the pedal history as a scrolling strip. Render maps the newest sample's time to an
 * absolute column, chooses between a full rebuild and an incremental paint, and passes the column
 * range, split at block boundaries, to DrawColumns. DrawColumns turns each range into a padded
 * time window and sample range, then for each half of the bitmap clears those columns and layers
 * bands, the reference lap and the live channels. The device context, bitmap and brush persist
 * between calls until Dispose.
 */
using System;
using System.Numerics;
using App.Fuel.Projection;
using LapTiming;
using RaceOverlay.Rendering;
using Vortice;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace PedalOverlay;

/// <summary>
/// The rolling pedal history, drawn with Direct2D into a double-width bitmap. Each
/// paint redraws only the columns added since the previous paint, so the newest edge
/// crosses old columns instead of rebuilding the whole strip. A change of options,
/// trace, restart count or a backward step of the newest column rebuilds it.
/// </summary>
internal sealed class TraceRenderer : IDisposable
{
    private enum Channel { Steering, Clutch, Throttle, Brake, Speed }

    // Round caps and joins, so every push reads as a curve between samples.
    private static readonly ID2D1StrokeStyle ArcStroke = GraphicsHost.d2dFactory.CreateStrokeStyle(new StrokeStyleProperties
    {
        StartCap = CapStyle.Round,
        EndCap = CapStyle.Round,
        LineJoin = LineJoin.Round,
        MiterLimit = 10f
    });

    public const int BufferColumns = 2;

    private ID2D1DeviceContext? Device;
    private ID2D1Bitmap1? Frame;
    private ID2D1SolidColorBrush? Paint;
    // What Frame was built from: the trace by reference, its restart count and the options.
    private TelemetryBuffer? Previous;
    private int PreviousRestarts;
    /// <summary>
    /// Compared as a whole with Equals on every paint; a change in any element, including the
    /// reference lap or its version, forces a rebuild.
    /// </summary>
    private (int Seconds, bool Clutch, bool Steering, bool Abs, bool Tc,
             LapRecord? Reference, long ReferenceVersion,
             (bool SpeedLine, bool Bands, WidgetStyle Look, float ToPixels,
              int Columns, int Height, PedalColors Colors) Real) FrameKey;
    /// <summary>
    /// Seam column of the last paint; incremental paints restart a few columns before it, and a
    /// smaller seam forces a rebuild.
    /// </summary>
    private long NewestColumn;

    internal int Rebuilds { get; private set; }

    internal long Columns { get; private set; }

    public readonly RenderCache<(int, int)> ColumnCache = new RenderCache<(int, int)>();
    public readonly RenderCache<(string, bool)> NameCache = new RenderCache<(string, bool)>();

    /// <summary>
    /// Returns the persistent bitmap, or null when there is nothing to draw; seamColumn is the
    /// absolute column of the newest sample and seamOffset its fraction in [0,1).
    /// </summary>
    public ID2D1Bitmap1? Render(ID2D1DeviceContext context, GraphicsHost host, in OverlayState state, in WidgetStyle look,
        float toPixels, int columns, int height, out long seamColumn, out float seamOffset)
    {
        seamColumn = 0;
        seamOffset = 0f;
        TelemetryBuffer trace = state.Trace;
        if (trace is null || trace.Count == 0 || columns < 1 || height < 1)
            return null;
        // Each half of the bitmap holds segments columns, two more than requested: with columns
        // 300 the bitmap is 604 pixels wide.
        int segments = columns + 2;

        // Math.Max keeps a zero Seconds from dividing by zero. Example: 300 columns over 10 s
        // gives 30 per second, so a newest time of 12.45 s gives position 373.5, seam 373, offset
        // 0.5.
        double columnsPerSecond = (double)columns / Math.Max(1, state.Seconds);
        double position = trace.Newest.Time * columnsPerSecond;
        seamColumn = (long)Math.Floor(position);
        seamOffset = (float)(position - seamColumn);

        (int, bool, bool, bool, bool, LapRecord?, long, (bool, bool, WidgetStyle, float, int, int, PedalColors)) key =
            (state.Seconds, state.Clutch, state.Steering, state.Abs, state.TractionControl, state.Reference, state.ReferenceVersion,
                (state.SpeedLine, state.Bands, look, toPixels, columns, height, state.Colors));
        bool rebuild = Frame is null ||
                       !key.Equals(FrameKey) ||
                       !ReferenceEquals(trace, Previous) ||
                       trace.Restarts != PreviousRestarts ||
                       seamColumn < NewestColumn;

        // Size depends only on columns and height, both part of the key, so a new bitmap always
        // coincides with a rebuild and is painted in full.
        if (Frame is null || Frame.PixelSize.Width != 2 * segments || Frame.PixelSize.Height != height)
        {
            Frame?.Dispose();
            Frame = context.CreateBitmap(new SizeI(2 * segments, height), IntPtr.Zero, 0,
                new BitmapProperties1(GraphicsHost.pixelFormat, 96f, 96f, BitmapOptions.Target));
        }

        // A rebuild paints exactly segments columns ending at the seam. Otherwise painting
        // restarts one column plus the stroke width before the last seam, so the previous newest
        // segment's round cap is redrawn: toPixels 1.5 and NewestColumn 370 give 366, never
        // earlier than the window start.
        long firstColumn = rebuild
            ? seamColumn - segments + 1
            : Math.Max(NewestColumn - (long)MathF.Ceiling(2f * toPixels) - 1, seamColumn - segments + 1);

        // Created once and reused; its target is attached for this paint and detached after
        // EndDraw.
        Device ??= host.D2D.CreateDeviceContext(DeviceContextOptions.None);
        Device.Target = Frame;
        Device.BeginDraw();
        Device.Transform = Matrix3x2.Identity;

        // Splits each end into a block index and position; the range spans at most segments
        // columns, so it touches one block or two adjacent ones. For firstColumn -5 and segments
        // 302, DivRem gives 0 remainder -5, corrected to block -1.
        long frontEnd = Math.DivRem(firstColumn, (long)segments, out long frontStart);
        long bounds = Math.DivRem(seamColumn, (long)segments, out long backStart);
        if (frontStart < 0) frontEnd--;
        if (backStart < 0) bounds--;
        OverlayPainter.OverlayStyle2 payload = OverlayPainter.CreateStyle(in look); // negative columns: DivRem truncates toward zero
        // Two blocks: first the front block's tail up to its last column, then the back block from
        // its first column to the seam.
        if (frontEnd == bounds)
        {
            DrawColumns(Device, trace, in state, in payload, firstColumn, seamColumn, frontEnd,
                segments, height, columnsPerSecond, toPixels);
        }
        else
        {
            DrawColumns(Device, trace, in state, in payload, firstColumn, frontEnd * segments + segments - 1, frontEnd,
                segments, height, columnsPerSecond, toPixels);
            DrawColumns(Device, trace, in state, in payload, bounds * segments, seamColumn, bounds,
                segments, height, columnsPerSecond, toPixels);
        }

        SharpGen.Runtime.Result end = Device.EndDraw();
        Device.Target = null;
        // A RecreateTarget result is not thrown, any other failure is; the bookkeeping below runs
        // only when nothing was thrown.
        if (end.Failure && end != ResultCode.RecreateTarget) end.CheckError();

        if (rebuild) Rebuilds++;
        Columns += seamColumn - firstColumn + 1;
        Previous = trace;
        PreviousRestarts = trace.Restarts;
        FrameKey = key;
        NewestColumn = seamColumn;
        return Frame;
    }

    private void DrawColumns(
        ID2D1DeviceContext target, TelemetryBuffer trace, in OverlayState state,
        in OverlayPainter.OverlayStyle2 look,
        long first, long last, long block,
        int segments, int height, double rate, float toPixels)
    {
        // The stroke is 2 * toPixels wide; the time window grows by that plus two columns per
        // side, and the sample range by one more, so lines crossing the clip edges still reach
        // them.
        float seam = 2 * toPixels;
        double pixels = (seam + 2) / rate;
        double start = first / rate - pixels;
        double end = (last + 1) / rate + pixels;
        ID2D1SolidColorBrush paint = Paint ??= target.CreateSolidColorBrush(OverlayPainter.IvoryColor);
        int from = Math.Max(0, trace.FirstIndexAtOrAfter(start) - 1);
        int through = Math.Min(trace.Count, trace.FirstIndexAtOrAfter(end) + 1);
        PedalColors colors = state.Colors;

        // The same columns land in both halves of the double-width bitmap.
        for (int pass = 0; pass < 2; pass++)
        {
            // Pass 0 places block b at x 0 to segments-1, pass 1 at segments onward. After both
            // passes the latest segments columns lie side by side, ending at x = segments + seam
            // mod segments: with segments 302 and seam 373, column 373 lands at x 71 and 373.
            double offset = (double)(block - pass) * segments;
            // The aliased clip confines Clear and all drawing to these columns, so only the
            // repainted columns are erased to transparent.
            target.PushAxisAlignedClip(new RawRectF((float)(first - offset), 0f, (float)(last - offset + 1d), height), AntialiasMode.Aliased);
            target.Clear(new Color4(0f, 0f, 0f, 0f));

            // Draw order is the layering: bands and the 35% alpha reference lap lie beneath the
            // live traces, and with bands shown no brake line is drawn.
            if (state.Bands)
                DrawBands(target, paint, trace, from, through, offset, rate, height, WidgetPainter.ScaleAlpha(colors.BrakeIn, 0.35f));

            LapRecord? reference = state.Reference;
            if (reference is not null)
            {
                DrawChannel(target, paint, trace, from, through, offset, rate, height, seam, Channel.Throttle,
                    WidgetPainter.ScaleAlpha(colors.ThrottleIn, 0.35f), default, false, reference);
                DrawChannel(target, paint, trace, from, through, offset, rate, height, seam, Channel.Brake,
                    WidgetPainter.ScaleAlpha(colors.BrakeIn, 0.35f), default, false, reference);
            }

            if (state.Steering)
                DrawChannel(target, paint, trace, from, through, offset, rate, height, seam, Channel.Steering, look.DimColor);
            if (state.Clutch)
                DrawChannel(target, paint, trace, from, through, offset, rate, height, seam, Channel.Clutch, colors.ClutchIn);
            DrawChannel(target, paint, trace, from, through, offset, rate, height, seam, Channel.Throttle,
                colors.ThrottleIn, colors.ResolveTc(in look), state.TractionControl);
            if (!state.Bands)
                DrawChannel(target, paint, trace, from, through, offset, rate, height, seam, Channel.Brake,
                    colors.BrakeIn, colors.AbsIn, state.Abs);
            if (state.SpeedLine)
                DrawChannel(target, paint, trace, from, through, offset, rate, height, seam, Channel.Speed, OverlayPainter.IvoryColor);

            target.PopAxisAlignedClip();
        }
    }

    /// <summary>
    /// A band opens at the first pair with brake at 0.5 or more and a gap of at most 0.25 s, and
    /// closes at the first pair failing either test, ending at that pair's earlier sample; at the
    /// last pair an open band ends at the later sample.
    /// </summary>
    private static void DrawBands(
        ID2D1DeviceContext target, ID2D1SolidColorBrush paint, TelemetryBuffer trace, int from, int through,
        double offset, double rate, int height, Color4 color)
    {
        paint.Color = color;
        double bandStart = double.NaN;
        for (int index = from; index + 1 < through; index++)
        {
            InputFrame current = trace[index];
            InputFrame next = trace[index + 1];
            bool braking = current.Brake >= 0.5f && next.Time - current.Time <= 0.25;
            if (braking && double.IsNaN(bandStart))
                bandStart = current.Time;
            if (!braking || index + 2 >= through)
            {
                if (!double.IsNaN(bandStart))
                {
                    double bandEnd = braking ? next.Time : current.Time;
                    target.FillRectangle(new RawRectF((float)(bandStart * rate - offset), 0f, (float)(bandEnd * rate - offset), height), paint);
                }
                bandStart = double.NaN;
            }
        }
    }

    private static void DrawChannel(
        ID2D1DeviceContext target, ID2D1SolidColorBrush paint, TelemetryBuffer trace, int from, int through,
        double offset, double rate, int height, float width, Channel channel, Color4 color,
        Color4 alertColor = default, bool alerts = false, LapRecord? ghost = null)
    {
        // The reference lap uses 0.6 of the stroke width.
        float strokeWidth = ghost == null ? width : width * 0.6f;
        paint.Color = color;
        for (int index = from; index + 1 < through; index++)
        {
            InputFrame current = trace[index];
            InputFrame next = trace[index + 1];
            // A gap over 0.25 s leaves a hole instead of joining distant samples.
            if (next.Time - current.Time > 0.25)
                continue;

            float fromY = ghost == null ? ChannelY(in current, channel, height, width) : ChannelY(ghost, in current, channel, height, width);
            float toY = ghost == null ? ChannelY(in next, channel, height, width) : ChannelY(ghost, in next, channel, height, width);
            // NaN comes from a reference lap with no sample at that lap distance.
            if (float.IsNaN(fromY) || float.IsNaN(toY))
                continue;

            // Each segment takes the alert color when its later sample has ABS set (brake) or TC
            // set (any other channel).
            if (alerts)
                paint.Color = (channel == Channel.Brake ? next.Abs : next.Tc) ? alertColor : color;
            target.DrawLine(
                new Vector2((float)(current.Time * rate - offset), fromY),
                new Vector2((float)(next.Time * rate - offset), toY),
                paint, strokeWidth, ArcStroke);
        }
    }

    private static float ChannelY(LapRecord ghost, in InputFrame s, Channel channel, int height, float width)
    {
        // The reference lap is read at the live sample's lap distance, aligning it by track
        // position rather than time; any channel but Brake reads its throttle.
        if (!ghost.SampleAt(s.LapDist, out DriverInputs inputs))
            return float.NaN;
        return OverlayRenderer.ComputeLeftOffset(channel == Channel.Brake ? inputs.Brake : inputs.Throttle, height, width);
    }

    private static float ChannelY(in InputFrame s, Channel channel, int height, float width)
    {
        // Steering alone uses the top offset; every other channel, Brake by default, uses the left
        // offset.
        switch (channel)
        {
            case Channel.Steering:
                return OverlayRenderer.ComputeTopOffset(s.SteeringShare, height, width);
            case Channel.Clutch:
                return OverlayRenderer.ComputeLeftOffset(s.Clutch, height, width);
            case Channel.Throttle:
                return OverlayRenderer.ComputeLeftOffset(s.Throttle, height, width);
            case Channel.Speed:
                return OverlayRenderer.ComputeLeftOffset(s.Speed, height, width);
            default:
                return OverlayRenderer.ComputeLeftOffset(s.Brake, height, width);
        }
    }

    public void Dispose()
    {
        ColumnCache.Dispose();
        NameCache.Dispose();
        Frame?.Dispose();
        Paint?.Dispose();
        Device?.Dispose();
        // With Frame null, a later Render treats the next paint as a rebuild.
        Frame = null;
        Paint = null;
        Device = null;
        Previous = null;
    }
}
