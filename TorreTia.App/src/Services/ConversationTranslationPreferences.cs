/*
 * Reads and writes per-conversation translation source choices in a caller-owned dictionary keyed
 * by "network|conversation". Lookups scan the keys and compare them ignoring case, so they work
 * whatever comparer the dictionary uses. Set and Move remove any case variant of a key before
 * storing, which keeps one entry per conversation. "auto" is the default and these methods do not
 * store it: setting it, or a blank, deletes the entry instead.
 */
using System.Collections.Generic;

namespace TorreTia.App.Services;

public static class ConversationTranslationPreferences
{
    /// <summary>
    /// Both parts are trimmed and null becomes empty. For example, (" net ", "#chan") gives
    /// "net|#chan".
    /// </summary>
    public static string BuildKey(string network, string conversation)
        => (network ?? string.Empty).Trim() + "|" + (conversation ?? string.Empty).Trim();

    public static string Get(IReadOnlyDictionary<string, string>? preferences, string network, string conversation)
    {
        if (preferences is null)
            return "auto";

        var key = BuildKey(network, conversation);
        // A linear scan is used instead of TryGetValue so that a differently cased key still
        // matches. A blank stored value reads as "auto".
        foreach (var pair in preferences)
        {
            if (!string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                continue;

            return string.IsNullOrWhiteSpace(pair.Value) ? "auto" : pair.Value;
        }

        return "auto";
    }

    public static void Set(IDictionary<string, string> preferences, string network, string conversation, string source)
    {
        ArgumentNullException.ThrowIfNull(preferences);

        var key = BuildKey(network, conversation);
        var existing = preferences.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
            preferences.Remove(existing);

        if (!string.IsNullOrWhiteSpace(source) && !string.Equals(source, "auto", StringComparison.OrdinalIgnoreCase))
            preferences[key] = source.Trim();
    }

    /// <summary>
    /// Gu/Hi/Ur/Pa were removed as sources. If an old installation still had one
    /// pinned, opening it should use the matching Roman source instead.
    /// </summary>
    public static bool MigrateLegacySouthAsianNativeCodesToRoman(IDictionary<string, string> preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        var changed = false;
        // The keys are copied first because the loop assigns into the dictionary.
        foreach (var key in preferences.Keys.ToList())
        {
            var source = preferences[key]?.Trim();
            // The match ignores case, so "HI" becomes "roman-hi". Values outside these four codes
            // are left alone.
            string? replacement = source?.ToLowerInvariant() switch
            {
                "gu" => "roman-gu",
                "hi" => "roman-hi",
                "ur" => "roman-ur",
                "pa" => "roman-ur",
                _ => null
            };
            if (replacement is null || string.Equals(source, replacement, StringComparison.OrdinalIgnoreCase))
                continue;
            preferences[key] = replacement;
            changed = true;
        }
        return changed;
    }

    public static bool Move(IDictionary<string, string> preferences, string network, string oldConversation, string newConversation)
    {
        ArgumentNullException.ThrowIfNull(preferences);

        var oldKey = BuildKey(network, oldConversation);
        var newKey = BuildKey(network, newConversation);
        // A rename that differs only by case does nothing.
        if (string.Equals(oldKey, newKey, StringComparison.OrdinalIgnoreCase))
            return false;

        var oldExisting = preferences.Keys.FirstOrDefault(k => string.Equals(k, oldKey, StringComparison.OrdinalIgnoreCase));
        if (oldExisting is null)
            return false;

        var value = preferences[oldExisting];
        var newExisting = preferences.Keys.FirstOrDefault(k => string.Equals(k, newKey, StringComparison.OrdinalIgnoreCase));
        // From here the method returns true even when nothing is copied. An existing preference at
        // the new key wins, and an "auto" or blank value is simply dropped.
        preferences.Remove(oldExisting);

        if (newExisting is null && !string.IsNullOrWhiteSpace(value) && !string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase))
            preferences[newKey] = value;

        return true;
    }
}
