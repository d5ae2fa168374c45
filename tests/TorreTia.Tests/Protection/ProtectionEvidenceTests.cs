/*
 * Runs one evidence case through the file-backed store from start to end. The case is written,
 * read back by id, found by time proximity, given a review verdict that is then cleared, and
 * finally deleted along with its review history. Every step uses the same generated id, so each
 * step depends on the write before it.
 */
using TorreTia.App.Services;
using TorreTia.Tests.Services;

namespace TorreTia.Tests.Protection;

public class ProtectionEvidenceTests
{
    [Fact]
    public void EvidenceStore_WritesReadsAndDeletesACase()
    {
        TestProfile.Ensure();
        // The N format gives 32 hex digits without hyphens, so this test never matches a case left
        // behind by another run.
        var id = Guid.NewGuid().ToString("N");
        var evidence = new ProtectionEvidenceCase
        {
            Id = id,
            Timestamp = DateTimeOffset.Now,
            NetworkName = "TestNet",
            NetworkHost = "irc.test.example",
            Channel = "#room",
            Category = "Nickname Protection",
            ActionType = "Simulation:Kick",
            Nick = "troll99",
            Host = "bad.example",
            Simulated = true,
            TriggerText = "nick scored 85/100",
            Context = { new ProtectionEvidenceContextLine { Timestamp = DateTimeOffset.Now, Kind = "Normal", Sender = "troll99", Text = "hi" } }
        };

        ProtectionEvidenceService.Write(evidence);
        var read = ProtectionEvidenceService.ReadMatching(e => e.Id == id, 10).Single();
        Assert.Equal(("#room", "troll99", true, "hi"), (read.Channel, read.Nick, read.Simulated, read.Context.Single().Text));
        // Category and nick match regardless of case. A search 30 seconds after the case, inside a
        // 60-second window, finds it. A search 5 minutes after falls outside the window and
        // returns null.
        Assert.Equal(id, ProtectionEvidenceService.FindClosest("TestNet", "#room", "nickname protection", "TROLL99",
            evidence.Timestamp.AddSeconds(30), TimeSpan.FromSeconds(60))?.Id);
        Assert.Null(ProtectionEvidenceService.FindClosest("TestNet", "#room", "Nickname Protection", "troll99",
            evidence.Timestamp.AddMinutes(5), TimeSpan.FromSeconds(60)));

        ProtectionEvidenceReviewService.SetReview(id, "False Positive");
        Assert.Equal("False Positive", ProtectionEvidenceReviewService.ReadLatest()[id].Verdict);
        ProtectionEvidenceReviewService.ClearReview(id);
        Assert.False(ProtectionEvidenceReviewService.ReadLatest().ContainsKey(id));

        Assert.True(ProtectionEvidenceService.Delete(id));
        Assert.True(ProtectionEvidenceReviewService.TryDeleteCaseHistory(id));
        Assert.DoesNotContain(ProtectionEvidenceService.ReadAll(), e => e.Id == id);
    }
}
