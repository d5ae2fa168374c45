/*
 * Runs per-channel anti-abuse checks for mass mentions, channel advertising and links, blocked
 * phrases and CTCP floods, coalesces rapid join/part churn locally, and trims the transient
 * tracker maps when they grow too large. Each Check method follows the same path: load the
 * channel's protection profile, return when the mode is Off or the relevant toggle is disabled,
 * require CanEvaluateProtection and a known channel user with a host, then look up an exemption
 * reason. Outside Simulation an exempt user returns early; in Simulation the detection still runs
 * and ReportSimulationExemption records the hit instead of an action. Non-exempt hits bump a per
 * (channel, host) offense count through IncrementBoundedOffense, GetNextProtectionAction picks the
 * escalation step from it, and ExecuteProtectionAction applies that step. Rolling trackers are
 * keyed by channel and host, so a nick change does not reset them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TorreTia.Core;
using TorreTia.App.Models;
using TorreTia.App.Services;

namespace TorreTia.App.ViewModels;

public sealed partial class NetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Each call bumps a counter, and only every 128th call checks the tracker sizes, so the size
    /// checks cost little per call.
    /// </summary>
    private void MaybeRelieveTransientTrackerPressure()
    {
        // The mask keeps the low seven bits, so the check runs when the counter reaches 128, 256,
        // 384 and so on; the other 127 calls return at once.
        if ((++_transientPressureEventCounter & 127) != 0)
            return;

        // One map with more than TransientTrackerHardLimit keys is enough to trigger a trim of
        // every map below.
        bool hasPressure = _selfMessageHistory.Count > TransientTrackerHardLimit
            || _ctcpFloodHistory.Count > TransientTrackerHardLimit
            || _dccFloodHistory.Count > TransientTrackerHardLimit
            || _privateNoticeFloodHistory.Count > TransientTrackerHardLimit
            || _channelFloodHistory.Count > TransientTrackerHardLimit
            || _mentionSpamRecentNicks.Count > TransientTrackerHardLimit
            || _inviteSpamTimestamps.Count > TransientTrackerHardLimit
            || _ctcpAbuseTimestamps.Count > TransientTrackerHardLimit
            || _joinPartTimestamps.Count > TransientTrackerHardLimit
            || _textFloodBytes.Count > TransientTrackerHardLimit
            || _textScrollTimestamps.Count > TransientTrackerHardLimit
            || _noticeFloodTimestamps.Count > TransientTrackerHardLimit
            || _repeatingTracking.Count > TransientTrackerHardLimit
            || _attributeFloodCounts.Count > TransientTrackerHardLimit
            || _nickFloodTimestamps.Count > TransientTrackerHardLimit
            || _hostNickFloodTimestamps.Count > TransientTrackerHardLimit
            || _massNickFloodEvents.Count > TransientTrackerHardLimit
            || _comboFlagHits.Count > TransientTrackerHardLimit
            || _massJoinTimestamps.Count > TransientTrackerHardLimit
            || _lastMassJoinTrigger.Count > TransientTrackerHardLimit
            || _lastChannelLimitRefresh.Count > TransientTrackerHardLimit
            || _recentNetsplitQuits.Count > TransientTrackerHardLimit
            || _recentChannelQuits.Count > TransientTrackerHardLimit
            || _channelQuitBursts.Count > TransientTrackerHardLimit
            || _likelyNetsplitRecoveryUntil.Count > TransientTrackerHardLimit
            || _recentIdentityProtectionMatches.Count > TransientTrackerHardLimit
            || _massDeopTimestamps.Count > TransientTrackerHardLimit
            || _massKickTimestamps.Count > TransientTrackerHardLimit
            || _massBanTimestamps.Count > TransientTrackerHardLimit
            || _massBanUsersTimestamps.Count > TransientTrackerHardLimit;
        if (!hasPressure)
            return;

        var now = DateTimeOffset.Now;
        // PruneTransientSessionState runs first with the same timestamp, then each map is cut back
        // by TrimTransientMap.
        PruneTransientSessionState(now);
        TrimTransientMap(_selfMessageHistory);
        TrimTransientMap(_ctcpFloodHistory);
        TrimTransientMap(_dccFloodHistory);
        TrimTransientMap(_privateNoticeFloodHistory);
        TrimTransientMap(_channelFloodHistory);
        // Warned flags whose _channelFloodHistory entry was trimmed away are dropped, so the set
        // keeps only keys that still have history.
        _channelFloodWarned.RemoveWhere(key => !_channelFloodHistory.ContainsKey(key));
        TrimTransientMap(_mentionSpamRecentNicks);
        TrimTransientMap(_inviteSpamTimestamps);
        TrimTransientMap(_ctcpAbuseTimestamps);
        TrimTransientMap(_joinPartTimestamps);
        TrimTransientMap(_textFloodBytes);
        TrimTransientMap(_textScrollTimestamps);
        TrimTransientMap(_noticeFloodTimestamps);
        TrimTransientMap(_repeatingTracking);
        TrimTransientMap(_attributeFloodCounts);
        TrimTransientMap(_nickFloodTimestamps);
        TrimTransientMap(_hostNickFloodTimestamps);
        TrimTransientMap(_massNickFloodEvents);
        TrimTransientMap(_comboFlagHits);
        TrimTransientMap(_massJoinTimestamps);
        TrimTransientMap(_lastMassJoinTrigger);
        TrimTransientMap(_lastChannelLimitRefresh);
        TrimTransientMap(_recentNetsplitQuits);
        TrimTransientMap(_recentChannelQuits);
        TrimTransientMap(_channelQuitBursts);
        TrimTransientMap(_likelyNetsplitRecoveryUntil);
        TrimTransientMap(_recentIdentityProtectionMatches);
        TrimTransientMap(_massDeopTimestamps);
        TrimTransientMap(_massKickTimestamps);
        TrimTransientMap(_massBanTimestamps);
        TrimTransientMap(_massBanUsersTimestamps);
    }

    /// <summary>
    /// Flags a user who names other channel members, either many in one message or many distinct
    /// ones across a rolling window.
    /// </summary>
    private void CheckMentionSpamProtection(string channel, string nick, string text, BufferViewModel buf)
    {
        var profile = GetProtectionProfile(channel);
        if (profile.Mode == ProtectionRunMode.Off || !profile.Options.AllOtherProtectionsEnabled)
            return;

        var settings = profile.MentionSpamProtection;
        // A negative MinimumMessageLength is treated as zero; messages shorter than the minimum
        // are not checked.
        if (!settings.Enabled || text.Length < Math.Max(0, settings.MinimumMessageLength))
            return;

        if (!CanEvaluateProtection(channel))
            return;

        if (!Client.TryGetChannelState(channel, out var channelState) ||
            !Client.TryGetChannelUserState(channelState.Name, nick, out var channelUser))
            return;

        // The host is part of the tracker key, so a user without one cannot be tracked.
        if (string.IsNullOrEmpty(channelUser.Host))
            return;

        // A non-null reason means the user is exempt. Outside Simulation exempt users stop here;
        // in Simulation they go on so the hit can be reported.
        var mentionPersonalSetting = GetProtectionExemptionReason(profile, channel, "Mention Spam", nick, channelUser, channelUser.Host);
        if (mentionPersonalSetting != null && profile.Mode != ProtectionRunMode.Simulation)
            return;

        // Example: SingleMessageThreshold 1 and RollingUniqueThreshold 0 give singleThreshold 2
        // and rollingThreshold 2; the rolling threshold is never below the single-message one.
        var singleThreshold = Math.Max(2, settings.SingleMessageThreshold);
        var rollingThreshold = Math.Max(singleThreshold, settings.RollingUniqueThreshold);

        // Candidates are current channel users other than the sender with nicks of at least two
        // characters found as whole words in the text. The list is capped at rollingThreshold,
        // since both thresholds are met by that many entries and more cannot change the outcome.
        var mentionedNicks = channelState.Users.Values
            .Select(u => u.Nick)
            .Where(target => !string.Equals(target, nick, StringComparison.OrdinalIgnoreCase))
            .Where(target => target.Length >= 2)
            .Where(target => ContainsWholeNickMention(text, target))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(rollingThreshold)
            .ToList();

        if (mentionedNicks.Count == 0)
            return;

        var now = DateTimeOffset.Now;
        // Keying by host lets a user who changes nick keep the same mention history.
        var key = (channel, channelUser.Host);

        if (!_mentionSpamRecentNicks.TryGetValue(key, out var recentNicks))
        {
            // The inner map compares nicks case-insensitively, so "Bob" and "bob" count once; each
            // value is when that nick was last mentioned.
            recentNicks = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
            _mentionSpamRecentNicks[key] = recentNicks;
        }

        var window = TimeSpan.FromSeconds(Math.Max(1, settings.RollingWindowSeconds));
        // The window is at least one second. Expired nicks are dropped before new ones are added;
        // ToList takes a snapshot so entries can be removed while enumerating.
        foreach (var stale in recentNicks.Where(x => now - x.Value > window).Select(x => x.Key).ToList())
            recentNicks.Remove(stale);

        // Mentioning a nick again refreshes its timestamp rather than adding a second entry.
        foreach (var mentioned in mentionedNicks)
            recentNicks[mentioned] = now;

        // Example with thresholds 3 and 5: a message naming A and B after C, D and E were named
        // within the window has 2 in-message mentions (no single match) but 5 recent nicks
        // (rolling match).
        var singleMessageMatch = mentionedNicks.Count >= singleThreshold;
        var rollingWindowMatch = recentNicks.Count >= rollingThreshold;
        if (!singleMessageMatch && !rollingWindowMatch)
            return;

        // Simulated exempt hits are reported and the tracker cleared, but no offense is counted.
        if (profile.Mode == ProtectionRunMode.Simulation && mentionPersonalSetting != null)
        {
            ReportSimulationExemption(buf, "Mention Spam", text, mentionPersonalSetting);
            _mentionSpamRecentNicks.Remove(key);
            return;
        }

        // Offenses are counted only for non-exempt hits. When no action exists for this step, the
        // method returns before clearing recentNicks, so the next mention can match again.
        var group = IncrementBoundedOffense(_mentionSpamOffenseCounts, key);
        var action = GetNextProtectionAction(settings.Actions, group);
        if (action == null)
            return;

        ExecuteProtectionAction(action, channel, nick, channelUser.Host, buf, "Mention Spam", text, false);
        // Clearing after acting means the next offense needs a fresh set of mentions.
        _mentionSpamRecentNicks.Remove(key);
    }

    /// <summary>
    /// A match counts only when the characters on both sides are not accepted by
    /// IsIrcNicknameCharacter; the start and end of the text count as boundaries.
    /// </summary>
    private static bool ContainsWholeNickMention(string text, string nick)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(nick))
            return false;

        var searchStart = 0;
        while (searchStart < text.Length)
        {
            var foundAt = text.IndexOf(nick, searchStart, StringComparison.OrdinalIgnoreCase);
            if (foundAt < 0)
                return false;

            var beforeIsBoundary = foundAt == 0 || !IsIrcNicknameCharacter(text[foundAt - 1]);
            var afterIndex = foundAt + nick.Length;
            var afterIsBoundary = afterIndex >= text.Length || !IsIrcNicknameCharacter(text[afterIndex]);
            if (beforeIsBoundary && afterIsBoundary)
                return true;

            // Searching resumes one character later rather than after the whole nick, so every
            // position is tried. For nick "bob" in "bobby bob", the hit at 0 is rejected when
            // IsIrcNicknameCharacter accepts the following 'b', and the scan continues from 1.
            searchStart = foundAt + 1;
        }

        return false;
    }

    /// <summary>
    /// Catches channel advertising and link spam: a blocked domain, several other channels in one
    /// message, invite wording, repeated advertising messages or repeated link messages.
    /// </summary>
    private void CheckInviteSpamProtection(string channel, string nick, string text, BufferViewModel buf)
    {
        var profile = GetProtectionProfile(channel);

        if (profile.Mode == ProtectionRunMode.Off || !profile.Options.AllOtherProtectionsEnabled)
            return;

        var settings = profile.InviteSpamProtection;

        if (!settings.Enabled || string.IsNullOrWhiteSpace(text))
            return;

        if (!CanEvaluateProtection(channel))
            return;

        if (!Client.TryGetChannelState(channel, out var channelState) ||
            !Client.TryGetChannelUserState(channelState.Name, nick, out var channelUser))
            return;

        if (string.IsNullOrWhiteSpace(channelUser.Host))
            return;

        var invitePersonalSetting = GetProtectionExemptionReason(profile, channel, "Invite Spam", nick, channelUser, channelUser.Host);
        if (invitePersonalSetting != null && profile.Mode != ProtectionRunMode.Simulation)
            return;

        // Channel references come from OtherChannelReferenceRegex. All-digit names are dropped, as
        // is the current channel, and repeats are removed case-insensitively.
        var otherChannels = OtherChannelReferenceRegex
            .Matches(text)
            .Select(m => m.Value)
            .Where(IsPlausibleAdvertisedChannelReference)
            .Where(name => !string.Equals(name, channel, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Hosts are extracted only when link protection is on; otherwise the empty list leaves the
        // blocked-domain and repeated-link checks with nothing to match.
        var linkHosts = settings.LinkProtectionEnabled ? ExtractLinkHosts(text) : new List<string>();
        var blockedLinkHost = linkHosts.FirstOrDefault(host => DomainMatchesAny(host, settings.BlockedDomains));
        // Invite wording counts only when the same message also names another channel.
        var inviteWordingMatch = otherChannels.Count > 0 && settings.DetectInviteWording && InviteWordingRegex.IsMatch(text);

        // Inputs are clamped: channel threshold 1–20, windows 5–600 seconds, message counts 2–50.
        // For example, RollingWindowSeconds 0 becomes 5.
        var multiChannelThreshold = Math.Clamp(settings.SingleMessageChannelThreshold, 1, 20);
        var multiChannelMatch = otherChannels.Count >= multiChannelThreshold || inviteWordingMatch;

        var key = (channel, channelUser.Host);
        var now = DateTimeOffset.Now;
        var windowSeconds = Math.Clamp(settings.RollingWindowSeconds, 5, 600);
        var rollingWindowMatch = false;
        var rollingThreshold = Math.Clamp(settings.RollingMessageThreshold, 2, 50);

        var repeatedLinkThreshold = Math.Clamp(settings.RepeatedLinkMessageThreshold, 2, 50);
        var repeatedLinkWindowSeconds = Math.Clamp(settings.RepeatedLinkWindowSeconds, 5, 600);
        // Only messages that name another channel add to the advertising history. The new
        // timestamp is added before pruning and always survives, since its age is zero.
        if (otherChannels.Count > 0)
        {
            if (!_inviteSpamTimestamps.TryGetValue(key, out var timestamps))
                _inviteSpamTimestamps[key] = timestamps = new List<DateTimeOffset>();

            var window = TimeSpan.FromSeconds(windowSeconds);
            timestamps.Add(now);
            timestamps.RemoveAll(t => now - t > window);
            rollingWindowMatch = timestamps.Count >= rollingThreshold;
        }

        var repeatedLinkMatch = false;
        // Repeated-link tracking needs both link toggles and at least one host. A message adds one
        // timestamp however many hosts it contains.
        if (settings.LinkProtectionEnabled && settings.RepeatedLinkProtectionEnabled && linkHosts.Count > 0)
        {
            if (!_linkSpamTimestamps.TryGetValue(key, out var linkTimestamps))
                _linkSpamTimestamps[key] = linkTimestamps = new List<DateTimeOffset>();

            var linkWindow = TimeSpan.FromSeconds(repeatedLinkWindowSeconds);
            linkTimestamps.Add(now);
            linkTimestamps.RemoveAll(t => now - t > linkWindow);
            repeatedLinkMatch = linkTimestamps.Count >= repeatedLinkThreshold;
        }

        if (blockedLinkHost == null && !multiChannelMatch && !rollingWindowMatch && !repeatedLinkMatch)
            return;

        // Any hit clears both rolling histories, including simulated exempt hits, before the
        // reason is built.
        _inviteSpamTimestamps.Remove(key);
        _linkSpamTimestamps.Remove(key);
        // The reason lists at most eight channels, though the multi-channel message still reports
        // the full count.
        var channelsText = string.Join(", ", otherChannels.Take(8));
        // Reasons are chosen in priority order: blocked host, repeated links, invite wording,
        // multi-channel, rolling advertising. A message with a blocked domain and three channel
        // names is reported as a blocked domain.
        var reason = blockedLinkHost != null
            ? "Blocked link/domain posted: " + blockedLinkHost + ". Message: " + text
            : repeatedLinkMatch
                ? $"Repeated link posting: {repeatedLinkThreshold}+ link messages within {repeatedLinkWindowSeconds}s. Message: {text}"
            : inviteWordingMatch
                ? "Channel advertising/invite wording referencing: " + channelsText + ". Message: " + text
                : multiChannelMatch
                    ? $"Channel advertising: {otherChannels.Count} other channels referenced in one message ({channelsText}). Message: {text}"
                    : $"Repeated channel advertising: {rollingThreshold}+ advertising messages within {windowSeconds}s. Latest references: {channelsText}. Message: {text}";

        if (profile.Mode == ProtectionRunMode.Simulation && invitePersonalSetting != null)
        {
            ReportSimulationExemption(buf, "Invite Spam", reason, invitePersonalSetting);
            return;
        }

        var group = IncrementBoundedOffense(_inviteSpamOffenseCounts, key);
        var action = GetNextProtectionAction(settings.Actions, group);
        if (action == null)
            return;

        ExecuteProtectionAction(action, channel, nick, channelUser.Host, buf, "Invite Spam", reason, false);

        // Invite wording, multi-channel and rolling hits share the "advertised" wording. This line
        // is written only when an action was returned.
        var findingText = blockedLinkHost != null
            ? "posted blocked domain " + blockedLinkHost
            : repeatedLinkMatch
                ? "repeatedly posted links"
            : "advertised " + channelsText;
        buf.AddLine(MessageKind.System,
            "",
            $"*** Link/advertising protection: {nick} {findingText} - {action}.");
    }

    private static List<string> ExtractLinkHosts(string text)
    {
        var hosts = new List<string>();
        foreach (Match match in LinkRegex.Matches(text ?? string.Empty))
        {
            var raw = match.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}');
            var uriText = raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                          raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? raw
                : "http://" + raw;

            if (Uri.TryCreate(uriText, UriKind.Absolute, out var uri) &&
                !string.IsNullOrWhiteSpace(uri.Host))
            {
                // Lowercasing and dropping a trailing dot make "Example.ORG." and "example.org"
                // the same host.
                hosts.Add(uri.Host.TrimEnd('.').ToLowerInvariant());
            }
        }

        // Repeated hosts are dropped and the list is capped at PendingWhoisContextsPerNickLimit
        // entries.
        return hosts.Distinct(StringComparer.OrdinalIgnoreCase).Take(PendingWhoisContextsPerNickLimit).ToList();
    }

    /// <summary>
    /// Returns false for an empty host or a null pattern list. Blank patterns are skipped.
    /// </summary>
    private static bool DomainMatchesAny(string host, IEnumerable<string> patterns)
    {
        if (string.IsNullOrWhiteSpace(host) || patterns == null)
            return false;

        foreach (var rawPattern in patterns)
        {
            var pattern = (rawPattern ?? string.Empty).Trim().ToLowerInvariant();
            if (pattern.Length == 0)
                continue;

            // A pattern written as a URL is reduced to its host. If it does not parse, it is used
            // as written.
            if (pattern.StartsWith("http://") || pattern.StartsWith("https://"))
            {
                if (Uri.TryCreate(pattern, UriKind.Absolute, out var uri))
                    pattern = uri.Host.ToLowerInvariant();
            }

            pattern = pattern.TrimEnd('/');
            // "*.example.com" matches example.com and any subdomain. A bare "example.com" matches
            // the same hosts, because both forms need a leading dot for suffix matches, so
            // "notexample.com" matches neither.
            if (pattern.StartsWith("*."))
            {
                var suffix = pattern[2..];
                if (host.Equals(suffix, StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            else if (host.Equals(pattern, StringComparison.OrdinalIgnoreCase) ||
                     host.EndsWith("." + pattern, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts a name that starts with '#' and has at least one non-digit after it: "#help" and
    /// "#1a" pass, "#123" fails, and "#" fails on length.
    /// </summary>
    private static bool IsPlausibleAdvertisedChannelReference(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length < 2 || name[0] != '#')
            return false;

        // Ticket numbers are channel-shaped too: #123456 is reminiscent of IRC, but it is
        // far more commonly an issue/support/helpdesk reference than a channel join request.
        for (var i = 1; i < name.Length; i++)
        {
            if (!char.IsDigit(name[i]))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Flags a message that matches any configured blocked pattern, as judged by
    /// PhraseProtectionMatcher with the profile's settings.
    /// </summary>
    private void CheckPhraseProtection(string channel, string nick, string text, BufferViewModel buf)
    {
        var profile = GetProtectionProfile(channel);

        if (profile.Mode == ProtectionRunMode.Off || !profile.Options.AllOtherProtectionsEnabled)
            return;

        var settings = profile.PhraseProtection;

        if (!settings.Enabled || settings.Patterns.Count == 0)
            return;

        if (!CanEvaluateProtection(channel))
            return;

        if (!Client.TryGetChannelState(channel, out var channelState) ||
            !Client.TryGetChannelUserState(channelState.Name, nick, out var channelUser))
            return;

        if (string.IsNullOrWhiteSpace(channelUser.Host))
            return;

        var phrasePersonalSetting = GetProtectionExemptionReason(profile, channel, "Phrase Protection", nick, channelUser, channelUser.Host);
        if (phrasePersonalSetting != null && profile.Mode != ProtectionRunMode.Simulation)
            return;

        // Patterns are tried in list order, and the first match is named in the reason and the
        // system line.
        var matchedPattern = settings.Patterns.FirstOrDefault(pattern =>
            PhraseProtectionMatcher.Matches(text, pattern, settings));

        if (matchedPattern == null)
            return;

        var phraseReason = "Blocked phrase/pattern '" + matchedPattern + "' matched message: " + text;
        if (profile.Mode == ProtectionRunMode.Simulation && phrasePersonalSetting != null)
        {
            ReportSimulationExemption(buf, "Phrase Protection", phraseReason, phrasePersonalSetting);
            return;
        }

        // The offense is counted only after a match by a non-exempt user, so simulated exempt hits
        // never escalate.
        var key = (channel, channelUser.Host);
        var group = IncrementBoundedOffense(_phraseProtectionOffenseCounts, key);
        var action = GetNextProtectionAction(settings.Actions, group);

        if (action == null)
            return;

        ExecuteProtectionAction(action, channel, nick, channelUser.Host, buf, "Phrase Protection", phraseReason, false);

        buf.AddLine(MessageKind.System,
            "",
            $"*** Phrase protection: {nick} matched blocked pattern '{matchedPattern}' - {action}.");
    }

    /// <summary>
    /// Counts channel CTCP requests and ACTION (/me) messages separately per host. The check is
    /// gated by CtcpDccProtectionsEnabled, not AllOtherProtectionsEnabled, and ACTIONs are counted
    /// only when CountActions is set.
    /// </summary>
    private void CheckCtcpAbuseProtection(string channel, string nick, string command, BufferViewModel buf, bool isAction = false, string? args = null)
    {
        var profile = GetProtectionProfile(channel);
        if (profile.Mode == ProtectionRunMode.Off) return;
        if (!profile.Options.CtcpDccProtectionsEnabled)
            return;
        var settings = profile.CtcpAbuseProtection;

        if (!settings.Enabled)
            return;

        if (isAction && !settings.CountActions)
            return;

        if (!CanEvaluateProtection(channel))
            return;

        if (!Client.TryGetChannelState(channel, out var channelState) ||
            !Client.TryGetChannelUserState(channelState.Name, nick, out var channelUser))
            return;

        if (string.IsNullOrWhiteSpace(channelUser.Host))
            return;

        var ctcpPersonalSetting = GetProtectionExemptionReason(profile, channel, "CTCP Abuse", nick, channelUser, channelUser.Host);
        if (ctcpPersonalSetting != null && profile.Mode != ProtectionRunMode.Simulation)
            return;

        // The threshold is at least 2 and comes from ActionCount or RequestCount; the window is
        // clamped to 1–600 seconds.
        var threshold = Math.Max(2, isAction ? settings.ActionCount : settings.RequestCount);
        var windowSeconds = Math.Clamp(settings.WindowSeconds, 1, 600);
        // This string label goes into the flood key, so requests and /me messages fill separate
        // lists. It is separate from protectionAction below.
        var action = isAction ? "ACTION" : "REQUEST";
        var floodKey = (channel, channelUser.Host, action);

        if (!_ctcpAbuseTimestamps.TryGetValue(floodKey, out var timestamps))
            _ctcpAbuseTimestamps[floodKey] = timestamps = new List<DateTimeOffset>();

        var now = DateTimeOffset.Now;
        timestamps.Add(now);

        // Only this channel + host CTCP action matters.
        var window = TimeSpan.FromSeconds(windowSeconds);
        timestamps.RemoveAll(t => now - t > window);

        if (timestamps.Count < threshold)
            return;

        // The list is cleared as soon as the threshold is reached, before the exemption and action
        // checks. Each burst is counted once even when no action follows.
        timestamps.Clear();
        var severity = !isAction
            ? $"CTCP request flood: {threshold}+ channel CTCP requests within {windowSeconds}s. Last request: {command}{(string.IsNullOrWhiteSpace(args) ? string.Empty : " " + args)}"
            : $"CTCP ACTION flood: {threshold}+ /me messages within {windowSeconds}s. Last text: {args ?? string.Empty}";

        if (profile.Mode == ProtectionRunMode.Simulation && ctcpPersonalSetting != null)
        {
            ReportSimulationExemption(buf, "CTCP Abuse", severity, ctcpPersonalSetting);
            return;
        }

        // The offense key leaves out the label, so request floods and ACTION floods escalate the
        // same counter.
        var key = (channel, channelUser.Host);
        var group = IncrementBoundedOffense(_ctcpAbuseOffenseCounts, key);
        var protectionAction = GetNextProtectionAction(settings.Actions, group);
        if (protectionAction == null) return;

        ExecuteProtectionAction(protectionAction, channel, nick, channelUser.Host, buf, "CTCP Abuse", severity, false);

        buf.AddLine(MessageKind.System,
            "",
            !isAction
                ? $"*** CTCP abuse protection: {nick} sent {threshold}+ channel CTCP requests within {windowSeconds}s - {protectionAction}."
                : $"*** CTCP abuse protection: {nick} sent {threshold}+ ACTION (/me) messages within {windowSeconds}s - {protectionAction}.");
    }

    private static string BuildMembershipIdentity(string nick, string? userHost) =>
        (!string.IsNullOrWhiteSpace(userHost) && userHost.Contains('@') ? userHost : nick)
        .Trim()
        .ToLowerInvariant();

    /// <summary>
    /// Returns false while this identity has at most MembershipChurnVisibleEventLimit events within
    /// MembershipChurnWindow, and true for each event beyond that.
    /// </summary>
    private bool ShouldThrottleMembershipChurn(string channel, string nick, string? userHost, BufferViewModel buf)
    {
        var now = DateTimeOffset.Now;
        // Prefer the full nick!user@host identity once host data is known,
        // while still using the nick as a safe fallback before a real host is available.
        var identity = BuildMembershipIdentity(nick, userHost);
        // The channel name is lowercased so case variants share one state.
        var key = (channel.ToLowerInvariant(), identity);
        if (!_membershipChurn.TryGetValue(key, out var state))
        {
            // Capacity is checked only when a new key is about to be added.
            EnsureLocalFloodGuardCapacity(now);
            _membershipChurn[key] = state = new MembershipChurnState();
        }

        // Events are queued in arrival order, so expired ones are always at the front.
        while (state.Events.Count > 0 && now - state.Events.Peek() > MembershipChurnWindow)
            state.Events.Dequeue();

        state.Events.Enqueue(now);
        state.LastSeenAt = now;

        // Example: with a limit of 4, the fifth event inside the window returns true.
        if (state.Events.Count <= MembershipChurnVisibleEventLimit)
            return false;

        state.SuppressedEvents++;
        // The first suppressed event prints a summary at once, since LastSummaryAt is still
        // default. After that a summary appears at most once per MembershipChurnSummaryInterval
        // and reports the events suppressed since the previous one.
        if (state.LastSummaryAt == default || now - state.LastSummaryAt >= MembershipChurnSummaryInterval)
        {
            var suppressed = state.SuppressedEvents;
            state.SuppressedEvents = 0;
            state.LastSummaryAt = now;

            // The counter and summary time were already reset above, so a hidden summary still
            // starts a new interval.
            if (AppSettings.Instance.ShowJoinPartQuit && !ShouldHideIgnoredChannelEvent(nick))
            {
                buf.AddLine(MessageKind.System, "",
                    $"*** [LOCAL FLOOD GUARD] {nick} is rapidly joining/leaving {channel}; coalesced {suppressed} repetitive membership event{(suppressed == 1 ? "" : "s")} locally ({state.Events.Count} events in 10s).",
                    null, false, false);
            }
        }

        // Suppressed events return true whether or not a summary line was written.
        return true;
    }

}
