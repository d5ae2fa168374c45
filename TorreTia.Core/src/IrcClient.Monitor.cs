using System.Collections.Concurrent;

namespace TorreTia.Core;

/// <summary>
/// A notice sent to a channel.
/// </summary>
public sealed class ChanNoticeEventArgs : EventArgs
{
    public required string Sender { get; init; }
    public required string Text { get; init; }
    public bool IsAction { get; init; }
    /// <summary>
    /// The server-supplied time when the line carried one, otherwise the local receipt time.
    /// </summary>
    public DateTimeOffset? ReceivedAt { get; init; }
}

/// <summary>
/// A WATCH report (600 RPL_LOGON, 604 RPL_NOWON) that a watched nick is online.
/// </summary>
public sealed class OnlineNotifyEventArgs : EventArgs
{
    public required string Nick { get; init; }
}

/// <summary>
/// A WATCH report (601 RPL_LOGOFF, 605 RPL_NOWOFF) that a watched nick is offline.
/// </summary>
public sealed class OfflineNotifyEventArgs : EventArgs
{
    public required string Nick { get; init; }
}

/// <summary>
/// One entry of the MONITOR list (732 RPL_MONLIST). Target is the nick the reply was addressed to.
/// </summary>
public sealed class MonitorListEventArgs : EventArgs
{
    public required string Target { get; init; }
    public required string Nick { get; init; }
}

/// <summary>
/// 734 ERR_MONLISTFULL: the server refused to add more nicks to the MONITOR list.
/// </summary>
public sealed class MonitorListFullEventArgs : EventArgs
{
    public required string RawLine { get; init; }
}

/// <summary>
/// 733 RPL_ENDOFMONLIST: the end of the MONITOR list the server reported.
/// </summary>
public sealed class MonitorUsageEventArgs : EventArgs
{
    public required string RawLine { get; init; }
}

/// <summary>
/// Runs actions one at a time per key; different keys run independently.
/// </summary>
public sealed class KeyedExclusiveGate
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new(StringComparer.Ordinal);

    public async Task RunAsync(string key, Action action, CancellationToken ct)
    {
        var gate = _gates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            action();
        }
        finally
        {
            gate.Release();
        }
    }
}

public sealed partial class IrcClient
{
    /// <summary>
    /// The gate that serializes per-key handling of inbound events across all clients.
    /// </summary>
    public static KeyedExclusiveGate IngressGate { get; } = new();

    /// <summary>
    /// Runs the action under the gate's lock for the key, after earlier actions for that key.
    /// </summary>
    public Task RunExclusiveAsync(KeyedExclusiveGate gate, string key, CancellationToken ct, Action action)
        => gate.RunAsync(key, action, ct);

    // The events below are derived from RawLine, MessageReceived and Numeric: each handler added
    // is wrapped in an adapter subscribed to the source event, and removing the handler removes
    // the adapter added for it last.
    private readonly List<(string Event, Delegate Handler, Delegate Adapter)> _derivedHandlers = [];

    /// <summary>
    /// Raised for every line received from the server.
    /// </summary>
    public event Action? ActivityObserved
    {
        add => AddDerived(nameof(ActivityObserved), value, (Action<RawLineEventArgs>)(e =>
        {
            if (!e.Outgoing) value!();
        }), h => RawLine += h);
        remove => RemoveDerived<Action<RawLineEventArgs>>(nameof(ActivityObserved), value, h => RawLine -= h);
    }

    /// <summary>
    /// Raised for each NOTICE whose target is a channel.
    /// </summary>
    public event Action<ChanNoticeEventArgs>? ChannelNoticeReceived
    {
        add => AddDerived(nameof(ChannelNoticeReceived), value, (Action<ChatMessageEventArgs>)(e =>
        {
            if (!e.IsNotice || !IsChannelName(e.Target)) return;
            value!(new ChanNoticeEventArgs
            {
                Sender = e.FromNick,
                Text = e.Text,
                IsAction = e.IsAction,
                ReceivedAt = e.Timestamp,
            });
        }), h => MessageReceived += h);
        remove => RemoveDerived<Action<ChatMessageEventArgs>>(nameof(ChannelNoticeReceived), value, h => MessageReceived -= h);
    }

    /// <summary>
    /// WATCH: a watched nick logged on (600) or is online now (604).
    /// </summary>
    public event Action<OnlineNotifyEventArgs>? OnlineNotifyReceived
    {
        add => AddDerived(nameof(OnlineNotifyReceived), value, (Action<NumericEventArgs>)(e =>
        {
            if (e.Numeric is 600 or 604 && WatchNick(e.Message) is { } nick)
                value!(new OnlineNotifyEventArgs { Nick = nick });
        }), h => Numeric += h);
        remove => RemoveDerived<Action<NumericEventArgs>>(nameof(OnlineNotifyReceived), value, h => Numeric -= h);
    }

    /// <summary>
    /// WATCH: a watched nick logged off (601) or is offline now (605).
    /// </summary>
    public event Action<OfflineNotifyEventArgs>? OfflineNotifyReceived
    {
        add => AddDerived(nameof(OfflineNotifyReceived), value, (Action<NumericEventArgs>)(e =>
        {
            if (e.Numeric is 601 or 605 && WatchNick(e.Message) is { } nick)
                value!(new OfflineNotifyEventArgs { Nick = nick });
        }), h => Numeric += h);
        remove => RemoveDerived<Action<NumericEventArgs>>(nameof(OfflineNotifyReceived), value, h => Numeric -= h);
    }

    /// <summary>
    /// MONITOR list (732): raised once per nick on the line.
    /// </summary>
    public event Action<MonitorListEventArgs>? MonitorListReceived
    {
        add => AddDerived(nameof(MonitorListReceived), value, (Action<NumericEventArgs>)(e =>
        {
            if (e.Numeric != 732 || e.Message.Parameters.Count < 2) return;
            var target = e.Message.Parameters[0];
            foreach (var entry in e.Message.Parameters[^1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                value!(new MonitorListEventArgs { Target = target, Nick = entry.Split('!')[0] });
        }), h => Numeric += h);
        remove => RemoveDerived<Action<NumericEventArgs>>(nameof(MonitorListReceived), value, h => Numeric -= h);
    }

    /// <summary>
    /// MONITOR list full (734).
    /// </summary>
    public event Action<MonitorListFullEventArgs>? MonitorListFullReceived
    {
        add => AddDerived(nameof(MonitorListFullReceived), value, (Action<NumericEventArgs>)(e =>
        {
            if (e.Numeric == 734) value!(new MonitorListFullEventArgs { RawLine = e.Message.Raw });
        }), h => Numeric += h);
        remove => RemoveDerived<Action<NumericEventArgs>>(nameof(MonitorListFullReceived), value, h => Numeric -= h);
    }

    /// <summary>
    /// End of the MONITOR list (733).
    /// </summary>
    public event Action<MonitorUsageEventArgs>? MonitorUsageReceived
    {
        add => AddDerived(nameof(MonitorUsageReceived), value, (Action<NumericEventArgs>)(e =>
        {
            if (e.Numeric == 733) value!(new MonitorUsageEventArgs { RawLine = e.Message.Raw });
        }), h => Numeric += h);
        remove => RemoveDerived<Action<NumericEventArgs>>(nameof(MonitorUsageReceived), value, h => Numeric -= h);
    }

    /// <summary>
    /// The nick a WATCH numeric reports: the parameter after the client's own nick.
    /// </summary>
    private static string? WatchNick(IrcMessage msg)
        => msg.Parameters.Count >= 2 && !string.IsNullOrWhiteSpace(msg.Parameters[1]) ? msg.Parameters[1] : null;

    private void AddDerived<T>(string eventName, Delegate? handler, T adapter, Action<T> subscribe) where T : Delegate
    {
        if (handler is null) return;
        lock (_derivedHandlers) _derivedHandlers.Add((eventName, handler, adapter));
        subscribe(adapter);
    }

    private void RemoveDerived<T>(string eventName, Delegate? handler, Action<T> unsubscribe) where T : Delegate
    {
        if (handler is null) return;
        T? adapter = null;
        lock (_derivedHandlers)
        {
            var index = _derivedHandlers.FindLastIndex(x => x.Event == eventName && x.Handler.Equals(handler));
            if (index < 0) return;
            adapter = (T)_derivedHandlers[index].Adapter;
            _derivedHandlers.RemoveAt(index);
        }
        unsubscribe(adapter);
    }
}
