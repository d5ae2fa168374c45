/*
 * Calls TriggerService.EvaluateFirst directly with a rule list, message text, sender and the
 * buffer's active and watched flags, then checks which rule, if any, comes back.
 */
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.Tests.CoreApp;

/// <summary>
/// The trigger matching rules: wildcards over the whole text and the sender, ignoring case, and
/// the watched/inactive buffer conditions.
/// </summary>
public class TriggerServiceTests
{
    /// <summary>
    /// Every row is matched against the same text and sender. A bare word fails because the pattern
    /// must cover the whole text, and "bo?" matches the sender one character per "?". A
    /// watched-only rule fires only when the buffer is watched, and an inactive-only rule fires
    /// only when the buffer is not active.
    /// </summary>
    [Theory]
    [InlineData("*release*", "", false, false, false, false, true)]
    [InlineData("*RELEASE*", "bo?", false, false, false, false, true)]
    [InlineData("release", "", false, false, false, false, false)]      // whole text, not a substring
    [InlineData("*release*", "amy", false, false, false, false, false)] // sender differs
    [InlineData("", "", true, false, false, false, false)]              // watched buffers only
    [InlineData("", "", true, false, false, true, true)]
    [InlineData("", "", false, true, true, false, false)]               // inactive buffers only
    [InlineData("", "", false, true, false, false, true)]
    public void A_trigger_matches_by_its_wildcards_and_buffer_conditions(string text, string sender,
        bool watchedOnly, bool inactiveOnly, bool isActive, bool isWatched, bool matches)
    {
        var rule = new TriggerRule { TextPattern = text, SenderPattern = sender, WatchedBuffersOnly = watchedOnly, InactiveBuffersOnly = inactiveOnly };
        var match = TriggerService.EvaluateFirst([rule], "new release is out", "bob", isActive, isWatched);
        Assert.Equal(matches, match is not null);
    }

    [Fact]
    public void The_first_enabled_matching_trigger_wins()
    {
        var disabled = new TriggerRule { TextPattern = "*out*", Enabled = false };
        var miss = new TriggerRule { TextPattern = "*nothing*" };
        var first = new TriggerRule { TextPattern = "*out*" };
        var second = new TriggerRule { TextPattern = "*" };
        // The disabled rule would match and the last rule matches anything, so getting the third
        // rule back proves both the Enabled check and that list order decides.
        var match = TriggerService.EvaluateFirst([disabled, miss, first, second], "new release is out", "bob", false, false);
        Assert.Same(first, match?.Rule);
    }
}
