/*
 * Fetches a server's channel list over IRC LIST and shows the entries in a grid that can be
 * filtered locally, joined by double-click or added to the network's auto-join list. Entries
 * arrive on the client's reader thread and go into a concurrent queue; a single scheduled
 * Dispatcher drain moves them into the displayed collection in batches. Each request is tied to a
 * captured live-session generation, and callbacks, drains, finalization and the timeout watchdog
 * all drop work whose generation is no longer current. Busy flags, a stream-timed-out latch and a
 * session-invalidated latch decide whether RunSearch may send another LIST.
 */
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;
using static TorreTia.Core.IrcClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace TorreTia.App.Views;

/// <summary>
/// Server channel list window (/list). Sends LIST to the server and displays results
/// as they arrive. Supports wildcard search and double-click to join a channel.
/// </summary>
public partial class ChannelListWindow : Window
{
    private readonly NetworkViewModel _network;
    private readonly CancellationTokenSource _lifetimeCts = new();
    private readonly List<ChannelListEntry> _allEntries = new();
    /// <summary>
    /// Case-insensitive set of channel names already accepted in the current request, so a repeated
    /// 322 reply for the same channel (in any letter case) is shown once.
    /// </summary>
    private readonly HashSet<string> _seenChannels = new(StringComparer.OrdinalIgnoreCase);
    private readonly ObservableCollection<ChannelListEntry> _displayed = new();
    /// <summary>
    /// Hand-off between the socket reader thread, which enqueues, and the UI thread, which dequeues
    /// inside DrainPendingEntries.
    /// </summary>
    private readonly ConcurrentQueue<ChannelListEntry> _pendingEntries = new();
    private readonly Func<bool> _saveProfiles;
    private const int MaxChannelListEntries = 25_000;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so that at most one drain is posted to the Dispatcher at a
    /// time.
    /// </summary>
    private int _entryDrainScheduled;
    /// <summary>
    /// Counts every entry accepted for the current request, including those past the cap, and is
    /// compared against MaxChannelListEntries.
    /// </summary>
    private int _receivedEntryCount;
    private int _droppedEntryCount;
    private bool _listEndReceived;
    /// <summary>
    /// Unique entries actually stored in _allEntries, which is smaller than _receivedEntryCount
    /// when duplicates or dropped entries occur.
    /// </summary>
    private int _entryCount;
    private string? _lastQuery;
    private bool _listInProgress;
    /// <summary>
    /// Generation captured when the LIST was sent; 0 means no request has captured one yet, which
    /// OnConnectionStateChanged treats as having no current session.
    /// </summary>
    private long _listSessionGeneration;
    /// <summary>
    /// Set once the watchdog fires, and RunSearch refuses all further LIST requests while it is
    /// set.
    /// </summary>
    private bool _listStreamTimedOut;
    private bool _closed;
    private bool _joinInProgress;
    /// <summary>
    /// Latched true after a disconnect and never cleared, so the only way back to searching or
    /// joining is a new window.
    /// </summary>
    private bool _sessionInvalidated;
    private CancellationTokenSource? _listTimeoutCts;
    private readonly DispatcherTimer _filterDebounceTimer;

    public ChannelListWindow(
        NetworkViewModel network,
        Func<bool> saveProfiles,
        string? initialQuery = null)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "ChannelList");
        _network = network;
        _saveProfiles = saveProfiles;
        ChannelGrid.ItemsSource = _displayed;

        // The filter box is buffered so that each key press does not rebuild the whole
        // displayed list.
        _filterDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        // The timer is restarted on each filter keystroke, so this runs once, 180 ms after the
        // last change, and stops itself so it does not repeat.
        _filterDebounceTimer.Tick += (_, _) =>
        {
            _filterDebounceTimer.Stop();
            if (!_closed)
            {
                RebuildDisplayed();
            }
        };

        // These handlers can be raised off the UI thread, so each one either returns early or
        // marshals its work through the Dispatcher.
        _network.Client.ChannelListEntryReceived += OnEntryReceived;
        _network.Client.ChannelListEnded += OnListEnded;
        _network.Client.StateChanged += OnConnectionStateChanged;
        _network.Retired += Network_Retired;
        Closed += (_, _) =>
        {
            _closed = true;
            // Cancelling the lifetime token aborts in-flight LIST and JOIN sends, whose catch
            // blocks then skip touching controls.
            try { _lifetimeCts.Cancel(); } catch { /* disposed elsewhere */ }
            _filterDebounceTimer.Stop();
            _listTimeoutCts?.Cancel();
            _listTimeoutCts = null;
            _network.Client.ChannelListEntryReceived -= OnEntryReceived;
            _network.Client.ChannelListEnded -= OnListEnded;
            _network.Client.StateChanged -= OnConnectionStateChanged;
            _network.Retired -= Network_Retired;

            // Do not retain raw (unstripped) server topics after the user has dismissed the
            // window.  The next open starts a fresh session-scoped list.
            _allEntries.Clear();
            _seenChannels.Clear();
            _displayed.Clear();
            // Empties anything the reader thread queued that a drain has not yet taken, so the
            // queued entries are released along with the lists.
            while (_pendingEntries.TryDequeue(out _)) { }
        };

        QueryBox.Text = initialQuery ?? "";
        // Starts the first request straight away; a null query becomes an unfiltered LIST.
        RunSearch(initialQuery);
    }

    /// <summary>
    /// Reacts only to Disconnected. Other state changes leave the window alone, and the actual work
    /// runs on the UI thread.
    /// </summary>
    private void OnConnectionStateChanged(ConnectionState state)
    {
        if (state != ConnectionState.Disconnected || _closed)
        {
            return;
        }

        // Posting to a Dispatcher that is shutting down would never run, so the handler gives up
        // instead.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            if (_closed)
            {
                return;
            }

            // A disconnect that belongs to an older session, while this window's captured
            // generation is still live, does not invalidate the window.
            if (_listSessionGeneration != 0 && _network.IsLiveSessionCurrent(_listSessionGeneration))
            {
                return;
            }

            // A disconnect marks the rows already on screen as belonging to an old IRC session.
            // They remain inspectable and still sort/filter locally, but additional LIST messages
            // or JOIN sends are disabled until the user closes and reopens the window on the new
            // connection generation.  This avoids a reconnect race where a late LIST end from the
            // previous session could enable the button while the new handshake is in progress.
            _sessionInvalidated = true;
            _listInProgress = false;
            _listStreamTimedOut = false;
            _listTimeoutCts?.Cancel();
            while (_pendingEntries.TryDequeue(out _)) { }
            // Clears the drain flag together with the queue so that a later enqueue can schedule a
            // fresh drain.
            Interlocked.Exchange(ref _entryDrainScheduled, 0);
            SetServerSearchEnabled(false);
            StatusText.Text = _entryCount > 0
                ? $"Disconnected. The {_entryCount} channel(s) shown belong to the previous IRC session; reopen Channel List after reconnect before searching or joining."
                : "Disconnected. Reopen Channel List after reconnect before requesting a new list.";
        });
    }

    /// <summary>
    /// Closes the window on the UI thread when its network is retired, which also runs the Closed
    /// cleanup and unsubscribes all handlers.
    /// </summary>
    private void Network_Retired(object? sender, EventArgs e)
    {
        if (_closed)
        {
            return;
        }

        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            if (!_closed)
            {
                Close();
            }
        });
    }

    /// <summary>
    /// Converts a plain word into a contains-pattern for LIST. For example, "linux" becomes
    /// "*linux*". "#lin*", "a?c", "&gt;50" and "&lt;10" pass through trimmed. Null or whitespace is
    /// returned unchanged, which means "list everything".
    /// </summary>
    private static string? SmartenQuery(string? query)
    {
        if (string.IsNullOrWhiteSpace(query)) return query;
        var trimmed = query.Trim();
        // mIRC-style: no wildcards → wildcard both sides (contains).
        if (trimmed.Contains('*') || trimmed.Contains('?') ||
            trimmed.StartsWith('>') || trimmed.StartsWith('<'))
        {
            return trimmed;
        }
        return "*" + trimmed + "*";
    }

    /// <summary>
    /// The guards are checked in a fixed order: a dead session, then an active request, then a
    /// stream that never ended. Any of them only updates the status text and sends nothing.
    /// </summary>
    public void RunSearch(string? query)
    {
        if (_sessionInvalidated)
        {
            StatusText.Text = "This Channel List window belongs to the previous IRC session. Close it and reopen Channel List.";
            return;
        }

        if (_listInProgress)
        {
            StatusText.Text = "The current server channel list is still loading. Wait for it to finish before starting another server search.";
            return;
        }

        if (_listStreamTimedOut)
        {
            // Do not send a second overlapping LIST while the first reply may yet arrive.
            StatusText.Text = "The previous LIST stream never ended, so TorreTia will not start an overlapping LIST request. Reconnect this network, then try again.";
            return;
        }

        // IRC LIST: supports * and ?, and >n/<n user-count filters.
        // Without wildcards many IRCds return nothing, or search the topic.
        // A failed command must be surfaced and logged rather than disappearing in a
        // floating fire-and-forget task.
        TaskReliability.Observe(RunSearchAsync(query), "Channel List search");
    }

    private async Task RunSearchAsync(string? query)
    {
        // raw is what the user sees in the box; serverQuery is the wildcard form that is actually
        // sent.
        var raw = query?.Trim() ?? "";
        var serverQuery = SmartenQuery(query);
        QueryBox.Text = raw;
        _lastQuery = serverQuery;

        // Start a brand-new, generation-bound list snapshot.  The queue is cleared here and the
        // reader drops every callback whose captured session is no longer current.
        _allEntries.Clear();
        _seenChannels.Clear();
        _displayed.Clear();
        while (_pendingEntries.TryDequeue(out _)) { }
        Interlocked.Exchange(ref _entryDrainScheduled, 0);
        _listEndReceived = false;
        _receivedEntryCount = 0;
        _droppedEntryCount = 0;
        _entryCount = 0;
        _listSessionGeneration = _network.CaptureLiveSessionGeneration();
        // If no live session exists, the request is abandoned with the controls left enabled,
        // because no LIST was sent and no watchdog was started.
        if (!_network.IsLiveSessionCurrent(_listSessionGeneration))
        {
            _listInProgress = false;
            SetServerSearchEnabled(true);
            StatusText.Text = "Reconnect this network before requesting the channel list.";
            return;
        }
        // Setting this before the send opens the gate in OnEntryReceived, so replies that arrive
        // even before the await finishes are accepted.
        _listInProgress = true;
        SetServerSearchEnabled(false);

        // The timer here is a defensive UI watchdog for servers that never emit a final RPL_LISTEND;
        // it is cancelled when a later search starts.
        _listTimeoutCts?.Cancel();
        var timeoutCts = new CancellationTokenSource();
        _listTimeoutCts = timeoutCts;
        TaskReliability.Observe(WatchListTimeoutAsync(timeoutCts), "Channel List timeout watcher");
        StatusText.Text = string.IsNullOrWhiteSpace(raw)
            ? "Requesting the channel list from the server..."
            : "Searching the server for " + raw + "...";
        try
        {
            // TryRunLiveSessionSendAsync returns false when the captured generation is no longer
            // live; the UI is then reset instead of waiting for replies that will never count.
            if (!await _network.TryRunLiveSessionSendAsync(
                    _listSessionGeneration,
                    () => _network.Client.ListAsync(serverQuery, _lifetimeCts.Token)))
            {
                if (!_closed)
                {
                    _listInProgress = false;
                    _listTimeoutCts?.Cancel();
                    while (_pendingEntries.TryDequeue(out _)) { }
                    SetServerSearchEnabled(true);
                    StatusText.Text = "The IRC session changed while LIST was being requested. Request a fresh list on the current connection.";
                }
                return;
            }
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
            // The window is being disposed; do not mutate controls on a closed/retired network.
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Channel List request", ex);
            if (_closed)
            {
                return;
            }

            _listInProgress = false;
            _listTimeoutCts?.Cancel();
            SetServerSearchEnabled(true);
            StatusText.Text = "Could not request the channel list: " + ex.Message;
        }
    }

    /// <summary>
    /// Search, refresh and the query box are toggled together, so a user cannot edit or resend the
    /// query while a LIST is outstanding. The method does nothing once the window is closed.
    /// </summary>
    private void SetServerSearchEnabled(bool enabled)
    {
        if (_closed)
        {
            return;
        }

        SearchButton.IsEnabled = enabled;
        RefreshButton.IsEnabled = enabled;
        QueryBox.IsEnabled = enabled;
    }

    private async Task WatchListTimeoutAsync(CancellationTokenSource timeoutCts)
    {
        var token = timeoutCts.Token;
        try
        {
            // Started from the UI thread, so after the two-minute delay the method continues there
            // and can touch controls directly.
            await Task.Delay(TimeSpan.FromMinutes(2), token);
            // These checks skip a watchdog that has been superseded or cancelled, or whose list
            // has already finished.
            if (_closed || token.IsCancellationRequested || !_listInProgress)
            {
                return;
            }

            if (!_network.IsLiveSessionCurrent(_listSessionGeneration))
            {
                return;
            }

            _listInProgress = false;
            // Latches the timeout. Unlike FinalizeList, this leaves the controls disabled, because
            // late 322 replies from this stream could still arrive.
            _listStreamTimedOut = true;
            SetServerSearchEnabled(false);
            StatusText.Text = $"The server did not finish the channel list. {_entryCount} channel(s) were received before the timeout. Reconnect before starting another LIST so late replies cannot mix with a new result set.";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A new search cancelled this watchdog.
        }
        finally
        {
            // A newer search may already have stored its own source; only this watchdog's own
            // reference is cleared, so the newer one stays cancellable.
            if (ReferenceEquals(_listTimeoutCts, timeoutCts))
            {
                _listTimeoutCts = null;
            }

            timeoutCts.Dispose();
        }
    }

    private void Search_Click(object sender, RoutedEventArgs e) => RunSearch(QueryBox.Text);

    private void QueryBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            RunSearch(QueryBox.Text);
        }
    }

    /// <summary>
    /// Runs on the reader thread and only enqueues. For example, once 25,000 entries have been
    /// accepted, the 25,001st and every later one are counted in _droppedEntryCount and discarded.
    /// </summary>
    private void OnEntryReceived(ChannelListEntry rawEntry)
    {
        // Many 322 replies can arrive on the socket reader thread.  Accept entries from only the
        // current LIST snapshot and never touch ObservableCollection/control properties
        // off-thread; the collection is only mutated inside the batch drain marshalled onto the
        // UI Dispatcher.
        if (_closed || !_listInProgress || !_network.IsLiveSessionCurrent(_listSessionGeneration))
        {
            return;
        }

        // This gate prevents a hostile LIST burst from flooding the UI queue.
        if (Interlocked.Increment(ref _receivedEntryCount) > MaxChannelListEntries)
        {
            Interlocked.Increment(ref _droppedEntryCount);
            return;
        }

        _pendingEntries.Enqueue(rawEntry);
        ScheduleEntryDrain();
    }

    private void ScheduleEntryDrain()
    {
        if (_closed)
        {
            return;
        }

        // Exchange returns the old value. Only the caller that changes it from 0 to 1 posts a
        // drain; every other caller relies on that pending drain.
        if (Interlocked.Exchange(ref _entryDrainScheduled, 1) != 0)
        {
            return;
        }

        // Background priority lets input and rendering run between batches while a large list is
        // loading.
        Dispatcher.BeginInvoke(DrainPendingEntries, DispatcherPriority.Background);
    }

    private void DrainPendingEntries()
    {
        // Work from a request whose session has gone is discarded rather than shown. When no
        // request is active, the queue is drained normally.
        if (_closed || (_listInProgress && !_network.IsLiveSessionCurrent(_listSessionGeneration)))
        {
            while (_pendingEntries.TryDequeue(out _)) { }
            Interlocked.Exchange(ref _entryDrainScheduled, 0);
            return;
        }

        var processed = 0;
        // At most 250 entries per pass. For example, 600 queued entries are handled in passes of
        // 250, 250 and 100, each posted again through ScheduleEntryDrain.
        while (processed < 250 && _pendingEntries.TryDequeue(out var rawEntry))
        {
            processed++;
            if (!_seenChannels.Add(rawEntry.Channel))
            {
                continue;
            }

            // Only the stored copy has mIRC formatting stripped from its topic, so both filtering
            // and display see plain text.
            var entry = rawEntry with { Topic = MircTextFormatter.StripFormatting(rawEntry.Topic) };
            _allEntries.Add(entry);
            _entryCount++;
            // New rows respect whatever filter text is active, so the grid does not need a rebuild
            // while loading.
            if (MatchesFilter(entry, FilterBox.Text))
                _displayed.Add(entry);
        }

        if (processed > 0 && !_listEndReceived)
        {
            StatusText.Text = $"Loading... {_entryCount} channel(s) so far.";
        }

        // The flag is reset before the queue is checked. An entry enqueued just after the loop
        // found the flag still set and skipped scheduling, so the IsEmpty check below picks it up.
        Interlocked.Exchange(ref _entryDrainScheduled, 0);

        if (!_pendingEntries.IsEmpty)
        {
            ScheduleEntryDrain();
        }
        else if (_listEndReceived && _listInProgress)
        {
            // Finalizes only after the end marker has arrived and every queued entry has been
            // drained, so the final count includes all entries.
            FinalizeList();
        }
    }

    private void OnListEnded()
    {
        // The reader thread reaches the end marker independently from the entries still queued
        // for the Dispatcher.  Drain everything that belongs to this request before replacing
        // the loading status or re-enabling controls.
        if (_closed || !_listInProgress || !_network.IsLiveSessionCurrent(_listSessionGeneration))
        {
            return;
        }

        // Finalization is not done here. The drain finalizes once the queue is empty; with an
        // empty queue, the next drain processes nothing and finalizes at once.
        _listEndReceived = true;
        ScheduleEntryDrain();
    }

    /// <summary>
    /// Runs once per request on the UI thread. It clears the busy state, stops the watchdog,
    /// re-enables the controls and reports the count along with how many entries were ignored.
    /// </summary>
    private void FinalizeList()
    {
        if (_closed || !_listInProgress || !_network.IsLiveSessionCurrent(_listSessionGeneration))
        {
            return;
        }

        _listInProgress = false;
        _listStreamTimedOut = false;
        _listTimeoutCts?.Cancel();
        SetServerSearchEnabled(true);

        // _droppedEntryCount is written with Interlocked on the reader thread, so it is read with
        // Volatile here.
        var dropped = Volatile.Read(ref _droppedEntryCount);
        StatusText.Text = dropped > 0
            ? $"{_entryCount} channel(s) shown. The server returned more than {MaxChannelListEntries:N0} entries, so {dropped:N0} additional entries were ignored for safety."
            : $"{_entryCount} channel(s).";
        // Only an unfiltered list is reordered. It is sorted by user count, largest first, since
        // (b, a) is compared, and the grid is then rebuilt in that order.
        if (string.IsNullOrWhiteSpace(_lastQuery))
        {
            _allEntries.Sort((a, b) => b.UserCount.CompareTo(a.UserCount));
            RebuildDisplayed();
        }
    }

    /// <summary>
    /// Repopulates the grid from _allEntries in stored order using the current filter text. With an
    /// empty filter, every stored entry is shown.
    /// </summary>
    private void RebuildDisplayed()
    {
        _displayed.Clear();
        foreach (var entry in _allEntries)
        {
            if (MatchesFilter(entry, FilterBox.Text))
                _displayed.Add(entry);
        }
    }

    /// <summary>
    /// Local filter uses plain case-insensitive substring matching on the channel name or the
    /// stripped topic; wildcards have no special meaning here.
    /// </summary>
    private static bool MatchesFilter(ChannelListEntry entry, string filter)
    {
        return string.IsNullOrWhiteSpace(filter) ||
               entry.Channel.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
               entry.Topic.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_closed)
        {
            return;
        }

        // Stop followed by Start restarts the 180 ms interval, so fast typing causes only one
        // rebuild.
        _filterDebounceTimer.Stop();
        _filterDebounceTimer.Start();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RunSearch(QueryBox.Text);
    }

    /// <summary>
    /// Sends a JOIN for a listed channel. It refuses while another join is running, after the
    /// session has been invalidated, when not connected, or when the client already reports that
    /// channel as joined.
    /// </summary>
    private async Task JoinChannelAsync(ChannelListEntry entry)
    {
        if (_closed || _joinInProgress)
        {
            return;
        }

        if (_sessionInvalidated)
        {
            StatusText.Text = "This channel list belongs to the previous IRC session. Reopen Channel List before joining from it.";
            return;
        }

        if (_network.State != ConnectionState.Connected)
        {
            // This is expected after a reconnect/idle-drop, so it should not create a modal error.
            StatusText.Text = "Reconnect this network before joining a channel.";
            return;
        }

        if (_network.Client.IsOnChannel(entry.Channel))
        {
            StatusText.Text = "You are already in " + entry.Channel + ".";
            return;
        }

        _joinInProgress = true;
        // Captures a fresh generation rather than the list's own generation, because the JOIN is
        // bound to the session that is live at click time.
        var generation = _network.CaptureLiveSessionGeneration();
        // Disabling the grid together with _joinInProgress blocks a second double-click or menu
        // join until this send settles.
        ChannelGrid.IsEnabled = false;
        StatusText.Text = "Joining " + entry.Channel + "...";
        try
        {
            if (!await _network.TryRunLiveSessionSendAsync(
                    generation,
                    () => _network.Client.JoinAsync(entry.Channel, null, _lifetimeCts.Token)))
            {
                if (!_closed)
                {
                    StatusText.Text = "The IRC connection changed while the JOIN was being sent; the old result was discarded.";
                }

                return;
            }

            if (_closed)
            {
                return;
            }

            StatusText.Text = "JOIN request sent for " + entry.Channel + ".";
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
            // The hosting window was closed while the send was still in flight.
        }
        catch (Exception ex)
        {
            if (_closed)
            {
                return;
            }

            // The exception text is shown only if the session is still the same one; otherwise the
            // failure is reported as a connection change.
            StatusText.Text = _network.IsLiveSessionCurrent(generation)
                ? "Could not join " + entry.Channel + ": " + ex.Message
                : "The IRC connection changed before the JOIN completed.";
        }
        finally
        {
            // Always clears the busy flag; the grid is re-enabled only while the window is still
            // open.
            _joinInProgress = false;
            if (!_closed)
            {
                ChannelGrid.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Changes the auto-join list in memory, notifies listeners and then persists it. If saving
    /// returns false, it undoes the change and notifies listeners again, so the profile matches
    /// what was stored.
    /// </summary>
    private void ToggleFavourite(ChannelListEntry entry)
    {
        // Membership is checked case-insensitively, so "#Foo" and "#foo" count as the same
        // favourite.
        var wasFavourite = _network.Profile.AutoJoinChannels.Contains(entry.Channel,
            StringComparer.OrdinalIgnoreCase);
        if (wasFavourite)
        {
            _network.Profile.AutoJoinChannels.RemoveAll(c =>
                string.Equals(c, entry.Channel, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            _network.Profile.AutoJoinChannels.Add(entry.Channel);
        }

        _network.NotifyProfileChanged();
        var saveSucceeded = _saveProfiles();
        if (saveSucceeded)
        {
            StatusText.Text = wasFavourite
                ? "Removed " + entry.Channel + " from this network's auto-join list."
                : "Added " + entry.Channel + " to this network's auto-join list.";
            return;
        }

        // A menu command that cannot be persisted must not imply that the next launch will
        // auto-join the channel. Restore the previous favourite state and continue running.
        if (wasFavourite)
        {
            // Re-adds the channel only if it is missing, which avoids a duplicate entry when
            // restoring a removal.
            if (!_network.Profile.AutoJoinChannels.Contains(entry.Channel, StringComparer.OrdinalIgnoreCase))
            {
                _network.Profile.AutoJoinChannels.Add(entry.Channel);
            }
        }
        else
        {
            // Undoes a failed add by removing every case-insensitive match of the channel.
            _network.Profile.AutoJoinChannels.RemoveAll(c =>
                string.Equals(c, entry.Channel, StringComparison.OrdinalIgnoreCase));
        }

        _network.NotifyProfileChanged();
        StatusText.Text = "TorreTia could not save the auto-join change, so the previous setting was restored.";
    }

    /// <summary>
    /// Joins the selected row; the task is observed so that failures are logged rather than lost.
    /// </summary>
    private void ChannelGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ChannelGrid.SelectedItem is ChannelListEntry entry)
        {
            TaskReliability.Observe(JoinChannelAsync(entry), "Channel List join");
        }
    }

    /// <summary>
    /// Builds a new context menu on each right-click. Its check mark reflects the favourite state
    /// at the moment the menu opens.
    /// </summary>
    private void ChannelGrid_RowRightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow row || row.Item is not ChannelListEntry entry) return;
        // Selects the clicked row so the menu visibly applies to it.
        ChannelGrid.SelectedItem = entry;

        var isFavourite = _network.Profile.AutoJoinChannels
            .Contains(entry.Channel, StringComparer.OrdinalIgnoreCase);

        var menu = new ContextMenu();

        var joinItem = new MenuItem { Header = "Join" };
        joinItem.Click += (_, _) => TaskReliability.Observe(JoinChannelAsync(entry), "Channel List join");
        menu.Items.Add(joinItem);

        var favItem = new MenuItem
        {
            Header = "Add to Favourites (Auto-Join)",
            IsCheckable = true,
            IsChecked = isFavourite
        };
        favItem.Click += (_, _) => ToggleFavourite(entry);
        menu.Items.Add(favItem);

        menu.IsOpen = true;
        // Marks the event handled so the click does not also trigger other handling of the event.
        e.Handled = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
