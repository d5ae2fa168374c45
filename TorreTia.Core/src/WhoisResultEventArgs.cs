/*
 * Wraps a WhoisInfo result so it can be raised as an event.
 */
namespace TorreTia.Core;

public sealed class WhoisResultEventArgs : EventArgs
{
    public required WhoisInfo Info { get; init; }
}
