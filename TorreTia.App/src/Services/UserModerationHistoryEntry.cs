namespace TorreTia.App.Services;

/// <summary>One kick (or kick-ban) of a user, as kept in the moderation history file.</summary>
public sealed record UserModerationHistoryEntry(
    DateTimeOffset Timestamp,
    string NetworkHost,
    string Channel,
    string Nick,
    string UserHost,
    string Kicker,
    string Reason,
    bool WasBanKick,
    string NetworkName = "");
