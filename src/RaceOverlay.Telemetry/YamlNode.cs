using System.Globalization;

namespace RaceOverlay.Telemetry;

/// <summary>
/// One node of a parsed yaml document: a mapping keyed by name (in file order), a sequence
/// of nodes, or a scalar -- exactly one of those (empty input is the empty mapping). Values
/// are the raw text as it appeared (whitespace trimmed, quotes removed); the typed
/// accessors turn them on demand.
/// </summary>
public sealed class YamlNode
{
    // One shared instance per empty shape instead of a fresh array per access.
    private static readonly YamlNode[] NoItems = [];
    private static readonly KeyValuePair<string, YamlNode>[] NoEntries = [];

    public string? Value { get; private set; }
    public IReadOnlyList<KeyValuePair<string, YamlNode>> Entries => entryList ?? (IReadOnlyList<KeyValuePair<string, YamlNode>>)NoEntries;
    public IReadOnlyList<YamlNode> Items => itemList ?? (IReadOnlyList<YamlNode>)NoItems;

    internal List<KeyValuePair<string, YamlNode>>? entryList;
    internal List<YamlNode>? itemList;

    internal static YamlNode FromScalar(string value) => new() { Value = value };
    internal static YamlNode CreateMap() => new() { entryList = [] };
    internal void BecomeMap() { Value = null; entryList = []; }
    internal void BecomeSequence() { Value = null; itemList = []; }

    /// <summary>A mapping child by key, or null when this isn't a mapping or the key is missing.</summary>
    public YamlNode? this[string key]
    {
        get
        {
            if (entryList is not null)
                foreach (var (k, v) in entryList)
                    if (k == key) return v;
            return null;
        }
    }

    /// <summary>The scalar text at <paramref name="key"/>, "" when absent.</summary>
    public string Text(string key) => this[key]?.Value ?? "";

    /// <summary>The scalar at <paramref name="key"/> as an int, -1 when absent or not a number.</summary>
    public int Int(string key) => int.TryParse(Text(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : -1;

    /// <summary>The scalar at <paramref name="key"/> as a finite double, -1 when absent or not a number.</summary>
    public double Num(string key) => double.TryParse(Text(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d : -1d;

    /// <summary>As <see cref="Int"/>, accepting the yaml's hex flag style (<c>0x10</c>).</summary>
    public int Hex(string key)
    {
        var s = Text(key);
        if (!s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return Int(key);
        return int.TryParse(s.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var n) && n >= 0 ? n : -1;
    }
}
