/*
 * Reports a nick kicked from a channel by a kicker, with an optional reason and user host; IsSelf
 * flags the self case.
 */
namespace TorreTia.Core;

public sealed class ChannelKickedEventArgs : EventArgs
{
    public required string Channel { get; init; }
    public required string Nick { get; init; }
    public required string Kicker { get; init; }
    public string? Reason { get; init; }
    public string? UserHost { get; init; }
    public bool IsSelf { get; init; }
}
