/*
 * Holds event data for CTCP traffic and ISON lookups: replies received from a nick, requests with
 * optional arguments, a target and whether they were answered, and the list of nicks found online.
 */
namespace TorreTia.Core;

public sealed class CtcpReplyEventArgs : EventArgs
{
    public required string Nick { get; init; }
    public required string Command { get; init; }
    public required string Text { get; init; }
}

public sealed class CtcpRequestEventArgs : EventArgs
{
    public required string Nick { get; init; }
    public required string Command { get; init; }
    public string? Args { get; init; }
    public required bool WasAnswered { get; init; }
    public string? Target { get; init; }
}

public sealed class IsonResultEventArgs : EventArgs
{
    public required IReadOnlyList<string> OnlineNicks { get; init; }
}
