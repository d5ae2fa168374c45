using System;
using System.IO;

namespace TorreTia.App.Services;

/// <summary>
/// One-line records of how settings.json was loaded, recovered and saved
/// (settings-diagnostics.log in the profile root). Past <see cref="MaxBytes"/> the log starts
/// again, keeping the previous one as settings-diagnostics.log.old. Writing never throws.
/// </summary>
public static class SettingsDiagnosticsService
{
    private static readonly object Gate = new();
    private const long MaxBytes = 256 * 1024;

    public static string LogPath => Path.Combine(AppProfilePaths.RootPath, "settings-diagnostics.log");

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                var path = LogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var info = new FileInfo(path);
                if (info.Exists && info.Length > MaxBytes)
                    File.Move(path, path + ".old", overwrite: true);
                var line = (message ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
                File.AppendAllText(path, $"{DateTimeOffset.Now:O} {DiagnosticRedactionService.Redact(line)}{Environment.NewLine}");
            }
        }
        catch
        {
            // Settings diagnostics must never disturb loading or saving settings.
        }
    }
}
