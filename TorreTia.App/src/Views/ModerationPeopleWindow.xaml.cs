/*
 * Loads per-person moderation summaries on a worker thread, holds them in memory, and filters them
 * into a grid by search text, network, severity, recency and minimum kick count. RefreshListAsync
 * cancels any earlier load and uses a generation counter, so only the newest load replaces _all.
 * ApplyFilter then rebuilds the visible rows and status text from _all. Search typing is debounced
 * by a timer, while combo box changes filter at once. Row actions open a live user card through
 * the owning main window, open or refocus the history window, copy a text summary, or clear a
 * person's stored history after confirmation and reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorreTia.App.Services;
using TorreTia.App.Views;

namespace TorreTia.App.Views;

public partial class ModerationPeopleWindow : Window
{
    // Do not pour the entire per-person ledger into the grid. A busy long-running
    // network can have many thousands of identities; show and filter only the
    // newest retained people so this window stays immediate and responsive.
    private const int MaxDisplayedPeople = 10000;
    /// <summary>
    /// Total identities the service reports as retained. ApplyFilter compares it with _all.Count to
    /// decide whether to add the "showing newest/highest" suffix.
    /// </summary>
    private int _retainedPeopleCount;
    /// <summary>
    /// Token source of the load in flight. A new refresh or closing the window cancels it.
    /// </summary>
    private CancellationTokenSource? _refreshCancellation;
    /// <summary>
    /// Incremented by each refresh and on close. A load applies its results only while its captured
    /// value still matches, so a slower older load cannot overwrite newer rows.
    /// </summary>
    private int _refreshGeneration;
    private bool _isClosed;

    public ModerationPeopleWindow()
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "ModerationHistoryPeople");
        // Stopping the timer first makes a pause in typing produce exactly one filter pass.
        _searchDebounceTimer.Tick += (_, _) =>
        {
            _searchDebounceTimer.Stop();
            ApplyFilter();
        };
        // The first load starts only once the window is loaded, and its task is handed to
        // TaskReliability.Observe instead of being awaited here.
        Loaded += (_, _) => TaskReliability.Observe(InitializeAsync(), "Moderation People initial load");
        // Bumping the generation on close makes any load that finishes later see a mismatch and
        // discard its rows instead of touching closed controls.
        Closed += (_, _) =>
        {
            _isClosed = true;
            _refreshGeneration++;
            _searchDebounceTimer.Stop();
            _refreshCancellation?.Cancel();
            _refreshCancellation = null;
        };
    }

    private async Task InitializeAsync()
    {
        await RefreshListAsync();
        // The window may have closed while the load was running, so focus is set only if it is
        // still open and loaded.
        if (!_isClosed && IsLoaded)
            SearchBox.Focus();
    }

    private async Task RefreshListAsync()
    {
        if (_isClosed)
            return;

        // The previous load is cancelled before the new source is stored, so the older load ends
        // at its token check or at the check after the await.
        _refreshCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _refreshCancellation = cancellation;
        var generation = ++_refreshGeneration;
        CountText.Text = "Loading moderation summaries...";

        try
        {
            var loaded = await Task.Run(() =>
            {
                // The service caps the rows at MaxDisplayedPeople and reports the full retained
                // count through the out parameter.
                var rows = UserModerationHistoryService.ReadPeopleSummaries(MaxDisplayedPeople, out var retained, cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                // Rows sort by most kicks, then newest last event. For example, two people with 4
                // kicks each put the one kicked yesterday above the one kicked last week. Sorting
                // happens on the worker thread, so the UI thread only assigns the list.
                var mapped = rows.Select(summary => new PersonRow
                {
                    NetworkName = summary.NetworkName,
                    NetworkHost = summary.NetworkHost,
                    Nick = summary.Nick,
                    UserHost = summary.UserHost,
                    KickCount = summary.KickCount,
                    BanKickCount = summary.BanKickCount,
                    ChannelCount = summary.ChannelCount,
                    Recent30DayCount = summary.Recent30DayCount,
                    MaxChannelKickCount = summary.MaxChannelKickCount,
                    LastEvent = summary.LastEvent,
                    LastChannel = summary.LastChannel,
                    LastKicker = summary.LastKicker,
                    LastReason = summary.LastReason
                })
                .OrderByDescending(x => x.KickCount)
                .ThenByDescending(x => x.LastEvent)
                .ToList();
                return (Rows: mapped, Retained: retained);
            }, cancellation.Token);

            // All three checks are needed. Closing, cancellation and a newer refresh each mean
            // these results must not replace the visible state.
            if (_isClosed || cancellation.IsCancellationRequested || generation != _refreshGeneration)
                return;
            _retainedPeopleCount = loaded.Retained;
            _all = loaded.Rows;
            // The network list is rebuilt before filtering so ApplyFilter reads the restored
            // selection.
            PopulateNetworkFilter();
            ApplyFilter();
        }
        catch (OperationCanceledException)
        {
            // A newer refresh superseded this load. The newer load owns the
            // visible state; this one ends quietly.
        }
        catch (Exception ex)
        {
            // Errors from a superseded or closed load are dropped. Only the current load reports a
            // failure.
            if (_isClosed || generation != _refreshGeneration)
                return;
            CountText.Text = "Could not load moderation summaries.";
            ErrorLogService.Write("Moderation People refresh", ex);
        }
        finally
        {
            // The field is cleared only if it still points at this load's source, since a newer
            // refresh may already have replaced it. The source is disposed here whatever the
            // outcome.
            if (ReferenceEquals(_refreshCancellation, cancellation))
                _refreshCancellation = null;
            cancellation.Dispose();
        }
    }

    private void PopulateNetworkFilter()
    {
        // The earlier choice is kept when the new list still contains it (case-insensitive);
        // otherwise the selection falls back to "All networks".
        var previous = NetworkFilter.SelectedItem as string ?? "All networks";
        var items = new List<string> { "All networks" };
        // Blank hosts are skipped, and hosts that differ only by case collapse into one entry.
        items.AddRange(_all
            .Select(x => x.NetworkHost)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
        NetworkFilter.ItemsSource = items;
        NetworkFilter.SelectedItem = items.FirstOrDefault(x => x.Equals(previous, StringComparison.OrdinalIgnoreCase)) ?? "All networks";
    }

    private void ApplyFilter()
    {
        // Skips filtering until the window has finished initializing, since selection events
        // raised during XAML setup can arrive earlier.
        if (!IsInitialized)
            return;

        IEnumerable<PersonRow> query = _all;
        // A blank or whitespace-only search adds no text filter. Otherwise a case-insensitive
        // substring match in any of the six fields keeps the row.
        var q = SearchBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(q))
        {
            query = query.Where(x =>
                x.NetworkHost.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                x.Nick.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                x.UserHost.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                x.LastChannel.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                x.LastKicker.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                x.LastReason.Contains(q, StringComparison.OrdinalIgnoreCase));
        }

        if (NetworkFilter.SelectedItem is string network && !network.Equals("All networks", StringComparison.OrdinalIgnoreCase))
            query = query.Where(x => x.NetworkHost.Equals(network, StringComparison.OrdinalIgnoreCase));

        // Index 1 keeps high rows only, 2 keeps high or elevated rows, and 3 keeps rows that are
        // neither. Any other index keeps everything.
        query = SeverityFilter.SelectedIndex switch
        {
            1 => query.Where(x => x.IsHighHistory),
            2 => query.Where(x => x.IsHighHistory || x.IsElevatedHistory),
            3 => query.Where(x => !x.IsHighHistory && !x.IsElevatedHistory),
            _ => query
        };

        // Index 1, 2 and 3 mean 7, 30 and 90 days; anything else means no date limit.
        var days = WhenFilter.SelectedIndex switch
        {
            1 => 7,
            2 => 30,
            3 => 90,
            _ => 0
        };
        if (days > 0)
        {
            // The cutoff is measured back from the local current time. With index 2, only people
            // whose last event falls within the past 30 days remain.
            var cutoff = DateTimeOffset.Now - TimeSpan.FromDays(days);
            query = query.Where(x => x.LastEvent >= cutoff);
        }

        // Minimum total kicks. For example, index 2 keeps people with at least 5 kicks.
        var minimum = MinimumFilter.SelectedIndex switch
        {
            1 => 2,
            2 => 5,
            3 => 10,
            _ => 0
        };
        if (minimum > 0)
            query = query.Where(x => x.KickCount >= minimum);

        // The query is materialized once, so the grid and the counts below share the same list.
        var rows = query.ToList();
        PeopleGrid.ItemsSource = rows;
        var high = rows.Count(x => x.IsHighHistory);
        var elevated = rows.Count(x => x.IsElevatedHistory);
        // The suffix appears only when the service retained more identities than were loaded. For
        // example, 10000 loaded of 25000 retained reads "showing newest/highest 10,000 of 25,000
        // retained identities".
        var loadedWindow = _retainedPeopleCount > _all.Count ? $" · showing newest/highest {_all.Count:N0} of {_retainedPeopleCount:N0} retained identities" : "";
        CountText.Text = $"{rows.Count:N0} visible summaries · {high:N0} high · {elevated:N0} elevated{loadedWindow}";
    }

    private PersonRow? Selected => PeopleGrid.SelectedItem as PersonRow;

    private List<PersonRow> _all = new();
    /// <summary>
    /// Each keystroke restarts this 180 ms interval, so filtering waits until typing pauses.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _searchDebounceTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(180)
    };

    /// <summary>
    /// Row copy of one summary, with severity derived from its counts.
    /// </summary>
    private sealed class PersonRow
    {
        public required string NetworkName { get; init; }
        public required string NetworkHost { get; init; }
        public required string Nick { get; init; }
        public required string UserHost { get; init; }
        public required int KickCount { get; init; }
        public required int BanKickCount { get; init; }
        public required int ChannelCount { get; init; }
        public required int Recent30DayCount { get; init; }
        public required int MaxChannelKickCount { get; init; }
        public required DateTimeOffset LastEvent { get; init; }
        public required string LastChannel { get; init; }
        public required string LastKicker { get; init; }
        public required string LastReason { get; init; }
        /// <summary>
        /// Any single threshold makes a row high. For example, 2 ban-kicks, 4 in one channel, 6 in
        /// the last 30 days and 11 total is not high.
        /// </summary>
        public bool IsHighHistory => BanKickCount >= 3 || MaxChannelKickCount >= 5 || Recent30DayCount >= 7 || KickCount >= 12;
        /// <summary>
        /// Elevated excludes high, so each row has exactly one severity. The earlier example of 2
        /// ban-kicks is elevated because it meets the rule of one or more ban-kicks.
        /// </summary>
        public bool IsElevatedHistory => !IsHighHistory && (BanKickCount >= 1 || MaxChannelKickCount >= 3 || Recent30DayCount >= 4 || KickCount >= 5);
        public string SeverityLabel => IsHighHistory ? "HIGH" : IsElevatedHistory ? "Elevated" : "Normal";
        /// <summary>
        /// Converted to local time for display and for the copied summary.
        /// </summary>
        public string LastEventLabel => LastEvent.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    }
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Stop then Start restarts the debounce interval.
        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Start();
    }

    private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Clear();
        // The network list may still be empty if no load has completed, so its index is reset only
        // when it has items.
        if (NetworkFilter.Items.Count > 0)
            NetworkFilter.SelectedIndex = 0;
        SeverityFilter.SelectedIndex = 0;
        WhenFilter.SelectedIndex = 0;
        MinimumFilter.SelectedIndex = 0;
        ApplyFilter();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => TaskReliability.Observe(RefreshListAsync(), "Moderation People manual refresh");

    private void OpenUserCard_Click(object sender, RoutedEventArgs e) => OpenSelectedUserCard();

    private void ViewEvents_Click(object sender, RoutedEventArgs e) => OpenSelectedEvents();

    private void OpenSelectedEvents()
    {
        if (Selected is not { } row)
            return;
        // Falls back to the nick when no user@host is stored.
        var userHost = string.IsNullOrWhiteSpace(row.UserHost) ? row.Nick : row.UserHost;
        // An already open history window is refocused on this person instead of opening a second
        // one.
        var existing = Application.Current.Windows.OfType<ModerationHistoryWindow>().FirstOrDefault();
        if (existing is not null)
        {
            existing.FocusPerson(row.NetworkHost, userHost);
            return;
        }

        // The new window is owned by this window's owner if there is one, otherwise by this
        // window.
        var window = new ModerationHistoryWindow(row.NetworkHost, userHost) { Owner = Owner ?? this };
        window.Show();
    }

    private void PeopleGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Selected is not null)
            OpenSelectedUserCard();
    }

    private void OpenSelectedUserCard()
    {
        if (Selected is not { } row)
            return;

        // Use the live User Card when the matching network is connected. This
        // gives the moderation review workflow the same scope, ignore, and kick
        // controls as right-clicking a current nick in the normal chat view.
        if (Owner is MainWindow main && main.TryOpenUserCard(row.NetworkHost, row.Nick))
            return;

        // Shown when the owner is not the main window or it could not open a card for that network
        // and nick.
        MessageBox.Show(this,
            $"TorreTia cannot open a live User Card for {row.Nick} because {row.NetworkHost} is not currently connected.\n\n" +
            "The stored moderation summary is still available here, and you can reconnect that network before opening the card.",
            "Open User Card", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row)
            return;
        // Host and reason parts are left out when blank, so the copied line has no empty brackets
        // or dashes.
        var host = string.IsNullOrWhiteSpace(row.UserHost) ? "" : " (" + row.UserHost + ")";
        var reason = string.IsNullOrWhiteSpace(row.LastReason) ? "" : " — " + row.LastReason;
        try
        {
            ClipboardReliability.SetText($"{row.Nick}{host} on {row.NetworkHost}: {row.KickCount} kicks / {row.BanKickCount} ban-kicks across {row.ChannelCount} channel(s); last {row.LastEventLabel} in {row.LastChannel} by {row.LastKicker}{reason}");
            CountText.Text = "Copied moderation summary for " + row.Nick + ".";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Moderation People copy summary", ex);
            CountText.Text = "Could not copy moderation summary.";
            System.Windows.MessageBox.Show(this, "TorreTia couldn't copy the moderation summary.\n\n" + ex.Message, "People Summary", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    private void ClearPerson_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row)
            return;

        // Removing one local ledger identity is a deliberate user action.
        var entriesForPerson = UserModerationHistoryService.ReadForUser(row.NetworkName, row.NetworkHost, row.Nick, row.UserHost);
        // The counts in the prompt come from a fresh read of this person's entries, not from the
        // summary row.
        var banKicksForPerson = entriesForPerson.Count(x => x.WasBanKick);
        // Any answer other than Yes leaves the history untouched.
        if (MessageBox.Show(this,
                $"Clear TorreTia's local moderation history for {row.Nick}?\n\n" +
                $"This will remove {entriesForPerson.Count} kick{(entriesForPerson.Count == 1 ? "" : "s")} and {banKicksForPerson} ban-kick{(banKicksForPerson == 1 ? "" : "s")} matched to this nick / exact user@host on {row.NetworkHost}.\n\n" +
                "It will not remove IRC bans, change Channel Protection, or send anything to the network.",
                "Clear Person's Moderation History", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // On failure the user is warned and no reload happens.
        if (!UserModerationHistoryService.TryClearForUser(row.NetworkName, row.NetworkHost, row.Nick, row.UserHost))
        {
            System.Windows.MessageBox.Show(this, "TorreTia could not clear this person's moderation history. The existing history was kept unchanged.",
                "Clear Moderation History", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // A successful clear reloads the list so the grid and counts reflect the removed entries.
        TaskReliability.Observe(RefreshListAsync(), "Moderation People refresh");
    }
}
