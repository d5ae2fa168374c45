/*
 * Shows that UserModerationHistoryService does not write over its file, which holds one JSON entry
 * per line, after its first load failed. A kick recorded and cleared afterwards still leaves the
 * earlier entry in place.
 */
using System.Text.Json;
using TorreTia.App.Services;

namespace TorreTia.Tests.Services;

/// <summary>The kick history file is kept whole when its first read fails.</summary>
public class UserModerationHistoryServiceTests
{
    public UserModerationHistoryServiceTests() => TestProfile.Ensure();

    [Fact]
    public void AFailedFirstLoadDoesNotEraseEarlierHistory()
    {
        var path = Path.Combine(AppProfilePaths.RootPath, "user-moderation-history.jsonl");
        var earlier = new UserModerationHistoryEntry(DateTimeOffset.Now.AddDays(-1), "irc.example", "#chat", "alice", "a@one.example", "op", "spam", false, "Example");
        File.WriteAllText(path, JsonSerializer.Serialize(earlier) + Environment.NewLine);

        // Another program holds the file during the first read, so that load fails.
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Empty(UserModerationHistoryService.ReadForUser("Example", "irc.example", "alice", "a@one.example"));

        // While the file was held, the read found nothing rather than throwing; the kick and clear
        // below change the history after that failed load.
        UserModerationHistoryService.RecordKick("Example", "irc.example", "#chat", "bob", "b@two.example", "op", "flood", false);
        Assert.True(UserModerationHistoryService.TryClearForUser("Example", "irc.example", "bob", "b@two.example"));

        // Once the lock is gone, the earlier entry is read back and is still in the raw file.
        Assert.Single(UserModerationHistoryService.ReadForUser("Example", "irc.example", "alice", "a@one.example"));
        Assert.Contains("a@one.example", File.ReadAllText(path));
    }
}
