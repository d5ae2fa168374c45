/*
 * Chooses a nick's brush from three bound values: the nick, a dark-theme flag, and an optional
 * NickEntry with prefix, operator, away and regular status. Outside dark mode, or for a blank
 * nick, it returns AppForeground. Otherwise NickColorProvider.ForRole picks the colour, with
 * missing entry fields read as no prefix and false.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using TorreTia.App.ViewModels;
using System.Windows;

namespace TorreTia.App.Views;

public sealed class NickColorMultiConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var nick = values.Length > 0 && values[0] is string n ? n : null;
        var isDark = values.Length > 1 && values[1] is bool d && d;
        var entry = values.Length > 2 ? values[2] as NickEntry : null;

        if (!isDark || string.IsNullOrWhiteSpace(nick))
        {
            return (Brush)System.Windows.Application.Current.Resources["AppForeground"];
        }

        return Services.NickColorProvider.ForRole(
            nick,
            entry?.PrefixSymbol,
            entry?.IsIrcOperator ?? false,
            entry?.IsAway ?? false,
            entry?.IsRegular ?? false);
    }

    public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
