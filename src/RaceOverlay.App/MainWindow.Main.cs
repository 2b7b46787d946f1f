using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using PedalOverlay;
using RaceOverlay.Race;
using RaceOverlay.Rendering;
using RaceOverlay.Telemetry;
using TwitchAuth;

namespace RaceOverlay.App;

// The window itself: what TrayApp hands it, the sidebar, the timers, and how every control follows the settings.
public partial class MainWindow
{
    internal MainWindow(SettingsStore store, bool demo, Func<SourceState> sourceState, Func<long> renders,
        Action toggleEditMode, IReadOnlyList<MonitorInfo>? displays, StreamGateway stream,
        Func<ReferenceStatus>? referenceStatus, Action<ReferenceOptions>? playCueTest, Func<string>? paintStatus,
        LicenceManager? licence, Action<string> quitApp, Func<DateTime>? now,
        Func<IReadOnlyList<(string, int)>>? sessionClasses)
    {
        this.store = store;
        this.demo = demo;
        this.sourceState = sourceState;
        this.renders = renders;
        this.toggleEditMode = toggleEditMode;
        this.displays = displays ?? WindowPlacement.EnumerateWindows();
        this.stream = stream;
        this.referenceStatus = referenceStatus ?? (() => ReferenceStatus.None);
        this.playCueTest = playCueTest!;
        this.paintStatus = paintStatus ?? (() => "");
        this.licence = licence;
        this.quitApp = quitApp;
        this.now = now ?? (() => DateTime.Now);
        this.sessionClasses = sessionClasses ?? (() => []);
        free = Edition.Free;
        profiles = new Profiles(store.DataDir, store);

        InitializeComponent();
        Width = Math.Min(Sidebar + PageColumn + PreviewColumn + FrameWidth, SystemParameters.WorkArea.Width);
        ApplyTheme(store.Current.Theme);
        SourceInitialized += (_, _) => Dwm.TitleBar(new WindowInteropHelper(this).Handle, Palette.IsLight(theme!));

        Alert = AlertWithDialog;
        Confirm = ConfirmWithDialog;
        PickExportFile = PickExportFileWithDialog;
        PickImportFile = PickImportFileWithDialog;
        PickLapFile = PickLapFileWithDialog;
        PickWheelFile = PickWheelFileWithDialog;
        ShowPopup = (popup, open) => popup.IsOpen = open;

        // Made here, not in a page: the General page's cards take them in each time it is built.
        cpuValue = Text("–", "Text.Title");
        memoryValue = Text("–", "Text.Title");
        rendersValue = Text("–", "Text.Title");
        statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        statusTimer.Tick += (_, _) => ShowStatus();
        readoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        readoutTimer.Tick += (_, _) => Measure();
        referenceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        foreach (var preview in new[] { Preview, RefuelPreview })
        {
            preview.Monitors = this.displays;
            preview.WantedChanged += () => ShowRefuelPreview(store.Current);
        }
        RefuelPreview.Subject = "Refuel screen";
        RefuelPreview.Pit = true;
        RefuelPreview.Show(WidgetKind.Fuel, RefuelHint, false);

        BuildNav();
        BuildProfileSwitcher();
        TakeStyleBaseline();
        EditButton.Click += (_, _) => toggleEditMode();
        store.Changed += OnStoreChanged;
        if (licence != null)
        {
            licence.Changed += OnLicenceChanged;
            ShowLicensedNav();
        }
        Closed += (_, _) =>
        {
            closing.Cancel();
            store.Changed -= OnStoreChanged;
            if (licence != null) licence.Changed -= OnLicenceChanged;
            statusTimer.Stop();
            readoutTimer.Stop();
            referenceTimer.Stop();
            Preview.Close();
            RefuelPreview.Close();
            inlineProPreview?.Close();
        };

        Sync(store.Current);
        ShowStatus();
        statusTimer.Start();
        Select(licence is { Unlocked: false } ? LicencePage : LastPage);
        CountOpen(AskUrl);
    }

    readonly Dictionary<string, FrameworkElement> pages = [];
    readonly Dictionary<string, RadioButton> navItems = [];
    readonly Dictionary<string, UIElement> headers = [];
    readonly Dictionary<string, Border> installedTags = [];
    readonly List<Action<Settings>> classGroups = [];
    readonly HashSet<Panel> cardLists = [];
    readonly List<Popup> stylePopups = [];
    readonly List<(WidgetKind? Kind, ComboBoxItem Item)> scopes = [];
    readonly CancellationTokenSource closing = new();
    readonly Process process = Process.GetCurrentProcess();
    readonly TextBlock cpuValue, memoryValue, rendersValue;
    readonly Func<DateTime> now;
    // How each control shows the settings, and whether it belongs to the Styles page (see Bind).
    readonly List<(Action<Settings> Show, bool Styles)> binds = [];
    SavedStyle styleBaseline = null!;
    Border? updateNotice, installNotice;

    string ReferenceDataDir => store.DataDir;
    string WheelDataDir => store.DataDir;

    DateTime Now() => now();

    internal void SetEditMode(bool on) => EditButton.IsChecked = on;

    internal void ShowVersion(string version) => MarkInstalled(version);

    internal void ShowUpdateReady(string version, Action restart)
    {
        restartNow = restart;
        var button = PrimaryButton("Restart now");
        button.Click += (_, _) => restartNow?.Invoke();
        updateNotice = Notice(updateNotice, "Version " + version + " is ready. It installs when the app quits.", button);
    }

    internal void ShowInstalled(string folder)
    {
        installFolder = folder;
        installNotice = Notice(installNotice, "Installed in " + installFolder + ". Start it from the Start menu next time.", null);
    }

    // A notice above the Edit layout button; a newer one of the same kind takes the older one's place.
    Border Notice(Border? old, string text, Button? action)
    {
        var line = Text(text, "Text.Detail");
        line.TextWrapping = TextWrapping.Wrap;
        var content = new StackPanel { Children = { line } };
        if (action != null)
        {
            action.Margin = new Thickness(0, 8, 0, 0);
            action.HorizontalAlignment = HorizontalAlignment.Left;
            content.Children.Add(action);
        }
        var notice = new Border { Style = StyleOf("Card"), Padding = new Thickness(12, 10, 12, 10),
                                  Margin = new Thickness(0, 0, 0, 10), Child = content };
        var below = (Panel)EditButton.Parent;
        if (old != null) below.Children.Remove(old);
        below.Children.Insert(0, notice);
        return notice;
    }

    // The sidebar: the app's own pages, each section's widgets under its heading, then the pages about the app.
    void BuildNav()
    {
        foreach (var page in new[] { GeneralPage, StylesPage, ProfilesPage })
            AddNavItem(page, NavLabel(page), NavLabel(page));
        foreach (var (section, sectionPages) in Sections)
        {
            Nav.Children.Add(Text(section, "Text.Group"));
            foreach (var page in sectionPages)
                AddNavItem(page, NavLabel(page), NavLabel(page));
        }
        Nav.Children.Add(new Border { Style = StyleOf("Divider") });
        AddNavItem(PaintsPage, PaintsPage);
        if (licence != null) AddNavItem(LicencePage, LicencePage);
        ChangelogDot = new Ellipse { Width = 7, Height = 7, Margin = new Thickness(8, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        AddNavItem(ChangelogPage, new StackPanel { Orientation = Orientation.Horizontal,
            Children = { new TextBlock { Text = ChangelogPage }, ChangelogDot } }, ChangelogPage);
        Bind(s => ShowDot(ChangelogDot, NewestChange != "" && s.ChangelogRead != NewestChange));
    }

    // The widgets offered under Editing on the Styles page, in sidebar order, each second window after its first.
    IEnumerable<WidgetKind> StyleOrder() =>
        Sections.SelectMany(s => s.Pages).SelectMany(page => page switch
        {
            "Standings" => [WidgetKind.Standings, WidgetKind.SpectatorStandings],
            ReferencePage => [WidgetKind.ReferenceGraph],
            _ => Enum.TryParse(page, out WidgetKind kind) ? [kind] : Array.Empty<WidgetKind>(),
        });

    void Select(string page)
    {
        if (navItems.TryGetValue(page, out var item) && item.IsChecked != true) item.IsChecked = true;
        else ShowPage(page);
    }

    // A control registers how it shows the settings and shows them once. Controls of the Styles page show what
    // the pickers edit (a Pro preview while one is open), the others what is stored.
    void Bind(Action<Settings> show)
    {
        binds.Add((show, buildingStyles));
        var was = syncing;
        syncing = true;
        try { show(buildingStyles ? StyleSettings : store.Current); }
        finally { syncing = was; }
    }

    // Setting a control's value raises its change event: while the controls are being synced nothing is written.
    // During a Pro preview the Styles page changes the preview only; the overlays keep the stored settings.
    void Update(Func<Settings, Settings> change)
    {
        if (syncing) return;
        if (proPreview is { } preview)
        {
            proPreview = change(preview);
            Sync(store.Current);
            return;
        }
        store.Update(change);
    }

    // The store changes on the overlay's thread too: one sync is queued on this one for any number of changes.
    void OnStoreChanged(Settings _)
    {
        if (Interlocked.Exchange(ref syncQueued, 1) == 0)
            Dispatcher.BeginInvoke(() =>
            {
                syncQueued = 0;
                Sync(store.Current);
            });
    }

    void Sync(Settings s)
    {
        var styles = StyleSettings;
        var was = syncing;
        syncing = true;
        try
        {
            foreach (var (show, forStyles) in binds.ToArray()) show(forStyles ? styles : s);
        }
        finally { syncing = was; }
        RefreshClassGroups(s);
        ApplyTheme(s.Theme);
        Preview.Show(styles);
        inlineProPreview?.Show(styles);
        RefuelPreview.Show(styles);
        ShowRefuelPreview(s);
    }

    // The theme's colours sit beside the Theme's styles in the window's resources; a change swaps them.
    void ApplyTheme(string next)
    {
        if (next == theme) return;
        theme = next;
        var light = Palette.IsLight(next);
        var merged = Resources.MergedDictionaries;
        if (merged.Count > 1) merged[1] = Palette.Brushes(light);
        else merged.Add(Palette.Brushes(light));
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd != 0) Dwm.TitleBar(hwnd, light);
    }

    // Closure structs of the page builders: a grid filled three to a row, and a border blended from its box.
    struct GridHolder
    {
        public Grid grid;
    }

    struct BorderParts
    {
        public double Scale;
        public int box;
    }
}
