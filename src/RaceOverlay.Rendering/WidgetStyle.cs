/*
 * Holds the resolved look of one overlay widget as an immutable value. This includes the panel
 * style, background and badge opacity, optional colours for text, box, border, shadows, gain and
 * loss, and the box-shadow geometry. FromLook converts a settings look into this form, and any
 * colour that equals its fallback string or fails to parse becomes null. FromSettings then adds
 * the gain and loss colours. Equality, hashing, printing and deconstruction all cover every
 * member, so styles built from the same settings compare equal.
 */
using System.Text;
using PedalOverlay;
using RaceOverlay.App;
using Vortice.Mathematics;

namespace RaceOverlay.Rendering;

/// <summary>
/// A null colour is what ParseColor returns for a value that matches its fallback or cannot be
/// parsed; non-null colours already carry their alpha.
/// </summary>
internal readonly struct WidgetStyle : IEquatable<WidgetStyle>
{
    /// <summary>
    /// Parameter order matches Deconstruct; the box-shadow softness and distance are stored as
    /// Softness and Distance.
    /// </summary>
    public WidgetStyle(OverlayStyle style,
        float background = 1, float badges = 1,
        Color4? shadow = null, Color4? box = null, Color4? border = null,
        float borderWidth = 1, int? corners = null,
        Color4? boxShadow = null, float boxShadowSoftness = 12, float boxShadowDistance = 4,
        Color4? text = null, Color4? highlight = null,
        Color4? gain = null, Color4? loss = null, Color4? number = null)
    {
        Style = style; Background = background; Badges = badges;
        Shadow = shadow; Box = box; Border = border; BorderWidth = borderWidth;
        Corners = corners; BoxShadow = boxShadow; Softness = boxShadowSoftness;
        Distance = boxShadowDistance; Text = text; Highlight = highlight;
        Gain = gain; Loss = loss; Number = number;
    }

    public OverlayStyle Style { get; init; }
    public float Background { get; init; }
    public float Badges { get; init; }
    public Color4? Shadow { get; init; }
    public Color4? Box { get; init; }
    public Color4? Border { get; init; }
    public float BorderWidth { get; init; }
    public int? Corners { get; init; }
    public Color4? BoxShadow { get; init; }
    public float Softness { get; init; }
    public float Distance { get; init; }
    public Color4? Text { get; init; }
    public Color4? Highlight { get; init; }
    public Color4? Gain { get; init; }
    public Color4? Loss { get; init; }
    public Color4? Number { get; init; }
    /// <summary>
    /// Wraps a bare OverlayStyle with the constructor's defaults: full background and badge
    /// opacity, border width 1, softness 12, distance 4, and every colour null.
    /// </summary>
    public static implicit operator WidgetStyle(OverlayStyle style) =>
        new(style, 1, 1, null, null, null, 1, null, null, 12, 4, null, null, null, null, null);
    /// <summary>
    /// FromLook always leaves Gain and Loss null; the with expression copies its result and fills
    /// both from the shared gain/loss settings at full alpha.
    /// </summary>
    public static WidgetStyle FromSettings(Settings settings, WidgetKind kind)
    {
        var look = FromLook(settings.LookOf(kind)) with
        {
            Gain = ParseColor(settings.GainLoss.GainColor, Localization.Labels.VG(), alpha: 1),
            Loss = ParseColor(settings.GainLoss.LossColor, Localization.Labels.Vg(), alpha: 1),
        };
        return look;
    }

    public static WidgetStyle FromLook(App.Look look)
    {
        // A freshly built look supplies the default values: fallback strings for the text and
        // number colours, and softness and distance when the box shadow is off.
        var prop = new App.Look();   // just for defaults where necessary

        // Only one label selects Glass; any other style string, including an unknown one, gives
        // Dark.
        var style = look.Style == Localization.Labels.Dv() ? OverlayStyle.Glass : OverlayStyle.Dark;
        var background = (float)look.Background;
        var badges = (float)look.Badges;
        // The text-shadow colour is resolved only while the shadow is enabled, with ShadowStrength
        // as its alpha; otherwise it stays null even if a colour is set.
        Color4? shadow = look.TextShadow ? ParseColor(look.ShadowColor, Localization.Labels.c(), (float)look.ShadowStrength) : null;
        var box = ParseColor(look.BoxColor, Localization.Labels.c(), 1);
        var border = ParseColor(look.BorderColor, Localization.Labels.c(), 1);
        var borderWidth = look.BorderWidth;
        var corners = look.Corners;
        Color4? boxShadow = look.BoxShadow ? ParseColor(look.BoxShadowColor, Localization.Labels.c(), (float)look.BoxShadowStrength) : null;
        // With the box shadow off, softness and distance take the defaults, so disabled box
        // shadows never make two styles unequal.
        var softness = look.BoxShadow ? look.BoxShadowSoftness : prop.BoxShadowSoftness;
        var distance = look.BoxShadow ? look.BoxShadowDistance : prop.BoxShadowDistance;
        // A text colour equal to the default look's text colour becomes null rather than an
        // explicit colour; the number colour works the same way.
        var text = ParseColor(look.TextColor, prop.TextColor, 1);
        var highlight = ParseColor(look.Highlight, Localization.Labels.c(), 1);
        var number = ParseColor(look.NumberColor, prop.NumberColor, 1);

        return new WidgetStyle(style, background, badges, shadow, box, border, borderWidth,
            corners, boxShadow, softness, distance, text,  highlight, gain: null, loss: null, number);
    }

    /// <summary>
    /// Returns null when the value matches the fallback string ignoring case, or when
    /// WidgetSettings cannot parse it. Otherwise it returns the parsed RGB with the given alpha.
    /// </summary>
    private static Color4? ParseColor(string value, string fallback, float alpha = 1)
    {
        if (string.Equals(value, fallback, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!WidgetSettings.TryParseColor(value!, out var rgb))
        {
            return null;
        }

        return WidgetPainter.FromRgb(rgb, alpha);
    }

    /// <summary>
    /// The space needed around the box for its shadow is zero without a shadow colour or with a
    /// background at 0 or below. Otherwise it is softness plus distance, times n, rounded up: the
    /// defaults 12 + 4 with n = 1.5 give 24.
    /// </summary>
    public int GetBoxShadowMargin(float n) =>
        BoxShadow.HasValue && Background > 0
            ? (int)MathF.Ceiling((Softness + Distance) * n) : 0;

    /// <summary>
    /// Uses the configured corner value when one is set, else n.
    /// </summary>
    public float GetCornerRadius(float n) =>
        Corners.HasValue ? (int)Corners : n;

    /// <summary>
    /// Writes two labels, then the members, then a space and the closing brace; PrintMembers always
    /// returns true, so the space is always added.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(Localization.Labels.VV());
        builder.Append(Localization.Labels.Dz());

        if (this.PrintMembers(builder))
            builder.Append(' ');

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Each member follows its label in declaration order, formatted with its own ToString, so
    /// floats use the current culture.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(Localization.Labels.Vv());
        builder.Append(Style.ToString());
        builder.Append(Localization.Labels.VW());
        builder.Append(Background.ToString());
        builder.Append(Localization.Labels.Sv());
        builder.Append(Badges.ToString());
        builder.Append(Localization.Labels.Vw());
        builder.Append(Shadow.ToString());
        builder.Append(Localization.Labels.oV());
        builder.Append(Box.ToString());
        builder.Append(Localization.Labels.VX());
        builder.Append(Border.ToString());
        builder.Append(Localization.Labels.Vx());
        builder.Append(BorderWidth.ToString());
        builder.Append(Localization.Labels.qX());
        builder.Append(Corners.ToString());
        builder.Append(Localization.Labels.VY());
        builder.Append(BoxShadow.ToString());
        builder.Append(Localization.Labels.Vy());
        builder.Append(Softness.ToString());
        builder.Append(Localization.Labels.Vp());
        builder.Append(Distance.ToString());
        builder.Append(Localization.Labels.eo());
        builder.Append(Text.ToString());
        builder.Append(Localization.Labels.eQ());
        builder.Append(Highlight.ToString());
        builder.Append(Localization.Labels.VZ());
        builder.Append(Gain.ToString());
        builder.Append(Localization.Labels.Nt());
        builder.Append(Loss.ToString());
        builder.Append(Localization.Labels.oP());
        builder.Append(Number.ToString());
        return true;
    }

    public static bool operator !=(WidgetStyle left, WidgetStyle right) => !(left == right);
    /// <summary>
    /// Delegates to the typed Equals, so both operators compare every member.
    /// </summary>
    public static bool operator ==(WidgetStyle left, WidgetStyle right) => left.Equals(right);

    // We define this entire object to be immutable so this should be fine, no operator to
    // change this.
    public override int GetHashCode()
    {
        // Hashes the same members Equals compares, in the same order, so equal styles hash
        // equally; each step multiplies the running hash by a fixed constant before adding the
        // next member.
        var hash = EqualityComparer<OverlayStyle>.Default.GetHashCode(Style);
        hash = hash * -1521134295 + EqualityComparer<float>.Default.GetHashCode(Background);
        hash = hash * -1521134295 + EqualityComparer<float>.Default.GetHashCode(Badges);
        hash = hash * -1521134295 + EqualityComparer<Color4?>.Default.GetHashCode(Shadow);
        hash = hash * -1521134295 + EqualityComparer<Color4?>.Default.GetHashCode(Box);
        hash = hash * -1521134295 + EqualityComparer<Color4?>.Default.GetHashCode(Border);
        hash = hash * -1521134295 + EqualityComparer<float>.Default.GetHashCode(BorderWidth);
        hash = hash * -1521134295 + EqualityComparer<int?>.Default.GetHashCode(Corners);
        hash = hash * -1521134295 + EqualityComparer<Color4?>.Default.GetHashCode(BoxShadow);
        hash = hash * -1521134295 + EqualityComparer<float>.Default.GetHashCode(Softness);
        hash = hash * -1521134295 + EqualityComparer<float>.Default.GetHashCode(Distance);
        hash = hash * -1521134295 + EqualityComparer<Color4?>.Default.GetHashCode(Text);
        hash = hash * -1521134295 + EqualityComparer<Color4?>.Default.GetHashCode(Highlight);
        hash = hash * -1521134295 + EqualityComparer<Color4?>.Default.GetHashCode(Gain);
        hash = hash * -1521134295 + EqualityComparer<Color4?>.Default.GetHashCode(Loss);
        hash = hash * -1521134295 + EqualityComparer<Color4?>.Default.GetHashCode(Number);
        return hash;
    }

    public override bool Equals(object? obj) =>
        obj is WidgetStyle other && Equals(other);

    /// <summary>
    /// Nullable colours are equal when both are null or both hold equal values; float comparison
    /// goes through float.Equals, under which NaN equals NaN.
    /// </summary>
    public bool Equals(WidgetStyle other) =>
        EqualityComparer<OverlayStyle>.Default.Equals(Style, other.Style)
            && EqualityComparer<float>.Default.Equals(Background, other.Background)
            && EqualityComparer<float>.Default.Equals(Badges, other.Badges)
            && EqualityComparer<Color4?>.Default.Equals(Shadow, other.Shadow)
            && EqualityComparer<Color4?>.Default.Equals(Box, other.Box)
            && EqualityComparer<Color4?>.Default.Equals(Border, other.Border)
            && EqualityComparer<float>.Default.Equals(BorderWidth, other.BorderWidth)
            && EqualityComparer<int?>.Default.Equals(Corners, other.Corners)
            && EqualityComparer<Color4?>.Default.Equals(BoxShadow, other.BoxShadow)
            && EqualityComparer<float>.Default.Equals(Softness, other.Softness)
            && EqualityComparer<float>.Default.Equals(Distance, other.Distance)
            && EqualityComparer<Color4?>.Default.Equals(Text, other.Text)
            && EqualityComparer<Color4?>.Default.Equals(Highlight, other.Highlight)
            && EqualityComparer<Color4?>.Default.Equals(Gain, other.Gain)
            && EqualityComparer<Color4?>.Default.Equals(Loss, other.Loss)
            && EqualityComparer<Color4?>.Default.Equals(Number, other.Number);

    /// <summary>
    /// Out parameters follow the constructor's order, so the deconstructed values can be passed
    /// back positionally.
    /// </summary>
    public void Deconstruct(out OverlayStyle Style, out float Background, out float Badges, out Color4? Shadow, out Color4? Box, out Color4? Border, out float BorderWidth, out int? Corners, out Color4? BoxShadow, out float Softness, out float Distance, out Color4? Text, out Color4? Highlight, out Color4? Gain, out Color4? Loss, out Color4? Number)
    {
        Style = this.Style;
        Background = this.Background;
        Badges = this.Badges;
        Shadow = this.Shadow;
        Box = this.Box;
        Border = this.Border;
        BorderWidth = this.BorderWidth;
        Corners = this.Corners;
        BoxShadow = this.BoxShadow;
        Softness = this.Softness;
        Distance = this.Distance;
        Text = this.Text;
        Highlight = this.Highlight;
        Gain = this.Gain;
        Loss = this.Loss;
        Number = this.Number;
    }
}
