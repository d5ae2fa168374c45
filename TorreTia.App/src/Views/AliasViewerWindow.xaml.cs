/*
 * A WPF window that shows the network profile's KnownAliases dictionary (host key to nick list) as
 * a filterable grid and lets the user add, merge, remove and clear entries. Each edit button
 * copies the dictionary, changes the live dictionary in place, then calls the saveProfiles
 * delegate. If the save succeeds, the copy becomes the one-level undo state; if it fails, the copy
 * is written back. Typing in the search box is debounced by a dispatcher timer before the grid is
 * rebuilt, while ApplySearch and the constructor rebuild at once and select the matching host. The
 * window closes itself when the network raises Retired, and its Closed handler detaches that
 * event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

/// <summary>
/// One grid row: Host is the dictionary key, and Aliases is that key's nick list joined with ", ".
/// </summary>
public sealed record AliasRow(string Host, string Aliases);

public partial class AliasViewerWindow : Window
{
    /// <summary>
    /// Bound to the grid as its ItemsSource; Refresh empties and refills it on every rebuild.
    /// </summary>
    private readonly ObservableCollection<AliasRow> _displayed = new();
    private readonly NetworkViewModel _network;
    /// <summary>
    /// Persists the profiles; a false return makes the caller roll the live dictionary back.
    /// </summary>
    private readonly Func<bool> _saveProfiles;
    /// <summary>
    /// The dictionary as it stood before the last successfully saved change or undo; null until the
    /// first save succeeds, and dropped on close.
    /// </summary>
    private Dictionary<string, List<string>>? _undoSnapshot;
    private readonly DispatcherTimer _searchDebounceTimer;
    /// <summary>
    /// Set by the Closed handler so that timer ticks, searches and queued retire callbacks do
    /// nothing once the window is gone.
    /// </summary>
    private bool _isClosed;
    public AliasViewerWindow(NetworkViewModel network, Func<bool> saveProfiles, string? initialSearch = null)
    {
        _network = network;
        _saveProfiles = saveProfiles;
        // Every keystroke restarts this 180 ms timer, so typing "abc" quickly gives a single
        // rebuild 180 ms after the last key.
        _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        _searchDebounceTimer.Tick += (_, _) =>
        {
            // Stopping first makes the tick fire once per burst of typing instead of repeating
            // every 180 ms.
            _searchDebounceTimer.Stop();
            if (!_isClosed)
                Refresh();
        };
        InitializeComponent();
        WindowPlacementService.Attach(this, "AliasTracker");
        AliasGrid.ItemsSource = _displayed;
        _network.Retired += Network_Retired;
        Closed += (_, _) =>
        {
            _isClosed = true;
            _searchDebounceTimer.Stop();
            _network.Retired -= Network_Retired;
            _displayed.Clear();
            _undoSnapshot?.Clear();
            _undoSnapshot = null;
        };
        // Setting Text can start the debounce timer through TextChanged; stopping it keeps a later
        // tick from rebuilding the list, which would clear it and drop the selection made just
        // below.
        SearchBox.Text = initialSearch ?? string.Empty;
        _searchDebounceTimer.Stop();
        Refresh();
        SelectExactIdentity(initialSearch);
    }
    /// <summary>
    /// Posts the close to the window's dispatcher and skips it while that dispatcher is shutting
    /// down; the queued action checks _isClosed again because the window may close before it runs.
    /// </summary>
    private void Network_Retired(object? sender, EventArgs e)
    {
        if (_isClosed) return;
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_isClosed)
                Close();
        }));
    }
    /// <summary>
    /// Lets the owner retarget an open window: it rebuilds at once, bypassing the debounce, and
    /// then selects the exact host match.
    /// </summary>
    public void ApplySearch(string? search)
    {
        if (_isClosed)
            return;
        SearchBox.Text = search ?? string.Empty;
        _searchDebounceTimer.Stop();
        Refresh();
        SelectExactIdentity(search);
    }
    /// <summary>
    /// Only a case-insensitive match on the whole host selects a row; a search that matches only a
    /// nick or part of a host leaves the selection unchanged.
    /// </summary>
    private void SelectExactIdentity(string? identity)
    {
        if (string.IsNullOrWhiteSpace(identity)) return;
        var row = _displayed.FirstOrDefault(r =>
            string.Equals(r.Host, identity, StringComparison.OrdinalIgnoreCase));
        if (row is null) return;

        AliasGrid.SelectedItem = row;
        AliasGrid.ScrollIntoView(row);
        AliasGrid.Focus();
    }
    /// <summary>
    /// Rows are built from the live dictionary, sorted by host ignoring case; hosts whose nick list
    /// is empty are hidden.
    /// </summary>
    private void Refresh()
    {
        if (_isClosed)
            return;

        _displayed.Clear();
        var filter = SearchBox.Text;
        foreach (var (host, names) in _network.Profile.KnownAliases
            .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (names.Count == 0) continue;
            // A blank filter keeps every row. Otherwise it is a case-insensitive substring test on
            // the host or on any nick, so "bob" keeps host "x.net" with nicks [Bobby].
            if (!string.IsNullOrWhiteSpace(filter)
                && !host.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !names.Any(n => n.Contains(filter, StringComparison.OrdinalIgnoreCase)))
                continue;
            _displayed.Add(new AliasRow(host, string.Join(", ", names)));
        }
    }

    /// <summary>
    /// Creates new lists for each key, so later Add or Remove calls on the live lists do not change
    /// the snapshot.
    /// </summary>
    private Dictionary<string, List<string>> CaptureSnapshot()
    {
        return _network.Profile.KnownAliases.ToDictionary(
            kv => kv.Key,
            kv => kv.Value.ToList(),
            StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Clears the profile's own dictionary instance and inserts copies of each list, so the
    /// snapshot stays unchanged and can be restored again later; it also registers each group with
    /// UserNotesService.
    /// </summary>
    private void RestoreSnapshot(Dictionary<string, List<string>> snapshot)
    {
        _network.Profile.KnownAliases.Clear();
        foreach (var (key, names) in snapshot)
        {
            _network.Profile.KnownAliases[key] = names.ToList();
            UserNotesService.Instance.RegisterLocalTimeAliasGroup(_network.Profile.Host, names);
        }
    }
    /// <summary>
    /// The caller must capture before prior to changing the live dictionary; the action text is
    /// placed in the failure message.
    /// </summary>
    private bool TrySaveMutation(Dictionary<string, List<string>> before, string action)
    {
        if (_saveProfiles())
        {
            _undoSnapshot = before;
            UndoButton.IsEnabled = true;
            Refresh();
            return true;
        }

        RestoreSnapshot(before);
        Refresh();
        // A failed save leaves any earlier undo state in place, so the button stays enabled only
        // if one exists.
        UndoButton.IsEnabled = _undoSnapshot is not null;
        MessageBox.Show(this, $"TorreTia could not save the Alias Tracker change, so {action} was not applied.",
            "Alias Tracker", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }
    /// <summary>
    /// The state being replaced becomes the new undo state, so pressing Undo twice returns to the
    /// original data. If the save fails, the current data is put back and _undoSnapshot stays as it
    /// was.
    /// </summary>
    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (_undoSnapshot is null) return;

        var currentBeforeUndo = CaptureSnapshot();
        var undoSnapshot = _undoSnapshot;
        RestoreSnapshot(undoSnapshot);
        if (_saveProfiles())
        {
            _undoSnapshot = currentBeforeUndo;
            UndoButton.IsEnabled = true;
            Refresh();
        }
        else
        {
            RestoreSnapshot(currentBeforeUndo);
            Refresh();
            MessageBox.Show(this, "TorreTia could not save the Undo change, so the current Alias Tracker data was kept.",
                "Alias Tracker", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    private void Merge_Click(object sender, RoutedEventArgs e)
    {
        if (AliasGrid.SelectedItem is not AliasRow row) return;
        var identities = _network.Profile.KnownAliases.Keys
            .Where(k => !string.Equals(k, row.Host, StringComparison.OrdinalIgnoreCase))
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no other key there is nothing to merge into.
        if (identities.Count == 0) return;
        var prompt = new SelectionPromptWindow(
            "Merge Alias Identity",
            $"Merge {row.Host} and all of its known nicknames into:",
            identities)
        {
            Owner = this
        };
        if (prompt.ShowDialog() != true || string.IsNullOrWhiteSpace(prompt.SelectedValue)) return;
        var target = prompt.SelectedValue;
        if (MessageBox.Show(this,
            $"Merge {row.Host} into {target}?\n\nThe source identity will be removed and its known nicknames will be added to the target. You can use Undo while this window remains open.",
            "Merge Alias Identity", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Capturing only after both dialogs are confirmed means a cancelled merge leaves the undo
        // state untouched.
        var before = CaptureSnapshot();
        if (!_network.Profile.KnownAliases.TryGetValue(row.Host, out var source)) return;
        if (!_network.Profile.KnownAliases.TryGetValue(target, out var destination))
        {
            destination = [];
            _network.Profile.KnownAliases[target] = destination;
        }
        // Nicks already in the target, ignoring case, are skipped: source [Al, bob] into target
        // [BOB] gives [BOB, Al].
        foreach (var name in source)
            if (!destination.Contains(name, StringComparer.OrdinalIgnoreCase))
                destination.Add(name);
        _network.Profile.KnownAliases.Remove(row.Host);
        if (!TrySaveMutation(before, "the merge")) return;

        // Runs only after a successful save; on failure, TrySaveMutation has already restored the
        // previous groups.
        UserNotesService.Instance.RegisterLocalTimeAliasGroup(_network.Profile.Host, destination);
        // Filters the grid to the target and selects it, so the merged row is visible.
        ApplySearch(target);
    }
    private void AliasGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var hasSelection = AliasGrid.SelectedItem is not null;
        AddAliasButton.IsEnabled = hasSelection;
        RemoveButton.IsEnabled = hasSelection;
        // Merge needs a second key; the count includes hosts with empty lists, which are not shown
        // in the grid.
        MergeButton.IsEnabled = hasSelection && _network.Profile.KnownAliases.Count > 1;
    }
    private void AliasGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (AliasGrid.SelectedItem is not AliasRow row)
            return;

        // Does nothing when the host has been removed from the dictionary or no longer has any
        // nicks.
        if (!_network.Profile.KnownAliases.TryGetValue(row.Host, out var names) || names.Count == 0)
            return;

        var window = new AliasDetailsWindow(row.Host, names)
        {
            Owner = this,
        };
        window.ShowDialog();
    }
    /// <summary>
    /// Restarts the debounce rather than rebuilding on each keystroke.
    /// </summary>
    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_isClosed)
            return;
        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Start();
    }
    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        // The refresh happens through TextChanged and the debounce timer.
        SearchBox.Text = "";
    }
    /// <summary>
    /// The first prompt (window) reads the host key and the second (hostWindow) reads the nick;
    /// cancelling either one or entering empty text changes nothing. An existing key gets the nick
    /// appended.
    /// </summary>
    private void AddEntry_Click(object sender, RoutedEventArgs e)
    {
        var window = new RenameGroupWindow("Add Entry", "Identity / host (e.g. abc123.example.net or uid123@*.irccloud.com)", "")
        {
            Owner = this
        };
        if (window.ShowDialog() != true || window.ResultName.Length == 0)
            return;
        var hostWindow = new RenameGroupWindow("Add Entry", "First known nick for this host", "")
        {
            Owner = this
        };
        if (hostWindow.ShowDialog() != true || hostWindow.ResultName.Length == 0)
            return;
        var before = CaptureSnapshot();
        if (!_network.Profile.KnownAliases.TryGetValue(window.ResultName, out var names))
        {
            names = [];
            _network.Profile.KnownAliases[window.ResultName] = names;
        }
        if (!names.Contains(hostWindow.ResultName, StringComparer.OrdinalIgnoreCase))
            names.Add(hostWindow.ResultName);
        if (TrySaveMutation(before, "the new entry"))
            UserNotesService.Instance.RegisterLocalTimeAliasGroup(_network.Profile.Host, names);
    }
    private void AddAlias_Click(object sender, RoutedEventArgs e)
    {
        if (AliasGrid.SelectedItem is not AliasRow row)
        {
            MessageBox.Show(this, "Select a host first.", "Add Alias", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var window = new RenameGroupWindow("Add Alias", $"Nick to add for {row.Host}", "")
        {
            Owner = this
        };
        if (window.ShowDialog() != true || window.ResultName.Length == 0)
            return;
        var before = CaptureSnapshot();
        // A missing key is recreated, so the nick is added even if the host was removed after the
        // row was drawn.
        if (!_network.Profile.KnownAliases.TryGetValue(row.Host, out var names))
        {
            names = [];
            _network.Profile.KnownAliases[row.Host] = names;
        }
        if (!names.Contains(window.ResultName, StringComparer.OrdinalIgnoreCase))
            names.Add(window.ResultName);
        if (TrySaveMutation(before, "the alias addition"))
            UserNotesService.Instance.RegisterLocalTimeAliasGroup(_network.Profile.Host, names);
    }
    private void ClearIrcCloud_Click(object sender, RoutedEventArgs e)
    {
        // The keys are collected with ToList before any removal, so the dictionary is not changed
        // while it is being enumerated.
        var keys = _network.Profile.KnownAliases.Keys
            .Where(NetworkViewModel.IsIrcCloudAliasKey)
            .ToList();
        if (keys.Count == 0)
        {
            MessageBox.Show(this, "There are no IRCCloud alias records to clear.",
                "Clear IRCCloud Aliases", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A count of 1 gives "entry"; any other count gives "entries".
        if (MessageBox.Show(this,
            $"Clear {keys.Count} IRCCloud alias tracking entr{(keys.Count == 1 ? "y" : "ies")}?\n\nOther networks' alias history will be kept.",
            "Clear IRCCloud Aliases",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        var before = CaptureSnapshot();
        foreach (var key in keys)
            _network.Profile.KnownAliases.Remove(key);
        // The result is ignored because TrySaveMutation already handles a failed save with a
        // rollback and a message.
        TrySaveMutation(before, "the IRCCloud clear");
    }
    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        if (_network.Profile.KnownAliases.Count == 0)
        {
            MessageBox.Show(this, "There is no alias tracking history to clear.",
                "Clear All Aliases", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(this,
            "Clear all locally tracked alias history for this network?\n\nThis does not affect IRC accounts, bans, notes, logs, or server data.",
            "Clear All Aliases",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        // Like every other edit here, Clear All can be undone while the window stays open.
        var before = CaptureSnapshot();
        _network.Profile.KnownAliases.Clear();
        TrySaveMutation(before, "Clear All");
    }
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (AliasGrid.SelectedItem is not AliasRow row)
        {
            MessageBox.Show(this, "Select a host first.", "Remove", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(this, $"Remove all tracked history for {row.Host} ({row.Aliases})?",
            "Remove Entry", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        var before = CaptureSnapshot();
        // Removes the whole key with all its nicks, not just the row shown in the grid.
        _network.Profile.KnownAliases.Remove(row.Host);
        TrySaveMutation(before, "the removal");
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
