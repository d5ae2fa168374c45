/*
 * Decides whether a user is exempt from a protection category by testing nick, ident, host and
 * account against the pattern lists in a profile's ProtectionExceptions dictionary. FindMatch
 * tries the requested category and then the "*" entry. For each entry, MatchField walks one
 * field's patterns through Matches, which applies that entry's match mode and case setting. The
 * first hit is returned with the category key it came from, and no hit gives null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TorreTia.App.Models;

namespace TorreTia.App.Services;

public static class ProtectionExceptionMatcher
{
    public const string AllCategoriesKey = "*";

    public static ProtectionExceptionMatch? FindMatch(
        ChannelProtectionProfile profile,
        string category,
        string nick,
        string? ident = null,
        string? host = null,
        string? account = null)
    {
        // The specific category is tried before "*", so its patterns win when both would match. If
        // category is itself "*", the same entry is simply tested twice.
        foreach (string candidateCategory in new[] { category, AllCategoriesKey })
        {
            // Lookup follows the dictionary's own key comparer; Import rebuilds it as
            // case-insensitive. A missing or null entry moves on to the next key.
            if (!profile.ProtectionExceptions.TryGetValue(candidateCategory, out var settings) || settings == null)
                continue;

            // Fields are tried in the order Nick, Ident, Host, Account, and ?? stops at the first
            // that matches, so a nick hit hides any later field.
            var match = MatchField("Nick", nick, settings.NickPatterns, settings)
                ?? MatchField("Ident", ident, settings.IdentPatterns, settings)
                ?? MatchField("Host", host, settings.HostPatterns, settings)
                ?? MatchField("Account", account, settings.AccountPatterns, settings);

            if (match is not null)
                return new ProtectionExceptionMatch(match.Value.Type, match.Value.Value, match.Value.Pattern, candidateCategory);
        }

        return null;
    }

    public static bool Matches(string value, string pattern, ProtectionExceptionSettings settings)
    {
        // A blank value or blank pattern never matches in any mode.
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(pattern))
            return false;

        var comparison = settings.CaseSensitive ? System.StringComparison.Ordinal : System.StringComparison.OrdinalIgnoreCase;
        try
        {
            // Wildcard mode escapes the pattern, turns the escaped \* into .* and \? into ., and
            // anchors both ends: "*bot?" becomes ^.*bot.$, which matches "newbot1" but not
            // "newbot". Both regex paths use a 100 ms timeout.
            return settings.MatchMode switch
            {
                IdentityMatchMode.Contains => value.Contains(pattern, comparison),
                IdentityMatchMode.Exact => string.Equals(value, pattern, comparison),
                IdentityMatchMode.Wildcard => Regex.IsMatch(value,
                    "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                    settings.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase,
                    System.TimeSpan.FromMilliseconds(100)),
                IdentityMatchMode.Regex => Regex.IsMatch(value, pattern,
                    settings.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase,
                    System.TimeSpan.FromMilliseconds(100)),
                _ => false
            };
        }
        catch (System.ArgumentException)
        {
            // An invalid regex pattern throws ArgumentException here and counts as no match.
            return false;
        }
        catch (RegexMatchTimeoutException)
        {
            // A match that runs past the timeout also counts as no match instead of failing the
            // caller.
            return false;
        }
    }

    private static (string Type, string Value, string Pattern)? MatchField(
        string field,
        string? value,
        IEnumerable<string> patterns,
        ProtectionExceptionSettings settings)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // Patterns are tested in list order, and the first that matches is reported.
        foreach (string pattern in patterns)
        {
            if (Matches(value, pattern, settings))
                return (field, value, pattern);
        }
        return null;
    }
}
