using TorreTia.App;
using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace TorreTia.App.ViewModels;

public sealed partial class NetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Session state is updated first. Then queued follow-ups are consumed, and finally one display
    /// route is chosen, ending in an optional location lookup.
    /// </summary>
    private void OnWhoisResult(WhoisResultEventArgs e)
    {
        var info = e.Info;
        ObserveWatchedNickChannels(info);
        CompleteDalnetPrivilegeWhois(info);
        // Live channel membership is authoritative. Do not treat WHOIS's advisory channel list as a join, because
        // services and non-IRC-operators can still be shown joining/leaving.
        if (!string.IsNullOrWhiteSpace(info.Nick)
            && Client.IrcEquals(info.Nick, Client.CurrentNick)
            && info.Channels.Count > 0)
        {
            // One generation covers every recovery NAMES from this reply, so none are sent on a
            // session that replaced this one.
            var membershipGeneration = CaptureLiveSessionGeneration();
            foreach (var advertisedChannel in info.Channels)
            {
                var channel = Client.NormalizeMembershipChannel(advertisedChannel);
                // Channels already in the live session need no NAMES check.
                if (string.IsNullOrWhiteSpace(channel) || Client.IsOnChannel(channel))
                    continue;

                // WHOIS channel fields are advisory on the IRC families TorreTia targets most heavily, but self
                // WHOIS can occasionally disagree with the live session model. NAMES is the protocol-level
                // membership check, and the started BNC must still own that post-ZNCAUTH NAMES count.
                if (IsLikelyZncSession())
                    RequestZncRecoveryNamesOnce(channel, membershipGeneration, "Membership recovery NAMES");
                else
                    ObserveLiveSessionSend(membershipGeneration, () => Client.SendRawAsync("NAMES " + channel), "Membership recovery NAMES");
            }
        }

        var networkOperatorConfirmed = WhoisConfirmsIrcOperator(info);
        if (networkOperatorConfirmed && !string.IsNullOrWhiteSpace(info.Nick))
            AddBoundedSessionKey(_knownOperNicks, info.Nick, SessionIdentityCacheHardLimit);
        var affectedMembershipChannels = new List<string>();
        foreach (var channel in Client.Channels.Values)
        {
            if (!Client.TryGetChannelUserState(channel.Name, info.Nick, out var state)) continue;
            var before = IsKnownIrcOperator(state);
            if (!string.IsNullOrWhiteSpace(info.User)) state.User = info.User;
            if (!string.IsNullOrWhiteSpace(info.Host)) state.Host = info.Host;
            if (!string.IsNullOrWhiteSpace(info.Account)) state.Account = info.Account;
            if (networkOperatorConfirmed) state.IsIrcOperator = true;
            // A WHOIS reply counts as a definite answer. With no operator line, the status becomes
            // known as non-operator instead of staying unknown.
            state.IrcOperatorStatusKnown = true;
            // Confirmed operators always refresh their channel's user list, even when their known
            // status did not change.
            if (before != IsKnownIrcOperator(state) || networkOperatorConfirmed)
                affectedMembershipChannels.Add(channel.Name);
        }
        foreach (var channelName in affectedMembershipChannels)
        {
            var buffer = Buffers.FirstOrDefault(b => b.Kind == BufferKind.Channel && Client.IrcEquals(b.Name, channelName));
            buffer?.RefreshUsers(buffer.IsActive);
        }
        if (!string.IsNullOrWhiteSpace(info.Account))
        {
            foreach (var channel in Client.Channels.Values)
                if (Client.TryGetChannelUserState(channel.Name, info.Nick, out var state)) state.Account = info.Account;
        }

        // Only people already saved in People & Notes are updated. A failed save is logged and
        // does not stop the rest of the WHOIS handling.
        if (!string.IsNullOrWhiteSpace(info.Nick) && UserNotesService.Instance.GetSavedPerson(Profile.Host, info.Nick) is not null
            && !UserNotesService.Instance.UpdateSavedIdentityFromWhois(Profile.Host, info.Nick,
                // TorreTia.Core.WhoisInfo exposes only materialised display strings. Empty,
                // absent and unproven values therefore have one shape; do not promote absence.
                info.User, info.Host, info.Account, info.RealName, out _))
            ErrorLogService.WriteMessage("People & Notes", $"Could not save WHOIS identity details for {info.Nick} on {Profile.Name}.");
        // Remember the WHOIS per nick so the People dialog can show what we learned.
        if (!string.IsNullOrWhiteSpace(info.Nick)) _latestWhoisByNick[info.Nick!] = info;

        // This is raised before location enrichment. A second raise tagged ".Location" follows if
        // a location is found later.
        EventReliability.Raise(WhoisInfoUpdated, info, nameof(NetworkViewModel) + "." + nameof(WhoisInfoUpdated));

        // Geo/hostmask lookup issues external HTTP work and must never hold script callbacks. A new UI cache
        // token discards stale completions when reconnecting or when the user's WHOIS cache is reset.
        var shouldEnrichWhoisLocation = AppSettings.Instance.EnableUserLocationLookup && string.IsNullOrWhiteSpace(info.ApproximateLocation);
        // Captured before any follow-up work, so a location result that comes back after a
        // reconnect is dropped.
        var locationGeneration = CaptureLiveSessionGeneration();
        var locationFold = Client.FoldIrcIdentifier(info.Nick);
        // Read the manual target here, because the manual-WHOIS branch below removes this entry
        // before the location lookup starts. A null buffer means the location is only raised as an
        // event and never printed.
        var locationDisplayBuffer = _manualWhoisTarget.TryGetValue(locationFold, out var manualLocation)
            ? manualLocation.Buffer
            : null;
        // The pending clone check is removed before the other conditions are tested, so it is used
        // up by this reply even when the nick turns out to have operator text or the channel is no
        // longer live. Clone protection runs only for nicks that WHOIS shows without an operator
        // line.
        if (_pendingCloneCheck.Remove(info.Nick, out var cloneTarget)
            && string.IsNullOrEmpty(info.OperatorText)
            && IsLiveChannelContext(cloneTarget.Channel, cloneTarget.Buffer, info.Nick))
        {
            // This is recorded by folded nick before protection runs. The set is capped at 8192
            // entries.
            AddBoundedSessionKey(_cloneOperStatusCheckedNicks, Client.FoldIrcIdentifier(info.Nick), SessionIdentityCacheHardLimit);
            if (AppSettings.Instance.ChannelProtectionEnabled)
                CheckCloneProtection(cloneTarget.Channel, info.Nick, cloneTarget.Buffer);
        }
        if (_pendingJoinWhois.Remove(info.Nick, out var recipients))
        {
            foreach (var recipient in recipients)
            {
                if (!IsLiveChannelContext(recipient.Channel, recipient.Buffer, info.Nick)) continue;
                // The channel being joined is left out, and duplicates are compared without regard
                // to case. For example, "@#moss", "#Moss" and "#lobby" for recipient "#lobby"
                // gives "#moss", because the first spelling is kept.
                var otherChannels = info.Channels.Where(raw => !string.IsNullOrWhiteSpace(raw))
                    .Select(raw => Client.NormalizeMembershipChannel(raw.Trim()))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(c => !c.Equals(recipient.Channel, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (otherChannels.Count > 0)
                {
                    recipient.Buffer.AddLine(MessageKind.System, "", $"↳ {info.Nick} is also in: {string.Join(", ", otherChannels)}",
                        usernameText: info.Nick, identUsernameText: info.User, hostText: info.Host, accountText: info.Account);
                }
            }
        }
        // The announce entry is removed even when the reply has no operator or special text. In
        // that case nothing is printed.
        if (_pendingOperAnnounce.Remove(info.Nick, out var operRecipients) && (!string.IsNullOrEmpty(info.OperatorText) || !string.IsNullOrEmpty(info.SpecialText)))
        {
            var suffixParts = new List<string>();
            if (!string.IsNullOrEmpty(info.OperatorText)) suffixParts.Add(info.OperatorText!);
            if (!string.IsNullOrEmpty(info.SpecialText)) suffixParts.Add(info.SpecialText!);
            var operSuffix = string.Join(", ", suffixParts);
            foreach (var recipient in operRecipients)
            {
                var channel = recipient.Channel;
                var buffer = recipient.Buffer;
                if (!IsLiveChannelContext(channel, buffer, info.Nick)) continue;
                buffer.AddLine(MessageKind.System, "", $"*** {info.Nick} {operSuffix}");
            }
        }

        // These follow-ups send protocol replies or run user-facing sanction logic. We must never replay
        // them from a stale socket/observer, and profile-backed decisions must be read at processing time.
        if (_pendingIdentityProtectionWhois.Remove(info.Nick, out var identityRecipients)
            && AppSettings.Instance.ChannelProtectionEnabled)
        {
            foreach (var recipient in identityRecipients)
            {
                if (IsLiveChannelContext(recipient.Channel, recipient.Buffer, info.Nick))
                    CheckUserIdentityProtection(recipient.Channel, info.Nick, recipient.Buffer, requestWhoisIfNeeded: false, whois: info);
            }
        }

        // Scan recipients get progress reports even with channel protection off. Each recipient is
        // filtered again below, because one pending list can mix scan and live recipients.
        if (_pendingBadChannelsCheck.Remove(info.Nick, out var badChannelRecipients) &&
            (AppSettings.Instance.ChannelProtectionEnabled || badChannelRecipients.Any(recipient => recipient.ScanGeneration.HasValue)))
        {
            // Known operators skip both the bad-list and combination checks. They are still
            // reported to scans, with no host and with the operator-skip flag set.
            var operatorSkip = _knownOperNicks.Contains(info.Nick);
            var userChannels = info.Channels
                // A full WHOIS can report a channel with a status prefix such as @#channel.
                // Strip only recognised membership prefixes and compare the bare channel so fallback scans find the decoy.
                .Select(Client.NormalizeMembershipChannel)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var recipient in badChannelRecipients)
            {
                var checkChannel = recipient.Channel;
                var target = recipient.Buffer;
                var scanGeneration = recipient.ScanGeneration;
                if (!AppSettings.Instance.ChannelProtectionEnabled && !scanGeneration.HasValue)
                    continue;
                if (!IsLiveChannelContext(checkChannel, target, info.Nick))
                {
                    // Scan recipients must always get a progress event, even a no-action one, so
                    // the scan can account for every nick it queued.
                    if (scanGeneration.HasValue)
                        EventReliability.Raise(BadChannelScanProgressChanged,
                            new BadChannelScanProgress(scanGeneration.Value, checkChannel, info.Nick, null, null,
                                "no action — user or channel is no longer live"), nameof(NetworkViewModel) + "." + nameof(BadChannelScanProgressChanged));
                    continue;
                }

                string? matchedBadChannelListChannel = null;
                string? badChannelListOutcome = null;
                string? channelComboDescription = null;
                string? channelComboOutcome = null;

                if (!operatorSkip)
                {
                    var profile = GetProtectionProfile(checkChannel);
                    var badSettings = profile.Censor;
                    if (badSettings.BadChannels.Enabled)
                    {
                        matchedBadChannelListChannel = userChannels.FirstOrDefault(c => badSettings.BadChannels.Channels.Any(pattern => MatchesWildcardPattern(pattern, c)));
                    }
                    if (matchedBadChannelListChannel is not null)
                    {
                        // Scans only report. Bad-channel matches found during a scan never count
                        // an offense or run an action.
                        if (scanGeneration.HasValue)
                            badChannelListOutcome = "review required — no automatic action";
                        else if (!CanEvaluateProtection(checkChannel))
                            badChannelListOutcome = "no action — protection profile is Off";
                        else
                        {
                            var offenseKey = (checkChannel, info.Nick, "BadChannels");
                            // The offense counter goes up before the action and host checks. A
                            // reply with no host, or a step with no configured action, still moves
                            // this nick to the next offense number.
                            var offenseNumber = IncrementBoundedOffense(_censorOffenseCounts, offenseKey);
                            var offenseAction = GetNextProtectionAction(badSettings.BadChannels.Actions, offenseNumber);
                            if (offenseAction is null)
                                badChannelListOutcome = "no action — no protection action is configured for this offense";
                            else if (string.IsNullOrEmpty(info.Host))
                                badChannelListOutcome = "no action — WHOIS did not provide a usable host";
                            else
                            {
                                badChannelListOutcome = DescribeProtectionOutcome(checkChannel, info.Nick, info.Host, "Censor", offenseAction);
                                var comboMatch = FindChannelComboFlagMatch(userChannels, badSettings.ChannelComboFlags);
                                var reason = comboMatch is { } matchedCombo
                                    ? $"{info.Nick} is also in known bad channel {matchedBadChannelListChannel}; {BuildChannelComboMatchDescription(matchedCombo)}."
                                    : $"{info.Nick} is also in known bad channel {matchedBadChannelListChannel}.";
                                ExecuteProtectionAction(offenseAction, checkChannel, info.Nick, info.Host ?? "", target, "Censor", reason);
                                if (!ShouldSimulateProtection(checkChannel))
                                    target.AddLine(MessageKind.System, "", $"*** Censor: {reason} Outcome: {badChannelListOutcome}.", null, false, true);
                            }
                        }
                    }
                    // The combination is looked up again outside the bad-list branch, so scans and
                    // skipped bad-list outcomes still report it. When the bad list already
                    // matched, the combination only adds to that reason and no second action runs.
                    var comboMatchAfterBadList = FindChannelComboFlagMatch(userChannels, badSettings.ChannelComboFlags);
                    if (comboMatchAfterBadList is { } directComboMatch)
                    {
                        channelComboDescription = BuildChannelComboMatchDescription(directComboMatch);
                        if (matchedBadChannelListChannel is not null)
                            channelComboOutcome = "combined with bad-channel-list decision — no duplicate action";
                        else if (scanGeneration.HasValue)
                            channelComboOutcome = "review required — no automatic action";
                        else
                        {
                            // The combination check acts on its own only when the bad list did not
                            // match and the recipient is not part of a scan.
                            var comboOutcome = CheckChannelComboFlags(checkChannel, info.Nick, info.Host, userChannels, target, badSettings.ChannelComboFlags);
                            channelComboDescription = comboOutcome.Description;
                            channelComboOutcome = comboOutcome.Outcome;
                        }
                    }
                }

                if (scanGeneration is { } generation)
                {
                    var protectionFindings = new List<string>();
                    var appliedActions = new List<string>();
                    if (matchedBadChannelListChannel is not null)
                    {
                        protectionFindings.Add($"bad-channel list: {matchedBadChannelListChannel}");
                        if (!string.IsNullOrWhiteSpace(badChannelListOutcome)) appliedActions.Add($"bad-channel list: {badChannelListOutcome}");
                    }
                    if (!string.IsNullOrWhiteSpace(channelComboDescription))
                    {
                        protectionFindings.Add(channelComboDescription!);
                        if (!string.IsNullOrWhiteSpace(channelComboOutcome)) appliedActions.Add($"channel combination: {channelComboOutcome}");
                    }
                    EventReliability.Raise(BadChannelScanProgressChanged,
                        new BadChannelScanProgress(generation, checkChannel, info.Nick,
                            matchedBadChannelListChannel,
                            protectionFindings.Count == 0 ? null : string.Join("; ", protectionFindings),
                            appliedActions.Count == 0 ? null : string.Join("; ", appliedActions),
                            matchedBadChannelListChannel is not null,
                            !string.IsNullOrWhiteSpace(channelComboDescription), false, operatorSkip,
                            operatorSkip ? null : info.Host), nameof(NetworkViewModel) + "." + nameof(BadChannelScanProgressChanged));
                }
            }
        }

        // The lookup is completed only when the reply names a server. Otherwise it stays pending
        // for a later reply.
        if (Client.IrcEquals(_pendingServicesHostLookup, info.Nick) && !string.IsNullOrEmpty(info.Server))
        {
            _pendingServicesHostLookup = null;
            _pendingServicesHostLookupToken = 0;
            DetectedServicesHost = info.Server;
        }
        _hostLookupRequested.Remove(info.Nick);

        {
            var remoteRealHostFold = Client.FoldIrcIdentifier(info.Nick);
            // A pending real-host request takes this reply and ends here. Manual, script and
            // silent completion and the location lookup do not run for it.
            if (_pendingRemoteRealHostWhoisTarget.Remove(remoteRealHostFold, out var remoteRealHostBuffer))
            {
                var realHost = WhoisDisplayFormatter.GetRealHostIp(info);
                remoteRealHostBuffer.AddLine(MessageKind.System, "", !string.IsNullOrWhiteSpace(realHost)
                    ? $"*** Real host/IP for {info.Nick}: {realHost}"
                    : $"*** {WhoisDisplayFormatter.FormatRealHostIpLine(info)} for {info.Nick} (no separate real-host reply from {info.Server ?? "the target server"}).",
                    null, false, false, null, null, null, true, null, null, null, null, null, true, true, false);
                return;
            }
        }
        // Script and silent completion are both called before any branch. They run even when the
        // manual branch handles the display.
        var completedManualWhois = _manualWhoisTarget.TryGetValue(Client.FoldIrcIdentifier(info.Nick), out var manualWhois);
        var consumedScriptWhois = ConsumeScriptWhois(info.Nick);
        var completingSilentWhois = CompleteSilentWhois(info.Nick);
        if (completedManualWhois)
        {
            _manualWhoisTarget.Remove(Client.FoldIrcIdentifier(info.Nick));
            _manualWhoisRequestTokens.Remove(Client.FoldIrcIdentifier(info.Nick));
            // A missing start or send timestamp is logged as -1, which F0 formats as "-1".
            var totalMs = _manualWhoisStartedAt.Remove(Client.FoldIrcIdentifier(info.Nick), out var started)
                ? Stopwatch.GetElapsedTime(started).TotalMilliseconds
                : -1;
            var afterSendMs = _manualWhoisSentAt.Remove(Client.FoldIrcIdentifier(info.Nick), out var sendStarted)
                ? Stopwatch.GetElapsedTime(sendStarted).TotalMilliseconds
                : -1;
            ErrorLogService.WriteMessage("WHOIS timing", $"network={Profile.Name} nick={info.Nick} stage=completed total_ms={totalMs:F0} after_send_ms={afterSendMs:F0}");
            var displayTarget = manualWhois.Buffer;
            if (WhoisResultRoutingPolicy.IsDedicatedWhoisTarget(displayTarget, WhoisBuffer))
            {
                // A user command may come from another active BNC channel/PM even when the
                // configured mode is dedicated. Present the requested WHOIS in the one
                // configured result buffer rather than transferring active focus to the sender.
                EnsureWhoisBufferVisible();
                WhoisBuffer.AddLine(MessageKind.System, "", $"*** Whois {info.Nick}:\n{FormatWhoisSafely(info, manualWhois.Extended)}");
            }
            else
            {
                var owner = ResolveOwnedResultBuffer(displayTarget);
                owner.AddLine(MessageKind.System, "", $"*** Whois {info.Nick}:\n{FormatWhoisSafely(info, manualWhois.Extended)}");
            }
            if (_heldForWhois.ContainsKey(locationFold)) FlushHeld(info.Nick, null);
            TryStartRemoteRealHostWhois(info, displayTarget);
            StartWhoisLocationLookup();
            return;
        }
        if (consumedScriptWhois)
        {
            StartWhoisLocationLookup();
            return;
        }
        if (completingSilentWhois)
        {
            StartWhoisLocationLookup();
            return;
        }
        if (_autoMessageWhoisTarget.Remove(locationFold, out _))
        {
            StartWhoisLocationLookup();
            return;
        }
        if (_heldForWhois.ContainsKey(locationFold))
        {
            FlushHeld(info.Nick, null);
            StartWhoisLocationLookup();
            return;
        }
        // A WHOIS response must never create/focus a buffer. Automatic/nick-tracker WHOIS responses update
        // state only; an existing buffer renders the update if/when the user opens it.
        IsLateTimedOutSilentWhois(info.Nick);
        StartWhoisLocationLookup();

        // Every exit path except the real-host return calls this exactly once. It uses the
        // generation and buffer captured near the top, so a lookup cannot outlive its session.
        void StartWhoisLocationLookup()
        {
            if (shouldEnrichWhoisLocation)
                _ = EnrichWhoisLocationAsync(info, locationGeneration, locationDisplayBuffer);
        }
    }

    /// <summary>
    /// Uses binary units with at most one decimal. For example, 1536 gives "1.5 KB", 2048 gives "2
    /// KB", 1_572_864 gives "1.5 MB" and 1023 gives "1023 bytes". Negative sizes fall through to
    /// bytes.
    /// </summary>
    public static string FormatFileSize(long bytes)
        => bytes switch
        {
            >= 1_073_741_824 => $"{bytes / 1_073_741_824.0:0.#} GB",
            >= 1_048_576 => $"{bytes / 1_048_576.0:0.#} MB",
            >= 1_024 => $"{bytes / 1024.0:0.#} KB",
            _ => $"{bytes} bytes",
        };

    private static string FormatWhoisSafely(WhoisInfo info, bool extended)
    {
        try
        {
            return WhoisDisplayFormatter.Format(info, extended);
        }
        catch (Exception ex)
        {
            // Some services return WHOIS fields outside the normal templates.
            // Keep the network running and report that the result could not be formatted.
            ErrorLogService.Write("WHOIS display formatting", ex);
            // The exception message is included, so the user sees why the WHOIS could not be shown
            // instead of getting nothing.
            return $"WHOIS data was received for {info.Nick}, but TorreTia could not format the result: {ex.Message}";
        }
    }

    private async Task EnrichWhoisLocationAsync(WhoisInfo info, long generation, BufferViewModel? manualDisplayBuffer)
    {
        // This preserves the outer IRC receive task's ConfigureAwait(false).  After the external lookup
        // yields, every observable WhoisInfo/UI mutation must be explicitly marshalled back onto the
        // network session's UI dispatcher.  Updating a displayed Acceptlist/People row from this TCP
        // continuation is otherwise cross-thread and can surface only as an EventReliability exception.
        try
        {
            // The lookup writes its results into info. They are read back from it after the await.
            await UserLocationService.EnrichAsync(info).ConfigureAwait(false);
            // Checked here and again inside the dispatch, because the session can end between the
            // two.
            if (!IsLiveSessionCurrent(generation)) return;
            if (string.IsNullOrWhiteSpace(info.ApproximateLocation)) return;
            DispatchIfLiveSession(generation, () =>
            {
                EventReliability.Raise(WhoisInfoUpdated, info, nameof(NetworkViewModel) + "." + nameof(WhoisInfoUpdated) + ".Location");
                // Printed only for a manual WHOIS whose buffer is still open, or whose target is
                // the dedicated WHOIS buffer.
                if (WhoisLocationDisplayPolicy.ShouldEmitFollowup(true, info.ApproximateLocation)
                    && AppSettings.Instance.WhoisShowLocation
                    && manualDisplayBuffer != null
                    && (Buffers.Contains(manualDisplayBuffer) || WhoisResultRoutingPolicy.IsDedicatedWhoisTarget(manualDisplayBuffer, WhoisBuffer)))
                {
                    if (WhoisResultRoutingPolicy.IsDedicatedWhoisTarget(manualDisplayBuffer, WhoisBuffer)) EnsureWhoisBufferVisible();
                    var confidence = info.ApproximateLocationConfidence ?? "unknown";
                    var source = info.ApproximateLocationSource ?? "best available host/IP";
                    manualDisplayBuffer.AddLine(MessageKind.System, "",
                        $"*** Approximate location for {info.Nick}: {info.ApproximateLocation} ({confidence} confidence; {source}).");
                }
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            ErrorLogService.Write("WHOIS location lookup", ex);
        }
    }

    /// <summary>
    /// This returns the symbol for the first prefix letter the user holds, in the server's prefix
    /// order. For example, with letters "ov" and symbols "@+", a user holding both o and v gets
    /// '@'.
    /// </summary>
    public char? GetRankSymbol(string channel, string nick)
    {
        if (!Client.TryGetChannelState(channel, out var state)) return null;
        if (!Client.TryGetChannelUserState(state.Name, nick, out var user)) return null;
        var letters = Client.PrefixModeLetters;
        var symbols = Client.PrefixModeSymbols;
        foreach (var mode in letters)
        {
            if (!user.Modes.Contains(mode)) continue;
            var index = letters.IndexOf(mode);
            // The loop stops at the first held mode. If the letter and symbol lists differ in
            // length, it returns null instead of indexing past the end.
            return index < 0 || index >= symbols.Length ? null : symbols[index];
        }
        return null;
    }

    private async Task RestoreChannelsAfterReconnectAsync(long sessionGeneration)
    {
        if (_isRetired) return;
        // A reconnect may have completed before this background task is scheduled. Read the snapshot under
        // the same lock used by retained-JOIN code rather than holding a live LINQ enumerator across await.
        string[] channels;
        string? snapshotTarget;
        lock (_joinedChannelSync)
        {
            channels = _channelsToRestoreAfterReconnect.ToArray();
            snapshotTarget = _restoreSnapshotTargetKey;
        }
        // With nothing to restore, leftover keys and the snapshot target are cleared so a later
        // reconnect does not reuse them.
        if (channels.Length == 0)
        {
            lock (_joinedChannelSync) { _channelKeysToRestoreAfterReconnect.Clear(); _restoreSnapshotTargetKey = null; }
            return;
        }

        var currentTarget = BuildLogicalTargetKey();
        // Channels from a different IRC/ZNC target are discarded instead of joined on the new one.
        if (!LogicalSessionTarget.Matches(snapshotTarget, currentTarget))
        {
            lock (_joinedChannelSync)
            {
                _channelsToRestoreAfterReconnect.Clear();
                _channelKeysToRestoreAfterReconnect.Clear();
                _restoreSnapshotTargetKey = null;
            }
            ServerBuffer.AddLine(MessageKind.System, "", "*** Previous live channels were not restored because the IRC/ZNC target changed.");
            return;
        }

        // ZNC can finish its prompt and the IRC nickwatcher can announce the same login at the same time.
        // ZNC will still replay forwarded-channel records, so this delay is deliberately longer than the
        // very small IRC nickwatch delay and gives the replay fingerprint gate time to win the race.
        try
        {
            using var cancellation = CreateLiveSessionCancellation(sessionGeneration);
            await Task.Delay(1600, cancellation.Token);
        }
        catch (OperationCanceledException) { return; }
        // The session and target are checked again after the delay. Either may have changed while
        // waiting.
        if (!IsLiveSessionCurrent(sessionGeneration) || !LogicalSessionTarget.Matches(currentTarget, BuildLogicalTargetKey()))
            return;
        var restoreJoinSent = false;
        foreach (var channel in channels)
        {
            if (!IsLiveSessionCurrent(sessionGeneration) || !LogicalSessionTarget.Matches(currentTarget, BuildLogicalTargetKey())) return;
            if (!Client.IsOnChannel(channel))
            {
                // The pause comes only between JOINs, never before the first one.
                if (restoreJoinSent)
                {
                    // JOIN lines from Libera arrive one at a time; sending several JOINs in one
                    // second can be throttled so only the first channel returns to the buffer
                    // list. Requests stay sequential, but replies can overlap. Recheck state
                    // because an early JOIN reply may already have advanced the reconnect task.
                    try
                    {
                        using var cancellation = CreateLiveSessionCancellation(sessionGeneration);
                        await Task.Delay(350, cancellation.Token);
                    }
                    catch (OperationCanceledException) { return; }
                    if (!IsLiveSessionCurrent(sessionGeneration) || !LogicalSessionTarget.Matches(currentTarget, BuildLogicalTargetKey())) return;
                    if (Client.IsOnChannel(channel)) continue;
                }
                string? key;
                lock (_joinedChannelSync) _channelKeysToRestoreAfterReconnect.TryGetValue(channel, out key);
                // The key saved for this reconnect wins. The profile's auto-join key is only a
                // fallback.
                if (string.IsNullOrWhiteSpace(key)) Profile.AutoJoinChannelKeys.TryGetValue(channel, out key);
                // Rejoin immediately after connect so the tabs and their message history
                // return without needing a manual Join Channels action. Restore only the
                // channels this live SCRIPT/session was in. A TLS socket drop is not an
                // invitation to add this profile's older manual auto-join list.
                RememberJoinKey(channel, key);
                try
                {
                    // A false result means the session is no longer current. The rest of the
                    // restore is abandoned without clearing the snapshot.
                    if (!await TryRunLiveSessionSendAsync(sessionGeneration, () => Client.JoinAsync(channel, string.IsNullOrWhiteSpace(key) ? null : key)))
                        return;
                    restoreJoinSent = true;
                }
                // Print any reconnect join failure to the server buffer rather than dropping
                // it silently; the next connect can then make another attempt if useful.
                catch (Exception ex) { ServerBuffer.AddLine(MessageKind.Error, "", $"Reconnect could not rejoin {channel}: {ex.Message}"); }
            }
        }

        if (!IsLiveSessionCurrent(sessionGeneration) || !LogicalSessionTarget.Matches(currentTarget, BuildLogicalTargetKey())) return;
        lock (_joinedChannelSync)
        {
            // A newer reconnect may have written its own snapshot meanwhile. The lists are cleared
            // only if the target still matches the one read at the start.
            if (!IsLiveSessionCurrent(sessionGeneration) || !LogicalSessionTarget.Matches(snapshotTarget, _restoreSnapshotTargetKey)) return;
            _channelsToRestoreAfterReconnect.Clear();
            _channelKeysToRestoreAfterReconnect.Clear();
            _restoreSnapshotTargetKey = null;
        }
    }

    /// <summary>
    /// The buffer is kept and only marked as not joined, so its history stays visible.
    /// </summary>
    private void OnChannelJoinFailed(ChannelJoinFailedEventArgs e, long eventGeneration)
    {
        // This can arrive while waiting for reconnect/join continuations.  Marshal buffer and
        // join-tracking cleanup back to this network's UI dispatcher.
        DispatchIfLiveSession(eventGeneration, () =>
        {
        var buffer = Buffers.FirstOrDefault(b => b.Kind == BufferKind.Channel && Client.IrcEquals(b.Name, e.Channel));
        if (buffer is not null)
        {
            buffer.IsJoinedChannel = false;
            buffer.RefreshUsers(true);
            buffer.AddLine(MessageKind.Error, "", $"*** Could not join {e.Channel}: {e.Reason}.");
        }
        // A failed reconnect JOIN must not be counted as live just because the
        // server returned a numeric before the JOIN timeout elapsed.
        lock (_joinedChannelSync)
        {
            // The channel is removed from the tracking for this connection, so the failed channel
            // is not carried into the next reconnect snapshot.
            _joinedChannelsThisConnection.Remove(e.Channel);
            _joinedChannelKeysThisConnection.Remove(e.Channel);
        }
        });
    }
}
