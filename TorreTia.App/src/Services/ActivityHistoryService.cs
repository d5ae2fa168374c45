/*
 * Keeps a persistent, size- and age-bounded log of chat activity per network and buffer, stored as
 * one JSON object per line in the profile folder and mirrored in an in-memory cache that every
 * query reads. Record only queues a raw entry and starts a single background loop, which batches
 * entries, strips formatting, appends them to the file under WriteLock, adds them to the cache and
 * then notifies EntryRecorded subscribers. The cache is loaded lazily from the file on first use.
 * Clearing waits for the queue to drain, rewrites or deletes the file, and records cutoff times
 * that GetClearCutoff reports. When both locks are needed, WriteLock is always taken before
 * CacheLock.
 */
using System.IO;
using System.Text.Json;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

public static class ActivityHistoryService
{
    /// <summary>
    /// Serializes every file access: appends, prunes, rewrites, deletes and the initial load.
    /// </summary>
    private static readonly object WriteLock = new();
    /// <summary>
    /// Entries accepted by Record but not yet written; only the writer loop and the overflow trim
    /// in Record remove items.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentQueue<PendingActivityHistoryEntry> PendingWrites = new();
    private static int _writerRunning;
    /// <summary>
    /// Interlocked count that mirrors the queue length. It is raised before the enqueue and lowered
    /// after each dequeue, so it can briefly run ahead of the real length.
    /// </summary>
    private static int _pendingWriteCount;
    private const int MaxPendingWrites = 75_000;
    /// <summary>
    /// Entries discarded because of overflow since the last report; the writer loop swaps it to
    /// zero when it logs the count.
    /// </summary>
    private static long _droppedPendingWrites;
    private static int _shutdownRequested;
    private const int MaxEntries = 100_000;
    private static readonly object CacheLock = new();
    /// <summary>
    /// In-memory copy of the history in append order, which the read methods treat as oldest at
    /// index 0 and newest at the end. Guarded by CacheLock.
    /// </summary>
    private static readonly List<ActivityHistoryEntry> Cache = [];
    /// <summary>
    /// PruneCacheLocked skips its work until this time, unless the cache is over MaxEntries.
    /// </summary>
    private static DateTimeOffset _nextCachePruneAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Time of the last full clear; MinValue until one happens.
    /// </summary>
    private static DateTimeOffset _allClearCutoff = DateTimeOffset.MinValue;
    /// <summary>
    /// Per-buffer clear times keyed by BufferKey; a full clear empties it because _allClearCutoff
    /// then covers every buffer.
    /// </summary>
    private static readonly Dictionary<string, DateTimeOffset> BufferClearCutoffs = new(StringComparer.OrdinalIgnoreCase);
    private const int PruneEveryWrites = 5000;
    /// <summary>
    /// False until the first file prune of this process, so the first batch written always prunes
    /// the file beforehand.
    /// </summary>
    private static bool _prunedThisRun;
    private static bool _cacheLoaded;
    private static int _writesSincePrune;
    private const int MaxBufferClearCutoffs = 4096;

    /// <summary>
    /// Read on each use, so a change to the retention setting applies at the next load or prune.
    /// </summary>
    private static TimeSpan MaxAge => TimeSpan.FromDays(AppSettings.Instance.ActivityHistoryRetentionDays);

    public static event Action<ActivityHistoryEntry>? EntryRecorded;
    public static event Action<string?, string?, string?>? HistoryCleared;

    private static string FilePath => Path.Combine(AppProfilePaths.RootPath, "activity-history.jsonl");

    /// <summary>
    /// Runs on the caller's thread and only enqueues. Lines are ignored after PrepareForShutdown,
    /// when historical without allowHistorical, or when they belong to a server buffer.
    /// </summary>
    public static void Record(BufferViewModel buffer, MessageLine line, bool allowHistorical = false)
    {
        if (Volatile.Read(ref _shutdownRequested) != 0) return;
        if (line.IsHistorical && !allowHistorical) return;
        if (buffer.Kind == BufferKind.Server) return;

        Interlocked.Increment(ref _pendingWriteCount);
        PendingWrites.Enqueue(new PendingActivityHistoryEntry(
            line.Timestamp,
            buffer.Network.Profile.Host,
            buffer.Network.Profile.Name,
            buffer.Name,
            line.Kind.ToString(),
            line.Sender,
            line.Text,
            line.SenderIdent ?? "",
            line.SenderHost ?? "",
            line.SenderAccount ?? ""));

        // When the backlog passes 75,000, the oldest queued entries are discarded one at a time
        // until it is back at the limit. The writer logs the number at the start of its next run.
        while (Volatile.Read(ref _pendingWriteCount) > MaxPendingWrites
            && PendingWrites.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _pendingWriteCount);
            Interlocked.Increment(ref _droppedPendingWrites);
        }
        // Called after every enqueue so a loop that has just exited still gets restarted.
        EnsureWriterRunning();
    }

    private static void EnsureWriterRunning()
    {
        // The 0→1 swap lets only one caller start the loop; every other caller returns, because
        // the running loop will reach their entry.
        if (Interlocked.CompareExchange(ref _writerRunning, 1, 0) != 0) return;
        TaskReliability.Observe(Task.Run(DrainPendingWritesAsync), "Activity History writer loop");
    }

    private static async Task DrainPendingWritesAsync()
    {
        try
        {
            // Checked once per loop run, so entries dropped while the loop is running are reported
            // only when the loop next starts.
            var dropped = Interlocked.Exchange(ref _droppedPendingWrites, 0);
            if (dropped > 0)
            {
                ErrorLogService.Write(
                    "Activity History background writer",
                    new IOException($"Dropped {dropped:N0} queued history entries after the pending queue exceeded {MaxPendingWrites:N0} entries."));
            }

            while (true)
            {
                // The short wait lets entries that arrive close together end up in one batch and
                // one file append.
                await Task.Delay(20).ConfigureAwait(false);

                var batch = new List<PendingActivityHistoryEntry>(128);
                while (batch.Count < 128 && PendingWrites.TryDequeue(out var pending))
                {
                    Interlocked.Decrement(ref _pendingWriteCount);
                    batch.Add(pending);
                }

                // The loop exits only once the queue has been seen empty; the finally block then
                // handles entries that arrive after this check.
                if (batch.Count == 0) break;

                // Formatting codes are stripped here on the background thread, so both the file
                // and the cache hold plain text.
                var entries = batch.Select(entry => new ActivityHistoryEntry(
                    entry.Timestamp,
                    entry.NetworkHost,
                    entry.NetworkName,
                    entry.Buffer,
                    entry.Kind,
                    entry.Sender,
                    MircTextFormatter.StripFormatting(entry.RawText),
                    entry.Ident,
                    entry.Host,
                    entry.Account)).ToList();

                try
                {
                    var path = FilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    lock (WriteLock)
                    {
                        // The file is pruned before the first append of each run, then again once
                        // 5,000 entries have been written since the last prune.
                        if (!_prunedThisRun || _writesSincePrune >= PruneEveryWrites)
                        {
                            _prunedThisRun = true;
                            _writesSincePrune = 0;
                            PruneLocked(path);
                        }

                        // The batch is appended as one block, one serialized entry per line,
                        // ending in a newline so the next append starts a new line.
                        JsonFileSafety.AppendAllTextWithRetry(path,
                            string.Join(Environment.NewLine, entries.Select(entry => JsonSerializer.Serialize(entry))) + Environment.NewLine);
                        _writesSincePrune += entries.Count;
                        // Done inside WriteLock so a concurrent cache load cannot read the file
                        // between the append and this cache update and end up with the entries
                        // twice.
                        AddWrittenEntriesToCache(entries);
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogService.Write("Activity History background writer", ex);
                    // A failed batch is logged and skipped. Its entries were already dequeued, so
                    // they are written neither to the file nor to the cache, and subscribers are
                    // not notified.
                    continue;
                }

                foreach (var entry in entries)
                {
                    // Each subscriber runs in its own try block, so one that throws still lets the
                    // others and later entries be notified.
                    var subscribers = EntryRecorded?.GetInvocationList();
                    if (subscribers is null) continue;
                    foreach (var subscriber in subscribers)
                    {
                        try
                        {
                            ((Action<ActivityHistoryEntry>)subscriber).Invoke(entry);
                        }
                        catch (Exception ex)
                        {
                            ErrorLogService.Write("Activity History EntryRecorded subscriber", ex);
                        }
                    }
                }
            }
        }
        finally
        {
            // The flag is cleared before the queue is checked again. An entry enqueued between the
            // final empty dequeue and this reset would otherwise wait until the next Record call.
            Interlocked.Exchange(ref _writerRunning, 0);
            if (!PendingWrites.IsEmpty)
            {
                EnsureWriterRunning();
            }
        }
    }

    /// <summary>
    /// Only stops new entries from being accepted. Entries already queued are still written unless
    /// FlushPendingWrites is used to wait for them.
    /// </summary>
    public static void PrepareForShutdown()
    {
        Interlocked.Exchange(ref _shutdownRequested, 1);
    }

    /// <summary>
    /// Waits, polling every 10 ms, until the queue is empty and no writer loop is running. It
    /// returns false on timeout. Because the loop waits 20 ms before each batch, even an empty
    /// queue takes at least one such wait. A zero or negative timeout only reports the current
    /// state.
    /// </summary>
    public static bool FlushPendingWrites(TimeSpan timeout)
    {
        if (timeout <= TimeSpan.Zero) return PendingWrites.IsEmpty && Volatile.Read(ref _writerRunning) == 0;
        EnsureWriterRunning();
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (PendingWrites.IsEmpty && Volatile.Read(ref _writerRunning) == 0) return true;
            Thread.Sleep(10);
        }
        return PendingWrites.IsEmpty && Volatile.Read(ref _writerRunning) == 0;
    }

    /// <summary>
    /// Scans the cache from newest to oldest and collects up to max matches, then reverses them so
    /// the result is oldest first. A max of 0 or less is treated as 1.
    /// </summary>
    public static List<ActivityHistoryEntry> ReadForBuffer(
        string networkName,
        string networkHost,
        string buffer,
        int max = 5000,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureCacheLoaded();
        var take = Math.Max(1, max);
        lock (CacheLock)
        {
            PruneCacheLocked();
            var selected = new List<ActivityHistoryEntry>(Math.Min(take, Cache.Count));
            for (var i = Cache.Count - 1; i >= 0 && selected.Count < take; i--)
            {
                // Cancellation is checked only when the index is a multiple of 128, which keeps
                // the check off most iterations of a long scan.
                if ((i & 127) == 0) cancellationToken.ThrowIfCancellationRequested();
                var entry = Cache[i];
                if (!SameNetwork(entry, networkName, networkHost)) continue;
                if (!entry.Buffer.Equals(buffer, StringComparison.OrdinalIgnoreCase)) continue;
                selected.Add(entry);
            }
            cancellationToken.ThrowIfCancellationRequested();
            selected.Reverse();
            return selected;
        }
    }

    /// <summary>
    /// Used to page backwards: it returns up to max entries strictly older than before, oldest
    /// first. Entries whose timestamp equals before are left out, so they are not repeated from the
    /// previous page.
    /// </summary>
    public static List<ActivityHistoryEntry> ReadForBufferBefore(
        string networkName,
        string networkHost,
        string buffer,
        DateTimeOffset before,
        int max = 400,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureCacheLoaded();
        var take = Math.Max(1, max);
        lock (CacheLock)
        {
            PruneCacheLocked();
            // The initial capacity is capped at 400 because max can be much larger than the usual
            // page.
            var selected = new List<ActivityHistoryEntry>(Math.Min(take, 400));
            for (var i = Cache.Count - 1; i >= 0 && selected.Count < take; i--)
            {
                if ((i & 127) == 0) cancellationToken.ThrowIfCancellationRequested();
                var entry = Cache[i];
                if (entry.Timestamp >= before) continue;
                if (!SameNetwork(entry, networkName, networkHost)) continue;
                if (!entry.Buffer.Equals(buffer, StringComparison.OrdinalIgnoreCase)) continue;
                selected.Add(entry);
            }
            selected.Reverse();
            return selected;
        }
    }

    /// <summary>
    /// Scans the whole cache under the lock with the same filter as ReadForBufferBefore, so the
    /// count matches what repeated paging would return.
    /// </summary>
    public static int CountForBufferBefore(string networkName, string networkHost, string buffer, DateTimeOffset before, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureCacheLoaded();
        lock (CacheLock)
        {
            PruneCacheLocked();
            var count = 0;
            for (var i = Cache.Count - 1; i >= 0; i--)
            {
                if ((i & 127) == 0) cancellationToken.ThrowIfCancellationRequested();
                var entry = Cache[i];
                if (entry.Timestamp >= before) continue;
                if (!SameNetwork(entry, networkName, networkHost)) continue;
                if (!entry.Buffer.Equals(buffer, StringComparison.OrdinalIgnoreCase)) continue;
                count++;
            }
            return count;
        }
    }

    /// <summary>
    /// Unlike the buffer reads, the result stays in newest-first order.
    /// </summary>
    public static List<ActivityHistoryEntry> ReadForNick(string networkName, string networkHost, string nick, int max = 500)
    {
        EnsureCacheLoaded();
        var take = Math.Max(1, max);
        lock (CacheLock)
        {
            PruneCacheLocked();
            var selected = new List<ActivityHistoryEntry>(Math.Min(take, Cache.Count));
            for (var i = Cache.Count - 1; i >= 0 && selected.Count < take; i--)
            {
                var entry = Cache[i];
                if (!SameNetwork(entry, networkName, networkHost)) continue;
                // Matches entries the nick sent, plus join, part, quit, nick, mode and
                // alias-tracker lines whose text mentions the nick; see IsAboutNick.
                if (!IsAboutNick(entry, nick)) continue;
                selected.Add(entry);
            }
            return selected;
        }
    }

    public static List<ActivityHistoryEntry> ReadAllForNetwork(string networkName, string networkHost)
    {
        EnsureCacheLoaded();
        lock (CacheLock)
        {
            PruneCacheLocked();
            return Cache.Where(e => SameNetwork(e, networkName, networkHost)).ToList();
        }
    }

    /// <summary>
    /// Returns up to max matching entries, newest first. The predicate runs under CacheLock, so the
    /// background writer cannot update the cache until the scan ends.
    /// </summary>
    public static List<ActivityHistoryEntry> ReadNewestMatching(
        int max,
        Func<ActivityHistoryEntry, bool> predicate,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(predicate);
        EnsureCacheLoaded();
        var take = Math.Max(1, max);
        lock (CacheLock)
        {
            PruneCacheLocked();
            var selected = new List<ActivityHistoryEntry>(Math.Min(take, Cache.Count));
            for (var i = Cache.Count - 1; i >= 0 && selected.Count < take; i--)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var entry = Cache[i];
                if (predicate(entry)) selected.Add(entry);
            }
            return selected;
        }
    }

    /// <summary>
    /// Builds a window around center from two bounded heaps in one forward pass, so the cache is
    /// neither sorted nor searched for center first.
    /// </summary>
    public static List<ActivityHistoryEntry> ReadContext(
        string networkName,
        string networkHost,
        string buffer,
        DateTimeOffset center,
        int before = 40,
        int after = 40,
        CancellationToken cancellationToken = default)
    {
        EnsureCacheLoaded();
        var beforeCount = Math.Max(0, before);
        var afterCount = Math.Max(0, after);
        lock (CacheLock)
        {
            PruneCacheLocked();
            var beforeEntries = new PriorityQueue<ActivityHistoryEntry, long>();
            var afterEntries = new PriorityQueue<ActivityHistoryEntry, long>();
            foreach (var entry in Cache)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!SameNetwork(entry, networkName, networkHost)) continue;
                if (!entry.Buffer.Equals(buffer, StringComparison.OrdinalIgnoreCase)) continue;

                var ticks = entry.Timestamp.UtcDateTime.Ticks;
                // Entries exactly at center count as before. The before heap's lowest priority is
                // the oldest entry, so dropping it when the heap is over its limit keeps the
                // newest entries. With before=2 and times t1<t2<t3, t1 is dropped and t2, t3 are
                // kept.
                if (entry.Timestamp <= center)
                {
                    if (beforeCount == 0) continue;
                    beforeEntries.Enqueue(entry, ticks);
                    if (beforeEntries.Count > beforeCount) beforeEntries.Dequeue();
                }
                else
                {
                    if (afterCount == 0) continue;
                    // Negated ticks make the latest entry the lowest priority, so the after heap
                    // keeps the earliest entries past center.
                    afterEntries.Enqueue(entry, -ticks);
                    if (afterEntries.Count > afterCount) afterEntries.Dequeue();
                }
            }
            // The heaps' internal order is arbitrary, so the combined window is sorted by
            // timestamp before it is returned.
            return beforeEntries.UnorderedItems.Select(item => item.Element)
                .Concat(afterEntries.UnorderedItems.Select(item => item.Element))
                .OrderBy(e => e.Timestamp)
                .ToList();
        }
    }

    /// <summary>
    /// The visitor runs while CacheLock is held, so cache updates from the writer wait until the
    /// whole visit ends.
    /// </summary>
    public static void VisitAll(Action<ActivityHistoryEntry> visitor, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(visitor);
        EnsureCacheLoaded();
        lock (CacheLock)
        {
            PruneCacheLocked();
            foreach (var entry in Cache)
            {
                cancellationToken.ThrowIfCancellationRequested();
                visitor(entry);
            }
        }
    }

    /// <summary>
    /// Returns a copy sorted by timestamp, so callers can change it without touching the cache.
    /// </summary>
    public static List<ActivityHistoryEntry> ReadAll()
    {
        return ReadAllInternal().OrderBy(e => e.Timestamp).ToList();
    }

    /// <summary>
    /// Forces a file prune and restarts the 5,000-write count. The cache prune that follows still
    /// skips its work if it ran within the last minute and the cache is within MaxEntries.
    /// </summary>
    public static void PruneNow()
    {
        try
        {
            lock (WriteLock)
            {
                PruneLocked(FilePath);
                _prunedThisRun = true;
                _writesSincePrune = 0;
            }
            PruneCache();
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("ActivityHistoryService.PruneNow", ex);
        }
    }

    /// <summary>
    /// Discards the result of TryClearAll; failures are only logged.
    /// </summary>
    public static void ClearAll()
    {
        TryClearAll();
    }

    public static bool TryClearAll()
    {
        try
        {
            // The queue must drain first. Otherwise the writer could append entries after the
            // delete and bring cleared history back. If it does not drain within 1.5 s, nothing is
            // cleared.
            if (!FlushPendingWrites(TimeSpan.FromMilliseconds(1500)))
            {
                return false;
            }

            // Taken before the delete. Lines recorded after this point can still reach the
            // history, and consumers can compare against the cutoff through GetClearCutoff.
            var cutoff = DateTimeOffset.UtcNow;
            // Materialize any persisted prior-session history before publishing
            // the clear. Otherwise the first load after restart can resurrect
            // records that arrive after this cutoff.
            EnsureCacheLoaded();
            lock (WriteLock)
            {
                JsonFileSafety.DeleteWithRetry(FilePath);
                _prunedThisRun = true;
                _writesSincePrune = 0;
                lock (CacheLock)
                {
                    Cache.Clear();
                    // Marking the cache as loaded stops a later EnsureCacheLoaded from reading a
                    // file that another writer may have recreated.
                    _cacheLoaded = true;
                    _allClearCutoff = cutoff;
                    BufferClearCutoffs.Clear();
                }
            }
            // Null network, host and buffer in the event mean every buffer was cleared.
            EventReliability.Raise(HistoryCleared, null, null, null, "ActivityHistoryService.HistoryCleared");
            // Reports success only if the file is really gone after the delete with retries.
            return !File.Exists(FilePath);
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("ActivityHistoryService.ClearAll", ex);
            return false;
        }
    }

    /// <summary>
    /// Rewrites the file from the cache minus the target buffer. Entries present only in the file,
    /// such as ones beyond the cache cap, are therefore not kept. Returns false if the queue does
    /// not drain in 1.5 s or any step throws.
    /// </summary>
    public static bool ClearForBuffer(string networkName, string networkHost, string buffer)
    {
        try
        {
            if (!FlushPendingWrites(TimeSpan.FromMilliseconds(1500)))
            {
                return false;
            }
            EnsureCacheLoaded();
            var cutoff = DateTimeOffset.UtcNow;
            var key = BufferKey(networkName, networkHost, buffer);
            lock (WriteLock)
            {
                List<ActivityHistoryEntry> remaining;
                lock (CacheLock)
                {
                    remaining = Cache
                        .Where(e => !SameNetwork(e, networkName, networkHost) || !e.Buffer.Equals(buffer, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(e => e.Timestamp)
                        .ToList();
                }
                // When nothing is left the file is deleted, not written empty.
                if (remaining.Count == 0)
                {
                    JsonFileSafety.DeleteWithRetry(FilePath);
                }
                else
                {
                    JsonFileSafety.WriteAllLinesAtomic(FilePath, remaining.Select(entry => JsonSerializer.Serialize(entry)));
                }

                lock (CacheLock)
                {
                    Cache.Clear();
                    Cache.AddRange(remaining);
                    BufferClearCutoffs[key] = cutoff;
                    // Prevent unbounded growth of the cutoff map on very long-running sessions.
                    if (BufferClearCutoffs.Count > MaxBufferClearCutoffs)
                    {
                        // Once there are more than 4,096 cutoffs, the oldest are removed down to
                        // three quarters of the limit. At 4,097 cutoffs, 4097 − 4096 + 1024 =
                        // 1,025 are removed, leaving 3,072.
                        var toRemove = BufferClearCutoffs
                            .OrderBy(x => x.Value)
                            .Take(BufferClearCutoffs.Count - MaxBufferClearCutoffs + MaxBufferClearCutoffs / 4)
                            .Select(x => x.Key)
                            .ToList();
                        foreach (var k in toRemove)
                            BufferClearCutoffs.Remove(k);
                    }
                }
                // The file was just rewritten from pruned cache contents, so it counts as a fresh
                // prune.
                _prunedThisRun = true;
                _writesSincePrune = 0;
            }
            EventReliability.Raise(HistoryCleared, networkName, networkHost, buffer, "ActivityHistoryService.HistoryCleared");
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("ActivityHistoryService.ClearForBuffer", ex);
            return false;
        }
    }

    /// <summary>
    /// Returns the later of the full-clear time and this buffer's clear time, or
    /// DateTimeOffset.MinValue if neither was ever set.
    /// </summary>
    public static DateTimeOffset GetClearCutoff(string networkName, string networkHost, string buffer)
    {
        lock (CacheLock)
        {
            var cutoff = _allClearCutoff;
            if (BufferClearCutoffs.TryGetValue(BufferKey(networkName, networkHost, buffer), out var bufferCutoff)
                && bufferCutoff > cutoff)
            {
                cutoff = bufferCutoff;
            }
            return cutoff;
        }
    }

    /// <summary>
    /// Trims and lowercases every part so keys that differ only in case or surrounding spaces refer
    /// to the same cutoff.
    /// </summary>
    private static string BufferKey(string networkName, string networkHost, string buffer)
        => $"{networkHost.Trim().ToLowerInvariant()}|{networkName.Trim().ToLowerInvariant()}|{buffer.Trim().ToLowerInvariant()}";

    private static bool SameNetwork(ActivityHistoryEntry e, string networkName, string networkHost)
        => e.NetworkHost.Equals(networkHost, StringComparison.OrdinalIgnoreCase)
           && e.NetworkName.Equals(networkName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An empty nick never matches. For the listed event kinds the text is split into runs of
    /// characters that can appear in an IRC nick, and a run must equal the nick as a whole. With
    /// nick "bob", "bob has joined" matches, but "bob_ quit" does not, because the run "bob_" has
    /// length 4.
    /// </summary>
    private static bool IsAboutNick(ActivityHistoryEntry e, string nick)
    {
        if (string.IsNullOrWhiteSpace(nick)) return false;
        if (e.Sender.Equals(nick, StringComparison.OrdinalIgnoreCase)) return true;
        if (e.Kind is not ("Join" or "Part" or "Quit" or "Nick" or "Mode" or "AliasTracker"))
            return false;

        var text = e.Text ?? string.Empty;
        int start = -1;
        // The loop runs one step past the end so a nick at the very end of the text still closes
        // its run and gets compared.
        for (var i = 0; i <= text.Length; i++)
        {
            var inNick = i < text.Length && IsIrcNickChar(text[i]);
            if (inNick)
            {
                if (start < 0) start = i;
                continue;
            }
            if (start < 0) continue;

            var length = i - start;
            if (length == nick.Length && text.AsSpan(start, length).Equals(nick.AsSpan(), StringComparison.OrdinalIgnoreCase))
                return true;
            start = -1;
        }
        return false;
    }

    private static bool IsIrcNickChar(char c) => char.IsLetterOrDigit(c) || c is '-' or '[' or ']' or '\\' or '^' or '_' or '`' or '{' or '|' or '}';

    /// <summary>
    /// Min-heap by tick count that keeps only the MaxEntries newest entries. A new entry no newer
    /// than the current oldest is dropped, so on ties the earlier-read entry stays.
    /// </summary>
    private static void AddNewestBounded(PriorityQueue<ActivityHistoryEntry, long> newest, ActivityHistoryEntry entry)
    {
        var ticks = entry.Timestamp.UtcDateTime.Ticks;
        if (newest.Count < MaxEntries)
        {
            newest.Enqueue(entry, ticks);
            return;
        }

        if (!newest.TryPeek(out _, out var oldestTicks) || ticks <= oldestTicks)
        {
            return;
        }
        newest.Dequeue();
        newest.Enqueue(entry, ticks);
    }

    /// <summary>
    /// Dequeuing a min-heap returns the entries in ascending tick order, so the list is oldest
    /// first, the order the cache expects.
    /// </summary>
    private static List<ActivityHistoryEntry> MaterializeNewest(PriorityQueue<ActivityHistoryEntry, long> newest)
    {
        var entries = new List<ActivityHistoryEntry>(newest.Count);
        while (newest.TryDequeue(out var entry, out _))
            entries.Add(entry);
        return entries;
    }

    private static List<ActivityHistoryEntry> ReadAllInternal()
    {
        EnsureCacheLoaded();
        lock (CacheLock)
        {
            PruneCacheLocked();
            return Cache.ToList();
        }
    }

    /// <summary>
    /// The first check avoids taking WriteLock once the cache is loaded. The second check, under
    /// both locks, handles two callers racing to load. WriteLock is taken first, as in the writer
    /// loop, so neither path can deadlock the other.
    /// </summary>
    private static void EnsureCacheLoaded()
    {
        lock (CacheLock)
        {
            if (_cacheLoaded) return;
        }
        lock (WriteLock)
        lock (CacheLock)
        {
            if (_cacheLoaded) return;

            var newest = new PriorityQueue<ActivityHistoryEntry, long>();
            var path = FilePath;
            var corruptRecords = 0;
            if (File.Exists(path))
            {
                try
                {
                    // Monitor locks are re-entrant, so taking WriteLock again here while it is
                    // already held does not block.
                    lock (WriteLock)
                    {
                        foreach (var line in JsonFileSafety.ReadLinesShared(path))
                        {
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            try
                            {
                                var entry = JsonSerializer.Deserialize<ActivityHistoryEntry>(line);
                                // Entries older than the retention period are skipped while
                                // reading, so they never enter the cache.
                                if (entry is null || DateTimeOffset.Now - entry.Timestamp > MaxAge) continue;
                                AddNewestBounded(newest, entry);
                            }
                            catch (JsonException)
                            {
                                corruptRecords++;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If reading fails partway, the entries read so far are still cached and the
                    // cache is marked loaded, so the file is not read again in this process.
                    ErrorLogService.Write("ActivityHistoryService.Load", ex);
                }
            }
            if (corruptRecords > 0)
            {
                ErrorLogService.Write(
                    "ActivityHistoryService.Load",
                    new InvalidDataException($"Skipped {corruptRecords} malformed activity-history record(s)."));
            }

            var prioritized = MaterializeNewest(newest);
            Cache.Clear();
            Cache.AddRange(prioritized);
            _cacheLoaded = true;
        }
    }

    /// <summary>
    /// If the cache was never loaded, it is left alone: the first load will read these entries from
    /// the file, and adding them now would give duplicates.
    /// </summary>
    private static void AddWrittenEntriesToCache(IReadOnlyCollection<ActivityHistoryEntry> entries)
    {
        lock (CacheLock)
        {
            if (!_cacheLoaded) return;
            Cache.AddRange(entries);
            PruneCacheLocked();
        }
    }

    private static void PruneCache()
    {
        lock (CacheLock) PruneCacheLocked();
    }

    /// <summary>
    /// Caller must hold CacheLock. The work runs at most once a minute, unless the cache has grown
    /// past MaxEntries.
    /// </summary>
    private static void PruneCacheLocked()
    {
        var now = DateTimeOffset.Now;
        if (now < _nextCachePruneAt && Cache.Count <= MaxEntries) return;
        _nextCachePruneAt = now.AddMinutes(1);

        if (Cache.Count == 0) return;

        var cutoff = now - MaxAge;
        Cache.RemoveAll(e => e.Timestamp < cutoff);
        if (Cache.Count <= MaxEntries) return;

        // Keeps the MaxEntries newest entries and puts them back oldest first, which also sorts a
        // cache that was only in append order.
        var kept = Cache.OrderByDescending(e => e.Timestamp).Take(MaxEntries).OrderBy(e => e.Timestamp).ToList();
        Cache.Clear();
        Cache.AddRange(kept);
    }

    /// <summary>
    /// Caller must hold WriteLock. Rewrites the file with only entries within the retention period,
    /// capped at MaxEntries and ordered oldest first. Any failure is logged and the file is left as
    /// it was.
    /// </summary>
    private static void PruneLocked(string path)
    {
        if (!File.Exists(path)) return;
        try
        {
            var newest = new PriorityQueue<ActivityHistoryEntry, long>();
            var corruptRecords = 0;
            foreach (var line in JsonFileSafety.ReadLinesShared(path))
            {
                try
                {
                    var entry = JsonSerializer.Deserialize<ActivityHistoryEntry>(line);
                    if (entry is null || DateTimeOffset.Now - entry.Timestamp > MaxAge) continue;
                    AddNewestBounded(newest, entry);
                }
                catch (JsonException)
                {
                    corruptRecords++;
                }
            }
            if (corruptRecords > 0)
            {
                ErrorLogService.Write(
                    "ActivityHistoryService.Prune",
                    new InvalidDataException($"Skipped {corruptRecords} malformed activity-history record(s) while pruning."));
            }

            var kept = MaterializeNewest(newest);
            JsonFileSafety.WriteAllLinesAtomic(path, kept.Select(entry => JsonSerializer.Serialize(entry)));
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("ActivityHistoryService.Prune", ex);
        }
    }

    /// <summary>
    /// Holds the raw line text. Formatting is stripped later on the writer thread, which keeps
    /// Record cheap.
    /// </summary>
    private sealed record PendingActivityHistoryEntry(
        DateTimeOffset Timestamp,
        string NetworkHost,
        string NetworkName,
        string Buffer,
        string Kind,
        string Sender,
        string RawText,
        string Ident,
        string Host,
        string Account);
}
