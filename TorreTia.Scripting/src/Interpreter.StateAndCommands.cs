/*
 * Implements the interpreter's alias, variable, hash-table, timer and file commands, and holds the
 * state they act on: global variables, per-frame locals, aliases, named hash tables and the
 * details of the current event. Most Execute methods take the raw text after their command word
 * and split it with SplitFirstWord, SplitFirstArgument or SplitWhitespace. Some pass parts through
 * EvaluateTemplate before changing interpreter state, calling the IScriptHost, or touching the
 * file system. File names go through ResolveScriptReadPath or ResolveScriptWritePath first. The
 * write, INI, copy, rename, delete and directory commands catch I/O-type exceptions, so a failure
 * ends the command quietly. The INI commands share LoadIniForWrite and SaveIniForWrite, which
 * reread and rewrite the whole file on every change.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TorreTia.Scripting;

public sealed partial class Interpreter
{
    /// <summary>
    /// Global variables, keyed by name without the leading '%' and compared case-insensitively, so
    /// %Count and %count are the same variable.
    /// </summary>
    private readonly Dictionary<string, string> _globals = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AliasDef> _aliases = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a case-insensitive table name to its key/value dictionary. ExecuteHashSave only saves
    /// tables already here, while ExecuteHashLoad creates one through GetOrCreateHashTable.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _hashTables = new(StringComparer.OrdinalIgnoreCase);
    private readonly Stack<Frame> _frames = new();
    private readonly Dictionary<string, Match> _regexMatches = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Passed to the host with each timer that ExecuteTimerCommand creates.
    /// </summary>
    public string CurrentScriptFile { get; set; } = "";
    private readonly List<string> _loadedScriptFiles = [];

    /// <summary>
    /// Details of the event being handled, set by the caller. The two level properties start at 1;
    /// the others start at null or 0 until set.
    /// </summary>
    public string? EventNick { get; set; }
    public string? EventChannel { get; set; }
    public string? EventUserHost { get; set; }
    public int EventUserLevel { get; set; } = 1;
    public string? EventType { get; set; }
    public string? EventNewNick { get; set; }
    public string? EventTargetNick { get; set; }
    public string? EventBanMask { get; set; }
    public string? EventMatchedAddress { get; set; }
    public int EventMatchedLevel { get; set; } = 1;
    public int EventNumeric { get; set; }
    public string? EventRawMessage { get; set; }
    public string? EventTarget { get; set; }

    /// <summary>
    /// Stores the host that receives every Echo and timer call made below.
    /// </summary>
    public Interpreter(IScriptHost host) => _host = host;

    public void RegisterAliases(IEnumerable<AliasDef> aliases)
    {
        // A later entry replaces an earlier one with the same name, compared case-insensitively,
        // so when names repeat the last definition wins.
        foreach (var a in aliases)
            _aliases[a.Name] = a;
    }

    /// <summary>Handles the alias command: reports the count, removes (-r), queries or defines a runtime alias.</summary>
    private void ExecuteAliasCommand(string rawRest)
    {
        string rest = rawRest.Trim();
        // With no arguments, only the loaded-alias count is echoed.
        if (rest.Length == 0)
        {
            _host.Echo($"Aliases loaded: {AliasCount}");
            return;
        }

        var (a, after) = SplitFirstWord(rest);
        // The switch is matched case-insensitively. "-r" with no following name does nothing.
        if (a.Equals("-r", StringComparison.OrdinalIgnoreCase))
        {
            // -r takes the word that follows it as the alias name
            var (nameTok, _) = SplitFirstWord(after);
            if (nameTok.Length > 0)
                RemoveAlias(nameTok.TrimStart('/'));
            return;
        }

        // Leading slashes are dropped, so "/greet" and "greet" name the same alias.
        string aliasName = a.TrimStart('/');
        // A name with no body is a query: it reports whether the alias exists and defines nothing.
        if (after.Trim().Length == 0)
        {
            _host.Echo(HasAlias(aliasName) ? $"Alias {aliasName} is loaded." : $"Alias {aliasName} is not loaded.");
            return;
        }
        // The trimmed text after the name goes to DefineRuntimeAlias without template evaluation
        // here.
        DefineRuntimeAlias(aliasName, after.Trim());
    }

    /// <summary>
    /// Stores the Base64 of the UTF-8 bytes, so keys and values holding tabs or newlines cannot
    /// break the tab-separated, one-entry-per-line format. A field can never start with '#' either.
    /// </summary>
    private static string EscapeHashField(string value)
        => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));

    private static string UnescapeHashField(string value)
    {
        // Text that is not valid Base64 comes back unchanged, so hand-written plain fields still
        // load.
        try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
        catch (FormatException) { return value; }
    }

    private void ExecuteHashSave(string rest)
    {
        // Splits on spaces only. The file name is later rejoined from the remaining tokens with
        // single spaces, so a run of spaces inside a name becomes one.
        var tokens = new List<string>(SplitWhitespace(rest));
        if (tokens.Count < 2) return;

        string flags = "";
        // The optional switch token takes 'o' to allow overwriting and 'i' for the INI layout, in
        // either case; other letters are ignored. Example: "-oi scores data/scores.ini" saves
        // table "scores" as INI, replacing any existing file.
        if (tokens[0].StartsWith('-'))
        {
            flags = tokens[0];
            tokens.RemoveAt(0);
        }
        // Checked again because removing the switch may leave only a table name.
        if (tokens.Count < 2) return;

        string tableName = tokens[0];
        string fileName = ResolveScriptWritePath(string.Join(" ", tokens.Skip(1)));

        // An unknown table name writes nothing and creates no file.
        if (!_hashTables.TryGetValue(tableName, out var table))
            return;

        bool overwrite = flags.Contains('o') || flags.Contains('O');
        bool ini = flags.Contains('i') || flags.Contains('I');

        // Without -o, an existing file is left as it is.
        if (File.Exists(fileName) && !overwrite)
            return;

        // The full path is taken first, so a bare relative name still yields a directory to
        // create.
        var dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        if (ini)
        {
            using var writer = new StreamWriter(fileName, append: false, new System.Text.UTF8Encoding(false));
            writer.WriteLine("[hashtable]");
            foreach (var kv in table)
                writer.WriteLine(kv.Key.Replace("=", "_") + "=" + kv.Value.Replace("\r", "").Replace("\n", "\\n"));
        }
        else
        {
            using var writer = new StreamWriter(fileName, append: false, new System.Text.UTF8Encoding(false));
            // ExecuteHashLoad skips lines starting with '#', so this header is never read as an
            // entry.
            writer.WriteLine("# TorreTia hash table v1");
            foreach (var kv in table)
                writer.WriteLine(EscapeHashField(kv.Key) + "\t" + EscapeHashField(kv.Value));
        }
    }

    private void ExecuteHashLoad(string rest)
    {
        var tokens = new List<string>(SplitWhitespace(rest));
        if (tokens.Count < 2) return;

        string flags = "";
        if (tokens[0].StartsWith('-'))
        {
            flags = tokens[0];
            tokens.RemoveAt(0);
        }
        if (tokens.Count < 2) return;

        string tableName = tokens[0];
        // Resolved as a read path, while the save goes through ResolveScriptWritePath.
        string fileName = ResolveScriptReadPath(string.Join(" ", tokens.Skip(1)));

        // A missing file leaves any existing table untouched and creates none.
        if (!File.Exists(fileName)) return;

        bool merge = flags.Contains('m') || flags.Contains('M');
        bool ini = flags.Contains('i') || flags.Contains('I');
        // Without -m, the table is emptied before loading, so keys absent from the file disappear.
        // With -m, entries from the file are set over the existing ones.
        var table = GetOrCreateHashTable(tableName);
        if (!merge)
            table.Clear();

        if (ini)
        {
            bool inSection = false;
            foreach (var raw in File.ReadLines(fileName))
            {
                var line = raw.Trim();
                // Lines are trimmed first, so values lose surrounding whitespace. Blank lines and
                // ';' comments are skipped.
                if (line.Length == 0 || line.StartsWith(';'))
                    continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    // Only entries under a [hashtable] header, matched case-insensitively, are
                    // read. Any other header stops reading until the next [hashtable].
                    inSection = line.Equals("[hashtable]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (inSection)
                {
                    int sep = line.IndexOf('=');
                    // sep > 0 skips lines with no '=' or an empty key. Splitting at the first '='
                    // lets later '=' characters stay in the value.
                    if (sep > 0)
                        SetHashValue(table, line[..sep].Trim(), line[(sep + 1)..].Replace("\\n", "\n"));
                }
            }
        }
        else
        {
            foreach (var raw in File.ReadLines(fileName))
            {
                // Raw, untrimmed lines are used here; '#' header lines and empty lines are
                // skipped.
                if (raw.StartsWith('#') || raw.Length == 0)
                    continue;
                int sep = raw.IndexOf('\t');
                // Each line splits at its first tab. A line with no tab, or one starting with a
                // tab, is ignored.
                if (sep > 0)
                    SetHashValue(table, UnescapeHashField(raw[..sep]), UnescapeHashField(raw[(sep + 1)..]));
            }
        }
    }

    private void ExecuteTimerCommand(string rawRest, string? attachedName = null, bool silent = false)
    {
        string remaining = rawRest;
        // An attached name is evaluated first. When it is present, -p, -r and the later words are
        // never read as a name.
        string? timerName = string.IsNullOrWhiteSpace(attachedName) ? null : EvaluateTemplate(attachedName);
        // Parse leading options: -m alone is milliseconds; P/R also carry a timer name.
        bool milliseconds = false;
        string first = NextWord(ref remaining);
        // A switch token may combine letters. 'm' sets milliseconds and parsing continues. 'p',
        // checked before 'r', and 'r' end the command right after asking the host to pause or
        // resume. A lone "-" is not a switch.
        while (first.StartsWith('-') && first.Length > 1)
        {
            string o = first[1..].ToLowerInvariant();
            if (o.Contains('m'))
                milliseconds = true;
            if (o.Contains('p'))
            {
                // With no attached name, the next word, evaluated, names the timer. If no name
                // results, nothing happens.
                timerName ??= EvaluateTemplate(NextWord(ref remaining));
                if (!string.IsNullOrWhiteSpace(timerName))
                {
                    _host.PauseTimer(timerName);
                    if (!silent) _host.Echo($"*** Timer '{timerName}' pause requested.");
                }
                return;
            }
            if (o.Contains('r'))
            {
                timerName ??= EvaluateTemplate(NextWord(ref remaining));
                if (!string.IsNullOrWhiteSpace(timerName))
                {
                    _host.ResumeTimer(timerName);
                    if (!silent) _host.Echo($"*** Timer '{timerName}' resume requested.");
                }
                return;
            }
            first = NextWord(ref remaining);
        }

        // "off" as the only word, with no name, stops every script timer.
        if (timerName == null && string.Equals(first, "off", StringComparison.OrdinalIgnoreCase) && remaining.Trim().Length == 0)
        {
            _host.StopAllTimers();
            if (!silent) _host.Echo("*** All script timers stopped.");
            return;
        }

        // No numeric repetitions: the token is a timer name, or only a query/stop.
        if (timerName == null && !double.TryParse(first, out _))
        {
            // Example: for "beep 3 2.5 echo hi", "beep" does not parse as a number, so it becomes
            // the name and first moves on to "3". This check uses the current culture, unlike the
            // invariant parses below.
            timerName = EvaluateTemplate(first);
            first = NextWord(ref remaining);
        }

        if (timerName == null && string.Equals(first, "off", StringComparison.OrdinalIgnoreCase) && remaining.Trim().Length == 0)
        {
            _host.StopAllTimers();
            if (!silent) _host.Echo("*** All script timers stopped.");
            return;
        }

        // A "*" name with "off" stops all timers, even if more words follow.
        if (timerName == "*" && string.Equals(first, "off", StringComparison.OrdinalIgnoreCase))
        {
            _host.StopAllTimers();
            if (!silent) _host.Echo("*** All script timers stopped.");
            return;
        }

        // A named "off" with nothing after it stops only that timer.
        if (timerName != null && string.Equals(first, "off", StringComparison.OrdinalIgnoreCase) && remaining.Trim().Length == 0)
        {
            _host.StopTimer(timerName);
            if (!silent) _host.Echo($"*** Timer '{timerName}' stop requested.");
            return;
        }

        // A name with no further words is a status query, which produces nothing in silent mode.
        // When the host gives no next-run time, the interval is shown in its place, as in
        // "next=2.5s".
        if (timerName != null && first.Length == 0)
        {
            if (silent) return;
            var timer = _host.GetTimers().FirstOrDefault(t => t.Name.Equals(timerName, StringComparison.OrdinalIgnoreCase));
            if (timer is null)
                _host.Echo($"*** Timer '{timerName}' is not running.");
            else
                _host.Echo($"*** Timer '{timer.Name}': reps={timer.RepetitionsRemaining}, delay={timer.IntervalSeconds:0.###}s, next={timer.SecondsUntilNextRun ?? timer.IntervalSeconds:0.###}s, {(timer.IsPaused ? "paused" : "running")}.");
            return;
        }

        // Repetitions must be a non-negative integer in the invariant culture. 0 repeats until
        // stopped, as the messages below state.
        if (!int.TryParse(first, NumberStyles.Integer, CultureInfo.InvariantCulture, out int repeats) || repeats < 0)
        {
            if (!silent) _host.Echo("*** Invalid timer repetitions. Use /timerNAME repetitions interval command (0 repeats indefinitely).");
            return;
        }

        // The interval is checked before the millisecond conversion: it must be finite, positive
        // and no larger than TimeSpan.MaxValue in seconds. With -m, "500" passes and becomes 0.5
        // seconds.
        if (!double.TryParse(NextWord(ref remaining), NumberStyles.Float, CultureInfo.InvariantCulture, out double intervalSeconds)
            || !double.IsFinite(intervalSeconds) || intervalSeconds <= 0 || intervalSeconds > TimeSpan.MaxValue.TotalSeconds)
        {
            if (!silent) _host.Echo("*** Invalid timer interval. Enter a positive number of seconds (or milliseconds with -m).");
            return;
        }

        if (milliseconds)
            intervalSeconds /= 1000;

        // The command is the rest of the text as typed; it is not passed through EvaluateTemplate
        // here.
        string command = remaining;
        if (string.IsNullOrWhiteSpace(command))
        {
            if (!silent) _host.Echo("*** Timer requires a command to execute.");
            return;
        }

        // timerName may still be null here, which gives an unnamed timer. Example: "beep 3 2.5
        // echo hi" calls SetTimer("beep", 3, 2.5, "echo hi", CurrentScriptFile).
        _host.SetTimer(timerName, repeats, intervalSeconds, command, CurrentScriptFile);
        if (!silent)
        {
            string timerTarget = string.IsNullOrWhiteSpace(timerName) ? "Unnamed timer" : $"Timer '{timerName}'";
            string repetition = repeats switch
            {
                0 => "repeating until stopped",
                1 => "1 execution",
                _ => $"{repeats} executions",
            };
            _host.Echo($"*** {timerTarget} set: {repetition}, every {intervalSeconds:0.###} second(s).");
        }
    }

    private void ExecuteVarCommand(string rawRest)
    {
        string rest = rawRest.Trim();
        if (rest.Length == 0) return;

        // Splits at the first '=', so later '=' characters stay in the value. With no '=', the
        // whole text is the name and the value template is empty.
        int eq = rest.IndexOf('=');
        string nameToken = eq < 0 ? rest : rest[..eq];
        string valueRaw = eq >= 0 ? rest[(eq + 1)..].Trim() : "";

        // The leading '%' is optional here, and names failing IsValidVariableName are ignored.
        // Example: "%count = 5" stores the evaluated "5" under "count".
        string key = nameToken.Trim().TrimStart('%');
        if (!IsValidVariableName(key))
            return;
        string value = EvaluateTemplate(valueRaw);
        // This command always writes a local of the current frame, never a global.
        CurrentFrame.Locals[key] = value;
    }

    private void ExecuteSet(string rawRest)
    {
        var (name, rest) = SplitFirstWord(rawRest.TrimStart());
        if (name.Length == 0)
            return;

        bool isLocal = false;
        string varName, value;
        // Any switch token is consumed, but only an 'l' or 'L' in it changes anything, making the
        // variable local. Example: "-l %x hi" sets local x to the evaluated "hi".
        if (name.StartsWith('-'))
        {
            isLocal = name.Contains('l') || name.Contains('L');
            (varName, string r) = SplitFirstWord(rest);
            value = r;
        }
        else
        {
            varName = name;
            value = rest;
        }

        // Unlike ExecuteVarCommand, the '%' is required here, and at least one character must
        // follow it.
        if (!varName.StartsWith('%') || varName.Length < 2)
            return;
        string key = varName[1..];
        if (!IsValidVariableName(key))
            return;

        string val = EvaluateTemplate(value);
        // Without -l, the global is written even if a local of the same name exists.
        if (isLocal)
            CurrentFrame.Locals[key] = val;
        else
            _globals[key] = val;
    }

    private void ExecuteUnset(string rawRest)
    {
        // Splits on spaces and tabs. A leading switch containing 'l' limits removal to locals.
        string[] tokens = rawRest.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
            return;

        int i = 0;
        bool localOnly = false;
        if (tokens[0].StartsWith('-'))
        {
            localOnly = tokens[0].Contains('l') || tokens[0].Contains('L');
            i = 1;
        }

        for (; i < tokens.Length; i++)
        {
            string tok = tokens[i];
            // A token without '%' and a name after it is skipped, and the rest of the list is
            // still processed.
            if (!tok.StartsWith('%') || tok.Length < 2)
                continue;
            string name = tok[1..];
            if (name.Length == 0)
                continue;

            // A name with * or ? removes every matching local, then every matching global unless
            // -l was given. Keys are copied with ToList first, because removing entries while
            // enumerating a dictionary's Keys would throw.
            if (name.IndexOfAny(['*', '?']) >= 0)
            {
                foreach (var key in CurrentFrame.Locals.Keys.Where(k => ScriptEngine.WildcardMatches(name, k)).ToList())
                    CurrentFrame.Locals.Remove(key);
                if (!localOnly)
                    foreach (var key in _globals.Keys.Where(k => ScriptEngine.WildcardMatches(name, k)).ToList())
                        _globals.Remove(key);
                continue;
            }

            // A plain name removes the local if there is one; only otherwise, and without -l, is
            // the global removed. A name held both locally and globally needs two unsets.
            if (!CurrentFrame.Locals.Remove(name) && !localOnly)
                _globals.Remove(name);
        }
    }

    private void ExecuteWrite(string rest)
    {
        // The file argument may be quoted to hold spaces.
        var (fileOrFlags, value) = SplitFirstArgument(rest);
        string mode = "";
        string file = fileOrFlags;
        string data = value;

        // A leading '-' marks a switch. The file then comes from the next argument and the rest is
        // the data, as in "-l5 log.txt hi".
        if (fileOrFlags.StartsWith('-'))
        {
            mode = fileOrFlags[1..];
            (file, data) = SplitFirstArgument(value);
        }

        if (string.IsNullOrWhiteSpace(file))
            return;

        try
        {
            string path = ResolveScriptWritePath(file);
            string? parentDir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(parentDir))
                Directory.CreateDirectory(parentDir);

            // Switches are case-insensitive. 'c' replaces the whole file with the data plus a
            // newline.
            string normalized = mode.ToLowerInvariant();
            if (normalized == "c")
            {
                File.WriteAllText(path, data + Environment.NewLine);
                return;
            }

            // Line switches carry a 1-based number: dlN deletes line N, ilN inserts before line N,
            // and lN replaces line N. Any other switch falls through to appending.
            var del = Regex.Match(normalized, @"^dl(\d+)$");
            var ins = Regex.Match(normalized, @"^il(\d+)$");
            var rep = Regex.Match(normalized, @"^l(\d+)$");
            if (del.Success || ins.Success || rep.Success)
            {
                var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                // A number too large for int, or below 1, ends the command without writing.
                if (!int.TryParse((del.Success ? del : ins.Success ? ins : rep).Groups[1].Value, out int lineNum)
                    || lineNum < 1)
                    return;
                int idx = lineNum - 1;
                if (del.Success)
                {
                    // Deleting past the end removes nothing, but the file is still rewritten.
                    if (idx < lines.Count) lines.RemoveAt(idx);
                }
                else if (ins.Success)
                {
                    // Inserting past the end appends the line.
                    if (idx > lines.Count) idx = lines.Count;
                    lines.Insert(idx, data);
                }
                else
                {
                    while (lines.Count <= idx) lines.Add("");
                    lines[idx] = data;
                }
                File.WriteAllLines(path, lines);
                return;
            }

            // With no recognised switch, the data is appended with a newline, and the file is
            // created if needed.
            File.AppendAllText(path, data + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }
    }

    private void ExecuteWriteIni(string rest)
    {
        // Each of the first three arguments may be quoted. The value is the remaining text as it
        // stands, so quotes around it are kept.
        var (iniFile, a) = SplitFirstArgument(rest);
        var (section, b) = SplitFirstArgument(a);
        var (itemName, value) = SplitFirstArgument(b);
        // File, section and item are required; an empty value is allowed.
        if (string.IsNullOrWhiteSpace(iniFile) || string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(itemName))
            return;

        iniFile = ResolveScriptWritePath(iniFile);
        try
        {
            // The whole file is read, changed and written back, so comment lines and lines before
            // the first section are not kept.
            var doc = LoadIniForWrite(iniFile);
            if (!doc.TryGetValue(section, out var items))
            {
                items = [];
                doc[section] = items;
            }

            // An existing key, matched case-insensitively, is replaced in place: it keeps its
            // position and takes the new spelling of the name. A new key is added at the end of
            // the section.
            int existing = items.FindIndex(x => x.Key.Equals(itemName, StringComparison.OrdinalIgnoreCase));
            var newItem = new KeyValuePair<string, string>(itemName, value);
            if (existing >= 0)
                items[existing] = newItem;
            else
                items.Add(newItem);

            SaveIniForWrite(iniFile, doc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
    }

    private void ExecuteRemIni(string rest)
    {
        var (iniFile, a) = SplitFirstArgument(rest);
        var (section, b) = SplitFirstArgument(a);
        var (itemName, _) = SplitFirstArgument(b);
        // Without an item name, the whole section is removed. With one, every entry with that key
        // in the section is removed.
        if (string.IsNullOrWhiteSpace(iniFile) || string.IsNullOrWhiteSpace(section))
            return;

        iniFile = ResolveScriptWritePath(iniFile);
        // A missing file is never created by a removal.
        if (!File.Exists(iniFile))
            return;

        try
        {
            var doc = LoadIniForWrite(iniFile);
            if (string.IsNullOrWhiteSpace(itemName))
                doc.Remove(section);
            else if (doc.TryGetValue(section, out var items))
                items.RemoveAll(x => x.Key.Equals(itemName, StringComparison.OrdinalIgnoreCase));

            // The file is saved even when nothing matched, which still rewrites it in the
            // normalised layout.
            SaveIniForWrite(iniFile, doc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
    }

    private static Dictionary<string, List<KeyValuePair<string, string>>> LoadIniForWrite(string fileName)
    {
        // Section names are compared case-insensitively, so repeated or differently cased headers
        // of one section merge into one list.
        var doc = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);
        string? currentSection = null;
        if (!File.Exists(fileName))
            return doc;

        foreach (var raw in File.ReadAllLines(fileName))
        {
            string line = raw.Trim();
            // "[]" is not treated as a header.
            if (line.StartsWith('[') && line.EndsWith(']') && line.Length > 2)
            {
                currentSection = line[1..^1].Trim();
                if (!doc.ContainsKey(currentSection))
                    doc[currentSection] = [];
            }
            else if (currentSection != null && line.Length > 0 && !line.StartsWith(';') && !line.StartsWith('#'))
            {
                // Only key=value lines inside a section are kept. Lines before the first header,
                // blank lines and ';' or '#' comments are dropped. Keys and values are trimmed,
                // duplicate keys are kept in order, and a line with no '=' or with '=' first is
                // skipped.
                int eq = line.IndexOf('=');
                if (eq > 0)
                    doc[currentSection].Add(new KeyValuePair<string, string>(line[..eq].Trim(), line[(eq + 1)..].Trim()));
            }
        }
        return doc;
    }

    private void SaveIniForWrite(string fileName, Dictionary<string, List<KeyValuePair<string, string>>> doc)
    {
        string path = ResolveScriptWritePath(fileName);
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        var lines = new List<string>();
        foreach (var section in doc)
        {
            // A blank line separates sections, with none before the first. A section with no items
            // is still written as its header.
            if (lines.Count > 0)
                lines.Add("");
            lines.Add("[" + section.Key + "]");
            lines.AddRange(section.Value.Select(x => x.Key + "=" + x.Value));
        }
        File.WriteAllLines(path, lines);
    }

    private void ExecuteCopy(string rest)
    {
        var (source, b) = SplitFirstArgument(rest);
        var (dest, _) = SplitFirstArgument(b);
        // Both source and destination are required, and either may be quoted.
        if (source.Length == 0 || dest.Length == 0)
            return;

        // The source goes through the read path and the destination through the write path.
        source = ResolveScriptReadPath(source);
        dest = ResolveScriptWritePath(dest);
        // A missing source or an existing destination ends the command, so copying never
        // overwrites.
        if (!File.Exists(source) || File.Exists(dest))
            return;

        try
        {
            string? dir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.Copy(source, dest, overwrite: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    private void ExecuteRename(string rest)
    {
        var (source, b) = SplitFirstArgument(rest);
        var (dest, _) = SplitFirstArgument(b);
        if (source.Length == 0 || dest.Length == 0)
            return;

        // Both names are resolved with ResolveScriptWritePath, unlike the source in ExecuteCopy.
        // An existing destination ends the command.
        source = ResolveScriptWritePath(source);
        dest = ResolveScriptWritePath(dest);
        if (!File.Exists(source) || File.Exists(dest))
            return;

        try
        {
            string? dir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // The destination folder is created first, so a rename can also move the file into a
            // new folder.
            File.Move(source, dest);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    private void ExecuteRemoveFile(string rest)
    {
        // Only the first argument is used; any extra words are ignored.
        string file = SplitFirstArgument(rest).First;
        if (file.Length == 0)
            return;

        file = ResolveScriptWritePath(file);
        if (!File.Exists(file))
            return;

        try
        {
            File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    private void ExecuteMkDir(string rest)
    {
        string folder = SplitFirstArgument(rest).First;
        if (folder.Length == 0)
            return;

        folder = ResolveScriptWritePath(folder);
        try
        {
            // Creates any missing parent folders, and does nothing if the folder already exists.
            Directory.CreateDirectory(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    private void ExecuteRmDir(string rest)
    {
        string folder = SplitFirstArgument(rest).First;
        if (folder.Length == 0)
            return;

        folder = ResolveScriptWritePath(folder);
        if (!Directory.Exists(folder))
            return;

        try
        {
            // The delete is not recursive: a folder that still holds entries throws IOException,
            // which is caught, so the folder stays.
            Directory.Delete(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    private static (string First, string Remainder) SplitFirstArgument(string s)
    {
        // Returns the first argument and the rest. Unquoted text splits like SplitFirstWord, and a
        // quoted value ends at the first quote not preceded by a backslash. Example: "my file.txt"
        // hello, with its quotes, gives my file.txt and hello.
        s = s.TrimStart();
        if (s.Length == 0)
            return ("", "");
        if (s[0] != '"')
            return SplitFirstWord(s);

        // Quoted value; a backslash escapes the character that follows it.
        bool escaped = false;
        for (int j = 1; j < s.Length; j++)
        {
            if (s[j] == '\\' && !escaped)
            {
                escaped = true; // keep any escaped quote inside the value
                continue;
            }
            // Backslashes stay in the returned value, so a\"b comes back with its backslash.
            if (s[j] == '"' && !escaped)
                return (s[1..j], s[(j + 1)..].TrimStart());
            escaped = false;
        }
        // Unterminated quote: return everything after the opening quote.
        return (s.Trim('"'), "");
    }

    /// <summary>True for a non-empty valid identifier (letter/underscore start, alnum/underscore rest).</summary>
    private static bool IsValidVariableName(string name)
        => name.Length > 0
           && (char.IsLetter(name[0]) || name[0] == '_')
           && name.All(c => char.IsLetterOrDigit(c) || c == '_');

    private void ExecuteIncDec(string rawRest, int direction)
    {
        // Splits on spaces into the name and one remainder, which holds the amount.
        var tokens = rawRest.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
            return;

        string name = tokens[0].TrimStart('%');
        double amount = 1;
        // The amount is evaluated and parsed in the current culture. A missing or non-numeric
        // amount falls back to 1.
        if (tokens.Length > 1 && double.TryParse(EvaluateTemplate(tokens[1]), out double a))
            amount = a;

        double current = ToNumber(GetVariable(name));
        // Adds direction times amount to the current value. With a current value of 3, direction
        // -1 and amount 2, the result is 3 + (-1 × 2) = 1, formatted by FormatNumber.
        SetVariable(name, FormatNumber(current + direction * amount));
    }

    private void ExecuteRegsub(string rawRest)
    {
        // Needs exactly three space-separated fields: variable, pattern and replacement. The third
        // field takes the rest of the line, spaces included, so a literal space cannot appear in
        // the pattern. Fewer fields do nothing.
        var tokens = rawRest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length != 3) return;

        string name = tokens[0].TrimStart('%');
        string pattern = EvaluateTemplate(tokens[1]);
        string replacement = EvaluateTemplate(tokens[2]);

        try
        {
            // Regex.Replace replaces every match in the variable's value, and the replacement may
            // use .NET group references such as $1. An invalid pattern throws ArgumentException,
            // which is caught, leaving the variable unchanged.
            SetVariable(name, Regex.Replace(GetVariable(name), pattern, replacement));
        }
        catch (ArgumentException) { }
    }

    private static (string First, string Remainder) SplitFirstWord(string s)
    {
        s = s.TrimStart();
        int idx = s.IndexOfAny([' ', '\t']);
        // Splits at the first space or tab and trims the start of the remainder. For example, "  a
        // b c" gives "a" and "b c". With no separator, the whole start-trimmed text is the word.
        return idx < 0 ? (s, "") : (s[..idx], s[(idx + 1)..].TrimStart());
    }

    /// <summary>
    /// Takes the first word off <paramref name="remaining"/> (see SplitFirstWord) and returns it;
    /// "" when nothing is left.
    /// </summary>
    private static string NextWord(ref string remaining)
    {
        var (word, rest) = SplitFirstWord(remaining);
        remaining = rest;
        return word;
    }

    /// <summary>
    /// Case-insensitive wildcard match of <paramref name="candidate"/> against
    /// <paramref name="pattern"/>; ScriptEngine.WildcardMatches with the arguments the other way round.
    /// </summary>
    private static bool LikePattern(string candidate, string pattern)
        => ScriptEngine.WildcardMatches(pattern, candidate);

    /// <summary>
    /// Splits on spaces only and drops empty entries, so tabs stay inside tokens.
    /// </summary>
    private static List<string> SplitWhitespace(string s)
        => s.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
}
