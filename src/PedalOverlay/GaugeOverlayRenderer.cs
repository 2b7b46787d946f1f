/*
 * Draws a Direct2D dashboard widget: a row of shift-light segments above optional speed and RPM
 * readouts on either side of a gear readout that is always shown. Layout is computed in unscaled
 * units from DashState, and pixel sizes and segment rectangles are derived from it through a
 * scale. DrawOverlay rebuilds the static layer (panel, segment frames, unit captions) only when
 * its cache asks for it, then paints the lit segments and live values on top on every call.
 */
using System;
using System.Numerics;
using App.Fuel.Projection;
using LapTiming;
using Localization;
using RaceOverlay.App;
using RaceOverlay.Race;
using RaceOverlay.Rendering;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using RectangleF = System.Drawing.RectangleF;
using Gauges = RaceOverlay.Rendering.OverlayRenderer; // not PedalOverlay.OverlayRenderer, the input graph

namespace PedalOverlay
{
    internal static class GaugeOverlayRenderer
    {
        public const float OuterPadding = 8f;
        private const float SegmentTop = 8f;
        private const float SegmentGap = 2f;
        private const float ValueFontSize = 26f;
        private const float GearFontSize = 42f;
        private const float UnitFontSize = 9f;
        private const float ValueColumnWidth = 84f;
        private const float GearColumnWidth = 64f;
        private const float BottomPadding = 8f;

        public static readonly WidgetAnchor DefaultWindow;
        private static readonly Color4[] SegmentColors;
        private static readonly Color4 WhiteBarColor;

        /// <summary>
        /// Adds the padding to the visible columns: 16 + 84 + 64 + 84 = 248 with both values shown,
        /// or 80 with neither.
        /// </summary>
        private static float ContentWidth(in DashState state)
        {
            return 2f * OuterPadding
                + (state.ShowSpeed ? ValueColumnWidth : 0f)
                + GearColumnWidth
                + (state.ShowRpm ? ValueColumnWidth : 0f);
        }

        /// <summary>
        /// The baselines chain downward: ValueBase is 42.2 and UnitBase is 52.5, so ComputeSize
        /// gives a height of 52.5 + 8 + 2 = 62.5.
        /// </summary>
        private static float RowTop => 24f;

        private static float ValueBase => RowTop + 18.199999f;

        private static float UnitBase => ValueBase + 4f + 6.2999997f;

        /// <summary>
        /// Sits midway between RowTop and UnitBase (38.25), pushed down by 14.7, which gives 52.95.
        /// </summary>
        private static float GearBase => (RowTop + UnitBase) / 2f + 14.7f;

        /// <summary>
        /// This is the middle of the speed column (8 + 84 / 2), which is always leftmost when it is
        /// shown.
        /// </summary>
        private static float SpeedCentre => 50f;

        public static Vector2 ComputeSize(in DashState state)
        {
            return new Vector2(ContentWidth(in state), UnitBase + BottomPadding + SegmentGap);
        }

        /// <summary>
        /// At scale 1.5, a widget of 248 × 62.5 rounds to 372 × 94 pixels.
        /// </summary>
        public static (int, int) ComputePixelSize(in DashState state, float scale)
        {
            Vector2 size = ComputeSize(in state);
            return ((int)MathF.Round(size.X * scale), (int)MathF.Round(size.Y * scale));
        }

        /// <summary>
        /// Splits the inner width into equal cells with 2-unit gaps: 15 segments at width 248 give
        /// (248 − 16 − 28) / 15 = 13.6 each, and each cell is 8 units tall. Each edge is snapped on
        /// its own so the gaps stay even after scaling.
        /// </summary>
        internal static RectangleF GetSegmentBounds(in DashState state, int index, float scale)
        {
            float segmentWidth = (ContentWidth(in state) - 2f * OuterPadding - (state.Segments - 1) * SegmentGap) / state.Segments;
            float left = OuterPadding + index * (segmentWidth + SegmentGap);
            float x = Gauges.SnapToGrid(left, scale);
            float y = Gauges.SnapToGrid(SegmentTop, scale);
            return new RectangleF(
                x,
                y,
                Gauges.SnapToGrid(left + segmentWidth, scale) - x,
                Gauges.SnapToGrid(16f, scale) - y);
        }

        /// <summary>
        /// WhiteBar gives every segment the same colour. Otherwise the per-segment state from
        /// Lights indexes the four-entry SegmentColors array, so that state must lie in 0..3.
        /// </summary>
        internal static Color4 GetSegmentColor(in DashState state, int index)
        {
            if (state.WhiteBar)
            {
                return WhiteBarColor;
            }
            return SegmentColors[state.Lights.GetSegmentState(index, state.Segments)];
        }

        /// <summary>
        /// Gives 124 with speed shown (8 + 84 + 32) and 40 without it; RpmCentre likewise gives 198
        /// or 114.
        /// </summary>
        private static float GearCentre(in DashState state)
        {
            return OuterPadding + (state.ShowSpeed ? ValueColumnWidth : 0f) + GearColumnWidth / 2f;
        }

        private static float RpmCentre(in DashState state)
        {
            return OuterPadding + (state.ShowSpeed ? ValueColumnWidth : 0f) + GearColumnWidth + ValueColumnWidth / 2f;
        }

        public static void DrawOverlay(ID2D1DeviceContext context, in DashState state, in WidgetStyle look, float scale, GraphicsHost host)
        {
            // The key holds only the inputs that change the static layer; speed, gear and the lit
            // count are left out so they never force a rebuild.
            RenderCache<(int, bool, bool, UnitSystem)> cache = host.unitSystemCache ??= new RenderCache<(int, bool, bool, UnitSystem)>();
            (int width, int height) = ComputePixelSize(in state, scale);
            OverlayPainter.OverlayStyle2 style = OverlayPainter.CreateStyle(in look);

            (int, bool, bool, UnitSystem) key = (state.Segments, state.ShowSpeed, state.ShowRpm, state.Units);
            // When this returns true, the static layer is redrawn and finished with Restore;
            // DrawTo composites the cached layer on every call.
            if (cache.Refresh(context, in key, in look, scale, width, height, look.GetBoxShadowMargin(scale)))
            {
                WidgetPainter.DrawPanel(context, cache.Brush, in style, width / scale, height / scale, 4f);
                if (style.Glass)
                {
                    WidgetPainter.DrawGlow(context, in style, width / scale, height / scale, 4f);
                }
                for (int segment = 0; segment < state.Segments; segment++)
                {
                    Gauges.DrawCellFrame(context, cache.Brush, GetSegmentBounds(in state, segment, scale), scale, 3f);
                }
                if (state.ShowSpeed)
                {
                    DrawUnitLabel(context, cache.Brush, TwitchAuth.Units.SpeedUnit(state.Units), SpeedCentre, in style);
                }
                if (state.ShowRpm)
                {
                    DrawUnitLabel(context, cache.Brush, Labels.pB(), RpmCentre(in state), in style);
                }
                cache.Restore(context);
            }
            cache.DrawTo(context);

            // Live content is laid out in unscaled units, so the scale is prepended here and the
            // previous transform is put back at the end.
            Matrix3x2 previous = context.Transform;
            context.Transform = Matrix3x2.CreateScale(scale) * previous;
            ID2D1SolidColorBrush brush = cache.Brush;

            // Stops a Lit count above Segments from drawing past the row; zero or a negative count
            // lights nothing.
            int lit = Math.Min(state.Lit, state.Segments);
            for (int segment = 0; segment < lit; segment++)
            {
                brush.Color = GetSegmentColor(in state, segment);
                context.FillRoundedRectangle(new RoundedRectangle(GetSegmentBounds(in state, segment, scale), 2f, 2f), brush);
            }

            float valueTop = ValueBase - WidgetPainter.CenterTextVertically(0f, ValueFontSize, 1.55f, Labels.SQ());
            if (state.ShowSpeed)
            {
                DrawValue(context, brush, state.Speed, SpeedCentre, valueTop, in style);
            }
            if (state.ShowRpm)
            {
                DrawValue(context, brush, state.Rpm, RpmCentre(in state), valueTop, in style);
            }
            Gauges.DrawGearLabel(context, brush, state.Gear, GearCentre(in state), GearBase, GearFontSize, in style);

            context.Transform = previous;
        }

        private static void DrawValue(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, int value, float centreX, float top, in OverlayPainter.OverlayStyle2 style)
        {
            // int.MinValue marks a missing reading, which is shown as placeholder text in the dim
            // colour instead of a number.
            if (value == int.MinValue)
            {
                Gauges.DrawCenteredText(context, brush, WeatherText.MissingText, centreX, top, ValueFontSize, style.DimColor, in style);
                return;
            }
            Gauges.DrawNumber(context, brush, value, centreX, top, ValueFontSize, style.Text, in style, Labels.c());
        }

        /// <summary>
        /// Centres the caption by shifting it left by half of its measured width.
        /// </summary>
        private static void DrawUnitLabel(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, string text, float centreX, in OverlayPainter.OverlayStyle2 style)
        {
            float textWidth = WidgetPainter.MeasureTextWidth(text, UnitFontSize, FontWeight.Normal, 0.06f, Labels.SQ());
            WidgetPainter.DrawText(context, brush, text, centreX - textWidth / 2f, UnitBase, UnitFontSize, FontWeight.Normal, 0.06f, style.DimColor, false, style.Shadow, Labels.SQ());
        }

        /// <summary>
        /// DefaultWindow's horizontal offset is the negative sum of half the example pedals overlay
        /// width, a 12-unit gap, and half the sample state's ContentWidth, with both halves rounded
        /// up.
        /// </summary>
        static GaugeOverlayRenderer()
        {
            OverlaySnapshot pedals = OverlaySnapshot.FromOptions(in InputFrame.ExampleFrame, new PedalsOptions(), UnitSystem.Metric, null, default(PedalColors));
            int pedalsOffset = (int)MathF.Ceiling(Gauges.OverlaySize(in pedals).X / 2f) + 12;
            DashState sample = new DashState(0, 0, 0, 0, 15, true, true, false, UnitSystem.Metric, default(ShiftLights));
            DefaultWindow = new WidgetAnchor(false, true, 0, Gauges.DefaultOptions.MarginY, false, true, -(pedalsOffset + (int)MathF.Ceiling(ContentWidth(in sample) / 2f)));
            SegmentColors = new Color4[] { OverlayPainter.BlueAccent, OverlayPainter.DarkRedColor, OverlayPainter.PaleGray, OverlayPainter.OrangeColor };
            WhiteBarColor = WidgetPainter.WhiteWithAlpha(1f);
        }
    }
}
