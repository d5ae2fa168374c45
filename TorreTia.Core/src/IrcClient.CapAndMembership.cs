/*
 * Runs IRCv3 capability negotiation, SASL PLAIN login, automatic reconnection after transport
 * loss, and the in-memory tables of channels and their members, which it updates from JOIN, PART,
 * KICK, QUIT, NICK, CHGHOST and TOPIC. Negotiation is a fixed sequence. CAP LS collects offers
 * into _offeredCaps, possibly over several continuation lines. The wanted ones go into
 * _requestedCaps and one CAP REQ. ACK and NAK drain that set. Only when it is empty does
 * registration go on, either with AUTHENTICATE PLAIN (later answered by HandleAuthenticate) or
 * with CAP END. Reconnects are chained through _reconnectCts, which marks the one live attempt.
 * Every channel or nick lookup first tries the exact key and then falls back to an IrcEquals scan.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;

namespace TorreTia.Core;

public sealed partial class IrcClient : IAsyncDisposable
{
    /// <summary>
    /// Turns a join-failure numeric into an Error event, an optional network-specific hint line and
    /// a ChannelJoinFailed event. A message without a channel parameter is dropped with no event.
    /// The reason is trimmed and its trailing periods removed, so exactly one period is added. For
    /// example, "Cannot join channel (+b)." for #x becomes "Can't join #x - Cannot join channel
    /// (+b).".
    /// </summary>
    private void ReportJoinFailure(IrcMessage msg, int numeric, string reason)
    {
        if (msg.Parameters.Count <= 1)
        {
            return;
        }

        var channel = msg.Parameters[1];
        var normalizedReason = reason.Trim().TrimEnd('.');
        Error?.Invoke(new ClientErrorEventArgs
        {
            Message = $"Can't join {channel} - {normalizedReason}."
        });

        // Hint lines are only produced when the resolved network names include DALnet, and only
        // for numerics 474, 473, 475, 471 and 477. Any other numeric maps to null, and no line is
        // printed.
        var network = NetworkServicesCatalog.ResolveForProfile(NetworkName, Profile.Name, Profile.Host);
        if (network.NetworkNames.Any(name => string.Equals(name, "DALnet", StringComparison.OrdinalIgnoreCase)))
        {
            var detail = numeric switch
            {
                474 => $"*** {channel}: Banned (+b). If you have ChanServ access, use /msg ChanServ@services.dal.net INVITE {channel} or ask a channel operator for help.",
                473 => $"*** {channel}: Invite-only (+i). If you have ChanServ access, use /msg ChanServ@services.dal.net INVITE {channel}.",
                475 => $"*** {channel}: Channel key required/incorrect (+k). Update the saved channel key or request an authorised ChanServ invite.",
                471 => $"*** {channel}: Channel full (+l). Retry later or request an authorised ChanServ invite.",
                477 => $"*** {channel}: NickServ identification required (+R). TorreTia will retry saved auto-join channels after NickServ confirms login.",
                _ => null
            };

            if (detail is not null)
            {
                ServerInfoLine?.Invoke(detail);
            }
        }

        // A 477 marks the channel for a retry after identification only if all of these hold:
        // auto-identify is on, the channel is in the saved auto-join list (trimmed, compared with
        // IRC case folding), the retry set belongs to the current connection generation, and the
        // channel is not already in the set. Add returning false suppresses a repeated notice.
        if (numeric == 477
            && Profile.AutoIdentify
            && Profile.AutoJoinChannels.Any(c => IrcEquals(c.Trim(), channel))
            && _restrictedAutoJoinRetryGeneration == _connectionGeneration
            && _restrictedAutoJoinRetry.Add(channel))
        {
            ServerInfoLine?.Invoke($"*** {channel} requires identification; will retry this auto-join after NickServ confirms login.");
        }

        // Raised after the notices for every failure that named a channel, carrying the normalized
        // reason.
        ChannelJoinFailed?.Invoke(new ChannelJoinFailedEventArgs
        {
            Channel = channel,
            Numeric = numeric,
            Reason = normalizedReason
        });
    }

    /// <summary>
    /// Walks the InnerException chain from the outermost exception inward and returns the first
    /// SocketException found, or null when there is none. Only InnerException is followed, so for
    /// an AggregateException just its first inner exception is examined.
    /// </summary>
    private static SocketException? FindSocketFailure(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is SocketException socketFailure)
            {
                return socketFailure;
            }
        }
        return null;
    }

    /// <summary>
    /// Logs the transport loss, with socket and native error codes when a SocketException is in the
    /// chain, and cancels the session lifetime before any state change. After a requested
    /// disconnect it only moves to Disconnected and never schedules a reconnect.
    /// </summary>
    private void OnDisconnected(Exception ex)
    {
        var socketFailure = FindSocketFailure(ex);
        var socketDetail = socketFailure is null
            ? string.Empty
            : $" socket_error={socketFailure.SocketErrorCode} native_error={socketFailure.NativeErrorCode}";
        TraceConnection($"transport_disconnected exception_type={ex.GetType().Name}{socketDetail} manual={_manualDisconnectRequested}");
        CancelSessionLifetime();

        if (_manualDisconnectRequested)
        {
            SetState(ConnectionState.Disconnected);
            return;
        }

        // Ignore late callbacks from an already-replaced connection's Run() loop.
        if (State == ConnectionState.Disconnected)
        {
            return;
        }

        // An unexpected loss of a live connection raises an Error event carrying the exception and
        // starts the backoff reconnect chain.
        SetState(ConnectionState.Disconnected);
        Error?.Invoke(new ClientErrorEventArgs
        {
            Message = "You have been disconnected. Reconnecting shortly...",
            Exception = ex
        });
        ScheduleReconnect();
    }

    /// <summary>
    /// Returns the delay to use now and doubles the stored delay for the next call, capped at
    /// MaxReconnectDelay. With a stored 5 s and a cap of 60 s, the calls return 5, 10, 20, 40, 60,
    /// 60, because min(80, 60) is 60. After the client's own kill, one call returns
    /// OwnKillReconnectDelay and clears the flag, and the backoff does not advance on that call.
    /// </summary>
    private TimeSpan TakeNextReconnectDelay()
    {
        if (_preferFastReconnectAfterOwnKill)
        {
            _preferFastReconnectAfterOwnKill = false;
            return OwnKillReconnectDelay;
        }

        var delay = _reconnectDelay;
        _reconnectDelay = TimeSpan.FromSeconds(Math.Min(_reconnectDelay.TotalSeconds * 2, MaxReconnectDelay.TotalSeconds));
        return delay;
    }

    /// <summary>
    /// Keeps at most one live scheduled attempt: the previous source is cancelled, and a fresh one
    /// becomes _reconnectCts. An earlier attempt's finally block disposes its own source, so
    /// cancelling a stale reference can throw ObjectDisposedException, which is ignored.
    /// </summary>
    private void ScheduleReconnect()
    {
        if (_manualDisconnectRequested)
        {
            TraceConnection("reconnect_skipped_manual_disconnect");
            return;
        }

        // Cancel any previously scheduled delay, then bind this attempt to a fresh token.
        try { _reconnectCts?.Cancel(); } catch (ObjectDisposedException) { }
        var cts = new CancellationTokenSource();
        _reconnectCts = cts;

        // The delay is taken before the task starts, so each scheduling advances the backoff even
        // if the attempt is later superseded.
        var delay = TakeNextReconnectDelay();
        TraceConnection($"reconnect_scheduled delay_seconds={delay.TotalSeconds:0}");

        _ = Task.Run(async () =>
        {
            try
            {
                try
                {
                    // Cancellation during the wait means a newer schedule or a manual disconnect
                    // took over, so the task exits quietly.
                    await Task.Delay(delay, cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                // Re-checked after the wait. The token may have been cancelled, a manual
                // disconnect may have been requested, or a newer ScheduleReconnect may have
                // replaced _reconnectCts. Any of these abandons this attempt.
                if (cts.IsCancellationRequested || _manualDisconnectRequested || !ReferenceEquals(_reconnectCts, cts))
                {
                    TraceConnection("reconnect_skipped_cancelled_or_superseded");
                    return;
                }
                // Another path may already have brought the connection to Registering or beyond,
                // and a second connect must not be started on top of it.
                if (State is ConnectionState.Registering or ConnectionState.Identifying or ConnectionState.Connected)
                {
                    TraceConnection("reconnect_skipped_already_active");
                    return;
                }

                TraceConnection("reconnect_attempt_begin");
                try
                {
                    // Connects with this attempt's token, so a later ScheduleReconnect also
                    // cancels a connect that is still in progress.
                    await ConnectAsync(cts.Token);
                }
                catch
                {
                    // Only the still-current attempt advances to the next endpoint and
                    // reschedules. The nested call installs a new source before this task's
                    // finally runs, so the ReferenceEquals check there leaves that new source in
                    // place.
                    if (!cts.IsCancellationRequested && !_manualDisconnectRequested && ReferenceEquals(_reconnectCts, cts))
                    {
                        TraceConnection("reconnect_attempt_failed_advancing_endpoint");
                        AdvanceReconnectEndpoint();
                        // Retry with growing backoff until the connection comes up or we're
                        // cancelled — this is what makes rapid disconnect loops self-heal.
                        ScheduleReconnect();
                    }
                }
            }
            finally
            {
                // The field is cleared only if it still refers to this attempt. The source is
                // always disposed, since no later code here uses it.
                if (ReferenceEquals(_reconnectCts, cts))
                {
                    _reconnectCts = null;
                }
                cts.Dispose();
            }
        });
    }

    /// <summary>
    /// Dispatches on the CAP subcommand in the second parameter. The capability tokens come from
    /// the trailing text, split on spaces with empty entries dropped.
    /// </summary>
    private void HandleCap(IrcMessage msg)
    {
        // CapabilityChanged fires only when the enabled set actually changes, so a duplicate ACK,
        // or a DEL of a capability that was never enabled, stays silent. Blank names are ignored.
        void SetEnabled(string cap, bool enabled)
        {
            if (string.IsNullOrWhiteSpace(cap)) return;
            if (enabled ? _enabledCaps.Add(cap) : _enabledCaps.Remove(cap))
                CapabilityChanged?.Invoke(cap, enabled);
        }

        // Builds one CAP REQ from newly offered names that are desired and neither enabled nor
        // pending. Names are de-duplicated case-insensitively. sasl is allowed only when SASL is
        // configured and PLAIN is offered. Each name is marked pending before the send, and
        // nothing is sent when the list is empty.
        void RequestNewlyAvailable(IEnumerable<string> names)
        {
            var toReq = new List<string>();
            foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!DesiredCapabilities.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                if (_enabledCaps.Contains(name) || _requestedCaps.Contains(name)) continue;
                if (name.Equals("sasl", StringComparison.OrdinalIgnoreCase)
                    && !(WantsSasl() && ServerOffersSaslPlain())) continue;

                _requestedCaps.Add(name);
                toReq.Add(name);
            }
            if (toReq.Count > 0)
                ObserveBackgroundAsync(SendAsync("CAP REQ :" + string.Join(' ', toReq)));
        }

        // Does nothing until every requested capability has been answered and the client is still
        // Registering. Then it starts SASL if sasl was enabled, SASL is configured and no exchange
        // is running yet, and otherwise sends CAP END. The timeout watcher is tied to the
        // generation and session token current at this moment.
        void ContinueRegistrationAfterCapResponses()
        {
            if (State != ConnectionState.Registering || _requestedCaps.Count > 0)
                return;

            var connectionGeneration = _connectionGeneration;
            if (_enabledCaps.Contains("sasl")
                && WantsSasl()
                && !_saslInFlight)
            {
                _saslInFlight = true;
                ObserveBackgroundAsync(SendAsync("AUTHENTICATE PLAIN"));
                ObserveBackgroundAsync(SaslTimeoutAsync(connectionGeneration, CurrentSessionToken));
            }
            else
                ObserveBackgroundAsync(SendAsync("CAP END"));
        }

        // Without a subcommand there is nothing to handle. A null trailing yields no tokens.
        if (msg.Parameters.Count < 2) return;
        var sub = msg.Parameters[1].ToUpperInvariant();
        var tokens = (msg.Trailing ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);

        switch (sub)
        {
            case "LS":
            {
                // A "*" in the third parameter marks a multi-line LS. Offers accumulate in
                // _offeredCaps, and nothing is requested until the final line arrives. Negated
                // tokens and blank names are skipped.
                var hasContinuation = msg.Parameters.Count >= 3 && msg.Parameters[2] == "*";
                foreach (var token in tokens)
                {
                    var (name, value, negated) = ParseCapabilityToken(token);
                    if (negated || string.IsNullOrWhiteSpace(name)) continue;

                    _offeredCaps[name] = value;

                    // An sts offer whose value parses into a port and a duration is stored as a
                    // policy for the host in use, which is the endpoint host if one is set and
                    // otherwise the profile host.
                    if (name.Equals("sts", StringComparison.OrdinalIgnoreCase) && value is not null
                        && StsPolicyStore.TryParse(value, out var stsPort, out var stsDuration))
                    {
                        StsPolicyStore.Set(_currentNetworkEndpointHost ?? Profile.Host, stsPort, stsDuration);
                    }
                }
                if (hasContinuation) break;

                // On the final LS line every offered desired capability becomes pending. sasl is
                // included only when SASL is configured and PLAIN is among the offered mechanisms.
                foreach (var cap in _offeredCaps.Keys.Where(cap => DesiredCapabilities.Contains(cap, StringComparer.OrdinalIgnoreCase))
                    .Where(cap => !cap.Equals("sasl", StringComparison.OrdinalIgnoreCase)
                        || (WantsSasl() && ServerOffersSaslPlain())).ToArray())
                    _requestedCaps.Add(cap);

                // Makes a silent SASL downgrade visible: the server offers sasl, but without
                // PLAIN, so registration goes on without authentication.
                if (WantsSasl() && _offeredCaps.ContainsKey("sasl") && !ServerOffersSaslPlain())
                    Error?.Invoke(new ClientErrorEventArgs { Message = "SASL is configured, but this network does not offer the PLAIN mechanism TorreTia uses - connecting without SASL." });

                // All pending names go out in a single CAP REQ. If nothing is wanted, negotiation
                // ends at once with CAP END.
                if (_requestedCaps.Count > 0)
                    ObserveBackgroundAsync(SendAsync("CAP REQ :" + string.Join(' ', _requestedCaps)));
                else
                    ObserveBackgroundAsync(SendAsync("CAP END"));
                break;
            }
            case "ACK":
            {
                // Each acknowledged name leaves the pending set. A "-" prefix marks it as disabled
                // rather than enabled. Registration is then re-evaluated, because this ACK may
                // have been the last outstanding answer.
                foreach (var token in tokens)
                {
                    var (name, _, negated) = ParseCapabilityToken(token);
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    _requestedCaps.Remove(name);
                    SetEnabled(name, !negated);
                }
                ContinueRegistrationAfterCapResponses();
                break;
            }
            case "NAK":
            {
                // The network refused our CAP REQ (e.g. it doesn't support SASL).
                // The following CAP END still completes registration — but say so,
                // or a failed SASL attempt is completely invisible to the user.
                var nakedCaps = (msg.Trailing ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Refused names also leave the pending set, so registration does not wait forever
                // on capabilities that will never be enabled.
                var naked = new List<string>();
                foreach (var token in nakedCaps)
                {
                    var name = ParseCapabilityToken(token).Name;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    _requestedCaps.Remove(name);
                    naked.Add(name);
                }
                if (naked.Contains("sasl", StringComparer.OrdinalIgnoreCase) && WantsSasl())
                    Error?.Invoke(new ClientErrorEventArgs { Message = "SASL is configured, but this network refused it - connecting without it." });

                ContinueRegistrationAfterCapResponses();
                break;
            }
            case "NEW":
            {
                // Capabilities appearing after registration (cap-notify). Only react to the
                // ones we actually want and that aren't already enabled or in flight.
                var addedNames = new List<string>();
                foreach (var token in tokens)
                {
                    var (name, value, negated) = ParseCapabilityToken(token);
                    if (negated || string.IsNullOrWhiteSpace(name)) continue;
                    // Every new offer is recorded, including unwanted ones, so later checks of the
                    // offered mechanisms see the current server list.
                    _offeredCaps[name] = value;
                    addedNames.Add(name);
                }
                // sasl is excluded from mid-session requests, so SASL is only negotiated during
                // the initial LS round.
                RequestNewlyAvailable(addedNames.Where(n => !n.Equals("sasl", StringComparison.OrdinalIgnoreCase)));
                break;
            }
            case "DEL":
            {
                // A withdrawn capability is dropped from the offered, pending and enabled sets.
                // CapabilityChanged(false) fires only if it had been enabled.
                foreach (var token in tokens)
                {
                    var name = ParseCapabilityToken(token).Name;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    _offeredCaps.Remove(name);
                    _requestedCaps.Remove(name);
                    SetEnabled(name, false);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Acts only while a SASL exchange is in flight, and only on the server's "+" prompt. The
    /// credentials are the bouncer identity and password when connecting through a bouncer with
    /// bouncer SASL on, and the profile's SASL fields otherwise.
    /// </summary>
    private void HandleAuthenticate(IrcMessage msg)
    {
        if (!_saslInFlight) return;

        if (msg.Parameters.Count > 0 && msg.Parameters[0] == "+")
        {
            string saslUser;
            string saslSecret;

            if (EffectiveConnectViaBnc && Profile.BncUseSasl)
            {
                saslUser = BuildBncIdentity();
                saslSecret = Profile.BncPassword;
            }
            else
            {
                saslUser = Profile.SaslUsername;
                saslSecret = Profile.SaslPassword;
            }

            // SASL PLAIN identity string
            // Format: [authzid] NUL authcid NUL passwd
            // TorreTia uses the same full identity for both authorization and
            // authentication, matching common ZNC authz/authcid configurations.
            var payload = $"{saslUser}\0{saslUser}\0{saslSecret}";
            // The NUL-separated payload is UTF-8 encoded and then Base64 encoded before being
            // chunked.
            var authStr = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));

            // Send in 400-char chunks (per IRCv3 spec).
            for (var i = 0; i < authStr.Length; i += 400)
            {
                // A 950-character string goes out as chunks of 400, 400 and 150 with no
                // terminator. An 800-character string goes out as 400 and 400, followed by
                // "AUTHENTICATE +". An empty string skips the loop and sends only "+".
                var chunk = authStr.Substring(i, Math.Min(400, authStr.Length - i));
                ObserveBackgroundAsync(SendAsync($"AUTHENTICATE {chunk}"));
            }

            // If the response was an exact multiple of 400, send terminator.
            if (authStr.Length == 0 || authStr.Length % 400 == 0)
                ObserveBackgroundAsync(SendAsync("AUTHENTICATE +"));
        }
    }

    /// <summary>
    /// Tries the exact dictionary key first. It then scans for a key equal under IRC case folding,
    /// so "#Chan" finds an entry stored as "#chan". On a miss the out value is null, despite the
    /// non-null type.
    /// </summary>
    private bool TryGetChannel(string name, out ChannelState channel)
    {
        if (Channels.TryGetValue(name, out channel!))
        {
            return true;
        }

        foreach (var entry in Channels)
        {
            if (!IrcEquals(entry.Key, name))
            {
                continue;
            }

            channel = entry.Value;
            return true;
        }

        channel = null!;
        return false;
    }

    /// <summary>
    /// Removes by exact key, or else by the first key equal under IRC folding. Returns false, with
    /// a null out value, when neither is present or another thread removed the entry first.
    /// </summary>
    private bool TryRemoveChannel(string name, out ChannelState channel)
    {
        if (Channels.TryRemove(name, out channel!) && channel is not null)
        {
            return true;
        }

        foreach (var key in Channels.Keys)
        {
            if (!IrcEquals(key, name))
            {
                continue;
            }

            if (Channels.TryRemove(key, out channel!) && channel is not null)
            {
                return true;
            }
        }

        channel = null!;
        return false;
    }

    /// <summary>
    /// Same exact-then-folded lookup as for channels, applied to one channel's user table.
    /// </summary>
    private bool TryGetChannelUser(ChannelState channel, string nick, out ChannelUser user)
    {
        if (channel.Users.TryGetValue(nick, out user!))
        {
            return true;
        }

        foreach (var entry in channel.Users)
        {
            if (!IrcEquals(entry.Key, nick))
            {
                continue;
            }

            user = entry.Value;
            return true;
        }

        user = null!;
        return false;
    }

    /// <summary>
    /// Same exact-then-folded removal as for channels. Only the first folded match is removed.
    /// </summary>
    private bool TryRemoveChannelUser(ChannelState channel, string nick, out ChannelUser user)
    {
        if (channel.Users.TryRemove(nick, out user!) && user is not null)
        {
            return true;
        }

        foreach (var key in channel.Users.Keys)
        {
            if (!IrcEquals(key, nick))
            {
                continue;
            }

            if (channel.Users.TryRemove(key, out user!) && user is not null)
            {
                return true;
            }
        }

        user = null!;
        return false;
    }

    /// <summary>
    /// Keeps at most one entry per IRC-folded nick. If a key differs from user.Nick only in case,
    /// it is removed before storing under the new spelling. For example, a stored "Alice" followed
    /// by an incoming "alice" leaves only "alice". A key with identical spelling is simply
    /// overwritten by the indexer.
    /// </summary>
    private void SetChannelUser(ChannelState channel, ChannelUser user)
    {
        foreach (var existingNick in channel.Users.Keys)
        {
            if (!IrcEquals(existingNick, user.Nick) || existingNick == user.Nick)
            {
                continue;
            }

            TryRemoveChannelUser(channel, existingNick, out _);
            break;
        }

        channel.Users[user.Nick] = user;
    }

    public bool TryGetChannelState(string name, out ChannelState channel)
        => TryGetChannel(name, out channel);

    public bool TryGetChannelUserState(string channelName, string nick, out ChannelUser user)
    {
        if (TryGetChannel(channelName, out var channel) && TryGetChannelUser(channel, nick, out user))
        {
            return true;
        }

        user = null!;
        return false;
    }

    public bool IsOnChannel(string channelName)
    {
        return TryGetChannel(channelName, out _);
    }

    /// <summary>
    /// Rebuilds local state for a channel that a bouncer reports as already joined. It creates the
    /// channel if needed, adds our own nick if absent, and raises ChannelJoined flagged as a
    /// membership recovery. Returns true only when the channel record had to be created. A blank or
    /// non-channel name returns false and raises no event.
    /// </summary>
    public bool RestoreBouncerJoinedChannelMembership(string channelName)
    {
        if (string.IsNullOrWhiteSpace(channelName) || !IsChannelName(channelName))
        {
            return false;
        }

        var wasMissing = !TryGetChannel(channelName, out var channel);
        if (wasMissing)
        {
            channel = GetOrCreateChannel(channelName);
        }

        if (!string.IsNullOrWhiteSpace(CurrentNick) && !TryGetChannelUser(channel, CurrentNick, out _))
        {
            SetChannelUser(channel, new ChannelUser { Nick = CurrentNick });
            EnsureIalId(CurrentNick);
        }

        // Deliberately dispatch only the local membership event. The bouncer
        // already proved this channel is joined; a duplicate JOIN command would
        // produce the false-positive "taking too long" network error.
        ChannelJoined?.Invoke(new ChannelJoinedEventArgs
        {
            Channel = channelName,
            Nick = CurrentNick,
            IsSelf = true,
            IsMembershipRecovery = true
        });

        return wasMissing;
    }

    /// <summary>
    /// Snapshots are keyed by the folded channel name. A missing entry yields an empty array rather
    /// than null.
    /// </summary>
    public IReadOnlyList<ChannelUser> GetLastNamesSnapshot(string channelName)
    {
        var key = FoldIrcIdentifier(channelName);
        return _lastNamesSnapshots.TryGetValue(key, out var snapshot) ? snapshot : Array.Empty<ChannelUser>();
    }

    public bool IsChannelUser(string channelName, string nick)
    {
        return TryGetChannelUserState(channelName, nick, out _);
    }

    /// <summary>
    /// A new channel is stored under the name exactly as given. Later lookups still match it
    /// through folding.
    /// </summary>
    private ChannelState GetOrCreateChannel(string name)
    {
        if (!TryGetChannel(name, out var channel))
        {
            channel = new ChannelState { Name = name };
            Channels[name] = channel;
        }

        return channel;
    }

    /// <summary>
    /// The channel comes from the first parameter, or from the trailing text when there is none.
    /// With extended join, the second parameter is the account, where "*" means none, and a third
    /// parameter means the trailing text is the real name. Our own join creates the channel record.
    /// A join by another user to an untracked channel is ignored entirely, with no event.
    /// </summary>
    private void HandleJoin(IrcMessage msg)
    {
        var channel = msg.Parameters.Count > 0 ? msg.Parameters[0] : (msg.Trailing ?? "");
        var nick = msg.PrefixNick ?? "";
        var isSelf = IrcEquals(nick, CurrentNick);

        string? account = null;
        if (msg.Parameters.Count >= 2 && msg.Parameters[1] != "*")
        {
            account = msg.Parameters[1];
        }

        var userHost = msg.PrefixUser != null && msg.PrefixHost != null
            ? $"{msg.PrefixUser}@{msg.PrefixHost}"
            : null;

        ChannelState? cs = null;
        if (isSelf)
        {
            cs = GetOrCreateChannel(channel);
        }
        else if (TryGetChannel(channel, out var existing))
        {
            cs = existing;
        }

        if (cs is null)
        {
            return;
        }

        SetChannelUser(cs, new ChannelUser
        {
            Nick = nick,
            Account = account,
            User = msg.PrefixUser,
            Host = msg.PrefixHost,
            RealName = msg.Parameters.Count >= 3 ? msg.Trailing : null
        });
        // The shared identity bookkeeping is updated before the event, so handlers already see the
        // joiner's id and known host details.
        EnsureIalId(nick);
        EnrichKnownIdentity(nick, msg.PrefixUser, msg.PrefixHost);
        ShareExistingIdentity(nick);

        ChannelJoined?.Invoke(new ChannelJoinedEventArgs
        {
            Channel = channel,
            Nick = nick,
            IsSelf = isSelf,
            UserHost = userHost
        });

        // Only our own joins trigger a history fetch, and only when chathistory was negotiated.
        // The request is tagged with the current generation so that a stale fetch drops itself.
        if (isSelf && _enabledCaps.Contains("draft/chathistory"))
        {
            ObserveBackgroundAsync(RequestChatHistoryAsync(channel, _connectionGeneration));
        }
    }

    public bool CanRequestChatHistory
        => State == ConnectionState.Connected
            && _enabledCaps.Contains("draft/chathistory");

    public bool CanRequestZncBufferPlayback
        => State == ConnectionState.Connected && IsZncSession;

    /// <summary>
    /// Records a playback window, keyed by the folded channel name, from now until now plus the
    /// window lifetime, then asks the bouncer's *status to replay the buffer. The window exists
    /// before the send. If the send throws, the window is removed and the exception propagates.
    /// </summary>
    public async Task RequestZncChannelBufferPlaybackAsync(string target)
    {
        if (!CanRequestZncBufferPlayback || string.IsNullOrWhiteSpace(target) || !IsChannelName(target))
            return;

        var key = FoldIrcIdentifier(target);
        var requestedAt = DateTimeOffset.UtcNow;
        var playbackWindow = new ExplicitZncPlaybackWindow(requestedAt, requestedAt.Add(ExplicitZncPlaybackWindowLifetime));
        _explicitZncPlaybackWindows[key] = playbackWindow;

        try
        {
            await SendAsync("PRIVMSG *status :PlayBuffer " + target, CurrentSessionToken).ConfigureAwait(false);
        }
        catch
        {
            _explicitZncPlaybackWindows.TryRemove(key, out _);
            throw;
        }
    }

    /// <summary>
    /// Returns a completed task when history is unavailable or the target is blank. The limit is
    /// clamped to 1..500, so 0 becomes 1 and 1000 becomes 500. The time is converted to UTC and
    /// formatted with millisecond precision and a Z suffix, using the invariant culture.
    /// </summary>
    public Task RequestOlderChatHistoryAsync(string target, DateTimeOffset before, int limit = 500)
    {
        if (!CanRequestChatHistory || string.IsNullOrWhiteSpace(target))
            return Task.CompletedTask;

        limit = Math.Clamp(limit, 1, 500);
        var timestamp = before.ToUniversalTime()
            .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
        return SendAsync($"CHATHISTORY BEFORE {target} timestamp={timestamp} {limit}", CurrentSessionToken);
    }

    /// <summary>
    /// The 300 ms wait uses the session token, so a session ending mid-wait cancels the task
    /// instead of sending. The request is then dropped if the generation changed, the client is no
    /// longer Connected, or the channel is no longer joined.
    /// </summary>
    private async Task RequestChatHistoryAsync(string target, long sessionGeneration)
    {
        var token = CurrentSessionToken;
        await Task.Delay(300, token).ConfigureAwait(false);
        if (sessionGeneration != _connectionGeneration
                || State != ConnectionState.Connected
                || !IsOnChannel(target))
            return;

        await SendAsync("CHATHISTORY LATEST " + target + " * 500", token).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the parting nick from the channel. Our own part removes the whole channel record.
    /// The event is raised even for an untracked channel. The reason is the last parameter, present
    /// only when there is more than one.
    /// </summary>
    private void HandlePart(IrcMessage msg)
    {
        var channel = msg.Parameters.Count > 0 ? msg.Parameters[0] : "";
        var nick = msg.PrefixNick ?? "";
        var isSelf = IrcEquals(nick, CurrentNick);
        var userHost = msg.PrefixUser != null && msg.PrefixHost != null
            ? $"{msg.PrefixUser}@{msg.PrefixHost}"
            : null;

        if (TryGetChannel(channel, out var cs))
        {
            TryRemoveChannelUser(cs, nick, out _);
            if (isSelf)
            {
                TryRemoveChannel(channel, out _);
            }
        }

        PruneIalIds();

        ChannelParted?.Invoke(new ChannelPartedEventArgs
        {
            Channel = channel,
            Nick = nick,
            Reason = msg.Parameters.Count > 1 ? msg.Parameters[^1] : null,
            IsSelf = isSelf,
            UserHost = userHost
        });
    }

    /// <summary>
    /// Requires both a channel and a target. The kicker falls back to the raw prefix and then to
    /// "server".
    /// </summary>
    private void HandleKick(IrcMessage msg)
    {
        if (msg.Parameters.Count < 2)
        {
            return;
        }

        var channel = msg.Parameters[0];
        var kicked = msg.Parameters[1];
        var kicker = msg.PrefixNick ?? msg.Prefix ?? "server";
        var isSelfKicked = IrcEquals(kicked, CurrentNick);
        string? userHost = null;

        if (TryGetChannel(channel, out var cs))
        {
            // The user@host is read before the member is removed, since it is gone afterwards. A
            // missing half becomes "*"; for example, a null user with host "h" gives "*@h".
            if (TryGetChannelUser(cs, kicked, out var user) && (!string.IsNullOrWhiteSpace(user.User) || !string.IsNullOrWhiteSpace(user.Host)))
            {
                userHost = $"{user.User ?? "*"}@{user.Host ?? "*"}";
            }

            TryRemoveChannelUser(cs, kicked, out _);
            if (isSelfKicked)
            {
                TryRemoveChannel(channel, out _);
            }
        }

        // Runs even when the channel was untracked, so the identity tables are pruned after every
        // kick.
        PruneIalIds();

        UserKicked?.Invoke(new ChannelKickedEventArgs
        {
            Channel = channel,
            Nick = kicked,
            Kicker = kicker,
            Reason = msg.Parameters.Count > 2 ? msg.Parameters[^1] : null,
            UserHost = userHost,
            IsSelf = isSelfKicked
        });
    }

    /// <summary>
    /// Removes the nick from every tracked channel and reports which ones it was in. Its identity
    /// id and marks are dropped by folded nick.
    /// </summary>
    private void HandleQuit(IrcMessage msg)
    {
        var nick = msg.PrefixNick ?? "";
        var userHost = msg.PrefixUser != null && msg.PrefixHost != null
            ? $"{msg.PrefixUser}@{msg.PrefixHost}"
            : null;
        var affected = new List<string>();
        foreach (var cs in Channels.Values)
        {
            if (TryRemoveChannelUser(cs, nick, out _))
            {
                affected.Add(cs.Name);
            }
        }

        _ialIds.TryRemove(FoldIrcIdentifier(nick), out _);
        _ialMarks.TryRemove(FoldIrcIdentifier(nick), out _);

        UserQuit?.Invoke(new UserQuitEventArgs
        {
            Nick = nick,
            Reason = msg.Trailing,
            AffectedChannels = affected,
            UserHost = userHost
        });
    }

    /// <summary>
    /// Takes the new nick from the trailing text, or else from the first parameter. In each channel
    /// holding the old nick, the member is rebuilt under the new nick with its away flag, identity
    /// fields, last-spoke time and modes copied. SetChannelUser then clears any case-variant entry.
    /// </summary>
    private void HandleNick(IrcMessage msg)
    {
        var oldNick = msg.PrefixNick ?? "";
        var newNick = msg.Trailing ?? (msg.Parameters.Count > 0 ? msg.Parameters[0] : "");
        var isSelf = IrcEquals(oldNick, CurrentNick);

        foreach (var cs in Channels.Values)
        {
            if (TryGetChannelUser(cs, oldNick, out var existingUser))
            {
                TryRemoveChannelUser(cs, oldNick, out _);
                var updated = new ChannelUser
                {
                    Nick = newNick,
                    IsAway = existingUser.IsAway,
                    Account = existingUser.Account,
                    User = existingUser.User,
                    Host = existingUser.Host,
                    RealName = existingUser.RealName,
                    LastSpokeAtUtc = existingUser.LastSpokeAtUtc
                };
                foreach (var mode in existingUser.Modes)
                {
                    updated.Modes.Add(mode);
                }

                SetChannelUser(cs, updated);
            }
        }

        // The identity id and marks move to the new folded key. If the old nick had no id, a fresh
        // one is ensured for the new nick.
        if (_ialIds.TryRemove(FoldIrcIdentifier(oldNick), out var id))
            _ialIds[FoldIrcIdentifier(newNick)] = id;
        else
            EnsureIalId(newNick);
        if (_ialMarks.TryRemove(FoldIrcIdentifier(oldNick), out var marks))
            _ialMarks[FoldIrcIdentifier(newNick)] = marks;

        if (isSelf)
        {
            // The previous own nick and the time of the change are kept alongside the updated
            // CurrentNick.
            _recentPreviousSelfNick = oldNick;
            _recentPreviousSelfNickChangedAt = DateTimeOffset.UtcNow;
            CurrentNick = newNick;
        }

        // A successful self NICK to the requested nickname completes the pending request.
        if (isSelf && _pendingRequestedNickname is { } requestedNickname
            && IrcEquals(requestedNickname, newNick))
        {
            // -1 marks that no nick request is pending.
            _pendingRequestedNickname = null;
            _pendingNickRequestGeneration = -1;
        }

        NickChanged?.Invoke(new NickChangedEventArgs
        {
            OldNick = oldNick,
            NewNick = newNick,
            IsSelf = isSelf
        });
    }

    private void HandleChghost(IrcMessage msg)
    {
        // CHGHOST happens when a user's visible vhost/ident changes while they are still on the
        // server. We use it to refresh the per-channel host cache without waiting for the next
        // time they happen to join or change channels.
        if (msg.Parameters.Count < 2)
        {
            return;
        }

        var nick = msg.PrefixNick;
        if (string.IsNullOrEmpty(nick))
        {
            return;
        }

        var newUser = msg.Parameters[0];
        var newHost = msg.Parameters[1];

        foreach (var cs in Channels.Values)
        {
            if (TryGetChannelUser(cs, nick, out var cu))
            {
                // The stored ChannelUser objects are changed in place in each channel that holds
                // the nick, rather than replaced.
                cu.User = newUser;
                cu.Host = newHost;
            }
        }

        UserHostChanged?.Invoke(new UserHostChangedEventArgs
        {
            Nick = nick,
            User = newUser,
            Host = newHost
        });
    }

    /// <summary>
    /// Updates the stored topic only for tracked channels, but raises TopicChanged either way. The
    /// setter stored in state falls back to the full prefix, while the event carries only
    /// PrefixNick, which may be null. TopicSetAt uses the local clock.
    /// </summary>
    private void HandleTopic(IrcMessage msg)
    {
        var channel = msg.Parameters.Count > 0 ? msg.Parameters[0] : "";
        var topic = msg.Trailing ?? "";

        if (TryGetChannel(channel, out var cs))
        {
            cs.Topic = topic;
            cs.TopicSetBy = msg.PrefixNick ?? msg.Prefix;
            cs.TopicSetAt = DateTimeOffset.Now;
        }

        TopicChanged?.Invoke(new TopicChangedEventArgs
        {
            Channel = channel,
            Topic = topic,
            SetByNick = msg.PrefixNick
        });
    }
}
