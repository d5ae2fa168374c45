using System.Windows;

namespace TorreTia.App.Views;

/// <summary>Asks for a kick or ban reason, prefilled with a default; <see cref="ResultText"/> is the reason.</summary>
public sealed class ModerationReasonWindow : SimplePromptWindow
{
    public ModerationReasonWindow(string title, string label, string defaultReason)
        : base(title, label, defaultReason)
    {
    }

    public string ResultText => Value;
}
