/*
 * Compares and folds IRC names under one of three case mappings. Every public method normalizes
 * the mapping name first, so a null or unknown name falls back to rfc1459. Folding lowercases A to
 * Z and, except under ascii, turns [ ] \ into { } |.
 */
namespace TorreTia.Core;

public static class IrcCaseMapping
{
    public const string Rfc1459 = "rfc1459";
    public const string StrictRfc1459 = "strict-rfc1459";
    public const string Ascii = "ascii";

    public static string NormalizeMappingName(string? mapping)
    {
        // Trims and lowercases first, so " ASCII " selects ascii.
        return mapping?.Trim().ToLowerInvariant() switch
        {
            Ascii => Ascii,
            StrictRfc1459 => StrictRfc1459,
            Rfc1459 => Rfc1459,
            _ => Rfc1459
        };
    }

    public static bool AreEqual(string? left, string? right, string? mapping)
    {
        // This also makes two nulls equal.
        if (ReferenceEquals(left, right))
            return true;

        // Folding maps one char to exactly one char, so strings of different lengths can never
        // match.
        if (left is null || right is null || left.Length != right.Length)
            return false;

        var normalizedMapping = NormalizeMappingName(mapping);
        for (var i = 0; i < left.Length; i++)
        {
            if (Fold(left[i], normalizedMapping) != Fold(right[i], normalizedMapping))
                return false;
        }

        return true;
    }

    public static string Fold(string? value, string? mapping)
    {
        // Null becomes an empty string; an empty value is returned unchanged.
        if (string.IsNullOrEmpty(value))
            return value ?? string.Empty;

        var normalizedMapping = NormalizeMappingName(mapping);
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            chars[i] = Fold(chars[i], normalizedMapping);

        return new string(chars);
    }

    private static char Fold(char c, string mapping)
    {
        if (c is >= 'A' and <= 'Z')
            return (char)(c + 32);

        if (mapping == Ascii)
            return c;

        // Only rfc1459 also folds ^ to ~, so "a^" and "a~" match under rfc1459 but not under
        // strict-rfc1459.
        return c switch
        {
            '[' => '{',
            ']' => '}',
            '\\' => '|',
            '^' when mapping == Rfc1459 => '~',
            _ => c
        };
    }
}
