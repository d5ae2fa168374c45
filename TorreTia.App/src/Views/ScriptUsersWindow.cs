/*
 * _rules is an ObservableCollection copied from ScriptUserAccessService.GetRules and bound to the
 * list. Add and Remove change only this copy and set _unsaved. Save writes the whole collection
 * back and clears the flag. Reload rereads the file through the service and refills the same
 * collection in place. Test ignores the collection and asks the service, so it reflects the rules
 * last saved or loaded. Closing and Reload both pass through MayDiscardEdits, which asks the user
 * only while _unsaved is set.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

/// <summary>
/// Edits the scripts' users.ini access list: each rule gives a nick!user@host mask one or more
/// levels ("=" in front makes them exact-only). Save writes the list back through
/// ScriptUserAccessService; Reload reads the file again. Test shows the level a nick!user@host
/// reaches under the saved rules and the mask granting a level. Closing or reloading with unsaved
/// edits asks first.
/// </summary>
public sealed class ScriptUsersWindow : Window
{
    private readonly ObservableCollection<ScriptUserAccessService.UserRule> _rules;
    private readonly ListBox _list = new();
    private readonly TextBox _levelsBox = new() { Width = 90, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBox _maskBox = new() { MinWidth = 220, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _testUserBox = new() { MinWidth = 220, Margin = new Thickness(0, 0, 8, 0) };
    /// <summary>
    /// The test level box starts at 2.
    /// </summary>
    private readonly TextBox _testLevelBox = new() { Width = 50, Margin = new Thickness(0, 0, 8, 0), Text = "2" };
    /// <summary>
    /// Set by Add and by a Remove that took something out. Cleared only by Save and ReloadRules.
    /// </summary>
    private bool _unsaved;

    public ScriptUsersWindow()
    {
        CodeBuiltWindow.Frame(this, "Script Users (users.ini)", 620, 480, 460, 320);

        // A copy is taken, so edits stay local until Save passes them to the service.
        _rules = new ObservableCollection<ScriptUserAccessService.UserRule>(ScriptUserAccessService.GetRules());
        _list.ItemsSource = _rules;

        var help = new TextBlock
        {
            Text = "Levels are numbers separated by commas, e.g. 2 or 3,5. Start with = to make them exact-only (=5). Masks use * and ? wildcards, e.g. nick!*@*.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };

        var save = CodeBuiltWindow.RowButton("Save");
        save.Click += (_, _) => Save();
        var reload = CodeBuiltWindow.RowButton("Reload");
        reload.Click += (_, _) => ReloadRules();
        var bottom = CodeBuiltWindow.ButtonRow(8, save, reload, CodeBuiltWindow.CloseButton(this));

        var editor = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        editor.Children.Add(new TextBlock { Text = "Levels", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        editor.Children.Add(_levelsBox);
        editor.Children.Add(new TextBlock { Text = "Mask", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        editor.Children.Add(_maskBox);
        var add = new Button { Content = "Add", MinWidth = 60, Margin = new Thickness(0, 0, 6, 0) };
        add.Click += (_, _) => AddRule();
        var remove = new Button { Content = "Remove", MinWidth = 60 };
        remove.Click += (_, _) =>
        {
            // OR-ing with Remove's result marks the list unsaved only when a rule was actually
            // removed. With nothing selected, the flag is untouched.
            if (_list.SelectedItem is ScriptUserAccessService.UserRule rule) _unsaved |= _rules.Remove(rule);
        };
        editor.Children.Add(add);
        editor.Children.Add(remove);

        var tester = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        tester.Children.Add(new TextBlock { Text = "Test nick!user@host", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        tester.Children.Add(_testUserBox);
        tester.Children.Add(new TextBlock { Text = "Level", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        tester.Children.Add(_testLevelBox);
        var test = new Button { Content = "Test", MinWidth = 60 };
        test.Click += (_, _) => TestRule();
        tester.Children.Add(test);

        _list.ItemTemplate = new DataTemplate { VisualTree = RuleText() };
        Content = CodeBuiltWindow.Docked(new UIElement[] { help }, new UIElement[] { bottom, _status, tester, editor }, _list);
        // The close is cancelled when the user declines to discard unsaved edits.
        Closing += (_, e) => e.Cancel = !MayDiscardEdits("close");
        WindowPlacementService.Attach(this, "ScriptUsers");
    }

    /// <summary>True when nothing is unsaved, or the user agrees to lose the edits.</summary>
    private bool MayDiscardEdits(string action)
        => !_unsaved || MessageBox.Show(this, $"The rules have unsaved edits. Discard them and {action}?", "Script Users",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;

    private void ReloadRules()
    {
        if (!MayDiscardEdits("reload users.ini")) return;
        // The service reloads first, so that GetRules returns what the file now holds.
        ScriptUserAccessService.Reload();
        // Clearing and refilling in place keeps _list bound to the same collection.
        _rules.Clear();
        foreach (var rule in ScriptUserAccessService.GetRules()) _rules.Add(rule);
        _unsaved = false;
        _status.Text = "Reloaded from " + ScriptUserAccessService.FilePath;
    }

    /// <summary>
    /// Tests against the saved rules, as scripts see them: the level the user resolves to, and
    /// whether the given level is reached and through which mask.
    /// </summary>
    private void TestRule()
    {
        var text = _testUserBox.Text.Trim();
        // "bob!~b@host" splits into nick "bob" and userHost "~b@host". A bare "bob" leaves
        // userHost empty.
        var bang = text.IndexOf('!');
        var nick = bang < 0 ? text : text[..bang];
        var userHost = bang < 0 ? "" : text[(bang + 1)..];
        // Testing needs a nick and a whole-number level. Otherwise only a hint is shown.
        if (nick.Length == 0 || !int.TryParse(_testLevelBox.Text.Trim(), out var level))
        {
            _status.Text = "Enter a nick (or nick!user@host) and a level number to test.";
            return;
        }
        // E.g. "bob!~b@host resolves to level 3. Level 2: granted by bob!*@*". A null or empty
        // mask from ResolveMatchingMask reads as "granted (no rule needed)".
        var result = $"{text} resolves to level {ScriptUserAccessService.Resolve(nick, userHost)}. Level {level}: "
            + (ScriptUserAccessService.CanAccess(nick, userHost, level)
                ? ScriptUserAccessService.ResolveMatchingMask(nick, userHost, level) is { Length: > 0 } mask ? "granted by " + mask : "granted (no rule needed)"
                : "not granted");
        // The note is added because the service still holds the old rules while edits are unsaved.
        _status.Text = _unsaved ? result + " Unsaved edits are not tested until you Save." : result;
    }

    /// <summary>Each row reads "levels:mask", the way users.ini stores it.</summary>
    private static FrameworkElementFactory RuleText()
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        // The MultiBinding joins Levels and Mask with a colon, e.g. "3,5" and "bob!*@*" show as
        // "3,5:bob!*@*".
        var binding = new System.Windows.Data.MultiBinding { StringFormat = "{0}:{1}" };
        binding.Bindings.Add(new System.Windows.Data.Binding(nameof(ScriptUserAccessService.UserRule.Levels)));
        binding.Bindings.Add(new System.Windows.Data.Binding(nameof(ScriptUserAccessService.UserRule.Mask)));
        text.SetBinding(TextBlock.TextProperty, binding);
        return text;
    }

    private void AddRule()
    {
        // Only an empty mask is rejected: wildcards are not checked, and a duplicate rule is added
        // again.
        var mask = _maskBox.Text.Trim();
        if (mask.Length == 0)
        {
            _status.Text = "Enter a mask such as nick!*@*.";
            return;
        }
        // The raw levels text goes to the service, which reports the error text shown on failure.
        // Nothing is added in that case.
        if (!ScriptUserAccessService.TryValidateLevels(_levelsBox.Text, out var levels, out var error))
        {
            _status.Text = error;
            return;
        }
        _rules.Add(new ScriptUserAccessService.UserRule(levels, mask));
        _unsaved = true;
        // Only the mask is cleared, so the same levels can be reused for the next rule.
        _maskBox.Clear();
        _status.Text = "Added. Save writes the list to users.ini.";
    }

    private void Save()
    {
        try
        {
            // A list copy of the rules is passed. On failure _unsaved stays set, so closing still
            // asks.
            ScriptUserAccessService.SaveRules(_rules.ToList());
            _unsaved = false;
            _status.Text = "Saved to " + ScriptUserAccessService.FilePath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // InvalidDataException is caught too, so rules the service rejects are reported here
            // rather than thrown.
            _status.Text = "Could not save users.ini: " + ex.Message;
        }
    }
}
