/*
 * Lists recent chat messages and actions that mention the user's current nick or a configured
 * highlight word, and lets the user search them, copy one, open its conversation or open message
 * search. RefreshListAsync snapshots the loaded networks on the UI thread, reads matching
 * activity-history entries on a worker thread, and replaces _all only if no newer refresh has
 * started. Live entries are added to the front of _all, and a short timer batches the
 * re-filtering. ApplyFilter is what fills the grid and count text from _all. Closing sets
 * _isClosed, stops the timers, cancels any refresh and unsubscribes every handler, and handlers
 * check that flag before touching controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

public partial class MentionsInboxWindow : Window
{
    /// <summary>
    /// Plain copy of the network fields that matching needs, so the worker-thread query reads this
    /// list rather than the live view models.
    /// </summary>
    private sealed record NetworkMentionSnapshot(string Name, string Host, string CurrentNick);

    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Token source of the refresh in flight. A new refresh cancels it, and a refresh's finally
    /// block clears the field only if it still holds that refresh's own source.
    /// </summary>
    private CancellationTokenSource? _refreshCancellation;
    /// <summary>
    /// Each refresh increments this and keeps its own value. If the field has moved on by the time
    /// results arrive, a later refresh has started and these results are dropped.
    /// </summary>
    private int _refreshGeneration;
    /// <summary>
    /// Set only in the Closed handler. Async continuations and dispatcher callbacks check it
    /// because they can run after the window has closed.
    /// </summary>
    private bool _isClosed;
    private MentionRow? Selected => MentionsGrid.SelectedItem as MentionRow;
    /// <summary>
    /// Unfiltered rows, newest first. The refresh query and live inserts both cap it at 1000. A
    /// refresh replaces the whole list, while live inserts change it in place.
    /// </summary>
    private List<MentionRow> _all = new();
    /// <summary>
    /// Each keystroke restarts this timer, so filtering runs 180 ms after typing pauses.
    /// </summary>
    private readonly DispatcherTimer _searchDebounceTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(180)
    };
    /// <summary>
    /// Each live entry restarts this timer, so a burst of entries causes one ApplyFilter, 120 ms
    /// after the last one.
    /// </summary>
    private readonly DispatcherTimer _liveRefreshTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(120)
    };
    private sealed record MentionRow(DateTimeOffset Timestamp, string NetworkName, string NetworkHost, string BufferName, string Sender, string Text, string MatchLabel)
    {
        /// <summary>
        /// Works out the time zone and format from settings on every read, so a settings change
        /// shows up the next time the label is read.
        /// </summary>
        public string TimeLabel => TimeZoneInfo.ConvertTime(Timestamp, AppSettings.Instance.EffectiveTimeZone).ToString(TimestampFormatConverter.ToDotNetFormat(AppSettings.Instance.TimestampFormat));
    }

    public MentionsInboxWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        WindowPlacementService.Attach(this, "MentionsInbox");
        _searchDebounceTimer.Tick += (_, _) =>
        {
            // Stopping inside Tick makes the timer fire once per restart instead of repeating.
            _searchDebounceTimer.Stop();
            ApplyFilter();
        };
        _liveRefreshTimer.Tick += (_, _) =>
        {
            _liveRefreshTimer.Stop();
            if (!_isClosed)
                ApplyFilter();
        };
        // The first load waits for Loaded so that SearchBox and the grid exist. Observe receives
        // the task without awaiting it.
        Loaded += (_, _) => TaskReliability.Observe(InitializeAsync(), "Mentions Inbox initial load");
        // These are static events, so the handlers hold this window until Closed removes them.
        ActivityHistoryService.EntryRecorded += OnEntryRecorded;
        ActivityHistoryService.HistoryCleared += OnActivityHistoryCleared;
        _viewModel.NetworkAdded += MainViewModel_NetworkChanged;
        _viewModel.NetworkRemoving += MainViewModel_NetworkChanged;
        Closed += (_, _) =>
        {
            _isClosed = true;
            _searchDebounceTimer.Stop();
            _liveRefreshTimer.Stop();
            // Cancels only. The refresh's own finally block disposes the source.
            _refreshCancellation?.Cancel();
            _refreshCancellation = null;
            ActivityHistoryService.EntryRecorded -= OnEntryRecorded;
            ActivityHistoryService.HistoryCleared -= OnActivityHistoryCleared;
            _viewModel.NetworkAdded -= MainViewModel_NetworkChanged;
            _viewModel.NetworkRemoving -= MainViewModel_NetworkChanged;
        };
    }

    private void MainViewModel_NetworkChanged(NetworkViewModel network)
    {
        // Network events may be raised off the UI thread, so the method posts itself to the
        // dispatcher and runs again there.
        if (_isClosed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;

        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => MainViewModel_NetworkChanged(network));
            return;
        }

        // The network list and each network's nick decide which entries count as mentions, so any
        // add or remove rebuilds the whole list.
        TaskReliability.Observe(RefreshListAsync(), "Mentions Inbox network-change refresh");
    }

    private async Task InitializeAsync()
    {
        await RefreshListAsync();
        // The window can close while the load is awaited, so focus is set only if it is still
        // open.
        if (!_isClosed)
            SearchBox.Focus();
    }

    private void OnEntryRecorded(ActivityHistoryEntry entry)
    {
        if (_isClosed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;

        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() =>
            {
                // The window can close between posting this callback and running it.
                if (!_isClosed)
                    OnEntryRecorded(entry);
            });
            return;
        }

        if (_isClosed)
            return;

        // Builds the row against a fresh snapshot of the networks. Entries that are not mentions
        // are dropped here.
        if (!TryCreateRow(entry, out var row))
            return;

        // Newest goes first. With 1000 rows, an insert makes 1001, and RemoveRange(1000, 1) drops
        // the oldest.
        _all.Insert(0, row!);
        if (_all.Count > 1000)
            _all.RemoveRange(1000, _all.Count - 1000);

        _liveRefreshTimer.Stop();
        _liveRefreshTimer.Start();
    }

    private async Task<bool> RefreshListAsync()
    {
        _refreshCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _refreshCancellation = cancellation;
        // Increment first, so a refresh that started earlier sees a different value when it
        // finishes.
        var generation = ++_refreshGeneration;

        // Taken on the UI thread because the worker lambda below reads only this snapshot.
        var networks = _viewModel.NetworkGroups
            .SelectMany(g => g.Networks)
            .Select(n => new NetworkMentionSnapshot(n.Profile.Name, n.Profile.Host, n.Client.CurrentNick ?? string.Empty))
            .ToList();
        CountText.Text = "Loading mentions…";

        try
        {
            var rows = await Task.Run(() =>
            {
                cancellation.Token.ThrowIfCancellationRequested();
                // IsMentionCandidate is the predicate for the history read. TryCreateRow then
                // repeats the same checks to produce the label, and entries it rejects come back
                // as null and are filtered out.
                return ActivityHistoryService.ReadNewestMatching(1000, e => IsMentionCandidate(e, networks), cancellation.Token)
                    .Select(e => TryCreateRow(e, networks, out var row) ? row : null)
                    .Where(r => r != null)
                    .Cast<MentionRow>()
                    .ToList();
            }, cancellation.Token);
            // Stale results are dropped without touching _all or the controls.
            if (_isClosed || cancellation.IsCancellationRequested || generation != _refreshGeneration)
                return false;

            _all = rows;
            ApplyFilter();
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            // Only the latest refresh reports an error, so a superseded refresh cannot overwrite a
            // newer status.
            if (!_isClosed && generation == _refreshGeneration)
            {
                CountText.Text = "Could not load mentions.";
                ErrorLogService.Write("Mentions Inbox refresh", ex);
            }
            return false;
        }
        finally
        {
            // By now a newer refresh may hold the field. Clearing it only when it is this
            // refresh's source keeps that newer refresh cancellable.
            if (ReferenceEquals(_refreshCancellation, cancellation))
                _refreshCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Overload for live entries. It snapshots the current networks on every call.
    /// </summary>
    private bool TryCreateRow(ActivityHistoryEntry entry, out MentionRow? row)
    {
        var networks = _viewModel.NetworkGroups
            .SelectMany(g => g.Networks)
            .Select(n => new NetworkMentionSnapshot(n.Profile.Name, n.Profile.Host, n.Client.CurrentNick ?? string.Empty))
            .ToList();

        return TryCreateRow(entry, networks, out row);
    }

    /// <summary>
    /// Runs the same tests as TryCreateRow without building a row. Keep the two in step, or refresh
    /// and live updates will disagree.
    /// </summary>
    private static bool IsMentionCandidate(ActivityHistoryEntry entry, IReadOnlyList<NetworkMentionSnapshot> networks)
    {
        // The cutoff set by Clear All. Entries at or before it are hidden, not deleted.
        if (entry.Timestamp <= AppSettings.Instance.MentionsInboxClearedBeforeUtc)
            return false;

        // Kind is stored as text. Values that fail to parse are skipped, and only Message and
        // Action count.
        if (!Enum.TryParse<MessageKind>(entry.Kind, out var kind) || (kind != MessageKind.Message && kind != MessageKind.Action))
            return false;

        // Name and host must both match if possible, otherwise host alone. For example, an entry
        // named "A" on host "h" matches a loaded profile named "B" on "h" when no "A" on "h"
        // exists.
        var network = networks.FirstOrDefault(n => n.Name.Equals(entry.NetworkName, StringComparison.OrdinalIgnoreCase) && n.Host.Equals(entry.NetworkHost, StringComparison.OrdinalIgnoreCase))
            ?? networks.FirstOrDefault(n => n.Host.Equals(entry.NetworkHost, StringComparison.OrdinalIgnoreCase));
        if (network is null)
            return false;

        // The user's own lines are excluded, even when they contain a highlight word.
        if (!string.IsNullOrWhiteSpace(entry.Sender) && entry.Sender.Equals(network.CurrentNick, StringComparison.OrdinalIgnoreCase))
            return false;

        return MatchLabel(entry.Text, network.CurrentNick) is not null;
    }

    private static bool TryCreateRow(ActivityHistoryEntry entry, IReadOnlyList<NetworkMentionSnapshot> networks, out MentionRow? row)
    {
        row = null;
        if (entry.Timestamp <= AppSettings.Instance.MentionsInboxClearedBeforeUtc)
            return false;

        if (!Enum.TryParse<MessageKind>(entry.Kind, out var kind) || (kind != MessageKind.Message && kind != MessageKind.Action))
            return false;

        var network = networks.FirstOrDefault(n => n.Name.Equals(entry.NetworkName, StringComparison.OrdinalIgnoreCase) && n.Host.Equals(entry.NetworkHost, StringComparison.OrdinalIgnoreCase))
            ?? networks.FirstOrDefault(n => n.Host.Equals(entry.NetworkHost, StringComparison.OrdinalIgnoreCase));
        if (network is null)
            return false;

        var myNick = network.CurrentNick;
        if (!string.IsNullOrWhiteSpace(entry.Sender) && entry.Sender.Equals(myNick, StringComparison.OrdinalIgnoreCase))
            return false;

        var label = MatchLabel(entry.Text, myNick);
        if (label is null)
            return false;

        row = new MentionRow(entry.Timestamp, entry.NetworkName, entry.NetworkHost, entry.Buffer, entry.Sender, entry.Text, label);
        return true;
    }

    private static string? MatchLabel(string text, string myNick)
    {
        // The nick is checked before highlight words, and the first matching word in settings
        // order wins. Matching is a case-insensitive substring test, so nick "tia" matches
        // "Tiago". An empty or blank nick is skipped.
        if (!string.IsNullOrWhiteSpace(myNick) && text.Contains(myNick, StringComparison.OrdinalIgnoreCase))
            return "Nick: " + myNick;

        foreach (var word in AppSettings.Instance.HighlightWords)
        {
            if (!string.IsNullOrWhiteSpace(word) && text.Contains(word, StringComparison.OrdinalIgnoreCase))
                return "Word: " + word;
        }
        return null;
    }

    private void ApplyFilter()
    {
        var q = SearchBox.Text.Trim();
        // Builds a new list every time, so the grid never holds _all itself, which live inserts
        // change in place. The query is matched as a case-insensitive substring against five
        // fields, including the label.
        var filtered = string.IsNullOrWhiteSpace(q)
            ? _all.ToList()
            : _all.Where(x => x.NetworkName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                              x.BufferName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                              x.Sender.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                              x.Text.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                              x.MatchLabel.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

        MentionsGrid.ItemsSource = filtered;
        // N0 adds thousands separators, for example 1,000.
        CountText.Text = filtered.Count == 1 ? "1 mention/highlight" : $"{filtered.Count:N0} mentions/highlights";
    }

    private void OnActivityHistoryCleared(string networkName, string networkHost, string buffer)
    {
        if (_isClosed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;

        if (!Dispatcher.CheckAccess())
        {
            // The arguments are only passed along. Any clear rebuilds the whole list, whichever
            // buffer it named.
            Dispatcher.BeginInvoke(() => OnActivityHistoryCleared(networkName, networkHost, buffer));
            return;
        }

        TaskReliability.Observe(RefreshListAsync(), "Mentions Inbox activity-history clear refresh");
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        if (_all.Count == 0)
        {
            ActionStatusText.Text = "Mentions Inbox is already empty.";
            return;
        }

        var result = MessageBox.Show(this,
            "Clear all messages currently shown by Mentions Inbox?\n\n" +
            "This only clears the Mentions Inbox view. It does not delete Activity Timeline, Message Search, chat logs, or IRC messages. New mentions will appear normally.",
            "Clear Mentions Inbox", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (result != MessageBoxResult.Yes)
            return;

        // Clearing works by moving the cutoff to now. If saving fails, the old cutoff is restored
        // so that memory matches what is stored and nothing disappears.
        var oldCutoff = AppSettings.Instance.MentionsInboxClearedBeforeUtc;
        AppSettings.Instance.MentionsInboxClearedBeforeUtc = DateTimeOffset.UtcNow;
        if (!AppSettings.Instance.TrySave())
        {
            AppSettings.Instance.MentionsInboxClearedBeforeUtc = oldCutoff;
            MessageBox.Show(this, "TorreTia could not save the Mentions Inbox clear state. Nothing was cleared.",
                "Mentions Inbox", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _all.Clear();
        // The list is emptied and filtered right away, so a pending search tick has nothing left
        // to do.
        _searchDebounceTimer.Stop();
        ApplyFilter();
        ActionStatusText.Text = "Mentions Inbox cleared. New mentions will appear here normally.";
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Start();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => TaskReliability.Observe(RefreshAndReportAsync(), "Mentions Inbox manual refresh");

    private async Task RefreshAndReportAsync()
    {
        if (await RefreshListAsync() && !_isClosed)
            ActionStatusText.Text = "Mentions refreshed.";
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row)
        {
            ActionStatusText.Text = "Select a mention first.";
            return;
        }

        try
        {
            // Copies the row in the form "[time] network buffer <sender> text".
            ClipboardReliability.SetText($"[{row.TimeLabel}] {row.NetworkName} {row.BufferName} <{row.Sender}> {row.Text}");
            ActionStatusText.Text = "Mention copied.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Mentions Inbox copy", ex);
            ActionStatusText.Text = "Could not copy the mention.";
            MessageBox.Show(this, "TorreTia couldn't copy that mention.\n\n" + ex.Message, "Mentions Inbox", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenConversation_Click(object sender, RoutedEventArgs e) => OpenSelected();

    private void MentionsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelected();

    private void OpenSelected()
    {
        if (Selected is not { } row)
        {
            ActionStatusText.Text = "Select a mention first.";
            return;
        }

        var allNetworks = _viewModel.NetworkGroups.SelectMany(g => g.Networks).ToList();
        // Tries name and host, then host alone, then name alone. Name alone is a fallback that
        // matching mentions does not use.
        var network = allNetworks.FirstOrDefault(n => n.Profile.Name.Equals(row.NetworkName, StringComparison.OrdinalIgnoreCase) && n.Profile.Host.Equals(row.NetworkHost, StringComparison.OrdinalIgnoreCase))
            ?? allNetworks.FirstOrDefault(n => n.Profile.Host.Equals(row.NetworkHost, StringComparison.OrdinalIgnoreCase))
            ?? allNetworks.FirstOrDefault(n => n.Profile.Name.Equals(row.NetworkName, StringComparison.OrdinalIgnoreCase));
        if (network is null)
        {
            ActionStatusText.Text = "That network is not currently loaded.";
            return;
        }

        var buffer = network.Buffers.FirstOrDefault(b => b.Name.Equals(row.BufferName, StringComparison.OrdinalIgnoreCase));
        if (buffer is null)
        {
            // Missing channel buffers are not created here. The user is asked to rejoin instead.
            if (network.Client.IsChannelName(row.BufferName))
            {
                ActionStatusText.Text = row.BufferName + " is a historical channel mention. Rejoin the channel before opening it.";
                return;
            }
            // A missing non-channel buffer is created as a query so that the conversation can be
            // shown.
            buffer = network.GetOrCreateBuffer(row.BufferName, BufferKind.Query);
        }

        _viewModel.ActiveBuffer = buffer;
        // Brings the main window back from minimized and activates it so the buffer now active
        // there can be seen.
        if (Owner is MainWindow main)
        {
            if (main.WindowState == WindowState.Minimized)
                main.WindowState = WindowState.Normal;
            main.Show();
            main.Activate();
        }
        ActionStatusText.Text = "Opened " + row.BufferName + ".";
    }

    private void MessageSearch_Click(object sender, RoutedEventArgs e)
    {
        var row = Selected;
        // Pre-filled from the selected row. With no selection, all three values are null.
        var window = new MessageSearchWindow(_viewModel, row?.NetworkName, row?.BufferName, row?.Sender, null)
        {
            Owner = this
        };
        window.Show();
    }
}
