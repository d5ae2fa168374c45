/*
 * Reports a failed channel join with the server's numeric reply code and its reason.
 */
namespace TorreTia.Core;

public sealed class ChannelJoinFailedEventArgs : EventArgs
{
    public required string Channel { get; init; }
    public required int Numeric { get; init; }
    public required string Reason { get; init; }
}
