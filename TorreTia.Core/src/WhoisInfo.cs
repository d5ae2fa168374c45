namespace TorreTia.Core;

/// <summary>
/// What the WHOIS replies for one nick told us, filled numeric by numeric until 318 ends it.
/// The ApproximateLocation members are filled by the App's location lookup, not by Core.
/// </summary>
public sealed class WhoisInfo
{
    public required string Nick { get; init; }
    public string? User { get; set; }
    public string? Host { get; set; }
    public string? RealName { get; set; }
    public string? Server { get; set; }
    public string? ServerInfo { get; set; }
    public string? OperatorText { get; set; }
    public string? Account { get; set; }
    public string? SquelchText { get; set; }
    public string? RegisteredNickText { get; set; }
    public string? SpecialText { get; set; }
    public string? ActualHostText { get; set; }
    public string? ConnectingFromText { get; set; }
    public string? ModesText { get; set; }
    public string? AwayMessage { get; set; }
    public int? IdleSeconds { get; set; }
    public DateTimeOffset? SignOnTime { get; set; }
    public bool IsSecure { get; set; }
    /// <summary>Channels as the server listed them, with any status prefix kept.</summary>
    public List<string> Channels { get; } = new();
    /// <summary>WHOIS lines with no field of their own.</summary>
    public List<string> ExtraLines { get; } = new();
    public string? ApproximateLocation { get; set; }
    public string? ApproximateLocationConfidence { get; set; }
    public string? ApproximateLocationSource { get; set; }
}
