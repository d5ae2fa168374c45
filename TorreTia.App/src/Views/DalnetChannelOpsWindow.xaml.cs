/*
 * Fetches the DALnet channels a services account has access to, shows them in a list sortable by
 * channel or access, and joins one on double-click. Each refresh gets its own token source linked
 * to a window-lifetime source, and a version counter makes results from superseded refreshes be
 * ignored. Closing the window, a client disconnect or the network being retired all end in Close,
 * which unhooks events and cancels pending work. The lifetime source is disposed only once no
 * refresh still holds a source linked to it. A join is tied to the session generation captured at
 * click time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Views;

public partial class DalnetChannelOpsWindow : Window
{
    private readonly NetworkViewModel _network;
    /// <summary>
    /// Parent of every refresh's linked source; cancelled on close and disposed only through
    /// DisposeLifetimeWhenSafe.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    private CancellationTokenSource? _refreshCts;
    private List<DalnetChannelOpsService.ChannelAccess> _channels = [];
    private bool _isClosed;
    private bool _lifetimeCtsDisposed;
    /// <summary>
    /// Bumped on each refresh; a completion whose captured version no longer matches is dropped, so
    /// a slow older fetch cannot overwrite newer results.
    /// </summary>
    private int _refreshVersion;
    private bool _joinInProgress;
    private string _sortColumn = "Channel";
    private bool _sortAscending = true;

    public DalnetChannelOpsWindow(NetworkViewModel network)
    {
        InitializeComponent();
        _network = network;
        _network.Retired += Network_Retired;
        _network.Client.StateChanged += Client_StateChanged;
        WindowPlacementService.Attach(this, "DalnetChannelOps");
        // The refresh task is handed to TaskReliability.Observe because the event handler does not
        // await it.
        Loaded += (_, _) => TaskReliability.Observe(RefreshAsync(), "DALnet channel access initial refresh");
        Closed += (_, _) =>
        {
            _isClosed = true;
            _network.Retired -= Network_Retired;
            _network.Client.StateChanged -= Client_StateChanged;
            _refreshCts?.Cancel();
            // Cancel throws ObjectDisposedException on an already disposed source, so that case is
            // ignored here.
            try { _lifetimeCts.Cancel(); } catch (ObjectDisposedException) { }
            // If a refresh is still running, this returns early and that refresh's finally block
            // does the disposal instead.
            DisposeLifetimeWhenSafe();
        };
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
        => TaskReliability.Observe(RefreshAsync(), "DALnet channel access manual refresh");

    private async Task RefreshAsync()
    {
        if (_isClosed) return;
        // Cancels the previous fetch; linking to the lifetime token also lets closing the window
        // cancel this one.
        _refreshCts?.Cancel();
        var refreshCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        _refreshCts = refreshCts;
        var version = ++_refreshVersion;
        StatusText.Text = "Logging in and fetching your channel list...";
        ChannelListView.ItemsSource = null;
        // A blank ServicesAccount falls back to the client's current nick.
        var account = string.IsNullOrWhiteSpace(_network.Profile.ServicesAccount) ? _network.Client.CurrentNick : _network.Profile.ServicesAccount;
        try
        {
            var (channels, error) = await DalnetChannelOpsService.FetchAsync(
                account, _network.Profile.ServicesPassword, refreshCts.Token);
            // Stale check: a newer refresh or a closed window discards this result.
            if (_isClosed || version != _refreshVersion) return;
            if (error != null) { StatusText.Text = error; return; }
            _channels = channels;
            ApplySort();
            StatusText.Text = _channels.Count == 0
                ? "No channel access found for this account."
                : $"{_channels.Count} channel(s). Double-click one to join it.";
        }
        catch (OperationCanceledException) when (refreshCts.IsCancellationRequested) { }
        catch (Exception ex)
        {
            ErrorLogService.Write("DalnetChannelOpsRefresh", ex);
            if (!_isClosed && version == _refreshVersion)
                StatusText.Text = "Couldn't refresh DALnet channel access: " + ex.Message;
        }
        finally
        {
            // Cleared only if no newer refresh has replaced it, so the newer source can still be
            // cancelled and the lifetime source is not disposed while that refresh is in flight.
            if (ReferenceEquals(_refreshCts, refreshCts))
                _refreshCts = null;
            refreshCts.Dispose();
            DisposeLifetimeWhenSafe();
        }
    }

    private void DisposeLifetimeWhenSafe()
    {
        // Disposes only when the window is closed, no refresh is running and disposal has not
        // already happened.
        if (!_isClosed || _refreshCts != null || _lifetimeCtsDisposed) return;
        _lifetimeCts.Dispose();
        _lifetimeCtsDisposed = true;
    }

    private async void ChannelListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Rapid double-clicks would otherwise queue duplicate joins; the list is also disabled
        // until the join finishes.
        if (_isClosed || _joinInProgress) return;
        if (ChannelListView.SelectedItem is not DalnetChannelOpsService.ChannelAccess selected) return;
        if (_network.State != ConnectionState.Connected)
        {
            StatusText.Text = "Reconnect to DALnet before joining a channel.";
            return;
        }
        var generation = _network.CaptureLiveSessionGeneration();
        if (!_network.IsLiveSessionCurrent(generation))
        {
            StatusText.Text = "The IRC session changed. Refresh the DALnet channel list and try again.";
            return;
        }
        _joinInProgress = true;
        ChannelListView.IsEnabled = false;
        StatusText.Text = "Joining " + selected.Channel + "...";
        try
        {
            // A false result is reported as the session having changed before the join was sent.
            var sent = await _network.TryRunLiveSessionSendAsync(
                generation,
                () => _network.Client.JoinAsync(selected.Channel));
            if (!sent)
            {
                if (!_isClosed) StatusText.Text = "The IRC session changed before the join completed. Refresh the DALnet channel list and try again.";
                return;
            }
            if (!_isClosed) StatusText.Text = "Sent /join " + selected.Channel + ".";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("DALnet channel access join", ex);
            if (!_isClosed)
                StatusText.Text = _network.IsLiveSessionCurrent(generation)
                    ? "Could not join " + selected.Channel + ": " + ex.Message
                    : "The IRC session changed before the join completed.";
        }
        finally
        {
            _joinInProgress = false;
            if (!_isClosed) ChannelListView.IsEnabled = true;
        }
    }

    private void ColumnHeader_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not GridViewColumnHeader header || header.Tag is not string column) return;
        if (string.Equals(_sortColumn, column, StringComparison.OrdinalIgnoreCase))
            _sortAscending = !_sortAscending;
        else
        {
            _sortColumn = column;
            // A newly chosen column starts in its own order: Channel ascending, Access descending.
            _sortAscending = string.Equals(column, "Channel", StringComparison.OrdinalIgnoreCase);
        }
        ApplySort();
    }

    private void ApplySort()
    {
        ChannelListView.ItemsSource = DalnetChannelOpsService.SortChannels(_channels, _sortColumn, _sortAscending);
        var arrow = _sortAscending ? "▲" : "▼";
        // Only the active column's header carries the arrow, for example "Access ▼" after Access
        // is first clicked.
        ChannelHeader.Content = string.Equals(_sortColumn, "Channel", StringComparison.OrdinalIgnoreCase) ? "Channel " + arrow : "Channel";
        AccessHeader.Content = string.Equals(_sortColumn, "Access", StringComparison.OrdinalIgnoreCase) ? "Access " + arrow : "Access";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Client_StateChanged(ConnectionState state)
    {
        // Only a disconnect closes the window; other state changes leave it open.
        if (state != ConnectionState.Disconnected || _isClosed) return;
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        // Queues Close on the window's dispatcher instead of closing inside the event callback.
        Dispatcher.BeginInvoke(new Action(Close));
    }

    private void Network_Retired(object? sender, EventArgs e)
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        Dispatcher.BeginInvoke(new Action(Close));
    }
}
