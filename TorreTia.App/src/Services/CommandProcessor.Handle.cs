/*
 * Turns one line typed into a chat tab into either chat text or a slash command for the IRC
 * network behind that tab. HandleAsync first filters the input: blank lines, the VPN report tab
 * and rapid duplicates. It then sends plain and "//"-escaped text as chat, splits "/cmd rest",
 * offers timer names to the script manager and the command to plugin local commands, and finally
 * dispatches through one large switch. Most network-bound cases capture the network's live-session
 * generation and send through TryRunLiveSessionSendAsync or helpers such as
 * RunForLiveSessionAsync, SendRawForLiveSessionAsync and SendChatChunksAsync, so a reconnect
 * mid-command stops the remaining writes. Local cases touch only buffers, AppSettings and local
 * services, and unmatched names fall to script typed aliases and then an "Unknown command" error.
 */
using TorreTia.App.ViewModels;
using TorreTia.Core;
using TorreTia.PluginApi;

namespace TorreTia.App.Services;

public sealed partial class CommandProcessor
{
    /// <summary>
    /// network is the connection that owns buffer, and buffer is the tab the line was typed in;
    /// that tab receives usage errors and confirmations. Every branch returns once it has handled
    /// the input, so no line is processed by two cases.
    /// </summary>
    public async Task HandleAsync(NetworkViewModel network, BufferViewModel buffer, string input)
    {
        // Blank or whitespace-only input returns before any other check or state change. It never
        // reaches duplicate detection and never updates LastCommandBuffer.
        if (string.IsNullOrWhiteSpace(input)) return;

        // The VPN query tab is a local report window; chat text typed there
        // must never be sent to IRC.
        if (buffer.Kind == BufferKind.Query &&
            buffer.Name.Equals("VPN", StringComparison.OrdinalIgnoreCase) &&
            (!input.StartsWith('/') ||
             input.StartsWith("//", StringComparison.Ordinal) ||
             input.StartsWith("/me ", StringComparison.OrdinalIgnoreCase) ||
             input.Equals("/me", StringComparison.OrdinalIgnoreCase) ||
             input.StartsWith("/say ", StringComparison.OrdinalIgnoreCase)))
        {
            // Reached for plain text, "//" escaped text, /me and /say typed in a query tab named
            // VPN in any letter case. Other slash commands such as /vpn help fall through to
            // normal dispatch. Example: "hello" or "/me waves" in that tab prints this notice,
            // while "/whois bob" continues.
            buffer.AddLine(MessageKind.System, "", "*** VPN is a local report window, not an IRC nickname or channel. Switch to a channel to chat, or use /vpn help.");
            return;
        }

        // The duplicate filter runs after the VPN guard and before LastCommandBuffer is set, so a
        // rejected repeat changes nothing else. The notice quotes a 350 ms window, and the
        // comparison itself is done by IsRapidDuplicate.
        if (IsRapidDuplicate(network, buffer, input))
        {
            buffer.AddLine(MessageKind.System, "", "Duplicate input ignored (the identical line was submitted again within 350 ms).");
            return;
        }

        // Recorded for chat and commands alike, before dispatch. From here on it points at this
        // tab, even when the command later fails or turns out to be unknown.
        network.LastCommandBuffer = buffer;

        // Text without a leading slash is chat. In a query tab the buffer name goes through
        // ResolveDirectMessageTarget before sending, while a channel tab's name is used as is.
        // Server and other tab kinds get an error and nothing is sent.
        if (!input.StartsWith('/'))
        {
            if (buffer.Kind == BufferKind.Channel || buffer.Kind == BufferKind.Query)
            {
                var target = buffer.Kind == BufferKind.Query ? network.ResolveDirectMessageTarget(buffer.Name) : buffer.Name;
                // buffer is passed both as the origin and as the display buffer, so the echo of
                // the sent chunks appears in the same tab the text was typed in.
                await SendChatChunksAsync(network, buffer, buffer, target, input);
            }
            else
                buffer.AddLine(MessageKind.Error, "", "Not in a channel or query - use /join #channel first.");
            return;
        }

        if (network.IsRawDebugBuffer(buffer) && !input.StartsWith('/'))
        {
            buffer.AddLine(MessageKind.System, "", "This is a local raw-protocol viewer. Use /debug off to stop capturing.");
            return;
        }


        // A leading "//" escapes command parsing. One slash is dropped and the remainder is sent
        // as chat. Example: "//join #x" sends the literal text "/join #x" to the channel or query.
        if (input.StartsWith("//", StringComparison.Ordinal))
        {
            var escaped = input[1..];
            if (buffer.Kind == BufferKind.Channel || buffer.Kind == BufferKind.Query)
            {
                var target = buffer.Kind == BufferKind.Query ? network.ResolveDirectMessageTarget(buffer.Name) : buffer.Name;
                await SendChatChunksAsync(network, buffer, buffer, target, escaped);
            }
            else
                buffer.AddLine(MessageKind.Error, "", "Not in a channel or query - use /join #channel first.");
            return;
        }

        var spaceIdx = input.IndexOf(' ');
        // Splits at the first space. The command word loses its slash and is lower-cased, while
        // rest keeps its original case and spacing. Example: "/JOIN #a key" gives cmd "join" and
        // rest "#a key"; "/quit" gives cmd "quit" and rest ""; "/join  #a" gives rest " #a" with
        // its leading space.
        var cmd = (spaceIdx < 0 ? input[1..] : input[1..spaceIdx]).ToLowerInvariant();
        var rest = spaceIdx < 0 ? "" : input[(spaceIdx + 1)..];

        // Leading dots are stripped only for this timer check; the main switch below matches cmd
        // with any dots intact. "timer", "timers" and any longer word starting with "timer" go to
        // the script manager. Example: "/.timer1 ..." becomes "timer1", which the guard accepts
        // because its length 6 exceeds 5.
        switch (cmd.TrimStart('.'))
        {
            case "timer":
            case "timers":
            case string timerAlias when timerAlias.StartsWith("timer", StringComparison.Ordinal) && timerAlias.Length > "timer".Length:
                // A false return is reported as scripting being disabled. A true return with a
                // non-empty message shows that message as an error prefixed "Timer: ". A true
                // return with an empty message prints nothing.
                if (!network.ScriptManager.TryRunTimerCommand(cmd.TrimStart('.'), rest, buffer, out var timerMessage))
                    buffer.AddLine(MessageKind.Error, "", "Scripting must be enabled to use local timers.");
                else if (!string.IsNullOrWhiteSpace(timerMessage))
                    buffer.AddLine(MessageKind.Error, "", "Timer: " + timerMessage);
                return;
        }

        // Plugin local commands are consulted before the built-in switch. Whenever TryExecute
        // reports a match for a name, the built-in case of the same name is not reached. Its
        // output lines are written only to this tab as system lines, and nothing is sent to IRC
        // here.
        if (TorreTia.PluginApi.PluginLocalCommands.TryExecute(cmd, rest, out var localLines))
        {
            foreach (var localLine in localLines)
                buffer.AddLine(MessageKind.System, "", localLine);
            return;
        }

        // Dispatch on the lower-cased command word. Each case validates its own arguments, prints
        // a usage line to this tab on bad input, and returns.
        switch (cmd)
        {
            // -------------------------------------------------------------
            // IAL diagnostics and explicit WHO refresh. These are local
            // commands; WHO requests queued by them are serialized and
            // rate-limited.
            // -------------------------------------------------------------
            case "ialstats":
                {
                    // A read-only report: nothing is sent. Users missing a hostname are derived as
                    // Users minus Hostnames, both here and on the later summary line. Example: 120
                    // known users with 95 hostnames prints 25 missing.
                    var counts = network.Client.GetIalCounts();
                    buffer.AddLine(MessageKind.System, "", "[TorreTia IAL]");
                    // The network name reported by the client is preferred, and the profile name
                    // is used when it is null.
                    buffer.AddLine(MessageKind.System, "", "Network: " + (network.Client.NetworkName ?? network.Client.Profile.Name));
                    buffer.AddLine(MessageKind.System, "", $"Known users: {counts.Users} | Users with hostname: {counts.Hostnames} | Users missing hostname: {counts.Users - counts.Hostnames} | Channels tracked: {counts.Channels}");
                    var (pending, lastWho) = network.GetIalWhoDiagnostics();
                    buffer.AddLine(MessageKind.System, "", $"WHO requests pending: {pending}");
                    var who = network.GetIalWhoQueueDiagnostics();
                    buffer.AddLine(MessageKind.System, "", $"WHO channels queued: {who.Queued} | WHO channels completed: {who.Completed} | WHO channels pending: {who.Pending} | WHO channels failed: {who.Failed}");
                    // The queue diagnostics come as a tuple whose fifth and sixth elements are
                    // unnamed, so they are read by position as Item5 and Item6.
                    buffer.AddLine(MessageKind.System, "", $"WHO next channel: {who.Item5} | WHO requests currently active: {who.Item6}");
                    // A null last-WHO time prints "not yet". Otherwise the value is converted to
                    // local time and shown as hours, minutes and seconds.
                    buffer.AddLine(MessageKind.System, "", $"Last WHO population: {(lastWho is null ? "not yet" : lastWho.Value.ToLocalTime().ToString("HH:mm:ss"))}");
                    var counters = network.GetIalWhoCounters();
                    buffer.AddLine(MessageKind.System, "", $"WHO requests sent: {counters.Started} | WHO replies received: {counters.Replies} | WHO replies parsed: {counters.Parsed}");
                    buffer.AddLine(MessageKind.System, "", $"WHO records successfully populated: {counters.Stored} | WHO parsing failures: {counters.ParseFailed} | WHO requests rejected or timed out: {counters.Failures}");
                    buffer.AddLine(MessageKind.System, "", $"Users still missing hostname: {counts.Users - counts.Hostnames}");
                    // One line per tracked channel, each followed by that channel's own WHO status
                    // text from the network.
                    foreach (var (channel, users, hosts, missing) in network.Client.GetIalChannelCoverage())
                        buffer.AddLine(MessageKind.System, "", $"{channel}: {users} users, {hosts} known hosts, {missing} missing ({network.GetIalWhoStatus(channel)})");
                    return;
                }
            case "ialrefresh":
                {
                    var channel = rest.Trim();
                    // The argument must be one token with no CR, LF or NUL, and it must name a
                    // channel the client is currently on. Anything else prints usage and queues
                    // nothing. On success, the text returned by RequestIalWhoRefresh with force:
                    // true is printed verbatim.
                    if (channel.Length == 0 || channel.Contains(' ') || channel.IndexOfAny(['\r', '\n', '\0']) >= 0 ||
                        !network.Client.IsOnChannel(channel))
                    {
                        buffer.AddLine(MessageKind.Error, "", "Usage: /ialrefresh #joinedchannel");
                        return;
                    }
                    buffer.AddLine(MessageKind.System, "", $"[TorreTia IAL] {channel}: {network.RequestIalWhoRefresh(channel, force: true)} (rate-limited)");
                    return;
                }
            case "ialrefreshall":
                {
                    // Only the queued and skipped counts returned by the network are echoed; no
                    // per-channel validation happens here.
                    var (queued, skipped) = network.RequestAllIalWhoRefreshes();
                    buffer.AddLine(MessageKind.System, "", $"[TorreTia IAL] Queued {queued} channel(s) with missing hosts; skipped {skipped}. WHO requests are serial and rate-limited.");
                    return;
                }
            case "ialwhy":
            case "ialcheck":
                {
                    var nick = rest.Trim();
                    // Both aliases share the single-nickname check, and the usage line echoes
                    // whichever alias was typed.
                    if (nick.Length == 0 || nick.Contains(' ')) { buffer.AddLine(MessageKind.Error, "", $"Usage: /{cmd} nickname"); return; }
                    if (cmd == "ialwhy")
                    {
                        // ialwhy reports, per shared channel, whether ident or host is missing,
                        // along with that channel's WHO status. ialcheck below prints the stored
                        // mask instead. An empty membership list prints only the no-shared-channel
                        // notice.
                        var explanation = network.Client.GetIalMemberships(nick);
                        buffer.AddLine(MessageKind.System, "", $"[TorreTia IAL] Hostname diagnostics for {nick}");
                        if (explanation.Count == 0)
                            buffer.AddLine(MessageKind.System, "", "No current shared channel membership. TorreTia will not reuse a stale nickname identity.");
                        foreach (var item in explanation)
                        {
                            // A blank value or a literal "*" counts as missing for either part.
                            // Example: ident "bob" with host "*" prints "missing ident/host".
                            var missing = string.IsNullOrWhiteSpace(item.Ident) || item.Ident == "*" || string.IsNullOrWhiteSpace(item.Host) || item.Host == "*";
                            buffer.AddLine(MessageKind.System, "", $"{item.Channel}: {(missing ? "missing ident/host" : item.Ident + "@" + item.Host)} — {network.GetIalWhoStatus(item.Channel)}");
                        }
                        return;
                    }

                    var memberships = network.Client.GetIalMemberships(nick);
                    buffer.AddLine(MessageKind.System, "", $"[TorreTia IAL] {nick}: {memberships.Count} active channel(s)");
                    // Unlike ialwhy, only zero-length parts are replaced by "(unknown)"; a "*" is
                    // printed as stored.
                    foreach (var item in memberships)
                        buffer.AddLine(MessageKind.System, "", $"{item.Channel}: {nick}!{(item.Ident.Length > 0 ? item.Ident : "(unknown)")}@{(item.Host.Length > 0 ? item.Host : "(unknown)")}");
                    return;
                }

            case "dcc":
                {
                    // Splits into at most two parts: the subcommand, lower-cased, and the trimmed
                    // remainder. Example: "/dcc SEND bob" gives sub "send" and arg "bob".
                    var parts = rest.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    var sub = parts.Length > 0 ? parts[0].ToLowerInvariant() : "";
                    var arg = parts.Length > 1 ? parts[1].Trim() : "";
                    if (sub is "" or "help")
                    {
                        buffer.AddLine(MessageKind.System, "", "DCC commands: /dcc send <nick> | /dcc chat <nick> | /dcc security");
                        return;
                    }
                    // security takes no argument check. send and chat need exactly one token free
                    // of CR, LF, NUL and the CTCP delimiter \x01. Example: "/dcc send bob smith"
                    // fails because arg contains a space.
                    if (sub is not ("send" or "chat" or "security") || (sub != "security" && (arg.Length == 0 || arg.Contains(' ') || arg.IndexOfAny(new[] { '\r', '\n', '\0', '\x01' }) >= 0)))
                    {
                        buffer.AddLine(MessageKind.Error, "", "Usage: /dcc send <nick> | /dcc chat <nick> | /dcc security");
                        return;
                    }

                    // MainWindow owns the DCC viewmodel/request surface. Keeping
                    // this command bridged avoids exposing socket/listener state
                    // from the command processor itself.
                    if (System.Windows.Application.Current.MainWindow is TorreTia.App.Views.MainWindow windowForDcc)
                        windowForDcc.RunDccCommand(network, sub, arg);
                    else
                        buffer.AddLine(MessageKind.Error, "", "The DCC interface is not available.");
                    return;
                }

            case "debug":
                {
                    var arg = rest.Trim();
                    // With no argument only the current capture state is printed, and nothing
                    // changes.
                    if (arg.Length == 0)
                    {
                        buffer.AddLine(MessageKind.System, "", "Raw debug is " + (network.IsRawDebugEnabled ? "ON" : "OFF") + ". Usage: /debug @Debug | /debug off");
                        return;
                    }
                    // "off" and "-c" turn capture off, and "on" and "@Debug" turn it on, all
                    // compared ignoring case. Any other argument prints usage and leaves the state
                    // unchanged.
                    if (arg.Equals("off", StringComparison.OrdinalIgnoreCase) || arg.Equals("-c", StringComparison.OrdinalIgnoreCase))
                        network.SetRawDebugEnabled(false);
                    else if (arg.Equals("@Debug", StringComparison.OrdinalIgnoreCase) || arg.Equals("on", StringComparison.OrdinalIgnoreCase))
                        network.SetRawDebugEnabled(true);
                    else
                        buffer.AddLine(MessageKind.Error, "", "Usage: /debug @Debug | /debug off");
                    return;
                }

            case "server":
                {
                    // Parsing and validation are done by TryParseServerCommand, and on failure its
                    // error text is printed as is. On success the request is handed to
                    // NotificationCenter instead of being sent from here.
                    if (!TryParseServerCommand(rest, out var request, out var error))
                    {
                        buffer.AddLine(MessageKind.Error, "", error!);
                        return;
                    }

                    NotificationCenter.RequestServerCommand(network, buffer, request);
                    return;
                }

            case "join":
            case "j":
                {
                    // At most two parts: the channel, and an optional key made of the rest of the
                    // line. Example: "/join #a secret" normalizes "#a" and uses key "secret"; a
                    // bare "/join" prints usage.
                    var parts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0)
                    { buffer.AddLine(MessageKind.Error, "", "Usage: /join channel [key]"); return; }
                    var channelName = NormalizeChannelName(network.Client, parts[0]);
                    var joinKey = parts.Length > 1 ? parts[1] : null;
                    // The key, null included, is recorded on the network before the JOIN is
                    // attempted. It is therefore stored even when the live-session send does not
                    // go out.
                    network.RememberJoinKey(channelName, joinKey);
                    await RunForLiveSessionAsync(network, buffer, cmd, () =>
                        network.Client.JoinAsync(channelName, joinKey));
                    return;
                }

            case "part":
            case "leave":
                {
                    // Any non-empty rest, spaces included, is normalized as the channel. With no
                    // argument the current tab's name is parted, whatever kind of tab it is.
                    var target = rest.Length > 0 ? NormalizeChannelName(network.Client, rest) : buffer.Name;
                    await RunForLiveSessionAsync(network, buffer, cmd, () =>
                        network.Client.PartAsync(target));
                    return;
                }

            case "msg":
                {
                    // The first word may carry a host suffix. The tab is named from
                    // StripHostSuffix, while the send target is resolved from the unstripped word.
                    // parts[1] is everything after the first word, with its spaces intact.
                    var parts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                    { buffer.AddLine(MessageKind.Error, "", "Usage: /msg <nick> <text>"); return; }
                    var displayName = NetworkViewModel.StripHostSuffix(parts[0]);
                    var qBuf = network.GetOrCreateBuffer(displayName, BufferKind.Query);

                    // Load persisted private-message history asynchronously.
                    if (qBuf.Messages.Count == 0)
                        TaskReliability.Observe(QueryHistoryRestoreService.RestoreRecentAsync(qBuf, 400), "PM local-history restore");
                    // For an empty tab, the history restore of up to 400 lines is started without
                    // being awaited, so the send below can run while it is still loading. Its task
                    // is handed to TaskReliability.Observe under a label. qBuf receives the echo
                    // and buffer stays the origin for errors.
                    var msgTarget = network.ResolveDirectMessageTarget(parts[0]);
                    await SendChatChunksAsync(network, buffer, qBuf, msgTarget, parts[1]);
                    return;
                }

            case "query":
                {
                    var parts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0)
                    { buffer.AddLine(MessageKind.Error, "", "Usage: /query <nick> [text]"); return; }
                    var name = NetworkViewModel.StripHostSuffix(parts[0]);
                    var qBuf = network.GetOrCreateBuffer(name, BufferKind.Query);
                    // /query requests a restore every time, even when the tab already holds
                    // messages, unlike /msg, which restores only into an empty tab.
                    TaskReliability.Observe(QueryHistoryRestoreService.RestoreRecentAsync(qBuf, 400), "PM local-history restore");

                    // Open and select the PM tab without a transport send.
                    NotificationCenter.RequestActivation(qBuf);
                    // Text after the nickname is sent only after the tab activation request. A
                    // bare "/query bob" opens the tab and sends nothing.
                    if (parts.Length > 1)
                    {
                        var queryTarget = network.ResolveDirectMessageTarget(parts[0]);
                        await SendChatChunksAsync(network, buffer, qBuf, queryTarget, parts[1]);
                    }
                    return;
                }

            case "me":
                // /me uses the tab name directly as the target, without the
                // ResolveDirectMessageTarget step that plain query chat uses. An empty rest is
                // passed through to SendChatChunksAsync.
                if (buffer.Kind != BufferKind.Channel && buffer.Kind != BufferKind.Query)
                { buffer.AddLine(MessageKind.Error, "", "Not in a channel or query."); return; }
                await SendChatChunksAsync(network, buffer, buffer, buffer.Name, rest, action: true);
                return;

            case "nick":
                // The whole rest, spaces included, is passed as the new nickname.
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", "Usage: /nick <newnick>"); return; }
                await RunForLiveSessionAsync(network, buffer, cmd, () => network.Client.ChangeNickAsync(rest));
                return;

            case "topic":
                {
                    var rawTopic = rest.Trim();
                    // Defaults to the current channel. In other tab kinds it stays null unless the
                    // first word is a channel name.
                    string? topicChannel = buffer.Kind == BufferKind.Channel ? buffer.Name : null;
                    string? newTopic = null;

                    if (rawTopic.Length > 0)
                    {
                        var topicParts = rawTopic.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                        // If the first word is a channel name, it becomes the target and any
                        // remainder becomes the new topic. Otherwise the whole argument is the
                        // topic for the current channel. Examples: "/topic #a" queries #a, "/topic
                        // #a new text" sets it, and "/topic hello there" in #b sets #b's topic.
                        if (topicParts.Length > 0 && network.Client.IsChannelName(topicParts[0]))
                        {
                            topicChannel = topicParts[0];
                            if (topicParts.Length > 1)
                                newTopic = topicParts[1];
                        }
                        else if (topicChannel != null)
                        {
                            newTopic = rawTopic;
                        }
                    }

                    if (topicChannel == null)
                    {
                        buffer.AddLine(MessageKind.Error, "", "Usage: /topic [#channel] [new topic] - or run it while a channel is active.");
                        return;
                    }

                    // With no new topic a bare TOPIC is sent, which asks the server for the
                    // current one. A new topic goes out as the trailing parameter after " :", so
                    // its spaces survive.
                    await SendRawForLiveSessionAsync(network, buffer, newTopic is null
                        ? $"TOPIC {topicChannel}"
                        : $"TOPIC {topicChannel} :{newTopic}", cmd);
                    return;
                }

            case "names":
                {
                    var channelName = rest.Trim();
                    // With no argument, a channel tab supplies its own name. The resulting name
                    // must pass IsChannelName or usage is shown.
                    if (channelName.Length == 0 && buffer.Kind == BufferKind.Channel)
                        channelName = buffer.Name;

                    if (channelName.Length == 0 || !network.Client.IsChannelName(channelName))
                    { buffer.AddLine(MessageKind.Error, "", "Usage: /names <#channel> - or run with no argument while a channel is active."); return; }

                    var client = network.Client;
                    // The generation is captured before anything is subscribed, and it is checked
                    // together with tab ownership. Nothing is subscribed or sent for a session or
                    // tab that is already gone, and the error is written only if the tab is still
                    // owned.
                    var namesSessionGeneration = network.CaptureLiveSessionGeneration();
                    if (!network.IsLiveSessionCurrent(namesSessionGeneration) || !network.OwnsLiveBuffer(buffer))
                    {
                        if (network.OwnsLiveBuffer(buffer))
                            buffer.AddLine(MessageKind.Error, "", "/names was not sent because the IRC session or conversation is no longer active.");
                        return;
                    }

                    // requestFinished is the one-shot latch shared by the three ways this request
                    // can end: a matching NamesEnd, a disconnect, or the timeout.
                    // Interlocked.Exchange lets only the first of them proceed; later callers read
                    // 1 and return.
                    int requestFinished = 0;
                    var namesTimeoutCts = new CancellationTokenSource();
                    void CleanupNamesRequest()
                    {
                        if (Interlocked.Exchange(ref requestFinished, 1) != 0) return;
                        // Cancelling stops the pending Task.Delay, so the timeout path ends
                        // through OperationCanceledException without printing anything. Exceptions
                        // from Cancel are swallowed.
                        try { namesTimeoutCts.Cancel(); } catch { }
                        client.NamesEnd -= OnNamesEnd;
                        client.StateChanged -= OnStateChanged;
                    }
                    void OnNamesEnd(string ch)
                    {
                        // End-of-names events for other channels are ignored. The comparison
                        // ignores case, so "#Chan" ends a request made for "#chan".
                        if (!ch.Equals(channelName, StringComparison.OrdinalIgnoreCase)) return;
                        CleanupNamesRequest();
                    }
                    void OnStateChanged(ConnectionState state)
                    {
                        if (state == ConnectionState.Disconnected)
                            CleanupNamesRequest();
                    }

                    // The handlers are attached before the NAMES request is sent, so they are
                    // already in place when the command is written.
                    client.NamesEnd += OnNamesEnd;
                    client.StateChanged += OnStateChanged;
                    // The timeout task is started without being awaited and handed to
                    // TaskReliability.Observe with a label naming the channel. It waits
                    // NamesReplyTimeoutMs, and if it wins the latch it unsubscribes and prints a
                    // timeout notice to the tab if still owned.
                    TaskReliability.Observe(CleanupAfterTimeoutAsync(), "NAMES timeout cleanup for " + channelName);
                    async Task CleanupAfterTimeoutAsync()
                    {
                        try
                        {
                            await Task.Delay(NamesReplyTimeoutMs, namesTimeoutCts.Token);
                            // Uses the same latch as CleanupNamesRequest, so if NamesEnd or a
                            // disconnect already ran, the timeout does nothing. It unsubscribes
                            // itself instead of calling CleanupNamesRequest, because the delay has
                            // already elapsed and there is nothing left to cancel.
                            if (Interlocked.Exchange(ref requestFinished, 1) != 0) return;
                            client.NamesEnd -= OnNamesEnd;
                            client.StateChanged -= OnStateChanged;
                            if (network.OwnsLiveBuffer(buffer))
                                buffer.AddLine(MessageKind.System, "", $"*** NAMES request for {channelName} timed out");
                        }
                        catch (OperationCanceledException) { }
                    }

                    try
                    {
                        // A false return means the send was declined for this generation, so the
                        // handlers and timer are torn down at once. An exception also triggers
                        // cleanup and is then rethrown to the caller.
                        if (!await network.TryRunLiveSessionSendAsync(namesSessionGeneration, () => client.RequestNamesAsync(channelName)))
                            CleanupNamesRequest();
                    }
                    catch
                    {
                        CleanupNamesRequest();
                        throw;
                    }
                    return;
                }

            case "mode":
                {
                    // If the first word does not start with + or -, it is the target and the
                    // remainder holds the modes. Otherwise the current channel or query is the
                    // target and the whole argument holds the modes. Examples: "/mode #a +k key"
                    // targets #a, "+m" in #b gives "MODE #b +m", and a bare "/mode" in #b gives
                    // "MODE #b".
                    var modeParts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    string target;
                    string modeRest;
                    if (modeParts.Length > 0 && modeParts[0].Length > 0 &&
                        (modeParts[0][0] != '+' && modeParts[0][0] != '-'))
                    {
                        target = modeParts[0];
                        modeRest = modeParts.Length > 1 ? modeParts[1] : "";
                    }
                    else if (buffer.Kind is BufferKind.Channel or BufferKind.Query)
                    {
                        target = buffer.Name;
                        modeRest = rest;
                    }
                    else
                    {
                        buffer.AddLine(MessageKind.Error, "", "Usage: /mode [target] [+/-modes] [params]");
                        return;
                    }

                    // Only bare list queries register the tab for list replies, and only on a
                    // channel target, before the MODE is sent. The whole trimmed string must equal
                    // one of the six patterns, compared case-sensitively, so "+b mask" sets a ban
                    // without registering.
                    var listMode = modeRest.Trim() switch
                    {
                        "b" or "+b" => "ban",
                        "e" or "+e" => "except",
                        "I" or "+I" => "invex",
                        _ => null
                    };
                    if (listMode is not null &&
                        network.Client.IsChannelName(target))
                        network.RegisterManualChannelListRequest(target, listMode, buffer);

                    await SendRawForLiveSessionAsync(network, buffer,
                        modeRest.Length == 0 ? $"MODE {target}" : $"MODE {target} {modeRest}", cmd);
                    return;
                }

            case "umode":
                {
                    // The modes apply to the nickname current at the time of the command. The
                    // local notice is printed after the send call returns, whatever its outcome,
                    // and only says that a reply is awaited.
                    var nick = network.Client.CurrentNick;
                    await SendRawForLiveSessionAsync(network, buffer,
                        rest.Length == 0 ? $"MODE {nick}" : $"MODE {nick} {rest}", cmd);
                    buffer.AddLine(MessageKind.System, "", rest.Length != 0 ? $"*** Requested user modes {rest} for {nick}; awaiting server confirmation." : $"*** Requested current user modes for {nick}; awaiting server reply.");
                    return;
                }

            case "op":
                // The six op, voice and halfop cases differ only in the mode letter and its sign.
                // rest is passed to ApplyChannelModesAsync unparsed.
                await ApplyChannelModesAsync(network, buffer, cmd, 'o', true, rest);
                return;
            case "deop":
                await ApplyChannelModesAsync(network, buffer, cmd, 'o', false, rest);
                return;
            case "voice":
                await ApplyChannelModesAsync(network, buffer, cmd, 'v', true, rest);
                return;
            case "devoice":
                await ApplyChannelModesAsync(network, buffer, cmd, 'v', false, rest);
                return;
            case "halfop":
                await ApplyChannelModesAsync(network, buffer, cmd, 'h', true, rest);
                return;
            case "dehalfop":
                await ApplyChannelModesAsync(network, buffer, cmd, 'h', false, rest);
                return;

            case "cycle":
            case "hop":
            case "rejoin":
                {
                    // An argument is normalized as the channel; with none, only a channel tab
                    // supplies one, otherwise usage is shown. The saved join key is read before
                    // parting so the rejoin can reuse it.
                    var cycleChannel = rest.Length > 0 ? NormalizeChannelName(network.Client, rest) :
                        (buffer.Kind == BufferKind.Channel ? buffer.Name : null);
                    if (cycleChannel == null)
                    { buffer.AddLine(MessageKind.Error, "", $"Usage: /{cmd} [#channel]"); return; }
                    // MarkHopping is set before the PART, and every failure path below calls
                    // CancelHopping, including an exception, which is then rethrown. Both sends
                    // are bound to the same captured generation, so a reconnect between PART and
                    // JOIN stops the hop instead of joining on the new session.
                    network.MarkHopping(cycleChannel);
                    var cycleKey = network.GetPreferredJoinKey(cycleChannel);
                    var cycleSessionGeneration = network.CaptureLiveSessionGeneration();
                    try
                    {
                        if (!await network.TryRunLiveSessionSendAsync(cycleSessionGeneration, () =>
                               network.Client.PartAsync(cycleChannel, "Hopping")))
                        {
                            network.CancelHopping(cycleChannel);
                            if (network.OwnsLiveBuffer(buffer))
                                buffer.AddLine(MessageKind.Error, "", "Hop stopped because the IRC session changed before PART completed.");
                            return;
                        }
                        // This second check covers a session change after PART was accepted but
                        // before JOIN is attempted.
                        if (!network.IsLiveSessionCurrent(cycleSessionGeneration))
                        {
                            network.CancelHopping(cycleChannel);
                            if (network.OwnsLiveBuffer(buffer))
                                buffer.AddLine(MessageKind.Error, "", "Hop stopped because the IRC session changed after PART.");
                            return;
                        }
                        // The key is recorded again before JOIN; when no key was saved, a null key
                        // is recorded.
                        network.RememberJoinKey(cycleChannel, cycleKey);
                        if (!await network.TryRunLiveSessionSendAsync(cycleSessionGeneration, () =>
                               network.Client.JoinAsync(cycleChannel, cycleKey)))
                        {
                            network.CancelHopping(cycleChannel);
                            if (network.OwnsLiveBuffer(buffer))
                                buffer.AddLine(MessageKind.Error, "", "Hop stopped because the IRC session changed before JOIN completed.");
                        }
                    }
                    catch
                    {
                        network.CancelHopping(cycleChannel);
                        throw;
                    }
                    return;
                }

            case "kick":
                {
                    if (rest.Length == 0)
                    { buffer.AddLine(MessageKind.Error, "", "Usage: /kick [#channel] <nick> [reason]"); return; }
                    // firstArg is everything before the first space. If it is a channel name, the
                    // next word is the nick and the rest is the reason; otherwise the current
                    // channel tab is used and firstArg is the nick. Examples: "/kick #a bob go
                    // away" gives #a, bob and "go away"; "/kick bob bye" in #c gives #c, bob and
                    // "bye".
                    var reasonIdx = rest.IndexOf(' ');
                    var firstArg = reasonIdx < 0 ? rest : rest[..reasonIdx];
                    var afterFirst = reasonIdx < 0 ? "" : rest[(reasonIdx + 1)..];
                    string kickChannel;
                    string kickNick;
                    string? kickReason;
                    if (firstArg.Length > 0 && network.Client.IsChannelName(firstArg))
                    {
                        // Separate the target nick from the optional free-form
                        // reason, producing `KICK #channel Nick :reason`.
                        var reasonSeparator = afterFirst.IndexOf(' ');
                        kickChannel = firstArg;
                        kickNick = reasonSeparator < 0 ? afterFirst : afterFirst[..reasonSeparator];
                        kickReason = reasonSeparator < 0 ? null : afterFirst[(reasonSeparator + 1)..];
                        // "/kick #a" alone leaves an empty nick and prints usage.
                        if (kickNick.Length == 0)
                        { buffer.AddLine(MessageKind.Error, "", "Usage: /kick [#channel] <nick> [reason]"); return; }
                    }
                    else if (buffer.Kind == BufferKind.Channel)
                    {
                        kickChannel = buffer.Name;
                        kickNick = firstArg;
                        kickReason = string.IsNullOrEmpty(afterFirst) ? null : afterFirst;
                    }
                    else
                    { buffer.AddLine(MessageKind.Error, "", "Not in a channel - specify one: /kick #channel <nick> [reason]"); return; }

                    await RunForLiveSessionAsync(network, buffer, cmd, () =>
                        network.Client.KickAsync(kickChannel, kickNick, kickReason));
                    return;
                }

            case "ban":
            case "unban":
                {
                    if (rest.Length == 0)
                    { buffer.AddLine(MessageKind.Error, "", $"Usage: /{cmd} [#channel] <nick or mask>"); return; }
                    // Uses the same channel-or-current-tab choice as /kick. After a channel
                    // argument, the remainder is the nick or mask.
                    var parts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    string banChannel; string msg;
                    if (parts[0].Length > 0 && network.Client.IsChannelName(parts[0]))
                    {
                        if (parts.Length < 2)
                        { buffer.AddLine(MessageKind.Error, "", $"Usage: /{cmd} [#channel] <nick or mask>"); return; }
                        banChannel = parts[0]; msg = parts[1];
                    }
                    else if (buffer.Kind == BufferKind.Channel)
                    { banChannel = buffer.Name; msg = rest; }
                    else
                    { buffer.AddLine(MessageKind.Error, "", $"Not in a channel - specify one: /{cmd} #channel <mask>"); return; }

                    // A bare nick is widened to a full mask by appending "!*@*", while anything
                    // containing ! or @ is used as typed. Example: "bob" becomes "bob!*@*" and
                    // "*@host" stays "*@host".
                    var mask = msg.Contains('!') || msg.Contains('@') ? msg : msg + "!*@*";
                    if (cmd == "ban")
                        await RunForLiveSessionAsync(network, buffer, cmd, () => network.Client.BanAsync(banChannel, mask));
                    else
                        await RunForLiveSessionAsync(network, buffer, cmd, () => network.Client.UnbanAsync(banChannel, mask));
                    return;
                }

            case "who":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", "Usage: /who <nick, channel, or mask>"); return; }
                // The argument is trimmed and passed to RunWhoAsync whole.
                await network.RunWhoAsync(rest.Trim(), buffer);
                return;

            case "rwho":
                // Gated on the network's SupportsBahamutRwho flag before any argument is looked
                // at.
                if (!network.SupportsBahamutRwho)
                { buffer.AddLine(MessageKind.Error, "", "/rwho is available only on Bahamut-based IRC networks (including DALnet)."); return; }
                if (rest.Length == 0)
                {
                    // With no arguments, offer the composition helper as an
                    // optional aid; manual typing remains unchanged.
                    var helper = new TorreTia.App.Views.RwhoHelperWindow();
                    // The helper's owner is set only when the main window is visible. ShowDialog
                    // holds this handler until the helper closes, and only a true result with
                    // non-blank arguments runs the query.
                    var helperOwner = System.Windows.Application.Current?.MainWindow;
                    if (helperOwner?.IsVisible == true)
                        helper.Owner = helperOwner;

                    var helperResult = helper.ShowDialog();
                    if (helperResult == true && !string.IsNullOrWhiteSpace(helper.RwhoArguments))
                        await network.RunRwhoAsync(helper.RwhoArguments, buffer);
                    return;
                }
                await network.RunRwhoAsync(rest.Trim(), buffer);
                return;

            case "whois":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", "Usage: /whois <nick> or /whois <target> <nick>"); return; }
                {
                    // WhoisCommandParser chooses between the one-nick and target-plus-nick forms.
                    // A false result, or a true one with a null result, prints usage. /ewhois
                    // below differs only by passing true as the third argument and always true as
                    // the fourth, which /whois takes from the parser's ForceIdleSyntax.
                    if (!WhoisCommandParser.TryParse(rest, out var whois) || whois is null)
                    {
                        buffer.AddLine(MessageKind.Error, "", "Usage: /whois <nick> or /whois <target> <nick>");
                        return;
                    }
                    network.WhoisAgain(whois.Nick, buffer, false, whois.ForceIdleSyntax, whois.ExplicitWhoisTarget);
                }
                return;

            case "ewhois":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", "Usage: /ewhois <nick> or /ewhois <target> <nick>"); return; }
                {
                    if (!WhoisCommandParser.TryParse(rest, out var whois) || whois is null)
                    {
                        buffer.AddLine(MessageKind.Error, "", "Usage: /ewhois <nick> or /ewhois <target> <nick>");
                        return;
                    }
                    network.WhoisAgain(whois.Nick, buffer, true, true, whois.ExplicitWhoisTarget);
                }
                return;

            case "whowas":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", "Usage: /whowas <nick>"); return; }
                // The nickname is trimmed and passed to RunWhowasAsync whole.
                await network.RunWhowasAsync(rest.Trim(), buffer);
                return;

            // -------------------------------------------------------------
            // Services commands. /identify builds the network's services
            // convention; the others relay text to the named service.
            // -------------------------------------------------------------
            case "identify":
                {
                    // A null convention means services are turned off for this network, and
                    // nothing is sent.
                    var idConvention = network.EffectiveServicesConvention();
                    if (idConvention is null)
                    {
                        buffer.AddLine(MessageKind.Error, "", "Services are turned off for this network (Server -> Edit Current Network... -> Services).");
                        return;
                    }
                    // A typed password takes precedence over the saved one, and the whole rest,
                    // spaces included, is used as the password.
                    var password = rest.Length > 0 ? rest : network.Profile.ServicesPassword;
                    if (string.IsNullOrEmpty(password))
                    {
                        buffer.AddLine(MessageKind.Error, "", "Usage: /identify <password> - or save one under Server -> Edit Current Network... -> Services to identify with no argument.");
                        return;
                    }

                    // The profile's services account is used when set; otherwise the nickname
                    // current at this moment.
                    var account = string.IsNullOrWhiteSpace(network.Profile.ServicesAccount)
                        ? network.Client.CurrentNick
                        : network.Profile.ServicesAccount;
                    // Both the command text and the target nick come from the convention. It is
                    // sent as a PRIVMSG bound to the captured generation, and the error appears
                    // only if the send is declined while the tab is still owned. No line written
                    // here contains the password.
                    var command = NetworkServicesCatalog.BuildCommand(idConvention, account, password);
                    var target = network.ResolveServicesTarget(idConvention.ServicesNick);
                    var sessionGeneration = network.CaptureLiveSessionGeneration();
                    if (!await network.TryRunLiveSessionSendAsync(sessionGeneration, () => network.Client.PrivmsgAsync(target, command)) &&
                        network.OwnsLiveBuffer(buffer))
                    {
                        buffer.AddLine(MessageKind.Error, "", "/identify was not sent because the IRC session changed. Try again on the current connection.");
                    }
                    return;
                }

            case "ns":
            case "nickserv":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", $"Usage: /{cmd} <message>"); return; }
                // The DALnet test is a case-insensitive substring match on the server-reported
                // network name, falling back to the profile name and then to an empty string. On a
                // match, the text goes through the client's NickServ command path; every other
                // network uses the generic SendToServiceAsync relay.
                if ((network.Client.NetworkName ?? network.Profile.Name ?? string.Empty)
                    .Contains("DALnet", StringComparison.OrdinalIgnoreCase))
                {
                    var sessionGeneration = network.CaptureLiveSessionGeneration();
                    if (!await network.TryRunLiveSessionSendAsync(sessionGeneration, () =>
                           network.Client.SendNickServCommandAsync(rest)) && network.OwnsLiveBuffer(buffer))
                        buffer.AddLine(MessageKind.Error, "", "/nickserv was not sent because the IRC session changed. Try again on the current connection.");
                    return;
                }
                await SendToServiceAsync(network, buffer, "NickServ", rest);
                return;

            case "cs":
            case "chanserv":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", $"Usage: /{cmd} <message>"); return; }
                // ChanServ, MemoServ, HostServ, BotServ and OperServ all relay rest through
                // SendToServiceAsync with a fixed service nick, after the same empty-argument
                // check.
                await SendToServiceAsync(network, buffer, "ChanServ", rest);
                return;

            case "ms":
            case "memoserv":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", $"Usage: /{cmd} <message>"); return; }
                await SendToServiceAsync(network, buffer, "MemoServ", rest);
                return;

            case "hs":
            case "hostserv":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", $"Usage: /{cmd} <message>"); return; }
                await SendToServiceAsync(network, buffer, "HostServ", rest);
                return;

            case "bs":
            case "botserv":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", $"Usage: /{cmd} <message>"); return; }
                await SendToServiceAsync(network, buffer, "BotServ", rest);
                return;

            case "os":
            case "operserv":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", $"Usage: /{cmd} <message>"); return; }
                await SendToServiceAsync(network, buffer, "OperServ", rest);
                return;

            case "notice":
                {
                    // Target and message are split at the first space. TrySplitNotice validates
                    // the pair and breaks the message into sendable chunks, or returns an error
                    // text that is printed.
                    var parts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                    { buffer.AddLine(MessageKind.Error, "", "Usage: /notice <target> <message>"); return; }

                    if (!IrcClient.TrySplitNotice(parts[0], parts[1], out var noticeChunks, out var noticeValidationError))
                    {
                        buffer.AddLine(MessageKind.Error, "", noticeValidationError!);
                        return;
                    }

                    // Before its send, each chunk re-checks the generation and tab ownership and
                    // is recorded with RememberOutgoingNotice. The local echo line comes only
                    // after a chunk is accepted, so a stopped send shows only the chunks that were
                    // accepted.
                    var noticeGeneration = network.CaptureLiveSessionGeneration();
                    foreach (var chunk in noticeChunks)
                    {
                        if (!network.IsLiveSessionCurrent(noticeGeneration) || !network.OwnsLiveBuffer(buffer))
                            break;

                        network.RememberOutgoingNotice(parts[0], chunk);
                        var accepted = await network.TryRunLiveSessionSendAsync(noticeGeneration, () =>
                            network.Client.NoticeAsync(parts[0], chunk));
                        // Do not continue if the live session declined a chunk.
                        if (!accepted || !network.OwnsLiveBuffer(buffer))
                            break;

                        buffer.AddLine(MessageKind.Notice, network.Client.CurrentNick,
                            $"-> {parts[0]}: {chunk}");
                    }
                    return;
                }

            case "invite":
                {
                    var parts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    // Without a channel argument, the current channel tab supplies it; outside a
                    // channel tab, an error is shown. The channel is normalized but the nickname
                    // is not.
                    if (parts.Length == 0)
                    { buffer.AddLine(MessageKind.Error, "", "Usage: /invite <nick> [#channel]"); return; }
                    if (parts.Length < 2 && buffer.Kind != BufferKind.Channel)
                    { buffer.AddLine(MessageKind.Error, "", "Not in a channel - specify one: /invite <nick> #channel"); return; }
                    var inviteChannel = parts.Length > 1 ? NormalizeChannelName(network.Client, parts[1]) : buffer.Name;
                    await RunForLiveSessionAsync(network, buffer, cmd, () => network.Client.InviteAsync(parts[0], inviteChannel));
                    return;
                }

            case "ctcp":
                {
                    // Up to three parts: the target, the CTCP command upper-cased, and optional
                    // arguments holding the rest. Example: "/ctcp bob ping 123" requests PING with
                    // "123".
                    var parts = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                    { buffer.AddLine(MessageKind.Error, "", "Usage: /ctcp <nick> <command> [args]"); return; }
                    network.SendCtcpRequest(parts[0], parts[1].ToUpperInvariant(), buffer,
                        parts.Length > 2 ? parts[2] : null);
                    return;
                }
            case "ping":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", "Usage: /ping <nick>"); return; }
                // /ping goes through SendCtcpRequest with this tab, like /ctcp. /time and /version
                // instead call CtcpRequestAsync through RunForLiveSessionAsync.
                network.SendCtcpRequest(rest.Trim(), "PING", buffer);
                return;
            case "time":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", "Usage: /time <nick>"); return; }
                await RunForLiveSessionAsync(network, buffer, cmd, () => network.Client.CtcpRequestAsync(rest.Trim(), "TIME"));
                return;
            case "version":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", "Usage: /version <nick>"); return; }
                await RunForLiveSessionAsync(network, buffer, cmd, () => network.Client.CtcpRequestAsync(rest.Trim(), "VERSION"));
                return;

            case "oper":
                {
                    var operArgs = rest.Trim();
                    var operName = "";
                    var operPassword = "";

                    // Bare /OPER uses the connection's saved credentials rather
                    // than the globally selected identity.
                    var operSep = operArgs.IndexOfAny([' ', '\t']);
                    // Three forms are handled. A bare /oper uses the saved name and password. A
                    // name alone reuses the saved password only if it equals the saved name
                    // ignoring case. A name plus password uses the typed password, skipping the
                    // spaces or tabs between them. Example: "/oper admin  pass word" gives name
                    // "admin" and password "pass word".
                    if (operArgs.Length == 0)
                    {
                        operName = network.Profile.OperName;
                        operPassword = network.Profile.OperPassword;
                    }
                    else if (operSep < 0)
                    {
                        operName = operArgs;
                        if (string.Equals(operName, network.Profile.OperName, StringComparison.OrdinalIgnoreCase))
                            operPassword = network.Profile.OperPassword;
                    }
                    else
                    {
                        operName = operArgs[..operSep];
                        var passwordStart = operSep;
                        while (passwordStart < operArgs.Length && (operArgs[passwordStart] == ' ' || operArgs[passwordStart] == '\t'))
                            passwordStart++;
                        if (passwordStart < operArgs.Length)
                            operPassword = operArgs[passwordStart..];
                        else if (string.Equals(operName, network.Profile.OperName, StringComparison.OrdinalIgnoreCase))
                            operPassword = network.Profile.OperPassword;
                    }

                    // An empty name or password after this resolution prints the credentials
                    // error, and nothing is sent.
                    if (string.IsNullOrWhiteSpace(operName) || string.IsNullOrEmpty(operPassword))
                    {
                        buffer.AddLine(MessageKind.Error, "", "No matching saved IRC operator credentials on this connection. Configure Server > Edit Current Network > Oper, or use /oper <name> <password>.");
                        return;
                    }

                    // Whitespace in the name, or CR or LF in either value, is refused before any
                    // send.
                    if (operName.Any(char.IsWhiteSpace) || operName.Contains('\r') || operName.Contains('\n') || operPassword.Contains('\r') || operPassword.Contains('\n'))
                    {
                        buffer.AddLine(MessageKind.Error, "", "Invalid IRC operator credentials: newlines are not permitted.");
                        return;
                    }

                    // Bind this command to the IRC session after arguments are
                    // parsed.
                    var operSessionGeneration = network.CaptureLiveSessionGeneration();
                    // The generation is captured only after parsing and checked together with tab
                    // ownership before anything is written.
                    if (!network.IsLiveSessionCurrent(operSessionGeneration) || !network.OwnsLiveBuffer(buffer))
                    {
                        buffer.AddLine(MessageKind.Error, "", "/oper was not sent because the IRC session or conversation is no longer active.");
                        return;
                    }

                    // The send is skipped only when the client both reports operator status and
                    // has that status verified.
                    if (network.Client.IsOper && network.Client.IsOperStatusVerified)
                    {
                        buffer.AddLine(MessageKind.System, "", "IRC operator status is already confirmed (+o); no additional /OPER request sent.");
                        return;
                    }

                    if (!await network.TryRunLiveSessionSendAsync(operSessionGeneration, () => network.Client.OperAsync(operName, operPassword)))
                    {
                        buffer.AddLine(MessageKind.Error, "", "/oper was not sent because the IRC connection changed before the command could be written.");
                        return;
                    }

                    // No immediate confirmation exists. TorreTia must wait for the
                    // server's numeric replies before claiming success, and the
                    // password is never displayed.
                    buffer.AddLine(MessageKind.System, "", "IRC operator authentication requested using saved or supplied credentials (password hidden); awaiting server confirmation.");
                    return;
                }

            case "kill":
                {
                    var parts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0)
                    { buffer.AddLine(MessageKind.Error, "", "Usage: /kill <nick> [reason]"); return; }
                    // The default reason is "Killed" when none is typed; otherwise the reason is
                    // everything after the nick. This and the operator cases below go through
                    // RunTypedOperActionAsync with the command name.
                    var killReason = parts.Length > 1 ? parts[1] : "Killed";
                    await RunTypedOperActionAsync(network, buffer, cmd, () => network.Client.KillAsync(parts[0], killReason));
                    return;
                }

            case "kline":
            case "gline":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", $"Usage: /{cmd} <arguments your ircd expects - syntax varies by server software, e.g. <mask> [duration] :<reason>>"); return; }
                // rest is passed unparsed, since the usage text notes that syntax varies by server
                // software.
                await RunTypedOperActionAsync(network, buffer, cmd, () => network.Client.RunOperCommandAsync(cmd, rest));
                return;

            case "unkline":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", "Usage: /unkline <nick or user@hostmask>"); return; }
                await RunTypedOperActionAsync(network, buffer, cmd, () => network.Client.RunOperCommandAsync("unkline", rest));
                return;

            case "check":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", "Usage: /check nick <nick>  (or /check <arguments supported by the server>)"); return; }
                await RunTypedOperActionAsync(network, buffer, cmd, () => network.Client.CheckUserAsync(rest));
                return;

            case "sajoin":
                {
                    var parts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                    { buffer.AddLine(MessageKind.Error, "", "Usage: /sajoin <nick> <#channel>"); return; }
                    // The nick and channel are split at the first space, so anything after the
                    // nick is passed as the channel argument.
                    await RunTypedOperActionAsync(network, buffer, cmd, () => network.Client.SaJoinAsync(parts[0], parts[1]));
                    return;
                }

            case "sapart":
                {
                    // Split into three so that a reason may contain spaces, while nick and channel
                    // are single words.
                    var parts = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                    { buffer.AddLine(MessageKind.Error, "", "Usage: /sapart <nick> <#channel> [reason]"); return; }
                    // Nick, then channel, then an optional reason of null when none was typed.
                    await RunTypedOperActionAsync(network, buffer, cmd, () => network.Client.SaPartAsync(parts[0], parts[1], parts.Length > 2 ? parts[2] : null));
                    return;
                }

            case "sanick":
                {
                    var parts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                    { buffer.AddLine(MessageKind.Error, "", "Usage: /sanick <nick> <newnick>"); return; }
                    await RunTypedOperActionAsync(network, buffer, cmd, () => network.Client.ForceNickAsync(parts[0], parts[1]));
                    return;
                }

            case "globops":
            case "locops":
            case "chatops":
            case "adchat":
            case "nachat":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", $"Usage: /{cmd} <message>"); return; }
                // The five broadcast commands send the command name upper-cased with rest as the
                // text. Example: "/locops hi" passes "LOCOPS" and "hi".
                await RunTypedOperActionAsync(network, buffer, cmd, () => network.Client.SendOpersAsync(cmd.ToUpperInvariant(), rest));
                return;

            case "zline":
            case "gzline":
            case "eline":
            case "shun":
            case "tempshun":
            case "spamfilter":
            case "dccdeny":
            case "undccdeny":
            case "chghost":
            case "chgident":
            case "chgname":
            case "samode":
            case "sethost":
            case "setident":
            case "vhost":
            case "addmotd":
            case "addomotd":
            case "connect":
            case "sdesc":
            case "squit":
            case "dns":
                // Every command in this group except /dns needs arguments, while /dns may be sent
                // bare. All of them pass cmd and rest through RunOperCommandAsync unchanged.
                if (rest.Length == 0 && cmd != "dns")
                { buffer.AddLine(MessageKind.Error, "", $"Usage: /{cmd} <arguments>"); return; }
                await RunTypedOperActionAsync(network, buffer, cmd, () => network.Client.RunOperCommandAsync(cmd, rest));
                return;

            case "botmotd":
            case "close":
                // botmotd and close take optional arguments, so an empty rest is passed as is.
                await RunTypedOperActionAsync(network, buffer, cmd, () => network.Client.RunOperCommandAsync(cmd, rest));
                return;

            case "opermotd":
                await RunTypedOperActionAsync(network, buffer, cmd, () => network.Client.RunOperCommandAsync("opermotd", rest));
                return;

            case "tsctl":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", "Usage: /tsctl <TIME|ALLTIME|OFFSET ...>"); return; }
                await RunTypedOperActionAsync(network, buffer, cmd, () => network.Client.RunOperCommandAsync("tsctl", rest));
                return;

            case "rehash":
                // rehash, die and restart pass a fixed local confirmation text as an extra
                // argument to RunTypedOperActionAsync, and rest may be empty.
                await RunTypedOperActionAsync(network, buffer, cmd, () => network.Client.RehashAsync(rest), "*** REHASH sent.");
                return;

            case "wallops":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", "Usage: /wallops <message>"); return; }
                await RunTypedOperActionAsync(network, buffer, cmd, () => network.Client.WallopsAsync(rest));
                return;

            case "die":
                await RunTypedOperActionAsync(network, buffer, cmd, () => network.Client.DieAsync(rest),
                    "*** DIE sent - this will shut the server down if you have sufficient privileges.");
                return;

            case "restart":
                await RunTypedOperActionAsync(network, buffer, cmd, () => network.Client.RestartAsync(rest), "*** RESTART sent.");
                return;

            case "list":
                // Open the channel list for this network, with an optional filter.
                NotificationCenter.RequestChannelList(network, rest.Length == 0 ? null : rest);
                return;

            case "motd":
                {
                    // MOTD takes an optional server parameter.
                    var raw = rest.Length == 0 ? "MOTD" : "MOTD " + rest;
                    await SendRawForLiveSessionAsync(network, buffer, raw, "motd");
                    return;
                }

            // These common server-information commands are explicit UI routes.
            // Return their numerics to the tab that sent the request instead of
            // depending on whichever channel or query happens to be visible.
            case "admin":
                // Each server-information case first routes replies to this tab, then tells the
                // client a query of that kind is starting, and only then sends the raw command.
                // The routing is therefore in place before the command is written. Both calls use
                // a canonical key, for example "sversion" for both /sversion and /serverversion,
                // while cmd labels the send.
                network.BeginServerInfoReplyRouting("admin", buffer);
                network.Client.BeginServerInfoQuery("admin");
                await SendRawForLiveSessionAsync(network, buffer, rest.Length == 0 ? "ADMIN" : "ADMIN " + rest, "admin");
                return;
            case "links":
                network.BeginServerInfoReplyRouting("links", buffer);
                network.Client.BeginServerInfoQuery("links");
                await SendRawForLiveSessionAsync(network, buffer, rest.Length == 0 ? "LINKS" : "LINKS " + rest, "links");
                return;
            case "map":
                network.BeginServerInfoReplyRouting("map", buffer);
                network.Client.BeginServerInfoQuery("map");
                await SendRawForLiveSessionAsync(network, buffer, rest.Length == 0 ? "MAP" : "MAP " + rest, "map");
                return;
            case "trace":
                network.BeginServerInfoReplyRouting("trace", buffer);
                network.Client.BeginServerInfoQuery("trace");
                await SendRawForLiveSessionAsync(network, buffer, rest.Length == 0 ? "TRACE" : "TRACE " + rest, "trace");
                return;
            case "info":
                network.BeginServerInfoReplyRouting("info", buffer);
                network.Client.BeginServerInfoQuery("info");
                await SendRawForLiveSessionAsync(network, buffer, rest.Length == 0 ? "INFO" : "INFO " + rest, "info");
                return;
            case "sversion":
            case "serverversion":
                network.BeginServerInfoReplyRouting("sversion", buffer);
                network.Client.BeginServerInfoQuery("sversion");
                // /sversion sends a server VERSION, unlike /version, which sends a CTCP VERSION to
                // a nickname. Likewise /servertime sends the server TIME command, unlike the CTCP
                // /time.
                await SendRawForLiveSessionAsync(network, buffer, rest.Length == 0 ? "VERSION" : "VERSION " + rest, cmd);
                return;
            case "servertime":
            case "stime":
                network.BeginServerInfoReplyRouting("servertime", buffer);
                network.Client.BeginServerInfoQuery("servertime");
                await SendRawForLiveSessionAsync(network, buffer, rest.Length == 0 ? "TIME" : "TIME " + rest, cmd);
                return;
            case "stats":
                // STATS needs at least a query letter. A first word of "k" in either case also
                // arms the extra stats-K routing; for example "/stats K server" does so too.
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", "Usage: /stats <letter> [server]"); return; }
                network.BeginServerInfoReplyRouting("stats", buffer);
                network.Client.BeginServerInfoQuery("stats");
                if (string.Equals(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(), "k",
                        StringComparison.OrdinalIgnoreCase))
                    network.BeginStatsKReplyRouting();
                await SendRawForLiveSessionAsync(network, buffer, "STATS " + rest, "stats");
                return;
            case "lusers":
                network.BeginServerInfoReplyRouting("lusers", buffer);
                network.Client.BeginServerInfoQuery("lusers");
                // LUSERS always goes out bare, and any typed argument is dropped.
                await SendRawForLiveSessionAsync(network, buffer, "LUSERS", "lusers");
                return;

            case "knock":
                // Modern ircds can use KNOCK for invite-only channels. Normalize
                // the channel name and keep any reason with the final parameter.
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", "Usage: /knock #channel [message]"); return; }
                {
                    // The channel is normalized, and any remaining words become the trailing
                    // parameter. Example: "/knock #a let me in" sends KNOCK for the normalized
                    // "#a" with the reason "let me in".
                    var knockParts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    var knockChannel = NormalizeChannelName(network.Client, knockParts[0]);
                    var knockReason = knockParts.Length > 1 ? knockParts[1] : null;
                    await SendRawForLiveSessionAsync(network, buffer,
                        knockReason is null ? $"KNOCK {knockChannel}" : $"KNOCK {knockChannel} :{knockReason}", "knock");
                }
                return;

            case "onotice":
            case "opnotice":
                // Server notices to channel operators require the
                // STATUSMSG '@' target form, for example
                // "NOTICE @#channel :message"
                if (buffer.Kind != BufferKind.Channel)
                { buffer.AddLine(MessageKind.Error, "", "Not in a channel - /onotice and /opnotice send to the operators of the current channel."); return; }
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", "Usage: /onotice <message> (alias: /opnotice)"); return; }
                // STATUSMSG support for @ is checked before any splitting; without it nothing is
                // sent.
                if (!network.Client.SupportsStatusMessagePrefix('@'))
                { buffer.AddLine(MessageKind.Error, "", "This IRC server does not advertise @ channel-status messages (STATUSMSG), so the operator notice was not sent."); return; }
                var opNoticeTarget = "@" + buffer.Name;
                // The fixed "Op Notice: " prefix is part of the text given to TrySplitNotice, so
                // it counts toward what gets split into chunks.
                var opNoticeText = "Op Notice: " + rest;

                if (!IrcClient.TrySplitNotice(opNoticeTarget, opNoticeText, out var opNoticeChunks, out var opNoticeValidationError))
                {
                    buffer.AddLine(MessageKind.Error, "", opNoticeValidationError!);
                    return;
                }

                // Bind the complete operator notice to the transport that
                // prepared this buffer. Otherwise a slow prior send could
                // finish and then write one chunk onto a replacement session.
                var opNoticeSessionGeneration = network.CaptureLiveSessionGeneration();
                foreach (var chunk in opNoticeChunks)
                {
                    if (!network.IsLiveSessionCurrent(opNoticeSessionGeneration) || !network.OwnsLiveBuffer(buffer))
                        break;

                    network.RememberOutgoingNotice(opNoticeTarget, chunk);
                    var accepted = await network.TryRunLiveSessionSendAsync(opNoticeSessionGeneration, () =>
                        network.Client.NoticeAsync(opNoticeTarget, chunk));
                    if (!accepted || !network.OwnsLiveBuffer(buffer))
                        break;

                    buffer.AddLine(MessageKind.Notice, network.Client.CurrentNick,
                        $"-> {opNoticeTarget}: {chunk}");
                }
                return;

            case "wallchops":
            case "wc":
                // Channel-status broadcast to operators. Without the STATUSMSG
                // prefix, a plain "#channel" PRIVMSG may reach everyone - never
                // fail over by silently widening an operators-only message.
                if (buffer.Kind != BufferKind.Channel)
                { buffer.AddLine(MessageKind.Error, "", "Not in a channel."); return; }
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", $"Usage: /{cmd} <message>"); return; }
                if (!network.Client.SupportsStatusMessagePrefix('@'))
                { buffer.AddLine(MessageKind.Error, "", "This IRC server does not advertise @ channel-status messages (STATUSMSG), so /wallchops was not sent."); return; }
                {
                    // If the session or tab is already gone before sending, or the send is
                    // declined, this returns without a message. The local echo is written only
                    // after an accepted send.
                    var wallchopsGeneration = network.CaptureLiveSessionGeneration();
                    if (!network.IsLiveSessionCurrent(wallchopsGeneration) || !network.OwnsLiveBuffer(buffer))
                        return;

                    if (!await network.TryRunLiveSessionSendAsync(wallchopsGeneration, () =>
                           network.Client.PrivmsgAsync("@" + buffer.Name, rest)) || !network.OwnsLiveBuffer(buffer))
                        return;

                    buffer.AddLine(MessageKind.Notice, network.Client.CurrentNick,
                        $"-> @{buffer.Name}: {rest}");
                }
                return;

            // Fun add-on commands. Each one checks its Add-ons setting before
            // producing any output.
            case "dice":
            case "roll":
            {
                // Every fun case reads AppSettings.Instance at the time of the command and checks
                // both the master FunAddonsEnabled switch and its own flag before producing any
                // output.
                var funSettingsDice = AppSettings.Instance;
                if (!funSettingsDice.FunAddonsEnabled || !funSettingsDice.FunDiceEnabled)
                {
                    buffer.AddLine(MessageKind.Error, "", "Dice is disabled under Tools → Add-ons → Fun Add-ons.");
                    return;
                }
                var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var sides = 6;
                var count = 1;
                // Defaults are 6 sides and 1 die, and words after the second are ignored. A failed
                // parse or an out-of-range value prints usage. Example: "/dice 20 3" rolls three
                // d20s, while "/dice 1" fails the 2-1000 range check.
                if (args.Length > 0 && (!int.TryParse(args[0], out sides) || sides is < 2 or > 1000))
                { buffer.AddLine(MessageKind.Error, "", "Usage: /dice [sides 2-1000] [count 1-20]"); return; }
                if (args.Length > 1 && (!int.TryParse(args[1], out count) || count is < 1 or > 20))
                { buffer.AddLine(MessageKind.Error, "", "Usage: /dice [sides 2-1000] [count 1-20]"); return; }
                var (rolls, total) = FunAddonService.Roll(sides, count);
                // A single die shows only its value, for example "d6: 4"; several dice show the
                // list and the total.
                var diceText = count == 1
                    ? $"🎲 d{sides}: {rolls[0]}"
                    : $"🎲 {count}d{sides}: {string.Join(", ", rolls)}  (total {total})";
                await SendFunTextAsync(network, buffer, diceText);
                return;
            }
            case "coin":
            {
                var funSettingsCoin = AppSettings.Instance;
                if (!funSettingsCoin.FunAddonsEnabled || !funSettingsCoin.FunCoinEnabled)
                {
                    buffer.AddLine(MessageKind.Error, "", "Coin Toss is disabled under Tools → Add-ons → Fun Add-ons.");
                    return;
                }
                // Coin, fortune, excuse and dad-joke take no arguments, and any rest is ignored.
                await SendFunTextAsync(network, buffer, "🪙 Coin toss: " + FunAddonService.Coin());
                return;
            }
            case "8ball":
            case "eightball":
            {
                var funSettingsEightBall = AppSettings.Instance;
                if (!funSettingsEightBall.FunAddonsEnabled || !funSettingsEightBall.FunEightBallEnabled)
                {
                    buffer.AddLine(MessageKind.Error, "", "Magic 8 Ball is disabled under Tools → Add-ons → Fun Add-ons.");
                    return;
                }
                var answer = FunAddonService.EightBall();
                // With no question the answer stands alone; with one, the trimmed question comes
                // before the answer.
                await SendFunTextAsync(network, buffer,
                    string.IsNullOrWhiteSpace(rest) ? "🎱 Magic 8 Ball: " + answer : $"🎱 {rest.Trim()} — {answer}");
                return;
            }
            case "fortune":
            {
                var funSettingsFortune = AppSettings.Instance;
                if (!funSettingsFortune.FunAddonsEnabled || !funSettingsFortune.FunFortuneEnabled)
                {
                    buffer.AddLine(MessageKind.Error, "", "Fortune is disabled under Tools → Add-ons → Fun Add-ons.");
                    return;
                }
                await SendFunTextAsync(network, buffer, "🥠 " + FunAddonService.Fortune()); return;
            }
            case "excuse":
            {
                var funSettingsExcuse = AppSettings.Instance;
                if (!funSettingsExcuse.FunAddonsEnabled || !funSettingsExcuse.FunExcuseEnabled)
                {
                    buffer.AddLine(MessageKind.Error, "", "Random Excuse is disabled under Tools → Add-ons → Fun Add-ons.");
                    return;
                }
                await SendFunTextAsync(network, buffer, "Excuse: " + FunAddonService.Excuse()); return;
            }
            case "dadjoke":
            {
                var funSettingsDad = AppSettings.Instance;
                if (!funSettingsDad.FunAddonsEnabled || !funSettingsDad.FunDadJokeEnabled)
                {
                    buffer.AddLine(MessageKind.Error, "", "Dad Joke is disabled under Tools → Add-ons → Fun Add-ons.");
                    return;
                }
                await SendFunTextAsync(network, buffer, "😄 " + FunAddonService.DadJoke()); return;
            }
            case "react":
            {
                var funSettingsReact = AppSettings.Instance;
                if (!funSettingsReact.FunAddonsEnabled || !funSettingsReact.FunReactionsEnabled)
                {
                    buffer.AddLine(MessageKind.Error, "", "ASCII Reactions are disabled under Tools → Add-ons → Fun Add-ons.");
                    return;
                }
                // A blank name, or one that TryReaction does not know, prints usage listing
                // ReactionNames.
                if (string.IsNullOrWhiteSpace(rest) || !FunAddonService.TryReaction(rest, out var reaction))
                { buffer.AddLine(MessageKind.Error, "", "Usage: /react <name> — available: " + string.Join(", ", FunAddonService.ReactionNames)); return; }
                await SendFunTextAsync(network, buffer, reaction); return;
            }
            case "birthday":
            {
                var funSettingsBirthday = AppSettings.Instance;
                if (!funSettingsBirthday.FunAddonsEnabled || !funSettingsBirthday.FunBirthdaysEnabled)
                {
                    buffer.AddLine(MessageKind.Error, "", "Birthdays are disabled under Tools → Add-ons → Fun Add-ons.");
                    return;
                }
                // The words are split on spaces. The first word selects add, remove/delete or
                // list; any other word is treated as a nickname to describe.
                var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                { buffer.AddLine(MessageKind.System, "", "Birthday usage: /birthday <nick> | /birthday add <nick> <MM-DD or DD/MM> | /birthday remove <nick> | /birthday list"); return; }
                if (parts[0].Equals("add", StringComparison.OrdinalIgnoreCase))
                {
                    // add needs a nick and a date that TryParseDate accepts, and words after the
                    // date are ignored. Saving is local only, and the result of AddOrUpdate
                    // chooses between the confirmation and the error line.
                    if (parts.Length < 3 || !BirthdayService.TryParseDate(parts[2], out var m, out var d))
                    { buffer.AddLine(MessageKind.Error, "", "Usage: /birthday add <nick> <MM-DD or DD/MM>  (YYYY-MM-DD also accepted)"); return; }
                    var saved = BirthdayService.AddOrUpdate(parts[1], m, d);
                    buffer.AddLine(saved ? MessageKind.System : MessageKind.Error, "",
                        saved ? $"Saved birthday for {parts[1]} locally. Nothing was posted to IRC." : $"TorreTia could not save the birthday for {parts[1]}. Nothing was changed.");
                    return;
                }
                if (parts[0].Equals("remove", StringComparison.OrdinalIgnoreCase) || parts[0].Equals("delete", StringComparison.OrdinalIgnoreCase))
                {
                    if (parts.Length < 2)
                    { buffer.AddLine(MessageKind.Error, "", "Usage: /birthday remove <nick>"); return; }
                    // remove first checks that a record exists, so an unknown nick gets a notice
                    // instead of a removal-failure message.
                    if (!BirthdayService.TryGet(parts[1], out _))
                    { buffer.AddLine(MessageKind.System, "", $"No saved birthday was found for {parts[1]}."); return; }
                    var removed = BirthdayService.Remove(parts[1]);
                    buffer.AddLine(removed ? MessageKind.System : MessageKind.Error, "",
                        removed ? $"Removed the saved birthday for {parts[1]}." : $"TorreTia could not remove the saved birthday for {parts[1]}; it was kept.");
                    return;
                }
                if (parts[0].Equals("list", StringComparison.OrdinalIgnoreCase))
                {
                    var saved = BirthdayService.List();
                    if (saved.Count == 0) { buffer.AddLine(MessageKind.System, "", "No birthdays are saved yet."); return; }
                    // list is local only, and each entry is described relative to the current
                    // local time.
                    foreach (var entry in saved) buffer.AddLine(MessageKind.System, "", BirthdayService.Describe(entry, DateTime.Now));
                    return;
                }
                // Any other first word is treated as a nickname. Only a saved record is described
                // and sent, relative to the current local time.
                if (!BirthdayService.TryGet(parts[0], out var record))
                { buffer.AddLine(MessageKind.Error, "", $"No birthday is saved for {parts[0]}. Use /birthday add {parts[0]} MM-DD first."); return; }
                await SendFunTextAsync(network, buffer, BirthdayService.Describe(record, DateTime.Now));
                return;
            }
            case "countdown":
            {
                var funSettingsCountdown = AppSettings.Instance;
                if (!funSettingsCountdown.FunAddonsEnabled || !funSettingsCountdown.FunCountdownEnabled)
                {
                    buffer.AddLine(MessageKind.Error, "", "Countdown is disabled under Tools → Add-ons → Fun Add-ons.");
                    return;
                }
                // TryBuildCountdown parses the whole rest, and its error text is printed as is on
                // failure.
                if (!FunAddonService.TryBuildCountdown(rest, out var funText, out var funError))
                { buffer.AddLine(MessageKind.Error, "", funError); return; }
                await SendFunTextAsync(network, buffer, funText);
                return;
            }
            case "mepack":
            {
                var funSettingsPack = AppSettings.Instance;
                if (!funSettingsPack.FunAddonsEnabled || !funSettingsPack.FunMePacksEnabled)
                {
                    buffer.AddLine(MessageKind.Error, "", "Custom /me packs are disabled under Tools → Add-ons → Fun Add-ons.");
                    return;
                }
                var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // No words, or "list", prints the available packs and usage, and nothing is sent.
                if (parts.Length == 0 || parts[0].Equals("list", StringComparison.OrdinalIgnoreCase))
                {
                    buffer.AddLine(MessageKind.System, "", "Available /me packs: " + string.Join(", ", MePackService.PackNames()));
                    buffer.AddLine(MessageKind.System, "", "Use /mepack <pack> [nick], /mepack add <pack> <template>, or /mepack remove <pack>. Templates may contain {nick}.");
                    return;
                }
                if (parts[0].Equals("add", StringComparison.OrdinalIgnoreCase))
                {
                    // add splits rest again into three parts so the template keeps its spaces.
                    // Example: "/mepack add hug hugs {nick}" gives pack "hug" and template "hugs
                    // {nick}".
                    var addParts = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                    if (addParts.Length < 3)
                    { buffer.AddLine(MessageKind.Error, "", "Usage: /mepack add <pack> <action template>  (use {nick} where the target should appear)"); return; }

                    var added = MePackService.AddTemplate(addParts[1], addParts[2]);
                    buffer.AddLine(added ? MessageKind.System : MessageKind.Error, "",
                        added ? $"Added a template to the '{addParts[1]}' /me pack. Saved locally; nothing was posted to IRC." : $"TorreTia could not save the '{addParts[1]}' /me pack. Nothing was changed.");
                    return;
                }
                if (parts[0].Equals("remove", StringComparison.OrdinalIgnoreCase) || parts[0].Equals("delete", StringComparison.OrdinalIgnoreCase))
                {
                    if (parts.Length < 2)
                    { buffer.AddLine(MessageKind.Error, "", "Usage: /mepack remove <pack>"); return; }
                    // Only custom packs can be removed; a built-in or unknown name gets a notice
                    // and nothing changes.
                    if (!MePackService.IsCustomPack(parts[1]))
                    { buffer.AddLine(MessageKind.System, "", $"No custom /me pack named '{parts[1]}' was found. Built-in packs cannot be removed."); return; }
                    var removed = MePackService.RemoveCustomPack(parts[1]);
                    buffer.AddLine(removed ? MessageKind.System : MessageKind.Error, "",
                        removed ? $"Removed custom /me pack '{parts[1]}'." : $"TorreTia could not remove custom /me pack '{parts[1]}'; it was kept.");
                    return;
                }

                // Otherwise the first word is the pack and the second, if any, is the target.
                // TryBuild fills the template, and the result goes out as an action through
                // SendFunActionAsync.
                var target = parts.Length > 1 ? parts[1] : null;
                if (!MePackService.TryBuild(parts[0], target, out var action)) 
                { buffer.AddLine(MessageKind.Error, "", $"Unknown /me pack '{parts[0]}'. Use /mepack list."); return; }
                await SendFunActionAsync(network, buffer, action);
                return;
            }
            case "textfx":
            case "texteffect":
            {
                var funSettingsTextFx = AppSettings.Instance;
                if (!funSettingsTextFx.FunAddonsEnabled || !funSettingsTextFx.FunTextEffectsEnabled)
                {
                    buffer.AddLine(MessageKind.Error, "", "Text Effects are disabled under Tools → Add-ons → Fun Add-ons.");
                    return;
                }
                var effectParts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                var effectText = string.Empty;
                var validationError = string.Empty;
                // Needs an effect name plus text, and the text keeps its spaces. Too few parts
                // prints usage with the effect names; an unknown effect prints
                // TryApplyTextEffect's error.
                if (effectParts.Length < 2 || !FunAddonService.TryApplyTextEffect(effectParts[0], effectParts[1], out effectText, out validationError))
                { buffer.AddLine(MessageKind.Error, "", effectParts.Length < 2 ? "Usage: /textfx <effect> <text> — effects: " + string.Join(", ", FunAddonService.TextEffectNames) : validationError); return; }
                await SendFunTextAsync(network, buffer, effectText);
                return;
            }

            case "echo":
                {
                    // Local output uses mIRC-style switches: /echo -a text
                    // writes to the active window, /echo -s text writes to the
                    // server window, and a leading buffer name targets that
                    // buffer. No command is sent to the server.
                    var target = buffer;
                    var text = rest;
                    var trimmed = rest.TrimStart();
                    // Only the leading switch word is inspected. Any switch string containing "s"
                    // targets the server buffer, and other letters such as "a" leave the current
                    // tab. Example: "/echo -s hi" writes "hi" to the server buffer.
                    if (trimmed.StartsWith("-", StringComparison.Ordinal))
                    {
                        var space = trimmed.IndexOf(' ');
                        var switches = space < 0 ? trimmed[1..] : trimmed[1..space];
                        text = space < 0 ? "" : trimmed[(space + 1)..];
                        if (switches.IndexOf("s", StringComparison.OrdinalIgnoreCase) >= 0)
                            target = network.ServerBuffer;
                    }

                    // If the first remaining word equals a tab name ignoring case, that tab
                    // becomes the target and the remainder is the text. Otherwise the whole text
                    // goes to the chosen tab. Example: "/echo #a hi" writes "hi" to #a when such a
                    // tab exists, and "#a hi" to the current tab otherwise.
                    var echoParts = text.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    if (echoParts.Length == 2)
                    {
                        var named = network.Buffers.FirstOrDefault(b =>
                            b.Name.Equals(echoParts[0], StringComparison.OrdinalIgnoreCase));
                        if (named is not null)
                        {
                            target = named;
                            text = echoParts[1];
                        }
                    }

                    // Empty text writes nothing.
                    if (text.Length > 0)
                        target.AddLine(MessageKind.System, "", text);
                    return;
                }
            case "say":
                if (buffer.Kind != BufferKind.Channel && buffer.Kind != BufferKind.Query)
                { buffer.AddLine(MessageKind.Error, "", "Not in a channel or query."); return; }
                // An empty /say does nothing and prints no usage line. The text is sent to the tab
                // name as is.
                if (rest.Length == 0) return;
                await SendChatChunksAsync(network, buffer, buffer, buffer.Name, rest);
                return;

            case "describe":
            {
                var parts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                { buffer.AddLine(MessageKind.Error, "", "Usage: /describe <target> <action>"); return; }
                var displayName = NetworkViewModel.StripHostSuffix(parts[0]);
                // A channel-type first character selects the existing tab of that name, falling
                // back to the current tab. Anything else creates or reuses a query tab named
                // without the host suffix, while the send target stays the typed word.
                var target = parts[0].Length > 0 && network.Client.ChannelTypes.Contains(parts[0][0])
                    ? network.Buffers.FirstOrDefault(b =>
                        b.Name.Equals(parts[0], StringComparison.OrdinalIgnoreCase)) ?? buffer
                    : network.GetOrCreateBuffer(displayName, BufferKind.Query);
                // The action is echoed into target, which can differ from the tab the command was
                // typed in.
                await SendChatChunksAsync(network, buffer, target, parts[0], parts[1], action: true);
                return;
            }

            // These commands are handled entirely in TorreTia and must never
            // reach the generic unknown-command path.
            case "amsg":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", "Usage: /amsg <text>"); return; }
                {
                    // Iterates a ToList copy of the client's channel names, taken before the loop,
                    // so the awaits inside do not enumerate the live collection. Channels without
                    // a channel tab are skipped and not counted. The loop stops with a count
                    // message on a session change.
                    var amsgGeneration = network.CaptureLiveSessionGeneration();
                    var amsgSent = 0;
                    foreach (var ch in network.Client.Channels.Keys.ToList())
                    {
                        if (!network.IsLiveSessionCurrent(amsgGeneration))
                        {
                            if (network.OwnsLiveBuffer(buffer))
                                buffer.AddLine(MessageKind.Error, "", $"Mass message stopped after {amsgSent} channel{(amsgSent == 1 ? "" : "s")} because the IRC session changed.");
                            break;
                        }

                        var target = network.Buffers.FirstOrDefault(candidate =>
                            candidate.Name.Equals(ch, StringComparison.OrdinalIgnoreCase) &&
                            candidate.Kind == BufferKind.Channel);
                        if (target is null) continue;

                        // SendChatChunksAsync returns whether the send completed, and the expected
                        // generation ties every channel's send to the session captured before the
                        // loop. A failure stops the loop, with a message only while the session
                        // and tab remain current.
                        if (!await SendChatChunksAsync(network, buffer, target, ch, rest, expectedSessionGeneration: amsgGeneration))
                        {
                            if (network.IsLiveSessionCurrent(amsgGeneration) && network.OwnsLiveBuffer(buffer))
                                buffer.AddLine(MessageKind.Error, "", $"Mass message stopped after {amsgSent} channel{(amsgSent == 1 ? "" : "s")} because a send did not complete.");
                            break;
                        }
                        amsgSent++;
                    }
                }
                return;

            case "ame":
                if (rest.Length == 0)
                { buffer.AddLine(MessageKind.Error, "", "Usage: /ame <action>"); return; }
                {
                    // Same loop as /amsg, sent as actions.
                    var ameGeneration = network.CaptureLiveSessionGeneration();
                    var ameSent = 0;
                    foreach (var ch in network.Client.Channels.Keys.ToList())
                    {
                        if (!network.IsLiveSessionCurrent(ameGeneration))
                        {
                            if (network.OwnsLiveBuffer(buffer))
                                buffer.AddLine(MessageKind.Error, "", $"Mass action stopped after {ameSent} channel{(ameSent == 1 ? "" : "s")} because the IRC session changed.");
                            break;
                        }

                        var target = network.Buffers.FirstOrDefault(candidate =>
                            candidate.Name.Equals(ch, StringComparison.OrdinalIgnoreCase) &&
                            candidate.Kind == BufferKind.Channel);
                        if (target is null) continue;

                        if (!await SendChatChunksAsync(network, buffer, target, ch, rest, action: true, expectedSessionGeneration: ameGeneration))
                        {
                            if (network.IsLiveSessionCurrent(ameGeneration) && network.OwnsLiveBuffer(buffer))
                                buffer.AddLine(MessageKind.Error, "", $"Mass action stopped after {ameSent} channel{(ameSent == 1 ? "" : "s")} because a send did not complete.");
                            break;
                        }
                        ameSent++;
                    }
                }
                return;

            case "partall":
                {
                    // Bind the complete batch to the live session that will write
                    // each PART. Reconnect while the batch is queued must stop it
                    // instead of parting channels on an unrelated new session.
                    var partAllGeneration = network.CaptureLiveSessionGeneration();
                    var partAllSent = 0;
                    foreach (var ch in network.Client.Channels.Keys.ToList())
                    {
                        if (!network.IsLiveSessionCurrent(partAllGeneration))
                        {
                            if (network.OwnsLiveBuffer(buffer))
                                buffer.AddLine(MessageKind.Error, "", $"Part-all stopped after {partAllSent} channel{(partAllSent == 1 ? "" : "s")} because the IRC session changed.");
                            break;
                        }

                        // Each PART is bound to the captured generation. Unlike /amsg, channels
                        // need no tab, and the count in a stop message covers only the PARTs that
                        // completed.
                        if (!await network.TryRunLiveSessionSendAsync(partAllGeneration, () =>
                                network.Client.PartAsync(ch)))
                        {
                            if (network.OwnsLiveBuffer(buffer))
                                buffer.AddLine(MessageKind.Error, "", $"Part-all stopped after {partAllSent} channel{(partAllSent == 1 ? "" : "s")} because a PART did not complete on the original IRC session.");
                            break;
                        }

                        partAllSent++;
                    }
                }
                return;

            case "closemsg":
                {
                    var pmNick = rest.Trim();
                    BufferViewModel? target = null;
                    // With a nick, only query tabs of that name are matched. With none, the
                    // current tab is used only if it is a query.
                    if (pmNick.Length > 0)
                    {
                        target = network.Buffers.FirstOrDefault(b =>
                            b.Kind == BufferKind.Query && b.Name.Equals(pmNick, StringComparison.OrdinalIgnoreCase));
                    }
                    else if (buffer.Kind == BufferKind.Query)
                    {
                        target = buffer;
                    }

                    if (target == null)
                    {
                        buffer.AddLine(MessageKind.Error, "", "Usage: /closemsg <nick> - or run it from a query window.");
                        return;
                    }

                    // Removes the tab from the network's buffers; nothing is sent to IRC.
                    network.RemoveBuffer(target);
                    return;
                }

            case "timestamp":
                {
                    // Local-only; do not write IRC.
                    var arg = rest.Trim();
                    // Any argument other than on or off, including none, toggles the setting. The
                    // new value applies even if saving fails, and the message says so.
                    if (arg.Equals("on", StringComparison.OrdinalIgnoreCase))
                        AppSettings.Instance.ShowTimestamps = true;
                    else if (arg.Equals("off", StringComparison.OrdinalIgnoreCase))
                        AppSettings.Instance.ShowTimestamps = false;
                    else
                        AppSettings.Instance.ShowTimestamps = !AppSettings.Instance.ShowTimestamps;

                    var saved = AppSettings.Instance.TrySave();
                    buffer.AddLine(MessageKind.System, "",
                        saved ? $"Timestamps {(AppSettings.Instance.ShowTimestamps ? "enabled" : "disabled")}."
                              : $"Timestamps {(AppSettings.Instance.ShowTimestamps ? "enabled" : "disabled")} for this session, but TorreTia could not save the setting to disk.");
                    return;
                }

            case "titlebar":
                {
                    var text = rest.Trim();
                    // MainWindow owns Window.Title; keep this bridge so plugins
                    // and scripts can use the same local command without poking
                    // internal view state.
                    NotificationCenter.RequestTitleBarChange(text.Length == 0 || text.Equals("-r", StringComparison.OrdinalIgnoreCase) ? null : text);
                    return;
                }

            case "beep":
                try
                {
                    // Failures to play the system beep are swallowed.
                    System.Media.SystemSounds.Beep.Play();
                    return;
                }
                catch
                {
                    // Ignore platforms/system configurations without the asset.
                    return;
                }

            case "play":
            case "sound":
                {
                    // Surrounding spaces and double quotes are removed, so a quoted path
                    // containing spaces works. Errors from constructing or playing the sound are
                    // printed with the exception message.
                    var path = rest.Trim().Trim('"');
                    if (path.Length == 0)
                    {
                        buffer.AddLine(MessageKind.Error, "", $"Usage: /{cmd} <wav file>");
                        return;
                    }
                    try
                    {
                        new System.Media.SoundPlayer(path).Play();
                    }
                    catch (Exception ex)
                    {
                        buffer.AddLine(MessageKind.Error, "", $"Could not play sound: {ex.Message}");
                    }
                    return;
                }

            case "notify":
                {
                    var nick = rest.Trim();
                    if (nick.Length == 0)
                    {
                        buffer.AddLine(MessageKind.Error, "", $"Usage: /{cmd} <nick>");
                        return;
                    }
                    // The trimmed rest is passed whole, spaces included, and no confirmation line
                    // is written here; /unnotify does the same.
                    network.NotifyWhenOnline(nick);
                    return;
                }

            case "unnotify":
                {
                    var nick = rest.Trim();
                    if (nick.Length == 0)
                    {
                        buffer.AddLine(MessageKind.Error, "", "Usage: /unnotify <nick>");
                        return;
                    }
                    network.StopNotifyWhenOnline(nick);
                    return;
                }

            case "clear":
                // Clears this window's messages together with its archived session.
                buffer.ClearMessagesAndArchivedSession();
                return;

            case "quit":
            case "disconnect":
                // User intent is per connection, not global/sticky. Once the
                // quit path latches its transition, no scheduled/background
                // reconnection can call ConnectAsync for that connection.
                network.MarkIntentionalDisconnect();
                // The intentional flag is set before disconnecting, even when this call turns out
                // to lose to a disconnect already in progress. An empty reason uses the configured
                // quit message.
                if (!await network.TryDisconnectAsync(rest.Length == 0 ? AppSettings.Instance.EffectiveQuitMessage : rest) &&
                    network.OwnsLiveBuffer(buffer))
                    buffer.AddLine(MessageKind.System, "", "*** Another TorreTia window is already disconnecting this network.");
                return;

            case "raw":
            case "quote":
                {
                    var raw = rest.Trim();
                    // A leading slash is refused, so "/raw /msg x" is not sent as a literal line.
                    // After validation, reply routing is prepared for the line before either send
                    // path runs, even if the send is later declined.
                    if (raw.StartsWith("/", StringComparison.Ordinal))
                    {
                        buffer.AddLine(MessageKind.Error, "", "Raw command not sent: enter the IRC command without a second slash, for example /raw NICKSERV HELP.");
                        return;
                    }

                    if (!IrcClient.TryValidateRawUserLine(raw, out var rawValidationError))
                    {
                        buffer.AddLine(MessageKind.Error, "", $"Raw command not sent: {rawValidationError}");
                        return;
                    }

                    PrepareRawReplyRouting(network, buffer, raw);

                    // High-impact operator commands go through the typed oper
                    // action path; everything else is sent on the live session.
                    if (IsHighImpactOperRawCommand(raw))
                        await RunTypedOperActionAsync(network, buffer, cmd, () => network.Client.SendRawAsync(raw));
                    else
                        await SendRawForLiveSessionAsync(network, buffer, raw, cmd);
                    return;
                }

            case "away":
                if (rest.Length == 0)
                {
                    // /away with no reason returns from away.
                    var auto = AutoAwayService.Instance;
                    // When the auto-away service exists it performs the return from away;
                    // otherwise a bare AWAY is sent directly.
                    if (auto != null)
                    {
                        auto.ComeBack(network);
                    }
                    else
                    {
                        await SendRawForLiveSessionAsync(network, buffer, "AWAY", "away");
                    }
                    return;
                }

                // With a reason, the service's GoAway is called with false as its third argument.
                // Without the service, the reason is sent as "AWAY :reason".
                var awayAuto = AutoAwayService.Instance;
                if (awayAuto != null)
                    awayAuto.GoAway(network, rest, false);
                else
                    await SendRawForLiveSessionAsync(network, buffer, "AWAY :" + rest, "away");
                return;

            case "back":
                // Leaving an away status profile also resets the saved status
                // to Available; a failed save is reported but does not stop the
                // return from away.
                if (StatusProfileService.Current.SetAway)
                {
                    // The saved status is reset only when the current profile sets away, while the
                    // return from away below happens regardless.
                    AppSettings.Instance.CurrentStatusProfile = "Available";
                    if (!AppSettings.Instance.TrySave())
                        buffer.AddLine(MessageKind.Error, "", "Your status is Available for this session, but TorreTia could not save that status setting to disk.");
                }

                var backAuto = AutoAwayService.Instance;
                if (backAuto != null)
                    backAuto.ComeBack(network);
                else
                    await SendRawForLiveSessionAsync(network, buffer, "AWAY", "back");
                return;

            case "ignore":
                if (rest.Length == 0)
                {
                    buffer.AddLine(MessageKind.Error, "", "Usage: /ignore [-all] <nick or nick*>");
                    return;
                }
                rest = rest.Trim();
                // The "-all " prefix needs a following space; its pattern is taken from index 5
                // and trimmed. Example: "/ignore -all bob*" stores "bob*" in the global
                // full-ignore list.
                var ignoreAll = rest.StartsWith("-all ", StringComparison.OrdinalIgnoreCase);
                string ignorePattern = !ignoreAll ? rest : rest[5..].Trim();
                if (ignorePattern.Length == 0)
                {
                    buffer.AddLine(MessageKind.Error, "", "Usage: /ignore [-all] <nick or nick*>");
                    return;
                }
                if (ignoreAll)
                {
                    var globalList = AppSettings.Instance;
                    bool alreadyFull = globalList.GlobalFullyIgnoredNicks.Contains(ignorePattern,
                        StringComparer.OrdinalIgnoreCase);
                    if (!alreadyFull)
                        globalList.GlobalFullyIgnoredNicks.Add(ignorePattern);
                    // A pattern that is already present is not added again and no save is
                    // attempted. A new entry stays in memory even if saving fails, and the message
                    // says so.
                    bool saved = alreadyFull || globalList.TrySave();
                    buffer.AddLine(saved ? MessageKind.System : MessageKind.Error, "",
                        alreadyFull ? $"{ignorePattern} is already fully ignored on All networks." :
                        saved ? $"Now fully ignoring {ignorePattern} on All networks, including networks added later." :
                        $"Now fully ignoring {ignorePattern} on All networks for this session, but TorreTia could not save the rule to disk.");
                    return;
                }

                // Without -all the pattern is fully ignored on this network only.
                network.IgnoreEverything(ignorePattern);
                buffer.AddLine(MessageKind.System, "", $"Now fully ignoring {ignorePattern} on this network - channel messages, private messages, and join/part/quit activity.");
                return;

            case "unignore":
                if (rest.Length == 0)
                {
                    buffer.AddLine(MessageKind.Error, "", "Usage: /unignore [-all] <nick or nick*>");
                    return;
                }

                rest = rest.Trim();
                var unignoreAll = rest.StartsWith("-all ", StringComparison.OrdinalIgnoreCase);
                var pattern = !unignoreAll ? rest : rest[5..].Trim();
                if (pattern.Length == 0)
                {
                    buffer.AddLine(MessageKind.Error, "", "Usage: /unignore [-all] <nick or nick*>");
                    return;
                }

                if (unignoreAll)
                {
                    var globalList = AppSettings.Instance;
                    // Removal from both global lists ignores case. Reason entries follow: the
                    // full-ignore reason goes with the full list, the private reason with the
                    // channel list, and the shared reason only once neither list holds the
                    // pattern.
                    bool removedFull = globalList.GlobalFullyIgnoredNicks.RemoveAll(existing =>
                        string.Equals(existing, pattern, StringComparison.OrdinalIgnoreCase)) > 0;
                    bool removedChannel = globalList.GlobalIgnoredNicks.RemoveAll(existing =>
                        string.Equals(existing, pattern, StringComparison.OrdinalIgnoreCase)) > 0;
                    if (removedFull)
                    {
                        string? fullKey = globalList.GlobalFullIgnoreReasons.Keys
                            .FirstOrDefault(existing => string.Equals(existing, pattern, StringComparison.OrdinalIgnoreCase));
                        if (fullKey != null) globalList.GlobalFullIgnoreReasons.Remove(fullKey);
                    }

                    if (removedChannel)
                    {
                        string? privateKey = globalList.GlobalPrivateIgnoreReasons.Keys
                            .FirstOrDefault(existing => string.Equals(existing, pattern, StringComparison.OrdinalIgnoreCase));
                        if (privateKey != null) globalList.GlobalPrivateIgnoreReasons.Remove(privateKey);
                    }

                    if (!globalList.GlobalFullyIgnoredNicks.Contains(pattern, StringComparer.OrdinalIgnoreCase) &&
                        !globalList.GlobalIgnoredNicks.Contains(pattern, StringComparer.OrdinalIgnoreCase))
                    {
                        string? reasonKey = globalList.GlobalIgnoreReasons.Keys
                            .FirstOrDefault(existing => string.Equals(existing, pattern, StringComparison.OrdinalIgnoreCase));
                        if (reasonKey != null) globalList.GlobalIgnoreReasons.Remove(reasonKey);
                    }
                    // Saving is attempted only when something was actually removed.
                    bool savedGlobal = !(removedFull || removedChannel) || globalList.TrySave();
                    if (removedFull || removedChannel)
                    {
                        buffer.AddLine(savedGlobal ? MessageKind.System : MessageKind.Error, "",
                            savedGlobal
                                ? $"Removed the All networks ignore entry {pattern}."
                                : $"Removed the All networks ignore entry {pattern} for this session, but TorreTia could not save the change to disk.");
                        return;
                    }

                    // Nothing is stored under this exact text, so the global pattern that still
                    // matches it, if any, is reported for the user to remove by its exact name.
                    var exactBlocker = network.GetMatchingFullIgnorePatternGlobally(pattern) ??
                        network.GetMatchingPrivateIgnorePatternGlobally(pattern);
                    buffer.AddLine(MessageKind.Error, "",
                        exactBlocker == null
                            ? $"{pattern} is not stored as an All networks ignore entry."
                            : $"{pattern} is still matched by the All networks pattern {exactBlocker}. Remove that exact pattern with /unignore -all {exactBlocker} or use User Lists.");
                    return;
                }

                // The network-local path checks exact entries first. If either list holds the
                // pattern, both full and private ignores are stopped, a save is requested, and any
                // global pattern that still applies is mentioned. Otherwise a covering local
                // pattern, then a global one, is reported, and "wasn't being ignored" appears only
                // when none matches.
                bool wasFullyIgnored = network.Profile.FullyIgnoredNicks.Contains(pattern, StringComparer.OrdinalIgnoreCase);
                bool wasIgnored = network.Profile.IgnoredNicks.Contains(pattern, StringComparer.OrdinalIgnoreCase);
                var localExactBlocker = network.GetMatchingFullIgnorePatternLocally(pattern) ??
                    network.GetMatchingPrivateIgnorePatternLocally(pattern);
                var globalExactBlocker = network.GetMatchingFullIgnorePatternGlobally(pattern) ??
                    network.GetMatchingPrivateIgnorePatternGlobally(pattern);
                if (wasFullyIgnored || wasIgnored)
                {
                    network.StopIgnoringEverything(pattern);
                    network.StopIgnoringPrivates(pattern);
                    NotificationCenter.RequestSave();
                    buffer.AddLine(MessageKind.System, "", globalExactBlocker == null
                        ? $"No longer ignoring {pattern} on this network."
                        : $"Removed the network-only ignore entry {pattern}, but the All networks pattern {globalExactBlocker} still applies.");
                    return;
                }

                if (localExactBlocker != null)
                {
                    buffer.AddLine(MessageKind.Error, "",
                        $"{pattern} is matched by the network-only pattern {localExactBlocker}. Remove that exact pattern with /unignore {localExactBlocker} or use User Lists.");
                    return;
                }

                if (globalExactBlocker != null)
                {
                    buffer.AddLine(MessageKind.Error, "",
                        $"{pattern} is matched by the All networks pattern {globalExactBlocker}. Use /unignore -all {globalExactBlocker} or User Lists → All networks to remove it.");
                    return;
                }

                buffer.AddLine(MessageKind.Error, "", $"{pattern} wasn't being ignored on this network.");
                return;

            default:
                // Names no case matched are offered to script typed aliases, and a handled alias
                // prints its error only when that error is non-empty. Names the script manager
                // does not handle print "Unknown command".
                if (network.ScriptManager.TryRunTypedAlias(cmd, rest, buffer, out var typedAliasError))
                {
                    if (!string.IsNullOrWhiteSpace(typedAliasError))
                        buffer.AddLine(MessageKind.Error, "", "Script /" + cmd + ": " + typedAliasError);
                }
                else
                    buffer.AddLine(MessageKind.Error, "", $"Unknown command: /{cmd}");
                return;
        }
    }
}
