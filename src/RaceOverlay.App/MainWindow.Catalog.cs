using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;
using Velopack;

namespace RaceOverlay.App;

/// <summary>The settings window: a preview, a profile switch and the settings pages beside it.</summary>
public partial class MainWindow : Window
{
    /// <summary>A labelled slider row: the value scaled for display, saved rounded to the step and divided back by the scale.</summary>
    private UIElement SliderRow(string label, double min, double max, Func<Settings, double> read, Func<Settings, double, Settings> write,
        double step = 1, double scale = 100, Func<double, string> format = null, string detail = null)
    {
        // Percent is the default, to go with the default scale of 100.
        format ??= Percent;
        var slider = new Slider
        {
            Style = StyleOf("Slider"),
            Minimum = min,
            Maximum = max,
            VerticalAlignment = VerticalAlignment.Center,
            TickFrequency = step,
            SmallChange = step,
            LargeChange = 10 * step,
        };
        // This is left empty here; Bind fills it from the current settings.
        var value = Text("", "Text.Value");
        slider.ValueChanged += (_, e) =>
        {
            // The text follows the raw position, so between steps it can show a figure that
            // differs from the rounded value being saved.
            value.Text = format(e.NewValue);
            // The saved value snaps to the step even though the slider does not. With step 1 and
            // scale 100, a slider at 37.6 saves 0.38. Math.Round rounds halves to even by default,
            // so 42.5 saves 0.42.
            Update(s => write(s, Math.Round(e.NewValue / step) * step / scale));
        };
        Bind(s =>
        {
            // The slider clamps this to its minimum and maximum. Assigning Value raises
            // ValueChanged only when the value differs, and then the handler above runs as well.
            slider.Value = read(s) * scale;
            // This is set again here because an unchanged value raises no event. Formatting
            // slider.Value shows the clamped figure rather than the raw saved one.
            value.Text = format(slider.Value);
        });
        // The label is a separate TextBlock not tied to the slider, so screen readers take the
        // slider's name from here.
        AutomationProperties.SetName(slider, label);
        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(Text(label, "Text.Label"));
        // The detail line is optional; without it the labels panel holds the label alone.
        if (detail != null) labels.Children.Add(Text(detail, "Text.Detail"));
        var row = new Grid();
        // Fixed label and value columns keep the sliders lined up from row to row; the middle
        // column takes whatever width is left.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        // The labels panel stays in column 0, the default.
        Grid.SetColumn(slider, 1);
        Grid.SetColumn(value, 2);
        row.Children.Add(labels);
        row.Children.Add(slider);
        row.Children.Add(value);
        return RowBox(row);
    }

    /// <summary>Class colour swatches, in order.</summary>
    private static readonly (string Name, int Argb)[] ClassSwatches =
    [
        ("Orange", 0xFF8000),
        ("Blue", 0x3B82F6),
        ("Pink", 0xFF4FA3),
        ("Green", 0x22C55E),
        ("White", 0xFFFFFF)];

    /// <summary>What the reference lap is measured against, in the saved order so the drop-down reads the value back by position.</summary>
    private static readonly string[] ReferenceLaps =
        ["AllTime", "Session", "ClassBest", "Garage61"];

    /// <summary>The same list by name, for the picker.</summary>
    private static readonly string[] ReferenceLapNames =
        ["My PB", "My session best", "Fastest same car", "Garage 61"];

    /// <summary>The widget the Styles page edits.</summary>
    internal static WidgetKind StylesWidget = WidgetKind.Standings;

    /// <summary>Background swatches, in order.</summary>
    private static readonly (string Name, int Argb)[] BoxColours =
    [
        ("Black", 0x000000),
        ("Dark grey", 0x202124),
        ("Navy", 0x14213D),
        ("Purple", 0x5B4FE5)];

    /// <summary>Same swatch sets for the other colour settings, so each picker offers what suits it.</summary>
    private static readonly (string Name, int Argb)[] BorderColours =
    [
        ("White", 0xFFFFFF),
        ("Black", 0x000000),
        ("Purple", 0x5B4FE5),
        ("Amber", 0xF59E0B)];

    /// <summary>
    /// Each value is 0xRRGGBB, with red, green and blue in the low three bytes and no alpha byte.
    /// The array order is the order the picker offers.
    /// </summary>
    private static readonly (string Name, int Argb)[] ShadowColours =
    [
        ("Black", 0x000000),
        ("Dark grey", 0x3C3C44),
        ("White", 0xFFFFFF),
        ("Purple", 0x5B4FE5),
        ("Red", 0xE5383B)];

    private static readonly (string Name, int Argb)[] TextColours =
    [
        ("Off-white", 0xF2F4F7),
        ("White", 0xFFFFFF),
        ("Yellow", 0xFFD400),
        ("Light grey", 0xD3D9E0),
        ("Black", 0x000000)];

    private static readonly (string Name, int Argb)[] HighlightColours =
    [
        ("Purple", 0x5B4FE5),
        ("Yellow", 0xFFD400),
        ("Pink", 0xFF4FA3),
        ("Cyan", 0x22D3EE)];

    private static readonly (string Name, int Argb)[] GainColours =
    [
        ("Green", 0x4ADE80),
        ("Sky blue", 0x56B4E9),
        ("Bluish green", 0x009E73),
        ("Cyan", 0x22D3EE),
        ("White", 0xFFFFFF)];

    private static readonly (string Name, int Argb)[] LossColours =
    [
        ("Red", 0xFF6B6B),
        ("Orange", 0xE69F00),
        ("Vermillion", 0xD55E00),
        ("Pink", 0xFF4FA3),
        ("Grey", 0x9AA3AD)];

    private static readonly (string Name, int Argb)[] AbsColours =
    [
        ("Amber", 0xF59E0B),
        ("Yellow", 0xFFD400),
        ("Red", 0xFF6B6B),
        ("Blue", 0x62A8FF),
        ("White", 0xFFFFFF)];

    private static readonly (string Name, int Argb)[] ThrottleColours =
    [
        ("Green", 0x4ADE80),
        ("Cyan", 0x22D3EE),
        ("Lime", 0xA3E635),
        ("Yellow", 0xFFD400),
        ("White", 0xFFFFFF)];

    private static readonly (string Name, int Argb)[] BrakeColours =
    [
        ("Red", 0xFF6B6B),
        ("Orange", 0xF97316),
        ("Pink", 0xFF4FA3),
        ("Crimson", 0xE5383B),
        ("White", 0xFFFFFF)];

    private static readonly (string Name, int Argb)[] ClutchColours =
    [
        ("Blue", 0x62A8FF),
        ("Cyan", 0x22D3EE),
        ("Purple", 0xA78BFA),
        ("Grey", 0x9AA3AD),
        ("White", 0xFFFFFF)];

    private static readonly (string Name, int Argb)[] TcColours =
    [
        ("Orange", 0xFF8000),
        ("Pink", 0xFF4FA3),
        ("Cyan", 0x22D3EE),
        ("White", 0xFFFFFF)];

    private static readonly (string Name, int Argb)[] NumberColours =
    [
        ("Light blue", 0x8CC2FF),
        ("White", 0xFFFFFF),
        ("Pink", 0xFF4FA3),
        ("Green", 0x4ADE80),
        ("Cyan", 0x22D3EE)];

    /// <summary>Widgets whose settings are shown on another widget's page.</summary>
    private static readonly Dictionary<string, string> SubPages = new() { ["ReferenceGraph"] = "Reference" };

    /// <summary>Sections of the settings window, one sidebar entry each, and the widgets on it.</summary>
    internal static readonly (string Section, string[] Pages)[] Sections =
    [
        ("Race", ["Standings", "Relative", "Stints", "Fuel", "PitHelper", "PitExit", "FlagPanel"]),
        ("Driving", ["Pedals", "Abs", "Dash", "CarLeftRight", "Traffic", "Inputs", "InputsPanel", "Reference", "LapTimes", "LapHistory", "Consistency"]),
        ("Track", ["TrackMap", "Weather", "Wind"]),
        ("Stream", ["Streaming", "Chat", "StreamStats"])];

    /// <summary>Every catalogued widget with its one line of description.</summary>
    private static readonly (string Id, string Description)[] KnownWidgets =
    [
        ("Standings", "Every car's position, gaps and lap times, grouped by class."),
        ("SpectatorStandings", "The Standings in a place of their own, in the layout you pick. Shows only while you're not driving."),
        ("Stints", "Each car's stint: when it began, its lap, the last stint's laps and when it should come in. Races only."),
        ("Relative", "The cars around you on track, with live gaps."),
        ("Fuel", "Fuel left, use per lap and what to add at your stop."),
        ("Weather", "Sky, rain, temperatures and track state."),
        ("Wind", "Wind direction and speed around your car."),
        ("TrackMap", "The track with the wind on it: where you get a headwind, tailwind or crosswind."),
        ("CarLeftRight", "A spotter: it lights up when a car is beside you, on that side."),
        ("Pedals", "Throttle, brake and clutch, your gear and the steering angle."),
        ("Abs", "A dashboard light that blinks while your ABS works."),
        ("Dash", "Your speed, gear and revs, with a shift bar that fills toward the shift point."),
        ("Inputs", "Throttle and brake over the last seconds, to check your braking and corner exits."),
        ("InputsPanel", "The Input graph and the Pedals in one panel: a strip in one row, or a stack."),
        ("ReferenceGraph", "A second graph with only the reference lap's inputs, at the spot where you are now."),
        ("Chat", "Your stream's chat over the sim, the newest message at the bottom."),
        ("StreamStats", "How long you've been live, your viewers and your followers or subscribers."),
        ("PitHelper", "Counts down to the pit entry, your box and the pit exit, with your speed against the pit limit."),
        ("LapTimes", "Your last lap, your best lap and what this lap is heading for."),
        ("LapHistory", "Your newest laps, newest on top, with the gap to your best and the fuel each one used."),
        ("Consistency", "How close together your clean laps are: best, median and spread."),
        ("FlagPanel", "A marshal post's light board: the flag that is out, with what it means. Hidden while no flag is out."),
        ("Traffic", "Warns of a faster car closing in from behind and of slower traffic ahead, with its gap. Hidden while the road is clear."),
        ("PitExit", "Where you would rejoin if you pitted now: your place after the stop and whether you come out in traffic.")];

    /// <summary>The last page and widget shown, and the support page link.</summary>
    internal static string LastPage = "Standings";
    /// <summary>
    /// These are static, so the last page and widget outlive a closed window for as long as the
    /// process runs.
    /// </summary>
    internal static WidgetKind LastWidget = WidgetKind.Standings;
    internal static string AskUrl = "https://ko-fi.com/examplecreator";

    /// <summary>The newest release's version from the changelog, empty when it lists none.</summary>
    internal static readonly string NewestChange = Changelog.Load().FirstOrDefault()?.Version ?? "";

    /// <summary>The sector modes, in the saved order so the picker reads the value back by position.</summary>
    private static readonly string[] SectorModes = ["Off", "Times", "GainedLost"];

    /// <summary>
    /// This display text is matched by position to QualifyingModes below, so the two lists must
    /// keep the same length and order.
    /// </summary>
    private static readonly string[] QualifyingLabels =
        ["Show", "In the pits only", "Hide"];

    /// <summary>Saved values of the labels above, in order, so the drop-down reads a value back by position like every other picker.</summary>
    private static readonly string[] QualifyingModes = ["Show", "PitsOnly", "Hide"];

    private static readonly string[] Counts = ["1", "2", "3", "4", "5"];

    /// <summary>What each saveable layout is called, by its place in the drop-down.</summary>
    private static readonly string[] LayoutNames = ["Race", "Practice & qualifying", "Spectating"];

    /// <summary>A rounded template for password boxes, parsed on first use.</summary>
    private static readonly Lazy<ControlTemplate> MaskedTemplate = new(() => (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
        "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
        "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"PasswordBox\">" +
        "<Border x:Name=\"Frame\" Background=\"{TemplateBinding Background}\" " +
        "BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"{TemplateBinding BorderThickness}\" CornerRadius=\"8\">" +
        "<ScrollViewer x:Name=\"PART_ContentHost\" Margin=\"{TemplateBinding Padding}\" Focusable=\"False\" " +
        "HorizontalScrollBarVisibility=\"Hidden\" VerticalScrollBarVisibility=\"Hidden\"/></Border>" +
        "<ControlTemplate.Triggers><Trigger Property=\"IsKeyboardFocused\" Value=\"True\">" +
        "<Setter Property=\"BorderBrush\" Value=\"{DynamicResource Accent}\"/></Trigger></ControlTemplate.Triggers>" +
        "</ControlTemplate>"));

    /// <summary>The Driver setting's saved values, in the order the drop-down offers them.</summary>
    internal static readonly string[] TeamNamesOptions = ["Team and driver", "Team", "Driver"];

    /// <summary>The readouts offered, by sheet, as row numbers.</summary>
    internal static readonly (string Sheet, int[] Rows)[] ReadoutMenu =
    [
        ("", [0]),
        ("Time and session", [1, 2, 3, 9, 15]),
        ("Your race", [4, 5, 8, 14, 10, 11]),
        ("Car", [16, 17, 19]),
        ("Track and weather", [18, 6, 7, 13, 12])];

    /// <summary>Setters that copy the settings with one widget's options changed.</summary>
    internal static Settings WithDash(Settings s, Func<DashOptions, DashOptions> change) =>
        s with { Dash = change(s.Dash) };

    /// <summary>
    /// The with expression copies the record and replaces only this member; the settings passed in
    /// stay as they were.
    /// </summary>
    internal static Settings WithPaints(Settings s, Func<PaintOptions, PaintOptions> change) =>
        s with { Paints = change(s.Paints) };

    internal static Settings WithReference(Settings s, Func<ReferenceOptions, ReferenceOptions> change) =>
        s with { Reference = change(s.Reference) };

    /// <summary>Runs work on a worker thread and hands back the fallback if it throws.</summary>
    internal static async Task<T> RunOrFallback<T>(Func<T> work, T failed)
    {
        // Awaiting rethrows whatever the work threw, cancellation included, and every kind of
        // exception becomes the fallback.
        try { return await Task.Run(work); }
        catch (Exception) { return failed; }
    }

    /// <summary>Adds a cell to the grid, three to a row.</summary>
    private static void AddToGrid(FrameworkElement cell, ref GridHolder grid)
    {
        // This is read before the add, so the count is this cell's own index: the fourth cell,
        // index 3, opens row 1 at column 0. The positions hold only while every child of this grid
        // arrives through here.
        int index = grid.grid.Children.Count;
        // A row definition is added only for the first cell of each three, so a partly filled last
        // row still has exactly one.
        if (index % 3 == 0) grid.grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(cell, index / 3);
        Grid.SetColumn(cell, index % 3);
        grid.grid.Children.Add(cell);
    }

    /// <summary>One channel of the box colour blended toward white by the scale.</summary>
    private static int BlendChannel(int shift, ref BorderParts fills) =>
        (int)Math.Round((255 * fills.Scale) + ((fills.box >> shift & 0xFF) * (1 - fills.Scale)));

    /// <summary>Whether the settings show only while in the car.</summary>
    internal static bool IsShownInCar(Settings s) => string.Equals(s.ShowWhen, "InCar", StringComparison.OrdinalIgnoreCase);

    internal static Settings WithWind(Settings s, Func<WindOptions, WindOptions> change) =>
        s with { Wind = change(s.Wind) };

    internal static Settings WithFuel(Settings s, Func<FuelOptions, FuelOptions> change) =>
        s with { Fuel = change(s.Fuel) };

    internal static Settings WithWeather(Settings s, Func<WeatherOptions, WeatherOptions> change) =>
        s with { Weather = change(s.Weather) };

    internal static Settings WithTrackMap(Settings s, Func<TrackMapOptions, TrackMapOptions> change) =>
        s with { TrackMap = change(s.TrackMap) };

    internal static Settings WithPedals(Settings s, Func<PedalsOptions, PedalsOptions> change) =>
        s with { Pedals = change(s.Pedals) };

    internal static Settings WithInputs(Settings s, Func<InputGraphOptions, InputGraphOptions> change) =>
        s with { Inputs = change(s.Inputs) };

    /// <summary>The Reference graph's settings, the same shape as the Inputs graph's it stacks with.</summary>
    internal static Settings WithReferenceGraph(Settings s, Func<ReferenceGraphOptions, ReferenceGraphOptions> change) =>
        s with { ReferenceGraph = change(s.ReferenceGraph) };

    internal static Settings WithInputsPanel(Settings s, Func<InputsPanelOptions, InputsPanelOptions> change) =>
        s with { InputsPanel = change(s.InputsPanel) };

    /// <summary>The free build has no reference lap data, so only a paid build with the reference on shows it.</summary>
    private bool CanShowReference(Settings s) => !free && s.Inputs.ShowReference;

    internal static Settings WithPedalColors(Settings s, Func<PedalColorOptions, PedalColorOptions> change) =>
        s with { PedalColors = change(s.PedalColors) };

    internal static Settings WithRelative(Settings s, Func<RelativeOptions, RelativeOptions> change) =>
        s with { Relative = change(s.Relative) };

    internal static Settings WithStints(Settings s, Func<StintsOptions, StintsOptions> change) =>
        s with { Stints = change(s.Stints) };

    internal static Settings WithChat(Settings s, Func<ChatOptions, ChatOptions> change) =>
        s with { Chat = change(s.Chat) };

    internal static Settings WithStreamStats(Settings s, Func<StreamStatsOptions, StreamStatsOptions> change) =>
        s with { StreamStats = change(s.StreamStats) };

    internal static Settings WithStreaming(Settings s, Func<StreamingOptions, StreamingOptions> change) =>
        s with { Streaming = change(s.Streaming) };

    internal static Settings WithCarLeftRight(Settings s, Func<CarLeftRightOptions, CarLeftRightOptions> change) =>
        s with { CarLeftRight = change(s.CarLeftRight) };

    internal static Settings WithStandings(Settings s, Func<StandingsOptions, StandingsOptions> change) =>
        s with { Standings = change(s.Standings) };

    /// <summary>Groups rows by the topic the dictionary names, rows without one under no heading.</summary>
    private sealed class Topics(Dictionary<object, string> topics) : GroupDescription
    {
        private Dictionary<object, string> topicNames = topics;

        /// <summary>
        /// The lookup uses the dictionary's own key comparer, so an item finds its topic only if it
        /// equals a key; any other item gets the empty name.
        /// </summary>
        public override object GroupNameFromItem(object item, int level, System.Globalization.CultureInfo culture) =>
            topicNames.GetValueOrDefault(item, "");
    }
}
