/*
 * A WPF dialog that offers one local file to one IRC nick over DCC SEND. Send_Click validates the
 * port settings, saves them, creates a passive, port-range or fixed-port session, subscribes to
 * the IRC client's resume and passive-reply events, registers the transfer, sends the CTCP offer
 * and then awaits the session with a two-minute timeout. Session progress, completion and failure
 * are posted to the dispatcher through QueueUi. Finish and Window_Closing both detach the client
 * handlers, and the _closing flag stops UI updates once the window starts closing, at which point
 * the session is cancelled and disposed.
 */
using Microsoft.Win32;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace TorreTia.App.Views;

public partial class DccSendWindow : Window
{
    private readonly NetworkViewModel _network;
    private readonly string _nick;
    private readonly string _path;
    /// <summary>
    /// Restarted when the offer begins; its elapsed time drives the speed and ETA shown on
    /// progress.
    /// </summary>
    private readonly Stopwatch _stopwatch = new();
    private DccSendSession? _session;
    /// <summary>
    /// Set once by Window_Closing; afterwards QueueUi drops queued work and Finish skips UI
    /// changes.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Key returned by DccActiveTransfers.Register; it stays the default Guid until a send starts.
    /// </summary>
    private Guid _activeId;
    /// <summary>
    /// Handlers are kept in fields so Finish and Window_Closing can unsubscribe the exact
    /// delegates.
    /// </summary>
    private Action<DccResumeMessage>? _resumeHandler;
    private Action<DccOffer>? _passiveHandler;
    public DccSendWindow(NetworkViewModel network, string nick, string path)
    {
        InitializeComponent();
        _network = network;
        _nick = nick;
        _path = path;
        // FileInfo.Length throws when the file does not exist, so constructing the window fails
        // for a missing path.
        SummaryText.Text = $"Send {Path.GetFileName(path)} to {nick} ({NetworkViewModel.FormatFileSize(new FileInfo(path).Length)})";
        IpBox.Text = DccSendSession.GetSuggestedLocalIPv4();
        RangeStartBox.Text = AppSettings.Instance.DccSendPortRangeStart.ToString();
        RangeEndBox.Text = AppSettings.Instance.DccSendPortRangeEnd.ToString();
        RangeCheck.IsChecked = AppSettings.Instance.DccUseSendPortRange;
        UpdatePortControls();
        Title = "DCC Send to " + nick;
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // One session per window: once a session exists, further clicks do nothing.
        if (_session != null) return;
        // Port stays 0 in passive or range mode; in fixed mode any value from 0 to 65535 is
        // accepted, including 0.
        var port = 0;
        if (PassiveCheck.IsChecked != true && RangeCheck.IsChecked != true &&
            (!int.TryParse(PortBox.Text, out port) || port is < 0 or > 65535))
        { MessageBox.Show(this, "Enter a valid port (0–65535).", "DCC Send", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        var rangeEnabled = PassiveCheck.IsChecked != true && RangeCheck.IsChecked == true;
        var rangeStart = 0;
        var rangeEnd = 0;
        // Example: 5000–6000 passes (1001 ports), 5000–6001 fails on span, and 1000–2000 fails
        // because the start is below 1024.
        if (rangeEnabled &&
            (!int.TryParse(RangeStartBox.Text, out rangeStart) ||
             !int.TryParse(RangeEndBox.Text, out rangeEnd) ||
             rangeStart < 1024 || rangeEnd > 65535 ||
             rangeStart > rangeEnd || rangeEnd - rangeStart > 1000))
        {
            MessageBox.Show(this, "Choose an ascending port range between 1024 and 65535, spanning no more than 1001 ports.", "DCC Send", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The range flag is saved even in passive mode, but the bounds are saved only when range
        // mode is in effect, so passive sends keep the earlier bounds.
        AppSettings.Instance.DccUseSendPortRange = RangeCheck.IsChecked == true;
        if (rangeEnabled)
        {
            AppSettings.Instance.DccSendPortRangeStart = rangeStart;
            AppSettings.Instance.DccSendPortRangeEnd = rangeEnd;
        }
        // A failed save only warns; the send continues.
        if (!AppSettings.Instance.TrySave())
            MessageBox.Show(this, "DCC preferences could not be saved; this send can continue.", "DCC Send", MessageBoxButton.OK, MessageBoxImage.Warning);
        // The generation ties every later send and handler to this IRC connection; each one checks
        // it so a reconnect makes them no-ops.
        var generation = _network.CaptureLiveSessionGeneration();
        if (!_network.IsLiveSessionCurrent(generation))
        {
            StatusText.Text = "The IRC connection is no longer active.";
            return;
        }
        // On a creation error _session stays null, so the user can correct the settings and click
        // Send again.
        try { _session = PassiveCheck.IsChecked == true ? DccSendSession.CreatePassive(_nick, _path) : rangeEnabled ? DccSendSession.CreateInPortRange(_nick, _path, IpBox.Text.Trim(), rangeStart, rangeEnd) : DccSendSession.Create(_nick, _path, IpBox.Text.Trim(), port); }
        catch (Exception ex) { StatusText.Text = ex.Message; return; }
        var sessionForResume = _session;
        _resumeHandler = request =>
        {
            // Only resume requests the session authorizes get a reply; others are ignored.
            if (!sessionForResume.TryAuthorizeResume(request)) return;
            // The ACCEPT echoes the request's file name, port and offset, runs only if the
            // generation is still current, and is observed rather than awaited.
            TaskReliability.Observe(_network.TryRunLiveSessionSendAsync(generation,
                () => _network.Client.PrivmsgAsync(_nick,
                    "\u0001" + new DccResumeMessage(_nick, "ACCEPT", request.FileName,
                        request.Port, request.Offset).ToCtcpPayload() + "\u0001", CancellationToken.None)), "DCC RESUME ACCEPT response");
            QueueUi(() => StatusText.Text = $"Resuming at {NetworkViewModel.FormatFileSize(request.Offset)}...");
        };
        _network.Client.DccResumeMessageReceived += _resumeHandler;
        if (_session.Offer.IsPassiveRequest)
        {
            var session = _session;
            // Incoming offers are handed to the session as possible passive replies; they are
            // ignored after a reconnect or when the session rejects them.
            _passiveHandler = reply =>
            {
                if (!_network.IsLiveSessionCurrent(generation) || !session.TryAcceptPassiveResponse(reply))
                {
                    return;
                }
                QueueUi(() => StatusText.Text = $"Passive DCC reply received; connecting to {reply.Ip}:{reply.Port}...");
            };
            _network.Client.DccOfferReceived += _passiveHandler;
        }
        // Registered before the offer goes out, so the transfer list shows it as "Offering".
        _activeId = DccActiveTransfers.Register(this, "Outgoing", _nick, Path.GetFileName(_path), _session.Offer.FileSize, "Offering");
        DccTransferNotifications.Report(this, "Outgoing", _nick, _path, "Started");
        // Inputs are locked for the rest of the window's life; UpdatePortControls also keeps them
        // disabled once _session is set.
        _stopwatch.Restart(); SendButton.IsEnabled = IpBox.IsEnabled = PortBox.IsEnabled = PassiveCheck.IsEnabled = false; RangeCheck.IsEnabled = RangeStartBox.IsEnabled = RangeEndBox.IsEnabled = false;
        _session.ProgressChanged += bytes => QueueUi(() => { if (_closing) return;
            DccActiveTransfers.Update(_activeId, bytes, "Sending");
            // Example: 250 of 1000 bytes gives 25; a zero-byte file shows 100.
            TransferProgress.Value = _session?.Offer.FileSize > 0 ? Math.Min(100, bytes * 100d / _session.Offer.FileSize) : 100;
            // The 0.1 s floor avoids dividing by zero. Example: 1,000,000 of 3,000,000 bytes after
            // 4 s gives 250,000 B/s and an ETA of 8 s, shown as 00:08; the mm:ss format drops
            // hours.
            var seconds = Math.Max(0.1, _stopwatch.Elapsed.TotalSeconds); var speed = bytes / seconds; var eta = speed > 0 ? TimeSpan.FromSeconds(Math.Max(0, (_session.Offer.FileSize - bytes) / speed)) : TimeSpan.Zero;
            StatusText.Text = $"Sent {NetworkViewModel.FormatFileSize(bytes)} of {NetworkViewModel.FormatFileSize(_session.Offer.FileSize)} · {NetworkViewModel.FormatFileSize((long)speed)}/s · ETA {eta:mm\\:ss}"; });
        _session.Completed += () => QueueUi(() =>
        {
            // A history write failure is logged and does not prevent Finish.
            try { DccSecurityStore.Record("Outgoing", _nick, _path, "Sent"); }
            catch (Exception ex) { ErrorLogService.Write("DCC send history", ex); }
            DccActiveTransfers.Update(_activeId, _session?.Offer.FileSize, "Completed");
            Finish("File sent successfully.");
            DccTransferNotifications.Report(this, "Outgoing", _nick, _path, "Completed");
        });
        _session.Failed += ex => QueueUi(() =>
        {
            Finish("DCC SEND failed: " + ex.Message);
            DccTransferNotifications.Report(this, "Outgoing", _nick, _path, "Failed");
        });
        StatusText.Text = _session.Offer.IsPassiveRequest
            ? "Sending passive DCC offer; recipient must listen on a reachable address..."
            : $"Listening on port {_session.Offer.Port}. Sending DCC offer...";
        try
        {
            // The offer counts as undelivered if the send did not run or the connection changed
            // right after; the throw routes to the catch, which cancels the session.
            if (!await _network.TryRunLiveSessionSendAsync(generation,
                () => _network.Client.PrivmsgAsync(_nick, "\u0001" + _session.Offer.ToCtcpPayload() + "\u0001",
                    CancellationToken.None)) || !_network.IsLiveSessionCurrent(generation))
            {
                throw new InvalidOperationException("The IRC connection changed before the offer was delivered.");
            }
            DccActiveTransfers.Update(_activeId, null, "Waiting for recipient");
            StatusText.Text = _session.Offer.IsPassiveRequest
                ? "Passive offer sent to " + _nick + "; waiting for their listening address (120 second timeout)."
                : $"Offer sent to {_nick}; waiting for their connection on port {_session.Offer.Port} (120 second timeout).";
            // The outcome is reported through the Completed and Failed events; an exception from
            // RunAsync also lands in the catch below.
            await _session.RunAsync(TimeSpan.FromMinutes(2));
        }
        catch (Exception ex) { _session.Cancel(); Finish("Could not send offer: " + ex.Message); }
    }
    private void Finish(string message)
    { if (_passiveHandler != null)
      {
          _network.Client.DccOfferReceived -= _passiveHandler; _passiveHandler = null;
      }
      // The final status is taken from the message text, so only the "File sent" message from
      // Completed marks the transfer Completed.
      DccActiveTransfers.Update(_activeId, null, message.StartsWith("File sent", StringComparison.Ordinal) ? "Completed" : "Failed");
      if (_resumeHandler != null)
      {
          _network.Client.DccResumeMessageReceived -= _resumeHandler;
          _resumeHandler = null;
      }
      // Handler cleanup and the status update above still run while closing; only the window's
      // controls are left alone.
      if (_closing) return;
      _stopwatch.Stop(); StatusText.Text = message; CancelButton.Content = "Close"; SendButton.IsEnabled = false; }

    private void QueueUi(Action action)
    {
        // After closing or dispatcher shutdown, queued session callbacks are silently discarded.
        if (_closing || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }
        try
        {
            Dispatcher.BeginInvoke(action);
        }
        catch (InvalidOperationException)
        {
            // Shutdown can complete between the guard and the dispatch call.
        }
    }
    private void PassiveCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while InitializeComponent is still loading, before these named
        // elements are assigned.
        if (IpBox == null || PortBox == null) return;
        var fixedMode = PassiveCheck.IsChecked != true;
        IpBox.IsEnabled = fixedMode;
        UpdatePortControls();
    }
    private void RangeCheck_Changed(object sender, RoutedEventArgs e) => UpdatePortControls();
    private void UpdatePortControls()
    {
        if (PortBox == null || RangePanel == null || RangeCheck == null || PassiveCheck == null) return;
        var fixedMode = PassiveCheck.IsChecked != true;
        // Range mode applies only outside passive mode; the single port box is enabled only in
        // plain fixed mode, and none are enabled once a session exists.
        var rangeMode = fixedMode && RangeCheck.IsChecked == true;
        RangeCheck.IsEnabled = fixedMode && _session == null;
        RangePanel.IsEnabled = rangeMode && _session == null;
        PortBox.IsEnabled = fixedMode && !rangeMode && _session == null;
    }
    private void CheckDccSetup_Click(object sender, RoutedEventArgs e)
    {
        // The description mirrors the active mode: the range as "start-end", otherwise the single
        // port text.
        var portDescription = RangeCheck.IsChecked == true && PassiveCheck.IsChecked != true
            ? RangeStartBox.Text + "-" + RangeEndBox.Text
            : PortBox.Text;
        var result = DccNetworkDiagnostics.Inspect(IpBox.Text, portDescription);
        MessageBox.Show(this, result.Details, "DCC Connection Setup", MessageBoxButton.OK,
            result.CanOffer ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }
    private void VirusTotal_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing if the file has been removed since the window opened.
        if (!File.Exists(_path)) return;
        new VirusTotalFileWindow(_path) { Owner = this }.Show();
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    private async void Window_Closing(object sender, CancelEventArgs e)
    {
        // Re-entry guard; closing is never cancelled, so disposal below finishes after the window
        // is already gone.
        if (_closing) return; _closing = true;
        if (_resumeHandler != null)
        {
            _network.Client.DccResumeMessageReceived -= _resumeHandler;
            _resumeHandler = null;
        }
        if (_passiveHandler != null)
        {
            _network.Client.DccOfferReceived -= _passiveHandler;
            _passiveHandler = null;
        }
        DccActiveTransfers.Remove(_activeId);
        // Disposal errors are logged, not shown, because the window is closing.
        if (_session != null) { _session.Cancel(); try { await _session.DisposeAsync(); } catch (Exception ex) { ErrorLogService.Write("DCC send disposal", ex); } }
    }
}
