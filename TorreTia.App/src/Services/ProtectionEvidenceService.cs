using System.IO;
using System.Text.Json;

namespace TorreTia.App.Services;

/// <summary>
/// The moderation evidence store: one JSON line per case in protection-evidence.jsonl under the
/// profile root.
/// </summary>
public static partial class ProtectionEvidenceService
{
    private static readonly object Sync = new();
    private static string FilePath => Path.Combine(AppProfilePaths.RootPath, "protection-evidence.jsonl");

    /// <summary>
    /// Appends a case; a failed write is logged and the case is lost.
    /// </summary>
    internal static void Write(ProtectionEvidenceCase evidence)
    {
        try
        {
            lock (Sync)
                JsonFileSafety.AppendAllTextWithRetry(FilePath, JsonSerializer.Serialize(evidence) + Environment.NewLine);
        }
        catch (Exception ex) { ErrorLogService.Write("ProtectionEvidenceService.Write", ex); }
    }

    public static List<ProtectionEvidenceCase> ReadAll(CancellationToken cancellationToken = default)
        => ReadMatching(_ => true, int.MaxValue, cancellationToken);

    /// <summary>
    /// The newest max cases the predicate accepts, newest first.
    /// </summary>
    public static List<ProtectionEvidenceCase> ReadMatching(Func<ProtectionEvidenceCase, bool> predicate, int max, CancellationToken cancellationToken = default)
    {
        var newest = new Queue<ProtectionEvidenceCase>();
        foreach (var evidence in ReadCases(cancellationToken))
        {
            if (!predicate(evidence)) continue;
            newest.Enqueue(evidence);
            if (newest.Count > max) newest.Dequeue();
        }
        return newest.Reverse().ToList();
    }

    public static List<string> ReadNetworkNames(CancellationToken cancellationToken = default)
        => ReadCases(cancellationToken).Select(e => e.NetworkName).Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// The case for this network, channel, category and nick whose time lies nearest the given
    /// time, within tolerance; null when none does.
    /// </summary>
    public static ProtectionEvidenceCase? FindClosest(string network, string channel, string category, string nick,
        DateTimeOffset timestamp, TimeSpan tolerance, CancellationToken cancellationToken = default)
        => ReadCases(cancellationToken)
            .Where(e => (string.Equals(e.NetworkName, network, StringComparison.OrdinalIgnoreCase) || string.Equals(e.NetworkHost, network, StringComparison.OrdinalIgnoreCase))
                && string.Equals(e.Channel, channel, StringComparison.OrdinalIgnoreCase)
                && string.Equals(e.Category, category, StringComparison.OrdinalIgnoreCase)
                && string.Equals(e.Nick, nick, StringComparison.OrdinalIgnoreCase)
                && (e.Timestamp - timestamp).Duration() <= tolerance)
            .OrderBy(e => (e.Timestamp - timestamp).Duration())
            .FirstOrDefault();

    /// <summary>
    /// Removes one case. False when the file could not be rewritten.
    /// </summary>
    public static bool Delete(string id) => Rewrite(e => !string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase), "Delete");

    public static bool TryClearAll()
    {
        try
        {
            lock (Sync)
                return JsonFileSafety.DeleteWithRetry(FilePath);
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("ProtectionEvidenceService.TryClearAll", ex);
            return false;
        }
    }

    /// <summary>
    /// Drops cases older than the evidence retention period.
    /// </summary>
    public static void PruneNow()
    {
        var cutoff = DateTimeOffset.Now.AddDays(-AppSettings.Instance.ProtectionEvidenceRetentionDays);
        Rewrite(e => e.Timestamp >= cutoff, "PruneNow");
    }

    /// <summary>
    /// Keeps only the cases the filter accepts; unreadable lines are dropped too.
    /// </summary>
    private static bool Rewrite(Func<ProtectionEvidenceCase, bool> keep, string operation)
    {
        try
        {
            lock (Sync)
            {
                if (!File.Exists(FilePath)) return true;
                var lines = JsonFileSafety.ReadLinesShared(FilePath).ToList();
                var kept = lines.Where(line => TryParse(line) is { } evidence && keep(evidence)).ToList();
                if (kept.Count != lines.Count)
                    JsonFileSafety.WriteAllLinesAtomic(FilePath, kept);
                return true;
            }
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("ProtectionEvidenceService." + operation, ex);
            return false;
        }
    }

    private static List<ProtectionEvidenceCase> ReadCases(CancellationToken cancellationToken)
    {
        var cases = new List<ProtectionEvidenceCase>();
        lock (Sync)
        {
            if (!File.Exists(FilePath)) return cases;
            foreach (var line in JsonFileSafety.ReadLinesShared(FilePath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (TryParse(line) is { } evidence) cases.Add(evidence);
            }
        }
        return cases;
    }

    private static ProtectionEvidenceCase? TryParse(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        try { return JsonSerializer.Deserialize<ProtectionEvidenceCase>(line); }
        catch (JsonException) { return null; }
    }
}
