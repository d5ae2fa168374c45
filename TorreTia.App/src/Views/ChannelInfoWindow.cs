/*
 * Shows a read-only snapshot of one channel buffer: its name, network, topic, user count and
 * modes, the user's own channel status, connection details and live activity lines. Refresh reads
 * all of it from the buffer, its network and that network's client when the window opens, and
 * again after the settings dialog closes. The window closes itself when the buffer raises Retired.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Views;

public partial class ChannelInfoWindow : Window
{
    private readonly BufferViewModel _buffer;

    public ChannelInfoWindow(BufferViewModel buffer)
    {
        InitializeComponent();
        _buffer = buffer;
        _buffer.Retired += Buffer_Retired;
        // Removing the handler on Closed stops the buffer's event from keeping this closed window
        // alive and from queuing Close on it later.
        Closed += (_, _) => _buffer.Retired -= Buffer_Retired;
        WindowPlacementService.Attach(this, "ChannelInfo");
        Refresh();
    }

    private void Refresh()
    {
        var network = _buffer.Network;
        var client = network.Client;
        HeadingText.Text = _buffer.Name;
        // When the client reports no network name, the profile's name is shown instead.
        SubtitleText.Text = client.NetworkName ?? network.Profile.Name;
        TopicText.Text = string.IsNullOrWhiteSpace(_buffer.Topic) ? "No topic is currently set." : _buffer.Topic;
        var users = _buffer.Users.Count;
        var modes = string.IsNullOrWhiteSpace(_buffer.ModesDisplay) ? "-" : _buffer.ModesDisplay;
        ChannelText.Text = $"Users: {users}\nModes: {modes}";
        MyStatusText.Text = BuildMyStatus();
        var serverName = client.CurrentServerName;
        if (string.IsNullOrWhiteSpace(serverName)) serverName = network.Profile.Host;
        var security = network.Profile.UseTls ? "TLS protected" : "Plain connection";
        // Lag is rounded to whole milliseconds and clamped at zero, so 12.6 ms shows as "13 ms"
        // and a negative value as "0 ms".
        var latency = network.LastLag is { } lag ? $"{Math.Max(0, (int)Math.Round(lag.TotalMilliseconds))} ms" : "Not measured yet";
        var reconnects = network.ReconnectCount;
        ConnectionText.Text = $"Server: {serverName}\nSecurity: {security}\nLatency: {latency}\nReconnects this session: {reconnects}";
        var activity = new List<string>();
        if (!string.IsNullOrWhiteSpace(_buffer.TypingText)) activity.Add(_buffer.TypingText);
        if (!string.IsNullOrWhiteSpace(_buffer.RecentMovementText)) activity.Add(_buffer.RecentMovementText);
        if (!string.IsNullOrWhiteSpace(_buffer.RecentProtectionText)) activity.Add(_buffer.RecentProtectionText);
        ActivityText.Text = activity.Count == 0 ? "No recent live activity indicators." : string.Join("\n", activity);
    }

    private string BuildMyStatus()
    {
        var client = _buffer.Network.Client;
        // The fallback is used when the client has no entry for this buffer's name, or has no user
        // state for the current nick in that channel.
        if (!client.Channels.TryGetValue(_buffer.Name, out var channel)
            || !client.TryGetChannelUserState(channel.Name, client.CurrentNick, out var state))
        {
            return $"Nick: {client.CurrentNick}\nChannel privilege: unknown";
        }

        var privileges = new List<string>();
        var modes = client.PrefixModeLetters;
        var symbols = client.PrefixModeSymbols;
        // Prefix letters and symbols are paired by index, and privileges are listed in the letter
        // order. For example, letters "ov" with symbols "@+" and a state holding 'v' give "Voice
        // (+v)". A letter beyond the end of the symbols string gets an empty symbol.
        for (var i = 0; i < modes.Length; i++)
        {
            var mode = modes[i];
            if (!state.Modes.Contains(mode)) continue;
            var symbol = i < symbols.Length ? symbols[i].ToString() : "";
            privileges.Add(FormatPrivilege(mode, symbol));
        }

        var privilegeLine = privileges.Count == 0 ? "normal user" : string.Join(", ", privileges);
        var account = string.IsNullOrWhiteSpace(state.Account) ? "not known" : state.Account;
        var awayStatus = state.IsAway ? "away" : "available";
        return $"Nick: {client.CurrentNick}\nPrivilege: {privilegeLine}\nAccount: {account}\nPresence: {awayStatus}";
    }

    private static string FormatPrivilege(char mode, string symbol)
    {
        // Matching is case-insensitive, but the label keeps the original letter, so 'O' gives
        // "Operator (+O)".
        var label = char.ToLowerInvariant(mode) switch
        {
            'q' => "Owner",
            'a' => "Admin",
            'o' => "Operator",
            'h' => "Half-op",
            'v' => "Voice",
            _ => null
        };
        if (label is not null) return $"{label} (+{mode})";
        // An unknown letter, such as 'y' with symbol '!', gives "Channel privilege (+y, prefix
        // !)".
        return string.IsNullOrWhiteSpace(symbol) ? $"Channel privilege (+{mode})" : $"Channel privilege (+{mode}, prefix {symbol})";
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ChannelSettingsWindow(_buffer.Network, _buffer.Name) { Owner = this };
        dialog.ShowDialog();
        // Refresh runs after the modal dialog returns, so the window shows the channel's values as
        // they stand after any edits.
        Refresh();
    }

    private void Timeline_Click(object sender, RoutedEventArgs e)
    {
        var window = new ActivityTimelineWindow(_buffer) { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// Puts the given channel text (a topic or a command) on the clipboard. A clipboard held by
    /// another program is reported instead of thrown.
    /// </summary>
    public static void CopyChannelCommand(string text)
    {
        try { Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.ExternalException ex)
        {
            MessageBox.Show("Could not copy to the clipboard: " + ex.Message, "TorreTia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Buffer_Retired(object? sender, EventArgs e)
    {
        // Nothing is queued once the dispatcher is shutting down. BeginInvoke queues Close on the
        // window's dispatcher and returns without waiting, whichever thread raises Retired.
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        Dispatcher.BeginInvoke(new Action(Close));
    }
}
