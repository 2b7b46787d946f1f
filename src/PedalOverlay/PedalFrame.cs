using App.Fuel.Projection;
using RaceOverlay.App;
using RaceOverlay.Race;

namespace PedalOverlay;

/// <summary>
/// One telemetry sample of the pedal widget, with everything that gets drawn already quantised:
/// pedals in whole percentage points, steering in whole degrees and speed in whole units, so that
/// "something changed" is simply "the new snapshot is unequal".
/// </summary>
internal readonly record struct OverlaySnapshot(
	int Throttle,
	int Brake,
	int Clutch,
	int Gear,
	int Steering,
	bool Abs,
	bool ShowClutch,
	bool ShowSteering,
	int BarWidth = 10,
	int BarHeight = 64,
	bool Tc = false,
	int Speed = 0,
	bool ShowGear = true,
	bool ShowSpeed = false,
	UnitSystem Units = UnitSystem.Metric,
	string? Wheel = null,
	PedalColors Colors = default,
	int WheelPictureSize = 125,
	bool Rounded = false)
{
	/// <summary>
	/// How many on/off cycles per second the ABS and TC indicators flash at.
	/// </summary>
	public const double Resolution = 4;

	public static OverlaySnapshot FromOptions(in InputFrame frame, PedalsOptions options, UnitSystem units = UnitSystem.Metric, string? wheel = null, PedalColors colors = default)
	{
		OverlaySnapshot snapshot = FromFrame(in frame, options.Clutch, options.Steering, options.Gear, options.Speed, options.FlashAbs, options.FlashTc, options.Width, options.Height, units, wheel, colors, options.WheelPictureSize);
		// Rounded is only set here; FromFrame always leaves it false.
		return snapshot with { Rounded = options.Style == Localization.Labels.ck() };
	}

	public static OverlaySnapshot FromFrame(in InputFrame frame, bool showClutch, bool showSteering, bool showGear, bool showSpeed, bool flashAbs, bool flashTc, int barWidth, int barHeight, UnitSystem units, string? wheel, PedalColors colors = default, int wheelPictureSize = 125)
	{
		// Computed once so ABS and TC flash in step.
		bool lit = IsOnGrid(frame.Time);

		// Hidden channels are stored as 0, null or default, so their telemetry never makes two
		// snapshots unequal.
		return new OverlaySnapshot(
			Percent(frame.Throttle),
			Percent(frame.Brake),
			showClutch ? Percent(frame.Clutch) : 0,
			showGear ? frame.Gear : 0,
			showSteering ? SteeringDegrees(frame.Steering) : 0,
			(flashAbs && frame.Abs) & lit,
			showClutch,
			showSteering,
			barWidth,
			barHeight,
			(flashTc && frame.Tc) & lit,
			showSpeed ? SpeedIn(frame.Speed, units) : 0,
			showGear,
			showSpeed,
			showSpeed ? units : default,
			showSteering ? wheel : null,
			colors,
			wheelPictureSize,
			false);
	}

	/// <summary>
	/// Whether a flashing indicator is in the lit half of its cycle at the given time.
	/// </summary>
	internal static bool IsOnGrid(double time) => IsOnGrid(time, Resolution);

	/// <summary>
	/// Non-finite time or a non-positive resolution counts as lit, i.e. steady on. At 4 the lit
	/// half is the first 0.125 s of each 0.25 s.
	/// </summary>
	internal static bool IsOnGrid(double time, double resolution)
		=> !double.IsFinite(time) || resolution <= 0 || Math.Floor(time * 2 * resolution) % 2 == 0;

	/// <summary>
	/// NaN becomes int.MinValue, which no real reading rounds to. Otherwise the value is clamped to
	/// 0..1, e.g. 0.456 gives 46.
	/// </summary>
	static int Percent(float value)
		=> float.IsNaN(value) ? int.MinValue : (int)MathF.Round(Math.Clamp(value, 0f, 1f) * 100f);

	/// <summary>
	/// Radians to degrees: 1.0 gives 57.
	/// </summary>
	static int SteeringDegrees(float steering)
		=> float.IsNaN(steering) ? int.MinValue : (int)MathF.Round(steering * 180 / MathF.PI);

	/// <summary>
	/// The ×3.6 takes metres per second to kilometres per hour before the unit conversion. Abs
	/// keeps reverse speed positive.
	/// </summary>
	static int SpeedIn(float speed, UnitSystem units)
		=> float.IsNaN(speed) ? int.MinValue : (int)Math.Round(TwitchAuth.Units.Speed(Math.Abs(speed) * 3.6, units));
}
