namespace TorreTia.Scripting;

/// <summary>
/// Immutable snapshot of a script timer's state as reported by the host.
/// </summary>
public sealed record ScriptTimerInfo(
    string Name,
    int RepetitionsRemaining,
    double IntervalSeconds,
    string Command,
    bool IsPaused,
    double? SecondsUntilNextRun = null,
    long ExecutionCount = 0,
    long ErrorCount = 0,
    DateTimeOffset? LastRunUtc = null);
