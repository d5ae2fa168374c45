/*
 * Parses and runs one script command line. The line is trimmed at its start, loses one leading
 * slash and then one leading dot, and is split into a lowercased command word and an argument
 * string. Timer, variable, regsub and alias-definition commands get the argument text as typed.
 * Every other command is first template-expanded and checked against user aliases. Only then is it
 * matched in the switch that turns it into host calls or raw IRC lines, with unknown words sent to
 * the server in upper case. Interpreter state touched here is CurrentFrame, _globals and
 * _hashTables, and every outside effect goes through _host.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace TorreTia.Scripting;

public sealed partial class Interpreter
{
    /// <summary>
    /// Dispatches one command line; every path returns without a value, and a `break` inside the
    /// switch has the same effect as `return` because nothing follows the switch.
    /// </summary>
    private void ExecuteCommand(string rawLine)
    {
        // Leading whitespace is dropped before the prefix checks, so an indented "  /echo hi" is
        // handled the same as "/echo hi".
        string line = rawLine.TrimStart();
        // Only a single slash is removed, and it must come before the dot: "/.timer" becomes
        // silent "timer", while "./timer" leaves the command word as "/timer" and ends up in the
        // default branch.
        if (line.StartsWith('/'))
            line = line[1..];

        // A dot marks the command as silent only when something follows it; a lone "." stays as
        // the command text. The silent flag is passed on only to the timer handler below.
        bool silent = line.StartsWith('.') && line.Length > 1;
        if (silent)
            line = line[1..];

        // A line that was only whitespace, or only "/", ends here with no effect.
        if (line.Length == 0)
            return;

        // Only the first space or tab separates command from arguments, so any further whitespace
        // stays in args: "msg  bob hi" gives command "msg" and args " bob hi".
        int spaceIndex = line.IndexOfAny([' ', '\t']);
        // Lowercasing makes every comparison below case-insensitive, so "ECHO" and "Echo" both
        // reach the echo branch.
        string command = (spaceIndex < 0 ? line : line[..spaceIndex]).ToLowerInvariant();
        string args = spaceIndex < 0 ? "" : line[(spaceIndex + 1)..];

        // This check must come before the prefix test below, because "timers" also starts with
        // "timer".
        if (command == "timers")
        {
            // Named timers are listed one per line, with the delay shown to at most three
            // decimals; unnamed timers are only counted.
            IReadOnlyList<ScriptTimerInfo> timers = _host.GetTimers();
            _host.Echo($"*** Active timers: {timers.Count} named, {_host.GetUnnamedTimerCount()} unnamed");
            foreach (ScriptTimerInfo timer in timers)
                _host.Echo($"*** {timer.Name}: reps={timer.RepetitionsRemaining}, delay={timer.IntervalSeconds:0.###}s");
            return;
        }

        // Any command word beginning with "timer" lands here, so an alias whose name starts with
        // "timer" is never reached, because alias lookup happens later.
        if (command == "timer" || command.StartsWith("timer", StringComparison.OrdinalIgnoreCase))
        {
            // The text after "timer" is the timer name: "timer5" gives "5", and a plain "timer"
            // gives null.
            string? timerCommand = command.Length > 5 ? command[5..] : null;
            ExecuteTimerCommand(args, timerCommand, silent);
            return;
        }

        // This branch and the following ones up to "alias" receive the arguments unexpanded;
        // template evaluation happens only after them.
        if (command == "set")
        {
            ExecuteSet(args);
            return;
        }

        if (command == "var")
        {
            ExecuteVarCommand(args);
            return;
        }

        if (command == "unsetall")
        {
            // Only the current frame's locals and the globals are cleared; hash tables and the
            // locals of outer frames are left alone.
            CurrentFrame.Locals.Clear();
            _globals.Clear();
            return;
        }

        if (command == "unset")
        {
            ExecuteUnset(args);
            return;
        }

        if (command == "inc" || command == "dec")
        {
            // The same handler serves both commands, with the step sign chosen here: +1 for inc,
            // -1 for dec.
            ExecuteIncDec(args, command == "inc" ? 1 : -1);
            return;
        }

        if (command == "regsub")
        {
            ExecuteRegsub(args);
            return;
        }

        if (command == "alias")
        {
            ExecuteAliasCommand(args);
            return;
        }

        // Arguments are expanded once here, and every later branch works only on this rendered
        // text.
        string renderedArgs = EvaluateTemplate(args);
        // Aliases are checked before the built-in switch, so a user alias named like a built-in
        // (for example "join") takes its place.
        if (HasAlias(command))
        {
            // The alias receives the rendered arguments split into whitespace-separated words.
            CallAlias(command, SplitWhitespace(renderedArgs), false);
            return;
        }

        switch (command)
        {
            case "hsave":
                ExecuteHashSave(renderedArgs);
                return;
            case "hload":
                ExecuteHashLoad(renderedArgs);
                return;
            case "write":
                ExecuteWrite(renderedArgs);
                return;
            case "writeini":
                ExecuteWriteIni(renderedArgs);
                return;
            case "remini":
                ExecuteRemIni(renderedArgs);
                return;
            case "copy":
                ExecuteCopy(renderedArgs);
                return;
            case "rename":
                ExecuteRename(renderedArgs);
                return;
            case "remove":
                ExecuteRemoveFile(renderedArgs);
                return;
            case "mkdir":
                ExecuteMkDir(renderedArgs);
                return;
            case "rmdir":
                ExecuteRmDir(renderedArgs);
                return;
            case "scriptconfirm":
                {
                    // The split is capped at four parts so the message may itself contain '|':
                    // "a|b|T|x|y" gives yes "a", no "b", title "T" and message "x|y".
                    string[] confirmParts = renderedArgs.Split('|', 4);
                    // The yes-command and the message must be non-blank; the no-command and the
                    // title may be empty.
                    if (confirmParts.Length < 4 || string.IsNullOrWhiteSpace(confirmParts[0]) || string.IsNullOrWhiteSpace(confirmParts[3]))
                    {
                        _host.Echo("*** Script /scriptconfirm usage: yes-command|no-command|title|message");
                        return;
                    }

                    // The host receives the parts in the order title, message, yes, no, together
                    // with the current script file.
                    _host.RequestConfirmation(confirmParts[2].Trim(), confirmParts[3].Trim(), confirmParts[0].Trim(), confirmParts[1].Trim(), CurrentScriptFile);
                }
                return;
            case "echo":
                {
                    string echoText = renderedArgs;
                    (string firstArg, string rest) = SplitFirstWord(renderedArgs);
                    // A leading "-a" word, in any case, is dropped and the rest is echoed; any
                    // other first word stays in the text.
                    if (firstArg.Equals("-a", StringComparison.OrdinalIgnoreCase))
                        echoText = rest;
                    _host.Echo(echoText);
                }
                return;
            case "msg":
                {
                    (string target, string message) = SplitFirstWord(renderedArgs);
                    // A target with no message text still produces a send with an empty message.
                    if (target.Length > 0)
                        _host.SendMessage(target, message);
                }
                return;
            case "notice":
                {
                    (string target, string message) = SplitFirstWord(renderedArgs);
                    if (target.Length > 0)
                        _host.SendNotice(target, message);
                }
                return;
            case "me":
                {
                    // Inside an event the action always goes to the event's channel, or to its
                    // nick if there is no channel, so "/me #other waves" sends the whole text
                    // there. Only without event context is the first word taken as the target.
                    string? channel = EventChannel ?? EventNick;
                    if (!string.IsNullOrEmpty(channel))
                    {
                        // With an event target, an empty action is not sent.
                        if (renderedArgs.Length > 0)
                            _host.SendAction(channel, renderedArgs);
                    }
                    else
                    {
                        (string target, string action) = SplitFirstWord(renderedArgs);
                        if (target.Length > 0 && action.Length > 0)
                            _host.SendAction(target, action);
                    }
                }
                return;
            case "describe":
                {
                    (string target, string action) = SplitFirstWord(renderedArgs);
                    // Unlike "me", describe always takes its target from the first word and sends
                    // nothing unless both target and action are present.
                    if (target.Length > 0 && action.Length > 0)
                        _host.SendAction(target, action);
                }
                return;
            case "join":
            case "j":
                {
                    // Splitting into at most two parts lets the second part, such as a channel
                    // key, hold the rest of the line.
                    string[] joinParts = renderedArgs.Split(' ', 2, System.StringSplitOptions.RemoveEmptyEntries);
                    // A missing second part is passed as a null key.
                    if (joinParts.Length > 0)
                        _host.Join(joinParts[0], joinParts.Length > 1 ? joinParts[1] : null);
                }
                return;
            case "leave":
            case "part":
                {
                    string[] partParts = renderedArgs.Split(' ', 2, System.StringSplitOptions.RemoveEmptyEntries);
                    // The second part, if present, is the part message and may contain spaces.
                    if (partParts.Length > 0)
                        _host.Part(partParts[0], partParts.Length > 1 ? partParts[1] : null);
                }
                return;
            case "cycle":
            case "rejoin":
            case "hop":
                {
                    (string firstArg, string rest) = SplitFirstWord(renderedArgs);
                    // The first word counts as the channel only if its first character is one of
                    // the host's channel-type prefixes; otherwise the event channel is used, or
                    // nothing if there is none.
                    string channel = firstArg.Length > 0 && _host.ChannelTypes.IndexOf(firstArg[0]) >= 0 ? firstArg : EventChannel ?? "";
                    string reason = rest;
                    // With no explicit channel and no event channel, nothing is parted or joined.
                    if (channel.Length == 0)
                        break;
                    // When the channel came from the event because the first word was not a
                    // channel, that word belongs to the reason. For example, in "#c" the args "brb
                    // soon" give reason "brb soon" and not just "soon".
                    if (channel == EventChannel && firstArg.Length > 0 && firstArg != channel)
                        reason = renderedArgs;
                    // The part and the rejoin are sent one after the other; the rejoin passes no
                    // key.
                    _host.Part(channel, string.IsNullOrWhiteSpace(reason) ? null : reason);
                    _host.Join(channel, null);
                }
                return;
            case "kick":
                {
                    // The split is capped at three so the kick reason keeps its spaces; both
                    // channel and nick are required.
                    string[] kickParts = renderedArgs.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                    if (kickParts.Length < 2)
                        break;
                    _host.Kick(kickParts[0], kickParts[1], kickParts.Length > 2 ? kickParts[2] : null);
                }
                return;
            case "mode":
                {
                    (string target, string modeText) = SplitFirstWord(renderedArgs);
                    if (target.Length > 0)
                        _host.SetMode(target, modeText);
                }
                return;
            case "nick":
                if (renderedArgs.Trim().Length > 0)
                    _host.SetNick(renderedArgs.Trim());
                return;
            case "topic":
                {
                    (string target, string topic) = SplitFirstWord(renderedArgs);
                    if (target.Length > 0)
                        _host.SetTopic(target, topic);
                }
                return;
            case "hmake":
                {
                    (string first, string rest) = SplitFirstWord(renderedArgs);
                    // A flag word starting with '-' is skipped and the table name is the next
                    // word. Any further words, such as a size, are ignored, and an existing table
                    // is reused.
                    string table = first.StartsWith('-') ? SplitFirstWord(rest).Item1 : first;
                    if (table.Length > 0)
                        GetOrCreateHashTable(table);
                }
                return;
            case "hfree":
                {
                    (string first, string rest) = SplitFirstWord(renderedArgs);
                    // The -w form, detected by any flag word containing 'w', removes every table
                    // whose name matches the pattern through LikePattern.
                    bool byPattern = first.StartsWith('-') && first.Contains('w', StringComparison.OrdinalIgnoreCase);
                    // After a flag word the whole remainder, trimmed, is the table name or
                    // pattern, not just its first word.
                    string table = first.StartsWith('-') ? rest.Trim() : renderedArgs.Trim();
                    if (table.Length == 0)
                        break;
                    if (byPattern)
                    {
                        // The matching names are copied to a list first because removing from the
                        // dictionary while enumerating its keys would throw.
                        foreach (string name in _hashTables.Keys.Where(name => LikePattern(name, table)).ToList())
                            _hashTables.Remove(name);
                    }
                    else
                    {
                        _hashTables.Remove(table);
                    }
                }
                return;
            case "hadd":
                {
                    (string first, string rest) = SplitFirstWord(renderedArgs);
                    string table;
                    string payload;
                    // Flags are accepted but not otherwise used; their only effect is that the
                    // table name is taken from the following word.
                    if (first.StartsWith('-'))
                    {
                        (table, payload) = SplitFirstWord(rest);
                    }
                    else
                    {
                        table = first;
                        payload = rest;
                    }
                    (string key, string value) = SplitFirstWord(payload);
                    if (table.Length == 0 || key.Length == 0)
                        break;
                    // A missing table is created before the value is stored.
                    SetHashValue(GetOrCreateHashTable(table), key, value);
                }
                return;
            case "hdel":
                {
                    (string first, string rest) = SplitFirstWord(renderedArgs);
                    // As with hfree, a flag word containing 'w' switches to pattern deletion, here
                    // over the item names.
                    bool byPattern = first.StartsWith('-') && first.Contains('w', StringComparison.OrdinalIgnoreCase);
                    string table;
                    string item;
                    if (first.StartsWith('-'))
                    {
                        (table, item) = SplitFirstWord(rest);
                    }
                    else
                    {
                        table = first;
                        item = rest;
                    }
                    // The item is trimmed, and a table that does not exist is not created; the
                    // command then does nothing.
                    item = item.Trim();
                    if (table.Length == 0 || item.Length == 0 || !_hashTables.TryGetValue(table, out Dictionary<string, string>? data))
                        break;
                    if (byPattern)
                    {
                        // The matching keys are copied to a list before removal for the same
                        // enumeration reason as in hfree.
                        foreach (string name in data.Keys.Where(name => LikePattern(name, item)).ToList())
                            data.Remove(name);
                    }
                    else
                    {
                        data.Remove(item);
                    }
                }
                return;
            case "hinc":
            case "hdec":
                {
                    (string first, string rest) = SplitFirstWord(renderedArgs);
                    string table;
                    string payload;
                    if (first.StartsWith('-'))
                    {
                        (table, payload) = SplitFirstWord(rest);
                    }
                    else
                    {
                        table = first;
                        payload = rest;
                    }
                    (string key, string amountText) = SplitFirstWord(payload);
                    if (table.Length == 0 || key.Length == 0)
                        break;
                    // Unlike hdel, hinc and hdec create the table if it is missing.
                    Dictionary<string, string> data = GetOrCreateHashTable(table);
                    // A missing key reads as "0". A stored value that is not a number in
                    // invariant-culture float syntax leaves current at 0, because TryParse sets it
                    // to 0 on failure.
                    double.TryParse(data.GetValueOrDefault(key, "0"), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double current);
                    // The step defaults to 1 and stays 1 when the given amount does not parse. For
                    // example, with stored "5", "hdec t k 2" stores FormatNumber(3).
                    double amount = 1;
                    if (amountText.Length > 0 && double.TryParse(amountText, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double parsedAmount))
                        amount = parsedAmount;
                    if (command == "hdec")
                        amount = -amount;
                    SetHashValue(data, key, FormatNumber(current + amount));
                }
                return;
            case "ialmark":
                {
                    (string first, string rest) = SplitFirstWord(renderedArgs);
                    string flags = "";
                    string nick = first;
                    string reason = rest;
                    if (first.StartsWith('-'))
                    {
                        // Flags are the letters after '-', lowercased: 'n' means an identity word
                        // follows the nick, 'r' removes marks, and 'w' asks for permanent removal.
                        flags = first[1..].ToLowerInvariant();
                        (nick, reason) = SplitFirstWord(rest);
                    }
                    if (string.IsNullOrWhiteSpace(nick))
                        break;
                    bool hasNick = flags.Contains('n');
                    bool remove = flags.Contains('r');
                    // Permanent removal needs all three of 'w', 'n' and 'r'; for instance "-wr
                    // bob" removes non-permanently from the "default" identity.
                    bool permanent = flags.Contains('w') && hasNick && remove;
                    string identity = "default";
                    string markReason = reason;
                    // With 'n', the word after the nick is the identity and the rest is the
                    // reason: "-n bob ident away" marks bob under "ident" with reason "away".
                    // Without 'n', the identity is "default" and all the remaining text is the
                    // reason.
                    if (hasNick)
                    {
                        (identity, markReason) = SplitFirstWord(reason);
                        // An 'n' flag with no identity word does nothing.
                        if (string.IsNullOrWhiteSpace(identity))
                            break;
                    }
                    if (remove)
                        _host.RemoveIalMarks(nick, identity, permanent);
                    else
                        _host.SetIalMark(nick, identity, markReason);
                }
                return;
            case "voice":
            case "dehalfop":
            case "halfop":
            case "deop":
            case "op":
            case "devoice":
                {
                    // Empty entries are removed, so nickParts[0] below always has at least one
                    // character to test.
                    string[] nickParts = renderedArgs.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (nickParts.Length == 0)
                        break;
                    int offset = 0;
                    string channel = EventChannel ?? "";
                    // A first word starting with a channel-type prefix is the channel; otherwise
                    // the event channel is used and every word is a nick.
                    if (_host.ChannelTypes.IndexOf(nickParts[0][0]) >= 0)
                    {
                        channel = nickParts[0];
                        offset = 1;
                    }
                    // Nothing is sent without a channel or without at least one nick after it.
                    if (channel.Length == 0 || offset >= nickParts.Length)
                        break;
                    bool plus = command is "op" or "voice" or "halfop";
                    // The mode letter is 'o' for op and deop, 'v' for voice and devoice, and 'h'
                    // for the halfop pair.
                    char mode = command is "op" or "deop" ? 'o' : command is "voice" or "devoice" ? 'v' : 'h';
                    string[] targets = nickParts.Skip(offset).ToArray();
                    char sign = plus ? '+' : '-';
                    // Nicks are sent in groups of at most four per MODE line: six nicks with op
                    // give "+oooo a b c d" and then "+oo e f".
                    for (int start = 0; start < targets.Length; start += 4)
                    {
                        string[] batch = targets.Skip(start).Take(4).ToArray();
                        _host.SetMode(channel, $"{sign}{new string(mode, batch.Length)} {string.Join(' ', batch)}");
                    }
                }
                return;
            case "umode":
                // The MODE line is built with the host's current nick as its target; with no
                // arguments it only queries the user modes.
                _host.SendRaw(renderedArgs.Trim().Length > 0 ? $"MODE {_host.CurrentNick} {renderedArgs.Trim()}" : $"MODE {_host.CurrentNick}");
                return;
            case "identify":
                // This branch and the service shortcuts below send a PRIVMSG to a fixed service
                // nick, and only when the trimmed argument text is not empty.
                if (renderedArgs.Trim().Length > 0)
                    _host.SendRaw($"PRIVMSG NickServ :IDENTIFY {renderedArgs.Trim()}");
                return;
            case "nickserv":
            case "ns":
                if (renderedArgs.Trim().Length > 0)
                    _host.SendRaw($"PRIVMSG NickServ :{renderedArgs.Trim()}");
                return;
            case "chanserv":
            case "cs":
                if (renderedArgs.Trim().Length > 0)
                    _host.SendRaw($"PRIVMSG ChanServ :{renderedArgs.Trim()}");
                return;
            case "memoserv":
            case "ms":
                if (renderedArgs.Trim().Length > 0)
                    _host.SendRaw($"PRIVMSG MemoServ :{renderedArgs.Trim()}");
                return;
            case "hostserv":
            case "hs":
                if (renderedArgs.Trim().Length > 0)
                    _host.SendRaw($"PRIVMSG HostServ :{renderedArgs.Trim()}");
                return;
            case "botserv":
            case "bs":
                if (renderedArgs.Trim().Length > 0)
                    _host.SendRaw($"PRIVMSG BotServ :{renderedArgs.Trim()}");
                return;
            case "operserv":
            case "os":
                if (renderedArgs.Trim().Length > 0)
                    _host.SendRaw($"PRIVMSG OperServ :{renderedArgs.Trim()}");
                return;
            case "oper":
                // This operator command and the following ones pass the trimmed arguments
                // verbatim, so their syntax is left to the server.
                if (renderedArgs.Trim().Length > 0)
                    _host.SendRaw($"OPER {renderedArgs.Trim()}");
                return;
            case "kill":
                {
                    (string target, string reason) = SplitFirstWord(renderedArgs);
                    if (target.Length > 0)
                        _host.SendRaw(reason.Length > 0 ? $"KILL {target} :{reason}" : $"KILL {target}");
                }
                return;
            case "kline":
                if (renderedArgs.Trim().Length > 0)
                    _host.SendRaw($"KLINE {renderedArgs.Trim()}");
                return;
            case "gline":
                if (renderedArgs.Trim().Length > 0)
                    _host.SendRaw($"GLINE {renderedArgs.Trim()}");
                return;
            case "rehash":
                _host.SendRaw(renderedArgs.Trim().Length > 0 ? $"REHASH {renderedArgs.Trim()}" : "REHASH");
                return;
            case "wc":
            case "wallchops":
                {
                    (string first, string rest) = SplitFirstWord(renderedArgs);
                    // The first word counts as the channel only if it starts with a channel-type
                    // prefix; otherwise the whole text is the message and the event channel is the
                    // target.
                    bool channelFirst = first.Length > 0 && _host.ChannelTypes.IndexOf(first[0]) >= 0;
                    string channel = channelFirst ? first : EventChannel ?? "";
                    string text = channelFirst ? rest : renderedArgs;
                    if (channel.Length > 0 && text.Length > 0)
                        _host.SendMessage($"@{channel}", text);
                }
                return;
            case "motd":
                // These query commands are sent bare when there are no arguments, and with the
                // trimmed arguments otherwise.
                _host.SendRaw(renderedArgs.Trim().Length > 0 ? $"MOTD {renderedArgs.Trim()}" : "MOTD");
                return;
            case "admin":
                _host.SendRaw(renderedArgs.Trim().Length > 0 ? $"ADMIN {renderedArgs.Trim()}" : "ADMIN");
                return;
            case "links":
                _host.SendRaw(renderedArgs.Trim().Length > 0 ? $"LINKS {renderedArgs.Trim()}" : "LINKS");
                return;
            case "stats":
                _host.SendRaw(renderedArgs.Trim().Length > 0 ? $"STATS {renderedArgs.Trim()}" : "STATS");
                return;
            case "lusers":
                _host.SendRaw(renderedArgs.Trim().Length > 0 ? $"LUSERS {renderedArgs.Trim()}" : "LUSERS");
                return;
            case "ping":
                if (renderedArgs.Trim().Length > 0)
                    _host.SendRaw($"PRIVMSG {renderedArgs.Trim()} :\u0001PING {DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}\u0001");
                return;
            case "time":
                if (renderedArgs.Trim().Length > 0)
                    _host.SendRaw($"PRIVMSG {renderedArgs.Trim()} :\u0001TIME\u0001");
                return;
            case "version":
                if (renderedArgs.Trim().Length > 0)
                    _host.SendRaw($"PRIVMSG {renderedArgs.Trim()} :\u0001VERSION\u0001");
                return;
            case "knock":
                {
                    (string target, string message) = SplitFirstWord(renderedArgs);
                    if (target.Length > 0)
                        _host.SendRaw(message.Length > 0 ? $"KNOCK {target} :{message}" : $"KNOCK {target}");
                }
                return;
            case "wallops":
                // The text is neither trimmed nor split and is placed after a colon so that spaces
                // survive.
                if (renderedArgs.Length > 0)
                    _host.SendRaw($"WALLOPS :{renderedArgs}");
                return;
            case "quote":
            case "raw":
                // Raw sends the rendered text exactly, even when it is empty.
                _host.SendRaw(renderedArgs);
                return;
            case "say":
                {
                    // Say has no explicit target; outside an event with a channel or nick it sends
                    // nothing.
                    string? target = EventChannel ?? EventNick;
                    if (!string.IsNullOrEmpty(target))
                        _host.SendMessage(target, renderedArgs);
                }
                return;
            case "ban":
                {
                    string[] pair = renderedArgs.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    // Both a channel and a mask are needed; the first word is not checked for a
                    // channel prefix.
                    if (pair.Length == 2)
                        _host.SetMode(pair[0], $"+b {pair[1]}");
                }
                return;
            case "unban":
                {
                    string[] pair = renderedArgs.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    if (pair.Length == 2)
                        _host.SetMode(pair[0], $"-b {pair[1]}");
                }
                return;
            case "invite":
                {
                    string[] inviteParts = renderedArgs.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    // Both words are required and are passed in the order given.
                    if (inviteParts.Length == 2)
                        _host.SendRaw($"INVITE {inviteParts[0]} {inviteParts[1]}");
                }
                return;
            case "whois":
                if (renderedArgs.Trim().Length > 0)
                    _host.SendRaw($"WHOIS {renderedArgs.Trim()}");
                return;
            case "who":
                if (renderedArgs.Trim().Length > 0)
                    _host.SendRaw($"WHO {renderedArgs.Trim()}");
                return;
            case "list":
                _host.SendRaw(renderedArgs.Trim().Length > 0 ? $"LIST {renderedArgs.Trim()}" : "LIST");
                return;
            case "quit":
                // The quit message follows a colon so that it may contain spaces.
                _host.SendRaw(renderedArgs.Trim().Length > 0 ? $"QUIT :{renderedArgs.Trim()}" : "QUIT");
                return;
            case "ctcp":
                {
                    (string target, string ctcp) = SplitFirstWord(renderedArgs);
                    if (target.Length > 0 && ctcp.Length > 0)
                        _host.SendRaw($"PRIVMSG {target} :\u0001{ctcp}\u0001");
                }
                return;
            case "omsg":
                {
                    (string target, string message) = SplitFirstWord(renderedArgs);
                    if (target.Length > 0)
                        _host.SendMessage($"@{target}", message);
                }
                return;
            case "onotice":
                {
                    (string target, string message) = SplitFirstWord(renderedArgs);
                    if (target.Length > 0)
                        _host.SendNotice($"@{target}", message);
                }
                return;
            case "notify":
                if (renderedArgs.Trim().Length > 0)
                    _host.AddNotify(renderedArgs.Trim());
                return;
            case "unnotify":
                if (renderedArgs.Trim().Length > 0)
                    _host.RemoveNotify(renderedArgs.Trim());
                return;
            case "ignore":
                if (renderedArgs.Trim().Length > 0)
                    _host.AddIgnore(renderedArgs.Trim());
                return;
            case "unignore":
                if (renderedArgs.Trim().Length > 0)
                    _host.RemoveIgnore(renderedArgs.Trim());
                return;
            case "away":
                // Away is forwarded even with an empty message; what the host does with an empty
                // string is up to the host.
                _host.GoAway(renderedArgs.Trim());
                return;
            case "back":
                _host.ComeBack();
                return;
            case "amsg":
                // The same text goes to each channel reported by the host; empty text sends
                // nothing.
                if (renderedArgs.Length > 0)
                    foreach (string channel in _host.GetJoinedChannels())
                        _host.SendMessage(channel, renderedArgs);
                return;
            case "ame":
                if (renderedArgs.Length > 0)
                    foreach (string channel in _host.GetJoinedChannels())
                        _host.SendAction(channel, renderedArgs);
                return;
            case "partall":
                {
                    // An empty reason is passed as null for every channel.
                    string reason = renderedArgs.Trim();
                    foreach (string channel in _host.GetJoinedChannels())
                        _host.Part(channel, reason.Length == 0 ? null : reason);
                }
                return;
            case "beep":
                _host.Beep();
                return;
            case "sound":
            case "play":
                if (renderedArgs.Trim().Length > 0)
                    _host.PlaySound(ResolveScriptReadPath(renderedArgs.Trim()));
                return;
            case "query":
                {
                    (string target, string message) = SplitFirstWord(renderedArgs);
                    if (target.Length > 0)
                    {
                        _host.OpenQuery(target);
                        if (message.Length > 0)
                            _host.SendMessage(target, message);
                    }
                }
                return;
            case "closemsg":
                if (renderedArgs.Trim().Length > 0)
                    _host.CloseQuery(renderedArgs.Trim());
                return;
            case "clear":
                _host.ClearCurrentWindow();
                return;
            case "timestamp":
                // Timestamps are turned off only by the word "off" in any case; any other
                // argument, including none, turns them on.
                _host.SetTimestampsEnabled(!string.Equals(renderedArgs.Trim(), "off", StringComparison.OrdinalIgnoreCase));
                return;
            case "titlebar":
                {
                    string theme = renderedArgs.Trim();
                    // An empty argument or "-r" passes null to the host in place of a theme.
                    _host.SetTitleBar(theme.Length == 0 || theme == "-r" ? null : theme);
                }
                return;
            case "whowas":
                if (renderedArgs.Trim().Length > 0)
                    _host.SendRaw($"WHOWAS {renderedArgs.Trim()}");
                return;
            case "names":
                if (renderedArgs.Trim().Length > 0)
                    _host.SendRaw($"NAMES {renderedArgs.Trim()}");
                return;
            case "tokenize":
                {
                    (string charText, string text) = SplitFirstWord(renderedArgs);
                    // The first word is a character code, and the rest is split on that character.
                    // For example, "44 a,b,,c" splits on ',' into "a", "b", "", "c", keeping the
                    // empty field.
                    if (int.TryParse(charText, out int code))
                    {
                        List<string> tokens = text.Length == 0 ? [] : text.Split((char)code).ToList();
                        // The current frame's argument list is replaced in place; empty text
                        // clears it, while an unparsable code leaves it unchanged.
                        CurrentFrame.Args.Clear();
                        CurrentFrame.Args.AddRange(tokens);
                    }
                }
                return;
            case "noop":
                return;
            default:
                // Any unrecognised command is sent as a raw line with its word in upper case: "foo
                // bar" becomes "FOO bar". TrimEnd drops the trailing space when there are no
                // arguments.
                _host.SendRaw((command.ToUpperInvariant() + " " + renderedArgs).TrimEnd());
                return;
        }
    }
}
