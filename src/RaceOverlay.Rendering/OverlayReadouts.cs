/*
 * Holds the five readout choices of an overlay's info bar as an immutable value, built either from
 * fixed presets or from option words parsed by ReadoutFormatter. Words past the end of the array
 * become Readout.Empty, so passing fewer than five words leaves the trailing slots empty. Record
 * equality lets Difference return the current set only when some slot has changed.
 */
using RaceOverlay.App;
using RaceOverlay.Overlay;

namespace RaceOverlay.Rendering;

/// <summary>
/// The five readout slots of an overlay's info bar.
/// </summary>
internal readonly record struct OverlayReadouts(
    Readout Slot1 = Readout.Empty,
    Readout Slot2 = Readout.Empty,
    Readout Slot3 = Readout.Empty,
    Readout Slot4 = Readout.Empty,
    Readout Slot5 = Readout.Empty)
{
    public const int FieldCount = 5;

    public static readonly OverlayReadouts SessionPreset = new(Readout.Session, Readout.TimeLeft, Readout.Laps, Readout.TrackTemp, Readout.Sof);
    public static readonly OverlayReadouts TrackPreset = new(Readout.TrackTemp, Readout.Sof, Readout.Incidents, Readout.TimeLeft, Readout.Empty);
    public static readonly OverlayReadouts LapsPreset = new(Readout.Laps, Readout.Session, Readout.Empty, Readout.Empty, Readout.Empty);

    /// <summary>
    /// Indexes are zero-based, and any index outside 0 to 4, including a negative one, yields
    /// Readout.Empty instead of throwing.
    /// </summary>
    public Readout this[int index] => index switch
    {
        0 => Slot1,
        1 => Slot2,
        2 => Slot3,
        3 => Slot4,
        4 => Slot5,
        _ => Readout.Empty,
    };

    public bool Any =>
        Slot1 != Readout.Empty || Slot2 != Readout.Empty || Slot3 != Readout.Empty ||
        Slot4 != Readout.Empty || Slot5 != Readout.Empty;

    public static OverlayReadouts FromWords(params string[] words)
    {
        return new OverlayReadouts(At(0), At(1), At(2), At(3), At(4));

        // Only the upper bound needs checking here, because the indices are fixed at 0 to 4. For
        // example, the relative options pass four words, so index 4 >= 4 gives the fifth slot
        // Readout.Empty.
        Readout At(int index) =>
            index >= words.Length ? Readout.Empty : ReadoutFormatter.ParseReadout(words[index], Readout.Empty);
    }

    public static OverlayReadouts FromStandings(StandingsOptions options)
    {
        // Here default zeroes every slot instead of applying the Readout.Empty parameter defaults,
        // which take effect only through a constructor call.
        if (!options.TopBar) return default;
        return FromWords(options.Top1, options.Top2, options.Top3, options.Top4, options.Top5);
    }

    public static OverlayReadouts FromRelativeTop(RelativeOptions options) =>
        FromWords(options.Top1, options.Top2, options.Top3, options.Top4);

    public static OverlayReadouts FromRelativeBottom(RelativeOptions options) =>
        FromWords(options.Bottom1, options.Bottom2, options.Bottom3, options.Bottom4);

    /// <summary>The first value when it differs from the second, otherwise null.</summary>
    public static OverlayReadouts? Difference(OverlayReadouts current, OverlayReadouts previous) =>
        current == previous ? null : current;
}
