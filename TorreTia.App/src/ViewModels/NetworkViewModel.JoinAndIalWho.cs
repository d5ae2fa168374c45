/*
 * Handles channel join events and keeps each joined channel's IAL user and host data filled by
 * queued background WHO requests. OnChannelJoined runs once per join and drops events whose
 * session generation is stale. It updates buffers and membership sets, prints the join line with
 * trust and enforcement notes, and runs protection checks, deferring UI work through dispatcher
 * calls and delayed tasks tied to the same generation. Channels with members missing user or host
 * data go through QueueBackgroundChannelWho, which marks the channel queued and starts
 * RunQueuedBackgroundChannelWhoAsync. That runner holds a shared gate, waits out pause windows,
 * sends WHO and waits for a completion source that is removed after each attempt.
 * NoteZncFloodDelay moves the pause and WHOIS-suppression deadlines that the runner and automatic
 * WHOIS read.
 */
using System.Windows.Controls;

using System.Windows.Threading;

using Microsoft.Win32;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using TorreTia.Core;
using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.Scripting;

namespace TorreTia.App.ViewModels;

public sealed partial class NetworkViewModel : ViewModelBase
{
        /// <summary>
        /// Applies one join to buffers, trackers and protection. Every immediate and deferred step
        /// checks eventGeneration, so work from a replaced session is dropped. A self join creates
        /// the channel buffer if needed. A join by another user is ignored unless a channel-kind
        /// buffer for that channel already exists.
        /// </summary>
        private void OnChannelJoined(ChannelJoinedEventArgs e, long eventGeneration)
    {
        if (!IsLiveSessionCurrent(eventGeneration))
        {
            return;
        }

        MaybeRelieveTransientTrackerPressure();
        BufferViewModel? buf = null;
        // Captured before GetOrCreateBuffer runs. For a self join it therefore means "this buffer
        // existed before the join", which later decides whether the self join line is printed and
        // whether the default protection simulation is armed.
        var hasBufferForChannel = _bufferIndex.TryGetValue(e.Channel, out var channelBuffer)
            && channelBuffer.Kind == BufferKind.Channel;
        if (!e.IsSelf)
        {
            if (!hasBufferForChannel)
            {
                return;
            }

            buf = channelBuffer;
        }

        // The null-forgiving buf is sound because the non-self path already returned when no
        // channel buffer existed.
        var joinBuffer = e.IsSelf ? GetOrCreateBuffer(e.Channel, BufferKind.Channel) : buf!;
        var settings = AppSettings.Instance;

        // When another user joins #OperHelp and the client network or profile name matches the
        // name checked here, a copy of the notice goes to the visible buffer. Membership-recovery
        // joins are excluded, so a resync does not repeat the notice.
        if (!e.IsSelf
            && !e.IsMembershipRecovery
            && Client.IrcEquals(e.Channel, "#OperHelp")
            && (string.Equals(Client.NetworkName, "DALnet", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Profile.Name, "DALnet", StringComparison.OrdinalIgnoreCase)))
        {
            var joinedNick = e.Nick;
            var sourceBuffer = joinBuffer;
            // Runs later on the dispatcher, so it re-checks that the source buffer is not retired
            // and that the client is still on #OperHelp. It also skips the copy when the visible
            // buffer is the join buffer itself, which already gets its own join line.
            DispatchIfLiveSession(eventGeneration, () =>
            {
                if (sourceBuffer.IsRetired || !Client.IsOnChannel("#OperHelp"))
                {
                    return;
                }

                var helpDestination = ActiveBufferTracker.CurrentVisibleOrSelected;
                if (helpDestination is null || helpDestination.IsRetired || ReferenceEquals(helpDestination, sourceBuffer))
                {
                    return;
                }

                helpDestination.AddLine(MessageKind.System, "", "*** [#OperHelp] " + joinedNick + " joined #OperHelp",
                    null, false, false, null, null, null, true, null, null, null, null, null, true, true, false, null, null, false);
            }, DispatcherPriority.Normal);
        }

        bool isSilent, isKnownSplit;

        if (e.IsSelf)
        {
            // Records the channel in the profile's bouncer channel list at most once, compared
            // case-insensitively, and asks for a save only when the list actually changed.
            if (IsLikelyZncSession() &&
                !Profile.LastKnownBncChannels.Contains(e.Channel, StringComparer.OrdinalIgnoreCase))
            {
                Profile.LastKnownBncChannels.Add(e.Channel);
                NotificationCenter.RequestSave();
            }
            // This set is keyed by the folded IRC identifier. The per-channel sets cleared below
            // are keyed by the raw channel name.
            _silentModeRequestedThisSession.Remove(Client.FoldIrcIdentifier(e.Channel));

            // Placeholder text until the mode reply arrives; the silent mode request is sent at
            // the end of this method.
            if (string.IsNullOrWhiteSpace(joinBuffer.ModesDisplay) || joinBuffer.ModesDisplay == "(none set)")
            {
                joinBuffer.ModesDisplay = "Modes loading...";
            }

            // A fresh self join clears state left by earlier kicks and membership losses, so old
            // explanations and rejoin tokens do not apply to the new membership.
            _kickAutoRejoinTokens.Remove(e.Channel);
            _membershipLossExplanationShown.Remove(e.Channel);
            _explicitSelfMembershipLossThisSession.Remove(e.Channel);
            _liveTrafficMembershipRecoveryNotified.Remove(e.Channel);
            // The joined flag is set on the UI thread at Input priority, and only if the buffer
            // has not been retired by then.
            DispatchIfLiveSession(eventGeneration, () =>
            {
                if (!joinBuffer.IsRetired) joinBuffer.IsJoinedChannel = true;
            }, DispatcherPriority.Input);
            // Both sets are guarded by _joinedChannelSync. Once joined, the channel no longer
            // needs restoring after a reconnect.
            lock (_joinedChannelSync)
            {
                _joinedChannelsThisConnection.Add(e.Channel);
                _channelsToRestoreAfterReconnect.Remove(e.Channel);
            }
            FlushPendingHistoricalChannelMessages(e.Channel);

            // HashSet.Add returns false for a channel already in the set, so recovery playback is
            // requested at most once per folded channel name while it stays there.
            if (e.IsMembershipRecovery
                && Client.CanRequestZncBufferPlayback
                && _zncRecoveryPlaybackRequestedChannels.Add(Client.FoldIrcIdentifier(e.Channel)))
            {
                var recoveredChannel = e.Channel;
                // The 1.5 s delay gives replayed lines time to arrive. The callback then re-checks
                // that the buffer still exists as a live channel buffer and that the client is
                // still on the channel.
                TaskReliability.Observe(RunDelayedForLiveSessionAsync(TimeSpan.FromMilliseconds(1500), eventGeneration, () =>
                {
                    if (!_bufferIndex.TryGetValue(recoveredChannel, out var recoveredBuffer)
                        || recoveredBuffer.Kind != BufferKind.Channel
                        || recoveredBuffer.IsRetired
                        || !Client.IsOnChannel(recoveredChannel))
                    {
                        return;
                    }
                    // Playback is requested only when no historical message has a kind ordered
                    // before Join. In that case the main window first restores local history, then
                    // the playback request is sent through the session-checked send helper.
                    if (!recoveredBuffer.Messages.Any(m => m.IsHistorical
                        && m.Kind < MessageKind.Join))
                    {
                        if (System.Windows.Application.Current.MainWindow is Views.MainWindow main)
                        {
                            main.RecoverBlankBncChannelLocalHistory(recoveredBuffer);
                        }
                        ObserveLiveSessionSend(eventGeneration, () => Client.RequestZncChannelBufferPlaybackAsync(recoveredChannel), "Recovered ZNC channel buffer playback");
                    }
                }), "Recovered ZNC channel playback");
            }

            // Arms the default protection simulation only for a self join that created a new
            // buffer, not for recovery. It also needs protection enabled, a default profile not
            // set to Off, and no override naming this channel case-insensitively.
            if (!hasBufferForChannel && !e.IsMembershipRecovery
                && settings.ChannelProtectionEnabled
                && settings.DefaultProtectionProfile.Mode != ProtectionRunMode.Off
                && !settings.ChannelProtectionOverrides.Any(p => string.Equals(
                    p.ChannelOverride, e.Channel, StringComparison.OrdinalIgnoreCase)))
            {
                _pendingDefaultProtectionSimulation.Add(e.Channel);
                // Each arm stores a new token, so an older 30 s timer sees a mismatch and leaves
                // the newer entry. Example: join at 0 s stores A, rejoin at 10 s stores B; A's
                // timer at 30 s returns, and B's timer at 40 s clears both entries.
                var token = NextOneShotRequestToken();
                _pendingDefaultProtectionSimulationTokens[e.Channel] = token;
                var defaultProtectionGeneration = eventGeneration;
                _ = RunDelayedForLiveSessionAsync(TimeSpan.FromSeconds(30), defaultProtectionGeneration, () =>
                {
                    if (!_pendingDefaultProtectionSimulationTokens.TryGetValue(e.Channel, out var currentToken)
                        || currentToken != token)
                    {
                        return;
                    }

                    _pendingDefaultProtectionSimulationTokens.Remove(e.Channel);
                    _pendingDefaultProtectionSimulation.Remove(e.Channel);
                });
            }
        }

        // Privilege granting waits 2 s and uses copies of the event fields; the delayed call
        // checks the generation again.
        if (!e.IsSelf && !e.IsMembershipRecovery && AppSettings.Instance.AutoPrivilegesEnabled)
        {
            var joinNick = e.Nick;
            var joinChannel = e.Channel;
            var joinUserHost = e.UserHost;
            _ = RunDelayedForLiveSessionAsync(TimeSpan.FromSeconds(2), eventGeneration, () =>
            {
                TryGrantConfiguredPrivilege(joinChannel, joinNick, joinUserHost, eventGeneration);
            });
        }

        // Only other users' joins can be throttled as membership churn; a silent join still
        // updates state but skips the join line and several checks below.
        isSilent = !e.IsSelf && ShouldThrottleMembershipChurn(e.Channel, e.Nick, e.UserHost, joinBuffer);

        // consume: false only peeks at the netsplit marker. It is consumed in the split branch
        // below, after ban enforcement has seen it.
        isKnownSplit = !e.IsSelf && IsLikelyNetsplitRejoin(e.Channel, e.Nick, consume: false);

        if (!e.IsSelf && !e.IsMembershipRecovery && !isKnownSplit && AppSettings.Instance.ChannelRegularsAddonEnabled)
        {
            string? user = null;
            string? host = null;
            if (!string.IsNullOrWhiteSpace(e.UserHost))
            {
                var at = e.UserHost.IndexOf('@');
                if (at > 0)
                {
                    user = e.UserHost[..at];
                    host = at + 1 < e.UserHost.Length ? e.UserHost[(at + 1)..] : null;
                }
                else
                {
                    host = e.UserHost;
                }
            }
            // The return value is ignored: channelUser may be null. It only fills user and host
            // when parsing left them null, and supplies the account if known.
            Client.TryGetChannelUserState(e.Channel, e.Nick, out var channelUser);
            user ??= channelUser?.User;
            host ??= channelUser?.Host;
            var regulars = ChannelRegularsService.Instance;
            var regularsKey = ChannelRegularsService.NetworkKey(Profile);
            regulars.EnrichKnownRegular(regularsKey, e.Channel, e.Nick, user, host, channelUser?.Account);
            regulars.ObserveActivity(regularsKey, e.Channel, e.Nick, user, host, channelUser?.Account, joined: true, messaged: false, when: null);
        }

        // Prints a join line for other users, and for the self join only when it created the
        // buffer outside recovery. In both cases the line is skipped when the join is silent, join
        // lines are turned off, or the nick's ignored events are hidden.
        if (!isSilent && settings.ShowJoinPartQuit && !ShouldHideIgnoredChannelEvent(e.Nick)
            && (!e.IsSelf || (!hasBufferForChannel && !e.IsMembershipRecovery)))
        {
            var hostSuffix = settings.ShowHostmasks && e.UserHost != null ? $" ({e.UserHost})" : "";
            string? aliasPart = null;
            string? emails = null;
            if (!e.IsSelf && settings.AliasTrackerEnabled)
            {
                (aliasPart, emails) = PrepareJoinAliasSummary(e.Nick, e.UserHost, joinBuffer);
            }
            var aliasSuffix = string.IsNullOrWhiteSpace(aliasPart) ? "" : " — " + aliasPart;
            var privateIgnorePattern = e.IsSelf ? null : FindPrivateIgnorePattern(e.Nick);
            var fullIgnorePattern = e.IsSelf ? null : FindFullIgnorePattern(e.Nick);
            // A full-ignore match takes precedence over a private-ignore match for both the label
            // and the reason lookup.
            var ignorePattern = fullIgnorePattern ?? privateIgnorePattern;
            var ignoreSuffix = "";
            if (ignorePattern != null)
            {
                var ignoreMethod = fullIgnorePattern != null ? "Ignore Everything" : "Ignore Privates";
                var ignoreReasonText = GetIgnoreReason(ignorePattern, fullIgnorePattern != null);
                ignoreSuffix = string.IsNullOrWhiteSpace(ignoreReasonText)
                    ? $" — [IGNORED: {ignoreMethod}]"
                    : $" — [IGNORED: {ignoreMethod} — {ignoreReasonText}]";
            }
            string? joinUser = null, joinHost = null;
            if (!string.IsNullOrWhiteSpace(e.UserHost))
            {
                var at = e.UserHost.IndexOf('@');
                if (at > 0)
                {
                    joinUser = e.UserHost[..at];
                    joinHost = at + 1 < e.UserHost.Length ? e.UserHost[(at + 1)..] : null;
                }
                else
                {
                    joinHost = e.UserHost;
                }
            }
            Client.TryGetChannelUserState(e.Channel, e.Nick, out var joinIdentityUser);
            // The trust result becomes one fixed suffix; any result not listed adds nothing.
            var trust = TrustedIdentityService.Check(UserNotesService.NetworkKey(Profile), e.Nick, joinIdentityUser?.Account, e.UserHost);
            var trustSuffix = trust switch
            {
                TrustedIdentityService.Result.VerifiedAccount => " — [TRUSTED: authenticated account]",
                TrustedIdentityService.Result.KnownHost => " — [KNOWN CONNECTION: exact host]",
                TrustedIdentityService.Result.Mismatch => " — [IDENTITY MISMATCH: review; not proof of impersonation]",
                TrustedIdentityService.Result.InsufficientEvidence => " — [TRUST NOT VERIFIED: insufficient data]",
                _ => ""
            };
            // Alias-tracker emails travel as the line's tags, and the parsed user and host are
            // attached to the line.
            joinBuffer.AddLine(MessageKind.Join, "", $"*** {e.Nick}{hostSuffix} has joined {e.Channel}{aliasSuffix}{ignoreSuffix}{trustSuffix}",
                tags: emails,
                accountName: e.Nick,
                user: joinUser,
                host: joinHost,
                privMetadataPhase: true);
            // Enforcement history is looked up only for other users who are neither a verified
            // account nor a known host, and only when alerts are enabled and a user@host is
            // present.
            if (!e.IsSelf && trust != TrustedIdentityService.Result.VerifiedAccount
                && trust != TrustedIdentityService.Result.KnownHost
                && settings.NetworkEnforcementRejoinAlertsEnabled && !string.IsNullOrWhiteSpace(e.UserHost))
            {
                var prior = NetworkEnforcementHistoryService.FindConfirmedHostRejoin(
                    Profile.Name,
                    Profile.Host,
                    e.UserHost,
                    settings.NetworkEnforcementIncludeKlines,
                    settings.NetworkEnforcementIncludeAkills);
                if (prior is not null)
                {
                    var hostOnlyDisplay = joinHost ?? "(unknown)";
                    var priorAge = (DateTimeOffset.Now - prior.Timestamp).Duration();
                    // The absolute age is shown in whole units of the largest fitting size. For
                    // example, 30 hours gives "1d", 90 minutes gives "1h" and 5 minutes gives
                    // "5m"; Duration() keeps a future timestamp positive.
                    var ageText = priorAge.TotalDays >= 1 ? $"{(int)priorAge.TotalDays}d" : priorAge.TotalHours >= 1 ? $"{(int)priorAge.TotalHours}h" : $"{Math.Max(0, (int)priorAge.TotalMinutes)}m";
                    joinBuffer.AddLine(MessageKind.System, "", $"*** [{prior.Action} HISTORY] {e.Nick}: exact host {hostOnlyDisplay} matches an observed enforcement notice {ageText} ago on {prior.NetworkHost}. Historical host match only; same person and active ban status NOT verified. No automatic action.",
                        privMetadataPhase: true);
                }
            }
            if (!e.IsSelf && trust != TrustedIdentityService.Result.VerifiedAccount && trust != TrustedIdentityService.Result.KnownHost)
            {
                ShowJoinModerationHistory(e.Nick, e.UserHost, joinBuffer);
            }
            if (!e.IsSelf && !isKnownSplit && settings.AutoWhoisOnJoinEnabled && IsAutoWhoisOnJoinScope(e.Channel))
            {
                StartJoinWhoisContextLookup(e.Channel, e.Nick, joinBuffer, e.UserHost);
            }
        }

        // The argument is true only for a self join into the active buffer.
        joinBuffer.RefreshUsers(e.IsSelf && joinBuffer.IsActive);

        if (!e.IsSelf && !isSilent)
        {
            ReportWatchedSharedChannelJoin(e.Nick, e.Channel);
        }

        if (!e.IsSelf && !isSilent)
        {
            CheckRepeatOffenderAdvisory(e.Nick, e.UserHost, joinBuffer);
        }

        // On a non-split join with protection enabled, six checks run for other users; the
        // identity and clone checks are also skipped for silent joins. The inner isKnownSplit
        // tests always pass here.
        if (settings.ChannelProtectionEnabled && !isKnownSplit)
        {
            if (!isKnownSplit && !e.IsSelf)
                CheckPermanentBlocklist(e.Channel, e.Nick, e.UserHost, joinBuffer);
            if (!isKnownSplit && !e.IsSelf)
                CheckNicknameProtection(e.Channel, e.Nick, joinBuffer, e.UserHost, isJoin: true);
            if (!isKnownSplit && !e.IsSelf && !isSilent)
                CheckUserIdentityProtection(e.Channel, e.Nick, joinBuffer, requestWhoisIfNeeded: true);
            if (!isKnownSplit && !e.IsSelf && !isSilent)
                CheckCloneProtection(e.Channel, e.Nick, joinBuffer);
            if (!isKnownSplit && !e.IsSelf)
                CheckJoinFlood(e.Channel, e.Nick, e.UserHost, joinBuffer);
            if (!isKnownSplit && !e.IsSelf)
            {
                CheckBanEnforcement(e.Channel, e.Nick, e.UserHost, joinBuffer);
            }
        }
        else if (isKnownSplit)
        {
            // A netsplit return gets only ban enforcement, flagged as a split return. Then the
            // marker is consumed so the next join by this nick is treated normally.
            if (!e.IsSelf && settings.ChannelProtectionEnabled)
                CheckBanEnforcement(e.Channel, e.Nick, e.UserHost, joinBuffer, isNetsplitReturn: isKnownSplit);
            IsLikelyNetsplitRejoin(e.Channel, e.Nick, consume: true);
        }

        if (!isKnownSplit)
            CheckChannelLimitRefresh(e.Channel);

        if (!e.IsSelf && !isKnownSplit && !isSilent && settings.IrcOpAlertsEnabled)
        {
            // Oper-alert contexts are grouped per nick, and only the first context starts a WHOIS.
            // Later joins append until the per-nick limit, and new nicks are refused once the map
            // reaches the hard limit.
            if (_pendingOperAnnounce.TryGetValue(e.Nick, out var opBucket))
            {
                if (opBucket.Count < PendingWhoisContextsPerNickLimit)
                {
                    opBucket.Add((e.Channel, joinBuffer));
                }
            }
            else if (_pendingOperAnnounce.Count < PendingAuxiliaryWhoisHardLimit)
            {
                _pendingOperAnnounce[e.Nick] = new List<(string, BufferViewModel)> { (e.Channel, joinBuffer) };
                StartSilentWhois(e.Nick, "Silent WHOIS", eventGeneration);
            }
        }

        var joinProfile = GetProtectionProfile(e.Channel);
        var joinCensor = joinProfile.Censor;
        var joinBadChanEnabled = joinCensor.BadChannels.Enabled && joinCensor.BadChannels.Channels.Count > 0;
        var joinComboEnabled = joinCensor.ChannelComboFlags.Any(g => g.Enabled && g.Words.Count > 0);
        if (!e.IsSelf && !isKnownSplit && !isSilent && settings.ChannelProtectionEnabled
            && (joinBadChanEnabled || joinComboEnabled))
        {
            // A user already known to be an IRC operator is exempt from the bad-channel and combo
            // checks, so no WHOIS is started for them.
            var gateKnownOp = Client.TryGetChannelState(e.Channel, out var gateState)
                              && Client.TryGetChannelUserState(gateState.Name, e.Nick, out var gateUser)
                              && IsKnownIrcOperator(gateUser);
            if (!gateKnownOp)
            {
                // Same per-nick bucket scheme as the oper alerts, with a null third element in
                // each entry.
                if (_pendingBadChannelsCheck.TryGetValue(e.Nick, out var badBucket))
                {
                    if (badBucket.Count < PendingWhoisContextsPerNickLimit)
                    {
                        badBucket.Add((e.Channel, joinBuffer, null));
                    }
                }
                else if (_pendingBadChannelsCheck.Count < PendingAuxiliaryWhoisHardLimit)
                {
                    _pendingBadChannelsCheck[e.Nick] = new List<(string, BufferViewModel, long?)> { (e.Channel, joinBuffer, null) };
                    StartSilentWhois(e.Nick, "Silent WHOIS", eventGeneration);
                }
            }
        }

        if (e.IsSelf)
        {
            // Activation of the buffer and the silent mode request happen only for our own join.
            DispatchIfLiveSession(eventGeneration, () =>
                NotificationCenter.RequestActivation(joinBuffer),
                DispatcherPriority.Normal);
            RequestModesSilently(e.Channel, eventGeneration);
        }

    }

    /// <summary>
    /// Queues a normal, unforced WHO only when role-based nick colours are in use, the client is
    /// connected and on the channel, and at least one member has unknown oper status. Being
    /// unforced, it is subject to the once-per-session rule.
    /// </summary>
    public void EnsureSelectedChannelIrcOperColours(string channel)
    {
        var settings = AppSettings.Instance;
        if (!settings.UseNickColors
            || settings.NickColourMode != NicknameColourScheme.RoleBased
            || Client.State != ConnectionState.Connected
            || !Client.IsOnChannel(channel)
            || !Client.TryGetChannelState(channel, out var state)
            || state.Users.Count == 0
            || !state.Users.Values.Any(user => !user.IrcOperatorStatusKnown))
        {
            return;
        }

        _ = QueueBackgroundChannelWho(channel, CaptureLiveSessionGeneration());
    }

    /// <summary>
    /// A literal "*" counts as missing, the same as empty or whitespace.
    /// </summary>
    private static bool MissingIalIdentity(ChannelUser user)
    {
        return string.IsNullOrWhiteSpace(user.User) || user.User == "*"
               || string.IsNullOrWhiteSpace(user.Host) || user.Host == "*";
    }

    /// <summary>
    /// Returns QueueBackgroundChannelWho's status text, for example "queued" or a "skipped: ..."
    /// reason.
    /// </summary>
    public string RequestIalWhoRefresh(string channel, bool force = false)
    {
        var generation = CaptureLiveSessionGeneration();
        return QueueBackgroundChannelWho(channel, generation, force);
    }

    /// <summary>
    /// Each coverage entry is counted once, as queued or skipped. Entries with no aggregate count
    /// or no current membership are skipped before any request. The forced requests bypass the
    /// once-per-session rule but not the already-queued marker.
    /// </summary>
    public (int QueuedCount, int SkippedCount) RequestAllIalWhoRefreshes()
    {
        var queued = 0;
        var skipped = 0;
        foreach (var entry in Client.GetIalChannelCoverage())
        {
            if (entry.AggregateCount == 0 || !Client.IsOnChannel(entry.Channel))
            {
                skipped++;
                continue;
            }
            if (QueueBackgroundChannelWho(entry.Channel, CaptureLiveSessionGeneration(), force: true) == "queued")
            {
                queued++;
            }
            else
            {
                skipped++;
            }
        }
        return (queued, skipped);
    }

    /// <summary>
    /// Waits 25 s after connecting, then on the dispatcher queues unforced WHO requests for every
    /// joined channel with a non-zero coverage count, if the session is still current.
    /// </summary>
    private async Task RecoverIalWhoAfterConnectAsync(long generation)
    {
        await Task.Delay(TimeSpan.FromSeconds(25)).ConfigureAwait(false);
        DispatchIfLiveSession(generation, () =>
        {
            foreach (var entry in Client.GetIalChannelCoverage())
            {
                if (entry.AggregateCount > 0 && Client.IsOnChannel(entry.Channel))
                {
                    _ = QueueBackgroundChannelWho(entry.Channel, generation);
                }
            }
        }, DispatcherPriority.Normal);
    }

    /// <summary>
    /// Checks run in order and the first failing one is returned. A forced call skips only the
    /// missing-identity and once-per-session checks.
    /// </summary>
    private string QueueBackgroundChannelWho(string channel, long generation, bool force = false)
    {
        if (!IsLiveSessionCurrent(generation) || Client.State != ConnectionState.Connected)
        {
            return "skipped: disconnected or stale session";
        }
        if (!Client.IsOnChannel(channel) || !Client.TryGetChannelState(channel, out var state))
        {
            return "skipped: not joined";
        }
        if (state.Users.Count == 0)
        {
            return "skipped: empty roster (await NAMES)";
        }
        var hasMissing = state.Users.Values.Any(MissingIalIdentity);
        if (!hasMissing && !force)
        {
            return "skipped: all identities already known";
        }
        // The queued marker is added before the runner starts and is removed in the runner's
        // finally block, so a channel has at most one pending or active runner.
        if (!_ialWhoQueued.TryAdd(channel, 0))
        {
            return "skipped: already queued or active";
        }
        // An unforced request succeeds once per channel per session. On refusal the marker just
        // added is removed, since no runner will clear it. A forced request still records the
        // channel so later unforced calls are refused.
        if (!force && !_backgroundChannelWhoRequestedThisSession.Add(channel))
        {
            _ialWhoQueued.TryRemove(channel, out _);
            return "skipped: already attempted this session";
        }
        if (force)
        {
            _backgroundChannelWhoRequestedThisSession.Add(channel);
        }

        // Status entries are tuples of row count, last time and text; queueing resets the count to
        // 0.
        _ialWhoChannelStatus[channel] = (0, DateTimeOffset.MinValue, "queued");
        TaskReliability.Observe(RunQueuedBackgroundChannelWhoAsync(channel, generation), "IAL WHO population");
        return "queued";
    }

    /// <summary>
    /// Holds the shared gate for the whole run, including retries and spacing delays, then releases
    /// it in finally.
    /// </summary>
    private async Task RunQueuedBackgroundChannelWhoAsync(string channel, long generation)
    {
        // Set only after WaitAsync returns, so the finally block never releases a gate it did not
        // obtain.
        var acquired = false;
        try
        {
            await _backgroundChannelWhoGate.WaitAsync().ConfigureAwait(false);
            acquired = true;
            for (var attempt = 1; attempt <= IalWhoMaxAttempts; attempt++)
            {
                if (!IsLiveSessionCurrent(generation) || Client.State != ConnectionState.Connected)
                {
                    return;
                }
                if (!Client.IsOnChannel(channel) || !Client.TryGetChannelState(channel, out var state))
                {
                    _ialWhoChannelStatus[channel] = (0, DateTimeOffset.UtcNow, "skipped: channel no longer joined");
                    return;
                }
                // The already-populated shortcut applies only on the first attempt; a retry sends
                // WHO again even if the roster filled in meanwhile.
                if (!state.Users.Values.Any(MissingIalIdentity) && attempt == 1)
                {
                    _ialWhoChannelStatus[channel] = (0, DateTimeOffset.UtcNow, "skipped: roster already populated");
                    Interlocked.Increment(ref _ialWhoCompletedChannels);
                    return;
                }

                var now = DateTimeOffset.UtcNow;
                // Waits until the later of the flood pause deadline and the end of the startup
                // quiet period. For example, if the session started 10 s ago with a 30 s quiet
                // period and no pause is set, the runner waits about 20 s.
                var recoveryQuietUntil = _liveSessionStartedUtc + ZncStartupRecoveryQuietPeriod;
                var earliest = _backgroundWhoPauseUntil > recoveryQuietUntil ? _backgroundWhoPauseUntil : recoveryQuietUntil;
                if (earliest > now)
                {
                    await Task.Delay(earliest - now).ConfigureAwait(false);
                }
                if (!IsLiveSessionCurrent(generation) || Client.State != ConnectionState.Connected)
                {
                    return;
                }

                // Continuations run asynchronously, so whatever completes this source does not run
                // the rest of this method inline.
                var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Registered before WhoAsync so a reply that arrives quickly can already find it.
                _backgroundChannelWhoCompletions[channel] = completion;
                var succeeded = false;
                try
                {
                    _ialWhoChannelStatus[channel] = (0, DateTimeOffset.UtcNow, $"WHO attempt {attempt}/2 awaiting 315");
                    PrepareForOrdinaryWho();
                    await Client.WhoAsync(channel).ConfigureAwait(false);
                    Interlocked.Increment(ref _ialWhoSent);
                    var completed = await Task.WhenAny(completion.Task, Task.Delay(ZncBackgroundWhoReplyTimeout)).ConfigureAwait(false);
                    // Success needs the completion task to win the race against the timeout and to
                    // have completed successfully.
                    succeeded = ReferenceEquals(completed, completion.Task) && completion.Task.IsCompletedSuccessfully;
                    if (!succeeded)
                    {
                        Interlocked.Increment(ref _ialWhoTimeouts);
                        if (_ialWhoChannelStatus.TryGetValue(channel, out var timeoutStatus))
                        {
                            // A timeout keeps the recorded count and time and only replaces the
                            // status text.
                            _ialWhoChannelStatus[channel] = (timeoutStatus.Count, timeoutStatus.LastAt, $"WHO attempt {attempt} timed out (no 315)");
                        }
                    }
                    else if (_ialWhoChannelStatus.TryGetValue(channel, out var completedStatus))
                    {
                        _ialWhoChannelStatus[channel] = (completedStatus.Count, completedStatus.LastAt, completedStatus.Count == 0 ? "completed: no matching WHO rows" : "completed");
                    }
                }
                finally
                {
                    // Removed in finally so a late end-of-WHO reply cannot complete a source from
                    // a finished attempt.
                    _backgroundChannelWhoCompletions.TryRemove(channel, out _);
                }

                // Spacing applies after every attempt, successful or not, and the gate is still
                // held, so the next queued channel also waits.
                await Task.Delay(IsLikelyZncSession() ? ZncBackgroundWhoSpacing : DirectBackgroundWhoSpacing).ConfigureAwait(false);

                if (succeeded)
                {
                    Interlocked.Increment(ref _ialWhoCompletedChannels);
                    return;
                }
                // Backoff is applied between attempts, never after the last one.
                if (attempt < IalWhoMaxAttempts)
                {
                    await Task.Delay(IalWhoSchedulerPolicy.RetryBackoff(attempt)).ConfigureAwait(false);
                }
            }

            // Reached only when every attempt ended without success.
            Interlocked.Increment(ref _ialWhoFailedChannels);
            if (_ialWhoChannelStatus.TryGetValue(channel, out var failed))
            {
                _ialWhoChannelStatus[channel] = (failed.Count, failed.LastAt, "failed: WHO timed out twice; manual /ialrefresh can retry");
            }
        }
        catch (OperationCanceledException)
        {
            // Connection/session shutdown. Nothing else to do.
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _ialWhoFailedChannels);
            _ialWhoChannelStatus[channel] = (0, DateTimeOffset.UtcNow, "failed: " + ex.GetType().Name + "; manual /ialrefresh can retry");
        }
        finally
        {
            // The queued marker is cleared on every exit path, so the channel can be queued again
            // later.
            _ialWhoQueued.TryRemove(channel, out _);
            if (acquired)
            {
                _backgroundChannelWhoGate.Release();
            }
        }
    }

    /// <summary>
    /// Reads the flood-delay notice text when the session looks like a bouncer session and uses it
    /// to set a deadline. The background WHO pause and automatic WHOIS suppression then both run
    /// until that deadline.
    /// </summary>
    private void NoteZncFloodDelay(string text)
    {
        if (!IsLikelyZncSession() || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (!text.Contains("flood protection is delaying your messages by", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var match = System.Text.RegularExpressions.Regex.Match(
            text,
            @"delaying your messages by\s+(?<seconds>\d+(?:\.\d+)?)\s+seconds",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Without a parsable number the backoff is 2 minutes. A parsed value is clamped to 60–900
        // s, so "12.5 seconds" gives 60 s and "1200 seconds" gives 900 s.
        var backoff = TimeSpan.FromMinutes(2);
        if (match.Success &&
            double.TryParse(match.Groups["seconds"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds))
        {
            backoff = TimeSpan.FromSeconds(Math.Clamp(seconds, 60d, 900d));
        }

        var until = DateTimeOffset.UtcNow + backoff;
        // Each deadline only moves later, so a short notice never cuts an existing longer pause.
        if (until > _backgroundWhoPauseUntil)
        {
            _backgroundWhoPauseUntil = until;
        }

        if (until > _automaticWhoisSuppressUntil)
        {
            _automaticWhoisSuppressUntil = until;
        }
    }

}
