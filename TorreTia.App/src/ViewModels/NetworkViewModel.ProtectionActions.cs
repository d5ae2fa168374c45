/*
 * Carries out channel-protection enforcement for one network: it picks the action for an offense,
 * filters out exceptions and immune users, and then either reports a simulated action or runs real
 * bans, kicks, modes, warnings and IRC operator commands followed by an optional second action. A
 * trigger enters through ExecuteProtectionAction. That method runs synchronously up to the choice
 * between simulation and execution, then starts ExecuteProtectionActionSequenceAsync without
 * awaiting it. The sequence runs the primary action, records the event log and evidence, and
 * finishes with the second action. The async paths shown carry a live-session generation number
 * and recheck it, plus buffer ownership, around TryRunLiveSessionSendAsync so deferred work is
 * dropped once its session or buffer is gone. Kick numbering is shared through
 * AppSettings.TotalKickCount and serialized by ProtectionKickCounterGate; simulation duplicate
 * suppression keeps its state in _simulationOutputCoalescing.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Windows;
using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.ViewModels;

/// <summary>One connected IRC network (server). Owns its buffers.</summary>
public sealed partial class NetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Runs one send for a channel only while the channel, buffer and generation are still live,
    /// and runs onSuccess only if the send went through and the context is still live afterwards.
    /// Every early exit is silent and the caller gets no result.
    /// </summary>
    private async Task ExecuteLiveChannelSendAsync(
        string channel,
        BufferViewModel buf,
        long generation,
        Func<Task> send,
        Action? onSuccess = null)
    {
        // Stale work is dropped before any send is attempted.
        if (!IsProtectionExecutionContextLive(channel, buf, generation))
            return;

        // A protection decision can remain deferred while the user switches
        // networks/connections. Re-check at the instant the existing
        // IrcClient.SendAsync lock is entered, not merely when the protection
        // engine entered its own lock.
        if (!await TryRunLiveSessionSendAsync(generation, send))
            return;

        // The session or buffer may have changed while the send was awaited, so onSuccess is
        // skipped if the context has gone stale in the meantime.
        if (!IsProtectionExecutionContextLive(channel, buf, generation))
            return;

        onSuccess?.Invoke();
    }

    /// <summary>
    /// Enforces a permanent-blocklist match in a fixed order: ban the host, then kick the nick,
    /// then write a buffer line, the event log and evidence. Each stage stops if the context has
    /// gone stale or the nick has left the channel.
    /// </summary>
    private async Task ExecutePermanentBlocklistEnforcementAsync(
        string channel,
        string nick,
        string userHost,
        string matched,
        BufferViewModel buf,
        long generation)
    {
        if (!IsProtectionExecutionContextLive(channel, buf, generation) ||
            !IsProtectionNickStillPresent(channel, nick))
            return;

        if (!await TryRunLiveSessionSendAsync(
                generation,
                () => Client.BanAsync(channel, $"*!*@{userHost[(userHost.IndexOf('@') + 1)..]}")))
            return;

        // If the nick left while the ban was being sent, no kick follows, but the ban that was
        // already sent stays in place.
        if (!IsProtectionExecutionContextLive(channel, buf, generation) ||
            !IsProtectionNickStillPresent(channel, nick))
            return;

        // The kick-counter setting is read from the channel's profile at kick time, after the ban
        // has completed.
        var profile = GetProtectionProfile(channel);
        bool kickCounterEnabled = profile.Options.KickCounterEnabled;

        // Wait for the ban to be sent before kicking. Sending both commands
        // together lets some servers apply the kick before the ban and allows a
        // permanently blocked client to rejoin during that race window.
        if (!await ExecuteProtectionKickAsync(
                channel,
                nick,
                "Permanently banned",
                kickCounterEnabled,
                buf,
                generation))
            return;

        // A kick that returned false (stale context, nick gone or failed send) ends the method
        // here, so nothing is reported or logged.
        if (!IsProtectionExecutionContextLive(channel, buf, generation))
            return;

        buf.AddLine(
            MessageKind.System,
            "",
            $"*** Permanent blocklist: {nick} ({userHost}) matched a permanently banned host ({matched}) - banned and kicked.",
            null,
            false,
            true);

        // The network name falls back to the profile name when the client has none.
        ProtectionEventLog.Record(
            Client.NetworkName ?? Profile.Name, channel,
            "Options", "PermanentBlocklist", nick);
        // The matched blocklist entry is stored as the evidence trigger text.
        ProtectionEvidenceService.Capture(
            buf,
            "Options",
            "PermanentBlocklist",
            nick,
            userHost,
            simulation: false,
            triggerText: matched);
    }

    /// <summary>
    /// Rejoins a channel after a kick, using the key only when it is not blank (whitespace becomes
    /// null, so JOIN is sent without a key). It does nothing if the session generation is stale,
    /// the buffer is no longer owned, or the client is already on the channel.
    /// </summary>
    private async Task ExecuteKickAutoRejoinAsync(string channel, string? key, BufferViewModel buffer, long generation)
    {
        if (!IsLiveSessionCurrent(generation) || !OwnsLiveBuffer(buffer) || Client.IsOnChannel(channel))
            return;

        // The attempt is announced before sending, so the buffer shows it even when the send is
        // then rejected.
        buffer.AddLine(MessageKind.System, "", $"*** Attempting to rejoin {channel}...");

        // Send through the original IRC session only. If that session has
        // closed, TryRunLiveSessionSendAsync rejects it instead of letting a
        // delayed kick rejoin silently jump onto the currently selected network.
        if (await TryRunLiveSessionSendAsync(
                generation,
                () => Client.JoinAsync(channel, string.IsNullOrWhiteSpace(key) ? null : key)))
        {
            // A successful join writes no further line here.
            return;
        }

        // The failure notice is written only while this network still owns the buffer.
        if (OwnsLiveBuffer(buffer))
        {
            buffer.AddLine(
                MessageKind.System,
                "",
                $"*** Automatic rejoin to {channel} did not complete on the original IRC session. Use Rejoin to try again on the current connection.");
        }
    }

    /// <summary>
    /// Maps a 1-based offense number onto the action list, where each action covers RepeatCount
    /// consecutive offenses. Example with A(2), B(1), C(3): offense 4 leaves 4 after A's check
    /// fails (4 &gt; 2) and is reduced to 2, then 1 after B, and 1 ≤ 3 selects C. Offenses 1–2 give
    /// A, 3 gives B, 4–6 give C, and 7 or more fall back to C. Zero or negative offense numbers
    /// return the first action.
    /// </summary>
    private ProtectionAction? GetNextProtectionAction(ProtectionActionChain chain, int offenseNumber)
    {
        // The global default list replaces the chain's own list when the chain asks for it; an
        // empty list yields null.
        var actions = chain.UseGlobalDefaultActions
            ? AppSettings.Instance.DefaultProtectionActions.Actions
            : chain.Actions;
        if (actions.Count == 0)
            return null;

        var remainingOffenseNumber = offenseNumber;
        foreach (var action in actions)
        {
            // A RepeatCount of zero or below still covers one offense, so every action can be
            // reached.
            var repeatCount = Math.Max(1, action.RepeatCount);
            if (remainingOffenseNumber <= repeatCount)
                return action;

            remainingOffenseNumber -= repeatCount;
        }

        // Offenses beyond the sum of all repeat counts keep reusing the last action.
        return actions[^1];
    }

    /// <summary>
    /// Appends the kick-counter marker: ("Flood", 42) gives "Flood | Kick Counter: #42", ("", 42)
    /// gives "Kick Counter: #42", and a null number returns the message unchanged.
    /// </summary>
    private static string BuildKickMessage(string message, long? kickNumber)
    {
        if (!kickNumber.HasValue)
            return message;

        var marker = $"Kick Counter: #{kickNumber.Value}";
        return string.IsNullOrEmpty(message)
            ? marker
            : $"{message} | {marker}";
    }

    /// <summary>
    /// Returns true only when a KICK was actually handed to the live session. With the counter
    /// enabled, reading the next number, sending and saving all happen under
    /// ProtectionKickCounterGate, so concurrent kicks cannot use the same number.
    /// </summary>
    private async Task<bool> ExecuteProtectionKickAsync(
        string channel,
        string targetNick,
        string message,
        bool kickCounterEnabled,
        BufferViewModel buf,
        long generation)
    {
        if (!IsProtectionExecutionContextLive(channel, buf, generation) ||
            !IsProtectionNickStillPresent(channel, targetNick))
            return false;

        if (!kickCounterEnabled)
        {
            return await TryRunLiveSessionSendAsync(
                generation,
                () => Client.KickAsync(channel, targetNick, message));
        }

        // Waiting for the gate can take time, so the liveness and presence checks are repeated
        // once it is held.
        await ProtectionKickCounterGate.WaitAsync();
        try
        {
            if (!IsProtectionExecutionContextLive(channel, buf, generation) ||
                !IsProtectionNickStillPresent(channel, targetNick))
                return false;

            var settings = AppSettings.Instance;
            // A negative stored count is treated as 0, and the sum is computed as a long: a stored
            // 41 yields kick #42.
            var nextKickNumber = Math.Max(0, settings.TotalKickCount) + 1L;
            // The counter is only advanced after a successful send, so a skipped or failed kick
            // does not use up a number.
            if (!await TryRunLiveSessionSendAsync(
                    generation,
                    () => Client.KickAsync(
                        channel,
                        targetNick,
                        BuildKickMessage(message, nextKickNumber))))
                return false;

            // The value is clamped to int.MaxValue: at int.MaxValue the next number is
            // 2147483648L, which is stored back as int.MaxValue, so the number stops increasing at
            // the cap.
            settings.TotalKickCount = (int)Math.Min(int.MaxValue, nextKickNumber);
            // A failed save does not undo the kick or the in-memory count; it is only reported in
            // the buffer.
            if (!settings.TrySave())
            {
                buf.AddLine(
                    MessageKind.System,
                    "",
                    "*** Kick succeeded, but TorreTia could not save the updated Kick Counter. The number may repeat after restarting TorreTia.");
            }

            return true;
        }
        finally
        {
            // The gate is released in finally so a throwing send or save cannot leave later
            // counted kicks waiting forever.
            ProtectionKickCounterGate.Release();
        }
    }

    /// <summary>
    /// Entry point for moderation kicks from outside this class. It applies the channel profile's
    /// kick-counter setting and the same liveness and presence checks as automatic kicks.
    /// </summary>
    public Task<bool> TryModerationKickAsync(
        string channel,
        string targetNick,
        string message,
        BufferViewModel buf,
        long generation)
    {
        var kickCounterEnabled = GetProtectionProfile(channel).Options.KickCounterEnabled;
        return ExecuteProtectionKickAsync(channel, targetNick, message, kickCounterEnabled, buf, generation);
    }

    /// <summary>
    /// Returns true when a simulation line should be suppressed. Lines are grouped by channel,
    /// category, action type and identity. Inside the window, measured from the last line that was
    /// shown, repeats only increase Suppressed. The first trigger after the window is shown,
    /// reports the suppressed count through the out parameter and restarts the window.
    /// </summary>
    private bool ShouldCoalesceSimulationOutput(
        string channel,
        string category,
        ProtectionActionType actionType,
        string nick,
        string host,
        DateTimeOffset now,
        out int suppressedSinceLast)
    {
        suppressedSinceLast = 0;
        // The host identifies the source unless it is blank or "*", in which case the nick is
        // used.
        var identityToken = string.IsNullOrWhiteSpace(host) || host == "*" ? nick : host;

        // Trigger text is intentionally absent from the key, so repeated loop
        // matches collapse by count instead of visibly repeating the same
        // text hundreds of times.
        var key = (
            channel,
            category,
            actionType.ToString(),
            identityToken);

        if (_simulationOutputCoalescing.TryGetValue(key, out var state))
        {
            if (now - state.LastAt < SimulationOutputCoalesceWindow)
            {
                // LastAt is deliberately left unchanged, so a steady stream of triggers still
                // produces one visible line per window instead of being suppressed forever.
                _simulationOutputCoalescing[key] = (state.LastAt, state.Suppressed + 1);
                return true;
            }

            // The caller turns this count into its "(coalesced N similar triggers locally)" note.
            suppressedSinceLast = state.Suppressed;
            _simulationOutputCoalescing[key] = (now, 0);
            return false;
        }

        // Once full, drop the oldest quarter of the entries so many distinct
        // one-off triggers cannot grow the dictionary without limit.
        if (_simulationOutputCoalescing.Count >= SimulationOutputCoalescingHardLimit)
        {
            // Entries are evicted oldest-first by LastAt, a quarter of the limit at a time with a
            // minimum of 1; a limit of 400 would remove 100. ToList materializes the keys first,
            // so the dictionary is not modified while being enumerated.
            foreach (var oldKey in _simulationOutputCoalescing
                         .OrderBy(x => x.Value.LastAt)
                         .Take(Math.Max(1, SimulationOutputCoalescingHardLimit / 4))
                         .Select(x => x.Key)
                         .ToList())
            {
                _simulationOutputCoalescing.Remove(oldKey);
            }
        }

        // A new key starts with zero suppressed, and its first occurrence is always shown.
        _simulationOutputCoalescing[key] = (now, 0);
        return false;
    }

    /// <summary>
    /// Synchronous filter in front of enforcement. Checks run in this order: protection exceptions,
    /// then protected-user immunity, then Off mode, then building the host-group targets, then
    /// either a simulation report or a background execution. Exempt and immune users, and Off mode,
    /// return without logging anything.
    /// </summary>
    private void ExecuteProtectionAction(
        ProtectionAction action, string channel, string nick, string host,
        BufferViewModel buf, string category, string? triggerText = null,
        bool showTriggerInline = false)
    {
        var profile = GetProtectionProfile(channel);
        var options = profile.Options;
        // The channel name resolved by the client is used for the later user-state lookups.
        var channelState = Client.TryGetChannelState(channel, out var resolvedChannel)
            ? resolvedChannel
            : null;

        // With a cached user, the matcher also sees the ident and account, and the cached host is
        // preferred over the event's host.
        if (channelState != null &&
            Client.TryGetChannelUserState(channelState.Name, nick, out var sourceUser))
        {
            var exception = ProtectionExceptionMatcher.FindMatch(
                profile,
                category,
                nick,
                sourceUser.User,
                sourceUser.Host ?? host,
                sourceUser.Account);
            if (exception != null)
            {
                // An exemption is reported only in Simulation mode and only when trigger text
                // exists; for the Censor category the report also carries censor display spans.
                if (profile.Mode == ProtectionRunMode.Simulation && !string.IsNullOrWhiteSpace(triggerText))
                {
                    ReportSimulationExemption(
                        buf,
                        category,
                        triggerText,
                        "protection exception",
                        string.Equals(category, "Censor", StringComparison.OrdinalIgnoreCase)
                            ? GetCensorDisplaySpans(channel, triggerText)
                            : null);
                }

                return;
            }
        }
        else
        {
            // Without a cached channel user, exceptions are matched against
            // the event's nick and host only.
            var exception = ProtectionExceptionMatcher.FindMatch(
                profile,
                category,
                nick,
                null,
                host,
                null);
            if (exception != null)
            {
                if (profile.Mode == ProtectionRunMode.Simulation && !string.IsNullOrWhiteSpace(triggerText))
                {
                    ReportSimulationExemption(
                        buf,
                        category,
                        triggerText,
                        "protection exception",
                        string.Equals(category, "Censor", StringComparison.OrdinalIgnoreCase)
                            ? GetCensorDisplaySpans(channel, triggerText)
                            : null);
                }

                return;
            }
        }

        // Protected users are immune to every automatic enforcement
        // action. Simulation reports ignored triggers separately so
        // production actions and operator-mode requirements are not mistaken
        // for the immune user's own missing privileges.
        if (channelState != null &&
            Client.TryGetChannelUserState(channelState.Name, nick, out var immuneCandidate) &&
            IsProtectionImmune(profile, immuneCandidate, nick))
        {
            // The immunity report is subject to the same Simulation-mode and trigger-text
            // conditions as the exception report.
            if (profile.Mode == ProtectionRunMode.Simulation && !string.IsNullOrWhiteSpace(triggerText))
            {
                // Falls back to a generic label when no specific immunity reason is found.
                var reason = GetProtectionImmunityReason(channel, immuneCandidate) ?? "protection immunity";
                ReportSimulationExemption(
                    buf,
                    category,
                    triggerText,
                    $"immune ({reason})",
                    string.Equals(category, "Censor", StringComparison.OrdinalIgnoreCase)
                        ? GetCensorDisplaySpans(channel, triggerText)
                        : null);
            }

            return;
        }
        // Off mode is checked only after exceptions and immunity, and it returns without a
        // simulation report.
        if (profile.Mode == ProtectionRunMode.Off)
            return;

        var isCloneCategory = string.Equals(category, "Clone Protection", StringComparison.OrdinalIgnoreCase);
        // These host-ban types switch to the host group only for Clone Protection with
        // KickAllMatchingUsersOnBan enabled.
        var affectsHost = action.Type is
            ProtectionActionType.BanKickSite or ProtectionActionType.BanKickChannel
            or ProtectionActionType.TempBan
            or ProtectionActionType.OperKLine or ProtectionActionType.OperGLine;
        // CloneBan and FilterKickAllClones act on the host group in every category.
        var affectsProtectedHost = action.Type is ProtectionActionType.CloneBan or ProtectionActionType.FilterKickAllClones;
        // Clone Protection has a per-profile scope for Ban/Kick host actions.
        // Other protections leave this false and keep their normal single-
        // nick behaviour.
        var kickHostGroup = affectsProtectedHost
            || (isCloneCategory && profile.CloneProtection.KickAllMatchingUsersOnBan && affectsHost);
        // Without a host group, the only target is the triggering nick.
        var protectedHostTargets = kickHostGroup
            ? GetEligibleProtectionHostTargets(channel, host, profile, category, nick)
            : new List<string> { nick };
        var effectiveTriggerText = triggerText;
        // The selected nicks are appended to the trigger text only when more than one was chosen,
        // e.g. "5 joins" with targets a and b becomes "5 joins Matching users selected for the
        // host action: a, b."
        if (kickHostGroup && protectedHostTargets.Count > 1)
        {
            var clonesText = string.Join(", ", protectedHostTargets);
            effectiveTriggerText = string.IsNullOrWhiteSpace(effectiveTriggerText)
                ? $"Matching users selected for the host action: {clonesText}."
                : $"{effectiveTriggerText} Matching users selected for the host action: {clonesText}.";
        }

        // Simulation path. The reason shown is "profile set to Simulation" in Simulation mode;
        // otherwise it is a missing IRC-operator mode for oper actions, or missing
        // channel-operator privileges for all other actions.
        if (ShouldSimulateProtection(channel, action.Type))
        {
            var show = DateTimeOffset.Now;
            // Coalesced triggers return before logging, so they produce no event-log or evidence
            // entries, only the later count.
            if (ShouldCoalesceSimulationOutput(channel, category, action.Type, nick, host, show, out var suppressed))
                return;

            // The ident, when known, is passed only into the description of the simulated action.
            string? simView = channelState != null &&
                              Client.TryGetChannelUserState(channelState.Name, nick, out var simU)
                ? simU.User
                : null;

            var summary = DescribeSimulatedProtectionAction(action, nick, host, simView, protectedHostTargets, kickHostGroup);
            var reason = profile.Mode == ProtectionRunMode.Simulation
                ? "profile set to Simulation"
                : IsIrcOperProtectionAction(action.Type)
                    ? "IRC operator user mode not confirmed"
                    : "channel operator privileges not confirmed";
            var profileName = string.IsNullOrWhiteSpace(profile.ChannelOverride)
                ? "Default Protection"
                : $"Channel override {profile.ChannelOverride}";
            // Simulated events are logged with a "Simulation:" prefix on the action type, keeping
            // them apart from real enforcement records.
            ProtectionEventLog.Record(
                Client.NetworkName ?? Profile.Name, channel,
                category, $"Simulation:{action.Type}", nick);
            ProtectionEvidenceService.Capture(
                buf,
                category,
                $"Simulation:{action.Type}",
                nick,
                host,
                simulation: true,
                triggerText: effectiveTriggerText);
            // Nickname Protection and Join Flood always show their trigger inline when trigger
            // text exists.
            showTriggerInline = showTriggerInline
                || (!string.IsNullOrWhiteSpace(effectiveTriggerText)
                    && (string.Equals(category, "Nickname Protection", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(category, "Join Flood", StringComparison.OrdinalIgnoreCase)));
            var simulationPrefix = showTriggerInline && !string.IsNullOrWhiteSpace(effectiveTriggerText)
                ? $"*** [SIMULATION] {category}: {effectiveTriggerText} Would "
                : $"*** [SIMULATION] {category}: would ";
            // One suppressed trigger gives " (coalesced 1 similar trigger locally)"; three give
            // "triggers".
            var coalescedNote = suppressed <= 0
                ? string.Empty
                : $" (coalesced {suppressed} similar trigger{(suppressed == 1 ? string.Empty : "s")} locally)";
            buf.AddLine(MessageKind.Error, "",
                $"{simulationPrefix}{summary}. " +
                $"Reason: {reason}; profile: {profileName}; " +
                $"mode: {profile.Mode}; CanModerate: {CanModerate(channel)}.{coalescedNote}");
            return;
        }

        // For Text Protection 1 with trigger text, a real action is announced as queued before
        // anything is sent. This profile label is the bare override name, without the "Channel
        // override" prefix used in simulation.
        if (string.Equals(category, "Text Protection 1", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(effectiveTriggerText))
        {
            var profileName = string.IsNullOrWhiteSpace(profile.ChannelOverride)
                ? "Default Protection"
                : profile.ChannelOverride;
            buf.AddLine(MessageKind.Error, "",
                $"*** Text Protection 1: {nick} matched; action {action.Type} queued " +
                $"on {channel} (profile: {profileName}; " +
                $"mode: {profile.Mode}; CanModerate: {CanModerate(channel)}). " +
                "IRC server acknowledgement pending.");
        }

        bool kickCounterEnabled = options.KickCounterEnabled;
        var executionUser = channelState != null &&
                            Client.TryGetChannelUserState(channelState.Name, nick, out var executionSource)
            ? executionSource.User
            : null;
        // Resolve variables once from the exact channel/nick/user@host that
        // accompanied the trigger event. The message may still contain text
        // from the other user; that is intentionally an evidence value, not a
        // second place from which action targets are selected.
        var substitutedMessage = SubstitutePlaceholders(action.Message, channel, nick, host, executionUser);
        // The generation is captured now so the background sequence acts only on the session that
        // saw the trigger.
        var executionGeneration = CurrentLiveSessionGeneration;
        var actionTask = ExecuteProtectionActionSequenceAsync(
            action,
            channel,
            nick,
            host,
            executionUser,
            substitutedMessage,
            protectedHostTargets,
            kickHostGroup,
            kickCounterEnabled,
            buf,
            category,
            effectiveTriggerText,
            showTriggerInline,
            executionGeneration);
        // The sequence is not awaited here; it is handed to TaskReliability.Observe with a label
        // naming the action type.
        TaskReliability.Observe(actionTask, $"protection action {action.Type}");
    }

    /// <summary>
    /// Runs one real enforcement: the primary action first, then the event log and evidence only if
    /// it succeeded, then the second action. The context is rechecked at each stage, so a stale
    /// session stops the sequence.
    /// </summary>
    private async Task ExecuteProtectionActionSequenceAsync(
        ProtectionAction action,
        string channel,
        string nick,
        string host,
        string? user,
        string message,
        IReadOnlyCollection<string> protectedHostTargets,
        bool kickHostGroup,
        bool kickCounterEnabled,
        BufferViewModel buf,
        string category,
        string? evidenceTriggerText,
        bool showTriggerInline,
        long generation)
    {
        if (!IsProtectionExecutionContextLive(channel, buf, generation))
            return;

        // Only Text Protection 1 triggers that carry trigger text are timed.
        var timeCensorEnforcement = string.Equals(category, "Text Protection 1", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(evidenceTriggerText);
        var enforcementTimer = timeCensorEnforcement ? Stopwatch.StartNew() : null;

        var actionSucceeded = await ExecuteProtectionPrimaryActionAsync(
            action, channel, nick, host, user, message,
            protectedHostTargets, kickHostGroup, kickCounterEnabled, buf, generation);
        if (enforcementTimer != null)
        {
            enforcementTimer.Stop();
            // This only reports how long the IRC writes took; the server has
            // not acknowledged anything at this point.
            if (OwnsLiveBuffer(buf))
            {
                // The elapsed time is written even when the primary action failed or was skipped,
                // as long as the buffer is still owned.
                buf.AddLine(MessageKind.Error, "",
                    $"*** Text protection action {action.Type} for {nick}: {(actionSucceeded ? "IRC writes completed" : "IRC write failed or skipped")} " +
                    $"after {enforcementTimer.ElapsedMilliseconds} ms (server acknowledgement not implied).");
            }
        }

        // A failed primary action ends the sequence: nothing is logged, no evidence is captured
        // and no second action runs.
        if (!actionSucceeded)
            return;
        if (!IsProtectionExecutionContextLive(channel, buf, generation))
            return;

        ProtectionEventLog.Record(
            Client.NetworkName ?? Profile.Name, channel,
            category, action.Type.ToString(), nick);
        ProtectionEvidenceService.Capture(
            buf,
            category,
            action.Type.ToString(),
            nick,
            host,
            simulation: false,
            triggerText: evidenceTriggerText);
        // The evidence text is echoed to the buffer only after a successful Nickname Protection
        // action.
        if (string.Equals(category, "Nickname Protection", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(evidenceTriggerText))
        {
            // Nickname protection also writes its evidence text to the buffer.
            buf.AddLine(MessageKind.System, "", "*** " + category + ": " + evidenceTriggerText);
        }

        // The second action runs after logging, and its outcome does not change what was already
        // recorded.
        await ExecuteProtectionSecondActionAsync(action, channel, nick, message, buf, generation);
    }

    /// <summary>
    /// Blocks automatic host-based actions whose host is not an exact, usable host, and the
    /// ident+host ban when the ident is not known. Types outside the host list, such as Kick, Deop,
    /// warnings, Custom and OperKill, pass without either check.
    /// </summary>
    private bool ValidateAutomaticProtectionIdentity(
        ProtectionActionType type,
        string nick,
        string host,
        string? user,
        BufferViewModel buf)
    {
        var hostEnforcement = type is ProtectionActionType.BanKickNormal
            or ProtectionActionType.BanKickSite
            or ProtectionActionType.BanKickChannel
            or ProtectionActionType.BanKickDomain
            or ProtectionActionType.CloneBan
            or ProtectionActionType.PermanentBan
            or ProtectionActionType.TempBan
            or ProtectionActionType.OperKLine
            or ProtectionActionType.OperGLine;
        // Skipping here makes the primary action return false, so the sequence stops before
        // logging.
        if (hostEnforcement && !IsSafeAutomaticProtectionHost(host))
        {
            buf.AddLine(MessageKind.System, "",
                $"*** Channel Protection skipped {type} for {nick}: TorreTia does not have a safe exact host. " +
                "The automatic action will not widen an unknown host into a broad ban mask.");
            return false;
        }

        if (type == ProtectionActionType.BanKickNormal && !IsSafeAutomaticProtectionIdent(user))
        {
            buf.AddLine(MessageKind.System, "",
                $"*** Channel Protection skipped {type} for {nick}: the narrow ident+host action requires a known exact ident. " +
                "TorreTia will not silently widen it to all idents on the host.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// An IP address or a host with no separate domain is banned exactly; otherwise every subdomain
    /// of the domain is banned. If ExtractDomain gave "example.net" for "a.b.example.net", the mask
    /// would be "*!*@*.example.net".
    /// </summary>
    private static string BuildAutomaticDomainBanMask(string host)
    {
        if (IPAddress.TryParse(host, out _))
            return $"*!*@{host}";

        var domain = ExtractDomain(host);
        return string.Equals(domain, host, StringComparison.OrdinalIgnoreCase)
            ? $"*!*@{host}"
            : $"*!*@*.{domain}";
    }

    /// <summary>
    /// Dispatches the primary action and returns whether it completed. Validation runs first, so an
    /// unsafe identity never reaches a send.
    /// </summary>
    private async Task<bool> ExecuteProtectionPrimaryActionAsync(
        ProtectionAction action,
        string channel,
        string nick,
        string host,
        string? user,
        string message,
        IReadOnlyCollection<string> protectedHostTargets,
        bool kickHostGroup,
        bool kickCounterEnabled,
        BufferViewModel buf,
        long generation)
    {
        if (!ValidateAutomaticProtectionIdentity(action.Type, nick, host, user, buf))
            return false;

        switch (action.Type)
        {
            case ProtectionActionType.Custom:
                // A blank custom command fails without sending; placeholders are substituted in
                // the custom command itself, not in the kick message.
                return !string.IsNullOrWhiteSpace(action.CustomCommand)
                    && await ExecuteProtectionRawCommandAsync(
                        SubstitutePlaceholders(action.CustomCommand, channel, nick, host, user),
                        channel,
                        buf,
                        generation);
            case ProtectionActionType.BanKickNormal:
                return await ExecuteProtectionBanKickAsync(
                    channel, $"*!{user ?? "*"}@{host}", new[] { nick }, message, kickCounterEnabled,
                    buf, generation);
            case ProtectionActionType.BanKickSite:
            case ProtectionActionType.BanKickChannel:
                // Site and channel bans share the exact-host mask and kick the whole host group
                // only when one was selected.
                return await ExecuteProtectionBanKickAsync(
                    channel, $"*!*@{host}", kickHostGroup ? protectedHostTargets : new[] { nick }, message,
                    kickCounterEnabled, buf, generation);
            case ProtectionActionType.BanKickDomain:
                return await ExecuteProtectionBanKickAsync(
                    channel, BuildAutomaticDomainBanMask(host), kickHostGroup ? protectedHostTargets : new[] { nick },
                    message, kickCounterEnabled, buf, generation);
            case ProtectionActionType.CloneBan:
                // CloneBan always kicks the host-group list prepared by ExecuteProtectionAction.
                return await ExecuteProtectionBanKickAsync(
                    channel, $"*!*@{host}", protectedHostTargets, message, kickCounterEnabled, buf, generation);
            case ProtectionActionType.PermanentBan:
                return await ExecuteProtectionPermanentBanAsync(
                    channel, host, kickHostGroup ? protectedHostTargets : new[] { nick }, message, kickCounterEnabled,
                    buf, generation);
            case ProtectionActionType.OperKill:
            case ProtectionActionType.OperKLine:
            case ProtectionActionType.OperGLine:
            case ProtectionActionType.OperKLineKill:
            case ProtectionActionType.OperGLineKill:
                return await ExecuteProtectionIrcOperActionAsync(
                    action, channel, nick, host, user, message, buf, generation);
            case ProtectionActionType.FilterKickAllClones:
                return await ExecuteProtectionKicksAsync(channel, protectedHostTargets, message, kickCounterEnabled, buf, generation);
            case ProtectionActionType.Deop:
                return await ExecuteProtectionModeAsync(channel, $"-o {nick}", buf, generation);
            case ProtectionActionType.Kick:
                return await ExecuteProtectionKicksAsync(channel, new[] { nick }, message, kickCounterEnabled, buf, generation);
            case ProtectionActionType.TempBan:
                // The ban duration is clamped to between 1 and 31,536,000 seconds (365 days).
                return await ExecuteTemporaryProtectionBanAsync(channel, $"*!*@{host}", kickHostGroup ? protectedHostTargets : new[] { nick }, message,
                    kickCounterEnabled, TimeSpan.FromSeconds(Math.Clamp(action.TempBanDurationSeconds, 1, 31_536_000)), buf, generation);
            case ProtectionActionType.WarnPrivately:
            case ProtectionActionType.WarnInChannel:
            case ProtectionActionType.WarnYourself:
            case ProtectionActionType.WarnOpsOpNotice:
            case ProtectionActionType.WarnViaMsg:
                return await SendProtectionWarningAsync(action.Type, channel, nick, message, buf, generation);
            default:
                // Unhandled types return false, which ends the sequence before any logging.
                return false;
        }
    }

    /// <summary>
    /// Applies the optional follow-up after a successful primary action. Mode follow-ups are
    /// temporary; warning follow-ups are mapped onto the matching primary warning types.
    /// </summary>
    private async Task ExecuteProtectionSecondActionAsync(
        ProtectionAction action,
        string channel,
        string nick,
        string message,
        BufferViewModel buf,
        long generation)
    {
        if (!IsProtectionExecutionContextLive(channel, buf, generation))
            return;

        switch (action.SecondAction)
        {
            case ProtectionSecondActionType.None:
                break;

            case ProtectionSecondActionType.SetModeInvite:
            case ProtectionSecondActionType.SetModeModerated:
            case ProtectionSecondActionType.SetModeInviteModerated:
            case ProtectionSecondActionType.SetModeRegistered:
            case ProtectionSecondActionType.SetModeRegisteredModerated:
                // Privileges are rechecked at follow-up time because they may have been lost while
                // the primary action was being sent.
                if (!CanModerate(channel))
                {
                    buf.AddLine(MessageKind.System, "",
                        $"*** Channel Protection follow-up {action.SecondAction} was skipped because you no longer have channel moderation privileges in {channel}.");
                    break;
                }

                // RegisteredModerated falls through to the default branch and maps to "Rm";
                // InviteModerated maps to "mi".
                var secondMode = action.SecondAction switch
                {
                    ProtectionSecondActionType.SetModeInvite => "i",
                    ProtectionSecondActionType.SetModeModerated => "m",
                    ProtectionSecondActionType.SetModeInviteModerated => "mi",
                    ProtectionSecondActionType.SetModeRegistered => "R",
                    _ => "Rm"
                };
                // The mode's duration is clamped to between 1 and 86,400 seconds (one day).
                await ExecuteTemporaryProtectionModeAsync(
                    channel,
                    secondMode,
                    TimeSpan.FromSeconds(Math.Clamp(action.SecondActionDurationSeconds, 1, 86_400)),
                    buf,
                    generation);
                break;

            case ProtectionSecondActionType.WarnPrivately:
            case ProtectionSecondActionType.WarnInChannel:
            case ProtectionSecondActionType.WarnYourself:
            case ProtectionSecondActionType.WarnOpsOpNotice:
            case ProtectionSecondActionType.WarnViaMsg:
                // The follow-up warning reuses the primary warning path under the matching
                // ProtectionActionType, and its result is ignored.
                var warningType = action.SecondAction switch
                {
                    ProtectionSecondActionType.WarnPrivately => ProtectionActionType.WarnPrivately,
                    ProtectionSecondActionType.WarnInChannel => ProtectionActionType.WarnInChannel,
                    ProtectionSecondActionType.WarnYourself => ProtectionActionType.WarnYourself,
                    ProtectionSecondActionType.WarnOpsOpNotice => ProtectionActionType.WarnOpsOpNotice,
                    _ => ProtectionActionType.WarnViaMsg
                };
                await SendProtectionWarningAsync(warningType, channel, nick, message, buf, generation);
                break;
        }
    }
}
