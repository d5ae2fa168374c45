/*
 * Immutable records carrying a user's kick counts, channel tallies and recent events, compared by
 * value.
 */
using System;
using System.Collections.Generic;

namespace TorreTia.App.Services;

/// <summary>
/// TopChannels is a list of string-to-count pairs, kept in the order the caller built them.
/// </summary>
public sealed record UserModerationOverview(
    int KickCount,
    int BanKickCount,
    IReadOnlyList<KeyValuePair<string, int>> TopChannels,
    IReadOnlyList<UserModerationHistoryEntry> RecentEvents);

/// <summary>
/// LastKickAt may be null, unlike LastEvent below.
/// </summary>
public sealed record UserModerationHistorySummary(
    int Kicks,
    int BanKicks,
    int ChannelKicks,
    int Recent30DayKicks,
    DateTimeOffset? LastKickAt);

/// <summary>
/// The last channel, kicker and reason may each be null.
/// </summary>
public sealed record UserModerationPersonSummary(
    string NetworkName,
    string NetworkHost,
    string Nick,
    string UserHost,
    int KickCount,
    int BanKickCount,
    int ChannelCount,
    int Recent30DayCount,
    int MaxChannelKickCount,
    DateTimeOffset LastEvent,
    string? LastChannel,
    string? LastKicker,
    string? LastReason);
