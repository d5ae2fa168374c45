/*
 * Derives IAL figures from the live rosters in Channels: per-nick counts, per-channel address
 * coverage, memberships, numeric ids and named text marks, each keyed by FoldIrcIdentifier(nick).
 * Ids and marks live in separate concurrent dictionaries. SetIalMark refuses nicks not found in
 * any channel, and PruneIalIds drops ids and marks for nicks no longer present. The rest holds the
 * client's shared session state: capability sets, ISUPPORT-style defaults, events, the session
 * cancellation source and reconnect endpoint rotation. The constructor wires IrcConnection events
 * into this client, and ConnectAsync blocks overlapping connects and unwinds state when
 * ConnectCoreAsync throws.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
namespace TorreTia.Core;

public sealed partial class IrcClient : IAsyncDisposable
{
    public (int Users, int Hostnames, int Channels) GetIalCounts()
    {
        // Users seen in several channels are grouped by folded nick so each person counts once.
        // For example, a nick in #a with a real address and in #b with "*" counts as one user and
        // one hostname.
        var groups = Channels.Values
            .SelectMany(c => c.Users.Values)
            .GroupBy(u => FoldIrcIdentifier(u.Nick), StringComparer.Ordinal)
            .Select(g => g.ToList())
            .ToList();
        return (
            groups.Count,
            groups.Count(g => g.Any(u =>
                !string.IsNullOrWhiteSpace(u.User) &&
                !string.IsNullOrWhiteSpace(u.Host) &&
                u.User != "*" &&
                u.Host != "*")),
            Channels.Count);
    }

    public IReadOnlyList<(string Channel, int AggregateCount, int WithAddress, int WithoutAddress)> GetIalChannelCoverage()
    {
        // The two predicates are exact complements, so every user falls into exactly one of
        // WithAddress or WithoutAddress.
        return Channels.Values
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .Select(c => (
                c.Name,
                c.Users.Count,
                c.Users.Values.Count(u =>
                    !string.IsNullOrWhiteSpace(u.User) && u.User != "*" &&
                    !string.IsNullOrWhiteSpace(u.Host) && u.Host != "*"),
                c.Users.Values.Count(u =>
                    string.IsNullOrWhiteSpace(u.User) || u.User == "*" ||
                    string.IsNullOrWhiteSpace(u.Host) || u.Host == "*")))
            .ToArray();
    }

    public IReadOnlyList<(string Channel, string Ident, string Host)> GetIalMemberships(string nick)
    {
        // TryGetChannelUser runs twice per channel, once to filter and once to fetch the entry. A
        // missing ident or host becomes an empty string rather than null.
        return Channels.Values
            .Where(c => TryGetChannelUser(c, nick, out _))
            .Select(c =>
            {
                TryGetChannelUser(c, nick, out var user);
                return (c.Name, user?.User ?? "", user?.Host ?? "");
            })
            .OrderBy(x => x.Item1, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public string GetIalId(string nick)
    {
        // The first request for a folded nick takes the next value of _nextIalId, and later
        // requests return the same id. GetOrAdd may run the factory more than once under
        // contention, so ids always increase but can skip values.
        return _ialIds
            .GetOrAdd(
                FoldIrcIdentifier(nick),
                _ => Interlocked.Increment(ref _nextIalId))
            .ToString(CultureInfo.InvariantCulture);
    }

    private void EnsureIalId(string nick)
    {
        // Blank nicks get no id.
        if (!string.IsNullOrWhiteSpace(nick))
        {
            GetIalId(nick);
        }
    }

    public IReadOnlyList<KeyValuePair<string, string>> GetIalMarks(string nick)
    {
        if (!_ialMarks.TryGetValue(FoldIrcIdentifier(nick), out var marks))
        {
            // Nicks without marks return an empty list. Otherwise a sorted copy is returned, so
            // callers never enumerate the live dictionary.
            return Array.Empty<KeyValuePair<string, string>>();
        }
        return marks
            .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public string GetIalMark(string nick, string name = "default")
    {
        // A missing nick and a missing mark name both yield "".
        if (!_ialMarks.TryGetValue(FoldIrcIdentifier(nick), out var marks) ||
            !marks.TryGetValue(name, out var text))
        {
            return "";
        }
        return text;
    }

    public void SetIalMark(string nick, string name, string? text)
    {
        // Marks are attached only to nicks currently in at least one tracked channel, so
        // PruneIalIds can later tie their lifetime to channel presence.
        if (string.IsNullOrWhiteSpace(nick) ||
            !Channels.Values.Any(c => TryGetChannelUser(c, nick, out _)))
        {
            return;
        }
        // A blank name maps to "default" and other names are trimmed. Mark names compare
        // case-insensitively, so "Note" and "note" share one slot.
        name = string.IsNullOrWhiteSpace(name) ? "default" : name.Trim();
        _ialMarks.GetOrAdd(
            FoldIrcIdentifier(nick),
            _ => new ConcurrentDictionary<string, string>(
                StringComparer.OrdinalIgnoreCase))[name] = text ?? "";
    }

    public void RemoveIalMarks(string nick, string name, bool wildcardName)
    {
        var key = FoldIrcIdentifier(nick);
        if (!_ialMarks.TryGetValue(key, out var marks))
        {
            return;
        }
        if (wildcardName)
        {
            // The matching keys are copied with ToList before removal, so removal does not run
            // against the live key enumeration.
            foreach (var markName in marks.Keys
                .Where(k => WildcardMatchIalMark(name, k))
                .ToList())
            {
                marks.TryRemove(markName, out _);
            }
        }
        else
        {
            // A blank name targets the "default" mark.
            marks.TryRemove(
                string.IsNullOrWhiteSpace(name) ? "default" : name,
                out _);
        }
        // The per-nick dictionary is dropped once emptied, so GetIalMarks returns the empty array
        // again.
        if (marks.IsEmpty)
        {
            _ialMarks.TryRemove(key, out _);
        }
    }

    private static bool WildcardMatchIalMark(string? pattern, string value)
    {
        // A null pattern becomes "", which after anchoring matches only an empty name.
        pattern ??= "";
        // Regex.Escape turns * into \* and ? into \?, and these two are then restored as .* and .
        // while every other character stays literal. For example, "away*" becomes ^away.*$ and
        // matches "AwayReason" because of IgnoreCase.
        var regex = "^" + Regex.Escape(pattern)
            .Replace("\\*", ".*")
            .Replace("\\?", ".") + "$";
        return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase);
    }

    private void PruneIalIds()
    {
        // The set holds the folded nick of every user in every channel. Both dictionaries are then
        // filtered against it, so an id or mark survives only while its nick is seen somewhere.
        var present = Channels.Values
            .SelectMany(c => c.Users.Keys)
            .Select(FoldIrcIdentifier)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ConcurrentDictionary.Keys returns a snapshot, so removing entries inside the loop is
        // allowed.
        foreach (var nick in _ialIds.Keys)
        {
            if (!present.Contains(nick))
            {
                _ialIds.TryRemove(FoldIrcIdentifier(nick), out _);
            }
        }
        foreach (var nick in _ialMarks.Keys)
        {
            if (!present.Contains(nick))
            {
                _ialMarks.TryRemove(FoldIrcIdentifier(nick), out _);
            }
        }
    }

    public string? CurrentServerName { get; private set; }
    public event Action<string?>? CurrentServerNameChanged;
    private void SetCurrentServerName(string? value)
    {
        // Blank values collapse to null and others are trimmed, so "irc.example " and
        // "irc.example" compare equal.
        var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        // The comparison ignores case, so the event fires only on a real change of name.
        if (string.Equals(
            CurrentServerName,
            normalized,
            StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        CurrentServerName = normalized;
        CurrentServerNameChanged?.Invoke(CurrentServerName);
    }

    public string? TlsProtocol => _connection.TlsProtocol;
    public string? TlsCipherSuite => _connection.TlsCipherSuite;
    public string? RemoteEndpoint => _connection.RemoteEndpoint;
    public string? RemoteAddress => _connection.RemoteAddress;
    public string? LocalEndpoint => _connection.LocalEndpoint;
    public string? LocalAddress => _connection.LocalAddress;
    public int LocalPort => _connection.LocalPort;
    public IReadOnlyCollection<string> EnabledCapabilities =>
        _enabledCaps.ToArray();
    /// <summary>
    /// Any of three signals marks the session as ZNC: the profile's BNC setting (unless a direct
    /// override is active), a runtime observation, or any offered capability in the znc.in/
    /// namespace.
    /// </summary>
    public bool IsZncSession =>
        EffectiveConnectViaBnc ||
        _runtimeZncObserved ||
        _offeredCaps.Keys.Any(cap =>
            cap.StartsWith("znc.in/", StringComparison.OrdinalIgnoreCase));
    public event Action<string, bool>? CapabilityChanged;
    public bool EchoMessageEnabled => _enabledCaps.Contains("echo-message");
    public string? NetworkName { get; private set; }
    public event Action<string>? NetworkNameDetected;
    public event Action<ConnectionState>? StateChanged;
    public event Action<ChatMessageEventArgs>? MessageReceived;
    public event Action<HistoricalStateEventArgs>? HistoricalStateEventObserved;
    public event Action<string>? HistoricalStateEventSuppressed;
    public event Action<ChannelJoinedEventArgs>? ChannelJoined;
    public event Action<ChannelJoinFailedEventArgs>? ChannelJoinFailed;
    public event Action<ChannelPartedEventArgs>? ChannelParted;
    public event Action<ChannelKickedEventArgs>? UserKicked;
    public event Action<string>? UserModesInfo;
    public event Action<string, string, string, string, DateTimeOffset?>? BanListEntry;
    public event Action<string, string>? BanListEnd;
    public IReadOnlyCollection<char> UserModes => _userModes;
    public bool IsOper => _userModes.Contains('o');
    /// <summary>
    /// IsOper alone reflects the tracked 'o' mode, and this property also requires that the
    /// client's own user modes were verified.
    /// </summary>
    public bool IsOperStatusVerified => _ownUserModesVerified && IsOper;
    public event Action<string, string, string, DateTimeOffset?>? TopicInfo;
    public event Action<string, string>? ChannelModesInfo;
    public event Action<UserQuitEventArgs>? UserQuit;
    public event Action<UserKilledEventArgs>? UserKilled;
    public event Action<NickChangedEventArgs>? NickChanged;
    public event Action<TopicChangedEventArgs>? TopicChanged;
    public event Action<RawLineEventArgs>? RawLine;
    public event Action<NumericEventArgs>? Numeric;
    public event Action<ClientErrorEventArgs>? Error;
    public event Action? Registered;
    public event Action<DccOffer>? DccOfferReceived;
    public event Action<DccResumeMessage>? DccResumeMessageReceived;
    public event Action<DccChatOffer>? DccChatOfferReceived;
    public event Action<TimeSpan>? LagMeasured;

    public Task SendLagPingAsync(CancellationToken ct = default)
    {
        // Lag pings are sent only on a connected session and never after cancellation.
        if (State != ConnectionState.Connected || ct.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }
        var now = DateTimeOffset.UtcNow;
        // Only one lag ping is in flight at a time. A new one is sent only when none is pending or
        // the pending one is older than LagPingExpiry.
        if (_pendingLagPingToken is not null &&
            now - _pendingLagPingSentAt < LagPingExpiry)
        {
            return Task.CompletedTask;
        }
        // The token is the send time in ticks, formatted invariantly so it is plain digits.
        _pendingLagPingToken = now.Ticks.ToString(CultureInfo.InvariantCulture);
        _pendingLagPingSentAt = now;
        return SendAsync("PING :" + _pendingLagPingToken, ct);
    }

    public event Action<string>? TransportDiagnostic;
    private void TraceConnection(string detail)
    {
        // Diagnostic handler exceptions are swallowed so tracing can never break the connection
        // flow that called it.
        try
        {
            TransportDiagnostic?.Invoke(
                $"generation={_connectionGeneration} state={State} {detail}");
        }
        catch
        { }
    }

    private readonly ConcurrentQueue<string>
    _blockedNickChannels = new();
    private readonly SemaphoreSlim _channelCycleGate = new(1, 1);
    private readonly IrcConnection _connection = new();
    private readonly HashSet<string> _requestedCaps = new(
        StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _enabledCaps = new(
        StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string?> _offeredCaps = new(
        StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, OpenBatch> _openBatches = new();
    private readonly HashSet<string> _discardedBatchRefs = new(
        StringComparer.Ordinal);
    private readonly HashSet<string> _recentMessageIds = new(
        StringComparer.Ordinal);
    private readonly Queue<string> _recentMessageIdOrder = new();
    private readonly ConcurrentDictionary<string, ExplicitZncPlaybackWindow>
    _explicitZncPlaybackWindows = new(StringComparer.OrdinalIgnoreCase);
    public string CurrentAwayMessage { get; private set; } = "";
    /// <summary>
    /// The prefix letters and symbols pair by position as in the ISUPPORT PREFIX layout: q with ~,
    /// a with &amp;, o with @, h with % and v with +.
    /// </summary>
    private string _prefixLetters = "qaohv";
    private string _channelTypes = "#&+!";
    private string _statusMsgPrefixes = "";
    private string _prefixSymbols = "~&@%+";
    /// <summary>
    /// These follow the CHANMODES categories: A holds list modes, B modes always take a parameter,
    /// C modes take one only when set, and D modes take none.
    /// </summary>
    private string _chanModesA = "beI";
    private string _chanModesB = "k";
    private string _chanModesC = "l";
    private string _chanModesD = "imnpst";
    private int _modesPerLine = 3;
    private string _caseMapping = "rfc1459";
    private string _extendedListOptions = "";
    private readonly Dictionary<string, WhoisInfo> _pendingWhois = new(
        StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte>
        _pendingWhowas = new(StringComparer.Ordinal);
    private readonly HashSet<string> _restrictedAutoJoinRetry =
        new(StringComparer.OrdinalIgnoreCase);
    private int _restrictedAutoJoinRetryGeneration = -1;
    private int _identifySentGeneration = -1;
    private DateTime _lastReactiveIdentifyAt = DateTime.MinValue;
    public ConcurrentDictionary<
    string,
    ChannelState> Channels
    { get; } = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<
string,
Dictionary<string, ChannelUser>> _activeNamesSnapshots =
        new();
    private readonly HashSet<string> _historicalSelfJoinNamesVerification =
        new(StringComparer.Ordinal);
    private readonly Dictionary<
string,
IReadOnlyList<ChannelUser>> _lastNamesSnapshots =
        new();
    /// <summary>
    /// Keys here are already folded nicks, and the comparer also ignores case.
    /// </summary>
    private readonly ConcurrentDictionary<
        string,
        long> _ialIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The outer key is the folded nick, and the inner dictionary maps case-insensitive mark names
    /// to text.
    /// </summary>
    private readonly ConcurrentDictionary<
        string,
        ConcurrentDictionary<string, string>
    > _ialMarks = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<char> _userModes = new();
    public bool AutoReplyToCtcp { get; set; } = true;
    private CancellationTokenSource _sessionLifetimeCts = new();
    private int _registeredGeneration = -1;
    private TimeSpan _reconnectDelay = TimeSpan.FromSeconds(15);
    private int _preferredNickRecoveryGeneration = -1;
    private int _preferredNickRecoverFallbackGeneration = -1;
    private int _pendingNickRequestGeneration = -1;
    private readonly Dictionary<string, DateTime>
_lastTypingSentByTarget = new(StringComparer.OrdinalIgnoreCase);
    public IrcClient(ServerProfile profile)
    {
        Profile = profile;
        CurrentNick = profile.Nickname;
        // Incoming lines go to OnLineReceived. Outgoing lines are re-raised as RawLine with
        // Outgoing set, so listeners see both directions on one event.
        _connection.LineReceived +=
            OnLineReceived;
        _connection.LineSent += line =>
        {
            RawLine?.Invoke(new RawLineEventArgs
            {
                Line = line,
                Outgoing = true
            });
        };
        _connection.Disconnected += OnDisconnected;
        _connection.Diagnostic += detail =>
        {
            TraceConnection(detail);
        };
    }

    private CancellationToken CurrentSessionToken =>
        _sessionLifetimeCts.Token;
    private void ReplaceSessionLifetime()
    {
        // The new source is installed before the old one is cancelled, so code reading
        // CurrentSessionToken from a cancellation callback already gets the fresh token.
        var previous = _sessionLifetimeCts;
        _sessionLifetimeCts = new();
        try
        {
            // Cancel throws ObjectDisposedException on an already disposed source, and that case
            // is ignored.
            previous.Cancel();
        }
        catch (ObjectDisposedException)
        { }
        previous.Dispose();
    }
    private void CancelSessionLifetime()
    {
        try
        {
            // This cancels the current session without installing a new source, so
            // CurrentSessionToken stays cancelled until ReplaceSessionLifetime runs.
            _sessionLifetimeCts.Cancel();
        }
        catch (ObjectDisposedException)
        { }
    }

    public string CurrentEndpointHost
        => _currentNetworkEndpointHost
        ?? _runtimeEndpointOverride?.Host
        ?? Profile.Host;
    public void SetRuntimeServerOverride
    (
        string host,
        int port,
        bool useTls,
        bool directServer = true
    )
    {
        _runtimeEndpointOverride = new ServerEndpoint
        {
            Host = host,
            Port = port,
            UseTls = useTls
        };
        // A direct override sets EffectiveConnectViaBnc to false even when the profile connects
        // via BNC. The endpoint index resets because the override list holds one entry.
        _runtimeDirectServerOverride = directServer;
        _reconnectEndpointIndex = 0;
    }
    public void ClearRuntimeServerOverride()
    {
        _runtimeEndpointOverride = null;
        _runtimeDirectServerOverride = false;
        _reconnectEndpointIndex = 0;
    }
    public bool PrepareImmediateConnect()
    {
        // The return value tells whether a scheduled reconnect was still waiting. It is cancelled
        // either way, and a disposed source counts as nothing pending.
        var cancellation = _reconnectCts;
        var pendingReconnect = false;
        try
        {
            pendingReconnect = cancellation is not null &&
                !cancellation.IsCancellationRequested;
            cancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            pendingReconnect = false;
        }
        // The backoff restarts from InitialReconnectDelay so the next failure does not inherit a
        // long wait.
        _reconnectDelay = InitialReconnectDelay;
        _preferFastReconnectAfterOwnKill = false;
        return pendingReconnect;
    }
    public void ResumeAutomaticReconnectAfterImmediateFailure()
    {
        // Nothing is rescheduled after a manual disconnect or while a session is active or
        // connecting.
        if (_manualDisconnectRequested ||
            State != ConnectionState.Disconnected)
        {
            return;
        }
        // The endpoint rotates before scheduling, so the retry goes to the next server rather than
        // the one that just failed.
        AdvanceReconnectEndpoint();
        ScheduleReconnect();
    }
    public void StopAutomaticReconnect()
    {
        TraceConnection("manual_disconnect_requested");
        // Setting this flag stops ResumeAutomaticReconnectAfterImmediateFailure from rescheduling,
        // and the cancel aborts any reconnect wait already running.
        _manualDisconnectRequested = true;
        _preferFastReconnectAfterOwnKill = false;
        try
        {
            _reconnectCts?.Cancel();
        }
        catch (ObjectDisposedException)
        { }
    }
    private bool EffectiveConnectViaBnc =>
        Profile.ConnectViaBnc && !_runtimeDirectServerOverride;

    private List<ServerEndpoint> GetReconnectEndpoints()
    {
        // An override replaces the whole rotation with one copied endpoint.
        if (_runtimeEndpointOverride is not null)
        {
            return
            [
                new()
                {
                    Host = _runtimeEndpointOverride.Host,
                    Port = _runtimeEndpointOverride.Port,
                    UseTls = _runtimeEndpointOverride.UseTls
                }
            ];
        }

        var endpoints = new List<ServerEndpoint>
        {
            new()
            {
                Host = Profile.Host,
                Port = Profile.Port,
                UseTls = Profile.UseTls
            }
        };
        // Alternates with blank hosts or ports outside 1..65535 are skipped, and the rest have
        // trimmed hosts. For example, the profile host plus alternates with ports 6697 and 0 gives
        // two endpoints.
        endpoints.AddRange(
            Profile.AlternateServers
                .Where(x => !string.IsNullOrWhiteSpace(x.Host) &&
                    x.Port is >= 1 and <= 65535)
                .Select(x => new ServerEndpoint
                {
                    Host = x.Host.Trim(),
                    Port = x.Port,
                    UseTls = x.UseTls
                }));
        return endpoints;
    }

    private void AdvanceReconnectEndpoint()
    {
        var count = GetReconnectEndpoints().Count;
        // The index wraps around the list, so with three endpoints index 2 advances to 0. With one
        // endpoint it stays unchanged.
        if (count > 1)
        {
            _reconnectEndpointIndex =
                (_reconnectEndpointIndex + 1) % count;
        }
    }

    public async Task ConnectAsync(
        CancellationToken ct = default)
    {
        // A second call during a connect raises Error and returns instead of starting a parallel
        // connection.
        if (_connectInProgress)
        {
            Error?.Invoke(new ClientErrorEventArgs
            {
                Message = "Already connecting - ignoring a second connect request."
            });
            return;
        }
        _connectInProgress = true;
        TraceConnection("connect_requested");
        try
        {
            await ConnectCoreAsync(ct);
        }
        catch
        {
            // The cleanup runs in a fixed order. The flag is cleared so a later connect is
            // accepted, the session token is cancelled, and the connection is disposed with its
            // own errors ignored. State is then forced to Disconnected before the original
            // exception is rethrown.
            TraceConnection("connect_failed_cleanup");
            _connectInProgress = false;
            CancelSessionLifetime();
            try
            {
                await _connection.DisposeAsync();
            }
            catch
            { }
            if (State != ConnectionState.Disconnected)
            {
                SetState(ConnectionState.Disconnected);
            }
            throw;
        }
    }
}
