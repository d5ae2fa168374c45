/*
 * Maps a connection state to a status brush, and the mapping is one-way. Connected gives green,
 * and Connecting and Identifying give Goldenrod. Every other state, and any value that is not a
 * state, gives DimGray.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using TorreTia.Core;
using System.Windows;

namespace TorreTia.App.Views;

public sealed class ConnectionStateToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is ConnectionState state
            ? state switch
            {
                ConnectionState.Connected => Brushes.MediumSeaGreen,
                ConnectionState.Connecting => Brushes.Goldenrod,
                ConnectionState.Identifying => Brushes.Goldenrod,
                _ => Brushes.DimGray
            }
            : Brushes.DimGray;
    }

    /// <summary>
    /// Converting back throws, so this converter works only in one-way bindings.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
