/*
 * Edits one flagged-word-combination rule on a working copy, so Cancel leaves the caller's object
 * untouched. The constructor deep-copies the target's words and action chain into _working, fills
 * the controls and records a signature of the whole form; comparing the current signature against
 * it decides whether cancelling or closing must ask before discarding. The word and action dialogs
 * edit _working directly, while label, flags and numbers stay in the controls until OK validates
 * them, copies them into _working and writes everything back into the target in place. _allowClose
 * lets OK and Cancel close without a second prompt from Window_Closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using TorreTia.App.Models;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

/// <summary>
/// Editor for one "flagged word combination" rule.
/// </summary>
public partial class WordComboFlagEditorWindow : Window
{
    /// <summary>
    /// This is the caller's rule; only Ok_Click changes it, and it keeps its own list instances,
    /// which are refilled rather than replaced.
    /// </summary>
    private readonly WordComboFlagGroup _target;
    private readonly WordComboFlagGroup _working;
    /// <summary>
    /// Taken once at construction; HasUnsavedChanges compares against it.
    /// </summary>
    private readonly string _initialSignature;
    /// <summary>
    /// Set just before OK or Cancel closes the window, so Window_Closing does not ask a second
    /// time.
    /// </summary>
    private bool _allowClose;

    public WordComboFlagEditorWindow(WordComboFlagGroup target)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "WordComboFlagEditor");
        _target = target;
        // Words.ToList and Clone give the child dialogs separate lists and action objects, so
        // their edits reach the target only through Ok_Click.
        _working = new WordComboFlagGroup
        {
            Id = target.Id,
            Label = target.Label,
            Enabled = target.Enabled,
            Words = target.Words.ToList(),
            NormalizePunctuation = target.NormalizePunctuation,
            FoldCommonSubstitutions = target.FoldCommonSubstitutions,
            Threshold = target.Threshold,
            WindowSeconds = target.WindowSeconds,
            Actions = new ProtectionActionChain
            {
                UseGlobalDefaultActions = target.Actions.UseGlobalDefaultActions,
                Actions = target.Actions.Actions.Select(a => a.Clone()).ToList()
            }
        };

        LabelBox.Text = _working.Label;
        EnabledBox.IsChecked = _working.Enabled;
        ThresholdBox.Text = _working.Threshold.ToString();
        WindowSecondsBox.Text = _working.WindowSeconds.ToString();
        NormalizePunctuationBox.IsChecked = _working.NormalizePunctuation;
        FoldSubstitutionsBox.IsChecked = _working.FoldCommonSubstitutions;
        // The signature is taken after the controls are filled, so it reflects the control text
        // that later comparisons read.
        _initialSignature = CurrentSignature();
    }

    /// <summary>
    /// Only the action fields listed here count toward change detection; fields are separated by
    /// "|" and actions by "||".
    /// </summary>
    private static string ActionSignature(ProtectionActionChain chain) =>
        $"{chain.UseGlobalDefaultActions}|" +
        string.Join("||", chain.Actions.Select(a =>
            $"{a.Type}|{a.CustomCommand}|{a.Message}|{a.TempBanDurationSeconds}|{a.SecondAction}|{a.SecondActionDurationSeconds}|{a.RepeatCount}"));

    /// <summary>
    /// Control text is read directly, so typed edits count as changes before OK; the ASCII record
    /// and unit separators keep fields and words from running together.
    /// </summary>
    private string CurrentSignature() => string.Join("\u001E", new[]
    {
        LabelBox.Text,
        EnabledBox.IsChecked.GetValueOrDefault().ToString(),
        ThresholdBox.Text,
        WindowSecondsBox.Text,
        NormalizePunctuationBox.IsChecked.GetValueOrDefault().ToString(),
        FoldSubstitutionsBox.IsChecked.GetValueOrDefault().ToString(),
        string.Join("\u001F", _working.Words),
        ActionSignature(_working.Actions)
    });

    private bool HasUnsavedChanges => !string.Equals(_initialSignature, CurrentSignature(), StringComparison.Ordinal);

    private void Words_Click(object sender, RoutedEventArgs e)
    {
        // The window title falls back to "this flag group" when the label is blank.
        string name = string.IsNullOrWhiteSpace(LabelBox.Text) ? "this flag group" : LabelBox.Text.Trim();
        new WordListWindow(
            "Flagged words - " + name,
            "Any of these words counts toward the combination threshold above. Supports wildcards: *badword* matches anywhere " +
            "in a word, b?dword matches any single-letter substitution, a plain word matches only that exact word. Optional evasion " +
            "normalisation is controlled in the main flag window.",
            _working.Words) { Owner = this }.ShowDialog();
    }

    private void Actions_Click(object sender, RoutedEventArgs e)
    {
        new ProtectionActionsWindow(_working.Actions,
            "Flagged word combination", editingGlobalDefaults: false) { Owner = this }.ShowDialog();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        string label = LabelBox.Text.Trim();
        if (label.Length == 0)
        {
            label = "(unnamed)";
        }

        // The threshold must parse and be at least 1; on failure the box is focused and selected
        // so the user can retype.
        if (!int.TryParse(ThresholdBox.Text.Trim(), out int threshold) || threshold < 1)
        {
            MessageBox.Show(this, "Distinct words required must be a whole number of 1 or more.", "Check rule",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            ThresholdBox.Focus();
            ThresholdBox.SelectAll();
            return;
        }

        // The window runs from 1 to 86400 seconds, which is one day.
        if (!int.TryParse(WindowSecondsBox.Text.Trim(), out int windowSeconds) || windowSeconds < 1 || windowSeconds > 86400)
        {
            MessageBox.Show(this, "The time window must be a whole number from 1 to 86400 seconds.", "Check rule",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            WindowSecondsBox.Focus();
            WindowSecondsBox.SelectAll();
            return;
        }

        // An empty list prompts only when the rule is enabled; a disabled rule saves without
        // asking.
        if (_working.Words.Count == 0)
        {
            if (EnabledBox.IsChecked == true &&
                MessageBox.Show(this, "This rule is enabled but its word list is empty, so it cannot trigger. Save it anyway?",
                    "Empty word list", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // A threshold higher than the whole list can ever match is almost certainly a
        // mistake worth flagging - but only block when the rule is actually enabled, since
        // it merely will not fire until the list grows.
        if (threshold > Math.Max(1, _working.Words.Count))
        {
            // Because of Math.Max, an empty list with threshold 1 skips this second prompt, since
            // the empty-list question already covered it; with a threshold of 3 and two words
            // listed, 3 > 2, so the user is asked.
            if (EnabledBox.IsChecked == true &&
                MessageBox.Show(this,
                    $"The threshold is {threshold}, but the list currently contains only {_working.Words.Count} " +
                    $"distinct entr{(_working.Words.Count == 1 ? "y" : "ies")}. This rule cannot trigger until enough words " +
                    "are added or the threshold is lowered. Save it anyway?",
                    "Rule cannot currently trigger", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Validated control values go into _working first, so the write-back below reads from one
        // source.
        _working.Label = label;
        _working.Enabled = EnabledBox.IsChecked == true;
        _working.Threshold = threshold;
        _working.WindowSeconds = windowSeconds;
        _working.NormalizePunctuation = NormalizePunctuationBox.IsChecked == true;
        _working.FoldCommonSubstitutions = FoldSubstitutionsBox.IsChecked == true;

        // A rule with an empty Guid gets a fresh id on save.
        _target.Id = _working.Id == Guid.Empty ? Guid.NewGuid() : _working.Id;
        _target.Label = _working.Label;
        _target.Enabled = _working.Enabled;
        _target.Threshold = _working.Threshold;
        _target.WindowSeconds = _working.WindowSeconds;
        _target.NormalizePunctuation = _working.NormalizePunctuation;
        _target.FoldCommonSubstitutions = _working.FoldCommonSubstitutions;
        // Clearing and refilling keeps the target's existing list objects, so anything holding
        // those lists sees the new contents.
        _target.Words.Clear();
        _target.Words.AddRange(_working.Words);
        _target.Actions.UseGlobalDefaultActions = _working.Actions.UseGlobalDefaultActions;
        _target.Actions.Actions.Clear();
        // The actions are cloned again, so the saved rule does not share action objects with
        // _working.
        _target.Actions.Actions.AddRange(_working.Actions.Actions.Select(a => a.Clone()));

        _allowClose = true;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // This asks only when the form differs from its starting signature.
        if (!ConfirmDiscard())
        {
            return;
        }

        _allowClose = true;
        DialogResult = false;
        Close();
    }

    private bool ConfirmDiscard()
    {
        if (!HasUnsavedChanges)
        {
            return true;
        }

        return MessageBox.Show(this, "Discard the changes you made to this combination rule?",
            "Unsaved rule changes", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // This covers closes other than OK and Cancel; an unchanged form closes without asking,
        // while a declined prompt cancels the close.
        if (_allowClose || !HasUnsavedChanges)
        {
            return;
        }

        if (!ConfirmDiscard())
        {
            e.Cancel = true;
        }
    }
}
