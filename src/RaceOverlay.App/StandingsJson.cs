using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RaceOverlay.App;

/// <summary>
/// Converts flat standings layouts into the sectioned shape. An object
/// with none of the Race / Practice / Spectating keys is the race layout
/// itself. A missing Spectating section is filled from the race layout,
/// showing sector times. A Practice section without SectorLap takes the
/// practice default.
/// </summary>
internal sealed class StandingsJson : JsonConverter<StandingsOptions>
{
    public override StandingsOptions? Read(
        ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        var element = JsonElement.ParseValue(ref reader);
        var options0 = JsonSerializer.Deserialize<StandingsOptions>(element, options);
        if (options0 is null) return null;

        var value = options0;
        bool unsectioned = !element.EnumerateObject().Any(p => Is(p, "Race")
            || Is(p, "Practice") || Is(p, "Spectating"));

        if (unsectioned)
        {
            // The same flat object is read again as a layout and becomes the race section.
            var race = JsonSerializer.Deserialize<StandingsLayout>(element, options)!;
            value = value with { Race = race };
        }

        // Without a Spectating section, the race layout is copied over,
        // showing sector times
        var spectating = element.EnumerateObject().Any(p => Is(p, "Spectating"));
        // This runs after the flat layout becomes Race, so a flat object also yields a Spectating
        // copy.
        if (!spectating)
        {
            value = value with
            {
                Spectating = value.Race is { } raceLayout
                    ? raceLayout with { Sectors = "Times" }
                    : null
            };
        }

        // A practice section without a SectorLap key takes the practice
        // default
        var practice = element.EnumerateObject().FirstOrDefault(p => Is(p, "Practice")).Value;
        // This checks the raw JSON rather than the read value, because a SectorLap that was left
        // out cannot be told apart from one written with its default.
        if (practice.ValueKind == JsonValueKind.Object && !practice.EnumerateObject()
            .Any(p => Is(p, "SectorLap")) && value.Practice is { } sectorless)
            value = value with { Practice = sectorless with
            {
                SectorLap = StandingsLayout.PracticeDefaults.SectorLap
            } };

        return value;
    }

    public override void Write(
        Utf8JsonWriter writer, StandingsOptions value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value, options);

    /// <summary>
    /// Section keys match regardless of case.
    /// </summary>
    private static bool Is(JsonProperty p, string name) =>
        string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase);
}

public sealed record LapTimesOptions
{
    public bool Last { get; init; } = true;
    public bool Best { get; init; } = true;
    public bool Predicted { get; init; } = true;
}

public sealed record LapHistoryOptions
{
    public const int MinRows = 5;
    public const int MaxRows = 20;

    public int Rows { get; init; } = 8;
    public bool ToBest { get; init; } = true;
    public bool Fuel { get; init; } = true;
}

public sealed record StintsOptions
{
    public const string DefaultOrder =
        "Pos,Number,Name,Stint,Started,StartTime,Last,BoxIn";

    // The number of columns.
    public const int Count = 8;
    private static readonly string[] Words = Enum.GetNames<StintsColumn>();

    /// <summary>
    /// Reads the order into the given columns, one per column.
    /// </summary>
    public static void Places(string order, Span<StintsColumn> columns) =>
        ColumnOrder.Places(order, Words, MemoryMarshal.Cast<StintsColumn, int>(columns));

    /// <summary>
    /// Places, into a new array.
    /// </summary>
    public static StintsColumn[] Places(string order)
    {
        // Count must equal the number of StintsColumn names, or Places writes past the array.
        var places = new StintsColumn[Count];
        Places(order, places);
        return places;
    }

    /// <summary>
    /// The given order with stray and duplicate names dropped and
    /// missing ones inserted in their place.
    /// </summary>
    public static string NormalizeOrder(string order) =>
        ColumnOrder.Normalized(order, Words);

    /// <summary>
    /// The order with a column moved: to clamps into place, and the
    /// names shift on either side to fit.
    /// </summary>
    public static string Moved(string order, int column, int to) =>
        ColumnOrder.Moved(order, Words, column, to);

    /// <summary>
    /// Rows shown for the player's class and for the other classes.
    /// </summary>
    public int ClassRows { get; init; } = 8;
    public int OtherRows { get; init; }

    /// <summary>
    /// Show each driver's start time.
    /// </summary>
    public bool StartTime { get; init; } = true;

    /// <summary>
    /// Show the box-in column.
    /// </summary>
    public bool BoxIn { get; init; } = true;

    /// <summary>
    /// Width of the name column.
    /// </summary>
    public int NameWidth { get; init; } = 142;

    public bool Stint { get; init; } = true;
    public bool Started { get; init; } = true;
    public bool Last { get; init; } = true;

    /// <summary>
    /// Column layout as a comma-separated list of column names.
    /// </summary>
    public string Order { get; init; } = DefaultOrder;
}

/// <summary>
/// Parsing of comma-separated column orders.
/// </summary>
internal static class ColumnOrder
{
    /// <summary>
    /// Fills columns with the indexes of the order's names: unknown and
    /// duplicate names are dropped, missing ones inserted.
    /// </summary>
    public static void Places(string order, ReadOnlySpan<string> words, Span<int> columns)
    {
        int placed = 0;
        int count = words.Length;
        uint set = 0;
        var span = order.AsSpan();
        foreach (var item in span.Split(','))
        {
            var name = span[item].Trim();
            int i = count;
            // Searches from the last word down and leaves i at -1 when nothing matches.
            while (i-- > 0 && !name.Equals(words[i], StringComparison.OrdinalIgnoreCase)) {}
            // The bit set holds one bit per word, so words may number at most 32. A name seen a
            // second time is skipped here.
            if (i < 0 || (set & 1u << i) != 0) continue;
            set |= 1u << i;
            columns[placed++] = i;
        }
        // Missing columns go right after their predecessor, the first
        // one at the front.
        for (int next = 0; next < count; next++)
        {
            if ((set & 1u << next) != 0) continue;
            int at = 0;
            if (next > 0)
                while (columns[at++] != next - 1) {}
            int end = placed;
            // The copy shifts the tail right by one, and Span.CopyTo copies overlapping ranges
            // correctly. It stays in bounds because placed is below count while a column is
            // missing.
            columns[at..end].CopyTo(columns[(at + 1)..]);
            columns[at] = next;
            placed++;
        }
    }

    private static int[] Places(string order, string[] words)
    {
        var places = new int[words.Length];
        Places(order, words, places);
        return places;
    }

    public static string Normalized(string order, string[] words) =>
        string.Join(',', Places(order, words).Select(c => words[c]));

    public static string Moved(string order, string[] words, int column, int to)
    {
        var places = Places(order, words).ToList();
        // Removes the column id, not a position. The clamp then uses the shorter list, so with
        // A,B,C and column 0 moved to 5, the result is B,C,A.
        places.Remove(column);
        places.Insert(Math.Clamp(to, 0, places.Count), column);
        return string.Join(',', places.Select(c => words[c]));
    }
}
