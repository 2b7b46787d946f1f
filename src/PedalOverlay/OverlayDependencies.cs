/*
 * Bundles, as delegates, the providers for connected monitors, the game window area and the
 * renderer settings text. Production stubs the last two to return null, while Alternate reads both
 * through WindowPlacement.
 */
using System;
using System.Collections.Generic;

namespace PedalOverlay
{
    internal sealed record OverlayDependencies(
        Func<IReadOnlyList<MonitorInfo>> Connected,
        Func<ScreenRect?> IracingWindow,
        Func<string> RendererIni)
    {
        public static readonly OverlayDependencies Production = new OverlayDependencies(
            WindowPlacement.EnumerateWindows,
            () => null,
            () => null);

        public static readonly OverlayDependencies Alternate = new OverlayDependencies(
            WindowPlacement.EnumerateWindows,
            WindowPlacement.FindGameWindowArea,
            WindowPlacement.ReadSettingsText);
    }
}
