/*
 * Reports a user quitting, with optional reason and host, or a user killed by another nick.
 */
namespace TorreTia.Core;

public sealed class UserQuitEventArgs : EventArgs
{
    public required string Nick { get; init; }
    public string? Reason { get; init; }
    public string? UserHost { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null when no channels are given.
    /// </summary>
    public IReadOnlyList<string> AffectedChannels { get; init; } = Array.Empty<string>();
}

public sealed class UserKilledEventArgs : EventArgs
{
    public required string TargetNick { get; init; }
    public required string Killer { get; init; }
    public string? Reason { get; init; }
}
