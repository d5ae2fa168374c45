namespace TorreTia.Core;

/// <summary>
/// IRC services convention for a set of networks: the services nick and the identify command template.
/// </summary>
public sealed class ServicesConvention
{
    /// <summary>
    /// Every network listed here shares the nick and identify template below.
    /// </summary>
    public required string[] NetworkNames { get; init; }
    public required string ServicesNick { get; init; }
    public required string IdentifyTemplate { get; init; }
}
