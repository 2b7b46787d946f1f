using RaceOverlay.Race;
using Vortice.Mathematics;

namespace RaceOverlay.Rendering;

/// <summary>
/// The traffic card: whether the car is behind or ahead (Self: the card alone), its number, class colour and gap in
/// tenths of a second, the headline and the driver's name.
/// </summary>
internal readonly record struct TrafficCard(TrafficKind Kind, string Number, Color4 Color, int Gap10, string Headline, string Name);
