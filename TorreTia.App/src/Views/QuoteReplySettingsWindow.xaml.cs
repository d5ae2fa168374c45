/*
 * Loads the quote/reply style, the custom template and the append-to-draft flag from the shared
 * settings into the dialog's controls. It shows a live preview built from a fixed sample nick and
 * message, and writes the values back on Save. The editor state is snapshotted after loading so
 * the Closing handler can ask before changes are dropped. Save sets DialogResult to true only
 * after TrySave succeeds, and that lets its own Close pass without a prompt. Style indices 0–4 are
 * mapped to enum values both here and in SelectedStyle, so the two mappings must stay in step.
 */
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class QuoteReplySettingsWindow : Window
{
    private readonly string _originalEditorState;

    public QuoteReplySettingsWindow()
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "QuoteReplySettings");

        var settings = AppSettings.Instance;
        // This mirrors SelectedStyle. Any style not listed, including NickQuote, falls back to
        // index 0.
        StyleBox.SelectedIndex = settings.QuoteReplyStyle switch
        {
            QuoteReplyStyle.NickSaid => 1,
            QuoteReplyStyle.QuoteOnly => 2,
            QuoteReplyStyle.NickColon => 3,
            QuoteReplyStyle.Custom => 4,
            _ => 0
        };
        TemplateBox.Text = settings.QuoteReplyCustomTemplate;
        AppendDraftBox.IsChecked = settings.QuoteReplyAppendToDraft;
        // This is called explicitly so the preview and the template box's enabled state match the
        // loaded values whichever change events already fired.
        UpdatePreview();
        // The snapshot is taken only after every control is filled, so the loaded values count as
        // unchanged.
        _originalEditorState = CaptureEditorState();
        Closing += QuoteReplySettingsWindow_Closing;
    }

    private string CaptureEditorState()
    {
        // Unlike the sidebar, this settings dialog has no natural
        // instant-save moment. Track the whole visible editor state so
        // Save/Cancel/user-initiated close all share the same source.
        return $"{StyleBox.SelectedIndex}\u001F{TemplateBox.Text}\u001F{AppendDraftBox.IsChecked}";
    }

    private void QuoteReplySettingsWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Save sets DialogResult to true before calling Close, so a saved close skips the prompt.
        // Otherwise the prompt appears only when the current state differs from the snapshot,
        // including template text typed while the box is disabled.
        if (DialogResult == true || string.Equals(CaptureEditorState(), _originalEditorState, System.StringComparison.Ordinal))
            return;

        // Any answer other than Yes cancels the close and keeps the edits.
        if (MessageBox.Show(this, "You have unsaved Quote / Reply changes. Close without saving them?",
                "TorreTia — Unsaved Quote / Reply changes", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            e.Cancel = true;
    }

    private void StyleBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePreview();
    private void TemplateBox_TextChanged(object sender, TextChangedEventArgs e) => UpdatePreview();

    private void UpdatePreview()
    {
        // Change handlers can run during InitializeComponent before every named control is
        // assigned, so they are skipped until all three controls exist.
        if (PreviewText is null || StyleBox is null || TemplateBox is null)
            return;
        PreviewText.Text = BuildPreview(SelectedStyle(), TemplateBox.Text, "Peter", "This is the original IRC message.");
        // The template is editable only for the Custom style at index 4.
        TemplateBox.IsEnabled = StyleBox.SelectedIndex == 4;
    }

    private QuoteReplyStyle SelectedStyle() => StyleBox.SelectedIndex switch
    {
        1 => QuoteReplyStyle.NickSaid,
        2 => QuoteReplyStyle.QuoteOnly,
        3 => QuoteReplyStyle.NickColon,
        4 => QuoteReplyStyle.Custom,
        _ => QuoteReplyStyle.NickQuote
    };

    public static string BuildPreview(QuoteReplyStyle style, string customTemplate, string nick, string text)
    {
        // A nick of "  Peter " becomes "Peter", and a blank nick becomes "Someone". Line breaks in
        // the text become spaces so the result stays on one line.
        var cleanNick = string.IsNullOrWhiteSpace(nick) ? "Someone" : nick.Trim();
        var cleanText = (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        return style switch
        {
            QuoteReplyStyle.NickSaid => $"{cleanNick} said: {cleanText}",
            QuoteReplyStyle.QuoteOnly => $"> {cleanText}",
            QuoteReplyStyle.NickColon => $"{cleanNick}: {cleanText}",
            QuoteReplyStyle.Custom => ApplyTemplate(customTemplate, cleanNick, cleanText),
            _ => $"{cleanNick}: > {cleanText}"
        };
    }

    /// <summary>
    /// An empty template falls back to the default "{nick}: &gt; {text}" form. Placeholders match
    /// case-insensitively, so "{NICK} wrote {text}" gives "Peter wrote This is the original IRC
    /// message.".
    /// </summary>
    private static string ApplyTemplate(string template, string nick, string text)
        => (string.IsNullOrWhiteSpace(template) ? "{nick}: > {text}" : template)
            .Replace("{nick}", nick, System.StringComparison.OrdinalIgnoreCase)
            .Replace("{text}", text, System.StringComparison.OrdinalIgnoreCase)
            .Replace('\r', ' ').Replace('\n', ' ').Trim();

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var settings = AppSettings.Instance;
        settings.QuoteReplyStyle = SelectedStyle();
        settings.QuoteReplyCustomTemplate = TemplateBox.Text;
        settings.QuoteReplyAppendToDraft = AppendDraftBox.IsChecked == true;

        // Close only on a durable write. If the file cannot be written, keep
        // the editor open and its unsaved state intact so the user can retry
        // without losing choices.
        if (!settings.TrySave())
        {
            _ = MessageBox.Show(this,
                "TorreTia couldn't save the quote/reply settings. The window will stay open so you can try again.",
                "Quote / Reply Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
