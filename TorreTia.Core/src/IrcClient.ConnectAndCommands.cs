/*
 * Opens an IRC session and sends the client's outbound commands. ConnectCoreAsync increments the
 * connection generation and resets per-session state to defaults. It then picks an endpoint, which
 * may be routed through the gateway or upgraded by a stored STS policy, opens the transport and
 * sends PASS, CAP LS, NICK and USER, while a background watchdog nudges a stalled registration.
 * The public command methods format lines and pass them to SendAsync, which validates each line
 * and reports failures through Error. Follow-up work captures _connectionGeneration before
 * awaiting and stops once a reconnect or disconnect has changed it.
 */
using System.Net.NetworkInformation;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace TorreTia.Core;

public sealed partial class IrcClient : IAsyncDisposable
{
    private async Task ConnectCoreAsync(CancellationToken ct)
    {
        // The incremented generation identifies this attempt; the watchdog and later session
        // checks compare against it, so work started for an older connection sees a mismatch and
        // stops.
        var myGeneration = ++_connectionGeneration;
        // The session token is read only after the lifetime is replaced, so the watchdog below
        // gets the new session's token rather than the one being torn down.
        ReplaceSessionLifetime();
        var sessionToken = CurrentSessionToken;
        // Clears the flag that DisconnectAsync sets, so this new connection is not treated as one
        // the user ended.
        _manualDisconnectRequested = false;
        _connectionStartedAtUtc = DateTimeOffset.UtcNow;
        _registeredAtUtc = null;
        SetCurrentServerName(null);
        SetState(ConnectionState.Connecting);
        TraceConnection("preconnect_transport_cleanup");
        // The previous transport is disposed before any state is reset or a new connection opened,
        // so nothing from the old socket is still being sent or received while the fields below
        // are cleared.
        await _connection.DisposeAsync();
        // Capability, batch and ZNC playback state is per connection and must be renegotiated from
        // CAP LS on every connect.
        _enabledCaps.Clear();
        _requestedCaps.Clear();
        _offeredCaps.Clear();
        _runtimeZncObserved = false;
        _lastTypingSentByTarget.Clear();
        _capUnsupportedThisSession = false;
        _openBatches.Clear();
        _bufferedBatchLineCount = 0;
        _discardedBatchRefs.Clear();
        _batchDiscardOverflowFailClosed = false;
        _explicitZncPlaybackWindows.Clear();
        // Defaults until the server sends its 005 ISUPPORT values.
        _prefixLetters = DefaultPrefixLetters;
        _prefixSymbols = DefaultPrefixSymbols;
        _channelTypes = DefaultChannelTypes;
        _statusMsgPrefixes = "";
        _chanModesA = DefaultChanModesA;
        // Channel mode classes B and C start as key and limit only, until ISUPPORT CHANMODES
        // replaces them.
        _chanModesB = "k";
        _chanModesC = "l";
        _chanModesD = DefaultChanModesD;
        // Three mode changes per line is the assumed MODES value until the server says otherwise.
        _modesPerLine = 3;
        _caseMapping = "rfc1459";
        _extendedListOptions = "";
        SupportsMonitor = false;
        MonitorLimit = null;
        NetworkName = null;
        _pendingWhois.Clear();
        _pendingWhowas.Clear();
        Channels.Clear();
        _activeNamesSnapshots.Clear();
        _historicalSelfJoinNamesVerification.Clear();
        _lastNamesSnapshots.Clear();
        _ialIds.Clear();
        _ialMarks.Clear();
        // The IAL id counter restarts at zero; it is reset atomically because it is an
        // Interlocked-managed field.
        Interlocked.Exchange(ref _nextIalId, 0);
        _pendingLagPingToken = null;
        // -1 can never equal a generation produced by the increment above, so the session counts
        // as unregistered until registration records the current generation.
        _registeredGeneration = -1;
        IsAway = false;
        CurrentAwayMessage = "";
        _saslInFlight = false;
        _awaitingServicesVersionFromNick = null;
        DetectedServicesSoftware = null;
        DetectedServicesVersionText = null;
        DetectedServicesHost = null;
        _pendingIdentifyNick = null;
        _identifyWatchExpiry = default;
        _saslSucceededThisConnection = false;
        _lastReactiveIdentifyAt = DateTime.MinValue;
        // Registration always starts from the profile's preferred nickname, and this value is what
        // the NICK line below sends.
        CurrentNick = Profile.Nickname;
        _recentPreviousSelfNick = null;
        _recentPreviousSelfNickChangedAt = default;
        _registrationNickCollisionCount = 0;
        _preferredNickRecoveryGeneration = -1;
        _preferredNickRecoverFallbackGeneration = -1;
        // Any task still waiting for a nick release reply from the old session is cancelled so its
        // awaiter does not hang.
        _preferredNickReleaseReply?.TrySetCanceled();
        _preferredNickReleaseReply = null;
        _preferredNickChangeBlockedChannel = null;
        _pendingRequestedNickname = null;
        _pendingNickRequestGeneration = -1;
        _nickCycleRunning = 0;
        // The queue is emptied item by item because a concurrent queue has no atomic clear here.
        while (_blockedNickChannels.TryDequeue(out _)) { /* drain stale entries from the previous session */ }
        _servicesIdentifyConfirmed = false;
        var endpoints = GetReconnectEndpoints();
        // An index left past the end, for example 2 after the endpoint list shrank to two entries,
        // wraps back to the first endpoint.
        if (_reconnectEndpointIndex >= endpoints.Count)
            _reconnectEndpointIndex = 0;
        var selectedEndpoint = endpoints[_reconnectEndpointIndex];
        var connectHost = selectedEndpoint.Host;
        var connectPort = selectedEndpoint.Port;
        var connectTls = selectedEndpoint.UseTls;
        // The real network host is recorded before the gateway may replace connectHost, so later
        // logic still sees the network rather than the gateway.
        _currentNetworkEndpointHost = selectedEndpoint.Host;
        // The gateway is used only for networks marked for it, not via the BNC, and only
        // when nothing has pinned a direct connection this session.
        string? gatewayHandshakeLine = null;
        // The gateway is asked for a token only when a token provider is set; a direct server
        // override pinned during this session bypasses it.
        if (Profile.UseTorreTiaGateway && !Profile.ConnectViaBnc && !_runtimeDirectServerOverride && GetGatewayToken != null)
        {
            (string? token, string? error) = await GetGatewayToken();
            if (token != null)
            {
                // One hello line to the gateway naming the real server; the registration
                // lines below follow through the same connection.
                gatewayHandshakeLine = System.Text.Json.JsonSerializer.Serialize(new { token, host = connectHost, port = connectPort, tls = connectTls });
                connectHost = GatewayHost;
                connectPort = GatewayPort;
                connectTls = true;
            }
            else if (error != null)
            {
                // An unreachable gateway is reported to the user instead of silently connecting directly.
                Error?.Invoke(new ClientErrorEventArgs { Message = $"Couldn't connect via the TorreTia gateway: {error}. Turn off the gateway for this network in its settings if you'd rather connect directly." });
                SetState(ConnectionState.Disconnected);
                // The attempt ends here without opening a transport, leaving the state
                // Disconnected rather than falling back to a direct connection.
                return;
            }
            // No token and no error: connect directly.
        }
        // STS policy is looked up by the real endpoint host and only applies to plaintext
        // attempts; for example, a plain port 6667 endpoint with a stored policy for port 6697
        // connects with TLS on 6697. Gateway routes are already TLS and skip this step.
        if (!connectTls && StsPolicyStore.Get(selectedEndpoint.Host) is { } policy)
        {
            connectPort = policy.Port;
            connectTls = true;
        }
        TraceConnection($"endpoint_selected host={connectHost} port={connectPort} tls={connectTls} via_bnc={EffectiveConnectViaBnc} gateway={gatewayHandshakeLine != null}");
        await _connection.ConnectAsync(connectHost, connectPort, connectTls, Profile.AllowInvalidCert, ct, gatewayHandshakeLine);
        // Registering is set only after the transport is open; the watchdog relies on this state
        // to tell whether registration is still pending.
        SetState(ConnectionState.Registering);
        // Registration watchdog: if the connection is still registering after 15s, report it
        // and send CAP END again so a server that ate the original CAP LS can finish registration.
        ObserveBackgroundAsync(RunRegistrationWatchdogAsync(myGeneration, sessionToken));
        // Through the BNC without SASL, the BNC login goes in PASS as identity and password, for
        // example user "me" and network "net" give "PASS me/net:password".
        if (EffectiveConnectViaBnc && !Profile.BncUseSasl)
        {
            await SendAsync($"PASS {BuildBncIdentity()}:{Profile.BncPassword}", ct);
        }
        else if (!EffectiveConnectViaBnc && !string.IsNullOrEmpty(Profile.ServerPassword))
        {
            await SendAsync($"PASS {Profile.ServerPassword}", ct);
        }
        // PASS must precede NICK and USER. Sending CAP LS 302 first lets a CAP-aware server hold
        // registration open until CAP END is sent after negotiation.
        await SendAsync("CAP LS 302", ct);
        await SendAsync($"NICK {CurrentNick}", ct);
        await SendAsync($"USER {Profile.Username} 0 * :{Profile.RealName}", ct);
    }

    private async Task RunRegistrationWatchdogAsync(long generation, CancellationToken cancellationToken)
    {
        // When the token is cancelled, Task.Delay throws OperationCanceledException, so a
        // torn-down session never reaches the checks below.
        await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
        // A generation mismatch means a newer connect or a disconnect happened during the 15
        // second wait.
        if (generation != _connectionGeneration || State != ConnectionState.Registering)
            return; // Already registered/disconnected - nothing to do.
        // When CAP is already known to be unsupported this session, sending CAP END would not
        // help, so the delay is only reported.
        if (_capUnsupportedThisSession)
        {
            Error?.Invoke(new ClientErrorEventArgs { Message = "Registration is taking unusually long." });
            return;
        }
        // Force the no-CAP path explicitly so a server that dropped the original CAP LS
        // doesn't leave us stuck in Registering with no diagnostic at all.
        Error?.Invoke(new ClientErrorEventArgs { Message = "Registration is taking unusually long - trying to force it through." });
        await SendAsync("CAP END", cancellationToken).ConfigureAwait(false);
    }

    private string BuildBncIdentity()
    {
        var username = (Profile.BncUsername ?? string.Empty).Trim();
        var network = (Profile.BncNetworkName ?? string.Empty).Trim();
        // Trimmed parts join as "user/network", and an empty network name yields the bare
        // username; for example, " alice " with no network gives "alice".
        return string.IsNullOrEmpty(network)
            ? username
            : $"{username}/{network}";
    }

    public async Task DisconnectAsync(string? reason = null, CancellationToken ct = default)
    {
        // The manual flag and the generation increment make pending watchdogs and SA follow-ups
        // treat the old session as finished.
        _manualDisconnectRequested = true;
        _preferFastReconnectAfterOwnKill = false;
        // A manual disconnect restarts from the first endpoint on the next connect.
        _reconnectEndpointIndex = 0;
        _connectionGeneration++;
        CancelSessionLifetime();
        _reconnectCts?.Cancel();
        // Without a caller-supplied reason, the QUIT carries the client's built-in quit text.
        var quit = reason ?? "Using TorreTia 0.9 Beta RC1c";
        if (_connection.IsConnected)
        {
            // A failed QUIT is ignored so the transport is still disposed and the state still
            // becomes Disconnected.
            try { await SendAsync($"QUIT :{quit}", ct); } catch { }
        }
        await _connection.DisposeAsync();
        SetState(ConnectionState.Disconnected);
    }

    public event Action<string>? OperatorCommandSubmitted;

    /// <summary>
    /// User-typed raw lines pass through this filter before SendAsync; the checks on the first word
    /// decide whether the line is translated, dropped or sent.
    /// </summary>
    public Task SendRawAsync(string line, CancellationToken ct = default)
    {
        // Client-only UMODE is translated into MODE for the current nick, and ZNC perform
        // pseudo-commands are never sent to the server.
        var commandFirstWordPreview = GetStartupCommandVerb(line);
        if (commandFirstWordPreview.Equals("UMODE", StringComparison.OrdinalIgnoreCase))
        {
            var expandedUmode = ExpandStartupCommand(line, CurrentNick);
            // A null expansion means the UMODE line could not be turned into MODE, so nothing is
            // sent.
            if (expandedUmode is null)
                return Task.CompletedTask;
            line = expandedUmode;
            ServerInfoLine?.Invoke("*** Raw command safety: translated client-only UMODE to IRC MODE for the current nickname.");
        }
        else if (commandFirstWordPreview.StartsWith('*') || commandFirstWordPreview.Equals("PERFORM", StringComparison.OrdinalIgnoreCase))
        {
            ServerInfoLine?.Invoke("*** Raw command safety: skipped ZNC perform pseudo-command. Configure the ZNC Perform module in ZNC, not as a server command.");
            return Task.CompletedTask;
        }

        // Removing empty entries means repeated spaces do not shift the MODE target and mode
        // arguments.
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "MODE <own nick> -H" goes through the channel-cycling path only when the user currently
        // has +H, is in at least one channel, and auto-cycling is enabled; otherwise it is sent as
        // typed.
        if (parts.Length >= 3 && parts[0].Equals("MODE", StringComparison.OrdinalIgnoreCase)
            && IrcEquals(parts[1], CurrentNick) && IsMinusHModeChange(parts[2])
            && ShouldAutoCycleForMinusH() && UserModes.Contains('H') && !Channels.IsEmpty)
        {
            return ChangeMinusHWithChannelCycleAsync(line, ct);
        }

        return SendAsync(line, ct);
    }

    /// <summary>
    /// These static validators check a line exactly as the send methods would format it, so the UI
    /// can reject input before calling a send method.
    /// </summary>
    public static bool TryValidateRawUserLine(string line, out string error)
        => IrcLineSafety.TryValidateUserRaw(line, out error);

    public static bool TryValidatePrivmsg(string target, string text, out string error)
        => IrcLineSafety.TryValidate(IrcMessage.Format("PRIVMSG", target, text), out error);

    public static bool TryValidateAction(string target, string text, out string error)
        => IrcLineSafety.TryValidate(IrcMessage.Format("PRIVMSG", target, $"\u0001ACTION {text}\u0001"), out error);

    public static bool TrySplitPrivmsg(string target, string text, out IReadOnlyList<string> chunks, out string error)
        => IrcLineSafety.TrySplitTrailingText("PRIVMSG", target, text, string.Empty, string.Empty, out chunks, out error);

    public static bool TrySplitNotice(string target, string text, out IReadOnlyList<string> chunks, out string error)
        => IrcLineSafety.TrySplitTrailingText("NOTICE", target, text, string.Empty, string.Empty, out chunks, out error);

    /// <summary>
    /// The ACTION prefix and suffix are passed separately so each split chunk is wrapped in its own
    /// CTCP markers instead of only the first and last chunk.
    /// </summary>
    public static bool TrySplitAction(string target, string text, out IReadOnlyList<string> chunks, out string error)
        => IrcLineSafety.TrySplitTrailingText("PRIVMSG", target, text, "\u0001ACTION ", "\u0001", out chunks, out error);

    /// <summary>
    /// The key, when given, follows the channel as a second parameter; a null key sends a plain
    /// JOIN.
    /// </summary>
    public Task JoinAsync(string channel, string? key = null, CancellationToken ct = default)
        => SendAsync(key is null ? $"JOIN {channel}" : $"JOIN {channel} {key}", ct);

    public Task PartAsync(string channel, string? reason = null, CancellationToken ct = default)
        => SendAsync(reason is null ? $"PART {channel}" : $"PART {channel} :{reason}", ct);

    /// <summary>
    /// Raised when the user sends a PRIVMSG or ACTION.
    /// </summary>
    public event Action? MessageSent;

    /// <summary>
    /// MessageSent fires before the send, so it is raised even if SendAsync later rejects or fails
    /// to send the line.
    /// </summary>
    public Task PrivmsgAsync(string target, string text, CancellationToken ct = default)
    {
        MessageSent?.Invoke();
        return SendAsync(IrcMessage.Format("PRIVMSG", target, text), ct);
    }

    public Task NoticeAsync(string target, string text, CancellationToken ct = default)
        => SendAsync(IrcMessage.Format("NOTICE", target, text), ct);

    public Task ActionAsync(string target, string text, CancellationToken ct = default)
    {
        MessageSent?.Invoke();
        return SendAsync(IrcMessage.Format("PRIVMSG", target, $"\u0001ACTION {text}\u0001"), ct);
    }

    /// <summary>
    /// The requested nickname is tracked before NICK goes out so a quick reply from the server can
    /// be matched to this request.
    /// </summary>
    public Task ChangeNickAsync(string newNick, CancellationToken ct = default)
    {
        TrackPendingNickname(newNick);
        return SendAsync($"NICK {newNick}", ct);
    }

    /// <summary>
    /// A null or empty reason sends bare AWAY, but CurrentAwayMessage is only overwritten when a
    /// reason is given.
    /// </summary>
    public Task AwayAsync(string? reason = null, CancellationToken ct = default)
    {
        // Track the away text the user just sent right away.
        if (!string.IsNullOrEmpty(reason))
            CurrentAwayMessage = reason;
        return SendAsync(string.IsNullOrEmpty(reason) ? "AWAY" : $"AWAY :{reason}", ct);
    }

    public Task WhoisAsync(string nick, CancellationToken ct = default)
        => SendAsync($"WHOIS {nick}", ct);

    /// <summary>
    /// When <paramref name="requestIdleAndSignon"/> is set, the nick is repeated so the
    /// user's own server answers with idle and signon time.
    /// </summary>
    public Task WhoisAsync(string nick, bool requestIdleAndSignon, CancellationToken ct = default)
        => SendAsync(requestIdleAndSignon ? $"WHOIS {nick} {nick}" : $"WHOIS {nick}", ct);

    public Task WhoisAsync(string target, string nick, CancellationToken ct = default)
        => SendAsync($"WHOIS {target} {nick}", ct);

    public Task KickAsync(string channel, string nick, string? reason = null, CancellationToken ct = default)
        => SendAsync(string.IsNullOrEmpty(reason) ? $"KICK {channel} {nick}" : $"KICK {channel} {nick} :{reason}", ct);

    public Task BanAsync(string channel, string mask, CancellationToken ct = default)
        => SendAsync($"MODE {channel} +b {mask}", ct);

    public Task UnbanAsync(string channel, string mask, CancellationToken ct = default)
        => SendAsync($"MODE {channel} -b {mask}", ct);

    public Task CtcpRequestAsync(string nick, string command, string? args = null, CancellationToken ct = default)
    {
        var payload = args is null ? command : $"{command} {args}";
        // The CTCP payload is wrapped in \x01 markers; for example, command VERSION with no args
        // sends "\x01VERSION\x01" to the nick.
        return SendAsync(IrcMessage.Format("PRIVMSG", nick, $"\x01{payload}\x01"), ct);
    }

    /// <summary>
    /// All nicks are joined into one ISON line with no batching, so the line length check in
    /// SendAsync applies to the whole list.
    /// </summary>
    public Task IsonAsync(IEnumerable<string> nicks, CancellationToken ct = default)
        => SendAsync($"ISON {string.Join(' ', nicks)}", ct);

    public Task WhoAsync(string channel, CancellationToken ct = default)
        => SendAsync($"WHO {channel}", ct);

    public Task InviteAsync(string nick, string channel, CancellationToken ct = default)
        => SendAsync($"INVITE {nick} {channel}", ct);

    /// <summary>
    /// Requests operator status.
    /// </summary>
    public Task OperAsync(string name, string password, CancellationToken ct = default)
        => SendOperRawAsync(name, password, ct);

    /// <summary>
    /// Sends OPER and watches for the server's answer for a short while.
    /// </summary>
    public Task SendOperRawAsync(string name, string password, CancellationToken ct = default)
    {
        // The 15 second reply window is armed before sending, and OPER goes through SendRawAsync
        // so the same raw-line rules apply.
        _operWatchExpiry = DateTime.UtcNow.AddSeconds(15);
        return SendRawAsync($"OPER {name} {password}", ct);
    }

    public Task KillAsync(string nick, string reason, CancellationToken ct = default)
        => SendAsync($"KILL {nick} :{reason}", ct);

    public Task KLineAsync(string durationMinutes, string mask, string reason, CancellationToken ct = default)
        => SendAsync($"KLINE {durationMinutes} {mask} :{reason}", ct);

    public Task GLineAsync(string durationMinutes, string mask, string reason, CancellationToken ct = default)
        => SendAsync($"GLINE {durationMinutes} {mask} :{reason}", ct);

    /// <summary>
    /// Blank or whitespace-only nicks are ignored. The folded nick is registered as pending before
    /// the send so a fast reply can find it, and it is removed again if the send throws.
    /// </summary>
    public async Task WhoWasAsync(string nick, CancellationToken ct = default)
    {
        var trimmed = nick.Trim();
        if (trimmed.Length == 0)
            return;

        var key = FoldIrcIdentifier(trimmed);
        _pendingWhowas[key] = 0;
        try
        {
            await SendAsync($"WHOWAS {trimmed}", ct).ConfigureAwait(false);
        }
        catch
        {
            _pendingWhowas.TryRemove(key, out _);
            throw;
        }
    }

    public Task ListAsync(string? query = null, CancellationToken ct = default)
    {
        var trimmed = query?.Trim();
        if (!string.IsNullOrEmpty(trimmed))
            return SendAsync($"LIST {trimmed}", ct);

        // With the U extended-LIST option, ask for channels with more than zero users.
        var command = _extendedListOptions.IndexOf('U', StringComparison.OrdinalIgnoreCase) >= 0
            ? "LIST >0"
            : "LIST";
        return SendAsync(command, ct);
    }

    /// <summary>
    /// Requests the message of the day, optionally from a named server.
    /// </summary>
    public Task RequestMotdAsync(string? server = null, CancellationToken ct = default)
    {
        var target = server?.Trim();
        return SendAsync(string.IsNullOrEmpty(target) ? "MOTD" : $"MOTD {target}", ct);
    }

    /// <summary>
    /// The cast selects the string overload, so this sends a plain MOTD.
    /// </summary>
    public Task RequestMotdAsync(CancellationToken ct = default)
        => RequestMotdAsync((string?)null, ct);

    /// <summary>
    /// Arms a 20 second window in which OPERMOTD replies are captured.
    /// </summary>
    public void BeginOperMotdReplyCapture()
    {
        _operMotdWatchExpiry = DateTime.UtcNow.AddSeconds(20);
    }

    public Task RequestOperMotdAsync(CancellationToken ct = default)
    {
        BeginOperMotdReplyCapture();
        return SendAsync("OPERMOTD", ct);
    }

    /// <summary>
    /// Requests LUSERS and watches for the replies for 20 seconds.
    /// </summary>
    public Task RequestLusersAsync(CancellationToken ct = default)
    {
        _lusersWatchExpiry = DateTime.UtcNow.AddSeconds(20);
        return SendAsync("LUSERS", ct);
    }

    public void BeginServerInfoQuery(string command)
    {
        // The command is trimmed and lowercased to match the keys in
        // TrySurfaceServerInfoQueryNumeric; for example, " LINKS " becomes "links", and replies
        // are matched for 20 seconds.
        _serverInfoQueryCommand = command.Trim().ToLowerInvariant();
        _serverInfoQueryWatchExpiry = DateTime.UtcNow.AddSeconds(20);
    }

    /// <summary>
    /// Sends SAJOIN; when it targets the current nick, the channel's NAMES are refreshed
    /// shortly afterwards.
    /// </summary>
    public async Task SaJoinAsync(string nick, string channel, CancellationToken ct = default)
    {
        // The generation is captured before the await so a reconnect during the send or the delay
        // cancels the NAMES follow-up.
        var sessionGeneration = _connectionGeneration;
        await SendAsync($"SAJOIN {nick} {channel}", ct).ConfigureAwait(false);

        if (!IrcEquals(nick, CurrentNick) || sessionGeneration != _connectionGeneration)
            return;

        // Give the server a moment to process the forced join, then refresh the roster.
        try
        {
            await Task.Delay(500, ct).ConfigureAwait(false);
            if (sessionGeneration != _connectionGeneration || State != ConnectionState.Connected)
                return;
            await SendAsync($"NAMES {channel}", ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    public async Task SaPartAsync(string nick, string channel, string? reason = null, CancellationToken ct = default)
    {
        // Same generation guard as SaJoinAsync. A whitespace-only reason is dropped and a real one
        // is trimmed and sent as trailing text.
        var sessionGeneration = _connectionGeneration;
        var suffix = string.IsNullOrWhiteSpace(reason) ? "" : $" :{reason.Trim()}";
        await SendAsync($"SAPART {nick} {channel}{suffix}", ct).ConfigureAwait(false);

        if (!IrcEquals(nick, CurrentNick) || sessionGeneration != _connectionGeneration)
            return;

        // Drop the old snapshot so only a fresh NAMES reply counts as proof of the part.
        var channelKey = FoldIrcIdentifier(channel);
        // Removing the cached snapshot means any snapshot found later must come from a NAMES reply
        // received after this SAPART.
        _lastNamesSnapshots.Remove(channelKey);

        try
        {
            await Task.Delay(500, ct).ConfigureAwait(false);
            if (sessionGeneration != _connectionGeneration || State != ConnectionState.Connected)
                return;

            await SendAsync($"NAMES {channel}", ct).ConfigureAwait(false);

            // After the initial 500 ms wait, the snapshot is polled 12 times at 250 ms intervals,
            // about 3 seconds. If no fresh NAMES reply arrives in that time, the channel is left
            // as it is.
            for (var attempt = 0; attempt < 12; attempt++)
            {
                await Task.Delay(250, ct).ConfigureAwait(false);
                if (sessionGeneration != _connectionGeneration || State != ConnectionState.Connected)
                    return;

                if (_lastNamesSnapshots.TryGetValue(channelKey, out var users))
                {
                    // Finding the own nick in the fresh roster means the forced part did not take
                    // effect, so the channel is kept.
                    if (users.Any(user => IrcEquals(user.Nick, CurrentNick)))
                        return;

                    // Re-check the channel and session right before removing it, so a
                    // replacement connection is not changed by this stale part.
                    if (!TryGetChannel(channel, out _))
                        return;

                    if (sessionGeneration != _connectionGeneration || State != ConnectionState.Connected)
                        return;

                    // The channel is removed locally and IAL ids are pruned, then ChannelParted is
                    // raised as a self part, as if the server had sent PART.
                    TryRemoveChannel(channel, out _);
                    PruneIalIds();
                    ChannelParted?.Invoke(new ChannelPartedEventArgs
                    {
                        Channel = channel,
                        Nick = CurrentNick,
                        Reason = reason,
                        IsSelf = true,
                        UserHost = null
                    });
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    public Task RequestModesAsync(string channel, CancellationToken ct = default)
        => SendAsync($"MODE {channel}", ct);

    public Task RequestBanListAsync(string channel, CancellationToken ct = default)
        => SendAsync($"MODE {channel} +b", ct);

    public Task RequestExceptListAsync(string channel, CancellationToken ct = default)
        => SendAsync($"MODE {channel} +e", ct);

    public Task RequestInviteExemptListAsync(string channel, CancellationToken ct = default)
        => SendAsync($"MODE {channel} +I", ct);

    public Task RequestUserModesAsync(CancellationToken ct = default)
        => SendAsync($"MODE {CurrentNick}", ct);

    /// <summary>
    /// Sends a MODE change string for a channel (or nick) verbatim; the caller decides the
    /// modes and masks.
    /// </summary>
    public Task SetModesAsync(string channel, string modeChangeString, CancellationToken ct = default)
        => SendAsync($"MODE {channel} {modeChangeString}", ct);

    public Task RequestTopicAsync(string channel, CancellationToken ct = default)
        => SendAsync($"TOPIC {channel}", ct);

    /// <summary>
    /// Sets a channel topic.
    /// </summary>
    public Task SetTopicAsync(string channel, string topic, CancellationToken ct = default)
        => SendAsync($"TOPIC {channel} :{topic}", ct);

    // IRCv3 MONITOR support as advertised by the server.
    public bool SupportsMonitor { get; private set; }
    public int? MonitorLimit { get; private set; }
    public event Action? MonitorCapabilitiesChanged;

    public async Task MonitorAddAsync(IEnumerable<string> nicks, CancellationToken ct = default)
    {
        // Batches are split so each MONITOR line stays within the IRC line length limit.
        foreach (var batch in BuildNickBatches("MONITOR + ", nicks, ',', null))
            await SendAsync($"MONITOR + {string.Join(',', batch)}", ct).ConfigureAwait(false);
    }

    public async Task MonitorRemoveAsync(IEnumerable<string> nicks, CancellationToken ct = default)
    {
        foreach (var batch in BuildNickBatches("MONITOR - ", nicks, ',', null))
            await SendAsync($"MONITOR - {string.Join(',', batch)}", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Groups nicks into lists whose joined form plus the prefix stays within
    /// IrcLineSafety.MaxContentBytes and, when maxItems is positive, within that count. Null, empty
    /// and whitespace-only entries are skipped.
    /// </summary>
    private static IEnumerable<IReadOnlyList<string>> BuildNickBatches(string prefix, IEnumerable<string> nicks, char separator, int? maxItems)
    {
        var batch = new List<string>();
        foreach (var raw in nicks)
        {
            var nick = raw?.Trim();
            if (string.IsNullOrWhiteSpace(nick))
                continue;

            // The byte test uses the batch as it would look with this nick appended; for example,
            // with "a,b" already in the batch and nick "c", the test measures "MONITOR + a,b,c".
            var candidate = batch.Count == 0 ? nick : string.Join(separator, batch) + separator + nick;
            var exceedsItems = maxItems is > 0 && batch.Count >= maxItems.Value;
            var exceedsBytes = Encoding.UTF8.GetByteCount(prefix + candidate) > IrcLineSafety.MaxContentBytes;
            // A batch is flushed only when it is non-empty, so a single nick that alone exceeds
            // the limit still forms a one-item batch instead of looping or being dropped.
            if (batch.Count > 0 && (exceedsItems || exceedsBytes))
            {
                yield return batch.ToArray();
                batch.Clear();
            }

            batch.Add(nick);
        }

        if (batch.Count > 0)
            yield return batch.ToArray();
    }

    public event Action<IsonResultEventArgs>? IsonResult;
    public event Action<IReadOnlyList<string>>? MonitorNicksOnline;
    public event Action<IReadOnlyList<string>>? MonitorNicksOffline;

    public event Action<CtcpReplyEventArgs>? CtcpReplyReceived;

    /// <summary>
    /// IRCv3 typing indicator (+typing TAGMSG over message-tags). No-op without the cap;
    /// "active" is sent at most once per 3s per target.
    /// </summary>
    public Task SendTypingAsync(string target, TypingState state, CancellationToken ct = default)
    {
        if (!_enabledCaps.Contains("message-tags"))
            return Task.CompletedTask;

        // Active is throttled per target to once every 3 seconds; for example, Active at 0s is
        // sent, at 2s it is skipped, and at 3.1s it is sent again. Paused does not touch the
        // timestamp.
        if (state == TypingState.Active)
        {
            var now = DateTime.UtcNow;
            if (_lastTypingSentByTarget.TryGetValue(target, out var last)
                && (now - last).TotalSeconds < 3)
            {
                return Task.CompletedTask;
            }

            _lastTypingSentByTarget[target] = now;
        }
        else if (state == TypingState.Done)
        {
            // Done clears the throttle so the next Active for this target is sent immediately.
            _lastTypingSentByTarget.Remove(target);
        }

        var value = state switch
        {
            TypingState.Active => "active",
            TypingState.Paused => "paused",
            _ => "done",
        };

        // The client-only +typing tag rides on a TAGMSG, which has no text body.
        return SendAsync($"@+typing={value} TAGMSG {target}", ct);
    }

    /// <summary>
    /// Validation failures and send exceptions are reported through Error and not thrown, so
    /// callers awaiting a command do not see send errors as exceptions.
    /// </summary>
    private async Task SendAsync(string line, CancellationToken ct = default)
    {
        // Every outbound line is validated here before it reaches the connection.
        if (!IrcLineSafety.TryValidate(line, out var validationError))
        {
            Error?.Invoke(new ClientErrorEventArgs { Message = validationError! });
            return;
        }

        try
        {
            // Operator-action listeners are notified only after the line has been handed to the
            // connection.
            await _connection.SendLineAsync(line, ct);
            // Let listeners track operator actions (KLINE, KILL, AKILL).
            if (line.StartsWith("KLINE ", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("KILL ", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("AKILL ", StringComparison.OrdinalIgnoreCase)
                || (line.StartsWith("PRIVMSG ", StringComparison.OrdinalIgnoreCase)
                    && line.Contains(" :AKILL ", StringComparison.OrdinalIgnoreCase)))
            {
                // Listener exceptions are swallowed here so they cannot reach the outer catch and
                // report a line that was already sent as "Failed to send line."
                try
                {
                    OperatorCommandSubmitted?.Invoke(line);
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            Error?.Invoke(new ClientErrorEventArgs { Message = "Failed to send line.", Exception = ex });
        }
    }

    /// <summary>
    /// Returns true when a numeric belongs to the armed server-info query and has been raised as a
    /// ServerInfoQueryLine; it returns false when the window has expired, no query is armed, or the
    /// numeric is unrelated.
    /// </summary>
    private bool TrySurfaceServerInfoQueryNumeric(int numeric, IrcMessage msg)
    {
        if (_serverInfoQueryWatchExpiry <= DateTime.UtcNow || string.IsNullOrWhiteSpace(_serverInfoQueryCommand))
            return false;

        var command = _serverInfoQueryCommand;
        // The numeric ranges per command decide which replies belong to the query; for example, an
        // armed "links" query accepts only 364 and 365.
        var isRelevant = command switch
        {
            "links" => numeric is 364 or 365,
            "map" => numeric is 6 or 7,
            "trace" => numeric is >= 200 and <= 209 or 261 or 262,
            "info" => numeric is 371 or 374,
            "admin" => numeric is >= 256 and <= 259,
            "stats" => numeric is >= 210 and <= 250,
            "lusers" => numeric is >= 251 and <= 255 or 265 or 266,
            "sversion" => numeric is 351,
            "servertime" => numeric is 391,
            _ => false
        };
        if (!isRelevant)
            return false;

        // Parameter 0 of a numeric is the recipient nick and is dropped whenever other parameters
        // follow. The trailing text is the last parameter, so it is joined once with the counts.
        var firstVariableParameterIndex = msg.Parameters.Count > 1 ? 1 : 0;
        var text = string.Join(' ', msg.Parameters.Skip(firstVariableParameterIndex));

        // The terminal numeric ends the query; sversion and servertime replies are single lines,
        // so any matching reply ends them.
        var terminal = command switch
        {
            "links" => numeric == 365,
            "map" => numeric == 7,
            "trace" => numeric == 262,
            "info" => numeric == 374,
            "admin" => numeric == 259,
            "stats" => numeric == 219,
            "lusers" => numeric == 266,
            "sversion" => true,
            "servertime" => true,
            _ => false
        };
        if (string.IsNullOrWhiteSpace(text))
            text = $"IRC numeric {numeric:000}";
        ServerInfoQueryLine?.Invoke(new ServerInfoQueryLineEventArgs { Command = command, Numeric = numeric, Text = text, IsTerminal = terminal, Raw = msg.Raw });
        if (terminal)
        {
            // Clearing the expiry and command on a terminal reply stops later numerics from being
            // claimed; without a terminal reply, the window simply runs out after 20 seconds.
            _serverInfoQueryWatchExpiry = DateTime.MinValue;
            _serverInfoQueryCommand = null;
        }

        return true;
    }
}
