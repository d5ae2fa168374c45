/*
 * Bridges each network client's events to plugin-facing events, and carries plugin calls back to
 * the live connections and UI buffers. The constructor hooks every network already listed in
 * NetworkGroups and then follows the add and remove events. Each attach builds four lambdas that
 * copy client event args into plugin args tagged with the profile name, and keeps a matching undo
 * closure for that network. Events are raised through SafeRaise, which calls each plugin handler
 * on its own, logs what it throws and times slow callbacks. Send and echo methods look the network
 * up by name; echoes marshal onto the UI dispatcher before they touch buffers.
 */
using TorreTia.App.ViewModels;
using TorreTia.Core;
using TorreTia.PluginApi;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace TorreTia.App.Services;

/// <summary>
/// The concrete plugin host: forwards MainViewModel/NetworkClient events to plugins as
/// plugin-API event args, and exposes the bounded script surface (send/echo/network state) backed
/// by the live connections. Lives in the app project because it needs the shell's view-models;
/// the plugin project only ever sees the interfaces.
/// </summary>
public sealed class AppPluginHost : IPluginHost, IDisposable
{
    private readonly MainViewModel _mainViewModel;
    /// <summary>
    /// Set once by Dispose. Every forwarding lambda checks it first, so an event already in flight
    /// during Dispose is not delivered, and AttachToNetwork refuses new networks afterwards.
    /// </summary>
    private bool _disposed;

    public event Action<PluginNumericEventArgs> NumericReceived;
    public event Action<PluginMessageEventArgs> MessageReceived;
    public event Action<PluginServerMessageEventArgs> ServerMessageReceived;
    public event Action<PluginJoinEventArgs> UserJoined;
    public event Action<PluginPartEventArgs> UserParted;

    // Per-network delegate capture so DetachFromNetwork can unhook precisely what AttachToNetwork subscribed - symmetric pairs.
    private readonly Dictionary<NetworkViewModel, Action> _detachByNetwork = new();

    public AppPluginHost(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
        // Cover every network already known at startup, then follow live adds/removes.
        foreach (var n in _mainViewModel.NetworkGroups.SelectMany(g => g.Networks))
            AttachToNetwork(n);

        // These subscriptions are made after the initial loop. A network that shows up in both the
        // loop and NetworkAdded is hooked only once, because AttachToNetwork checks the dictionary
        // first.
        _mainViewModel.NetworkAdded += AttachToNetwork;
        _mainViewModel.NetworkRemoving += DetachFromNetwork;
    }

    public void AttachToNetwork(NetworkViewModel network)
    {
        // Without this guard, a second attach of the same network would subscribe a second set of
        // lambdas, and plugins would get every event twice.
        if (_disposed || _detachByNetwork.ContainsKey(network)) return;

        Action<ChatMessageEventArgs> onMessage = e =>
        {
            // Messages flagged IsHistorical are dropped, so only live traffic reaches plugins.
            // Server-origin messages go to ServerMessageReceived, with the sender's FromNick put
            // in FromServer.
            if (_disposed || e.IsHistorical) return;
            if (e.IsServerOrigin) SafeRaise(ServerMessageReceived, new PluginServerMessageEventArgs
            {
                Network = network.Profile.Name, FromServer = e.FromNick, Target = e.Target,
                Text = e.Text, IsNotice = e.IsNotice
            }, nameof(ServerMessageReceived));
            else SafeRaise(MessageReceived, new PluginMessageEventArgs
            {
                Network = network.Profile.Name, FromNick = e.FromNick, Target = e.Target,
                Text = e.Text, IsAction = e.IsAction, IsNotice = e.IsNotice
            }, nameof(MessageReceived));
        };
        Action<ChannelJoinedEventArgs> onJoined = e =>
        {
            if (_disposed) return;
            SafeRaise(UserJoined, new PluginJoinEventArgs { Network = network.Profile.Name, Channel = e.Channel, Nick = e.Nick, IsSelf = e.IsSelf }, nameof(UserJoined));
        };
        Action<ChannelPartedEventArgs> onParted = e =>
        {
            if (_disposed) return;
            SafeRaise(UserParted, new PluginPartEventArgs { Network = network.Profile.Name, Channel = e.Channel, Nick = e.Nick, IsSelf = e.IsSelf, Reason = e.Reason }, nameof(UserParted));
        };
        Action<NumericEventArgs> onNumeric = e =>
        {
            if (_disposed) return;
            SafeRaise(NumericReceived, new PluginNumericEventArgs
            {
                Network = network.Profile.Name, Numeric = e.Numeric, Parameters = e.Message.Parameters.ToArray()
            }, nameof(NumericReceived));
        };

        // The undo closure below captures these same delegate instances, so its -= calls remove
        // exactly what was added here.
        network.Client.Numeric += onNumeric;
        network.Client.MessageReceived += onMessage;
        network.Client.ChannelJoined += onJoined;
        network.Client.ChannelParted += onParted;
        _detachByNetwork[network] = () =>
        {
            network.Client.Numeric -= onNumeric;
            network.Client.MessageReceived -= onMessage;
            network.Client.ChannelJoined -= onJoined;
            network.Client.ChannelParted -= onParted;
        };
    }

    public void DetachFromNetwork(NetworkViewModel network)
    {
        // Remove returns false for a network that was never attached or was already detached. A
        // repeat call, such as NetworkRemoving followed by Dispose, therefore does nothing.
        if (!_detachByNetwork.Remove(network, out var undo)) return;
        try
        {
            undo();
        }
        catch (Exception ex)
        {
            // A failure while unhooking is logged instead of rethrown, so the loop in Dispose goes
            // on to the remaining networks.
            ErrorLogService.Write("Plugin host detach: " + network.Profile.Name, ex);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _mainViewModel.NetworkAdded -= AttachToNetwork;
        _mainViewModel.NetworkRemoving -= DetachFromNetwork;
        // ToList takes a snapshot of the keys, because DetachFromNetwork removes entries from the
        // dictionary while this loop runs.
        foreach (var network in _detachByNetwork.Keys.ToList()) DetachFromNetwork(network);
        // Nulling the events drops every plugin subscriber, so the host no longer holds references
        // to plugin handlers.
        NumericReceived = null;
        MessageReceived = null;
        ServerMessageReceived = null;
        UserJoined = null;
        UserParted = null;
    }

    /// <summary>
    /// GetInvocationList lets each subscriber run separately and be timed on its own. The finally
    /// block runs even when a handler throws. A handler that throws after 150 ms is logged twice:
    /// once as an error and once as a slow operation against the 100 ms threshold.
    /// </summary>
    private static void SafeRaise<T>(Action<T> handlers, T args, string eventName)
    {
        if (handlers == null) return;
        foreach (var handler in handlers.GetInvocationList().Cast<Action<T>>())
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                handler(args);
            }
            catch (Exception ex)
            {
                // One faulty plugin must not break event delivery to the others, nor the
                // application's IRC event processing - logged, never rethrown.
                var pluginName = handler.Method.DeclaringType?.FullName ?? "unknown plugin";
                ErrorLogService.Write($"Plugin callback {pluginName}.{handler.Method.Name} ({eventName})", ex);
            }
            finally
            {
                sw.Stop();
                if (sw.ElapsedMilliseconds >= 100)
                {
                    var pluginName = handler.Method.DeclaringType?.FullName ?? "unknown plugin";
                    UiResponsivenessMonitor.LogSlowOperation(
                        $"plugin:{eventName}:{pluginName}.{handler.Method.Name}",
                        sw.Elapsed, "(plugin)", "(callback)", 0, 0, 100);
                }
            }
        }
    }

    /// <summary>
    /// Matches profile names case-insensitively, and the first match wins. It returns null for an
    /// unknown name, and each caller then quietly does nothing.
    /// </summary>
    private NetworkViewModel Find(string network) => _mainViewModel.NetworkGroups
        .SelectMany(g => g.Networks)
        .FirstOrDefault(n => string.Equals(n.Profile.Name, network, StringComparison.OrdinalIgnoreCase));

    public void SendMessage(string network, string target, string text)
    {
        var net = Find(network);
        if (net != null)
        {
            // The session generation is captured at call time. It is handed to
            // ObserveLiveSessionSend together with the deferred send delegate and a label naming
            // the plugin operation.
            var sendGeneration = net.CaptureLiveSessionGeneration();
            net.ObserveLiveSessionSend(sendGeneration,
                () => net.Client.PrivmsgAsync(target, text),
                $"Plugin SendMessage ({network})");
        }
    }

    public void SendNotice(string network, string target, string text)
    {
        var net = Find(network);
        if (net != null)
        {
            var sendGeneration = net.CaptureLiveSessionGeneration();
            net.ObserveLiveSessionSend(sendGeneration,
                () => net.Client.NoticeAsync(target, text),
                $"Plugin SendNotice ({network})");
        }
    }

    public void SendAction(string network, string target, string text)
    {
        var net = Find(network);
        if (net != null)
        {
            var ctcp = "\u0001ACTION " + text + "\u0001";
            var sendGeneration = net.CaptureLiveSessionGeneration();
            net.ObserveLiveSessionSend(sendGeneration,
                () => net.Client.PrivmsgAsync(target, ctcp),
                $"Plugin SendAction ({network})");
        }
    }

    /// <summary>
    /// Silent WHOIS (Script DSL whois()) - the nick is registered on the UI thread before the
    /// WHOIS is sent so the reply is caught by the handler.
    /// </summary>
    public void SendSilentWhois(string network, string nick)
    {
        // A nick that is blank, contains any whitespace, or contains CR, LF or NUL is dropped
        // silently, so it cannot split into extra arguments or extra protocol lines.
        if (string.IsNullOrWhiteSpace(nick) || nick.Any(char.IsWhiteSpace) || nick.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) return;
        var net = Find(network);
        if (net == null) return;
        var dispatcher = Application.Current?.Dispatcher;
        // If there is no dispatcher, or it is shutting down, nothing is registered and no WHOIS is
        // sent.
        if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;
        if (dispatcher.CheckAccess())
        {
            net.RegisterScriptWhois(nick);
        }
        else
        {
            // Invoke, not BeginInvoke, blocks this thread until registration has run, so the WHOIS
            // below can only be sent after it.
            dispatcher.Invoke(() => net.RegisterScriptWhois(nick));
        }
        var sendGeneration = net.CaptureLiveSessionGeneration();
        net.ObserveLiveSessionSend(sendGeneration,
            () => net.Client.WhoisAsync(nick),
            $"Plugin silent WHOIS ({network})");
    }

    public void SendRaw(string network, string line)
    {
        var net = Find(network);
        if (net != null)
        {
            var sendGeneration = net.CaptureLiveSessionGeneration();
            net.ObserveLiveSessionSend(sendGeneration,
                () => net.Client.SendRawAsync(line),
                $"Plugin SendRaw ({network})");
        }
    }

    /// <summary>
    /// Lists only networks whose State is Connected; networks in other states are left out.
    /// </summary>
    public IReadOnlyList<string> GetConnectedNetworks() => _mainViewModel.NetworkGroups.SelectMany(g => g.Networks).Where(n => n.State == ConnectionState.Connected).Select(n => n.Profile.Name).ToList();

    /// <summary>
    /// An unknown network gives an empty list rather than null, and the channel names are copied
    /// into a new list.
    /// </summary>
    public IReadOnlyList<string> GetJoinedChannels(string network) => Find(network)?.Client.Channels.Keys.ToList() ?? new List<string>();

    public IReadOnlyList<string> GetChannelUsers(string network, string channel)
    {
        var n = Find(network);
        // An unknown network or an unknown channel both give an empty list.
        return n != null && n.Client.TryGetChannelState(channel, out var cs)
            ? (IReadOnlyList<string>)cs.Users.Keys.ToList()
            : new List<string>();
    }

    public string GetCurrentNick(string network) => Find(network)?.Client.CurrentNick;

    public void Echo(string network, string target, string text)
    {
        var net = Find(network);
        if (net == null) return;
        var dispatcher = Application.Current?.Dispatcher;
        // Off the UI thread the work is posted with BeginInvoke, so Echo returns before the line
        // appears. With no Application, it runs inline on the caller's thread.
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(new System.Action(() => EchoLocal(net, network, target, text)));
        else
            EchoLocal(net, network, target, text);
    }

    public void EchoActiveUnless(string network, string excludedTarget, string text)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new System.Action(() => EchoActiveUnlessOnUiThread(network, excludedTarget, text)));
            return;
        }
        EchoActiveUnlessOnUiThread(network, excludedTarget, text);
    }

    private void EchoActiveUnlessOnUiThread(string network, string excludedTarget, string text)
    {
        var buffer = _mainViewModel.ActiveBuffer;
        if (buffer == null) return;
        var net = Find(network);
        if (net == null) return;
        // The line is suppressed only when the active buffer belongs to this network and its name
        // equals excludedTarget under the client's IRC comparison. An active buffer of another
        // network with the same name still gets the line.
        if (net.Buffers.Contains(buffer) && net.Client.IrcEquals(buffer.Name, excludedTarget)) return;
        buffer.AddLine(MessageKind.System, "", text);
    }

    public void EchoActive(string network, string text)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new System.Action(() => EchoActiveOnUiThread(network, text)));
            return;
        }
        EchoActiveOnUiThread(network, text);
    }

    /// <summary>Writes to the active buffer, falling back to the named network's own status
    /// buffer when nothing is active.</summary>
    private void EchoActiveOnUiThread(string network, string text)
    {
        try
        {
            // ActiveBuffer may belong to any network. The named network is used only to find a
            // fallback.
            var target = _mainViewModel.ActiveBuffer ?? Find(network)?.ServerBuffer;
            if (target == null) return;
            target.AddLine(MessageKind.System, "", text);
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Plugin EchoActive (" + network + ")", ex);
        }
    }

    private void EchoLocal(NetworkViewModel net, string network, string target, string text)
    {
        try
        {
            // A channel target writes to its existing channel buffer, or to the server buffer if
            // none matches, and never creates a channel buffer. Any other target gets a query
            // buffer, created if it is missing.
            var buffer = net.Client.IsChannelName(target)
                ? net.Buffers.FirstOrDefault(b => b.Kind == BufferKind.Channel && net.Client.IrcEquals(b.Name, target)) ?? net.ServerBuffer
                : net.GetOrCreateBuffer(target, BufferKind.Query);
            buffer.AddLine(MessageKind.System, "", text);
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Plugin Echo (" + network + ")", ex);
        }
    }
}
