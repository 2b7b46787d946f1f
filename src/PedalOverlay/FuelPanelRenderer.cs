/*
 * Computes the logical size of a fuel overlay panel and draws it with Direct2D in one of three
 * modes: a pit-stop screen, a table handed off to FuelPanel, or a race layout. The race layout is
 * made of a value grid, an optional three-cell laps block and an optional strip holding a tank bar
 * and a pit chip. Measuring and drawing use the same size helpers, and DrawScaled lays everything
 * out against the rounded pixel size that MeasurePixelsScaled returns. Visible fields are gathered
 * into a nine-entry stack buffer by FillVisibleRows and arranged by GridColumns. Missing values
 * arrive as int.MinValue and become a placeholder text or a neutral colour.
 */
using System.Numerics;
using App.Fuel.Projection;
using RaceOverlay.Race;
using RaceOverlay.Rendering;
using TwitchAuth;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using RectangleF = System.Drawing.RectangleF;

namespace PedalOverlay;

internal static class FuelPanelRenderer
{
	public const float WideLayoutWidth = 372;
	/// <summary>
	/// Main grid height when more than four fields are shown, so there are two rows, with captions
	/// on.
	/// </summary>
	public const float TallLayoutHeight = 113.47f;
	private const float LabelHeight = 17.05f;
	private const float CaptionHeight = 60.25f;
	private const float ValueHeight = 24.2f;
	private const float Width = 41.25f;
	/// <summary>
	/// Used as the vertical step between the total row and the needed row in the laps grid, not as
	/// a width.
	/// </summary>
	private const float CellWidth = 18.599998f;
	/// <summary>
	/// Left inset where content starts; the literal 30 in the width sums equals two of these
	/// insets.
	/// </summary>
	private const float SlotGap = 15;
	private const float RuleY = 38.05f;
	private const float StatTop = 51.05f;
	private const float MeterTop = 91.05f;
	private const float FooterTop = 113.05f;
	/// <summary>
	/// Baseline pit-screen height; any height above it is absorbed by CenterOffset and the footer
	/// shift in DrawPitScreen.
	/// </summary>
	public const float ReferenceHeight = 142.65f;
	private const float TankBarHeight = 10;
	private const float BarRadius = 3;
	private const float TankBarWidth = 100;
	private const float PitChipHeight = 21.05f;

	/// <summary>
	/// Builds a FuelDisplay with fixed flags and returns only its measured height. MeasurePixels
	/// and Draw use the same argument list, and keeping the three identical keeps measured and
	/// drawn sizes in step.
	/// </summary>
	public static float MeasureHeight(in FuelPlan v)
	{
		var p = new FuelDisplay(v, default, true, true, true, true, true, true, true, true, true, true, 2, true, false, false, true, false, 0x8_7654_3210, false, false);
		return MeasureSize(in p).Y;
	}

	public static Vector2 MeasureSize(in FuelDisplay d)
	{
		// Table mode defers to FuelPanel; every other case is sized as the race layout.
		var direct = d.Table ? FuelPanel.MeasureSize(in d) : RaceModeSize(in d);
		// With RefuelScreen set, the size is at least 372 x 142.65 so the pit screen fits; larger
		// content keeps its own size.
		return d.RefuelScreen ? Vector2.Max(direct, new(WideLayoutWidth, ReferenceHeight)) : direct;
	}

	private static Vector2 RaceModeSize(in FuelDisplay d)
	{
		var main = RaceSectionSize(in d);
		if (!d.TankBar && !d.PitLight)
			return main;
		// Insets plus the 100-wide bar, plus a 10 gap only when bar and chip sit side by side.
		// With both on and a 60-wide chip this gives 30 + 100 + 10 + 60 = 200.
		var minWidth = 30 + (d.TankBar ? TankBarWidth : 0) + (d.TankBar && d.PitLight ? 10f : 0);
		if (d.PitLight)
			minWidth += ChipWidth;
		// Height is the strip's top plus its height, 11 of bottom padding and 1 more.
		return new(MathF.Max(main.X, minWidth), SectionTop(in d, main) + SectionHeight(in d) + 11 + 1);
	}

	/// <summary>
	/// Centres the meter in any extra height: a height of 160 gives 91.05 + (160 - 142.65) / 2 =
	/// 99.725.
	/// </summary>
	public static float CenterOffset(float height) => MeterTop + (height - ReferenceHeight) / 2;

	/// <summary>
	/// Must match the width formula in DrawChip (bold text at 11 plus 14 of padding), or the
	/// reserved space and the drawn chip would differ.
	/// </summary>
	private static float ChipWidth => WidgetPainter.MeasureTextWidth(Localization.Labels.Oa(), 11, FontWeight.Bold, 0.06f, Localization.Labels.SQ()) + 14;

	/// <summary>
	/// Strip height is the taller of the 16-high bar area and the chip, so with both on it is
	/// 21.05.
	/// </summary>
	private static float SectionHeight(in FuelDisplay d) => MathF.Max(d.TankBar ? 16 : 0, d.PitLight ? PitChipHeight : 0);

	/// <summary>
	/// With no grid fields and no laps block the strip starts 11 from the top; otherwise it starts
	/// 10 below the main section.
	/// </summary>
	private static float SectionTop(in FuelDisplay d, Vector2 main)
	{
		if (!AnyBlock(in d))
			return 11;

		return main.Y + 10;
	}

	/// <summary>
	/// True when at least one grid field is visible or the laps block is on; the buffer holds nine
	/// entries because FillVisibleRows can write up to nine.
	/// </summary>
	private static bool AnyBlock(in FuelDisplay d)
	{
		Span<int> fields = stackalloc int[9];
		return FillVisibleRows(in d, fields) > 0 || d.ExtraLaps;
	}

	private static Vector2 RaceSectionSize(in FuelDisplay d)
	{
		Span<int> fields = stackalloc int[9];
		// Narrows the buffer to the fields that are actually enabled.
		fields = fields[..FillVisibleRows(in d, fields)];
		var columns = GridColumns(fields.Length);
		// Starts from both insets plus 18 per gap between columns. With no fields it adds the
		// width of the Localization.Labels.UC() reference text instead.
		var width = 30 + MathF.Max(0, columns - 1) * 18 + (fields.Length == 0 ? ValueWidth(Localization.Labels.UC()) : 0);
		for (var column = 0; column < columns; column++)
		{
			var left = 0.0f;
			// Walks one column by stepping the column count: with 6 fields in 3 columns, column 0
			// takes indices 0 and 3.
			for (var i = column; i < fields.Length; i += columns)
				left = MathF.Max(left, MathF.Max(Label(in d, FieldLabels[fields[i]]), ValueWidth(Localization.Labels.UC())));

			width += left;
		}
		// Four or more columns, which happens with 4 fields or with 7 to 9, widen the panel to at
		// least 372.
		if (columns >= 4)
			width = MathF.Max(width, WideLayoutWidth);

		if (!d.ExtraLaps)
			return new(width, MainHeight(in d, fields.Length));

		// Captions for the laps block as sized in non-stint mode.
		var captions = ActiveLabels(in d, false);
		var extraPair = d.ExtraTotal && d.ExtraAdd;
		// Every cell must fit the wider of the total pair row and the needed pair row when those
		// rows are shown.
		var captionWidth = MathF.Max(extraPair ? PairWidth(Localization.Labels.Uc(), Localization.Labels.UC()) : 0,
		d.Needed ? PairWidth(Localization.Labels.UD(), Localization.Labels.UC()) : 0);

		var extraWidth = 0.0f;
		var maxCell = 0.0f;
		// captions has three entries, so this relies on Cells being at most three.
		for (var i = 0; i < d.Cells; i++)
		{
			var amounts = MathF.Max(MathF.Max(Label(in d, captions[i]), d.Amounts ? ValueWidth(Localization.Labels.UC()) : 0), captionWidth);

			extraWidth += amounts;
			maxCell = MathF.Max(maxCell, amounts);
		}
		// Three cells add up their own widths; any other count uses the widest cell times the
		// count, which matches the equal slots in AddLapsGrid. Two cells with a widest cell of 80
		// give 30 + 18 + 160 = 208.
		var extraReadoutWidth = 30 + (d.Cells - 1) * 18 + (d.Cells == 3 ? extraWidth : d.Cells * maxCell);
		// Header height plus one CellWidth step for each extra row shown.
		var extraHeaderHeight = ExtraHeadersHeight(in d) + (extraPair ? CellWidth : 0) + (d.Needed ? CellWidth : 0);
		// Without grid fields the block starts at 11; otherwise it starts 10 below the main
		// height. Both cases end with 11 of padding plus 1.
		return new(MathF.Max(width, extraReadoutWidth), fields.Length == 0
		? 11 + extraHeaderHeight + 11 + 1
		: MainHeight(in d, fields.Length) + 10 + extraHeaderHeight + 11 + 1);
	}

	/// <summary>
	/// Up to four fields fit one row; more are split over two rows with the first row rounded up,
	/// so 5 gives 3 columns and 9 gives 5.
	/// </summary>
	private static int GridColumns(int fieldCount) => fieldCount <= 4 ? fieldCount : (fieldCount + 1) / 2;

	/// <summary>
	/// Returns 0 when captions are hidden, so columns are sized by their values alone.
	/// </summary>
	private static float Label(in FuelDisplay d, string text) => d.Captions ? WidgetPainter.MeasureTextWidth(text, 11, FontWeight.Normal, 0.06f, Localization.Labels.SQ()) : 0;

	/// <summary>
	/// Captions with amounts gives 41.25, captions only 17.05, amounts only 24.2, and neither 0.
	/// </summary>
	private static float ExtraHeadersHeight(in FuelDisplay d)
	{
		if (!d.Captions)
			return d.Amounts ? ValueHeight : 0;

		return d.Amounts ? Width : LabelHeight;
	}

	/// <summary>
	/// Stint mode, or amounts turned off, selects StintLabels. Otherwise ExtraAdd picks ExtraLabels
	/// over TotalLabels.
	/// </summary>
	private static string[] ActiveLabels(in FuelDisplay d, bool stint) => !stint && d.Amounts ? d.ExtraAdd ? ExtraLabels : TotalLabels : StintLabels;

	public static (int Width, int Height) MeasurePixels(in FuelPlan v, float scale)
	{
		var p = new FuelDisplay(v, default, true, true, true, true, true, true, true, true, true, true, 2, true, false, false, true, false, 0x8_7654_3210, false, false);
		return MeasurePixelsScaled(in p, scale);
	}

	/// <summary>
	/// Rounds each dimension to whole pixels: 372 x 142.65 at scale 1.5 gives 558 x 214.
	/// </summary>
	public static (int Width, int Height) MeasurePixelsScaled(in FuelDisplay d, float scale)
	{
		var logical = MeasureSize(in d);
		return ((int)MathF.Round(logical.X * scale), (int)MathF.Round(logical.Y * scale));
	}

	/// <summary>
	/// Heights for two rows, one row and no fields. Without captions one LabelHeight is removed per
	/// row, so two rows become 113.47 - 34.1 = 79.37.
	/// </summary>
	private static float MainHeight(in FuelDisplay d, int fieldCount)
	{
		var size = fieldCount > 4 ? TallLayoutHeight : fieldCount > 0 ? 64.23563f : 23;
		return d.Captions ? size : size - (fieldCount > 4 ? 2 : fieldCount > 0 ? 1 : 0) * LabelHeight;
	}

	/// <summary>
	/// Checks all nine slots in order, maps each through GetFieldAt and keeps the enabled field
	/// ids. The caller's span must hold nine entries.
	/// </summary>
	internal static int FillVisibleRows(in FuelDisplay d, Span<int> fields)
	{
		var count = 0;
		for (var i = 0; i < FieldLabels.Length; i++)
			if (d.IsEnabledAt(d.GetFieldAt(i)))
				fields[count++] = d.GetFieldAt(i);
		return count;
	}

	private static float ValueWidth(string text) => WidgetPainter.MeasureTextWidth(text, 22, FontWeight.SemiBold, 0, Localization.Labels.SQ());

	private static float PairWidth(string caption, string value) =>
		WidgetPainter.MeasureTextWidth(caption, 12, FontWeight.Normal, 0.06f, Localization.Labels.SQ()) +
		WidgetPainter.MeasureTextWidth(value, 12, FontWeight.SemiBold, 0.06f, Localization.Labels.SQ());

	public static void Draw(ID2D1DeviceContext context, in FuelPlan v, in WidgetStyle look, float scale)
	{
		var p = new FuelDisplay(v, default, true, true, true, true, true, true, true, true, true, true, 2, true, false, false, true, false, 0x8_7654_3210, false, false);
		DrawScaled(context, in p, in look, scale);
	}

	public static void DrawScaled(ID2D1DeviceContext context, in FuelDisplay d, in WidgetStyle look, float scale)
	{
		// Prepends the scale so everything below is drawn in logical units; the transform is
		// restored at the end.
		var previous = context.Transform;
		context.Transform = Matrix3x2.CreateScale(scale) * previous;
		var v = d.View;
		// The logical size is taken from the rounded pixel size divided by the scale, so the panel
		// edges fall on whole device pixels.
		var (pixelWidth, pixelHeight) = MeasurePixelsScaled(in d, scale);
		var width = pixelWidth / scale;
		var height = pixelHeight / scale;
		var style = OverlayPainter.CreateStyle(in look);
		using var brush = context.CreateSolidColorBrush(OverlayPainter.IvoryColor);
		WidgetPainter.DrawPanel(context, brush, in style, width, height, 4);
		// The pit screen takes precedence over table and race drawing.
		if (d.Pit)
			DrawPitScreen(context, brush, in v, ProjectionFormatter.UnitText(d.Formats), width, height, scale, style);
		else if (d.Table)
			FuelPanel.Draw(context, brush, in d, width, scale, in style);
		else
			DrawRace(context, brush, in d, width, scale, style);
		if (style.Glass)
			WidgetPainter.DrawGlow(context, in style, width, height, 4);
		context.Transform = previous;
	}

	private static void DrawRace(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, in FuelDisplay d, float width, float scale, OverlayPainter.OverlayStyle2 style)
	{
		var v = d.View;
		var formats = d.Formats;
		var title = ResolveNumberColor(in style);
		Span<int> fields = stackalloc int[9];
		fields = fields[..FillVisibleRows(in d, fields)];
		if (fields.Length > 0)
		{
			var labels = FormatValues(in v, formats);
			var columns = GridColumns(fields.Length);
			// Five entries are enough because GridColumns never returns more than five for nine
			// fields.
			Span<float> left = stackalloc float[5];

			var edge = 0.0f;
			for (var column = 0; column < columns; column++)
			{
				for (var i = column; i < fields.Length; i += columns)
				{
					left[column] = MathF.Max(left[column], Label(in d, FieldLabels[fields[i]]));
					left[column] = MathF.Max(left[column], WidgetPainter.MeasureTextWidth(labels[fields[i]], 22, FontWeight.SemiBold, 0, Localization.Labels.SQ()));
				}
				edge += left[column];
			}
			// Spreads the leftover width evenly over the gaps. Width 372, columns totalling 200
			// and 3 columns give 18 + (372 - 30 - 200 - 36) / 2 = 71.
			var gap = columns > 1 ? 18 + MathF.Max(0, width - 30 - edge - (columns - 1) * 18) / (columns - 1) : 0;
			var x = SlotGap;
			for (var column = 0; column < columns; column++)
			{
				for (var i = column; i < fields.Length; i += columns)
				{
					var field = fields[i];
					// Field ids below 4 use the text colour. Field 6 turns orange when
					// RefuelTooBig is set; every other field uses the number colour.
					var valueColor = field < 4 ? style.Text : field == 6 && v.RefuelTooBig ? OverlayPainter.OrangeColor : title;
					// The first `columns` entries form the top row at 11; the second row sits at
					// 60.25 with captions or at 43.2 without.
					var top = i < columns ? 11 : d.Captions ? CaptionHeight : 43.2f;
					if (d.Captions)
					{
						WidgetPainter.DrawTextWithShadow(context, brush, FieldLabels[field], x, top, 11, FontWeight.Normal, 0.06f, style.DimColor, false, style.Shadow, Localization.Labels.SQ(), 1.55f);
						top += LabelHeight;
					}
					WidgetPainter.DrawTextWithShadow(context, brush, labels[field], x, top, 22, FontWeight.SemiBold, 0, valueColor, false, style.Shadow, Localization.Labels.SQ(), 1.1f);
				}
				x += left[column] + gap;
			}
		}
		if (d.ExtraLaps)
		{
			var divider = 11f;
			if (fields.Length > 0)
			{
				var rule = MainHeight(in d, fields.Length) - 1;
				// The divider rule sits one unit above the bottom of the main section, and the
				// laps block starts 10 below it.
				WidgetPainter.FillSnappedRect(context, brush, 1, width - 1, rule, scale, style.Rule);
				divider = rule + 1 + 10;
			}
			AddLapsGrid(context, brush, in d, divider, width, style);
		}
		if (d.TankBar || d.PitLight)
			DrawRefuelStrip(context, brush, in d, width, scale, style);
	}

	/// <summary>
	/// The order matches FieldLabels, so one field id indexes both arrays. Entry 3 is a stop count
	/// formatted as an integer; the others are in hundredths.
	/// </summary>
	internal static string[] FormatValues(in FuelPlan v, DisplayFormat f) =>
	[
		FormatLaps(v.Level100, f), FormatLaps(v.LapsInRace100, f), FormatLaps(v.LastLap100, f), FormatStops(v.Stops), FormatLaps(v.Average100, f), FormatLaps(v.LapsRemain100, f),
		FormatLaps(v.Refuel100, f), FormatLaps(v.FuelAtEnd100, f), FormatLaps(v.Stint100, f)
	];

	private static void DrawRefuelStrip(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, in FuelDisplay d, float width, float scale, OverlayPainter.OverlayStyle2 style)
	{
		var v = d.View;
		// Recomputes the race section size so the strip lands exactly where RaceModeSize reserved
		// it.
		var top = SectionTop(in d, RaceSectionSize(in d));
		var height = SectionHeight(in d);
		var plateEdge = width - SlotGap;
		if (AnyBlock(in d))
			WidgetPainter.FillSnappedRect(context, brush, 1, width - 1, top - 11, scale, style.Rule);
		if (d.PitLight)
		{
			// When the light is off no chip is drawn, but its width is still reserved below.
			if (v.Light != PitLight.Off)
			{
				var (fill, text) = v.Light switch
				{
					PitLight.Red => (OverlayPainter.OrangeColor, DarkPitColor),
					PitLight.Yellow => (YellowPitColor, DarkPitColor),
					_ => (GreenPitColor, DarkGreenPitColor)
				};
				// The chip is right-aligned at plateEdge and centred vertically in the strip.
				DrawChip(context, brush, Localization.Labels.Oa(), plateEdge, top + (height - PitChipHeight) / 2,
				WidgetPainter.ScaleAlpha(fill, style.Badge), style.ContrastOrFallback(text, null), style.ChipShadow);
			}
			plateEdge -= ChipWidth + 10;
		}
		if (!d.TankBar)
			return;

		// The bar runs from the left inset to 10 short of the chip, or to the right inset when
		// there is no chip.
		var barWidth = plateEdge - SlotGap;
		var barTop = top + (height - TankBarHeight) / 2;
		brush.Color = WidgetPainter.WhiteWithAlpha(0.1f);
		context.FillRoundedRectangle(new RoundedRectangle(new RectangleF(SlotGap, barTop, barWidth, TankBarHeight), BarRadius, BarRadius), brush);
		// The stroke is at least one device pixel, expressed in logical units: scale 1.5 rounds to
		// 2, giving 2 / 1.5 ≈ 1.33.
		var rule = MathF.Max(1, MathF.Round(scale)) / scale;
		brush.Color = WidgetPainter.WhiteWithAlpha(0.14f);
		// Insetting by half the stroke keeps the outline inside the bar.
		context.DrawRoundedRectangle(new RoundedRectangle(new RectangleF(SlotGap + rule / 2, barTop + rule / 2, barWidth - rule, TankBarHeight - rule), BarRadius - rule / 2, BarRadius - rule / 2), brush, rule);
		if (v.TankFill1000 != int.MinValue && v.TankFill1000 > 0)
		{
			// The fill is in thousandths capped at 1000: 450 of a 200-wide bar gives 90. The
			// radius is capped at half the fill so very short fills still draw.
			var fill = barWidth * Math.Min(v.TankFill1000, 1000) / 1000.0f;
			brush.Color = ResolveNumberColor(in style);
			context.FillRoundedRectangle(new RoundedRectangle(new RectangleF(SlotGap, barTop, fill, TankBarHeight), MathF.Min(BarRadius, fill / 2), MathF.Min(BarRadius, fill / 2)), brush);
		}
		if (v.TankNeed1000 != int.MinValue)
		{
			// A 2-wide marker centred on the needed level and clamped inside the bar; it is 16
			// tall from 3 above the 10-high bar.
			var mark = Math.Clamp(SlotGap + barWidth * Math.Min(v.TankNeed1000, 1000) / 1000.0f - 1, SlotGap, SlotGap + barWidth - 2);
			brush.Color = OverlayPainter.IvoryColor;
			context.FillRectangle(new RectangleF(mark, barTop - 3, 2, 16), brush);
		}
	}

	private static void AddLapsGrid(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, in FuelDisplay d, float top, float width, OverlayPainter.OverlayStyle2 style)
	{
		var f = d.Formats;
		var extraPair = d.ExtraAdd && d.ExtraTotal;
		// The total pair row is drawn only outside stint mode, but its row space is still reserved
		// whenever extraPair holds.
		var pair = extraPair && !d.Stint;
		var cells = d.Cells;
		var labels = ActiveLabels(in d, d.Stint);
		var lanes = new string[3];
		var totalText = new string[3];
		var neededText = new string[3];
		Span<float> amounts = stackalloc float[3];
		var amountWidth = 0.0f;
		var valueTop = d.Captions ? top + LabelHeight : top;
		var rowY = top + ExtraHeadersHeight(in d);
		// Texts and widths are always built for forecasts 1 to 3, whatever Cells is.
		for (var i = 0; i < 3; i++)
		{
			var car = d.View.ForecastFor(i + 1);
			// Stint mode shows a whole lap count in invariant culture; otherwise it shows the add
			// or total amount in hundredths.
			lanes[i] = d.Stint ? car.StintLaps.ToString(System.Globalization.CultureInfo.InvariantCulture) : FormatLaps(d.ExtraAdd ? car.Add100 : car.Total100, f);
			totalText[i] = FormatLaps(car.Total100, f);
			neededText[i] = FormatLaps(car.Needed100, f);
			// In stint mode the value width includes the small suffix drawn after it.
			amounts[i] = MathF.Max(Label(in d, labels[i]), d.Amounts ? ValueWidth(lanes[i]) + (d.Stint ? WidgetPainter.MeasureTextWidth(Localization.Labels.Ud(), 11, FontWeight.Normal, 0.06f, Localization.Labels.SQ()) : 0) : 0);
			if (pair)
				amounts[i] = MathF.Max(amounts[i], PairWidth(Localization.Labels.Uc(), totalText[i]));
			if (d.Needed)
				amounts[i] = MathF.Max(amounts[i], PairWidth(Localization.Labels.UD(), neededText[i]));
			amountWidth += amounts[i];
		}

		// For three cells, the leftover width is split over the two gaps (36 is two gaps of 18).
		var gap = 18 + MathF.Max(0, width - 30 - amountWidth - 36) / 2;
		// Equal slots for other cell counts, each including one trailing 18 gap: width 372 and 2
		// cells give (372 - 30 + 18) / 2 = 180.
		var slot = (width - 30 + 18) / cells;
		var header = SlotGap;
		for (var i = 0; i < cells; i++)
		{
			var car = d.View.ForecastFor(i + 1);
			if (d.Captions)
				WidgetPainter.DrawTextWithShadow(context, brush, labels[i], header, top, 11, FontWeight.Normal, 0.06f, style.DimColor, false, style.Shadow, Localization.Labels.SQ(), 1.55f);
			if (d.Amounts)
			{
				var valueTextWidth = WidgetPainter.DrawTextWithShadow(context, brush, lanes[i], header, valueTop, 22, FontWeight.SemiBold, 0, ResolveNumberColor(in style), false, style.Shadow, Localization.Labels.SQ(), 1.1f);
				if (d.Stint)
				{
					WidgetPainter.DrawText(context, brush, Localization.Labels.Ud(), header + valueTextWidth, WidgetPainter.CenterTextVertically(valueTop, 22, 1.1f, Localization.Labels.SQ()), 11, FontWeight.Normal, 0.06f, style.DimColor, false, style.Shadow, Localization.Labels.SQ());
				}
			}

			var metricTop = rowY;

			if (extraPair)
			{
				if (pair)
				{
					var totalTextWidth = WidgetPainter.DrawTextWithShadow(context, brush, Localization.Labels.Uc(), header, metricTop, 12, FontWeight.Normal, 0.06f, style.DimColor, false, style.Shadow, Localization.Labels.SQ(), 1.55f);
					WidgetPainter.DrawTextWithShadow(context, brush, totalText[i], header + totalTextWidth, metricTop, 12, FontWeight.SemiBold, 0.06f, style.Text, false, style.Shadow, Localization.Labels.SQ(), 1.55f);
				}
				// The step applies even when the pair is hidden in stint mode, so the needed row
				// stays at the same height.
				metricTop += CellWidth;
			}

			if (d.Needed)
			{
				var needTextWidth = WidgetPainter.DrawTextWithShadow(context, brush, Localization.Labels.UD(), header, metricTop, 12, FontWeight.Normal, 0.06f, style.DimColor, false, style.Shadow, Localization.Labels.SQ(), 1.55f);
				WidgetPainter.DrawTextWithShadow(context, brush, neededText[i], header + needTextWidth, metricTop, 12, FontWeight.SemiBold, 0.06f, ColorForLaps(car.Needed100, d.View.Average100, in style), false, style.Shadow, Localization.Labels.SQ(), 1.55f);
			}
			header += cells == 3 ? amounts[i] + gap : slot;
		}
	}

	/// <summary>
	/// Missing inputs, or a value at or above the reference, use the normal text colour. Within 90%
	/// of the reference gives pale gray and lower gives orange: with a reference of 1000, 950 is
	/// pale and 850 is orange. Multiplying as long avoids overflow.
	/// </summary>
	internal static Color4 ColorForLaps(int value, int reference, in OverlayPainter.OverlayStyle2 p)
	{
		if (value == int.MinValue || reference == int.MinValue || value >= reference)
			return p.Text;

		return value * 10L >= reference * 9L ? OverlayPainter.PaleGray : OverlayPainter.OrangeColor;
	}

	private static void DrawPitScreen(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, in FuelPlan v, string sign, float width, float height, float scale, OverlayPainter.OverlayStyle2 style)
	{
		var edge = width - SlotGap;
		// offset centres content in the extra height, while extra moves the footer by all of it.
		var offset = (height - ReferenceHeight) / 2;
		var extra = height - ReferenceHeight;
		// The status chip sits at the top right; its returned vertical position aligns the title
		// on the left with the chip text.
		var titleTop = DrawChip(context, brush, v.Done ? Localization.Labels.Ue() : Localization.Labels.UE(), edge, 9,
			WidgetPainter.ScaleAlpha(v.Done ? GreenPitColor : YellowPitColor, style.Badge), style.ContrastOrFallback(v.Done ? DarkGreenPitColor : DarkPitColor, null), style.ChipShadow);

		WidgetPainter.DrawText(context, brush, Localization.Labels.tM(), SlotGap, titleTop, 12, FontWeight.Bold, 0.07f, style.Text, false, style.Shadow, Localization.Labels.SQ());
		WidgetPainter.FillSnappedRect(context, brush, 1, width - 1, RuleY, scale, style.Rule);

		var statTop = WidgetPainter.CenterTextVertically(StatTop + offset, 30, 1, Localization.Labels.SQ());
		var added = v.Added10 == int.MinValue ? WeatherText.MissingText : Localization.Labels.ES() + ProjectionFormatter.TenthsText(v.Added10);
		// statWidth is the x where the next, smaller text continues after the big amount.
		var statWidth = SlotGap + WidgetPainter.DrawText(context, brush, added + Localization.Labels.l(), SlotGap, statTop, 30, FontWeight.SemiBold, 0, style.Text, false, style.Shadow, Localization.Labels.SQ());

		WidgetPainter.DrawText(context, brush, Localization.Labels.UF() + FormatTenths(v.Ordered10) + Localization.Labels.l() + sign, statWidth, statTop, 15, FontWeight.Medium, 0, style.DimColor, false, style.Shadow, Localization.Labels.SQ());

		if (v.Done)
			WidgetPainter.DrawText(context, brush, Localization.Labels.Uf(), edge, statTop, 11, FontWeight.Normal, 0.08f, style.DimColor, true, style.Shadow, Localization.Labels.SQ());
		else
		{
			// The true argument puts the text to the left of the edge, and the label that follows
			// is placed at edge minus the returned width.
			var ahead = WidgetPainter.DrawText(context, brush, FormatTenths(v.ReadyIn10) + Localization.Labels.UG(), edge, statTop, 20, FontWeight.SemiBold, 0.044f, style.Text, true, style.Shadow, Localization.Labels.SQ());
			WidgetPainter.DrawText(context, brush, Localization.Labels.Ug(), edge - ahead, statTop, 11, FontWeight.Normal, 0.08f, style.DimColor, true, style.Shadow, Localization.Labels.SQ());
		}

		// The meter is centred vertically through CenterOffset.
		DrawFuelMeter(context, brush, in v, width, CenterOffset(height), scale);
		var footerY = FooterTop + extra;
		var refuelLeft = SlotGap + WidgetPainter.DrawTextWithShadow(context, brush, Localization.Labels.UH(), SlotGap, footerY, 12, FontWeight.Normal, 0.06f, style.DimColor, false, style.Shadow, Localization.Labels.SQ(), 1.55f);
		WidgetPainter.DrawTextWithShadow(context, brush, FormatTenths(v.TankAfter10) + Localization.Labels.l() + sign.ToUpperInvariant(), refuelLeft, footerY, 12, FontWeight.SemiBold, 0.06f, style.Text, false, style.Shadow, Localization.Labels.SQ(), 1.55f);
		// Done and not-done states show different values with different suffixes and labels.
		var repair = !v.Done ? FormatTenths(v.Repairs10) + Localization.Labels.UG() : FormatTenths(v.Lasts10) + Localization.Labels.Ud();
		var pairRight = v.Done ? Localization.Labels.UI() : Localization.Labels.Uh();
		var pairWidth = WidgetPainter.DrawTextWithShadow(context, brush, repair, edge, footerY, 12, FontWeight.SemiBold, 0.06f, style.Text, true, style.Shadow, Localization.Labels.SQ(), 1.55f);
		WidgetPainter.DrawTextWithShadow(context, brush, pairRight, edge - pairWidth, footerY, 12, FontWeight.Normal, 0.06f, style.DimColor, true, style.Shadow, Localization.Labels.SQ(), 1.55f);
	}

	private static void DrawFuelMeter(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, in FuelPlan v, float width, float top, float scale)
	{
		// The top and bottom are both snapped to device pixels, so the meter is a whole number of
		// pixels tall.
		var meterTop = RoundTo(top, scale);
		var meterHeight = RoundTo(top + 16, scale) - meterTop;
		// The bar width is the panel width minus both insets.
		var right = width - 30;
		// Unfilled ground (same as race tank bar).
		brush.Color = WidgetPainter.WhiteWithAlpha(0.1f);
		context.FillRoundedRectangle(new RoundedRectangle(new RectangleF(SlotGap, meterTop, right, meterHeight), BarRadius, BarRadius), brush);
		var rule = MathF.Max(1, MathF.Round(scale)) / scale;
		brush.Color = WidgetPainter.WhiteWithAlpha(0.14f);
		context.DrawRoundedRectangle(new RoundedRectangle(new RectangleF(SlotGap + rule / 2, meterTop + rule / 2, right - rule, meterHeight - rule), BarRadius - rule / 2, BarRadius - rule / 2), brush, rule);

		if (v.Fill1000 == int.MinValue || v.Fill1000 <= 0)
			return;
		var fill = right * Math.Min(v.Fill1000, 1000) / 1000.0f;
		var radius = MathF.Min(BarRadius, fill / 2);
		var from = v.Done ? GreenPitColor : OverlayPainter.OrangeColor;
		var to = v.Done ? OverlayPainter.DarkRedColor : MeterEndColor;
		using var stops = context.CreateGradientStopCollection(new GradientStop[] { new(0, ref from), new(1, ref to) });
		var start = new Vector2(SlotGap, 0);
		// While in progress the gradient spans the full bar, so the colour at the fill's end
		// reflects progress; when done it spans only the fill.
		var end = new Vector2(SlotGap + (v.Done ? fill : right), 0);
		using var brushGradient = context.CreateLinearGradientBrush(new LinearGradientBrushProperties(ref start, ref end), stops);
		context.FillRoundedRectangle(new RoundedRectangle(new RectangleF(SlotGap, meterTop, fill, meterHeight), radius, radius), brushGradient);
	}

	/// <summary>
	/// Draws a right-aligned rounded chip with 7 of padding on each side and returns a vertical
	/// position for aligning neighbouring text.
	/// </summary>
	internal static float DrawChip(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, string text, float right, float top, Color4 fill, Color4 textColor, OverlayTint? shadow)
	{
		var width = WidgetPainter.MeasureTextWidth(text, 11, FontWeight.Bold, 0.06f, Localization.Labels.SQ()) + 14;
		var height = PitChipHeight;
		brush.Color = fill;
		context.FillRoundedRectangle(new RoundedRectangle(new RectangleF(right - width, top, width, height), 4, 4), brush);
		WidgetPainter.DrawTextWithShadow(context, brush, text, right - width + 7, top + 2, 11, FontWeight.Bold, 0.06f, textColor, false, shadow, Localization.Labels.SQ(), 1.55f);
		return WidgetPainter.CenterTextVertically(top + 2, 11, 1.55f, Localization.Labels.SQ());
	}

	/// <summary>
	/// Uses the style's number colour when set, otherwise the default.
	/// </summary>
	internal static Color4 ResolveNumberColor(in OverlayPainter.OverlayStyle2 p) => p.Look.Number ?? DefaultNumberColor;

	/// <summary>
	/// int.MinValue marks a missing value and yields the placeholder text.
	/// </summary>
	internal static string FormatLaps(int value, DisplayFormat f) => value != int.MinValue ? ProjectionFormatter.HundredthsText(value, f) : WeatherText.MissingText;

	private static string FormatTenths(int value) => value != int.MinValue ? ProjectionFormatter.TenthsText(value) : WeatherText.MissingText;

	private static string FormatStops(int value) => value != int.MinValue ? ProjectionFormatter.NumberText(value) : WeatherText.MissingText;

	private static readonly Color4 DefaultNumberColor = WidgetPainter.FromRgb(9224959, 1);

	internal static readonly Color4 YellowPitColor = WidgetPainter.FromRgb(16096779, 1);

	internal static readonly Color4 DarkPitColor = WidgetPainter.FromRgb(1315860, 1);

	internal static readonly Color4 GreenPitColor = WidgetPainter.FromRgb(2278750, 1);

	internal static readonly Color4 DarkGreenPitColor = WidgetPainter.FromRgb(727568, 1);

	/// <summary>
	/// The index order is the field-id order shared with FormatValues and the nine-slot buffers.
	/// </summary>
	private static readonly string[] FieldLabels =
		[Localization.Labels.tm(), Localization.Labels.tN(), Localization.Labels.tl(), Localization.Labels.Ui(), Localization.Labels.tL(), Localization.Labels.UJ(), Localization.Labels.tP(), Localization.Labels.Uj(), Localization.Labels.UK()];

	/// <summary>
	/// Each label array holds three entries, one per laps-grid cell.
	/// </summary>
	private static readonly string[] ExtraLabels = [Localization.Labels.Uk(), Localization.Labels.UL(), Localization.Labels.Ul()];

	private static readonly string[] TotalLabels = [Localization.Labels.UM(), Localization.Labels.Um(), Localization.Labels.UN()];

	private static readonly string[] StintLabels = [Localization.Labels.tQ(), Localization.Labels.tq(), Localization.Labels.tR()];

	private static readonly Color4 MeterEndColor = WidgetPainter.FromRgb(16752410, 1);

	/// <summary>
	/// Snaps a logical coordinate to the device pixel grid: 91.05 at scale 1.5 becomes 137 / 1.5 ≈
	/// 91.33.
	/// </summary>
	internal static float RoundTo(float value, float scale) => MathF.Round(value * scale) / scale;
}
