using System.Runtime.InteropServices;

namespace TorreTia.App.Services;

/// <summary>How long the user has not touched keyboard or mouse, from Windows' last-input time.</summary>
public static class IdleTimeDetector
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    /// <summary>Zero when Windows cannot say (or off Windows).</summary>
    public static TimeSpan GetIdleTime()
    {
        if (!OperatingSystem.IsWindows()) return TimeSpan.Zero;
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // Both counts are milliseconds since boot in 32 bits; unsigned subtraction survives the wrap.
        uint idleMs = unchecked((uint)Environment.TickCount - info.Time);
        return TimeSpan.FromMilliseconds(idleMs);
    }
}
