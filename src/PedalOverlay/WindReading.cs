/*
 * Builds wind readings from telemetry: WindTelemetryReader resolves the WindDir, WindVel and
 * YawNorth variables and hands their raw values to FromSensors, which rounds angles to whole
 * degrees, derives an eight-point compass index and classifies the wind against the car's heading.
 * A non-finite input leaves its dependent fields at Missing instead of throwing, and each Read
 * also refreshes tenth-degree angles on the reader.
 */
using RaceOverlay.Race;
using TwitchAuth;

namespace PedalOverlay;

internal readonly record struct WindReading(
    int Speed,
    int ArrowCarDeg,
    int ArrowNorthDeg,
    int FromDeg,
    int Compass,
    WindWord Word)
{
    public const int Missing = int.MinValue;

    public static WindReading WithUnits(UnitSystem units)
    {
        var reading = Sample with { Speed = (int)Math.Round(Units.Speed(Sample.Speed, units), MidpointRounding.AwayFromZero) };
        return reading;
    }

    public static WindReading FromSensors(double direction, double speed, double carYaw, UnitSystem units = UnitSystem.Metric)
    {
        // Scales by 3.6, the metres-per-second to kilometres-per-hour factor, before unit
        // conversion, then rounds half away from zero.
        var carSpeed = double.IsFinite(speed)
            ? (int)Math.Round(Units.Speed(speed * 3.6, units), MidpointRounding.AwayFromZero)
            : Missing;
        if (!double.IsFinite(direction))
        {
            return new WindReading(carSpeed, Missing, Missing, Missing, Missing, WindWord.Unknown);
        }
        var arrowNorthDeg = RoundDegrees(ToDegrees(direction));
        // Each 45° sector is centred on its point, since (deg*2+45)/90 equals (deg+22.5)/45 in
        // integers: 225 gives 5 (SW) and 350 gives 8, wrapped to 0 (N).
        var compass = (arrowNorthDeg * 2 + 45) / 90 % 8;
        var fromDeg = arrowNorthDeg;
        if (!double.IsFinite(carYaw)) 
        {
            return new WindReading(carSpeed, Missing, fromDeg, arrowNorthDeg, compass, WindWord.Unknown);
        }
        var relativeDeg = RoundDegrees(ToDegrees(direction - carYaw));
        // Within 30° of dead ahead is headwind and within 30° of dead astern is tailwind;
        // otherwise 90 counts as from the right and 270 as from the left.
        WindWord word = relativeDeg <= 30 || relativeDeg >= 330 ? WindWord.Headwind
            : relativeDeg >= 150 && relativeDeg <= 210 ? WindWord.Tailwind
            : relativeDeg < 180 ? WindWord.CrossFromRight
            : WindWord.CrossFromLeft;
        return new WindReading(carSpeed, relativeDeg, fromDeg, arrowNorthDeg, compass, word);
    }

    /// <summary>
    /// The modulo catches rounding up to 360, so 359.6 becomes 0.
    /// </summary>
    private static int RoundDegrees(double v) => (int)Math.Round(v, MidpointRounding.AwayFromZero) % 360;

    private static double ToDegrees(double v)
    {
        // C# % keeps the dividend's sign, so -π/2 gives -90, which is shifted to 270.
        var d = v * 180D / Math.PI % 360;
        return d >= 0 ? d : d + 360D;
    }

    public static int ToTenthDegrees(double v)
    {
        return double.IsFinite(v) ? (int)Math.Round(ToDegrees(v) * 10, MidpointRounding.AwayFromZero) % (360 * 10) : Missing;
    }

    public static readonly WindReading Sample = new WindReading(22, 90, 225, 225, 5, WindWord.CrossFromRight);
}

internal sealed class WindTelemetryReader
{
    public int Car10 { get; private set; } = int.MinValue;
    public int North10 { get; private set; } = int.MinValue;

    public WindReading Read(RaceOverlay.Telemetry.ITelemetrySource source, RaceOverlay.Race.UnitSystem units = RaceOverlay.Race.UnitSystem.Metric)
    {
        var frame = source.Frame;
        // Variables are looked up again only when the layout version changes, and the -1 start
        // forces a lookup on the first call.
        if (source.LayoutVersion != layoutVersion)
        {
            layoutVersion = source.LayoutVersion;
            directionVar = frame.Vars.Find("WindDir");
            speedVar = frame.Vars.Find("WindVel");
            yawVar = frame.Vars.Find("YawNorth");
        }
        var rawNorth = directionVar == null ? double.NaN : frame.GetDouble(directionVar, 0);
        var rawCar = yawVar == null ? double.NaN : frame.GetDouble(yawVar, 0);
        North10 = WindReading.ToTenthDegrees(rawNorth);
        Car10 = WindReading.ToTenthDegrees(rawNorth - rawCar);
        return WindReading.FromSensors(rawNorth, speedVar == null ? double.NaN : frame.GetDouble(speedVar, 0), rawCar, units);
    }

    private RaceOverlay.Telemetry.VarInfo? directionVar;
    private RaceOverlay.Telemetry.VarInfo? speedVar;
    private RaceOverlay.Telemetry.VarInfo? yawVar;
    private int layoutVersion = -1;
}
