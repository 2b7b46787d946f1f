/*
 * Exercises SettingsStore and Profiles against a temporary folder. The store reads and writes
 * settings.json, raises Changed on each update and converts files in an older layout. On a damaged
 * file it falls back to defaults, leaves the file as it is and resumes writing only after
 * EndFallback. Profiles keeps named setups and styles as files in the same folder and switches the
 * store between them. Each Store() call opens a new store on that folder, so comparing against a
 * fresh store's Current shows what actually reached the disk. Edition.Limit is tested on its own
 * as a function from Settings to Settings.
 */
using System.Text;
using RaceOverlay.App;

namespace RaceOverlay.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly TempDir dir = new();

    public void Dispose() => dir.Dispose();

    private SettingsStore Store() => new(dir.Path, new Log(dir.Path), false);

    [Fact]
    public void SettingsRoundTripThroughTheFileAndOldFilesAreConverted()
    {
        using (SettingsStore store = Store())
        {
            Settings? told = null;
            store.Changed += s => told = s;
            // One update changes one widget's background, the global theme and a nested layout, so
            // the round trip covers a per-widget look, a plain field and a layout.
            store.Update(s => s.WithLookOf(WidgetKind.Fuel, l => l with { Background = .4 }) with
            {
                Theme = "Light",
                Layouts = Layouts.None.With("screen", new DisplayLayout().With(WidgetKind.Fuel, new WidgetPlace { X = 10, Y = 20 })),
            });
            // Changed receives the same instance that becomes Current.
            Assert.Same(store.Current, told);
            // A second store opened on the same folder reads back settings equal to the first
            // store's state.
            Assert.Equal(store.Current, Store().Current);
            // The write leaves no temporary file behind.
            Assert.False(File.Exists(dir.File("settings.json.tmp")));
        }

        // a file from before the common look: each widget carried its own, the file's style was everyone's
        File.WriteAllText(dir.File("settings.json"),
            """{"style":"Dark","widgets":{"relative":{"background":0.5},"standings":{"style":"Glass"}}}""");
        Settings old = Store().Current;
        // The old file-wide style becomes the common look, and the relative widget's background of
        // 0.5 is carried into that common look.
        Assert.Equal(("Dark", .5), (old.Look.Style, old.Look.Background));
        // Standings named its own style, so it keeps a look of its own, with a background of 1.
        Assert.Equal(("Glass", 1d), (old.LookOf(WidgetKind.Standings).Style, old.LookOf(WidgetKind.Standings).Background));
        // Custom gain and loss colours in the look are read as the RedGreen mode.
        Assert.Equal(GainLoss.RedGreen, SettingsStore.Parse(
            """{"look":{"gainColor":"#56B4E9","lossColor":"#E69F00"}}"""u8).GainLoss.Mode);
        // An empty object parses to the normalized defaults.
        Assert.Equal(new Settings().Normalized(), SettingsStore.Parse("{}"u8));
    }

    [Fact]
    public void ADamagedFileFallsBackToTheDefaultsAndIsKept()
    {
        using (SettingsStore real = Store())
        {
            real.Update(s => s with { Units = "Imperial" });
            // A profile saved before the damage, holding Imperial units, which the rename below
            // must preserve.
            new Profiles(dir.Path, real).Create("Wet");
        }
        const string damaged = """{"theme":"Light", """;
        File.WriteAllText(dir.File("settings.json"), damaged);
        using SettingsStore store = Store();
        // The store reports the fallback and its cause, and its Current is the defaults.
        Assert.True(store.FellBack);
        Assert.NotNull(store.LoadProblem);
        Assert.Equal(new Settings().Normalized(), store.Current);
        // renaming the profile in use keeps its stored setup, not the defaults standing in for it
        new Profiles(dir.Path, store).Rename("Default", "Dry");
        Assert.Contains("Imperial", File.ReadAllText(dir.File("profiles/Dry.json")));

        store.Update(s => s with { Units = "Imperial" });
        // Updates made during the fallback don't overwrite the damaged file.
        Assert.Equal(damaged, File.ReadAllText(dir.File("settings.json")));
        store.EndFallback();
        // After EndFallback, the file holds the current settings, so a new store reads Imperial.
        Assert.Equal("Imperial", Store().Current.Units);
    }

    [Fact]
    public void ProfilesCreateSwitchExportImportAndDelete()
    {
        using SettingsStore store = Store();
        Profiles profiles = new(dir.Path, store);
        store.Update(s => s with { Units = "Imperial" });
        // Create returns the profile's name and moves the store onto it, so the Metric change that
        // follows belongs to Wet.
        Assert.Equal("Wet", profiles.Create("Wet"));
        store.Update(s => s with { Units = "Metric", Theme = "Light" });

        // The lower-case name still resolves to the profile stored as Default.
        profiles.Switch("default");
        // the profile's own parts come back, the machine's stay
        Assert.Equal(("Default", "Imperial", "Light"), (store.Current.Profile, store.Current.Units, store.Current.Theme));

        string file = dir.File("wet" + Profiles.ProfileExtension);
        profiles.Export("Wet", file);
        profiles.Delete("Wet");
        Assert.Equal(["Default"], profiles.List());
        // Deleting Default is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => profiles.Delete("Default"));
        // Import restores the exported profile under its own name, with the Metric units it held
        // at export.
        Assert.Equal("Wet", profiles.Import(file));
        profiles.Switch("Wet");
        Assert.Equal(("Wet", "Metric"), (store.Current.Profile, store.Current.Units));
        // A profile file is refused when imported as a style.
        Assert.Throws<InvalidDataException>(() => profiles.ImportStyle(file));
    }

    [Fact]
    public void AStyleSavesAndImports()
    {
        using SettingsStore store = Store();
        Profiles profiles = new(dir.Path, store);
        // A Fuel highlight layered on the Dark look, so the saved style must carry a per-widget
        // override.
        store.Update(s => s.WithLookOf(WidgetKind.Fuel, l => l with { Highlight = "#FF4FA3" }) with { Look = Look.Dark });
        Look fuel = store.Current.LookOf(WidgetKind.Fuel);
        profiles.SaveStyle("Night");
        string file = dir.File("night" + Profiles.StyleExtension);
        profiles.ExportStyle("Night", file);
        profiles.DeleteStyle("Night");
        // Switching to the Glass preset first means the checks below can only pass if the imported
        // style brings the look back.
        store.Update(s => s.WithStyle(SavedStyle.Preset(Look.Glass)));

        Assert.Equal("Night", profiles.ImportStyle(file));
        SavedStyle night = Assert.Single(profiles.Styles()).Style;
        store.Update(s => s.WithStyle(night));
        Assert.True(store.Current.Shows(night));
        // Applying the imported style restores the Fuel widget's own highlight as well as the
        // shared look.
        Assert.Equal(fuel, store.Current.LookOf(WidgetKind.Fuel));
    }

    [Fact]
    public void TheFreeEditionTurnsTheProWidgetsOff()
    {
        // Every widget is enabled under the Broadcast look before the limit is applied.
        Settings all = new Settings { Look = Look.Broadcast }.Normalized();
        foreach (WidgetKind k in Enum.GetValues<WidgetKind>())
            all = all with { Widgets = all.Widgets.With(k, all.Widgets.Get(k) with { Enabled = true }) };

        Settings free = Edition.Limit(all);
        WidgetKind[] on = [.. Enum.GetValues<WidgetKind>().Where(k => free.Widgets.Get(k).Enabled)];
        // These nine are the widgets the free edition leaves on; every other kind is turned off.
        Assert.Equal([WidgetKind.Weather, WidgetKind.Relative, WidgetKind.Standings, WidgetKind.Fuel, WidgetKind.TrackMap,
            WidgetKind.CarLeftRight, WidgetKind.Pedals, WidgetKind.Abs, WidgetKind.Inputs], on);
        // The Broadcast look is replaced by Dark.
        Assert.Equal(Look.Dark, free.Look);
    }
}
