namespace RaceOverlay.App;

using System;

/// <summary>
/// Which standings columns show and how many rows show, per session type.
/// </summary>
public sealed record StandingsLayout {
    /// <summary><see cref="ClassRows" /> and <see cref="OtherRows" /> take
    /// this value to show every car.</summary>
    public const int AllRows = 64;

    /// <summary>AllRows when the input says all, else the value clamped to the slide control's range.</summary>
    public static int Rows(int v, int min, int max) => v == AllRows ? AllRows : Math.Clamp(v, min, max);

    /// <summary>Practice defaults: sector times of the fastest lap, with no positions gained and no
    /// iRating gain.</summary>
    public static readonly StandingsLayout PracticeDefaults = new() { Sectors = "Times", SectorLap = "Fastest", Gained = false, IRatingGain = false };

    /// <summary>Spectating defaults: sector times shown.</summary>
    public static readonly StandingsLayout SpectatingDefaults = new() { Sectors = "Times" };

    /// <summary>
    /// "Off" hides sectors; the practice and spectating defaults set "Times".
    /// </summary>
    public string Sectors { get; init; } = "Off";
    public string SectorLap { get; init; } = "Last";
    public bool Dif { get; init; } = false;
    /// <summary>Class rows shown, or AllRows for the whole class.</summary>
    public int ClassRows { get; init; } = 8;
    /// <summary>Rows of other classes shown, or AllRows for every other car.</summary>
    public int OtherRows { get; init; } = 3;
    /// <summary>Leading rows drawn accented.</summary>
    public int TopRows { get; init; } = 1;
    public bool Flags { get; init; } = true;
    public bool Logos { get; init; } = true;
    public bool Licence { get; init; } = true;
    public bool IRating { get; init; } = true;
    public bool IRatingGain { get; init; } = true;
    public bool Gained { get; init; } = true;
    public bool Interval { get; init; } = true;
    public bool Best { get; init; } = true;
    public bool FastestBadge { get; init; } = false;
    public bool Last { get; init; } = true;
    public bool SessionFlags { get; init; } = true;
    [System.Text.Json.Serialization.JsonConverter(typeof(TyresJson))] public bool Tyres { get; init; } = true;
    /// <summary>Endurance crew cars' second driver, under their name.</summary>
    public bool TeamDriver { get; init; } = true;
    /// <summary>Endurance crew cars' second name, replacing the driver.</summary>
    public bool TeamName { get; init; } = true;
    /// <summary>iRacing's pit box, right of the car number.</summary>
    public bool Box { get; init; } = false;
}

/// <summary>
/// All standings settings, with a layout per session type.
/// </summary>
public sealed record StandingsOptions {
    public StandingsLayout Race { get; init; } = new();
    /// <summary>
    /// Shares the static defaults. The records are init-only, so a change needs with, which copies
    /// rather than touching the shared instance.
    /// </summary>
    public StandingsLayout Practice { get; init; } = StandingsLayout.PracticeDefaults;
    public StandingsLayout Spectating { get; init; } = StandingsLayout.SpectatingDefaults;
    /// <summary>Column order, comma separated.</summary>
    public string Order { get; init; } = DefaultOrder;
    /// <summary>
    /// Holds 17 names, the value of Count; adding a column means changing both.
    /// </summary>
    public const string DefaultOrder = "Pos,Gained,Number,Flags,Name,Box,Logos,Licence,IRating,Tyres,Gap,Interval,Best,Last,FastestBadge,Sectors,Dif";
    /// <summary>Number of columns in the default order.</summary>
    public const int Count = 17;

    /// <summary>
    /// Indexed in enum declaration order. The cast in Places needs StandingsColumn to keep an
    /// int-sized underlying type.
    /// </summary>
    static readonly string[] Words = Enum.GetNames<StandingsColumn>();

    /// <summary>Fills <paramref name="columns" /> with the place of each <see cref="StandingsColumn" />
    /// under <paramref name="order" />.</summary>
    public static void Places(string order, Span<StandingsColumn> columns) =>
        ColumnOrder.Places(order, Words, System.Runtime.InteropServices.MemoryMarshal.Cast<StandingsColumn, int>(columns));

    /// <summary>
    /// Sized by Count, so one entry per column in the default order.
    /// </summary>
    public static StandingsColumn[] Places(string order) { var all = new StandingsColumn[Count]; Places(order, all); return all; }

    /// <summary>Order normalized against the StandingsColumn names.</summary>
    public static string NormalizeOrder(string order) => ColumnOrder.Normalized(order, Words);

    /// <summary>Order with its <paramref name="column" />th column moved to <paramref name="to" />.</summary>
    public static string Moved(string order, int column, int to) => ColumnOrder.Moved(order, Words, column, to);

    /// <summary>The spectating layout the settings pick: driving, racing, practicing, or the shared one.</summary>
    public const string DrivingLayout = "Driving", RaceLayout = "Race", PracticeLayout = "Practice";
    /// <summary>
    /// Settings choices in display order; Spectating comes first here but maps to index 2 in
    /// SpectatorLayoutIn.
    /// </summary>
    internal static readonly string[] SpectatorLayouts = [SpectatingLayout, DrivingLayout, RaceLayout, PracticeLayout];
    public string SpectatorLayout { get; init; } = SpectatingLayout;
    public const string SpectatingLayout = "Spectating";

    /// <summary>SpectatorLayout, or the layout picked by whether the current session is a race or not.</summary>
    public int SpectatorLayoutIn(bool race) => SpectatorLayout switch {
        DrivingLayout => race ? 0 : 1,
        RaceLayout => 0,
        PracticeLayout => 1,
        _ => 2,
    };

    /// <summary>
    /// 0 and 1 match SpectatorLayoutIn; 2 and any other index fall to Spectating.
    /// </summary>
    public StandingsLayout LayoutAt(int index) => index switch { 0 => Race, 1 => Practice, _ => Spectating };

    public string Qualifying { get; init; } = "Show";
    public int ShowAfter { get; init; } = 0;

    /// <summary>Default width of the name column.</summary>
    public const int DefaultNameWidth = 142;
    /// <summary>The slide control's range for <see cref="NameWidth" />.</summary>
    public const int MinNameWidth = 100, MaxNameWidth = 400;
    public int NameWidth { get; init; } = DefaultNameWidth;

    public bool TopBar { get; init; } = true;
    public string Top1 { get; init; } = "Session";
    public string Top2 { get; init; } = "TimeLeft";
    public string Top3 { get; init; } = "Laps";
    public string Top4 { get; init; } = "TrackTemp";
    public string Top5 { get; init; } = "Sof";
}

/// <summary>
/// Reads a boolean or a string, where <c>"Off"</c> is false and any other value true.
/// </summary>
internal sealed class TyresJson : System.Text.Json.Serialization.JsonConverter<bool> {
    /// <summary>
    /// A string reads as false only when it is "Off", in any letter case; every other string reads
    /// as true, even an empty one. A false token is false, and any other token reads as true.
    /// </summary>
    public override bool Read(ref System.Text.Json.Utf8JsonReader reader, Type type, System.Text.Json.JsonSerializerOptions options) =>
        reader.TokenType switch {
            System.Text.Json.JsonTokenType.String => !string.Equals(reader.GetString(), "Off", StringComparison.OrdinalIgnoreCase),
            System.Text.Json.JsonTokenType.False => false,
            _ => SkipTrue(ref reader),
        };

    /// <summary>
    /// Skip moves past a whole object or array, leaving the reader on its last token as a converter
    /// must; for a single token it does nothing.
    /// </summary>
    static bool SkipTrue(ref System.Text.Json.Utf8JsonReader reader) { reader.Skip(); return true; }

    /// <summary>
    /// Always writes a boolean, so a string read as "Off" or "Times" saves back as false or true.
    /// </summary>
    public override void Write(System.Text.Json.Utf8JsonWriter writer, bool value, System.Text.Json.JsonSerializerOptions options) =>
        writer.WriteBooleanValue(value);
}
