using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Views;

/// <summary>
/// Watches one channel while it stays open: its current modes and everyone on it with their
/// channel status, account and host, refreshed every two seconds from the client's channel state.
/// </summary>
public sealed class WatchChannelModeWindow : Window
{
    private readonly string _channel;
    private readonly NetworkViewModel _network;
    private readonly TextBlock _modes = new() { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly ListView _users = new();
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };

    private sealed record UserRow(string Nick, string Status, string Account, string Host);

    public WatchChannelModeWindow(string channel, NetworkViewModel network)
    {
        _channel = channel;
        _network = network;
        CodeBuiltWindow.Frame(this, "Users on " + channel, 680, 540, 420, 300);

        _users.View = CodeBuiltWindow.Columns(
            ("Nick", nameof(UserRow.Nick), 160.0),
            ("Status", nameof(UserRow.Status), 70.0),
            ("Account", nameof(UserRow.Account), 140.0),
            ("Host", nameof(UserRow.Host), 260.0));

        var close = CodeBuiltWindow.CloseButton(this);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Margin = new Thickness(0, 8, 0, 0);
        Content = CodeBuiltWindow.Docked(new UIElement[] { _modes }, new UIElement[] { close, _status }, _users);

        _timer.Tick += (_, _) => Refresh();
        Loaded += (_, _) =>
        {
            Refresh();
            _timer.Start();
        };
        Closed += (_, _) => _timer.Stop();
        WindowPlacementService.Attach(this, "WatchChannelMode");
    }

    private void Refresh()
    {
        var client = _network.Client;
        if (!client.TryGetChannelState(_channel, out var state))
        {
            _modes.Text = "You are not on " + _channel + " on this connection.";
            _users.ItemsSource = null;
            _status.Text = "";
            return;
        }

        var modes = new string(state.Modes.OrderBy(m => m).ToArray());
        var parameters = state.ParameterModes.OrderBy(p => p.Key).Select(p => p.Value).ToList();
        _modes.Text = "Modes: " + (modes.Length == 0 ? "none" : "+" + modes + (parameters.Count == 0 ? "" : " " + string.Join(' ', parameters)));

        var letters = client.PrefixModeLetters;
        var symbols = client.PrefixModeSymbols;
        // Highest status first (the order the server lists its prefixes in), then by nick.
        int Rank(ChannelUser user)
        {
            for (var i = 0; i < letters.Length; i++)
                if (user.Modes.Contains(letters[i])) return i;
            return letters.Length;
        }
        var selected = (_users.SelectedItem as UserRow)?.Nick;
        var rows = state.Users.Values
            .OrderBy(Rank)
            .ThenBy(u => u.Nick, StringComparer.OrdinalIgnoreCase)
            .Select(u => new UserRow(
                u.Nick,
                string.Concat(letters.Select((letter, i) => u.Modes.Contains(letter) && i < symbols.Length ? symbols[i].ToString() : "")),
                u.Account ?? "",
                string.IsNullOrEmpty(u.Host) ? "" : $"{u.User}@{u.Host}"))
            .ToList();
        _users.ItemsSource = rows;
        if (selected is not null) _users.SelectedItem = rows.FirstOrDefault(r => r.Nick == selected);
        _status.Text = $"{rows.Count} user{(rows.Count == 1 ? "" : "s")} - updated {DateTime.Now:T}";
    }
}
