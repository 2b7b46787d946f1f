using RaceOverlay.App;

namespace RaceOverlay.Tests;

// The settings window itself is WPF and does not load here; these are the parts of its jobs that run without it.
public sealed class SettingsWindowTests
{
    [Fact]
    public void TheChangelogShippedWithTheAppLoads()
    {
        // Every release in the bundled changelog must have at least one note.
        var releases = Changelog.Load();
        Assert.NotEmpty(releases);
        Assert.All(releases, r => Assert.NotEmpty(r.Notes));

        // Lines that do not start with "- " are skipped. A heading with no date in brackets gives
        // a null date. A leading "v" is kept in the version.
        var parsed = Changelog.Parse("# Changelog\n\n## 1.3.0 (2025-04-02)\n- Newer\n- Two\nnot a note\n## v1.2\n- Older\n");
        Assert.Equal(["1.3.0", "v1.2"], parsed.Select(r => r.Version));
        Assert.Equal([new DateTime(2025, 4, 2), null], parsed.Select(r => r.Date));
        Assert.Equal(["Newer", "Two"], parsed[0].Notes);
        // The Installed tag compares the changelog's versions with the updater's.
        Assert.True(Changelog.Same("v1.2", "1.2.0"));
        Assert.False(Changelog.Same("1.2.0", "1.2.1"));
        Assert.False(Changelog.Same(null, "1.2.0"));
    }

    [Fact]
    public void AColumnDraggedInTheWindowMovesInTheOrderTheOverlaysRead()
    {
        // The Standings rows (one order for all three layouts): Dif dragged to the top.
        var standings = StandingsOptions.Moved(StandingsOptions.DefaultOrder, (int)StandingsColumn.Dif, 0);
        Assert.Equal([StandingsColumn.Dif, StandingsColumn.Pos, StandingsColumn.Gained], StandingsOptions.Places(standings)[..3]);
        // A stored order with a stray and a missing name still shows every row once.
        Assert.Equal(Enum.GetValues<StandingsColumn>().Length,
            StandingsOptions.Places("Name,Nope,Name,Pos").Distinct().Count());

        // A place past the end puts the column last.
        var stints = StintsOptions.Moved(StintsOptions.DefaultOrder, (int)StintsColumn.BoxIn, 99);
        Assert.Equal(StintsColumn.BoxIn, StintsOptions.Places(stints)[^1]);
        var moved = StintsOptions.Moved(StintsOptions.DefaultOrder, (int)StintsColumn.Name, 0);
        Assert.Equal([StintsColumn.Name, StintsColumn.Pos], StintsOptions.Places(moved)[..2]);

        // The Fuel fields: Refuel (field 6) up to the second place.
        var fuel = FuelOptions.PackOrder(FuelOptions.Moved(FuelOptions.DefaultOrder, 6, 1));
        // Field 0 keeps the first place and field 1 moves down to third.
        Assert.Equal([0, 6, 1], Enumerable.Range(0, 3).Select(p => FuelOptions.FieldAt(fuel, p)));
    }
}
