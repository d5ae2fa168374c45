/*
 * Loads an access list from users.ini into a shared rule cache and answers level queries for a
 * nick and user@host. Each query first calls EnsureLoaded, which reparses only when the file's
 * last-write time or length changes, or when Reload forces it, and the cache is guarded by Sync.
 * Each line under [users] is split into a levels part and a mask, parsed by TryParseLevels into a
 * ParsedRule. Masks with * and ? wildcards are matched against nick!user@host and against the nick
 * alone. SaveRules validates and normalizes levels, rewrites the file atomically, then forces a
 * reload.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TorreTia.App.Services;

/// <summary>
/// Reads the classic mIRC users.ini access list used by dynamic users(...) calls.
/// Each [users] stanza line is stored as n0=2:nick!*@* or n1==4:admin!*@*.
/// Without an equals sign a level also satisfies lower-level checks (e.g. level 3 satisfies users(,2)).
/// Using = makes the listed numeric levels exact-only, as required by literal admin gates.
/// </summary>
public static class ScriptUserAccessService
{
    public sealed record UserRule(string Levels, string Mask);

    /// <summary>
    /// Sync guards Rules and both file stamps; _lastLength starts at -1 so the first check always
    /// loads, since a real length, or 0 for a missing file, never equals it.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly List<ParsedRule> Rules = [];
    private static DateTime _lastWriteUtc;
    private static long _lastLength = -1;

    /// <summary>
    /// These limits go to the bounded line reader; MaxRules also caps how many rules SaveRules will
    /// write.
    /// </summary>
    private const long MaxUsersFileBytes = 2L * 1024 * 1024;
    private const int MaxRules = 4096;
    private const int MaxPhysicalLines = 8_192;

    public static string FilePath => Path.Combine(AppProfilePaths.RootPath, "scripts", "users.ini");

    public static int Resolve(string nick, string userHost)
    {
        var matching = MatchingRules(nick, userHost);
        // Takes the highest DisplayLevel among matching rules, never below 1; for example,
        // matching rules "3" and "=5" give 5, and no match gives 1.
        return matching.Count == 0 ? 1 : Math.Max(1, matching.Max(r => r.DisplayLevel));
    }

    public static bool CanAccess(string nick, string userHost, int requiredLevel)
    {
        var matching = MatchingRules(nick, userHost);
        // With no matching rule the user counts as level 1, so only requirements of 1 or less
        // pass.
        if (matching.Count == 0) return requiredLevel <= 1;
        return matching.Any(r => r.Allows(requiredLevel));
    }

    /// <summary>
    /// Returns the first users.ini mask that grants requiredLevel for this nick/user@host.
    /// </summary>
    public static string ResolveMatchingMask(string nick, string userHost, int requiredLevel)
    {
        // Picks the first granting rule in file order, and returns an empty string when none
        // grants the level.
        return MatchingRules(nick, userHost)
            .FirstOrDefault(r => r.Allows(requiredLevel))?.Mask ?? "";
    }

    public static IReadOnlyList<UserRule> GetRules()
    {
        EnsureLoaded();
        // Copies into new records under the lock, so callers keep a snapshot that later reloads
        // don't change.
        lock (Sync)
            return Rules.Select(r => new UserRule(r.LevelsText, r.Mask)).ToList();
    }

    public static bool TryValidateLevels(string text, out string normalized, out string error)
    {
        normalized = "";
        error = "";
        if (!TryParseLevels(text, out var exactOnly, out var generalLevel, out var exactLevels, out error))
            return false;

        var all = new List<int>();
        // Writes the general level first, then the extra levels ascending without repeats; for
        // example, " 3, 5,4,5" becomes "3,4,5", "3,3" becomes "3", and "=5,2" becomes "=2,5".
        if (!exactOnly && generalLevel >= 1) all.Add(generalLevel);
        foreach (var lvl in exactLevels.OrderBy(n => n))
            if (!all.Contains(lvl)) all.Add(lvl);
        normalized = (exactOnly ? "=" : "") + string.Join(',', all);
        return true;
    }

    public static void SaveRules(IEnumerable<UserRule> rules)
    {
        var cleaned = new List<UserRule>();
        foreach (var rule in rules)
        {
            // Blank masks are dropped silently, but invalid levels throw before anything is
            // written.
            if (string.IsNullOrWhiteSpace(rule.Mask)) continue;
            if (!TryValidateLevels(rule.Levels, out var levels, out var error))
                throw new InvalidDataException($"Invalid levels '{rule.Levels}': {error}");
            if (cleaned.Count >= MaxRules)
                throw new InvalidDataException($"users.ini supports at most {MaxRules:N0} user rules.");
            cleaned.Add(new UserRule(levels, rule.Mask.Trim()));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var sb = new StringBuilder();
        sb.AppendLine("[users]");
        for (var i = 0; i < cleaned.Count; i++)
            sb.AppendLine($"n{i}={cleaned[i].Levels}:{cleaned[i].Mask}");
        JsonFileSafety.WriteAllTextAtomic(FilePath, sb.ToString());
        Reload();
    }

    public static void Reload()
    {
        lock (Sync) { _lastWriteUtc = default; _lastLength = -1; }
        EnsureLoaded(force: true);
    }

    private static List<ParsedRule> MatchingRules(string nick, string userHost)
    {
        EnsureLoaded();
        // Without a host the nick is matched as nick!*@*, and each mask is also tried against the
        // bare nick, so a mask without ! can still match.
        var full = string.IsNullOrWhiteSpace(userHost) ? $"{nick}!*@*" : $"{nick}!{userHost}";
        lock (Sync)
            return Rules.Where(rule => WildcardMatches(rule.Mask, full) || WildcardMatches(rule.Mask, nick)).ToList();
    }

    private static void EnsureLoaded(bool force = false)
    {
        try
        {
            var info = new FileInfo(FilePath);
            var write = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
            var length = info.Exists ? info.Length : 0;
            lock (Sync)
            {
                // Unchanged time and length skip the reparse; a missing file records
                // DateTime.MinValue and length 0 and leaves no rules.
                if (!force && write == _lastWriteUtc && length == _lastLength) return;
                _lastWriteUtc = write;
                _lastLength = length;
                Rules.Clear();
                if (!info.Exists) return;

                var inStanza = false;
                foreach (var raw in JsonFileSafety.ReadLinesWithRetryBounded(
                             FilePath,
                             MaxUsersFileBytes,
                             MaxPhysicalLines))
                {
                    var line = raw.Trim();
                    // Blank, ; and # lines are skipped, and each [section] header decides,
                    // case-insensitively, whether following lines belong to [users].
                    if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#')) continue;
                    if (line.StartsWith('[') && line.EndsWith(']'))
                    {
                        inStanza = line.Equals("[users]", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    if (!inStanza) continue;
                    var eq = line.IndexOf('=');
                    // The key ends at the first '=', so "n1==4:admin!*@*" leaves the value
                    // "=4:admin!*@*" with its exact-only marker intact.
                    if (eq < 0 || eq == line.Length - 1) continue;
                    var value = line[(eq + 1)..].Trim();
                    var colon = value.IndexOf(':');
                    // The colon must have text on both sides, so a value with an empty levels part
                    // or empty mask is skipped.
                    if (colon <= 0 || colon == value.Length - 1) continue;
                    var levelsText = value[..colon].Trim();
                    var mask = value[(colon + 1)..].Trim();
                    if (mask.Length == 0) continue;
                    // Lines whose levels fail to parse are skipped here, whereas SaveRules throws
                    // on them.
                    if (!TryParseLevels(levelsText, out var exactOnly, out var general, out var exact, out _)) continue;
                    // Rules beyond MaxRules are ignored and reading stops.
                    if (Rules.Count >= MaxRules) break;
                    Rules.Add(new ParsedRule(exactOnly, general, exact, levelsText, mask));
                }
            }
        }
        catch (Exception ex)
        {
            // If loading fails, every rule is dropped, so every user falls back to level 1. After a
            // read error the next call retries; a file over the limits waits until it changes.
            lock (Sync)
            {
                Rules.Clear();
                if (ex is not InvalidDataException) { _lastWriteUtc = default; _lastLength = -1; }
            }
            ErrorLogService.Write("Script users.ini load", ex);
        }
    }

    /// <summary>
    /// Without =, a rule allows every level up to GeneralLevel plus the listed extras, so "3,5"
    /// allows 1, 2, 3 and 5 but not 4; with =, only listed levels pass, so "=4" allows just 4.
    /// </summary>
    private sealed record ParsedRule(bool ExactOnly, int GeneralLevel, HashSet<int> ExactLevels, string LevelsText, string Mask)
    {
        public bool Allows(int requiredLevel)
        {
            if (!ExactOnly && requiredLevel <= GeneralLevel) return true;
            return ExactLevels.Contains(requiredLevel);
        }

        /// <summary>
        /// Shows the general level for ordinary rules, so "3,5" displays 3 even though it also
        /// allows 5; exact-only rules show their highest listed level.
        /// </summary>
        public int DisplayLevel => ExactOnly
            ? (ExactLevels.Count == 0 ? 1 : ExactLevels.Max())
            : Math.Max(1, GeneralLevel);
    }

    private static bool TryParseLevels(string text, out bool exactOnly, out int generalLevel,
        out HashSet<int> exactLevels, out string error)
    {
        exactOnly = false;
        generalLevel = 1;
        exactLevels = [];
        error = "";
        var raw = text.Trim();
        // A leading = marks exact-only, and the remainder is parsed like an ordinary list.
        if (raw.StartsWith('='))
        {
            exactOnly = true;
            raw = raw[1..].Trim();
        }
        if (raw.Length == 0) { error = "enter at least one numeric level"; return false; }
        // Empty entries are dropped, so "3,,4" parses, while "," leaves no tokens and fails.
        var tokens = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0) { error = "enter at least one numeric level"; return false; }
        var numbers = new List<int>();
        foreach (var t in tokens)
        {
            // Zero, negatives, non-numbers and values too large for int all reject the whole list.
            if (!int.TryParse(t, out var n) || n < 1)
            {
                error = $"'{t}' is not a positive numeric level";
                return false;
            }
            numbers.Add(n);
        }
        if (exactOnly)
        {
            foreach (var n in numbers) exactLevels.Add(n);
        }
        else
        {
            // The first number is the general level; the rest become extra exact levels.
            generalLevel = numbers[0];
            foreach (var n in numbers.Skip(1)) exactLevels.Add(n);
        }
        return true;
    }

    private static bool WildcardMatches(string pattern, string value)
    {
        if (pattern.Length == 0) return false;
        // The mask is escaped, then * becomes any run and ? one character, anchored to the whole
        // value and matched ignoring case; a timeout counts as no match.
        var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        try { return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)); }
        catch (RegexMatchTimeoutException) { return false; }
    }
}
