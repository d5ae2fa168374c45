using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.ViewModels;

/// <summary>
/// The network's core state: its client and profile, the fixed buffers, selection, unread totals,
/// and the live-session generation that every send and queued UI update is checked against.
/// </summary>
public sealed partial class NetworkViewModel
{
    private BufferViewModel? _selectedBuffer;
    private bool _suppressScrollCapture;
    private BufferViewModel? _translationInputTarget;
    private BufferViewModel? _translationInputLongMessageBypassTarget;
    private bool _isTranslationInputEnabled;
    private BufferViewModel? _renameDraftBuffer;
    private bool _isRenameWindowOpen;
    private BufferViewModel? _pendingConnectionErrorBuffer;
    private string? _pendingConnectionError;
    private bool _isOperationInProgress;
    private bool _isClosing;
    private string? _friendsTarget;
    private BufferViewModel? _friendsBufferIdentity;
    private bool _isFriendsBufferVisible;
    private string _autoJoinGeneral = "";
    private bool _isBahamutServer;
    private DateTimeOffset? _lastAwaySessionStartedAt;
    private DateTimeOffset? _lastAwaySessionEndedAt;
    private bool _intentionalDisconnect;
    private string? _connectedServerName;
    private readonly List<Action> _clientEventUnsubscribers = [];
    private readonly List<Action> _asyncEventUnsubscribers = [];
    private readonly ConcurrentDictionary<string, byte> _mutedBufferNotificationTypes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _openProfileChannels = [];
    private readonly Dictionary<BufferViewModel, double> _scrollPositions = new();
    private readonly Dictionary<string, string> _rememberedJoinKeys = new(StringComparer.OrdinalIgnoreCase);
    private DateTimeOffset _statsKRouteStartedUntil;

    /// <summary>The ISON poll timer: the same timer the Connected state starts and every other state stops.</summary>
    private DispatcherTimer _isonPollTimer => _isonTimer;

    /// <summary>The IRC client for this network; one per view model, created in the constructor.</summary>
    public IrcClient Client { get; private set; }

    public ServerProfile Profile { get; }

    public BufferViewModel ServerBuffer { get; }
    public BufferViewModel NoticesBuffer { get; }
    public BufferViewModel NotifyBuffer { get; }
    public BufferViewModel WhoisBuffer { get; }
    public BufferViewModel RwhoBuffer { get; }
    public BufferViewModel OperLogBuffer { get; }
    public BufferViewModel OperConnectionsBuffer { get; }
    public BufferViewModel OperMonitorBuffer { get; }
    public BufferViewModel OperCommunicationsBuffer { get; }
    public BufferViewModel WallopsBuffer { get; }
    public BufferViewModel MentionsBuffer { get; }
    public BufferViewModel AwayLogBuffer { get; }

    /// <summary>Friends (MONITOR list) entries shown while the friends buffer is visible.</summary>
    public ObservableCollection<FriendEntry> FriendsList { get; } = [];

    /// <summary>The buffer the last command was typed in; replies with no other home go there.</summary>
    public BufferViewModel? LastCommandBuffer { get; set; }

    public ConnectionState State
    {
        get => _state;
        private set
        {
            if (!SetField(ref _state, value)) return;
            OnPropertyChanged(nameof(IsConnected));
        }
    }

    public bool IsConnected => _state == ConnectionState.Connected;

    public DateTimeOffset? ConnectedSince
    {
        get => _connectedSince;
        private set => SetField(ref _connectedSince, value);
    }

    public int CurrentReconnectAttempt
    {
        get => _currentReconnectAttempt;
        private set
        {
            if (!SetField(ref _currentReconnectAttempt, value)) return;
            OnPropertyChanged(nameof(ConnectionRecoveryText));
        }
    }

    /// <summary>The profile name, or its host when the profile has no name.</summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(Profile.Name) ? Profile.Host : Profile.Name;

    /// <summary>The network name the server announced, falling back to the profile's label.</summary>
    public string NetworkDetailsName => Client.NetworkName is { Length: > 0 } name ? name : DisplayLabel;

    /// <summary>The server actually connected to, as the server names itself.</summary>
    public string ConnectedServerDisplay => _connectedServerName ?? Client.CurrentServerName ?? Profile.Host;

    public string EffectiveServer => Profile.Host;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (!SetField(ref _isExpanded, value)) return;
            Profile.SidebarExpanded = value;
        }
    }

    public BufferViewModel? SelectedBuffer
    {
        get => _selectedBuffer;
        set
        {
            var previous = _selectedBuffer;
            if (ReferenceEquals(previous, value)) return;
            if (previous is not null && !_suppressScrollCapture) SaveScrollPosition(previous);
            _selectedBuffer = value;
            OnPropertyChanged();
            if (value is not null) RestoreTargetScopedDraft(value);
        }
    }

    public bool IsRetired => _isRetired;

    /// <summary>Raised once when the network is removed; windows bound to it close on it.</summary>
    public event EventHandler? Retired;

    public bool IsClosing
    {
        get => _isClosing;
        private set => SetField(ref _isClosing, value);
    }

    public bool IsDisconnectOperationInProgress
    {
        get { lock (_disconnectOperationSync) return _disconnectOperationInProgress; }
    }

    public bool IsOperationInProgress
    {
        get => _isOperationInProgress;
        private set => SetField(ref _isOperationInProgress, value);
    }

    public bool IsSelfAway
    {
        get => _isSelfAway;
        private set => SetField(ref _isSelfAway, value);
    }

    public DateTimeOffset? LastAwaySessionStartedAt
    {
        get => _lastAwaySessionStartedAt;
        private set => SetField(ref _lastAwaySessionStartedAt, value);
    }

    public DateTimeOffset? LastAwaySessionEndedAt
    {
        get => _lastAwaySessionEndedAt;
        private set => SetField(ref _lastAwaySessionEndedAt, value);
    }

    public string UserModesDisplay
    {
        get => _userModesDisplay;
        private set => SetField(ref _userModesDisplay, value);
    }

    public string ServicesSoftwareDisplay
    {
        get => _servicesSoftwareDisplay;
        private set => SetField(ref _servicesSoftwareDisplay, value);
    }

    /// <summary>Set once DALnet or a Bahamut server is detected; enables the RWHO paths.</summary>
    public bool IsBahamutServer
    {
        get => _isBahamutServer;
        private set
        {
            if (!SetField(ref _isBahamutServer, value)) return;
            OnPropertyChanged(nameof(SupportsBahamutRwho));
        }
    }

    public bool SupportsBahamutRwho => _isBahamutServer;

    public string? PendingConnectionError
    {
        get => _pendingConnectionError;
        private set
        {
            if (!SetField(ref _pendingConnectionError, value)) return;
            if (value is null) _pendingConnectionErrorBuffer = null;
        }
    }

    public bool IsRenameWindowOpen
    {
        get => _isRenameWindowOpen;
        set
        {
            if (!SetField(ref _isRenameWindowOpen, value)) return;
            if (!value) _renameDraftBuffer = null;
        }
    }

    public bool IsTranslationInputEnabled
    {
        get => _isTranslationInputEnabled;
        set
        {
            if (!SetField(ref _isTranslationInputEnabled, value)) return;
            _translationInputTarget = value ? _selectedBuffer : null;
            _translationInputLongMessageBypassTarget = null;
            OnPropertyChanged(nameof(CanShowTranslationInputPopOutWindow));
            OnPropertyChanged(nameof(PreviewBroadcastText));
        }
    }

    public bool CanShowTranslationInputPopOutWindow => _isTranslationInputEnabled && _translationInputTarget is not null;

    /// <summary>Tells which conversation translated input is about to be sent to.</summary>
    public string PreviewBroadcastText => _translationInputTarget is { } target && _isTranslationInputEnabled
        ? $"Translated input goes to {target.Name} on {DisplayLabel}."
        : string.Empty;

    public bool IsFriendsBufferVisible => _isFriendsBufferVisible && _friendsBufferIdentity is not null;

    public int UnreadCount => _cachedUnreadCount;
    public int MentionCount => _cachedMentionCount;
    public bool HasUnread => _cachedUnreadConversationCount > 0;
    public bool HasMentions => _cachedMentionConversationCount > 0;

    public string ConnectionRecoveryText => _currentReconnectAttempt > 0
        ? $"Reconnecting (attempt {_currentReconnectAttempt}). {_reconnectCount} successful reconnect{(_reconnectCount == 1 ? "" : "s")} this session."
        : $"{_reconnectCount} successful reconnect{(_reconnectCount == 1 ? "" : "s")} this session. Last disconnect: {_lastDisconnectReason}";

    // ---- Live session generation -------------------------------------------------------------

    /// <summary>
    /// The generation of the current live session. It advances whenever the connection becomes
    /// Connected or Disconnected, so work captured under an older generation is dropped.
    /// </summary>
    public long CurrentLiveSessionGeneration => Interlocked.Read(ref _liveSessionGeneration);

    public long CaptureLiveSessionGeneration() => Interlocked.Read(ref _liveSessionGeneration);

    public bool IsLiveSessionCurrent(long generation)
        => !_isRetired && generation == Interlocked.Read(ref _liveSessionGeneration);

    public long CaptureConnectionAttemptSerial() => Interlocked.Read(ref _connectionAttemptSerial);

    public long NextOneShotRequestToken() => Interlocked.Increment(ref _oneShotRequestSerial);

    private string BuildLogicalTargetKey() => LogicalSessionTarget.Build(Profile);

    public bool OwnsClient(IrcClient? client) => client is not null && (ReferenceEquals(client, Client) || ReferenceEquals(client, _joinScanClient)) && !_isRetired;

    /// <summary>True while the buffer belongs to this network and has not been closed.</summary>
    public bool OwnsLiveBuffer(BufferViewModel? buffer)
        => buffer is not null && ReferenceEquals(buffer.Network, this) && !buffer.IsRetired && !_isRetired;

    /// <summary>The buffer itself while this network still owns it, else the server buffer.</summary>
    private BufferViewModel ResolveOwnedResultBuffer(BufferViewModel? buffer)
        => buffer is not null && OwnsLiveBuffer(buffer) && (Buffers.Contains(buffer) || IsFixedBuffer(buffer)) ? buffer : ServerBuffer;

    private bool IsFixedBuffer(BufferViewModel buffer)
        => ReferenceEquals(buffer, ServerBuffer) || ReferenceEquals(buffer, NoticesBuffer) || ReferenceEquals(buffer, NotifyBuffer)
        || ReferenceEquals(buffer, WhoisBuffer) || ReferenceEquals(buffer, RwhoBuffer) || ReferenceEquals(buffer, OperLogBuffer)
        || ReferenceEquals(buffer, OperConnectionsBuffer) || ReferenceEquals(buffer, OperMonitorBuffer)
        || ReferenceEquals(buffer, OperCommunicationsBuffer) || ReferenceEquals(buffer, WallopsBuffer)
        || ReferenceEquals(buffer, MentionsBuffer) || ReferenceEquals(buffer, AwayLogBuffer);

    /// <summary>
    /// Runs the send only while the generation is current; a failed send is logged. Returns true
    /// only when the send ran and completed.
    /// </summary>
    public async Task<bool> TryRunLiveSessionSendAsync(long generation, Func<Task> send)
    {
        if (!IsLiveSessionCurrent(generation)) return false;
        try
        {
            await send().ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ErrorLogService.Write($"Send on {DisplayLabel}", ex);
            return false;
        }
    }

    /// <summary>Fire-and-forget send for the current live session.</summary>
    public void ObserveLiveSessionSend(Func<Task> send, string source)
        => ObserveLiveSessionSend(CaptureLiveSessionGeneration(), send, source);

    /// <summary>Fire-and-forget send tied to the given generation; failures are observed and logged.</summary>
    public void ObserveLiveSessionSend(long generation, Func<Task> send, string source)
        => TaskReliability.Observe(TryRunLiveSessionSendAsync(generation, send), source);

    /// <summary>Waits, then runs the action on the UI thread if the session is still the same one.</summary>
    private async Task RunDelayedForLiveSessionAsync(TimeSpan delay, long generation, Action action)
    {
        if (!IsLiveSessionCurrent(generation)) return;
        try
        {
            await Task.Delay(delay, _lifetimeCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        DispatchIfLiveSession(generation, action);
    }

    /// <summary>A token cancelled when the live session ends or the network is retired.</summary>
    private CancellationTokenSource CreateLiveSessionCancellation(long generation)
    {
        CancellationTokenSource linked;
        lock (_liveSessionLifetimeSync)
        {
            linked = CancellationTokenSource.CreateLinkedTokenSource(_liveSessionCts.Token, _lifetimeCts.Token);
        }
        if (!IsLiveSessionCurrent(generation)) linked.Cancel();
        return linked;
    }

    /// <summary>Queues the action on the UI thread unless the view is retired or shutting down.</summary>
    private void DispatchIfActive(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
    {
        if (_isRetired || _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished) return;
        _dispatcher.BeginInvoke((Action)(() =>
        {
            if (_isRetired || _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished) return;
            action();
        }), priority);
    }

    /// <summary>Like <see cref="DispatchIfActive"/>, but dropped once a newer connection attempt began.</summary>
    private void DispatchIfConnectionAttempt(long attemptSerial, Action action, DispatcherPriority priority = DispatcherPriority.Normal)
    {
        if (attemptSerial != CaptureConnectionAttemptSerial()) return;
        DispatchIfActive(() =>
        {
            if (attemptSerial != CaptureConnectionAttemptSerial()) return;
            action();
        }, priority);
    }

    /// <summary>
    /// Applies a client state change on the UI thread: the state, the connected time, the
    /// reconnect counters and the attempt's logical target.
    /// </summary>
    private void HandleConnectionStateChanged(ConnectionState state, long attemptSerial, string? attemptTargetKey)
    {
        if (_isRetired || attemptSerial != CaptureConnectionAttemptSerial()) return;
        if (attemptTargetKey is not null) _connectionAttemptTargetKey = attemptTargetKey;
        var previous = _state;
        State = state;
        if (state == ConnectionState.Connected)
        {
            if (_hasConnectedOnce && previous != ConnectionState.Connected) ReconnectCount++;
            _hasConnectedOnce = true;
            _intentionalDisconnect = false;
            CurrentReconnectAttempt = 0;
            ConnectedSince = DateTimeOffset.Now;
            LastSuccessfulConnectAt = DateTimeOffset.Now;
            _activeSessionTargetKey = _connectionAttemptTargetKey;
        }
        else if (state == ConnectionState.Disconnected)
        {
            ConnectedSince = null;
            _activeSessionTargetKey = null;
        }
        else if (state == ConnectionState.Connecting && _hasConnectedOnce && !_intentionalDisconnect)
        {
            CurrentReconnectAttempt++;
        }
        OnPropertyChanged(nameof(ConnectedServerDisplay));
        OnPropertyChanged(nameof(NetworkDetailsName));
    }

    /// <summary>Marks the next disconnect as asked for, so it is not counted as a reconnect.</summary>
    public void MarkIntentionalDisconnect() => _intentionalDisconnect = true;

    /// <summary>
    /// Quits and disconnects unless a disconnect is already running. Returns false when one was.
    /// </summary>
    public async Task<bool> TryDisconnectAsync(string? quitMessage)
    {
        lock (_disconnectOperationSync)
        {
            if (_disconnectOperationInProgress) return false;
            _disconnectOperationInProgress = true;
        }
        OnPropertyChanged(nameof(IsDisconnectOperationInProgress));
        IsOperationInProgress = true;
        try
        {
            _intentionalDisconnect = true;
            await Client.DisconnectAsync(quitMessage).ConfigureAwait(true);
            return true;
        }
        finally
        {
            lock (_disconnectOperationSync) _disconnectOperationInProgress = false;
            IsOperationInProgress = false;
            OnPropertyChanged(nameof(IsDisconnectOperationInProgress));
        }
    }

    /// <summary>
    /// The network keeps one client for its whole life. Returns true while that client can be used
    /// (the view is not retired); reserveSession marks an operation as running on it.
    /// </summary>
    public bool EnsurePermanentClient(bool reserveSession)
    {
        if (_isRetired || _isClosing) return false;
        if (reserveSession) IsOperationInProgress = true;
        return true;
    }

    /// <summary>Retires the network: unhooks the client and timers, cancels its work and raises Retired.</summary>
    public void Retire()
    {
        if (_isRetired) return;
        IsClosing = true;
        _isRetired = true;
        foreach (var unsubscribe in _clientEventUnsubscribers) unsubscribe();
        _clientEventUnsubscribers.Clear();
        foreach (var unsubscribe in _asyncEventUnsubscribers) unsubscribe();
        _asyncEventUnsubscribers.Clear();
        _uptimeTimer.Stop();
        _isonTimer.Stop();
        _lagCheckTimer.Stop();
        _isonPollTimer.Stop();
        _nickWatchChannelTimer.Stop();
        _transientStateHousekeepingTimer.Stop();
        _historicalPlaybackSummaryTimer.Stop();
        _lifetimeCts.Cancel();
        lock (_liveSessionLifetimeSync) _liveSessionCts.Cancel();
        foreach (var buffer in Buffers.ToList()) buffer.Retire();
        OnPropertyChanged(nameof(IsRetired));
        Retired?.Invoke(this, EventArgs.Empty);
    }

    // ---- Timers --------------------------------------------------------------------------------

    private void UptimeTimer_Tick(object? sender, EventArgs e)
    {
        if (_connectedSince is null) return;
        OnPropertyChanged("UptimeDisplay");
    }

    // ---- Buffers and unread totals -------------------------------------------------------------

    private void Buffers_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems is not null)
        {
            foreach (BufferViewModel buffer in e.NewItems)
            {
                buffer.PropertyChanged -= BufferUnreadPropertyChanged;
                buffer.PropertyChanged += BufferUnreadPropertyChanged;
            }
        }
        if (e.OldItems is not null)
        {
            foreach (BufferViewModel buffer in e.OldItems)
                buffer.PropertyChanged -= BufferUnreadPropertyChanged;
        }
        UpdateUnreadTotals();
    }

    private void AppNetworkBuffer_CollectionChangedLocal(object? sender, NotifyCollectionChangedEventArgs e)
        => RefreshSidebarItems();

    private void BufferUnreadPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(BufferViewModel.UnreadCount) or nameof(BufferViewModel.MentionCount)
            or nameof(BufferViewModel.HasUnread) or nameof(BufferViewModel.IsMentioned))
        {
            UpdateUnreadTotals();
            // The sidebar sections' marks follow their buffers' unread state too.
            ChannelsSection.NotifyBufferSummaryChanged();
            PrivateMessagesSection.NotifyBufferSummaryChanged();
        }
    }

    /// <summary>Recounts unread lines and mentions over the network's buffers and raises the totals that changed.</summary>
    private void UpdateUnreadTotals()
    {
        int unread = 0, mentions = 0, unreadConversations = 0, mentionConversations = 0;
        foreach (var buffer in Buffers)
        {
            if (buffer.IsRetired) continue;
            unread += buffer.UnreadCount;
            mentions += buffer.MentionCount;
            if (buffer.UnreadCount > 0) unreadConversations++;
            if (buffer.MentionCount > 0) mentionConversations++;
        }
        if (_cachedUnreadCount != unread) { _cachedUnreadCount = unread; OnPropertyChanged(nameof(UnreadCount)); }
        if (_cachedMentionCount != mentions) { _cachedMentionCount = mentions; OnPropertyChanged(nameof(MentionCount)); }
        if (_cachedUnreadConversationCount != unreadConversations) { _cachedUnreadConversationCount = unreadConversations; OnPropertyChanged(nameof(HasUnread)); }
        if (_cachedMentionConversationCount != mentionConversations) { _cachedMentionConversationCount = mentionConversations; OnPropertyChanged(nameof(HasMentions)); }
    }

    /// <summary>Makes target hold exactly items, in order, touching only what differs.</summary>
    private static void ReplaceAll<T>(ObservableCollection<T> target, IReadOnlyList<T> items)
    {
        for (int i = 0; i < items.Count; i++)
        {
            if (i < target.Count && EqualityComparer<T>.Default.Equals(target[i], items[i])) continue;
            var existing = target.IndexOf(items[i]);
            if (existing > i) target.Move(existing, i);
            else target.Insert(i, items[i]);
        }
        while (target.Count > items.Count) target.RemoveAt(target.Count - 1);
    }

    private void SaveScrollPosition(BufferViewModel buffer)
    {
        if (_suppressScrollCapture) return;
        _scrollPositions[buffer] = buffer.Messages.Count;
    }

    private void EnsureNoticesBufferVisible() => EnsureBufferVisible(NoticesBuffer);
    private void EnsureWhoisBufferVisible() => EnsureBufferVisible(WhoisBuffer);
    private void EnsureRwhoBufferVisible() => EnsureBufferVisible(RwhoBuffer);
    private void EnsureOperLogBufferVisible() => EnsureBufferVisible(OperLogBuffer);
    private void EnsureOperConnectionsBufferVisible() => EnsureBufferVisible(OperConnectionsBuffer);
    private void EnsureOperMonitorBufferVisible() => EnsureBufferVisible(OperMonitorBuffer);
    private void EnsureOperCommunicationsBufferVisible() => EnsureBufferVisible(OperCommunicationsBuffer);
    private void EnsureWallopsBufferVisible() => EnsureBufferVisible(WallopsBuffer);

    // ---- Join keys, hopping and access ---------------------------------------------------------

    /// <summary>Remembers the key a channel was joined with, so rejoin and cycle can reuse it.</summary>
    public void RememberJoinKey(string channel, string? key)
    {
        if (string.IsNullOrWhiteSpace(channel)) return;
        if (string.IsNullOrWhiteSpace(key)) _rememberedJoinKeys.Remove(channel);
        else _rememberedJoinKeys[channel] = key.Trim();
    }

    /// <summary>A key saved for reconnect, then one remembered from a join, then the buffer's key; null when none.</summary>
    public string? GetPreferredJoinKey(string channel)
    {
        lock (_joinedChannelSync)
        {
            if (_channelKeysToRestoreAfterReconnect.TryGetValue(channel, out var restored) && !string.IsNullOrWhiteSpace(restored))
                return restored;
            if (_joinedChannelKeysThisConnection.TryGetValue(channel, out var joined) && !string.IsNullOrWhiteSpace(joined))
                return joined;
        }
        if (_rememberedJoinKeys.TryGetValue(channel, out var remembered)) return remembered;
        return _bufferIndex.TryGetValue(channel, out var buffer) && !string.IsNullOrWhiteSpace(buffer.ChannelKey) ? buffer.ChannelKey : null;
    }

    /// <summary>Joins a channel with its preferred key, only for the given (or current) live session.</summary>
    public Task<bool> JoinKnownChannelAsync(string channel, long? sessionGeneration = null)
    {
        var generation = sessionGeneration ?? CaptureLiveSessionGeneration();
        var key = GetPreferredJoinKey(channel);
        return TryRunLiveSessionSendAsync(generation, () => Client.JoinAsync(channel, key));
    }

    /// <summary>Marks a channel as being cycled (part then join), so the part is not treated as leaving it.</summary>
    public void MarkHopping(string channel)
    {
        _hoppingChannels.Add(channel);
        _hopRequestTokens[channel] = NextOneShotRequestToken();
    }

    public void CancelHopping(string channel)
    {
        _hoppingChannels.Remove(channel);
        _hopRequestTokens.Remove(channel);
    }

    /// <summary>Records the access level services reported for this user in a channel, in the profile GetMyAccessLevel reads.</summary>
    public void SetMyAccessLevel(string channel, string level)
    {
        Profile.ChannelAccessLevels[channel] = level;
        NotifyProfileChanged();
    }

    /// <summary>True when this user holds half-op or above in the channel, or is an IRC operator.</summary>
    public bool CanModerate(string channel)
    {
        if (Client.IsOper) return true;
        return Client.TryGetChannelUserState(channel, Client.CurrentNick, out var self)
            && self.Modes.Overlaps(ModerationModes);
    }

    private static readonly char[] ModerationModes = ['q', 'a', 'o', 'h'];

    /// <summary>True when this user is in the channel on a connected session.</summary>
    public bool CanInteract(string channel) => State == ConnectionState.Connected && Client.IsOnChannel(channel);

    public bool CanUseIrcOperAdministration() => State == ConnectionState.Connected && Client.IsOper;

    /// <summary>The services convention of the profile, or one matching the detected services software.</summary>
    public ServicesConvention? EffectiveServicesConvention()
        => NetworkServicesCatalog.ResolveForProfile(Client.NetworkName, Profile.Name, Profile.Host);

    /// <summary>"nick!user@host" and "nick (host)" forms shortened to the nick.</summary>
    public static string StripHostSuffix(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        var bang = value.IndexOf('!');
        if (bang > 0) return value[..bang];
        var paren = value.IndexOf(" (", StringComparison.Ordinal);
        return paren > 0 ? value[..paren] : value;
    }

    /// <summary>Channel names compared the server's way (CASEMAPPING).</summary>
    private bool ChannelMatches(string a, string b) => Client.IrcEquals(a, b);

    /// <summary>Glob match (* and ?) of an IRC name or mask, folded with the rfc1459 case mapping.</summary>
    private static bool MatchesWildcardPattern(string pattern, string value)
    {
        if (string.IsNullOrEmpty(pattern) || value is null) return false;
        var regex = "^" + System.Text.RegularExpressions.Regex.Escape(IrcCaseMapping.Fold(pattern, "rfc1459"))
            .Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return System.Text.RegularExpressions.Regex.IsMatch(IrcCaseMapping.Fold(value, "rfc1459"), regex,
            System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    /// <summary>True when a mask part is only wildcards (and, for the ident, an optional ~).</summary>
    private static bool IsWildcardOnlyPattern(string part, bool allowTilde)
    {
        if (string.IsNullOrEmpty(part)) return true;
        foreach (var c in part)
        {
            if (c == '*' || c == '?') continue;
            if (allowTilde && c == '~') continue;
            return false;
        }
        return true;
    }

    /// <summary>True when the folded channel name contains the pattern with its wildcards and leading # removed.</summary>
    private bool ChannelNameContainsPattern(string pattern, string channel)
    {
        var core = pattern.Trim().Trim('*').TrimStart('#', '&');
        if (core.Length == 0) return false;
        if (core.Contains('*') || core.Contains('?')) return MatchesWildcardPattern("*" + core + "*", channel);
        return Client.FoldIrcIdentifier(channel).Contains(Client.FoldIrcIdentifier(core), StringComparison.Ordinal);
    }

    // ---- Ignore and notify ---------------------------------------------------------------------

    public bool IsIgnoring(string nick) => MatchesFullIgnore(nick);

    public bool IsNotifyWhenOnline(string nick) => _watchedNicks.Contains(nick);

    /// <summary>Ignores everything from the nick or mask on this network, with an optional reason.</summary>
    public void IgnoreEverything(string pattern, string? reason = null) => AddIgnore(pattern, reason, fullIgnore: true);

    public void StopIgnoringEverything(string pattern) => RemoveIgnore(pattern, fullIgnore: true);

    /// <summary>Ignores private messages and notices from the nick or mask on this network, with an optional reason.</summary>
    public void IgnorePrivates(string pattern, string? reason = null) => AddIgnore(pattern, reason, fullIgnore: false);

    public void StopIgnoringPrivates(string pattern) => RemoveIgnore(pattern, fullIgnore: false);

    /// <summary>The profile's full-ignore list, or its private-ignore list.</summary>
    private List<string> IgnoreList(bool fullIgnore) => fullIgnore ? Profile.FullyIgnoredNicks : Profile.IgnoredNicks;

    /// <summary>Adds the pattern once (regardless of case) with its reason, if one is given, and saves.</summary>
    private void AddIgnore(string pattern, string? reason, bool fullIgnore)
    {
        var list = IgnoreList(fullIgnore);
        if (!list.Contains(pattern, StringComparer.OrdinalIgnoreCase)) list.Add(pattern);
        if (!string.IsNullOrWhiteSpace(reason)) SetIgnoreReason(pattern, reason, fullIgnore);
        NotifyProfileChanged();
    }

    /// <summary>Removes the pattern (regardless of case) and its reason, and saves.</summary>
    private void RemoveIgnore(string pattern, bool fullIgnore)
    {
        IgnoreList(fullIgnore).RemoveAll(p => string.Equals(p, pattern, StringComparison.OrdinalIgnoreCase));
        SetIgnoreReason(pattern, "", fullIgnore);
        NotifyProfileChanged();
    }

    /// <summary>The reason stored for an ignore entry, matched without regard to case; null when none.</summary>
    private string? GetIgnoreReason(string pattern, bool fullIgnore)
    {
        var reasons = fullIgnore ? Profile.FullIgnoreReasons : Profile.PrivateIgnoreReasons;
        var key = reasons.Keys.FirstOrDefault(k => string.Equals(k, pattern, StringComparison.OrdinalIgnoreCase));
        return key is null ? null : reasons[key];
    }

    /// <summary>
    /// Adds a shared host to the alias tracker's list of hosts tracked by ident, drops the host
    /// buckets that list now covers, and saves. False when the settings could not be saved.
    /// </summary>
    public bool UseIdentForAliasTrackerHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        var hosts = AppSettings.Instance.AliasTrackerIgnoredHosts;
        if (!hosts.Contains(host.Trim(), StringComparer.OrdinalIgnoreCase)) hosts.Add(host.Trim());
        CleanupConfiguredSharedAliasHosts();
        return AppSettings.Instance.TrySave();
    }

    /// <summary>
    /// Adds a host to the global clone-protection ignore list and saves. False when the settings
    /// could not be saved.
    /// </summary>
    public bool IgnoreHostForCloneProtection(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        var hosts = AppSettings.Instance.CloneProtectionIgnoredHosts;
        if (!hosts.Contains(host.Trim(), StringComparer.OrdinalIgnoreCase)) hosts.Add(host.Trim());
        return AppSettings.Instance.TrySave();
    }

    /// <summary>Applies a WATCH report of a watched nick coming online or going offline.</summary>
    private void OnNotifyStatusChanged(string nick, bool isOnline) => HandleMonitorTransition([nick], isOnline);

    /// <summary>Tells bindings and the settings store that the profile changed.</summary>
    public void NotifyProfileChanged()
    {
        OnPropertyChanged(nameof(Profile));
        OnPropertyChanged(nameof(DisplayLabel));
        AppSettings.Instance.TrySave();
    }

    /// <summary>Begins routing STATS k replies to the buffer of the last command for a short while.</summary>
    public void BeginStatsKReplyRouting() => _statsKRouteUntil = DateTimeOffset.Now.AddSeconds(15);

    /// <summary>While STATS k routing is active, K-line reply lines go to the last command's buffer.</summary>
    private bool TryRouteStatsKReply(string text)
    {
        if (DateTimeOffset.Now > _statsKRouteUntil || string.IsNullOrEmpty(text)) return false;
        var isKLine = text.StartsWith("K ", StringComparison.Ordinal) || text.Contains("K-line", StringComparison.OrdinalIgnoreCase)
            || text.Contains("End of /STATS", StringComparison.OrdinalIgnoreCase);
        if (!isKLine) return false;
        ResolveOwnedResultBuffer(LastCommandBuffer).AddLine(MessageKind.System, "", text);
        if (text.Contains("End of /STATS", StringComparison.OrdinalIgnoreCase)) _statsKRouteUntil = DateTimeOffset.MinValue;
        return true;
    }

    // ---- Session display and bookkeeping -------------------------------------------------------

    private string _status = "";
    private string _currentServerDisplay = "Unknown";
    private string _ircLagDisplay = "-";
    private int _outboundMessageCount;
    private string _sentThisHourDisplay = "0";
    private bool _persistedWasConnected;
    private DateTimeOffset? _connectedSessionStartedAt;
    private DateTimeOffset? _lastConnectionSession;
    private string _connectedSinceDisplay = "-";
    private bool _processCompletedNetsplitReconcile;
    private bool _scheduledReconnectDuringNetsplit;
    private bool _isDisposed;
    private readonly object _playbackSummarySync = new();

    /// <summary>Channels a join was sent for and not yet confirmed.</summary>
    private HashSet<string> PendingChannelJoin { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>One line telling the network and its connection state.</summary>
    public string Status
    {
        get => _status;
        private set => SetField(ref _status, value);
    }

    public string CurrentServerDisplay
    {
        get => _currentServerDisplay;
        private set => SetField(ref _currentServerDisplay, value);
    }

    public string IrcLagDisplay
    {
        get => _ircLagDisplay;
        private set => SetField(ref _ircLagDisplay, value);
    }

    public string SentThisHourDisplay => _sentThisHourDisplay;

    /// <summary>"host:port" of the profile's server.</summary>
    public string DisplayEndpoint => $"{Profile.Host}:{Profile.Port}";

    /// <summary>True while a refresh of the unread summary is queued.</summary>
    public bool IsUnreadSummaryRefreshPending => _unreadSummaryRefreshPending;

    /// <summary>Writes a client-side line into a buffer.</summary>
    private static void AddChatMessage(BufferViewModel buffer, MessageKind kind, string text)
        => buffer.AddLine(kind, "", text);

    /// <summary>Tells bindings that the session counters changed; they are kept for this run only.</summary>
    private void PersistSessionStatistics() => OnPropertyChanged(nameof(SentThisHourDisplay));

    /// <summary>Shows whether SASL is configured; the result of the exchange is set when it arrives.</summary>
    private void UpdateSaslHealthStatus()
        => SaslHealthDisplay = string.IsNullOrWhiteSpace(Profile.SaslUsername) && !Profile.BncUseSasl ? "Not configured" : "Pending";

    /// <summary>Resets the services login record for a new session.</summary>
    private void UpdateServicesIdentificationStatus()
    {
        if (_lastServicesIdentifySuccess is null)
            LastServicesIdentifyMessage = Profile.AutoIdentify
                ? "Waiting for the services login of this session."
                : "Automatic services login is off for this network.";
    }

    /// <summary>
    /// Runs one reconnect step; a step that has not finished after 30 seconds is logged and left to
    /// finish on its own, and a cancelled step ends quietly.
    /// </summary>
    private async Task RunReconnectTimingWithTimeoutAsync(string label, Func<Task> work, CancellationToken ct)
    {
        var task = work();
        try
        {
            var finished = await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(30), ct)).ConfigureAwait(false);
            if (!ReferenceEquals(finished, task))
            {
                if (!ct.IsCancellationRequested)
                    ErrorLogService.Write($"{label} on {DisplayLabel}", new TimeoutException($"{label} took longer than 30 seconds."));
                return;
            }
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>A temporary part forgets the channel for the automatic rejoin after reconnect.</summary>
    private void ForgetJoinedChannelForAutoRestore(string channel)
    {
        lock (_joinedChannelSync)
        {
            _joinedChannelsThisConnection.Remove(channel);
            _joinedChannelKeysThisConnection.Remove(channel);
            _channelsToRestoreAfterReconnect.Remove(channel);
            _channelKeysToRestoreAfterReconnect.Remove(channel);
        }
    }

    /// <summary>Remembers a NOTICE the user sent (raw "NOTICE target :text"), so its echo is not shown twice.</summary>
    private void RecordOutgoingNoticeEcho(string line)
    {
        if (!line.StartsWith("NOTICE ", StringComparison.OrdinalIgnoreCase)) return;
        var rest = line[7..];
        var space = rest.IndexOf(' ');
        if (space <= 0) return;
        var text = rest[(space + 1)..];
        RememberOutgoingNotice(rest[..space], text.StartsWith(':') ? text[1..] : text);
    }

    /// <summary>Opens (or finds) the query buffer for a nick, selecting it when asked.</summary>
    public BufferViewModel OpenBufferForConversation(string nick, bool activate)
    {
        var buffer = GetOrCreateBuffer(nick, BufferKind.Query);
        if (activate) SelectedBuffer = buffer;
        return buffer;
    }

    /// <summary>The oper buffer a traffic category lands in, made visible.</summary>
    private BufferViewModel GetOrCreateOpsBufferForCategory(OperatorTrafficCategory category)
    {
        var buffer = SelectOperBuffer(category, AppSettings.Instance);
        EnsureBufferVisible(buffer);
        return buffer;
    }

    /// <summary>Puts back a draft saved for this buffer's conversation on this logical target.</summary>
    private void RestoreTargetScopedDraft(BufferViewModel buffer)
    {
        if (_targetScopedDrafts.TryTake(BuildLogicalTargetKey(), buffer.Kind, buffer.Name, out var draft) && string.IsNullOrEmpty(buffer.DraftText))
            buffer.DraftText = draft;
    }

    /// <summary>
    /// Orders the network's channels in <see cref="Buffers"/> by the profile's
    /// <see cref="ServerProfile.ChannelSortMode"/>: by name, by the client's current user count, by
    /// live chat lines of the last 30 minutes, or (custom and unknown modes) by the saved sidebar
    /// order with unknown channels last; ties go by name. Pinned channels come first in every mode.
    /// The queries go pinned first, then in the saved order, unknown ones keeping their place after
    /// the saved ones. Each kind takes the slots it already holds in Buffers, which the sections follow.
    /// </summary>
    internal void ApplyChannelSort()
    {
        var order = Profile.SidebarBufferOrder;
        var mode = Profile.ChannelSortMode?.ToLowerInvariant();
        var since = DateTimeOffset.Now.AddMinutes(-30);
        int Rank(BufferViewModel b)
        {
            var entry = (b.Kind == BufferKind.Channel ? "channel:" : "query:") + b.Name;
            var index = order.FindIndex(w => string.Equals(w, entry, StringComparison.OrdinalIgnoreCase));
            return index < 0 ? int.MaxValue : index;
        }
        int Users(BufferViewModel b) => Client.TryGetChannelState(b.Name, out var state) ? state.Users.Count : 0;
        int Lines(BufferViewModel b) => b.Messages.Count(line => !line.IsHistorical && line.Timestamp >= since
            && line.Kind is MessageKind.Chat or MessageKind.Action);
        Func<BufferViewModel, int> key = mode switch
        {
            "name-asc" or "name-desc" => _ => 0,
            "users-desc" => b => -Users(b),
            "users-asc" => Users,
            "activity-desc" => b => -Lines(b),
            "activity-asc" => Lines,
            _ => Rank,
        };
        var channels = Buffers.Where(b => b.Kind == BufferKind.Channel).OrderBy(b => !b.IsPinned).ThenBy(key);
        MoveIntoOwnSlots((mode == "name-desc"
            ? channels.ThenByDescending(b => b.Name, StringComparer.OrdinalIgnoreCase)
            : channels.ThenBy(b => b.Name, StringComparer.OrdinalIgnoreCase)).ToList());
        MoveIntoOwnSlots(Buffers.Where(b => b.Kind == BufferKind.Query).OrderBy(b => !b.IsPinned).ThenBy(Rank).ToList());

        // Places the buffers, in the given order, into the indexes they hold between them. Each
        // step swaps two of them (two moves), so the buffers in between keep their indexes.
        void MoveIntoOwnSlots(List<BufferViewModel> ordered)
        {
            var slots = Buffers.Select((b, i) => (b, i)).Where(x => ordered.Contains(x.b)).Select(x => x.i).ToList();
            for (var k = 0; k < slots.Count; k++)
            {
                var from = Buffers.IndexOf(ordered[k]);
                if (from == slots[k]) continue;
                Buffers.Move(from, slots[k]);
                Buffers.Move(slots[k] + 1, from);
            }
        }
    }

    /// <summary>
    /// The automatic answer to an incoming DCC offer under a policy: "Reject" refuses every offer,
    /// "AllowList" accepts only the nicks listed in the DCC allow list, and "Ask" leaves it to the
    /// user.
    /// </summary>
    private (bool Accept, string Reason) GetIncomingDccDecision(string policy, string nick)
    {
        if (string.Equals(policy, "Reject", StringComparison.Ordinal))
            return (false, "DCC policy rejects all offers");
        if (string.Equals(policy, "AllowList", StringComparison.Ordinal))
        {
            var allowed = AppSettings.Instance.DccAllowedSenders
                .Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return allowed.Any(a => Client.IrcEquals(a, nick))
                ? (true, "")
                : (false, $"{nick} is not on the DCC allow list");
        }
        return (true, "");
    }

    /// <summary>True unless the user asked for the disconnect or the network is closing, so the client will reconnect.</summary>
    private bool IsClientReconnectPendingOrRunning => !_intentionalDisconnect && !_isClosing && !_isRetired;

    private void NickWatchChannelTimer_Tick(object? sender, EventArgs e) => PollWatchedNickChannels();

    /// <summary>
    /// Flushes playback lines queued while the session was not yet Connected; a flush already
    /// scheduled is left to run.
    /// </summary>
    private Task DrainHistoricalPlaybackQueueAsync(CancellationToken ct)
    {
        if (!ct.IsCancellationRequested && !_historicalPlaybackQueue.IsEmpty
            && Interlocked.Exchange(ref _historicalPlaybackFlushScheduled, 1) == 0)
            DispatchIfActive(FlushHistoricalPlaybackMessages, DispatcherPriority.Background);
        return Task.CompletedTask;
    }

    /// <summary>The label of a Bahamut RWHO output field flag; flags without a known name show the letter.</summary>
    private static string RwhoFieldLabel(char flag) => flag switch
    {
        'n' => "Nick",
        'u' => "User",
        'h' => "Host",
        'i' => "IP",
        's' => "Server",
        'f' => "Flags",
        'c' => "Channel",
        'd' => "Hops",
        't' => "Signon",
        'm' => "Modes",
        'g' => "Real name",
        _ => "Field " + flag,
    };

    /// <summary>
    /// A combo word or pattern made comparable the way phrase protection does it (substitutions
    /// folded, punctuation dropped, lower case); a pattern keeps its * and ? wildcards.
    /// </summary>
    private static string NormalizeComboToken(string value, bool normalizePunctuation, bool foldCommonSubstitutions, bool isPattern)
    {
        if (!isPattern) return PhraseProtectionMatcher.NormalizeText(value, normalizePunctuation, foldCommonSubstitutions, caseSensitive: false);
        var sb = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
            sb.Append(ch is '*' or '?' ? ch.ToString() : PhraseProtectionMatcher.NormalizeText(ch.ToString(), normalizePunctuation, foldCommonSubstitutions, caseSensitive: false));
        return sb.ToString();
    }

    // ---- Connection lifecycle ------------------------------------------------------------------

    /// <summary>Oper-buffer lines from an earlier connection younger than this are kept after a reconnect.</summary>
    private static readonly TimeSpan ReconnectRareOccurrenceMinimumAge = TimeSpan.FromMinutes(30);

    private bool _isMotdInFlight;
    private readonly List<string> _diagnosticEvents = [];

    /// <summary>Where the MOTD is shown: the server buffer.</summary>
    private BufferViewModel MotdBuffer => ServerBuffer;

    /// <summary>Ends a MOTD capture that a disconnect or reconnect cut short.</summary>
    private void ResetMotdCapture(BufferViewModel buffer) => _isMotdInFlight = false;

    /// <summary>
    /// After a reconnect, drops the lines of an oper buffer that came before this connection and
    /// are older than minimumAge, so stale one-off notices of the previous connection do not pile up.
    /// </summary>
    private void PrunePreviousConnectionRareOccurrences(BufferViewModel buffer, TimeSpan minimumAge)
    {
        var cutoff = DateTimeOffset.Now - minimumAge;
        var sessionStart = _liveSessionStartedUtc;
        for (int i = buffer.Messages.Count - 1; i >= 0; i--)
        {
            var line = buffer.Messages[i];
            if (line.Timestamp < cutoff && line.Timestamp < sessionStart) buffer.Messages.RemoveAt(i);
        }
    }

    /// <summary>Where a transport diagnostic came from.</summary>
    private enum DiagnosticEventSource
    {
        Diagnostics,
        WebSocket,
    }

    /// <summary>Failures, refusals and time-outs are important; other transport chatter is not.</summary>
    private static bool IsImportantDiagnosticEvent(string message)
        => message.Contains("fail", StringComparison.OrdinalIgnoreCase)
        || message.Contains("error", StringComparison.OrdinalIgnoreCase)
        || message.Contains("refused", StringComparison.OrdinalIgnoreCase)
        || message.Contains("timed out", StringComparison.OrdinalIgnoreCase)
        || message.Contains("timeout", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps a transport diagnostic in the server buffer's diagnostics (the last 500); an
    /// important one is also written to the server buffer.
    /// </summary>
    private void RecordDiagnosticEvent(string message, bool important, DiagnosticEventSource source)
    {
        var entry = $"{DateTimeOffset.Now:HH:mm:ss} [{source}] {message}";
        DispatchIfActive(() =>
        {
            ServerBuffer.Diagnostics.Add(entry);
            if (ServerBuffer.Diagnostics.Count > 500) ServerBuffer.Diagnostics.RemoveAt(0);
            if (important) ServerBuffer.AddLine(MessageKind.System, "", "*** " + message);
        });
    }

    /// <summary>On disconnect, channel buffers stop showing membership; their topics are announced again on rejoin.</summary>
    private void ClearDisconnectedChannelPresenceAndTopicState()
    {
        foreach (var buffer in Buffers.Where(b => b.Kind == BufferKind.Channel && !b.IsRetired))
            buffer.IsJoinedChannel = false;
        _announcedTopicSnapshots.Clear();
        lock (_joinedChannelSync) _joinedChannelsThisConnection.Clear();
    }

    /// <summary>
    /// Ends the automatic background WHO review of channel user lists when the connection is lost:
    /// waiting channels are released and forgotten. With a target buffer, the number of channels
    /// left unreviewed is reported there.
    /// </summary>
    private void CompleteAutomaticUserListReviewAfterDisconnect(BufferViewModel? target = null)
    {
        var pending = _backgroundChannelWhoCompletions.Count + _ialWhoQueued.Count;
        foreach (var key in _backgroundChannelWhoCompletions.Keys.ToList())
        {
            if (_backgroundChannelWhoCompletions.TryRemove(key, out var completion)) completion.TrySetResult(false);
        }
        _ialWhoQueued.Clear();
        _backgroundChannelWhoRequestedThisSession.Clear();
        if (target is not null && pending > 0)
            target.AddLine(MessageKind.System, "", $"*** Automatic user-list review stopped by the disconnect ({pending} channel{(pending == 1 ? "" : "s")} not reviewed).");
    }

    /// <summary>Marks every channel whose WHO was still queued or awaited as interrupted, so diagnostics show where it stopped.</summary>
    private void FlushBatchedIalWhoObservations()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var entry in _ialWhoChannelStatus.ToArray())
        {
            if (entry.Value.LastTransport == "queued" || entry.Value.LastTransport.StartsWith("WHO attempt", StringComparison.Ordinal))
                _ialWhoChannelStatus[entry.Key] = (entry.Value.Count, now, "interrupted: disconnected");
        }
    }

    // ---- IAL WHO diagnostics (/ial) ------------------------------------------------------------

    /// <summary>WHO requests awaiting their end reply, and when a WHO last completed.</summary>
    public (int Pending, DateTimeOffset? LastWho) GetIalWhoDiagnostics()
        => (_backgroundChannelWhoCompletions.Count, _lastIalWhoCompletedUtc);

    /// <summary>The background WHO queue: queued, completed, waiting and failed channels, the next channel and the WHOs in flight.</summary>
    public (int Queued, long Completed, int Pending, long Failed, string NextChannel, int Active) GetIalWhoQueueDiagnostics()
    {
        var queued = _ialWhoQueued.Count;
        var active = _backgroundChannelWhoCompletions.Count;
        return (queued, Interlocked.Read(ref _ialWhoCompletedChannels), Math.Max(0, queued - active),
            Interlocked.Read(ref _ialWhoFailedChannels), _ialWhoQueued.Keys.FirstOrDefault() ?? "-", active);
    }

    /// <summary>The WHO request and reply counters of this network.</summary>
    public (long Started, long Replies, long Parsed, long Stored, long ParseFailed, long Failures) GetIalWhoCounters()
        => (Interlocked.Read(ref _ialWhoSent), Interlocked.Read(ref _ialWhoReplies), Interlocked.Read(ref _ialWhoParsed),
            Interlocked.Read(ref _ialWhoPopulated), Interlocked.Read(ref _ialWhoParsingFailures), Interlocked.Read(ref _ialWhoTimeouts));

    /// <summary>The last background WHO state of a channel, with the rows it returned.</summary>
    public string GetIalWhoStatus(string channel)
        => _ialWhoChannelStatus.TryGetValue(channel, out var status)
            ? $"{status.LastTransport}; {status.Count} row{(status.Count == 1 ? "" : "s")}"
            : "no WHO queued";
}
