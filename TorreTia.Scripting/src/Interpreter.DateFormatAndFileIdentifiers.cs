/*
 * Implements script functions for mIRC-style date formatting, durations, uptime, base conversion,
 * ordinal suffixes and modular powers, and for reading the file system: existence checks, line
 * counts, file properties, single-line reads, INI lookups, recursive search and hashing. Each file
 * function first turns its script argument into a real path with ResolveScriptReadPath. Failures
 * inside its try block become "" or "0" instead of an exception. EvalRead records the 1-based line
 * it returned in _lastReadLineNumber. EvalIni and EvalReadIni share ParseIni, EvalFile reuses
 * EvalLines and HashFile, and EvalUptime reuses EvalDuration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace TorreTia.Scripting;

public sealed partial class Interpreter
{
    /// <summary>
    /// Walks the format left to right. At each position it takes the first candidate token that
    /// matches ordinally and case-sensitively, and copies any other character through unchanged.
    /// For 5 March 2024, "dd/mm/yyyy" gives "05/03/2024": "mm" is the month and "nn" is minutes.
    /// </summary>
    private static string FormatMircDateTime(DateTimeOffset value, string format, bool forceUtc = false)
    {
        // Converting first makes value.Offset zero, which the zone tokens below read.
        if (forceUtc) value = value.ToUniversalTime();

        // Every date and time token reads this wall-clock value. The zone tokens read the offset
        // instead.
        var local = forceUtc ? value.UtcDateTime : value.LocalDateTime;
        var culture = CultureInfo.CurrentCulture;
        var sb = new StringBuilder(format.Length + 16);

        for (int i = 0; i < format.Length;)
        {
            string? token = null;
            // Longer tokens come before their prefixes, so "mmmm" is taken whole rather than as
            // "mm" twice. "zzz" likewise precedes "zz" and "z".
            foreach (var candidate in new[] { "yyyy", "mmmm", "dddd", "zzz", "mmm", "ddd", "yy", "mm", "dd", "HH", "hh", "nn", "ss", "TT", "tt", "oo", "zz", "m", "d", "H", "h", "n", "s", "T", "t", "z" })
            {
                if (i + candidate.Length <= format.Length &&
                    string.CompareOrdinal(format, i, candidate, 0, candidate.Length) == 0)
                {
                    token = candidate;
                    break;
                }
            }

            if (token is null)
            {
                sb.Append(format[i++]);
                continue;
            }

            // Maps hours 0 and 12 to 12, so 00:30 gives 12 and 13:00 gives 1.
            int hour12 = local.Hour % 12 == 0 ? 12 : local.Hour % 12;
            // Zone tokens use the offset of the zone the time is shown in, which is zero after
            // forceUtc. For an offset of -5:30, "zz" gives "-0530" and "z" gives "-5".
            var offset = forceUtc ? value.Offset : value.ToLocalTime().Offset;
            // The sign is split from the magnitude so that hours and minutes print as positive
            // padded digits.
            string sign = offset < TimeSpan.Zero ? "-" : "+";
            var offsetAbs = offset.Duration();
            // Falls back to "AM"/"PM" when the culture's designator is empty. "T" and "t" take
            // Substring(0, 1), which needs at least one character.
            string meridiem = local.Hour < 12 ? culture.DateTimeFormat.AMDesignator : culture.DateTimeFormat.PMDesignator;
            if (string.IsNullOrEmpty(meridiem)) meridiem = local.Hour < 12 ? "AM" : "PM";

            string s = token switch
            {
                "yyyy" => local.Year.ToString("D4", culture),
                "mmmm" => culture.DateTimeFormat.GetMonthName(local.Month),
                "dddd" => culture.DateTimeFormat.GetDayName(local.DayOfWeek),
                "zzz" => $"{sign}{(int)offsetAbs.TotalHours:D2}{offsetAbs.Minutes:D2} {TimeZoneInfo.Local.StandardName}",
                "mmm" => culture.DateTimeFormat.GetAbbreviatedMonthName(local.Month),
                "ddd" => culture.DateTimeFormat.GetAbbreviatedDayName(local.DayOfWeek),
                "yy" => (local.Year % 100).ToString("D2", culture),
                "mm" => local.Month.ToString("D2", culture),
                "dd" => local.Day.ToString("D2", culture),
                "HH" => local.Hour.ToString("D2", culture),
                "hh" => hour12.ToString("D2", culture),
                "nn" => local.Minute.ToString("D2", culture),
                "ss" => local.Second.ToString("D2", culture),
                "TT" => meridiem.ToUpper(culture),
                "tt" => meridiem.ToLower(culture),
                "oo" => OrdinalSuffix(local.Day),
                "zz" => $"{sign}{(int)offsetAbs.TotalHours:D2}{offsetAbs.Minutes:D2}",
                "m" => local.Month.ToString(culture),
                "d" => local.Day.ToString(culture),
                "H" => local.Hour.ToString(culture),
                "h" => hour12.ToString(culture),
                "n" => local.Minute.ToString(culture),
                "s" => local.Second.ToString(culture),
                "T" => meridiem.Substring(0, 1).ToUpper(culture),
                "t" => meridiem.Substring(0, 1).ToLower(culture),
                "z" => $"{sign}{(int)offsetAbs.TotalHours}",
                _   => token
            };

            sb.Append(s);
            i += token.Length;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Days 11–13 (checked through % 100) take "th". Other days follow the last digit: 1 gives
    /// "st", 22 gives "nd", 23 gives "rd", 4 gives "th".
    /// </summary>
    private static string OrdinalSuffix(int day)
    {
        int rem = day % 100;
        if (rem >= 11 && rem <= 13) return "th";
        rem = day % 10;
        return rem switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
    }

    /// <summary>
    /// args[0] picks the clock and defaults to "mirc". An unknown clock gives 0, and negative host
    /// values are clamped to 0. args[1] picks the format: 1 is duration text, 2 drops seconds, 3 is
    /// whole seconds, and a missing or other format gives raw milliseconds. For example, 93784000
    /// ms with format 1 is 93784 s, which gives "1day 2hrs 3mins 4secs".
    /// </summary>
    private string EvalUptime(List<string> args)
    {
        var clock = args.Count > 0 ? args[0].Trim().ToLowerInvariant() : "mirc";
        long milliseconds = clock switch
        {
            "server" => Math.Max(0, _host.OnlineSeconds) * 1000,
            "system" => Math.Max(0, _host.SystemUptimeMilliseconds),
            "mirc" or "torretia" or "" => Math.Max(0, _host.TorreTiaUptimeMilliseconds),
            _ => 0
        };

        if (args.Count < 2 || !int.TryParse(args[1], out var format))
            return milliseconds.ToString(CultureInfo.InvariantCulture);

        var seconds = milliseconds / 1000;
        if (format == 3) return seconds.ToString(CultureInfo.InvariantCulture);
        if (format == 1) return EvalDuration([seconds.ToString(CultureInfo.InvariantCulture)]);
        if (format == 2) return FormatDurationWithoutSeconds(seconds);
        return milliseconds.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Splits the total into days, hours and minutes and drops leftover seconds. For example, 90061
    /// gives "1day 1hr 1min". Anything under a minute gives "0mins", so the result is never empty.
    /// </summary>
    private static string FormatDurationWithoutSeconds(long totalSeconds)
    {
        totalSeconds = Math.Max(0, totalSeconds);
        long day = totalSeconds / 86400; totalSeconds %= 86400;
        long hour = totalSeconds / 3600; totalSeconds %= 3600;
        long minute = totalSeconds / 60;
        var parts = new List<string>();
        if (day > 0) parts.Add($"{day}day{(day == 1 ? "" : "s")}");
        if (hour > 0) parts.Add($"{hour}hr{(hour == 1 ? "" : "s")}");
        if (minute > 0 || parts.Count == 0) parts.Add($"{minute}min{(minute == 1 ? "" : "s")}");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Works in both directions. A numeric args[0] is turned into text such as "1hr 2mins 5secs".
    /// Any other text is parsed for number-unit pairs and summed into seconds, so "1wk 2days" gives
    /// "777600".
    /// </summary>
    private static string EvalDuration(List<string> args)
    {
        if (args.Count == 0) return "0secs";
        if (!long.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long total))
        {
            // A unit is recognised by its first letter only. "minutes" can match as "min", which
            // still counts 60.
            var matches = Regex.Matches(args[0], @"(?i)(\d+)\s*(weeks?|wks?|days?|hrs?|hours?|mins?|minutes?|secs?|seconds?)");
            // Text without a recognised unit gives "0", not "0secs".
            if (matches.Count == 0) return "0";
            long parsedTotal = 0;
            foreach (Match item in matches)
            {
                if (!long.TryParse(item.Groups[1].Value, out var value)) continue;
                string unit = item.Groups[2].Value.ToLowerInvariant();
                long unitSeconds =
                    unit.StartsWith("w") ? 604800 :
                    unit.StartsWith("d") ? 86400 :
                    unit.StartsWith("h") ? 3600 :
                    unit.StartsWith("m") ? 60 : 1;
                // The checked sum returns "0" instead of wrapping when the total exceeds a long.
                try { parsedTotal = checked(parsedTotal + value * unitSeconds); }
                catch (OverflowException) { return "0"; }
            }
            return parsedTotal.ToString(CultureInfo.InvariantCulture);
        }

        // Negative totals are clamped to 0. The format defaults to 1 when absent or unparsable.
        total = Math.Max(0, total);
        int format = args.Count > 1 && int.TryParse(args[1], out var parsedFormat) ? parsedFormat : 1;
        // Format 3 gives hh:mm:ss with unbounded hours, so 90061 gives "25:01:01".
        if (format == 3)
        {
            long hours3 = total / 3600;
            long minutes3 = total % 3600 / 60;
            long seconds3 = total % 60;
            return $"{hours3:D2}:{minutes3:D2}:{seconds3:D2}";
        }

        // Example: 3725 gives "1hr 2mins 5secs" in format 1 and "1hr 2mins" in format 2.
        long weeks = total / 604800; total %= 604800;
        long days = total / 86400; total %= 86400;
        long hours = total / 3600; total %= 3600;
        long minutes = total / 60;
        long seconds = total % 60;
        var parts = new List<string>();
        if (weeks > 0) parts.Add($"{weeks}wk{(weeks == 1 ? "" : "s")}");
        if (days > 0) parts.Add($"{days}day{(days == 1 ? "" : "s")}");
        if (hours > 0) parts.Add($"{hours}hr{(hours == 1 ? "" : "s")}");
        if (minutes > 0) parts.Add($"{minutes}min{(minutes == 1 ? "" : "s")}");
        // Seconds are shown when non-zero, or when nothing else was added, so 0 gives "0secs".
        // Format 2 never shows seconds.
        if (format != 2 && (seconds > 0 || parts.Count == 0)) parts.Add($"{seconds}sec{(seconds == 1 ? "" : "s")}");
        // In format 2, an input under a minute gives "0mins" rather than an empty string.
        if (format == 2 && parts.Count == 0) parts.Add("0mins");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Arguments are the number, the source base, the target base and an optional pad width. Both
    /// bases must be 2–36, and digits are read case-insensitively. An invalid digit, a bad base or
    /// overflow of a long gives "". For example, "FF",16,2,10 gives "0011111111".
    /// </summary>
    private static string EvalBase(List<string> args)
    {
        if (args.Count < 3 || !int.TryParse(args[1], out int sourceBase) || !int.TryParse(args[2], out int targetBase))
            return "";
        if (sourceBase < 2 || sourceBase > 36 || targetBase < 2 || targetBase > 36)
            return "";

        string input = args[0].Trim();
        if (input.Length == 0) return "";
        // The sign is removed here and added back after padding, so zeros go between "-" and the
        // digits.
        bool negative = input.StartsWith('-');
        if (negative) input = input[1..];
        if (input.Length == 0) return "";

        long value = 0;
        string upper = input.ToUpperInvariant();
        foreach (char c in upper)
        {
            int digit = c is >= '0' and <= '9' ? c - '0' :
                        c is >= 'A' and <= 'Z' ? c - 'A' + 10 : -1;
            if (digit < 0 || digit >= sourceBase)
                return "";
            try { value = checked(value * sourceBase + digit); }
            catch (OverflowException) { return ""; }
        }

        string output;
        // The digit loop below would emit nothing for zero, so zero is handled here. "-0" returns
        // "0" without a sign.
        if (value == 0)
        {
            output = "0";
            if (args.Count > 3 && int.TryParse(args[3], out int zeroPad) && zeroPad > 1)
                output = output.PadLeft(zeroPad, '0');
            return output;
        }

        const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        var reversedDigits = new List<char>();
        while (value > 0)
        {
            // Digits come out least-significant first, then are reversed.
            reversedDigits.Add(Digits[(int)(value % targetBase)]);
            value /= targetBase;
        }
        reversedDigits.Reverse();
        output = new string(reversedDigits.ToArray());

        // Padding applies only when wider than the digits, so a width of 2 leaves "FF" as is.
        if (args.Count > 3 && int.TryParse(args[3], out int pad) && pad > output.Length)
            output = output.PadLeft(pad, '0');
        return negative ? "-" + output : output;
    }

    private static string EvalNoPath(List<string> args)
    {
        if (args.Count == 0 || string.IsNullOrEmpty(args[0])) return "";
        // Trailing separators are trimmed so that "a/b/" gives "b" rather than an empty name.
        // "a/b/c.txt" gives "c.txt".
        return Path.GetFileName(args[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }

    private static string EvalNoFile(List<string> args)
    {
        if (args.Count == 0 || string.IsNullOrEmpty(args[0])) return "";
        // A bare file name has no directory part and gives "".
        var directory = Path.GetDirectoryName(args[0]);
        if (string.IsNullOrEmpty(directory)) return "";
        return EnsureTrailingSeparator(directory);
    }

    /// <summary>
    /// wantFile takes precedence over wantDirectory. With both false, either kind of path gives
    /// "1".
    /// </summary>
    private string EvalExists(List<string> args, bool wantFile, bool wantDirectory)
    {
        if (args.Count == 0 || string.IsNullOrWhiteSpace(args[0]))
            return "0";

        var path = ResolveScriptReadPath(args[0]);

        if (wantFile)
            return File.Exists(path) ? "1" : "0";
        if (wantDirectory)
            return Directory.Exists(path) ? "1" : "0";

        return File.Exists(path) || Directory.Exists(path) ? "1" : "0";
    }

    /// <summary>
    /// Streams the file with ReadLine, so a final line ending adds no extra line and an empty file
    /// gives 0. Read errors give "0".
    /// </summary>
    private string EvalLines(List<string> args)
    {
        if (args.Count == 0 || string.IsNullOrWhiteSpace(args[0]))
            return "0";

        var path = ResolveScriptReadPath(args[0]);
        if (!File.Exists(path))
            return "0";

        try
        {
            long count = 0;
            using var reader = new StreamReader(path);
            while (reader.ReadLine() != null)
                count++;
            return count.ToString(CultureInfo.InvariantCulture);
        }
        catch
        {
            return "0";
        }
    }

    private string EvalFile(List<string> args)
    {
        if (args.Count == 0 || string.IsNullOrWhiteSpace(args[0]))
            return "";

        var path = ResolveScriptReadPath(args[0]);
        // The property is the last argument, lowercased, and any middle arguments are ignored.
        // With only a path, the property is "", which reaches the default arm and gives "1".
        var property = args.Count > 1 ? args[^1].ToLowerInvariant() : "";
        bool isFile = File.Exists(path);
        bool isDir = Directory.Exists(path);

        if (!isFile && !isDir)
        {
            // On a missing path, the boolean properties answer "0" and every other property
            // answers "".
            return property is "exists" or "isfile" or "isdir"
                ? "0"
                : "";
        }

        try
        {
            // The common base type lets times, attributes and names be read through one variable
            // for files and directories alike.
            var fi = isFile ? (FileSystemInfo)new FileInfo(path) : new DirectoryInfo(path);

            return property switch
            {
                "size"      => isFile ? ((FileInfo)fi).Length.ToString(CultureInfo.InvariantCulture) : "0",
                "ctime"     => ((DateTimeOffset)fi.CreationTimeUtc).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
                "mtime"     => ((DateTimeOffset)fi.LastWriteTimeUtc).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
                "atime"     => ((DateTimeOffset)fi.LastAccessTimeUtc).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
                "path"      => isFile ? ((FileInfo)fi).DirectoryName ?? "" : ((DirectoryInfo)fi).Parent?.FullName ?? "",
                "name"      => isFile ? Path.GetFileNameWithoutExtension(fi.Name) : fi.Name,
                "ext"       => isFile ? Path.GetExtension(fi.Name).TrimStart('.') : "",
                "isfile"    => isFile ? "1" : "0",
                "isdir"     => isDir ? "1" : "0",
                "exists"    => "1",
                "lines"     => isFile ? EvalLines(new List<string> { path }) : "0",
                "md5"       => isFile ? HashFile(path, "md5") : "",
                "sha1"      => isFile ? HashFile(path, "sha1") : "",
                "sha256"    => isFile ? HashFile(path, "sha256") : "",
                "sha384"    => isFile ? HashFile(path, "sha384") : "",
                "sha512"    => isFile ? HashFile(path, "sha512") : "",
                "readonly"  => fi.Attributes.HasFlag(FileAttributes.ReadOnly) ? "1" : "0",
                "hidden"    => fi.Attributes.HasFlag(FileAttributes.Hidden) ? "1" : "0",
                "filename"  => fi.Name,
                "fullpath"  => fi.FullName,
                _           => "1",
            };
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// With only a path, returns the first line. A positive integer selects that line, and a
    /// negative one counts from the end. "r" picks at random. "s" takes the first line starting
    /// with args[2] case-insensitively, and "w" the first line matching the args[2] wildcard.
    /// _lastReadLineNumber is reset first, so every failure leaves it at 0.
    /// </summary>
    private string EvalRead(List<string> args)
    {
        _lastReadLineNumber = 0;
        if (args.Count == 0 || string.IsNullOrWhiteSpace(args[0]))
            return "";

        var path = ResolveScriptReadPath(args[0]);
        if (!File.Exists(path))
            return "";

        try
        {
            string[] raw = File.ReadAllLines(path);
            if (raw.Length == 0) return "";

            if (args.Count == 1)
            {
                _lastReadLineNumber = 1;
                return raw[0];
            }

            var selector = args[1].Trim();

            if (int.TryParse(selector, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rawIndex))
            {
                int idx = rawIndex > 0 ? rawIndex - 1 : rawIndex < 0 ? raw.Length + rawIndex : -1;
                if (idx < 0 || idx >= raw.Length) return "";
                _lastReadLineNumber = idx + 1;
                return raw[idx];
            }

            // Leading dashes are stripped so that "-s" and "s" behave alike.
            selector = selector.TrimStart('-').ToLowerInvariant();

            if (selector == "r")
            {
                int idx = _rand.Next(raw.Length);
                _lastReadLineNumber = idx + 1;
                return raw[idx];
            }

            if (selector is "s" or "w" && args.Count >= 3)
            {
                var needle = args[2];
                for (int i = 0; i < raw.Length; i++)
                {
                    bool match = selector == "s"
                        ? raw[i].StartsWith(needle, StringComparison.OrdinalIgnoreCase)
                        : ScriptEngine.WildcardMatches(needle, raw[i]);
                    if (match)
                    {
                        _lastReadLineNumber = i + 1;
                        return raw[i];
                    }
                }
            }

            return "";
        }
        catch
        {
            _lastReadLineNumber = 0;
            return "";
        }
    }

    /// <summary>
    /// One argument gives the section count. With two, "0" gives the count, n gives the nth section
    /// name, and a name gives the stored spelling if present. With three, the second argument is
    /// matched only as a section name, never as an index. The third is then "0" for the item count,
    /// n for the nth key, or a key for its value. Duplicate sections or keys resolve to the first.
    /// </summary>
    private string EvalIni(List<string> args)
    {
        if (args.Count == 0 || string.IsNullOrWhiteSpace(args[0]))
            return "";

        var path = ResolveScriptReadPath(args[0]);
        if (!File.Exists(path))
            return "";

        try
        {
            var sections = ParseIni(path);
            if (args.Count == 1)
                return sections.Count.ToString(CultureInfo.InvariantCulture);

            string second = args[1];
            if (args.Count == 2)
            {
                if (second == "0")
                    return sections.Count.ToString(CultureInfo.InvariantCulture);
                if (int.TryParse(second, out int index))
                    return index >= 1 && index <= sections.Count ? sections[index - 1].Name : "";
                return sections.FirstOrDefault(x => x.Name.Equals(second, StringComparison.OrdinalIgnoreCase))?.Name ?? "";
            }

            var section = sections.FirstOrDefault(x => x.Name.Equals(second, StringComparison.OrdinalIgnoreCase));
            if (section is null)
                return "";

            string third = args[2];
            if (third == "0")
                return section.Items.Count.ToString(CultureInfo.InvariantCulture);
            if (int.TryParse(third, out int itemIndex))
                return itemIndex >= 1 && itemIndex <= section.Items.Count ? section.Items[itemIndex - 1].Key : "";

            var item = section.Items.FirstOrDefault(x => x.Key.Equals(third, StringComparison.OrdinalIgnoreCase));
            return item?.Value ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Needs a file, a section and a key, and matches the last two case-insensitively. When names
    /// repeat, the first section and first key win.
    /// </summary>
    private string EvalReadIni(List<string> args)
    {
        if (args.Count < 3 || string.IsNullOrWhiteSpace(args[0]))
            return "";

        var path = ResolveScriptReadPath(args[0]);
        if (!File.Exists(path))
            return "";

        try
        {
            var section = ParseIni(path).FirstOrDefault(x => x.Name.Equals(args[1], StringComparison.OrdinalIgnoreCase));
            if (section is null)
                return "";

            var itemValue = section.Items.FirstOrDefault(x => x.Key.Equals(args[2], StringComparison.OrdinalIgnoreCase))?.Value;
            return itemValue ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Lines are trimmed, and blank lines or lines starting with ';' or '#' are skipped. "[name]"
    /// starts a section. "[]" is too short to be a header and, having no '=', is dropped. Items
    /// before the first section are ignored. Items are kept in file order, duplicates included.
    /// </summary>
    private static List<IniSection> ParseIni(string fileName)
    {
        var sections = new List<IniSection>();
        IniSection? current = null;
        foreach (var line in File.ReadLines(fileName))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith(';') || trimmed.StartsWith('#'))
                continue;

            if (trimmed.StartsWith('[') && trimmed.EndsWith(']') && trimmed.Length > 2)
            {
                current = new IniSection { Name = trimmed[1..^1].Trim() };
                sections.Add(current);
                continue;
            }

            if (current is null)
                continue;
            // Splitting at the first '=' lets values contain '='. A line with no key (no '=' or a
            // leading '=') is skipped.
            int equals = trimmed.IndexOf('=');
            if (equals <= 0)
                continue;
            current.Items.Add(new IniItem
            {
                Key = trimmed[..equals].Trim(),
                Value = trimmed[(equals + 1)..].Trim()
            });
        }
        return sections;
    }

    /// <summary>
    /// Searches the directory recursively and matches the wildcard against each entry's name only.
    /// Results are sorted case-insensitively by full path so that an index picks the same entry
    /// each time. Selector 0 gives the count, and n gives the nth full path.
    /// </summary>
    private string EvalFindPath(List<string> args, bool directories)
    {
        if (args.Count < 2 || string.IsNullOrWhiteSpace(args[0]) || string.IsNullOrWhiteSpace(args[1]))
            return "";

        var path = ResolveScriptReadPath(args[0]);
        if (!Directory.Exists(path))
            return args.Count > 2 && args[2] == "0" ? "0" : "";

        int selector = 1;
        // TryParse leaves selector at 0 when parsing fails, so it is set back to 1 here.
        if (args.Count > 2 && !int.TryParse(args[2], out selector))
            selector = 1;

        try
        {
            var matches = (directories
                ? Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories)
                : Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                .Where(candidate => ScriptEngine.WildcardMatches(args[1], Path.GetFileName(candidate)))
                .OrderBy(candidate => candidate, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (selector == 0)
                return matches.Count.ToString(CultureInfo.InvariantCulture);

            return selector >= 1 && selector <= matches.Count ? matches[selector - 1] : "";
        }
        catch
        {
            // An enumeration error, such as a folder that can't be read, gives a zero count or ""
            // for the whole query.
            return selector == 0 ? "0" : "";
        }
    }

    /// <summary>
    /// Unrecognised algorithm names fall back to SHA-256. The digest is returned as lowercase hex,
    /// and any open or read error gives "".
    /// </summary>
    private string HashFile(string fileName, string algorithm)
    {
        try
        {
            using var stream = File.OpenRead(fileName);
            using var hasher = algorithm.ToLowerInvariant() switch
            {
                "md5" => (System.Security.Cryptography.HashAlgorithm)System.Security.Cryptography.MD5.Create(),
                "sha1" => System.Security.Cryptography.SHA1.Create(),
                "sha384" => System.Security.Cryptography.SHA384.Create(),
                "sha512" => System.Security.Cryptography.SHA512.Create(),
                _ => System.Security.Cryptography.SHA256.Create()
            };

            return Convert.ToHexString(hasher.ComputeHash(stream)).ToLowerInvariant();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// The suffix comes from the absolute value while the original sign is kept, so -1 gives
    /// "-1st", 112 gives "112th" and 23 gives "23rd". Non-integer input gives "".
    /// </summary>
    private static string EvalOrd(List<string> args)
    {
        if (args.Count == 0 || !long.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
            return "";

        long abs = Math.Abs(value);
        string suffix;
        long lastTwo = abs % 100;
        if (lastTwo is >= 11 and <= 13) suffix = "th";
        else suffix = (abs % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        return value.ToString(CultureInfo.InvariantCulture) + suffix;
    }

    /// <summary>
    /// Uses BigInteger, so operands of any size work. For example, 4, 13, 497 gives "445". Bad
    /// input, a negative exponent or a zero modulus gives "0".
    /// </summary>
    private static string EvalPowMod(List<string> args)
    {
        if (args.Count < 3 ||
            !System.Numerics.BigInteger.TryParse(args[0], out var value) ||
            !System.Numerics.BigInteger.TryParse(args[1], out var exponent) ||
            !System.Numerics.BigInteger.TryParse(args[2], out var modulus) ||
            exponent < 0 || modulus == 0)
        {
            return "0";
        }

        try
        {
            var result = System.Numerics.BigInteger.ModPow(value, exponent, modulus);
            return result.ToString(CultureInfo.InvariantCulture);
        }
        catch
        {
            return "0";
        }
    }
}
