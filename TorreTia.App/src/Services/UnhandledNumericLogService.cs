/*
 * Appends one redacted, tab-separated line per unhandled IRC numeric to a log under the profile's
 * logs folder. The file is halved once it reaches 512 KB. All work runs under one lock, and every
 * failure is swallowed.
 */
using System.IO;
using TorreTia.Core;

namespace TorreTia.App.Services;

/// <summary>
/// Local-only rare-numeric capture.
/// </summary>
public static class UnhandledNumericLogService
{
    private static readonly object Gate = new();
    private const long MaxBytes = 512 * 1024;

    public static string LogPath { get; } = Path.Combine(AppProfilePaths.RootPath, "logs", "irc-unhandled-numerics.log");

    public static void Write(string network, UnhandledNumericEventArgs e)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                TrimIfNeeded();
                string active = string.IsNullOrWhiteSpace(e.ActiveServerInfoQuery) ? "-" : e.ActiveServerInfoQuery!;
                // The numeric is zero-padded to three digits, so 5 is written as 005.
                string line = $"{DateTimeOffset.Now:O}\tnetwork={Sanitize(network)}\tnumeric={e.Numeric:000}\tquery={Sanitize(active)}\t" +
                    $"raw={DiagnosticRedactionService.Redact(e.Message.Raw)}{Environment.NewLine}";
                JsonFileSafety.AppendAllTextWithRetry(LogPath, line);
            }
        }
        catch
        {
            // Diagnostics must never become disconnect noise.
        }
    }

    /// <summary>
    /// Null becomes empty, and line breaks and tabs become spaces, which keeps one entry per line.
    /// </summary>
    private static string Sanitize(string value)
        => (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');

    private static void TrimIfNeeded()
    {
        try
        {
            if (!File.Exists(LogPath) || new FileInfo(LogPath).Length < MaxBytes)
                return;
            // Passes a read bound 128 KB above the size limit.
            byte[] bytes = JsonFileSafety.ReadAllBytesWithRetryBounded(LogPath, MaxBytes + 128 * 1024L);
            // Example: a 600,000-byte file is cut at byte 300,000, then moved forward past the
            // next newline so the kept half starts on a whole line. If there is no newline after
            // the midpoint, nothing is kept.
            int cut = bytes.Length / 2;
            while (cut < bytes.Length && bytes[cut] != (byte)'\n')
                cut++;
            if (cut < bytes.Length)
                cut++;
            JsonFileSafety.WriteAllBytesAtomic(LogPath, bytes[cut..]);
        }
        catch
        {
        }
    }
}
