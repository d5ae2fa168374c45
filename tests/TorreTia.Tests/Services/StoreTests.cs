/*
 * Tests the profile-folder stores: scheduled commands, channel regulars, link-library ignore
 * rules, away event digests, conversation bookmarks, and log reading. Most tests write through a
 * service and read back through TestProfile.Reload or the raw file, which shows the change reached
 * disk. The locked-file tests hold a store's file with FileShare.None while it loads. A store that
 * could not read its file must then refuse to save, so it never replaces saved data with an empty
 * list.
 */
using TorreTia.App.Services;

namespace TorreTia.Tests.Services;

public class StoreTests
{
    public StoreTests() => TestProfile.Ensure();

    [Fact]
    public void ScheduledCommandsComeDueAndAreRescheduled()
    {
        var store = ScheduledCommandService.Instance;
        var now = DateTimeOffset.UtcNow;
        // Both past-due items must come due; the one ten minutes ahead must not.
        var hourly = new ScheduledCommandItem { Recurrence = ScheduledCommandRecurrence.Hourly, NextRunUtc = now.AddMinutes(-1), Command = "/msg #a hi" };
        var once = new ScheduledCommandItem { Recurrence = ScheduledCommandRecurrence.Once, NextRunUtc = now.AddMinutes(-1), Command = "/away" };
        var later = new ScheduledCommandItem { Recurrence = ScheduledCommandRecurrence.EveryMinutes, NextRunUtc = now.AddMinutes(10), Command = "/away" };
        Assert.True(store.Upsert(hourly) && store.Upsert(once) && store.Upsert(later));

        var due = store.GetDue(now).Select(i => i.Id).ToList();
        Assert.Contains(hourly.Id, due);
        Assert.Contains(once.Id, due);
        Assert.DoesNotContain(later.Id, due);

        // The next run is counted from the execution time passed here, not from the missed slot.
        store.RecordExecution(hourly.Id, true, "Sent", now);
        store.RecordExecution(once.Id, true, "Sent", now);
        var reloaded = TestProfile.Reload<ScheduledCommandService>().Snapshot();
        // The old slot was now minus 1 minute; the new one is now plus 60 minutes, one hour after
        // the recorded run.
        Assert.Equal(now.AddHours(1), reloaded.Single(i => i.Id == hourly.Id).NextRunUtc);
        // A Once item is switched off after it runs rather than removed.
        Assert.False(reloaded.Single(i => i.Id == once.Id).Enabled);
        Assert.Equal("/msg #a hi", reloaded.Single(i => i.Id == hourly.Id).Command);
        // At now plus 30 minutes neither is due: the hourly one waits until plus 60, and the Once
        // one is disabled.
        Assert.DoesNotContain(store.GetDue(now.AddMinutes(30)), i => i.Id == hourly.Id || i.Id == once.Id);
    }

    [Fact]
    public void AStoreFileThatCouldNotBeReadIsNotSavedOver()
    {
        var kept = new ScheduledCommandItem { Recurrence = ScheduledCommandRecurrence.Once, NextRunUtc = DateTimeOffset.UtcNow.AddDays(1), Command = "/away kept" };
        Assert.True(ScheduledCommandService.Instance.Upsert(kept));
        // Loaded inside the using below, so this instance's load is the one that fails.
        ScheduledCommandService unread;
        // Held open with no sharing, as a scanner would, the file cannot be read when the store loads.
        using (new FileStream(Path.Combine(AppProfilePaths.RootPath, "scheduled-commands.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            unread = TestProfile.Reload<ScheduledCommandService>();
        // The lock is gone by now, yet the instance that failed to load still refuses to save.
        Assert.False(unread.Upsert(new ScheduledCommandItem { NextRunUtc = DateTimeOffset.UtcNow.AddDays(1), Command = "/away new" }));
        Assert.Contains(TestProfile.Reload<ScheduledCommandService>().Snapshot(), i => i.Id == kept.Id);
    }

    [Fact]
    public void ChannelRegularsStoreAndReadBack()
    {
        AppSettings.Instance.ChannelRegularsAddonEnabled = true;
        Assert.True(ChannelRegularsService.Instance.AddOrUpdateRegular("irc.example.net", "#chat", "bob", "bobby", "*", "BobAcct"));
        var reloaded = TestProfile.Reload<ChannelRegularsService>();
        // The channel is matched without regard to case, and lookups stay within their network
        // host.
        var entry = Assert.Single(reloaded.GetRegulars("irc.example.net", "#CHAT"));
        // A host of "*" is stored as empty, and an entry added this way is marked manual.
        Assert.Equal(("bob", "bobby", "", true), (entry.Nick, entry.Ident, entry.Host, entry.IsManual));
        // The account decides alone when both sides have one: a new nick still matches, the same nick on another account does not.
        Assert.True(reloaded.IsRegular("irc.example.net", "#chat", "bob_away", "x", "h", "bobacct"));
        Assert.False(reloaded.IsRegular("irc.example.net", "#chat", "bob", "bobby", "h", "mallory"));
        Assert.Empty(reloaded.GetRegulars("other.example.net", "#chat"));
    }

    [Fact]
    public void LinkLibraryIgnoreRulesStoreAndReadBack()
    {
        // Links themselves enter only through Record(BufferViewModel, …), which loads WPF; the ignore list is the part Linux can run.
        var added = LinkLibraryService.IgnoreDomain("https://www.Example.org/a");
        Assert.Equal((true, "example.org"), (added.RuleSaved, added.DisplayValue));
        // RuleSaved is true again, yet the Single below proves only one rule exists.
        Assert.True(LinkLibraryService.IgnoreDomain("http://EXAMPLE.org/b").RuleSaved); // the same rule again is kept once
        var rule = Assert.Single(LinkLibraryService.ReadIgnores(), r => r.Value == "example.org");
        Assert.Equal("Domain", rule.Kind);
        Assert.True(LinkLibraryService.RemoveIgnore(rule.Id));
        Assert.DoesNotContain(LinkLibraryService.ReadIgnores(), r => r.Value == "example.org");
    }

    [Fact]
    public void AnUnreadableIgnoreFileIsNotOverwritten()
    {
        Assert.True(LinkLibraryService.IgnoreExactUrl("https://kept.example/page").RuleSaved);
        // While the file is held, the new rule is refused instead of being written over the unread
        // file.
        using (new FileStream(Path.Combine(AppProfilePaths.RootPath, "link-library-ignores.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.False(LinkLibraryService.IgnoreExactUrl("https://new.example/").RuleSaved);
        Assert.Contains(LinkLibraryService.ReadIgnores(), r => r.Value == "https://kept.example/page");
    }

    [Fact]
    public void AnAwayDigestIsFoundForItsChannelWithItsEvents()
    {
        var started = DateTimeOffset.UtcNow.AddHours(-2);
        ChannelEventDigestService.Store(new("irc.gamma.net", "gamma", "#Moss", started, started.AddHours(1), 1, 0, 0, 0, 0, 1, 0, 0, 0, 0,
            [new(started.AddMinutes(5), "Join", "amy", "amy joined"), new(started.AddMinutes(9), "Ban", "op", "op sets mode +b *!*@x")]));
        // Find takes the network name first and the host second, the reverse of the record, and
        // matches all three fields without regard to case.
        var digest = ChannelEventDigestService.Find("Gamma", "IRC.gamma.net", "#moss");
        Assert.Equal(["Join", "Ban"], digest!.Items.Select(i => i.Type));
        ChannelEventDigestService.RemoveChannel("gamma", "irc.gamma.net", "#moss");
        Assert.Null(ChannelEventDigestService.Find("gamma", "irc.gamma.net", "#moss"));
    }

    [Fact]
    public void AwayDigestsAreKeptUntilTheirChannelOrNetworkGoes()
    {
        // Builds a digest with host irc.<network>.net, two joins and one kick, and no events.
        static ChannelEventDigest Digest(string network, string channel) => new("irc." + network + ".net", network, channel,
            DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow, 2, 0, 0, 0, 1, 0, 0, 0, 0, 0, []);
        ChannelEventDigestService.Store(Digest("alpha", "#a"));
        ChannelEventDigestService.Store(Digest("alpha", "#b"));
        ChannelEventDigestService.Store(Digest("beta", "#a"));
        // Despite the different case of host and channel, this removes only alpha's #a;
        // RemoveNetwork then drops everything for beta.
        ChannelEventDigestService.RemoveChannel("alpha", "IRC.alpha.net", "#A");
        ChannelEventDigestService.RemoveNetwork("beta", "irc.beta.net");
        var saved = System.Text.Json.JsonSerializer.Deserialize<List<ChannelEventDigest>>(
            File.ReadAllText(Path.Combine(AppProfilePaths.RootPath, "away-event-digests.json")))!;
        var kept = Assert.Single(saved);
        // The summary is built from the counts: two joins and one kick read "2 joined, 1 kick",
        // and counts of zero are left out.
        Assert.Equal(("alpha", "#b", "2 joined, 1 kick"), (kept.NetworkName, kept.Channel, kept.Summary));
        Assert.True(ChannelEventDigestService.TryClearAll());
        // Clearing leaves an empty JSON array in the file rather than deleting it.
        Assert.Equal("[]", File.ReadAllText(Path.Combine(AppProfilePaths.RootPath, "away-event-digests.json")));
    }

    [Fact]
    public void BookmarkNoteRemoveAndClearAllAreSaved()
    {
        // Bookmarks enter through TryAdd(BufferViewModel, …), which loads WPF; their saved file stands in for that.
        var keep = new ConversationBookmark { NetworkHost = "irc.example.net", BufferName = "#a", Sender = "alice", Text = "keep me" };
        var drop = new ConversationBookmark { NetworkHost = "irc.example.net", BufferName = "#a", Sender = "bob", Text = "drop me" };
        // Seeds the saved file directly with two bookmarks on the same buffer.
        File.WriteAllText(Path.Combine(AppProfilePaths.RootPath, "conversation-bookmarks.json"), System.Text.Json.JsonSerializer.Serialize(new[] { keep, drop }));
        var changes = 0;
        Action changed = () => changes++;
        ConversationBookmarkService.Changed += changed;
        try
        {
            // The note is trimmed before it is saved.
            Assert.True(ConversationBookmarkService.UpdateNote(keep.Id, "  ask alice  "));
            Assert.True(ConversationBookmarkService.Remove(drop.Id));
            // A second remove of the same bookmark finds nothing and returns false.
            Assert.False(ConversationBookmarkService.Remove(drop.Id));
            var saved = Assert.Single(ConversationBookmarkService.ReadAll());
            Assert.Equal((keep.Id, "ask alice"), (saved.Id, saved.Note));
            Assert.True(ConversationBookmarkService.TryClearAll());
            Assert.Empty(ConversationBookmarkService.ReadAll());
            // Three changes: the note update, the first remove and the clear; the failed remove
            // raises nothing.
            Assert.Equal(3, changes);
        }
        finally
        {
            // Changed is static, so the handler is removed to keep it out of later tests.
            ConversationBookmarkService.Changed -= changed;
        }
    }

    [Fact]
    public void LogSearchReadsLinesDecodedAndKnowsProtectedOnes()
    {
        // Filter log and Search all logs match the decoded lines, never an encrypted line's stored form,
        // which is what makes Open in Notepad ask before writing a decrypted copy.
        var path = LoggingService.GetBufferLogPath("SearchNet-" + Guid.NewGuid().ToString("N"), "#room");
        // The Guid in the network name gives a log file no other test has written; its folder is
        // made first.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A line in the stored encrypted form, marked by its prefix.
        var stored = "TORRETIA-DPAPI1:" + Convert.ToBase64String("[2026-01-01 10:00:00] bob: the kettle"u8.ToArray());
        File.WriteAllLines(path, ["[2026-01-01 09:00:00] alice: the blue kettle", stored]);

        // Plain lines come back as written; the marked line comes back decoded, without its
        // prefix.
        var lines = LoggingService.ReadAllLines(path);
        Assert.Equal("[2026-01-01 09:00:00] alice: the blue kettle", lines[0]);
        Assert.DoesNotContain("TORRETIA-DPAPI1:", lines[1]);
        // Only the prefixed line is reported as stored encrypted.
        Assert.Equal([false, true], File.ReadLines(path).Select(LoggingService.IsEncryptedStoredLine));
    }
}
