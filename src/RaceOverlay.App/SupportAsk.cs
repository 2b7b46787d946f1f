using System.Windows.Media.Effects;

using M = System.Windows.Media;

namespace RaceOverlay.App {
internal static class SupportAsk {

// How long the ask stays away after it was last shown.
internal static readonly TimeSpan Again = TimeSpan.FromDays(30);

// Opens needed before the ask shows at all.
internal const int AfterOpens = 3;

/// <summary>
/// Never due without a link or with iRacing; no LastAsked means only the open count matters.
/// </summary>
internal static bool Due(SupportPrompt p, DateTime now, bool iRacing, string url)
    => url != "" && !iRacing && !p.Never && p.Opens >= AfterOpens
       && (p.LastAsked is not { } t || now - t >= Again);
}
}
