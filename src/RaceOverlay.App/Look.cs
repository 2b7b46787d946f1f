using System;
using System.Text.Json.Serialization;

namespace RaceOverlay.App;

/// <summary>A widget's whole visual identity — the presentation facts a widget can be styled by, whether it came from the Style window, a preset, the role mapping, or a widget's own memory. ONE record rather than a family of transport shapes: the overlay runs one renderer and never knows how the user chose a style.</summary>
/// <remarks>ONE record — not a base + a family of layers. <see cref="BorderWidth"/> is a device pixel, 0–4; <see cref="Corners"/> is a device pixel, 0–12, or null to leave the layout's own corners as they are drawn; the box cast's blur is 0–30 device pixels and its offset 0–16. Both are measured in device pixels at the scale the layout was designed at. Background 0–1, and opaque at 1; Badges 0–1. TextShadow is the shadow behind the text; BoxShadow is the cast behind a placed region. ShadowColor colours the text shadow; BoxShadowColor the box cast; BoxColor is the backing's fill. Highlight is the per-widget accent override; ClassBand tints the car number by class. TextColor is the whole copy's colour; NumberColor the number's colour.</remarks>
public sealed record Look
{
    /// <summary>The default colour of the copy.</summary>
    public const string TextDefault = "#F2F4F7";

    /// <summary>
    /// This is the number's colour when neither the widget nor class mode sets one. It is also the
    /// value an unreadable NumberColor falls back to in Normalized.
    /// </summary>
    public const string NumberDefault = "#8CC2FF";

    /// <summary>0–4, device pixels at the laid-out scale. <see cref="Normalized"/> clamps to these.</summary>
    public const int MaxBorder = 4;

    /// <summary>0–12, device pixels at the laid-out scale. <see cref="Normalized"/> clamps to these.</summary>
    public const int MaxCorners = 12;

    /// <summary>0–30 — the cast's soft-edge radius, device pixels at the laid-out scale. <see cref="Normalized"/> clamps to these.</summary>
    public const int MaxSoftness = 30;

    /// <summary>0–16 — how far the cast is offset, device pixels at the laid-out scale. <see cref="Normalized"/> clamps to these.</summary>
    public const int MaxDistance = 16;

    /// <summary>A widget kind's own corner radius: flush (0) for the three tables, Standings, SpectatorStandings and Stints, 4 otherwise.</summary>
    public static int OwnCorners(WidgetKind kind) => kind is WidgetKind.Standings or WidgetKind.SpectatorStandings or WidgetKind.Stints ? 0 : 4;

    /// <summary>Glass or Dark; the backing's style.</summary>
    public string Style { get; init; } = "Glass";

    /// <summary>0–1, opaque at 1; the backing's alpha.</summary>
    public double Background { get; init; } = 1d;

    /// <summary>0–1; the badges' alpha.</summary>
    public double Badges { get; init; } = 1d;

    /// <summary>The shadow behind the text.</summary>
    public bool TextShadow { get; init; }

    /// <summary>Colours <see cref="TextShadow"/>.</summary>
    public string ShadowColor { get; init; } = "#000000";

    /// <summary>0.1–1; how opaque <see cref="TextShadow"/> is.</summary>
    public double ShadowStrength { get; init; } = 0.7;

    /// <summary>#RRGGBB, or "" — the backing's fill (empty = the Style's own shade).</summary>
    public string BoxColor { get; init; } = "";

    /// <summary>#RRGGBB, or "" — ring colour only; no effect at width 0 (empty = the Style's own).</summary>
    public string BorderColor { get; init; } = "";

    /// <summary>0–4, device pixels at the laid-out scale.</summary>
    public int BorderWidth { get; init; } = 1;

    /// <summary>0–12, device pixels at the laid-out scale, or null for the layout's own corners.</summary>
    public int? Corners { get; init; }

    /// <summary>The cast behind a placed region — distinct from the text shadow; presets turn it on (Broadcast) or leave it off.</summary>
    public bool BoxShadow { get; init; }

    /// <summary>Colours <see cref="BoxShadow"/>.</summary>
    public string BoxShadowColor { get; init; } = "#000000";

    /// <summary>0.1–1; how opaque the box cast is.</summary>
    public double BoxShadowStrength { get; init; } = 0.6;

    /// <summary>0–30; the cast's soft-edge radius (its blur), device pixels at the laid-out scale.</summary>
    public int BoxShadowSoftness { get; init; } = 12;

    /// <summary>0–16; how far the cast is offset, device pixels at the laid-out scale.</summary>
    public int BoxShadowDistance { get; init; } = 4;

    /// <summary>#RRGGBB — the whole copy's colour.</summary>
    public string TextColor { get; init; } = TextDefault;

    /// <summary>#RRGGBB, or "" — per-widget accent override (empty = inherit the app-level theme).</summary>
    public string Highlight { get; init; } = "";

    /// <summary>#RRGGBB — the number colour; class mode supersedes via <see cref="ClassBand"/>.</summary>
    public string NumberColor { get; init; } = NumberDefault;

    /// <summary>When true, <see cref="Highlight"/>/<see cref="NumberColor"/> fade rather than persisting at full saturation.</summary>
    public bool HighlightFade { get; init; }

    /// <summary>When true, the number takes the car class's tint instead of <see cref="NumberColor"/>.</summary>
    public bool ClassBand { get; init; }

    /// <summary>Pre-split key; <see cref="Normalized"/> drops it, the JsonPropertyName keeps it readable from old files.</summary>
    [JsonPropertyName("gainColor")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string OldGainColor { get; init; }

    /// <summary>Pre-split key; <see cref="Normalized"/> drops it, the JsonPropertyName keeps it readable from old files.</summary>
    [JsonPropertyName("lossColor")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string OldLossColor { get; init; }

    /// <summary>Pale Glass — the default look.</summary>
    public static readonly Look Glass = new();

    /// <summary>The Glass look on a Dark backing.</summary>
    public static readonly Look Dark = new() { Style = "Dark" };

    /// <summary>The broadcast look — a near-black slab, an 8 px corner radius, no border ring, the box cast on. Highlight is the violet accent.</summary>
    public static readonly Look Broadcast = new()
    {
        Style = "Dark",
        BoxColor = "#202124",
        BorderWidth = 0,
        Corners = 8,
        BoxShadow = true,
        BoxShadowColor = "#000000",
        BoxShadowStrength = 0.6,
        BoxShadowSoftness = 16,
        BoxShadowDistance = 4,
        Highlight = "#5B4FE5",
    };

    /// <summary>No backing, translucent badges, a black text shadow at 0.8 strength.</summary>
    public static readonly Look Minimal = new()
    {
        Background = 0d,
        Badges = 0.6,
        TextShadow = true,
        ShadowColor = "#000000",
        ShadowStrength = 0.8,
    };

    /// <summary>Black backing, white 1 px ring, white text, pink accent #FF4FA3.</summary>
    public static readonly Look HighContrast = new()
    {
        Style = "Dark",
        BoxColor = "#000000",
        BorderColor = "#FFFFFF",
        BorderWidth = 1,
        TextColor = "#FFFFFF",
        Highlight = "#FF4FA3",
    };

    /// <summary>A default look, kept apart from <see cref="Glass"/>.</summary>
    internal static readonly Look Unread = new();

    /// <summary>The Style window's rows, each a display name with its preset.</summary>
    public static readonly (string Name, Look Style)[] Presets =
    [
        ("Glass", Glass),
        ("Dark", Dark),
        ("Broadcast", Broadcast),
        ("Minimal", Minimal),
        ("High contrast", HighContrast),
    ];

    /// <summary>A copy with every field clamped to its range and every colour written in canonical form; unreadable values fall back to the defaults.</summary>
    public Look Normalized()
    {
        // A fresh instance supplies the fallbacks, so they always equal the property initializers.
        // Changing a default above also changes what out-of-range or unreadable values fall back
        // to.
        Look baseline = new();
        // A null stays null, because null means "draw the layout's own corners" and must not turn
        // into 0. Only a set value is clamped, so 20 becomes 12 and -3 becomes 0.
        int? corners = Corners.HasValue ? Math.Clamp(Corners.Value, 0, MaxCorners) : null;
        // The `with` copy carries every field not listed here unchanged. That includes the
        // TextShadow, BoxShadow, HighlightFade and ClassBand switches, which have no range to
        // enforce. The colours that accept "" fall back to "" when unreadable, so a bad BoxColor,
        // BorderColor or Highlight means "the Style's own" or "inherit" rather than a fixed
        // colour.
        return this with
        {
            Style = Settings.Pick(Style, new[] { "Glass", "Dark" }),
            Background = Fraction(Background, 0d, baseline.Background),
            Badges = Fraction(Badges, 0d, baseline.Badges),
            ShadowColor = Colour(ShadowColor, baseline.ShadowColor),
            ShadowStrength = Fraction(ShadowStrength, 0.1, baseline.ShadowStrength),
            BoxColor = Colour(BoxColor, ""),
            BorderColor = Colour(BorderColor, ""),
            BorderWidth = Math.Clamp(BorderWidth, 0, MaxBorder),
            Corners = corners,
            BoxShadowColor = Colour(BoxShadowColor, baseline.BoxShadowColor),
            BoxShadowStrength = Fraction(BoxShadowStrength, 0.1, baseline.BoxShadowStrength),
            BoxShadowSoftness = Math.Clamp(BoxShadowSoftness, 0, MaxSoftness),
            BoxShadowDistance = Math.Clamp(BoxShadowDistance, 0, MaxDistance),
            TextColor = Colour(TextColor, baseline.TextColor),
            Highlight = Colour(Highlight, ""),
            NumberColor = Colour(NumberColor, baseline.NumberColor),
            // The old keys are dropped here; the JsonPropertyName mapping still lets an old file's key land on the property instead of failing the parse.
            OldGainColor = null,
            OldLossColor = null,
        };
    }

    /// <summary>
    /// This clamps a fraction into [min, 1]. A non-finite input returns the fallback instead.
    /// </summary>
    private static double Fraction(double v, double min, double fallback)
    {
        // NaN and the infinities take the fallback rather than a bound. Math.Clamp hands NaN
        // straight back, so without this check a NaN read from a file would survive normalisation.
        // An infinity would clamp to 1 or the minimum instead of returning to the default.
        if (!double.IsFinite(v)) return fallback;
        // The top is always 1. The floor is 0 for the backing and badge alphas and 0.1 for the two
        // shadow strengths, so a switched-on shadow never goes fully transparent. For example, 1.5
        // becomes 1, -0.2 becomes 0 for Background, and 0.05 becomes 0.1 for ShadowStrength.
        return Math.Clamp(v, min, 1d);
    }

    /// <summary>A colour string parsed and written back in canonical form; an unparseable string returns <paramref name="fallback"/>.</summary>
    internal static string Colour(string text, string fallback)
        => WidgetSettings.TryParseColor(text, out int color) ? WidgetSettings.ColorText(color) : fallback;
}
