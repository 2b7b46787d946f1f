/*
 * Connects the settings panel to a settings record that is never edited in place, and drives the
 * reference-lap, Garage 61 and style-scope parts of that panel. DashBindings holds getter/setter
 * pairs: each getter reads one field, and each setter passes a lambda to a section helper that
 * returns a new Settings with that field replaced. Some pairs also convert between slider
 * positions and stored values. ReferenceLapContext and Garage61Context read the current
 * ReferenceStatus from the window and write results back through window.Update. StyleScopePanel
 * keeps the style scope list, undo snapshot and tiles in step with Owner.styleScope, where null
 * means every widget.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using App.Fuel.Projection;
using RaceOverlay.Race;

namespace RaceOverlay.App;

public partial class MainWindow : Window
{
    private sealed partial class DashBindings
    {
        /// <summary>
        /// Like every With* setter below, this leaves s alone. The lambda builds a changed copy of
        /// the relative section with a record `with` expression, and WithRelative decides how that
        /// copy goes into the returned Settings.
        /// </summary>
        internal Settings WithRelativeBottomBar(Settings s, bool on)
        {
            return WithRelative(s, (o) => o with { BottomBar = on }
                )
            ;
        }

        internal bool GetRelativeBottomBar2(Settings s)
        {
            return s.Relative.BottomBar;
        }

        internal string GetRelativeBottom1(Settings s)
        {
            return s.Relative.Bottom1;
        }

        internal Settings WithRelativeBottom1(Settings s, string v)
        {
            return WithRelative(s, (o) => o with { Bottom1 = v }
                )
            ;
        }

        internal string GetRelativeBottom2(Settings s)
        {
            return s.Relative.Bottom2;
        }

        internal Settings WithRelativeBottom2(Settings s, string v)
        {
            return WithRelative(s, (o) => o with { Bottom2 = v }
                )
            ;
        }

        internal string GetRelativeBottom3(Settings s)
        {
            return s.Relative.Bottom3;
        }

        internal Settings WithRelativeBottom3(Settings s, string v)
        {
            return WithRelative(s, (o) => o with { Bottom3 = v }
                )
            ;
        }

        internal string GetRelativeBottom4(Settings s)
        {
            return s.Relative.Bottom4;
        }

        internal Settings WithRelativeBottom4(Settings s, string v)
        {
            return WithRelative(s, (o) => o with { Bottom4 = v }
                )
            ;
        }

        internal string GetRelativeQualifying(Settings s)
        {
            return s.Relative.Qualifying;
        }

        internal Settings WithRelativeQualifying(Settings s, string v)
        {
            return WithRelative(s, (o) => o with { Qualifying = v }
                )
            ;
        }

        internal bool GetStintEnabled(Settings s)
        {
            return s.Stints.Stint;
        }

        internal Settings WithStintEnabled(Settings s, bool on)
        {
            return WithStints(s, (o) => o with { Stint = on }
                )
            ;
        }

        internal bool GetStintStarted(Settings s)
        {
            return s.Stints.Started;
        }

        internal Settings WithStintStarted(Settings s, bool on)
        {
            return WithStints(s, (o) => o with { Started = on }
                )
            ;
        }

        internal bool GetStintStartTime(Settings s)
        {
            return s.Stints.StartTime;
        }

        internal Settings WithStintStartTime(Settings s, bool on)
        {
            return WithStints(s, (o) => o with { StartTime = on }
                )
            ;
        }

        internal bool GetStintLast(Settings s)
        {
            return s.Stints.Last;
        }

        internal Settings WithStintLast(Settings s, bool on)
        {
            return WithStints(s, (o) => o with { Last = on }
                )
            ;
        }

        internal bool GetStintBoxIn(Settings s)
        {
            return s.Stints.BoxIn;
        }

        internal Settings WithStintBoxIn(Settings s, bool on)
        {
            return WithStints(s, (o) => o with { BoxIn = on }
                )
            ;
        }

        internal double GetStintNameWidth(Settings s)
        {
            return s.Stints.NameWidth;
        }

        internal Settings WithStintNameWidth(Settings s, double v)
        {
            // The slider gives a double, but the stored width is an int. The cast truncates toward
            // zero, so 12.7 is stored as 12.
            return WithStints(s, (o) => o with { NameWidth = (int)v }
                )
            ;
        }

        internal double GetStintClassRows(Settings s)
        {
            // The stored row count goes through ToStop with 61 as the top slider stop.
            // WithStintClassRows reverses this with FromStop and the same 61, so the two must keep
            // the same limit.
            return ToStop(s.Stints.ClassRows, 61);
        }

        internal Settings WithStintClassRows(Settings s, double v)
        {
            return WithStints(s, (o) => o with { ClassRows = FromStop(v, 61) }
                )
            ;
        }

        internal string FormatStintClassRows(double v)
        {
            // The label reads "All" from the top stop up, so 61 shows "All" and 60 goes through
            // Count. There is no "Off" case here, unlike the other-rows label.
            return v >= 61.0 ? "All" : Count(v);
        }

        internal double GetStintOtherRows(Settings s)
        {
            // Same pattern as class rows but with 11 as the top stop. FormatStintOtherRows must
            // use the same 11.
            return ToStop(s.Stints.OtherRows, 11);
        }

        internal Settings WithStintOtherRows(Settings s, double v)
        {
            return WithStints(s, (o) => o with { OtherRows = FromStop(v, 11) }
                )
            ;
        }

        internal string FormatStintOtherRows(double v)
        {
            // Zero is tested first, so 0 shows "Off". A value of 11 or more shows "All", and
            // values in between such as 5 go through Count.
            return v == 0.0 ? "Off" : v >= 11.0 ? "All" : Count(v);
        }

        internal int GetChatFadeSeconds(Settings s)
        {
            return s.Chat.FadeSeconds;
        }

        internal Settings WithChatFadeSeconds(Settings s, int v)
        {
            return WithChat(s, (o) => o with { FadeSeconds = v }
                )
            ;
        }

        internal bool GetChatBadges(Settings s)
        {
            return s.Chat.Badges;
        }

        internal Settings WithChatBadges(Settings s, bool on)
        {
            return WithChat(s, (o) => o with { Badges = on }
                )
            ;
        }

        internal double GetChatWidth(Settings s)
        {
            return s.Chat.Width;
        }

        internal Settings WithChatWidth(Settings s, double v)
        {
            return WithChat(s, (o) => o with { Width = (int)v }
                )
            ;
        }

        internal string FormatChatWidth(double v)
        {
            // Count formats the number and " px" is appended after it, so the label always carries
            // the unit, "Auto" case or not.
            return Count(v) + " px";
        }

        internal double GetChatHeight(Settings s)
        {
            return s.Chat.Height;
        }

        internal Settings WithChatHeight(Settings s, double v)
        {
            return WithChat(s, (o) => o with { Height = (int)v }
                )
            ;
        }

        internal string FormatChatHeight(double v)
        {
            return Count(v) + " px";
        }

        internal bool GetStreamTwitch(Settings s)
        {
            return s.StreamStats.Twitch;
        }

        internal Settings WithStreamTwitch(Settings s, bool on)
        {
            return WithStreamStats(s, (o) => o with { Twitch = on }
                )
            ;
        }

        internal bool GetStreamYouTube(Settings s)
        {
            return s.StreamStats.YouTube;
        }

        internal Settings WithStreamYouTube(Settings s, bool on)
        {
            return WithStreamStats(s, (o) => o with { YouTube = on }
                )
            ;
        }

        internal bool GetStreamLogo(Settings s)
        {
            return s.StreamStats.Logo;
        }

        internal Settings WithStreamLogo(Settings s, bool on)
        {
            return WithStreamStats(s, (o) => o with { Logo = on }
                )
            ;
        }

        internal bool GetStreamLiveTime(Settings s)
        {
            return s.StreamStats.LiveTime;
        }

        internal Settings WithStreamLiveTime(Settings s, bool on)
        {
            return WithStreamStats(s, (o) => o with { LiveTime = on }
                )
            ;
        }

        internal bool GetStreamViewers(Settings s)
        {
            return s.StreamStats.Viewers;
        }

        internal Settings WithStreamViewers(Settings s, bool on)
        {
            return WithStreamStats(s, (o) => o with { Viewers = on }
                )
            ;
        }

        internal bool GetStreamFollowers(Settings s)
        {
            return s.StreamStats.Followers;
        }

        internal Settings WithStreamFollowers(Settings s, bool on)
        {
            return WithStreamStats(s, (o) => o with { Followers = on }
                )
            ;
        }

        internal bool GetStreamProblems(Settings s)
        {
            return s.StreamStats.Problems;
        }

        internal Settings WithStreamProblems(Settings s, bool on)
        {
            return WithStreamStats(s, (o) => o with { Problems = on }
                )
            ;
        }

        internal double GetStreamWidth(Settings s)
        {
            // A stored width of 0 means automatic and is shown on the slider at 200, its lowest
            // automatic position. Any other stored width is shown as it is.
            return s.StreamStats.Width == 0 ? 200 : s.StreamStats.Width;
        }

        internal Settings WithStreamWidth(Settings s, double v)
        {
            // Any slider value at or below 200 is stored as 0 (automatic), and anything above is
            // truncated to an int. So 150 and 200 both store 0 and come back as 200 from
            // GetStreamWidth, while 250.6 stores 250.
            return WithStreamStats(s, (o) => o with { Width = v <= 200.0 ? 0 : (int)v }
                )
            ;
        }

        internal string FormatStreamWidth(double v)
        {
            // Uses the same 200 threshold as WithStreamWidth, so the label says "Auto" exactly
            // when the stored width becomes 0.
            return v <= 200.0 ? "Auto" : Count(v) + " px";
        }

        internal string GetCarStyle(Settings s)
        {
            return s.CarLeftRight.Style;
        }

        internal Settings WithCarStyle(Settings s, string v)
        {
            return WithCarLeftRight(s, (o) => o with { Style = v }
                )
            ;
        }

        internal bool IsNotCarsStyle(Settings s)
        {
            // An exact, case-sensitive comparison with "Cars". Any other style string, including
            // null or empty, counts as not the cars style.
            return s.CarLeftRight.Style != "Cars";
        }

        internal double GetCarBarWidth(Settings s)
        {
            return s.CarLeftRight.BarWidth;
        }

        internal Settings WithCarBarWidth(Settings s, double v)
        {
            return WithCarLeftRight(s, (o) => o with { BarWidth = (int)v }
                )
            ;
        }

        internal double GetCarBarLength(Settings s)
        {
            return s.CarLeftRight.BarLength;
        }

        internal Settings WithCarBarLength(Settings s, double v)
        {
            return WithCarLeftRight(s, (o) => o with { BarLength = (int)v }
                )
            ;
        }

        internal double GetCarBarGap(Settings s)
        {
            return s.CarLeftRight.BarGap;
        }

        internal Settings WithCarBarGap(Settings s, double v)
        {
            return WithCarLeftRight(s, (o) => o with { BarGap = (int)v }
                )
            ;
        }

        internal string GetCarShow(Settings s)
        {
            return s.CarLeftRight.Show;
        }

        internal Settings WithCarShow(Settings s, string v)
        {
            return WithCarLeftRight(s, (o) => o with { Show = v }
                )
            ;
        }

        internal double GetStandingsNameWidth(Settings s)
        {
            return s.Standings.NameWidth;
        }

        internal Settings WithStandingsNameWidth(Settings s, double v)
        {
            return WithStandings(s, (o) => o with { NameWidth = (int)v }
                )
            ;
        }

        internal string FormatStandingsNameWidth(double v)
        {
            // Uses the same thresholds as FormatStintClassRows: 61 and above reads "All", anything
            // lower goes through Count.
            return v >= 61.0 ? "All" : Count(v);
        }

        internal string FormatStandingsOtherRows(double v)
        {
            // Same thresholds as FormatStintOtherRows: 0 is "Off", 11 or more is "All", and
            // anything else is a count.
            return v == 0.0 ? "Off" : v >= 11.0 ? "All" : Count(v);
        }

        internal bool GetStandingsTopBar(Settings s)
        {
            return s.Standings.TopBar;
        }

        internal Settings WithStandingsTopBar(Settings s, bool on)
        {
            return WithStandings(s, (o) => o with { TopBar = on }
                )
            ;
        }

        /// <summary>
        /// Returns the same TopBar flag as GetStandingsTopBar, under a second name.
        /// </summary>
        internal bool IsStandingsTopBarShown(Settings s)
        {
            return s.Standings.TopBar;
        }

        internal string GetStandingsTop1(Settings s)
        {
            return s.Standings.Top1;
        }

        internal Settings WithStandingsTop1(Settings s, string v)
        {
            return WithStandings(s, (o) => o with { Top1 = v }
                )
            ;
        }

        internal string GetStandingsTop2(Settings s)
        {
            return s.Standings.Top2;
        }

        internal Settings WithStandingsTop2(Settings s, string v)
        {
            return WithStandings(s, (o) => o with { Top2 = v }
                )
            ;
        }

        internal string GetStandingsTop3(Settings s)
        {
            return s.Standings.Top3;
        }

        internal Settings WithStandingsTop3(Settings s, string v)
        {
            return WithStandings(s, (o) => o with { Top3 = v }
                )
            ;
        }

        internal string GetStandingsTop4(Settings s)
        {
            return s.Standings.Top4;
        }

        internal Settings WithStandingsTop4(Settings s, string v)
        {
            return WithStandings(s, (o) => o with { Top4 = v }
                )
            ;
        }

        internal string GetStandingsTop5(Settings s)
        {
            return s.Standings.Top5;
        }

        internal Settings WithStandingsTop5(Settings s, string v)
        {
            return WithStandings(s, (o) => o with { Top5 = v }
                )
            ;
        }

        internal int GetStandingsShowAfter(Settings s)
        {
            return s.Standings.ShowAfter;
        }

        internal Settings WithStandingsShowAfter(Settings s, int v)
        {
            return WithStandings(s, (o) => o with { ShowAfter = v }
                )
            ;
        }

        internal string GetStandingsQualifying(Settings s)
        {
            return s.Standings.Qualifying;
        }

        internal Settings WithStandingsQualifying(Settings s, string v)
        {
            return WithStandings(s, (o) => o with { Qualifying = v }
                )
            ;
        }
    }

    /// <summary>
    /// Holds the controls and callbacks for the reference-lap section. Its fields are filled from
    /// outside before any method here runs, and no method checks them for null.
    /// </summary>
    private sealed class ReferenceLapContext
    {
        public MainWindow owner;
        public TextBlock line;

        public TextBlock race;

        /// <summary>
        /// Called after each reference refresh with the status just read, so the Garage 61 part can
        /// update from the same snapshot.
        /// </summary>
        public Action<ReferenceStatus> showGarage61;

        public Action refresh;


        /// <summary>
        /// Reads the status once and uses it for the summary text, the race hint and the Garage 61
        /// callback. This keeps all three consistent within one update.
        /// </summary>
        internal void UpdateReference(Settings s)
        {
            ReferenceStatus d = owner.referenceStatus();
            line.Text = MainWindow.ReferenceLine(d, s.Reference);
            // The race hint shows only when all three hold: cues are on, the status reports a
            // race, and InRaces is off. If any one fails, the hint is collapsed.
            race.Visibility = s.Reference.Cues && d.Race && !s.Reference.InRaces ? Visibility.Visible : Visibility.Collapsed;
            showGarage61(d);
        }

        internal void UpdateFromStore()
        {
            // Same as UpdateReference, but takes the settings from the window's store instead of a
            // caller.
            UpdateReference(owner.store.Current);
        }

        /// <summary>
        /// An event-handler signature that ignores its arguments and runs the refresh callback.
        /// </summary>
        internal void OnRefreshRequested(object d, EventArgs e)
        {
            refresh();
        }

        /// <summary>
        /// Both conditions must hold: the reference graph widget is not locked for this owner, and
        /// it is enabled in the widget settings.
        /// </summary>
        internal bool IsReferenceGraphEnabled(Settings s)
        {
            return !owner.Locked(WidgetKind.ReferenceGraph) && s.Widgets.ReferenceGraph.Enabled;
        }
    }

    private sealed class Garage61Context
    {
        /// <summary>
        /// Set while an import or remove is running. Both click handlers return at once while it is
        /// true, so a second click cannot start overlapping work.
        /// </summary>
        public bool busy;

        public StackPanel buttons;

        public MainWindow window;

        public TextBlock detail;

        public Button remove;


        /// <summary>
        /// Disables the whole button panel and dims it to 0.4 opacity while busy, then sets it back
        /// to enabled at full opacity.
        /// </summary>
        internal void SetBusy(bool on)
        {
            busy = on;
            buttons.IsEnabled = !on;
            buttons.Opacity = on ? 0.4 : 1.0;
        }

        /// <summary>
        /// An async void event handler: the UI thread is free during the await, and the busy flag
        /// is what blocks re-entry.
        /// </summary>
        internal async void OnImportClicked(object d, RoutedEventArgs e)
        {
            if (busy) return;
            // A null path ends the handler before busy is set, so cancelling the picker leaves the
            // panel as it was.
            string file = window.PickLapFile();
            if (file == null) return;
            // The status and data folder are read on the UI thread before the await, and the
            // import lambda uses these captured values.
            ReferenceStatus now = window.referenceStatus();
            string data = window.ReferenceDataDir;
            SetBusy(true);
            try
            {
                // The fallback passed here has Ok set to false and a read-failure message, so a
                // fallback result shows that message and makes no settings change.
                Garage61Result result = await RunOrFallback(() => LapFileImporter.ImportGarage61Lap(file, now, data), new Garage61Result(false, "That file could not be read.", ""));
                detail.Text = result.Message;
                // A successful import records the returned stamp and selects "Garage61" as the
                // reference lap in a single settings update.
                if (result.Ok)
                    window.Update(s => s with { Reference = s.Reference with { Garage61Stamp = result.Stamp, Lap = "Garage61" } });
            }
            finally
            {
                // Runs even if the import or Update throws, so the panel cannot stay disabled
                // after a failure.
                SetBusy(false);
            }
        }

        internal async void OnRemoveClicked(object d, RoutedEventArgs e)
        {
            if (busy) return;
            ReferenceStatus now = window.referenceStatus();
            string data = window.ReferenceDataDir;
            SetBusy(true);
            try
            {
                // Uses the same capture-then-await pattern as import. The fallback is false, which
                // shows "Nothing to remove." and changes no settings.
                bool removed = await RunOrFallback(() => LapFileImporter.DeleteReference(now, data), false);
                detail.Text = removed ? "Removed." : "Nothing to remove.";
                // After a removal, the stamp is replaced with the local time as a 17-digit
                // millisecond string. It is formatted in the invariant culture so the digits do
                // not depend on locale, and it differs from the previous stamp unless two removals
                // fall in the same millisecond.
                if (removed)
                    window.Update(s => s with
                    {
                        Reference = s.Reference with
                        {
                            Garage61Stamp = DateTime.Now.ToString
                                ("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture)
                        }
                    }
                    );
            }
            finally
            {
                SetBusy(false);
            }
        }

        internal void UpdateRemoveButton(ReferenceStatus now)
        {
            // The remove button appears only when HasTime finds a time in the status's Garage61
            // value, and is collapsed otherwise.
            remove.Visibility = MainWindow.HasTime(now.Garage61) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private sealed partial class StyleScopePanel
    {
        public MainWindow Owner;

        public ComboBox scopeList;


        /// <summary>
        /// Snapshot of the style taken before the last reset or tile change. Null means there is
        /// nothing to undo, and RefreshResetButtons hides the undo controls.
        /// </summary>
        public SavedStyle undoTo;


        public TextBlock status;

        public Button undo;

        public Button resetAll;

        public Button resetStyles;


        /// <summary>
        /// True only while SyncTileChecks is setting pill states from code.
        /// </summary>
        public bool checking;

        /// <summary>
        /// Each tile's radio button paired with the style it applies. SyncTileChecks walks this
        /// list to reflect the current settings.
        /// </summary>
        public List<(RadioButton pill, SavedStyle style)> tiles;

        public TextBlock note;

        public Border tilesHost;


        public TextBlock badgesDetail;
        public string[] modes;

        public FrameworkElement classes;

        /// <summary>
        /// With a widget scope selected, reads that widget's look through LookOf. With no scope,
        /// returns the shared Look.
        /// </summary>
        internal Look GetScopedLook(Settings s)
        {
            if (Owner.styleScope is { } kind) return s.LookOf(kind);
            return s.Look;
        }

        /// <summary>
        /// Writes to the same place GetScopedLook reads from: the scoped widget through WithLookOf,
        /// or otherwise the shared Look through a record copy.
        /// </summary>
        internal Settings UpdateScopedLook(Settings s, Func<Look, Look> change)
        {
            if (Owner.styleScope is { } kind) return s.WithLookOf(kind, change);
            return s with { Look = change(s.Look) };
        }

        internal bool IsAllWidgetsScope(Settings d)
        {
            return !Owner.styleScope.HasValue;
        }

        /// <summary>
        /// The returned predicate ignores its Settings argument and checks the scope each time it
        /// is called. It returns true when no scope is selected, and otherwise whatever means
        /// returns for the scoped kind.
        /// </summary>
        internal Func<Settings, bool> CreateScopeFilter(Func<WidgetKind, bool> means)
        {
            return _ => Owner.styleScope is not { } kind || means(kind);
        }

        internal void OnScopeSelectionChanged(object d, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, so that case is skipped. Otherwise the
            // index is used directly on Owner.scopes, which only works because AddScopeItem adds
            // to both lists in the same order.
            if (scopeList.SelectedIndex >= 0)
                Owner.ScopeTo(Owner.scopes[scopeList.SelectedIndex].Item1);
        }

        /// <summary>
        /// A null kind stands for the all-widgets entry. The same title is used as the automation
        /// name, so screen readers announce the visible text.
        /// </summary>
        internal void AddScopeItem(WidgetKind? kind, string title)
        {
            ComboBoxItem item = new ComboBoxItem { Content = title };
            AutomationProperties.SetName(item, title);

            Owner.scopes.Add((kind, item));

            scopeList.Items.Add(item);
        }

        /// <summary>
        /// The null-kind entry is skipped and keeps its title. Each widget entry gets " ·
        /// customised" and help text when it has its own look, and both are removed again once it
        /// no longer does.
        /// </summary>
        internal void RefreshScopeTitles(Settings s)
        {
            foreach ((WidgetKind? kind, ComboBoxItem item) in Owner.scopes)
            {
                if (kind is not { } k) continue;
                bool own = MainWindow.OwnLook(s, k);
                item.Content = own ? WidgetKinds.Title(k) + " · customised" : WidgetKinds.Title(k);
                AutomationProperties.SetHelpText(item, own ? "Has changes of its own." : "");
            }
        }

        internal SavedStyle GetStyleBaseline()
        {
            // In the free edition, the baseline is built each time from the current settings after
            // Edition.Limit. Otherwise it is the stored styleBaseline.
            return Owner.free ? SavedStyle.Of(Edition.Limit(Owner.store.Current)) : Owner.styleBaseline;
        }

        internal void RefreshResetButtons()
        {
            // The status text and undo button share one visibility, so a message never appears
            // without its undo button.
            Visibility shown = undoTo is null ? Visibility.Collapsed : Visibility.Visible;
            status.Visibility = undo.Visibility = shown;

            // Reset-scope shows only when a widget scope is selected and that widget has its own
            // look. Reset-styles shows whenever the current style differs from the baseline.
            resetAll.Visibility = Owner.styleScope is { } k && MainWindow.OwnLook(Owner.StyleSettings, k) ? Visibility.Visible : Visibility.Collapsed; resetStyles.Visibility = SavedStyle.Of(Owner.StyleSettings) != GetStyleBaseline() ? Visibility.Visible : Visibility.Collapsed;
            // The scope button's text is updated only when a scope is selected. With no scope it
            // keeps its last text, but it is collapsed in that case anyway.
            if (Owner.styleScope is { } kind) resetAll.Content = "Reset all changes for " + WidgetKinds.Title(kind);
        }

        internal void ShowUndoMessage(string text, SavedStyle before)
        {
            // The snapshot is stored before RefreshResetButtons runs, so the undo button appears
            // in the same call as the message.
            undoTo = before;
            status.Text = text;
            RefreshResetButtons();
        }

        internal void ClearUndo()
        {
            undoTo = null;
            RefreshResetButtons();
        }

        internal void OnUndoClicked(object d, RoutedEventArgs e)
        {
            // The snapshot is copied to a local so the Update lambda uses this value even if
            // undoTo changes later. hideUndo is called whether or not there was anything to
            // restore.
            SavedStyle before = undoTo;
            if (before is not null)
                Owner.Update(s => s.WithStyle(before));
            Owner.hideUndo();
        }

        internal void OnResetScopeClicked(object d, RoutedEventArgs e)
        {
            // Does nothing when all widgets are selected, since there is no single widget to
            // reset.
            if (Owner.styleScope is not { } k) return;

            // Captured before Update so that undo restores the style from before the reset.
            SavedStyle g = SavedStyle.Of(Owner.StyleSettings);

            Owner.Update(s => s.WithoutLookChange(k));
            ShowUndoMessage("Reset all changes for " + WidgetKinds.Title(k) + ".", g);
        }

        internal void OnResetAllClicked(object d, RoutedEventArgs e)
        {
            SavedStyle g = SavedStyle.Of(Owner.StyleSettings);
            // The baseline is read before Update. In the free edition it comes from the current
            // settings, so reading it after the change could give a different result.
            SavedStyle baseline = GetStyleBaseline();
            Owner.Update(s => s.WithStyle(baseline));
            ShowUndoMessage("Styles reset.", g);
        }

        internal void OnSettingsChanged(Settings d)
        {
            RefreshResetButtons();
        }

        internal void SyncTileChecks(Settings s)
        {
            // A finally block clears the flag even if Shows throws partway through the list, so it
            // cannot stay set.
            checking = true;
            try
            {
                foreach ((RadioButton pill, SavedStyle style) in tiles)
                    pill.IsChecked = s.Shows(style, Owner.styleScope);
            }
            finally
            {
                checking = false;
            }
        }

        internal void ApplyTileStyle(string name, SavedStyle style)
        {
            // In the free edition, any tile other than Glass or Dark starts a pro preview before
            // the style is applied.
            if (Owner.free && style.Look != Look.Glass && style.Look != Look.Dark) Owner.BeginProPreview();

            SavedStyle before = SavedStyle.Of(Owner.StyleSettings);
            WidgetKind? scope = Owner.styleScope;
            Owner.Update(s => s.WithStyle(style, scope));
            // The message wording follows proPreview and the scope. For example, applying "Dark"
            // with no scope and no preview reads "Applied Dark to all widgets."
            ShowUndoMessage((Owner.proPreview != null ? "Previewing " : "Applied ") + name + " to " + (scope is { } kind ? WidgetKinds.Title(kind) : "all widgets") + ".", before);
        }

        /// <summary>
        /// Only InvalidDataException is caught, and its message is shown in the note. Any other
        /// exception leaves this method before BuildTiles runs.
        /// </summary>
        internal void RunAndReport(Action work, string done = null)
        {
            try
            {
                work();
                // On success, the optional done text goes to the note. It is null when the caller
                // gives none.
                MainWindow.Show(note, done);
            }
            catch (InvalidDataException f)
            {
                MainWindow.Show(note, f.Message);
            }

            // Rebuilds the tiles after both a success and a caught data error, so they match
            // whatever work left in place.
            BuildTiles();
        }
    }
}
