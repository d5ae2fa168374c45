using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using Clipboard = System.Windows.Clipboard;

namespace TorreTia.App.Services;

/// <summary>
/// Opens the system snip overlay and reads clipboard images; every clipboard failure is reported as
/// "no image" and never thrown.
/// </summary>
public static class ScreenshotHelper
{
    private const byte VK_LWIN = 0x5B;
    private const byte VK_SHIFT = 0x10;
    private const byte VK_S = 0x53;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    [DllImport("user32.dll")]
    [SuppressMessage("Win32", "CA2101:Specify marshaling for P/Invoke string arguments", Justification = "No string arguments.")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);

    /// <summary>
    /// Triggers the built-in Windows Snipping Tool overlay by sending Win+Shift+S.
    /// All keys are released right after the press so that no modifier is held
    /// while the overlay opens.
    /// </summary>
    public static void TriggerSystemSnip()
    {
        // Press Win+Shift+S
        keybd_event(VK_LWIN, 0, 0, UIntPtr.Zero);
        // Both modifiers go down before S, because the shortcut is only recognised if Win and
        // Shift are already held when S is pressed.
        keybd_event(VK_SHIFT, 0, 0, UIntPtr.Zero);
        keybd_event(VK_S, 0, 0, UIntPtr.Zero);

        // Release S immediately — it's the trigger key
        keybd_event(VK_S, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);

        // Release Shift and LWin immediately so the Snipping Tool opens with
        // no modifier held.
        keybd_event(VK_SHIFT, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        // Keys are released in the reverse order they were pressed, so no key is left logically
        // down.
        keybd_event(VK_LWIN, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
    }

    /// <summary>
    /// Checks whether the clipboard currently contains image data.
    /// </summary>
    public static bool ClipboardHasImage()
    {
        // WPF clipboard calls can throw when another process has the clipboard open, so a failure
        // counts as no image.
        try
        {
            return Clipboard.ContainsImage();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Retrieves the current clipboard image bytes encoded as PNG.
    /// </summary>
    public static byte[]? GetClipboardImageBytes()
    {
        try
        {
            if (Clipboard.GetImage() is not BitmapSource bitmapSource)
                return null;

            // Whatever format the clipboard holds, callers always receive PNG bytes.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));

            using var stream = new System.IO.MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        }
        catch
        {
            return null;
        }
    }
}
