/*
 * Tests text against a protection pattern after putting both into the same normalized form.
 * NormalizeText and NormalizePattern apply the same steps as chosen by PhraseProtectionSettings:
 * digit folding, dropping non-alphanumeric characters and lowercasing. Matches then compares the
 * two by containment, equality, wildcard or regular expression.
 */
using System.Text;
using System.Text.RegularExpressions;
using TorreTia.App.Models;

namespace TorreTia.App.Services;

public static class PhraseProtectionMatcher
{
    /// <summary>
    /// Folding runs before the punctuation test, so a folded digit is kept as a letter. With all
    /// options on and case-insensitive, "H3ll0, W0rld!" becomes "helloworld".
    /// </summary>
    public static string NormalizeText(string value, bool stripPunctuation, bool foldCommonSubstitutions, bool caseSensitive)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            var normalized = foldCommonSubstitutions ? FoldSubstitution(ch) : ch;
            if (stripPunctuation && !char.IsLetterOrDigit(normalized)) continue;
            sb.Append(caseSensitive ? normalized : char.ToLowerInvariant(normalized));
        }

        return sb.ToString();
    }

    public static bool Matches(string text, string pattern, PhraseProtectionSettings settings)
    {
        // Regex mode applies the raw pattern to the normalized text, while the other modes
        // normalize the pattern too. Wildcard turns escaped * and ? into .* and . between anchors,
        // so "b4d*" with folding becomes "^bad.*$".
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        var normalizedText = NormalizeText(text, settings.NormalizePunctuation, settings.FoldCommonSubstitutions, settings.CaseSensitive);
        var comparison = settings.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // An invalid pattern, or a match running past the 100 ms limit, counts as no match instead
        // of throwing.
        try
        {
            return settings.MatchMode switch
            {
                NicknameMatchMode.Contains => normalizedText.Contains(NormalizePattern(pattern, settings), comparison),
                NicknameMatchMode.Exact => string.Equals(normalizedText, NormalizePattern(pattern, settings), comparison),
                NicknameMatchMode.Wildcard => Regex.IsMatch(
                    normalizedText,
                    "^" + Regex.Escape(NormalizePattern(pattern, settings)).Replace("\\*", ".*", StringComparison.Ordinal).Replace("\\?", ".", StringComparison.Ordinal) + "$",
                    settings.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase,
                    TimeSpan.FromMilliseconds(100)),
                NicknameMatchMode.Regex => Regex.IsMatch(
                    normalizedText,
                    pattern,
                    settings.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase,
                    TimeSpan.FromMilliseconds(100)),
                _ => false
            };
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// When neither option is on, only case folding applies. Otherwise * and ? are kept in Wildcard
    /// mode, because the punctuation step would drop them.
    /// </summary>
    private static string NormalizePattern(string pattern, PhraseProtectionSettings settings)
    {
        if (!settings.NormalizePunctuation && !settings.FoldCommonSubstitutions)
            return settings.CaseSensitive ? pattern : pattern.ToLowerInvariant();
        var sb = new StringBuilder(pattern.Length);
        foreach (var ch in pattern)
        {
            if (settings.MatchMode == NicknameMatchMode.Wildcard && (ch == '*' || ch == '?'))
            {
                sb.Append(ch);
                continue;
            }
            var normalized = settings.FoldCommonSubstitutions ? FoldSubstitution(ch) : ch;
            if (settings.NormalizePunctuation && !char.IsLetterOrDigit(normalized)) continue;
            sb.Append(settings.CaseSensitive ? normalized : char.ToLowerInvariant(normalized));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Maps eight digits to lowercase letters, and every other character, including 2 and 6, passes
    /// through unchanged. So with case sensitivity on, "H3LLO" folds to "HeLLO".
    /// </summary>
    private static char FoldSubstitution(char c) => c switch
    {
        '0' => 'o',
        '1' => 'i',
        '3' => 'e',
        '4' => 'a',
        '5' => 's',
        '7' => 't',
        '8' => 'b',
        '9' => 'g',
        _ => c
    };
}
