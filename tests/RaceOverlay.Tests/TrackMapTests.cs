using System.Globalization;
using App.Fuel.Projection;

namespace RaceOverlay.Tests;

/// <summary>The OpenStreetMap track outline, searched for in a saved Overpass answer.</summary>
public sealed class TrackMapTests
{
    [Fact]
    public void TheRouteSearchFindsTheLoopOfTheTracksLength()
    {
        // A one-way raceway of 300 m by 200 m in two ways (A-M-B-C and C-P-D-A), a pit lane across it from M to P
        // and a spur off B: only the 1000 m loop is the track.
        const double Lat = 45, Lon = 9;
        // A degree of longitude shrinks with cos(latitude), about 0.707 at 45°. East is therefore
        // widened so the box stays 300 m by 200 m.
        double north = 200 / OverpassRoutes.MetersPerDegree, east = 300 / (OverpassRoutes.MetersPerDegree * Math.Cos(Lat * Math.PI / 180));
        (double, double) a = (Lat, Lon), m = (Lat, Lon + east / 2), b = (Lat, Lon + east), c = (Lat + north, Lon + east),
            p = (Lat + north, Lon + east / 2), d = (Lat + north, Lon), spur = (Lat - north / 2, Lon + east);
        // The invariant culture and "R" keep a '.' decimal point and round-trip digits on any
        // machine locale.
        string Way(long id, string tags, params (double Lat, double Lon)[] points) => string.Create(CultureInfo.InvariantCulture,
            $$"""{"type":"way","id":{{id}},"tags":{{{tags}}},"geometry":[{{string.Join(",", points.Select(q => string.Create(CultureInfo.InvariantCulture, $$"""{"lat":{{q.Lat:R}},"lon":{{q.Lon:R}}}""")))}}]}""");
        string json = $$"""{"elements":[{{string.Join(",",
            Way(1, "\"highway\":\"raceway\",\"oneway\":\"yes\"", a, m, b, c),
            Way(2, "\"highway\":\"raceway\",\"oneway\":\"yes\"", c, p, d, a),
            Way(3, "\"highway\":\"raceway\",\"name\":\"Pit Lane\"", m, p),
            Way(4, "\"highway\":\"raceway\"", b, spur))}}]}""";

        Assert.True(OverpassRoutes.TryParseWays(json, out var ways));
        // The target is the loop 2 × (300 + 200) = 1000 m; the pit lane and the spur must not join
        // the route.
        var lap = Assert.Single(OverpassRoutes.FindRoutes(ways, Lat, Lon, 1000));
        Assert.Equal([1L, 2L], lap.Ways.Order());
        Assert.True(lap.ForwardOnly);
        // The loop's length over the projected points, with the modulo closing the last point back
        // to the first; 1 m tolerance.
        double length = lap.X.Select((x, i) => Math.Sqrt(Math.Pow(lap.X[(i + 1) % lap.X.Length] - x, 2) + Math.Pow(lap.Y[(i + 1) % lap.Y.Length] - lap.Y[i], 2))).Sum();
        Assert.Equal(1000, length, 1.0);
        // An Overpass error remark with no elements must fail to parse rather than yield an empty
        // map.
        Assert.False(OverpassRoutes.TryParseWays("""{"remark":"runtime error: Query timed out","elements":[]}""", out _));
    }
}
