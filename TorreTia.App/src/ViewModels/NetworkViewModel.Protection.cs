/*
 * Runs per-channel protection checks for an IRC network view: channel-combination word flags,
 * per-user join/part floods, per-channel mass joins and automatic channel-limit (+l) refreshes. It
 * also provides helpers that post work to the UI dispatcher only while the session generation is
 * current. Each check reads the channel's protection profile and gates enforcement on
 * CanEvaluateProtection. Repeat offenses are counted so an escalating action can be chosen, and
 * that action is then executed, or only logged when the profile simulates. Netsplit tracking
 * shares state with mass-join detection: a quit burst opens a recovery window and clears the
 * channel's mass-join history, so the rejoins that follow are neither excused nor counted by stale
 * data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.ViewModels;

public sealed partial class NetworkViewModel
{
    /// <summary>
    /// Returns (null, null) when the check is disabled, no groups are configured or nothing
    /// matched. Once a match exists, the description is always returned, paired with a "no action —
    /// ..." outcome whenever the profile is Off, the host is missing or no action is configured.
    /// The match is found before the Off and host tests so a caller can still report what matched.
    /// </summary>
    private (string? Description, string? Outcome) CheckChannelComboFlags(
        string channel,
        string nick,
        string? host,
        List<string> observedChannels,
        BufferViewModel buf,
        List<ChannelComboFlagGroup> groups)
    {
        if (!GetProtectionProfile(channel).Options.AllOtherProtectionsEnabled)
            return (null, null);

        if (groups.Count == 0)
            return (null, null);

        var match = FindChannelComboFlagMatch(observedChannels, groups);
        if (match is null)
            return (null, null);

        var description = BuildChannelComboMatchDescription(match.Value);
        if (!CanEvaluateProtection(channel))
            return (description, "no action — protection profile is Off");

        if (string.IsNullOrEmpty(host))
            return (description, "no action — WHOIS did not provide a usable host");

        var group = match.Value.Group;
        // The key includes the group label, so each combination rule escalates separately per
        // channel and nick. The "ChannelCombo:" prefix keeps these counts apart from other entries
        // in the shared censor offense dictionary.
        var offenseKey = (channel, nick, "ChannelCombo:" + group.Label);
        var offenseCount = IncrementBoundedOffense(_censorOffenseCounts, offenseKey);
        // The count returned by IncrementBoundedOffense selects which entry of the group's action
        // list applies. A null result means there is no action for that count.
        var action = GetNextProtectionAction(group.Actions, offenseCount);
        if (action is null)
        {
            buf.AddLine(MessageKind.System, "",
                $"*** Channel combination flag \"{group.Label}\": {nick} matched {match.Value.ObservedChannel} ({string.Join(", ", match.Value.MatchedWords)}), but no action — no protection action is configured for this rule (and the global default action list is empty if this rule uses it).",
                null, false, true);
            return (description, "no action — no protection action is configured for this rule (and the global default action list is empty if this rule uses it)");
        }

        // The outcome is described before the action runs, so exception and immunity checks see
        // the user's state as it was at detection time.
        var outcome = DescribeProtectionOutcome(channel, nick, host, "Censor", action);
        var reason = $"{nick} matched {description}.";
        ExecuteProtectionAction(action, channel, nick, host, buf, "Censor", reason, showTriggerInline: true);
        // In simulation the summary line is not added here; the outcome text already begins with
        // "simulation — would".
        if (!ShouldSimulateProtection(channel))
            buf.AddLine(MessageKind.System, "", $"*** Censor: {reason} Outcome: {outcome}.", null, false, true);
        return (description, outcome);
    }

    /// <summary>
    /// Produces outcome text without acting. The checks run in order: profile Off, then protection
    /// exceptions, then immunity, and finally a description of the action prefixed with
    /// "simulation" or "enforce".
    /// </summary>
    private string DescribeProtectionOutcome(string channel, string nick, string host, string category, ProtectionAction action)
    {
        var protection = GetProtectionProfile(channel);
        if (protection.Mode == ProtectionRunMode.Off)
            return "no action — protection profile is Off";

        ChannelState? liveChannel = Client.TryGetChannelState(channel, out var liveState)
            ? liveState
            : null;

        string? effectiveUser = null;
        // When the user is known in live channel state, exceptions are matched on nick, ident,
        // host and account, using the live host or the passed host if that is null. Otherwise only
        // nick and host are available, and immunity cannot be checked.
        if (liveChannel is not null && Client.TryGetChannelUserState(liveChannel.Name, nick, out var liveUser))
        {
            effectiveUser = liveUser.User;
            if (ProtectionExceptionMatcher.FindMatch(protection, category, nick, liveUser.User, liveUser.Host ?? host, liveUser.Account) is not null)
                return "no action — user matches a protection exception";
            if (IsProtectionImmune(protection, liveUser, nick))
            {
                var reason = GetProtectionImmunityReason(channel, liveUser) ?? "protection immunity";
                return $"no action — user is immune ({reason})";
            }
        }
        else if (ProtectionExceptionMatcher.FindMatch(protection, category, nick, host: host) is not null)
        {
            return "no action — user matches a protection exception";
        }

        // effectiveUser stays null when the user was not found in live channel state.
        var actionDescription = DescribeSimulatedProtectionAction(action, nick, host, effectiveUser, new List<string> { nick }, kickHostGroup: false);
        return ShouldSimulateProtection(channel) ? $"simulation — would {actionDescription}" : $"enforce — {actionDescription}";
    }

    /// <summary>
    /// Records each quit twice: per (channel, nick) for later rejoin matching, and in a per-channel
    /// list that is trimmed to LikelyNetsplitQuitBurstWindow. The list's length after trimming is
    /// the current burst size.
    /// </summary>
    private void TrackPotentialNetsplitQuit(string channel, string nick, bool explicitNetsplit)
    {
        var now = DateTimeOffset.Now;
        _recentChannelQuits[(channel, nick)] = now;

        if (!_channelQuitBursts.TryGetValue(channel, out var burst))
            _channelQuitBursts[channel] = burst = new List<DateTimeOffset>();
        burst.Add(now);
        burst.RemoveAll(t => now - t > LikelyNetsplitQuitBurstWindow);

        // A burst of quits (or an explicit netsplit) opens a recovery window
        // so the rejoins that follow are not treated as a mass join flood.
        if (explicitNetsplit || burst.Count >= LikelyNetsplitQuitBurstCount)
        {
            // Clearing mass-join history and the last trigger also resets the mass-join cooldown
            // for this channel.
            _likelyNetsplitRecoveryUntil[channel] = now + NetsplitRejoinWindow;
            _massJoinTimestamps.Remove(channel);
            _lastMassJoinTrigger.Remove(channel);
        }
    }

    /// <summary>
    /// Returns true for a rejoin that follows either a recorded netsplit quit within
    /// NetsplitRejoinWindow, or any recent quit by the same nick while the channel's recovery
    /// window is open. With consume set, both records are removed, so one quit excuses at most one
    /// rejoin.
    /// </summary>
    private bool IsLikelyNetsplitRejoin(string channel, string nick, bool consume)
    {
        var now = DateTimeOffset.Now;
        var key = (channel, nick);

        var exactNetsplitMatch = _recentNetsplitQuits.TryGetValue(key, out var quitAt)
                                 && now - quitAt < NetsplitRejoinWindow;
        var recoveryActive = _likelyNetsplitRecoveryUntil.TryGetValue(channel, out var recoveryUntil)
                             && recoveryUntil > now;
        var recentQuitMatch = _recentChannelQuits.TryGetValue(key, out var recentQuitAt)
                              && now - recentQuitAt < NetsplitRejoinWindow;
        var recentRecoveryMatch = recoveryActive && recentQuitMatch;

        if (!exactNetsplitMatch && !recentRecoveryMatch)
            return false;

        if (consume)
        {
            _recentNetsplitQuits.Remove(key);
            _recentChannelQuits.Remove(key);
        }
        return true;
    }

    /// <summary>
    /// Exits early when protections are disabled, the channel state is unknown or the join is a
    /// likely netsplit rejoin. The netsplit check consumes the quit record, so it must run before
    /// any counting.
    /// </summary>
    private void CheckJoinFlood(string channel, string nick, string? userHost, BufferViewModel buf)
    {
        if (!GetProtectionProfile(channel).Options.AllOtherProtectionsEnabled)
            return;

        if (!Client.TryGetChannelState(channel, out var state))
            return;

        // Normal post-netsplit rejoin churn should not look like a join flood.
        if (IsLikelyNetsplitRejoin(channel, nick, consume: true))
            return;

        var settings = GetProtectionProfile(channel).JoinFlood;
        var now = DateTimeOffset.Now;
        var host = userHost?.Split('@', 2) is [_, var h] ? h : null;

        // ── Join/Part flood detection (per user) ──
        if (settings.JoinPartFloodEnabled)
        {
            // JOIN events need the ident too so a quitter rejoining from a
            // changed host cannot keep one momentum window just by staying on
            // the same nick.
            var joinPartKey = (channel, BuildMembershipIdentity(nick, userHost));
            if (!_joinPartTimestamps.TryGetValue(joinPartKey, out var history))
                _joinPartTimestamps[joinPartKey] = history = new List<DateTimeOffset>();

            // A sliding window: the join is added, then entries older than the configured window
            // are dropped before the count is compared.
            history.Add(now);
            var window = TimeSpan.FromSeconds(settings.JoinPartFloodWindowSeconds);
            history.RemoveAll(t => now - t > window);

            if (history.Count >= settings.JoinPartFloodCount)
            {
                // History is cleared on every trigger, even when evaluation is off or no action
                // applies, so the next trigger needs a full new count.
                history.Clear();
                if (CanEvaluateProtection(channel))
                {
                    var floodOffenseKey = (channel, BuildMembershipIdentity(nick, userHost));
                    var floodOffense = IncrementBoundedOffense(_joinFloodOffenseCounts, floodOffenseKey);
                    var action = GetNextProtectionAction(settings.JoinPartFloodActions, floodOffense);
                    if (action is not null && !string.IsNullOrEmpty(host))
                    {
                        ExecuteProtectionAction(action, channel, nick, host, buf, "Join Flood",
                            $"User joined/parted {settings.JoinPartFloodCount}+ times rapidly.", showTriggerInline: false);
                        buf.AddLine(MessageKind.System, "",
                            $"*** Join flood: {nick} joined/parted {settings.JoinPartFloodCount}+ times rapidly - {action}.",
                            null, false, true);
                    }
                }
            }
        }

        // ── Mass join detection (per channel) ──
        if (settings.MassJoinEnabled)
        {
            if (!_massJoinTimestamps.TryGetValue(channel, out var massHistory))
                _massJoinTimestamps[channel] = massHistory = new List<DateTimeOffset>();

            massHistory.Add(now);
            var massWindow = TimeSpan.FromSeconds(settings.MassJoinWindowSeconds);
            massHistory.RemoveAll(t => now - t > massWindow);

            // Scales the threshold with channel size and clamps it. For example, 200 users at 10%
            // gives 20; with a minimum of 5 and a maximum of 15 the threshold is 15. Math.Clamp
            // throws if the minimum exceeds the maximum.
            var percentThreshold = (int)Math.Round(state.Users.Count * (settings.MassJoinPercentThreshold / 100.0));
            var minThreshold = Math.Clamp(percentThreshold, settings.MassJoinMinJoins, settings.MassJoinMaxJoins);

            // The cooldown between mass-join triggers reuses the action's
            // SecondActionDurationSeconds.
            var triggerCooldown = TimeSpan.FromSeconds(settings.MassJoinAction.SecondActionDurationSeconds);
            var recentTrigger = _lastMassJoinTrigger.TryGetValue(channel, out var lastTrigger) && (now - lastTrigger < triggerCooldown);

            if (massHistory.Count >= minThreshold && !recentTrigger && CanEvaluateProtection(channel) && !string.IsNullOrEmpty(host))
            {
                // The action targets the nick whose join crossed the threshold. The history is not
                // cleared, so a still-high count triggers again once the cooldown passes.
                _lastMassJoinTrigger[channel] = now;
                ExecuteProtectionAction(settings.MassJoinAction, channel, nick, host, buf, "Join Flood",
                    $"Mass join detected: {massHistory.Count} joins within {settings.MassJoinWindowSeconds}s.", showTriggerInline: false);
                if (!ShouldSimulateProtection(channel))
                    buf.AddLine(MessageKind.System, "",
                        $"*** Mass join flood detected in {channel}: {massHistory.Count} joins in {settings.MassJoinWindowSeconds}s - {settings.MassJoinAction}.",
                        null, false, true);
            }
        }
    }

    /// <summary>
    /// Recomputes the +l limit at most once per ChannelLimitRefreshSeconds. The timestamp is stored
    /// before any comparison, so unchanged limits and simulations also use up the interval.
    /// </summary>
    private void CheckChannelLimitRefresh(string channel)
    {
        if (!Client.TryGetChannelState(channel, out var state))
            return;

        var settings = GetProtectionProfile(channel).JoinFlood;
        if (!settings.ChannelLimitEnabled || !CanEvaluateProtection(channel))
            return;

        var now = DateTimeOffset.Now;
        var refreshInterval = TimeSpan.FromSeconds(settings.ChannelLimitRefreshSeconds);
        if (_lastChannelLimitRefresh.TryGetValue(channel, out var lastRefresh) && now - lastRefresh < refreshInterval)
            return;

        _lastChannelLimitRefresh[channel] = now;

        var userCount = state.Users.Count;
        // Example: 40 users at 10% gives 4 extra slots; with a minimum of 5 and a maximum of 20
        // that becomes 5, so the new limit is 45.
        var extraSlots = (int)Math.Round(userCount * (settings.ChannelLimitPercentExtra / 100.0));
        var boundedExtra = Math.Clamp(extraSlots, settings.ChannelLimitMinExtra, settings.ChannelLimitMaxExtra);
        var newLimit = userCount + boundedExtra;

        if (state.Limit != newLimit)
        {
            // A simulated refresh is logged only when a channel buffer exists and the client is
            // still on the channel. Otherwise it returns silently.
            if (ShouldSimulateProtection(channel))
            {
                // Log simulation
                if (!_bufferIndex.TryGetValue(channel, out var buf) || buf.Kind != BufferKind.Channel)
                    return;
                if (!Client.IsOnChannel(channel))
                    return;
                ProtectionEventLog.Record(Client.NetworkName ?? Profile.Name, channel, "Join Flood",
                    "Simulation:ChannelLimit", Client.CurrentNick);
                buf.AddLine(MessageKind.System, "",
                    $"*** [SIMULATION] Join Flood: would set channel limit +l {newLimit} (current users: {userCount}).");
            }
            else
            {
                if (_bufferIndex.TryGetValue(channel, out var buf) && buf.Kind == BufferKind.Channel)
                {
                    // The generation is captured now so the mode send is bound to the session that
                    // decided it.
                    var generation = CurrentLiveSessionGeneration;
                    TaskReliability.Observe(
                        ExecuteLiveChannelSendAsync(channel, buf, generation,
                            () => Client.SetModesAsync(channel, $"+l {newLimit}")),
                        "channel limit refresh");
                }
            }
        }
    }

    /// <summary>
    /// Checks the session generation and dispatcher shutdown twice: once before queuing and again
    /// when the queued delegate runs. The session may change, or shutdown may begin, while the work
    /// waits in the queue.
    /// </summary>
    private void DispatchIfLiveSession(
        long generation,
        Action action,
        DispatcherPriority priority = DispatcherPriority.Normal)
    {
        if (!IsLiveSessionCurrent(generation)
            || _dispatcher.HasShutdownStarted
            || _dispatcher.HasShutdownFinished)
        {
            // Ordinary UI mutations are no-ops during and after close.
            return;
        }

        _dispatcher.BeginInvoke((Action)(() =>
        {
            if (!IsLiveSessionCurrent(generation)
                || _dispatcher.HasShutdownStarted
                || _dispatcher.HasShutdownFinished)
            {
                return;
            }

            action();
        }), priority);
    }

    /// <summary>
    /// Background priority queues transcript updates below input and rendering in WPF's dispatcher.
    /// </summary>
    internal static DispatcherPriority LiveTranscriptDispatchPriority => DispatcherPriority.Background;

    private void DispatchTranscriptIfLiveSession(long generation, Action action)
    {
        DispatchIfLiveSession(generation, action, LiveTranscriptDispatchPriority);
    }
}
