using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace TorreTia.App.Services;

/// <summary>A language offered for translation: display name and code.</summary>
public sealed record TranslationLanguage(string Name, string Code);

/// <summary>The outcome of translating a message before sending: the text, or an error.</summary>
public sealed record TranslationResult(string? Translated, string? Error, string? DisplayLanguage, bool UsedLocalAi);

/// <summary>
/// Chat translation. The local AI (Ollama, the translation model in settings) is used when it is
/// enabled and installed; otherwise, or when it fails and online fallback is allowed, the online
/// translator. "roman-*" codes are South Asian languages written in Latin letters.
/// </summary>
public static class TranslationService
{
    private const string OnlineTranslatorUrl = "https://api.mymemory.translated.net/get?q={0}&langpair={1}|{2}";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly TimeSpan RecentDetectionWindow = TimeSpan.FromMinutes(30);
    private static LocalAiStatus? _cachedLocalAiStatus;

    public static IReadOnlyList<TranslationLanguage> SupportedLanguages { get; } =
    [
        new("English", "en"), new("German", "de"), new("French", "fr"), new("Spanish", "es"),
        new("Italian", "it"), new("Portuguese", "pt"), new("Dutch", "nl"), new("Russian", "ru"),
        new("Japanese", "ja"), new("Chinese", "zh"), new("Polish", "pl"), new("Turkish", "tr"),
        new("Arabic", "ar"), new("Hindi", "hi"), new("Urdu", "ur"), new("Gujarati", "gu"),
    ];

    /// <summary>Auto-detect, the romanised South Asian sources, then every supported language.</summary>
    public static IReadOnlyList<TranslationLanguage> SourceLanguageOptions { get; } =
    [
        new("Auto-detect", "auto"),
        new("Hindi (Roman script)", "roman-hi"), new("Urdu/Punjabi (Roman script)", "roman-ur"),
        new("Gujarati (Roman script)", "roman-gu"), new("South Asian mix (Roman script)", "roman-sa"),
        .. SupportedLanguages.Where(l => l.Code is not ("hi" or "ur" or "gu")),
    ];

    public static string LanguageName(string? code)
    {
        var normalized = (code ?? "").Trim().ToLowerInvariant();
        var known = SourceLanguageOptions.Concat(SupportedLanguages).FirstOrDefault(l => l.Code == normalized);
        if (known != null) return known.Name;
        try { return CultureInfo.GetCultureInfo(normalized).EnglishName; }
        catch (CultureNotFoundException) { return string.IsNullOrEmpty(normalized) ? "Unknown" : normalized; }
    }

    /// <summary>Blank becomes "auto"; the retired native South Asian codes become their Roman forms.</summary>
    public static string NormalizeSourceLanguage(string? source)
    {
        var value = (source ?? "").Trim().ToLowerInvariant();
        return value switch
        {
            "" => "auto",
            "hi" => "roman-hi",
            "ur" or "pa" => "roman-ur",
            "gu" => "roman-gu",
            _ => value,
        };
    }

    public static string ConversationModeHint(string? source)
    {
        var normalized = NormalizeSourceLanguage(source);
        return normalized == "auto"
            ? "Incoming messages are translated when they are detected as another language."
            : $"Incoming messages are read as {LanguageName(normalized)}; Translate & Send writes in {LanguageName(normalized)}.";
    }

    /// <summary>
    /// The language to write an outgoing message in: the conversation's own setting, else the
    /// language last detected in it within the last 30 minutes, else "auto".
    /// </summary>
    public static string ResolveOutgoingSourcePreference(string? configured, string? lastDetectedCode, DateTimeOffset? lastDetectedAt, DateTimeOffset nowUtc)
    {
        var normalized = NormalizeSourceLanguage(configured);
        if (normalized != "auto") return normalized;
        if (!string.IsNullOrWhiteSpace(lastDetectedCode) && lastDetectedAt is { } at && nowUtc - at <= RecentDetectionWindow)
            return lastDetectedCode.Trim().ToLowerInvariant();
        return "auto";
    }

    /// <summary>True when every letter in the text is a Latin-script letter (and there is at least one).</summary>
    public static bool IsLatinScriptMessage(string? text)
    {
        bool any = false;
        foreach (var c in text ?? "")
        {
            if (!char.IsLetter(c)) continue;
            any = true;
            if (c > '\u024F' && (c < '\u1E00' || c > '\u1EFF')) return false;
        }
        return any;
    }

    public static void InvalidateLocalAiStatus() => _cachedLocalAiStatus = null;

    public static async Task<LocalAiStatus> CheckLocalAiStatusAsync(CancellationToken cancellationToken)
    {
        if (_cachedLocalAiStatus is { } cached) return cached;
        var s = AppSettings.Instance;
        var status = await OllamaClient.CheckStatusAsync(s.OllamaBaseUrl, s.TranslationOllamaModel, cancellationToken).ConfigureAwait(false);
        // Only a ready model is kept, so a local AI that comes up later is found at the next use.
        if (status.ModelInstalled) _cachedLocalAiStatus = status;
        return status;
    }

    /// <summary>The general chat model that handles Roman-script South Asian chat.</summary>
    public static Task<LocalAiStatus> CheckRomanChatGeneralAiStatusAsync(CancellationToken cancellationToken)
        => OllamaClient.CheckStatusAsync(AppSettings.Instance.OllamaBaseUrl, GeneralModel(), cancellationToken);

    public static Task PullLocalAiModelAsync(IProgress<string>? progress, CancellationToken cancellationToken)
        => OllamaClient.PullAsync(AppSettings.Instance.OllamaBaseUrl, AppSettings.Instance.TranslationOllamaModel, progress, cancellationToken);

    /// <summary>
    /// Translates an incoming message into the target language unless it already is in it. Null
    /// translation when it needs none, is too short, or could not be translated.
    /// </summary>
    public static async Task<(string? Translated, string? DetectedCode, bool UsedLocalAi)> TranslateIfDifferentLanguageAsync(
        string text, string targetLanguage, string sourceLanguage, CancellationToken cancellationToken)
    {
        var s = AppSettings.Instance;
        text = (text ?? "").Trim();
        if (text.Length == 0 || (!s.TranslationTranslateSingleWords && !text.Contains(' '))) return (null, null, false);
        var target = (targetLanguage ?? "en").Trim().ToLowerInvariant();
        var source = NormalizeSourceLanguage(sourceLanguage);
        try
        {
            var (translated, detected, local) = await TranslateAsync(text, source, target, cancellationToken).ConfigureAwait(false);
            if (translated is null || detected is null || string.Equals(BaseCode(detected), target, StringComparison.OrdinalIgnoreCase)
                || string.Equals(translated.Trim(), text, StringComparison.OrdinalIgnoreCase))
                return (null, detected, local);
            return (translated, detected, local);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or JsonException or InvalidDataException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            ErrorLogService.Write("Incoming translation", ex);
            return (null, null, false);
        }
    }

    /// <summary>Translates the user's own text into the conversation's language before it is sent.</summary>
    public static async Task<TranslationResult> TranslateForSendingAsync(string text, string targetLanguage, CancellationToken cancellationToken)
    {
        var target = NormalizeSourceLanguage(targetLanguage);
        if (target == "auto")
            return new TranslationResult(null, "Choose this conversation's language first (no language has been detected in it yet).", null, false);
        try
        {
            var (translated, _, local) = await TranslateAsync(text.Trim(), "auto", target, cancellationToken).ConfigureAwait(false);
            return translated is null
                ? new TranslationResult(null, "The translator returned nothing.", LanguageName(target), local)
                : new TranslationResult(translated, null, LanguageName(target), local);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or JsonException or InvalidDataException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new TranslationResult(null, "Translation failed: " + ex.Message, LanguageName(target), false);
        }
    }

    private static async Task<(string? Translated, string? Detected, bool UsedLocalAi)> TranslateAsync(string text, string source, string target, CancellationToken ct)
    {
        var s = AppSettings.Instance;
        if (s.TranslationUseLocalAiWhenAvailable)
        {
            var status = await CheckLocalAiStatusAsync(ct).ConfigureAwait(false);
            if (status.ModelInstalled)
            {
                try
                {
                    var (translated, detected) = await TranslateLocallyAsync(text, source, target, ct).ConfigureAwait(false);
                    return (translated, detected, true);
                }
                catch (Exception ex) when (s.TranslationAllowOnlineFallback && ex is HttpRequestException or InvalidOperationException or JsonException && !ct.IsCancellationRequested)
                {
                    ErrorLogService.Write("Local AI translation (falling back online)", ex);
                }
            }
            if (!s.TranslationAllowOnlineFallback)
                throw new InvalidOperationException("The local translation model is not available and online fallback is off. " + status.Message);
        }
        var (online, onlineDetected) = await TranslateOnlineAsync(text, source, target, ct).ConfigureAwait(false);
        return (online, onlineDetected, false);
    }

    private static async Task<(string? Translated, string? Detected)> TranslateLocallyAsync(string text, string source, string target, CancellationToken ct)
    {
        var s = AppSettings.Instance;
        bool roman = source.StartsWith("roman-", StringComparison.Ordinal) || target.StartsWith("roman-", StringComparison.Ordinal);
        var from = source == "auto" ? "the language it is written in (detect it)" : Describe(source);
        var prompt =
            $"Translate this chat message from {from} into {Describe(target)}. Reply with JSON only: " +
            "{\"language\":\"<ISO 639-1 code of the original>\",\"translation\":\"<the translation>\"}.\n\n" + text;
        var reply = await OllamaClient.GenerateAsync(s.OllamaBaseUrl, roman ? GeneralModel() : s.TranslationOllamaModel, prompt, ct).ConfigureAwait(false);
        var start = reply.IndexOf('{');
        var end = reply.LastIndexOf('}');
        if (start < 0 || end <= start) throw new InvalidOperationException("The local translation model did not answer in the expected form.");
        using var doc = JsonDocument.Parse(reply[start..(end + 1)]);
        var translated = doc.RootElement.TryGetProperty("translation", out var t) ? t.GetString() : null;
        var detected = source != "auto" ? source : doc.RootElement.TryGetProperty("language", out var l) ? l.GetString()?.Trim().ToLowerInvariant() : null;
        return (translated, detected);
    }

    private static async Task<(string? Translated, string? Detected)> TranslateOnlineAsync(string text, string source, string target, CancellationToken ct)
    {
        var from = source == "auto" ? "autodetect" : BaseCode(source);
        var url = string.Format(OnlineTranslatorUrl, Uri.EscapeDataString(text), from, BaseCode(target));
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        var body = await HttpContentSafety.ReadStringAsync(response.Content, 512 * 1024, ct, "online translation").ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(body);
        var translated = doc.RootElement.TryGetProperty("responseData", out var data) && data.TryGetProperty("translatedText", out var t) ? t.GetString() : null;
        if (doc.RootElement.TryGetProperty("responseStatus", out var status) && status.ToString() != "200")
            throw new InvalidOperationException($"The online translator answered {status}: {translated}");
        string? detected = source != "auto" ? source : null;
        if (detected is null && doc.RootElement.TryGetProperty("matches", out var matches) && matches.ValueKind == JsonValueKind.Array)
            detected = matches.EnumerateArray().Select(m => m.TryGetProperty("source", out var src) ? src.GetString() : null)
                .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Split('-')[0].ToLowerInvariant();
        return (translated, detected);
    }

    private static string Describe(string code) => code switch
    {
        "roman-hi" => "Hindi written in Latin letters (romanised Hindi, as typed in chat)",
        "roman-ur" => "Urdu/Punjabi written in Latin letters (romanised, as typed in chat)",
        "roman-gu" => "Gujarati written in Latin letters (romanised, as typed in chat)",
        "roman-sa" => "a romanised South Asian chat mix (Hindi/Urdu in Latin letters)",
        _ => LanguageName(code),
    };

    /// <summary>The ISO code under a "roman-*" code ("roman-sa" reads as Hindi).</summary>
    private static string BaseCode(string code) => code switch
    {
        "roman-sa" => "hi",
        _ when code.StartsWith("roman-", StringComparison.Ordinal) => code["roman-".Length..],
        _ => code,
    };

    private static string GeneralModel()
        => string.IsNullOrWhiteSpace(AppSettings.Instance.OllamaSummaryModel) ? "llama3.2" : AppSettings.Instance.OllamaSummaryModel.Trim();
}
