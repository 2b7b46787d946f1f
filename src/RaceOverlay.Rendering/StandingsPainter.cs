/*
 * Paints a race standings overlay with Direct2D: a panel with an optional strip of readouts across
 * the top, a row of column headers, and then each class as a coloured badge row followed by one
 * row per car. ColumnLayout.Build works out the x positions of the columns from the options, and
 * the same layout sets the panel width, so the measuring methods and DrawStandings stay in step.
 * DrawStandings keeps one solid brush and passes it to every helper; each helper sets its colour
 * before it fills or draws. Coordinates are logical units that are scaled by the context
 * transform, and some edges are snapped to whole device pixels.
 */
using RaceOverlay.App;
using System;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using Localization;
using LapTiming;
using PedalOverlay;
using TwitchAuth;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using GapKind = RaceOverlay.Race.GapKind;

namespace RaceOverlay.Rendering;

internal static partial class StandingsPainter
{
  internal readonly partial record struct ColumnLayout(
    float Pos,
    float Gained,
    float Num,
    float Flag,
    float Name,
    float NameW,
    float Logo,
    float Lic,
    float Ir,
    float IrW,
    float GapRight,
    float IntRight,
    float BestRight,
    float LastRight,
    float Width,
    float Total,
    float Tyre,
    float Fastest,
    float SectorRight,
    float DifRight,
    float BoxRight
  )
  {
    /// <summary>
    /// Adds 60 units to the name column when team racing shows both team and driver names. If the
    /// first layout comes out narrower than MinimumWidth, it is built again with the name column
    /// widened by the shortfall: a 400-wide layout is rebuilt with nameWidth plus 80.
    /// </summary>
    public static ColumnLayout Build(in StandingsOptions2 options)
    {
      float nameWidth = options.NameWidth + ((options.View.TeamRacing && options.TeamDriver && options.TeamName) ? 60f : 0f);
      ColumnLayout layout = Build(in options, nameWidth);
      return (layout.Width >= 480f) ? layout : Build(in options, nameWidth + 480f - layout.Width);
    }

    /// <summary>
    /// Maps each column to its width, and gives 0 when the option for that column is off. Pos,
    /// Number, Name and Gap always have a width. The default arm covers the Dif column.
    /// </summary>
    private static float ColumnWidth(in StandingsOptions2 options, StandingsColumn column, float nameWidth, float ratingWidth)
    {
      return column switch
      {
        StandingsColumn.Pos => 18f,
        StandingsColumn.Gained => options.Gained ? 20f : 0f,
        StandingsColumn.Number => 38f,
        StandingsColumn.Flags => options.Flags ? 20f : 0f,
        StandingsColumn.Name => nameWidth,
        StandingsColumn.Box => options.Box ? 46f : 0f,
        StandingsColumn.Logos => options.Logos ? 62f : 0f,
        StandingsColumn.Licence => options.Licence ? 40f : 0f,
        StandingsColumn.IRating => options.IRating ? ratingWidth : 0f,
        StandingsColumn.Tyres => options.ShowTyre ? 16f : 0f,
        StandingsColumn.Gap => 48f,
        StandingsColumn.Interval => options.Interval ? 42f : 0f,
        StandingsColumn.Best => options.Best ? 62f : 0f,
        StandingsColumn.Last => options.Last ? 62f : 0f,
        StandingsColumn.FastestBadge => options.Fastest ? 16f : 0f,
        StandingsColumn.Sectors => (options.View.Sectors != RaceOverlay.Race.SectorMode.Off) ? 152f : 0f,
        _ => options.View.Dif ? 46f : 0f,
      };
    }

    /// <summary>
    /// Indexes the span by the enum's integer value, so the span must hold one entry per
    /// StandingsColumn in declaration order.
    /// </summary>
    internal static float GetWidth(ReadOnlySpan<float> widths, StandingsColumn column)
    {
      return widths[(int)column];
    }
  }

  public const float ReferenceHeight = 720f;

  public const float MinimumWidth = 480f;

  /// <summary>
  /// Horizontal step between the three sector columns; the drawing code writes the same 53 inline.
  /// </summary>
  public const float SectorSpacing = 53f;

  private static readonly Vortice.Mathematics.Color4 FlagDark = WidgetPainter.FromRgb(855309, 1f);

  private static readonly Vortice.Mathematics.Color4 FlagYellow = WidgetPainter.FromRgb(16765952, 1f);

  private static readonly Vortice.Mathematics.Color4 FlagOrange = WidgetPainter.FromRgb(16742938, 1f);

  private static readonly Vortice.Mathematics.Color4 FastestBadgeColor = WidgetPainter.FromRgb(9647082, 1f);

  /// <summary>
  /// One header label per sector, indexed 0 to 2 like the sector loops.
  /// </summary>
  private static readonly string[] SectorLabels = [Labels.Wm(), Labels.WN(), Labels.Wn()];

  private static readonly string UpArrow = '▲'.ToString();

  private static readonly string DownArrow = '▼'.ToString();

  public const float LargeGap = 16f;

  public const float LabelFontSize = 12f;

  public const float PosColumnWidth = 18f;

  internal const float HeaderOffset = 22f;

  /// <summary>
  /// Height of a class badge row; each car row below it advances by 28 instead.
  /// </summary>
  internal const float RowHeight = 29.6f;

  private const float HeaderBlockHeight = 58.6f;

  private const float ReadoutInset = 9f;

  private const float PositionSlotWidth = 18f;

  private const float GainedWidth = 20f;

  private const float NumberWidth = 38f;

  private const float FlagWidth = 20f;

  private const float LogoWidth = 62f;

  private const float LicenceWidth = 40f;

  private const float IRatingWidth = 66f;

  private const float IRatingMinWidth = 40f;

  private const float GapWidth = 48f;

  private const float IntervalWidth = 42f;

  private const float LapTimeWidth = 62f;

  private const float BoxWidth = 46f;

  private const float SmallGap = 7f;

  private const float InnerSpacing = 14f;

  private const float IconSize = 16f;

  private const float SideMargin = 15f;

  internal static ColumnLayout ComputeLayout(in StandingsOptions2 options)
  {
    return ColumnLayout.Build(in options);
  }

  /// <summary>
  /// Measures with a fixed option set built only from the view, the same set that MeasureSize and
  /// DrawSession use.
  /// </summary>
  public static float MeasureTotalHeight(in TeamCatalog view)
  {
    return GetTotalHeight(new StandingsOptions2(view, true, true, true, true, true, true, true, true, true, default(DisplayFormat), true, true, default(OverlayReadouts?), default(RaceStats), false, false, null, 0.0, null, true, 142, false, false));
  }

  public static float GetTotalHeight(in StandingsOptions2 options)
  {
    return ColumnLayout.Build(in options).Total;
  }

  /// <summary>
  /// Starts at 59.6, then adds 29.6 for each class badge and 28 for each of its rows. Two classes
  /// with 3 and 5 rows give 59.6 + 59.2 + 224 = 342.8. When Classes is null the lifted comparison
  /// is false, so the result stays 59.6.
  /// </summary>
  public static float MeasureClassHeight(in TeamCatalog view)
  {
    float height = 59.6f;
    for (int i = 0; i < view.Classes?.Length; i++)
    {
      TeamClass teamClass = view.Classes![i];
      height += RowHeight + (teamClass.Rows?.Length ?? 0) * 28f;
    }
    return height;
  }

  public static float GetHeight(in StandingsOptions2 options)
  {
    // Without top readouts the 35.6-unit strip is left out. That matches DrawStandings, where the
    // headers start at 1 rather than 36.6.
    if (!options.TopSlots.Any)
    {
      return MeasureClassHeight(options.View) - 35.6f;
    }
    return MeasureClassHeight(options.View);
  }

  public static (int W, int H) MeasureSize(in TeamCatalog view, float scale)
  {
    return ComputeSize(new StandingsOptions2(view, true, true, true, true, true, true, true, true, true, default(DisplayFormat), true, true, default(OverlayReadouts?), default(RaceStats), false, false, null, 0.0, null, true, 142, false, false), scale);
  }

  public static (int W, int H) ComputeSize(in StandingsOptions2 options, float scale)
  {
    // Rounds each logical extent times the scale to whole pixels.
    return ((int)MathF.Round(GetTotalHeight(in options) * scale), (int)MathF.Round(GetHeight(in options) * scale));
  }

  public static void DrawSession(ID2D1DeviceContext context, in TeamCatalog view, in WidgetStyle look, float scale, GraphicsHost host)
  {
    DrawStandings(context, new StandingsOptions2(view, true, true, true, true, true, true, true, true, true, default(DisplayFormat), true, true, default(OverlayReadouts?), default(RaceStats), false, false, null, 0.0, null, true, 142, false, false), in look, scale, host);
  }

  public static void DrawStandings(ID2D1DeviceContext context, in StandingsOptions2 options, in WidgetStyle look, float scale, GraphicsHost host)
  {
    // The caller's transform is saved so it can be restored at the end. The scale is multiplied in
    // front so that every coordinate below is in logical units.
    Matrix3x2 transform = context.Transform;
    context.Transform = Matrix3x2.CreateScale(scale) * transform;
    TeamCatalog view = options.View;
    DisplayFormat formats = options.Formats;
    ColumnLayout layout = ColumnLayout.Build(in options);
    // Snaps the width to a whole number of device pixels, so the right edge and the rules fall on
    // pixel boundaries.
    float width = MathF.Round(layout.Width * scale) / scale;
    // Taking the height from the rounded pixel size keeps the panel the same size as the one
    // reported by ComputeSize.
    float height = ComputeSize(in options, scale).H / scale;
    OverlayPainter.OverlayStyle2 style = OverlayPainter.CreateStyle(in look);
    using ID2D1SolidColorBrush brush = context.CreateSolidColorBrush(OverlayPainter.IvoryColor);
    WidgetPainter.DrawPanel(context, brush, in style, width, height, 0f);
    float top = 1f;
    if (options.TopSlots.Any)
    {
      RaceStats bar = options.Bar;
      // The top strip is drawn from a snapshot built from the view and the race stats. A rule
      // under it closes the strip, and the headers then move down to 36.6.
      RaceSnapshot snapshot = RaceSnapshot.FromStatusWithIncidents(in view, in bar);
      ReadoutFormatter.DrawColumns(context, brush, options.TopSlots, in snapshot, formats, style, true, SideMargin, layout.Width - SideMargin, 9f);
      WidgetPainter.FillSnappedRect(context, brush, 1f, width - 1f, 35.6f, scale, style.Rule);
      top = 36.6f;
    }
    // Headers sit 2.75 below the top. Numeric headers are right-aligned to the same right edges
    // that the row values use.
    float headerY = top + 2.75f;
    DrawHeaderText(context, brush, Labels.Wi(), layout.Pos, headerY, style);
    DrawHeaderText(context, brush, Labels.WF(), layout.Num, headerY, style);
    DrawHeaderText(context, brush, Labels.WJ(), layout.Name, headerY, style);
    DrawHeaderText(context, brush, Labels.Wj(), layout.GapRight, headerY, style, true);
    if (options.Interval)
    {
      DrawHeaderText(context, brush, Labels.WK(), layout.IntRight, headerY, style, true);
    }
    if (options.Best)
    {
      DrawHeaderText(context, brush, Labels.sk(), layout.BestRight, headerY, style, true);
    }
    if (options.Last)
    {
      DrawHeaderText(context, brush, Labels.ub(), layout.LastRight, headerY, style, true);
    }
    if (view.Sectors != RaceOverlay.Race.SectorMode.Off)
    {
      for (int i = 0; i < 3; i++)
      {
        DrawHeaderText(context, brush, SectorLabels[i], layout.SectorRight + i * 53f, headerY, style, true);
      }
    }
    if (view.Dif)
    {
      DrawHeaderText(context, brush, Labels.Wk(), layout.DifRight, headerY, style, true);
    }
    if (options.Box)
    {
      DrawHeaderText(context, brush, Labels.Vr(), layout.BoxRight, headerY, style, true);
    }
    // The rule under the headers sits one unit above the first row. The rows start at top + 22.
    WidgetPainter.FillSnappedRect(context, brush, 1f, width - 1f, top + HeaderOffset - 1f, scale, style.Rule);
    float rowY = top + HeaderOffset;
    // The y position runs on through every class: each badge row adds 29.6 and each car row adds
    // 28. The layout is the one MeasureClassHeight assumes.
    foreach (TeamClass teamClass in view.Classes ?? Array.Empty<TeamClass>())
    {
      DrawBadgeCell(context, brush, teamClass.Name, teamClass.Color, teamClass.Sof, teamClass.Count, formats, rowY, width, scale, style, options.Band);
      rowY += RowHeight;
      StandingsRow[] rows = teamClass.Rows ?? Array.Empty<StandingsRow>();
      for (int j = 0; j < rows.Length; j++)
      {
        (float offset, float opacity) motion = options.Motion?.GetOffset(teamClass.Name, rows[j].Number, options.MotionAt) ?? (0f, 1f);
        float offset = motion.offset;
        float opacity = motion.opacity;
        if (opacity < 1f)
        {
          // The layer is pushed before the row and the session flag and popped after both, so the
          // two fade together. Each push must have a matching pop.
          PushOpacity(context, opacity);
        }
        DrawRow(context, brush, in rows[j], teamClass.Color, in options, in layout, rowY + offset, width, j % 2 == 1, host, style);
        if (view.SessionFlags)
        {
          // Passes the panel width as the flag's x position.
          DrawSessionFlag(context, brush, rows[j].SessionFlag, width, rowY + offset, scale, style);
        }
        if (opacity < 1f)
        {
          context.PopLayer();
        }
        rowY += 28f;
      }
    }
    if (style.Glass)
    {
      // The glow is drawn last, over all the rows.
      WidgetPainter.DrawGlow(context, in style, width, height, 0f);
    }
    context.Transform = transform;
  }

  private static void PushOpacity(ID2D1DeviceContext context, float opacity)
  {
    LayerParameters1 layerParameters = new LayerParameters1();
    // Unbounded content bounds and no geometric mask mean the layer only changes opacity and clips
    // nothing.
    layerParameters.ContentBounds = new Vortice.RawRectF(float.MinValue, float.MinValue, float.MaxValue, float.MaxValue);
    layerParameters.MaskTransform = Matrix3x2.Identity;
    layerParameters.Opacity = opacity;
    context.PushLayer(layerParameters, null);
  }

  internal static void DrawHeaderText(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, string text, float x, float y, OverlayPainter.OverlayStyle2 style, bool alignRight = false)
  {
    WidgetPainter.DrawTextWithShadow(context, brush, text, x, y, 10f, FontWeight.Regular, 0.09f, style.DimColor, alignRight, style.Shadow, Labels.SQ(), 1.55f);
  }

  internal static void DrawBadgeCell(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, string name, int color, int strengthOfField, int count, DisplayFormat formats, float top, float width, float scale, OverlayPainter.OverlayStyle2 style, bool tinted = false)
  {
    // A badge of 0 skips the gradient. Tinted cells fade from 0.85 × Badge alpha across the full
    // width; untinted cells fade from 0.28 × Badge alpha to clear at 65%.
    if (style.Badge > 0f)
    {
      ID2D1GradientStopCollection stops = (tinted ? context.CreateGradientStopCollection([new GradientStop(0f, WidgetPainter.FromRgb(color, 0.85f * style.Badge)), new GradientStop(1f, WidgetPainter.FromRgb(color, 0f))]) : context.CreateGradientStopCollection([new GradientStop(0f, WidgetPainter.FromRgb(color, 0.28f * style.Badge)), new GradientStop(0.65f, WidgetPainter.FromRgb(color, 0f))]));
      try
      {
        using ID2D1LinearGradientBrush rectBrush = context.CreateLinearGradientBrush(new LinearGradientBrushProperties(new Vector2(1f, 0f), new Vector2(width - 1f, 0f)), stops);
        context.FillRectangle(new Rect(1f, top, width - 2f, RowHeight), rectBrush);
      }
      finally
      {
        // The gradient stop collection is released in finally, even if creating or filling with
        // the gradient brush throws.
        stops?.Dispose();
      }
    }
    WidgetPainter.FillSnappedRect(context, brush, 1f, width - 1f, top, scale, style.Rule);
    float textTop = top + 1f + 5f;
    brush.Color = WidgetPainter.FromRgb(color, style.Badge);
    // A 3-wide colour bar at x = 13, level with the text, marks the class.
    context.FillRectangle(new Rect(13f, textTop, 3f, 18.599998f), brush);
    Vortice.Mathematics.Color4 text = (tinted ? ContrastColor(color, in style) : WidgetPainter.WhiteWithAlpha(1f));
    // Any colour other than opaque white comes from ContrastColor's dark choice; for it the shadow
    // is dropped.
    bool contrasted = text != WidgetPainter.WhiteWithAlpha(1f);
    // Each draw call's return value is added to x, plus a 14-unit gap, so the name, the strength
    // of field and the count sit one after another.
    float x = 24f + WidgetPainter.DrawTextWithShadow(context, brush, name.ToUpperInvariant(), 24f, textTop, LabelFontSize, FontWeight.Bold, 0.07f, text, false, contrasted ? null : style.Shadow, Labels.SQ(), 1.55f) + InnerSpacing;
    // The strength-of-field text is left out when the value is 0 or negative.
    if (strengthOfField > 0)
    {
      x += WidgetPainter.DrawTextWithShadow(context, brush, Labels.WL() + RaceTextFormatter.FormatIRating(strengthOfField, formats).ToUpperInvariant(), x, textTop, LabelFontSize, FontWeight.SemiBold, 0.07f, text, false, contrasted ? null : (OverlayTint?)style.Strong, Labels.SQ(), 1.55f) + InnerSpacing;
    }
    // A count of exactly 1 uses its own label; any other count is the number followed by a label.
    string countText = ((count == 1) ? Labels.WM() : (count.ToString(CultureInfo.InvariantCulture) + Labels.Wl()));
    WidgetPainter.DrawTextWithShadow(context, brush, countText, x, textTop, LabelFontSize, FontWeight.SemiBold, 0.07f, text, false, contrasted ? null : (OverlayTint?)style.Strong, Labels.SQ(), 1.55f);
  }

  internal static Vortice.Mathematics.Color4 ContrastColor(int color, in OverlayPainter.OverlayStyle2 style)
  {
    Vortice.Mathematics.Color4 rgb = WidgetPainter.FromRgb(color, 1f);
    // Uses the Rec. 709 luminance weights. Dark text is chosen only when Badge is at least 0.5 and
    // the luminance is at least 0.5: components (1, 1, 0) give 0.9278 and dark text, while (0, 0,
    // 1) give 0.0722 and white. The negated comparisons also send NaN values to white.
    if (!(style.Badge >= 0.5f) || !(0.2126f * rgb.R + 0.7152f * rgb.G + 0.0722f * rgb.B >= 0.5f))
    {
      return WidgetPainter.WhiteWithAlpha(1f);
    }
    return OverlayPainter.DarkText;
  }

  private static void DrawRow(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, in StandingsRow row, int classColor, in StandingsOptions2 options, in ColumnLayout layout, float top, float width, bool odd, GraphicsHost host, OverlayPainter.OverlayStyle2 style)
  {
    CultureInfo invariantCulture = CultureInfo.InvariantCulture;
    DisplayFormat formats = options.Formats;
    OverlayPainter.DrawGradientHighlight(context, brush, top, width, row.IsFocus, odd, style, options.HighlightFade, host);
    // The class colour stripe is skipped on the focus row, which already has its highlight.
    if (options.Band && !row.IsFocus)
    {
      brush.Color = WidgetPainter.FromRgb(classColor, style.Badge);
      context.FillRectangle(new Rect(1f, top, 3f, 28f), brush);
    }
    // A class position of 0 or less shows a placeholder label instead of a number.
    OverlayPainter.DrawLabel(context, brush, (row.ClassPos > 0) ? row.ClassPos.ToString(invariantCulture) : Labels.c(), layout.Pos, top, FontWeight.Normal, style.DimColor, style, false);
    // int.MinValue means no value, and 0 draws nothing. Both are excluded before Math.Abs, which
    // would overflow on int.MinValue.
    if (options.Gained && row.Gained != int.MinValue && row.Gained != 0)
    {
      WidgetPainter.DrawTextWithShadow(context, brush, (row.Gained > 0 ? UpArrow : DownArrow) + Math.Abs(row.Gained).ToString(invariantCulture), layout.Gained, OverlayPainter.CenterOffset(top, 11f), 11f, FontWeight.Bold, 0f, (row.Gained > 0) ? style.GainColor : style.Down, false, style.Shadow, Labels.SQ(), 1.55f);
    }
    OverlayPainter.DrawLabel(context, brush, Labels.WF() + row.Number, layout.Num, top, FontWeight.Bold, WidgetPainter.FromRgb(classColor, 1f), style, false);
    if (options.Flags && row.Flag != null)
    {
      FlagIconRenderer.DrawIcon(context, brush, host, row.Flag, layout.Flag, top + 8f);
    }
    // The driver alone is shown when team names are off and a driver is known. Otherwise the team
    // name is shown, and the driver is passed along when TeamDriver is set.
    if (!options.TeamName && !string.IsNullOrEmpty(row.Driver))
    {
      OverlayPainter.DrawPitLabel(context, brush, row.Driver, row.Pit, layout.Name, layout.NameW, top, style.Text, style, null, false, null);
    }
    else
    {
      OverlayPainter.DrawPitLabel(context, brush, row.Name, row.Pit, layout.Name, layout.NameW, top, style.Text, style, options.TeamDriver ? row.Driver : null, true, null);
    }
    if (options.Logos && row.Brand != null)
    {
      // The 31-unit offset is half of the 62-unit logo column.
      ImageRenderer.DrawImage(context, host, row.Brand, layout.Logo + 31f, top + InnerSpacing);
    }
    if (options.Licence)
    {
      OverlayPainter.DrawCharChip(context, brush, row.LicLetter, row.Sr100, row.LicColor, layout.Lic, 40f, top, formats, in style);
    }
    if (options.IRating)
    {
      // Turning the gain option off forces the int.MinValue sentinel, so the placeholder and the
      // neutral colour are used. Positive changes get a prefix label; negative ones keep their
      // minus sign.
      int change = (options.IRatingGain ? row.IRatingChange : int.MinValue);
      string changeText = (change == int.MinValue) ? Labels.c() : ((change > 0) ? (Labels.ES() + change.ToString(invariantCulture)) : change.ToString(invariantCulture));
      OverlayPainter.DrawNumberChip(context, brush, row.IRating, layout.Ir, layout.IrW, top, formats, in style, changeText, (change > 0) ? style.ContrastOrFallback(style.GainContrastColor, style.GainColor) : ((change < 0) ? style.ContrastOrFallback(style.IrDown, style.Down) : style.ContrastOrFallback(OverlayPainter.DarkText, null)));
    }
    if (options.ShowTyre)
    {
      OverlayPainter.DrawMarker(context, brush, row.Tyre, layout.Tyre, top, style);
    }
    // The leader's gap is drawn in the faint colour.
    OverlayPainter.DrawLabel(context, brush, RaceTextFormatter.FormatGapValue(row.Gap, formats), layout.GapRight, top, FontWeight.Normal, (row.Gap.Kind == GapKind.Leader) ? style.Faint : style.Text, style, true);
    if (options.Interval)
    {
      OverlayPainter.DrawLabel(context, brush, RaceTextFormatter.FormatGapValue(row.Interval, formats), layout.IntRight, top, FontWeight.Normal, style.Text, style, true);
    }
    if (options.Best)
    {
      // The best lap is purple when it is the class best. The last lap uses the gain colour when
      // it is a personal best.
      OverlayPainter.DrawLabel(context, brush, RaceTextFormatter.FormatLapTime(row.BestMs, formats), layout.BestRight, top, FontWeight.Normal, row.ClassBest ? style.Purple : style.Text, style, true);
    }
    if (options.Last)
    {
      OverlayPainter.DrawLabel(context, brush, RaceTextFormatter.FormatLapTime(row.LastMs, formats), layout.LastRight, top, FontWeight.Normal, row.PersonalBest ? style.GainColor : style.Text, style, true);
    }
    if (options.Fastest && row.ClassBest)
    {
      DrawFastestBadge(context, brush, layout.Fastest, top, style);
    }
    if (options.View.Sectors != RaceOverlay.Race.SectorMode.Off)
    {
      for (int i = 0; i < 3; i++)
      {
        // Each sector is right-aligned 53 units further right than the one before.
        DrawSector(context, brush, in row, i, options.View.Sectors, formats, layout.SectorRight + i * 53f, top, style);
      }
    }
    if (options.View.Dif)
    {
      DrawDelta(context, brush, row.Dif100, formats, layout.DifRight, top, style);
    }
    if (options.Box)
    {
      OverlayPainter.DrawPitBadge(context, brush, row.Box, layout.BoxRight, top, style);
    }
  }

  private static void DrawFastestBadge(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, float x, float top, OverlayPainter.OverlayStyle2 style)
  {
    // The badge is a 16×16 square with 3-unit corners, placed 6 below the row top. Its fill is
    // skipped when Badge is 0.
    float y = top + 6f;
    if (style.Badge > 0f)
    {
      brush.Color = WidgetPainter.ScaleAlpha(FastestBadgeColor, style.Badge);
      context.FillRoundedRectangle(new RoundedRectangle(new System.Drawing.RectangleF(x, y, IconSize, IconSize), 3f, 3f), brush);
    }
    // The stopwatch's centre is 1 unit below the square's centre, to allow for the crown above the
    // ring.
    Vector2 center = new Vector2(x + 8f, y + 8f + 1f);
    OverlayTint? chipShadow = style.ChipShadow;
    if (chipShadow.HasValue)
    {
      OverlayTint valueOrDefault = chipShadow.GetValueOrDefault();
      // The shadow copy is drawn 1 unit lower and first, so the main icon covers it.
      DrawStopwatch(context, brush, center + new Vector2(0f, 1f), valueOrDefault.Color);
    }
    // With a weak or missing fill (Badge below 0.5) the icon itself is purple; on a solid fill it
    // is white.
    DrawStopwatch(context, brush, center, (style.Badge < 0.5f) ? style.Purple : WidgetPainter.WhiteWithAlpha(1f));
  }

  private static void DrawStopwatch(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, Vector2 center, Vortice.Mathematics.Color4 color)
  {
    brush.Color = color;
    context.DrawEllipse(new Ellipse(center, 4.5f, 4.5f), brush, 1.5f);
    // The crown is a 3×1.5 bar that starts 2.75 above the ring's top, which lies at center.Y −
    // 4.5.
    context.FillRectangle(new Rect(center.X - 1.5f, center.Y - 4.5f - 2.75f, 3f, 1.5f), brush);
    Vector2 hand = center + new Vector2(1.5f, -2.6f);
    context.DrawLine(center, hand, brush, 1.5f);
  }

  private static void DrawSector(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, in StandingsRow row, int sector, RaceOverlay.Race.SectorMode mode, DisplayFormat formats, float right, float top, OverlayPainter.OverlayStyle2 style)
  {
    // Index 0 picks sector 1 and index 1 picks sector 2; any other index falls to sector 3.
    int gain = sector switch { 1 => row.Gain2, 0 => row.Gain1, _ => row.Gain3 };
    // In gained/lost mode a known gain is shown as a delta and the sector time is skipped. When
    // the gain is int.MinValue, the time is shown instead.
    if (mode == RaceOverlay.Race.SectorMode.GainedLost && gain != int.MinValue)
    {
      DrawDelta(context, brush, gain, formats, right, top, style);
      return;
    }
    int ms = sector switch { 1 => row.Sector2, 0 => row.Sector1, _ => row.Sector3 };
    // A time of 0 or less leaves the cell blank.
    if (ms <= 0)
    {
      return;
    }
    // Bit n of the class-best and personal-best masks marks sector n, so sectors 0, 1 and 2 test
    // 1, 2 and 4.
    int bit = 1 << sector;
    Vortice.Mathematics.Color4 color = ((row.SectorStandIn || (mode == RaceOverlay.Race.SectorMode.GainedLost && row.SectorDimmed)) ? style.Faint : ((mode != RaceOverlay.Race.SectorMode.GainedLost) ? (((row.SectorClassBest & bit) != 0) ? style.Purple : (((row.SectorPersonalBest & bit) != 0) ? style.GainColor : style.Text)) : style.Text));
    OverlayPainter.DrawLabel(context, brush, FormatLapTime(ms, formats.GapDigits), right, top, FontWeight.Normal, color, style, true);
  }

  private static void DrawDelta(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, int delta, DisplayFormat formats, float right, float top, OverlayPainter.OverlayStyle2 style)
  {
    // int.MinValue means no value and draws nothing. A positive delta uses the Down colour, a
    // negative one the gain colour, and 0 is faint.
    if (delta != int.MinValue)
    {
      OverlayPainter.DrawLabel(context, brush, RaceTextFormatter.FormatGap(delta, formats), right, top, FontWeight.Normal, (delta > 0) ? style.Down : ((delta < 0) ? style.GainColor : style.Faint), style, true);
    }
  }

  private static void DrawSessionFlag(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, RaceOverlay.Race.CarFlag flag, float x, float top, float scale, OverlayPainter.OverlayStyle2 style)
  {
    if (flag == RaceOverlay.Race.CarFlag.None)
    {
      return;
    }
    // Both corners are snapped to device pixels so the aliased 16×12 flag has sharp edges.
    x = MathF.Round(x * scale) / scale;
    float y = MathF.Round((top + 8f) * scale) / scale;
    if (style.Shadow.HasValue)
    {
      OverlayTint shadow = style.Shadow.Value;
      brush.Color = shadow.Color;
      context.FillRectangle(new Rect(x, y + 1f, 16f, 12f), brush);
    }
    // Depends on enum order: any flag whose value lies between Blue and DqF inclusive has a dark
    // field and gets a light outline.
    bool darkField = flag is >= RaceOverlay.Race.CarFlag.Blue and <= RaceOverlay.Race.CarFlag.DqF;
    brush.Color = ((flag == RaceOverlay.Race.CarFlag.Yellow) ? FlagYellow : ((flag is RaceOverlay.Race.CarFlag.Checkered or RaceOverlay.Race.CarFlag.Debris) ? WidgetPainter.WhiteWithAlpha(1f) : FlagDark));
    context.FillRectangle(new Rect(x, y, 16f, 12f), brush);
    switch (flag)
    {
      case RaceOverlay.Race.CarFlag.Checkered:
        {
          brush.Color = FlagDark;
          context.PushAxisAlignedClip(new Rect(x, y, 16f, 12f), AntialiasMode.Aliased);
          // (12, 16) has length 20, so the vector is a 6-unit step at right angles to the
          // diagonal, which runs (24, −18) from corner to corner. A 12-wide stroke shifted 6 units
          // then has one edge on the diagonal and darkens half of the clipped flag.
          Vector2 vector = new Vector2(12f, 16f) * (6f / MathF.Sqrt(400f));
          context.DrawLine(new Vector2(x - 4f, y + 12f + 3f) + vector, new Vector2(x + 16f + 4f, y - 3f) + vector, brush, 12f);
          context.PopAxisAlignedClip();
          break;
        }
      case RaceOverlay.Race.CarFlag.Debris:
        {
          brush.Color = FlagDark;
          // A 4×3 grid of 4-unit cells that fills the cells where i + j is odd, 6 of the 12, in a
          // chequerboard.
          for (int i = 0; i < 4; i++)
          {
            for (int j = 0; j < 3; j++)
            {
              if ((i + j) % 2 == 1)
              {
                context.FillRectangle(new Rect(x + i * 4f, y + j * 4f, 4f, 4f), brush);
              }
            }
          }
          break;
        }
      case RaceOverlay.Race.CarFlag.Blue:
        brush.Color = FlagOrange;
        context.FillEllipse(new Ellipse(new Vector2(x + 8f, y + 6f), 3.5f, 3.5f), brush);
        break;
      case RaceOverlay.Race.CarFlag.DqF:
        brush.Color = WidgetPainter.WhiteWithAlpha(1f);
        context.DrawLine(new Vector2(x + 3f, y + 2.5f), new Vector2(x + 16f - 3f, y + 12f - 2.5f), brush, 1.75f);
        context.DrawLine(new Vector2(x + 16f - 3f, y + 2.5f), new Vector2(x + 3f, y + 12f - 2.5f), brush, 1.75f);
        break;
    }
    // The outline is inset by half a unit so the 1-unit stroke stays inside the 16×12 field.
    Vortice.Mathematics.Color4 color = (darkField ? WidgetPainter.WhiteWithAlpha(0.6f) : new Vortice.Mathematics.Color4(0f, 0f, 0f, 0.6f));
    brush.Color = color;
    context.DrawRectangle(new Rect(x + 0.5f, y + 0.5f, 15f, 11f), brush, 1f);
  }

  internal static string FormatLapTime(int milliseconds, int digits = 2)
  {
    // Everything below treats this value as hundredths of a second.
    int hundredths = FuelMath.RoundToHundredths(milliseconds, digits);
    CultureInfo invariantCulture = CultureInfo.InvariantCulture;
    // With fewer than 2 digits only the tenths digit is kept; otherwise both hundredths digits are
    // formatted with a label format.
    string fraction = ((digits < 2) ? (hundredths / 10 % 10).ToString(invariantCulture) : (hundredths % 100).ToString(Labels.nY(), invariantCulture));
    // From 6000 hundredths, one minute, a minutes part is added: 8345 gives minutes 1, seconds 83
    // mod 60 = 23, and fraction 45. Below that, 5230 gives 52 and 30.
    if (hundredths >= 6000)
    {
      return string.Create(invariantCulture, $"{hundredths / 6000}{Labels.Fg()}{(hundredths / 100 % 60).ToString(Labels.nY(), invariantCulture)}{Labels.Lr()}{fraction}");
    }
    return string.Create(invariantCulture, $"{hundredths / 100}{Labels.Lr()}{fraction}");
  }
}
