/*
 * Reports a channel mode change as raw mode text with who set it.
 */
namespace TorreTia.Core;

public sealed class ModeChangedEventArgs : EventArgs
{
    public required string Channel { get; init; }
    public required string SetBy { get; init; }
    public required string ModeText { get; init; }
}
