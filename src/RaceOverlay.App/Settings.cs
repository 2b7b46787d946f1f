using System.Text.Json;
using System.Text.Json.Serialization;
using RaceOverlay.Rendering;

namespace RaceOverlay.App;

/// <summary>
/// Immutable: every change returns a copy. Settings read from a file go through Normalized before
/// use.
/// </summary>
public sealed record Settings
{
    /// <summary>
    /// The word shared by Display, GrowX, GrowY and the track map's Rotate.
    /// </summary>
    public const string Auto = "Auto";
    public int Version { get; init; } = 1;
    /// <summary>The style every widget had in old files. It is still read and converted into a <see cref="Look"/>,
    /// and it is cleared when the settings are normalised.</summary>
    [JsonPropertyName("style")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OldStyle { get; init; }
    /// <summary>
    /// Either Auto or a display name; an empty value, or Auto in any case, normalises to Auto.
    /// </summary>
    public string Display { get; init; } = Auto;
    public string? AutoDisplay { get; init; }
    public Layouts Layouts { get; init; } = Layouts.None;
    public string Theme { get; init; } = "Dark";
    public string Profile { get; init; } = "Default";
    public WidgetList Widgets { get; init; } = new();
    public WindOptions Wind { get; init; } = new();
    [JsonConverter(typeof(StandingsJson))] //to be able to load the old format back in
    public StandingsOptions Standings { get; init; } = new();
    public RelativeOptions Relative { get; init; } = new();
    public StintsOptions Stints { get; init; } = new();
    public LapTimesOptions LapTimes { get; init; } = new();
    public LapHistoryOptions LapHistory { get; init; } = new();
    public string Units { get; init; } = "Metric";
    public FormatOptions Formats { get; init; } = new();
    public string ShowWhen { get; init; } = "Always";
    public string Motion { get; init; } = "Smooth";
    public WeatherOptions Weather { get; init; } = new();
    [JsonConverter(typeof(FuelJson))] //to be able to load the old format back in
    public FuelOptions Fuel { get; init; } = new();
    public TrackMapOptions TrackMap { get; init; } = new();
    public CarLeftRightOptions CarLeftRight { get; init; } = new();
    public PedalsOptions Pedals { get; init; } = new();
    public AbsOptions Abs { get; init; } = new();
    public InputGraphOptions Inputs { get; init; } = new();
    /// <summary>Which pedal/input/compare readouts to stack together.</summary>
    public InputsPanelOptions InputsPanel { get; init; } = new();
    public FlagPanelOptions FlagPanel { get; init; } = new();
    public TrafficOptions Traffic { get; init; } = new();
    public PitExitOptions PitExit { get; init; } = new();
    public ReferenceGraphOptions ReferenceGraph { get; init; } = new();
    public ChatOptions Chat { get; init; } = new();
    public StreamingOptions Streaming { get; init; } = new();
    public PaintOptions Paints { get; init; } = new();
    public SupportPrompt Support { get; init; } = new();
    /// <summary>The highest release whose changes you have opened under What's New, so that tab can dot its heading with what is new since. Empty until you have opened it once.</summary>
    public string ChangelogRead { get; init; } = "";
    public StreamStatsOptions StreamStats { get; init; } = new();
    public ReferenceOptions Reference { get; init; } = new();
    /// <summary>Appearance for every widget at once, and what each widget uses unless it has its own. Each widget keeps
    /// the changes it has made (<see cref="WidgetSettings.LookChanges"/>); everything it hasn't is read from here.</summary>
    public Look Look { get; init; } = new();
    /// <summary>Gap colours, everywhere on screen. Sits outside <see cref="Look"/>, so changing the common look
    /// leaves them as they are.</summary>
    public GainLoss GainLoss { get; init; } = new();
    public PedalColorOptions PedalColors { get; init; } = new();
    public ClassRankColors ClassColors { get; init; } = ClassRankColors.None;
    public DashOptions Dash { get; init; } = new();

    /// <summary>What this widget looks like: <see cref="Look"/> with its own changes on top. The overlay reads
    /// appearance through here, the designer through <see cref="WithLookOf"/>.</summary>
    public Look LookOf(WidgetKind kind) => Widgets.Get(kind).LookChanges?.ApplyTo(Look) ?? Look;

    /// <summary>The overlay styling a widget's panels from its look.</summary>
    public OverlayStyle StyleOf(WidgetKind kind) => LookOf(kind).Style == "Dark" ? OverlayStyle.Dark : OverlayStyle.Glass;

    private Settings WithWidget(WidgetKind kind, Func<WidgetSettings, WidgetSettings> change) =>
        this with { Widgets = Widgets.With(kind, change(Widgets.Get(kind))) };

    /// <summary>Change one widget's look. Its own changes are rewritten against the common look, so they say
    /// exactly how it now differs from it.</summary>
    public Settings WithLookOf(WidgetKind kind, Func<Look, Look> change)
    {
        // Read before the edit, so the change sees what the widget shows now and Edit can compare
        // old and new.
        Look before = LookOf(kind);
        return WithWidget(kind, w => w with
        {
            LookChanges = LookChanges.Edit(w.LookChanges, Look, before, change(before), RaceOverlay.App.Look.OwnCorners(kind)),
        });
    }

    /// <summary>Let this widget follow the common look again in that colour (or, with no colour named, in every it has
    /// its own of), and so pick up whatever that gets changed to.</summary>
    public Settings WithoutLookChange(WidgetKind kind, string? field = null) =>
        WithWidget(kind, w => w with { LookChanges = field == null ? null : w.LookChanges?.Without(field) });

    /// <summary>Put a saved style back.
    /// <para>
    /// With a <paramref name="kind"/> it's just that widget: its look changes against the current common look, so it
    /// looks as saved, and its opacity. With none, the saved common look replaces the current one and every widget gets
    /// back the look changes and opacity it was saved with.
    /// </para>
    /// </summary>
    public Settings WithStyle(SavedStyle style, WidgetKind? kind = null)
    {
        if (kind is { } k)
        {
            // Only this widget changes. Its changes are worked out against the current common
            // look, which stays as it is.
            return WithWidget(k, w => w with
            {
                LookChanges = LookChanges.Between(Look, style.LookOf(k), RaceOverlay.App.Look.OwnCorners(k)),
                Opacity = style.Widgets.Get(k).Opacity,
            });
        }
        // The common look is replaced first. Each widget's saved changes were recorded against
        // that look, so they are copied as they are, not worked out again.
        Settings result = this with { Look = style.Look };
        foreach (WidgetKind each in Enum.GetValues<WidgetKind>())
        {
            result = result.WithWidget(each,
                w => w with { LookChanges = style.Widgets.Get(each).LookChanges, Opacity = style.Widgets.Get(each).Opacity });
        }
        return result;
    }

    /// <summary>Whether every widget is already what this saved look would make it - of <paramref name="kind"/> when there
    /// is one - opacity included, so there is nothing to gain by putting it back.</summary>
    public bool Shows(SavedStyle style, WidgetKind? kind = null) => kind is { } k
        ? (LookChanges.Between(LookOf(k), style.LookOf(k), RaceOverlay.App.Look.OwnCorners(k)) == null
            && Widgets.Get(k).Opacity == style.Widgets.Get(k).Opacity)
        : Look == style.Look && Enum.GetValues<WidgetKind>().All(each => Shows(style, each));

    /// <summary>These settings with every value brought into range and what older files carried converted to the
    /// current shape.</summary>
    public Settings Normalized()
    {
        // A JSON null leaves Widgets null despite the initializer.
        WidgetList list = Widgets ?? WidgetList.Unread;
        // Anything but Dark, in any case, including no value at all, reads as Glass.
        string old = string.Equals(OldStyle, "Dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Glass";
        // Must be read before Fix(Inputs) clears OldCompareTo. Pick turns anything but Session or
        // AllTime into "", which becomes null here.
        string? compared = Pick(Inputs?.OldCompareTo ?? "", "", "Session", "AllTime") is { Length: > 0 } v ? v : null;
        InputGraphOptions bar = Fix(Inputs);
        WidgetKind[] kinds = Enum.GetValues<WidgetKind>();
        // Indexing by (int)k assumes the WidgetKind values run 0, 1, 2 and on in declaration
        // order. Missing marks a widget the file did not have.
        bool[] present = kinds.Select(k => list.Get(k) is { } l && !ReferenceEquals(l, WidgetList.Missing)).ToArray();
        // Widgets not in the file start from their defaults.
        WidgetSettings[] saved = kinds.Select(k => present[(int)k] ? list.Get(k) : new WidgetList().Get(k)).ToArray();
        // Look.Unread or a null look means the file predates the common look, so it is worked out
        // from the widgets.
        Look? look = ReferenceEquals(Look, RaceOverlay.App.Look.Unread) ? null : Look?.Normalized();
        if (look == null) //conversion: every widget kept its own look - where it differed from what the appearance was
        {
            Look[] per = saved.Select(w => Legacy(w, old)).ToArray();
            Look[] shown = per.Where((_, i) => present[i]).ToArray();
            look = shown.Length == 0
                ? Legacy(new WidgetSettings(), old) //a file with no widgets at all carries no appearance either
                : shown.GroupBy(l => l).OrderByDescending(g => g.Count()).First().Key; //what most of the widgets agreed on is the appearance
            for (int i = 0; i < saved.Length; i++) //...and the widgets in the file, or shown, keep what they had
            {
                // A widget neither in the file nor enabled gets no changes and follows the common
                // look.
                bool show = present[i] || saved[i].Enabled;
                saved[i] = saved[i] with { LookChanges = saved[i].LookChanges ?? (show ? LookChanges.Between(look, per[i], RaceOverlay.App.Look.OwnCorners(kinds[i])) : null) };
            }
        }
        for (int i = 0; i < saved.Length; i++) //a corner a widget had on its own look keeps it - the exception the file recorded
        {
            if (saved[i].OldOwnLook is { } own && saved[i].LookChanges == null)
            {
                saved[i] = saved[i] with { LookChanges = LookChanges.Between(look, own.Normalized(), RaceOverlay.App.Look.OwnCorners(kinds[i])) };
            }
        }
        // Fix clears every Old* field, so this must come after the conversions above, which read
        // them.
        WidgetList widgets = new();
        foreach (WidgetKind k in kinds)
        {
            widgets = widgets.With(k, Fix(saved[(int)k]));
        }
        // Each Fix and ?? new() also stands in defaults for sections that a JSON null left null.
        return this with
        {
            Version = 1,
            OldStyle = null,
            Look = look,
            //a file that pre-dates the pair carries its colours in the old look
            GainLoss = ReferenceEquals(GainLoss, RaceOverlay.App.GainLoss.Unread) && (Look?.OldGainColor ?? Look?.OldLossColor) != null
                ? RaceOverlay.App.GainLoss.Of(Look!.OldGainColor, Look.OldLossColor)
                : (GainLoss ?? new()).Normalized(),
            PedalColors = (PedalColors ?? new()).Normalized(),
            ClassColors = (ClassColors ?? ClassRankColors.None).Normalized(),
            Dash = Fix(Dash),
            Display = string.IsNullOrWhiteSpace(Display) || string.Equals(Display, Auto, StringComparison.OrdinalIgnoreCase) ? Auto : Display,
            AutoDisplay = string.IsNullOrWhiteSpace(AutoDisplay) ? null : AutoDisplay,
            Layouts = Fix(Layouts),
            Theme = string.Equals(Theme, "Light", StringComparison.OrdinalIgnoreCase) ? "Light" : "Dark",
            Profile = Profiles.NameProblem(Profile) == null ? Profile.Trim() : "Default",
            Widgets = widgets,
            Wind = Wind ?? new(),
            Standings = Fix(Standings),
            Relative = Fix(Relative),
            Stints = Fix(Stints),
            LapTimes = LapTimes ?? new(),
            LapHistory = Fix(LapHistory),
            Units = Pick(Units, "Metric", "Imperial"),
            Formats = Fix(Formats),
            ShowWhen = Pick(ShowWhen, "Always", "InCar"),
            Motion = Pick(Motion, "Smooth", "Balanced", "Light"),
            Weather = Weather ?? new(),
            Fuel = Fix(Fuel),
            TrackMap = Fix(TrackMap),
            CarLeftRight = Fix(CarLeftRight),
            Pedals = Fix(Pedals),
            Abs = Fix(Abs),
            Inputs = compared == null ? bar : bar with { ShowReference = true },
            InputsPanel = Fix(InputsPanel),
            FlagPanel = Fix(FlagPanel),
            Traffic = Fix(Traffic),
            PitExit = Fix(PitExit),
            ReferenceGraph = Fix(ReferenceGraph),
            Chat = Fix(Chat),
            Streaming = Fix(Streaming),
            Paints = Fix(Paints),
            StreamStats = Fix(StreamStats),
            Reference = Fix(Reference, compared),
        };
    }

    private static ReferenceOptions Fix(ReferenceOptions o, string? compared)
    {
        // Lap starts empty here so the old compare setting can still fill it in.
        o ??= new() { Lap = "" };
        var d = new ReferenceOptions();
        string stamp = o.Garage61Stamp ?? "";
        // An unknown lap becomes AllTime. Lead is rounded to one decimal, halves away from zero:
        // 1.25 becomes 1.3. A non-finite Lead or Volume takes the default.
        return o with
        {
            //an unset lap takes what the old compare setting said
            Lap = Pick(o.Lap == "" && compared != null ? compared : o.Lap, "AllTime", "Session", "ClassBest", "Garage61"),
            Beeps = Math.Clamp(o.Beeps, 1, 3),
            Lead = double.IsFinite(o.Lead) ? Math.Round(Math.Clamp(o.Lead, ReferenceOptions.MinLead, ReferenceOptions.MaxLead), 1, MidpointRounding.AwayFromZero) : d.Lead,
            Volume = double.IsFinite(o.Volume) ? Math.Clamp(o.Volume, 0, 1) : d.Volume,
            DelayMs = Math.Clamp(o.DelayMs, 0, 300),
            //digits only, and no more than 32 of them
            Garage61Stamp = stamp.Length <= 32 && stamp.All(char.IsAsciiDigit) ? stamp : "",
            BeepSound = Pick(o.BeepSound, [d.BeepSound, .. ReferenceOptions.Sounds]),
            BrakeSound = Pick(o.BrakeSound, [d.BrakeSound, .. ReferenceOptions.Sounds]),
        };
    }

    private static PedalsOptions Fix(PedalsOptions o)
    {
        o ??= new();
        return o with
        {
            Width = Math.Clamp(o.Width, 6, 30),
            Height = Math.Clamp(o.Height, 40, 200),
            Wheel = WheelPicture.IsName(o.Wheel) ? o.Wheel : "",
            Style = Pick(o.Style, "Classic", "Rounded"),
            WheelPictureSize = Math.Clamp(o.WheelPictureSize, 100, 200),
        };
    }

    private static DashOptions Fix(DashOptions o)
    {
        o ??= new();
        return o with { Segments = Math.Clamp(o.Segments, 8, 20) };
    }

    private static FlagPanelOptions Fix(FlagPanelOptions o)
    {
        o ??= new();
        return o with { GreenSeconds = Math.Clamp(o.GreenSeconds, 0, 10) };
    }

    private static TrafficOptions Fix(TrafficOptions o)
    {
        o ??= new();
        // 1..5, one decimal; NaN or infinity takes the default window.
        return o with { Window = double.IsFinite(o.Window) ? Math.Round(Math.Clamp(o.Window, 1, 5), 1, MidpointRounding.AwayFromZero) : new TrafficOptions().Window };
    }

    private static PitExitOptions Fix(PitExitOptions o)
    {
        o ??= new();
        return o with
        {
            Show = Pick(o.Show, "Always", "PitWindow"),
            Clear = double.IsFinite(o.Clear) ? Math.Round(Math.Clamp(o.Clear, .5, 5), 1, MidpointRounding.AwayFromZero) : new PitExitOptions().Clear,
            Length = Math.Clamp(o.Length, 200, 600),
        };
    }

    private static AbsOptions Fix(AbsOptions o)
    {
        o ??= new();
        return o with { Color = Look.Colour(o.Color, "#F59E0B"), Blink = Pick(o.Blink, "Normal", "Steady", "Slow", "Fast") };
    }

    private static InputGraphOptions Fix(InputGraphOptions o)
    {
        o ??= new();
        return o with
        {
            History = o.History <= 7 ? 5 : o.History < 15 ? 10 : 20,
            OldCompareTo = null,
            Width = Math.Clamp(o.Width, 160, 600),
            Height = Math.Clamp(o.Height, 50, 240),
        };
    }

    private static InputsPanelOptions Fix(InputsPanelOptions o)
    {
        o ??= new();
        return o with
        {
            Layout = Pick(o.Layout, "Strip", "Stack"),
            History = o.History <= 7 ? 5 : o.History < 15 ? 10 : 20,
            Width = Math.Clamp(o.Width, 160, 600),
            Height = Math.Clamp(o.Height, 50, 240),
            BarWidth = Math.Clamp(o.BarWidth, 6, 30),
            BarLength = Math.Clamp(o.BarLength, 40, 300),
        };
    }

    private static ReferenceGraphOptions Fix(ReferenceGraphOptions o)
    {
        o ??= new();
        return o with
        {
            History = o.History <= 7 ? 5 : o.History < 15 ? 10 : 20,
            Width = Math.Clamp(o.Width, 160, 600),
            Height = Math.Clamp(o.Height, 50, 240),
        };
    }

    private static ChatOptions Fix(ChatOptions o)
    {
        o ??= new();
        //files that pre-date Height carry a lines count instead - while Height is still its default, snap it to the nearest size we offer
        int height = o.OldLines is { } lines && o.Height == 233
            ? ChatOptions.HeightOfLines(ChatOptions.LineChoices.MinBy(n => (Math.Abs((long)n - lines), n)))
            : o.Height;
        return o with
        {
            OldLines = null,
            Width = Math.Clamp(o.Width, 200, 800),
            Height = Math.Clamp(height, 80, 800),
            FadeSeconds = ChatOptions.FadeChoices.Contains(o.FadeSeconds) ? o.FadeSeconds : 0,
        };
    }

    private static StreamStatsOptions Fix(StreamStatsOptions o)
    {
        o ??= new();
        // 200 or less becomes 0 and more than 800 becomes 800: 150 gives 0, 900 gives 800.
        return o with { Width = o.Width <= 200 ? 0 : Math.Min(o.Width, 800) };
    }

    /// <summary>Keeps 0 (never) or 30 days; everything else becomes 30.</summary>
    private static PaintOptions Fix(PaintOptions o)
    {
        o ??= new();
        return o.DeleteAfterDays is 0 or 30 ? o : o with { DeleteAfterDays = 30 };
    }

    /// <summary>Channel names are kept to at most 200 characters.</summary>
    private static StreamingOptions Fix(StreamingOptions o)
    {
        o ??= new();
        return o with { TwitchChannel = TrimChannel(o.TwitchChannel), YouTubeChannel = TrimChannel(o.YouTubeChannel) };
    }

    /// <summary>
    /// Null becomes "". Longer names are cut to their first 200 characters.
    /// </summary>
    internal static string TrimChannel(string? s) => s == null ? "" : s.Length <= 200 ? s : s.Substring(0, 200);

    private static CarLeftRightOptions Fix(CarLeftRightOptions o)
    {
        o ??= new();
        return o with
        {
            Style = Pick(o.Style, "Bars", "Cars"),
            BarWidth = Math.Clamp(o.BarWidth, 4, 40),
            BarLength = Math.Clamp(o.BarLength, 40, 400),
            BarGap = Math.Clamp(o.BarGap, 40, 1200),
            Show = Pick(o.Show, "Beside", "Always"),
        };
    }

    private static TrackMapOptions Fix(TrackMapOptions o)
    {
        o ??= new();
        return o with
        {
            Labels = Pick(o.Labels, "None", "CarNumber", "ClassPosition"),
            DotSize = Clamp(o.DotSize, 0.5, 2),
            Rotate = Pick(o.Rotate, "NorthUp", Auto, "90", "180", "270"),
            Line = Pick(o.Line, "Normal", "Thin", "Thick"),
        };
    }

    /// <summary>
    /// Case-insensitive, and it returns the allowed spelling: "imperial" gives "Imperial". A null
    /// or unknown value gives allowed[0], so allowed must not be empty.
    /// </summary>
    internal static string Pick(string value, params string[] allowed) => allowed.FirstOrDefault(a => string.Equals(a, value, StringComparison.OrdinalIgnoreCase)) ?? allowed[0];

    private static StandingsOptions Fix(StandingsOptions o)
    {
        o ??= new();
        StandingsOptions d = new();
        return o with
        {
            Race = Fix(o.Race, new StandingsLayout()),
            Practice = Fix(o.Practice, StandingsLayout.PracticeDefaults),
            Spectating = Fix(o.Spectating, StandingsLayout.SpectatingDefaults),
            Order = StandingsOptions.NormalizeOrder(o.Order),
            //one of the words the panel offers, whatever the file said
            SpectatorLayout = Pick(o.SpectatorLayout, StandingsOptions.SpectatorLayouts),
            Qualifying = Pick(o.Qualifying, "Show", "PitsOnly", "Hide"),
            ShowAfter = Math.Clamp(o.ShowAfter, 0, 2),
            NameWidth = Math.Clamp(o.NameWidth, 100, 400),
            Top1 = Slot(o.Top1, d.Top1),
            Top2 = Slot(o.Top2, d.Top2),
            Top3 = Slot(o.Top3, d.Top3),
            Top4 = Slot(o.Top4, d.Top4),
            Top5 = Slot(o.Top5, d.Top5),
        };
    }

    /// <summary>
    /// Like Pick, but an unknown word falls back to the given default, not the first name.
    /// </summary>
    private static string Slot(string word, string fallback) =>
        ReadoutFormatter.ReadoutNames.FirstOrDefault(w => string.Equals(w, word, StringComparison.OrdinalIgnoreCase)) ?? fallback;

    private static StandingsLayout Fix(StandingsLayout l, StandingsLayout defaults)
    {
        // A null layout is replaced by the defaults for that session type.
        l ??= defaults;
        string[] sectors = ["Off", "Times", "GainedLost"];
        string[] either = ["Fastest", "Last"];
        return l with
        {
            Sectors = sectors.FirstOrDefault(w => string.Equals(w, l.Sectors, StringComparison.OrdinalIgnoreCase)) ?? defaults.Sectors,
            SectorLap = either.FirstOrDefault(w => string.Equals(w, l.SectorLap, StringComparison.OrdinalIgnoreCase)) ?? defaults.SectorLap,
            ClassRows = StandingsLayout.Rows(l.ClassRows, 3, 60),
            OtherRows = StandingsLayout.Rows(l.OtherRows, 0, 10),
            TopRows = Math.Clamp(l.TopRows, 1, Math.Min(5, StandingsLayout.Rows(l.ClassRows, 3, 60) - 1)),
        };
    }

    private static StintsOptions Fix(StintsOptions o)
    {
        o ??= new();
        return o with
        {
            ClassRows = StandingsLayout.Rows(o.ClassRows, 3, 60),
            OtherRows = StandingsLayout.Rows(o.OtherRows, 0, 10),
            NameWidth = Math.Clamp(o.NameWidth, 100, 400),
            Order = StintsOptions.NormalizeOrder(o.Order),
        };
    }

    private static LapHistoryOptions Fix(LapHistoryOptions o)
    {
        o ??= new();
        return o with { Rows = Math.Clamp(o.Rows, 5, 20) };
    }

    private static RelativeOptions Fix(RelativeOptions o)
    {
        o ??= new();
        RelativeOptions d = new();
        return o with
        {
            Ahead = Math.Clamp(o.Ahead, 1, 5),
            Behind = Math.Clamp(o.Behind, 1, 5),
            Qualifying = Pick(o.Qualifying, "Show", "PitsOnly", "Hide"),
            NameWidth = Math.Clamp(o.NameWidth, 100, 400),
            Top1 = Slot(o.Top1, d.Top1), Top2 = Slot(o.Top2, d.Top2), Top3 = Slot(o.Top3, d.Top3), Top4 = Slot(o.Top4, d.Top4),
            Bottom1 = Slot(o.Bottom1, d.Bottom1), Bottom2 = Slot(o.Bottom2, d.Bottom2),
            Bottom3 = Slot(o.Bottom3, d.Bottom3), Bottom4 = Slot(o.Bottom4, d.Bottom4),
        };
    }

    private static FormatOptions Fix(FormatOptions o)
    {
        o ??= new();
        return o with
        {
            IRating = Pick(o.IRating, "Short", "Long", "Full"),
            SrDecimals = Math.Clamp(o.SrDecimals, 1, 2),
            LapDecimals = Math.Clamp(o.LapDecimals, 1, 3),
            GapDecimals = Math.Clamp(o.GapDecimals, 1, 2),
            FuelDecimals = Math.Clamp(o.FuelDecimals, 1, 2),
            TempDecimals = Math.Clamp(o.TempDecimals, 0, 1),
            DriverNames = Pick(o.DriverNames, "Short", "Full"),
        };
    }

    private static FuelOptions Fix(FuelOptions o)
    {
        o ??= new();
        return o with
        {
            Order = FuelOptions.NormalizeOrder(o.Order),
            Margin = double.IsFinite(o.Margin) ? Math.Round(Math.Clamp(o.Margin, 0, 5), 1, MidpointRounding.AwayFromZero) : .5,
            AverageLaps = o.AverageLaps <= 4 ? 3 : o.AverageLaps <= 7 ? 5 : 10,
            UpdateNumbers = Pick(o.UpdateNumbers, "Live", "OncePerLap"),
            ExtraLapsCount = Math.Clamp(o.ExtraLapsCount, 1, 3),
            FuelAtEndMode = Pick(o.FuelAtEndMode, "Selected", "Plan"),
            Layout = Pick(o.Layout, "Classic", "Table"),
        };
    }

    /// <summary>
    /// Clears the Old* fields too, so it runs only after conversion has read them.
    /// </summary>
    private static WidgetSettings Fix(WidgetSettings w) => w with
    {
        Opacity = Clamp(w.Opacity, .3, 1),
        Scale = Clamp(w.Scale, .5, 2.5),
        GrowX = Pick(w.GrowX, Auto, "Right", "Left"),
        GrowY = Pick(w.GrowY, Auto, "Down", "Up"),
        LookChanges = w.LookChanges?.Normalized(),
        OldOwnLook = null,
        OldStyle = null, OldBackground = null, OldBadges = null, OldTextShadow = null, OldShadowColor = null, OldShadowStrength = null,
    };

    /// <summary>
    /// Missing old values take the old defaults. Pick lists the file's common style first, so a
    /// widget with none of its own inherits it.
    /// </summary>
    private static Look Legacy(WidgetSettings w, string old) => new Look
    {
        Style = Pick(w.OldStyle, old, "Glass", "Dark"),
        Background = Clamp(w.OldBackground ?? 1, 0, 1),
        Badges = Clamp(w.OldBadges ?? 1, 0, 1),
        TextShadow = w.OldTextShadow ?? false,
        ShadowColor = w.OldShadowColor ?? "#000000",
        ShadowStrength = w.OldShadowStrength ?? .7,
    }.Normalized();

    /// <summary>Every widget's place on every display: the scale is kept in range, and a width or height only when it
    /// is positive.</summary>
    private static Layouts Fix(Layouts layouts)
    {
        Layouts clean = Layouts.None;
        foreach ((string theme, DisplayLayout modes) in (layouts ?? Layouts.None).Entries)
        {
            DisplayLayout fixedModes = modes ?? new();
            foreach (WidgetKind kind in Enum.GetValues<WidgetKind>())
            {
                WidgetPlace place = fixedModes.Get(kind) ?? new();
                fixedModes = fixedModes.With(kind, place with
                {
                    Scale = Clamp(place.Scale, .5, 2.5),
                    W = place.W is > 0 ? place.W : null,
                    H = place.H is > 0 ? place.H : null,
                });
            }
            clean = clean.With(theme, fixedModes);
        }
        return clean;
    }

    /// <summary>
    /// A non-finite value becomes 1, not a bound: a NaN scale or opacity reads as 1.
    /// </summary>
    private static double Clamp(double v, double min, double max) => double.IsFinite(v) ? Math.Clamp(v, min, max) : 1;
}
