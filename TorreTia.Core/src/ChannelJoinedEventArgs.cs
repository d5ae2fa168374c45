/*
 * Reports a nick joining a channel, with flags for the self case and for membership recovery, plus
 * an optional user host.
 */
namespace TorreTia.Core;

public sealed class ChannelJoinedEventArgs : EventArgs
{
    public required string Channel { get; init; }
    public required string Nick { get; init; }
    public bool IsSelf { get; init; }
    public bool IsMembershipRecovery { get; init; }
    public string? UserHost { get; init; }
}
