/*
 * Builds and switches the settings window's pages. Navigation radio buttons call ShowPage, which
 * builds each page once, caches it in pages, and swaps it into Scroller with a short fade and
 * slide. ShowPage also starts or stops per-page timers and updates the widget preview. Widget
 * pages are put together from shared rows (size, grow direction, spectating, style), each of which
 * pairs a getter on the settings with a with-expression updater. RadioGroup adds arrow-key
 * movement to any panel of radio buttons.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using PedalOverlay;
using RaceOverlay.Telemetry;
using Panel = System.Windows.Controls.Panel;
using RadioButton = System.Windows.Controls.RadioButton;

namespace RaceOverlay.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Adds one navigation button per page, with the accessible name falling back to the page key.
    /// </summary>
    void AddNavItem(string page, object content, string? name = null)
    {
        var item = new RadioButton { Content = content, Style = StyleOf("NavItem") };
        AutomationProperties.SetName(item, name ?? page);
        item.Checked += (_, _) => ShowPage(page);
        // Checked fires only when the check state changes, so clicking an already-checked item
        // would do nothing; this handler re-shows the page when Scroller holds some other content.
        item.Click += (_, _) =>
        {
            if (pages.TryGetValue(page, out var shown) && !ReferenceEquals(Scroller.Content, shown))
                ShowPage(page);
        };
        // Keyed by page, so adding the same page twice replaces the lookup entry while both
        // buttons stay in Nav; ShowPage checks this map to decide whether any item should stay
        // checked.
        navItems[page] = item;
        Nav.Children.Add(item);
    }

    /// <summary>
    /// On gives a dot filled with the Mark brush and no outline; off gives a hollow ring stroked
    /// with TextTertiary. Resource references let both brushes follow theme changes.
    /// </summary>
    static void ShowDot(Ellipse dot, bool on)
    {
        if (on)
        {
            dot.SetResourceReference(Shape.FillProperty, "Mark");
            dot.Stroke = null;
            return;
        }
        dot.Fill = null;
        dot.SetResourceReference(Shape.StrokeProperty, "TextTertiary");
        dot.StrokeThickness = 1.5;
    }

    void ShowStatus()
    {
        // The paint line is refreshed on every call, before the early return below.
        if (paintLine != null) paintLine.Text = paintStatus();
        // Demo wins over the connection state; anything other than Connected falls to the default
        // value, which the fallback arms show as waiting.
        Status status = demo ? Status.Demo
            : sourceState() == SourceState.Connected ? Status.Connected
            : default;
        // Text and dot are rewritten only when the derived status changes, so frequent calls cost
        // little.
        if (status == shownStatus) return;
        shownStatus = status;
        StatusText.Text = status switch
        {
            Status.Connected => "iRacing connected",
            Status.Demo => "Demo race",
            _ => "Waiting for iRacing",
        };
        StatusDot.SetResourceReference(Shape.FillProperty, status switch
        {
            Status.Connected => "Success",
            Status.Demo => "Mark",
            _ => "TextTertiary",
        });
    }

    // Arrow keys move the choice; only the checked item is a tab stop
    internal static void RadioGroup(Panel group)
    {
        // The list is a snapshot taken now, so buttons added to the panel later get neither the
        // tab-stop handling nor arrow keys.
        var items = group.Children.OfType<RadioButton>().ToList();
        foreach (var item in items)
        {
            item.IsTabStop = false;
            item.Checked += (_, _) =>
            {
                // Makes the newly checked button the group's only tab stop, so Tab enters the
                // group at the current choice.
                foreach (var other in items) other.IsTabStop = other == item;
            };
        }
        group.PreviewKeyDown += (_, e) =>
        {
            var step = e.Key switch
            {
                Key.Left or Key.Up => -1,
                Key.Right or Key.Down => 1,
                _ => 0,
            };
            // Key presses are left for normal handling if they are not arrows or focus is not on
            // one of the buttons.
            var focused = items.FindIndex(x => x.IsKeyboardFocused);
            if (step == 0 || focused < 0) return;
            // Movement clamps at the ends rather than wrapping: with three items, Right on index 2
            // gives Clamp(3, 0, 2) = 2 and stays put.
            var next = items[Math.Clamp(focused + step, 0, items.Count - 1)];
            next.Focus();
            // Checking the button raises Checked, which updates tab stops and, for nav items,
            // shows the page.
            next.IsChecked = true;
            e.Handled = true;
        };
    }

    void ShowPage(string page)
    {
        // The name returned by Moved is used for every check that follows.
        page = Moved(page);
        // Pages with no nav item of their own clear every check, so no item looks selected.
        if (!navItems.ContainsKey(ItemOf(page)))
            foreach (var item in navItems.Values) item.IsChecked = false;
        if (page != StylesPage) EndProPreview();
        // Pages are built on first visit and reused afterwards, so their controls keep their state
        // between visits.
        if (!pages.TryGetValue(page, out var content)) pages[page] = content = BuildPage(page);
        if (page != StylesPage) hideUndo?.Invoke();
        PageHeader.Child = headers.GetValueOrDefault(page);
        Scroller.Content = content;
        Scroller.ScrollToTop();
        // New content animates in from transparent and from a downward offset of 10.
        Motion.From(content, UIElement.OpacityProperty, 0d, 200, EasingMode.EaseOut, null);
        Motion.From(content.RenderTransform, TranslateTransform.YProperty, 10d, 200, EasingMode.EaseOut, null);
        LastPage = page;
        // Writes to the store only when there is a newest entry and it differs from the one
        // already read, so repeat visits cause no update.
        if (page == ChangelogPage && NewestChange != "" && store.Current.ChangelogRead != NewestChange)
            store.Update(s => s with { ChangelogRead = NewestChange });
        // Each timer runs only while its page is shown.
        if (page == GeneralPage) StartReadout();
        else readoutTimer.Stop();
        if (page == ReferencePage) StartReferenceStatus();
        else referenceTimer.Stop();
        // Widget pages parse as a WidgetKind and are remembered, so non-widget pages such as
        // General keep previewing the last widget; the reference page previews Inputs.
        if (Enum.TryParse<WidgetKind>(page, out var kind)) LastWidget = kind;
        else if (page == ReferencePage) LastWidget = WidgetKind.Inputs;
        if (page == StylesPage) PreviewStyles();
        else
        {
            // These pages show the preview with no widget.
            var noWidget = page is StreamingPage or PaintsPage or LicencePage or ChangelogPage;
            Preview.Show(noWidget ? (WidgetKind?)null : LastWidget, PreviewHint(page), true);
        }
        ShowRefuelPreview(store.Current);
    }

    /// <summary>
    /// Hint text shown under the preview for each page; unlisted pages get the generic sample text.
    /// </summary>
    static string PreviewHint(string page) => page switch
    {
        "Standings" => "Sample session. Show after and In qualifying apply on track only.",
        "SpectatorStandings" => "Sample race in the layout Columns from picks. On track it shows only while you're not driving.",
        "Stints" => "Sample endurance race. On track it shows in races only.",
        "Relative" => "Sample race. Qualifying settings apply on track only.",
        "Fuel" => "Sample race. Calculation settings apply on track only.",
        "TrackMap" => "Sample track. The real map comes from your telemetry, your first clean lap or OpenStreetMap.",
        "CarLeftRight" => "Sample: a car on each side. On track it shows only while a car is beside you, unless Show is Always.",
        "PitHelper" => "Sample: 32 m to your box, 2 km/h too fast. On track it shows only on the way into the pits and in the pit lane.",
        "Pedals" => "Sample: a downshift into a left-hander. On track it shows your inputs live.",
        "Abs" => "Sample: ABS working. On track it blinks while your ABS works.",
        "Dash" => "Sample: fourth gear near the shift point. On track it shows your car's speed, gear and revs live.",
        "FlagPanel" => "Sample: debris on track. On track it shows only while a flag is out.",
        "Traffic" => "Sample: a car lapping you, 0.7 s behind. On track it shows only while a car is close.",
        "PitExit" => "Sample race. On track the pit loss is learned from the stops in the session, then stored for the track.",
        "Inputs" => "Sample: a braking zone. On track it traces your inputs live.",
        "InputsPanel" => "Sample: a braking zone and a downshift. On track it shows your inputs live.",
        "LapTimes" => "Sample laps. On track it shows your laps this session.",
        "LapHistory" => "Sample stint. Dimmed laps were invalid, in the pits or under caution.",
        "Consistency" => "Sample stint. Only clean laps count: valid, no pit lap, no caution.",
        "Chat" => "Sample chat. Set your channel on the Accounts page.",
        "StreamStats" => "Sample numbers. Set your channel on the Accounts page.",
        ReferencePage => "Sample: a braking zone. With Show reference lap on, faint lines show the reference lap.",
        ReferenceGraphPage => "Sample: the reference lap's braking zone. On track it shows the reference lap where you are now.",
        GeneralPage => "Sample race. Show widgets applies on track only.",
        StylesPage => "Sample race. Shown even when the widget is turned off.",
        _ => "Sample race.",
    };

    /// <summary>
    /// Named pages map to their own views; any other name is parsed as a WidgetKind, so a name that
    /// is neither throws from Enum.Parse.
    /// </summary>
    FrameworkElement BuildPage(string page) => page switch
    {
        ProfilesPage => LockPro(ProfilesView(), ProfilesPage),
        StylesPage => BuildStylesView(),
        GeneralPage => General(),
        StreamingPage => LockPro(StreamingSetup(), StreamingPage),
        PaintsPage => PaintsView(),
        LicencePage => LicenceView(),
        ChangelogPage => ChangelogView(),
        ReferencePage => LockPro(ReferenceLapPage(), "The reference lap with its brake cues"),
        ReferenceGraphPage => ReferenceGraphView(),
        _ => WidgetPage(Enum.Parse<WidgetKind>(page)),
    };

    FrameworkElement WidgetPage(WidgetKind kind)
    {
        // If the kind has no entry in KnownWidgets, Find returns the default tuple and name is
        // null.
        var name = Array.Find(KnownWidgets, x => x.Item1 == kind.ToString()).Item2;
        var size = SizeRow(kind);
        // The toggle reads off while the widget is locked, whatever is stored; turning it on or
        // off replaces only this widget's Enabled flag.
        var toggle = Toggle(s => !Locked(kind) && s.Widgets.Get(kind).Enabled,
            (s, on) => s with { Widgets = s.Widgets.With(kind, s.Widgets.Get(kind) with { Enabled = on }) });
        toggle.IsEnabled = !Locked(kind);
        AutomationProperties.SetName(toggle, "Show on screen");
        AutomationProperties.SetHelpText(toggle, "Turned off, it uses no resources.");
        toggle.ToolTip = "Show on screen. Turned off, it uses no resources.";
        UIElement[] rows;
        // Spectator standings skips the spectating switch, since it shows only while not driving.
        if (kind != WidgetKind.SpectatorStandings)
            rows = [SpectatingRow(kind), size, .. GrowRows(kind), StyleRow(kind)];
        else
            rows = [size, .. GrowRows(kind), StyleRow(kind)];
        var page = TitledPage(WidgetKinds.Title(kind), toggle, name,
        [
            Group(null, rows),
            .. Options(kind),
            Text("Widgets show while you're in a session. To see and place them anytime, use Edit layout.", "Text.Hint"),
        ]);
        // Locked widgets are still built in full and then wrapped by LockPro.
        return Locked(kind) ? LockPro(page, WidgetKinds.Title(kind)) : page;
    }

    /// <summary>
    /// Slider from 50 to 250. It reads the widget's scale from its place on the current displays
    /// and writes into the layout of the default window for those displays, so each display setup
    /// keeps its own value.
    /// </summary>
    UIElement SizeRow(WidgetKind kind, string label = "Size") =>
        SliderRow(label, 50d, 250d,
            s => WindowPlacement.GetWidgetPlace(s, kind, displays).Scale,
            (s, v) => WindowPlacement.WithLayoutUpdated(s, WindowPlacement.FindDefaultWindow(s, displays),
                l => l.With(kind, l.Get(kind) with { Scale = v })),
            1d, 100d, null, "Each display keeps its own.");

    /// <summary>
    /// An empty prefix gives labels like "Grows sideways"; "Spectator" gives "Spectator grows
    /// sideways". The shown labels and stored values are the same strings.
    /// </summary>
    UIElement[] GrowRows(WidgetKind kind, string prefix = "")
    {
        var grows = prefix == "" ? "Grows" : prefix + " grows";
        return
        [
            this.ValueRow<string>(grows + " sideways", "When it gets wider, e.g. in team races. The other edge stays put.",
                new[] { "Left", "Auto", "Right" }, new[] { "Left", "Auto", "Right" },
                s => s.Widgets.Get(kind).GrowX,
                (s, v) => s with { Widgets = s.Widgets.With(kind, s.Widgets.Get(kind) with { GrowX = v }) }),
            this.ValueRow<string>(grows + " up or down", "When it gets taller, e.g. more rows.",
                new[] { "Up", "Auto", "Down" }, new[] { "Up", "Auto", "Down" },
                s => s.Widgets.Get(kind).GrowY,
                (s, v) => s with { Widgets = s.Widgets.With(kind, s.Widgets.Get(kind) with { GrowY = v }) }),
        ];
    }

    /// <summary>
    /// The extra rows are revealed from the stored Enabled flag alone, while the switch itself also
    /// reads off when locked.
    /// </summary>
    UIElement SpectatorGroup()
    {
        var toggle = SwitchRow("Spectator standings",
            "A second Standings window with a place of its own. It shows only while you're not driving.",
            s => !Locked(WidgetKind.SpectatorStandings) && s.Widgets.Get(WidgetKind.SpectatorStandings).Enabled,
            (s, v) => s with { Widgets = s.Widgets.With(WidgetKind.SpectatorStandings,
                s.Widgets.Get(WidgetKind.SpectatorStandings) with { Enabled = v }) });
        return Group("Spectator standings",
        [
            ProOnly(toggle),
            .. Reveal(s => s.Widgets.Get(WidgetKind.SpectatorStandings).Enabled,
            [
                this.ValueRow<string>("Columns from", "Same as driving: Race in races, Practice & qualifying otherwise.",
                    new[] { "Spectating layout", "Same as driving", "Race", "Practice & qualifying" },
                    StandingsOptions.SpectatorLayouts,
                    s => s.Standings.SpectatorLayout,
                    (s, v) => s with { Standings = s.Standings with { SpectatorLayout = v } }),
                SizeRow(WidgetKind.SpectatorStandings, "Spectator size"),
                .. GrowRows(WidgetKind.SpectatorStandings, "Spectator"),
                StyleRow(WidgetKind.SpectatorStandings, "Spectator style"),
            ]),
        ]);
    }

    /// <summary>
    /// While widgets show only in the car, the switch reads off but the stored Spectating value is
    /// kept, so it comes back when that mode is left.
    /// </summary>
    UIElement SpectatingRow(WidgetKind kind)
    {
        var row = SwitchRow("Show while spectating", "Also in the garage and in replays.",
            s => s.Widgets.Get(kind).Spectating && !IsShownInCar(s),
            (s, on) => s with { Widgets = s.Widgets.With(kind, s.Widgets.Get(kind) with { Spectating = on }) });
        // Dims the row and swaps its help text to say why it is off whenever the in-car-only mode
        // is active.
        Bind(s => Dim(row, IsShownInCar(s), IsShownInCar(s)
            ? "Off for every widget: Show widgets is Only in the car (General)."
            : "Also in the garage and in replays."));
        return row;
    }

    /// <summary>
    /// Shows "Customised" only when the build is not free and the widget has its own look;
    /// otherwise it shows "Shared". Activating the row opens that widget's style editor.
    /// </summary>
    UIElement StyleRow(WidgetKind kind, string label = "Style") =>
        NavRow(label, null, s => !free && OwnLook(s, kind) ? "Customised" : "Shared", () => StyleWidget(kind));

    /// <summary>
    /// Formats through Count and appends a px unit.
    /// </summary>
    static string Px(double v) => Count(v) + " px";
}
