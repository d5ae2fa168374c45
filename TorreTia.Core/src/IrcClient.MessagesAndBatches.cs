/*
 * Processes incoming IRC traffic for the client: NAMES replies, chat lines, CTCP, typing, away and
 * account changes, IRCv3 batches and MODE lines, and decides when a message is replayed history
 * rather than live traffic. HandleNames gathers each NAMES reply into a snapshot keyed by the
 * folded channel name, and CompleteNamesSnapshot turns that snapshot into the member list of a
 * joined channel. HandlePrivmsgOrNotice drops repeated message ids and handles CTCP before the
 * normal message event. It also drives services identification through several fields: the pending
 * services nick, the watch expiry, and the generation counters. HandleBatch stores batch starts in
 * _openBatches and, when a batch closes, replays its stored lines through DispatchMessage with the
 * batch's historical flag.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TorreTia.Core;

public sealed partial class IrcClient : IAsyncDisposable
{
    /// <summary>
    /// Every NAMES line merges into one snapshot per folded channel name, so a list split across
    /// several replies builds up in one place. Live channel state changes only if the channel is
    /// already tracked, or becomes tracked because our own nick is in the list.
    /// </summary>
    private void HandleNames(IrcMessage msg)
    {
        // RPL_NAMREPLY: :server 353 TargetNick = #channel :members...
        // RPL_ENDOFNAMES: :server 366 TargetNick #channel :End of /NAMES list.
        if (msg.Parameters.Count < 3) return;
        // Parameters are the target nick, the channel type symbol and then the channel, so index 2
        // is the channel name; a line with fewer than three parameters is ignored.
        var channelName = msg.Parameters[2];
        var channelFold = FoldIrcIdentifier(channelName);
        // A missing trailing part gives an empty name list. The snapshot below is still created,
        // so completing it later treats the channel as having no members.
        var rawNames = (msg.Trailing ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Snapshot keys are folded nicks compared ordinally, so the same nick in different letter
        // case maps to one entry.
        if (!_activeNamesSnapshots.TryGetValue(channelFold, out var snapshot))
        {
            snapshot = new Dictionary<string, ChannelUser>(StringComparer.Ordinal);
            _activeNamesSnapshots[channelFold] = snapshot;
        }
        // If NAMES follows an explicit JOIN, RPL_NAMREPLY can arrive before TorreTia's
        // local channel entry exists. Create it only when our own nick is listed.
        TryGetChannel(channelName, out var existingNamesChannel);
        // The channel is created here only when our own nick appears, so a NAMES reply for a
        // channel we are not in leaves no channel entry behind.
        if (existingNamesChannel == null)
        {
            foreach (var raw in rawNames)
            {
                var parsed = SplitNamePrefixes(raw);
                // Cutting at '!' lets a userhost-in-names entry such as nick!user@host be compared
                // by its nick alone.
                var snapshotNick = parsed.Stripped.Split('!')[0];
                if (!IrcEquals(snapshotNick, CurrentNick))
                    continue;
                existingNamesChannel = GetOrCreateChannel(channelName);
                // IsMembershipRecovery is true while the folded channel is in
                // _historicalSelfJoinNamesVerification; CompleteNamesSnapshot removes it from that
                // set.
                ChannelJoined?.Invoke(
                    new ChannelJoinedEventArgs
                    {
                        Channel = channelName,
                        Nick = CurrentNick,
                        IsSelf = true,
                        IsMembershipRecovery = _historicalSelfJoinNamesVerification.Contains(channelFold),
                        UserHost = null,
                    }
                );
                // Stops at the first match, so one reply raises at most one self-join event.
                break;
            }
        }
        foreach (var raw in rawNames)
        {
            var parsed = SplitNamePrefixes(raw);
            var modeLetters = parsed.Modes;
            var stripped = parsed.Stripped;
            // Optional userhost-in-names payload: nick!user@host
            string nick = stripped;
            string? userData = null;
            string? hostData = null;
            var bang = stripped.IndexOf('!');
            var at = stripped.LastIndexOf('@');
            if (bang > 0 && at > bang + 1 && at < stripped.Length - 1)
            {
                nick = stripped[..bang];
                userData = stripped[(bang + 1)..at];
                hostData = stripped[(at + 1)..];
            }
            var nickFold = FoldIrcIdentifier(nick);
            var snapshotUser = new ChannelUser
            {
                Nick = nick,
                User = userData,
                Host = hostData,
            };
            foreach (var modeLetter in modeLetters)
                snapshotUser.Modes.Add(modeLetter);
            // A later entry with the same folded nick replaces the earlier one in the snapshot.
            snapshot[nickFold] = snapshotUser;
            // Only apply live NAMES when we already know the channel has been joined.
            // Do not create a ghost channel just because we received NAMES for it.
            if (existingNamesChannel != null)
            {
                if (TryGetChannelUser(existingNamesChannel, nick, out var existingUser))
                {
                    // The modes of a known user are replaced as a whole, not merged. This lets a
                    // dropped op or voice show up, while the cached User and Host stay as they
                    // were.
                    existingUser.Modes.Clear();
                    foreach (var modeLetter in modeLetters)
                        existingUser.Modes.Add(modeLetter);
                }
                else
                {
                    // This is a separate object from snapshotUser, so the snapshot and the live
                    // channel never share one Modes collection.
                    var createdSnapshotUser = new ChannelUser
                    {
                        Nick = nick,
                        User = userData,
                        Host = hostData,
                    };
                    foreach (var modeLetter in modeLetters)
                        createdSnapshotUser.Modes.Add(modeLetter);
                    SetChannelUser(existingNamesChannel, createdSnapshotUser);
                }
                // This identity bookkeeping runs only for nicks on channels we track;
                // snapshot-only channels skip it.
                EnsureIalId(nick);
                EnrichKnownIdentity(nick, userData, hostData);
                ShareExistingIdentity(nick);
            }
        }
    }

    /// <summary>
    /// Closes the snapshot for a channel and saves it, sorted, as the last NAMES result. On a
    /// joined channel it then removes every user not listed. Example: the tracked users are alice,
    /// bob and carol, and the snapshot holds alice and bob, so carol is removed.
    /// </summary>
    private void CompleteNamesSnapshot(string channelName)
    {
        var channelFold = FoldIrcIdentifier(channelName);
        // Clears the recovery marker, so later self-join events from NAMES no longer report
        // IsMembershipRecovery for this channel.
        _historicalSelfJoinNamesVerification.Remove(channelFold);
        // If no NAMES reply collected anything, an empty snapshot is used. On a joined channel
        // this removes every tracked user.
        var snapshot = _activeNamesSnapshots.Remove(channelFold, out var activeSnapshot)
            ? activeSnapshot
            : new Dictionary<string, ChannelUser>(StringComparer.Ordinal);
        // Sorting by folded nick with an ordinal comparer gives the same order no matter how the
        // replies arrived.
        var lastSnapshot = snapshot.Values
            .OrderBy(u => FoldIrcIdentifier(u.Nick), StringComparer.Ordinal)
            .ToList();
        _lastNamesSnapshots[channelFold] = lastSnapshot;

        if (TryGetChannel(channelName, out var joinedChannel))
        {
            var authoritativeNicks = snapshot.Keys.ToHashSet(StringComparer.Ordinal);
            // The keys are copied first because TryRemoveChannelUser changes Users while the loop
            // runs.
            foreach (var existingNick in joinedChannel.Users.Keys.ToList())
            {
                if (!authoritativeNicks.Contains(FoldIrcIdentifier(existingNick)))
                    TryRemoveChannelUser(joinedChannel, existingNick, out _);
            }
            // Runs only for joined channels, after their membership has been cut down to the
            // snapshot.
            PruneIalIds();
        }
    }

    /// <summary>
    /// Reads leading prefix symbols until the first character not in _prefixSymbols, and maps each
    /// symbol to the mode letter at the same index in _prefixLetters. For example, with symbols
    /// "@+" and letters "ov", "@+alice" gives modes [o, v] and the name "alice".
    /// </summary>
    private (List<char> Modes, string Stripped) SplitNamePrefixes(string raw)
    {
        var modes = new List<char>();
        var i = 0;
        for (; i < raw.Length; i++)
        {
            var symbolIndex = _prefixSymbols.IndexOf(raw[i]);
            if (symbolIndex < 0)
                break;
            // A symbol whose index has no matching letter is still removed from the name but adds
            // no mode.
            if (symbolIndex < _prefixLetters.Length)
                modes.Add(_prefixLetters[symbolIndex]);
        }
        return (modes, raw[i..]);
    }
    /// <summary>
    /// A line counts as replay if it is already marked historical, or if it comes from the
    /// buffextras module. On a ZNC session it also counts if its server time falls inside an
    /// explicit playback window, comes before this session's anchor, or is over 30 seconds old
    /// during the first two minutes after the anchor. Otherwise it is live.
    /// </summary>
    private bool IsHistoricalReplay(IrcMessage msg, bool alreadyHistorical)
    {
        if (alreadyHistorical)
            return true;

        // The sender falls back from the nick to the full prefix and then to an empty string, so
        // the buffextras comparisons never see null.
        var sender = msg.PrefixNick ?? msg.Prefix ?? string.Empty;
        var bufferExtrasReplay =
            sender.Equals("*buffextras", StringComparison.OrdinalIgnoreCase)
            || sender.Equals("buffextras", StringComparison.OrdinalIgnoreCase);
        // Outside ZNC, a timestamp alone never marks a line as replay, unless it came from
        // buffextras.
        if (!IsZncSession && !bufferExtrasReplay)
            return false;
        if (bufferExtrasReplay)
            _runtimeZncObserved = true;

        // A missing or unparsable time tag skips every time-based check, leaving only the
        // buffextras result.
        if (msg.Tags.TryGetValue("time", out var rawTime)
            && DateTimeOffset.TryParse(
                rawTime,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var eventTime))
        {
            var utcEventTime = eventTime.ToUniversalTime();

            // Explicit client-initiated ZNC history is declared as a bounded window
            // before the request is sent.
            if (msg.Parameters.Count > 0)
            {
                var requestedTarget = NormalizeMessageTarget(msg.Parameters[0]);
                if (IsChannelName(requestedTarget))
                {
                    var requestedKey = FoldIrcIdentifier(requestedTarget);
                    // An expired window is removed the first time it is looked up after expiry,
                    // and the line then goes on to the session-anchor checks.
                    if (_explicitZncPlaybackWindows.TryGetValue(requestedKey, out var window))
                    {
                        var observationTime = DateTimeOffset.UtcNow;
                        if (observationTime > window.ExpiresAtUtc)
                            _explicitZncPlaybackWindows.TryRemove(requestedKey, out _);
                        else if (ZncPlaybackHistoryWindow.IsHistorical(
                            utcEventTime,
                            window.RequestedAtUtc,
                            window.ExpiresAtUtc,
                            observationTime))
                        {
                            return true;
                        }
                    }
                }
            }

            // Registration time is preferred over connection start. If neither is set, the anchor
            // is default and both checks below come out false.
            var sessionAnchor = _registeredAtUtc ?? _connectionStartedAtUtc;

            // Events up to one second before the anchor still count as live. With the anchor at
            // 12:00:00, an event at 11:59:58.5 is replay and one at 11:59:59.5 is not.
            var beforeThisSession = sessionAnchor != default
                && utcEventTime < sessionAnchor.Subtract(TimeSpan.FromSeconds(1));

            // Some servers omit capability batches while replaying attached buffers
            // immediately after registration. Only timestamp against this connection's
            // fixed baseline, and only treat unbatched messages as replay inside that
            // short post-registration window.
            var now = DateTimeOffset.UtcNow;
            // With the anchor at 12:00:00 and now at 12:01:00, the line is inside the window. An
            // event stamped 12:00:20 is 40 seconds old and counts as replay; one stamped 12:00:45
            // is 15 seconds old and stays live.
            var withinInitialWindow = sessionAnchor != default
                && now - sessionAnchor <= TimeSpan.FromMinutes(2);
            var notFirstMinute = now - utcEventTime > TimeSpan.FromSeconds(30);

            if (beforeThisSession || (withinInitialWindow && notFirstMinute))
                return true;
        }
        // Buffextras lines count as replay even when they have no usable time tag.
        return bufferExtrasReplay;
    }

    /// <summary>
    /// Turns a replayed state-change line into event data. KICK reports the kicked nick (parameter
    /// 1) as its subject; the other handled commands report the sender's nick. Commands outside the
    /// switch carry only the command, actor, reason and timestamp.
    /// </summary>
    private HistoricalStateEventArgs BuildHistoricalStateEvent(IrcMessage msg)
    {
        // Use the local clock as a safe fallback, but retain the historical UTC
        // instant whenever the server supplied a valid IRCv3 server-time tag.
        var timestamp = DateTimeOffset.Now;
        if (msg.Tags.TryGetValue("time", out var rawTime)
            && DateTimeOffset.TryParse(
                rawTime,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var eventTime))
        {
            // Stores the server instant in place of the local-clock fallback.
            timestamp = eventTime;
        }
        string? channel = null;
        string? nick = null;
        string? target = null;
        var actor = msg.PrefixNick ?? msg.Prefix;
        var subjectNick = msg.PrefixNick;
        var isSelf = false;

        switch (msg.Command)
        {
            case "JOIN":
            case "PART":
                channel = msg.Parameters.Count > 0 ? msg.Parameters[0] : null;
                nick = subjectNick;
                isSelf = IrcEquals(subjectNick, CurrentNick);
                break;
            // For KICK, isSelf means we were the one kicked, not the one who kicked.
            case "KICK":
                channel = msg.Parameters.Count > 0 ? msg.Parameters[0] : null;
                target = msg.Parameters.Count > 1 ? msg.Parameters[1] : null;
                nick = target;
                isSelf = IrcEquals(target, CurrentNick);
                break;
            case "QUIT":
            case "NICK":
                nick = subjectNick;
                isSelf = IrcEquals(subjectNick, CurrentNick);
                break;
            case "MODE":
            case "TOPIC":
                channel = msg.Parameters.Count > 0 ? msg.Parameters[0] : null;
                nick = subjectNick;
                isSelf = IrcEquals(subjectNick, CurrentNick);
                break;
        }

        // Reason is the last parameter only when the parameter count is above the minimum: more
        // than 1 for PART, more than 2 for KICK, more than 0 for QUIT. Otherwise it is null.
        return new HistoricalStateEventArgs
        {
            Command = msg.Command,
            Channel = channel,
            Nick = nick,
            TargetNick = target,
            Actor = actor,
            Reason = msg.Command switch
            {
                "PART" when msg.Parameters.Count > 1 => msg.Parameters[^1],
                "KICK" when msg.Parameters.Count > 2 => msg.Parameters[^1],
                "QUIT" when msg.Parameters.Count > 0 => msg.Parameters[^1],
                _ => null,
            },
            IsSelf = isSelf,
            Timestamp = timestamp,
        };
    }

    /// <summary>
    /// The batch type is compared without regard to case.
    /// </summary>
    private static bool IsHistoricalBatchType(string type)
    {
        // chathistory = IRCv3 history replay; znc.in/playback = ZNC buffer playback.
        return type.Equals("chathistory", StringComparison.OrdinalIgnoreCase)
            || type.Equals("znc.in/playback", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The thirteen command names are matched case-sensitively, so they must arrive in upper case.
    /// </summary>
    private static bool IsHistoricalStateCommand(string command)
    {
        return command is "JOIN" or "PART" or "KICK" or "QUIT" or "NICK" or "MODE"
            or "AWAY" or "CHGHOST" or "WALLOPS" or "ACCOUNT" or "TOPIC" or "INVITE"
            or "TAGMSG";
    }

    /// <summary>
    /// The standard msgid tag wins over draft/msgid. An empty or whitespace-only value counts as
    /// absent.
    /// </summary>
    private static string? GetMessageId(IrcMessage msg)
    {
        if (msg.Tags.TryGetValue("msgid", out var id) && !string.IsNullOrWhiteSpace(id))
            return id;
        if (msg.Tags.TryGetValue("draft/msgid", out var draftId) && !string.IsNullOrWhiteSpace(draftId))
            return draftId;
        return null;
    }

    /// <summary>
    /// Keeps a bounded set of recent ids. The HashSet answers whether an id was seen, and the queue
    /// records the order of first sightings for eviction. Returns false for a repeat.
    /// </summary>
    private bool RememberMessageId(string messageId)
    {
        // A repeat is not queued again, so its place in the eviction order stays where it first
        // arrived.
        if (!_recentMessageIds.Add(messageId))
            return false;
        _recentMessageIdOrder.Enqueue(messageId);
        // When the count goes past RecentMessageIdLimit, the oldest ids are dropped. A dropped id
        // is accepted again if it arrives later.
        while (_recentMessageIdOrder.Count > RecentMessageIdLimit)
        {
            var expired = _recentMessageIdOrder.Dequeue();
            _recentMessageIds.Remove(expired);
        }
        return true;
    }

    /// <summary>
    /// Handles PRIVMSG and NOTICE. It skips repeated message ids, refreshes cached user details on
    /// live channel lines, and handles CTCP. For services notices it runs the identify,
    /// nick-release and restricted-rejoin steps, then raises MessageReceived for any line that was
    /// not consumed as CTCP.
    /// </summary>
    private void HandlePrivmsgOrNotice(IrcMessage msg, bool isHistorical)
    {
        var messageId = GetMessageId(msg);
        // Lines without a message id are never treated as repeats.
        if (messageId is not null && !RememberMessageId(messageId))
            return;
        // With no prefix at all, the line is credited to "server".
        var nick = msg.PrefixNick ?? msg.Prefix ?? "server";
        // ZNC prefixes its module nicks with '*'; seeing one marks the session as ZNC.
        if (nick.StartsWith('*') && nick.Length > 1)
            _runtimeZncObserved = true;
        // A missing target parameter becomes an empty string, so normalizing and the checks below
        // still work.
        var rawTarget = msg.Parameters.Count > 0 ? msg.Parameters[0] : "";
        var target = NormalizeMessageTarget(rawTarget);

        // Set only when normalizing shortened the raw target, its first character is a known
        // STATUSMSG prefix, and the rest is a channel. For example, if "@#chan" normalizes to
        // "#chan", the prefix is '@'.
        char? statusPrefix =
            rawTarget.Length > target.Length
            && _statusMsgPrefixes.IndexOf(rawTarget[0]) >= 0
            && IsChannelName(target)
                ? rawTarget[0]
                : null;

        // A missing trailing part becomes an empty message text.
        var text = msg.Trailing ?? "";
        var isAction = false;

        // Only live lines from users already tracked in a known channel update the cache, so
        // replayed history never overwrites current user or host data.
        if (!isHistorical && IsChannelName(target)
            && TryGetChannel(target, out var speakingChannel)
            && TryGetChannelUser(speakingChannel, nick, out var speakingCachedUser))
        {
            if (msg.PrefixUser is not null)
                speakingCachedUser.User = msg.PrefixUser;
            if (msg.PrefixHost is not null)
                speakingCachedUser.Host = msg.PrefixHost;
            // Only PRIVMSG updates the last-spoke time; notices leave it alone.
            if (msg.Command == "PRIVMSG")
                speakingCachedUser.LastSpokeAtUtc = DateTimeOffset.UtcNow;
        }

        if (text.StartsWith('\u0001') && text.EndsWith('\u0001'))
        {
            var ctcp = text.Trim('\u0001');
            // ACTION goes on through the normal message path with the "ACTION " prefix removed;
            // every other CTCP ends inside this block.
            if (ctcp.StartsWith("ACTION ", StringComparison.OrdinalIgnoreCase))
            {
                isAction = true;
                text = ctcp["ACTION ".Length..];
            }
            else
            {
                // A live private CTCP request sent to our nick. Each auto-answered request also
                // raises CtcpRequestReceived with WasAnswered set to true.
                if (!isHistorical && msg.Command == "PRIVMSG" && IrcEquals(target, CurrentNick))
                {
                    // When AutoReplyToCtcp is off, these four replies are skipped, but DCC parsing
                    // and the unanswered-request report below still run.
                    if (AutoReplyToCtcp)
                    {
                        if (ctcp.Equals("VERSION", StringComparison.OrdinalIgnoreCase))
                        {
                            ObserveBackgroundAsync(NoticeAsync(nick, "\u0001VERSION TorreTia 0.9 Beta RC1c - Created by SysaLor\u0001"));
                            CtcpRequestReceived?.Invoke(new CtcpRequestEventArgs { Nick = nick, Command = "VERSION", WasAnswered = true });
                            return;
                        }
                        // The reply echoes the whole request text, argument included, back to the
                        // sender.
                        if (ctcp.StartsWith("PING", StringComparison.OrdinalIgnoreCase))
                        {
                            ObserveBackgroundAsync(NoticeAsync(nick, "\u0001" + ctcp + "\u0001"));
                            CtcpRequestReceived?.Invoke(new CtcpRequestEventArgs { Nick = nick, Command = "PING", WasAnswered = true });
                            return;
                        }
                        if (ctcp.Equals("TIME", StringComparison.OrdinalIgnoreCase))
                        {
                            // The local time is converted to the display zone and formatted with
                            // its UTC offset (zzz).
                            var displayZone = GetDisplayTimeZone();
                            var now = TimeZoneInfo.ConvertTime(DateTimeOffset.Now, displayZone);
                            ObserveBackgroundAsync(NoticeAsync(nick, $"\u0001TIME {now:ddd, dd MMM yyyy HH:mm:ss zzz}\u0001"));
                            CtcpRequestReceived?.Invoke(new CtcpRequestEventArgs { Nick = nick, Command = "TIME", WasAnswered = true });
                            return;
                        }
                        if (ctcp.Equals("CLIENTINFO", StringComparison.OrdinalIgnoreCase))
                        {
                            ObserveBackgroundAsync(NoticeAsync(nick, "\u0001CLIENTINFO VERSION PING TIME CLIENTINFO ACTION\u0001"));
                            CtcpRequestReceived?.Invoke(new CtcpRequestEventArgs { Nick = nick, Command = "CLIENTINFO", WasAnswered = true });
                            return;
                        }
                    }
                    // DCC requests are surfaced to the UI rather than acted on here.
                    if (DccResumeMessage.TryParse(nick, ctcp, out var resume))
                    {
                        DccResumeMessageReceived?.Invoke(resume);
                        return;
                    }
                    if (DccOffer.TryParse(nick, ctcp, out var offer))
                    {
                        DccOfferReceived?.Invoke(offer);
                        return;
                    }
                    if (DccChatOffer.TryParse(nick, ctcp, out var chatOffer))
                    {
                        DccChatOfferReceived?.Invoke(chatOffer);
                        return;
                    }

                    // Surface unanswered CTCP so the UI can inform the user
                    var ctcpCmdEnd = ctcp.IndexOf(' ');
                    // The command is split off at the first space; with no space, the whole text
                    // is the command and Args is null.
                    var ctcpCmd = ctcpCmdEnd < 0 ? ctcp : ctcp[..ctcpCmdEnd];
                    var ctcpArgs = ctcpCmdEnd >= 0 ? ctcp[(ctcpCmdEnd + 1)..] : null;
                    CtcpRequestReceived?.Invoke(new CtcpRequestEventArgs
                    {
                        Nick = nick,
                        Command = ctcpCmd,
                        Args = ctcpArgs,
                        WasAnswered = false,
                    });
                    return;
                }

                // Channel CTCP (DCC must arrive as a private CTCP, normally a DM).
                if (!isHistorical && msg.Command == "PRIVMSG" && IsChannelTarget(rawTarget))
                {
                    // Channel CTCP is reported with its Target set but never answered, and DCC
                    // parsing is not tried here.
                    var ctcpEnd = ctcp.IndexOf(' ');
                    var ctcpCmd = ctcpEnd < 0 ? ctcp : ctcp[..ctcpEnd];
                    var ctcpArgs = ctcpEnd >= 0 ? ctcp[(ctcpEnd + 1)..] : null;
                    CtcpRequestReceived?.Invoke(new CtcpRequestEventArgs
                    {
                        Nick = nick,
                        Command = ctcpCmd,
                        Args = ctcpArgs,
                        WasAnswered = false,
                        Target = target,
                    });
                    return;
                }
                // A CTCP inside a NOTICE to our nick is a reply. A VERSION reply from the nick we
                // are waiting on fills in the services detection instead of being passed on as an
                // ordinary reply.
                if (!isHistorical && msg.Command == "NOTICE" && IrcEquals(target, CurrentNick))
                {
                    var ctcpEnd = ctcp.IndexOf(' ');
                    var ctcpCmd = ctcpEnd < 0 ? ctcp : ctcp[..ctcpEnd];
                    var ctcpArgs = ctcpEnd >= 0 ? ctcp[(ctcpEnd + 1)..] : "";
                    // Unlike requests, a reply with no argument gets "" instead of null, so the
                    // substring checks below always have a string.
                    if (ctcpCmd.Equals("VERSION", StringComparison.OrdinalIgnoreCase)
                        && IrcEquals(_awaitingServicesVersionFromNick, nick))
                    {
                        // Clearing the awaited nick makes detection take only the first matching
                        // reply.
                        _awaitingServicesVersionFromNick = null;
                        DetectedServicesVersionText = ctcpArgs;
                        // Matched by substring, Atheme first; a version text naming neither
                        // product gives null.
                        DetectedServicesSoftware =
                            ctcpArgs.Contains("Atheme", StringComparison.OrdinalIgnoreCase) ? "Atheme" :
                            ctcpArgs.Contains("Anope", StringComparison.OrdinalIgnoreCase) ? "Anope" :
                            null;
                        ServicesSoftwareDetected?.Invoke(
                            DetectedServicesSoftware, DetectedServicesVersionText);
                        return;
                    }

                    // Surface CTCP responses so UI can display versions, latency, etc.
                    CtcpReplyReceived?.Invoke(new CtcpReplyEventArgs
                    {
                        Nick = nick,
                        Command = ctcpCmd,
                        Text = ctcpArgs,
                    });
                    return;
                }
                // Any other CTCP, including every replayed non-ACTION CTCP, is dropped with no
                // event.
                return;
            }
        }

        // The local clock is used unless the time tag parses.
        var timestamp = DateTimeOffset.Now;
        if (msg.Tags.TryGetValue("time", out var rawTime))
        {
            if (DateTimeOffset.TryParse(
                    rawTime,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var eventTime))
            {
                timestamp = eventTime;
            }
        }

        var isServerOrigin = IsServerOriginNick(nick);
        // Reactive NickServ identify: server origin, profile has a password, and it
        // tells us we're not identified. The services nick comes from the network
        // services catalog.
        if (msg.Command == "NOTICE" && !isHistorical && !string.IsNullOrEmpty(Profile.ServicesPassword))
        {
            // Reactive identification needs a live NOTICE, a services password, a matching
            // services nick from the catalog, and at least 30 seconds since the last reactive
            // attempt.
            var servicesNick = NetworkServicesCatalog.ResolveForProfile(NetworkName, Profile.Name, Profile.Host).ServicesNick;
            if (!string.IsNullOrEmpty(servicesNick)
                && IrcEquals(nick, servicesNick)
                && DateTime.UtcNow - _lastReactiveIdentifyAt > TimeSpan.FromSeconds(30))
            {
                // The text is lowercased once for every keyword test below.
                var lower = text.ToLowerInvariant();
                // A notice that already contains a success or failure keyword is never read as a
                // request to identify.
                var alreadyIdentified = IdentifySuccessKeywords.Any(lower.Contains)
                    || IdentifyFailureKeywords.Any(lower.Contains);
                if (!alreadyIdentified && PleaseIdentifyKeywords.Any(lower.Contains))
                {
                    // The throttle time is set before sending, so further prompts within 30
                    // seconds send nothing.
                    _lastReactiveIdentifyAt = DateTime.UtcNow;
                    var convention = NetworkServicesCatalog.ResolveForProfile(NetworkName, Profile.Name, Profile.Host);
                    // An explicit services account wins. Otherwise, on a convention naming DALnet
                    // the profile nickname is used; anywhere else the current nick is used.
                    var accountName = string.IsNullOrWhiteSpace(Profile.ServicesAccount)
                        ? (convention.NetworkNames.Any(n => string.Equals(n, "DALnet", StringComparison.OrdinalIgnoreCase))
                            ? Profile.Nickname
                            : CurrentNick)
                        : Profile.ServicesAccount;
                    var identify = NetworkServicesCatalog.BuildIdentifyCommand(convention, accountName!, CurrentNick, Profile.ServicesPassword!);
                    var identifyTarget = NetworkServicesCatalog.BuildIdentifyTarget(convention, false, null);
                    // Starts a 12-second watch on the services nick for an identify result.
                    _pendingIdentifyNick = servicesNick;
                    _identifyWatchExpiry = DateTime.UtcNow.AddSeconds(12);
                    ObserveBackgroundAsync(PrivmsgAsync(identifyTarget, identify));
                }
            }
        }

        // Watch the identify response: pending nick matches the notice source, and the
        // notice text contains a success or failure keyword.
        if (msg.Command == "NOTICE" && !isHistorical
            && _pendingIdentifyNick is not null
            && IrcEquals(nick, _pendingIdentifyNick))
        {
            // Expiry is checked only when a notice from the watched nick arrives. An expired watch
            // is cleared without reading the text.
            if (DateTime.UtcNow > _identifyWatchExpiry)
            {
                _pendingIdentifyNick = null;
            }
            else
            {
                var lower = text.ToLowerInvariant();
                // Success keywords are tested before failure keywords. Text matching neither
                // leaves the watch open.
                bool? result = IdentifySuccessKeywords.Any(lower.Contains) ? true
                    : IdentifyFailureKeywords.Any(lower.Contains) ? false
                    : null;
                if (result is not null)
                {
                    ServicesIdentifyResult?.Invoke(new ServicesIdentifyEventArgs
                    {
                        Success = result.Value,
                        ServicesNick = nick,
                        Message = text,
                    });
                    // The watch ends after the first clear result, whether it is success or
                    // failure.
                    _pendingIdentifyNick = null;
                    if (result.Value)
                    {
                        // Only success marks identification as confirmed, schedules the
                        // restricted-channel retry and tries to recover the preferred nick.
                        _servicesIdentifyConfirmed = true;
                        ScheduleRestrictedAutoJoinRetry();
                    }
                    if (result.Value)
                        ObserveBackgroundAsync(TryRecoverPreferredNickAfterIdentifyAsync());
                }
            }
        }

        if (msg.Command == "NOTICE" && !isHistorical
            && IrcEquals(
                nick,
                NetworkServicesCatalog.ResolveForProfile(NetworkName, Profile.Name, Profile.Host).ServicesNick))
        {
            // The field is read once into a local so the null test and the completion use the same
            // object.
            var releaseReply = _preferredNickReleaseReply;
            // Both "has been released" and the profile nickname must appear, compared without
            // regard to case. TrySetResult makes repeated matching notices harmless.
            if (releaseReply is not null
                && text.Contains("has been released", StringComparison.OrdinalIgnoreCase)
                && text.Contains(Profile.Nickname, StringComparison.OrdinalIgnoreCase))
            {
                releaseReply.TrySetResult(true);
            }
        }

        // After an explicit IDENTIFY success on this connection, retry only those
        // channels that were restricted on the most recent join attempt. Never
        // blind-rejoin channels that joined successfully.
        if (msg.Command == "NOTICE" && !isHistorical
            && _identifySentGeneration == _connectionGeneration
            && IrcEquals(
                nick,
                NetworkServicesCatalog.ResolveForProfile(NetworkName, Profile.Name, Profile.Host).ServicesNick)
            && IdentifySuccessKeywords.Any(text.ToLowerInvariant().Contains))
        {
            // Reached for a services success notice while an IDENTIFY sent on this connection
            // generation is on record, whether or not the watch above is open. The retry is
            // scheduled only if the retry list belongs to this same generation.
            if (_restrictedAutoJoinRetry.Count > 0 && _restrictedAutoJoinRetryGeneration == _connectionGeneration)
                ScheduleRestrictedAutoJoinRetry();

            _servicesIdentifyConfirmed = true;
            ObserveBackgroundAsync(TryRecoverPreferredNickAfterIdentifyAsync());
        }

        // FromUserHost is null without a host, and uses "*" for a missing user part, for example
        // "*@host". Replayed lines still reach here, with IsHistorical set.
        MessageReceived?.Invoke(new ChatMessageEventArgs
        {
            FromNick = nick,
            Target = target,
            Text = text,
            FromUserHost = msg.PrefixHost is null
                ? null
                : (msg.PrefixUser ?? "*") + "@" + msg.PrefixHost,
            IsAction = isAction,
            IsNotice = msg.Command == "NOTICE",
            ChannelStatusPrefix = statusPrefix,
            Timestamp = timestamp,
            MessageId = messageId,
            IsHistorical = isHistorical,
            IsServerOrigin = isServerOrigin,
        });
    }
    /// <summary>
    /// Only typing tags are handled; any other TAGMSG returns early. The client tag +typing is
    /// checked before the plain typing tag.
    /// </summary>
    private void HandleTagMsg(IrcMessage msg)
    {
        // The same out variable is reused, so whichever lookup succeeds supplies the value.
        if (!msg.Tags.TryGetValue("+typing", out var rawState) && !msg.Tags.TryGetValue("typing", out rawState))
            return;
        var nick = msg.PrefixNick ?? "";
        var target = NormalizeMessageTarget(msg.Parameters.Count > 0 ? msg.Parameters[0] : "");
        // Any value other than active or paused, including an empty one, is treated as Done.
        var state = rawState switch
        {
            "active" => TypingState.Active,
            "paused" => TypingState.Paused,
            _ => TypingState.Done,
        };
        TypingReceived?.Invoke(new TypingEventArgs { Nick = nick, Target = target, State = state });
    }

    /// <summary>
    /// Marks the nick away or back in every tracked channel where it appears, then raises one
    /// event.
    /// </summary>
    private void HandleAway(IrcMessage msg)
    {
        var nick = msg.PrefixNick ?? "";
        // Any parameter means away; an AWAY with no parameters means the user is back.
        var isAway = msg.Parameters.Count > 0;
        foreach (var ch in Channels.Values)
        {
            if (TryGetChannelUser(ch, nick, out var user))
                user.IsAway = isAway;
        }
        UserAwayChanged?.Invoke(new UserAwayChangedEventArgs
        {
            Nick = nick,
            IsAway = isAway,
            AwayMessage = msg.Trailing,
        });
    }

    /// <summary>
    /// Updates the account name for the nick in every tracked channel and raises one event.
    /// </summary>
    private void HandleAccount(IrcMessage msg)
    {
        var nick = msg.PrefixNick ?? "";
        // The first parameter is preferred, then the trailing part; if both are missing, the
        // fallback is "*", which means logged out.
        var raw = msg.Parameters.Count > 0 ? msg.Parameters[0] : msg.Trailing ?? "*";
        // "*" maps to null, meaning no account.
        var account = raw == "*" ? null : raw;
        foreach (var ch in Channels.Values)
        {
            if (TryGetChannelUser(ch, nick, out var user))
                user.Account = account;
        }
        UserAccountChanged?.Invoke(new UserAccountChangedEventArgs { Nick = nick, Account = account });
    }

    /// <summary>
    /// Tracks IRCv3 BATCH start and end lines. A start adds an OpenBatch unless it is refused; an
    /// end replays that batch's stored lines.
    /// </summary>
    private void HandleBatch(IrcMessage msg)
    {
        // An empty first parameter has no direction character to read.
        if (msg.Parameters.Count == 0 || msg.Parameters[0].Length == 0)
            return;

        var direction = msg.Parameters[0][0];
        var name = msg.Parameters[0][1..];
        // The reference must follow '+' or '-' and be 1 to 128 characters long; anything else is
        // ignored.
        if ((direction != '+' && direction != '-') || name.Length == 0 || name.Length > 128)
            return;

        if (direction == '+')
        {
            // A reference that is already open or already discarded is reported and ignored, so
            // the existing batch keeps its stored lines.
            if (_openBatches.ContainsKey(name) || _discardedBatchRefs.Contains(name))
            {
                Error?.Invoke(new ClientErrorEventArgs
                {
                    Message = $"Ignored duplicate IRCv3 BATCH start for {name}; preserved the existing replay batch.",
                });
                return;
            }

            // A start with no type gets an empty type, which is not historical unless its parent
            // is.
            var type = msg.Parameters.Count > 1 ? msg.Parameters[1] : "";
            msg.Tags.TryGetValue("batch", out var parent);
            // A batch tag that is empty or absent means the batch has no parent.
            var parentRef = string.IsNullOrEmpty(parent) ? null : parent;

            // Fail closed once sanitized but attacker-controlled reference cardinality
            // becomes unbounded. This prevents a malicious server from turning reconnect-
            // lifetime tracking state into an unbounded resource exhaustion vector while
            // still preserving valid, nested batches within the configured working limit.
            if (_batchDiscardOverflowFailClosed)
                return;

            // && binds tighter than ||, so a start is refused if it names a parent that is not
            // open, or if MaxOpenBatches batches are already open.
            if (parentRef is not null && !_openBatches.ContainsKey(parentRef)
                || _openBatches.Count >= MaxOpenBatches)
            {
                // A refused name is kept so its closing line can be consumed later. Once
                // MaxDiscardedBatchRefs names are kept, the flag is set instead, and every later
                // start returns early.
                if (_discardedBatchRefs.Count < MaxDiscardedBatchRefs)
                {
                    _discardedBatchRefs.Add(name);
                }
                else
                {
                    // Both this error and the one below are raised for the start line that hits
                    // the limit.
                    _batchDiscardOverflowFailClosed = true;
                    Error?.Invoke(new ClientErrorEventArgs
                    {
                        Message =
                            $"IRCv3 batch rejection tracking exceeded {MaxDiscardedBatchRefs:N0} references; " +
                            "unknown batch-tagged lines will be ignored until reconnect for safety.",
                    });
                }

                Error?.Invoke(new ClientErrorEventArgs
                {
                    Message = $"Ignored IRCv3 batch {name}: too many simultaneously open/rejected batches.",
                });
                return;
            }
            // A nested batch inherits history from an open historical parent. For example, a batch
            // of any type inside a chathistory batch counts as historical.
            var inheritedHistory = parentRef is not null
                && _openBatches.TryGetValue(parentRef, out var parentBatch)
                && parentBatch.Historical;
            _openBatches[name] = new OpenBatch(
                type,
                inheritedHistory || IsHistoricalBatchType(type));
            return;
        }

        // Rejected overflow batches still consume closing BATCH -<ref> lines. Remove
        // their retained references here, otherwise a long-lived connection could leak
        // one reference per rejected start/end pair. Ignore the closing line itself.
        if (_discardedBatchRefs.Remove(name))
            return;
        // An end for a reference that is neither discarded nor open is ignored.
        if (!_openBatches.Remove(name, out var batch))
            return;
        // The total line count across all batches is reduced by this batch's lines and held at
        // zero or above.
        _bufferedBatchLineCount = Math.Max(0, _bufferedBatchLineCount - batch.Lines.Count);

        // Dispatch the buffered lines when the server closes the batch.
        // Each line still passes through the normal dispatcher.
        foreach (var bufferedMessage in batch.Lines)
            DispatchMessage(bufferedMessage, batch.Historical);

        // The dropped-line warning is raised after the stored lines have been dispatched.
        if (batch.DroppedLines > 0)
        {
            Error?.Invoke(new ClientErrorEventArgs
            {
                Message =
                    $"IRCv3 batch {name} exceeded TorreTia's safe buffering limits " +
                    $"({MaxBufferedLinesPerBatch:N0} per batch / {MaxBufferedBatchLinesTotal:N0} total); " +
                    $"{batch.DroppedLines:N0} excess lines were safely discarded.",
            });
        }
    }

    /// <summary>
    /// Handles user-mode changes on our own nick and channel mode changes. A line needs at least a
    /// target and a mode string.
    /// </summary>
    private void HandleMode(IrcMessage msg)
    {
        if (msg.Parameters.Count < 2)
            return;
        var target = msg.Parameters[0];
        if (!IsChannelName(target))
        {
            // A mode change for any other non-channel target is ignored.
            if (IrcEquals(target, CurrentNick))
            {
                        ApplyUserModeString(msg.Parameters[1]);
                        // Shows the current user modes sorted, for example {w, i, x} becomes
                        // "+iwx", or "(none set)" when empty.
                        var current = _userModes.Count > 0
                            ? "+" + string.Concat(_userModes.OrderBy(c => c))
                            : "(none set)";
                        ServerInfoLine?.Invoke($"*** Your user modes changed: {msg.Parameters[1]} (current: {current}).");
                    }
            return;
        }
        // modeChannel stays null for a channel we do not track. ModeChanged is still raised for it
        // below.
        TryGetChannel(target, out var modeChannel);
        // The setter's user and host are refreshed only when the prefix carries both and the
        // setter is tracked in this channel.
        var setBy = msg.PrefixNick;
        // Refresh the setter's cached user@host when the server supplies it.
        if (setBy is not null && msg.PrefixUser is not null && msg.PrefixHost is not null
            && modeChannel is not null
            && TryGetChannelUser(modeChannel, setBy, out var modeUser))
        {
            modeUser.User = msg.PrefixUser;
            modeUser.Host = msg.PrefixHost;
        }
        // The setter falls back from the nick to the full prefix and then to the target itself.
        var modeFrom = msg.PrefixNick ?? msg.Prefix ?? target;
        // Apply the mode change to the tracked channel state when the channel is known.
        if (modeChannel is not null)
        {
            // The remaining parameters after the mode string are passed as the mode arguments.
            ApplyModeString(
                modeChannel,
                msg.Parameters[1],
                msg.Parameters.Skip(2).ToList(),
                modeFrom);
        }
        // The event text is the mode string and its arguments joined by spaces.
        var modeText = string.Join(' ', msg.Parameters.Skip(1));
        ModeChanged?.Invoke(new ModeChangedEventArgs
        {
            Channel = target,
            SetBy = modeFrom,
            ModeText = modeText,
        });
    }
}
