/*
 * Evaluates script identifiers for timers, channel nicks, loaded script files, user addresses and
 * ban masks, the internal address list and its marks, joined and common channels, plus clock,
 * UTF-8 byte and line-intersection helpers. Most evaluators read positional arguments from a list
 * and ask the _host object for live state. They pick an entry by a 1-based index, where 0 yields
 * the count, or by a case-insensitive name. A trailing property argument, when present, selects
 * which field of the chosen entry is returned. Missing, malformed or out-of-range input generally
 * yields an empty string. MaskAddress and ApplyIalProperty both split addresses into
 * nick!user@host.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TorreTia.Scripting;

public sealed partial class Interpreter
{
    /// <summary>
    /// Arguments are a selector and, when more than one argument is given, a property taken from
    /// the last argument, so any middle arguments are ignored. With no arguments or a selector of
    /// "0" the result is the timer count. A numeric selector is a 1-based position in the host's
    /// timer list; anything else matches a timer name case-insensitively.
    /// </summary>
    private string EvalTimer(List<string> args)
    {
        IReadOnlyList<ScriptTimerInfo> timers = _host.GetTimers();
        if (args.Count == 0)
            return timers.Count.ToString(CultureInfo.InvariantCulture);

        var selector = args[0];
        string property = args.Count > 1 ? args[^1].ToLowerInvariant() : "";
        if (selector == "0")
            return timers.Count.ToString(CultureInfo.InvariantCulture);

        ScriptTimerInfo? timer = null;

        // A selector such as "00" or "-1" parses as a number but falls outside 1..Count, so it
        // finds no timer and yields "" rather than the count.
        if (int.TryParse(selector, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
        {
            if (index >= 1 && index <= timers.Count)
                timer = timers[index - 1];
        }
        else
        {
            timer = timers.FirstOrDefault(t =>
                t.Name.Equals(selector, StringComparison.OrdinalIgnoreCase));
        }

        if (timer is null)
            return "";

        // For example, args ["2","secs"] return the second timer's seconds until its next run,
        // falling back to its interval when that is unknown, with at most three decimals (2.5
        // gives "2.5"). An unknown or absent property returns the name.
        return property switch
        {
            "name" => timer.Name,
            "com" or "command" => timer.Command,
            "secs" => (timer.SecondsUntilNextRun ?? timer.IntervalSeconds)
                        .ToString("0.###", CultureInfo.InvariantCulture),
            "delay" => timer.IntervalSeconds.ToString("0.###", CultureInfo.InvariantCulture),
            "reps" => timer.RepetitionsRemaining.ToString(CultureInfo.InvariantCulture),
            "pause" or "paused" => timer.IsPaused ? "1" : "0",
            "status" => timer.IsPaused ? "paused" : "running",
            "runs" or "ticks" => timer.ExecutionCount.ToString(CultureInfo.InvariantCulture),
            "errors" => timer.ErrorCount.ToString(CultureInfo.InvariantCulture),
            "last" => timer.LastRunUtc?.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture) ?? "",
            _ => timer.Name
        };
    }

    /// <summary>
    /// Accepts either channel,index[,sortType[,sortBy]], where the first argument starts with one
    /// of the host's channel-type characters, or index[,channel], where a missing channel falls
    /// back to the event's channel. Index 0 returns the nick count. A trailing pnick or idle is
    /// stripped first and applied to the nick found.
    /// </summary>
    private string EvalNick(List<string> args)
    {
        if (args.Count == 0)
            return EventNick ?? "";

        // $nick may end with a property (pnick/idle)
        string? wildProperty = null;
        if (args.Count > 0 &&
            (args[^1].Equals("pnick", StringComparison.OrdinalIgnoreCase) ||
             args[^1].Equals("idle", StringComparison.OrdinalIgnoreCase)))
        {
            wildProperty = args[^1].ToLowerInvariant();
            // Take and ToList build a new list, so the caller's argument list is left unchanged.
            // If "pnick" or "idle" was the only argument, the list becomes empty and the call
            // returns "".
            args = args.Take(args.Count - 1).ToList();
        }

        string channel;
        int index;
        string sortType = "", sortBy = "";

        // Sort arguments are only read in the channel-first form; in the index-first form they
        // stay empty when passed to GetChannelNicks.
        if (args.Count >= 2 &&
            _host.ChannelTypes.Contains(args[0].FirstOrDefault()) &&
            int.TryParse(args[1], out index))
        {
            channel = args[0];
            sortType = args.Count > 2 ? args[2] : "";
            sortBy = args.Count > 3 ? args[3] : "";
        }
        else if (args.Count > 0 && int.TryParse(args[0], out index))
        {
            channel = args.Count > 1 ? args[1] : (EventChannel ?? "");
        }
        else
        {
            return "";
        }

        if (string.IsNullOrWhiteSpace(channel))
            return "";

        IReadOnlyList<string> nicks = _host.GetChannelNicks(channel, sortType, sortBy);
        if (index == 0)
            return nicks.Count.ToString(CultureInfo.InvariantCulture);

        // An index beyond the list gives "", and no property lookup is made for it.
        string nick = index >= 1 && index <= nicks.Count ? nicks[index - 1] : "";
        if (nick.Length == 0 || wildProperty is null)
            return nick;

        return wildProperty switch
        {
            "pnick" => _host.GetChannelPrefixedNick(channel, nick),
            "idle" => _host.GetChannelNickIdleSeconds(channel, nick).ToString(CultureInfo.InvariantCulture),
            _ => nick
        };
    }

    private string EvalScriptDir()
    {
        if (string.IsNullOrWhiteSpace(CurrentScriptFile))
            return "";

        // The directory is always returned with a trailing directory separator.
        string? directory = Path.GetDirectoryName(CurrentScriptFile);
        // GetDirectoryName yields null or empty for a root or a bare file name, and that is
        // reported as "".
        if (string.IsNullOrWhiteSpace(directory))
            return "";

        return EnsureTrailingSeparator(directory);
    }

    /// <summary>
    /// Trims surrounding whitespace and appends the platform separator unless the path already ends
    /// with the primary or the alternate separator; on Windows "C:\scripts" becomes "C:\scripts\"
    /// while "C:/scripts/" is kept.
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

    private string EvalScript(List<string> args)
    {
        // With no selector: the file name of the currently executing script ("" when none).
        // With a selector: a 1-based index into LoadedScriptFiles (0 = count), or a match against
        // either the full stored path or its file name.
        if (args.Count == 0)
            return !string.IsNullOrWhiteSpace(CurrentScriptFile) ? Path.GetFileName(CurrentScriptFile) : "";

        string selector = args[0].Trim();
        IReadOnlyList<string> files = LoadedScriptFiles;
        // The selector is parsed with the current culture's integer rules; a non-numeric selector
        // falls through to the name match.
        if (int.TryParse(selector, out int index))
        {
            if (index == 0)
                return files.Count.ToString(CultureInfo.InvariantCulture);
            return index >= 1 && index <= files.Count ? Path.GetFileName(files[index - 1]) : "";
        }

        string? match = files.FirstOrDefault(f =>
            string.Equals(f, selector, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Path.GetFileName(f), selector, StringComparison.OrdinalIgnoreCase));

        // The result is only the file name, even when the selector matched the full stored path.
        return match is null ? "" : Path.GetFileName(match);
    }

    private string EvalAddress(List<string> args)
    {
        // An empty first argument falls back to the event's nick. Because args is then non-empty,
        // the stored address is used rather than the event's user@host.
        string nick = args.Count > 0 && args[0].Length > 0 ? args[0] : (EventNick ?? "");

        // With no arguments, the in-progress event's own user@host is preferred over the
        // stored value.
        string? address = (args.Count == 0 && !string.IsNullOrWhiteSpace(EventUserHost))
            ? EventUserHost
            : _host.GetAddress(nick);
        if (string.IsNullOrWhiteSpace(address))
            return "";

        // Optional second argument: a mask type (0–19) — build the full nick!user@host mask.
        return args.Count >= 2 && int.TryParse(args[1], out int type)
            ? MaskAddress($"{nick}!{address}", type)
            : address;
    }

    /// <summary>
    /// Only during a BAN or UNBAN event, returns the nick part before the first '!' of the ban
    /// mask, so bob!*@* gives bob. A mask with no '!', one starting with '!', or a nick part
    /// holding * or ? gives "".
    /// </summary>
    private string EvalBanNick()
    {
        if (EventType is null ||
            (!EventType.Equals("BAN", StringComparison.OrdinalIgnoreCase) &&
             !EventType.Equals("UNBAN", StringComparison.OrdinalIgnoreCase)))
            return "";

        string mask = EventBanMask ?? "";
        int bang = mask.IndexOf('!');
        if (bang <= 0)
            return "";

        string nick = mask[..bang];
        return nick.IndexOfAny(['*', '?']) < 0 ? nick : "";
    }

    private string EvalFullAddress()
    {
        if (string.IsNullOrWhiteSpace(EventNick))
            return "";

        // nick!user@host — the in-progress event's own user@host when there is one, the
        // stored address otherwise.
        string? address = !string.IsNullOrWhiteSpace(EventUserHost)
            ? EventUserHost
            : _host.GetAddress(EventNick);

        return string.IsNullOrWhiteSpace(address) ? "" : $"{EventNick}!{address}";
    }

    private string EvalEventSite()
    {
        string? address = !string.IsNullOrWhiteSpace(EventUserHost)
            ? EventUserHost
            : !string.IsNullOrWhiteSpace(EventNick)
                ? _host.GetAddress(EventNick)
                : null;
        if (string.IsNullOrWhiteSpace(address))
            return "";

        // The site is everything after the last '@'; an address without '@' or ending in '@' is
        // returned whole.
        int at = address.LastIndexOf('@');
        return at >= 0 && at + 1 < address.Length ? address[(at + 1)..] : address;
    }

    private string EvalEventWildSite()
    {
        // Builds a site-wide mask, so host.net becomes *!*@host.net; no site gives "".
        string site = EvalEventSite();
        return site.Length > 0 ? "*!*@" + site : "";
    }

    private static string EvalMask(List<string> args)
    {
        if (args.Count == 0 || string.IsNullOrWhiteSpace(args[0]))
            return "";

        // A missing or non-numeric type falls back to type 0.
        int type = args.Count > 1 && int.TryParse(args[1], out int parsed) ? parsed : 0;
        return MaskAddress(args[0], type);
    }

    // Mask types 10–19 give the same masks as 0–9 but with digits replaced by ?.
    private static string MaskAddress(string address, int type)
    {
        // Accepts nick!user@host or user@host, in which case the nick becomes *. Types outside
        // 0–19 give "".
        if (type < 0 || type > 19)
            return "";

        int bang = address.IndexOf('!');
        // The last '@' splits user from host, while the first '!' ends the nick. A '!' after that
        // '@' makes userStart exceed at, so the input is rejected; an empty host is rejected too.
        int at = address.LastIndexOf('@');
        if (at < 0) return "";

        string nick = bang >= 0 ? address[..bang] : "*";
        int userStart = bang >= 0 ? bang + 1 : 0;
        if (userStart > at) return "";

        string user = address[userStart..at];
        string host = at + 1 < address.Length ? address[(at + 1)..] : "";
        if (host.Length == 0) return "";

        bool digits = type >= 10;
        if (digits) type -= 10;

        // Types 3, 4, 8 and 9 replace the first host label with * via WildHost. Types 0–4 use *
        // for the nick and 5–9 keep it. Within each group the user is kept, prefixed with *, or
        // replaced by *.
        bool wildHost = type is 3 or 4 or 8 or 9;
        string hostStr = wildHost ? WildHost(host) : host;
        string MaskUser(bool wildcard) => wildcard ? "*" + user : user;

        string result = type switch
        {
            0 => $"*!{user}@{hostStr}",
            1 => $"*!*{user}@{hostStr}",
            2 => $"*!*@{hostStr}",
            3 => $"*!{MaskUser(true)}@{hostStr}",
            4 => $"*!*@{hostStr}",
            5 => $"{nick}!{user}@{hostStr}",
            6 => $"{nick}!*{user}@{hostStr}",
            7 => $"{nick}!*@{hostStr}",
            8 => $"{nick}!{MaskUser(true)}@{hostStr}",
            9 => $"{nick}!*@{hostStr}",
            _ => ""
        };
        if (!digits)
            return result;

        // For types 10–19 every decimal digit anywhere in the built mask, nick included, becomes
        // ?, so type 10 on the example gives *!~me@a?.host.net.
        var output = new StringBuilder(result.Length);
        foreach (char c in result)
            output.Append(char.IsDigit(c) ? '?' : c);
        return output.ToString();

        // replaces the host's first label with a wildcard (*.rest.of.host)
        static string WildHost(string value)
        {
            // a1.host.net becomes *.host.net; a host with no dot, or only a trailing dot, becomes
            // just *.
            int dot = value.IndexOf('.');
            return dot >= 0 && dot + 1 < value.Length ? "*." + value[(dot + 1)..] : "*";
        }
    }

    private string EvalIal(List<string> args)
    {
        // With no arguments the result is "1". Otherwise the arguments are pattern, index (default
        // 1, 0 = match count) and property, and GetKnownAddresses is called with a null channel.
        if (args.Count == 0)
            return "1";

        string? property = args.Count > 2 ? args[2].ToLowerInvariant() : null;

        List<string> matches = MatchKnownAddresses(_host.GetKnownAddresses(null), args[0]);

        int index = args.Count > 1 && int.TryParse(args[1], out int parsed) ? parsed : 1;
        if (index == 0)
            return matches.Count.ToString(CultureInfo.InvariantCulture);
        if (index < 1 || index > matches.Count)
            return "";

        return ApplyIalProperty(matches[index - 1], property, null);
    }

    private string EvalIalChan(List<string> args)
    {
        // Arguments are pattern, channel, index (default 1, 0 = match count) and property; a
        // missing or blank channel gives "". The channel scopes both the address list and any
        // metadata lookup.
        if (args.Count < 2 || string.IsNullOrWhiteSpace(args[1]))
            return "";

        string? property = args.Count > 3 ? args[3].ToLowerInvariant() : null;
        List<string> matches = MatchKnownAddresses(_host.GetKnownAddresses(args[1]), args[0]);

        int index = args.Count > 2 && int.TryParse(args[2], out int parsed) ? parsed : 1;
        if (index == 0)
            return matches.Count.ToString(CultureInfo.InvariantCulture);
        if (index < 1 || index > matches.Count)
            return "";

        string address = matches[index - 1];
        if (property == "pnick")
        {
            // pnick is answered here because it needs the channel. The nick is the text before
            // '!', or the whole entry when there is no '!' or the entry starts with one.
            int bang = address.IndexOf('!');
            string nickPart = bang > 0 ? address[..bang] : address;
            return _host.GetChannelPrefixedNick(args[1], nickPart);
        }
        return ApplyIalProperty(address, property, args[1]);
    }

    private string ApplyIalProperty(string address, string? property, string? channel)
    {
        // Without a property the full entry is returned as is. With one, the entry must split into
        // non-empty nick, user and host, else the result is "". An unrecognised property returns
        // the full entry.
        if (string.IsNullOrEmpty(property))
            return address;

        int bang = address.IndexOf('!');
        int at = address.LastIndexOf('@');
        if (bang <= 0 || at <= bang + 1 || at + 1 >= address.Length)
            return "";

        string nick = address[..bang], user = address[(bang + 1)..at], host = address[(at + 1)..];

        // away/mark/account/gecos/id come from the host's metadata, scoped to the queried
        // channel when one is given.
        return property switch
        {
            "nick" => nick,
            "user" => user,
            "host" => host,
            "addr" => user + "@" + host,
            "away" or "mark" or "account" or "gecos" or "id" =>
                _host.GetKnownAddressMetadata(nick, property, channel),
            _ => address
        };
    }

    private string EvalIalMark(List<string> args)
    {
        if (args.Count == 0 || string.IsNullOrWhiteSpace(args[0]))
            return "";

        // Arguments are nick, selector (default 1; a number or a mark name) and property; name
        // returns the mark's key and anything else returns its value.
        IReadOnlyList<KeyValuePair<string, string>> marks = _host.GetIalMarks(args[0]);
        string selector = args.Count > 1 && !string.IsNullOrWhiteSpace(args[1]) ? args[1] : "1";
        KeyValuePair<string, string>? mark = null;
        if (int.TryParse(selector, out int index))
        {
            if (index == 0)
                return marks.Count.ToString(CultureInfo.InvariantCulture);
            if (index >= 1 && index <= marks.Count)
                mark = marks[index - 1];
        }
        else
        {
            // FirstOrDefault yields a default pair with a null key when nothing matches, so that
            // case is turned back into null and reported as "".
            mark = marks.FirstOrDefault(kv => string.Equals(kv.Key, selector, StringComparison.OrdinalIgnoreCase));
            if (mark?.Key is null)
                mark = null;
        }

        if (mark is null)
            return "";

        string property = args.Count > 2 ? args[2].ToLowerInvariant() : "mark";
        return property == "name" ? mark.Value.Key : mark.Value.Value;
    }

    private List<string> MatchKnownAddresses(IReadOnlyList<string> addresses, string pattern)
    {
        pattern ??= "";
        // An empty pattern matches every address.
        if (pattern.Length == 0)
            pattern = "*";

        // An address is kept when the wildcard pattern matches either the full nick!user@host or
        // just the nick. A pattern without * or ? is also compared to the nick using the host's
        // IRC identifier equality.
        return addresses.Where(address =>
            {
                int bang = address.IndexOf('!');
                // With no '!' or a leading '!', the whole address is used as the nick.
                string nick = bang > 0 ? address[..bang] : address;
                return ScriptEngine.WildcardMatches(pattern, address) ||
                       ScriptEngine.WildcardMatches(pattern, nick) ||
                       (!pattern.Contains('*') && !pattern.Contains('?') && _host.IrcIdentifierEquals(pattern, nick));
            })
            .ToList();
    }

    /// <summary>
    /// Arguments are nick, index and status. With only the nick, the first common channel is
    /// returned; a non-numeric index gives "" and 0 gives the count.
    /// </summary>
    private string EvalComChan(List<string> args)
    {
        if (args.Count == 0 || string.IsNullOrWhiteSpace(args[0]))
            return "";

        IReadOnlyList<string> common = _host.GetCommonChannels(args[0]);
        if (args.Count < 2)
            return common.Count > 0 ? common[0] : "";
        if (!int.TryParse(args[1], out int index))
            return "";
        if (index == 0)
            return common.Count.ToString(CultureInfo.InvariantCulture);

        string channel = index >= 1 && index <= common.Count ? common[index - 1] : "";
        if (channel.Length == 0) return "";
        if (args.Count < 3) return channel;

        // op, help and voice answer 1 or 0 from HasOwnChannelStatus for the selected channel; any
        // other status gives "".
        string status = args[2].ToLowerInvariant();
        return status is "op" or "help" or "voice"
            ? (_host.HasOwnChannelStatus(channel, status) ? "1" : "0")
            : "";
    }

    private string EvalChan(List<string> args)
    {
        // With no arguments, the in-progress event's channel; otherwise an index (0 = count of
        // joined channels) or a channel name, optionally followed by topic/mode/key/limit.
        if (args.Count == 0)
            return EventChannel ?? "";

        IReadOnlyList<string> joined = _host.GetJoinedChannels();
        string selector = args[0];
        string channel;
        if (int.TryParse(selector, out int index))
        {
            if (index == 0)
                return joined.Count.ToString();
            channel = index >= 1 && index <= joined.Count ? joined[index - 1] : "";
        }
        else
        {
            // A name selector returns the channel as stored in the joined list, so its casing can
            // differ from the argument; a channel not in that list gives "".
            channel = joined.FirstOrDefault(c =>
                string.Equals(c, selector, StringComparison.OrdinalIgnoreCase)) ?? "";
        }

        if (channel.Length == 0 || args.Count < 2)
            return channel;

        string property = args[1].ToLowerInvariant();
        // An unset limit gives ""; an unknown property returns the channel name.
        return property switch
        {
            "topic" => _host.GetChannelTopic(channel),
            "mode" => _host.GetChannelMode(channel),
            "key" => _host.GetChannelKey(channel),
            "limit" => _host.GetChannelLimit(channel)?.ToString(CultureInfo.InvariantCulture) ?? "",
            _ => channel
        };
    }

    // Case-sensitive wildcard match (* and ?) against the whole candidate.
    private static bool WildcardMatchesCaseSensitive(string pattern, string candidate)
    {
        // The pattern is escaped, then its escaped * and ? are turned back into .* and ., and the
        // whole is anchored at both ends; a*b? becomes ^a.*b.$.
        string regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        try
        {
            // A match that runs past 100 ms counts as no match instead of propagating the timeout.
            return Regex.IsMatch(candidate, regex, RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(100));
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    private static string EvalDate(List<string> args)
    {
        DateTimeOffset now = DateTimeOffset.Now;
        // Without a format the local date is dd/MM/yyyy in invariant culture; a non-empty first
        // argument is passed to FormatMircDateTime as the format.
        return args.Count > 0 && args[0].Length > 0
            ? FormatMircDateTime(now, args[0])
            : now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    }

    private static string EvalGmt(List<string> args)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Without a format the result is Unix seconds, which do not depend on the time zone; with
        // one, FormatMircDateTime is told to keep UTC.
        return args.Count > 0 && args[0].Length > 0
            ? FormatMircDateTime(now, args[0], forceUtc: true)
            : now.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
    }

    private static string EvalTimestamp() => FormatMircDateTime(DateTimeOffset.Now, "[HH:nn:ss]");

    private static string EvalLogstamp() =>
        FormatMircDateTime(DateTimeOffset.Now, "[dd/mm/yyyy HH:nn:ss]");

    private static string EvalUtfEncode(List<string> args)
    {
        if (args.Count == 0)
            return "";

        // Each UTF-8 byte becomes one Latin-1 character, so é (U+00E9) becomes the two characters
        // Ã© (bytes C3 A9). EvalUtfDecode reverses this.
        byte[] utf8 = Encoding.UTF8.GetBytes(args[0]);
        return Encoding.Latin1.GetString(utf8);
    }

    private static string EvalUtfDecode(List<string> args)
    {
        if (args.Count == 0)
            return "";

        // Each character up to U+00FF is taken back as one byte and the bytes are read as UTF-8,
        // so Ã© returns to é.
        byte[] bytes = Encoding.Latin1.GetBytes(args[0]);
        return Encoding.UTF8.GetString(bytes);
    }

    private static string EvalIntersect(List<string> args)
    {
        // Needs eight numbers: x1,y1,x2,y2 for the first line and x3,y3,x4,y4 for the second,
        // parsed with invariant culture. Fewer arguments or any unparsable value give "".
        if (args.Count < 8)
            return "";

        var values = new double[8];
        for (int i = 0; i < 8; i++)
        {
            if (!double.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                return "";
        }

        double x1 = values[0], y1 = values[1], x2 = values[2], y2 = values[3];
        double x3 = values[4], y3 = values[5], x4 = values[6], y4 = values[7];

        // A near-zero determinant means the lines are parallel or coincident and have no single
        // intersection, so "" is returned.
        double denominator = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
        if (Math.Abs(denominator) < 1e-12)
            return "";

        double cross1 = x1 * y2 - y1 * x2;
        double cross2 = x3 * y4 - y3 * x4;
        // Example: lines (0,0)-(2,2) and (0,2)-(2,0) give denominator -8, cross1 0 and cross2 -4,
        // so ix = (0 - 8) / -8 = 1 and likewise iy = 1.
        double ix = (cross1 * (x3 - x4) - (x1 - x2) * cross2) / denominator;
        double iy = (cross1 * (y3 - y4) - (y1 - y2) * cross2) / denominator;

        // Optional mode: "ll" (default — two infinite lines), or "lr"/"rl"/"rr" where an 'r'
        // restricts the matching line to a ray starting at its first point.
        if (args.Count > 8)
        {
            string mode = args[8].Trim().ToLowerInvariant();
            if (mode is "lr" or "rl" or "rr")
            {
                // whether the point lies on the ray from (ax, ay) through (bx, by)
                static bool OnRay(double ax, double ay, double bx, double by, double px, double py) =>
                    (px - ax) * (bx - ax) + (py - ay) * (by - ay) >= -1e-10;

                // The first mode letter governs the first line and the second letter the second
                // line; any other mode, such as ll, leaves both as infinite lines.
                bool segment1 = mode[0] == 'r';
                bool segment2 = mode[1] == 'r';
                if ((segment1 && !OnRay(x1, y1, x2, y2, ix, iy)) ||
                    (segment2 && !OnRay(x3, y3, x4, y4, ix, iy)))
                {
                    return "";
                }
            }
        }

        return FormatNumber(ix) + " " + FormatNumber(iy);
    }

    // ---- date and time ----------------------------------------------------

    private static string EvalTime(List<string> args)
    {
        // Without a format the local time is HH:mm:ss.
        DateTimeOffset now = DateTimeOffset.Now;
        return args.Count > 0 && args[0].Length > 0
            ? FormatMircDateTime(now, args[0])
            : now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    }

    private static string EvalCtime(List<string> args)
    {
        if (args.Count == 0 || string.IsNullOrWhiteSpace(args[0]))
            return DateTimeOffset.Now.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);

        // The text is tried with the current culture first, then with invariant culture; text
        // without an offset is taken as local time. Unparsable text gives "".
        if (DateTimeOffset.TryParse(args[0], CultureInfo.CurrentCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out DateTimeOffset parsed) ||
            DateTimeOffset.TryParse(args[0], CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out parsed))
            return parsed.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);

        return "";
    }

    private static string EvalAsctime(List<string> args)
    {
        // $asctime([timestamp][,format]) — with no argument, the current time.
        DateTimeOffset moment = DateTimeOffset.Now;
        string? format = null;
        if (args.Count > 0 && args[0].Length > 0)
        {
            // A numeric first argument is Unix seconds converted to local time, and a format may
            // follow it; a non-numeric first argument is itself the format.
            if (long.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long seconds))
            {
                // Seconds outside the range DateTimeOffset supports throw, and that is reported as
                // "".
                try { moment = DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime(); }
                catch (ArgumentOutOfRangeException) { return ""; }

                if (args.Count > 1)
                    format = args[1];
            }
            else
            {
                format = args[0];
            }
        }

        return FormatMircDateTime(moment, format ?? "ddd mmm dd HH:nn:ss yyyy");
    }
}
