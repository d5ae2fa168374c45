/*
 * Decides whether a nickname matches a protection pattern under NicknameProtectionSettings. Nick
 * and pattern go through the same per-character pipeline: optional folding of digit look-alikes to
 * letters, optional removal of anything that is not a letter or digit, and lowercasing unless
 * matching is case-sensitive. Matches then compares them by contains, exact, wildcard or regex.
 * Any malformed or timed-out expression yields false instead of throwing.
 */
using System;
using System.Text.RegularExpressions;
using TorreTia.App.Models;

namespace TorreTia.App.Services;

public static class NicknameProtectionMatcher
{
    public static string NormalizeNickname(string? value, bool stripPunctuation, bool foldCommonSubstitutions, bool caseSensitive)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var result = new System.Text.StringBuilder(value.Length);
        foreach (char character in value)
        {
            // Folding happens before the letter-or-digit test and lowercasing. Example with both
            // options on and case-insensitive: "N1ck_0" becomes "nicko".
            char folded = foldCommonSubstitutions ? FoldSubstitution(character) : character;
            if (stripPunctuation && !char.IsLetterOrDigit(folded))
                continue;
            result.Append(caseSensitive ? folded : char.ToLowerInvariant(folded));
        }
        return result.ToString();
    }

    public static bool Matches(string nick, string pattern, NicknameProtectionSettings settings)
    {
        // Blank patterns never match, so an empty rule cannot catch every nick.
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        string normalizedNick = NormalizeNickname(nick, settings.NormalizePunctuation, settings.FoldCommonSubstitutions, settings.CaseSensitive);
        var comparison = settings.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        try
        {
            // The regex pattern is used as typed, not normalized. It must therefore match the
            // already folded and stripped nick, and the 100 ms timeout bounds slow patterns.
            if (settings.MatchMode == NicknameMatchMode.Regex)
            {
                return Regex.IsMatch(
                    normalizedNick,
                    pattern,
                    settings.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase,
                    TimeSpan.FromMilliseconds(100));
            }

            string normalizedPattern = NormalizePattern(pattern, settings);
            return settings.MatchMode switch
            {
                NicknameMatchMode.Contains => normalizedNick.Contains(normalizedPattern, comparison),
                NicknameMatchMode.Exact => string.Equals(normalizedNick, normalizedPattern, comparison),
                NicknameMatchMode.Wildcard => Regex.IsMatch(
                    normalizedNick,
                    "^" + Regex.Escape(normalizedPattern).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                    settings.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase),
                _ => false,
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

    private static string NormalizePattern(string pattern, NicknameProtectionSettings settings)
    {
        // With neither option set only case is normalized, so * and ? pass through untouched.
        if (!settings.NormalizePunctuation && !settings.FoldCommonSubstitutions)
            return settings.CaseSensitive ? pattern : pattern.ToLowerInvariant();
        var result = new System.Text.StringBuilder(pattern.Length);
        foreach (char original in pattern)
        {
            // Keeps the wildcard characters that punctuation stripping would otherwise drop, so
            // Wildcard mode still has them to expand.
            if (settings.MatchMode == NicknameMatchMode.Wildcard && original is '*' or '?')
            {
                result.Append(original);
                continue;
            }
            char character = settings.FoldCommonSubstitutions ? FoldSubstitution(original) : original;
            if (!settings.NormalizePunctuation || char.IsLetterOrDigit(character))
                result.Append(settings.CaseSensitive ? character : char.ToLowerInvariant(character));
        }
        return result.ToString();
    }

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
        _ => c,
    };
}
