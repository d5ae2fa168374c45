using NetworkView = TorreTia.App.ViewModels.NetworkViewModel;

namespace TorreTia.Tests.NetworkViewModel;

/// <summary>
/// The permanent block list a join is checked against: the User Lists window and the nick menu
/// store hosts and host patterns, which must match the joiner's host, not its ident.
/// </summary>
public sealed class PermanentBlocklistTests
{
    [Theory]
    [InlineData("spam.example", "~u@spam.example", true)]
    [InlineData("1.2.3.*", "u@1.2.3.4", true)]
    [InlineData("spam*", "spammer@clean.example", false)]
    [InlineData("*.*", "u@a.example", false)]
    public void AnEntryMatchesTheHostOfUserAtHost(string entry, string userHost, bool matches)
        => Assert.Equal(matches ? entry : null, NetworkView.FindPermanentBlocklistEntry([entry], userHost));
}
