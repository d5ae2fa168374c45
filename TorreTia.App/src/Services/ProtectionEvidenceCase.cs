namespace TorreTia.App.Services;

/// <summary>
/// One stored piece of protection evidence: who triggered which protection, what was done (or
/// simulated), the triggering text and the channel lines just before it.
/// </summary>
public sealed class ProtectionEvidenceCase
{
    public string Id { get; set; } = "";
    public DateTimeOffset Timestamp { get; set; }
    public string NetworkName { get; set; } = "";
    public string NetworkHost { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Category { get; set; } = "";
    public string ActionType { get; set; } = "";
    public string Nick { get; set; } = "";
    public string Host { get; set; } = "";
    public bool Simulated { get; set; }
    public string TriggerText { get; set; } = "";
    public List<ProtectionEvidenceContextLine> Context { get; set; } = new();
}

/// <summary>
/// A channel line captured as context for an evidence case.
/// </summary>
public sealed class ProtectionEvidenceContextLine
{
    public DateTimeOffset Timestamp { get; set; }
    public string Kind { get; set; } = "";
    public string Sender { get; set; } = "";
    public string Text { get; set; } = "";
}
