/*
 * Implements the interpreter's text built-ins. These cover token lists split on a delimiter,
 * substring, search and replace helpers, random values, stripping of mIRC control codes, regex
 * matching with stored results, numeric predicates and hash-table lookups. Each Eval method
 * receives already-evaluated string arguments and returns a string, falling back to the input
 * text, "0" or "" when arguments are missing or do not parse. Token functions take the delimiter
 * as a character code, keep empty tokens, and rejoin with the same delimiter; positions are
 * 1-based and negative values count from the end. EvalRegex stores each successful Match in
 * _regexMatches under a name that EvalRegml later reads, so the call order between them matters.
 * The paired case-sensitive variants use Ordinal comparison where the others use
 * OrdinalIgnoreCase.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TorreTia.Scripting
{
public sealed partial class Interpreter
{
    // ===== Token identifier set — MIRC $xxxtok =====

    private static string EvalRemTok(List<string> args)
    {
        // $remtok(text, token, N[, char])
        if (args.Count < 3) return args.Count > 0 ? args[0] : "";
        var text = args[0];
        var token = args[1];
        int n = 0;
        int ai = 2;
        // With four arguments the third is the occurrence N and the fourth the delimiter code;
        // with three, N stays 0 and the third is the delimiter. An unparsable N or code returns
        // the text unchanged.
        if (args.Count >= 4 && !int.TryParse(args[2], out n)) return text;
        if (args.Count >= 4) ai = 3;
        if (!int.TryParse(args[ai], out int delNum)) return text;
        var delimChar = (char)delNum;
        // Empty text gives no tokens rather than one empty token, so removing from "" yields "".
        // Split keeps empty tokens, so "a..b" has three.
        var parts = text.Length == 0 ? new List<string>() : text.Split(delimChar).ToList();
        // N of 0 removes every token equal to the token, ignoring case.
        if (n == 0)
            parts.RemoveAll(p => string.Equals(p, token, StringComparison.OrdinalIgnoreCase));
        else
        {
            var indices = Enumerable.Range(0, parts.Count)
                                    .Where(i => string.Equals(parts[i], token, StringComparison.OrdinalIgnoreCase))
                                    .ToList();
            // N counts among matching tokens only: positive N is the Nth match and negative N
            // counts back from the last. Example: matches at token indices [0,2,4] with N=-1 give
            // idx 2, removing token 4. An N beyond the match count removes nothing.
            int idx = n > 0 ? n - 1 : indices.Count + n;
            if (idx >= 0 && idx < indices.Count) parts.RemoveAt(indices[idx]);
        }
        return string.Join(delimChar, parts);
    }

    /// <summary>
    /// Deletes the Nth token, with negative N counting from the end via NormalizeTokenIndex. N of 0
    /// or out of range leaves the tokens as they were.
    /// </summary>
    private static string EvalDelTok(List<string> args)
    {
        if (args.Count < 3) return args.Count > 0 ? args[0] : "";
        var text = args[0];
        if (!int.TryParse(args[1], out int n)) return text;
        if (!int.TryParse(args[2], out int delNum)) return text;
        var delimChar = (char)delNum;
        var parts = text.Length == 0 ? new List<string>() : text.Split(delimChar).ToList();
        n = NormalizeTokenIndex(n, parts.Count);
        if (n >= 1 && n <= parts.Count) parts.RemoveAt(n - 1);
        return string.Join(delimChar, parts);
    }

    /// <summary>
    /// Overwrites the Nth token with the value and never adds one, so an index past the end changes
    /// nothing.
    /// </summary>
    private static string EvalPutTok(List<string> args)
    {
        if (args.Count < 4) return args.Count > 0 ? args[0] : "";
        var text = args[0];
        var value = args[1];
        if (!int.TryParse(args[2], out int n)) return text;
        if (!int.TryParse(args[3], out int delNum)) return text;
        var delimChar = (char)delNum;
        var parts = text.Length == 0 ? new List<string>() : text.Split(delimChar).ToList();
        n = NormalizeTokenIndex(n, parts.Count);
        if (n >= 1 && n <= parts.Count) parts[n - 1] = value;
        return string.Join(delimChar, parts);
    }

    private static string EvalInsTok(List<string> args)
    {
        if (args.Count < 4) return args.Count > 0 ? args[0] : "";
        var text = args[0];
        var value = args[1];
        if (!int.TryParse(args[2], out int n)) return text;
        if (!int.TryParse(args[3], out int delNum)) return text;
        var delimChar = (char)delNum;
        var parts = text.Length == 0 ? new List<string>() : text.Split(delimChar).ToList();
        // Negative N is mapped so -1 inserts after the last token: with 3 tokens, -1 becomes 4.
        // The clamp then makes 0 insert at the front and any large N append.
        if (n < 0) n = parts.Count + n + 2;
        n = Math.Clamp(n, 1, parts.Count + 1);
        parts.Insert(n - 1, value);
        return string.Join(delimChar, parts);
    }

    private static string EvalFindTok(List<string> args)
    {
        // $findtok(text, token, N, char)
        if (args.Count < 4) return "0";
        var text = args[0];
        var token = args[1];
        if (!int.TryParse(args[2], out int n)) return "0";
        if (!int.TryParse(args[3], out int delNum)) return "0";
        // Empty text has no tokens, so any search in it returns 0.
        var parts = text.Length == 0 ? Array.Empty<string>() : text.Split((char)delNum);
        var indices = Enumerable.Range(0, parts.Length)
                                .Where(i => string.Equals(parts[i], token, StringComparison.OrdinalIgnoreCase))
                                .ToList();
        if (indices.Count == 0) return "0";
        // N of 0 is read as the first match, not as a request for the match count.
        if (n == 0) n = 1;
        int idx = n > 0 ? n - 1 : indices.Count + n;
        if (idx < 0 || idx >= indices.Count) return "0";
        // Returns the 1-based token position of the chosen match. Example: text "a.b.a" split on
        // '.', token "a", N=2: matches at [0,2], idx 1, result 3.
        return (indices[idx] + 1).ToString();
    }

    private static string EvalIsTok(List<string> args)
    {
        // $istok(text, token, char)  → contains? "1" : "0"
        if (args.Count < 3) return "0";
        var text = args[0];
        var token = args[1];
        if (!int.TryParse(args[2], out int delNum)) return "0";
        // Empty text is not special-cased here: Split yields one empty token, so an empty token is
        // reported as found in empty text.
        var parts = text.Split((char)delNum);
        bool found = parts.Any(p => string.Equals(p, token, StringComparison.OrdinalIgnoreCase));
        return found ? "1" : "0";
    }

    // ===== Token set — CASE-SENSITIVE variants =====

    private static string EvalAddTokCaseSensitive(List<string> args)
    {
        if (args.Count < 3) return args.Count > 0 ? args[0] : "";
        if (!int.TryParse(args[2], out int delNum)) return args[0];
        var delimChar = (char)delNum;
        var parts = args[0].Length == 0 ? new List<string>() : args[0].Split(delimChar).ToList();
        // Tokens are compared by ordinal value, so a differently cased copy of an existing token
        // is still appended.
        if (!parts.Contains(args[1], StringComparer.Ordinal)) parts.Add(args[1]);
        return string.Join(delimChar, parts);
    }

    /// <summary>
    /// Same argument layout and occurrence selection as EvalRemTok, but tokens must match with
    /// exact case.
    /// </summary>
    private static string EvalRemTokCaseSensitive(List<string> args)
    {
        if (args.Count < 3) return args.Count > 0 ? args[0] : "";
        int n = 0; int ai = 2;
        if (args.Count >= 4 && !int.TryParse(args[2], out n)) return args[0];
        if (args.Count >= 4) ai = 3;
        if (!int.TryParse(args[ai], out int delNum)) return args[0];
        var delimChar = (char)delNum;
        var parts = args[0].Length == 0 ? new List<string>() : args[0].Split(delimChar).ToList();
        if (n == 0)
            parts.RemoveAll(p => string.Equals(p, args[1], StringComparison.Ordinal));
        else
        {
            var indices = Enumerable.Range(0, parts.Count)
                .Where(i => string.Equals(parts[i], args[1], StringComparison.Ordinal)).ToList();
            int idx = n > 0 ? n - 1 : indices.Count + n;
            if (idx >= 0 && idx < indices.Count) parts.RemoveAt(indices[idx]);
        }
        return string.Join(delimChar, parts);
    }

    /// <summary>
    /// Same as EvalFindTok with exact-case matching; N of 0 again means the first match.
    /// </summary>
    private static string EvalFindTokCaseSensitive(List<string> args)
    {
        if (args.Count < 4) return "0";
        if (!int.TryParse(args[2], out int n)) return "0";
        if (!int.TryParse(args[3], out int delNum)) return "0";
        var parts = args[0].Length == 0 ? Array.Empty<string>() : args[0].Split((char)delNum);
        var indices = Enumerable.Range(0, parts.Length)
            .Where(i => string.Equals(parts[i], args[1], StringComparison.Ordinal)).ToList();
        if (indices.Count == 0) return "0";
        if (n == 0) n = 1;
        int idx = n > 0 ? n - 1 : indices.Count + n;
        if (idx < 0 || idx >= indices.Count) return "0";
        return (indices[idx] + 1).ToString();
    }

    private static string EvalIsTokCaseSensitive(List<string> args)
    {
        if (args.Count < 3) return "0";
        if (!int.TryParse(args[2], out int delNum)) return "0";
        var parts = args[0].Split((char)delNum);
        return parts.Any(p => string.Equals(p, args[1], StringComparison.Ordinal)) ? "1" : "0";
    }

    private static string EvalRepTok(List<string> args)
    {
        // Arguments are text, old token, new token and delimiter code; a missing or bad delimiter
        // returns the text.
        if (args.Count < 4 || !int.TryParse(args[3], out int delNum)) return args.Count > 0 ? args[0] : "";
        var delimChar = (char)delNum;
        // Empty text splits into one empty token here, so an empty old token turns "" into the new
        // token.
        var parts = args[0].Split(delimChar);
        // Replaces every match, ignoring case; there is no N selecting one occurrence.
        for (int i = 0; i < parts.Length; i++)
            if (string.Equals(parts[i], args[1], StringComparison.OrdinalIgnoreCase)) parts[i] = args[2];
        return string.Join(delimChar, parts);
    }

    private static string EvalRepTokCaseSensitive(List<string> args)
    {
        if (args.Count < 4 || !int.TryParse(args[3], out int delNum)) return args.Count > 0 ? args[0] : "";
        var delimChar = (char)delNum;
        // Same as EvalRepTok, replacing every token that matches with exact case.
        var parts = args[0].Split(delimChar);
        for (int i = 0; i < parts.Length; i++)
            if (string.Equals(parts[i], args[1], StringComparison.Ordinal)) parts[i] = args[2];
        return string.Join(delimChar, parts);
    }

    // ===== String functions — case-sensitive variants =====

    private static string EvalReplaceCaseSensitive(List<string> args)
    {
        if (args.Count < 3) return args.Count > 0 ? args[0] : "";
        var result = args[0];
        // Pairs are applied one after another on the running result, as in EvalReplace, with
        // exact-case matching. A trailing unpaired argument is ignored, and empty finds are
        // skipped because String.Replace rejects an empty old value.
        for (int i = 1; i + 1 < args.Count; i += 2)
            if (args[i].Length > 0)
                result = result.Replace(args[i], args[i + 1], StringComparison.Ordinal);
        return result;
    }

    private static string EvalRemoveCaseSensitive(List<string> args)
    {
        if (args.Count < 2) return args.Count > 0 ? args[0] : "";
        var result = args[0];
        // Each match string is removed from the output of the previous removal, with exact case.
        for (int i = 1; i < args.Count; i++)
            if (args[i].Length > 0)
                result = result.Replace(args[i], "", StringComparison.Ordinal);
        return result;
    }

    private static string EvalPosCaseSensitive(List<string> args)
    {
        if (args.Count < 2 || args[1].Length == 0) return "0";
        // The optional third argument is a 1-based start; values below 1 start at the beginning.
        int start = 0;
        if (args.Count > 2 && int.TryParse(args[2], out int from))
            start = Math.Max(0, from - 1);
        // A start at or past the end can hold no match, and this check also keeps IndexOf from
        // getting a start beyond the string.
        if (start >= args[0].Length) return "0";
        int idx = args[0].IndexOf(args[1], start, StringComparison.Ordinal);
        return idx >= 0 ? (idx + 1).ToString() : "0";
    }

    /// <summary>
    /// Maps a negative 1-based token index to its position from the end: with count 5, -1 gives 5
    /// and -5 gives 1, while -6 gives 0, which callers treat as out of range. Non-negative values
    /// pass through, so 0 stays 0.
    /// </summary>
    private static int NormalizeTokenIndex(int n, int count)
    {
        if (n >= 0) return n;
        return count + n + 1;
    }

    // ===== Random =====

    private static string EvalRands(List<string> args)
    {
        if (args.Count < 2) return "";
        if (int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int i1)
            && int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int i2))
        {
            // Reversed bounds are swapped, and equal bounds return that value without drawing.
            if (i1 > i2) (i1, i2) = (i2, i1);
            if (i1 == i2) return i1.ToString(CultureInfo.InvariantCulture);
            if (i2 == int.MaxValue)
            {
                // Avoid the overflow in RandomNumberGenerator.GetInt32 when the
                // exclusive upper bound would be Int32.MaxValue + 1.
                Span<byte> rb = stackalloc byte[8];
                RandomNumberGenerator.Fill(rb);
                ulong raw = BitConverter.ToUInt64(rb);
                // The span i2 - i1 + 1 is formed in 64-bit arithmetic, and raw % range is below
                // it, so the result stays within [i1, i2]. Example: i1 = 10 gives a span of
                // int.MaxValue - 9.
                ulong range = (ulong)i2 - (ulong)i1 + 1UL;
                return (i1 + (long)(raw % range)).ToString(CultureInfo.InvariantCulture);
            }
            return RandomNumberGenerator.GetInt32(i1, i2 + 1).ToString(CultureInfo.InvariantCulture);
        }
        // Single-char pair
        if (args[0].Length == 1 && args[1].Length == 1)
        {
            // Reached only when either value is not an integer. If both are single characters, a
            // random character between their UTF-16 codes inclusive is returned, so "a" and "e"
            // give one of a through e. Other input returns empty.
            ushort a = (ushort)args[0][0]; ushort b = (ushort)args[1][0];
            ushort lo = Math.Min(a, b); ushort hi = Math.Max(a, b);
            return ((char)RandomNumberGenerator.GetInt32(lo, hi + 1)).ToString();
        }
        return "";
    }

    // ===== Random letter or number =====

    private static string EvalRand(List<string> args)
    {
        // Unlike EvalRands this draws from _rand and returns "0" rather than empty on bad input.
        if (args.Count < 2) return "0";
        int a, b;
        // Letter range
        if (args[0].Length == 1 && args[1].Length == 1
            && char.IsLetter(args[0][0]) && char.IsLetter(args[1][0]))
        {
            // Letter bounds are ordered by UTF-16 code, so "A" and "z" can also yield the
            // punctuation that lies between 'Z' and 'a'.
            char lo = args[0][0], hi = args[1][0];
            if (lo > hi) (lo, hi) = (hi, lo);
            return ((char)_rand.Next(lo, hi + 1)).ToString();
        }
        // Numeric range
        if (!int.TryParse(args[0], out a) || !int.TryParse(args[1], out b)) return "0";
        // Single digits such as "3" and "7" are not letters, so they reach this numeric path.
        if (a > b) (a, b) = (b, a);
        return _rand.Next(a, b + 1).ToString(CultureInfo.InvariantCulture);
    }

    // ===== Token counting =====

    private static string EvalNumTok(List<string> args)
    {
        // $numtok(text, char)
        if (args.Count < 2) return "0";
        if (!int.TryParse(args[1], out int delNum)) return "0";
        // Empty text returns 0 before splitting, since Split would give one empty token.
        if (args[0].Length == 0) return "0"; // Empty string: no tokens (mIRC convention)
        // Split keeps empty tokens, so "a..b" counts 3 and a trailing delimiter adds one more.
        return args[0].Split((char)delNum).Length.ToString();
    }

    // ===== String edge extraction =====

    private static string EvalLeft(List<string> args)
    {
        if (args.Count < 2 || !int.TryParse(args[1], out int n)) return "";
        var text = args[0];
        // Negative counts act as 0 and return empty; counts past the length return the whole text.
        n = Math.Max(0, n);
        return text.Substring(0, Math.Min(n, text.Length));
    }

    private static string EvalRight(List<string> args)
    {
        if (args.Count < 2 || !int.TryParse(args[1], out int n)) return "";
        var text = args[0];
        n = Math.Max(0, n);
        // Takes the last n characters; n above the length starts at 0 and returns the whole text.
        return text[Math.Max(0, text.Length - n)..];
    }

    private static string EvalMid(List<string> args)
    {
        // $mid(text, start, len) — start is 1-based
        if (args.Count < 3 || !int.TryParse(args[1], out int start) || !int.TryParse(args[2], out int len)) return "";
        var text = args[0];
        // Start is clamped to at least 1 and converted to 0-based, capped at the length; the
        // length is cut to what remains. Example: "hello", 2, 3 gives s=1, l=3, "ell". A negative
        // length or a start past the end yields empty.
        int s = Math.Min(Math.Max(1, start) - 1, text.Length);
        int l = Math.Max(0, Math.Min(len, text.Length - s));
        return text.Substring(s, l);
    }

    // ===== String manipulation =====

    private static string EvalReplace(List<string> args)
    {
        // $replace(s, find1, repl1, find2, repl2, ...) — simple sequenced replacements
        if (args.Count < 3) return args.Count > 0 ? args[0] : "";
        var result = args[0];
        // Because pairs run in order, ("ab","a","b","b","c") gives "cc": the first pair makes "bb"
        // and the second turns both into "c". Empty finds are skipped since String.Replace rejects
        // an empty old value.
        for (int i = 1; i + 1 < args.Count; i += 2)
        {
            if (args[i].Length == 0) continue;
            result = result.Replace(args[i], args[i + 1], StringComparison.OrdinalIgnoreCase);
        }
        return result;
    }

    private static string EvalRemove(List<string> args)
    {
        // $remove(text, match1, match2, ...) — remove all occurrences
        if (args.Count < 2) return args.Count > 0 ? args[0] : "";
        var result = args[0];
        for (int i = 1; i < args.Count; i++)
        {
            if (args[i].Length == 0) continue;
            // Each match string is removed from the result of the previous removal, ignoring case.
            result = result.Replace(args[i], "", StringComparison.OrdinalIgnoreCase);
        }
        return result;
    }

    private static string EvalPos(List<string> args)
    {
        // $pos(text, match, [startPos]) → 1-based index or 0
        if (args.Count < 2 || args[1].Length == 0) return "0";
        int start = 0;
        // The optional start is 1-based; values below 1 search from the beginning.
        if (args.Count > 2 && int.TryParse(args[2], out int from)) start = Math.Max(0, from - 1);
        if (start >= args[0].Length) return "0";
        // The returned position is 1-based, and 0 means no match.
        int idx = args[0].IndexOf(args[1], start, StringComparison.OrdinalIgnoreCase);
        return idx >= 0 ? (idx + 1).ToString() : "0";
    }

    private static string EvalCount(List<string> args)
    {
        // $count(text, search) → number of non-overlapping occurrences
        if (args.Count < 2 || args[1].Length == 0) return "0";
        int count = 0;
        int pos = 0;
        // The loop stops once too few characters remain for a match. After each hit the search
        // resumes past it, so counting "aa" in "aaaa" gives 2, not 3.
        while (pos <= args[0].Length - args[1].Length)
        {
            int idx = args[0].IndexOf(args[1], pos, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) break;
            count++;
            pos = idx + Math.Max(1, args[1].Length);
        }
        return count.ToString();
    }

    private static string EvalCountCaseSensitive(List<string> args)
    {
        // case-sensitive occurrence counting
        if (args.Count < 2 || args[1].Length == 0) return "0";
        // Same non-overlapping scan as EvalCount with exact-case matching.
        var text = args[0];
        var search = args[1];
        int count = 0;
        int pos = 0;
        while (pos <= text.Length - search.Length)
        {
            int idx = text.IndexOf(search, pos, StringComparison.Ordinal);
            if (idx < 0) break;
            count++;
            pos = idx + Math.Max(1, search.Length);
        }
        return count.ToString(CultureInfo.InvariantCulture);
    }

    private static string EvalInsert(List<string> args)
    {
        // $insert(text, new, position)
        if (args.Count < 3 || !int.TryParse(args[2], out int pos)) return args.Count > 0 ? args[0] : "";
        var text = args[0];
        // Negative positions count from the end so -1 appends: "abc" with -1 becomes 4, idx 3. The
        // clamp makes 0 or 1 insert at the front and large values append.
        if (pos < 0) pos = text.Length + pos + 2;
        int idx = Math.Clamp(pos - 1, 0, text.Length);
        return text.Insert(idx, args[1]);
    }

    private static string EvalQuote(List<string> args)
    {
        if (args.Count == 0) return "\"\"";
        // The text is wrapped as-is; quotes inside it are not escaped.
        return "\"" + args[0] + "\"";
    }

    private static string EvalNoQuote(List<string> args)
    {
        if (args.Count == 0) return "";
        // Whitespace is trimmed first, then one pair of enclosing double quotes is removed; a lone
        // quote character stays.
        var s = args[0].Trim();
        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"')
            return s[1..^1];
        return s;
    }

    private static string EvalStr(List<string> args)
    {
        var text = args.Count > 0 ? args[0] : "";
        // Zero repeats give empty, as do a negative or missing count.
        if (args.Count < 2 || !int.TryParse(args[1], out int times) || times < 0) return "";
        return string.Concat(Enumerable.Repeat(text, times));
    }

    private static string EvalChr(List<string> args)
    {
        // Codes are limited to one UTF-16 unit, 0 through 0xFFFF, and 0 yields a NUL character.
        if (args.Count <= 0 || !int.TryParse(args[0], out int code) || code is < 0 or > 0xFFFF) return "";
        return ((char)code).ToString();
    }

    private static string EvalAsc(List<string> args)
    {
        if (args.Count <= 0 || args[0].Length == 0) return "0";
        // Only the first UTF-16 unit is read, so a character outside the Basic Multilingual Plane
        // returns its high surrogate code.
        int code = args[0][0];
        return code.ToString();
    }

    /// <summary>Strip mIRC formatting codes (bold, underline, colors, reverse, italic) from text.</summary>
    private static string StripMircCodes(string text)
    {
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            // mIRC formatting control characters to strip
            if (c == '\x02' || c == '\x0F' || c == '\x11' || c == '\x16' || c == '\x1D' || c == '\x1F')
            { i++; continue; }
            // Color code: \x03 followed by optional fg[,bg]
            if (c == '\x03')
            {
                // After the color character up to two foreground digits are skipped. A comma
                // belongs to the code only when a digit follows it, so "\x034,x" keeps ",x" while
                // "\x0304,12x" leaves "x".
                i++;
                i = SkipDigits(text, i, 2);
                if (i < text.Length && text[i] == ',' && i + 1 < text.Length && char.IsDigit(text[i + 1]))
                {
                    i++;
                    i = SkipDigits(text, i, 2);
                }
                continue;
            }
            sb.Append(c);
            i++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the index just past at most maxCount consecutive digits from start, or start itself
    /// when none are there.
    /// </summary>
    private static int SkipDigits(string text, int start, int maxCount)
    {
        int p = start;
        for (int j = 0; p < text.Length && j < maxCount && char.IsDigit(text[p]); p++, j++) ;
        return p;
    }

    private string EvalRegex(List<string> args)
    {
        if (args.Count < 2) return "0";
        // With three arguments the first names the match slot; with two, the unnamed slot "" is
        // used.
        string name = args.Count >= 3 ? args[0] : "";
        string text = args.Count >= 3 ? args[1] : args[0];
        string pattern = args.Count >= 3 ? args[2] : args[1];
        try
        {
            var m = Regex.Match(text, pattern);
            // A successful match is stored under its name for EvalRegml. A failed match or invalid
            // pattern removes any earlier entry, so later reads for that name don't return stale
            // groups.
            if (m.Success)
                _regexMatches[name] = m;
            else
                _regexMatches.Remove(name);
            return m.Success ? "1" : "0";
        }
        catch (ArgumentException)
        {
            _regexMatches.Remove(name);
            return "0";
        }
        catch (RegexMatchTimeoutException)
        {
            _regexMatches.Remove(name);
            return "0";
        }
    }

    private string EvalRegml(List<string> args)
    {
        // Three arguments with an integer third run a fresh match of text and pattern without
        // touching stored matches. A non-integer third falls through to the stored-match form
        // below.
        if (args.Count >= 3 && int.TryParse(args[2], out var n))
        {
            try
            {
                var m = Regex.Match(args[0], args[1]);
                if (!m.Success) return "";
                // Index 0 returns the number of capture groups, excluding the whole match, so
                // pattern "(a)(b)" gives 2. Other indices return that group's value, or empty when
                // out of range.
                if (n == 0) return Math.Max(0, m.Groups.Count - 1).ToString(CultureInfo.InvariantCulture);
                return n > 0 && n < m.Groups.Count ? m.Groups[n].Value : "";
            }
            catch (ArgumentException)
            {
                return "";
            }
            catch (RegexMatchTimeoutException)
            {
                return "";
            }
        }

        string name;
        int groupIndex;
        // A single integer argument reads the unnamed slot; otherwise the first argument names the
        // slot and the second is the group index.
        if (args.Count == 1 && int.TryParse(args[0], out groupIndex))
        {
            name = "";
        }
        else if (args.Count >= 2 && int.TryParse(args[1], out groupIndex))
        {
            name = args[0];
        }
        else
        {
            return "";
        }

        if (!_regexMatches.TryGetValue(name, out var lastMatch) || !lastMatch.Success)
            return groupIndex == 0 ? "0" : "";
        if (groupIndex == 0)
            return Math.Max(0, lastMatch.Groups.Count - 1).ToString(CultureInfo.InvariantCulture);
        return groupIndex > 0 && groupIndex < lastMatch.Groups.Count
            ? lastMatch.Groups[groupIndex].Value
            : "";
    }

    private static string EvalRegSubEx(List<string> args)
    {
        // $regsubex(text, regex, replacement)
        if (args.Count < 3) return args.Count > 0 ? args[0] : "";
        // The replacement uses .NET substitution syntax such as $1; an invalid pattern returns the
        // text unchanged.
        try { return Regex.Replace(args[0], args[1], args[2]); }
        catch (ArgumentException) { return args[0]; }
    }

    private static string EvalReplaceX(List<string> args, bool caseSensitive)
    {
        if (args.Count < 3) return args.Count > 0 ? args[0] : "";
        var text = args[0];
        // Empty finds are dropped because a zero-length match would leave pos unchanged and the
        // scan would never advance.
        var replacements = new List<(string Find, string Replacement)>();
        for (int i = 1; i + 1 < args.Count; i += 2)
        {
            if (args[i].Length > 0)
                replacements.Add((args[i], args[i + 1]));
        }
        if (replacements.Count == 0) return text;

        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var sb = new StringBuilder();
        int pos = 0;
        // Scans once, left to right: at each position the first pair in argument order whose find
        // matches is emitted and skipped, otherwise one character is copied. Replaced text is
        // never rescanned, so ("ab","a","b","b","c") gives "bc" where EvalReplace gives "cc".
        while (pos < text.Length)
        {
            (string Find, string Replacement)? matched = null;
            // Argument order settles overlaps: with finds "a" then "ab", text "ab" matches "a"
            // first.
            foreach (var item in replacements)
            {
                if (pos + item.Find.Length <= text.Length && text.AsSpan(pos, item.Find.Length).Equals(item.Find.AsSpan(), comparison))
                {
                    matched = item;
                    break;
                }
            }
            if (matched is { } found)
            {
                sb.Append(found.Replacement);
                pos += found.Find.Length;
            }
            else
            {
                sb.Append(text[pos]);
                pos++;
            }
        }
        return sb.ToString();
    }

    private static string EvalCharClass(List<string> args, Func<char, bool> predicate)
    {
        // Empty input returns "0" even though All is true for no characters.
        return args.Count > 0 && args[0].Length > 0 && args[0].All(predicate) ? "1" : "0";
    }

    /// <summary>
    /// char.IsDigit accepts any Unicode decimal digit, not only 0 to 9.
    /// </summary>
    private static bool IsHexDigit(char c)
        => char.IsDigit(c) || (c is >= 'a' and <= 'f') || (c is >= 'A' and <= 'F');

    private static string EvalIntegerParity(List<string> args, bool wantOdd)
    {
        if (args.Count == 0
            || !long.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            return "0";
        // The remainder keeps the dividend's sign, so -3 % 2 is -1, and Math.Abs lets negative odd
        // numbers count as odd. Non-integers return "0" for both parity checks.
        bool isOdd = Math.Abs(value % 2) == 1;
        return isOdd == wantOdd ? "1" : "0";
    }

    private static string EvalSign(List<string> args)
    {
        if (args.Count == 0 || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return "0";
        // Returns -1, 0 or 1 for negative, zero or positive input.
        return Math.Sign(value).ToString(CultureInfo.InvariantCulture);
    }

    private static string EvalClamp(List<string> args)
    {
        if (args.Count < 3
            || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || !double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lower)
            || !double.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var upper))
            return "0";
        // Math.Clamp throws when min exceeds max, so reversed bounds are swapped first; clamping
        // 15 to (10, 0) gives 10.
        if (lower > upper)
            (lower, upper) = (upper, lower);
        return FormatNumber(Math.Clamp(value, lower, upper));
    }

    private static string EvalBetween(List<string> args)
    {
        if (args.Count < 3
            || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || !double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lower)
            || !double.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var upper))
            return "0";
        if (lower > upper)
            (lower, upper) = (upper, lower);
        // Both bounds are inclusive.
        return value >= lower && value <= upper ? "1" : "0";
    }

    private static string EvalRepeat(List<string> args)
    {
        if (args.Count < 2 || !int.TryParse(args[1], out var requested) || requested <= 0)
            return "";
        var token = args[0];
        // The repeat count is capped at MaxHashItemsPerTable, unlike EvalStr, which repeats any
        // non-negative count.
        var count = Math.Min(requested, MaxHashItemsPerTable);
        return string.Concat(Enumerable.Repeat(token, count));
    }

    private static string EvalBoundaryText(List<string> args, bool takeBefore, bool last)
    {
        if (args.Count < 2 || args[1].Length == 0)
            return "";
        var comparison = StringComparison.OrdinalIgnoreCase;
        // The search ignores case; last picks the final occurrence instead of the first.
        int match = last
            ? args[0].LastIndexOf(args[1], comparison)
            : args[0].IndexOf(args[1], comparison);
        if (match < 0)
            return "";
        // Example: "a.b.c" with "." and last set gives match 3, so before is "a.b" and after is
        // "c". Without last the match is 1, giving "a" and "b.c".
        return takeBefore
            ? args[0][..match]
            : args[0][(match + args[1].Length)..];
    }

    private static string EvalCoalesce(List<string> args)
    {
        // Returns the first argument that is neither null nor empty; whitespace alone counts as a
        // value.
        foreach (var arg in args)
        {
            if (!string.IsNullOrEmpty(arg))
                return arg;
        }
        return "";
    }

    private string EvalHget(List<string> args)
    {
        if (args.Count < 2 || !_hashTables.TryGetValue(args[0], out var table))
            return "";
        // Item "0" returns the number of entries instead of a key lookup.
        if (args[1] == "0")
            return table.Count.ToString();
        // With a third argument, a numeric second argument is a 1-based position in the table's
        // enumeration order, and the property picks key or value. An out-of-range position falls
        // through to a key lookup, and a property other than item or data returns empty.
        if (args.Count >= 3 && int.TryParse(args[1], out var index) && index >= 1 && index <= table.Count)
        {
            var item = table.ElementAt(index - 1);
            return args[2].Equals("item", StringComparison.OrdinalIgnoreCase)
                ? item.Key
                : args[2].Equals("data", StringComparison.OrdinalIgnoreCase)
                    ? item.Value
                    : "";
        }
        // Missing keys return empty.
        return table.GetValueOrDefault(args[1], "");
    }

    /// <summary>
    /// $hfind(table, pattern[, N[, mode]])[.item|.data]: the key of the Nth item (1 by default,
    /// 0 = number of matches) whose key matches the pattern. Modes: w wildcard (the default), n
    /// exact text, r regular expression. The .data property matches the pattern against the
    /// values instead, still returning the key; .item is the key search.
    /// </summary>
    private string EvalHfind(List<string> args)
    {
        if (args.Count < 2 || !_hashTables.TryGetValue(args[0], out var table))
            return "";
        string pattern = args[1];
        // The padding paths put the property at index 4; a bare call carries none.
        bool searchData = args.Count > 4 && args[^1].Equals("data", StringComparison.OrdinalIgnoreCase);
        int n = 1;
        // N defaults to 1; a non-integer N returns empty.
        if (args.Count > 2 && !int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            return "";
        // The mode is lower-cased so W, N and R also work; any other mode returns empty.
        string mode = args.Count > 3 && args[3].Length > 0 ? args[3].ToLowerInvariant() : "w";

        Func<string, bool> matches;
        switch (mode)
        {
            case "w": matches = s => ScriptEngine.WildcardMatches(pattern, s); break;
            // Mode n compares the whole text, ignoring case.
            case "n": matches = s => string.Equals(s, pattern, StringComparison.OrdinalIgnoreCase); break;
            // Each regex test is limited to 100 ms; running past that throws
            // RegexMatchTimeoutException, which the catch below handles.
            case "r": matches = s => Regex.IsMatch(s, pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)); break;
            default: return "";
        }

        try
        {
            // Positions follow the table's enumeration order, as in $hget.
            var found = table.Where(item => matches(searchData ? item.Value : item.Key)).Select(item => item.Key).ToList();
            if (n == 0)
                return found.Count.ToString(CultureInfo.InvariantCulture);
            return n >= 1 && n <= found.Count ? found[n - 1] : "";
        }
        // An invalid or runaway regular expression finds nothing.
        catch (Exception ex) when (ex is ArgumentException or RegexMatchTimeoutException)
        {
            return "";
        }
    }
}
}
