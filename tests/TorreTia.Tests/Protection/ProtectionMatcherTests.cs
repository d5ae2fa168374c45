/*
 * Pins the matching rules shared by the protection matchers. The exception and identity matchers
 * must agree in every match mode. FindMatch on a profile checks the category entry before the
 * catch-all entry, and FindMatch on identity settings checks fields in a fixed order and reports
 * the first hit. The phrase and nickname matchers add punctuation normalization and substitution
 * folding, which one test flag turns on together.
 */
using TorreTia.App.Models;
using TorreTia.App.Services;

namespace TorreTia.Tests.Protection;

public class ProtectionMatcherTests
{
    /// <summary>
    /// Contains ignores case unless CaseSensitive is set, and Exact compares the whole value.
    /// Wildcard must cover the whole value, so guest* misses myguest, and ? stands for one
    /// character. An unparsable regex and an empty pattern both give false instead of an error.
    /// </summary>
    [Theory]
    [InlineData(IdentityMatchMode.Contains, "user.isp.example", "ISP", false, true)]
    [InlineData(IdentityMatchMode.Contains, "user.isp.example", "ISP", true, false)]
    [InlineData(IdentityMatchMode.Exact, "Guest42", "guest42", false, true)]
    [InlineData(IdentityMatchMode.Exact, "Guest42", "Guest4", false, false)]
    [InlineData(IdentityMatchMode.Wildcard, "Guest42", "guest*", false, true)]
    [InlineData(IdentityMatchMode.Wildcard, "myguest", "guest*", false, false)]
    [InlineData(IdentityMatchMode.Wildcard, "bot7", "bot?", false, true)]
    [InlineData(IdentityMatchMode.Regex, "bot123", @"^bot\d+$", false, true)]
    [InlineData(IdentityMatchMode.Regex, "bot123", "(unclosed", false, false)]
    [InlineData(IdentityMatchMode.Exact, "", "", false, false)]
    public void ExceptionAndIdentityMatchers_FollowTheMatchMode(IdentityMatchMode mode, string value, string pattern, bool caseSensitive, bool expected)
    {
        Assert.Equal(expected, ProtectionExceptionMatcher.Matches(value, pattern,
            new ProtectionExceptionSettings { MatchMode = mode, CaseSensitive = caseSensitive }));
        Assert.Equal(expected, UserIdentityProtectionMatcher.Matches(value, pattern,
            new UserIdentityProtectionSettings { MatchMode = mode, CaseSensitive = caseSensitive }));
    }

    [Fact]
    public void ExceptionFindMatch_PrefersTheCategoryEntryThenFallsBackToAllCategories()
    {
        var profile = new ChannelProtectionProfile();
        profile.ProtectionExceptions["*"] = new ProtectionExceptionSettings { HostPatterns = { "*.trusted.example" } };
        profile.ProtectionExceptions["Censor"] = new ProtectionExceptionSettings { NickPatterns = { "Alice" }, HostPatterns = { "*.example" } };

        // The category is found despite its case, and the nick field is checked before the host.
        // The match reports the category as it was passed in, not as the key that was found.
        var censor = ProtectionExceptionMatcher.FindMatch(profile, "censor", "Alice", host: "a.trusted.example");
        Assert.Equal(new ProtectionExceptionMatch("Nick", "Alice", "Alice", "censor"), censor);

        // There is no Join Flood entry, so the catch-all entry applies and the match reports the
        // asterisk key. Here the host is the fifth positional argument.
        var flood = ProtectionExceptionMatcher.FindMatch(profile, "Join Flood", "Bob", null, "b.trusted.example", null);
        Assert.Equal(new ProtectionExceptionMatch("Host", "b.trusted.example", "*.trusted.example", "*"), flood);

        Assert.Null(ProtectionExceptionMatcher.FindMatch(profile, "Join Flood", "Bob", host: "b.other.example"));
    }

    [Fact]
    public void IdentityFindMatch_TriesIdentHostAccountRealNameInOrder()
    {
        var settings = new UserIdentityProtectionSettings
        {
            HostPatterns = { "*.proxy.example" },
            AccountPatterns = { "spammer" },
            RealNamePatterns = { "*free*" }
        };

        // The host pattern wins even though the account and real name also match, because fields
        // are tried in order. Under default settings the patterns behave as wildcards.
        var match = UserIdentityProtectionMatcher.FindMatch("~u", "x.proxy.example", "spammer", "get free stuff", settings);
        Assert.Equal(new IdentityPatternMatch("Host", "x.proxy.example", "*.proxy.example"), match);
        // With no host and an account that does not match, the search reaches the real name, which
        // is reported under the label Real name.
        Assert.Equal("Real name", UserIdentityProtectionMatcher.FindMatch("~u", null, "someone", "get free stuff", settings)?.Field);
        Assert.Null(UserIdentityProtectionMatcher.FindMatch("~u", "home.example", "someone", "hello", settings));
    }

    /// <summary>
    /// One flag drives both normalization settings, and with it fr33 m0n3y!! matches free money.
    /// Contains and Exact ignore case unless CaseSensitive is set. Without normalization, Exact
    /// fails on a trailing exclamation mark, and a broken regex gives false.
    /// </summary>
    [Theory]
    [InlineData(NicknameMatchMode.Contains, "buy CHEAP pills now", "cheap pills", false, false, true)]
    [InlineData(NicknameMatchMode.Contains, "buy CHEAP pills now", "cheap pills", false, true, false)]
    [InlineData(NicknameMatchMode.Contains, "fr33 m0n3y!!", "free money", true, false, true)]
    [InlineData(NicknameMatchMode.Exact, "Hello there", "hello there", false, false, true)]
    [InlineData(NicknameMatchMode.Exact, "Hello there!", "hello there", false, false, false)]
    [InlineData(NicknameMatchMode.Wildcard, "join #warez now", "*#warez*", false, false, true)]
    [InlineData(NicknameMatchMode.Wildcard, "join #music now", "*#warez*", false, false, false)]
    [InlineData(NicknameMatchMode.Regex, "visit evil.example today", @"evil\.example", false, false, true)]
    [InlineData(NicknameMatchMode.Regex, "anything", "[broken", false, false, false)]
    public void PhraseMatcher_FollowsTheMatchModeAndNormalization(NicknameMatchMode mode, string text, string pattern, bool normalize, bool caseSensitive, bool expected)
    {
        var settings = new PhraseProtectionSettings
        {
            MatchMode = mode,
            CaseSensitive = caseSensitive,
            NormalizePunctuation = normalize,
            FoldCommonSubstitutions = normalize
        };
        Assert.Equal(expected, PhraseProtectionMatcher.Matches(text, pattern, settings));
    }

    /// <summary>
    /// Nickname settings have no case flag, yet matching still ignores case. With normalization,
    /// B0b_1 equals bobi, and a pattern of only a space never matches.
    /// </summary>
    [Theory]
    [InlineData(NicknameMatchMode.Contains, "xXSpamBotXx", "spambot", false, true)]
    [InlineData(NicknameMatchMode.Exact, "B0b_1", "bobi", true, true)]
    [InlineData(NicknameMatchMode.Exact, "B0b_1", "bobi", false, false)]
    [InlineData(NicknameMatchMode.Wildcard, "Guest12345", "guest*", false, true)]
    [InlineData(NicknameMatchMode.Wildcard, "MyGuest", "guest*", false, false)]
    [InlineData(NicknameMatchMode.Regex, "troll99", @"^troll\d+$", false, true)]
    [InlineData(NicknameMatchMode.Regex, "troll99", "(", false, false)]
    [InlineData(NicknameMatchMode.Contains, "anyone", " ", false, false)]
    public void NicknameMatcher_FollowsTheMatchModeAndNormalization(NicknameMatchMode mode, string nick, string pattern, bool normalize, bool expected)
    {
        var settings = new NicknameProtectionSettings
        {
            MatchMode = mode,
            NormalizePunctuation = normalize,
            FoldCommonSubstitutions = normalize
        };
        Assert.Equal(expected, NicknameProtectionMatcher.Matches(nick, pattern, settings));
    }
}
