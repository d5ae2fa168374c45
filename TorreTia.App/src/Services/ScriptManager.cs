/*
 * Connects one network's IRC client events to an mSL script engine and loads `.mrc` and `.txt`
 * files from a scripts folder that every manager shares. Each reload builds a fresh host and
 * engine, then publishes only the aliases, menu entries and hotkeys that pass the per-file and
 * cross-file ownership checks. The constructor subscribes twelve client events, and each handler
 * checks the scripting setting before it calls FireSafely. FireSafely picks the echo buffer,
 * resolves the sender's access level, and records matches, denials, rate-limited errors and slow
 * handlers as diagnostics. Typed, menu, hotkey and timer commands run on the current engine, with
 * echoes sent to the caller's buffer. The static RunIrcHook finds a live manager by profile name
 * and replays that manager's scripts on a throwaway engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using TorreTia.App.ViewModels;
using TorreTia.Core;
using TorreTia.Scripting;

namespace TorreTia.App.Services
{
    /// <summary>
    /// Bridges the connected network's events to the script engine and loads scripts from the shared scripts folder.
    /// </summary>
    public sealed class ScriptManager : IDisposable
    {
        /// <summary>
        /// One row per discovered file. A disabled file has Enabled false and zero counts. A file
        /// that failed to load keeps Enabled true, has zero counts and sets Error. RunHook replays
        /// only rows with Enabled true and a null Error. Warning holds the de-duplicated messages
        /// about dropped menu or hotkey metadata, joined with spaces.
        /// </summary>
        public sealed record LoadedScriptInfo(
            string FileName,
            bool Enabled,
            int AliasCount,
            int EventCount,
            int MenuCount,
            int HotkeyCount,
            string? Warning,
            string? Error);

        public sealed record ScriptMenuEntry(
            string SourceFile,
            string Location,
            string Group,
            string Label,
            string Alias,
            IReadOnlyList<string> Prompts,
            string Tooltip,
            string ConfirmText,
            string NetworkFilter);

        /// <summary>
        /// Timestamp uses local time (DateTimeOffset.Now), and NetworkName is the network's display
        /// label at the moment of recording. SourceLine stays 0 for entries that do not come from a
        /// specific event handler, such as loads or typed commands.
        /// </summary>
        public sealed record ScriptDiagnostic(
            DateTimeOffset Timestamp,
            string Kind,
            string FileName,
            string NetworkName,
            string EventType,
            string Handler,
            string Message,
            bool IsError,
            int SourceLine = 0);

        /// <summary>
        /// Supplies the client events, the buffers, the profile name used by RunIrcHook, and the
        /// label stamped on every diagnostic.
        /// </summary>
        private readonly NetworkViewModel _network;
        /// <summary>
        /// Replaced together with _engine in ReloadScripts. Events and typed commands always go
        /// through whichever pair is current, and the previous host is deactivated when it is
        /// replaced.
        /// </summary>
        private NetworkScriptHost _host;
        private ScriptEngine _engine;
        /// <summary>
        /// Set by LoadScripts before it reloads, so later Connected states do not reload again. A
        /// direct ReloadScripts call neither reads nor changes this flag.
        /// </summary>
        private bool _scriptsLoadedThisSession;
        /// <summary>
        /// Checked by RunIrcHook, which skips disposed managers, and by RaiseReconnectAsync, which
        /// fires nothing after disposal.
        /// </summary>
        private bool _disposed;
        private readonly object _diagnosticsGate = new();
        /// <summary>
        /// Holds the most recent diagnostics, oldest first. AddDiagnostic trims the queue to 250
        /// entries, and every access goes through _diagnosticsGate.
        /// </summary>
        private readonly Queue<ScriptDiagnostic> _recentDiagnostics = new();
        private readonly object _runtimeErrorRateGate = new();
        /// <summary>
        /// Keyed by file, handler, exception type and message, compared ordinally, so keys that
        /// differ only in case are tracked separately. The map is cleared on every reload.
        /// </summary>
        private readonly Dictionary<string, RuntimeErrorRateState> _runtimeErrorRates = new(StringComparer.Ordinal);
        /// <summary>
        /// Measured from the last reported occurrence, not the last occurrence. A steady stream of
        /// one error is therefore surfaced about once every ten seconds.
        /// </summary>
        private static readonly TimeSpan RuntimeErrorRepeatWindow = TimeSpan.FromSeconds(10);
        /// <summary>Live managers, so the static RunIrcHook can find a network's scripts by name.</summary>
        private static readonly List<ScriptManager> LiveManagers = new();

        /// <summary>
        /// Rate-limit state for one error key. LastReported starts the current window, LastSeen
        /// drives pruning, and Suppressed counts repeats hidden since the last report.
        /// </summary>
        private sealed class RuntimeErrorRateState
        {
            public DateTimeOffset LastReported { get; set; }
            public DateTimeOffset LastSeen { get; set; }
            public int Suppressed { get; set; }
        }

        /// <summary>
        /// All three lists are built locally and then assigned whole at the end of ReloadScripts,
        /// so readers only ever see a finished set from one reload.
        /// </summary>
        public IReadOnlyList<LoadedScriptInfo> LoadedScripts { get; private set; } = Array.Empty<LoadedScriptInfo>();
        public IReadOnlyList<ScriptMenuEntry> MenuEntries { get; private set; } = Array.Empty<ScriptMenuEntry>();
        public IReadOnlyList<ScriptHotkeyMetadataParser.Entry> HotkeyEntries { get; private set; } = Array.Empty<ScriptHotkeyMetadataParser.Entry>();
        /// <summary>
        /// Raised at the end of each ReloadScripts call. DiagnosticsChanged is raised by
        /// AddDiagnostic and ClearDiagnostics. Dispose sets both events to null.
        /// </summary>
        public event Action? ScriptsReloaded;
        public event Action? DiagnosticsChanged;
        public IReadOnlyList<ScriptDiagnostic> RecentDiagnostics
        {
            // Returns a copy taken under the lock, so callers can enumerate it while new
            // diagnostics keep arriving on other threads.
            get { lock (_diagnosticsGate) return _recentDiagnostics.ToArray(); }
        }

        public void ClearDiagnostics()
        {
            lock (_diagnosticsGate) _recentDiagnostics.Clear();
            // Raised after the lock is released, so a subscriber can read RecentDiagnostics
            // without blocking.
            EventReliability.Raise(DiagnosticsChanged, "Script diagnostics subscriber");
        }

        /// <summary>
        /// Decides whether an error should be shown. Example: an error at 0 s is reported, repeats
        /// at 3 s and 7 s are hidden (Suppressed becomes 2), and a repeat at 12 s is reported with
        /// suppressedSinceLastReport = 2, which also restarts the window at 12 s.
        /// </summary>
        private bool ShouldSurfaceRuntimeError(string key, out int suppressedSinceLastReport)
        {
            var now = DateTimeOffset.UtcNow;
            lock (_runtimeErrorRateGate)
            {
                if (!_runtimeErrorRates.TryGetValue(key, out var state))
                {
                    // The first sighting of a key is always surfaced and starts its window.
                    state = new RuntimeErrorRateState { LastReported = now, LastSeen = now };
                    _runtimeErrorRates[key] = state;
                    suppressedSinceLastReport = 0;
                    return true;
                }

                // LastSeen moves forward even for suppressed repeats, so a key that keeps firing
                // is never pruned as stale.
                state.LastSeen = now;
                if (now - state.LastReported < RuntimeErrorRepeatWindow)
                {
                    state.Suppressed++;
                    // The caller drops suppressed errors, so the count only matters on the
                    // reporting path.
                    suppressedSinceLastReport = 0;
                    return false;
                }

                suppressedSinceLastReport = state.Suppressed;
                state.Suppressed = 0;
                state.LastReported = now;

                // Pruning runs only on a reporting path and only once the map exceeds 512 keys. It
                // removes keys unseen for five minutes, so the map can stay above 512 if every key
                // is recent. ToList materialises the keys first, because removing entries while
                // enumerating the dictionary would throw.
                if (_runtimeErrorRates.Count > 512)
                {
                    var cutoff = now - TimeSpan.FromMinutes(5);
                    foreach (var stale in _runtimeErrorRates
                        .Where(pair => pair.Value.LastSeen < cutoff)
                        .Select(pair => pair.Key)
                        .ToList())
                    {
                        _runtimeErrorRates.Remove(stale);
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Central sink for every diagnostic this class records. It stamps the network label and
        /// current time, and raises DiagnosticsChanged for each entry.
        /// </summary>
        private void AddDiagnostic(
            string kind,
            string fileName,
            string eventType,
            string handler,
            string message,
            bool isError,
            int sourceLine = 0)
        {
            lock (_diagnosticsGate)
            {
                _recentDiagnostics.Enqueue(new ScriptDiagnostic(
                    DateTimeOffset.Now,
                    kind,
                    fileName,
                    _network.DisplayLabel,
                    eventType,
                    handler,
                    message,
                    isError,
                    sourceLine));

                // Drops the oldest entries, so the queue holds at most 250 diagnostics.
                while (_recentDiagnostics.Count > 250)
                    _recentDiagnostics.Dequeue();
            }

            // Only entries with isError set reach the file log. That includes load warnings and
            // the discovery-limit warning, which pass true.
            if (isError)
                ScriptDiagnosticFileLog.WriteError(_network.DisplayLabel, fileName, eventType, handler, sourceLine, message);

            // Raised outside the lock, after the entry is already visible in RecentDiagnostics.
            EventReliability.Raise(DiagnosticsChanged, "Script diagnostics subscriber");
        }

        /// <summary>The inline pseudo-filename to display, or the real file name.</summary>
        private static string DisplayFile(EventDef evt)
            => string.IsNullOrWhiteSpace(evt.SourceFile) ? "(inline)" : Path.GetFileName(evt.SourceFile)!;

        /// <summary>A reconstructed human-readable handler header, e.g. <c>on 1:TEXT:hello:#chan</c>.</summary>
        private static string DisplayHandler(EventDef evt)
            => evt.EventType.StartsWith("RAW:", StringComparison.OrdinalIgnoreCase)
                ? $"raw {evt.EventType[4..]}:{evt.MatchText}:"
                : $"on {evt.Level}:{evt.EventType}:{evt.MatchText}:{evt.Target}:";

        /// <summary>
        /// The constructor builds the initial host and engine with no scripts loaded. The host and
        /// engine reference each other. Scripts arrive only through LoadScripts or ReloadScripts.
        /// </summary>
        public ScriptManager(NetworkViewModel network)
        {
            _network = network;
            _host = new NetworkScriptHost(network, network.ServerBuffer, null, null);
            _engine = new ScriptEngine(_host);
            _host.Engine = _engine;
            // Sends the host's timer messages into the diagnostics as "(timer)" entries.
            // ReloadScripts wires the same lambda onto each replacement host.
            _host.DiagnosticSink = (message, isError) =>
                AddDiagnostic(isError ? "Runtime error" : "Runtime", "(timer)", "TIMER", "", message, isError);

            // Every subscription here is matched by an unsubscribe in Dispose. Adding an event in
            // one place needs the matching change in the other.
            network.Client.MessageReceived += OnMessageReceived;
            network.Client.ChannelJoined += OnChannelJoined;
            network.Client.ChannelParted += OnChannelParted;
            network.Client.UserKicked += OnUserKicked;
            network.Client.NickChanged += OnNickChanged;
            network.Client.UserQuit += OnUserQuit;
            network.Client.TopicChanged += OnTopicChanged;
            network.Client.ModeChanged += OnModeChanged;
            network.Client.InviteReceived += OnInviteReceived;
            network.Client.CtcpRequestReceived += OnCtcpRequestReceived;
            network.Client.CtcpReplyReceived += OnCtcpReplyReceived;
            network.Client.Numeric += OnNumeric;
            // Registers this instance so the static RunIrcHook can find it. Dispose removes it
            // again.
            lock (LiveManagers) LiveManagers.Add(this);
        }

        /// <summary>Loads scripts once at profile start.</summary>
        public void LoadScripts()
        {
            // Makes the first call load the scripts and turns every later call into a no-op.
            if (_scriptsLoadedThisSession)
                return;
            _scriptsLoadedThisSession = true;
            ReloadScripts();
        }

        /// <summary>
        /// Called on every Connected state: the first call loads the scripts (firing LOAD and
        /// START), and each call fires the CONNECT event.
        /// </summary>
        public Task RaiseReconnectAsync(CancellationToken cancellationToken)
        {
            // A disposed or cancelled manager fires nothing. The method does its work
            // synchronously and returns an already-completed task.
            if (_disposed || cancellationToken.IsCancellationRequested)
                return Task.CompletedTask;
            // Loads before firing, so on the first connect LOAD and START run before CONNECT and
            // CONNECT reaches the freshly loaded engine.
            LoadScripts();
            // CONNECT uses the current nick as both the match text and the nick, has no channel,
            // and echoes to the server buffer.
            if (ScriptingEnabled)
                FireSafely("CONNECT", _network.Client.CurrentNick, Array.Empty<string>(), _network.Client.CurrentNick, null, () => _network.ServerBuffer);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs one script event for IRC traffic that reaches no manager's subscriptions (the
        /// join-message probe's own session). The handlers of the named network's loaded scripts
        /// run on a fresh engine and send through that network; their echoes and errors come back
        /// as the output instead of going to a window. Commands stays empty, since mSL handlers
        /// send for themselves.
        /// </summary>
        public static PluginEventResult RunIrcHook(string networkName, string hookName, string ownNick, string? sourceNick,
            string target, string text, string? userHost = null, string? rawLine = null)
        {
            // The global scripting switch is checked before any lookup.
            if (!AppSettings.Instance.ScriptingEnabled)
                return PluginEventResult.None;
            ScriptManager? manager;
            // Returns the first live manager whose profile name matches case-insensitively. When
            // there is none, the result is PluginEventResult.None.
            lock (LiveManagers)
                manager = LiveManagers.FirstOrDefault(m => !m._disposed
                    && string.Equals(m._network.Profile.Name, networkName, StringComparison.OrdinalIgnoreCase));
            return manager?.RunHook(hookName, ownNick, sourceNick, target, text, userHost, rawLine) ?? PluginEventResult.None;
        }

        private PluginEventResult RunHook(string hookName, string ownNick, string? sourceNick, string target, string text,
            string? userHost, string? rawLine)
        {
            // Collects echoes and error text for this one hook run. The flags decide the shape of
            // the result at the end.
            var output = new List<string>();
            var handled = false;
            var failed = false;
            // Builds a separate host and engine with output.Add as a callback, so the live _host
            // and _engine, and their timers, are left untouched.
            var host = new NetworkScriptHost(_network, _network.ServerBuffer, null, output.Add);
            var engine = new ScriptEngine(host);
            host.Engine = engine;
            try
            {
                // Re-reads each enabled, error-free file from disk on every call. Edits made since
                // the last reload therefore reach the hook even though the live engine still runs
                // the older text.
                foreach (var script in LoadedScripts.Where(s => s.Enabled && s.Error is null))
                {
                    var path = Path.Combine(ScriptsFolder, script.FileName);
                    // Uses the same 8 MiB bound as ReloadScripts' MaxScriptFileBytes.
                    engine.LoadScript(JsonFileSafety.ReadAllTextWithRetryBounded(path, 8L * 1024 * 1024), path);
                }

                // Falls back to the user's own nick when the traffic carries no source nick.
                var nick = string.IsNullOrWhiteSpace(sourceNick) ? ownNick : sourceNick!;
                // Passes a channel only when the client recognises the target as a channel name.
                // Otherwise the event runs as private.
                var channel = IsChannelName(target) ? target : null;
                engine.FireEvent(hookName, text, text.Split(' ', StringSplitOptions.RemoveEmptyEntries), nick, channel,
                    (evt, ex) =>
                    {
                        // Any handler error marks the whole result with the "error" status, even
                        // if other handlers succeeded.
                        failed = true;
                        output.Add($"Script error in '{DisplayHandler(evt)}': {ex.Message}");
                        AddDiagnostic("Runtime error", DisplayFile(evt), hookName, DisplayHandler(evt), ex.Message, true, evt.SourceLine);
                    },
                    evt => handled = true,
                    ScriptUserAccessService.Resolve(nick, userHost!),
                    level => ScriptUserAccessService.CanAccess(nick, userHost!, level),
                    userHost: userHost, rawMessage: rawLine);
            }
            catch (Exception ex) when (ScriptExceptionSafety.IsRecoverable(ex))
            {
                // Recoverable load or fire failures become output text. Exceptions outside
                // ScriptExceptionSafety.IsRecoverable propagate to the caller.
                failed = true;
                output.Add(ex.Message);
            }
            finally
            {
                // Deactivates the throwaway host even when loading throws partway through the file
                // list.
                host.Deactivate();
            }

            // Returns None only when no handler matched and nothing was printed. Example: a single
            // matching handler that echoes "hi" yields handled true, no commands, output "hi" and
            // a null status.
            return !handled && output.Count == 0
                ? PluginEventResult.None
                : new PluginEventResult(handled, Array.Empty<string>(), output.Count == 0 ? null : string.Join(" ", output), failed ? "error" : null);
        }

        /// <summary>Runs a typed loaded script alias. Built-in/raw commands continue through SEND/Raw processing.</summary>
        public bool TryRunTypedAlias(string commandName, string rawArguments, BufferViewModel buffer, out string error)
        {
            // A true result means the command was consumed, including when it failed, in which
            // case error holds the message. A false result means scripting is off or no such alias
            // is loaded.
            error = null!;
            if (!AppSettings.Instance.ScriptingEnabled)
                return false;
            if (!_engine.HasAlias(commandName))
                return false;

            try
            {
                // Sends echoes to the buffer the command was typed in. The target is not restored
                // afterwards in this method.
                _host.SetEchoTarget(() => buffer);
                // A channel buffer supplies the channel and a query buffer supplies the query
                // target. Any other buffer kind leaves both null.
                var channel = buffer.Kind == BufferKind.Channel ? buffer.Name : null;
                var queryTarget = buffer.Kind == BufferKind.Query ? buffer.Name : null;
                // Splitting with RemoveEmptyEntries collapses runs of spaces, so "a  b" becomes
                // two arguments.
                var args = string.IsNullOrWhiteSpace(rawArguments) ? Array.Empty<string>() : rawArguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                _engine.RunCommand(commandName, args, queryTarget, channel);
                // The success diagnostic names the file the engine reports as the alias's source.
                AddDiagnostic("Command", Path.GetFileName(_engine.GetAliasSourceFile(commandName)), "COMMAND", "/" + commandName,
                    "Ran typed alias /" + commandName + (rawArguments.Length > 0 ? $" {rawArguments}" : "") + ".", false);
                return true;
            }
            catch (Exception ex) when (ScriptExceptionSafety.IsRecoverable(ex))
            {
                error = ex.Message;
                AddDiagnostic("Runtime error", Path.GetFileName(_engine.GetAliasSourceFile(commandName)), "COMMAND", "/" + commandName, ex.Message, true);
                // The failure is still reported as consumed, so the caller shows error rather than
                // treating the text as an unknown command.
                return true;
            }
        }

        /// <summary>Runs mSL timer management commands and falls back to raw SEND forwarding for other unknown /commands.</summary>
        public bool TryRunTimerCommand(string commandName, string arguments, BufferViewModel buffer, out string error)
        {
            // Same return contract as TryRunTypedAlias. With scripting enabled, every path returns
            // true.
            error = null!;
            if (!AppSettings.Instance.ScriptingEnabled)
                return false;

            try
            {
                _host.SetEchoTarget(() => buffer);
                // "/timers", or "/timer" with no arguments, prints the listing. Any other input
                // goes to the raw command path below.
                if (commandName.Equals("timers", StringComparison.OrdinalIgnoreCase)
                    || (commandName.Equals("timer", StringComparison.OrdinalIgnoreCase) && arguments.Trim().Length == 0))
                {
                    var timers = _host.GetTimers();
                    // Named timers are listed one per line. Unnamed timers are only counted.
                    buffer.AddLine(MessageKind.Info, "", $"*** Active timers on {_network.DisplayLabel}: {timers.Count} named, {_host.GetUnnamedTimerCount()} unnamed");
                    foreach (var timer in timers)
                    {
                        // "next" shows the interval when no next-run time is known, and "last"
                        // prints the UTC clock time or "never".
                        buffer.AddLine(
                            MessageKind.Info,
                            "",
                            $"*** {timer.Name}: reps={timer.RepetitionsRemaining}, delay={timer.IntervalSeconds:0.###}s, next={(timer.SecondsUntilNextRun ?? timer.IntervalSeconds):0.###}s, runs={timer.ExecutionCount}, errors={timer.ErrorCount}, last={(timer.LastRunUtc?.ToString("HH:mm:ss 'UTC'") ?? "never")}, {(timer.IsPaused ? "paused" : "running")}");
                    }
                    return true;
                }

                // Rebuilds the command line as "name args". The raw path runs for every command
                // other than a listing request, so this method claims all commands it receives.
                _engine.RunRawCommand(commandName + (arguments.Length > 0 ? " " + arguments : ""), "");
                return true;
            }
            catch (Exception ex) when (ScriptExceptionSafety.IsRecoverable(ex))
            {
                error = ex.Message;
                // The diagnostic uses the "(typed timer)" file label because a raw command has no
                // alias source file.
                AddDiagnostic("Runtime error", "(typed timer)", "TIMER", commandName, ex.Message, true);
                return true;
            }
        }

        /// <summary>Runs script-owned menu, popup, or toolbar metadata.</summary>
        public bool TryRunMenuAlias(
            string alias,
            IReadOnlyList<string> arguments,
            BufferViewModel buffer,
            string? nick,
            string? channel,
            out string error)
        {
            error = null!;
            if (!AppSettings.Instance.ScriptingEnabled)
                return false;
            // Unlike a typed alias, a missing menu alias returns false with an explanatory error,
            // because the menu item refers to a specific script alias.
            if (!_engine.HasAlias(alias))
            {
                error = $"Script alias /{alias} is not loaded.";
                return false;
            }

            try
            {
                _host.SetEchoTarget(() => buffer);
                // Arguments are passed as supplied by the menu, and the nick and channel come from
                // the menu's context rather than from the buffer kind.
                _engine.RunCommand(alias, arguments, nick, channel);
                AddDiagnostic("Menu command", Path.GetFileName(_engine.GetAliasSourceFile(alias)), "MENU", "/" + alias,
                    $"Ran script menu alias /{alias}.", false);
                return true;
            }
            catch (Exception ex) when (ScriptExceptionSafety.IsRecoverable(ex))
            {
                error = ex.Message;
                AddDiagnostic("Runtime error", Path.GetFileName(_engine.GetAliasSourceFile(alias)), "MENU", "/" + alias, ex.Message, true);
                return true;
            }
        }

        /// <summary>Runs a native hotkey bound to a script alias.</summary>
        public bool TryRunHotkeyAlias(
            string alias,
            BufferViewModel buffer,
            string? nick,
            string? channel,
            out string error)
        {
            error = null!;
            if (!AppSettings.Instance.ScriptingEnabled)
                return false;
            // Same missing-alias handling as menu aliases. Hotkeys always run with no arguments.
            if (!_engine.HasAlias(alias))
            {
                error = $"Script alias /{alias} is not loaded.";
                return false;
            }

            try
            {
                _host.SetEchoTarget(() => buffer);
                _engine.RunCommand(alias, Array.Empty<string>(), nick, channel);
                AddDiagnostic("Hotkey command", Path.GetFileName(_engine.GetAliasSourceFile(alias)), "HOTKEY", "/" + alias,
                    $"Ran script hotkey alias /{alias}.", false);
                return true;
            }
            catch (Exception ex) when (ScriptExceptionSafety.IsRecoverable(ex))
            {
                error = ex.Message;
                AddDiagnostic("Runtime error", Path.GetFileName(_engine.GetAliasSourceFile(alias)), "HOTKEY", "/" + alias, ex.Message, true);
                return true;
            }
        }


        private static void ParseMenuEntries(string source, string sourceFile, List<ScriptMenuEntry> destination)
        {
            using var reader = new StringReader(source);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Leading whitespace is allowed, and the prefix match is case-insensitive,
                // including the trailing space.
                var trimmed = line.Trim();
                if (!trimmed.StartsWith(";@menu ", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Seven characters skip ";@menu ". Fields are split on every '|', so no field can
                // contain a pipe.
                var parts = trimmed[7..].Split('|');
                // Lines with fewer than four fields are skipped without any warning.
                if (parts.Length < 4)
                    continue;

                // Any location outside the five accepted values drops the line.
                var location = parts[0].Trim().ToLowerInvariant();
                if (location != "nick" && location != "nickchannel" && location != "nicktext" && location != "channel" && location != "status")
                    continue;

                var group = parts[1].Trim();
                var label = parts[2].Trim();
                // Leading slashes are stripped, so "/doop" and "doop" name the same alias. An
                // empty label or alias drops the line.
                var alias = parts[3].Trim().TrimStart('/');
                if (label.Length == 0 || alias.Length == 0)
                    continue;

                // A blank prompts field gives an empty array. Otherwise entries are trimmed and
                // empty ones removed, so "a;;b " gives ["a","b"].
                var promptsField = parts.Length > 4 && parts[4].Trim().Length > 0 ? parts[4] : null;
                var prompts = promptsField?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                              ?? Array.Empty<string>();
                // Parts 5-7 are optional, so guard indexing explicitly.
                var tooltip = parts.Length > 5 ? parts[5].Trim() : string.Empty;
                var confirmText = parts.Length > 6 ? parts[6].Trim() : string.Empty;
                var networkFilter = parts.Length > 7 ? parts[7].Trim() : string.Empty;

                destination.Add(new ScriptMenuEntry(sourceFile, location, group, label, alias, prompts, tooltip, confirmText, networkFilter));
            }
        }

        /// <summary>
        /// Builds the key that identifies a hotkey slot. Example: F5 with no network filter gives
        /// "F5|*". F5 filtered to one network is a different key, so both can coexist.
        /// </summary>
        private static string HotkeyOwnershipKey(ScriptHotkeyMetadataParser.Entry entry)
        {
            var network = string.IsNullOrWhiteSpace(entry.NetworkFilter) ? "*" : entry.NetworkFilter.Trim();
            return $"{entry.Key}|{network}";
        }

        /// <summary>
        /// Builds the key that identifies a menu slot from location, group, label and network. The
        /// ownership dictionaries compare keys ignoring case, so labels that differ only in case
        /// collide.
        /// </summary>
        private static string MenuOwnershipKey(ScriptMenuEntry entry)
        {
            var network = string.IsNullOrWhiteSpace(entry.NetworkFilter) ? "*" : entry.NetworkFilter.Trim();
            return $"{entry.Location}|{entry.Group}|{entry.Label}|{network}";
        }

        /// <summary>Reads every supported script and recreates the host/engine from scratch.</summary>
        public void ReloadScripts()
        {
            // The new pair is built first. The old pair keeps serving events until the swap at the
            // end of this method.
            var newHost = new NetworkScriptHost(_network, _network.ServerBuffer, null, null);
            var newEngine = new ScriptEngine(newHost);
            newHost.Engine = newEngine;
            newHost.DiagnosticSink = (message, isError) =>
                AddDiagnostic(isError ? "Runtime error" : "Runtime", "(timer)", "TIMER", "", message, isError);
            var directory = ScriptsFolder;
            // Caps discovery at 2048 files and each file at 8 MiB.
            const int MaxDiscoveredScripts = 2048;
            const long MaxScriptFileBytes = 8L * 1024 * 1024;
            var scriptFiles = new List<string>(Math.Min(MaxDiscoveredScripts, 256));
            var scriptDiscoveryLimited = false;
            try
            {
                // Creates the folder on first use and reloads the user access data with every
                // script reload.
                Directory.CreateDirectory(directory);
                ScriptUserAccessService.Reload();
                // Only the top directory is searched. `.mrc` files are enumerated before `.txt`
                // files.
                foreach (var pattern in new[] { "*.mrc", "*.txt" })
                {
                    foreach (var path in Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly))
                    {
                        // The cap counts files across both patterns and stops both loops once
                        // reached. It applies before sorting, so which files survive depends on
                        // enumeration order.
                        if (scriptFiles.Count >= MaxDiscoveredScripts)
                        {
                            scriptDiscoveryLimited = true;
                            break;
                        }
                        scriptFiles.Add(path);
                    }
                    if (scriptDiscoveryLimited)
                        break;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AddDiagnostic("Load error", "(scripts folder)", "", "", ex.Message, true);
                _network.ServerBuffer.AddLine(MessageKind.System, "", $"*** TorreTia could not open the scripts folder, so no mSL scripts were loaded: {ex.Message}");
            }

            // The case-insensitive name order is also the load order, and it decides ownership.
            // Example: if a.mrc and B.mrc both define /greet, a.mrc loads and B.mrc fails with a
            // conflict.
            scriptFiles.Sort(StringComparer.OrdinalIgnoreCase);
            if (scriptDiscoveryLimited)
            {
                var limitWarning = $"The scripts folder contains more than {MaxDiscoveredScripts:N0} supported script files. TorreTia loaded only the first bounded discovery set for this reload.";
                // Recorded with isError true, so the warning also reaches the file log.
                AddDiagnostic("Load warning", "(scripts folder)", "", "", limitWarning, true);
                _network.ServerBuffer.AddLine(
                    MessageKind.System,
                    "",
                    "*** Script warning: " + limitWarning);
            }

            // File names are compared case-insensitively against the disabled list.
            var disabled = AppSettings.Instance.DisabledScriptFiles;
            var loaded = new List<LoadedScriptInfo>();
            var menuEntries = new List<ScriptMenuEntry>();
            var hotkeyEntries = new List<ScriptHotkeyMetadataParser.Entry>();
            var aliasOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var hotkeyOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var menuOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var path in scriptFiles)
            {
                var fileName = Path.GetFileName(path);
                if (disabled.Contains(fileName, StringComparer.OrdinalIgnoreCase))
                {
                    // Disabled files are listed but never read, so their aliases and metadata
                    // cannot block other scripts.
                    loaded.Add(new LoadedScriptInfo(fileName, false, 0, 0, 0, 0, null, null));
                    continue;
                }

                try
                {
                    // Inspect the file system length first so one abusive
                    // script cannot consume memory before parsing.
                    var scriptLength = new FileInfo(path).Length;
                    if (scriptLength > MaxScriptFileBytes)
                        throw new IOException($"Script is too large ({scriptLength / (1024.0 * 1024.0):N1} MB). TorreTia limits individual scripts to {MaxScriptFileBytes / (1024 * 1024)} MB.");

                    // The read is bounded again because the file can grow between the length check
                    // and the read.
                    var source = JsonFileSafety.ReadAllTextWithRetryBounded(path, MaxScriptFileBytes);
                    var parsed = ScriptParser.Parse(source);

                    // An alias defined twice within one file rejects the whole file.
                    var duplicateAlias = parsed.Aliases
                        .GroupBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                        .FirstOrDefault(g => g.Count() > 1);
                    if (duplicateAlias != null)
                        throw new ScriptParseException($"Alias /{duplicateAlias.Key} is defined more than once in this script.");

                    // Validate the whole file before publishing any alias/menu/hotkey so a parse error cannot leave partial state.
                    foreach (var aliasDef in parsed.Aliases)
                    {
                        // A name already owned by an earlier file rejects this file entirely. None
                        // of its aliases, menus or hotkeys are published.
                        if (aliasOwners.TryGetValue(aliasDef.Name, out var owningFile))
                            throw new ScriptParseException($"Alias /{aliasDef.Name} conflicts with the enabled script '{owningFile}'. Rename one alias or disable one of the scripts.");
                    }

                    // Menu and hotkey metadata are parsed from the raw source text, separately
                    // from ScriptParser.
                    var menuList = new List<ScriptMenuEntry>();
                    ParseMenuEntries(source, fileName, menuList);
                    var hotkeyList = ScriptHotkeyMetadataParser.Parse(source, fileName).ToList();

                    // Drop only metadata whose local ownership is missing.
                    var ownAliases = parsed.Aliases.Select(a => a.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var warnings = new List<string>();
                    // A menu whose alias is defined only in another file is dropped, even if that
                    // other file loaded successfully.
                    menuList.RemoveAll(entry =>
                    {
                        if (ownAliases.Contains(entry.Alias))
                            return false;
                        warnings.Add($"Ignored menu '{entry.Label}' because /{entry.Alias} is not defined in {fileName}.");
                        return true;
                    });
                    hotkeyList.RemoveAll(entry =>
                    {
                        if (ownAliases.Contains(entry.Alias))
                            return false;
                        warnings.Add($"Ignored {entry.Key} because /{entry.Alias} is not defined in {fileName}.");
                        return true;
                    });

                    // Within one file, the first declaration of a hotkey slot wins and later ones
                    // are dropped with a warning.
                    var seenLocalHotkeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    hotkeyList.RemoveAll(entry =>
                    {
                        var key = HotkeyOwnershipKey(entry);
                        if (seenLocalHotkeys.Add(key))
                            return false;

                        warnings.Add($"Ignored duplicate {entry.Key} declaration for network filter '{(string.IsNullOrWhiteSpace(entry.NetworkFilter) ? "*" : entry.NetworkFilter)}' in {fileName}.");
                        return true;
                    });

                    // Across files, the earlier-loaded file keeps the hotkey slot.
                    hotkeyList.RemoveAll(entry =>
                    {
                        var key = HotkeyOwnershipKey(entry);
                        if (!hotkeyOwners.TryGetValue(key, out var existingOwner))
                            return false;

                        warnings.Add($"Ignored {entry.Key} for network filter '{(string.IsNullOrWhiteSpace(entry.NetworkFilter) ? "*" : entry.NetworkFilter)}'; it is already owned by '{existingOwner}'.");
                        return true;
                    });

                    var seenLocalMenus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // A single pass drops local duplicates first and then any slot already owned
                    // by an earlier file.
                    menuList.RemoveAll(entry =>
                    {
                        var key = MenuOwnershipKey(entry);
                        if (!seenLocalMenus.Add(key))
                        {
                            warnings.Add($"Ignored duplicate menu '{entry.Label}' in {fileName}.");
                            return true;
                        }
                        if (menuOwners.TryGetValue(key, out var existingOwner))
                        {
                            warnings.Add($"Ignored menu '{entry.Label}'; the same menu path is already owned by '{existingOwner}'.");
                            return true;
                        }
                        return false;
                    });

                    // Runs only after every check has passed. Owners are recorded afterwards, so a
                    // file whose LoadScript throws does not claim names that later files could
                    // use.
                    newEngine.LoadScript(source, path);
                    foreach (var aliasDef in parsed.Aliases)
                        aliasOwners[aliasDef.Name] = fileName;
                    foreach (var hotkey in hotkeyList)
                        hotkeyOwners[HotkeyOwnershipKey(hotkey)] = fileName;
                    foreach (var menuEntry in menuList)
                        menuOwners[MenuOwnershipKey(menuEntry)] = fileName;
                    menuEntries.AddRange(menuList);
                    hotkeyEntries.AddRange(hotkeyList);
                    // Warnings are de-duplicated case-insensitively and joined with spaces into
                    // the row's Warning.
                    var warning = warnings.Count == 0 ? null : string.Join(" ", warnings.Distinct(StringComparer.OrdinalIgnoreCase));
                    // Alias and event counts come from the parse. Menu and hotkey counts are taken
                    // after filtering, so they match what was published.
                    loaded.Add(new LoadedScriptInfo(fileName, true, parsed.Aliases.Count, parsed.Events.Count, menuList.Count, hotkeyList.Count, warning, null));
                    AddDiagnostic("Load", fileName, "", "",
                        $"Loaded {parsed.Aliases.Count} alias{(parsed.Aliases.Count == 1 ? "" : "es")}, {parsed.Events.Count} event handler{(parsed.Events.Count == 1 ? "" : "s")}, {menuList.Count} menu item{(menuList.Count == 1 ? "" : "s")} and {hotkeyList.Count} hotkey{(hotkeyList.Count == 1 ? "" : "s")}.", false);
                    // Each distinct warning also becomes its own diagnostic, flagged as an error
                    // so it reaches the file log.
                    foreach (var item in warnings.Distinct(StringComparer.OrdinalIgnoreCase))
                        AddDiagnostic("Load warning", fileName, "", "", item, true);
                }
                catch (Exception ex) when (ScriptExceptionSafety.IsRecoverable(ex))
                {
                    // A failed file keeps Enabled true and records the message. Its local menu and
                    // hotkey lists are discarded with it.
                    loaded.Add(new LoadedScriptInfo(fileName, true, 0, 0, 0, 0, null, ex.Message));
                    AddDiagnostic("Load error", fileName, "", "", ex.Message, true);
                    _network.ServerBuffer.AddLine(MessageKind.System, "",
                        $"*** Script error loading {fileName}: {ex.Message}");
                }
            }

            // Deactivates the old host before swapping in the new pair. Later events and commands
            // use the new engine.
            _host.Deactivate();
            _host = newHost;
            _engine = newEngine;
            LoadedScripts = loaded;
            MenuEntries = menuEntries;
            HotkeyEntries = hotkeyEntries;
            // Reload resets once-only gates, so reset error-rate gates too.
            // Otherwise the first timer error after a manual reload can be
            // suppressed because it repeats an error from the prior host.
            lock (_runtimeErrorRateGate)
                _runtimeErrorRates.Clear();

            // LOAD then START fire only after the swap, so they reach the new engine.
            // ScriptsReloaded is raised even when scripting is off.
            if (ScriptingEnabled)
            {
                FireSafely("LOAD", "scripts", Array.Empty<string>(), _network.Client.CurrentNick, null, () => _network.ServerBuffer);
                FireSafely("START", "scripts", Array.Empty<string>(), _network.Client.CurrentNick, null, () => _network.ServerBuffer);
            }

            EventReliability.Raise(ScriptsReloaded, "Script reload subscriber");
        }

        /// <summary>
        /// A static path shared by every manager, so each network loads the same set of files.
        /// </summary>
        public static string ScriptsFolder => Path.Combine(AppProfilePaths.RootPath, "scripts");
        private bool ScriptingEnabled => AppSettings.Instance.ScriptingEnabled;

        /// <summary>
        /// Channel detection is left to the client's own rules for channel names.
        /// </summary>
        private bool IsChannelName(string target) => _network.Client.IsChannelName(target);

        /// <summary>
        /// Fires a script event and records handler errors, matches and
        /// access denials as diagnostics.
        /// </summary>
        private void FireSafely(
            string eventType,
            string matchCandidate,
            IReadOnlyList<string> args,
            string? nick,
            string? channel,
            Func<BufferViewModel> echoAndErrorTargetFactory,
            string? userHost = null,
            string? eventNewNick = null,
            string? eventTargetNick = null,
            string? eventBanMask = null,
            int eventNumeric = 0,
            string? rawMessage = null)
        {
            // Use the supplied host address when a callback has one; otherwise
            // resolve the sender's current host exactly once before mSL starts.
            _host.SetEchoTarget(echoAndErrorTargetFactory);
            userHost ??= _host.GetAddress(nick);
            // The access level is resolved once per event and reused by the handlers and by the
            // match diagnostic.
            var accessLevel = ScriptUserAccessService.Resolve(nick, userHost);
            // Callbacks passed in order: error reporting, match logging, the access level with its
            // check, denial logging, event details with the mask resolver, and handler timing.
            _engine.FireEvent(eventType, matchCandidate, args, nick, channel, (evt, ex) =>
            {
                var fileLabel = DisplayFile(evt);
                var handlerLabel = DisplayHandler(evt);
                // Fields are joined with newlines. The same handler failing with a different
                // message or exception type is rate-limited separately.
                var rateKey = $"{fileLabel}\n{handlerLabel}\n{ex.GetType().FullName}\n{ex.Message}";
                if (!ShouldSurfaceRuntimeError(rateKey, out var suppressedSinceLastReport))
                    return;

                // Example: three hidden repeats give " (suppressed 3 identical repeats in the
                // previous interval)". When nothing was hidden the suffix is empty.
                var summary = suppressedSinceLastReport <= 0
                    ? string.Empty
                    : $" (suppressed {suppressedSinceLastReport} identical repeat{(suppressedSinceLastReport == 1 ? "" : "s")} in the previous interval)";

                AddDiagnostic("Runtime error", fileLabel, eventType, handlerLabel, ex.Message + summary, true, evt.SourceLine);
                // The echo buffer factory is invoked here only when an error is surfaced. For
                // query events this may create the sender's query buffer.
                echoAndErrorTargetFactory().AddLine(MessageKind.System, "",
                    $"*** Script error in '{handlerLabel}': {ex.Message}{summary}");
            }, evt =>
            {
                // Without a channel, the message reports the event as a "private message".
                var target = channel ?? "private message";
                var actor = string.IsNullOrWhiteSpace(nick) ? "(unknown)" : nick!;
                AddDiagnostic("Event", DisplayFile(evt), eventType, DisplayHandler(evt),
                    $"Matched {eventType} from {actor} in {target} at user level {accessLevel}.", false, evt.SourceLine);
            }, accessLevel, level => ScriptUserAccessService.CanAccess(nick, userHost, level), evt =>
            {
                // Denials are recorded with isError false, so they appear in RecentDiagnostics but
                // not in the file log.
                var target = channel ?? "private message";
                var actor = string.IsNullOrWhiteSpace(nick) ? "(unknown)" : nick!;
                AddDiagnostic("Access denied", DisplayFile(evt), eventType, DisplayHandler(evt),
                    $"Blocked {eventType} from {actor} in {target}: handler requires level {evt.Level}.", false, evt.SourceLine);
            }, userHost, eventNewNick, eventTargetNick, eventBanMask, level => ScriptUserAccessService.ResolveMatchingMask(nick, userHost, level), eventNumeric, rawMessage,
            (evt, elapsedMs) =>
            {
                // Timing is recorded for every handler. Handlers taking 100 ms or more are also
                // written as slow entries with their header and source line.
                ScriptDiagnosticFileLog.RecordHandler(_network.DisplayLabel, DisplayFile(evt), eventType, elapsedMs);
                if (elapsedMs >= 100)
                    ScriptDiagnosticFileLog.WriteSlow(_network.DisplayLabel, DisplayFile(evt), eventType, DisplayHandler(evt), evt.SourceLine, elapsedMs);
            });
        }

        /// <summary>JOIN/PART/KICK actions must never create a channel window. mSL may still fire in the status buffer.</summary>
        private BufferViewModel ExistingChannelBufferOrStatus(string channel)
            => _network.Buffers.FirstOrDefault(b => b.Kind == BufferKind.Channel &&
                b.Name.Equals(channel, StringComparison.OrdinalIgnoreCase)) ?? _network.ServerBuffer;

        /// <summary>
        /// Turns a server numeric into a "RAW:nnn" event. Example: numeric 1 becomes "RAW:001".
        /// With parameters ["me","Welcome"], the match text is "Welcome", because the first
        /// parameter is skipped whenever there are two or more.
        /// </summary>
        private void OnNumeric(NumericEventArgs e)
        {
            if (!ScriptingEnabled)
                return;

            var numeric = e.Numeric.ToString("000", System.Globalization.CultureInfo.InvariantCulture);
            var parameters = e.Message.Parameters.ToArray();
            var matchText = parameters.Length > 1 ? string.Join(" ", parameters.Skip(1)) : string.Join(" ", parameters);
            // The sender falls back from prefix nick, to raw prefix, to the current server name,
            // then to "server".
            var nick = e.Message.PrefixNick ?? e.Message.Prefix ?? _network.Client.CurrentServerName ?? "server";
            // Numerics have no channel and echo to the server buffer. The numeric value and the
            // raw line are passed through.
            FireSafely("RAW:" + numeric, matchText, parameters, nick, null, () => _network.ServerBuffer,
                null, null, null, null, e.Numeric, e.Message.Raw);
        }

        // ---- IRC event handlers ----

        private void OnMessageReceived(ChatMessageEventArgs e)
        {
            // Historical replays and server-origin messages never fire script events.
            if (!ScriptingEnabled || e.IsHistorical)
                return;
            if (e.IsServerOrigin)
                return;

            // An action takes priority over a notice, and anything else is TEXT.
            var eventType = e.IsAction ? "ACTION" : (e.IsNotice ? "NOTICE" : "TEXT");
            var a = e.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Channel messages echo to the existing channel buffer or to status. Private messages
            // echo to the sender's query buffer, creating it if needed.
            if (IsChannelName(e.Target))
            {
                FireSafely(eventType, e.Text, a, e.FromNick, e.Target, () => ExistingChannelBufferOrStatus(e.Target), e.FromUserHost);
            }
            else
            {
                FireSafely(eventType, e.Text, a, e.FromNick, null, () => _network.GetOrCreateBuffer(e.FromNick, BufferKind.Query), e.FromUserHost);
            }
        }

        private void OnChannelJoined(ChannelJoinedEventArgs e)
        {
            // Only other users' joins fire JOIN. The user's own join is skipped, and the same rule
            // applies to PART, KICK and NICK.
            if (!ScriptingEnabled || e.IsSelf)
                return;
            FireSafely("JOIN", e.Channel, Array.Empty<string>(), e.Nick, e.Channel, () => ExistingChannelBufferOrStatus(e.Channel), e.UserHost);
        }

        private void OnChannelParted(ChannelPartedEventArgs e)
        {
            if (!ScriptingEnabled || e.IsSelf)
                return;
            // The part reason is passed as a single unsplit argument, unlike KICK, which splits
            // its reason into words.
            FireSafely("PART", e.Channel, e.Reason == null ? Array.Empty<string>() : new[] { e.Reason }, e.Nick, e.Channel, () => ExistingChannelBufferOrStatus(e.Channel), e.UserHost);
        }

        private void OnUserKicked(ChannelKickedEventArgs e)
        {
            if (!ScriptingEnabled || e.IsSelf)
                return;
            // The kicker is the event's nick and the kicked user goes in as the target nick. The
            // host address is looked up for the kicker.
            var args = string.IsNullOrWhiteSpace(e.Reason) ? Array.Empty<string>() : e.Reason!.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            FireSafely("KICK", e.Channel, args, e.Kicker, e.Channel, () => ExistingChannelBufferOrStatus(e.Channel), _host.GetAddress(e.Kicker), null, e.Nick);
        }

        private void OnNickChanged(NickChangedEventArgs e)
        {
            if (!ScriptingEnabled || e.IsSelf)
                return;

            // NICK fires once for each channel where the new nick is now listed. A user sharing
            // three channels triggers three events, each with the old nick as sender.
            foreach (var channel in _network.Client.Channels)
            {
                if (_network.Client.IsChannelUser(channel.Value.Name, e.NewNick))
                {
                    // Copies the key into a local that is captured by the echo buffer factory.
                    var channelKeyCopy = channel.Key;
                    FireSafely("NICK", e.NewNick, new[] { e.NewNick }, e.OldNick, channel.Key, () => ExistingChannelBufferOrStatus(channelKeyCopy), _host.GetAddress(e.NewNick), eventNewNick: e.NewNick);
                }
            }
        }

        private void OnUserQuit(UserQuitEventArgs e)
        {
            if (!ScriptingEnabled)
                return;
            // QUIT fires once per affected channel. The reason is the match text (empty when
            // absent) and the sole argument.
            var args = e.Reason == null ? Array.Empty<string>() : new[] { e.Reason! };
            foreach (var ch in e.AffectedChannels)
            {
                var channelKeyCopy = ch;
                FireSafely("QUIT", e.Reason ?? "", args, e.Nick, ch, () => ExistingChannelBufferOrStatus(channelKeyCopy), e.UserHost);
            }
        }

        private void OnTopicChanged(TopicChangedEventArgs e)
        {
            if (!ScriptingEnabled)
                return;
            // A topic with no setter is attributed to "server".
            var by = string.IsNullOrWhiteSpace(e.SetByNick) ? "server" : e.SetByNick!;
            var a = e.Topic.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            FireSafely("TOPIC", e.Topic, a, by, e.Channel, () => ExistingChannelBufferOrStatus(e.Channel));
        }

        private void OnModeChanged(ModeChangedEventArgs e)
        {
            if (!ScriptingEnabled)
                return;
            // One factory is shared by every event fired for this mode change.
            Func<BufferViewModel> target = () => ExistingChannelBufferOrStatus(e.Channel);
            var modeTokens = e.ModeText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // MODE and RAWMODE both receive the whole mode text before any per-mode events fire.
            FireSafely("MODE", e.ModeText, modeTokens, e.SetBy, e.Channel, target);
            FireSafely("RAWMODE", e.ModeText, modeTokens, e.SetBy, e.Channel, target);
            if (modeTokens.Length == 0)
                return;

            // Walks the mode letters and assigns parameters in order. Example: "+ov-b alice bob
            // m!*@x", with those modes taking parameters, fires OP alice, VOICE bob and UNBAN
            // m!*@x.
            var modes = modeTokens[0];
            var parameters = modeTokens.Skip(1).ToArray();
            var parameterIndex = 0;
            // Mode letters that come before any sign count as additions.
            var adding = true;
            foreach (var ch in modes)
            {
                if (ch == '+') { adding = true; continue; }
                if (ch == '-') { adding = false; continue; }

                string? modeParameter = null;
                // Modes that take no parameter, or whose parameter is missing, leave modeParameter null
                // and fire no per-mode event.
                if (_network.Client.ModeTakesParameter(ch, adding) && parameterIndex < parameters.Length)
                    modeParameter = parameters[parameterIndex++];
                // A mode with no parameter, or with a blank one, fires no per-mode event.
                if (string.IsNullOrWhiteSpace(modeParameter))
                    continue;

                // Only o, v, h and b map to single events. Other parameter modes still consume
                // their parameter, which keeps later ones aligned.
                string? singleEvent = ch switch { 'o' => adding ? "OP" : "DEOP", 'v' => adding ? "VOICE" : "DEVOICE", 'h' => adding ? "HELP" : "DEHELP", 'b' => adding ? "BAN" : "UNBAN", _ => null };
                // BAN and UNBAN pass the parameter as the ban mask. The other events pass it as
                // the target nick.
                if (singleEvent != null) FireSafely(singleEvent, modeParameter!, new[] { modeParameter! }, e.SetBy, e.Channel, target, eventTargetNick: singleEvent is "BAN" or "UNBAN" ? null : modeParameter, eventBanMask: singleEvent is "BAN" or "UNBAN" ? modeParameter : null);
            }
        }

        private void OnInviteReceived((string From, string Channel) invite)
        {
            if (!ScriptingEnabled)
                return;
            // The channel is both the match text and the only argument, and the event echoes to
            // the server buffer.
            FireSafely("INVITE", invite.Channel, new[] { invite.Channel }, invite.From, invite.Channel, () => _network.ServerBuffer);
        }

        private void OnCtcpRequestReceived(CtcpRequestEventArgs e)
        {
            if (!ScriptingEnabled)
                return;
            // The match text is the command plus its arguments, for example "PING 123", or just
            // "VERSION" when there are no arguments.
            var text = string.IsNullOrWhiteSpace(e.Args) ? e.Command : e.Command + " " + e.Args;
            var args = string.IsNullOrWhiteSpace(e.Args) ? Array.Empty<string>() : e.Args!.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // When a target is present the event runs with that target as its channel, echoing to
            // a matching channel buffer or to status.
            if (!string.IsNullOrWhiteSpace(e.Target))
                FireSafely("CTCP", text, args, e.Nick, e.Target, () => ExistingChannelBufferOrStatus(e.Target));
            else
                FireSafely("CTCP", text, args, e.Nick, null, () => _network.GetOrCreateBuffer(e.Nick, BufferKind.Query));
        }

        private void OnCtcpReplyReceived(CtcpReplyEventArgs e)
        {
            if (!ScriptingEnabled)
                return;
            var text = string.IsNullOrWhiteSpace(e.Text) ? e.Command : e.Command + " " + e.Text;
            var args = string.IsNullOrWhiteSpace(e.Text) ? Array.Empty<string>() : e.Text!.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // CTCP replies always run as private events and echo to the sender's query buffer.
            FireSafely("CTCPREPLY", text, args, e.Nick, null, () => _network.GetOrCreateBuffer(e.Nick, BufferKind.Query));
        }

        /// <summary>
        /// Safe to call more than once. It unsubscribes the same twelve events, deactivates the
        /// current host, and deregisters from RunIrcHook's list.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _network.Client.MessageReceived -= OnMessageReceived;
            _network.Client.ChannelJoined -= OnChannelJoined;
            _network.Client.ChannelParted -= OnChannelParted;
            _network.Client.UserKicked -= OnUserKicked;
            _network.Client.NickChanged -= OnNickChanged;
            _network.Client.UserQuit -= OnUserQuit;
            _network.Client.TopicChanged -= OnTopicChanged;
            _network.Client.ModeChanged -= OnModeChanged;
            _network.Client.InviteReceived -= OnInviteReceived;
            _network.Client.CtcpRequestReceived -= OnCtcpRequestReceived;
            _network.Client.CtcpReplyReceived -= OnCtcpReplyReceived;
            _network.Client.Numeric -= OnNumeric;
            _host.Deactivate();
            lock (LiveManagers) LiveManagers.Remove(this);
            // Drop every external subscriber with the service. Timer/UI work
            // can otherwise outlive the connection and keep old networks alive.
            ScriptsReloaded = null;
            DiagnosticsChanged = null;
        }
    }
}
