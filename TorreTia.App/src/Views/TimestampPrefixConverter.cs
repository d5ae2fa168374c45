/*
 * Builds a message line's timestamp prefix: the timestamp plus a space when the bound flag is
 * true. It returns empty text when the flag is false, or when either value is missing or of the
 * wrong type.
 */
using System.Globalization;
using System.Windows.Data;

namespace TorreTia.App.Views;

public sealed class TimestampPrefixConverter : System.Windows.Data.IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 2 ||
            values[0] is not string timestamp ||
            values[1] is not bool includeTimestamp)
        {
            return "";
        }

        return includeTimestamp ? timestamp + " " : "";
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
