using TorreTia.Core;

namespace TorreTia.Tests.Dcc;

/// <summary>The DCC CTCP forms as IrcClient reads them: SEND, RESUME/ACCEPT and CHAT.</summary>
public class DccCtcpParsingTests
{
    [Theory]
    // Numeric IP (2130706433 = 127.0.0.1), a dotted one, lower-case keywords.
    [InlineData("DCC SEND notes.txt 2130706433 5000 1234", "notes.txt", "127.0.0.1", 5000, 1234, null)]
    [InlineData("dcc send notes.txt 127.0.0.2 5000 1234", "notes.txt", "127.0.0.2", 5000, 1234, null)]
    // A quoted name keeps its spaces.
    [InlineData("DCC SEND \"my holiday.jpg\" 2130706433 5000 99", "my holiday.jpg", "127.0.0.1", 5000, 99, null)]
    // Passive request (port 0 and a token), and the response naming a listening port.
    [InlineData("DCC SEND a.bin 0 0 10 77", "a.bin", "0.0.0.0", 0, 10, "77")]
    [InlineData("DCC SEND a.bin 2130706433 6000 10 77", "a.bin", "127.0.0.1", 6000, 10, "77")]
    public void Send_offers_parse_and_round_trip(string ctcp, string name, string ip, int port, long size, string? token)
    {
        Assert.True(DccOffer.TryParse("alice", ctcp, out var offer));
        Assert.Equal(new DccOffer { PeerNick = "alice", FileName = name, Ip = ip, Port = port, FileSize = size, PassiveToken = token }, offer);
        Assert.Equal(token is not null && port == 0, offer.IsPassiveRequest);
        Assert.Equal(token is not null && port != 0, offer.IsPassiveResponse);
        Assert.True(DccOffer.TryParse("alice", offer.ToCtcpPayload(), out var again));
        Assert.Equal(offer, again);
    }

    [Theory]
    [InlineData("DCC RESUME notes.txt 5000 1024", "RESUME", "notes.txt")]
    [InlineData("DCC accept \"my holiday.jpg\" 5000 1024", "ACCEPT", "my holiday.jpg")]
    public void Resume_and_accept_parse_and_round_trip(string ctcp, string verb, string name)
    {
        Assert.True(DccResumeMessage.TryParse("bob", ctcp, out var message));
        Assert.Equal(new DccResumeMessage("bob", verb, name, 5000, 1024), message);
        Assert.True(DccResumeMessage.TryParse("bob", message.ToCtcpPayload(), out var again));
        Assert.Equal(message, again);
    }

    [Fact]
    public void Chat_offer_parses_and_round_trips()
    {
        Assert.True(DccChatOffer.TryParse("bob", "DCC CHAT chat 2130706433 5001", out var offer));
        Assert.Equal(new DccChatOffer("bob", "127.0.0.1", 5001), offer);
        Assert.True(DccChatOffer.TryParse("bob", offer.ToCtcpPayload(), out var again));
        Assert.Equal(offer, again);
    }

    [Theory]
    // Unsafe names: a path, a reserved device, a control character, a trailing dot, an empty quote.
    [InlineData("DCC SEND ../evil.exe 2130706433 5000 10")]
    [InlineData("DCC SEND C:\\evil.exe 2130706433 5000 10")]
    [InlineData("DCC SEND con.txt 2130706433 5000 10")]
    [InlineData("DCC SEND \"a\u0007b\" 2130706433 5000 10")]
    [InlineData("DCC SEND readme. 2130706433 5000 10")]
    [InlineData("DCC SEND \"\" 2130706433 5000 10")]
    [InlineData("DCC RESUME ../x 5000 10")]
    // Broken quoting and field counts.
    [InlineData("DCC SEND \"open name 2130706433 5000 10")]
    [InlineData("DCC SEND \"a\"b 2130706433 5000 10")]
    [InlineData("DCC SEND a.bin 2130706433 5000")]
    [InlineData("DCC SEND a.bin 2130706433 5000 10 77 extra")]
    [InlineData("DCC RESUME a.bin 5000 10 77")]
    [InlineData("DCC CHAT chat 2130706433")]
    [InlineData("DCC")]
    [InlineData("VERSION")]
    // Numbers: IP past 32 bits, an IPv6 address, port past 65535, negative size or offset, hex.
    [InlineData("DCC SEND a.bin 4294967296 5000 10")]
    [InlineData("DCC SEND a.bin ::1 5000 10")]
    [InlineData("DCC SEND a.bin 2130706433 65536 10")]
    [InlineData("DCC SEND a.bin 2130706433 5000 -1")]
    [InlineData("DCC ACCEPT a.bin 5000 -1")]
    [InlineData("DCC SEND a.bin 2130706433 0x10 10")]
    // Nowhere to connect: no token with port or address 0, a passive response from 0.0.0.0.
    [InlineData("DCC SEND a.bin 2130706433 0 10")]
    [InlineData("DCC SEND a.bin 0 5000 10")]
    [InlineData("DCC SEND a.bin 0 5000 10 77")]
    [InlineData("DCC RESUME a.bin 0 10")]
    [InlineData("DCC CHAT chat 0 5000")]
    [InlineData("DCC CHAT chat 2130706433 0")]
    // Unknown verb or chat protocol.
    [InlineData("DCC GET a.bin 2130706433 5000 10")]
    [InlineData("DCC CHAT wboard 2130706433 5000")]
    public void Malformed_or_unsafe_messages_are_refused(string ctcp)
    {
        Assert.False(DccOffer.TryParse("eve", ctcp, out _));
        Assert.False(DccResumeMessage.TryParse("eve", ctcp, out _));
        Assert.False(DccChatOffer.TryParse("eve", ctcp, out _));
    }
}
