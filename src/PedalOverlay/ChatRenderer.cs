using System.Numerics;
using RaceOverlay.App;
using RaceOverlay.Rendering;
using RaceOverlay.Streaming;
using Vortice;
using Vortice.Direct2D1;

namespace PedalOverlay;

/// <summary>
/// The chat widget's content: the hub's lines (oldest first, the array the hub hands out, so an unchanged chat is
/// the same array), the panel's size, the platform badges, and the time before which lines have faded out
/// (whole seconds, <see cref="DateTime.MinValue"/> when they never fade).
/// </summary>
internal readonly record struct ChatView(ChatLine[] Lines, int Width, int Height, bool Badges, DateTime FadedBefore)
{
    /// <summary>
    /// Floored to whole seconds, so this value changes at most once a second: now 7.6 s past the
    /// minute with a 5 s fade gives 2 s past it. A fade of zero or less never fades.
    /// </summary>
    public static ChatView FromOptions(ChatLine[] lines, ChatOptions o, DateTime utcNow) =>
        new(lines, o.Width, o.Height, o.Badges, o.FadeSeconds > 0
            ? new DateTime((utcNow.Ticks - o.FadeSeconds * TimeSpan.TicksPerSecond) / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, utcNow.Kind)
            : DateTime.MinValue);
}

/// <summary>The chat panel: newest line at the bottom, older ones above it until the panel is full.</summary>
internal static class ChatRenderer
{
    private const float Pad = 8f;
    private const float IconSide = 14f;
    private const float IconGap = 6f;
    private const float LineHeight = 21.7f;

    public static readonly WidgetAnchor DefaultPlace = new(false, true, 24, 24, false, false, 0);

    public static Vector2 ComputeSize(in ChatView d) => new(d.Width, d.Height);

    public static (int W, int H) ComputeScaledSize(in ChatView d, float scale) =>
        ((int)MathF.Round(d.Width * scale), (int)MathF.Round(d.Height * scale));

    public static void Draw(ID2D1DeviceContext dc, in ChatView d, in WidgetStyle look, float scale, GraphicsHost host)
    {
        // The layouts of the lines live on the host (they are per device) and go with the lines that left the hub.
        var cache = host.footerLayer ??= new ChatLineCache();
        cache.SetLines(d.Lines);

        var previous = dc.Transform;
        dc.Transform = Matrix3x2.CreateScale(scale) * previous;
        var (pxW, pxH) = ComputeScaledSize(in d, scale);
        // The DIP size is taken from the rounded pixel size, so the panel fills the bitmap
        // exactly.
        float w = pxW / scale, h = pxH / scale;

        var style = OverlayPainter.CreateStyle(in look);
        var brush = cache.GetBaseBrush(dc);
        WidgetPainter.DrawPanel(dc, brush, in style, w, h, 4f);

        float textX = Pad + (d.Badges ? IconSide + IconGap : 0f);
        dc.PushAxisAlignedClip(new RawRectF(0f, Pad, w, h - Pad), AntialiasMode.Aliased);
        float bottom = h - Pad;
        // Newest to oldest, stacking upward; it stops once the top pad is reached, and the clip
        // trims the line that crosses it.
        for (int i = d.Lines.Length - 1; i >= 0 && bottom > Pad; i--)
        {
            var line = d.Lines[i];
            // Faded lines are skipped and take no space.
            if (line.Time < d.FadedBefore) continue;
            var layout = cache.GetLayout(dc, line, w - textX - Pad);
            bottom -= layout.Height;
            if (d.Badges)
                PlatformIcons.DrawIcon(dc, brush, line.Platform, Pad, bottom + (LineHeight - IconSide) / 2f, IconSide, 1f, PlatformIcons.GetTextShadow(in style));
            layout.Draw(dc, brush, new Vector2(textX, bottom), in style);
        }
        dc.PopAxisAlignedClip();

        // The glow is drawn after the clip is popped, so it is not trimmed to the text band.
        if (style.Glass) WidgetPainter.DrawGlow(dc, in style, w, h, 4f);
        dc.Transform = previous;
    }
}
