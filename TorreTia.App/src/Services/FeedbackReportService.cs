using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace TorreTia.App.Services;

/// <summary>
/// Sends an in-app bug report or suggestion to the TorreTia feedback API. A report that cannot be
/// sent is kept in feedback-outbox in the profile and sent with the next report that gets through.
/// </summary>
public static class FeedbackReportService
{
    private const string FeedbackUrl = "https://api.torretia.example/feedback.php";
    private const int ErrorLogTailBytes = 16 * 1024;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public sealed class SubmitRequest
    {
        public required string Category { get; init; }
        public required string Title { get; init; }
        public string ReplyEmail { get; init; } = "";
        public required string Details { get; init; }
        public bool IncludeDiagnostics { get; init; }
        public bool IncludeErrorLog { get; init; }
    }

    public enum SubmitResult
    {
        Sent,
        SavedForLater
    }

    private static string OutboxPath => Path.Combine(AppProfilePaths.RootPath, "feedback-outbox");

    public static async Task<SubmitResult> SubmitAsync(SubmitRequest request, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(new
        {
            category = request.Category,
            title = request.Title,
            reply_email = request.ReplyEmail,
            details = request.Details,
            app_version = Core.IrcClient.ClientVersion,
            diagnostics = request.IncludeDiagnostics
                ? $"{RuntimeInformation.OSDescription}; .NET {Environment.Version}; {RuntimeInformation.ProcessArchitecture}; profile={AppProfilePaths.ProfileLabel}"
                : null,
            error_log = request.IncludeErrorLog ? ReadErrorLogTail() : null,
            created_utc = DateTimeOffset.UtcNow,
        });

        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            try
            {
                await PostAsync(json, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                ErrorLogService.Write("Feedback report send", ex);
                Directory.CreateDirectory(OutboxPath);
                JsonFileSafety.WriteAllTextAtomic(Path.Combine(OutboxPath, $"{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}.json"), json);
                return SubmitResult.SavedForLater;
            }
            await SendOutboxAsync(cancellationToken).ConfigureAwait(false);
            return SubmitResult.Sent;
        }
        finally
        {
            Gate.Release();
        }
    }

    private static async Task SendOutboxAsync(CancellationToken ct)
    {
        if (!Directory.Exists(OutboxPath)) return;
        foreach (var file in Directory.GetFiles(OutboxPath, "*.json").Order())
        {
            try
            {
                await PostAsync(JsonFileSafety.ReadAllTextWithRetryBounded(file, 1024 * 1024), ct).ConfigureAwait(false);
                File.Delete(file);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                ErrorLogService.Write("Feedback outbox send", ex);
                return;
            }
        }
    }

    private static async Task PostAsync(string json, CancellationToken ct)
    {
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync(FeedbackUrl, content, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"The feedback service answered {(int)response.StatusCode}.", null, response.StatusCode);
    }

    /// <summary>The last few KB of the error log with credentials hidden; null without a log.</summary>
    private static string? ReadErrorLogTail()
    {
        try
        {
            if (!File.Exists(ErrorLogService.LogPath)) return null;
            using var stream = new FileStream(ErrorLogService.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            stream.Seek(Math.Max(0, stream.Length - ErrorLogTailBytes), SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            return string.Join("\n", reader.ReadToEnd().Split('\n').Select(DiagnosticRedactionService.Redact));
        }
        catch (IOException ex)
        {
            ErrorLogService.Write("Feedback error log read", ex);
            return null;
        }
    }
}
