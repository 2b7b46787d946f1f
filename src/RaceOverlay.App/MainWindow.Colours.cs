/*
 * Builds pieces of the settings window: colour rows, preset tiles that preview a Look, the support
 * prompt with the open counter that decides when it appears, and page-name helpers for the sidebar
 * and for old settings files. Each colour row joins an optional style-default button, preset
 * swatches, a popup picker and a hex box to one ColourEditor. That editor reads and writes
 * settings only through the read and write delegates it is given. Its handlers are attached as the
 * controls are built, but the controls themselves are assigned to the editor only at the end, just
 * before SyncAndShowPicker is passed to Bind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RaceOverlay.Telemetry;

namespace RaceOverlay.App;

public partial class MainWindow : Window
{
    // One colour row: the style default, the preset swatches, the square
    // that opens the picker, and the hex box.
    UIElement ColourRow(string label, (string Name, int Rgb)[] swatches,
        Func<Settings, string> read, Func<Settings, string, Settings> write,
        Func<Settings, int>? styleDefault = null,
        string? detail = null, string defaultName = "Style default")
    {
        // Children are added in order: the style-default button first when there is one, then the
        // swatches. The left margin of each swatch depends on how many children came before it.
        var picks = new StackPanel { Orientation = Orientation.Horizontal,
                                     VerticalAlignment = VerticalAlignment.Center };
        // One editor serves the whole row. It gets the delegates now and the controls once they
        // all exist.
        var editor = new ColourEditor { Window = this, read = read, write = write, styleDefault = styleDefault,
                                        defaultName = defaultName, swatches = swatches };
        RadioButton? own = null;
        // Only rows that are given a styleDefault delegate get the leading default button.
        // Checking it runs OnClearClicked rather than picking a colour.
        if (styleDefault is not null)
        {
            own = new RadioButton { Style = StyleOf("Swatch"), ToolTip = defaultName };
            AutomationProperties.SetName(own, defaultName);
            own.Checked += editor.OnClearClicked;
            picks.Children.Add(own);
        }

        // OR-ing in 0xFF000000 makes every swatch opaque, so rgb 0x3366FF paints as 0xFF3366FF.
        // The first child gets no left margin and every later one gets 6, so with a default button
        // present even the first swatch is indented.
        foreach (var (name, rgb) in swatches)
        {
            string colour = WidgetSettings.ColorText(rgb);
            var swatch = new RadioButton { Style = StyleOf("Swatch"),
                                           Background = Fixed(0xFF000000 | (uint)rgb), ToolTip = name,
                                           Margin = new Thickness(picks.Children.Count == 0 ? 0 : 6, 0, 0, 0) };
            AutomationProperties.SetName(swatch, name);
            // Each swatch gets its own ColourSwatch carrying its colour text, so the shared editor
            // learns which preset was checked.
            swatch.Checked += new ColourSwatch { colour = colour, Picker = editor }.OnSwatchClicked;
            picks.Children.Add(swatch);
        }
        RadioGroup(picks);

        var square = new PickerButton
        {
            Style = StyleOf("ColourSquare"),
            Background = ColourPicker.Rainbow,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Pick any colour"
        };
        AutomationProperties.SetName(square, label + ", pick any colour");
        var picker = new ColourPicker(label, StyleOf("Focus.6"));
        var popup = new Popup
        {
            Child = picker,
            PlacementTarget = square,
            Placement = PlacementMode.Bottom,
            VerticalOffset = 6,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.None
        };
        // The buildingStyles flag is read once, while the row is being built. Popups created
        // during a Styles build are collected in stylePopups, and the editor keeps the same flag.
        bool styleControl = buildingStyles;
        if (styleControl)
        {
            stylePopups.Add(popup);
        }
        // The picker shows the colour the settings hold (SyncAndShowPicker); a pick writes it, unless a free
        // build's Styles page is outside its Pro preview.
        square.Checked += editor.OnPopupShown;
        square.Unchecked += editor.OnPopupHidden;
        popup.Opened += editor.OnPickerOpened;
        popup.Closed += editor.OnPickerClosed;
        // A colour picked in the popup goes through SetColour, and Done goes to ResetSquare. Both
        // use the same editor as the hex box and the swatches.
        picker.Picked += editor.SetColour;
        picker.Done += editor.ResetSquare;

        // Seven characters fit a leading '#' plus six hex digits, such as "#3366FF".
        var field = new TextBox
        {
            Style = StyleOf("Field"),
            Width = 92,
            MaxLength = 7
        };
        AutomationProperties.SetName(field, label + ", hex");
        // Binding both width and height to the hex box's ActualHeight keeps the picker square
        // square and exactly as tall as the field beside it.
        foreach (var prop in new[] { FrameworkElement.WidthProperty, FrameworkElement.HeightProperty })
        {
            square.SetBinding(prop, new Binding(nameof(ActualHeight)) { Source = field });
        }
        // The hint shares the grid cell with the field and sits over it. It ignores hit testing so
        // clicks reach the field, and it copies the field's font size so both texts line up.
        var hint = Text("", "Text.Hint");
        hint.Margin = new Thickness(9, 0, 0, 0);
        hint.FontSize = field.FontSize;
        hint.VerticalAlignment = VerticalAlignment.Center;
        hint.IsHitTestVisible = false;
        var hexRow = new Grid
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { field, hint }
        };

        // Typing off the presets proves the swatch is not the truth: the
        // hex box is.
        field.TextChanged += editor.OnTextChanged;

        // Blur holds the field to what it reads like; typed text that went
        // nowhere comes back to the colour everything shows.
        field.LostKeyboardFocus += editor.OnFieldLostFocus;

        // These are assigned after every control exists. The handlers wired above reach the
        // controls through the editor.
        editor.popup = popup;
        editor.picker = picker;
        editor.square = square;
        editor.styleControl = styleControl;
        editor.hint = hint;
        editor.field = field;
        editor.own = own;
        // The array is taken from picks.Children, so it includes the style-default button, placed
        // first, when the row has one.
        editor.picks = [.. picks.Children.OfType<RadioButton>()];
        Bind(editor.SyncAndShowPicker);

        var line = new StackPanel { Orientation = Orientation.Horizontal };
        line.Children.Add(picks);
        line.Children.Add(square);
        line.Children.Add(popup);
        line.Children.Add(hexRow);

        return Row(label, detail, line, false);
    }

    // A selectable rendering sample for the Appearance page.
    RadioButton PresetTile(string title, Look look)
    {
        // Unreadable hex falls back to 0, which is black. Alpha is clamped to 0..1 and scaled into
        // the top byte, so 0.5 gives Math.Round(127.5) = 128, or 0x80.
        static uint Argb(string hex, double alpha)
        {
            uint rgb = WidgetSettings.TryParseColor(hex, out int v) ? (uint)v : 0;
            return ((uint)Math.Round(Math.Clamp(alpha, 0, 1) * 255) << 24) | rgb;
        }

        // Empty box and border colours fall back to style-specific defaults. A default white
        // outline is faint (0.09 alpha on Dark, 0.35 otherwise), while an explicit border colour
        // is drawn fully opaque.
        bool dark = look.Style == "Dark";
        string box = look.BoxColor.Length > 0 ? look.BoxColor : (dark ? "#0C0F14" : "#0E1218");
        string outline = look.BorderColor.Length > 0 ? look.BorderColor : "#FFFFFF";
        double outlineAlpha = look.BorderColor.Length > 0 ? 1 : (dark ? 0.09 : 0.35);

        var lines = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Three bars stand in for text lines. Only the middle one (index 1) uses the highlight,
        // falling back to #6B97FF; the others use the text colour at 0.9 alpha, spaced 7 apart.
        foreach (int width in new[] { 64, 50, 58 })
        {
            bool accent = lines.Children.Count == 1;
            lines.Children.Add(new Border
            {
                Width = width, Height = 4, CornerRadius = new CornerRadius(2),
                Background = Fixed(accent ? Argb(look.Highlight.Length > 0 ? look.Highlight : "#6B97FF", 1)
                                          : Argb(look.TextColor, 0.9)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, lines.Children.Count == 0 ? 0 : 7, 0, 0),
                Effect = look.TextShadow ? new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromRgb(0, 0, 0), ShadowDepth = 1, BlurRadius = 2,
                    Opacity = look.ShadowStrength
                } : null
            });
        }

        // Corners default to 3 and are capped at 8. Box alpha is the style factor times
        // look.Background, so Dark at Background 0.5 gives 0.42, or 107 of 255. The box shadow
        // needs a non-zero background, and its distance and softness are halved for the small
        // tile.
        var panel = new Border
        {
            Width = 112, Height = 56,
            CornerRadius = new CornerRadius(Math.Min(look.Corners ?? 3, 8)),
            BorderThickness = new Thickness(look.BorderWidth),
            Background = Fixed(Argb(box, (dark ? 0.84 : 0.20) * look.Background)),
            BorderBrush = Fixed(Argb(outline, outlineAlpha * look.Background)),
            Padding = new Thickness(9, 0, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0),
            Child = lines,
            Effect = look.BoxShadow && look.Background > 0
                ? new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromRgb(0, 0, 0), Direction = 270,
                    ShadowDepth = look.BoxShadowDistance / 2, BlurRadius = look.BoxShadowSoftness / 2,
                    Opacity = look.BoxShadowStrength
                }
                : null
        };

        var scene = Scene(new CornerRadius(6, 6, 0, 0));
        scene.Height = 96;
        // The panel spans two rows of the grid it is placed in, here the scene.
        Grid.SetRowSpan(panel, 2);
        scene.Children.Add(panel);

        var tile = new RadioButton
        {
            Style = StyleOf("StyleTile"),
            Content = new StackPanel
            {
                Children =
                {
                    scene,
                    new StackPanel
                    {
                        Margin = new Thickness(12, 10, 12, 10),
                        Children = { Text(title, "Text.TileTitle") }
                    }
                }
            }
        };
        AutomationProperties.SetName(tile, title + " style");
        return tile;
    }

    // One more session on the app, counted up to a cap. Then the prompt,
    // if it is due.
    internal void CountOpen(string url)
    {
        // An empty url neither counts the open nor shows the prompt.
        if (url == "")
        {
            return;
        }
        // The count grows by one per call but stops at 1000.
        store.Update(s => s with { Support = s.Support with { Opens = Math.Min(s.Support.Opens + 1, 1000) } });
        // SupportAsk.Due decides from the stored support state, the current time, whether the
        // source is connected, and the url.
        if (SupportAsk.Due(store.Current.Support, Now(), sourceState() == SourceState.Connected, url))
        {
            AskForSupport(url, SupportEmail);
        }
    }

    // The support prompt, shown as a card on its own layer above the page.
    internal void AskForSupport(string url, string email = SupportEmail)
    {
        var heart = new TextBlock { Text = "♥", FontSize = 28, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        heart.SetResourceReference(TextBlock.ForegroundProperty, "Danger");

        var title = Text("AlviTo is free", "Text.Title");
        title.Margin = new Thickness(0, 8, 0, 8);

        var body = Text("Every feature is free. I made this for the sim racing community, and if "
                      + "you'd like to support it, you can buy me a coffee on Ko-fi.", "Text.Body");

        var contact = Text("Want a new feature or have a question? Send me an email: ", "Text.Body");
        contact.Margin = new Thickness(0, 8, 0, 0);
        // With no email, the contact sentence is hidden instead of showing an empty link.
        if (email == "")
        {
            contact.Visibility = Visibility.Collapsed;
        }
        else
        {
            contact.Inlines.Add(WebLink(email, "mailto:" + email));
        }

        var note = Text("You'll see this once a month at most, and never while iRacing is running.", "Text.Detail");
        note.Margin = new Thickness(0, 12, 0, 0);

        var coffee = new Button { Content = "Buy me a coffee", Style = StyleOf("Button.Primary"),
                                  Margin = new Thickness(8, 0, 0, 0) };
        var later = new Button { Content = "Maybe later", Style = StyleOf("Button.Secondary") };
        var never = Link("Don't ask again", "Don't ask again");
        never.VerticalAlignment = VerticalAlignment.Center;

        // Each answer closes the card and is kept: Maybe later waits a month, the other two end the asking.
        var answer = new SupportDialogState { Window = this, url = url };
        coffee.Click += answer.OnOpenUrl;
        later.Click += answer.OnLater;
        never.Click += answer.OnNever;

        // Since LastChildFill is off, coffee is docked right first and becomes the rightmost
        // button, later sits to its left, and the undocked never link stays at the left edge.
        var buttons = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 24, 0, 0) };
        DockPanel.SetDock(coffee, Dock.Right);
        DockPanel.SetDock(later, Dock.Right);
        buttons.Children.Add(coffee);
        buttons.Children.Add(later);
        buttons.Children.Add(never);

        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(FrameWidth),
            Padding = new Thickness(24),
            Width = 440,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel { Children = { heart, title, body, contact, note, buttons } }
        };
        card.SetResourceReference(Border.BackgroundProperty, "Surface");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderStrong");
        AutomationProperties.SetName(card, "Support AlviTo");
        // Escape dismisses the card, like Maybe later.
        card.PreviewKeyDown += answer.OnKeyDown;
        // Tab cycles within the card.
        KeyboardNavigation.SetTabNavigation(card, KeyboardNavigationMode.Cycle);

        // The card replaces whatever the support layer held before, then the layer is shown and
        // the card is animated in.
        SupportLayer.Child = card;
        SupportLayer.Visibility = Visibility.Visible;
        Motion.From(card, OpacityProperty, 0, 160, EasingMode.EaseOut, null);
        // Focus starts on the coffee button, the primary action.
        FocusSoon(coffee);
    }

    // The heading of a page's sub-page, or the page name itself when it
    // has none.
    static string ItemOf(string page) => SubPages.GetValueOrDefault(page, page);

    // A page name as an old settings file wrote it, mapped to today's.
    internal static string Moved(string page) => page switch
    {
        "SpectatorStandings" => "Standings",
        PerformancePage => GeneralPage,
        _ => page
    };

    // Kinds that get no sidebar item of their own.
    static bool InSidebar(WidgetKind kind) => kind is not WidgetKind.ReferenceGraph and not WidgetKind.SpectatorStandings;

    // The sidebar name of a page: the pages that are not widgets have
    // their own.
    internal static string NavLabel(string page) => page switch
    {
        ReferencePage => "Reference lap",
        StreamingPage => "Accounts",
        _ => Enum.TryParse(page, out WidgetKind kind) ? WidgetKinds.Title(kind) : page
    };

    /// <summary>
    /// Both properties simply report whether their timer is currently enabled.
    /// </summary>
    internal bool ReadoutRunning => readoutTimer.IsEnabled;
    internal bool StatusPolling => statusTimer.IsEnabled;
}
