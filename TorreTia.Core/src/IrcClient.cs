using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;


#nullable enable

namespace TorreTia.Core;

public sealed partial class IrcClient : IAsyncDisposable
{
    // Single source of truth for the client version.
    public const string ClientVersion = "TorreTia 0.9 Beta RC1c";
    public const string GatewayHost = "users.chatgateway.example";
    public const int GatewayPort = 6697;

    private int _nickCycleRunning;
    private volatile bool _servicesIdentifyConfirmed;

    private int _deferredNickRejoinRunning;

    private bool _runtimeZncObserved;
    private bool _capUnsupportedThisSession;
    private bool _saslInFlight;
    private DateTimeOffset _connectionStartedAtUtc;
    private DateTimeOffset? _registeredAtUtc;
    private string? _recentPreviousSelfNick;
    private DateTimeOffset _recentPreviousSelfNickChangedAt = DateTimeOffset.MinValue;

    // multi-line batches still open (or not yet consumed) in this session.
    private const int MaxOpenBatches = 64;
    private const int MaxBufferedLinesPerBatch = 20_000;
    private const int MaxBufferedBatchLinesTotal = 100_000;
    private const int MaxDiscardedBatchRefs = 4096;
    private int _bufferedBatchLineCount;

    private bool _batchDiscardOverflowFailClosed;

    private const int RecentMessageIdLimit = 4096;

    private string? _awaitingServicesVersionFromNick;

    // User-mode prefixes, defaults if 005 isn't received.
    private const string DefaultPrefixLetters = "qaohv";
    private const string DefaultPrefixSymbols  = "~&@%+";

    // Channel-name type letters from 005 CHANTYPES=, default "#&+!".
    private const string DefaultChannelTypes = "#&+!";
    private const string DefaultChanModesA = "beI";
    private const string DefaultChanModesB = "k";
    private const string DefaultChanModesC = "l";
    private const string DefaultChanModesD = "imnpst";
    private const int DefaultModesPerLine = 3;

    // NickServ identify bookkeeping. Updated whenever we send an IDENTIFY
    // command.
    private string? _pendingIdentifyNick;
    private DateTime _identifyWatchExpiry = DateTime.MinValue;
    private DateTime _operWatchExpiry = DateTime.MinValue;
    private DateTime _operMotdWatchExpiry = DateTime.MinValue;
    private DateTime _lusersWatchExpiry = DateTime.MinValue;
    private DateTime _serverInfoQueryWatchExpiry = DateTime.MinValue;
    private string? _serverInfoQueryCommand;

    private bool _saslSucceededThisConnection;

    private long _nextIalId = 0;

    private TaskCompletionSource<bool>? _pendingOwnUserModeSnapshot;
    private bool _ownUserModesVerified;

    // The visible lag value is replaced only after PONG.
    private string? _pendingLagPingToken;
    private DateTimeOffset _pendingLagPingSentAt;

    // Reconnect state
    private volatile bool _connectInProgress;
    private CancellationTokenSource? _reconnectCts;

    // True only when the USER requested disconnect or quit.
    private volatile bool _manualDisconnectRequested;

    private volatile bool _preferFastReconnectAfterOwnKill;

    private int _registrationNickCollisionCount;

    private TaskCompletionSource<bool>? _preferredNickReleaseReply;

    private string? _preferredNickChangeBlockedChannel;

    private string? _pendingRequestedNickname;

    private int _connectionGeneration;

    private int _reconnectEndpointIndex;

    private string? _currentNetworkEndpointHost;

    private ServerEndpoint? _runtimeEndpointOverride;
    private bool _runtimeDirectServerOverride;

    private static bool ShouldAutoPartForBlockedNickChanges()
    {
        return AutoPartOnBlockedNickChange();
    }

    private static bool ShouldAutoCycleForMinusH()
    {
        return AutoCycleOnMinusH();
    }

    /// <summary>
    /// Raised just before a channel is temporarily parted during a
    /// nickname or user-mode recovery cycle.
    /// </summary>
    public event Action<string>? TemporaryChannelParting;

    public Func<string, string?>? TemporaryChannelJoinKeyResolver { get; set; }

    /// <summary>
    /// A non-blank key from the resolver wins over the key held in channel state.
    /// </summary>
    private RejoinChannel CaptureRejoinChannel(string name, string serverKey)
    {
        var temporaryKey = TemporaryChannelJoinKeyResolver?.Invoke(name);
        return new RejoinChannel(
            name,
            string.IsNullOrWhiteSpace(temporaryKey) ? serverKey : temporaryKey);
    }

    /// <summary>
    /// Blank nicks and nicks containing space, CR or LF are dropped, because the value is later
    /// sent as "NICK " + nick, and those characters would change or split that line. The current
    /// generation is recorded with the request.
    /// </summary>
    private void TrackPendingNickname(string newNick)
    {
        if (string.IsNullOrWhiteSpace(newNick) || newNick.IndexOfAny(new[] { ' ', '\r', '\n' }) >= 0)
        {
            return;
        }
        _pendingRequestedNickname = newNick;
        _pendingNickRequestGeneration = _connectionGeneration;
    }

    /// <summary>
    /// Tracks the sign through the string and starts in adding mode. "+i-H" gives true, while "H"
    /// and "+H" give false.
    /// </summary>
    private static bool IsMinusHModeChange(string modes)
    {
        var adding = true;
        foreach (var ch in modes)
        {
            if (ch == '+') adding = true;
            else if (ch == '-') adding = false;
            else if (ch == 'H' && !adding) return true;
        }
        return false;
    }

    /// <summary>
    /// A cycle step is valid only in the same connection generation it started in, while still
    /// Connected and not cancelled. Any change means the channels and nick it captured belong to a
    /// finished session.
    /// </summary>
    private bool IsCycleSessionCurrent(int generation, CancellationToken token)
        => !token.IsCancellationRequested && generation == _connectionGeneration && State == ConnectionState.Connected;

    /// <summary>
    /// Polls every 100 ms. The default 3500 ms allows 35 polls plus one final check after the loop.
    /// Cancellation surfaces as OperationCanceledException from Task.Delay, not as a false return.
    /// </summary>
    private async Task<bool> WaitForCycleConditionAsync(Func<bool> condition, int generation, CancellationToken token, int timeoutMs = 3500)
    {
        for (var elapsed = 0; elapsed < timeoutMs; elapsed += 100)
        {
            if (!IsCycleSessionCurrent(generation, token))
            {
                return false;
            }
            if (condition())
            {
                return true;
            }
            await Task.Delay(100, token).ConfigureAwait(false);
        }
        return IsCycleSessionCurrent(generation, token) && condition();
    }

    /// <summary>
    /// Returns false both when the channel is not joined and when the PART is unconfirmed, and
    /// callers stop on either. The event fires before PART is sent.
    /// </summary>
    private async Task<bool> PartForCycleAsync(RejoinChannel channel, int generation, CancellationToken token)
    {
        if (!IsCycleSessionCurrent(generation, token) || !IsOnChannel(channel.Name))
        {
            return false;
        }
        ServerInfoLine?.Invoke("*** Temporarily leaving " + channel.Name + " to complete a requested nickname/user-mode change.");
        TemporaryChannelParting?.Invoke(channel.Name);
        await PartAsync(channel.Name, "Temporary TorreTia nickname/mode recovery", token).ConfigureAwait(false);
        if (await WaitForCycleConditionAsync(() => !IsOnChannel(channel.Name), generation, token).ConfigureAwait(false))
        {
            return true;
        }
        ServerInfoLine?.Invoke("*** PART of " + channel.Name + " was not confirmed; stopping automatic recovery to avoid out-of-order commands.");
        return false;
    }

    /// <summary>
    /// Channels already rejoined are skipped. A failed JOIN is reported and the loop moves on, but
    /// cancellation still propagates.
    /// </summary>
    private async Task RejoinAfterCycleAsync(List<RejoinChannel> parted, int generation, CancellationToken token)
    {
        if (!IsCycleSessionCurrent(generation, token))
        {
            return;
        }
        foreach (var channel in parted)
        {
            if (!IsCycleSessionCurrent(generation, token))
            {
                return;
            }
            if (IsOnChannel(channel.Name))
            {
                continue;
            }
            try
            {
                await JoinAsync(channel.Name, channel.Key, token).ConfigureAwait(false);
                ServerInfoLine?.Invoke("*** Rejoining " + channel.Name + " after temporary nickname/user-mode change.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Error?.Invoke(new ClientErrorEventArgs { Message = "Could not rejoin " + channel.Name + ": " + ex.Message });
            }
            // The 175 ms spacing also applies after a failed JOIN and after the last channel.
            await Task.Delay(175, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only one deferred rejoin may be pending. The channels from a second call are not tracked,
    /// only reported. The list is copied so later changes by the caller do not reach the background
    /// task.
    /// </summary>
    private void ScheduleDeferredNickRejoin(List<RejoinChannel> parted, int generation, string expectedNick)
    {
        if (Interlocked.CompareExchange(ref _deferredNickRejoinRunning, 1, 0) != 0)
        {
            ServerInfoLine?.Invoke("*** Another deferred nickname rejoin is already pending; check channel membership manually.");
            return;
        }
        ObserveBackgroundAsync(DeferredNickRejoinAsync(parted.ToArray(), generation, expectedNick));
    }

    /// <summary>
    /// Polls every 250 ms for up to 45 000 ms, which is 180 checks. The conditions are checked
    /// again after taking the gate, because another cycle may have changed the nick or the session
    /// while this one waited.
    /// </summary>
    private async Task DeferredNickRejoinAsync(RejoinChannel[] parted, int generation, string expectedNick)
    {
        var token = CurrentSessionToken;
        try
        {
            // Give services enough time to confirm identification and the
            // preferred nickname. Do not let a missing confirmation hold the
            // channels hostage forever.
            for (var elapsed = 0; elapsed < 45_000; elapsed += 250)
            {
                if (!IsCycleSessionCurrent(generation, token))
                {
                    return;
                }
                if (_servicesIdentifyConfirmed && IrcEquals(CurrentNick, expectedNick))
                {
                    await _channelCycleGate.WaitAsync(token).ConfigureAwait(false);
                    try
                    {
                    if (IsCycleSessionCurrent(generation, token) && _servicesIdentifyConfirmed && IrcEquals(CurrentNick, expectedNick))
                    {
                        ServerInfoLine?.Invoke("*** NickServ identification confirmed after delay; restoring temporarily parted channels.");
                        await RejoinAfterCycleAsync(parted.ToList(), generation, token).ConfigureAwait(false);
                    }
                    return;
                    }
                    finally
                    {
                        _channelCycleGate.Release();
                    }
                }
                await Task.Delay(250, token).ConfigureAwait(false);
            }
            if (IsCycleSessionCurrent(generation, token))
            {
                ServerInfoLine?.Invoke("*** NickServ identification or preferred nickname was not confirmed within 45 seconds. Temporarily parted channels need manual review: " + string.Join(", ", parted.Select(c => c.Name)));
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Error?.Invoke(new ClientErrorEventArgs { Message = "Deferred nickname rejoin failed: " + ex.Message });
        }
        finally
        {
            // Always reset, including on cancellation or error, so a later
            // ScheduleDeferredNickRejoin is not refused forever.
            Interlocked.Exchange(ref _deferredNickRejoinRunning, 0);
        }
    }

    /// <summary>
    /// The channel is always queued. A runner is started only if none is active, and an active
    /// runner picks up the new entry on its next dequeue.
    /// </summary>
    private void StartBlockedNicknameChannelCycle(string channel)
    {
        _blockedNickChannels.Enqueue(channel);
        if (Interlocked.CompareExchange(ref _nickCycleRunning, 1, 0) == 0)
        {
            ObserveBackgroundAsync(RunBlockedNicknameChannelCycleAsync());
        }
    }

    /// <summary>
    /// Generation and token are captured once, so a reconnect mid-cycle stops every later step. The
    /// set uses ordinal ignore-case, not the server casemapping, and only filters repeats within
    /// this run.
    /// </summary>
    private async Task RunBlockedNicknameChannelCycleAsync()
    {
        var generation = _connectionGeneration;
        var token = CurrentSessionToken;
        var parted = new List<RejoinChannel>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            await _channelCycleGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
            var attempts = 0;
            string? cycleNick = null;
            // The cap of 12 counts every dequeue, including duplicates and channels no longer in
            // Channels, so a flood of hints cannot loop forever.
            while (attempts < 12 && IsCycleSessionCurrent(generation, token))
            {
                var targetNick = _pendingRequestedNickname;
                if (string.IsNullOrWhiteSpace(targetNick) || IrcEquals(CurrentNick, targetNick))
                {
                    break;
                }
                cycleNick = targetNick;
                if (!_blockedNickChannels.TryDequeue(out var blockingChannel))
                {
                    break;
                }
                if (!seen.Add(blockingChannel))
                {
                    attempts++;
                    continue;
                }
                if (Channels.TryGetValue(blockingChannel, out var blockedState))
                {
                    var info = CaptureRejoinChannel(blockedState.Name, blockedState.Key);
                    if (!await PartForCycleAsync(info, generation, token).ConfigureAwait(false))
                    {
                        // Do not join another channel once the original PART
                        // could not be confirmed.
                        break;
                    }
                    parted.Add(info);
                    if (!IsCycleSessionCurrent(generation, token))
                    {
                        break;
                    }
                    ServerInfoLine?.Invoke($"*** Retrying NICK {targetNick} after PART {blockingChannel}.");
                    await SendAsync("NICK " + targetNick, token).ConfigureAwait(false);
                    if (await WaitForCycleConditionAsync(() => IrcEquals(CurrentNick, targetNick), generation, token, 2500).ConfigureAwait(false))
                    {
                        break;
                    }
                    // Pauses only when no other blocker hint is queued. If the queue is still
                    // empty on the next iteration, the loop ends.
                    if (_blockedNickChannels.IsEmpty)
                    {
                        await Task.Delay(500, token).ConfigureAwait(false);
                    }
                }
                attempts++;
            }

            if (IsCycleSessionCurrent(generation, token) && parted.Count > 0)
            {
                // Reclaiming a nick server-side can kill our NickServ session
                // even though no client-initiated nickname change happened.
                // Resolve the services convention for this network and
                // profile, then restore the account session before rejoining
                // the temporarily parted channels.
                if (IrcEquals(CurrentNick, Profile.Nickname) && Profile.AutoIdentify
                    && !string.IsNullOrWhiteSpace(Profile.ServicesPassword))
                {
                    _servicesIdentifyConfirmed = false;
                    var convention = NetworkServicesCatalog.ResolveForProfile(
                        NetworkName,
                        Profile.Name,
                        Profile.Host);
                    // A blank services account falls back to the profile nickname.
                    var account = string.IsNullOrWhiteSpace(Profile.ServicesAccount) ? Profile.Nickname : Profile.ServicesAccount;
                    var command = NetworkServicesCatalog.BuildIdentifyCommand(
                        convention,
                        account,
                        CurrentNick,
                        Profile.ServicesPassword);
                    var target = NetworkServicesCatalog.BuildIdentifyTarget(
                        convention,
                        Profile.UseFullServicesAddress,
                        DetectedServicesHost);
                    _pendingIdentifyNick = convention.ServicesNick;
                    // The watch window is 12 seconds from the send. The target may use the
                    // detected services host when the profile asks for the full address.
                    _identifyWatchExpiry = DateTime.UtcNow.AddSeconds(12);
                    await PrivmsgAsync(target, command, token).ConfigureAwait(false);
                    _identifySentGeneration = generation;
                    ServerInfoLine?.Invoke("*** Preferred nick reclaimed. Re-identifying with NickServ before restoring channel membership (password hidden).");
                }

                if (!_servicesIdentifyConfirmed && Profile.AutoIdentify)
                {
                    ServerInfoLine?.Invoke("*** Waiting for NickServ identification before rejoining temporarily parted channels.");
                    await WaitForCycleConditionAsync(() => _servicesIdentifyConfirmed, generation, token, 8000).ConfigureAwait(false);
                }

                // Rejoins now only if auto-identify is off or confirmed, and the current nick is
                // the requested nick. Every other outcome goes to the 45-second deferred watch.
                if (!Profile.AutoIdentify || _servicesIdentifyConfirmed)
                {
                    if (IrcEquals(CurrentNick, cycleNick ?? Profile.Nickname))
                    {
                        await RejoinAfterCycleAsync(parted, generation, token).ConfigureAwait(false);
                        return;
                    }
                }
                ServerInfoLine?.Invoke("*** Identification not yet confirmed; monitoring for another 45 seconds before requiring manual rejoin: " + string.Join(", ", parted.Select(x => x.Name)) + ".");
                // Called while this method still holds the gate. The deferred task waits on the
                // same gate in the background, so it cannot run until the release below.
                ScheduleDeferredNickRejoin(parted, generation, cycleNick ?? Profile.Nickname);
            }
            }
            finally
            {
                _channelCycleGate.Release();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Error?.Invoke(new ClientErrorEventArgs { Message = "Nickname channel-cycle recovery failed: " + ex.Message });
        }
        finally
        {
            // The flag is cleared so the next StartBlockedNicknameChannelCycle call can launch a
            // new runner.
            Interlocked.Exchange(ref _nickCycleRunning, 0);
            // Discard leftover blocker-channel hints so a later unrelated
            // nickname command cannot inherit a stale channel.
            while (_blockedNickChannels.TryDequeue(out _))
            {
            }
        }
    }

    /// <summary>
    /// Runs the -H change as a single gated sequence: PART every joined channel, send MODE, then
    /// rejoin. The gate is awaited before the try block so the finally only releases it once it has
    /// been acquired. The linked token ends the sequence when either the session or the caller
    /// cancels.
    /// </summary>
    private async Task ChangeMinusHWithChannelCycleAsync(string raw, CancellationToken externalToken)
    {
        var generation = _connectionGeneration;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(CurrentSessionToken, externalToken);
        var token = linked.Token;
        var parted = new List<RejoinChannel>();
        await _channelCycleGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (!IsCycleSessionCurrent(generation, token))
            {
                return;
            }

            // Takes a snapshot sorted by name before parting, because parting changes Channels.
            // Resolver keys are captured now while membership still exists.
            var joined = Channels.Values
                .Select(c => CaptureRejoinChannel(c.Name, c.Key))
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            ServerInfoLine?.Invoke($"*** Mode -H requested: temporarily cycling {joined.Length} joined channel(s) before sending MODE.");
            foreach (var channel in joined)
            {
                if (!IsCycleSessionCurrent(generation, token))
                {
                    return;
                }
                if (!IsOnChannel(channel.Name))
                {
                    continue;
                }
                if (!await PartForCycleAsync(channel, generation, token).ConfigureAwait(false))
                {
                    ServerInfoLine?.Invoke("*** Could not confirm all PARTs. MODE -H was not sent.");
                    return;
                }
                parted.Add(channel);
            }

            if (!IsCycleSessionCurrent(generation, token))
            {
                return;
            }
            await SendAsync(raw, token).ConfigureAwait(false);
            // Waits up to 4000 ms for 'H' to leave UserModes.
            if (await WaitForCycleConditionAsync(() => !UserModes.Contains('H'), generation, token, 4000).ConfigureAwait(false))
            {
                ServerInfoLine?.Invoke("*** Server confirmed -H; restoring channels.");
            }
            else
            {
                // Some IRCds suppress or delay echoes. Preserve the channels
                // locally and leave the actual mode request visible to the user.
                ServerInfoLine?.Invoke("*** Server has not confirmed -H; rejoining channels anyway to restore the session. Check /umode.");
            }
        }
        finally
        {
            // Channels already parted are rejoined even when a PART failed, MODE was never sent,
            // or the session token was cancelled. Cancellation raised during this rejoin is
            // absorbed so the gate below is still released.
            try
            {
                await RejoinAfterCycleAsync(parted, generation, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            _channelCycleGate.Release();
        }
    }

    public static Func<Task<(string? token, string? error)>>? GetGatewayToken { get; set; }

    /// <summary>
    /// Every exception, cancellation included, is absorbed, because callers discard the returned
    /// task. Failures must be reported inside the observed task itself.
    /// </summary>
    private static async Task ObserveBackgroundAsync(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch { }
    }

    /// <summary>
    /// True if the server confirmed via 305/306 or via numeric 301.
    /// </summary>
    public bool IsAway { get; private set; }

    /// <summary>
    /// Fired when the client learns that its own away state changed.
    /// </summary>
    public event Action<SelfAwayChangedEventArgs>? SelfAwayChanged;

    public event Action<TypingEventArgs>? TypingReceived;

    /// <summary>
    /// Fired when we learn that a user's away state flipped.
    /// Callers can use this to repaint avatars in the user list.
    /// </summary>
    public event Action<UserAwayChangedEventArgs>? UserAwayChanged;
    public event Action<UserAccountChangedEventArgs>? UserAccountChanged;
    public event Action<UserHostChangedEventArgs>? UserHostChanged;

    /// <summary>
    /// Fired when we confirm or fail a NickServ IDENTIFY attempt. Consumers
    /// can toast the outcome so the user doesn't have to watch raw server
    /// output.
    /// </summary>
    public event Action<ServicesIdentifyEventArgs>? ServicesIdentifyResult;

    /// <summary>
    /// Network-services software detected from the server's CTCP VERSION
    /// reply to our request against the configured services nick (Atheme,
    /// Anope, X/Undernet, DALnet, ...). Null until detection completes.
    /// </summary>
    public string? DetectedServicesSoftware { get; private set; }

    /// <summary>The raw CTCP VERSION text the services nick replied with, if any.</summary>
    public string? DetectedServicesVersionText { get; private set; }

    public string? DetectedServicesHost { get; private set; }

    /// <summary>Raised once detection completes (software may be null if no VERSION reply arrived).</summary>
    public event Action<string?, string?>? ServicesSoftwareDetected;

    /// <summary>
    /// Re-runs services-software detection against the network's services
    /// nick. An earlier attempt may have run before identification, when
    /// services silently drop CTCPs, and simply timed out.
    /// </summary>
    public async Task RefreshServicesDetectionAsync()
    {
        // A configured override wins unless it is "Auto". Network names containing "dalnet" skip
        // the CTCP and report "DALnet" at once.
        if (State != ConnectionState.Connected) return;
        if (!string.IsNullOrEmpty(Profile.ServicesSoftwareOverride)
            && !string.Equals(Profile.ServicesSoftwareOverride, "Auto", StringComparison.OrdinalIgnoreCase))
        {
            DetectedServicesSoftware = Profile.ServicesSoftwareOverride;
            ServicesSoftwareDetected?.Invoke(DetectedServicesSoftware, DetectedServicesVersionText);
            return;
        }
        if ((NetworkName ?? "").Contains("dalnet", StringComparison.OrdinalIgnoreCase))
        {
            DetectedServicesSoftware = "DALnet";
            DetectedServicesVersionText = null;
            ServicesSoftwareDetected?.Invoke(DetectedServicesSoftware, DetectedServicesVersionText);
            return;
        }
        var convention = NetworkServicesCatalog.Resolve(NetworkName);
        if (string.IsNullOrWhiteSpace(convention.ServicesNick)) return;
        var generation = _connectionGeneration;
        var nick = convention.ServicesNick;
        DetectedServicesSoftware = null;
        DetectedServicesVersionText = null;
        // The awaited nick is set before the CTCP goes out, so a fast reply can be matched. It
        // also lets the 8-second timeout tell whether this attempt is still open.
        _awaitingServicesVersionFromNick = nick;
        await CtcpRequestAsync(nick, "VERSION", null, CurrentSessionToken).ConfigureAwait(false);
        ScheduleServicesDetectionTimeout(nick, generation);
    }

    /// <summary>
    /// Safety net for a detection attempt: if the services nick never
    /// replies to the VERSION, raise ServicesSoftwareDetected(null) anyway
    /// so the caller can move on instead of waiting forever.
    /// </summary>
    private void ScheduleServicesDetectionTimeout(string nick, long generation)
    {
        var token = CurrentSessionToken;
        ObserveBackgroundAsync(RunServicesDetectionTimeoutAsync(nick, generation, token));
    }

    private async Task RunServicesDetectionTimeoutAsync(string nick, long generation, CancellationToken cancellationToken)
    {
        await Task.Delay(TimeSpan.FromSeconds(8), cancellationToken).ConfigureAwait(false);
        // A generation change or disconnect silences the timeout. So does a replaced or cleared
        // awaited nick, which means no null result is raised for an attempt that has already
        // ended.
        if (generation != _connectionGeneration || State != ConnectionState.Connected) return;
        if (!IrcEquals(_awaitingServicesVersionFromNick, nick)) return;
        _awaitingServicesVersionFromNick = null;
        ServicesSoftwareDetected?.Invoke(null, null);
    }

    /// <summary>
    /// Fired after the server responds to AUTHENTICATE. true = success
    /// (903). false = anything else (904, 905, ERR_*, etc.). Only fires
    /// when SASL was actually attempted this session.
    /// </summary>
    public event Action<bool>? SaslResult;

    /// <summary>
    /// Fired when a PRIVMSG/NOTICE contains a CTCP request from another
    /// user.
    /// </summary>
    public event Action<CtcpRequestEventArgs>? CtcpRequestReceived;

    /// <summary>
    /// Fired when another user INVITEs us to a channel. Accepting is up to
    /// the caller.
    /// Payload: (inviter, channel).
    /// </summary>
    public event Action<(string inviter, string channel)>? InviteReceived;

    /// <summary>
    /// Fired for WALLOPS traffic — operator broadcasts. Payload is the
    /// operator's nick and the wallops text.
    /// </summary>
    public event Action<(string sender, string message)>? WallopsReceived;

    /// <summary>
    /// Fired when NAMES ends for a channel (366). The string is the channel name.
    /// </summary>
    public event Action<string>? NamesEnd;

    /// <summary>
    /// A /WHO window has delivered every matching WHOREPLY and its
    /// RPL_ENDOFWHO.
    /// </summary>
    public event Action<string>? ChannelWhoCompleted;


    // Carries every WHOREPLY row after ownership/timeout/disconnect routing.
    public event Action<string, string, bool, string?>? IalWhoRecordObserved;

    /// <summary>
    /// Channel modes of 005 CHANMODES type D, which take no parameter.
    /// </summary>
    public string SimpleToggleChannelModes => _chanModesD;

    /// <summary>
    /// Server-sanitized prefixed-channel sigils from 005 CHANTYPES. Use this
    /// for join buttons, context menus, and ChanServ command construction.
    /// </summary>
    public string ChannelTypes => _channelTypes;

    /// <summary>
    /// Single-character prefixes accepted by this network's STATUSMSG.
    /// Empty means prefixed channel traffic was not advertised.
    /// </summary>
    public string StatusMsgPrefixes => _statusMsgPrefixes;

    public bool SupportsStatusMessagePrefix(char prefix)
        => _statusMsgPrefixes.IndexOf(prefix) >= 0;

    /// <summary>
    /// Restores an exact PRIVMSG/NOTICE destination after a participant uses
    /// STATUSMSG, e.g. @#channel or +#channel -> #channel. Unadvertised
    /// leading characters are never stripped.
    /// </summary>
    public string NormalizeMessageTarget(string value)
    {
        if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
        var prefixLength = 0;
        while (prefixLength < value.Length && _statusMsgPrefixes.IndexOf(value[prefixLength]) >= 0) prefixLength++;
        return prefixLength > 0 && prefixLength < value.Length && _channelTypes.IndexOf(value[prefixLength]) >= 0
            ? value[prefixLength..]
            : value;
    }

    public bool IsChannelTarget(string value) => IsChannelName(NormalizeMessageTarget(value));

    /// <summary>
    /// Mode characters by type, in the form "A,B,C,D" reflecting 005
    /// CHANMODES=  A: list      B: key       C: +arg       D: no arg
    /// </summary>
    public string ChannelModes => $"{_chanModesA},{_chanModesB},{_chanModesC},{_chanModesD}";

    /// <summary>
    /// Maximum mode characters per MODE command line, from 005 MODES=
    /// (commonly 3).
    /// </summary>
    public int ModesPerLine => _modesPerLine;

    /// <summary>Folded character case mapping from 005 CASEMAPPING.</summary>
    public string CaseMapping => _caseMapping;

    /// <summary>Exact 005 EXTENDEDLIST tokens; empty if unadvertised.</summary>
    public string ExtendedListOptions => _extendedListOptions;

    /// <summary>
    /// Exact nick comparison using the server's advertised 005 rules.
    /// Channel keys remain exact and must not use this method.
    /// </summary>
    public bool IrcEquals(string? left, string? right)
        => IrcCaseMapping.AreEqual(left, right, _caseMapping);

    public string FoldIrcIdentifier(string? value)
        => IrcCaseMapping.Fold(value, _caseMapping);

    /// <summary>
    /// Only the first character is checked, against the advertised CHANTYPES.
    /// </summary>
    public bool IsChannelName(string value)
    {
        return !string.IsNullOrEmpty(value) && _channelTypes.IndexOf(value[0]) >= 0;
    }

    /// <summary>
    /// Converts a NAMES/WHO token to the channel key used by local state.
    /// 005 PREFIX=(... )~&@%+ means RFC2812-style "@+#channel"; the status
    /// marker must never become part of the channel name.
    /// </summary>
    public string NormalizeMembershipChannel(string value)
    {
        if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
        if (_channelTypes.IndexOf(value[0]) >= 0)
        {
            for (var i = 1; i < value.Length; i++)
            {
                if (_channelTypes.IndexOf(value[i]) >= 0 && _prefixSymbols.IndexOf(value[0]) >= 0)
                {
                    return value[i..];
                }
                if (_prefixSymbols.IndexOf(value[i]) < 0) break;
            }
            return value;
        }

        var prefixLength = 0;
        while (prefixLength < value.Length && _prefixSymbols.IndexOf(value[prefixLength]) >= 0) prefixLength++;
        return prefixLength < value.Length && _channelTypes.IndexOf(value[prefixLength]) >= 0
            ? value[prefixLength..]
            : value;
    }

    public string PrefixModeLetters => _prefixLetters;
    public string PrefixModeSymbols => _prefixSymbols;

    /// <summary>
    /// True if +/-modeChar requires an argument. Combines the user-prefix
    /// set with CHANMODES A and B; C only when adding (removing C takes no arg).
    /// </summary>
    public bool ModeTakesParameter(char modeChar, bool adding)
        => _prefixLetters.IndexOf(modeChar) >= 0
           || _chanModesA.IndexOf(modeChar) >= 0
           || _chanModesB.IndexOf(modeChar) >= 0
           || (_chanModesC.IndexOf(modeChar) >= 0 && adding);

    /// <summary>
    /// Detects whether a prefix token is really a server rather than a user.
    /// Server names contain dots and should never get WHOIS/CTCP/context-menu
    /// affordances.
    /// </summary>
    public static bool IsServerOriginNick(string nick) => nick.Contains('.');

    /// <summary>
    /// Fired when ANY client's channel mode changes — you or someone else.
    /// The UI uses this to keep the toolbar toggles in sync with whoever
    /// last set the mode.
    /// </summary>
    public event Action<ModeChangedEventArgs>? ModeChanged;

    /// <summary>
    /// Fired when the server updates a per-channel ban list, whether or not
    /// we asked for it.
    /// </summary>
    public event Action<ChannelBanChangedEventArgs>? ChannelBanChanged;

    /// <summary>
    /// Fired as each numeric in a WHOIS sequence lands.
    /// </summary>
    public event Action<WhoisResultEventArgs>? WhoisResult;

    /// <summary>
    /// True while a WHOWAS query for the nick is pending.
    /// </summary>
    private bool IsPendingWhowas(string nick)
        => _pendingWhowas.ContainsKey(FoldIrcIdentifier(nick));

    /// <summary>
    /// Keyed by the folded nick so case variants share one record. The record keeps the spelling
    /// from the first reply.
    /// </summary>
    private WhoisInfo GetOrCreateWhois(string nick)
    {
        var folded = FoldIrcIdentifier(nick);
        if (!_pendingWhois.TryGetValue(folded, out var info))
        {
            info = new WhoisInfo { Nick = nick };
            _pendingWhois[folded] = info;
        }
        return info;
    }

    /// <summary>
    /// Parameters 0 and 1 are skipped. Every later middle parameter counts as an address. Any " :"
    /// in the raw line makes the last parameter free text instead of an address.
    /// </summary>
    private static string? ParseWhoisActuallyAddress(IrcMessage msg)
    {
        var hasTrailer = msg.Raw.Contains(" :", StringComparison.Ordinal);
        var freeformStart = hasTrailer ? msg.Parameters.Count - 1 : msg.Parameters.Count;
        var addresses = new List<string>();
        for (var i = 2; i < freeformStart; i++)
        {
            if (!string.IsNullOrWhiteSpace(msg.Parameters[i]))
            {
                addresses.Add(msg.Parameters[i].Trim());
            }
        }

        string? actual = null;
        if (hasTrailer && msg.Parameters.Count > 0)
        {
            var trailer = msg.Parameters[^1].Trim();
            // Longer prefixes come first, so "is actually using host x" is not cut at "is actually
            // ".
            foreach (var prefix in new[] {
                "is actually using host ",
                "actually using host ",
                "is actually using ",
                "is actually ",
            })
            {
                if (trailer.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    actual = trailer[prefix.Length..].Trim();
                    break;
                }
            }
            // A trailer with no known prefix is taken whole as the address, unless it mentions
            // "actually using" in some other wording.
            if (actual is null
                && !trailer.Contains("actually using", StringComparison.OrdinalIgnoreCase)
                && trailer.Length > 0)
            {
                actual = trailer;
            }
        }

        if (!string.IsNullOrWhiteSpace(actual) && !addresses.Contains(actual, StringComparer.OrdinalIgnoreCase))
        {
            if (addresses.Count == 1 && IPAddress.TryParse(addresses[0], out _)
                && !IPAddress.TryParse(actual, out _))
            {
                addresses.Insert(0, actual);
            }
            else
            {
                addresses.Add(actual);
            }
        }
        // Null means neither the middle parameters nor the trailer gave an address.
        return addresses.Count == 0 ? null : string.Join(' ', addresses);
    }

    /// <summary>
    /// Fired for each MOTD line delivered through numerics 372 / 375 / 376.
    /// Consumers should buffer between 375 and 376 to get a clean block.
    /// </summary>
    public event Action<string>? MotdLine;

    /// <summary>A raw 322 entry observed by a plugin-managed LIST.</summary>
    public event Action<ChannelListEntry>? ChannelListEntryReceived;

    /// <summary>RPL_LISTEND for a plugin-managed LIST.</summary>
    public event Action? ChannelListEnded;

    /// <summary>
    /// Fired for any server response that isn't a user-facing error and
    /// isn't explicitly handled elsewhere.
    /// </summary>
    public event Action<string>? ServerInfoLine;

    /// <summary>
    /// Fired for raw diagnostic bodies from an explicitly requested server
    /// information query. Display-only.
    /// </summary>
    public event Action<ServerInfoQueryLineEventArgs>? ServerInfoQueryLine;

    /// <summary>
    /// A server response numeric that was not routed to a more specific
    /// event.
    /// </summary>
    public event Action<UnhandledNumericEventArgs>? UnhandledNumeric;

    public ServerProfile Profile { get; private set; }
    public string CurrentNick { get; private set; }
    public ConnectionState State { get; private set; }

    /// <summary>
    /// Blank fields and the "*" placeholder are ignored. Otherwise user and host are overwritten in
    /// every channel where the nick is a member.
    /// </summary>
    private void EnrichKnownIdentity(string nick, string user, string host)
    {
        if (string.IsNullOrWhiteSpace(nick) || string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(host)
            || user == "*" || host == "*")
        {
            return;
        }
        foreach (var channel in Channels.Values)
        {
            if (TryGetChannelUser(channel, nick, out var member))
            {
                member.User = user;
                member.Host = host;
            }
        }
    }

    /// <summary>
    /// Copies the first complete identity found to every channel the nick shares, then stops.
    /// </summary>
    private void ShareExistingIdentity(string nick)
    {
        foreach (var channel in Channels.Values)
        {
            if (TryGetChannelUser(channel, nick, out var member)
                && !string.IsNullOrWhiteSpace(member.User) && !string.IsNullOrWhiteSpace(member.Host)
                && member.User != "*" && member.Host != "*")
            {
                EnrichKnownIdentity(nick, member.User, member.Host);
                return;
            }
        }
    }
}
