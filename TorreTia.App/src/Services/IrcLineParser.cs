using TorreTia.Core;

namespace TorreTia.App.Services;

/// <summary>
/// Splits a raw IRC line, through <see cref="IrcMessage.Parse"/>, into the parts the join-message
/// probe reads.
/// </summary>
public static class IrcLineParser
{
    /// <summary>The sender of a line: nick (or server name), user and host from its prefix.</summary>
    public sealed record Source(string? Nick, string? User, string? Host);

    /// <summary>
    /// <paramref name="parameters"/> are the parameters before the last one, which is
    /// <paramref name="trailing"/> (null when there are none); <paramref name="from"/> is null
    /// without a prefix. False when the line cannot be parsed.
    /// </summary>
    public static bool TryParse(string raw, out string command, out IReadOnlyList<string> parameters, out string? trailing, out Source? from)
    {
        command = "";
        parameters = [];
        trailing = null;
        from = null;
        IrcMessage message;
        try
        {
            message = IrcMessage.Parse(raw);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            return false;
        }

        command = message.Command;
        trailing = message.Trailing;
        parameters = message.Parameters.Take(Math.Max(0, message.Parameters.Count - 1)).ToList();
        if (message.Prefix is not null)
            from = new Source(message.PrefixNick, message.PrefixUser, message.PrefixHost);
        return true;
    }

    /// <summary>
    /// Reads a CTCP request ("\x01VERSION\x01" or "\x01PING 123\x01") from the last parameter of a
    /// line; the argument is empty when none follows the command.
    /// </summary>
    public static bool TryParseCtcp(string raw, out string command, out string argument)
    {
        command = "";
        argument = "";
        if (!TryParse(raw, out _, out _, out var text, out _) || text is null || text.Length < 2 || text[0] != '\x01')
            return false;

        var body = text[1..].TrimEnd('\x01');
        var space = body.IndexOf(' ');
        command = space < 0 ? body : body[..space];
        argument = space < 0 ? "" : body[(space + 1)..];
        return command.Length > 0;
    }
}
