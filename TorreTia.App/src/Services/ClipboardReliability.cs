using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace TorreTia.App.Services;

/// <summary>
/// Puts text on the clipboard, retrying while another program briefly holds it open.
/// </summary>
public static class ClipboardReliability
{
    private const int Attempts = 5;

    /// <summary>Throws the last clipboard error when every attempt fails.</summary>
    public static void SetText(string text)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                Clipboard.SetText(text ?? string.Empty);
                return;
            }
            catch (ExternalException) when (attempt < Attempts)
            {
                Thread.Sleep(40 * attempt);
            }
        }
    }

    /// <summary>
    /// Copies the text, and on failure logs it and tells the user that <paramref name="what"/> could
    /// not be copied. Returns whether the copy succeeded.
    /// </summary>
    public static bool TrySetText(Window? owner, string text, string what, string caption)
    {
        try
        {
            SetText(text);
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Clipboard copy: " + what, ex);
            var message = $"TorreTia could not copy {what} to the clipboard.\n\n{ex.Message}";
            try
            {
                if (owner is not null && owner.IsLoaded)
                    MessageBox.Show(owner, message, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                else
                    MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch
            {
            }
            return false;
        }
    }
}
