/*
 * Reads the session weather from a telemetry frame into a WeatherSnapshot. Variable handles are
 * looked up again only when the source's layout version changes. The usage label is rebuilt only
 * when the session version or session number changes. Each call reads current values, and any
 * missing variable becomes Unset. Every call also passes the rain value to the rain-trend tracker,
 * advancing its state.
 */
using System;
using LapTiming;
using RaceOverlay.Race;
using RaceOverlay.Telemetry;
using TwitchAuth;
using static Localization.Labels;

namespace RaceOverlay.Rendering;

/// <summary>Reads the session weather from telemetry into a <see cref="WeatherSnapshot"/>.</summary>
internal sealed class WeatherReader {
    private readonly RainTrendTracker rainTrend;
    /// <summary>
    /// These sentinels never match real versions or session numbers, so the first Read resolves
    /// variables and builds the usage label.
    /// </summary>
    private int layoutVersion = -1, sessionVersion = -1, sessionNum = int.MinValue;
    private VarInfo? sessionNumVar, skyVar, rainVar, airTempVar, trackTempVar, humidityVar, wetnessVar, declaredWetVar;
    private string usage = WeatherText.MissingText;
    public WeatherReader(TimeProvider? clock = null) => rainTrend = new RainTrendTracker(clock);

    /// <summary>Converts a canonical Celsius measurement to tenths of the display unit, rounding to whole units first when <paramref name="roundToTens"/> is set. Invalid telemetry yields <see cref="WeatherSnapshot.Unset"/>.</summary>
    public static int ConvertToTenths(double value, UnitSystem units, bool roundToTens) {
        // NaN or infinite telemetry becomes Unset instead of a converted number.
        if (!double.IsFinite(value)) return WeatherSnapshot.Unset;
        double z = Units.Temperature(value, units);
        // For 23.46 degrees, roundToTens gives 23 * 10 = 230; otherwise 234.6 rounds to 235.
        return roundToTens ? (int)Math.Round(z, MidpointRounding.AwayFromZero) * 10 : (int)Math.Round(z * 10, MidpointRounding.AwayFromZero);
    }

    public WeatherSnapshot Read(ITelemetrySource source, UnitSystem units = UnitSystem.Metric, bool roundToTens = false) {
        TelemetryFrame frame = source.Frame;
        if (source.LayoutVersion != layoutVersion) {
            layoutVersion = source.LayoutVersion;
            VarTable vars = frame.Vars;
            sessionNumVar = vars.Find(S()); skyVar = vars.Find(ET()); rainVar = vars.Find(Et());
            airTempVar = vars.Find(EU()); trackTempVar = vars.Find(Eu());
            humidityVar = vars.Find(EV()); wetnessVar = vars.Find(Ev());
            declaredWetVar = vars.Find(Es());
        }
        // A missing session variable counts as session -1, so usage is still computed once.
        int session = sessionNumVar is null ? -1 : frame.GetInt(sessionNumVar);
        if (source.SessionVersion != sessionVersion || session != sessionNum) {
            sessionVersion = source.SessionVersion;
            sessionNum = session;
            usage = WeatherText.NormalizeLabel(WeatherModel.Usage(source.Session, session));
        }
        return new WeatherSnapshot(Capped(frame, skyVar, WeatherText.SkyCount),
            Percent(frame, rainVar), Temperature(airTempVar), Temperature(trackTempVar),
            Percent(frame, humidityVar), Capped(frame, wetnessVar, WeatherText.WetnessCount), declaredWetVar is not null && frame.GetBool(declaredWetVar),
            usage, rainTrend.Update(rainVar is null ? double.NaN : frame.GetDouble(rainVar)));

        // This local function captures frame, units and roundToTens, so both temperatures are
        // converted the same way.
        int Temperature(VarInfo? v) => v is null ? WeatherSnapshot.Unset : ConvertToTenths(frame.GetDouble(v), units, roundToTens);
    }

    private static int Capped(TelemetryFrame frame, VarInfo? v, int count) {
        if (v is null) return WeatherSnapshot.Unset;
        int value = frame.GetInt(v);
        // Any value outside 0 to count-1 becomes count; with a count of 4, both 7 and -1 give 4.
        return value >= 0 && value < count ? value : count;
    }
    /// <summary>
    /// The fraction is scaled to percent and clamped, so 0.374 gives 37 and 1.2 gives 100; NaN
    /// passes the clamp unchanged and becomes Unset.
    /// </summary>
    private static int Percent(TelemetryFrame frame, VarInfo? v) => v is null ? WeatherSnapshot.Unset : RoundOrUnset(Math.Clamp(frame.GetDouble(v) * 100, 0, 100));
    private static int RoundOrUnset(double value) => double.IsFinite(value) ? (int)Math.Round(value, MidpointRounding.AwayFromZero) : WeatherSnapshot.Unset;
}
