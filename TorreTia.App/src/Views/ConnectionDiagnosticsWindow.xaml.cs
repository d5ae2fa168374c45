/*
 * Shows a window where the user picks a configured IRC network, sees a session snapshot of it that
 * refreshes every five seconds, runs connection diagnostics, and exports the results as clipboard
 * text, a text report, a connection-history file or a support ZIP. The network list follows the
 * main view model's add and remove events, which are re-posted to the UI thread when needed. A
 * diagnostics run and a support bundle each hold their own cancellation source and version
 * counter. When one finishes, it only updates the UI if its captured version is still current, so
 * superseded, cancelled or post-close work leaves the controls alone. Closing bumps both versions,
 * cancels pending work, unsubscribes from events, and disposes the lifetime source once no bundle
 * still depends on it.
 */
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

public partial class ConnectionDiagnosticsWindow : Window
{
    /// <summary>
    /// Supplies the network groups and the add/remove events. Both handlers are detached in
    /// OnClosed so the view model does not keep calling into a closed window.
    /// </summary>
    private readonly MainViewModel _mainViewModel;
    /// <summary>
    /// Parent token for every support bundle, so closing the window cancels a bundle in progress.
    /// It is disposed only through DisposeLifetimeWhenSafe, after close and once no linked bundle
    /// source remains.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Non-null while the current diagnostics run is pending. RefreshNetworkChoices uses it to
    /// decide whether Run and the network combo are enabled.
    /// </summary>
    private CancellationTokenSource? _runCts;
    private CancellationTokenSource? _supportBundleCts;
    /// <summary>
    /// Results of the last completed run. While it is empty, Copy and Save refuse to act and the
    /// support bundle leaves out the diagnostics report.
    /// </summary>
    private List<ConnectionDiagnosticResult> _lastResults = [];
    private readonly System.Windows.Threading.DispatcherTimer _sessionRefreshTimer;
    /// <summary>
    /// Set once in OnClosed. Every handler and async continuation checks it so that nothing updates
    /// the window after it has closed.
    /// </summary>
    private bool _isClosed;
    /// <summary>
    /// Prevents a second dispose, since both OnClosed and a bundle's finally block call
    /// DisposeLifetimeWhenSafe.
    /// </summary>
    private bool _lifetimeCtsDisposed;
    /// <summary>
    /// Incremented when a run starts, when the selected network is removed, and on close. A run
    /// whose captured value no longer matches treats itself as stale.
    /// </summary>
    private int _runVersion;
    /// <summary>
    /// Works the same way as _runVersion but for support bundles: incremented when a bundle starts
    /// and on close.
    /// </summary>
    private int _supportBundleVersion;

    public ConnectionDiagnosticsWindow(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
        // Controls must exist before RefreshNetworkChoices and RefreshSessionSnapshot read or fill
        // them.
        InitializeComponent();
        WindowPlacementService.Attach(this, "ConnectionDiagnostics");
        _mainViewModel.NetworkAdded += MainViewModel_NetworkAdded;
        _mainViewModel.NetworkRemoving += MainViewModel_NetworkRemoving;
        RefreshNetworkChoices();
        NetworkCombo.SelectionChanged += (_, _) => RefreshSessionSnapshot();
        RefreshSessionSnapshot();
        // The timer is bound to this window's dispatcher at Background priority, so ticks run on
        // the UI thread behind input and rendering work.
        _sessionRefreshTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        _sessionRefreshTimer.Tick += SessionRefreshTimer_Tick;
        _sessionRefreshTimer.Start();
    }

    private void SessionRefreshTimer_Tick(object? sender, EventArgs e)
    {
        // Skips the rebuild while the window is hidden or minimized; the timer keeps ticking and
        // resumes refreshing when the window is visible again.
        if (_isClosed || !IsVisible || WindowState == WindowState.Minimized) return;
        RefreshSessionSnapshot();
    }

    private void MainViewModel_NetworkAdded(NetworkViewModel network)
    {
        if (_isClosed) return;
        // The event may be raised off the UI thread. The re-posted call runs this method again, so
        // _isClosed is checked a second time when it executes.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => MainViewModel_NetworkAdded(network));
            return;
        }

        RefreshNetworkChoices();
    }

    private void MainViewModel_NetworkRemoving(NetworkViewModel network)
    {
        if (_isClosed)
            return;
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => MainViewModel_NetworkRemoving(network));
            return;
        }

        // A pending run is only invalidated when the network being removed is the one currently
        // selected.
        if ((NetworkCombo.SelectedItem as NetworkChoice)?.Network == network)
        {
            // Bumping the version before cancelling makes the pending run treat itself as stale,
            // so its catch and finally leave the status text and buttons alone. This handler resets
            // them instead, and the list is rebuilt without this network.
            Interlocked.Increment(ref _runVersion);
            if (_runCts != null)
            {
                _runCts.Cancel();
                _runCts = null;
                CancelButton.IsEnabled = false;
                StatusText.Text = "Cancelled.";
            }
        }

        // Passing exclude drops the network even if NetworkGroups still lists it at this point.
        RefreshNetworkChoices(exclude: network);
    }

    private void RefreshNetworkChoices(NetworkViewModel? exclude = null)
    {
        if (_isClosed)
            return;
        // Remembered so that rebuilding the list keeps the user's current selection when that
        // network survives.
        var previous = (NetworkCombo.SelectedItem as NetworkChoice)?.Network;
        var choices = _mainViewModel.NetworkGroups
            .SelectMany(g => g.Networks)
            .Where(n => !n.IsRetired && n != exclude)
            .Select(n => new NetworkChoice { Network = n })
            .ToList();
        NetworkCombo.ItemsSource = choices;
        // Fallback order is the previous selection, then InfoNetwork, then the active buffer's
        // network, then SingleNetwork. If the preferred network is not among the choices, the
        // first choice is used, and the selection is null when the list is empty. For example,
        // when the selected network is being removed it is excluded, so InfoNetwork or a later
        // fallback is chosen.
        var preferred = previous
            ?? _mainViewModel.InfoNetwork
            ?? _mainViewModel.ActiveBuffer?.Network
            ?? _mainViewModel.SingleNetwork;
        NetworkCombo.SelectedItem = choices.FirstOrDefault(c => c.Network == preferred)
            ?? choices.FirstOrDefault();
        // Run needs both no pending run and at least one choice. The combo stays locked during a
        // run so the results always belong to the network that was run.
        RunButton.IsEnabled = _runCts == null && choices.Count > 0;
        NetworkCombo.IsEnabled = _runCts == null;
        if (choices.Count == 0)
            StatusText.Text = "No IRC networks are configured.";
        RefreshSessionSnapshot();
    }

    private void RefreshSnapshot_Click(object sender, RoutedEventArgs e) => RefreshSessionSnapshot();

    private void RefreshSessionSnapshot()
    {
        if (_isClosed || SessionSnapshotText == null) return;
        SessionSnapshotText.Text = (NetworkCombo.SelectedItem as NetworkChoice)?.Network is { } network
            ? BuildSessionSnapshot(network)
            : "No IRC network selected.";
    }

    /// <summary>
    /// Builds five lines from the network's live properties and its in-memory quality history. The
    /// last disconnect is the latest history entry whose state contains "disconnected" or
    /// "offline", ignoring case. Only the last four samples are listed; with 10 entries the line
    /// reads "last 4 of 10".
    /// </summary>
    private static string BuildSessionSnapshot(NetworkViewModel network)
    {
        var history = network.GetConnectionQualityHistory();
        var failure = history.LastOrDefault(e =>
            e.State.Contains("disconnected", StringComparison.OrdinalIgnoreCase) ||
            e.State.Contains("offline", StringComparison.OrdinalIgnoreCase));
        var lag = network.LastLag is { } latency
            ? $"{latency.TotalMilliseconds:0} ms (last measurement)"
            : "Not measured";
        var connected = network.ConnectedSince is { } since
            ? $"{since.LocalDateTime:g} (uptime {network.UptimeDisplay})"
            : "Not connected";
        var lastSuccess = network.LastSuccessfulConnectAt is { } success
            ? success.LocalDateTime.ToString("g")
            : "Not recorded this run";
        var lastDisconnect = failure is { } failed
            ? failed.Timestamp.LocalDateTime.ToString("g")
            : "Not recorded in recent history";
        // A blank reason or a lone "-" are both shown as not recorded.
        var reason = string.IsNullOrWhiteSpace(network.LastDisconnectReason) || network.LastDisconnectReason == "-"
            ? "Not recorded"
            : network.LastDisconnectReason;
        var recent = history.Count == 0
            ? "No recent samples"
            : string.Join(" | ", history.TakeLast(4).Select(e => e.Timestamp.LocalDateTime.ToString("HH:mm:ss") + " " + e.State + (e.LatencyMs is { } ms ? $" ({ms} ms)" : "")));
        return $"State: {network.State}  •  Connected since: {connected}\n" +
               $"Last successful connect: {lastSuccess}  •  Last disconnect: {lastDisconnect}\n" +
               $"Reconnects: {network.ReconnectCount}  •  Current attempt: {network.CurrentReconnectAttempt}  •  Lag: {lag}\n" +
               $"Last disconnect reason: {reason}\n" +
               $"Recent observations (last 4 of {history.Count}, session-only): {recent}";
    }

    private void SaveHistory_Click(object sender, RoutedEventArgs e)
    {
        if (NetworkCombo.SelectedItem is not NetworkChoice choice)
        {
            StatusText.Text = "Select a network before saving connection history.";
            return;
        }

        var network = choice.Network;
        var history = network.GetConnectionQualityHistory();
        // Replaces each character that is invalid in file names with '_', so a profile named "a/b"
        // gives "a_b" in the suggested file name.
        var safeName = new string(network.Profile.Name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
        var dialog = new SaveFileDialog
        {
            Title = "Save TorreTia Connection History",
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            DefaultExt = ".txt",
            AddExtension = true,
            FileName = $"TorreTia-Connection-History-{safeName}-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            OverwritePrompt = true
        };
        // ShowDialog returns a nullable bool; only an explicit true (the user confirmed)
        // continues.
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            var text = new StringBuilder();
            text.AppendLine("TorreTia Connection History (local observations)");
            text.AppendLine($"Network: {network.Profile.Name}");
            text.AppendLine($"Generated: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
            text.AppendLine($"Recorded observations: {history.Count} (up to 200, this application run only)");
            text.AppendLine("This history is not proof of the cause of a disconnect.");
            text.AppendLine("Review this file before sharing: server or disconnect messages may contain identifying details.");
            text.AppendLine();
            foreach (var sample in history)
            {
                // Observations should not accidentally contain multi-line server
                // text that makes one sample look like several records.
                var redactedSafeDetail = (sample.Detail ?? string.Empty)
                    .Replace('\r', ' ')
                    .Replace('\n', ' ');
                // Writes one line per sample: timestamp, state, latency or "-" when there is none,
                // and the flattened detail, separated by " | ".
                text.AppendLine($"{sample.Timestamp:yyyy-MM-dd HH:mm:ss zzz} | {sample.State} | {(sample.LatencyMs is { } ms ? ms + " ms" : "-")} | {redactedSafeDetail}");
            }
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            JsonFileSafety.WriteAllTextAtomic(dialog.FileName, text.ToString(), new UTF8Encoding(true));
            StatusText.Text = $"Saved {history.Count} session observations. Nothing was uploaded.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Connection Diagnostics save history", ex);
            StatusText.Text = "Could not save connection history.";
            MessageBox.Show(this, "TorreTia couldn't save connection history.\n\n" + ex.Message, "Connection Diagnostics", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if (NetworkCombo.SelectedItem is not NetworkChoice choice) return;

        // Cancels any earlier run. That run also fails its version check after the increment
        // below, so it will not overwrite this run's UI.
        _runCts?.Cancel();
        var runCts = new CancellationTokenSource();
        _runCts = runCts;
        var runVersion = Interlocked.Increment(ref _runVersion);
        // Clears the old results first so Copy, Save and the support bundle cannot pair stale
        // results with the new run.
        _lastResults = [];
        RefreshSessionSnapshot();
        ResultsList.ItemsSource = null;
        CopyButton.IsEnabled = false;
        SaveButton.IsEnabled = false;
        RunButton.IsEnabled = false;
        NetworkCombo.IsEnabled = false;
        CancelButton.IsEnabled = true;
        StatusText.Text = "Running...";

        try
        {
            var results = await ConnectionDiagnosticsService.RunAsync(choice.Network, runCts.Token);
            // Discards the results if the window closed, a newer run or a network removal
            // superseded this one, or the network was retired while the run awaited.
            if (_isClosed || runVersion != Volatile.Read(ref _runVersion) || choice.Network.IsRetired)
                return;
            _lastResults = results;
            RefreshSessionSnapshot();
            ResultsList.ItemsSource = _lastResults;
            CopyButton.IsEnabled = _lastResults.Count > 0;
            SaveButton.IsEnabled = _lastResults.Count > 0;
            // Only the exact statuses "PASS" and "FAIL" are counted, so any other status appears
            // in neither number.
            StatusText.Text = $"Completed — {_lastResults.Count(r => r.Status == "PASS")} passed, {_lastResults.Count(r => r.Status == "FAIL")} failed.";
        }
        catch (OperationCanceledException)
        {
            // A stale cancellation stays silent, because NetworkRemoving has already set the
            // status text itself.
            if (!_isClosed && runVersion == Volatile.Read(ref _runVersion))
                StatusText.Text = "Cancelled.";
        }
        catch (Exception ex)
        {
            // Failures are logged even when stale; only the status text and message box depend on
            // the version check.
            ErrorLogService.Write("Connection Diagnostics run", ex);
            if (!_isClosed && runVersion == Volatile.Read(ref _runVersion))
            {
                StatusText.Text = "Diagnostics failed unexpectedly.";
                MessageBox.Show(this, ex.Message, "Connection Diagnostics", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            // Clears the field only if it still points at this run's source, since a newer run may
            // have replaced it. This run's source is disposed either way.
            if (ReferenceEquals(_runCts, runCts)) _runCts = null;
            runCts.Dispose();
            if (!_isClosed && runVersion == Volatile.Read(ref _runVersion))
            {
                // Run is re-enabled only when the combo has items, which matches the rule in
                // RefreshNetworkChoices.
                RunButton.IsEnabled = NetworkCombo.Items.Count > 0;
                NetworkCombo.IsEnabled = true;
                CancelButton.IsEnabled = false;
            }
        }
    }

    /// <summary>
    /// Does nothing when no run is pending. The run's catch block reports the cancellation.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _runCts?.Cancel();

    /// <summary>
    /// Combines the selected network's profile details and session snapshot with the results in
    /// _lastResults. Extra ZNC lines are added only for profiles that connect through a bouncer,
    /// and a blank bouncer network name is shown as "default network".
    /// </summary>
    private string BuildReport(NetworkChoice choice)
    {
        var text = new StringBuilder();
        text.AppendLine("TorreTia Connection Diagnostics");
        text.AppendLine($"Network: {choice.Network.Profile.Name}");
        var addressLabel = choice.Network.Profile.ConnectViaBnc ? "ZNC endpoint" : "Connection address";
        text.AppendLine($"{addressLabel}: {choice.Network.Profile.Host}:{choice.Network.Profile.Port} TLS={(choice.Network.Profile.UseTls ? "On" : "Off")}");
        if (choice.Network.Profile.ConnectViaBnc)
        {
            var bncName = string.IsNullOrWhiteSpace(choice.Network.Profile.BncNetworkName)
                ? "default network"
                : choice.Network.Profile.BncNetworkName;
            text.AppendLine($"ZNC network: {bncName}");
            text.AppendLine($"IRC server behind ZNC: {choice.Network.ConnectedServerDisplay}");
        }
        text.AppendLine($"Generated: {DateTimeOffset.Now:g}");
        text.AppendLine();
        text.AppendLine("Session snapshot (local observations; not a root-cause determination):");
        text.AppendLine(BuildSessionSnapshot(choice.Network));
        text.AppendLine();
        foreach (var result in _lastResults)
            text.AppendLine($"[{result.Status}] {result.Stage} ({result.DurationText}) — {result.Detail}");
        return text.ToString();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (NetworkCombo.SelectedItem is not NetworkChoice choice || _lastResults.Count == 0)
        {
            StatusText.Text = "Run diagnostics first, then copy the report.";
            return;
        }
        try
        {
            ClipboardReliability.SetText(BuildReport(choice));
            StatusText.Text = "Report copied to clipboard.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Connection Diagnostics copy report", ex);
            StatusText.Text = "Could not copy the diagnostic report.";
            MessageBox.Show(this, "TorreTia couldn't copy the diagnostic report.\n\n" + ex.Message,
                "Connection Diagnostics", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Unlike Copy, this returns silently when there are no results.
        if (NetworkCombo.SelectedItem is not NetworkChoice choice || _lastResults.Count == 0) return;
        var safeName = new string(choice.Network.Profile.Name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
        var dialog = new SaveFileDialog
        {
            Title = "Save TorreTia Connection Diagnostics",
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            DefaultExt = ".txt",
            AddExtension = true,
            FileName = $"TorreTia-Connection-Diagnostics-{safeName}-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            JsonFileSafety.WriteAllTextAtomic(dialog.FileName, BuildReport(choice), new UTF8Encoding(true));
            StatusText.Text = "Report saved to " + dialog.FileName + ".";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Connection Diagnostics save report", ex);
            StatusText.Text = "Could not save the diagnostic report.";
            MessageBox.Show(this, "TorreTia couldn't save the diagnostic report.\n\n" + ex.Message,
                "Connection Diagnostics", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void SupportBundle_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Create TorreTia Support Bundle",
            Filter = "ZIP archive (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            FileName = $"TorreTia-Support-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true) return;

        // Network snapshots are captured on the UI thread before any await, so the bundle reflects
        // the state at the moment the user confirmed the dialog.
        var snapshots = SupportBundleService.CaptureNetworks(_mainViewModel.NetworkGroups);
        _supportBundleCts?.Cancel();
        // The link to the lifetime token means closing the window cancels this bundle as well as a
        // newer bundle replacing it.
        var supportBundleCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        _supportBundleCts = supportBundleCts;
        var supportBundleVersion = Interlocked.Increment(ref _supportBundleVersion);

        try
        {
            StatusText.Text = "Creating privacy-limited support bundle...";
            // The diagnostics report is included only when a run has produced results; otherwise
            // null is passed.
            var diagnosticsReport = NetworkCombo.SelectedItem is NetworkChoice choice && _lastResults.Count > 0
                ? BuildReport(choice)
                : null;
            await SupportBundleService.CreateAsync(
                dialog.FileName,
                snapshots,
                diagnosticsReport,
                supportBundleCts.Token);
            if (_isClosed || supportBundleVersion != Volatile.Read(ref _supportBundleVersion))
                return;
            StatusText.Text = "Support bundle created. Nothing was uploaded automatically.";
            MessageBox.Show(
                this,
                "Support bundle created successfully.\n\n" + dialog.FileName +
                "\n\nIt excludes chat logs, passwords, channel keys, scripts, private notes and crash-recovery drafts. If you ran Connection Diagnostics first, that report is included too. Review the ZIP before sharing it.",
                "TorreTia Support Bundle", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (OperationCanceledException) when (_isClosed || supportBundleCts.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Support bundle", ex);
            // The error is still logged after close, but the window is not touched.
            if (_isClosed) return;
            StatusText.Text = "Support bundle creation failed.";
            MessageBox.Show(this, "TorreTia couldn't create the support bundle.\n\n" + ex.Message,
                "TorreTia Support Bundle", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            if (ReferenceEquals(_supportBundleCts, supportBundleCts)) _supportBundleCts = null;
            supportBundleCts.Dispose();
            // After the window closes, this finally block may be the last holder of a linked
            // source, so it retries disposing the lifetime source.
            DisposeLifetimeWhenSafe();
        }
    }

    private void DisposeLifetimeWhenSafe()
    {
        // Disposes only after close, with no bundle still pending and only once. Otherwise it
        // waits for the bundle's finally to call this again.
        if (!_isClosed || _supportBundleCts != null || _lifetimeCtsDisposed) return;
        _lifetimeCts.Dispose();
        _lifetimeCtsDisposed = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // Set first, so continuations queued by the dispatcher or by awaits see the window as
        // closed.
        _isClosed = true;
        _sessionRefreshTimer.Stop();
        _sessionRefreshTimer.Tick -= SessionRefreshTimer_Tick;
        // Bumping both versions makes any pending run or bundle treat its completion as stale.
        Interlocked.Increment(ref _runVersion);
        Interlocked.Increment(ref _supportBundleVersion);
        _mainViewModel.NetworkAdded -= MainViewModel_NetworkAdded;
        _mainViewModel.NetworkRemoving -= MainViewModel_NetworkRemoving;
        try { _lifetimeCts.Cancel(); }
        catch (ObjectDisposedException) { }
        _runCts?.Cancel();
        _supportBundleCts?.Cancel();
        // The run's source is cancelled here but disposed by the run's own finally block.
        _runCts = null;
        DisposeLifetimeWhenSafe();
        base.OnClosed(e);
    }

    /// <summary>
    /// Wraps a network for the combo box, whose displayed text comes from ToString: a profile named
    /// "Home" with host irc.example.net and port 6697 shows "Home — irc.example.net:6697", and a
    /// blank host shows just the name.
    /// </summary>
    private sealed class NetworkChoice
    {
        public required NetworkViewModel Network { get; init; }
        public override string ToString() => string.IsNullOrWhiteSpace(Network.Profile.Host)
            ? Network.Profile.Name
            : $"{Network.Profile.Name} — {Network.Profile.Host}:{Network.Profile.Port}";
    }
}
