namespace TorreTia.Scripting;

/// <summary>
/// Captured script predefined locals used when a timer handler runs later.
/// </summary>
public sealed record ScriptTimerContext(
    string? Nick,
    string? Channel,
    string? UserHost,
    string? EventType,
    string? Target,
    int UserLevel,
    int MatchedLevel);
