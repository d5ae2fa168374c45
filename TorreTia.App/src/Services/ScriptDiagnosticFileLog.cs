/*
 * Keeps per-script handler counters in memory and appends diagnostics to size-capped text files in
 * the profile logs folder. RecordHandler updates the counters for a "network / file" key and, at
 * most once a minute, writes one summary line per tracked script to script-activity.log.
 * WriteError and WriteSlow append single lines to their own files. One Gate lock covers the
 * counters, the summary timer and every file write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorreTia.App.Services;

/// <summary>
/// Low-volume script diagnostics. Error/performance logs are file-backed only and include
/// one-minute handler summaries so long-running scripts are observable without log spam.
/// </summary>
internal static class ScriptDiagnosticFileLog
{
    /// <summary>
    /// Slow counts handlers of 100 ms or more; Timer counts those whose event type contains
    /// "TIMER", ignoring case.
    /// </summary>
    private sealed class Counters
    {
        internal long Count, TotalMs, MaxMs, Slow, Timer;
        internal DateTimeOffset Last;
    }
    /// <summary>
    /// Once 256 distinct keys exist, handlers for new scripts are not counted, while existing keys
    /// keep updating.
    /// </summary>
    private const int MaxTrackedScripts = 256;
    private static readonly Dictionary<string, Counters> Activity = new(StringComparer.OrdinalIgnoreCase);
    private static DateTimeOffset NextSummary = DateTimeOffset.UtcNow.AddMinutes(1);

    internal static string GetActivitySnapshot()
    {
        lock (Gate)
        {
            if (Activity.Count == 0) return "No script handlers recorded this session yet.";
            // Lists the 12 busiest scripts by handler count; avg is TotalMs divided by Count, so 3
            // handlers totalling 150 ms show avg=50.0 ms.
            return string.Join(Environment.NewLine, Activity.OrderByDescending(p => p.Value.Count).Take(12)
                .Select(p => $"{p.Key}: {p.Value.Count} handlers, avg={(p.Value.Count > 0 ? (double)p.Value.TotalMs / p.Value.Count : 0d):F1} ms, max={p.Value.MaxMs} ms, slow={p.Value.Slow}, timer={p.Value.Timer}"));
        }
    }

    internal static void RecordHandler(string network, string file, string eventType, long elapsedMs)
    {
        lock (Gate)
        {
            string key = network + " / " + file;
            if(!Activity.TryGetValue(key, out var counter))
            {
                if(Activity.Count >= MaxTrackedScripts) return; counter=new(); Activity[key]=counter;
            }
            // A negative elapsed time adds 0 to TotalMs, so the average cannot drop, while MaxMs
            // compares the raw value.
            counter.Count++; counter.TotalMs += Math.Max(0,elapsedMs); counter.MaxMs=Math.Max(counter.MaxMs,elapsedMs);
            if(elapsedMs>=100) counter.Slow++;
            if(eventType.Contains("TIMER", StringComparison.OrdinalIgnoreCase)) counter.Timer++;
            counter.Last=DateTimeOffset.Now;
            // Summaries are written only from a handler call, so none appear while scripts are
            // idle; Write takes Gate again, which the reentrant lock allows on the same thread.
            if (DateTimeOffset.UtcNow < NextSummary) return; NextSummary = DateTimeOffset.UtcNow.AddMinutes(1);
            foreach (var pair in Activity)
            {
                var c = pair.Value; Write("script-activity.log", $"script={pair.Key} handlers={c.Count} avg_ms={(c.Count>0?(double)c.TotalMs/c.Count:0d):F1} max_ms={c.MaxMs} slow={c.Slow} timers={c.Timer} last={c.Last:O}");
            }
        }
    }

    internal static bool RunDiagnosticTest()
    {
        Write("script-performance.log", "diagnostic-test=OK script=logging-test event=manual elapsed_ms=100");
        // Write swallows I/O and access errors, so the file check is the only sign of success; a
        // file left from earlier also makes it true.
        return File.Exists(Path.Combine(DirectoryPath, "script-performance.log"));
    }

    internal static void WriteError(string network, string file, string eventType, string handler, int line, string message)
        => Write("script-errors.log", $"network={network} script={file} line={line} event={eventType} handler={handler} error={message}");

    internal static void WriteSlow(string network, string file, string eventType, string handler, int line, long elapsedMs)
        => Write("script-performance.log", $"network={network} script={file} line={line} event={eventType} handler={handler} elapsed_ms={elapsedMs}");

    private static void Write(string name, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(DirectoryPath);
                string path = Path.Combine(DirectoryPath, name);
                // A file of 1 MiB or more is renamed to ".old", replacing the previous one, so
                // each log keeps at most the current file and one older file.
                if (File.Exists(path) && new FileInfo(path).Length >= MaxBytes)
                {
                    string previous = path + ".old";
                    File.Move(path, previous, overwrite: true);
                }
                // Line breaks become spaces so every entry stays on one line, and the text is
                // redacted before writing.
                string safe = DiagnosticRedactionService.Redact(message.Replace('\r', ' ').Replace('\n', ' '));
                File.AppendAllText(path, $"{DateTimeOffset.Now:yyyy-MM-ddTHH:mm:ss.fffzzz} {safe}{Environment.NewLine}");
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static readonly string DirectoryPath =
        Path.Combine(AppProfilePaths.RootPath, "logs");
    private const long MaxBytes = 1_048_576;
    private static readonly object Gate = new();
}
