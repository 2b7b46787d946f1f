using LapTiming;
using RaceOverlay.App;
using TwitchAuth;

namespace RaceOverlay.Rendering;

/// <summary>
/// Rendering options for standings overlays.
/// </summary>
internal readonly record struct StandingsOptions2(
	TeamCatalog View,
	bool Flags = true,
	bool Logos = true,
	bool Licence = true,
	bool IRating = true,
	bool IRatingGain = true,
	bool Gained = true,
	bool Interval = true,
	bool Best = true,
	bool Last = true,
	DisplayFormat Formats = default,
	bool Tyre = true,
	bool TeamDriver = true,
	OverlayReadouts? Top = null,
	RaceStats Bar = default,
	bool Fastest = false,
	bool Box = false,
	PositionAnimator Motion = null!,
	double MotionAt = 0,
	string? Order = null,
	bool TeamName = true,
	int NameWidth = 142,
	bool Band = false,
	bool HighlightFade = false)
{
	/// <summary>
	/// Construct options from a standings layout.
	/// </summary>
	public static StandingsOptions2 Create(
		in TeamCatalog view,
		StandingsLayout layout,
		DisplayFormat formats,
		bool gain = true,
		OverlayReadouts? top = null,
		RaceStats bar = default,
		string? order = null,
		int nameWidth = 142,
		bool band = false,
		bool highlightFade = false) =>
		new(
			View: view,
			Flags: layout.Flags,
			Logos: layout.Logos,
			Licence: layout.Licence,
			IRating: layout.IRating,
			IRatingGain: gain && layout.IRatingGain,
			Gained: gain && layout.Gained,
			Interval: layout.Interval,
			Best: layout.Best,
			Last: layout.Last,
			Formats: formats,
			Tyre: layout.Tyres,
			TeamDriver: layout.TeamDriver,
			Top: top is { } t ? OverlayReadouts.Difference(t, OverlayReadouts.SessionPreset) : null,
			Bar: bar,
			Fastest: layout.FastestBadge,
			Box: gain && layout.Box,
			Motion: null!,
			MotionAt: 0,
			Order: order,
			TeamName: layout.TeamName,
			NameWidth: nameWidth,
			Band: band,
			HighlightFade: highlightFade);

	/// <summary>
	/// Whether the competitor tyre compound should actually be drawn (compound present).
	/// </summary>
	public bool ShowTyre => Tyre && View.HasTyres;

	/// <summary>
	/// The top-row slots in effect, falling back to the session preset.
	/// </summary>
	public OverlayReadouts TopSlots => Top ?? OverlayReadouts.SessionPreset;
}
