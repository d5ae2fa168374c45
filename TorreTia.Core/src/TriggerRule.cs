namespace TorreTia.Core;

/// <summary>
/// A notification trigger kept on a network profile: a line whose text and sender match its
/// mIRC-style wildcards (* and ?, ignoring case, over the whole text) calls for attention on its
/// buffer.
/// </summary>
public sealed class TriggerRule
{
    public bool Enabled { get; set; } = true;
    /// <summary>Wildcard over the whole line text, e.g. "*release*"; empty matches any text.</summary>
    public string TextPattern { get; set; } = "";
    /// <summary>Wildcard over the sender's nick; empty matches any sender.</summary>
    public string SenderPattern { get; set; } = "";
    /// <summary>Fires only in buffers on the profile's watch list.</summary>
    public bool WatchedBuffersOnly { get; set; }
    /// <summary>Stays quiet for lines in the buffer being viewed.</summary>
    public bool InactiveBuffersOnly { get; set; }

    /// <summary>A separate copy, for the profile's deep copy.</summary>
    public TriggerRule Clone() => (TriggerRule)MemberwiseClone();
}
