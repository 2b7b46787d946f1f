using RaceOverlay.Telemetry;

namespace LapTiming;

/// <summary>
/// Times each car's three sectors from its position samples: the crossing of a split or the line is
/// interpolated between two samples. Keeps per car the latest time of each sector, the sectors of its
/// last full lap and of its fastest lap, and the best sector per car and per class; a lap that touched
/// pit road sets no best.
/// </summary>
internal sealed class SectorTracker
{
    private const int Count = 3;

    // The lap fractions where sectors two and three start.
    private double one = SectorSplits.DefaultFirstSplit, two = SectorSplits.DefaultSecondSplit;

    // Per car: the sector under way and when it began (NaN when its start was not seen).
    private int[] sector = [];
    private double[] sectorStart = [];
    private bool[] pitLap = [];
    private double[] simBest = [];

    // Per car, Count seconds each (NaN = none): this lap, the latest of each sector, the last full lap, the fastest lap,
    // the best of each sector.
    private double[] current = [], latest = [], completed = [], fastest = [], personalBest = [];

    // Per class, Count seconds each.
    private double[] classBest = [];

    public void Allocate(int cars)
    {
        sector = new int[cars];
        sectorStart = new double[cars];
        pitLap = new bool[cars];
        simBest = new double[cars];
        current = new double[cars * Count];
        latest = new double[cars * Count];
        completed = new double[cars * Count];
        fastest = new double[cars * Count];
        personalBest = new double[cars * Count];
        ResetArrays();
    }

    public void ResetArrays()
    {
        Array.Fill(sector, -1);
        Array.Fill(sectorStart, double.NaN);
        Array.Clear(pitLap);
        Array.Fill(simBest, double.NaN);
        Array.Fill(current, double.NaN);
        Array.Fill(latest, double.NaN);
        Array.Fill(completed, double.NaN);
        Array.Fill(fastest, double.NaN);
        Array.Fill(personalBest, double.NaN);
        Array.Fill(classBest, double.NaN);
    }

    /// <summary>Takes the split points of the session's track and makes room for its classes.</summary>
    public void UpdateClassSectors(IReadOnlyList<SectorEntry>? sectors, RaceSnapshot roster)
    {
        (one, two) = SectorSplits.ComputeSplitPoints(sectors);
        if (classBest.Length != roster.Classes.Length * Count)
        {
            classBest = new double[roster.Classes.Length * Count];
            Array.Fill(classBest, double.NaN);
        }
    }

    /// <summary>The sim's best lap of the car: when it improves, the last full lap was that lap and becomes the fastest.</summary>
    public void UpdateLapTime(int car, double bestLapTime)
    {
        if ((uint)car >= (uint)simBest.Length || !(bestLapTime > 0) || bestLapTime >= simBest[car])
            return;
        double lap = Sum(completed, car);
        if (Math.Abs(lap - bestLapTime) < 0.5)
        {
            simBest[car] = bestLapTime;
            completed.AsSpan(car * Count, Count).CopyTo(fastest.AsSpan(car * Count, Count));
        }
    }

    /// <summary>Forgets the start of the sector under way: it cannot be timed.</summary>
    public void ClearLap(int car)
    {
        if ((uint)car < (uint)sectorStart.Length)
            sectorStart[car] = double.NaN;
    }

    /// <summary>A lap that touches pit road sets no best.</summary>
    public void MarkPitLap(int car, bool onPitRoad)
    {
        if (onPitRoad && (uint)car < (uint)pitLap.Length)
            pitLap[car] = true;
    }

    /// <summary>Times the splits and the line the car crossed between two samples (positions in laps plus fraction).</summary>
    public void ProcessSectors(int car, int classIndex, double fromPos, double toPos, double fromTime, double toTime, bool onPitRoad, bool wasOnPitRoad)
    {
        if ((uint)car >= (uint)sector.Length || !(toPos > fromPos))
            return;
        for (double lap = Math.Floor(fromPos); lap <= toPos; lap++)
        {
            Cross(lap + one, 0);
            Cross(lap + two, 1);
            Cross(lap + 1, 2);
        }

        void Cross(double at, int ended)
        {
            if (!(at > fromPos && at <= toPos))
                return;
            double time = fromTime + (toTime - fromTime) * (at - fromPos) / (toPos - fromPos);
            if (sector[car] == ended && !double.IsNaN(sectorStart[car]))
                EndSector(car, classIndex, ended, time - sectorStart[car]);
            if (ended == Count - 1)
                EndLap(car, wasOnPitRoad || onPitRoad);
            sector[car] = (ended + 1) % Count;
            sectorStart[car] = time;
        }
    }

    private void EndSector(int car, int classIndex, int index, double seconds)
    {
        int at = car * Count + index;
        current[at] = latest[at] = seconds;
        if (pitLap[car])
            return;
        if (!(seconds >= personalBest[at]))
            personalBest[at] = seconds;
        int cls = classIndex * Count + index;
        if (classIndex >= 0 && cls < classBest.Length && !(seconds >= classBest[cls]))
            classBest[cls] = seconds;
    }

    private void EndLap(int car, bool onPitRoad)
    {
        var lap = current.AsSpan(car * Count, Count);
        double time = Sum(current, car);
        if (!double.IsNaN(time))
        {
            lap.CopyTo(completed.AsSpan(car * Count, Count));
            // Without the sim's best lap, the fastest clean lap is our own.
            if (!pitLap[car] && double.IsNaN(simBest[car]) && !(time >= Sum(fastest, car)))
                lap.CopyTo(fastest.AsSpan(car * Count, Count));
        }
        lap.Fill(double.NaN);
        pitLap[car] = onPitRoad;
    }

    private static double Sum(double[] times, int car) => times[car * Count] + times[car * Count + 1] + times[car * Count + 2];

    /// <summary>
    /// The car's sector times in milliseconds (0 where none): its fastest lap's, or the latest of each
    /// sector. False when there is none.
    /// </summary>
    public bool SectorTimes(int car, bool fromFastest, Span<int> ms)
    {
        ms.Clear();
        if ((uint)car >= (uint)sector.Length)
            return false;
        bool any = false;
        for (int s = 0; s < Count; s++)
        {
            double seconds = (fromFastest ? fastest : latest)[car * Count + s];
            if (double.IsNaN(seconds))
                continue;
            ms[s] = (int)Math.Round(seconds * 1000, MidpointRounding.AwayFromZero);
            any = true;
        }
        return any;
    }

    /// <summary>Bit masks (1 &lt;&lt; sector) of the shown times that are the class's best and the car's own best.</summary>
    public (int ClassBest, int PersonalBest) Marks(int car, int classIndex, ReadOnlySpan<int> ms)
    {
        int cls = 0, own = 0;
        if ((uint)car >= (uint)sector.Length)
            return (0, 0);
        for (int s = 0; s < Count; s++)
        {
            if (ms[s] <= 0)
                continue;
            int bestClass = ToMs(classIndex >= 0 && classIndex * Count + s < classBest.Length ? classBest[classIndex * Count + s] : double.NaN);
            if (ms[s] == bestClass)
                cls |= 1 << s;
            else if (ms[s] == ToMs(personalBest[car * Count + s]))
                own |= 1 << s;
        }
        return (cls, own);
    }

    /// <summary>Whether the lap under way touched pit road.</summary>
    public bool IsPitLap(int car) => (uint)car < (uint)pitLap.Length && pitLap[car];

    private static int ToMs(double seconds) => double.IsNaN(seconds) ? -1 : (int)Math.Round(seconds * 1000, MidpointRounding.AwayFromZero);
}
