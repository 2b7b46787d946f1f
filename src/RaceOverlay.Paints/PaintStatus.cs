/*
 * Maps a paint status to its user-facing label, pluralising participant counts and reporting those
 * that gave up separately when any did.
 */
namespace RaceOverlay.Paints;

public readonly record struct PaintStatus(PaintKind Kind, int Count = 0, int GaveUp = 0)
{
    /// <summary>
    /// With GaveUp 2 and Count 1 this reads "Done — 1 participant, 2 gave up before its result";
    /// with Count 0 only the gave-up part shows.
    /// </summary>
    public string Text => Kind switch
    {
        PaintKind.Off => "Off",
        PaintKind.Waiting => "Waiting…",
        PaintKind.OfficialApp => "Official app in use",
        PaintKind.Working => "Working…",
        PaintKind.Done when GaveUp > 0 => Count > 0
            ? $"Done — {Count} participant{(Count == 1 ? "" : "s")}, {GaveUp} gave up before its result"
            : $"{GaveUp} participant{(GaveUp == 1 ? "" : "s")} gave up before its result",
        PaintKind.Done => Count == 0 ? "No participant results" : $"Done — {Count} participant{(Count == 1 ? "" : "s")}",
        PaintKind.Unreachable => "Event unreachable",
        PaintKind.DiskProblem => "Can't save — check the disk",
        _ => "—"
    };
}
