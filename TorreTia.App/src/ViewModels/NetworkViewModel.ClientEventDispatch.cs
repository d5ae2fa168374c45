/*
 * Handles events raised by the IRC client and turns them into buffer lines, notifications and
 * state updates. Nearly every handler first captures the live-session generation on the raising
 * thread. It then passes that generation and its work to DispatchIfLiveSession, so the queued work
 * stays tied to the session that produced the event. Inside the work, senders are screened against
 * the ignore lists first. Each item then goes through an ordered chain of routers, and the first
 * router that claims it wins. What none claims falls back to the last command's result buffer, the
 * server buffer or the oper buffers. Shared maps for pending CTCP requests, invite checks and
 * silent WHOIS lookups are updated in step with that routing. Many handlers are thin wrappers that
 * forward to same-named methods of this class with the captured generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using TorreTia.Core;
using TorreTia.App.Services;

namespace TorreTia.App.ViewModels;

public sealed partial class NetworkViewModel : ViewModelBase
{
    private void OnNumericReceived(UnhandledNumericEventArgs e)
    {
        // The generation is read here, when the event fires, not later when the dispatcher runs
        // the lambda, so the work is tagged with the session that raised it.
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () =>
        {
            if (TryRouteUnhandledNumeric(e))
                return;

            // Numerics no router claimed are written to the log on a thread-pool task rather than
            // in the dispatcher callback. The task is handed to TaskReliability.Observe with a
            // label instead of being awaited.
            TaskReliability.Observe(Task.Run(() => UnhandledNumericLogService.Write(Profile.Name, e)), "Unhandled IRC numeric log");
        }, DispatcherPriority.Normal);
    }

    private void OnRawMessageReceived(string line)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () =>
        {
            // The order matters: WHOWAS, legacy server-info and STATS k replies are tried before
            // the general oper routing below, which would otherwise take these lines.
            if (TryRouteWhowasReply(line)) return;
            if (TryRouteLegacyServerInfoReply(line)) return;
            if (TryRouteStatsKReply(line)) return;

            // Anything not claimed above is routed like other IRCop output; if the
            // oper routing does not take it, it goes to the buffer of the last command.
            if (!RouteOperLine(MessageKind.System, "", line, DateTimeOffset.Now,
                false, true, false, false))
            {
                // Only lines that neither a specific router nor the oper routing claimed reach the
                // result buffer of the last command.
                var target = ResolveOwnedResultBuffer(LastCommandBuffer);
                target.AddLine(MessageKind.System, "", line);
            }
        }, DispatcherPriority.Normal);
    }

    private void OnCtcpReplyReceived(CtcpReplyEventArgs e)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () =>
        {
            // Replies from ignored nicks are dropped before the pending-request maps are touched,
            // so their entries stay in _ctcpTarget and _ctcpRequestTokens.
            if (MatchesFullIgnore(e.Nick) || MatchesPrivateIgnore(e.Nick)) return;

            // The key pairs the nick with the CTCP command. The reply goes to the buffer stored
            // when the request was sent, else to an indexed buffer named after the nick, else null
            // for ResolveOwnedResultBuffer to settle.
            var replyTargetKey = BuildCtcpRequestKey(e.Nick, e.Command);
            BufferViewModel? replyBuf = _ctcpTarget.TryGetValue(replyTargetKey, out var cb)
                ? cb
                : _bufferIndex.TryGetValue(e.Nick, out var pm) ? pm : null;
            // Both entries are removed on the first reply, so a second reply for the same nick and
            // command falls back to the nick's buffer.
            _ctcpTarget.Remove(replyTargetKey);
            _ctcpRequestTokens.Remove(replyTargetKey);
            var text = e.Text;
            if (e.Command.Equals("PING", StringComparison.OrdinalIgnoreCase))
            {
                // PING latency comes from the stored start time, not from the peer's text.
                // Math.Max clamps a negative span to 0, and F0 rounds, so 250.6 ms elapsed prints
                // "251 ms". Without a start time, the peer's text is kept unless it is blank.
                if (_ctcpPingStarted.Remove(replyTargetKey, out var started))
                    text = $"{Math.Max(0, (DateTimeOffset.UtcNow - started).TotalMilliseconds):F0} ms";
                else if (string.IsNullOrWhiteSpace(text))
                    text = "received (latency unavailable)";
            }

            var buf = ResolveOwnedResultBuffer(replyBuf);
            buf.AddLine(MessageKind.System, "", $"*** CTCP {e.Command} reply from {e.Nick}: {text}");
        }, DispatcherPriority.Normal);
    }

    private void OnCtcpRequestReceived(CtcpRequestEventArgs e)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () =>
        {
            // This runs before the ignore check, so ignored senders still trigger it.
            MaybeRelieveTransientTrackerPressure();
            if (MatchesFullIgnore(e.Nick) || MatchesPrivateIgnore(e.Nick))
                return;

            if (e.Target is not null)
            {
                // A target counts as a channel only if a buffer is indexed under that name and has
                // Channel kind. Any other target's notice goes to the server buffer.
                var isChannelTarget = _bufferIndex.TryGetValue(e.Target, out var ch)
                    && ch.Kind == BufferKind.Channel;
                var buf = isChannelTarget && ch is not null ? ch : ServerBuffer;
                buf.AddLine(MessageKind.System, "", $"*** {e.Nick} sent a CTCP {e.Command} request to {e.Target}{(string.IsNullOrEmpty(e.Args) ? "" : " " + e.Args)}");
                // Requests from our own nick are shown but never fed to the channel protection
                // checks.
                if (isChannelTarget && !Client.IrcEquals(e.Nick, Client.CurrentNick))
                {
                    CheckCtcpChannelRequest(e.Target, e.Nick, e.Command, buf);
                    // Channel CTCP is inbound protection evidence even when it is not a channel-flood
                    // event.
                    CheckCtcpAbuseProtection(e.Target, e.Nick, e.Command, buf, isAction: false, args: e.Args);
                }
                // Targeted requests stop here, so CheckCtcpFlood below only counts CTCP sent
                // directly to us.
                return;
            }

            var pmBuf = _bufferIndex.TryGetValue(e.Nick, out var pm) ? pm : ServerBuffer;
            // Answered requests get a short note. Unanswered ones also show their arguments, when
            // there are any.
            var status = e.WasAnswered
                ? $"*** {e.Nick} requested CTCP {e.Command} from you (answered)."
                : $"*** {e.Nick} sent an unknown CTCP request: {e.Command}{(string.IsNullOrEmpty(e.Args) ? "" : " " + e.Args)}";
            pmBuf.AddLine(MessageKind.System, "", status);
            CheckCtcpFlood(e.Nick);
        }, DispatcherPriority.Normal);
    }

    // ===================================================================
    //  DCC SEND handler (receiver side)
    // ===================================================================

    private void OnDccOfferReceived(DccOffer offer)
    {
        // Ignore passive responses - those are handled silently by the client.
        if (offer.IsPassiveResponse) return;
        // Passive responses are filtered before any session capture or dispatch takes place.
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () =>
        {
            MaybeRelieveTransientTrackerPressure();
            if (MatchesFullIgnore(offer.PeerNick) || MatchesPrivateIgnore(offer.PeerNick))
                return;
            // Flood check - may kill the connection.
            if (CheckDccFlood(offer.PeerNick))
                return;

            var monitor = OperMonitorBuffer;
            EnsureOperMonitorBufferVisible();
            // The policy result is a pair: Item1 says whether the offer may go to the user, and
            // Item2 holds the reason shown when it may not.
            var automaticDecision = GetIncomingDccDecision(
                AppSettings.Instance.DccSendPolicy, offer.PeerNick);
            if (!automaticDecision.Item1)
            {
                monitor.AddLine(MessageKind.System, "",
                    $"*** DCC SEND from {offer.PeerNick} was automatically rejected ({automaticDecision.Item2}).");
                return;
            }

            monitor.AddLine(MessageKind.System, "",
                $"*** {offer.PeerNick} wants to send you a file: {offer.FileName} ({FormatFileSize(offer.FileSize)}). " +
                "Waiting for your acceptance before any DCC connection starts.",
                notify: true);
            // Only SEND offers passed on to NotificationCenter are counted. Rejected offers and
            // DCC CHAT offers leave _dccOffersRequestedThisSession unchanged.
            _dccOffersRequestedThisSession++;
            NotificationCenter.RequestDccOffer(this, offer);
        }, DispatcherPriority.Normal);
    }

    /// <summary>
    /// Chat offers follow the SEND path (ignore lists, flood check, policy, monitor line,
    /// notification), but without the passive-response filter or the offer counter.
    /// </summary>
    private void OnDccChatOfferReceived(DccChatOffer offer)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () =>
        {
            MaybeRelieveTransientTrackerPressure();
            if (MatchesFullIgnore(offer.PeerNick) || MatchesPrivateIgnore(offer.PeerNick))
                return;
            if (CheckDccFlood(offer.PeerNick))
                return;

            var monitor = OperMonitorBuffer;
            EnsureOperMonitorBufferVisible();
            var automaticDecision = GetIncomingDccDecision(
                AppSettings.Instance.DccChatPolicy, offer.PeerNick);
            if (!automaticDecision.Item1)
            {
                monitor.AddLine(MessageKind.System, "",
                    $"*** DCC CHAT from {offer.PeerNick} was automatically rejected ({automaticDecision.Item2}).");
                return;
            }

            monitor.AddLine(MessageKind.System, "",
                $"*** {offer.PeerNick} wants to start a DCC Chat with you. " +
                "Waiting for your acceptance before any DCC connection starts.",
                notify: true);
            NotificationCenter.RequestDccChatOffer(this, offer);
        }, DispatcherPriority.Normal);
    }

    private void OnInviteReceived((string Nick, string Channel) e)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () =>
        {
            MaybeRelieveTransientTrackerPressure();
            // F8 hard-ignore (or /ignore pattern) - drop silently, no banner, no auto-join.
            if (MatchesFullIgnore(e.Nick)
                || MatchesPrivateIgnore(e.Nick)
                || MatchesIgnorePattern(AppSettings.Instance.GlobalIgnoredInviteNicks, e.Nick))
                return;

            // The last invite is stored only after screening, so an ignored invite cannot replace
            // the target that the F6 action in the banner refers to.
            _lastInviteChannel = e.Channel;
            _lastInviteNick = e.Nick;
            _lastInviteAt = DateTimeOffset.Now;

            ServerBuffer.AddLine(MessageKind.System, "",
                $"*** {e.Nick} invited you to {e.Channel}. F6 joins; F8 ignores future invites from {e.Nick}.",
                notify: true);

            // The verdict for a verified invite is reported later by OnUserListChanged, for
            // channels found in _pendingInviteVerifications.
            if (AppSettings.Instance.VerifyInvitedChannels)
                VerifyInvite(e.Channel, e.Nick);
        }, DispatcherPriority.Normal);
    }

    private void OnWallopsReceived((string From, string Text) e)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () =>
        {
            var line = $"*** WALLOPS from {e.From}: {e.Text}";
            // WALLOPS is an operator message channel, so route it like any other
            // IRCop notice.
            if (!RouteOperLine(MessageKind.System, e.From, line, DateTimeOffset.Now,
                false, true, false, false))
            {
                // Unlike the raw-line fallback, unrouted WALLOPS go to the server buffer with an
                // empty sender.
                ServerBuffer.AddLine(MessageKind.System, "", line);
            }
        }, DispatcherPriority.Normal);
    }

    private void OnIsonResultReceived(IsonResultEventArgs e)
    {
        // ISON results are passed straight to OnIsonResult with the generation, not through
        // DispatchIfLiveSession here.
        OnIsonResult(e, CaptureLiveSessionGeneration());
    }

    private void OnMonitorOnline(IReadOnlyList<string> nicks)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        // Online and offline notifications share HandleMonitorTransition, and the bool tells them
        // apart.
        DispatchIfLiveSession(dispatchSession, () => HandleMonitorTransition(nicks, true),
            DispatcherPriority.Normal);
    }

    private void OnMonitorOffline(IReadOnlyList<string> nicks)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () => HandleMonitorTransition(nicks, false),
            DispatcherPriority.Normal);
    }

    private void OnConnected()
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        // Activating the watch list is queued like any other event, so it runs only through the
        // same live-session dispatch.
        DispatchIfLiveSession(dispatchSession, ActivateWatchList, DispatcherPriority.Normal);
    }

    private void OnDetectedNetworkChanged(string name)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () =>
        {
            ServerBuffer.AddLine(MessageKind.System, "",
                $"Detected network: {name}.");

            // DALnet's servers are Bahamut-derived.
            if (string.Equals(name, "DALnet", StringComparison.OrdinalIgnoreCase))
                IsBahamutServer = true;

            // NetworkDetailsName is raised explicitly so that bindings re-read it after the
            // network name changes.
            OnPropertyChanged(nameof(NetworkDetailsName));
        });
    }

    private void OnServicesIdentifyResult(ServicesIdentifyEventArgs e)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () =>
        {
            LastServicesIdentifyAt = DateTimeOffset.Now;
            LastServicesIdentifySuccess = e.Success;
            LastServicesIdentifyNick = e.ServicesNick;
            // A blank server message is replaced with a default text. The stored message is
            // trimmed, but the failure line below prints e.Message as received.
            LastServicesIdentifyMessage = string.IsNullOrWhiteSpace(e.Message)
                ? e.Success ? "Authentication succeeded." : "Authentication failed."
                : e.Message.Trim();
            ServerBuffer.AddLine(
                e.Success ? MessageKind.System : MessageKind.Error, "",
                e.Success
                    ? $"✓ Identified with {e.ServicesNick}."
                    : $"✗ {e.ServicesNick} identify failed: {e.Message}");
        }, DispatcherPriority.Normal);
    }

    private void OnSaslCompleted(bool success)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () =>
        {
            // A failed SASL exchange only changes the health display; only success writes a line
            // to the server buffer.
            SaslHealthDisplay = success ? "Authenticated" : "Failed";
            if (success)
                ServerBuffer.AddLine(MessageKind.System, "",
                    "✓ SASL authentication succeeded.");
        });
    }

    private void OnRawMessageUnknown(string line)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () =>
        {
            // Unclaimed lines only reach the server buffer when MOTD display is on.
            if (AppSettings.Instance.ShowMotd)
                ServerBuffer.AddLine(MessageKind.System, "", line);
        });
    }

    private void OnServerInfoQueryLineReceived(ServerInfoQueryLineEventArgs e) =>
        DispatchIfLiveSession(CaptureLiveSessionGeneration(), () =>
        {
            // STATS k lines take precedence. A terminal line still completes the server-info
            // routing even when that router claimed it, so the pending query is closed on both
            // paths.
            if (TryRouteStatsKReply(e.Text))
            {
                if (e.IsTerminal)
                    CompleteServerInfoReplyRouting(e.Command);
                return;
            }

            // Lines not claimed by the STATS k router go to the buffer that
            // ResolveServerInfoReplyTarget picks for this command.
            var target = ResolveServerInfoReplyTarget(e.Command);
            target.AddLine(MessageKind.System, "", e.Text);
            if (e.IsTerminal)
                CompleteServerInfoReplyRouting(e.Command);
        });

    private void DispatchUserQuit(UserQuitEventArgs e)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () => OnUserQuit(e));
    }

    private void OnUserKilled(UserKilledEventArgs e)
    {
        // The self-kill test and the channel list are read on the raising thread, before dispatch,
        // because the disconnect that follows clears Client.Channels.
        var dispatchSession = CaptureLiveSessionGeneration();
        // A KILL on our own nick disconnects us; capture the joined channels now,
        // before the disconnect clears them.
        var isSelfKill = Client.IrcEquals(e.TargetNick, Client.CurrentNick);
        var affectedChannels = Client.Channels.Keys.ToArray();
        DispatchIfLiveSession(dispatchSession, () =>
        {
            // A retired view model writes nothing, even if the session check passed.
            if (_isRetired) return;
            var reason = string.IsNullOrWhiteSpace(e.Reason) ? "No reason supplied" : e.Reason.Trim();
            var line = $"*** KILL: {e.TargetNick} was killed by {e.Killer} ({reason})";

            if (isSelfKill)
            {
                // The disconnect explanation goes only to channel buffers that still exist and are
                // not retired.
                foreach (var chan in affectedChannels)
                {
                    if (_bufferIndex.TryGetValue(chan, out var kBuf)
                        && kBuf.Kind == BufferKind.Channel
                        && !kBuf.IsRetired)
                    {
                        kBuf.AddLine(MessageKind.Error, "",
                            $"*** You were disconnected from IRC by KILL from {e.Killer} ({reason}). TorreTia will reconnect and restore/verify {chan} automatically.");
                    }
                }
            }

            var s = AppSettings.Instance;
            // The channel notices above are written even when oper KILL notices are switched off.
            if (!s.ShowOperKillBanNotices) return;
            // The buffer is chosen by the split setting, and the matching buffer is made visible
            // before the line is added.
            var buf = s.SplitOperLogByCategory ? OperMonitorBuffer : OperLogBuffer;
            if (ReferenceEquals(buf, OperMonitorBuffer)) EnsureOperMonitorBufferVisible();
            else EnsureOperLogBufferVisible();
            buf.AddLine(MessageKind.System, e.Killer, line, null, false, false, null, null, null, false);

            // Optionally echo to the focused buffer too.
            switch (s.OperNoticeDestination)
            {
                // SecondaryWindow and CurrentBuffer both echo the line; any other destination
                // value skips the echo.
                case OperNoticeDestination.SecondaryWindow:
                case OperNoticeDestination.CurrentBuffer:
                {
                    var current = ActiveBufferTracker.Current ?? ServerBuffer;
                    // No echo is made when the focused buffer is already the oper buffer, so the
                    // line is not shown twice.
                    if (current != buf)
                        current.AddLine(MessageKind.System, e.Killer, line, null, false, false, null, null, null, false);
                    break;
                }
            }
        }, DispatcherPriority.Background);
    }

    private void DispatchNickChanged(NickChangedEventArgs e)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () => OnNickChanged(e));
    }

    private void OnModeChanged(ModeChangedEventArgs e)
    {
        var generation = CaptureLiveSessionGeneration();
        // The same generation is passed to the inner overload so that it can be checked again
        // during the longer handling.
        DispatchIfLiveSession(generation, () => OnModeChanged(e, generation), DispatcherPriority.Background);
    }

    private void OnChannelBanChanged(ChannelBanChangedEventArgs e)
    {
        var generation = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(generation, () => OnChannelBanChanged(e, generation), DispatcherPriority.Background);
    }

    private void OnUserListChanged(string channel)
    {
        var generation = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(generation, () =>
        {
            // A background WHO is queued for every user-list change (force: false), whether or not
            // a buffer exists.
            QueueBackgroundChannelWho(channel, generation, force: false);
            if (_bufferIndex.TryGetValue(channel, out var buffer))
            {
                // Our own NAMES reply proves that the server currently has us in this
                // channel.
                if (Client.IsOnChannel(channel) && !buffer.IsRetired)
                {
                    buffer.IsJoinedChannel = true;
                    _membershipLossExplanationShown.Remove(channel);
                    lock (_joinedChannelSync) _joinedChannelsThisConnection.Add(channel);
                }
                else if (!buffer.IsRetired && _membershipLossExplanationShown.Add(channel))
                {
                    buffer.IsJoinedChannel = false;
                    buffer.AddLine(MessageKind.System, "",
                        $"*** Membership check: the server/ZNC reports that you are not currently in {channel}. TorreTia did not receive a live PART or KICK on this connection; it may have happened while disconnected. Use Rejoin if you want to return.");
                }
                // Reconciliation also runs for retired buffers, which skip both membership
                // branches above.
                buffer.ReconcileUsersFromNames();
                MaybeStartInheritedProtectionInSimulation(channel, buffer);
            }
            else if (Client.IsOnChannel(channel))
            {
                // We are in a channel that has no buffer, so a buffer is queued for creation
                // instead of dropping the channel.
                QueueRecoveredChannelMaterialization(channel, generation);
            }
            else
            {
                // With no buffer and no membership, queued historical messages for the channel are
                // discarded.
                DropPendingHistoricalChannelMessages(channel);
            }
            if (_bufferIndex.TryGetValue(channel, out var selectedBuffer)
                && selectedBuffer.IsActive && !selectedBuffer.IsRetired)
            {
                EnsureSelectedChannelIrcOperColours(channel);
            }
            // A verified invite that turns out to be an empty channel is reported
            // to the server buffer as a likely trap.
            if (_pendingInviteVerifications.Remove(channel, out _))
            {
                _pendingInviteVerificationTokens.Remove(channel);
                var userCount = Client.TryGetChannelState(channel, out var state)
                    ? state.Users.Count : 0;
                var verdict = userCount <= 0
                    ? "⚠ appears empty or doesn't exist - possible invite trap"
                    : $"looks real ({userCount} visible user{(userCount == 1 ? "" : "s")})";
                ServerBuffer.AddLine(MessageKind.System, "",
                    $"*** Invite check: {channel} {verdict}.", notify: userCount == 0);
            }
        }, DispatcherPriority.Normal);
    }

    private void OnUserJoined(string channel, string user)
    {
        DispatchIfLiveSession(CaptureLiveSessionGeneration(), () =>
        {
            if (_bufferIndex.TryGetValue(channel, out var buffer))
                buffer.RefreshUsers(false);
        }, DispatcherPriority.Background);
    }

    private void DispatchWhoisResult(WhoisResultEventArgs e)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () => OnWhoisResult(e));
    }

    private void DispatchTypingReceived(TypingEventArgs e)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () => OnTypingReceived(e));
    }

    private void DispatchUserAwayChanged(UserAwayChangedEventArgs e)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        // Away, account, host, self-away and hopping updates run at Background priority, while
        // WHOIS and typing use the default priority.
        DispatchIfLiveSession(dispatchSession, () => OnUserAwayChanged(e), DispatcherPriority.Background);
    }

    private void DispatchMarkHopping(string channel)
    {
        DispatchIfLiveSession(CaptureLiveSessionGeneration(), () => MarkHopping(channel), DispatcherPriority.Background);
    }

    private void DispatchUserAccountChanged(UserAccountChangedEventArgs e)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () => OnUserAccountChanged(e), DispatcherPriority.Background);
    }

    private void DispatchUserHostChanged(UserHostChangedEventArgs e)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () => OnUserHostChanged(e), DispatcherPriority.Background);
    }

    private void DispatchSelfAwayChanged(SelfAwayChangedEventArgs e)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () => OnSelfAwayChanged(e), DispatcherPriority.Background);
    }

    private void OnErrorOccurred(ClientErrorEventArgs e)
    {
        var dispatchSession = CaptureLiveSessionGeneration();
        DispatchIfLiveSession(dispatchSession, () =>
        {
            // The visible text adds the formatted exception chain when an exception is present.
            var text = e.Exception == null
                ? e.Message
                : $"{e.Message} ({FormatExceptionChain(e.Exception)})";

            // For disconnect messages, the stored reason prefers the exception chain over the
            // message text.
            if (e.Message.StartsWith("You have been disconnected", StringComparison.OrdinalIgnoreCase))
                LastDisconnectReason = e.Exception == null
                    ? e.Message : FormatExceptionChain(e.Exception);

            if (e.Exception == null && e.Message.StartsWith("No such nick/channel:", StringComparison.OrdinalIgnoreCase))
            {
                // The target is the text after the prefix: "No such nick/channel: Bob" gives
                // "Bob". Errors for *status are dropped entirely.
                var target = e.Message["No such nick/channel:".Length..].Trim();
                if (Client.IrcEquals(target, "*status")) return;
                if (!string.IsNullOrWhiteSpace(target))
                {
                    var targetKey = Client.FoldIrcIdentifier(target);
                    // A pending manual WHOIS for the same folded nick takes precedence, so neither
                    // script nor silent handling can hide the error from it.
                    if (!_manualWhoisTarget.ContainsKey(targetKey)
                        && ConsumeScriptWhois(target))
                        return;
                    if (!_manualWhoisTarget.ContainsKey(targetKey)
                        && _silentWhoisNicks.Contains(targetKey))
                    {
                        // A background WHOIS found the nick gone: settle it without
                        // showing the error.
                        CompleteSilentWhois(target);
                        MarkTimedOutSilentWhois(targetKey);
                        // _hostLookupRequested is keyed by the target as received, while the
                        // silent-WHOIS sets use the folded key.
                        _hostLookupRequested.Remove(target);
                        ClearSilentWhoisDependents(target, markManualScanTimeout: true);
                        return;
                    }
                }
            }

            // Server-info errors are tried first, then the oper routing. Only errors that neither
            // claims reach the duplicate check.
            if (TryRouteServerInfoError(text)) return;

            // Errors follow the same IRCop routing rules as NOTICEs and numerics.
            if (RouteOperLine(MessageKind.Error, "", text, DateTimeOffset.Now,
                false, false, false, false)) return;

            // De-dupe identical errors back-to-back.
            if (text == _lastErrorText
                && DateTimeOffset.Now - _lastErrorAt < TimeSpan.FromSeconds(2))
                return;
            // The timestamp is updated only when a line is shown, so repeats are measured from the
            // last copy shown. With errors at 0 s, 1.5 s and 2.5 s, the 1.5 s copy is dropped and
            // the 2.5 s copy is shown.
            _lastErrorText = text;
            _lastErrorAt = DateTimeOffset.Now;
            ResolveOwnedResultBuffer(LastCommandBuffer)
                .AddLine(MessageKind.Error, "", text);
        });
    }
}
