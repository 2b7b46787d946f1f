namespace App.Fuel.Projection;

/// <summary>
/// Pitting one, two or three laps later than the fuel lasts, by saving: what to add then, the tank that makes,
/// the use per lap that stretches the fuel in the tank that far, and in long races the stint's laps instead.
/// All in hundredths; <see cref="TwitchAuth.FuelPlan.Unset"/> where unknown.
/// </summary>
internal readonly record struct FuelForecast(int Add100, int Total100, int Needed100, int StintLaps);

/// <summary>How a Garage 61 import went: the message to show, and on success the stamp the settings keep.</summary>
internal sealed record Garage61Result(bool Ok, string Message, string Stamp);

/// <summary>One OpenStreetMap way of an Overpass answer: its id, its tags and its points in degrees.</summary>
internal sealed record Carriageway(long Id, IReadOnlyDictionary<string, string> Tags, double[] Lat, double[] Lon);

/// <summary>
/// A closed route found in the road graph. <see cref="X"/> and <see cref="Y"/> are metres east and north of the
/// search origin (not degrees), <see cref="Ways"/> the OSM ways it runs on, <see cref="Fun"/> how far its length
/// is from the one sought (log ratio, lower is closer).
/// </summary>
internal sealed record DisplayLap(double[] X, double[] Y, long[] Ways, bool ForwardOnly, double Fun);

/// <summary>Where a track's pit lane leaves the lap and how much of the lap it spans, as lap fractions.</summary>
internal readonly record struct PitLane(double ExitPct, double ExitWidthPct);
