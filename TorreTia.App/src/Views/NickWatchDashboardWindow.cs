/*
 * Lists every watched nickname across the networks returned by the supplied callback, showing a
 * status for each one, inside a panel that a small themed window hosts. The panel rebuilds its
 * rows from each network's watched-nick snapshot when it loads and every two seconds while it
 * stays loaded. It skips the rebuild when nothing has changed, and otherwise restores the selected
 * row by network and nick. Each context-menu item passes the selected row's network, nick and a
 * command key to the supplied action callback, then refreshes at once.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Views;

/// <summary>Watch-list dashboard columns, row data, refresh and context actions.</summary>
internal sealed class NickWatchDashboardPanel : UserControl
{
    /// <summary>
    /// Immutable row, so Refresh compares rows field by field instead of updating them.
    /// </summary>
    private sealed class Row
    {
        public required NetworkViewModel Network { get; init; }
        public required string Nick { get; init; }
        public required string Status { get; init; }
        public string NetworkName => Network.Profile.Name;
    }

    private readonly Func<IReadOnlyList<NetworkViewModel>> _networks;
    /// <summary>
    /// Called with the row's network, its nick and a command key such as "whois" or "remove".
    /// </summary>
    private readonly Action<NetworkViewModel, string, string> _action;
    private readonly DataGrid _grid;
    private readonly DispatcherTimer _refreshTimer;
    private readonly ObservableCollection<Row> _rows = new();

    public NickWatchDashboardPanel(Func<IReadOnlyList<NetworkViewModel>> networks, Action<NetworkViewModel, string, string> action)
    {
        _networks = networks; _action = action;
        var root = new DockPanel { Margin = new Thickness(14) };
        Content = root;
        var title = new TextBlock { Text = "Watched Users — live status", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
        var help = new TextBlock { Text = "Online means confirmed by the current IRC session. Offline / unknown is not proof that a person has disconnected. Right-click a row for actions.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(title, Dock.Top); DockPanel.SetDock(help, Dock.Top);
        root.Children.Add(title); root.Children.Add(help);
        var note = new TextBlock { Text = "Nick Watch follows nicknames, not verified people. No actions are sent automatically.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(note, Dock.Bottom); root.Children.Add(note);
        _grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, ItemsSource = _rows, SelectionMode = DataGridSelectionMode.Single, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column };
        _grid.Columns.Add(new DataGridTextColumn { Header = "Nickname", Binding = new System.Windows.Data.Binding("Nick"), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Network", Binding = new System.Windows.Data.Binding("NetworkName"), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new System.Windows.Data.Binding("Status"), Width = new DataGridLength(1.5, DataGridLengthUnitType.Star) });
        var menu = new ContextMenu();
        (string N, string C)[] commands = [("User Card / Aliases", "card"), ("Message", "message"), ("WHOIS", "whois"), ("WHOWAS", "whowas"), ("KILL...", "kill"), ("K-LINE...", "kline"), ("Remove from watch", "remove")];
        // The labels "KILL..." and "K-LINE..." are matched again by their text in the Opened
        // handler, so renaming them would stop them being gated.
        foreach (var (name, cmd) in commands)
        {
            var item = new MenuItem { Header = name };
            // Refresh runs even when no row is selected, so after "remove" the row disappears
            // without waiting for the next tick.
            item.Click += (_, _) => { if (_grid.SelectedItem is Row r) _action(r.Network, r.Nick, cmd); Refresh(); };
            menu.Items.Add(item);
        }

        menu.Opened += (_, _) =>
        {
            // This is recomputed on every opening, and it is true only when a row is selected,
            // that row's client is an operator and the app setting allows operator commands.
            bool isOper = _grid.SelectedItem is Row r && r.Network.Client.IsOper && AppSettings.Instance.IrcOpCommandsEnabled;
            foreach (MenuItem mi in menu.Items.OfType<MenuItem>())
            {
                if (mi.Header as string is "KILL..." or "K-LINE...")
                {
                    mi.IsEnabled = isOper;
                }
            }
        };

        _grid.PreviewMouseRightButtonDown += (_, e) =>
        {
            // Walks up from the clicked element to its DataGridRow and selects that row before the
            // menu opens, so the actions target the row that was right-clicked. A click outside
            // any row leaves the selection as it was.
            if (e.OriginalSource is DependencyObject d) { while (d != null && d is not DataGridRow) d = System.Windows.Media.VisualTreeHelper.GetParent(d); if (d is DataGridRow row) _grid.SelectedItem = row.Item; }
        };
        _grid.ContextMenu = menu;
        root.Children.Add(_grid);
        // Background priority lets input and rendering run ahead of the periodic refresh.
        _refreshTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
        _refreshTimer.Tick += (_, _) => Refresh();
        // Refresh runs at once on load, and the timer runs only between Loaded and Unloaded.
        Loaded += (_, _) => { Refresh(); _refreshTimer.Start(); };
        Unloaded += (_, _) => _refreshTimer.Stop();
    }

    private void Refresh()
    {
        var selected = _grid.SelectedItem as Row;
        // When the network is not connected, its status overrides the watch flag: a connected
        // network with Online false shows "Offline / unknown", while any disconnected one shows
        // "Disconnected / unknown".
        var rows = _networks().SelectMany(n => n.GetWatchedNickSnapshot().Select(w => new Row { Network = n, Nick = w.Nick, Status = n.State == ConnectionState.Connected ? (w.Online ? "Online" : "Offline / unknown") : "Disconnected / unknown" }))
            .OrderBy(x => x.NetworkName).ThenBy(x => x.Nick).ToArray();

        // Compares the sorted rows position by position, with Network compared by reference; when
        // they all match, it returns before Clear, which would drop the selection and reset
        // scrolling.
        if (_rows.Count == rows.Length && _rows.Zip(rows).All(p => p.First.Network == p.Second.Network && p.First.Nick == p.Second.Nick && p.First.Status == p.Second.Status)) return;

        _rows.Clear(); foreach (var r in rows) _rows.Add(r);
        // Matching ignores Status, so a row whose status changed stays selected, and a row that
        // was removed leaves nothing selected.
        if (selected != null) _grid.SelectedItem = _rows.FirstOrDefault(r => r.Network == selected.Network && r.Nick == selected.Nick);
    }
}

internal sealed class NickWatchDashboardWindow : Window
{
    public NickWatchDashboardWindow(Func<IReadOnlyList<NetworkViewModel>> networks, Action<NetworkViewModel, string, string> action)
    {
        Title = "Nick Watch - Watched Users"; Width = 760; Height = 490; MinWidth = 460; MinHeight = 320; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Resource references keep the brushes following theme changes at runtime.
        SetResourceReference(BackgroundProperty, "AppBackground"); SetResourceReference(ForegroundProperty, "AppForeground");
        Content = new NickWatchDashboardPanel(networks, action);
    }
}
