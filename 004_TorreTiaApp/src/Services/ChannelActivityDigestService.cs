using System.Collections.Concurrent;
using TorreTia.App.Models;
using TorreTia.Core;

namespace TorreTia.App.Services;

public sealed record ChannelEventDigestItem(
    DateTimeOffset Timestamp,
    string Type,
    string Nick,
    string Text);

public sealed record ChannelEventDigest(
    string NetworkHost,
    string NetworkName,
    string Channel,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    int Joins,
    int Parts,
    int Quits,
    int NickChanges,
    int Kicks,
    int Bans,
    int TopicChanges,
    int ModeChanges,
    int ProtectionEvents,
    int Mentions,
    IReadOnlyList<ChannelEventDigestItem> Items)
{
    public int TotalEvents =>
        Joins + Parts + Quits + NickChanges + Kicks + Bans +
        TopicChanges + ModeChanges + ProtectionEvents + Mentions;

    /// <summary>
    /// A null Items list counts as zero, so any counted event then reads as truncated. A list with
    /// more items than counted events also reads as not truncated.
    /// </summary>
    public bool DetailsTruncated => (Items?.Count ?? 0) < TotalEvents;

    public string Summary
    {
        get
        {
            var parts = new List<string>();

            // This call order sets the order of the summary text. For example, Joins 2 and Kicks 1
            // give "2 joined, 1 kick".
            Add(parts, Joins, "joined", "joined");
            Add(parts, Parts, "left", "left");
            Add(parts, Quits, "quit", "quit");
            Add(parts, NickChanges, "nick change", "nick changes");
            Add(parts, Kicks, "kick", "kicks");
            Add(parts, Bans, "ban", "bans");
            Add(parts, TopicChanges, "topic change", "topic changes");
            Add(parts, ModeChanges, "other mode change", "other mode changes");
            Add(parts, ProtectionEvents, "protection event", "protection events");
            Add(parts, Mentions, "mention", "mentions");

            return parts.Count == 0 ? "no notable channel events" : string.Join(", ", parts);
        }
    }

    private static void Add(List<string> parts, int count, string singular, string plural)
    {
        // Zero and negative counts are left out, so an all-zero digest gets the fixed fallback
        // message.
        if (count > 0)
            parts.Add($"{count} {(count == 1 ? singular : plural)}");
    }
}
