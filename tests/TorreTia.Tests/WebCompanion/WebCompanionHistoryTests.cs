/*
 * Checks the web companion's history paging against a real log file written for a fresh network,
 * then checks that the page assets it serves are embedded in the app assembly.
 */
using System.Text.Json;
using TorreTia.App.Services;
using TorreTia.App.WebCompanion;
using TorreTia.Tests.Services;

namespace TorreTia.Tests.WebCompanion;

/// <summary>
/// The loopback server itself holds a WPF Dispatcher and cannot load here; its history requests
/// end in WebCompanionHistoryService, which is tested through the durable chat log.
/// </summary>
public class WebCompanionHistoryTests
{
    [Fact]
    public void HistoryPages_GoBackFromTheNewestLoggedLine()
    {
        TestProfile.Ensure();
        // A unique network name gives each run its own log file, so earlier runs or other tests
        // cannot add lines.
        var network = "WebNet-" + Guid.NewGuid().ToString("N");
        var path = LoggingService.GetBufferLogPath(network, "#room");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes 250 parseable lines (the last stamped 10:04:09) plus one malformed line; the page
        // counts of 200 and 50 show the malformed line is not returned.
        File.WriteAllLines(path, Enumerable.Range(0, 250)
            .Select(i => $"[2026-01-01 10:{i / 60:00}:{i % 60:00}] alice: line {i}")
            .Append("not a log line"));

        var first = JsonSerializer.SerializeToElement(WebCompanionHistoryService.ReadPage(network, "#room", 0));
        var texts = first.GetProperty("messages").EnumerateArray().Select(m => m.GetProperty("text").GetString()).ToList();
        Assert.Equal(200, texts.Count);
        Assert.Equal(("line 50", "line 249"), (texts[0], texts[^1]));
        Assert.Equal((200, true), (first.GetProperty("nextOffset").GetInt32(), first.GetProperty("hasMore").GetBoolean()));

        var second = JsonSerializer.SerializeToElement(WebCompanionHistoryService.ReadPage(network, "#room", 200));
        Assert.Equal(50, second.GetProperty("messages").GetArrayLength());
        Assert.Equal("alice", second.GetProperty("messages")[0].GetProperty("sender").GetString());
        Assert.False(second.GetProperty("hasMore").GetBoolean());

        // A buffer with no log file gives an empty page with an explanatory note.
        var missing = JsonSerializer.SerializeToElement(WebCompanionHistoryService.ReadPage(network, "#other", 0));
        Assert.Equal(0, missing.GetProperty("messages").GetArrayLength());
        Assert.StartsWith("No local log found", missing.GetProperty("note").GetString());
    }

    [Theory]
    [InlineData("index.html", "/app.js")]
    [InlineData("app.js", "/api/snapshot")]
    public void ServedFiles_AreEmbeddedUnderTheNamesTheServerAsksFor(string file, string expectedText)
    {
        // The resource name is the app's namespace and folder followed by the file name.
        using var stream = typeof(WebCompanionHistoryService).Assembly.GetManifestResourceStream("TorreTia.App.WebCompanion." + file);
        Assert.NotNull(stream);
        Assert.Contains(expectedText, new StreamReader(stream).ReadToEnd());
    }
}
