using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

/// <summary>
/// Merges saved activity history and on-disk log lines into an open private conversation. Lines
/// already shown, or matching within a few seconds, are skipped.
/// </summary>
public static class QueryHistoryRestoreService
{
    public const int DefaultRestoreLimit = 400;
    /// <summary>
    /// Coarse matching ignores message kind. It compares the upper-cased sender and the
    /// formatting-stripped text, and allows timestamps up to this many whole seconds apart in
    /// either direction.
    /// </summary>
    private const int RestoreDuplicateToleranceSeconds = 3;

    /// <summary>
    /// Returns history lines missing from existing, in history order. At most the last `maximum`
    /// convertible entries are considered.
    /// </summary>
    public static IReadOnlyList<ReplayLine> PlanMerge(
        IEnumerable<ActivityHistoryEntry> history,
        IEnumerable<ReplayLine> existing,
        int maximum = DefaultRestoreLimit)
    {
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(existing);

        // Zero or negative maximum is treated as 1.
        var limit = Math.Max(1, maximum);
        var identities = new HashSet<ReplayIdentity>();
        var existingLines = existing.ToList();
        foreach (var line in existingLines)
        {
            identities.Add(ToIdentity(line));
        }

        var candidates = history
            .Select(entry => TryConvert(entry, out var line) ? line : null)
            .Where(line => line is not null)
            .Cast<ReplayLine>()
            .TakeLast(limit);

        var result = new List<ReplayLine>();
        foreach (var line in candidates)
        {
            // The exact-identity set also drops repeats within history itself. The identity is
            // recorded even when the coarse check then rejects the line.
            if (identities.Add(ToIdentity(line)) && !HasCoarseEquivalent(existingLines, line))
            {
                result.Add(line);
                // Accepted lines join the comparison list, so later near-duplicates in the same
                // history are caught.
                existingLines.Add(line);
            }
        }

        return result;
    }

    internal static bool TryParseDurableLogLine(string? raw, out ReplayLine line)
    {
        line = null!;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var match = DurableLogLineRegex.Match(raw);
        if (!match.Success)
        {
            return false;
        }

        // Log times are local wall-clock. Out-of-range values such as month 13 pass the regex but
        // fail here.
        if (!DateTime.TryParseExact(
                match.Groups["time"].Value,
                "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal,
                out var localWallClock))
        {
            return false;
        }

        var sender = match.Groups["nick"].Success ? match.Groups["nick"].Value : "";
        var text = match.Groups["text"].Value;
        // Lines with no sender prefix become system lines with an empty sender.
        var kind = string.IsNullOrWhiteSpace(sender) ? MessageKind.System : MessageKind.Message;
        line = new ReplayLine(new DateTimeOffset(localWallClock), kind, sender, text);
        return true;
    }

    public static async Task<int> RestoreRecentAsync(BufferViewModel target, int maximum = DefaultRestoreLimit)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (target.Kind != BufferKind.Query || target.IsRetired)
        {
            return 0;
        }

        // Read from the view model here, so the background read only touches plain strings.
        var networkName = target.Network.Profile.Name;
        var networkHost = target.Network.Profile.Host;
        var bufferName = target.Name;
        var limit = Math.Max(1, maximum);

        List<ActivityHistoryEntry> entries;
        List<ReplayLine> durable;
        try
        {
            (entries, durable) = await Task.Run(() =>
            {
                var all = ActivityHistoryService
                    .ReadForBuffer(networkName, networkHost, bufferName, max: 5000)
                    .ToList();
                // Reads twice the limit, at least 800, so enough lines remain after duplicates are
                // dropped.
                var bufferLog = ReadNewestDurableLogLines(networkName, bufferName, Math.Max(limit * 2, 800));
                return (all, bufferLog);
            });
        }
        catch (Exception exc)
        {
            // Any read failure is logged and reported as nothing restored.
            ErrorLogService.Write("PM local-history restore", exc);
            return 0;
        }

        // The merge reads and appends to the buffer on the UI thread. Without an application
        // dispatcher it runs inline.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            return await dispatcher.InvokeAsync(() => ApplyMerge(target, entries, durable, limit));
        }

        return ApplyMerge(target, entries, durable, limit);
    }

    /// <summary>
    /// Keeps only the newest `maximum` parsed lines while streaming, so memory stays bounded.
    /// </summary>
    private static List<ReplayLine> ReadNewestDurableLogLines(string networkName, string bufferName, int maximum)
    {
        var newest = new Queue<ReplayLine>(Math.Max(1, maximum));
        var path = LoggingService.GetBufferLogPath(networkName, bufferName);
        if (!File.Exists(path))
        {
            return [];
        }

        // A read error ends the scan and returns the lines gathered so far.
        try
        {
            foreach (var raw in LoggingService.ReadLines(path))
            {
                if (TryParseDurableLogLine(raw, out var line))
                {
                    newest.Enqueue(line);
                    while (newest.Count > maximum)
                    {
                        newest.Dequeue();
                    }
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (InvalidDataException)
        {
        }

        return [.. newest];
    }

    private static int ApplyMerge(
        BufferViewModel target,
        IReadOnlyList<ActivityHistoryEntry> entries,
        IReadOnlyList<ReplayLine> durable,
        int maximum)
    {
        // Checked again because the buffer may have been retired during the background read.
        if (target.IsRetired || target.Kind != BufferKind.Query)
        {
            return 0;
        }

        var existing = target.Messages
            .Select(line => new ReplayLine(line.Timestamp, line.Kind, line.Sender, MircTextFormatter.StripFormatting(line.Text)))
            .ToList();

        var plan = PlanMerge(entries, existing, maximum)
            .Where(line => !HasCoarseEquivalent(existing, line))
            .ToList();

        var displayAndActivity = existing.Concat(plan).ToList();
        var durableFiltered = new List<ReplayLine>();
        // A log line is dropped if it matches a shown or planned line, or an earlier kept log
        // line.
        foreach (var line in durable)
        {
            if (!HasCoarseEquivalent(displayAndActivity, line) &&
                !HasCoarseEquivalent(durableFiltered, line))
            {
                durableFiltered.Add(line);
            }
        }

        // Sorted by timestamp before trimming, so the newest `maximum` lines are kept.
        var combined = plan.Concat(durableFiltered)
            .OrderBy(line => line.Timestamp)
            .TakeLast(Math.Max(1, maximum))
            .ToList();

        var restored = 0;
        var acceptedPresentation = existing.ToList();
        foreach (var item in combined)
        {
            if (HasCoarseEquivalent(acceptedPresentation, item))
            {
                continue;
            }

            target.AddLine(
                item.Kind,
                item.Sender,
                item.Text,
                item.Timestamp,
                restored: true,
                activity: false);
            acceptedPresentation.Add(item);
            restored++;
        }

        return restored;
    }

    /// <summary>
    /// Example with a 3-second tolerance: "Bob: hi" at 12:00:01 matches "BOB: hi" at 12:00:04, but
    /// not at 12:00:05.
    /// </summary>
    private static bool HasCoarseEquivalent(IEnumerable<ReplayLine> haystack, ReplayLine needle)
    {
        var n = ToCoarseIdentity(needle);
        foreach (var line in haystack)
        {
            var h = ToCoarseIdentity(line);
            if (string.Equals(h.Sender, n.Sender, StringComparison.Ordinal) &&
                string.Equals(h.Text, n.Text, StringComparison.Ordinal) &&
                Math.Abs(h.UnixSecond - n.UnixSecond) <= RestoreDuplicateToleranceSeconds)
            {
                return true;
            }
        }

        return false;
    }

    private static bool TryConvert(ActivityHistoryEntry entry, out ReplayLine line)
    {
        line = null!;
        if (!Enum.TryParse<MessageKind>(entry.Kind, ignoreCase: true, out var kind))
        {
            return false;
        }

        line = new ReplayLine(entry.Timestamp, kind, entry.Sender, entry.Text);
        return true;
    }

    /// <summary>
    /// Exact identity keeps the full timestamp and kind, unlike the coarse one.
    /// </summary>
    private static ReplayIdentity ToIdentity(ReplayLine line) => new(
        line.Timestamp,
        line.Kind,
        line.Sender.ToUpperInvariant(),
        MircTextFormatter.StripFormatting(line.Text));

    private static CoarseReplayIdentity ToCoarseIdentity(ReplayLine line) => new(
        line.Timestamp.ToUnixTimeSeconds(),
        line.Sender.ToUpperInvariant(),
        MircTextFormatter.StripFormatting(line.Text));

    // Format: [yyyy-MM-dd HH:mm:ss] (Nick: )?text
    private static readonly Regex DurableLogLineRegex = new(
        @"^\[(?<time>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})\] (?:(?<nick>[^:]+): )?(?<text>.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public sealed record ReplayLine(DateTimeOffset Timestamp, MessageKind Kind, string Sender, string Text);

    private readonly record struct ReplayIdentity(
        DateTimeOffset Timestamp,
        MessageKind Kind,
        string Sender,
        string Text);

    private readonly record struct CoarseReplayIdentity(
        long UnixSecond,
        string Sender,
        string Text);
}
