using RaceOverlay.App;
using RaceOverlay.Rendering;
using Gauges = RaceOverlay.Rendering.OverlayRenderer; // not PedalOverlay.OverlayRenderer, the input graph
using Vortice.Mathematics;

namespace PedalOverlay;

/// <summary>
/// The pedal bar colours, parsed once from the colour options; an unset or unparsable option stays
/// <see langword="null"/> and falls back to the built-in shade.
/// </summary>
internal readonly record struct PedalColors(
	Color4? Throttle = default,
	Color4? Brake = default,
	Color4? Clutch = default,
	Color4? Abs = default,
	Color4? Tc = default)
{
	/// <summary>
	/// With no options every colour stays null, so all five bars use the built-in shades.
	/// </summary>
	public static PedalColors FromOptions(PedalColorOptions? options)
	{
		if (options != null)
		{
			return new PedalColors(
				Parse(options.Throttle, Localization.Labels.VG()),
				Parse(options.Brake, Localization.Labels.Vg()),
				Parse(options.Clutch, Localization.Labels.VH()),
				Parse(options.Abs, Localization.Labels.Vh()),
				Parse(options.Tc, Localization.Labels.c()));
		}

		return default;
	}

	static Color4? Parse(string? text, string builtIn)
	{
		// Text equal to the built-in name (trimmed, any case) counts as unset, just like text that
		// does not parse, so the shade falls back.
		if (string.Equals(text?.Trim(), builtIn, StringComparison.OrdinalIgnoreCase) || !WidgetSettings.TryParseColor(text, out int rgb))
			return null;

		// Parsed colours are always fully opaque (alpha 1).
		return WidgetPainter.FromRgb(rgb, 1f);
	}

	public Color4 ThrottleIn => Throttle ?? Gauges.HighlightColor;

	public Color4 BrakeIn => Brake ?? Gauges.TrackColor;

	public Color4 ClutchIn => Clutch ?? Gauges.FrameColor;

	public Color4 AbsIn => Abs ?? Gauges.AccentColor;

	public Color4 ResolveTc(in OverlayPainter.OverlayStyle2 style) => Tc ?? Gauges.PurpleColor(in style);
}
