namespace TorreTia.App.Services;

/// <summary>
/// One line of the protection activity log: what protection acted (or would have acted) on whom.
/// ActionType starts with "Simulation:" for simulated actions.
/// </summary>
public sealed class ProtectionEvent
{
    public DateTimeOffset Timestamp { get; set; }
    public string Network { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Category { get; set; } = "";
    public string ActionType { get; set; } = "";
    public string Nick { get; set; } = "";
}
