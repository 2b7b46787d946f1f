using System.Text.Json.Serialization;

namespace RaceOverlay.App;

/// <summary>The colours for each class rank, one colour text per rank; a blank entry
/// means no colour.</summary>
[JsonConverter(typeof(ClassRankColorsJson))]
public sealed class ClassRankColors : IEquatable<ClassRankColors>
{
    public const int Ranks = 6;
    private readonly string[] colours;

    /// <summary>Every rank blank — no car class has a colour.</summary>
    public static readonly ClassRankColors None = new(Enumerable.Repeat("", Ranks).ToArray());

    /// <summary>
    /// Keeps the given array without copying; Of always hands it a fresh one, so no caller can
    /// change an instance afterwards.
    /// </summary>
    private ClassRankColors(string[] colours) => this.colours = colours;

    /// <summary>The colour text for a rank, or "" for none.</summary>
    public string Get(int rank) => rank is >= 0 and < Ranks ? colours[rank] : "";

    /// <summary>A copy with one rank's colour replaced ("" clears it).</summary>
    public ClassRankColors With(int rank, string colour)
    {
        // A rank outside 0 to Ranks-1 changes nothing and returns this same instance.
        if (rank is < 0 or >= Ranks) return this;
        // Copy first, so the shared None and any other existing instance stay unchanged.
        var copy = (string[])colours.Clone();
        copy[rank] = colour ?? "";
        return Of(copy);
    }

    /// <summary>Every entry re-spelled canonically; one that doesn't parse becomes blank.</summary>
    public ClassRankColors Normalized() => Of(colours.Select(c =>
        WidgetSettings.TryParseColor(c, out int rgb) ? WidgetSettings.ColorText(rgb) : ""));

    internal static ClassRankColors Of(IEnumerable<string> entries)
    {
        // Null entries become blank, and the list is padded or cut to exactly Ranks: three entries
        // give six, nine keep only the first six.
        var values = entries.Select(e => e ?? "").Concat(Enumerable.Repeat("", Ranks)).Take(Ranks).ToArray();
        // An all-blank result always comes back as the shared None instance.
        return values.All(e => e.Length == 0) ? None : new(values);
    }

    public bool Equals(ClassRankColors? other) => other is not null && colours.AsSpan().SequenceEqual(other.colours);

    public override bool Equals(object? obj) => Equals(obj as ClassRankColors);

    /// <summary>
    /// Equal instances hold equal arrays and so the same count of set ranks, which keeps this
    /// consistent with Equals.
    /// </summary>
    public override int GetHashCode() => colours.Count(c => c.Length > 0);
}

/// <summary>A JSON array of colour texts, one per rank (lenient on read: anything but an
/// array reads as no colours, a non-string entry as blank).</summary>
internal sealed class ClassRankColorsJson : JsonConverter<ClassRankColors>
{
    public override ClassRankColors Read(
        ref System.Text.Json.Utf8JsonReader reader, Type type, System.Text.Json.JsonSerializerOptions options)
    {
        // Parsing the whole value moves the reader past it even when it is not an array.
        var array = System.Text.Json.JsonElement.ParseValue(ref reader);
        return array.ValueKind != System.Text.Json.JsonValueKind.Array
                ? ClassRankColors.None
                : ClassRankColors.Of(array.EnumerateArray().Select(v =>
                      v.ValueKind == System.Text.Json.JsonValueKind.String ? (string?)v.GetString() : null)!);
    }

    public override void Write(
        System.Text.Json.Utf8JsonWriter writer, ClassRankColors value, System.Text.Json.JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        // Always writes all six ranks, blanks included, so Read gets back the same entries.
        for (int rank = 0; rank < ClassRankColors.Ranks; rank++) writer.WriteStringValue(value.Get(rank));
        writer.WriteEndArray();
    }
}
