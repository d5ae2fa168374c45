/*
 * Checks how a ban mask is resolved from channel options and whether the operator policy lets that
 * mask be set. RefusalFor returns null to allow the ban and a refusal text otherwise, which the
 * theory matches by a fragment rather than the whole wording.
 */
using TorreTia.App.Services;

namespace TorreTia.Tests.Protection;

public class ProtectionActorTests
{
    private static readonly ProtectionActor.ModerationPolicy AnyOp =
        ProtectionActor.ModerationPolicy.AnyChannelOperator("the safe-ban path");

    [Fact]
    public void JoinScanBan_CustomModeGivesTheTrimmedMaskAndAnOperatorMaySetIt()
    {
        var options = new ChannelProtectionOptions { BanMode = ProtectionBanMode.Custom, CustomBanMask = " *!*@bot.example " };

        Assert.Equal("*!*@bot.example", options.ResolveBanMask());
        // A null refusal means the policy accepts the trimmed custom mask for a user who can
        // moderate.
        Assert.Null(AnyOp.RefusalFor(canModerate: true, options.ResolveBanMask()));
        // A mask of only spaces resolves to null, not to an empty string.
        Assert.Null(new ChannelProtectionOptions { CustomBanMask = "  " }.ResolveBanMask());
    }

    [Theory]
    [InlineData(false, "*!*@bot.example", "channel-operator rights")]
    [InlineData(true, null, "no ban mask")]
    [InlineData(true, "bot.example", "not a single")]
    [InlineData(true, "Spammer!*@", "not a single")]
    [InlineData(true, "*!*@a b", "not a single")]
    [InlineData(true, "*!*@*", "everyone")]
    [InlineData(true, "*!*@*.*", "everyone")]
    [InlineData(true, "Spammer!*@*", null)]
    public void AnyChannelOperator_RefusesWithoutRightsAndMasksThatAreNotOneNarrowHostmask(bool canModerate, string? mask, string? refusal)
    {
        var result = AnyOp.RefusalFor(canModerate, mask);
        if (refusal is null) Assert.Null(result);
        else Assert.Contains(refusal, result);
    }
}
