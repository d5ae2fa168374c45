using System.Globalization;

namespace TorreTia.Core;

/// <summary>
/// A DCC CHAT offer as carried in a CTCP message: <c>DCC CHAT chat ip port</c>, where the offering
/// side listens on <see cref="Ip"/> (dotted quad) and <see cref="Port"/>.
/// </summary>
public sealed record DccChatOffer(string PeerNick, string Ip, int Port)
{
    /// <summary>
    /// Parses <c>DCC CHAT</c> CTCP text (without the \x01 bytes). Only the "chat" protocol with a
    /// connectable address and port is accepted.
    /// </summary>
    public static bool TryParse(string nick, string ctcpBody, out DccChatOffer offer)
    {
        offer = null!;
        var parts = DccCtcp.Split(ctcpBody);
        if (parts is null || parts.Count != 5 || !parts[1].Equals("CHAT", StringComparison.OrdinalIgnoreCase)
            || !parts[2].Equals("chat", StringComparison.OrdinalIgnoreCase)
            || !DccCtcp.TryParseIp(parts[3], out var ip) || ip == "0.0.0.0"
            || !DccCtcp.TryParsePort(parts[4], out var port) || port == 0) return false;
        offer = new DccChatOffer(nick, ip, port);
        return true;
    }

    /// <summary>The CTCP text (without \x01) that <see cref="TryParse"/> reads back into this offer.</summary>
    public string ToCtcpPayload() =>
        $"DCC CHAT chat {DccCtcp.FormatIp(Ip)} {Port.ToString(CultureInfo.InvariantCulture)}";
}
