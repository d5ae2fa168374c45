/*
 * Keeps a persistent log of channel kicks, one JSON object per line in a file under the app
 * profile root, and answers queries about past kicks by user host, nick and channel. Every public
 * method takes one static lock and calls EnsureLoadedLocked, which reads the file into an
 * in-memory list on first use; after that, the method works on that list, which is kept
 * oldest-first. Recording a kick appends a line to the file and then to the list. Every 250
 * writes, or once the list passes 51,000 entries, the list is cut to the newest 50,000 entries
 * under a year old and the file is rewritten to match. UserNote, declared alongside, is a separate
 * settable record of per-nick notes and manual details.
 */
using System.IO;
using System.Text.Json;

namespace TorreTia.App.Services;

public static class UserModerationHistoryService
{
    /// <summary>
    /// Guards _cache, _writesSincePrune, _loaded and all reads and writes of the history file.
    /// </summary>
    private static readonly object Sync = new();
    private const int MaxEntries = 50_000;
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(365);
    /// <summary>
    /// Null until the first load attempt, then always a list. It is ordered oldest-first, and
    /// ReadNewest and ReadForUser rely on that order when they walk from the end to return entries
    /// newest-first.
    /// </summary>
    private static List<UserModerationHistoryEntry>? _cache;
    private static int _writesSincePrune;
    /// <summary>
    /// Set only after the whole file has been read, or when there is no file. While it is false,
    /// each call retries the load, and pruning and per-user clearing do not rewrite the file.
    /// </summary>
    private static bool _loaded;
    private static string FilePath => Path.Combine(AppProfilePaths.RootPath, "user-moderation-history.jsonl");

    /// <summary>
    /// Passes an empty network name, which the matching code treats as compatible with any stored
    /// network name.
    /// </summary>
    public static void RecordKick(string networkHost, string channel, string nick, string userHost, string kicker, string reason, bool wasBanKick) =>
        RecordKick("", networkHost, channel, nick, userHost, kicker, reason, wasBanKick);

    public static void RecordKick(string networkName, string networkHost, string channel, string nick, string userHost, string kicker, string reason, bool wasBanKick)
    {
        // Kicks with no network host or nick are dropped without logging; other null strings are
        // stored as empty.
        if (string.IsNullOrWhiteSpace(networkHost) || string.IsNullOrWhiteSpace(nick))
            return;

        var entry = new UserModerationHistoryEntry(DateTimeOffset.Now, networkHost, channel ?? "", nick, userHost ?? "", kicker ?? "", reason ?? "", wasBanKick, networkName ?? "");
        try
        {
            lock (Sync)
            {
                EnsureLoadedLocked();
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // The line is appended to the file before the entry is added to the list. If the
                // append throws, the list never holds an entry the file lacks; the exception is
                // logged and not rethrown.
                JsonFileSafety.AppendAllTextWithRetry(
                    FilePath,
                    JsonSerializer.Serialize(entry) + Environment.NewLine);
                _cache!.Add(entry);
                // Either the 250th write since the last prune or a list more than 1,000 entries
                // past the cap triggers a prune. The counter is reset before pruning, so a prune
                // that throws is retried only when one of these conditions holds again.
                if (++_writesSincePrune >= 250 || _cache.Count > MaxEntries + 1000)
                {
                    _writesSincePrune = 0;
                    PruneLocked();
                }
            }
        }
        catch (Exception ex) { ErrorLogService.Write("UserModerationHistoryService.RecordKick", ex); }
    }

    /// <summary>
    /// Passes a null channel, so the summary's in-channel count is not used and only the total and
    /// ban-kick counts come back.
    /// </summary>
    public static (int Kicks, int BanKicks) GetCounts(string networkHost, string nick, string userHost)
    {
        var summary = GetSummary(networkHost, nick, userHost, null);
        return (summary.Kicks, summary.BanKicks);
    }

    public static string? GetRecentObservedUserHost(string networkName, string networkHost, string nick, TimeSpan? maxAge = null)
    {
        if (string.IsNullOrWhiteSpace(networkHost) || string.IsNullOrWhiteSpace(nick))
            return null;

        // The default window is two hours. The result is the user host from the newest matching
        // entry whose host is non-blank, or null when none falls inside the window. Network names
        // are compared only when both sides have one.
        var cutoff = DateTimeOffset.Now - (maxAge ?? TimeSpan.FromHours(2));
        lock (Sync)
        {
            EnsureLoadedLocked();
            return _cache!
                .Where(entry => entry.Timestamp >= cutoff
                    && entry.NetworkHost.Equals(networkHost, StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrWhiteSpace(networkName) || string.IsNullOrWhiteSpace(entry.NetworkName) || entry.NetworkName.Equals(networkName, StringComparison.OrdinalIgnoreCase))
                    && entry.Nick.Equals(nick, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(entry.UserHost))
                .OrderByDescending(entry => entry.Timestamp)
                .Select(entry => entry.UserHost)
                .FirstOrDefault();
        }
    }

    public static UserModerationHistorySummary GetSummary(string networkHost, string nick, string userHost, string? channel) =>
        GetSummary("", networkHost, nick, userHost, channel);

    /// <summary>
    /// Entries are selected by Matches, which compares user hosts, so a blank userHost gives
    /// all-zero counts and a null last timestamp. The in-channel count grows only when a channel is
    /// given. The 30-day count is measured back from the current time.
    /// </summary>
    public static UserModerationHistorySummary GetSummary(string networkName, string networkHost, string nick, string userHost, string? channel)
    {
        lock (Sync)
        {
            EnsureLoadedLocked();
            var cutoff = DateTimeOffset.Now.AddDays(-30);
            int total = 0, banKicks = 0, inChannel = 0, recent30 = 0;
            DateTimeOffset? lastTimestamp = null;
            foreach (var entry in _cache!)
            {
                if (!Matches(entry, networkName, networkHost, nick, userHost))
                    continue;
                total++;
                if (entry.WasBanKick)
                    banKicks++;
                if (!string.IsNullOrWhiteSpace(channel) && entry.Channel.Equals(channel, StringComparison.OrdinalIgnoreCase))
                    inChannel++;
                if (entry.Timestamp >= cutoff)
                    recent30++;
                // Takes the largest timestamp rather than the last one in list order, so the
                // result holds even if the list is out of time order.
                if (lastTimestamp == null || entry.Timestamp > lastTimestamp.Value)
                    lastTimestamp = entry.Timestamp;
            }
            return new UserModerationHistorySummary(total, banKicks, inChannel, recent30, lastTimestamp);
        }
    }

    /// <summary>
    /// Gives the same counts as GetSummary, with the identity checks written out inline. A blank
    /// userHost returns zeros without taking the lock or loading the file.
    /// </summary>
    public static UserModerationHistorySummary GetExactIdentitySummary(string networkName, string networkHost, string userHost, string? channel)
    {
        if (string.IsNullOrWhiteSpace(userHost))
            return new UserModerationHistorySummary(0, 0, 0, 0, null);
        lock (Sync)
        {
            EnsureLoadedLocked();
            var cutoff = DateTimeOffset.Now.AddDays(-30);
            int total = 0, banKicks = 0, inChannel = 0, recent30 = 0;
            DateTimeOffset? lastTimestamp = null;
            foreach (var entry in _cache!)
            {
                if (!entry.NetworkHost.Equals(networkHost, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The network name filters only when both the argument and the stored entry carry
                // one, so entries saved without a name still count.
                if (!string.IsNullOrWhiteSpace(networkName) && !string.IsNullOrWhiteSpace(entry.NetworkName) && !entry.NetworkName.Equals(networkName, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.IsNullOrWhiteSpace(entry.UserHost) || !entry.UserHost.Equals(userHost, StringComparison.OrdinalIgnoreCase))
                    continue;
                total++;
                if (entry.WasBanKick)
                    banKicks++;
                if (!string.IsNullOrWhiteSpace(channel) && entry.Channel.Equals(channel, StringComparison.OrdinalIgnoreCase))
                    inChannel++;
                if (entry.Timestamp >= cutoff)
                    recent30++;
                if (lastTimestamp == null || entry.Timestamp > lastTimestamp.Value)
                    lastTimestamp = entry.Timestamp;
            }
            return new UserModerationHistorySummary(total, banKicks, inChannel, recent30, lastTimestamp);
        }
    }

    /// <summary>
    /// Groups every entry into one summary per identity and returns the groups with the most kicks
    /// first. Ties are broken by the newest event. The out count is the number of distinct
    /// identities before truncation. Cancellation is checked once per entry and again before
    /// sorting.
    /// </summary>
    public static List<UserModerationPersonSummary> ReadPeopleSummaries(int max, out int totalCount, CancellationToken cancellationToken = default)
    {
        lock (Sync)
        {
            EnsureLoadedLocked();
            var cutoff = DateTimeOffset.Now.AddDays(-30);
            var people = new Dictionary<string, PersonSummaryBuilder>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in _cache!)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var networkName = entry.NetworkName ?? "";
                // Entries with a user host are grouped by host, whatever nick they used; entries
                // without one are grouped by nick. For example, nicks "a" and "b" seen with the
                // same host form one group, while a host-less "a" forms another. The separator
                // character keeps the joined fields from running together, and the dictionary
                // compares keys ignoring case.
                var identityKind = string.IsNullOrWhiteSpace(entry.UserHost) ? "NICK:" + entry.Nick : "HOST:" + entry.UserHost;
                var identity = networkName + "\x1f" + entry.NetworkHost + "\x1f" + identityKind;
                if (!people.TryGetValue(identity, out var builder))
                {
                    builder = new PersonSummaryBuilder
                    {
                        NetworkName = networkName,
                        NetworkHost = entry.NetworkHost,
                        Nick = entry.Nick,
                        UserHost = entry.UserHost
                    };
                    people[identity] = builder;
                }

                builder.KickCount++;
                if (entry.WasBanKick)
                    builder.BanKickCount++;
                if (entry.Timestamp >= cutoff)
                    builder.Recent30DayCount++;
                if (!string.IsNullOrWhiteSpace(entry.Channel))
                {
                    builder.Channels.Add(entry.Channel);
                    builder.ChannelCounts.TryGetValue(entry.Channel, out var count);
                    builder.ChannelCounts[entry.Channel] = count + 1;
                }
                // The >= comparison lets a later entry with an equal timestamp win. The
                // descriptive fields therefore come from the newest entry, so a host group seen
                // under several nicks shows the most recent nick.
                if (builder.LastEvent == default || entry.Timestamp >= builder.LastEvent)
                {
                    builder.LastEvent = entry.Timestamp;
                    builder.NetworkName = networkName;
                    builder.NetworkHost = entry.NetworkHost;
                    builder.Nick = entry.Nick;
                    builder.UserHost = entry.UserHost;
                    builder.LastChannel = entry.Channel;
                    builder.LastKicker = entry.Kicker;
                    builder.LastReason = entry.Reason;
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            totalCount = people.Count;
            // A max of zero or less still returns one summary, and no request returns more than
            // 50,000.
            var boundedMax = Math.Clamp(max, 1, MaxEntries);
            // The peak channel count is the most kicks this identity received in any single
            // channel; it is 0 when no entry named a channel.
            return people.Values
                .OrderByDescending(builder => builder.KickCount)
                .ThenByDescending(builder => builder.LastEvent)
                .Take(boundedMax)
                .Select(builder => new UserModerationPersonSummary(
                    builder.NetworkName,
                    builder.NetworkHost,
                    builder.Nick,
                    builder.UserHost,
                    builder.KickCount,
                    builder.BanKickCount,
                    builder.Channels.Count,
                    builder.Recent30DayCount,
                    builder.ChannelCounts.Count == 0 ? 0 : builder.ChannelCounts.Values.Max(),
                    builder.LastEvent,
                    builder.LastChannel,
                    builder.LastKicker,
                    builder.LastReason))
                .ToList();
        }
    }

    public static List<UserModerationHistoryEntry> ReadAll()
    {
        lock (Sync)
        {
            EnsureLoadedLocked();
            // Returns a new list sorted newest-first, so callers can change it without touching
            // the cache.
            return _cache!.OrderByDescending(e => e.Timestamp).ToList();
        }
    }

    /// <summary>
    /// Returns up to max entries newest-first by walking the list backwards from its end. For
    /// example, with 10 entries and max 3, first is 7 and the result is indices 9, 8 and 7, while
    /// totalCount is 10.
    /// </summary>
    public static List<UserModerationHistoryEntry> ReadNewest(int max, out int totalCount, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (Sync)
        {
            EnsureLoadedLocked();
            totalCount = _cache!.Count;
            var boundedMax = Math.Clamp(max, 1, MaxEntries);
            var first = Math.Max(0, _cache.Count - boundedMax);
            var result = new List<UserModerationHistoryEntry>(_cache.Count - first);
            for (var index = _cache.Count - 1; index >= first; index--)
            {
                // Checks for cancellation only at indexes that are multiples of 128, to keep the
                // per-entry cost low.
                if ((index & 127) == 0)
                    cancellationToken.ThrowIfCancellationRequested();
                result.Add(_cache[index]);
            }
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }
    }

    /// <summary>
    /// Discards the success flag; failures are still logged.
    /// </summary>
    public static void ClearAll() => TryClearAll();

    public static bool TryClearAll()
    {
        try
        {
            lock (Sync)
            {
                EnsureLoadedLocked();
                // The file is emptied before the list. If the rewrite throws, the cache keeps its
                // entries and the method returns false.
                RewriteLocked([]);
                _cache!.Clear();
                _writesSincePrune = 0;
                return true;
            }
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("UserModerationHistoryService.ClearAll", ex);
            return false;
        }
    }

    /// <summary>
    /// Counts matching kicks, tallies them per channel, and keeps the newest recentLimit entries.
    /// Negative limits are treated as zero.
    /// </summary>
    public static UserModerationOverview GetOverview(string networkName, string networkHost, string nick, string? userHost = null, int recentLimit = 8, int topChannelLimit = 5)
    {
        lock (Sync)
        {
            EnsureLoadedLocked();
            var total = 0;
            var banKicks = 0;
            var channelCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // This is a min-heap keyed by UTC ticks, so removing an item drops the oldest one
            // held. With recentLimit 8 and 20 matches, the 8 newest remain. Entries with equal
            // ticks may come out in either order.
            var recent = new PriorityQueue<UserModerationHistoryEntry, long>();
            var recentCapacity = Math.Max(0, recentLimit);
            foreach (var entry in _cache!)
            {
                if (!Matches(entry, networkName, networkHost, nick, userHost))
                    continue;

                total++;
                if (entry.WasBanKick)
                    banKicks++;
                if (!string.IsNullOrWhiteSpace(entry.Channel))
                    channelCounts[entry.Channel] = channelCounts.GetValueOrDefault(entry.Channel) + 1;
                if (recentCapacity > 0)
                {
                    recent.Enqueue(entry, entry.Timestamp.UtcDateTime.Ticks);
                    if (recent.Count > recentCapacity)
                        recent.Dequeue();
                }
            }

            var recentEntries = recent.UnorderedItems
                .Select(x => x.Element)
                .OrderByDescending(x => x.Timestamp)
                .ToList();
            // Channels are ordered by kick count, descending, with ties ordered by name ignoring
            // case.
            var topChannels = channelCounts
                .OrderByDescending(x => x.Value)
                .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(0, topChannelLimit))
                .ToList();
            return new UserModerationOverview(total, banKicks, topChannels, recentEntries);
        }
    }

    public static List<UserModerationHistoryEntry> ReadForUser(string networkHost, string nick, string? userHost = null) =>
        ReadForUser("", networkHost, nick, userHost);

    public static List<UserModerationHistoryEntry> ReadForUser(string networkName, string networkHost, string nick, string? userHost = null)
    {
        lock (Sync)
        {
            EnsureLoadedLocked();
            var result = new List<UserModerationHistoryEntry>();
            // Walking from the end gives newest-first results without sorting, because the list is
            // oldest-first.
            for (var index = _cache!.Count - 1; index >= 0; index--)
            {
                var entry = _cache[index];
                if (Matches(entry, networkName, networkHost, nick, userHost))
                    result.Add(entry);
            }
            return result;
        }
    }

    public static void ClearForUser(string networkHost, string nick, string userHost) =>
        TryClearForUser("", networkHost, nick, userHost);

    public static void ClearForUser(string networkName, string networkHost, string nick, string userHost) =>
        TryClearForUser(networkName, networkHost, nick, userHost);

    public static bool TryClearForUser(string networkName, string networkHost, string nick, string userHost)
    {
        try
        {
            lock (Sync)
            {
                EnsureLoadedLocked();
                // A failed load leaves only the entries recorded since then in the list. Rewriting
                // from that list would drop the rest of the file, so the method reports failure
                // instead.
                if (!_loaded)
                    return false;
                var before = _cache!;
                var remaining = before.Where(e => !Matches(e, networkName, networkHost, nick, userHost)).ToList();
                // When nothing matched, the file is left untouched and the call still counts as a
                // success.
                if (remaining.Count == before.Count)
                    return true;
                // The file is rewritten before the list is swapped, so a failed write leaves the
                // cache unchanged.
                RewriteLocked(remaining);
                _cache = remaining;
                _writesSincePrune = 0;
                return true;
            }
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("UserModerationHistoryService.ClearForUser", ex);
            return false;
        }
    }

    /// <summary>
    /// An entry matches only when both it and the query have a non-blank user host, the network
    /// hosts are equal ignoring case, and the network names are equal or one side is blank. The two
    /// user hosts must then be equal ignoring case.
    /// </summary>
    private static bool Matches(UserModerationHistoryEntry e, string networkName, string networkHost, string nick, string? userHost)
    {
        if (!string.IsNullOrWhiteSpace(userHost) && !string.IsNullOrWhiteSpace(e.UserHost)
            && e.NetworkHost.Equals(networkHost, StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrWhiteSpace(networkName) || string.IsNullOrWhiteSpace(e.NetworkName) || e.NetworkName.Equals(networkName, StringComparison.OrdinalIgnoreCase)))
            return e.UserHost.Equals(userHost, StringComparison.OrdinalIgnoreCase);

        return false;
    }

    private static void EnsureLoadedLocked()
    {
        if (_loaded) return;
        // The cache is assigned before any file access, so a missing or unreadable file leaves an
        // empty cache. After a failed read, later calls retry the load.
        _cache = [];
        // A missing file counts as a completed load of an empty history.
        if (!File.Exists(FilePath)) { _loaded = true; return; }
        var malformed = 0;
        var loaded = 0;
        var expired = 0;
        // This min-heap of size MaxEntries keeps the newest 50,000 entries from a file of any
        // length, without holding every line at once.
        var kept = new PriorityQueue<UserModerationHistoryEntry, long>();
        var loadCutoff = DateTimeOffset.Now;

        try
        {
            foreach (var line in JsonFileSafety.ReadLinesShared(FilePath))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var entry = JsonSerializer.Deserialize<UserModerationHistoryEntry>(line);
                    // Null records and records more than 365 days older than the start of the load
                    // are counted together. Either kind triggers a rewrite that removes them from
                    // the file.
                    if (entry == null || loadCutoff - entry.Timestamp > MaxAge)
                    {
                        expired++;
                        continue;
                    }
                    loaded++;
                    kept.Enqueue(entry, entry.Timestamp.UtcDateTime.Ticks);
                    if (kept.Count > MaxEntries)
                        kept.Dequeue();
                }
                catch (JsonException)
                {
                    malformed++;
                }
            }

            // Draining the min-heap yields entries in ascending time order, which sets up the
            // oldest-first order the rest of the class relies on.
            while (kept.TryDequeue(out var entry, out _))
                _cache.Add(entry);
            // The flag is set before the cleanup rewrite. A failed rewrite is logged, but the
            // loaded entries stay in use and the load is not repeated.
            _loaded = true;

            if (malformed > 0)
                ErrorLogService.Write("UserModerationHistoryService.Load", new InvalidDataException($"Skipped {malformed} malformed moderation-history record(s)."));

            if (loaded > MaxEntries || malformed > 0 || expired > 0)
                RewriteLocked(_cache);
        }
        catch (Exception ex) { ErrorLogService.Write("UserModerationHistoryService.Load", ex); }
    }

    private static void PruneLocked()
    {
        // Skipped while the history is unloaded, for the same reason the per-user clearing refuses
        // to run.
        if (!_loaded) return;
        _cache ??= [];
        var cutoff = DateTimeOffset.Now - MaxAge;
        // Keeps entries under a year old, takes the newest 50,000 of them, then sorts back to
        // oldest-first to restore the list order.
        var pruned = _cache
            .Where(e => e.Timestamp >= cutoff)
            .OrderByDescending(e => e.Timestamp)
            .Take(MaxEntries)
            .OrderBy(e => e.Timestamp)
            .ToList();
        RewriteLocked(pruned);
        _cache = pruned;
    }

    private static void RewriteLocked(IEnumerable<UserModerationHistoryEntry> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The whole file is replaced through the atomic write helper. Entries are serialized
        // lazily as the helper enumerates them.
        JsonFileSafety.WriteAllLinesAtomic(FilePath, entries.Select(e => JsonSerializer.Serialize(e)));
    }

    /// <summary>
    /// Mutable accumulator for one identity group in ReadPeopleSummaries. A LastEvent still at its
    /// default means no entry has been applied yet.
    /// </summary>
    private sealed class PersonSummaryBuilder
    {
        public int KickCount;
        public int BanKickCount;
        public int Recent30DayCount;
        public DateTimeOffset LastEvent;
        public string NetworkName = "";
        public string NetworkHost = "";
        public string Nick = "";
        public string UserHost = "";
        public string LastChannel = "";
        public string LastKicker = "";
        public string LastReason = "";
        /// <summary>
        /// Channels and ChannelCounts receive the same case-insensitive keys, so the
        /// distinct-channel count and the peak count cover the same channels.
        /// </summary>
        public readonly HashSet<string> Channels = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, int> ChannelCounts = new(StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Settable record of notes and manual details for one nick on one network host. Nullable members
/// hold no value until set, and the two lists start empty.
/// </summary>
public sealed class UserNote
{
    public string NetworkHost { get; set; } = "";
    public string Nick { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; }
    public int? LocalTimeOffsetMinutes { get; set; }
    public DateTimeOffset? LocalTimeUpdatedAt { get; set; }
    /// <summary>
    /// Month, day and year are separate and each optional, so a birthday can be stored without a
    /// year.
    /// </summary>
    public int? BirthdayMonth { get; set; }
    public int? BirthdayDay { get; set; }
    public int? BirthYear { get; set; }
    public DateTimeOffset? BirthdayUpdatedAt { get; set; }
    public DateTimeOffset? DetailsUpdatedAt { get; set; }
    public string ManualIdent { get; set; } = "";
    public string ManualHost { get; set; } = "";
    public string ManualAccount { get; set; } = "";
    public string ManualRealName { get; set; } = "";
    public List<string> ManualAliases { get; set; } = [];
    public List<string> SharedNetworkKeys { get; set; } = [];
}
