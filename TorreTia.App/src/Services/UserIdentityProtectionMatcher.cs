/*
 * Tests a user's ident, host, account and real name against the per-field pattern lists in
 * UserIdentityProtectionSettings. FindMatch checks the fields in a fixed order and reports the
 * first field and pattern that hit. Matches applies the configured mode and case rule to one value
 * and pattern.
 */
using System.Text.RegularExpressions;
using TorreTia.App.Models;

namespace TorreTia.App.Services;

/// <summary>
/// Field holds the display label FindMatch passes, such as "Real name".
/// </summary>
public readonly record struct IdentityPatternMatch(
	string Field,
	string Value,
	string Pattern);

public static class UserIdentityProtectionMatcher
{
	/// <summary>
	/// The ?? chain stops at the first hit, so a host match is not reported once the ident has
	/// matched.
	/// </summary>
	public static IdentityPatternMatch? FindMatch(
		string? ident,
		string? host,
		string? account,
		string? realName,
		UserIdentityProtectionSettings settings)
		=> MatchField("Ident", ident, settings.IdentPatterns, settings)
			?? MatchField("Host", host, settings.HostPatterns, settings)
			?? MatchField("Account", account, settings.AccountPatterns, settings)
			?? MatchField("Real name", realName, settings.RealNamePatterns, settings);

	public static bool Matches(
		string? value,
		string? pattern,
		UserIdentityProtectionSettings settings)
	{
		// Blank patterns never match, even in Contains mode, where an empty pattern would match
		// everything.
		if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(pattern))
		{
			return false;
		}

		var comparison = settings.CaseSensitive
			? StringComparison.Ordinal
			: StringComparison.OrdinalIgnoreCase;

		try
		{
			// Wildcard mode escapes the pattern, then restores only * and ?, so "bot*?" becomes
			// ^bot.*.$ and matches "bot1" but not "bot".
			return settings.MatchMode switch
			{
				IdentityMatchMode.Contains => value.Contains(pattern, comparison),
				IdentityMatchMode.Exact => string.Equals(value, pattern, comparison),
				IdentityMatchMode.Wildcard => Regex.IsMatch(
					value,
					"^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$",
					settings.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase,
					TimeSpan.FromMilliseconds(100)),
				IdentityMatchMode.Regex => Regex.IsMatch(
					value,
					pattern,
					settings.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase,
					TimeSpan.FromMilliseconds(100)),
				_ => false
			};
		}
		catch (ArgumentException)
		{
			// An invalid user-written regex is treated as no match instead of aborting the check.
			return false;
		}
		catch (RegexMatchTimeoutException)
		{
			// A match running past 100 ms also counts as no match.
			return false;
		}
	}

	private static IdentityPatternMatch? MatchField(
		string field,
		string? value,
		IEnumerable<string> patterns,
		UserIdentityProtectionSettings settings)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return null;
		}

		foreach (var pattern in patterns)
		{
			if (Matches(value, pattern, settings))
			{
				return new IdentityPatternMatch(field, value, pattern);
			}
		}

		return null;
	}
}
