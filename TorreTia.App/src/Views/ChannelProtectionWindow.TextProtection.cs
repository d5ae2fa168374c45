using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Models;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

/// <summary>
/// The Text protection 1 and 2 pages: committing their fields, the per-rule action chains, the
/// text flood preset and the inline phrase test.
/// </summary>
public partial class ChannelProtectionWindow
{
    /// <summary>
    /// Reads every Text protection 1 field into the selected profile and saves it. Numbers outside
    /// their range, or not numbers at all, keep the stored value, and each box then shows the value
    /// actually stored. The inline phrase ranges are the ones RepeatedPhraseFloodDetector enforces.
    /// </summary>
    private void TextProtection1Category_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingCategoryFields) return;
        // Checked handlers can fire during XAML initialization, before the boxes exist.
        if (TextFloodEnabledBox == null || SoundRequestLinesBox == null) return;

        var tp = GetSelectedProfile().TextProtection1;
        tp.TextFloodEnabled = TextFloodEnabledBox.IsChecked == true;
        tp.TextFloodBytes = ReadNumber(TextFloodBytesBox, tp.TextFloodBytes, 1, 100000);
        tp.TextFloodWindowSeconds = ReadNumber(TextFloodWindowBox, tp.TextFloodWindowSeconds, 1, 100000);

        tp.InlinePhraseRepeatEnabled = InlinePhraseEnabledBox.IsChecked == true;
        tp.InlinePhraseMinLength = ReadNumber(InlinePhraseMinBox, tp.InlinePhraseMinLength, 8, 48);
        tp.InlinePhraseMaxLength = ReadNumber(InlinePhraseMaxBox, tp.InlinePhraseMaxLength, tp.InlinePhraseMinLength, 48);
        tp.InlinePhraseRepeatCount = ReadNumber(InlinePhraseCountBox, tp.InlinePhraseRepeatCount, 5, 30);
        tp.InlinePhraseMinMessageLength = ReadNumber(InlinePhraseMessageLengthBox, tp.InlinePhraseMinMessageLength, 160, 4000);

        tp.TextScrollEnabled = TextScrollEnabledBox.IsChecked == true;
        tp.TextScrollLines = ReadNumber(TextScrollLinesBox, tp.TextScrollLines, 2, 100000);
        tp.TextScrollWindowSeconds = ReadNumber(TextScrollWindowBox, tp.TextScrollWindowSeconds, 1, 100000);

        tp.RepeatingEnabled = RepeatingEnabledBox.IsChecked == true;
        tp.RepeatingCount = ReadNumber(RepeatingCountBox, tp.RepeatingCount, 2, 100000);
        tp.RepeatingWindowSeconds = ReadNumber(RepeatingWindowBox, tp.RepeatingWindowSeconds, 1, 100000);

        tp.NoticeFloodEnabled = NoticeFloodEnabledBox.IsChecked == true;
        tp.NoticeFloodLines = ReadNumber(NoticeFloodLinesBox, tp.NoticeFloodLines, 2, 100000);
        tp.NoticeFloodWindowSeconds = ReadNumber(NoticeFloodWindowBox, tp.NoticeFloodWindowSeconds, 1, 100000);

        tp.TopicRequestEqualsLines = ReadNumber(TopicRequestLinesBox, tp.TopicRequestEqualsLines, 1, 100000);
        tp.SoundRequestEqualsLines = ReadNumber(SoundRequestLinesBox, tp.SoundRequestEqualsLines, 1, 100000);

        TryPersistProtectionSettings();
    }

    private void LoadTextProtection2Fields()
    {
        var tp = GetSelectedProfile().TextProtection2;
        TooManyCapsEnabledBox.IsChecked = tp.TooManyCapsEnabled;
        TooManyCapsPercentBox.Text = tp.TooManyCapsPercent.ToString();
        TooManyCapsLettersBox.Text = tp.TooManyCapsMinLetters.ToString();

        AttributeFloodEnabledBox.IsChecked = tp.AttributeFloodEnabled;
        AttributeFloodCountBox.Text = tp.AttributeFloodCount.ToString();
        AttributeFloodWindowBox.Text = tp.AttributeFloodWindowSeconds.ToString();

        AttributeAbuseEnabledBox.IsChecked = tp.AttributeAbuseEnabled;
        AttributeAbuseCountBox.Text = tp.AttributeAbuseCount.ToString();
    }

    /// <summary>Same rules as Text protection 1; the caps share is a percent, 1 to 100.</summary>
    private void TextProtection2Category_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingCategoryFields) return;
        if (TooManyCapsEnabledBox == null || AttributeAbuseCountBox == null) return;

        var tp = GetSelectedProfile().TextProtection2;
        tp.TooManyCapsEnabled = TooManyCapsEnabledBox.IsChecked == true;
        tp.TooManyCapsPercent = ReadNumber(TooManyCapsPercentBox, tp.TooManyCapsPercent, 1, 100);
        tp.TooManyCapsMinLetters = ReadNumber(TooManyCapsLettersBox, tp.TooManyCapsMinLetters, 1, 100000);

        tp.AttributeFloodEnabled = AttributeFloodEnabledBox.IsChecked == true;
        tp.AttributeFloodCount = ReadNumber(AttributeFloodCountBox, tp.AttributeFloodCount, 2, 100000);
        tp.AttributeFloodWindowSeconds = ReadNumber(AttributeFloodWindowBox, tp.AttributeFloodWindowSeconds, 1, 100000);

        tp.AttributeAbuseEnabled = AttributeAbuseEnabledBox.IsChecked == true;
        tp.AttributeAbuseCount = ReadNumber(AttributeAbuseCountBox, tp.AttributeAbuseCount, 1, 100000);

        TryPersistProtectionSettings();
    }

    /// <summary>
    /// ParseIntInRange, then the box is rewritten with the result, so rejected text shows the
    /// stored value again.
    /// </summary>
    private static int ReadNumber(TextBox box, int previous, int minimum, int maximum)
    {
        var value = ParseIntInRange(box, previous, minimum, maximum);
        box.Text = value.ToString();
        return value;
    }

    /// <summary>
    /// Restores the text flood rule to the shipped defaults (500 bytes in 5 seconds) and turns it
    /// on. Its actions are left as they are.
    /// </summary>
    private void TextFloodSafePreset_Click(object sender, RoutedEventArgs e)
    {
        var defaults = new TextProtection1Settings();
        var tp = GetSelectedProfile().TextProtection1;
        tp.TextFloodEnabled = true;
        tp.TextFloodBytes = defaults.TextFloodBytes;
        tp.TextFloodWindowSeconds = defaults.TextFloodWindowSeconds;
        TryPersistProtectionSettings();
        // Loading raises the Checked handler, which the loading flag turns away.
        _loadingCategoryFields = true;
        try { LoadTextProtection1Fields(); }
        finally { _loadingCategoryFields = false; }
    }

    /// <summary>
    /// Commits the page's fields, then edits one rule's action chain in place; the settings are
    /// saved only when the dialog is confirmed.
    /// </summary>
    private void EditTextProtectionActions(RoutedEventHandler commit, ProtectionActionChain chain, string label)
    {
        commit(this, new RoutedEventArgs());
        var window = new ProtectionActionsWindow(chain, label, editingGlobalDefaults: false) { Owner = this };
        if (window.ShowDialog() == true) TryPersistProtectionSettings();
    }

    private void TextFloodActions_Click(object sender, RoutedEventArgs e)
        => EditTextProtectionActions(TextProtection1Category_Changed, GetSelectedProfile().TextProtection1.TextFloodActions, "Text flood");

    private void InlinePhraseActions_Click(object sender, RoutedEventArgs e)
        => EditTextProtectionActions(TextProtection1Category_Changed, GetSelectedProfile().TextProtection1.InlinePhraseRepeatActions, "Inline phrase spam");

    private void TextScrollActions_Click(object sender, RoutedEventArgs e)
        => EditTextProtectionActions(TextProtection1Category_Changed, GetSelectedProfile().TextProtection1.TextScrollActions, "Text scrolling");

    private void RepeatingActions_Click(object sender, RoutedEventArgs e)
        => EditTextProtectionActions(TextProtection1Category_Changed, GetSelectedProfile().TextProtection1.RepeatingActions, "Repeating");

    private void NoticeFloodActions_Click(object sender, RoutedEventArgs e)
        => EditTextProtectionActions(TextProtection1Category_Changed, GetSelectedProfile().TextProtection1.NoticeFloodActions, "Notice spam");

    private void TooManyCapsActions_Click(object sender, RoutedEventArgs e)
        => EditTextProtectionActions(TextProtection2Category_Changed, GetSelectedProfile().TextProtection2.TooManyCapsActions, "Too many caps");

    private void AttributeFloodActions_Click(object sender, RoutedEventArgs e)
        => EditTextProtectionActions(TextProtection2Category_Changed, GetSelectedProfile().TextProtection2.AttributeFloodActions, "Attribute flood");

    private void AttributeAbuseActions_Click(object sender, RoutedEventArgs e)
        => EditTextProtectionActions(TextProtection2Category_Changed, GetSelectedProfile().TextProtection2.AttributeAbuseActions, "Attribute abuse");

    /// <summary>
    /// Runs the sample through the same detector as live traffic. A bare number is read as a
    /// message length and only says whether such a message is long enough to be checked.
    /// </summary>
    private void InlinePhraseTest_Click(object sender, RoutedEventArgs e)
    {
        TextProtection1Category_Changed(sender, e);
        var tp = GetSelectedProfile().TextProtection1;
        var sample = InlinePhraseSampleBox.Text ?? "";
        var state = tp.InlinePhraseRepeatEnabled ? "" : " Inline phrase spam detection is currently off.";

        if (int.TryParse(sample.Trim(), out var length))
        {
            InlinePhraseTestResultText.Text = (length >= tp.InlinePhraseMinMessageLength
                ? $"A {length}-character message is checked (minimum {tp.InlinePhraseMinMessageLength})."
                : $"A {length}-character message is too short to be checked (minimum {tp.InlinePhraseMinMessageLength}).") + state;
            return;
        }

        if (sample.Length == 0)
        {
            InlinePhraseTestResultText.Text = "Enter a sample message or a message length to test.";
            return;
        }

        var match = RepeatedPhraseFloodDetector.Find(sample, tp.InlinePhraseMinLength, tp.InlinePhraseMaxLength,
            tp.InlinePhraseRepeatCount, tp.InlinePhraseMinMessageLength);
        InlinePhraseTestResultText.Text = (match is { } m
            ? $"MATCH: '{m.Phrase}' repeated {m.Repetitions} times from character {m.StartOffset}."
            : $"No repeated phrase of {tp.InlinePhraseMinLength}-{tp.InlinePhraseMaxLength} characters reached {tp.InlinePhraseRepeatCount} repeats in this {sample.Length}-character message.") + state;
    }
}
