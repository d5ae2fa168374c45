namespace TorreTia.App.Services;

/// <summary>A person counted as a regular of one channel on one network, added by hand or learned.</summary>
public sealed class ChannelRegularEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string NetworkKey { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Nick { get; set; } = "";
    public string Ident { get; set; } = "";
    public string Host { get; set; } = "";
    public string Account { get; set; } = "";
    public bool IsManual { get; set; }
    public DateTimeOffset AddedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>What has been seen of a person in a channel while learning whether they are a regular.</summary>
public sealed class ChannelRegularObservation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string NetworkKey { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Nick { get; set; } = "";
    public string Ident { get; set; } = "";
    public string Host { get; set; } = "";
    public string Account { get; set; } = "";
    public DateTimeOffset FirstSeen { get; set; }
    public DateTimeOffset LastSeen { get; set; }
    public int JoinCount { get; set; }
    public int MessageCount { get; set; }
    /// <summary>Local calendar days the person was seen on, within the lookback window.</summary>
    public List<DateOnly> DaysSeen { get; set; } = new();
    public int DistinctDays => DaysSeen.Distinct().Count();
}
