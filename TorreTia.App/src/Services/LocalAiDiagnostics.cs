/*
 * Appends one line per local AI operation to a log under the user's application data folder, with
 * the model, elapsed milliseconds, process working set in megabytes, outcome and HTTP status; any
 * failure is swallowed so recording never throws to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace TorreTia.App.Services;

internal static class LocalAiDiagnostics
{
    private static readonly object Gate = new();
    private static readonly string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorreTia", "logs", "local-ai-performance.log");

    internal static void Record(string operation, string? model, long elapsedMs, string outcome, int status = 0)
    {
        try
        {
            // CR and LF become spaces so a model name cannot break the one-line record, and it is
            // then cut to at most 80 characters.
            var safeModel = (model ?? "").Replace('\r', ' ').Replace('\n', ' ');
            if (safeModel.Length > 80) safeModel = safeModel[..80];
            var torreTiaWorkingSet = Process.GetCurrentProcess().WorkingSet64 / 1048576L;
            // The shared lock serializes directory creation and appends across threads.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
                File.AppendAllText(LogFile, $"{DateTimeOffset.Now:O} operation={operation} model={safeModel} elapsed_ms={elapsedMs} torretia_working_set_mb={torreTiaWorkingSet} outcome={outcome} http_status={status}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
