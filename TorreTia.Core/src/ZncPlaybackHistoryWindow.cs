namespace TorreTia.Core;

/// <summary>
/// Decides whether a message seen after an explicit ZNC "PlayBuffer" request is part of that
/// replay: it must be observed inside the request's window and be stamped before the request.
/// </summary>
public static class ZncPlaybackHistoryWindow
{
    public static bool IsHistorical(
        DateTimeOffset eventUtc,
        DateTimeOffset requestedAtUtc,
        DateTimeOffset expiresAtUtc,
        DateTimeOffset observedUtc)
        => observedUtc >= requestedAtUtc
            && observedUtc <= expiresAtUtc
            && eventUtc < requestedAtUtc;
}
