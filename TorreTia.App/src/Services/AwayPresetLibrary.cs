/*
 * Supplies built-in away and sleep message presets and helpers for user-edited lists of them.
 * Every comparison goes through Normalize, so matching is trimmed and case-insensitive throughout.
 * PickNext rotates through messages using a caller-owned history list, which it prunes, appends to
 * and resets across calls. Backups are read as JSON into Export and normalized before use.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TorreTia.App.Services;

public static class AwayPresetLibrary
{
    /// <summary>
    /// JSON backup shape; ReadExport accepts only FormatVersion 1.
    /// </summary>
    public sealed class Export { public int FormatVersion { get; set; } = 1; public List<string> Away { get; set; } = []; public List<string> Sleep { get; set; } = []; public string DefaultAwayMessage { get; set; } = ""; }

    public static IReadOnlyList<string> FunnyAway { get; } = ["I'm not ignoring you. I'm ignoring everyone equally.","Gone to do something productive. Allegedly.","Currently pretending to have a life outside IRC.","Your message is important to me. Just not right now.","Away. Complaints can be submitted to /dev/null.","MauriceMoss.exe is running in background mode.","AFK. Please hold while I locate my motivation.","Away from keyboard. Back when real life stops buffering.","Gone to touch grass. If I can find any.","Out on a top-secret mission. It's probably groceries.","Stepped away. Don't start a channel war without me.","I'm away. Please argue amongst yourselves responsibly.","Temporarily unavailable. Try turning me off and on again.","Not here right now. My keyboard has filed a missing persons report.","Taking a break from IRC to check whether the outside world still exists.","AFK. Pretending to be a functioning adult.","Real life has requested operator privileges. Back soon.","Away for maintenance. No ETA, as usual.",];
    public static IReadOnlyList<string> FunnySleep { get; } = ["MauriceMoss.exe has stopped responding. Automatic restart scheduled for morning.","Connection to consciousness timed out.","Gone to bed. If the network crashes, blame DNS.","Sleeping. Please direct all complaints to /dev/null.","Network owner offline. Anarchy mode temporarily enabled.","Gone to bed. Try not to break the internet while I'm gone.","Sleeping. Please leave your drama after the beep.","Gone to recharge my human batteries.","Currently horizontal and ignoring humanity.","AFK. Attempting to sleep without a software update.","Gone to bed. Please direct all complaints to /dev/null.","MauriceMoss.exe has stopped responding.","System entering sleep mode. Wake-on-IRC disabled.","HTTP 503: Human temporarily unavailable.","Buffering dreams... 0% complete.","Sleep mode activated. Do not disturb unless the server is on fire.","Error 404: Consciousness not found.","Gone to bed. The network is now running on hopes and prayers.","Pinewood Network Admin has entered power-saving mode.","Have you tried turning me off and letting me sleep?","Maurice Moss is currently undergoing scheduled maintenance.",];
    public static IReadOnlyList<string> LegacyAway { get; } = ["Sleeping - back tomorrow", "Gone to bed, good night!", "Counting sheep... badly", "AFK - back soon", "Away for dinner", "Making coffee", "Out for a walk", "Working - replies may be slow", "Busy with real life", "Watching a movie", "Gaming - do not disturb", "On the phone", "Stepped away from keyboard", "Taking a break", "Gone fishing", "The IT Crowd is calling", "If it's urgent, leave a message", "Away until further notice"];
    public static IReadOnlyList<string> LegacySleep { get; } = ["Sleeping - back tomorrow", "Gone to bed, good night!", "Counting sheep... badly"];
    /// <summary>
    /// Null input gives an empty list; blanks are dropped, entries trimmed, and case-insensitive
    /// duplicates removed keeping the first, e.g. [" Hi", "hi ", ""] becomes ["Hi"].
    /// </summary>
    public static List<string> Normalize(IEnumerable<string> values) => (values ?? Array.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    /// <summary>
    /// Appends only normalized additions not already present ignoring case and returns how many
    /// were added, e.g. destination ["AFK"] plus ["afk", " Back "] adds "Back" and returns 1.
    /// </summary>
    public static int AddMissing(ICollection<string> destination, IEnumerable<string> additions)
    { int added = 0; var known = new HashSet<string>(destination, StringComparer.OrdinalIgnoreCase); foreach (var value in Normalize(additions)) if (known.Add(value)) { destination.Add(value); added++; } return added; }
    /// <summary>
    /// Compares as case-insensitive sets after normalization, so order, blanks and duplicates don't
    /// matter, e.g. ["b", " a"] matches ["A", "B"].
    /// </summary>
    public static bool IsLegacyStock(IEnumerable<string> values, IEnumerable<string> stock) => Normalize(values).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).SequenceEqual(Normalize(stock).OrderBy(x => x, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Throws when no non-blank message exists. History entries no longer in the pool are removed
    /// first, then a message not yet in history is chosen with a cryptographic random index. With
    /// pool [A, B, C] and history [A, B], C is returned; the next call finds every message used,
    /// clears history and picks from the whole pool again, so C may repeat at once.
    /// </summary>
    public static string PickNext(IReadOnlyCollection<string> messages, List<string> history)
    { var pool = Normalize(messages); if (pool.Count == 0) throw new InvalidOperationException("No away messages available."); var known = new HashSet<string>(pool, StringComparer.OrdinalIgnoreCase); history.RemoveAll(s => !known.Contains(s)); var used = history.ToHashSet(StringComparer.OrdinalIgnoreCase); var fresh = pool.Where(x => !used.Contains(x)).ToList(); if (fresh.Count == 0) { history.Clear(); fresh = pool; } var pick = fresh[RandomNumberGenerator.GetInt32(fresh.Count)]; history.Add(pick); return pick; }
    /// <summary>
    /// JSON "null" throws here, and malformed JSON throws from the deserializer. Validation rejects
    /// any version other than 1, a missing list, any null or over-400-character entry, and more
    /// than 10000 entries in either list, before both lists are normalized.
    /// </summary>
    public static Export ReadExport(string json) { var e = JsonSerializer.Deserialize<Export>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new JsonException("Empty away preset backup."); if (e.FormatVersion != 1 || e.Away is null || e.Sleep is null || e.Away.Concat(e.Sleep).Any(x => x is null || x.Length > 400) || e.Away.Count > 10000 || e.Sleep.Count > 10000) throw new JsonException("Unsupported or invalid away preset backup."); e.Away = Normalize(e.Away); e.Sleep = Normalize(e.Sleep); return e; }
}
