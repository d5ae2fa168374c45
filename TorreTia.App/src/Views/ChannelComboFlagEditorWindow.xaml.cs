/*
 * Edits a ChannelComboFlagGroup through a working copy, so nothing reaches the target until OK
 * succeeds. The word-list and actions dialogs change the copy's Words and Actions lists in place.
 * OK checks the threshold, warns about an enabled rule that cannot trigger or has no action to
 * run, and then copies the working values into the target's existing objects. A signature string
 * taken at open is compared with the current one to decide whether Cancel or closing the window
 * must ask before discarding changes.
 */
using System.ComponentModel;
using System.Windows;
using TorreTia.App.Models;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class ChannelComboFlagEditorWindow : Window
{
    private readonly ChannelComboFlagGroup _target;
    /// <summary>
    /// Words is a new list and each action is cloned, so changes made in the sub-dialogs never
    /// touch the target before OK.
    /// </summary>
    private readonly ChannelComboFlagGroup _working;
    private readonly string _initialSignature;
    private bool _allowClose;

    public ChannelComboFlagEditorWindow(ChannelComboFlagGroup target)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "ChannelComboFlagEditor");
        _target = target;
        _working = new ChannelComboFlagGroup
        {
            Label = target.Label,
            Enabled = target.Enabled,
            Words = [.. target.Words],
            Threshold = target.Threshold,
            Actions = new ProtectionActionChain
            {
                UseGlobalDefaultActions = target.Actions.UseGlobalDefaultActions,
                Actions = [.. target.Actions.Actions.Select(a => a.Clone())]
            }
        };

        LabelBox.Text = _working.Label;
        EnabledBox.IsChecked = _working.Enabled;
        ThresholdBox.Text = _working.Threshold.ToString();
        // Taken after the controls are filled, so opening the window does not count as a change.
        _initialSignature = CurrentSignature();
    }

    /// <summary>
    /// Flattens the chain into one comparable string: fields are joined with "|" and actions with
    /// "||".
    /// </summary>
    private static string ActionSignature(ProtectionActionChain chain)
        => $"{chain.UseGlobalDefaultActions}|{string.Join("||", chain.Actions.Select(a => $"{a.Type}|{a.CustomCommand}|{a.Message}|{a.TempBanDurationSeconds}|{a.SecondAction}|{a.SecondActionDurationSeconds}|{a.RepeatCount}"))}";

    /// <summary>
    /// Joins the parts with the ASCII record separator and the words with the unit separator. Label
    /// and threshold come from the raw box text, so changing "3" to "03" counts as a change.
    /// </summary>
    private string CurrentSignature()
        => string.Join("\u001E", [LabelBox.Text, (EnabledBox.IsChecked == true).ToString(), ThresholdBox.Text, string.Join("\u001F", _working.Words), ActionSignature(_working.Actions)]);

    private bool HasUnsavedChanges => !string.Equals(_initialSignature, CurrentSignature(), StringComparison.Ordinal);

    private void Words_Click(object sender, RoutedEventArgs e)
    {
        var name = string.IsNullOrWhiteSpace(LabelBox.Text) ? "this flag group" : LabelBox.Text.Trim();
        new WordListWindow(
            "Flagged words - " + name,
            "Any of these words counts toward the combination threshold above, matched anywhere inside a channel's name (not the whole name). Supports wildcards: *badword* matches anywhere in a word, b?dword matches any single-letter substitution, a plain word matches only that exact substring.",
            _working.Words)
        { Owner = this }.ShowDialog();
    }

    private void Actions_Click(object sender, RoutedEventArgs e)
    {
        new ProtectionActionsWindow(_working.Actions, "Channel word combination", false) { Owner = this }.ShowDialog();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var label = LabelBox.Text.Trim();
        if (label.Length == 0) label = "(unnamed)";

        // Rejects text that is not a whole number and any value below 1, such as "0" or "two".
        if (!int.TryParse(ThresholdBox.Text.Trim(), out var threshold) || threshold < 1)
        {
            MessageBox.Show(this, "Distinct words required must be a whole number of 1 or more.", "Check rule", MessageBoxButton.OK, MessageBoxImage.Warning);
            ThresholdBox.Focus();
            ThresholdBox.SelectAll();
            return;
        }

        if (_working.Words.Count == 0)
        {
            // The empty-list prompt appears only for an enabled rule; a disabled rule saves
            // without asking.
            if (EnabledBox.IsChecked == true &&
                MessageBox.Show(this, "This rule is enabled but its word list is empty, so it cannot trigger. Save it anyway?", "Empty word list",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
        }

        // Math.Max keeps an empty list with threshold 1 from raising this second prompt. With 3
        // words and threshold 4, the prompt appears.
        if (threshold > Math.Max(1, _working.Words.Count))
        {
            if (EnabledBox.IsChecked == true &&
                MessageBox.Show(this, $"The threshold is {threshold}, but the list currently contains only {_working.Words.Count} distinct entr{(_working.Words.Count == 1 ? "y" : "ies")}. This rule cannot trigger until enough words are added or the threshold is lowered. Save it anyway?",
                    "Rule cannot currently trigger", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
        }

        if (EnabledBox.IsChecked == true)
        {
            // Counts the actions that would actually run: the global defaults when the chain uses
            // them, otherwise its own list.
            var effectiveActions = _working.Actions.UseGlobalDefaultActions
                ? AppSettings.Instance.DefaultProtectionActions.Actions.Count
                : _working.Actions.Actions.Count;
            if (effectiveActions == 0)
            {
                var source = _working.Actions.UseGlobalDefaultActions
                    ? "This rule is set to use the global default protection actions, but the global action list is currently empty."
                    : "This rule is set to use its own actions, but its action list is currently empty.";
                if (MessageBox.Show(this, source + "\n\nThe channel-name match will still be detected, but no moderation action can run. Open Actions... to configure one. Save the rule anyway?",
                    "No protection action configured", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }
        }

        _working.Label = label;
        _working.Enabled = EnabledBox.IsChecked == true;
        _working.Threshold = threshold;

        // Fills the target's existing lists in place, so anything holding those lists sees the
        // update. The actions are cloned again so the target never shares action objects with the
        // working copy.
        _target.Label = _working.Label;
        _target.Enabled = _working.Enabled;
        _target.Threshold = _working.Threshold;
        _target.Words.Clear();
        _target.Words.AddRange(_working.Words);
        _target.Actions.UseGlobalDefaultActions = _working.Actions.UseGlobalDefaultActions;
        _target.Actions.Actions.Clear();
        _target.Actions.Actions.AddRange(_working.Actions.Actions.Select(a => a.Clone()));

        // Lets Window_Closing skip the discard prompt for a confirmed save or cancel.
        _allowClose = true;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscard()) return;
        _allowClose = true;
        DialogResult = false;
        Close();
    }

    private bool ConfirmDiscard()
        => !HasUnsavedChanges || MessageBox.Show(this, "Discard the changes you made to this channel combination rule?",
            "Unsaved rule changes", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Covers closing through the title bar or system keys. It asks only when the signature
        // differs from the one taken at open.
        if (_allowClose || !HasUnsavedChanges) return;
        if (!ConfirmDiscard()) e.Cancel = true;
    }
}
