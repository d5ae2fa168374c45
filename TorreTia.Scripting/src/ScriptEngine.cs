/*
 * Loads parsed scripts and dispatches work to one shared Interpreter. LoadScript tags each alias
 * and event with its source file, registers the aliases and appends the events. FireEvent,
 * RunCommand and RunTimerCommand each write the interpreter's Event* properties before running
 * code, so those values describe only the run in progress. Event handlers run in load order,
 * filtered by event type, match text, target and access level. Recoverable exceptions are passed
 * to a callback instead of stopping later handlers.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace TorreTia.Scripting;

public sealed class ScriptEngine
{
    /// <summary>
    /// This one interpreter holds every alias and the Event* context for all entry points, so each
    /// run overwrites what the previous run left.
    /// </summary>
    private readonly Interpreter _interpreter;
    private readonly IScriptHost _host;
    /// <summary>
    /// Events accumulate across LoadScript calls and nothing here removes them, so loading the same
    /// source twice makes its handlers fire twice.
    /// </summary>
    private readonly List<EventDef> _events = [];

    public ScriptEngine(IScriptHost host)
    {
        _host = host;
        _interpreter = new Interpreter(host);
    }

    public void LoadScript(string source, string sourceFile = "")
    {
        ScriptFile parsed = ScriptParser.Parse(source);
        // With an empty sourceFile the parsed records are kept as they are; otherwise each record
        // is copied with SourceFile set.
        List<AliasDef> aliases = sourceFile.Length == 0
            ? parsed.Aliases
            : [.. parsed.Aliases.Select(a => a with { SourceFile = sourceFile })];
        List<EventDef> events = sourceFile.Length == 0
            ? parsed.Events
            : [
                .. parsed.Events.Select(e => e with
                {
                    SourceFile = sourceFile
                })
            ];
        _interpreter.RegisterAliases(aliases);
        _interpreter.RegisterScriptFile(sourceFile);
        _events.AddRange(events);
    }

    public void FireEvent(string eventType, string matchCandidate,
        IReadOnlyList<string> args, string nick, string? channel,
        Action<EventDef, Exception>? onError = null,
        Action<EventDef>? onMatched = null,
        int userAccessLevel = 1,
        Func<int, bool>? accessCheck = null,
        Action<EventDef>? onAccessDenied = null,
        string? userHost = null,
        string? eventNewNick = null,
        string? eventTargetNick = null,
        string? eventBanMask = null,
        Func<int, string?>? matchedAddressResolver = null,
        int eventNumeric = 0,
        string? rawMessage = null,
        Action<EventDef, long>? onHandlerCompleted = null)
    {
        // Every Event* property is written up front, including nulls, so values from an earlier
        // event or command cannot carry into this one. EventMatchedAddress is cleared here and set
        // again for each matching handler.
        _interpreter.EventNick = nick;
        _interpreter.EventChannel = channel;
        _interpreter.EventUserHost = userHost;
        _interpreter.EventType = eventType;
        _interpreter.EventNewNick = eventNewNick;
        _interpreter.EventTargetNick = eventTargetNick;
        _interpreter.EventBanMask = eventBanMask;
        _interpreter.EventMatchedAddress = null;
        _interpreter.EventNumeric = eventNumeric;
        _interpreter.EventRawMessage = rawMessage;
        // Without a channel the target falls back to the client's own current nick.
        _interpreter.EventTarget = channel ?? _host.CurrentNick;
        // Levels below 1 are raised to 1, so 0 or -5 both become 1.
        _interpreter.EventUserLevel = Math.Max(1, userAccessLevel);

        foreach (EventDef evt in _events)
        {
            // Event types beginning with "RAW:" are matched as wildcards, so "RAW:4*" matches
            // "RAW:401"; any other type needs case-insensitive equality. The match text must then
            // wildcard-match matchCandidate.
            if (!(evt.EventType.StartsWith("RAW:", StringComparison.OrdinalIgnoreCase)
                    ? WildcardMatches(evt.EventType, eventType)
                    : string.Equals(evt.EventType, eventType, StringComparison.OrdinalIgnoreCase))
                || !WildcardMatches(evt.MatchText, matchCandidate))
            {
                continue;
            }

            // For a channel event, "#" accepts any channel and any other target is
            // wildcard-matched, so "" and "*" accept every channel. Without a channel, only "?" or
            // "*" accept.
            bool targetMatches;
            if (channel is not null)
            {
                targetMatches = evt.Target == "#" || WildcardMatches(evt.Target, channel);
            }
            else
            {
                targetMatches = evt.Target is "?" or "*";
            }

            if (!targetMatches)
            {
                continue;
            }

            // A supplied accessCheck replaces the default rule entirely. Otherwise the handler's
            // level must not exceed the clamped user level, so a level-5 handler with user level 3
            // is denied.
            bool hasAccess = accessCheck?.Invoke(evt.Level)
                                 ?? evt.Level <= Math.Max(1, userAccessLevel);
            if (!hasAccess)
            {
                onAccessDenied?.Invoke(evt);
                continue;
            }

            onMatched?.Invoke(evt);
            _interpreter.EventMatchedLevel = evt.Level;
            // If the resolver is missing or returns null, handlers see an empty string rather than
            // null.
            _interpreter.EventMatchedAddress =
                matchedAddressResolver?.Invoke(evt.Level) ?? "";

            // The current file is saved here and restored in finally, so one handler's file does
            // not stay current for later handlers or callers. A blank SourceFile leaves the
            // current file unchanged.
            string previousScriptFile = _interpreter.CurrentScriptFile;
            if (!string.IsNullOrWhiteSpace(evt.SourceFile))
            {
                _interpreter.CurrentScriptFile = evt.SourceFile;
            }
            var handlerTimer = Stopwatch.StartNew();
            try
            {
                // A recoverable exception with no onError is swallowed and the loop continues.
                // Exceptions such as OutOfMemoryException pass the filter and end the loop, but
                // finally still reports timing and restores the file.
                _interpreter.Run(evt.Body, args);
            }
            catch (Exception ex) when (ScriptExceptionSafety.IsRecoverable(ex))
            {
                onError?.Invoke(evt, ex);
            }
            finally
            {
                handlerTimer.Stop();
                onHandlerCompleted?.Invoke(evt, handlerTimer.ElapsedMilliseconds);
                _interpreter.CurrentScriptFile = previousScriptFile;
            }
        }
    }

    public string RunCommand(
        string commandLine,
        IReadOnlyList<string>? args = null,
        string? nick = null,
        string? channel = null,
        string? userHost = null)
    {
        // Strip off leading slash
        string line = commandLine.StartsWith('/') ? commandLine[1..] : commandLine;

        // Split into command name and remaining args
        int space = line.IndexOf(' ');
        // For "/greet bob" this yields "greet"; the call receives arguments only through args, not
        // from the text after the space.
        string name = space < 0 ? line : line[..space];

        // The lookup happens before any Event* property is touched, so an unknown alias leaves the
        // previous context intact.
        if (!_interpreter.HasAlias(name))
        {
            throw new ScriptRuntimeException($"No such alias: {name}");
        }

        _interpreter.EventNick = nick;
        _interpreter.EventChannel = channel;
        _interpreter.EventUserHost = userHost;
        _interpreter.EventType = "COMMAND";
        _interpreter.EventNewNick = null;
        _interpreter.EventTargetNick = null;
        _interpreter.EventBanMask = null;
        _interpreter.EventMatchedAddress = null;
        _interpreter.EventNumeric = 0;
        // This keeps the original line, including any leading slash.
        _interpreter.EventRawMessage = commandLine;
        // The target falls back from channel to nick to the client's current nick.
        _interpreter.EventTarget = channel ?? nick ?? _host.CurrentNick;
        _interpreter.EventUserLevel = 1;
        _interpreter.EventMatchedLevel = 1;
        return _interpreter.CallAlias(name, args ?? [], false);
    }

    public bool HasAlias(string name) => _interpreter.HasAlias(name);

    public string? GetAliasSourceFile(string name) =>
        _interpreter.GetAliasSourceFile(name);

    /// <summary>
    /// Temporarily makes sourceScriptFile the current file and restores the previous one even if
    /// the command throws. Unlike FireEvent, it catches nothing.
    /// </summary>
    public void RunRawCommand(string commandLine, string sourceScriptFile = "")
    {
        string previousScriptFile = _interpreter.CurrentScriptFile;
        if (!string.IsNullOrWhiteSpace(sourceScriptFile))
        {
            _interpreter.CurrentScriptFile = sourceScriptFile;
        }
        try
        {
            _interpreter.RunRawCommand(commandLine);
        }
        finally
        {
            _interpreter.CurrentScriptFile = previousScriptFile;
        }
    }

    /// <summary>
    /// Snapshots only seven Event* properties; new nick, target nick, ban mask, matched address,
    /// numeric and raw message are not captured.
    /// </summary>
    public ScriptTimerContext CaptureTimerContext() =>
        new(
            _interpreter.EventNick,
            _interpreter.EventChannel,
            _interpreter.EventUserHost,
            _interpreter.EventType,
            _interpreter.EventTarget,
            _interpreter.EventUserLevel,
            _interpreter.EventMatchedLevel);

    public void RunTimerCommand(
        string commandLine,
        string sourceScriptFile,
        ScriptTimerContext context)
    {
        // The live context is saved first and reapplied in finally, so running a timer does not
        // disturb whatever run was in progress.
        ScriptTimerContext previous = CaptureTimerContext();
        try
        {
            ApplyTimerContext(context);
            RunRawCommand(commandLine, sourceScriptFile);
        }
        finally
        {
            ApplyTimerContext(previous);
        }
    }

    /// <summary>
    /// Only the seven captured properties are written; the other Event* properties keep whatever
    /// the last run left.
    /// </summary>
    private void ApplyTimerContext(ScriptTimerContext context)
    {
        _interpreter.EventNick = context.Nick;
        _interpreter.EventChannel = context.Channel;
        _interpreter.EventUserHost = context.UserHost;
        _interpreter.EventType = context.EventType;
        _interpreter.EventTarget = context.Target;
        _interpreter.EventUserLevel = context.UserLevel;
        _interpreter.EventMatchedLevel = context.MatchedLevel;
    }

    /// <summary>
    /// mIRC-style wildcard matcher used for the event match field.
    /// '*' matches zero or more characters, '?' matches exactly one,
    /// everything else matches literally. Pattern is case-insensitive.
    /// </summary>
    public static bool WildcardMatches(string pattern, string candidate)
    {
        // Empty and "*" patterns match anything, including an empty candidate, without building a
        // regex.
        if (pattern is "*" or "")
        {
            return true;
        }

        // Regex.Escape turns * and ? into \* and \?, which the replacements turn into wildcards,
        // so "Nick?*" becomes "^Nick..*$". The anchors require the whole candidate to match.
        string regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(candidate, regex, RegexOptions.IgnoreCase);
    }
}

public static class ScriptExceptionSafety
{
    /// <summary>
    /// Every exception except these three counts as recoverable; FireEvent's catch filter uses this
    /// test.
    /// </summary>
    public static bool IsRecoverable(Exception ex) => ex is not OutOfMemoryException
        and not StackOverflowException
        and not AccessViolationException;
}
