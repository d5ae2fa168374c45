using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.ViewModels;

/// <summary>
/// One conversation or utility window of a network: its transcript, members, unread and
/// mention counts, draft, typing, topic and modes, reminder and notification snooze.
/// </summary>
public sealed class BufferViewModel : ViewModelBase
{
    /// <summary>A typing notice counts for this long without a refresh (IRCv3 typing: 6 s active, 30 s paused).</summary>
    private static readonly TimeSpan ActiveTypingLifetime = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan PausedTypingLifetime = TimeSpan.FromSeconds(30);
    /// <summary>The window RecentMovementText and RecentProtectionText look back over.</summary>
    private static readonly TimeSpan RecentActivityWindow = TimeSpan.FromMinutes(15);

    private readonly List<MessageLine> _archivedSessionMessages = [];
    private readonly Dictionary<string, (TypingState State, DateTimeOffset At)> _typing = new(StringComparer.OrdinalIgnoreCase);
    private string _name;
    private bool _isActive;
    private bool _isJoinedChannel;
    private bool _isPinned;
    private bool _isRetired;
    private int _unreadCount;
    private int _mentionCount;
    private int _notificationCount;
    private bool _isNotified;
    private bool _hasSessionActivity;
    private ChannelHighlightLevel _notificationHighlightLevel;
    private MessageLine? _unreadBoundary;
    private int _scrollbackAllowance;
    private string _draftText = string.Empty;
    private string _topic = string.Empty;
    private string _rawTopic = string.Empty;
    private string _modesDisplay = string.Empty;
    private DateTimeOffset? _conversationReminderAt;
    private DateTimeOffset? _notificationsMutedUntil;
    private bool _notificationsMutedForSession;
    private bool _isAttentionRefreshPending;
    private bool _isUserRefreshPending;
    private bool _userRefreshQueued;

    public BufferViewModel(NetworkViewModel network, BufferKind kind, string name)
    {
        Network = network;
        Kind = kind;
        _name = name;
        // Channels are pinned by name, private conversations as "query:<nick>".
        _isPinned = kind switch
        {
            BufferKind.Channel => network.Profile.PinnedChannels.Contains(name, StringComparer.OrdinalIgnoreCase),
            BufferKind.Query => network.Profile.PinnedChannels.Contains("query:" + name, StringComparer.OrdinalIgnoreCase),
            _ => false,
        };
    }

    public NetworkViewModel Network { get; }
    public BufferKind Kind { get; }

    /// <summary>The channel or nick (or the window's title for utility buffers).</summary>
    public string Name => _name;
    /// <summary>Where messages for this buffer are sent: the channel or nick.</summary>
    public string Target => _name;
    public string DisplayName => _name;
    public string NetworkId => Network.Profile.Id;

    public ObservableCollection<MessageLine> Messages { get; } = [];
    public ObservableCollection<NickEntry> Users { get; } = [];

    /// <summary>Raised once when the buffer is closed for good; windows bound to it close.</summary>
    public event EventHandler? Retired;

    public bool IsRetired => _isRetired;

    /// <summary>Marks the buffer closed and tells the windows that show it.</summary>
    public void Retire()
    {
        if (_isRetired) return;
        _isRetired = true;
        OnPropertyChanged(nameof(IsRetired));
        Retired?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>True while the buffer is the selected one.</summary>
    public bool IsActive
    {
        get => _isActive;
        set => SetField(ref _isActive, value);
    }

    public bool IsJoinedChannel
    {
        get => _isJoinedChannel;
        set => SetField(ref _isJoinedChannel, value);
    }

    public bool IsPinned
    {
        get => _isPinned;
        set => SetField(ref _isPinned, value);
    }

    /// <summary>The channel's key (+k) as the client knows it; null without one.</summary>
    public string? ChannelKey => Kind == BufferKind.Channel && Network.Client.TryGetChannelState(_name, out var state)
        ? state.Key
        : null;

    /// <summary>Timestamped client-state notes kept for diagnostics.</summary>
    public List<string> Diagnostics { get; } = [];

    // ---- Unread, mentions and notification state ----------------------------------------------

    public int UnreadCount => _unreadCount;
    public int MentionCount => _mentionCount;
    public bool HasUnread => _unreadCount > 0;
    public bool IsMentioned => _mentionCount > 0;
    public string UnreadBadgeText => BadgeText(_unreadCount);
    public string MentionBadgeText => BadgeText(_mentionCount);

    /// <summary>Counted by the notification handler: how many alerts the buffer raised since it was read.</summary>
    public int NotificationCount
    {
        get => _notificationCount;
        set => SetField(ref _notificationCount, value);
    }

    /// <summary>Set by the notification handler once an unseen line has alerted the user.</summary>
    public bool IsNotified
    {
        get => _isNotified;
        set => SetField(ref _isNotified, value);
    }

    public ChannelHighlightLevel NotificationHighlightLevel
    {
        get => _notificationHighlightLevel;
        set => SetField(ref _notificationHighlightLevel, value);
    }

    /// <summary>When the tab last signalled attention; a line not newer than this does not signal again.</summary>
    public DateTimeOffset? LastQualifyingActivity { get; set; }

    /// <summary>
    /// True while the buffer is in the sidebar's active view: a live line has counted as activity
    /// this session, read or not, since the last Reset Active.
    /// </summary>
    public bool HasSessionActivity
    {
        get => _hasSessionActivity;
        private set => SetField(ref _hasSessionActivity, value);
    }

    /// <summary>True while a change of the counts waits to be shown (they are shown once per dispatcher pass).</summary>
    public bool IsAttentionRefreshPending => _isAttentionRefreshPending;

    /// <summary>Clears the unread and mention counts and the alert state.</summary>
    public void MarkRead()
    {
        bool changed = _unreadCount != 0 || _mentionCount != 0;
        _unreadCount = 0;
        _mentionCount = 0;
        NotificationCount = 0;
        IsNotified = false;
        NotificationHighlightLevel = ChannelHighlightLevel.None;
        if (changed) RaiseAttentionChanged();
    }

    /// <summary>Takes the buffer out of the sidebar's active view: read, no attention signalled and no session activity.</summary>
    public void ResetConversationActivity()
    {
        MarkRead();
        LastQualifyingActivity = null;
        HasSessionActivity = false;
    }

    /// <summary>
    /// True when the text names the user: their nick as a whole word (trailing underscores
    /// dropped, nick characters around it not allowed) or one of the highlight words.
    /// </summary>
    public bool MatchesMentionText(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        var plain = MircTextFormatter.StripFormatting(text);
        var nick = (Network.Client.CurrentNick ?? string.Empty).TrimEnd('_');
        if (nick.Length > 0 && Regex.IsMatch(plain,
                @"(^|[^A-Za-z0-9_\-\[\]\\^{}|`])" + Regex.Escape(nick) + @"([^A-Za-z0-9_\-\[\]\\^{}|`]|$)",
                RegexOptions.IgnoreCase))
            return true;
        return AppSettings.Instance.HighlightWords.Any(word =>
            !string.IsNullOrWhiteSpace(word) && plain.Contains(word.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private static string BadgeText(int count) => count <= 0 ? string.Empty : count > 99 ? "99+" : count.ToString();

    /// <summary>
    /// Raises the count properties the sidebar and the network's totals read. Under a running
    /// WPF dispatcher a burst of lines raises them once, at background priority.
    /// </summary>
    private void RaiseAttentionChanged()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted)
        {
            RaiseAttentionProperties();
            return;
        }
        if (_isAttentionRefreshPending) return;
        _isAttentionRefreshPending = true;
        dispatcher.BeginInvoke(() =>
        {
            _isAttentionRefreshPending = false;
            RaiseAttentionProperties();
        }, DispatcherPriority.Background);
    }

    private void RaiseAttentionProperties()
    {
        OnPropertyChanged(nameof(UnreadCount));
        OnPropertyChanged(nameof(MentionCount));
        OnPropertyChanged(nameof(HasUnread));
        OnPropertyChanged(nameof(IsMentioned));
        OnPropertyChanged(nameof(UnreadBadgeText));
        OnPropertyChanged(nameof(MentionBadgeText));
    }

    // ---- Transcript ----------------------------------------------------------------------------

    /// <summary>Lines moved out of <see cref="Messages"/> past the scrollback limit, still loadable this session.</summary>
    public int ArchivedSessionMessageCount => _archivedSessionMessages.Count;

    /// <summary>
    /// Adds a line and returns it. Historical lines (replayed or loaded history) go in by time and
    /// count nowhere. A line the user has not seen (buffer not selected, or the main window
    /// inactive) counts as unread, and as a mention when it names the user, comes from
    /// another user in a private conversation, or is flagged isMention. Lines from other users in
    /// channels and private conversations, and lines flagged notifyWorthy, go to the notification
    /// handler unless suppressNotification is set. archivedHistory and restored lines are older
    /// history: they go in by time, count nowhere and notify nobody. Client notices (isClientNotice,
    /// isNotice) and lines with countUnread, activity or countsAsActivity false do not count. A live
    /// line that counts sets HasSessionActivity, seen or not.
    /// Live lines go to the Link Library, the chat log and the activity history, and a live line
    /// from another user is checked against the smart highlight rules.
    /// The inline-user arguments (nick/nickSender/userNick/usernameText, user/identUsernameText,
    /// host/hostText/userHost, accountName/accountText) name a user the text refers to; tags and
    /// identityKey carry its alias identity. backgroundColor colours the line. renderImmediately,
    /// standaloneMessage, suppressResponseTracker, privMetadataPhase and countsTowardAwayActivity
    /// change nothing here.
    /// </summary>
    public MessageLine AddLine(
        MessageKind kind,
        string sender,
        string text,
        DateTimeOffset? timestamp = null,
        bool isHistorical = false,
        bool notifyWorthy = false,
        char? rankSymbol = null,
        string? senderIdent = null,
        string? senderHost = null,
        bool senderIsUser = true,
        string? inlineUserNick = null,
        string? inlineUserIdent = null,
        string? aliasIdentityKey = null,
        string? inlineUserHost = null,
        IReadOnlyList<CensoredWordSpan>? censoredWordSpans = null,
        bool suppressNotification = false,
        bool isClientNotice = false,
        bool countUnread = true,
        string? navigationBufferName = null,
        Guid? navigationMessageLocalId = null,
        bool isPrivateConversation = false,
        bool notify = false,
        bool isMention = false,
        bool isNotice = false,
        bool countsAsActivity = true,
        bool activity = true,
        bool countsTowardAwayActivity = false,
        bool archivedHistory = false,
        bool restored = false,
        bool renderImmediately = true,
        bool standaloneMessage = false,
        bool suppressResponseTracker = false,
        bool privMetadataPhase = false,
        string? backgroundColor = null,
        string? identityKey = null,
        string? tags = null,
        string? nick = null,
        string? nickSender = null,
        string? userNick = null,
        string? usernameText = null,
        string? user = null,
        string? identUsernameText = null,
        string? host = null,
        string? hostText = null,
        string? userHost = null,
        string? accountName = null,
        string? accountText = null)
    {
        sender ??= string.Empty;
        text ??= string.Empty;
        var client = Network.Client;
        bool fromUser = senderIsUser && sender.Length > 0;
        ChannelUser? senderState = null;
        if (fromUser && Kind == BufferKind.Channel && client.TryGetChannelUserState(_name, sender, out var found))
            senderState = found;
        bool fromSelf = fromUser && client.IrcEquals(sender, client.CurrentNick);
        string? senderIdentValue = senderIdent ?? senderState?.User;
        string? senderHostValue = senderHost ?? senderState?.Host;
        string? senderAccount = senderState?.Account;

        // "user@host" splits into ident and host; a bare value is the host.
        string? splitIdent = null, splitHost = userHost;
        if (userHost is { } uh && uh.IndexOf('@') is var at and > 0)
        {
            splitIdent = uh[..at];
            splitHost = uh[(at + 1)..];
        }
        string? inlineNick = inlineUserNick ?? userNick ?? nick ?? nickSender ?? usernameText;
        string? inlineIdent = inlineUserIdent ?? user ?? identUsernameText ?? splitIdent;
        string? inlineHost = inlineUserHost ?? host ?? hostText ?? splitHost;
        string? inlineAccount = accountName ?? accountText;
        ChannelUser? inlineState = null;
        if (!string.IsNullOrWhiteSpace(inlineNick) && Kind == BufferKind.Channel
            && client.TryGetChannelUserState(_name, inlineNick, out var inlineFound))
            inlineState = inlineFound;

        bool conversation = kind <= MessageKind.Notice && fromUser;
        bool namesUser = !suppressNotification && (isMention || (conversation && !fromSelf && MatchesMentionText(text)));
        var networkKey = ChannelRegularsService.NetworkKey(Network.Profile);
        var line = new MessageLine
        {
            Kind = kind,
            Sender = sender,
            Text = text,
            Timestamp = timestamp ?? DateTimeOffset.Now,
            IsHistorical = isHistorical,
            NetworkName = Network.Profile.Name ?? string.Empty,
            NetworkHost = Network.Profile.Host ?? string.Empty,
            SenderIsUser = senderIsUser,
            SenderRankSymbol = rankSymbol,
            SenderIdent = senderIdentValue,
            SenderHost = senderHostValue,
            SenderAccount = senderAccount,
            SenderWasSelf = fromSelf,
            SenderWasAway = senderState?.IsAway ?? false,
            SenderWasIrcOperator = senderState?.IsIrcOperator ?? false,
            SenderWasWatched = fromUser && Network.IsWatchingForOnline(sender),
            SenderWasRegular = fromUser && Kind == BufferKind.Channel
                && ChannelRegularsService.Instance.IsRegular(networkKey, _name, sender,
                    senderIdentValue ?? string.Empty, senderHostValue ?? string.Empty, senderAccount ?? string.Empty),
            NoteText = fromUser ? UserNotesService.Instance.GetNoteText(Network.Profile.Host ?? string.Empty, sender) : null,
            InlineUserNick = inlineNick,
            InlineUserIdent = inlineIdent ?? inlineState?.User,
            InlineUserHost = inlineHost ?? inlineState?.Host,
            InlineUserAccount = inlineAccount ?? inlineState?.Account,
            InlineUserWasAway = inlineState?.IsAway ?? false,
            InlineUserWasWatched = !string.IsNullOrWhiteSpace(inlineNick) && Network.IsWatchingForOnline(inlineNick),
            AliasIdentityKey = aliasIdentityKey ?? identityKey ?? tags,
            CensoredWords = censoredWordSpans ?? [],
            SmartHighlightColorHex = backgroundColor,
            IsPrivateConversation = isPrivateConversation || Kind == BufferKind.Query,
            NavigationBufferName = navigationBufferName,
            NavigationMessageLocalId = navigationMessageLocalId,
            IsMentionForPreview = namesUser,
        };

        if (archivedHistory || restored)
        {
            // History loaded on request goes in by time and is kept out of the scrollback trim.
            InsertByTime(line);
            _scrollbackAllowance++;
            return line;
        }

        if (isHistorical) InsertByTime(line);
        else
        {
            // A live line from another user takes the colour of the first enabled smart highlight rule it meets.
            if (conversation && !fromSelf
                && SmartHighlightService.Instance.Check(Network.LiveSessionId, _name, line.NetworkName, sender, senderIdentValue ?? "",
                    senderHostValue ?? "", senderAccount ?? "", MircTextFormatter.StripFormatting(text), kind.ToString(), client.CurrentNick ?? "")
                    is { HighlightMessage: true } rule)
                line.SmartHighlightColorHex = rule.HighlightColorHex;
            Messages.Add(line);
            LinkLibraryService.Record(this, line);
            // The Mentions tab holds copies; the line is logged and recorded where it was said.
            if (Kind != BufferKind.Mentions)
            {
                LoggingService.Log(line.NetworkName, _name, sender, text, line.Timestamp.LocalDateTime);
                ActivityHistoryService.Record(this, line);
            }
        }
        TrimToScrollback();

        bool counts = countUnread && activity && countsAsActivity && !isClientNotice && !isNotice && !fromSelf && !isHistorical;
        if (counts) HasSessionActivity = true;
        if (counts && !ConversationAttentionPolicy.IsAlreadySeen(_isActive, NotificationCenter.IsMainWindowActive))
        {
            // The first unread line after a read carries the divider.
            if (_unreadCount == 0)
            {
                if (_unreadBoundary is not null) _unreadBoundary.IsUnreadBoundary = false;
                _unreadBoundary = line;
                line.IsUnreadBoundary = true;
            }
            _unreadCount++;
            if (namesUser || (conversation && !suppressNotification && Kind == BufferKind.Query))
                _mentionCount++;
            RaiseAttentionChanged();
        }

        bool notifies = notifyWorthy || notify
            || (conversation && !fromSelf && !isHistorical && Kind is BufferKind.Channel or BufferKind.Query);
        if (notifies && !suppressNotification)
            NotificationCenter.Raise(this, line);
        return line;
    }

    /// <summary>Puts the line after every line not newer than it (replayed and loaded history).</summary>
    private void InsertByTime(MessageLine line)
    {
        int index = Messages.Count;
        while (index > 0 && Messages[index - 1].Timestamp > line.Timestamp) index--;
        Messages.Insert(index, line);
    }

    /// <summary>Adds a system line from the client.</summary>
    public void AppendSystem(string text) => AddLine(MessageKind.System, "", text);

    /// <summary>Puts a line (a translation) right below another; nothing when that line is gone.</summary>
    public MessageLine? InsertLineAfter(MessageLine anchor, MessageKind kind, string sender, string text, DateTimeOffset timestamp)
    {
        int index = Messages.IndexOf(anchor);
        if (index < 0) return null;
        var line = new MessageLine
        {
            Kind = kind,
            Sender = sender ?? string.Empty,
            Text = text ?? string.Empty,
            Timestamp = timestamp,
            NetworkName = Network.Profile.Name ?? string.Empty,
            NetworkHost = Network.Profile.Host ?? string.Empty,
            IsPrivateConversation = anchor.IsPrivateConversation,
        };
        Messages.Insert(index + 1, line);
        return line;
    }

    /// <summary>Returns the newest lines, at most max, oldest first.</summary>
    public IReadOnlyList<MessageLine> GetWebCompanionMessages(int max)
        => Messages.Skip(Math.Max(0, Messages.Count - Math.Max(0, max))).ToList();

    /// <summary>Moves the oldest lines past the scrollback limit into the session archive.</summary>
    private void TrimToScrollback()
    {
        int limit = AppSettings.Instance.ScrollbackLimit + _scrollbackAllowance;
        if (Messages.Count <= limit) return;
        while (Messages.Count > limit)
        {
            _archivedSessionMessages.Add(Messages[0]);
            Messages.RemoveAt(0);
        }
        OnPropertyChanged(nameof(ArchivedSessionMessageCount));
    }

    /// <summary>
    /// Puts back up to max of the newest archived lines in front of the transcript and returns how
    /// many; they stay until the transcript is cleared.
    /// </summary>
    public int RestoreArchivedSessionMessages(int max)
    {
        int count = Math.Min(Math.Max(0, max), _archivedSessionMessages.Count);
        if (count == 0) return 0;
        int start = _archivedSessionMessages.Count - count;
        for (int i = count - 1; i >= 0; i--)
            Messages.Insert(0, _archivedSessionMessages[start + i]);
        _archivedSessionMessages.RemoveRange(start, count);
        _scrollbackAllowance += count;
        OnPropertyChanged(nameof(ArchivedSessionMessageCount));
        return count;
    }

    /// <summary>Empties the transcript and the session archive.</summary>
    public void ClearMessagesAndArchivedSession()
    {
        Messages.Clear();
        _archivedSessionMessages.Clear();
        _scrollbackAllowance = 0;
        _unreadBoundary = null;
        OnPropertyChanged(nameof(ArchivedSessionMessageCount));
    }

    /// <summary>Follows a private conversation partner's nick change.</summary>
    public void RenameConversation(string newName)
    {
        if (string.IsNullOrWhiteSpace(newName) || _name == newName) return;
        _name = newName;
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Target));
        OnPropertyChanged(nameof(DisplayName));
    }

    // ---- Members -------------------------------------------------------------------------------

    /// <summary>True while a member-list rebuild waits: queued, or held until the buffer is shown.</summary>
    public bool IsUserRefreshPending => _isUserRefreshPending;

    /// <summary>
    /// Rebuilds the member list from the client's channel state. force rebuilds now; otherwise a
    /// shown buffer rebuilds once per dispatcher pass and a hidden one waits until it is shown.
    /// persist false drops the wait for a hidden buffer (the change only touched annotations).
    /// </summary>
    public void RefreshUsers(bool force = false, bool persist = true)
    {
        if (Kind != BufferKind.Channel) return;
        if (force)
        {
            RebuildUsers();
            return;
        }
        if (!_isActive)
        {
            if (persist) SetUserRefreshPending(true);
            return;
        }
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted)
        {
            RebuildUsers();
            return;
        }
        SetUserRefreshPending(true);
        if (_userRefreshQueued) return;
        _userRefreshQueued = true;
        dispatcher.BeginInvoke(() =>
        {
            _userRefreshQueued = false;
            if (_isUserRefreshPending && !_isRetired) RebuildUsers();
        }, DispatcherPriority.Background);
    }

    /// <summary>Runs the member-list rebuild a hidden buffer was holding, or the first one.</summary>
    public void RefreshUsersForActivation()
    {
        if (Kind != BufferKind.Channel) return;
        if (_isUserRefreshPending || Users.Count == 0) RebuildUsers();
    }

    /// <summary>Rebuilds the member list after a complete NAMES reply.</summary>
    public void ReconcileUsersFromNames() => RefreshUsers(force: true);

    private void SetUserRefreshPending(bool value)
    {
        if (_isUserRefreshPending == value) return;
        _isUserRefreshPending = value;
        OnPropertyChanged(nameof(IsUserRefreshPending));
    }

    private void RebuildUsers()
    {
        SetUserRefreshPending(false);
        var client = Network.Client;
        if ((!_isJoinedChannel && !client.IsOnChannel(_name)) || !client.TryGetChannelState(_name, out var state))
        {
            Users.Clear();
            return;
        }
        var profile = Network.Profile;
        var networkKey = ChannelRegularsService.NetworkKey(profile);
        var entries = state.Users.Values
            .Select(user =>
            {
                var prefix = Network.GetRankSymbol(_name, user.Nick);
                string aliasSummary = string.Empty;
                if (!string.IsNullOrWhiteSpace(user.Host)
                    && profile.KnownAliases.TryGetValue(NetworkViewModel.AliasTrackerIdentityKey(user.User, user.Host), out var names))
                    aliasSummary = string.Join(", ", names.Where(n => !client.IrcEquals(n, user.Nick)));
                return new NickEntry
                {
                    Nick = user.Nick,
                    User = user.User,
                    Host = user.Host,
                    Account = user.Account,
                    Realname = user.RealName,
                    PrefixSymbol = prefix,
                    IsAway = user.IsAway,
                    IsIrcOperator = user.IsIrcOperator,
                    IsWatched = Network.IsWatchingForOnline(user.Nick),
                    IsRegular = ChannelRegularsService.Instance.IsRegular(networkKey, _name, user.Nick,
                        user.User ?? string.Empty, user.Host ?? string.Empty, user.Account ?? string.Empty),
                    HasNote = UserNotesService.Instance.HasNote(profile.Host, user.Nick),
                    AliasSummary = aliasSummary,
                };
            })
            // Higher ranks first (in the server's prefix order), then by nick.
            .OrderBy(entry => RankOrder(client, entry.PrefixSymbol))
            .ThenBy(entry => entry.Nick, StringComparer.OrdinalIgnoreCase)
            .ToList();
        Users.Clear();
        foreach (var entry in entries) Users.Add(entry);
    }

    private static int RankOrder(IrcClient client, char? prefix)
    {
        if (prefix is not { } symbol) return int.MaxValue;
        int index = client.PrefixModeSymbols.IndexOf(symbol);
        return index < 0 ? int.MaxValue - 1 : index;
    }

    // ---- Draft, typing, topic and modes --------------------------------------------------------

    /// <summary>Unsent input kept while another buffer is shown; never null.</summary>
    public string DraftText
    {
        get => _draftText;
        set
        {
            if (SetField(ref _draftText, value ?? string.Empty))
                OnPropertyChanged(nameof(HasDraft));
        }
    }

    public bool HasDraft => !string.IsNullOrWhiteSpace(_draftText);

    /// <summary>Records a typing notice; Done removes the nick.</summary>
    public void SetTyping(string nick, TypingState state)
    {
        if (string.IsNullOrWhiteSpace(nick)) return;
        if (state == TypingState.Done) _typing.Remove(nick);
        else _typing[nick] = (state, DateTimeOffset.Now);
        OnPropertyChanged(nameof(TypingText));
    }

    /// <summary>Moves a typing notice to the nick's new name.</summary>
    public void RenameTypingNick(string oldNick, string newNick)
    {
        if (string.IsNullOrWhiteSpace(oldNick) || string.IsNullOrWhiteSpace(newNick)) return;
        if (!_typing.Remove(oldNick, out var entry)) return;
        _typing[newNick] = entry;
        OnPropertyChanged(nameof(TypingText));
    }

    /// <summary>Who is typing now ("alice is typing…", "alice and bob are typing…"), or empty.</summary>
    public string TypingText
    {
        get
        {
            var now = DateTimeOffset.Now;
            var typing = _typing
                .Where(entry => now - entry.Value.At <= (entry.Value.State == TypingState.Active ? ActiveTypingLifetime : PausedTypingLifetime))
                .ToList();
            var active = typing.Where(entry => entry.Value.State == TypingState.Active).Select(entry => entry.Key).ToList();
            if (active.Count == 1) return active[0] + " is typing…";
            if (active.Count == 2) return active[0] + " and " + active[1] + " are typing…";
            if (active.Count > 2) return active.Count + " people are typing…";
            var paused = typing.Select(entry => entry.Key).ToList();
            if (paused.Count == 1) return paused[0] + " has paused typing";
            return paused.Count > 1 ? paused.Count + " people have paused typing" : string.Empty;
        }
    }

    /// <summary>The topic without formatting codes.</summary>
    public string Topic
    {
        get => _topic;
        set
        {
            if (SetField(ref _topic, value ?? string.Empty))
                OnPropertyChanged(nameof(TopicOrFallback));
        }
    }

    /// <summary>The topic as the server sent it, formatting codes included.</summary>
    public string RawTopic
    {
        get => _rawTopic;
        set => SetField(ref _rawTopic, value ?? string.Empty);
    }

    /// <summary>The topic, or a line saying what the buffer is when it has none.</summary>
    public string TopicOrFallback => _topic.Length > 0 ? _topic : Kind switch
    {
        BufferKind.Channel => "No topic is set for " + _name + ".",
        BufferKind.Query => "Private conversation with " + _name + ".",
        BufferKind.Server => "Server messages for " + Network.DisplayLabel + ".",
        _ => _name,
    };

    /// <summary>The channel modes as shown above the transcript.</summary>
    public string ModesDisplay
    {
        get => _modesDisplay;
        set => SetField(ref _modesDisplay, value ?? string.Empty);
    }

    /// <summary>The source language last detected in incoming text, used for outgoing translation.</summary>
    public string? LastDetectedTranslationSourceCode { get; set; }
    public DateTimeOffset? LastDetectedTranslationSourceAt { get; set; }

    /// <summary>Joins, parts, quits and nick changes of the last minutes, counted; empty when none.</summary>
    public string RecentMovementText
    {
        get
        {
            var since = DateTimeOffset.Now - RecentActivityWindow;
            var recent = Messages.Where(line => !line.IsHistorical && line.Timestamp >= since).ToList();
            var parts = new List<string>();
            AddCount(parts, recent.Count(line => line.Kind == MessageKind.Join), "join", "joins");
            AddCount(parts, recent.Count(line => line.Kind == MessageKind.Part), "part", "parts");
            AddCount(parts, recent.Count(line => line.Kind == MessageKind.Quit), "quit", "quits");
            AddCount(parts, recent.Count(line => line.Kind == MessageKind.Nick), "nick change", "nick changes");
            return parts.Count == 0 ? string.Empty : $"Last {RecentActivityWindow.TotalMinutes:0} min: " + string.Join(", ", parts);
        }
    }

    /// <summary>The newest protection line of the last minutes, or empty.</summary>
    public string RecentProtectionText
    {
        get
        {
            var since = DateTimeOffset.Now - RecentActivityWindow;
            var line = Messages.LastOrDefault(m => !m.IsHistorical && m.Timestamp >= since
                && m.Sender.Length == 0
                && m.Text.Contains("protection", StringComparison.OrdinalIgnoreCase));
            return line is null ? string.Empty : "Protection: " + MircTextFormatter.StripFormatting(line.Text).TrimStart('*', ' ');
        }
    }

    private static void AddCount(List<string> parts, int count, string singular, string plural)
    {
        if (count > 0) parts.Add($"{count} {(count == 1 ? singular : plural)}");
    }

    // ---- Conversation reminder -----------------------------------------------------------------

    public bool HasConversationReminder => _conversationReminderAt is not null;

    /// <summary>True once the reminder's time has come.</summary>
    public bool IsConversationReminderDue => _conversationReminderAt is { } at && at <= DateTimeOffset.Now;

    /// <summary>The reminder's local time: "HH:mm" today, else with the day.</summary>
    public string ConversationReminderTimeText
    {
        get
        {
            if (_conversationReminderAt is not { } at) return string.Empty;
            var local = at.ToLocalTime();
            return local.Date == DateTimeOffset.Now.ToLocalTime().Date ? local.ToString("HH:mm") : local.ToString("ddd d MMM HH:mm");
        }
    }

    public void SetConversationReminderAfter(TimeSpan delay) => SetConversationReminderAt(DateTimeOffset.Now + delay);

    public void SetConversationReminderAt(DateTimeOffset when)
    {
        _conversationReminderAt = when;
        RaiseReminderChanged();
    }

    public void ClearConversationReminder()
    {
        if (_conversationReminderAt is null) return;
        _conversationReminderAt = null;
        RaiseReminderChanged();
    }

    private void RaiseReminderChanged()
    {
        OnPropertyChanged(nameof(HasConversationReminder));
        OnPropertyChanged(nameof(IsConversationReminderDue));
        OnPropertyChanged(nameof(ConversationReminderTimeText));
    }

    // ---- Notification snooze -------------------------------------------------------------------

    /// <summary>True while alerts (sound, popup, flash, speech) are snoozed; unread and mentions still count.</summary>
    public bool IsNotificationMuted => _notificationsMutedForSession
        || _notificationsMutedUntil is { } until && until > DateTimeOffset.Now;

    public void MuteNotificationsFor(TimeSpan duration)
    {
        _notificationsMutedUntil = DateTimeOffset.Now + duration;
        OnPropertyChanged(nameof(IsNotificationMuted));
    }

    /// <summary>Snoozes alerts until the program closes.</summary>
    public void MuteNotificationsForSession()
    {
        _notificationsMutedForSession = true;
        OnPropertyChanged(nameof(IsNotificationMuted));
    }

    public void UnmuteNotifications()
    {
        _notificationsMutedForSession = false;
        _notificationsMutedUntil = null;
        OnPropertyChanged(nameof(IsNotificationMuted));
    }
}
