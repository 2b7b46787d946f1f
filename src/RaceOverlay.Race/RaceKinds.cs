namespace RaceOverlay.Race;

/// <summary>The kind of a session, from its session type text.</summary>
internal enum SessionKind { Unknown, Practice, Qualify, Race }

/// <summary>What a session length or a remaining amount counts.</summary>
internal enum QuantityKind { None, Seconds, Laps }

/// <summary>A car's pit situation as the pit chips show it.</summary>
internal enum PitKind { None, Live, Stop, Tow, Slow, Black, Out }

/// <summary>What a gap holds: the leader, a time in hundredths or whole laps.</summary>
internal enum GapKind { None, Leader, Time, Laps }

/// <summary>Where a gap is heading over the last seconds.</summary>
internal enum Trend { None, Gaining, Losing }

/// <summary>Whether a car in the relative runs on the same lap, a lap ahead or a lap behind.</summary>
internal enum LapRelation { Same, Ahead, Behind }

/// <summary>Which way the rain has been going over the last minute or more.</summary>
internal enum RainTrend { Steady, Heavier, Lighter }

/// <summary>
/// The units for shown quantities; unlike the enums around it, its values carry no meaning from
/// outside.
/// </summary>
internal enum UnitSystem { Metric, Imperial }

/// <summary>The wind as the driver meets it.</summary>
internal enum WindWord { None, Unknown, Headwind, Tailwind, CrossFromRight, CrossFromLeft }

/// <summary>The wind along a stretch of track.</summary>
internal enum WindClass { None, Head, Tail, CrossFromLeft, CrossFromRight }

/// <summary>What a traffic callout is about.</summary>
internal enum TrafficKind { None, Ahead, Behind, Self }

/// <summary>iRacing's CarLeftRight values (irsdk_CarLeftRight).</summary>
internal enum LeftRight { Off = 0, Clear = 1, CarLeft = 2, CarRight = 3, CarLeftRight = 4, TwoCarsLeft = 5, TwoCarsRight = 6 }

/// <summary>The fuel panel's pit light: red under two laps of fuel, yellow under three, green when one stop covers the rest.</summary>
internal enum PitLight { Off, Red, Yellow, Green }

/// <summary>An audio cue; the players cast it to and from an int.</summary>
internal enum Cue { None = 0, Beep, Brake }

/// <summary>The standings' sector columns, by the setting's words.</summary>
internal enum SectorMode { Off, Times, GainedLost }

/// <summary>The session flag beside a car in the standings; Blue to DqF are drawn on a dark field.</summary>
internal enum CarFlag { None, Yellow, Checkered, Debris, Blue, Black, DqF }

/// <summary>Where a track map's outline comes from; anything but the car's own recording is drawn as derived.</summary>
internal enum MapSource { Recorded, OsmOutline }

/// <summary>The sign the flag panel shows, from the session flags.</summary>
internal enum BoardFlag { None, Green, Yellow, Caution, Red, White, Debris, Blue, Chequered, Black, Slowdown, Meatball, Disqualified }

/// <summary>A track outline in the shape cache: being built, there, or not to be had (the int values are the cache's own).</summary>
internal enum ShapeState { Pending, Ready, Missing }
