using System.IO;
using System.Windows.Controls;

namespace TorreTia.App.Services;

/// <summary>
/// IRC words (services, commands, chat shorthand) the spell checker must not flag or correct. They
/// are given to the input box as a custom dictionary, and the auto-correct asks IsKnownTerm.
/// </summary>
public static class IrcSpellingDictionary
{
    private static readonly HashSet<string> Terms = new(StringComparer.OrdinalIgnoreCase)
    {
        "irc", "ircd", "ircop", "ircops", "oper", "opers", "chanserv", "nickserv", "memoserv", "operserv", "botserv",
        "hostserv", "chatserv", "znc", "bnc", "bouncer", "sasl", "ctcp", "dcc", "kline", "gline", "zline", "akill",
        "akick", "op", "ops", "deop", "devoice", "halfop", "voiced", "unban", "netsplit", "whois", "whowas", "privmsg",
        "motd", "vhost", "ident", "cloak", "cloaked", "nick", "nicks", "nickname", "chan", "chans", "mirc", "hexchat",
        "irssi", "weechat", "lol", "brb", "afk", "idk", "imo", "imho", "tbh", "btw", "ty", "thx", "np", "ping", "pong",
        "rehash", "wallops", "globops", "snomask", "usermode", "chanmode", "dalnet", "libera", "efnet", "undernet",
    };

    public static bool IsKnownTerm(string? word) => !string.IsNullOrWhiteSpace(word) && Terms.Contains(word.Trim());

    /// <summary>Adds the IRC words to the box's spell checker as a custom dictionary file.</summary>
    public static void Attach(RichTextBox box)
    {
        try
        {
            var path = Path.Combine(AppProfilePaths.RootPath, "irc-terms.lex");
            Directory.CreateDirectory(AppProfilePaths.RootPath);
            File.WriteAllLines(path, Terms.Order(StringComparer.OrdinalIgnoreCase));
            box.SpellCheck.CustomDictionaries.Add(new Uri(path, UriKind.Absolute));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            ErrorLogService.Write("IRC spelling dictionary", ex);
        }
    }
}
