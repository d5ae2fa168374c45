using System;
using System.Text.RegularExpressions;

namespace TorreTia.App.Services;

/// <summary>
/// Hides secrets in a line before it reaches a diagnostic window or log: raw IRC lines that carry
/// passwords (PASS, AUTHENTICATE, OPER, WEBIRC, services commands and messages to services) and, in
/// any text, what follows a services password command (<c>NickServ IDENTIFY</c>, <c>/login</c>),
/// <c>name=value</c> secrets, bearer tokens and URL credentials.
/// </summary>
public static class DiagnosticRedactionService
{
    private const string Hidden = "[REDACTED]";

    private static readonly string[] SecretCommands = ["PASS", "AUTHENTICATE", "OPER", "WEBIRC"];
    private static readonly string[] ServiceCommands = ["NICKSERV", "NS", "CHANSERV", "CS", "OPERSERV", "OS"];
    private static readonly string[] ServiceTargets = ["NickServ", "NS", "ChanServ", "CS", "OperServ", "OS", "*status"];

    private static readonly Regex ServicesPassword = new(
        @"(?<lead>\b(?:NickServ|NS|ChanServ|CS|OperServ|OS)\s*:?\s*|(?<![\w/])/)(?<word>IDENTIFY|GHOST|RECOVER|REGAIN|RELEASE|REGISTER|LOGIN)\s+\S.*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static readonly Regex NamedSecret = new(
        @"\b(password|passwd|pwd|pass|secret|token|api[_-]?key|authorization)(\s*[=:]\s*)(?!Bearer\s)(""[^""]*""|\S+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static readonly Regex BearerToken = new(
        @"\bBearer\s+[A-Za-z0-9._~+/=-]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static readonly Regex UrlCredentials = new(
        @"(?<=://)[^/\s@:]+:[^/\s@]*@",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static string Redact(string? line)
    {
        if (string.IsNullOrEmpty(line))
            return string.Empty;

        var raw = RedactIrcCommand(line);
        if (raw is not null)
            return raw;

        var text = ServicesPassword.Replace(line, m => m.Groups["lead"].Value + m.Groups["word"].Value + " " + Hidden);
        text = NamedSecret.Replace(text, m => m.Groups[1].Value + m.Groups[2].Value + Hidden);
        text = BearerToken.Replace(text, "Bearer " + Hidden);
        return UrlCredentials.Replace(text, Hidden + "@");
    }

    /// <summary>
    /// Returns the redacted form of a raw IRC line whose command carries a secret, or null when the
    /// line is not such a command. IRCv3 tags and the source prefix are skipped first.
    /// </summary>
    private static string? RedactIrcCommand(string line)
    {
        var rest = line.AsSpan().TrimStart();
        if (rest.StartsWith("@"))
        {
            int end = rest.IndexOf(' ');
            rest = end < 0 ? ReadOnlySpan<char>.Empty : rest[(end + 1)..].TrimStart();
        }
        if (rest.StartsWith(":"))
        {
            int end = rest.IndexOf(' ');
            rest = end < 0 ? ReadOnlySpan<char>.Empty : rest[(end + 1)..].TrimStart();
        }

        var parts = rest.ToString().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return null;
        var command = parts[0].ToUpperInvariant();

        if (Array.IndexOf(SecretCommands, command) >= 0 || (Array.IndexOf(ServiceCommands, command) >= 0 && parts.Length > 1))
            return command + " " + Hidden;

        if ((command == "PRIVMSG" || command == "NOTICE") && parts.Length == 3)
        {
            var target = parts[1].TrimStart('@', '+').Split('@')[0];
            foreach (var service in ServiceTargets)
            {
                if (target.Equals(service, StringComparison.OrdinalIgnoreCase))
                    return command + " " + target + " :" + Hidden;
            }
        }
        return null;
    }
}
