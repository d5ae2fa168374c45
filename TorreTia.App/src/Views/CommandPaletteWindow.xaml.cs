/*
 * Shows a searchable list of commands: each keystroke re-filters a fixed snapshot, arrow keys move
 * the selection while focus stays in the search box, and Enter or a double-click runs the selected
 * command once the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class CommandPaletteWindow : Window
{
    private readonly IReadOnlyList<CommandPaletteItem> _allItems;

    public CommandPaletteWindow(IEnumerable<CommandPaletteItem> items)
    {
        InitializeComponent();
        // Copied once, so later changes to the source sequence do not appear.
        _allItems = items.ToList();
        WindowPlacementService.Attach(this, "CommandPalette");
        Loaded += (_, _) =>
        {
            ApplyFilter();
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);
        };
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        if (ResultsList is null || SearchBox is null || CountText is null)
            return;

        var query = SearchBox.Text.Trim();
        var results = _allItems
            .Where(i => i.Matches(query))
            .ToList();

        ResultsList.ItemsSource = results;
        // Selecting the first match lets Enter run the top result without using the arrows.
        ResultsList.SelectedIndex = results.Count > 0 ? 0 : -1;
        CountText.Text = results.Count == 1 ? "1 command" : $"{results.Count} commands";
    }

    /// <summary>
    /// Handling at the preview stage on the window catches these keys before the search box does,
    /// so typing stays in the box while the arrows drive the list.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            RunSelected();
            return;
        }

        if (e.Key == Key.Down)
        {
            e.Handled = true;
            if (ResultsList.Items.Count > 0)
                ResultsList.SelectedIndex = Math.Min(ResultsList.SelectedIndex + 1, ResultsList.Items.Count - 1);
            ResultsList.ScrollIntoView(ResultsList.SelectedItem);
            return;
        }

        if (e.Key == Key.Up)
        {
            e.Handled = true;
            if (ResultsList.Items.Count > 0)
                ResultsList.SelectedIndex = Math.Max(ResultsList.SelectedIndex - 1, 0);
            ResultsList.ScrollIntoView(ResultsList.SelectedItem);
        }
    }

    private void ResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        RunSelected();
    }

    private void RunSelected()
    {
        if (ResultsList.SelectedItem is not CommandPaletteItem item)
            return;

        // The command is queued on the dispatcher so it runs after this handler returns and the
        // palette has closed.
        Close();
        Dispatcher.BeginInvoke(item.Execute);
    }
}
