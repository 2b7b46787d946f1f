using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RaceOverlay.App;

/// Where each overlay group lives on one output. <see cref="Where"/> names the
/// reference corner every group hangs from by default (<see cref="WidgetPlaces.Default"/>);
/// an individual group given its own place in <see cref="Weather"/> …
/// <see cref="PitExit"/> is free-floated — pinned anywhere on that screen and
/// sized to its contents, over any other layout or scene. With different places
/// per output the same groups fill e.g. the race monitor and the stream report.
/// Immutable.
public sealed record DisplayLayout
{
    /// Which corner the un-pinned groups hang from: BL, BR, BC, TL, TR or TC.
    public string Where { get; init; } = WidgetPlaces.Default;
    /// <summary>
    /// Each place starts as its own new instance, so a property missing from stored JSON keeps this
    /// default after reading.
    /// </summary>
    public WidgetPlace Weather { get; init; } = new();
    public WidgetPlace Relative { get; init; } = new();
    public WidgetPlace Standings { get; init; } = new();
    public WidgetPlace Fuel { get; init; } = new();
    public WidgetPlace Wind { get; init; } = new();
    public WidgetPlace TrackMap { get; init; } = new();
    public WidgetPlace CarLeftRight { get; init; } = new();
    public WidgetPlace Pedals { get; init; } = new();
    public WidgetPlace Abs { get; init; } = new();
    public WidgetPlace Inputs { get; init; } = new();
    public WidgetPlace Chat { get; init; } = new();
    public WidgetPlace StreamStats { get; init; } = new();
    public WidgetPlace ReferenceGraph { get; init; } = new();
    public WidgetPlace PitHelper { get; init; } = new();
    public WidgetPlace SpectatorStandings { get; init; } = new();
    public WidgetPlace Stints { get; init; } = new();
    public WidgetPlace InputsPanel { get; init; } = new();
    public WidgetPlace LapTimes { get; init; } = new();
    public WidgetPlace LapHistory { get; init; } = new();
    public WidgetPlace Consistency { get; init; } = new();
    public WidgetPlace Dash { get; init; } = new();
    public WidgetPlace FlagPanel { get; init; } = new();
    public WidgetPlace Traffic { get; init; } = new();
    public WidgetPlace PitExit { get; init; } = new();

    /// <summary>
    /// A kind without an arm here throws ArgumentOutOfRangeException. A new kind needs its property
    /// plus arms in both Get and With.
    /// </summary>
    public WidgetPlace Get(WidgetKind kind) => kind switch
    {
        WidgetKind.Weather => Weather,
        WidgetKind.Relative => Relative,
        WidgetKind.Standings => Standings,
        WidgetKind.Fuel => Fuel,
        WidgetKind.Wind => Wind,
        WidgetKind.TrackMap => TrackMap,
        WidgetKind.CarLeftRight => CarLeftRight,
        WidgetKind.Pedals => Pedals,
        WidgetKind.Abs => Abs,
        WidgetKind.Inputs => Inputs,
        WidgetKind.Chat => Chat,
        WidgetKind.StreamStats => StreamStats,
        WidgetKind.ReferenceGraph => ReferenceGraph,
        WidgetKind.PitHelper => PitHelper,
        WidgetKind.SpectatorStandings => SpectatorStandings,
        WidgetKind.Stints => Stints,
        WidgetKind.InputsPanel => InputsPanel,
        WidgetKind.LapTimes => LapTimes,
        WidgetKind.LapHistory => LapHistory,
        WidgetKind.Consistency => Consistency,
        WidgetKind.Dash => Dash,
        WidgetKind.FlagPanel => FlagPanel,
        WidgetKind.Traffic => Traffic,
        WidgetKind.PitExit => PitExit,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>
    /// Returns a copy with one place swapped; this instance is left unchanged.
    /// </summary>
    public DisplayLayout With(WidgetKind kind, WidgetPlace p) => kind switch
    {
        WidgetKind.Weather => this with { Weather = p },
        WidgetKind.Relative => this with { Relative = p },
        WidgetKind.Standings => this with { Standings = p },
        WidgetKind.Fuel => this with { Fuel = p },
        WidgetKind.Wind => this with { Wind = p },
        WidgetKind.TrackMap => this with { TrackMap = p },
        WidgetKind.CarLeftRight => this with { CarLeftRight = p },
        WidgetKind.Pedals => this with { Pedals = p },
        WidgetKind.Abs => this with { Abs = p },
        WidgetKind.Inputs => this with { Inputs = p },
        WidgetKind.Chat => this with { Chat = p },
        WidgetKind.StreamStats => this with { StreamStats = p },
        WidgetKind.ReferenceGraph => this with { ReferenceGraph = p },
        WidgetKind.PitHelper => this with { PitHelper = p },
        WidgetKind.SpectatorStandings => this with { SpectatorStandings = p },
        WidgetKind.Stints => this with { Stints = p },
        WidgetKind.InputsPanel => this with { InputsPanel = p },
        WidgetKind.LapTimes => this with { LapTimes = p },
        WidgetKind.LapHistory => this with { LapHistory = p },
        WidgetKind.Consistency => this with { Consistency = p },
        WidgetKind.Dash => this with { Dash = p },
        WidgetKind.FlagPanel => this with { FlagPanel = p },
        WidgetKind.Traffic => this with { Traffic = p },
        WidgetKind.PitExit => this with { PitExit = p },
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };
}

/// Every output's arrangement, by output id — immutable. <see cref="None"/> holds
/// no entries; an output with no entry has no saved layout.
[JsonConverter(typeof(LayoutsJson))]
public sealed class Layouts : IEquatable<Layouts>
{
    /// <summary>
    /// Ordinal comparison makes ids case-sensitive and gives a culture-independent key order for
    /// Entries and Find.
    /// </summary>
    public static readonly Layouts None = new(ImmutableSortedDictionary.Create<string, DisplayLayout>(StringComparer.Ordinal));

    private readonly ImmutableSortedDictionary<string, DisplayLayout> map;
    private Layouts(ImmutableSortedDictionary<string, DisplayLayout> map) => this.map = map;

    /// <summary>
    /// Enumerates in ordinal id order, so Find returns the match with the smallest id.
    /// </summary>
    public IEnumerable<KeyValuePair<string, DisplayLayout>> Entries => map;

    /// The layout saved for an output id, or null.
    public DisplayLayout? Get(string id) => map.TryGetValue(id, out var l) ? l : null;

    /// The first layout satisfying <paramref name="match"/>, or null.
    public DisplayLayout? Find(Func<DisplayLayout, bool> match) => map.Values.FirstOrDefault(match);

    /// A new set with <paramref name="id"/>'s layout replaced by <paramref name="layout"/>.
    public Layouts With(string id, DisplayLayout layout) => new(map.SetItem(id, layout));

    /// <summary>
    /// The counts match and every key is found in the other set, so the key sets are the same.
    /// Values compare by record equality, so a difference in any place makes the sets unequal.
    /// </summary>
    public bool Equals(Layouts? other)
        => other is not null
            && map.Count == other.map.Count
            && map.All(e => other.map.TryGetValue(e.Key, out var o) && o == e.Value);

    public override bool Equals(object? obj) => Equals(obj as Layouts);
    /// <summary>
    /// Equal sets always have equal counts, so the count is a hash that stays consistent with
    /// Equals. Sets of the same size all collide.
    /// </summary>
    public override int GetHashCode() => map.Count;
}

/// Serialises as a plain JSON object (output id → <see cref="DisplayLayout"/>),
/// and panel entries missing in older files come back as each new group's own
/// defaults.
internal sealed class LayoutsJson : JsonConverter<Layouts>
{
    public override Layouts Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        var all = Layouts.None;
        // A JSON null object yields an empty set. An id mapped to null gets a default layout
        // rather than a null entry.
        foreach (var (id, layout) in JsonSerializer.Deserialize<Dictionary<string, DisplayLayout>>(ref reader, options) ?? [])
            all = all.With(id, layout ?? new DisplayLayout());
        return all;
    }

    /// <summary>
    /// Serialising a plain dictionary rather than the Layouts itself keeps this converter from
    /// being invoked again on its own output.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, Layouts value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer,
            value.Entries.ToDictionary(e => e.Key, e => e.Value), options);
}
