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
        Title = "Choose a Network";
        Width = 640;
        Height = 520;
        MinWidth = 480;
        MinHeight = 340;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "PanelBackground");
        SetResourceReference(ForegroundProperty, "AppForeground");

        var view = new GridView();
        view.Columns.Add(new GridViewColumn { Header = "Network", Width = 170, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(KnownServer.Network)) });
        view.Columns.Add(new GridViewColumn { Header = "Server", Width = 200, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(KnownServer.Host)) });
        view.Columns.Add(new GridViewColumn { Header = "Port", Width = 60, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(KnownServer.Port)) });
        view.Columns.Add(new GridViewColumn { Header = "TLS", Width = 50, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(KnownServer.UseTls)) });
        _list.View = view;
        _list.SelectionMode = SelectionMode.Single;
        _list.ItemsSource = KnownServers.All;

        var root = new DockPanel { Margin = new Thickness(12) };
        var label = new TextBlock { Text = "Filter", Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(label, Dock.Top);
        DockPanel.SetDock(_filter, Dock.Top);
        root.Children.Add(label);
        root.Children.Add(_filter);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        var ok = new Button { Content = "Use this server", MinWidth = 110, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        ok.Click += (_, _) => Accept();
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        root.Children.Add(buttons);
        DockPanel.SetDock(_description, Dock.Bottom);
        root.Children.Add(_description);
        root.Children.Add(_list);
        Content = root;

        _filter.TextChanged += (_, _) =>
        {
            var terms = _filter.Text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            _list.ItemsSource = KnownServers.All
                .Where(s => terms.All(t => $"{s.Network} {s.Host} {s.Description}".Contains(t, System.StringComparison.OrdinalIgnoreCase)))
                .ToList();
        };
        _list.SelectionChanged += (_, _) => _description.Text = (_list.SelectedItem as KnownServer)?.Description ?? "";
        _list.MouseDoubleClick += (_, _) => Accept();
        WindowPlacementService.Attach(this, "ServerList");
        Loaded += (_, _) => _filter.Focus();
    }

    private void Accept()
    {
        if (_list.SelectedItem is not KnownServer server) return;
        Result = server;
        DialogResult = true;
    }
}
