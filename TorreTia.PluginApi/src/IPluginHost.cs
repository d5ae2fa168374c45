namespace TorreTia.PluginApi;

/// <summary>
/// The client's side of the contract, handed to each plugin through Initialize.
/// </summary>
public interface IPluginHost
{
    void SendMessage(string network, string target, string text);
    void SendNotice(string network, string target, string text);
    void SendAction(string network, string target, string text);
    /// <summary>
    /// The line is sent as given; the default SendSilentWhois goes through here, so implementations
    /// get it without overriding anything.
    /// </summary>
    void SendRaw(string network, string line);

    // Fire-and-forget WHOIS that the client expects and silences (the $WHOIS path).
    void SendSilentWhois(string network, string nick) => SendRaw(network, $"WHOIS {nick}");

    IReadOnlyList<string> GetConnectedNetworks();
    IReadOnlyList<string> GetJoinedChannels(string network);
    IReadOnlyList<string> GetChannelUsers(string network, string channel);
    /// <summary>
    /// Nullable, so callers must check before using the nick.
    /// </summary>
    string? GetCurrentNick(string network);

    // Echo text into a specific window on that network.
    void Echo(string network, string target, string text);
    // Echo into whatever window is currently focused (status window if no selection)
    // without making it the active thing the user was looking at.
    void EchoActive(string network, string text);
    // Echo into the focused window, unless focus happens to be on it already -
    // in which case the cursor was parked there deliberately (e.g. the Nick
    // List window) and it's left untouched.
    void EchoActiveUnless(string network, string excludedTarget, string text);

    // Event stream for incoming numerics/PRIVMSG/JOIN/PART that the host didn't consume itself.
    event Action<PluginNumericEventArgs> NumericReceived;
    event Action<PluginMessageEventArgs> MessageReceived;
    /// <summary>
    /// Messages from a server arrive here rather than through MessageReceived, with FromServer in
    /// place of a nick.
    /// </summary>
    event Action<PluginServerMessageEventArgs> ServerMessageReceived;
    event Action<PluginJoinEventArgs> UserJoined;
    event Action<PluginPartEventArgs> UserParted;
}

/// <summary>
/// Every property is init-only, so a handler cannot change what later subscribers see.
/// </summary>
public sealed class PluginMessageEventArgs : EventArgs
{
    public required string Network { get; init; }
    public required string FromNick { get; init; }   // "name/ident/host"
    public required string Target { get; init; }
    public required string Text { get; init; }
    public required bool IsAction { get; init; }
    public required bool IsNotice { get; init; }
}

public sealed class PluginServerMessageEventArgs : EventArgs
{
    public required string Network { get; init; }
    public required string FromServer { get; init; }
    public required string Target { get; init; }
    public required string Text { get; init; }
    public required bool IsNotice { get; init; }
}

public sealed class PluginJoinEventArgs : EventArgs
{
    public required string Network { get; init; }
    public required string Channel { get; init; }
    public required string Nick { get; init; }
    public required bool IsSelf { get; init; }
}

public sealed class PluginPartEventArgs : EventArgs
{
    public required string Network { get; init; }
    public required string Channel { get; init; }
    public required string Nick { get; init; }
    public required bool IsSelf { get; init; }
    /// <summary>
    /// Unlike the other fields this is optional and may be null when no reason is given.
    /// </summary>
    public string? Reason { get; init; }
}

public sealed class PluginNumericEventArgs : EventArgs
{
    public required string Network { get; init; }
    public required int Numeric { get; init; }
    public required IReadOnlyList<string> Parameters { get; init; }
}
