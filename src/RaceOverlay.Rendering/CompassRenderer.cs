/*
 * Draws a scaled wind-compass panel into a caller's Direct2D context, with a dial showing a car
 * body and a wind arrow, then optional description, speed and bearing text. GetPanelSize fixes the
 * unscaled layout, GetScaledSize rounds it to pixels, and DrawOverlay lays out from those rounded
 * pixels. ComputeArrowAngles turns tenths-of-degree inputs or whole-degree fallbacks into the
 * arrow and car angles. The arrow geometry and stroke style are built once from the shared factory
 * and reused on every draw.
 */
namespace RaceOverlay.Rendering
{
    using System;
    using PedalOverlay;
    using Vortice.Direct2D1;
    using Vortice.DirectWrite;
    using Vortice.Mathematics;
    using static System.MathF;
    using Brush = Vortice.Direct2D1.ID2D1SolidColorBrush;
    using Device = Vortice.Direct2D1.ID2D1DeviceContext;
    using Matrix3x2 = System.Numerics.Matrix3x2;
    using PathGeometry = Vortice.Direct2D1.ID2D1PathGeometry1;
    using PathSink = Vortice.Direct2D1.ID2D1GeometrySink;
    using RectangleF = System.Drawing.RectangleF;
    using RoundedRectangle = Vortice.Direct2D1.RoundedRectangle;
    using StrokeCaps = Vortice.Direct2D1.ID2D1StrokeStyle;
    using Vector2 = System.Numerics.Vector2;

    internal static class CompassRenderer
    {
        public const Single FullWidth = 200f;
        public const Single CompactWidth = 132f;
        private const Single Padding = 8f;
        private const Single DescriptionHeight = 20.15f;
        private const Single SpeedHeight = 31f;
        private const Single HeadingHeight = 17.05f;

        /// <summary>
        /// Compact: 132 - 2 - 16 = 114, under the 150 cap; full: 200 - 2 - 16 = 182, capped to 150.
        /// </summary>
        private static Single DialSize(Boolean compact) => MathF.Min(150f, (compact ? CompactWidth : FullWidth) - 2f - 2 * Padding);

        /// <summary>
        /// Height stacks 9 top margin, dial, 24.15 for a description, speed row, heading row and 11
        /// bottom; full width with every row gives 9 + 150 + 24.15 + 31 + 17.05 + 11 = 242.2.
        /// </summary>
        public static Vector2 GetPanelSize(in WindCompassView options)
        {
            Single dial = DialSize(options.Compact);
            return new(options.Compact ? CompactWidth : FullWidth,
                       9f + dial + (options.Description ? 24.15f : 0f) + SpeedHeight + (options.Heading ? HeadingHeight : 0f) + 10f + 1f);
        }

        /// <summary>
        /// Each side is rounded separately, so 242.2 at factor 1.5 gives 363 pixels.
        /// </summary>
        public static (Int32, Int32) GetScaledSize(in WindCompassView options, Single factor)
        {
            Vector2 size = GetPanelSize(options);
            return ((Int32)Round(size.X * factor), (Int32)Round(size.Y * factor));
        }

        // Renders into the current D2D target. Caller owns the D2D device context.
        public static void DrawOverlay(Device context, in WindCompassView options, in WidgetStyle look, Single factor)
        {
            // The caller's transform is kept and restored at the end, so scaling never leaks out
            // of this call.
            Matrix3x2 transform = context.Transform;
            Matrix3x2 scale = Matrix3x2.CreateScale(factor) * transform;
            context.Transform = scale;
            (Int32, Int32) tuple = GetScaledSize(options, factor);
            Int32 pixelWidth = tuple.Item1;
            Int32 pixelHeight = tuple.Item2;
            // Dividing the rounded pixels back by the factor lets the panel fill whole pixels: 363
            // / 1.5 gives 242 units.
            Single width = (Single)pixelWidth / factor;
            Single height = (Single)pixelHeight / factor;
            Single dial = DialSize(options.Compact);
            OverlayPainter.OverlayStyle2 style = OverlayPainter.CreateStyle(look);
            WindReading view = options.View;
            using Brush brush = context.CreateSolidColorBrush(OverlayPainter.IvoryColor);
            WidgetPainter.DrawPanel(context, brush, style, width, height, 4f);
            // The dial is drawn in a 160-unit square centred on (80, 80), scaled to the dial size,
            // centred horizontally and placed 9 units down.
            Matrix3x2 face = Matrix3x2.CreateScale(dial / 160f) * Matrix3x2.CreateTranslation((width - dial) / 2f, 9f) * scale;
            context.Transform = face;
            brush.Color = style.Line;
            // Ring of radius 66, then one tick mark at each of the four cardinal points.
            context.DrawEllipse(new Ellipse(new Vector2(80f, 80f), 66f, 66f), brush, 2f);
            brush.Color = style.Faint;
            context.DrawLine(new(80f, 10f), new(80f, 20f), brush, 2f);
            context.DrawLine(new(80f, 140f), new(80f, 150f), brush, 2f);
            context.DrawLine(new(10f, 80f), new(20f, 80f), brush, 2f);
            context.DrawLine(new(140f, 80f), new(150f, 80f), brush, 2f);
            (Single, Single) arrow = ComputeArrowAngles(options);
            Single needle = arrow.Item1;
            Single car = arrow.Item2;
            // A NaN angle means no data, so that shape is skipped.
            if (!Single.IsNaN(car))
            {
                context.Transform = Rotation(car) * face;
                brush.Color = OverlayPainter.IvoryColor;
                context.FillRoundedRectangle(new RoundedRectangle(new RectangleF(70f, 56f, 20f, 46f), 8f, 8f), brush);
            }
            if (!Single.IsNaN(needle))
            {
                // The arrow geometry lies along the right-hand radius, so subtracting 90 puts
                // angle 0 at the top of the dial.
                context.Transform = Rotation(needle - 90f) * face;
                brush.Color = OverlayPainter.BlueAccent;
                context.DrawGeometry(ArrowGeometry, brush, 7f, ArrowStroke);
            }
            // Text rows go back to plain panel scale below the dial.
            context.Transform = scale;
            Single y = 9f + dial;
            if (options.Description)
            {
                String text = WindFormatter.WindWordText(view.Word);
                // The word is drawn 4 units below the row top; together with its height this is
                // the 24.15 also added in GetPanelSize, so the two must change together.
                DrawCentered(context, brush, text.Length == 0 ? WeatherText.MissingText :
                    text.ToUpperInvariant(), width, y + 4f, 13f, FontWeight.Bold, 0.07f, style.Text, style.Shadow);
                y += 24.15f;
            }
            // Int32.MinValue marks a missing speed and is shown as the missing-text marker.
            String speed = view.Speed == Int32.MinValue ? WeatherText.MissingText : WindFormatter.NumberText(view.Speed),
                unit = Localization.Labels.l() + WindFormatter.UnitsText(options.Formats);
            DrawCentered(context, brush, speed + unit, width, y, 20f, FontWeight.SemiBold, 0f, style.Text, style.Shadow);
            y += SpeedHeight;
            if (options.Heading)
            {
                String head = WindFormatter.BearingText(view);
                DrawCentered(context, brush, head.Length == 0 ? WeatherText.MissingText : head, width, y, 11f, FontWeight.Normal,
                    0.05f, style.DimColor, style.Shadow);
            }
            // The glow is drawn last so it sits over everything else.
            if (style.Glass) WidgetPainter.DrawGlow(context, style, width, height, 4f);
            context.Transform = transform;
        }

        /// <summary>
        /// Returns (arrow, car). In north-up mode the arrow takes the north angle and the car is
        /// turned by north minus car, normalised into 0 to 360: north 30, car 350 gives -320 % 360
        /// = -320, + 360 = 40. Otherwise the arrow takes the car-relative angle and the car stays
        /// upright at 0.
        /// </summary>
        internal static (Single, Single) ComputeArrowAngles(in WindCompassView options)
        {
            WindReading view = options.View;
            Single car = ParseTenths(options.CarHeadingTenths, view.ArrowCarDeg), north = ParseTenths(options.North10, view.ArrowNorthDeg),
                relative = !options.NorthUp ? 0f : Single.IsNaN(north) || Single.IsNaN(car) ? Single.NaN :
                    ((north - car) % 360f + 360f) % 360f;
            return (options.NorthUp ? north : car, relative);
        }

        /// <summary>
        /// Converts degrees to radians and rotates about the dial centre (80, 80).
        /// </summary>
        private static Matrix3x2 Rotation(Single degrees) => Matrix3x2.CreateRotation(degrees * (Single)Math.PI / 180f,
            new Vector2(80f, 80f));

        /// <summary>
        /// Round caps and joins give the arrow shaft and head rounded ends.
        /// </summary>
        private static readonly StrokeCaps ArrowStroke = GraphicsHost.d2dFactory.CreateStrokeStyle(new StrokeStyleProperties
        {
            StartCap = CapStyle.Round, EndCap = CapStyle.Round, DashCap = CapStyle.Round,
            LineJoin = LineJoin.Round, MiterLimit = 10f
        });

        private static readonly ID2D1PathGeometry ArrowGeometry = CreateArrowGeometry();

        /// <summary>
        /// Two open hollow figures: a shaft from the rim at 146 to 102 along y = 80, and a chevron
        /// whose tip at 101 points toward the centre.
        /// </summary>
        private static ID2D1PathGeometry CreateArrowGeometry()
        {
            PathGeometry geometry = GraphicsHost.d2dFactory.CreatePathGeometry();
            using PathSink sink = geometry.Open();
            sink.BeginFigure(new(146f, 80f), FigureBegin.Hollow);
            sink.AddLine(new(102f, 80f));
            sink.EndFigure(FigureEnd.Open);
            sink.BeginFigure(new(112f, 69f), FigureBegin.Hollow);
            sink.AddLine(new(101f, 80f));
            sink.AddLine(new(112f, 91f));
            sink.EndFigure(FigureEnd.Open);
            sink.Close();
            return geometry;
        }

        /// <summary>
        /// Centres by measured width: 60 units of text in a 200-unit panel starts at x = 70.
        /// </summary>
        private static void DrawCentered(Device context, Brush brush, String text, Single width, Single top, Single size,
            FontWeight weight, Single spacing, Color4 color, OverlayTint? shadow)
        {
            WidgetPainter.DrawTextWithShadow(context, brush, text,
                (width - WidgetPainter.MeasureTextWidth(text, size, weight, spacing, Localization.Labels.SQ())) / 2f,
                top, size, weight, spacing, color, false, shadow, Localization.Labels.SQ(), 1.55f);
        }

        /// <summary>
        /// 1234 tenths gives 123.4 degrees. When tenths is Int32.MinValue the fallback is used as
        /// whole degrees, not divided by 10, and when both are Int32.MinValue the result is NaN.
        /// </summary>
        internal static Single ParseTenths(Int32 tenths, Int32 fallback)
        {
            return tenths == Int32.MinValue ? fallback == Int32.MinValue ? Single.NaN : fallback : tenths / 10f;
        }
    }
}
