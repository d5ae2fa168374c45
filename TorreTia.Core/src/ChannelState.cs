/*
 * Holds one IRC channel's state: topic and who set it, a capped history of distinct topics, key,
 * limit, modes and members with their away, operator, account and host details.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace TorreTia.Core;

public sealed class ChannelUser
{
    public required string Nick { get; init; }
    public bool IsAway { get; set; }
    public bool IsIrcOperator { get; set; }
    public bool IrcOperatorStatusKnown { get; set; }
    public string? Account { get; set; }
    public string? User { get; set; }
    public string? Host { get; set; }
    public string? RealName { get; set; }
    public HashSet<char> Modes { get; } = new();
    public DateTimeOffset? LastSpokeAtUtc { get; set; }
}

public sealed class ChannelState
{
    private const int MaxRecentTopics = 10;

    public required string Name { get; init; }

    private string _topic = "";
    public string Topic
    {
        get => _topic;
        set
        {
            _topic = value;
            if (!string.IsNullOrEmpty(value))
            {
                // Removing matches first moves a repeated topic to the front instead of storing it
                // twice; an empty topic clears the current one but leaves the history as it was.
                RecentTopics.RemoveAll(t => t == value);
                RecentTopics.Insert(0, value);
                // Drops the oldest entries beyond MaxRecentTopics, so an eleventh distinct topic
                // pushes the last one out.
                while (RecentTopics.Count > MaxRecentTopics)
                    RecentTopics.RemoveAt(RecentTopics.Count - 1);
            }
        }
    }
    /// <summary>
    /// Previously seen topics for this channel, most recent first, with the
    /// current topic already included as the very first entry.
    /// </summary>
    public List<string> RecentTopics { get; } = new();
    public string? TopicSetBy { get; set; }
    public DateTimeOffset? TopicSetAt { get; set; }
    public string? Key { get; set; }
    public int? Limit { get; set; }
    /// <summary>
    /// Members are found by nick without regard to case, so "Bob" and "bob" are one entry.
    /// </summary>
    public ConcurrentDictionary<string, ChannelUser> Users { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<char> Modes { get; } = new();
    public Dictionary<char, string> ParameterModes { get; } = new();
}
