namespace PedalOverlay;

using RaceOverlay.Rendering;

/// <summary>The pedal overlay's per-host resources: the graph's renderer and the cached background</summary>
internal sealed class RenderResources: IDisposable {
	public readonly TraceRenderer Brushes = new TraceRenderer();
	public readonly RenderCache<OverlayLayout2> SettingsCache = new RenderCache<OverlayLayout2>();
	/// <summary>
	/// Releases the renderer and cached background, both created and owned here.
	/// </summary>
	public void Dispose() {
		Brushes.Dispose();
		SettingsCache.Dispose();
	}
}
