using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Views;

/// <summary>
/// Every configured network across all groups with its live health, unread and mentions, and the
/// totals over them. Search narrows the list; Connect all offline and Reconnect recovering start
/// the networks through MainViewModel.ConnectAsync; Open next mention is the main window's; Refresh
/// status re-reads the list and the totals.
/// </summary>
public sealed class GlobalNetworkDashboardWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly ListView _list = new();
    private readonly TextBox _search = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock _summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private bool _connecting;

    private sealed record NetworkRow(string Group, NetworkViewModel Network);

    public GlobalNetworkDashboardWindow(MainViewModel viewModel, Action openNextMention)
    {
        _viewModel = viewModel;
        CodeBuiltWindow.Frame(this, "Global Network Dashboard", 900, 540, 600, 320);

        // The network columns bind to the live view model, so health and counts follow it.
        _list.View = CodeBuiltWindow.Columns(
            ("Group", nameof(NetworkRow.Group), 140.0),
            ("Network", "Network.DisplayLabel", 170.0),
            ("Server", "Network.Profile.Host", 190.0),
            ("Health", "Network.ConnectionQualityStatusText", 140.0),
            ("Unread", "Network.UnreadCount", 60.0),
            ("Mentions", "Network.MentionCount", 70.0));

        var connectOffline = CodeBuiltWindow.RowButton("Connect all offline", 120);
        connectOffline.Click += async (_, _) => await ConnectAllAsync("Offline");
        var reconnect = CodeBuiltWindow.RowButton("Reconnect recovering", 130);
        reconnect.Click += async (_, _) => await ConnectAllAsync("Recovering");
        var nextMention = CodeBuiltWindow.RowButton("Open next mention", 120);
        nextMention.Click += (_, _) => openNextMention();
        var refresh = CodeBuiltWindow.RowButton("Refresh status", 100);
        refresh.Click += (_, _) =>
        {
            Reload();
            _status.Text = "Network status refreshed.";
        };
        var bar = CodeBuiltWindow.ButtonRow(8, connectOffline, reconnect, nextMention, refresh, CodeBuiltWindow.CloseButton(this));
        var label = new TextBlock { Text = "Search", Margin = new Thickness(0, 0, 0, 4) };
        Content = CodeBuiltWindow.Docked(new UIElement[] { _summary, label, _search }, new UIElement[] { bar, _status }, _list);

        _search.TextChanged += (_, _) => Reload();
        WindowPlacementService.Attach(this, "GlobalNetworkDashboard");
        Reload();
    }

    private List<NetworkRow> AllRows()
        => _viewModel.NetworkGroups
            .SelectMany(g => g.Networks.Where(n => !n.IsRetired).Select(n => new NetworkRow(g.Name, n)))
            .ToList();

    private void Reload()
    {
        var all = AllRows();
        var terms = CodeBuiltWindow.FilterWords(_search);
        _list.ItemsSource = all
            .Where(r => CodeBuiltWindow.HasAllWords($"{r.Group} {r.Network.DisplayLabel} {r.Network.Profile.Host} {r.Network.ConnectionQualityLabel}", terms))
            .ToList();
        // Online, recovering and offline are counted as NetworkGroupViewModel.ConnectionHealthSummaryText counts them.
        int recovering = all.Count(r => r.Network.ConnectionQualityLabel == "Recovering");
        int offline = all.Count(r => r.Network.ConnectionQualityLabel == "Offline");
        _summary.Text = $"{all.Count} network{(all.Count == 1 ? "" : "s")} in {_viewModel.NetworkGroups.Count} group{(_viewModel.NetworkGroups.Count == 1 ? "" : "s")} · "
            + $"{all.Count - recovering - offline} online · {recovering} recovering · {offline} offline · "
            + $"{all.Sum(r => r.Network.UnreadCount)} unread · {all.Sum(r => r.Network.MentionCount)} mentions";
    }

    /// <summary>
    /// Connects, one after another, every disconnected network with a server whose health reads
    /// <paramref name="health"/>. A recovering network waiting out its reconnect delay is
    /// disconnected, and ConnectAsync ends that wait and connects at once.
    /// </summary>
    private async Task ConnectAllAsync(string health)
    {
        if (_connecting) return;
        var networks = AllRows().Select(r => r.Network)
            .Where(n => n.ConnectionQualityLabel == health && n.State == ConnectionState.Disconnected && !string.IsNullOrWhiteSpace(n.Profile.Host))
            .ToList();
        if (networks.Count == 0)
        {
            _status.Text = health == "Offline" ? "There are no configured offline networks to connect." : "No network is waiting to reconnect.";
            return;
        }
        _connecting = true;
        _status.Text = $"Connecting {networks.Count} network{(networks.Count == 1 ? "" : "s")}...";
        int started = 0;
        foreach (var network in networks)
            if (await _viewModel.ConnectAsync(network)) started++;
        _connecting = false;
        _status.Text = $"Started {started} of {networks.Count} connection{(networks.Count == 1 ? "" : "s")}.";
        Reload();
    }
}
