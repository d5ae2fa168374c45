/*
 * Routes each parsed IRC message to client state changes and events. DispatchMessageCore first
 * settles whether the message is a historical replay. A replayed state-changing command is only
 * reported through HistoricalStateEventObserved and HistoricalStateEventSuppressed and is not
 * applied, except that a replayed self JOIN sends one NAMES per channel. Other messages go through
 * a switch on the command that updates shared client state (channel members, the WHOIS
 * accumulator, own user modes, watch expiries) or raises events, handing many commands to Handle*
 * methods. Several numerics only surface while a matching watch expiry set elsewhere is still in
 * the future, so the request that sets it must precede the replies. HandleISupport turns 005
 * tokens into the prefix, channel-type and mode tables, using UnescapeISupportValue for \xHH
 * escapes.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorreTia.Core;

public sealed partial class IrcClient : IAsyncDisposable
{
    /// <summary>
    /// Handles one message on the dispatch path. The caller's isHistorical flag can be overridden
    /// by IsHistoricalReplay. numericWasServerInfoQueryLine is read only in the default branch,
    /// where it stops a numeric from being raised again as unhandled.
    /// </summary>
    private void DispatchMessageCore(IrcMessage msg, bool isHistorical, bool numericWasServerInfoQueryLine)
    {
        // The re-evaluated flag is used three times: for the diversion just below, by
        // HandlePrivmsgOrNotice, and by the default branch, so all three agree.
        isHistorical = IsHistoricalReplay(msg, isHistorical);
        // Only commands that IsHistoricalStateCommand accepts are diverted. Other historical
        // messages, such as PRIVMSG, still go through the switch with isHistorical set.
        if (isHistorical && IsHistoricalStateCommand(msg.Command))
        {
            if (msg.Command == "JOIN")
            {
                var joiner = msg.PrefixNick ?? string.Empty;
                // Takes the channel from the first parameter and falls back to the trailing text
                // when no parameter was parsed, so "JOIN :#c" and "JOIN #c" both yield "#c".
                var joinedChannel = msg.Parameters.Count > 0 ? msg.Parameters[0] : msg.Trailing ?? string.Empty;
                // Only our own replayed joins to something that IsChannelName accepts lead to a
                // NAMES request. Joins by other users are only reported.
                if (IrcEquals(joiner, CurrentNick) && IsChannelName(joinedChannel))
                {
                    var channelKey = FoldIrcIdentifier(joinedChannel);
                    // The set is keyed by FoldIrcIdentifier, and Add returns false for a key
                    // already present. A channel seen again in replay, even with different letter
                    // case under the fold, therefore sends no second NAMES.
                    if (_historicalSelfJoinNamesVerification.Add(channelKey))
                    {
                        // The replayed JOIN is not applied to channel state, so a NAMES query is
                        // sent to get the member list from the server. The send is started and not
                        // awaited, so dispatch continues at once.
                        ObserveBackgroundAsync(SendAsync($"NAMES {joinedChannel}"));
                    }
                }
            }

            // Both events fire for every diverted message, and the return skips the switch so that
            // no channel or user state is changed by history.
            HistoricalStateEventObserved?.Invoke(BuildHistoricalStateEvent(msg));
            HistoricalStateEventSuppressed?.Invoke(msg.Command);
            return;
        }

        switch (msg.Command)
        {
            case "PING":
                // Echoes the ping token back as the trailing parameter, as the server expects.
                ObserveBackgroundAsync(SendAsync($"PONG :{msg.Trailing}"));
                break;
            case "PONG":
                // Lag is measured only when a lag probe is pending and the PONG carries the same
                // token. A PONG answering the server's own ping, or one with another token, is
                // ignored.
                if (_pendingLagPingToken is not null && msg.Trailing == _pendingLagPingToken)
                {
                    // The lag is the time between the stored send time and now. A probe sent 250
                    // ms earlier reports a TimeSpan of 250 ms.
                    LagMeasured?.Invoke(DateTimeOffset.UtcNow - _pendingLagPingSentAt);
                    // Clearing the token makes a repeated PONG with the same token a no-op, so one
                    // probe reports lag at most once.
                    _pendingLagPingToken = null;
                }
                break;
            case "CAP":
                HandleCap(msg);
                break;
            case "ERROR":
                // Only a non-empty ERROR text is reported, prefixed with "Server: ". ERROR itself
                // does not change connection state here.
                if (!string.IsNullOrEmpty(msg.Trailing)) Error?.Invoke(new ClientErrorEventArgs { Message = "Server: " + msg.Trailing });
                break;
            case "AUTHENTICATE":
                HandleAuthenticate(msg);
                break;
            case "001"/*RPL_WELCOME*/:
                // Registration is handled once per connection generation, so a second 001 on the
                // same connection changes nothing.
                if (_registeredGeneration == _connectionGeneration)
                    break;

                _registeredGeneration = _connectionGeneration;
                // Adopts the nick the server addresses us by in the first parameter, and keeps the
                // current nick if the parameter is missing.
                CurrentNick = msg.Parameters.Count > 0 ? msg.Parameters[0] : CurrentNick;
                // The server name comes from the prefix. PrefixNick is preferred and the raw
                // prefix is the fallback.
                SetCurrentServerName(msg.PrefixNick ?? msg.Prefix);
                _registeredAtUtc = DateTimeOffset.UtcNow;
                SetState(ConnectionState.Connected);
                // A successful registration resets the reconnect backoff and clears the
                // fast-reconnect request that a KILL of our own nick set.
                _reconnectDelay = InitialReconnectDelay;
                _preferFastReconnectAfterOwnKill = false;
                // The restricted auto-join retry list starts empty for this generation. Retries
                // recorded on an earlier connection are dropped.
                _restrictedAutoJoinRetry.Clear();
                _restrictedAutoJoinRetryGeneration = _connectionGeneration;
                // Setting the value to -1 marks identify as not yet sent for any generation, so
                // post-registration automation can send it on this connection.
                _identifySentGeneration = -1;
                // Registered fires before auto-join and automation start, so its handlers run
                // before those background tasks send anything.
                Registered?.Invoke();
                ObserveBackgroundAsync(AutoJoinChannelsAsync());
                ObserveBackgroundAsync(RunPostRegistrationAutomationAsync());
                break;
            case "JOIN":
                HandleJoin(msg);
                break;
            case "PART":
                HandlePart(msg);
                break;
            case "KICK":
                HandleKick(msg);
                break;
            case "QUIT":
                HandleQuit(msg);
                break;
            case "KILL":
                // A KILL without a target parameter is ignored entirely.
                if (msg.Parameters.Count > 0)
                {
                    var targetNick = msg.Parameters[0];
                    // The killer falls back from the prefix nick to the raw prefix and then to the
                    // literal "server".
                    var killer = msg.PrefixNick ?? msg.Prefix ?? "server";
                    if (IrcEquals(targetNick, CurrentNick))
                    {
                        // Being killed ourselves asks for a quicker reconnect. The flag is cleared
                        // again at the next 001.
                        _preferFastReconnectAfterOwnKill = true;
                    }
                    UserKilled?.Invoke(new UserKilledEventArgs
                    {
                        TargetNick = targetNick,
                        Killer = killer,
                        Reason = string.IsNullOrWhiteSpace(msg.Trailing) ? null : msg.Trailing,
                    });
                }
                break;
            case "NICK":
                HandleNick(msg);
                break;
            case "CHGHOST":
                HandleChghost(msg);
                break;
            case "TOPIC":
                HandleTopic(msg);
                break;
            // The when guard needs a channel parameter and a nick prefix. An INVITE lacking either
            // falls to the default branch, which ignores non-numeric commands.
            case "INVITE" when msg.Parameters.Count > 1 && msg.PrefixNick is { } inviter:
                InviteReceived?.Invoke((inviter, msg.Parameters[1]));
                break;
            // WALLOPS without text or without a sender prefix also falls to the default branch and
            // is dropped.
            case "WALLOPS" when msg.Parameters.Count > 0 && msg.PrefixNick is { } sender:
                WallopsReceived?.Invoke((sender, msg.Parameters[0]));
                break;
            case "331"/*RPL_NOTOPIC*/:
                // 331 clears both the stored topic and its attribution, then reports a topic of
                // null. Channels we are not tracking are still reported.
                if (msg.Parameters.Count >= 2)
                {
                    var channelName = msg.Parameters[1];
                    if (TryGetChannel(channelName, out var noTopicState))
                    {
                        noTopicState.Topic = "";
                        noTopicState.TopicSetBy = null;
                        noTopicState.TopicSetAt = null;
                    }
                    TopicInfo?.Invoke(channelName, null, null, null);
                }
                break;
            case "332"/*RPL_TOPIC*/:
                if (msg.Parameters.Count >= 2)
                {
                    var channelName = msg.Parameters[1];
                    // A 332 without trailing text stores an empty topic.
                    var topic = msg.Trailing ?? "";
                    if (TryGetChannel(channelName, out var topicState))
                    {
                        topicState.Topic = topic;
                        // The attribution is reset here because it arrives separately in 333.
                        // Until then the channel shows the new text with no setter or time.
                        topicState.TopicSetBy = null;
                        topicState.TopicSetAt = null;
                    }
                    TopicInfo?.Invoke(channelName, topic, null, null);
                }
                break;
            case "333"/*RPL_TOPICWHOTIME*/:
                // 333 needs four parameters and a numeric fourth one, which is seconds since the
                // Unix epoch. A non-numeric value drops the line.
                if (msg.Parameters.Count >= 4 && long.TryParse(msg.Parameters[3], out var topicEpoch))
                {
                    var channelName = msg.Parameters[1];
                    var setAt = DateTimeOffset.FromUnixTimeSeconds(topicEpoch);
                    string? topic = null;
                    if (TryGetChannel(channelName, out var attributionState))
                    {
                        attributionState.TopicSetBy = msg.Parameters[2];
                        attributionState.TopicSetAt = setAt;
                        // The event carries the topic already stored from 332. For a channel we
                        // are not tracking, the topic is null.
                        topic = attributionState.Topic;
                    }
                    TopicInfo?.Invoke(channelName, topic, msg.Parameters[2], setAt);
                }
                break;
            case "005"/*RPL_ISUPPORT*/:
                HandleISupport(msg);
                break;
            case "375"/*RPL_MOTDSTART*/:
            case "372"/*RPL_MOTD*/:
                if (msg.Trailing is not { } motdLine)
                    break;
                // While an OPERMOTD request is being watched, MOTD lines go to ServerInfoLine
                // instead of MotdLine, so they are not mixed into the normal MOTD.
                if (_operMotdWatchExpiry > DateTime.UtcNow)
                    ServerInfoLine?.Invoke(motdLine);
                else
                    MotdLine?.Invoke(motdLine);
                break;
            case "376"/*RPL_ENDOFMOTD*/:
                // An end-of-MOTD outside the watch needs no action. Inside the watch, setting the
                // expiry to MinValue ends it, so later MOTDs go back to MotdLine.
                if (_operMotdWatchExpiry <= DateTime.UtcNow) break;
                _operMotdWatchExpiry = DateTime.MinValue;
                // The server's closing text is used when present, and a fixed end line otherwise.
                ServerInfoLine?.Invoke(msg.Trailing ?? "*** End of OPERMOTD.");
                break;
            case "425"/*ERR_NOOPERMOTD*/:
                // 425 counts as an OPERMOTD failure only while the watch is live, and it ends the
                // watch.
                if (_operMotdWatchExpiry <= DateTime.UtcNow) break;
                _operMotdWatchExpiry = DateTime.MinValue;
                Error?.Invoke(new ClientErrorEventArgs { Message = msg.Trailing ?? "OPERMOTD is not configured on this server." });
                break;
            case "251"/*RPL_LUSERCLIENT*/:
            case "252"/*RPL_LUSEROP*/:
            case "253"/*RPL_LUSERUNKNOWN*/:
            case "254"/*RPL_LUSERCHANNELS*/:
            case "255"/*RPL_LUSERME*/:
            case "265"/*RPL_LOCALUSERS*/:
            case "266"/*RPL_GLOBALUSERS*/:
                // LUSERS replies are shown only during an explicit LUSERS watch, so the counts
                // sent automatically at registration are not printed here.
                if (_lusersWatchExpiry <= DateTime.UtcNow) break;
                // Shows the parameters after the leading target, so a count such as "2" in
                // "2 :channels formed" stays with its text.
                var lusersText = string.Join(' ', msg.Parameters.Skip(1));
                // A reply that has only the target parameter joins to an empty string and is not
                // shown.
                if (!string.IsNullOrWhiteSpace(lusersText))
                {
                    ServerInfoLine?.Invoke(lusersText);
                }
                // 266 is taken as the last line of the sequence and closes the watch. If a server
                // never sends 266, the watch lasts until it expires.
                if (msg.Command == "266")
                {
                    _lusersWatchExpiry = DateTime.MinValue;
                }
                break;
            case "322"/*RPL_LIST*/:
                if (msg.Parameters.Count >= 3)
                {
                    // A user count that is not a number is reported as 0, and the entry is still
                    // raised.
                    var userCount = int.TryParse(msg.Parameters[2], out var n) ? n : 0;
                    ChannelListEntryReceived?.Invoke(new ChannelListEntry(msg.Parameters[1], userCount, msg.Trailing ?? ""));
                }
                break;
            case "323"/*RPL_LISTEND*/:
                // ChannelListEnded fires on every 323, whether or not any 322 came before it.
                ChannelListEnded?.Invoke();
                break;
            case "314"/*RPL_WHOWASUSER*/:
                if (msg.Parameters.Count >= 4)
                {
                    var nick = msg.Parameters[1];
                    // Records the folded nick as a WHOWAS in progress. Only the presence of the
                    // key matters, and the value stored is 0. 406 and 369 remove it again.
                    _pendingWhowas[FoldIrcIdentifier(nick)] = 0;
                    // Each field goes out as its own ServerInfoLine, headed by a "*** WHOWAS"
                    // line. The real name line is left out when the trailing text is blank.
                    ServerInfoLine?.Invoke($"*** WHOWAS {nick}");
                    ServerInfoLine?.Invoke("Nick: " + nick);
                    ServerInfoLine?.Invoke("Ident: " + msg.Parameters[2]);
                    ServerInfoLine?.Invoke("Recorded/displayed host: " + msg.Parameters[3]);
                    if (!string.IsNullOrWhiteSpace(msg.Trailing)) ServerInfoLine?.Invoke("Real name: " + msg.Trailing);
                }
                break;
            case "406"/*ERR_WASNOSUCHNICK*/:
                if (msg.Parameters.Count >= 2)
                {
                    // "No such user" also ends the pending WHOWAS for that nick, so later replies
                    // are not treated as WHOWAS output.
                    _pendingWhowas.TryRemove(FoldIrcIdentifier(msg.Parameters[1]), out _);
                    ServerInfoLine?.Invoke("*** There was no such user: " + msg.Parameters[1]);
                }
                break;
            case "369"/*RPL_ENDOFWHOWAS*/:
                if (msg.Parameters.Count >= 2)
                {
                    // End of WHOWAS removes the folded nick. TryRemove does nothing if the nick
                    // was never marked.
                    _pendingWhowas.TryRemove(FoldIrcIdentifier(msg.Parameters[1]), out _);
                    ServerInfoLine?.Invoke("*** End of WHOWAS for " + msg.Parameters[1] + ".");
                }
                break;
            case "367"/*RPL_BANLIST*/:
                // The ban, except and invex lists share RaiseBanListEntry and BanListEnd, which
                // tell them apart by the kind string "ban", "except" or "invex".
                RaiseBanListEntry(msg, "ban");
                break;
            case "368"/*RPL_ENDOFBANLIST*/:
                if (msg.Parameters.Count >= 2)
                {
                    // An end-of-list reply without a channel parameter is ignored.
                    BanListEnd?.Invoke(msg.Parameters[1], "ban");
                }
                break;
            case "348"/*RPL_EXCEPTLIST*/:
                RaiseBanListEntry(msg, "except");
                break;
            case "349"/*RPL_ENDOFEXCEPTLIST*/:
                if (msg.Parameters.Count >= 2)
                {
                    BanListEnd?.Invoke(msg.Parameters[1], "except");
                }
                break;
            case "346"/*RPL_INVITELIST*/:
                RaiseBanListEntry(msg, "invex");
                break;
            case "347"/*RPL_ENDOFINVITELIST*/:
                if (msg.Parameters.Count >= 2)
                {
                    BanListEnd?.Invoke(msg.Parameters[1], "invex");
                }
                break;
            case "381"/*RPL_YOUREOPER*/:
                // Becoming an operator also counts as a verified view of our own modes, and it
                // ends the OPER watch.
                _ownUserModesVerified = true;
                _operWatchExpiry = DateTime.MinValue;
                // HashSet.Add returns false when 'o' is already present, so UserModesInfo is
                // raised only when the mode set actually changed.
                if (_userModes.Add('o'))
                {
                    // The modes are sorted by character value. The set {w, o, i} is reported as
                    // "+iow".
                    var modeString = "+" + string.Concat(_userModes.OrderBy(c => c));
                    UserModesInfo?.Invoke(modeString);
                }
                ServerInfoLine?.Invoke("*** You are now an IRC operator.");
                break;
            case "491"/*ERR_NOOPERHOST*/:
                // Unlike 464, this reply ends the OPER watch and reports an error even when no
                // watch is live.
                _operWatchExpiry = DateTime.MinValue;
                Error?.Invoke(new ClientErrorEventArgs { Message = "OPER failed: no O-line for your host - this server is not configured to let you become an operator from here." });
                break;
            case "464"/*ERR_PASSWDMISMATCH*/:
                // 464 is also the reply to a wrong connection password, so it is treated as an
                // OPER failure only while the OPER watch is live.
                if (_operWatchExpiry <= DateTime.UtcNow) break;
                _operWatchExpiry = DateTime.MinValue;
                Error?.Invoke(new ClientErrorEventArgs { Message = "OPER failed: the server rejected the oper name/password." });
                break;
            case "481"/*ERR_NOPRIVILEGES*/:
                // 481 is always reported, with a hint to use /oper first.
                Error?.Invoke(new ClientErrorEventArgs { Message = "Permission denied - you need to be an IRC operator to do that. Use /oper <name> <password> first." });
                break;
            case "421"/*ERR_UNKNOWNCOMMAND*/:
                // Without the rejected command name in parameter 1 nothing is reported.
                if (msg.Parameters.Count < 2) break;
                var unknownCmd = msg.Parameters[1];
                // A server that does not know CAP has no capability negotiation. The session is
                // marked and the requested and offered sets are emptied, and no error is shown.
                if (unknownCmd.Equals("CAP", StringComparison.OrdinalIgnoreCase))
                {
                    _capUnsupportedThisSession = true;
                    _requestedCaps.Clear();
                    _offeredCaps.Clear();
                    break;
                }
                Error?.Invoke(new ClientErrorEventArgs { Message = $"Server does not support command {unknownCmd}: {msg.Trailing ?? "unknown command"}" });
                break;
            case "461"/*ERR_NEEDMOREPARAMS*/:
                if (msg.Parameters.Count < 2) break;
                // The command name from parameter 1 is put in front of the server's text, as "X
                // failed: ...".
                Error?.Invoke(new ClientErrorEventArgs { Message = $"{msg.Parameters[1]} failed: {msg.Trailing ?? "not enough parameters"}" });
                break;
            case "517"/*ERR_DISABLED*/:
                // The server's text is preferred, with a fixed message when none is sent.
                Error?.Invoke(new ClientErrorEventArgs { Message = msg.Trailing ?? "That command is disabled on this server." });
                break;
            case "520"/*ERR_CANTUSEOPERCOMMAND*/:
                Error?.Invoke(new ClientErrorEventArgs { Message = msg.Trailing ?? "That command is restricted to IRC operators." });
                break;
            case "353"/*RPL_NAMREPLY*/:
                HandleNames(msg);
                break;
            case "366"/*RPL_ENDOFNAMES*/:
                // A 366 without a channel parameter is ignored.
                if (msg.Parameters.Count <= 1) break;
                // The snapshot step runs before NamesEnd is raised, so NamesEnd handlers run after
                // it has finished.
                CompleteNamesSnapshot(msg.Parameters[1]);
                NamesEnd?.Invoke(msg.Parameters[1]);
                break;
            case "PRIVMSG" or "NOTICE":
                // The historical flag goes along so the handler can tell replayed messages from
                // live ones.
                HandlePrivmsgOrNotice(msg, isHistorical);
                break;
            case "TAGMSG":
                HandleTagMsg(msg);
                break;
            case "AWAY":
                HandleAway(msg);
                break;
            case "ACCOUNT":
                HandleAccount(msg);
                break;
            case "BATCH":
                HandleBatch(msg);
                break;
            case "MODE":
                HandleMode(msg);
                break;
            case "311"/*RPL_WHOISUSER*/:
                // 311 needs the target, user and host parameters. The trailing text is the real
                // name and may be null.
                if (msg.Parameters.Count < 4) break;
                var whoisUserTarget = msg.Parameters[1];
                // GetOrCreateWhois returns the accumulator for this nick, which 318 later removes
                // and publishes.
                var infoU = GetOrCreateWhois(whoisUserTarget);
                infoU.User = msg.Parameters[2];
                infoU.Host = msg.Parameters[3];
                infoU.RealName = msg.Trailing;
                // The same user, host and real name are also copied to the nick's entry in every
                // tracked channel where it is a member, so member lists pick up the identity.
                foreach (var channel in Channels.Values)
                {
                    if (!TryGetChannelUser(channel, whoisUserTarget, out var channelUser)) continue;

                    channelUser.User = msg.Parameters[2];
                    channelUser.Host = msg.Parameters[3];
                    channelUser.RealName = msg.Trailing;
                }
                break;
            case "312"/*RPL_WHOISSERVER*/:
                if (msg.Parameters.Count < 3) break;
                var whoisServerTarget = msg.Parameters[1];
                // During a WHOWAS for this nick, 312 carries the server and the logoff time. Both
                // go out as info lines, and the WHOIS accumulator is left alone.
                if (IsPendingWhowas(whoisServerTarget))
                {
                    ServerInfoLine?.Invoke("Server: " + msg.Parameters[2]);
                    if (!string.IsNullOrWhiteSpace(msg.Trailing)) ServerInfoLine?.Invoke("Recorded/logoff time: " + msg.Trailing);
                    break;
                }
                var infoV = GetOrCreateWhois(whoisServerTarget);
                infoV.Server = msg.Parameters[2];
                infoV.ServerInfo = msg.Trailing;
                break;
            case "313"/*RPL_WHOISOPERATOR*/:
                if (msg.Parameters.Count < 2) break;
                var infoO = GetOrCreateWhois(msg.Parameters[1]);
                // When the server sends no text, a default phrase is stored.
                infoO.OperatorText = msg.Trailing ?? "is an IRC operator";
                break;
            case "317"/*RPL_WHOISIDLE*/:
                if (msg.Parameters.Count < 3) break;
                var infoI = GetOrCreateWhois(msg.Parameters[1]);
                // Idle seconds and sign-on time are parsed separately, and each is skipped when
                // its value is not numeric. Sign-on is optional.
                if (long.TryParse(msg.Parameters[2], out var idleSeconds))
                {
                    infoI.IdleSeconds = (int)idleSeconds;
                }
                if (msg.Parameters.Count >= 4 && long.TryParse(msg.Parameters[3], out var signOn))
                {
                    infoI.SignOnTime = DateTimeOffset.FromUnixTimeSeconds(signOn);
                }
                break;
            case "319"/*RPL_WHOISCHANNELS*/:
                // Without a trailing channel list nothing is recorded.
                if (msg.Parameters.Count < 2 || msg.Trailing is null) break;
                var infoC = GetOrCreateWhois(msg.Parameters[1]);
                var chs = msg.Trailing.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                foreach (var ch in chs)
                {
                    var normalized = NormalizeMembershipChannel(ch);

                    // Entries are compared by NormalizeMembershipChannel under IrcEquals. A
                    // channel repeated across several 319 lines is stored once, keeping the first
                    // raw token seen.
                    if (!infoC.Channels.Any(existing => IrcEquals(NormalizeMembershipChannel(existing), normalized)))
                    {
                        infoC.Channels.Add(ch);
                    }
                }
                break;
            case "330"/*RPL_WHOISACCOUNT*/:
                if (msg.Parameters.Count < 3) break;
                var accountNick = msg.Parameters[1];
                if (IsPendingWhowas(accountNick))
                {
                    ServerInfoLine?.Invoke("Account: " + msg.Parameters[2]);
                    break;
                }
                GetOrCreateWhois(accountNick).Account = msg.Parameters[2];
                break;
            case "337"/*RPL_WHOISMODES*/:
                // Only a non-empty trailing text is stored, trimmed.
                if (msg.Parameters.Count < 2 || msg.Trailing is not { Length: > 0 } squelchText) break;
                GetOrCreateWhois(msg.Parameters[1]).SquelchText = squelchText.Trim();
                break;
            case "671"/*RPL_WHOISSECURE*/:
                if (msg.Parameters.Count < 2) break;
                GetOrCreateWhois(msg.Parameters[1]).IsSecure = true;
                break;
            case "307"/*RPL_WHOISREGISTERED*/:
                // 307 and 320 store the server's text verbatim. 310 appends to ExtraLines, so
                // several such lines all appear.
                if (msg.Parameters.Count < 2 || msg.Trailing is not { Length: > 0 } registeredNick) break;
                GetOrCreateWhois(msg.Parameters[1]).RegisteredNickText = registeredNick;
                break;
            case "310"/*RPL_WHOISHELPOP*/:
                if (msg.Parameters.Count < 2 || msg.Trailing is not { Length: > 0 } helpOp) break;
                GetOrCreateWhois(msg.Parameters[1]).ExtraLines.Add(helpOp);
                break;
            case "320"/*RPL_WHOISSPECIAL*/:
                if (msg.Parameters.Count < 2 || msg.Trailing is not { Length: > 0 } special) break;
                GetOrCreateWhois(msg.Parameters[1]).SpecialText = special;
                break;
            case "338"/*RPL_WHOISACTUALLY*/:
                if (msg.Parameters.Count < 2) break;
                // The address is pulled out by ParseWhoisActuallyAddress. A blank result leaves
                // the WHOIS entry untouched.
                var actualHost = ParseWhoisActuallyAddress(msg);
                if (string.IsNullOrWhiteSpace(actualHost)) break;
                GetOrCreateWhois(msg.Parameters[1]).ActualHostText = actualHost;
                break;
            case "344"/*RPL_WHOISCOUNTRY*/:
                if (msg.Parameters.Count < 3) break;
                var countryTarget = msg.Parameters[1];
                var countryCode = msg.Parameters[2];
                var countryText = msg.Trailing;
                if (IsPendingWhowas(countryTarget))
                {
                    // During a WHOWAS, a leading "was connecting from " or "is connecting from "
                    // is removed in any letter case. "was connecting from Germany" with code DE
                    // prints "Country: Germany (DE)".
                    var countryDescription = countryText ?? string.Empty;
                    const string countryWasPrefix = "was connecting from ";
                    const string countryIsPrefix = "is connecting from ";
                    if (countryDescription.StartsWith(countryWasPrefix, StringComparison.OrdinalIgnoreCase))
                        countryDescription = countryDescription[countryWasPrefix.Length..];
                    else if (countryDescription.StartsWith(countryIsPrefix, StringComparison.OrdinalIgnoreCase))
                        countryDescription = countryDescription[countryIsPrefix.Length..];

                    // When nothing is left after removing the prefix, only the code is printed, as
                    // "Country: DE".
                    ServerInfoLine?.Invoke(string.IsNullOrWhiteSpace(countryDescription)
                        ? "Country: " + countryCode
                        : $"Country: {countryDescription} ({countryCode})");
                    break;
                }
                // Outside WHOWAS, a country line is added to the WHOIS only when the server sent
                // descriptive text.
                if (!string.IsNullOrWhiteSpace(countryText))
                    GetOrCreateWhois(countryTarget).ExtraLines.Add("Country: " + countryCode + " - " + countryText);
                break;
            case "378"/*RPL_WHOISHOST*/:
                if (msg.Parameters.Count < 2 || msg.Trailing is not { Length: > 0 } connectingFrom) break;
                var connectingTarget = msg.Parameters[1];
                if (IsPendingWhowas(connectingTarget))
                {
                    // Trims the text and strips the same "was/is connecting from " prefixes before
                    // splitting it into words.
                    var sourceDescription = connectingFrom.Trim();
                    const string wasPrefix = "was connecting from ";
                    const string isPrefix = "is connecting from ";
                    if (sourceDescription.StartsWith(wasPrefix, StringComparison.OrdinalIgnoreCase))
                        sourceDescription = sourceDescription[wasPrefix.Length..].Trim();
                    else if (sourceDescription.StartsWith(isPrefix, StringComparison.OrdinalIgnoreCase))
                        sourceDescription = sourceDescription[isPrefix.Length..].Trim();

                    // The first word is taken as the host. A trailing of "is connecting from u@h
                    // ip" prints "Real host: h" and "IP address: ip".
                    var sourceParts = sourceDescription.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var sourceHost = sourceParts.Length > 0 ? sourceParts[0] : sourceDescription;
                    var at = sourceHost.IndexOf('@');
                    // Only the part after '@' is shown. A first word that ends in '@', or that has
                    // no '@', is shown whole unless it is blank.
                    if (at >= 0 && at + 1 < sourceHost.Length)
                        ServerInfoLine?.Invoke("Real host: " + sourceHost[(at + 1)..]);
                    else if (!string.IsNullOrWhiteSpace(sourceHost))
                        ServerInfoLine?.Invoke("Real host: " + sourceHost);

                    // The last word is treated as the address only when there are at least two
                    // words, so a lone host produces no address line.
                    if (sourceParts.Length > 1)
                        ServerInfoLine?.Invoke("IP address: " + sourceParts[^1]);
                    break;
                }
                // Outside WHOWAS, the raw trailing text is stored unchanged.
                GetOrCreateWhois(connectingTarget).ConnectingFromText = connectingFrom;
                break;
            case "569"/*RPL_WHOISASN*/:
                if (msg.Parameters.Count < 3) break;
                var asnTarget = msg.Parameters[1];
                var asnNumber = msg.Parameters[2];
                var asnText = msg.Trailing;
                if (IsPendingWhowas(asnTarget))
                {
                    // The prefix is stripped as in 344. A description that remains replaces the
                    // number, and an empty one prints "ASN: AS" plus the number.
                    var asnDescription = asnText ?? string.Empty;
                    const string asnWasPrefix = "was connecting from ";
                    const string asnIsPrefix = "is connecting from ";
                    if (asnDescription.StartsWith(asnWasPrefix, StringComparison.OrdinalIgnoreCase))
                        asnDescription = asnDescription[asnWasPrefix.Length..];
                    else if (asnDescription.StartsWith(asnIsPrefix, StringComparison.OrdinalIgnoreCase))
                        asnDescription = asnDescription[asnIsPrefix.Length..];

                    ServerInfoLine?.Invoke(string.IsNullOrWhiteSpace(asnDescription)
                        ? "ASN: AS" + asnNumber
                        : "ASN: " + asnDescription);
                    break;
                }
                // Outside WHOWAS, an ASN line is added to the WHOIS only when text accompanies the
                // number.
                if (!string.IsNullOrWhiteSpace(asnText))
                    GetOrCreateWhois(asnTarget).ExtraLines.Add("ASN: AS" + asnNumber + " - " + asnText);
                break;
            case "379"/*RPL_WHOISMODES (umodes only)*/:
                if (msg.Parameters.Count < 2 || msg.Trailing is not { Length: > 0 } modesText) break;
                GetOrCreateWhois(msg.Parameters[1]).ModesText = modesText;
                break;
            case "318"/*RPL_ENDOFWHOIS*/:
                if (msg.Parameters.Count < 2) break;
                var whoisNick = msg.Parameters[1];
                var whoisKey = FoldIrcIdentifier(whoisNick);
                // Remove publishes the accumulator and discards it in one step. If no WHOIS line
                // arrived for this nick, there is nothing to publish and no result is raised.
                if (_pendingWhois.Remove(whoisKey, out var info))
                {
                    // When the finished WHOIS is for the services nick that NetworkServicesCatalog
                    // gives for this network, and it named a server, that server is kept as
                    // DetectedServicesHost.
                    var servicesNick = NetworkServicesCatalog.Resolve(NetworkName).ServicesNick;
                    if (!string.IsNullOrEmpty(servicesNick)
                        && IrcEquals(servicesNick, whoisNick)
                        && !string.IsNullOrEmpty(info.Server))
                    {
                        DetectedServicesHost = info.Server;
                    }

                    WhoisResult?.Invoke(new WhoisResultEventArgs { Info = info });
                }
                break;
            case "221"/* RPL_UMODEIS */:
                if (msg.Parameters.Count < 2) break;
                _ownUserModesVerified = true;
                // 221 is the full current mode list, so the stored modes are cleared before the
                // server's string is applied, and no stale mode survives.
                _userModes.Clear();
                ApplyUserModeString(msg.Parameters[1]);
                ServerInfoLine?.Invoke("*** Current user modes (server reply): " + msg.Parameters[1]);
                // Completes any pending wait for our own mode snapshot. The null-conditional skips
                // this when nothing is waiting.
                _pendingOwnUserModeSnapshot?.TrySetResult(true);
                break;
            case "324"/*RPL_CHANNELMODEIS*/:
                if (msg.Parameters.Count < 3) break;
                if (TryGetChannel(msg.Parameters[1], out var ci))
                {
                    ci.Modes.Clear(); ci.ParameterModes.Clear(); ci.Key = null; ci.Limit = null; // reset, then re-apply
                    // Parameters after the mode string are the mode arguments, as key or limit
                    // values, passed in order.
                    ApplyModeString(ci, msg.Parameters[2], msg.Parameters.Skip(3).ToList(), "");
                }
                // The mode string and its arguments are joined with spaces, so "+kl", "k1", "10"
                // becomes "+kl k1 10". The event is raised even for a channel we are not tracking.
                var channelModeParams = string.Join(' ', new[] { msg.Parameters[2] }.Concat(msg.Parameters.Skip(3)));
                ChannelModesInfo?.Invoke(msg.Parameters[1], channelModeParams);
                break;
            case "401"/*ERR_NOSUCHNICK*/:
                if (msg.Parameters.Count < 2) break;
                var failedWhoisTarget = msg.Parameters[1];
                // Any WHOIS accumulator for the target is dropped, so a failed WHOIS leaves
                // nothing pending.
                _pendingWhois.Remove(FoldIrcIdentifier(failedWhoisTarget));
                // The error is suppressed when the target is our own previous nick, differs from
                // the current one, and the nick changed within RecentPreviousSelfNickErrorWindow.
                if (!string.IsNullOrWhiteSpace(_recentPreviousSelfNick)
                    && IrcEquals(failedWhoisTarget, _recentPreviousSelfNick)
                    && !IrcEquals(failedWhoisTarget, CurrentNick)
                    && DateTimeOffset.UtcNow - _recentPreviousSelfNickChangedAt <= RecentPreviousSelfNickErrorWindow)
                {
                    break;
                }
                Error?.Invoke(new ClientErrorEventArgs { Message = "No such nick/channel: " + failedWhoisTarget });
                break;
            case "352"/*RPL_WHOREPLY*/:
                // A 352 with fewer than seven parameters is reported once as "malformed-352". The
                // repeated count test below then stops processing.
                if (msg.Parameters.Count < 7)
                {
                    IalWhoRecordObserved?.Invoke(string.Empty, string.Empty, false,
                        "malformed-352");
                }
                if (msg.Parameters.Count < 7) break;
                var whoChannel = msg.Parameters[1];
                var whoUser = msg.Parameters[2];
                var whoHost = msg.Parameters[3];
                var whoNick = msg.Parameters[5];
                var whoFlags = msg.Parameters[6];
                // The identity counts as present only when user and host are both non-blank and
                // neither is the placeholder "*".
                var whoIdentityPopulated = !string.IsNullOrWhiteSpace(whoUser)
                    && whoUser != "*"
                    && !string.IsNullOrWhiteSpace(whoHost)
                    && whoHost != "*";
                ChannelUser? identifiedWhoMember = null;
                // The member is resolved only if the channel is tracked and the nick is a member
                // of it. TryGetChannelUser sets identifiedWhoMember on success.
                var whoMemberResolved = TryGetChannel(whoChannel, out var whoChannelState)
                    && TryGetChannelUser(whoChannelState, whoNick, out identifiedWhoMember);
                // Missing identity is reported first, ahead of membership. Only an entry that is
                // both resolved and populated is marked true.
                IalWhoRecordObserved?.Invoke(whoChannel, whoNick,
                    whoMemberResolved && whoIdentityPopulated,
                    !whoIdentityPopulated
                        ? "missing-user-or-host"
                        : whoMemberResolved ? "populated" : "no-live-membership");
                if (whoMemberResolved)
                {
                    // EnrichKnownIdentity receives the user and host even when they are "*". Only
                    // the report above depends on whoIdentityPopulated.
                    EnrichKnownIdentity(whoNick, whoUser, whoHost);
                    // RPL_WHOREPLY flags: H (here) or G (gone, away), optionally followed by * for an IRC operator.
                    var wasAway = identifiedWhoMember!.IsAway;
                    // Operator status is recorded as known even when the '*' flag is absent, which
                    // means "not an operator" rather than "unknown".
                    identifiedWhoMember.IsAway = whoFlags.Contains('G');
                    identifiedWhoMember.IsIrcOperator = whoFlags.Contains('*');
                    identifiedWhoMember.IrcOperatorStatusKnown = true;
                    if (!string.IsNullOrWhiteSpace(msg.Trailing))
                    {
                        // The trailing text starts with a hop count before the real name, so only
                        // the part after the first space is stored. "0 Some Name" stores "Some
                        // Name".
                        var separator = msg.Trailing.IndexOf(' ');
                        if (separator >= 0 && separator + 1 < msg.Trailing.Length)
                        {
                            identifiedWhoMember.RealName = msg.Trailing[(separator + 1)..];
                        }
                    }
                    // UserAwayChanged fires only when the away flag actually flipped, so a
                    // repeated WHO of an unchanged member raises nothing.
                    if (wasAway != identifiedWhoMember.IsAway)
                    {
                        UserAwayChanged?.Invoke(new UserAwayChangedEventArgs { Nick = whoNick, IsAway = identifiedWhoMember.IsAway });
                    }
                }
                break;
            case "354"/*RPL_WHOSPCRPL*/:
                // Only WHOX replies whose first field after our nick is the token 927 and that
                // have at least seven parameters are parsed. Any other layout is reported as
                // "unsupported-whox-layout".
                if (msg.Parameters.Count < 7 || msg.Parameters[1] != "927")
                {
                    IalWhoRecordObserved?.Invoke(string.Empty, string.Empty, false,
                        "unsupported-whox-layout");
                }
                if (msg.Parameters.Count < 7 || msg.Parameters[1] != "927") break;
                // Fields are read by position: channel in 2, user in 3, host in 4, nick in 5,
                // flags in 6. The WHOX request must ask for them in that order.
                var whoxChannel = msg.Parameters[2];
                var whoxNick = msg.Parameters[5];
                var whoxIdentityPopulated = !string.IsNullOrWhiteSpace(msg.Parameters[3])
                    && msg.Parameters[3] != "*"
                    && !string.IsNullOrWhiteSpace(msg.Parameters[4])
                    && msg.Parameters[4] != "*";
                ChannelUser? identifiedWhoxMember = null;
                var whoxMemberResolved = TryGetChannel(whoxChannel, out var whoxChannelState)
                    && TryGetChannelUser(whoxChannelState, whoxNick, out identifiedWhoxMember);
                IalWhoRecordObserved?.Invoke(whoxChannel, whoxNick,
                    whoxMemberResolved && whoxIdentityPopulated,
                    !whoxIdentityPopulated
                        ? "missing-user-or-host"
                        : whoxMemberResolved ? "populated" : "no-live-membership");
                // Unlike 352, this path stores no real name and raises no UserAwayChanged, even
                // when the away flag changes.
                if (whoxMemberResolved)
                {
                    EnrichKnownIdentity(whoxNick, msg.Parameters[3], msg.Parameters[4]);
                    var whoxFlags = msg.Parameters[6];
                    identifiedWhoxMember!.IsAway = whoxFlags.Contains('G');
                    identifiedWhoxMember.IsIrcOperator = whoxFlags.Contains('*');
                    identifiedWhoxMember.IrcOperatorStatusKnown = true;
                }
                break;
            case "315"/*RPL_ENDOFWHO*/:
                // Only WHO runs that targeted a channel name raise ChannelWhoCompleted.
                if (msg.Parameters.Count >= 2 && IsChannelName(msg.Parameters[1]))
                {
                    ChannelWhoCompleted?.Invoke(msg.Parameters[1]);
                }
                break;
            case "303"/*RPL_ISON*/:
                // A missing or empty trailing yields an empty array, so IsonResult still fires and
                // reports nobody online.
                var ison = (msg.Trailing ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                IsonResult?.Invoke(new IsonResultEventArgs { OnlineNicks = ison });
                break;

            case "730"/*RPL_MONONLINE*/:
                if (msg.Trailing is null) break;
                // Targets are comma-separated. Each entry is cut at '!', so "nick!user@host" and
                // "nick" both give "nick".
                var onlineMonitorNicks = msg.Trailing
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(n => n.Split('!')[0]) // tolerate a nick!user@host form
                    .ToList();
                MonitorNicksOnline?.Invoke(onlineMonitorNicks);
                break;

            case "731"/*RPL_MONOFFLINE*/:
                if (msg.Trailing is null) break;
                // Offline entries are passed as they arrive, with no '!' trimming.
                var offlineMonitorNicks = msg.Trailing.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                MonitorNicksOffline?.Invoke(offlineMonitorNicks);
                break;

            case "301"/*RPL_AWAY*/:
                if (msg.Parameters.Count < 2) break;
                var awayNickname = msg.Parameters[1];
                // 301 marks the nick as away in every tracked channel where it is a member.
                foreach (var channel in Channels.Values)
                {
                    if (TryGetChannelUser(channel, awayNickname, out var channelUser))
                    {
                        channelUser.IsAway = true;
                    }
                }
                // An open WHOIS for the nick also gets the away text, which becomes empty when the
                // server sent none.
                if (_pendingWhois.TryGetValue(FoldIrcIdentifier(awayNickname), out var awayInfo))
                {
                    awayInfo.AwayMessage = msg.Trailing ?? string.Empty;
                }
                UserAwayChanged?.Invoke(new UserAwayChangedEventArgs
                {
                    Nick = awayNickname,
                    IsAway = true,
                    AwayMessage = msg.Trailing,
                });
                break;
            case "305"/*RPL_UNAWAY*/:
                IsAway = false;
                // Returning from away also clears the stored away message.
                CurrentAwayMessage = "";
                SelfAwayChanged?.Invoke(new SelfAwayChangedEventArgs { IsAway = false });
                break;
            case "306"/*RPL_NOWAWAY*/:
                // 306 sets the flag only. The away message is left as it was.
                IsAway = true;
                SelfAwayChanged?.Invoke(new SelfAwayChangedEventArgs { IsAway = true });
                break;
            case "433"/*ERR_NICKNAMEINUSE*/:
                // Before registration completes, a nick collision picks a new candidate and sends
                // it at once, with no error shown.
                if (State != ConnectionState.Connected)
                {
                    _registrationNickCollisionCount++;
                    // The alternate nick is usable only if it is non-blank after trimming and
                    // differs from the main nick under IrcEquals.
                    var configuredAltNick = Profile.AltNickname?.Trim() ?? string.Empty;
                    var altNickUsable = !string.IsNullOrWhiteSpace(configuredAltNick)
                        && !IrcEquals(configuredAltNick, Profile.Nickname);
                    // With alt "A" and main "N", collisions 1, 2 and 3 give A, A_, A__. Without a
                    // usable alt they give N_, N__, N___.
                    var registrationCandidateNick = _registrationNickCollisionCount == 1 && altNickUsable
                        ? configuredAltNick
                        : (altNickUsable ? configuredAltNick : Profile.Nickname)
                            + new string('_', Math.Max(1, _registrationNickCollisionCount - (altNickUsable ? 1 : 0)));
                    CurrentNick = registrationCandidateNick;
                    ObserveBackgroundAsync(SendAsync("NICK " + CurrentNick));
                    break;
                }
                // After registration, a 433 without the rejected nick in parameter 1 is ignored.
                if (msg.Parameters.Count <= 1) break;
                var inUse = msg.Parameters[1];
                Error?.Invoke(new ClientErrorEventArgs { Message = "Nickname " + inUse + " is already in use." });
                // A fallback recovery starts at most once per generation. It needs the rejected
                // nick to be the profile nick, a preferred-nick recovery in this generation, and
                // no channel blocking nick changes.
                if (IrcEquals(inUse, Profile.Nickname)
                    && _preferredNickRecoveryGeneration == _connectionGeneration
                    && _preferredNickRecoverFallbackGeneration != _connectionGeneration
                    && string.IsNullOrWhiteSpace(_preferredNickChangeBlockedChannel))
                {
                    // The fallback generation is recorded before the task starts, so another 433
                    // arriving meanwhile does not start a second recovery.
                    _preferredNickRecoverFallbackGeneration = _connectionGeneration;
                    ObserveBackgroundAsync(TryRecoverPreferredNickAfterGhostFailureAsync());
                }
                break;
            case "432" or "435" or "436" or "437" or "438" or "447" or "484":
                var targetParam = msg.Parameters.Count > 1 ? msg.Parameters[1] : string.Empty;
                var reason = !string.IsNullOrWhiteSpace(msg.Trailing) ? msg.Trailing : "The server did not permit this change.";
                // 484 is titled as a server restriction and 437 as nick or channel unavailable.
                // Every other numeric in this group is titled a rejected nick change.
                var title = msg.Command == "484" ? "Server restriction"
                    : msg.Command == "437" ? "Nickname or channel unavailable"
                    : "Nickname change rejected";
                var targetSuffix = string.IsNullOrWhiteSpace(targetParam) ? "" : $" ({targetParam})";
                // A 437 naming a target that starts with '#' is taken as a channel blocking our
                // nick change. Only '#' is checked here, not the CHANTYPES list.
                if (msg.Command == "437" && targetParam.StartsWith("#", StringComparison.Ordinal))
                {
                    _preferredNickChangeBlockedChannel = targetParam;
                    // The channel cycle starts only when auto-part is enabled, a nick request is
                    // pending in this generation with a name, and we are on that channel.
                    if (ShouldAutoPartForBlockedNickChanges()
                        && _pendingNickRequestGeneration == _connectionGeneration
                        && !string.IsNullOrWhiteSpace(_pendingRequestedNickname)
                        && IsOnChannel(targetParam))
                    {
                        StartBlockedNicknameChannelCycle(targetParam);
                    }
                    Error?.Invoke(new ClientErrorEventArgs
                    {
                        Message = $"Nickname change blocked by {targetParam} [IRC 437]: {reason}. "
                            + $"NickServ RELEASE cannot override a channel restriction; check the channel's modes/bans or ask a channel operator.",
                    });
                }
                else
                {
                    // Other cases read like "Nickname change rejected (x) [IRC 432]: reason", and
                    // the target suffix is left out when there is none.
                    Error?.Invoke(new ClientErrorEventArgs { Message = $"{title}{targetSuffix} [IRC {msg.Command}]: {reason}" });
                }
                break;
            case "471"/*ERR_CHANNELISFULL*/:
                // Each join failure goes to ReportJoinFailure with its numeric and a fallback
                // reason. 477 and 479 prefer the server's own text.
                ReportJoinFailure(msg, 471, "the channel is full");
                break;
            case "473"/*ERR_INVITEONLYCHAN*/:
                ReportJoinFailure(msg, 473, "the channel is invite-only");
                break;
            case "474"/*ERR_BANNEDFROMCHAN*/:
                ReportJoinFailure(msg, 474, "you are banned from the channel");
                break;
            case "475"/*ERR_BADCHANNELKEY*/:
                ReportJoinFailure(msg, 475, "the channel key/password is incorrect");
                break;
            case "476"/*ERR_BADCHANMASK / ERR_BADCHANNAME*/:
                ReportJoinFailure(msg, 476, "the channel name/mask is invalid");
                break;
            case "477"/*ERR_NEEDREGGEDNICK*/:
                ReportJoinFailure(msg, 477, !string.IsNullOrWhiteSpace(msg.Trailing) ? msg.Trailing : "you must be identified/registered to join");
                break;
            case "479"/*ERR_BADCHANNELNAME*/:
                ReportJoinFailure(msg, 479, !string.IsNullOrWhiteSpace(msg.Trailing) ? msg.Trailing : "the channel name is not permitted");
                break;
            case "404"/*ERR_CANNOTSENDTOCHAN*/:
                // A 404 without a target is ignored. A missing reason is replaced by a hint about
                // moderated channels.
                if (msg.Parameters.Count <= 1) break;
                var cantSendTarget = msg.Parameters[1];
                var cantSendReason = !string.IsNullOrEmpty(msg.Trailing) ? msg.Trailing : "you don't have permission to speak here (often means the channel is moderated, +m)";
                Error?.Invoke(new ClientErrorEventArgs { Message = $"Can't send to {cantSendTarget} - {cantSendReason}." });
                break;
            case "903"/*RPL_SASL_SUCCESS*/:
            case "904"/*ERR_SASL_FAIL*/:
            case "905"/*ERR_SASL_TOOLONG*/:
            case "906"/*ERR_SASL_ABORTED*/:
            case "907"/*ERR_SASL_ALREADY*/:
                // SASL results count only while an authentication is in flight. A late or
                // duplicate result is ignored.
                if (!_saslInFlight) break;
                _saslInFlight = false;
                // Only 903 is success. 904 to 907, including "already authenticated", are reported
                // as failures.
                var ok = msg.Command == "903";
                if (!ok) Error?.Invoke(new ClientErrorEventArgs { Message = "SASL authentication failed (" + msg.Command + ")." });
                SaslResult?.Invoke(ok);
                if (ok) _saslSucceededThisConnection = true;
                // CAP END is sent on success and on failure alike, so registration continues
                // either way.
                ObserveBackgroundAsync(SendAsync("CAP END"));
                break;
            default:
                // Raised only for live numerics that are not server-info query lines and not
                // tagged as part of a batch. 002 to 004 parse to 2 to 4 and are left out.
                if (!numericWasServerInfoQueryLine
                    && !isHistorical
                    && !msg.Tags.ContainsKey("batch")
                    && int.TryParse(msg.Command, out var unhandledNumeric)
                    && unhandledNumeric is not (>= 2 and <= 4))
                {
                    UnhandledNumeric?.Invoke(new UnhandledNumericEventArgs
                    {
                        Numeric = unhandledNumeric,
                        Message = msg,
                        ActiveServerInfoQuery = _serverInfoQueryWatchExpiry > DateTime.UtcNow ? _serverInfoQueryCommand : null,
                    });
                }
                break;
        }
    }

    /// <summary>
    /// Reads one 005 RPL_ISUPPORT line: the tokens between our nick and the closing text. A
    /// "-TOKEN" puts that setting back to its default. Raises NetworkNameDetected for NETWORK and
    /// MonitorCapabilitiesChanged for MONITOR.
    /// </summary>
    private void HandleISupport(IrcMessage msg)
    {
        // Parameter 0 is our nick and the last parameter is the closing text, so only indexes 1 to
        // Count-2 are tokens. A 005 with two parameters or fewer does nothing.
        for (var i = 1; i < msg.Parameters.Count - 1; i++)
        {
            var token = msg.Parameters[i];
            // "-KEY" and a bare "KEY" both leave value null. A set value such as "MODES=4" gives
            // key "MODES" and value "4", with the key upper-cased.
            var negated = token.StartsWith('-');
            if (negated) token = token[1..];
            var eq = token.IndexOf('=');
            var key = (eq < 0 ? token : token[..eq]).ToUpperInvariant();
            var value = negated || eq < 0 ? null : UnescapeISupportValue(token[(eq + 1)..]);
            switch (key)
            {
                case "PREFIX":
                    // "(qaohv)~&@%+": letters and symbols pair by index; an empty value means none.
                    if (value is null)
                    {
                        _prefixLetters = DefaultPrefixLetters;
                        _prefixSymbols = DefaultPrefixSymbols;
                    }
                    else if (value.Length == 0)
                    {
                        _prefixLetters = "";
                        _prefixSymbols = "";
                    }
                    else if (value.StartsWith('(') && value.IndexOf(')') is var close and > 0
                        && close - 1 == value.Length - close - 1)
                    {
                        _prefixLetters = value[1..close];
                        _prefixSymbols = value[(close + 1)..];
                    }
                    break;
                case "CHANTYPES":
                    _channelTypes = value is null
                        ? DefaultChannelTypes
                        : new string(value.Where(c => c > ' ' && c != ',' && c != ':' && !char.IsLetterOrDigit(c)).Distinct().ToArray());
                    break;
                case "STATUSMSG":
                    _statusMsgPrefixes = value ?? "";
                    break;
                case "CHANMODES":
                    // A negated or bare token restores all four default groups. Fewer than four
                    // comma groups leave the missing ones empty.
                    var groups = (value ?? $"{DefaultChanModesA},{DefaultChanModesB},{DefaultChanModesC},{DefaultChanModesD}").Split(',');
                    _chanModesA = groups.Length > 0 ? groups[0] : "";
                    _chanModesB = groups.Length > 1 ? groups[1] : "";
                    _chanModesC = groups.Length > 2 ? groups[2] : "";
                    _chanModesD = groups.Length > 3 ? groups[3] : "";
                    break;
                case "MODES":
                    // A value that is zero, negative or not numeric keeps the previous limit.
                    if (value is null) _modesPerLine = DefaultModesPerLine;
                    else if (int.TryParse(value, out var modes) && modes > 0) _modesPerLine = modes;
                    break;
                case "CASEMAPPING":
                    // The raw value, which is null for a negated or bare token, goes to
                    // NormalizeMappingName.
                    _caseMapping = IrcCaseMapping.NormalizeMappingName(value);
                    break;
                case "ELIST":
                    _extendedListOptions = value ?? "";
                    break;
                case "MONITOR":
                    // "-MONITOR" turns support off. "MONITOR" with no value turns it on without a
                    // limit, and the event fires for every MONITOR token.
                    SupportsMonitor = !negated;
                    MonitorLimit = value is not null && int.TryParse(value, out var limit) && limit > 0 ? limit : null;
                    MonitorCapabilitiesChanged?.Invoke();
                    break;
                case "NETWORK":
                    // A blank network name is stored as null and raises no event.
                    NetworkName = string.IsNullOrWhiteSpace(value) ? null : value;
                    if (NetworkName is not null) NetworkNameDetected?.Invoke(NetworkName);
                    break;
            }
        }
    }

    /// <summary>Decodes the \xHH escapes 005 values use for spaces, backslashes and '='.</summary>
    private static string UnescapeISupportValue(string value)
    {
        // Values without "\x" are returned unchanged, with no builder allocated.
        if (!value.Contains("\\x", StringComparison.Ordinal)) return value;
        var sb = new System.Text.StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            // An escape needs a backslash, 'x' and two hex digits, all inside the string. Anything
            // else, such as "\xZZ" or a cut-off "\x2", is copied literally.
            if (value[i] == '\\' && i + 3 < value.Length && value[i + 1] == 'x'
                && byte.TryParse(value.AsSpan(i + 2, 2), System.Globalization.NumberStyles.HexNumber, null, out var b))
            {
                // The parsed byte becomes one char, so "a\x20b" decodes to "a b".
                sb.Append((char)b);
                // Together with the loop's increment, this moves past all four characters of the
                // escape.
                i += 3;
            }
            else
            {
                sb.Append(value[i]);
            }
        }
        return sb.ToString();
    }
}
