using App.Fuel.Projection;
using LapTiming;
using RaceOverlay.Race;

namespace RaceOverlay.Rendering;

/// <summary>The figures an info bar's readouts are drawn from: the session's, from the board, and the race's own.</summary>
internal readonly record struct RaceSnapshot(SessionKind Session, FuelQuantity Remaining, int Lap, int TotalLaps, bool LapsEstimated,
    int TrackTemp10, int Sof, (int Mine, int Penalty, int Limit) Incidents, RaceStats Stats)
{
    /// <summary>
    /// Incidents here always come from the board; the race figures only travel as Stats.
    /// </summary>
    public static RaceSnapshot FromState(in TimingBoard view, in RaceStats bar) =>
        new(view.Session, view.Remaining, view.Lap, view.TotalLaps, view.LapsEstimated, view.TrackTemp10, view.Sof,
            (view.IncMine, view.IncPenalty, view.IncLimit), bar);

    /// <summary>The standings' figures; the race figures' incidents, when they carry some, stand before the board's.</summary>
    public static RaceSnapshot FromStatusWithIncidents(in TeamCatalog view, in RaceStats bar) =>
        new(view.Session, view.Remaining, view.Lap, view.TotalLaps, view.LapsEstimated, view.TrackTemp10, view.Sof,
            bar.Incidents ?? (view.IncMine, view.IncPenalty, view.IncLimit), bar);
}
