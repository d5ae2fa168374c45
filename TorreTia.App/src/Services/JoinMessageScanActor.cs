namespace TorreTia.App.Services;

/// <summary>
/// Names the join-message scan (probe bot) uses when it acts on what it found.
/// </summary>
public static class JoinMessageScanActor
{
    /// <summary>The source recorded for bans set from the join-message scan's results.</summary>
    public const string JoinScanEnforcementSource = "Join Message Scan";
}
