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
    private UIElement[] CarLeftRightGroups()
        => [Group("Display",
            ValueRow("Show as", null, ["Bars", "Cars"], ["Bars", "Cars"], s => s.Left.Style, (s, v) => s with { Left = s.Left with { Style = v } }),
            .. Reveal(s => s.Left.Style == "Bars",
                SliderRow("Bar width", 4, 40, s => s.Left.Width, (s, v) => s with { Left = s.Left with { Width = v } }, 1, 1, Px),
                SliderRow("Bar length", 40, 400, s => s.Left.Height, (s, v) => s with { Left = s.Left with { Height = v } }, 1, 1, Px,
                    "It stands for your car, nose at the top."),
                SliderRow("Gap", 40, 1200, s => s.Left.Gap, (s, v) => s with { Left = s.Left with { Gap = v } }, 1, 1, Px,
                    "Between the bars, where your car is."))),
        Group("Visibility",
            ValueRow("Show", null, ["Only when a car is beside you", "Always"], ["Beside", "Always"], s => s.Left.When, (s, v) => s with { Left = s.Left with { When = v } }))];

    private UIElement[] StandingsGroups()
    {
        const string RaceHint = "Estimated, if the race ended now.";
        var (practice, spectating) = (false, false);
        var iChange = RaceOnly(SwitchRow("iRating change", RaceHint,
            s => s.Standings.IChange, (s, v) => s with { Standings = s.Standings with { IChange = v } }), RaceHint, () => (practice, spectating));
        var gained = RaceOnly(SwitchRow("Positions gained", "Since the start.",
            s => s.Standings.Gained, (s, v) => s with { Standings = s.Standings with { Gained = v } }), "Since the start.", () => (practice, spectating));
        var box = RaceOnly(SwitchRow("Time in the box", BoxDetail,
            s => s.Standings.BoxTime, (s, v) => s with { Standings = s.Standings with { BoxTime = v } }), BoxDetail, () => (practice, spectating));
        var top = DimWhile(ValueRow("Cars from the top", TopDetail, ["P1", "P1–2", "P1–3", "P1–4", "P1–5"], [1, 2, 3, 4, 5],
            s => s.Standings.Top, (s, v) => s with { Standings = s.Standings with { Top = v } }), s => s.Standings.Pinned,
            TopDetail, "Lower Rows of your class from All to choose.");
        var sectorTimes = ChoiceRow("Sector times from", null, ["Fastest lap", "Last lap"],
            s => s.Standings.SectorMode, (s, v) => s with { Standings = s.Standings with { SectorMode = v } });

        var preview = WindowChoiceRow("Edit the layout for", "Each has its own columns and rows. Spectating is used whenever you're not driving.", LayoutNames, SetPreviewWindow);

        var columns = new ReorderList([.. new UIElement[]
        {
            AlwaysRow("Position"),
            gained,
            AlwaysRow("Car number"),
            SwitchRow("Country flags", null, s => s.Standings.Flags, (s, v) => s with { Standings = s.Standings with { Flags = v } }),
            WithDetails(AlwaysRow("Driver"), null,
                SwitchRow("Session flags", "Chequered, black, slow-down, repair, disqualified and yellow flags beside each car.",
                    s => s.Standings.SessionFlags, (s, v) => s with { Standings = s.Standings with { SessionFlags = v } }),
                ChoiceRow(TeamNamesLabel, null, TeamNamesOptions, s => s.Standings.TeamOnly ? 1 : 0, (s, v) => s with { Standings = s.Standings with { TeamOnly = v == 1 } })),
            box,
            SwitchRow("Car logos", null, s => s.Standings.Logos, (s, v) => s with { Standings = s.Standings with { Logos = v } }),
            SwitchRow(LicencePage, null, s => s.Standings.Licence, (s, v) => s with { Standings = s.Standings with { Licence = v } }),
            WithDetails(SwitchRow("iRating", null, s => s.Standings.IRating, (s, v) => s with { Standings = s.Standings with { IRating = v } }),
                s => s.Standings.Licence || s.Standings.IRating,
                iChange),
            SwitchRow("Tyre compound", TyreHint, s => s.Standings.Tyre, (s, v) => s with { Standings = s.Standings with { Tyre = v } }),
            AlwaysRow("Gap"),
            SwitchRow("Interval", "Gap to the car ahead.", s => s.Standings.Interval, (s, v) => s with { Standings = s.Standings with { Interval = v } }),
            SwitchRow("Best lap", null, s => s.Standings.Best, (s, v) => s with { Standings = s.Standings with { Best = v } }),
            SwitchRow("Last lap", null, s => s.Standings.Last, (s, v) => s with { Standings = s.Standings with { Last = v } }),
            SwitchRow("Fastest lap badge", "Marks who holds the fastest lap in each class.", s => s.Standings.PB, (s, v) => s with { Standings = s.Standings with { PB = v } }),
            WithDetails(ValueRow("Sectors", "Times per sector, or what you gained or lost.", ["Off", "Sector times", "Gained / lost vs you"], SectorModes, s => s.Standings.Sectors, (s, v) => s with { Standings = s.Standings with { Sectors = v } }),
                s => s.Standings.Sectors != "Off", sectorTimes),
            SwitchRow("Last lap difference", "Your last lap minus theirs.", s => s.Standings.LastLapDelta, (s, v) => s with { Standings = s.Standings with { LastLapDelta = v } }),
        }.Cast<Border>()], () => new Border { Style = StyleOf("Divider"), VerticalAlignment = VerticalAlignment.Stretch, MinHeight = Cell + 12 });
        columns.Moved += (from, to) => { ChangeDisplayed(s => s with { Standings = Move(s.Standings, from, to) }); ApplyOrder(); };
        Bind(_ => { ApplyOrder(); });
        // Without Pro the order is fixed.
        if (free) for (var i = 0; i < 17; i++) ((UIElement)columns.GripOf(i)).Visibility = Visibility.Hidden;
        var hint = Text(free ? "Changing the column order is part of Obnerel Pro, which arrives soon." : "Drag a column by its handle to move it, or press Alt+Up or Alt+Down on its row. One order for all three layouts.",
            "Text.Detail");
        hint.Margin = new Thickness(FrameWidth, 10, FrameWidth, 12);

        return [Group("Layout", preview),
            Group("Columns",
                new StackPanel { Children = { columns, new Border { Style = StyleOf("Divider") }, hint } },
                SliderRow("Name column width", 100, 400, s => s.Standings.NameWidth, (s, v) => s with { Standings = s.Standings with { NameWidth = v } }, 2, 1, Px,
                    "For all three layouts and the Spectator standings. Longer names are cut to fit.")),
            Group("Rows",
                SliderRow("Rows of your class", 3, 61, s => ToStop(s.Standings.Rows, 61), (s, v) => s with { Standings = s.Standings with { Rows = FromStop(v, 61) } }, 1, 1,
                    v => v >= 61 ? "All" : Count(v)),
                top,
                SliderRow("Rows of other classes", 0, 11,
                    s => ToStop(s.Standings.OtherRows, 11), (s, v) => s with { Standings = s.Standings with { OtherRows = FromStop(v, 11) } }, 1, 1,
                    v => v == 0 ? "Off" : v >= 11 ? "All" : Count(v),
                    "Off shows only your class.")),
            Group("Top bar",
                SwitchRow("Top bar", "For all three layouts and the Spectator standings. All slots Empty hides it too.", s => s.Standings.Bar, (s, v) => s with { Standings = s.Standings with { Bar = v } }),
                .. Reveal(s => s.Standings.Bar,
                    ReadoutRow("Left", s => s.Standings.BarLeft, (s, v) => s with { Standings = s.Standings with { BarLeft = v } }),
                    ReadoutRow("Centre left", s => s.Standings.BarMid, (s, v) => s with { Standings = s.Standings with { BarMid = v } }),
                    ReadoutRow("Centre", s => s.Standings.BarCentre, (s, v) => s with { Standings = s.Standings with { BarCentre = v } }),
                    ReadoutRow("Centre right", s => s.Standings.BarRight, (s, v) => s with { Standings = s.Standings with { BarRight = v } }),
                    ReadoutRow("Right", s => s.Standings.BarFar, (s, v) => s with { Standings = s.Standings with { BarFar = v } }))),
            Group("Visibility",
                ValueRow("Show after", "In practice and qualifying, while you drive: hidden until you've completed that many laps.", ["Right away", "Your 1st lap", "Your 2nd lap"], [0, 1, 2],
                    s => s.Standings.After, (s, v) => s with { Standings = s.Standings with { After = v } }),
                ValueRow("In qualifying", "In the pits only: hidden while you drive.", QualifyingLabels, QualifyingModes,
                    s => s.Standings.Qualifying, (s, v) => s with { Standings = s.Standings with { Qualifying = v } }))];
    }

    private UIElement RaceOnly(UIElement row, string raceDetail, Func<(bool, bool)> layout)
    {
        var text = (FrameworkElement)((SettingRow)((Border)row).Child).Children[0];
        text.FocusVisualStyle = StyleOf("Focus.8");
        Bind(_ =>
        {
            var (practice, spectating) = layout();
            Dim(row, practice, practice ? RacesOnly : spectating ? raceDetail + " In races only." : raceDetail);
            text.Focusable = practice;
        });
        return row;
    }

    private Border WithDetails(UIElement column, Func<Settings, bool> shown, params UIElement[] details)
    {
        var rows = new StackPanel();

        void AddRow(UIElement row, double indent)
        {
            if (row is FrameworkElement element) element.Margin = new Thickness(indent, 0, 0, 0);
            rows.Children.Add(row);
        }

        AddRow(column, 0);
        foreach (var detail in details)
        {
            AddRow(detail, 12);
            if (shown != null)
                Bind(s => detail.Visibility = shown(s) ? Visibility.Visible : Visibility.Collapsed);
        }
        return new Border { MinHeight = 48, Child = rows };
    }

    private UIElement AlwaysRow(string label)
    {
        var always = Text("Always shown", "Text.Detail");
        always.Focusable = true;
        always.FocusVisualStyle = StyleOf("Focus.8");
        always.VerticalAlignment = VerticalAlignment.Center;
        return Row(label, null, always, false);
    }

    private UIElement WindowChoiceRow(string label, string detail, string[] options, Action<int> picked)
    {
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var option in options)
            buttons.Children.Add(new RadioButton { Content = option, Style = StyleOf("Segment") });
        RadioGroup(buttons);
        ((RadioButton)buttons.Children[0]).IsChecked = true;
        for (var i = 0; i < options.Length; i++)
        {
            var index = i;
            ((RadioButton)buttons.Children[i]).Checked += (_, _) => picked(index);
        }
        return Row(label, detail, new Border { Style = StyleOf("Segmented"), Child = buttons }, true);
    }

    private static string Count(double v) => Math.Round(v).ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static double ToStop(int rows, int top) => rows == 64 ? top : rows;

    private static int FromStop(double v, int top) => v >= top ? 64 : (int)v;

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
        sections.Add(Group("This window",
            ChoiceRow("Theme", null, ["Dark", "Light"], s => Palette.IsLight(s.Theme) ? 1 : 0,
                (s, i) => s with { Theme = i == 1 ? "Light" : "Dark" })));
        sections.Add(Text("In iRacing, Ctrl+Shift+H hides every widget until you press it again.", "Text.Hint"));
        return Page(Title, Intro, [.. sections]);
    }

    private FrameworkElement DisplayChoice()
    {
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

        var ordered = displays.OrderBy(d => d.Area.X).ThenBy(d => d.Area.Y).ToArray();
        var map = new ScreenMap([.. ordered.Select(d => d.Area)]);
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
            AutomationProperties.SetName(tile, display.Label + WindowPlacement.BuildLabelSuffix(display, displays) + (display.Primary ? ", main" : ""));
            tile.Checked += (_, _) => Update(s => s with { Display = display.Id });
            map.Children.Add(tile);
        }
        RadioGroup(map);

        var away = Text("The display chosen here is not connected. Until it is back, the widgets show on the main screen.", "Text.Detail");
        away.Margin = new Thickness(2, 10, 0, 0);
        Bind(s =>
        {
            now.Text = "Where iRacing runs. Now: " + WindowPlacement.GetWindowLabel(WindowPlacement.FindDefaultWindow(s with { Display = "Auto" }, displays), displays) + ".";
            AutomationProperties.SetHelpText(auto, now.Text);
            var chosen = s.Display == "Auto" ? null : WindowPlacement.FindWindowById(s.Display, s, displays);
            auto.IsChecked = s.Display == "Auto";
            for (var i = 0; i < ordered.Length; i++)
                ((RadioButton)map.Children[i + 1]).IsChecked = ordered[i] == chosen;
            away.Visibility = s.Display != "Auto" && chosen == null ? Visibility.Visible : Visibility.Collapsed;
            if (away.Visibility == Visibility.Visible)
                foreach (var button in map.Children.OfType<RadioButton>())
                    button.IsTabStop = button == auto;
        });
        return new StackPanel { Margin = new Thickness(12), Children = { map, away } };
    }

    internal static Grid Scene(CornerRadius corners)
    {
        var scene = new Grid();
        scene.RowDefinitions.Add(new RowDefinition { Height = new GridLength(55, GridUnitType.Star) });
        scene.RowDefinitions.Add(new RowDefinition { Height = new GridLength(45, GridUnitType.Star) });
        var ground = new Border { Background = Fixed(0xFF4A4F57u), CornerRadius = new CornerRadius(0, 0, corners.BottomRight, corners.BottomLeft) };
        Grid.SetRow(ground, 1);
        scene.Children.Add(new Border { Background = Fixed(0xFF8EA3BCu), CornerRadius = new CornerRadius(corners.TopLeft, corners.TopRight, 0, 0) });
        scene.Children.Add(ground);
        return scene;
    }
}
