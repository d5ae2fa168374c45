/*
 * Reports a nick change from old to new; IsSelf flags the self case.
 */
namespace TorreTia.Core;

public sealed class NickChangedEventArgs : EventArgs
{
    public required string OldNick { get; init; }
    public required string NewNick { get; init; }
    public bool IsSelf { get; init; }
}
