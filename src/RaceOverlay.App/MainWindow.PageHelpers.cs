/*
 * Helper objects for the main window's settings pages. Most hold the few fields one page section
 * needs and expose getters and setters over an immutable Settings value, where a setter returns a
 * changed copy made with `with`. The setters are shaped to be passed on as delegates, as
 * ClassColoursList does with ColourRow and the move actions do with Window.Update. The licence
 * form, the Twitch sign-in, the profile lists and the class colours also keep their own view
 * state: a busy text, a running sign-in or the last shown key. They redraw their controls from
 * that state plus the current Settings. The two profile lists raise a filling flag while they
 * rebuild, so selection events fired during the rebuild are ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RaceOverlay.Licensing;
using RaceOverlay.Streaming;
using TwitchAuth;

namespace RaceOverlay.App;

public partial class MainWindow : Window
{
    private sealed partial class LicenceFormState
    {
        internal void RefreshView()
        {
            // Read once so that the title, detail and visibility below all describe the same
            // snapshot of the licence check.
            var state = check.State;

            // A Reason equal to the subscription-ended text gets its own title, and every other
            // inactive state falls back to a generic one.
            title.Text = state.Kind switch
            {
                LicenceKind.Licensed or LicenceKind.OfflineGrace => "Active on this PC",
                LicenceKind.NeedsKey => "No licence on this PC",
                _ => state.Reason == "Your subscription has ended." ? "Subscription ended" : "Licence not active"
            };

            // While an operation is running, its busy text replaces the state message. Otherwise
            // the OfflineGrace text picks singular or plural: DaysLeft 1 gives "1 day" and 3 gives
            // "3 days". Two known Reason texts get a follow-up hint, and any other Reason is shown
            // alone.
            detail.Text = working ?? state.Kind switch
            {
                LicenceKind.Licensed => state.ExpiresUtc is { } expires
                    ? "Valid until " + expires.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture) + "."
                    : "Checked at every start and every 12 hours.",
                LicenceKind.OfflineGrace => "Offline: " + state.DaysLeft + (state.DaysLeft == 1 ? " day" : " days") + " left before Obnerel needs to check your licence.",
                _ => state.Reason + (state.Reason == "Your subscription has ended."
                    ? " Renew it under My account, then click Check again."
                    : state.Reason == "Connect to the internet to check your licence." ? " Then click Check again." : "")
            };

            // Check again is offered only when an activation already exists but is not currently
            // Licensed, since with no activation there is nothing to revalidate.
            again.Visibility = check.HasActivation && state.Kind != LicenceKind.Licensed ? Visibility.Visible : Visibility.Collapsed;
            // Key entry is hidden whenever the state lets the app run.
            keyGroup.Visibility = state.Runs ? Visibility.Collapsed : Visibility.Visible;

            // The stored key is prefilled only into an empty field and only when there is no
            // activation, so it never overwrites what the user is typing.
            if (@field.Text.Length == 0 && !check.HasActivation && check.Key is { } key)
                @field.Text = key;

            keyDetail.Text = keyNote ?? "In the email you got with your purchase, and under My account.";
            removeGroup.Visibility = check.HasRecord ? Visibility.Visible : Visibility.Collapsed;
            removeDetail.Text = removeNote ?? "Frees this PC's place. Each key works on 2 PCs.";

            // All three action buttons are disabled and dimmed together while working is set,
            // which blocks a second operation from starting before the first ends.
            foreach (var button in new[] { again, activate, @remove })
            {
                button.IsEnabled = working == null;
                button.Opacity = button.IsEnabled ? 1 : 0.4;
            }
        }

        /// <summary>
        /// Sets the busy text and redraws before awaiting the call, so the buttons are disabled for
        /// its whole duration. The finally clears working even if the call throws, but it does not
        /// redraw. Each caller calls RefreshView itself after storing the returned note.
        /// </summary>
        internal async Task<string?> RunBusy(string text, Func<Task<string?>> call)
        {
            working = text;
            RefreshView();
            try
            {
                return await call();
            }
            finally
            {
                working = null;
            }
        }

        internal async void CheckKeyClick(object sender, RoutedEventArgs e)
        {
            // A null result means the key was accepted. The lambda is cached on first use, and it
            // reads the field's text at the time it runs, not when it was cached.
            keyNote = await RunBusy("Checking your key...", CheckAsync ??= () => check.ActivateAsync(@field.Text));
            if (keyNote == null)
                @field.Clear();
            // The view is redrawn before the alert, so the form is already out of its busy state
            // while the message box is shown.
            RefreshView();
            if (keyNote != null)
                Window.Alert(keyNote);
        }

        internal async void CheckLicenceClick(object sender, RoutedEventArgs e)
        {
            // Revalidation gives no message, so this always clears any earlier key note.
            keyNote = await RunBusy("Checking your licence...", CheckLicenceCall ??= async () =>
            {
                await check.RevalidateAsync();
                return null;
            });
            RefreshView();
        }

        internal async void RemoveLicenceClick(object sender, RoutedEventArgs e)
        {
            // A null note means the removal succeeded. In that case the key field is emptied and
            // the app is asked to quit through quitApp, if one is set. Otherwise the note stays
            // under the remove group and is also shown in an alert.
            removeNote = await RunBusy("Removing the licence from this PC...", check.DeactivateAsync);
            if (removeNote == null)
                @field.Clear();
            RefreshView();
            if (removeNote == null)
                Window.quitApp?.Invoke("Licence removed from this PC. AlviTo will now close.");
            else
                Window.Alert(removeNote);
        }
    }

    private sealed class WidgetPageContext
    {
        public WidgetKind kind;
        public MainWindow Window = null!;

        /// <summary>
        /// Compares the first tuple item with the enum name of this page's widget kind, so the
        /// match is exact and case-sensitive.
        /// </summary>
        internal bool MatchesKind((string, string) w) => w.Item1 == kind.ToString();

        /// <summary>
        /// Reads this kind's widget settings, applies the change and writes the result back, giving
        /// a new Settings with every other widget left unchanged.
        /// </summary>
        internal Settings ApplyChange(Settings s, Func<WidgetSettings, WidgetSettings> change) =>
            s with { Widgets = s.Widgets.With(kind, change(s.Widgets.Get(kind))) };

        /// <summary>
        /// A toggle is allowed only when the kind is not locked and the widget is already enabled.
        /// </summary>
        internal bool CanToggle(Settings s) => !Window.Locked(kind) && s.Widgets.Get(kind).Enabled;

        internal Settings SetEnabled(Settings s, bool on) => ApplyChange(s, w => w with { Enabled = on });
    }

    /// <summary>
    /// Gives the grow-direction rows of one widget kind their getter and setter pair, each routed
    /// through the same read-change-write step as the widget page.
    /// </summary>
    private sealed class GrowRowContext
    {
        public WidgetKind kind;

        internal Settings ApplyChange(Settings s, Func<WidgetSettings, WidgetSettings> change) =>
            s with { Widgets = s.Widgets.With(kind, change(s.Widgets.Get(kind))) };

        internal string GetGrowX(Settings s) => s.Widgets.Get(kind).GrowX;

        internal Settings SetGrowX(Settings s, string v) => ApplyChange(s, w => w with { GrowX = v });

        internal string GetGrowY(Settings s) => s.Widgets.Get(kind).GrowY;

        internal Settings SetGrowY(Settings s, string v) => ApplyChange(s, w => w with { GrowY = v });
    }

    private sealed class StintsColumnsPanel
    {
        public MainWindow Window = null!;
        public ReorderList columns = null!;

        /// <summary>
        /// Each divider is a new Border, because a WPF element can have only one parent.
        /// </summary>
        internal Border CreateDivider() => new Border { Style = Window.StyleOf("Divider") };

        /// <summary>
        /// A new action object captures the column and its target position, so the delegate given
        /// to Update carries them without a closure.
        /// </summary>
        internal void MoveColumn(int column, int to) =>
            Window.Update(new StintsMoveAction { column = column, to = to }.ApplyMove);

        /// <summary>
        /// Shows the columns in the order stored in the stint settings, converted to integer
        /// indices for the reorder list.
        /// </summary>
        internal void ShowColumns(Settings s) =>
            columns.Show(StintsOptions.Places(s.Stints.Order).Select(c => (int)c).ToArray());
    }

    /// <summary>
    /// Holds one column move. ApplyMove caches Move in Change on first use and hands it to
    /// WithStints.
    /// </summary>
    private sealed class StintsMoveAction
    {
        public int column;
        public int to;
        public Func<StintsOptions, StintsOptions>? Change;

        internal Settings ApplyMove(Settings s) => WithStints(s, Change ??= Move);

        internal StintsOptions Move(StintsOptions o) => o with { Order = StintsOptions.Moved(o.Order, column, to) };
    }

    private sealed class TwitchAccountState
    {
        public TwitchAuthClient auth = null!;
        public Button button = null!;
        public CancellationTokenSource? signing;
        public TextBlock detail = null!;
        public MainWindow Window = null!;

        /// <summary>
        /// The button shows Cancel while a sign-in is running. It stays enabled then, and also
        /// while signed in even if auth is not available, so that cancelling and signing out are
        /// always possible.
        /// </summary>
        internal void Refresh(string? note = null)
        {
            var signedIn = auth.Secrets.Current.TwitchSignedIn;
            button.Content = signing != null ? "Cancel" : signedIn ? "Sign out" : "Sign in with Twitch";
            button.IsEnabled = signing != null || auth.Available || signedIn;
            button.Opacity = button.IsEnabled ? 1 : 0.4;
            detail.Text = note ?? (!auth.Available
                ? "Viewers and followers need a sign-in that is not available yet. The chat works without it."
                : signedIn
                    ? "Signed in. Viewers and followers update every minute."
                    : "For viewers and followers. Opens Twitch in your browser.");
        }

        internal async void ButtonClick(object sender, RoutedEventArgs e)
        {
            // A second click during a sign-in only cancels it. The running call then ends through
            // its catch or finally blocks.
            if (signing != null)
            {
                signing.Cancel();
                return;
            }

            if (auth.Secrets.Current.TwitchSignedIn)
            {
                auth.SignOut();
                Refresh();
                return;
            }

            // Linked to the window's closing token, so closing the window also cancels a pending
            // code request or poll.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(Window.closing.Token);
            signing = cts;
            Refresh("Asking Twitch for a code.");

            string? note;
            try
            {
                // Requests a device code, opens the verification page and shows the user code,
                // then polls until Twitch gives a result. Only SignedIn leaves note null.
                var code = await auth.RequestDeviceCodeAsync(cts.Token);
                Window.stream.OpenUrl(code.VerificationUri);
                Refresh("Enter the code " + code.UserCode + " on the Twitch page that just opened in your browser.");
                note = await auth.PollForTokenAsync(code, cts.Token) switch
                {
                    SignInResult.SignedIn => null,
                    SignInResult.Expired => "The code expired. Try again.",
                    SignInResult.Denied => "Sign-in was declined on Twitch.",
                    _ => "Twitch did not sign you in. Try again."
                };
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                note = "Sign-in cancelled.";
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException or OperationCanceledException)
            {
                note = "Twitch could not be reached. Try again.";
            }
            finally
            {
                // Cleared before the using block disposes cts, so a later click never calls Cancel
                // on a disposed source.
                signing = null;
            }

            // No redraw after the window has started closing.
            if (!Window.closing.IsCancellationRequested)
                Refresh(note);
        }

        /// <summary>
        /// The refresh is queued on the window's dispatcher, so it runs on the UI thread whatever
        /// thread raised the event.
        /// </summary>
        internal void OnSecretsChanged(Secrets secrets) =>
            Window.Dispatcher.BeginInvoke(new Action(RefreshIfIdle));

        internal void RefreshIfIdle()
        {
            // Skipped during a sign-in so that the code and instructions on screen are not
            // replaced.
            if (signing == null)
                Refresh();
        }

        /// <summary>
        /// Unsubscribes the secrets handler, so the auth client no longer calls back into this
        /// page.
        /// </summary>
        internal void Detach(object? sender, EventArgs e) => auth.Secrets.Changed -= OnSecretsChanged;
    }

    private sealed class StandingsOptionsPanel
    {
        public bool spectating;
        public bool practice;
        public MainWindow Window = null!;
        public ReorderList columns = null!;

        /// <summary>
        /// Spectating is checked before practice. SetMode sets at most one of the two, so each mode
        /// maps to exactly one layout.
        /// </summary>
        internal StandingsLayout LayoutFor(Settings s) =>
            spectating ? s.Standings.Spectating : practice ? s.Standings.Practice : s.Standings.Race;

        internal Settings UpdateLayout(Settings s, Func<StandingsLayout, StandingsLayout> change) =>
            s with
            {
                Standings = spectating
                    ? s.Standings with { Spectating = change(s.Standings.Spectating) }
                    : practice
                        ? s.Standings with { Practice = change(s.Standings.Practice) }
                        : s.Standings with { Race = change(s.Standings.Race) }
            };

        internal (bool, bool) GetModes() => (practice, spectating);

        /// <summary>
        /// The iRating gain, positions gained and box options always read as off in practice,
        /// whatever value is stored in the practice layout.
        /// </summary>
        internal bool GetIRatingGain(Settings s) => !practice && LayoutFor(s).IRatingGain;

        internal Settings SetIRatingGain(Settings s, bool on) => UpdateLayout(s, o => o with { IRatingGain = on });

        internal bool GetGained(Settings s) => !practice && LayoutFor(s).Gained;

        internal Settings SetGained(Settings s, bool on) => UpdateLayout(s, o => o with { Gained = on });

        internal bool GetBox(Settings s) => !practice && LayoutFor(s).Box;

        internal Settings SetBox(Settings s, bool on) => UpdateLayout(s, o => o with { Box = on });

        internal int GetTopRows(Settings s) => LayoutFor(s).TopRows;

        internal Settings SetTopRows(Settings s, int v) => UpdateLayout(s, o => o with { TopRows = v });

        /// <summary>
        /// True only when ClassRows equals 64 exactly.
        /// </summary>
        internal bool HasFullClassRows(Settings s) => LayoutFor(s).ClassRows == 64;

        /// <summary>
        /// "Fastest" maps to index 0. Any other stored value, including "Last", maps to index 1.
        /// </summary>
        internal int GetSectorLapIndex(Settings s) => LayoutFor(s).SectorLap == "Fastest" ? 0 : 1;

        internal Settings SetSectorLapIndex(Settings s, int i) =>
            UpdateLayout(s, o => o with { SectorLap = i == 0 ? "Fastest" : "Last" });

        /// <summary>
        /// Index 0 is race, 1 is practice and 2 is spectating. The flags are set on the panel and
        /// on the preview, then the window is synced with the current settings so every row reads
        /// the newly chosen layout.
        /// </summary>
        internal void SetMode(int i)
        {
            practice = i == 1;
            spectating = i == 2;
            Window.Preview.Practice = practice;
            Window.Preview.Spectating = spectating;
            Window.Sync(Window.store.Current);
        }

        internal bool GetFlags(Settings s) => LayoutFor(s).Flags;

        internal Settings SetFlags(Settings s, bool on) => UpdateLayout(s, o => o with { Flags = on });

        internal bool GetSessionFlags(Settings s) => LayoutFor(s).SessionFlags;

        internal Settings SetSessionFlags(Settings s, bool on) => UpdateLayout(s, o => o with { SessionFlags = on });

        internal int GetTeamNames(Settings s) => TeamNamesOf(LayoutFor(s).TeamName, LayoutFor(s).TeamDriver);

        /// <summary>
        /// Index 0 sets both flags, 1 keeps TeamName only, and 2 keeps TeamDriver only.
        /// </summary>
        internal Settings SetTeamNames(Settings s, int i) =>
            UpdateLayout(s, o => o with { TeamName = i != 2, TeamDriver = i != 1 });

        internal bool GetLogos(Settings s) => LayoutFor(s).Logos;

        internal Settings SetLogos(Settings s, bool on) => UpdateLayout(s, o => o with { Logos = on });

        internal bool GetLicence(Settings s) => LayoutFor(s).Licence;

        internal Settings SetLicence(Settings s, bool on) => UpdateLayout(s, o => o with { Licence = on });

        internal bool GetIRating(Settings s) => LayoutFor(s).IRating;

        internal Settings SetIRating(Settings s, bool on) => UpdateLayout(s, o => o with { IRating = on });

        internal bool HasIRating(Settings s) => LayoutFor(s).IRating;

        internal bool GetTyres(Settings s) => LayoutFor(s).Tyres;

        internal Settings SetTyres(Settings s, bool on) => UpdateLayout(s, o => o with { Tyres = on });

        internal bool GetInterval(Settings s) => LayoutFor(s).Interval;

        internal Settings SetInterval(Settings s, bool on) => UpdateLayout(s, o => o with { Interval = on });

        internal bool GetBest(Settings s) => LayoutFor(s).Best;

        internal Settings SetBest(Settings s, bool on) => UpdateLayout(s, o => o with { Best = on });

        internal bool GetLast(Settings s) => LayoutFor(s).Last;

        internal Settings SetLast(Settings s, bool on) => UpdateLayout(s, o => o with { Last = on });

        internal bool GetFastestBadge(Settings s) => LayoutFor(s).FastestBadge;

        internal Settings SetFastestBadge(Settings s, bool on) => UpdateLayout(s, o => o with { FastestBadge = on });

        internal string GetSectors(Settings s) => LayoutFor(s).Sectors;

        internal Settings SetSectors(Settings s, string v) => UpdateLayout(s, o => o with { Sectors = v });

        internal bool HasSectors(Settings s) => LayoutFor(s).Sectors != "Off";

        internal bool GetDif(Settings s) => LayoutFor(s).Dif;

        internal Settings SetDif(Settings s, bool on) => UpdateLayout(s, o => o with { Dif = on });

        internal Border CreateDivider() => new Border { Style = Window.StyleOf("Divider") };

        /// <summary>
        /// Column moves are ignored while Window.free is set, which keeps the stored order
        /// unchanged.
        /// </summary>
        internal void MoveColumn(int column, int to)
        {
            if (!Window.free)
                Window.Update(new StandingsMoveAction { column = column, to = to }.ApplyMove);
        }

        /// <summary>
        /// When free is set, a fixed column list is shown instead of the stored order, so
        /// reordering has no visible effect.
        /// </summary>
        internal void ShowColumns(Settings s) =>
            columns.Show(StandingsOptions.Places(Window.free
                    ? "Pos,Gained,Number,Flags,Name,Box,Logos,Licence,IRating,Tyres,Gap,Interval,Best,Last,FastestBadge,Sectors,Dif"
                    : s.Standings.Order)
                .Select(c => (int)c).ToArray());

        /// <summary>
        /// Class rows and other rows are converted between stored values and slider stops by ToStop
        /// and FromStop. Both directions use the same second argument, 61 for class rows and 11 for
        /// other rows, so a read and a write agree.
        /// </summary>
        internal double GetClassRows(Settings s) => ToStop(LayoutFor(s).ClassRows, 61);

        internal Settings SetClassRows(Settings s, double v) => UpdateLayout(s, o => o with { ClassRows = FromStop(v, 61) });

        internal double GetOtherRows(Settings s) => ToStop(LayoutFor(s).OtherRows, 11);

        internal Settings SetOtherRows(Settings s, double v) => UpdateLayout(s, o => o with { OtherRows = FromStop(v, 11) });
    }

    /// <summary>
    /// Same pattern as the stint move, applied to the standings order through WithStandings.
    /// </summary>
    private sealed class StandingsMoveAction
    {
        public int column;
        public int to;
        public Func<StandingsOptions, StandingsOptions>? Change;

        internal Settings ApplyMove(Settings s) => WithStandings(s, Change ??= Move);

        internal StandingsOptions Move(StandingsOptions o) => o with { Order = StandingsOptions.Moved(o.Order, column, to) };
    }

    private sealed class DetailGroup
    {
        public StackPanel rows = null!;
        public Func<Settings, bool> shown = null!;

        /// <summary>
        /// The row must be a Border, or the cast throws. Its padding is replaced by a top-only gap,
        /// and its minimum height is removed so grouped rows sit tightly.
        /// </summary>
        internal void AddRow(UIElement row, double top)
        {
            var border = (Border)row;
            border.Padding = new Thickness(0, top, 0, 0);
            border.MinHeight = 0;
            rows.Children.Add(border);
        }
    }

    private sealed class ConditionalDetail
    {
        public UIElement detail = null!;
        public DetailGroup RowsSource = null!;

        /// <summary>
        /// Shows or collapses one detail element from the same predicate that decides the group's
        /// visibility.
        /// </summary>
        internal void ApplyVisibility(Settings s) =>
            detail.Visibility = RowsSource.shown(s) ? Visibility.Visible : Visibility.Collapsed;
    }

    private sealed class ClassColoursList
    {
        public MainWindow Window = null!;
        public string? shown;
        public Panel list = null!;

        internal void Refresh(Settings s)
        {
            // The key joins each class as name=rgb, with an empty segment for a missing rank. For
            // example, classes ("A", 255) and null give "A=255|". Position stays in the key, so a
            // rank shift forces a rebuild.
            var classes = ClassesAtRanks(Window.sessionClasses());
            var key = string.Join("|", classes.Select(c => c is { } cls
                ? string.Concat(cls.Item1, "=", cls.Item2.ToString(CultureInfo.InvariantCulture))
                : ""));
            // Returns early when the key is unchanged, so repeated syncs do not recreate the rows
            // or lose their state.
            if (key == shown)
                return;

            shown = key;
            list.Children.Clear();

            var rows = new List<UIElement> { RowBox(Window.Text(ClassColoursDetail, "Text.Detail")) };
            for (var i = 0; i < classes.Length; i++)
            {
                // A rank with no class falls back to 0xFFFFFF as its reference colour. The rgb
                // value is fixed when the row is built and is only replaced when a key change
                // rebuilds the list.
                var row = new ClassColourRow { rank = i, rgb = classes[i]?.Item2 ?? 0xFFFFFF };
                rows.Add(Window.ProOnly(Window.ColourRow(RankLabel(i), ClassSwatches, row.GetColour, row.SetColour, row.GetRgb, null, "iRacing's colour")));
            }

            // A divider goes before every row except the first, since the list was cleared above.
            foreach (var row in rows)
            {
                if (list.Children.Count > 0)
                    list.Children.Add(new Border { Style = Window.StyleOf("Divider") });
                list.Children.Add(row);
            }
        }
    }

    private sealed class ClassColourRow
    {
        public int rank;
        public int rgb;

        /// <summary>
        /// The chosen colour is looked up by rank position, not by class name.
        /// </summary>
        internal string GetColour(Settings s) => s.ClassColors.Get(rank);

        internal Settings SetColour(Settings s, string c) => s with { ClassColors = s.ClassColors.With(rank, c) };

        internal int GetRgb(Settings s) => rgb;
    }

    private sealed class ProfileSelector
    {
        public bool filling;
        public MainWindow Window = null!;
        public string? shownProfile;

        /// <summary>
        /// Rebuilding the items fires selection changes, so filling makes ProfileSelected ignore
        /// them. The try/finally clears the flag even if listing fails.
        /// </summary>
        internal void Fill()
        {
            filling = true;
            try
            {
                Window.ProfileBox.Items.Clear();
                foreach (var name in Window.profiles.List())
                    Window.ProfileBox.Items.Add(name);
                Window.ProfileBox.Items.Add("Manage profiles...");
                // Matching ignores case. If no name matches, the selection becomes null.
                Window.ProfileBox.SelectedItem = Window.ProfileBox.Items.OfType<string>()
                    .FirstOrDefault(n => string.Equals(n, Window.store.Current.Profile, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                filling = false;
            }
        }

        internal void UpdateIfChanged(Settings s)
        {
            // Refills only when the profile name differs from the last one seen.
            if (s.Profile == shownProfile)
                return;

            shownProfile = s.Profile;
            Fill();
        }

        internal void OnProfilesChanged(object? sender, EventArgs e) => Fill();

        internal void ProfileSelected(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while filling, when nothing is selected, or when the selected name is
            // already the current profile.
            if (filling || Window.ProfileBox.SelectedItem is not string name ||
                string.Equals(name, Window.store.Current.Profile, StringComparison.OrdinalIgnoreCase))
                return;

            // A refill is queued to run after this handler returns. It puts the box back on
            // whatever profile is current by then, which clears a Manage selection or a switch
            // that was blocked or failed.
            Window.Dispatcher.BeginInvoke(new Action(Fill));

            if (name == "Manage profiles...")
            {
                Window.ShowPage(ProfilesPage);
                return;
            }

            // A switch is refused while Edit layout is checked, leaving the current profile in
            // place.
            if (Window.EditButton.IsChecked == true)
            {
                Window.Alert("Leave Edit layout first. Its unsaved moves would be lost.");
                return;
            }

            try
            {
                // A profile file the store rejects raises InvalidDataException, which is shown as
                // an alert. The style baseline is taken only after a switch succeeds.
                Window.profiles.Switch(name);
                Window.TakeStyleBaseline();
            }
            catch (InvalidDataException ex)
            {
                Window.Alert(ex.Message);
            }
        }
    }

    private sealed partial class ProfileGrid
    {
        public TextBlock message = null!;
        public MainWindow Owner = null!;
        public string? shownActive;
        public bool filling;
        public IReadOnlyList<string> shown = null!;
        public Dictionary<string, (RadioButton, Button)> cells = null!;
        public Border host = null!;

        internal void ShowMessage(string? text) => Show(message, text);

        /// <summary>
        /// The done text is shown only on success, and an InvalidDataException shows its message
        /// instead. Other exceptions propagate and skip Refresh. After either handled outcome the
        /// grid is redrawn.
        /// </summary>
        internal void RunAction(Action work, string? done = null)
        {
            try
            {
                work();
                ShowMessage(done);
            }
            catch (InvalidDataException ex)
            {
                ShowMessage(ex.Message);
            }
            Refresh();
        }

        internal void Refresh()
        {
            var names = Owner.profiles.List();
            var active = shownActive = Owner.store.Current.Profile;
            filling = true;
            try
            {
                // The tiles are rebuilt only when the ordered list of names differs, compared
                // case-sensitively. SequenceEqual throws on a null argument, so shown must be set
                // before the first Refresh.
                if (!names.SequenceEqual(shown))
                {
                    var grid = new UniformGrid { Columns = 3 };
                    cells.Clear();
                    foreach (var name in names)
                        grid.Children.Add(CreateTile(name, grid.Children.Count));
                    host.Child = grid;
                    shown = names;
                }

                // Runs on every refresh, even without a rebuild, so the checked tile follows the
                // active profile. Remove is hidden for the active profile and whenever only one
                // profile exists.
                foreach (var (name, (radio, remove)) in cells)
                {
                    var isActive = string.Equals(name, active, StringComparison.OrdinalIgnoreCase);
                    radio.IsChecked = isActive;
                    remove.Visibility = isActive || names.Count <= 1 ? Visibility.Collapsed : Visibility.Visible;
                }
            }
            finally
            {
                filling = false;
            }
        }
    }
}
