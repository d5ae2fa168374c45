using System.Linq;

namespace TorreTia.Core;

/// <summary>
/// Checks outgoing lines against IRC framing: one non-empty line within the byte limit, before CRLF
/// is appended.
/// </summary>
public static class IrcLineSafety
{
    /// <summary>RFC 2812 limits an IRC message to 512 bytes including CRLF.</summary>
    public const int MaxContentBytes = 510;

    /// <summary>
    /// Room for the ":nick!user@host " prefix a server adds when it relays a line: a nick of 30,
    /// a user of 10 and a host of 63 bytes at most.
    /// </summary>
    public const int RelayPrefixBytes = 1 + 30 + 1 + 10 + 1 + 63 + 1;

    /// <summary>
    /// On success error is "". A null, empty or whitespace-only line fails.
    /// </summary>
    public static bool TryValidate(string line, out string error)
    {
        error = "";
        if (string.IsNullOrWhiteSpace(line))
        {
            error = "IRC command is empty.";
            return false;
        }
        // A CR or LF would end the line early and let the rest be read as a second command. NUL is
        // not allowed in IRC messages.
        if (line.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
        {
            error = "IRC lines cannot contain CR, LF, or NUL characters.";
            return false;
        }
        // The limit counts UTF-8 bytes, not chars. For example, 300 "é" characters are 600 bytes
        // and fail.
        int size = System.Text.Encoding.UTF8.GetByteCount(line);
        if (size > MaxContentBytes)
        {
            error = $"IRC line is too long ({size} UTF-8 bytes; maximum {MaxContentBytes} before CRLF). Shorten the message or command.";
            return false;
        }
        return true;
    }


    /// <summary>
    /// Splits arbitrary user text into multiple complete IRC lines. Send requests now stop
    /// with an inline error instead of silently truncating; use this helper when a caller
    /// intentionally wants several valid protocol lines.
    /// </summary>
    public static bool TrySplitTrailingText(string command, string target, string text,
        string wrapperPrefix, string wrapperSuffix,
        out IReadOnlyList<string> chunks, out string error)
    {
        // Each chunk must fit "command target :prefix chunk suffix" within 510 bytes, less the
        // prefix the server adds when it relays the line, so no chunk is cut on relay. Cuts fall
        // only on grapheme boundaries, so combining sequences and surrogate pairs stay whole.
        chunks = Array.Empty<string>();
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(command) || string.IsNullOrWhiteSpace(target))
        {
            error = "IRC command target is empty.";
            return false;
        }
        if (text.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
        {
            error = "IRC message text cannot contain CR, LF, or NUL characters.";
            return false;
        }

        string framing = $"{command} {target} :{wrapperPrefix}{wrapperSuffix}";
        int framingBytes = System.Text.Encoding.UTF8.GetByteCount(framing);
        // Example: "PRIVMSG #c :" with no wrapper is 12 bytes, which leaves 391 for text.
        int limit = MaxContentBytes - RelayPrefixBytes - framingBytes;
        if (limit <= 0)
        {
            error = $"IRC target/framing is too long to leave room for message text ({framingBytes} UTF-8 bytes before text).";
            return false;
        }
        // Empty text yields one empty chunk, so the caller still sends one line.
        if (text.Length == 0)
        {
            chunks = new[] { string.Empty };
            return true;
        }

        var parts = new List<string>();
        string remaining = text;
        while (remaining.Length > 0)
        {
            var textElements = System.Globalization.StringInfo.GetTextElementEnumerator(remaining);
            int chars = 0, bytes = 0, lastWhitespace = -1;
            while (textElements.MoveNext())
            {
                string element = (string)textElements.Current;
                int elementBytes = System.Text.Encoding.UTF8.GetByteCount(element);
                if (bytes + elementBytes > limit) break;
                bytes += elementBytes;
                chars += element.Length;
                // Records the char count just past the whitespace, which is the break position.
                if (element.All(char.IsWhiteSpace)) lastWhitespace = chars;
            }
            if (chars == 0)
            {
                error = "A single Unicode character/grapheme is too large for the remaining IRC line budget.";
                return false;
            }
            int take = chars;
            // Breaks at whitespace only when that keeps at least half the chunk and more text
            // remains; otherwise it hard-cuts at the byte limit. Example: with 391 chars fitting,
            // a last space ending at 300 takes 300, but one ending at 100 takes all 391.
            if (lastWhitespace > 0 && lastWhitespace >= chars / 2 && chars < remaining.Length) take = lastWhitespace;
            var part = remaining[..take].TrimEnd();
            if (part.Length == 0) part = remaining[..take]; // preserve an intentionally long leading-space chunk
            parts.Add(part);
            // Only spaces and tabs are dropped from the start of the next chunk.
            remaining = remaining[take..].TrimStart(' ', '\t');
        }

        // Final validation belt-and-braces in case future callers use empty commands with different framing.
        foreach (var part in parts)
            if (!TryValidate($"{command} {target} :{wrapperPrefix}{part}{wrapperSuffix}", out error)) return false;
        chunks = parts;
        return true;
    }

    /// <summary>
    /// Raw typed commands must also have no ":prefix", a non-empty tag block followed by more text,
    /// and a command name made only of letters, digits and '-'.
    /// </summary>
    public static bool TryValidateUserRaw(string line, out string error)
    {
        if (!TryValidate(line, out error)) return false;
        string trimmed = line.Trim();
        if (trimmed.StartsWith(':'))
        {
            error = "Raw client commands cannot start with a server-style prefix (:nick!user@host).";
            return false;
        }
        int index = 0;
        if (trimmed.StartsWith('@'))
        {
            int space = trimmed.IndexOf(' ');
            // Rejects a missing space (-1), an empty tag block "@ " (1), and a space at the very
            // end.
            if (space <= 1 || space == trimmed.Length - 1)
            {
                error = "Malformed IRCv3 tag prefix in raw command.";
                return false;
            }
            index = space + 1;
            while (index < trimmed.Length && trimmed[index] == ' ') index++;
        }
        if (index >= trimmed.Length)
        {
            error = "Raw IRC command is missing a command name.";
            return false;
        }
        int end = trimmed.IndexOf(' ', index);
        string commandText = end >= 0 ? trimmed[index..end] : trimmed[index..];
        if (commandText.Length == 0 || commandText.Any(c => !char.IsLetterOrDigit(c) && c != '-'))
        {
            error = "Raw IRC command name contains invalid characters.";
            return false;
        }
        return true;
    }
}
