/*
 * Runs nickname and user-identity protection checks for channel users and manages the silent WHOIS
 * lookups those checks depend on. The nickname check first scores the nick with a shape heuristic,
 * which can be raised by moderation history. If the score stays below the threshold, it falls back
 * to blocked patterns. Both paths count offenses, remember flagged joins for rapid re-entry
 * detection and then run the escalating action. The identity check matches user, host, account and
 * real name, and when data is missing it queues the channel context and asks for a silent WHOIS.
 * Silent WHOIS requests are deduplicated by folded nick, carry a timeout token, and on likely ZNC
 * sessions automatic ones pass through a counted queue and a gate before being sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorreTia.App.ViewModels
{
    public sealed partial class NetworkViewModel : ViewModelBase
    {
        // --- Nickname protection v0.9.0 -----------------------------------

        private void EnsureLocalFloodGuardCapacity(DateTimeOffset now)
        {
            // Bounds the churn and re-entry dictionaries: entries that have expired are dropped
            // first, and oldest-first trimming happens only if a collection is still at its hard
            // limit. Each query is copied to a list before removal so the dictionary is not
            // changed while the query is still reading it.
            foreach (var key in _membershipChurn
                .Where(x => now - x.Value.LastSeenAt > TimeSpan.FromMinutes(2))
                .Select(x => x.Key)
                .ToList())
            {
                _membershipChurn.Remove(key);
            }

            // A re-entry record is only useful inside SuspiciousNicknameReentryWindow, so anything
            // older can never make a join count as rapid.
            foreach (var key in _suspiciousNicknameReentries
                .Where(x => now - x.Value.LastFlaggedJoinAt > SuspiciousNicknameReentryWindow)
                .Select(x => x.Key)
                .ToList())
            {
                _suspiciousNicknameReentries.Remove(key);
            }

            // Trims down to 3072 entries, oldest LastSeenAt first, but always removes at least
            // one. Example: 4100 entries remove 1028; a hard limit of 3000 reached at 3000 entries
            // gives Max(1, -72) = 1 removal.
            if (_membershipChurn.Count >= MembershipChurnStateHardLimit)
            {
                var removeCount = Math.Max(1, _membershipChurn.Count - 3072);
                foreach (var key in _membershipChurn
                    .OrderBy(x => x.Value.LastSeenAt)
                    .Take(removeCount)
                    .Select(x => x.Key)
                    .ToList())
                {
                    _membershipChurn.Remove(key);
                }
            }

            // Same trimming for re-entry records, down to 1536 entries ordered by
            // LastFlaggedJoinAt, with at least one removed.
            if (_suspiciousNicknameReentries.Count >= SuspiciousReentryStateHardLimit)
            {
                var removeCount = Math.Max(1, _suspiciousNicknameReentries.Count - 1536);
                foreach (var key in _suspiciousNicknameReentries
                    .OrderBy(x => x.Value.LastFlaggedJoinAt)
                    .Take(removeCount)
                    .Select(x => x.Key)
                    .ToList())
                {
                    _suspiciousNicknameReentries.Remove(key);
                }
            }
        }

        /// <summary>
        /// observedUserHost may be a full "user@host" or a bare host. isJoin decides whether the
        /// event is recorded for re-entry detection. Offenses are counted on every flagged call,
        /// but a re-entry record is written only for joins.
        /// </summary>
        private void CheckNicknameProtection(
            string channel,
            string nick,
            BufferViewModel buf,
            string? observedUserHost = null,
            bool isJoin = false)
        {
            // Off mode or disabled nickname settings end the check before any state is read or
            // changed.
            var profile = GetProtectionProfile(channel);
            if (profile.Mode == Models.ProtectionRunMode.Off)
                return;

            var settings = profile.NicknameProtection;
            if (!settings.Enabled)
                return;

            TorreTia.Core.ChannelUser? channelUser = null;
            // The user lookup uses state.Name, the name the client holds for the channel, rather
            // than the channel string passed in.
            if (Client.TryGetChannelState(channel, out var state) &&
                Client.TryGetChannelUserState(state.Name, nick, out var user))
            {
                channelUser = user;
            }

            string? userHost = channelUser?.Host;
            if (string.IsNullOrWhiteSpace(userHost) &&
                !string.IsNullOrWhiteSpace(observedUserHost))
            {
                var hostIndex = observedUserHost.LastIndexOf('@');
                userHost = hostIndex >= 0 && hostIndex < observedUserHost.Length - 1
                    ? observedUserHost[(hostIndex + 1)..]
                    : observedUserHost;
            }

            // The mask never contains the nick. It is the observed value when that contains '@',
            // otherwise "user@host" built from the channel user when both parts are known,
            // otherwise null.
            var currentMask = !string.IsNullOrWhiteSpace(observedUserHost) &&
                              observedUserHost.Contains('@')
                ? observedUserHost
                : channelUser is not null &&
                  !string.IsNullOrWhiteSpace(channelUser.User) &&
                  !string.IsNullOrWhiteSpace(channelUser.Host)
                    ? $"{channelUser.User}@{channelUser.Host}"
                    : null;

            // Heuristic detector first. It is shape-based and does not require WHOIS,
            // so randomly generated nicknames can be acted on straight away.
            if (settings.DetectSuspiciousNicknames)
            {
                var assessment = Services.SuspiciousNicknameDetector.Analyze(nick);
                var threshold = Services.SuspiciousNicknameDetector.ThresholdFor(settings.SuspiciousSensitivity);
                var reasons = new List<string>(assessment.Reasons);
                var score = assessment.Score;
                // The history boost only applies to a nick that already looks somewhat suspicious
                // (score 25 or more) and has a known mask, because the lookup matches that exact
                // identity.
                if (settings.UseModerationHistoryConfidence &&
                    score >= 25 &&
                    !string.IsNullOrWhiteSpace(currentMask))
                {
                    var history = Services.UserModerationHistoryService.GetExactIdentitySummary(
                        Profile.Name,
                        Profile.Host,
                        currentMask,
                        channel);
                    // Strong history means at least 3 ban-kicks, or at least 5 kicks with 3 or
                    // more of them recent. It adds 50, capped at 100, so a score of 40 becomes 90
                    // and 70 becomes 100.
                    if (history.BanKicks >= 3 || (history.Kicks >= 5 && history.Recent30DayKicks >= 3))
                    {
                        score = Math.Min(100, score + 50);
                        reasons.Add($"strong exact-user history ({history.Kicks} kicks / {history.BanKicks} ban-kicks)");
                    }
                }
                // Below the threshold, control falls through to the blocked-pattern check, so a
                // nick can still be caught by a pattern.
                if (score >= threshold)
                {
                    var now = DateTimeOffset.Now;
                    // The re-entry identity prefers the mask, then "*@host", then the bare nick.
                    // Both parts are lowercased so joins differing only in case share one record.
                    var reentryIdentity = currentMask ?? (userHost is not null ? $"*@{userHost}" : nick);
                    var reentryKey = (channel.ToLowerInvariant(), reentryIdentity.ToLowerInvariant());
                    _suspiciousNicknameReentries.TryGetValue(reentryKey, out var previousReentryState);
                    // Only a join counts as rapid re-entry, and only when the same identity had a
                    // flagged join within the window.
                    var rapidReentry = isJoin &&
                        previousReentryState is not null &&
                        now - previousReentryState.LastFlaggedJoinAt <= SuspiciousNicknameReentryWindow;
                    var baseReason = reasons.Count == 0 ? "unusual nickname shape" : string.Join(", ", reasons);
                    // The elapsed seconds are clamped at zero so a clock step backwards cannot
                    // print a negative gap.
                    var detail = rapidReentry
                        ? $"Rapid suspicious re-entry by '{nick}' (same user@host, {(int)Math.Max(0d, (now - previousReentryState!.LastFlaggedJoinAt).TotalSeconds)}s since the previous flagged join); score {score}/100 (threshold {threshold})."
                        : $"Suspicious/random nickname '{nick}' scored {score}/100 (threshold {threshold}): {baseReason}.";

                    // Exemptions need the channel user record, so a user unknown to channel state
                    // is never exempted here.
                    if (channelUser is not null)
                    {
                        var exemption = GetProtectionExemptionReason(
                            profile,
                            channel,
                            "Nickname Protection",
                            nick,
                            channelUser,
                            userHost);
                        if (exemption is not null)
                        {
                            // Outside simulation, an exempt user is skipped silently, with no
                            // offense counted and no re-entry recorded.
                            if (profile.Mode == Models.ProtectionRunMode.Simulation)
                                ReportSimulationExemption(buf, "Nickname Protection", detail, exemption);
                            return;
                        }
                    }

                    var offenseKey = (channel, currentMask ?? userHost ?? nick);
                    // The offense is counted before the action is chosen, so the first offense
                    // selects the action for count 1.
                    var offenseCount = IncrementBoundedOffense(_nicknameProtectionOffenseCounts, offenseKey);
                    if (isJoin)
                    {
                        // Capacity is enforced only when a new record is about to be added.
                        // Updating an existing record cannot grow the dictionary.
                        if (previousReentryState is null)
                            EnsureLocalFloodGuardCapacity(now);
                        previousReentryState ??= new SuspiciousNicknameReentryState();
                        previousReentryState.LastFlaggedJoinAt = now;
                        _suspiciousNicknameReentries[reentryKey] = previousReentryState;
                    }

                    // A null action means none is configured for this offense count. The offense
                    // and re-entry accounting above still stands.
                    var suspiciousAction = GetNextProtectionAction(settings.Actions, offenseCount);
                    if (suspiciousAction is null)
                        return;

                    // A long-running simulation can see the same rapid handoff repeat during a flood.
                    // Preserve the first notice and the action/offense accounting, but do not bury the
                    // operator in an identical notice for every event.
                    if (rapidReentry && profile.Mode == Models.ProtectionRunMode.Simulation && previousReentryState is not null)
                    {
                        // A default timestamp means no visible simulation notice has been written
                        // yet for this identity, so the first one always passes.
                        var canWriteVisibleNotice = previousReentryState.LastSimulationNoticeAt == default ||
                            now - previousReentryState.LastSimulationNoticeAt >= SuspiciousSimulationNoticeInterval;

                        if (!canWriteVisibleNotice)
                        {
                            // A suppressed notice returns before ExecuteProtectionAction, so
                            // nothing is written for this event; it is only counted for the next
                            // visible notice.
                            previousReentryState.SuppressedSimulationNotices++;
                            return;
                        }

                        if (previousReentryState.SuppressedSimulationNotices > 0)
                        {
                            // Example: one suppressed notice appends "1 additional rapid re-entry
                            // simulation notice was coalesced."; three append "3 additional rapid
                            // re-entry simulation notices were coalesced." The counter then
                            // restarts at zero.
                            detail += $" {previousReentryState.SuppressedSimulationNotices} additional rapid re-entry simulation notice" +
                                      $"{(previousReentryState.SuppressedSimulationNotices == 1 ? " was" : "s were")} coalesced.";
                            previousReentryState.SuppressedSimulationNotices = 0;
                        }

                        previousReentryState.LastSimulationNoticeAt = now;
                    }

                    ExecuteProtectionAction(
                        suspiciousAction,
                        channel,
                        nick,
                        userHost ?? "*",
                        buf,
                        "Nickname Protection",
                        detail);
                    // Once the heuristic has flagged the nick, blocked patterns are not checked,
                    // so one event yields at most one action.
                    return;
                }
            }

            if (settings.Patterns.Count == 0)
                return;

            // Patterns are tried in configured order and the first match is reported.
            var matchedPattern = settings.Patterns.FirstOrDefault(pattern =>
                Services.NicknameProtectionMatcher.Matches(nick, pattern, settings));
            if (matchedPattern is null)
                return;

            // This path uses the same re-entry dictionary as the heuristic path. A pattern match
            // right after a heuristic flag for the same identity therefore counts as rapid
            // re-entry.
            var matchedNow = DateTimeOffset.Now;
            var matchedIdentity = currentMask ?? (userHost is not null ? $"*@{userHost}" : nick);
            var matchedReentryKey = (channel.ToLowerInvariant(), matchedIdentity.ToLowerInvariant());
            _suspiciousNicknameReentries.TryGetValue(matchedReentryKey, out var matchedReentryState);
            var matchedRapidReentry = isJoin &&
                matchedReentryState is not null &&
                matchedNow - matchedReentryState.LastFlaggedJoinAt <= SuspiciousNicknameReentryWindow;
            var matchedBaseDetail = $"Nickname '{nick}' matched blocked pattern '{matchedPattern}'.";
            var matchedDetail = matchedRapidReentry
                ? $"Rapid nickname-protection re-entry by '{nick}' (same user@host, {(int)Math.Max(0d, (matchedNow - matchedReentryState!.LastFlaggedJoinAt).TotalSeconds)}s since the previous flagged join); current nick matched blocked pattern '{matchedPattern}'."
                : matchedBaseDetail;

            if (channelUser is not null)
            {
                // A channel exemption stops moderation for that user even if
                // their nickname matches a blocked pattern.
                var exemption = GetProtectionExemptionReason(
                    profile,
                    channel,
                    "Nickname Protection",
                    nick,
                    channelUser,
                    userHost);
                if (exemption is not null)
                {
                    // Only simulation reports the exemption.
                    if (profile.Mode == Models.ProtectionRunMode.Simulation)
                        ReportSimulationExemption(buf, "Nickname Protection", matchedDetail, exemption);
                    return;
                }
            }

            // Track offenses by the best available identity (mask, host or nick)
            // so repeated actions still escalate correctly.
            var matchedOffenseKey = (channel, currentMask ?? userHost ?? nick);
            var matchedOffenseCount = IncrementBoundedOffense(_nicknameProtectionOffenseCounts, matchedOffenseKey);

            if (isJoin)
            {
                if (matchedReentryState is null)
                    EnsureLocalFloodGuardCapacity(matchedNow);
                matchedReentryState ??= new SuspiciousNicknameReentryState();
                matchedReentryState.LastFlaggedJoinAt = matchedNow;
                _suspiciousNicknameReentries[matchedReentryKey] = matchedReentryState;
            }

            // As in the heuristic path, a missing action for this count ends the check after
            // accounting.
            var matchedAction = GetNextProtectionAction(settings.Actions, matchedOffenseCount);
            if (matchedAction is null)
                return;

            // Repeated pattern-match notices during simulation are coalesced with the same
            // interval rule as the heuristic path.
            if (matchedRapidReentry && profile.Mode == Models.ProtectionRunMode.Simulation && matchedReentryState is not null)
            {
                var canWriteVisibleNotice = matchedReentryState.LastSimulationNoticeAt == default ||
                    matchedNow - matchedReentryState.LastSimulationNoticeAt >= SuspiciousSimulationNoticeInterval;

                if (!canWriteVisibleNotice)
                {
                    matchedReentryState.SuppressedSimulationNotices++;
                    return;
                }

                if (matchedReentryState.SuppressedSimulationNotices > 0)
                {
                    matchedDetail += $" {matchedReentryState.SuppressedSimulationNotices} additional rapid re-entry simulation notice" +
                                      $"{(matchedReentryState.SuppressedSimulationNotices == 1 ? " was" : "s were")} coalesced.";
                    matchedReentryState.SuppressedSimulationNotices = 0;
                }

                matchedReentryState.LastSimulationNoticeAt = matchedNow;
            }

            // "*" is passed when no host could be determined.
            ExecuteProtectionAction(
                matchedAction,
                channel,
                nick,
                userHost ?? "*",
                buf,
                "Nickname Protection",
                matchedDetail);
        }

        /// <summary>
        /// Local identity enforcement against user, host, account and real-name
        /// patterns, using WHOIS data when it is available.
        /// </summary>
        private void CheckUserIdentityProtection(
            string channel,
            string nick,
            BufferViewModel buf,
            bool requestWhoisIfNeeded,
            TorreTia.Core.WhoisInfo? whois = null)
        {
            // Unlike the nickname check, this also requires AllOtherProtectionsEnabled. Users
            // missing from the client's channel state are skipped.
            var profile = GetProtectionProfile(channel);
            if (profile.Mode == Models.ProtectionRunMode.Off || !profile.Options.AllOtherProtectionsEnabled)
                return;

            var settings = profile.UserIdentityProtection;
            if (!settings.Enabled)
                return;

            // Known operators are never checked.
            if (_knownOperNicks.Contains(nick))
                return;

            if (!Client.TryGetChannelState(channel, out var state) ||
                !Client.TryGetChannelUserState(state.Name, nick, out var user))
            {
                return;
            }

            // WHOIS values take precedence over channel state. The real name comes only from
            // WHOIS, so without a WHOIS reply real-name patterns cannot match.
            var evaluatedUser = whois?.User ?? user.User;
            var evaluatedHost = whois?.Host ?? user.Host;
            var evaluatedAccount = whois?.Account ?? user.Account;
            var evaluatedRealName = whois?.RealName;

            var match = Services.UserIdentityProtectionMatcher.FindMatch(
                evaluatedUser,
                evaluatedHost,
                evaluatedAccount,
                evaluatedRealName,
                settings);
            if (match is not null)
            {
                // A match without a host takes no action, because the action and the offense key
                // both rely on the host.
                if (string.IsNullOrEmpty(evaluatedHost))
                    return;

                // Skip a repeated match of the same rule for the same user
                // within a short interval.
                var rootVerificationKey = (channel, nick, match.Value.Field, match.Value.Pattern);
                var rootNow = DateTimeOffset.Now;
                // Repeats of the same field and pattern for the same nick within 10 seconds are
                // ignored. The timestamp is stored before the action is chosen, so a match that
                // gets no action also suppresses repeats.
                if (_recentIdentityProtectionMatches.TryGetValue(rootVerificationKey, out var rootVerifiedAt) &&
                    rootNow - rootVerifiedAt < TimeSpan.FromSeconds(10))
                {
                    return;
                }
                _recentIdentityProtectionMatches[rootVerificationKey] = rootNow;

                // The offense identity is the host when it is not blank, otherwise the account,
                // otherwise the nick. Offenses therefore escalate per host even across nick
                // changes.
                var offenseIdentity = !string.IsNullOrWhiteSpace(evaluatedHost)
                    ? evaluatedHost
                    : !string.IsNullOrWhiteSpace(evaluatedAccount)
                        ? evaluatedAccount
                        : nick;
                var offenseKey = (channel, offenseIdentity);
                var offenseCount = IncrementBoundedOffense(_identityProtectionOffenseCounts, offenseKey);
                var action = GetNextProtectionAction(settings.Actions, offenseCount);
                if (action is null)
                    return;

                var detail = $"{match.Value.Field} '{match.Value.Value}' matched blocked pattern '{match.Value.Pattern}'.";
                // The action runs first and then a standalone protection line is written to the
                // buffer, naming the lowercased field.
                ExecuteProtectionAction(action, channel, nick, evaluatedHost, buf, "User Identity Protection", detail);
                buf.AddLine(MessageKind.Protection, "", $"*** User identity protection: {nick}'s {match.Value.Field.ToLowerInvariant()} matched blocked pattern '{match.Value.Pattern}'.", standaloneMessage: true);
                return;
            }

            // WHOIS is needed when real-name patterns exist, or when account patterns exist but
            // the account is still unknown.
            var needsWhois = settings.RealNamePatterns.Count > 0 ||
                (settings.AccountPatterns.Count > 0 && string.IsNullOrWhiteSpace(evaluatedAccount));
            if (requestWhoisIfNeeded &&
                needsWhois)
            {
                // Pending contexts are kept per nick. New nicks are refused once
                // PendingIdentityWhoisHardLimit is reached, and in that case no WHOIS is started.
                if (!_pendingIdentityProtectionWhois.TryGetValue(nick, out var pending))
                {
                    // A parsed, bounded NAMES list can contain hundreds of
                    // visible users; never let one profile allocate a
                    // contextual WHOIS queue for each of them at once.
                    if (_pendingIdentityProtectionWhois.Count >= PendingIdentityWhoisHardLimit)
                        return;
                    pending = new List<(string, BufferViewModel)>();
                    _pendingIdentityProtectionWhois[nick] = pending;
                }
                // Each nick keeps at most PendingWhoisContextsPerNickLimit contexts, one per
                // channel compared case-insensitively. The WHOIS is still requested when the
                // context is not added.
                if (pending.Count < PendingWhoisContextsPerNickLimit &&
                    !pending.Any(x => string.Equals(x.Item1, channel, StringComparison.OrdinalIgnoreCase)))
                {
                    pending.Add((channel, buf));
                }
                StartSilentWhois(nick, "Silent WHOIS");
            }
        }

        /// <summary>
        /// Returns false for a key already present. At the limit it removes a quarter of hardLimit
        /// (at least one) in the set's enumeration order, not by age. Example: hardLimit 1000
        /// removes 250, and hardLimit 3 removes 1.
        /// </summary>
        private static bool AddBoundedSessionKey(HashSet<string> keys, string key, int hardLimit)
        {
            if (keys.Contains(key))
                return false;

            if (keys.Count >= hardLimit)
            {
                var removeCount = Math.Max(1, hardLimit / 4);
                foreach (var existing in keys.Take(removeCount).ToList())
                {
                    keys.Remove(existing);
                }
            }
            return keys.Add(key);
        }

        /// <summary>
        /// Records that a WHOIS for the folded nick timed out, so a reply arriving before now plus
        /// TimedOutSilentWhoisReplyWindow can be recognized. UtcNow matches the clock used by
        /// IsLateTimedOutSilentWhois.
        /// </summary>
        private void MarkTimedOutSilentWhois(string foldedNick)
        {
            var now = DateTimeOffset.UtcNow;
            // At capacity, expired entries go first. Only if that frees nothing are the quarter
            // with the earliest expiry removed.
            if (_timedOutSilentWhoisUntil.Count >= SessionIdentityCacheHardLimit)
            {
                foreach (var key in _timedOutSilentWhoisUntil
                    .Where(p => p.Value <= now)
                    .Select(p => p.Key)
                    .ToList())
                {
                    _timedOutSilentWhoisUntil.Remove(key);
                }
                if (_timedOutSilentWhoisUntil.Count >= SessionIdentityCacheHardLimit)
                {
                    foreach (var key in _timedOutSilentWhoisUntil
                        .OrderBy(p => p.Value)
                        .Take(Math.Max(1, SessionIdentityCacheHardLimit / 4))
                        .Select(p => p.Key)
                        .ToList())
                    {
                        _timedOutSilentWhoisUntil.Remove(key);
                    }
                }
            }
            _timedOutSilentWhoisUntil[foldedNick] = now + TimedOutSilentWhoisReplyWindow;
        }

        /// <summary>
        /// True while the timed-out window for the nick is still open. An expired entry is removed
        /// here on first lookup, so expired entries are cleaned up lazily.
        /// </summary>
        private bool IsLateTimedOutSilentWhois(string nick)
        {
            var key = Client.FoldIrcIdentifier(nick);
            if (!_timedOutSilentWhoisUntil.TryGetValue(key, out var until))
                return false;
            if (until > DateTimeOffset.UtcNow)
                return true;
            _timedOutSilentWhoisUntil.Remove(key);
            return false;
        }

        /// <summary>
        /// Returns false for a blank nick or when a silent WHOIS for the folded nick is already
        /// outstanding. Otherwise it issues a fresh token and schedules the timeout.
        /// </summary>
        private bool RegisterSilentWhois(string nick)
        {
            if (string.IsNullOrWhiteSpace(nick))
                return false;
            var folded = Client.FoldIrcIdentifier(nick);
            if (!_silentWhoisNicks.Add(folded))
                return false;

            // Interlocked gives each request a unique, increasing token. The timeout closure
            // compares against it, so a request completed through CompleteSilentWhois leaves its
            // timeout doing nothing.
            var requestToken = System.Threading.Interlocked.Increment(ref _silentWhoisRequestSerial);
            _silentWhoisRequestTokens[folded] = requestToken;
            var generation = CurrentLiveSessionGeneration;
            RunDelayedForLiveSessionAsync(SilentWhoisTimeout, generation, () =>
            {
                // Only the still-outstanding request owns this timeout. A WHOIS retry for the same nick
                // installs a newer token and remains valid until its own timeout or completion.
                if (_silentWhoisRequestTokens.TryGetValue(folded, out var activeToken) && activeToken == requestToken)
                {
                    // On timeout the nick is no longer outstanding, is marked as timed out for
                    // late replies, and every check waiting on it is dropped, with manual scans
                    // recording the timeout.
                    _silentWhoisRequestTokens.Remove(folded);
                    _silentWhoisNicks.Remove(folded);
                    MarkTimedOutSilentWhois(folded);
                    _hostLookupRequested.Remove(nick);
                    ClearSilentWhoisDependents(nick, markManualScanTimeout: true);
                }
            });
            return true;
        }

        /// <summary>
        /// Automatic requests are those whose operation is exactly "Silent WHOIS". On likely ZNC
        /// sessions they are dropped during the suppression window or when the queue counter would
        /// exceed MaxAutomaticSilentWhoisQueue.
        /// </summary>
        private bool StartSilentWhois(string nick, string operation, long generation)
        {
            if (!IsLiveSessionCurrent(generation))
                return false;

            var automatic = string.Equals(operation, "Silent WHOIS", StringComparison.Ordinal);
            if (automatic && IsLikelyZncSession())
            {
                if (DateTimeOffset.UtcNow < _automaticWhoisSuppressUntil)
                {
                    // Automatic lookups are suspended for now; drop this optional refresh.
                    ClearSilentWhoisDependents(nick, markManualScanTimeout: false);
                    return false;
                }
                // The counter is raised before registration. Every later exit decrements it once:
                // registration failure here, or the early return or finally block in
                // SendRegisteredSilentWhoisAsync.
                if (System.Threading.Interlocked.Increment(ref _automaticSilentWhoisQueued) > MaxAutomaticSilentWhoisQueue)
                {
                    System.Threading.Interlocked.Decrement(ref _automaticSilentWhoisQueued);
                    // The automatic queue is full; drop this request.
                    ClearSilentWhoisDependents(nick, markManualScanTimeout: false);
                    return false;
                }
            }

            // A nick that is already outstanding is not sent twice. The queue slot taken above is
            // handed back.
            if (!RegisterSilentWhois(nick))
            {
                if (automatic && IsLikelyZncSession())
                    System.Threading.Interlocked.Decrement(ref _automaticSilentWhoisQueued);
                return false;
            }

            // Only automatic WHOIS work on ZNC sessions is ordered through the gate.
            Services.TaskReliability.Observe(
                SendRegisteredSilentWhoisAsync(nick, generation, automatic && IsLikelyZncSession()),
                operation);
            return true;
        }

        /// <summary>
        /// throttleForZnc means the caller has counted this request in the automatic queue, so this
        /// method must release that count on every path.
        /// </summary>
        private async System.Threading.Tasks.Task SendRegisteredSilentWhoisAsync(
            string nick,
            long generation,
            bool throttleForZnc,
            bool requestIdleAndSignon = false)
        {
            if (!IsLiveSessionCurrent(generation))
            {
                // This early return is outside the try, so the finally block will not decrement
                // the counter and it is done here.
                if (throttleForZnc)
                    System.Threading.Interlocked.Decrement(ref _automaticSilentWhoisQueued);
                return;
            }

            var gateHeld = false;
            try
            {
                if (throttleForZnc)
                {
                    // The gate serializes automatic ZNC lookups. Any background WHO pause is
                    // waited out while the gate is held, so later requests also wait.
                    await _automaticSilentWhoisGate.WaitAsync().ConfigureAwait(false);
                    gateHeld = true;

                    var now = System.DateTimeOffset.UtcNow;
                    if (_backgroundWhoPauseUntil > now)
                        await System.Threading.Tasks.Task.Delay(_backgroundWhoPauseUntil - now).ConfigureAwait(false);
                    if (!IsLiveSessionCurrent(generation))
                        return;

                    // The request may have completed while waiting for the gate.
                    if (!_silentWhoisNicks.Contains(Client.FoldIrcIdentifier(nick)))
                        return;
                }

                // When the live-session send does not run, the method returns without the spacing
                // delay.
                if (!await TryRunLiveSessionSendAsync(generation, () => Client.WhoisAsync(nick, requestIdleAndSignon)))
                    return;

                if (throttleForZnc)
                {
                    // Space automatic requests apart.
                    await System.Threading.Tasks.Task.Delay(ZncAutomaticWhoisSpacing).ConfigureAwait(false);
                }
            }
            catch
            {
                // On a send failure, cleanup is dispatched as if the request had timed out, and
                // the exception is rethrown for the observer.
                DispatchIfActive(() =>
                {
                    CompleteSilentWhois(nick);
                    _hostLookupRequested.Remove(nick);
                    ClearSilentWhoisDependents(nick, markManualScanTimeout: true);
                }, System.Windows.Threading.DispatcherPriority.Normal);
                throw;
            }
            finally
            {
                // The gate is released only if it was acquired, and the queue slot is returned
                // exactly once, including after early returns inside the try.
                if (gateHeld)
                    _automaticSilentWhoisGate.Release();
                if (throttleForZnc)
                    System.Threading.Interlocked.Decrement(ref _automaticSilentWhoisQueued);
            }
        }

        /// <summary>
        /// Returns whether the nick had an outstanding request. Removing the token disarms the
        /// pending timeout closure.
        /// </summary>
        private bool CompleteSilentWhois(string nick)
        {
            var folded = Client.FoldIrcIdentifier(nick);
            _silentWhoisRequestTokens.Remove(folded);
            return _silentWhoisNicks.Remove(folded);
        }

        // Drops every pending check that waits for this nick's WHOIS reply.
        private void ClearSilentWhoisDependents(string nick, bool markManualScanTimeout)
        {
            // Before the pending bad-channel checks are dropped, each entry carrying a manual scan
            // id gets a timeout key so that scan can report the missing reply. These collections
            // are keyed by the nick as given, not folded.
            if (markManualScanTimeout && _pendingBadChannelsCheck.TryGetValue(nick, out var badChannels))
            {
                foreach (var badChannel in badChannels)
                {
                    if (badChannel.Item3 is { } scanId)
                        _manualBadChannelWhoisTimeouts.Add(BuildManualBadChannelWhoisTimeoutKey(scanId, badChannel.Item1, nick));
                }
            }

            _pendingCloneCheck.Remove(nick);
            _pendingOperAnnounce.Remove(nick);
            _pendingBadChannelsCheck.Remove(nick);
            _pendingJoinWhois.Remove(nick);
            _pendingIdentityProtectionWhois.Remove(nick);
            // A pending services host lookup is cleared only when it targets this nick under IRC
            // equality, and its token is reset along with it.
            if (Client.IrcEquals(_pendingServicesHostLookup, nick))
            {
                _pendingServicesHostLookup = null;
                _pendingServicesHostLookupToken = 0;
            }
        }

        /// <summary>
        /// On failure nick is empty and userHost is null despite its non-nullable type, so callers
        /// must check the return value first.
        /// </summary>
        public bool TryGetLastJoinModerationTarget(string channel, out string nick, out string userHost)
        {
            // Returns the nick and mask of the last join moderation remembered for the channel.
            if (_lastJoinModerationByChannel.TryGetValue(channel, out var value))
            {
                // The stored tuple holds the nick first and the user@host second.
                nick = value.Item1;
                userHost = value.Item2;
                return true;
            }
            nick = "";
            userHost = null!;
            return false;
        }

        /// <summary>
        /// The remembered target is forgotten only when the history service reports that it cleared
        /// something. Otherwise it stays, so a later call can try again.
        /// </summary>
        public void ClearLastJoinModerationHistory(string channel)
        {
            if (!TryGetLastJoinModerationTarget(channel, out var nick, out var userHost))
                return;

            if (Services.UserModerationHistoryService.TryClearForUser(Profile.Name, Profile.Host, nick, userHost))
                _lastJoinModerationByChannel.Remove(channel);
        }
    }
}
