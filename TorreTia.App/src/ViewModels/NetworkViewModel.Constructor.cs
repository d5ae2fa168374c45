/*
 * Holds the per-network chat state and wires one IrcClient to the WPF UI. The fields track
 * moderation counters, pending WHOIS and CTCP requests, reconnect bookkeeping and playback queues.
 * The constructor builds the client, the twelve fixed buffers and the timers, then subscribes
 * client events, most of them marshalled onto the UI dispatcher. The state-change handler starts
 * and stops the timers. It also replaces the live-session CancellationTokenSource under a lock and
 * copies channel keys between the per-connection and restore maps under `_joinedChannelSync`.
 * ApplyIncomingMessageHooks runs on the client thread before dispatch and returns a suppressed
 * (null), rewritten or unchanged message.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.App.Views;
using TorreTia.Core;

namespace TorreTia.App.ViewModels;

public sealed partial class NetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Tuple-keyed dictionaries like this one compare their string parts with default string
    /// equality, which is ordinal and case-sensitive. The string-keyed dictionaries below are built
    /// with OrdinalIgnoreCase instead. So here "#Chat" and "#chat" form two separate entries, while
    /// in those they share one.
    /// </summary>
    private readonly Dictionary<(string Channel, string Kind), Dictionary<string, DateTimeOffset>> _mentionSpamRecentNicks = new();
    private readonly Dictionary<(string Channel, string Kind), int> _mentionSpamOffenseCounts = new();

    private readonly Dictionary<(string Channel, string Kind), List<DateTimeOffset>> _inviteSpamTimestamps = new();
    private readonly Dictionary<(string Channel, string Kind), List<DateTimeOffset>> _linkSpamTimestamps = new();
    private readonly Dictionary<(string Channel, string Kind), int> _inviteSpamOffenseCounts = new();
    private readonly Dictionary<(string Channel, string Kind), int> _phraseProtectionOffenseCounts = new();

    /// <summary>
    /// Keyed by nick, owner and CTCP command, so each command gets its own timestamp list. The
    /// matching offense count at the next line drops the command and totals per nick and owner.
    /// </summary>
    private readonly Dictionary<(string Nick, string Owner, string Command), List<DateTimeOffset>> _ctcpAbuseTimestamps = new();
    private readonly Dictionary<(string Nick, string Owner), int> _ctcpAbuseOffenseCounts = new();

    private readonly Dictionary<(string Owner, string Channel), MembershipChurnState> _membershipChurn = new();
    private readonly Dictionary<(string Owner, string Channel), SuspiciousNicknameReentryState> _suspiciousNicknameReentries = new();
    private readonly Dictionary<(string Owner, string Channel), int> _nicknameProtectionOffenseCounts = new();

    /// <summary>
    /// Each nick maps to a list of channel and buffer pairs, so several channels can wait on the
    /// same WHOIS reply for one nick.
    /// </summary>
    private readonly Dictionary<string, List<(string Channel, BufferViewModel Buffer)>> _pendingIdentityProtectionWhois = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string Channel, string Hostmask), int> _identityProtectionOffenseCounts = new();
    /// <summary>
    /// The key carries four strings, so a match is only recent for the exact same owner, channel,
    /// nick and owners text.
    /// </summary>
    private readonly Dictionary<(string Owner, string Channel, string Nick, string Owners), DateTimeOffset> _recentIdentityProtectionMatches = new();

    /// <summary>
    /// A set rather than a counter: a channel and nick pair is either present or absent, and adding
    /// it twice has no effect.
    /// </summary>
    private readonly HashSet<(string Channel, string Nick)> _cloneWarned = new();
    private readonly Dictionary<(string Channel, string Hostmask), int> _protectionOffenseCounts = new();

    private readonly Dictionary<(string Owner, string Channel), List<DateTimeOffset>> _joinPartTimestamps = new();
    private readonly Dictionary<(string Owner, string Channel), int> _joinFloodOffenseCounts = new();
    /// <summary>
    /// Keyed by channel name alone and case-insensitive, unlike the tuple-keyed join and part lists
    /// above, which also split by owner.
    /// </summary>
    private readonly Dictionary<string, List<DateTimeOffset>> _massJoinTimestamps = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _lastMassJoinTrigger = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _lastChannelLimitRefresh = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string Owner, string Nick), DateTimeOffset> _recentNetsplitQuits = new();
    private readonly Dictionary<(string Channel, string Nick), DateTimeOffset> _recentChannelQuits = new();
    private readonly Dictionary<string, List<DateTimeOffset>> _channelQuitBursts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _likelyNetsplitRecoveryUntil = new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<(string Owner, string Channel, string Kind), int> _censorOffenseCounts = new();
    private readonly Dictionary<(string Owner, string Channel, Guid RuleId), Dictionary<string, DateTimeOffset>> _comboFlagHits = new();

    private readonly Dictionary<(string Channel, string Nick), List<DateTimeOffset>> _massDeopTimestamps = new();
    private readonly Dictionary<(string Channel, string Nick), List<DateTimeOffset>> _massKickTimestamps = new();
    private readonly Dictionary<(string Channel, string Nick), List<DateTimeOffset>> _massBanTimestamps = new();
    /// <summary>
    /// Pairs each timestamp with the user affected, so entries in the same window can be told apart
    /// by target as well as counted.
    /// </summary>
    private readonly Dictionary<(string Channel, string Nick), List<(DateTimeOffset Timestamp, string User)>> _massBanUsersTimestamps = new();
    private readonly Dictionary<(string Owner, string Channel, string Nick), int> _takeoverOffenseCounts = new();
    /// <summary>
    /// Each entry records both when a line arrived and its byte count, so a window total can be
    /// summed in bytes rather than lines.
    /// </summary>
    private readonly Dictionary<(string Channel, string Hostmask), List<(DateTimeOffset Timestamp, int Bytes)>> _textFloodBytes = new();
    private readonly Dictionary<(string Channel, string Hostmask), List<DateTimeOffset>> _textScrollTimestamps = new();
    private readonly Dictionary<(string Channel, string Hostmask), List<DateTimeOffset>> _noticeFloodTimestamps = new();
    /// <summary>
    /// Holds the last message text together with its timestamps for each channel and hostmask, so a
    /// repeat can be compared against the previous text.
    /// </summary>
    private readonly Dictionary<(string Channel, string Hostmask), (string LastMessage, List<DateTimeOffset> Timestamps)> _repeatingTracking = new();
    private readonly Dictionary<(string Channel, string Hostmask, string Reason), int> _textProtection1OffenseCounts = new();
    private readonly Dictionary<(string Channel, string Hostmask), List<(DateTimeOffset Timestamp, int Attributes)>> _attributeFloodCounts = new();
    private readonly Dictionary<(string Channel, string Hostmask, string Reason), int> _textProtection2OffenseCounts = new();

    private readonly Dictionary<(string Channel, string Hostmask), List<DateTimeOffset>> _nickFloodTimestamps = new();
    private readonly Dictionary<(string Channel, string Hostmask), int> _nickFloodOffenseCounts = new();
    private readonly Dictionary<(string Owner, string Channel), List<DateTimeOffset>> _hostNickFloodTimestamps = new();
    private readonly Dictionary<(string Owner, string Channel), int> _hostNickFloodOffenseCounts = new();
    private readonly Dictionary<string, List<(DateTimeOffset Timestamp, string Nick)>> _massNickFloodEvents = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _massNickFloodOffenseCounts = new(StringComparer.OrdinalIgnoreCase);

    private readonly HashSet<string> _knownOperNicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _recentProtectionIrcOperActions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A SemaphoreSlim with initial and maximum count 1 admits one holder at a time, including
    /// across awaits, which a lock statement cannot span.
    /// </summary>
    private readonly SemaphoreSlim _temporaryProtectionLeaseGate = new(1, 1);
    private readonly Dictionary<string, int> _temporaryProtectionBanLeases = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _temporaryProtectionModeLeases = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Uses Ordinal, not OrdinalIgnoreCase like its neighbours, so nicks differing only in case
    /// count as different entries here.
    /// </summary>
    private readonly HashSet<string> _cloneOperStatusCheckedNicks = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Channel, BufferViewModel Buffer)> _pendingCloneCheck = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _silentWhoisNicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _silentWhoisRequestTokens = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _timedOutSilentWhoisUntil = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _hostLookupRequested = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<(string Mask, string By)>> _observedBans = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Nick, string Hostmask)> _lastJoinModerationByChannel = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<(string Channel, BufferViewModel Buffer, string Phase, DateTimeOffset At, string Hostmask)>> _pendingJoinWhois = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<(string Channel, BufferViewModel Buffer)>> _pendingOperAnnounce = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<(string Channel, BufferViewModel Buffer, long? ScanGeneration)>> _pendingBadChannelsCheck = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _manualBadChannelWhoisTimeouts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _lastAwayReplySent = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _awayReplyInFlight = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by the full output tuple, so only outputs identical in kind, title, content and target
    /// share one last time and suppressed count.
    /// </summary>
    private readonly Dictionary<(string Kind, string Title, string Content, string Target), (DateTimeOffset LastAt, int Suppressed)> _simulationOutputCoalescing = new();
    private readonly Dictionary<string, Queue<DateTimeOffset>> _selfMessageHistory = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The last invite starts with an empty channel and nick and a MinValue time, which is earlier
    /// than any real timestamp.
    /// </summary>
    private string _lastInviteChannel = string.Empty;
    private string _lastInviteNick = string.Empty;
    private DateTimeOffset _lastInviteAt = DateTimeOffset.MinValue;
    private readonly Dictionary<string, string> _pendingInviteVerifications = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _pendingInviteVerificationTokens = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Queue<DateTimeOffset>> _ctcpFloodHistory = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Queue<DateTimeOffset>> _dccFloodHistory = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Queue<DateTimeOffset>> _privateNoticeFloodHistory = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string Target, string Hostmask), Queue<DateTimeOffset>> _channelFloodHistory = new();
    private readonly HashSet<(string Target, string Hostmask)> _channelFloodWarned = new();
    private readonly HashSet<string> _recentWhois = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BufferViewModel> _autoMessageWhoisTarget = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _lateChannelTrafficNotified = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<(MessageKind Kind, string Message, string Source, DateTimeOffset At, BufferViewModel Buffer)>> _heldForWhois = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (BufferViewModel Buffer, bool Extended)> _manualWhoisTarget = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _manualWhoisRequestTokens = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BufferViewModel> _pendingRemoteRealHostWhoisTarget = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _remoteRealHostWhoisAttempted = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BufferViewModel> _ctcpTarget = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _ctcpRequestTokens = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _ctcpPingStarted = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, WhoisInfo> _latestWhoisByNick = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _silentModeRequests = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _silentModeRequestTokens = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ordinal keys; each entry keeps the destination buffer, a running count, a generation number
    /// and the start time.
    /// </summary>
    private readonly Dictionary<string, (BufferViewModel Destination, int Count, long Generation, DateTimeOffset Started)> _manualChannelLists = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GameBotObservation> _gameBotObservations = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _sessionAutoIgnoredGameBots = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _announcedAutoIgnoredGameBots = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AyoadeReportedIdentity> _ayoadeReportedIdentities = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<PendingGenericKline> _pendingGenericKlines = new();
    private readonly object _disconnectOperationSync = new();
    /// <summary>
    /// Read once when the object is constructed, so Application.Current must already exist. Every
    /// Invoke and InvokeAsync below queues work on this application's UI thread.
    /// </summary>
    private readonly Dispatcher _dispatcher = Application.Current.Dispatcher;
    private readonly Dictionary<string, DateTimeOffset> _recentDalnetFailedOperNotices = new(StringComparer.OrdinalIgnoreCase);
    private readonly DalnetInviteNoticeDeduplicator _recentDalnetInviteNotices = new();
    private readonly Dictionary<string, string> _displayedAwayMessages = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _outgoingNoticeEchoSync = new();
    private readonly Dictionary<string, DateTimeOffset> _recentOutgoingNoticeEchoes = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _backgroundChannelWhoGate = new(1, 1);
    /// <summary>
    /// These three maps are ConcurrentDictionary rather than Dictionary, so they can be read and
    /// written from more than one thread without an outside lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _ialWhoQueued = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (int Count, DateTimeOffset LastAt, string LastTransport)> _ialWhoChannelStatus = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _backgroundChannelWhoCompletions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both deadlines start at MinValue, earlier than any real time.
    /// </summary>
    private DateTimeOffset _backgroundWhoPauseUntil = DateTimeOffset.MinValue;
    private DateTimeOffset _automaticWhoisSuppressUntil = DateTimeOffset.MinValue;
    private readonly SemaphoreSlim _automaticSilentWhoisGate = new(1, 1);
    private readonly HashSet<string> _zncRecoveryNamesRequestedThisSession = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _backgroundChannelWhoRequestedThisSession = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _silentModeRequestedThisSession = new(StringComparer.OrdinalIgnoreCase);
    private DateTimeOffset _liveSessionStartedUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// A case-insensitive name-to-buffer map. The constructor seeds it with the server buffer under
    /// the profile name.
    /// </summary>
    private readonly ConcurrentDictionary<string, BufferViewModel> _bufferIndex = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _pendingDefaultProtectionSimulation = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _pendingDefaultProtectionSimulationTokens = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _hoppingChannels = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _hopRequestTokens = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _kickAutoRejoinTokens = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _membershipLossExplanationShown = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _explicitSelfMembershipLossThisSession = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _liveTrafficMembershipRecoveryNotified = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _repeatOffenderNotified = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<DateTimeOffset> _repeatOffenderCheckBudget = new();
    private readonly HashSet<string> _aliasSummaryShownThisSession = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards the joined-channel key maps below. The state-change handler copies between
    /// `_joinedChannelKeysThisConnection` and `_channelKeysToRestoreAfterReconnect` while holding
    /// it.
    /// </summary>
    private readonly object _joinedChannelSync = new();
    private readonly HashSet<string> _joinedChannelsThisConnection = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _announcedTopicSnapshots = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _channelsToRestoreAfterReconnect = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _joinedChannelKeysThisConnection = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _channelKeysToRestoreAfterReconnect = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Exposed with a private setter; it shows a placeholder text until a value is assigned.
    /// </summary>
    public string LastServiceRouteDisplay { get; private set; } = "No service command routed yet.";
    private readonly TargetScopedDraftStore _targetScopedDrafts = new();
    private readonly Dictionary<string, ZncListChansStatus> _zncMembershipProbeChannels = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Guards replacement and cancellation of `_liveSessionCts`. On Connected the handler cancels
    /// the old source and installs a new one; on any other state it only cancels.
    /// </summary>
    private readonly object _liveSessionLifetimeSync = new();
    /// <summary>
    /// Starts uncancelled. As a result, the first Connected after construction sees an active
    /// lifetime, cancels it and skips restoring saved channel keys.
    /// </summary>
    private CancellationTokenSource _liveSessionCts = new();

    public ObservableCollection<BufferViewModel> Buffers { get; } = [];
    private DateTimeOffset _serverInfoReplyUntil = DateTimeOffset.MinValue;
    private DateTimeOffset _manualWhowasReplyUntil = DateTimeOffset.MinValue;
    private DateTimeOffset _statsKRouteUntil = DateTimeOffset.MinValue;
    private string _rwhoOutputFlags = "";
    private readonly CancellationTokenSource _lifetimeCts = new();
    private string _userModesDisplay = "-";
    private string _servicesSoftwareDisplay = "Detecting...";
    private string _lastServicesIdentifyMessage = "No services login attempt recorded this session.";
    private string _lastServicesIdentifyNick = "";
    private readonly List<ConnectionQualityHistoryEntry> _connectionQualityHistory = [];
    private string _saslHealthDisplay = "Not configured";
    private string _lastDisconnectReason = "-";
    private readonly ConcurrentQueue<QueuedHistoricalPlayback> _historicalPlaybackQueue = new();
    /// <summary>
    /// Per-channel queues of playback messages, case-insensitive by channel name; each
    /// BoundedFifoQueue holds the messages for one channel.
    /// </summary>
    private readonly Dictionary<string, BoundedFifoQueue<QueuedHistoricalPlayback>> _pendingHistoricalChannelMessages = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _pendingHistoricalChannelNamesRequested = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _pendingRecoveredChannelMaterialization = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _zncRecoveryPlaybackRequestedChannels = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _historicalPlaybackChatByTarget = new(StringComparer.OrdinalIgnoreCase);
    public SidebarSectionViewModel ChannelsSection { get; } = new("Channels");
    public SidebarSectionViewModel PrivateMessagesSection { get; } = new("Private Messages");
    public ObservableCollection<object> SidebarItems { get; } = [];

    private readonly HashSet<string> _watchedNicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _knownOnline = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _monitorRegisteredNicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _isonPolledNicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _manualWhoisStartedAt = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _manualWhoisSentAt = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _scriptWhoisPending = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _nickWatchChannelSnapshots = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _nickWatchChannelPending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The interval is fixed at sixty seconds. The constructor attaches the Tick handler, but
    /// neither the constructor nor the state-change handler starts this timer.
    /// </summary>
    private readonly DispatcherTimer _nickWatchChannelTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    private readonly Dictionary<string, PendingDalnetPrivilege> _pendingDalnetPrivileges = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _selectedChannelNamesVerified = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at -1.
    /// </summary>
    private long _selectedChannelNamesVerifiedGeneration = -1;

    public NetworkViewModel(ServerProfile profile)
    {
        Profile = profile;
        // Copies the sidebar expansion flag from the profile into the backing field directly
        // rather than through a property.
        _isExpanded = profile.SidebarExpanded;

        // These two are set on the IrcClient type, not on this instance, and before the client is
        // created. They are lambdas, so each call reads the current AppSettings value rather than
        // a value copied at construction.
        IrcClient.AutoPartOnBlockedNickChange = () => AppSettings.Instance.AutoPartChannelsForNickChange;
        IrcClient.AutoCycleOnMinusH = () => AppSettings.Instance.AutoCycleChannelsForMinusH;
        Client = new IrcClient(profile);
        // The restore map wins over the buffers. For "#ops", a non-blank saved key "k1" returns
        // "k1". Otherwise the first buffer named "#ops" (any case) with a non-blank ChannelKey
        // supplies it. With neither, it returns an empty string, never null.
        Client.TemporaryChannelJoinKeyResolver = channel =>
        {
            if (_channelKeysToRestoreAfterReconnect.TryGetValue(channel, out var restoredKey) &&
                !string.IsNullOrWhiteSpace(restoredKey))
            {
                return restoredKey;
            }

            return Buffers
                .Where(buffer => string.Equals(buffer.Name, channel, StringComparison.OrdinalIgnoreCase))
                .Select(buffer => buffer.ChannelKey)
                .FirstOrDefault(key => !string.IsNullOrWhiteSpace(key)) ?? string.Empty;
        };
        // A temporary part removes the channel from the pending joins and from auto-restore, so a
        // later reconnect does not rejoin it.
        Client.TemporaryChannelParting += channel =>
        {
            PendingChannelJoin.Remove(channel);
            ForgetJoinedChannelForAutoRestore(channel);
        };
        Client.TransportDiagnostic += message =>
        {
            // Blank messages are dropped before anything is recorded.
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            // Any message containing "WebSocket", in any case, is filed under the WebSocket
            // source; all others go to general diagnostics. Importance is judged on the untrimmed
            // text, but the trimmed text is stored.
            var transportDiagnosticSource = message.Contains("WebSocket", StringComparison.OrdinalIgnoreCase)
                ? DiagnosticEventSource.WebSocket
                : DiagnosticEventSource.Diagnostics;
            RecordDiagnosticEvent(message.Trim(), IsImportantDiagnosticEvent(message), transportDiagnosticSource);
        };
        Client.OperatorCommandSubmitted += line =>
        {
            // Each submitted operator line is passed to three recorders in this order: notice
            // echo, alias capture, then script error.
            RecordOutgoingNoticeEcho(line);
            CaptureAliasCommandForParser(line);
            RecordScriptErrorLine(line);
        };

        // All twelve fixed buffers are constructed with this view model as owner. None of them is
        // added to Buffers in this method.
        ServerBuffer = new BufferViewModel(this, BufferKind.Server, profile.Name);
        NoticesBuffer = new BufferViewModel(this, BufferKind.Notices, "Notices");
        WhoisBuffer = new BufferViewModel(this, BufferKind.Whois, "WHOIS");
        RwhoBuffer = new BufferViewModel(this, BufferKind.Rwho, "RWHO Results");
        OperLogBuffer = new BufferViewModel(this, BufferKind.OperLog, "IRC Operator Log");
        OperConnectionsBuffer = new BufferViewModel(this, BufferKind.OperConnections, "Server Connections");
        OperMonitorBuffer = new BufferViewModel(this, BufferKind.OperMonitor, "Oper Monitor");
        OperCommunicationsBuffer = new BufferViewModel(this, BufferKind.OperCommunications, "Oper Notices");
        WallopsBuffer = new BufferViewModel(this, BufferKind.Wallops, "WALLOPS");
        NotifyBuffer = new BufferViewModel(this, BufferKind.Notify, "Notify");
        AwayLogBuffer = new BufferViewModel(this, BufferKind.AwayLog, "Away Log");
        MentionsBuffer = new BufferViewModel(this, BufferKind.Mentions, "Mentions");

        // Handlers on one event run in subscription order, so Buffers_CollectionChanged sees each
        // change before AppNetworkBuffer_CollectionChangedLocal.
        Buffers.CollectionChanged += Buffers_CollectionChanged;

        Buffers.CollectionChanged += AppNetworkBuffer_CollectionChangedLocal;

        // The server buffer is indexed under the profile name. Lookups are case-insensitive, so
        // "libera" and "Libera" both find it.
        _bufferIndex[profile.Name] = ServerBuffer;

        ScriptManager = new ScriptManager(this);

        // The per-profile and global watch lists are merged into one case-insensitive set. A nick
        // listed in both, or in two casings, is stored once.
        foreach (var nick in profile.NotifyOnlineNicks)
            _watchedNicks.Add(nick);
        foreach (var nick in AppSettings.Instance.GlobalNotifyOnlineNicks)
            _watchedNicks.Add(nick);

        // The non-short-circuit | makes all three cleanups run even when an earlier one returns
        // true. A single save is requested if any of them changed the profile.
        if (NormalizeStoredAliasKeys(profile) | CleanupSharedAliasHostBuckets(profile) | CleanupTransientGuestAliases(profile))
            NotificationCenter.RequestSave();

        // Ticks every second once the connection reaches Connected.
        _uptimeTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _uptimeTimer.Tick += UptimeTimer_Tick;

        _nickWatchChannelTimer.Tick += NickWatchChannelTimer_Tick;

        // The ISON timer ticks every twenty seconds.
        _isonTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(20)
        };
        // The ISON poll and the lag ping are wired in AttachClient.
        _lagCheckTimer = new DispatcherTimer();

        // Every five minutes the transient session state is pruned against local time.
        _transientStateHousekeepingTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(5)
        };
        _transientStateHousekeepingTimer.Tick += (_, _) => PruneTransientSessionState(DateTimeOffset.Now);

        Client.HistoricalStateEventObserved += OnHistoricalStateEventObserved;
        // The lag text is formatted on the UI thread and blocks the calling thread until done. The
        // two fixed intervals render as "20s" and "30s", so a 142 ms measurement reads "142 ms at
        // 14:05:09 (server timed event 20s, PING 30s)".
        _onLagMeasured = latency =>
        {
            var now = DateTimeOffset.UtcNow;
            _dispatcher.Invoke(() => IrcLagDisplay = $"{latency.TotalMilliseconds:F0} ms at {now:HH:mm:ss} (server timed event {TimeSpan.FromSeconds(20).TotalSeconds:F0}s, PING {TimeSpan.FromSeconds(30).TotalSeconds:F0}s)");
        };
        // Invoke runs synchronously on the UI thread, so increments from the client thread are
        // serialized there. The display string and persisted statistics are updated after every
        // sent message.
        Client.MessageSent += () => _dispatcher.Invoke(() =>
        {
            _outboundMessageCount++;
            _sentThisHourDisplay = _outboundMessageCount.ToString(CultureInfo.CurrentCulture);
            PersistSessionStatistics();
        });
        // Unlike the other client events, this one is queued with InvokeAsync, so the client
        // thread does not wait. By the time the lambda runs, the connection may have moved on,
        // which is why the session lookup below reads Client.State rather than the captured
        // state.
        _onStateChanged = state => _dispatcher.InvokeAsync(() =>
        {
            // The status shows the state passed in, even though the session check below re-reads
            // Client.State.
            Status = $"{Profile.Name}: {state}";
            if (state == ConnectionState.Connected)
            {
                _persistedWasConnected = true;
                PersistSessionStatistics();
                _liveSessionStartedUtc = DateTimeOffset.UtcNow;
                CurrentServerDisplay = "Unknown";
                var session = Client.State == ConnectionState.Connected ? _connectedSessionStartedAt : null;
                // This proceeds only when a session start is present and either no earlier session
                // was recorded or the recorded one equals it.
                if (session is not null && (_lastConnectionSession?.Equals(session) ?? true))
                {
                    _lastConnectionSession = session;
                    _connectedSinceDisplay = "Preparing TorreTia session...";
                    AddChatMessage(ServerBuffer, MessageKind.Status, "Preparing TorreTia session...");
                }
                _processCompletedNetsplitReconcile = true;
                UpdateServicesIdentificationStatus();
                UpdateSaslHealthStatus();

                // Both values are captured under the lock, and the tasks below use the local
                // source, so a later replacement of `_liveSessionCts` does not redirect them. The
                // flag is true when the previous lifetime was still active, as on the first
                // connect after construction. It is false after a disconnect, because the other
                // branch cancels the source.
                bool hadLiveSessionLifetime;
                CancellationTokenSource liveSessionCts;
                lock (_liveSessionLifetimeSync)
                {
                    hadLiveSessionLifetime = !_liveSessionCts.IsCancellationRequested;
                    if (hadLiveSessionLifetime)
                    {
                        _liveSessionCts.Cancel();
                    }

                    _liveSessionCts = new CancellationTokenSource();
                    liveSessionCts = _liveSessionCts;
                }
                // Historical playback draining is started without awaiting. It stops when this
                // live session's token is cancelled.
                _ = RunReconnectTimingWithTimeoutAsync(
                    "Reconnect timing",
                    () => DrainHistoricalPlaybackQueueAsync(liveSessionCts.Token),
                    liveSessionCts.Token);
                // Saved keys are restored only after a disconnect, when the flag is false. They
                // are also only restored if nothing was recorded as joined on this connection yet.
                // For example, a restore map holding "#ops"→"k1" is copied in only while the
                // joined map is empty.
                if (!hadLiveSessionLifetime)
                {
                    lock (_joinedChannelSync)
                    {
                        if (_joinedChannelKeysThisConnection.Count == 0)
                        {
                            foreach (var savedJoinPair in _channelKeysToRestoreAfterReconnect)
                            {
                                _joinedChannelKeysThisConnection[savedJoinPair.Key] = savedJoinPair.Value;
                            }
                        }
                    }
                }
                // The script reconnect hooks run on their own task. The continuation runs on the
                // thread pool via TaskScheduler.Default, so it logs there and marshals the message
                // box onto MainWindow's dispatcher, which is skipped when no main window exists.
                // Only a faulted task is reported; a cancelled one passes silently.
                _ = RunReconnectTimingWithTimeoutAsync(
                        "Script reconnect hooks",
                        () => ScriptManager.RaiseReconnectAsync(liveSessionCts.Token),
                        liveSessionCts.Token)
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                        {
                            DebugConsoleService.Log("Reconnect timing", $"Script reconnect hooks failed for '{Profile.Name}': {task.Exception!.GetBaseException().Message}", task.Exception, Profile.Name);
                            _ = MainWindow.Current?.Dispatcher.InvokeAsync(() =>
                                MessageBox.Show($"Script reconnect hooks failed for network '{Profile.Name}':\n{task.Exception!.GetBaseException().Message}", "TorreTia Script Error", MessageBoxButton.OK, MessageBoxImage.Warning));
                        }
                    }, TaskScheduler.Default);
                ServerBuffer.Diagnostics.Add($"{DateTimeOffset.Now:HH:mm:ss} Client state: Connected");
                // Six buffers get the same pruning of rare occurrences from earlier connections,
                // using one minimum age.
                PrunePreviousConnectionRareOccurrences(OperLogBuffer, ReconnectRareOccurrenceMinimumAge);
                PrunePreviousConnectionRareOccurrences(OperConnectionsBuffer, ReconnectRareOccurrenceMinimumAge);
                PrunePreviousConnectionRareOccurrences(OperMonitorBuffer, ReconnectRareOccurrenceMinimumAge);
                PrunePreviousConnectionRareOccurrences(OperCommunicationsBuffer, ReconnectRareOccurrenceMinimumAge);
                PrunePreviousConnectionRareOccurrences(WallopsBuffer, ReconnectRareOccurrenceMinimumAge);
                PrunePreviousConnectionRareOccurrences(MentionsBuffer, ReconnectRareOccurrenceMinimumAge);
                // An MOTD capture still running from before the reconnect is reset in both the
                // server and MOTD buffers.
                if (_isMotdInFlight)
                {
                    ResetMotdCapture(ServerBuffer);
                    ResetMotdCapture(MotdBuffer);
                }
                // Four timers start here. The nick-watch channel timer is not among them.
                _isonTimer.Start();
                _uptimeTimer.Start();
                _lagCheckTimer.Start();
                _transientStateHousekeepingTimer.Start();
                _ = RefreshDalnetKlineOperabilityAsync();
                ActivateWatchList();

            }
            else
            {
                // On any state other than Connected, the four timers stop and outstanding DCC
                // offers are queued without confirming cancellation.
                _isonTimer.Stop();
                _uptimeTimer.Stop();
                _lagCheckTimer.Stop();
                _transientStateHousekeepingTimer.Stop();
                QueueOutstandingDccOffersForDisconnectedSession("client disconnected before DCC completed", confirmTransferCancellation: false);
                // The else-if means that when a netsplit reconnect is scheduled, the MOTD capture
                // is left as is and only the status and diagnostics change.
                if (_scheduledReconnectDuringNetsplit)
                {
                    Status = $"{Profile.Name}: Netsplit detected. Waiting for servers to reconnect before rejoining channels...";
                    ServerBuffer.Diagnostics.Add($"{DateTimeOffset.Now:HH:mm:ss} Client state: Netsplit detected; automatic reconnect is paused until the split heals.");
                }
                else if (_isMotdInFlight)
                {
                    ResetMotdCapture(ServerBuffer);
                    ResetMotdCapture(MotdBuffer);
                }

                // The live lifetime is cancelled, which stops the playback drain and the script
                // hooks started on Connected. It also makes the next Connected skip cancelling and
                // restore the saved keys.
                lock (_liveSessionLifetimeSync)
                {
                    if (!_liveSessionCts.IsCancellationRequested)
                    {
                        _liveSessionCts.Cancel();
                    }
                }

                // If a reconnect is pending or running, the joined keys are snapshotted into the
                // restore map. The map is cleared first, so channels left during the session are
                // dropped. Otherwise the client is disposed without awaiting and the view model is
                // marked disposed.
                if (IsClientReconnectPendingOrRunning)
                {
                    lock (_joinedChannelSync)
                    {
                        _channelKeysToRestoreAfterReconnect.Clear();
                        foreach (var joinPair in _joinedChannelKeysThisConnection)
                        {
                            _channelKeysToRestoreAfterReconnect[joinPair.Key] = joinPair.Value;
                        }
                    }
                    ClearDisconnectedChannelPresenceAndTopicState();
                    FlushBatchedIalWhoObservations();
                    CompleteAutomaticUserListReviewAfterDisconnect();
                }
                else
                {
                    CompleteAutomaticUserListReviewAfterDisconnect(ServerBuffer);
                    _ = Client.DisposeAsync();
                    ClearDisconnectedChannelPresenceAndTopicState();
                    _isDisposed = true;
                }
            }

        });
        // The debug handler is subscribed before the operator-history handler, so it runs first
        // for each raw line.
        Client.RawLine += OnRawDebugLine;
        // Every line the App sends passes here; the history journals the operator ones (KILL, KLINE, services AKILL).
        Client.RawLine += e => { if (e.Outgoing) _dispatcher.InvokeAsync(() => OperatorActionHistoryService.Capture(this, e.Line)); };
        // The remaining client events (messages, numerics, channel and user changes, WHOIS,
        // services, MOTD, notices, CTCP transcript, WATCH and MONITOR lists) are wired once, in
        // AttachClient.
        AttachClient();
        // These handlers use the synchronous Invoke, so the client thread waits until each
        // UI-thread handler returns. They are subscribed after AttachClient.
        Client.UnhandledNumeric += e =>
            _dispatcher.Invoke(() => OnNumericReceived(e));
        Client.ServerInfoLine += line =>
            _dispatcher.Invoke(() => OnRawMessageReceived(line));
        // Both CTCP handlers are kept in fields, like `_onLagMeasured` and `_onStateChanged`,
        // rather than subscribed directly here.
        _onCtcpReplyReceived = e =>
            _dispatcher.Invoke(() => OnCtcpReplyReceived(e));
        _onCtcpRequestReceived = e =>
            _dispatcher.Invoke(() => OnCtcpRequestReceived(e));
        Client.DccOfferReceived += offer =>
            _dispatcher.Invoke(() => OnDccOfferReceived(offer));
        Client.DccChatOfferReceived += offer =>
            _dispatcher.Invoke(() => OnDccChatOfferReceived(offer));
        // The invite tuple is passed on as an inviter and channel pair.
        Client.InviteReceived += invite =>
            _dispatcher.Invoke(() => OnInviteReceived((invite.inviter, invite.channel)));
        Client.WallopsReceived += wallops =>
            _dispatcher.Invoke(() => OnWallopsReceived(wallops));
        Client.IsonResult += result =>
            _dispatcher.Invoke(() => OnIsonResultReceived(result));
        Client.MonitorNicksOnline += nicks =>
            _dispatcher.Invoke(() => OnMonitorOnline(nicks));
        Client.MonitorNicksOffline += nicks =>
            _dispatcher.Invoke(() => OnMonitorOffline(nicks));
        // A change in MONITOR capabilities re-runs ActivateWatchList on the UI thread, the same
        // call made on each Connected.
        Client.MonitorCapabilitiesChanged += () =>
            _dispatcher.Invoke(ActivateWatchList);
    }

    /// <summary>
    /// Raises the plug-in incoming-message hook for a message on the client's thread, before it is
    /// dispatched. Returns the message to show (carrying any text or channel a plug-in rewrote), or
    /// null when a plug-in suppressed it.
    /// </summary>
    private ChatMessageEventArgs? ApplyIncomingMessageHooks(ChatMessageEventArgs msg)
    {
        // Runs on the client's thread. Plugin hooks are raised here, before dispatching, so the
        // UI-thread handler sees any text or channel the plugin rewrote.
        //
        // We check PluginHooks.HasIncomingListeners first: when no plugin is
        // subscribed the object[] and PluginHookData are never allocated.
        if (PluginHooks.HasIncomingListeners)
        {
            // For a non-channel target, `channel` stays null. Every layout below puts the profile
            // id, nick and hostmask in slots 0 to 2, and hookData last, in slot 5.
            var isChannel = Client.IsChannelName(msg.Target);
            var channel = isChannel ? msg.Target : null;
            var hostMask = msg.FromUserHost;
            var hookData = new PluginHookData(channel);
            // By default the text sits in slot 3. A channel index of -1 means no slot is read back
            // as the target.
            object[]? hookArgs = null;
            var hookTextIndex = 3;
            var hookChannelIndex = -1;
            // A private message from a user uses the layout [id, nick, host, text, nick, data], so
            // the sender's nick fills slot 4.
            if (!isChannel && !msg.IsNotice && !msg.IsAction && !msg.IsServerOrigin)
            {
                hookArgs = [Profile.Id, msg.FromNick, hostMask ?? string.Empty, msg.Text, msg.FromNick, hookData];
            }
            else if (msg.IsAction)
            {
                // An action puts the channel, or the sender's nick for a private action, in slot 3
                // and the text in slot 4. The channel slot is not read back.
                hookArgs = [Profile.Id, msg.FromNick, hostMask ?? string.Empty, channel ?? msg.FromNick, msg.Text, hookData];
                hookTextIndex = 4;
            }
            else if (msg.IsNotice)
            {
                // Notices put the text in slot 3 and the server buffer name in slot 4.
                hookArgs = [Profile.Id, msg.FromNick, hostMask ?? string.Empty, msg.Text, ServerBuffer.Name, hookData];
            }
            else if (!string.IsNullOrWhiteSpace(channel))
            {
                // Only channel messages read slot 3 back as the target, so a plug-in can move only
                // these to another channel.
                hookArgs = [Profile.Id, msg.FromNick, hostMask ?? string.Empty, channel, msg.Text, hookData];
                hookTextIndex = 4;
                hookChannelIndex = 3;
            }
            else
            {
                // The remaining case, such as a server-origin message to a non-channel target,
                // uses the same layout as a notice.
                hookArgs = [Profile.Id, msg.FromNick, hostMask ?? string.Empty, msg.Text, ServerBuffer.Name, hookData];
            }

            bool suppressed = false;
            // A non-channel, non-notice, non-action message whose sender equals the current nick,
            // ignoring case, is suppressed without raising the hook at all.
            if (!isChannel && !msg.IsNotice && !msg.IsAction &&
                string.Equals(msg.FromNick, Client.CurrentNick, StringComparison.OrdinalIgnoreCase))
            {
                suppressed = true;
            }
            else
            {
                // A failing plug-in is logged and swallowed. Suppress is still read afterwards, so
                // a plug-in that set it before throwing still suppresses the message.
                try { PluginHooks.RaiseIncomingMessage(hookArgs); }
                catch (Exception ex) { DebugConsoleService.Log("incoming hook", "A plug-in's incoming-message hook failed.", ex, Profile.Name); }
                suppressed = hookData.Suppress;
            }

            if (suppressed)
            {
                return null;
            }

            // Write modified fields back so the shown text / channel
            // reflect any changes the plugin made via Set* methods.
            // A non-string value in the slot keeps the original.
            var text = hookArgs[hookTextIndex] as string ?? msg.Text;
            // Non-channel messages always keep msg.Target, because their channel index stays -1.
            var target = hookChannelIndex >= 0 ? hookArgs[hookChannelIndex] as string ?? msg.Target : msg.Target;
            // ReferenceEquals means that a plug-in storing an equal string as a new instance still
            // causes a rebuild. When neither slot changed, the original object is returned without
            // allocating.
            if (!ReferenceEquals(text, msg.Text) || !ReferenceEquals(target, msg.Target))
            {
                msg = new ChatMessageEventArgs
                {
                    FromNick = msg.FromNick,
                    Target = target,
                    Text = text,
                    FromUserHost = msg.FromUserHost,
                    IsAction = msg.IsAction,
                    IsNotice = msg.IsNotice,
                    ChannelStatusPrefix = msg.ChannelStatusPrefix,
                    MessageId = msg.MessageId,
                    IsHistorical = msg.IsHistorical,
                    IsServerOrigin = msg.IsServerOrigin,
                    Timestamp = msg.Timestamp
                };
            }
        }

        // When no plug-in listens or nothing changed, the incoming object itself is returned.
        return msg;
    }
}
