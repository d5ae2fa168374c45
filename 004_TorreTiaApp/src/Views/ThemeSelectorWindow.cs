using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

/// <summary>
/// Picks one of the built-in themes. Selecting a theme previews it; Apply keeps and saves it, and
/// closing any other way puts the theme that was active before back.
/// </summary>
public sealed class ThemeSelectorWindow : Window
{
    private readonly ThemeManager _themeManager;
    private readonly Theme _original;
    private bool _applied;

    public ThemeSelectorWindow(ThemeManager themeManager)
    {
        _themeManager = themeManager;
        _original = themeManager.Current;
        Title = "Choose a Theme";
        Width = 360;
        Height = 460;
        MinWidth = 280;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "PanelBackground");
        SetResourceReference(ForegroundProperty, "AppForeground");

        var list = new ListBox { DisplayMemberPath = nameof(Theme.Name), ItemsSource = Theme.BuiltIn };
        list.SelectedItem = Theme.BuiltIn.FirstOrDefault(t => t.Name == _original.Name);
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is Theme theme) _themeManager.Apply(theme, persist: false);
        };

        var root = new DockPanel { Margin = new Thickness(12) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        var apply = new Button { Content = "Apply", MinWidth = 80, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        apply.Click += (_, _) =>
        {
            if (list.SelectedItem is not Theme theme) return;
            if (!_themeManager.Apply(theme))
                MessageBox.Show(this, "The theme is applied, but TorreTia could not save the choice.", "Theme", MessageBoxButton.OK, MessageBoxImage.Warning);
            _applied = true;
            DialogResult = true;
        };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true };
        buttons.Children.Add(apply);
        buttons.Children.Add(cancel);
        root.Children.Add(buttons);
        root.Children.Add(list);
        Content = root;

        Closed += (_, _) =>
        {
            if (!_applied && !ReferenceEquals(_themeManager.Current, _original)) _themeManager.Apply(_original, persist: false);
        };
        WindowPlacementService.Attach(this, "ThemeSelector");
    }
}
