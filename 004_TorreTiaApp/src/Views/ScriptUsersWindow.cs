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
/// ScriptUserAccessService.
/// </summary>
public sealed class ScriptUsersWindow : Window
{
    private readonly ObservableCollection<ScriptUserAccessService.UserRule> _rules;
    private readonly ListBox _list = new();
    private readonly TextBox _levelsBox = new() { Width = 90, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBox _maskBox = new() { MinWidth = 220, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

    public ScriptUsersWindow()
    {
        CodeBuiltWindow.Frame(this, "Script Users (users.ini)", 620, 480, 460, 320);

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
        var bottom = CodeBuiltWindow.ButtonRow(8, save, CodeBuiltWindow.CloseButton(this));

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
            if (_list.SelectedItem is ScriptUserAccessService.UserRule rule) _rules.Remove(rule);
        };
        editor.Children.Add(add);
        editor.Children.Add(remove);

        _list.ItemTemplate = new DataTemplate { VisualTree = RuleText() };
        Content = CodeBuiltWindow.Docked(new UIElement[] { help }, new UIElement[] { bottom, _status, editor }, _list);
        WindowPlacementService.Attach(this, "ScriptUsers");
    }

    /// <summary>Each row reads "levels:mask", the way users.ini stores it.</summary>
    private static FrameworkElementFactory RuleText()
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        var binding = new System.Windows.Data.MultiBinding { StringFormat = "{0}:{1}" };
        binding.Bindings.Add(new System.Windows.Data.Binding(nameof(ScriptUserAccessService.UserRule.Levels)));
        binding.Bindings.Add(new System.Windows.Data.Binding(nameof(ScriptUserAccessService.UserRule.Mask)));
        text.SetBinding(TextBlock.TextProperty, binding);
        return text;
    }

    private void AddRule()
    {
        var mask = _maskBox.Text.Trim();
        if (mask.Length == 0)
        {
            _status.Text = "Enter a mask such as nick!*@*.";
            return;
        }
        if (!ScriptUserAccessService.TryValidateLevels(_levelsBox.Text, out var levels, out var error))
        {
            _status.Text = error;
            return;
        }
        _rules.Add(new ScriptUserAccessService.UserRule(levels, mask));
        _maskBox.Clear();
        _status.Text = "Added. Save writes the list to users.ini.";
    }

    private void Save()
    {
        try
        {
            ScriptUserAccessService.SaveRules(_rules.ToList());
            _status.Text = "Saved to " + ScriptUserAccessService.FilePath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _status.Text = "Could not save users.ini: " + ex.Message;
        }
    }
}
