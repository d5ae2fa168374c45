using System.Runtime.InteropServices;

namespace TorreTia.App.Services;

/// <summary>
/// How long the user has left keyboard and mouse alone, from Windows' last-input tick (the
/// script identifier $idle). Zero when Windows cannot tell.
/// </summary>
public static class IdleTimeDetector
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll", EntryPoint = "GetLastInputInfo")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    public static TimeSpan GetIdleTime()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // Both ticks are 32-bit milliseconds, so the unsigned difference stays right across the
        // 49.7-day wrap.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time));
    }
}
