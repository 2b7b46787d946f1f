using RaceOverlay.Race;

namespace PedalOverlay;

/// <summary>The flag panel's note: which sign it draws, whether it is lit and whether it carries a caption.</summary>
internal readonly record struct FlagPanelState(BoardFlag Flag, bool Lit = true, bool Caption = true)
{
    /// <summary>
    /// The flag and the lit state come from the sample. The caption setting comes from the options.
    /// </summary>
    public static FlagPanelState FromState(in TwitchAuth.FlagSample sample, RaceOverlay.App.FlagPanelOptions options) => new(sample.Flag, sample.Lit, options.Caption);

    /// <summary>The panel's sizing stand-in.</summary>
    public static FlagPanelState FromOptions(RaceOverlay.App.FlagPanelOptions options) => new(BoardFlag.Debris, true, options.Caption);
}
