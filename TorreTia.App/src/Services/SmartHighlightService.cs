using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorreTia.App.Services;

/// <summary>Which live session and buffer a smart highlight rule matched, for the window to bring forward.</summary>
public sealed record SmartHighlightMatch(long SessionId, string TargetName);

/// <summary>
/// The saved Smart Highlight rules (smart-highlights.json in the profile) and the matching a rule
/// does: blank fields match anything, * and ? are wildcards, message text is a substring, a
/// wildcard pattern or (when asked) a regular expression.
/// </summary>
public sealed class SmartHighlightService
{
    private static readonly Lazy<SmartHighlightService> LazyInstance = new(() => new SmartHighlightService());
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(200);
    private readonly string _path = Path.Combine(AppProfilePaths.RootPath, "smart-highlights.json");

    public static SmartHighlightService Instance => LazyInstance.Value;

    /// <summary>The rules as edited; Save writes them.</summary>
    public List<SmartHighlightRule> Rules { get; private set; } = new();

    public event Action<SmartHighlightMatch>? Matched;

    private SmartHighlightService()
    {
        try
        {
            if (JsonFileSafety.TryDeserializeWithLastGood(_path, out List<SmartHighlightRule>? loaded, maxBytes: 4 * 1024 * 1024) && loaded != null)
                Rules = loaded;
        }
        catch (Exception ex)
        {
            JsonFileSafety.PreserveCorruptFile(_path);
            ErrorLogService.Write("Smart Highlight rules load", ex);
        }
    }

    public bool Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            JsonFileSafety.WriteAllTextAtomicWithLastGood(_path, JsonSerializer.Serialize(Rules, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Smart Highlight rules save", ex);
            return false;
        }
    }

    /// <summary>Whether the sample message meets every condition of the rule (enabled or not).</summary>
    public bool Test(SmartHighlightRule rule, string network, string channel, string nick, string user,
        string host, string account, string message, string messageType, string myNick)
    {
        if (!Wildcard(rule.Network, network) || !Wildcard(rule.Channel, channel) || !Wildcard(rule.Nick, nick)
            || !Wildcard(rule.Account, account) || !Wildcard(rule.Hostmask, $"{nick}!{user}@{host}"))
            return false;
        if (!string.IsNullOrWhiteSpace(rule.MessageType) && !rule.MessageType.Equals("Any", StringComparison.OrdinalIgnoreCase)
            && !rule.MessageType.Equals(messageType, StringComparison.OrdinalIgnoreCase))
            return false;
        if (rule.RequireMention && !MentionsNick(message, myNick))
            return false;
        return MessageMatches(rule, message ?? "");
    }

    /// <summary>
    /// Checks a live line against the enabled rules in order; the first that matches raises
    /// Matched for the session and target and is returned. Null when none matches.
    /// </summary>
    public SmartHighlightRule? Check(long sessionId, string target, string network, string nick, string user,
        string host, string account, string message, string messageType, string myNick)
    {
        var rule = Rules.FirstOrDefault(r => r.Enabled && Test(r, network, target, nick, user, host, account, message, messageType, myNick));
        if (rule is not null) Matched?.Invoke(new SmartHighlightMatch(sessionId, target));
        return rule;
    }

    private static bool MessageMatches(SmartHighlightRule rule, string message)
    {
        var pattern = rule.MessageText?.Trim() ?? "";
        if (pattern.Length == 0) return true;
        try
        {
            if (rule.UseRegex)
                return Regex.IsMatch(message, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
        }
        catch (Exception ex) when (ex is ArgumentException or RegexMatchTimeoutException)
        {
            return false;
        }
        return pattern.IndexOfAny(['*', '?']) >= 0
            ? Wildcard(pattern, message)
            : message.Contains(pattern, StringComparison.OrdinalIgnoreCase);
    }

    private static bool MentionsNick(string message, string myNick)
    {
        if (string.IsNullOrWhiteSpace(myNick) || string.IsNullOrEmpty(message)) return false;
        var nick = Regex.Escape(myNick.Trim());
        return Regex.IsMatch(message, @"(^|[^A-Za-z0-9_\-\[\]\\^{}|`])" + nick + @"([^A-Za-z0-9_\-\[\]\\^{}|`]|$)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
    }

    private static bool Wildcard(string? pattern, string? value)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return true;
        var regex = "^" + Regex.Escape(pattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        try { return Regex.IsMatch(value ?? "", regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout); }
        catch (RegexMatchTimeoutException) { return false; }
    }
}
