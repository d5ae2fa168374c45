/*
 * Record appends one serialized ProtectionEvent per line, ReadNewest replays the file keeping only
 * the latest entries, and PruneNow rewrites the file without the expired ones. All three hold the
 * same lock, so a prune's read and rewrite cannot interleave with an append from this process.
 * Record and PruneNow log their failures and return normally, while ReadNewest lets file errors
 * reach the caller.
 */
using System.IO;
using System.Text.Json;

namespace TorreTia.App.Services;

/// <summary>
/// The protection activity log the dashboard counts: JSON Lines in protection-events.jsonl under
/// the profile root, pruned with the evidence retention setting.
/// </summary>
public static class ProtectionEventLog
{
    /// <summary>
    /// Shared by appends, reads and prune rewrites so each sees the file whole.
    /// </summary>
    private static readonly object Sync = new();
    private static string FilePath => Path.Combine(AppProfilePaths.RootPath, "protection-events.jsonl");

    public static void Record(string network, string channel, string category, string actionType, string nick)
    {
        var entry = new ProtectionEvent
        {
            Timestamp = DateTimeOffset.Now,
            Network = network ?? "",
            Channel = channel ?? "",
            Category = category ?? "",
            ActionType = actionType ?? "",
            Nick = nick ?? ""
        };
        try
        {
            lock (Sync)
            {
                // Makes sure the profile root exists before the first append.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                JsonFileSafety.AppendAllTextWithRetry(FilePath, JsonSerializer.Serialize(entry) + Environment.NewLine);
            }
        }
        catch (Exception ex) { ErrorLogService.Write("ProtectionEventLog.Record", ex); }
    }

    /// <summary>
    /// The newest events first, at most count of them. Unreadable lines are skipped.
    /// </summary>
    public static List<ProtectionEvent> ReadNewest(int count, CancellationToken cancellationToken = default)
    {
        // Bounded window over the file: only the last count readable entries survive the pass.
        var newest = new Queue<ProtectionEvent>();
        lock (Sync)
        {
            if (!File.Exists(FilePath)) return new List<ProtectionEvent>();
            foreach (var line in JsonFileSafety.ReadLinesShared(FilePath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (TryParse(line) is not { } entry) continue;
                newest.Enqueue(entry);
                // With count 3 and five readable lines, lines one and two are dropped as lines
                // four and five arrive, leaving three, four and five.
                if (newest.Count > count) newest.Dequeue();
            }
        }
        // The file is in append order, so reversing the window gives newest first.
        return newest.Reverse().ToList();
    }

    /// <summary>
    /// Drops events older than the evidence retention period.
    /// </summary>
    public static void PruneNow()
    {
        // With a retention of 30 days, any event stamped more than 30 days before now falls
        // outside the cutoff.
        var cutoff = DateTimeOffset.Now.AddDays(-AppSettings.Instance.ProtectionEvidenceRetentionDays);
        try
        {
            lock (Sync)
            {
                if (!File.Exists(FilePath)) return;
                var lines = JsonFileSafety.ReadLinesShared(FilePath).ToList();
                // Lines that fail to parse are dropped along with the expired ones.
                var kept = lines.Where(line => TryParse(line) is { } entry && entry.Timestamp >= cutoff).ToList();
                // Rewrites only when something was removed, so an unchanged log is left untouched.
                if (kept.Count != lines.Count)
                    JsonFileSafety.WriteAllLinesAtomic(FilePath, kept);
            }
        }
        catch (Exception ex) { ErrorLogService.Write("ProtectionEventLog.PruneNow", ex); }
    }

    private static ProtectionEvent? TryParse(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        try { return JsonSerializer.Deserialize<ProtectionEvent>(line); }
        catch (JsonException) { return null; }
    }
}
