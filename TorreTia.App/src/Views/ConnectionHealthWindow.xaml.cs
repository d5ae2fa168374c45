/*
 * Shows a live health summary of one IRC network connection: connection state, server, TLS, ping,
 * quality, services detection and login, reconnect counts and recent latency history. A
 * DispatcherTimer polls the view model every second while the window is focused and every five
 * seconds otherwise, and it stops while the window is minimized. Refresh hashes most of the
 * displayed values into a signature and skips redrawing when nothing has changed, unless the call
 * is forced. A change to the network State queues a forced refresh, and the network's Retired
 * event closes the window. The services-check and reconnect buttons guard against running twice
 * and use a generation counter to notice state changes during their awaits; Closed unsubscribes
 * everything, and _isClosed stops any callback that arrives later.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Views;

public partial class ConnectionHealthWindow : Window
{
    private readonly NetworkViewModel _network;
    private readonly MainViewModel _mainViewModel;
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Signature of the values last rendered. It starts as null, which no computed int equals, so
    /// the first unforced Refresh always draws.
    /// </summary>
    private int? _lastRefreshSignature;
    /// <summary>
    /// Set in the Closed handler and checked by timer, event and post-await paths, so no work
    /// touches the window after it has closed.
    /// </summary>
    private bool _isClosed;
    /// <summary>
    /// Bumped on every State change and on close. An async handler captures it before awaiting and
    /// compares it afterwards to learn whether the connection changed meanwhile.
    /// </summary>
    private int _networkStateGeneration;
    /// <summary>
    /// Refresh recomputes the buttons' IsEnabled on every render, so a timer tick during an await
    /// can re-enable a button; these flags stop a second concurrent run regardless.
    /// </summary>
    private bool _servicesCheckRunning;
    private bool _reconnectRunning;

    public ConnectionHealthWindow(MainViewModel mainViewModel, NetworkViewModel network)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "ConnectionHealth");
        _mainViewModel = mainViewModel;
        _network = network;
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };   // fast while focused
        Activated += (_, _) =>
        {
            if (_isClosed) return;
            _refreshTimer.Interval = TimeSpan.FromSeconds(1);
            // Activated can fire before Loaded; the timer starts only once loaded and not
            // minimized, so polling never precedes the first render or runs while minimized.
            if (IsLoaded && WindowState != WindowState.Minimized) _refreshTimer.Start();
        };
        Deactivated += (_, _) =>
        {
            if (_isClosed) return;
            // Only the interval changes here; the timer keeps running while the window is
            // unfocused.
            _refreshTimer.Interval = TimeSpan.FromSeconds(5);   // relaxed when unfocused
        };
        _refreshTimer.Tick += RefreshTimer_Tick;
        _network.Retired += Network_Retired;
        _network.PropertyChanged += Network_PropertyChanged;
        // Renders once immediately on load, so the window is filled before the first tick one
        // second later.
        Loaded += (_, _) => { Refresh(); _refreshTimer.Start(); };
        StateChanged += (_, _) =>
        {
            if (_isClosed) return;
            // Ticks are stopped while minimized, so restoring forces a redraw to catch up on
            // anything missed.
            if (WindowState == WindowState.Minimized) _refreshTimer.Stop();
            else { _refreshTimer.Start(); Refresh(force: true); }
        };
        Closed += (_, _) =>
        {
            // The flag is set first so that callbacks already queued through BeginInvoke see it
            // and bail out. The generation bump also invalidates any value captured by a running
            // handler.
            _isClosed = true;
            _network.Retired -= Network_Retired;
            _network.PropertyChanged -= Network_PropertyChanged;
            _networkStateGeneration++;
            _refreshTimer.Stop();
            _refreshTimer.Tick -= RefreshTimer_Tick;
        };
    }

    private void Network_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only State changes trigger an immediate redraw; every other property is picked up by
        // timer polling.
        if (e.PropertyName != nameof(NetworkViewModel.State) || _isClosed) return;
        // Incremented synchronously, before dispatching, so an awaiting handler sees the change
        // even if the queued refresh has not run yet.
        _networkStateGeneration++;
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        // BeginInvoke runs the refresh on the window's dispatcher whichever thread raised the
        // event. _isClosed is checked again because the window may close before the queued call
        // runs.
        Dispatcher.BeginInvoke(new Action(() => { if (!_isClosed) Refresh(force: true); }));
    }

    private void RefreshTimer_Tick(object? sender, EventArgs e)
    {
        // Covers a tick that was already queued when the window was minimized.
        if (WindowState != WindowState.Minimized)
            Refresh();
    }

    private void Network_Retired(object? sender, EventArgs e)
    {
        if (_isClosed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        // Closing is queued rather than done inline, and rechecked, because another path may close
        // the window first.
        Dispatcher.BeginInvoke(new Action(() => { if (!_isClosed) Close(); }));
    }

    private void Refresh(bool force = false)
    {
        if (_isClosed) return;
        var client = _network.Client;
        var history = _network.GetConnectionQualityHistory();
        var latest = history.LastOrDefault();
        // History contributes only its count and newest entry, so the list redraws when entries
        // are added or cleared or the newest one changes. The services convention and Profile.Host
        // are not hashed; changes to them show on the next forced or otherwise-triggered render.
        var hash = new HashCode();
        hash.Add(client.NetworkName, StringComparer.Ordinal);
        hash.Add(_network.Profile.Name, StringComparer.Ordinal);
        hash.Add(_network.State);
        hash.Add(client.CurrentServerName, StringComparer.Ordinal);
        hash.Add(client.CurrentEndpointHost, StringComparer.Ordinal);
        hash.Add(_network.Profile.UseTls);
        hash.Add(_network.LastLag);
        hash.Add(_network.ConnectionQualityLabel, StringComparer.Ordinal);
        hash.Add(_network.ConnectionQualitySummary, StringComparer.Ordinal);
        hash.Add(_network.ServicesSoftwareDisplay, StringComparer.Ordinal);
        hash.Add(_network.DetectedServicesHost, StringComparer.Ordinal);
        hash.Add(_network.LastServicesIdentifyAt);
        hash.Add(_network.LastServicesIdentifySuccess);
        hash.Add(_network.LastServicesIdentifyNick, StringComparer.Ordinal);
        hash.Add(_network.LastServicesIdentifyMessage, StringComparer.Ordinal);
        hash.Add(_network.ReconnectCount);
        hash.Add(_network.CurrentReconnectAttempt);
        hash.Add(_network.AutoReconnectStatusDisplay, StringComparer.Ordinal);
        hash.Add(_network.LastSuccessfulConnectAt);
        hash.Add(_network.LastDisconnectReason, StringComparer.Ordinal);
        hash.Add(history.Count);
        if (latest is not null)
        {
            hash.Add(latest.Timestamp);
            hash.Add(latest.LatencyMs);
            hash.Add(latest.State, StringComparer.Ordinal);
            hash.Add(latest.Detail, StringComparer.Ordinal);
        }
        var refreshSignature = hash.ToHashCode();
        if (!force && refreshSignature == _lastRefreshSignature) return;
        _lastRefreshSignature = refreshSignature;
        HeadingText.Text = client.NetworkName ?? _network.Profile.Name;
        StateText.Text = _network.State switch
        {
            ConnectionState.Connected => "● Connected",
            ConnectionState.Connecting => "● Connecting / recovering",
            _ => "● Disconnected"
        };
        // Prefers the server name the client reports and falls back to the endpoint host; "Not
        // configured" appears only when both are blank.
        var server = string.IsNullOrWhiteSpace(client.CurrentServerName) ? client.CurrentEndpointHost : client.CurrentServerName;
        ServerText.Text = string.IsNullOrWhiteSpace(server) ? "Not configured" : server;
        SecurityText.Text = _network.Profile.UseTls ? "TLS protected" : "Plain connection";
        // Rounded to whole milliseconds and clamped at zero, e.g. 12.6 ms shows "13 ms".
        PingText.Text = _network.LastLag is { } lag ? $"{Math.Max(0, (int)Math.Round(lag.TotalMilliseconds))} ms" : "Not measured yet";
        QualityText.Text = _network.ConnectionQualityLabel;
        QualityReasonText.Text = _network.ConnectionQualitySummary;
        // The three non-disabled branches match the exact display strings "Unknown (no reply)" and
        // "Detecting..."; any other value counts as detected.
        var services = _network.EffectiveServicesConvention();
        if (services is null)
        {
            ServicesHealthText.Text = "Disabled for this network";
            ServicesHealthDetailText.Text = "TorreTia is not using an IRC services convention here.";
        }
        else if (_network.ServicesSoftwareDisplay.Equals("Unknown (no reply)", StringComparison.OrdinalIgnoreCase))
        {
            ServicesHealthText.Text = services.ServicesNick + ": no detection reply";
            ServicesHealthDetailText.Text = "Services may be unavailable, temporarily split, or simply not answering TorreTia's software check. Normal IRC can still work.";
        }
        else if (_network.ServicesSoftwareDisplay.Equals("Detecting...", StringComparison.OrdinalIgnoreCase))
        {
            ServicesHealthText.Text = services.ServicesNick + ": checking";
            ServicesHealthDetailText.Text = "TorreTia is still checking which services software this network uses.";
        }
        else
        {
            ServicesHealthText.Text = services.ServicesNick + ": detected";
            ServicesHealthDetailText.Text = string.IsNullOrWhiteSpace(_network.DetectedServicesHost)
                ? "Software: " + _network.ServicesSoftwareDisplay + ". A services host has not been confirmed yet."
                : "Software: " + _network.ServicesSoftwareDisplay + " · Host: " + _network.DetectedServicesHost;
        }
        if (_network.LastServicesIdentifyAt is not { } servicesIdentifiedAt)
        {
            ServicesLoginText.Text = "No login result this session";
            ServicesLoginDetailText.Text = "TorreTia has not recorded a NickServ/services authentication result since this connection started.";
        }
        else
        {
            // Converted into the user's configured time zone, then formatted with "g" (short date
            // and time).
            var localTime = TimeZoneInfo.ConvertTime(servicesIdentifiedAt, AppSettings.Instance.EffectiveTimeZone);
            var serviceNick = string.IsNullOrWhiteSpace(_network.LastServicesIdentifyNick) ? "Services" : _network.LastServicesIdentifyNick;
            // A null success value is shown as failed, the same as false.
            ServicesLoginText.Text = _network.LastServicesIdentifySuccess == true ? serviceNick + ": authenticated" : serviceNick + ": authentication failed";
            ServicesLoginDetailText.Text = $"{localTime:g} · {_network.LastServicesIdentifyMessage}";
        }
        // E.g. ReconnectCount 2 with attempt 3 in progress shows "2 successful · attempt 3 now";
        // with no attempt running it shows "2 this session".
        ReconnectsText.Text = _network.CurrentReconnectAttempt > 0
            ? $"{_network.ReconnectCount} successful · attempt {_network.CurrentReconnectAttempt} now"
            : $"{_network.ReconnectCount} this session";
        AutoReconnectText.Text = _network.AutoReconnectStatusDisplay;
        LastConnectText.Text = _network.LastSuccessfulConnectAt is { } connectedAt
            ? connectedAt.LocalDateTime.ToString("dddd, d MMMM yyyy h:mm:ss tt")
            : "No successful connection this session";
        // A reason of "-" is treated the same as having no reason.
        LastDisconnectText.Text = string.IsNullOrWhiteSpace(_network.LastDisconnectReason) || _network.LastDisconnectReason == "-"
            ? "No disconnect reason recorded this session"
            : _network.LastDisconnectReason;
        // Samples without latency are ignored. E.g. 40, 55 and 61 ms give avg 52 (156/3), best 40,
        // worst 61.
        var latencies = history.Where(h => h.LatencyMs.HasValue).Select(h => h.LatencyMs!.Value).ToList();
        HistorySummaryText.Text = latencies.Count == 0
            ? "No latency samples yet"
            : $"avg {(int)Math.Round(latencies.Average())} ms · best {latencies.Min()} · worst {latencies.Max()}";
        // The last ten entries are shown newest first, as "HH:mm:ss  State · N ms · Detail",
        // omitting any empty parts.
        HistoryList.ItemsSource = history
            .TakeLast(10).Reverse()
            .Select(h => $"{h.Timestamp.LocalDateTime:HH:mm:ss}  {h.State}{(h.LatencyMs is { } ms ? $" · {ms} ms" : string.Empty)}{(string.IsNullOrWhiteSpace(h.Detail) ? string.Empty : " · " + h.Detail)}")
            .ToList();
        // These conditions mirror the guards at the top of Reconnect_Click and
        // CheckServices_Click.
        ReconnectButton.IsEnabled = _network.State == ConnectionState.Disconnected
            && !string.IsNullOrWhiteSpace(_network.Profile.Host);
        CheckServicesButton.IsEnabled = _network.State == ConnectionState.Connected
            && _network.EffectiveServicesConvention() is not null;
    }

    private async void CheckServices_Click(object sender, RoutedEventArgs e)
    {
        if (_network.State != ConnectionState.Connected)
        {
            ActionStatusText.Text = "Connect this network before checking IRC Services.";
            return;
        }
        if (_network.EffectiveServicesConvention() is null)
        {
            ActionStatusText.Text = "IRC Services detection is disabled for this network.";
            return;
        }
        // A second click while a check is running is ignored without a message.
        if (_servicesCheckRunning) return;

        _servicesCheckRunning = true;
        // Captured before the await, so a state change or close during the check can be detected
        // afterwards.
        var stateGeneration = _networkStateGeneration;
        CheckServicesButton.IsEnabled = false;
        ActionStatusText.Text = "Checking IRC Services...";
        // These placeholder texts stay until the forced Refresh in finally redraws the real
        // services status.
        ServicesHealthText.Text = "Checking Services...";
        ServicesHealthDetailText.Text = "Sending one lightweight detection request. This normally completes within a few seconds.";
        try
        {
            await _network.RefreshServicesHealthAsync();
            if (_isClosed) return;
            // A changed generation means State changed at least once, even if the network has
            // since returned to Connected, so the result may belong to an earlier connection.
            if (stateGeneration != _networkStateGeneration || _network.State != ConnectionState.Connected)
            {
                ActionStatusText.Text = "The IRC connection changed while Services was being checked. Run the check again on the current connection.";
                return;
            }
            ActionStatusText.Text = _network.ServicesSoftwareDisplay.Equals("Unknown (no reply)", StringComparison.OrdinalIgnoreCase)
                ? "Services check completed, but no detection reply was received."
                : "Services check completed: " + _network.ServicesSoftwareDisplay + ".";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Connection Health Services check", ex);
            if (!_isClosed) ActionStatusText.Text = "Services check failed: " + ex.Message;
        }
        finally
        {
            _servicesCheckRunning = false;
            // Always forces a redraw so the button state and services texts are correct again
            // after success, failure or an early return.
            if (!_isClosed) Refresh(force: true);
        }
    }

    /// <summary>
    /// Built from live view-model values rather than from the window's text. Unlike the window, it
    /// also includes the configured host:port and uses plain wording for each line.
    /// </summary>
    private void CopyHealthReport_Click(object sender, RoutedEventArgs e)
    {
        var client = _network.Client;
        var server = string.IsNullOrWhiteSpace(client.CurrentServerName) ? client.CurrentEndpointHost : client.CurrentServerName;
        var latencies = _network.GetConnectionQualityHistory().Where(h => h.LatencyMs.HasValue).Select(h => h.LatencyMs!.Value).ToList();
        var services = _network.EffectiveServicesConvention();
        var lines = new List<string>
        {
            "TorreTia Connection Health",
            "Network: " + (client.NetworkName ?? _network.Profile.Name),
            $"State: {_network.State}",
            "Connected server: " + (string.IsNullOrWhiteSpace(server) ? "unknown" : server),
            $"Connection address: {_network.Profile.Host}:{_network.Profile.Port}",
            "TLS: " + (_network.Profile.UseTls ? "yes" : "no"),
            "Ping: " + (_network.LastLag is { } lag ? $"{Math.Max(0, (int)Math.Round(lag.TotalMilliseconds))} ms" : "not measured"),
            "Quality: " + _network.ConnectionQualityLabel + " - " + _network.ConnectionQualitySummary,
            $"Reconnects: {_network.ReconnectCount}",
            "Services: " + (services is null ? "disabled" : services.ServicesNick + " / " + _network.ServicesSoftwareDisplay),
            "Services host: " + (_network.DetectedServicesHost ?? "not confirmed"),
            "Last Services login: " + (_network.LastServicesIdentifyAt is null
                ? "none this session"
                : ((_network.LastServicesIdentifySuccess == true ? "success" : "failed") + " - " + _network.LastServicesIdentifyMessage)),
            "Latency history: " + (latencies.Count == 0
                ? "no samples"
                : $"avg {(int)Math.Round(latencies.Average())} ms, best {latencies.Min()} ms, worst {latencies.Max()} ms"),
            "Last disconnect: " + (string.IsNullOrWhiteSpace(_network.LastDisconnectReason) ? "none recorded" : _network.LastDisconnectReason)
        };
        try
        {
            // Clipboard failures are logged and reported in the status line instead of
            // propagating.
            ClipboardReliability.SetText(string.Join(Environment.NewLine, lines));
            ActionStatusText.Text = "Health report copied to clipboard.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Connection Health copy report", ex);
            ActionStatusText.Text = "Could not copy the health report: " + ex.Message;
        }
    }

    private void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        // An empty history leaves everything untouched and only reports that it is already empty.
        if (_network.GetConnectionQualityHistory().Count == 0)
        {
            ActionStatusText.Text = "Connection-quality history is already empty.";
            return;
        }
        _network.ClearConnectionQualityHistory();
        // Forced because the history count changes to zero, and this makes the redraw happen right
        // away rather than on the next tick.
        Refresh(force: true);
        ActionStatusText.Text = "Recent connection-quality history cleared for this session.";
    }

    private async void Reconnect_Click(object sender, RoutedEventArgs e)
    {
        if (_network.State != ConnectionState.Disconnected)
        {
            ActionStatusText.Text = "Reconnect now is available when this network is disconnected.";
            return;
        }
        if (string.IsNullOrWhiteSpace(_network.Profile.Host))
        {
            ActionStatusText.Text = "This network does not have a server address configured.";
            return;
        }
        if (_reconnectRunning) return;

        _reconnectRunning = true;
        ReconnectButton.IsEnabled = false;
        ActionStatusText.Text = "Starting reconnect...";
        try
        {
            // A false result means no attempt was started; the message below checks possible
            // causes in order: a disconnect still running, another connect already starting, the
            // network still disconnected, or otherwise a state change.
            var started = await _mainViewModel.ConnectAsync(_network);
            if (_isClosed) return;
            if (!started)
            {
                ActionStatusText.Text = _network.IsDisconnectOperationInProgress
                    ? "Another TorreTia window is still disconnecting this network. Wait for teardown to finish before reconnecting."
                    : _mainViewModel.IsConnectOperationInProgress(_network)
                        ? "Another TorreTia window is already starting this connection."
                        : _network.State == ConnectionState.Disconnected
                            ? "The reconnect request could not be started. Check Status for the connection error."
                            : $"The network state changed while reconnect was starting. Current state: {_network.State}.";
                return;
            }
            // Started does not imply connected; the status shows whatever State has been reached
            // so far.
            ActionStatusText.Text = _network.State == ConnectionState.Connected
                ? "Network reconnected."
                : $"Reconnect request started. Current state: {_network.State}.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Connection Health reconnect", ex);
            if (!_isClosed) ActionStatusText.Text = "Reconnect could not be started: " + ex.Message;
        }
        finally
        {
            _reconnectRunning = false;
            if (!_isClosed) Refresh(force: true);
        }
    }

    private void Diagnostics_Click(object sender, RoutedEventArgs e)
    {
        // Modal, so control returns here only after the diagnostics window closes; the unforced
        // Refresh then redraws only if the signature changed.
        new ConnectionDiagnosticsWindow(_mainViewModel) { Owner = this }.ShowDialog();
        Refresh();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
