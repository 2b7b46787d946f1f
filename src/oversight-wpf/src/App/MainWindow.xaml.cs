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
    private FrameworkElement PedalColours(bool tc = true)
    {
        var fields = new UIElement[]
        {
            ProOnly(ColourRow("Throttle", ThrottleColours, s => s.PedalColors.Throttle, (s, c) => WithPedalColors(s, o => o with { Throttle = c }), detail: "Shared by the Pedals, Input graph, Inputs panel and Reference graph.", initialLabel: "Style default")),
            ProOnly(ColourRow("Brake", BrakeColours, s => s.PedalColors.Brake, (s, c) => WithPedalColors(s, o => o with { Brake = c }), initialLabel: "Style default")),
            ProOnly(ColourRow("Clutch", ClutchColours, s => s.PedalColors.Clutch, (s, c) => WithPedalColors(s, o => o with { Clutch = c }), initialLabel: "Style default")),
            ProOnly(ColourRow("Brake with ABS", AbsColours, s => s.PedalColors.Abs, (s, c) => WithPedalColors(s, o => o with { Abs = c }), initialLabel: "Style default")),
        };
        return Group("Colours", tc
            ? [.. fields, ProOnly(ColourRow("Throttle with TC", TcColours, s => s.PedalColors.Tc, (s, c) => WithPedalColors(s, o => o with { Tc = c }), platform: s => s.Look.Style == "Dark" ? 0xC58CFF : 0xD7A6FF, initialLabel: "Style default"))]
            : fields);
    }

    private static bool IsTable(Settings s) => s.Fuel.Layout == "Table";

    // RELATIVE. The table's columns, rows and bars, and when it shows.
    private UIElement[] RelativeGroups() => new UIElement[]
    {
            Group("Columns", SwitchRow("Country flags", null, s => s.Relative.Flags, (s, v) => s with { Relative = s.Relative with { Flags = v } }), SwitchRow("Time in the box", BoxDetail, s => s.Relative.InBox, (s, v) => s with { Relative = s.Relative with { InBox = v } }), SwitchRow("Car logos", null, s => s.Relative.Logos, (s, v) => s with { Relative = s.Relative with { Logos = v } }), SwitchRow(LicencePage, null, s => s.Relative.Class, (s, v) => s with { Relative = s.Relative with { Class = v } }), SwitchRow("iRating", null, s => s.Relative.Rating, (s, v) => s with { Relative = s.Relative with { Rating = v } }), SwitchRow("Tyre compound", TyreHint, s => s.Relative.Compound, (s, v) => s with { Relative = s.Relative with { Compound = v } }), SwitchRow("Gain / loss arrows", "In the gain colour when you're closing in or pulling away, the loss colour when losing ground.", s => s.Relative.Arrows, (s, v) => s with { Relative = s.Relative with { Arrows = v } }), ChoiceRow(TeamNamesLabel, null, TeamNamesOptions, s => s.Relative.TeamNames, (s, v) => s with { Relative = s.Relative with { TeamNames = v } }),
            SliderRow("Name column width", 100, 400, s => s.Relative.NameWidth, (s, v) => s with { Relative = s.Relative with { NameWidth = v } }, 2, 1, Px, RelativeNameWidthDetail)),
            Group("Rows", ValueRow("Cars ahead", null, Counts, [1, 2, 3, 4, 5], s => s.Relative.Ahead, (s, v) => s with { Relative = s.Relative with { Ahead = v } }), ValueRow("Cars behind", null, Counts, [1, 2, 3, 4, 5], s => s.Relative.Behind, (s, v) => s with { Relative = s.Relative with { Behind = v } }), SwitchRow("Cars in the pit lane", null, s => s.Relative.Pit, (s, v) => s with { Relative = s.Relative with { Pit = v } })),
            Group("Top bar", [SwitchRow("Top bar", "All slots Empty hides it too.", s => s.Relative.Bar.Show, (s, v) => s with { Relative = s.Relative with { Bar = s.Relative.Bar with { Show = v } } }), .. Reveal(s => s.Relative.Bar.Show, ReadoutRow("Left", s => s.Relative.Bar.Left, (s, v) => s with { Relative = s.Relative with { Bar = s.Relative.Bar with { Left = v } } }, "Top left"), ReadoutRow("Centre left", s => s.Relative.Bar.CentreLeft, (s, v) => s with { Relative = s.Relative with { Bar = s.Relative.Bar with { CentreLeft = v } } }, "Top centre left"), ReadoutRow("Centre right", s => s.Relative.Bar.CentreRight, (s, v) => s with { Relative = s.Relative with { Bar = s.Relative.Bar with { CentreRight = v } } }, "Top centre right"), ReadoutRow("Right", s => s.Relative.Bar.Right, (s, v) => s with { Relative = s.Relative with { Bar = s.Relative.Bar with { Right = v } } }, "Top right"))]),
            Group("Bottom bar", [SwitchRow("Bottom bar", "All slots Empty hides it too.", s => s.Relative.Footer.Show, (s, v) => s with { Relative = s.Relative with { Footer = s.Relative.Footer with { Show = v } } }), .. Reveal(s => s.Relative.Footer.Show, ReadoutRow("Left", s => s.Relative.Footer.Left, (s, v) => s with { Relative = s.Relative with { Footer = s.Relative.Footer with { Left = v } } }, "Bottom left"), ReadoutRow("Centre left", s => s.Relative.Footer.CentreLeft, (s, v) => s with { Relative = s.Relative with { Footer = s.Relative.Footer with { CentreLeft = v } } }, "Bottom centre left"), ReadoutRow("Centre right", s => s.Relative.Footer.CentreRight, (s, v) => s with { Relative = s.Relative with { Footer = s.Relative.Footer with { CentreRight = v } } }, "Bottom centre right"), ReadoutRow("Right", s => s.Relative.Footer.Right, (s, v) => s with { Relative = s.Relative with { Footer = s.Relative.Footer with { Right = v } } }, "Bottom right"))]),
            Group("Visibility", ValueRow("In qualifying", "In the pits only: hidden while you drive.", QualifyingLabels, QualifyingModes, s => s.Relative.Qualifying, (s, v) => s with { Relative = s.Relative with { Qualifying = v } })),
    };

    // STINTS. The session table's columns and how many rows it shows.
    private UIElement[] StintsGroups()
    {
        var columns = new ReorderList(new ElementList<Border>(new List<Border>(new UIElement[]
            {
                AlwaysRow("Position"),
                    AlwaysRow("Car number"),
                    AlwaysRow("Team"),
                    SwitchRow("Stint lap", "The lap of the stint the car is on.", s => s.Stints.StintLap, (s, v) => s with { Stints = s.Stints with { StintLap = v } }),
                    SwitchRow("Started lap", "The race lap the stint began on.", s => s.Stints.StartedLap, (s, v) => s with { Stints = s.Stints with { StartedLap = v } }),
                    SwitchRow("Start time", "The race time the stint began at.", s => s.Stints.StartedAt, (s, v) => s with { Stints = s.Stints with { StartedAt = v } }),
                    SwitchRow("Last stint", "Laps of the stint before.", s => s.Stints.History, (s, v) => s with { Stints = s.Stints with { History = v } }),
                    SwitchRow("Box in", "In how many laps and on which lap, from the laps of the car's last stint.", s => s.Stints.ShowBoxIn, (s, v) => s with { Stints = s.Stints with { ShowBoxIn = v } }),
            }.Cast<Border>())), () => new Border { Style = StyleOf("Divider") });

        columns.Moved += (from, to) => Update(s =>
        {
            var names = Sim.SessionColumns.Order(s.Stints.ColumnOrder);
            var name = names[from];
            names.RemoveAt(from);
            names.Insert(to, name);
            return s with { Stints = s.Stints with { ColumnOrder = names } };
        });
        Bind(s => columns.Update());

        var note = Text("Drag a column by its handle to move it, or press Alt+Up or Alt+Down on its row.", "Text.Detail");
        note.Margin = new Thickness(FrameWidth, 10, FrameWidth, 12);

        return
        [
            Group("Columns", [new StackPanel { Children = { columns, new Border { Style = StyleOf("Divider") }, note } }, SliderRow("Name column width", 100, 400, s => s.Stints.NameWidth, (s, v) => s with { Stints = s.Stints with { NameWidth = v } }, 2, 1, Px, "Longer names are cut to fit.")]),
            Group("Rows", SliderRow("Rows of your class", 3, 61, s => s.Stints.Rows, (s, v) => s with { Stints = s.Stints with { Rows = v } }, 1, 1, s => Render.Session.RowsSummary((int)s), "Around your car."),
                      SliderRow("Rows of other classes", 0, 11, s => s.Stints.OtherClassRows, (s, v) => s with { Stints = s.Stints with { OtherClassRows = v } }, 1, 1, s => Render.Session.RowsSummary((int)s), "Off shows only your class."))
        ];
    }

    /// <summary>One row to the pages that stream: the channels those two overlays read.</summary>
    private UIElement ChannelsRow() => NavRow("Channels", null, s => ChannelSummary(s.Streaming), () => Select(StreamingPage));

    internal static string ChannelSummary(StreamingOptions o) =>
        o.TwitchChannel.Trim().Length > 0 && o.YouTubeChannel.Trim().Length > 0 ? "Twitch and YouTube"
        : o.TwitchChannel.Trim().Length > 0 ? "Twitch"
        : o.YouTubeChannel.Trim().Length > 0 ? "YouTube" : "None set up";

    // STREAM CHAT. Which platforms it reads and what one shows.
    private UIElement[] ChatGroups() => new UIElement[]
    {
            Group("Channels", ChannelsRow()),
            Group("Messages", ValueRow("Fade out", "A message leaves this long after it arrived.", ["Off", "30 s", "60 s", "2 min"], ChatOptions.FadeChoices, s => s.Chat.FadeAfter, (s, v) => s with { Chat = s.Chat with { FadeAfter = v } }), SwitchRow("Platform logo", "The Twitch or YouTube logo before each message.", s => s.Chat.Icon, (s, v) => s with { Chat = s.Chat with { Icon = v } })),
            Group("Dimensions", SliderRow("Width", 200, 800, s => s.Chat.Width, (s, v) => s with { Chat = s.Chat with { Width = v } }, 1, 1, Px, "A long message wraps at it."), SliderRow("Height", 80, 800, s => s.Chat.Height, (s, v) => s with { Chat = s.Chat with { Height = v } }, 1, 1, Px, "The oldest messages are cut off at the top."))
    };

    // STREAM STATS. Which channels it reads and what each row shows.
    private UIElement[] StatsGroups() => new UIElement[]
    {
            Group("Channels", ChannelsRow()),
            Group("Platforms", SwitchRow("Twitch", "A row for your Twitch channel.", s => s.Stats.Twitch, (s, v) => s with { Stats = s.Stats with { Twitch = v } }), SwitchRow("YouTube", "A row for your YouTube channel.", s => s.Stats.YouTube, (s, v) => s with { Stats = s.Stats with { YouTube = v } })),
            Group("Show in each row", SwitchRow("Platform logo", "The Twitch or YouTube logo before the row.", s => s.Stats.Icon, (s, v) => s with { Stats = s.Stats with { Icon = v } }), SwitchRow("Live time", "A red dot and how long you have been live, or Offline.", s => s.Stats.Uptime, (s, v) => s with { Stats = s.Stats with { Uptime = v } }), SwitchRow("Viewers", null, s => s.Stats.Viewers, (s, v) => s with { Stats = s.Stats with { Viewers = v } }), SwitchRow("Followers", "Subscribers on YouTube.", s => s.Stats.Followers, (s, v) => s with { Stats = s.Stats with { Followers = v } }), SwitchRow("Problems", "An amber line under a row when something is wrong, for example a missing sign-in.", s => s.Stats.Errors, (s, v) => s with { Stats = s.Stats with { Errors = v } })),
            Group("Dimensions", SliderRow("Width", 200, 800, s => s.Stats.Width, (s, v) => s with { Stats = s.Stats with { Width = v } }, 1, 1, Px, "Auto is as wide as what is on. Wider spreads it out."))
    };

    // STREAMING SETUP. The Twitch and YouTube channels the stream overlays read.
    private FrameworkElement StreamingSetup()
    {
        var help = new Hyperlink(new Run("How to create a key"));
        help.SetResourceReference(TextElement.ForegroundProperty, "TextPrimary");
        help.Click += (_, _) => stream.OpenUrl(YouTubeKeyHelp);
        var note = Text("YouTube needs a key of your own to read your chat and numbers. ", "Text.Detail");
        note.TextWrapping = TextWrapping.Wrap;
        note.Inlines.Add(help);

        return Page(NavLabel(StreamingPage),
            "Your stream's chat and numbers over the sim. They connect while Stream chat or Stream stats is turned on.",
            Group("Twitch", TextRow("Channel", "Your channel name or link. The chat needs nothing else.", s => s.Streaming.TwitchChannel, (s, v) => WithStreaming(s, o => o with { TwitchChannel = v })), TwitchAccountRow()),
            Group("YouTube", TextRow("Channel or stream link", "Your channel's link, or the link of the live stream.", s => s.Streaming.YouTubeChannel, (s, v) => WithStreaming(s, o => o with { YouTubeChannel = v })), KeyRow("API key", "Kept encrypted on this PC, never in the settings file."), RowBox(note)),
            Text("The overlay only reads your chat. It never posts anything.", "Text.Hint"));
    }

    /// <summary>A line of text, saved as it is typed and shown as stored once the box is left.</summary>
    private UIElement TextRow(string label, string detail, Func<Settings, string> read, Func<Settings, string, Settings> write)
    {
        var field = new TextBox { Style = StyleOf("Field"), Width = 280, MaxLength = 200, VerticalAlignment = VerticalAlignment.Center };
        field.TextChanged += (_, _) => Update(s => write(s, field.Text));
        field.LostKeyboardFocus += (_, _) => field.Text = read(store.Current);
        Bind(s => { if (!field.IsKeyboardFocused) field.Text = read(s); });
        return Row(label, detail, field, false);
    }

    private UIElement KeyRow(string label, string detail)
    {
        var box = new PasswordBox { Width = 280, VerticalAlignment = VerticalAlignment.Center, FontSize = 13, BorderThickness = new Thickness(1), Padding = new Thickness(8, 5, 8, 5), FocusVisualStyle = StyleOf("Focus.8"), Template = MaskedTemplate.Value };
        box.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
        box.SetResourceReference(PasswordBox.CaretBrushProperty, "TextPrimary");
        box.SetResourceReference(PasswordBox.SelectionBrushProperty, "Accent");
        box.SetResourceReference(Control.BackgroundProperty, "SegmentTrack");
        box.SetResourceReference(Control.BorderBrushProperty, "Border");
        box.Password = stream.Secrets.Current.YouTubeKey ?? "";
        box.PasswordChanged += (_, _) =>
        {
            var key = box.Password.Trim();
            stream.Secrets.Update(s => s with { YouTubeKey = key.Length == 0 ? null : key });
        };
        return Row(label, detail, box, false);
    }

    /// <summary>The Twitch account the stream overlays sign in with. Unavailable when this build has no
    /// Twitch app to sign in to.</summary>
    private UIElement TwitchAccountRow()
    {
        var auth = stream.Twitch;
        var button = new Button { Style = StyleOf("Button.Primary"), Height = 30, Padding = new Thickness(14, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        var row = (Border)Row("Twitch account", "", button, false);
        var detail = (TextBlock)((Panel)((SettingRow)row.Child).Children[0]).Children[1];
        // The sign-in under way, if any.
        Task? signing = null;

        void refresh(string? error)
        {
            if (!Auth.Sign.ClientIdIsSet)
            {
                button.Content = "Unavailable"; button.IsEnabled = false;
                detail.Text = Render.Strings.Streaming.TwitchNoApp;
                return;
            }
            button.IsEnabled = true;
            var account = stream.Secrets.Current.TwitchAccount;
            if (signing != null)
            {
                button.Content = "Cancel";
                detail.Text = "Opening your browser.";
            }
            else
            {
                button.Content = account == null ? Render.Strings.Streaming.SignIn : "Change";
                detail.Text = error ?? account ?? "A browser opens to sign in.";
            }
        }

        button.Click += async (_, _) =>
        {
            // Pressed again while signing in, it gives up on the sign-in.
            if (signing != null)
            {
                auth.Cancel();
                return;
            }
            string? error = null;
            signing = auth.SignIn();
            refresh(null);
            try { await signing; }
            catch (OperationCanceledException) { }
            catch (Exception e) { error = e.Message; }
            signing = null;
            if (closing.IsCancellationRequested) return;
            refresh(error);
        };

        void changed(Secrets secrets) => Dispatcher.Invoke(() => refresh(null));
        auth.Secrets.Changed += changed;
        Closed += (_, _) =>
        {
            if (signing != null) auth.Cancel();
            auth.Secrets.Changed -= changed;
        };
        refresh(null);
        return row;
    }
}
