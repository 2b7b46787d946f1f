using RaceOverlay.Rendering;
using RaceOverlay.Streaming;
using Vortice.Mathematics;

namespace PedalOverlay;

/// <summary>The chat's colours: the highlight (bits, a sub or raid, a Super Chat) and each author's name.</summary>
internal static class LayoutScale
{
    public static readonly Color4 HighlightColor = OverlayPainter.PaleGray;

    // Names take the colour the chatter picked (YouTube: the owner's or a member's), else the platform's; lifted
    // toward white until readable on the dark panel, as a dark pick would vanish there.
    public static Color4 GetAuthorColor(uint? color, Platform platform)
    {
        // Only the low 24 bits are used as RGB; any higher byte is ignored.
        var picked = color is uint rgb ? WidgetPainter.FromRgb((int)(rgb & 0xFFFFFF))
            : platform == Platform.YouTube ? PlatformIcons.YouTubeColor : PlatformIcons.TwitchColor;
        var lifted = picked;
        // Each try mixes the original pick, not the previous result, a further tenth toward white.
        // The loop stops at the first readable mix or once the step passes 1.
        for (float toWhite = 0.1f; OverlayPainter.RelativeLuminance(lifted) < MinLuminance && toWhite <= 1f; toWhite += 0.1f)
            lifted = new Color4(picked.R + (1f - picked.R) * toWhite, picked.G + (1f - picked.G) * toWhite, picked.B + (1f - picked.B) * toWhite, 1f);
        return lifted;
    }

    private const double MinLuminance = 0.3;
}
