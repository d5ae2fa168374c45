using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

/// <summary>
/// Shows a linked picture, or plays a linked video, inside TorreTia instead of the browser. A
/// link that fails to load says so and can still be opened in the browser.
/// </summary>
public sealed class MediaViewerWindow : Window
{
    public MediaViewerWindow(string url, bool isVideo)
    {
        Title = url;
        Width = 900;
        Height = 640;
        MinWidth = 320;
        MinHeight = 240;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "AppBackground");
        SetResourceReference(ForegroundProperty, "AppForeground");

        var root = new DockPanel { Margin = new Thickness(8) };
        var bar = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(bar, Dock.Bottom);
        var status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Text = url };
        var browser = new Button { Content = "Open in browser", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0) };
        browser.Click += (_, _) =>
        {
            var error = TorManager.OpenUrl(url);
            if (error is not null) status.Text = error.Message;
        };
        DockPanel.SetDock(browser, Dock.Right);
        bar.Children.Add(browser);
        root.Children.Add(bar);

        var uri = new Uri(url, UriKind.Absolute);
        if (isVideo)
        {
            var player = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, Stretch = Stretch.Uniform, Source = uri };
            var playing = true;
            var toggle = new Button { Content = "Pause", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0) };
            toggle.Click += (_, _) =>
            {
                if (playing) player.Pause(); else player.Play();
                playing = !playing;
                toggle.Content = playing ? "Pause" : "Play";
            };
            player.MediaFailed += (_, e) => status.Text = "Could not play this video: " + e.ErrorException?.Message;
            player.MediaEnded += (_, _) => { playing = false; toggle.Content = "Play"; player.Position = TimeSpan.Zero; player.Pause(); };
            DockPanel.SetDock(toggle, Dock.Right);
            bar.Children.Add(toggle);
            root.Children.Add(player);
            Loaded += (_, _) => player.Play();
            Closed += (_, _) => player.Close();
        }
        else
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = uri;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.DownloadFailed += (_, e) => status.Text = "Could not load this picture: " + e.ErrorException?.Message;
            root.Children.Add(new Image { Source = bitmap, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly });
        }
        bar.Children.Add(status);
        Content = root;
    }
}
