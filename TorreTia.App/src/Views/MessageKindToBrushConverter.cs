/*
 * Picks the foreground brush for a chat line from its message kind. Chat, system and raw lines
 * take brushes from the application's resources, and the other kinds take fixed named brushes.
 * Unknown kinds and values that are not kinds fall back to Gainsboro.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using TorreTia.App.ViewModels;
using System.Windows;

namespace TorreTia.App.Views;

public sealed class MessageKindToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not MessageKind kind)
        {
            return Brushes.Gainsboro;
        }

        // The AppForeground and MutedForeground resources are looked up on each call rather than
        // cached. Each conversion therefore uses whichever resources are loaded at that moment.
        return kind switch
        {
            MessageKind.Chat => (Brush)System.Windows.Application.Current.Resources["AppForeground"],
            MessageKind.Action => Brushes.MediumOrchid,
            MessageKind.Notice => Brushes.LightSkyBlue,
            MessageKind.Join => Brushes.MediumSeaGreen,
            MessageKind.Part => Brushes.IndianRed,
            MessageKind.Quit => Brushes.IndianRed,
            MessageKind.Nick => Brushes.Goldenrod,
            MessageKind.Topic => Brushes.Goldenrod,
            MessageKind.Mode => Brushes.Goldenrod,
            MessageKind.System => (Brush)System.Windows.Application.Current.Resources["MutedForeground"],
            MessageKind.Error => Brushes.OrangeRed,
            MessageKind.Raw => (Brush)System.Windows.Application.Current.Resources["MutedForeground"],
            MessageKind.Translation => Brushes.CadetBlue,
            MessageKind.AliasTracker => Brushes.MediumOrchid,
            _ => Brushes.Gainsboro
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
