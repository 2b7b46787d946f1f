using PedalOverlay;
using RaceOverlay.App;
using TwitchAuth;

namespace RaceOverlay.Rendering;

/// <summary>Immutable display content for a standalone weather row. <see cref="WindRow"/> gates the optional wind reading.</summary>
internal readonly record struct OverlayOptions2(WeatherSnapshot View, bool WindRow = false, WindReading Wind = default, DisplayFormat Formats = default,
                            bool Rain = true, bool Sky = true, bool AirTemp = true, bool TrackTemp = true, bool Humidity = true, bool TrackState = true, bool TrackUsage = true) {
    /// <summary>Pairs a weather snapshot with the display options it was requested under; the wind reading is kept only while the wind row is enabled.</summary>
    public static OverlayOptions2 Create(in WeatherSnapshot view, WeatherOptions options, in WindReading wind, DisplayFormat formats) =>
        new(view, options.WindRow, options.WindRow ? wind : default, formats, options.Rain, options.Sky, options.AirTemp, options.TrackTemp, options.Humidity, options.TrackState, options.TrackUsage);
    /// <summary>True while any numeric field remains visible.</summary>
    public bool Values => AirTemp || TrackTemp || Humidity;
}
