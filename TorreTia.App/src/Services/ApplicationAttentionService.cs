/*
 * Flashes a WPF window's taskbar button through the Win32 FlashWindowEx call until the user brings
 * the window to the foreground.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TorreTia.App.Services;

/// <summary>Flashes the window's taskbar button until the user brings the window forward.</summary>
public static class ApplicationAttentionService
{
    /// <summary>
    /// Sequential layout keeps the fields in the order the native call expects. Count and Timeout
    /// stay zero below.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashWindowInfo
    {
        public uint Size;
        public nint Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    private const uint FlashTray = 0x2;
    private const uint FlashUntilForeground = 0xC;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FlashWindowEx(ref FlashWindowInfo info);

    public static void RequestUserAttention(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // A window with no native handle yet has nothing to flash, so the call does nothing.
        if (handle == 0) return;
        var info = new FlashWindowInfo
        {
            Size = (uint)Marshal.SizeOf<FlashWindowInfo>(),
            Window = handle,
            Flags = FlashTray | FlashUntilForeground,
        };
        FlashWindowEx(ref info);
    }
}
