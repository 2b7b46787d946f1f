using System.Text.Json.Serialization;

namespace RaceOverlay.App;

/// <summary>The one decision that's about what the colours *mean* rather than how they look: which
/// direction is gain and which is loss. Three modes are presets that fix both colours;
/// <c>Custom</c> is the open one and keeps its own pair.</summary>
public sealed record GainLoss
{
    public const string Standard = "Standard";
    public const string RedGreen = "RedGreen";
    public const string BlueYellow = "BlueYellow";
    public const string Custom = "Custom";
    public const string GainDefault = "#4ADE80";
    public const string LossDefault = "#FF6B6B";

    /// <summary>
    /// Custom has no row here on purpose: a failed lookup on this table is what marks a mode as
    /// Custom.
    /// </summary>
    public static readonly (string Mode, string Gain, string Loss)[] Modes =
    [
        (Standard, GainDefault, LossDefault),
        (RedGreen, "#56B4E9", "#E69F00"),
        (BlueYellow, "#009E73", "#D55E00"),
    ];

    /// <summary>What a fresh install takes: green and red, the colour everyone already knows.</summary>
    internal static readonly GainLoss Unread = new();

    public string Mode { get; init; } = Standard;
    public string GainColor { get; init; } = GainDefault;
    public string LossColor { get; init; } = LossDefault;

    /// <summary>For reading an old file, which has the two colours and no mode: a pair that matches
    /// one of the presets is shown back as that preset's mode, any other pair as <c>Custom</c>.</summary>
    public static GainLoss Of(string gain, string loss)
    {
        var g = Look.Colour(gain, GainDefault);
        var l = Look.Colour(loss, LossDefault);
        // A lookup with no match yields the default tuple, whose Mode is null, so any pair off the
        // presets becomes Custom. The match is exact string equality on the pair as Look.Colour
        // returns it.
        var mode = Array.Find(Modes, m => m.Gain == g && m.Loss == l);
        return new GainLoss { Mode = mode.Mode ?? Custom, GainColor = g, LossColor = l };
    }

    /// <summary>Picking a mode gives it its canned colours — through the normaliser, so one function
    /// decides the settled shape of a pair rather than every caller doing it again.</summary>
    public GainLoss WithMode(string mode) =>
        (this with { Mode = mode }).Normalized();

    /// <summary>The settled shape of this: a preset mode takes that mode's colours, and anything else
    /// is <c>Custom</c> over the stored colours, each coerced to a true hex.</summary>
    public GainLoss Normalized()
    {
        var mode = Settings.Pick(Mode, [Standard, RedGreen, BlueYellow, Custom]);
        var canned = Array.Find(Modes, m => m.Mode == mode);
        // Custom, having no row in Modes, lands here with a null Mode and keeps its own colours. A
        // preset discards the stored pair for its canned one.
        return canned.Mode is null
            ? new GainLoss { Mode = Custom, GainColor = Look.Colour(GainColor, GainDefault), LossColor = Look.Colour(LossColor, LossDefault) }
            : new GainLoss { Mode = mode, GainColor = canned.Gain, LossColor = canned.Loss };
    }
}
