namespace RaceOverlay.Telemetry;

/// <summary>The per-car reads of the car left/right spotter, bound again whenever the var layout changes.</summary>
internal sealed class TelemetryDecoder
{
    /// <summary>
    /// Starts at -1 so the first Rebind binds, unless the source itself reports -1.
    /// </summary>
    private int layoutVersion = -1;
    private VarInfo? lapDistPctVar, onPitRoadVar, playerCarIdxVar;

    /// <summary>The number of car slots of the CarIdx arrays.</summary>
    public int CarSlots { get; private set; }

    /// <summary>Binds the vars when the layout changed; true then.</summary>
    public bool Rebind(ITelemetrySource source)
    {
        if (source.LayoutVersion == layoutVersion)
            return false;
        layoutVersion = source.LayoutVersion;
        var vars = source.Frame.Vars;
        lapDistPctVar = vars.Find(Localization.Labels.Q());
        onPitRoadVar = vars.Find(Localization.Labels.lY());
        playerCarIdxVar = vars.Find(Localization.Labels.lX());
        // The slot count follows the lap-distance var; it is 0 when that var is missing.
        CarSlots = lapDistPctVar?.Count ?? 0;
        return true;
    }

    /// <summary>The driver's car: the sim's player car index, else the session's.</summary>
    public int PlayerCar(TelemetryFrame frame, int driverCarIdx) => playerCarIdxVar is null ? driverCarIdx : frame.GetInt(playerCarIdxVar, 0);

    /// <summary>A car's lap fraction; below 0 when it is not on track.</summary>
    public double LapDistPct(TelemetryFrame frame, int car) => lapDistPctVar is null || car >= lapDistPctVar.Count ? -1 : frame.GetFloat(lapDistPctVar, car);

    /// <summary>Whether a car is on pit road.</summary>
    public bool OnPitRoad(TelemetryFrame frame, int car) => onPitRoadVar is not null && car < onPitRoadVar.Count && frame.GetBool(onPitRoadVar, car);
}
