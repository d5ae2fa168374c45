/*
 * Drives a window for watching live DCC transfers, browsing saved transfer history and inspecting,
 * hashing, scanning and releasing quarantined files. A one-second timer polls DccActiveTransfers,
 * and the history list is loaded once from DccSecurityStore into memory and then filtered in
 * place. Selecting a history row or browsing to a file sets the shared _entry and _path through
 * SelectPath, and the hash, scan and release handlers act on that pair. The async handlers share
 * the _busy flag so that only one of them runs at a time. Each async handler remembers the path it
 * started with and checks it again after every await, so a result is not attached to a file the
 * user has since switched away from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class DccSecurityCentreWindow : Window
{
    /// <summary>
    /// History record for the file now shown in the details pane, or null when the file was browsed
    /// to directly and has no record.
    /// </summary>
    private DccSecurityStore.Entry? _entry;
    /// <summary>
    /// Path now shown in the details pane. The async handlers compare it against the path they
    /// captured to detect a selection change during an await.
    /// </summary>
    private string? _path;
    /// <summary>
    /// Set while a hash, scan or release is running, so a second click on any of these handlers
    /// returns at once. VirusTotal_Click does not check it.
    /// </summary>
    private bool _busy;
    private readonly DispatcherTimer _activeTimer;
    /// <summary>
    /// Unfiltered copy of the stored history. Search and direction changes re-filter this list
    /// without reading the store again. Only RefreshHistory reloads it.
    /// </summary>
    private IReadOnlyList<DccSecurityStore.Entry> _allHistory = Array.Empty<DccSecurityStore.Entry>();

    public DccSecurityCentreWindow(string? initialPath = null)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "DccSecurityCentre");
        // Polls the active transfers every second so progress, rate and state stay current without
        // any event from the transfers themselves.
        _activeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _activeTimer.Tick += (_, _) => RefreshActive();
        _activeTimer.Start();
        // Stops the timer on close so no further ticks reach the closed window's controls.
        Closed += (_, _) => _activeTimer.Stop();
        var currentProfile = AppSettings.Instance.DccSecurityProfile;
        foreach (ComboBoxItem item in DccSecurityProfileCombo.Items)
        {
            // Selects the item whose Tag matches the saved profile. If nothing matches, nothing is
            // selected, and the description still falls back to the Protected text.
            if (string.Equals(item.Tag as string, currentProfile, StringComparison.Ordinal))
                DccSecurityProfileCombo.SelectedItem = item;
        }
        UpdateProfileDescription();
        var notificationMode = AppSettings.Instance.DccTransferNotificationMode;
        foreach (ComboBoxItem item in DccNotificationModeCombo.Items)
        {
            if (string.Equals(item.Tag as string, notificationMode, StringComparison.Ordinal))
                DccNotificationModeCombo.SelectedItem = item;
        }
        // Fills both lists before any file is selected, so a later SelectPath can match against
        // loaded data.
        RefreshActive();
        RefreshHistory();

        // When opened for a specific file, select its record and show its details.
        if (!string.IsNullOrWhiteSpace(initialPath))
        {
            // Sets _entry before SelectPath so the details include peer, direction and status. It
            // stays null when no record has this path, compared case-insensitively.
            _entry = DccSecurityStore.Load().FirstOrDefault(x => string.Equals(x.Path, initialPath, StringComparison.OrdinalIgnoreCase));
            SelectPath(initialPath);
            // Switches to the second tab so the file's details are visible on open.
            DccTabs.SelectedIndex = 1;
        }
    }

    private void Close_Click(object s, RoutedEventArgs e) => Close();

    private void DccSecurityProfile_Changed(object s, SelectionChangedEventArgs e)
    {
        // Ignores items without a string Tag, so the saved setting only ever holds a Tag value.
        // Setting SelectedItem in the constructor also runs this handler, which saves the same
        // value again.
        if (DccSecurityProfileCombo?.SelectedItem is not ComboBoxItem item || item.Tag is not string value)
            return;
        AppSettings.Instance.DccSecurityProfile = value;
        AppSettings.Instance.Save();
        UpdateProfileDescription();
    }

    private void UpdateProfileDescription()
    {
        if (SecurityProfileDescription is null)
            return;
        // The default arm covers "Protected" and any value not listed, so an unknown setting shows
        // the Protected description.
        SecurityProfileDescription.Text = AppSettings.Instance.DccSecurityProfile switch
        {
            "Standard" => "Standard: quarantine is optional. Incoming files require your acceptance, and security checks are manual.",
            "Maximum" => "Maximum: quarantine plus automatic local Microsoft Defender scan and SHA-256 after download. Unavailable, inconclusive or detected results remain clearly labelled; release always requires your confirmation. VirusTotal checks remain manual; no uploads occur automatically.",
            _ => "Protected (default): incoming files are quarantined until manually released and SHA-256 is calculated locally after completion. Antivirus and VirusTotal checks remain optional and manual."
        };
    }

    private void DccNotificationMode_Changed(object s, SelectionChangedEventArgs e)
    {
        // Saves only when the selected item carries a string Tag. Any other selection leaves the
        // stored mode unchanged.
        if (DccNotificationModeCombo?.SelectedItem is ComboBoxItem item &&
            item.Tag is string value)
        {
            AppSettings.Instance.DccTransferNotificationMode = value;
            AppSettings.Instance.Save();
        }
    }

    private void RefreshActive()
    {
        // Each refresh replaces ItemsSource with new snapshots, so the selection is remembered by
        // Id and found again afterwards. Otherwise it would be lost every second.
        var selectedId = (ActiveTransfersList.SelectedItem as DccActiveTransfers.Snapshot)?.Id;
        var active = DccActiveTransfers.GetActive();
        ActiveTransfersList.ItemsSource = active;
        if (selectedId != null)
            ActiveTransfersList.SelectedItem = active.FirstOrDefault(x => x.Id == selectedId.Value);
        // Uses singular wording for exactly one transfer. Other counts use N0 grouping, for
        // example "1,204 active transfers".
        ActiveCountText.Text = active.Count == 1 ? "1 active transfer" : $"{active.Count:N0} active transfers";
        ActiveEmptyState.Visibility = active.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateActiveSelection();
    }

    private void UpdateActiveSelection()
    {
        // Does nothing until all five controls exist, because selection events may arrive before
        // every named element is assigned.
        if (ActiveTransfersList == null || SelectedTransferDetails == null || ShowTransferButton == null || CopyTransferDetailsButton == null || CancelTransferButton == null)
            return;
        var item = ActiveTransfersList.SelectedItem as DccActiveTransfers.Snapshot;
        var selected = item != null;
        ShowTransferButton.IsEnabled = selected;
        CopyTransferDetailsButton.IsEnabled = selected;
        // Cancelling makes sense only for a transfer still in progress, so the three terminal
        // states disable the button.
        CancelTransferButton.IsEnabled = selected && item!.State is not ("Completed" or "Failed" or "Cancelled");
        SelectedTransferDetails.Text = selected
            ? $"{item!.Direction} to/from {item.Peer}  |  {item.FileName}  |  {item.ProgressLabel}  |  {item.State}  |  {item.RateLabel}  |  {item.EtaLabel}"
            : "Select a transfer to view its details.";
    }

    private void CopyTransferDetails_Click(object s, RoutedEventArgs e)
    {
        if (ActiveTransfersList.SelectedItem is not DccActiveTransfers.Snapshot item)
            return;
        // Builds a multi-line plain-text summary. The start time is formatted as local time down
        // to the second.
        var details = $"TorreTia DCC transfer\nDirection: {item.Direction}\nPeer: {item.Peer}\n" +
            $"Filename: {item.FileName}\nState: {item.State}\n" +
            $"Transferred: {item.BytesTransferred:N0} of {item.TotalBytes:N0} bytes\n" +
            $"Progress: {item.ProgressLabel}\nSpeed: {item.RateLabel}\n{item.EtaLabel}\nStarted (local): {item.StartedAt:yyyy-MM-dd HH:mm:ss}";
        try
        {
            // The clipboard can be held by another process, and the resulting ExternalException is
            // reported in the status bar instead of escaping the handler.
            Clipboard.SetText(details);
            StatusText.Text = "Transfer details copied. They include the peer nickname and filename; review before sharing.";
        }
        catch (ExternalException ex)
        {
            StatusText.Text = "Clipboard unavailable: " + ex.Message;
        }
    }

    private void ActiveTransfers_SelectionChanged(object s, SelectionChangedEventArgs e) => UpdateActiveSelection();

    private void ActiveTransfers_DoubleClick(object s, MouseButtonEventArgs e)
    {
        // A double-click on empty space, with nothing selected, is ignored.
        if (ActiveTransfersList.SelectedItem is DccActiveTransfers.Snapshot)
            ShowActive_Click(s, e);
    }

    private void RefreshActive_Click(object s, RoutedEventArgs e) => RefreshActive();
    private void ShowActive_Click(object s, RoutedEventArgs e)
    {
        if (ActiveTransfersList.SelectedItem is not DccActiveTransfers.Snapshot item)
            return;
        // ShowWindow returns false when the transfer's window has gone. The list is then refreshed
        // so the stale row disappears.
        if (!DccActiveTransfers.ShowWindow(item.Id))
        {
            StatusText.Text = "The selected transfer window is no longer open.";
            RefreshActive();
        }
    }

    private void CancelActive_Click(object s, RoutedEventArgs e)
    {
        // Checks the terminal states again because the button may still be enabled from a snapshot
        // up to a second old.
        if (ActiveTransfersList.SelectedItem is not DccActiveTransfers.Snapshot item || item.State is "Completed" or "Failed" or "Cancelled")
            return;
        // The default answer is No, so pressing Enter does not cancel a transfer.
        if (MessageBox.Show(this, $"Cancel the {item.Direction.ToLowerInvariant()} DCC transfer of '{item.FileName}' with {item.Peer}?\n\n"
            + "The connection will close. Incomplete downloads may be retained for resume; no downloaded file will be opened or released from quarantine.",
            "Cancel DCC transfer", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // CancelTransfer's result picks the message. False means the transfer finished or closed
        // before the request arrived.
        StatusText.Text = DccActiveTransfers.CancelTransfer(item.Id)
            ? "Cancellation requested. The transfer window will close and its connection will be cancelled."
            : "The transfer is no longer cancellable. Refresh the list to see its current state.";
    }

    private void RefreshHistory()
    {
        // Reloads from the store, then re-applies the current search and direction filter so the
        // view keeps its filter.
        _allHistory = DccSecurityStore.Load();
        ApplyHistoryFilter();
    }

    private void ApplyHistoryFilter()
    {
        if (HistoryList == null || HistoryCountText == null)
            return;
        // Remembers the selected record's Id so the same record can be selected again in the newly
        // filtered list, if it still passes the filter.
        var selectedId = (HistoryList.SelectedItem as DccSecurityStore.Entry)?.Id;
        var direction = (HistoryDirectionCombo?.SelectedItem as ComboBoxItem)?.Tag as string;
        // Missing search or direction controls pass null, leaving that criterion to Filter's own
        // handling.
        var filtered = DccSecurityStore.Filter(_allHistory, HistorySearchBox?.Text, direction);
        HistoryList.ItemsSource = filtered;
        if (selectedId != null)
            HistoryList.SelectedItem = filtered.FirstOrDefault(e => e.Id == selectedId);
        HistoryCountText.Text = $"Showing {filtered.Count:N0} of {_allHistory.Count:N0} records";
        HistoryEmptyState.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Tells apart an empty history and a filter that excludes every record, so the user knows
        // whether to clear the search.
        HistoryEmptyState.Text = _allHistory.Count == 0
            ? "No DCC transfer history yet. Completed transfers will be listed here."
            : "No transfers match your current search or direction filter.";
    }

    private void HistorySearch_Changed(object s, TextChangedEventArgs e) => ApplyHistoryFilter();
    private void HistoryFilter_Changed(object s, SelectionChangedEventArgs e) => ApplyHistoryFilter();
    private void Refresh_Click(object s, RoutedEventArgs e) => RefreshHistory();

    private void RemoveHistory_Click(object s, RoutedEventArgs e)
    {
        if (HistoryList.SelectedItem is not DccSecurityStore.Entry item)
            return;
        if (MessageBox.Show(this,
            $"Remove the history record for {item.FileName}?\n\nThe actual file will NOT be deleted, moved, scanned or released from quarantine.",
            "Remove DCC history record", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // The store is reloaded only if the removal succeeded. On false the list and status stay
        // as they were.
        if (DccSecurityStore.RemoveRecord(item.Id))
        {
            // Clears _entry so later actions don't use the removed record.
            _entry = null;
            RefreshHistory();
            StatusText.Text = "History record removed. The file itself was not changed.";
        }
    }

    private void OpenHistoryFolder_Click(object s, RoutedEventArgs e)
    {
        if (HistoryList.SelectedItem is not DccSecurityStore.Entry item)
            return;
        // GetDirectoryName returns null for a root or empty path, which the next check treats as
        // unavailable.
        var folder = Path.GetDirectoryName(item.Path);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            StatusText.Text = "The folder for this transfer is no longer available.";
            return;
        }
        try
        {
            var startInfo = new ProcessStartInfo("explorer.exe")
            {
                UseShellExecute = false
            };
            // Arguments are never parsed by the shell.
            startInfo.ArgumentList.Add(folder);
            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Cannot open folder: " + ex.Message;
        }
    }

    private void ExportHistory_Click(object s, RoutedEventArgs e)
    {
        // Exports the list's current ItemsSource, so the CSV holds only the filtered rows, not the
        // whole of _allHistory.
        if (HistoryList.ItemsSource is not IEnumerable<DccSecurityStore.Entry> entries)
            return;
        var items = entries.ToArray();
        if (items.Length == 0)
        {
            StatusText.Text = "No matching DCC history records to export.";
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "Export filtered DCC transfer history",
            Filter = "CSV files (*.csv)|*.csv",
            FileName = "TorreTia-DCC-History.csv",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            // The header names nine columns in the same order as the nine fields appended per row.
            // Rows end with CRLF.
            var csv = new StringBuilder("Date,Direction,Peer,File,Status,Path,SHA256,Warning,LocalAntivirus\r\n");
            foreach (var entry in items)
            {
                // Timestamps use the round-trip "O" format so the offset and full precision
                // survive in the CSV.
                csv.AppendJoin(",", QuoteCsv(entry.Timestamp.ToString("O")), QuoteCsv(entry.Direction),
                    QuoteCsv(entry.Peer), QuoteCsv(entry.FileName), QuoteCsv(entry.Status), QuoteCsv(entry.Path),
                    QuoteCsv(entry.Sha256), QuoteCsv(entry.Warning), QuoteCsv(entry.AntivirusStatus));
                csv.Append("\r\n");
            }
            // UTF8Encoding(true) writes a byte-order mark, which lets spreadsheet programs
            // recognise non-ASCII nicknames and paths as UTF-8.
            File.WriteAllText(dialog.FileName, csv.ToString(), new UTF8Encoding(true));
            StatusText.Text = $"Exported {items.Length:N0} history records. The CSV contains local paths and nicknames; share it carefully.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "History export failed: " + ex.Message;
        }
    }

    private void HistoryList_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (HistoryList.SelectedItem is DccSecurityStore.Entry item)
        {
            _entry = item;
            SelectPath(item.Path);
        }
    }

    private void SelectPath(string path)
    {
        _path = path;
        FileNameText.Text = Path.GetFileName(path);
        // Existence is checked once. Size, the signature check and the release button all depend
        // on this value.
        var exists = File.Exists(path);
        var quarantined = IsQuarantined(path);
        // Peer, direction and status lines appear only when a history record is known. A browsed
        // file shows location, size, quarantine and antivirus lines only.
        DetailsText.Text = "Location: " + path + "\n" +
            (exists ? $"Size: {new FileInfo(path).Length:N0} bytes\n" : "File is missing or was moved.\n") +
            (_entry is null ? "" : $"Peer: {_entry.Peer}\nDirection: {_entry.Direction}\nStatus: {_entry.Status}\n") +
            (quarantined ? "Quarantine: held locally" : "Quarantine: no") +
            "\nLocal antivirus: " + (_entry?.AntivirusStatus ?? "Not scanned / no recorded result");
        // WarningFor returns null when no filename rule applies. The fallback text says that no
        // verdict was made. The signature is inspected only for a file that exists.
        WarningText.Text = (DccSecurityStore.WarningFor(path) ?? "UNASSESSED: No filename-based warning. This does NOT establish that the file is safe.") +
            (exists ? "\n" + DccSecurityStore.InspectSignature(path) : "");
        // Shows the stored hash only. A browsed file, or a record never hashed, shows "Not
        // calculated" until Hash_Click runs.
        HashText.Text = _entry?.Sha256 ?? "Not calculated";
        StatusText.Text = exists ? "Choose Recalculate SHA-256 to fingerprint the file locally." : "File unavailable.";
        // Release is offered only for an existing file inside the quarantine folder.
        ReleaseButton.IsEnabled = exists && quarantined;
    }

    private static bool IsQuarantined(string path)
    {
        // Trimming and then adding one separator turns both "Q" and "Q\" into "Q\". Without the
        // separator, a sibling folder such as "Q2\file" would pass the prefix test.
        var root = Path.GetFullPath(DccSecurityStore.QuarantineFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Both sides are made full paths first, so relative segments such as "..\" cannot make an
        // outside file appear quarantined.
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private void Browse_Click(object s, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Inspect a file locally" };
        if (dialog.ShowDialog(this) != true)
            return;
        // Clears the history link so details and later hash or release updates are not written to
        // an unrelated record.
        _entry = null;
        HistoryList.SelectedItem = null;
        SelectPath(dialog.FileName);
    }

    private async void Hash_Click(object s, RoutedEventArgs e)
    {
        if (_busy || _path is null || !File.Exists(_path))
            return;
        _busy = true;
        // Captures the path before the await. Browse or a history selection may change _path while
        // the hash runs.
        var requestedPath = _path;
        StatusText.Text = "Calculating SHA-256 locally...";
        try
        {
            var hash = await DccSecurityStore.CalculateSha256Async(requestedPath);
            // Never attach a result to a different file if Browse changed selection while
            // a long local hash was still running.
            if (_path != requestedPath)
                return;
            HashText.Text = hash;
            StatusText.Text = "Hash calculated locally. No upload was performed. A hash is an identifier, not a safety verdict.";
            // Persists the hash only when the record still belongs to the hashed path. A browsed
            // file without a record is shown but not stored.
            if (_entry != null && _entry.Path == requestedPath)
            {
                // Creates a modified copy, so _entry must be replaced and then written back
                // through Update.
                _entry = _entry with { Sha256 = hash };
                DccSecurityStore.Update(_entry);
                RefreshHistory();
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Hash failed: " + ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async void Defender_Click(object s, RoutedEventArgs e)
    {
        if (_busy || _path is null || !File.Exists(_path))
            return;
        var requestedPath = _path;
        _busy = true;
        StatusText.Text = "Requesting a local Microsoft Defender scan. Do not release the file yet...";
        try
        {
            // Returns both the scan result and the hash of the bytes that were scanned, so the
            // verdict can later be tied to the exact file contents.
            var (result, scannedHash) =
                await DccDefenderScanner.ScanWithIntegrityAsync(requestedPath);
            // The record is updated by path even if the user has moved to another file, so a
            // finished scan is never dropped. Only the visible UI depends on the selection.
            var historyEntry = DccSecurityStore.Load().FirstOrDefault(h => string.Equals(h.Path, requestedPath, StringComparison.OrdinalIgnoreCase));
            if (historyEntry != null)
            {
                DccSecurityStore.Update(historyEntry with
                {
                    AntivirusStatus = result.State + ": " + result.Details,
                    AntivirusSha256 = scannedHash
                });
                RefreshHistory();
            }
            if (_path == requestedPath)
            {
                StatusText.Text = result.State + ": " + result.Details;
                // Reload _entry from the store so the release verification reads the
                // just-persisted scan result, not a stale snapshot.
                var reloaded = DccSecurityStore.Load().FirstOrDefault(l => string.Equals(l.Path, requestedPath, StringComparison.OrdinalIgnoreCase));
                if (reloaded != null)
                    _entry = reloaded;
                // Appends to the existing text. The earlier "Local antivirus" line from SelectPath
                // stays, so the pane can show two antivirus lines until it is next rebuilt.
                DetailsText.Text += "\nLocal antivirus: " + result.State;
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Microsoft Defender scan could not complete: " + ex.Message;
        }
        finally
        {
            _busy = false;
            // Recomputes from the current _path, which may differ from the scanned file if the
            // selection changed during the scan.
            ReleaseButton.IsEnabled = _path is not null && File.Exists(_path) && IsQuarantined(_path);
        }
    }

    private void VirusTotal_Click(object s, RoutedEventArgs e)
    {
        if (_path is null || !File.Exists(_path))
            return;
        // Opens a separate owned window without waiting for it. Any VirusTotal lookup happens
        // there.
        new VirusTotalFileWindow(_path) { Owner = this }.Show();
    }

    private async void Release_Click(object s, RoutedEventArgs e)
    {
        // Checks the guards again because the button may be enabled from an earlier state while
        // another handler runs.
        if (_busy || _path is null || !File.Exists(_path) || !IsQuarantined(_path))
            return;
        var releasePath = _path;
        // Capture the scan state from the history store. AntivirusSha256 binds the
        // scan verdict to the exact bytes that were scanned.
        var scanEntry = DccSecurityStore.Load().FirstOrDefault(h => string.Equals(h.Path, releasePath, StringComparison.OrdinalIgnoreCase));
        _busy = true;
        ReleaseButton.IsEnabled = false;
        string currentHash;
        try
        {
            // Hashes the file now so the assessment can compare the current bytes against the hash
            // recorded at scan time.
            currentHash = await DccSecurityStore.CalculateSha256Async(releasePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "Cannot verify file integrity before release: " + ex.Message;
            return;
        }
        finally
        {
            _busy = false;
            // This finally block runs before the confirmation dialogs, so the button is usable
            // again while the user decides. The second _busy phase starts only after the save
            // dialog.
            ReleaseButton.IsEnabled = _path is not null && File.Exists(_path) && IsQuarantined(_path);
        }
        // Stops if the selection changed while hashing, so the dialogs never describe one file
        // while another is shown.
        if (!string.Equals(_path, releasePath, StringComparison.OrdinalIgnoreCase))
            return;
        var assessment = DccReleaseAssessment.Assess(scanEntry, currentHash);
        var confirmation = DccReleaseAssessment.Describe(assessment);
        if (MessageBox.Show(this, "Release this file from quarantine?\n\n" + confirmation + "\n\nNo scan guarantees a safe file. Only release files you trust.", "Release file", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // A detected threat needs a second, separate Yes. Both dialogs default to No.
        if (assessment == DccReleaseAssessment.Risk.ThreatDetected &&
            MessageBox.Show(this, "Microsoft Defender detected a threat in this file.\n\nAre you certain you want to release a potentially malicious file?",
                "Danger: detected threat", MessageBoxButton.YesNo, MessageBoxImage.Stop, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        var releaseName = _entry?.FileName ?? Path.GetFileName(_path);
        // Removes a 32-hex-digit GUID and underscore prefix. For example, "<32 hex
        // digits>_report.pdf" becomes "report.pdf", while names that don't match exactly are kept
        // as they are.
        if (releaseName.Length > 33 && releaseName[32] == '_' && Guid.TryParseExact(releaseName[..32], "N", out _))
            releaseName = releaseName[33..];
        var intendedPath = _entry?.IntendedSavePath;
        var dialog = new SaveFileDialog
        {
            FileName = releaseName,
            Title = "Release received file to...",
            OverwritePrompt = true
        };
        // Only reuse the intended directory. Never pass an arbitrary filename or
        // remote-supplied path as the save dialog's initial directory.
        if (!string.IsNullOrWhiteSpace(intendedPath) &&
            Directory.Exists(Path.GetDirectoryName(intendedPath)))
            dialog.InitialDirectory = Path.GetDirectoryName(intendedPath);
        if (dialog.ShowDialog(this) != true)
            return;
        _busy = true;
        ReleaseButton.IsEnabled = false;
        try
        {
            var source = Path.GetFullPath(releasePath);
            var destination = Path.GetFullPath(dialog.FileName);
            // Saving over the source path itself would make the move pointless, so the handler
            // returns. The finally block still clears _busy.
            if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
                return;

            // Hashes again after the dialogs. If the bytes changed since the first hash, the
            // earlier assessment no longer describes this file, and the release stops.
            var afterClick = await DccSecurityStore.CalculateSha256Async(source);
            if (!string.Equals(currentHash, afterClick, StringComparison.OrdinalIgnoreCase))
            {
                StatusText.Text = "Release cancelled: file contents changed while release was being confirmed. Inspect and scan the file again.";
                return;
            }

            // Overwrite is allowed because the save dialog has already asked the user about
            // replacing an existing file.
            File.Move(source, destination, overwrite: true);
            if (_entry != null)
            {
                // Points the record at the new location and marks it released, so history shows
                // where the file went.
                _entry = _entry with { Path = destination, FileName = Path.GetFileName(destination), Status = "Released by user" };
                DccSecurityStore.Update(_entry);
            }
            RefreshHistory();
            // Reselecting the destination rebuilds the details. The file is now outside
            // quarantine, so the release button becomes disabled.
            SelectPath(destination);
            StatusText.Text = "File released. This does not mean the file is safe.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Release failed: " + ex.Message;
        }
        finally
        {
            _busy = false;
            ReleaseButton.IsEnabled = _path is not null && File.Exists(_path) && IsQuarantined(_path);
        }
    }

    // Quote a CSV field. Values beginning with characters spreadsheet applications
    // interpret as formulas are neutralised with a leading apostrophe.
    internal static string QuoteCsv(string? field)
    {
        // Null becomes an empty quoted field. For example, "=SUM(A1)" becomes "'=SUM(A1)" inside
        // quotes, and a"b becomes "a""b".
        var value = field ?? string.Empty;
        if (value.Length > 0 && "=+-@".Contains(value[0]))
            value = "'" + value;
        // Every field is quoted and inner quotes are doubled, so commas and line breaks inside
        // values don't split columns or rows.
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
