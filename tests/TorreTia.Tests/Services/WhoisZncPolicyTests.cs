/*
 * Tests small parsing and policy helpers for channel recovery through ZncListChansParser and for
 * WHOIS. They cover reading a ListChans table, choosing a recovery action, deciding when to ask
 * the user's own server again, and formatting WHOIS lines and an unhandled error numeric. Most are
 * pure functions checked row by row.
 */
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.Tests.Services;

public class WhoisZncPolicyTests
{
    [Fact]
    public void ListChansTableGivesChannelsWithTheirStatus()
    {
        const string reply =
            "+--------+----------+\n| Name   | Status   |\n+--------+----------+\n" +
            "| #chat  | Joined   |\n| @#ops  | Detached |\n| #old   | Disabled |\n| #new   | Trying   |\n" +
            "+--------+----------+";
        // The first delegate strips @ and + prefixes; the second keeps only names starting with #,
        // which drops the header row.
        var entries = ZncListChansParser.ExtractEntries(reply, c => c.TrimStart('@', '+'), c => c.StartsWith('#'));
        // A status the parser does not know, such as Trying, becomes Unknown.
        Assert.Equal(
            [
                new ZncListChansEntry("#chat", ZncListChansStatus.Joined),
                new ZncListChansEntry("#ops", ZncListChansStatus.Detached),
                new ZncListChansEntry("#old", ZncListChansStatus.Disabled),
                new ZncListChansEntry("#new", ZncListChansStatus.Unknown),
            ],
            entries);
    }

    /// <summary>
    /// A Detached channel the client holds means attach, then ask for names. Not on the channel but
    /// with a joined surface and an unknown status means names only. With neither, or with a
    /// Disabled channel, nothing is done.
    /// </summary>
    [Theory]
    [InlineData(true, false, ZncListChansStatus.Detached, ZncMembershipRecoveryAction.AttachThenRequestNames)]
    [InlineData(false, true, ZncListChansStatus.Unknown, ZncMembershipRecoveryAction.RequestNames)]
    [InlineData(false, false, ZncListChansStatus.Detached, ZncMembershipRecoveryAction.None)]
    [InlineData(true, true, ZncListChansStatus.Disabled, ZncMembershipRecoveryAction.None)]
    public void MembershipRecoveryActsOnlyOnChannelsTheClientStillHolds(bool onChannel, bool joinedSurface, ZncListChansStatus status, ZncMembershipRecoveryAction expected)
        => Assert.Equal(expected, ZncMembershipRecoveryPlanner.Decide(onChannel, joinedSurface, status));

    /// <summary>
    /// A retry happens only for an oper with the option on, only when the user's server differs
    /// from the current one ignoring case, and only when no real host is known yet.
    /// </summary>
    [Theory]
    [InlineData(true, true, "hub.example.net", "leaf.example.net", null, true)]
    [InlineData(true, true, "hub.example.net", "HUB.example.net", null, false)]
    [InlineData(true, true, "hub.example.net", "leaf.example.net", "10.0.0.1", false)]
    [InlineData(false, true, "hub.example.net", "leaf.example.net", null, false)]
    [InlineData(true, false, "hub.example.net", "leaf.example.net", null, false)]
    public void RealHostIsAskedOfTheUsersServerOnlyForOpersWhenMissing(bool oper, bool show, string current, string target, string? realHost, bool expected)
        => Assert.Equal(expected, WhoisRemoteRealHostPolicy.ShouldRetry(oper, show, current, target, realHost));

    [Fact]
    public void WhoisRoutingAndDisplayRules()
    {
        // Idle and signon are asked for unless supportsBahamutRwho is set and requested is false.
        Assert.True(WhoisRequestPolicy.RequestIdleAndSignon(supportsBahamutRwho: false, requested: false));
        Assert.False(WhoisRequestPolicy.RequestIdleAndSignon(supportsBahamutRwho: true, requested: false));
        Assert.True(WhoisRequestPolicy.RequestIdleAndSignon(supportsBahamutRwho: true, requested: true));
        // A blank location text gives no follow-up line.
        Assert.False(WhoisLocationDisplayPolicy.ShouldEmitFollowup(true, " "));
        // The channel is matched ignoring case; an unknown one falls back to the first listed.
        Assert.Equal("#b", DalnetFailedNoticeRelayPolicy.SelectFallbackChannel("#B", ["#a", "#b"]));
        Assert.Equal("#a", DalnetFailedNoticeRelayPolicy.SelectFallbackChannel("#gone", ["#a", "#b"]));
    }

    [Fact]
    public void WhoisFormatterShowsRealHostAndTheFieldsAsked()
    {
        TestProfile.Ensure();
        var info = new WhoisInfo { Nick = "bob", User = "b", Host = "cloak.example", Account = "bobacct", ConnectingFromText = "is connecting from *@dsl.example 203.0.113.9" };
        // The "is connecting from" wording is dropped, leaving the mask and address.
        Assert.Equal("*@dsl.example 203.0.113.9", WhoisDisplayFormatter.GetRealHostIp(info));
        // Once set, ActualHostText takes the place of the connecting-from text.
        info.ActualHostText = "198.51.100.7";
        Assert.Equal("Real host/IP: 198.51.100.7", WhoisDisplayFormatter.FormatRealHostIpLine(info));
        // With neither set, the visible Host is shown and labelled unverified.
        Assert.Equal("Real host/IP: cloak.example (WHOIS-visible host, unverified)",
            WhoisDisplayFormatter.FormatRealHostIpLine(new WhoisInfo { Nick = "x", Host = "cloak.example" }));

        // With the account hidden, only the extended format shows it.
        AppSettings.Instance.WhoisShowAccount = false;
        Assert.DoesNotContain("Account: bobacct", WhoisDisplayFormatter.Format(info, extended: false));
        Assert.Contains("Account: bobacct", WhoisDisplayFormatter.Format(info, extended: true));
    }

    [Fact]
    public void UnhandledErrorNumericShowsItsTextOnce()
    {
        var reply = IrcMessage.Parse(":irc.test.local 402 me no.such.server :No such server");
        // The target nick is dropped, and the server name and text are shown once.
        Assert.Equal("IRC numeric 402: no.such.server No such server",
            ServerReplyRoutingPolicy.FormatUnhandledNumeric(new NumericEventArgs { Numeric = 402, Message = reply }));
    }
}
