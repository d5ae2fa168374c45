/*
 * Builds the system summary lines posted by the stats command: OS, CPU, uptime and client version.
 * A memory line is added when the GC reports the total available memory.
 */
using System.Runtime.InteropServices;

namespace TorreTia.App.Services;

/// <summary>The few lines about this computer that the stats command posts to a channel.</summary>
public static class ComputerStatsService
{
    public static IReadOnlyList<string> BuildIrcLines()
    {
        var memory = GC.GetGCMemoryInfo();
        // TickCount64 is milliseconds since the system started. For example, 90,061,000 ms shows
        // as "1d 1h 1m".
        var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
        var lines = new List<string>
        {
            $"OS: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})",
            $"CPU: {Environment.ProcessorCount} logical processors ({RuntimeInformation.ProcessArchitecture})",
            $"Uptime: {(int)uptime.TotalDays}d {uptime.Hours}h {uptime.Minutes}m",
            $"Client: {TorreTia.Core.IrcClient.ClientVersion} on .NET {Environment.Version}",
        };
        // The memory line goes at index 2, between CPU and Uptime. For example, 17,179,869,184
        // bytes shows as "16.0 GB".
        if (memory.TotalAvailableMemoryBytes > 0)
            lines.Insert(2, $"Memory: {memory.TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024):0.0} GB available to programs");
        return lines;
    }
}
