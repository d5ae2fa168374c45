using System.Globalization;

namespace TorreTia.Core;

/// <summary>
/// A DCC resume handshake message: <c>DCC RESUME name port offset</c> from the recipient, answered
/// by <c>DCC ACCEPT name port offset</c> from the sender. <see cref="Verb"/> is "RESUME" or "ACCEPT".
/// </summary>
public sealed record DccResumeMessage(string PeerNick, string Verb, string FileName, int Port, long Offset)
{
    /// <summary>
    /// Parses RESUME or ACCEPT CTCP text (without the \x01 bytes). The verb is upper-cased; a port
    /// of 0, an unsafe name or any extra field is refused.
    /// </summary>
    public static bool TryParse(string nick, string ctcpBody, out DccResumeMessage message)
    {
        message = null!;
        var parts = DccCtcp.Split(ctcpBody);
        if (parts is null || parts.Count != 5) return false;
        var verb = parts[1].ToUpperInvariant();
        if (verb is not ("RESUME" or "ACCEPT") || !DccOffer.IsSafeOutgoingFileName(parts[2])
            || !DccCtcp.TryParsePort(parts[3], out var port) || port == 0
            || !DccCtcp.TryParseNonNegative(parts[4], out var offset)) return false;
        message = new DccResumeMessage(nick, verb, parts[2], port, offset);
        return true;
    }

    /// <summary>The CTCP text (without \x01) that <see cref="TryParse"/> reads back into this message.</summary>
    public string ToCtcpPayload() =>
        $"DCC {Verb} {DccCtcp.QuoteName(FileName)} {Port.ToString(CultureInfo.InvariantCulture)} {Offset.ToString(CultureInfo.InvariantCulture)}";
}
