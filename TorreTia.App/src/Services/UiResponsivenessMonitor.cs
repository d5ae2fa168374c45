/*
 * Detects UI-thread stalls by timing a dispatcher timer. It records those gaps, and the timings
 * passed to LogSlowOperation, as tab-separated lines in a log under the profile root. Lines go
 * into a shared static queue capped at 2,000 entries. A single background task drains the queue in
 * batches of up to 64, appends them and trims the file once it passes 512 KB. PrepareForShutdown
 * stops new lines from being queued, and FlushPendingWrites then waits for the queue and the
 * writer to go idle.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Threading;

namespace TorreTia.App.Services;

/// <summary>
/// A dispatcher-heartbeat detector for long app stalls
/// plus app-side timings around UI handoff stages.
/// </summary>
public sealed class UiResponsivenessMonitor : IDisposable
{
    /// <summary>
    /// Shared by every monitor instance and by the static logging entry points.
    /// </summary>
    private static readonly ConcurrentQueue<string> PendingWrites = new();
    /// <summary>
    /// Is 1 while a drain task exists and 0 otherwise. It is switched with Interlocked so that at
    /// most one drain task runs.
    /// </summary>
    private static int _writerRunning;
    /// <summary>
    /// Tracks the queue length beside the queue, so the cap can be checked without counting the
    /// queue.
    /// </summary>
    private static int _pendingWriteCount;
    private static int _shutdownRequested;
    private const long StallThresholdMs = 750;
    /// <summary>
    /// Gaps longer than this are skipped and treated as the machine having been suspended, not as
    /// the UI hanging.
    /// </summary>
    private const long IgnoreAsSuspendAfterMs = 30_000;
    private const long MaxLogBytes = 512 * 1024;
    private const int KeepTailLines = 1200;
    private const int MaxPendingDiagnostics = 2_000;

    private readonly DispatcherTimer _timer;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Func<string> _contextProvider;
    private long _lastTickMs;
    private bool _started;

    public UiResponsivenessMonitor(Dispatcher dispatcher, Func<string> contextProvider)
    {
        _contextProvider = contextProvider;
        // Ticks every 250 ms at Input priority on the given dispatcher, so a tick arriving late
        // means the dispatcher was busy.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Input, OnTick, dispatcher);
    }

    public void Start()
    {
        if (_started)
            return;
        _started = true;
        // Resets the baseline so that time spent stopped is not counted as a stall.
        _lastTickMs = _clock.ElapsedMilliseconds;
        _timer.Start();
    }

    public void Stop()
    {
        if (!_started)
            return;
        _started = false;
        _timer.Stop();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        long now = _clock.ElapsedMilliseconds;
        // Example: ticks at 1,000 and 2,000 ms give a gap of 1,000, which is logged as a stall. A
        // gap of 300 is normal, and 45,000 is taken as a suspend.
        long elapsed = now - _lastTickMs;
        _lastTickMs = now;
        if (elapsed < StallThresholdMs || elapsed > IgnoreAsSuspendAfterMs)
            return;

        string context;
        // A throwing context provider must not break the tick handler, so its failure becomes a
        // fixed marker.
        try { context = _contextProvider(); } catch { context = "context=unavailable"; }
        // Reads the managed heap size without forcing a collection, so logging does not itself
        // stall the UI.
        double managedMb = GC.GetTotalMemory(forceFullCollection: false) / 1048576.0;
        int gen0 = GC.CollectionCount(0), gen1 = GC.CollectionCount(1), gen2 = GC.CollectionCount(2);
        Enqueue(
            $"{DateTimeOffset.Now:O}\tstall_ms={elapsed}\tmanaged_mb={managedMb:0.0}\tgc0={gen0}\tgc1={gen1}\tgc2={gen2}\t{context}");
    }

    public static void LogSlowOperation(string operation, TimeSpan duration, string? network, string? buffer,
        int messages, int users, long thresholdMs = 100)
    {
        // Rounds up, so 99.2 ms counts as 100 and meets the default threshold.
        long elapsedMs = (long)Math.Ceiling(duration.TotalMilliseconds);
        if (elapsedMs < thresholdMs || Volatile.Read(ref _shutdownRequested) != 0)
            return;

        double managedMb = GC.GetTotalMemory(forceFullCollection: false) / 1048576.0;
        // Uses the same field layout as stall lines so both can be read together. The queue fields
        // are written as fixed zeros, and nicklist_pending is 1 only for the "nicklist-refresh"
        // operation.
        Enqueue(
            $"{DateTimeOffset.Now:O}\tstall_ms={elapsedMs}\tmanaged_mb={managedMb:0.0}\tnetwork={Safe(network)}\tbuffer={Safe(buffer)}\tmessages={messages}\tusers={users}\trender_queue=0\ttrim_queue=0\trender_queue_peak=0\ttrim_queue_peak=0" +
            $"\tnicklist_pending={(operation.Equals("nicklist-refresh", StringComparison.OrdinalIgnoreCase) ? 1 : 0)}\tattention_pending=0\trender_mode={Safe(operation)}");
    }

    /// <summary>
    /// Fields are tab-separated with one entry per line, so tabs and line breaks inside a value
    /// become spaces. A blank value becomes "(none)".
    /// </summary>
    internal static string Safe(string? value)
        => string.IsNullOrWhiteSpace(value) ? "(none)" : value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

    private static void Enqueue(string line)
    {
        if (Volatile.Read(ref _shutdownRequested) != 0)
            return;
        // The count is raised before the line is queued, so a drain running at the same time
        // cannot push it below zero.
        Interlocked.Increment(ref _pendingWriteCount);
        PendingWrites.Enqueue(line);
        // Over the cap, the oldest lines are dropped until the count is back at 2,000 or the queue
        // is empty.
        while (Volatile.Read(ref _pendingWriteCount) > MaxPendingDiagnostics
            && PendingWrites.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _pendingWriteCount);
        }
        EnsureWriterRunning();
    }

    private static void EnsureWriterRunning()
    {
        // Only the caller that flips the flag from 0 to 1 starts a drain task.
        if (Interlocked.CompareExchange(ref _writerRunning, 1, 0) == 0)
            TaskReliability.Observe(Task.Run(DrainAsync), "UI responsiveness writer loop");
    }

    private static async Task DrainAsync()
    {
        try
        {
            while (true)
            {
                // The short delay lets several lines build up so they are written in one append.
                await Task.Delay(20).ConfigureAwait(false);
                var batch = new List<string>(capacity: 64);
                while (batch.Count < 64 && PendingWrites.TryDequeue(out string? line))
                {
                    Interlocked.Decrement(ref _pendingWriteCount);
                    batch.Add(line);
                }
                // An empty queue ends the task, and the finally block handles lines queued after
                // this check.
                if (batch.Count == 0)
                    break;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    JsonFileSafety.AppendAllTextWithRetry(FilePath, string.Join(Environment.NewLine, batch) + Environment.NewLine);
                    TrimIfNeeded();
                }
                catch (Exception ex) { ErrorLogService.Write("UI responsiveness background writer", ex); }
            }
        }
        finally
        {
            // Clears the flag first and then rechecks the queue. A line queued while the flag was
            // still 1, whose EnsureWriterRunning did nothing, still gets a writer.
            Interlocked.Exchange(ref _writerRunning, 0);
            if (!PendingWrites.IsEmpty)
                EnsureWriterRunning();
        }
    }

    public static void PrepareForShutdown() => Interlocked.Exchange(ref _shutdownRequested, 1);

    public static bool FlushPendingWrites(TimeSpan timeout)
    {
        // A zero or negative timeout only reports whether everything is already written.
        if (timeout <= TimeSpan.Zero)
            return PendingWrites.IsEmpty && Volatile.Read(ref _writerRunning) == 0;
        // Starts a writer in case lines are queued with none running, then blocks the calling
        // thread, polling every 10 ms until the writer is idle or the deadline passes.
        EnsureWriterRunning();
        DateTime deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (PendingWrites.IsEmpty && Volatile.Read(ref _writerRunning) == 0)
                return true;
            Thread.Sleep(10);
        }
        return PendingWrites.IsEmpty && Volatile.Read(ref _writerRunning) == 0;
    }

    public void Dispose()
    {
        Stop();
        _timer.Tick -= OnTick;
    }

    private static string FilePath => Path.Combine(AppProfilePaths.RootPath, "ui-responsiveness.log");

    private static void TrimIfNeeded()
    {
        try
        {
            var info = new FileInfo(FilePath);
            if (!info.Exists || info.Length <= MaxLogBytes)
                return;
            // Keeps only the last 1,200 lines and writes them back atomically. An empty result
            // writes an empty file with no trailing newline.
            string[] tail = JsonFileSafety.ReadLinesShared(FilePath).TakeLast(KeepTailLines).ToArray();
            JsonFileSafety.WriteAllTextAtomic(FilePath, string.Join(Environment.NewLine, tail) + (tail.Length == 0 ? string.Empty : Environment.NewLine), new UTF8Encoding(false));
        }
        catch (Exception ex) { ErrorLogService.Write("UiResponsivenessMonitor.Trim", ex); }
    }
}
