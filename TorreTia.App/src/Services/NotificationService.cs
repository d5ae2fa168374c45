/*
 * Produces Windows attention cues: taskbar flashing through the user32 FlashWindowEx call, the
 * system asterisk sound, and text-to-speech through System.Speech. Voice listing and speaking
 * share one lazily created SpeechSynthesizer. Errors from sound and speech are swallowed, so a
 * failing cue never reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TorreTia.App.Services;

public static class NotificationService
{
    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    private const uint FLASHW_ALL = 0x00000003;
    private const uint FLASHW_TIMERNOFG = 0x0000000C;

    private static System.Speech.Synthesis.SpeechSynthesizer? _speechSynthesizer;

    public static void FlashTaskbar(Window window)
    {
        var info = new WindowInteropHelper(window);
        // A window that has not been created yet has no handle, so there is nothing to flash.
        if (info.Handle == IntPtr.Zero) return;

        // FLASHW_ALL flashes both the caption and the taskbar button. FLASHW_TIMERNOFG keeps
        // flashing until the window comes to the foreground.
        FLASHWINFO fInfo = new()
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = info.Handle,
            dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG,
            uCount = uint.MaxValue,
            dwTimeout = 0
        };

        FlashWindowEx(ref fInfo);
    }

    public static void PlayMentionSound()
    {
        try
        {
            // Use standard system sound for balloons/mentions
            System.Media.SystemSounds.Asterisk.Play();
        }
        catch { }
    }

    public static IReadOnlyList<string> GetInstalledVoiceNames()
    {
        try
        {
            _speechSynthesizer ??= new System.Speech.Synthesis.SpeechSynthesizer();
            return _speechSynthesizer.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo.Name).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public static void Speak(string text)
    {
        try
        {
            _speechSynthesizer ??= new System.Speech.Synthesis.SpeechSynthesizer();
            string voice = AppSettings.Instance.TextToSpeechVoiceName;
            if (!string.IsNullOrEmpty(voice))
            {
                // An unknown or unavailable voice leaves the previously selected voice in use.
                try { _speechSynthesizer.SelectVoice(voice); } catch { }
            }
            // A rate outside the range SpeechSynthesizer accepts throws into the outer catch, and
            // nothing is spoken.
            _speechSynthesizer.Rate = AppSettings.Instance.TextToSpeechRate;
            // Cancels speech that is still queued or playing, so the newest text is heard at once
            // instead of waiting behind older announcements.
            _speechSynthesizer.SpeakAsyncCancelAll();
            _speechSynthesizer.SpeakAsync(text);
        }
        catch { }
    }
}
