/*
 * Installs the browser companion into the test profile and lifts the URL, HTTP method and body
 * keys of the fetch call out of its background.js. It then replays that request at
 * BrowserMediaBridge, which must hand the page URL on to NowPlayingInfo.Format. The script and the
 * bridge are tested against each other rather than against a copied request.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorreTia.App.Services;

namespace TorreTia.Tests.Services;

public class BrowserCompanionTests
{
    [Fact]
    public async Task InstalledCompanionRequestReachesTheNowPlayingText()
    {
        TestProfile.Ensure();
        BrowserCompanionSetup.InstallOrRefreshFiles();
        Assert.True(BrowserCompanionSetup.IsInstalled);

        // The address, method and body keys background.js posts with.
        var script = File.ReadAllText(Path.Combine(BrowserCompanionSetup.InstallFolder, "background.js"));
        // Group 1 is the URL, group 2 the method, and group 3 the inside of the object passed to
        // JSON.stringify; Singleline lets the match span lines.
        var fetch = Regex.Match(script, @"fetch\(""([^""]+)"",\s*\{\s*method:\s*""(\w+)"".*?JSON\.stringify\(\{(.*?)\}\)", RegexOptions.Singleline);
        var sent = new Dictionary<string, string> { ["url"] = "https://www.youtube.com/watch?v=abc", ["title"] = "Night Song - The Band" };
        // A body key other than url or title throws a lookup error here.
        var body = JsonSerializer.Serialize(Regex.Matches(fetch.Groups[3].Value, @"(\w+):").ToDictionary(m => m.Groups[1].Value, m => sent[m.Groups[1].Value]));

        BrowserMediaBridge.Start();
        try
        {
            using var http = new HttpClient();
            using var request = new HttpRequestMessage(new HttpMethod(fetch.Groups[2].Value), fetch.Groups[1].Value) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            Assert.Equal(HttpStatusCode.NoContent, (await http.SendAsync(request)).StatusCode);
        }
        finally
        {
            BrowserMediaBridge.Stop();
        }

        var exactUrl = BrowserMediaBridge.GetExactPlayingUrl("Night Song", "The Band", "Brave") ?? "";
        var info = new NowPlayingService.NowPlayingInfo("Night Song", "The Band", "", "Brave", TimeSpan.Zero, TimeSpan.Zero, exactUrl);
        Assert.EndsWith(" https://www.youtube.com/watch?v=abc", info.Format(AppSettings.Instance));
    }
}
