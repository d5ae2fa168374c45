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
    /// <summary>The verb that registers an account, followed by password and email.</summary>
    public string RegisterVerb { get; init; } = "REGISTER";
    /// <summary>The verb that changes an account setting, e.g. followed by nick, PASSWORD, old and new.</summary>
    public string SetVerb { get; init; } = "SET";
}
