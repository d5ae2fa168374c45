/*
 * Stores nick birthdays, month and day only, in a JSON file under the profile root, and provides
 * lookups, date parsing and countdown text. Every method that touches the list goes through Load
 * under one lock, and the file is read only once before being cached in _entries. Readers get
 * clones. Writers change a cloned copy, save it, and swap it into the cache only after the save
 * succeeds, so a failed save leaves the cache unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TorreTia.App.Services;

public static class BirthdayService
{
    public sealed class BirthdayEntry
    {
        public string Nick { get; set; } = "";
        public int Month { get; set; }
        public int Day { get; set; }
    }

    private const int MaxEntries = 4096;
    private static readonly object Sync = new();
    private static readonly string Folder = AppProfilePaths.RootPath;
    private static readonly string FilePath = Path.Combine(Folder, "fun-birthdays.json");
    /// <summary>
    /// This is null until the first Load and afterwards holds the cached list. Code here reads or
    /// replaces it only while holding Sync.
    /// </summary>
    private static List<BirthdayEntry>? _entries;

    public static IReadOnlyList<BirthdayEntry> List()
    {
        lock (Sync) return Load().OrderBy(x => x.Month).ThenBy(x => x.Day).ThenBy(x => x.Nick, StringComparer.OrdinalIgnoreCase).Select(Clone).ToList();
    }

    /// <summary>
    /// Matching trims the nick and ignores case. On a miss, entry is a blank placeholder rather
    /// than null.
    /// </summary>
    public static bool TryGet(string nick, out BirthdayEntry entry)
    {
        lock (Sync)
        {
            var found = Load().FirstOrDefault(x => string.Equals(x.Nick, nick.Trim(), StringComparison.OrdinalIgnoreCase));
            if (found is null) { entry = new BirthdayEntry(); return false; }
            entry = Clone(found);
            return true;
        }
    }

    public static bool AddOrUpdate(string nick, int month, int day)
    {
        nick = nick.Trim();
        if (nick.Length == 0 || !IsValid(month, day)) return false;
        lock (Sync)
        {
            var entries = Load().Select(Clone).ToList();
            var found = entries.FirstOrDefault(x => string.Equals(x.Nick, nick, StringComparison.OrdinalIgnoreCase));
            // An update keeps one entry per nick but takes the new spelling, so adding "Bob" over
            // "bob" renames that entry.
            if (found is null) entries.Add(new BirthdayEntry { Nick = nick, Month = month, Day = day });
            else { found.Nick = nick; found.Month = month; found.Day = day; }
            if (!TrySave(entries)) return false;
            _entries = entries;
            return true;
        }
    }

    public static bool Remove(string nick)
    {
        lock (Sync)
        {
            var entries = Load().Select(Clone).ToList();
            if (entries.RemoveAll(x => string.Equals(x.Nick, nick.Trim(), StringComparison.OrdinalIgnoreCase)) <= 0) return false;
            if (!TrySave(entries)) return false;
            _entries = entries;
            return true;
        }
    }

    public static bool TryParseDate(string value, out int month, out int day)
    {
        month = day = 0; value = value.Trim();
        // The slash shapes are day-first, so "04/07" gives day 4, month 7. For "1985-07-04" the
        // first pass fails and this list yields month 7, day 4.
        var formats = new[] { "MM-dd", "M-d", "dd/MM", "d/M", "yyyy-MM-dd", "yyyy/M/d" };
        // Only these exact shapes are accepted. The year in the full-date forms is discarded.
        // Month-day forms are parsed in leap year 2000, so 29 February is accepted in any year.
        var noYear = new[] { "MM-dd|yyyy", "M-d|yyyy", "dd/MM|yyyy", "d/M|yyyy" };
        if (!DateTime.TryParseExact(value + "|2000", noYear, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            && !DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return false;
        month = date.Month; day = date.Day; return true;
    }

    public static DateTime NextOccurrence(BirthdayEntry entry, DateTime now)
    {
        // Eight years always reaches a leap year, so a 29 February entry resolves to the next real
        // 29 February, and today counts as upcoming. Today is returned only for an impossible
        // month and day.
        for (var year = now.Year; year <= now.Year + 8; year++)
            if (TryDate(year, entry.Month, entry.Day, out var date) && date.Date >= now.Date) return date.Date;
        return now.Date;
    }

    public static string Describe(BirthdayEntry entry, DateTime now)
    {
        var next = NextOccurrence(entry, now);
        var days = Math.Max(0, (next.Date - now.Date).Days);
        var when = next.ToString("d MMMM", CultureInfo.InvariantCulture);
        // Only a gap of 0 or 1 day gets words, so a gap of 5 reads "in 5 days".
        var remaining = days switch
        {
            0 => "today!",
            1 => "tomorrow",
            _ => $"in {days} days"
        };
        return $"🎂 {entry.Nick}'s birthday is {when} — {remaining}";
    }

    private static List<BirthdayEntry> Load()
    {
        if (_entries is not null) return _entries;
        try
        {
            // A failed read or a null document gives an empty list, which is cached like any other
            // result.
            if (!JsonFileSafety.TryDeserializeWithLastGood<List<BirthdayEntry>>(FilePath, out var loaded) || loaded is null)
                return _entries = new List<BirthdayEntry>();
            // Caps the list at 4096 entries and drops blank nicks and impossible dates before any
            // caller sees them.
            _entries = loaded.Take(MaxEntries).ToList();
            _entries.RemoveAll(x => string.IsNullOrWhiteSpace(x.Nick) || !IsValid(x.Month, x.Day));
        }
        catch (Exception ex) { JsonFileSafety.PreserveCorruptFile(FilePath); ErrorLogService.Write("Birthdays load", ex); _entries = new(); }
        return _entries;
    }

    private static bool TrySave(List<BirthdayEntry> entries)
    {
        try
        {
            // Creates the profile folder on the first save. Any write error is logged and returned
            // as false, so callers keep their previous cache.
            Directory.CreateDirectory(Folder);
            JsonFileSafety.WriteAllTextAtomicWithLastGood(FilePath,
                JsonSerializer.Serialize(entries.Take(MaxEntries), new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception ex) { ErrorLogService.Write("Birthday database save", ex); return false; }
    }

    private static BirthdayEntry Clone(BirthdayEntry x)
        => new() { Nick = x.Nick, Month = x.Month, Day = x.Day };

    /// <summary>
    /// Checking against leap year 2000 makes 29 February valid, while month 13 or 31 April fail in
    /// the DateTime constructor.
    /// </summary>
    private static bool IsValid(int month, int day) => TryDate(2000, month, day, out _);

    private static bool TryDate(int year, int month, int day, out DateTime value)
    {
        try { value = new DateTime(year, month, day); return true; }
        catch { value = default; return false; }
    }
}
