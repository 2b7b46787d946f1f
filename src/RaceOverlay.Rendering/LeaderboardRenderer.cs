/*
 * Lays out and paints the relative-timing leaderboard panel with Direct2D: an optional top readout
 * bar, a fixed band of rows around the focus car, and an optional bottom readout bar. ColumnLayout
 * turns the option flags into x positions for the name, box, logo, licence, iRating, tyre and gap
 * columns. MeasureOverlay uses that layout and the clamped row counts to size the panel.
 * DrawOverlayScaled re-measures with the same numbers, so the painted panel fills the measured
 * pixel size exactly. It then hands each visible row to DrawRow with the shared layout, brush and
 * style.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using LapTiming;
using PedalOverlay;
using TwitchAuth;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace RaceOverlay.Rendering;

internal static class LeaderboardRenderer
{
	public const int ColumnGap = 7;

	/// <summary>
	/// Floor on the panel width; ColumnLayout.Compute widens the name column until the total width
	/// reaches this.
	/// </summary>
	public const float MinimumWidth = 376f;

	private const float PositionX = 9f;

	private const float NumberX = 46f;

	private const float FlagX = 93f;

	private const float NameX = 93f;

	private const float BoxOffset = 46f;

	private const float ChipWidth = 40f;

	private const float DeltaInset = 52f;

	private const float NameGap = 7f;

	private const float FlagWidth = 13f;

	/// <summary>
	/// Name column start when flag icons are on, leaving room after the icon drawn at FlagX.
	/// </summary>
	private const float NameXWithFlag = 120f;

	private const float RightPadding = 13f;

	private const float ReadoutInset = 15f;

	/// <summary>
	/// Opacity applied to the faint colour for the secondary name of a team row that is in the pit.
	/// </summary>
	private const float PitNameAlpha = 0.55f;

	private static readonly string UpArrow = '▲'.ToString();

	private static readonly string DownArrow = '▼'.ToString();

	internal static ColumnLayout ComputeColumns(in OverlayOptions options)
	{
		return ColumnLayout.Compute(in options);
	}

	/// <summary>
	/// Out-of-range counts fall back to 3 rather than to the nearest bound, e.g. 0 → 3, 7 → 3, 4 →
	/// 4.
	/// </summary>
	private static int ClampRowCount(int count)
	{
		if (count < 1 || count > 5)
		{
			return 3;
		}
		return count;
	}

	/// <summary>
	/// Slots above the focus row, one for the focus row itself, and slots below it; with both
	/// counts out of range this gives 3 + 1 + 3 = 7.
	/// </summary>
	private static int VisibleRowCount(in TimingBoard board)
	{
		return ClampRowCount(board.Ahead) + 1 + ClampRowCount(board.Behind);
	}

	/// <summary>
	/// Each bar adds 35.6 and each row adds 28, plus 1 at the top and bottom edges; e.g. 7 rows
	/// with both bars gives 1 + 35.6 + 196 + 35.6 + 1 = 269.2 tall.
	/// </summary>
	public static Vector2 MeasureOverlay(in OverlayOptions options)
	{
		float width = ColumnLayout.Compute(in options).Width;
		float top = 1f + ((!options.TopShown) ? 0f : 35.6f);
		TimingBoard view = options.View;
		float height = top + (float)VisibleRowCount(in view) * 28f;
		return new Vector2(x: width, y: height + ((!options.BottomShown) ? 0f : 35.6f) + 1f);
	}

	public static (int W, int H) MeasureScaledSize(in OverlayOptions options, float scale)
	{
		Vector2 size = MeasureOverlay(in options);
		// Rounds each axis to whole pixels with MathF.Round, so a midpoint goes to the even
		// integer; e.g. 269.2 × 1.5 = 403.8 → 404.
		return ((int)MathF.Round(size.X * scale), (int)MathF.Round(size.Y * scale));
	}

	/// <summary>
	/// Measures with the same fixed option set that DrawOverlay builds, but with a default board in
	/// place of a live one.
	/// </summary>
	public static (int W, int H) DefaultScaledSize(float scale, bool flags = false)
	{
		OverlayOptions options = new OverlayOptions(default(TimingBoard), flags, true, true, true, true, true, default(DisplayFormat), true, true, null, null, default(RaceStats), false, false, true, 142, false);
		return MeasureScaledSize(in options, scale);
	}

	/// <summary>
	/// A non-null GraphicsHost both turns on the flag option and is passed through for flag and
	/// logo drawing.
	/// </summary>
	public static void DrawOverlay(ID2D1DeviceContext context, in TimingBoard board, in WidgetStyle look, float scale, GraphicsHost flags = null)
	{
		ID2D1DeviceContext target = context;
		OverlayOptions options = new OverlayOptions(board, flags != null, true, true, true, true, true, default(DisplayFormat), true, true, null, null, default(RaceStats), false, false, true, 142, false);
		DrawOverlayScaled(target, in options, in look, scale, flags);
	}

	public static void DrawOverlayScaled(ID2D1DeviceContext context, in OverlayOptions options, in WidgetStyle look, float scale, GraphicsHost gpu)
	{
		Matrix3x2 transform = context.Transform;
		// The scale is applied before the caller's transform, so all layout below is in unscaled
		// units. The original transform is put back once everything is drawn.
		context.Transform = Matrix3x2.CreateScale(scale) * transform;
		var (width, height) = MeasureScaledSize(in options, scale);
		TimingBoard view = options.View;
		ColumnLayout columns = ColumnLayout.Compute(in options);
		// Panel size comes from the rounded pixel size divided back by the scale, so the
		// background covers the whole pixel area rather than the unrounded size.
		float panelWidth = (float)width / scale;
		float panelHeight = (float)height / scale;
		float readoutWidth = columns.Width - ReadoutInset;
		OverlayPainter.OverlayStyle2 style = OverlayPainter.CreateStyle(in look);
		ID2D1SolidColorBrush brush = context.CreateSolidColorBrush(OverlayPainter.IvoryColor);
		try
		{
			WidgetPainter.DrawPanel(context, brush, in style, panelWidth, panelHeight, 4f);
			float rowsTop = 1f;
			RaceStats bar = options.Bar;
			RaceSnapshot snapshot = RaceSnapshot.FromState(in view, in bar);
			if (options.TopShown)
			{
				ReadoutFormatter.DrawColumns(context, brush, options.TopSlots, in snapshot, options.Formats, style, false, ReadoutInset, readoutWidth, 9f);
				WidgetPainter.FillSnappedRect(context, brush, 1f, panelWidth - 1f, 35.6f, scale, style.Rule);
				rowsTop += 35.6f;
			}
			// A null row array paints an empty band but keeps the full panel height.
			LapTiming.RelativeRow[] rows = view.Rows ?? Array.Empty<LapTiming.RelativeRow>();
			int rowCount = VisibleRowCount(in view);
			int focusIndex = Array.FindIndex(rows, (LapTiming.RelativeRow row) => row.IsFocus);
			// Shifts rows down so the focus row lands in slot Ahead; e.g. Ahead 3 with the focus
			// at index 1 starts at slot 2, leaving slots 0–1 empty. A missing focus row (-1)
			// counts as index 0. When the focus index exceeds Ahead, rows start at slot 0.
			int firstSlot = Math.Max(0, ClampRowCount(view.Ahead) - Math.Max(focusIndex, 0));
			// Rows that would fall past the last visible slot are not drawn.
			for (int i = 0; i < rows.Length && firstSlot + i < rowCount; i++)
			{
				int slot = firstSlot + i;
				// Stripes follow the slot parity, so they stay on fixed screen positions when rows
				// shift.
				DrawRow(context, brush, in rows[i], rowsTop + (float)slot * 28f, panelWidth, slot % 2 == 1, in options, in columns, gpu, style);
			}
			if (options.BottomShown)
			{
				// The rule sits below all rowCount slots, even empty ones, matching
				// MeasureOverlay's height.
				float bottomTop = rowsTop + (float)rowCount * 28f;
				WidgetPainter.FillSnappedRect(context, brush, 1f, panelWidth - 1f, bottomTop, scale, style.Rule);
				ReadoutFormatter.DrawColumns(context, brush, options.BottomSlots, in snapshot, options.Formats, style, false, ReadoutInset, readoutWidth, bottomTop + 1f + 8f);
			}
			if (style.Glass)
			{
				WidgetPainter.DrawGlow(context, in style, panelWidth, panelHeight, 4f);
			}
			context.Transform = transform;
		}
		finally
		{
			brush?.Dispose();
		}
	}

	/// <summary>
	/// Paints one row at the given top: highlight, position, car number, optional flag, name,
	/// optional chips, then the gap with an optional trend arrow.
	/// </summary>
	private static void DrawRow(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, in LapTiming.RelativeRow row, float top, float width, bool alternate, in OverlayOptions options, in ColumnLayout columns, GraphicsHost gpu, OverlayPainter.OverlayStyle2 style)
	{
		OverlayPainter.DrawGradientHighlight(context, brush, top, width, row.IsFocus, alternate, style, options.HighlightFade, gpu);
		Color4 dim = (row.InPit ? style.Faint : style.DimColor);
		Color4 classColor = (row.InPit ? style.Faint : WidgetPainter.FromRgb(row.ClassColor, 1f));
		Color4 text = (row.InPit ? style.Faint : style.Text);
		// The lap relation overrides the text colour after the pit check, so a lapping or lapped
		// car keeps orange or blue even in the pit.
		switch (row.Lap)
		{
		case RaceOverlay.Race.LapRelation.Ahead:
			text = OverlayPainter.OrangeColor;
			break;
		case RaceOverlay.Race.LapRelation.Behind:
			text = OverlayPainter.BlueAccent;
			break;
		}
		// A class position of zero or below shows a fixed label instead of a number; numbers are
		// formatted culture-independently.
		OverlayPainter.DrawLabel(context, brush, (row.ClassPos <= 0) ? Localization.Labels.c() : (Localization.Labels.nd() + row.ClassPos.ToString(CultureInfo.InvariantCulture)), PositionX, top, FontWeight.Normal, dim, style, false);
		OverlayPainter.DrawLabel(context, brush, Localization.Labels.WF() + row.Number, NumberX, top, FontWeight.Bold, classColor, style, false);
		if (options.Flags && gpu != null && row.Flag != null)
		{
			FlagIconRenderer.DrawIcon(context, brush, gpu, row.Flag, FlagX, top + 8f);
		}
		// With team names off, the driver name is shown when present. Otherwise a team row with a
		// driver shows the driver plus the team name, and any other row falls back to row.Name.
		if (!options.TeamName && !string.IsNullOrEmpty(row.Driver))
		{
			OverlayPainter.DrawPitLabel(context, brush, row.Driver, row.Pit, columns.Name, columns.NameW, top, text, style, null, false, null);
		}
		else if (options.TeamDriver && !string.IsNullOrEmpty(row.Driver))
		{
			// The secondary team name is faded only for pit rows; null leaves the painter's
			// default colour.
			OverlayPainter.DrawPitLabel(context, brush, row.Driver, row.Pit, columns.Name, columns.NameW, top, text, style, row.Name, false, (!row.InPit) ? ((Color4?)null) : new Color4?(WidgetPainter.ScaleAlpha(style.Faint, PitNameAlpha)));
		}
		else
		{
			OverlayPainter.DrawPitLabel(context, brush, row.Name, row.Pit, columns.Name, columns.NameW, top, text, style, null, false, null);
		}
		if (options.Logos)
		{
			// The logo anchor is offset into the 69-wide logo column; nothing is drawn without
			// both an image and a GraphicsHost.
			float logoX = columns.Logo + 31f;
			float logoY = top + 14f;
			if (row.Brand != null && gpu != null)
			{
				ImageRenderer.DrawImage(context, gpu, row.Brand, logoX, logoY);
			}
		}
		if (options.Licence)
		{
			OverlayPainter.DrawCharChip(context, brush, row.LicLetter, row.Sr100, row.LicColor, columns.LicenceLeft, ChipWidth, top, options.Formats, in style);
		}
		if (options.IRating)
		{
			OverlayPainter.DrawNumberChip(context, brush, row.IRating, columns.IRatingLeft, ChipWidth, top, options.Formats, in style, Localization.Labels.c(), default(Color4));
		}
		if (options.ShowTyre)
		{
			OverlayPainter.DrawMarker(context, brush, row.Tyre, columns.Tyre, top, style);
		}
		if (options.Box)
		{
			OverlayPainter.DrawPitBadge(context, brush, row.Box, columns.Box, top, style);
		}
		string gap = RaceTextFormatter.FormatGap(row.Delta100, options.Formats);
		OverlayPainter.DrawLabel(context, brush, gap, columns.DeltaRight, top, FontWeight.SemiBold, text, style, true);
		if (row.Trend == RaceOverlay.Race.Trend.None || !options.Trend)
		{
			return;
		}
		// The arrow is placed 6 units left of the measured gap text; e.g. DeltaRight 400 and a
		// 40-wide gap put it at 354.
		float arrowX = columns.DeltaRight - WidgetPainter.MeasureTextWidth(gap, 14f, FontWeight.SemiBold, 0f, Localization.Labels.SQ()) - 6f;
		float arrowY = WidgetPainter.CenterTextVertically(OverlayPainter.CenterOffset(top, 14f), 14f, 1.55f, Localization.Labels.SQ()) - 1f;
		// Gaining draws the up arrow in the gain colour; any other trend except None draws the
		// down arrow in the Down colour.
		WidgetPainter.DrawText(context, brush, (row.Trend != RaceOverlay.Race.Trend.Gaining) ? DownArrow : UpArrow, arrowX, arrowY, 9f, FontWeight.SemiBold, 0f, (row.Trend != RaceOverlay.Race.Trend.Gaining) ? style.Down : style.GainColor, true, style.Shadow, Localization.Labels.SQ());
	}

	/// <summary>
	/// Value type holding the x positions and widths from one layout pass, with value equality over
	/// all nine floats.
	/// </summary>
	internal readonly struct ColumnLayout : IEquatable<ColumnLayout>
	{
		private readonly float _name;

		private readonly float _nameW;

		private readonly float _licenceLeft;

		private readonly float _iRatingLeft;

		private readonly float _deltaRight;

		private readonly float _width;

		private readonly float _tyre;

		private readonly float _logo;

		private readonly float _box;

		public float Name
		{
			get
			{
				return _name;
			}
			init
			{
				_name = value;
			}
		}

		public float NameW
		{
			get
			{
				return _nameW;
			}
			init
			{
				_nameW = value;
			}
		}

		public float LicenceLeft
		{
			get
			{
				return _licenceLeft;
			}
			init
			{
				_licenceLeft = value;
			}
		}

		public float IRatingLeft
		{
			get
			{
				return _iRatingLeft;
			}
			init
			{
				_iRatingLeft = value;
			}
		}

		public float DeltaRight
		{
			get
			{
				return _deltaRight;
			}
			init
			{
				_deltaRight = value;
			}
		}

		public float Width
		{
			get
			{
				return _width;
			}
			init
			{
				_width = value;
			}
		}

		public float Tyre
		{
			get
			{
				return _tyre;
			}
			init
			{
				_tyre = value;
			}
		}

		public float Logo
		{
			get
			{
				return _logo;
			}
			init
			{
				_logo = value;
			}
		}

		public float Box
		{
			get
			{
				return _box;
			}
			init
			{
				_box = value;
			}
		}

		public ColumnLayout(float name, float nameW, float licenceLeft, float iRatingLeft, float deltaRight, float width, float tyre, float logo, float box)
		{
			_name = name;
			_nameW = nameW;
			_licenceLeft = licenceLeft;
			_iRatingLeft = iRatingLeft;
			_deltaRight = deltaRight;
			_width = width;
			_tyre = tyre;
			_logo = logo;
			_box = box;
		}

		/// <summary>
		/// When the summed width falls short of MinimumWidth, it lays out again with the name
		/// column widened by the shortfall. Width is linear in the name width, so the second pass
		/// lands exactly on 376. For example, name width 100 with no flag and no optional columns
		/// gives 265; the second pass uses 211.
		/// </summary>
		public static ColumnLayout Compute(in OverlayOptions options)
		{
			// Team racing with both team options on reserves 60 extra name width for the second
			// name.
			float teamExtra = ((options.View.TeamRacing && options.TeamDriver && options.TeamName) ? 60f : 0f);
			ColumnLayout layout = Layout(in options, options.NameWidth + (options.Flags ? FlagWidth : 0f) + teamExtra);
			if (!(layout.Width >= MinimumWidth))
			{
				return Layout(in options, layout.NameW + MinimumWidth - layout.Width);
			}
			return layout;
		}

		/// <summary>
		/// Walks left to right, taking each column's left edge before adding its width. A hidden
		/// column therefore collapses to zero width and shares its x with the next one.
		/// </summary>
		private static ColumnLayout Layout(in OverlayOptions options, float nameWidth)
		{
			float name = (options.Flags ? NameXWithFlag : NameX);
			float right = name + nameWidth + NameGap;
			// The box badge position is taken before the box column width is added, and is
			// computed whether or not the box column is on.
			float box = right + BoxOffset;
			if (options.Box)
			{
				right += 53f;
			}
			float logo = right;
			if (options.Logos)
			{
				right += 69f;
			}
			float licence = right;
			if (options.Licence)
			{
				right += 47f;
			}
			float iRating = right;
			if (options.IRating)
			{
				right += 47f;
			}
			float tyre = right;
			if (options.ShowTyre)
			{
				right += 23f;
			}
			// The gap is right-aligned 52 past the last column, and the panel edge lies 13 beyond
			// that; e.g. with every column on, the optional columns add 239.
			return new ColumnLayout(name, nameWidth, licence, iRating, right + DeltaInset, right + DeltaInset + RightPadding, tyre, logo, box);
		}

		/// <summary>
		/// Prints every field in declaration order between label strings, followed by a closing
		/// brace.
		/// </summary>
		public override string ToString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(Localization.Labels.Zh());
			stringBuilder.Append(Localization.Labels.Dz());
			if (PrintMembers(stringBuilder))
			{
				stringBuilder.Append(' ');
			}
			stringBuilder.Append('}');
			return stringBuilder.ToString();
		}

		private bool PrintMembers(StringBuilder builder)
		{
			builder.Append(Localization.Labels.dA());
			builder.Append(Name.ToString());
			builder.Append(Localization.Labels.ZI());
			builder.Append(NameW.ToString());
			builder.Append(Localization.Labels.Zi());
			builder.Append(LicenceLeft.ToString());
			builder.Append(Localization.Labels.ZJ());
			builder.Append(IRatingLeft.ToString());
			builder.Append(Localization.Labels.Zj());
			builder.Append(DeltaRight.ToString());
			builder.Append(Localization.Labels.Su());
			builder.Append(Width.ToString());
			builder.Append(Localization.Labels.ot());
			builder.Append(Tyre.ToString());
			builder.Append(Localization.Labels.ZK());
			builder.Append(Logo.ToString());
			builder.Append(Localization.Labels.oV());
			builder.Append(Box.ToString());
			return true;
		}

		public static bool operator !=(ColumnLayout left, ColumnLayout right)
		{
			return !(left == right);
		}

		public static bool operator ==(ColumnLayout left, ColumnLayout right)
		{
			return left.Equals(right);
		}

		public override int GetHashCode()
		{
			// Combines the nine field hashes in declaration order with a fixed multiplier,
			// consistent with Equals comparing the same fields.
			return (((((((EqualityComparer<float>.Default.GetHashCode(_name) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(_nameW)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(_licenceLeft)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(_iRatingLeft)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(_deltaRight)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(_width)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(_tyre)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(_logo)) * -1521134295 + EqualityComparer<float>.Default.GetHashCode(_box);
		}

		public override bool Equals(object? obj)
		{
			if (obj is ColumnLayout other)
			{
				return Equals(other);
			}
			return false;
		}

		/// <summary>
		/// Compares all nine fields with EqualityComparer&lt;float&gt;.Default, under which NaN
		/// equals NaN.
		/// </summary>
		public bool Equals(ColumnLayout other)
		{
			if (EqualityComparer<float>.Default.Equals(_name, other._name) && EqualityComparer<float>.Default.Equals(_nameW, other._nameW) && EqualityComparer<float>.Default.Equals(_licenceLeft, other._licenceLeft) && EqualityComparer<float>.Default.Equals(_iRatingLeft, other._iRatingLeft) && EqualityComparer<float>.Default.Equals(_deltaRight, other._deltaRight) && EqualityComparer<float>.Default.Equals(_width, other._width) && EqualityComparer<float>.Default.Equals(_tyre, other._tyre) && EqualityComparer<float>.Default.Equals(_logo, other._logo))
			{
				return EqualityComparer<float>.Default.Equals(_box, other._box);
			}
			return false;
		}

		public void Deconstruct(out float name, out float nameW, out float licenceLeft, out float iRatingLeft, out float deltaRight, out float width, out float tyre, out float logo, out float box)
		{
			name = Name;
			nameW = NameW;
			licenceLeft = LicenceLeft;
			iRatingLeft = IRatingLeft;
			deltaRight = DeltaRight;
			width = Width;
			tyre = Tyre;
			logo = Logo;
			box = Box;
		}
	}
}
