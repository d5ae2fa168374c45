/*
 * A WPF converter that multiplies a size given in the binding parameter by the ratio of the bound
 * font size to 12, with the ratio clamped. It returns a Thickness, a pixel GridLength or a plain
 * double, depending on the target type.
 */
using System.Globalization;
using WpfThickness = System.Windows.Thickness;
using WpfGridLength = System.Windows.GridLength;
using WpfGridUnitType = System.Windows.GridUnitType;

namespace TorreTia.App.Services;

/// <summary>
/// Scales a fixed XAML metric by the active chat font size. Parameter syntax:
/// "14" scales one value, "0,0,0,1" scales a four or two/one segment Thickness.
/// A 12 pt chat font is the identity case.
/// </summary>
public sealed class UiMetricConverter : System.Windows.Data.IValueConverter
{
    private const double BaselineFontSize = 12;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A value that is not a double, or not finite, falls back to 12, which gives a scale of 1.
        double fontSize = value is double raw && double.IsFinite(raw) ? raw : BaselineFontSize;
        // Example: font 18 gives 1.5, font 6 gives 0.5 raised to 0.83, and font 40 is capped at
        // 2.5.
        double scale = Math.Clamp(fontSize / BaselineFontSize, 0.83, 2.5);
        string parameterText = parameter?.ToString()?.Trim() ?? "";

        if (targetType == typeof(WpfThickness))
        {
            string[] pieces = parameterText.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // Three pieces, or any piece that is not a number, falls through to a zero Thickness.
            // Invariant culture makes "0.5" parse in any locale.
            if (pieces.Length is 1 or 2 or 4 && pieces.All(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
            {
                double[] values = pieces.Select(p => double.Parse(p, CultureInfo.InvariantCulture) * scale).ToArray();
                // Two values map to left/right and then top/bottom. At scale 1.5, "0,0,0,1" gives
                // a bottom of 1.5.
                return pieces.Length switch
                {
                    1 => new WpfThickness(values[0]),
                    2 => new WpfThickness(values[0], values[1], values[0], values[1]),
                    _ => new WpfThickness(values[0], values[1], values[2], values[3]),
                };
            }

            return new WpfThickness(0);
        }

        // An empty or unparsable parameter gives 0 after scaling.
        if (!double.TryParse(parameterText, NumberStyles.Float, CultureInfo.InvariantCulture, out double baseValue))
            baseValue = 0;
        double scaled = baseValue * scale;
        if (targetType == typeof(WpfGridLength))
            return new WpfGridLength(scaled, WpfGridUnitType.Pixel);
        return scaled;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
