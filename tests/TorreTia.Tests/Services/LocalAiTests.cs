/*
 * Runs AwaySummaryService and TranslationService against a fake Ollama server from StartOllama,
 * which logs each request's path and body so a test can check what was sent. The translation test
 * starts with the server down and then brings one up at the same address, showing that an earlier
 * failure does not block later use. The last two tests cover pure helpers of TranslationService.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using TorreTia.App.Services;

namespace TorreTia.Tests.Services;

public class LocalAiTests
{
    public LocalAiTests() => TestProfile.Ensure();

    /// <summary>Answers like Ollama on a loopback port (a free one unless given): the model list, and a generate reply
    /// that echoes the prompt's length unless one is given.</summary>
    private static (HttpListener Listener, string BaseUrl, List<string> Requests) StartOllama(string? baseUrl = null, string? generated = null)
    {
        // HttpListener needs a concrete port, so one is found by binding a TcpListener to port 0
        // and releasing it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // HttpListener prefixes must end in a slash.
        baseUrl ??= $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        var requests = new List<string>();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Close makes GetContextAsync throw, which ends the loop.
                try { context = await listener.GetContextAsync(); } catch { return; }
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                // Locked because the test thread reads the list while this loop adds to it.
                lock (requests) requests.Add(context.Request.Url!.AbsolutePath + " " + body);
                // Only /api/tags gets the model list; every other path gets a generate reply. For
                // example, a 120-character body gives "summary of 120 chars".
                var reply = context.Request.Url!.AbsolutePath == "/api/tags"
                    ? """{"models":[{"name":"llama3.2:latest"}]}"""
                    : System.Text.Json.JsonSerializer.Serialize(new { response = generated ?? "summary of " + body.Length + " chars" });
                var bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        return (listener, baseUrl, requests);
    }

    [Fact]
    public async Task SummaryGoesToTheConfiguredOllamaModel()
    {
        var (listener, baseUrl, requests) = StartOllama();
        using var _ = listener;
        // The listed tag "llama3.2:latest" counts as the model "llama3.2", while "mistral" is not
        // installed.
        var status = await AwaySummaryService.CheckStatusAsync(baseUrl, "llama3.2", CancellationToken.None);
        Assert.True(status.Reachable && status.ModelInstalled);
        Assert.False((await AwaySummaryService.CheckStatusAsync(baseUrl, "mistral", CancellationToken.None)).ModelInstalled);

        var summary = await AwaySummaryService.SummarizeAsync(baseUrl, "llama3.2", "Libera / #dev", ["<alice> deploy done"], "en", CancellationToken.None);
        Assert.StartsWith("summary of", summary);
        var generate = requests.Single(r => r.StartsWith("/api/generate"));
        Assert.Contains("\"model\":\"llama3.2\"", generate);
        Assert.Contains("deploy done", generate);
    }

    [Fact]
    public async Task UnreachableOllamaIsReportedNotThrown()
    {
        var (listener, baseUrl, _) = StartOllama();
        // Closed at once, so the address refuses connections; the status comes back with Reachable
        // false instead of an exception.
        listener.Close();
        var status = await AwaySummaryService.CheckStatusAsync(baseUrl, "llama3.2", CancellationToken.None);
        Assert.False(status.Reachable);
    }

    [Fact]
    public async Task TranslationFindsTheLocalAiThatCameUpAfterItsFirstUse()
    {
        var (down, baseUrl, _) = StartOllama();
        down.Close();
        var settings = AppSettings.Instance;
        settings.TranslationUseLocalAiWhenAvailable = true;
        (settings.OllamaBaseUrl, settings.TranslationOllamaModel, settings.TranslationAllowOnlineFallback) = (baseUrl, "llama3.2", false);
        // With online fallback off, the first attempt must surface as an Error. The status is
        // invalidated so that no earlier test's result is used.
        TranslationService.InvalidateLocalAiStatus();
        Assert.NotNull((await TranslationService.TranslateForSendingAsync("hello friend", "de", CancellationToken.None)).Error);

        // The reply's response field holds the JSON the translator reads, with the detected
        // language and the translation.
        var (listener, _, _) = StartOllama(baseUrl, """{"language":"en","translation":"hallo Freund"}""");
        using var _ = listener;
        Assert.Equal("hallo Freund", (await TranslationService.TranslateForSendingAsync("hello friend", "de", CancellationToken.None)).Translated);
    }

    /// <summary>
    /// An explicit setting wins. "auto" or an empty setting uses a detection only while it is
    /// recent: 10 minutes old counts, but 45 does not. "HI" maps to "roman-hi".
    /// </summary>
    [Theory]
    [InlineData("", null, 0, "auto")]
    [InlineData("HI", null, 0, "roman-hi")]
    [InlineData("auto", "de", 10, "de")]
    [InlineData("auto", "de", 45, "auto")]
    [InlineData("fr", "de", 1, "fr")]
    public void OutgoingLanguageIsTheSettingElseARecentDetection(string configured, string? detected, int minutesAgo, string expected)
    {
        var now = DateTimeOffset.UtcNow;
        Assert.Equal(expected, TranslationService.ResolveOutgoingSourcePreference(configured, detected, now.AddMinutes(-minutesAgo), now));
    }

    [Fact]
    public void LatinScriptIsToldApart()
    {
        Assert.True(TranslationService.IsLatinScriptMessage("kya haal hai, café?"));
        Assert.False(TranslationService.IsLatinScriptMessage("क्या हाल है"));
        Assert.False(TranslationService.IsLatinScriptMessage("123 !!"));
    }
}
