/*
 * Ages out the per-session trackers used by flood and protection detection, keeps some maps under
 * a size limit, and supplies small helpers for protection decisions and the raw IRC debug buffer.
 * PruneTransientSessionState compares every entry it visits against one timestamp. Each window
 * comes from global settings, from the channel's protection profile or from a fixed span, and
 * configured windows are raised to at least one second. A bucket is removed from its dictionary
 * once it empties, so the maps shrink after activity stops. Raw debug lines are redacted before
 * they are queued to the dispatcher, and the callback checks state again before it writes to the
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using TorreTia.Core;
using TorreTia.App.Services;
using TorreTia.App.Models;
using TorreTia.App.ViewModels;
using TorreTia.Scripting;

namespace TorreTia.App.ViewModels
{
    public sealed partial class NetworkViewModel : ViewModelBase
    {
        /// <summary>
        /// An entry is dropped only when its age is strictly greater than its window, so an entry
        /// exactly one window old survives this pass.
        /// </summary>
        private void PruneTransientSessionState(DateTimeOffset now)
        {
            // These trackers use global settings, so one window applies to every key; a setting of
            // 0 or below still gives a one second window.
            PruneQueueBuckets(_selfMessageHistory, now, TimeSpan.FromSeconds(Math.Max(1, AppSettings.Instance.SelfProtectionWindowSeconds)));
            PruneQueueBuckets(_ctcpFloodHistory, now, TimeSpan.FromSeconds(Math.Max(1, AppSettings.Instance.CtcpFloodWindowSeconds)));
            PruneQueueBuckets(_dccFloodHistory, now, TimeSpan.FromSeconds(Math.Max(1, AppSettings.Instance.DccFloodWindowSeconds)));
            PruneQueueBuckets(_privateNoticeFloodHistory, now, TimeSpan.FromSeconds(Math.Max(1, AppSettings.Instance.NoticeFloodWindowSeconds)));
            // The warned set is passed so a key's warned marker goes away together with its
            // emptied bucket.
            PruneQueueBuckets(_channelFloodHistory, now, TimeSpan.FromSeconds(Math.Max(1, AppSettings.Instance.ChannelFloodWindowSeconds)), _channelFloodWarned);

            // Mention spam and invite spam share a fixed ten minute cutoff that no setting
            // changes.
            var rollingCutoff = TimeSpan.FromMinutes(10);
            // Iterating a ToList snapshot of the keys lets entries be removed inside the loop;
            // removing while enumerating the live Keys collection would throw.
            foreach (var key in _mentionSpamRecentNicks.Keys.ToList())
            {
                var users = _mentionSpamRecentNicks[key];
                foreach (var recentNick in users.Where(x => now - x.Value > rollingCutoff).Select(x => x.Key).ToList())
                    users.Remove(recentNick);
                if (users.Count == 0) _mentionSpamRecentNicks.Remove(key);
            }

            foreach (var key in _inviteSpamTimestamps.Keys.ToList())
            {
                var list = _inviteSpamTimestamps[key];
                list.RemoveAll(t => now - t > rollingCutoff);
                if (list.Count == 0) _inviteSpamTimestamps.Remove(key);
            }

            // Identity protection matches are remembered for one minute, then forgotten.
            foreach (var expired in _recentIdentityProtectionMatches.Where(x => now - x.Value > TimeSpan.FromMinutes(1)).Select(x => x.Key).ToList())
                _recentIdentityProtectionMatches.Remove(expired);

            // The window is resolved per key through the channel's profile, so a changed profile
            // takes effect on the next prune; mass-join buckets are keyed by the channel string
            // itself.
            PruneTimestampListBuckets(_joinPartTimestamps, now, key => GetProtectionProfile(key.Channel).JoinFlood.JoinPartFloodWindowSeconds);
            PruneTimestampListBuckets(_massJoinTimestamps, now, channel => GetProtectionProfile(channel).JoinFlood.MassJoinWindowSeconds);
            PruneTimestampListBuckets(_massDeopTimestamps, now, key => GetProtectionProfile(key.Channel).Takeover.MassDeopWindowSeconds);
            PruneTimestampListBuckets(_massKickTimestamps, now, key => GetProtectionProfile(key.Channel).Takeover.MassKickWindowSeconds);
            PruneTimestampListBuckets(_massBanTimestamps, now, key => GetProtectionProfile(key.Channel).Takeover.MassBanWindowSeconds);
            PruneTimedMaskBuckets(_massBanUsersTimestamps, now, key => GetProtectionProfile(key.Channel).Takeover.MassBanUsersWindowSeconds);

            PruneTimedByteBuckets(_textFloodBytes, now, key => GetProtectionProfile(key.Channel).TextProtection1.TextFloodWindowSeconds);
            PruneTimestampListBuckets(_textScrollTimestamps, now, key => GetProtectionProfile(key.Channel).TextProtection1.TextScrollWindowSeconds);
            PruneTimestampListBuckets(_noticeFloodTimestamps, now, key => GetProtectionProfile(key.Channel).TextProtection1.NoticeFloodWindowSeconds);
            PruneTimedCountBuckets(_attributeFloodCounts, now, key => GetProtectionProfile(key.Channel).TextProtection2.AttributeFloodWindowSeconds);

            PruneTimestampListBuckets(_nickFloodTimestamps, now, key => GetProtectionProfile(key.Channel).Options.NickFloodWindowSeconds);
            PruneTimestampListBuckets(_hostNickFloodTimestamps, now, key => GetProtectionProfile(key.Channel).Options.HostNickFloodWindowSeconds);
            // Each key is passed straight to GetProtectionProfile to find its window, and events
            // are removed by their Timestamp.
            foreach (var ip in _massNickFloodEvents.Keys.ToList())
            {
                var window = TimeSpan.FromSeconds(Math.Max(1, GetProtectionProfile(ip).Options.MassNickFloodWindowSeconds));
                _massNickFloodEvents[ip].RemoveAll(x => now - x.Timestamp > window);
                if (_massNickFloodEvents[ip].Count == 0) _massNickFloodEvents.Remove(ip);
            }

            // The whole tracking record is removed once its timestamps are empty, which also
            // discards any other state it holds.
            foreach (var key in _repeatingTracking.Keys.ToList())
            {
                var tracking = _repeatingTracking[key];
                var window = TimeSpan.FromSeconds(Math.Max(1, GetProtectionProfile(key.Channel).TextProtection1.RepeatingWindowSeconds));
                tracking.Timestamps.RemoveAll(t => now - t > window);
                if (tracking.Timestamps.Count == 0) _repeatingTracking.Remove(key);
            }

            // Away-reply entries live for twice the repeat interval: a setting of 5 gives 10
            // minutes, and 0 is raised to 1, giving 2 minutes.
            var awayReplyMaxAge = TimeSpan.FromMinutes(Math.Max(1, AppSettings.Instance.AwayReplyRepeatMinutes) * 2);
            foreach (var expired in _lastAwayReplySent.Where(x => now - x.Value > awayReplyMaxAge).Select(x => x.Key).ToList())
                _lastAwayReplySent.Remove(expired);

            EnsureLocalFloodGuardCapacity(now);
            // Coalescing entries go once their LastAt is more than two minutes old.
            foreach (var expired in _simulationOutputCoalescing.Where(x => now - x.Value.LastAt > TimeSpan.FromMinutes(2)).Select(x => x.Key).ToList())
                _simulationOutputCoalescing.Remove(expired);

            // Netsplit quits and channel quits share NetsplitRejoinWindow.
            foreach (var expired in _recentNetsplitQuits.Where(x => now - x.Value > NetsplitRejoinWindow).Select(x => x.Key).ToList())
                _recentNetsplitQuits.Remove(expired);
            foreach (var expired in _recentChannelQuits.Where(x => now - x.Value > NetsplitRejoinWindow).Select(x => x.Key).ToList())
                _recentChannelQuits.Remove(expired);
            foreach (var channel in _channelQuitBursts.Keys.ToList())
            {
                _channelQuitBursts[channel].RemoveAll(t => now - t > LikelyNetsplitQuitBurstWindow);
                if (_channelQuitBursts[channel].Count == 0) _channelQuitBursts.Remove(channel);
            }
            // These values are deadlines rather than event times, so a channel is removed once its
            // deadline is at or before now.
            foreach (var channel in _likelyNetsplitRecoveryUntil.Where(x => x.Value <= now).Select(x => x.Key).ToList())
                _likelyNetsplitRecoveryUntil.Remove(channel);
            foreach (var key in _comboFlagHits.Keys.ToList())
            {
                // The rule is looked up by Id in the channel's current profile, so each rule uses
                // its own window.
                var group = GetProtectionProfile(key.Channel).TextProtection1.ComboFlags.FirstOrDefault(g => g.Id == key.RuleId);
                // Hits for a rule no longer in the profile are discarded at once.
                if (group == null) { _comboFlagHits.Remove(key); continue; }
                var window = TimeSpan.FromSeconds(Math.Max(1, group.WindowSeconds));
                var users = _comboFlagHits[key];
                foreach (var uid in users.Where(x => now - x.Value > window).Select(x => x.Key).ToList())
                    users.Remove(uid);
                if (users.Count == 0) _comboFlagHits.Remove(key);
            }
        }

        /// <summary>
        /// The four list helpers repeat one pattern for different element shapes: compute the key's
        /// window, floored at one second, remove older items, then drop the key if its list is
        /// empty.
        /// </summary>
        private static void PruneTimestampListBuckets<TKey>(Dictionary<TKey, List<DateTimeOffset>> buckets, DateTimeOffset now, Func<TKey, int> windowSeconds) where TKey : notnull
        {
            foreach (var key in buckets.Keys.ToList())
            {
                var window = TimeSpan.FromSeconds(Math.Max(1, windowSeconds(key)));
                buckets[key].RemoveAll(t => now - t > window);
                if (buckets[key].Count == 0) buckets.Remove(key);
            }
        }

        private static void PruneTimedMaskBuckets<TKey>(Dictionary<TKey, List<(DateTimeOffset When, string Mask)>> buckets, DateTimeOffset now, Func<TKey, int> windowSeconds) where TKey : notnull
        {
            foreach (var key in buckets.Keys.ToList())
            {
                var window = TimeSpan.FromSeconds(Math.Max(1, windowSeconds(key)));
                buckets[key].RemoveAll(x => now - x.When > window);
                if (buckets[key].Count == 0) buckets.Remove(key);
            }
        }

        private static void PruneTimedByteBuckets<TKey>(Dictionary<TKey, List<(DateTimeOffset When, int Bytes)>> buckets, DateTimeOffset now, Func<TKey, int> windowSeconds) where TKey : notnull
        {
            foreach (var key in buckets.Keys.ToList())
            {
                var window = TimeSpan.FromSeconds(Math.Max(1, windowSeconds(key)));
                buckets[key].RemoveAll(x => now - x.When > window);
                if (buckets[key].Count == 0) buckets.Remove(key);
            }
        }

        private static void PruneTimedCountBuckets<TKey>(Dictionary<TKey, List<(DateTimeOffset When, int Count)>> buckets, DateTimeOffset now, Func<TKey, int> windowSeconds) where TKey : notnull
        {
            foreach (var key in buckets.Keys.ToList())
            {
                var window = TimeSpan.FromSeconds(Math.Max(1, windowSeconds(key)));
                buckets[key].RemoveAll(x => now - x.When > window);
                if (buckets[key].Count == 0) buckets.Remove(key);
            }
        }

        /// <summary>
        /// Dequeuing stops at the first timestamp still inside the window, so this relies on
        /// timestamps being enqueued in time order.
        /// </summary>
        private static void PruneQueueBuckets<TKey>(Dictionary<TKey, Queue<DateTimeOffset>> buckets, DateTimeOffset now, TimeSpan window, HashSet<TKey>? warned = null) where TKey : notnull
        {
            foreach (var key in buckets.Keys.ToList())
            {
                var queue = buckets[key];
                while (queue.Count > 0 && now - queue.Peek() > window) queue.Dequeue();
                if (queue.Count == 0)
                {
                    buckets.Remove(key);
                    warned?.Remove(key);
                }
            }
        }

        /// <summary>
        /// Does nothing until the map exceeds TransientTrackerHardLimit, then removes the first
        /// keys the dictionary enumerates until 3,072 remain; with 5,000 entries, 1,928 are
        /// removed. At least one key always goes.
        /// </summary>
        private static void TrimTransientMap<TKey, TValue>(Dictionary<TKey, TValue> map) where TKey : notnull
        {
            if (map.Count <= TransientTrackerHardLimit) return;
            int removeCount = Math.Max(1, map.Count - 3_072);
            foreach (var key in map.Keys.Take(removeCount).ToList()) map.Remove(key);
        }

        /// <summary>
        /// Eviction happens only when a new key arrives at capacity; incrementing an existing key
        /// never evicts. A quarter of the limit is removed, at least one key: a limit of 1,000
        /// removes 250 keys. The new key cannot be among them because it is not yet present.
        /// </summary>
        private static int IncrementBoundedOffense<TKey>(Dictionary<TKey, int> counts, TKey key) where TKey : notnull
        {
            if (!counts.ContainsKey(key) && counts.Count >= ProtectionOffenseMapHardLimit)
            {
                int removeCount = Math.Max(1, ProtectionOffenseMapHardLimit / 4);
                foreach (var oldKey in counts.Keys.Take(removeCount).ToList()) counts.Remove(oldKey);
            }
            // Returns the updated count, which starts at 1 for a key seen for the first time.
            int next = counts.GetValueOrDefault(key) + 1;
            counts[key] = next;
            return next;
        }

        /// <summary>
        /// Letters and digits come from char.IsLetterOrDigit, so non-ASCII letters count too, along
        /// with the listed punctuation.
        /// </summary>
        private static bool IsIrcNicknameCharacter(char c)
            => char.IsLetterOrDigit(c) || c is '-' or '[' or ']' or '{' or '}' or '\\' or '|' or '^' or '_' or '`';

        /// <summary>
        /// Ties the WHOIS to the current live session generation.
        /// </summary>
        private bool StartSilentWhois(string nick, string operation)
            => StartSilentWhois(nick, operation, CaptureLiveSessionGeneration());

        /// <summary>
        /// Returns the stored list itself, or an empty array for a channel with no recorded bans.
        /// </summary>
        public IReadOnlyList<(string Mask, string By)> GetObservedBans(string channel)
            => _observedBans.TryGetValue(channel, out var bans) ? bans : Array.Empty<(string, string)>();

        /// <summary>
        /// Channel and nick are folded with the client's IRC case rules, so case variants map to
        /// one key, and the scan id keeps separate scans apart.
        /// </summary>
        private string BuildManualBadChannelWhoisTimeoutKey(long scanId, string channel, string nick)
            => $"{scanId}|{Client.FoldIrcIdentifier(channel)}|{Client.FoldIrcIdentifier(nick)}";

        private bool WhoisChannelEntryMatches(string? whoisEntry, string channel)
            => string.Equals(Client.NormalizeMembershipChannel(whoisEntry), channel, StringComparison.OrdinalIgnoreCase);

        private bool CanEvaluateProtection(string channel)
            => GetProtectionProfile(channel).Mode != ProtectionRunMode.Off;

        private static bool IsIrcOperProtectionAction(ProtectionActionType type)
            => type is ProtectionActionType.IrcOperGlobalKill
                   or ProtectionActionType.IrcOperLocalKill
                   or ProtectionActionType.IrcOperBanDomain
                   or ProtectionActionType.IrcOperBanIp
                   or ProtectionActionType.IrcOperBanNick;

        private bool CanRunIrcOperProtectionAction()
            => AppSettings.Instance.IrcOpCommandsEnabled && Client.IsOper;

        /// <summary>
        /// The check passes on the user's oper flag, on the known-oper nick set, or on a stored
        /// WHOIS that confirms operator status. A WHOIS counts only if it lacks user or host, or if
        /// both match this user's ident and host case-insensitively, so a WHOIS from someone else
        /// who held the nick is not accepted.
        /// </summary>
        public bool IsKnownIrcOperator(ChannelUser user)
            => user.IsIrcOperator
               || _knownOperNicks.Contains(user.Nick)
               || (_latestWhoisByNick.TryGetValue(user.Nick, out var whois)
                   && WhoisConfirmsIrcOperator(whois)
                   && (string.IsNullOrWhiteSpace(whois.User)
                       || string.IsNullOrWhiteSpace(whois.Host)
                       || (string.Equals(whois.User, user.User, StringComparison.OrdinalIgnoreCase)
                           && string.Equals(whois.Host, user.Host, StringComparison.OrdinalIgnoreCase))));

        /// <summary>
        /// The threshold shown is raised to at least 1, producing text such as "2/3 flagged terms
        /// (a, b)".
        /// </summary>
        private static string BuildChannelComboMatchDescription(ChannelComboMatch match)
            => $"channel combination \"{match.Group.Label}\": {match.ObservedChannel} matched {match.MatchedWords.Count}/{Math.Max(1, match.Group.Threshold)} flagged terms ({string.Join(", ", match.MatchedWords)})";

        /// <summary>
        /// Rejects empty or whitespace-only values, a bare "*", and any value containing
        /// whitespace, '@', '*' or '?', so the host cannot add wildcards or separators to a mask
        /// built from it.
        /// </summary>
        private static bool IsSafeAutomaticProtectionHost(string? host)
            => !string.IsNullOrWhiteSpace(host) && host != "*" && !host.Any(char.IsWhiteSpace) && !host.Contains('@') && !host.Contains('*') && !host.Contains('?');

        private static bool IsSafeAutomaticProtectionIdent(string? user)
            => !string.IsNullOrWhiteSpace(user) && user != "*" && !user.Any(char.IsWhiteSpace) && !user.Contains('@') && !user.Contains('*') && !user.Contains('?');

        /// <summary>
        /// All four must hold: the session generation is still current, this view model owns the
        /// buffer, the buffer is a channel, and the client is on that channel.
        /// </summary>
        private bool IsProtectionExecutionContextLive(string channel, BufferViewModel buf, long generation)
            => IsLiveSessionCurrent(generation)
               && OwnsLiveBuffer(buf)
               && buf.Kind == BufferKind.Channel
               && Client.IsOnChannel(channel);

        private bool IsProtectionNickStillPresent(string channel, string nick)
            => Client.TryGetChannelUserState(channel, nick, out _);

        /// <summary>
        /// The generation prefix keeps leases from different sessions apart; the channel is
        /// IRC-folded while the value is only lowercased.
        /// </summary>
        private string BuildTemporaryProtectionLeaseKey(long generation, string channel, string value)
            => $"{generation}|{Client.FoldIrcIdentifier(channel)}|{value.ToLowerInvariant()}";

        /// <summary>
        /// Placeholders are matched case-insensitively, and a null user becomes an empty string.
        /// </summary>
        private static string SubstitutePlaceholders(string template, string channel, string nick, string host, string? user)
            => template.Replace("$channel", channel, StringComparison.OrdinalIgnoreCase)
                       .Replace("$nick", nick, StringComparison.OrdinalIgnoreCase)
                       .Replace("$host", host, StringComparison.OrdinalIgnoreCase)
                       .Replace("$user", user ?? "", StringComparison.OrdinalIgnoreCase);

        public bool IsRawDebugEnabled => _rawDebugEnabled;

        public bool IsRawDebugBuffer(BufferViewModel buffer)
            => buffer.Name.Equals(RawDebugBufferName, StringComparison.OrdinalIgnoreCase)
               && buffer.Kind == BufferKind.Query;

        /// <summary>
        /// Enabling creates the buffer if needed, posts a privacy warning and asks for the buffer
        /// to be activated. Disabling only writes a note to a buffer that already exists and never
        /// creates or removes one.
        /// </summary>
        public void SetRawDebugEnabled(bool enabled)
        {
            _rawDebugEnabled = enabled;
            if (enabled)
            {
                var buf = GetOrCreateBuffer(RawDebugBufferName, BufferKind.Query);
                buf.AddLine(MessageKind.System, "",
                    "*** Raw IRC debug enabled for this network. Incoming/outgoing protocol lines may contain private information; do not share unredacted logs.",
                    countUnread: false);
                NotificationCenter.RequestActivation(buf);
            }
            else if (_bufferIndex.TryGetValue(RawDebugBufferName, out var buf))
            {
                buf.AddLine(MessageKind.System, "", "*** Raw IRC debug disabled.", countUnread: false);
            }
        }

        /// <summary>
        /// Redaction runs on the calling thread before dispatch, so only the redacted text is
        /// captured by the callback.
        /// </summary>
        private void OnRawDebugLine(RawLineEventArgs args)
        {
            if (!_rawDebugEnabled || _isRetired) return;
            var line = RedactRawDebugLine(args.Line);
            // The connection attempt serial is captured here and passed to
            // DispatchIfConnectionAttempt with the callback.
            long attemptSerial = CaptureConnectionAttemptSerial();
            DispatchIfConnectionAttempt(attemptSerial, () =>
            {
                // The flags are checked again because they can change between queueing and
                // running, and a disconnected state also blocks the write.
                if (!_rawDebugEnabled || _isRetired || State == TorreTia.Core.ConnectionState.Disconnected) return;
                // The buffer is only looked up, so raw lines never recreate a closed or retired
                // debug buffer.
                if (!_bufferIndex.TryGetValue(RawDebugBufferName, out var buf) || buf.IsRetired) return;
                // Outgoing lines get a ">> " prefix and incoming ones "<< ", and none of them
                // count as unread.
                buf.AddLine(MessageKind.System, "", (args.Outgoing ? ">> " : "<< ") + line, countUnread: false);
            }, DispatcherPriority.Normal);
        }
    }
}
