using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.ViewModels;

/// <summary>
/// A censored word inside a displayed line: where it starts, how long it is, and the original text.
/// </summary>
public sealed record CensoredWordSpan(int Start, int Length, string OriginalText);

public sealed partial class NetworkViewModel
{
    /// <summary>One latency or state sample of the connection-quality history.</summary>
    public sealed record ConnectionQualityHistoryEntry(DateTimeOffset Timestamp, string State, int? LatencyMs, string Detail);

    /// <summary>A generic K-line notice held briefly so a correlated exclusion notice can cancel it.</summary>
    private sealed class PendingGenericKline
    {
        public Guid Id { get; init; }
        public string Ip { get; init; } = "";
        public MessageKind Kind { get; init; }
        public string Sender { get; init; } = "";
        public string Text { get; init; } = "";
        public DateTimeOffset Timestamp { get; init; }
        public long Generation { get; init; }
        public bool SenderIsUser { get; init; }
        public bool AllowAfterOwnKill { get; init; }
    }

    /// <summary>A playback message queued with the connection attempt it arrived on.</summary>
    private sealed record QueuedHistoricalPlayback(ChatMessageEventArgs Message, long ConnectionAttemptSerial);

    /// <summary>A channel-combination flag group that matched an observed channel, with the terms that matched.</summary>
    private readonly record struct ChannelComboMatch(ChannelComboFlagGroup Group, string ObservedChannel, IReadOnlyList<string> MatchedWords);

    /// <summary>Per channel and identity: when a flagged suspicious nick last re-entered and how many simulation notices were coalesced.</summary>
    private sealed class SuspiciousNicknameReentryState
    {
        public DateTimeOffset LastFlaggedJoinAt { get; set; }
        public DateTimeOffset LastSimulationNoticeAt { get; set; }
        public int SuppressedSimulationNotices { get; set; }
    }

    /// <summary>The IP and masked host the Ayoade service last reported for a nick.</summary>
    private sealed class AyoadeReportedIdentity
    {
        public string Nick { get; init; } = "";
        public string? Ip { get; set; }
        public string? MaskedHost { get; set; }
        public DateTimeOffset SeenAt { get; set; }
    }

    /// <summary>A DALnet auto-privilege waiting for the WHOIS that proves the nick is registered.</summary>
    private sealed record PendingDalnetPrivilege(string Channel, string Nick, string UserHost, char Mode, long Generation, DateTimeOffset Expires);

    /// <summary>Join/part events of one identity in one channel inside the churn window.</summary>
    private sealed class MembershipChurnState
    {
        public Queue<DateTimeOffset> Events { get; } = new();
        public DateTimeOffset LastSeenAt { get; set; }
        public DateTimeOffset LastSummaryAt { get; set; }
        public int SuppressedEvents { get; set; }
    }

    /// <summary>Recent game-bot signals seen from one identity.</summary>
    private sealed class GameBotObservation
    {
        public Queue<(DateTimeOffset At, GameBotSignal Signal)> Events { get; } = new();
        public GameBotSignal CombinedSignals { get; set; }
    }

    /// <summary>
    /// Drops a DALnet invite notice whose text was already seen in the last 30 seconds; older
    /// entries are forgotten as new ones arrive.
    /// </summary>
    private sealed class DalnetInviteNoticeDeduplicator
    {
        private static readonly TimeSpan Window = TimeSpan.FromSeconds(30);
        private readonly Dictionary<string, DateTimeOffset> _seen = new(StringComparer.Ordinal);

        public bool IsDuplicate(string text, DateTimeOffset now)
        {
            foreach (var stale in _seen.Where(kvp => now - kvp.Value > Window).Select(kvp => kvp.Key).ToList())
                _seen.Remove(stale);
            if (_seen.ContainsKey(text)) return true;
            _seen[text] = now;
            return false;
        }
    }
}
