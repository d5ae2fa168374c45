using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

/// <summary>
/// Lists the people saved in UserNotesService (a note, a clock difference, a birthday or identity
/// details), showing whether each is on a channel with you right now on a connected network.
/// Edit opens the person's note; Delete forgets the person.
/// </summary>
public sealed class UserContactsWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly ListView _list = new();
    private readonly TextBox _filter = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0) };

    private sealed record ContactRow(string Nick, string Network, string Online, string Birthday, string LocalTime, string Note, string NetworkHost);

    public UserContactsWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        CodeBuiltWindow.Frame(this, "Contacts", 900, 560, 560, 320);

        _list.View = CodeBuiltWindow.Columns(
            ("Nick", nameof(ContactRow.Nick), 140.0), ("Network", nameof(ContactRow.Network), 150.0),
            ("Online", nameof(ContactRow.Online), 60.0), ("Birthday", nameof(ContactRow.Birthday), 130.0),
            ("Their time", nameof(ContactRow.LocalTime), 150.0), ("Note", nameof(ContactRow.Note), 240.0));

        var edit = CodeBuiltWindow.RowButton("Edit note...", 90);
        edit.Click += (_, _) => EditSelected();
        var delete = CodeBuiltWindow.RowButton("Delete");
        delete.Click += (_, _) => DeleteSelected();
        var bar = CodeBuiltWindow.ButtonRow(8, edit, delete, CodeBuiltWindow.CloseButton(this));
        Content = CodeBuiltWindow.Docked(new UIElement[] { _filter }, new UIElement[] { bar, _status }, _list);

        _filter.TextChanged += (_, _) => Reload();
        _list.MouseDoubleClick += (_, _) => EditSelected();
        Action changed = () => Dispatcher.BeginInvoke(new Action(Reload));
        UserNotesService.Instance.NotesChanged += changed;
        Closed += (_, _) => UserNotesService.Instance.NotesChanged -= changed;
        WindowPlacementService.Attach(this, "UserContacts");
        Reload();
    }

    private NetworkViewModel? FindNetwork(string networkHost)
        => _viewModel.NetworkGroups.SelectMany(g => g.Networks)
            .FirstOrDefault(n => string.Equals(n.Profile.Host, networkHost, StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(UserNotesService.NetworkKey(n.Profile), networkHost, StringComparison.OrdinalIgnoreCase));

    private void Reload()
    {
        var notes = UserNotesService.Instance;
        var terms = CodeBuiltWindow.FilterWords(_filter);
        var rows = notes.GetAllNotes()
            .Select(note =>
            {
                var network = FindNetwork(note.NetworkHost);
                // Online means the nick shares a channel with you on a connected network.
                bool online = network is not null && network.State == TorreTia.Core.ConnectionState.Connected
                    && network.Client.Channels.Values.Any(c => c.Users.ContainsKey(note.Nick));
                return new ContactRow(
                    note.Nick,
                    network?.Profile.Name ?? note.NetworkHost,
                    online ? "yes" : "",
                    notes.GetBirthdayDisplay(note.NetworkHost, note.Nick) ?? "",
                    notes.GetLocalTimeDisplay(note.NetworkHost, note.Nick) ?? "",
                    (note.Text ?? "").ReplaceLineEndings(" "),
                    note.NetworkHost);
            })
            .Where(row => CodeBuiltWindow.HasAllWords($"{row.Nick} {row.Network} {row.Note}", terms))
            .ToList();
        _list.ItemsSource = rows;
        _status.Text = $"{rows.Count} saved {(rows.Count == 1 ? "person" : "people")}";
    }

    private void EditSelected()
    {
        if (_list.SelectedItem is not ContactRow row) return;
        new UserNoteWindow(row.NetworkHost, row.Nick, FindNetwork(row.NetworkHost)) { Owner = this }.ShowDialog();
    }

    private void DeleteSelected()
    {
        if (_list.SelectedItem is not ContactRow row) return;
        if (MessageBox.Show(this, $"Forget everything saved about {row.Nick} on {row.Network}?", "Contacts",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        if (!UserNotesService.Instance.DeletePerson(row.NetworkHost, row.Nick))
            _status.Text = "TorreTia could not save the change to disk.";
    }
}
