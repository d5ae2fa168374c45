/*
 * Runs the main window's work that waits until after first paint, and handles per-network windows,
 * the /server command and DCC prompts. After startup it starts the timers and the responsiveness
 * monitor, awaits profile loading, seeds conversation history, then launches background tasks and
 * loads plugins. Alias viewers and channel lists are kept one per network in dictionaries. DCC
 * prompts sit in lists capped by MaxPendingDccPromptWindows, and each one is tied to a captured
 * live-session generation. When a network is removed, OnNetworkRemoving clears every per-network
 * and per-buffer collection and closes that network's windows, so no stale references to it
 * remain.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Interop;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true only when the inline's Tag is the target line itself or one of the five
        /// marker types whose Line is the same instance, compared by reference. Tests run in order
        /// and the first matching type decides. A null Tag or any other tag type gives false.
        /// </summary>
        private static bool InlineBelongsToMessage(Inline inline, MessageLine targetLine)
        {
            return inline.Tag is MessageLine directLine
                ? ReferenceEquals(directLine, targetLine)
                : inline.Tag is MircText.SenderMarker senderMarker
                    ? ReferenceEquals(senderMarker.Line, targetLine)
                    : inline.Tag is MircText.InlineUserMarker userMarker
                        ? ReferenceEquals(userMarker.Line, targetLine)
                        : inline.Tag is MircText.LinkTag linkTag
                            ? ReferenceEquals(linkTag.Line, targetLine)
                            : inline.Tag is MircText.CensoredWordMarker censoredWordMarker
                                ? ReferenceEquals(censoredWordMarker.Line, targetLine)
                                : inline.Tag is MircText.AliasManagerMarker aliasMarker && ReferenceEquals(aliasMarker.Line, targetLine);
        }

        /// <summary>
        /// Timers and the responsiveness monitor start before the only await. Everything after it
        /// runs once saved profiles are loaded.
        /// </summary>
        private async Task RunDeferredStartupAfterFirstPaintAsync()
        {
            StartupTimingService.Mark("deferred startup work beginning");
            _awayButtonRefreshTimer.Start();
            _userLocalTimeTimer.Start();
            _nowPlayingTimer.Start();
            _statusWidgetTimer.Start();
            _scheduledCommandTimer.Start();
            _recoveryHeartbeatTimer.Start();
            StartUiResponsivenessMonitor();

            await ViewModel.LoadProfilesAfterFirstPaintAsync();
            StartupTimingService.Mark("saved network profiles ready in UI");

            // Seeds history only when nothing was recorded yet and a buffer is active, so the
            // back/forward buttons start from the initial buffer at index 0.
            if (_conversationHistory.Count == 0 && ViewModel.ActiveBuffer is { } initialBuffer)
            {
                _conversationHistory.Add(initialBuffer);
                _conversationHistoryIndex = 0;
                UpdateConversationHistoryButtons();
            }

            ShowServerListRecoveryWarningIfNeeded();
            ApplyPeopleFilter();
            // None of these tasks are awaited here. Each is handed to TaskReliability.Observe with
            // a label, and the method carries on while they run.
            TaskReliability.Observe(RefreshStatusWidgetsAsync(false), "Initial status widget refresh");
            ViewModel.StartAutoConnect();
            TaskReliability.Observe(ReconcileStartupBncChannelsAsync(), "Post-startup ZNC channel reconciliation");
            TaskReliability.Observe(InitializeStartupWorkspaceAsync(), "Main window startup workspace");
            TaskReliability.Observe(CheckForUpdatesOnStartupAsync(), "Startup update check");

            // Plugins load synchronously on the UI thread, after the background tasks above have
            // been launched.
            LoadCompiledPluginsAfterFirstPaint();
            TaskReliability.Observe(ViewModel.InitializeDeferredProfileDataAsync(), "Deferred alias/People startup data");
            StartupTimingService.Mark("deferred startup profile-dependent work launched");
        }

        /// <summary>
        /// Makes three passes, 8, 8 and 12 seconds apart, so they fall at 8, 16 and 28 seconds
        /// after start. Each pass asks every connected network to reconcile its existing BNC
        /// channels.
        /// </summary>
        private async Task ReconcileStartupBncChannelsAsync()
        {
            TimeSpan[] delays =
            {
                TimeSpan.FromSeconds(8),
                TimeSpan.FromSeconds(8),
                TimeSpan.FromSeconds(12)
            };
            foreach (TimeSpan delay in delays)
            {
                try
                {
                    // Window shutdown cancels the delay. The break leaves the loop, and since
                    // nothing follows it the method ends.
                    await Task.Delay(delay, _windowLifetimeCts.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                // Covers a cancellation that arrives just after the delay finished normally.
                if (_windowLifetimeCts.IsCancellationRequested)
                    return;
                // ToList takes a snapshot, so networks added or removed during the pass don't
                // break the enumeration.
                foreach (var network in ViewModel.NetworkGroups.SelectMany(g => g.Networks).ToList())
                {
                    if (_windowLifetimeCts.IsCancellationRequested)
                        return;
                    // Networks in any other state are skipped. A later pass retries them if they
                    // have connected by then.
                    if (network.State == ConnectionState.Connected)
                        network.ReconcileExistingBncChannels();
                }
            }
        }

        private void ShowServerListRecoveryWarningIfNeeded()
        {
            // A null backup path means the server list loaded normally, so no warning is shown.
            var backupPath = ViewModel.ServerListLoadFailedBackupPath;
            if (backupPath is null)
                return;

            // The recovered flag picks the text, the title and the icon together: information when
            // a known-good copy was restored, a warning when the list started empty.
            bool recovered = ViewModel.ServerListRecoveredFromLastGood;
            MessageBox.Show(this,
                recovered
                    ? "Your servers.json couldn't be read on startup, but TorreTia automatically recovered your most recent known-good network list.\n\nThe unreadable file was preserved here:\n" + backupPath + "\n\nYou can continue using TorreTia normally."
                    : "Your servers.json couldn't be read on startup, so TorreTia started with an empty network list.\n\nThe unreadable file was preserved here:\n" + backupPath + "\n\nNo usable automatic recovery copy was available.",
                recovered ? "Server List Recovered" : "Server List Couldn't Be Loaded",
                MessageBoxButton.OK,
                recovered ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private void StartUiResponsivenessMonitor()
        {
            // The ??= keeps a single monitor even if this runs again. The lambda builds one
            // tab-separated diagnostics line from the active buffer and the render queues each
            // time the monitor asks for it.
            _uiResponsivenessMonitor ??= new UiResponsivenessMonitor(Dispatcher, () =>
            {
                var active = ViewModel.ActiveBuffer;
                string network = active?.Network.Profile.Name ?? "(none)";
                string buffer = active?.Name ?? "(none)";
                int messages = active?.Messages.Count ?? 0;
                int nicklist = active?.IsUserRefreshPending == true ? 1 : 0;
                int attention = active?.IsAttentionRefreshPending == true || active?.Network.IsUnreadSummaryRefreshPending == true ? 1 : 0;
                int users = active?.Users.Count ?? 0;
                // A non-idle input diagnostic mode takes precedence over the pending render mode.
                string mode = _inputDiagnosticMode != "idle"
                    ? _inputDiagnosticMode
                    : _pendingMessageRenderMode;
                // When both are idle, a pending nicklist refresh reports "nicklist"; otherwise a
                // pending attention or unread refresh reports "sidebar".
                if (mode == "idle" && nicklist == 1) mode = "nicklist";
                else if (mode == "idle" && attention == 1) mode = "sidebar";
                // Each peak is the larger of the stored high-water mark and the current count. The
                // mark is then reset to the current count, so the next line only covers the span
                // since this one. Example: high water 40 and queue 3 report a peak of 40 and reset
                // the mark to 3.
                int renderPeak = Math.Max(_renderQueueHighWater, _pendingMessageRenders.Count);
                int trimPeak = Math.Max(_trimQueueHighWater, _pendingMessageRemovals.Count);
                _renderQueueHighWater = _pendingMessageRenders.Count;
                _trimQueueHighWater = _pendingMessageRemovals.Count;
                return $"network={network}\tbuffer={buffer}\tmessages={messages}\trender_queue={_pendingMessageRenders.Count}\ttrim_queue={_pendingMessageRemovals.Count}\tprefix_remaining={_pendingPrefixHydrationEnd}\trender_queue_peak={renderPeak}\ttrim_queue_peak={trimPeak}\trender_mode={mode}\tnicklist_pending={nicklist}\tattention_pending={attention}\tusers={users}";
            });
            _uiResponsivenessMonitor.Start();
        }

        private void LoadCompiledPluginsAfterFirstPaint()
        {
            try
            {
                // Existing plugins still use synchronous activation today. This happens only
                // after the shell has painted instead of blocking ordinary launch.
                _pluginManager.LoadAll();
                // Failures go to the first network's server buffer. With no networks the notice is
                // dropped, and only the error log holds the details.
                if (_pluginManager.FailedPlugins.Count > 0)
                {
                    int count = _pluginManager.FailedPlugins.Count;
                    var serverBuffer = ViewModel.NetworkGroups.SelectMany(g => g.Networks).FirstOrDefault()?.ServerBuffer;
                    // The plural suffix is added for any count other than one, so a count of 2
                    // reads "2 compiled plugins".
                    serverBuffer?.AddLine(MessageKind.Notice, "",
                        $"*** {count} compiled plugin{(count == 1 ? "" : "s")} failed to load. Technical information was saved to the local error log.");
                }
            }
            catch (Exception ex)
            {
                // Plugin startup errors are logged and swallowed, so they can't fault the deferred
                // startup sequence.
                ErrorLogService.Write("Deferred plugin startup", ex);
            }
        }

        private void ShowAliasViewer(NetworkViewModel net, string? search = null)
        {
            // One viewer per network. A second request brings the existing window forward and
            // applies the search only when one was given.
            if (_aliasViewerWindows.TryGetValue(net, out var existing))
            {
                existing.Activate();
                if (search is not null) existing.ApplySearch(search);
                return;
            }
            var win = new AliasViewerWindow(net, () => ViewModel.TrySaveProfiles(), search) { Owner = this };
            _aliasViewerWindows[net] = win;
            win.Closed += (_, _) =>
            {
                // Removing the entry on close lets the next request create a fresh window.
                _aliasViewerWindows.Remove(net);
                // Reactivation is deferred to ApplicationIdle and skipped when the main window is
                // unloaded, hidden or minimized, so closing the viewer doesn't pull a hidden
                // window forward.
                Dispatcher.BeginInvoke(() =>
                {
                    if (!IsLoaded || !IsVisible || WindowState == WindowState.Minimized)
                        return;
                    Activate();
                    Focus();
                }, DispatcherPriority.ApplicationIdle);
            };
            win.Show();
        }

        private async Task HandleServerCommandAsync(
            NetworkViewModel network,
            BufferViewModel buffer,
            ServerCommandRequest request)
        {
            // A "+" before the port marks TLS, so port 6697 with TLS appears as "+6697" after the
            // colon.
            string destination = $"{request.Host}:{(request.UseTls ? "+" : "")}{request.Port}";
            // A new connection leaves the current network untouched. It creates a temporary
            // network, expands it and selects its server buffer before connecting.
            if (request.OpenNewConnection)
            {
                NetworkViewModel temporary = ViewModel.CreateTemporaryServerConnection(
                    network,
                    request.Host,
                    request.Port,
                    request.UseTls);
                buffer.AddLine(MessageKind.System, "",
                    $"Opening temporary connection to {destination}.");
                NotificationCenter.RequestExpand(temporary);
                ViewModel.ActiveBuffer = temporary.ServerBuffer;
                if (!await ViewModel.ConnectAsync(temporary))
                {
                    // A retired temporary network gets no message. Otherwise the text tells a
                    // pending disconnect apart from any other failure to start.
                    if (!temporary.IsRetired)
                    {
                        temporary.ServerBuffer.AddLine(MessageKind.System, "",
                            temporary.IsDisconnectOperationInProgress
                                ? "*** The temporary connection cannot start while that network is still disconnecting."
                                : "*** The temporary connection could not be started, or another connection start is already in progress.");
                    }
                }
                return;
            }

            string currentDestination = $"{network.Profile.Host}:{(network.Profile.UseTls ? "+" : "")}{network.Profile.Port}";
            // The generation is captured only while connected, before the modal prompt. If the
            // session changes while the dialog is open, the check after it stops the switch.
            long? heldSessionGeneration = network.State == ConnectionState.Connected
                ? network.CaptureLiveSessionGeneration()
                : null;
            MessageBoxResult choice = MessageBox.Show(this,
                $"Switch this connection from {currentDestination} to {destination}?\n\n" +
                "Yes = switch and save the new server for future connections.\n" +
                "No = switch only for this TorreTia session.\n" +
                "Cancel = do nothing.",
                "Change IRC server",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);
            if (choice == MessageBoxResult.Cancel)
                return;
            if (heldSessionGeneration is long capturedGeneration &&
                !network.IsLiveSessionCurrent(capturedGeneration))
            {
                buffer.AddLine(MessageKind.System, "",
                    "*** Server change cancelled because the IRC connection changed while the confirmation was open. Run /server again on the current connection.");
                return;
            }

            // Yes saves the address to the profile. It also turns off BNC routing and clears any
            // runtime override, so the saved address is the one used. A failed save is reported as
            // an error but the switch still goes ahead.
            if (choice == MessageBoxResult.Yes)
            {
                network.Profile.Host = request.Host;
                network.Profile.Port = request.Port;
                network.Profile.UseTls = request.UseTls;
                network.Profile.ConnectViaBnc = false;
                network.Client.ClearRuntimeServerOverride();
                bool saved = ViewModel.TrySaveProfiles();
                buffer.AddLine(
                    saved ? MessageKind.Notice : MessageKind.Error,
                    "",
                    saved
                        ? $"Saved connection address changed to {destination}."
                        : $"Connection address changed to {destination} for this session, but TorreTia could not save it to disk.");
            }
            else
            {
                // No keeps the saved profile and sets a direct-server runtime override on the
                // client.
                network.Client.SetRuntimeServerOverride(
                    request.Host,
                    request.Port,
                    request.UseTls,
                    directServer: true);
                buffer.AddLine(MessageKind.System, "",
                    $"Using {destination} for this TorreTia session only.");
            }

            // Any state other than Disconnected is dropped first. A false result means another
            // disconnect is already running, and the switch stops without reconnecting.
            if (network.State != ConnectionState.Disconnected)
            {
                if (!await network.TryDisconnectAsync("Changing IRC server"))
                {
                    buffer.AddLine(MessageKind.System, "",
                        "*** Server change stopped because another TorreTia window is already disconnecting this network. Try /server again when that finishes.");
                    return;
                }
            }
            // A message appears only when the connect failed and the network is still present and
            // disconnected.
            if (!await ViewModel.ConnectAsync(network) && !network.IsRetired &&
                network.State == ConnectionState.Disconnected)
            {
                buffer.AddLine(MessageKind.System, "",
                    network.IsDisconnectOperationInProgress
                        ? "*** The new server connection is waiting for another disconnect operation to finish. Run /server again when it completes."
                        : "*** The new server connection could not be started. Check Status for details.");
            }
        }

        private void OnNetworkRemoving(NetworkViewModel net)
        {
            // Runs while a network is being removed. It clears the in-progress action sets, the
            // per-buffer UI state and the windows that belong to that network.
            _networkActionInProgress.Remove(net);
            _quickOperActionInProgress.Remove(net);
            _channelActionInProgress.RemoveWhere(entry => ReferenceEquals(entry.Network, net));
            ReleaseRemovedNetworkUiState(net);
            if (_channelListWindows.TryGetValue(net, out var cw)) cw.Close();
            if (_aliasViewerWindows.TryGetValue(net, out var avw)) avw.Close();
            // ToList is needed because each Close runs a Closed handler that removes the pair from
            // this same list during the loop.
            foreach (var pair in _dccOfferWindows.Where(x => x.Network == net).ToList())
                pair.Window.Close();
            foreach (var pair in _dccChatOfferWindows.Where(x => x.Network == net).ToList())
                pair.Window.Close();
        }

        private void ReleaseRemovedNetworkUiState(NetworkViewModel network)
        {
            // Buffers are matched to the removed network by reference.
            bool Removed(BufferViewModel buffer) => ReferenceEquals(buffer.Network, network);

            // Keys are copied with ToList before removing, since a dictionary can't be changed
            // while its keys are enumerated.
            foreach (var buffer in _bufferDrafts.Keys.Where(Removed).ToList())
                _bufferDrafts.Remove(buffer);
            foreach (var buffer in _transcriptRenderCaches.Keys.Where(Removed).ToList())
            {
                _transcriptRenderCaches.Remove(buffer);
                // The LRU list has to lose the same buffer as the cache dictionary, or the two
                // would fall out of step.
                var node = _transcriptRenderCacheLru.Find(buffer);
                if (node is not null) _transcriptRenderCacheLru.Remove(node);
            }
            foreach (var buffer in _messageScrollStates.Keys.Where(Removed).ToList())
                _messageScrollStates.Remove(buffer);
            foreach (var buffer in _olderLoggedMessagesAvailability.Keys.Where(Removed).ToList())
                _olderLoggedMessagesAvailability.Remove(buffer);
            _aliasSummaryCleanupChecked.RemoveWhere(Removed);

            foreach (var key in _localThreads.Where(x => Removed(x.Value.Buffer)).Select(x => x.Key).ToList())
                _localThreads.Remove(key);
            // An open thread or pending reply on a removed buffer is dropped so it doesn't point
            // at a dead buffer.
            if (_openThread is not null && Removed(_openThread.Buffer)) _openThread = null;
            if (_pendingThreadReply is not null && Removed(_pendingThreadReply.Buffer))
                _pendingThreadReply = null;

            _conversationHistory.RemoveAll(Removed);
            // The index is clamped to the shortened list. If the index was 4 and two entries
            // remain, it becomes 1. An emptied list gives -1.
            _conversationHistoryIndex = Math.Min(
                _conversationHistoryIndex,
                _conversationHistory.Count - 1);
            UpdateConversationHistoryButtons();
        }

        private void ShowChannelListWindow(NetworkViewModel net, string query)
        {
            // Same single-window-per-network pattern as the alias viewer. Reuse reruns the query,
            // and the Closed handler frees the slot.
            if (_channelListWindows.TryGetValue(net, out var existing))
            {
                existing.Activate();
                existing.RunSearch(query);
                return;
            }
            var win = new ChannelListWindow(net, () => ViewModel.TrySaveProfiles(), query) { Owner = this };
            _channelListWindows[net] = win;
            win.Closed += (_, _) => _channelListWindows.Remove(net);
            win.Show();
        }

        private void ShowDccOfferWindow(NetworkViewModel net, DccOffer offer)
        {
            while (_dccOfferWindows.Count >= MaxPendingDccPromptWindows) _dccOfferWindows[0].Window.Close();
            // The generation captured here ties the prompt and any later accept to this exact IRC
            // session.
            var generation = net.CaptureLiveSessionGeneration();
            if (!net.IsLiveSessionCurrent(generation)) return;
            var window = new DccOfferWindow(offer) { Owner = this };
            _dccOfferWindows.Add((window, net));
            // Closes the prompt when an operation-state change finds the network no longer
            // connected. The handler is unsubscribed on close so the network doesn't keep the
            // window alive.
            PropertyChangedEventHandler remover = (_, e) =>
            {
                if (e.PropertyName == nameof(NetworkViewModel.IsOperationInProgress) && net.State != ConnectionState.Connected)
                    window.Close();
            };
            net.PropertyChanged += remover;
            window.Closed += (_, _) =>
            {
                net.PropertyChanged -= remover;
                _dccOfferWindows.RemoveAll(pair => ReferenceEquals(pair.Window, window));
            };
            window.Accepted += save =>
            {
                // The user has accepted this exact offer. Close the prompt immediately
                // and hand the transfer to normal background work.
                window.Close();
                // The captured generation is passed on, so AcceptDccOffer works against the
                // session in which the offer arrived.
                AcceptDccOffer(net, generation, offer, window, save);
            };
            window.Show();
        }

        private void ShowDccChatOfferWindow(NetworkViewModel net, DccChatOffer offer)
        {
            while (_dccChatOfferWindows.Count >= MaxPendingDccPromptWindows) _dccChatOfferWindows[0].Window.Close();
            var generation = net.CaptureLiveSessionGeneration();
            if (!net.IsLiveSessionCurrent(generation)) return;
            var window = new DccChatOfferWindow(offer) { Owner = this };
            _dccChatOfferWindows.Add((window, net));
            PropertyChangedEventHandler remover = (_, e) =>
            {
                if (e.PropertyName == nameof(NetworkViewModel.IsOperationInProgress) && net.State != ConnectionState.Connected)
                    window.Close();
            };
            net.PropertyChanged += remover;
            window.Closed += (_, _) =>
            {
                net.PropertyChanged -= remover;
                _dccChatOfferWindows.RemoveAll(pair => ReferenceEquals(pair.Window, window));
            };
            window.Accepted += () =>
            {
                window.Close();
                // The accept task is discarded, so the prompt doesn't wait for it.
                _ = AcceptDccChatOfferAsync(net, offer, generation);
            };
            window.Show();
        }

        public void RunDccCommand(NetworkViewModel network, string action, string nickname)
        {
            // Send and chat need a non-blank nickname. Any other action, or a blank nickname, does
            // nothing.
            switch (action)
            {
                case "security":
                    new DccSecurityCentreWindow(null) { Owner = this }.Show();
                    break;
                case "send" when !string.IsNullOrWhiteSpace(nickname):
                    InitiateDccSend(network, nickname);
                    break;
                case "chat" when !string.IsNullOrWhiteSpace(nickname):
                    InitiateDccChat(network, nickname);
                    break;
            }
        }

        private void InitiateDccSend(NetworkViewModel net, string nick)
        {
            // Cancelling the file picker ends the command with nothing sent.
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = $"Send a file to {nick} using DCC" };
            if (dialog.ShowDialog(this) != true) return;
            var window = new DccSendWindow(net, nick, dialog.FileName) { Owner = this };
            window.Show();
        }

        private void DccSecurityCentre_Click(object sender, RoutedEventArgs e)
        {
            new DccSecurityCentreWindow(null) { Owner = this }.Show();
        }

        private void VirusTotalCheck_Click(object sender, RoutedEventArgs e)
        {
            CheckFileWithVirusTotal();
        }

        private void CheckFileWithVirusTotal()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Select a file to check against VirusTotal" };
            if (dialog.ShowDialog(this) != true) return;
            var window = new VirusTotalFileWindow(dialog.FileName) { Owner = this };
            window.Show();
        }

        private void InitiateDccChat(NetworkViewModel net, string nick)
        {
            var setup = new DccChatSetupWindow(nick) { Owner = this };
            // The setup dialog is modal. Cancelling it starts no listener.
            if (setup.ShowDialog() != true) return;

            DccChatSession session;
            DccChatOffer offer;
            // Opens the listening side and builds the matching offer from the chosen IPv4 address
            // and port. Any failure is shown to the user and nothing more happens.
            try { (session, offer) = DccChatSession.ListenAndOffer(nick, setup.AdvertisedIPv4, setup.ListeningPort); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "DCC CHAT could not start: " + ex.Message, "DCC CHAT",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The chat window opens before the offer is sent. Later failures are reported inside
            // it through ReportOfferFailure.
            var chatWindow = new DccChatWindow(session, net.Client.CurrentNick) { Owner = this };
            chatWindow.Show();
            TaskReliability.Observe(RunOutgoingDccChatOfferAsync(net, nick, session, offer, chatWindow),
                "Outgoing DCC chat offer");
        }

        private async Task RunOutgoingDccChatOfferAsync(
            NetworkViewModel net, string nick, DccChatSession session, DccChatOffer offer,
            DccChatWindow chatWindow)
        {
            // The generation is captured before sending. Both checks around the send make sure the
            // offer goes out on the same session that will be waited on.
            long generation = net.CaptureLiveSessionGeneration();
            try
            {
                if (!net.IsLiveSessionCurrent(generation))
                    throw new InvalidOperationException("The IRC connection is no longer available.");
                if (!await net.TryRunLiveSessionSendAsync(generation,
                    () => net.Client.PrivmsgAsync(nick, "\u0001" + offer.ToCtcpPayload() + "\u0001")))
                {
                    session.Close();
                    chatWindow.ReportOfferFailure(
                        "The IRC connection changed before the DCC Chat offer could be sent. Try again on the current connection.");
                    return;
                }
                // The session can change between the send finishing and this point. In that case
                // the listener is closed rather than left waiting.
                if (!net.IsLiveSessionCurrent(generation))
                {
                    session.Close();
                    chatWindow.ReportOfferFailure(
                        "The IRC connection changed before the DCC Chat offer could be completed. Try again on the current connection.");
                    return;
                }
                // Waits for the peer to connect to the listener opened in InitiateDccChat.
                await session.WaitForConnectionAsync();
            }
            catch (Exception ex)
            {
                // Any failure, including one from the wait, closes and disposes the session, logs
                // it and shows the message in the chat window.
                session.Close();
                await session.DisposeAsync();
                ErrorLogService.Write("Outgoing DCC chat offer", ex);
                chatWindow.ReportOfferFailure("Could not send the DCC Chat offer: " + ex.Message);
            }
        }

        private void BufferTreeItem_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not TreeViewItem item) return;
            // Copies the stored expansion flag onto the tree item as it loads. Items with other
            // data contexts keep their default state.
            if (item.DataContext is NetworkGroupViewModel group)
                item.IsExpanded = group.IsExpanded;
            else if (item.DataContext is NetworkViewModel network)
                item.IsExpanded = network.IsExpanded;
            else if (item.DataContext is SidebarSectionViewModel section)
                item.IsExpanded = section.IsExpanded;
        }
    }
}
