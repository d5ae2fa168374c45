namespace TorreTia.App.Services;

/// <summary>Converts the mIRC timestamp tokens used in event-message templates
/// (HH, nn, ss, mm, dd, yyyy, ddd, ...) into the .NET date/time format specifiers
/// DateTime.ToString understands. A string with no letters (e.g. just "22:12",
/// no tokens at all) comes through unchanged.</summary>
public static class TimestampFormatConverter
{
    /// <summary>The fallback format, in mIRC token form, used when none is given.</summary>
    public const string DefaultFormat = "HH:nn:ss";

    /// <summary>
    /// Null or empty input yields the converted default, "HH:mm:ss". Non-letters are copied as they
    /// are, so .NET still reads ':' and '/' as the culture's separators. Example: "dd/mm HH:nn:ss"
    /// becomes "dd/MM HH:mm:ss".
    /// </summary>
    public static string ToDotNetFormat(string mircFormat)
    {
        if (string.IsNullOrEmpty(mircFormat)) return ToDotNetFormat(DefaultFormat);

        var result = new System.Text.StringBuilder();
        var i = 0;
        while (i < mircFormat.Length)
        {
            var c = mircFormat[i];
            if (!char.IsLetter(c))
            {
                result.Append(c);
                i++;
                continue;
            }

            // A run of the same letter is one token (e.g. "ddd", "HH", "yyyy").
            var start = i;
            while (i < mircFormat.Length && mircFormat[i] == c) i++;
            var token = mircFormat[start..i];
            result.Append(TranslateToken(token));
        }
        return result.ToString();
    }

    /// <summary>
    /// Hours are checked before lowercasing so h (12-hour) and H (24-hour) keep their meaning.
    /// Every other token matches case-insensitively, so "NN" also becomes "mm".
    /// </summary>
    private static string TranslateToken(string token)
    {
        // Hour tokens (H, HH, h, hh) are the same in .NET - pass them through unchanged.
        if (token[0] is 'H' or 'h') return token;

        return token.ToLowerInvariant() switch
        {
            // mIRC uses n / nn for minutes; .NET uses m / mm, with capital M for months.
            "n"  => "m",
            "nn" => "mm",
            "ss" or "s" => token,
            "tt" or "t" => "tt", // lowercase t can be used as an alternative AM/PM case - normalise to the .NET form instead of dropping it to a raw letter
            // Day tokens map directly; month tokens (m/mm/mmm/mmmm) are capitalised
            // to .NET's convention.
            "dd" or "ddd" or "dddd" or "d" => token.ToLowerInvariant(),
            "m"    => "M",
            "mm"   => "MM",
            "mmm"  => "MMM",
            "mmmm" => "MMMM",
            "yy" or "yyyy" => token.ToLowerInvariant(),
            _ => token, // unknown/literal token - leave it alone rather than mangle it
        };
    }

    /// <summary>Common presets offered in the picker, in mIRC token form.</summary>
    public static readonly TimestampPreset[] Presets =
    [
        new("24-hour - HH:nn:ss", "HH:nn:ss"),
        new("12-hour - h:nn:ss tt", "h:nn:ss tt"),
        new("With day name - ddd HH:nn:ss", "ddd HH:nn:ss"),
        new("With date - dd/mm HH:nn:ss", "dd/mm HH:nn:ss"),
        new("Full date and time - dddd dd mmmm yyyy HH:nn:ss", "dddd dd mmmm yyyy HH:nn:ss"),
    ];
}

/// <summary>
/// ToString returns the label so a list that shows items as text displays it.
/// </summary>
public sealed record TimestampPreset(string Label, string Format)
{
    public override string ToString() => Label;
}
