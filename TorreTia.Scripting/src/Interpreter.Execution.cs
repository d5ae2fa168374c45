/*
 * Runs parsed script statements and evaluates their expressions against a stack of frames, global
 * variables and hash tables. Run, CallAlias and RunRawCommand push a frame, run through
 * ExecuteBlock and ExecuteStatement, and pop the frame in a finally block, so the stack stays
 * balanced when a script throws. One statement counter is shared across nested alias calls and
 * stops a run that grows too long. Expressions come back as strings, and numbers are parsed and
 * formatted at each operator. File paths requested by scripts are resolved against a per-script
 * data folder and the script's own package folder, with checks for alternate data streams, escapes
 * from the root and reparse points.
 */
using System.Text;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Globalization;

namespace TorreTia.Scripting;

/// <summary>
/// Executes a parsed ScriptFile. Variables, alias parameters, if/while, identifiers and the
/// mIRC-to-IRC command translations live here; everything that talks to the IRC client or the
/// application is delegated to an IScriptHost.
/// </summary>
public sealed partial class Interpreter {
    /// <summary>
    /// Blank names are ignored, and a name that matches an entry regardless of case is not added
    /// again. The first spelling registered is the one that is kept.
    /// </summary>
    public void RegisterScriptFile(string sourceFile) { if (string.IsNullOrWhiteSpace(sourceFile)) return; if (_loadedScriptFiles.Any(f => string.Equals(f, sourceFile, StringComparison.OrdinalIgnoreCase))) return; _loadedScriptFiles.Add(sourceFile); }
    public IReadOnlyList<string> LoadedScriptFiles => _loadedScriptFiles;

    public bool HasAlias(string name) => _aliases.ContainsKey(name);
    public int AliasCount => _aliases.Count;
    /// <summary>
    /// The index counts from 1 and follows the dictionary's enumeration order. Any index outside
    /// 1..AliasCount gives "" rather than throwing.
    /// </summary>
    public string GetAliasNameAt(int oneBasedIndex) => oneBasedIndex >= 1 && oneBasedIndex <= _aliases.Count ? _aliases.ElementAt(oneBasedIndex - 1).Key : "";
    public string GetAliasSourceFile(string name) => _aliases.TryGetValue(name, out var a) ? a.SourceFile : "";
    public void RemoveAlias(string name) => _aliases.Remove(name);

    /// <summary>
    /// Wraps the body in alias syntax and parses it like script text, so a runtime definition
    /// follows the same grammar as a file. A later definition with the same name replaces the
    /// earlier one. If nothing parses into an alias, the call does nothing.
    /// </summary>
    private void DefineRuntimeAlias(string name, string body) {
        if (string.IsNullOrWhiteSpace(name)) return;
        try {
            // Remember which script file the alias was defined from.
            var script = ScriptParser.Parse($"alias {name} {{\n{body}\n}}");
            if (script.Aliases.Count == 0) return;
            var alias = script.Aliases[0] with { SourceFile = CurrentScriptFile };
            _aliases[alias.Name] = alias;
        } catch (ScriptParseException ex) {
            // Parse errors are turned into runtime errors so the running script sees one kind of
            // exception.
            throw new ScriptRuntimeException("Unable to define alias " + name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Resets the statement budget and runs the body in a new frame that holds a copy of the
    /// arguments. The signal the block ends with is discarded, so return, halt or a goto that finds
    /// no label simply ends the run.
    /// </summary>
    public void Run(List<Statement> body, IReadOnlyList<string> args) {
        _statementsExecutedThisRun = 0;
        _frames.Push(new Frame { Args = args.ToList() });
        try { ExecuteBlock(body); } finally { _frames.Pop(); }
    }

    /// <summary>
    /// Call a userland alias programmatically. Throws ScriptRuntimeException if no
    /// such alias is defined.
    /// </summary>
    public string CallAlias(string name, IReadOnlyList<string> args, bool asIdentifier = false) {
        // A call with no run under way starts a fresh statement budget; nested calls share the
        // budget of the run that started them.
        if (!_aliases.TryGetValue(name, out var def))
            throw new ScriptRuntimeException("No such alias: " + name);
        // A zero frame count means no run or alias call is active on this interpreter.
        if (_frames.Count == 0) _statementsExecutedThisRun = 0;
        // IsIdentifierCall is per frame, so a call as $identifier does not leak into
        // other uses of the same alias.
        _frames.Push(new Frame { Args = args.ToList(), IsIdentifierCall = asIdentifier });
        // While an alias runs, CurrentScriptFile is the file the alias was defined in.
        var savedFile = CurrentScriptFile;
        if (!string.IsNullOrWhiteSpace(def.SourceFile)) CurrentScriptFile = def.SourceFile;
        // Only a return signal produces a value, and a null value becomes "". A normal end, halt
        // or a goto that finds no label all give "".
        try { var s = ExecuteBlock(def.Body); return s.Type == SignalType.Return ? s.Value ?? "" : ""; }
        finally { CurrentScriptFile = savedFile; _frames.Pop(); }
    }

    /// <summary>
    /// Execute a single raw command line in its own frame.
    /// </summary>
    public void RunRawCommand(string rawLine) {
        // The raw line runs in an empty frame, so it has no arguments and no locals, and it starts
        // with a fresh statement budget.
        _statementsExecutedThisRun = 0;
        _frames.Push(new Frame());
        try { ExecuteCommand(rawLine); } finally { _frames.Pop(); }
    }

    private Frame CurrentFrame => _frames.Peek();


    /// <summary>
    /// An existing table is returned even when the table limit has been reached. Only the creation
    /// of a new table counts against MaxHashTables. Item names in a new table are compared without
    /// regard to case.
    /// </summary>
    private Dictionary<string, string> GetOrCreateHashTable(string table) {
        if (_hashTables.TryGetValue(table, out var existing)) return existing;
        if (_hashTables.Count >= MaxHashTables) throw new ScriptRuntimeException($"Script hash-table limit reached ({MaxHashTables} tables per network engine).");
        var created = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _hashTables[table] = created;
        return created;
    }

    private static void SetHashValue(Dictionary<string, string> hash, string item, string value) {
        // Overwriting an item that already exists is allowed at the limit, because only a new key
        // makes the table larger.
        if (!hash.ContainsKey(item) && hash.Count >= MaxHashItemsPerTable) throw new ScriptRuntimeException($"Script hash-table item limit reached ({MaxHashItemsPerTable} items in one table).");
        hash[item] = value;
    }

    /// <summary>
    /// goto emulation: every statement list (top run body, if/else branch, while body,
    /// alias body) resolves jumps itself. A goto that targets a label in THIS list
    /// continues right there; one that names a label elsewhere propagates outward until
    /// the enclosing list owns the label.
    /// </summary>
    private Signal ExecuteBlock(List<Statement> statements) {
        // When a goto finds its label in this list, idx is set to the label's position and the
        // loop's idx++ then resumes at the statement after it. For example, with [A, :L, B] and a
        // goto L raised in B, execution continues at B again.
        for (var idx = 0; idx < statements.Count; idx++) {
            var sig = ExecuteStatement(statements[idx]);
            if (sig.Type == SignalType.Goto) {
                var label = sig.Value ?? "";
                var targetIdx = statements.FindIndex(s => s is LabelStatement ls && string.Equals(ls.Name, label, StringComparison.OrdinalIgnoreCase));
                if (targetIdx >= 0) { idx = targetIdx; continue; }   // jump here and keep running
                return sig;                                          // not ours - hand upward
            }
            // Break, continue, return and halt stop this list and pass upward. A while loop that
            // sees continue from its body simply starts the next iteration.
            if (sig.Type != SignalType.Normal) return sig;
        }
        return Signal.Normal;
    }

    private Signal ExecuteStatement(Statement stmt) {
        // Each statement counts toward one budget shared by the whole run, including nested alias
        // calls.
        if (++_statementsExecutedThisRun > MaxStatementsPerRun)
            throw new ScriptRuntimeException($"Script exceeded {MaxStatementsPerRun} statements in one run - stopped to avoid hanging (check for an unbounded while loop or runaway recursion).");
        switch (stmt) {
            case CommandStatement c:
                ExecuteCommand(c.RawLine);
                return Signal.Normal;

            case IfStatement ifStmt:
                if (IsTruthy(EvaluateExpr(ifStmt.Condition)))
                    return ExecuteBlock(ifStmt.Then);
                return ifStmt.Else != null ? ExecuteBlock(ifStmt.Else) : Signal.Normal;

            // _loopDepth tells break and continue whether any loop is active, and it is
            // decremented in finally so an exception cannot leave it raised.
            case WhileStatement wh: {
                _loopDepth++;
                try {
                    while (IsTruthy(EvaluateExpr(wh.Condition))) {
                        var sig = ExecuteBlock(wh.Body);
                        if (sig.Type == SignalType.Break) return Signal.Normal;
                        if (sig.Type is SignalType.Return or SignalType.Halt or SignalType.Goto) return sig;
                        // Each iteration is also counted, so a loop whose body is empty or only
                        // labels still uses up the budget.
                        if (++_statementsExecutedThisRun > MaxStatementsPerRun)
                            throw new ScriptRuntimeException($"Script exceeded {MaxStatementsPerRun} statements in one run - stopped to avoid hanging.");
                    }
                } finally { _loopDepth--; }
                return Signal.Normal;
            }

            // break/continue only mean something inside a loop (which catches them itself);
            // anywhere else the statement is a no-op instead of leaking a signal past the
            // enclosing alias/event up to the dispatcher.
            case BreakStatement: return _loopDepth > 0 ? new Signal(SignalType.Break) : Signal.Normal;
            case ContinueStatement: return _loopDepth > 0 ? new Signal(SignalType.Continue) : Signal.Normal;

            case LabelStatement: // a jump marker, continue running here
                return Signal.Normal;

            case GotoStatement g: {
                // A leading ':' is removed from the target, so "goto :next" and "goto next" find
                // the same label. A target that is empty after trimming does nothing.
                var target = EvaluateExpr(g.Target).Trim().TrimStart(':');
                return target.Length > 0 ? new Signal(SignalType.Goto, target) : Signal.Normal;
            }

            case VarDeclStatement v:
                // Evaluate before registering so `var %a = %a` sees any outer local
                // already carrying the name (self-referencing initializer).
                CurrentFrame.Locals[v.Name] = v.Value != null ? EvaluateExpr(v.Value) : "";
                return Signal.Normal;

            case AssignStatement a:
                SetVariable(a.Name, EvaluateExpr(a.Value));
                return Signal.Normal;

            case ReturnStatement r:
                // A return with no expression returns "".
                return new Signal(SignalType.Return, r.Value != null ? EvaluateExpr(r.Value) : "");

            case HaltStatement:
                return Signal.Halt;

            default:
                throw new ScriptRuntimeException("Unknown statement type: " + stmt.GetType().Name);
        }
    }

    /// <summary>
    /// Locals are only updated when the current frame already declares the name. Otherwise the
    /// value is written as a global, so a plain assignment never creates a local.
    /// </summary>
    private void SetVariable(string name, string value) {
        if (CurrentFrame.Locals.ContainsKey(name)) CurrentFrame.Locals[name] = value;
        else _globals[name] = value;
    }

    private string GetVariable(string name) {
        // The frame count is checked because the public EvaluateTemplate can run when no frame is
        // active. In that case only globals are visible, and unknown names give "".
        if (_frames.Count > 0 && CurrentFrame.Locals.TryGetValue(name, out var v)) return v;
        return _globals.GetValueOrDefault(name, "");
    }

    /// <summary>
    /// Only "" and "0" are false. Other text is true, including "0.0" and "false".
    /// </summary>
    public static bool IsTruthy(string value)
        => value.Length > 0 && value != "0";

    private string EvaluateExpr(Expr expr) {
        switch (expr) {
            case LiteralExpr lit: return lit.Value;
            case TemplateExpr tmpl: return EvaluateTemplate(tmpl.Text);
            case VariableExpr var: return GetVariable(var.Name);

            case IdentifierExpr id:
                return EvaluateIdentifierExpression(id);

            case UnaryExpr u: return EvaluateUnary(u);
            case BinaryExpr b: return EvaluateBinary(b);
            case MircConditionExpr mc: return EvaluateMircCondition(mc);

            default:
                throw new ScriptRuntimeException("Unknown expression type: " + expr.GetType().Name);
        }
    }

    private string EvaluateIdentifierExpression(IdentifierExpr id) {
        // The first character is dropped without checking it, so Name is assumed to start with
        // '$'.
        var name = id.Name[1..]; // Strip leading '$'
        var args = id.Args.Select(EvaluateExpr).ToList();

        // mIRC Syntax: $var(%name, index)
        // When the first argument is a variable, its name (with '%') is passed instead of its value.
        if (name.Equals("var", StringComparison.OrdinalIgnoreCase) && id.Args.Count > 0 && id.Args[0] is VariableExpr varExpr) {
            // The argument was already evaluated, and that value is replaced by the name, so the
            // handler receives for example "%count" rather than the contents of %count.
            args[0] = "%" + varExpr.Name;
        }

        // If the identifier was called with a ".property", it is
        // appended as the last argument, as the evaluation handlers expect.
        if (!string.IsNullOrEmpty(id.Property)) {
            if (name.Equals("hget", StringComparison.OrdinalIgnoreCase)) {
                // $hget(table,[N|item],prop) -> [table,item,prop]
                args.Add(id.Property);
            } else if (name.Equals("var", StringComparison.OrdinalIgnoreCase)) {
                // $var(%x,n).len is a property on the selected variable value.
                args.Add(id.Property);
            } else if (name.Equals("hfind", StringComparison.OrdinalIgnoreCase)) {
                // $hfind(table,pattern,N,mode).prop -> [table,pattern,N,mode,prop]
                while (args.Count < 4) args.Add(args.Count == 2 ? "1" : "w");
                // Missing arguments are filled in before the property is added, so it always
                // arrives fifth. For example, $hfind(t,*a*).item becomes [t,*a*,1,w,item], because
                // the count of 2 adds "1" and the count of 3 adds "w".
                args.Add(id.Property);
            } else if (name.Equals("chan", StringComparison.OrdinalIgnoreCase) || name.Equals("comchan", StringComparison.OrdinalIgnoreCase) || name.Equals("nick", StringComparison.OrdinalIgnoreCase) || name.Equals("file", StringComparison.OrdinalIgnoreCase)) {
                // $chan(1).cid, $chan(1).topic etc. Preserve the explicit index/selector.
                args.Add(id.Property);
            } else if (name.Equals("ial", StringComparison.OrdinalIgnoreCase)) {
                while (args.Count < 2) args.Add("1");
                // A missing index defaults to "1", so $ial(mask).nick becomes [mask,1,nick].
                args.Add(id.Property);
            } else if (name.Equals("ialchan", StringComparison.OrdinalIgnoreCase)) {
                while (args.Count < 3) args.Add(args.Count == 2 ? "1" : "");
                // With two arguments, "1" is added as the third, so $ialchan(mask,#c).nick becomes
                // [mask,#c,1,nick]. Any earlier missing slot is filled with "".
                args.Add(id.Property);
            } else if (name.Equals("ialmark", StringComparison.OrdinalIgnoreCase)) {
                while (args.Count < 2) args.Add("1");
                args.Add(id.Property);
            } else if (name.Equals("alias", StringComparison.OrdinalIgnoreCase)
                || name.Equals("timer", StringComparison.OrdinalIgnoreCase)
                || name.Equals("min", StringComparison.OrdinalIgnoreCase) || name.Equals("max", StringComparison.OrdinalIgnoreCase)
                || name.Equals("bytes", StringComparison.OrdinalIgnoreCase)
                || name.Equals("sin", StringComparison.OrdinalIgnoreCase) || name.Equals("cos", StringComparison.OrdinalIgnoreCase) || name.Equals("tan", StringComparison.OrdinalIgnoreCase) || name.Equals("asin", StringComparison.OrdinalIgnoreCase) || name.Equals("acos", StringComparison.OrdinalIgnoreCase) || name.Equals("atan", StringComparison.OrdinalIgnoreCase) || name.Equals("atan2", StringComparison.OrdinalIgnoreCase)
                || name.Equals("disk", StringComparison.OrdinalIgnoreCase)) {
                // For these names the property is simply added after the explicit arguments. For
                // any other identifier the property is not added at all.
                args.Add(id.Property);
            }
        }

        // User-defined aliases take precedence over built-in identifiers of the same name.
        if (HasAlias(name)) {
            // The alias receives the arguments already evaluated, including any property that was
            // added, and its frame is marked as an identifier call.
            return CallAlias(name, args, asIdentifier: true);
        }

        // Otherwise fall back to the built-in identifiers.
        return EvaluateIdentifier(name, args);
    }

    // Arithmetic works on doubles; text that is not a number counts as zero in arithmetic.
    private string EvaluateUnary(UnaryExpr u) {
        // Unary minus on text that does not parse gives "0"; for example -"abc" yields "0".
        var operand = EvaluateExpr(u.Operand);
        return u.Op switch {
            // `!` is logical negation: a truthy operand gives 0, anything else gives 1.
            TokenType.Not => IsTruthy(operand) ? "0" : "1",
            TokenType.Minus => FormatNumber(-ToNumber(operand)),
            _ => throw new ScriptRuntimeException($"Unknown unary operator: {u.Op}")
        };
    }

    private string EvaluateBinary(BinaryExpr b) {
        // Logical ops short-circuit; others evaluate both sides and coerce pragmatically.
        if (b.Op == TokenType.AndAnd) return IsTruthy(EvaluateExpr(b.Left)) && IsTruthy(EvaluateExpr(b.Right)) ? "1" : "0";
        if (b.Op == TokenType.OrOr) return IsTruthy(EvaluateExpr(b.Left)) || IsTruthy(EvaluateExpr(b.Right)) ? "1" : "0";

        var left = EvaluateExpr(b.Left);
        var right = EvaluateExpr(b.Right);

        // The non-short-circuit & ensures both operands are parsed, so l and r are both assigned
        // whichever way the left side turns out.
        bool bothNum = TryToNumber(left, out var l) & TryToNumber(right, out var r);

        // When both sides parse as numbers, comparisons are numeric; otherwise they compare
        // ordinal strings. For example, "10" < "9" is 0 as numbers but would be 1 as text, and
        // "1.0" == "1" is 1.
        return b.Op switch {
            TokenType.Plus => FormatNumber(ToNumber(left) + ToNumber(right)),
            TokenType.Minus => FormatNumber(ToNumber(left) - ToNumber(right)),
            TokenType.Star => FormatNumber(ToNumber(left) * ToNumber(right)),
            TokenType.Slash => ToNumber(right) != 0 ? FormatNumber(ToNumber(left) / ToNumber(right)) : throw new ScriptRuntimeException("Division by zero."),

            // `==` is the case-INSENSITIVE string/nick match (mSL semantics), `===` is case-sensitive.
            TokenType.Eq => (bothNum ? l == r : string.Equals(left, right, StringComparison.OrdinalIgnoreCase)) ? "1" : "0",
            TokenType.NotEq => (bothNum ? l != r : !string.Equals(left, right, StringComparison.OrdinalIgnoreCase)) ? "1" : "0",
            TokenType.EqCase => string.Equals(left, right, StringComparison.Ordinal) ? "1" : "0",
            TokenType.NotEqCase => !string.Equals(left, right, StringComparison.Ordinal) ? "1" : "0",
            TokenType.Lt => (bothNum ? l < r : string.CompareOrdinal(left, right) < 0) ? "1" : "0",
            TokenType.Gt => (bothNum ? l > r : string.CompareOrdinal(left, right) > 0) ? "1" : "0",
            TokenType.LtEq => (bothNum ? l <= r : string.CompareOrdinal(left, right) <= 0) ? "1" : "0",
            TokenType.GtEq => (bothNum ? l >= r : string.CompareOrdinal(left, right) >= 0) ? "1" : "0",

            _ => throw new ScriptRuntimeException($"Unknown binary operator: {b.Op}")
        };
    }

    private string EvaluateMircCondition(MircConditionExpr c) {
        // A missing right operand compares as "", which makes the one-sided tests such as isnum
        // and isletter work.
        var left = EvaluateExpr(c.Left);
        var right = c.Right != null ? EvaluateExpr(c.Right) : "";

        // The operator name is matched without regard to case. An unknown operator is false, so
        // its negated form is true. isupper and islower ignore characters that are not letters but
        // need at least one letter, so "ABC1" isupper is 1.
        bool result = c.Op.ToLowerInvariant() switch {
            "isin" => right.Contains(left, StringComparison.OrdinalIgnoreCase),
            "isincs" => right.Contains(left, StringComparison.Ordinal),
            "iswm" => ScriptEngine.WildcardMatches(left, right),
            "iswmcs" => WildcardMatchesCaseSensitive(left, right),
            "isnum" => TryToNumber(left, out _),
            "isletter" => left.Length > 0 && left.All(char.IsLetter),
            "isalnum" => left.Length > 0 && left.All(char.IsLetterOrDigit),
            "isupper" => left.Any(char.IsLetter) && left.Where(char.IsLetter).All(char.IsUpper),
            "islower" => left.Any(char.IsLetter) && left.Where(char.IsLetter).All(char.IsLower),
            "ischan" => _host.GetJoinedChannels().Any(ch => string.Equals(ch, left, StringComparison.OrdinalIgnoreCase)),
            "isnotify" => _host.IsNotifyListed(left),
            "isignore" => _host.IsIgnored(left),
            "ison" => _host.IsOnChannel(left, right),
            "isop" => HasNickStatus(right, left, 'o'),
            "ishop" => HasNickStatus(right, left, 'h'),
            "isvoice" => HasNickStatus(right, left, 'v'),
            "isreg" => HasNickStatus(right, left, 'r'),
            _ => false,
        };

        // Negation is applied after the test, and the result is always "1" or "0".
        if (c.Negated) result = !result;
        if (!result) return "0";
        return "1";
    }

    private bool HasNickStatus(string channel, string nick, char flag) {
        // The host is asked for the channel's nicks filtered by the flag, and the nick is then
        // matched without regard to case.
        return _host.GetChannelNicks(channel, flag.ToString(), "").Any(n => string.Equals(n, nick, StringComparison.OrdinalIgnoreCase));
    }

    private static bool TryToNumber(string s, out double value)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Text that does not parse counts as 0, so "abc" + 1 gives "1".
    /// </summary>
    private static double ToNumber(string s) => TryToNumber(s, out var v) ? v : 0;

    /// <summary>
    /// Formats a number for script output. Integer-valued doubles (e.g. 2.0) are written without
    /// a decimal point, so 1+1 yields "2" (as mIRC does), while 7/3 yields "2.333...".
    /// </summary>
    private static string FormatNumber(double d) {
        // NaN and infinities keep the invariant double text instead of being rounded.
        if (!double.IsFinite(d)) return d.ToString(CultureInfo.InvariantCulture); // NaN / Infinity
        // Tiny values are snapped to zero so that, for example, 1e-13 prints as "0" and never as
        // "-0" or in exponent form.
        if (Math.Abs(d) < 1e-12) d = 0;
        var rounded = Math.Round(d);
        // The range check comes before the cast to long. A value such as 1e20 falls through to
        // double formatting and prints as "1E+20". A value within 1e-12 of a whole number, such as
        // 3.0000000000001, prints as "3".
        if (rounded >= long.MinValue && rounded <= long.MaxValue && Math.Abs(d - rounded) < 1e-12)
            return ((long)rounded).ToString(CultureInfo.InvariantCulture);
        return d.ToString(CultureInfo.InvariantCulture);
    }


    // --- Script file I/O sandbox -------------------------------------------------

    private string ScriptDataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TorreTia", "script-data");

    /// <summary>
    /// The value is worked out again on each access from the current script file, so it changes
    /// while an alias from another file is running.
    /// </summary>
    public string CurrentScriptDataDirectory => GetScriptDataDirectory();

    private string GetScriptDataDirectory() {
        // Folder name: readable script name + short stable path hash.
        var raw = string.IsNullOrWhiteSpace(CurrentScriptFile) ? "interactive" : CurrentScriptFile;
        // Only the file name without its extension is used for the readable part, and a run with
        // no script file uses "interactive".
        var nameSource = string.IsNullOrWhiteSpace(CurrentScriptFile) ? "interactive" : Path.GetFileNameWithoutExtension(CurrentScriptFile);
        // Characters other than letters, digits, '-' and '_' become '_', and underscores at either
        // end are trimmed. For example, "My Bot" becomes "My_Bot", and a name made only of symbols
        // falls back to "script".
        var safeName = new string((nameSource.Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_').ToArray())).Trim('_');
        if (safeName.Length == 0) safeName = "script";
        if (safeName.Length > 48) safeName = safeName[..48];

        // SHA256 only provides a short, stable name for the path here; it is not a security measure.
        var canonical = raw.Replace('\\', '/').ToUpperInvariant();
        // The hash covers the whole path after separators are unified and the text is upper-cased.
        // Two files with the same name in different folders therefore get different folders, while
        // spelling variants of one path share a folder. The result looks like "My_Bot-" followed
        // by 8 lowercase hex digits.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).Substring(0, 8).ToLowerInvariant();
        return Path.Combine(ScriptDataRoot, safeName + "-" + hash);
    }

    private string? GetScriptPackageDirectory() {
        if (string.IsNullOrWhiteSpace(CurrentScriptFile)) return null;
        // An invalid script path gives null, which callers treat as having no package folder.
        try { return Path.GetDirectoryName(Path.GetFullPath(CurrentScriptFile)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    private string ResolveScriptWritePath(string requestedPath) {
        if (string.IsNullOrWhiteSpace(requestedPath)) throw new ScriptRuntimeException("Script file access denied: path is empty.");
        // Writes are confined to the script's own private data folder.
        var root = Path.GetFullPath(GetScriptDataDirectory());
        // The data folder is created on demand before any check, so every write resolves against a
        // folder that exists.
        Directory.CreateDirectory(root);
        // GetFullPath resolves ".." before the root check. A relative path such as "../x"
        // therefore becomes a path outside the root and is rejected, and an absolute path is
        // accepted only if it already lies under the root.
        var candidate = Path.IsPathRooted(requestedPath) ? Path.GetFullPath(requestedPath) : Path.GetFullPath(Path.Combine(root, requestedPath));
        EnsureNoAlternateDataStream(candidate);
        EnsurePathInsideRoot(candidate, root, "write");
        EnsureNoReparsePointEscape(candidate, root);
        return candidate;
    }

    private string ResolveScriptReadPath(string requestedPath) {
        if (string.IsNullOrWhiteSpace(requestedPath)) throw new ScriptRuntimeException("Script file access denied: path is empty.");
        var dataRoot = Path.GetFullPath(GetScriptDataDirectory());
        Directory.CreateDirectory(dataRoot);

        // Reads may reach the private data folder and the script's own package folder
        // (assets/configs), nothing else.
        if (Path.IsPathRooted(requestedPath)) {
            // An absolute path is tried against the data folder first and then against the package
            // folder. Each is checked for reparse points against the folder that accepted it.
            var full = Path.GetFullPath(requestedPath);
            EnsureNoAlternateDataStream(full);
            if (IsPathInsideRoot(full, dataRoot)) {
                EnsureNoReparsePointEscape(full, dataRoot);
                return full;
            }
            var package = GetScriptPackageDirectory();
            if (package != null && IsPathInsideRoot(full, package)) {
                EnsureNoReparsePointEscape(full, package);
                return full;
            }
            throw new ScriptRuntimeException("Script denied read access outside its private data/package folders: " + requestedPath);
        }

        // For a relative path the data-folder check runs first and throws on an escape, so "../x"
        // is rejected even if the package folder would have held that name.
        var candidate = Path.GetFullPath(Path.Combine(dataRoot, requestedPath));
        EnsureNoAlternateDataStream(candidate);
        EnsurePathInsideRoot(candidate, dataRoot, "read");
        EnsureNoReparsePointEscape(candidate, dataRoot);
        // A file or folder in the data folder wins over one with the same name in the package
        // folder.
        if (File.Exists(candidate) || Directory.Exists(candidate)) return candidate;
        var pkgRoot = GetScriptPackageDirectory();
        if (pkgRoot != null) {
            var pkgCandidate = Path.GetFullPath(Path.Combine(pkgRoot, requestedPath));
            EnsureNoAlternateDataStream(pkgCandidate);
            EnsurePathInsideRoot(pkgCandidate, pkgRoot, "read");
            EnsureNoReparsePointEscape(pkgCandidate, pkgRoot);
            if (File.Exists(pkgCandidate) || Directory.Exists(pkgCandidate)) return pkgCandidate;
        }
        // When neither location has the entry, the data-folder path is returned, so any later
        // not-found error refers to the script's own storage.
        return candidate;
    }

    private static void EnsureNoAlternateDataStream(string fullPath) {
        var root = Path.GetPathRoot(fullPath) ?? "";
        // The root, such as "C:\", is removed first so the drive colon is not counted. Any
        // remaining ':' is rejected, for example "C:\data\a.txt:hidden".
        var rest = fullPath[root.Length..];
        if (rest.Contains(':')) throw new ScriptRuntimeException("Script file access denied: NTFS alternate data streams are not allowed.");
    }

    private static void EnsurePathInsideRoot(string candidate, string root, string operation) {
        if (!IsPathInsideRoot(candidate, root)) throw new ScriptRuntimeException($"Script denied {operation} access outside its private folder.");
    }

    private static bool IsPathInsideRoot(string candidate, string root) {
        var normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var normalizedCandidate = Path.GetFullPath(candidate);
        // The root itself counts as inside, so a request that resolves to the folder itself
        // passes.
        if (string.Equals(normalizedCandidate, normalizedRoot, StringComparison.OrdinalIgnoreCase)) return true;
        // A separator is added after the root so that "/data/bot2" is not treated as inside
        // "/data/bot". Both separator characters are accepted, and the comparison ignores case.
        return normalizedCandidate.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || (Path.AltDirectorySeparatorChar != Path.DirectorySeparatorChar && normalizedCandidate.StartsWith(normalizedRoot + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    private static void EnsureNoReparsePointEscape(string candidate, string allowedRoot) {
        // Walk up from the candidate to the root and reject any existing reparse point on the way.
        var normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(allowedRoot));
        // A target that does not exist yet is checked from its parent folder, since a link can
        // only sit on a path part that already exists.
        var probe = File.Exists(candidate) || Directory.Exists(candidate) ? Path.GetFullPath(candidate) : Path.GetDirectoryName(Path.GetFullPath(candidate));
        // Path parts that do not exist are skipped, and the walk stops once it leaves the root or
        // runs out of parents.
        while (!string.IsNullOrEmpty(probe) && IsPathInsideRoot(probe, normalizedRoot)) {
            if (File.Exists(probe) || Directory.Exists(probe)) {
                try {
                    if ((File.GetAttributes(probe) & FileAttributes.ReparsePoint) != 0) throw new ScriptRuntimeException("Script file access denied: reparse points/junctions are not allowed inside script storage paths.");
                } catch (ScriptRuntimeException) {
                    // The error raised for a reparse point is rethrown unchanged, so the handler
                    // below does not wrap it a second time.
                    throw;
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) {
                    // I/O and permission errors during the check deny access instead of letting
                    // the path through.
                    throw new ScriptRuntimeException("Script file access denied while validating path: " + ex.Message);
                }
            }
            // The root itself is checked before the loop stops, so a root that is itself a link is
            // also rejected.
            if (string.Equals(Path.TrimEndingDirectorySeparator(probe), normalizedRoot, StringComparison.OrdinalIgnoreCase)) break;
            probe = Path.GetDirectoryName(probe);
        }
    }

    public string EvaluateTemplate(string text) {
        var sb = new StringBuilder();
        int i = 0;
        while (i < text.Length) {
            char c = text[i];
            if (c == '$' && i + 1 < text.Length && text[i + 1] == '+') {
                // `$+` joins the adjacent fragments: whitespace directly around
                // the splice disappears with it, mIRC-style `$address($me,3) $+ !authed`.
                while (sb.Length > 0 && char.IsWhiteSpace(sb[^1])) sb.Length--;
                i += 2;
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                continue;
            }
            if (c == '$' && i + 1 < text.Length && (char.IsLetter(text[i + 1]) || char.IsDigit(text[i + 1]))) {
                // EvaluateDollarCall returns the value together with the index just past the call,
                // and scanning resumes there.
                var (value, end) = EvaluateDollarCall(text, i);
                sb.Append(value);
                i = end;
                continue;
            }
            // A variable name is letters, digits and '_' after the '%', and it ends at the first
            // other character. So "%x." reads %x and then writes "." as literal text.
            if (c == '%' && i + 1 < text.Length && (char.IsLetter(text[i + 1]) || text[i + 1] == '_')) {
                int start = i + 1;
                int end = start;
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
                sb.Append(GetVariable(text[start..end]));
                i = end;
                continue;
            }
            // Any other character is copied unchanged, including a lone '$' or a '%' that does not
            // start a name, as in "100%".
            sb.Append(c);
            i++;
        }
        return sb.ToString();
    }
}
