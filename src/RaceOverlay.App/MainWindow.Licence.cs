/*
 * Builds several settings pages of the main window and the helpers they share: the change list
 * with an "Installed" tag on each release, the licence page with its activate, check and remove
 * controls, the reorderable fuel field list, class colour groups, dash groups and the paint
 * download page. Pages are put together from shared builders such as Page, Group, Row and
 * SwitchRow. Switches write changes back as record "with" copies of Settings. The installedTags
 * map links ReleaseCard to MarkInstalled, and showLicence links LicenceView to OnLicenceChanged.
 * The free flag routes settings through Edition.Limit, hides the fuel grips and marks Pro widgets
 * as locked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace RaceOverlay.App;

public partial class MainWindow : Window
{
    internal const string ChangelogPage = "Changelog";
    private string? installedVersion;
    private const string RefuelHint = "Sample stop. Shows while your car is serviced in its box.";
    internal const string LicencePage = "Licence";
    internal const string TrialUrl = "https://vendor.example/#pricing";
    internal const string AccountUrl = "https://vendor.example/account/";
    /// <summary>
    /// When null, ShowLicensedNav returns at once and leaves the navigation as it is.
    /// </summary>
    private readonly RaceOverlay.Rendering.LicenceManager? licence;
    private readonly Action<string> quitApp;
    internal Action<string>? Alert;
    /// <summary>
    /// Set by LicenceView to its form's RefreshView so that OnLicenceChanged can repaint the page.
    /// It stays null until the page is first built, and the call is skipped until then.
    /// </summary>
    private Action? showLicence;
    private readonly Func<IReadOnlyList<(string, int)>> sessionClasses;
    internal const string ClassColoursDetail = "By speed, fastest class first. Shared by the Standings, Relative, Stints and Track map.";
    private TextBlock? paintLine;
    /// <summary>
    /// In the free edition Runs passes settings through Edition.Limit, Locked reports Pro widgets,
    /// and fuel field reordering is switched off.
    /// </summary>
    private readonly bool free;
    private readonly Profiles profiles;
    internal Func<string, string, string>? PickExportFile;
    internal Func<string, string>? PickImportFile;
    internal Func<string, bool>? Confirm;
    private Settings? proPreview;
    private bool buildingStyles;
    private Action? showProPreview;
    private Preview? inlineProPreview;
    private const string ProPreviewHint = "Pro preview only · Your overlays are unchanged";
    private readonly Func<RaceOverlay.Race.ReferenceStatus> referenceStatus;
    private readonly Action<ReferenceOptions> playCueTest;
    private readonly DispatcherTimer referenceTimer;
    private Action? refreshReference;
    private Button? referenceOpen;
    private Button? referenceGraphOpen;
    private Button? referenceGraphBack;
    private const string Garage61Help = "On garage61.net, open a lap and download its telemetry as CSV. Load it while you're in a session with that car and track.";
    internal Func<string>? PickLapFile;
    private WidgetKind? styleScope;
    private ComboBox? scopeBox;
    private Action? hideUndo;
    private Action? showStyleLine;
    internal Action<Popup, bool>? ShowPopup;
    private const string AllBadges = "Class bands, licence, iRating, pit and wet tags, the pit light and platform logos.";
    private const string CornersDefault = "Widget default: the Standings square, the others 4 px.";
    internal const string SupportEmail = "info@vendor.example";
    internal const string StylesPage = "Styles";
    internal const string GeneralPage = "General";
    internal const string PerformancePage = "Performance";
    internal const string StreamingPage = "Streaming";
    internal const string PaintsPage = "Trading Paints";
    internal const string ProfilesPage = "Profiles";
    internal const string ReferencePage = "Reference";
    internal const string ReferenceGraphPage = "ReferenceGraph";
    private const double Sidebar = 241;
    private const double PageColumn = 752;
    private const double PreviewColumn = 396;
    private const double FrameWidth = 16;
    private const double FrameHeight = 39;
    private const double PreviewChrome = 158;
    private readonly SettingsStore store;
    private readonly bool demo;
    private readonly IReadOnlyList<PedalOverlay.MonitorInfo> displays;
    private readonly Func<RaceOverlay.Telemetry.SourceState> sourceState;
    private readonly Func<long> renders;
    private readonly Action toggleEditMode;
    private readonly TwitchAuth.StreamGateway stream;
    private readonly Func<string> paintStatus;
    private readonly DispatcherTimer statusTimer;
    private readonly DispatcherTimer readoutTimer;
    private string? theme;
    private Status? shownStatus;
    private bool syncing;
    private int syncQueued;
    private TimeSpan lastCpu;
    private long lastAt;
    private long lastRenders;
    internal const string SupportUrl = "https://ko-fi.com/examplecreator";

    /// <summary>
    /// Records the version and updates every tag already built, so cards made before the version
    /// was known still show it. Cards built later read installedVersion in ReleaseCard. Versions
    /// are compared with Changelog.Same rather than plain string equality.
    /// </summary>
    void MarkInstalled(string version)
    {
        installedVersion = version;
        foreach (var (v, tag) in installedTags) tag.Visibility = Changelog.Same(v, version) ? Visibility.Visible : Visibility.Collapsed;
    }

    FrameworkElement ChangelogView()
    {
        var releases = Changelog.Load();
        // With no releases the page shows a single hint instead of an empty list of cards.
        if (releases.Count == 0)
            return Page(ChangelogPage,
                "What changed in each version of AlviTo, newest first.",
                Text("The list of changes could not be read.", "Text.Hint"));
        return Page(ChangelogPage,
            "What changed in each version of AlviTo, newest first.",
            [.. releases.Select(ReleaseCard)]);
    }

    UIElement ReleaseCard(Changelog.Release release)
    {
        var installed = Text("Installed", "Text.Detail");
        installed.Margin = new Thickness(0);
        installed.SetResourceReference(TextBlock.ForegroundProperty, "AccentText");
        var tag = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 1, 8, 2),
                               VerticalAlignment = VerticalAlignment.Center, Child = installed };
        tag.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
        tag.Visibility = Changelog.Same(release.Version, installedVersion)
            ? Visibility.Visible : Visibility.Collapsed;
        // Tags are keyed by version. Rebuilding the page, or two releases with the same version,
        // overwrites the entry, so MarkInstalled updates only the most recent tag for that
        // version.
        installedTags[release.Version] = tag;
        // The tag is added first and docked right. The head is the DockPanel's last child, so it
        // fills the remaining width to the left of the tag.
        DockPanel.SetDock(tag, Dock.Right);

        var number = Text(release.Version, "Text.Label");
        number.FontWeight = FontWeights.SemiBold;
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(number);
        if (release.Date is { } released)
        {
            // Invariant culture keeps month names in English whatever the system locale is.
            var date = Text(released.ToString("d MMMM yyyy", CultureInfo.InvariantCulture), "Text.Detail");
            date.Margin = new Thickness(10, 0, 0, 0);
            date.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(date);
        }

        var content = new StackPanel();
        content.Children.Add(new DockPanel { Children = { tag, head } });
        foreach (var note in release.Notes)
        {
            var dot = Text("•", "Text.Body");
            // A fixed bullet width keeps the first line of every note at the same indent.
            dot.Width = 14;
            DockPanel.SetDock(dot, Dock.Left);
            content.Children.Add(new DockPanel
            {
                Margin = new Thickness(0, 6, 0, 0),
                Children = { dot, Text(note, "Text.Body") },
            });
        }
        var card = new Border { Style = StyleOf("Card"),
                                Padding = new Thickness(16, 12, 16, 14),
                                Margin = new Thickness(0, 12, 0, 0), Child = content };
        return card;
    }
    internal Ellipse? ChangelogDot;
    string? installFolder;
    Action? restartNow;
    private const string BoxDetail = "How long the car stood still at its stop. Counts while it stands, then stays until its next stop.";
    private const string TyreHint = "A ring after the iRating: white dry, blue wet. With several dry compounds the letter is in it.";
    private const string NotInTable = "Classic layout only.";
    private const string StintLapsDetail = "Laps on this fuel: driven since your stop plus what the tank still reaches.";
    private const string TankBarDetail = "Fuel in the tank against the usable tank, with a tick at what the finish needs.";
    internal const string RelativeNameWidthDetail = "Longer names are cut to fit. With few columns it stays as wide as its bars need.";
    internal const string YouTubeKeyHelp = "https://developers.google.com/youtube/v3/getting-started";
    private const string TopDetail = "Always shown, then the cars around you.";
    internal const string RacesOnly = "Races only. Set it in the Race or Spectating layout.";
    internal Func<string>? PickWheelFile;
    internal const string TeamNamesLabel = "Names in team races";

    internal UIElement FuelFieldList(params UIElement[] switchRows)
    {
        // Each row must be a Border whose Child is a SettingRow with the switch as its second
        // child. Any other shape fails the casts with an InvalidCastException.
        Border[] rows = [.. switchRows.Cast<Border>()];
        foreach (Border row in rows)   // each field's own switch is what steps it too
            AutomationProperties.SetHelpText(((SettingRow)row.Child).Children[1], "Drag the handle, or press Alt+Up or Alt+Down, to move this field.");
        var list = new ReorderList(rows, () => new Border { Style = StyleOf("Divider") });
        // Moves are ignored in the free edition and in the Table layout. Otherwise
        // FuelOptions.Moved computes the new order from the stored order, the moved field and its
        // target place.
        list.Moved += (field, to) =>
        {
            if (free || IsTable(store.Current)) return;
            Update(s => s with { Fuel = s.Fuel with { Order = FuelOptions.Moved(s.Fuel.Order, field, to) } });
        };
        var orderHint = free
            ? "Changing the field order is part of Obnerel Pro, which arrives soon. The switched-on fields fill the widget in this order."
            : "Drag a field by its handle to move it, or press Alt+Up or Alt+Down on its switch. The switched-on fields fill the widget in this order.";
        var hint = Text(orderHint, "Text.Detail");
        hint.Margin = new Thickness(16, 10, 16, 12);

        Bind(s =>
        {
            // The order is packed into a long, and FieldAt reads the field at each place from 0 to
            // rows.Length - 1. With three rows, list.Show gets three field indexes, listed first
            // place first.
            long packed = FuelOptions.PackOrder(Runs(s).Fuel.Order);
            list.Show([.. Enumerable.Range(0, rows.Length).Select(place => FuelOptions.FieldAt(packed, place))]);
            bool table = IsTable(s);   // no grip in the Table layout, so no field can be moved
            for (int f = 0; f < rows.Length; f++)
                list.GripOf(f).Visibility = free || table ? Visibility.Hidden : Visibility.Visible;
            // The Table message takes priority over the edition hint, because no field can move
            // there in either edition.
            hint.Text = table ? "Field order: Classic layout only. The Table has fixed places." : orderHint;
        });
        return new StackPanel { Children = { list, new Border { Style = StyleOf("Divider") }, hint } };
    }

    void ShowRefuelPreview(Settings s)
    {
        // The refuel preview shows only when all three hold: the main preview is visible, the Fuel
        // page is open, and the refuel screen is switched on.
        bool shown = Preview.Visibility == Visibility.Visible && LastPage == "Fuel" && s.Fuel.RefuelScreen;
        RefuelPreview.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        var rows = PreviewHost.RowDefinitions;
        // While shown, the first row is capped at the main preview's wanted height, and the second
        // row takes the rest up to its own wanted height. When hidden, the caps are lifted and the
        // second row sizes to its collapsed content.
        rows[0].MaxHeight = shown ? Preview.Wanted : double.PositiveInfinity;
        rows[1].Height = shown ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        rows[1].MaxHeight = shown ? RefuelPreview.Wanted : double.PositiveInfinity;
    }

    void AlertWithDialog(string text)
    {
        // A modal warning box owned by this window, so it stays in front of it until dismissed.
        MessageBox.Show(this, text, "AlviTo", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    void ShowLicensedNav()
    {
        if (licence == null) return;
        // Without an unlocked licence, every navigation item except the Licence entry is
        // collapsed, and so is the Edit button.
        foreach (UIElement item in Nav.Children)
            item.Visibility = licence.Unlocked || item == navItems[LicencePage] ? Visibility.Visible : Visibility.Collapsed;
        EditButton.Visibility = licence.Unlocked ? Visibility.Visible : Visibility.Collapsed;
    }

    void OnLicenceChanged(RaceOverlay.Licensing.LicenceState state)
    {
        // The state argument is not read. The work is posted to the window's dispatcher and runs
        // after the caller returns, so controls are touched only on the UI thread.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ShowLicensedNav();
            showLicence?.Invoke();
        }));
    }

    FrameworkElement LicenceView()
    {
        var form = new LicenceFormState();
        form.Window = this;
        form.check = licence;
        form.again = PrimaryButton("Check again", "Button.Secondary");
        // Row is built with an empty title and detail. RefreshView fills them in through the title
        // and detail references kept on the form.
        var status = (Border)Row("", "", form.again, false);
        AutomationProperties.SetName(form.again, "Check again");
        // This cast chain depends on the element tree that Row builds (Border, then SettingRow,
        // then a Panel whose first child is the title TextBlock). Changing Row's layout breaks
        // this line with an InvalidCastException.
        form.title = (TextBlock)((Panel)((SettingRow)status.Child).Children[0]).Children[0];
        form.detail = DetailOf(status);
        form.field = new TextBox { Style = StyleOf("Field"), Width = 280, MaxLength = 200, VerticalAlignment = VerticalAlignment.Center };
        form.activate = PrimaryButton("Activate", "Button.Primary");
        form.activate.Margin = new Thickness(8, 0, 0, 0);
        var keyRow = Row("Licence key", "",
            new StackPanel { Orientation = Orientation.Horizontal, Children = { form.field, form.activate } }, true);
        AutomationProperties.SetName(form.field, "Licence key");
        AutomationProperties.SetName(form.activate, "Activate");
        form.keyDetail = DetailOf(keyRow);
        form.keyGroup = Group("Activate this PC", keyRow);
        form.remove = PrimaryButton("Remove licence from this PC", "Button.Secondary");
        var removeRow = Row("Use the key on another PC", "", form.remove, true);
        AutomationProperties.SetName(form.remove, "Remove licence from this PC");
        form.removeDetail = DetailOf(removeRow);
        form.removeGroup = Group("This PC", removeRow);
        var links = Text("No key yet? ", "Text.Hint");
        links.Inlines.Add(WebLink("Start a free trial", TrialUrl));
        links.Inlines.Add(". Renew or manage your subscription in ");
        links.Inlines.Add(WebLink("My account", AccountUrl));
        links.Inlines.Add(".");
        form.working = null;
        form.keyNote = null;
        form.removeNote = null;
        // Each click handler lives on the form state, which holds all the controls it needs, so
        // the handlers do not capture locals of this method.
        form.activate.Click += form.CheckKeyClick;
        form.again.Click += form.CheckLicenceClick;
        form.remove.Click += form.RemoveLicenceClick;
        // Each rebuild replaces the stored refresh, so licence changes repaint only the most
        // recently built form.
        showLicence = form.RefreshView;
        form.RefreshView();
        return Page(LicencePage, "AlviTo needs a licence key. Activate it here once per PC.",
            Group("Status", status), form.keyGroup, form.removeGroup, links);
    }

    Hyperlink WebLink(string text, string url)
    {
        var link = new Hyperlink(new Run(text));
        link.SetResourceReference(TextElement.ForegroundProperty, "TextPrimary");
        // The hyperlink has no NavigateUri, so this Click handler is the only way it opens its
        // address.
        link.Click += (_, _) => stream.OpenUrl(url);
        return link;
    }

    /// <summary>
    /// Gives six labels: "Class 1 (fastest)" for rank 0, then "Class 2" to "Class 6".
    /// </summary>
    internal static IEnumerable<string> RankLabels() => Enumerable.Range(0, 6).Select(RankLabel);

    internal static string RankLabel(int rank) =>
        rank == 0 ? "Class 1 (fastest)" : "Class " + (rank + 1).ToString(CultureInfo.InvariantCulture);

    internal static (string, int)?[] ClassesAtRanks(IReadOnlyList<(string, int)> session) =>
        Enumerable.Range(0, 6).Select<int, (string, int)?>(i => i < session.Count ? session[i] : null).ToArray();

    FrameworkElement ClassColours()
    {
        var colours = new ClassColoursList();
        colours.Window = this;
        var group = (StackPanel)Group("Class colours");
        // Relies on Group returning a StackPanel whose second child is a Border wrapping the panel
        // that holds the rows.
        colours.list = (Panel)((Border)group.Children[1]).Child;
        colours.shown = null;
        // Registering Refresh lets RefreshClassGroups redraw these colours whenever the session's
        // classes change. The call that follows fills the group from the current settings.
        classGroups.Add(colours.Refresh);
        colours.Refresh(store.Current);
        return group;
    }

    void RefreshClassGroups(Settings s)
    {
        // The earlier value is saved and restored rather than reset to false, so a refresh nested
        // inside another sync does not clear the flag early.
        bool was = syncing;
        syncing = true;
        try
        {
            // The array snapshot lets a refresh add or remove class groups without breaking the
            // loop. The finally block restores the flag even if a refresh throws.
            foreach (var refresh in classGroups.ToArray()) refresh(s);
        }
        finally
        {
            syncing = was;
        }
    }

    UIElement[] DashGroups() =>
    [
        Group("Show",
            SwitchRow("Speed", "In km/h or mph, as set under Units.", DashBindings.Instance.GetDashSpeed, DashBindings.Instance.SetDashSpeed),
            SwitchRow("RPM", null, DashBindings.Instance.GetDashRpm, DashBindings.Instance.SetDashRpm)),
        Group("Shift bar",
            SliderRow("Lights", 8, 20, DashBindings.Instance.GetDashSegments, DashBindings.Instance.SetDashSegments, 1, 1, Count,
                "They fill with the revs and blink at your car's shift point."),
            SwitchRow("Plain white", "Off: blue, then green, amber and red toward the shift point.", DashBindings.Instance.GetDashWhiteBar, DashBindings.Instance.SetDashWhiteBar)),
    ];

    internal void RefreshStatus() => ShowStatus();

    /// <summary>
    /// Null until PaintsView has built the status line.
    /// </summary>
    internal string? PaintLineText => paintLine?.Text;

    FrameworkElement PaintsView()
    {
        // The status line starts with the text paintStatus returns at build time.
        paintLine = Text(paintStatus(), "Text.Body");
        paintLine.TextWrapping = TextWrapping.Wrap;
        return Page(PaintsPage, "Downloads the paints of every car in your iRacing session while the app runs, so you don't need the Trading Paints app.",
            Group(null,
                SwitchRow("Download paints", "If the Trading Paints app is running, it handles the paints instead.", s => s.Paints.Enabled,
                    (s, on) => WithPaints(s, o => o with { Enabled = on }))),
            Group("Include",
                SwitchRow("Helmets and suits", null, s => s.Paints.HelmetsAndSuits,
                    (s, on) => WithPaints(s, o => o with { HelmetsAndSuits = on })),
                SwitchRow("Spec maps", "The shine and metal of a paint.", s => s.Paints.SpecMaps,
                    (s, on) => WithPaints(s, o => o with { SpecMaps = on })),
                SwitchRow("Number decals", "Custom car numbers.", s => s.Paints.NumberDecals,
                    (s, on) => WithPaints(s, o => o with { NumberDecals = on }))),
            Group("Storage",
                this.ValueRow<int>("Delete unused paints", "Paints this app downloaded that no session used for that long. Your own paints stay.",
                    new[] { "After 30 days", "Never" }, new[] { 30, 0 },
                    s => s.Paints.DeleteAfterDays, (s, v) => WithPaints(s, o => o with { DeleteAfterDays = v }))),
            Group("Status", RowBox(paintLine)),
            Text("A paint you already have is not downloaded again. Paints come from tradingpaints.com.", "Text.Hint"));
    }

    /// <summary>
    /// True only in the free edition, and only for widget kinds that Edition.IsPro marks as Pro.
    /// </summary>
    bool Locked(WidgetKind kind) => free && Edition.IsPro(kind);

    /// <summary>
    /// The free edition gets the result of Edition.Limit, while other editions get the settings
    /// unchanged.
    /// </summary>
    Settings Runs(Settings s) => free ? Edition.Limit(s) : s;

    static void Grey(UIElement part)
    {
        part.IsEnabled = false;
        // The part is disabled and dimmed to 45 percent, so it stays visible but cannot be used.
        part.Opacity = 0.45;
    }

    FrameworkElement ProCard(string what) =>
        Group(null, Row("Pro, coming soon", what + " is part of Obnerel Pro, which arrives soon. The preview shows what it does.", ProTag(), false));

    TextBlock ProTag() => Text("PRO", "Text.Value");

    Border ProBadge(string feature)
    {
        var label = Text("PRO", "Text.TileTitle");
        label.FontSize = 10;
        var badge = new Border { Child = label, CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2, 6, 2),
                                 BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center,
                                 IsHitTestVisible = false };
        badge.SetResourceReference(Border.BackgroundProperty, "Surface");
        badge.SetResourceReference(Border.BorderBrushProperty, "BorderStrong");
        // Screen readers announce the feature name followed by ": Pro feature".
        AutomationProperties.SetName(badge, feature + ": Pro feature");
        return badge;
    }

    FrameworkElement ProHeading(TextBlock heading)
    {
        // The heading's margin moves to the new line and the heading's own margin becomes zero, so
        // spacing around the heading stays the same once it is wrapped. The heading must not
        // already sit in another panel, because a WPF element can have only one parent.
        var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = heading.Margin };
        heading.Margin = new Thickness(0);
        heading.VerticalAlignment = VerticalAlignment.Center;
        var badge = ProBadge(heading.Text);
        badge.Margin = new Thickness(8, 0, 0, 0);
        line.Children.Add(heading);
        line.Children.Add(badge);
        return line;
    }
}
