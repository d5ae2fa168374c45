using System.Windows;

namespace TorreTia.App.Views;

/// <summary>The themed message box under the name some callers use; see <see cref="Themed.ThemedMessageBox"/>.</summary>
public static class DarkMessageBox
{
    public static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        => Themed.ThemedMessageBox.Show(owner, text, caption, button, icon);
}

/// <summary>The themed yes/no question under the name some callers use; see <see cref="Themed.ThemedMessageBox"/>.</summary>
public static class CustomMessageBox
{
    public static bool ShowConfirmation(string text, string caption)
        => Themed.ThemedMessageBox.ShowConfirmation(text, caption);
}
