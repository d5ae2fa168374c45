using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.Core;
using TorreTia.PluginApi;

namespace TorreTia.App.ViewModels;

/// <summary>
/// Represents a network (server connection) in the buffer tree.
/// Owns the IrcClient for this server profile plus all its channel / query / server buffers.
/// </summary>
public sealed partial class NetworkViewModel : ViewModelBase
{
    private const int ProtectionOffenseMapHardLimit = 8_192;
    private const int TransientTrackerHardLimit = 4_096;
    private int _transientPressureEventCounter;
    private const int MembershipChurnVisibleEventLimit = 4;
    private const int MembershipChurnStateHardLimit = 4_096;
    private const int SuspiciousReentryStateHardLimit = 2_048;
    private const int PendingJoinWhoisHardLimit = 512;
    private const int PendingIdentityWhoisHardLimit = 512;
    private const int PendingAuxiliaryWhoisHardLimit = 512;
    private const int PendingWhoisContextsPerNickLimit = 32;
    private const int LikelyNetsplitQuitBurstCount = 4;
    private const int SessionIdentityCacheHardLimit = 8_192;
    private int _protectionIrcOperActionInProgress;
    private long _silentWhoisRequestSerial;
    private const int AwayReplyThrottleHardLimit = 4_096;
    private const int SimulationOutputCoalescingHardLimit = 4_096;
    private bool _rawDebugEnabled;
    private const string RawDebugBufferName = "@Debug";
    private const int PendingMessageWhoisHardLimit = 512;
    private const int PendingMessagesPerWhoisNickLimit = 64;
    private long _manualLookupRequestSerial;
    private DispatcherTimer? _restoredChannelSortTimer;
    private bool _disconnectOperationInProgress;
    private DispatcherTimer? _unreadSummaryRefreshTimer;
    private bool _unreadSummaryRefreshPending;
    private string? _dalnetFailedNoticeRelayTarget;
    private long _ialWhoCompletedChannels;
    private long _ialWhoFailedChannels;
    private long _ialWhoSent;
    private long _ialWhoReplies;
    private long _ialWhoParsed;
    private long _ialWhoPopulated;
    private long _ialWhoParsingFailures;
    private long _ialWhoTimeouts;
    private DateTimeOffset? _lastIalWhoCompletedUtc;
    private int _automaticSilentWhoisQueued;
    private const int MaxAutomaticSilentWhoisQueue = 12;
    private const int IalWhoMaxAttempts = 2;
    private const int MaxIncomingQueryBuffers = 512;
    private const int MaxAutomaticAliasIdentityBuckets = 20_000;
    private const int MaxRememberedSidebarBuffers = 4_096;
    private const int RepeatOffenderChecksPerWindow = 10;
    private string? _activeSessionTargetKey;
    private string? _restoreSnapshotTargetKey;
    private string? _conversationTargetKey;
    private string? _connectionAttemptTargetKey;
    private long _zncMembershipProbeGeneration;
    private DateTimeOffset _zncMembershipProbeUntil;
    private bool _zncMembershipProbeActive;
    private long _liveSessionGeneration;
    private long _connectionAttemptSerial;
    private long _oneShotRequestSerial;
    private int _cachedUnreadCount;
    private int _cachedMentionCount;
    private int _cachedUnreadConversationCount;
    private int _cachedMentionConversationCount;
    private BufferViewModel? _serverInfoReplyTarget;
    private string? _serverInfoReplyFamily;
    private long _serverInfoReplyGeneration;
    private BufferViewModel? _manualWhoReplyTarget;
    private bool _manualWhoReplyActive;
    private long _manualWhoReplyGeneration;
    private BufferViewModel? _manualWhowasReplyTarget;
    private long _manualWhowasReplyGeneration;
    private bool _lastObservedOperStatus;
    private bool _rwhoActive;
    private bool _rwhoCookieExpected;
    private bool _isExpanded;
    private ConnectionState _state;
    private bool _suppressRecoveryBanner;
    private bool _isRetired;
    private int _currentReconnectAttempt;
    private bool _isSelfAway;
    private DateTimeOffset? _connectedSince;
    private DateTimeOffset? _lastServicesIdentifyAt;
    private bool? _lastServicesIdentifySuccess;
    private string? _pendingServicesHostLookup;
    private long _pendingServicesHostLookupToken;
    private string? _lastErrorText;
    private DateTimeOffset _lastErrorAt;
    private TimeSpan? _lastLag;
    private int _reconnectCount;
    private bool _hasConnectedOnce;
    private DateTimeOffset? _lastSuccessfulConnectAt;
    private string? _detectedServicesHost;
    private DateTimeOffset? _lastActivityAt;
    private readonly DispatcherTimer _uptimeTimer;
    private readonly DispatcherTimer _isonTimer;
    private readonly DispatcherTimer _lagCheckTimer;
    private DispatcherTimer _historicalPlaybackSummaryTimer;
    private readonly DispatcherTimer _transientStateHousekeepingTimer;
    private const int MaxQueuedHistoricalPlaybackMessages = 30_000;
    private const int MaxPendingHistoricalMessagesPerChannel = 5_000;
    private long _pendingRecoveredChannelMaterializationToken;
    private int _historicalPlaybackDroppedMessages;
    private int _historicalPlaybackFlushScheduled;
    private int _historicalPlaybackMessages;
    private int _historicalPlaybackConversationMessages;
    private int _historicalPlaybackStateEvents;
    private int _historicalPlaybackHiddenRoutineEvents;
    private bool _lagWarnedLevel1;
    private bool _lagWarnedLevel2;

    private bool _deferredAliasPeopleDataInitialized;
    private int _nickWatchPollingOffset;

    private void OnUserKicked(ChannelKickedEventArgs e, long eventGeneration)
    {
        // Events stamped with an earlier session's generation return here, before any state is
        // touched; the same eventGeneration later gates the UI dispatch and the delayed rejoin.
        if (!IsLiveSessionCurrent(eventGeneration))
            return;
        MaybeRelieveTransientTrackerPressure();
        // Only a buffer of kind Channel counts. A missing index entry or a buffer of another kind
        // leaves chanBuf null, which skips the display lines, the spree check and the auto-rejoin.
        if (!_bufferIndex.TryGetValue(e.Channel, out var chanBuf))
            chanBuf = null;
        else if (chanBuf.Kind != BufferKind.Channel)
            chanBuf = null;

        // For example, reason "spam" gives " (spam)", appended to both the self-kick notice and
        // the channel line. A null or empty reason adds nothing.
        var reasonSuffix = string.IsNullOrEmpty(e.Reason) ? "" : $" ({e.Reason})";

        // Reset the clone-warning flag for this nick in this channel — if they come back
        // and rejoin under the same nick, the user should be warned again if it happens.
        _cloneWarned.Remove((e.Channel, e.Nick));

        // Record the kick regardless of who kicked, and flag it as automatic when the
        // kicked user's hostmask matches any ban we've seen set earlier. Only kicks
        // with a recorded hostmask can match.
        var fullMask = string.IsNullOrWhiteSpace(e.UserHost)
            ? e.Nick
            : $"{e.Nick}!{e.UserHost}";
        var wasAutoBan = !string.IsNullOrWhiteSpace(e.UserHost)
            && GetObservedBans(e.Channel).Any(b => MatchesWildcardPattern(b.Mask, fullMask));
        // This runs before the self/other split, so kicks of ourselves and kicks in channels
        // without a buffer are recorded too.
        UserModerationHistoryService.RecordKick(
            Profile.Name, Profile.Host, e.Channel,
            e.Nick, e.UserHost, e.Kicker, e.Reason, wasAutoBan);

        // Kick spree detection — only if channel protection is enabled and someone
        // other than us did the kicking.
        if (chanBuf is not null
            && !Client.IrcEquals(e.Kicker, Client.CurrentNick)
            && AppSettings.Instance.ChannelProtectionEnabled)
        {
            // The kicker is compared with the current nick using the client's IRC equality, so our
            // own kicks never count toward a spree.
            CheckMassKick(e.Channel, e.Kicker, chanBuf);
        }

        if (e.IsSelf)
        {
            // KICK removes us from the channel.
            _membershipLossExplanationShown.Add(e.Channel);
            _explicitSelfMembershipLossThisSession.Add(e.Channel);
            if (chanBuf is not null)
            {
                var kickedBuffer = chanBuf;
                // UI changes are posted at Send priority through the live-session gate. The
                // IsRetired check covers a buffer that was closed between the kick and the
                // dispatch.
                DispatchIfLiveSession(eventGeneration, () =>
                {
                    if (kickedBuffer.IsRetired)
                        return;
                    kickedBuffer.IsJoinedChannel = false;
                    kickedBuffer.ModesDisplay = "";
                    // isMention: true flags the kick notice as a mention, unlike the follow-up
                    // System line.
                    kickedBuffer.AddLine(MessageKind.Error, "",
                        $"*** You have been kicked from {e.Channel} by {e.Kicker}{reasonSuffix}.",
                        isMention: true);
                    kickedBuffer.AddLine(MessageKind.System, "",
                        $"*** You are no longer in {e.Channel}. Use Rejoin above the chat when you are ready to try again.");
                    kickedBuffer.RefreshUsers(true);
                }, DispatcherPriority.Send);
            }
            // Forget observed state too — a rejoin gives us a fresh, fully replayed ban list.
            _observedBans.Remove(e.Channel);
            // Pending per-channel requests and their tokens are dropped, so later replies or
            // timers find no entry. The session set below is keyed by the folded channel name,
            // while the other tables use e.Channel as given.
            _pendingDefaultProtectionSimulation.Remove(e.Channel);
            _pendingDefaultProtectionSimulationTokens.Remove(e.Channel);
            _silentModeRequests.Remove(e.Channel);
            _silentModeRequestTokens.Remove(e.Channel);
            _silentModeRequestedThisSession.Remove(Client.FoldIrcIdentifier(e.Channel));
            _pendingInviteVerifications.Remove(e.Channel);
            _pendingInviteVerificationTokens.Remove(e.Channel);
            // The preferred join key is captured before the joined-channel tracking is cleared. It
            // is then carried into the delayed callback.
            var rejoinKey = GetPreferredJoinKey(e.Channel);
            // The joined-channel sets are only changed under _joinedChannelSync.
            lock (_joinedChannelSync)
                _joinedChannelsThisConnection.Remove(e.Channel);
            if (chanBuf is not null && AppSettings.Instance.AutoRejoinOnKick)
            {
                // Capture the channel buffer so the delayed rejoin targets the buffer
                // the user sees, even if the tree later rearranges.
                var kickBuffer = chanBuf;
                // Bind cancellation to the logical server target, not just this
                // client instance.  A save/restore or forced reconnect can retain
                // the same buffer/client, but it has started a new session.
                var targetAtKick = BuildLogicalTargetKey();
                // Bind the delayed rejoin to the specific connection attempt.  A
                // reconnect can reuse the same client/buffer/KICK token while all
                // timers are stopped; without this guard the old timer would
                // become valid again when the next attempt starts.
                var kickSessionGeneration = eventGeneration;
                // Each kick stores a fresh token for the channel. A second kick of the same
                // channel overwrites it, so the earlier timer sees a mismatch and does nothing.
                var autoRejoinToken = NextOneShotRequestToken();
                _kickAutoRejoinTokens[e.Channel] = autoRejoinToken;
                // The setting is clamped to 1..60, so 0 becomes 1 and 90 becomes 60. A value of 1
                // prints "1 second" without the plural s.
                var seconds = Math.Clamp(AppSettings.Instance.AutoRejoinOnKickDelaySeconds, 1, 60);
                kickBuffer.AddLine(MessageKind.System, "",
                    $"*** Automatic rejoin will try {e.Channel} in {seconds} second{(seconds == 1 ? "" : "s")}. " +
                    "You can use Rejoin now to try immediately.");
                // The callback is scheduled with the kick's session generation, not a newly read
                // one.
                RunDelayedForLiveSessionAsync(TimeSpan.FromSeconds(seconds), kickSessionGeneration, () =>
                {
                    // The token is removed before the remaining checks run. A rejoin that fails
                    // those checks is therefore cancelled for good rather than retried.
                    if (!_kickAutoRejoinTokens.TryGetValue(e.Channel, out var pendingToken) ||
                        pendingToken != autoRejoinToken)
                        return;
                    _kickAutoRejoinTokens.Remove(e.Channel);
                    // The rejoin is abandoned in four cases: the logical target key changed
                    // (compared case-insensitively), the client is already on the channel again
                    // (for example after a manual rejoin), or the channel's buffer was removed or
                    // replaced by a different instance.
                    if (!string.Equals(targetAtKick, BuildLogicalTargetKey(),
                            StringComparison.OrdinalIgnoreCase) ||
                        Client.IsOnChannel(e.Channel) ||
                        !_bufferIndex.TryGetValue(e.Channel, out var currentBuffer) ||
                        !ReferenceEquals(currentBuffer, kickBuffer))
                        return;
                    // The key captured at kick time is stored again before rejoining, since this
                    // branch never removed it from _joinedChannelKeysThisConnection but the
                    // channel itself was dropped from the joined set.
                    RememberJoinKey(e.Channel, rejoinKey);
                    // The rejoin task is not awaited. It is handed to TaskReliability.Observe with
                    // a label.
                    TaskReliability.Observe(
                        ExecuteKickAutoRejoinAsync(
                            e.Channel,
                            rejoinKey,
                            kickBuffer,
                            kickSessionGeneration),
                        "kick auto-rejoin");
                });
            }
            else
            {
                // Without a pending auto-rejoin, the remembered join key for the channel is
                // forgotten as well.
                lock (_joinedChannelSync)
                    _joinedChannelKeysThisConnection.Remove(e.Channel);
                // Protection state is cleared only when no channel buffer exists; with a buffer it
                // is kept.
                if (chanBuf is null)
                    RemoveProtectionStateForChannel(e.Channel);
            }
        }
        else if (chanBuf is not null)
        {
            // The kick line needs ShowJoinPartQuit to be on, and neither the kicked nick nor the
            // kicker may be hidden as ignored. The user list is refreshed regardless.
            if (AppSettings.Instance.ShowJoinPartQuit &&
                !ShouldHideIgnoredChannelEvent(e.Nick) &&
                !ShouldHideIgnoredChannelEvent(e.Kicker))
            {
                chanBuf.AddLine(MessageKind.Part, "", $"*** {e.Nick} was kicked from {e.Channel} by {e.Kicker}{reasonSuffix}",
                    userNick: e.Nick, userHost: e.UserHost);
            }
            chanBuf.RefreshUsers(false);
        }
    }

    // Remove any deferred WHOIS callback that still owns a retired UI buffer.
    // The shared pending-WHOIS tables are owned by this connection and must not
    // keep a dead view model alive after close, purge, retirement, or replacement.
    private void RemovePendingReferencesForBuffer(BufferViewModel buffer)
    {
        // Keys are copied into a list first because the dictionary cannot be modified while it is
        // enumerated. The request token is removed alongside each target so no orphan token
        // remains.
        foreach (var key in _manualWhoisTarget.Where(x => ReferenceEquals(x.Value.Buffer, buffer)).Select(x => x.Key).ToList())
        {
            _manualWhoisTarget.Remove(key);
            _manualWhoisRequestTokens.Remove(key);
        }
        // CTCP targets hold the buffer directly as the value, not in a Buffer member.
        foreach (var key in _ctcpTarget.Where(x => ReferenceEquals(x.Value, buffer)).Select(x => x.Key).ToList())
        {
            _ctcpTarget.Remove(key);
            _ctcpRequestTokens.Remove(key);
        }
        // For list-valued tables only entries owned by this buffer are removed, and a key goes
        // only when its list empties. Example: a nick with two held messages, one from this
        // buffer, keeps one message and its key.
        foreach (var key in _heldForWhois.Keys.ToList())
        {
            var list = _heldForWhois[key];
            list.RemoveAll(x => ReferenceEquals(x.Source, buffer));
            if (list.Count == 0)
                _heldForWhois.Remove(key);
        }
        // Same per-entry pruning as above, matched on the entry's Buffer rather than its Source.
        foreach (var key in _pendingIdentityProtectionWhois.Keys.ToList())
        {
            var list = _pendingIdentityProtectionWhois[key];
            list.RemoveAll(x => ReferenceEquals(x.Buffer, buffer));
            if (list.Count == 0)
                _pendingIdentityProtectionWhois.Remove(key);
        }
        foreach (var key in _pendingOperAnnounce.Keys.ToList())
        {
            var list = _pendingOperAnnounce[key];
            list.RemoveAll(x => ReferenceEquals(x.Buffer, buffer));
            if (list.Count == 0)
                _pendingOperAnnounce.Remove(key);
        }
        foreach (var key in _pendingBadChannelsCheck.Keys.ToList())
        {
            var list = _pendingBadChannelsCheck[key];
            list.RemoveAll(x => ReferenceEquals(x.Buffer, buffer));
            if (list.Count == 0)
                _pendingBadChannelsCheck.Remove(key);
        }
        // Entries here are tuples whose second item is the buffer.
        foreach (var key in _pendingJoinWhois.Keys.ToList())
        {
            var list = _pendingJoinWhois[key];
            list.RemoveAll(x => ReferenceEquals(x.Item2, buffer));
            if (list.Count == 0)
                _pendingJoinWhois.Remove(key);
        }
        // Clone-check entries map one key to one value, so a matching value removes the whole key.
        foreach (var key in _pendingCloneCheck
            .Where(x => ReferenceEquals(x.Value.Buffer, buffer))
            .Select(x => x.Key)
            .ToList())
        {
            _pendingCloneCheck.Remove(key);
        }
    }
}
