/*
 * Lists every person saved in UserNotesService, one row per saved nick and network, and acts on
 * the selected row. Reload builds the complete row set into _rows and refreshes the network
 * picker. ShowRows then narrows _rows by the picker and the find words and sets the result as the
 * list's ItemsSource; Export reads that list back, so the file matches what is shown. FindNetwork
 * matches rows to networks in the main list, and the window reloads whenever the service raises
 * NotesChanged until it closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

/// <summary>
/// People &amp; Notes: the people saved in UserNotesService (a note, a clock difference, a birthday or
/// identity details), showing whether each is on a channel with you right now on a connected
/// network, narrowed by the find box and the network list. Add Person saves someone new on a
/// chosen network; Edit User Details (or a double-click) opens the person's details; Add Nick adds
/// another nickname; WHOIS and User Card look the person up on their network; Export visible writes
/// the shown rows to CSV; Remove Person forgets the person.
/// </summary>
public sealed class UserContactsWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly ListView _list = new();
    private readonly TextBox _filter = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly ComboBox _network = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Holds the unfiltered rows from the last Reload; ShowRows only filters this list, so a filter
    /// change does not read the service again.
    /// </summary>
    private List<ContactRow> _rows = new();
    /// <summary>
    /// First entry of the network picker; choosing it turns off network filtering in ShowRows.
    /// </summary>
    private const string AllNetworks = "All networks";

    /// <summary>
    /// NetworkHost keeps the stored key, so actions can still reach the service when Network shows
    /// a profile name instead.
    /// </summary>
    private sealed record ContactRow(string Nick, string Network, string Online, string Birthday, string LocalTime, string Note, string Aliases, string NetworkHost);

    public UserContactsWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        CodeBuiltWindow.Frame(this, "People & Notes", 1000, 560, 600, 320);

        _list.View = CodeBuiltWindow.Columns(
            ("Nick", nameof(ContactRow.Nick), 140.0), ("Network", nameof(ContactRow.Network), 150.0),
            ("Online", nameof(ContactRow.Online), 60.0), ("Birthday", nameof(ContactRow.Birthday), 130.0),
            ("Their time", nameof(ContactRow.LocalTime), 150.0), ("Note", nameof(ContactRow.Note), 240.0),
            ("Other nicks", nameof(ContactRow.Aliases), 140.0));

        var add = CodeBuiltWindow.RowButton("Add Person...", 90);
        add.Click += (_, _) => AddPerson();
        var edit = CodeBuiltWindow.RowButton("Edit User Details...", 120);
        edit.Click += (_, _) => EditSelected();
        var addNick = CodeBuiltWindow.RowButton("Add Nick...");
        addNick.Click += (_, _) => AddNick();
        var whois = CodeBuiltWindow.RowButton("WHOIS");
        whois.Click += (_, _) => WhoisSelected();
        var card = CodeBuiltWindow.RowButton("User Card");
        card.Click += (_, _) => OpenUserCard();
        var export = CodeBuiltWindow.RowButton("Export visible...", 100);
        export.Click += (_, _) => ExportVisible();
        var delete = CodeBuiltWindow.RowButton("Remove Person", 100);
        delete.Click += (_, _) => DeleteSelected();
        var bar = CodeBuiltWindow.ButtonRow(8, add, edit, addNick, whois, card, export, delete, CodeBuiltWindow.CloseButton(this));
        var top = CodeBuiltWindow.SideBySide(_filter, new GridLength(1, GridUnitType.Star), _network, new GridLength(200));
        Content = CodeBuiltWindow.Docked(new UIElement[] { top }, new UIElement[] { bar, _status }, _list);

        _filter.TextChanged += (_, _) => ShowRows();
        _network.SelectionChanged += (_, _) => ShowRows();
        _list.MouseDoubleClick += (_, _) => EditSelected();
        // BeginInvoke queues Reload on this window's dispatcher, so it runs on the UI thread
        // whichever thread raises NotesChanged.
        Action changed = () => Dispatcher.BeginInvoke(new Action(Reload));
        UserNotesService.Instance.NotesChanged += changed;
        // Without this, the singleton service would keep a reference to the closed window through
        // the handler and go on reloading it.
        Closed += (_, _) => UserNotesService.Instance.NotesChanged -= changed;
        WindowPlacementService.Attach(this, "UserContacts");
        Reload();
    }

    /// <summary>
    /// A saved key matches a network either by the profile's host or by the key UserNotesService
    /// derives from the profile. The first match across all groups wins, and null means the
    /// person's network is not in the main list.
    /// </summary>
    private NetworkViewModel? FindNetwork(string networkHost)
        => _viewModel.NetworkGroups.SelectMany(g => g.Networks)
            .FirstOrDefault(n => string.Equals(n.Profile.Host, networkHost, StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(UserNotesService.NetworkKey(n.Profile), networkHost, StringComparison.OrdinalIgnoreCase));

    /// <summary>Reads every saved person and the networks they are saved on, then shows the rows the filters let through.</summary>
    private void Reload()
    {
        var notes = UserNotesService.Instance;
        _rows = notes.GetAllNotes()
            .Select(note =>
            {
                var network = FindNetwork(note.NetworkHost);
                // Online means the nick shares a channel with you on a connected network.
                bool online = network is not null && network.State == TorreTia.Core.ConnectionState.Connected
                    && network.Client.Channels.Values.Any(c => c.Users.ContainsKey(note.Nick));
                // When no network matches, the raw saved key stands in for the network name, so
                // such rows still get their own entry in the picker.
                return new ContactRow(
                    note.Nick,
                    network?.Profile.Name ?? note.NetworkHost,
                    online ? "yes" : "",
                    notes.GetBirthdayDisplay(note.NetworkHost, note.Nick) ?? "",
                    notes.GetLocalTimeDisplay(note.NetworkHost, note.Nick) ?? "",
                    (note.Text ?? "").ReplaceLineEndings(" "),
                    string.Join(" ", note.ManualAliases),
                    note.NetworkHost);
            })
            .ToList();
        // One picker entry per network name ignoring case, sorted, with AllNetworks first; rows on
        // netA, NETA and netB give All networks, then one of netA/NETA (whichever came first),
        // then netB.
        var networks = _rows.Select(row => row.Network).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).Prepend(AllNetworks).ToList();
        // The picker is replaced only when its entries change, so a routine reload keeps the
        // user's choice; a choice that no longer has rows falls back to AllNetworks.
        if (!networks.SequenceEqual(_network.Items.Cast<string>()))
        {
            var chosen = _network.SelectedItem as string;
            _network.ItemsSource = networks;
            _network.SelectedItem = chosen is not null && networks.Contains(chosen) ? chosen : AllNetworks;
        }
        ShowRows();
    }

    private void ShowRows()
    {
        var terms = CodeBuiltWindow.FilterWords(_filter);
        var network = _network.SelectedItem as string ?? AllNetworks;
        // A row passes when the picker allows its network and every find word appears in its nick,
        // network, note or other nicks.
        var rows = _rows
            .Where(row => (network == AllNetworks || string.Equals(row.Network, network, StringComparison.OrdinalIgnoreCase))
                          && CodeBuiltWindow.HasAllWords($"{row.Nick} {row.Network} {row.Note} {row.Aliases}", terms))
            .ToList();
        _list.ItemsSource = rows;
        _status.Text = $"{rows.Count} saved {(rows.Count == 1 ? "person" : "people")}";
    }

    /// <summary>Asks for the network (the one the list shows, when one is chosen) and the nick, then opens their details to fill in.</summary>
    private void AddPerson()
    {
        var networks = _viewModel.NetworkGroups.SelectMany(g => g.Networks).ToList();
        // People are keyed by network, so with no configured network there is nothing to save them
        // on.
        if (networks.Count == 0)
        {
            _status.Text = "Add a network first; people are saved per network.";
            return;
        }
        var pick = new SelectionPromptWindow("Add Person", "The network to save the person on:", networks.Select(n => n.Profile.Name), _network.SelectedItem as string) { Owner = this };
        if (pick.ShowDialog() != true) return;
        var prompt = new SimplePromptWindow("Add Person", "Their nickname:", "") { Owner = this };
        if (prompt.ShowDialog() != true || prompt.Value.Trim().Length == 0) return;
        // The picked name is mapped back to a network by exact name; if two networks share a name,
        // the first one is used.
        var network = networks.First(n => n.Profile.Name == pick.SelectedValue);
        // The person is not written here; UserNoteWindow does the saving, and nothing in this
        // method reloads the rows.
        new UserNoteWindow(UserNotesService.NetworkKey(network.Profile), prompt.Value.Trim(), network) { Owner = this }.ShowDialog();
    }

    private void EditSelected()
    {
        if (_list.SelectedItem is not ContactRow row) return;
        new UserNoteWindow(row.NetworkHost, row.Nick, FindNetwork(row.NetworkHost)) { Owner = this }.ShowDialog();
    }

    /// <summary>Adds another nickname to the selected person's known aliases, keeping their other details.</summary>
    private void AddNick()
    {
        if (_list.SelectedItem is not ContactRow row) return;
        var prompt = new SimplePromptWindow("Add Nick", $"Another nickname {row.Nick} uses on {row.Network}:", "") { Owner = this };
        if (prompt.ShowDialog() != true || prompt.Value.Trim().Length == 0) return;
        var notes = UserNotesService.Instance;
        // The stored person is read again rather than taken from the row, so their other identity
        // details are passed back unchanged; if the person has gone meanwhile, nothing is written.
        var person = notes.GetSavedPerson(row.NetworkHost, row.Nick);
        if (person is null) return;
        if (!notes.SetManualDetails(row.NetworkHost, row.Nick, person.ManualIdent, person.ManualHost, person.ManualAccount, person.ManualRealName,
                person.ManualAliases.Append(prompt.Value.Trim())))
            _status.Text = "TorreTia could not save the change to disk.";
    }

    private void WhoisSelected()
    {
        if (_list.SelectedItem is not ContactRow row) return;
        // The property pattern needs a network from the main list that is also Connected; a
        // missing network and a disconnected one get the same message.
        if (FindNetwork(row.NetworkHost) is not { State: TorreTia.Core.ConnectionState.Connected } network)
        {
            _status.Text = $"Connect to {row.Network} to WHOIS {row.Nick}.";
            return;
        }
        network.WhoisAgain(row.Nick, network.WhoisBuffer);
        _status.Text = $"WHOIS for {row.Nick} sent on {network.Profile.Name}.";
    }

    private void OpenUserCard()
    {
        if (_list.SelectedItem is not ContactRow row) return;
        // The User Card needs a network from the main list but not a live connection.
        if (FindNetwork(row.NetworkHost) is { } network)
            new UserHistoryWindow(network, row.Nick) { Owner = this }.Show();
        else
            _status.Text = $"{row.Network} is not one of your networks, so TorreTia has no User Card for {row.Nick} there.";
    }

    /// <summary>Writes the rows the find box and network list let through to a CSV file.</summary>
    private void ExportVisible()
    {
        // ItemsSource is the list ShowRows built, so only rows currently passing the filters are
        // exported; when there are none, no dialog appears.
        if (_list.ItemsSource is not List<ContactRow> rows || rows.Count == 0) return;
        var dialog = new SaveFileDialog { Title = "Export visible people", Filter = "CSV files (*.csv)|*.csv", FileName = "TorreTia-People.csv", OverwritePrompt = true };
        if (dialog.ShowDialog(this) != true) return;
        var csv = new StringBuilder("Nick,Network,Online,Birthday,Their time,Note,Other nicks\r\n");
        foreach (var row in rows)
        {
            // Columns follow the header's order, and each field goes through the shared CSV
            // quoting helper; the hidden NetworkHost is not written.
            csv.AppendJoin(",", new[] { row.Nick, row.Network, row.Online, row.Birthday, row.LocalTime, row.Note, row.Aliases }.Select(DccSecurityCentreWindow.QuoteCsv));
            csv.Append("\r\n");
        }
        // Only IOException and UnauthorizedAccessException are caught and shown in the status
        // line; other exceptions pass on to the caller.
        try
        {
            // UTF8Encoding(true) writes a byte-order mark, which helps spreadsheet programs
            // recognise the file as UTF-8.
            File.WriteAllText(dialog.FileName, csv.ToString(), new UTF8Encoding(true));
            _status.Text = $"Exported {rows.Count} {(rows.Count == 1 ? "person" : "people")}. The file holds your private notes; keep it somewhere you trust.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _status.Text = "Export failed: " + ex.Message;
        }
    }

    private void DeleteSelected()
    {
        if (_list.SelectedItem is not ContactRow row) return;
        if (MessageBox.Show(this, $"Forget everything saved about {row.Nick} on {row.Network}?", "People & Notes",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // The person is removed only after a Yes answer; this method does not take the row out of
        // the list itself.
        if (!UserNotesService.Instance.DeletePerson(row.NetworkHost, row.Nick))
            _status.Text = "TorreTia could not save the change to disk.";
    }
}
