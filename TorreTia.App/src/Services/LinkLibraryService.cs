/*
 * Collects http and https links seen in channel and query messages and keeps them in a JSON file,
 * with ignore rules kept in a second JSON file. Record does only a cheap text check and queues a
 * snapshot of the line. A single background worker drains the queue in batches, extracts URLs with
 * a regex, filters them through the ignore rules, drops near-duplicates, classifies each link and
 * saves, all under the shared lock. Public readers and editors load the whole file, change the
 * list and write it back under the same lock, and every load also prunes by age and by count. A
 * generation counter lets TryClearAll discard records queued before the clear, and a shutdown flag
 * stops new work.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

public static class LinkLibraryService
{
    /// <summary>
    /// Guards every read-modify-write of both files and the two load-failure flags; all methods
    /// ending in Unlocked expect the caller to already hold it.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly Regex UrlRegex = new(@"(?i)\bhttps?://[^\s<>\""']+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Snapshot of a message taken on the producer side, so the worker never reads the view models;
    /// Generation holds the clear count at enqueue time.
    /// </summary>
    private sealed record PendingLinkRecord(
        DateTimeOffset Timestamp,
        string NetworkName,
        string NetworkHost,
        string BufferName,
        string Nick,
        string Text,
        int Generation);

    // Network history can replay thousands of existing channel lines almost instantly. Decoding
    // those lines into clickable runs may be necessary, but the Link Library must not also
    // persist every candidate on the UI thread. Keep the hot path to two
    // allocation-conscious checks, then let one background worker batch the real regex/classifier/disk
    // work.
    private static readonly ConcurrentQueue<PendingLinkRecord> PendingRecords = new();
    /// <summary>
    /// Holds 1 while a worker task exists and 0 otherwise; switched with CompareExchange so at most
    /// one worker runs at a time.
    /// </summary>
    private static int _workerRunning;
    /// <summary>
    /// Kept next to the queue, raised before each enqueue and lowered after each dequeue, and used
    /// to enforce MaxPendingRecords.
    /// </summary>
    private static int _pendingRecordCount;
    private const int MaxPendingRecords = 20000;
    /// <summary>
    /// Candidates dropped by the queue bound since the worker last reported them.
    /// </summary>
    private static long _droppedPendingRecords;
    private static int _shutdownRequested;
    /// <summary>
    /// Raised by TryClearAll; queued records carrying an older value are skipped when the worker
    /// commits.
    /// </summary>
    private static int _generation;

    /// <summary>
    /// Set under Sync when the last load could not read an existing file, so callers do not save
    /// over it.
    /// </summary>
    private static bool _dataLoadFailed;
    /// <summary>
    /// Same meaning as _dataLoadFailed, but for the ignore-rules file.
    /// </summary>
    private static bool _ignoreLoadFailed;

    private const int MaxEntries = 10000;
    private const int MaxIgnoreRules = 5000;
    private const long MaxDataFileBytes = 32L * 1024 * 1024;
    private const long MaxIgnoreFileBytes = 2L * 1024 * 1024;
    /// <summary>
    /// Read from settings on every use, so a changed retention period applies at the next prune.
    /// </summary>
    private static TimeSpan MaxAge => TimeSpan.FromDays(AppSettings.Instance.LinkLibraryRetentionDays);
    private static string DataPath => Path.Combine(AppProfilePaths.RootPath, "link-library.json");
    private static string IgnorePath => Path.Combine(AppProfilePaths.RootPath, "link-library-ignores.json");

    /// <summary>
    /// Called for each displayed line. Filters in order on shutdown, message kind, buffer kind and
    /// a substring check, then queues a snapshot and makes sure the worker is running.
    /// </summary>
    public static void Record(BufferViewModel buffer, MessageLine line)
    {
        if (Volatile.Read(ref _shutdownRequested) != 0)
            return;

        // Only durable message text belongs in the Link Library.
        if (line.IsHistorical || line.Kind is not (MessageKind.Normal or MessageKind.Action or MessageKind.Notice))
            return;

        if (buffer.Kind is not (BufferKind.Channel or BufferKind.Query))
            return;

        // The IndexOf checks are only a cheap pre-filter; a line that passes may still yield no
        // URL once the worker runs the regex.
        var text = line.Text ?? "";
        if (text.IndexOf("https://", StringComparison.OrdinalIgnoreCase) < 0 &&
            text.IndexOf("http://", StringComparison.OrdinalIgnoreCase) < 0)
            return;

        // The count is raised before the enqueue, so it is never lower than the real queue length
        // when the bound below reads it.
        Interlocked.Increment(ref _pendingRecordCount);
        PendingRecords.Enqueue(new PendingLinkRecord(
            line.Timestamp,
            buffer.Network.Profile.Name,
            buffer.Network.Profile.Host,
            buffer.Name,
            line.Sender ?? "",
            text,
            Volatile.Read(ref _generation)));

        // Bound the hostile/never-draining path as well. When the worker is unavailable we keep
        // memory finite by dropping the oldest candidates and reporting the count once.
        while (Volatile.Read(ref _pendingRecordCount) > MaxPendingRecords && PendingRecords.TryDequeue(out _))
        {
            // TryDequeue takes from the head, so the oldest candidates go first; with 20,005
            // counted, five are dropped and the count returns to 20,000.
            Interlocked.Decrement(ref _pendingRecordCount);
            Interlocked.Increment(ref _droppedPendingRecords);
        }

        EnsureWorkerRunning();
    }

    /// <summary>
    /// CompareExchange moves the flag from 0 to 1 for exactly one caller; every other caller
    /// returns and relies on the worker already running.
    /// </summary>
    private static void EnsureWorkerRunning()
    {
        if (Interlocked.CompareExchange(ref _workerRunning, 1, 0) != 0)
            return;

        // The task is handed to TaskReliability.Observe together with a label.
        TaskReliability.Observe(Task.Run(DrainPendingRecordsAsync), "Link Library worker loop");
    }

    /// <summary>
    /// Runs until a round finds the queue empty, handling up to 128 records per round; the finally
    /// block clears the running flag however the loop ends.
    /// </summary>
    private static async Task DrainPendingRecordsAsync()
    {
        try
        {
            // Drops are reported once per worker run, at its start, and the counter is reset in
            // the same step.
            var dropped = Interlocked.Exchange(ref _droppedPendingRecords, 0);
            if (dropped > 0)
            {
                ErrorLogService.Write(
                    "Link Library worker",
                    new IOException($"Dropped {dropped:N0} queued link candidates after the pending queue exceeded {MaxPendingRecords:N0} entries."));
            }

            while (true)
            {
                // A short timer gives History batches a chance to arrive before the first commit,
                // without keeping the window open after idle traffic.
                await Task.Delay(20).ConfigureAwait(false);

                // Capping each round at 128 records bounds every lock hold and file write; a
                // larger backlog takes several rounds, each after its own 20 ms wait.
                var batch = new List<PendingLinkRecord>(capacity: 128);

                while (batch.Count < 128 && PendingRecords.TryDequeue(out var item))
                {
                    Interlocked.Decrement(ref _pendingRecordCount);
                    batch.Add(item);
                }

                // An empty round ends the worker; the finally block picks up records that arrive
                // after this check.
                if (batch.Count == 0)
                    break;

                var candidates = new List<(PendingLinkRecord Record, string Url, Uri Uri)>();

                foreach (var item in batch)
                {
                    var plain = MircTextFormatter.StripFormatting(item.Text);

                    foreach (Match match in UrlRegex.Matches(plain))
                    {
                        var rawUrl = TrimUrlPunctuation(match.Value);

                        // Matches that do not parse as absolute URIs, or whose parsed scheme is
                        // not http or https, are discarded.
                        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri))
                            continue;

                        if (uri.Scheme != Uri.UriSchemeHttp &&
                            uri.Scheme != Uri.UriSchemeHttps)
                            continue;

                        candidates.Add((item, rawUrl, uri));
                    }
                }

                if (candidates.Count > 0)
                {
                    // Up to three attempts, waiting 100 ms after the first failure and 200 ms
                    // after the second; the error from the last attempt is logged if all three
                    // fail.
                    Exception? lastSaveError = null;
                    var persisted = false;

                    // The database file is a read-modify-write operation. Keep exceptions
                    // outside of the lock so a moment of AV or shell-indexer interference
                    // cannot leave this static lock abandoned.
                    for (var attempt = 0; attempt < 3 && !persisted; attempt++)
                    {
                        try
                        {
                            lock (Sync)
                            {
                                var entries = LoadUnlocked();
                                // A read error other than corruption or oversize throws here, so
                                // the batch is retried instead of replacing an unreadable file
                                // with only the new links.
                                if (_dataLoadFailed)
                                    throw new IOException("The Link Library file could not be read.");
                                var ignores = LoadIgnoresUnlocked();
                                var changed = false;

                                foreach (var candidate in candidates)
                                {
                                    var item = candidate.Record;
                                    // Skips records queued before a TryClearAll, so a cleared
                                    // library is not refilled by links that were already waiting.
                                    if (item.Generation != Volatile.Read(ref _generation))
                                        continue;
                                    if (IsIgnored(item.NetworkHost, item.BufferName, item.Nick, candidate.Url, candidate.Uri, ignores))
                                        continue;

                                    // A candidate is a duplicate when network name, host, buffer,
                                    // nick and URL match ignoring case and the timestamps are at
                                    // most 3 seconds apart: an entry at 12:00:00 blocks a
                                    // candidate at 12:00:02 but not one at 12:00:04. Links added
                                    // earlier in this batch count too, since they are already in
                                    // entries.
                                    var duplicate = entries.Any(entry =>
                                        string.Equals(entry.NetworkName, item.NetworkName, StringComparison.OrdinalIgnoreCase) &&
                                        string.Equals(entry.NetworkHost, item.NetworkHost, StringComparison.OrdinalIgnoreCase) &&
                                        string.Equals(entry.BufferName, item.BufferName, StringComparison.OrdinalIgnoreCase) &&
                                        string.Equals(entry.Nick, item.Nick, StringComparison.OrdinalIgnoreCase) &&
                                        string.Equals(entry.Url, candidate.Url, StringComparison.OrdinalIgnoreCase) &&
                                        Math.Abs((entry.Timestamp - item.Timestamp).TotalSeconds) <= 3);

                                    if (duplicate)
                                        continue;

                                    entries.Add(new LinkLibraryEntry
                                    {
                                        Timestamp = item.Timestamp,
                                        NetworkName = item.NetworkName,
                                        NetworkHost = item.NetworkHost,
                                        BufferName = item.BufferName,
                                        Nick = item.Nick,
                                        Url = candidate.Url,
                                        Type = Classify(candidate.Uri)
                                    });
                                    changed = true;
                                }

                                // Prune during the same write.
                                if (Prune(entries))
                                    changed = true;

                                // A batch that added and pruned nothing counts as persisted
                                // without writing the file.
                                persisted = !changed || SaveUnlocked(entries);
                                if (!persisted)
                                    lastSaveError = new IOException("The Link Library batch could not be saved.");
                            }
                        }
                        catch (Exception ex)
                        {
                            lastSaveError = ex;
                        }

                        // The wait runs after the lock is released, since await cannot appear
                        // inside a lock statement.
                        if (!persisted && attempt < 2)
                            await Task.Delay(100 * (attempt + 1)).ConfigureAwait(false);
                    }

                    if (!persisted)
                    {
                        ErrorLogService.Write("Link Library background worker", lastSaveError ??
                            new IOException("The Link Library batch could not be persisted."));
                        lastSaveError = null;
                    }
                }
            }
        }
        finally
        {
            // The flag is cleared before the queue is checked, so a record enqueued after the last
            // empty dequeue is picked up either by its producer's EnsureWorkerRunning call or by
            // this re-check.
            Interlocked.Exchange(ref _workerRunning, 0);

            // Records can arrive while the worker is exiting. Re-check once after the worker is
            // idle and avoid spawning a second run when a producer already won that transition.
            if (!PendingRecords.IsEmpty)
                EnsureWorkerRunning();
        }
    }

    /// <summary>
    /// After this, Record and every editing method return early; ReadAll, ReadIgnores, PruneNow and
    /// FlushPendingRecords keep working.
    /// </summary>
    public static void PrepareForShutdown()
    {
        // Stop accepting new requests immediately.
        Interlocked.Exchange(ref _shutdownRequested, 1);
    }

    /// <summary>
    /// Blocks the caller, polling every 10 ms, until the queue is empty and no worker runs or the
    /// timeout passes, and returns whether that state was reached. A zero or negative timeout only
    /// reports the current state and starts no worker. Since Record stops enqueuing after
    /// PrepareForShutdown, a flush after it drains a queue that no longer grows.
    /// </summary>
    public static bool FlushPendingRecords(TimeSpan timeout)
    {
        if (timeout <= TimeSpan.Zero)
            return PendingRecords.IsEmpty && Volatile.Read(ref _workerRunning) == 0;

        EnsureWorkerRunning();

        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (PendingRecords.IsEmpty && Volatile.Read(ref _workerRunning) == 0)
                return true;

            Thread.Sleep(10);
        }

        return PendingRecords.IsEmpty && Volatile.Read(ref _workerRunning) == 0;
    }

    public static List<LinkLibraryEntry> ReadAll()
    {
        return ReadAll(CancellationToken.None);
    }

    /// <summary>
    /// Cancellation is checked before taking the lock and between each step inside it, so a
    /// cancelled call throws instead of returning. Entries come back newest first.
    /// </summary>
    public static List<LinkLibraryEntry> ReadAll(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (Sync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entries = LoadUnlocked();

            cancellationToken.ThrowIfCancellationRequested();
            if (Prune(entries))
                SaveUnlocked(entries);

            cancellationToken.ThrowIfCancellationRequested();
            return entries.OrderByDescending(e => e.Timestamp).ToList();
        }
    }

    /// <summary>
    /// Returns false during shutdown, when no entry has the id, or when the save fails.
    /// </summary>
    public static bool SetBookmarked(Guid id, bool value)
    {
        if (Volatile.Read(ref _shutdownRequested) != 0)
            return false;

        lock (Sync)
        {
            var entries = LoadUnlocked();
            var entry = entries.FirstOrDefault(e => e.Id == id);

            if (entry == null)
                return false;

            entry.Bookmarked = value;
            return SaveUnlocked(entries);
        }
    }

    public static void PruneNow()
    {
        lock (Sync)
        {
            var entries = LoadUnlocked();

            if (Prune(entries))
                SaveUnlocked(entries);
        }
    }

    public static void ClearAll()
    {
        TryClearAll();
    }

    /// <summary>
    /// Raising the generation before emptying the queue means a record the worker has already
    /// dequeued is still skipped at commit time. Returns true only if the data file is gone
    /// afterwards; ignore rules are kept.
    /// </summary>
    public static bool TryClearAll()
    {
        if (Volatile.Read(ref _shutdownRequested) != 0)
            return false;

        Interlocked.Increment(ref _generation);
        while (PendingRecords.TryDequeue(out _))
            Interlocked.Decrement(ref _pendingRecordCount);

        lock (Sync)
        {
            try
            {
                JsonFileSafety.DeleteWithRetry(DataPath);
                return !File.Exists(DataPath);
            }
            catch (Exception ex)
            {
                ErrorLogService.Write("Link Library clear", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Returns false without writing when no entry has the id.
    /// </summary>
    public static bool Remove(Guid id)
    {
        if (Volatile.Read(ref _shutdownRequested) != 0)
            return false;

        lock (Sync)
        {
            var entries = LoadUnlocked();

            if (entries.RemoveAll(e => e.Id == id) == 0)
                return false;

            return SaveUnlocked(entries);
        }
    }

    /// <summary>
    /// Sorted by kind name, then by value ignoring case.
    /// </summary>
    public static List<LinkLibraryIgnoreRule> ReadIgnores()
    {
        lock (Sync)
        {
            return LoadIgnoresUnlocked()
                .OrderBy(r => r.Kind)
                .ThenBy(r => r.Value, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    public static bool RemoveIgnore(Guid id)
    {
        if (Volatile.Read(ref _shutdownRequested) != 0)
            return false;

        lock (Sync)
        {
            var rules = LoadIgnoresUnlocked();

            if (rules.RemoveAll(r => r.Id == id) == 0)
                return false;

            return SaveIgnoresUnlocked(rules);
        }
    }

    /// <summary>
    /// Each Ignore method builds one rule from normalized values and passes it to
    /// AddIgnoreAndPurge, which stores it and removes the library entries it matches.
    /// </summary>
    public static LinkLibraryIgnoreResult IgnoreExactUrl(string url)
    {
        return AddIgnoreAndPurge(new LinkLibraryIgnoreRule
        {
            Kind = nameof(LinkLibraryIgnoreKind.ExactUrl),
            Value = NormalizeUrl(url)
        });
    }

    public static LinkLibraryIgnoreResult IgnoreDomain(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return new LinkLibraryIgnoreResult(false, false, 0, url);

        var domain = NormalizeDomain(uri.Host);

        return AddIgnoreAndPurge(new LinkLibraryIgnoreRule
        {
            Kind = nameof(LinkLibraryIgnoreKind.Domain),
            Value = domain
        });
    }

    /// <summary>
    /// Nick rules are scoped to one network host, so the same nick on another network is still
    /// recorded.
    /// </summary>
    public static LinkLibraryIgnoreResult IgnoreNick(string networkHost, string nick)
    {
        return AddIgnoreAndPurge(new LinkLibraryIgnoreRule
        {
            Kind = nameof(LinkLibraryIgnoreKind.Nick),
            Value = nick.Trim(),
            NetworkHost = networkHost.Trim()
        });
    }

    /// <summary>
    /// Scoped by network host and buffer name, so the same URL posted elsewhere is still recorded.
    /// </summary>
    public static LinkLibraryIgnoreResult IgnoreUrlInChannel(string networkHost, string bufferName, string url)
    {
        return AddIgnoreAndPurge(new LinkLibraryIgnoreRule
        {
            Kind = nameof(LinkLibraryIgnoreKind.ChannelUrl),
            Value = NormalizeUrl(url),
            NetworkHost = networkHost.Trim(),
            BufferName = bufferName.Trim()
        });
    }

    /// <summary>
    /// Stores the rule unless an equivalent one exists, then removes every existing entry it
    /// matches. An ignore-file read error, the 5,000-rule limit or a failed rule save returns a
    /// failed result without touching the library. Otherwise the result reports success, whether
    /// the library save worked (true when nothing was removed), the number removed and the rule
    /// value.
    /// </summary>
    private static LinkLibraryIgnoreResult AddIgnoreAndPurge(LinkLibraryIgnoreRule rule)
    {
        if (Volatile.Read(ref _shutdownRequested) != 0)
            return new LinkLibraryIgnoreResult(false, false, 0, rule.Value);

        lock (Sync)
        {
            var ignores = LoadIgnoresUnlocked();
            if (_ignoreLoadFailed)
                return new LinkLibraryIgnoreResult(false, false, 0, rule.Value);

            // An equivalent existing rule is not added again, but the purge below still runs.
            if (!ignores.Any(r => SameIgnoreRule(r, rule)))
            {
                if (ignores.Count >= MaxIgnoreRules)
                {
                    ErrorLogService.Write("Link Library ignore", new InvalidOperationException(
                        $"The ignored-link list reached its {MaxIgnoreRules:N0}-rule safety limit."));
                    return new LinkLibraryIgnoreResult(false, false, 0, rule.Value);
                }

                ignores.Add(rule);
                if (!SaveIgnoresUnlocked(ignores))
                    return new LinkLibraryIgnoreResult(false, false, 0, rule.Value);
            }

            var entries = LoadUnlocked();
            var removed = entries.RemoveAll(e => RuleMatchesEntry(rule, e));
            var saved = removed == 0 || SaveUnlocked(entries);
            return new LinkLibraryIgnoreResult(true, saved, removed, rule.Value);
        }
    }

    /// <summary>
    /// Rules are equal when kind, value, host and buffer all match ignoring case; a null field
    /// equals only another null.
    /// </summary>
    private static bool SameIgnoreRule(LinkLibraryIgnoreRule a, LinkLibraryIgnoreRule b)
    {
        return string.Equals(a.Kind, b.Kind, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(a.Value, b.Value, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(a.NetworkHost, b.NetworkHost, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(a.BufferName, b.BufferName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stored entries whose URL no longer parses never match, so a purge keeps them.
    /// </summary>
    private static bool RuleMatchesEntry(LinkLibraryIgnoreRule rule, LinkLibraryEntry entry)
    {
        if (!Uri.TryCreate(entry.Url, UriKind.Absolute, out var uri))
            return false;

        return IsIgnoredByRule(entry.NetworkHost, entry.BufferName, entry.Nick, entry.Url, uri, rule);
    }

    private static bool IsIgnored(
        string networkHost,
        string bufferName,
        string nick,
        string url,
        Uri uri,
        List<LinkLibraryIgnoreRule> rules)
    {
        return rules.Any(rule => IsIgnoredByRule(networkHost, bufferName, nick, url, uri, rule));
    }

    private static bool IsIgnoredByRule(
        string networkHost,
        string bufferName,
        string nick,
        string url,
        Uri uri,
        LinkLibraryIgnoreRule rule)
    {
        // Kinds are compared with the enum names the Ignore methods store, and any other kind
        // matches nothing. Domain rules cover subdomains: 'example.com' matches 'cdn.example.com'
        // but not 'badexample.com'.
        return rule.Kind switch
        {
            nameof(LinkLibraryIgnoreKind.ExactUrl) =>
                string.Equals(NormalizeUrl(url), rule.Value, StringComparison.OrdinalIgnoreCase),

            nameof(LinkLibraryIgnoreKind.Domain) =>
                NormalizeDomain(uri.Host).Equals(rule.Value, StringComparison.OrdinalIgnoreCase) ||
                NormalizeDomain(uri.Host).EndsWith("." + rule.Value, StringComparison.OrdinalIgnoreCase),

            nameof(LinkLibraryIgnoreKind.Nick) =>
                string.Equals(networkHost, rule.NetworkHost, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(nick, rule.Value, StringComparison.OrdinalIgnoreCase),

            nameof(LinkLibraryIgnoreKind.ChannelUrl) =>
                string.Equals(networkHost, rule.NetworkHost, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(bufferName, rule.BufferName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(NormalizeUrl(url), rule.Value, StringComparison.OrdinalIgnoreCase),

            _ => false
        };
    }

    /// <summary>
    /// Only trims; the comparisons ignore case, so URLs that differ only in case, even in the path,
    /// count as the same.
    /// </summary>
    private static string NormalizeUrl(string url)
    {
        return (url ?? "").Trim();
    }

    private static string NormalizeDomain(string host)
    {
        var value = (host ?? "").Trim().TrimEnd('.').ToLowerInvariant();

        if (value.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            value = value[4..];

        return value;
    }

    /// <summary>
    /// Corrupt JSON and oversized files return an empty list with the failure flag clear; any other
    /// error, such as an I/O failure, sets the flag so callers can refuse to save over the file.
    /// </summary>
    private static List<LinkLibraryIgnoreRule> LoadIgnoresUnlocked()
    {
        _ignoreLoadFailed = false;
        try
        {
            if (!File.Exists(IgnorePath))
                return new List<LinkLibraryIgnoreRule>();
            if (new FileInfo(IgnorePath).Length > MaxIgnoreFileBytes)
                throw new InvalidDataException($"Ignored Links data exceeded the {MaxIgnoreFileBytes / (1024 * 1024)} MB safety limit.");

            return JsonSerializer.Deserialize<List<LinkLibraryIgnoreRule>>(
                       JsonFileSafety.ReadAllTextWithRetryBounded(IgnorePath, MaxIgnoreFileBytes)) ??
                   new List<LinkLibraryIgnoreRule>();
        }
        catch (JsonException ex)
        {
            // The damaged file is passed to PreserveCorruptFile, and the log names the kept copy
            // when one is returned.
            var preserved = JsonFileSafety.PreserveCorruptFile(IgnorePath);
            ErrorLogService.Write("Link Library ignores load", new InvalidDataException(
                preserved == null
                    ? "The ignored-link file could not be read."
                    : $"The ignored-link file was damaged and preserved as '{preserved}'.",
                ex));
            return new List<LinkLibraryIgnoreRule>();
        }
        catch (Exception ex)
        {
            _ignoreLoadFailed = ex is not InvalidDataException;
            ErrorLogService.Write("Link Library ignores load", ex);
            return new List<LinkLibraryIgnoreRule>();
        }
    }

    private static bool SaveIgnoresUnlocked(List<LinkLibraryIgnoreRule> rules)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IgnorePath)!);
            JsonFileSafety.WriteAllTextAtomic(IgnorePath, JsonSerializer.Serialize(rules, JsonOptions));
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Link Library ignores save", ex);
            return false;
        }
    }

    /// <summary>
    /// Handles errors the same way as LoadIgnoresUnlocked. A successful load is also pruned and
    /// written back when pruning changed anything, so callers get pruned data.
    /// </summary>
    private static List<LinkLibraryEntry> LoadUnlocked()
    {
        _dataLoadFailed = false;
        try
        {
            if (!File.Exists(DataPath))
                return new List<LinkLibraryEntry>();
            if (new FileInfo(DataPath).Length > MaxDataFileBytes)
                throw new InvalidDataException($"Link Library data exceeded the {MaxDataFileBytes / (1024 * 1024)} MB safety limit.");

            var list = JsonSerializer.Deserialize<List<LinkLibraryEntry>>(
                           JsonFileSafety.ReadAllTextWithRetryBounded(DataPath, MaxDataFileBytes)) ??
                       new List<LinkLibraryEntry>();

            if (Prune(list))
                SaveUnlocked(list);

            return list;
        }
        catch (JsonException ex)
        {
            var preserved = JsonFileSafety.PreserveCorruptFile(DataPath);
            ErrorLogService.Write("Link Library load", new InvalidDataException(
                preserved == null
                    ? "The Link Library file could not be read."
                    : $"The Link Library file was damaged and preserved as '{preserved}'.",
                ex));
            return new List<LinkLibraryEntry>();
        }
        catch (Exception ex)
        {
            _dataLoadFailed = ex is not InvalidDataException;
            ErrorLogService.Write("Link Library load", ex);
            return new List<LinkLibraryEntry>();
        }
    }

    private static bool SaveUnlocked(List<LinkLibraryEntry> entries)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DataPath)!);

            JsonFileSafety.WriteAllTextAtomic(DataPath, JsonSerializer.Serialize(entries, JsonOptions));
            return true;
        }
        catch (Exception ex)
        {
            // An incomplete or failed Link Library write must not look like a completed removal,
            // bookmark change, clear or prune.
            ErrorLogService.Write("Link Library save", ex);
            return false;
        }
    }

    /// <summary>
    /// Removes unbookmarked entries older than the retention period. Above 10,000 entries it keeps
    /// bookmarked ones first, then the newest, and restores oldest-first order. For example, 10,050
    /// entries with 20 bookmarked keep those 20 plus the 9,980 newest others. Returns whether
    /// anything changed.
    /// </summary>
    private static bool Prune(List<LinkLibraryEntry> entries)
    {
        var changed = false;

        var cutoff = DateTimeOffset.Now - MaxAge;

        if (entries.RemoveAll(e => !e.Bookmarked && e.Timestamp < cutoff) > 0)
            changed = true;

        if (entries.Count > MaxEntries)
        {
            var keep = entries
                .OrderByDescending(e => e.Bookmarked)
                .ThenByDescending(e => e.Timestamp)
                .Take(MaxEntries)
                .OrderBy(e => e.Timestamp)
                .ToList();

            entries.Clear();
            entries.AddRange(keep);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Strips every trailing run of these characters, so sentence punctuation and closing brackets
    /// after a link are dropped.
    /// </summary>
    private static string TrimUrlPunctuation(string url)
    {
        return url.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}');
    }

    /// <summary>
    /// Host checks come before path extensions, so an image on a YouTube host is classed as
    /// 'YouTube'. The first match wins, and anything unmatched is 'Website'.
    /// </summary>
    private static string Classify(Uri uri)
    {
        var host = uri.Host.ToLowerInvariant();
        var path = uri.AbsolutePath.ToLowerInvariant();

        if (host.Contains("youtube.com") || host == "youtu.be" || host.Contains("music.youtube.com"))
            return "YouTube";

        if (host.Contains("twitch.tv"))
            return "Twitch";

        if (host.Contains("soundcloud.com"))
            return "SoundCloud";

        if (host.Contains("spotify.com"))
            return "Spotify";

        // x.com is matched exactly or as a subdomain, because a plain Contains would also match
        // hosts such as 'box.com'.
        if (host == "x.com" || host.EndsWith(".x.com") || host.Contains("twitter.com"))
            return "Social";

        if (host.Contains("facebook.com") ||
            host.Contains("instagram.com") ||
            host.Contains("reddit.com") ||
            host.Contains("tiktok.com"))
            return "Social";

        // Extension checks use only the path, so a query string after the file name does not
        // prevent a match.
        if (Regex.IsMatch(path, @"\.(png|jpe?g|gif|webp|bmp|svg)$", RegexOptions.IgnoreCase))
            return "Image";

        if (Regex.IsMatch(path, @"\.(mp4|mkv|webm|mov|avi|mp3|flac|wav|ogg|m4a)$", RegexOptions.IgnoreCase))
            return "Media";

        if (Regex.IsMatch(path, @"\.(zip|7z|rar|exe|msi|pdf|docx?|xlsx?|pptx?)$", RegexOptions.IgnoreCase))
            return "Download";

        return "Website";
    }
}
