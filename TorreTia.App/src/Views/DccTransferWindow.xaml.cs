/*
 * Runs one incoming DCC file receive in a WPF window and shows its progress, result and follow-up
 * actions. The constructor attaches the session's progress, completion and failure events and
 * registers the transfer, then the Loaded handler starts the receive. A passive request sends its
 * own offer back over IRC and waits for the sender. Any other offer may first ask about resuming
 * an earlier partial, either from the quarantine resume store or from plain resume metadata, and
 * then trades RESUME for a matching ACCEPT before receiving. Session events reach the controls
 * only through QueueUi, which drops work once closing starts, and closing cancels any unfinished
 * session and disposes it once.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Diagnostics;
using System.Threading.Tasks;
using TorreTia.App.ViewModels;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.Views
{
    public partial class DccTransferWindow : Window
    {
        /// <summary>
        /// Built from the offer in the constructor; its three events are the only way progress and
        /// results reach this window.
        /// </summary>
        private readonly DccReceiveSession _session;
        private readonly NetworkViewModel _network;
        private readonly DccOffer _offer;
        /// <summary>
        /// Not readonly: choosing Yes to a quarantined resume points it at the existing quarantine
        /// file, and the partial and metadata paths are derived from it afterwards.
        /// </summary>
        private string _savePath;
        /// <summary>
        /// The path the user chose, kept even when the data goes to quarantine; it is used to match
        /// quarantined partials and is stored in the security record.
        /// </summary>
        private readonly string _requestedPath;
        private readonly bool _quarantined;
        private readonly System.Windows.Threading.Dispatcher _dispatcher;
        /// <summary>
        /// Set on completion, on failure or when a resume prompt is cancelled; it decides whether
        /// closing cancels the session and whether the file buttons act.
        /// </summary>
        private bool _finished;
        private string _connectionDiagnostics;
        /// <summary>
        /// Checked both before work is queued and again when queued work runs, so session events
        /// that arrive late never touch a closing window.
        /// </summary>
        private bool _closing;
        private bool _disposed;
        /// <summary>
        /// The id returned by DccActiveTransfers.Register, used for every later update and for
        /// removal on close.
        /// </summary>
        private readonly Guid _activeId;
        /// <summary>
        /// This field and the next are used only for passive requests, where they go to
        /// PreparePassive.
        /// </summary>
        private readonly string _passiveAdvertisedIp;
        private readonly int _passivePort;

        public DccTransferWindow(NetworkViewModel network, DccOffer offer, string savePath, bool quarantine = true, string passiveAdvertisedIp = "", int passivePort = 0)
        {
            InitializeComponent();
            WindowPlacementService.Attach(this, "DccTransfer");
            _dispatcher = Dispatcher;
            _network = network;
            _offer = offer;
            _passiveAdvertisedIp = passiveAdvertisedIp;
            _passivePort = passivePort;
            _requestedPath = savePath;
            _quarantined = quarantine;
            // With quarantine, only the file name of the chosen path is kept, and the data goes to
            // a new quarantine path.
            _savePath = quarantine ? DccSecurityStore.CreateQuarantinePath(Path.GetFileName(savePath)) : savePath;
            _session = new DccReceiveSession(offer);
            _activeId = DccActiveTransfers.Register(this, "Incoming", offer.PeerNick, offer.FileName,
                offer.FileSize, "Connecting");
            Title = "Receiving: " + offer.FileName;
            FileNameText.Text = offer.FileName;
            StatusText.Text = $"Connecting to {offer.PeerNick} ({offer.Ip}:{offer.Port})...";
            TransferProgressBar.IsIndeterminate = true;
            // The handlers are attached here, before Loaded starts the receive, so no early event
            // is missed.
            _session.ProgressChanged += Session_ProgressChanged;
            _session.Completed += Session_Completed;
            _session.Failed += Session_Failed;
            Loaded += (_, _) =>
            {
                DccTransferNotifications.Report(this, "Incoming", _offer.PeerNick, _offer.FileName, "Started");
                // The receive task is not awaited by the Loaded handler; it is handed to
                // TaskReliability.Observe with a label.
                TaskReliability.Observe(StartReceiveAsync(), "DCC resume negotiation / receive session");
            };
        }

        /// <summary>
        /// Wraps the core flow so that a quarantine reservation is released on every exit,
        /// including early returns and exceptions. Passive requests are skipped because the core
        /// never reserves for them.
        /// </summary>
        private async Task StartReceiveAsync()
        {
            try
            {
                await StartReceiveCoreAsync();
            }
            finally
            {
                if (_quarantined && !_offer.IsPassiveRequest)
                    DccQuarantineResumeStore.Release(_savePath);
            }
        }

        private async Task StartReceiveCoreAsync()
        {
            if (_offer.IsPassiveRequest)
            {
                try
                {
                    // PreparePassive must run first because it fills PassiveResponse, the offer
                    // that is sent back. A false result from TryRunLiveSessionSendAsync on the
                    // captured generation is treated as the IRC connection having ended.
                    _session.PreparePassive(_passiveAdvertisedIp, _passivePort);
                    var passiveGeneration = _network.CaptureLiveSessionGeneration();
                    DccOffer response = _session.PassiveResponse!;
                    if (!await _network.TryRunLiveSessionSendAsync(passiveGeneration,
                        () => _network.Client.PrivmsgAsync(_offer.PeerNick, "\u0001" + response.ToCtcpPayload() + "\u0001")))
                        throw new IOException("IRC connection ended before the passive response was sent.");
                    QueueUi(() => StatusText.Text = $"Passive offer accepted; waiting for sender on port {response.Port}...");
                    await _session.RunAsync(_savePath);
                }
                catch (Exception ex) { _session.Cancel(); Session_Failed(ex); }
                return;
            }

            long offset = 0; // bytes already present locally in the partial file
            if (_quarantined)
            {
                try
                {
                    // A matching unfinished quarantine download is reserved by TryReserveMatch.
                    // Cancel releases it and keeps the partial, Yes switches _savePath and offset
                    // to it, and No releases it so a fresh download goes to the new quarantine
                    // path.
                    if (DccQuarantineResumeStore.TryReserveMatch(
                        _network.Profile.Name, _offer, _requestedPath,
                        out string matchQuarantine, out long matchBytes))
                    {
                        var unfinishedAnswer = MessageBox.Show(this,
                            $"An unfinished quarantined download of {_offer.FileName} exists " +
                            $"({NetworkViewModel.FormatFileSize(matchBytes)} of {NetworkViewModel.FormatFileSize(_offer.FileSize)}).\n\n" +
                            "Yes = request resume in quarantine. No = start a separate new quarantine download (keep the old partial). Cancel = leave the partial untouched.",
                            "Resume quarantined DCC transfer", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                        if (unfinishedAnswer == MessageBoxResult.Cancel)
                        {
                            DccQuarantineResumeStore.Release(matchQuarantine);
                            QueueUi(() => { _finished = true; StatusText.Text = "Resume cancelled; quarantined partial kept."; ActionButton.Content = "Close"; });
                            return;
                        }
                        if (unfinishedAnswer == MessageBoxResult.Yes) { _savePath = matchQuarantine; offset = matchBytes; }
                        else DccQuarantineResumeStore.Release(matchQuarantine);
                    }
                    // Without a resume, the fresh quarantine path is reserved here so that
                    // StartReceiveAsync's finally block can release it.
                    if (offset == 0)
                        DccQuarantineResumeStore.ReserveFresh(_savePath, _network.Profile.Name, _offer, _requestedPath);
                }
                catch (Exception ex) { Session_Failed(ex); return; }
            }

            // Computed only after the quarantine choice, because a Yes answer changes _savePath.
            string partial = DccResumeMetadata.PartialPath(_savePath);
            string metadata = DccResumeMetadata.MetadataPath(_savePath);
            // Captured before any prompt, so if the IRC session is replaced while the user is
            // answering, the resume is refused below.
            long generation = _network.CaptureLiveSessionGeneration();
            try
            {
                // This plain resume prompt applies only to unquarantined downloads; Matches checks
                // the metadata against the profile and offer and gives back the bytes already on
                // disk.
                if (!_quarantined && DccResumeMetadata.Matches(_savePath, _network.Profile.Name, _offer, out long localPartialBytes))
                {
                    MessageBoxResult answer = MessageBox.Show(this,
                        $"A previous partial download of {_offer.FileName} exists ({NetworkViewModel.FormatFileSize(localPartialBytes)}).\n\n" +
                        "Resume it from the same sender? Yes = request resume. No = discard the partial and start again. Cancel = keep it and stop.",
                        "Resume DCC transfer", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (answer == MessageBoxResult.Cancel)
                    {
                        QueueUi(() => { _finished = true; StatusText.Text = "Resume cancelled; partial file kept."; ActionButton.Content = "Close"; });
                        return;
                    }
                    if (answer == MessageBoxResult.Yes)
                    {
                        offset = localPartialBytes;
                    }
                    else
                    {
                        // On No, both the partial and its metadata are deleted so that Prepare
                        // starts from a clean state.
                        File.Delete(partial);
                        File.Delete(metadata);
                    }
                }
                else if (offset == 0 && (File.Exists(partial) || File.Exists(metadata)))
                {
                    throw new IOException("A previous partial transfer does not match this offer. Select a different save path or inspect the existing .torretia-dcc-part and metadata files.");
                }

                if (offset == 0)
                {
                    // Only a fresh start writes new resume metadata; a resume keeps the existing
                    // files.
                    DccResumeMetadata.Prepare(_savePath, _network.Profile.Name, _offer);
                }
                else
                {
                    if (!_network.IsLiveSessionCurrent(generation))
                        throw new IOException("The IRC session changed during resume negotiation.");
                    // OnResume completes the wait only for an ACCEPT with the same port, the same
                    // offset, the exact file name and the peer's nick compared case-insensitively;
                    // any other resume message is ignored. Continuations run asynchronously so the
                    // awaiting code does not run inline inside the client's event.
                    var request = new DccResumeMessage(_offer.PeerNick, "RESUME", _offer.FileName, _offer.Port, offset);
                    var accepted = new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    void OnResume(DccResumeMessage msg)
                    {
                        if (msg.Verb == "ACCEPT" && msg.Port == _offer.Port && msg.Offset == offset &&
                            string.Equals(msg.FileName, _offer.FileName, StringComparison.Ordinal) &&
                            string.Equals(msg.PeerNick, _offer.PeerNick, StringComparison.OrdinalIgnoreCase))
                            accepted.TrySetResult(true);
                    }
                    // Subscribed before the request is sent so a quick ACCEPT cannot be missed,
                    // and removed in the finally block whatever the outcome.
                    _network.Client.DccResumeMessageReceived += OnResume;
                    try
                    {
                        QueueUi(() => StatusText.Text = "Requesting resume from " + NetworkViewModel.FormatFileSize(offset) + "...");
                        if (!await _network.TryRunLiveSessionSendAsync(generation,
                            () => _network.Client.PrivmsgAsync(
                                _offer.PeerNick, "\u0001" + request.ToCtcpPayload() + "\u0001")))
                            throw new IOException("IRC connection ended before the resume request was sent.");
                        // The ACCEPT races a 20-second delay, and the generation is checked again
                        // afterwards; a timeout or a session change fails the transfer and leaves
                        // the partial in place.
                        if (await Task.WhenAny(accepted.Task, Task.Delay(TimeSpan.FromSeconds(20))) != accepted.Task ||
                            !_network.IsLiveSessionCurrent(generation))
                            throw new TimeoutException("No matching DCC ACCEPT received within 20 seconds. The sender may not support RESUME; the partial file was preserved.");
                    }
                    finally { _network.Client.DccResumeMessageReceived -= OnResume; }
                }

                // No cancellation token is passed; cancelling goes through _session.Cancel from
                // the window.
                await _session.RunAsync(_savePath, CancellationToken.None, partial, offset);

                // If the partial file is gone after the run but its metadata still exists, the
                // metadata is cleaned up here as after a completion.
                if (!File.Exists(partial) && File.Exists(metadata))
                    DccResumeMetadata.CleanupAfterCompletion(_savePath);
            }
            catch (Exception ex) { Session_Failed(ex); }
        }

        /// <summary>
        /// Example: 512 bytes received of a 2048-byte offer gives 25%. Math.Min keeps the bar at
        /// 100 if more bytes than announced arrive, and a size of zero or less shows only the byte
        /// count.
        /// </summary>
        private void Session_ProgressChanged(long bytes) => QueueUi(() =>
        {
            DccActiveTransfers.Update(_activeId, bytes, "Receiving");
            TransferProgressBar.IsIndeterminate = false;
            if (_offer.FileSize > 0)
            {
                double percent = Math.Min(100, (bytes * 100.0) / _offer.FileSize);
                TransferProgressBar.Value = percent;
                StatusText.Text = $"{NetworkViewModel.FormatFileSize(bytes)} of {NetworkViewModel.FormatFileSize(_offer.FileSize)} ({percent:0}%)";
            }
            else
                StatusText.Text = NetworkViewModel.FormatFileSize(bytes) + " received";
        });

        private void Session_Completed() => QueueUi(() =>
        {
                // Quarantined active transfers are cleaned through the quarantine store and
                // unquarantined ones through the resume metadata; quarantined passive transfers
                // use neither.
                if (_quarantined && !_offer.IsPassiveRequest) DccQuarantineResumeStore.CleanupAfterCompletion(_savePath);
                else if (!_quarantined) DccResumeMetadata.CleanupAfterCompletion(_savePath);
                DccActiveTransfers.Update(_activeId, _offer.FileSize, "Completed");
                _finished = true;
                TransferProgressBar.IsIndeterminate = false;
                TransferProgressBar.Value = 100;
                StatusText.Text = _quarantined
                    ? "Transfer complete. File is held in quarantine; use Security Centre to inspect and release it."
                    : "Done - saved to " + _savePath;
                try
                {
                    // A failure to record history is logged and does not change the completed
                    // state. The fingerprint and Defender tasks are started without being awaited.
                    DccSecurityStore.Entry recorded = DccSecurityStore.Record("Incoming", _offer.PeerNick, _savePath,
                        _quarantined ? "Quarantined" : "Received", requestedPath: _requestedPath);
                    string profile = AppSettings.Instance.DccSecurityProfile;
                    // Fingerprint the finished file with SHA-256 unless the Standard profile is in use.
                    if (profile != "Standard")
                        _ = FingerprintCompletedFileAsync(recorded);
                    // On the Maximum profile, run a Microsoft Defender scan of a quarantined download.
                    if (_quarantined && profile == "Maximum")
                        _ = DccDefenderScanner.ScanAndRecordAsync(recorded.Id, recorded.Path);
                }
                catch (Exception ex) { ErrorLogService.Write("DCC security history", ex); }
                OpenFolderButton.IsEnabled = true;
                SecurityCentreButton.IsEnabled = true;
                VirusTotalButton.IsEnabled = true;
                ActionButton.Content = "Close";
                DccTransferNotifications.Report(this, "Incoming", _offer.PeerNick, _offer.FileName, "Completed", _savePath, _quarantined);
        });

        /// <summary>
        /// Hashes the finished file, then reloads the security store and attaches the hash only if
        /// the entry with the same id still has the same path (compared case-insensitively), so an
        /// entry that has since moved gets no stale hash. Only IO and access errors are caught and
        /// logged.
        /// </summary>
        private static async Task FingerprintCompletedFileAsync(DccSecurityStore.Entry entry)
        {
            try
            {
                string hash = await DccSecurityStore.CalculateSha256Async(entry.Path);
                var current = DccSecurityStore.Load().FirstOrDefault(e => e.Id == entry.Id);
                if (current != null && string.Equals(current.Path, entry.Path, StringComparison.OrdinalIgnoreCase))
                    DccSecurityStore.Update(current with { Sha256 = hash });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorLogService.Write("DCC automatic SHA-256", ex);
            }
        }

        /// <summary>
        /// Called both by the session's Failed event and directly by the start methods; either way
        /// the update goes through QueueUi.
        /// </summary>
        private void Session_Failed(Exception ex) => QueueUi(() =>
        {
            DccActiveTransfers.Update(_activeId, null, "Failed");
            _finished = true;
            TransferProgressBar.IsIndeterminate = false;
                StatusText.Text = "Failed: " + ex.Message;
                // The text built here is what Copy diagnostics later puts on the clipboard.
                _connectionDiagnostics = DccConnectionTroubleshooting.Describe(_offer, ex);
                CopyDiagnosticsButton.IsEnabled = true;
                try
                {
                    DccSecurityStore.Record("Incoming", _offer.PeerNick, _savePath, "Failed");
                }
                catch (Exception historyEx) { ErrorLogService.Write("DCC failed transfer history", historyEx); }
                ActionButton.Content = "Close";
                DccTransferNotifications.Report(this, "Incoming", _offer.PeerNick, _offer.FileName, "Failed");
        });

        private void QueueUi(Action action)
        {
            // Work is dropped while closing or once the dispatcher is shutting down; an
            // InvalidOperationException from BeginInvoke is ignored for the same reason.
            if (_closing || _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished) return;
            try
            {
                _ = _dispatcher.BeginInvoke(() =>
                {
                    if (_closing) return;
                    action();
                });
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Called from Window_Closing and again from DisposeSessionAsync.
        /// </summary>
        private void DetachSessionHandlers()
        {
            _session.ProgressChanged -= Session_ProgressChanged;
            _session.Completed -= Session_Completed;
            _session.Failed -= Session_Failed;
        }

        private async Task DisposeSessionAsync()
        {
            // The _disposed flag makes disposal happen once; errors while disposing are logged,
            // not thrown.
            if (_disposed) return;
            _disposed = true;
            DetachSessionHandlers();
            try { await _session.DisposeAsync(); }
            catch (Exception ex) { ErrorLogService.Write("DCC receive cleanup", ex); }
        }

        private void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until a failure has produced diagnostics.
            if (string.IsNullOrWhiteSpace(_connectionDiagnostics)) return;
            try { Clipboard.SetText(_connectionDiagnostics); }
            catch (Exception ex)
            {
                ErrorLogService.Write("DCC copy diagnostics", ex);
                StatusText.Text = "Could not copy diagnostics: " + ex.Message;
            }
        }

        private void SecurityCentre_Click(object sender, RoutedEventArgs e)
        {
            // _savePath may be the quarantine path, so this window inspects the file where it
            // actually lies.
            if (!_finished || !File.Exists(_savePath)) return;
            new DccSecurityCentreWindow(_savePath) { Owner = this }.Show();
        }

        private void VirusTotal_Click(object sender, RoutedEventArgs e)
        {
            if (!_finished || !File.Exists(_savePath)) return;
            new VirusTotalFileWindow(_savePath) { Owner = this }.Show();
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // If the file is missing, the button is disabled as well as the message being shown.
            if (!_finished || !File.Exists(_savePath))
            {
                StatusText.Text = "The received file is not available at the expected location.";
                OpenFolderButton.IsEnabled = false;
                return;
            }
            try
            {
                // The path is quoted inside the /select argument so that spaces in it are kept.
                var info = new ProcessStartInfo("explorer.exe", "/select,\"" + _savePath + "\"")
                {
                    UseShellExecute = true
                };
                Process.Start(info);
            }
            catch (Exception ex)
            {
                ErrorLogService.Write("DCC transfer open download folder", ex);
                StatusText.Text = "Couldn't open the download folder: " + ex.Message;
            }
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            // An unfinished session is cancelled before closing; Close then runs Window_Closing.
            if (!_finished) _session.Cancel();
            Close();
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // _closing is set first so queued UI work stops. The transfer is then removed from the
            // active list, cancelled if still running, detached and disposed in the background.
            if (_closing) return;
            _closing = true;
            DccActiveTransfers.Remove(_activeId);
            if (!_finished) _session.Cancel();
            DetachSessionHandlers();
            TaskReliability.Observe(DisposeSessionAsync(), "DCC receive cleanup");
        }
    }
}
