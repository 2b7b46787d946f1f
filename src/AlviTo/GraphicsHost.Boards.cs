// The track map's layer cache is the pass cache p.cs names; nothing in the program makes a session cache, so its
// slot stays a plain disposable.
using RenderPasses = RaceOverlay.Rendering.TrackMapCache;
using SessionState = System.IDisposable;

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
