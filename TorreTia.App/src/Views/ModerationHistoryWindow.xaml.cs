/*
 * Shows the locally stored moderation history in a WPF window. It merges channel kick and ban-kick
 * records with network enforcement events, newest first, up to a fixed cap, and filters them by
 * network, channel, type, period and free text. It can also copy a row, export the current view to
 * CSV, and clear one person's history or all of it. Loading runs through RefreshListAsync on a
 * worker thread, then RebuildFilterChoices and ApplyFilter fill the grid. The _updatingFilters
 * flag mutes the change handlers while code sets the filter controls. Refresh and export each hold
 * their own cancellation source, and closing the window cancels both.
 */
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class ModerationHistoryWindow : Window
{
    /// <summary>
    /// Applied to each store read and again to the merged list, so 10,000 kicks plus 3,000 network
    /// events become 13,000 rows, of which only the newest 10,000 are kept.
    /// </summary>
    private const int MaxWindowRows = 10_000;
    /// <summary>
    /// The kick store's reported total plus the number of network events read. ApplyFilter compares
    /// it with _all.Count to tell the user that only the newest part is loaded.
    /// </summary>
    private int _retainedTotalCount;

    /// <summary>
    /// Set while code changes filter controls so SelectionChanged and TextChanged do not refilter
    /// on each step; every setter clears it in a finally block and then calls ApplyFilter once
    /// itself.
    /// </summary>
    private bool _updatingFilters;
    private readonly string? _initialNetwork;
    private readonly string? _initialPersonSearch;
    /// <summary>
    /// Debounces search typing: each keystroke restarts this 180 ms timer, so filtering runs only
    /// after a pause.
    /// </summary>
    private readonly DispatcherTimer _searchFilterTimer = new() { Interval = TimeSpan.FromMilliseconds(180) };
    private CancellationTokenSource? _refreshCancellation;
    private CancellationTokenSource? _exportCancellation;
    /// <summary>
    /// Incremented by each refresh; a finished load applies its rows only if its captured value
    /// still matches, so an older, slower load cannot overwrite a newer one.
    /// </summary>
    private int _refreshGeneration;
    /// <summary>
    /// Set when the window closes; async continuations check it before touching controls or showing
    /// dialogs.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Wraps either a channel kick record alone or a network event together with a synthesized
    /// Entry; when NetworkEvent is present, its target, action, actor and reason take precedence
    /// over the Entry fields.
    /// </summary>
    private sealed class Row
    {
        public required UserModerationHistoryEntry Entry { get; init; }
        public NetworkEnforcementEntry? NetworkEvent { get; init; }
        public string TimeLabel => Entry.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        public string NetworkName => Entry.NetworkName;
        public string NetworkHost => Entry.NetworkHost;
        public string Channel => Entry.Channel;
        public string Nick => NetworkEvent?.Target ?? Entry.Nick;
        public string UserHost => Entry.UserHost;
        public string TypeLabel => NetworkEvent?.Action ?? (Entry.WasBanKick ? "Ban-kick" : "Kick");
        public string Kicker => NetworkEvent?.Actor ?? Entry.Kicker;
        public string Reason => NetworkEvent?.Reason ?? Entry.Reason;
    }

    /// <summary>
    /// The whole loaded set; filters are applied to this list in memory without rereading the
    /// stores.
    /// </summary>
    private List<Row> _all = new();
    private Row? Selected => HistoryGrid.SelectedItem as Row;

    public ModerationHistoryWindow(string? initialNetwork = null, string? initialPersonSearch = null)
    {
        _initialNetwork = initialNetwork;
        _initialPersonSearch = initialPersonSearch;
        InitializeComponent();
        _searchFilterTimer.Tick += SearchFilterTimer_Tick;
        // Cancels in-flight refresh and export work and detaches the timer so no Tick can call
        // ApplyFilter after close.
        Closed += (_, _) =>
        {
            _closed = true;
            _refreshCancellation?.Cancel();
            _refreshCancellation = null;
            _exportCancellation?.Cancel();
            _exportCancellation = null;
            _searchFilterTimer.Stop();
            _searchFilterTimer.Tick -= SearchFilterTimer_Tick;
        };
        WindowPlacementService.Attach(this, "ModerationHistory");
        // Loaded handlers cannot await, so the initialization task is handed to
        // TaskReliability.Observe with a label.
        Loaded += (_, _) => TaskReliability.Observe(InitializeAsync(), "Moderation History initial load");
    }

    private async Task InitializeAsync()
    {
        // The initial selection is made under the guard so it does not filter an empty list before
        // data arrives.
        _updatingFilters = true;
        try
        {
            TypeFilter.SelectedIndex = 0;
            PeriodFilter.SelectedIndex = 0;
        }
        finally
        {
            _updatingFilters = false;
        }

        await RefreshListAsync();
        // The window may have closed while the first load was running.
        if (_closed)
            return;

        // A network or person given to the constructor is applied only after loading, because
        // FocusPerson matches the host against the NetworkFilter items that loading creates.
        if (!string.IsNullOrWhiteSpace(_initialNetwork) || !string.IsNullOrWhiteSpace(_initialPersonSearch))
            FocusPerson(_initialNetwork, _initialPersonSearch);
        else
            SearchBox.Focus();
    }

    /// <summary>
    /// Public so an open window can be retargeted: it selects the network whose text matches the
    /// host case-insensitively, or falls back to item 0, rebuilds channels, sets the search text,
    /// resets type and period, then filters once and focuses the search box.
    /// </summary>
    public void FocusPerson(string? networkHost, string? personSearch)
    {
        _updatingFilters = true;
        try
        {
            // Before the first load the network list is empty, so the selection is left unchanged.
            if (!string.IsNullOrWhiteSpace(networkHost) && NetworkFilter.Items.Count > 0)
                NetworkFilter.SelectedItem = NetworkFilter.Items.Cast<object>()
                    .FirstOrDefault(x => string.Equals(x?.ToString(), networkHost, StringComparison.OrdinalIgnoreCase))
                    ?? NetworkFilter.Items[0];
            RebuildChannelChoices();
            SearchBox.Text = personSearch?.Trim() ?? "";
            TypeFilter.SelectedIndex = 0;
            PeriodFilter.SelectedIndex = 0;
        }
        finally
        {
            _updatingFilters = false;
        }
        ApplyFilter();
        SearchBox.Focus();
        SearchBox.SelectAll();
        Activate();
    }

    /// <summary>
    /// Network and channel lists hold plain strings added here, other combos hold ComboBoxItem;
    /// either way the shown text is returned, or "" when nothing is selected.
    /// </summary>
    private static string SelectedText(ComboBox box) =>
        box.SelectedItem as string ?? (box.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";

    /// <summary>
    /// Reads the Tag used by the type and period filters; a missing selection or a missing tag
    /// counts as "all".
    /// </summary>
    private static string SelectedTag(ComboBox box) =>
        (box.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";

    /// <summary>
    /// Cancels any earlier load, then reads both stores on the thread pool, merges and sorts them,
    /// and applies the result only if this call is still the current generation and the window is
    /// open.
    /// </summary>
    private async Task RefreshListAsync()
    {
        _refreshCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _refreshCancellation = cancellation;
        var generation = ++_refreshGeneration;
        var token = cancellation.Token;
        CountText.Text = "Loading moderation history…";
        try
        {
            var loaded = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                var kicks = UserModerationHistoryService.ReadNewest(MaxWindowRows, out var kickRetainedTotal, token);
                token.ThrowIfCancellationRequested();
                var rows = kicks.Select(x => new Row
                {
                    Entry = x
                }).ToList();
                // The network read takes no token, and its count is used as its retained total.
                var network = NetworkEnforcementHistoryService.ReadNewest(MaxWindowRows);
                foreach (var n in network)
                {
                    rows.Add(new Row
                    {
                        NetworkEvent = n,
                        Entry = new UserModerationHistoryEntry(n.Timestamp, n.NetworkHost, "", n.Target, "", n.Actor, n.Reason, false, n.NetworkName)
                    });
                }
                // Merged rows are sorted by timestamp, newest first, then cut back to the cap
                // across both sources together.
                rows = rows.OrderByDescending(x => x.Entry.Timestamp).Take(MaxWindowRows).ToList();
                return (Rows: rows, RetainedTotal: kickRetainedTotal + network.Count);
            }, token);
            // Stale results are dropped if the window closed, this load was cancelled, or a newer
            // refresh started.
            if (_closed || token.IsCancellationRequested || generation != _refreshGeneration)
                return;
            _all = loaded.Rows;
            _retainedTotalCount = loaded.RetainedTotal;
            // Filter choices are rebuilt before filtering so that the previous network and channel
            // stay selected when they still exist.
            RebuildFilterChoices();
            ApplyFilter();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Failures from a superseded or closed-window load are not logged or shown.
            if (_closed || generation != _refreshGeneration)
                return;
            ErrorLogService.Write("Moderation History refresh", ex);
            CountText.Text = "Could not load moderation history.";
        }
        finally
        {
            // A newer refresh may already have replaced the field, so it is cleared only if it
            // still refers to this load's source.
            if (ReferenceEquals(_refreshCancellation, cancellation))
                _refreshCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Callers need the data already in _all: the network list is rebuilt from distinct hosts,
    /// case-insensitively and sorted, with "All networks" first. The old network and channel are
    /// reselected by text, or the first item is used.
    /// </summary>
    private void RebuildFilterChoices()
    {
        _updatingFilters = true;
        try
        {
            var oldNetwork = SelectedText(NetworkFilter);
            var oldChannel = SelectedText(ChannelFilter);
            NetworkFilter.Items.Clear();
            NetworkFilter.Items.Add("All networks");
            foreach (var n in _all.Select(x => x.NetworkHost).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                NetworkFilter.Items.Add(n);
            NetworkFilter.SelectedItem = NetworkFilter.Items.Cast<object>()
                .FirstOrDefault(x => string.Equals(x?.ToString(), oldNetwork, StringComparison.OrdinalIgnoreCase))
                ?? NetworkFilter.Items[0];
            RebuildChannelChoices(oldChannel);
        }
        finally
        {
            _updatingFilters = false;
        }
    }

    /// <summary>
    /// Channels come only from rows of the selected network. The preferred channel is reselected if
    /// present, or else "All channels"; callers that pass nothing reset the channel. This method
    /// does not set _updatingFilters itself, so callers wrap it.
    /// </summary>
    private void RebuildChannelChoices(string? preferred = null)
    {
        var network = SelectedText(NetworkFilter);
        IEnumerable<Row> source = string.IsNullOrWhiteSpace(network) || network == "All networks"
            ? _all
            : _all.Where(x => x.NetworkHost.Equals(network, StringComparison.OrdinalIgnoreCase));
        ChannelFilter.Items.Clear();
        ChannelFilter.Items.Add("All channels");
        foreach (var c in source.Select(x => x.Channel).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            ChannelFilter.Items.Add(c);
        ChannelFilter.SelectedItem = ChannelFilter.Items.Cast<object>()
            .FirstOrDefault(x => string.Equals(x?.ToString(), preferred, StringComparison.OrdinalIgnoreCase))
            ?? ChannelFilter.Items[0];
    }

    private void ApplyFilter()
    {
        // Skips work when the window is not loaded and nothing has been read yet.
        if (!IsLoaded && _all.Count == 0)
            return;
        var q = SearchBox.Text.Trim();
        var network = SelectedText(NetworkFilter);
        var channel = SelectedText(ChannelFilter);
        var type = SelectedTag(TypeFilter);
        var period = SelectedTag(PeriodFilter);
        // A numeric period tag is a day count: tag "7" keeps rows from the last seven days, while
        // a non-numeric tag such as "all" sets no cutoff.
        DateTimeOffset? cutoff = int.TryParse(period, out var days) ? DateTimeOffset.Now.AddDays(-days) : null;
        // Type tags "kick" and "bankick" match channel rows only, "network" matches every network
        // row, and any other tag matches network rows whose action, lowercased, equals it. The
        // search text is matched as a case-insensitive substring across the shown columns.
        var filtered = _all.Where(x =>
            (network.Length == 0 || network == "All networks" || x.NetworkHost.Equals(network, StringComparison.OrdinalIgnoreCase)) &&
            (channel.Length == 0 || channel == "All channels" || x.Channel.Equals(channel, StringComparison.OrdinalIgnoreCase)) &&
            (type == "all" ||
             (type == "kick" && x.NetworkEvent is null && !x.Entry.WasBanKick) ||
             (type == "bankick" && x.NetworkEvent is null && x.Entry.WasBanKick) ||
             (type == "network" && x.NetworkEvent is not null) ||
             (x.NetworkEvent is not null && type == x.NetworkEvent.Action.ToLowerInvariant())) &&
            (cutoff is null || x.Entry.Timestamp >= cutoff) &&
            (string.IsNullOrWhiteSpace(q) ||
             x.NetworkHost.Contains(q, StringComparison.OrdinalIgnoreCase) ||
             x.Channel.Contains(q, StringComparison.OrdinalIgnoreCase) ||
             x.Nick.Contains(q, StringComparison.OrdinalIgnoreCase) ||
             x.UserHost.Contains(q, StringComparison.OrdinalIgnoreCase) ||
             x.Kicker.Contains(q, StringComparison.OrdinalIgnoreCase) ||
             x.Reason.Contains(q, StringComparison.OrdinalIgnoreCase) ||
             x.TypeLabel.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // A new list is assigned on each call; export reads this ItemsSource, so it always exports
        // the current view.
        HistoryGrid.ItemsSource = filtered;
        var bans = filtered.Count(x => x.NetworkEvent is null && x.Entry.WasBanKick);
        var kicks = filtered.Count(x => x.NetworkEvent is null && !x.Entry.WasBanKick);
        var netActions = filtered.Count(x => x.NetworkEvent is not null);
        // With 25,000 retained and 10,000 loaded, this adds " · newest 10,000 of 25,000 retained".
        var sampleNotice = _retainedTotalCount > _all.Count
            ? $" · newest {_all.Count:N0} of {_retainedTotalCount:N0} retained"
            : "";
        // When no filter removes anything the text says "N observed events"; otherwise it says "N
        // of M loaded events".
        var loadedNotice = filtered.Count == _all.Count
            ? $"{filtered.Count:N0} observed event{(filtered.Count == 1 ? "" : "s")}"
            : $"{filtered.Count:N0} of {_all.Count:N0} loaded events";
        CountText.Text = $"{loadedNotice}{sampleNotice}  •  {kicks:N0} kick{(kicks == 1 ? "" : "s")}  •  {bans:N0} ban-kick{(bans == 1 ? "" : "s")}  •  {netActions:N0} network action{(netActions == 1 ? "" : "s")}";
    }

    private void SearchBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_updatingFilters)
            return;
        _searchFilterTimer.Stop();
        _searchFilterTimer.Start();
    }

    /// <summary>
    /// Stopping here makes the timer fire once per pause in typing.
    /// </summary>
    private void SearchFilterTimer_Tick(object? sender, EventArgs e)
    {
        _searchFilterTimer.Stop();
        if (IsLoaded)
            ApplyFilter();
    }

    private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingFilters)
            return;
        // A network change rebuilds the channel list under the guard, which resets the channel to
        // "All channels" without a second ApplyFilter from ChannelFilter's own change event.
        if (ReferenceEquals(sender, NetworkFilter))
        {
            _updatingFilters = true;
            try { RebuildChannelChoices(); }
            finally { _updatingFilters = false; }
        }
        ApplyFilter();
    }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        _updatingFilters = true;
        try
        {
            SearchBox.Clear();
            if (NetworkFilter.Items.Count > 0)
                NetworkFilter.SelectedIndex = 0;
            RebuildChannelChoices();
            TypeFilter.SelectedIndex = 0;
            PeriodFilter.SelectedIndex = 0;
        }
        finally
        {
            _updatingFilters = false;
        }
        ApplyFilter();
        SearchBox.Focus();
    }

    /// <summary>
    /// A click while a load is running cancels that load through RefreshListAsync.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshListAsync();

    private void PeopleSummary_Click(object sender, RoutedEventArgs e)
    {
        // Only one people summary window is kept: an existing one is brought forward instead of
        // opening another.
        var existing = Application.Current.Windows.OfType<ModerationPeopleWindow>().FirstOrDefault();
        if (existing is not null)
        {
            existing.Activate();
            return;
        }

        // The new window is owned by this window's owner when there is one, otherwise by this
        // window.
        new ModerationPeopleWindow { Owner = Owner ?? this }.Show();
    }

    private void OpenUserCard_Click(object sender, RoutedEventArgs e)
    {
        OpenSelectedUserCard();
    }

    private void HistoryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click does nothing on network rows, matching OpenSelectedUserCard.
        if (Selected?.NetworkEvent is not null)
            return;
        OpenSelectedUserCard();
    }

    private void OpenSelectedUserCard()
    {
        var r = Selected;
        if (r is null)
            return;
        if (r.NetworkEvent is not null)
        {
            // Network-wide bans are real bans; do not imply a selected channel kick/reason.
            return;
        }
        // A live card opens only when the owner is the MainWindow and its TryOpenUserCard
        // succeeds; otherwise the user is told that the network is not connected.
        if (Owner is MainWindow main && main.TryOpenUserCard(r.NetworkHost, r.Nick))
            return;

        MessageBox.Show(this,
            $"TorreTia cannot open a live User Card for {r.Nick} because {r.NetworkHost} is not currently connected.\n\n" +
            "The stored moderation-history row is still available here, and you can reconnect that network before opening the card.",
            "Open User Card", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var r = Selected;
        if (r is null) return;
        var m = r.Entry;
        var host = string.IsNullOrWhiteSpace(m.UserHost) ? "" : $" ({m.UserHost})";
        var reason = string.IsNullOrWhiteSpace(m.Reason) ? "" : $" — {m.Reason}";
        try
        {
            // Nick, type and kicker come from the Row, where network values take precedence, while
            // host, channel, user@host and reason come from Entry; empty user@host and reason
            // parts are left out.
            TorreTia.App.Services.ClipboardReliability.SetText($"[{r.TimeLabel}] {m.NetworkHost} {m.Channel}: {r.TypeLabel} {r.Nick}{host} by {r.Kicker}{reason}");
            CountText.Text = $"Copied moderation event for {m.Nick}.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Moderation History copy", ex);
            CountText.Text = "Could not copy moderation event.";
            MessageBox.Show(this, "TorreTia couldn't copy that moderation event.\n\n" + ex.Message, "Moderation History", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Quotes every field and doubles inner quotes, so a"b becomes "a""b"; null becomes "".
    /// </summary>
    private static string Csv(string value) => $"\"{(value ?? "").Replace("\"", "\"\"")}\"";

    private async void ExportView_Click(object sender, RoutedEventArgs e)
    {
        // The filtered rows are copied before the save dialog, so later filter changes do not
        // alter what is exported.
        var rows = HistoryGrid.ItemsSource is null
            ? new List<Row>()
            : HistoryGrid.ItemsSource.Cast<Row>().ToList();
        if (rows.Count == 0)
        {
            MessageBox.Show(this, "There are no moderation-history events in the current view to export.",
                "Export Moderation History", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Export Moderation History",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = ".csv",
            AddExtension = true,
            FileName = $"TorreTia-moderation-history-{DateTime.Now:yyyy-MM-dd}.csv",
        };
        if (dialog.ShowDialog(this) != true)
            return;

        // A new export cancels any export still writing.
        _exportCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _exportCancellation = cancellation;
        var token = cancellation.Token;
        string outputPath = dialog.FileName;

        try
        {
            CountText.Text = $"Exporting {rows.Count:N0} moderation-history events…";
            await Task.Run(() =>
            {
                var sb = new StringBuilder();
                sb.AppendLine("Time,Network,Channel,Nick,UserHost,Type,KickedBy,Reason");
                for (int i = 0; i < rows.Count; i++)
                {
                    // The token is checked at rows 0, 128, 256 and so on, to keep the check cheap
                    // on large views.
                    if ((i & 127) == 0)
                        token.ThrowIfCancellationRequested();
                    var r = rows[i];
                    sb.Append(Csv(r.TimeLabel)).Append(',')
                      .Append(Csv(r.NetworkHost)).Append(',')
                      .Append(Csv(r.Channel)).Append(',')
                      .Append(Csv(r.Nick)).Append(',')
                      .Append(Csv(r.UserHost)).Append(',')
                      .Append(Csv(r.TypeLabel)).Append(',')
                      .Append(Csv(r.Kicker)).Append(',')
                      .Append(Csv(r.Reason))
                      .AppendLine();
                }
                token.ThrowIfCancellationRequested();
                // UTF8Encoding(true) writes a byte order mark at the start of the file.
                JsonFileSafety.WriteAllTextAtomic(outputPath, sb.ToString(), new UTF8Encoding(true));
            }, token);

            if (_closed || token.IsCancellationRequested)
                return;
            MessageBox.Show(this,
                $"Exported {rows.Count:N0} moderation-history event{(rows.Count == 1 ? "" : "s")} from the current view.\n\n{outputPath}",
                "Export Moderation History", MessageBoxButton.OK, MessageBoxImage.Information);
            // Restores the counts line, which the "Exporting…" text had replaced.
            ApplyFilter();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Logged even if the window has closed; only the UI feedback is skipped.
            ErrorLogService.Write("Moderation History export", ex);
            if (_closed)
                return;
            CountText.Text = "Could not export the moderation-history view.";
            MessageBox.Show(this, "TorreTia could not export the moderation history.\n\n" + ex.Message,
                "Export Moderation History", MessageBoxButton.OK, MessageBoxImage.Error);
            ApplyFilter();
        }
        finally
        {
            if (ReferenceEquals(_exportCancellation, cancellation))
                _exportCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Only channel kick rows can be cleared per person; the matching records are read first so the
    /// confirmation can show kick and ban-kick counts.
    /// </summary>
    private void ClearPerson_Click(object sender, RoutedEventArgs e)
    {
        var r = Selected;
        if (r is null) return;
        if (r.NetworkEvent is not null)
        {
            MessageBox.Show(this, "Network enforcement entries are not channel kick identities. Use Clear all history to remove them.");
            return;
        }
        var first = r.Entry;
        var matching = UserModerationHistoryService.ReadForUser(first.NetworkName, first.NetworkHost, first.Nick, first.UserHost);
        var banCount = matching.Count(m => m.WasBanKick);
        if (MessageBox.Show(this,
            $"Clear TorreTia's local moderation history for {first.Nick}?\n\n" +
            $"This will remove {matching.Count} kick{(matching.Count == 1 ? "" : "s")} and {banCount} ban-kick{(banCount == 1 ? "" : "s")} matched to this nick / exact user@host on {first.NetworkHost}.\n\n" +
            "It will not remove IRC bans, change Channel Protection, or send anything to the network.",
            "Clear Person's Moderation History", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        if (!UserModerationHistoryService.TryClearForUser(first.NetworkName, first.NetworkHost, first.Nick, first.UserHost))
        {
            MessageBox.Show(this,
                "TorreTia could not clear this person's moderation history. Check both history stores for partial clearing before trying again.",
                "Clear Moderation History", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The reload is not awaited; the task is handed to TaskReliability.Observe.
        TaskReliability.Observe(RefreshListAsync(), "Moderation History clear-person reload");
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no rows are loaded.
        if (_all.Count == 0)
            return;
        if (MessageBox.Show(this,
            $"Clear all {_all.Count:N0} locally observed channel and network enforcement events?\n\nThis cannot be undone. It will not remove IRC bans or change Channel Protection.",
            "Clear All Moderation History", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // The || stops early: if kick history fails to clear, network history is not tried, and if
        // network history fails afterwards, kick history is already gone, which is why the message
        // asks the user to check both stores.
        if (!UserModerationHistoryService.TryClearAll() || !NetworkEnforcementHistoryService.TryClearAll())
        {
            MessageBox.Show(this,
                "TorreTia could not clear the moderation-history file. Check both history stores for partial clearing before trying again.",
                "Clear Moderation History", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        TaskReliability.Observe(RefreshListAsync(), "Moderation History clear-all reload");
    }
}
