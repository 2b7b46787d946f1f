/*
 * Builds the settings rows, cards and pages of the main window, plus a live CPU, memory and redraw
 * readout. Each row factory hands Bind a callback that sets its control from a Settings value, and
 * passes Update a function that returns a changed copy when the user acts. Group puts dividers
 * between rows in a card and records the list so ShowRow and Hairlines can keep those dividers in
 * step with which rows are visible. Dim, DetailOf and ReadoutRow reach into rows by casting
 * through the Border, SettingRow and label StackPanel that Row builds, so they rely on that exact
 * layout. StartReadout must seed the readout baselines before Measure is called.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using RaceOverlay.Rendering;

namespace RaceOverlay.App;

public partial class MainWindow : Window
{
    private UIElement[] PerformanceGroup()
    {
        Grid cards = new();
        (TextBlock Value, string Caption)[] items =
        [
            (cpuValue, "CPU, one core"),
            (memoryValue, "Memory"),
            (rendersValue, "Redraws per second")
        ];
        for (int i = 0; i < items.Length; i++)
        {
            // A 12-wide spacer column goes before every card but the first, so cards sit on the
            // even columns: i = 0, 1, 2 give columns 0, 2 and 4, which is why the column is set to
            // 2 * i below.
            if (i > 0) cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new(12) });
            cards.ColumnDefinitions.Add(new ColumnDefinition());
            Border card = new()
            {
                Style = StyleOf("Card"),
                Padding = new(FrameWidth, 14, FrameWidth, 14),
                Child = new StackPanel { Children = { items[i].Value, Text(items[i].Caption, "Text.Detail") } }
            };
            Grid.SetColumn(card, 2 * i);
            cards.Children.Add(card);
        }
        cards.Margin = new(0, 12, 0, 0);
        TextBlock hint = Text("Right now, updated every second while this page is open. CPU includes this window.", "Text.Hint");
        hint.Margin = new(4, 8, 0, 0);
        return
        [
            Group(PerformancePage,
                ValueRow("Live updates",
                    "Smooth: the pedals, the input graph and the car left/right follow every input, up to 60 times a second, the map and the wind arrow move 30 times, the standings update 4 times. Balanced: 30, 15 and 2. Light: 15, 5 and 1. Smoother costs a little more CPU.",
                    new[] { "Smooth", "Balanced", "Light" },
                    new[] { "Smooth", "Balanced", "Light" },
                    s => s.Motion, (s, v) => s with { Motion = v })),
            cards,
            hint
        ];
    }

    /// <summary>
    /// Seeds the baselines so the first Measure reports usage since the page opened, not since the
    /// process started, and shows a dash until that first reading.
    /// </summary>
    private void StartReadout()
    {
        lastCpu = process.TotalProcessorTime;
        lastAt = Stopwatch.GetTimestamp();
        lastRenders = renders();
        cpuValue.Text = memoryValue.Text = rendersValue.Text = "–";
        readoutTimer.Start();
    }

    private void Measure()
    {
        TimeSpan cpu = process.TotalProcessorTime;
        long drawn = renders();
        double seconds = Stopwatch.GetElapsedTime(lastAt).TotalSeconds;
        // Guards the divisions against a zero interval; when it is zero, the CPU and redraw texts
        // keep their old values while the baselines still move forward.
        if (seconds > 0)
        {
            // Processor time per wall-clock time as a percentage of one core: 0.05 s of CPU over
            // 1.0 s gives "5.0 %", and a busy multi-core process can go above 100.
            cpuValue.Text = ((cpu - lastCpu).TotalSeconds / seconds * 100).ToString("F1", CultureInfo.InvariantCulture) + " %";
            rendersValue.Text = ((drawn - lastRenders) / seconds).ToString("F1", CultureInfo.InvariantCulture) + " /s";
        }
        // Divides by 1048576 (2^20) to show mebibytes with no decimals, so 157286400 becomes "150
        // MB".
        memoryValue.Text = (NativeMethods.GetPrivateMemoryUsage() / 1048576.0).ToString("F0", CultureInfo.InvariantCulture) + " MB";
        lastCpu = cpu;
        lastAt = Stopwatch.GetTimestamp();
        lastRenders = drawn;
    }

    private Style StyleOf(string key) => (Style)FindResource(key);

    private TextBlock Text(string text, string style) => new()
    {
        Text = text,
        Style = StyleOf(style)
    };

    private static SolidColorBrush Fixed(uint argb)
    {
        // Unpacks 0xAARRGGBB by shifting each byte down and truncating: 0x80FF0000 gives alpha
        // 128, red 255, green 0, blue 0.
        SolidColorBrush brush = new(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        // Freezing makes the brush read-only, which lets it be shared and used from other threads.
        brush.Freeze();
        return brush;
    }

    private static string Percent(double value) =>
        Math.Round(value).ToString(CultureInfo.InvariantCulture) + " %";

    private FrameworkElement Page(string? title, string? description, params UIElement[] content) =>
        TitledPage(title, null, description, content);

    private FrameworkElement TitledPage(string? title, FrameworkElement? beside, string? description, UIElement[] content)
    {
        StackPanel page = new();
        // The beside element is only placed when there is also a title; without a title it is
        // dropped.
        if (title != null && beside != null)
        {
            beside.Margin = new(14, 2, 0, 0);
            beside.VerticalAlignment = VerticalAlignment.Center;
            page.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { Text(title, "Text.Title"), beside } });
        }
        else if (title != null)
            page.Children.Add(Text(title, "Text.Title"));
        if (description != null)
        {
            TextBlock desc = Text(description, "Text.Body");
            desc.Margin = new(0, 4, 0, 0);
            page.Children.Add(desc);
        }
        // Only the first content element gets the 20 top gap; when it is a group with a header,
        // that header text gets a small indent and space below. Content that is not a
        // FrameworkElement is left out of the page.
        foreach ((UIElement child, int index) in content.Select((child, index) => (child, index)))
        {
            if (child is not FrameworkElement h) continue;
            if (index == 0)
            {
                h.Margin = new(0, 20, 0, 0);
                if (h is StackPanel stack && stack.Children[0] is TextBlock first)
                    first.Margin = new(2, 0, 0, 8);
            }
            page.Children.Add(h);
        }
        Grid page2 = new()
        {
            // Keep settings pages one readable column on full-screen monitors.
            Margin = new(36, 28, 36, 32),
            RenderTransform = new TranslateTransform(),
            ColumnDefinitions = { new ColumnDefinition { MaxWidth = 680 } }
        };
        page2.Children.Add(page);
        return page2;
    }

    private string? PickWheelFileWithDialog()
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = "Wheel picture",
            Filter = "Pictures (*.png, *.jpg, *.bmp)|*.png;*.jpg;*.jpeg;*.bmp"
        };
        // ShowDialog returns a nullable bool, so comparing with true turns both cancel and null
        // into a null result.
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private UIElement WheelPictureRow(bool shared = false)
    {
        Button pick = PrimaryButton("Choose image...", "Button.Secondary");
        Button reset = PrimaryButton("Use default", "Button.Secondary");
        reset.Margin = new(8, 0, 0, 0);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal };
        buttons.Children.Add(pick);
        buttons.Children.Add(reset);
        // An empty detail rather than null makes Row add the detail TextBlock, which DetailOf
        // needs at index 1.
        Border row = (Border)Row("Wheel picture", "", buttons);
        TextBlock detail = DetailOf(row);
        // Captured by the handlers below, so an import error keeps showing on later refreshes
        // until a pick succeeds or the wheel is reset.
        string? problem = null;
        Bind(s =>
        {
            // An empty Wheel name means the default drawn wheel; anything else is a picture the
            // user imported.
            bool yours = s.Pedals.Wheel.Length > 0;
            reset.Visibility = yours ? Visibility.Visible : Visibility.Collapsed;
            detail.Text = problem ?? ((shared ? "The same picture as on the Pedals page. " : "") + (yours ? "Your picture. A transparent PNG works best." : "Default: the drawn wheel. A transparent PNG works best."));
        });
        pick.Click += (_, _) =>
        {
            string? file = PickWheelFile();
            if (file == null) return;
            try
            {
                // Copies the file into the wheel data folder and stores only the returned name in
                // the settings.
                string name = WheelPicture.Import(file, WheelDataDir, DateTime.Now);
                problem = null;
                Update(s => s with { Pedals = s.Pedals with { Wheel = name } });
            }
            catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // Messages from InvalidDataException are shown as they are; copy and permission
                // errors get one general sentence.
                problem = e is InvalidDataException ? e.Message : "That file could not be copied.";
                // The settings are unchanged on failure, so the detail text is set here directly.
                detail.Text = problem;
            }
        };
        reset.Click += (_, _) =>
        {
            problem = null;
            Update(s => s with { Pedals = s.Pedals with { Wheel = "" } });
        };
        return row;
    }

    private FrameworkElement Group(string? header, params UIElement[] rows)
    {
        StackPanel list = new();
        foreach (UIElement row in rows)
        {
            // Dividers go between rows only, so rows land on even indexes and dividers on odd
            // ones, the layout Hairlines expects.
            if (list.Children.Count > 0)
                list.Children.Add(new Border { Style = StyleOf("Divider") });
            list.Children.Add(row);
        }
        // Recording the list lets ShowRow tell card lists apart from other panels.
        cardLists.Add(list);
        Hairlines(list);
        Border card = new()
        {
            Style = StyleOf("Card"),
            Child = list
        };
        if (header == null) return card;
        return new StackPanel
        {
            Children =
            {
                Text(header, "Text.Group"),
                card
            }
        };
    }

    /// <summary>Leaves a hairline under every visible row but the last.</summary>
    private static bool Hairlines(Panel list)
    {
        // more turns true once any earlier row is visible; a divider shows only if such a row
        // exists and the row right after it is visible. For rows A shown, B hidden, C shown, the
        // list [A, d1, B, d2, C] hides d1 and shows d2, so one line sits between A and C.
        bool more = false;
        for (int i = 0; i < list.Children.Count; i++)
            if (i % 2 == 1)
                list.Children[i].Visibility = more && list.Children[i + 1].Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
            else
                more |= list.Children[i].Visibility == Visibility.Visible;
        return more;
    }

    private void ShowRow(UIElement row, bool show)
    {
        // The fade is started only on a hidden-to-visible change, so a Bind pass on a row that is
        // already shown does not replay it.
        bool was = row.Visibility == Visibility.Visible;
        row.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show && !was) Motion.From(row, UIElement.OpacityProperty, 0, 160, EasingMode.EaseOut);
        // Rows that are not inside a Group card list have no dividers to update.
        if (LogicalTreeHelper.GetParent(row) is Panel list && cardLists.Contains(list))
            Hairlines(list);
    }

    private UIElement[] Reveal(Func<Settings, bool> on, params UIElement[] rows)
    {
        Bind(s =>
        {
            bool show = on(s);
            foreach (UIElement row in rows) ShowRow(row, show);
        });
        // Returning the same rows lets the result be spread straight into a Group call.
        return rows;
    }

    private void Dim(UIElement row, bool off, string? detail)
    {
        Panel card = (Panel)((Border)row).Child;
        Panel head = (Panel)card.Children[0];
        // Rows built with a null detail have no note at index 1, so an empty one is inserted
        // there; later calls find and reuse it.
        if (head.Children.Count < 2 || head.Children[1] is not TextBlock)
            head.Children.Insert(1, Text("", "Text.Detail"));
        TextBlock note = (TextBlock)head.Children[1];
        note.Text = detail ?? "";
        note.Visibility = note.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        head.Opacity = off ? 0.4 : 1;
        // Starts at 1 to skip the label panel, which is dimmed as a whole above; switches and
        // sliders are only disabled, not faded.
        for (int i = 1; i < card.Children.Count; i++)
        {
            UIElement child = card.Children[i];
            child.IsEnabled = !off;
            if (child is not (ToggleButton or Slider)) child.Opacity = off ? 0.4 : 1;
        }
    }

    private UIElement DimWhile(UIElement row, Func<Settings, bool> off, string? detail, string? offDetail)
    {
        Bind(s =>
        {
            bool turnedOff = off(s);
            // The off detail replaces the normal one while the condition holds.
            Dim(row, turnedOff, turnedOff ? offDetail : detail);
        });
        return row;
    }

    private Button NavRow(string label, string? detail, Func<Settings, string> value, Action open)
    {
        StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Text(label, "Text.Label"));
        if (detail != null) text.Children.Add(Text(detail, "Text.Detail"));
        TextBlock shown = Text("", "Text.Value");
        System.Windows.Shapes.Path chevron = new()
        {
            Data = Geometry.Parse("M0,0 L5,5 L0,10"), StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            Margin = new(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        };
        // A resource reference rather than a fixed brush lets the chevron colour follow later
        // changes to that resource.
        chevron.SetResourceReference(Shape.StrokeProperty, "TextTertiary");
        StackPanel end = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { shown, chevron } };
        Button row = new()
        {
            Style = StyleOf("Row.Nav"),
            Content = new SettingRow { CanStack = true, Children = { text, end } }
        };
        AutomationProperties.SetName(row, label);
        row.Click += (_, _) => open();
        Bind(s =>
        {
            shown.Text = value(s);
            // The current value is copied into the help text so assistive tools read it along with
            // the label.
            AutomationProperties.SetHelpText(row, shown.Text);
        });
        return row;
    }

    private UIElement Row(string label, string? detail, FrameworkElement control, bool canStack = false)
    {
        StackPanel text = new();
        text.Children.Add(Text(label, "Text.Label"));
        if (detail != null) text.Children.Add(Text(detail, "Text.Detail"));
        // The label becomes the control's accessible name, so the control is announced with its
        // row.
        AutomationProperties.SetName(control, label);
        return RowBox(new SettingRow { CanStack = canStack, Children = { text, control } });
    }

    private static Border RowBox(UIElement content) => new()
    {
        MinHeight = 48,
        Padding = new(FrameWidth, 10, FrameWidth, 10),
        Child = content
    };

    private Button PrimaryButton(string text, string style = "Button.Primary") => new()
    {
        Style = StyleOf(style),
        Content = text,
        Height = 30,
        Padding = new(14, 0, 14, 0),
        VerticalAlignment = VerticalAlignment.Center
    };

    private static TextBlock DetailOf(UIElement row) =>
        (TextBlock)((Panel)((SettingRow)((Border)row).Child).Children[0]).Children[1];

    private UIElement SwitchRow(string label, string? detail, Func<Settings, bool> read, Func<Settings, bool, Settings> write) =>
        Row(label, detail, Toggle(read, write));

    private ToggleButton Toggle(Func<Settings, bool> read, Func<Settings, bool, Settings> write)
    {
        ToggleButton toggle = new() { Style = StyleOf("Switch") };
        // Both directions go through Update with a new Settings copy built by write.
        toggle.Checked += (_, _) => Update(s => write(s, true));
        toggle.Unchecked += (_, _) => Update(s => write(s, false));
        Bind(s => toggle.IsChecked = read(s));
        return toggle;
    }

    internal UIElement ChoiceRow(string label, string? detail, string[] options, Func<Settings, int> read, Func<Settings, int, Settings> write)
    {
        StackPanel segments = new() { Orientation = Orientation.Horizontal };
        for (int i = 0; i < options.Length; i++)
        {
            // A fresh copy per pass is needed; capturing i itself would give every handler
            // options.Length after the loop ends.
            int index = i;
            RadioButton segment = new() { Content = options[i], Style = StyleOf("Segment") };
            segment.Checked += (_, _) => Update(s => write(s, index));
            segments.Children.Add(segment);
        }
        RadioGroup(segments);
        Bind(s =>
        {
            int chosen = read(s);
            RadioButton[] buttons = segments.Children.OfType<RadioButton>().ToArray();
            for (int i = 0; i < buttons.Length; i++)
                buttons[i].IsChecked = i == chosen;
            // With no valid choice no segment is checked, so the first one is made the tab stop so
            // keyboard users can still reach the group.
            if (chosen < 0)
                for (int i = 0; i < buttons.Length; i++)
                    buttons[i].IsTabStop = i == 0;
        });
        return Row(label, detail, new Border { Style = StyleOf("Segmented"), Child = segments }, true);
    }

    /// <summary>
    /// Both flags give 0, team alone gives 1, and no team gives 2 whatever driver is.
    /// </summary>
    internal static int TeamNamesOf(bool team, bool driver) => team ? driver ? 0 : 1 : 2;

    private UIElement ValueRow<T>(string label, string? detail, string[] labels, T[] values, Func<Settings, T> read, Func<Settings, T, Settings> write) =>
        ChoiceRow(label, detail, labels,
            s => Math.Max(0, Array.IndexOf(values, read(s))),
            (s, i) => write(s, values[i]));

    internal UIElement DropdownRow<T>(string label, string? detail, string[] labels, T[] values, Func<Settings, T> read, Func<Settings, T, Settings> write, (string Group, int[] Items)[]? menu = null)
    {
        // order maps each dropdown position to an index into labels and values. With menu [("A",
        // [2, 0]), ("B", [1])] order is [2, 0, 1], so picking the second entry writes values[0].
        int[] order = menu == null
            ? Enumerable.Range(0, labels.Length).ToArray()
            : menu.SelectMany(t => t.Items).ToArray();
        ComboBox box = new()
        {
            Style = StyleOf("Dropdown"),
            ItemsSource = order.Select(i => labels[i]).ToArray(),
            VerticalAlignment = VerticalAlignment.Center
        };
        if (menu != null)
        {
            // Keys are the label text, so a label listed twice across the menu makes ToDictionary
            // throw.
            Dictionary<object, string> groups = menu
                .SelectMany(t => t.Items.Select(i => (Label: labels[i], t.Group)))
                .ToDictionary(x => (object)x.Label, x => x.Group);
            box.Items.GroupDescriptions.Add(new Topics(groups));
            box.GroupStyle.Add((GroupStyle)FindResource("DropdownGroups"));
        }
        box.SelectionChanged += (_, _) =>
        {
            // A cleared selection reports -1 and writes nothing.
            if (box.SelectedIndex >= 0)
                Update(s => write(s, values[order[box.SelectedIndex]]));
        };
        // The inverse of order: a value at index 1 with order [2, 0, 1] selects position 2. An
        // unknown value falls back to index 0, and if 0 is not in order, IndexOf leaves nothing
        // selected.
        Bind(s => box.SelectedIndex = Array.IndexOf(order, Math.Max(0, Array.IndexOf(values, read(s)))));
        return Row(label, detail, box);
    }

    private UIElement ReadoutRow(string label, Func<Settings, string> read, Func<Settings, string, Settings> write, string? name = null)
    {
        UIElement row = DropdownRow<string>(label, null, ReadoutFormatter.ReadoutLabels, ReadoutFormatter.ReadoutNames, read, write, ReadoutMenu);
        if (name != null)
            AutomationProperties.SetName(((SettingRow)((Border)row).Child).Children[1], name);
        return row;
    }
}
