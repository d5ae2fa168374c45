using System;
using System.IO;
using System.Text;
using System.Threading;

namespace TorreTia.App.Services;

/// <summary>
/// Local log of unexpected errors (errors.log in the profile root). Each entry starts with a header
/// line "timestamp  source" followed by the details; the file is a small rolling log that drops its
/// older half once it passes <see cref="MaxBytes"/>. Logging never throws.
/// </summary>
public static class ErrorLogService
{
    private static readonly object Gate = new();

    /// <summary>Size past which the older half of the log is dropped before the next append.</summary>
    internal const long MaxBytes = 1024 * 1024;

    /// <summary>Full path of the error log; follows the active profile root.</summary>
    public static string LogPath => Path.Combine(AppProfilePaths.RootPath, "errors.log");

    /// <summary>Logs an exception with its full details under the given source.</summary>
    public static void Write(string source, Exception? ex)
        => Append(source, ex?.ToString() ?? "(no exception details)");

    /// <summary>Logs a plain diagnostic message under the given source.</summary>
    public static void WriteMessage(string source, string message)
        => Append(source, message ?? string.Empty);

    private static void Append(string source, string details)
    {
        try
        {
            var header = (source ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
            var entry = $"{DateTimeOffset.Now:O}  {header}{Environment.NewLine}{details}{Environment.NewLine}{Environment.NewLine}";
            lock (Gate)
            {
                var path = LogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                TrimIfNeeded(path);
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        File.AppendAllText(path, entry, new UTF8Encoding(false));
                        return;
                    }
                    catch (IOException) when (attempt < 2)
                    {
                        // Another process (a second copy, a viewer) may hold the file briefly.
                        Thread.Sleep(25);
                    }
                }
            }
        }
        catch
        {
            // The error log must never become a second failure.
        }
    }

    /// <summary>
    /// Keeps the newer half of an oversized log, cut at the start of an entry header when one
    /// follows the midpoint, otherwise at the next line.
    /// </summary>
    private static void TrimIfNeeded(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length <= MaxBytes)
            return;

        var text = File.ReadAllText(path, Encoding.UTF8);
        int cut = text.Length / 2;
        int entry = text.IndexOf(Environment.NewLine + Environment.NewLine, cut, StringComparison.Ordinal);
        if (entry >= 0)
        {
            cut = entry + 2 * Environment.NewLine.Length;
        }
        else
        {
            int line = text.IndexOf('\n', cut);
            cut = line < 0 ? text.Length : line + 1;
        }

        var temp = path + ".tmp";
        File.WriteAllText(temp, text[cut..], new UTF8Encoding(false));
        File.Move(temp, path, overwrite: true);
    }
}
