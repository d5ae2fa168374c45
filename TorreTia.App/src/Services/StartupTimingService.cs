using System;
using System.Diagnostics;
using System.IO;

namespace TorreTia.App.Services;

/// <summary>
/// Times the start of the program. <see cref="Begin"/> starts the clock and a fresh
/// startup-timing.log in the profile root; each <see cref="Mark"/> appends the milliseconds since
/// Begin with its label. Marks before Begin are ignored, and the log never throws.
/// </summary>
public static class StartupTimingService
{
    private static readonly object Gate = new();
    private static Stopwatch? _clock;

    /// <summary>Full path of the startup timing log.</summary>
    public static string LogPath => Path.Combine(AppProfilePaths.RootPath, "startup-timing.log");

    public static void Begin()
    {
        lock (Gate)
        {
            _clock = Stopwatch.StartNew();
            try
            {
                Directory.CreateDirectory(AppProfilePaths.RootPath);
                File.WriteAllText(LogPath, $"TorreTia startup {DateTimeOffset.Now:O}{Environment.NewLine}");
            }
            catch
            {
                // Timing is diagnostic only; the start goes on without it.
            }
        }
    }

    public static void Mark(string label)
    {
        lock (Gate)
        {
            if (_clock is null)
                return;
            try
            {
                File.AppendAllText(LogPath, $"{_clock.Elapsed.TotalMilliseconds,9:F0} ms  {label}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}
