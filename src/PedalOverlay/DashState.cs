/*
 * Turns an input frame, an rpm and shift-light thresholds into an immutable dash snapshot. Fields
 * the options hide are zeroed, and CreateSample builds a preview from an example frame.
 */
using App.Fuel.Projection;
using LapTiming;
using RaceOverlay.App;
using RaceOverlay.Race;

namespace PedalOverlay;

internal readonly record struct DashState(int Speed, int Gear, int Rpm, int Lit, int Segments = 15, bool ShowSpeed = true, bool ShowRpm = true, bool WhiteBar = false, UnitSystem Units = UnitSystem.Metric, ShiftLights Lights = default)
{
    public static readonly ShiftLights DefaultLightThresholds = new(5000f, 7200f, 7600f, 7800f, 8000f);

    public static DashState CreateSample(DashOptions options, UnitSystem units)
    {
        // 39.72222 × 3.6 ≈ 143 before unit conversion.
        var frame = InputFrame.ExampleFrame with { Speed = 39.72222f, Gear = 4 };
        return Create(in frame, 6570f, DefaultLightThresholds, options, units);
    }

    public static DashState Create(in InputFrame s, float rpm, ShiftLights lights, DashOptions options, UnitSystem units)
    {
        var segments = options.Segments;
        // While blinking, all segments or none are lit, depending on OverlaySnapshot.IsOnGrid for
        // the frame time; otherwise the thresholds decide how many are lit.
        var lit = lights.IsBlinking(rpm)
            ? OverlaySnapshot.IsOnGrid(s.Time, 4d) ? segments : 0
            : lights.GetLitSegments(rpm, segments);
        return new DashState(
            options.Speed ? ToDisplaySpeed(s.Speed, units) : 0,
            s.Gear,
            options.Rpm ? RoundToTens(rpm) : 0,
            lit,
            segments,
            options.Speed,
            options.Rpm,
            options.WhiteBar,
            options.Speed ? units : default,
            lights);
    }

    private static int ToDisplaySpeed(float speed, UnitSystem units)
    {
        if (float.IsNaN(speed)) return int.MinValue;
        // Takes the absolute value so that reversing reads positive, then multiplies by 3.6 to
        // turn m/s into km/h before the unit conversion.
        return (int)Math.Round(global::TwitchAuth.Units.Speed(Math.Abs(speed) * 3.6, units));
    }

    internal static int RoundToTens(float rpm)
    {
        if (!float.IsFinite(rpm)) return int.MinValue;
        // Negative values clamp to 0. 6574 gives 6570, and 6575 gives 6580, because 657.5 rounds
        // to the even 658.
        return (int)MathF.Round(MathF.Max(0f, rpm) / 10f) * 10;
    }
}
