/*
 * Each tick, BuildLayout reads the left/right telemetry indicator to learn how many cars sit
 * beside the driver on each side. Status then collects candidate cars lying less than
 * MaxSideDistanceMetres along the track from the driver. A greedy loop assigns those candidates to
 * side slots by Rank, then by distance. The side each car got is remembered in otherSides until
 * the next tick, so a car tends to keep its side. Results are CarOffset values in thousandths of a
 * metre, grouped per side in a CarOffsetPair inside an OverlapLayout.
 */
using System;
using App.Fuel.Projection;
using LapTiming;
using RaceOverlay.Race;
using RaceOverlay.Telemetry;

namespace TwitchAuth;

/// <summary>
/// A car next to the driver and its offset along the track.
/// </summary>
internal readonly record struct CarOffset
{
    public CarOffset(int CarIdx, int OffsetQ)
    {
        this.CarIdx = CarIdx;
        this.OffsetQ = OffsetQ;
    }

    /// <summary>
    /// Car index of the neighbouring car.
    /// </summary>
    public int CarIdx { get; init; }

    /// <summary>
    /// Offset to the car in thousandths of a metre.
    /// </summary>
    public int OffsetQ { get; init; }

    /// <summary>
    /// Offset <see cref="OffsetQ"/> in metres.
    /// </summary>
    public double OffsetMetres => OffsetQ * OverlapLayout.MillimetresPerMetre;

    /// <summary>
    /// The fraction of a car length covered from the front. An offset of 2.4 m gives 0.5, and any
    /// negative offset gives 0.
    /// </summary>
    public double OverlapFrom => Math.Clamp(OffsetMetres / OverlapLayout.CarLengthMetres, 0, 1);

    /// <summary>
    /// The end of the overlap span. An offset of -2.4 m gives 0.5, and any positive offset gives 1;
    /// together with OverlapFrom this spans from offset/length to 1 for a car ahead, and from 0 to
    /// 1 + offset/length for a car behind.
    /// </summary>
    public double OverlapTo => Math.Clamp(1 + (OffsetMetres / OverlapLayout.CarLengthMetres), 0, 1);

    public void Deconstruct(out int CarIdx, out int OffsetQ)
    {
        CarIdx = this.CarIdx;
        OffsetQ = this.OffsetQ;
    }
}

/// <summary>
/// Up to two car offsets on one side, plus Count.
/// </summary>
internal readonly record struct CarOffsetPair
{
    public CarOffsetPair(int Count, CarOffset First, CarOffset Second)
    {
        this.Count = Count;
        this.First = First;
        this.Second = Second;
    }

    /// <summary>
    /// Count of <see cref="First"/> and <see cref="Second"/> in use.
    /// </summary>
    public int Count { get; init; }

    public CarOffset First { get; init; }

    public CarOffset Second { get; init; }

    /// <param name="index">Index, 0 - First, otherwise Second.</param>
    public CarOffset this[int index] => (uint)index < (uint)Count ? index == 0 ? First : Second : throw new ArgumentOutOfRangeException(Localization.Labels.GN(), index, Localization.Labels.Gn());

    public void Deconstruct(out int Count, out CarOffset First, out CarOffset Second)
    {
        Count = this.Count;
        First = this.First;
        Second = this.Second;
    }
}

/// <summary>
/// Cars alongside the driver, on the left and on the right.
/// </summary>
internal readonly record struct OverlapLayout
{
    /// <summary>
    /// OffsetQ times this gives metres, and metres divided by this gives OffsetQ.
    /// </summary>
    public const double MillimetresPerMetre = 0.001;

    public const double CarLengthMetres = 4.8;

    public const double ScaleFactor = 2;

    /// <summary>
    /// Cars under this distance but at least one car length away are still collected; Rank puts
    /// them last.
    /// </summary>
    public const double MaxSideDistanceMetres = 6.8;

    public const int MaxEntries = 250;

    /// <summary>
    /// A left car with index 2 at 2.5 m ahead, and a right car with index 3 at 4 m behind.
    /// </summary>
    public static readonly OverlapLayout SampleLayout = new(new CarOffsetPair(1, new CarOffset(2, 2500), default), new CarOffsetPair(1, new CarOffset(3, -4000), default));

    public OverlapLayout(CarOffsetPair Left, CarOffsetPair Right)
    {
        this.Left = Left;
        this.Right = Right;
    }

    public CarOffsetPair Left { get; init; }

    public CarOffsetPair Right { get; init; }

    /// <summary>
    /// <c>true</c> if there is a car on any side.
    /// </summary>
    public bool Any => Left.Count + Right.Count > 0;

    /// <summary>
    /// New layout with the offsets rounded to multiples of <paramref name="stepTicks"/>.
    /// </summary>
    public OverlapLayout SnapToGrid(int stepTicks)
    {
        return new OverlapLayout(SnapToGrid(Left, stepTicks), SnapToGrid(Right, stepTicks));
    }

    private static CarOffsetPair SnapToGrid(in CarOffsetPair ranges, int stepTicks)
    {
        // Both slots are snapped even when Count leaves them unused; a zero offset stays zero.
        return ranges with { First = SnapToGrid(ranges.First, stepTicks), Second = SnapToGrid(ranges.Second, stepTicks) };
    }

    private static CarOffset SnapToGrid(in CarOffset v, int stepTicks)
    {
        // Rounding halves away from zero: with a step of 100, 2549 becomes 2500 and -2550 becomes
        // -2600.
        return v with { OffsetQ = (int)Math.Round(v.OffsetQ / (double)stepTicks, MidpointRounding.AwayFromZero) * stepTicks };
    }

    public void Deconstruct(out CarOffsetPair Left, out CarOffsetPair Right)
    {
        Left = this.Left;
        Right = this.Right;
    }
}

/// <summary>
/// Picks the cars alongside the driver from the telemetry, every tick.
/// </summary>
internal sealed class OverlapLayoutBuilder
{
    /// <summary>
    /// Side 0 is left and side 1 is right; slot k of side s lives at buffer[s * 2 + k].
    /// </summary>
    private readonly TelemetryDecoder decoder = new();

    /// <summary>
    /// Buffer reused every tick, 2 <see cref="CarOffset"/> slots per side.
    /// </summary>
    private readonly CarOffset[] buffer = new CarOffset[4];

    /// <summary>
    /// Wanted count per side.
    /// </summary>
    private readonly int[] wanted = new int[2];

    /// <summary>
    /// Placed count per side.
    /// </summary>
    private readonly int[] placed = new int[2];

    /// <summary>
    /// When this is null, no side is wanted and every tick yields an empty layout.
    /// </summary>
    private VarInfo? leftRightVar;

    private int candidateCount;
    private int sessionVersion = -1;
    private int driverCarIdx = -1;
    private int paceCarIdx = -1;
    private double trackLengthMetres = -1;
    /// <summary>
    /// otherSides is indexed by car index and holds the previous tick's side plus one, with 0
    /// meaning none. The other three arrays are compact candidate lists, filled by Status and valid
    /// up to candidateCount.
    /// </summary>
    private sbyte[] otherSides = [];
    private int[] otherCars = [];
    private double[] otherOffsets = [];
    private bool[] otherPlaced = [];

    /// <summary>
    /// Maps a <see cref="LeftRight"/> value to the count of cars wanted per side.
    /// </summary>
    public static (int Left, int Right) ToSlotCounts(int leftRight)
    {
        // Any value that is not one of these five gives no wanted cars.
        return ((LeftRight)leftRight) switch
        {
            LeftRight.CarLeft      => (1, 0),
            LeftRight.CarRight     => (0, 1),
            LeftRight.CarLeftRight => (1, 1),
            LeftRight.TwoCarsLeft  => (2, 0),
            LeftRight.TwoCarsRight => (0, 2),
            _                      => (0, 0),
        };
    }

    public OverlapLayout BuildLayout(ITelemetrySource source)
    {
        TelemetryFrame frame = source.Frame;
        // When Rebind returns true, the indicator variable is looked up again, the per-car arrays
        // are sized to CarSlots, and the remembered sides are cleared.
        if (decoder.Rebind(source))
        {
            leftRightVar = frame.Vars.Find(Localization.Labels.GS());
            int slots = decoder.CarSlots;
            if (otherSides.Length != slots)
            {
                otherSides = new sbyte[slots];
                otherCars = new int[slots];
                otherOffsets = new double[slots];
                otherPlaced = new bool[slots];
            }

            Array.Clear(otherSides);
        }

        // New session info refreshes the track length, the driver's car and the pace car, and
        // forgets the previous sides.
        if (source.SessionVersion != sessionVersion)
        {
            sessionVersion = source.SessionVersion;
            SessionInfo? info = source.Session;
            trackLengthMetres = TrackInfo.ParseLength(info?.TrackLength ?? Localization.Labels.c());
            driverCarIdx = info?.DriverCarIdx ?? -1;
            paceCarIdx = info?.PaceCarIdx ?? -1;
            Array.Clear(otherSides);
        }

        if (leftRightVar != null)
        {
            (int Left, int Right) count = ToSlotCounts(frame.GetInt(leftRightVar, 0));
            wanted[0] = count.Left;
            wanted[1] = count.Right;
        }
        else
        {
            wanted[0] = 0;
            wanted[1] = 0;
        }

        // Status is skipped when no car is wanted, so the placement loop below does nothing.
        candidateCount = wanted[0] + wanted[1] == 0 ? 0 : Status(frame);
        Array.Clear(buffer);
        Array.Clear(placed);
        // Only the flags up to candidateCount are cleared, because the loop reads no others.
        Array.Clear(otherPlaced, 0, candidateCount);

        // Each pass picks the single best pairing of candidate and open side: lowest rank first,
        // then smallest absolute offset. For example, with one car wanted per side, car A at +1 m
        // that was on the left last tick ranks 0 on the left, while car B, new at -0.5 m, ranks 1
        // anywhere. So A goes left first and B goes right next.
        while (placed[0] < wanted[0] || placed[1] < wanted[1])
        {
            int best = -1;
            int bestSide = 0;
            int bestRank = int.MaxValue;
            double bestDistance = 0;
            for (int i = 0; i < candidateCount; i++)
            {
                if (otherPlaced[i])
                {
                    continue;
                }

                double distance = Math.Abs(otherOffsets[i]);
                for (int s = 0; s < 2; s++)
                {
                    if (placed[s] >= wanted[s])
                    {
                        continue;
                    }

                    int rank = Rank(i, s);
                    // The comparison is strict, so on equal rank and distance the earlier
                    // candidate and the left side win.
                    if (rank < bestRank || (rank == bestRank && distance < bestDistance))
                    {
                        best = i;
                        bestSide = s;
                        bestRank = rank;
                        bestDistance = distance;
                    }
                }
            }

            // Fewer close cars than the indicator reports ends the loop early; the padding below
            // fills the gap.
            if (best < 0)
            {
                break;
            }

            otherPlaced[best] = true;
            // The offset in metres is divided by 0.001 and rounded to give thousandths, then
            // stored in the side's next free slot.
            buffer[(bestSide * 2) + placed[bestSide]++] = new CarOffset(otherCars[best], (int)Math.Round(otherOffsets[best] / OverlapLayout.MillimetresPerMetre, MidpointRounding.AwayFromZero));
        }

        // The side memory is rebuilt from this tick's real placements only, before padding adds
        // the -1 placeholders.
        Array.Clear(otherSides);
        for (int s = 0; s < 2; s++)
        {
            for (int i = 0; i < placed[s]; i++)
            {
                otherSides[buffer[(s * 2) + i].CarIdx] = (sbyte)(s + 1);
            }
        }

        for (int s = 0; s < 2; s++)
        {
            while (placed[s] < wanted[s])
            {
                // Placeholders with car index -1 keep each pair's Count equal to the wanted count.
                buffer[(s * 2) + placed[s]] = new CarOffset(-1, 0);
                placed[s]++;
            }

            // On a side with two cars, the larger offset comes first, and on a tie the lower car
            // index comes first. For example, (5, -1000) and (7, 3000) are swapped so that car 7
            // leads.
            if (wanted[s] == 2 && First(in buffer[s * 2], in buffer[(s * 2) + 1]))
            {
                (buffer[s * 2], buffer[(s * 2) + 1]) = (buffer[(s * 2) + 1], buffer[s * 2]);
            }
        }

        return new OverlapLayout(new CarOffsetPair(wanted[0], buffer[0], buffer[1]), new CarOffsetPair(wanted[1], buffer[2], buffer[3]));
    }

    /// <summary>
    /// Collects the cars within <see cref="OverlapLayout.MaxSideDistanceMetres"/> of the driver.
    /// </summary>
    /// <returns>The count of collected cars.</returns>
    private int Status(TelemetryFrame frame)
    {
        int driver = decoder.PlayerCar(frame, driverCarIdx);
        // With no usable track length or an out-of-range driver index, there are no candidates.
        if (trackLengthMetres <= 0 || (uint)driver >= (uint)decoder.CarSlots)
        {
            return 0;
        }

        double driverPosition = decoder.LapDistPct(frame, driver);
        // Negated comparisons also reject NaN positions.
        if (!(driverPosition >= 0) || !(driverPosition <= 1))
        {
            return 0;
        }

        bool driverState = decoder.OnPitRoad(frame, driver);
        int count = 0;
        for (int i = 0; i < decoder.CarSlots; i++)
        {
            if (i == driver || i == paceCarIdx)
            {
                continue;
            }

            double position = decoder.LapDistPct(frame, i);
            // Only cars with the same pit-road state as the driver are compared.
            if (!(position >= 0 && position <= 1) || decoder.OnPitRoad(frame, i) != driverState)
            {
                continue;
            }

            double offset = position - driverPosition;
            // Subtracting the rounded value wraps the lap fraction into the range -0.5 to 0.5. For
            // example, with the driver at 0.9995 and another car at 0.0005 on a 4000 m track,
            // -0.999 becomes 0.001, which is 4 m ahead.
            offset = (offset - Math.Round(offset)) * trackLengthMetres;
            if (Math.Abs(offset) >= OverlapLayout.MaxSideDistanceMetres)
            {
                continue;
            }

            otherCars[count] = i;
            otherOffsets[count++] = offset;
        }

        return count;
    }

    /// <summary>
    /// Rank of a candidate for a side, lower is better.
    /// </summary>
    private int Rank(int other, int side)
    {
        // Rank 3 is for cars at least a car length away. Otherwise the rank is 0 if the car held
        // this side last tick, 1 if it held no side, and 2 if it held the other side.
        if (Math.Abs(otherOffsets[other]) >= OverlapLayout.CarLengthMetres)
        {
            return 3;
        }

        int previousSide = otherSides[otherCars[other]];
        return previousSide switch
        {
            _ when previousSide == side + 1 => 0,
            0                               => 1,
            _                               => 2,
        };
    }

    /// <summary>
    /// <c>true</c> if <paramref name="first"/> and <paramref name="second"/> have to swap places.
    /// </summary>
    private static bool First(in CarOffset first, in CarOffset second)
        => second.OffsetQ > first.OffsetQ || (second.OffsetQ == first.OffsetQ && second.CarIdx < first.CarIdx);
}
