using System;
using System.Threading;
using App.Fuel.Projection;
using RaceOverlay.App;
using RaceOverlay.Race;
using RaceOverlay.Telemetry;
using TwitchAuth;

namespace LapTiming;

/// <summary>
/// Picks the reference lap the user chose - session best, class best, the imported
/// lap or the all-time best - keeps its brake zones and the audio cues in step, and
/// publishes a <see cref="ReferenceStatus"/> snapshot for the overlays.
/// <see cref="Version"/> is bumped whenever the chosen lap or the zones change.
/// </summary>
internal sealed class ReferenceTracker
{
    /// <summary>The speed the car must exceed before cues may play.</summary>
    public const double MinimumSpeed = 5d;

    private readonly LapTracker ownReference;
    private readonly LapTracker2 othersReference = new();
    private readonly WidgetVisibility visibility;
    private readonly ICuePlayer? player;
    private readonly string sourceId;
    private readonly Action<string>? log;

    private readonly CueScheduler cues = new();
    private ReferenceOptions options = new(); // before anything applies real values
    /// <summary>
    /// Starts true so the first Recalculate builds the zones.
    /// </summary>
    private bool optionsApplied = true;       // true while the zones must be rebuilt
    /// <summary>
    /// Holds the last session version read, not a track number.
    /// </summary>
    private int trackId = -1;
    private string carName = string.Empty;
    private string trackName = string.Empty;
    private double trackMetres = -1; // the session track's length - -1 while unknown

    // the lap imported from the reference file for the current key
    private LapRecord? importedLap;
    private string importedKey = string.Empty;
    private bool importedLoaded;
    private long importedVersion;

    private LapRecord? referenceLap; // the lap the zones are timed on - null when none
    private Pulse[] zones = [];
    /// <summary>
    /// The tracker versions the zones were built from; -1 forces the first build.
    /// </summary>
    private long zonesVersion = -1;
    private long zonesOthers = -1;
    private long zonesImported = -1;

    /// <summary>
    /// The leading true keeps a real key from ever equalling default, so clearing statusKey forces
    /// the next publish.
    /// </summary>
    private (bool, long, long, long, long, int, string, bool) statusKey;
    private ReferenceStatus status = ReferenceStatus.None;

    public ReferenceTracker(string sourceId, WidgetVisibility visibility, ICuePlayer? player, Action<string>? log = null)
    {
        ownReference = new LapTracker(sourceId, log);
        this.visibility = visibility;
        this.player = player;
        this.sourceId = sourceId;
        this.log = log;
        if (player == null)
        {
            return;
        }
        // until the first options arrive, the defaults
        player.Volume = options.Volume;
        player.Sounds(options.BeepSound, options.BrakeSound);
    }

    /// <summary>The car's own laps.</summary>
    public LapTracker Own => ownReference;

    /// <summary>The other entries' laps.</summary>
    public LapTracker2 Others => othersReference;

    /// <summary>The car's cue schedule.</summary>
    internal CueScheduler Cues => cues;

    /// <summary>The chosen reference lap; null when none.</summary>
    public LapRecord? Lap => referenceLap;

    /// <summary>The chosen lap's brake zones; empty while there is no lap.</summary>
    public Pulse[] Zones => zones;

    /// <summary>Bumped whenever the chosen lap or the zones change.</summary>
    public long Version { get; private set; }

    /// <summary>A copy of the current reference data, safe to read from any thread.</summary>
    public ReferenceStatus Status => Volatile.Read(ref status);

    /// <summary>
    /// Applies new reference options. A changed stamp reloads the imported lap; a
    /// changed lap choice or cue setting rebuilds the zones on the next update.
    /// </summary>
    public void ApplyOptions(ReferenceOptions next)
    {
        var old = options;
        options = next;
        if (player != null && next.Volume != old.Volume)
        {
            player.Volume = next.Volume;
        }
        if (player != null)
        {
            if (next.BeepSound != old.BeepSound || next.BrakeSound != old.BrakeSound)
            {
                player.Sounds(next.BeepSound, next.BrakeSound);
            }
        }
        // A new stamp reloads the imported lap even when the key is unchanged.
        if (next.Garage61Stamp != old.Garage61Stamp)
        {
            importedLoaded = false;
        }
        // Volume, sounds and the per-frame play checks need no rebuild.
        if (next.Lap != old.Lap || next.Beeps != old.Beeps || next.Lead != old.Lead
            || next.BrakeTone != old.BrakeTone || next.DelayMs != old.DelayMs)
        {
            optionsApplied = true;
        }
    }

    /// <summary>
    /// Refreshes the reference from the source. Outside a session the cues reset and
    /// the status clears; otherwise the trackers are updated unless that already
    /// happened, then the session, the imported lap, the zones and the status follow.
    /// </summary>
    public void Update(ITelemetrySource telemetry, bool inSession, bool alreadyUpdated)
    {
        if (!inSession)
        {
            cues.Reset();
            Publish(ReferenceStatus.None);
            // Re-entering a session publishes a full status again.
            statusKey = default;
            return;
        }

        if (!alreadyUpdated)
        {
            ownReference.UpdateFromSource(telemetry);
            othersReference.UpdateFromSource(telemetry);
            // After a tracker refresh the next frame only re-primes the cue position.
            cues.Reset();
        }

        OnSessionChanged(telemetry.Session, telemetry.SessionVersion);
        LoadImportedLap();
        Recalculate();
        PublishStatus();
    }

    /// <summary>
    /// A live telemetry frame: feeds both trackers, keeps the zones current and plays
    /// the cue due at this point of the lap.
    /// </summary>
    public void UpdateCues(ITelemetrySource telemetry, in InputFrame frame)
    {
        ownReference.ProcessFrame(telemetry);
        othersReference.Process(telemetry);
        Recalculate();

        // Called even when cues may not play, so the scheduler keeps following the car.
        var chime = cues.GetCue(frame.LapDist, frame.Speed, CanPlayCues(options, visibility) && frame.Speed > MinimumSpeed);
        if (chime != Cue.None)
        {
            player?.Play(chime);
        }
    }

    /// <summary>
    /// Whether the cues may be anything but silent: the option, driving on track, not
    /// in the pit lane, and in a race only when racing is asked for
    /// </summary>
    public static bool CanPlayCues(ReferenceOptions options, WidgetVisibility visibility) =>
        options.Cues
        && visibility.IsOnTrack
        && !visibility.InPitLane
        && (visibility.Session != SessionKind.Race || options.InRaces);

    /// <summary>
    /// Reads the car and track names and the track length once per session version;
    /// a new track length rebuilds the zones.
    /// </summary>
    private void OnSessionChanged(SessionInfo? track, int version)
    {
        if (version == trackId)
        {
            return;
        }
        trackId = version;

        var car = string.Empty;
        var driverCarIdx = track?.DriverCarIdx ?? -1;
        // Car stays empty when no entry matches the player's index.
        foreach (var driver in track?.Drivers ?? Array.Empty<DriverEntry>()) // the user's car, by its entry
        {
            if (driver.CarIdx == driverCarIdx)
            {
                car = driver.CarScreenName;
            }
        }
        var trackLabel = track is null
            ? string.Empty
            : track.TrackConfigName.Length > 0
                ? track.TrackDisplayName + " (" + track.TrackConfigName + ")"
                : track.TrackDisplayName;
        var metres = TrackInfo.ParseLength(track?.TrackLength ?? string.Empty);
        carName = car;
        trackName = trackLabel;
        if (metres != trackMetres)
        {
            trackMetres = metres;
            // The zones lay over the lap, so a new length means new zones.
            optionsApplied = true; // the zones lay over the lap - new length, new zones
        }
    }

    /// <summary>Loads the imported reference lap for the current key, once per key.</summary>
    private void LoadImportedLap()
    {
        var key = ownReference.Key;
        if (importedLoaded && key == importedKey)
        {
            return;
        }
        // Set before loading, so a lap that fails to load is not retried every update.
        importedLoaded = true;
        importedKey = key;
        importedLap = LapFileImporter.LoadReference(sourceId, key, log);
        importedVersion++;
    }

    /// <summary>The faster of the own session best and the class best.</summary>
    private LapRecord? ClassReferenceLap()
    {
        var sessionBest = ownReference.SessionBest;
        var classBest = othersReference.ClassBest;
        // On a tie the own session best wins; class best wins when the own time is not a number.
        if (sessionBest == null || classBest != null && !(sessionBest.LapTime <= classBest.LapTime))
        {
            return classBest;
        }
        return sessionBest;
    }

    /// <summary>
    /// Rebuilds the zones and the cue schedule when the chosen lap changes or a rebuild
    /// is pending - not once per frame.
    /// </summary>
    private void Recalculate()
    {
        if (!optionsApplied && ownReference.Version == zonesVersion
            && othersReference.Version == zonesOthers && importedVersion == zonesImported)
        {
            return;
        }
        zonesVersion = ownReference.Version;
        zonesOthers = othersReference.Version;
        zonesImported = importedVersion;
        LapRecord? current;
        var key = options.Lap;
        if (key == ReferenceOptions.Session)
        {
            current = ownReference.SessionBest;
        }
        else if (key == ReferenceOptions.ClassBest)
        {
            current = ClassReferenceLap();
        }
        else if (key == ReferenceOptions.Garage61)
        {
            current = importedLap;
        }
        else
        {
            current = ownReference.AllTimeBest;
        }
        // A tracker version bump that leaves the same lap chosen needs no rebuild.
        if (!optionsApplied && current == referenceLap)
        {
            return;
        }
        optionsApplied = false;
        referenceLap = current;
        zones = current == null
            ? []
            : PulseDetector.Detect(current, trackMetres);
        cues.Rebuild(current, zones, options, trackMetres);
        Version++;
    }

    /// <summary>Re-publishes the status whenever one of its inputs moved.</summary>
    private void PublishStatus()
    {
        var race = visibility.Session == SessionKind.Race;
        var mark = (true, ownReference.Version, othersReference.Version, importedVersion, Version, trackId, options.Lap, race);
        if (mark == statusKey)
        {
            return;
        }
        statusKey = mark;
        var classLap = ClassReferenceLap();
        Publish(new ReferenceStatus(ownReference.Key.Length > 0, ownReference.Key, carName, trackName,
            trackMetres, Seconds(ownReference.AllTimeBest), Seconds(ownReference.SessionBest), Seconds(classLap),
            Seconds(importedLap),
            classLap != null && classLap != ownReference.SessionBest ? classLap.Label : string.Empty,
            importedLap?.Label ?? string.Empty, options.Lap, zones.Length, race));
    }

    private void Publish(ReferenceStatus value)
    {
        if (value != status)
        {
            // Readers on other threads take the snapshot through Status's Volatile.Read.
            Volatile.Write(ref status, value);
        }
    }

    /// <summary>A lap time in seconds, <see langword="NaN"/> without one.</summary>
    internal static float Seconds(LapRecord? lap) =>
        lap?.LapTime ?? float.NaN;
}
