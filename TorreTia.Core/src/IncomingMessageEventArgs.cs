/*
 * Groups event data for protocol-level notifications: raw lines in either direction, numeric
 * replies with their parsed message, lines of a server information query, numerics nobody handled,
 * and client errors with an optional exception.
 */
namespace TorreTia.Core;

public sealed class RawLineEventArgs : EventArgs
{
    public required string Line { get; init; }
    /// <summary>
    /// Separates lines the client sent from lines it received.
    /// </summary>
    public required bool Outgoing { get; init; }
}

public sealed class NumericEventArgs : EventArgs
{
    public required int Numeric { get; init; }
    public required IrcMessage Message { get; init; }
}

public sealed class ServerInfoQueryLineEventArgs : EventArgs
{
    public required string Command { get; init; }
    public required int Numeric { get; init; }
    public required string Text { get; init; }
    public required bool IsTerminal { get; init; }
    public required string Raw { get; init; }
}

public sealed class UnhandledNumericEventArgs : EventArgs
{
    public required int Numeric { get; init; }
    public required IrcMessage Message { get; init; }
    public string? ActiveServerInfoQuery { get; init; }
}

public sealed class ClientErrorEventArgs : EventArgs
{
    public required string Message { get; init; }
    public Exception? Exception { get; init; }
}
