/*
 * Parses one dollar-prefixed call out of template text and evaluates it, returning the value and
 * the index where scanning should resume. EvaluateDollarCall reads the name and matches the
 * parenthesised argument list. It splits that list with SplitTopLevelArgs and evaluates each
 * argument through EvaluateTemplate. It then consumes an optional dotted property such as .data or
 * .deg by appending it as one extra argument, and dispatches to an alias when HasAlias finds one,
 * otherwise to EvaluateIdentifier. The file also holds a shared random generator, two small INI
 * record types and a comparer that orders strings with embedded numbers numerically.
 */
using System.Text.RegularExpressions;

namespace TorreTia.Scripting;

public sealed partial class Interpreter
{
    /// <summary>
    /// Skips the character at textStart, the leading sign, and returns the evaluated value with the
    /// index just past everything consumed: the name, the parenthesised arguments and any
    /// recognised property suffix.
    /// </summary>
    private (string Value, int NextIndex) EvaluateDollarCall(string text, int textStart)
    {
        var index = textStart + 1;
        var identifierStart = index;
        // The name is a run of letters, digits and underscores; it can be empty when a
        // non-identifier character follows directly.
        while (index < text.Length && (char.IsLetterOrDigit(text[index]) || text[index] == '_'))
        {
            index++;
        }

        var name = text[identifierStart..index];
        // A purely numeric name followed by '-' keeps the dash, so "$2-" yields the name "2-" and
        // scanning resumes after the dash, while "$2" alone stays "2".
        if (index > identifierStart && text[identifierStart..index].All(char.IsDigit))
        {
            if (index < text.Length && text[index] == '-')
            {
                index++;
                name = text[identifierStart..index];
            }
        }

        // Without a '(' directly after the name this is a plain identifier with no arguments, and
        // the returned index points at the first character after the name so the caller keeps the
        // rest as text.
        if (index >= text.Length || text[index] != '(')
        {
            return (EvaluateIdentifier(name, []), index);
        }

        var argsStart = index + 1;
        // Depth counting finds the matching ')' across nested calls: for "$a(b(c),d)x" the cursor
        // stops on the ')' before 'x' and argsText is "b(c),d".
        var depth = 1;
        var cursor = argsStart;
        while (cursor < text.Length && depth > 0)
        {
            if (text[cursor] == '(')
            {
                depth++;
            }
            else if (text[cursor] == ')')
            {
                depth--;
            }

            // The cursor is not advanced past the closing paren, so it rests on it; if the parens
            // never balance, it reaches text.Length and the whole remaining text becomes the
            // argument list.
            if (depth > 0)
            {
                cursor++;
            }
        }

        var argsText = text[argsStart..cursor];
        // Steps over the closing ')' when one was found; an unclosed call ends at the end of the
        // text.
        var callEnd = cursor < text.Length ? cursor + 1 : cursor;

        // Only the condition and the chosen branch are passed to EvaluateTemplate; the branch not
        // taken is never evaluated. This returns before the property-suffix handling below, so a
        // suffix after $iif(...) stays in the text.
        if (string.Equals(name, "iif", StringComparison.OrdinalIgnoreCase))
        {
            var iifParts = SplitTopLevelArgs(argsText);
            if (iifParts.Count < 2)
            {
                throw new ScriptRuntimeException("$iif requires at least a condition and a true-value.");
            }

            var conditionText = EvaluateTemplate(iifParts[0]);
            // With no third part the false branch is the empty template.
            var pick = IsTruthy(conditionText) ? iifParts[1] : (iifParts.Count > 2 ? iifParts[2] : "");
            return (EvaluateTemplate(pick), callEnd);
        }

        var parsedArgs = SplitTopLevelArgs(argsText);
        // Every other function has all its arguments evaluated eagerly, in order, before any
        // dispatch.
        var args = parsedArgs.Select(EvaluateTemplate).ToList();
        // $var keeps its first argument exactly as written, trimmed but not evaluated, while any
        // later arguments stay evaluated.
        if (string.Equals(name, "var", StringComparison.OrdinalIgnoreCase) && parsedArgs.Count > 0)
        {
            args[0] = parsedArgs[0];
        }

        // Each block from here handles a dotted suffix for one function name: the letters after
        // '.' are read and, only when they form a recognised property, appended as a final
        // argument and consumed by moving callEnd. An unrecognised suffix is left in the text.
        // Each block tests a different name, so at most one suffix is consumed. For
        // $hget(t,k).data the args become [t, k, "data"].
        if (string.Equals(name, "hget", StringComparison.OrdinalIgnoreCase)
            && callEnd < text.Length
            && text[callEnd] == '.')
        {
            var tsStart = callEnd + 1;
            var tsEnd = tsStart;
            while (tsEnd < text.Length && char.IsLetter(text[tsEnd]))
            {
                tsEnd++;
            }

            var tsField = text[tsStart..tsEnd];
            if (tsField.Equals("item", StringComparison.OrdinalIgnoreCase) || tsField.Equals("data", StringComparison.OrdinalIgnoreCase))
            {
                args.Add(tsField);
                callEnd = tsEnd;
            }
        }

        // For $var only "value" is taken as a suffix.
        if (string.Equals(name, "var", StringComparison.OrdinalIgnoreCase)
            && callEnd < text.Length
            && text[callEnd] == '.')
        {
            var vsStart = callEnd + 1;
            var vsEnd = vsStart;
            while (vsEnd < text.Length && char.IsLetter(text[vsEnd]))
            {
                vsEnd++;
            }

            var vsField = text[vsStart..vsEnd];
            if (vsField.Equals("value", StringComparison.OrdinalIgnoreCase))
            {
                args.Add(vsField);
                callEnd = vsEnd;
            }
        }

        if (string.Equals(name, "hfind", StringComparison.OrdinalIgnoreCase)
            && callEnd < text.Length
            && text[callEnd] == '.')
        {
            var hfStart = callEnd + 1;
            var hfEnd = hfStart;
            while (hfEnd < text.Length && char.IsLetter(text[hfEnd]))
            {
                hfEnd++;
            }

            var hfField = text[hfStart..hfEnd];
            if (hfField.Equals("item", StringComparison.OrdinalIgnoreCase) || hfField.Equals("data", StringComparison.OrdinalIgnoreCase))
            {
                // Padding places the property at index 4: $hfind(t,x).item gives [t, x, "1", "w",
                // "item"]. Only index 2 receives "1"; any other missing slot below 4, including
                // indexes 0 and 1, gets "w".
                while (args.Count < 4)
                {
                    args.Add(args.Count == 2 ? "1" : "w");
                }

                args.Add(hfField);
                callEnd = hfEnd;
            }
        }

        // $min and $max accept one of five comparison modes as a suffix; $max(a,b).nick appends
        // "nick".
        if (string.Equals(name, "min", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "max", StringComparison.OrdinalIgnoreCase))
        {
            if (callEnd < text.Length && text[callEnd] == '.')
            {
                var modeStart = callEnd + 1;
                var modeEnd = modeStart;
                while (modeEnd < text.Length && char.IsLetter(text[modeEnd]))
                {
                    modeEnd++;
                }

                var mode = text[modeStart..modeEnd];
                if (mode.Equals("alpha", StringComparison.OrdinalIgnoreCase) ||
                    mode.Equals("alphacs", StringComparison.OrdinalIgnoreCase) ||
                    mode.Equals("alnum", StringComparison.OrdinalIgnoreCase) ||
                    mode.Equals("alnumcs", StringComparison.OrdinalIgnoreCase) ||
                    mode.Equals("nick", StringComparison.OrdinalIgnoreCase))
                {
                    args.Add(mode);
                    callEnd = modeEnd;
                }
            }
        }

        // The name scan above allows digits, which is how atan2 is read as one name.
        if (string.Equals(name, "bytes", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "sin", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "cos", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "tan", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "asin", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "acos", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "atan", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "atan2", StringComparison.OrdinalIgnoreCase))
        {
            if (callEnd < text.Length && text[callEnd] == '.')
            {
                var modeStart = callEnd + 1;
                var modeEnd = modeStart;
                while (modeEnd < text.Length && char.IsLetter(text[modeEnd]))
                {
                    modeEnd++;
                }

                var mode = text[modeStart..modeEnd];
                // $bytes accepts only .suf and the trigonometric names only .deg, so a mismatched
                // pair such as $sin(1).suf is left unconsumed.
                if ((string.Equals(name, "bytes", StringComparison.OrdinalIgnoreCase) && mode.Equals("suf", StringComparison.OrdinalIgnoreCase)) ||
                    (!string.Equals(name, "bytes", StringComparison.OrdinalIgnoreCase) && mode.Equals("deg", StringComparison.OrdinalIgnoreCase)))
                {
                    args.Add(mode);
                    callEnd = modeEnd;
                }
            }
        }

        // $disk takes one of five properties, for example $disk(x).free appends "free".
        if (string.Equals(name, "disk", StringComparison.OrdinalIgnoreCase) &&
            callEnd < text.Length && text[callEnd] == '.')
        {
            var diskModeStart = callEnd + 1;
            var diskModeEnd = diskModeStart;
            while (diskModeEnd < text.Length && char.IsLetter(text[diskModeEnd]))
            {
                diskModeEnd++;
            }

            var diskMode = text[diskModeStart..diskModeEnd];
            if (diskMode.Equals("free", StringComparison.OrdinalIgnoreCase) ||
                diskMode.Equals("size", StringComparison.OrdinalIgnoreCase) ||
                diskMode.Equals("path", StringComparison.OrdinalIgnoreCase) ||
                diskMode.Equals("label", StringComparison.OrdinalIgnoreCase) ||
                diskMode.Equals("type", StringComparison.OrdinalIgnoreCase))
            {
                args.Add(diskMode);
                callEnd = diskModeEnd;
            }
        }

        // $nick takes .pnick or .idle as a suffix.
        if (string.Equals(name, "nick", StringComparison.OrdinalIgnoreCase) && callEnd < text.Length && text[callEnd] == '.')
        {
            var modeStart = callEnd + 1;
            var modeEnd = modeStart;
            while (modeEnd < text.Length && char.IsLetter(text[modeEnd]))
            {
                modeEnd++;
            }

            var mode = text[modeStart..modeEnd];
            if (mode.Equals("pnick", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("idle", StringComparison.OrdinalIgnoreCase))
            {
                args.Add(mode);
                callEnd = modeEnd;
            }
        }

        if (string.Equals(name, "ial", StringComparison.OrdinalIgnoreCase) && callEnd < text.Length && text[callEnd] == '.')
        {
            var modeStart = callEnd + 1;
            var modeEnd = modeStart;
            while (modeEnd < text.Length && char.IsLetter(text[modeEnd]))
            {
                modeEnd++;
            }

            var mode = text[modeStart..modeEnd];
            if (mode.Equals("nick", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("user", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("host", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("addr", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("account", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("away", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("gecos", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("id", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("mark", StringComparison.OrdinalIgnoreCase))
            {
                // $ial pads to two arguments with "1": $ial(mask).host gives [mask, "1", "host"],
                // and $ial().host gives ["1", "1", "host"].
                while (args.Count < 2)
                {
                    args.Add("1");
                }

                args.Add(mode);
                callEnd = modeEnd;
            }
        }

        if (string.Equals(name, "ialchan", StringComparison.OrdinalIgnoreCase) &&
            callEnd < text.Length && text[callEnd] == '.')
        {
            var modeStart = callEnd + 1;
            var modeEnd = modeStart;
            while (modeEnd < text.Length && char.IsLetter(text[modeEnd]))
            {
                modeEnd++;
            }

            var mode = text[modeStart..modeEnd];
            if (mode.Equals("pnick", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("nick", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("user", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("host", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("addr", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("account", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("away", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("gecos", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("id", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("mark", StringComparison.OrdinalIgnoreCase))
            {
                // $ialchan pads to three: index 2 gets "1" and any earlier missing slot gets "".
                // $ialchan(mask,#c).nick gives [mask, #c, "1", "nick"]; $ialchan(mask).nick gives
                // [mask, "", "1", "nick"].
                while (args.Count < 3)
                {
                    args.Add(args.Count == 2 ? "1" : "");
                }

                args.Add(mode);
                callEnd = modeEnd;
            }
        }

        if (string.Equals(name, "file", StringComparison.OrdinalIgnoreCase) &&
            callEnd < text.Length && text[callEnd] == '.')
        {
            var modeStart = callEnd + 1;
            var modeEnd = modeStart;
            // Unlike the other suffix scans this one also takes digits, which md5, sha1, sha256,
            // sha384 and sha512 need; a letters-only scan would stop at "sha" and reject the
            // suffix.
            while (modeEnd < text.Length && (char.IsLetterOrDigit(text[modeEnd])))
            {
                modeEnd++;
            }

            var fileMode = text[modeStart..modeEnd];
            if (fileMode.Equals("size", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("ctime", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("mtime", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("atime", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("path", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("name", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("ext", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("isfile", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("isdir", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("exists", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("lines", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("md5", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("sha1", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("sha256", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("sha384", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("sha512", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("readonly", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("hidden", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("filename", StringComparison.OrdinalIgnoreCase) ||
                fileMode.Equals("fullpath", StringComparison.OrdinalIgnoreCase))
            {
                args.Add(fileMode);
                callEnd = modeEnd;
            }
        }

        if (string.Equals(name, "alias", StringComparison.OrdinalIgnoreCase) &&
            callEnd < text.Length && text[callEnd] == '.')
        {
            var modeStart = callEnd + 1;
            var modeEnd = modeStart;
            while (modeEnd < text.Length && char.IsLetter(text[modeEnd]))
            {
                modeEnd++;
            }

            var aliasMode = text[modeStart..modeEnd];
            // $alias takes only .fname.
            if (aliasMode.Equals("fname", StringComparison.OrdinalIgnoreCase))
            {
                args.Add(aliasMode);
                callEnd = modeEnd;
            }
        }

        if (string.Equals(name, "timer", StringComparison.OrdinalIgnoreCase) &&
            callEnd < text.Length && text[callEnd] == '.')
        {
            var timerFieldStart = callEnd + 1;
            var timerFieldEnd = timerFieldStart;
            while (timerFieldEnd < text.Length && char.IsLetter(text[timerFieldEnd]))
            {
                timerFieldEnd++;
            }

            var timerField = text[timerFieldStart..timerFieldEnd];
            // $timer accepts thirteen field names; pause and paused, com and command are all
            // accepted as separate suffixes and passed through unchanged.
            if (timerField.Equals("name", StringComparison.OrdinalIgnoreCase) ||
                timerField.Equals("secs", StringComparison.OrdinalIgnoreCase) ||
                timerField.Equals("delay", StringComparison.OrdinalIgnoreCase) ||
                timerField.Equals("reps", StringComparison.OrdinalIgnoreCase) ||
                timerField.Equals("com", StringComparison.OrdinalIgnoreCase) ||
                timerField.Equals("command", StringComparison.OrdinalIgnoreCase) ||
                timerField.Equals("pause", StringComparison.OrdinalIgnoreCase) ||
                timerField.Equals("paused", StringComparison.OrdinalIgnoreCase) ||
                timerField.Equals("status", StringComparison.OrdinalIgnoreCase) ||
                timerField.Equals("ticks", StringComparison.OrdinalIgnoreCase) ||
                timerField.Equals("runs", StringComparison.OrdinalIgnoreCase) ||
                timerField.Equals("errors", StringComparison.OrdinalIgnoreCase) ||
                timerField.Equals("last", StringComparison.OrdinalIgnoreCase))
            {
                args.Add(timerField);
                callEnd = timerFieldEnd;
            }
        }

        if (string.Equals(name, "chan", StringComparison.OrdinalIgnoreCase) &&
            callEnd < text.Length && text[callEnd] == '.')
        {
            var modeStart = callEnd + 1;
            var modeEnd = modeStart;
            while (modeEnd < text.Length && char.IsLetter(text[modeEnd]))
            {
                modeEnd++;
            }

            var chanMode = text[modeStart..modeEnd];
            // $chan accepts topic, mode, key or limit.
            if (chanMode.Equals("topic", StringComparison.OrdinalIgnoreCase) ||
                chanMode.Equals("mode", StringComparison.OrdinalIgnoreCase) ||
                chanMode.Equals("key", StringComparison.OrdinalIgnoreCase) ||
                chanMode.Equals("limit", StringComparison.OrdinalIgnoreCase))
            {
                args.Add(chanMode);
                callEnd = modeEnd;
            }
        }

        if (string.Equals(name, "ialmark", StringComparison.OrdinalIgnoreCase) &&
            callEnd < text.Length && text[callEnd] == '.')
        {
            var modeStart = callEnd + 1;
            var modeEnd = modeStart;
            while (modeEnd < text.Length && char.IsLetter(text[modeEnd]))
            {
                modeEnd++;
            }

            var mode = text[modeStart..modeEnd];
            if (mode.Equals("name", StringComparison.OrdinalIgnoreCase) ||
                mode.Equals("mark", StringComparison.OrdinalIgnoreCase))
            {
                // $ialmark pads to two arguments with "1": $ialmark(x).mark gives [x, "1",
                // "mark"].
                while (args.Count < 2)
                {
                    args.Add("1");
                }

                args.Add(mode);
                callEnd = modeEnd;
            }
        }

        if (string.Equals(name, "comchan", StringComparison.OrdinalIgnoreCase) &&
            callEnd < text.Length && text[callEnd] == '.')
        {
            var cmodeStart = callEnd + 1;
            var cmodeEnd = cmodeStart;
            while (cmodeEnd < text.Length && char.IsLetter(text[cmodeEnd]))
            {
                cmodeEnd++;
            }

            var ccmode = text[cmodeStart..cmodeEnd];
            // $comchan accepts op, help or voice.
            if (ccmode.Equals("op", StringComparison.OrdinalIgnoreCase) ||
                ccmode.Equals("help", StringComparison.OrdinalIgnoreCase) ||
                ccmode.Equals("voice", StringComparison.OrdinalIgnoreCase))
            {
                args.Add(ccmode);
                callEnd = cmodeEnd;
            }
        }

        // An alias with this name is called in preference to the built-in, in identifier mode,
        // with the evaluated arguments including any appended property.
        if (HasAlias(name))
        {
            return (CallAlias(name, args, asIdentifier: true), callEnd);
        }

        return (EvaluateIdentifier(name, args), callEnd);
    }
    /// <summary>
    /// Splits on commas that are not nested inside parentheses and trims each piece: "a, $f(b,c)
    /// ,d" gives ["a", "$f(b,c)", "d"].
    /// </summary>
    private static List<string> SplitTopLevelArgs(string text)
    {
        var args = new List<string>();
        // Empty text means zero arguments, so "$f()" passes an empty list rather than one empty
        // string; whitespace-only text still yields one empty argument after trimming.
        if (text.Length == 0)
        {
            return args;
        }

        var depth = 0;
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '(')
            {
                depth++;
            }
            else if (text[i] == ')')
            {
                // A stray ')' drives depth negative, after which no later comma splits the text.
                depth--;
            }
            else if (text[i] == ',' && depth == 0)
            {
                args.Add(text[start..i].Trim());
                start = i + 1;
            }
        }

        // The text after the last top-level comma is always added, so a trailing comma gives a
        // final empty argument: "a," gives ["a", ""].
        args.Add(text[start..].Trim());
        return args;
    }
    /// <summary>
    /// Static, so one generator is shared by every Interpreter instance.
    /// </summary>
    private static readonly Random _rand = new();
    /// <summary>
    /// A named INI section whose items are kept in a list, so their order is preserved and repeated
    /// keys can coexist.
    /// </summary>
    private sealed class IniSection
    {
        public required string Name { get; init; }
        public List<IniItem> Items { get; } = [];
    }
    private sealed class IniItem
    {
        public required string Key { get; init; }
        public required string Value { get; init; }
    }
    /// <summary>
    /// Splits each string into runs of digits and non-digits and compares them run by run. Two
    /// digit runs compare as numbers; anything else compares as ordinal strings, ignoring case
    /// unless caseSensitive is set. "file2" sorts before "file10": the runs ["file","2"] and
    /// ["file","10"] tie on "file", then 2 &lt; 10.
    /// </summary>
    private sealed class NaturalStringComparer(bool caseSensitive) : IComparer<string>
    {
        public int Compare(string? x, string? y)
        {
            // Nulls compare as empty strings, so null and "" are equal.
            x ??= "";
            y ??= "";
            var leftParts = Regex.Matches(x, @"\d+|\D+").Select(m => m.Value).ToList();
            var rightParts = Regex.Matches(y, @"\d+|\D+").Select(m => m.Value).ToList();

            for (var i = 0; i < Math.Min(leftParts.Count, rightParts.Count); i++)
            {
                // Only when both runs parse as long is the comparison numeric; a digit run beyond
                // long range, or one facing a letter run, falls back to string comparison. Numeric
                // equality ignores leading zeros, so "a01" and "a1" compare equal.
                var comparison = long.TryParse(leftParts[i], out var leftNumber) && long.TryParse(rightParts[i], out var rightNumber)
                    ? leftNumber.CompareTo(rightNumber)
                    : string.Compare(leftParts[i], rightParts[i], caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
                if (comparison != 0)
                {
                    return comparison;
                }
            }

            // When all shared runs tie, the string with fewer runs sorts first, so "a" sorts
            // before "a1".
            return leftParts.Count.CompareTo(rightParts.Count);
        }
    }
}
