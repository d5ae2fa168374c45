using System.Net.Http;

namespace TorreTia.App.Services;

/// <summary>
/// Rewrites a draft in Gen Z style ("light", "full", "brainrot") or back into plain English
/// ("normal") with the local AI at the OllamaBaseUrl setting. When the local AI cannot be used,
/// a small built-in word list does the light rewrite and the reason is kept.
/// </summary>
public static class GenZTranslationService
{
    private static readonly (string Plain, string GenZ)[] WordList =
    [
        ("very", "hella"), ("really", "lowkey"), ("amazing", "bussin"), ("great", "fire"), ("cool", "valid"),
        ("honestly", "ngl"), ("to be honest", "tbh"), ("friend", "bestie"), ("lying", "capping"), ("truth", "no cap"),
        ("embarrassing", "cringe"), ("excellent", "slaps"), ("suspicious", "sus"), ("annoyed", "pressed"),
    ];

    /// <summary>Whether the last conversion came from the local AI.</summary>
    public static bool LastUsedLocalAi { get; private set; }

    /// <summary>Why the last conversion used the word list instead of the local AI; null when it did not.</summary>
    public static string? LastFallbackReason { get; private set; }

    public static async Task<string> ConvertAsync(string text, string mode, CancellationToken cancellationToken)
    {
        var s = AppSettings.Instance;
        var model = string.IsNullOrWhiteSpace(s.OllamaSummaryModel) ? "llama3.2" : s.OllamaSummaryModel.Trim();
        var status = await OllamaClient.CheckStatusAsync(s.OllamaBaseUrl, model, cancellationToken).ConfigureAwait(false);
        if (status.ModelInstalled)
        {
            try
            {
                var reply = await OllamaClient.GenerateAsync(s.OllamaBaseUrl, model, Prompt(mode) + "\n\n" + text, cancellationToken).ConfigureAwait(false);
                if (reply.Length > 0)
                {
                    LastUsedLocalAi = true;
                    LastFallbackReason = null;
                    return reply.Trim().Trim('"');
                }
                status = status with { Message = "The local AI returned an empty answer." };
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or System.Text.Json.JsonException && !cancellationToken.IsCancellationRequested)
            {
                status = status with { Message = ex.Message };
            }
        }
        LastUsedLocalAi = false;
        LastFallbackReason = status.Message;
        return ApplyWordList(text, toGenZ: mode != "normal");
    }

    private static string Prompt(string mode) => mode switch
    {
        "full" => "Rewrite this chat message fully in Gen Z internet slang. Keep the meaning. Reply with the rewritten message only.",
        "brainrot" => "Rewrite this chat message in over-the-top Gen Z 'brainrot' slang. Keep the meaning recognisable. Reply with the rewritten message only.",
        "normal" => "Rewrite this chat message, which uses Gen Z slang, in plain, clear English. Reply with the rewritten message only.",
        _ => "Lightly rewrite this chat message with a few Gen Z slang words, keeping it easy to read. Reply with the rewritten message only.",
    };

    private static string ApplyWordList(string text, bool toGenZ)
    {
        foreach (var (plain, genZ) in WordList)
        {
            var (from, to) = toGenZ ? (plain, genZ) : (genZ, plain);
            text = System.Text.RegularExpressions.Regex.Replace(text, $@"\b{System.Text.RegularExpressions.Regex.Escape(from)}\b", to,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        return text;
    }
}
