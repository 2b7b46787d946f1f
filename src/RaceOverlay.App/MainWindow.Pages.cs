/*
 * Builds the settings pages of the main window as arrays of WPF elements: groups of rows whose
 * getters read a settings record and whose setters return a changed copy made with `with`.
 * Callbacks passed to Bind take the current settings and refresh visibility, dimming and checked
 * states, so the rows built here keep almost no state of their own. The standings page sends its
 * column and row options through a StandingsOptionsPanel that knows which layout is being edited.
 * The display picker matches its tiles to monitors by their sorted order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using PedalOverlay;

namespace RaceOverlay.App;

public partial class MainWindow
{
    /// <summary>
    /// Builds the car left/right page: the Show as choice, bar sliders handed to Reveal with
    /// IsNotCarsStyle so they go with the Bars style only, and a visibility choice storing "Beside"
    /// or "Always" behind its longer labels.
    /// </summary>
    private UIElement[] CarLeftRightGroups()
        => [Group("Display", [
            ValueRow("Show as", null, ["Bars", "Cars"], ["Bars", "Cars"], DashBindings.Instance.GetCarStyle, DashBindings.Instance.WithCarStyle),
            .. Reveal(DashBindings.Instance.IsNotCarsStyle,
                SliderRow("Bar width", 4, 40, DashBindings.Instance.GetCarBarWidth, DashBindings.Instance.WithCarBarWidth, 1, 1, Px),
                SliderRow("Bar length", 40, 400, DashBindings.Instance.GetCarBarLength, DashBindings.Instance.WithCarBarLength, 1, 1, Px,
                    "It stands for your car, nose at the top."),
                SliderRow("Gap", 40, 1200, DashBindings.Instance.GetCarBarGap, DashBindings.Instance.WithCarBarGap, 1, 1, Px,
                    "Between the bars, where your car is."))]),
        Group("Visibility",
            ValueRow("Show", null, ["Only when a car is beside you", "Always"], ["Beside", "Always"], DashBindings.Instance.GetCarShow, DashBindings.Instance.WithCarShow))];

    /// <summary>
    /// Builds the standings page; every per-layout getter and setter is the panel's, while the name
    /// width, top bar and visibility rows write shared settings through DashBindings directly.
    /// </summary>
    private UIElement[] StandingsGroups()
    {
        // Serves twice: as the visible detail of the iRating change row and as the text RaceOnly
        // falls back to when that option is not dimmed.
        const string RaceHint = "Estimated, if the race ended now.";
        // The columns and rows are kept per layout (Race, Practice & qualifying, Spectating): the panel reads and
        // writes the one picked under Edit the layout for.
        var panel = new StandingsOptionsPanel { Window = this };
        // Each race-only row is given its detail twice, once for the row itself and once so
        // RaceOnly can rebuild the dim message from it.
        var iChange = RaceOnly(SwitchRow("iRating change", RaceHint,
            panel.GetIRatingGain, panel.SetIRatingGain), RaceHint, panel.GetModes);
        var gained = RaceOnly(SwitchRow("Positions gained", "Since the start.",
            panel.GetGained, panel.SetGained), "Since the start.", panel.GetModes);
        var box = RaceOnly(SwitchRow("Time in the box", BoxDetail,
            panel.GetBox, panel.SetBox), BoxDetail, panel.GetModes);
        // Dimmed while HasFullClassRows holds; the last string is the reason shown while dimmed.
        var top = DimWhile(ValueRow("Cars from the top", TopDetail, ["P1", "P1–2", "P1–3", "P1–4", "P1–5"], [1, 2, 3, 4, 5],
            panel.GetTopRows, panel.SetTopRows), panel.HasFullClassRows,
            TopDetail, "Lower Rows of your class from All to choose.");
        // Only shown under the Sectors column, as a detail row revealed while HasSectors holds.
        var sectorTimes = ChoiceRow("Sector times from", null, ["Fastest lap", "Last lap"],
            panel.GetSectorLapIndex, panel.SetSectorLapIndex);

        // Only calls panel.SetMode when a segment is checked; the choice is not part of the
        // settings.
        var preview = WindowChoiceRow("Edit the layout for", "Each has its own columns and rows. Spectating is used whenever you're not driving.", LayoutNames, panel.SetMode);

        // Exactly 17 columns in display order; Cast<Border> throws unless every entry, AlwaysRow
        // results included, is a Border at runtime.
        var columns = new ReorderList([.. new UIElement[]
        {
            AlwaysRow("Position"),
            gained,
            AlwaysRow("Car number"),
            SwitchRow("Country flags", null, panel.GetFlags, panel.SetFlags),
            WithDetails(AlwaysRow("Driver"), null,
                SwitchRow("Session flags", "Chequered, black, slow-down, repair, disqualified and yellow flags beside each car.",
                    panel.GetSessionFlags, panel.SetSessionFlags),
                ChoiceRow(TeamNamesLabel, null, TeamNamesOptions, panel.GetTeamNames, panel.SetTeamNames)),
            box,
            SwitchRow("Car logos", null, panel.GetLogos, panel.SetLogos),
            SwitchRow(LicencePage, null, panel.GetLicence, panel.SetLicence),
            WithDetails(SwitchRow("iRating", null, panel.GetIRating, panel.SetIRating),
                panel.HasIRating,
                iChange),
            SwitchRow("Tyre compound", TyreHint, panel.GetTyres, panel.SetTyres),
            AlwaysRow("Gap"),
            SwitchRow("Interval", "Gap to the car ahead.", panel.GetInterval, panel.SetInterval),
            SwitchRow("Best lap", null, panel.GetBest, panel.SetBest),
            SwitchRow("Last lap", null, panel.GetLast, panel.SetLast),
            SwitchRow("Fastest lap badge", "Marks who holds the fastest lap in each class.", panel.GetFastestBadge, panel.SetFastestBadge),
            WithDetails(ValueRow("Sectors", "Times per sector, or what you gained or lost.", ["Off", "Sector times", "Gained / lost vs you"], SectorModes, panel.GetSectors, panel.SetSectors),
                panel.HasSectors, sectorTimes),
            SwitchRow("Last lap difference", "Your last lap minus theirs.", panel.GetDif, panel.SetDif),
        }.Cast<Border>()], panel.CreateDivider);
        // The panel gets the list before ShowColumns is bound, so that callback and MoveColumn can
        // reach the rows.
        panel.columns = columns;
        columns.Moved += panel.MoveColumn;
        Bind(panel.ShowColumns);
        // Without Pro the order is fixed.
        if (free) for (var i = 0; i < 17; i++) ((UIElement)columns.GripOf(i)).Visibility = Visibility.Hidden;
        // The grip loop just above hides handles by index 0 to 16, one per column; Hidden rather
        // than Collapsed keeps each row's layout.
        var hint = Text(free ? "Changing the column order is part of Obnerel Pro, which arrives soon." : "Drag a column by its handle to move it, or press Alt+Up or Alt+Down on its row. One order for all three layouts.",
            "Text.Detail");
        // Side margins of FrameWidth line the hint up with the rows above it.
        hint.Margin = new Thickness(FrameWidth, 10, FrameWidth, 12);

        // Rows of your class runs from 3 to 61 and shows 61 as "All"; Rows of other classes runs
        // from 0 to 11 with its own formatter.
        return [Group("Layout", preview),
            Group("Columns",
                new StackPanel { Children = { columns, new Border { Style = StyleOf("Divider") }, hint } },
                SliderRow("Name column width", 100, 400, DashBindings.Instance.GetStandingsNameWidth, DashBindings.Instance.WithStandingsNameWidth, 2, 1, Px,
                    "For all three layouts and the Spectator standings. Longer names are cut to fit.")),
            Group("Rows",
                SliderRow("Rows of your class", 3, 61, panel.GetClassRows, panel.SetClassRows, 1, 1,
                    v => v >= 61 ? "All" : Count(v)),
                top,
                SliderRow("Rows of other classes", 0, 11,
                    panel.GetOtherRows, panel.SetOtherRows, 1, 1,
                    DashBindings.Instance.FormatStandingsOtherRows,
                    "Off shows only your class.")),
            Group("Top bar", [
                SwitchRow("Top bar", "For all three layouts and the Spectator standings. All slots Empty hides it too.", DashBindings.Instance.GetStandingsTopBar, DashBindings.Instance.WithStandingsTopBar),
                .. Reveal(DashBindings.Instance.IsStandingsTopBarShown,
                    ReadoutRow("Left", DashBindings.Instance.GetStandingsTop1, DashBindings.Instance.WithStandingsTop1),
                    ReadoutRow("Centre left", DashBindings.Instance.GetStandingsTop2, DashBindings.Instance.WithStandingsTop2),
                    ReadoutRow("Centre", DashBindings.Instance.GetStandingsTop3, DashBindings.Instance.WithStandingsTop3),
                    ReadoutRow("Centre right", DashBindings.Instance.GetStandingsTop4, DashBindings.Instance.WithStandingsTop4),
                    ReadoutRow("Right", DashBindings.Instance.GetStandingsTop5, DashBindings.Instance.WithStandingsTop5))]),
            Group("Visibility",
                ValueRow("Show after", "In practice and qualifying, while you drive: hidden until you've completed that many laps.", ["Right away", "Your 1st lap", "Your 2nd lap"], [0, 1, 2],
                    DashBindings.Instance.GetStandingsShowAfter, DashBindings.Instance.WithStandingsShowAfter),
                ValueRow("In qualifying", "In the pits only: hidden while you drive.", QualifyingLabels, QualifyingModes,
                    DashBindings.Instance.GetStandingsQualifying, DashBindings.Instance.WithStandingsQualifying))];
    }

    /// <summary>
    /// Dims a row while the picked layout is not a race one, and returns the same row so it can sit
    /// directly in the column list.
    /// </summary>
    private UIElement RaceOnly(UIElement row, string raceDetail, Func<(bool, bool)> layout)
    {
        // Needs the row to be a Border holding a SettingRow whose first child is the label; any
        // other shape throws an InvalidCastException here.
        var text = (FrameworkElement)((SettingRow)((Border)row).Child).Children[0];
        text.FocusVisualStyle = StyleOf("Focus.8");
        Bind(_ =>
        {
            var (practice, spectating) = layout();
            // With practice true the message is RacesOnly; with spectating alone it becomes, for
            // example, "Since the start. In races only."; otherwise it is the plain detail.
            Dim(row, practice, practice ? RacesOnly : spectating ? raceDetail + " In races only." : raceDetail);
            // The label is focusable only while the row is dimmed for practice.
            text.Focusable = practice;
        });
        return row;
    }

    /// <summary>
    /// Stacks a column row with its detail rows below it; shown, when given, decides on each
    /// settings change whether the details are visible.
    /// </summary>
    private Border WithDetails(UIElement column, Func<Settings, bool> shown, params UIElement[] details)
    {
        var rows = new StackPanel();

        void AddRow(UIElement row, double indent)
        {
            // Details are indented 12 px so they read as options of the column above; a
            // non-FrameworkElement row is added without an indent.
            if (row is FrameworkElement element) element.Margin = new Thickness(indent, 0, 0, 0);
            rows.Children.Add(row);
        }

        AddRow(column, 0);
        foreach (var detail in details)
        {
            AddRow(detail, 12);
            // Each foreach iteration has its own detail variable, so every callback toggles its
            // own row; Collapsed frees the space, unlike Hidden.
            if (shown != null)
                Bind(s => detail.Visibility = shown(s) ? Visibility.Visible : Visibility.Collapsed);
        }
        // The minimum height of 48 keeps a column without details as tall as a plain row in the
        // reorder list.
        return new Border { MinHeight = 48, Child = rows };
    }

    /// <summary>
    /// Row for a column that cannot be turned off; the "Always shown" text is focusable so keyboard
    /// users reach it like a switch.
    /// </summary>
    private UIElement AlwaysRow(string label)
    {
        var always = Text("Always shown", "Text.Detail");
        always.Focusable = true;
        always.FocusVisualStyle = StyleOf("Focus.8");
        always.VerticalAlignment = VerticalAlignment.Center;
        return Row(label, null, always, false);
    }

    /// <summary>
    /// Segmented radio row whose pick is handed to the callback by index; it reads nothing from the
    /// settings, so it always starts on the first option.
    /// </summary>
    private UIElement WindowChoiceRow(string label, string detail, string[] options, Action<int> picked)
    {
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var option in options)
            buttons.Children.Add(new RadioButton { Content = option, Style = StyleOf("Segment") });
        RadioGroup(buttons);
        ((RadioButton)buttons.Children[0]).IsChecked = true;
        // Handlers are attached after the first segment is checked, so that initial check does not
        // call picked.
        for (var i = 0; i < options.Length; i++)
        {
            // The copy matters: the loop variable is shared across iterations, and without it
            // every handler would pass options.Length.
            var index = i;
            ((RadioButton)buttons.Children[i]).Checked += (_, _) => picked(index);
        }
        return Row(label, detail, new Border { Style = StyleOf("Segmented"), Child = buttons }, true);
    }

    /// <summary>
    /// Rounds to a whole number in invariant culture; Math.Round uses banker's rounding by default,
    /// so 2.5 prints "2" and 3.5 prints "4".
    /// </summary>
    private static string Count(double v) => Math.Round(v).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Maps a stored row count to a slider stop: 64 goes to the top stop, so with top 61, 64 gives
    /// 61 and 20 stays 20.
    /// </summary>
    private static double ToStop(int rows, int top) => rows == 64 ? top : rows;

    /// <summary>
    /// Inverse of ToStop: any value at or above the top stop is stored as 64, so 61 with top 61
    /// gives 64, while 20.7 truncates to 20.
    /// </summary>
    private static int FromStop(double v, int top) => v >= top ? 64 : (int)v;

    /// <summary>
    /// General page: display, visibility, units and number formats, then the performance groups and
    /// the window theme, ending with a hotkey hint.
    /// </summary>
    private System.Windows.FrameworkElement General()
    {
        const string Title = GeneralPage,
            Intro = "Where the widgets show, units and number formats, what the app costs your PC, and this window's theme.";
        var sections = new List<UIElement>
        {
            Group("Show on display",  DisplayChoice()),

            Group("Visibility",
                ValueRow("Show widgets", "Hidden in the garage, in replays and while spectating (the Spectator standings still show).", ["Always", "Only in the car"], ["Always", "InCar"],
                    s => s.ShowWhen, (s, v) => s with { ShowWhen = v })),

            Group("Units and numbers",
                ValueRow("Units", null, ["L, °C, km/h", "gal, °F, mph"], ["Metric", "Imperial"],
                    s => s.Units, (s, v) => s with { Units = v }),
                ValueRow("iRating", null, ["2.4k", "2.43k", "2431"], ["Short", "Long", "Full"],
                    s => s.Formats.IRating, (s, v) => s with { Formats = s.Formats with { IRating = v } }),
                ValueRow("Safety rating", null, ["A4.4", "A4.49"], [1, 2],
                    s => s.Formats.SrDecimals, (s, v) => s with { Formats = s.Formats with { SrDecimals = v } }),
                ValueRow("Lap times", null, ["1:42.3", "1:42.35", "1:42.351"], [1, 2, 3],
                    s => s.Formats.LapDecimals, (s, v) => s with { Formats = s.Formats with { LapDecimals = v } }),
                ValueRow("Gaps", "Also deltas and sector times.", ["+1.2", "+1.23"], [1, 2],
                    s => s.Formats.GapDecimals, (s, v) => s with { Formats = s.Formats with { GapDecimals = v } }),
                ValueRow("Fuel", null, ["33.4", "33.39"], [1, 2],
                    s => s.Formats.FuelDecimals, (s, v) => s with { Formats = s.Formats with { FuelDecimals = v } }),
                ValueRow("Temperatures", "Weather, Relative and Standings alike.", ["21°", "20.6°"], [0, 1],
                    s => s.Formats.TempDecimals, (s, v) => s with { Formats = s.Formats with { TempDecimals = v } }),
                ValueRow("Driver names", "Standings and Relative.", ["J. Smith", "John Smith"], ["Short", "Full"],
                    s => s.Formats.DriverNames, (s, v) => s with { Formats = s.Formats with { DriverNames = v } }))
        };
        sections.AddRange(PerformanceGroup());
        // Theme maps to index 1 when Palette.IsLight accepts the stored value and 0 otherwise;
        // writing back stores "Light" for 1 and "Dark" for anything else.
        sections.Add(Group("This window",
            ChoiceRow("Theme", null, ["Dark", "Light"], s => Palette.IsLight(s.Theme) ? 1 : 0,
                (s, i) => s with { Theme = i == 1 ? "Light" : "Dark" })));
        sections.Add(Text("In iRacing, Ctrl+Shift+H hides every widget until you press it again.", "Text.Hint"));
        return Page(Title, Intro, [.. sections]);
    }

    /// <summary>
    /// Builds the display picker: an Automatic tile plus one tile per monitor laid out in a
    /// ScreenMap, and a notice for a chosen display that is not connected.
    /// </summary>
    private FrameworkElement DisplayChoice()
    {
        // Left empty here; the Bind callback below fills it with the display Automatic would pick
        // now.
        var now = Text("", "Text.Detail");
        var auto = new RadioButton
        {
            Style = StyleOf("StyleTile"),
            Content = new StackPanel
            {
                Margin = new Thickness(12, 10, 12, 10),
                Children = { Text("Automatic", "Text.TileTitle"), now },
            },
        };
        AutomationProperties.SetName(auto, "Automatic");
        auto.Checked += (_, _) => Update(s => s with { Display = "Auto" });

        // Sorted left to right, then top to bottom; the map receives the areas in this order, so
        // tile i+1 belongs to ordered[i].
        var ordered = displays.OrderBy(d => d.Area.X).ThenBy(d => d.Area.Y).ToArray();
        var map = new ScreenMap([.. ordered.Select(d => d.Area)]);
        // Automatic is added first, so it is child 0 and the monitor tiles start at index 1.
        map.Children.Add(auto);
        foreach (var display in ordered)
        {
            var name = Text(display.Label, "Text.Label");
            name.TextAlignment = TextAlignment.Center;
            name.TextWrapping = TextWrapping.Wrap;
            var content = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { name },
            };
            if (display.Primary)
                content.Children.Add(new TextBlock { Text = "main", Style = StyleOf("Text.Detail"), TextAlignment = TextAlignment.Center });
            var tile = new RadioButton { Style = StyleOf("StyleTile"), Content = content, ClipToBounds = true };
            // The accessible name adds the suffix from BuildLabelSuffix and ", main" for the
            // primary display.
            AutomationProperties.SetName(tile, display.Label + WindowPlacement.BuildLabelSuffix(display, displays) + (display.Primary ? ", main" : ""));
            tile.Checked += (_, _) => Update(s => s with { Display = display.Id });
            map.Children.Add(tile);
        }
        RadioGroup(map);

        var away = Text("The display chosen here is not connected. Until it is back, the widgets show on the main screen.", "Text.Detail");
        away.Margin = new Thickness(2, 10, 0, 0);
        Bind(s =>
        {
            // Resolves Automatic by running the lookup on a copy of the settings with Display set
            // to "Auto", so the saved choice is not changed.
            now.Text = "Where iRacing runs. Now: " + WindowPlacement.GetWindowLabel(WindowPlacement.FindDefaultWindow(s with { Display = "Auto" }, displays), displays) + ".";
            AutomationProperties.SetHelpText(auto, now.Text);
            // A saved id that matches no connected display yields null, so no monitor tile is
            // checked.
            var chosen = s.Display == "Auto" ? null : WindowPlacement.FindWindowById(s.Display, s, displays);
            auto.IsChecked = s.Display == "Auto";
            for (var i = 0; i < ordered.Length; i++)
                ((RadioButton)map.Children[i + 1]).IsChecked = ordered[i] == chosen;
            // The notice shows only for a saved id whose display was not found; while it shows,
            // the Automatic tile is the only tab stop.
            away.Visibility = s.Display != "Auto" && chosen == null ? Visibility.Visible : Visibility.Collapsed;
            if (away.Visibility == Visibility.Visible)
                foreach (var button in map.Children.OfType<RadioButton>())
                    button.IsTabStop = button == auto;
        });
        return new StackPanel { Margin = new Thickness(12), Children = { map, away } };
    }

    /// <summary>
    /// Two-band backdrop of a 55:45 star grid, so a 100 px tall scene gets 55 px on top and 45 px
    /// below; the given corners round its outer edges.
    /// </summary>
    internal static Grid Scene(CornerRadius corners)
    {
        var scene = new Grid();
        scene.RowDefinitions.Add(new RowDefinition { Height = new GridLength(55, GridUnitType.Star) });
        scene.RowDefinitions.Add(new RowDefinition { Height = new GridLength(45, GridUnitType.Star) });
        // CornerRadius takes top-left, top-right, bottom-right, bottom-left, so the lower band
        // takes only the bottom radii.
        var ground = new Border { Background = Fixed(0xFF4A4F57u), CornerRadius = new CornerRadius(0, 0, corners.BottomRight, corners.BottomLeft) };
        Grid.SetRow(ground, 1);
        // Added without a row, so it sits in row 0 and takes only the top radii.
        scene.Children.Add(new Border { Background = Fixed(0xFF8EA3BCu), CornerRadius = new CornerRadius(corners.TopLeft, corners.TopRight, 0, 0) });
        scene.Children.Add(ground);
        return scene;
    }
}
