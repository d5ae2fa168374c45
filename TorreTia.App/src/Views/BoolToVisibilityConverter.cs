/*
 * Turns a bound bool, int or string into a Visibility for one-way bindings. True, a positive
 * number or a non-empty string counts as visible, and every other value counts as collapsed.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace TorreTia.App.Views;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var result = value switch
        {
            bool flag => flag,
            int number => number > 0,
            string text => !string.IsNullOrEmpty(text),
            _ => false
        };

        // The parameter check ignores case, so "invert" also flips the result. Any other
        // parameter, or none, leaves the result as it is.
        if (string.Equals(parameter as string, "Invert", StringComparison.OrdinalIgnoreCase))
        {
            result = !result;
        }

        return result ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
