/*
 * Reports a services identify outcome; IsSuccess and IsFailure simply return Success and its
 * negation.
 */
namespace TorreTia.Core;

public sealed class ServicesIdentifyEventArgs : EventArgs
{
    public required bool Success { get; init; }
    public required string ServicesNick { get; init; }
    public required string Message { get; init; }
    public bool IsSuccess => Success;
    public bool IsFailure => !Success;
}
