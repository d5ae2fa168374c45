/*
 * Adapts one network connection to the scripting engine's host interface. Read-only properties
 * pass through nick, server, away, uptime and folder values taken from the network view model, its
 * client and its profile. Most send commands capture the view model's live-session generation and
 * hand it to ObserveLiveSessionSend together with the client call. Script timers are
 * DispatcherTimers tracked in _allTimers, which holds every running timer, and _namedTimers, which
 * holds the named ones; all timer changes run on one dispatcher. Echo output goes to an optional
 * sink, otherwise to the buffer returned by a swappable factory. Deactivate stops every timer and
 * detaches the engine, and later timer and confirmation requests are ignored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using TorreTia.App.ViewModels;
using TorreTia.Core;
using TorreTia.Scripting;

namespace TorreTia.App.Services;

public sealed class NetworkScriptHost : IScriptHost
{
    /// <summary>
    /// Bookkeeping for a named timer. Remaining counts the repeats left, and 0 means unlimited
    /// because the tick handler only decrements positive values. DispatcherTimer does not report
    /// the time left before its next tick, so NextTickUtc is stored here and PausedRemaining is
    /// computed from it.
    /// </summary>
    private sealed class NamedTimerState
    {
        public required string Name { get; init; }
        public required DispatcherTimer Timer { get; init; }
        public required string Command { get; init; }
        public required double IntervalSeconds { get; init; }
        public int Remaining { get; set; }
        public long ExecutionCount { get; set; }
        public long ErrorCount { get; set; }
        public DateTimeOffset? LastRunUtc { get; set; }
        public bool IsPaused { get; set; }
        public DateTimeOffset NextTickUtc { get; set; }
        public TimeSpan PausedRemaining { get; set; }
    }

    /// <summary>
    /// Shared by every host. Interlocked.Increment gives each instance a distinct id starting at 1,
    /// even when hosts are constructed on different threads.
    /// </summary>
    private static int _nextConnectionId;
    private readonly int _connectionId = Interlocked.Increment(ref _nextConnectionId);
    private readonly NetworkViewModel _network;
    /// <summary>
    /// Not readonly because SetEchoTarget replaces it and each timer tick swaps it temporarily.
    /// </summary>
    private Func<BufferViewModel> _echoTargetFactory;
    private readonly Action<string>? _echoSink;
    /// <summary>
    /// Names are compared case-insensitively, so "Ping" and "ping" refer to the same timer and the
    /// second definition replaces the first.
    /// </summary>
    private readonly Dictionary<string, NamedTimerState> _namedTimers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds every live timer, named or unnamed. The tick handler treats removal from this set as
    /// the signal that the timer was stopped from outside.
    /// </summary>
    private readonly HashSet<DispatcherTimer> _allTimers = new();
    private readonly Dispatcher _timerDispatcher;
    /// <summary>
    /// Allows only one confirmation dialog at a time. It is set before the dialog is queued and
    /// cleared in the finally block of the dispatched callback.
    /// </summary>
    private bool _confirmationPending;
    private bool _deactivated;

    public TorreTia.Scripting.ScriptEngine? Engine { get; set; }
    public Action<string, bool>? DiagnosticSink { get; set; }

    public NetworkScriptHost(NetworkViewModel network, BufferViewModel initialEchoTarget,
        Dispatcher? timerDispatcher = null, Action<string>? echoSink = null)
    {
        // The dispatcher is resolved in this order: an explicit argument, then the WPF
        // application's dispatcher, then the dispatcher of the constructing thread.
        _timerDispatcher = timerDispatcher
            ?? (System.Windows.Application.Current)?.Dispatcher
            ?? Dispatcher.CurrentDispatcher;
        _network = network;
        _echoTargetFactory = () => initialEchoTarget;
        _echoSink = echoSink;
    }

    public void SetEchoTarget(Func<BufferViewModel> targetFactory) => _echoTargetFactory = targetFactory;

    public string CurrentNick => _network.Client.CurrentNick;
    public string MainNick => _network.Profile.Nickname;
    public string AlternateNick => _network.Profile.AltNickname;
    public string NetworkName => _network.Client.NetworkName ?? _network.Profile.Name;
    /// <summary>
    /// Uses the name the server reports once it is known, and otherwise the host configured in the
    /// profile.
    /// </summary>
    public string ServerHost => string.IsNullOrWhiteSpace(_network.Client.CurrentServerName)
        ? _network.Profile.Host : _network.Client.CurrentServerName;
    public string ServerTarget => _network.Profile.Host;
    public string ServerIp => _network.Client.RemoteAddress ?? "";
    public int ServerPort => _network.Profile.Port;
    public bool IsTls => _network.Profile.UseTls;
    public string ChannelTypes => _network.Client.ChannelTypes;
    public string SupportedChannelModes => _network.Client.ChannelModes;
    public string PrefixSymbols => _network.Client.PrefixModeSymbols;
    public int ModesPerLine => _network.Client.ModesPerLine;
    public string UserMode
    {
        get
        {
            var modes = _network.Client.UserModes;
            // Modes are sorted so the result is stable; for example, the set {x, i} becomes "+ix"
            // and an empty set becomes "".
            return modes.Count == 0 ? "" : "+" + string.Concat(modes.OrderBy(static c => c));
        }
    }
    public bool IsAway => _network.Client.IsAway;
    public string AwayMessage => _network.Client.IsAway
        ? _network.Client.CurrentAwayMessage
        : "";
    /// <summary>
    /// The seconds since the last away session started, or 0 when not away. Math.Max keeps a clock
    /// change from producing a negative value.
    /// </summary>
    public long AwayTimeSeconds =>
        _network.Client.IsAway && _network.LastAwaySessionStartedAt is { } startedAt
            ? Math.Max(0L, (long)(DateTimeOffset.Now - startedAt).TotalSeconds)
            : 0L;
    public string NickMode => _network.Client.PrefixModeLetters;
    /// <summary>
    /// Connecting, Registering and Identifying all report "connecting"; any state other than these
    /// and Connected reports "disconnected".
    /// </summary>
    public string ConnectionStatus => _network.State switch
    {
        ConnectionState.Connecting or ConnectionState.Registering or ConnectionState.Identifying => "connecting",
        ConnectionState.Connected => "connected",
        _ => "disconnected"
    };
    public long IdleSeconds => Math.Max(0L, (long)IdleTimeDetector.GetIdleTime().TotalSeconds);
    public long OnlineSeconds => _network.ConnectedSince is { } connected
        ? Math.Max(0L, (long)(DateTimeOffset.Now - connected).TotalSeconds)
        : 0L;
    public string LocalHost
    {
        // Any DNS failure is reported as an empty string instead of an exception.
        get { try { return Dns.GetHostName(); } catch { return ""; } }
    }
    public string LocalIp => _network.Client.LocalAddress ?? "";
    public int LocalPort => _network.Client.LocalPort;
    public int ConnectionId => _connectionId;
    public long TorreTiaUptimeMilliseconds
    {
        get
        {
            try
            {
                // Reading the process start time can throw, in which case 0 is returned.
                return Math.Max(0L, (long)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds);
            }
            catch { return 0L; }
        }
    }
    public long SystemUptimeMilliseconds => Math.Max(0L, Environment.TickCount64);
    public string TorreTiaDirectory => EnsureTrailingSeparator(AppContext.BaseDirectory);
    public string LogDirectory => EnsureTrailingSeparator(AppSettings.Instance.LogFolder);

    /// <summary>
    /// Returns "" for null or whitespace and otherwise trims the path and appends a separator if
    /// one is missing; for example, "C:\logs " becomes "C:\logs\", while "C:\logs/" is returned
    /// unchanged because it already ends with the alternate separator.
    /// </summary>
    private static string EnsureTrailingSeparator(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        var trimmed = path.Trim();
        return trimmed.EndsWith(Path.DirectorySeparatorChar)
            || trimmed.EndsWith(Path.AltDirectorySeparatorChar)
            ? trimmed
            : trimmed + Path.DirectorySeparatorChar;
    }

    public void SendMessage(string target, string text)
    {
        // The generation is captured before the delegate is passed, so ObserveLiveSessionSend
        // receives the session this call was made in together with a label for diagnostics. The
        // send methods below follow the same pattern.
        var generation = _network.CaptureLiveSessionGeneration();
        _network.ObserveLiveSessionSend(generation,
            () => _network.Client.PrivmsgAsync(target, text), "mSL send message");
    }

    public void SendNotice(string target, string text)
    {
        var generation = _network.CaptureLiveSessionGeneration();
        _network.ObserveLiveSessionSend(generation,
            () => _network.Client.NoticeAsync(target, text), "mSL send notice");
    }

    public void SendAction(string target, string text)
    {
        var generation = _network.CaptureLiveSessionGeneration();
        _network.ObserveLiveSessionSend(generation,
            () => _network.Client.PrivmsgAsync(target, $"\u0001ACTION {text}\u0001"), "mSL send action");
    }

    public void Join(string channel, string? key)
    {
        var generation = _network.CaptureLiveSessionGeneration();
        // Returns early when the session is no longer current, so a stale call does not record a
        // join key for a channel it never joined.
        if (!_network.IsLiveSessionCurrent(generation)) return;
        _network.RememberJoinKey(channel, key);
        _network.ObserveLiveSessionSend(generation,
            () => _network.Client.JoinAsync(channel, key), "mSL join");
    }

    public void Part(string channel, string? reason)
    {
        var generation = _network.CaptureLiveSessionGeneration();
        _network.ObserveLiveSessionSend(generation,
            () => _network.Client.PartAsync(channel, reason), "mSL part");
    }

    public void Kick(string channel, string nick, string? reason)
    {
        var generation = _network.CaptureLiveSessionGeneration();
        _network.ObserveLiveSessionSend(generation,
            () => _network.Client.KickAsync(channel, nick, reason), "mSL kick");
    }

    public void SetMode(string target, string modes)
    {
        var generation = _network.CaptureLiveSessionGeneration();
        _network.ObserveLiveSessionSend(generation,
            () => _network.Client.SetModesAsync(target, modes), "mSL mode");
    }

    public void SetNick(string newNick)
    {
        var generation = _network.CaptureLiveSessionGeneration();
        _network.ObserveLiveSessionSend(generation,
            () => _network.Client.ChangeNickAsync(newNick), "mSL nick change");
    }

    public void SetTopic(string channel, string topic)
    {
        var generation = _network.CaptureLiveSessionGeneration();
        _network.ObserveLiveSessionSend(generation,
            () => _network.Client.SetTopicAsync(channel, topic), "mSL topic");
    }

    public void SendRaw(string line)
    {
        // The first word of the raw line decides which reply routing is set up before the line is
        // sent. For example, "stats k" starts both the "stats" server-info routing and the STATS K
        // routing.
        var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 0)
        {
            // VERSION and TIME map to "sversion" and "servertime"; any other command leaves the
            // kind null and skips server-info routing.
            var serverInfoKind = parts[0].ToUpperInvariant() switch
            {
                "LINKS" => "links",
                "MAP" => "map",
                "TRACE" => "trace",
                "INFO" => "info",
                "ADMIN" => "admin",
                "STATS" => "stats",
                "LUSERS" => "lusers",
                "VERSION" => "sversion",
                "TIME" => "servertime",
                _ => null,
            };
            if (serverInfoKind is not null)
            {
                // Replies are routed to the buffer that is the echo target at the moment of the
                // call.
                _network.BeginServerInfoReplyRouting(serverInfoKind, _echoTargetFactory());
                _network.Client.BeginServerInfoQuery(serverInfoKind);
            }
            if (parts[0].Equals("WHOIS", StringComparison.OrdinalIgnoreCase) && parts.Length > 1)
                _network.RegisterScriptWhois(parts[^1]);
            if (parts[0].Equals("OPERMOTD", StringComparison.OrdinalIgnoreCase)) {
                _network.BeginServerInfoReplyRouting("opermotd", _echoTargetFactory());
                _network.Client.BeginOperMotdReplyCapture();
            }
            if (parts.Length > 1 && parts[0].Equals("STATS", StringComparison.OrdinalIgnoreCase)
                && parts[1].Equals("K", StringComparison.OrdinalIgnoreCase))
                _network.BeginStatsKReplyRouting();
            // WHO takes precedence; WHOWAS routing is set up only when a nick follows the command.
            if (parts[0].Equals("WHO", StringComparison.OrdinalIgnoreCase))
                _network.BeginManualWhoReplyRouting(_echoTargetFactory());
            else if (parts.Length > 1 && parts[0].Equals("WHOWAS", StringComparison.OrdinalIgnoreCase))
                _network.BeginWhowasReplyRouting(parts[1], _echoTargetFactory());
        }
        // The original line is sent unchanged, including its spacing, no matter what routing was
        // set up above.
        var generation = _network.CaptureLiveSessionGeneration();
        _network.ObserveLiveSessionSend(generation,
            () => _network.Client.SendRawAsync(line), "mSL raw command");
    }

    public void Echo(string text)
    {
        // When a sink is supplied it receives all echo text and no buffer is written.
        if (_echoSink is not null)
        {
            _echoSink(text);
            return;
        }
        _echoTargetFactory().AddLine(MessageKind.System, "", text, isNotice: true);
    }

    /// <summary>
    /// Returns user@host from the first joined channel that knows this nick with both parts filled
    /// in. A "*" placeholder counts as unknown; null is returned when no channel has a usable
    /// address.
    /// </summary>
    public string? GetAddress(string nick)
    {
        foreach (var channel in _network.Client.Channels.Values)
        {
            if (_network.Client.TryGetChannelUserState(channel.Name, nick, out var user)
                && !string.IsNullOrWhiteSpace(user.User)
                && !string.IsNullOrWhiteSpace(user.Host)
                && user.User != "*" && user.Host != "*")
                return user.User + "@" + user.Host;
        }
        return null;
    }

    /// <summary>
    /// Runs the action synchronously on the timer dispatcher, calling it directly when already on
    /// that thread. Once that dispatcher has started shutting down, the action is silently dropped.
    /// </summary>
    private void OnTimerDispatcher(Action action)
    {
        var dispatcher = _timerDispatcher;
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;
        if (dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }

    /// <summary>
    /// Same as the void overload, but returns the fallback when the dispatcher is shutting down.
    /// </summary>
    private T OnTimerDispatcher<T>(Func<T> action, T fallback)
    {
        var dispatcher = _timerDispatcher;
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return fallback;
        return dispatcher.CheckAccess() ? action() : dispatcher.Invoke(action);
    }

    public void SetTimer(string? name, int repeatCount, double intervalSeconds, string commandToRun, string sourceScriptFile)
    {
        OnTimerDispatcher(() => SetTimerOnDispatcher(name, repeatCount, intervalSeconds, commandToRun, sourceScriptFile));
    }

    private void SetTimerOnDispatcher(string? name, int repeatCount, double intervalSeconds, string commandToRun, string sourceScriptFile)
    {
        // Validate before touching or replacing an existing timer; otherwise a
        // malformed definition silently removes the previous active timer.
        if (_deactivated
            || repeatCount < 0
            || !double.IsFinite(intervalSeconds)
            || intervalSeconds < 0
            || intervalSeconds > TimeSpan.MaxValue.TotalSeconds) return;

        // Replacing a timer by its unique name must stop the old native
        // dispatcher callback, not merely overwrite the lookup table.
        if (name is not null && _namedTimers.TryGetValue(name, out var previous))
        {
            previous.Timer.Stop();
            _namedTimers.Remove(name);
            _allTimers.Remove(previous.Timer);
        }
        // Intervals are floored at 50 ms, so an interval of 0 seconds fires every 0.05 seconds.
        var timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(Math.Max(0.05, intervalSeconds))
        };
        _allTimers.Add(timer);
        // The echo target and the engine's timer context are captured when the timer is defined,
        // so each tick runs against the window and context that were current at definition time.
        var timerEchoTargetFactory = _echoTargetFactory;
        var timerContext = Engine?.CaptureTimerContext();
        // Unnamed timers get no state object; their repeat count lives only in the local remaining
        // captured by the tick closure.
        NamedTimerState? state = null;
        if (name is not null)
        {
            state = new NamedTimerState
            {
                Name = name,
                Timer = timer,
                Command = commandToRun,
                IntervalSeconds = intervalSeconds,
                Remaining = repeatCount,
                IsPaused = false,
                NextTickUtc = DateTimeOffset.UtcNow + timer.Interval,
                PausedRemaining = timer.Interval
            };
            _namedTimers[name] = state;
        }
        // Shared by every tick of an unnamed timer through the closure. 0 means repeat forever.
        int remaining = repeatCount;
        timer.Tick += (_, _) =>
        {
            // Removes the name entry only if it still points to this timer's state, so a newer
            // timer registered under the same name is not removed.
            void StopTick()
            {
                timer.Stop();
                _allTimers.Remove(timer);
                if (state is not null && _namedTimers.TryGetValue(state.Name, out var current)
                    && ReferenceEquals(current, state))
                    _namedTimers.Remove(state.Name);
            }

            // A tick already queued can still arrive after Deactivate or StopTimer; in that case
            // the timer just stops itself.
            if (_deactivated || !_allTimers.Contains(timer))
            {
                StopTick();
                return;
            }
            if (state is not null)
            {
                // Restores the configured period on every tick. ResumeTimer shortens Interval to
                // the time that was left, and this line returns it to the normal period after that
                // first tick.
                timer.Interval = TimeSpan.FromSeconds(Math.Max(0.05, state.IntervalSeconds));
                state.NextTickUtc = DateTimeOffset.UtcNow + timer.Interval;
            }
            // A named timer whose entry was removed or replaced by a newer definition stops
            // without running its command.
            if (state is not null
                && (!_namedTimers.TryGetValue(state.Name, out var registered)
                    || !ReferenceEquals(registered, state)))
            {
                StopTick();
                return;
            }
            if (state is not null)
            {
                state.ExecutionCount++;
                state.LastRunUtc = DateTimeOffset.UtcNow;
            }
            // Commands run by the tick echo to the window captured when the timer was set. The
            // host's own target is restored in finally, even when the command throws.
            var previousEchoTargetFactory = _echoTargetFactory;
            _echoTargetFactory = timerEchoTargetFactory;
            try
            {
                // Uses the captured timer context when the engine supplied one, and otherwise runs
                // the command as a raw command. With no engine attached, nothing runs.
                if (timerContext is not null)
                    Engine?.RunTimerCommand(commandToRun, sourceScriptFile, timerContext);
                else
                    Engine?.RunRawCommand(commandToRun, sourceScriptFile);
            }
            catch (Exception ex) when (TorreTia.Scripting.ScriptExceptionSafety.IsRecoverable(ex))
            {
                // Only exceptions that IsRecoverable accepts are handled here; they increment
                // ErrorCount and are reported both to the diagnostic sink and to the echo window.
                if (state is not null) state.ErrorCount++;
                var label = name is null ? "" : $" '{name}'";
                EventReliability.Raise(DiagnosticSink, $"Timer{label} error: {ex.Message}", true,
                    "NetworkScriptHost.TimerDiagnostic");
                _echoTargetFactory().AddLine(MessageKind.System, "",
                    $"*** Script timer{label} error: {ex.Message}", isNotice: true);
            }
            finally { _echoTargetFactory = previousEchoTargetFactory; }
            // The command itself may have stopped this timer or all timers, so membership is
            // checked again before counting the repeat.
            if (!_allTimers.Contains(timer)) return;
            if (state is not null)
            {
                if (!_namedTimers.TryGetValue(state.Name, out var registeredAfterCommand)
                    || !ReferenceEquals(registeredAfterCommand, state))
                {
                    StopTick();
                    return;
                }
                // With Remaining = 3, the first and second ticks leave 2 and then 1, and the third
                // reaches 0 and stops. A value of 0 never decrements, so the timer runs until
                // stopped.
                if (state.Remaining > 0 && --state.Remaining == 0) StopTick();
            }
            else if (remaining > 0)
            {
                remaining--;
                if (remaining == 0) StopTick();
            }
        };
        timer.Start();
    }

    /// <summary>
    /// Returns immediately and shows the dialog later on the application dispatcher. A blank
    /// message, a dialog that is already pending, or a deactivated host causes the request to be
    /// dropped.
    /// </summary>
    public void RequestConfirmation(string title, string message, string yesCommand, string noCommand, string sourceScriptFile)
    {
        if (_deactivated || _confirmationPending || string.IsNullOrWhiteSpace(message)) return;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        // Set before queuing so that a second request arriving before the dialog closes is
        // ignored.
        _confirmationPending = true;

        // The title falls back to a default and is capped at 160 characters; the message is capped
        // at 4096.
        var safeTitle = string.IsNullOrWhiteSpace(title) ? "Script confirmation" : title.Trim();
        if (safeTitle.Length > 160) safeTitle = safeTitle[..160];
        var safeMessage = message.Trim();
        if (safeMessage.Length > 4096) safeMessage = safeMessage[..4096];
        var yes = SanitizeConfirmationCommand(yesCommand);
        var no = SanitizeConfirmationCommand(noCommand);
        dispatcher.BeginInvoke(() =>
        {
            try
            {
                // The host can be deactivated while the dialog is waiting in the queue or shown
                // modally, so deactivation is checked both before and after the dialog.
                if (_deactivated) return;
                var owner = System.Windows.Application.Current?.MainWindow;
                var result = owner is null
                    ? MessageBox.Show(safeMessage, safeTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning)
                    : MessageBox.Show(owner, safeMessage, safeTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (_deactivated) return;
                var selected = result == MessageBoxResult.Yes ? yes : no;
                // An empty command for the chosen button means the answer needs no action.
                if (string.IsNullOrWhiteSpace(selected)) return;
                try { Engine?.RunRawCommand(selected, sourceScriptFile); }
                catch (Exception ex) when (TorreTia.Scripting.ScriptExceptionSafety.IsRecoverable(ex))
                {
                    EventReliability.Raise(DiagnosticSink, $"Confirmation callback error: {ex.Message}", true,
                        "NetworkScriptHost.ConfirmationDiagnostic");
                    _echoTargetFactory().AddLine(MessageKind.System, "",
                        $"*** Script confirmation callback error: {ex.Message}", isNotice: true);
                }
            }
            finally { _confirmationPending = false; }
        });
    }

    /// <summary>
    /// Turns CR and LF into spaces so the command stays on one line, then trims it and caps it at
    /// 1024 characters; null or whitespace yields "".
    /// </summary>
    private static string SanitizeConfirmationCommand(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return "";
        var oneLine = command.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return oneLine.Length <= 1024 ? oneLine : oneLine[..1024];
    }

    public void StopTimer(string name)
    {
        OnTimerDispatcher(() =>
        {
            // Unknown names are ignored. Removing the timer from both collections makes any tick
            // already queued stop itself.
            if (!_namedTimers.Remove(name, out var timer)) return;
            timer.Timer.Stop();
            _allTimers.Remove(timer.Timer);
        });
    }

    public void PauseTimer(string name)
    {
        OnTimerDispatcher(() =>
        {
            if (!_namedTimers.TryGetValue(name, out var state) || state.IsPaused) return;
            // The time left is taken from the stored next-tick time and clamped at zero, so a
            // timer paused after its due time resumes almost at once.
            state.PausedRemaining = state.NextTickUtc - DateTimeOffset.UtcNow;
            if (state.PausedRemaining < TimeSpan.Zero) state.PausedRemaining = TimeSpan.Zero;
            state.Timer.Stop();
            state.IsPaused = true;
        });
    }

    public void ResumeTimer(string name)
    {
        OnTimerDispatcher(() =>
        {
            if (_deactivated || !_namedTimers.TryGetValue(name, out var state) || !state.IsPaused) return;
            state.IsPaused = false;
            // Resumes after the time that was left, with a minimum of 50 ms; the next tick
            // restores the normal interval.
            state.Timer.Interval = state.PausedRemaining < TimeSpan.FromMilliseconds(50)
                ? TimeSpan.FromMilliseconds(50) : state.PausedRemaining;
            state.NextTickUtc = DateTimeOffset.UtcNow + state.Timer.Interval;
            state.Timer.Start();
        });
    }

    public void StopAllTimers()
    {
        OnTimerDispatcher(() =>
        {
            // The set is copied to an array before the loop so it is not enumerated while other
            // code changes it.
            foreach (var timer in _allTimers.ToArray()) timer.Stop();
            _allTimers.Clear();
            _namedTimers.Clear();
        });
    }

    public void Deactivate()
    {
        OnTimerDispatcher(() =>
        {
            if (_deactivated) return;
            _deactivated = true;
            foreach (var timer in _allTimers.ToArray()) timer.Stop();
            _allTimers.Clear();
            _namedTimers.Clear();
            // Clearing Engine makes any tick or confirmation callback still queued run nothing.
            Engine = null;
            DiagnosticSink = null;
        });
    }

    /// <summary>
    /// Named timers are also in _allTimers, so the difference is the unnamed count; Math.Max keeps
    /// it from going below zero.
    /// </summary>
    public int GetUnnamedTimerCount() =>
        OnTimerDispatcher(() => Math.Max(0, _allTimers.Count - _namedTimers.Count), 0);

    /// <summary>
    /// Lists named timers by name. For a paused timer the seconds left are the frozen paused
    /// remainder; otherwise they are the time to the next tick, clamped at 0. If the dispatcher is
    /// shutting down, an empty list is returned.
    /// </summary>
    public IReadOnlyList<ScriptTimerInfo> GetTimers() =>
        OnTimerDispatcher(() => _namedTimers.Values.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .Select(t => new ScriptTimerInfo(t.Name, t.Remaining, t.IntervalSeconds, t.Command,
                t.IsPaused, Math.Max(0, t.IsPaused ? t.PausedRemaining.TotalSeconds
                    : (t.NextTickUtc - DateTimeOffset.UtcNow).TotalSeconds), t.ExecutionCount, t.ErrorCount, t.LastRunUtc))
            .ToList(), []);

    public IReadOnlyList<string> GetJoinedChannels() => _network.Client.Channels.Keys.ToList();
    public void AddNotify(string nick) => _network.NotifyWhenOnline(nick);
    public void RemoveNotify(string nick) => _network.StopNotifyWhenOnline(nick);
    public bool IsNotifyListed(string nick) => _network.IsWatchingForOnline(nick);
    public void AddIgnore(string mask) => _network.IgnoreEverything(mask);
    /// <summary>
    /// Checks the profile's ignore lists and the global ignore lists. A value counts as ignored if
    /// any pattern matches it as a wildcard or equals it case-insensitively.
    /// </summary>
    public bool IsIgnored(string value) =>
        _network.Profile.IgnoredNicks.Concat(_network.Profile.FullyIgnoredNicks)
            .Concat(AppSettings.Instance.GlobalIgnoredNicks)
            .Concat(AppSettings.Instance.GlobalFullyIgnoredNicks)
            .Any(pattern => ScriptEngine.WildcardMatches(pattern, value) || string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Removes the mask from both the full ignore list and the private ignore list, then requests a
    /// save.
    /// </summary>
    public void RemoveIgnore(string mask)
    {
        _network.StopIgnoringEverything(mask);
        _network.StopIgnoringPrivates(mask);
        NotificationCenter.RequestSave();
    }
    /// <summary>
    /// Uses the auto-away service when it exists. Otherwise an empty reason is sent as null to the
    /// client's away call.
    /// </summary>
    public void GoAway(string reason)
    {
        if (AutoAwayService.Instance is { } autoAway)
            autoAway.GoAway(_network, reason);
        else
        {
            var generation = _network.CaptureLiveSessionGeneration();
            _network.ObserveLiveSessionSend(generation,
                () => _network.Client.AwayAsync(reason.Length == 0 ? null : reason), "mSL away");
        }
    }
    public void ComeBack()
    {
        if (AutoAwayService.Instance is { } autoAway) autoAway.ComeBack(_network);
        else
        {
            var generation = _network.CaptureLiveSessionGeneration();
            _network.ObserveLiveSessionSend(generation,
                () => _network.Client.AwayAsync(null), "mSL back");
        }
    }
    public void PlaySound(string path)
    {
        // Any failure to load or play the file is swallowed.
        try { new System.Media.SoundPlayer(path).Play(); } catch { }
    }
    public void OpenQuery(string nick) => NotificationCenter.RequestActivation(_network.GetOrCreateBuffer(nick, BufferKind.Query));
    public void CloseQuery(string nick)
    {
        // Only a query buffer whose name matches case-insensitively is closed; an unknown nick
        // does nothing.
        if (_network.Buffers.FirstOrDefault(b => b.Kind == BufferKind.Query && string.Equals(b.Name, nick, StringComparison.OrdinalIgnoreCase)) is { } query)
            _network.RemoveBuffer(query);
    }
    public void ClearCurrentWindow() => _echoTargetFactory().ClearMessagesAndArchivedSession();
    public void SetTimestampsEnabled(bool enabled)
    {
        AppSettings.Instance.ShowTimestamps = enabled;
        // The setting still takes effect when saving fails; the error only tells the user it will
        // not persist.
        if (!AppSettings.Instance.TrySave())
            _echoTargetFactory().AddLine(MessageKind.Error, "",
                "*** Timestamp display changed for this session, but TorreTia could not save the setting.",
                isNotice: true);
    }
    public void SetTitleBar(string? text) => NotificationCenter.RequestTitleBarChange(text);
    public void Beep()
    {
        try { System.Media.SystemSounds.Beep.Play(); }
        catch { }
    }
    /// <summary>
    /// The index is 1-based and follows the enumeration order of the channel's user keys. An
    /// out-of-range index or an unknown channel returns "".
    /// </summary>
    public string GetNickAt(int index, string channel)
    {
        if (!_network.Client.TryGetChannelState(channel, out var state))
            return "";
        var nicks = state.Users.Keys.ToList();
        return index >= 1 && index <= nicks.Count ? nicks[index - 1] : "";
    }
    public int GetNickCount(string channel) =>
        _network.Client.TryGetChannelState(channel, out var state) ? state.Users.Count : 0;
    public bool IsOnChannel(string nick, string channel) =>
        _network.Client.IsChannelUser(channel, nick);
    public IReadOnlyList<string> GetCommonChannels(string nick) =>
        _network.Client.Channels.Values.Where(c => _network.Client.IsChannelUser(c.Name, nick))
            .Select(c => c.Name).ToList();
    /// <summary>
    /// "op" accepts o, a or q; the status word is case-insensitive, and unknown words return false.
    /// </summary>
    public bool HasOwnChannelStatus(string channel, string status)
    {
        if (!_network.Client.TryGetChannelState(channel, out _)
            || !_network.Client.TryGetChannelUserState(channel, _network.Client.CurrentNick, out var me))
            return false;
        return status.ToLowerInvariant() switch
        {
            "op" => me.Modes.Contains('o') || me.Modes.Contains('a') || me.Modes.Contains('q'),
            "help" => me.Modes.Contains('h'),
            "voice" => me.Modes.Contains('v'),
            _ => false
        };
    }
    public IReadOnlyList<string> GetChannelNicks(string channel, string includeFlags, string excludeFlags)
    {
        if (!_network.Client.TryGetChannelState(channel, out var state))
            return Array.Empty<string>();
        includeFlags = includeFlags?.ToLowerInvariant() ?? "";
        excludeFlags = excludeFlags?.ToLowerInvariant() ?? "";
        // A user is kept when it matches at least one include flag and no exclude flag. Null flag
        // strings are treated as empty.
        return state.Users.Values
            .Where(u => MatchesNickFlags(u, includeFlags) && !MatchesAnyNickFlags(u, excludeFlags))
            .Select(u => u.Nick)
            .ToList();
    }
    /// <summary>
    /// Include test: an empty flag string or 'a' matches everyone, and 'r' matches users with no
    /// modes. For example, a voiced user matches "ov" but not "o".
    /// </summary>
    internal static bool MatchesNickFlags(ChannelUser user, string flags)
    {
        if (string.IsNullOrEmpty(flags) || flags.Contains('a')) return true;
        var isOp = user.Modes.Contains('o') || user.Modes.Contains('q') || user.Modes.Contains('a');
        var isHalfop = user.Modes.Contains('h');
        var isVoice = user.Modes.Contains('v');
        var isRegular = user.Modes.Count == 0;
        return (flags.Contains('o') && isOp) || (flags.Contains('h') && isHalfop)
            || (flags.Contains('v') && isVoice) || (flags.Contains('r') && isRegular);
    }

    /// <summary>
    /// Exclude test: an empty flag string excludes nobody, while 'a' excludes everyone.
    /// </summary>
    internal static bool MatchesAnyNickFlags(ChannelUser user, string flags)
    {
        if (string.IsNullOrEmpty(flags)) return false;
        if (flags.Contains('a')) return true;
        var isOp = user.Modes.Contains('o') || user.Modes.Contains('q') || user.Modes.Contains('a');
        var isHalfop = user.Modes.Contains('h');
        var isVoice = user.Modes.Contains('v');
        var isRegular = user.Modes.Count == 0;
        return (flags.Contains('o') && isOp) || (flags.Contains('h') && isHalfop)
            || (flags.Contains('v') && isVoice) || (flags.Contains('r') && isRegular);
    }
    public string GetChannelPrefixedNick(string channel, string nick)
    {
        if (!_network.Client.TryGetChannelState(channel, out var state)
            || !_network.Client.TryGetChannelUserState(channel, nick, out var user))
            return "";
        var letters = _network.Client.PrefixModeLetters;
        var symbols = _network.Client.PrefixModeSymbols;
        // The first prefix letter the user holds wins, in the server's letter order. For example,
        // with letters "ov", symbols "@+" and a user holding both, the result is "@nick".
        for (var i = 0; i < letters.Length && i < symbols.Length; i++)
            if (user.Modes.Contains(letters[i])) return symbols[i] + user.Nick;
        return user.Nick;
    }
    public long GetChannelNickIdleSeconds(string channel, string nick) =>
        _network.Client.TryGetChannelState(channel, out var state)
            && _network.Client.TryGetChannelUserState(channel, nick, out var user)
            && user.LastSpokeAtUtc is { } spoke
                ? Math.Max(0L, (long)(DateTimeOffset.UtcNow - spoke).TotalSeconds)
                : 0L;
    public bool IrcIdentifierEquals(string left, string right) =>
        _network.Client.IrcEquals(left, right);
    /// <summary>
    /// Only users with both user and host known are listed, as nick!user@host with case-insensitive
    /// duplicates removed. A blank channel means all joined channels.
    /// </summary>
    public IReadOnlyList<string> GetKnownAddresses(string? channel = null)
    {
        IEnumerable<ChannelState> channels = _network.Client.Channels.Values;
        if (!string.IsNullOrWhiteSpace(channel))
            channels = channels.Where(c => _network.Client.IrcEquals(c.Name, channel));
        return channels
            .SelectMany(c => c.Users.Values)
            .Where(u => !string.IsNullOrWhiteSpace(u.User) && !string.IsNullOrWhiteSpace(u.Host))
            .Select(u => $"{u.Nick}!{u.User}@{u.Host}")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
    public string GetKnownAddressMetadata(string nick, string property, string? channel = null)
    {
        // Prefer the addressed channel so same-nickname users elsewhere cannot
        // leak a different account or realname; retain a global fallback for
        // callers that omit the channel.
        IEnumerable<ChannelState> channels = _network.Client.Channels.Values;
        if (!string.IsNullOrWhiteSpace(channel))
            channels = channels.Where(c => _network.Client.IrcEquals(c.Name, channel));
        ChannelUser? user = null;
        foreach (var state in channels)
            if (_network.Client.TryGetChannelUserState(state.Name, nick, out var channelUser))
            { user = channelUser; break; }
        // Falls back to every channel when the scoped search found nobody, or found someone
        // without an account or real name.
        if (user is null || (string.IsNullOrEmpty(user.Account) && string.IsNullOrEmpty(user.RealName)))
        {
            foreach (var state in _network.Client.Channels.Values)
                if (_network.Client.TryGetChannelUserState(state.Name, nick, out var channelUser))
                {
                    // A later match replaces an earlier one only if it carries an account or real
                    // name; the search stops once an entry has both.
                    if (user is null || !string.IsNullOrEmpty(channelUser.Account)
                        || !string.IsNullOrEmpty(channelUser.RealName)) user = channelUser;
                    if (!string.IsNullOrEmpty(channelUser.Account)
                        && !string.IsNullOrEmpty(channelUser.RealName)) break;
                }
        }
        if (user is null) return "";
        // "away" yields "1" or "0", "mark" reads the mark named "default", and any unknown
        // property returns "".
        return property.ToLowerInvariant() switch
        {
            "account" => user.Account ?? "",
            "away" => user.IsAway ? "1" : "0",
            // Property spellings are case-insensitive.
            "gecos" => user.RealName ?? "",
            "id" => _network.Client.GetIalId(nick),
            "mark" => _network.Client.GetIalMark(nick, "default"),
            _ => ""
        };
    }
    public IReadOnlyList<KeyValuePair<string, string>> GetIalMarks(string nick) =>
        _network.Client.GetIalMarks(nick);
    public void SetIalMark(string nick, string name, string? text) =>
        _network.Client.SetIalMark(nick, name, text);
    public void RemoveIalMarks(string nick, string? name, bool wildcardName) =>
        _network.Client.RemoveIalMarks(nick, name, wildcardName);
    public string GetChannelTopic(string channel) =>
        _network.Client.TryGetChannelState(channel, out var state) ? state.Topic : "";
    public string GetChannelMode(string channel)
    {
        if (!_network.Client.TryGetChannelState(channel, out var state))
            return "";
        // Plain modes, parameter modes, the key and the limit are merged and sorted; for example,
        // modes {t, n} with a limit set give "+lnt".
        var modes = new HashSet<char>(state.Modes);
        foreach (var mode in state.ParameterModes.Keys) modes.Add(mode);
        if (!string.IsNullOrEmpty(state.Key)) modes.Add('k');
        if (state.Limit is not null) modes.Add('l');
        return modes.Count == 0 ? "" : "+" + string.Concat(modes.OrderBy(static c => c));
    }
    public string GetChannelKey(string channel) =>
        _network.Client.TryGetChannelState(channel, out var state) ? state.Key ?? "" : "";
    /// <summary>
    /// Null when the channel is unknown or has no limit.
    /// </summary>
    public int? GetChannelLimit(string channel) =>
        _network.Client.TryGetChannelState(channel, out var state) ? state.Limit : null;
}
