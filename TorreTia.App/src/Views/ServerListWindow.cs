/*
 * Shows the built-in networks in a four-column list and lets the user narrow it by typing words
 * that must all appear in a server's network name, host or description. Every filter change
 * rebuilds the list from KnownServers.All. Accept is reached by the default button or a
 * double-click; it stores the selected server in Result and then sets DialogResult, which closes
 * the dialog.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.Views;

/// <summary>
/// Lets the user pick one of the built-in IRC networks (<see cref="KnownServers.All"/>), with a
/// filter over name, host and description. <see cref="Result"/> is the pick once the dialog
/// returns true.
/// </summary>
public sealed class ServerListWindow : Window
{
    private readonly ListView _list = new();
    private readonly TextBox _filter = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock _description = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), MinHeight = 34 };

    public KnownServer? Result { get; private set; }

    public ServerListWindow()
    {
        CodeBuiltWindow.Frame(this, "Choose a Network", 640, 520, 480, 340);

        _list.View = CodeBuiltWindow.Columns(
            ("Network", nameof(KnownServer.Network), 170.0),
            ("Server", nameof(KnownServer.Host), 200.0),
            ("Port", nameof(KnownServer.Port), 60.0),
            ("TLS", nameof(KnownServer.UseTls), 50.0));
        _list.SelectionMode = SelectionMode.Single;
        _list.ItemsSource = KnownServers.All;

        var label = new TextBlock { Text = "Filter", Margin = new Thickness(0, 0, 0, 4) };
        var ok = CodeBuiltWindow.RowButton("Use this server", 110);
        ok.IsDefault = true;
        ok.Click += (_, _) => Accept();
        var buttons = CodeBuiltWindow.ButtonRow(8, ok, CodeBuiltWindow.CancelButton());
        Content = CodeBuiltWindow.Docked(new UIElement[] { label, _filter }, new UIElement[] { buttons, _description }, _list);

        // Each change filters the full KnownServers.All again rather than the list as it stands,
        // so deleting characters brings hidden servers back.
        _filter.TextChanged += (_, _) =>
        {
            var terms = CodeBuiltWindow.FilterWords(_filter);
            _list.ItemsSource = KnownServers.All
                .Where(s => CodeBuiltWindow.HasAllWords($"{s.Network} {s.Host} {s.Description}", terms))
                .ToList();
        };
        _list.SelectionChanged += (_, _) => _description.Text = (_list.SelectedItem as KnownServer)?.Description ?? "";
        _list.MouseDoubleClick += (_, _) => Accept();
        WindowPlacementService.Attach(this, "ServerList");
        // Focus moves to the filter only once the window has loaded, so the user can start typing
        // at once.
        Loaded += (_, _) => _filter.Focus();
    }

    private void Accept()
    {
        // With nothing selected, the default button and a double-click on empty space both do
        // nothing and the dialog stays open.
        if (_list.SelectedItem is not KnownServer server) return;
        Result = server;
        DialogResult = true;
    }
}
