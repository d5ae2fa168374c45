namespace TorreTia.App.Services;

/// <summary>
/// Process-wide hooks through which in-process plug-ins see incoming messages before they are shown
/// (and may rewrite or suppress them) and WHOIS results. NetworkViewModel raises them on the client
/// thread, and builds the argument arrays only while a listener exists.
/// </summary>
public static class PluginHooks
{
    /// <summary>
    /// Arguments: network id, sender, host mask, then text and buffer name (private, notice and
    /// server messages) or target and text (actions and channel messages), and last the
    /// <see cref="PluginHookData"/>. A handler may replace the text and channel slots in place.
    /// </summary>
    public static event Action<object[]>? IncomingMessage;

    /// <summary>Arguments: network id and the nick the WHOIS was for.</summary>
    public static event Action<object[]>? WhoisResult;

    public static bool HasIncomingListeners => IncomingMessage is not null;

    public static bool HasWhoisListeners => WhoisResult is not null;

    public static void RaiseIncomingMessage(object[] args) => IncomingMessage?.Invoke(args);

    /// <summary>Null arguments (no listener when the reply arrived) raise nothing.</summary>
    public static void RaiseWhoisResult(object[]? args)
    {
        if (args is not null) WhoisResult?.Invoke(args);
    }
}

/// <summary>
/// The per-message state an incoming-message hook shares with the client: the channel the message
/// came in on, and whether a plug-in asked for it not to be shown.
/// </summary>
public sealed class PluginHookData(string? channel)
{
    public string? Channel { get; } = channel;

    public bool Suppress { get; set; }
}
