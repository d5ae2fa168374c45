using System.Windows;
using System.Windows.Media;

namespace TorreTia.App.Views;

/// <summary>Finds parts of a control's template, such as the ScrollViewer inside a list.</summary>
internal static class VisualTreeSearch
{
    /// <summary>Depth-first search of the visual tree below parent for the first T.</summary>
    public static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T found) return found;
            if (FindVisualChild<T>(child) is { } nested) return nested;
        }
        return null;
    }
}
