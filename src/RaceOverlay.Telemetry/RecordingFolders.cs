using System.Collections.Concurrent;
using System.Text;
using App.Fuel.Projection;
using LapTiming;
using RaceOverlay.Race;

namespace RaceOverlay.Telemetry;

/// <summary>One moment of the car's own lap for drawing the track: where on the lap, how fast and which way it heads.</summary>
internal readonly record struct TrackSample(double Time, double Pct, float Speed, float YawNorth, bool OnTrack);

/// <summary>An outline the recording side offers for a track before the cache has one: learnt from the car's own
/// driving (<see cref="Progress"/> up to 100 while the lap is mapped) or found on OpenStreetMap.</summary>
internal sealed record OsmShapeMatch(TrackShape? Shape, MapSource Source, int Progress);

/// <summary>
/// The recorded sessions a track's outline can be rebuilt from: the sim's own telemetry files (.ibt), which carry the
/// car's speed and heading on every row.
/// </summary>
internal static class RecordingFolders
{
    /// <summary>
    /// Every outline traced here is resampled to this many points, evenly spaced round the lap.
    /// </summary>
    internal const int Points = 512;

    /// <summary>Where the sim writes its telemetry files.</summary>
    public static string DefaultFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "iRacing", "telemetry");

    /// <summary>The telemetry files recorded at a track, newest first.</summary>
    public static IEnumerable<string> FindRecordings(string folder, string key, CancellationToken token)
    {
        if (!Directory.Exists(folder))
            yield break;
        // Subfolders included, newest first. Files are opened one by one as the sequence is read,
        // so a caller that stops at the first match opens no more.
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*.ibt", SearchOption.AllDirectories).OrderByDescending(f => f.LastWriteTimeUtc))
        {
            token.ThrowIfCancellationRequested();
            string? track = null;
            try
            {
                using var source = PlaybackSource.Open(file.FullName);
                track = source.Session is { } session ? TrackInfo.GetTrackKey(session) : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
            }
            // A file without session info gives a null track and is skipped.
            if (track == key)
                yield return file.FullName;
        }
    }

    /// <summary>The track's outline from the first whole lap of a recording, driven on the track; null when it has none.</summary>
    public static TrackShape? TraceShape(string file, bool onTrackOnly, CancellationToken token)
    {
        try
        {
            using var source = PlaybackSource.Open(file);
            LapTracer? lap = null;
            VarInfo? time = null, pct = null, speed = null, yaw = null, surface = null;
            int layout = -1;
            while (source.Update())
            {
                token.ThrowIfCancellationRequested();
                var frame = source.Frame;
                // The vars are looked up again whenever the layout moves, since their positions
                // may change.
                if (source.LayoutVersion != layout)
                {
                    layout = source.LayoutVersion;
                    time = frame.Vars.Find(Localization.Labels.SessionTime());
                    pct = frame.Vars.Find(Localization.Labels.LapDistPct());
                    speed = frame.Vars.Find(Localization.Labels.Speed());
                    yaw = frame.Vars.Find(Localization.Labels.Yaw());
                    surface = frame.Vars.Find(Localization.Labels.PlayerTrackSurface());
                }
                // Without any of these four vars or the session the recording cannot be traced, so
                // tracing stops at once; the surface var is optional.
                if (time is null || pct is null || speed is null || yaw is null || source.Session is not { } session)
                    return null;
                // Built once, from the session of the first row that gets this far.
                lap ??= new LapTracer(TrackInfo.GetTrackKey(session), TrackInfo.ParseLength(session.TrackLength));
                // With no surface var every row counts as on track; otherwise only surface value 3
                // does.
                bool onTrack = !onTrackOnly || surface is null || frame.GetInt(surface) == 3;
                if (lap.Add(new TrackSample(frame.GetDouble(time), frame.GetDouble(pct), frame.GetFloat(speed), frame.GetFloat(yaw), onTrack)) is { } shape)
                    return shape;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
        }
        return null;
    }

    /// <summary>
    /// Follows the car round one lap from the line by its speed and heading, and gives the outline once the lap closes:
    /// what the heading got wrong is spread over the lap, and the points are laid evenly round it.
    /// </summary>
    internal sealed class LapTracer(string key, double metres)
    {
        private readonly List<(double Pct, double X, double Y)> points = [];
        private TrackSample last;
        private bool started, tracing;
        private double x, y;

        /// <summary>How much of the lap is traced, 0 to 99.</summary>
        public int Progress => tracing ? (int)Math.Clamp((points[^1].Pct - points[0].Pct) * 100, 0, 99) : 0;

        public TrackShape? Add(in TrackSample s)
        {
            // The line is crossed when the last row was past 90% and this one is under 10%; the
            // first row never counts.
            bool crossed = started && last.Pct > 0.9 && s.Pct < 0.1;
            double dt = s.Time - last.Time;
            TrackShape? shape = null;
            if (!s.OnTrack || !double.IsFinite(s.Pct) || started && !crossed && (s.Pct < last.Pct || dt <= 0 || dt > 1))
                tracing = false; // off the track, or a jump in time or place: the lap starts again at the line
            else if (tracing)
            {
                // Dead reckoning: yaw 0 moves along +y, π/2 along +x. At 50 m/s for 0.016 s with
                // yaw π/2, x grows by 0.8.
                x += s.Speed * dt * Math.Sin(s.YawNorth);
                y += s.Speed * dt * Math.Cos(s.YawNorth);
                // After the line Pct starts again near 0, so the closing point is stored past 1 to
                // keep the list in rising order.
                points.Add((crossed ? s.Pct + 1 : s.Pct, x, y));
                if (crossed)
                    shape = Close();
            }
            // Every on-track crossing starts a new trace at the origin, even straight after one
            // closes, so the following lap is traced too; off the track at the line, tracing waits
            // for the next crossing.
            if (crossed && s.OnTrack)
            {
                points.Clear();
                points.Add((s.Pct, x = 0, y = 0));
                tracing = true;
            }
            started = true;
            last = s;
            return shape;
        }

        private TrackShape? Close()
        {
            // start.Pct is just past 0 and end.Pct just past 1.
            var (start, end) = (points[0], points[^1]);
            var xs = new float[Points];
            var ys = new float[Points];
            for (int i = 0; i < Points; i++)
            {
                // With 512 points, i = 256 is halfway round.
                double at = (double)i / Points;
                if (at < start.Pct)
                    at += 1; // the line itself, reached at the lap's end
                // Close runs with at least the first point and the closing one, so j + 1 is always
                // in range; positions before the first point take segment 0.
                int j = Math.Clamp(points.FindLastIndex(p => p.Pct <= at), 0, points.Count - 2);
                var (p0, x0, y0) = points[j];
                var (p1, x1, y1) = points[j + 1];
                // Two points with the same Pct give f 0 instead of a division by zero.
                double f = p1 > p0 ? Math.Clamp((at - p0) / (p1 - p0), 0, 1) : 0;
                // What the heading got wrong by the line, taken back in proportion to the way round.
                double share = (at - start.Pct) / (end.Pct - start.Pct);
                // Halfway round with a closing drift of (10, −4), the point moves by (−5, 2).
                xs[i] = (float)(x0 + (x1 - x0) * f - end.X * share);
                ys[i] = (float)(y0 + (y1 - y0) * f - end.Y * share);
            }
            var shape = new TrackShape(key, metres, xs, ys);
            // A trace more than 10% off the session's length is dropped: on a 5000 m track, 5600 m
            // is 12% off and gives null. With no known length, any shape is kept.
            return metres > 0 && Math.Abs(shape.ClosedLength / metres - 1) > 0.1 ? null : shape;
        }
    }
}

/// <summary>
/// What the track map has before the cache holds a track's outline: the outline learnt as the car drives its first
/// clean lap, and, with downloads allowed, the track's roads from OpenStreetMap (only the track's location is sent).
/// </summary>
internal sealed class RecordingOptions(bool downloads, HttpClient? http = null, string? server = null)
{
    /// <summary>
    /// Used only when no client is passed in.
    /// </summary>
    private static readonly HttpClient Shared = new();
    private readonly ConcurrentDictionary<string, SessionInfo> sessions = new();
    private readonly ConcurrentDictionary<string, OsmShapeMatch> offers = new();
    private readonly ConcurrentDictionary<string, bool> known = new(), asked = new();
    /// <summary>
    /// A plain dictionary: the tracers and the dictionary are only ever touched inside lock (laps).
    /// </summary>
    private readonly Dictionary<string, RecordingFolders.LapTracer> laps = [];

    /// <summary>Whether the track's roads may be fetched from OpenStreetMap (the track map's OSM downloads).</summary>
    public bool Downloads { get; set; } = downloads;

    /// <summary>The track's outline is in the cache: nothing more is learnt or offered for it.</summary>
    public void MarkCached(string key)
    {
        known[key] = true;
        offers.TryRemove(key, out _);
        lock (laps)
            laps.Remove(key);
    }

    /// <summary>The session at a track, for its location and length.</summary>
    public void SetSession(string key, SessionInfo session) => sessions[key] = session;

    /// <summary>The track has no outline: its roads are looked up once on OpenStreetMap when downloads are allowed.</summary>
    public void ReportMissing(string key, string shapeDir, CancellationToken token)
    {
        // The outline is gone from the cache, so learning and offers for the track start again.
        known.TryRemove(key, out _);
        // A fetch needs downloads on, a session, finite coordinates, a positive length and no
        // fetch made or under way; asked.TryAdd comes last, so a refused call leaves the key
        // unmarked.
        if (!Downloads || !sessions.TryGetValue(key, out var session) || !double.IsFinite(session.TrackLatitude + session.TrackLongitude)
            || TrackInfo.ParseLength(session.TrackLength) is not (var metres and > 0) || !asked.TryAdd(key, true))
            return;
        _ = Task.Run(async () =>
        {
            try
            {
                // A server passed in wins, then the environment variable, then the default
                // address.
                string url = server ?? Environment.GetEnvironmentVariable("RACEOVERLAY_OVERPASS_URL") ?? OverpassRoutes.OverpassUrl;
                string query = OverpassRoutes.BuildAroundFilter(session.TrackLatitude, session.TrackLongitude, OverpassRoutes.ClampSearchRadius(metres));
                using var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new FormUrlEncodedContent([new("data", query)]),
                };
                request.Headers.UserAgent.ParseAdd(OverpassRoutes.UserAgent);
                using var response = await (http ?? Shared).SendAsync(request, token);
                string json = await response.Content.ReadAsStringAsync(token);
                if (!response.IsSuccessStatusCode || !OverpassRoutes.TryParseWays(json, out var ways)
                    || OverpassRoutes.FindRoutes(ways, session.TrackLatitude, session.TrackLongitude, metres, 1) is not [var route, ..])
                {
                    asked.TryRemove(key, out _); // tried again with the next missing-shape report
                    return;
                }
                // Nothing is offered once the cache has the track, and TryAdd keeps an offer
                // already there, such as a recorded lap.
                if (!known.ContainsKey(key))
                    offers.TryAdd(key, new OsmShapeMatch(TrackShape.Even(key, metres, route.X, route.Y), MapSource.OsmOutline, 0));
            }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
            {
                // Clearing asked lets a later missing-shape report try again.
                asked.TryRemove(key, out _);
            }
        }, token);
    }

    /// <summary>What there is for a track: the lap learnt once it closes, the OpenStreetMap outline, or how far the lap is mapped.</summary>
    public OsmShapeMatch? Lookup(string offeredKey)
    {
        offers.TryGetValue(offeredKey, out var offer);
        int progress;
        lock (laps)
            progress = laps.TryGetValue(offeredKey, out var lap) ? lap.Progress : 0;
        // A recorded lap comes back as stored, with progress 100; otherwise the OpenStreetMap
        // shape, if any, with the lap's current progress, as Recorded when there is no offer.
        return offer is { Source: MapSource.Recorded } ? offer : new OsmShapeMatch(offer?.Shape, offer?.Source ?? MapSource.Recorded, progress);
    }

    /// <summary>A moment of the car's lap at a track without an outline; a closed clean lap becomes its outline.</summary>
    public void AddSample(string key, in TrackSample sample)
    {
        // Nothing is learnt for a cached track, or before SetSession has given its length.
        if (known.ContainsKey(key) || !sessions.TryGetValue(key, out var session))
            return;
        TrackShape? shape;
        lock (laps)
        {
            if (!laps.TryGetValue(key, out var lap))
                laps[key] = lap = new RecordingFolders.LapTracer(key, TrackInfo.ParseLength(session.TrackLength));
            shape = lap.Add(in sample);
        }
        if (shape is not null)
            offers[key] = new OsmShapeMatch(shape, MapSource.Recorded, 100);
    }
}
