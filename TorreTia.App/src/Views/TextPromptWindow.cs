using System.Windows;

namespace TorreTia.App.Views;

/// <summary>
/// The one-line prompt under the name the ChanServ menus use; <see cref="TextValue"/> is the
/// typed text. The preferences argument is the client's preference snapshot the menus pass along.
/// </summary>
public sealed class TextPromptWindow : SimplePromptWindow
{
    public TextPromptWindow(string title, string prompt, string initialValue, object? preferences)
        : base(title, prompt, initialValue)
    {
    }

    public string TextValue => Value;
}
