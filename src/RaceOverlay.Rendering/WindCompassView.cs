using PedalOverlay;
using TwitchAuth;

namespace RaceOverlay.Rendering;

/// <summary>
/// What the wind compass draws: the reading, the compact dial, the description and heading lines, north up or the
/// car up, and the wind's bearing to the car and to north in tenths of a degree (int.MinValue: take the reading's).
/// </summary>
internal readonly record struct WindCompassView(WindReading View, bool Compact = false, bool Description = true, bool Heading = true,
    bool NorthUp = false, int CarHeadingTenths = int.MinValue, int North10 = int.MinValue, DisplayFormat Formats = default);
