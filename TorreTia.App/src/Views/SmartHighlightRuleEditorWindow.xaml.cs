/*
 * A modal WPF editor that loads one SmartHighlightRule into its controls and writes the controls
 * back into that same object only when Save passes validation. Unsaved edits are detected by
 * joining every control's value into a signature string, taking it once after loading and again
 * after saving, then comparing it with a fresh one. Save, Cancel and the window's Closing event
 * share the _allowClose flag, so a close started by either button skips the discard prompt while
 * any other close asks first. Test builds a separate draft rule, so testing never changes the
 * edited object.
 */
using System;
using System.ComponentModel;
using System.Windows;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class SmartHighlightRuleEditorWindow : Window
{
    /// <summary>
    /// The caller's object, changed in place by ApplyForm and only on a successful Save.
    /// </summary>
    private readonly SmartHighlightRule _rule;
    /// <summary>
    /// Set just before DialogResult is assigned in Save_Click or Cancel_Click, so OnClosing lets
    /// that close through without prompting again.
    /// </summary>
    private bool _allowClose;
    private string _baselineSignature = string.Empty;

    public SmartHighlightRuleEditorWindow(SmartHighlightRule rule)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "SmartHighlightRuleEditor");
        _rule = rule;
        NameBox.Text = rule.Name;
        EnabledBox.IsChecked = rule.Enabled;
        NetworkBox.Text = rule.Network;
        ChannelBox.Text = rule.Channel;
        NickBox.Text = rule.Nick;
        HostmaskBox.Text = rule.Hostmask;
        AccountBox.Text = rule.Account;
        MessageBoxText.Text = rule.MessageText;
        RegexBox.IsChecked = rule.UseRegex;
        MentionBox.IsChecked = rule.RequireMention;
        // Any other value, including null, selects index 0. On save the type is read back from the
        // selected item's content, not from this table.
        TypeCombo.SelectedIndex = rule.MessageType switch
        {
            "Chat" => 1,
            "Action" => 2,
            "Notice" => 3,
            _ => 0
        };
        HighlightBox.IsChecked = rule.HighlightMessage;
        UnreadBox.IsChecked = rule.MarkUnread;
        SoundBox.IsChecked = rule.PlaySound;
        ToastBox.IsChecked = rule.DesktopNotification;
        TtsBox.IsChecked = rule.TextToSpeech;
        FlashBox.IsChecked = rule.FlashTaskbar;
        ColorBox.Text = rule.HighlightColorHex;
        // A negative stored cooldown is shown as 0, so -5 appears as "0".
        CooldownBox.Text = Math.Max(0, rule.ActionCooldownSeconds).ToString();
        // Taken after every control is filled, so loading the rule does not itself count as an
        // edit.
        _baselineSignature = GetEditorSignature();
        Closing += OnClosing;
    }

    private string GetEditorSignature()
    {
        // Fields are joined with the U+001F control character, so name "a" plus channel "bc"
        // differs from "ab" plus "c". Checkboxes are compared with == true, so an indeterminate
        // box counts as unchecked. Raw text is used, so changing "5" to "05" counts as an edit.
        return string.Join("\u001f",
            NameBox.Text,
            EnabledBox.IsChecked == true,
            NetworkBox.Text,
            ChannelBox.Text,
            NickBox.Text,
            HostmaskBox.Text,
            AccountBox.Text,
            MessageBoxText.Text,
            RegexBox.IsChecked == true,
            MentionBox.IsChecked == true,
            TypeCombo.SelectedIndex,
            HighlightBox.IsChecked == true,
            UnreadBox.IsChecked == true,
            SoundBox.IsChecked == true,
            ToastBox.IsChecked == true,
            TtsBox.IsChecked == true,
            FlashBox.IsChecked == true,
            ColorBox.Text,
            CooldownBox.Text);
    }

    private bool HasUnsavedChanges()
    {
        // Ordinal comparison, so a change of letter case alone counts as unsaved.
        return !string.Equals(_baselineSignature, GetEditorSignature(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks the regex, then the colour, then the cooldown, stopping at the first failure after a
    /// warning and focusing the field at fault. The cooldown out value is valid only when this
    /// returns true.
    /// </summary>
    private bool ValidateForm(out int cooldown)
    {
        cooldown = 0;

        if (RegexBox.IsChecked == true && !string.IsNullOrWhiteSpace(MessageBoxText.Text))
        {
            try
            {
                // Built and discarded only to raise ArgumentException on a bad pattern. A blank
                // pattern or an unticked regex box skips this check.
                _ = new System.Text.RegularExpressions.Regex(
                    MessageBoxText.Text,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                    TimeSpan.FromMilliseconds(50));
            }
            catch (ArgumentException ex)
            {
                MessageBox.Show(this, "The message regular expression is not valid:\n\n" + ex.Message,
                    "Smart Highlight Rule", MessageBoxButton.OK, MessageBoxImage.Warning);
                MessageBoxText.Focus();
                return false;
            }
        }

        if (HighlightBox.IsChecked == true)
        {
            // A blank colour falls back to the same default ApplyForm stores, so it passes.
            var colour = string.IsNullOrWhiteSpace(ColorBox.Text) ? "#FFD54F" : ColorBox.Text.Trim();
            try
            {
                // Any exception from the conversion counts as invalid. The colour is checked only
                // while highlighting is ticked.
                _ = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colour);
            }
            catch
            {
                MessageBox.Show(this, "The highlight colour is not valid. Use a colour such as #FFD54F.",
                    "Smart Highlight Rule", MessageBoxButton.OK, MessageBoxImage.Warning);
                ColorBox.Focus();
                return false;
            }
        }

        // Surrounding whitespace is trimmed first. Values such as "3.5" or "-1" fail. The upper
        // limit is 86400 seconds.
        if (!int.TryParse(CooldownBox.Text.Trim(), out cooldown) || cooldown < 0 || cooldown > 86400)
        {
            MessageBox.Show(this, "Action cooldown must be a whole number from 0 to 86400 seconds.",
                "Smart Highlight Rule", MessageBoxButton.OK, MessageBoxImage.Warning);
            CooldownBox.Focus();
            return false;
        }

        return true;
    }

    /// <summary>
    /// True when at least one of the six action checkboxes is ticked.
    /// </summary>
    private bool HasAnyAction()
    {
        return HighlightBox.IsChecked == true
            || UnreadBox.IsChecked == true
            || SoundBox.IsChecked == true
            || ToastBox.IsChecked == true
            || TtsBox.IsChecked == true
            || FlashBox.IsChecked == true;
    }

    private void ApplyForm(int cooldown)
    {
        // A blank name becomes "Smart highlight". MessageText is stored as typed, unlike the
        // trimmed text fields.
        _rule.Name = string.IsNullOrWhiteSpace(NameBox.Text) ? "Smart highlight" : NameBox.Text.Trim();
        _rule.Enabled = EnabledBox.IsChecked == true;
        _rule.Network = NetworkBox.Text.Trim();
        _rule.Channel = ChannelBox.Text.Trim();
        _rule.Nick = NickBox.Text.Trim();
        _rule.Hostmask = HostmaskBox.Text.Trim();
        _rule.Account = AccountBox.Text.Trim();
        _rule.MessageText = MessageBoxText.Text;
        _rule.UseRegex = RegexBox.IsChecked == true;
        _rule.RequireMention = MentionBox.IsChecked == true;
        // With no selected item, or an item whose content is null, the type becomes "Any".
        _rule.MessageType = (TypeCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Any";
        _rule.HighlightMessage = HighlightBox.IsChecked == true;
        _rule.MarkUnread = UnreadBox.IsChecked == true;
        _rule.PlaySound = SoundBox.IsChecked == true;
        _rule.DesktopNotification = ToastBox.IsChecked == true;
        _rule.TextToSpeech = TtsBox.IsChecked == true;
        _rule.FlashTaskbar = FlashBox.IsChecked == true;
        _rule.HighlightColorHex = string.IsNullOrWhiteSpace(ColorBox.Text) ? "#FFD54F" : ColorBox.Text.Trim();
        _rule.ActionCooldownSeconds = cooldown;
        // Writes the parsed value back, so " 030 " becomes "30" and the next signature reflects
        // what was stored.
        CooldownBox.Text = cooldown.ToString();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateForm(out var cooldown))
            return;

        // The prompt appears only when no action is ticked. Any answer other than Yes returns
        // without saving.
        if (!HasAnyAction() && MessageBox.Show(this,
            "This rule has no actions selected, so matching messages will not look or behave any differently.\n\nSave it anyway?",
            "Smart Highlight Rule", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        ApplyForm(cooldown);
        // Resetting the baseline means the form no longer counts as changed once the rule holds
        // its values.
        _baselineSignature = GetEditorSignature();
        _allowClose = true;
        // Assigning DialogResult closes a dialog window and raises Closing, where _allowClose lets
        // it pass.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscardChanges())
            return;

        _allowClose = true;
        DialogResult = false;
    }

    /// <summary>
    /// Returns true at once when nothing changed; otherwise it asks, and only Yes allows
    /// discarding.
    /// </summary>
    private bool ConfirmDiscardChanges()
    {
        if (!HasUnsavedChanges())
            return true;

        return MessageBox.Show(this,
            "Discard the unsaved changes to this Smart Highlight rule?",
            "Smart Highlight Rule", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // This path covers closes made by neither button, such as the title bar's close control.
        if (_allowClose || !HasUnsavedChanges())
            return;

        if (!ConfirmDiscardChanges())
            e.Cancel = true;
    }

    private void Test_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateForm(out var cooldown))
            return;

        // Copies the Id and repeats ApplyForm's field mapping on a new object, so a test never
        // alters _rule.
        var draft = new SmartHighlightRule { Id = _rule.Id };
        draft.Name = string.IsNullOrWhiteSpace(NameBox.Text) ? "Smart highlight" : NameBox.Text.Trim();
        draft.Enabled = EnabledBox.IsChecked == true;
        draft.Network = NetworkBox.Text.Trim();
        draft.Channel = ChannelBox.Text.Trim();
        draft.Nick = NickBox.Text.Trim();
        draft.Hostmask = HostmaskBox.Text.Trim();
        draft.Account = AccountBox.Text.Trim();
        draft.MessageText = MessageBoxText.Text;
        draft.UseRegex = RegexBox.IsChecked == true;
        draft.RequireMention = MentionBox.IsChecked == true;
        draft.MessageType = (TypeCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Any";
        draft.HighlightMessage = HighlightBox.IsChecked == true;
        draft.MarkUnread = UnreadBox.IsChecked == true;
        draft.PlaySound = SoundBox.IsChecked == true;
        draft.DesktopNotification = ToastBox.IsChecked == true;
        draft.TextToSpeech = TtsBox.IsChecked == true;
        draft.FlashTaskbar = FlashBox.IsChecked == true;
        draft.HighlightColorHex = string.IsNullOrWhiteSpace(ColorBox.Text) ? "#FFD54F" : ColorBox.Text.Trim();
        draft.ActionCooldownSeconds = cooldown;

        // Sample fields are passed untrimmed, and the draft's own message type is used as the
        // sample's type.
        var matched = SmartHighlightService.Instance.Test(draft,
            TestNetworkBox.Text, TestChannelBox.Text, TestNickBox.Text, "user",
            TestHostBox.Text, TestAccountBox.Text, TestMessageBox.Text,
            draft.MessageType, TestMyNickBox.Text);

        var message = matched ? "This sample MATCHES the rule." : "This sample does not match the rule.";
        // These notes are appended only on a match, warning that it would have no effect on live
        // messages.
        if (matched && !draft.Enabled)
            message += "\n\nThe rule is currently disabled, so it will not run on live messages until you enable it.";
        if (matched && !HasAnyAction())
            message += "\n\nNo actions are selected, so a live match would not produce a visible or notification action.";

        MessageBox.Show(this, message, "Rule Test", MessageBoxButton.OK,
            matched ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }
}
