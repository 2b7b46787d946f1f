using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RaceOverlay.App;

/// <summary>Fuel strategy options.</summary>
public sealed record FuelOptions
{
	////   ORDER

	/// <summary>
	/// The cells, highest row first, read left to right at each height.
	/// <para>
	/// A comma-separated list of field names.  Fields left out are appended
	/// after those given, in the order of <see cref="Words"/>.
	/// </para>
	///
	/// <para>
	/// See also <see cref="Words"/> for the fields valid in an order.
	/// </para>
	/// </summary>
	public string Order { get; init; } = DefaultOrder;

	/// <summary>Fuel margin used in the calculations.</summary>
	public double Margin { get; init; } = 0.5;

	/// <summary>Laps used for the rolling consumption average.</summary>
	public int AverageLaps { get; init; } = 5;

	/// <summary>How the numbers update — <c>Live</c> or <c>OncePerLap</c>.</summary>
	public string UpdateNumbers { get; init; } = Live;

	/// <summary>Whether the fuel level is shown.</summary>
	public bool FuelLevel { get; init; } = true;

	/// <summary>Whether the laps in the race are shown.</summary>
	public bool LapsInRace { get; init; } = true;

	/// <summary>Whether the last lap is shown.</summary>
	public bool LastLap { get; init; } = true;

	/// <summary>Whether the stops are shown.</summary>
	public bool Stops { get; init; } = true;

	/// <summary>Whether the average is shown.</summary>
	public bool Average { get; init; } = true;

	/// <summary>Whether the laps to go are shown.</summary>
	public bool LapsRemain { get; init; } = true;

	/// <summary>Whether the refuel is shown.</summary>
	public bool Refuel { get; init; } = true;

	/// <summary>Whether the fuel at the end is shown.</summary>
	public bool FuelAtEnd { get; init; } = true;

	////   EXTRA LAPS

	/// <summary>Whether extra laps are shown at all.</summary>
	public bool ExtraLaps { get; init; } = true;

	/// <summary>How many extra laps are offered.</summary>
	public int ExtraLapsCount { get; init; } = 2;

	/// <summary>Whether the extra laps show as what to add.</summary>
	public bool ExtraLapsAdd { get; init; } = true;

	/// <summary>Whether the extra laps show as the total.</summary>
	public bool ExtraLapsTotal { get; init; } = true;

	/// <summary>Whether the needed average is shown.</summary>
	public bool NeededAverage { get; init; } = true;

	/// <summary>Whether each label is shown above its value.</summary>
	public bool Captions { get; init; } = true;

	/// <summary>Whether the fuel tank bar is shown.</summary>
	public bool TankBar { get; init; }

	/// <summary>Whether the pit light is shown.</summary>
	public bool PitLight { get; init; }

	/// <summary>Whether the stint laps are shown.</summary>
	public bool StintLaps { get; init; }

	/// <summary><c>Selected</c> or <c>Plan</c>.</summary>
	public string FuelAtEndMode { get; init; } = Selected;

	/// <summary>Whether the refuel screen is shown.</summary>
	public bool RefuelScreen { get; init; }

	////   PRESENTATION

	/// <summary><c>Classic</c> or <c>Table</c>.</summary>
	public string Layout { get; init; } = Classic;

	/// <summary>The field names valid in an order.</summary>
	public static readonly string[] Words =
	{
		"FuelLevel", "LapsInRace", "LastLap", "Stops", "Average",
		"LapsRemain", "Refuel", "FuelAtEnd", "StintLaps"
	};

	/// <summary>
	/// These are the texts the string options hold and are compared against.
	/// </summary>
	public const string Live = "Live";
	public const string OncePerLap = "OncePerLap";
	public const string Plan = "Plan";
	public const string Selected = "Selected";
	public const string Classic = "Classic";
	public const string Table = "Table";

	/// <summary>
	/// Holds the same names in the same order as Words, so an order naming no valid field
	/// normalizes to this.
	/// </summary>
	public const string DefaultOrder = "FuelLevel,LapsInRace,LastLap,Stops,Average,LapsRemain,Refuel,FuelAtEnd,StintLaps";

	/// <summary>
	/// The default order, packed four bits a place with the first field in the low bits.
	/// <para>
	/// <see cref="DefaultOrder"/> in packed form.  <see cref="FieldAt"/>
	/// recovers the field at a place; <see cref="Words"/> gives its name.
	/// </para>
	/// </summary>
	public const long DefaultPacked = 36344967696L;

	/// <summary>
	/// Read an order and pack the fields it names, first first, four bits a place.
	/// Unknown and repeated names are skipped; fields not named follow in the
	/// order of <see cref="Words"/>.
	/// </summary>
	public static long PackOrder(string order)
	{
		long packed = 0;
		int count = 0;
		// One bit per Words index, set for each field already placed.
		uint shown = 0;
		// The split yields ranges into the original string, which FindField slices again.
		foreach (var word in order.AsSpan().Split(','))
		{
			var index = FindField(order, word);
			// A name already placed is skipped, so each field holds exactly one place. An empty or
			// unknown entry gives -1 and is skipped too.
			if (index < 0 || (shown & 1 << index) != 0)
				continue;
			shown |= (uint)(1 << index);
			// Each place takes four bits, place 0 in the lowest. The nine fields need indices 0 to
			// 8, so at most 36 bits of the long are used. For example, "Stops,fuellevel" puts 3 at
			// place 0 and 0 at place 1, then 1, 2, 4, 5, 6, 7 and 8 after them.
			packed |= (long)index << (4 * count++);
		}
		// Fields the text left out fill the remaining places in Words order, so the result always
		// holds all nine.
		for (var i = 0; i < Words.Length; i++)
			if ((shown & 1 << i) == 0)
				packed |= (long)i << (4 * count++);
		return packed;

		static int FindField(string text, Range range)
		{
			// Spaces around a name are ignored and the match ignores case, so " stops" finds
			// Stops.
			var span = text.AsSpan()[range].Trim();
			for (var i = Words.Length; --i >= 0;)
				if (span.Equals(Words[i].AsSpan(), System.StringComparison.OrdinalIgnoreCase))
					return i;
			return -1;
		}
	}

	/// <summary>The field at a place, from the highest.</summary>
	public static int FieldAt(long packed, int place) =>
		(int)(packed >> 4 * place & 0xF);

	/// <summary>
	/// Write an order in full, every field once.
	/// <para>
	/// Fields the order does not name are appended, so an order that names
	/// none comes back as <c>DefaultOrder</c>.
	/// </para>
	/// </summary>
	public static string NormalizeOrder(string order) =>
		Join(PackOrder(order));

	/// <summary>
	/// The order with a field moved, from its place to <paramref name="to"/>, 0 the
	/// highest, clamped to the last.
	/// </summary>
	public static string Moved(string order, int field, int to)
	{
		var packed = PackOrder(order);
		var fields = Enumerable.Range(0, Words.Length)
			.Select(p => FieldAt(packed, p))
			.ToList();
		// Every field is in the list once, so removing it leaves eight. Inserting at 8 puts the
		// field last, and a larger value of to is clamped there.
		fields.Remove(field);
		fields.Insert(System.Math.Clamp(to, 0, fields.Count), field);
		return string.Join(',', fields.Select(f => Words[f]));
	}

	/// <summary>Write a packed order as a comma-separated list of names.</summary>
	static string Join(long packed) =>
		string.Join(',', Enumerable.Range(0, Words.Length)
			.Select(p => Words[FieldAt(packed, p)]));
}

/// <summary>
/// The fuel strategy's reader.
/// <para>
/// Translates the older <c>ExtraLapsShow</c> setting when neither
/// <c>ExtraLapsAdd</c> nor <c>ExtraLapsTotal</c> is stored.
/// </para>
/// </summary>
internal sealed class FuelJson : JsonConverter<FuelOptions>
{
	public override FuelOptions Read(ref Utf8JsonReader reader, System.Type type, JsonSerializerOptions options)
	{
		// Parsing into an element lets the object be read twice: once into the record and once to
		// look for ExtraLapsShow.
		var element = JsonElement.ParseValue(ref reader);
		var options1 = JsonSerializer.Deserialize<FuelOptions>(element, options);

		// Once either newer key is stored, ExtraLapsShow is ignored even if it is present.
		if (options1 == null || element.EnumerateObject().Any(p => Is(p, nameof(FuelOptions.ExtraLapsAdd))
			|| Is(p, nameof(FuelOptions.ExtraLapsTotal))))
		{
			return options1!;
		}

		string show = null;
		// The loop does not break, so the last ExtraLapsShow wins. A value that is not a string
		// counts as absent.
		foreach (var p in element.EnumerateObject())
			if (Is(p, "ExtraLapsShow"))
				show = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : null;

		// Neither newer key was stored, so both keep their default of true. "Add" turns off the
		// total, "Total" turns off the add, and any other value shows both.
		return string.Equals(show, "Add", System.StringComparison.OrdinalIgnoreCase)
			? options1 with { ExtraLapsTotal = false }
			: string.Equals(show, "Total", System.StringComparison.OrdinalIgnoreCase)
				? options1 with { ExtraLapsAdd = false }
				: options1;
	}

	/// <summary>
	/// ExtraLapsShow has no property on the record, so it is never written back.
	/// </summary>
	public override void Write(Utf8JsonWriter writer, FuelOptions value, JsonSerializerOptions options) =>
		JsonSerializer.Serialize(writer, value, options);

	/// <summary>
	/// Names compare ignoring case, whatever naming the serializer options use.
	/// </summary>
	static bool Is(JsonProperty p, string name) =>
		string.Equals(p.Name, name, System.StringComparison.OrdinalIgnoreCase);
}

/// <summary>Track map display options.</summary>
public sealed record TrackMapOptions
{
	/// <summary>Show other cars' dots.</summary>
	public bool OtherCars { get; init; } = true;

	/// <summary>Other cars' label: <c>None</c>, <c>CarNumber</c> or <c>ClassPosition</c>.</summary>
	public string Labels { get; init; } = NoLabels;

	/// <summary>Scale for dots and their labels.</summary>
	public double DotSize { get; init; } = 1;

	/// <summary>Show the legend.</summary>
	public bool Legend { get; init; } = true;

	/// <summary>Allow downloads of OpenStreetMap data.</summary>
	public bool OsmDownloads { get; init; } = true;

	/// <summary>Warn when your car runs off track.</summary>
	public bool OffTrackWarning { get; init; } = true;

	/// <summary>Rotation: <c>NorthUp</c>, <c>Auto</c>, <c>90</c>, <c>180</c> or <c>270</c>.</summary>
	public string Rotate { get; init; } = NorthUp;

	/// <summary>Line weight: <c>Thin</c>, <c>Normal</c> or <c>Thick</c>.</summary>
	public string Line { get; init; } = Normal;

	/// <summary>Draw the sector boundaries on the track outline.</summary>
	public bool SectorLines { get; init; } = true;

	/// <summary>Draw the corner names along the track outline.</summary>
	public bool CornerNames { get; init; } = true;

	/// <summary>No other-car label.</summary>
	public const string NoLabels = "None";

	/// <summary>Other-car label showing the racing number.</summary>
	public const string CarNumber = "CarNumber";

	/// <summary>Other-car label showing the class position.</summary>
	public const string ClassPosition = "ClassPosition";

	/// <summary>North up.</summary>
	public const string NorthUp = "NorthUp";

	/// <summary>Rotate with your own heading.</summary>
	public const string RotateAuto = "Auto";

	/// <summary>Rotate 90°.</summary>
	public const string Rotate90 = "90";

	/// <summary>Rotate 180°.</summary>
	public const string Rotate180 = "180";

	/// <summary>Rotate 270°.</summary>
	public const string Rotate270 = "270";

	/// <summary>Thin line.</summary>
	public const string Thin = "Thin";

	/// <summary>Normal line.</summary>
	public const string Normal = "Normal";

	/// <summary>Thick line.</summary>
	public const string Thick = "Thick";
}
