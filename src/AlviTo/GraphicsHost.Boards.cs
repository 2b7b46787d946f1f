namespace PedalOverlay;

// The board renderers' caches on the host, moved out of p.cs to wait for them (issue 7): the track map's layer cache
// (assigned a TrackMapCache by TrackOverlayRenderer) and the session cache.
internal sealed partial class GraphicsHost
{
    internal RenderPasses? regionCache;

    internal SessionState? sessionState;

    partial void ReleaseBoards()
    {
        regionCache?.Dispose();
        regionCache = null;
        sessionState?.Dispose();
        sessionState = null;
    }
}
