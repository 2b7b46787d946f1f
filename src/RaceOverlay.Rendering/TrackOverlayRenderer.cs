/*
 * Draws a 300-unit-wide track map overlay with Direct2D: a panel, the track line coloured per
 * segment by wind class and level, sector ticks, corner name labels, a start line, a direction
 * arrow, a compass badge and an optional legend strip. DrawCachedBitmap asks a TrackMapCache held
 * on the GraphicsHost to refresh a bitmap at the pixel size from GetLegendPixelSize, blits it, and
 * then draws highlights on top. DrawTrackLayer paints the static layer, reusing one brush for
 * every fill and line and disposing it at the end. PlaceCornerLabels threads a PlacementState by
 * ref through IsBlocked, TouchesTrack and LeaderCrossesTrack, so a track-occupancy grid built on
 * first use is shared by every later check in the same call.
 */
using System.Collections.Immutable;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using Vortice.DirectWrite;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using RaceOverlay;
using RaceOverlay.Overlay;
using LapTiming;
using RaceOverlay.Race;
using PedalOverlay;

namespace RaceOverlay.Rendering; internal static class TrackOverlayRenderer
{
	public const float CanvasWidth = 300f;
	/// <summary>
	/// Content width inside a one-unit border; centring code uses 1 + (298 - w) / 2.
	/// </summary>
	public const float CanvasInnerWidth = 298f;
	internal const float DotSpacing = 22f;
	/// <summary>
	/// Equals the 26 units that GetLegendSize adds when the legend is on.
	/// </summary>
	private const float LegendRowHeight = DotSpacing + 4f;
	internal const float WindSteps = 6f;
	internal const float DotRadius = 3.5f;
	internal const float LabelFontSize = 9f;
	internal const float TitleFontSize = 9f;
	internal const float SmallLabelFontSize = 11f;
	/// <summary>
	/// Degrees of rotation away from the outward normal, ordered coarse to fine: 0 and 180 first,
	/// then the 45-degree diagonals, then halves of those gaps, down to 11.25-degree steps. The
	/// first acceptable candidate stops the search, so directions near the normal win.
	/// </summary>
	private static readonly float[] SearchAngles = [0f, 180f, 45f, 315f, 90f, 270f, 135f, 225f, 22.5f, 337.5f, 157.5f, 202.5f, 67.5f, 292.5f, 112.5f, 247.5f, 11.25f, 348.75f, 33.75f, 326.25f, 56.25f, 303.75f, 78.75f, 281.25f, 101.25f, 258.75f, 123.75f, 236.25f, 146.25f, 213.75f, 168.75f, 191.25f];
	private const float LabelMargin = 6f;
	private const float LabelGap = 2f;
	/// <summary>
	/// Offsets on a 5-unit grid from -100 to 100 on each axis, kept within radius 100 and sorted by
	/// length, so leader placement tries the nearest spots first, starting with (0,0).
	/// </summary>
	private static readonly System.Numerics.Vector2[] LeaderOffsets = (from dx in System.Linq.Enumerable.Range(-20, 41)
		from dy in System.Linq.Enumerable.Range(-20, 41)
		let v = new System.Numerics.Vector2(dx * 5, dy * 5)
		where v.Length() <= 100f
		orderby v.Length()
		select v).ToArray();
	private static readonly Vortice.Mathematics.Color4 LeaderColor = new(1f, 1f, 1f, 0.55f);
	private static readonly OverlayTint LabelShadow = new(new Vortice.Mathematics.Color4(0f, 0f, 0f, 0.75f), true);
	private static readonly Vortice.Mathematics.Color4 TickShadowColor = new(0f, 0f, 0f, 0.65f);
	internal const float HeadingLabelSize = 9.5f;
	internal static readonly System.Drawing.RectangleF classBadgeRect = new(274f, 3f, 20f, 32.05f);
	internal const string MapCreditText = "Map from OpenStreetMap";
	internal const string TipText = "Lining it up as you drive";
	private const float FooterFontSize = 10f;
	/// <summary>
	/// Returns DotRadius (3.5) for one label kind, 9 for a second, and 6 for any other.
	/// </summary>
	internal static float SizeForLabelKind(string kind) => (kind == Localization.Labels.wE()) ? DotRadius : (((kind == Localization.Labels.we()) ? 9f : 6f));
	/// <summary>
	/// Half-length of a sector tick. For a line width of 4 it gives 5, so the tick overhangs each
	/// side of the line by 3.
	/// </summary>
	internal static float ComputeOffsetFromWidth(float width) => width / 2f + 3f;
	/// <summary>
	/// Stroke width of a sector tick. For a line width of 4 it gives 1.9.
	/// </summary>
	internal static float ComputeLeaderGap(float width) => 1.5f + (width * 0.1f);
	public static readonly Vortice.Mathematics.Color4 HeadColor = OverlayPainter.OrangeColor;
	public static readonly Vortice.Mathematics.Color4 TailColor = OverlayPainter.DarkRedColor;
	public static readonly Vortice.Mathematics.Color4 CrossColor = OverlayPainter.PaleGray;
	/// <summary>
	/// The single-character horizontal ellipsis, appended in FormatLearningLabel.
	/// </summary>
	private static readonly string Ellipsis = char.ConvertFromUtf32(8230);
	/// <summary>
	/// Returns the canvas point at a lap position and a unit normal. The tangent is a central
	/// difference over ±1/512 of the lap (0.001953125), taken after both samples are mapped to the
	/// canvas, so it follows the cache's rotation and scale. A near-zero tangent falls back to
	/// UnitY. The normal is the tangent turned a quarter turn (-y, x).
	/// </summary>
	internal static (System.Numerics.Vector2 Point, System.Numerics.Vector2 Normal) SampleTrackPointAndNormal(TrackShape shape, TrackMapCache map, double position)
	{
		shape.SampleAt(position, out var num, out var num2);
		shape.SampleAt(position - 0.001953125, out var num3, out var item);
		shape.SampleAt(position + 0.001953125, out var item2, out var item3);
		var vector = map.ToCanvas(item2, item3) - map.ToCanvas(num3, item);
		var num4 = vector.Length();
		vector = ((!(num4 > 1E-06f)) ? System.Numerics.Vector2.UnitY : (vector / num4));
		return (map.ToCanvas(num, num2), new System.Numerics.Vector2(0f - vector.Y, vector.X));
	}
	/// <summary>
	/// Created once from the shared factory and reused for every stroke, so thick track segments,
	/// compass strokes and arrow outlines get round ends and joins.
	/// </summary>
	private static readonly Vortice.Direct2D1.ID2D1StrokeStyle RoundStroke = GraphicsHost.d2dFactory.CreateStrokeStyle(new Vortice.Direct2D1.StrokeStyleProperties
	{
		StartCap = Vortice.Direct2D1.CapStyle.Round,
		EndCap = Vortice.Direct2D1.CapStyle.Round,
		DashCap = Vortice.Direct2D1.CapStyle.Round,
		LineJoin = Vortice.Direct2D1.LineJoin.Round,
		MiterLimit = 10f
	});
	/// <summary>
	/// Corner labels need scale * 9 to reach 11. Scale 1.0 gives 9 and skips them; scale 1.25 gives
	/// 11.25 and draws them.
	/// </summary>
	internal static bool ShouldDrawCorners(float scale) => scale * 9f >= SmallLabelFontSize;
	/// <summary>
	/// Places each corner name without touching the track, the badge, the footer or earlier labels.
	/// It first searches near the corner along rotated normals; failing that, it searches
	/// leader-line spots. A corner that fits nowhere gets no label. Earlier corners take space
	/// first, so the order of the corners array matters.
	/// </summary>
	internal static System.Collections.Generic.List<CornerLabel> PlaceCornerLabels(TrackShape shape, TrackMapCache map, float lineWidth, (double P, string S)[] corners, bool avoidFooter = true)
	{
		// halfWidth holds the full lineWidth argument; the checks below use halfWidth / 2 as the
		// half line width.
		PlacementState stru = new()
		{
			halfWidth = lineWidth,
			trackPoints = new System.Numerics.Vector2[1024]
		};
		// 1024 points: each of the 512 shape samples plus the midpoint to the next one, with
		// modulo 512 pairing the last sample with the first. Shape arrays need at least 512
		// entries.
		for (var cd = 0; cd < 512; cd++) {
			stru.trackPoints[(2 * cd)] = map.ToCanvas(shape.XPoints[cd], shape.YPoints[cd]);
			var num = ((cd + 1) % 512);
			stru.trackPoints[(2 * cd) + 1] = (stru.trackPoints[(2 * cd)] + map.ToCanvas(shape.XPoints[num], shape.YPoints[num])) / 2f;
		}
		// The footer rect becomes the Header obstacle only when a footer is drawn; otherwise it is
		// an empty rect.
		stru.Header = (avoidFooter ? GetFooterRect() : System.Drawing.RectangleF.Empty);
		stru.labels = [];
		// The occupancy grid and its prefix sums are built lazily by the first TouchesTrack call.
		stru.prefixSums = null;
		stru.occupancy = null;
		// Radius around each track point that counts as track. A line width of 4 gives 2 + 2 +
		// 0.75 = 4.75.
		stru.clearance = stru.halfWidth / 2f + 2f + 0.75f;
		// Label height 13.95, allowed canvas range 1 to 299, canvas centre 150.
		var num2 = 13.95f;
		var num3 = 1f;
		var num4 = 299f;
		var num5 = 150f;
		var array = corners;
		foreach (var (P, text) in array) {
			var (point, vector) = SampleTrackPointAndNormal(shape, map, P);
			shape.SampleAt(P - 3.125E-02, out var num10, out var item);
			shape.SampleAt(P + 3.125E-02, out var item2, out var item3);
			// The average of points 1/32 lap before and after, minus the corner point, points into
			// the bend. It is negated to point outward. On a near-straight stretch (length 0.5 or
			// less) the direction from the canvas centre is used instead, and the normal is
			// flipped to agree with it.
			var vector2 = (map.ToCanvas(num10, item) + map.ToCanvas(item2, item3)) / 2f - point;
			var vector3 = ((vector2.Length() > 0.5f) ? (-vector2) : (point - new System.Numerics.Vector2(num5, num5)));
			var num11 = ((System.Numerics.Vector2.Dot(vector, vector3) < 0f) ? (-vector) : vector);
			// Measured with the same size and weight that DrawTrack uses to draw the name.
			var num12 = WidgetPainter.MeasureTextWidth(text, 9f, FontWeight.SemiBold, 0f, Localization.Labels.SQ());
			// Corner index on the 512-point ring, wrapped into [0,1) first so negative positions
			// work: P = -0.25 becomes 0.75, which gives index 384.
			var num13 = (int)System.Math.Round((P % 1.0 + 1.0) % 1.0 * 512.0);
			System.Drawing.RectangleF? rectangleF = null;
			System.Drawing.RectangleF? rectangleF2 = null;
			var num14 = 0f;
			float[] array2 = SearchAngles;
			foreach (var num15 in array2) {
				var num16 = (num15 * (float)System.Math.PI / 180f);
				var num17 = System.MathF.Cos(num16);
				var num18 = System.MathF.Sin(num16);
				var vector4 = new System.Numerics.Vector2(num11.X * num17 - num11.Y * num18, num11.X * num18 + num11.Y * num17);
				// Distances beyond the line edge, tried in the order 4, 12, 8, 16.
				var array3 = new float[4]
				{
					4f,
					12f,
					8f,
					16f
				};
				foreach (var num19 in array3) {
					var vector5 = point + vector4 * (stru.halfWidth / 2f + num19);
					// Anchors the rect by direction. Pointing right (x > 0.3), it starts at the
					// anchor; pointing left, it ends there; otherwise it is centred. The same rule
					// applies vertically.
					float num20 = ((vector4.X > 0.3f) ? vector5.X : ((vector4.X < -0.3f) ? (vector5.X - num12) : (vector5.X - num12 / 2f)));
					float num21 = ((vector4.Y > 0.3f) ? vector5.Y : ((vector4.Y < -0.3f) ? (vector5.Y - num2) : (vector5.Y - num2 / 2f)));
					// Clamped so the whole rect stays within 1 to 299 on both axes.
					var candidate = new System.Drawing.RectangleF(System.MathF.Max(num3, System.MathF.Min(num4 - num12, num20)), System.MathF.Max(num3, System.MathF.Min(num4 - num2, num21)), num12, num2);
					// Rejects rects that are blocked or lie more than half the line width plus 16
					// from the corner.
					if (!IsBlocked(candidate, ref stru) && !(DistanceToRect(candidate, point) > stru.halfWidth / 2f + 16f)) {
						var num22 = float.MaxValue;
						var num23 = float.MaxValue;
						var flag = false;
						// Any track point within half the line width plus 2 rejects the rect.
						// Otherwise it tracks the nearest distance separately for points within
						// 40.96 ring steps (8% of 512) of the corner and for the rest of the
						// track. Point index / 2 maps the doubled array back to ring steps, with
						// the wrap handled by 512 - d.
						for (var num24 = 0; num24 < stru.trackPoints.Length; num24++) {
							var num25 = DistanceToRect(candidate, stru.trackPoints[num24]);
							if (num25 < stru.halfWidth / 2f + 2f) {
								flag = true;
								break;
							}
							var num26 = System.Math.Abs(num24 / 2 - num13);
							if (System.Math.Min(num26, 512 - num26) > 40.96) {
								num23 = System.Math.Min(num23, num25);
							} else {
								num22 = System.Math.Min(num22, num25);
							}
						}
						if (!flag) {
							// The rect is accepted at once when the rest of the track is at least
							// 4 units farther away than this corner's own stretch, so the label
							// reads as belonging to this corner. Otherwise the best margin is
							// kept; it starts at 0, so only positive margins qualify.
							if (num23 - num22 >= 4f) {
								rectangleF = candidate;
								break;
							}
							if (num23 - num22 > num14) {
								rectangleF2 = candidate;
								num14 = num23 - num22;
							}
						}
					}
				}
				if (rectangleF.HasValue) {
					break;
				}
			}
			// Prefers an accepted rect and falls back to the best-margin one.
			if ((rectangleF ?? rectangleF2) is { } value) {
				stru.labels.Add(new CornerLabel(text, value));
				continue;
			}
			// Pass 0 rejects leaders that cross the occupied track band; pass 1 allows them. Rects
			// must lie at least half the line width plus 12 from the corner, which also keeps the
			// Normalize argument non-zero.
			for (var pass = 0; pass < 2; pass++) {
				var flag2 = false;
				var array4 = LeaderOffsets;
				foreach (var point2 in array4) {
					var cc = point + point2;
					var rectangle = new System.Drawing.RectangleF(System.MathF.Max(num3, System.MathF.Min(num4 - num12, cc.X - num12 / 2f)), System.MathF.Max(num3, System.MathF.Min(num4 - num2, cc.Y - num2 / 2f)), num12, num2);
					if (!(DistanceToRect(rectangle, point) < stru.halfWidth / 2f + 12f) && !IsBlocked(rectangle, ref stru) && !TouchesTrack(rectangle, ref stru)) {
						var cx = new System.Numerics.Vector2(System.Math.Clamp(point.X, rectangle.Left, rectangle.Right), System.Math.Clamp(point.Y, rectangle.Top, rectangle.Bottom));
						// The leader runs from just outside the line edge, toward the nearest
						// point of the rect, to that nearest point. Leaders shorter than 4 units
						// and leaders crossing an existing label (inflated by 2) are rejected.
						var point3 = point + System.Numerics.Vector2.Normalize(cx - point) * (stru.halfWidth / 2f + 1f);
						var cw = point3;
						var b = cx;
						if (!(System.Numerics.Vector2.Distance(cw, b) < 4f) && (pass != 0 || !LeaderCrossesTrack(cw, b, ref stru)) && !stru.labels.Exists(c => SegmentHitsRect(cw, b, System.Drawing.RectangleF.Inflate(c.Rect, 2f, 2f)))) {
							stru.labels.Add(new CornerLabel(text, rectangle, true, cw, b));
							flag2 = true;
							break;
						}
					}
				}
				if (flag2) {
					break;
				}
			}
		}
		return stru.labels;
	}
	/// <summary>
	/// A sampled test: it checks points every 1.5 units from the start, so the exact end point may
	/// be skipped. A zero-length segment tests only its start.
	/// </summary>
	private static bool SegmentHitsRect(System.Numerics.Vector2 from, System.Numerics.Vector2 to, System.Drawing.RectangleF rect)
	{
		var num = System.Numerics.Vector2.Distance(from, to);
		for (var num2 = 0f; num2 <= num; num2 += 1.5f) {
			var vector = ((num != 0f) ? System.Numerics.Vector2.Lerp(from, to, num2 / num) : from);
			if (vector.X >= rect.Left && vector.X <= rect.Right && vector.Y >= rect.Top && vector.Y <= rect.Bottom) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// 300 × 326 with the legend (299 + 26 + 1), 300 × 300 without.
	/// </summary>
	public static System.Numerics.Vector2 GetLegendSize(in TrackMapStyle d) => new(CanvasWidth, 299f + (d.Legend ? 26f : 0f) + 1f);

	/// <summary>
	/// Scale 1.5 with the legend gives 450 × 489.
	/// </summary>
	public static (int Width, int Height) GetLegendPixelSize(in TrackMapStyle d, float scale)
	{
		var vector = GetLegendSize(in d);
		return ((int)System.MathF.Round(vector.X * scale), (int)System.MathF.Round(vector.Y * scale));
	}

	/// <summary>
	/// Level 6 is full strength, so this returns the pure class colour.
	/// </summary>
	public static Vortice.Mathematics.Color4 GetWindColor(WindClass wind, in OverlayPainter.OverlayStyle2 p) => GetWindColorBlended(wind, 6, in p);

	/// <summary>
	/// Blends linearly from DimColor toward the class colour in sixths: level 3 lands halfway, and
	/// levels at or below 0 return DimColor. Unlisted wind classes map to DimColor at every level.
	/// </summary>
	public static Vortice.Mathematics.Color4 GetWindColorBlended(WindClass wind, int level, in OverlayPainter.OverlayStyle2 p)
	{
		var vC = wind switch
		{
			WindClass.Head => HeadColor,
			WindClass.Tail => TailColor,
			WindClass.CrossFromLeft or WindClass.CrossFromRight => CrossColor,
			_ => p.DimColor,
		};
		if (level <= 0) {
			return p.DimColor;
		}
		if (level >= 6) {
			return vC;
		}
		var amount = level / 6f;
		var dim = p.DimColor;
		return new Vortice.Mathematics.Color4(dim.R + ((vC.R - dim.R) * amount), dim.G + ((vC.G - dim.G) * amount), dim.B + ((vC.B - dim.B) * amount), dim.A + ((vC.A - dim.A) * amount));
	}

	/// <summary>
	/// Creates the cache on the host on first use. The bitmap includes a shadow margin on each
	/// side, so it is drawn shifted up and left by that margin. The transform is then scaled so
	/// highlights draw in canvas units, and the caller's transform is restored afterwards.
	/// </summary>
	public static void DrawCachedBitmap(ID2D1DeviceContext context, in TrackMapStyle d, in WidgetStyle look, float scale, GraphicsHost host)
	{
		var section = host.regionCache ??= new TrackMapCache();
		var (num, num2) = GetLegendPixelSize(in d, scale);
		var num3 = look.GetBoxShadowMargin(scale);
		var b = section.Refresh(context, in d, in look, scale, num, num2, num3);
		var transform = context.Transform;
		context.Transform = System.Numerics.Matrix3x2.CreateTranslation(-num3, -num3) * transform;
		((ID2D1RenderTarget)context).DrawBitmap(b, 1f, BitmapInterpolationMode.NearestNeighbor);
		context.Transform = System.Numerics.Matrix3x2.CreateScale(scale) * transform;
		section.DrawHighlights(context, in d, look.Highlight ?? OverlayPainter.BlueHighlight);
		context.Transform = transform;
	}

	/// <summary>
	/// Without a shape, only the learning message shows, and the compass draws at angle 0 with no
	/// badge. The footer draws for any source other than enum value 0. The legend starts at y =
	/// 299, and the glow is drawn last so it sits over everything.
	/// </summary>
	internal static void DrawTrackLayer(ID2D1DeviceContext context, in TrackMapStyle d, in WidgetStyle look, float scale, float width, float height, TrackMapCache cache)
	{
		var p = OverlayPainter.CreateStyle(in look);
		var v = d.View;
		var solidColorBrush = ((ID2D1RenderTarget)context).CreateSolidColorBrush(OverlayPainter.IvoryColor);
		try {
			WidgetPainter.DrawPanel(context, solidColorBrush, in p, width, height, 4f);
			if (v.Shape == null) {
				DrawMessage(context, solidColorBrush, in p, FormatLearningLabel(in v), null);
			} else {
				DrawTrack(context, solidColorBrush, in v, in p, cache, in d, scale);
				if (v.Source == MapSource.OsmOutline) {
					DrawMessage(context, solidColorBrush, in p, Localization.Labels.wF(), Localization.Labels.wf());
				}
				if (v.Source != 0) {
					DrawFooter(context, solidColorBrush, in p);
				}
			}
			DrawWindCompass(context, solidColorBrush, in p, (v.Shape == null) ? 0f : cache.AngleRad, v.Shape != null);
			if (d.Legend) {
				DrawLegend(context, solidColorBrush, 299f, width, scale, in p);
			}
			if (p.Glass) {
				WidgetPainter.DrawGlow(context, in p, width, height, 4f);
			}
		} finally {
			// The brush is created per call and released even if drawing throws.
			solidColorBrush?.Dispose();
		}
	}

	/// <summary>
	/// Zero gives one fixed label; a positive count is wrapped in a prefix and suffix and formatted
	/// invariantly, so 42 shows as 42 whatever the culture; a negative value gives a label plus the
	/// ellipsis.
	/// </summary>
	internal static string FormatLearningLabel(in RaceSnapshot2 v)
	{
		var learning = v.Learning;
		if (learning >= 0) {
			if (learning == 0) {
				return Localization.Labels.wH();
			}
			return Localization.Labels.wG() + v.Learning.ToString(System.Globalization.CultureInfo.InvariantCulture) + Localization.Labels.wg();
		}
		return Localization.Labels.wh() + Ellipsis;
	}

	/// <summary>
	/// Centres one or two lines in the 298-unit content height. One line gives a top of 1 + (298 -
	/// 21.7) / 2 = 139.15. A backdrop padded 10 horizontally and 3 vertically is drawn under the
	/// text.
	/// </summary>
	private static void DrawMessage(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, in OverlayPainter.OverlayStyle2 p, string text, string second)
	{
		var num = WidgetPainter.MeasureTextWidth(text, 14f, FontWeight.SemiBold, 0f, Localization.Labels.SQ());
		var num2 = ((second == null) ? 0f : WidgetPainter.MeasureTextWidth(second, 12f, FontWeight.Regular, 0f, Localization.Labels.SQ()));
		var num3 = 21.699999f;
		var num4 = ((second == null) ? 0f : 20.599998f);
		var num5 = System.MathF.Max(num, num2);
		var num6 = 150f;
		var num7 = 1f + (298f - num3 - num4) / 2f;
		brush.Color = WidgetPainter.ScaleAlpha(new Vortice.Mathematics.Color4(0.047058824f, 0.05882353f, 0.078431375f, 0.7f), p.Box);
		((ID2D1RenderTarget)context).FillRoundedRectangle(new Vortice.Direct2D1.RoundedRectangle(new System.Drawing.RectangleF(num6 - num5 / 2f - 10f, num7 - 3f, num5 + 20f, num3 + num4 + 6f), 4f, 4f), brush);
		WidgetPainter.DrawTextWithShadow(context, brush, text, num6 - num / 2f, num7, 14f, FontWeight.SemiBold, 0f, p.Text, false, p.Shadow, Localization.Labels.SQ(), 1.55f);
		if (second != null) {
			WidgetPainter.DrawTextWithShadow(context, brush, second, num6 - num2 / 2f, num7 + num3 + 2f, 12f, FontWeight.Regular, 0f, p.Text, false, p.Shadow, Localization.Labels.SQ(), 1.55f);
		}
	}

	private static void DrawFooter(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, in OverlayPainter.OverlayStyle2 p)
	{
		var rectangleF = GetFooterRect();
		WidgetPainter.DrawTextWithShadow(context, brush, Localization.Labels.wI(), rectangleF.X, rectangleF.Y, FooterFontSize, FontWeight.Regular, 0f, p.DimColor, false, p.Shadow, Localization.Labels.SQ(), 1.55f);
	}

	/// <summary>
	/// Centred horizontally with its bottom at y = 296. PlaceCornerLabels uses the same rect as an
	/// obstacle, so the two must stay in sync.
	/// </summary>
	internal static System.Drawing.RectangleF GetFooterRect()
	{
		var num = WidgetPainter.MeasureTextWidth(Localization.Labels.wI(), FooterFontSize, FontWeight.Regular, 0f, Localization.Labels.SQ());
		var num2 = 15.5f;
		return new System.Drawing.RectangleF(1f + (298f - num) / 2f, 296f - num2, num, num2);
	}

	private static void DrawTrack(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, in RaceSnapshot2 v, in OverlayPainter.OverlayStyle2 p, TrackMapCache cache, in TrackMapStyle d, float scale)
	{
		var vector = v.Shape;
		// Updating first makes AngleRad, Loop and Lines match this snapshot before anything reads
		// them.
		cache.Update(vector, v.Classes, v.Levels, d.Rotate);
		var angleRad = cache.AngleRad;
		// In glass mode a dark loop 3 units wider is drawn under the coloured segments as an
		// outline.
		if (p.Glass) {
			brush.Color = new Vortice.Mathematics.Color4(0f, 0f, 0f, 0.45f);
			((ID2D1RenderTarget)context).DrawGeometry(cache.Loop, brush, d.LineWidth + 3f, RoundStroke);
		}
		for (var cd = 0; cd < cache.Lines.Length; cd++) {
			var geometry = cache.Lines[cd];
			if (geometry == null) {
				continue;
			}
			// Each segment's colour comes from its index; null segments are skipped.
			var (windClass, num) = TrackMapCache.SegmentWind(cd);
			brush.Color = GetWindColorBlended(windClass, num, in p);
			((ID2D1RenderTarget)context).DrawGeometry(geometry, brush, d.LineWidth, RoundStroke);
		}
		// Outline-only maps stop here, with no ticks, labels, start line or arrow.
		if (v.Source == MapSource.OsmOutline) {
			return;
		}
		if (d.Sectors) {
			DrawSectorTicks(context, brush, vector, cache, v.Sector1End, v.Sector2End, d.LineWidth);
		}
		if (d.Corners && ShouldDrawCorners(scale) && v.Corners is { } corners) {
			var array = PlaceCornerLabels(vector, cache, d.LineWidth, corners, v.Source != 0);
			foreach (var cc in array) {
				if (cc.Leader) {
					brush.Color = LeaderColor;
					((ID2D1RenderTarget)context).DrawLine(cc.From, cc.To, brush);
				}
				// In glass mode labels get the dark LabelShadow unless the style already uses a
				// drop shadow.
				WidgetPainter.DrawTextWithShadow(context, brush, cc.Name, cc.Rect.X, cc.Rect.Y, 9f, Vortice.DirectWrite.FontWeight.SemiBold, 0f, OverlayPainter.IvoryColor, false, (p.Glass && p.Shadow is not { Drop: true }) ? LabelShadow : p.Shadow, Localization.Labels.SQ(), 1.55f);
			}
		}
		// The start line is 16 units long, perpendicular to the heading at shape point 0.
		var vector2 = cache.ToCanvas(vector.XPoints[0], vector.YPoints[0]);
		var vector3 = HeadingVector(vector.Heading[0] + angleRad);
		var vector4 = new System.Numerics.Vector2(0f - vector3.Y, vector3.X);
		brush.Color = OverlayPainter.IvoryColor;
		((ID2D1RenderTarget)context).DrawLine(vector2 - vector4 * 8f, vector2 + vector4 * 8f, brush, 3f);
		// The direction arrow sits at shape point 21, with its tip 7 ahead, its base 5 behind and
		// 12 wide; it is outlined dark, then filled.
		var vector5 = cache.ToCanvas(vector.XPoints[21], vector.YPoints[21]);
		vector3 = HeadingVector(vector.Heading[21] + angleRad);
		vector4 = new System.Numerics.Vector2(0f - vector3.Y, vector3.X);
		using var geometry2 = GraphicsHost.d2dFactory.CreatePathGeometry();
		using (var simplifiedGeometrySink = geometry2.Open()) {
			simplifiedGeometrySink.BeginFigure(vector5 + vector3 * 7f, Vortice.Direct2D1.FigureBegin.Filled);
			simplifiedGeometrySink.AddLine(vector5 - vector3 * 5f + vector4 * 6f);
			simplifiedGeometrySink.AddLine(vector5 - vector3 * 5f - vector4 * 6f);
			simplifiedGeometrySink.EndFigure(Vortice.Direct2D1.FigureEnd.Closed);
			simplifiedGeometrySink.Close();
		}
		brush.Color = new Vortice.Mathematics.Color4(0f, 0f, 0f, 0.6f);
		((ID2D1RenderTarget)context).DrawGeometry(geometry2, brush, 2f, RoundStroke);
		brush.Color = OverlayPainter.IvoryColor;
		((ID2D1RenderTarget)context).FillGeometry(geometry2, brush);
	}

	private static void DrawSectorTicks(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, TrackShape shape, TrackMapCache cache, double sector1, double sector2, float lineWidth)
	{
		var num = ComputeOffsetFromWidth(lineWidth);
		var num2 = ComputeLeaderGap(lineWidth);
		for (var i = 0; i < 2; i++) {
			var (vector, vector2) = SampleTrackPointAndNormal(shape, cache, (i == 0) ? sector1 : sector2);
			brush.Color = TickShadowColor;
			((ID2D1RenderTarget)context).DrawLine(vector - vector2 * (num + 1f), vector + vector2 * (num + 1f), brush, num2 + 2f);
			brush.Color = OverlayPainter.IvoryColor;
			((ID2D1RenderTarget)context).DrawLine(vector - vector2 * num, vector + vector2 * num, brush, num2);
		}
	}

	public static Vortice.Mathematics.Color4 WithAlpha(Vortice.Mathematics.Color4 color, float alpha) => new(color.R, color.G, color.B, alpha);

	internal static string GetDotLabelText(in CarState car, DotLabel label) => label switch
	{
		DotLabel.CarNumber => car.Number,
		DotLabel.ClassPosition => WindFormatter.NumberText(car.ClassPos),
		_ => Localization.Labels.c(),
	};
	/// <summary>
	/// Picks dark text when the weighted luminance is 0.5 or more. Yellow (1,1,0) scores 0.9278 and
	/// gets dark text; pure blue scores 0.0722 and gets ivory.
	/// </summary>
	internal static Vortice.Mathematics.Color4 GetContrastingTextColor(Vortice.Mathematics.Color4 color) => (!(0.2126f * color.R + 0.7152f * color.G + 0.0722f * color.B >= 0.5f)) ? OverlayPainter.IvoryColor : OverlayPainter.DarkText;

	/// <summary>
	/// Angle 0 points up the canvas (0,-1) because y grows downward; positive angles turn
	/// clockwise.
	/// </summary>
	private static System.Numerics.Vector2 HeadingVector(float angle) => new(System.MathF.Sin(angle), 0f - System.MathF.Cos(angle));

	/// <summary>
	/// The arrow centred at (284, 11.5) is a 7-unit shaft with two 3-unit barbs at the tip, turned
	/// by the map rotation, and the label is centred beneath it at y = 15. The badge fills
	/// classBadgeRect, which IsBlocked also avoids.
	/// </summary>
	private static void DrawWindCompass(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, in OverlayPainter.OverlayStyle2 p, float angle, bool withBadge)
	{
		if (withBadge) {
			brush.Color = WidgetPainter.ScaleAlpha(new Vortice.Mathematics.Color4(0.047058824f, 0.05882353f, 0.078431375f, 1f), p.Box);
			((ID2D1RenderTarget)context).FillRoundedRectangle(new Vortice.Direct2D1.RoundedRectangle(classBadgeRect, 4f, 4f), brush);
		}
		brush.Color = p.DimColor;
		var vector = new System.Numerics.Vector2(284f, 11.5f);
		var vector2 = HeadingVector(angle);
		var vector3 = new System.Numerics.Vector2(0f - vector2.Y, vector2.X);
		var vector4 = vector + vector2 * DotRadius;
		((ID2D1RenderTarget)context).DrawLine(vector - vector2 * DotRadius, vector4, brush, 1.5f, RoundStroke);
		((ID2D1RenderTarget)context).DrawLine(vector4 - vector2 * 3f - vector3 * 3f, vector4, brush, 1.5f, RoundStroke);
		((ID2D1RenderTarget)context).DrawLine(vector4 - vector2 * 3f + vector3 * 3f, vector4, brush, 1.5f, RoundStroke);
		var num = WidgetPainter.MeasureTextWidth(Localization.Labels.RL(), SmallLabelFontSize, FontWeight.Bold, 0f, Localization.Labels.SQ());
		WidgetPainter.DrawTextWithShadow(context, brush, Localization.Labels.RL(), 284f - num / 2f, 15f, SmallLabelFontSize, FontWeight.Bold, 0f, p.DimColor, false, p.Shadow, Localization.Labels.SQ(), 1.55f);
	}

	private static void DrawLegend(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, float top, float width, float scale, in OverlayPainter.OverlayStyle2 p)
	{
		// A one-unit rule across the top separates the legend from the map.
		WidgetPainter.FillSnappedRect(context, brush, 1f, width - 1f, top, scale, p.Rule);
		(string, Vortice.Mathematics.Color4)[] array = [
			(Localization.Labels.RI(), HeadColor),
			(Localization.Labels.Ri(), TailColor),
			(Localization.Labels.wi(), CrossColor)
		];
		// The total row width is the sum of (20 + text width) plus 16 for each gap, so the row can
		// be centred.
		var num = (array.Length - 1) * 16f;
		(string, Vortice.Mathematics.Color4)[] array2 = array;
		for (var i = 0; i < array2.Length; i++) {
			var item = array2[i].Item1;
			num += 20f + WidgetPainter.MeasureTextWidth(item, SmallLabelFontSize, FontWeight.Regular, 0.04f, Localization.Labels.SQ());
		}
		var num2 = (width - num) / 2f;
		// Row centre line. Swatches are 14 × 4 around it, and text starts 20 past each swatch
		// start; each advance uses the width returned by the draw call.
		var num3 = top + 1f + 12.5f;
		(string, Vortice.Mathematics.Color4)[] array3 = array;
		for (var j = 0; j < array3.Length; j++) {
			(var text, var vector) = array3[j];
			brush.Color = vector;
			((ID2D1RenderTarget)context).FillRoundedRectangle(new Vortice.Direct2D1.RoundedRectangle(new System.Drawing.RectangleF(num2, num3 - 2f, 14f, 4f), 2f, 2f), brush);
			num2 += 20f;
			num2 += WidgetPainter.DrawTextWithShadow(context, brush, text, num2, num3 - 8.525f, SmallLabelFontSize, FontWeight.Regular, 0.04f, p.DimColor, false, p.Shadow, Localization.Labels.SQ(), 1.55f) + 16f;
		}
	}
	/// <summary>
	/// Zero when the point is inside or on the rect. Rect (0,0,10,10) and point (13,14) give
	/// sqrt(3² + 4²) = 5.
	/// </summary>
	internal static float DistanceToRect(System.Drawing.RectangleF rect, System.Numerics.Vector2 point)
	{
		return System.MathF.Sqrt(System.MathF.Pow(System.MathF.Max(System.MathF.Max(rect.Left - point.X, point.X - rect.Right), 0f), 2f) + System.MathF.Pow(System.MathF.Max(System.MathF.Max(rect.Top - point.Y, point.Y - rect.Bottom), 0f), 2f));
	}
	/// <summary>
	/// The badge and existing labels are inflated by 6 horizontally and 2 vertically to keep gaps.
	/// Existing leader lines also block a rect they pass through after it is inflated by 2.
	/// </summary>
	private static bool IsBlocked(System.Drawing.RectangleF rect, ref PlacementState state)
	{
		return System.Drawing.RectangleF.Inflate(classBadgeRect, 6f, 2f).IntersectsWith(rect) || rect.IntersectsWith(state.Header) || state.labels.Exists(c => System.Drawing.RectangleF.Inflate(c.Rect, 6f, 2f).IntersectsWith(rect) || (c.Leader && SegmentHitsRect(c.From, c.To, System.Drawing.RectangleF.Inflate(rect, 2f, 2f))));
	}
	/// <summary>
	/// On first call, marks every cell of a 302 × 302 grid whose centre lies within the clearance
	/// of a track point, then builds a 303 × 303 summed-area table. Each query then costs four
	/// lookups. The rect is floored at the top-left, ceiled at the bottom-right and clamped to the
	/// grid; a sum above 0 means at least one track cell is covered. An empty rect always yields
	/// false.
	/// </summary>
	private static bool TouchesTrack(System.Drawing.RectangleF rect, ref PlacementState state)
	{
		if (state.prefixSums == null || state.occupancy == null) {
			state.prefixSums = new int[303, 303];
			state.occupancy = new bool[302, 302];
			var array = state.trackPoints;
			foreach (var vector in array) {
				for (var cd = System.Math.Max(0, (int)(vector.Y - state.clearance)); cd <= System.Math.Min(301, (int)(vector.Y + state.clearance)); cd++) {
					for (var cd2 = System.Math.Max(0, (int)(vector.X - state.clearance)); cd2 <= System.Math.Min(301, (int)(vector.X + state.clearance)); cd2++) {
						if (System.Numerics.Vector2.Distance(new System.Numerics.Vector2(cd2 + 0.5f, cd + 0.5f), vector) < state.clearance) {
							state.occupancy[cd, cd2] = true;
						}
					}
				}
			}
			for (var i = 0; i < 302; i++) {
				for (var j = 0; j < 302; j++) {
					state.prefixSums[i + 1, j + 1] = (state.occupancy[i, j] ? 1 : 0) + state.prefixSums[i, j + 1] + state.prefixSums[i + 1, j] - state.prefixSums[i, j];
				}
			}
		}
		var num = System.Math.Clamp((int)rect.Left, 0, 302);
		var num2 = System.Math.Clamp((int)rect.Top, 0, 302);
		var num3 = System.Math.Clamp((int)System.MathF.Ceiling(rect.Right), 0, 302);
		var num4 = System.Math.Clamp((int)System.MathF.Ceiling(rect.Bottom), 0, 302);
		return state.prefixSums[num4, num3] - state.prefixSums[num2, num3] - state.prefixSums[num4, num] + state.prefixSums[num2, num] > 0;
	}
	private static bool LeaderCrossesTrack(System.Numerics.Vector2 from, System.Numerics.Vector2 to, ref PlacementState state)
	{
		// Called only to force the grid to be built.
		TouchesTrack(System.Drawing.RectangleF.Empty, ref state);
		var num = System.Numerics.Vector2.Distance(from, to);
		// Skips the first halfWidth + 2 + clearance units, since the leader starts at the line
		// edge inside the occupied band. It then steps one unit at a time, excluding the end
		// point.
		for (var num2 = state.halfWidth + 2f + state.clearance; num2 < num; num2 += 1f) {
			var vector = System.Numerics.Vector2.Lerp(from, to, num2 / num);
			var num3 = (int)vector.X;
			var num4 = (int)vector.Y;
			if (num3 >= 0 && num3 < 302 && num4 >= 0 && num4 < 302 && state.occupancy[num4, num3]) {
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// A placed label: text and rect, plus leader end points when Leader is true (default vectors
	/// otherwise). Equality and hashing combine all five fields.
	/// </summary>
	internal readonly struct CornerLabel(string name, System.Drawing.RectangleF rect, bool leader = false, System.Numerics.Vector2 from = default(System.Numerics.Vector2), System.Numerics.Vector2 to = default(System.Numerics.Vector2)) : System.IEquatable<CornerLabel>
	{
		private readonly string labelName = name;
		private readonly System.Drawing.RectangleF labelRect = rect;
		private readonly bool isLeader = leader;
		private readonly System.Numerics.Vector2 leaderFrom = from;
		private readonly System.Numerics.Vector2 leaderTo = to;

		public string Name {
			get {
				return labelName;
			}
			init {
				labelName = value;
			}
		}

		public System.Drawing.RectangleF Rect {
			get {
				return labelRect;
			}
			init {
				labelRect = value;
			}
		}

		public bool Leader {
			get {
				return isLeader;
			}
			init {
				isLeader = value;
			}
		}

		public System.Numerics.Vector2 From {
			get {
				return leaderFrom;
			}
			init {
				leaderFrom = value;
			}
		}

		public System.Numerics.Vector2 To {
			get {
				return leaderTo;
			}
			init {
				leaderTo = value;
			}
		}

		public void Deconstruct(out string name, out System.Drawing.RectangleF rect)
		{
			var text = Name;
			var rectangle = Rect;
			name = text;
			rect = rectangle;
		}
		public override string ToString()
		{
			var stringBuilder = new System.Text.StringBuilder();
			stringBuilder.Append(Localization.Labels.Zu());
			stringBuilder.Append(Localization.Labels.Dz());
			if (PrintMembers(stringBuilder)) {
				stringBuilder.Append(' ');
			}
			stringBuilder.Append('}');
			return stringBuilder.ToString();
		}

		private bool PrintMembers(System.Text.StringBuilder builder)
		{
			builder.Append(Localization.Labels.dA());
			builder.Append(Name);
			builder.Append(Localization.Labels.ZV());
			builder.Append(Rect.ToString());
			builder.Append(Localization.Labels.Zv());
			builder.Append(Leader.ToString());
			builder.Append(Localization.Labels.SU());
			builder.Append(From.ToString());
			builder.Append(Localization.Labels.ZW());
			builder.Append(To.ToString());
			return true;
		}

		public static bool operator !=(CornerLabel left, CornerLabel right) => !(left == right);

		public static bool operator ==(CornerLabel left, CornerLabel right) => left.Equals(right);

		public override int GetHashCode() => (((System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(labelName) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Drawing.RectangleF>.Default.GetHashCode(labelRect)) * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(isLeader)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Numerics.Vector2>.Default.GetHashCode(leaderFrom)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Numerics.Vector2>.Default.GetHashCode(leaderTo);

		public override bool Equals(object obj) => obj is CornerLabel value && Equals(value);

		public bool Equals(CornerLabel other) => System.Collections.Generic.EqualityComparer<string>.Default.Equals(labelName, other.labelName) && System.Collections.Generic.EqualityComparer<System.Drawing.RectangleF>.Default.Equals(labelRect, other.labelRect) && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(isLeader, other.isLeader) && System.Collections.Generic.EqualityComparer<System.Numerics.Vector2>.Default.Equals(leaderFrom, other.leaderFrom) && System.Collections.Generic.EqualityComparer<System.Numerics.Vector2>.Default.Equals(leaderTo, other.leaderTo);

		public void Deconstruct(out string name, out System.Drawing.RectangleF rect, out bool leader, out System.Numerics.Vector2 from, out System.Numerics.Vector2 to)
		{
			name = Name;
			rect = Rect;
			leader = Leader;
			from = From;
			to = To;
		}
	}

	/// <summary>
	/// Passed by ref so the lazily built grid persists across every check within one
	/// PlaceCornerLabels call. halfWidth holds the full line width as passed in.
	/// </summary>
	private struct PlacementState
	{
		public System.Drawing.RectangleF Header;
		public System.Collections.Generic.List<CornerLabel> labels;
		public int[,] prefixSums;
		public bool[,] occupancy;
		public System.Numerics.Vector2[] trackPoints;
		public float clearance;
		public float halfWidth;
	}
}
