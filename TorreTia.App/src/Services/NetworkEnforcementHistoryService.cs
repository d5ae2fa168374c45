/*
 * Records IRC operator notices about K-lines, AKILLs and kills in a JSON Lines history file under
 * the app profile, and answers questions about that history. Observe runs each live line through
 * prefix, keyword and regex filters. It extracts the action, target and actor, drops excluded
 * actors, suppresses a repeat of the same host and line within 15 seconds, and appends one
 * serialized entry per line. ReadNewest loads the tail of the file, and FindConfirmedHostRejoin
 * scans it newest-first to decide whether a joining host is still banned. The Gate lock serializes
 * appends, reads, clearing and the RecentlySeen map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorreTia.App.Services;

public sealed record NetworkEnforcementEntry(DateTimeOffset Timestamp, string NetworkName, string NetworkHost, string Action, string Target, string Actor, string Reason, string RawLine);

public static class NetworkEnforcementHistoryService
{
    /// <summary>
    /// Guards both the history file and RecentlySeen, so an append, a read and a clear never
    /// interleave.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly string PathName = Path.Combine(AppProfilePaths.RootPath, "network-enforcement-history.jsonl");
    /// <summary>
    /// The letter lookarounds stop a match from starting or ending inside a longer word, so
    /// "UNKLINE" is never reported as KLINE; "K-LINE" is later normalized by removing the hyphen.
    /// </summary>
    private static readonly Regex ActionPattern = new(@"(?<![A-Za-z])(?<action>UNKLINE|UNAKILL|AKILL|KLINE|K-LINE|KILL)(?![A-Za-z])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TargetPattern = new(@"(?<!\S)(?<target>\S+@\S+|\*\!\S+@\S+)(?!\S)", RegexOptions.Compiled);
    private static readonly Regex DalnetAkill = new(@"\bakill\s+for\s+(?<target>\S+)\s+by\s+(?<actor>\S+)\s+affects\s+\d+\s+users?\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex DalnetKline = new(@"\b(?<actor>[^\s]+)\s+added\s+temporary\s+\d+\s+min\.\s+k-line\s+for\s+\[(?<target>[^\]]+)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Maps "host\nline" to the time that line was last written, compared case-insensitively, for
    /// short-window duplicate suppression.
    /// </summary>
    private static readonly Dictionary<string, DateTimeOffset> RecentlySeen = new(StringComparer.OrdinalIgnoreCase);

    public static void Observe(string networkName, string networkHost, string sender, string line, DateTimeOffset at, bool historical, bool exclusionsEnabled = true, string excludedActors = "eonBOPM")
    {
        if (historical || string.IsNullOrWhiteSpace(line) || string.IsNullOrWhiteSpace(networkHost)) return;
        // Lines containing these phrases are rejected before any regex work, even when they name a
        // ban action.
        if (line.Contains("STATS k", StringComparison.OrdinalIgnoreCase) || line.Contains("RPL_STATSKLINE", StringComparison.OrdinalIgnoreCase) || line.Contains("could not be confirmed", StringComparison.OrdinalIgnoreCase) || line.Contains("command sent", StringComparison.OrdinalIgnoreCase) || line.Contains("checking", StringComparison.OrdinalIgnoreCase)) return;
        var trimmed = line.Trim();
        // Only notice-style lines get through: those starting with "***", "Global" or "OperServ",
        // or containing " -- from ".
        if (!(trimmed.StartsWith("***", StringComparison.Ordinal) || trimmed.StartsWith("Global", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("OperServ", StringComparison.OrdinalIgnoreCase) || trimmed.Contains(" -- from ", StringComparison.OrdinalIgnoreCase))) return;
        var akillMatch = DalnetAkill.Match(trimmed);
        var klineMatch = DalnetKline.Match(trimmed);
        var match = ActionPattern.Match(trimmed);
        if (!match.Success && !akillMatch.Success && !klineMatch.Success) return;
        // The specific patterns take precedence over the generic one; a generic match is
        // upper-cased and de-hyphenated, so "K-Line" becomes "KLINE".
        var action = akillMatch.Success ? "AKILL" : klineMatch.Success ? "KLINE" : match.Groups["action"].Value.ToUpperInvariant().Replace("-", "");
        // Apart from an akill match, the line must contain one of these phrases; a kline match
        // always passes because its pattern requires "added".
        if (!akillMatch.Success && !((trimmed.Contains("added", StringComparison.OrdinalIgnoreCase) || trimmed.Contains("removed", StringComparison.OrdinalIgnoreCase) || trimmed.Contains("placed", StringComparison.OrdinalIgnoreCase) || trimmed.Contains("issued", StringComparison.OrdinalIgnoreCase) || trimmed.Contains("banned", StringComparison.OrdinalIgnoreCase) || trimmed.Contains("killed", StringComparison.OrdinalIgnoreCase) || trimmed.Contains("has been", StringComparison.OrdinalIgnoreCase) || trimmed.Contains("expired", StringComparison.OrdinalIgnoreCase) || trimmed.Contains("is now", StringComparison.OrdinalIgnoreCase)))) return;
        var targetMatch = TargetPattern.Match(trimmed);
        // Target can end up empty when only the action word matched and no '@' token is present.
        var target = akillMatch.Success ? akillMatch.Groups["target"].Value : klineMatch.Success ? klineMatch.Groups["target"].Value : targetMatch.Success ? targetMatch.Groups["target"].Value : "";
        // Without a specific pattern match, the actor falls back to the line's sender.
        var actor = akillMatch.Success ? akillMatch.Groups["actor"].Value : klineMatch.Success ? klineMatch.Groups["actor"].Value : sender ?? "";
        if (exclusionsEnabled && IsExcludedActor(actor, excludedActors)) return;
        // Reason and RawLine both hold the trimmed line.
        var entry = new NetworkEnforcementEntry(at, networkName ?? "", networkHost, action, target, actor, trimmed, trimmed);
        var key = $"{networkHost}\n{trimmed}";
        // Duration() makes the 15-second window symmetric, so out-of-order timestamps still count
        // as repeats. RecentlySeen is updated only after a successful append. Once it exceeds 1000
        // keys, only keys older than two minutes are pruned, so it can stay above 1000. Errors are
        // logged, not thrown.
        try { lock (Gate) { if (RecentlySeen.TryGetValue(key, out var previous) && (at - previous).Duration() < TimeSpan.FromSeconds(15)) return; Directory.CreateDirectory(Path.GetDirectoryName(PathName)!); JsonFileSafety.AppendAllTextWithRetry(PathName, JsonSerializer.Serialize(entry) + Environment.NewLine); RecentlySeen[key] = at; if (RecentlySeen.Count > 1000) foreach (var stale in RecentlySeen.Where(x => (at - x.Value).Duration() > TimeSpan.FromMinutes(2)).Select(x => x.Key).ToArray()) RecentlySeen.Remove(stale); } } catch (Exception ex) { ErrorLogService.Write("NetworkEnforcementHistoryService.Observe", ex); }
    }

    /// <summary>
    /// Captures the host after '@' in "k-line active for nick!user@host".
    /// </summary>
    private static readonly Regex GenericActiveKline = new(@"\bk-line\s+active\s+for\s+[^\s!]+![^\s@]+@(?<host>[^\s]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// When the kline pattern matches, its actor alone decides the result and the akill pattern is
    /// not tried.
    /// </summary>
    public static bool IsExplicitlyExcludedOperNotice(string line, string excludedActors)
    {
        if (string.IsNullOrWhiteSpace(line)) return false;
        var kline = DalnetKline.Match(line);
        if (kline.Success) return IsExcludedActor(kline.Groups["actor"].Value, excludedActors);
        var akill = DalnetAkill.Match(line);
        return akill.Success && IsExcludedActor(akill.Groups["actor"].Value, excludedActors);
    }

    public static string? GetGenericActiveKlineIp(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        var match = GenericActiveKline.Match(line);
        if (!match.Success) return null;
        return IPAddress.TryParse(match.Groups["host"].Value.TrimEnd('.', ',', ';', ')'), out var address) ? address.ToString() : null;
    }

    /// <summary>
    /// Returns an IP only for a kline set by an excluded actor whose target's text after the last
    /// '@' parses as an IP address.
    /// </summary>
    public static string? GetExcludedKlineIp(string line, string excludedActors)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        var match = DalnetKline.Match(line);
        if (!match.Success || !IsExcludedActor(match.Groups["actor"].Value, excludedActors)) return null;
        var target = match.Groups["target"].Value.Trim();
        var at = target.LastIndexOf('@');
        if (at < 0) return null;
        return IPAddress.TryParse(target[(at + 1)..], out var address) ? address.ToString() : null;
    }

    public static bool IsExcludedActor(string actor, string patterns)
    {
        if (string.IsNullOrWhiteSpace(actor) || string.IsNullOrWhiteSpace(patterns)) return false;
        // Patterns may be separated by commas, semicolons or line breaks; each entry is trimmed.
        foreach (var rawPattern in patterns.Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (rawPattern.Length == 0) continue;
            // Regex.Escape turns '*' into "\*" and '?' into "\?", which are then rewritten as
            // wildcards; for example, "bot*" becomes "^bot.*$" and matches "BotServ"
            // case-insensitively.
            var regex = "^" + Regex.Escape(rawPattern).Replace("\\*", ".*", StringComparison.Ordinal).Replace("\\?", ".", StringComparison.Ordinal) + "$";
            if (Regex.IsMatch(actor, regex, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)) return true;
        }
        return false;
    }

    public static NetworkEnforcementEntry? FindConfirmedHostRejoin(string networkName, string networkHost, string joinUserHost, bool includeKlines = true, bool includeAkills = true)
    {
        if (string.IsNullOrWhiteSpace(joinUserHost)) return null;
        var at = joinUserHost.LastIndexOf('@');
        var host = (at >= 0 ? joinUserHost[(at + 1)..] : joinUserHost).Trim();
        // A host containing a wildcard cannot identify a concrete joiner, so it is rejected.
        if (host.Length == 0 || host.Contains('*') || host.Contains('?')) return null;
        try
        {
            foreach (var entry in ReadNewest(4000))
            {
                if (!string.Equals(entry.NetworkName, networkName, StringComparison.OrdinalIgnoreCase) || !string.Equals(entry.NetworkHost, networkHost, StringComparison.OrdinalIgnoreCase)) continue;
                // KILL entries never match; when a category is switched off, its removals are
                // skipped too and cannot cancel anything.
                if ((entry.Action is not ("KLINE" or "AKILL" or "UNKLINE" or "UNAKILL")) || (entry.Action is "KLINE" or "UNKLINE" && !includeKlines) || (entry.Action is "AKILL" or "UNAKILL" && !includeAkills)) continue;
                var target = entry.Target.Trim().TrimEnd('.', ',', ';', ')');
                var targetAt = target.LastIndexOf('@');
                // Only the target's text after its last '@' is compared, literally, so a wildcard
                // mask such as "*@*.net" never matches.
                if (targetAt < 0 || !string.Equals(target[(targetAt + 1)..], host, StringComparison.OrdinalIgnoreCase)) continue;
                // The newest matching entry decides, so an UNKLINE written after a KLINE for the
                // same host returns null.
                return entry.Action is "UNKLINE" or "UNAKILL" ? null : entry;
            }
        }
        catch (Exception ex) { ErrorLogService.Write("NetworkEnforcementHistoryService.FindConfirmedHostRejoin", ex); }
        return null;
    }

    /// <summary>
    /// Streams the whole file while keeping only the last max entries in a queue, then returns them
    /// newest-first; a max of zero or below yields an empty list.
    /// </summary>
    public static List<NetworkEnforcementEntry> ReadNewest(int max)
    {
        lock (Gate)
        {
            if (!File.Exists(PathName)) return [];
            var queue = new Queue<NetworkEnforcementEntry>();
            foreach (var raw in File.ReadLines(PathName))
            {
                try
                {
                    var item = JsonSerializer.Deserialize<NetworkEnforcementEntry>(raw);
                    if (item == null) continue;
                    queue.Enqueue(item);
                    if (queue.Count > max) queue.Dequeue();
                }
                catch (JsonException)
                {
                }
            }
            return queue.Reverse().ToList();
        }
    }

    public static bool TryClearAll()
    {
        try
        {
            lock (Gate)
            {
                // Clearing RecentlySeen as well lets identical lines be recorded again at once; on
                // failure the error is logged and false is returned.
                JsonFileSafety.WriteAllTextAtomic(PathName, "");
                RecentlySeen.Clear();
            }

            return true;
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("NetworkEnforcementHistoryService.Clear", ex);
            return false;
        }
    }
}
