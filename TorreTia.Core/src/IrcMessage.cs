using System.Text;

namespace TorreTia.Core;

/// <summary>
/// Parses and represents a single IRC protocol line (RFC 2812 / IRCv3).
///
/// Wire format:
///   [@tag=value[;tag=value...] ]
///   [:prefix ]
///   command [params] [:trailing]
/// </summary>
public sealed class IrcMessage
{
    /// <summary>IRCv3 message tags (e.g. @time=..., @account=...). Empty when none present.</summary>
    public IReadOnlyDictionary<string, string> Tags { get; }

    /// <summary>Raw prefix string without the leading colon, e.g. "nick!user@host". Null if absent.</summary>
    public string? Prefix { get; }

    /// <summary>Nick portion of the prefix, or the full prefix if it is a server name. Null if absent.</summary>
    public string? PrefixNick { get; }

    /// <summary>User portion of the prefix (user@host). Null if absent.</summary>
    public string? PrefixUser { get; }

    /// <summary>Host portion of the prefix. Null if absent.</summary>
    public string? PrefixHost { get; }

    /// <summary>Uppercased command, e.g. "PRIVMSG", "001", "JOIN".</summary>
    public string Command { get; }

    /// <summary>
    /// Positional parameters. The trailing parameter (after ':') is always the last element and has
    /// had its leading colon stripped.
    /// </summary>
    public IReadOnlyList<string> Parameters { get; }

    /// <summary>The complete original line for logging and re-transmission.</summary>
    public string Raw { get; }

    private IrcMessage(
        string raw,
        IReadOnlyDictionary<string, string> tags,
        string? prefix, string? prefixNick, string? prefixUser, string? prefixHost,
        string command,
        IReadOnlyList<string> parameters)
    {
        Raw         = raw;
        Tags        = tags;
        Prefix      = prefix;
        PrefixNick  = prefixNick;
        PrefixUser  = prefixUser;
        PrefixHost  = prefixHost;
        Command     = command;
        Parameters  = parameters;
    }

    /// <summary>
    /// The last parameter, which is conventionally the human-readable text for PRIVMSG, NOTICE,
    /// numeric replies, and error messages.
    /// </summary>
    public string? Trailing => Parameters.Count > 0 ? Parameters[^1] : null;

    // ── Parsing ────────────────────────────────────────────────────────────────

    /// <summary>Parses a raw IRC line without the trailing CRLF.</summary>
    public static IrcMessage Parse(string line)
    {
        // Null or empty throws ArgumentException. A whitespace-only line reaches the command step
        // and throws FormatException instead.
        if (string.IsNullOrEmpty(line))
            throw new ArgumentException("Cannot parse an empty IRC line", nameof(line));

        var raw = line;
        int pos = 0;

        // ── 1. IRCv3 message tags ──────────────────────────────────────────────
        var tags = ParseTags(line, ref pos);

        // ── 2. Prefix ─────────────────────────────────────────────────────────
        string? prefix     = null;
        string? prefixNick = null;
        string? prefixUser = null;
        string? prefixHost = null;

        if (pos < line.Length && line[pos] == ':')
        {
            pos++; // skip ':'
            int spaceIdx = pos;
            while (spaceIdx < line.Length && line[spaceIdx] != ' ') spaceIdx++;
            // The prefix runs up to the next space, and any run of spaces after it is skipped.
            prefix = line[pos..spaceIdx];
            SkipSpaces(line, ref spaceIdx);
            pos = spaceIdx;

            int bang = prefix.IndexOf('!');
            int at   = prefix.IndexOf('@');

            // "nick!user@host" splits into nick, user and host. "nick@host" gives nick and host. A
            // bare server name lands in PrefixNick.
            if (bang >= 0)
            {
                prefixNick = prefix[..bang];
                // If '@' appears only before '!', everything after '!' becomes the user and the
                // host stays null.
                if (at > bang)
                {
                    prefixUser = prefix[(bang + 1)..at];
                    prefixHost = prefix[(at + 1)..];
                }
                else
                {
                    prefixUser = prefix[(bang + 1)..];
                }
            }
            else if (at >= 0)
            {
                prefixNick = prefix[..at];
                prefixHost = prefix[(at + 1)..];
            }
            else
            {
                prefixNick = prefix; // server name
            }
        }

        // ── 3. Command ────────────────────────────────────────────────────────
        int cmdStart = pos;
        while (pos < line.Length && line[pos] != ' ') pos++;
        if (cmdStart == pos)
            throw new FormatException($"IRC line has no command: \"{line}\"");
        // Invariant uppercasing makes "privmsg" and "PRIVMSG" compare equal under any culture.
        var command = line[cmdStart..pos].ToUpperInvariant();
        SkipSpaces(line, ref pos);

        // ── 4. Parameters ─────────────────────────────────────────────────────
        var parameters = new List<string>();
        // Middle parameters are separated by runs of spaces. There is no cap on the parameter
        // count.
        while (pos < line.Length)
        {
            // The trailing part takes the rest of the line verbatim and may be empty. For example,
            // "PRIVMSG #c :" gives the parameters "#c" and "".
            if (line[pos] == ':')
            {
                // Trailing parameter – consumes the rest of the line verbatim
                parameters.Add(line[(pos + 1)..]);
                break;
            }
            int pStart = pos;
            while (pos < line.Length && line[pos] != ' ') pos++;
            parameters.Add(line[pStart..pos]);
            SkipSpaces(line, ref pos);
        }

        return new IrcMessage(raw, tags, prefix, prefixNick, prefixUser, prefixHost, command, parameters);
    }

    private static void SkipSpaces(string line, ref int pos)
    {
        while (pos < line.Length && line[pos] == ' ') pos++;
    }

    /// <summary>
    /// A shared instance for untagged lines. It is handed out read-only and never mutated.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyTags =
        new Dictionary<string, string>();

    private static IReadOnlyDictionary<string, string> ParseTags(string line, ref int pos)
    {
        if (pos >= line.Length || line[pos] != '@') return EmptyTags;

        pos++; // skip '@'
        int tagStart = pos;
        while (pos < line.Length && line[pos] != ' ') pos++;
        var tagSegment = line[tagStart..pos];
        SkipSpaces(line, ref pos);

        var result = new Dictionary<string, string>();
        // Empty segments from ";;" are skipped, a key without '=' maps to "", and for duplicate
        // keys the last value wins.
        foreach (var segment in tagSegment.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = segment.IndexOf('=');
            if (eq < 0)
                result[segment] = string.Empty;
            else
                result[segment[..eq]] = UnescapeTagValue(segment[(eq + 1)..]);
        }
        return result;
    }

    /// <summary>Reverses IRCv3 message-tag escaping (\: \s \\ \r \n).</summary>
    private static string UnescapeTagValue(string value)
    {
        // Returns the same string when there is nothing to unescape.
        if (!value.Contains('\\')) return value;
        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            // An unknown escape keeps the character without its backslash ("\x" becomes "x"). A
            // backslash at the very end is appended as is.
            if (value[i] == '\\' && i + 1 < value.Length)
            {
                i++;
                sb.Append(value[i] switch
                {
                    ':' => ';',
                    's' => ' ',
                    '\\' => '\\',
                    'r' => '\r',
                    'n' => '\n',
                    _ => value[i],
                });
            }
            else sb.Append(value[i]);
        }
        return sb.ToString();
    }

    // ── Helpers ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Builds a raw IRC line.  The last parameter automatically gets a leading ':' when it
    /// contains spaces, starts with ':' or is empty, so callers rarely need to worry about this.
    /// </summary>
    public static string Format(string command, params string[] parameters)
    {
        // Example: Format("PRIVMSG", "#c", "hi there") gives "PRIVMSG #c :hi there". Only the last
        // parameter is checked for spaces, a leading ':' or emptiness.
        var sb = new StringBuilder(command);
        for (int i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];
            var isLast = i == parameters.Length - 1;
            if (isLast && (p.Contains(' ') || p.StartsWith(':') || p.Length == 0))
                sb.Append(" :").Append(p);
            else
                sb.Append(' ').Append(p);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the original line unchanged, including any tags and prefix.
    /// </summary>
    public override string ToString() => Raw;
}
