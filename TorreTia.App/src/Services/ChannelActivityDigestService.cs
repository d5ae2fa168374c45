/*
 * Keeps the latest event digest per channel: counters per event kind over a time span, some detail
 * items, and a readable summary built from the counters. The static service caches all digests in
 * one dictionary keyed by network name, host and channel. It loads that dictionary from a JSON
 * file in the profile on first use and rewrites the whole set after each change. Each public
 * member takes one lock first, and the helpers ending in Locked assume it is held.
 */
using System.Collections.Concurrent;
using TorreTia.App.Models;
using TorreTia.Core;

namespace TorreTia.App.Services;

public sealed record ChannelEventDigestItem(
    DateTimeOffset Timestamp,
    string Type,
    string Nick,
    string Text);

public sealed record ChannelEventDigest(
    string NetworkHost,
    string NetworkName,
    string Channel,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    int Joins,
    int Parts,
    int Quits,
    int NickChanges,
    int Kicks,
    int Bans,
    int TopicChanges,
    int ModeChanges,
    int ProtectionEvents,
    int Mentions,
    IReadOnlyList<ChannelEventDigestItem> Items)
{
    /// <summary>
    /// Items are not counted, so this can exceed the number of detail items.
    /// </summary>
    public int TotalEvents =>
        Joins + Parts + Quits + NickChanges + Kicks + Bans +
        TopicChanges + ModeChanges + ProtectionEvents + Mentions;

    /// <summary>
    /// A null Items list counts as zero; e.g. 12 counted events with 10 items gives true.
    /// </summary>
    public bool DetailsTruncated => (Items?.Count ?? 0) < TotalEvents;

    public string Summary
    {
        get
        {
            var parts = new List<string>();

            // The call order fixes the summary order; e.g. Joins 1 and Kicks 2, all else zero,
            // yields "1 joined, 2 kicks".
            Add(parts, Joins, "joined", "joined");
            Add(parts, Parts, "left", "left");
            Add(parts, Quits, "quit", "quit");
            Add(parts, NickChanges, "nick change", "nick changes");
            Add(parts, Kicks, "kick", "kicks");
            Add(parts, Bans, "ban", "bans");
            Add(parts, TopicChanges, "topic change", "topic changes");
            Add(parts, ModeChanges, "other mode change", "other mode changes");
            Add(parts, ProtectionEvents, "protection event", "protection events");
            Add(parts, Mentions, "mention", "mentions");

            return parts.Count == 0 ? "no notable channel events" : string.Join(", ", parts);
        }
    }

    private static void Add(List<string> parts, int count, string singular, string plural)
    {
        // Zero and negative counts add nothing, so an all-zero digest falls back to the default
        // text.
        if (count > 0)
            parts.Add($"{count} {(count == 1 ? singular : plural)}");
    }
}

/// <summary>
/// The Away Event Digests: for each channel, what happened there during the user's last away
/// period. They are kept in away-event-digests.json in the profile until the channel or network
/// goes away or the user clears them.
/// </summary>
public static partial class ChannelEventDigestService
{
    /// <summary>
    /// Guards both _digests and the file.
    /// </summary>
    private static readonly object Gate = new();
    private static Dictionary<string, ChannelEventDigest>? _digests;

    private static string FilePath => System.IO.Path.Combine(AppProfilePaths.RootPath, "away-event-digests.json");

    /// <summary>
    /// Lower-casing makes lookups case-insensitive on all three parts; the newline separator keeps
    /// name "a" with host "bc" apart from name "ab" with host "c".
    /// </summary>
    private static string Key(string networkName, string networkHost, string channel)
        => $"{networkName}\n{networkHost}\n{channel}".ToLowerInvariant();

    /// <summary>Keeps the digest as the channel's latest, replacing the one before.</summary>
    internal static void Store(ChannelEventDigest digest)
    {
        lock (Gate)
        {
            var digests = LoadLocked();
            // The cached entry is replaced even if the save fails, so Find still returns it in
            // this process.
            digests[Key(digest.NetworkName, digest.NetworkHost, digest.Channel)] = digest;
            TrySaveLocked(digests);
        }
    }

    /// <summary>The channel's latest digest, or null when none was recorded.</summary>
    public static ChannelEventDigest? Find(string networkName, string networkHost, string channel)
    {
        lock (Gate)
        {
            return LoadLocked().GetValueOrDefault(Key(networkName, networkHost, channel));
        }
    }

    public static void RemoveChannel(string networkName, string networkHost, string channel)
        => RemoveWhere(d => Key(d.NetworkName, d.NetworkHost, d.Channel) == Key(networkName, networkHost, channel));

    /// <summary>
    /// Matches on name and host only, so every channel of that network goes.
    /// </summary>
    public static void RemoveNetwork(string networkName, string networkHost)
        => RemoveWhere(d => string.Equals(d.NetworkName, networkName, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(d.NetworkHost, networkHost, StringComparison.OrdinalIgnoreCase));

    /// <summary>Forgets every digest; false when the saved file could not be cleared.</summary>
    public static bool TryClearAll()
    {
        lock (Gate)
        {
            var digests = LoadLocked();
            // A snapshot, so a failed save can restore the cache and keep it in step with the
            // file.
            var before = digests.ToList();
            digests.Clear();
            if (TrySaveLocked(digests)) return true;
            foreach (var pair in before) digests[pair.Key] = pair.Value;
            return false;
        }
    }

    private static void RemoveWhere(Func<ChannelEventDigest, bool> predicate)
    {
        lock (Gate)
        {
            var digests = LoadLocked();
            var keys = digests.Where(pair => predicate(pair.Value)).Select(pair => pair.Key).ToList();
            // Nothing matched, so the file is not rewritten.
            if (keys.Count == 0) return;
            foreach (var key in keys) digests.Remove(key);
            TrySaveLocked(digests);
        }
    }

    private static Dictionary<string, ChannelEventDigest> LoadLocked()
    {
        // The file is read at most once per process; after that the cache is authoritative.
        if (_digests != null) return _digests;
        // Assigned before reading, so if loading throws, whatever was read stays cached, the file
        // is not retried, and later saves write that set.
        _digests = new(StringComparer.Ordinal);
        try
        {
            // If the saved list repeats a key, the later record wins.
            if (JsonFileSafety.TryDeserializeWithLastGood(FilePath, out List<ChannelEventDigest>? saved, maxBytes: 16 * 1024 * 1024) && saved != null)
                foreach (var digest in saved)
                    _digests[Key(digest.NetworkName, digest.NetworkHost, digest.Channel)] = digest;
        }
        catch (Exception ex)
        {
            JsonFileSafety.PreserveCorruptFile(FilePath);
            ErrorLogService.Write("Away Event Digest load", ex);
        }
        return _digests;
    }

    private static bool TrySaveLocked(Dictionary<string, ChannelEventDigest> digests)
    {
        try
        {
            System.IO.Directory.CreateDirectory(AppProfilePaths.RootPath);
            // Only the values are written; LoadLocked rebuilds the keys from each record.
            JsonFileSafety.WriteAllTextAtomicWithLastGood(FilePath, System.Text.Json.JsonSerializer.Serialize(digests.Values.ToList()));
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Away Event Digest save", ex);
            // Store and RemoveWhere ignore this result; TryClearAll rolls back on it.
            return false;
        }
    }
}
