/*
 * Shows one network group's non-retired networks as rows in a WPF window and runs per-network and
 * group-wide actions on them. A DispatcherTimer polls Refresh every second while the window is
 * active and every five seconds while it is inactive, and stops while the window is minimized.
 * Refresh turns every visible value into a signature string and rebinds the list only when that
 * string changes or a caller forces it. Connect and restore actions lock one network at a time
 * through a set, and the bulk connect sets a flag that blocks all of them. The restore and bulk
 * connect loops take linked cancellation sources from a window-lifetime source, which closing
 * cancels and which is disposed only after the last loop ends.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TorreTia.App.ViewModels;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.Views;

public partial class NetworkOverviewWindow : Window
{
    /// <summary>
    /// Preformatted display strings for one list row; Network keeps the view model so click
    /// handlers can reach it through the row's DataContext.
    /// </summary>
    private sealed class NetworkOverviewRow
    {
        public required NetworkViewModel Network { get; init; }
        public required string Name { get; init; }
        public required string Endpoint { get; init; }
        public required string State { get; init; }
        public required string Quality { get; init; }
        public required string QualityDetail { get; init; }
        public required string Ping { get; init; }
        public required string Unread { get; init; }
        public required string Mentions { get; init; }
        public required string ConnectActionText { get; init; }
        public bool CanConnect { get; init; }
        public bool CanRestoreChannels { get; init; }
    }

    private readonly MainViewModel _mainViewModel;
    private readonly NetworkGroupViewModel _group;
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Cancelled when the window closes; disposed by TryDisposeWindowLifetime only once no linked
    /// operation source still depends on it.
    /// </summary>
    private readonly CancellationTokenSource _windowLifetimeCts = new();
    /// <summary>
    /// Networks with a connect or restore in flight; each network can hold at most one action at a
    /// time.
    /// </summary>
    private readonly HashSet<NetworkViewModel> _networkActions = new();
    /// <summary>
    /// Signature of the last applied refresh; a computed signature always holds at least the group
    /// line, so the first refresh is always applied.
    /// </summary>
    private string _lastRefreshSignature = "";
    private bool _isClosed;
    /// <summary>
    /// Count of outstanding linked sources, changed with Interlocked, so disposal of the lifetime
    /// source waits for zero.
    /// </summary>
    private int _activeLifetimeOperations;
    /// <summary>
    /// True while ConnectOffline_Click runs; it blocks per-network actions and disables the Connect
    /// Offline button in Refresh.
    /// </summary>
    private bool _bulkActionRunning;
    private bool _windowLifetimeDisposed;

    public NetworkOverviewWindow(MainViewModel mainViewModel, NetworkGroupViewModel group)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "NetworkOverview");
        _mainViewModel = mainViewModel;
        _group = group;

        // Starts at one second; the timer is first started in the Loaded handler, not here.
        _refreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        Activated += (_, _) =>
        {
            if (_isClosed)
                return;

            // Returning to the window restores the fast one-second polling.
            _refreshTimer.Interval = TimeSpan.FromSeconds(1);

            // Starting is skipped before Loaded and while minimized, so activation cannot start
            // polling for a window that is not shown.
            if (IsLoaded && WindowState != WindowState.Minimized)
            {
                _refreshTimer.Start();
            }
        };

        Deactivated += (_, _) =>
        {
            if (_isClosed)
                return;

            // The timer keeps running in the background, only at a slower five-second rate.
            _refreshTimer.Interval = TimeSpan.FromSeconds(5);
        };

        StateChanged += (_, _) =>
        {
            if (_isClosed)
                return;

            if (WindowState == WindowState.Minimized)
            {
                _refreshTimer.Stop();
            }
            else
            {
                // A forced refresh on restore rebinds the list even when the signature matches the
                // last one applied.
                _refreshTimer.Start();
                Refresh(force: true);
            }
        };

        _refreshTimer.Tick += (_, _) =>
        {
            // Checked again here in case a tick arrives while the window is minimized.
            if (WindowState != WindowState.Minimized)
                Refresh();
        };

        Loaded += (_, _) =>
        {
            Refresh();
            _refreshTimer.Start();
        };

        Closed += (_, _) =>
        {
            // Set first so async handlers resuming after an await see the window as closed and
            // leave the UI alone.
            _isClosed = true;
            _refreshTimer.Stop();
            // Cancelling stops the restore and bulk connect loops at their next token check or
            // delay; disposal then happens here only if no operation still holds a linked source.
            try { _windowLifetimeCts.Cancel(); } catch (ObjectDisposedException) { }
            TryDisposeWindowLifetime();
        };
    }

    /// <summary>
    /// Callers must pair this with EndLifetimeOperation in a finally block. The count is raised
    /// before the linked source is created, so the lifetime source cannot be disposed in between;
    /// if creation throws, the count is lowered and the exception rethrown.
    /// </summary>
    private CancellationTokenSource BeginLifetimeOperation()
    {
        Interlocked.Increment(ref _activeLifetimeOperations);
        try { return CancellationTokenSource.CreateLinkedTokenSource(_windowLifetimeCts.Token); }
        catch { if (Interlocked.Decrement(ref _activeLifetimeOperations) == 0) TryDisposeWindowLifetime(); throw; }
    }

    private void EndLifetimeOperation(CancellationTokenSource operationCts)
    {
        // The linked source is disposed before the count drops, so the parent is disposed only
        // after its child.
        operationCts.Dispose();
        if (Interlocked.Decrement(ref _activeLifetimeOperations) == 0)
            TryDisposeWindowLifetime();
    }

    private void TryDisposeWindowLifetime()
    {
        // Disposal needs three things: the window is closed, no operation is active, and disposal
        // has not already happened; the flag stops a second Dispose.
        if (!_isClosed || Volatile.Read(ref _activeLifetimeOperations) != 0 || _windowLifetimeDisposed)
            return;
        _windowLifetimeDisposed = true;
        _windowLifetimeCts.Dispose();
    }

    private bool TryBeginNetworkAction(NetworkViewModel network)
    {
        // HashSet.Add returns false for a network already in the set, which rejects a second
        // action on it. On success the network stays locked until EndNetworkAction.
        if (_isClosed || network.IsRetired || _bulkActionRunning || !_networkActions.Add(network))
            return false;
        return true;
    }

    private void EndNetworkAction(NetworkViewModel network) => _networkActions.Remove(network);

    private void Refresh(bool force = false)
    {
        if (_isClosed)
            return;

        // Retired networks are left out of the rows, the summary and both button states.
        var networks = _group.Networks.Where(n => !n.IsRetired).ToList();
        var rows = networks.Select(n =>
        {
            // Only Connected, Connecting and Registering get their own label; every other state is
            // shown as "Disconnected".
            var state = n.State switch
            {
                ConnectionState.Connected => "Connected",
                ConnectionState.Connecting => "Connecting",
                ConnectionState.Registering => "Registering",
                _ => "Disconnected"
            };

            return new NetworkOverviewRow
            {
                Network = n,
                Name = n.DisplayLabel,
                Endpoint = string.IsNullOrWhiteSpace(n.Profile.Host) ? "No server configured" : n.Profile.Host,
                State = state,
                Quality = n.ConnectionQualityLabel,
                QualityDetail = n.ConnectionQualitySummary,
                Ping = n.LastLag is { } lag ? $"{Math.Max(0, (int)Math.Round(lag.TotalMilliseconds))} ms" : "—",
                Unread = n.UnreadCount.ToString(),
                Mentions = n.MentionCount.ToString(),
                ConnectActionText = n.LastSuccessfulConnectAt.HasValue ? "Reconnect" : "Connect",
                CanConnect = n.State == ConnectionState.Disconnected && !string.IsNullOrWhiteSpace(n.Profile.Host),
                CanRestoreChannels = n.State == ConnectionState.Connected && MissingAutoJoinChannels(n).Count > 0
            };
        }).ToList();

        var summary = networks.Count == 0
            ? "No networks are configured in this group."
            : $"{_group.ConnectionHealthSummaryText} · {networks.Sum(n => n.UnreadCount)} unread · {networks.Sum(n => n.MentionCount)} mentions";

        var canConnectOffline = !_bulkActionRunning && networks.Any(n =>
            n.State == ConnectionState.Disconnected && !string.IsNullOrWhiteSpace(n.Profile.Host));
        var canMarkGroupRead = networks.Any(n => n.UnreadCount > 0 || n.MentionCount > 0);
        // Fields are joined with the U+001F unit separator and rows with newlines, and a final
        // group line is added. The string covers every visible text and both button flags, so any
        // visible change produces a different signature.
        var signature = string.Join("\n", rows.Select(r =>
            string.Join("\u001f", r.Name, r.Endpoint, r.State, r.Quality, r.QualityDetail, r.Ping, r.Unread,
                r.Mentions, r.ConnectActionText, r.CanConnect, r.CanRestoreChannels)))
            + $"\n{_group.Name}\u001f{summary}\u001f{canConnectOffline}\u001f{canMarkGroupRead}";

        // An unchanged signature skips the whole UI update, so the once-a-second ticks do not
        // rebind ItemsSource needlessly.
        if (!force && string.Equals(signature, _lastRefreshSignature, StringComparison.Ordinal))
            return;
        _lastRefreshSignature = signature;

        Title = $"{_group.Name} — Network Overview";
        HeadingText.Text = _group.Name;
        SummaryText.Text = summary;
        NetworkList.ItemsSource = rows;
        ConnectOfflineButton.IsEnabled = canConnectOffline;
        MarkGroupReadButton.IsEnabled = canMarkGroupRead;
    }

    private static List<string> MissingAutoJoinChannels(NetworkViewModel network)
    {
        // Blank entries and channels where the current nick is already a user are dropped, and
        // duplicates are removed case-insensitively; for example "#a", "#A" and " " with none
        // joined give just "#a".
        return network.Profile.AutoJoinChannels
            .Where(channel => !string.IsNullOrWhiteSpace(channel)
                && !network.Client.IsChannelUser(channel, network.Client.CurrentNick))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns null when the sender is not a FrameworkElement or its DataContext is not a row.
    /// </summary>
    private NetworkOverviewRow? RowFromSender(object? sender)
        => (sender as FrameworkElement)?.DataContext as NetworkOverviewRow;

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (RowFromSender(sender) is not { } row)
            return;

        // Info selections are cleared before the server buffer becomes active, and then the window
        // closes.
        _mainViewModel.InfoNetwork = null;
        _mainViewModel.InfoGroup = null;
        _mainViewModel.ActiveBuffer = row.Network.ServerBuffer;
        Close();
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (RowFromSender(sender) is not { } row)
        {
            ActionStatusText.Text = "Select a network first.";
            return;
        }

        // The row may be stale, so the network is checked for retirement again. A network that is
        // not disconnected reports its state; otherwise the missing host is the reason CanConnect
        // was false.
        if (!row.CanConnect || row.Network.IsRetired)
        {
            ActionStatusText.Text = row.Network.State != ConnectionState.Disconnected
                ? $"{row.Name} is already {row.State.ToLowerInvariant()}."
                : "This network does not have a server address configured.";
            return;
        }

        if (!TryBeginNetworkAction(row.Network))
        {
            ActionStatusText.Text = $"{row.Name}: another network action is already in progress.";
            return;
        }

        ActionStatusText.Text = $"Connecting {row.Name}...";

        try
        {
            // While this await runs, the window may close or the network may be retired; the
            // finally block still releases the network lock on either return.
            var started = await _mainViewModel.ConnectAsync(row.Network);
            if (_isClosed || row.Network.IsRetired)
                return;

            if (!started)
            {
                // Causes are checked in order: a disconnect still running, a connect started
                // elsewhere, a plain failure with the network still disconnected, and otherwise a
                // state change.
                ActionStatusText.Text = row.Network.IsDisconnectOperationInProgress
                    ? $"{row.Name}: another TorreTia window is still disconnecting this network. Wait for teardown to finish before reconnecting."
                    : _mainViewModel.IsConnectOperationInProgress(row.Network)
                    ? $"{row.Name}: another TorreTia window is already starting this connection."
                    : row.Network.State == ConnectionState.Disconnected
                    ? $"{row.Name}: the connection could not be started. Check Status for details."
                    : $"{row.Name}: connection state changed to {row.Network.State}.";
                // This return skips the forced refresh at the end of the method.
                return;
            }
            else
            {
                ActionStatusText.Text = row.Network.State == ConnectionState.Connected
                    ? $"{row.Name} connected."
                    : $"Connection request started for {row.Name}. Current state: {row.Network.State}.";
            }
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Network Overview connect", ex);
            if (!_isClosed && !row.Network.IsRetired)
                ActionStatusText.Text = $"Could not connect {row.Name}: {ex.Message}";
        }
        finally
        {
            EndNetworkAction(row.Network);
        }

        // Runs after success or after a logged exception, so the row shows the new state right
        // away.
        Refresh(force: true);
    }

    private async void RestoreChannels_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens unless the clicked row's network is still connected and not retired.
        if (RowFromSender(sender) is not { Network.State: ConnectionState.Connected, Network.IsRetired: false } row)
            return;

        if (!TryBeginNetworkAction(row.Network))
        {
            ActionStatusText.Text = $"{row.Name}: another network action is already in progress.";
            return;
        }

        // Missing channels are computed again here instead of trusting the row, which may be up to
        // a timer interval old.
        var missing = MissingAutoJoinChannels(row.Network);
        if (missing.Count == 0)
        {
            row.Network.ServerBuffer.AddLine(
                MessageKind.System,
                "",
                "*** All configured auto-join channels are already joined.");
            ActionStatusText.Text = $"{row.Name}: no missing auto-join channels to restore.";
            // This early path sits outside the try/finally, so it must release the network lock
            // itself.
            EndNetworkAction(row.Network);
            Refresh();
            return;
        }

        row.Network.ServerBuffer.AddLine(
            MessageKind.System,
            "",
            $"*** Restoring {missing.Count} missing auto-join channel{(missing.Count == 1 ? "" : "s")}...");
        ActionStatusText.Text = $"{row.Name}: restoring {missing.Count} channel{(missing.Count == 1 ? "" : "s")}...";

        var sent = 0;
        // The session generation is checked before and after each join; a change ends the loop
        // through OperationCanceledException, the same path as a closed window.
        var generation = row.Network.CaptureLiveSessionGeneration();
        var operationCts = BeginLifetimeOperation();
        try
        {
            foreach (var channel in missing)
            {
                operationCts.Token.ThrowIfCancellationRequested();
                if (!row.Network.IsLiveSessionCurrent(generation))
                    throw new OperationCanceledException("IRC session changed while restoring channels.", operationCts.Token);
                if (!await row.Network.JoinKnownChannelAsync(channel, generation))
                    throw new OperationCanceledException("IRC session changed before the rejoin request completed.", operationCts.Token);
                if (!row.Network.IsLiveSessionCurrent(generation))
                    throw new OperationCanceledException("IRC session changed while restoring channels.", operationCts.Token);
                sent++;
                // A 150 ms gap separates the join requests; closing the window cancels the delay.
                await Task.Delay(150, operationCts.Token);
            }
            // Returning here still runs the finally block but skips the final refresh.
            if (_isClosed)
                return;
            ActionStatusText.Text = $"{row.Name}: sent {sent} rejoin request{(sent == 1 ? "" : "s")}.";
        }
        catch (OperationCanceledException)
        {
            // Both session changes and window closing arrive here; only the removal of the network
            // gets its own message.
            if (!_isClosed)
                ActionStatusText.Text = row.Network.IsRetired
                    ? $"{row.Name}: restore cancelled because the network was removed."
                    : $"{row.Name}: restore stopped because the IRC session changed or the window was closed.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Network Overview restore channels", ex);
            if (!_isClosed && !row.Network.IsRetired)
                ActionStatusText.Text = $"{row.Name}: restore stopped after {sent} of {missing.Count}: {ex.Message}";
        }
        finally
        {
            // The lifetime operation ends first, so a window already closed can dispose its
            // lifetime source before the network lock is released.
            EndLifetimeOperation(operationCts);
            EndNetworkAction(row.Network);
        }
        Refresh(force: true);
    }

    private async void ConnectOffline_Click(object sender, RoutedEventArgs e)
    {
        // Together with the bulk flag check in TryBeginNetworkAction, this keeps the bulk connect
        // and per-network actions from running at the same time.
        if (_bulkActionRunning || _networkActions.Count > 0)
        {
            ActionStatusText.Text = "Wait for the current network action to finish first.";
            return;
        }

        // A snapshot taken now; each entry is checked again inside the loop because states change
        // during earlier awaits.
        var offline = _group.Networks
            .Where(n => !n.IsRetired && n.State == ConnectionState.Disconnected && !string.IsNullOrWhiteSpace(n.Profile.Host))
            .ToList();

        if (offline.Count == 0)
        {
            ActionStatusText.Text = "There are no configured offline networks to connect.";
            Refresh();
            return;
        }

        _bulkActionRunning = true;
        ConnectOfflineButton.IsEnabled = false;
        ActionStatusText.Text = $"Connecting {offline.Count} offline network{(offline.Count == 1 ? "" : "s")}...";

        var attempted = 0;
        var failed = 0;
        var operationCts = BeginLifetimeOperation();

        try
        {
            foreach (var network in offline)
            {
                operationCts.Token.ThrowIfCancellationRequested();
                // Networks skipped here are not counted as attempted.
                if (network.IsRetired || network.State != ConnectionState.Disconnected)
                    continue;

                attempted++;
                try
                {
                    var started = await _mainViewModel.ConnectAsync(network);
                    // Returning leaves the loop; the finally block still clears the bulk flag and
                    // ends the lifetime operation.
                    if (_isClosed || network.IsRetired)
                        return;
                    if (!started)
                    {
                        failed++;
                        // A failed start skips the 100 ms delay, while a thrown exception is
                        // logged, counted and still followed by the delay.
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    ErrorLogService.Write("Network Overview connect offline", ex);
                }

                await Task.Delay(100, operationCts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled bulk connect ends silently, with no status message or refresh.
            return;
        }
        finally
        {
            _bulkActionRunning = false;
            EndLifetimeOperation(operationCts);
        }

        if (_isClosed)
            return;
        // For example, three attempts with one failed start give "Tried 3 networks; 1 connection
        // request failed to start."
        ActionStatusText.Text = failed == 0
            ? $"Started connection for {attempted} network{(attempted == 1 ? "" : "s")}."
            : $"Tried {attempted} networks; {failed} connection request{(failed == 1 ? "" : "s")} failed to start.";
        Refresh(force: true);
    }

    private void MarkGroupRead_Click(object sender, RoutedEventArgs e)
    {
        // The count covers every network in the group, retired ones included, and every buffer
        // with unread messages or mentions.
        var changed = _group.Networks.Sum(n => n.Buffers.Count(b => b.UnreadCount > 0 || b.MentionCount > 0));
        if (changed == 0)
        {
            ActionStatusText.Text = "This group has no unread conversations or mentions to clear.";
            Refresh();
            return;
        }

        // MarkRead is called on every buffer, not only the counted ones.
        foreach (var network in _group.Networks)
            foreach (var buffer in network.Buffers)
                buffer.MarkRead();

        ActionStatusText.Text = $"Marked {changed} conversation{(changed == 1 ? "" : "s")} as read.";
        Refresh();
    }

    private void CopyOverview_Click(object sender, RoutedEventArgs e)
    {
        var lines = new List<string> { "TorreTia Network Overview - " + _group.Name, _group.ConnectionHealthSummaryText };
        // Unlike Refresh, this text includes retired networks. The server is the current server
        // name, or the endpoint host when that name is blank, or "unknown" when both are blank.
        foreach (var network in _group.Networks)
        {
            var server = string.IsNullOrWhiteSpace(network.Client.CurrentServerName)
                ? network.Client.CurrentEndpointHost
                : network.Client.CurrentServerName;
            var ping = network.LastLag is { } lag ? $"{Math.Max(0, (int)Math.Round(lag.TotalMilliseconds))} ms" : "not measured";
            var missing = MissingAutoJoinChannels(network).Count;
            lines.Add($"{network.DisplayLabel}: {network.State} | server {(string.IsNullOrWhiteSpace(server) ? "unknown" : server)} | quality {network.ConnectionQualityLabel} | ping {ping} | reconnects {network.ReconnectCount} | unread {network.UnreadCount} | mentions {network.MentionCount} | missing auto-join {missing}");
        }

        try
        {
            // Clipboard failures are logged and reported in the status line instead of being
            // thrown.
            ClipboardReliability.SetText(string.Join(Environment.NewLine, lines));
            ActionStatusText.Text = "Network overview copied to clipboard.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Network Overview copy", ex);
            ActionStatusText.Text = $"Could not copy the network overview: {ex.Message}";
        }
    }

    private void Health_Click(object sender, RoutedEventArgs e)
    {
        if (RowFromSender(sender) is not { } row)
            return;

        var window = new ConnectionHealthWindow(_mainViewModel, row.Network)
        {
            Owner = this
        };
        // The health dialog is modal and owned by this window; the refresh runs after it closes.
        window.ShowDialog();
        Refresh();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Not forced, so the list is rebound only if the signature changed, but the status message
        // is always shown.
        Refresh();
        ActionStatusText.Text = "Network status refreshed.";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
