/*
 * Edits the custom popup list in memory and writes it only when Save is pressed. The collection is
 * loaded once from CustomPopupStore when the window is built, and the list shows it. The editor
 * panel's DataContext follows the selected item, so its bound fields change that popup directly.
 * Add and Remove change only the collection, and Save hands the whole collection to
 * CustomPopupStore.Save, showing any caught error in the status line.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

/// <summary>
/// Edits the custom popups the right-click menus offer: the fields under the list edit the
/// selected popup, Add starts one with CustomPopupDefinition's defaults, and Save writes the list
/// through CustomPopupStore.Save, showing its refusal when a popup is not valid.
/// </summary>
public sealed class CustomPopupsWindow : Window
{
    /// <summary>
    /// Read from the store only here; later changes to the store are not picked up while the window
    /// is open.
    /// </summary>
    private readonly ObservableCollection<CustomPopupDefinition> _popups = new(CustomPopupStore.Load());
    private readonly ListView _list = new();
    /// <summary>
    /// Disabled until a popup is selected, so the fields cannot be typed into while they have no
    /// DataContext.
    /// </summary>
    private readonly StackPanel _editor = new() { Margin = new Thickness(0, 8, 0, 0), IsEnabled = false };
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

    public CustomPopupsWindow()
    {
        CodeBuiltWindow.Frame(this, "Custom Popups", 760, 540, 560, 400);

        var help = new TextBlock
        {
            Text = "Automatic, Channel and Nickname send a /msg command's text to the channel or nick clicked; Custom runs the command as typed. {nick}, {channel}, {network} and {me} are filled in.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };

        _list.ItemsSource = _popups;
        _list.View = CodeBuiltWindow.Columns(
            ("Name", nameof(CustomPopupDefinition.Name), 160.0), ("Destination", nameof(CustomPopupDefinition.Destination), 100.0),
            ("Command", nameof(CustomPopupDefinition.Command), 420.0));
        // The fields are bound to the selected popup, so what is typed changes it in place.
        _list.SelectionChanged += (_, _) =>
        {
            // Setting DataContext retargets every binding under the editor at once. A null
            // selection, for example after Remove, leaves the fields empty and disabled.
            _editor.DataContext = _list.SelectedItem;
            _editor.IsEnabled = _list.SelectedItem is not null;
        };

        var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
        nameRow.Children.Add(Caption("Name"));
        nameRow.Children.Add(Bound(new TextBox { Width = 220, Margin = new Thickness(0, 0, 12, 0) }, TextBox.TextProperty, nameof(CustomPopupDefinition.Name)));
        nameRow.Children.Add(Caption("Destination"));
        // Destinations supplies the choices; because SelectedItem is bound, the popup's
        // Destination shows only when it equals one of those items.
        nameRow.Children.Add(Bound(new ComboBox { Width = 120, ItemsSource = CustomPopupStore.Destinations }, Selector.SelectedItemProperty, nameof(CustomPopupDefinition.Destination)));
        var commandRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        commandRow.Children.Add(Caption("Command"));
        commandRow.Children.Add(Bound(new TextBox(), TextBox.TextProperty, nameof(CustomPopupDefinition.Command)));
        var placesRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        // Each tuple pairs a check box label with the bool property its IsChecked binds to.
        foreach (var (text, path) in new[]
        {
            ("In channels", nameof(CustomPopupDefinition.InChannel)), ("In private messages", nameof(CustomPopupDefinition.InPrivateMessage)),
            ("On nicknames", nameof(CustomPopupDefinition.OnNickname)), ("In status", nameof(CustomPopupDefinition.InStatus)),
            ("Enabled", nameof(CustomPopupDefinition.Enabled)),
        })
            placesRow.Children.Add(Bound(new CheckBox { Content = text, Margin = new Thickness(0, 0, 12, 0) }, ToggleButton.IsCheckedProperty, path));
        _editor.Children.Add(nameRow);
        _editor.Children.Add(commandRow);
        _editor.Children.Add(placesRow);

        var add = CodeBuiltWindow.RowButton("Add");
        add.Click += (_, _) => Add();
        var remove = CodeBuiltWindow.RowButton("Remove");
        remove.Click += (_, _) =>
        {
            // Removing the selected item clears the selection, and SelectionChanged then empties
            // and disables the editor.
            if (_list.SelectedItem is CustomPopupDefinition popup) _popups.Remove(popup);
        };
        var save = CodeBuiltWindow.RowButton("Save");
        save.Click += (_, _) => Save();
        var bar = CodeBuiltWindow.ButtonRow(8, add, remove, save, CodeBuiltWindow.CloseButton(this));
        Content = CodeBuiltWindow.Docked(new UIElement[] { help }, new UIElement[] { bar, _status, _editor }, _list);
        WindowPlacementService.Attach(this, "CustomPopups");
    }

    private static TextBlock Caption(string text)
        => new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };

    /// <summary>
    /// A path-only Binding resolves against the inherited DataContext, which is the selected popup.
    /// Text, IsChecked and SelectedItem bind two-way by default, and a TextBox writes back when it
    /// loses focus.
    /// </summary>
    private static T Bound<T>(T element, DependencyProperty property, string path) where T : FrameworkElement
    {
        element.SetBinding(property, new Binding(path));
        return element;
    }

    private void Add()
    {
        var popup = new CustomPopupDefinition();
        _popups.Add(popup);
        // Selecting the new popup raises SelectionChanged, so the editor opens on it immediately.
        _list.SelectedItem = popup;
        _list.ScrollIntoView(popup);
        _status.Text = "Added. Save writes the list.";
    }

    private void Save()
    {
        try
        {
            // The three caught types cover a refusal and file errors; any other exception is not
            // caught here.
            CustomPopupStore.Save(_popups);
            _status.Text = "Saved. Each enabled popup shows in the right-click menus it is set for.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _status.Text = "Not saved: " + ex.Message;
        }
    }
}
