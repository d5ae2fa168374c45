/*
 * Reports a channel's new topic and, optionally, the nick that set it.
 */
namespace TorreTia.Core;

public sealed class TopicChangedEventArgs : EventArgs
{
    public required string Channel { get; init; }
    public required string Topic { get; init; }
    public string? SetByNick { get; init; }
}
