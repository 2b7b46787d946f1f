/*
 * Builds each profile's tile with its link line and a name editor, and handles switching,
 * renaming, exporting and deleting that profile. CreateTile creates one ProfileRow per tile,
 * stores the row's name, panels and field on it, and wires every button and field event to that
 * row's handlers. Switch, export and delete go through the grid's RunAction, while rename catches
 * InvalidDataException itself so it can mark the field. The rename field and InlineEditor both
 * clear their red border on the next text change, so an error mark lasts only until the user edits
 * again.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace RaceOverlay.App;

public partial class MainWindow
{
    private sealed partial class ProfileGrid
    {
        // The row's own parts: the tile, its link line, and the name editor that swaps in for the links.
        internal FrameworkElement CreateTile(string name, int index)
        {
            // The row keeps the name passed in here, and rename, export and delete all act on that
            // name.
            ProfileRow row = new() { Owner = this, name = name };
            RadioButton radio = new()
            {
                Style = Owner.StyleOf("StyleTile"),
                GroupName = "profiles",
            };
            StackPanel text = new();
            text.Margin = new Thickness(12, 10, 12, 10);
            text.Children.Add(Owner.Text(name, "Text.TileTitle"));
            radio.Content = text;
            AutomationProperties.SetName(radio, name);
            // Checks made while the grid's filling flag is set are ignored in OnTileChecked, so
            // only a click switches profiles.
            radio.Checked += row.OnTileChecked;
            Button rename = Owner.Link("Rename", "Rename " + name);
            Button export = Owner.Link("Export...", "Export " + name);
            Button delete = Owner.Link("Delete", "Delete " + name);
            // This link line and the editor below are swapped by SetEditing, so only one of them
            // shows at a time.
            row.links = Links(rename, export, delete);
            // MaxLength only limits typing to 40 characters; Rename still decides whether the text
            // is accepted.
            row.field = new TextBox
            {
                Style = Owner.StyleOf("Field"),
                MaxLength = 40,
                Margin = new Thickness(0, 6, 0, 0),
            };
            AutomationProperties.SetName(row.field, "New name for " + name);
            Button save = Owner.Link("Save", "Save name of " + name);
            Button cancel = Owner.Link("Cancel", "Cancel renaming " + name);
            StackPanel editor = new();
            editor.Visibility = Visibility.Collapsed;
            editor.Children.Add(row.field);
            editor.Children.Add(Links(save, cancel));
            row.editor = editor;
            rename.Click += row.BeginRename;
            save.Click += row.OnSaveClick;
            cancel.Click += row.OnCancelClick;
            row.field.TextChanged += row.OnNameChanged;
            row.field.KeyDown += row.OnNameKeyDown;
            export.Click += row.OnExportClick;
            delete.Click += row.OnDeleteClick;
            // Keyed by name, so a second tile with the same name replaces the earlier entry.
            cells[name] = (radio, delete);
            StackPanel cell = new();
            cell.Margin = CellMargin(index);
            cell.Children.Add(radio);
            cell.Children.Add(row.links);
            cell.Children.Add(row.editor);
            return cell;
        }

        internal void OnSettingsChanged(Settings s)
        {
            // Only a change of active profile rebuilds the tiles; other settings changes leave
            // them as they are.
            if (s.Profile != shownActive)
            {
                Refresh();
            }
        }

        internal void CreateProfile(string text)
        {
            Owner.profiles.Create(text);
            // Taken after creation, the same way Activate takes it after a switch.
            Owner.TakeStyleBaseline();
        }

        internal string ImportProfile(string file) => Owner.profiles.Import(file);
    }

    // One row per profile: the switch click, the name editor swapping in for the link line, export and delete.
    private sealed class ProfileRow
    {
        public string name;
        public StackPanel editor;
        public StackPanel links;
        public TextBox field;
        public ProfileGrid Owner;

        internal void OnTileChecked(object sender, RoutedEventArgs e)
        {
            if (Owner.filling)
            {
                return;
            }
            // While Edit layout is on, the switch is refused by throwing inside RunAction, so the
            // refusal is reported the same way as any failed action.
            if (Owner.Owner.EditButton.IsChecked == true)
            {
                Owner.RunAction(() => throw new InvalidDataException("Leave Edit layout first."), null);
                return;
            }
            Owner.RunAction(Activate, null);
        }

        internal void Activate()
        {
            Owner.Owner.profiles.Switch(name);
            Owner.Owner.TakeStyleBaseline();
        }

        internal void SetEditing(bool on)
        {
            editor.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            links.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Only InvalidDataException is caught; the editor stays open with the text kept, so the
        /// user can correct it.
        /// </summary>
        internal void CommitRename()
        {
            try
            {
                Owner.Owner.profiles.Rename(name, field.Text);
                Owner.ShowMessage(null);
                SetEditing(false);
                Owner.Refresh();
            }
            catch (InvalidDataException error)
            {
                // OnNameChanged clears this red border at the next keystroke.
                field.SetResourceReference(Control.BorderBrushProperty, "Danger");
                Owner.ShowMessage(error.Message);
            }
        }

        internal void BeginRename(object sender, RoutedEventArgs e)
        {
            // Starting from the current name, fully selected, lets typing replace it outright.
            field.Text = name;
            SetEditing(true);
            field.Focus();
            field.SelectAll();
        }

        internal void OnSaveClick(object sender, RoutedEventArgs e) => CommitRename();

        internal void OnCancelClick(object sender, RoutedEventArgs e)
        {
            SetEditing(false);
            Owner.ShowMessage(null);
        }

        internal void OnNameChanged(object sender, TextChangedEventArgs e) => field.ClearValue(Control.BorderBrushProperty);

        internal void OnNameKeyDown(object sender, KeyEventArgs e)
        {
            // Enter saves and Escape cancels, and both mark the key handled; every other key
            // returns early and passes through.
            if (e.Key == Key.Enter)
            {
                CommitRename();
            }
            else if (e.Key == Key.Escape)
            {
                SetEditing(false);
                Owner.ShowMessage(null);
            }
            else
            {
                return;
            }
            e.Handled = true;
        }

        internal void OnExportClick(object sender, RoutedEventArgs e)
        {
            // A null from PickExportFile skips the export; the success message shows only the file
            // name, not the full path.
            if (Owner.Owner.PickExportFile(name, Profiles.ProfileExtension) is { } file)
            {
                Owner.RunAction(() => Owner.Owner.profiles.Export(name, file), $"Exported to {Path.GetFileName(file)}.");
            }
        }

        internal void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            // The delete runs only after the user confirms the prompt.
            if (Owner.Owner.Confirm($"Delete the profile \"{name}\"? This can't be undone."))
            {
                Owner.RunAction(DeleteProfile, null);
            }
        }

        internal void DeleteProfile() => Owner.Owner.profiles.Delete(name);
    }

    // A text field that hands its text on; a rejected value marks the field and shows why on the line beneath.
    private sealed class InlineEditor
    {
        public Action<string> act;
        public TextBox field;
        public TextBlock line;
        public string detail;

        /// <summary>
        /// On success the field is emptied and the line returns to its detail text; on rejection
        /// the text stays for correction.
        /// </summary>
        internal void Submit()
        {
            try
            {
                act(field.Text);
                field.Text = "";
                line.Text = detail;
            }
            catch (InvalidDataException error)
            {
                field.SetResourceReference(Control.BorderBrushProperty, "Danger");
                line.Text = error.Message;
            }
        }

        internal void OnSubmitClick(object sender, RoutedEventArgs e) => Submit();

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }
            Submit();
            e.Handled = true;
        }

        /// <summary>
        /// Any edit drops the error mark and puts the detail text back in place of the message.
        /// </summary>
        internal void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            field.ClearValue(Control.BorderBrushProperty);
            line.Text = detail;
        }
    }
}
