using RaceOverlay.App;
using RaceOverlay.Race;
using RaceOverlay.Telemetry;

namespace TwitchAuth;

/// <summary>The flag the panel shows and whether its dots are lit at this moment.</summary>
internal readonly record struct FlagSample(BoardFlag Flag, bool Lit);

/// <summary>
/// Reads the session flags into the flag panel's sample: the gravest flag flown, the green only for the first
/// GreenSeconds after it comes out (iRacing keeps its bit set all through green-flag running), and with Blink on the
/// dots lit for the first half of each second.
/// </summary>
internal sealed class FlagReader
{
    private int layoutVersion = -1;
    private VarInfo? flagsVar, timeVar;
    private double greenSince = double.NaN;

    public FlagSample Read(ITelemetrySource source, FlagPanelOptions options)
    {
        var frame = source.Frame;
        // Variables are looked up again only when the layout changes. A missing one reads as 0, so
        // no flag shows and the time stays at 0.
        if (source.LayoutVersion != layoutVersion)
        {
            layoutVersion = source.LayoutVersion;
            flagsVar = frame.Vars.Find(Localization.Labels.SessionFlags());
            timeVar = frame.Vars.Find(Localization.Labels.SessionTime());
        }
        double now = timeVar == null ? 0 : frame.GetDouble(timeVar);
        BoardFlag flag = FlagOf(flagsVar == null ? 0 : frame.GetInt(flagsVar));
        if (flag != BoardFlag.Green)
            greenSince = double.NaN;
        else
        {
            // A new session starts its clock again.
            if (double.IsNaN(greenSince) || now < greenSince)
                greenSince = now;
            // After GreenSeconds the panel goes blank but greenSince is kept, so green shows again
            // only after another flag clears it or the clock runs back.
            if (now - greenSince >= options.GreenSeconds)
                flag = BoardFlag.None;
        }
        // Without Blink the dots are always lit. With it, the dots are lit at 12.3 s and dark at
        // 12.7 s.
        return new FlagSample(flag, !options.Blink || now - Math.Floor(now) < 0.5);
    }

    /// <summary>The flag of the SessionFlags bits (irsdk_Flags), the gravest first.</summary>
    internal static BoardFlag FlagOf(int bits) =>
        (bits & 0x20000) != 0 ? BoardFlag.Disqualified
        : (bits & 0x10000) != 0 ? BoardFlag.Black
        : (bits & 0x100000) != 0 ? BoardFlag.Meatball
        : (bits & 0x80000) != 0 ? BoardFlag.Slowdown
        : (bits & 0x10) != 0 ? BoardFlag.Red
        : (bits & 0x1) != 0 ? BoardFlag.Chequered
        : (bits & (0x4000 | 0x8000)) != 0 ? BoardFlag.Caution
        : (bits & (0x8 | 0x100)) != 0 ? BoardFlag.Yellow
        : (bits & 0x40) != 0 ? BoardFlag.Debris
        : (bits & 0x2) != 0 ? BoardFlag.White
        : (bits & 0x20) != 0 ? BoardFlag.Blue
        : (bits & (0x4 | 0x400)) != 0 ? BoardFlag.Green
        : BoardFlag.None;
}
