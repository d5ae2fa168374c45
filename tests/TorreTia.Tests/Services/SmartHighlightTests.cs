/*
 * Tests SmartHighlightService in three ways: Test matches one rule against a line, Save persists
 * the rule list, and Check runs live lines through the rules and raises Matched.
 * TestProfile.Reload gives a fresh instance read from the saved file.
 */
using TorreTia.App.Services;

namespace TorreTia.Tests.Services;

public class SmartHighlightTests
{
    public SmartHighlightTests() => TestProfile.Ensure();

    [Theory]
    [InlineData("", "", "*!*@*.example.net", "deploy", false, false, "Any", true)]
    [InlineData("", "#ops", "", "", false, false, "Any", false)]
    [InlineData("", "", "*!*@evil.*", "", false, false, "Any", false)]
    [InlineData("", "", "", "dep*finished", false, false, "Any", true)]
    [InlineData("", "", "", @"^deploy\w+ fin", true, false, "Any", true)]
    [InlineData("", "", "", "", false, true, "Any", false)]
    [InlineData("", "", "", "", false, false, "Notice", false)]
    [InlineData("Libera*", "#dev", "", "", false, false, "Chat", true)]
    public void RuleConditionsDecideTheMatch(string network, string channel, string hostmask, string text, bool regex, bool mention, string type, bool expected)
    {
        var rule = new SmartHighlightRule { Network = network, Channel = channel, Hostmask = hostmask, MessageText = text, UseRegex = regex, RequireMention = mention, MessageType = type };
        Assert.Equal(expected, SmartHighlightService.Instance.Test(rule, "LiberaChat", "#dev", "alice", "al", "host.example.net", "", "deployment finished", "Chat", "bob"));
    }

    [Fact]
    public void RulesAreSavedAndReadBack()
    {
        var rule = new SmartHighlightRule { Name = "deploys", MessageText = "deploy" };
        SmartHighlightService.Instance.Rules.Add(rule);
        Assert.True(SmartHighlightService.Instance.Save());
        Assert.Contains(TestProfile.Reload<SmartHighlightService>().Rules, r => r.Id == rule.Id && r.MessageText == "deploy");
    }

    [Fact]
    public void LiveLinesMeetTheFirstEnabledRuleAndRaiseMatched()
    {
        // Cleared so that rules left by other tests cannot match first.
        var service = TestProfile.Reload<SmartHighlightService>();
        service.Rules.Clear();
        service.Rules.Add(new SmartHighlightRule { Enabled = false, MessageText = "deploy", HighlightColorHex = "#111111" });
        service.Rules.Add(new SmartHighlightRule { MessageText = "deploy", HighlightColorHex = "#222222" });
        var matches = new List<SmartHighlightMatch>();
        service.Matched += matches.Add;

        // The disabled first rule is skipped, so the colour comes from the second.
        Assert.Equal("#222222", service.Check(7, "#dev", "Net", "alice", "al", "h", "", "deploy done", "Chat", "bob")?.HighlightColorHex);
        Assert.Null(service.Check(7, "#dev", "Net", "alice", "al", "h", "", "lunch", "Chat", "bob"));
        // Only the matching line raised Matched, carrying the id 7 and the channel.
        Assert.Equal([new SmartHighlightMatch(7, "#dev")], matches);
    }
}
