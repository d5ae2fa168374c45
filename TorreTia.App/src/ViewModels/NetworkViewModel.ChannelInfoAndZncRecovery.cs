using TorreTia.App.Services;
using TorreTia.Core;
using TorreTia.PluginApi;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace TorreTia.App.ViewModels;

public sealed partial class NetworkViewModel : ViewModelBase
{
    private void CompleteDalnetPrivilegeWhois(WhoisInfo info)
    {
        string key = Client.FoldIrcIdentifier(info.Nick);
        // The entry is removed before any check, so each pending grant is consumed by the first
        // WHOIS reply for that nick, even when a later check rejects it.
        if (!_pendingDalnetPrivileges.Remove(key, out PendingDalnetPrivilege? pending))
            return;
        // Everything is re-checked because up to 15 seconds may have passed since the JOIN. The
        // session, the setting, our own q/a/o status and the target's presence can all have
        // changed, and a reply with no registered-nick text never grants.
        if (DateTimeOffset.UtcNow > pending.Expires
            || !IsLiveSessionCurrent(pending.Generation)
            || !AppSettings.Instance.AutoPrivilegesEnabled
            || string.IsNullOrWhiteSpace(info.RegisteredNickText)
            || !Client.IrcEquals(info.Nick, pending.Nick)
            || !Client.IsOnChannel(pending.Channel)
            || !Client.TryGetChannelUserState(pending.Channel, pending.Nick, out ChannelUser? pendingChannelUser)
            || pendingChannelUser is null
            || !Client.TryGetChannelUserState(pending.Channel, Client.CurrentNick, out ChannelUser? ownUser)
            || ownUser is null
            || !ownUser.Modes.Any(m => m is 'q' or 'a' or 'o'))
            return;
        string currentUserHost = $"{pendingChannelUser.User}@{pendingChannelUser.Host}";
        string whoisUserHost = $"{info.User}@{info.Host}";
        // Both the live roster entry and the WHOIS reply must equal the user@host captured at JOIN
        // time. Unlike the join path, no leading '~' is trimmed here.
        if (!string.Equals(currentUserHost, pending.UserHost, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(whoisUserHost, pending.UserHost, StringComparison.OrdinalIgnoreCase))
            return;
        // Any parse error blocks every grant. The rule must still exist now, so a rule deleted
        // while the WHOIS was in flight grants nothing.
        var parsed = AutoPrivilegeRules.Parse(AppSettings.Instance.AutoPrivilegesRules, out var rules);
        if (parsed.Count != 0 || !rules.Any(r => r.Kind == "account"
                     && r.Mode == pending.Mode
                     && string.Equals(r.Network, Profile.Name, StringComparison.OrdinalIgnoreCase)
                     && Client.IrcEquals(r.Channel, pending.Channel)
                     && Client.IrcEquals(r.Identity, pending.Nick)))
            return;
        // Same redundancy rule as the join path: no repeat of a held mode, and no voice over
        // q/a/o/h.
        if (pendingChannelUser.Modes.Contains(pending.Mode)
            || (pending.Mode == 'v' && pendingChannelUser.Modes.Any(m => m is 'q' or 'a' or 'o' or 'h')))
            return;
        ObserveLiveSessionSend(pending.Generation,
            () => Client.SendRawAsync($"MODE {pending.Channel} +{pending.Mode} {pending.Nick}"),
            "DALnet NickServ-verified auto privilege");
    }

    private void TryGrantConfiguredPrivilege(string channel, string nick, string? joinUserHost, long generation)
    {
        if (!IsLiveSessionCurrent(generation) || !AppSettings.Instance.AutoPrivilegesEnabled) return;
        if (!Client.IsOnChannel(channel)) return;
        var parsed = AutoPrivilegeRules.Parse(AppSettings.Instance.AutoPrivilegesRules, out var rules);
        // Any parse error disables every rule, not just the malformed one. An empty rule set also
        // ends here.
        if (parsed.Count != 0 || rules.Count == 0) return;
        // Granting requires our own q, a or o in the channel; halfop alone is not enough.
        if (!Client.TryGetChannelUserState(channel, Client.CurrentNick, out ChannelUser? ownUser)
            || ownUser is null
            || !ownUser.Modes.Any(m => m is 'q' or 'a' or 'o'))
            return;
        if (!Client.TryGetChannelUserState(channel, nick, out ChannelUser? joinedUser) || joinedUser is null)
            return;
        string userHost = $"{joinedUser.User}@{joinedUser.Host}";
        // The JOIN's user@host must match the current roster entry. Only a leading '~' on the
        // ident is ignored, so "~bob@h" matches "bob@h". With no JOIN user@host, nothing is
        // granted.
        if (string.IsNullOrWhiteSpace(joinUserHost)
            || !string.Equals(joinUserHost.TrimStart('~'), userHost.TrimStart('~'), StringComparison.OrdinalIgnoreCase))
            return;
        foreach (AutoPrivilegeRule rule in rules)
        {
            if (!string.Equals(rule.Network, Profile.Name, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!Client.IrcEquals(rule.Channel, channel))
                continue;
            // An account of "*" counts as not logged in and never matches.
            bool accountMatch = rule.Kind == "account"
                && !string.IsNullOrWhiteSpace(joinedUser.Account)
                && !string.Equals(joinedUser.Account, "*", StringComparison.OrdinalIgnoreCase)
                && string.Equals(rule.Identity, joinedUser.Account, StringComparison.OrdinalIgnoreCase);
            bool hostMatch = rule.Kind == "userhost"
                && string.Equals(rule.Identity.TrimStart('~'), userHost.TrimStart('~'), StringComparison.OrdinalIgnoreCase);
            if (!accountMatch && !hostMatch)
            {
                // DALnet's self-JOIN user@host can be Buffy-cloaked while NickServ WHOIS reports the real
                // host. Account-only identities need a separate fresh WHOIS comparison before getting ops.
                if (rule.Kind == "account"
                    && string.Equals(Profile.Name, "DALnet", StringComparison.OrdinalIgnoreCase)
                    && Client.IrcEquals(rule.Identity, nick)
                    && !string.IsNullOrWhiteSpace(joinedUser.User)
                    && !string.IsNullOrWhiteSpace(joinedUser.Host))
                {
                    string whoisKey = Client.FoldIrcIdentifier(nick);
                    // At most one WHOIS is in flight per folded nick. A new one is sent only once
                    // the previous entry has expired.
                    if (!(_pendingDalnetPrivileges.TryGetValue(whoisKey, out var existing)
                          && DateTimeOffset.UtcNow < existing.Expires))
                    {
                        // The entry expires after 15 seconds. The cleanup below runs one second
                        // later so that a late reply finds it already expired rather than missing.
                        var pending = new PendingDalnetPrivilege(
                            channel, nick, userHost, rule.Mode, generation, DateTimeOffset.UtcNow.AddSeconds(15));
                        _pendingDalnetPrivileges[whoisKey] = pending;
                        ObserveLiveSessionSend(generation,
                            () => Client.SendRawAsync($"WHOIS {nick} {nick}"),
                            "DALnet auto privilege NickServ verification");
                        _ = RunDelayedForLiveSessionAsync(TimeSpan.FromSeconds(16), generation, () =>
                        {
                            // The entry is removed only if it is still this exact instance, so a
                            // newer pending request for the same nick survives the older timer.
                            if (_pendingDalnetPrivileges.TryGetValue(whoisKey, out var still)
                                && ReferenceEquals(still, pending))
                                _pendingDalnetPrivileges.Remove(whoisKey);
                        });
                    }
                }
                // An account rule that fails here may still be followed by a later userhost rule
                // for the same channel.
                continue;
            }
            if (joinedUser.Modes.Contains(rule.Mode))
                continue;
            // Voice is skipped for anyone already holding q, a, o or h, since it would add
            // nothing.
            if (rule.Mode == 'v' && joinedUser.Modes.Any(m => m is 'q' or 'a' or 'o' or 'h'))
                continue;
            ObserveLiveSessionSend(generation,
                () => Client.SendRawAsync($"MODE {channel} +{rule.Mode} {nick}"),
                "Per-channel auto privilege");
            // Only one mode is granted per join. The first matching rule in settings order wins,
            // and later rules are not tried.
            return;
        }
    }

    private void OnTopicInfo(string channel, string? topic, string? setBy, DateTimeOffset? setAt, long eventGeneration)
    {
        if (!IsLiveSessionCurrent(eventGeneration)) return;
        // Only a Channel-kind buffer is updated. Anything else reports to the server buffer and
        // never stores topic state.
        bool resolvedChannel = _bufferIndex.TryGetValue(channel, out var capturedChannel)
                               && capturedChannel.Kind == BufferKind.Channel;
        var buf = resolvedChannel ? capturedChannel! : ServerBuffer;
        if (topic is null)
        {
            // A missing topic is announced only for an unresolved channel or when a topic was
            // previously set. A repeat refresh of an empty topic stays quiet and clears the
            // marker.
            bool display = !resolvedChannel || !string.IsNullOrEmpty(buf.Topic);
            if (resolvedChannel)
            {
                buf.RawTopic = "";
                buf.Topic = "";
            }
            if (display)
            {
                buf.AddLine(MessageKind.System, "", $"*** No topic is set for {channel}.");
                _announcedTopicSnapshots.Add(channel);
            }
            else _announcedTopicSnapshots.Remove(channel);
            return;
        }
        // 333 has no body and is normally generated by a join/refresh. Show it as actual channel activity,
        // but stay silent unless its owner/time differ from the last snapshot already displayed.
        if (setBy is not null && setAt is not null)
        {
            // Remove consumes the marker, so the setter line prints only directly after a topic
            // line that was actually shown, and only once.
            if (_announcedTopicSnapshots.Remove(channel))
                buf.AddLine(MessageKind.System, "", $"*** Topic set by {setBy} on {setAt.Value.ToLocalTime():f}");
            return;
        }
        string cleanTopic = MircTextFormatter.StripFormatting(topic);
        // Raw and stripped text are both compared, so a change only in colour or formatting codes
        // still counts as a new topic.
        bool changed = !resolvedChannel
                       || !string.Equals(buf.Topic, cleanTopic, StringComparison.Ordinal)
                       || !string.Equals(buf.RawTopic, topic, StringComparison.Ordinal);
        if (resolvedChannel)
        {
            buf.RawTopic = topic;
            buf.Topic = cleanTopic;
        }
        if (changed)
        {
            buf.AddLine(MessageKind.System, "", $"*** Topic for {channel}: {topic}");
            _announcedTopicSnapshots.Add(channel);
        }
        else _announcedTopicSnapshots.Remove(channel);
    }

    private void OnChannelModesInfo(string channel, string summary, long eventGeneration)
    {
        if (!IsLiveSessionCurrent(eventGeneration)) return;
        // The silent flag and its token are consumed by the reply, so the next request for this
        // channel is allowed. ModesDisplay is updated either way.
        bool silent = _silentModeRequests.Remove(channel);
        _silentModeRequestTokens.Remove(channel);
        if (_bufferIndex.TryGetValue(channel, out var buf) && buf.Kind == BufferKind.Channel)
        {
            buf.ModesDisplay = summary;
            if (!silent)
                buf.AddLine(MessageKind.System, "", $"*** Modes for {channel}: {summary}");
        }
        else if (!silent)
            ServerBuffer.AddLine(MessageKind.System, "", $"*** Modes for {channel}: {summary}");
    }

    /// <summary>Starts a best-effort MODE channel query that never opens the lazy #channel buffer as a side effect.</summary>
    public void RequestModesSilently(string channel, long generation)
    {
        channel = (channel ?? "").Trim();
        if (channel.Length == 0 || !IsLiveSessionCurrent(generation)) return;
        if (IsLikelyZncSession())
        {
            // Through ZNC, a channel is queried silently at most once per session under its folded
            // name. The slot is used up even if a request is already in flight.
            string zncKey = Client.FoldIrcIdentifier(channel);
            if (!_silentModeRequestedThisSession.Add(zncKey))
                return;
        }
        // Only one silent request per channel string may be outstanding at a time.
        if (_silentModeRequestTokens.ContainsKey(channel)) return;
        _silentModeRequests.Add(channel);
        long token = NextOneShotRequestToken();
        _silentModeRequestTokens[channel] = token;
        TaskReliability.Observe(SendSilentModeRequestAsync(channel, token, generation), "Channel mode refresh");
    }

    private async Task SendSilentModeRequestAsync(string channel, long token, long generation)
    {
        try
        {
            if (IsLikelyZncSession())
            {
                // Through ZNC, the query waits until the startup quiet period after the session
                // began has passed. If that time has already gone by, it is sent at once.
                DateTimeOffset startupReady = _liveSessionStartedUtc + ZncStartupRecoveryQuietPeriod;
                var delay = startupReady - DateTimeOffset.UtcNow;
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay).ConfigureAwait(false);
                if (!IsLiveSessionCurrent(generation)) return;
            }
            bool sent = await TryRunLiveSessionSendAsync(generation, () => Client.RequestModesAsync(channel));
            if (!sent) return;
        }
        catch
        {
            // On failure, the pending state is cleared on the dispatcher only if this request's
            // token is still current. The exception is rethrown so the observer records it.
            DispatchIfActive(() =>
            {
                if (!IsLiveSessionCurrent(generation)) return;
                if (_silentModeRequestTokens.TryGetValue(channel, out long current) && current == token)
                {
                    _silentModeRequestTokens.Remove(channel);
                    _silentModeRequests.Remove(channel);
                }
            }, DispatcherPriority.Normal);
            throw;
        }
        // If no reply arrives within 15 seconds, the channel is unblocked. The token check keeps a
        // newer request's state intact.
        _ = RunDelayedForLiveSessionAsync(TimeSpan.FromSeconds(15), generation, () =>
        {
            if (_silentModeRequestTokens.TryGetValue(channel, out long current) && current == token)
            {
                _silentModeRequestTokens.Remove(channel);
                _silentModeRequests.Remove(channel);
            }
        });
    }

    private void CheckRepeatOffenderAdvisory(string nick, string userHost, BufferViewModel buf)
    {
        try
        {
            // X and similar services can have host-shaped nicks; never turn their own staff history into a warning.
            if (IsFromKnownService(nick)) return;
            DateTimeOffset now = DateTimeOffset.Now;
            // This is a sliding window: timestamps older than RepeatOffenderCheckBudgetWindow (5
            // s) are dropped first.
            while (_repeatOffenderCheckBudget.Count > 0 && now - _repeatOffenderCheckBudget.Peek() > RepeatOffenderCheckBudgetWindow)
                _repeatOffenderCheckBudget.Dequeue();
            // Once the budget is used up, further joins are skipped, not queued.
            if (_repeatOffenderCheckBudget.Count >= RepeatOffenderChecksPerWindow) return;
            _repeatOffenderCheckBudget.Enqueue(now);

            RepeatOffenderMatch match = RepeatOffenderService.Check(this, nick, userHost);
            // Only histories with at least two enforced cases produce a notice.
            if (!match.HasHistory || match.EnforcedCases < 2) return;
            // The key uses the text after '@', or the whole string when there is none, and is
            // empty for a null userHost.
            string ident = userHost?.Split('@', 2).LastOrDefault() ?? "";
            string chatKey = $"{ident}|{nick}"; // one notice per identity/nick pair per session, across all chats
            // Notice keys are capped at 8192 per session. If AddBoundedSessionKey refuses the key,
            // nothing is shown.
            if (!AddBoundedSessionKey(_repeatOffenderNotified, chatKey, SessionIdentityCacheHardLimit))
                return;
            // At most two reasons are listed.
            string reasons = match.Reasons.Count == 0 ? "local protection history matched" : string.Join("; ", match.Reasons.Take(2));
            buf.AddLine(MessageKind.System, "",
                $"*** Repeat Offender Intelligence: {match.Summary} Match basis: {reasons}. Advisory only - review User History or Moderation Evidence before acting.");
        }
        catch { /* advisory scoring must never take down the join-buffer path */ }
    }

    /// <summary>
    /// Folds the JOIN into the persistent alias tracker and summarises aliases for the join line. The
    /// fold happens on the live event stream only (never from parsed history), so an offline
    /// nick-change cannot be guessed from log text. In protection mode the join summary is withheld -
    /// its read timestamp and apparent "who is online" behaviour are exactly the habits an automated
    /// monitor reacts to - but the alias is still remembered for a later normal-mode join.
    /// </summary>
    /// <returns>The join-line alias summary and its identity bucket, to be recorded as one deduped alert.</returns>
    private (string? Summary, string? IdentityKey) PrepareJoinAliasSummary(string nick, string? userHost, BufferViewModel buf)
    {
        if (IsTransientGuestAlias(nick))
            return (null, null);

        string[] parts = userHost?.Split('@', 2) ?? [];
        string? ident = parts.Length == 2 ? parts[0] : null;
        string? host = parts.Length == 2 ? parts[1] : null;
        if (string.IsNullOrEmpty(host)) return (null, null);
        // For hosts where the ident is part of the identity, a blank ident is not tracked.
        if (UsesIdentForAliasHost(host) && string.IsNullOrWhiteSpace(ident)) return (null, null);

        string identityKey = AliasTrackerIdentityKey(ident, host);
        if (!Profile.KnownAliases.TryGetValue(identityKey, out List<string>? names))
        {
            // Once MaxAutomaticAliasIdentityBuckets identities exist, new identities are neither
            // tracked nor summarised. Existing ones still are.
            if (Profile.KnownAliases.Count >= MaxAutomaticAliasIdentityBuckets)
                return (null, null);
            names = [];
            Profile.KnownAliases[identityKey] = names;
        }

        // Earlier names exclude guest aliases and the joining nick itself, compared
        // case-insensitively.
        List<string> before = names.Where(n => !IsTransientGuestAlias(n) && !string.Equals(n, nick, StringComparison.OrdinalIgnoreCase)).ToList();
        int beforeCount = names.Count;
        // The summary appears once per buffer and identity per session. With no earlier names, no
        // key is spent.
        string displayKey = Client.FoldIrcIdentifier(buf.Name) + "|" + identityKey.ToLowerInvariant();
        bool summaryIsNew = before.Count > 0
                            && AddBoundedSessionKey(_aliasSummaryShownThisSession, displayKey, SessionIdentityCacheHardLimit);
        string? summary = null;
        if (summaryIsNew)
        {
            // Only the last three names are shown. For example, five earlier names show the last
            // three plus "+2 more".
            List<string> shown = before.Count <= 3 ? before : before.Skip(before.Count - 3).ToList();
            int hidden = before.Count - shown.Count;
            summary = "aka " + string.Join(", ", shown);
            if (hidden > 0) summary += $" +{hidden} more (Click for Alias Manager to see all)";
        }
        RecordAlias(identityKey, nick, names);
        // The user list is refreshed only when RecordAlias actually changed the stored list.
        if (names.Count != beforeCount)
            buf.RefreshUsers(persist: false);
        return (summary, summaryIsNew ? identityKey : null);
    }

    public void VerifySelectedChannelMembership(string channel)
    {
        long generation = CaptureLiveSessionGeneration();
        if (!IsLiveSessionCurrent(generation) || State != ConnectionState.Connected
            || string.IsNullOrWhiteSpace(channel) || !Client.IsChannelName(channel)) return;
        // A new live session starts with an empty verified set, so each channel is re-checked once
        // per session.
        if (_selectedChannelNamesVerifiedGeneration != generation)
        {
            _selectedChannelNamesVerified.Clear();
            _selectedChannelNamesVerifiedGeneration = generation;
        }
        if (!_selectedChannelNamesVerified.Add(Client.FoldIrcIdentifier(channel)))
            return;
        // Content protection uses the 353 roster to build its visual block list. A bouncer can deliver
        // chat history while that roster or a reconnect side effect is late, so verify a selected channel
        // once per live session. This never speaks in the channel and never enables a movement mode.
        ObserveLiveSessionSend(generation,
            () => Client.SendRawAsync($"NAMES {channel}"),
            "Selected channel membership verification");
    }

    private void RequestZncRecoveryNamesOnce(string channel, long generation, string operation)
    {
        if (!IsLiveSessionCurrent(generation) || string.IsNullOrWhiteSpace(channel)) return;
        // A bouncer's JOIN replay proves signal, not a current snapshot. NAMES replies repopulate the
        // whole roster, including modes, and the ZNC-only opening gate prevents sync amplification.
        string key = Client.FoldIrcIdentifier(channel);
        // NAMES is sent at most once per folded channel per session, across every recovery path
        // that calls this.
        if (!_zncRecoveryNamesRequestedThisSession.Add(key))
            return;
        ObserveLiveSessionSend(generation,
            () => Client.SendRawAsync($"NAMES {channel}"),
            operation);
    }

    private void QueueRecoveredChannelMaterialization(string channel, long generation)
    {
        if (!IsLiveSessionCurrent(generation) || !Client.IsOnChannel(channel)) return;
        _pendingRecoveredChannelMaterialization.Add(channel);
        // This is a debounce: each call bumps the token, and only the timer of the last call
        // flushes. Channels queued 300 ms apart are flushed together about 1.2 s after the last
        // one.
        long token = ++_pendingRecoveredChannelMaterializationToken;
        TaskReliability.Observe(RunDelayedForLiveSessionAsync(
                TimeSpan.FromMilliseconds(1200), generation, () =>
                {
                    if (token != _pendingRecoveredChannelMaterializationToken) return;
                    FlushRecoveredChannelMaterialization(generation);
                }),
            "Batched ZNC channel recovery");
    }

    private void FlushRecoveredChannelMaterialization(long generation)
    {
        // A stale session drops the whole batch.
        if (!IsLiveSessionCurrent(generation))
        {
            _pendingRecoveredChannelMaterialization.Clear();
            return;
        }
        // Channels no longer joined are dropped, and the rest are processed in case-insensitive
        // name order.
        string[] channels = _pendingRecoveredChannelMaterialization
            .Where(Client.IsOnChannel)
            .OrderBy(channel => channel, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        _pendingRecoveredChannelMaterialization.Clear();
        foreach (string channel in channels)
        {
            // ZNC already replayed a JOIN, or a status-list reply proved ordinary channel activity has
            // recovered the membership. Recreate only a missing/left surface and never replay topic or
            // mode snapshots as though this were a fresh human join.
            if (!_bufferIndex.TryGetValue(channel, out var capturedBuffer)
                || capturedBuffer.Kind != BufferKind.Channel
                || capturedBuffer.IsRetired
                || !capturedBuffer.IsJoinedChannel)
            {
                // The synthetic self-join is flagged as membership recovery and carries no
                // user@host.
                OnChannelJoined(new ChannelJoinedEventArgs
                {
                    Channel = channel,
                    Nick = Client.CurrentNick,
                    IsSelf = true,
                    IsMembershipRecovery = true,
                    UserHost = null
                }, generation);
                if (_bufferIndex.TryGetValue(channel, out var joined))
                {
                    // The roster is persisted only for the buffer currently active.
                    joined.RefreshUsers(joined.IsActive);
                    MaybeStartInheritedProtectionInSimulation(channel, joined);
                }
            }
        }
    }

    public void ReconcileExistingBncChannels()
    {
        long generation = CaptureLiveSessionGeneration();
        if (!IsLiveSessionCurrent(generation) || !IsLikelyZncSession()) return;
        StartSilentWhois(Client.CurrentNick, "Post-startup membership recovery WHOIS", generation);
        StartZncMembershipRecoveryProbe(generation);
    }

    private void StartZncMembershipRecoveryProbe(long generation)
    {
        if (!IsLiveSessionCurrent(generation) || !IsLikelyZncSession()) return;
        // A second start for the same session is ignored while a probe is running.
        if (_zncMembershipProbeActive && _zncMembershipProbeGeneration == generation)
            return;
        _zncMembershipProbeChannels.Clear();
        _zncMembershipProbeGeneration = generation;
        // The 8-second deadline matches the timer below. Whichever comes first, the "Total:" line
        // or the timer, finishes the probe.
        _zncMembershipProbeUntil = DateTimeOffset.UtcNow.AddSeconds(8);
        _zncMembershipProbeActive = true;
        ObserveLiveSessionSend(generation,
            () => Client.SendRawAsync("PRIVMSG *status :ListChans"),
            "ZNC membership ListChans");
        TaskReliability.Observe(RunDelayedForLiveSessionAsync(TimeSpan.FromSeconds(8), generation,
            () => FinishZncMembershipRecoveryProbe(generation)),
            "ZNC membership ListChans verification");
    }

    private bool TryHandleZncMembershipProbeMessage(ChatMessageEventArgs e)
    {
        // While a probe is active, every *status message in this session is consumed and not
        // shown. Returning false leaves other messages untouched.
        if (!_zncMembershipProbeActive || _zncMembershipProbeGeneration != CurrentLiveSessionGeneration
            || DateTimeOffset.UtcNow > _zncMembershipProbeUntil
            || !Client.IrcEquals(e.FromNick, "*status"))
            return false;
        foreach (ZncListChansEntry entry in ZncListChansParser.ExtractEntries(
                     e.Text, Client.NormalizeMembershipChannel, Client.IsChannelName))
        {
            // Some ZNC broadcasts repeat the same status command for each attached client.
            // Do not let a later, identical line erase an already-actionable joined status.
            if (!_zncMembershipProbeChannels.TryGetValue(entry.Channel, out ZncListChansStatus previous)
                || previous == ZncListChansStatus.Unknown
                || entry.Status != ZncListChansStatus.Unknown)
                _zncMembershipProbeChannels[entry.Channel] = entry.Status;
        }
        // The "Total:" summary ends the probe early instead of waiting out the 8 seconds.
        if (MircTextFormatter.StripFormatting(e.Text).Trim().StartsWith("Total:", StringComparison.OrdinalIgnoreCase))
            FinishZncMembershipRecoveryProbe(_zncMembershipProbeGeneration);
        return true;
    }

    private void FinishZncMembershipRecoveryProbe(long generation)
    {
        // Finishing is idempotent: the later of the "Total:" line and the timer does nothing.
        if (!_zncMembershipProbeActive || _zncMembershipProbeGeneration != generation)
            return;
        _zncMembershipProbeActive = false;
        if (!IsLiveSessionCurrent(generation))
        {
            _zncMembershipProbeChannels.Clear();
            return;
        }
        // The results are copied before clearing, so the loop below works on a fixed snapshot.
        var probed = _zncMembershipProbeChannels.ToArray();
        _zncMembershipProbeChannels.Clear();
        foreach ((string channel, ZncListChansStatus status) in probed)
        {
            if (status == ZncListChansStatus.Disabled)
                continue;
            if (status == ZncListChansStatus.Joined)
            {
                // This is ZNC's own affirmative attached-channel state. Reconcile only the local
                // membership marker; NAMES then repopulates the roster/protection data without mutating
                // the remote channel or pretending the user performed a fresh JOIN.
                Client.RestoreBouncerJoinedChannelMembership(channel);
                RequestZncRecoveryNamesOnce(
                    channel,
                    generation,
                    "ZNC joined-channel roster refresh");
                continue;
            }
            bool hasJoinedSurface = _bufferIndex.TryGetValue(channel, out BufferViewModel? stored)
                && stored.Kind == BufferKind.Channel
                && !stored.IsRetired
                && stored.IsJoinedChannel;
            ZncMembershipRecoveryAction action = ZncMembershipRecoveryPlanner.Decide(
                Client.IsOnChannel(channel),
                hasJoinedSurface,
                status);
            if (action == ZncMembershipRecoveryAction.RequestNames)
            {
                RequestZncRecoveryNamesOnce(
                    channel,
                    generation,
                    "ZNC membership existing-channel NAMES");
                continue;
            }
            if (action == ZncMembershipRecoveryAction.None)
                continue;
            ObserveLiveSessionSend(generation,
                () => Client.SendRawAsync($"PRIVMSG *status :Attach {channel}"),
                "ZNC membership Attach");
            // NAMES follows 500 ms after Attach, and only if by then a live joined channel buffer
            // exists.
            TaskReliability.Observe(RunDelayedForLiveSessionAsync(
                TimeSpan.FromMilliseconds(500), generation, () =>
                {
                    if (_bufferIndex.TryGetValue(channel, out var joined)
                        && joined.Kind == BufferKind.Channel
                        && !joined.IsRetired
                        && joined.IsJoinedChannel)
                        ObserveLiveSessionSend(generation,
                            () => Client.SendRawAsync($"NAMES {channel}"),
                            "ZNC membership recovery NAMES");
                }), "ZNC membership post-Attach NAMES");
        }
    }

    /// <summary>
    /// This matches "#name" only when it is not glued to a letter, digit or another '#'.
    /// </summary>
    private static readonly Regex OtherChannelReferenceRegex = new(@"(?<![A-Za-z0-9#])#[A-Za-z0-9][A-Za-z0-9_\-\[\]\\`^{}|]*", RegexOptions.Compiled);
    private static readonly Regex InviteWordingRegex = new(@"\b(?:join|come\s+to|visit|check\s+out|try|invite(?:d|s|ing)?)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    // Hostname-only enough to catch mIRC-era links, but deliberately not emails or operator IPs.
    private static readonly Regex LinkRegex = new(@"(?:(?:https?://|www\.)[^\s<>]+|(?<!@)\b(?:[A-Za-z0-9-]+\.)+[A-Za-z]{2,63}(?:/[^\s<>]*)?)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    // A burst of throughput events must not become one overlay slam per event. Within one channel,
    // flush a cue only every few seconds; a separate activity pulse still preserves the live signal.
    private static readonly TimeSpan MembershipChurnWindow = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan MembershipChurnSummaryInterval = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan SuspiciousNicknameReentryWindow = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan SuspiciousSimulationNoticeInterval = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan NetsplitRejoinWindow = TimeSpan.FromMinutes(10);
    // Split Ircd/Classic and a hub restart emit several QUIT reasons, but without a wholesale
    // NetReport/NETJOIN network report the enclosing 10-minute window would incorrectly brand an
    // ordinary nick-sign-off burst as a netsplit. Before Vigilance is simulation it stays silent.
    private static readonly TimeSpan LikelyNetsplitQuitBurstWindow = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SilentWhoisTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ProtectionIrcOperRepeatCooldown = TimeSpan.FromSeconds(60);
    /// <summary>
    /// This gate is static, so it is shared by every network view model in the process.
    /// </summary>
    private static readonly SemaphoreSlim ProtectionKickCounterGate = new(1, 1);
    private static readonly TimeSpan TimedOutSilentWhoisReplyWindow = TimeSpan.FromMinutes(20);
    private static readonly TimeSpan JoinWhoisTimeout = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan SimulationOutputCoalesceWindow = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan WhoisTimeout = TimeSpan.FromSeconds(8);
    // Manual WHOIS remains silent on networks whose WHOISIDLE block intentionally delays numeric 317.
    // The highlighted identity row owns success/failure for that action.
    private static readonly TimeSpan ManualLookupTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan GameBotObservationWindow = TimeSpan.FromMinutes(2);
    // Confirmed-bot IAL collection is incremental and advisory. Plain bots stay unchecked.
    // ZNC can coalesce command replies into the connected client's active buffer, so /who needs a gap longer
    // than an echoed command burst. Run only a few direct WHO updates per minute, and only on delayed proof of
    // an active/open-chat channel.
    private static readonly TimeSpan ZncBackgroundWhoSpacing
        = IalWhoSchedulerPolicy.ZncSpacing;
    private static readonly TimeSpan DirectBackgroundWhoSpacing
        = IalWhoSchedulerPolicy.DirectSpacing;
    // ZNC can return useful WHOIS data after history replay. Allow the observed replay
    // case enough time before the next passive request, while still isolating a real timeout.
    private static readonly TimeSpan ZncBackgroundWhoReplyTimeout = TimeSpan.FromSeconds(18);
    // Manual lookups keep the tighter spacing above. Unsolicited enrichment has its own modest
    // ceiling so a busy ZNC replay cannot create a steady WHOIS stream on trailing-# buffers.
    private static readonly TimeSpan ZncAutomaticWhoisSpacing = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan ZncReconnectWhoisCooldown = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ZncStartupRecoveryQuietPeriod
        = ZncStartupRecoveryPolicy.QuietPeriod;
    private static readonly TimeSpan RepeatOffenderCheckBudgetWindow = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Ordinal, case-insensitive equality.
    /// </summary>
    internal static bool EqualsIgnoreCase(string left, string right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}
