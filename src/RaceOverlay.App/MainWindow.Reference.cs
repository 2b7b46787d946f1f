/*
 * Builds the parts of the main window that the free build locks, the profiles UI, the Pro style
 * preview and the Reference lap page. In the free build, LockPro and ProOnly grey Pro content in
 * place and put a Pro card in front of it. The profile switcher and the profiles page hand their
 * work to helper objects (ProfileSelector, ProfileGrid, InlineEditor) that are registered through
 * Bind or wired to control events. While proPreview is set, StyleSettings returns it in place of
 * the stored settings; BeginProPreview and EndProPreview each resync and redraw the preview. The
 * Reference lap page is assembled from DashBindings rows and groups some of them under Reveal
 * conditions, and a ReferenceLapContext refreshes its status on every referenceTimer tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using RaceOverlay.Race;
using Microsoft.Win32;
using ModelSettings = RaceOverlay.App.Settings;
using AppWindows = System.Windows;

namespace RaceOverlay.App;

public partial class MainWindow
{
	/// <summary>
	/// In the free build, everything on a Pro page after its heading is greyed, with a Pro card in front of it.
	/// </summary>
	private AppWindows.FrameworkElement LockPro(AppWindows.FrameworkElement page, string what)
	{
		// In the paid build the page comes back untouched, with nothing greyed or inserted.
		if (!free) { return page; }
		// The heading and its lede keep their places; everything after is Pro.
		var rows = (System.Windows.Controls.StackPanel)((Grid)page).Children[0];
		var first = 0;
		// Leading TextBlocks, Buttons and horizontal StackPanels count as the heading block, and
		// the scan stops at the first other child: children [TextBlock, TextBlock, Border, …] give
		// first = 2.
		while (first < rows.Children.Count && rows.Children[first] is TextBlock or Button or StackPanel { Orientation: Orientation.Horizontal })
		{ first++; }
		// Rows are greyed before the card goes in, so the card itself stays in full colour.
		for (var i = first; i < rows.Children.Count; i++) { Grey(rows.Children[i]); }
		var wall = ProCard(what);
		wall.Margin = new AppWindows.Thickness(0, 20, 0, 0);
		// The card goes in at the boundary index, between the heading and the first greyed row; if
		// every child is heading, first equals Count and the card is appended.
		rows.Children.Insert(first, wall);
		return page;
	}

	/// <summary>
	/// A free build's row for a Pro widget: the control is greyed rather than replaced, so it is still what it says.
	/// </summary>
	private UIElement ProOnly(UIElement row)
	{
		// The paid build returns the row unchanged.
		if (free) { Grey(row); }
		return row;
	}

	/// <summary>Which file types the surface's own dialog will take.</summary>
	private static string FileFilter(string extension) => extension == ".trofeo-profile"
		? "Trofeo Overlays profile (*" + extension + ")|*" + extension
		: "Trofeo Overlays style (*" + extension + ")|*" + extension;

	/// <summary>Windows asks where a file goes in its own dialog.</summary>
	private string? PickExportFileWithDialog(string name, string extension)
	{
		// AddExtension adds the extension when the user types a bare name, and the filter comes
		// from FileFilter so only this kind of file is listed.
		var dialog = new SaveFileDialog
		{
			Title = "Export", FileName = name + extension, DefaultExt = extension,
			AddExtension = true, Filter = FileFilter(extension)
		};
		// ShowDialog returns bool?, so both cancelling (false) and closing (null) give a null
		// path.
		return dialog.ShowDialog(this) == true ? dialog.FileName : null;
	}

	private string? PickImportFileWithDialog(string extension)
	{
		var dialog = new OpenFileDialog { Title = "Import", Filter = FileFilter(extension) };
		return dialog.ShowDialog(this) == true ? dialog.FileName : null;
	}

	/// <summary>
	/// No is the default button, so pressing Enter declines; only an explicit Yes returns true.
	/// </summary>
	private bool ConfirmWithDialog(string text) =>
		MessageBox.Show(this, text, "Trofeo Overlays", MessageBoxButton.YesNo, MessageBoxImage.Question,
			AppWindows.MessageBoxResult.No) == AppWindows.MessageBoxResult.Yes;

	/// <summary>The title bar's profile switcher.</summary>
	private void BuildProfileSwitcher()
	{
		var selector = new ProfileSelector { Window = this };
		// In the free build the profile line is hidden, but the selector below is still created
		// and wired.
		if (free) { ProfileLine.Visibility = Visibility.Collapsed; }
		selector.filling = false;
		selector.shownProfile = null;
		// Besides this Bind registration, the selector gets the drop-down's opening, which goes to
		// OnProfilesChanged, and its selection changes, which go to ProfileSelected.
		Bind(selector.UpdateIfChanged);
		ProfileBox.DropDownOpened += selector.OnProfilesChanged;
		ProfileBox.SelectionChanged += selector.ProfileSelected;
	}

	private AppWindows.FrameworkElement ProfilesView()
	{
		var grid = new ProfileGrid { Owner = this };
		grid.host = new Border();
		grid.message = Note();
		// Names are keyed case-insensitively, so "Race" and "race" map to one cell.
		grid.cells = new Dictionary<string, (RadioButton, Button)>(StringComparer.OrdinalIgnoreCase);
		grid.shown = Array.Empty<string>();
		grid.shownActive = null;
		grid.filling = false;
		// Refresh runs once here, so the grid has content as soon as the page is built.
		grid.Refresh();
		Bind(grid.OnSettingsChanged);
		// CreateProfile receives the text typed into this row's name field through the
		// InlineEditor.
		var create = NameRow("New profile", "A copy of your current setup. You switch to it.", "Profile name", "Create", grid.CreateProfile, null);
		// ImportProfile returns the name shown in the "Added" message, and grid.Refresh then
		// redraws the list.
		var import = ImportRow("Import a profile", "A profile exported from Trofeo Overlays.", ".trofeo-profile", grid.ImportProfile, grid.Refresh);
		var list = new StackPanel { Margin = new Thickness(12) };
		list.Children.Add(grid.host);
		list.Children.Add(grid.message);
		return Page(ProfilesPage, "A whole overlay setup: which widgets show, where, and all their options and styles. Switch between them anytime.",
			Group("Your profiles", list),
			Group("Add a profile", create, import),
			Text("The app theme, your streaming channels and your gain and loss colours stay the same in every profile.", "Text.Hint"));
	}

	private UIElement NameRow(string label, string detail, string fieldName, string buttonName, Action<string> act, string? buttonText = null)
	{
		// The editor holds the action, the detail text, the field and the row's detail line; the
		// button click, key presses and text changes all go to it.
		var editor = new InlineEditor { act = act, detail = detail };
		editor.field = new TextBox { Style = StyleOf("Field"), Width = 180, MaxLength = 40, VerticalAlignment = VerticalAlignment.Center };
		AutomationProperties.SetName(editor.field, fieldName);
		// buttonText only changes the visible caption; the automation name set below is always
		// buttonName.
		var button = PrimaryButton(buttonText ?? buttonName, "Button.Primary");
		button.Margin = new Thickness(8, 0, 0, 0);
		var controls = new StackPanel { Orientation = Orientation.Horizontal };
		controls.Children.Add(editor.field);
		controls.Children.Add(button);
		var row = Row(label, editor.detail, controls, false);
		AutomationProperties.SetName(button, buttonName);
		// DetailOf pulls the row's detail TextBlock out so the editor can write messages into the
		// row.
		editor.line = DetailOf(row);
		button.Click += editor.OnSubmitClick;
		editor.field.KeyDown += editor.OnKeyDown;
		editor.field.TextChanged += editor.OnTextChanged;
		return row;
	}

	private UIElement ImportRow(string buttonName, string detail, string extension, Func<string, string> act, Action refresh)
	{
		var button = PrimaryButton("Import...", "Button.Secondary");
		var row = Row("From a file", detail, button, false);
		AutomationProperties.SetName(button, buttonName);
		var line = DetailOf(row);
		button.Click += (_, _) =>
		{
			var picked = PickImportFile(extension);
			// A cancelled pick does nothing and leaves the detail line as it was.
			if (picked == null) { return; }
			// Only InvalidDataException is caught, and its message replaces the detail text;
			// refresh runs only when the import succeeds, and other exceptions leave the handler.
			try
			{
				line.Text = "Added \"" + act(picked) + "\".";
				refresh();
			}
			catch (System.IO.InvalidDataException error) { line.Text = error.Message; }
		};
		return row;
	}

	private Button Link(string text, string name)
	{
		var link = new Button { Style = StyleOf("Button.Back") };
		link.Content = text;
		AutomationProperties.SetName(link, name);
		return link;
	}

	private static StackPanel Links(params Button[] links)
	{
		var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-4, 4, 0, 0) };
		foreach (var link in links) { panel.Children.Add(link); }
		return panel;
	}

	/// <summary>
	/// Lays cells out in three columns. i=0 gives (0,0,6,0), i=4 gives (6,12,6,0) and i=5 gives
	/// (6,12,0,0), so the outer edges get no side gap and every row after the first gets a 12 top
	/// gap.
	/// </summary>
	private static Thickness CellMargin(int i) =>
		new Thickness(i % 3 == 0 ? 0 : 6, i < 3 ? 0 : 12, i % 3 == 2 ? 0 : 6, 0);

	private TextBlock Note()
	{
		var note = Text("", "Text.Detail");
		note.Margin = new Thickness(2, 10, 0, 0);
		// Notes start empty and collapsed; Show reveals them.
		note.Visibility = Visibility.Collapsed;
		return note;
	}

	private static void Show(TextBlock note, string? text)
	{
		note.Text = text ?? "";
		// Only null hides the note; an empty string leaves it visible but blank.
		note.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
	}

	private AppWindows.FrameworkElement BuildStylesView()
	{
		// buildingStyles is true only while StylesView runs, and the finally clears it even if
		// building throws.
		buildingStyles = true;
		try { return StylesView(); }
		finally { buildingStyles = false; }
	}

	/// <summary>The Pro settings shown while the user looks: the stored ones, or a Pro copy of them.</summary>
	private ModelSettings StyleSettings => proPreview ?? Runs(store.Current);

	private void BeginProPreview()
	{
		// Only the free build previews, and a call made while a preview is active does nothing.
		if (!free || proPreview != null) { return; }
		// StyleSettings returns this limited copy in place of Runs(store.Current) until
		// EndProPreview clears it.
		proPreview = Edition.Limit(store.Current);
		hideUndo?.Invoke();
		showProPreview?.Invoke();
		// Sync and then PreviewStyles redraw the controls and the preview from the preview
		// settings.
		Sync(store.Current);
		PreviewStyles();
	}

	private void EndProPreview()
	{
		// Does nothing when no preview is active.
		if (proPreview == null) { return; }
		// Holding syncing true across the reset marks these control changes as the window's own
		// for any handler that checks it; the earlier value is restored in finally, so a nested
		// call leaves an outer sync in place.
		var suppressed = syncing;
		syncing = true;
		try
		{
			// Every style popup is closed before the preview settings go away.
			foreach (var popup in stylePopups) { ShowPopup(popup, false); }
			Keyboard.ClearFocus();
			proPreview = null;
			styleScope = null;
			// scopeBox must already exist; resetting it to the first item matches styleScope being
			// cleared just above.
			scopeBox!.SelectedIndex = 0;
			hideUndo?.Invoke();
			showProPreview?.Invoke();
			Sync(store.Current);
			PreviewStyles();
		}
		finally { syncing = suppressed; }
	}

	private void ShowInlineProPreview()
	{
		if (inlineProPreview != null)
		{
			// The inline preview shows only while a Pro preview runs and the main Preview is not
			// visible.
			inlineProPreview.Visibility = proPreview != null && Preview.Visibility != Visibility.Visible
				? Visibility.Visible
				: Visibility.Collapsed;
		}
	}

	/// <summary>Whether the Reference lap page is polling for its status.</summary>
	internal bool ReferencePolling => referenceTimer.IsEnabled;

	private string? PickLapFileWithDialog()
	{
		var dialog = new OpenFileDialog { Title = "Garage 61 lap", Filter = "Garage 61 lap (*.csv)|*.csv" };
		return dialog.ShowDialog(this) == true ? dialog.FileName : null;
	}

	/// <summary>
	/// The row's summary reads "Pro" in the free build and is otherwise built by ReferenceSummary;
	/// the row is also kept in referenceOpen.
	/// </summary>
	private UIElement ReferenceOpenRow() =>
		referenceOpen = NavRow("Reference lap and brake cues", null,
			s => free ? "Pro" : ReferenceSummary(s.Reference),
			() => Select(ReferencePage));

	/// <summary>
	/// The row is kept in referenceGraphOpen so the back link can return focus to it.
	/// </summary>
	private UIElement ReferenceGraphOpenRow() =>
		referenceGraphOpen = NavRow("Size, style and graph", null,
			s => Locked(WidgetKind.ReferenceGraph) ? "Pro" : "",
			() =>
			{
				ShowPage(ReferenceGraphPage);
				FocusSoon(referenceGraphBack);
			});

	private AppWindows.FrameworkElement ReferenceGraphView()
	{
		var page = WidgetPage(WidgetKind.ReferenceGraph);
		// The opener is passed as a lambda, so referenceGraphOpen is read at click time rather
		// than when the page is built.
		referenceGraphBack = BackLink(page, ReferenceGraphPage, () => referenceGraphOpen);
		return page;
	}

	private Button BackLink(AppWindows.FrameworkElement page, string sub, Func<Control> opener)
	{
		// SubPages maps the sub-page to its parent; a missing key throws KeyNotFoundException.
		var parent = SubPages[sub];
		var label = NavLabel(parent);
		var back = new Button
		{
			Style = StyleOf("Button.Back"),
			Content = "‹ " + label,
			HorizontalAlignment = HorizontalAlignment.Left,
			Margin = new Thickness(-4, -3, 0, 6)
		};
		AutomationProperties.SetName(back, "Back to " + label);
		// Going back shows the parent page and then moves focus to the control that opened the
		// sub-page.
		back.Click += (_, _) =>
		{
			ShowPage(parent);
			FocusSoon(opener());
		};
		((StackPanel)((Grid)page).Children[0]).Children.Insert(0, back);
		return back;
	}

	/// <summary>
	/// Array.IndexOf gives -1 for a lap not in ReferenceLaps, and Math.Max turns that into the
	/// first name.
	/// </summary>
	private static string ReferenceSummary(ReferenceOptions o) =>
		ReferenceLapNames[Math.Max(0, Array.IndexOf(ReferenceLaps, o.Lap))] + ". Brake cues " + (o.Cues ? "on" : "off") + ".";

	private void FocusSoon(Control? target)
	{
		if (target != null)
		{
			// The focus call is queued at Input priority, so work of higher priority, such as
			// layout and rendering of a page just shown, runs before it.
			Dispatcher.BeginInvoke(new Func<bool>(() => target.Focus()), DispatcherPriority.Input);
		}
	}

	private void StartReferenceStatus()
	{
		// Refreshes the status once straight away; after that the timer's ticks keep it current.
		refreshReference?.Invoke();
		referenceTimer.Start();
	}

	/// <summary>Pro's Reference lap: which lap to drive towards, how the beeps behave, where to find Garage 61, and a second graph.</summary>
	private AppWindows.FrameworkElement ReferenceLapPage()
	{
		var context = new ReferenceLapContext { owner = this };
		context.line = Text("", "Text.Detail");
		context.race = Text("This is a race: the cues play only with Also in races on.", "Text.Detail");
		// Garage61Row returns the row and a status callback, and the callback is stored in the
		// context so status updates reach the Remove button.
		var (garage61, showGarage61) = Garage61Row();
		context.showGarage61 = showGarage61;
		Bind(context.UpdateReference);
		// The same UpdateFromStore is exposed as refreshReference for StartReferenceStatus, while
		// timer ticks go through OnRefreshRequested.
		context.refresh = context.UpdateFromStore;
		refreshReference = context.refresh;
		referenceTimer.Tick += context.OnRefreshRequested;
		var play = playCueTest;
		// The Play test row is added only when playCueTest is set.
		var test = play == null ? Array.Empty<UIElement>() : new UIElement[] { PlayTestRow(play) };
		// brakeSound is built here but placed further down, under the IsCuesWithBrakeTone reveal.
		var brakeSound = ValueRow<string>("Brake sound", null, ReferenceOptions.Sounds, ReferenceOptions.Sounds,
			DashBindings.Instance.GetBrakeSound, DashBindings.Instance.SetBrakeSound);

		var compare = ValueRow<string>("Compare with", null, ReferenceLapNames, ReferenceLaps,
			DashBindings.Instance.GetReferenceLap, DashBindings.Instance.SetReferenceLap);
		var lapStatus = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		lapStatus.Children.Add(context.line);
		lapStatus.Children.Add(context.race);
		var lapGroup = Group("Lap", compare, RowBox(lapStatus));
		var garageGroup = Group("Garage 61", garage61);

		var cues = new List<UIElement>
		{
			SwitchRow("Play brake cues", "Beeps count you down to each braking point of the lap above.",
				DashBindings.Instance.GetReferenceCues, DashBindings.Instance.SetReferenceCues)
		};
		cues.AddRange(Reveal(DashBindings.Instance.GetReferenceCuesFlag, new UIElement[]
		{
			ValueRow<int>("Beeps before braking", null, Counts[..3], new[] { 1, 2, 3 },
				DashBindings.Instance.GetReferenceBeeps, DashBindings.Instance.SetReferenceBeeps),
			SliderRow("First beep", 0.5, 3, DashBindings.Instance.GetReferenceLead, DashBindings.Instance.SetReferenceLead,
				0.1, 1, DashBindings.Instance.FormatLeadSeconds, "How long before the braking point."),
			SwitchRow("Tone at the braking point", "A higher tone where the reference lap starts braking.",
				DashBindings.Instance.GetReferenceBrakeTone, DashBindings.Instance.SetReferenceBrakeTone),
			ValueRow<string>("Countdown sound", null, ReferenceOptions.Sounds, ReferenceOptions.Sounds,
				DashBindings.Instance.GetReferenceBeepSound, DashBindings.Instance.SetReferenceBeepSound)
		}));
		cues.AddRange(Reveal(DashBindings.Instance.IsCuesWithBrakeTone, new UIElement[] { brakeSound }));
		var output = new List<UIElement>
		{
			SliderRow("Volume", 0, 100, DashBindings.Instance.GetReferenceVolume, DashBindings.Instance.SetReferenceVolume, 1, 100, null, null)
		};
		// Ranges from 0 to 300 ms in steps of 10.
		output.Add(SliderRow("Sound delay", 0, 300, DashBindings.Instance.GetReferenceDelayMs, DashBindings.Instance.SetReferenceDelayMs,
			10, 1, DashBindings.Instance.FormatDelayMs, "Raise it if the beeps come late, for example on a wireless headset."));
		output.Add(SwitchRow("Also in races", "Off: practice, qualifying and testing only.",
			DashBindings.Instance.GetReferenceInRaces, DashBindings.Instance.SetReferenceInRaces));
		output.AddRange(test);
		// Volume, delay, races and the optional test row all sit under the IsCuesOn reveal.
		cues.AddRange(Reveal(DashBindings.Instance.IsCuesOn, output.ToArray()));
		var cuesGroup = Group("Brake cues", cues.ToArray());

		// In the free build ProOnly greys this switch instead of hiding it.
		var graphGroup = Group("Reference graph",
			ProOnly(SwitchRow("Reference graph", "A second graph with only the reference lap's inputs, at the spot where you are now.",
				context.IsReferenceGraphEnabled, DashBindings.Instance.SetReferenceGraphEnabled)),
			ReferenceGraphOpenRow());
		return Page("Reference lap", "The lap you compare with, the beeps that count you down to its braking points, and its own graph.",
			lapGroup, garageGroup, cuesGroup, graphGroup);
	}

	private UIElement PlayTestRow(Action<ReferenceOptions> play)
	{
		var button = PrimaryButton("Play test", "Button.Secondary");
		// The test plays the stored Reference options from store.Current, not any Pro preview
		// copy.
		button.Click += (_, _) => play(store.Current.Reference);
		return Row("Test", "One countdown with these settings.", button, false);
	}

	private ValueTuple<UIElement, Action<ReferenceStatus>> Garage61Row()
	{
		var context = new Garage61Context { window = this };
		var choose = PrimaryButton("Choose file...", "Button.Secondary");
		context.remove = PrimaryButton("Remove", "Button.Secondary");
		context.remove.Margin = new Thickness(8, 0, 0, 0);
		var buttons = new StackPanel { Orientation = Orientation.Horizontal };
		buttons.Children.Add(choose); buttons.Children.Add(context.remove);
		context.buttons = buttons;
		var row = Row("Garage 61 lap", Garage61Help, context.buttons, false);
		context.detail = DetailOf(row);
		// The context starts idle, with the Choose and Remove clicks going to its handlers.
		context.busy = false;
		choose.Click += context.OnImportClicked;
		context.remove.Click += context.OnRemoveClicked;
		return ValueTuple.Create<UIElement, Action<ReferenceStatus>>(row, context.UpdateRemoveButton);
	}

	/// <summary>A lap time counts only when it is finite and positive.</summary>
	private static bool HasTime(float seconds) => float.IsFinite(seconds) && seconds > 0;

	private static string ReferenceLine(ReferenceStatus now, ReferenceOptions o)
	{
		// Outside a session this message is returned whatever lap is chosen.
		if (!now.InSession) { return "Not in a session. The lap loads when you drive."; }
		// Any lap name other than the three listed falls back to AllTime, and the two switches
		// below use the same default.
		var seconds = o.Lap switch
		{
			"Session" => now.Session,
			"ClassBest" => now.ClassBest,
			"Garage61" => now.Garage61,
			_ => now.AllTime
		};
		if (!HasTime(seconds)) { return o.Lap switch
		{
			"Session" => "No clean lap this session yet.",
			"ClassBest" => "No clean lap by another driver in your car yet.",
			"Garage61" => "No Garage 61 lap for this car and track yet.",
			_ => "No clean lap with this car on this track yet."
		}; }
		// Seconds are rounded to whole milliseconds: 83.4567 becomes 83457.
		var time = LapTiming.RaceTextFormatter.FormatLapTime((int)Math.Round(seconds * 1000d), default(TwitchAuth.DisplayFormat));
		// Zero or fewer gives "no braking points found", 1 gives "1 braking point" and 12 gives
		// "12 braking points".
		var points = now.BrakePoints <= 0 ? "no braking points found" : now.BrakePoints == 1 ? "1 braking point" : now.BrakePoints.ToString(CultureInfo.InvariantCulture) + " braking points";
		// ClassBest adds the driver's name and an estimation note only when a name is known;
		// otherwise it reads as the user's own lap.
		return o.Lap switch
		{
			"Session" => "Your best this session: " + time + " · " + points,
			"ClassBest" when !string.IsNullOrEmpty(now.ClassBestDriver)
				=> now.ClassBestDriver + ": " + time + " · " + points + ". Braking points estimated from speed.",
			"ClassBest" => "Yours: " + time + " · " + points,
			"Garage61" => (string.IsNullOrEmpty(now.Garage61Label) ? "Garage 61" : "Garage 61, " + now.Garage61Label) + ": " + time + " · " + points,
			_ => "Your best ever: " + time + " · " + points
		};
	}

	internal void TakeStyleBaseline()
	{
		// Snapshots the current style so later edits can be compared against it.
		styleBaseline = SavedStyle.Of(store.Current);
		showStyleLine?.Invoke();
	}

	/// <summary>Whether the widget has a look of its own.</summary>
	internal static bool OwnLook(ModelSettings s, WidgetKind kind) => s.Widgets.Get(kind).LookChanges != null;

	/// <summary>Opens the Styles page with the pickers scoped to one widget.</summary>
	internal void StyleWidget(WidgetKind kind)
	{
		// The Styles page opens in both builds; only the paid build scopes the pickers.
		Select(StylesPage);
		if (free) { return; }
		// Single throws if the kind is missing from scopes or appears more than once.
		var item = scopes.Single(c => c.Item1 == kind).Item2;
		// Selecting the same item again raises nothing, so the data behind the pickers has to move in the same breath.
		if (ReferenceEquals(scopeBox!.SelectedItem, item)) { ScopeTo(kind); return; }
		// A different item goes through the ComboBox's own selection change.
		scopeBox.SelectedItem = item;
	}

	private void PreviewStyles()
	{
		// While a Pro preview runs, its hint replaces the page's usual one.
		var hint = proPreview != null ? ProPreviewHint : PreviewHint(StylesPage);
		Preview.Show(styleScope ?? StylesWidget, hint, false);
		inlineProPreview?.Show(styleScope ?? StylesWidget, hint, false);
	}

	private void ScopeTo(WidgetKind? kind)
	{
		styleScope = kind;
		// A null kind clears the scope but leaves StylesWidget at the last chosen widget.
		if (kind is { } chosen) { StylesWidget = chosen; }
		Sync(store.Current);
		// The preview is redrawn only if the Styles page has been built and is the one in the
		// scroller.
		if (pages.TryGetValue(StylesPage, out var page) && ReferenceEquals(Scroller!.Content, page)) { PreviewStyles(); }
	}
}
