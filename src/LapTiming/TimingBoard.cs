/*
 * Builds a frame of relative-tower data from a fixed table of sample rows. CreateRow turns each
 * sample entry into a RelativeRow and derives its in-pit flag, tyre letter and displayed pit
 * status, which comes from ScalePitStatus. BuildBoard uses BoardOptions to pick rows around the
 * focus row, then copies EmptyBoard with those rows and a converted track temperature. Equality
 * compares every scalar field and compares rows by content through FuelMath.SameRows, while the
 * hash uses only a few fields.
 */
using App.Fuel.Projection;
using Localization;
using RaceOverlay.Race;
using TwitchAuth;

namespace LapTiming;

/// <summary>
/// Everything the relative tower needs to paint for a frame.
/// </summary>
internal readonly partial record struct TimingBoard(int TrackTemp10, int Sof, int IncMine, int IncPenalty,
    int IncLimit, FuelQuantity Remaining, int Lap, int TotalLaps, bool LapsEstimated, SessionKind Session,
    FuelQuantity Length, RelativeRow[] Rows, int Ahead = 3, int Behind = 3, bool HasTyres = false,
    bool TeamRacing = false)
{
    private const int GoldClassColor = 0xFFD23F;
    private const int BlueClassColor = 0x33C3FF;
    /// <summary>
    /// Index in SampleRows of the only row created with isMe true. BuildBoard counts ahead and
    /// behind from this index, so reordering SampleRows must keep the focus row here.
    /// </summary>
    private const int FocusIndex = 5;

    /// <summary>
    /// Rows are listed top to bottom in tower order, so gaps are negative above the focus row and
    /// positive below it.
    /// </summary>
    private static readonly RelativeRow[] SampleRows =
    {
        CreateRow(1, Labels.MP(), Labels.PC(), 'A', 463, 87003, 4100, GoldClassColor, -96, LapRelation.Ahead,
            false, default, Trend.None, Labels.Pc(), Labels.Om()),
        CreateRow(9, Labels.PD(), Labels.Pd(), 'C', 386, 16706564, 1900, BlueClassColor, -71, LapRelation.Same,
            false, default, Trend.Losing, Labels.PE(), Labels.Os()),
        CreateRow(14, Labels.Pe(), Labels.PF(), 'C', 214, 16550439, 1600, BlueClassColor, -43,
            LapRelation.Behind, false, default, Trend.Gaining, Labels.Pf(), Labels.Oj()),
        CreateRow(2, Labels.MM(), Labels.PG(), 'A', 273, 87003, 2800, BlueClassColor, -21, LapRelation.Same,
            false, default, Trend.Gaining, Labels.Pf(), Labels.OR(), new PitStatus(PitKind.Stop, 0, 82)),
        CreateRow(6, Labels.MR(), Labels.Pg(), 'B', 305, 50946, 2000, BlueClassColor, -9, LapRelation.Same,
            false, new PitStatus(PitKind.Slow, 0, int.MinValue), Trend.Losing, Labels.PH(), Labels.Ok()),
        CreateRow(3, Labels.Ph(), Labels.PI(), 'B', 347, 50946, 2400, BlueClassColor, 0, LapRelation.Same,
            true, default, Trend.None, Labels.Pf(), Labels.OL()),
        CreateRow(4, Labels.Pi(), Labels.PJ(), 'B', 291, 50946, 2200, BlueClassColor, 8, LapRelation.Same,
            false, new PitStatus(PitKind.Out, 0, int.MinValue), Trend.Gaining, Labels.Pj(), Labels.Oq()),
        CreateRow(2, Labels.PK(), Labels.Pk(), 'A', 392, 87003, 3600, GoldClassColor, 19, LapRelation.Ahead,
            false, default, Trend.Losing, Labels.PL(), Labels.Ol()),
        CreateRow(7, Labels.Pl(), Labels.PM(), 'D', 126, 16550439, 1400, BlueClassColor, 44, LapRelation.Same,
            false, new PitStatus(PitKind.Live, 19, 121), Trend.Gaining, Labels.PL(), Labels.Os()),
        CreateRow(5, Labels.cd(), Labels.cb(), 'A', 326, 87003, 3400, BlueClassColor, 61, LapRelation.Same,
            false, default, Trend.Losing, Labels.Pm(), Labels.OR()),
        CreateRow(10, Labels.PN(), Labels.Pn(), 'B', 227, 50946, 1700, BlueClassColor, 83, LapRelation.Behind,
            false, default, Trend.Gaining, Labels.PO(), Labels.OL()),
    };

    /// <summary>
    /// The range 2..9 takes indices 2 through 8, seven rows with the focus row fourth, matching
    /// Ahead 3 and Behind 3. TrackTemp10 is in tenths, so 274 means 27.4.
    /// </summary>
    public static readonly TimingBoard EmptyBoard = new(274, 2600, 0, 17, 25,
        new FuelQuantity(QuantityKind.Seconds, 1450), 19, 40, true, SessionKind.Race,
        new FuelQuantity(QuantityKind.Seconds, 2700), SampleRows[2..9], 3, 3, true, false);

    /// <summary>
    /// Replaces the record's generated equality, which would compare the Rows arrays by reference,
    /// with a comparison of their contents.
    /// </summary>
    public bool Equals(TimingBoard other) =>
        EqualsFields(in other) && FuelMath.SameRows(Rows, other.Rows);

    public bool EqualsFields(in TimingBoard other) =>
        TrackTemp10 == other.TrackTemp10 && Sof == other.Sof &&
        IncMine == other.IncMine && IncPenalty == other.IncPenalty && IncLimit == other.IncLimit &&
        Remaining == other.Remaining && Lap == other.Lap &&
        TotalLaps == other.TotalLaps && LapsEstimated == other.LapsEstimated &&
        Session == other.Session && Length == other.Length &&
        Ahead == other.Ahead && Behind == other.Behind &&
        HasTyres == other.HasTyres && TeamRacing == other.TeamRacing;

    /// <summary>
    /// A null Rows array hashes as length zero.
    /// </summary>
    public override int GetHashCode() =>
        // Row contents are compared in Equals; avoid allocating combiners for every state check.
        System.HashCode.Combine(TrackTemp10, Sof, IncMine, Lap, TotalLaps,
            Rows?.Length ?? 0);

    /// <summary>
    /// Build a complete relative state. The options pick how many rows sit ahead of and behind the focus row.
    /// </summary>
    public static TimingBoard BuildBoard(BoardOptions options,
        UnitSystem units = UnitSystem.Metric)
    {
        var ordered = new List<RelativeRow>(SampleRows.Length);
        int taken = 0;
        // Walks upward from the focus row. When PitCarsShown is false, in-pit rows are skipped and
        // do not count toward AheadCount. Inserting at position 0 keeps tower order, so with
        // defaults indices 4, 3 and 2 end up as 2, 3, 4.
        for (int i = FocusIndex - 1; i >= 0 && taken < options.AheadCount; i--)
        {
            if (!options.PitCarsShown && SampleRows[i].InPit) continue;
            ordered.Insert(0, SampleRows[i]);
            taken++;
        }

        ordered.Add(SampleRows[FocusIndex]);
        taken = 0;
        // With the default BehindCount of 3 this takes indices 6, 7 and 8. When pit cars are
        // hidden, index 8 (the only Live pit row) is skipped and index 9 is taken instead.
        for (int i = FocusIndex + 1; i < SampleRows.Length && taken < options.BehindCount; i++)
        {
            if (!options.PitCarsShown && SampleRows[i].InPit) continue;
            ordered.Add(SampleRows[i]);
            taken++;
        }

        // Temperature is divided from tenths to degrees, converted with Units.Temperature,
        // multiplied back to tenths, and rounded half away from zero.
        return EmptyBoard with
        {
            Rows = ordered.ToArray(),
            Ahead = options.AheadCount,
            Behind = options.BehindCount,
            TrackTemp10 = (int)Math.Round(Units.Temperature(EmptyBoard.TrackTemp10 / 10.0, units) * 10,
                MidpointRounding.AwayFromZero),
        };
    }

    private static RelativeRow CreateRow(int number, string name, string car, char licenseLetter, int safetyRating,
        int licenseColor, int iRating, int classColor, int gapTenths, LapRelation relation, bool isMe = false,
        PitStatus pit = default, Trend trend = Trend.None, string? flag = null, string? brand = null,
        PitStatus? pitDisplay = null)
    {
        // Only a Live pit status counts as in the pit, and that is the flag the PitCarsShown
        // filter checks.
        bool inPit = pit.Kind == PitKind.Live;
        // The tyre letter cycles with the car number, so car 14 takes index 2.
        char tire = Labels.ov()[number % 3];
        // The gap is multiplied by ten before it is stored, so -96 becomes -960. When no
        // pitDisplay is given, it comes from ScalePitStatus.
        return new RelativeRow(number, name, car, licenseLetter, safetyRating, licenseColor, iRating, classColor,
            gapTenths * 10, relation, inPit, pit, isMe, trend, flag, tire, null, brand,
            pitDisplay ?? ScalePitStatus(pit));
    }

    internal static PitStatus ScalePitStatus(PitStatus status)
    {
        // These kinds have no displayed pit status.
        if (status.Kind is PitKind.None or PitKind.Slow or PitKind.Tow)
        {
            return default;
        }

        // Live and Stop keep their kind, have the lap cleared, and have tenths divided by 3 with
        // truncation. For example, Live 19, 121 becomes Live 0, 40.
        if (status.Kind != PitKind.Out)
        {
            PitStatus scaled = status;
            scaled.Lap = 0;
            scaled.Tenths = status.Tenths / 3;
            return scaled;
        }

        // Out becomes Stop with a third of its time, unless Tenths is int.MinValue, which gives
        // default. Every Out row in the sample table uses int.MinValue.
        return status.Tenths != int.MinValue
            ? new PitStatus(PitKind.Stop, 0, status.Tenths / 3)
            : default;
    }
}
