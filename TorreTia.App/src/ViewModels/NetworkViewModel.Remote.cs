/*
 * Runs the channel protections triggered by other users' actions: nick-change floods, ops given to
 * untrusted masks, permanent block list and observed-ban checks on join, bans against you or bans
 * matching everyone, censored words and word-combination flags. Most checks read the channel's
 * protection profile and gate on CanEvaluateProtection before acting. Repeat offenses go through
 * IncrementBoundedOffense, and GetNextProtectionAction picks the next step from an escalating
 * action list. Sliding-window state sits in per-instance dictionaries keyed by channel and
 * identity and persists across calls. Live channel sends capture CurrentLiveSessionGeneration
 * first and are wrapped in TaskReliability.Observe.
 */
using System.Windows;
using System.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.ViewModels;

public sealed partial class NetworkViewModel
{
    /// <summary>
    /// Three detectors run on each nick change. Each keeps a list of timestamps, adds now, drops
    /// entries older than its window and trips once the count reaches its threshold. Example:
    /// NickFloodCount 3 and a 10s window, with changes at t=0, 4 and 9: the third call sees three
    /// stamps and trips. Changes at 0, 4 and 11 never do, because the t=0 stamp has been pruned by
    /// then.
    /// </summary>
    private void CheckNickFlood(string channel, string nick, string user, string host, BufferViewModel buf) {
        // Guest aliases return before any window state is touched, so they never count toward any
        // of the three detectors.
        if (IsTransientGuestAlias(nick)) return;
        var protectionOptions = GetProtectionProfile(channel).Options;
        if (!protectionOptions.AllOtherProtectionsEnabled) return;
        var now = DateTimeOffset.Now;
        var userKey = BuildNickFloodIdentityKey(user, host);

        if (protectionOptions.NickFloodEnabled) {
            var floodKey = (channel, userKey);
            // The chained assignment stores the new list in the dictionary, so the Add below
            // changes the stored list.
            if (!_nickFloodTimestamps.TryGetValue(floodKey, out var timestamps))
                _nickFloodTimestamps[floodKey] = timestamps = [];
            timestamps.Add(now);
            // The window is clamped to at least 1s and the threshold to at least 2, so a zero or
            // negative setting can't make a single nick change trip the detector.
            var window = TimeSpan.FromSeconds(Math.Max(1, protectionOptions.NickFloodWindowSeconds));
            timestamps.RemoveAll(t => now - t > window);
            if (timestamps.Count >= Math.Max(2, protectionOptions.NickFloodCount)) {
                // The burst is cleared before CanEvaluateProtection is checked, so it is used up
                // even when no action can follow. A new trip needs a fresh full burst.
                timestamps.Clear();
                if (CanEvaluateProtection(channel)) {
                    // The offense counter shares the flood key, so escalation is per channel and
                    // per identity. When no action is returned, nothing is executed and no line is
                    // written.
                    var offenseCount = IncrementBoundedOffense(_nickFloodOffenseCounts, floodKey);
                    var action = GetNextProtectionAction(protectionOptions.NickFloodActions, offenseCount);
                    if (action is not null) {
                        ExecuteProtectionAction(action, channel, nick, host, buf, "Nick Flood",
                            $"One user changed nickname {protectionOptions.NickFloodCount}+ times within {protectionOptions.NickFloodWindowSeconds}s.");
                        buf.AddLine(MessageKind.System, "", $"*** Nick flood: {nick} changed nicks {protectionOptions.NickFloodCount}+ times rapidly - {action}.",
                            countsTowardAwayActivity: true);
                    }
                }
            }
        }

        // Keyed by host alone, so different users sharing a host add to one count. Unlike the
        // per-user detector, this one writes a system line even when no action is configured.
        if (protectionOptions.HostNickFloodEnabled) {
            var hostFloodKey = (channel, host);
            if (!_hostNickFloodTimestamps.TryGetValue(hostFloodKey, out var hostTimestamps))
                _hostNickFloodTimestamps[hostFloodKey] = hostTimestamps = [];
            hostTimestamps.Add(now);
            var hostWindow = TimeSpan.FromSeconds(Math.Max(1, protectionOptions.HostNickFloodWindowSeconds));
            hostTimestamps.RemoveAll(t => now - t > hostWindow);
            if (hostTimestamps.Count >= Math.Max(2, protectionOptions.HostNickFloodCount)) {
                // The count is read before Clear so the messages can report how many changes were
                // detected.
                var detectedChanges = hostTimestamps.Count;
                hostTimestamps.Clear();
                if (CanEvaluateProtection(channel)) {
                    var offenseCount = IncrementBoundedOffense(_hostNickFloodOffenseCounts, hostFloodKey);
                    var action = GetNextProtectionAction(protectionOptions.HostNickFloodActions, offenseCount);
                    if (action is not null)
                        ExecuteProtectionAction(action, channel, nick, host, buf, "Host Nick Flood",
                            $"Host {host} produced {detectedChanges} nickname changes within {protectionOptions.HostNickFloodWindowSeconds}s.");
                    buf.AddLine(MessageKind.System, "", action is null
                        ? $"*** Host nick flood: {detectedChanges} nick changes from {host} within {protectionOptions.HostNickFloodWindowSeconds}s."
                        : $"*** Host nick flood: {detectedChanges} nick changes from {host} within {protectionOptions.HostNickFloodWindowSeconds}s - {action}.",
                        countsTowardAwayActivity: true);
                }
            }
        }
        // One event list per channel records (time, identity key). It trips only when both the
        // total changes and the distinct identities reach their thresholds, each at least 2.
        // Example: count 5 and distinct 3: five changes from two identities do not trip, but a
        // sixth change inside the window from a third identity does.
        if (protectionOptions.MassNickFloodEnabled) {
            if (!_massNickFloodEvents.TryGetValue(channel, out var massEvents)) _massNickFloodEvents[channel] = massEvents = [];
            massEvents.Add((now, userKey));
            var massWindow = TimeSpan.FromSeconds(Math.Max(1, protectionOptions.MassNickFloodWindowSeconds));
            massEvents.RemoveAll(x => now - x.Timestamp > massWindow);
            // The tuple member named Nick holds the identity key from BuildNickFloodIdentityKey.
            // Distinct keys are compared case-insensitively.
            var distinctUsers = massEvents.Select(x => x.Nick).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            if (massEvents.Count >= Math.Max(2, protectionOptions.MassNickFloodCount) && distinctUsers >= Math.Max(2, protectionOptions.MassNickFloodDistinctUsers)) {
                var detectedChanges = massEvents.Count;
                massEvents.Clear();
                if (CanEvaluateProtection(channel)) {
                    // The offense count is keyed by channel alone, so escalation here is
                    // channel-wide, not per user.
                    var offenseCount = IncrementBoundedOffense(_massNickFloodOffenseCounts, channel);
                    var action = GetNextProtectionAction(protectionOptions.MassNickFloodActions, offenseCount);
                    // The nick and host passed on belong to the user whose change completed the
                    // burst.
                    if (action is not null)
                        ExecuteProtectionAction(action, channel, nick, host, buf, "Mass Nick Flood",
                            $"{detectedChanges} nickname changes from {distinctUsers} users within {protectionOptions.MassNickFloodWindowSeconds}s.");
                    buf.AddLine(MessageKind.System, "", action is null
                        ? $"*** Mass nick flood: {detectedChanges} nick changes from {distinctUsers} users within {protectionOptions.MassNickFloodWindowSeconds}s."
                        : $"*** Mass nick flood: {detectedChanges} nick changes from {distinctUsers} users within {protectionOptions.MassNickFloodWindowSeconds}s - {action}.",
                        countsTowardAwayActivity: true);
                }
            }
        }
    }

    /// <summary>
    /// Runs when a user holds ops. It builds nick!user@host, with "*" for an unknown user part, and
    /// returns if the mask matches any entry in TrustedOpMasks. Otherwise it either logs a
    /// simulation or sends "-o nick".
    /// </summary>
    private void CheckDeopUnrecognized(string channel, string nick, BufferViewModel buf)
    {
        if (Client.IrcEquals(nick, Client.CurrentNick)) return; // our own op status isn't checked against the trusted list here
        var protectionOptions = GetProtectionProfile(channel).Options;
        if (!protectionOptions.AllOtherProtectionsEnabled || !protectionOptions.DeopUnrecognizedUsers)
            return;
        if (!CanEvaluateProtection(channel)) return;
        // The user is looked up under the channel name as stored in channel state. Without a known
        // host the mask can't be compared, so nothing is done.
        if (!Client.TryGetChannelState(channel, out var channelState)
            || !Client.TryGetChannelUserState(channelState.Name, nick, out var user)
            || string.IsNullOrEmpty(user.Host))
            return;
        var mask = $"{nick}!{user.User ?? "*"}@{user.Host}";
        if (AppSettings.Instance.TrustedOpMasks.Any(m => MatchesWildcardPattern(m, mask))) return;

        if (ShouldSimulateProtection(channel)) {
            Services.ProtectionEventLog.Record(Client.NetworkName ?? Profile.Name, channel, "Options", "Simulation:DeopUnrecognized", nick);
            buf.AddLine(MessageKind.System, "", $"*** [SIMULATION] Deop unrecognized users: would deop {nick} ({mask}) because the mask isn't trusted.",
                countsTowardAwayActivity: false);
            return;
        }
        // The generation is read here, before the async send starts, and passed along with it.
        var liveSessionGeneration = CurrentLiveSessionGeneration;
        // The reporting, event log and evidence capture are handed to ExecuteLiveChannelSendAsync
        // as a callback rather than run here.
        Services.TaskReliability.Observe(ExecuteLiveChannelSendAsync(channel, buf, liveSessionGeneration,
            () => Client.SetModesAsync(channel, "-o " + nick),
            () => {
                buf.AddLine(MessageKind.System, "", $"*** Deop unrecognized users: {nick} ({mask}) was opped but doesn't match any trusted mask - deopped.",
                    countsTowardAwayActivity: true);
                Services.ProtectionEventLog.Record(Client.NetworkName ?? Profile.Name, channel, "Options", "DeopUnrecognized", nick);
                Services.ProtectionEvidenceService.Capture(buf, "Options", "DeopUnrecognized", nick, user.Host ?? "", false, mask);
            }), "moderation deop");
    }

    /// <summary>Returns true for an empty pattern or one made only of wildcards and dots, which could match
    /// anyone on the network; such permanent block entries are skipped during enforcement.</summary>
    private static bool IsUnsafePermanentBlockPattern(string pattern) {
        // Blank or whitespace-only entries count as unsafe, so they are skipped, never matched.
        if (string.IsNullOrWhiteSpace(pattern)) return true;
        // After trimming, a pattern is unsafe only if every character is '*', '.' or '?'. So "*.*"
        // and "?*" are skipped, while "*.net" is kept because it contains letters.
        return pattern.Trim().All(ch => ch is '*' or '.' or '?');
    }

    /// <summary>Persists a host or ban mask to the permanent block list (deduplicated, case-insensitive match).
    /// Returns true if the value is already present or was saved; if saving fails the addition is rolled back
    /// and false is returned.</summary>
    private static bool AddToPermanentBlocklist(string host) {
        if (string.IsNullOrEmpty(host)) return false;
        var settings = AppSettings.Instance;
        // A case-insensitive duplicate returns true without saving again.
        if (settings.PermanentBanList.Contains(host, StringComparer.OrdinalIgnoreCase)) return true;
        settings.PermanentBanList.Add(host);
        if (settings.TrySave()) return true;
        // The duplicate check above ensures the only case-insensitive match is the entry just
        // added, so this rollback removes exactly that one.
        settings.PermanentBanList.RemoveAll(h => string.Equals(h, host, StringComparison.OrdinalIgnoreCase));
        return false;
    }

    /// <summary>When a user joins a channel we can moderate, checks their host against the permanent
    /// block list and enforces the block if it matches.</summary>
    private void CheckPermanentBlocklist(string channel, string nick, string userHost, BufferViewModel buf)
    {
        // Gated on CanModerate, not on the protection-profile checks the other join handlers use.
        if (!CanModerate(channel) || string.IsNullOrEmpty(userHost)) return;

        var matchedEntry = FindPermanentBlocklistEntry(AppSettings.Instance.PermanentBanList, userHost);
        if (matchedEntry is null) return;
        var liveSessionGeneration = CurrentLiveSessionGeneration;
        // Enforcement runs asynchronously with the generation captured just above. This method
        // returns before any action is taken.
        Services.TaskReliability.Observe(ExecutePermanentBlocklistEnforcementAsync(
            channel, nick, userHost, matchedEntry, buf, liveSessionGeneration), "permanent blocklist enforcement");
    }

    /// <summary>The permanent block list holds hosts and host patterns, so each entry is matched against the
    /// host part of "user@host". Entries that would match anyone are skipped, and the first remaining match wins.</summary>
    internal static string? FindPermanentBlocklistEntry(IEnumerable<string> entries, string userHost)
        => entries.FirstOrDefault(h => !IsUnsafePermanentBlockPattern(h) && MatchesWildcardPattern(h, userHost[(userHost.IndexOf('@') + 1)..]));

    /// <summary>When a user joins a channel, checks whether their nick!user@host matches a ban observed
    /// on that channel and kicks them.</summary>
    private void CheckBanEnforcement(string channel, string nick, string userHost, BufferViewModel buf, bool isNetsplitReturn = false)
    {
        // Needs EnforceBans in the channel's profile and CanEvaluateProtection, and a user@host to
        // build the mask from.
        if (!GetProtectionProfile(channel).Options.EnforceBans || !CanEvaluateProtection(channel)) return;
        if (string.IsNullOrEmpty(userHost)) return;

        var mask = nick + "!" + userHost;
        // Bans are matched against the full nick!user@host. When nothing matches, FirstOrDefault
        // yields a default entry whose Mask is null, which the next line checks for.
        var matchedBan = GetObservedBans(channel).FirstOrDefault(b => MatchesWildcardPattern(b.Mask, mask));
        if (matchedBan.Mask is null) return;
        if (ShouldSimulateProtection(channel)) {
            Services.ProtectionEventLog.Record(Client.NetworkName ?? Profile.Name, channel, "Options", "Simulation:BanEnforcement", nick);
            // isNetsplitReturn only changes the wording here. It is also passed to the kick so
            // that path can treat it the same way.
            buf.AddLine(MessageKind.System, "", "*** [SIMULATION] Ban enforcement: would kick " + nick + " for matching existing ban " + matchedBan.Mask + (isNetsplitReturn ? " (netsplit return; not classified as ban evasion)." : "."),
                countsTowardAwayActivity: false);
            return;
        }
        var liveSessionGeneration = CurrentLiveSessionGeneration;
        Services.TaskReliability.Observe(ExecuteBanEnforcementKickAsync(
            channel, nick, userHost, matchedBan.Mask, buf, liveSessionGeneration, isNetsplitReturn), "ban enforcement kick");
    }

    /// <summary>
    /// Handles only bans being added, and only for a known channel buffer on a channel we are in.
    /// The self-ban check just announces the ban; only the broad-ban branch can send anything.
    /// </summary>
    private void CheckBanAgainstSelfAndBroadBans(ChannelBanChangedEventArgs e)
    {
        if (!e.Adding) return;
        var protectionOptions = GetProtectionProfile(e.Channel).Options;
        if (!_bufferIndex.TryGetValue(e.Channel, out var buf) || buf.Kind != BufferKind.Channel || !Client.IsOnChannel(e.Channel)) return;

        // detectBansAgainstYou
        if (protectionOptions.DetectBansAgainstYou) {
            // Your own mask uses "*" for a user or host not yet known.
            if (Client.TryGetChannelState(e.Channel, out var channelState)
                && Client.TryGetChannelUserState(channelState.Name, Client.CurrentNick, out var me)) {
                var selfMask = $"{Client.CurrentNick}!{me.User ?? "*"}@{me.Host ?? "*"}";
                if (MatchesWildcardPattern(e.Mask, selfMask))
                    buf.AddLine(MessageKind.System, "", $"*** You have been banned in {e.Channel} ({e.Mask}, set by {e.SetBy}).",
                        countsTowardAwayActivity: true);
            }
        }

        // ignoreBroadBans: remove an ultra-broad ban (*!*@*-style, or anything equivalently matching everyone)
        // when protections can be evaluated in this channel.
        if (protectionOptions.IgnoreBroadBans && CanEvaluateProtection(e.Channel) && IsOverlyBroadBanMask(e.Mask)) {
            // This return exits the whole method, which is safe only because the self-ban check
            // has already run.
            if (ShouldSimulateProtection(e.Channel)) {
                Services.ProtectionEventLog.Record(Client.NetworkName ?? Profile.Name, e.Channel, "Options", "Simulation:RemoveBroadBan", e.SetBy);
                buf.AddLine(MessageKind.System, "", $"*** [SIMULATION] Broad-ban handling: would remove {e.Mask} (set by {e.SetBy}) because it matches everyone.",
                    countsTowardAwayActivity: false);
                return;
            }
            var liveSessionGeneration = CurrentLiveSessionGeneration;
            Services.TaskReliability.Observe(ExecuteLiveChannelSendAsync(e.Channel, buf, liveSessionGeneration,
                () => Client.UnbanAsync(e.Channel, e.Mask),
                () => {
                    buf.AddLine(MessageKind.System, "", $"*** Removed an overly broad ban ({e.Mask}, set by {e.SetBy}) - it would match everyone.",
                        countsTowardAwayActivity: true);
                    Services.ProtectionEventLog.Record(Client.NetworkName ?? Profile.Name, e.Channel, "Options", "RemoveBroadBan", e.SetBy);
                    Services.ProtectionEvidenceService.Capture(buf, "Options", "RemoveBroadBan", e.SetBy, "", false, e.Mask);
                }), "broad-ban removal");
        }
    }

    /// <summary>
    /// Splits at the first '!' and then the first '@' after it, and calls the mask broad only if
    /// nick, user and host are all wildcard-only. Example: "*!*@*" gives "*", "*", "*" and is
    /// broad. Masks lacking '!' or '@' are never treated as broad.
    /// </summary>
    private static bool IsOverlyBroadBanMask(string mask) {
        if (string.IsNullOrWhiteSpace(mask)) return false;
        mask = mask.Trim();
        var bangIndex = mask.IndexOf('!');
        if (bangIndex < 0) return false; // not a nick!user@host mask
        var nick = mask[..bangIndex];
        var rest = mask[(bangIndex + 1)..];
        var atIndex = rest.IndexOf('@');
        if (atIndex < 0) return false;
        var user = rest[..atIndex];
        var host = rest[(atIndex + 1)..];
        return IsWildcardOnlyPattern(nick, false) && IsWildcardOnlyPattern(user, true) && IsWildcardOnlyPattern(host, false);
    }

    /// <summary>
    /// Returns the spans to mask when chat is displayed. Tokens are runs of non-whitespace, and
    /// each is tested against the global words and, if wanted, the enabled channel groups. Example:
    /// "hi badword now" with pattern "bad*" yields one span at index 3, length 7. The global list
    /// applies even when includeChannelCensor is false.
    /// </summary>
    private IReadOnlyList<CensoredWordSpan> GetCensorDisplaySpans(string target, string text, bool includeChannelCensor = true) {
        var settings = AppSettings.Instance;
        if (!settings.MaskFilteredWordsInChat) return Array.Empty<CensoredWordSpan>();
        var global = settings.GlobalSwearMaskWords ?? [];
        var channelGroups = Array.Empty<CensorWordGroup>();
        if (includeChannelCensor) {
            var protectionOptions = GetProtectionProfile(target).Censor;
            channelGroups = new[] { protectionOptions.GroupOne, protectionOptions.GroupTwo }
                .Where(group => group.Enabled && group.Words.Count > 0).ToArray();
        }
        // Returns early when there is nothing to match, so the regex scan is skipped.
        if (global.Count == 0 && channelGroups.Length == 0) return Array.Empty<CensoredWordSpan>();
        var spans = new List<CensoredWordSpan>();
        foreach (Match token in Regex.Matches(text, @"\S+")) {
            var blocked = global.Any(pattern => MatchesWildcardPattern(pattern, token.Value)) || channelGroups.Any(group => group.Words.Any(pattern => MatchesWildcardPattern(pattern, token.Value)));
            if (blocked) spans.Add(new CensoredWordSpan(token.Index, token.Length, token.Value));
        }
        return spans;
    }

    /// <summary>
    /// Both groups are checked on their own. nameof gives "GroupOne" or "GroupTwo", which goes into
    /// the offense key so each group escalates separately.
    /// </summary>
    private void CheckCensorWords(string channel, string nick, string text, BufferViewModel buf) {
        if (!GetProtectionProfile(channel).Options.AllOtherProtectionsEnabled) return;
        var protectionOptions = GetProtectionProfile(channel).Censor;
        CheckCensorGroup(channel, nick, text, buf, protectionOptions.GroupOne, nameof(protectionOptions.GroupOne));
        CheckCensorGroup(channel, nick, text, buf, protectionOptions.GroupTwo, nameof(protectionOptions.GroupTwo));
    }

    /// <summary>
    /// Combo flags are gated by TextProtectionsEnabled, not by AllOtherProtectionsEnabled.
    /// </summary>
    private void CheckComboFlags(string channel, string nick, string text, BufferViewModel buf) {
        if (!GetProtectionProfile(channel).Options.TextProtectionsEnabled) return;
        foreach (var group in GetProtectionProfile(channel).TextProtection1.ComboFlags) CheckComboFlagGroup(channel, nick, text, buf, group);
    }

    /// <summary>
    /// The first whitespace-separated word matching any pattern counts as the hit.
    /// </summary>
    private void CheckCensorGroup(string channel, string nick, string text, BufferViewModel buf, CensorWordGroup group, string groupKey) {
        if (!group.Enabled || group.Words.Count == 0) return;
        var matchedWord = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(word => group.Words.Any(pattern => MatchesWildcardPattern(pattern, word)));
        if (matchedWord is null) return;
        if (!CanEvaluateProtection(channel)) return;

        // The offense count is keyed by nick here, unlike combo flags, which key by host. It is
        // bumped before the user lookup, so it rises even if no host is known and no action runs.
        var offenseKey = (channel, nick, groupKey);
        var offenseCount = IncrementBoundedOffense(_censorOffenseCounts, offenseKey);
        var action = GetNextProtectionAction(group.Actions, offenseCount);
        if (action is null) return;
        if (!Client.TryGetChannelState(channel, out var channelState)) return;
        if (!Client.TryGetChannelUserState(channelState.Name, nick, out var censoredUser) || string.IsNullOrEmpty(censoredUser.Host)) return;

        ExecuteProtectionAction(action, channel, nick, censoredUser.Host, buf, "Censor", text);
        buf.AddLine(MessageKind.System, "", $"*** Censor: {nick} used a filtered word - {action}.",
            countsTowardAwayActivity: true);
    }

    /// <summary>
    /// Records, per channel, host and group, the last time each flagged pattern appeared, and trips
    /// when the patterns seen within the window reach the threshold. Example: threshold 2, 60s
    /// window, words "a" and "b": "a" at t=0 and then "b" at t=30 gives two hits and trips.
    /// </summary>
    private void CheckComboFlagGroup(string channel, string nick, string text, BufferViewModel buf, WordComboFlagGroup group) {
        if (!group.Enabled || group.Words.Count == 0) return;
        if (!Client.TryGetChannelState(channel, out var channelState)) return;
        if (!Client.TryGetChannelUserState(channelState.Name, nick, out var user) || string.IsNullOrEmpty(user.Host)) return;
        if (!CanEvaluateProtection(channel)) return;

        // Message tokens are normalised with the last argument false and patterns with true.
        // Tokens that normalise to empty are dropped.
        var endOfMessage = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => NormalizeComboToken(w, group.NormalizePunctuation, group.FoldCommonSubstitutions, false))
            .Where(w => w.Length > 0)
            .ToList();
        var now = DateTimeOffset.Now;
        var window = TimeSpan.FromSeconds(Math.Max(1, group.WindowSeconds));
        // A missing Id is assigned on the group itself, so the hit and offense keys stay stable on
        // later calls.
        if (group.Id == Guid.Empty) group.Id = Guid.NewGuid();
        var hitKey = (channel, user.Host, group.Id);
        if (!_comboFlagHits.TryGetValue(hitKey, out var hits)) { hits = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase); _comboFlagHits[hitKey] = hits; }
        // Expired keys are collected with ToList before removal, so the dictionary isn't changed
        // while it is being enumerated.
        foreach (var expired in hits.Where(h => now - h.Value > window).Select(h => h.Key).ToList()) hits.Remove(expired);
        foreach (var pattern in group.Words) {
            var comparablePattern = NormalizeComboToken(pattern, group.NormalizePunctuation, group.FoldCommonSubstitutions, true);
            // Hits are keyed by the original pattern in a case-insensitive dictionary. A repeat
            // match refreshes its time without raising the count.
            if (comparablePattern.Length > 0 && endOfMessage.Any(w => MatchesWildcardPattern(comparablePattern, w))) hits[pattern] = now;
        }
        if (hits.Count < Math.Max(1, group.Threshold)) return;

        // The "Combo:" prefix keeps these keys apart from the censor-group keys in the same
        // offense dictionary.
        var offenseKey = (channel, user.Host, "Combo:" + group.Id);
        var offenseCount = IncrementBoundedOffense(_censorOffenseCounts, offenseKey);
        var action = GetNextProtectionAction(group.Actions, offenseCount);
        // If no action is returned, the hits are kept, so the next message inside the window trips
        // again.
        if (action is null) return;
        var matchedText = string.Join(", ", hits.Keys);
        ExecuteProtectionAction(action, channel, nick, user.Host, buf, "Censor", text);
        buf.AddLine(MessageKind.System, "", $"*** Word combination flag \"{group.Label}\": {nick} matched {hits.Count} flagged terms within {group.WindowSeconds}s ({matchedText}) - {action}.",
            countsTowardAwayActivity: true);
        hits.Clear();
    }

    /// <summary>
    /// Groups and channels are scanned in order. The first channel whose name matches enough
    /// distinct patterns of one group, at least 1, is returned. Patterns are counted within a
    /// single channel name, not across channels, and null means no group matched.
    /// </summary>
    private ChannelComboMatch? FindChannelComboFlagMatch(List<string> observedChannels, List<ChannelComboFlagGroup> groups) {
        foreach (var group in groups) {
            if (!group.Enabled || group.Words.Count == 0) continue;
            foreach (var observedChannel in observedChannels) {
                var matchedPatterns = group.Words
                    .Where(pattern => ChannelNameContainsPattern(pattern, observedChannel))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (matchedPatterns.Count >= Math.Max(1, group.Threshold))
                    return new ChannelComboMatch(group, observedChannel, matchedPatterns);
            }
        }
        return null;
    }
}
