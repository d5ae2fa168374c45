/*
 * Connects this view model to its IrcClient by subscribing handlers to the client's events, and
 * starts the periodic timers the session needs. Each local helper subscribes one handler and
 * queues a matching removal lambda in _clientEventUnsubscribers, so the whole set can later be
 * detached at once. Timer stops and playback cleanup go into _asyncEventUnsubscribers instead.
 * Handlers run on the client's thread. Most of them first capture a live-session generation or a
 * connection-attempt serial, then hand the work to the dispatcher through a guard helper that is
 * given that value. The method ends by choosing the auto-join general channel from
 * ChannelManager's rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.ViewModels;

public sealed partial class NetworkViewModel
{
    /// <summary>
    /// Subscribes every handler to the current Client in one pass. Each subscription's removal is
    /// recorded as it is made, so everything added here can be undone together.
    /// </summary>
    private void AttachClient()
    {
        // Each helper adds the handler and removes it through the same delegate instance h. An
        // event -= only removes a delegate equal to the one added, so a freshly written lambda
        // would leave the original handler attached.
        void observe(IrcClient client, Action<ConnectionState> h)
        { client.StateChanged += h; _clientEventUnsubscribers.Add(() => client.StateChanged -= h); }
        void observeHP(IrcClient client, Action<string> h)
        { client.HistoricalStateEventSuppressed += h; _clientEventUnsubscribers.Add(() => client.HistoricalStateEventSuppressed -= h); }
        void observeLAG(IrcClient client, Action<TimeSpan> h)
        { client.LagMeasured += h; _clientEventUnsubscribers.Add(() => client.LagMeasured -= h); }
        void observeACT(IrcClient client, Action h)
        { client.ActivityObserved += h; _clientEventUnsubscribers.Add(() => client.ActivityObserved -= h); }
        void observeM(IrcClient client, Action<ChatMessageEventArgs> h)
        { client.MessageReceived += h; _clientEventUnsubscribers.Add(() => client.MessageReceived -= h); }
        void observeN(IrcClient client, Action<NumericEventArgs> h)
        { client.Numeric += h; _clientEventUnsubscribers.Add(() => client.Numeric -= h); }
        void observeJ(IrcClient client, Action<ChannelJoinedEventArgs> h)
        { client.ChannelJoined += h; _clientEventUnsubscribers.Add(() => client.ChannelJoined -= h); }
        void observeJF(IrcClient client, Action<ChannelJoinFailedEventArgs> h)
        { client.ChannelJoinFailed += h; _clientEventUnsubscribers.Add(() => client.ChannelJoinFailed -= h); }
        void observeP(IrcClient client, Action<ChannelPartedEventArgs> h)
        { client.ChannelParted += h; _clientEventUnsubscribers.Add(() => client.ChannelParted -= h); }
        void observeK(IrcClient client, Action<ChannelKickedEventArgs> h)
        { client.UserKicked += h; _clientEventUnsubscribers.Add(() => client.UserKicked -= h); }
        void observeT(IrcClient client, Action<string, string, string, DateTimeOffset?> h)
        { client.TopicInfo += h; _clientEventUnsubscribers.Add(() => client.TopicInfo -= h); }
        void observeCM(IrcClient client, Action<string, string> h)
        { client.ChannelModesInfo += h; _clientEventUnsubscribers.Add(() => client.ChannelModesInfo -= h); }
        void observeML(IrcClient client, Action<string, string, string, string, DateTimeOffset?> h)
        { client.BanListEntry += h; _clientEventUnsubscribers.Add(() => client.BanListEntry -= h); }
        void observeMLE(IrcClient client, Action<string, string> h)
        { client.BanListEnd += h; _clientEventUnsubscribers.Add(() => client.BanListEnd -= h); }
        void observeUM(IrcClient client, Action<string> h)
        { client.UserModesInfo += h; _clientEventUnsubscribers.Add(() => client.UserModesInfo -= h); }
        void observeVER(IrcClient client, Action<string?, string?> h)
        { client.ServicesSoftwareDetected += h; _clientEventUnsubscribers.Add(() => client.ServicesSoftwareDetected -= h); }
        void observeQ(IrcClient client, Action<UserQuitEventArgs> h)
        { client.UserQuit += h; _clientEventUnsubscribers.Add(() => client.UserQuit -= h); }
        void observeKL(IrcClient client, Action<UserKilledEventArgs> h)
        { client.UserKilled += h; _clientEventUnsubscribers.Add(() => client.UserKilled -= h); }
        void observeNK(IrcClient client, Action<NickChangedEventArgs> h)
        { client.NickChanged += h; _clientEventUnsubscribers.Add(() => client.NickChanged -= h); }
        void observeTP(IrcClient client, Action<TopicChangedEventArgs> h)
        { client.TopicChanged += h; _clientEventUnsubscribers.Add(() => client.TopicChanged -= h); }
        void observeM2(IrcClient client, Action<ModeChangedEventArgs> h)
        { client.ModeChanged += h; _clientEventUnsubscribers.Add(() => client.ModeChanged -= h); }
        void observeBAN(IrcClient client, Action<ChannelBanChangedEventArgs> h)
        { client.ChannelBanChanged += h; _clientEventUnsubscribers.Add(() => client.ChannelBanChanged -= h); }
        void observeNm(IrcClient client, Action<string> h)
        { client.NamesEnd += h; _clientEventUnsubscribers.Add(() => client.NamesEnd -= h); }
        void observeWE(IrcClient client, Action<string, string, bool, string?> h)
        { client.IalWhoRecordObserved += h; _clientEventUnsubscribers.Add(() => client.IalWhoRecordObserved -= h); }
        void observeWEND(IrcClient client, Action<string> h)
        { client.ChannelWhoCompleted += h; _clientEventUnsubscribers.Add(() => client.ChannelWhoCompleted -= h); }
        void observeWR(IrcClient client, Action<WhoisResultEventArgs> h)
        { client.WhoisResult += h; _clientEventUnsubscribers.Add(() => client.WhoisResult -= h); }
        void observeTY(IrcClient client, Action<TypingEventArgs> h)
        { client.TypingReceived += h; _clientEventUnsubscribers.Add(() => client.TypingReceived -= h); }
        void observeAW(IrcClient client, Action<UserAwayChangedEventArgs> h)
        { client.UserAwayChanged += h; _clientEventUnsubscribers.Add(() => client.UserAwayChanged -= h); }
        void observeAC(IrcClient client, Action<UserAccountChangedEventArgs> h)
        { client.UserAccountChanged += h; _clientEventUnsubscribers.Add(() => client.UserAccountChanged -= h); }
        void observeUH(IrcClient client, Action<UserHostChangedEventArgs> h)
        { client.UserHostChanged += h; _clientEventUnsubscribers.Add(() => client.UserHostChanged -= h); }
        void observeSA(IrcClient client, Action<SelfAwayChangedEventArgs> h)
        { client.SelfAwayChanged += h; _clientEventUnsubscribers.Add(() => client.SelfAwayChanged -= h); }
        void observeER(IrcClient client, Action<ClientErrorEventArgs> h)
        { client.Error += h; _clientEventUnsubscribers.Add(() => client.Error -= h); }
        void observeREG(IrcClient client, Action h)
        { client.Registered += h; _clientEventUnsubscribers.Add(() => client.Registered -= h); }
        void observeSRV(IrcClient client, Action<string?> h)
        { client.CurrentServerNameChanged += h; _clientEventUnsubscribers.Add(() => client.CurrentServerNameChanged -= h); }
        void observeNET(IrcClient client, Action<string> h)
        { client.NetworkNameDetected += h; _clientEventUnsubscribers.Add(() => client.NetworkNameDetected -= h); }
        void observeID(IrcClient client, Action<ServicesIdentifyEventArgs> h)
        { client.ServicesIdentifyResult += h; _clientEventUnsubscribers.Add(() => client.ServicesIdentifyResult -= h); }
        void observeSASL(IrcClient client, Action<bool> h)
        { client.SaslResult += h; _clientEventUnsubscribers.Add(() => client.SaslResult -= h); }
        void observeMOTD(IrcClient client, Action<string> h)
        { client.MotdLine += h; _clientEventUnsubscribers.Add(() => client.MotdLine -= h); }
        void observeSI(IrcClient client, Action<ServerInfoQueryLineEventArgs> h)
        { client.ServerInfoQueryLine += h; _clientEventUnsubscribers.Add(() => client.ServerInfoQueryLine -= h); }
        void observeCN(IrcClient client, Action<ChanNoticeEventArgs> h)
        { client.ChannelNoticeReceived += h; _clientEventUnsubscribers.Add(() => client.ChannelNoticeReceived -= h); }
        void observeON(IrcClient client, Action<OnlineNotifyEventArgs> h)
        { client.OnlineNotifyReceived += h; _clientEventUnsubscribers.Add(() => client.OnlineNotifyReceived -= h); }
        void observeOFF(IrcClient client, Action<OfflineNotifyEventArgs> h)
        { client.OfflineNotifyReceived += h; _clientEventUnsubscribers.Add(() => client.OfflineNotifyReceived -= h); }
        void observeML2(IrcClient client, Action<MonitorListEventArgs> h)
        { client.MonitorListReceived += h; _clientEventUnsubscribers.Add(() => client.MonitorListReceived -= h); }
        void observeMF(IrcClient client, Action<MonitorListFullEventArgs> h)
        { client.MonitorListFullReceived += h; _clientEventUnsubscribers.Add(() => client.MonitorListFullReceived -= h); }
        void observeMU(IrcClient client, Action<MonitorUsageEventArgs> h)
        { client.MonitorUsageReceived += h; _clientEventUnsubscribers.Add(() => client.MonitorUsageReceived -= h); }
        void observeCTCP(IrcClient client, Action<CtcpRequestEventArgs> h)
        { client.CtcpRequestReceived += h; _clientEventUnsubscribers.Add(() => client.CtcpRequestReceived -= h); }
        void observeCTCPR(IrcClient client, Action<CtcpReplyEventArgs> h)
        { client.CtcpReplyReceived += h; _clientEventUnsubscribers.Add(() => client.CtcpReplyReceived -= h); }

        // The ISON poll runs only while Connected. When the server supports MONITOR it polls
        // _isonPolledNicks; otherwise it polls all of _watchedNicks. An empty set sends nothing.
        // This timer is not started or registered for stopping here.
        _isonPollTimer.Tick += (_, _) =>
        {
            if (State != ConnectionState.Connected) return;
            var poll = Client.SupportsMonitor ? _isonPolledNicks : _watchedNicks;
            if (poll.Count <= 0) return;
            ObserveLiveSessionSend(() => Client.IsonAsync(poll), "ISON polling");
        };
        // The timer is a local variable, so its Stop must be captured in _asyncEventUnsubscribers
        // below, or nothing could reach it once this method returns.
        var selfTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        selfTimer.Tick += (_, _) =>
        {
            var settings = AppSettings.Instance;
            // && binds tighter than ||, so the ping is skipped when not Connected or when both
            // SelfLagCheckEnabled and StatusWidgetLatency are off. Either setting alone is enough
            // to keep pinging.
            if (State is not ConnectionState.Connected || !settings.SelfLagCheckEnabled && !settings.StatusWidgetLatency) return;
            ObserveLiveSessionSend(() => Client.SendLagPingAsync(), "Lag ping");
        };
        _asyncEventUnsubscribers.Add(() => selfTimer.Stop());
        selfTimer.Start();
        // Every 5 seconds, while Connected, transient session state is pruned against the current
        // local time.
        var queuePresenceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        queuePresenceTimer.Tick += (_, _) =>
        {
            if (State is ConnectionState.Connected) PruneTransientSessionState(DateTimeOffset.Now);
        };
        _asyncEventUnsubscribers.Add(() => queuePresenceTimer.Stop());
        queuePresenceTimer.Start();
        // The 800 ms timer works as a one-shot. Tick stops it first, so each Start yields at most
        // one summary, built from the playback counters gathered since the last reset.
        _historicalPlaybackSummaryTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(800)
        };
        _historicalPlaybackSummaryTimer.Tick += (_, _) =>
        {
            _historicalPlaybackSummaryTimer.Stop();
            // With no playback messages and no hidden events there is nothing to report. Only the
            // state-event counter is reset, and the per-target map is left untouched.
            if (_historicalPlaybackMessages == 0 && _historicalPlaybackHiddenRoutineEvents == 0)
            {
                _historicalPlaybackStateEvents = 0;
                return;
            }

            var conversational = _historicalPlaybackConversationMessages;
            var hidden = _historicalPlaybackHiddenRoutineEvents;
            var hiddenSuffix = hidden > 0 ? $" {hidden} routine history events were hidden." : string.Empty;
            // A notice appears only when playback messages arrived but none were conversational.
            // For example, 12 messages with 0 conversational and 3 hidden append " 3 routine
            // history events were hidden." When any conversational message arrived, no line is
            // written, but the counters still reset below.
            if (conversational == 0 && _historicalPlaybackMessages > 0)
            {
                ServerBuffer.AddLine(MessageKind.System, "", "ZNC playback: no older chat messages were supplied." + hiddenSuffix + " Check that channel's ZNC buffer/history settings if you expected missed conversation.");
            }

            // All four counters and the per-target chat map are reset, so the next playback batch
            // starts from zero. The map is cleared under _playbackSummarySync, the same lock used
            // on detach.
            _historicalPlaybackMessages = 0;
            _historicalPlaybackConversationMessages = 0;
            _historicalPlaybackStateEvents = 0;
            _historicalPlaybackHiddenRoutineEvents = 0;
            lock (_playbackSummarySync) _historicalPlaybackChatByTarget.Clear();
        };
        // On detach the summary timer is stopped and the per-target map is cleared under its lock,
        // so no pending summary fires for a detached client.
        _asyncEventUnsubscribers.Add(() =>
        {
            _historicalPlaybackSummaryTimer.Stop();
            lock (_playbackSummarySync) _historicalPlaybackChatByTarget.Clear();
        });
        // Suppressed historical state events are only counted here, atomically on the client's
        // thread, with no dispatch. The summary Tick resets the count.
        observeHP(Client, _ => Interlocked.Increment(ref _historicalPlaybackStateEvents));
        // _onLagMeasured gets every sample immediately on the client's thread. The UI-side updates
        // only run through DispatchIfLiveSession with the generation captured here.
        observeLAG(Client, lag =>
        {
            _onLagMeasured?.Invoke(lag);
            var generation = CaptureLiveSessionGeneration();
            DispatchIfLiveSession(generation, () =>
            {
                LastLag = lag;
                // Latency is rounded and clamped at zero: 1234.6 ms becomes 1235.
                var latencyMs = Math.Max(0, (int)Math.Round(lag.TotalMilliseconds));
                AddConnectionQualityHistory(ConnectionQualityLabel, latencyMs, "Latency sample");
                var settings = AppSettings.Instance;
                // The second threshold is checked first. Each level warns once, and both flags
                // rearm only when lag falls below the first threshold. With thresholds 5 and 10,
                // the sequence 6 s, 12 s, 7 s, 2 s gives a first warning, then a second warning,
                // then nothing (level 1 already flagged), then a reset.
                if (lag.TotalSeconds >= settings.SelfLagWarnSeconds2)
                {
                    if (!_lagWarnedLevel2)
                    {
                        _lagWarnedLevel2 = true;
                        ServerBuffer.AddLine(MessageKind.System, "", $"*** Lag warning: {lag.TotalSeconds:0.#}s (2nd threshold, {settings.SelfLagWarnSeconds2}s+).", null, false, true);
                    }
                }
                else if (lag.TotalSeconds >= settings.SelfLagWarnSeconds1)
                {
                    if (!_lagWarnedLevel1)
                    {
                        _lagWarnedLevel1 = true;
                        ServerBuffer.AddLine(MessageKind.System, "", $"*** Lag warning: {lag.TotalSeconds:0.#}s (1st threshold, {settings.SelfLagWarnSeconds1}s+).", null, false, true);
                    }
                }
                else
                {
                    _lagWarnedLevel1 = false;
                    _lagWarnedLevel2 = false;
                }
            });
        });
        // Activity is stamped on the UI thread, and IdleDisplay is raised so bound views recompute
        // the idle text.
        observeACT(Client, () =>
        {
            var generation = CaptureLiveSessionGeneration();
            DispatchIfLiveSession(generation, () =>
            {
                _lastActivityAt = DateTimeOffset.Now;
                OnPropertyChanged("IdleDisplay");
            });
        });
        // _onStateChanged is invoked before the _isRetired check, so that listener still sees
        // state changes after this view model is retired.
        observe(Client, s =>
        {
            _onStateChanged?.Invoke(s);
            if (_isRetired) return;
            // Only Connecting takes a fresh attempt serial (Increment returns the new value) and a
            // logical target key. Every other state reuses the current serial and passes a null
            // key.
            var attemptSerial = s is ConnectionState.Connecting
                ? Interlocked.Increment(ref _connectionAttemptSerial)
                : CaptureConnectionAttemptSerial();
            var attemptTargetKey = s is ConnectionState.Connecting ? BuildLogicalTargetKey() : null;
            // A live session begins at Connected and ends at Disconnected; each edge starts a new
            // generation, so work captured under the old one is dropped.
            if (s is ConnectionState.Connected or ConnectionState.Disconnected)
                Interlocked.Increment(ref _liveSessionGeneration);
            // When the event is already raised on the UI thread, the state is handled inline.
            // Otherwise it is marshalled through DispatchIfActive.
            if (_dispatcher.CheckAccess()) HandleConnectionStateChanged(s, attemptSerial, attemptTargetKey);
            else DispatchIfActive(() => HandleConnectionStateChanged(s, attemptSerial, attemptTargetKey));
        });

        // The id prefixes the exclusive-run keys ("main:cn", "main:ctcp", "main:ctcpr") passed to
        // RunExclusiveAsync with IrcClient.IngressGate below.
        const string id = "main";
        // Messages carry the connection attempt serial, unlike the live-session generation used by
        // the neighbouring events.
        // Plug-in hooks run first on the client's thread; a suppressed message goes no further.
        observeM(Client, e =>
        {
            // The serial is read before the hooks run, so it reflects the attempt that was current
            // when the message arrived, not when the hooks finished.
            var attemptSerial = CaptureConnectionAttemptSerial();
            var hooked = ApplyIncomingMessageHooks(e);
            if (hooked is not null) OnMessageReceived(hooked, attemptSerial);
        });
        // These forwarders capture the generation on the client's thread and pass it into each
        // handler, which makes its own dispatch decision with it.
        observeN(Client, e => OnNumericForRwho(e, CaptureLiveSessionGeneration()));
        observeJ(Client, e => OnChannelJoined(e, CaptureLiveSessionGeneration()));
        observeJF(Client, e => OnChannelJoinFailed(e, CaptureLiveSessionGeneration()));
        observeP(Client, e => OnChannelParted(e, CaptureLiveSessionGeneration()));
        observeK(Client, e => OnUserKicked(e, CaptureLiveSessionGeneration()));
        observeT(Client, (channel, topic, setBy, setAt) => OnTopicInfo(channel, topic, setBy, setAt, CaptureLiveSessionGeneration()));
        observeCM(Client, (channel, summary) => OnChannelModesInfo(channel, summary, CaptureLiveSessionGeneration()));
        observeML(Client, (channel, type, mask, setBy, setAt) => OnManualChannelListEntry(channel, type, mask, setBy, setAt, CaptureLiveSessionGeneration()));
        observeMLE(Client, (channel, type) => OnManualChannelListEnd(channel, type, CaptureLiveSessionGeneration()));
        // The user-mode summary is shown as received. Operator status comes from Client.IsOper
        // rather than from the summary text.
        observeUM(Client, summary =>
        {
            var generation = CaptureLiveSessionGeneration();
            DispatchIfLiveSession(generation, () =>
            {
                UserModesDisplay = summary;

                var nowOper = Client.IsOper;
                // Oper status is announced only when it differs from the last observed value while
                // Connected. _lastObservedOperStatus is updated either way, so a change seen while
                // not Connected is absorbed silently.
                if (State is ConnectionState.Connected && nowOper != _lastObservedOperStatus)
                {
                    ServerBuffer.AddLine(MessageKind.System, "", nowOper
                        ? "*** IRC operator status confirmed (+o). Operator traffic routing is active."
                        : "*** IRC operator status removed (-o). Operator traffic routing is paused until +o is confirmed again.");
                }
                _lastObservedOperStatus = nowOper;
            });
        });
        // Display fallback order: the detected software name, then non-empty versionText, then
        // "Unknown (no reply)". Only a detected software name also writes a line to the server
        // buffer.
        observeVER(Client, (software, versionText) =>
        {
            var generation = CaptureLiveSessionGeneration();
            DispatchIfLiveSession(generation, () =>
            {
                long svcLookupToken;
                if (software is not null)
                {
                    ServicesSoftwareDisplay = software;
                    ServerBuffer.AddLine(MessageKind.System, "", $"*** Detected services software: {software}.");
                }
                else if (!string.IsNullOrEmpty(versionText)) ServicesSoftwareDisplay = versionText;
                else ServicesSoftwareDisplay = "Unknown (no reply)";

                // When the effective services convention names a services nick, a silent WHOIS is
                // started for it, together with a 15 second timeout bound to the same generation.
                var svc = EffectiveServicesConvention()?.ServicesNick;
                if (!string.IsNullOrEmpty(svc))
                {
                    _pendingServicesHostLookup = svc;
                    svcLookupToken = NextOneShotRequestToken();
                    _pendingServicesHostLookupToken = svcLookupToken;
                    var capturedGeneration = generation;
                    // The timeout clears the pending lookup only if the token and nick are still
                    // this call's own. A newer lookup started within the 15 seconds replaces the
                    // token, so an older timeout leaves it alone.
                    TaskReliability.Observe(RunDelayedForLiveSessionAsync(TimeSpan.FromSeconds(15), capturedGeneration, () =>
                    {
                        if (_pendingServicesHostLookupToken != svcLookupToken)
                            return;
                        if (!Client.IrcEquals(_pendingServicesHostLookup, svc))
                            return;
                        _pendingServicesHostLookup = null;
                        _pendingServicesHostLookupToken = 0;
                    }), "Services WHOIS timeout");
                    StartSilentWhois(svc, "Services WHOIS", generation);
                }
            });
        });
        // Quit and nick-change events go through the transcript-specific live-session dispatcher
        // rather than DispatchIfLiveSession.
        observeQ(Client, e =>
        {
            var generation = CaptureLiveSessionGeneration();
            DispatchTranscriptIfLiveSession(generation, () => OnUserQuit(e));
        });
        observeKL(Client, e =>
        {
            // Whether the kill targets our own nick is decided on the client's thread, using
            // CurrentNick as it was when the event arrived.
            var isSelfKill = Client.IrcEquals(e.TargetNick, Client.CurrentNick);
            // Snapshot under the channel lock for thread safety.
            string[] affectedChannels;
            lock (_joinedChannelSync)
            {
                affectedChannels = _joinedChannelsThisConnection.ToArray();
            }
            // This path uses BeginInvoke with only the _isRetired check. No generation or serial
            // guard applies to kill notices.
            _dispatcher.BeginInvoke(() =>
            {
                if (_isRetired) return;
                var reason = string.IsNullOrWhiteSpace(e.Reason) ? "No reason supplied" : e.Reason.Trim();
                var text = $"*** KILL: {e.TargetNick} was killed by {e.Killer} ({reason})";

                // Self KILL: post a Disconnected notice in each active channel
                // buffer.
                if (isSelfKill)
                {
                    // Channels missing from _bufferIndex, non-channel buffers and retired buffers
                    // are skipped. The remaining ones get the disconnect notice whatever the
                    // ShowOperKillBanNotices setting is.
                    foreach (var ch in affectedChannels)
                    {
                        if (!_bufferIndex.TryGetValue(ch, out var chBuf)) continue;
                        if (chBuf.Kind != BufferKind.Channel || chBuf.IsRetired) continue;
                        chBuf.AddLine(MessageKind.Error, "",
                            $"*** You were disconnected from IRC by KILL from {e.Killer} ({reason}). " +
                            "TorreTia will reconnect and restore/verify " + ch + " automatically.");
                    }
                }

                var settings = AppSettings.Instance;
                // Only the oper-log copy of the kill line depends on ShowOperKillBanNotices.
                if (!settings.ShowOperKillBanNotices)
                    return;

                // SplitOperLogByCategory selects OperMonitorBuffer, otherwise OperLogBuffer is
                // used. Whichever buffer is chosen is made visible before the line is added.
                var target = settings.SplitOperLogByCategory ? OperMonitorBuffer : OperLogBuffer;
                if (ReferenceEquals(target, OperMonitorBuffer))
                    EnsureOperMonitorBufferVisible();
                else
                    EnsureOperLogBufferVisible();
                target.AddLine(MessageKind.System, e.Killer, text, null, false, false, null, null, null, false);

                // The Context and Both destinations also copy the line to the active buffer, or to
                // the server buffer when none is active. The copy is skipped when that buffer is
                // the target itself, so the line never appears twice there.
                if (settings.OperNoticeDestination is OperNoticeDestination.Context or OperNoticeDestination.Both)
                {
                    var ctx = ActiveBufferTracker.Current ?? ServerBuffer;
                    if (!ReferenceEquals(ctx, target))
                        ctx.AddLine(MessageKind.System, e.Killer, text, null, false, false, null, null, null, false);
                }
            });
        });
        observeNK(Client, e =>
        {
            var generation = CaptureLiveSessionGeneration();
            DispatchTranscriptIfLiveSession(generation, () => OnNickChanged(e));
        });
        // Topic changes are forwarded with the captured generation, like the join and part events
        // above.
        observeTP(Client, e => OnTopicChanged(e, CaptureLiveSessionGeneration()));
        // Mode changes use the transcript dispatcher but also pass the generation on to
        // OnModeChanged.
        observeM2(Client, e =>
        {
            var generation = CaptureLiveSessionGeneration();
            DispatchTranscriptIfLiveSession(generation, () => OnModeChanged(e, generation));
        });
        // Ban-list changes use the plain live-session dispatcher and also receive the generation.
        observeBAN(Client, e =>
        {
            var generation = CaptureLiveSessionGeneration();
            DispatchIfLiveSession(generation, () => OnChannelBanChanged(e, generation));
        });
        // End of NAMES always queues a background WHO for the channel first, then reconciles
        // membership state for it.
        observeNm(Client, channel =>
        {
            var generation = CaptureLiveSessionGeneration();
            DispatchIfLiveSession(generation, () =>
            {
                QueueBackgroundChannelWho(channel, generation, false);
                if (_bufferIndex.TryGetValue(channel, out var channelBuffer))
                {
                    // When the client is on the channel and the buffer is live, the buffer is
                    // marked joined and recorded in the per-connection joined set under
                    // _joinedChannelSync. Clearing _membershipLossExplanationShown lets a later
                    // loss be explained again.
                    if (Client.IsOnChannel(channel) && !channelBuffer.IsRetired)
                    {
                        channelBuffer.IsJoinedChannel = true;
                        _membershipLossExplanationShown.Remove(channel);
                        lock (_joinedChannelSync)
                        {
                            _joinedChannelsThisConnection.Add(channel);
                        }
                    }
                    else if (!channelBuffer.IsRetired && _membershipLossExplanationShown.Add(channel))
                    {
                        channelBuffer.IsJoinedChannel = false;
                        channelBuffer.AddLine(MessageKind.System, "",
                            "*** Membership check: the server/ZNC reports that you are not currently in " + channel +
                            ". TorreTia did not receive a live PART or KICK on this connection; it may have happened while disconnected. Use Rejoin if you want to return.");
                    }
                    // Roster reconciliation and the inherited-protection check run for any indexed
                    // buffer, whichever branch above was taken.
                    channelBuffer.ReconcileUsersFromNames();
                    MaybeStartInheritedProtectionInSimulation(channel, channelBuffer);
                }
                else if (Client.IsOnChannel(channel))
                {
                    QueueRecoveredChannelMaterialization(channel, generation);
                }
                else
                {
                    DropPendingHistoricalChannelMessages(channel);
                }

                // Oper colours are refreshed only when the channel's buffer is the active one and
                // not retired.
                if (_bufferIndex.TryGetValue(channel, out var selectedBuffer) && selectedBuffer.IsActive && !selectedBuffer.IsRetired)
                    EnsureSelectedChannelIrcOperColours(channel);

                // An invite check is reported once, because the pending entry and its token are
                // removed here. A missing channel state counts as 0 users. 1 user reads "looks
                // real (1 visible user)", 3 reads "(3 visible users)". A zero count passes true as
                // the final AddLine argument.
                if (_pendingInviteVerifications.Remove(channel, out _))
                {
                    _pendingInviteVerificationTokens.Remove(channel);
                    var visibleUsers = Client.TryGetChannelState(channel, out var channelState) ? channelState.Users.Count : 0;
                    var verdict = visibleUsers <= 0
                        ? "⚠ appears empty or doesn't exist - possible invite trap"
                        : $"looks real ({visibleUsers} visible user{(visibleUsers == 1 ? "" : "s")})";
                    ServerBuffer.AddLine(MessageKind.System, "", $"*** Invite check: {channel} {verdict}.", null, false, visibleUsers == 0);
                }
            });
        });
        // WHO record counters are updated with Interlocked on the client's thread. Every reply
        // counts. The two named reasons count as parse failures; anything else counts as parsed,
        // and as populated when populated is true.
        observeWE(Client, (channel, nick, populated, reason) =>
        {
            Interlocked.Increment(ref _ialWhoReplies);
            if (reason is "malformed-352" or "unsupported-whox-layout")
                Interlocked.Increment(ref _ialWhoParsingFailures);
            else { Interlocked.Increment(ref _ialWhoParsed); if (populated) Interlocked.Increment(ref _ialWhoPopulated); }
            // Update per-channel status for the diagnostics panel.
            if (_ialWhoChannelStatus.TryGetValue(channel, out var ws))
                _ialWhoChannelStatus[channel] = (ws.Count + 1, ws.LastAt, reason);
        });
        // The waiting completion is removed before it is resolved, so a second end for the same
        // channel finds nothing. The completion timestamp is set only when a waiter existed.
        observeWEND(Client, channel =>
        {
            if (_backgroundChannelWhoCompletions.TryRemove(channel, out var completion))
            {
                _lastIalWhoCompletedUtc = DateTimeOffset.UtcNow;
                completion.TrySetResult(true);
            }
            var generation = CaptureLiveSessionGeneration();
            // Marshal the roster refresh to the UI thread so the ObservableCollection
            // has exactly one writer.
            DispatchIfLiveSession(generation, () =>
            {
                if (_bufferIndex.TryGetValue(channel, out var bufReconcile))
                    bufReconcile.RefreshUsers(false);
            });
        });
        // Hook arguments are built on the client's thread only when whois listeners exist.
        // Otherwise null is passed to RaiseWhoisResult.
        observeWR(Client, e =>
        {
            var generation = CaptureLiveSessionGeneration();
            var hookArgs = PluginHooks.HasWhoisListeners
                ? new object[] { Profile.Id, e.Info.Nick }
                : null;
            DispatchIfLiveSession(generation, () =>
            {
                OnWhoisResult(e);
                PluginHooks.RaiseWhoisResult(hookArgs);
            });
        });
        // Typing, away, account, host and self-away events are forwarded unchanged under the
        // live-session guard.
        observeTY(Client, e =>
        { var generation = CaptureLiveSessionGeneration(); DispatchIfLiveSession(generation, () => OnTypingReceived(e)); });
        observeAW(Client, e =>
        { var generation = CaptureLiveSessionGeneration(); DispatchIfLiveSession(generation, () => OnUserAwayChanged(e)); });
        observeAC(Client, e =>
        { var generation = CaptureLiveSessionGeneration(); DispatchIfLiveSession(generation, () => OnUserAccountChanged(e)); });
        observeUH(Client, e =>
        { var generation = CaptureLiveSessionGeneration(); DispatchIfLiveSession(generation, () => OnUserHostChanged(e)); });
        observeSA(Client, e =>
        { var generation = CaptureLiveSessionGeneration(); DispatchIfLiveSession(generation, () => OnSelfAwayChanged(e)); });
        // Errors are guarded by the connection-attempt serial rather than the live-session
        // generation, so errors raised before Connected can still be shown.
        observeER(Client, e =>
        {
            var generation = CaptureConnectionAttemptSerial();
            DispatchIfConnectionAttempt(generation, () =>
            {
                var text = e.Exception is null ? e.Message : $"{e.Message} ({FormatExceptionChain(e.Exception)})";

                // A disconnect message also records LastDisconnectReason, preferring the exception
                // chain when an exception is present.
                if (e.Message.StartsWith("You have been disconnected", StringComparison.OrdinalIgnoreCase))
                    LastDisconnectReason = e.Exception is null ? e.Message : FormatExceptionChain(e.Exception);

                if (e.Exception is null &&
                    e.Message.StartsWith("No such nick/channel:", StringComparison.OrdinalIgnoreCase))
                {
                    // The nick is the text after the prefix, trimmed: "No such nick/channel: Foo"
                    // gives "Foo".
                    var nick = e.Message["No such nick/channel:".Length..].Trim();
                    // *status is a ZNC service probe, not a human-visible target.
                    if (Client.IrcEquals(nick, "*status"))
                        return;
                    if (!string.IsNullOrWhiteSpace(nick))
                    {
                        // The folded nick is used for the manual and silent WHOIS lookups. The raw
                        // nick goes to ConsumeScriptWhois, CompleteSilentWhois,
                        // _hostLookupRequested and ClearSilentWhoisDependents. A nick with a
                        // manual WHOIS pending skips both swallowing paths and is displayed.
                        var foldedNick = Client.FoldIrcIdentifier(nick);
                        // Script probes consume their own failures.
                        if (!_manualWhoisTarget.ContainsKey(foldedNick) && ConsumeScriptWhois(nick))
                            return;
                        // Silent WHOIS path: the nick is offline or unreachable.
                        if (!_manualWhoisTarget.ContainsKey(foldedNick) && _silentWhoisNicks.Contains(foldedNick))
                        {
                            // Stop timer and remove pending entries for this nick.
                            CompleteSilentWhois(nick);
                            MarkTimedOutSilentWhois(foldedNick);
                            // Clear host lookup dedup so a later lookup can
                            // re-run the probe for this nick.
                            _hostLookupRequested.Remove(nick);
                            ClearSilentWhoisDependents(nick, markManualScanTimeout: true);
                            return;
                        }
                    }
                }
                // Server-info routing is tried first, then oper routing. Either one consuming the
                // text ends processing.
                if (TryRouteServerInfoError(text))
                    return;

                if (RouteOperLine(MessageKind.Error, "", text, DateTimeOffset.Now, false, false, false, false))
                    return;

                // Some IRC servers/services emit several identical errors in a row.
                // Do not flood the transcript with the same notice.
                if (text == _lastErrorText && DateTimeOffset.Now - _lastErrorAt < TimeSpan.FromSeconds(2))
                    return;
                _lastErrorText = text;
                _lastErrorAt = DateTimeOffset.Now;

                // Shown errors go to the buffer resolved from LastCommandBuffer.
                var errTarget = ResolveOwnedResultBuffer(LastCommandBuffer);
                errTarget.AddLine(MessageKind.Error, "", text);
            });
        });
        // The "Connected as" line needs both a current attempt serial and State being Connected
        // when it runs.
        observeREG(Client, () =>
        {
            var generation = CaptureConnectionAttemptSerial();
            DispatchIfConnectionAttempt(generation, () =>
            {
                if (State == ConnectionState.Connected)
                    ServerBuffer.AddLine(MessageKind.System, "", "Connected as " + Client.CurrentNick + ".");
            });
            // All recovery work below is bound to the live-session generation captured at
            // registration.
            var membershipGeneration = CaptureLiveSessionGeneration();
            if (Profile.ConnectViaBnc)
            {
                // Candidates are built right away from the saved profile lists, not when the 1.2
                // second delay fires.
                var recoveryCandidates = BncRecoveryCandidates.Build(
                    Profile.LastKnownBncChannels, Profile.SidebarBufferOrder, Profile.PinnedChannels, Client.IsChannelName);
                TaskReliability.Observe(RunDelayedForLiveSessionAsync(TimeSpan.FromMilliseconds(1200), membershipGeneration, () =>
                {
                    foreach (var candidate in recoveryCandidates)
                        RequestZncRecoveryNamesOnce(candidate, membershipGeneration, "Saved BNC membership verification");
                }), "Saved BNC membership verification");
            }
            // The self WHOIS reads Client.CurrentNick when it fires, 2 seconds after registration.
            TaskReliability.Observe(RunDelayedForLiveSessionAsync(TimeSpan.FromSeconds(2), membershipGeneration,
                () => StartSilentWhois(Client.CurrentNick, "Membership recovery WHOIS", membershipGeneration)), "Self membership recovery WHOIS");
            if (IsLikelyZncSession())
            {
                // A likely bouncer session gets two membership probes, at 1.2 seconds and at 10
                // seconds, each under the same generation.
                foreach (var delay in new[] { TimeSpan.FromMilliseconds(1200), TimeSpan.FromSeconds(10) })
                {
                    TaskReliability.Observe(RunDelayedForLiveSessionAsync(delay, membershipGeneration,
                        () => StartZncMembershipRecoveryProbe(membershipGeneration)), "ZNC membership recovery ListChans");
                }
            }
        });
        // A server-name change only raises ConnectedServerDisplay, under the attempt guard.
        observeSRV(Client, _ =>
        {
            var generation = CaptureConnectionAttemptSerial();
            DispatchIfConnectionAttempt(generation, () => OnPropertyChanged("ConnectedServerDisplay"));
        });
        observeNET(Client, name =>
        {
            var generation = CaptureConnectionAttemptSerial();
            DispatchIfConnectionAttempt(generation, () =>
            {
                ServerBuffer.AddLine(MessageKind.System, "", "Detected network: " + name + ".");
                // A case-insensitive match of this one network name sets IsBahamutServer. Nothing
                // in this handler ever sets it back to false.
                if (string.Equals(name, "DALnet", StringComparison.OrdinalIgnoreCase))
                    IsBahamutServer = true;
                OnPropertyChanged("NetworkDetailsName");
            });
        });
        // The stored identify message falls back to a success or failure sentence when the reply
        // text is blank. The buffer line uses e.Message as it arrived.
        observeID(Client, e =>
        {
            var generation = CaptureLiveSessionGeneration();
            DispatchIfLiveSession(generation, () =>
            {
                LastServicesIdentifyAt = DateTimeOffset.Now;
                LastServicesIdentifySuccess = e.Success;
                LastServicesIdentifyNick = e.ServicesNick;
                LastServicesIdentifyMessage = string.IsNullOrWhiteSpace(e.Message)
                    ? (e.Success ? "Authentication succeeded." : "Authentication failed.")
                    : e.Message.Trim();
                ServerBuffer.AddLine(e.Success ? MessageKind.System : MessageKind.Error, "",
                    e.Success ? "✓ Identified with " + e.ServicesNick + "." : "✗ " + e.ServicesNick + " identify failed: " + e.Message);
            });
        });
        // A failure only updates SaslHealthDisplay. A success also writes a confirmation line.
        observeSASL(Client, success =>
        {
            var generation = CaptureConnectionAttemptSerial();
            DispatchIfConnectionAttempt(generation, () =>
            {
                SaslHealthDisplay = success ? "Authenticated" : "Failed";
                if (success)
                    ServerBuffer.AddLine(MessageKind.System, "", "✓ SASL authentication succeeded.");
            });
        });
        // ShowMotd is read as each line is dispatched, so changing the setting partway through a
        // MOTD affects the remaining lines.
        observeMOTD(Client, line =>
        {
            var generation = CaptureConnectionAttemptSerial();
            DispatchIfConnectionAttempt(generation, () =>
            {
                if (AppSettings.Instance.ShowMotd)
                    ServerBuffer.AddLine(MessageKind.System, "", line);
            });
        });
        observeSI(Client, e =>
        {
            var generation = CaptureLiveSessionGeneration();
            DispatchIfLiveSession(generation, () =>
            {
                // STATS K replies are routed separately. The terminal reply completes routing on
                // both paths, so the next query of that command is routed afresh.
                if (TryRouteStatsKReply(e.Text))
                {
                    if (e.IsTerminal) CompleteServerInfoReplyRouting(e.Command);
                    return;
                }
                ResolveServerInfoReplyTarget(e.Command)
                    .AddLine(MessageKind.System, "", e.Text);
                if (e.IsTerminal) CompleteServerInfoReplyRouting(e.Command);
            });
        });

        observeCN(Client, e =>
        {
            var generation = CaptureLiveSessionGeneration();
            // The notice runs through RunExclusiveAsync on IngressGate under the key "main:cn".
            // TaskReliability.Observe reports failures under the label "Channel notice queue".
            Services.TaskReliability.Observe(Client.RunExclusiveAsync(IrcClient.IngressGate, id + ":cn", CancellationToken.None,
                () => DispatchTranscriptIfLiveSession(generation, () =>
                {
                    // Notices from our own nick are ignored, compared with OrdinalIgnoreCase
                    // rather than Client.IrcEquals.
                    if (string.Equals(e.Sender, Client.CurrentNick, StringComparison.OrdinalIgnoreCase))
                        return;
                    _dispatcher.InvokeAsync(() =>
                    {
                        // The conversation buffer is opened without activating it, and is stamped
                        // with ReceivedAt or, when that is missing, the current time.
                        var buf = OpenBufferForConversation(e.Sender, activate: false);
                        var kind = e.IsAction ? MessageKind.Action : MessageKind.Notice;
                        var recordedAt = e.ReceivedAt ?? DateTimeOffset.Now;
                        buf.AddLine(kind, e.Sender, e.Text, recordedAt);
                    });
                })), "Channel notice queue");
        });

        observeCTCP(Client, e =>
        {
            var generation = CaptureConnectionAttemptSerial();
            Services.TaskReliability.Observe(Client.RunExclusiveAsync(
                IrcClient.IngressGate, id + ":ctcp", CancellationToken.None,
                () => DispatchIfConnectionAttempt(generation, () =>
                {
                    var settings = AppSettings.Instance;
                    if (!settings.ShowCtcpInTranscript) return;
                    // The allowed types are parsed on each request, case-insensitively: "VERSION,
                    // ping" allows VERSION and PING. An empty list shows no CTCP requests at all.
                    var allowedTypes = new HashSet<string>(
                        settings.CtcpTranscriptTypes.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
                        StringComparer.OrdinalIgnoreCase);
                    if (!allowedTypes.Contains(e.Command)) return;
                    var buf = OpenBufferForConversation(e.Nick, activate: false);
                    var extra = !string.IsNullOrEmpty(e.Args) ? $" {e.Args}" : "";
                    buf.AddLine(MessageKind.Notice, e.Nick,
                        $"[CTCP] {e.Nick} {e.Command}{extra}");
                })), "CTCP queue");
            // The outside listener is invoked on the client's thread straight away, without
            // waiting for the queued transcript work.
            _onCtcpRequestReceived?.Invoke(e);
        });

        observeCTCPR(Client, e =>
        {
            var generation = CaptureConnectionAttemptSerial();
            Services.TaskReliability.Observe(Client.RunExclusiveAsync(
                IrcClient.IngressGate, id + ":ctcpr", CancellationToken.None,
                () => DispatchIfConnectionAttempt(generation, () =>
                {
                    var text = $"[CTCP] {e.Nick} {e.Command} reply: {e.Text}";
                    // Every reply is offered to oper routing, and its result is discarded. With
                    // ShowCtcpInTranscript on, the same line also goes to the sender's
                    // conversation buffer.
                    _ = RouteOperLine(MessageKind.Notice, e.Nick, text, DateTimeOffset.Now, false, false, false, false);
                    if (AppSettings.Instance.ShowCtcpInTranscript)
                    {
                        var buf = OpenBufferForConversation(e.Nick, activate: false);
                        buf.AddLine(MessageKind.Notice, e.Nick, text);
                    }
                })), "CTCP-reply queue");
            _onCtcpReplyReceived?.Invoke(e);
        });

        // ISON WATCH and MONITOR status observers.
        observeON(Client, e => { var generation = CaptureLiveSessionGeneration(); DispatchIfLiveSession(generation, () => OnNotifyStatusChanged(e.Nick, true)); });
        // Online and offline notices share OnNotifyStatusChanged and differ only in the bool
        // argument.
        observeOFF(Client, e => { var generation = CaptureLiveSessionGeneration(); DispatchIfLiveSession(generation, () => OnNotifyStatusChanged(e.Nick, false)); });
        observeML2(Client, e =>
        {
            var generation = CaptureLiveSessionGeneration();
            DispatchIfLiveSession(generation, () =>
            {
                // Entries for the current friends target go to the friends buffer; all others go
                // to the server buffer. A FriendEntry marked online is added only while the
                // friends buffer is visible.
                var display = _friendsTarget is not null &&
                    Client.IrcEquals(e.Target, _friendsTarget);
                var writeTarget = display ? (BufferViewModel)_friendsBufferIdentity : ServerBuffer;
                writeTarget.AddLine(MessageKind.System, "", $"[MONITOR] {e.Nick}");
                if (display && IsFriendsBufferVisible)
                    FriendsList.Add(new FriendEntry { Nick = e.Nick, IsOnline = true });
            });
        });
        observeMF(Client, e =>
        {
            var generation = CaptureLiveSessionGeneration();
            // The shown detail is the last space-separated token after leading colons are trimmed:
            // ":a b c" gives "c".
            DispatchIfLiveSession(generation, () =>
            ServerBuffer.AddLine(MessageKind.Error, "", $"[MONITOR] List full — {e.RawLine.TrimStart(':').Split(' ')[^1]}"));
        });
        observeMU(Client, e =>
        {
            var generation = CaptureLiveSessionGeneration();
            // The usage line shows the whole raw line in brackets, with leading colons trimmed.
            DispatchIfLiveSession(generation, () =>
            ServerBuffer.AddLine(MessageKind.System, "", $"*** MONITOR usage: [{e.RawLine.TrimStart(':')}]"));
        });

        // The first rule flagged IsGeneralConfirmation supplies the auto-join general channel.
        // With no such rule, _autoJoinGeneral becomes the empty string.
        var generalFirst = ChannelManager.Rules.FirstOrDefault(r => r.IsGeneralConfirmation);
        _autoJoinGeneral = generalFirst?.Channel ?? "";
    }

}
