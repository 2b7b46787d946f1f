/*
 * Feeds the track map. A session change sets the track length, sector split points and corner
 * table. Each row read can pass a position sample to the shape cache. Map asks the cache for an
 * outline, falls back to a pending offer, and adds the wind classes and the car dots. Cars reuses
 * one list, and it publishes a new array with a new version only when the dots changed.
 */
using LapTiming;
using TwitchAuth;
using RaceOverlay.App;
using RaceOverlay.Race;
using RaceOverlay.Telemetry;

namespace PedalOverlay;

internal sealed partial class WidgetHost
{
    /// <summary>
    /// Set by OpenShapes from the constructor, so it is null until then.
    /// </summary>
    private ShapeCache shapes = null!;
    private RecordingOptions? recordings;
    private readonly WindLevelMap windLevels = new();
    private double trackMetres = -1;
    private (double One, double Two) sectorEnds = (SectorSplits.DefaultFirstSplit, SectorSplits.DefaultSecondSplit);
    private (double P, string S)[]? corners;
    private CarState[] cars = [];
    private readonly List<CarState> carsRead = [];
    private int carsVersion;

    /// <summary>The track outlines: kept in the data folder, rebuilt from the sim's recordings, or learnt.</summary>
    public ShapeCache Shapes => shapes;

    partial void OpenShapes(string? recordingsFolder, RecordingOptions? recordings)
    {
        this.recordings = recordings;
        shapes = new ShapeCache(dataDir, recordingsFolder, recordings, clock);
    }

    partial void CloseShapes() => shapes.Dispose();

    partial void SessionChanged(SessionInfo? session)
    {
        // Holds -1 while there is no session.
        trackMetres = session is null ? -1 : TrackInfo.ParseLength(session.TrackLength);
        sectorEnds = SectorSplits.ComputeSplitPoints(session?.Sectors);
        corners = session is null ? null
            : TrackCornerTable.FindCorners(session.TrackId.ToString(System.Globalization.CultureInfo.InvariantCulture), trackKey)?
                .Select(c => (c.Frac, c.File)).ToArray();
        if (session is not null)
            shapes.SetSession(trackKey, session);
    }

    // Each row of the car's lap goes to the recording side while the track has no outline yet.
    partial void RowRead()
    {
        // Samples are sent only when recordings are configured, the track is known, the map is on
        // and the yaw variable is bound.
        if (recordings is null || trackKey.Length == 0 || !settings.Widgets.TrackMap.Enabled)
            return;
        if (yawNorthVar is null)
            return;
        // The last flag is true only on surface 3 and off pit road.
        shapes.AddSample(trackKey, new TrackSample(frame.Time, frame.LapDist, frame.Speed, source.Frame.GetFloat(yawNorthVar),
            playerSurface == 3 && !onPitRoad));
    }

    // The track map's frame: the outline (the cache's, the lap learnt, or OpenStreetMap's), its wind and the cars.
    private RaceSnapshot2 Map()
    {
        if (recordings is not null)
            recordings.Downloads = settings.TrackMap.OsmDownloads;
        var shape = shapes.Get(trackKey, trackMetres, out var state);
        var source = MapSource.Recorded;
        // -1 while the cache still waits. Otherwise it is 0 unless an offer supplies its own
        // progress.
        int learning = state == ShapeState.Pending ? -1 : 0;
        if (shape is null && shapes.Lookup(trackKey) is { } offer)
        {
            learning = offer.Progress;
            // A recorded outline is stored in the cache and used as is. Any other outline is shown
            // as OpenStreetMap's.
            if (offer is { Source: MapSource.Recorded, Shape: { } learnt })
                shapes.Store(shape = learnt);
            else if (offer.Shape is { } outline)
                (shape, source) = (outline, MapSource.OsmOutline);
        }
        var metric = units == UnitSystem.Metric ? windNow : wind.Read(this.source);
        // Wind classes need both an outline and a wind direction. Degrees become radians, and the
        // speed is divided by 3.6 (km/h to m/s).
        var classes = shape is null || metric.FromDeg == WindReading.Missing ? null
            : windLevels.BuildWindClasses(shape, metric.FromDeg * Math.PI / 180, metric.Speed / 3.6);
        return new RaceSnapshot2(shape, learning, classes, classes is null ? null : windLevels.Levels, source, corners,
            sectorEnds.One, sectorEnds.Two, Cars(), carsVersion);
    }

    // The dots: every car on the lap (only the one in focus without OtherCars), a new array only when one moved.
    private CarState[] Cars()
    {
        int focus = tracker.GetFocusCar();
        var roster = tracker.Roster;
        var next = carsRead;
        next.Clear();
        for (int i = 0; i < tracker.Cars; i++)
        {
            // Skips invalid cars, cars missing from the roster, and every car but the focus car
            // when OtherCars is off.
            if (!tracker.IsCarValid(i) || i != focus && !settings.TrackMap.OtherCars || roster.CarAt(i) is not { } car)
                continue;
            // The uint cast also rejects negative class indices, and those cars get colour -1.
            int color = (uint)car.ClassIndex < (uint)roster.Classes.Length ? roster.Classes[car.ClassIndex].Color : -1;
            next.Add(new CarState(car.CarNumber, tracker.classPos[i], color, App.Fuel.Projection.RejoinCalculator.Fraction(tracker.lapPos[i]),
                i == focus, i == tracker.PlayerIdx && playerSurface == 0));
        }
        // Compared against the last published array, so consumers can tell that nothing changed
        // from an unchanged carsVersion.
        if (!next.SequenceEqual(cars))
        {
            cars = [.. next];
            carsVersion++;
        }
        return cars;
    }
}
