using System.Text.Json.Serialization;

namespace RaceOverlay.App;

/// An override's difference from the shared look -- the fields that differ
/// from it, nulls skipped when saved. Nothing selected means the overlay adopts
/// the shared look wholesale, and edits there carry along: the override exists
/// to deviate, not to go stale.
public sealed record LookChanges
{
    /// <summary>
    /// Each field is written only when set, so a saved override holds just its differences. A field
    /// absent on load reads as null, which means it follows the shared look.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Style { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Background { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Badges { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? TextShadow { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ShadowColor { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ShadowStrength { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BoxColor { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BorderColor { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? BorderWidth { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Corners { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? BoxShadow { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BoxShadowColor { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? BoxShadowStrength { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? BoxShadowSoftness { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? BoxShadowDistance { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TextColor { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Highlight { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NumberColor { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? HighlightFade { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ClassBand { get; init; }

    /// <summary>
    /// The all-null instance. Take copies its null into a field to clear it, and OrNull compares
    /// against it.
    /// </summary>
    private static readonly LookChanges None = new();

    /// Every field that can differ from the shared look. Keeping them in one
    /// list is what lets Has and Without stand in for nullable reflection in AOT.
    private static readonly (string Name, Func<LookChanges, object?> Get, Func<LookChanges, LookChanges, LookChanges> Take)[] Fields =
    [
        (nameof(Style), c => c.Style, (a, b) => a with { Style = b.Style }),
        (nameof(Background), c => c.Background, (a, b) => a with { Background = b.Background }),
        (nameof(Badges), c => c.Badges, (a, b) => a with { Badges = b.Badges }),
        (nameof(TextShadow), c => c.TextShadow, (a, b) => a with { TextShadow = b.TextShadow }),
        (nameof(ShadowColor), c => c.ShadowColor, (a, b) => a with { ShadowColor = b.ShadowColor }),
        (nameof(ShadowStrength), c => c.ShadowStrength, (a, b) => a with { ShadowStrength = b.ShadowStrength }),
        (nameof(BoxColor), c => c.BoxColor, (a, b) => a with { BoxColor = b.BoxColor }),
        (nameof(BorderColor), c => c.BorderColor, (a, b) => a with { BorderColor = b.BorderColor }),
        (nameof(BorderWidth), c => c.BorderWidth, (a, b) => a with { BorderWidth = b.BorderWidth }),
        (nameof(Corners), c => c.Corners, (a, b) => a with { Corners = b.Corners }),
        (nameof(BoxShadow), c => c.BoxShadow, (a, b) => a with { BoxShadow = b.BoxShadow }),
        (nameof(BoxShadowColor), c => c.BoxShadowColor, (a, b) => a with { BoxShadowColor = b.BoxShadowColor }),
        (nameof(BoxShadowStrength), c => c.BoxShadowStrength, (a, b) => a with { BoxShadowStrength = b.BoxShadowStrength }),
        (nameof(BoxShadowSoftness), c => c.BoxShadowSoftness, (a, b) => a with { BoxShadowSoftness = b.BoxShadowSoftness }),
        (nameof(BoxShadowDistance), c => c.BoxShadowDistance, (a, b) => a with { BoxShadowDistance = b.BoxShadowDistance }),
        (nameof(TextColor), c => c.TextColor, (a, b) => a with { TextColor = b.TextColor }),
        (nameof(Highlight), c => c.Highlight, (a, b) => a with { Highlight = b.Highlight }),
        (nameof(NumberColor), c => c.NumberColor, (a, b) => a with { NumberColor = b.NumberColor }),
        (nameof(HighlightFade), c => c.HighlightFade, (a, b) => a with { HighlightFade = b.HighlightFade }),
        (nameof(ClassBand), c => c.ClassBand, (a, b) => a with { ClassBand = b.ClassBand }),
    ];

    /// <summary>
    /// Looks a field up by the name nameof gives it in Fields.
    /// </summary>
    private static (string Name, Func<LookChanges, object?> Get, Func<LookChanges, LookChanges, LookChanges> Take) Field(string name)
    {
        // Array.Find returns the default tuple when nothing matches, and its Name is null. That is
        // how a missing name is told apart, and an unknown field name throws rather than reading
        // as unset.
        var found = Array.Find(Fields, f => f.Name == name);
        if (found.Name is null)
            throw new ArgumentOutOfRangeException(nameof(name), name, null);
        return found;
    }

    /// Whether the overrides deviate from the shared look on this field.
    public bool Has(string field) => Field(field).Get(this) is not null;

    /// These overrides with one field taken back to the shared look.
    public LookChanges? Without(string field) => Field(field).Take(this, None).OrNull();

    /// <summary>
    /// Record equality compares every field by value, so any instance with all fields null equals
    /// None and comes back as null. An empty override is therefore never returned to be stored.
    /// </summary>
    private LookChanges? OrNull() => this == None ? null : this;

    /// The shared look with these overrides on top: a field left unset adopts
    /// whatever the shared look is now, so editing the shared look under an
    /// override still reaches it.
    public Look ApplyTo(Look shared) => shared with
    {
        Style = Style ?? shared.Style,
        Background = Background ?? shared.Background,
        Badges = Badges ?? shared.Badges,
        TextShadow = TextShadow ?? shared.TextShadow,
        ShadowColor = ShadowColor ?? shared.ShadowColor,
        ShadowStrength = ShadowStrength ?? shared.ShadowStrength,
        BoxColor = BoxColor ?? shared.BoxColor,
        BorderColor = BorderColor ?? shared.BorderColor,
        BorderWidth = BorderWidth ?? shared.BorderWidth,
        Corners = Corners ?? shared.Corners,
        BoxShadow = BoxShadow ?? shared.BoxShadow,
        BoxShadowColor = BoxShadowColor ?? shared.BoxShadowColor,
        BoxShadowStrength = BoxShadowStrength ?? shared.BoxShadowStrength,
        BoxShadowSoftness = BoxShadowSoftness ?? shared.BoxShadowSoftness,
        BoxShadowDistance = BoxShadowDistance ?? shared.BoxShadowDistance,
        TextColor = TextColor ?? shared.TextColor,
        Highlight = Highlight ?? shared.Highlight,
        NumberColor = NumberColor ?? shared.NumberColor,
        HighlightFade = HighlightFade ?? shared.HighlightFade,
        ClassBand = ClassBand ?? shared.ClassBand,
    };

    /// The overrides that would turn one look into another -- nothing where the
    /// sides agree.
    public static LookChanges? Between(Look from, Look to, int own) =>
        new LookChanges
        {
            Style = Differs(from.Style, to.Style),
            Background = Differs(from.Background, to.Background),
            Badges = Differs(from.Badges, to.Badges),
            TextShadow = Differs(from.TextShadow, to.TextShadow),
            ShadowColor = Differs(from.ShadowColor, to.ShadowColor),
            ShadowStrength = Differs(from.ShadowStrength, to.ShadowStrength),
            BoxColor = Differs(from.BoxColor, to.BoxColor),
            BorderColor = Differs(from.BorderColor, to.BorderColor),
            BorderWidth = Differs(from.BorderWidth, to.BorderWidth),
            Corners = Differs(from.Corners ?? own, to.Corners ?? own),
            BoxShadow = Differs(from.BoxShadow, to.BoxShadow),
            BoxShadowColor = Differs(from.BoxShadowColor, to.BoxShadowColor),
            BoxShadowStrength = Differs(from.BoxShadowStrength, to.BoxShadowStrength),
            BoxShadowSoftness = Differs(from.BoxShadowSoftness, to.BoxShadowSoftness),
            BoxShadowDistance = Differs(from.BoxShadowDistance, to.BoxShadowDistance),
            TextColor = Differs(from.TextColor, to.TextColor),
            Highlight = Differs(from.Highlight, to.Highlight),
            NumberColor = Differs(from.NumberColor, to.NumberColor),
            HighlightFade = Differs(from.HighlightFade, to.HighlightFade),
            ClassBand = Differs(from.ClassBand, to.ClassBand),
        }.OrNull();

    /// Null where the values agree. One rule covers every field, nullable or not.
    private static T? Differs<T>(T a, T b) where T : struct =>
        EqualityComparer<T>.Default.Equals(a, b) ? null : b;

    /// For the string fields.
    private static string? Differs(string a, string b) => a == b ? null : b;

    /// What an edit does to an override's stored differences, carrying where the
    /// shared look stands along.
    ///
    /// An overrider created while the shared look stands elsewhere still holds a
    /// complement of its own row's look (see Between), and the picker shows
    /// the shared look too: going back to the shared look must adopt it, not
    /// invert back to the mirror of the look the picker started at.
    ///
    /// A click (no change) returns the current selection as the same object, so
    /// the caller can skip saving it.
    public static LookChanges? Edit(
        LookChanges? current, Look shared, Look before, Look after, int own)
    {
        // Only fields whose value moved between before and after count as edited, and a Corners
        // absent on either side is compared as own. If nothing moved, current comes back unchanged
        // as the same reference, which is what lets the caller skip saving.
        var edit = Between(before, after, own);
        if (edit is null) return current;

        // The overrides that would turn the shared look into the result. Where the result matches
        // the shared look, that field is null here, so taking it clears the override and the field
        // adopts the shared look again. Example: shared Background 0.5, and the picker goes from
        // 0.8 to 0.5. The edit touches Background, asShared has none, so the stored Background is
        // dropped rather than saved as 0.5.
        var asShared = Between(shared, after, own) ?? None;
        // A missing override starts empty. Fields the edit did not touch keep their stored value.
        var changes = current ?? None;
        foreach (var (_, get, take) in Fields)
            if (get(edit) is not null)
                changes = take(changes, asShared);

        return changes.OrNull();
    }

    /// The set fields pass through the look's own normalizing; unset ones stay
    /// unset, and the corners always take the normalized value.
    public LookChanges? Normalized()
    {
        // Unset fields are filled from a default Look only so the look's normalizing can run over
        // a complete set. Those filled values are dropped below, apart from Corners, which is
        // always taken. An unset Corners therefore gets whatever normalizing yields from the
        // default look.
        var l = ApplyTo(new Look()).Normalized();
        // TextShadow, BoxShadow, HighlightFade and ClassBand are copied as they stand, without
        // normalizing. If every field ends null, the result is null.
        return new LookChanges
        {
            Style = Style is null ? null : l.Style,
            Background = Background is null ? null : l.Background,
            Badges = Badges is null ? null : l.Badges,
            TextShadow = TextShadow,
            ShadowColor = ShadowColor is null ? null : l.ShadowColor,
            ShadowStrength = ShadowStrength is null ? null : l.ShadowStrength,
            BoxColor = BoxColor is null ? null : l.BoxColor,
            BorderColor = BorderColor is null ? null : l.BorderColor,
            BorderWidth = BorderWidth is null ? null : l.BorderWidth,
            Corners = l.Corners,
            BoxShadow = BoxShadow,
            BoxShadowColor = BoxShadowColor is null ? null : l.BoxShadowColor,
            BoxShadowStrength = BoxShadowStrength is null ? null : l.BoxShadowStrength,
            BoxShadowSoftness = BoxShadowSoftness is null ? null : l.BoxShadowSoftness,
            BoxShadowDistance = BoxShadowDistance is null ? null : l.BoxShadowDistance,
            TextColor = TextColor is null ? null : l.TextColor,
            Highlight = Highlight is null ? null : l.Highlight,
            NumberColor = NumberColor is null ? null : l.NumberColor,
            HighlightFade = HighlightFade,
            ClassBand = ClassBand,
        }.OrNull();
    }
}
