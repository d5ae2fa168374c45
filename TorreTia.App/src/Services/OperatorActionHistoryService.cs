/*
 * Keeps an append-only JSON Lines log of operator KILL, KLINE and AKILL commands. Capture parses
 * one such command line, including an AKILL carried inside a PRIVMSG, and builds an Entry from it.
 * It then fills the Entry from the latest WHOIS data and from users seen in joined channels, and
 * passes it to Append. Append, ReadAll and Backup share the Gate lock, so writes, reads and copies
 * of the log within this process never interleave.
 */
using System.IO;
using System.Text.Json;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Services;

public static class OperatorActionHistoryService
{
    /// <summary>
    /// Every file access in this class takes this lock, so each entry is written as one whole line.
    /// </summary>
    private static readonly object Gate = new();

    public static string DataPath => Path.Combine(AppProfilePaths.RootPath, "operator-actions.jsonl");

    /// <summary>
    /// Records nothing unless the client is connected and has operator status.
    /// </summary>
    public static void Capture(NetworkViewModel net, string line)
    {
        if (net.Client.State != ConnectionState.Connected || !net.Client.IsOper) return;

        var text = line;
        // A PRIVMSG is kept only if it contains " :AKILL ". The text then starts at the AKILL
        // word, because +2 skips the space and colon. Example: "PRIVMSG svc :AKILL ADD *@bad.host
        // :spam" gives "AKILL ADD *@bad.host :spam".
        if (line.StartsWith("PRIVMSG ", StringComparison.OrdinalIgnoreCase))
        {
            var akillIndex = line.IndexOf(" :AKILL ", StringComparison.OrdinalIgnoreCase);
            if (akillIndex < 0) return;
            text = line[(akillIndex + 2)..];
        }

        // Group 1 is the action, group 2 the first argument and group 3 an optional second token.
        // A line with any other leading word is not recorded.
        var match = System.Text.RegularExpressions.Regex.Match(text,
            @"^(KLINE|KILL|AKILL)\s+(\S+)(?:\s+(\S+))?(?:\s+:?(.*))?$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!match.Success) return;

        var action = match.Groups[1].Value.ToUpperInvariant();
        string target;
        string duration = "";
        string reason;
        if (action == "KILL")
        {
            target = match.Groups[2].Value;
            // The reason is whatever follows the first case-insensitive occurrence of the target,
            // with spaces and a leading colon removed. Example: "KILL bob :flooding" gives the
            // reason "flooding".
            var afterTarget = text[(text.IndexOf(target, StringComparison.OrdinalIgnoreCase) + target.Length)..];
            reason = afterTarget.Trim().TrimStart(':');
        }
        else if (action == "KLINE")
        {
            var first = match.Groups[2].Value;
            var second = match.Groups[3].Value;
            // A numeric first argument is read as the duration, which makes the second token the
            // target. Example: "KLINE 60 *@bad.host :spam" gives duration "60", target
            // "*@bad.host" and reason "spam".
            if (int.TryParse(first, out _))
            {
                duration = first;
                target = second;
            }
            else
            {
                target = first;
            }
            reason = text.Contains(" :", StringComparison.Ordinal)
                ? text[(text.IndexOf(" :", StringComparison.Ordinal) + 2)..]
                : "";
        }
        else
        {
            var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The target is the second word, or the third when the second word is ADD, so "AKILL
            // ADD *@h :r" yields "*@h".
            var targetIndex = tokens.Length > 1 && tokens[1].Equals("ADD", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
            target = tokens.Length > targetIndex ? tokens[targetIndex] : "";
            reason = text.Contains(" :", StringComparison.Ordinal)
                ? text[(text.IndexOf(" :", StringComparison.Ordinal) + 2)..]
                : "";
        }

        // Stops when no target was found, for example a numeric KLINE duration with nothing after
        // it.
        if (string.IsNullOrWhiteSpace(target)) return;
        var entry = new Entry
        {
            When = DateTimeOffset.Now,
            Network = net.Profile.Name,
            Operator = net.Client.CurrentNick,
            Action = action,
            Target = target,
            DurationMinutes = duration,
            Reason = reason,
            Command = text,
            Server = net.Client.CurrentEndpointHost
        };

        // A nick!user@host target is cut to its nick. WHOIS lookup is skipped for names containing
        // *, ? or @.
        var nick = target.IndexOf('!') >= 0 ? target.Split('!')[0] : target;
        var info = nick.IndexOfAny(['*', '?', '@']) < 0 ? net.GetLatestWhoisInfo(nick) : null;
        if (info != null)
        {
            entry.Nicknames = info.Nick;
            entry.User = info.User ?? "";
            entry.VisibleHost = info.Host ?? "";
            entry.RealHostEvidence = info.ActualHostText ?? info.ConnectingFromText ?? "";
            entry.RealIpOrHost = entry.RealHostEvidence;
            entry.Channels = string.Join(", ", info.Channels);
            entry.Server = info.Server ?? entry.Server;
        }

        var channels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (entry.Channels.Length > 0)
        {
            foreach (var channel in entry.Channels.Split(',', StringSplitOptions.RemoveEmptyEntries))
                channels.Add(channel.Trim());
        }
        // A channel user matches by nick. When the target has an @, a user also matches if their
        // host equals the wildcard-free text after the last @. A match fills only the fields that
        // WHOIS left empty.
        foreach (var channel in net.Client.Channels.Values)
        {
            foreach (var user in channel.Users.Values)
            {
                var matches = string.Equals(user.Nick, nick, StringComparison.OrdinalIgnoreCase);
                if (!matches && target.Contains('@'))
                {
                    var mask = target[(target.LastIndexOf('@') + 1)..];
                    matches = !mask.Contains('*') && !mask.Contains('?') &&
                        string.Equals(mask, user.Host, StringComparison.OrdinalIgnoreCase);
                }
                if (matches)
                {
                    channels.Add(channel.Name);
                    if (entry.Nicknames.Length == 0) entry.Nicknames = user.Nick;
                    if (entry.User.Length == 0) entry.User = user.User ?? "";
                    if (entry.VisibleHost.Length == 0) entry.VisibleHost = user.Host ?? "";
                }
            }
        }
        entry.Channels = string.Join(", ", channels.OrderBy(x => x));
        Append(entry);
    }

    /// <summary>
    /// Serializes before taking the lock. The file is opened for append with read sharing, so
    /// readers can open it during a write.
    /// </summary>
    public static void Append(Entry entry)
    {
        var json = JsonSerializer.Serialize(entry);
        lock (Gate)
        {
            Directory.CreateDirectory(AppProfilePaths.RootPath);
            using var stream = new FileStream(DataPath, FileMode.Append, FileAccess.Write, FileShare.Read);
            using var writer = new StreamWriter(stream);
            writer.WriteLine(json);
        }
    }

    /// <summary>
    /// Lines that are not valid JSON, or that deserialize to null, are skipped instead of failing
    /// the whole read. The result is ordered newest first.
    /// </summary>
    public static IReadOnlyList<Entry> ReadAll()
    {
        lock (Gate)
        {
            if (!File.Exists(DataPath)) return [];
            var rows = new List<Entry>();
            foreach (var raw in File.ReadLines(DataPath))
            {
                try
                {
                    var row = JsonSerializer.Deserialize<Entry>(raw);
                    if (row != null) rows.Add(row);
                }
                catch (JsonException)
                {
                }
            }
            return rows.OrderByDescending(x => x.When).ToArray();
        }
    }

    /// <summary>
    /// Overwrites any existing file at path. If no log exists yet, an empty file is written
    /// instead, so a backup file is produced in both cases.
    /// </summary>
    public static string Backup(string path)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            if (File.Exists(DataPath)) File.Copy(DataPath, path, true);
            else File.WriteAllText(path, "");
            return path;
        }
    }

    public sealed class Entry
    {
        public DateTimeOffset When { get; set; }
        public string Network { get; set; } = "";
        public string Operator { get; set; } = "";
        public string Action { get; set; } = "";
        public string Target { get; set; } = "";
        public string Nicknames { get; set; } = "";
        public string User { get; set; } = "";
        public string VisibleHost { get; set; } = "";
        public string RealIpOrHost { get; set; } = "";
        public string RealHostEvidence { get; set; } = "";
        public string Channels { get; set; } = "";
        public string Server { get; set; } = "";
        public string DurationMinutes { get; set; } = "";
        public string Reason { get; set; } = "";
        public string Command { get; set; } = "";
        /// <summary>
        /// Capture never changes this default, so every captured entry records the action as
        /// unconfirmed.
        /// </summary>
        public string Result { get; set; } = "Submitted; not confirmed by server";
    }
}
