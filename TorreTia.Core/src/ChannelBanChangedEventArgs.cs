/*
 * Describes one channel ban change: its mask, whether it was added or removed, and who set it.
 */
namespace TorreTia.Core;

public sealed class ChannelBanChangedEventArgs : EventArgs
{
    public required string Channel { get; init; }
    public required bool Adding { get; init; }
    public required string Mask { get; init; }
    public required string SetBy { get; init; }
}
