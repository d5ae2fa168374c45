/*
 * Sorts server notice text into operator traffic categories using substring and pattern tests.
 * Classify runs its tests in a fixed order and returns the first category that fits, or null when
 * none fits. A line that fits several categories therefore lands in the earliest one. Two further
 * predicates recognize specific server lines and failed channel notices without assigning a
 * category. The regular expressions at the end serve these methods, and InviteProbeRegex is shared
 * by Classify and IsDalnetOperatorServerLine.
 */
using System.Text.RegularExpressions;

namespace TorreTia.App.Services;

public static partial class OperatorTrafficRouter
{
    /// <summary>
    /// Every test runs on the trimmed text and ignores case. Order decides overlaps: "*** Global --
    /// from x: KLINE added" becomes Communications, not KillBan, because the Communications test
    /// runs first.
    /// </summary>
    public static OperatorTrafficCategory? Classify(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var value = text.Trim();
        // Operator logins and failed or attempted OPER requests are tested first, so an "OPER
        // failed" line is always Auth.
        if (value.Contains("You are now an IRC operator", StringComparison.OrdinalIgnoreCase) ||
            value.Contains(" is now operator (", StringComparison.OrdinalIgnoreCase) ||
            value.Contains(" is now an operator", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("OPER:", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("*** OPER:", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("OPER failed", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("Failed OPER attempt", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("oper.OPER_FAILED", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("OPER_FAILED", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("/OPER request", StringComparison.OrdinalIgnoreCase))
            return OperatorTrafficCategory.Auth;
        if (value.Contains("did a /whois on you", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("WHOIS on you", StringComparison.OrdinalIgnoreCase))
            return OperatorTrafficCategory.Whois;
        // The Spy, Flood and DCC patterns are anchored at the start of the text, so the keyword
        // appearing mid-line does not count.
        if (SpyRegex().IsMatch(value))
            return OperatorTrafficCategory.Spy;
        if (FloodRegex().IsMatch(value))
            return OperatorTrafficCategory.Flood;
        if (DccAllowRegex().IsMatch(value) || BlockedDccRegex().IsMatch(value))
            return OperatorTrafficCategory.Dcc;
        // Any mention of WALLOPS settles the category here, even when the line also names a kill
        // or ban.
        if (value.Contains("WALLOPS", StringComparison.OrdinalIgnoreCase))
            return OperatorTrafficCategory.Wallops;
        // Operator chat is matched either by the keyword anywhere in the line or by a "-- from"
        // header, with or without the leading "***".
        if (value.Contains("GLOBOPS", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("LOCOPS", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("CHATOPS", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("ADCHAT", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("NACHAT", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("*** Global -- from", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("*** Global - from", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("*** GlobOps -- from", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("*** LocOps -- from", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("*** LocOps - from", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("*** ChatOps -- from", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("*** ChatOps - from", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("*** AdChat -- from", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("*** NaChat -- from", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("Global -- from", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("GlobOps -- from", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("LocOps -- from", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("ChatOps -- from", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("AdChat -- from", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("NaChat -- from", StringComparison.OrdinalIgnoreCase))
            return OperatorTrafficCategory.Communications;
        // Substring tests also match inside longer words, so "ZLINE" already covers "GZLINE" and
        // "SHUN" covers "TEMPSHUN". KillBanRegex adds lines shaped like a k-prefixed notice.
        if (KillBanRegex().IsMatch(value) ||
            value.Contains("kill.", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("Client killed", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("killed by", StringComparison.OrdinalIgnoreCase) ||
            value.Contains(" KILL ", StringComparison.OrdinalIgnoreCase) ||
            value.Contains(" KILL:", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("K-LINE", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("KLINE", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("G-LINE", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("GLINE", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("Z-LINE", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("ZLINE", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("GZLINE", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("SHUN", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("TEMPSHUN", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("ELINE", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("SPAMFILTER", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("DCCDENY", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("AUTOKILL", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("AKILL", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("BOPM added temporary", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("k-line active", StringComparison.OrdinalIgnoreCase))
            return OperatorTrafficCategory.KillBan;
        // Covers client connects and exits, host masking, server links and routing notices. The
        // LINK_ERROR test also catches LINK_ERROR_CONNECT.
        if (value.Contains("has masked their hostname", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("LOCAL_CLIENT_CONNECT", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("LOCAL_CLIENT_DISCONNECT", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("REMOTE_CLIENT_CONNECT", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("REMOTE_CLIENT_DISCONNECT", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("Client connecting:", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("Client exiting:", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("CLIENT_CONNECT", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("CLIENT_DISCONNECT", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("SERVER_CONNECT", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("SERVER_DISCONNECT", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("LINK_UP", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("LINK_DOWN", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("LINK_ERROR_CONNECT", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("LINK_ERROR", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("Unable to link with server", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("Unable to link to server", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("Server link failed", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("SSL_connect()", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("*** Routing -- from ", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("Routing -- from ", StringComparison.OrdinalIgnoreCase))
            return OperatorTrafficCategory.Connect;
        // Catch-all for CHECK replies, invite notices, info lines and snomask text. Anything that
        // gets past this test receives no category.
        if (value.StartsWith("CHECK ", StringComparison.OrdinalIgnoreCase) ||
            InviteProbeRegex().IsMatch(value) ||
            value.Contains("[info]", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("snomask", StringComparison.OrdinalIgnoreCase))
            return OperatorTrafficCategory.Other;
        return null;
    }

    /// <summary>
    /// True for CHECK replies, host-masking notices and invite notices. Classify puts the first and
    /// last of these in Other and the masking notice in Connect.
    /// </summary>
    public static bool IsDalnetOperatorServerLine(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var value = text.Trim();
        return value.StartsWith("CHECK ", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("has masked their hostname", StringComparison.OrdinalIgnoreCase) ||
               InviteProbeRegex().IsMatch(value);
    }

    /// <summary>
    /// Recognizes the six "Failed ..." notice forms either at the start of the text or after a ": "
    /// prefix, as in "x: Failed join by y".
    /// </summary>
    public static bool IsDalnetFailedChannelNotice(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var value = text.Trim();
        return value.StartsWith("Failed join by ", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("Failed mode(", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("Failed quit_msg by ", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("Failed part_msg by ", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("Failed message by ", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("Failed utf8-message by ", StringComparison.OrdinalIgnoreCase) ||
               value.Contains(": Failed join by ", StringComparison.OrdinalIgnoreCase) ||
               value.Contains(": Failed mode(", StringComparison.OrdinalIgnoreCase) ||
               value.Contains(": Failed quit_msg by ", StringComparison.OrdinalIgnoreCase) ||
               value.Contains(": Failed part_msg by ", StringComparison.OrdinalIgnoreCase) ||
               value.Contains(": Failed message by ", StringComparison.OrdinalIgnoreCase) ||
               value.Contains(": Failed utf8-message by ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches k, or k plus one letter in any case, then three non-space tokens and a whole number
    /// followed by whitespace. Example: "KL a b c 60 more" matches.
    /// </summary>
    [GeneratedRegex(@"^k[A-Za-z]?\s+\S+\s+\S+\s+\S+\s+\d+\s+", RegexOptions.IgnoreCase)]
    private static partial Regex KillBanRegex();

    /// <summary>
    /// An optional "*** " prefix, then Spy, optional spaces, "--" and at least one whitespace.
    /// </summary>
    [GeneratedRegex(@"^(?:\*\*\*\s+)?Spy\s*--\s+", RegexOptions.IgnoreCase)]
    private static partial Regex SpyRegex();

    /// <summary>
    /// Only join-rate warning or throttling notices match. The \b stops longer words such as
    /// "warnings" from matching.
    /// </summary>
    [GeneratedRegex(@"^(?:\*\*\*\s+)?Flood\s*--\s*Join rate (?:warning|throttling)\b", RegexOptions.IgnoreCase)]
    private static partial Regex FloodRegex();

    /// <summary>
    /// Uses the same prefix shape as SpyRegex, applied to DCCAllow notices.
    /// </summary>
    [GeneratedRegex(@"^(?:\*\*\*\s+)?DCCAllow\s*--\s+", RegexOptions.IgnoreCase)]
    private static partial Regex DccAllowRegex();

    /// <summary>
    /// Must match the whole line: a sender, a parenthesized part on one line, then the blocked-file
    /// sentence with an optional final period.
    /// </summary>
    [GeneratedRegex(@"^\S+\s+\([^\r\n]*\)\s+has attempted to send you a file named\s+.+,\s+which was blocked\.?$", RegexOptions.IgnoreCase)]
    private static partial Regex BlockedDccRegex();

    /// <summary>
    /// Matches anywhere in the text, and the channel name must begin with # or &amp;.
    /// </summary>
    [GeneratedRegex(@"\binvited\s+\S+\s+into channel\s+[#&]\S+", RegexOptions.IgnoreCase)]
    private static partial Regex InviteProbeRegex();
}
