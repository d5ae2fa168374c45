/*
 * Posts a trimmed code as a JSON object with one "code" property and reads the reply body. Every
 * outcome becomes a RedeemResult instead of an exception: empty input, an HTTP error, an empty or
 * unparsable body, a rejection or a network failure. Only the Ok case carries a Nick.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace TorreTia.App.Services;

/// <summary>
/// Redeems a one-time registration code against the registration endpoint.
/// </summary>
public static class RegistrationService
{
    private const string RedeemUrl = "https://api.registration.example/register.php";

    public sealed record RedeemResult(bool Success, string? Nick, string? Error);

    public static async Task<RedeemResult> RedeemCodeAsync(string code)
    {
        code = code.Trim();
        // A code that is empty after trimming is rejected before any request is made.
        if (code.Length == 0)
            return new RedeemResult(false, null, "Enter a code first.");

        try
        {
            // Each call builds its own client with a 10-second timeout. A timeout surfaces as an
            // exception and lands in the outer catch.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // The version text has its "TorreTia " prefix removed, so the agent reads "TorreTia/"
            // followed by the bare version.
            client.DefaultRequestHeaders.UserAgent.ParseAdd(
                "TorreTia/" + Core.IrcClient.ClientVersion.Replace("TorreTia ", ""));

            using var request = new HttpRequestMessage(HttpMethod.Post, RedeemUrl)
            {
                Content = JsonContent.Create(new { code })
            };

            // Only the headers are awaited here, so the body is read separately through
            // HttpContentSafety with an explicit limit.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            string text = await HttpContentSafety.ReadStringAsync(
                response.Content, 262_144L,
                default, "registration response");

            // The error message shows both the numeric status and its enum name, plus the body
            // when there is one.
            if (!response.IsSuccessStatusCode)
                return new RedeemResult(false, null,
                    $"Server returned {(int)response.StatusCode} {response.StatusCode}."
                    + (string.IsNullOrWhiteSpace(text) ? "" : " Response: " + text));

            if (string.IsNullOrWhiteSpace(text))
                return new RedeemResult(false, null,
                    "The server responded but sent back nothing - likely something on the server side rather than the code itself.");

            RedeemResponse? parsed;
            try
            {
                // Case-insensitive matching lets lowercase keys such as ok, nick and error bind to
                // the record's properties.
                parsed = JsonSerializer.Deserialize<RedeemResponse>(text,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException)
            {
                return new RedeemResult(false, null,
                    "The server sent back something that wasn't valid JSON: " + text);
            }

            if (parsed is null)
                return new RedeemResult(false, null, "The server sent back something TorreTia didn't understand.");
            // The server's own error text is preferred over the generic fallback.
            if (!parsed.Ok)
                return new RedeemResult(false, null, parsed.Error ?? "That code wasn't accepted.");

            return new RedeemResult(true, parsed.Nick, null);
        }
        catch (Exception ex)
        {
            // This catches every other exception, including timeouts and failures in
            // HttpContentSafety, and reports its message.
            return new RedeemResult(false, null, "Couldn't reach registration.example to check this code: " + ex.Message);
        }
    }

    private sealed record RedeemResponse(bool Ok, string? Nick, string? Error);
}
