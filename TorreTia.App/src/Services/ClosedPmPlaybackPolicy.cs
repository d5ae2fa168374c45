namespace TorreTia.App.Services;

/// <summary>
/// Recently-closed PMs retain only a small replay history. Historical logged
/// records/backlog must never reopen them; genuinely new handshake-protected
/// PM traffic may.
/// </summary>
public static class ClosedPmPlaybackPolicy
{
    /// <summary>
    /// Only a closed PM with no open query is suppressed. History then follows suppressHistorical,
    /// and live traffic stays closed unless reopenForLive.
    /// </summary>
    public static bool Suppress(bool wasClosed, bool hasOpenQuery, bool historical,
        bool suppressHistorical, bool reopenForLive)
        => wasClosed && !hasOpenQuery && (historical ? suppressHistorical : !reopenForLive);
}
