namespace TorreTia.App.Services;

/// <summary>
/// Reads the table ZNC's *status sends for ListChans ("| #chan | Joined |" rows) into channel
/// entries. Header, border and total lines give no entries.
/// </summary>
public static class ZncListChansParser
{
    public static IReadOnlyList<ZncListChansEntry> ExtractEntries(
        string text, Func<string, string> normalizeChannel, Func<string, bool> isChannelName)
    {
        var entries = new List<ZncListChansEntry>();
        if (string.IsNullOrWhiteSpace(text)) return entries;
        foreach (var rawLine in text.Split('\n'))
        {
            var line = StripControlCodes(rawLine).Trim();
            if (!line.Contains('|')) continue;
            var cells = line.Split('|').Select(c => c.Trim()).ToArray();
            for (int i = 0; i < cells.Length; i++)
            {
                if (cells[i].Length == 0) continue;
                var channel = normalizeChannel(cells[i]);
                if (!isChannelName(channel)) continue;
                var status = i + 1 < cells.Length ? ParseStatus(cells[i + 1]) : ZncListChansStatus.Unknown;
                entries.Add(new ZncListChansEntry(channel, status));
                break;
            }
        }
        return entries;
    }

    private static ZncListChansStatus ParseStatus(string cell) => cell.Trim().ToLowerInvariant() switch
    {
        "joined" => ZncListChansStatus.Joined,
        "detached" => ZncListChansStatus.Detached,
        "disabled" => ZncListChansStatus.Disabled,
        _ => ZncListChansStatus.Unknown,
    };

    private static string StripControlCodes(string value)
        => new string(value.Where(c => c >= ' ' || c == '\t').ToArray());
}

/// <summary>Chooses how a channel that ZNC did not report as joined is brought back after a reconnect.</summary>
public static class ZncMembershipRecoveryPlanner
{
    /// <summary>
    /// A channel the client still counts itself in (in its own state or an open joined buffer) is
    /// attached first when ZNC holds it detached, and has its names refreshed otherwise. Disabled
    /// channels and channels the client has no sign of stay as they are.
    /// </summary>
    public static ZncMembershipRecoveryAction Decide(bool clientOnChannel, bool hasJoinedSurface, ZncListChansStatus status)
    {
        if (status == ZncListChansStatus.Disabled) return ZncMembershipRecoveryAction.None;
        if (!clientOnChannel && !hasJoinedSurface) return ZncMembershipRecoveryAction.None;
        return status == ZncListChansStatus.Detached
            ? ZncMembershipRecoveryAction.AttachThenRequestNames
            : ZncMembershipRecoveryAction.RequestNames;
    }
}

/// <summary>How long after connecting to ZNC the buffer replay is let settle before recovery runs.</summary>
public static class ZncStartupRecoveryPolicy
{
    public static TimeSpan QuietPeriod { get; } = TimeSpan.FromSeconds(10);
}

/// <summary>Spacing and retry timings of the background WHO requests that fill the internal address list.</summary>
public static class IalWhoSchedulerPolicy
{
    /// <summary>Gap between background WHO requests through ZNC, longer than an echoed command burst.</summary>
    public static TimeSpan ZncSpacing { get; } = TimeSpan.FromSeconds(20);

    /// <summary>Gap between background WHO requests on a direct connection: a few per minute.</summary>
    public static TimeSpan DirectSpacing { get; } = TimeSpan.FromSeconds(15);

    /// <summary>Wait before retrying a timed-out WHO; grows with each attempt.</summary>
    public static TimeSpan RetryBackoff(int attempt) => TimeSpan.FromSeconds(5 * Math.Max(1, attempt));
}

/// <summary>Picks the channel a DALnet "failed" oper notice is shown in when the notice names none.</summary>
public static class DalnetFailedNoticeRelayPolicy
{
    /// <summary>The channel used last time if it is still open, else the first open channel, else none.</summary>
    public static string? SelectFallbackChannel(string? lastTarget, IReadOnlyList<string> openChannels)
    {
        if (!string.IsNullOrWhiteSpace(lastTarget))
        {
            var previous = openChannels.FirstOrDefault(c => string.Equals(c, lastTarget, StringComparison.OrdinalIgnoreCase));
            if (previous != null) return previous;
        }
        return openChannels.FirstOrDefault();
    }
}
