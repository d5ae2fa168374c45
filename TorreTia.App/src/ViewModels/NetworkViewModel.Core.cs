/*
 * Tracks and reacts to what other users do in IRC channels on this network connection: a cache of
 * observed bans, silent WHOIS lookups on join, a notice of each joining user's kick history, and
 * channel protection checks for clones, ban changes, mass deops and mass kicks. A join can start a
 * WHOIS whose context is parked in a per-nick pending map until a later reply or a timeout clears
 * it. The protection paths all resolve a per-channel profile, apply class-based immunity, and then
 * act, simulate, or only warn in the channel buffer. Ban and mode changes seen live also drop the
 * matching temporary-protection leases, so a later timed restore does not resend them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TorreTia.Core;
using TorreTia.App.Models;
using TorreTia.App.Services;

namespace TorreTia.App.ViewModels;

public sealed partial class NetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Removes one ban from the observed ban cache of a channel.
    /// </summary>
    public void RemoveObservedBan(string channel, string mask)
    {
        // A channel with no cached bans is left alone. Masks are compared case-insensitively, so
        // every entry differing only in case is removed.
        if (_observedBans.TryGetValue(channel, out var bans))
        {
            bans.RemoveAll(b => string.Equals(b.Mask, mask, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Requests a silent WHOIS if we don't already have host data for this nick.
    /// Called when toggling the Hosts column on so existing users get their host populated.
    /// </summary>
    public void RequestHostLookup(string nick)
    {
        // Returns early when AddBoundedSessionKey reports false, so this nick gets no lookup on
        // this call.
        if (!AddBoundedSessionKey(_hostLookupRequested, nick, SessionIdentityCacheHardLimit))
            return;
        // If the WHOIS could not be started, the nick is removed again so a later toggle can retry
        // it.
        if (!StartSilentWhois(nick, "Host lookup WHOIS"))
            _hostLookupRequested.Remove(nick);
    }
    private bool IsAutoWhoisOnJoinScope(string channel)
    {
        var settings = AppSettings.Instance;
        if (settings.AutoWhoisOnJoinAllChannels) return true;
        // Selected channels are stored as "network|channel", using the network name the server
        // reports or else the profile name, and compared case-insensitively.
        var scopeKey = (Client.NetworkName ?? Profile.Name) + "|" + channel;
        return settings.AutoWhoisOnJoinSelectedChannels.Contains(scopeKey, StringComparer.OrdinalIgnoreCase);
    }


    private void ShowJoinModerationHistory(string nick, string userHost, BufferViewModel buf)
    {
        // Prints a line only when the stored history has at least one kick; with no kicks the
        // method returns before remembering anything.
        var summary = UserModerationHistoryService.GetSummary(Profile.Name, Profile.Host, nick, userHost, buf.Name);
        if (summary.Kicks <= 0) return;
        // Remembers the latest nick and host whose history was shown in this channel, overwriting
        // any earlier entry.
        _lastJoinModerationByChannel[buf.Name] = (nick, userHost);
        var parts = new List<string>();
        if (summary.ChannelKicks > 0) parts.Add($"{summary.ChannelKicks} here");
        if (summary.Recent30DayKicks > 0) parts.Add($"{summary.Recent30DayKicks} in last 30d");
        if (summary.LastKickAt is { } lastKick)
        {
            // The age is shown in the largest unit that fits and is never below 1. For example, 30
            // seconds gives "1m ago", 90 minutes gives "1h ago", and 50 hours gives "2d ago".
            var ago = DateTimeOffset.Now - lastKick;
            var age = ago.TotalMinutes < 60 ? $"{Math.Max(1, (int)ago.TotalMinutes)}m ago"
                : ago.TotalHours < 24 ? $"{Math.Max(1, (int)ago.TotalHours)}h ago"
                : $"{Math.Max(1, (int)ago.TotalDays)}d ago";
            parts.Add($"last {age}");
        }

        var details = parts.Count == 0 ? "" : " (" + string.Join(", ", parts) + ")";
        string? attentionColor = null;
        var attentionLabel = "HISTORY";
        // High attention takes priority. The review tier is only checked when no high-attention
        // rule matched, and a summary that meets neither tier still prints, labelled HISTORY with
        // no background colour.
        var highAttention = summary.BanKicks >= 3 || summary.ChannelKicks >= 5 || summary.Recent30DayKicks >= 7 || summary.Kicks >= MaxAutomaticSilentWhoisQueue;
        var review = !highAttention && (summary.BanKicks >= 1 || summary.ChannelKicks >= 3 || summary.Recent30DayKicks >= 4 || summary.Kicks >= 5);
        if (highAttention)
        {
            attentionColor = "#FF6B5F";
            attentionLabel = "HIGH HISTORY";
        }
        else if (review)
        {
            attentionColor = "#E4B84B";
            attentionLabel = "HISTORY";
        }
        // Plurals are chosen from the counts: 1 kick and 2 ban-kicks print as "1 kick / 2
        // ban-kicks".
        buf.AddLine(MessageKind.System, "", $"*** [{attentionLabel}] {nick}: {summary.Kicks} kick{(summary.Kicks == 1 ? "" : "s")} / {summary.BanKicks} ban-kick{(summary.BanKicks == 1 ? "" : "s")}{details} — F7 details / F10 clear", backgroundColor: attentionColor);
    }

    /// <summary>
    /// Starts a targeted silent WHOIS so the join notice can show the user's
    /// real account/login. Repeat joins while a lookup is pending stack onto the
    /// same pending lookup instead of sending another WHOIS.
    /// </summary>
    private void StartJoinWhoisContextLookup(string channel, string nick, BufferViewModel buf, string? userHost)
    {
        // A nick that already has a lookup in flight gets this join's context appended instead of
        // a second WHOIS. Once the per-nick limit is reached, further contexts are dropped without
        // notice.
        if (_pendingJoinWhois.TryGetValue(nick, out var pending))
        {
            if (pending.Count < PendingWhoisContextsPerNickLimit)
                pending.Add((channel, buf, "", DateTimeOffset.Now, userHost));
            return;
        }
        // At the hard limit of pending nicks, a new joiner gets no lookup at all.
        if (_pendingJoinWhois.Count >= PendingJoinWhoisHardLimit) return;

        // The pending entry is created before the WHOIS is sent, so a reply arriving right away
        // already finds the context.
        _pendingJoinWhois[nick] = new List<(string, BufferViewModel, string, DateTimeOffset, string?)> { (channel, buf, "", DateTimeOffset.Now, userHost) };
        StartSilentWhois(nick, "Silent WHOIS");
        // The generation is captured when the lookup starts and passed to the delayed removal,
        // which discards the pending contexts after JoinWhoisTimeout.
        var generation = CurrentLiveSessionGeneration;
        RunDelayedForLiveSessionAsync(JoinWhoisTimeout, generation, () => _pendingJoinWhois.Remove(nick));
    }

    private void MaybeStartInheritedProtectionInSimulation(string channel, BufferViewModel buf)
    {
        // The token entry is removed only when a pending simulation entry existed for this
        // channel.
        if (!_pendingDefaultProtectionSimulation.Remove(channel)) return;
        _pendingDefaultProtectionSimulationTokens.Remove(channel);
    }

    private ChannelProtectionProfile GetProtectionProfile(string channel)
    {
        var settings = AppSettings.Instance;
        // The first override whose channel matches case-insensitively wins; channels without one
        // fall back to the default profile.
        var profile = settings.ChannelProtectionOverrides.FirstOrDefault(p =>
            string.Equals(p.ChannelOverride, channel, StringComparison.OrdinalIgnoreCase));
        return profile ?? settings.DefaultProtectionProfile;
    }
    private bool ShouldSimulateProtection(string channel)
    {
        var profile = GetProtectionProfile(channel);
        // Enforce mode falls back to simulation when we cannot moderate the channel; Off returns
        // false.
        return profile.Mode == ProtectionRunMode.Simulation ||
               (profile.Mode == ProtectionRunMode.Enforce && !CanModerate(channel));
    }

    private bool ShouldSimulateProtection(string channel, ProtectionActionType actionType)
    {
        var profile = GetProtectionProfile(channel);
        if (profile.Mode == ProtectionRunMode.Simulation)
            return true;
        if (profile.Mode != ProtectionRunMode.Enforce)
            return false;

        // In Enforce mode, IRC-operator actions are simulated when we cannot run oper actions, and
        // all other actions are simulated when we cannot moderate the channel.
        return IsIrcOperProtectionAction(actionType)
            ? !CanRunIrcOperProtectionAction()
            : !CanModerate(channel);
    }

    private static string DescribeSimulatedProtectionAction(
        ProtectionAction action,
        string nick,
        string? host,
        string? user,
        IReadOnlyList<string> groupTargets,
        bool kickHostGroup)
    {
        // Lists at most six nicks. For example, eight targets give "kick all 8 matching users (a,
        // b, c, d, e, f, +2 more)", and an empty list falls back to kicking only the trigger nick.
        string GroupDescription()
        {
            if (groupTargets.Count == 0)
                return $"kick {nick}";
            var names = string.Join(", ", groupTargets.Take(6));
            if (groupTargets.Count > 6)
                names += $", +{groupTargets.Count - 6} more";
            return $"kick all {groupTargets.Count} matching user{(groupTargets.Count == 1 ? "" : "s")} ({names})";
        }

        // A missing user part prints as "*", and an OperBanDurationMinutes of 0 is described as
        // permanent. An action type not listed here prints as its enum name.
        var primary = action.Type switch
        {
            ProtectionActionType.Custom => $"run custom command for {nick}",
            ProtectionActionType.BanKickNormal => $"ban *!{user ?? "*"}@{host} in this channel and kick {nick}",
            ProtectionActionType.BanKickSite => $"ban *!*@{host} in this channel and " + (kickHostGroup ? GroupDescription() : $"kick {nick}"),
            ProtectionActionType.BanKickDomain => $"ban the host domain for {host} in this channel and " + (kickHostGroup ? GroupDescription() : $"kick {nick}"),
            ProtectionActionType.CloneBan => $"ban *!*@{host} in this channel and {GroupDescription()}",
            ProtectionActionType.FilterKickAllClones => GroupDescription(),
            ProtectionActionType.Deop => $"deop {nick}",
            ProtectionActionType.Kick => $"kick {nick}",
            ProtectionActionType.TempBan => $"temporarily ban *!*@{host} and " + (kickHostGroup ? GroupDescription() : $"kick {nick}"),
            ProtectionActionType.WarnPrivately => $"warn {nick} privately",
            ProtectionActionType.WarnInChannel => $"warn {nick} in channel",
            ProtectionActionType.WarnYourself => $"warn you locally about {nick}",
            ProtectionActionType.WarnOpsOpNotice => $"warn channel operators about {nick} by opnotice",
            ProtectionActionType.WarnViaMsg => $"warn {nick} by private message",
            ProtectionActionType.BanKickChannel => $"ban *!*@{host} in this channel and " + (kickHostGroup ? GroupDescription() : $"kick {nick}"),
            ProtectionActionType.PermanentBan => $"PERMANENTLY ban *!*@{host}, add the host to TorreTia's Permanent Ban List, and " + (kickHostGroup ? GroupDescription() : $"kick {nick}"),
            ProtectionActionType.OperKill => $"IRCop KILL {nick} from the network",
            ProtectionActionType.OperKLine => $"IRCop K-LINE {user ?? "*"}@{host} on this server for {(action.OperBanDurationMinutes == 0 ? "permanently" : $"{action.OperBanDurationMinutes} minutes")}",
            ProtectionActionType.OperGLine => $"IRCop G-LINE {user ?? "*"}@{host} network-wide for {(action.OperBanDurationMinutes == 0 ? "permanently" : $"{action.OperBanDurationMinutes} minutes")}",
            ProtectionActionType.OperKLineKill => $"IRCop K-LINE {user ?? "*"}@{host} on this server for {(action.OperBanDurationMinutes == 0 ? "permanently" : $"{action.OperBanDurationMinutes} minutes")}, then KILL {nick} if still connected",
            ProtectionActionType.OperGLineKill => $"IRCop G-LINE {user ?? "*"}@{host} network-wide for {(action.OperBanDurationMinutes == 0 ? "permanently" : $"{action.OperBanDurationMinutes} minutes")}, then KILL {nick} if still connected",
            _ => action.Type.ToString()
        };

        // The second action is appended with ", then"; None and unlisted values leave only the
        // primary text.
        var secondary = action.SecondAction switch
        {
            ProtectionSecondActionType.None => null,
            ProtectionSecondActionType.SetModeInvite => $"temporarily set +i for {action.SecondActionDurationSeconds} seconds",
            ProtectionSecondActionType.SetModeModerated => $"temporarily set +m for {action.SecondActionDurationSeconds} seconds",
            ProtectionSecondActionType.SetModeInviteModerated => $"temporarily set +mi for {action.SecondActionDurationSeconds} seconds",
            ProtectionSecondActionType.SetModeRegistered => $"temporarily set +R for {action.SecondActionDurationSeconds} seconds",
            ProtectionSecondActionType.SetModeRegisteredModerated => $"temporarily set +Rm for {action.SecondActionDurationSeconds} seconds",
            ProtectionSecondActionType.WarnPrivately => $"also warn {nick} privately",
            ProtectionSecondActionType.WarnInChannel => $"also warn {nick} in channel",
            ProtectionSecondActionType.WarnYourself => $"also warn you locally about {nick}",
            ProtectionSecondActionType.WarnOpsOpNotice => $"also warn channel operators about {nick} by opnotice",
            ProtectionSecondActionType.WarnViaMsg => $"also warn {nick} by private message",
            _ => null
        };

        return secondary is null ? primary : $"{primary}, then {secondary}";
    }
    private OptionsSettings GetEffectiveImmunityOptions(ChannelProtectionProfile profile)
    {
        // Only a channel override can borrow immunity. The default profile has a blank
        // ChannelOverride, so it always uses its own options.
        if (!string.IsNullOrWhiteSpace(profile.ChannelOverride) && profile.Options.UseDefaultImmunity)
            return AppSettings.Instance.DefaultProtectionProfile.Options;
        return profile.Options;
    }
    public string? GetProtectionImmunityReason(string channel, ChannelUser user)
    {
        var profile = GetProtectionProfile(channel);
        var o = GetEffectiveImmunityOptions(profile);
        var modes = user.Modes;
        var matches = new List<string>();
        // Every matching class is collected, not just the first. For example, a user with modes
        // "ov" while ops and voice are immune gives "channel operator, voice".
        if (o.IrcOpsImmune && IsKnownIrcOperator(user)) matches.Add("IRC operator");
        if (o.OwnersAdminsImmune && (modes.Contains('q') || modes.Contains('a'))) matches.Add("channel owner/admin");
        if (o.OpsImmune && modes.Contains('o')) matches.Add("channel operator");
        if (o.HalfopsImmune && modes.Contains('h')) matches.Add("halfop");
        if (o.VoicedImmune && modes.Contains('v')) matches.Add("voice");
        // An account of "*" or "0", or a blank one, counts as not logged in.
        var hasAccount = !string.IsNullOrWhiteSpace(user.Account)
            && !string.Equals(user.Account, "*", StringComparison.Ordinal)
            && !string.Equals(user.Account, "0", StringComparison.Ordinal);
        if (o.RegisteredUsersImmune && hasAccount) matches.Add("logged in");
        // Returns null when no class applies, so callers can treat null as "not immune".
        return matches.Count == 0 ? null : string.Join(", ", matches);
    }

    public string GetProtectionStatusSummary(string channel)
    {
        var settings = AppSettings.Instance;
        var profile = GetProtectionProfile(channel);
        var immunity = GetEffectiveImmunityOptions(profile);
        // Uses the same case-insensitive match as GetProtectionProfile, so the label agrees with
        // the profile that was actually chosen.
        var hasChannelOverride = settings.ChannelProtectionOverrides.Any(p =>
            string.Equals(p.ChannelOverride, channel, StringComparison.OrdinalIgnoreCase));
        var immune = new List<string>();
        if (immunity.IrcOpsImmune) immune.Add("IRC operators");
        if (immunity.OwnersAdminsImmune) immune.Add("owners/admins");
        if (immunity.OpsImmune) immune.Add("channel operators");
        if (immunity.HalfopsImmune) immune.Add("halfops");
        if (immunity.VoicedImmune) immune.Add("voiced users");
        if (immunity.RegisteredUsersImmune) immune.Add("logged-in users");
        var profileName = hasChannelOverride ? "Channel-specific settings" : "Default settings";
        if (hasChannelOverride && profile.Options.UseDefaultImmunity)
            profileName += " (default immunity)";
        var enabled = settings.ChannelProtectionEnabled ? "On" : "Off";
        // Any mode other than Enforce or Simulation is shown as "Off".
        var mode = profile.Mode switch
        {
            ProtectionRunMode.Enforce => "Enforce",
            ProtectionRunMode.Simulation => "Simulation",
            _ => "Off"
        };
        // Builds four newline-separated lines: global on/off, profile source, run mode, and the
        // immune classes.
        return $"Channel Protection: {enabled}\n" +
               $"Profile: {profileName}\n" +
               $"Mode: {mode}\n" +
               $"Immune: {(immune.Count == 0 ? "Nobody by class" : string.Join(", ", immune))}";
    }

    private bool IsProtectionImmune(ChannelProtectionProfile profile, ChannelUser user, string nick)
    {
        var o = GetEffectiveImmunityOptions(profile);
        var modes = user.Modes;
        // Applies the same immunity rules as GetProtectionImmunityReason, but stops at the first
        // match; the two methods must change together.
        var hasAccount = !string.IsNullOrWhiteSpace(user.Account)
            && !string.Equals(user.Account, "*", StringComparison.Ordinal)
            && !string.Equals(user.Account, "0", StringComparison.Ordinal);
        return (o.IrcOpsImmune && IsKnownIrcOperator(user))
            || (o.OwnersAdminsImmune && (modes.Contains('q') || modes.Contains('a')))
            || (o.OpsImmune && modes.Contains('o'))
            || (o.HalfopsImmune && modes.Contains('h'))
            || (o.VoicedImmune && modes.Contains('v'))
            || (o.RegisteredUsersImmune && hasAccount);
    }

    /// <summary>
    /// Picks the nicks a host-wide action applies to from the users actually in
    /// the channel. Immune and excepted users are excluded; the trigger user is
    /// always included unless it is ourselves.
    /// </summary>
    private List<string> GetEligibleProtectionHostTargets(string channel, string host, ChannelProtectionProfile profile, string category, string triggeringNick)
    {
        // Without channel state, only the trigger nick is returned, with no immunity or exception
        // check.
        if (!Client.TryGetChannelState(channel, out var state))
            return new List<string> { triggeringNick };
        var targets = new List<string>();
        foreach (var user in state.Users.Values)
        {
            if (!string.Equals(user.Host, host, StringComparison.OrdinalIgnoreCase)) continue;
            if (Client.IrcEquals(user.Nick, Client.CurrentNick)) continue; // never ourselves
            // A user without a host of its own is matched against the action host when exceptions
            // are looked up.
            if (ProtectionExceptionMatcher.FindMatch(profile, category, user.Nick, user.User, user.Host ?? host, user.Account) is not null) continue;
            if (IsProtectionImmune(profile, user, user.Nick)) continue;
            targets.Add(user.Nick);
        }
        // The trigger nick is added even if it was skipped as immune or excepted. Only our own
        // nick is never added, so a host shared by a, b and us, triggered by a, gives "a, b".
        if (!targets.Any(n => Client.IrcEquals(n, triggeringNick)) && !Client.IrcEquals(triggeringNick, Client.CurrentNick))
            targets.Add(triggeringNick);
        return targets;
    }

    /// <summary>
    /// Checks if a joining nick shares its host with an unusual number of current
    /// channel users, and warns only once that threshold is reached.
    /// </summary>
    private void CheckCloneProtection(string channel, string nick, BufferViewModel buf)
    {
        if (!Client.TryGetChannelState(channel, out var state))
            return;
        if (!Client.TryGetChannelUserState(state.Name, nick, out var joiner))
            return;
        if (string.IsNullOrEmpty(joiner.Host))
            return;
        if (_knownOperNicks.Contains(nick))
            return;
        // These two host names are exempt from clone checks regardless of settings.
        if (string.Equals(joiner.Host, "dalnet", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(joiner.Host, "staff.dalnet", StringComparison.OrdinalIgnoreCase))
            return;

        if (MatchesIgnorePattern(AppSettings.Instance.CloneProtectionIgnoredHosts, joiner.Host))
            return;

        var foldedNick = Client.FoldIrcIdentifier(nick);
        // Until a nick's operator status has been checked, its context is parked and a WHOIS is
        // sent, and the clone check stops on this call. A nick already parked, or a full pending
        // map, sends nothing.
        if (!_cloneOperStatusCheckedNicks.Contains(foldedNick))
        {
            if (_pendingCloneCheck.ContainsKey(nick)) return;
            if (_pendingCloneCheck.Count >= PendingAuxiliaryWhoisHardLimit) return;
            _pendingCloneCheck[nick] = (channel, buf);
            StartSilentWhois(nick, "Silent WHOIS");
            return;
        }

        var profile = GetProtectionProfile(channel);
        // Profiles that are Off never count clones, even for a warning.
        if (profile.Mode == ProtectionRunMode.Off)
            return;

        var cp = profile.CloneProtection;
        // The joiner is in the channel state, so it counts itself. With WarnThreshold 3, a joiner
        // sharing its host with two others reaches the threshold.
        var hereNicks = state.Users.Values
            .Where(u => string.Equals(u.Host, joiner.Host, StringComparison.OrdinalIgnoreCase))
            .Select(u => u.Nick).ToList();
        if (hereNicks.Count < cp.WarnThreshold)
            return;

        // Acting needs clone protection enabled, the other protections enabled, permission to
        // evaluate, and a count at or above MaxThreshold. In any other case past WarnThreshold,
        // the else branch only warns.
        if (cp.Enabled && profile.Options.AllOtherProtectionsEnabled && CanEvaluateProtection(channel) && hereNicks.Count >= cp.MaxThreshold)
        {
            // Clears the warned marker so this nick can be warned again on a later join that stays
            // below the maximum.
            _cloneWarned.Remove((channel, nick));
            // Counted per channel+host so one host's offences climb a ladder.
            var offenceKey = (channel, joiner.Host);
            // GetNextProtectionAction picks the action for this offence number; when it returns
            // null, nothing is executed or printed.
            var offenceCount = IncrementBoundedOffense(_protectionOffenseCounts, offenceKey);
            var action = GetNextProtectionAction(cp.Actions, offenceCount);
            if (action is not null)
            {
                ExecuteProtectionAction(action, channel, nick, joiner.Host, buf, "Clone Protection", $"{hereNicks.Count} users were connected from host {joiner.Host}.");
                buf.AddLine(MessageKind.System, "",
                    $"*** Clone protection: {nick} was the {hereNicks.Count}th connection from this host - {action}.",
                    null, false, true);
            }
        }
        else if (_cloneWarned.Add((channel, nick)))
        {
            // The joiner is left out of the others list by a case-insensitive compare and placed
            // first in the printed list.
            var others = string.Join(", ", hereNicks.Where(n => !string.Equals(n, nick, StringComparison.OrdinalIgnoreCase)));
            var hint = CanModerate(channel) ? " Right-click any of them in the nicklist → Quick Kick / Quick Ban if unwanted." : "";
            var clones = string.IsNullOrWhiteSpace(others) ? nick : nick + ", " + others;
            buf.AddLine(MessageKind.System, "",
                $"↳ Shared host: {clones} — {hereNicks.Count} connections.{hint}");
        }
    }
    private async Task ForgetTemporaryBanLeaseAsync(string channel, string mask, long generation)
    {
        // Lease keys combine the generation, channel and mask, so leases from a different
        // generation are not touched.
        var leaseKey = BuildTemporaryProtectionLeaseKey(generation, channel, mask);
        // Removal is serialized through the shared gate, and the release sits in finally so an
        // exception cannot leave the gate held.
        await _temporaryProtectionLeaseGate.WaitAsync();
        try { _temporaryProtectionBanLeases.Remove(leaseKey); }
        finally { _temporaryProtectionLeaseGate.Release(); }
    }

    private async Task ForgetTemporaryModeLeaseAsync(string channel, char mode, long generation)
    {
        // Mode leases use the same key shape, with the mode letter in place of the mask.
        var leaseKey = BuildTemporaryProtectionLeaseKey(generation, channel, mode.ToString());
        await _temporaryProtectionLeaseGate.WaitAsync();
        try { _temporaryProtectionModeLeases.Remove(leaseKey); }
        finally { _temporaryProtectionLeaseGate.Release(); }
    }

    /// <summary>
    /// A real -i/-m/-R removes TorreTia's private expiry lease, so a later
    /// restore sees no mode change and sends nothing. Other flags in the same
    /// mode line are ignored.
    /// </summary>
    private void ForgetTemporaryModeLeasesRemovedByLiveMode(string channel, string modeText, long generation)
    {
        if (string.IsNullOrWhiteSpace(modeText)) return;
        // Only the first token, the mode letters, is parsed; mode arguments are ignored.
        var token = modeText.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (string.IsNullOrEmpty(token)) return;
        var adding = true;
        // A sign applies to the letters that follow it. For example, "+o-im" skips o and forgets
        // the i and m leases, while "-i+R" forgets only the i lease.
        foreach (var mode in token)
        {
            if (mode == '+') { adding = true; continue; }
            if (mode == '-') { adding = false; continue; }
            if (adding) continue;
            if (mode is 'R' or 'i' or 'm')
                TaskReliability.Observe(ForgetTemporaryModeLeaseAsync(channel, mode, generation), $"temporary +{mode} lease removed by live MODE");
        }
    }

    private void OnChannelBanChanged(ChannelBanChangedEventArgs e, long eventGeneration)
    {
        // Events from an older session generation are dropped before any state changes.
        if (!IsLiveSessionCurrent(eventGeneration)) return;
        // Bans are tracked only for channels we are on or still have a buffer for; the ban list is
        // created the first time such a channel reports a change.
        if (!Client.IsOnChannel(e.Channel) && !_bufferIndex.ContainsKey(e.Channel)) return;
        if (!_observedBans.TryGetValue(e.Channel, out var list))
            _observedBans[e.Channel] = list = new List<(string Mask, string SetBy)>();
        if (e.Adding)
        {
            // Duplicate masks are ignored case-insensitively. At 4096 entries the oldest 1024 are
            // dropped before the new ban is appended, keeping the list bounded.
            if (!list.Any(b => string.Equals(b.Mask, e.Mask, StringComparison.OrdinalIgnoreCase)))
            {
                if (list.Count >= 4096) list.RemoveRange(0, Math.Max(1, 4096 / 4));
                list.Add((e.Mask, e.SetBy));
            }
        }
        else
        {
            // A live unban removes every cached copy of the mask and its temporary-ban lease in
            // this generation.
            list.RemoveAll(b => string.Equals(b.Mask, e.Mask, StringComparison.OrdinalIgnoreCase));
            TaskReliability.Observe(ForgetTemporaryBanLeaseAsync(e.Channel, e.Mask, eventGeneration), "temporary ban lease removed by live -b");
        }

        if (!AppSettings.Instance.ChannelProtectionEnabled)
            return;

        // This check runs for both added and removed bans, before the mass-ban filters below.
        CheckBanAgainstSelfAndBroadBans(e);

        // Mass-ban check: someone set a new ban
        if (!e.Adding || string.IsNullOrEmpty(e.SetBy))
            return;

        // Bans we set ourselves never count toward mass-ban detection.
        if (Client.IrcEquals(e.SetBy, Client.CurrentNick))
            return;

        if (!_bufferIndex.TryGetValue(e.Channel, out var buf) || buf.Kind != BufferKind.Channel)
            return;
        if (!Client.IsOnChannel(e.Channel))
            return;

        // The per-user mass-ban check runs before the per-setter count.
        CheckMassBanUsers(e.Channel, e.SetBy, e.Mask, buf);
        CheckMassBan(e.Channel, e.SetBy, buf);
    }


    private void CheckMassDeop(string channel, string setBy, int deopCount, BufferViewModel buf)
    {
        var takeover = GetProtectionProfile(channel).Takeover;
        if (!takeover.MassDeopEnabled || deopCount <= 0 || string.IsNullOrEmpty(setBy))
            return;

        var key = (channel, setBy);
        // Timestamps are kept per channel and setter, so deops by different people never add up
        // together.
        if (!_massDeopTimestamps.TryGetValue(key, out var timestamps))
            _massDeopTimestamps[key] = timestamps = [];
        var now = DateTimeOffset.Now;
        // One timestamp is added per deop, so a single mode line that deops several users counts
        // in full. For example, with MassDeopCount 4 and a 10-second window, a line of three deops
        // followed by one more within 10 seconds triggers the action.
        for (var i = 0; i < deopCount; i++)
            timestamps.Add(now);
        var window = TimeSpan.FromSeconds(takeover.MassDeopWindowSeconds);
        timestamps.RemoveAll(t => now - t > window);
        if (timestamps.Count < takeover.MassDeopCount)
            return;

        // Clearing the timestamps after triggering makes the next trigger need a full new set of
        // deops instead of firing on every deop that follows.
        timestamps.Clear();
        RunTakeoverAction(channel, setBy, "MassDeop", takeover.MassDeopActions, buf,
            $"deopped {takeover.MassDeopCount}+ people rapidly");
    }

    private void CheckMassKick(string channel, string kicker, BufferViewModel buf)
    {
        var takeover = GetProtectionProfile(channel).Takeover;
        if (!takeover.MassKickEnabled || string.IsNullOrEmpty(kicker))
            return;

        var key = (channel, kicker);
        if (!_massKickTimestamps.TryGetValue(key, out var timestamps))
            _massKickTimestamps[key] = timestamps = [];
        var now = DateTimeOffset.Now;
        timestamps.Add(now);
        var window = TimeSpan.FromSeconds(takeover.MassKickWindowSeconds);
        timestamps.RemoveAll(t => now - t > window);
        if (timestamps.Count < takeover.MassKickCount)
            return;

        // Cleared after triggering, so each burst of MassKickCount kicks runs the takeover actions
        // once.
        timestamps.Clear();
        RunTakeoverAction(channel, kicker, "MassKick", takeover.MassKickActions, buf,
            $"kicked {takeover.MassKickCount}+ people rapidly");
    }

}
