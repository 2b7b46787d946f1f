/*
 * Rewrites the class colours in team catalogs, standings, timing rows and car states with colours
 * the user picked, keeping the incoming colour wherever no valid pick exists. Picks are stored by
 * index, and each index lines up with an entry of ClassNameColors. Records that carry a class name
 * are matched by that name. Rows and cars are matched by their current colour against the default
 * colours. An empty map returns every input object as it was.
 */
using System;
using System.Linq;
using LapTiming;
using RaceOverlay.App;

namespace TwitchAuth;

/// <summary>
/// Replaces the default class colours with the colours the user picked.
/// </summary>
internal sealed class ClassColorMap
{
    /// <summary>
    /// The zero-length array makes IsEmpty true, so every Remap method hands its argument back
    /// untouched.
    /// </summary>
    public static readonly ClassColorMap Unchanged = new([]);

    /// <summary>
    /// The position of each entry is the index looked up in the picked colours. Only indices 0 to 2
    /// are reached through ColorFor.
    /// </summary>
    public static readonly (string Name, int BgrColor)[] ClassNameColors =
    [
        (Localization.Labels.Gs(), 0xFFD23F),
        (Localization.Labels.GT(), 0xFF6FAE),
        (Localization.Labels.Gt(), 0x33C3FF)
    ];

    private ClassColorMap(int[] ints)
    {
        _colors = ints;
    }

    /// <summary>
    /// Builds a map from the user's colours; <c>null</c> or no valid colour gives <see cref="Unchanged"/>.
    /// </summary>
    public static ClassColorMap FromUserColors(ClassRankColors? picked)
    {
        if (picked == null)
        {
            return Unchanged;
        }

        // Six slots, where -1 marks a slot whose text failed to parse; ColorOrDefault reads any
        // negative value as not picked.
        int[] colors = new int[6];
        for (int i = 0; i < colors.Length; i++)
        {
            colors[i] = WidgetSettings.TryParseColor(picked.Get(i), out int bgr) ? bgr : -1;
        }

        // If all six slots fail to parse, the shared Unchanged instance is returned instead of a
        // new map.
        return colors.All(color => color < 0) ? Unchanged : new ClassColorMap(colors);
    }

    public bool IsEmpty => _colors.Length == 0;

    /// <summary>
    /// The picked colour at <paramref name="colorIndex"/>, or <paramref name="fallback"/> if none was picked.
    /// </summary>
    public int ColorOrDefault(int colorIndex, int fallback)
    {
        // The uint cast also rejects negative indices, because -1 becomes 4294967295, which is
        // never below the length.
        if ((uint)colorIndex >= (uint)_colors.Length || _colors[colorIndex] < 0)
        {
            return fallback;
        }

        return _colors[colorIndex];
    }

    private int ColorFor(string className, int fallback)
    {
        for (int i = 0; i < ClassNameColors.Length; i++)
        {
            // The first name that matches wins, and a name that matches none keeps its fallback.
            if (ClassNameColors[i].Name == className)
            {
                return ColorOrDefault(i, fallback);
            }
        }

        return fallback;
    }

    private int ColorFor(int fallback)
    {
        for (int i = 0; i < ClassNameColors.Length; i++)
        {
            // Matching by default colour means a row that already has a non-default colour keeps
            // it; for example, 0x33C3FF maps to index 2 and takes pick 2 if one exists.
            if (ClassNameColors[i].BgrColor == fallback)
            {
                return ColorOrDefault(i, fallback);
            }
        }

        return fallback;
    }

    public TeamCatalog RemapClassColors(TeamCatalog catalog)
    {
        if (!IsEmpty && catalog.Classes != null)
        {
            // ConvertAll fills a new array and the with-expression copies the record, so the
            // catalog passed in keeps its old classes.
            return catalog with { Classes = Array.ConvertAll<TeamClass, TeamClass>(catalog.Classes, RemapTeamClass) };
        }

        return catalog;
    }

    public StandingsSnapshot RemapRaceClasses(StandingsSnapshot standings)
    {
        if (!IsEmpty && standings.Classes != null)
        {
            return standings with { Classes = Array.ConvertAll<ClassStanding, ClassStanding>(standings.Classes, RemapStanding) };
        }

        return standings;
    }

    public TimingBoard RemapRowClasses(TimingBoard board)
    {
        if (!IsEmpty && board.Rows != null)
        {
            return board with { Rows = Array.ConvertAll<RelativeRow, RelativeRow>(board.Rows, RemapRow) };
        }

        return board;
    }

    public RaceSnapshot2 RemapCarClassColors(RaceSnapshot2 snapshot)
    {
        if (IsEmpty || snapshot.Cars == null)
        {
            return snapshot;
        }

        CarState[] cars = Array.ConvertAll<CarState, CarState>(snapshot.Cars, RemapCar);
        // CarsVersion rises by one on every remap, even when no car's colour actually changed.
        return snapshot with { Cars = cars, CarsVersion = snapshot.CarsVersion + 1 };
    }

    private TeamClass RemapTeamClass(TeamClass teamClass)
    {
        return teamClass with { Color = ColorFor(teamClass.Name, teamClass.Color) };
    }

    private ClassStanding RemapStanding(ClassStanding standing)
    {
        return standing with { Color = ColorFor(standing.Name, standing.Color) };
    }

    private RelativeRow RemapRow(RelativeRow row)
    {
        return row with { ClassColor = ColorFor(row.ClassColor) };
    }

    private CarState RemapCar(CarState car)
    {
        // A negative class colour is passed through as is, without a lookup.
        return car with { ClassColor = car.ClassColor < 0 ? car.ClassColor : ColorFor(car.ClassColor) };
    }

    private readonly int[] _colors;
}
