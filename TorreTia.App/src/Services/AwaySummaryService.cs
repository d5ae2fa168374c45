/*
 * Builds plain-English prompts for catch-up summaries, per-person summaries and moderation
 * reviews, and hands them to OllamaClient with the caller's base URL and model. Status checks and
 * model pulls are passed straight through. Each prompt ends with a blank line and then the given
 * lines, one per row, and names the answer language.
 */
namespace TorreTia.App.Services;

/// <summary>
/// Catch-up summaries and moderation reviews written by the local AI (Ollama at the configured
/// base URL and model). Nothing leaves the configured endpoint.
/// </summary>
public static class AwaySummaryService
{
    public static Task<LocalAiStatus> CheckStatusAsync(string baseUrl, string model, CancellationToken cancellationToken)
        => OllamaClient.CheckStatusAsync(baseUrl, model, cancellationToken);

    public static Task PullModelAsync(string baseUrl, string model, IProgress<string>? progress, CancellationToken cancellationToken)
        => OllamaClient.PullAsync(baseUrl, model, progress, cancellationToken);

    /// <summary>
    /// The scope text and the lines are inserted as given. The caller decides which lines go in and
    /// how many.
    /// </summary>
    public static Task<string> SummarizeAsync(string baseUrl, string model, string scope, IReadOnlyList<string> lines, string language, CancellationToken cancellationToken)
        => OllamaClient.GenerateAsync(baseUrl, model,
            $"Summarise this IRC activity from {scope} for someone who was away. Group it by topic, name who said what where it matters, and keep it short. Answer in {LanguageLabel(language)}.\n\n{string.Join("\n", lines)}",
            cancellationToken);

    public static Task<string> SummarizePersonAsync(string baseUrl, string model, string nick, string scope, IReadOnlyList<string> lines, string language, CancellationToken cancellationToken)
        => OllamaClient.GenerateAsync(baseUrl, model,
            $"These are recent IRC messages from {nick} in {scope}. Summarise what {nick} talked about, asked or needs, in a few short points. Answer in {LanguageLabel(language)}.\n\n{string.Join("\n", lines)}",
            cancellationToken);

    public static Task<string> AnalyzeModerationAsync(string baseUrl, string model, string scope, IReadOnlyList<string> lines, string? focusNick, string language, CancellationToken cancellationToken)
    {
        // Starts with a space so it runs on from the previous sentence. It is empty for a null or
        // blank nick.
        var focus = string.IsNullOrWhiteSpace(focusNick) ? "" : $" Pay particular attention to {focusNick}.";
        return OllamaClient.GenerateAsync(baseUrl, model,
            $"You help an IRC channel operator review recent events in {scope}.{focus} Point out spam, flooding, harassment, ban evasion or other behaviour that may need moderation, quote the lines concerned, and say how sure you are. If nothing needs action, say so. This is advice only; the operator decides. Answer in {LanguageLabel(language)}.\n\n{string.Join("\n", lines)}",
            cancellationToken);
    }

    /// <summary>
    /// A blank code gives English. Any other code is turned into a name by
    /// TranslationService.LanguageName.
    /// </summary>
    private static string LanguageLabel(string code)
        => string.IsNullOrWhiteSpace(code) ? "English" : TranslationService.LanguageName(code);
}
