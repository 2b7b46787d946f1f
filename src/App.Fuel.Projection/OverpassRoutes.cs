/*
 * Turns Overpass (OpenStreetMap) JSON into candidate closed laps of a given length around an
 * origin point. The pieces form a pipeline: ClampSearchRadius and BuildAroundFilter produce the
 * query, and TryParseWays turns the response into Carriageway objects. FindRoutes keeps the ways
 * that pass IsRoutableWay, builds a junction graph in local metres with BuildRouteGraph, and lists
 * simple cycles with a bounded depth-first search. It then keeps cycles within 3% of the target
 * length, ranks them and converts each to a DisplayLap. Every call keeps its own state; only the
 * constants and static tag filters are shared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Labels = Localization.Labels;

namespace App.Fuel.Projection;

/// <summary>Shared constants / OSM helpers.</summary>
internal static class OverpassRoutes
{
    public const string MapAttribution = "Map data © OpenStreetMap contributors";
    public const string OverpassUrl = "https://overpass-api.de/api/interpreter";
    /// <summary>
    /// FindRoutes uses this as the default for maxResults, the cap on how many ranked laps it
    /// returns.
    /// </summary>
    public const int DefaultResultLimit = 48;
    /// <summary>
    /// The ranking in FindRoutes measures each lap against 1.01 times the route length, not the
    /// exact length.
    /// </summary>
    public const double LengthBucketBase = 1.01;
    /// <summary>
    /// Metres per degree of latitude. For example, 0.001° of latitude is about 111.2 m. At refLat
    /// 60°, cos is 0.5, so 0.001° of longitude is about 55.6 m.
    /// </summary>
    public const double MetersPerDegree = 111195.0802335329;
    /// <summary>
    /// Caps the number of Visit calls in EnumeratePaths, which bounds the search time on dense road
    /// networks.
    /// </summary>
    private const int MaxVisits = 300000;
    /// <summary>
    /// Caps how many cycles EnumeratePaths collects before it stops, whatever their length.
    /// </summary>
    private const int MaxPaths = 3000;

    /// <summary>
    /// Built once from the assembly version in three parts. When the version is missing, the text
    /// from Labels.ew() is used instead.
    /// </summary>
    public static string UserAgent { get; } =
        $"AlviTo/{typeof(OverpassRoutes).Assembly.GetName().Version?.ToString(3) ?? Labels.ew()}" +
        " (stock-car track maps)";

    /// <summary>
    /// Search radius in metres: half the route length, rounded and clamped to
    /// [3000, 12000] m so a bad value can't blow the query up or starve it.
    /// </summary>
    public static double ClampSearchRadius(double routeLength)
    {
        // For example, a 5000 m route gives 2500, which is raised to 3000. A 30000 m route gives
        // 15000, which is cut to 12000.
        return Math.Clamp(Math.Round(routeLength / 2.0), 3000.0, 12000.0);
    }

    public static string BuildAroundFilter(double lat, double lon, double radiusMeters)
    {
        // The invariant culture keeps '.' as the decimal separator in the query. F7 keeps
        // coordinates to 1e-7°, about 1 cm. The query asks for highway ways that are not tagged as
        // areas, and "out geom" puts each node's lat/lon inline, which ParseWay reads from
        // "geometry".
        return string.Create(CultureInfo.InvariantCulture, $"""
                                   [out:json][timeout:56];
                                   (
                                     way["highway"]["area"!~"^(yes|true)$"](around:{radiusMeters:F0},{lat:F7},{lon:F7});
                                   );
                                   out geom;

                                   """);
    }

    /// <summary>Local east/north metres of (lat, lon) relative to (refLat, refLon).
    /// Equirectangular projection — accurate well within a road's width over a
    /// ~10 km radius.</summary>
    public static void ToLocalMeters(double lat, double lon, double refLat, double refLon, out double x, out double y)
    {
        // Longitude degrees shrink by the cosine of the reference latitude. Only the reference
        // latitude is used, so the error grows with north–south distance from it.
        x = (lon - refLon) * MetersPerDegree * Math.Cos(refLat * Math.PI / 180.0);
        y = (lat - refLat) * MetersPerDegree;
    }

    /// <summary>Offset lat/lon by (east, north) metres from a reference point.</summary>
    public static void FromLocalMeters(double x, double y, double refLat, double refLon, out double lat, out double lon)
    {
        // This is the exact inverse of ToLocalMeters for the same reference point, since both use
        // the same cosine of refLat.
        lat = refLat + y / MetersPerDegree;
        lon = refLon + x / (MetersPerDegree * Math.Cos(refLat * Math.PI / 180.0));
    }

    public static bool TryParseWays(string overpassJson, out List<Carriageway> carriageways)
    {
        // The out list is assigned first so callers never see null, even when the method returns
        // false.
        carriageways = [];
        try
        {
            using JsonDocument document = JsonDocument.Parse(overpassJson);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("elements", out JsonElement elements)
                || elements.ValueKind != JsonValueKind.Array)
            {
                // A root that is not an object, or has no "elements" array, is treated as a failed
                // response, not as an empty result.
                return false;
            }

            // Overpass can return valid JSON with a "remark" that reports a runtime error. The
            // elements in such a response may be incomplete, so the whole result is rejected.
            if (root.TryGetProperty("remark", out JsonElement remark)
                && remark.ValueKind is JsonValueKind.String
                && remark.GetString()!.Contains("runtime error", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            foreach (JsonElement element in elements.EnumerateArray())
            {
                // Elements that are not usable ways are skipped one by one, so a response with no
                // usable ways still returns true with an empty list.
                Carriageway? way = ParseWay(element);
                if (way is null)
                {
                    continue;
                }

                carriageways.Add(way);
            }

            return true;
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught here. Other exceptions propagate to the caller.
            return false;
        }
    }

    private static Carriageway? ParseWay(JsonElement element)
    {
        // Nodes and relations in the response are ignored; only elements whose "type" is "way" go
        // on.
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty("type", out JsonElement type)
            || type.ValueKind != JsonValueKind.String
            || type.GetString() != "way")
        {
            return null;
        }

        if (!element.TryGetProperty("geometry", out JsonElement geometry)
            || geometry.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // A missing or non-integer id becomes 0. Such ways still take part, but their ids cannot
        // be told apart in the lap Ref ordering or the way lists.
        long id = element.TryGetProperty("id", out JsonElement idEl)
                  && idEl.ValueKind == JsonValueKind.Number
                  && idEl.TryGetInt64(out long idValue)
            ? idValue
            : 0;

        List<double> lats = [];
        List<double> lons = [];
        foreach (JsonElement node in geometry.EnumerateArray())
        {
            if (node.ValueKind != JsonValueKind.Object
                || !ReadCoordinate(node, "lat", out double lat)
                || !ReadCoordinate(node, "lon", out double lon))
            {
                continue;
            }

            // Points outside the valid latitude/longitude ranges are dropped one by one instead of
            // rejecting the whole way.
            if (Math.Abs(lat) > 90 || Math.Abs(lon) > 180)
            {
                continue;
            }

            lats.Add(lat);
            lons.Add(lon);
        }

        // A polyline needs at least two valid points. Ways that end up with fewer are discarded.
        if (lats.Count < 2)
        {
            return null;
        }

        Dictionary<string, string> tags = [];
        if (element.TryGetProperty("tags", out JsonElement tagsElement)
            && tagsElement.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in tagsElement.EnumerateObject())
            {
                // Only string tag values are kept. If a key appears twice, the last value wins.
                if (property.Value.ValueKind == JsonValueKind.String)
                {
                    tags[property.Name] = property.Value.GetString()!;
                }
            }
        }

        return new Carriageway(id, tags, lats.ToArray(), lons.ToArray());
    }

    private static bool ReadCoordinate(JsonElement node, string name, out double value)
    {
        value = 0;
        // The finite check rejects NaN and infinity, which would otherwise corrupt the projected
        // coordinates and lengths.
        return node.TryGetProperty(name, out JsonElement coordinate)
               && coordinate.ValueKind == JsonValueKind.Number
               && coordinate.TryGetDouble(out value)
               && double.IsFinite(value);
    }

    /// <summary>
    /// Any way that carries one of these keys is rejected, whatever the key's value.
    /// </summary>
    private static readonly string[] ContaminationTags =
    [
        Labels.NA(), Labels.Na(), Labels.NB(), Labels.Nb(),
    ];

    /// <summary>
    /// Case-insensitive. IsRoutableWay checks each semicolon-separated landuse value against this
    /// set after trimming.
    /// </summary>
    private static readonly HashSet<string> ContaminationLanduse = new(
    [
        Labels.NC(), Labels.Nc(), Labels.ND(), Labels.Nd(), Labels.NE(), Labels.Ne(), Labels.NF(), Labels.Nf(),
    ], StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> ContaminationNonTrackManMade = new(["track", "race_car", "construction",
        "grass", "grassland", "forest", "military", "basin"], StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The one-second timeout makes a slow match throw RegexMatchTimeoutException, which propagates
    /// out of IsRoutableWay and FindRoutes.
    /// </summary>
    private static readonly Regex ContaminationName = new(
        Labels.Nj(),
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>
    /// The checks run in order, and the first one that matches rejects the way. A way with no tags
    /// passes every check and counts as routable.
    /// </summary>
    public static bool IsRoutableWay(IReadOnlyDictionary<string, string> tags)
    {
        if (tags.GetValueOrDefault(Labels.mT()) == Labels.mt())
        {
            return false;
        }

        foreach (string contaminationTag in ContaminationTags)
        {
            if (tags.ContainsKey(contaminationTag))
            {
                return false;
            }
        }

        string? highway = tags.GetValueOrDefault(Labels.mU());
        if (highway is "service" or "track")
        {
            return false;
        }

        if (tags.TryGetValue("man_made", out string? manMade) && ContaminationNonTrackManMade.Contains(manMade))
        {
            return false;
        }

        if (tags.TryGetValue("landuse", out string? landuse)
            && landuse.Split(';').Any(value => ContaminationLanduse.Contains(value.Trim())))
        {
            return false;
        }

        // Both the ref and name tags are matched against the same pattern.
        foreach (string key in new[] { "ref", "name" })
        {
            if (tags.TryGetValue(key, out string? value) && ContaminationName.IsMatch(value))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>+1 forward one-way, -1 reverse one-way, 0 two-way.</summary>
    private static int DirectionRole(IReadOnlyDictionary<string, string> tags)
    {
        string? oneway = tags.GetValueOrDefault(Labels.mx());
        // The comparisons are ordinal and case-sensitive. Any other value, or no value, counts as
        // two-way.
        if (oneway == Labels.mt() || oneway == Labels.mY() || oneway == Labels.LV())
        {
            return 1;
        }

        if (oneway == Labels.my() || oneway == Labels.mZ())
        {
            return -1;
        }

        return 0;
    }

    /// <summary>Enumerate simple laps within 3% of the route length, ranked:
    /// direction-consistent first, then closest to the length, then by way ids.</summary>
    public static List<DisplayLap> FindRoutes(IReadOnlyList<Carriageway> ways, double originLat, double originLon,
        double routeLength, int maxResults = DefaultResultLimit)
    {
        List<DisplayLap> result = [];
        // The negated comparison also rejects a NaN route length. Adding the two coordinates lets
        // one finite check catch NaN or infinity in either of them.
        if (!(routeLength > 0) || !double.IsFinite(originLat + originLon))
        {
            return result;
        }

        RouteGraph graph = BuildRouteGraph(ways.Where(way => IsRoutableWay(way.Tags)).ToList(), originLat, originLon);
        // For example, a 5000 m route searches paths up to 5150 m and keeps laps from 4850 to 5150
        // m.
        double band = 0.03;

        // The query is lazy, so IsLapForwardOnly and the Ref string are computed only when the
        // ordering runs.
        var laps = EnumeratePaths(graph, routeLength * (1 + band))
            .Where(lap => Math.Abs(lap.Length / routeLength - 1.0) <= band)
            .Select(lap => (
                Lap: lap,
                ForwardOnly: IsLapForwardOnly(graph, lap),
                Fun: Math.Abs(Math.Log(lap.Length / (LengthBucketBase * routeLength))),
                Ref: string.Join(',', lap.Steps.Select(step => graph.Edges[step.Edge].Way))));

        // Laps with consistent one-way direction come first. Then comes the smallest |ln(length /
        // (1.01 × routeLength))|, so for 5000 m a 5050 m lap ranks best. Last, the comma-joined
        // way ids give an ordinal tie-break, which keeps the order deterministic.
        foreach (var item in laps.OrderBy(t => t.ForwardOnly ? 0 : 1).ThenBy(t => t.Fun)
                     .ThenBy(t => t.Ref, StringComparer.Ordinal).Take(maxResults))
        {
            RoutePath lap = item.Lap;
            bool forwardOnly = item.ForwardOnly;
            double fun = item.Fun;
            result.Add(ToDisplayLap(graph, lap, forwardOnly, fun));
        }

        return result;
    }

    private static RouteGraph BuildRouteGraph(List<Carriageway> good, double refLat, double refLon)
    {
        RouteGraph graph = new();
        // Points are keyed by lat/lon rounded to 1e-7°, so ways that share a position share a
        // graph node. The first way that reaches a position fixes its x/y.
        Dictionary<(long, long), int> nodeIds = new();
        List<int> nodeDegree = [];
        List<(Carriageway Way, int[] Nodes)> keyedWays = [];

        foreach (Carriageway way in good)
        {
            List<int> wayNodes = new(way.Lat.Length);
            for (int i = 0; i < way.Lat.Length; i++)
            {
                (long, long) key = ((long)Math.Round(way.Lat[i] * 1e7), (long)Math.Round(way.Lon[i] * 1e7));
                if (!nodeIds.TryGetValue(key, out int node))
                {
                    node = graph.X.Count;
                    nodeIds[key] = node;
                    ToLocalMeters(way.Lat[i], way.Lon[i], refLat, refLon, out double x, out double y);
                    graph.X.Add(x);
                    graph.Y.Add(y);
                    nodeDegree.Add(0);
                }

                // Consecutive repeats of the same node are collapsed, so zero-length steps never
                // enter a way's node list.
                if (wayNodes.Count == 0 || wayNodes[^1] != node)
                {
                    wayNodes.Add(node);
                    nodeDegree[node]++;
                }
            }

            if (wayNodes.Count >= 2)
            {
                // Each endpoint gets an extra count, so way ends always have degree 2 or more and
                // always end an edge. A point inside one way has degree 1 unless another way also
                // passes through it.
                nodeDegree[wayNodes[0]]++;
                nodeDegree[wayNodes[^1]]++;
                // Ways that collapse to fewer than two distinct nodes produce no edges.
                keyedWays.Add((way, wayNodes.ToArray()));
            }
        }

        foreach ((Carriageway way, int[] nodes) in keyedWays)
        {
            int role = DirectionRole(way.Tags);
            int start = 0;
            for (int i = 1; i < nodes.Length; i++)
            {
                // Ways are split only at junctions and endpoints. For example, with A-B-C-D where
                // only B is shared, the degrees are A=2, B=2, C=1 and D=2, giving edges A-B and
                // B-C-D.
                if (nodeDegree[nodes[i]] < 2)
                {
                    continue;
                }

                double length = 0;
                for (int j = start; j < i; j++)
                {
                    length += Math.Sqrt(Math.Pow(graph.X[nodes[j + 1]] - graph.X[nodes[j]], 2)
                                        + Math.Pow(graph.Y[nodes[j + 1]] - graph.Y[nodes[j]], 2));
                }

                // Segments of 0.1 m or less are not added as edges.
                if (length > 0.1)
                {
                    // Vertices keeps both end nodes. StartNode comes first in the way's drawing
                    // order, so the way's one-way role applies from StartNode to EndNode.
                    graph.Edges.Add(new RouteEdge(nodes[start], nodes[i], nodes[start..(i + 1)], length, way.Id, role));
                }

                start = i;
            }
        }

        // Slots stay null for nodes with no edges. EnumeratePaths skips those as start nodes.
        graph.Adjacency = new List<(int, int)>[graph.X.Count];
        for (int edgeIndex = 0; edgeIndex < graph.Edges.Count; edgeIndex++)
        {
            RouteEdge edge = graph.Edges[edgeIndex];
            (graph.Adjacency[edge.StartNode] ??= []).Add((edgeIndex, edge.EndNode));
            // A self-loop edge is listed once, because its two ends are the same node.
            if (edge.StartNode != edge.EndNode)
            {
                (graph.Adjacency[edge.EndNode] ??= []).Add((edgeIndex, edge.StartNode));
            }
        }

        return graph;
    }

    private static bool IsLapForwardOnly(RouteGraph graph, RoutePath lap)
    {
        // Each one-way edge gives +1 if travelled with its direction and -1 if against. The lap is
        // consistent only if all of them share one sign, so it can be driven in one direction or
        // in reverse. A lap with no one-way edges counts as consistent.
        int mustDirection = 0;
        foreach ((int edgeIndex, bool forward) in lap.Steps)
        {
            RouteEdge edge = graph.Edges[edgeIndex];
            // Self-loops are skipped because their direction of travel cannot be told from their
            // end nodes.
            if (edge.OneWay == 0 || edge.StartNode == edge.EndNode)
            {
                continue;
            }

            int direction = forward ? edge.OneWay : -edge.OneWay;
            if (mustDirection == 0)
            {
                mustDirection = direction;
            }
            else if (mustDirection != direction)
            {
                return false;
            }
        }

        return true;
    }

    private static DisplayLap ToDisplayLap(RouteGraph graph, RoutePath lap, bool forwardOnly, double fun)
    {
        List<double> xs = [];
        List<double> ys = [];
        List<long> ways = [];

        foreach ((int edgeIndex, bool forward) in lap.Steps)
        {
            RouteEdge edge = graph.Edges[edgeIndex];
            if (!ways.Contains(edge.Way))
            {
                ways.Add(edge.Way);
            }

            // Each edge adds every vertex except its last, in travel order. That last vertex is
            // the next edge's first, so no point appears twice. The ring is left open, with its
            // closing point equal to the first point omitted. The coordinates are metres relative
            // to the origin.
            for (int i = 0; i < edge.Vertices.Length - 1; i++)
            {
                int vertex = edge.Vertices[forward ? i : edge.Vertices.Length - 1 - i];
                xs.Add(graph.X[vertex]);
                ys.Add(graph.Y[vertex]);
            }
        }

        return new DisplayLap(xs.ToArray(), ys.ToArray(), ways.ToArray(), forwardOnly, fun);
    }

    /// <summary>DFS from each node over higher-numbered nodes only; a path back to
    /// the start is a simple cycle, kept once per direction pair. Bounded by total
    /// length, visit count and result count.</summary>
    private static List<RoutePath> EnumeratePaths(RouteGraph graph, double limit)
    {
        List<RoutePath> results = [];
        List<(int Edge, bool Forward)> path = [];
        bool[] onPath = new bool[graph.Adjacency.Length];
        int visitCount = 0;

        // Each cycle is found only from its lowest-numbered node, because Visit never moves to a
        // node below start.
        for (int start = 0; start < graph.Adjacency.Length && visitCount <= MaxVisits && results.Count < MaxPaths; start++)
        {
            if (graph.Adjacency[start] != null)
            {
                Visit(start, start, 0);
            }
        }

        return results;

        // A local recursive function that shares path, onPath, visitCount and results with the
        // enclosing method. The start node is never marked on the path; it is reached only as the
        // closing step.
        void Visit(int start, int node, double length)
        {
            visitCount++;
            foreach ((int edgeIndex, int next) in graph.Adjacency[node])
            {
                if (visitCount > MaxVisits || results.Count >= MaxPaths)
                {
                    return;
                }

                // Going straight back along the edge just used would make a two-step "cycle" over
                // one road, so it is skipped.
                if (path.Count > 0 && path[^1].Edge == edgeIndex)
                {
                    continue;
                }

                RouteEdge edge = graph.Edges[edgeIndex];
                double total = length + edge.Length;
                // Edge lengths are positive, so once a branch passes the limit, every extension of
                // it would also pass. Pruning here loses no valid lap.
                if (total > limit)
                {
                    continue;
                }

                bool forward = edge.StartNode == node;
                if (next == start)
                {
                    // Each cycle is found twice, once in each direction. Keeping only the one
                    // whose first edge index is below the closing edge index stores it once. A
                    // self-loop at start, with an empty path, is always kept.
                    if (path.Count == 0 || path[0].Edge < edgeIndex)
                    {
                        results.Add(new RoutePath(total, [.. path, (edgeIndex, forward)]));
                    }
                }
                else if (next >= start && !onPath[next])
                {
                    onPath[next] = true;
                    path.Add((edgeIndex, forward));
                    Visit(start, next, total);
                    // The path and onPath are restored after the recursive call so the sibling
                    // branches see the state as it was before.
                    path.RemoveAt(path.Count - 1);
                    onPath[next] = false;
                }
            }
        }
    }

    /// <summary>
    /// OneWay holds the DirectionRole of the source way: +1, -1 or 0.
    /// </summary>
    private readonly record struct RouteEdge(int StartNode, int EndNode, int[] Vertices, double Length, long Way, int OneWay);

    /// <summary>
    /// X and Y are indexed by node id. Each Adjacency entry lists (edge index, node at the other
    /// end) for edges that touch that node.
    /// </summary>
    private sealed class RouteGraph
    {
        public readonly List<double> X = new();
        public readonly List<double> Y = new();
        public readonly List<RouteEdge> Edges = new();
        public List<(int Edge, int Next)>[] Adjacency = [];
    }

    /// <summary>
    /// Each step's Forward is true when the edge is travelled from StartNode to EndNode.
    /// </summary>
    private readonly record struct RoutePath(double Length, (int Edge, bool Forward)[] Steps);
}
