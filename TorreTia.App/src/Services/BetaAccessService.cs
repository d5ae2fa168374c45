/*
 * Asks a remote endpoint whether this beta build may run, and turns the answer into a
 * ValidationResult with a message for the user. ValidateAsync posts the version, the build from
 * GetClientBuildNumber and the channel as form fields, then reads the JSON reply into
 * ValidationResponse. HTTP errors, bad replies, timeouts and network failures each become a denied
 * result. Only the caller's own cancellation escapes, and it is rethrown.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorreTia.App.Services;

public static class BetaAccessService
{
    /// <summary>
    /// One client serves every check. Its 12-second timeout surfaces as an
    /// OperationCanceledException, which ValidateAsync reports as an incomplete check.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private const string StatusUrl = "https://api.ircclient.example/beta-access.php";

    /// <summary>
    /// EnforcedStop is set only for a server-side switch-off or a global_disabled or
    /// version_blocked reason. Every failure path leaves it false.
    /// </summary>
    public sealed record ValidationResult(bool Allowed, string Message, bool EnforcedStop = false);

    /// <summary>
    /// Blank or null server text gives way to the fallback. A 1500-character message becomes its
    /// first 1000 characters plus an ellipsis.
    /// </summary>
    private static string SafeServerMessage(string? message, string fallback)
    {
        var safeMessage = string.IsNullOrWhiteSpace(message) ? fallback : message.Trim();
        return safeMessage.Length <= 1000 ? safeMessage : safeMessage[..1000] + "…";
    }

    /// <summary>
    /// Property names match the reply's JSON keys exactly. ok and allowed default to false, so a
    /// reply without them is rejected, while a missing beta_enabled counts as enabled.
    /// </summary>
    private sealed class ValidationResponse
    {
        public bool ok { get; set; }
        public bool allowed { get; set; }
        public bool beta_enabled { get; set; } = true;
        public string? message { get; set; }
        public string? reason { get; set; }
    }

    public static string GetClientBuildNumber()
    {
        var assembly = typeof(BetaAccessService).Assembly;
        var fileVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
        if (Version.TryParse(fileVersion, out var version) && version.Revision >= 0)
            return version.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture);

        var assemblyVersion = assembly.GetName().Version;
        if (assemblyVersion is not null && assemblyVersion.Revision >= 0)
            return assemblyVersion.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture);

        return "0";
    }

    public static async Task<ValidationResult> ValidateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, StatusUrl)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["version"] = "0.9.0",
                    ["build"] = GetClientBuildNumber(),
                    ["channel"] = "beta"
                })
            };
            request.Headers.UserAgent.ParseAdd("TorreTia/0.9-Beta");

            using var response = await Http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new ValidationResult(false, "TorreTia Beta could not check whether this beta build is currently available. Please try again later.");

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var result = await JsonSerializer.DeserializeAsync<ValidationResponse>(
                stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (result is null || !result.ok)
                return new ValidationResult(false, "TorreTia Beta received an invalid availability response and cannot start.");

            // This is reached only for a reply with ok set. A switch-off or blocked version is
            // flagged as an enforced stop, while other denials are not.
            if (!result.beta_enabled || !result.allowed)
                return new ValidationResult(
                    false,
                    SafeServerMessage(result.message, "TorreTia Beta has been temporarily disabled. Please check ircclient.example for information or an updated build."),
                    !result.beta_enabled ||
                    string.Equals(result.reason, "global_disabled", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(result.reason, "version_blocked", StringComparison.OrdinalIgnoreCase));

            return new ValidationResult(true, "TorreTia Beta is available.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (OperationCanceledException)
        {
            // Handles a cancellation that did not come from the caller's token, such as the client
            // timeout.
            return new ValidationResult(false, "TorreTia Beta could not complete its availability check. Please check your internet connection and try again.");
        }
        catch (Exception ex)
        {
            // Any other failure, malformed JSON included, is logged and shown as a connection
            // failure.
            ErrorLogService.Write("Beta availability check", ex);
            return new ValidationResult(false, "TorreTia Beta could not contact the availability server. An internet connection is required to start this beta build.");
        }
    }
}
