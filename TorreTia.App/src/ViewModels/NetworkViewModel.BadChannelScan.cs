using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.ViewModels;

/// <summary>
/// The manual bad-channel scan: reply-paced silent WHOIS of a channel's members, each reply
/// checked by the WHOIS handler against the channel's bad-channel list and channel-combination
/// flags and reported through <see cref="BadChannelScanProgressChanged"/>. Review-only.
/// </summary>
public sealed partial class NetworkViewModel
{
    /// <summary>How a scan ended: nicks checked or queued, the skips, and whether it was cancelled or stalled.</summary>
    public sealed record BadChannelScanStatus(int CheckedOrQueued, int Skipped, int SkippedUnknownOper, int PendingSkipped, bool Cancelled, bool OutputStalled);

    /// <summary>Consecutive unanswered WHOIS requests after which the scan stops as throttled.</summary>
    private const int BadChannelScanStallLimit = 3;

    /// <summary>"Default Protection" or the channel override the scan's rules come from.</summary>
    public string GetBadChannelScanProfileSource(string channel)
    {
        var settings = AppSettings.Instance;
        var profile = GetProtectionProfile(channel);
        return ReferenceEquals(profile, settings.DefaultProtectionProfile) ? "Default Protection" : $"Channel override ({profile.ChannelOverride})";
    }

    /// <summary>True when the channel's profile has an enabled, non-empty bad-channel list or an enabled combination flag.</summary>
    public bool IsBadChannelScanConfigured(string channel)
    {
        var (badChannel, combination) = GetBadChannelScanRuleCounts(channel);
        return badChannel > 0 || combination > 0;
    }

    /// <summary>The enabled bad-channel patterns and channel-combination groups in the channel's profile.</summary>
    public (int BadChannel, int ChannelCombination) GetBadChannelScanRuleCounts(string channel)
    {
        var censor = GetProtectionProfile(channel).Censor;
        return (censor.BadChannels.Enabled ? censor.BadChannels.Channels.Count : 0,
            censor.ChannelComboFlags.Count(g => g.Enabled && g.Words.Count > 0));
    }

    /// <summary>The profile's own bad-channel list; edits to it are saved with the settings.</summary>
    public List<string> GetBadChannelScanPatterns(string channel)
        => GetProtectionProfile(channel).Censor.BadChannels.Channels;

    /// <summary>Members other than us: eligible (not a known IRC operator), known operators, and eligible ones whose status is unknown.</summary>
    public (int Eligible, int KnownOper, int UnknownOper) GetBadChannelScanCounts(string channel)
    {
        int eligible = 0, knownOper = 0, unknownOper = 0;
        foreach (var user in Client.TryGetChannelState(channel, out var state) ? state.Users.Values : [])
        {
            if (Client.IrcEquals(user.Nick, Client.CurrentNick)) continue;
            if (IsKnownScanOperator(user)) { knownOper++; continue; }
            eligible++;
            if (!user.IrcOperatorStatusKnown) unknownOper++;
        }
        return (eligible, knownOper, unknownOper);
    }

    private bool IsKnownScanOperator(ChannelUser user)
        => _knownOperNicks.Contains(user.Nick) || (user.IrcOperatorStatusKnown && user.IsIrcOperator);

    /// <summary>
    /// WHOISes the eligible members one at a time, waiting for each reply (or its timeout) before
    /// the next. Stops when cancelled, when the session changes, or after
    /// <see cref="BadChannelScanStallLimit"/> unanswered requests in a row.
    /// </summary>
    public async Task<BadChannelScanStatus> ScanChannelForBadChannelsAsync(string channel, long scanId, Action<string, int>? onNickQueued, CancellationToken cancellationToken)
    {
        var generation = CaptureLiveSessionGeneration();
        var buffer = Buffers.FirstOrDefault(b => IsChannelBufferNamed(b, channel)) ?? ServerBuffer;
        int checkedOrQueued = 0, skipped = 0, skippedUnknownOper = 0, pendingSkipped = 0, unanswered = 0;
        bool cancelled = false, stalled = false;
        foreach (var user in (Client.TryGetChannelState(channel, out var state) ? state.Users.Values : []).ToList())
        {
            if (cancellationToken.IsCancellationRequested || !IsLiveSessionCurrent(generation)) { cancelled = true; break; }
            if (Client.IrcEquals(user.Nick, Client.CurrentNick)) continue;
            if (IsKnownScanOperator(user)) { skipped++; continue; }
            if (_pendingBadChannelsCheck.ContainsKey(user.Nick)) { pendingSkipped++; continue; }

            var statusWasUnknown = !user.IrcOperatorStatusKnown;
            _pendingBadChannelsCheck[user.Nick] = [(channel, buffer, scanId)];
            if (!StartSilentWhois(user.Nick, "Bad channel scan WHOIS", generation))
            {
                _pendingBadChannelsCheck.Remove(user.Nick);
                pendingSkipped++;
                continue;
            }
            checkedOrQueued++;
            onNickQueued?.Invoke(user.Nick, checkedOrQueued);

            var result = await WaitForManualBadChannelWhoisAsync(scanId, channel, user.Nick, cancellationToken);
            if (result == ManualBadChannelWhoisWaitResult.Cancelled) { cancelled = true; break; }
            if (result == ManualBadChannelWhoisWaitResult.TimedOut)
            {
                EventReliability.Raise(BadChannelScanProgressChanged,
                    new BadChannelScanProgress(scanId, channel, user.Nick, null, null, "no reply — WHOIS timed out", TimedOut: true),
                    nameof(NetworkViewModel) + "." + nameof(BadChannelScanProgressChanged));
                if (++unanswered >= BadChannelScanStallLimit) { stalled = true; break; }
                continue;
            }
            unanswered = 0;
            if (statusWasUnknown && _knownOperNicks.Contains(user.Nick)) skippedUnknownOper++;
        }
        return new BadChannelScanStatus(checkedOrQueued, skipped, skippedUnknownOper, pendingSkipped, cancelled, stalled);
    }

    /// <summary>Waits until the nick's scan check left the pending list: answered, or timed out by the silent-WHOIS timeout.</summary>
    private async Task<ManualBadChannelWhoisWaitResult> WaitForManualBadChannelWhoisAsync(long scanId, string channel, string nick, CancellationToken cancellationToken)
    {
        var timeoutKey = BuildManualBadChannelWhoisTimeoutKey(scanId, channel, nick);
        while (_pendingBadChannelsCheck.TryGetValue(nick, out var recipients) && recipients.Any(r => r.ScanGeneration == scanId))
        {
            try { await Task.Delay(100, cancellationToken); }
            catch (OperationCanceledException) { return ManualBadChannelWhoisWaitResult.Cancelled; }
        }
        return _manualBadChannelWhoisTimeouts.Remove(timeoutKey)
            ? ManualBadChannelWhoisWaitResult.TimedOut
            : ManualBadChannelWhoisWaitResult.Completed;
    }
}
