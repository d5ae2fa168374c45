/*
 * Chooses WPF brushes for nicknames. GetBrush hashes the lowercased nick onto a fixed palette, so
 * a nick always gets the same palette color. ForRole and ForPrivateMessage read
 * AppSettings.Instance and return one of three things: the theme foreground, the GetBrush color,
 * or a brush parsed from a configured color string. Parsed brushes are frozen and cached by their
 * color string, so repeated lookups of one setting reuse a single brush.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TorreTia.App.Services;

public static class NickColorProvider
{
    private static readonly string[] Palette =
    {
        "#E06C75", "#61AFEF", "#98C379", "#E5C07B", "#C678DD", "#56B6C2",
        "#D19A66", "#528BFF", "#E06C9F", "#7FD8A6", "#F0A868", "#9CDCFE"
    };

    /// <summary>
    /// Built once when the type initializes, so GetBrush hands out the same frozen instances on
    /// every call.
    /// </summary>
    private static readonly Brush[] PaletteBrushes = Palette.Select(CreateBrush).ToArray();
    /// <summary>
    /// Keyed case-insensitively by the color string itself. A string that fails to parse is never
    /// stored, because GetOrAdd adds nothing when its factory throws.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Brush> CustomBrushes = new ConcurrentDictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);

    public static Brush GetBrush(string nick)
    {
        if (string.IsNullOrEmpty(nick)) return Brushes.Gray;

        int hash = 0;
        string lowerNick = nick.ToLowerInvariant();
        for (int i = 0; i < lowerNick.Length; i++)
        {
            char c = lowerNick[i];
            // Wraps on overflow under C#'s default unchecked arithmetic. Example for "ab": 97,
            // then 97*31+98 = 3105.
            hash = hash * 31 + c;
        }

        // Clearing the sign bit keeps the remainder non-negative after overflow. With the twelve
        // palette brushes, 3105 % 12 = 9.
        int index = (hash & 0x7FFFFFFF) % PaletteBrushes.Length;
        return PaletteBrushes[index];
    }

    public static Brush ForRole(string nick, char? prefix, bool isIrcOperator, bool away, bool regular)
    {
        AppSettings settings = AppSettings.Instance;
        if (!settings.UseNickColors || settings.NickColourMode == NicknameColourScheme.None)
            return (Brush)Application.Current.Resources["AppForeground"];
        if (settings.NickColourMode == NicknameColourScheme.Individual)
            return GetBrush(nick);
        // First match wins: IRC operator, then away when NickAwayOverridesRole is set, then prefix
        // & or ~, @, %, +, then regular, then away, with normal as the fallback.
        string value = isIrcOperator
            ? settings.NickColourIrcOper
            : settings.NickAwayOverridesRole && away
                ? settings.NickColourAway
                : prefix is '&' or '~' ? settings.NickColourOwner
                : prefix == '@' ? settings.NickColourChannelOper
                : prefix == '%' ? settings.NickColourHalfOp
                : prefix == '+' ? settings.NickColourVoice
                : regular ? settings.NickColourRegular
                : away ? settings.NickColourAway
                : settings.NickColourNormal;
        try
        {
            return CustomBrushes.GetOrAdd(value, CreateBrush);
        }
        catch (FormatException)
        {
            // A color string that BrushConverter cannot parse falls back to gray and is parsed
            // again on the next call.
            return Brushes.Gray;
        }
    }

    public static Brush ForPrivateMessage(string nick, bool isSelf)
    {
        AppSettings settings = AppSettings.Instance;
        if (!settings.UseNickColors || settings.NickColourMode == NicknameColourScheme.None)
            return (Brush)Application.Current.Resources["AppForeground"];
        if (settings.NickColourMode == NicknameColourScheme.Individual)
            return GetBrush(nick);
        string value = isSelf ? settings.NickColourPmSelf : settings.NickColourPmOther;
        try
        {
            return CustomBrushes.GetOrAdd(value, CreateBrush);
        }
        catch (FormatException)
        {
            return Brushes.Gray;
        }
    }

    private static Brush CreateBrush(string value)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(value)!;
        brush.Freeze();
        return brush;
    }
}
