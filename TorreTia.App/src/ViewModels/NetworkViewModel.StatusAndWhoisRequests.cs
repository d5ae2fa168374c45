/*
 * Keeps the connection's status and lookup state for display and runs the WHOIS and CTCP requests
 * sent from it. Lag, reconnect count and connection state feed several derived quality texts,
 * which share one change-notification helper, and a history capped at 200 entries. Services
 * targets get DALnet-specific routing, and replayed ZNC lines are sorted into routine and notable
 * events. Manual WHOIS and CTCP requests are keyed by folded nick and stamped with a token from
 * one shared serial. Send tasks and delayed timeout callbacks act only while their token is still
 * current, so a newer request for the same key cannot be cleared by an older timer.
 */
using System.Net.Security;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TorreTia.Core;
using TorreTia.App.Services;
using TorreTia.PluginApi;
using TorreTia.Scripting;

namespace TorreTia.App.ViewModels;

public sealed partial class NetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Read-only to callers; these four hold the most recent services identify outcome and change
    /// only through the private setters in this class.
    /// </summary>
    public DateTimeOffset? LastServicesIdentifyAt
    {
        get => _lastServicesIdentifyAt;
        private set => SetField(ref _lastServicesIdentifyAt, value);
    }

    public bool? LastServicesIdentifySuccess
    {
        get => _lastServicesIdentifySuccess;
        private set => SetField(ref _lastServicesIdentifySuccess, value);
    }

    public string? LastServicesIdentifyMessage
    {
        get => _lastServicesIdentifyMessage;
        private set => SetField(ref _lastServicesIdentifyMessage, value);
    }

    public string? LastServicesIdentifyNick
    {
        get => _lastServicesIdentifyNick;
        private set => SetField(ref _lastServicesIdentifyNick, value);
    }

    /// <summary>
    /// Walks the InnerException chain from the outermost exception inward and joins the parts with
    /// " -&gt; ". A SocketException also gets its SocketErrorCode in brackets, so an
    /// HttpRequestException wrapping one reads "HttpRequestException: msg -&gt; SocketException:
    /// msg [ConnectionRefused]". For an AggregateException only its first inner exception is
    /// followed.
    /// </summary>
    private static string FormatExceptionChain(Exception ex)
    {
        var parts = new List<string>();
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            string part = current is SocketException socketEx
                ? $"{current.GetType().Name}: {current.Message} [{socketEx.SocketErrorCode}]"
                : current.GetType().Name + ": " + current.Message;
            parts.Add(part);
        }
        return string.Join(" -> ", parts);
    }

    public TimeSpan? LastLag
    {
        get => _lastLag;
        private set
        {
            // SetField's result gates the notifications, so every derived quality text is
            // re-raised only when the lag value actually changes.
            if (!SetField(ref _lastLag, value))
                return;
            NotifyConnectionQualityChanged();
        }
    }

    /// <summary>
    /// The checks run in priority order, so a reconnect attempt shows Recovering even while State
    /// is not Connected. Thresholds are inclusive: 80 ms is Excellent, 81 is Good, 180 is Good, 350
    /// is Fair and 351 is Poor. A negative lag is clamped to 0 and reads Excellent.
    /// </summary>
    public string ConnectionQualityLabel
    {
        get
        {
            if (State == TorreTia.Core.ConnectionState.Connecting || CurrentReconnectAttempt > 0)
                return "Recovering";
            if (State != TorreTia.Core.ConnectionState.Connected)
                return "Offline";
            if (LastLag is not { } lag)
                return "Measuring";

            double ms = Math.Max(0, lag.TotalMilliseconds);
            if (ms <= 80)
                return "Excellent";
            if (ms <= 180)
                return "Good";
            if (ms <= 350)
                return "Fair";
            return "Poor";
        }
    }

    public string ConnectionQualitySummary
    {
        get
        {
            if (State == TorreTia.Core.ConnectionState.Connecting || CurrentReconnectAttempt > 0)
            {
                string attempt = CurrentReconnectAttempt > 0
                    ? $"attempt {CurrentReconnectAttempt}"
                    : "connection attempt in progress";
                return "Recovering — " + attempt + ".";
            }

            if (State != TorreTia.Core.ConnectionState.Connected)
                return "Offline — no active IRC connection.";
            if (LastLag is not { } lag)
                return "Measuring — waiting for the first round-trip latency result.";

            // The label is taken from the unrounded lag, so 80.6 ms shows as "81 ms" under Good.
            // For example, a lag of 123.6 ms with one reconnect gives "Good — 124 ms, responsive
            // latency. 1 successful reconnect this session."
            int ms = Math.Max(0, (int)Math.Round(lag.TotalMilliseconds));
            // This matches the exact label strings above; a renamed label would fall through to
            // "high latency".
            string qualityText = ConnectionQualityLabel switch
            {
                "Excellent" => "very responsive latency",
                "Good" => "responsive latency",
                "Fair" => "noticeable latency",
                _ => "high latency"
            };

            // A zero or negative count reads as no reconnects, and the plural "s" is dropped only
            // when the count is exactly 1.
            string reconnectText = ReconnectCount <= 0
                ? " No reconnects this session."
                : $" {ReconnectCount} successful reconnect{(ReconnectCount == 1 ? "" : "s")} this session.";

            return $"{ConnectionQualityLabel} — {ms} ms, {qualityText}.{reconnectText}";
        }
    }

    /// <summary>
    /// Compact form for a status bar. It follows the same state checks as the label but shows
    /// "Quality —" while no lag has been measured yet.
    /// </summary>
    public string ConnectionQualityStatusText
    {
        get
        {
            if (State == TorreTia.Core.ConnectionState.Connecting || CurrentReconnectAttempt > 0)
                return "Recovering";
            if (State != TorreTia.Core.ConnectionState.Connected)
                return "Offline";
            if (LastLag is not { } lag)
                return "Quality —";

            int ms = Math.Max(0, (int)Math.Round(lag.TotalMilliseconds));
            return $"{ConnectionQualityLabel} · {ms} ms";
        }
    }

    /// <summary>
    /// Measuring has no case here, so it shows "…".
    /// </summary>
    public string ConnectionQualityTreeText => ConnectionQualityLabel switch
    {
        "Excellent" => "EXC",
        "Good" => "GOOD",
        "Fair" => "FAIR",
        "Poor" => "POOR",
        "Recovering" => "REC",
        "Offline" => "OFF",
        _ => "…"
    };

    public string ConnectionQualityTreeToolTip => ConnectionQualitySummary;

    /// <summary>
    /// These five properties have no backing fields, so a change to any of their inputs must raise
    /// all of them. The LastLag and ReconnectCount setters and ClearConnectionQualityHistory call
    /// this.
    /// </summary>
    private void NotifyConnectionQualityChanged()
    {
        OnPropertyChanged(nameof(ConnectionQualityLabel));
        OnPropertyChanged(nameof(ConnectionQualitySummary));
        OnPropertyChanged(nameof(ConnectionQualityStatusText));
        OnPropertyChanged(nameof(ConnectionQualityTreeText));
        OnPropertyChanged(nameof(ConnectionQualityTreeToolTip));
    }

    public IReadOnlyList<ConnectionQualityHistoryEntry> GetConnectionQualityHistory()
        => _connectionQualityHistory.ToList();

    public void ClearConnectionQualityHistory()
    {
        _connectionQualityHistory.Clear();
        NotifyConnectionQualityChanged();
    }

    /// <summary>
    /// Each entry is stamped with local time. Once the count passes 200, the oldest entries are
    /// dropped first, leaving the newest 200.
    /// </summary>
    private void AddConnectionQualityHistory(string state, int? latencyMs = null, string detail = "")
    {
        _connectionQualityHistory.Add(new ConnectionQualityHistoryEntry(
            DateTimeOffset.Now, state, latencyMs, detail));
        while (_connectionQualityHistory.Count > 200)
            _connectionQualityHistory.RemoveAt(0);
    }

    public string? SaslHealthDisplay
    {
        get => _saslHealthDisplay;
        private set => SetField(ref _saslHealthDisplay, value);
    }

    public int ReconnectCount
    {
        get => _reconnectCount;
        private set
        {
            if (!SetField(ref _reconnectCount, value))
                return;
            // ReconnectCount also feeds ConnectionRecoveryText and the quality summary, so both
            // are re-raised along with the quality group.
            OnPropertyChanged(nameof(ConnectionRecoveryText));
            NotifyConnectionQualityChanged();
        }
    }

    public string? LastDisconnectReason
    {
        get => _lastDisconnectReason;
        private set
        {
            if (!SetField(ref _lastDisconnectReason, value))
                return;
            OnPropertyChanged(nameof(ConnectionRecoveryText));
        }
    }

    public DateTimeOffset? LastSuccessfulConnectAt
    {
        get => _lastSuccessfulConnectAt;
        private set => SetField(ref _lastSuccessfulConnectAt, value);
    }

    /// <summary>
    /// Order matters: before any successful connection this returns the first message whatever the
    /// state. A deliberate disconnect is reported only when State is exactly Disconnected.
    /// </summary>
    public string AutoReconnectStatusDisplay
    {
        get
        {
            if (!_hasConnectedOnce)
                return "Ready after first successful connection";
            if (_suppressRecoveryBanner && State == TorreTia.Core.ConnectionState.Disconnected)
                return "Off for this deliberate disconnect";
            if (State == TorreTia.Core.ConnectionState.Connected)
                return "Active for unexpected disconnects";
            return "Active — recovery in progress";
        }
    }

    public string? DetectedServicesHost
    {
        get => _detectedServicesHost;
        private set => SetField(ref _detectedServicesHost, value);
    }

    public bool IsDalnetConnection()
    {
        // Any one of these case-insensitive matches counts: the server-reported network name, the
        // bouncer network name, or the profile name. The override path needs both the NickServ
        // type and the DALnet software override.
        return string.Equals(Client.NetworkName, "DALnet", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(Profile.BncNetworkName, "DALnet", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(Profile.Name, "DALnet", StringComparison.OrdinalIgnoreCase) ||
               (string.Equals(Profile.ServicesTypeOverride, "NickServ", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Profile.ServicesSoftwareOverride, "DALnet", StringComparison.OrdinalIgnoreCase));
    }

    public string ResolveServicesTarget(string serviceNick)
    {
        bool dalnet = IsDalnetConnection();
        // On DALnet, NickServ, ChanServ and MemoServ (in any case) return "@services.dal.net"
        // early, and LastServiceRouteDisplay is not updated on that path.
        if (dalnet && (serviceNick.ToUpperInvariant() == "NICKSERV" ||
                       serviceNick.ToUpperInvariant() == "CHANSERV" ||
                       serviceNick.ToUpperInvariant() == "MEMOSERV"))
        {
            return $"{serviceNick}@services.dal.net";
        }

        // The full nick@host form is used only when the profile asks for it and a services host
        // has been detected; otherwise the bare nick is returned.
        string target = Profile.UseFullServicesAddress && !string.IsNullOrEmpty(DetectedServicesHost)
            ? $"{serviceNick}@{DetectedServicesHost}"
            : serviceNick;
        // The network label falls back from the server-reported name to a non-blank bouncer
        // network name, then to the profile name.
        string networkDisplay = Client.NetworkName ??
            (!string.IsNullOrWhiteSpace(Profile.BncNetworkName) ? Profile.BncNetworkName! : Profile.Name);

        LastServiceRouteDisplay = $"{serviceNick} → {target} via {networkDisplay}";
        return target;
    }

    public string ResolveDirectMessageTarget(string target)
    {
        // Only the three DALnet service nicks are rewritten, through ResolveServicesTarget; every
        // other target, and every target on other networks, passes through unchanged.
        return IsDalnetConnection()
               && (target.ToUpperInvariant() == "NICKSERV" ||
                   target.ToUpperInvariant() == "CHANSERV" ||
                   target.ToUpperInvariant() == "MEMOSERV")
            ? ResolveServicesTarget(target)
            : target;
    }

    private bool IsZncPseudoUser(string nick)
        => IsLikelyZncSession() && nick.StartsWith('*') && nick.Length > 1;

    private bool IsZncBuffExtrasSource(string nick)
        => IsLikelyZncSession() &&
           (nick.Equals("*buffextras", StringComparison.OrdinalIgnoreCase) ||
            nick.Equals("buffextras", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns true for replayed joins, parts, quits, nick changes and mode changes. Kick and ban
    /// wording is checked first and always returns false, even when the text also looks routine.
    /// </summary>
    private static bool IsRoutineZncHistoryEvent(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        if (text.Contains(" kicked ", StringComparison.OrdinalIgnoreCase) ||
            text.Contains(" was kicked", StringComparison.OrdinalIgnoreCase) ||
            text.Contains(" banned ", StringComparison.OrdinalIgnoreCase) ||
            text.Contains(" was banned", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (text.Contains(" set mode:", StringComparison.OrdinalIgnoreCase))
        {
            int markerIndex = text.IndexOf("set mode:", StringComparison.OrdinalIgnoreCase);
            // Only the first token after "set mode:" is examined. "alice set mode: +o bob" gives
            // "+o" and counts as routine, while "+b mask" or "+ob" contain 'b' and are treated as
            // notable.
            string modeToken = markerIndex >= 0
                ? text[(markerIndex + "set mode:".Length)..].TrimStart().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty
                : string.Empty;

            return !modeToken.Contains('b');
        }

        return text.EndsWith(" joined", StringComparison.OrdinalIgnoreCase) ||
               text.Contains(" parted:", StringComparison.OrdinalIgnoreCase) ||
               text.Contains(" quit:", StringComparison.OrdinalIgnoreCase) ||
               text.Contains(" is now known as ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Computed on each read from the current clock; no change notification is raised here as time
    /// passes. For example, 90061 s shows "1d 1h 1m 1s" and 3725 s shows "1h 2m 5s".
    /// </summary>
    public string UptimeDisplay
    {
        get
        {
            if (ConnectedSince == null)
                return "Not connected";

            var uptime = DateTimeOffset.Now - ConnectedSince.Value;
            if (uptime.TotalDays >= 1)
                return $"{(int)uptime.TotalDays}d {uptime.Hours}h {uptime.Minutes}m {uptime.Seconds}s";
            if (uptime.TotalHours >= 1)
                return $"{(int)uptime.TotalHours}h {uptime.Minutes}m {uptime.Seconds}s";
            if (uptime.TotalMinutes >= 1)
                return $"{(int)uptime.TotalMinutes}m {uptime.Seconds}s";
            return $"{(int)uptime.TotalSeconds}s";
        }
    }

    /// <summary>
    /// Has no day unit, so 26 hours shows "26h 0m 0s". It returns "-" until some activity has been
    /// recorded.
    /// </summary>
    public string IdleDisplay
    {
        get
        {
            if (_lastActivityAt == null)
                return "-";

            var idle = DateTimeOffset.Now - _lastActivityAt.Value;
            if (idle.TotalHours >= 1)
                return $"{(int)idle.TotalHours}h {idle.Minutes}m {idle.Seconds}s";
            if (idle.TotalMinutes >= 1)
                return $"{(int)idle.TotalMinutes}m {idle.Seconds}s";
            return $"{(int)idle.TotalSeconds}s";
        }
    }

    public string TotalUptimeDisplay
    {
        get
        {
            // Include saved total + current session time
            var total = TimeSpan.FromSeconds(Profile.TotalConnectedSeconds);
            if (ConnectedSince != null)
                total += DateTimeOffset.Now - ConnectedSince.Value;

            // Coarser than UptimeDisplay: seconds are dropped once the total reaches an hour, so
            // 3725 s shows "1h 2m".
            if (total.TotalDays >= 1)
                return $"{(int)total.TotalDays}d {total.Hours}h {total.Minutes}m";
            if (total.TotalHours >= 1)
                return $"{(int)total.TotalHours}h {total.Minutes}m";
            if (total.TotalMinutes >= 1)
                return $"{(int)total.TotalMinutes}m {total.Seconds}s";
            return $"{(int)total.TotalSeconds}s";
        }
    }

    public TorreTia.App.Services.ScriptManager ScriptManager { get; }

    internal void InitializeDeferredAliasPeopleData()
    {
        // Only the first call registers the alias groups; every later call returns here.
        if (_deferredAliasPeopleDataInitialized)
            return;

        _deferredAliasPeopleDataInitialized = true;
        UserNotesService.Instance.RegisterLocalTimeAliasGroups(Profile.Host, Profile.KnownAliases.Values);
    }

    /// <summary>
    /// Channel and query buffers are moved into their section objects. The sidebar then lists every
    /// other buffer kind first, followed by the Channels and Private Messages sections, each added
    /// only when it has at least one buffer.
    /// </summary>
    private void RefreshSidebarItems()
    {
        ReplaceAll(ChannelsSection.Buffers, Buffers.Where(buffer => buffer.Kind == BufferKind.Channel).ToList());
        ReplaceAll(PrivateMessagesSection.Buffers, Buffers.Where(buffer => buffer.Kind == BufferKind.Query).ToList());
        ChannelsSection.NotifyBufferSummaryChanged();
        PrivateMessagesSection.NotifyBufferSummaryChanged();

        var items = new List<object>();
        items.AddRange(Buffers.Where(buffer => buffer.Kind is not BufferKind.Channel and not BufferKind.Query));

        if (ChannelsSection.Buffers.Count > 0)
            items.Add(ChannelsSection);
        if (PrivateMessagesSection.Buffers.Count > 0)
            items.Add(PrivateMessagesSection);

        ReplaceAll(SidebarItems, items);
    }

    internal void RegisterScriptWhois(string nick)
    {
        if (string.IsNullOrWhiteSpace(nick))
            return;
        // Keys are folded with the client's IRC case mapping, so differently cased nicks share one
        // entry. Registering again pushes the 30-second expiry forward.
        _scriptWhoisPending[Client.FoldIrcIdentifier(nick)] = DateTimeOffset.UtcNow.AddSeconds(30);
        // Expired entries are pruned only once there are more than 128. Unexpired ones are kept,
        // so the map can stay above 128.
        if (_scriptWhoisPending.Count > 128)
        {
            foreach (var stale in _scriptWhoisPending
                .Where(x => x.Value < DateTimeOffset.UtcNow)
                .Select(x => x.Key)
                .ToArray())
            {
                _scriptWhoisPending.Remove(stale);
            }
        }
    }

    /// <summary>
    /// The entry is removed whether or not it has expired, so each registration is consumed at most
    /// once. The result is true only when the entry had not yet expired.
    /// </summary>
    private bool ConsumeScriptWhois(string nick)
    {
        string key = Client.FoldIrcIdentifier(nick);
        if (!_scriptWhoisPending.Remove(key, out var expiresAt))
            return false;
        return expiresAt >= DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Returns false on every path. Its effect is to send at most one automatic WHOIS per nick
    /// while the nick stays in the recent-WHOIS cache, and to remember the buffer that triggered
    /// it.
    /// </summary>
    private bool ShouldHoldForWhois(
        string nick,
        MessageKind kind,
        string? sender,
        string text,
        DateTimeOffset timestamp,
        BufferViewModel? buf)
    {
        var settings = AppSettings.Instance;
        if (!settings.AutoWhoisOnMessage)
            return false;

        // Don't WHOIS ourselves
        if (Client.IrcEquals(nick, Client.CurrentNick))
            return false;

        // Track recent WHOISes and skip if done recently
        string whoisKey = Client.FoldIrcIdentifier(nick);
        if (_recentWhois.Contains(whoisKey))
            return false;
        // The key is added before the send starts, so further messages from the same nick do not
        // queue another WHOIS. SendAutoMessageWhoisAsync removes it again if the send throws,
        // which lets a later message retry.
        AddBoundedSessionKey(_recentWhois, whoisKey, SessionIdentityCacheHardLimit);
        _autoMessageWhoisTarget[whoisKey] = buf!;
        // The session generation is captured here so the send, and any cleanup after a failure,
        // applies only to the session that was live when the message arrived.
        long generation = CurrentLiveSessionGeneration;
        TaskReliability.Observe(SendAutoMessageWhoisAsync(nick, whoisKey, generation), "WHOIS request");
        ScheduleWhoisTimeout(nick);
        return false;
    }

    /// <summary>
    /// TryRunLiveSessionSendAsync returning false ends the task quietly. On an exception, the cache
    /// entries are removed on the dispatcher only if the generation still matches, and the
    /// exception is rethrown so TaskReliability.Observe sees it.
    /// </summary>
    private async Task SendAutoMessageWhoisAsync(string nick, string whoisKey, long generation)
    {
        if (!IsLiveSessionCurrent(generation))
            return;
        try
        {
            if (!await TryRunLiveSessionSendAsync(generation, () => Client.WhoisAsync(nick, default)))
                return;
        }
        catch
        {
            DispatchIfActive(() =>
            {
                if (CurrentLiveSessionGeneration != generation)
                    return;
                _recentWhois.Remove(whoisKey);
                _autoMessageWhoisTarget.Remove(whoisKey);
            }, DispatcherPriority.Normal);
            throw;
        }
    }

    /// <summary>
    /// Runs WHOIS again and sends its result to the dedicated WHOIS window.
    /// </summary>
    public void WhoisAgain(
        string nick,
        BufferViewModel displayIn,
        bool extended = false,
        bool forceIdleSyntax = false,
        string? explicitWhoisTarget = null)
    {
        // Blank nicks and the raw debug buffer's name are ignored. The request's status lines go
        // to WhoisBuffer.
        if (string.IsNullOrWhiteSpace(nick) || nick.Equals(RawDebugBufferName, StringComparison.OrdinalIgnoreCase))
            return;
        string whoisKey = Client.FoldIrcIdentifier(nick);
        // Allow a deliberate lookup after a previous WHOIS attempt, while still
        // retaining one deduplicated follow-up attempt for this request cycle.
        _remoteRealHostWhoisAttempted.Remove(whoisKey);
        // While a lookup for this nick is pending, nothing new is sent. The extended flag is ORed
        // with the pending one, so a later extended request upgrades a plain pending one but never
        // downgrades it.
        if (_manualWhoisRequestTokens.ContainsKey(whoisKey))
        {
            bool wasExtended = _manualWhoisTarget.TryGetValue(whoisKey, out var pendingLookup) && pendingLookup.Extended;
            var pendingBuffer = WhoisBuffer;
            EnsureWhoisBufferVisible();
            _manualWhoisTarget[whoisKey] = (pendingBuffer, extended || wasExtended);
            pendingBuffer.AddLine(
                MessageKind.System,
                "",
                "*** WHOIS for " + nick + " is already in progress; waiting for the server reply...",
                null, false, false, null, null, null, true, null, null, null, null, null, true, true, false, null, null, false);
            return;
        }

        // The serial is shared with CTCP requests and incremented atomically, so every request
        // gets a distinct token. The callbacks below compare against it, so timers left over from
        // an earlier WHOIS for the same nick do nothing.
        long token = Interlocked.Increment(ref _manualLookupRequestSerial);
        var targetBuffer = WhoisBuffer;
        EnsureWhoisBufferVisible();
        _manualWhoisTarget[whoisKey] = (targetBuffer, extended);
        _manualWhoisRequestTokens[whoisKey] = token;
        // The start timestamp feeds the queued-time log in SendManualWhoisAsync. The sent
        // timestamp is cleared until this request's send completes.
        _manualWhoisStartedAt[whoisKey] = Stopwatch.GetTimestamp();
        _manualWhoisSentAt.Remove(whoisKey);
        long generation = CurrentLiveSessionGeneration;
        targetBuffer.AddLine(
            MessageKind.System,
            "",
            "*** WHOIS request sent for " + nick + "...",
            null, false, false, null, null, null, true, null, null, null, null, null, true, true, false, null, null, false);
        // WhoisRequestPolicy decides from server support and the extended or forced flags whether
        // to ask for idle and signon data.
        bool requestIdleAndSignon = WhoisRequestPolicy.RequestIdleAndSignon(
            SupportsBahamutRwho,
            forceIdleSyntax || extended);

        TaskReliability.Observe(SendManualWhoisAsync(
            nick, whoisKey, token, generation, requestIdleAndSignon, explicitWhoisTarget),
            "WHOIS request");

        // The delayed notice only reports and clears nothing. It runs only while this request's
        // token is still the active one, and it writes to whichever buffer the lookup currently
        // targets.
        TaskReliability.Observe(RunDelayedForLiveSessionAsync(WhoisManualRequestPolicy.DelayedNoticeAfter, generation, () =>
        {
            if (!_manualWhoisRequestTokens.TryGetValue(whoisKey, out var active) || active != token)
                return;
            var target = _manualWhoisTarget.TryGetValue(whoisKey, out var lookup) ? lookup.Buffer : targetBuffer;
            if (WhoisResultRoutingPolicy.IsDedicatedWhoisTarget(target, WhoisBuffer))
                EnsureWhoisBufferVisible();
            target.AddLine(
                MessageKind.System,
                "",
                $"*** WHOIS for {nick} is taking longer than {(int)WhoisManualRequestPolicy.DelayedNoticeAfter.TotalSeconds} seconds; still waiting for the IRC server...",
                null, false, false, null, null, null, true, null, null, null, null, null, true, true, false, null, null, false);
        }), "Manual WHOIS delayed notice");
        TimeSpan finalCleanup = WhoisManualRequestPolicy.FinalCleanupAfter;
        // Final cleanup removes all four per-nick entries and reports an error, but only when this
        // token is still active. A completed or replaced request has already changed the token, so
        // nothing happens then.
        TaskReliability.Observe(RunDelayedForLiveSessionAsync(finalCleanup, generation, () =>
        {
            if (!_manualWhoisRequestTokens.TryGetValue(whoisKey, out var active) || active != token)
                return;
            _manualWhoisRequestTokens.Remove(whoisKey);
            _manualWhoisStartedAt.Remove(whoisKey);
            _manualWhoisSentAt.Remove(whoisKey);

            var target = _manualWhoisTarget.TryGetValue(whoisKey, out var lookup) ? lookup.Buffer : targetBuffer;
            _manualWhoisTarget.Remove(whoisKey);
            if (WhoisResultRoutingPolicy.IsDedicatedWhoisTarget(target, WhoisBuffer))
                EnsureWhoisBufferVisible();
            target.AddLine(
                MessageKind.Error,
                "",
                "*** WHOIS for " + nick + " gave no completed reply after 5 minutes; the pending request was cleared.",
                null, false, false, null, null, null, true, null, null, null, null, null, true, true, false, null, null, false);
        }), "Manual WHOIS final timeout");
    }

    public void SendCtcpRequest(string nick, string command, BufferViewModel displayIn, string? args = null)
    {
        // A null command is treated as empty, and an empty or blank command sends nothing.
        command = (command ?? string.Empty).Trim();
        if (command.Length == 0)
            return;

        if (command.Equals("PING", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(args))
        {
            // A PING without arguments carries the current Unix time in milliseconds, formatted
            // with the invariant culture.
            args = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // While a request for the same nick and command is pending, only the display buffer is
        // retargeted; no second request is sent.
        string key = BuildCtcpRequestKey(nick, command);
        if (_ctcpRequestTokens.ContainsKey(key))
        {
            _ctcpTarget[key] = displayIn;
            return;
        }

        long token = Interlocked.Increment(ref _manualLookupRequestSerial);
        _ctcpTarget[key] = displayIn;
        _ctcpRequestTokens[key] = token;
        if (command.Equals("PING", StringComparison.OrdinalIgnoreCase))
            _ctcpPingStarted[key] = DateTimeOffset.UtcNow;
        long generation = CurrentLiveSessionGeneration;
        TaskReliability.Observe(SendManualCtcpAsync(nick, command, args, key, token, generation),
            "CTCP request");

        // After ManualLookupTimeout, a still-active request has its token, PING start and target
        // cleared. Only PING reports a timeout line; other commands are dropped without a message.
        TaskReliability.Observe(RunDelayedForLiveSessionAsync(ManualLookupTimeout, generation, () =>
        {
            if (!_ctcpRequestTokens.TryGetValue(key, out var active) || active != token)
                return;
            _ctcpRequestTokens.Remove(key);
            _ctcpPingStarted.Remove(key);
            if (_ctcpTarget.Remove(key, out var target) &&
                command.Equals("PING", StringComparison.OrdinalIgnoreCase))
            {
                ResolveOwnedResultBuffer(target).AddLine(
                    MessageKind.System,
                    "",
                    "*** CTCP PING to " + nick + " timed out.",
                    null, false, false, null, null, null, true, null, null, null, null, null, false, false, true, null, null, false);
            }
        }), "CTCP request timeout");
    }

    /// <summary>
    /// Sends the WHOIS for WhoisAgain and reconciles its per-nick state on the dispatcher. Each
    /// dispatched step checks that the token is still active, so a superseded request cannot alter
    /// newer state.
    /// </summary>
    private async Task SendManualWhoisAsync(
        string nick,
        string key,
        long token,
        long generation,
        bool requestIdleAndSignon,
        string? explicitWhoisTarget)
    {
        if (!IsLiveSessionCurrent(generation))
            return;
        try
        {
            // With an explicit target, the overload taking that target and the nick is used, and
            // the idle and signon flag is not passed.
            bool sent = !string.IsNullOrWhiteSpace(explicitWhoisTarget)
                ? await TryRunLiveSessionSendAsync(generation,
                    () => Client.WhoisAsync(explicitWhoisTarget, nick, default))
                : await TryRunLiveSessionSendAsync(generation,
                    () => Client.WhoisAsync(nick, requestIdleAndSignon, default));
            if (sent)
            {
                DispatchIfActive(() =>
                {
                    if (!_manualWhoisRequestTokens.TryGetValue(key, out var activeToken) || activeToken != token)
                        return;

                    _manualWhoisSentAt[key] = Stopwatch.GetTimestamp();
                    // Logs how long the request waited between WhoisAgain and send completion; -1
                    // means no start time was found.
                    double queuedMs = _manualWhoisStartedAt.TryGetValue(key, out long started)
                        ? Stopwatch.GetElapsedTime(started).TotalMilliseconds
                        : -1;
                    ErrorLogService.WriteMessage(
                        "WHOIS timing",
                        $"network={Profile.Name} nick={nick} stage=send-completed queued_ms={queuedMs:F0}");
                }, DispatcherPriority.Normal);
            }

            // A false result from TryRunLiveSessionSendAsync means nothing was sent. The request
            // is cleared and reported as a session change.
            if (!sent)
            {
                DispatchIfActive(() =>
                {
                    if (!_manualWhoisRequestTokens.TryGetValue(key, out var activeToken) || activeToken != token)
                        return;

                    _manualWhoisRequestTokens.Remove(key);
                    _manualWhoisStartedAt.Remove(key);
                    _manualWhoisSentAt.Remove(key);
                    // With no lookup entry, the error goes to the WHOIS buffer when the
                    // dedicated-window setting is on, and to the server buffer otherwise.
                    var target = _manualWhoisTarget.TryGetValue(key, out var lookup)
                        ? lookup.Buffer
                        : AppSettings.Instance.UseDedicatedWhoisWindow ? WhoisBuffer : ServerBuffer;
                    _manualWhoisTarget.Remove(key);
                    target.AddLine(MessageKind.Error, "",
                        "*** WHOIS for " + nick + " was not sent because the IRC session changed.",
                        null, false, false, null, null, null, true, null, null, null, null, null, false, false, true, null, null, false);
                }, DispatcherPriority.Normal);
                return;
            }
        }
        catch (Exception ex)
        {
            // Unlike the not-sent path, this cleanup also requires the captured generation to
            // still be live. The exception is rethrown after the dispatch is queued.
            DispatchIfActive(() =>
            {
                if (!IsLiveSessionCurrent(generation))
                    return;

                if (!_manualWhoisRequestTokens.TryGetValue(key, out var activeToken) || activeToken != token)
                    return;

                _manualWhoisRequestTokens.Remove(key);
                _manualWhoisStartedAt.Remove(key);
                _manualWhoisSentAt.Remove(key);
                var target = _manualWhoisTarget.TryGetValue(key, out var lookup)
                    ? lookup.Buffer
                    : AppSettings.Instance.UseDedicatedWhoisWindow ? WhoisBuffer : ServerBuffer;
                _manualWhoisTarget.Remove(key);
                target.AddLine(MessageKind.Error, "",
                    "*** WHOIS for " + nick + " failed to send: " + ex.Message,
                    null, false, false, null, null, null, true, null, null, null, null, null, false, false, true, null, null, false);
            }, DispatcherPriority.Normal);
            throw;
        }
    }
}
