/*
 * Renders the flag panel as an 18 by 9 dot matrix on a dark board, with an optional title and
 * detail caption below it. DrawFlagPanel paints two layers through render caches kept on the
 * graphics host. The first holds the panel, the board, every dot in its unlit colour and the
 * caption. The second holds only the lit dots and is drawn over the first. GetFlagCellColor gives
 * each flag its dot pattern and GetFlagLabels its caption strings.
 */
using System;
using System.Numerics;
using RaceOverlay.Race;
using RaceOverlay.Rendering;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using RectangleF = System.Drawing.RectangleF;

namespace PedalOverlay;

/// <summary>The flag panel: a dot-matrix signal board with an optional caption below it.</summary>
internal static class FlagPanelRenderer
{
    /// <summary>
    /// GetFlagCellColor divides by 17 and 8, the last column and row index, so these counts and
    /// those divisors must change together.
    /// </summary>
    public const int GridColumns = 18;
    public const int GridRows = 9;

    private const float Margin = 8f;
    private const float Inset = 6f;
    private const float Pitch = 9f;
    private const float DotRadius = 3.3f;
    private const float CaptionGap = 6f;
    private const float CaptionHeight = 34f;
    /// <summary>
    /// The sizes fit the grid exactly: 18 dots at a pitch of 9 plus an inset of 6 on each side
    /// gives 174, 9 rows gives 93, and 174 plus a margin of 8 on each side gives the panel width of
    /// 190.
    /// </summary>
    private const float BoardWidth = 174f;
    private const float BoardHeight = 93f;
    private const float PanelWidth = 190f;

    public static Vector2 GetPanelSize(in FlagPanelState state)
    {
        // Height is 8 + 93 + 8 = 109 without the caption and 109 + 6 + 34 = 149 with it.
        return new Vector2(PanelWidth, MathF.Ceiling(2f * Margin + BoardHeight + (state.Caption ? CaptionGap + CaptionHeight : 0f)));
    }

    public static (int, int) GetScaledPanelSize(in FlagPanelState state, float scale)
    {
        Vector2 size = GetPanelSize(in state);
        // MathF.Round rounds halves to even: at scale 1.5 a panel 149 high gives 223.5, which
        // becomes 224.
        return ((int)MathF.Round(size.X * scale), (int)MathF.Round(size.Y * scale));
    }

    /// <summary>The colour of one dot for a flag, or null where the dot stays dark.</summary>
    internal static Color4? GetFlagCellColor(BoardFlag flag, int column, int row)
    {
        // u and v run from 0 at the first dot to 1 at the last, so the diagonal and triangle
        // patterns below are written on a unit square.
        float u = column / 17f;
        float v = row / 8f;
        switch (flag)
        {
            case BoardFlag.Green:
                return GreenColor;
            case BoardFlag.Yellow:
            case BoardFlag.Caution:
                return YellowColor;
            case BoardFlag.Red:
                return RedColor;
            case BoardFlag.White:
                return WhiteColor;
            case BoardFlag.Debris:
                // Vertical stripes three columns wide: columns 0 to 2 are yellow, 3 to 5 red, and
                // so on.
                return column / 3 % 2 == 0 ? YellowColor : RedColor;
            case BoardFlag.Blue:
                // A yellow band along the diagonal from bottom-left to top-right. Dot (0, 8) gives
                // |0 − 0| = 0 and is yellow, while dot (0, 0) gives 1 and is blue.
                return MathF.Abs(u - (1f - v)) < 0.12f ? YellowColor : BlueColor;
            case BoardFlag.Chequered:
                // Three by three blocks alternate, starting with a white block at the top-left;
                // the dark blocks return null.
                return (column / 3 + row / 3) % 2 != 0 ? null : WhiteColor;
            case BoardFlag.Black:
                return column != 0 && row != 0 && column != 17 && row != 8 ? null : WhiteColor;
            case BoardFlag.Slowdown:
                // Lights the top-left triangle; dots exactly on the diagonal, where u + v equals
                // 1, stay dark.
                return u + v < 1f ? WhiteColor : null;
            case BoardFlag.Meatball:
                // A disc around column 8.5, row 4. On row 4, columns 5 to 12 fall within 12.96
                // (column 12 gives 3.5² = 12.25), while column 13 gives 20.25 and stays dark.
                return (column - 8.5f) * (column - 8.5f) + (row - 4f) * (row - 4f) <= 12.959999f ? OrangeColor : null;
            case BoardFlag.Disqualified:
                // Two diagonal lines forming an X, each within 0.07 of u = v or u + v = 1.
                return MathF.Abs(u - v) < 0.07f || MathF.Abs(u + v - 1f) < 0.07f ? WhiteColor : null;
            default:
                return null;
        }
    }

    internal static (string, string) GetFlagLabels(BoardFlag flag)
    {
        // Any other flag, None included, yields the no-flag text for both lines.
        return flag switch
        {
            BoardFlag.Green => (Localization.Labels.GreenTitle(), Localization.Labels.GreenDetail()),
            BoardFlag.Yellow => (Localization.Labels.YellowTitle(), Localization.Labels.YellowDetail()),
            BoardFlag.Caution => (Localization.Labels.CautionTitle(), Localization.Labels.CautionDetail()),
            BoardFlag.Debris => (Localization.Labels.DebrisTitle(), Localization.Labels.DebrisDetail()),
            BoardFlag.Blue => (Localization.Labels.BlueTitle(), Localization.Labels.BlueDetail()),
            BoardFlag.White => (Localization.Labels.WhiteTitle(), Localization.Labels.WhiteDetail()),
            BoardFlag.Chequered => (Localization.Labels.ChequeredTitle(), Localization.Labels.ChequeredDetail()),
            BoardFlag.Red => (Localization.Labels.RedTitle(), Localization.Labels.RedDetail()),
            BoardFlag.Black => (Localization.Labels.BlackTitle(), Localization.Labels.BlackDetail()),
            BoardFlag.Slowdown => (Localization.Labels.SlowdownTitle(), Localization.Labels.SlowdownDetail()),
            BoardFlag.Meatball => (Localization.Labels.MeatballTitle(), Localization.Labels.MeatballDetail()),
            BoardFlag.Disqualified => (Localization.Labels.DisqualifiedTitle(), Localization.Labels.DisqualifiedDetail()),
            _ => (Localization.Labels.NoFlagText(), Localization.Labels.NoFlagText()),
        };
    }

    /// <summary>Draws the panel from two caches: the dark board with its caption, then the lit dots on top.</summary>
    public static void DrawFlagPanel(ID2D1DeviceContext context, in FlagPanelState state, in WidgetStyle look, float scale, GraphicsHost host)
    {
        (int width, int height) = GetScaledPanelSize(in state, scale);

        // Created on first use and kept on the host. The key pairs the flag with the caption
        // setting, because the caption drawn into this layer depends on both.
        RenderCache<(int, bool)> boardCache = host.pairCache ??= new RenderCache<(int, bool)>();
        if (boardCache.Refresh(context, ((int)state.Flag, state.Caption), in look, scale, width, height, look.GetBoxShadowMargin(scale)))
        {
            OverlayPainter.OverlayStyle2 style = OverlayPainter.CreateStyle(in look);
            ID2D1SolidColorBrush brush = boardCache.Brush;
            // Converts the scaled pixel size back to the unscaled units the layout constants use;
            // at scale 1.5 a bitmap 285 wide gives 190.
            float panelWidth = width / scale;
            float panelHeight = height / scale;

            WidgetPainter.DrawPanel(context, brush, in style, panelWidth, panelHeight, 4f);
            brush.Color = BoardColor;
            context.FillRoundedRectangle(new RoundedRectangle(new RectangleF(Margin, Margin, BoardWidth, BoardHeight), 5f, 5f), brush);
            // A null flag draws every dot in the unlit colour, giving the dark matrix that the lit
            // layer later covers.
            DrawGrid(context, brush, null);
            if (state.Caption)
            {
                DrawCaption(context, brush, state.Flag, Margin + BoardHeight + CaptionGap, in style);
            }
            if (style.Glass)
            {
                WidgetPainter.DrawGlow(context, in style, panelWidth, panelHeight, 4f);
            }
            boardCache.Restore(context);
        }
        boardCache.DrawTo(context);

        // When the board is unlit or shows no flag, only the dark layer appears and the lights
        // cache is left untouched.
        if (!state.Lit || state.Flag == BoardFlag.None)
        {
            return;
        }

        // Keyed by the flag alone, since dot positions and colours do not depend on the caption
        // setting.
        RenderCache<int> lightsCache = host.rankCache ??= new RenderCache<int>();
        if (lightsCache.Refresh(context, (int)state.Flag, in look, scale, width, height, look.GetBoxShadowMargin(scale)))
        {
            DrawGrid(context, lightsCache.Brush, state.Flag);
            lightsCache.Restore(context);
        }
        lightsCache.DrawTo(context);
    }

    private static void DrawGrid(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, BoardFlag? flag)
    {
        for (int row = 0; row < GridRows; row++)
        {
            for (int column = 0; column < GridColumns; column++)
            {
                // In the lit pass a null colour skips the dot, so the unlit dot from the board
                // layer shows through.
                Color4? color = flag is BoardFlag lit ? GetFlagCellColor(lit, column, row) : OffColor;
                if (color is Color4 dot)
                {
                    brush.Color = dot;
                    // Dot centres sit half a pitch into each cell: column 0 is at x = 8 + 6 + 4.5
                    // = 18.5, and column 17 at 171.5.
                    Vector2 center = new Vector2(Margin + Inset + (column + 0.5f) * Pitch, Margin + Inset + (row + 0.5f) * Pitch);
                    context.FillEllipse(new Ellipse(center, DotRadius, DotRadius), brush);
                }
            }
        }
    }

    private static void DrawCaption(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, BoardFlag flag, float top, in OverlayPainter.OverlayStyle2 style)
    {
        brush.Color = BoardColor;
        context.FillRoundedRectangle(new RoundedRectangle(new RectangleF(Margin, top, BoardWidth, CaptionHeight), 4f, 4f), brush);

        (string title, string detail) = GetFlagLabels(flag);
        // Both lines are centred on x = 95 by subtracting half their measured width, measured with
        // the same size, weight, spacing and font they are drawn with.
        float centerX = PanelWidth / 2f;
        if (title.Length > 0)
        {
            WidgetPainter.DrawTextWithShadow(context, brush, title,
                centerX - WidgetPainter.MeasureTextWidth(title, 14f, FontWeight.Bold, 0.04f, Localization.Labels.PanelFont()) / 2f,
                top + 3f, 14f, FontWeight.Bold, 0.04f, WidgetPainter.WhiteWithAlpha(1f), false, null, Localization.Labels.PanelFont(), 1.55f);
        }
        if (detail.Length > 0)
        {
            // With the caption top at 8 + 93 + 6 = 107, the title starts at 110 and the detail at
            // 107 + 21.7 = 128.7, inside the caption box, which is 34 high.
            WidgetPainter.DrawTextWithShadow(context, brush, detail,
                centerX - WidgetPainter.MeasureTextWidth(detail, 9f, FontWeight.SemiBold, 0.08f, Localization.Labels.PanelFont()) / 2f,
                top + 3f + 21.699999f - 3f, 9f, FontWeight.SemiBold, 0.08f, WidgetPainter.WhiteWithAlpha(0.62f), false, null, Localization.Labels.PanelFont(), 1.55f);
        }
    }

    private static readonly Color4 GreenColor = WidgetPainter.FromRgb(0x22C55E, 1f);
    private static readonly Color4 YellowColor = WidgetPainter.FromRgb(0xFFD400, 1f);
    private static readonly Color4 RedColor = WidgetPainter.FromRgb(0xEF2B2B, 1f);
    private static readonly Color4 BlueColor = WidgetPainter.FromRgb(0x2F6BFF, 1f);
    private static readonly Color4 WhiteColor = WidgetPainter.FromRgb(0xF4F4F4, 1f);
    private static readonly Color4 OrangeColor = WidgetPainter.FromRgb(0xFF7A00, 1f);
    private static readonly Color4 OffColor = WidgetPainter.WhiteWithAlpha(0.07f);
    private static readonly Color4 BoardColor = WidgetPainter.FromRgb(0x0B0D10, 1f);

    public static readonly WidgetAnchor DefaultOptions = new WidgetAnchor(false, false, 0, 24, false, true, (int)MathF.Ceiling(272f));
}
