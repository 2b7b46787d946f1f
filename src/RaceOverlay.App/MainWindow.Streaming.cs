/*
 * Builds the option pages for the pedal colours, relative table, stints table, stream chat, stream
 * stats and streaming setup, each as groups of rows made by shared helpers. Most rows take a
 * reader and a writer over Settings, writing through Update and refreshing from callbacks passed
 * to Bind. The YouTube key is the one value kept outside Settings, in stream.Secrets, and the
 * Twitch sign-in row hands its behaviour to a TwitchAccountState object. The stints columns need
 * their panel, reorder list and handlers wired in a fixed order before the page is returned.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using TwitchAuth;
using RaceOverlay.Streaming;

namespace RaceOverlay.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the pedal colour group; tc decides whether a fifth Throttle with TC row follows the
    /// four fixed rows. Each writer rebuilds PedalColors with a record with-expression, so only the
    /// one colour changes.
    /// </summary>
    private FrameworkElement PedalColours(bool tc = true)
    {
        // These four rows appear whichever way tc is set, and each is wrapped in ProOnly.
        var fields = new UIElement[]
        {
            ProOnly(ColourRow("Throttle", ThrottleColours, s => s.PedalColors.Throttle, (s, c) => WithPedalColors(s, o => o with { Throttle = c }), detail: "Shared by the Pedals, Input graph, Inputs panel and Reference graph.", defaultName: "Style default")),
            ProOnly(ColourRow("Brake", BrakeColours, s => s.PedalColors.Brake, (s, c) => WithPedalColors(s, o => o with { Brake = c }), defaultName: "Style default")),
            ProOnly(ColourRow("Clutch", ClutchColours, s => s.PedalColors.Clutch, (s, c) => WithPedalColors(s, o => o with { Clutch = c }), defaultName: "Style default")),
            ProOnly(ColourRow("Brake with ABS", AbsColours, s => s.PedalColors.Abs, (s, c) => WithPedalColors(s, o => o with { Abs = c }), defaultName: "Style default")),
        };
        // The spread copies the four rows and appends the TC row. Only this row passes
        // styleDefault, whose value differs by style: Look.Style "Dark" gives the first constant,
        // and any other style gives the second.
        return Group("Colours", tc
            ? [.. fields, ProOnly(ColourRow("Throttle with TC", TcColours, s => s.PedalColors.Tc, (s, c) => WithPedalColors(s, o => o with { Tc = c }), styleDefault: s => s.Look.Style == "Dark" ? 0xC58CFF : 0xD7A6FF, defaultName: "Style default"))]
            : fields);
    }

    /// <summary>
    /// True only when Fuel.Layout is exactly "Table"; the string comparison is case-sensitive.
    /// </summary>
    private static bool IsTable(Settings s) => s.Fuel.Layout == "Table";

    // RELATIVE. The table's columns, rows and bars, and when it shows.
    private UIElement[] RelativeGroups() => new UIElement[]
    {
            Group("Columns", SwitchRow("Country flags", null, DashBindings.Instance.GetRelativeFlags, DashBindings.Instance.SetRelativeFlags), SwitchRow("Time in the box", BoxDetail, DashBindings.Instance.GetRelativeBox, DashBindings.Instance.SetRelativeBox), SwitchRow("Car logos", null, DashBindings.Instance.GetRelativeLogos, DashBindings.Instance.SetRelativeLogos), SwitchRow(LicencePage, null, DashBindings.Instance.GetRelativeLicence, DashBindings.Instance.SetRelativeLicence), SwitchRow("iRating", null, DashBindings.Instance.GetRelativeIRating, DashBindings.Instance.SetRelativeIRating), SwitchRow("Tyre compound", TyreHint, DashBindings.Instance.GetRelativeTyres, DashBindings.Instance.SetRelativeTyres), SwitchRow("Gain / loss arrows", "In the gain colour when you're closing in or pulling away, the loss colour when losing ground.", DashBindings.Instance.GetRelativeTrend, DashBindings.Instance.SetRelativeTrend), ChoiceRow(TeamNamesLabel, null, TeamNamesOptions, DashBindings.Instance.GetRelativeTeamNameMode, DashBindings.Instance.SetRelativeTeamNameMode),
            SliderRow("Name column width", 100, 400, DashBindings.Instance.GetRelativeNameWidth, DashBindings.Instance.SetRelativeNameWidth, 2, 1, Px, RelativeNameWidthDetail)),
            Group("Rows", ValueRow("Cars ahead", null, Counts, [1, 2, 3, 4, 5], DashBindings.Instance.GetRelativeAhead, DashBindings.Instance.SetRelativeAhead), ValueRow("Cars behind", null, Counts, [1, 2, 3, 4, 5], DashBindings.Instance.GetRelativeBehind, DashBindings.Instance.SetRelativeBehind), SwitchRow("Cars in the pit lane", null, DashBindings.Instance.GetRelativePitCars, DashBindings.Instance.SetRelativePitCars)),
            Group("Top bar", [SwitchRow("Top bar", "All slots Empty hides it too.", DashBindings.Instance.GetRelativeTopBar, DashBindings.Instance.SetRelativeTopBar), .. Reveal(DashBindings.Instance.GetRelativeTopBarAlias, ReadoutRow("Left", DashBindings.Instance.GetRelativeTop1, DashBindings.Instance.SetRelativeTop1, "Top left"), ReadoutRow("Centre left", DashBindings.Instance.GetRelativeTop2, DashBindings.Instance.SetRelativeTop2, "Top centre left"), ReadoutRow("Centre right", DashBindings.Instance.GetRelativeTop3, DashBindings.Instance.SetRelativeTop3, "Top centre right"), ReadoutRow("Right", DashBindings.Instance.GetRelativeTop4, DashBindings.Instance.SetRelativeTop4, "Top right"))]),
            Group("Bottom bar", [SwitchRow("Bottom bar", "All slots Empty hides it too.", DashBindings.Instance.GetRelativeBottomBar, DashBindings.Instance.WithRelativeBottomBar), .. Reveal(DashBindings.Instance.GetRelativeBottomBar2, ReadoutRow("Left", DashBindings.Instance.GetRelativeBottom1, DashBindings.Instance.WithRelativeBottom1, "Bottom left"), ReadoutRow("Centre left", DashBindings.Instance.GetRelativeBottom2, DashBindings.Instance.WithRelativeBottom2, "Bottom centre left"), ReadoutRow("Centre right", DashBindings.Instance.GetRelativeBottom3, DashBindings.Instance.WithRelativeBottom3, "Bottom centre right"), ReadoutRow("Right", DashBindings.Instance.GetRelativeBottom4, DashBindings.Instance.WithRelativeBottom4, "Bottom right"))]),
            Group("Visibility", ValueRow("In qualifying", "In the pits only: hidden while you drive.", QualifyingLabels, QualifyingModes, DashBindings.Instance.GetRelativeQualifying, DashBindings.Instance.WithRelativeQualifying)),
    };

    // STINTS. The session table's columns and how many rows it shows.
    private UIElement[] StintsGroups()
    {
        // The panel gets this window and lends its CreateDivider method to the reorder list below,
        // so the panel must exist before the list is built.
        var panel = new StintsColumnsPanel { Window = this };
        // Cast<Border> throws InvalidCastException at run time if AlwaysRow or SwitchRow ever
        // returns something that is not a Border. The first three rows use AlwaysRow and so have
        // no on/off switch.
        var columns = new ReorderList([.. new UIElement[]
            {
                AlwaysRow("Position"),
                    AlwaysRow("Car number"),
                    AlwaysRow("Team"),
                    SwitchRow("Stint lap", "The lap of the stint the car is on.", DashBindings.Instance.GetStintEnabled, DashBindings.Instance.WithStintEnabled),
                    SwitchRow("Started lap", "The race lap the stint began on.", DashBindings.Instance.GetStintStarted, DashBindings.Instance.WithStintStarted),
                    SwitchRow("Start time", "The race time the stint began at.", DashBindings.Instance.GetStintStartTime, DashBindings.Instance.WithStintStartTime),
                    SwitchRow("Last stint", "Laps of the stint before.", DashBindings.Instance.GetStintLast, DashBindings.Instance.WithStintLast),
                    SwitchRow("Box in", "In how many laps and on which lap, from the laps of the car's last stint.", DashBindings.Instance.GetStintBoxIn, DashBindings.Instance.WithStintBoxIn),
            }.Cast<Border>()], panel.CreateDivider);

        // Sets the panel's columns before Moved is hooked and ShowColumns is passed to Bind, so
        // both are attached to a panel that already holds the list.
        panel.columns = columns;
        columns.Moved += panel.MoveColumn;
        Bind(panel.ShowColumns);

        // The note uses the FrameWidth inset on both sides, so its text lines up with the rows
        // above it.
        var note = Text("Drag a column by its handle to move it, or press Alt+Up or Alt+Down on its row.", "Text.Detail");
        note.Margin = new Thickness(FrameWidth, 10, FrameWidth, 12);

        // The Columns group stacks the reorder list, a divider and the note, followed by the name
        // width slider from 100 to 400. The class rows slider runs from 3 to 61. The other classes
        // slider runs from 0 to 11, and at 0 only your own class is shown.
        return
        [
            Group("Columns", [new StackPanel { Children = { columns, new Border { Style = StyleOf("Divider") }, note } }, SliderRow("Name column width", 100, 400, DashBindings.Instance.GetStintNameWidth, DashBindings.Instance.WithStintNameWidth, 2, 1, Px, "Longer names are cut to fit.")]),
            Group("Rows", SliderRow("Rows of your class", 3, 61, DashBindings.Instance.GetStintClassRows, DashBindings.Instance.WithStintClassRows, 1, 1, DashBindings.Instance.FormatStintClassRows, "Around your car."),
                      SliderRow("Rows of other classes", 0, 11, DashBindings.Instance.GetStintOtherRows, DashBindings.Instance.WithStintOtherRows, 1, 1, DashBindings.Instance.FormatStintOtherRows, "Off shows only your class."))
        ];
    }

    /// <summary>One row to the pages that stream: the channels those two overlays read.</summary>
    private UIElement ChannelsRow() => NavRow("Channels", null, s => ChannelSummary(s.Streaming), () => Select(StreamingPage));

    /// <summary>
    /// Each channel counts as set up only if it has text left after trimming, so one made only of
    /// spaces counts as unset. For example, Twitch "  " with YouTube "abc" gives "YouTube". Both
    /// strings must be non-null, because Trim is called on each.
    /// </summary>
    internal static string ChannelSummary(StreamingOptions o) =>
        o.TwitchChannel.Trim().Length > 0 && o.YouTubeChannel.Trim().Length > 0 ? "Twitch and YouTube"
        : o.TwitchChannel.Trim().Length > 0 ? "Twitch"
        : o.YouTubeChannel.Trim().Length > 0 ? "YouTube" : "None set up";

    // STREAM CHAT. Which platforms it reads and what one shows.
    private UIElement[] ChatGroups() => new UIElement[]
    {
            Group("Channels", ChannelsRow()),
            Group("Messages", ValueRow("Fade out", "A message leaves this long after it arrived.", ["Off", "30 s", "60 s", "2 min"], ChatOptions.FadeChoices, DashBindings.Instance.GetChatFadeSeconds, DashBindings.Instance.WithChatFadeSeconds), SwitchRow("Platform logo", "The Twitch or YouTube logo before each message.", DashBindings.Instance.GetChatBadges, DashBindings.Instance.WithChatBadges)),
            Group("Dimensions", SliderRow("Width", 200, 800, DashBindings.Instance.GetChatWidth, DashBindings.Instance.WithChatWidth, 1, 1, DashBindings.Instance.FormatChatWidth, "A long message wraps at it."), SliderRow("Height", 80, 800, DashBindings.Instance.GetChatHeight, DashBindings.Instance.WithChatHeight, 1, 1, DashBindings.Instance.FormatChatHeight, "The oldest messages are cut off at the top."))
    };

    // STREAM STATS. Which channels it reads and what each row shows.
    private UIElement[] StatsGroups() => new UIElement[]
    {
            Group("Channels", ChannelsRow()),
            Group("Platforms", SwitchRow("Twitch", "A row for your Twitch channel.", DashBindings.Instance.GetStreamTwitch, DashBindings.Instance.WithStreamTwitch), SwitchRow("YouTube", "A row for your YouTube channel.", DashBindings.Instance.GetStreamYouTube, DashBindings.Instance.WithStreamYouTube)),
            Group("Show in each row", SwitchRow("Platform logo", "The Twitch or YouTube logo before the row.", DashBindings.Instance.GetStreamLogo, DashBindings.Instance.WithStreamLogo), SwitchRow("Live time", "A red dot and how long you have been live, or Offline.", DashBindings.Instance.GetStreamLiveTime, DashBindings.Instance.WithStreamLiveTime), SwitchRow("Viewers", null, DashBindings.Instance.GetStreamViewers, DashBindings.Instance.WithStreamViewers), SwitchRow("Followers", "Subscribers on YouTube.", DashBindings.Instance.GetStreamFollowers, DashBindings.Instance.WithStreamFollowers), SwitchRow("Problems", "An amber line under a row when something is wrong, for example a missing sign-in.", DashBindings.Instance.GetStreamProblems, DashBindings.Instance.WithStreamProblems)),
            Group("Dimensions", SliderRow("Width", 200, 800, DashBindings.Instance.GetStreamWidth, DashBindings.Instance.WithStreamWidth, 1, 1, DashBindings.Instance.FormatStreamWidth, "Auto is as wide as what is on. Wider spreads it out."))
    };

    // STREAMING SETUP. The Twitch and YouTube channels the stream overlays read.
    private FrameworkElement StreamingSetup()
    {
        // Clicking the link opens YouTubeKeyHelp through stream.OpenUrl rather than following a
        // NavigateUri.
        var help = new Hyperlink(new Run("How to create a key"));
        // A resource reference rather than a fixed brush, so the link colour follows a change of
        // theme.
        help.SetResourceReference(TextElement.ForegroundProperty, "TextPrimary");
        help.Click += (_, _) => stream.OpenUrl(YouTubeKeyHelp);
        // The trailing space keeps the sentence apart from the link added to the same TextBlock
        // after it.
        var note = Text("YouTube needs a key of your own to read your chat and numbers. ", "Text.Detail");
        note.TextWrapping = TextWrapping.Wrap;
        note.Inlines.Add(help);

        // The page title comes from NavLabel(StreamingPage), the same entry that ChannelsRow
        // selects. Both channel fields write through WithStreaming, so whatever is typed here is
        // what ChannelSummary reports.
        return Page(NavLabel(StreamingPage),
            "Your stream's chat and numbers over the sim. They connect while Stream chat or Stream stats is turned on.",
            Group("Twitch", TextRow("Channel", "Your channel name or link. The chat needs nothing else.", s => s.Streaming.TwitchChannel, (s, v) => WithStreaming(s, o => o with { TwitchChannel = v })), TwitchAccountRow()),
            Group("YouTube", TextRow("Channel or stream link", "Your channel's link, or the link of the live stream.", s => s.Streaming.YouTubeChannel, (s, v) => WithStreaming(s, o => o with { YouTubeChannel = v })), KeyRow("API key", "Kept encrypted on this PC, never in the settings file."), RowBox(note)),
            Text("The overlay only reads your chat. It never posts anything.", "Text.Hint"));
    }

    /// <summary>A line of text, saved as it is typed and shown as stored once the box is left.</summary>
    private UIElement TextRow(string label, string detail, Func<Settings, string> read, Func<Settings, string, Settings> write)
    {
        // MaxLength 200 caps what can be typed, so write never receives a longer string from this
        // box.
        var field = new TextBox { Style = StyleOf("Field"), Width = 280, MaxLength = 200, VerticalAlignment = VerticalAlignment.Center };
        // Writes on every keystroke, so the setting is saved without the box ever being left.
        field.TextChanged += (_, _) => Update(s => write(s, field.Text));
        // When focus leaves, the box is refilled from store.Current, so it shows the stored value
        // rather than the raw text typed.
        field.LostKeyboardFocus += (_, _) => field.Text = read(store.Current);
        // Skipped while the box has focus, so a settings refresh does not replace the text under
        // the caret in the middle of an edit.
        Bind(s => { if (!field.IsKeyboardFocused) field.Text = read(s); });
        return Row(label, detail, field, false);
    }

    private UIElement KeyRow(string label, string detail)
    {
        // A PasswordBox keeps the key masked on screen; its look comes from MaskedTemplate.Value
        // rather than the Field style used by TextRow.
        var box = new PasswordBox { Width = 280, VerticalAlignment = VerticalAlignment.Center, FontSize = 13, BorderThickness = new Thickness(1), Padding = new Thickness(8, 5, 8, 5), FocusVisualStyle = StyleOf("Focus.8"), Template = MaskedTemplate.Value };
        // These brushes are resource references, so they follow a theme change like the other
        // fields.
        box.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
        box.SetResourceReference(PasswordBox.CaretBrushProperty, "TextPrimary");
        box.SetResourceReference(PasswordBox.SelectionBrushProperty, "Accent");
        box.SetResourceReference(Control.BackgroundProperty, "SegmentTrack");
        box.SetResourceReference(Control.BorderBrushProperty, "Border");
        // Filled once here from the secrets store, with a missing key shown as empty; nothing is
        // bound to refresh it later.
        box.Password = stream.Secrets.Current.YouTubeKey ?? "";
        box.PasswordChanged += (_, _) =>
        {
            // The key is trimmed first, so a box holding only spaces stores null, which clears the
            // key, rather than storing blanks.
            var key = box.Password.Trim();
            stream.Secrets.Update(s => s with { YouTubeKey = key.Length == 0 ? null : key });
        };
        return Row(label, detail, box, false);
    }

    /// <summary>The Twitch account the stream overlays sign in with. Unavailable when this build has no
    /// Twitch app to sign in to.</summary>
    private UIElement TwitchAccountRow()
    {
        // No content is given to the button here; the account state gets it below and changes it
        // after that.
        var button = new Button { Style = StyleOf("Button.Primary"), Height = 30, Padding = new Thickness(14, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        // The cast assumes Row returns a Border. The empty detail leaves a slot that the account
        // state fills through DetailOf(row).
        var row = (Border)Row("Twitch account", "", button, false);
        // The device-code sign-in, its cancel and its messages live in TwitchAccountState.
        var account = new TwitchAccountState { auth = stream.Twitch, button = button, detail = DetailOf(row), Window = this };
        // A click goes to the account state, which owns the device-code sign-in and its cancel.
        button.Click += account.ButtonClick;
        // Secrets changes, such as sign-in or sign-out, let the state update the button and detail
        // text.
        account.auth.Secrets.Changed += account.OnSecretsChanged;
        // Detach runs when the window closes, so the subscription to the long-lived secrets store
        // does not outlive the window.
        Closed += account.Detach;
        // Refresh runs after the handlers are wired, giving the row its first state before it is
        // shown.
        account.Refresh();
        return row;
    }
}
