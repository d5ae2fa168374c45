/*
 * Shows a filterable history of UI stall records read from a tab-separated log in the app profile
 * folder. A background load keeps the newest rows and sets the summary figures, then `ApplyFilter`
 * narrows them by search text and minimum stall length into the grid. Copy, CSV export and clear
 * all work from what the grid shows or from the log file itself. Per-operation cancellation
 * sources, version counters and the `_isClosed` and `_maintenanceInProgress` flags make sure a
 * finished task updates the window only if it is still the latest one and the window is open.
 */
using TorreTia.App.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace TorreTia.App.Views;

public partial class UiResponsivenessWindow : Window
{
    /// <summary>
    /// Cancels the refresh in flight when a new one starts or the window closes; a refresh clears
    /// it in `finally` only if it still points to that refresh's own source.
    /// </summary>
    private CancellationTokenSource? _refreshCancellation;
    private CancellationTokenSource? _exportCancellation;
    /// <summary>
    /// Goes up once per refresh, so a refresh that finishes after a newer one has started sees a
    /// different value and leaves the UI alone.
    /// </summary>
    private int _refreshVersion;
    /// <summary>
    /// Plays the same role for CSV exports.
    /// </summary>
    private int _exportVersion;
    /// <summary>
    /// Set while a clear is running, so refreshes keep the Refresh and Clear buttons disabled until
    /// the clear's own `finally` turns them back on.
    /// </summary>
    private bool _maintenanceInProgress;
    private readonly DispatcherTimer _filterTimer;
    private bool _isClosed;
    /// <summary>
    /// Caps how many rows `LoadRows` keeps in memory; older lines in the log are dropped.
    /// </summary>
    private const int MaxLoadedRows = 5000;
    private List<StallRow> _rows = new();

    private static string LogPath =>
        Path.Combine(AppProfilePaths.RootPath, "ui-responsiveness.log");

    public UiResponsivenessWindow()
    {
        // Created before `InitializeComponent` because `SearchBox_TextChanged` stops and starts
        // this timer, and that handler can run while the XAML is still loading.
        _filterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Fires once per pause in typing: each keystroke restarts the 250 ms interval, and the
        // tick stops the timer before it filters.
        _filterTimer.Tick += (_, _) =>
        {
            _filterTimer.Stop();
            ApplyFilter();
        };

        InitializeComponent();
        WindowPlacementService.Attach(this, "UiResponsiveness");

        Loaded += (_, _) => TaskReliability.Observe(RefreshRowsAsync(), "UI responsiveness initial load");
        // After close, pending continuations see `_isClosed` and skip touching controls, and
        // cancelling the tokens stops loops that check them.
        Closed += (_, _) =>
        {
            _isClosed = true;
            _filterTimer.Stop();
            _refreshCancellation?.Cancel();
            _refreshCancellation = null;
            _exportCancellation?.Cancel();
            _exportCancellation = null;
        };
    }

    /// <summary>
    /// Loads rows on a worker thread and then, on the UI thread, fills the count, worst, average
    /// and last-stall figures before filtering.
    /// </summary>
    private async Task RefreshRowsAsync()
    {
        if (_isClosed) return;
        // Starting a new refresh cancels the old one, so only the newest load can publish rows.
        _refreshCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _refreshCancellation = cancellation;
        var token = cancellation.Token;
        var version = ++_refreshVersion;
        RefreshButton.IsEnabled = false;
        StatusText.Text = "Loading UI responsiveness history...";

        try
        {
            // Passing the token to `Task.Run` as well means a refresh cancelled before it starts
            // throws `OperationCanceledException`, which is caught and ignored below.
            var loaded = await Task.Run(() => LoadRows(token), token);
            // Drops the result if the window closed, this refresh was cancelled, or a newer
            // refresh began while it was loading.
            if (_isClosed || token.IsCancellationRequested || version != _refreshVersion) return;

            _rows = loaded;
            CountText.Text = _rows.Count.ToString(CultureInfo.InvariantCulture);
            // With no rows, Max and Average would throw, so a dash is shown instead.
            WorstText.Text = _rows.Count == 0
                ? "—"
                : FormatDuration(_rows.Max(x => x.StallMs));
            AverageText.Text = _rows.Count == 0
                ? "—"
                : FormatDuration((long)Math.Round(_rows.Average(x => x.StallMs)));
            // `_rows` is ordered newest first by `LoadRows`, so index 0 is the most recent stall.
            LastText.Text = _rows.Count == 0
                ? "No stalls recorded"
                : _rows[0].Timestamp.LocalDateTime.ToString("d MMM h:mm:ss tt");

            var exists = File.Exists(LogPath);
            CopyButton.IsEnabled = _rows.Count > 0;
            // Clearing stays disabled while a clear is running, even if the file exists.
            ClearButton.IsEnabled = exists && !_maintenanceInProgress;
            OpenFolderButton.IsEnabled = Directory.Exists(Path.GetDirectoryName(LogPath));
            ApplyFilter();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (_isClosed || version != _refreshVersion) return;
            ErrorLogService.Write("UI Responsiveness", ex);
            StatusText.Text = "TorreTia couldn't read the UI responsiveness history right now.";
        }
        finally
        {
            if (ReferenceEquals(_refreshCancellation, cancellation))
                _refreshCancellation = null;
            cancellation.Dispose();
            // Only the latest refresh turns the button back on, and never during a clear, which
            // handles that itself.
            if (!_isClosed && version == _refreshVersion && !_maintenanceInProgress)
                RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Streams the log line by line and returns at most `MaxLoadedRows` parsed rows, newest first.
    /// </summary>
    private static List<StallRow> LoadRows(CancellationToken cancellationToken)
    {
        // Keep only the newest bounded rows while streaming, so a very large
        // log does not produce an unbounded list.
        var newest = new PriorityQueue<StallRow, long>();

        if (!File.Exists(LogPath))
            return new List<StallRow>();

        // Lines that fail to parse are skipped rather than ending the load.
        foreach (var line in JsonFileSafety.ReadLinesShared(LogPath))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!TryParse(line, out var row) || row is null) continue;
            newest.Enqueue(row, row.Timestamp.UtcDateTime.Ticks);
            if (newest.Count > MaxLoadedRows) newest.Dequeue();
        }

        cancellationToken.ThrowIfCancellationRequested();
        var rows = new List<StallRow>(newest.Count);
        while (newest.TryDequeue(out var row, out _)) rows.Add(row);
        rows.Reverse();

        return rows;
    }

    /// <summary>
    /// Expects a timestamp followed by tab-separated `key=value` fields, and accepts only lines
    /// that have a timestamp and a whole-number `stall_ms`.
    /// </summary>
    private static bool TryParse(string line, out StallRow? row)
    {
        row = null;
        if (string.IsNullOrWhiteSpace(line)) return false;

        // A line with only a timestamp has fewer than two parts and is rejected.
        var parts = line.Split('\t');
        if (parts.Length < 2 || !DateTimeOffset.TryParse(
                parts[0],
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var timestamp))
        {
            return false;
        }

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Fields with no `=`, or with `=` as the first character (an empty key), are ignored. If a
        // key repeats, the last value wins, and keys match regardless of case.
        for (var i = 1; i < parts.Length; i++)
        {
            var separator = parts[i].IndexOf('=');
            if (separator > 0)
                values[parts[i][..separator]] = parts[i][(separator + 1)..];
        }

        // `stall_ms` is the only required field; every other number falls back to 0 when it is
        // missing or unreadable.
        if (!TryLong(values, "stall_ms", out var stallMs)) return false;
        TryDouble(values, "managed_mb", out var managedMb);
        TryInt(values, "messages", out var messages);
        TryInt(values, "render_queue", out var renderQueue);
        TryInt(values, "trim_queue", out var trimQueue);
        TryInt(values, "render_queue_peak", out var renderQueuePeak);
        TryInt(values, "trim_queue_peak", out var trimQueuePeak);
        // Peaks fall back to the current queue length only when the key is absent. A key that is
        // present but unreadable leaves the peak at 0.
        if (!values.ContainsKey("render_queue_peak")) renderQueuePeak = renderQueue;
        if (!values.ContainsKey("trim_queue_peak")) trimQueuePeak = trimQueue;
        TryInt(values, "nicklist_pending", out var nickListPending);
        TryInt(values, "attention_pending", out var attentionPending);
        TryInt(values, "users", out var users);

        // Network and buffer default to "(unknown)" and render mode to "unknown", so the search
        // filter never sees a null.
        row = new StallRow(
            timestamp,
            stallMs,
            managedMb,
            values.GetValueOrDefault("network", "(unknown)"),
            values.GetValueOrDefault("buffer", "(unknown)"),
            messages,
            renderQueue,
            trimQueue,
            renderQueuePeak,
            trimQueuePeak,
            nickListPending != 0,
            attentionPending != 0,
            users,
            values.GetValueOrDefault("render_mode", "unknown"));

        return true;
    }

    /// <summary>
    /// `value` is 0 whenever this returns false, because a failed `TryParse` also writes 0.
    /// </summary>
    private static bool TryLong(Dictionary<string, string> values, string key, out long value)
    {
        value = 0;
        return values.TryGetValue(key, out var raw) &&
               long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryInt(Dictionary<string, string> values, string key, out int value)
    {
        value = 0;
        return values.TryGetValue(key, out var raw) &&
               int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryDouble(Dictionary<string, string> values, string key, out double value)
    {
        value = 0;
        return values.TryGetValue(key, out var raw) &&
               double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Under one second, the value shows as whole milliseconds; from 1000 up it shows seconds to
    /// two decimals. For example, 999 gives "999 ms" and 1250 gives "1.25 s", with the decimal
    /// separator following the current culture.
    /// </summary>
    private static string FormatDuration(long milliseconds)
        => milliseconds < 1000 ? $"{milliseconds} ms" : $"{milliseconds / 1000d:0.00} s";

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _filterTimer.Stop();
        _filterTimer.Start();
    }

    private void SeverityFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// Rebuilds the grid source from `_rows` and never changes `_rows` or the log. The null checks
    /// cover calls made before the named controls are assigned during initialisation.
    /// </summary>
    private void ApplyFilter()
    {
        if (StallGrid is null) return;

        IEnumerable<StallRow> filtered = _rows;

        var query = SearchBox?.Text?.Trim() ?? string.Empty;
        if (query.Length > 0)
        {
            // Search matches network, buffer or render mode, as a case-insensitive substring.
            filtered = filtered.Where(r =>
                r.Network.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                r.Buffer.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                r.RenderMode.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        // Index 1, 2 and 3 mean at least 1, 2 or 5 seconds; any other index, including no
        // selection (-1), shows every stall.
        var minimum = (SeverityFilter?.SelectedIndex ?? 0) switch
        {
            1 => 1000,
            2 => 2000,
            3 => 5000,
            _ => 0,
        };
        if (minimum > 0)
            filtered = filtered.Where(r => r.StallMs >= minimum);

        var visible = filtered.ToList();
        StallGrid.ItemsSource = visible;
        if (StatusText is not null)
        {
            StatusText.Text = _rows.Count == 0
                ? "No UI stalls are currently recorded."
                : $"Showing {visible.Count} of {_rows.Count} recorded stalls. Filters are local to this viewer and do not alter the log.";
        }
    }

    /// <summary>
    /// Reads from the grid's items rather than from the filtered list, so the user's current sort
    /// order carries into copy and export.
    /// </summary>
    private List<StallRow> VisibleRows() => StallGrid.Items.OfType<StallRow>().ToList();

    private void ResetFilters_Click(object sender, RoutedEventArgs e)
    {
        if (SearchBox is not null) SearchBox.Text = string.Empty;
        if (SeverityFilter is not null) SeverityFilter.SelectedIndex = 0;
        ApplyFilter();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
        => await RefreshRowsAsync();

    /// <summary>
    /// Puts a tab-separated summary on the clipboard; the worst and average cover every visible
    /// row, but the table lists only the first 100.
    /// </summary>
    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var visible = VisibleRows();
        if (visible.Count == 0)
            return;

        var builder = new StringBuilder();
        builder.AppendLine("TorreTia UI Responsiveness Report");
        builder.AppendLine($"Generated: {DateTimeOffset.Now:O}");
        builder.AppendLine($"Visible stalls: {visible.Count} of {_rows.Count}");
        builder.AppendLine($"Worst visible: {FormatDuration(visible.Max(x => x.StallMs))}");
        builder.AppendLine($"Average visible: {FormatDuration((long)Math.Round(visible.Average(x => x.StallMs)))}");
        builder.AppendLine();
        builder.AppendLine("Time\tStall\tNetwork\tBuffer\tMessages\tUsers\tNickListPending\tSidebarAttentionPending\tRenderQueue\tRenderQueuePeak\tTrimQueue\tTrimQueuePeak\tRenderMode\tManagedMB");
        foreach (var row in visible.Take(100))
        {
            builder.Append(row.Timestamp.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff")); builder.Append('\t');
            builder.Append(row.StallMs).Append(" ms"); builder.Append('\t');
            builder.Append(row.Network); builder.Append('\t');
            builder.Append(row.Buffer); builder.Append('\t');
            builder.Append(row.Messages); builder.Append('\t');
            builder.Append(row.Users); builder.Append('\t');
            builder.Append(row.NickListPending ? "yes" : "no"); builder.Append('\t');
            builder.Append(row.AttentionPending ? "yes" : "no"); builder.Append('\t');
            builder.Append(row.RenderQueue); builder.Append('\t');
            builder.Append(row.RenderQueuePeak); builder.Append('\t');
            builder.Append(row.TrimQueue); builder.Append('\t');
            builder.Append(row.TrimQueuePeak); builder.Append('\t');
            builder.Append(row.RenderMode); builder.Append('\t');
            builder.Append(row.ManagedMb.ToString("0.0", CultureInfo.InvariantCulture));
            builder.AppendLine();
        }

        // The row count shown in the status is capped at 100 to match what was copied.
        if (ClipboardReliability.TrySetText(this, builder.ToString(), "the visible responsiveness rows", "UI Responsiveness"))
            StatusText.Text = $"Copied {Math.Min(visible.Count, 100)} visible responsiveness row{(visible.Count == 1 ? "" : "s")} to the clipboard. Message text is not included.";
        else
            StatusText.Text = "Could not copy the responsiveness rows.";
    }

    private void CopySelected_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the selection is empty or is not a stall row.
        if (StallGrid.SelectedItem is not StallRow row) return;

        var builder = new StringBuilder();
        builder.AppendLine("TorreTia UI Responsiveness — Selected Stall");
        builder.AppendLine($"Time: {row.Timestamp:O}");
        builder.AppendLine($"Stall: {row.StallMs} ms");
        builder.AppendLine($"Network: {row.Network}");
        builder.AppendLine($"Buffer: {row.Buffer}");
        builder.AppendLine($"Messages: {row.Messages}");
        builder.AppendLine($"Users: {row.Users}");
        builder.AppendLine($"Render queue: {row.RenderQueue} (recent peak {row.RenderQueuePeak})");
        builder.AppendLine($"Trim queue: {row.TrimQueue} (recent peak {row.TrimQueuePeak})");
        builder.AppendLine($"Render mode: {row.RenderMode}");
        builder.AppendLine($"Nick-list refresh pending: {(row.NickListPending ? "yes" : "no")}");
        builder.AppendLine($"Sidebar refresh pending: {(row.AttentionPending ? "yes" : "no")}");
        builder.AppendLine($"Managed memory: {row.ManagedMb.ToString("0.0", CultureInfo.InvariantCulture)} MB");
        builder.AppendLine("Privacy: no IRC message text is included.");

        if (ClipboardReliability.TrySetText(this, builder.ToString(), "the selected stall diagnostic", "UI Responsiveness"))
            StatusText.Text = "Copied the selected stall diagnostic to the clipboard.";
        else
            StatusText.Text = "Could not copy the selected stall diagnostic.";
    }

    /// <summary>
    /// Takes a snapshot of the visible rows on the UI thread before the dialog opens, so later
    /// filtering does not change what is written.
    /// </summary>
    private async void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (_isClosed) return;
        var rows = VisibleRows();
        if (rows.Count == 0) return;
        var dialog = new SaveFileDialog
        {
            Title = "Export UI Responsiveness CSV",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = $"TorreTia-ui-responsiveness-{DateTime.Now:yyyyMMdd-HHmm}.csv",
        };

        if (dialog.ShowDialog(this) != true)
            return;
        // A new export cancels any earlier one that is still running; the version check below then
        // keeps the older one from posting its status.
        _exportCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _exportCancellation = cancellation;
        var version = ++_exportVersion;
        var outputPath = dialog.FileName;
        StatusText.Text = $"Exporting {rows.Count:N0} responsiveness rows...";

        try
        {
            await Task.Run(() =>
            {
                var builder = new StringBuilder();
                builder.AppendLine("Timestamp,StallMs,Network,Buffer,Messages,Users,NickListPending,SidebarAttentionPending,RenderQueue,RenderQueuePeak,TrimQueue,TrimQueuePeak,RenderMode,ManagedMB");
                foreach (var row in rows)
                {
                    // Checked on each row so that closing the window or starting a clear stops a
                    // long export quickly.
                    cancellation.Token.ThrowIfCancellationRequested();
                    builder.AppendLine(string.Join(",",
                        Escape(row.Timestamp.ToString("O")),
                        row.StallMs.ToString(CultureInfo.InvariantCulture),
                        Escape(row.Network),
                        Escape(row.Buffer),
                        row.Messages.ToString(CultureInfo.InvariantCulture),
                        row.Users.ToString(CultureInfo.InvariantCulture),
                        row.NickListPending ? "true" : "false",
                        row.AttentionPending ? "true" : "false",
                        row.RenderQueue.ToString(CultureInfo.InvariantCulture),
                        row.RenderQueuePeak.ToString(CultureInfo.InvariantCulture),
                        row.TrimQueue.ToString(CultureInfo.InvariantCulture),
                        row.TrimQueuePeak.ToString(CultureInfo.InvariantCulture),
                        Escape(row.RenderMode),
                        row.ManagedMb.ToString("0.0", CultureInfo.InvariantCulture)));
                }

                cancellation.Token.ThrowIfCancellationRequested();
                // Writes UTF-8 with a byte order mark (`new UTF8Encoding(true)`). The text fields
                // go through `Escape`, so commas and quotes inside them do not break the columns.
                JsonFileSafety.WriteAllTextAtomic(
                    outputPath,
                    builder.ToString(),
                    new UTF8Encoding(true));
            }, cancellation.Token);

            if (_isClosed || cancellation.IsCancellationRequested || version != _exportVersion) return;
            StatusText.Text = $"Exported {rows.Count} visible responsiveness row{(rows.Count == 1 ? "" : "s")} to CSV.";
        }
        catch (OperationCanceledException)
        {
            // Reports a cancellation only when it belongs to the latest export and the window is
            // still open.
            if (!_isClosed && version == _exportVersion)
                StatusText.Text = "CSV export cancelled.";
        }
        catch (Exception ex)
        {
            if (_isClosed || version != _exportVersion) return;
            ErrorLogService.Write("UI Responsiveness CSV export", ex);
            StatusText.Text = "Could not export the UI responsiveness CSV.";
            MessageBox.Show(this, $"Could not export UI responsiveness CSV.\n\n{ex.Message}",
                "UI Responsiveness", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            if (ReferenceEquals(_exportCancellation, cancellation))
                _exportCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Creates the folder first so the shell has something to open even before any stall has been
    /// logged. `UseShellExecute` lets a folder path open through the shell.
    /// </summary>
    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var folder = Path.GetDirectoryName(LogPath)!;
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            StatusText.Text = "Opened the UI responsiveness log folder in File Explorer.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("UI Responsiveness open folder", ex);
            StatusText.Text = "Could not open the UI responsiveness log folder.";
            MessageBox.Show(this, $"Could not open the log folder.\n\n{ex.Message}",
                "UI Responsiveness", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Clearing happens in order: block refreshes, flush queued monitor writes, delete the log,
    /// check that it is gone, then reload.
    /// </summary>
    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (_isClosed || _maintenanceInProgress) return;
        var result = MessageBox.Show(
            this,
            "Clear the local UI responsiveness history?\n\nThis only removes the diagnostic log. It does not change IRC settings, chat history or Channel Protection.",
            "Clear UI Responsiveness History",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;
        _maintenanceInProgress = true;
        // Cancels any load or export that is still running so neither reads or publishes the
        // history while it is being removed.
        _refreshCancellation?.Cancel();
        _exportCancellation?.Cancel();
        RefreshButton.IsEnabled = false;
        ClearButton.IsEnabled = false;
        StatusText.Text = "Clearing UI responsiveness history...";

        try
        {
            // Flushing first, with a 750 ms limit, keeps a write that is still queued from
            // recreating the log right after the delete. If the flush does not finish in time, the
            // clear is abandoned.
            var flushed = await Task.Run(() =>
                UiResponsivenessMonitor.FlushPendingWrites(TimeSpan.FromMilliseconds(750)));
            if (_isClosed) return;
            if (!flushed)
            {
                StatusText.Text = "UI responsiveness history is still being written.";
                MessageBox.Show(
                    this,
                    "TorreTia is still finishing queued responsiveness diagnostics. Wait a moment and try clearing again.",
                    "UI Responsiveness",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            await Task.Run(() => JsonFileSafety.DeleteWithRetry(LogPath));
            if (_isClosed) return;
            // The delete can leave the file in place if it is locked, so existence is checked
            // rather than assumed.
            if (File.Exists(LogPath))
            {
                StatusText.Text = "The responsiveness log is still present after the clear attempt.";
                MessageBox.Show(
                    this,
                    "TorreTia tried to clear the UI responsiveness history, but the log is still present. It may be open or temporarily locked by another program.",
                    "UI Responsiveness",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // `_maintenanceInProgress` is still true here, so this refresh fills the figures but
            // leaves the Refresh and Clear buttons to the `finally` below.
            await RefreshRowsAsync();
            if (!_isClosed)
                StatusText.Text = "UI responsiveness history cleared.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("UI Responsiveness clear", ex);
            if (_isClosed) return;
            StatusText.Text = "Could not clear the UI responsiveness history.";
            MessageBox.Show(this, $"Could not clear the responsiveness log.\n\n{ex.Message}",
                "UI Responsiveness", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _maintenanceInProgress = false;
            if (!_isClosed)
            {
                RefreshButton.IsEnabled = true;
                // Clear is re-enabled only if a log file still exists.
                ClearButton.IsEnabled = File.Exists(LogPath);
            }
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Always wraps the value in double quotes and doubles any quote inside it, so a"b becomes
    /// "a""b", and null becomes "".
    /// </summary>
    internal static string Escape(string value)
        => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// One parsed log line. The display properties below give preformatted local time, duration and
    /// memory text.
    /// </summary>
    private sealed record StallRow(
        DateTimeOffset Timestamp,
        long StallMs,
        double ManagedMb,
        string Network,
        string Buffer,
        int Messages,
        int RenderQueue,
        int TrimQueue,
        int RenderQueuePeak,
        int TrimQueuePeak,
        bool NickListPending,
        bool AttentionPending,
        int Users,
        string RenderMode)
    {
        /// <summary>
        /// Converts to local time for display; the CSV export keeps the original offset through the
        /// "O" format.
        /// </summary>
        public string TimeDisplay => Timestamp.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
        public string StallDisplay => FormatDuration(StallMs);
        public string MemoryDisplay => $"{ManagedMb:0.0} MB";
    }
}
