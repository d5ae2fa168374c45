using System.Windows;

namespace TorreTia.App.Views;

/// <summary>Visual Basic–style input box over code-built prompts.</summary>
public static class PromptGui
{
    /// <summary>Returns the typed text, or null when the prompt was cancelled.</summary>
    public static string? InputBox(string prompt, string title, string defaultValue, Window? owner)
    {
        var window = new SimplePromptWindow(title, prompt, defaultValue) { Owner = owner };
        return window.ShowDialog() == true ? window.Value : null;
    }
}
