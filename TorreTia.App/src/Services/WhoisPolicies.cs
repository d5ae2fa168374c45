namespace TorreTia.App.Services;

/// <summary>Decides whether an approximate location found after a WHOIS gets its own follow-up line.</summary>
public static class WhoisLocationDisplayPolicy
{
    /// <summary>Only a manual WHOIS with a location found gets the follow-up line.</summary>
    public static bool ShouldEmitFollowup(bool isManualWhois, string? approximateLocation)
        => isManualWhois && !string.IsNullOrWhiteSpace(approximateLocation);
}

/// <summary>Timings of a manual WHOIS request: when to report a slow reply and when to give up on it.</summary>
public static class WhoisManualRequestPolicy
{
    /// <summary>After this long without a reply the user is told the server is still being waited on.</summary>
    public static TimeSpan DelayedNoticeAfter { get; } = TimeSpan.FromSeconds(10);

    /// <summary>After this long the pending request is dropped so a later WHOIS starts afresh.</summary>
    public static TimeSpan FinalCleanupAfter { get; } = TimeSpan.FromMinutes(5);
}

/// <summary>
/// Decides whether a WHOIS without a real host is asked again of the user's own server, which
/// answers IRC operators with the real host/IP that a remote server leaves out.
/// </summary>
public static class WhoisRemoteRealHostPolicy
{
    public static bool ShouldRetry(bool isOper, bool showRealHostIp, string? currentServerName, string? targetServer, string? realHost)
        => isOper
           && showRealHostIp
           && string.IsNullOrWhiteSpace(realHost)
           && !string.IsNullOrWhiteSpace(targetServer)
           && !string.Equals(currentServerName?.Trim(), targetServer.Trim(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>Decides whether a WHOIS repeats the nick so the user's own server reports idle and signon time.</summary>
public static class WhoisRequestPolicy
{
    /// <summary>
    /// A manual WHOIS sends the repeated form (WHOIS nick nick) so the target's own server answers
    /// with idle and signon time. On Bahamut servers (DALnet) it is sent only when the caller
    /// asks for it (extended WHOIS or the idle syntax typed out).
    /// </summary>
    public static bool RequestIdleAndSignon(bool supportsBahamutRwho, bool requested)
        => !supportsBahamutRwho || requested;
}

/// <summary>Tells whether a WHOIS result is shown in the network's dedicated WHOIS buffer.</summary>
public static class WhoisResultRoutingPolicy
{
    public static bool IsDedicatedWhoisTarget<T>(T? target, T? whoisBuffer) where T : class
        => target is not null && ReferenceEquals(target, whoisBuffer);
}
