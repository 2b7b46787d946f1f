using Vortice.Mathematics;

namespace PedalOverlay;

// Moved out of Telemetry/OverlayWindow.cs (which waits for WidgetHost): every text shadow of the widgets is one of these.
internal readonly record struct OverlayTint(Color4 Color, bool Drop = false);
