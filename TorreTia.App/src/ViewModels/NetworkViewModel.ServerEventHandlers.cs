/*
 * Turns server events for one network session into lines in the right buffers. These events are
 * CTCP replies and requests, DCC send and chat offers, invites, wallops, MONITOR transitions, lag
 * samples, user-mode changes and services detection. Most handlers drop senders on the full or
 * private ignore lists first, and several call MaybeRelieveTransientTrackerPressure before doing
 * any work. Outstanding CTCP requests live in dictionaries keyed by nick and command, and a reply
 * uses up its entries. Helper methods close, insert and restore buffers, pick the operator-traffic
 * destination, and format WHOIS channel entries, while delayed work carries a session generation
 * value.
 */
using System.Windows.Threading;
using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.ViewModels;

public sealed partial class NetworkViewModel : ViewModelBase {
    /// <summary>
    /// Three possible outcomes of waiting for a manual bad-channel WHOIS: it completed, it timed
    /// out, or it was cancelled.
    /// </summary>
    private enum ManualBadChannelWhoisWaitResult {
        Completed,
        TimedOut,
        Cancelled,
    }

    /// <summary>
    /// Sends the reply to the buffer recorded when the request was sent; if none was recorded, it
    /// goes to the sender's indexed buffer, and failing that buf is null. ResolveOwnedResultBuffer
    /// then picks the final destination.
    /// </summary>
    private void HandleCtcpReply(CtcpReplyEventArgs e) {
        if (MatchesFullIgnore(e.Nick) || MatchesPrivateIgnore(e.Nick)) return;
        var requestKey = BuildCtcpRequestKey(e.Nick, e.Command);
        BufferViewModel? buf = _ctcpTarget.TryGetValue(requestKey, out var recorded) ? recorded : _bufferIndex.TryGetValue(e.Nick, out var q) ? q : null;
        // Removing both entries makes each request key one-shot, so a second reply for the same
        // nick and command falls back to the sender's buffer.
        _ctcpTarget.Remove(requestKey);
        _ctcpRequestTokens.Remove(requestKey);

        var text = e.Text;
        // CTCP PING reply: if we sent a ping for this request, replace the
        // echoed value with the computed latency; otherwise leave the reply
        // as-is.
        if (e.Command.Equals("PING", StringComparison.OrdinalIgnoreCase)) {
            // Remove with out reads and clears the start time in one step. Example: if the PING
            // was sent 250 ms before the reply arrives, the text becomes "250 ms". Math.Max turns
            // a negative difference into 0.
            if (_ctcpPingStarted.Remove(requestKey, out var sentAt)) {
                var ms = (DateTimeOffset.UtcNow - sentAt).TotalMilliseconds;
                text = $"{Math.Max(0, ms):F0} ms";
            } else if (string.IsNullOrWhiteSpace(text)) {
                text = "received (latency unavailable)";
            }
        }

        var destination = ResolveOwnedResultBuffer(buf);
        destination.AddLine(MessageKind.System, "", $"*** CTCP {e.Command} reply from {e.Nick}: {text}");
    }

    /// <summary>
    /// A non-null Target marks a request sent to a target rather than privately. The target's
    /// buffer is used only when the index holds it as a Channel; otherwise the line goes to the
    /// server buffer.
    /// </summary>
    private void HandleCtcpRequest(CtcpRequestEventArgs e) {
        MaybeRelieveTransientTrackerPressure();
        if (MatchesFullIgnore(e.Nick) || MatchesPrivateIgnore(e.Nick)) return;
        if (e.Target != null) {
            var receiveTarget = _bufferIndex.TryGetValue(e.Target, out var recordedTarget) && recordedTarget.Kind == BufferKind.Channel;
            var buf = receiveTarget && recordedTarget != null ? recordedTarget : ServerBuffer;
            buf.AddLine(MessageKind.System, "", $"*** {e.Nick} sent a CTCP {e.Command} request to {e.Target}{(string.IsNullOrEmpty(e.Args) ? "" : " " + e.Args)}");
            // Channel checks run only for a real channel buffer and only when another user sent
            // the request, so our own channel CTCPs never count against us.
            if (receiveTarget && !Client.IrcEquals(e.Nick, Client.CurrentNick)) {
                CheckCtcpChannelRequest(e.Target, e.Nick, e.Command, buf);
                CheckCtcpAbuseProtection(e.Target, e.Nick, e.Command, buf, false, e.Args);
            }
        } else {
            // Private requests go to the sender's indexed buffer or to the server buffer.
            // WasAnswered picks between the "answered" text and the "unknown request" text.
            var buf = _bufferIndex.TryGetValue(e.Nick, out var q) ? q : ServerBuffer;
            var kind = e.WasAnswered ? $"*** {e.Nick} requested CTCP {e.Command} from you (answered)." : $"*** {e.Nick} sent an unknown CTCP request: {e.Command}{(string.IsNullOrEmpty(e.Args) ? "" : " " + e.Args)}";
            buf.AddLine(MessageKind.System, "", kind);
            // Rate-limit private CTCP requests.
            CheckCtcpFlood(e.Nick);
        }
    }

    /// <summary>
    /// Drops ignored or flooding peers (CheckDccFlood returning true), then applies the
    /// DccSendPolicy decision. An accepted offer is only announced and passed to
    /// NotificationCenter, and no connection is made here.
    /// </summary>
    private void HandleDccOffer(DccOffer offer) {
        MaybeRelieveTransientTrackerPressure();
        if (MatchesFullIgnore(offer.PeerNick) || MatchesPrivateIgnore(offer.PeerNick)) return;
        if (CheckDccFlood(offer.PeerNick)) return;
        var ops = OperMonitorBuffer;
        // The monitor buffer is made visible before the policy check, so both rejections and
        // pending offers appear.
        EnsureOperMonitorBufferVisible();
        var decision = GetIncomingDccDecision(AppSettings.Instance.DccSendPolicy, offer.PeerNick);
        if (!decision.Accept) {
            ops.AddLine(MessageKind.System, "", $"*** DCC SEND from {offer.PeerNick} was automatically rejected ({decision.Reason}).");
            return;
        }
        ops.AddLine(MessageKind.System, "",
            $"*** {offer.PeerNick} wants to send you a file: {offer.FileName} ({FormatFileSize(offer.FileSize)}). Waiting for your acceptance before any DCC connection starts.",
            notifyWorthy: true);
        NotificationCenter.RequestDccOffer(this, offer);
    }

    /// <summary>
    /// Follows the same gate order as HandleDccOffer, but consults DccChatPolicy and raises a chat
    /// offer request.
    /// </summary>
    private void HandleDccChatOffer(DccChatOffer offer) {
        MaybeRelieveTransientTrackerPressure();
        if (MatchesFullIgnore(offer.PeerNick) || MatchesPrivateIgnore(offer.PeerNick)) return;
        if (CheckDccFlood(offer.PeerNick)) return;
        var ops = OperMonitorBuffer;
        EnsureOperMonitorBufferVisible();
        var decision = GetIncomingDccDecision(AppSettings.Instance.DccChatPolicy, offer.PeerNick);
        if (!decision.Accept) {
            ops.AddLine(MessageKind.System, "", $"*** DCC CHAT from {offer.PeerNick} was automatically rejected ({decision.Reason}).");
            return;
        }
        ops.AddLine(MessageKind.System, "", $"*** {offer.PeerNick} wants to start a DCC Chat with you. Waiting for your acceptance before any DCC connection starts.", notifyWorthy: true);
        NotificationCenter.RequestDccChatOffer(this, offer);
    }

    private void HandleInvite(string fromNick, string channel) {
        MaybeRelieveTransientTrackerPressure();
        // The global invite pattern list is checked after the per-user ignores, so either one
        // suppresses the invite.
        if (MatchesFullIgnore(fromNick) || MatchesPrivateIgnore(fromNick)) return;
        // Suppress invites from anyone matching the global ignore
        // patterns. The user has explicitly blocked these senders.
        if (MatchesIgnorePattern(AppSettings.Instance.GlobalIgnoredInviteNicks, fromNick)) return;
        // These three fields are overwritten on each invite, so only the most recent one is kept
        // for the F6/F8 shortcuts named in the message.
        _lastInviteChannel = channel;
        _lastInviteNick = fromNick;
        _lastInviteAt = DateTimeOffset.Now;
        ServerBuffer.AddLine(MessageKind.System, "",
            $"*** {fromNick} invited you to {channel}. F6 joins; F8 ignores future invites from {fromNick}.",
            notifyWorthy: true);
        // Verify the invite as soon as it is observed, when enabled.
        if (AppSettings.Instance.VerifyInvitedChannels)
            VerifyInvite(channel, fromNick);
    }

    private void HandleWallops(string from, string message) {
        var text = $"*** WALLOPS from {from}: {message}";
        // Fall back to the server buffer when the line is not routed.
        if (!RouteOperLine(MessageKind.System, from, text, DateTimeOffset.Now, false, true, false, false)) {
            ServerBuffer.AddLine(MessageKind.System, "", text);
        }
    }

    /// <summary>
    /// Both MONITOR events share HandleMonitorTransition and differ only in the online flag.
    /// </summary>
    private void HandleMonitorOnline(IReadOnlyList<string> nicks) => HandleMonitorTransition(nicks, true);

    private void HandleMonitorOffline(IReadOnlyList<string> nicks) => HandleMonitorTransition(nicks, false);

    private Task SendIsonPollAsync(HashSet<string> poll) => Client.IsonAsync(poll);

    private void HandleLagUpdated(TimeSpan lag) {
        LastLag = lag;
        // Rounds to whole milliseconds and clamps at 0 before recording the history sample.
        var ms = Math.Max(0, (int)Math.Round(lag.TotalMilliseconds));
        AddConnectionQualityHistory(ConnectionQualityLabel, ms, "Latency sample");
        var s = TorreTia.App.Services.AppSettings.Instance;
        // Notify when the latency crosses a threshold instead of writing
        // every PING sample into the buffer. Each warning is shown once
        // until the latency drops below both thresholds again.
        if (lag.TotalSeconds >= s.SelfLagWarnSeconds2) {
            if (!_lagWarnedLevel2) {
                _lagWarnedLevel2 = true;
                ServerBuffer.AddLine(MessageKind.System, "",
                    $"*** Lag warning: {lag.TotalSeconds:0.#}s (2nd threshold, {s.SelfLagWarnSeconds2}s+).", notifyWorthy: true);
            }
        }
        else if (lag.TotalSeconds >= s.SelfLagWarnSeconds1) {
            if (!_lagWarnedLevel1) {
                _lagWarnedLevel1 = true;
                ServerBuffer.AddLine(MessageKind.System, "",
                    $"*** Lag warning: {lag.TotalSeconds:0.#}s (1st threshold, {s.SelfLagWarnSeconds1}s+).", notifyWorthy: true);
            }
        }
        else {
            // Below both thresholds: reset both flags so the next
            // crossing of either threshold notifies again.
            _lagWarnedLevel1 = false;
            _lagWarnedLevel2 = false;
        }
    }

    private void HandleUserModesChanged(string summary) {
        UserModesDisplay = summary;
        var isOper = Client.IsOper;
        // The oper change is announced only while Connected and only when it differs from the last
        // observed value, which is stored on every call. A status seen during connection setup is
        // therefore recorded without a message.
        if (State == ConnectionState.Connected && isOper != _lastObservedOperStatus) {
            ServerBuffer.AddLine(MessageKind.System, "", isOper
                ? "*** IRC operator status confirmed (+o). Operator traffic routing is active."
                : "*** IRC operator status removed (-o). Operator traffic routing is paused until +o is confirmed again.");
        }
        _lastObservedOperStatus = isOper;
    }

    /// <summary>
    /// The display prefers the detected software name, then the raw version text, then a fixed
    /// "Unknown" text. A silent WHOIS of the services nick follows only when the effective
    /// convention names one.
    /// </summary>
    private void HandleServicesSoftwareDetected(string? software, string? versionText, long generation) {
        if (software != null) {
            ServicesSoftwareDisplay = software;
            ServerBuffer.AddLine(MessageKind.System, "", $"*** Detected services software: {software}.");
        } else if (!string.IsNullOrEmpty(versionText)) {
            ServicesSoftwareDisplay = versionText;
        } else {
            ServicesSoftwareDisplay = "Unknown (no reply)";
        }
        var servicesNick = EffectiveServicesConvention()?.ServicesNick;
        if (string.IsNullOrEmpty(servicesNick)) return;
        _pendingServicesHostLookup = servicesNick;
        // The token tells this lookup apart from later ones, so an older timeout cannot clear a
        // newer pending lookup.
        var servicesLookupToken = NextOneShotRequestToken();
        _pendingServicesHostLookupToken = servicesLookupToken;
        // Drop the pending lookup if no WHOIS answer arrives in time.
        TaskReliability.Observe(RunDelayedForLiveSessionAsync(TimeSpan.FromSeconds(15), generation, () => {
            // The timeout clears the pending state only when both the token and the nick still
            // match this request.
            if (_pendingServicesHostLookupToken != servicesLookupToken) return;
            if (!Client.IrcEquals(_pendingServicesHostLookup, servicesNick)) return;
            _pendingServicesHostLookup = null;
            _pendingServicesHostLookupToken = 0;
        }), "Services WHOIS timeout");
        StartSilentWhois(servicesNick, "Services WHOIS", generation);
    }

    private void AppendAwayLogLine(string nick, string text) {
        EnsureBufferVisible(AwayLogBuffer);
        AwayLogBuffer.AddLine(MessageKind.Chat, nick, text);
    }

    /// <summary>
    /// The comparison is strict, so an age exactly equal to window counts as inside.
    /// </summary>
    private static bool IsOutsideWindow(DateTimeOffset t, DateTimeOffset now, TimeSpan window) => now - t > window;

    private void CloseBufferNow(BufferViewModel buf) {
        // The active state and the index are captured before the buffer is removed, because the
        // neighbour choice below depends on the old position.
        var wasActive = ReferenceEquals(ActiveBufferTracker.Current, buf);
        var index = Buffers.IndexOf(buf);
        RecentlyClosedTracker.Record(this, buf.Name, buf.Kind);
        if (buf.Kind == BufferKind.Query && !IsRawDebugBuffer(buf)) RememberClosedPm(buf.Name);
        if (ReferenceEquals(LastCommandBuffer, buf)) LastCommandBuffer = null;
        buf.PropertyChanged -= BufferUnreadPropertyChanged;
        RemovePendingReferencesForBuffer(buf);
        if (buf.Kind == BufferKind.Channel) RemoveProtectionStateForChannel(buf.Name);
        // Reusable utility buffers are neither retired nor removed from the index, so
        // InsertUtilityBuffer can add the same instance again later.
        if (!BufferRoutingService.IsReusableUtilityBuffer(buf.Kind)) buf.Retire();
        Buffers.Remove(buf);
        if (!BufferRoutingService.IsReusableUtilityBuffer(buf.Kind)) _bufferIndex.TryRemove(buf.Name, out _);
        if (!wasActive) return;
        // Activate the neighbour of the closed buffer, or the server buffer.
        BufferViewModel? next = null;
        // Example: closing the active B in [A,B,C] (index 1) leaves [A,C] and activates A. Closing
        // A at index 0 activates the buffer that moved into slot 0. An index of -1 or an empty
        // list falls back to ServerBuffer.
        if (index >= 0) {
            if (index > 0 && index - 1 < Buffers.Count) next = Buffers[index - 1];
            else if (index < Buffers.Count) next = Buffers[index];
        }
        NotificationCenter.RequestActivation(next ?? ServerBuffer);
    }

    private void InsertUtilityBuffer(BufferViewModel buf) {
        if (Buffers.Contains(buf)) return;
        var rank = BufferRoutingService.UtilityOrder(buf.Kind);
        // TakeWhile counts the leading run of buffers ranked at or below this one. Example: with
        // ranks [0,1,1,3], a rank 1 buffer is inserted at index 3, after its equals.
        var index = Buffers.TakeWhile(b => BufferRoutingService.UtilityOrder(b.Kind) <= rank).Count();
        Buffers.Insert(index, buf);
    }

    private BufferViewModel SelectOperBuffer(OperatorTrafficCategory category, AppSettings settings) {
        // A separate wallops window takes precedence over category splitting, and with splitting
        // off every other category goes to the oper log.
        if (category == OperatorTrafficCategory.Wallops && settings.SeparateWallopsWindow) return WallopsBuffer;
        if (!settings.SplitOperLogByCategory) return OperLogBuffer;
        return category switch {
            OperatorTrafficCategory.Connect => OperConnectionsBuffer,
            OperatorTrafficCategory.KillBan => OperMonitorBuffer,
            OperatorTrafficCategory.Wallops => OperCommunicationsBuffer,
            OperatorTrafficCategory.Communications => OperCommunicationsBuffer,
            OperatorTrafficCategory.Spy => OperCommunicationsBuffer,
            _ => OperLogBuffer,
        };
    }

    private void AppendOperLine(OperatorTrafficCategory category, AppSettings settings, MessageKind kind, string sender, string text,
        DateTimeOffset timestamp, bool isHistorical, bool senderIsUser) {
        var target = SelectOperBuffer(category, settings);
        // The chosen buffer is made visible before the line is added, which keeps a hidden utility
        // buffer from receiving text unseen.
        if (ReferenceEquals(target, OperConnectionsBuffer)) EnsureOperConnectionsBufferVisible();
        else if (ReferenceEquals(target, OperMonitorBuffer)) EnsureOperMonitorBufferVisible();
        else if (ReferenceEquals(target, OperCommunicationsBuffer)) EnsureOperCommunicationsBufferVisible();
        else if (ReferenceEquals(target, WallopsBuffer)) EnsureWallopsBufferVisible();
        else EnsureOperLogBufferVisible();
        target.AddLine(kind, sender, text, timestamp, isHistorical, false, null, null, null, senderIsUser);
    }

    /// <summary>
    /// Matches a pending K-line with the same IP from the current live session whose timestamp lies
    /// within 5 seconds either way of the given time, because Duration makes the difference
    /// absolute.
    /// </summary>
    private bool IsRecentGenericKlineForIp(PendingGenericKline x, string excludedIp, DateTimeOffset timestamp) =>
        x.Ip == excludedIp && x.Generation == CurrentLiveSessionGeneration &&
        (timestamp - x.Timestamp).Duration() <= TimeSpan.FromSeconds(5);

    private static bool IsFromOtherGeneration(PendingGenericKline x, long generation) => x.Generation != generation;

    private void QueueGenericKlineFlush(Guid id, long generation) {
        // Nothing is queued once dispatcher shutdown has begun. Background priority lets the flush
        // run after higher-priority dispatcher work.
        if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished) return;
        _dispatcher.BeginInvoke(new Action(() => FlushPendingGenericKline(id, generation)), DispatcherPriority.Background);
    }

    private static void DeliverNotice(IReadOnlyList<NoticeDeliveryPlanner.Delivery<BufferViewModel>> deliveries, MessageKind kind,
        string displaySender, string text, DateTimeOffset timestamp, bool isHistorical, bool notifyWorthy) {
        // Only a destination with OwnsAttention may carry notifyWorthy, and the negation of
        // OwnsAttention is passed as the final AddLine argument.
        foreach (var delivery in deliveries) {
            delivery.Destination.AddLine(kind, displaySender, text, timestamp, isHistorical, notifyWorthy && delivery.OwnsAttention,
                null, null, null, true, null, null, null, null, null, !delivery.OwnsAttention);
        }
    }

    private void RestoreBuffer(BufferViewModel candidate, BufferKind kind) {
        // Skipped when this view model or the candidate is retired, or when the candidate is
        // already listed. Channels and queries trigger a deferred sort rather than being placed in
        // order here.
        if (_isRetired || candidate.IsRetired) return;
        if (Buffers.Contains(candidate)) return;
        Buffers.Add(candidate);
        if (kind is BufferKind.Channel or BufferKind.Query) ScheduleRestoredChannelSort();
    }

    private void StartWhoisLocationEnrichment(bool shouldEnrichWhoisLocation, WhoisInfo info, long locationGeneration, BufferViewModel locationDisplayBuffer) {
        if (!shouldEnrichWhoisLocation) return;
        TaskReliability.Observe(EnrichWhoisLocationAsync(info, locationGeneration, locationDisplayBuffer), "WHOIS location lookup");
    }

    private string FormatWhoisChannel(WhoisInfo info, string raw) {
        var channel = Client.NormalizeMembershipChannel(raw);
        // With the setting on, a rank known from local channel state wins. Otherwise the raw
        // entry's first character is kept if it is a prefix mode symbol. Example: for raw "@#chan"
        // with no known rank, and '@' among PrefixModeSymbols, the result is "@#chan".
        if (!AppSettings.Instance.ShowSharedChannelPrivileges) return channel;
        var rank = GetRankSymbol(channel, info.Nick);
        if (rank.HasValue) return $"{rank.Value}{channel}";
        var prefixLength = raw.Length - channel.Length;
        var prefixes = Client.PrefixModeSymbols;
        if (prefixLength > 0 && prefixLength <= raw.Length && prefixes.IndexOf(raw[0]) >= 0) return $"{raw[0]}{channel}";
        return channel;
    }

    private Task RequestNamesAsync(string channel) => Client.SendRawAsync("NAMES " + channel);

    private bool IsChannelBufferNamed(BufferViewModel b, string channelName) =>
        b.Kind == BufferKind.Channel && Client.IrcEquals(b.Name, channelName);

    /// <summary>
    /// Blank entries never count as unmatched, and other entries are normalized before the
    /// comparison.
    /// </summary>
    private bool IsUnmatchedWhoisChannel(string c, string channel) =>
        !string.IsNullOrWhiteSpace(c) && !WhoisChannelEntryMatches(Client.NormalizeMembershipChannel(c), channel);

    /// <summary>
    /// Returns true when any wildcard pattern in the bad-channel list matches the channel name.
    /// </summary>
    private static bool IsCensoredChannel(CensorProtectionSettings censorSettings, string c) =>
        censorSettings.BadChannels.Channels.Any(pattern => MatchesWildcardPattern(pattern, c));
}
