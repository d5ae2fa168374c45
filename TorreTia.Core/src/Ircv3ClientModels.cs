/*
 * Event-argument types carry parsed IRC client events to subscribers: historical state changes,
 * chat messages, typing, away status, account and user/host changes. All properties are init-only,
 * and required members must be set when the object is created.
 */
namespace TorreTia.Core;

public sealed class HistoricalStateEventArgs : EventArgs
{
    public required string Command { get; init; }
    public string? Channel { get; init; }
    public string? Nick { get; init; }
    public string? TargetNick { get; init; }
    public string? Actor { get; init; }
    public string? Reason { get; init; }
    public bool IsSelf { get; init; }
    /// <summary>
    /// Defaults to the local time at construction unless the creator supplies a timestamp.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;
}

public sealed class ChatMessageEventArgs : EventArgs
{
    public required string FromNick { get; init; }
    public required string Target { get; init; }
    public required string Text { get; init; }
    public string? FromUserHost { get; init; }
    public bool IsAction { get; init; }
    public bool IsNotice { get; init; }
    /// <summary>
    /// Null when no channel status prefix was set by the creator.
    /// </summary>
    public char? ChannelStatusPrefix { get; init; }
    public string? MessageId { get; init; }
    public bool IsHistorical { get; init; }
    public bool IsServerOrigin { get; init; }
    /// <summary>
    /// Like the historical event, this falls back to construction time when no timestamp is
    /// assigned.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;
}

public sealed class TypingEventArgs : EventArgs
{
    public required string Nick { get; init; }
    public required string Target { get; init; }
    public required TypingState State { get; init; }
}

public sealed class UserAwayChangedEventArgs : EventArgs
{
    public required string Nick { get; init; }
    public required bool IsAway { get; init; }
    /// <summary>
    /// May stay null even when IsAway is true, since only Nick and IsAway are required.
    /// </summary>
    public string? AwayMessage { get; init; }
}

public sealed class UserAccountChangedEventArgs : EventArgs
{
    public required string Nick { get; init; }
    /// <summary>
    /// Nullable, so subscribers must handle a change event that carries no account value.
    /// </summary>
    public string? Account { get; init; }
}

public sealed class UserHostChangedEventArgs : EventArgs
{
    public required string Nick { get; init; }
    public required string User { get; init; }
    public required string Host { get; init; }
}

public sealed class SelfAwayChangedEventArgs : EventArgs
{
    public required bool IsAway { get; init; }
}
