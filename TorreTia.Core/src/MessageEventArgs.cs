/*
 * Event data for messages and actions, sent either to a channel or privately. Each type keeps the
 * full parsed IrcMessage next to the sender and text taken from it, and the channel forms also
 * name the channel.
 */
namespace TorreTia.Core;

public sealed class ChannelMessageEventArgs : EventArgs
{
    public required IrcMessage Message { get; init; }
    public required string Channel { get; init; }
    public required string Sender { get; init; }
    public required string Text { get; init; }
}

public sealed class ChannelActionEventArgs : EventArgs
{
    public required IrcMessage Message { get; init; }
    public required string Channel { get; init; }
    public required string Sender { get; init; }
    public required string Text { get; init; }
}

/// <summary>
/// The private forms carry no target, only the sender.
/// </summary>
public sealed class PrivateMessageEventArgs : EventArgs
{
    public required IrcMessage Message { get; init; }
    public required string Sender { get; init; }
    public required string Text { get; init; }
}

public sealed class PrivateActionEventArgs : EventArgs
{
    public required IrcMessage Message { get; init; }
    public required string Sender { get; init; }
    public required string Text { get; init; }
}
