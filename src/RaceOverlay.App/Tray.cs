using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace RaceOverlay.App;

// The system-tray icon, with its context menu and balloon notes.
sealed class Tray : IDisposable
{
    /// <summary>
    /// Shown as the tray tooltip and as the title of every balloon.
    /// </summary>
    const string Name = "AlviTo";
    static readonly Font MenuFont = new("Segoe UI", 9.75f);
    static readonly Font DefaultItemFont = new("Segoe UI", 9.75f, FontStyle.Bold);
    readonly Dispatcher ui;
    readonly WinForms.NotifyIcon icon;
    readonly WinForms.ContextMenuStrip menu;
    readonly WinForms.ToolStripMenuItem edit;
    Action? balloonClick;

    public Tray(Dispatcher ui, Action open, Action toggleEdit, Action quit, Func<string> theme, bool visible = true)
    {
        this.ui = ui;
        (menu, edit) = Menu(open, toggleEdit, quit);
        // Re-skin on every open, so the menu follows a theme change made while it
        // exists.
        menu.Opening += (_, _) => ApplyTheme(menu, Palette.IsLight(theme()));
        using var logo = typeof(Tray).Assembly.GetManifestResourceStream("app.ico")!;
        icon = new WinForms.NotifyIcon
        {
            // The size the tray wants, rather than a downsampled large frame.
            Icon = new Icon(logo, WinForms.SystemInformation.SmallIconSize),
            Text = Name,
            ContextMenuStrip = menu,
            Visible = visible,
        };
        // Double-click does the same as the bold first menu item.
        icon.DoubleClick += (_, _) => open();
        // The action is read at click time, so the balloon shown last decides what a click does.
        icon.BalloonTipClicked += (_, _) => BalloonClicked();
    }

    // Internal so a test can build the menu without showing one.
    internal static (WinForms.ContextMenuStrip, WinForms.ToolStripMenuItem) Menu(
        Action open, Action toggleEdit, Action quit)
    {
        var menu = new WinForms.ContextMenuStrip();
        menu.Font = MenuFont;
        // Bold marks the item that double-clicking the icon also runs.
        menu.Items.Add(new WinForms.ToolStripMenuItem("Open AlviTo", null, (_, _) => open())
        { Font = DefaultItemFont });
        var edit = new WinForms.ToolStripMenuItem("Edit layout", null, (_, _) => toggleEdit())
        { ShortcutKeyDisplayString = "Ctrl+Shift+L" };
        menu.Items.Add(edit);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(new WinForms.ToolStripMenuItem("Quit", null, (_, _) => quit()));
        // The edit item is returned so SetEditMode can tick it later.
        return (menu, edit);
    }

    // The menu's colours and renderer follow the app's palette. Rounded corners
    // and a DWM border colour are asked for; where the system refuses, the
    // renderer draws its own border instead.
    static void ApplyTheme(WinForms.ContextMenuStrip menu, bool light)
    {
        // Dwm.Set reports whether the system took the rounding; only then is the DWM border colour
        // set.
        bool badged = Dwm.Set(menu.Handle, 33, 2);    // DWMWA_WINDOW_CORNER_PREFERENCE, round
        if (badged) Dwm.Set(menu.Handle, 34, Dwm.ColorRef(Palette.Get("BorderStrong", light)));
        var colors = new MenuColors(light, ownBorder: !badged);
        menu.Renderer = new MenuRenderer(colors);
        menu.BackColor = colors.ToolStripDropDownBackground;
        // Multiplied before dividing, so integer maths loses nothing: at 144 DPI the height is 32
        // * 144 / 96 = 48.
        int height = 32 * menu.DeviceDpi / 96;              // the item height, at the menu's DPI
        foreach (var item in menu.Items.OfType<WinForms.ToolStripMenuItem>())
        {
            // Without this reset, the padding from the last open would count in the preferred
            // size.
            item.Padding = WinForms.Padding.Empty;          // read the size the text wants
            // Text taller than the target height gets no padding rather than a negative one.
            int pad = Math.Max(0, height - item.GetPreferredSize(Size.Empty).Height);
            // An odd remainder goes to the bottom: a pad of 7 gives 3 above and 4 below.
            item.Padding = new WinForms.Padding(0, pad / 2, 0, pad - pad / 2);
        }
    }

    /// <summary>
    /// Marshalled to the UI thread, so it may be called from any thread.
    /// </summary>
    public void Note(string text) => ui.InvokeAsync(() =>
    {
        // A warning carries no action, so a click on it must not run the update action of an
        // earlier balloon.
        balloonClick = null;
        icon.ShowBalloonTip(5000, Name, text, WinForms.ToolTipIcon.Warning);
    });

    // Clicking this balloon runs the given action.
    public void ShowUpdate(string version, Action open)
    {
        // Unlike Note, this runs on the caller's thread.
        balloonClick = open;
        icon.ShowBalloonTip(5000, Name, $"Version {version} is ready. Click to open the app and update.",
                            WinForms.ToolTipIcon.Info);
    }

    /// <summary>
    /// After a Note the action is null and a click does nothing.
    /// </summary>
    internal void BalloonClicked() => balloonClick?.Invoke();

    /// <summary>
    /// Separators count as items; a null text reads as empty.
    /// </summary>
    internal string[] MenuTexts => menu.Items.Cast<WinForms.ToolStripItem>().Select(i => i.Text ?? "").ToArray();

    public void SetEditMode(bool on) => edit.Checked = on;

    public void Dispose()
    {
        // Hidden first so the icon leaves the tray before the object goes away.
        icon.Visible = false;
        // This class built the Icon, so it disposes it.
        icon.Icon?.Dispose();
        icon.Dispose();
        menu.Dispose();
    }
}

// System.Drawing colours from the app's palette tokens.
sealed class MenuColors(bool light, bool ownBorder) : WinForms.ProfessionalColorTable
{
    public Color Token(string name)
    {
        var c = Palette.Get(name, light);
        return Color.FromArgb(c.A, c.R, c.G, c.B);
    }

    public override Color ToolStripDropDownBackground => Token("Surface");
    // No icon gutter: flat against the panel.
    public override Color ImageMarginGradientBegin => Token("Surface");
    public override Color ImageMarginGradientMiddle => Token("Surface");
    public override Color ImageMarginGradientEnd => Token("Surface");
    /// <summary>
    /// When DWM draws the border, the drawn border takes the background colour so only one shows.
    /// </summary>
    public override Color MenuBorder => Token(ownBorder ? "BorderStrong" : "Surface");
    /// <summary>
    /// Same as the hover fill, so the selected item shows no outline.
    /// </summary>
    public override Color MenuItemBorder => Token("SurfaceHover");
    public override Color MenuItemSelected => Token("SurfaceHover");
    public override Color MenuItemSelectedGradientBegin => Token("SurfaceHover");
    public override Color MenuItemSelectedGradientEnd => Token("SurfaceHover");
    public override Color SeparatorDark => Token("BorderStrong");
    /// <summary>
    /// Both separator lines take one colour, drawing a single-tone line.
    /// </summary>
    public override Color SeparatorLight => Token("BorderStrong");
}

// The shortcut hint takes TextSecondary; the check mark is drawn as lines.
sealed class MenuRenderer(MenuColors colors) : WinForms.ToolStripProfessionalRenderer(colors)
{
    protected override void OnRenderItemText(WinForms.ToolStripItemTextRenderEventArgs e)
    {
        // Label and hint are rendered separately; the hint is the text equal to the item's
        // shortcut string.
        bool hint = e.Item is WinForms.ToolStripMenuItem i && i.ShortcutKeyDisplayString is { } shortcut
                    && e.Text == shortcut;
        e.TextColor = colors.Token(hint ? "TextSecondary" : "TextPrimary");
        base.OnRenderItemText(e);
    }

    protected override void OnRenderItemCheck(WinForms.ToolStripItemImageRenderEventArgs e)
    {
        var r = e.ImageRectangle;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The stroke scales with the check box: a 16 pixel box gives a 2 pixel line.
        using var pen = new Pen(colors.Token("Mark"), r.Width / 8f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round,
        };
        // Points are fractions of the box, so the mark keeps its shape at any DPI.
        e.Graphics.DrawLines(pen,
        [
            new PointF(r.Left + r.Width * 0.22f, r.Top + r.Height * 0.52f),
            new PointF(r.Left + r.Width * 0.42f, r.Top + r.Height * 0.72f),
            new PointF(r.Left + r.Width * 0.78f, r.Top + r.Height * 0.32f),
        ]);
    }
}
