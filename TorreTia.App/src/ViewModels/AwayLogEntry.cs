namespace TorreTia.App.ViewModels;

/// <summary>
/// A message logged while away, kept in the settings' away log.
/// </summary>
public sealed class AwayLogEntry
{
    public DateTime Timestamp { get; set; }
    public string Network { get; set; } = string.Empty;
    public string Nick { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}
