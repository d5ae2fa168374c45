using TorreTia.App.Services;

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
        var entries = ZncListChansParser.ExtractEntries(reply, c => c.TrimStart('@', '+'), c => c.StartsWith('#'));
        Assert.Equal(
            [
                new ZncListChansEntry("#chat", ZncListChansStatus.Joined),
                new ZncListChansEntry("#ops", ZncListChansStatus.Detached),
                new ZncListChansEntry("#old", ZncListChansStatus.Disabled),
                new ZncListChansEntry("#new", ZncListChansStatus.Unknown),
            ],
            entries);
    }

    [Theory]
    [InlineData(true, false, ZncListChansStatus.Detached, ZncMembershipRecoveryAction.AttachThenRequestNames)]
    [InlineData(false, true, ZncListChansStatus.Unknown, ZncMembershipRecoveryAction.RequestNames)]
    [InlineData(false, false, ZncListChansStatus.Detached, ZncMembershipRecoveryAction.None)]
    [InlineData(true, true, ZncListChansStatus.Disabled, ZncMembershipRecoveryAction.None)]
    public void MembershipRecoveryActsOnlyOnChannelsTheClientStillHolds(bool onChannel, bool joinedSurface, ZncListChansStatus status, ZncMembershipRecoveryAction expected)
        => Assert.Equal(expected, ZncMembershipRecoveryPlanner.Decide(onChannel, joinedSurface, status));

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
        var whoisBuffer = new object();
        Assert.True(WhoisResultRoutingPolicy.IsDedicatedWhoisTarget(whoisBuffer, whoisBuffer));
        Assert.False(WhoisResultRoutingPolicy.IsDedicatedWhoisTarget(new object(), whoisBuffer));
        Assert.True(WhoisRequestPolicy.RequestIdleAndSignon(supportsBahamutRwho: true, requested: false));
        Assert.False(WhoisRequestPolicy.RequestIdleAndSignon(supportsBahamutRwho: false, requested: false));
        Assert.False(WhoisLocationDisplayPolicy.ShouldEmitFollowup(true, " "));
        Assert.True(WhoisManualRequestPolicy.DelayedNoticeAfter < WhoisManualRequestPolicy.FinalCleanupAfter);
        Assert.Equal("#b", DalnetFailedNoticeRelayPolicy.SelectFallbackChannel("#B", ["#a", "#b"]));
        Assert.Equal("#a", DalnetFailedNoticeRelayPolicy.SelectFallbackChannel("#gone", ["#a", "#b"]));
    }
}
