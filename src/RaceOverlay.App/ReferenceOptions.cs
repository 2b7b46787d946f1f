/*
 * Immutable reference-lap settings that pick which lap to compare against from four string
 * constants. They also set whether audio cues play, plus the beep count, lead time, volume, delay
 * and sound names, and hold a Garage61 stamp string.
 */
using System.Text.Json.Serialization;

namespace RaceOverlay.App;

public sealed record ReferenceOptions
{
    public const string AllTime = "AllTime";
    public const string Session = "Session";
    public const string ClassBest = "ClassBest";
    public const string Garage61 = "Garage61";

    public const int MinBeeps = 1;
    public const int MaxBeeps = 3;

    /// <summary>
    /// These limits are only declared here; the properties below are not clamped by this record.
    /// </summary>
    public const int MaxDelayMs = 300;
    public const int MaxStamp = 32;
    public const double MinLead = 0.5;
    public const double MaxLead = 3;

    public const string Bloop = "Bloop";
    public const string Beep = "Beep";
    public const string High = "High";
    public const string Chime = "Chime";
    public const string Buzz = "Buzz";
    /// <summary>
    /// Holds the five sound names in declared order. BeepSound defaults to the first entry and
    /// BrakeSound to the third.
    /// </summary>
    public static readonly string[] Sounds = [Bloop, Beep, High, Chime, Buzz];

    public string Lap { get; init; } = AllTime;

    public bool Cues { get; init; }

    public int Beeps { get; init; } = 2;

    public double Lead { get; init; } = 1.0;

    public bool BrakeTone { get; init; } = true;

    public double Volume { get; init; } = 0.7;

    public int DelayMs { get; init; } = 50;

    public bool InRaces { get; init; }

    public string Garage61Stamp { get; init; } = "";

    public string BeepSound { get; init; } = Bloop;

    public string BrakeSound { get; init; } = High;
}
