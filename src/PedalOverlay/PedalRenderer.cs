namespace PedalOverlay;

using System.Numerics;
using RaceOverlay.Rendering;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Color4 = Vortice.Mathematics.Color4;
using Gauges = RaceOverlay.Rendering.OverlayRenderer;
using RectangleF = System.Drawing.RectangleF;

/// <summary>The driver-input pedal bars with the wheel beside them</summary>
internal static class PedalRenderer {
	private const float NumberGap = 8;
	internal const float BarSpacing = 12;
	internal const float LabelGap = 11; // between the two sections when stacked
	internal const float ColumnGap = 6;
	internal const float RowGap = 6;
	private const float Ascent = 0.7f;
	private const float CaptionSize = 9;
	private const float CaptionGap = 3;

	public static readonly WidgetAnchor DefaultTheme = OverlayRenderer.DefaultLayout;

	#region page layout
	/// <summary>
	/// Net shift of -22, e.g. 100 becomes 78.
	/// </summary>
	internal static int OffsetByMargin(int value) => value + 8 - 30;

	/// <summary>the graph's width and the two boxes' margins</summary>
	internal static float GraphWidthWithPadding(in GraphSnapshot d) => d.Graph.Width + 2*NumberGap;

	/// <summary>
	/// The pedal bars' page size: the bars next to the graph, or the bars below it.
	/// Model-only, no device
	/// </summary>
	public static Vector2 MeasureOverlay(in GraphSnapshot d) {
		if (!d.Stack) {
			// Side by side: the width is the graph with a NumberGap margin on each side plus the
			// pedal block. The height is the taller of the padded graph and the pedal block.
			float x = GraphWidthWithPadding(in d) + Gauges.OverlaySize(d.Pedals).X, height = d.Graph.Height + 2*NumberGap;
			return new Vector2(x, MathF.Max(height, Gauges.OverlaySize(d.Pedals).Y));
		}
		PedalLayout l = ComputeLayout(in d);
		// Stacked: one more LabelGap below the section serves as the bottom margin.
		return new Vector2(l.Width, l.Bottom + LabelGap);
	}

	/// <summary>
	/// The pedal bars' size on the page, scaled.
	/// Model-only, no device
	/// </summary>
	public static (int Width, int Height) MeasureOverlayPixels(in GraphSnapshot d, float scale) {
		Vector2 size = MeasureOverlay(in d);
		// Each axis is rounded on its own, e.g. 250 × 1.5 = 375 pixels.
		return ((int)MathF.Round(size.X*scale), (int)MathF.Round(size.Y*scale));
	}

	/// <summary>How far below the top the pedal section must clear - the graph's height</summary>
	internal static float GraphHeightWithPadding(in GraphSnapshot d) => d.Graph.Height + 2*NumberGap;

	/// <summary>The stacked layout's geometry: the bars, the middle section, the wheel, the page's own width</summary>
	internal readonly record struct PedalLayout(
		// the bars' box
		float BarX, float BarLength, float NumberX,
		// the middle section, and the wheel's box beside it
		float MiddleX, float MiddleW, float WheelX, float WheelW, float Middle,
		float Bottom, float Block, float GearSize, float SpeedSize, float Radius,
		// the page's own width
		float Width);

	/// <summary>the stacked layout for the box's size - scales with the block's height, so the numbers aren't tiny</summary>
	internal static PedalLayout ComputeLayout(in GraphSnapshot d) {
		OverlaySnapshot p = d.Pedals;
		int n = Gauges.ColumnCount(in p);
		// Thickness of the bar stack, e.g. 3 bars of 10 give 30 + 2 × 12 = 54.
		float bars = n*p.BarWidth + (n - 1)*BarSpacing;
		// With 54, 54 × 1.1 = 59.4 is clamped to 44; the clamp keeps the numbers readable for thin
		// or thick bars.
		float block = Math.Clamp(bars*1.1f, 24, 44);
		float icon = Gauges.FontSizeFor(block);
		// Half the stack, kept within 12 to 22: 54 gives 22.
		float ring = Math.Clamp(bars/2, 12, 22);
		float gear = p.ShowGear ? Gauges.MeasureLabelWidth(block) : 0;
		float speed = p.ShowSpeed ? MathF.Max(WidgetPainter.MeasureTextWidth(Localization.Labels.nZ(), icon, FontWeight.SemiBold, 0, Localization.Labels.SQ()),
			WidgetPainter.MeasureTextWidth(TwitchAuth.Units.SpeedUnit(p.Units), CaptionSize, FontWeight.Normal, 0, Localization.Labels.SQ())) : 0;
		// The middle column exists only with text columns. ColumnGap is added only when gear and
		// speed are both shown.
		float middleW = Gauges.HasTextColumns(in p) ? gear + (p.ShowGear && p.ShowSpeed ? ColumnGap : 0) + speed
		                                            + 2*NumberGap : 0;
		// Without a wheel picture the wheel is the plain ring's diameter.
		float wheelW = p.Wheel is null ? 2*ring : Gauges.ScaleByPercentDiagonal(ring, p.WheelPictureSize);
		float wheelBox = p.ShowSteering ? wheelW + 2*NumberGap : 0;
		float number = ColumnGap + NumberW;
		// The section is as tall as its tallest part: the bars, the wheel (a plain ring adds a
		// sixth of its radius), the gear text or the speed block.
		float height = p.BarHeight, below = MathF.Max(bars, MathF.Max(p.ShowSteering
			? p.Wheel is null ? 2*ring + ring/6f : wheelW
			: 0, MathF.Max(p.ShowGear ? block*0.7f : 0, p.ShowSpeed ? TextBlockHeight(icon) : 0)));
		// The pedal section starts one LabelGap below the padded graph.
		float top = GraphHeightWithPadding(in d) + LabelGap;
		float middleX = NumberGap + height + number;
		// The page is never narrower than the graph, plus a NumberGap margin on each side.
		return new PedalLayout(NumberGap, height, NumberGap + height + ColumnGap + NumberW/2, middleX, middleW,
			middleX + middleW, wheelBox, top + below/2,
			top + below, bars, block, icon, ring,
			MathF.Max(d.Graph.Width, height + number + middleW + wheelBox) + 2*NumberGap);
	}

	/// <summary>
	/// A property, so the sample text is measured again on each read.
	/// </summary>
	private static float NumberW => WidgetPainter.MeasureTextWidth(Localization.Labels.NumberSample(), 12, FontWeight.SemiBold, 0, Localization.Labels.SQ());

	/// <summary>The height of a number with its caption below it</summary>
	private static float TextBlockHeight(float size) => size*Ascent + CaptionGap + CaptionSize*Ascent;

	/// <summary>One bar's box on the page, snapped to the pixel grid at a scale</summary>
	internal static RectangleF GetBarRect(in GraphSnapshot d, in PedalLayout l, int row, float scale) {
		// Rows run down from the top of a block centred on Middle, one bar thickness plus
		// BarSpacing per row.
		float top = l.Middle - l.Block/2 + row*(d.Pedals.BarWidth + BarSpacing);
		// Both edges are snapped and the size is taken between them, so neighbouring boxes share
		// exact pixel edges.
		float x = Gauges.SnapToGrid(l.BarX, scale), y = Gauges.SnapToGrid(top, scale);
		return new RectangleF(x, y, Gauges.SnapToGrid(l.BarX + l.BarLength, scale) - x,
			Gauges.SnapToGrid(top + d.Pedals.BarWidth, scale) - y);
	}

	/// <summary>The pedal section's centre point on the page</summary>
	internal static Vector2 GetBarOrigin(in GraphSnapshot d) => d.Stack
		? new Vector2(ComputeLayout(in d).WheelX + ComputeLayout(in d).WheelW / 2, ComputeLayout(in d).Middle)
		: Gauges.CenterPoint(d.Pedals) + new Vector2(GraphWidthWithPadding(in d), 0);

	/// <summary>The x positions of the dividers between the shown groups: an absent group's boundary is NaN</summary>
	internal static (float Bars, float Middle, float Wheel) GetPedalOffsets(in GraphSnapshot d) {
		float x = GraphWidthWithPadding(in d);
		(float w, float gap) = Gauges.ColumnOffsets(d.Pedals);
		bool text = Gauges.HasTextColumns(d.Pedals), steering = d.Pedals.ShowSteering;
		// The middle divider exists when either text or the wheel is shown. The wheel divider
		// exists only when both are.
		return (x, text | steering ? x + w : float.NaN,
			text & steering ? x + w + gap : float.NaN);
	}
	#endregion

	#region rendering
	/// <summary>The settings the cached background depends on</summary>
	private static OverlayLayout2 CacheKey(in GraphSnapshot d) => new OverlayLayout2(d.Stack, d.Pedals.ShowClutch, d.Pedals.ShowSteering, d.Pedals.ShowGear, d.Pedals.ShowSpeed,
		d.Pedals.Units, d.Pedals.BarWidth, d.Pedals.BarHeight, d.Graph.Width, d.Graph.Height);

	/// <summary>
	/// Draws the input graph with the pedal bars beside it or below it. The background is cached and only redrawn when the layout changes
	/// </summary>
	public static void Render(ID2D1DeviceContext c, in GraphSnapshot d, in WidgetStyle look, float scale, GraphicsHost host) {
		// Created on first render and kept on the host afterwards.
		RenderResources q = host.headerLayer ?? (host.headerLayer = new RenderResources());
		(int w, int h) = MeasureOverlayPixels(in d, scale);
		RenderCache<OverlayLayout2> cache = q.SettingsCache;
		OverlayLayout2 key = CacheKey(in d);
		// Only when the cache must be redrawn is the background painted, in page units (pixels
		// divided by scale). The target is restored before the bitmap is drawn.
		if (cache.Refresh(c, in key, in look, scale, w, h, look.GetBoxShadowMargin(scale))) {
			DrawBackground(c, cache.Brush, in d, in look, scale, w / scale, h / scale);
			cache.Restore(c);
		}
		cache.DrawTo(c);
		OverlayState graph = d.Graph;
		OverlayRenderer.DrawCachedBitmap(c, q.Brushes, in graph, in look, scale, host);
		// The pedal drawing changes the transform; it is put back at the end.
		Matrix3x2 saved = c.Transform;
		OverlayPainter.OverlayStyle2 style = OverlayPainter.CreateStyle(in look);
		if (!d.Stack) {
			// Shift by the snapped graph width in page units first, then scale, so the pedals line
			// up with the cached dividers.
			c.Transform = Matrix3x2.CreateTranslation(Gauges.SnapToGrid(GraphWidthWithPadding(in d), scale), 0)
			              * Matrix3x2.CreateScale(scale) * saved;
			OverlaySnapshot pedals = d.Pedals;
			Gauges.DrawGauges(c, cache.Brush, in pedals, scale, in style, host);
		} else {
			c.Transform = Matrix3x2.CreateScale(scale) * saved;
			DrawPedals(c, cache.Brush, in d, scale, in style, host);
		}
		c.Transform = saved;
	}

	/// <summary>Draws the cached background: the panel, the graph's grid, and the bars' boxes or the dividers between the groups</summary>
	private static void DrawBackground(ID2D1DeviceContext target, ID2D1SolidColorBrush brush, in GraphSnapshot d, in WidgetStyle look,
		float scale, float width, float height) {
		OverlayPainter.OverlayStyle2 style = OverlayPainter.CreateStyle(in look);
		WidgetPainter.DrawPanel(target, brush, in style, width, height, 4);
		if (style.Glass)
			WidgetPainter.DrawGlow(target, in style, width, height, 4);
		OverlayState graph = d.Graph;
		OverlayRenderer.DrawGrid(target, brush, in graph, in style, scale);
		if (d.Stack) {
			PedalLayout l = ComputeLayout(in d);
			// Horizontal rule between the graph and the pedal section.
			WidgetPainter.FillSnappedRect(target, brush, NumberGap, width - NumberGap, GraphHeightWithPadding(in d), scale, style.Rule);
			for (int row = 0; row < Gauges.ColumnCount(d.Pedals); row++)
				Gauges.DrawCellFrame(target, brush, GetBarRect(in d, in l, row, scale), scale, 3);
			return;
		}
		(float bars, float middle, float wheel) = GetPedalOffsets(in d);
		float top = 14, bottom = height - NumberGap - RowGap;
		ReadOnlySpan<float> dividers = [bars, middle, wheel];
		foreach (float x in dividers) {
			// NaN marks a group that is not shown, so it gets no divider.
			if (!float.IsNaN(x))
				DrawDivider(target, brush, x, top, bottom, scale, style.Rule);
		}
		Matrix3x2 saved = target.Transform;
		target.Transform = Matrix3x2.CreateTranslation(Gauges.SnapToGrid(GraphWidthWithPadding(in d), scale), 0) * saved;
		Gauges.DrawCellBackgrounds(target, brush, d.Pedals, scale);
		target.Transform = saved;
	}

	/// <summary>A vertical rule at least one pixel wide, snapped to the pixel grid</summary>
	private static void DrawDivider(ID2D1DeviceContext target, ID2D1SolidColorBrush brush, float x, float top, float bottom,
		float scale, Color4 color) {
		// At least one device pixel wide. Scale 1.5 gives 2 pixels (1.33 page units); scale 0.5
		// gives 1 pixel (2 page units).
		float width = MathF.Max(1, MathF.Round(scale)) / scale;
		// Centred on x, with the left edge on a pixel boundary.
		float left = MathF.Round(x*scale - width*scale/2) / scale;
		brush.Color = color;
		target.FillRectangle(new Vortice.RawRectF(left, top, left + width, bottom), brush);
	}

	/// <summary>Draws the stacked pedal section - the bars, the gear and speed, then the wheel</summary>
	private static void DrawPedals(ID2D1DeviceContext target, ID2D1SolidColorBrush brush, in GraphSnapshot d,
		float scale, in OverlayPainter.OverlayStyle2 p, GraphicsHost host) {
		OverlaySnapshot pedals = d.Pedals;
		PedalLayout l = ComputeLayout(in d);
		PedalColors colors = pedals.Colors;
		// Row order is clutch (only when shown), then brake, then throttle; the row index advances
		// only for bars drawn.
		int row = 0;
		if (pedals.ShowClutch)
			DrawBar(target, brush, in d, in l, row++, pedals.Clutch, colors.ClutchIn, scale, in p);
		// While ABS is active the brake bar takes the ABS colour; likewise the throttle takes the
		// TC colour while TC is active.
		DrawBar(target, brush, in d, in l, row++, pedals.Brake, pedals.Abs ? colors.AbsIn : colors.BrakeIn,
			scale, in p);
		DrawBar(target, brush, in d, in l, row, pedals.Throttle, pedals.Tc ? colors.ResolveTc(in p) : colors.ThrottleIn, scale, in p);
		if (Gauges.HasTextColumns(in pedals)) {
			float gear = pedals.ShowGear ? Gauges.MeasureLabelWidth(l.GearSize) : 0, middleX = l.MiddleX + NumberGap;
			if (pedals.ShowGear)
				Gauges.DrawGearLabel(target, brush, pedals.Gear, middleX + gear / 2,
					l.Middle + l.GearSize*Ascent/2, l.GearSize, in p);
			if (pedals.ShowSpeed) {
				// Speed is centred between its own start and the middle column's inner right edge.
				float speedX = middleX + gear + (pedals.ShowGear ? ColumnGap : 0);
				float right = l.MiddleX + l.MiddleW - NumberGap;
				// Places the number's baseline so that the number and its caption together are
				// centred on Middle.
				float speedY = l.Middle - TextBlockHeight(l.SpeedSize)/2
				               + l.SpeedSize*Ascent;
				Gauges.DrawSpeedLabel(target, brush, pedals.Speed, pedals.Units, (speedX + right)/2, speedY, speedY + CaptionGap + CaptionSize*Ascent,
					l.SpeedSize, in p);
			}
		}
		if (pedals.ShowSteering)
			Gauges.DrawSteeringWheel(target, brush, new Vector2(l.WheelX + l.WheelW/2, l.Middle), l.Radius,
				pedals.Steering, pedals.Wheel, pedals.WheelPictureSize, float.NaN, in p, host);
	}

	/// <summary>One bar in its row with its reading beside it</summary>
	private static void DrawBar(ID2D1DeviceContext target, ID2D1SolidColorBrush brush, in GraphSnapshot d, in PedalLayout l,
		int row, int reading, Color4 bar, float scale, in OverlayPainter.OverlayStyle2 p) {
		RectangleF cell = GetBarRect(in d, in l, row, scale);
		float size = 12;
		float textY = cell.Y + cell.Height/2 + size*Ascent/2
		              - WidgetPainter.CenterTextVertically(0, size, 1.55f, Localization.Labels.SQ());
		// int.MinValue means no reading: a dimmed placeholder and no bar.
		if (reading == int.MinValue) {
			Gauges.DrawCenteredText(target, brush, WeatherText.MissingText, l.NumberX, textY, size, p.DimColor, in p);
			return;
		}
		Gauges.FillBar(target, brush, cell, reading, bar, scale, true, 3);
		Gauges.DrawNumber(target, brush, reading, l.NumberX, textY, size, p.Text, in p, Localization.Labels.c());
	}
	#endregion
}
