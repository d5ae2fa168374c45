using System.Windows;
using System.Windows.Controls;

namespace TorreTia.App.Views;

/// <summary>
/// An empty titled user-list window. Its only caller (the "Users On Channel" menu) creates it,
/// parents it to the WatchChannelModeWindow that does the listing, and never shows it.
/// </summary>
public sealed class SmartUserListWindow : Window
{
    public SmartUserListWindow(string title)
    {
        Title = title;
        Width = 480;
        Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "PanelBackground");
        SetResourceReference(ForegroundProperty, "AppForeground");
        Content = new ListBox { Margin = new Thickness(12) };
    }
}
