namespace TorreTia.App.Services;

/// <summary>
/// Reads the arguments of /whois and /ewhois: "nick", "nick nick" (the same nick twice asks the
/// nick's own server, which adds idle and signon time) or "target nick" (ask that server).
/// </summary>
public static class WhoisCommandParser
{
    /// <summary>What a /whois line asks for.</summary>
    public sealed record WhoisCommand(string Nick, bool ForceIdleSyntax, string? ExplicitWhoisTarget);

    /// <summary>False for no words, more than two, or a word holding CR, LF or NUL.</summary>
    public static bool TryParse(string arguments, out WhoisCommand? command)
    {
        command = null;
        var words = arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length is 0 or > 2 || words.Any(w => w.IndexOfAny(['\r', '\n', '\0']) >= 0))
            return false;

        if (words.Length == 1)
            command = new WhoisCommand(words[0], false, null);
        else if (string.Equals(words[0], words[1], StringComparison.OrdinalIgnoreCase))
            command = new WhoisCommand(words[1], true, null);
        else
            command = new WhoisCommand(words[1], false, words[0]);
        return true;
    }
}
