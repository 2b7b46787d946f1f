/*
 * Drives the style section of the settings window: it builds selectable tiles for the built-in
 * looks and the user's saved styles, and it reads and writes each look setting for either the
 * whole overlay or the one widget in the owner's styleScope. Almost every Settings method here is
 * pure. It takes a Settings and returns a changed copy made with `with`, and the owner's Update or
 * store applies the result. Tile and field handlers check the checking and syncing flags, so
 * checks and text set by a refresh don't apply a style again. The small holder classes keep one
 * handler's state (a name, a style, a scope, a field) and cache the delegates they hand to Update.
 * ColourEditor keeps one colour's text box, swatch buttons, custom square and popup picker in step
 * with the stored value.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RaceOverlay.Rendering;
using Velopack;
using Ime = System.Windows.Input.InputMethod;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using VRect = Vortice.Mathematics.Rect;
using Win = System.Windows.Application;
using WpfImage = System.Windows.Controls.Image;
using Window = System.Windows.Window;
using WpfRadioButton = System.Windows.Controls.RadioButton;
using WpfKey = System.Windows.Input.Key;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace RaceOverlay.App;

public partial class MainWindow
{
    private sealed partial class StyleScopePanel
    {
        /// <summary>
        /// Rebuilds the whole tile grid from scratch each call: three equal columns, built-in
        /// presets first, then the user's saved styles unless the app runs in free mode. The grid's
        /// current child count is passed to CreateTile as the tile's index, which CellMargin uses.
        /// The finished grid replaces the host's child, and then the tile matching the current
        /// style settings is checked.
        /// </summary>
        internal void BuildTiles()
        {
            // GridHolder must be a value type, since a field of `default` is assigned on the next
            // line. It is passed by ref to AddToGrid so that what AddToGrid changes in it carries
            // over from one tile to the next.
            GridHolder holder = default;
            holder.grid = new Grid();
            for (int i = 0; i < 3; i++)
            {
                holder.grid.ColumnDefinitions.Add(new ColumnDefinition());
            }
            // Without this clear, tiles from earlier builds would stay in the list beside the new
            // ones and SyncTileChecks would also see those stale buttons.
            this.tiles.Clear();
            foreach ((string name, Look look) in Look.Presets)
            {
                MainWindow.AddToGrid(this.CreateTile(name, SavedStyle.Preset(look), name + " style", holder.grid.Children.Count, false), ref holder);
            }
            // Saved styles are left out entirely in free mode, so such users see only the presets.
            if (!this.Owner.free)
            {
                foreach ((string name, SavedStyle style) in this.Owner.profiles.Styles())
                {
                    MainWindow.AddToGrid(this.CreateTile(name, style, "Your style " + name, holder.grid.Children.Count, true), ref holder);
                }
            }
            this.tilesHost.Child = holder.grid;
            // New radio buttons start unchecked, so this marks the one whose style matches the
            // current StyleSettings.
            this.SyncTileChecks(this.Owner.StyleSettings);
        }
        /// <summary>
        /// Wraps one radio tile in a cell for the grid. In free mode every look except Glass and
        /// Dark gets a Pro badge laid over its corner, but the tile itself can still be checked.
        /// Checking a tile applies its style unless a refresh is running. Tiles for saved styles
        /// also get Export and Delete links under them.
        /// </summary>
        internal FrameworkElement CreateTile(string name, SavedStyle style, string automation, int index, bool saved)
        {
            WpfRadioButton tile = this.Owner.PresetTile(name, style.Look);
            tile.GroupName = "styles";
            FrameworkElement shown = tile;
            // In free mode only the Glass and Dark looks are offered without the badge and its
            // preview-only help text.
            if (this.Owner.free && style.Look != Look.Glass && style.Look != Look.Dark)
            {
                AutomationProperties.SetHelpText(tile, "Preview only. Pro, coming soon");
                Border badge = this.Owner.ProBadge(name);
                badge.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                badge.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                badge.Margin = new Thickness(8);
                // Tile and badge share the single cell of this Grid. The badge is added second, so
                // it is drawn over the tile's top right corner.
                var layered = new Grid();
                layered.Children.Add(tile);
                layered.Children.Add(badge);
                shown = layered;
            }
            // The automation name goes on the radio button itself, not on the wrapper, because the
            // radio button is the control that takes focus.
            AutomationProperties.SetName(tile, automation);
            tile.Checked += (_, _) =>
            {
                // Checks set by SyncTileChecks or during a sync would otherwise re-apply the style
                // they only mirror.
                if (!this.checking && !this.Owner.syncing)
                {
                    this.ApplyTileStyle(name, style);
                }
            };
            // The tile is recorded with its style so that later syncs can tell which tile matches
            // the current settings.
            this.tiles.Add((tile, style));
            var cell = new StackPanel
            {
                Margin = MainWindow.CellMargin(index),
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };
            cell.Children.Add(shown);
            // Presets can't be exported or deleted here, so their cell holds only the tile.
            if (!saved)
            {
                return cell;
            }
            Button export = this.Owner.Link("Export...", "Export " + name);
            Button delete = this.Owner.Link("Delete", "Delete " + name);
            export.Click += (_, _) =>
            {
                // A null file means the user chose nothing, and in that case no export runs.
                string? file = this.Owner.PickExportFile(name, ".trofeo-style");
                if (file != null)
                {
                    this.RunAndReport(() => this.Owner.profiles.ExportStyle(name, file), "Exported to " + Path.GetFileName(file) + ".");
                }
            };
            delete.Click += (_, _) =>
            {
                // Deletion only happens after the user confirms. No success message is passed,
                // unlike export.
                if (this.Owner.Confirm("Delete the style \"" + name + "\"? This can't be undone."))
                {
                    this.RunAndReport(() => this.Owner.profiles.DeleteStyle(name), null);
                }
            };
            cell.Children.Add(MainWindow.Links(new[] { export, delete }));
            return cell;
        }
        /// <summary>
        /// The order matters: save first, then take the new baseline from the saved state, then
        /// rebuild the tiles so the new style shows up as its own tile.
        /// </summary>
        internal void SaveStyleAndRefresh(string text)
        {
            this.Owner.profiles.SaveStyle(text);
            this.Owner.TakeStyleBaseline();
            this.BuildTiles();
        }
        internal string ImportStyleFile(string file)
        {
            return this.Owner.profiles.ImportStyle(file);
        }
        /// <summary>
        /// With a scope this is that widget's own opacity. With no scope it is always 1, whatever
        /// the settings hold.
        /// </summary>
        internal double ReadScopedOpacity(Settings s)
        {
            return this.Owner.styleScope is { } widget ? s.Widgets.Get(widget).Opacity : 1;
        }
        /// <summary>
        /// With no scope the settings come back unchanged, so opacity can only be set per widget.
        /// Otherwise only the scoped widget's entry is replaced, with the new opacity.
        /// </summary>
        internal Settings WithScopedOpacity(Settings s, double v)
        {
            if (this.Owner.styleScope is not { } widget)
            {
                return s;
            }
            return s with { Widgets = s.Widgets.With(widget, s.Widgets.Get(widget) with { Opacity = v }) };
        }
        internal double ReadBadges(Settings s)
        {
            return this.GetScopedLook(s).Badges;
        }
        internal Settings WithBadges(Settings s, double v)
        {
            return this.UpdateScopedLook(s, l => l with { Badges = v });
        }
        internal void ShowBadgesDetail(Settings s)
        {
            // Scoped: the widget's badge list, or an empty string when BadgesOf gives null.
            // Unscoped: the text for all badges.
            this.badgesDetail.Text = this.Owner.styleScope is { } widget ? MainWindow.BadgesOf(widget) ?? "" : AllBadges;
        }
        /// <summary>
        /// The settings argument is not used; only whether a scope is set decides.
        /// </summary>
        internal bool HasStyleScope(Settings s)
        {
            return this.Owner.styleScope.HasValue;
        }
        internal string ReadStyleName(Settings s)
        {
            return this.GetScopedLook(s).Style;
        }
        internal Settings WithStyleName(Settings s, string v)
        {
            return this.UpdateScopedLook(s, l => l with { Style = v });
        }
        internal string ReadBoxColor(Settings s)
        {
            return this.GetScopedLook(s).BoxColor;
        }
        internal Settings WithBoxColor(Settings s, string c)
        {
            return this.UpdateScopedLook(s, l => l with { BoxColor = c });
        }
        /// <summary>
        /// The base value is worked out from the look's style name, not from its box colour.
        /// </summary>
        internal int ReadBoxBase(Settings s)
        {
            return MainWindow.BoxBase(this.GetScopedLook(s).Style);
        }
        internal double ReadBackground(Settings s)
        {
            return this.GetScopedLook(s).Background;
        }
        internal Settings WithBackground(Settings s, double v)
        {
            return this.UpdateScopedLook(s, l => l with { Background = v });
        }
        internal string ReadBorderColor(Settings s)
        {
            return this.GetScopedLook(s).BorderColor;
        }
        internal Settings WithBorderColor(Settings s, string c)
        {
            return this.UpdateScopedLook(s, l => l with { BorderColor = c });
        }
        internal int ReadBorderBase(Settings s)
        {
            return MainWindow.BorderBase(this.GetScopedLook(s).Style);
        }
        internal double ReadBorderWidth(Settings s)
        {
            return this.GetScopedLook(s).BorderWidth;
        }
        internal Settings WithBorderWidth(Settings s, double v)
        {
            // The cast truncates, so a slider value of 2.7 is stored as 2.
            return this.UpdateScopedLook(s, l => l with { BorderWidth = (int)v });
        }
        internal bool ReadBoxShadow(Settings s)
        {
            return this.GetScopedLook(s).BoxShadow;
        }
        /// <summary>
        /// True only when the scope filter for text shadows lets the settings through and the look
        /// has text shadow on. If the filter fails, the look is never read.
        /// </summary>
        internal bool ReadTextShadowIfShown(Settings s)
        {
            return this.CreateScopeFilter(MainWindow.ShadowsText)(s) && this.GetScopedLook(s).TextShadow;
        }
        /// <summary>
        /// Gives the same value as ReadBoxShadow.
        /// </summary>
        internal bool ReadBoxShadowEnabled(Settings s)
        {
            return this.GetScopedLook(s).BoxShadow;
        }
        internal Settings WithBoxShadow(Settings s, bool on)
        {
            return this.UpdateScopedLook(s, l => l with { BoxShadow = on });
        }
        internal string ReadBoxShadowColor(Settings s)
        {
            return this.GetScopedLook(s).BoxShadowColor;
        }
        internal Settings WithBoxShadowColor(Settings s, string c)
        {
            return this.UpdateScopedLook(s, l => l with { BoxShadowColor = c });
        }
        internal double ReadBoxShadowStrength(Settings s)
        {
            return this.GetScopedLook(s).BoxShadowStrength;
        }
        internal Settings WithBoxShadowStrength(Settings s, double v)
        {
            return this.UpdateScopedLook(s, l => l with { BoxShadowStrength = v });
        }
        internal double ReadBoxShadowSoftness(Settings s)
        {
            return this.GetScopedLook(s).BoxShadowSoftness;
        }
        internal Settings WithBoxShadowSoftness(Settings s, double v)
        {
            // Truncated like the border width: 3.9 becomes 3.
            return this.UpdateScopedLook(s, l => l with { BoxShadowSoftness = (int)v });
        }
        internal double ReadBoxShadowDistance(Settings s)
        {
            return this.GetScopedLook(s).BoxShadowDistance;
        }
        internal Settings WithBoxShadowDistance(Settings s, double v)
        {
            return this.UpdateScopedLook(s, l => l with { BoxShadowDistance = (int)v });
        }
        internal string ReadTextColor(Settings s)
        {
            return this.GetScopedLook(s).TextColor;
        }
        internal Settings WithTextColor(Settings s, string c)
        {
            return this.UpdateScopedLook(s, l => l with { TextColor = c });
        }
        internal bool ReadTextShadow(Settings s)
        {
            return this.GetScopedLook(s).TextShadow;
        }
        internal Settings WithTextShadow(Settings s, bool on)
        {
            return this.UpdateScopedLook(s, l => l with { TextShadow = on });
        }
        internal string ReadShadowColor(Settings s)
        {
            return this.GetScopedLook(s).ShadowColor;
        }
        internal Settings WithShadowColor(Settings s, string c)
        {
            return this.UpdateScopedLook(s, l => l with { ShadowColor = c });
        }
        internal double ReadShadowStrength(Settings s)
        {
            return this.GetScopedLook(s).ShadowStrength;
        }
        internal Settings WithShadowStrength(Settings s, double v)
        {
            return this.UpdateScopedLook(s, l => l with { ShadowStrength = v });
        }
        internal string ReadHighlight(Settings s)
        {
            return this.GetScopedLook(s).Highlight;
        }
        internal Settings WithHighlight(Settings s, string c)
        {
            return this.UpdateScopedLook(s, l => l with { Highlight = c });
        }
        internal bool ReadHighlightFade(Settings s)
        {
            return this.GetScopedLook(s).HighlightFade;
        }
        internal Settings WithHighlightFade(Settings s, bool on)
        {
            return this.UpdateScopedLook(s, l => l with { HighlightFade = on });
        }
        internal bool ScopeFadesRow(Settings s)
        {
            // False when no scope is set. Otherwise it depends on whether that widget kind fades
            // your row.
            return this.Owner.styleScope is { } widget && MainWindow.FadesYourRow(widget);
        }
        internal bool ReadClassBand(Settings s)
        {
            return this.GetScopedLook(s).ClassBand;
        }
        internal Settings WithClassBand(Settings s, bool v)
        {
            return this.UpdateScopedLook(s, l => l with { ClassBand = v });
        }
        internal bool IsStandingsScope(Settings s)
        {
            // A null scope matches neither pattern, so the global scope is never a standings
            // scope.
            return this.Owner.styleScope is WidgetKind.Standings or WidgetKind.SpectatorStandings;
        }
        internal string ReadNumberColor(Settings s)
        {
            return this.GetScopedLook(s).NumberColor;
        }
        internal Settings WithNumberColor(Settings s, string c)
        {
            return this.UpdateScopedLook(s, l => l with { NumberColor = c });
        }
        internal bool IsFuelScope(Settings s)
        {
            // A null scope is turned into default(WidgetKind) before the comparison, so whether
            // the global scope counts here depends on which value that default is.
            return this.Owner.styleScope.GetValueOrDefault() == WidgetKind.Fuel;
        }
        internal bool IsCustomGainLossMode(Settings s)
        {
            // The custom gain and loss mode only counts in the global scope. Under any widget
            // scope this is false.
            return !this.Owner.styleScope.HasValue && s.GainLoss.Mode == "Custom";
        }
        internal int ReadGainLossModeIndex(Settings s)
        {
            // Array.IndexOf gives -1 when the stored mode is not one of the known modes.
            return Array.IndexOf(this.modes, s.GainLoss.Mode);
        }
        internal Settings WithGainLossModeIndex(Settings s, int i)
        {
            // The index must lie inside modes, or the array access throws
            // IndexOutOfRangeException.
            return s with { GainLoss = s.GainLoss.WithMode(this.modes[i]) };
        }
        internal void UpdateClassesVisibility(Settings s)
        {
            // Class settings are shown only in the global scope and are collapsed for any single
            // widget.
            this.classes.Visibility = !this.Owner.styleScope.HasValue ? Visibility.Visible : Visibility.Collapsed;
        }
        internal void OnProPreviewStarted(object d, RoutedEventArgs e)
        {
            this.Owner.BeginProPreview();
        }
        internal void OnProPreviewEnded(object d, RoutedEventArgs e)
        {
            this.Owner.EndProPreview();
        }
    }
    /// <summary>
    /// Puts the style stored in before back into the settings, passing null as the scope to
    /// WithStyle.
    /// </summary>
    private sealed class StyleRevert
    {
        public SavedStyle before;
        internal Settings RevertStyle(Settings s)
        {
            return s.WithStyle(this.before, null);
        }
    }
    /// <summary>
    /// Shows the pro preview controls as on or off, according to whether the owner has a pro
    /// preview running. While one runs, the start button is hidden and the banner shown, and each
    /// preview control is enabled at full opacity. Otherwise the controls are disabled and dimmed
    /// to 0.45. In both cases the owner then refreshes its inline preview.
    /// </summary>
    private sealed class ProPreviewState
    {
        public Button start;
        public Border banner;
        public List<UIElement> previewControls;
        public StyleScopePanel Builder;
        internal void ApplyProPreviewState()
        {
            var active = this.Builder.Owner.proPreview != null;
            this.start.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
            this.banner.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            foreach (UIElement c in this.previewControls)
            {
                c.IsEnabled = active;
                c.Opacity = active ? 1 : 0.45;
            }
            this.Builder.Owner.ShowInlineProPreview();
        }
    }
    /// <summary>
    /// Passes null as the field to WithoutLookChange for its widget. LookChangeReset passes one
    /// field name there instead.
    /// </summary>
    private sealed class ResetLookScope
    {
        public WidgetKind Scope;
        internal Settings ResetScopedLook(Settings s)
        {
            return s.WithoutLookChange(this.Scope, null);
        }
    }
    /// <summary>
    /// Writes the stored baseline style back, with null as the scope, like StyleRevert.
    /// </summary>
    private sealed class BaselineRestore
    {
        public SavedStyle baseline;
        internal Settings RestoreBaseline(Settings s)
        {
            return s.WithStyle(this.baseline, null);
        }
    }
    /// <summary>
    /// Applies a style to the settings. A null scope is passed on to WithStyle as it is.
    /// </summary>
    private sealed class StyleScopeApply
    {
        public SavedStyle style;
        public WidgetKind? scope;
        internal Settings ApplyStyleScope(Settings s)
        {
            return s.WithStyle(this.style, this.scope);
        }
    }
    /// <summary>
    /// Does the same job as the lambdas wired up in CreateTile, kept on an object: selection
    /// applies the tile's style unless a check or sync is running, and export and delete go through
    /// RunAndReport.
    /// </summary>
    private sealed class StyleTileActions
    {
        public string name;
        public SavedStyle style;
        public StyleScopePanel Builder;
        public Action DeleteAction;
        internal void OnSelected(object d, RoutedEventArgs e)
        {
            if (!this.Builder.checking && !this.Builder.Owner.syncing)
            {
                this.Builder.ApplyTileStyle(this.name, this.style);
            }
        }
        internal void OnExportClicked(object d, RoutedEventArgs e)
        {
            string? file = this.Builder.Owner.PickExportFile(this.name, ".trofeo-style");
            if (file != null)
            {
                Builder.RunAndReport(delegate { this.Builder.Owner.profiles.ExportStyle(this.name, file); }, "Exported to " + Path.GetFileName(file) + ".");
            }
        }
        internal void OnDeleteClicked(object d, RoutedEventArgs e)
        {
            if (this.Builder.Owner.Confirm("Delete the style \"" + this.name + "\"? This can't be undone."))
            {
                // The delete delegate is made on first use and cached in DeleteAction, so later
                // clicks reuse it.
                Builder.RunAndReport(this.DeleteAction ?? (this.DeleteAction = this.DeleteStyle), null);
            }
        }
        internal void DeleteStyle()
        {
            this.Builder.Owner.profiles.DeleteStyle(this.name);
        }
    }
    /// <summary>
    /// Drives the small "changed here" marker for one look field of the scoped widget and its reset
    /// button.
    /// </summary>
    private sealed class LookChangeMarker
    {
        public MainWindow Window;
        public string field;
        public StackPanel marker;
        public TextBlock line;
        internal void OnResetClicked(object d, RoutedEventArgs e)
        {
            // Only acts under a widget scope. In the global scope a click does nothing.
            if (this.Window.styleScope is { } onlyHere)
            {
                this.Window.Update(s => s.WithoutLookChange(onlyHere, this.field));
            }
        }
        internal void RefreshMarker(Settings s)
        {
            // Null LookChanges counts as unchanged, because `?.` gives null and null == true is
            // false. With no scope the marker is always hidden.
            bool had = this.Window.styleScope is { } widget && s.Widgets.Get(widget).LookChanges?.Has(this.field) == true;
            this.marker.Visibility = had ? Visibility.Visible : Visibility.Collapsed;
            // Without a scope the line keeps its old text, which does no harm because the marker
            // is collapsed then.
            if (this.Window.styleScope is { } widget2)
            {
                this.line.Text = "Changed for " + WidgetKinds.Title(widget2) + ".";
            }
        }
    }
    /// <summary>
    /// Removes one field's change from the scoped widget, with the field name taken from the
    /// marker.
    /// </summary>
    private sealed class LookChangeReset
    {
        public WidgetKind Scope;
        public LookChangeMarker Marker;
        internal Settings WithoutChange(Settings s)
        {
            return s.WithoutLookChange(this.Scope, this.Marker.field);
        }
    }
    /// <summary>
    /// Edits corner rounding through the read and write delegates it is given. The stored Corners
    /// value may be null, meaning no value is set.
    /// </summary>
    private sealed class CornersEditor
    {
        public Func<Settings, Look> read;
        public MainWindow Window;
        public Func<Settings, Func<Look, Look>, Settings> write;
        public TextBlock detail;
        public Button toDefault;
        public TextBlock value;
        internal double ReadCorners(Settings s)
        {
            // Null corners fall back to the scoped widget's own corner value, or to 4 with no
            // scope. For example, an unset global look reads as 4.
            int corners = read(s).Corners ?? (Window.styleScope is { } widget ? Look.OwnCorners(widget) : 4);
            return corners;
        }
        internal Settings WithCorners(Settings s, double v)
        {
            // The slider value is truncated to a whole number, so 5.6 is stored as 5.
            return this.write(s, l => l with { Corners = (int)v });
        }
        internal void OnCornersReset(object d, RoutedEventArgs e)
        {
            // This resets the global Look.Corners to null directly, not through write, so it
            // always clears the shared setting whatever the scope.
            this.Window.Update(s => s with { Look = s.Look with { Corners = null } });
        }
        internal void RefreshCornersDetail(Settings s)
        {
            // inherited means no widget scope is selected, and set means the global look has its
            // own corner value. The note shows only in the global scope. Its wording and the reset
            // button depend on set, and an unset value is labelled Default.
            bool inherited = this.Window.styleScope is null, set = s.Look.Corners is not null;
            this.detail.Visibility = inherited ? Visibility.Visible : Visibility.Collapsed;
            this.detail.Text = inherited && set ? "The same for every widget." : CornersDefault;
            this.toDefault.Visibility = inherited && set ? Visibility.Visible : Visibility.Collapsed;
            if (inherited && !set)
            {
                this.value.Text = "Default";
            }
        }
    }
    // One colour the user may type rather than only pick from the grid. Re-reads its text when something else
    // changes the colour, but never while it is being typed into itself, so a half-typed value isn't fought.
    private sealed class ColourEditor
    {
        public MainWindow Window;
        public Func<Settings, string, Settings> write;
        public Popup popup;
        public ColourPicker picker;
        public PickerButton square;
        public bool styleControl;
        public TextBlock hint;
        public Func<Settings, int>? styleDefault;
        public TextBox field;
        public Func<Settings, string> read;
        public WpfRadioButton? own;
        public string defaultName;
        public WpfRadioButton[] picks;
        public (string Name, int Rgb)[] swatches;
        public Func<Settings, Settings>? SetChange;
        public Func<Settings, Settings>? ClearChange;
        /// <summary>
        /// Writing the empty string clears the colour. The delegate is built once and cached in
        /// SetChange.
        /// </summary>
        internal void OnClearClicked(object d, RoutedEventArgs e)
        {
            this.Window.Update(this.SetChange ?? (this.SetChange = this.ClearColour));
        }
        internal Settings ClearColour(Settings s)
        {
            return this.write(s, "");
        }
        /// <summary>
        /// The popup is shown first and then focus goes to the picker's field, so the user can type
        /// at once.
        /// </summary>
        internal void OnPopupShown(object d, RoutedEventArgs e)
        {
            this.Window.ShowPopup(this.popup, true);
            this.picker.FocusField();
        }
        internal void OnPopupHidden(object d, RoutedEventArgs e)
        {
            this.Window.ShowPopup(this.popup, false);
        }
        /// <summary>
        /// While the picker is open, clicks on the square are not hit-tested. Closing the picker
        /// restores that and unchecks the square.
        /// </summary>
        internal void OnPickerOpened(object d, EventArgs e)
        {
            this.square.IsHitTestVisible = false;
        }
        internal void OnPickerClosed(object d, EventArgs e)
        {
            this.square.IsHitTestVisible = true;
            this.square.IsChecked = false;
        }
        /// <summary>
        /// In free mode, colours that are part of a style are ignored unless a pro preview is
        /// running.
        /// </summary>
        internal void SetColour(int rgb)
        {
            if (this.styleControl && this.Window.free && this.Window.proPreview is null)
            {
                return;
            }
            this.Window.Update(s => this.write(s, WidgetSettings.ColorText(rgb)));
        }
        internal void ResetSquare()
        {
            this.square.IsChecked = false;
            this.square.Focus();
        }
        /// <summary>
        /// The hint showing the default colour appears only when the colour has a style default and
        /// the text box is empty.
        /// </summary>
        internal void RefreshHint()
        {
            this.hint.Visibility = this.styleDefault is not null && this.field.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Only whitespace, with a style default present, clears the colour back to that default.
        /// Text that can't be parsed marks the border with the Danger resource and writes nothing.
        /// A valid colour clears the mark and is written as canonical colour text.
        /// </summary>
        internal void OnTextChanged(object d, TextChangedEventArgs e)
        {
            // The setter is made first so that TryParseColor can write straight into its rgb
            // field, and the delegate passed to Update then reads that value.
            var setter = new PickerColourSetter { Picker = this };
            RefreshHint();
            if (this.styleDefault is not null && this.field.Text.Trim().Length == 0)
            {
                this.field.ClearValue(Control.BorderBrushProperty);
                this.Window.Update(this.ClearChange ?? (this.ClearChange = this.ClearStyleColour));
                return;
            }
            if (!WidgetSettings.TryParseColor(this.field.Text, out setter.rgb))
            {
                this.field.SetResourceReference(Control.BorderBrushProperty, "Danger");
                return;
            }
            this.field.ClearValue(Control.BorderBrushProperty);
            this.Window.Update(setter.WriteRgbFromPicker);
        }
        internal Settings ClearStyleColour(Settings s)
        {
            return this.write(s, "");
        }
        /// <summary>
        /// When focus leaves, the box is reloaded from the stored value, so invalid half-typed text
        /// is replaced. Style colours come from StyleSettings and all others from the store's
        /// current settings. syncing is raised meanwhile and put back to its earlier value in
        /// finally, even if read throws.
        /// </summary>
        internal void OnFieldLostFocus(object d, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            bool was = this.Window.syncing;
            this.Window.syncing = true;
            try
            {
                this.field.Text = this.read(this.styleControl ? this.Window.StyleSettings : this.Window.store.Current);
            }
            finally
            {
                this.Window.syncing = was;
            }
        }
        internal void SyncAndShowPicker(Settings s)
        {
            string text = this.read(s);
            // The colour shown in the picker: the style default when the text is empty and a
            // default exists, otherwise the parsed colour, and 0 when the text can't be parsed.
            int shown = text.Length == 0 && this.styleDefault is not null ? this.styleDefault(s) : WidgetSettings.TryParseColor(text, out int rgb) ? rgb : 0;
            if (!this.field.IsKeyboardFocused)
            {
                this.field.Text = text;
            }
            // own is only set together with a style default, which the null-forgiving calls rely
            // on. OR-ing 0xFF000000 makes the colour opaque, so 0x336699 becomes 0xFF336699.
            if (this.own is not null)
            {
                this.own.Background = MainWindow.Fixed((uint)(0xFF000000 | this.styleDefault!(s)));
                this.own.IsChecked = text.Length == 0;
                this.hint.Text = WidgetSettings.ColorText(this.styleDefault(s));
                AutomationProperties.SetHelpText(this.field, this.defaultName + ": " + this.hint.Text);
            }
            RefreshHint();
            // When own exists it takes picks[0], so swatch i - 1 goes with pick i. Without it the
            // two line up directly.
            int first = this.own is null ? 0 : 1;
            for (int i = first; i < this.picks.Length; i++)
            {
                // Matching compares canonical colour text, so a stored value in any other format
                // checks no swatch.
                this.picks[i].IsChecked = WidgetSettings.ColorText(this.swatches[i - first].Rgb) == text;
            }
            // The square counts as custom when no swatch or default button is checked.
            this.square.Custom = this.picks.All(p => p.IsChecked != true);
            AutomationProperties.SetItemStatus(this.square, this.square.Custom ? "Custom colour" : "");
            // For a custom colour only the first button stays a tab stop, so Tab enters the group
            // once. Otherwise the tab stops are left as they were.
            if (this.square.Custom)
            {
                foreach (WpfRadioButton b in this.picks)
                {
                    b.IsTabStop = b == this.picks[0];
                }
            }
            this.picker.Show(shown);
        }
    }
    /// <summary>
    /// Writes one fixed colour text. The delegate is built on the first click and cached.
    /// </summary>
    private sealed class ColourSwatch
    {
        public string colour;
        public ColourEditor Picker;
        public Func<Settings, Settings> SwatchChange;
        internal void OnSwatchClicked(object d, RoutedEventArgs e)
        {
            this.Picker.Window.Update(this.SwatchChange ?? (this.SwatchChange = this.WriteColour));
        }
        internal Settings WriteColour(Settings s)
        {
            return this.Picker.write(s, this.colour);
        }
    }
    /// <summary>
    /// Writes a stored RGB value as canonical colour text through the editor's write delegate.
    /// </summary>
    private sealed class RgbSetter
    {
        public int rgb;
        public ColourEditor Picker;
        internal Settings WriteRgb(Settings s)
        {
            return this.Picker.write(s, WidgetSettings.ColorText(this.rgb));
        }
    }
    /// <summary>
    /// Does the same as RgbSetter. OnTextChanged fills rgb through TryParseColor's out argument.
    /// </summary>
    private sealed class PickerColourSetter
    {
        public int rgb;
        public ColourEditor Picker;
        internal Settings WriteRgbFromPicker(Settings s)
        {
            return this.Picker.write(s, WidgetSettings.ColorText(this.rgb));
        }
    }
    /// <summary>
    /// Handles the support prompt's buttons and Escape key. Each one stores its change to the
    /// prompt state through the store and then hides and empties the support layer.
    /// </summary>
    private sealed class SupportDialogState
    {
        public MainWindow Window;
        public string url;
        public System.Func<SupportPrompt, SupportPrompt> OpenThenNever;
        public System.Func<SupportPrompt, SupportPrompt> LaterAction;
        public System.Func<SupportPrompt, SupportPrompt> NeverAction;
        public System.Func<SupportPrompt, SupportPrompt> ConfirmAction;
        /// <summary>
        /// The change is saved first and the layer torn down after, so the dialog closes whatever
        /// the change was.
        /// </summary>
        internal void ApplyPromptChange(Func<SupportPrompt, SupportPrompt> change)
        {
            this.Window.store.Update(s => s with { Support = change(s.Support) });
            this.Window.SupportLayer.Visibility = Visibility.Collapsed;
            this.Window.SupportLayer.Child = null;
        }
        internal void OnOpenUrl(object d, RoutedEventArgs e)
        {
            // The link is opened before the prompt is marked as never to be asked again.
            this.Window.stream.OpenUrl(this.url);
            ApplyPromptChange(this.OpenThenNever ?? (this.OpenThenNever = this.DismissForever));
        }
        internal SupportPrompt DismissForever(SupportPrompt p)
        {
            // Sets Never and stamps LastAsked with the current time. DismissPermanently does
            // exactly the same.
            return p with { Never = true, LastAsked = this.Window.Now() };
        }
        internal void OnLater(object d, RoutedEventArgs e)
        {
            this.ApplyPromptChange(this.LaterAction ?? (this.LaterAction = this.MarkAsked));
        }
        /// <summary>
        /// Only updates LastAsked, so Never stays as it was.
        /// </summary>
        internal SupportPrompt MarkAsked(SupportPrompt p)
        {
            return p with { LastAsked = this.Window.Now() };
        }
        internal void OnNever(object d, RoutedEventArgs e)
        {
            this.ApplyPromptChange(this.NeverAction ?? (this.NeverAction = this.DismissPermanently));
        }
        internal SupportPrompt DismissPermanently(SupportPrompt p)
        {
            return p with { Never = true, LastAsked = this.Window.Now() };
        }
        internal void OnKeyDown(object d, System.Windows.Input.KeyEventArgs e)
        {
            // Other keys are left for the rest of the window.
            if (e.Key != System.Windows.Input.Key.Escape)
            {
                return;
            }
            this.ApplyPromptChange(this.ConfirmAction ?? (this.ConfirmAction = this.MarkAskedOnKey));
            // Marking Escape as handled stops it from travelling further once the prompt has been
            // dismissed.
            e.Handled = true;
        }
        internal SupportPrompt MarkAskedOnKey(SupportPrompt p)
        {
            return p with { LastAsked = this.Window.Now() };
        }
    }
    private sealed partial class LicenceFormState
    {
        public LicenceManager check;
        public TextBlock title;
        public TextBlock detail;
        public string working;
        public Button again;
        public FrameworkElement keyGroup;
        public TextBox field;
        public TextBlock keyDetail;
        public string keyNote;
        public FrameworkElement removeGroup;
        public TextBlock removeDetail;
        public string removeNote;
        public Button activate;
        public Button remove;
        public MainWindow Window;
        public System.Func<Task<string>> CheckAsync;
        public System.Func<Task<string>> CheckLicenceCall;
    }
}
