/*
 * Shows one channel's away-period event digest as a filterable list, with copy, CSV export and
 * shortcuts to the user history and activity timeline windows. The constructor turns the digest
 * items into display rows once and stores them in _allRows. ApplyFilter then derives _visibleRows
 * from them by category and a debounced search, and copy and export read _visibleRows. Exports run
 * on a background task, and a cancellation source plus a generation counter keep older or
 * abandoned exports from reporting. The window closes itself when the buffer is retired, and its
 * Closed handler stops the timer, cancels any export and unhooks the buffer event.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

public partial class ChannelEventDigestWindow : Window
{
    private readonly BufferViewModel _buffer;
    private readonly ChannelEventDigest _digest;
    /// <summary>
    /// Filled once in the constructor and not changed afterwards; ApplyFilter replaces _visibleRows
    /// with a new list instead of editing either one.
    /// </summary>
    private List<DigestRow> _allRows = new();
    private List<DigestRow> _visibleRows = new();
    /// <summary>
    /// Belongs to the most recent export only; cleared when that export finishes or when the window
    /// closes.
    /// </summary>
    private CancellationTokenSource? _exportCancellation;
    /// <summary>
    /// Bumped by each export so a finishing task can tell whether a newer export has replaced it.
    /// </summary>
    private int _exportGeneration;
    /// <summary>
    /// Set by the Closed handler and checked by timer ticks, the Retired handler and export
    /// continuations so none of them touch a closed window.
    /// </summary>
    private bool _closed;
    private readonly DispatcherTimer _searchFilterTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(180)
    };
    private DigestRow? Selected => EventList.SelectedItem as DigestRow;

    public ChannelEventDigestWindow(BufferViewModel buffer, ChannelEventDigest digest)
    {
        _buffer = buffer;
        _digest = digest;
        InitializeComponent();
        _searchFilterTimer.Tick += SearchFilterTimer_Tick;
        // Unsubscribed in the Closed handler so the buffer holds no reference to a closed window.
        _buffer.Retired += Buffer_Retired;
        Closed += (_, _) =>
        {
            _closed = true;
            _searchFilterTimer.Stop();
            _searchFilterTimer.Tick -= SearchFilterTimer_Tick;
            // Cancelling here makes a running export stop at its next row check and write no file.
            _exportCancellation?.Cancel();
            _exportCancellation = null;
            _buffer.Retired -= Buffer_Retired;
        };
        WindowPlacementService.Attach(this, "ChannelEventDigest");
        Title = $"Away Event Digest - {buffer.Name}";
        HeadingText.Text = $"{buffer.Network.Profile.Name} / {buffer.Name} — Away Event Digest";
        var zone = AppSettings.Instance.EffectiveTimeZone;
        var started = TimeZoneInfo.ConvertTime(digest.StartedAt, zone);
        var ended = TimeZoneInfo.ConvertTime(digest.EndedAt, zone);
        // The "g" format is the current culture's short date and time, applied to times already
        // converted to the user's effective zone.
        PeriodText.Text = $"Away from {started:g} to {ended:g}";
        SummaryText.Text = $"While you were away: {digest.Summary}.";
        var format = TimestampFormatConverter.ToDotNetFormat(AppSettings.Instance.TimestampFormat);
        // Each row's Time string is formatted once here. Timestamp keeps the raw value for
        // sorting, and the CSV export reformats it in its own fixed pattern.
        _allRows = digest.Items
            .Select(i => new DigestRow(
                i.Timestamp,
                TimeZoneInfo.ConvertTime(i.Timestamp, zone).ToString(format),
                i.Type,
                i.Nick,
                i.Text))
            .ToList();
        ApplyFilter();
    }

    private void EventList_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (EventList.View is not GridView view || view.Columns.Count < 4) return;
        // Auto-sized GridView columns report NaN widths, which makes this sum NaN; Math.Max then
        // returns NaN and the IsFinite check skips the resize.
        double fixedWidth = view.Columns[0].Width + view.Columns[1].Width + view.Columns[2].Width;
        // The last column takes what is left after the first three columns and a fixed 38-pixel
        // margin, but never less than 220. For example, a 900-wide list with 500 of fixed columns
        // gives 362, and a 600-wide list gives 220.
        double remaining = Math.Max(220, EventList.ActualWidth - fixedWidth - 38);
        // The one-pixel tolerance avoids reassigning the width, and relaying out the list, for
        // sub-pixel differences.
        if (double.IsFinite(remaining) && Math.Abs(view.Columns[3].Width - remaining) > 1)
            view.Columns[3].Width = remaining;
    }

    private void CategoryBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Large digests may retain thousands of rows. Debounce typing so the
        // UI remains responsive even when filtering a lengthy history.
        if (_closed) return;
        // Stopping and then starting restarts the interval, so the filter runs only once, 180 ms
        // after the last keystroke.
        _searchFilterTimer.Stop();
        _searchFilterTimer.Start();
    }

    private void SearchFilterTimer_Tick(object? sender, EventArgs e)
    {
        // Stopping first makes each tick fire once per burst of typing rather than repeating.
        _searchFilterTimer.Stop();
        if (!_closed && IsLoaded) ApplyFilter();
    }

    private void Buffer_Retired(object? sender, EventArgs e)
    {
        if (_closed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        // Close is queued on the window's dispatcher instead of being called inside the Retired
        // handler, so it works whichever thread raises the event.
        Dispatcher.BeginInvoke(new Action(Close));
    }

    private void ApplyFilter()
    {
        // Returns early for calls that arrive before InitializeComponent has created the named
        // controls.
        if (EventList == null || CategoryBox == null || SearchBox == null) return;
        // Category matching uses the ComboBoxItem text, so these strings must match the items
        // exactly; no selection or an unknown label shows every row.
        var category = (CategoryBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All notable events";
        var search = SearchBox.Text.Trim();
        IEnumerable<DigestRow> rows = _allRows;
        rows = category switch
        {
            "Attention / important" => rows.Where(r => r.Type is "Mention" or "Kick" or "Ban" or "Protection"),
            "Mentions" => rows.Where(r => r.Type == "Mention"),
            "Moderation" => rows.Where(r => r.Type is "Kick" or "Ban" or "Protection"),
            "Membership" => rows.Where(r => r.Type is "Join" or "Part" or "Quit" or "Nick"),
            "Modes / topics" => rows.Where(r => r.Type is "Mode" or "Topic"),
            _ => rows
        };
        // A blank or whitespace-only search applies no text filter. Otherwise a row matches on a
        // case-insensitive substring of its type, nick or text.
        if (!string.IsNullOrWhiteSpace(search))
            rows = rows.Where(r =>
                r.Type.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                r.Nick.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                r.Text.Contains(search, StringComparison.OrdinalIgnoreCase));
        // Sorting uses the raw timestamp, not the formatted Time string. OrderBy is stable, so
        // rows with equal times keep their digest order.
        _visibleRows = rows.OrderBy(r => r.Timestamp).ToList();
        EventList.ItemsSource = null;
        EventList.ItemsSource = _visibleRows;
        // When details are truncated, _allRows holds only the newest retained items, while
        // TotalEvents counts all of them. For example, 40 search matches among 500 retained of
        // 2,300 reads "Showing 40 matching retained details • newest 500 of 2,300 notable events
        // retained".
        if (_digest.DetailsTruncated)
            ResultCountText.Text = _visibleRows.Count != _allRows.Count
                ? $"Showing {_visibleRows.Count:N0} matching retained details • newest {_allRows.Count:N0} of {_digest.TotalEvents:N0} notable events retained"
                : $"Showing newest {_allRows.Count:N0} of {_digest.TotalEvents:N0} notable events";
        else
            ResultCountText.Text = _visibleRows.Count != _allRows.Count
                ? $"Showing {_visibleRows.Count} of {_allRows.Count}"
                : $"{_allRows.Count} event{(_allRows.Count == 1 ? "" : "s")}";
    }

    private void CopySelected_Click(object sender, RoutedEventArgs e)
    {
        var selected = Selected;
        if (selected == null) { ActionStatusText.Text = "Select an event first."; return; }
        try
        {
            ClipboardReliability.SetText(FormatRow(selected));
            ActionStatusText.Text = "Selected event copied.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Away Event Digest copy event", ex);
            ActionStatusText.Text = "Could not copy the selected event.";
            MessageBox.Show(this, $"TorreTia couldn't copy that digest event.\n\n{ex.Message}", "Away Event Digest", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CopyDigest_Click(object sender, RoutedEventArgs e)
    {
        // Only the rows currently visible are copied, under the same heading, period and summary
        // lines the window shows.
        var text = new System.Text.StringBuilder();
        text.AppendLine($"{_buffer.Network.Profile.Name} / {_buffer.Name} — Away Event Digest");
        text.AppendLine(PeriodText.Text);
        text.AppendLine(SummaryText.Text);
        text.AppendLine();
        foreach (var row in _visibleRows)
            text.AppendLine(FormatRow(row));
        try
        {
            // TrimEnd drops the newline left after the last row.
            ClipboardReliability.SetText(text.ToString().TrimEnd());
            ActionStatusText.Text = $"Copied {_visibleRows.Count} visible digest event{(_visibleRows.Count == 1 ? "" : "s")}.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Away Event Digest copy digest", ex);
            ActionStatusText.Text = "Could not copy the digest.";
            MessageBox.Show(this, $"TorreTia couldn't copy the digest.\n\n{ex.Message}", "Away Event Digest", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (_closed)
            return;
        if (_visibleRows.Count == 0)
        {
            if (!_closed)
                MessageBox.Show(this, "There are no visible digest events to export.", "Away Event Digest", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Away Event Digest",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = ".csv",
            AddExtension = true,
            FileName = $"TorreTia-away-digest-{SafeFileName(_buffer.Network.Profile.Name)}-{SafeFileName(_buffer.Name)}-{DateTime.Now:yyyyMMdd-HHmm}.csv"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        // These values are captured on the UI thread before Task.Run, so the background work never
        // reads the view model or a _visibleRows list that ApplyFilter may replace mid-export.
        var rows = _visibleRows.ToList();
        var networkName = _buffer.Network.Profile.Name;
        var bufferName = _buffer.Name;
        var zone = AppSettings.Instance.EffectiveTimeZone;
        var outputPath = dialog.FileName;
        // Starting an export cancels any earlier one still running, and the new generation number
        // marks this export as the current one.
        _exportCancellation?.Cancel();
        var cancellation = new System.Threading.CancellationTokenSource();
        _exportCancellation = cancellation;
        var generation = ++_exportGeneration;
        ActionStatusText.Text = $"Exporting {rows.Count:N0} digest events...";
        try
        {
            await Task.Run(() =>
            {
                var csv = new System.Text.StringBuilder("Timestamp,Network,Channel,Type,Nick,Event" + Environment.NewLine);
                foreach (var row in rows)
                {
                    // Checking on every row lets cancellation stop a long build partway through.
                    cancellation.Token.ThrowIfCancellationRequested();
                    var localTime = TimeZoneInfo.ConvertTime(row.Timestamp, zone).ToString("yyyy-MM-dd HH:mm:ss");
                    csv.AppendLine(string.Join(",",
                        Csv(localTime),
                        Csv(networkName),
                        Csv(bufferName),
                        Csv(row.Type),
                        Csv(row.Nick),
                        Csv(row.Text)));
                }
                // A final check before writing means a cancelled export leaves no file.
                cancellation.Token.ThrowIfCancellationRequested();
                // UTF8Encoding(true) writes a byte order mark ahead of the CSV text.
                JsonFileSafety.WriteAllTextAtomic(outputPath, csv.ToString(), new System.Text.UTF8Encoding(true));
            }, cancellation.Token);
            // After the await the code is back on the UI thread. The success message is skipped if
            // the window closed, this export was cancelled, or a newer export has started.
            if (_closed || cancellation.IsCancellationRequested || generation != _exportGeneration) return;
            ActionStatusText.Text = $"Exported {rows.Count:N0} digest event{(rows.Count == 1 ? "" : "s")}.";
        }
        catch (OperationCanceledException)
        {
            if (!_closed && generation == _exportGeneration) ActionStatusText.Text = "Digest export cancelled.";
        }
        catch (Exception ex)
        {
            // The error is logged even for a superseded export, but only the current one updates
            // the status or shows a message.
            ErrorLogService.Write("Away Event Digest export", ex);
            if (_closed || generation != _exportGeneration) return;
            ActionStatusText.Text = "Could not export the digest.";
            MessageBox.Show(this, $"TorreTia couldn't export the Away Event Digest.\n\n{ex.Message}", "Away Event Digest", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The field is cleared only if it still holds this export's source, so a newer
            // export's source is left in place.
            if (ReferenceEquals(_exportCancellation, cancellation))
                _exportCancellation = null;
            cancellation.Dispose();
        }
    }

    private void UserCard_Click(object sender, RoutedEventArgs e) => OpenSelectedUserCard();
    private void EventList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelectedUserCard();

    private void OpenSelectedUserCard()
    {
        // A missing nick and the "-" placeholder are both treated as having no user to open.
        var nick = Selected?.Nick?.Trim();
        if (string.IsNullOrWhiteSpace(nick) || nick == "-")
        {
            ActionStatusText.Text = "Select an event with a nickname first.";
            return;
        }
        if (_buffer.Network.IsKnownServerIdentity(nick))
        {
            ActionStatusText.Text = $"{nick} is the IRC server, not a user nickname.";
            return;
        }
        var window = new UserHistoryWindow(_buffer.Network, nick)
        {
            Owner = this
        };
        window.Show();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+C and Enter are handled only when an event is selected; otherwise the key passes
        // through to the focused control. Enter also requires focus inside the list.
        if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && Selected != null)
        {
            CopySelected_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && EventList.IsKeyboardFocusWithin && Selected != null)
        {
            OpenSelectedUserCard();
            e.Handled = true;
        }
    }

    private void Timeline_Click(object sender, RoutedEventArgs e)
    {
        var window = new ActivityTimelineWindow(_buffer)
        {
            Owner = this
        };
        window.Show();
    }

    private void ClearAllDigests_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Clear all saved Away Event Digests?\n\nThis removes only the saved digest summaries. Activity Timeline history, chat logs, and IRC messages are not deleted. New away periods can create new digests normally.",
                "Clear Away Event Digests", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // If clearing fails, the window stays open and shows the failure.
        if (!ChannelEventDigestService.TryClearAll())
        {
            ActionStatusText.Text = "TorreTia could not clear the saved Away Event Digests.";
            return;
        }
        ActionStatusText.Text = "All saved Away Event Digests cleared.";
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Produces text such as "[12:01] Kick — bob: reason"; the " — nick" part is left out when the
    /// nick is blank.
    /// </summary>
    private static string FormatRow(DigestRow row) => $"[{row.Time}] {row.Type}{(string.IsNullOrWhiteSpace(row.Nick) ? "" : " — " + row.Nick)}: {row.Text}";
    /// <summary>
    /// Every field is quoted and inner quotes are doubled, so a"b becomes "a""b", and null becomes
    /// an empty quoted field.
    /// </summary>
    private static string Csv(string? value) => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
    private static string SafeFileName(string? value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character that is invalid in a file name becomes an underscore, so a name of "a/b"
        // turns into "a_b".
        var clean = new string((value ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        // Falls back to "digest" when nothing usable remains, so the suggested file name never has
        // an empty part.
        return string.IsNullOrWhiteSpace(clean) ? "digest" : clean;
    }

    private sealed record DigestRow(DateTimeOffset Timestamp, string Time, string Type, string Nick, string Text);
}
