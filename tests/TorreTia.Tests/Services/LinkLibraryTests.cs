using System.Reflection;
using TorreTia.App.Services;

namespace TorreTia.Tests.Services;

public class LinkLibraryTests
{
    public LinkLibraryTests() => TestProfile.Ensure();

    [Fact]
    public void AnUnreadableIgnoreFileIsNotOverwritten()
    {
        Assert.True(LinkLibraryService.IgnoreExactUrl("https://kept.example/page").RuleSaved);
        var path = Path.Combine(AppProfilePaths.RootPath, "link-library-ignores.json");
        // The service's own lock keeps other tests off the file while it is held open here, as a scanner would.
        var sync = typeof(LinkLibraryService).GetField("Sync", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        lock (sync)
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.False(LinkLibraryService.IgnoreExactUrl("https://new.example/").RuleSaved);
        Assert.Contains(LinkLibraryService.ReadIgnores(), r => r.Value == "https://kept.example/page");
    }
}
