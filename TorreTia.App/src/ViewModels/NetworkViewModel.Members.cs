using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.ViewModels;

/// <summary>
/// Members the windows and the other NetworkViewModel parts call: the network's identity as the
/// join-message probe reads it, the probe's own client, services-side moderation, manual
/// temporary bans, alias lookups and the sidebar order.
/// </summary>
public sealed partial class NetworkViewModel
{
    /// <summary>The connection settings the join-message probe connects with.</summary>
    public sealed record NetworkEndpoint(string Name, string? Username, string? Password, bool Tls,
        string? SaslUsername, string? SaslPassword, bool SaslSmartSaslEnabled);

    private IrcClient? _joinScanClient;

    // The constructor's handlers for client events AttachClient also subscribes: set before
    // AttachClient runs and called from its single subscription, so each event is wired once.
    private Action<TimeSpan>? _onLagMeasured;
    private Action<ConnectionState>? _onStateChanged;
    private Action<CtcpRequestEventArgs>? _onCtcpRequestReceived;
    private Action<CtcpReplyEventArgs>? _onCtcpReplyReceived;
    private string? _lastOperatorCommandLine;
    private int _dccOffersRequestedThisSession;
    private readonly Dictionary<string, DateTimeOffset> _channelRegistrationDropTombstones = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _concealedChatServCommands = new(StringComparer.OrdinalIgnoreCase);
    private long _transientCorrectionSerial;
    private long _activeTransientCorrectionSession;

    public string Name => Profile.Name;
    public string Host => Profile.Host;
    public int Port => Profile.Port;
    public string Nick => Client.CurrentNick;

    /// <summary>The profile's connection settings; SASL is always the smart kind (see IrcClient.Configure).</summary>
    public NetworkEndpoint Network => new(Profile.Name, Profile.Username, Profile.ServerPassword, Profile.UseTls,
        Profile.SaslUsername, Profile.SaslPassword, true);

    /// <summary>The live-session generation, as highlight matches record it.</summary>
    public long LiveSessionId => CaptureLiveSessionGeneration();

    /// <summary>
    /// Keeps the last operator command line sent, so a reply can be read against the command
    /// that asked for it.
    /// </summary>
    private void CaptureAliasCommandForParser(string line)
    {
        if (!string.IsNullOrWhiteSpace(line)) _lastOperatorCommandLine = line.Trim();
    }

    /// <summary>Records a submitted operator command in the server buffer's diagnostics.</summary>
    private void RecordScriptErrorLine(string line)
        => ServerBuffer.Diagnostics.Add($"{DateTimeOffset.Now:HH:mm:ss} Operator command sent: {line}");

    /// <summary>
    /// On DALnet, checks after connecting whether this session holds IRC operator status (which
    /// K-lines need) and notes it in the server diagnostics.
    /// </summary>
    private async Task RefreshDalnetKlineOperabilityAsync()
    {
        if (!IsDalnetConnection()) return;
        var generation = CaptureLiveSessionGeneration();
        await TryRunLiveSessionSendAsync(generation, () => Client.RequestUserModesAsync());
        if (IsLiveSessionCurrent(generation))
            ServerBuffer.Diagnostics.Add($"{DateTimeOffset.Now:HH:mm:ss} DALnet K-line commands {(Client.IsOper ? "available (IRC operator)" : "unavailable until you are an IRC operator")}.");
    }

    /// <summary>
    /// Notes in the monitor buffer that the DCC offers this session delivered can no longer be
    /// answered; the offer windows close themselves when the session ends.
    /// </summary>
    private void QueueOutstandingDccOffersForDisconnectedSession(string reason, bool confirmTransferCancellation)
    {
        var outstanding = _dccOffersRequestedThisSession;
        _dccOffersRequestedThisSession = 0;
        if (outstanding == 0) return;
        OperMonitorBuffer.AddLine(MessageKind.System, "",
            $"*** {outstanding} DCC offer(s) from this session can no longer be accepted: {reason}." +
            (confirmTransferCancellation ? " Transfers still running were cancelled." : ""));
    }

    /// <summary>The probe client for a join-message scan, or null when the network cannot start one.</summary>
    public IrcClient? AcquirePermanentClientForLifecycle(SessionLifecycleToken lifecycle, bool reserveSession)
    {
        if (lifecycle.IsCancelled || !EnsurePermanentClient(reserveSession)) return null;
        return _joinScanClient ??= new IrcClient(Profile.Clone());
    }

    /// <summary>
    /// Ends the join-scan session: the reservation is lifted and the probe disconnected, after
    /// <paramref name="holdSeconds"/> when given unless the protection actor reused the probe.
    /// </summary>
    public void ReleaseManualJoinScanSession(bool reusedProtectionActor, int? holdSeconds = null)
    {
        IsOperationInProgress = false;
        var probe = _joinScanClient;
        _joinScanClient = null;
        if (probe is null) return;
        async Task CloseAsync()
        {
            if (holdSeconds is int seconds && !reusedProtectionActor)
                await Task.Delay(TimeSpan.FromSeconds(seconds));
            await probe.DisconnectAsync("Join scan finished");
            await probe.DisposeAsync();
        }
        TaskReliability.Observe(CloseAsync(), "join scan probe close");
    }

    /// <summary>A buffer for one run of a network task, shown in the sidebar.</summary>
    public BufferViewModel EnsureLifecycleBuffer(string name, BufferKind kind, SessionLifecycleToken lifecycle, long generation)
    {
        var buffer = GetOrCreateBuffer(name, kind);
        EnsureBufferVisible(buffer);
        buffer.AddLine(MessageKind.System, "", $"*** {lifecycle.Purpose} run {generation} on {lifecycle.NetworkName}");
        return buffer;
    }

    /// <summary>Kicks through ChanServ, so it works without channel operator status.</summary>
    public Task<bool> ExecuteKickViaPseudoAsync(string channel, string nick, string reason)
    {
        var generation = CaptureLiveSessionGeneration();
        return TryRunLiveSessionSendAsync(generation, () => Client.ChanServCommandAsync("KICK", channel, nick, reason, string.IsNullOrEmpty(reason)));
    }

    /// <summary>Bans the nick's host (or the nick) through ChanServ.</summary>
    public Task<bool> ExecuteBanViaPseudoAsync(string channel, string nick, string reason)
    {
        var generation = CaptureLiveSessionGeneration();
        var mask = Client.TryGetChannelUserState(channel, nick, out var user) && !string.IsNullOrEmpty(user.Host)
            ? "*!*@" + user.Host
            : nick + "!*@*";
        return TryRunLiveSessionSendAsync(generation, () => Client.ChanServCommandAsync("BAN", channel, nick, mask, false));
    }

    /// <summary>Bans the mask through ChanServ, then kicks the nick through it.</summary>
    public async Task<bool> ExecuteBanKickViaPseudoAsync(string channel, string nick, string mask)
    {
        var generation = CaptureLiveSessionGeneration();
        if (!await TryRunLiveSessionSendAsync(generation, () => Client.ChanServCommandAsync("BAN", channel, nick, mask, false)))
            return false;
        return await TryRunLiveSessionSendAsync(generation, () => Client.ChanServCommandAsync("KICK", channel, nick, "Banned", false));
    }

    /// <summary>Asks for the channel's ban list; the listed entries for the mask are shown where the list lands.</summary>
    public Task<bool> ManageBansAsync(string channel, string mask, string label)
    {
        var generation = CaptureLiveSessionGeneration();
        return TryRunLiveSessionSendAsync(generation, () => Client.RequestBanListAsync(channel));
    }

    /// <summary>
    /// Sets a ban that is lifted after <paramref name="duration"/>. A mask already on the channel
    /// is left alone: applied, but not newly added, and no removal is scheduled.
    /// </summary>
    public async Task<(bool Applied, bool NewlyAdded)> TryManualTemporaryBanAsync(string channel, string mask, TimeSpan duration, BufferViewModel buffer, long generation)
    {
        if (!IsLiveSessionCurrent(generation)) return (false, false);
        if (GetObservedBans(channel).Any(b => string.Equals(b.Mask, mask, StringComparison.OrdinalIgnoreCase)))
            return (true, false);
        var applied = await ExecuteTemporaryProtectionBanAsync(channel, mask, Array.Empty<string>(), "", false, duration, buffer, generation);
        return (applied, applied);
    }

    /// <summary>The host of the alias bucket that lists the nick, if any.</summary>
    public bool TryGetKnownAliasHost(string nick, out string host)
    {
        host = "";
        var key = FindKnownAliasKey(nick);
        if (key is null) return false;
        var at = key.IndexOf('@');
        host = at >= 0 ? key[(at + 1)..] : key;
        return host.Length > 0;
    }

    /// <summary>The ident of the alias bucket that lists the nick, for buckets keyed by ident.</summary>
    public bool TryGetKnownAliasIdent(string nick, out string ident)
    {
        ident = "";
        var key = FindKnownAliasKey(nick);
        var at = key?.IndexOf('@') ?? -1;
        if (at <= 0) return false;
        ident = key![..at];
        return true;
    }

    private string? FindKnownAliasKey(string nick)
        => Profile.KnownAliases.FirstOrDefault(kv => kv.Value.Contains(nick, StringComparer.OrdinalIgnoreCase)).Key;

    /// <summary>Saves the current channel and query order as the profile's sidebar order.</summary>
    public void RememberSidebarBufferOrder()
    {
        Profile.SidebarBufferOrder = Buffers
            .Where(b => b.Kind is BufferKind.Channel or BufferKind.Query)
            .Select(b => (b.Kind == BufferKind.Channel ? "channel:" : "query:") + b.Target)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Moves pinned channels and queries ahead of the unpinned ones, in the sort mode's order.</summary>
    public void ReorderBuffersForPins() => ApplyChannelSort();

    /// <summary>The channel's live members sharing a known host (as JOIN and WHO fill it), two or more per host.</summary>
    public List<(string Host, List<string> Nicks)> ScanChannelForClones(string channel)
        => (Client.TryGetChannelState(channel, out var state) ? state.Users.Values : [])
            .Where(u => !string.IsNullOrWhiteSpace(u.Host))
            .GroupBy(u => u.Host!, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() >= 2)
            .Select(g => (g.Key, g.Select(u => u.Nick).ToList()))
            .ToList();

    /// <summary>
    /// Runs services detection again and waits for its outcome (a reply, or Core's timeout), then
    /// for the display to take it, so <see cref="ServicesSoftwareDisplay"/> is current afterwards.
    /// </summary>
    public async Task RefreshServicesHealthAsync()
    {
        var detected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnDetected(string? software, string? version) => detected.TrySetResult();
        Client.ServicesSoftwareDetected += OnDetected;
        try
        {
            await Client.RefreshServicesDetectionAsync();
            await Task.WhenAny(detected.Task, Task.Delay(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            Client.ServicesSoftwareDetected -= OnDetected;
        }
        await _dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
    }

    /// <summary>Marks a ChanServ command the menus sent for their own use, so it is not taken for the user's.</summary>
    public void ConcealSilentChatServCommand(string command)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var stale in _concealedChatServCommands.Where(kv => kv.Value < now).Select(kv => kv.Key).ToList())
            _concealedChatServCommands.Remove(stale);
        _concealedChatServCommands[command] = now.AddSeconds(30);
    }

    /// <summary>Records that a ChanServ DROP for the channel was sent and awaits its outcome.</summary>
    public void QueueChannelRegistrationDropTombstone(string channel)
        => _channelRegistrationDropTombstones[Client.FoldIrcIdentifier(channel)] = DateTimeOffset.UtcNow;

    /// <summary>Forgets the pending DROP (it was not sent).</summary>
    public void ClearChannelRegistrationDropTombstone(string channel)
        => _channelRegistrationDropTombstones.Remove(Client.FoldIrcIdentifier(channel));

    /// <summary>Forgets which channels' member lists and topics were already taken as current.</summary>
    public void ClearRuntimeSnapshotState()
    {
        _selectedChannelNamesVerified.Clear();
        _announcedTopicSnapshots.Clear();
    }

    /// <summary>Drops the per-channel state kept for a channel after an action that changed it.</summary>
    public void RemoveChannelStateForAction(string channel, string reason)
    {
        _lastChannelLimitRefresh.Remove(channel);
        _lastJoinModerationByChannel.Remove(channel);
        _announcedTopicSnapshots.Remove(channel);
        foreach (var key in _manualChannelLists.Keys.Where(k => k.StartsWith(Client.FoldIrcIdentifier(channel) + "\u001F", StringComparison.Ordinal)).ToList())
            _manualChannelLists.Remove(key);
        ServerBuffer.Diagnostics.Add($"{DateTimeOffset.Now:HH:mm:ss} Channel state for {channel} cleared ({reason}).");
    }

    /// <summary>
    /// Starts a correction of the session's view after a change the server has yet to confirm,
    /// returning its id; optionally the runtime snapshot and stale late-traffic notes are cleared.
    /// </summary>
    public long MarkTransientSessionCorrection(bool updateSnapshot, bool clearStaleAdditions)
    {
        if (updateSnapshot) ClearRuntimeSnapshotState();
        if (clearStaleAdditions) _lateChannelTrafficNotified.Clear();
        var id = Interlocked.Increment(ref _transientCorrectionSerial);
        Interlocked.Exchange(ref _activeTransientCorrectionSession, id);
        return id;
    }

    /// <summary>Finishes the correction when it is still the latest one; false otherwise.</summary>
    public bool TryFinishTransientCorrectionSession(long session)
        => Interlocked.CompareExchange(ref _activeTransientCorrectionSession, 0, session) == session;

    /// <summary>Services-side tools of this network (the DALnet "where am I opped" check).</summary>
    public NetworkServicesTools ServicesTools => new(this);

    /// <summary>Services-side tools bound to one network.</summary>
    public sealed class NetworkServicesTools(NetworkViewModel network)
    {
        /// <summary>
        /// After confirmation, lists in the server buffer the joined channels where this session
        /// holds channel operator status.
        /// </summary>
        public void PromptAndScan()
        {
            var answer = System.Windows.MessageBox.Show(
                "List the channels you are in where you hold channel operator status (@)?",
                "Where am I opped in?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            if (answer != System.Windows.MessageBoxResult.Yes) return;
            var client = network.Client;
            var opped = network.Buffers
                .Where(b => b.Kind == BufferKind.Channel && client.IsOnChannel(b.Name))
                .Where(b => client.TryGetChannelUserState(b.Name, client.CurrentNick, out var self) && self.Modes.Contains('o'))
                .Select(b => b.Name)
                .ToList();
            network.ServerBuffer.AddLine(MessageKind.System, "", opped.Count == 0
                ? "*** You are not a channel operator in any channel you are in."
                : $"*** Channel operator in {opped.Count} channel(s): {string.Join(", ", opped)}");
        }
    }
}
