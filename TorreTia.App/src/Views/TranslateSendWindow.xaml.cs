/*
 * Modal dialog that shows an original message beside an editable translation or draft rewrite. On
 * confirmation it returns the trimmed edited text through TextToSend with a true dialog result,
 * and cancelling returns false.
 */
using System.Windows;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class TranslateSendWindow : Window
{
    /// <summary>
    /// Stays empty unless Send_Click accepts non-blank text, so callers should read it only after a
    /// true dialog result.
    /// </summary>
    public string TextToSend { get; private set; } = "";

    public TranslateSendWindow(string destination, string original, string translated, string language, bool usedLocalAi, bool draftOnly = false, string? fallbackReason = null)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "TranslateSend");
        HeadingText.Text = $"Translate & Send to {destination}";
        InfoText.Text = $"Translated to {language} using {(usedLocalAi ? "local AI" : "online translation")}. Nothing is sent until you press Send Translation.";
        // Draft mode overwrites the heading and info text set above and relabels the button, but
        // the click handler is the same.
        if (draftOnly)
        {
            HeadingText.Text = "Gen Z Translator — edit your draft";
            InfoText.Text = usedLocalAi
                ? $"{language} rewrite using local Ollama AI. Use Draft only replaces your text; nothing is sent to IRC."
                : $"{language} rewrite using built-in offline phrases. Reason: {fallbackReason ?? "AI unavailable"}. Use Draft only replaces your text; nothing is sent to IRC.";
            SendTranslationButton.Content = "Use Draft";
        }
        OriginalBox.Text = original;
        TranslatedBox.Text = translated;
        // Once loaded, enforces a 740 by 560 minimum size and selects the whole translation so
        // typing replaces it.
        Loaded += (_, _) =>
        {
            if (Height < 560) Height = 560;
            if (Width < 740) Width = 740;
            TranslatedBox.Focus();
            TranslatedBox.SelectAll();
        };
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        var text = TranslatedBox.Text.Trim();
        // Whitespace-only text trims to empty and is rejected, and the dialog stays open for
        // editing.
        if (text.Length == 0)
        {
            MessageBox.Show(this, "The translated message is empty.", "TorreTia", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        TextToSend = text;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
