/*
 * Shows a filtered, time-ordered list of activity for one chat buffer. It merges persisted
 * history, read on a background thread, with live messages that arrive through the buffer's
 * message collection. _allRows is the deduplicated working set, capped at MaxTimelineRows;
 * _knownRowKeys mirrors its keys so duplicates can be detected; _visibleRows is the filtered
 * subset bound to the list. RebuildAsync replaces the working set wholesale and then re-filters
 * it, while new live messages are inserted one by one in timestamp order. Closing the window
 * cancels any pending rebuild, saves column widths and the selected filter, and detaches every
 * handler it attached.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

public partial class ActivityTimelineWindow
{
    /// <summary>
    /// One cap serves both the history read in RebuildAsync and the trimming of the live working
    /// set.
    /// </summary>
    private const int MaxTimelineRows = 5000;
    private readonly BufferViewModel _buffer;
    private readonly System.Windows.Threading.DispatcherTimer _filterTimer;
    private List<TimelineRow> _allRows = new();
    private readonly ObservableCollection<TimelineRow> _visibleRows = new();
    /// <summary>
    /// Holds RowKey of every row currently in _allRows. The ordinal comparer means keys that differ
    /// only in letter case count as distinct rows.
    /// </summary>
    private readonly HashSet<string> _knownRowKeys = new(System.StringComparer.Ordinal);
    private bool _closed;
    private System.Threading.CancellationTokenSource? _rebuildCancellation;
    /// <summary>
    /// Each rebuild increments this counter. A rebuild whose number is no longer current discards
    /// its result, so a slower, older read cannot overwrite a newer one.
    /// </summary>
    private int _rebuildGeneration;

    public ActivityTimelineWindow(BufferViewModel buffer)
    {
        _buffer = buffer;
        // Debounces typing in the search box: the filter runs only after 180 ms without a
        // keystroke.
        _filterTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = System.TimeSpan.FromMilliseconds(180)
        };
        _filterTimer.Tick += FilterTimer_Tick;
        InitializeComponent();
        _buffer.Retired += Buffer_Retired;
        Closed += (_, _) => _buffer.Retired -= Buffer_Retired;
        WindowPlacementService.Attach(this, "ActivityTimeline");
        HeadingText.Text = $"{buffer.Network.Profile.Name} / {buffer.Name} — Activity Timeline";
        Title = $"Activity Timeline - {buffer.Name}";
        TimelineList.ItemsSource = _visibleRows;
        // The first history load waits for Loaded. Until it finishes, _allRows is empty and the
        // empty-state panel shows.
        Loaded += (_, _) => TaskReliability.Observe(RebuildAsync(), "Activity Timeline initial load");
        RestoreUiState();
        _buffer.Messages.CollectionChanged += Messages_CollectionChanged;
        ActivityHistoryService.HistoryCleared += ActivityHistoryService_HistoryCleared;
        // _closed is set before anything else, so handlers that run late (collection changes,
        // queued dispatcher work, timer ticks) see the window as closed and do nothing.
        Closed += (_, _) =>
        {
            _closed = true;
            _rebuildCancellation?.Cancel();
            _rebuildCancellation = null;
            _filterTimer.Stop();
            _filterTimer.Tick -= FilterTimer_Tick;
            SaveUiState();
            _buffer.Messages.CollectionChanged -= Messages_CollectionChanged;
            ActivityHistoryService.HistoryCleared -= ActivityHistoryService_HistoryCleared;
        };
    }

    private void RestoreUiState()
    {
        // A saved width outside the min–max range is ignored, and the column keeps its XAML
        // default.
        RestoreColumnWidth(TimelineTimeColumn, "ActivityTimeline.TimeWidth", 55, 300);
        RestoreColumnWidth(TimelineTypeColumn, "ActivityTimeline.TypeWidth", 60, 320);
        RestoreColumnWidth(TimelineNickColumn, "ActivityTimeline.NickWidth", 70, 420);
        var savedFilter = UiStateService.GetString("ActivityTimeline.Filter");
        if (!string.IsNullOrWhiteSpace(savedFilter))
        {
            // Matches the saved label against item text without regard to case. If no item
            // matches, the current selection stays.
            var item = FilterBox.Items.OfType<System.Windows.Controls.ComboBoxItem>()
                .FirstOrDefault(i => string.Equals((i.Content)?.ToString(), savedFilter, System.StringComparison.OrdinalIgnoreCase));
            if (item != null) FilterBox.SelectedItem = item;
        }
        // This runs before any rows are loaded, so it only sets the empty-state text and status
        // for the selected filter.
        ApplyFilter();
    }

    private void SaveUiState()
    {
        UiStateService.SetDouble("ActivityTimeline.TimeWidth", TimelineTimeColumn.ActualWidth);
        UiStateService.SetDouble("ActivityTimeline.TypeWidth", TimelineTypeColumn.ActualWidth);
        UiStateService.SetDouble("ActivityTimeline.NickWidth", TimelineNickColumn.ActualWidth);
        // Saves null when the selected item is not a ComboBoxItem.
        UiStateService.SetString("ActivityTimeline.Filter", (FilterBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString());
    }

    private void TimelineList_SizeChanged(object sender, SizeChangedEventArgs e) => ResizeEventColumnToFill();

    private void ResizeEventColumnToFill()
    {
        if (TimelineList == null || TimelineEventColumn == null) return;
        // Example: if the list is 900 wide and the columns are 100, 90 and 120, then used is 338
        // (including the fixed 28) and the event column gets 562. At a list width of 400 only 62
        // is free, so the 180 minimum applies. If the result is zero or less, the width is left
        // unchanged.
        var used = TimelineTimeColumn.ActualWidth + TimelineTypeColumn.ActualWidth + TimelineNickColumn.ActualWidth + 28;
        var available = TimelineList.ActualWidth - used;
        if (available > 0) TimelineEventColumn.Width = System.Math.Max(180, available);
    }

    private static void RestoreColumnWidth(System.Windows.Controls.GridViewColumn column, string key, double min, double max)
    {
        var saved = UiStateService.GetDouble(key);
        if (saved is { } width && width >= min && width <= max) column.Width = width;
    }

    private void Messages_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (_closed) return;
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            // A Reset means the whole collection may have changed, so the window rebuilds from
            // scratch. It keeps following the newest row only if the view was already at the
            // bottom.
            TaskReliability.Observe(RebuildAsync(IsNearNewest()), "Activity Timeline reset reload");
            return;
        }
        if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Add || e.NewItems == null) return;
        // The scroll position is read before any rows are added, so rows added here cannot change
        // whether the view follows the newest row.
        var follow = IsNearNewest();
        TimelineRow? newestMatchingRow = null;
        foreach (var line in e.NewItems.OfType<MessageLine>())
        {
            // Historical lines are skipped here. Persisted history reaches the timeline only
            // through RebuildAsync.
            if (line.IsHistorical) continue;
            var row = ToTimelineRow(line);
            if (!_knownRowKeys.Add(RowKey(row))) continue;
            // New rows usually arrive in order and are appended. An older row goes before the
            // first row that is strictly later, so rows with equal timestamps keep their arrival
            // order. Example: with rows at 10:00 and 10:05, a row at 10:02 is inserted at index 1.
            if (_allRows.Count == 0 || _allRows[^1].Timestamp <= row.Timestamp)
                _allRows.Add(row);
            else
            {
                var insertAt = _allRows.FindIndex(existing => existing.Timestamp > row.Timestamp);
                if (insertAt < 0) _allRows.Add(row);
                else _allRows.Insert(insertAt, row);
            }
            // Trimming can remove the row just inserted if it is now the oldest of more than
            // MaxTimelineRows rows.
            TrimTimelineWorkingSet();
            // The key check catches that case: a row evicted by the trim has lost its key and must
            // not be shown.
            if (!_knownRowKeys.Contains(RowKey(row)) || !MatchesCurrentFilter(row)) continue;
            if (_visibleRows.Count == 0 || _visibleRows[^1].Timestamp <= row.Timestamp)
                _visibleRows.Add(row);
            else
            {
                // ObservableCollection has no FindIndex, so the search runs on a copy. Equal
                // timestamps keep arrival order, as in _allRows.
                var insertAt = _visibleRows.ToList().FindIndex(existing => existing.Timestamp > row.Timestamp);
                if (insertAt < 0) _visibleRows.Add(row);
                else _visibleRows.Insert(insertAt, row);
            }
            // The last matching row in the batch becomes the scroll target.
            newestMatchingRow = row;
        }
        UpdateStatus();
        // Only visibility is updated here. EmptyStateText keeps whatever ApplyFilter last set.
        EmptyStatePanel.Visibility = _visibleRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (follow && newestMatchingRow != null)
            TimelineList.ScrollIntoView(newestMatchingRow);
    }

    private void TrimTimelineWorkingSet()
    {
        // Evicts the oldest rows from the front and removes their keys, keeping _knownRowKeys in
        // step with _allRows.
        while (_allRows.Count > MaxTimelineRows)
        {
            var removed = _allRows[0];
            _allRows.RemoveAt(0);
            _knownRowKeys.Remove(RowKey(removed));
            // Usually the evicted row is also the first visible row, which avoids a linear search
            // through _visibleRows.
            if (_visibleRows.Count > 0 && ReferenceEquals(_visibleRows[0], removed))
                _visibleRows.RemoveAt(0);
            else
            {
                var index = _visibleRows.IndexOf(removed);
                if (index >= 0) _visibleRows.RemoveAt(index);
            }
        }
    }

    /// <summary>Depth-first search of the visual tree below parent for the first T.</summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        => VisualTreeSearch.FindVisualChild<T>(parent);

    /// <summary>
    /// Returns true when no ScrollViewer is found or there is nothing to scroll. Otherwise the view
    /// counts as at the bottom when it is within 2 units of the end.
    /// </summary>
    private bool IsNearNewest()
    {
        var scrollViewer = FindVisualChild<System.Windows.Controls.ScrollViewer>(TimelineList);
        if (scrollViewer == null || scrollViewer.ScrollableHeight <= 0) return true;
        return scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight - 2;
    }

    private async System.Threading.Tasks.Task RebuildAsync(bool keepAtNewest = true)
    {
        // Cancels any rebuild still running, so at most one result is ever applied.
        _rebuildCancellation?.Cancel();
        var cancellation = new System.Threading.CancellationTokenSource();
        _rebuildCancellation = cancellation;
        var generation = ++_rebuildGeneration;
        var token = cancellation.Token;
        try
        {
            // Profile values are read here, before Task.Run, so the background work does not touch
            // the view model.
            var networkName = _buffer.Network.Profile.Name;
            var networkHost = _buffer.Network.Profile.Host;
            var bufferName = _buffer.Name;
            var retained = await System.Threading.Tasks.Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                var entries = ActivityHistoryService.ReadForBuffer(
                    networkName, networkHost, bufferName, MaxTimelineRows, token)
                    .Select(ToTimelineRow)
                    .ToList();
                token.ThrowIfCancellationRequested();
                return entries;
            }, token);
            // Drops the result if the window closed, this rebuild was cancelled, or a newer
            // rebuild has started.
            if (_closed || token.IsCancellationRequested || generation != _rebuildGeneration)
                return;
            // Live messages at or before the clear cutoff are left out, so cleared activity does
            // not come back from the in-memory buffer.
            var clearCutoff = ActivityHistoryService.GetClearCutoff(networkName, networkHost, bufferName);
            var live = _buffer.Messages.Where(m => !m.IsHistorical && m.Timestamp > clearCutoff)
                .Select(ToTimelineRow);
            // Retained entries come before live ones, so when a key appears in both, First keeps
            // the persisted row. OrderBy is stable, so rows with equal timestamps keep that order.
            // TakeLast then keeps only the newest MaxTimelineRows rows.
            _allRows = retained.Concat(live)
                .GroupBy(RowKey, System.StringComparer.Ordinal)
                .Select(g => g.First())
                .OrderBy(r => r.Timestamp)
                .TakeLast(MaxTimelineRows)
                .ToList();
            // The key set is rebuilt to match the new working set exactly.
            _knownRowKeys.Clear();
            foreach (var row in _allRows) _knownRowKeys.Add(RowKey(row));
            ApplyFilter(keepAtNewest);
        }
        catch (System.OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (System.Exception ex)
        {
            // Errors from a superseded or closed rebuild are ignored. Otherwise the error is
            // logged and the current rows stay in place.
            if (_closed || generation != _rebuildGeneration)
                return;
            ErrorLogService.Write("Activity Timeline rebuild", ex);
            StatusText.Text = "Could not load the retained Activity Timeline. Live activity will continue to appear.";
        }
        finally
        {
            // The field is cleared only if it still holds this rebuild's source. A newer rebuild's
            // source stays so that it can still be cancelled.
            if (ReferenceEquals(_rebuildCancellation, cancellation)) _rebuildCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Converts a persisted entry into a MessageLine, so persisted and live activity share one path
    /// for formatting, keys and filtering.
    /// </summary>
    private static TimelineRow ToTimelineRow(ActivityHistoryEntry e)
    {
        // Persisted history preserves the structural event kind. Entries
        // without a recognised kind fall back to generic System.
        var kind = System.Enum.TryParse<MessageKind>(e.Kind, out var parsed)
            ? parsed
            : MessageKind.System;
        return ToTimelineRow(new MessageLine
        {
            Timestamp = e.Timestamp,
            Kind = kind,
            Sender = e.Sender,
            Text = e.Text,
            NetworkHost = e.NetworkHost,
            NetworkName = e.NetworkName
        });
    }

    private static TimelineRow ToTimelineRow(MessageLine m)
    {
        // Kinds not listed are classified by their text. Protection is checked before moderation,
        // so text that matches both is labelled Protection.
        var type = m.Kind switch
        {
            MessageKind.Chat => "Chat",
            MessageKind.Action => "Action",
            MessageKind.Notice => "Notice",
            MessageKind.Join => "Join",
            MessageKind.Part => "Part",
            MessageKind.Quit => "Quit",
            MessageKind.Nick => "Nick",
            MessageKind.Topic => "Topic",
            MessageKind.Mode => "Mode",
            MessageKind.AliasTracker => "Alias",
            MessageKind.Translation => "Translation",
            MessageKind.Error => "Error",
            MessageKind.Raw => "Raw",
            _ when IsProtectionText(m.Text) => "Protection",
            _ when IsModerationText(m.Text) => "Moderation",
            _ => "System"
        };
        // The display text uses the configured time zone and format. Timestamp itself stays
        // unconverted and drives sorting and RowKey.
        var time = System.TimeZoneInfo.ConvertTime(m.Timestamp, Services.AppSettings.Instance.EffectiveTimeZone)
            .ToString(TimestampFormatConverter.ToDotNetFormat(Services.AppSettings.Instance.TimestampFormat));
        // Event holds the text with formatting stripped, and search, RowKey and the text matchers
        // all work on it.
        return new TimelineRow(m.Timestamp, time, type, m.Sender, MircTextFormatter.StripFormatting(m.Text), m);
    }

    private bool MatchesCurrentFilter(TimelineRow row)
    {
        // No selection counts as "All activity". Any label not listed below also matches every
        // row.
        var selected = (FilterBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()
            ?? "All activity";
        // "Moderation" includes every Mode event plus moderation-like text. Because
        // IsModerationText also accepts protection text, it includes every Protection row as well.
        var matchesKind = selected switch
        {
            "Conversation" => row.Source.Kind is MessageKind.Chat or MessageKind.Action or MessageKind.Notice,
            "Joins / Parts / Quits" => row.Source.Kind is MessageKind.Join or MessageKind.Part or MessageKind.Quit,
            "Nick changes" => row.Source.Kind == MessageKind.Nick,
            "Topics / Modes" => row.Source.Kind is MessageKind.Topic or MessageKind.Mode,
            "Moderation" => row.Source.Kind == MessageKind.Mode || IsModerationText(row.Event),
            "Protection" => IsProtectionText(row.Event),
            "Aliases" => row.Source.Kind == MessageKind.AliasTracker,
            "Mentions" => IsMentionRow(row),
            _ => true
        };
        if (!matchesKind) return false;
        // The search covers nick, event and type, but not the displayed time.
        var query = SearchBox.Text.Trim();
        return query.Length == 0 ||
               row.Nick.Contains(query, System.StringComparison.OrdinalIgnoreCase) ||
               row.Event.Contains(query, System.StringComparison.OrdinalIgnoreCase) ||
               row.Type.Contains(query, System.StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyFilter(bool keepAtNewest = false)
    {
        // Rebuilds the visible list from the full working set, so after a filter change the order
        // always matches _allRows.
        var visible = _allRows.Where(MatchesCurrentFilter).ToList();
        _visibleRows.Clear();
        foreach (var row in visible) _visibleRows.Add(row);
        EmptyStatePanel.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyStateText.Text = _allRows.Count == 0
            ? "No local activity has been recorded for this channel yet."
            : "Nothing matches the current search/filter. Press Escape or use Clear filter to show everything again.";
        UpdateStatus();
        // Scrolls only when the caller asks. Filter and search changes pass false and leave the
        // scroll position where it is.
        if (keepAtNewest && visible.Count > 0) TimelineList.ScrollIntoView(visible[^1]);
    }

    private void UpdateStatus()
    {
        var days = Services.AppSettings.Instance.ActivityHistoryRetentionDays;
        StatusText.Text = $"{_visibleRows.Count:N0} shown · {_allRows.Count:N0} locally observed events (up to {days:N0} days)";
    }

    /// <summary>
    /// Uses UTC ticks, so the same instant gives one key whatever its offset. Source is not part of
    /// the key, so a live line and its persisted copy collapse into one row.
    /// </summary>
    private static string RowKey(TimelineRow row)
        => $"{row.Timestamp.UtcDateTime.Ticks}|{row.Type}|{row.Nick}|{row.Event}";

    private bool IsMentionRow(TimelineRow row)
    {
        // Only chat and action rows can count as mentions. They match either the current nick or
        // any non-empty highlight word, ignoring case.
        if (row.Source.Kind is not (MessageKind.Chat or MessageKind.Action)) return false;
        var currentNick = _buffer.Network.Client.CurrentNick;
        if (!string.IsNullOrWhiteSpace(currentNick) && row.Event.Contains(currentNick, System.StringComparison.OrdinalIgnoreCase))
            return true;
        return Services.AppSettings.Instance.HighlightWords.Any(w =>
            w.Length > 0 && row.Event.Contains(w, System.StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsProtectionText(string text)
        => text.Contains("protection", System.StringComparison.OrdinalIgnoreCase)
        || text.Contains("clone", System.StringComparison.OrdinalIgnoreCase)
        || text.Contains("flood", System.StringComparison.OrdinalIgnoreCase)
        || text.Contains("blocklist", System.StringComparison.OrdinalIgnoreCase)
        || text.Contains("ban enforcement", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The spaces around "kicked", "banned" and "ban" mean those words must stand between spaces.
    /// "unban" matches anywhere, even inside a longer word.
    /// </summary>
    private static bool IsModerationText(string text)
        => text.Contains(" kicked ", System.StringComparison.OrdinalIgnoreCase)
        || text.Contains("was kicked", System.StringComparison.OrdinalIgnoreCase)
        || text.Contains(" banned ", System.StringComparison.OrdinalIgnoreCase)
        || text.Contains(" ban ", System.StringComparison.OrdinalIgnoreCase)
        || text.Contains("unban", System.StringComparison.OrdinalIgnoreCase)
        || IsProtectionText(text);

    /// <summary>
    /// Ctrl+F focuses the search box. Escape is handled only when there is a search or filter to
    /// reset; otherwise it passes on.
    /// </summary>
    private void ActivityTimelineWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.F &&
            System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            e.Handled = true;
            SearchBox.Focus();
            SearchBox.SelectAll();
        }
        else if (e.Key == System.Windows.Input.Key.Escape &&
                 (!string.IsNullOrWhiteSpace(SearchBox.Text) || FilterBox.SelectedIndex != 0))
        {
            e.Handled = true;
            FilterBox.SelectedIndex = 0;
            SearchBox.Clear();
            ApplyFilter();
        }
    }

    private void FilterBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Selection changes made during initialization or RestoreUiState are skipped;
        // RestoreUiState calls ApplyFilter itself.
        if (IsLoaded) ApplyFilter();
    }

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!IsLoaded || _closed) return;
        // Stopping before starting restarts the 180 ms interval on each keystroke.
        _filterTimer.Stop();
        _filterTimer.Start();
    }

    private void FilterTimer_Tick(object? sender, System.EventArgs e)
    {
        // The timer is stopped first, so each debounce period fires the filter only once.
        _filterTimer.Stop();
        if (!_closed && IsLoaded) ApplyFilter();
    }

    private void ClearFilter_Click(object sender, RoutedEventArgs e)
    {
        FilterBox.SelectedIndex = 0;
        SearchBox.Clear();
        ApplyFilter();
    }

    private void Newest_Click(object sender, RoutedEventArgs e)
    {
        if (TimelineList.Items.Count > 0) TimelineList.ScrollIntoView(TimelineList.Items[TimelineList.Items.Count - 1]);
    }

    private void ActivityHistoryService_HistoryCleared(string? networkName, string? networkHost, string? buffer)
    {
        // A call with all three values null means every buffer was cleared. Otherwise network
        // name, host and buffer must all match this window, ignoring case.
        if (!(networkName == null && networkHost == null && buffer == null) &&
            (!string.Equals(networkName, _buffer.Network.Profile.Name, System.StringComparison.OrdinalIgnoreCase) ||
             !string.Equals(networkHost, _buffer.Network.Profile.Host, System.StringComparison.OrdinalIgnoreCase) ||
             !string.Equals(buffer, _buffer.Name, System.StringComparison.OrdinalIgnoreCase)))
            return;
        if (_closed || !IsLoaded || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        // The rebuild is queued on the window's dispatcher. The checks repeat inside because the
        // window can close before the queued work runs.
        Dispatcher.BeginInvoke(() =>
        {
            if (_closed || !IsLoaded) return;
            TaskReliability.Observe(RebuildAsync(keepAtNewest: false), "Activity Timeline history-cleared reload");
        });
    }

    private void ClearChannel_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                $"Clear the locally stored Activity Timeline for {_buffer.Name}?\n\n" +
                "This clears this channel only. New activity after the clear will continue to be recorded. This cannot be undone.",
                "Clear Channel Timeline", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // On failure the stored history is unchanged, so the timeline is not reloaded.
        if (!ActivityHistoryService.ClearForBuffer(_buffer.Network.Profile.Name, _buffer.Network.Profile.Host, _buffer.Name))
        {
            MessageBox.Show(this,
                "TorreTia could not clear this channel's Activity Timeline. Another program may have the history file open. Check local diagnostics for details.",
                "Activity Timeline", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // If another rebuild starts meanwhile, cancellation and the generation check leave only
        // the latest result in place.
        TaskReliability.Observe(RebuildAsync(keepAtNewest: false), "Activity Timeline channel-clear reload");
    }

    private void ClearAllTimelines_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Clear Activity Timeline history for every channel and network?\n\nNew activity after the clear will continue to be recorded. This cannot be undone.",
                "Clear All Timelines", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        if (!ActivityHistoryService.TryClearAll())
        {
            MessageBox.Show(this,
                "TorreTia could not clear all Activity Timeline history. The history may still be writing or another program may have the file open. Wait a moment and try again.",
                "Activity Timeline", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        TaskReliability.Observe(RebuildAsync(keepAtNewest: false), "Activity Timeline clear-all reload");
    }

    private void Buffer_Retired(object? sender, System.EventArgs e)
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        // Closing is queued on the window's dispatcher rather than done inside the event handler.
        // Nothing is queued once the dispatcher is shutting down.
        Dispatcher.BeginInvoke(Close);
    }

    /// <summary>
    /// Source keeps the originating line so filters can test its kind. Timestamp stays unconverted
    /// for ordering and keys, while Time is display text only.
    /// </summary>
    private sealed record TimelineRow(System.DateTimeOffset Timestamp, string Time, string Type, string Nick, string Event, MessageLine Source);
}
