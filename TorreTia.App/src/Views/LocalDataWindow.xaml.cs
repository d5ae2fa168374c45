/*
 * Shows where the app keeps local data, lets the user set how many days three kinds of history are
 * kept, and clears data by category. Category sizes are scanned on a worker thread by
 * RefreshRowsAsync; each new scan cancels the previous one, and a version counter drops stale
 * results. Save, Clear Routine History and Clear Selected share one in-progress flag, cancel any
 * running scan before touching files and start a fresh scan afterwards. Crash recovery snapshot
 * status is read separately and shown in its own text fields. Code that runs after an await checks
 * whether the window has closed before writing to its controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class LocalDataWindow : Window
{
    /// <summary>
    /// Incremented at the start of every scan. A scan applies its results only if the counter still
    /// holds its own number, so a slower earlier scan cannot overwrite a newer one.
    /// </summary>
    private int _rowRefreshVersion;
    /// <summary>
    /// Token source of the scan currently running, or null when none is. It is used to cancel that
    /// scan on a new scan, a maintenance action or closing.
    /// </summary>
    private CancellationTokenSource? _refreshCancellation;
    private bool _isClosed;
    /// <summary>
    /// Set while a save or clear runs, including across its awaits, so a second action or a manual
    /// Refresh is ignored until it finishes.
    /// </summary>
    private bool _maintenanceInProgress;

    public LocalDataWindow()
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "LocalDataRetention");
        var s = AppSettings.Instance;
        ActivityDaysBox.Text = s.ActivityHistoryRetentionDays.ToString();
        EvidenceDaysBox.Text = s.ProtectionEvidenceRetentionDays.ToString();
        LinkDaysBox.Text = s.LinkLibraryRetentionDays.ToString();
        Loaded += (_, _) =>
        {
            RefreshRecoveryStatus();
            // The scan task is handed to TaskReliability.Observe with a label rather than awaited
            // inside the event handler.
            TaskReliability.Observe(InitializeRowsAsync(), "Local Data initial storage scan");
        };
        Closed += (_, _) =>
        {
            _isClosed = true;
            // Cancelling here stops a scan that is still running from writing to the closed
            // window.
            _refreshCancellation?.Cancel();
            _refreshCancellation = null;
        };
    }

    private async Task InitializeRowsAsync()
    {
        await RefreshRowsAsync();
        // The prompt replaces the scan's own status only if the window is still open and loaded.
        if (!_isClosed && IsLoaded) StatusText.Text = "Select a category to clear only that local data.";
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a save or clear is running, since those start their own scan when they
        // finish.
        if (_isClosed || _maintenanceInProgress) return;
        RefreshRecoveryStatus();
        await RefreshRowsAsync();
        if (!_isClosed)
            StatusText.Text = $"Refreshed {DateTime.Now:t}. Select a category to clear only that local data.";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void CheckRecovery_Click(object sender, RoutedEventArgs e)
    {
        RefreshRecoveryStatus();
        StatusText.Text = "Crash recovery snapshot checked without changing it.";
    }

    private void RefreshRecoveryStatus()
    {
        var status = SessionRecoveryService.InspectCurrentSnapshot();
        if (!status.Exists)
        {
            RecoveryStatusText.Text = "No recovery snapshot is currently present.";
            RecoveryDetailText.Text = "TorreTia normally creates one shortly after the main window is running. A clean shutdown removes it.";
            return;
        }

        RecoveryStatusText.Text = status.IsValid ? $"Healthy — {status.State}" : $"Attention — {status.State}";
        // The saved time is converted to local time in the general short format, or shown as
        // 'unknown' when the snapshot has none.
        var savedAt = status.SavedAt?.LocalDateTime.ToString("g") ?? "unknown";
        RecoveryDetailText.Text = status.IsValid
            ? $"Last saved: {savedAt} · Networks: {status.NetworkCount} · Channel/PM tabs: {status.BufferCount} · Unsent drafts: {status.DraftCount} · Size: {FormatBytes(status.Bytes)}. Drafts are stored only for crash recovery and are never sent automatically."
            : $"Snapshot size: {FormatBytes(status.Bytes)}. If this remains unreadable after Refresh, closing TorreTia normally and starting it again should create a fresh snapshot.";
    }

    private async Task RefreshRowsAsync()
    {
        if (_isClosed) return;
        // Cancelling the previous scan and taking a new version number both happen before the
        // await, so any scan started earlier is already stale when this one begins.
        _refreshCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _refreshCancellation = cancellation;
        var token = cancellation.Token;
        var version = ++_rowRefreshVersion;
        StatusText.Text = "Checking local storage…";
        try
        {
            var categories = await Task.Run(() => LocalDataManagementService.GetCategories(token), token);
            // Results are dropped if the window closed, this scan was cancelled or a newer scan
            // has started since.
            if (_isClosed || token.IsCancellationRequested || version != _rowRefreshVersion || !IsLoaded) return;
            DataList.ItemsSource = categories.Select(x =>
                new Row { Key = x.Key, Name = x.Name, Path = x.Path, SizeText = FormatBytes(x.Bytes), Detail = x.Detail })
                .ToList();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A later Refresh or the window closing intentionally invalidated this scan.
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("LocalDataWindow.RefreshRows", ex);
            // Only the latest scan may report a failure in the status text.
            if (!_isClosed && version == _rowRefreshVersion && IsLoaded)
                StatusText.Text = "Some local storage sizes could not be checked. You can still manage the available categories.";
        }
        finally
        {
            // A later scan may already have replaced the field with its own source. Clearing it
            // only when it still points here keeps that newer scan cancellable.
            if (ReferenceEquals(_refreshCancellation, cancellation)) _refreshCancellation = null;
            cancellation.Dispose();
        }
    }

    private async void SaveRetention_Click(object sender, RoutedEventArgs e)
    {
        if (_isClosed || _maintenanceInProgress) return;
        // All three values must pass before anything changes, so one bad box leaves every setting
        // as it was.
        if (!TryDays(ActivityDaysBox.Text, out var activity) ||
            !TryDays(EvidenceDaysBox.Text, out var evidence) ||
            !TryDays(LinkDaysBox.Text, out var links))
        {
            MessageBox.Show(this, "Enter retention values from 1 to 3650 days.", "Local Data", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _maintenanceInProgress = true;
        // A running scan is cancelled so it does not measure files while they are being pruned.
        _refreshCancellation?.Cancel();
        try
        {
            var s = AppSettings.Instance;
            var oldValues = (s.ActivityHistoryRetentionDays, s.ProtectionEvidenceRetentionDays, s.LinkLibraryRetentionDays);
            s.ActivityHistoryRetentionDays = activity;
            s.ProtectionEvidenceRetentionDays = evidence;
            s.LinkLibraryRetentionDays = links;
            // If saving fails, the settings and boxes are put back to the old values, so memory
            // matches what is on disk and pruning never runs with unsaved limits. The early return
            // still passes through finally, which clears the in-progress flag.
            if (!s.TrySave())
            {
                s.ActivityHistoryRetentionDays = oldValues.ActivityHistoryRetentionDays;
                s.ProtectionEvidenceRetentionDays = oldValues.ProtectionEvidenceRetentionDays;
                s.LinkLibraryRetentionDays = oldValues.LinkLibraryRetentionDays;
                ActivityDaysBox.Text = oldValues.ActivityHistoryRetentionDays.ToString();
                EvidenceDaysBox.Text = oldValues.ProtectionEvidenceRetentionDays.ToString();
                LinkDaysBox.Text = oldValues.LinkLibraryRetentionDays.ToString();
                StatusText.Text = "TorreTia could not save the retention values, so the previous values were kept. Nothing was pruned.";
                return;
            }

            // Pruning runs only after the new limits are saved.
            LocalDataManagementService.PruneNow();
            await RefreshRowsAsync();
            if (!_isClosed) StatusText.Text = "Retention saved and eligible old history was pruned.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("LocalDataWindow.SaveRetention", ex);
            if (!_isClosed) StatusText.Text = "TorreTia could not finish saving or pruning local history. Check the values and try again.";
        }
        finally
        {
            _maintenanceInProgress = false;
        }
    }

    private async void ClearRoutineHistory_Click(object sender, RoutedEventArgs e)
    {
        if (_isClosed || _maintenanceInProgress) return;
        if (MessageBox.Show(this,
                "Clear routine local history and diagnostics?\n\nThis clears Activity history, moderation evidence, observed kick/ban-kick history, UI responsiveness diagnostics and unexpected-error diagnostics.\n\nPrivate notes, bookmarks, Link Library, workspaces, crash recovery, settings and chat logs are not cleared.",
                "Clear Routine History", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _maintenanceInProgress = true;
        _refreshCancellation?.Cancel();
        try
        {
            var problems = new List<string>();
            // Each fixed category is cleared in turn. A failure is recorded and the loop continues
            // with the remaining categories.
            foreach (var key in new[] { "activity", "evidence", "moderation-history", "ui-responsiveness", "errors" })
            {
                var result = LocalDataManagementService.Clear(key);
                if (!result.Success) problems.Add(result.Detail);
            }

            // The plural form follows the count: one failure gives '1 problem', and two give '2
            // problems'.
            var finalStatus = problems.Count == 0
                ? "Routine history and diagnostics cleared. Saved/user-created data was kept."
                : $"Routine cleanup was only partly completed ({problems.Count} problem{(problems.Count == 1 ? string.Empty : "s")}).";
            // The message box appears only when some category failed; the status line still
            // reports the partial result after the rescan.
            if (problems.Count > 0 && !_isClosed)
                MessageBox.Show(this, "TorreTia could not clear all routine local data. Nothing else was removed.\n\n" + string.Join("\n", problems.Select(x => "• " + x)) + "\n\nA file may be open, locked by another program, or temporarily unavailable.", "Local Data", MessageBoxButton.OK, MessageBoxImage.Warning);

            await RefreshRowsAsync();
            if (!_isClosed) StatusText.Text = finalStatus;
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("LocalDataWindow.ClearRoutineHistory", ex);
            if (!_isClosed) StatusText.Text = "Routine history cleanup could not be completed.";
        }
        finally
        {
            _maintenanceInProgress = false;
        }
    }

    private async void ClearSelected_Click(object sender, RoutedEventArgs e)
    {
        if (_isClosed || _maintenanceInProgress) return;
        if (DataList.SelectedItem is not Row row)
        {
            MessageBox.Show(this, "Select a local-data category first.", "Local Data", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Only the logs and recovery categories get an extra warning line; every other key gets
        // none.
        var extra = row.Key switch
        {
            "logs" => "\n\nThis removes all files below the configured TorreTia log folder.",
            "recovery" => "\n\nTorreTia may create a fresh recovery snapshot again while it remains open. Clearing it does not disconnect IRC or send any draft text.",
            _ => ""
        };
        if (MessageBox.Show(this, $"Clear {row.Name}?\n\nThis cannot be undone.{extra}",
                "Clear Local Data", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _maintenanceInProgress = true;
        _refreshCancellation?.Cancel();
        try
        {
            var result = LocalDataManagementService.Clear(row.Key);
            var finalStatus = result.Success ? result.Detail : $"Could not fully clear {row.Name}.";
            if (!result.Success && !_isClosed)
                MessageBox.Show(this, result.Detail + "\n\nA file may be open, locked by another program, or temporarily unavailable.", "Local Data", MessageBoxButton.OK, MessageBoxImage.Warning);
            await RefreshRowsAsync();
            if (_isClosed) return;
            // Recovery status is refreshed too, because the cleared category may have been the
            // recovery snapshot.
            RefreshRecoveryStatus();
            StatusText.Text = finalStatus;
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("LocalDataWindow.ClearSelected", ex);
            if (!_isClosed) StatusText.Text = $"Could not fully clear {row.Name}.";
        }
        finally
        {
            _maintenanceInProgress = false;
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = AppProfilePaths.RootPath;
        try
        {
            // Creating the folder first gives File Explorer something to open even before anything
            // has been written there, and it does nothing if the folder already exists.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
            StatusText.Text = "Opened the TorreTia data folder in File Explorer.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not open the TorreTia data folder.";
            MessageBox.Show(this, "TorreTia couldn't open its data folder.\n\n" + ex.Message, "Local Data", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Whitespace is trimmed before parsing, and both ends of the range are inclusive: ' 30 ' gives
    /// 30, while '0', '3651' or null fail.
    /// </summary>
    private static bool TryDays(string? text, out int value) => int.TryParse(text?.Trim(), out value) && value is >= 1 and <= 3650;

    /// <summary>
    /// Each step divides by 1024: 1023 gives '1023 B', 1536 gives '1.5 KB' and 1048576 gives '1.0
    /// MB', while gigabytes show two decimals. The decimal separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        var kb = bytes / 1024.0;
        if (kb < 1024) return $"{kb:0.0} KB";
        var mb = kb / 1024.0;
        return mb < 1024 ? $"{mb:0.0} MB" : $"{mb / 1024.0:0.00} GB";
    }

    /// <summary>
    /// Display item bound to the data list. Its Key is what gets passed to
    /// LocalDataManagementService.Clear for the selected row.
    /// </summary>
    private sealed class Row
    {
        public required string Key { get; init; }
        public required string Name { get; init; }
        public required string Path { get; init; }
        public required string SizeText { get; init; }
        public required string Detail { get; init; }
    }
}
