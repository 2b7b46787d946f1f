/*
 * Builds the Styles page of the main window: a header with a widget picker and reset and undo
 * controls, then groups of rows for preset tiles, box, shadow, text, colours and gains and losses.
 * A StyleScopePanel holds the picked scope and supplies the read and write delegates each row
 * uses, so an edit lands on all widgets or only on the picked one. Callbacks registered through
 * Bind refresh titles, markers and row visibility, and ScopedGroup shows each row only while its
 * predicate holds for the current settings. Mark and CornersRow add reset links to rows by
 * reaching into the fixed child layout the row builders produce. In free mode the same page gets
 * Pro headings, greyed rows and a preview toggle.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using RadioButton = System.Windows.Controls.RadioButton;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace RaceOverlay.App;

public partial class MainWindow
{
    private FrameworkElement StylesView()
    {
        // Predicate for rows shown in every scope and every setting; it ignores the settings it is
        // given.
        bool Every(Settings _) => true;

        // ---- A widget to work on, and Reset changes beside it ------------------
        StyleScopePanel scopePanel = new() { Owner = this };
        // The picker is shared: the window keeps it in scopeBox and the scope panel keeps it in
        // scopeList.
        ComboBox scope = new()
        {
            Style = StyleOf("Dropdown"), MinWidth = 240, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        scopeBox = scope;
        scopePanel.scopeList = scope;
        AutomationProperties.SetName(scope, "Widget");
        // The null kind stands for the All widgets entry, so it is item 0 and comes before the
        // widget kinds in StyleOrder order.
        scopePanel.AddScopeItem(null, "All widgets");
        foreach (WidgetKind kind in StyleOrder())
        {
            scopePanel.AddScopeItem(kind, WidgetKinds.Title(kind));
        }

        // Index 0 is selected before the handler is attached on the next line, so
        // OnScopeSelectionChanged does not run for this initial pick.
        scope.SelectedIndex = 0;
        scope.SelectionChanged += scopePanel.OnScopeSelectionChanged;
        TextBlock editingLabel = Text("Editing", "Text.Label");
        editingLabel.VerticalAlignment = VerticalAlignment.Center;
        StackPanel editingRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        editingRow.Children.Add(editingLabel);
        editingRow.Children.Add(scope);
        // Registered with Bind so the picker's item titles are recomputed whenever Bind runs its
        // callbacks.
        Bind(scopePanel.RefreshScopeTitles);

        // The link and status text start empty because the scope panel fills in their content
        // later.
        scopePanel.resetAll = Link("", "Reset all changes");
        scopePanel.status = Text("", "Text.Detail");
        scopePanel.status.Margin = new Thickness(4, 0, 0, 0);
        scopePanel.status.VerticalAlignment = VerticalAlignment.Center;
        scopePanel.undo = Link("Undo", "Undo");
        scopePanel.resetStyles = new() { Content = "Reset changes", Style = StyleOf("Button.Primary"),
            VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(scopePanel.resetStyles, "Reset changes");
        // The tooltip text depends on free mode, and the next call copies it to the automation
        // help text so screen readers hear the same explanation.
        scopePanel.resetStyles.ToolTip = free
            ? "Back to your current free appearance."
            : "Back to how your styles were when you opened this window or last saved a style.";
        AutomationProperties.SetHelpText(scopePanel.resetStyles, scopePanel.resetStyles.ToolTip.ToString());
        // With LastChildFill off, the docked button sits at the right and the link stack that
        // follows is not stretched across the rest of the row.
        DockPanel.SetDock(scopePanel.resetStyles, Dock.Right);
        DockPanel cellHeader = new() { LastChildFill = false, MinHeight = 28, Margin = new Thickness(-4, 0, -4, 0) };
        cellHeader.Children.Add(scopePanel.resetStyles);
        cellHeader.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { scopePanel.resetAll, scopePanel.status, scopePanel.undo },
        });

        // No undo target exists yet. hideUndo and showStyleLine let other parts of the window
        // clear the undo link and refresh the reset buttons through this panel.
        scopePanel.undoTo = null;
        hideUndo = scopePanel.ClearUndo;
        scopePanel.undo.Click += scopePanel.OnUndoClicked;
        scopePanel.resetAll.Click += scopePanel.OnResetScopeClicked;
        scopePanel.resetStyles.Click += scopePanel.OnResetAllClicked;
        showStyleLine = scopePanel.RefreshResetButtons;
        Bind(scopePanel.OnSettingsChanged);

        TextBlock intro = Text("How your widgets look: all of them, or one picked under Editing.", "Text.Body");
        intro.Margin = new Thickness(0, 4, 0, 0);
        StackPanel head = new();
        head.Children.Add(Text(StylesPage, "Text.Title"));
        head.Children.Add(intro);
        head.Children.Add(editingRow);
        head.Children.Add(cellHeader);
        head.Children.Add(new Border { Style = StyleOf("Divider") });
        Grid top = new() { Margin = new Thickness(36, 28, 36, 0) };
        top.ColumnDefinitions.Add(new ColumnDefinition { MaxWidth = 680 });
        top.Children.Add(head);
        // The header is stored apart from the returned page under StylesPage, and its single
        // column caps the header at 680 pixels wide.
        headers[StylesPage] = top;

        // ---- Your styles -------------------------------------------------------
        scopePanel.tilesHost = new Border();
        // The tile list and checking flag are reset before BuildTiles fills tilesHost.
        // SyncTileChecks is then bound to keep tile checks in step with the settings.
        scopePanel.note = Note();
        scopePanel.tiles = [];
        scopePanel.checking = false;
        scopePanel.BuildTiles();
        Bind(scopePanel.SyncTileChecks);

        // Saving passes SaveStyleAndRefresh as the callback. In free mode the title carries the
        // PRO suffix and the row is greyed further down.
        UIElement saveName = NameRow(free ? "Save as style · PRO" : "Save as style", "Keeps how every widget looks now as a tile here.", "Style name", "Save style", scopePanel.SaveStyleAndRefresh, "Save");
        // The import row gets both the import handler and BuildTiles, so the tiles can be rebuilt
        // after a style file is brought in.
        UIElement importRow = ImportRow(
            "Import style",
            free ? "PRO feature. Import a style exported from AlviTo." : "A style exported from AlviTo.",
            Profiles.StyleExtension, scopePanel.ImportStyleFile, scopePanel.BuildTiles);

        StackPanel tilesPanel = new() { Margin = new Thickness(12) };
        tilesPanel.Children.Add(scopePanel.tilesHost);
        tilesPanel.Children.Add(scopePanel.note);
        // Tiles always show, while saving and importing a style only show when the All widgets
        // scope is picked.
        FrameworkElement presets = ScopedGroup(
            "Presets",
            (tilesPanel, Every),
            (saveName, scopePanel.IsAllWidgetsScope),
            (importRow, scopePanel.IsAllWidgetsScope));

        // Widget opacity runs from 30 to 100 and is offered only when HasStyleScope holds. Badge
        // opacity can go down to 0.
        UIElement opacity = SliderRow("Widget opacity", 30, 100,
            scopePanel.ReadScopedOpacity, scopePanel.WithScopedOpacity,
            1, 100, null, "The whole widget, its text too.");
        UIElement badges = SliderRow("Badge opacity", 0, 100,
            scopePanel.ReadBadges, scopePanel.WithBadges,
            1, 100, null, AllBadges);
        // SliderRow's detail TextBlock.
        scopePanel.badgesDetail = (TextBlock)((Panel)((Grid)((Border)badges).Child).Children[0]).Children[1];

        Bind(scopePanel.ShowBadgesDetail);

        // Each row is wrapped by Mark with the field name its change marker tracks. The badge
        // row's filter is built from BadgesOf, so it depends on whether the scoped kind has any
        // badges.
        FrameworkElement box = ScopedGroup(
            "Box",
            (opacity, scopePanel.HasStyleScope),
            (Mark(ValueRow<string>("Material", "Glass is see-through, Dark is nearly solid.", ["Glass", "Dark"], ["Glass", "Dark"],
                scopePanel.ReadStyleName, scopePanel.WithStyleName), "Style"), Every),
            (Mark(ColourRow("Box colour", BoxColours, scopePanel.ReadBoxColor,
                scopePanel.WithBoxColor, scopePanel.ReadBoxBase, null, "Style default"), "BoxColor"), Every),
            (Mark(SliderRow("Box opacity", 0, 100, scopePanel.ReadBackground, scopePanel.WithBackground,
                1, 100, null, "How solid the box is. 0 % leaves only the text."), "Background"), Every),
            (Mark(badges, "Badges"), scopePanel.CreateScopeFilter(k => BadgesOf(k) != null)),
            (Mark(ColourRow("Border colour", BorderColours, scopePanel.ReadBorderColor,
                scopePanel.WithBorderColor, scopePanel.ReadBorderBase, null, "Style default"), "BorderColor"), Every),
            (Mark(SliderRow("Border width", 0, 4, scopePanel.ReadBorderWidth, scopePanel.WithBorderWidth,
                1, 1, v => v == 0 ? "None" : Px(v), null), "BorderWidth"), Every),
            (Mark(CornersRow(scopePanel.GetScopedLook, scopePanel.UpdateScopedLook), "Corners"), Every));

        // The on/off switch always shows. Colour, strength, softness and distance show only while
        // ReadBoxShadow is true for the current settings.
        FrameworkElement shadow = ScopedGroup(
            "Box shadow",
            (Mark(SwitchRow("Show box shadow", "A soft shadow under the box. It never moves the widget.",
                scopePanel.ReadBoxShadowEnabled, scopePanel.WithBoxShadow), "BoxShadow"), Every),
            (Mark(ColourRow("Colour", ShadowColours, scopePanel.ReadBoxShadowColor,
                scopePanel.WithBoxShadowColor, null, null, "Style default"), "BoxShadowColor"), scopePanel.ReadBoxShadow),
            (Mark(SliderRow("Strength", 10, 100, scopePanel.ReadBoxShadowStrength,
                scopePanel.WithBoxShadowStrength, 1, 100, null, null), "BoxShadowStrength"), scopePanel.ReadBoxShadow),
            (Mark(SliderRow("Softness", 0, 30, scopePanel.ReadBoxShadowSoftness,
                scopePanel.WithBoxShadowSoftness, 1, 1, Px, null), "BoxShadowSoftness"), scopePanel.ReadBoxShadow),
            (Mark(SliderRow("Distance", 0, 16, scopePanel.ReadBoxShadowDistance,
                scopePanel.WithBoxShadowDistance, 1, 1, Px, "Straight down."), "BoxShadowDistance"), scopePanel.ReadBoxShadow));

        // Text colour and the text-shadow switch are filtered by widget kind through DrawsText and
        // ShadowsText. The shadow colour and strength rows also depend on ReadTextShadowIfShown.
        FrameworkElement text = ScopedGroup(
            "Text",
            (Mark(ColourRow("Text colour", TextColours, scopePanel.ReadTextColor,
                scopePanel.WithTextColor, null, null, "Style default"), "TextColor"), scopePanel.CreateScopeFilter(DrawsText)),
            (Mark(SwitchRow("Text shadow", null, scopePanel.ReadTextShadow, scopePanel.WithTextShadow), "TextShadow"), scopePanel.CreateScopeFilter(ShadowsText)),
            (Mark(ColourRow("Shadow colour", ShadowColours, scopePanel.ReadShadowColor,
                scopePanel.WithShadowColor, null, null, "Style default"), "ShadowColor"), scopePanel.ReadTextShadowIfShown),
            (Mark(SliderRow("Shadow strength", 10, 100, scopePanel.ReadShadowStrength, scopePanel.WithShadowStrength,
                1, 100, null, null), "ShadowStrength"), scopePanel.ReadTextShadowIfShown));

        // The Your car row takes a fixed base colour for every setting. Class band and number
        // colour rows follow IsStandingsScope and IsFuelScope.
        FrameworkElement colours = ScopedGroup(
            "Colours",
            (Mark(ColourRow("Your car", HighlightColours, scopePanel.ReadHighlight,
                scopePanel.WithHighlight, _ => 0x6B97FF, null, "Style default"), "Highlight"), scopePanel.CreateScopeFilter(ShowsYourCar)),
            (Mark(SwitchRow("Fade out", "Your row's highlight fades out to the right.",
                scopePanel.ReadHighlightFade, scopePanel.WithHighlightFade), "HighlightFade"), scopePanel.ScopeFadesRow),
            (Mark(ValueRow<bool>("Class header", "Colour band: the class colour across the header and down the left of its rows.",
                ["Plain", "Colour band"], [false, true],
                scopePanel.ReadClassBand, scopePanel.WithClassBand), "ClassBand"), scopePanel.IsStandingsScope),
            (Mark(ColourRow("Number colour", NumberColours, scopePanel.ReadNumberColor,
                scopePanel.WithNumberColor, null, null, "Style default"), "NumberColor"), scopePanel.IsFuelScope));

        // The mode list is the names from GainLoss.Modes followed by Custom. The choice labels
        // below are listed separately, so they line up by index only if GainLoss.Modes holds
        // exactly three modes in that order.
        scopePanel.modes = [.. GainLoss.Modes.Select(m => m.Item1), "Custom"];
        FrameworkElement gainLoss = ScopedGroup(
            "Gains and losses",
            (ChoiceRow("Colours", "Yours in every style and profile.",
                ["Standard", "Red-green safe", "Blue-yellow safe", "Custom"],
                scopePanel.ReadGainLossModeIndex, scopePanel.WithGainLossModeIndex), scopePanel.IsAllWidgetsScope),
            (ColourRow("Gain colour", GainColours, s => s.GainLoss.GainColor,
                (s, c) => s with { GainLoss = s.GainLoss with { GainColor = c } }, null, null, "Style default"), scopePanel.IsCustomGainLossMode),
            (ColourRow("Loss colour", LossColours, s => s.GainLoss.LossColor,
                (s, c) => s with { GainLoss = s.GainLoss with { LossColor = c } }, null, null, "Style default"), scopePanel.IsCustomGainLossMode));

        // The class colour section is built separately, and its visibility is left to
        // UpdateClassesVisibility on each Bind pass.
        scopePanel.classes = ClassColours();
        Bind(scopePanel.UpdateClassesVisibility);

        FrameworkElement page = Page(null, null,
        [
            presets, box, shadow, text, colours, gainLoss, scopePanel.classes,
            Text("A picked widget follows All widgets in everything you have not changed for it.",
                "Text.Hint"),
        ]);
        // The page gets the same 36-pixel side margins as the header so the two line up.
        page.Margin = new Thickness(36, 0, 36, 32);

        if (free)
        {
            ProPreviewState proPreview = new() { Builder = scopePanel };
            intro.Text = "Use Glass or Dark, or preview Pro customisation with a sample race.";
            FrameworkElement perWidget = ProHeading(Text("Per-widget styling", "Text.Group"));
            perWidget.Margin = new Thickness(0, 16, 0, 0);
            // Inserting at 2 places the Per-widget heading between the intro and the Editing row.
            // The later inserts at 2 and 3 push it down, giving title, intro, start button,
            // banner, Per-widget heading, Editing row, reset header, divider.
            head.Children.Insert(2, perWidget);
            editingRow.Margin = new Thickness(0, 8, 0, 0);

            foreach (UIElement row in new[] { saveName, importRow })
            {
                Grey(row);
            }

            // The preview controls are the Editing row, the reset header, and the body of each Pro
            // group collected in the loop.
            proPreview.previewControls = [editingRow, cellHeader];
            FrameworkElement[] proGroups = [box, shadow, text, colours, gainLoss];
            foreach (FrameworkElement proGroup in proGroups)
            {
                // Each group is expected to be a panel with its header TextBlock first and its
                // body second. The label is removed before ProHeading wraps it, because a WPF
                // element can have only one parent at a time.
                Panel stack = (Panel)proGroup;
                TextBlock label = (TextBlock)stack.Children[0];
                stack.Children.RemoveAt(0);
                stack.Children.Insert(0, ProHeading(label));
                proPreview.previewControls.Add(stack.Children[1]);
            }

            proPreview.start = new()
            {
                Content = "Preview Pro features",
                Style = StyleOf("Button.Primary"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 10, 0, 0),
            };
            AutomationProperties.SetName(proPreview.start, "Preview Pro features");
            Button exit = Link("Exit preview", "Exit preview");
            TextBlock hint = Text(ProPreviewHint, "Text.Body");
            proPreview.banner = new()
            {
                Child = new StackPanel { Children = { hint, exit } },
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 10, 0, 0),
            };
            // A resource reference rather than a fixed brush, so the banner background follows the
            // AccentSoft resource if it changes.
            proPreview.banner.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
            head.Children.Insert(2, proPreview.start);
            head.Children.Insert(3, proPreview.banner);

            // Both handlers live on the scope panel, reached through the preview state's Builder.
            proPreview.start.Click += proPreview.Builder.OnProPreviewStarted;
            exit.Click += proPreview.Builder.OnProPreviewEnded;

            inlineProPreview = new Preview
            {
                Monitors = displays,
                Margin = new Thickness(0, 16, 0, 0),
                Height = 280,
            };
            // Applied once right away so the start button, banner and preview controls begin in
            // the right state before the page is shown.
            showProPreview = proPreview.ApplyProPreviewState;
            showProPreview();

            FrameworkElement styleTeaser = ProCard("Styling beyond plain Glass and Dark");
            styleTeaser.Margin = new Thickness(0, 20, 0, 0);
            ((StackPanel)((Grid)page).Children[0]).Children.Insert(0, styleTeaser);
            ((StackPanel)((Grid)page).Children[0]).Children.Insert(0, inlineProPreview);
        }

        return page;
    }

    /// <summary>
    /// Wraps Group so that each row carries a predicate over the settings. Group's layout is
    /// assumed to put the header first and a Border holding the row list second.
    /// </summary>
    private FrameworkElement ScopedGroup(string header, params (UIElement Row, Func<Settings, bool> Shown)[] rows)
    {
        FrameworkElement group = Group(header, rows.Select(r => r.Row).ToArray());
        Panel list = (Panel)((Border)((Panel)group).Children[1]).Child;
        // On each Bind pass every row is shown or hidden by its predicate, and then the whole
        // group's visibility is set from Hairlines over the list.
        Bind(s =>
        {
            foreach ((UIElement row, Func<Settings, bool> shown) in rows)
            {
                ShowRow(row, shown(s));
            }
            group.Visibility = Hairlines(list) ? Visibility.Visible : Visibility.Collapsed;
        });
        return group;
    }

    /// <summary>
    /// Adds a change marker and a Reset link to a row's head and returns the same row, so calls can
    /// be nested inside ScopedGroup tuples.
    /// </summary>
    private UIElement Mark(UIElement row, string field)
    {
        LookChangeMarker marker = new() { Window = this, field = field };
        // Takes the row head from the Border, then the inner panel's first child, and reads the
        // row label from the head's first TextBlock.
        Panel rowHead = (Panel)((Panel)((Border)row).Child).Children[0];
        string label = ((TextBlock)rowHead.Children[0]).Text;
        marker.line = Text("", "Text.Detail");
        // The accessible name repeats the label, for example "Reset Box colour", so each Reset
        // link can be told apart.
        Button reset = Link("Reset", "Reset " + label);
        reset.Margin = new Thickness(2, 0, 0, 0);
        StackPanel markerRow = new() { Orientation = Orientation.Horizontal };
        markerRow.Children.Add(marker.line);
        markerRow.Children.Add(reset);
        marker.marker = markerRow;
        rowHead.Children.Add(marker.marker);
        reset.Click += marker.OnResetClicked;
        Bind(marker.RefreshMarker);
        return row;
    }

    /// <summary>
    /// Builds a 0 to 12 pixel corners slider whose value goes through a CornersEditor that reads
    /// and writes the Look given by read and write.
    /// </summary>
    private UIElement CornersRow(Func<Settings, Look> read, Func<Settings, Func<Look, Look>, Settings> write)
    {
        CornersEditor corners = new() { read = read, Window = this, write = write };
        UIElement row = SliderRow("Corners", 0, 12, corners.ReadCorners, corners.WithCorners, 1, 1, Px, CornersDefault);
        Grid grid = (Grid)((Border)row).Child;
        Panel rowHead = (Panel)grid.Children[0];
        // The head's second child is the slider's detail text and the grid's third child its value
        // text. Both are handed to the editor for RefreshCornersDetail.
        corners.detail = (TextBlock)rowHead.Children[1];
        corners.value = (TextBlock)grid.Children[2];
        corners.toDefault = Link("Reset", "Reset corners to widget default");
        corners.toDefault.Margin = new Thickness(-4, 0, 0, 0);
        rowHead.Children.Add(corners.toDefault);
        corners.toDefault.Click += corners.OnCornersReset;
        Bind(corners.RefreshCornersDetail);
        return row;
    }

    /// <summary>
    /// Gives the badge description for a widget kind. null means the kind has no badges, and the
    /// badge opacity row's filter checks for exactly that.
    /// </summary>
    internal static string? BadgesOf(WidgetKind kind) => kind switch
    {
        WidgetKind.Standings or WidgetKind.SpectatorStandings => "Class bands, licence, iRating and pit tags.",
        WidgetKind.Stints => "Class bands.",
        WidgetKind.Relative => "Licence, iRating and pit tags.",
        WidgetKind.Fuel => "The pit light.",
        WidgetKind.Weather => "The declared-wet tag.",
        WidgetKind.Chat or WidgetKind.StreamStats => "The platform logos.",
        _ => null,
    };

    /// <summary>
    /// Every kind draws text except these four, which hide the text colour row.
    /// </summary>
    internal static bool DrawsText(WidgetKind kind) =>
        kind is not (WidgetKind.CarLeftRight or WidgetKind.Abs or WidgetKind.FlagPanel or WidgetKind.PitExit);

    /// <summary>
    /// Excludes CarLeftRight, FlagPanel and kinds whose values fall between 8 and 10 inclusive.
    /// </summary>
    internal static bool ShadowsText(WidgetKind kind) =>
        kind is not (WidgetKind.CarLeftRight or (>= (WidgetKind)8 and <= (WidgetKind)10) or WidgetKind.FlagPanel);

    /// <summary>
    /// Only these three kinds qualify.
    /// </summary>
    internal static bool FadesYourRow(WidgetKind kind) =>
        kind is WidgetKind.Relative or WidgetKind.Standings or WidgetKind.SpectatorStandings;

    /// <summary>
    /// Kinds that mark the player's car. The Your car colour row is filtered by this.
    /// </summary>
    internal static bool ShowsYourCar(WidgetKind kind) => kind switch
    {
        WidgetKind.Relative or WidgetKind.Standings or WidgetKind.TrackMap or WidgetKind.CarLeftRight
            or WidgetKind.SpectatorStandings or WidgetKind.Stints or WidgetKind.PitExit => true,
        _ => false,
    };

    /// <summary>
    /// Dark gets one base colour, and any other style name, Glass included, gets the other.
    /// </summary>
    private static int BoxBase(string style) => style == "Dark" ? 0x0C0F14 : 0x0E1218;

    /// <summary>
    /// Builds a border base colour from the style's box base and a blend scale, 0.09 for Dark and
    /// 0.28 otherwise.
    /// </summary>
    private static int BorderBase(string style)
    {
        BorderParts parts;
        parts.Scale = style == "Dark" ? 0.09 : 0.28;
        parts.box = BoxBase(style);
        // BlendChannel works out each channel from its bit shift and the shared parts. The results
        // are packed as red at bits 16 to 23, green at 8 to 15 and blue at 0 to 7, since the shift
        // binds tighter than the bitwise OR.
        return BlendChannel(16, ref parts) << 16 | BlendChannel(8, ref parts) << 8 | BlendChannel(0, ref parts);
    }
}
