/*
 * Implements script functions for integer and floating-point math, bit operations, byte-size
 * formatting, Base64, hashing, CRC-32 and text-token handling. Most of them take the
 * already-evaluated argument list and return a string. Numbers are parsed with the invariant
 * culture. Missing or unparsable arguments mostly yield "0" from numeric functions and "" from
 * text functions instead of throwing, and non-finite floating results also become "0". Token
 * functions receive the delimiter as an integer character code cast to char, and positions are
 * 1-based with negative values counting from the end. EvalCrc and EvaluateArithmeticText are
 * instance methods because they call ResolveScriptReadPath and EvaluateExpr.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TorreTia.Scripting;

public sealed partial class Interpreter
{
    /// <summary>
    /// Computes the modular inverse with the extended Euclidean algorithm and returns "0" when none
    /// exists. Example: 3 mod 7 goes through quotients 2 and 3, leaving r = 1 and oldR = -2, which
    /// is shifted up to 5 (3 × 5 = 15 ≡ 1).
    /// </summary>
    private static string EvalModInv(List<string> args)
    {
        if (args.Count < 2 || !System.Numerics.BigInteger.TryParse(args[0], out var value) ||
            !System.Numerics.BigInteger.TryParse(args[1], out var modulus) || modulus == 0)
            return "0";

        // C# % keeps the dividend's sign, so -3 % 7 gives -3, and the following add moves it to 4.
        // This puts value in [0, modulus) before the loop.
        modulus = System.Numerics.BigInteger.Abs(modulus);
        value %= modulus;
        if (value < 0) value += modulus;

        // r and t walk the remainder sequence, and oldR and oldT carry the matching coefficient of
        // value. When t reaches 0, r is the gcd and oldR is the inverse candidate.
        var oldR = System.Numerics.BigInteger.Zero;
        var r = modulus;
        var oldT = System.Numerics.BigInteger.One;
        var t = value;

        while (t != 0)
        {
            var quotient = r / t;
            (r, t) = (t, r - quotient * t);
            (oldR, oldT) = (oldT, oldR - quotient * oldT);
        }

        // A gcd other than 1 means no inverse exists, as with 4 mod 8. A modulus of 1 skips the
        // loop and returns "0".
        if (r != 1) return "0";
        if (oldR < 0) oldR += modulus;
        return oldR.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tests whether the first argument is a number. The optional second argument holds flags: 's'
    /// allows a leading sign and 'd' a decimal point. Without flags only plain digits pass, so "-5"
    /// and "1.5" fail and surrounding spaces are rejected too.
    /// </summary>
    private static string EvalIsNum(List<string> args)
    {
        if (args.Count == 0 || string.IsNullOrWhiteSpace(args[0]))
            return "0";

        var text = args[0];
        var flags = args.Count > 1 ? args[1].ToLowerInvariant() : "";
        var signed = flags.Contains('s');
        var allowDecimal = flags.Contains('d');
        var styles = NumberStyles.None;
        if (signed) styles |= NumberStyles.AllowLeadingSign;
        if (allowDecimal) styles |= NumberStyles.AllowDecimalPoint;
        if (!decimal.TryParse(text, styles, CultureInfo.InvariantCulture, out var number))
            return "0";

        // The inclusive range check applies only when both bounds parse. If either fails, the
        // range is ignored and any valid number returns "1".
        if (args.Count >= 4 &&
            decimal.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var min) &&
            decimal.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var max))
        {
            return number >= min && number <= max ? "1" : "0";
        }

        return "1";
    }

    /// <summary>
    /// Applies the caller's function to one double. NaN or infinite results, such as the square
    /// root of -1, become "0".
    /// </summary>
    private static string EvalUnaryMath(List<string> args, Func<double, double> fn)
    {
        if (args.Count == 0 || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return "0";

        var result = fn(value);
        return double.IsNaN(result) || double.IsInfinity(result) ? "0" : FormatNumber(result);
    }

    /// <summary>
    /// With a trailing "deg" argument, forward functions convert the input from degrees to radians,
    /// and inverse functions convert their output from radians to degrees.
    /// </summary>
    private static string EvalTrig(List<string> args, Func<double, double> fn, bool inverse)
    {
        if (args.Count == 0 || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return "0";

        var degrees = args.Count > 1 && args[^1].Equals("deg", StringComparison.OrdinalIgnoreCase);
        if (degrees && !inverse) value *= Math.PI / 180.0;

        var result = fn(value);
        if (degrees && inverse) result *= 180.0 / Math.PI;
        // Forcing tiny values to literal 0 first avoids Math.Round turning a small negative like
        // -1e-13 into negative zero.
        if (Math.Abs(result) < 1e-12) result = 0;
        // Results within 1e-12 of a whole number are snapped to it, so tan(45 deg) gives 1 instead
        // of 0.9999999999999999 and sin(180 deg) gives 0.
        var nearest = Math.Round(result);
        if (Math.Abs(result - nearest) < 1e-12) result = nearest;

        return double.IsNaN(result) || double.IsInfinity(result) ? "0" : FormatNumber(result);
    }

    /// <summary>
    /// Bits are numbered from 1 at the least significant end up to 63, so the sign bit cannot be
    /// tested. Example: 5 is binary 101, so bit 3 gives "1" and bit 2 gives "0".
    /// </summary>
    private static string EvalIsBit(List<string> args)
    {
        if (args.Count < 2 || !long.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ||
            !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var bit) ||
            bit is < 1 or > 63)
        {
            return "0";
        }

        var mask = 1L << (bit - 1);
        return (value & mask) == 0 ? "0" : "1";
    }

    /// <summary>
    /// Runs Euclid's algorithm on absolute values. gcd(0, b) is |b| and gcd(0, 0) is 0, which lets
    /// callers start a fold from 0.
    /// </summary>
    private static long GreatestCommonDivisor(long a, long b)
    {
        a = Math.Abs(a);
        b = Math.Abs(b);
        while (b != 0)
        {
            var next = a % b;
            a = b;
            b = next;
        }

        return a;
    }

    /// <summary>
    /// Folds the gcd across all arguments starting from 0. Example: 12, 18, 8 gives 12, then 6,
    /// then 2. A single bad argument makes the whole result "0".
    /// </summary>
    private static string EvalGcd(List<string> args)
    {
        if (args.Count == 0) return "0";
        long result = 0;
        foreach (var arg in args)
        {
            if (!long.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                return "0";

            result = GreatestCommonDivisor(result, value);
        }

        return result.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Folds the lcm starting from 1. Dividing by the gcd before multiplying keeps intermediates
    /// small: 4 and 6 give 4, then 4 / 2 × 6 = 12. A zero argument or a checked overflow returns
    /// "0".
    /// </summary>
    private static string EvalLcm(List<string> args)
    {
        if (args.Count == 0) return "0";
        long result = 1;
        foreach (var arg in args)
        {
            if (!long.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                return "0";

            value = Math.Abs(value);
            if (value == 0) return "0";
            var gcd = GreatestCommonDivisor(result, value);
            try
            {
                result = checked(Math.Abs(result / gcd * value));
            }
            catch (OverflowException)
            {
                return "0";
            }
        }

        return result.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses a direct square root of a² + b². Inputs whose squares overflow, like 1e200, produce
    /// infinity and so return "0".
    /// </summary>
    private static string EvalHypot(List<string> args)
    {
        if (args.Count < 2 || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var a) ||
            !double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
        {
            return "0";
        }

        var result = Math.Sqrt(a * a + b * b);
        return double.IsFinite(result) ? FormatNumber(result) : "0";
    }

    /// <summary>
    /// Takes y before x. The "deg" switch counts only as a third or later argument, unlike EvalTrig
    /// where a second argument is enough. The same near-integer snapping follows.
    /// </summary>
    private static string EvalAtan2(List<string> args)
    {
        if (args.Count < 2 || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ||
            !double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x))
        {
            return "0";
        }

        var result = Math.Atan2(y, x);
        if (args.Count > 2 && args[^1].Equals("deg", StringComparison.OrdinalIgnoreCase))
            result *= 180.0 / Math.PI;
        if (Math.Abs(result) < 1e-12) result = 0;
        var nearest = Math.Round(result);
        if (Math.Abs(result - nearest) < 1e-12) result = nearest;
        return double.IsFinite(result) ? FormatNumber(result) : "0";
    }

    /// <summary>
    /// Applies the caller-supplied two-operand operation to 64-bit integers. Arguments past the
    /// second are ignored.
    /// </summary>
    private static string EvalBitwise(List<string> args, Func<long, long, long> operation)
    {
        if (args.Count < 2 || !long.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var left) ||
            !long.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var right))
        {
            return "0";
        }

        return operation(left, right).ToString(CultureInfo.InvariantCulture);
    }

    private static string EvalBitwiseNot(List<string> args)
    {
        if (args.Count == 0 || !long.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            return "0";

        // Two's-complement complement, so 5 gives -6 and 0 gives -1.
        return (~value).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sets or clears one 1-based bit, with the same 1–63 range as EvalIsBit. Example: 5 with bit 2
    /// on gives 7, and 5 with bit 1 off gives 4.
    /// </summary>
    private static string EvalBitToggle(List<string> args, bool turnOn)
    {
        if (args.Count < 2 || !long.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ||
            !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var bit) ||
            bit is < 1 or > 63)
        {
            return "0";
        }

        var mask = 1L << (bit - 1);
        var result = turnOn ? value | mask : value & ~mask;
        return result.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Formats a byte count. A last argument of "suf" appends the unit letter. Letters t, g, m, k
    /// or b in the modifier force a unit, checked in that order, so "kb" means kilobytes. Without
    /// them, the largest unit not exceeding the absolute value is chosen.
    /// </summary>
    private static string EvalBytes(List<string> args)
    {
        if (args.Count == 0 || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var bytes) || !double.IsFinite(bytes))
            return "0";

        var appendSuffix = args.Count > 1 && args[^1].Equals("suf", StringComparison.OrdinalIgnoreCase);
        // The modifier is the second argument unless that argument is the "suf" switch itself. So
        // (n, "d", "suf") uses "d", while (n, "suf") has no modifier.
        var modifier = (args.Count == 2 && appendSuffix) || args.Count <= 1 ? "" : args[1].ToLowerInvariant();
        var absolute = Math.Abs(bytes);
        var scale = 1d;
        var suffix = "b";
        if (modifier.Contains('t')) { scale = Math.Pow(1024, 4); suffix = "T"; }
        else if (modifier.Contains('g')) { scale = Math.Pow(1024, 3); suffix = "G"; }
        else if (modifier.Contains('m')) { scale = Math.Pow(1024, 2); suffix = "M"; }
        else if (modifier.Contains('k')) { scale = 1024; suffix = "k"; }
        else if (modifier.Contains('b')) { scale = 1; suffix = "b"; }
        else if (absolute >= Math.Pow(1024, 4)) { scale = Math.Pow(1024, 4); suffix = "T"; }
        else if (absolute >= Math.Pow(1024, 3)) { scale = Math.Pow(1024, 3); suffix = "G"; }
        else if (absolute >= Math.Pow(1024, 2)) { scale = Math.Pow(1024, 2); suffix = "M"; }
        else if (absolute >= 1024) { scale = 1024; suffix = "k"; }

        var scaled = bytes / scale;
        string value;
        // '3' gives about three significant figures, 'd' up to two decimals, and otherwise the
        // value is rounded to a whole number away from zero. Example: 1536 auto-scales to 1.5k,
        // giving "2" by default, "1.5" with d and "1.50" with 3.
        if (modifier.Contains('3'))
        {
            var absScaled = Math.Abs(scaled);
            value = scaled.ToString(absScaled >= 100 ? "0" : absScaled >= 10 ? "0.0" : "0.00", CultureInfo.InvariantCulture);
        }
        else
        {
            value = modifier.Contains('d')
                ? scaled.ToString("0.##", CultureInfo.InvariantCulture)
                : Math.Round(scaled, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
        }

        // At byte scale the text is re-parsed and given thousands separators unless 'd' is set. A
        // forced "b" on 5000000 yields "5,000,000".
        if (scale == 1 && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var rawBytes))
            value = rawBytes.ToString(modifier.Contains('d') ? "0.##" : "#,0", CultureInfo.InvariantCulture);

        return appendSuffix ? value + suffix : value;
    }

    /// <summary>
    /// Rounds half away from zero, so 2.5 gives 3 and -2.5 gives -3. Decimal places are clamped to
    /// 0–15, the range Math.Round accepts, so a negative request means 0.
    /// </summary>
    private static string EvalRound(List<string> args)
    {
        if (args.Count == 0 || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return "0";

        var decimals = 0;
        if (args.Count > 1 && int.TryParse(args[1], out var requestedDecimals))
        {
            decimals = Math.Clamp(requestedDecimals, 0, 15);
        }

        return FormatNumber(Math.Round(number, decimals, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// A trailing mode name is removed from the arguments. One remaining argument is split on
    /// spaces into tokens; several remaining arguments are each a token. "nick" is accepted but
    /// ends up with the same case-insensitive ordinal comparison as "alpha".
    /// </summary>
    private static string EvalMinMax(List<string> args, bool wantMax)
    {
        var mode = args.Count > 0 && new[] { "alpha", "alphacs", "alnum", "alnumcs", "nick" }.Contains(args[^1], StringComparer.OrdinalIgnoreCase)
            ? args[^1].ToLowerInvariant()
            : "";
        var sourceArgs = mode.Length > 0 ? args.Take(args.Count - 1).ToList() : args;
        var tokens = sourceArgs.Count == 1 ? sourceArgs[0].Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList() : sourceArgs;
        // No tokens returns "" here, while the numeric path below returns "0" when no token
        // parses.
        if (tokens.Count == 0) return "";

        if (mode.Length == 0)
        {
            // Tokens that do not parse as numbers are skipped rather than failing the call, so "3
            // x 7" gives a max of 7.
            var numbers = tokens
                .Select(token => double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? (double?)value : null)
                .Where(value => value.HasValue)
                .Select(value => value!.Value)
                .ToList();
            if (numbers.Count == 0) return "0";
            return FormatNumber(wantMax ? numbers.Max() : numbers.Min());
        }

        // "alphacs" and "alnumcs" compare case-sensitively. The alnum modes replace this with
        // NaturalStringComparer, passing true for the case-sensitive one.
        IComparer<string> comparer = mode is "alphacs" or "alnumcs" ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
        if (mode is "alnum" or "alnumcs")
            comparer = new NaturalStringComparer(mode == "alnumcs");

        return wantMax ? tokens.OrderBy(x => x, comparer).Last() : tokens.OrderBy(x => x, comparer).First();
    }

    private static string EvalInt(List<string> args)
    {
        if (args.Count == 0 || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return "0";

        // Truncates toward zero, so -2.7 gives -2 rather than -3.
        return FormatNumber(Math.Truncate(number));
    }

    private static string EvalFrac(List<string> args)
    {
        if (args.Count == 0 || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return "0";

        // The fraction keeps the input's sign, so -2.7 gives about -0.7. Binary floating point may
        // leave small residue in the subtraction.
        return FormatNumber(number - Math.Truncate(number));
    }

    private static string EvalPow(List<string> args)
    {
        if (args.Count < 2 || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var left) ||
            !double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var right))
        {
            return "0";
        }

        // Overflow to infinity and NaN results, such as (-8) to the power 0.5, both return "0"
        // because IsFinite is false for them.
        var result = Math.Pow(left, right);
        return double.IsFinite(result) ? FormatNumber(result) : "0";
    }

    private static string EvalEncode(List<string> args)
    {
        if (args.Count == 0) return "";
        // Base64 of the UTF-8 bytes. EvalDecode reverses this, trims surrounding whitespace first
        // and returns "" for malformed Base64.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(args[0]));
    }

    private static string EvalDecode(List<string> args)
    {
        if (args.Count == 0) return "";
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(args[0].Trim()));
        }
        catch (FormatException)
        {
            return "";
        }
    }

    /// <summary>
    /// The algorithm name is matched exactly and case-sensitively. Any unrecognised name falls back
    /// to SHA-256. The digest is returned as lowercase hex.
    /// </summary>
    private static string EvalHash(List<string> args, string algorithm)
    {
        if (args.Count == 0) return "";
        var data = Encoding.UTF8.GetBytes(args[0]);
        var hash = algorithm switch
        {
            "MD5" => MD5.HashData(data),
            "SHA1" => SHA1.HashData(data),
            "SHA384" => SHA384.HashData(data),
            "SHA512" => SHA512.HashData(data),
            _ => SHA256.HashData(data),
        };
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private string EvalCrc(List<string> args)
    {
        if (args.Count == 0) return "";
        // The default mode 2, or any non-zero mode, treats the first argument as a path resolved
        // through ResolveScriptReadPath. Mode 0 checksums the text's own UTF-8 bytes. The listed
        // I/O and path errors return "".
        var prefixMode = 2;
        if (args.Count > 1 && int.TryParse(args[1], out var requestedPrefixMode))
            prefixMode = requestedPrefixMode;

        byte[] data;
        try
        {
            data = prefixMode == 0
                ? Encoding.UTF8.GetBytes(args[0])
                : File.ReadAllBytes(ResolveScriptReadPath(args[0]));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return "";
        }

        // Standard bitwise CRC-32: all-ones start value, reflected polynomial 0xEDB88320 and a
        // final inversion. Text "123456789" in mode 0 gives CBF43926, as eight uppercase hex
        // digits.
        var crc = 0xFFFFFFFFu;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
        }

        crc ^= 0xFFFFFFFFu;
        return crc.ToString("X8", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Runs the full tokenize, parse and evaluate pipeline on raw text and returns EvaluateExpr's
    /// string.
    /// </summary>
    private string EvaluateArithmeticText(string text)
    {
        var tokenizer = new Tokenizer(text);
        var parser = new ExpressionParser(tokenizer.Tokenize());
        var expr = parser.ParseExpression();
        return EvaluateExpr(expr);
    }

    /// <summary>
    /// Returns the first count tokens rejoined with the same delimiter. Example: "a.b.c", 2, 46
    /// gives "a.b". A count above the token total returns the whole text, and zero or negative
    /// returns "".
    /// </summary>
    private static string EvalLeftTok(List<string> args)
    {
        if (args.Count < 3 || !int.TryParse(args[1], out var count) || !int.TryParse(args[2], out var delim))
            return "";
        if (count <= 0)
            return "";

        var parts = args[0].Split((char)delim);
        return string.Join((char)delim, parts.Take(count));
    }

    /// <summary>
    /// Takes the last count tokens. Example: "a.b.c", 2, 46 gives "b.c". Math.Max keeps Skip from
    /// getting a negative amount when count is larger than the token total.
    /// </summary>
    private static string EvalRightTok(List<string> args)
    {
        if (args.Count < 3 || !int.TryParse(args[1], out var count) || !int.TryParse(args[2], out var delim))
            return "";
        if (count <= 0)
            return "";

        var parts = args[0].Split((char)delim);
        return string.Join((char)delim, parts.Skip(Math.Max(0, parts.Length - count)));
    }

    /// <summary>
    /// Keeps tokens containing the second argument with case-sensitive ordinal comparison, then
    /// picks the nth of those matches, where -1 is the last. Example: "apple.grape.pear", "ap", 2,
    /// 46 gives "grape".
    /// </summary>
    private static string EvalMatchTokCaseSensitive(List<string> args)
    {
        if (args.Count < 4 || !int.TryParse(args[2], out var n) || !int.TryParse(args[3], out var delim))
            return "";
        var parts = args[0].Split((char)delim).Where(p => p.Contains(args[1], StringComparison.Ordinal)).ToList();
        if (n < 0) n = parts.Count + n + 1;
        if (n < 1 || n > parts.Count) return "";
        return parts[n - 1];
    }

    private static string EvalWildTokCaseSensitive(List<string> args)
    {
        if (args.Count < 4 || !int.TryParse(args[2], out var n) || !int.TryParse(args[3], out var delim))
            return "";
        // Same selection as the substring variant, but filtering with
        // WildcardMatchesCaseSensitive, with the pattern first.
        var parts = args[0].Split((char)delim).Where(p => WildcardMatchesCaseSensitive(args[1], p)).ToList();
        if (n < 0) n = parts.Count + n + 1;
        if (n < 1 || n > parts.Count) return "";
        return parts[n - 1];
    }

    /// <summary>
    /// Lowercases everything, then capitalises a letter only when it follows a character that is
    /// neither letter nor digit. "hello 2nd WORLD" gives "Hello 2nd World", and "o'neil" gives
    /// "O'Neil".
    /// </summary>
    private static string EvalProper(List<string> args)
    {
        if (args.Count == 0) return "";
        var text = args[0].ToLowerInvariant();
        var sb = new StringBuilder(text.Length);
        var word = true;

        foreach (var ch in text)
        {
            sb.Append(word && char.IsLetter(ch) ? char.ToUpperInvariant(ch) : ch);
            word = !char.IsLetterOrDigit(ch);
        }

        return sb.ToString();
    }

    private static string EvalStartsWith(List<string> args, bool caseSensitive)
    {
        if (args.Count < 2) return "0";
        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // An empty second argument counts as a match under ordinal comparison, so these three
        // checks return "1" for it.
        return args[0].StartsWith(args[1], comparison) ? "1" : "0";
    }

    private static string EvalEndsWith(List<string> args, bool caseSensitive)
    {
        if (args.Count < 2) return "0";
        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return args[0].EndsWith(args[1], comparison) ? "1" : "0";
    }

    private static string EvalContains(List<string> args, bool caseSensitive)
    {
        if (args.Count < 2) return "0";
        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return args[0].Contains(args[1], comparison) ? "1" : "0";
    }

    private static string EvalWord(List<string> args)
    {
        if (args.Count < 2 || !int.TryParse(args[1], out var n))
            return "";

        // A null separator array splits on any whitespace, and empty entries are dropped, so runs
        // of spaces do not create blank words. For "a  b c", -1 gives "c".
        var words = args[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (n < 0) n = words.Length + n + 1;
        if (n < 1 || n > words.Length) return "";
        return words[n - 1];
    }

    private static string EvalWordCount(List<string> args)
    {
        if (args.Count == 0) return "0";
        // Whitespace-only input yields zero words.
        var words = args[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return words.Length.ToString(CultureInfo.InvariantCulture);
    }

    private static string EvalPad(List<string> args, bool left)
    {
        // A missing, unparsable or non-positive width returns the text unchanged. Text already
        // longer than the width is not truncated.
        if (args.Count < 2 || !int.TryParse(args[1], out var width) || width <= 0)
            return args.Count > 0 ? args[0] : "";

        // Only the first character of the third argument is used as padding; the default is a
        // space.
        var padChar = args.Count > 2 && args[2].Length > 0 ? args[2][0] : ' ';
        return left ? args[0].PadLeft(width, padChar) : args[0].PadRight(width, padChar);
    }

    private static string EvalCollapseWhitespace(List<string> args)
    {
        if (args.Count == 0) return "";
        // Any run of whitespace, including tabs and newlines, becomes one space, and leading and
        // trailing whitespace disappears.
        var parts = args[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Path.GetFullPath resolves relative paths against the process's current directory. Any
    /// exception returns the input as given.
    /// </summary>
    private static string EvalLongFn(List<string> args)
    {
        if (args.Count == 0 || string.IsNullOrWhiteSpace(args[0]))
            return "";

        try
        {
            return Path.GetFullPath(args[0]);
        }
        catch
        {
            return args[0];
        }
    }

    private static string EvalShortFn(List<string> args) => EvalLongFn(args);

    /// <summary>
    /// Case-insensitive counterpart of EvalMatchTokCaseSensitive, with the same nth-match indexing.
    /// </summary>
    private static string EvalMatchTok(List<string> args)
    {
        if (args.Count < 4 || !int.TryParse(args[2], out var n) || !int.TryParse(args[3], out var delim))
            return "";
        var parts = args[0].Split((char)delim)
            .Where(p => p.Contains(args[1], StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (n < 0) n = parts.Count + n + 1;
        if (n < 1 || n > parts.Count) return "";
        return parts[n - 1];
    }

    private static string EvalWildTok(List<string> args)
    {
        if (args.Count < 4 || !int.TryParse(args[2], out var n) || !int.TryParse(args[3], out var delim))
            return "";
        // Filters tokens with ScriptEngine.WildcardMatches, passing the pattern first.
        var parts = args[0].Split((char)delim)
            .Where(p => ScriptEngine.WildcardMatches(args[1], p))
            .ToList();
        if (n < 0) n = parts.Count + n + 1;
        if (n < 1 || n > parts.Count) return "";
        return parts[n - 1];
    }

    /// <summary>
    /// Flag 'r' reverses and flag 'n' sorts numerically; otherwise tokens sort case-insensitively.
    /// In numeric mode non-numbers count as 0, so "10,9,a" gives "a,9,10", while text mode gives
    /// "10,9,a".
    /// </summary>
    private static string EvalSortTok(List<string> args)
    {
        if (args.Count < 2 || !int.TryParse(args[1], out var delim))
            return args.Count > 0 ? args[0] : "";
        var flags = args.Count > 2 ? args[2] : "";
        var reverse = flags.Contains("r", StringComparison.OrdinalIgnoreCase);
        var numeric = flags.Contains("n", StringComparison.OrdinalIgnoreCase);

        var parts = args[0].Split((char)delim).ToList();
        if (numeric)
            parts = parts.OrderBy(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0).ToList();
        else
            parts = parts.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();

        // Reversal happens after the stable sort, so tokens with equal keys also come out in
        // reverse of their input order.
        if (reverse) parts.Reverse();
        return string.Join((char)delim, parts);
    }

    private static string EvalGetTok(List<string> args)
    {
        if (args.Count < 3 || !int.TryParse(args[2], out var delim))
            return "";

        var delimiter = (char)delim;
        var parts = args[0].Split(delimiter);
        var selectorText = args[1].Trim();

        // A plain integer picks one token, with negatives from the end. Position 0, or one outside
        // the list, gives "".
        if (int.TryParse(selectorText, out var single))
        {
            if (single < 0) single = parts.Length + single + 1;
            if (single < 1 || single > parts.Length) return "";
            return parts[single - 1];
        }

        // Otherwise the selector is a range "start-end" or "start-". Searching for '-' from index
        // 1 lets a negative start like "-2-" parse. For "a.b.c.d", "2-3" gives "b.c", "-2-" gives
        // "c.d" and "2--1" gives "b.c.d".
        var separatorIndex = selectorText.Length == 0 ? -1 : selectorText.IndexOf('-', 1);
        if (separatorIndex < 0) return "";
        if (!int.TryParse(selectorText[..separatorIndex], out var start))
            return "";

        var endText = selectorText[(separatorIndex + 1)..];
        if (start < 0) start = parts.Length + start + 1;
        var end = parts.Length;
        if (endText.Length > 0)
        {
            if (!int.TryParse(endText, out end))
                return "";
            if (end < 0) end = parts.Length + end + 1;
        }

        // Clamping lets a start of 0 mean 1 and caps end at the token count. A start past the end,
        // or an end below the start, gives "".
        start = Math.Clamp(start, 1, parts.Length + 1);
        end = Math.Clamp(end, 0, parts.Length);
        if (start > end || start > parts.Length) return "";
        return string.Join(delimiter, parts.Skip(start - 1).Take(end - start + 1));
    }

    private static string EvalAddTok(List<string> args)
    {
        if (args.Count < 3)
            return args.Count > 0 ? args[0] : "";

        var input = args[0];
        var token = args[1];
        if (!int.TryParse(args[2], out var delim))
            return input;

        var delimiter = (char)delim;
        // Empty input starts an empty list so that adding a token does not produce a leading
        // delimiter.
        var parts = input.Length == 0 ? new List<string>() : input.Split(delimiter).ToList();
        // The token is appended only if no existing token equals it exactly (case-sensitive).
        // "a.b" with "c" and 46 gives "a.b.c", while "b" leaves "a.b" unchanged.
        if (!parts.Contains(token))
            parts.Add(token);

        return string.Join(delimiter, parts);
    }
}
