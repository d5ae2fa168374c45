/*
 * Reports a nick leaving a channel, with an optional reason and user host; IsSelf flags the self
 * case.
 */
namespace TorreTia.Core;

public sealed class ChannelPartedEventArgs : EventArgs
{
    public required string Channel { get; init; }
    public required string Nick { get; init; }
    public string? Reason { get; init; }
    public bool IsSelf { get; init; }
    public string? UserHost { get; init; }
}
