/*
 * Feeds sample lines straight to two static App policies and checks their answers; no client or
 * network is involved.
 */
using TorreTia.App.Services;

namespace TorreTia.Tests.NetworkViewModel;

/// <summary>
/// Rules NetworkViewModel applies on the way from an IrcClient event to a buffer: ZNC control
/// echoes kept out of chat, and the K-line triage of operator notices.
/// </summary>
public sealed class MessageAndOperRuleTests
{
    /// <summary>
    /// Only the user's own message to the status target with a known control command is suppressed.
    /// The command is trimmed and compared ignoring case. A command with an extra suffix, or blank
    /// text, is kept.
    /// </summary>
    [Theory]
    [InlineData(true, true, "ListChans", true)]
    [InlineData(true, true, "  playbuffer #chan ", true)]
    [InlineData(true, true, "ListChansX", false)]
    [InlineData(false, true, "ListChans", false)]
    [InlineData(true, false, "Attach #chan", false)]
    [InlineData(true, true, "   ", false)]
    public void ZncControlEchoIsSuppressedOnlyForOwnCommandsToStatus(bool own, bool toStatus, string text, bool suppressed)
        => Assert.Equal(suppressed, ZncInternalControlEchoPolicy.ShouldSuppress(true, own, toStatus, text));

    /// <summary>
    /// An address comes back only when the actor matches the exclusion pattern and the bracketed
    /// mask ends in an IP address rather than a host name.
    /// </summary>
    [Theory]
    [InlineData("*** Notice -- eonBOPM added temporary 60 min. k-line for [*@192.0.2.7]", "192.0.2.7")]
    [InlineData("*** Notice -- alice added temporary 60 min. k-line for [*@192.0.2.7]", null)]
    [InlineData("*** Notice -- eonBOPM added temporary 60 min. k-line for [*@bad.example.net]", null)]
    public void ExcludedKlineIpNeedsAnExcludedActorAndAnAddress(string line, string? ip)
        => Assert.Equal(ip, NetworkEnforcementHistoryService.GetExcludedKlineIp(line, "eon*"));

    [Theory]
    [InlineData("*** Notice -- K-line active for bob!~b@198.51.100.4.", "198.51.100.4")]
    [InlineData("*** Notice -- K-line active for bob!~b@host.example.net", null)]
    [InlineData("*** Notice -- bob has quit", null)]
    public void GenericActiveKlineYieldsOnlyAnAddress(string line, string? ip)
        => Assert.Equal(ip, NetworkEnforcementHistoryService.GetGenericActiveKlineIp(line));

    /// <summary>
    /// Patterns split on semicolons, with spaces trimmed. Each is matched against the whole name
    /// ignoring case, with "?" standing for one character. An empty list excludes nobody.
    /// </summary>
    [Theory]
    [InlineData("EONbopm", "eon*", true)]
    [InlineData("neon", "eon*", false)]
    [InlineData("op1", "x; op?", true)]
    [InlineData("anyone", "", false)]
    public void ExcludedActorPatternsAreAnchoredCaseInsensitiveGlobs(string actor, string patterns, bool excluded)
        => Assert.Equal(excluded, NetworkEnforcementHistoryService.IsExcludedActor(actor, patterns));
}
