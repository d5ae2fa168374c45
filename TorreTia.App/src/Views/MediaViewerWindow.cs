/*
 * The constructor builds the whole window in code and wires it with closures that share a few
 * locals. media holds the fetched bytes for Save As, videoFile names the temporary copy that the
 * Closed handler deletes, and closed lets the Loaded handler drop its result if the window shut
 * during the fetch. Fetching starts only on Loaded and goes through the shared HttpClient. The
 * bytes then go either to a temporary file for the MediaElement or are decoded into a bitmap for
 * the Image.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

/// <summary>
/// Shows a linked picture, or plays a linked video with a volume control, inside TorreTia instead
/// of the browser. The media is fetched through the media-preview proxy or Tor path
/// (MircTextFormatter.GetSharedHttpClientAsync); a video plays from a temporary copy that goes
/// when the window closes. Save As stores what was fetched, Copy URL copies the link. A link that
/// fails to load says so and can still be opened in the browser.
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
        // Each button is docked right, so buttons line up right to left in the order they are
        // made: Close, Copy URL, Save As, Open in browser, then Pause and the volume slider for
        // video.
        Button BarButton(string content)
        {
            var button = new Button { Content = content, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0) };
            DockPanel.SetDock(button, Dock.Right);
            bar.Children.Add(button);
            return button;
        }
        var close = BarButton("Close");
        // IsCancel lets Escape close the window as well as a click.
        close.IsCancel = true;
        close.Click += (_, _) => Close();
        BarButton("Copy URL").Click += (_, _) => ClipboardReliability.TrySetText(this, url, "the media URL", "Copy URL");
        var save = BarButton("Save As...");
        // Save As stays disabled until a fetch succeeds, because media is an empty array until
        // then.
        save.IsEnabled = false;
        BarButton("Open in browser").Click += (_, _) =>
        {
            var error = TorManager.OpenUrl(url);
            // OpenUrl returns an exception on failure, and its message is shown. A null result
            // leaves the status text as it was.
            if (error is not null) status.Text = error.Message;
        };
        root.Children.Add(bar);

        // An absolute URL is required here: a relative or malformed one makes the Uri constructor
        // throw before any handler is wired.
        var uri = new Uri(url, UriKind.Absolute);
        byte[] media = [];
        string? videoFile = null;
        save.Click += (_, _) =>
        {
            var dialog = new SaveFileDialog { FileName = Path.GetFileName(uri.LocalPath) };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                File.WriteAllBytes(dialog.FileName, media);
                status.Text = "Saved to " + dialog.FileName;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                status.Text = "Could not save: " + ex.Message;
            }
        };

        // With Manual loading, playback starts only through the Play call in Loaded. Close on
        // unload releases the opened media.
        var player = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, Stretch = Stretch.Uniform };
        // DownOnly shrinks large pictures to fit but never enlarges small ones.
        var image = new Image { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
        if (isVideo)
        {
            // playing starts true because Loaded calls Play right after setting Source. The button
            // text always mirrors this flag.
            var playing = true;
            var toggle = BarButton("Pause");
            toggle.Click += (_, _) =>
            {
                if (playing) player.Pause(); else player.Play();
                playing = !playing;
                toggle.Content = playing ? "Pause" : "Play";
            };
            // The slider's 0 to 1 range is the range of MediaElement.Volume, and it starts at the
            // player's current volume.
            var volume = new Slider { Minimum = 0, Maximum = 1, Value = player.Volume, Width = 100, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), ToolTip = "Volume" };
            volume.ValueChanged += (_, e) => player.Volume = e.NewValue;
            DockPanel.SetDock(volume, Dock.Right);
            bar.Children.Add(volume);
            player.MediaFailed += (_, e) => status.Text = "Could not play this video: " + e.ErrorException?.Message;
            // At the end the video rewinds and pauses, and the flag and button flip to Play, so
            // the next click replays from the start.
            player.MediaEnded += (_, _) => { playing = false; toggle.Content = "Play"; player.Position = TimeSpan.Zero; player.Pause(); };
            root.Children.Add(player);
        }
        else
        {
            root.Children.Add(image);
        }
        // Set by Closed and checked after the download, so a window closed mid-fetch never writes
        // a temporary file that nothing would delete.
        var closed = false;
        Closed += (_, _) =>
        {
            closed = true;
            // The player is closed before the delete so the temporary file is no longer its
            // source. A failed delete is only logged.
            player.Close();
            if (videoFile is null) return;
            try { File.Delete(videoFile); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ErrorLogService.Write("Media viewer temporary file", ex); }
        };
        Loaded += async (_, _) =>
        {
            try
            {
                // Status messages from the fetch are posted through the Dispatcher so they update
                // the TextBlock on the UI thread.
                var client = await MircTextFormatter.GetSharedHttpClientAsync(message => Dispatcher.BeginInvoke(() => status.Text = message));
                media = await client.GetByteArrayAsync(uri);
                if (closed) return;
                if (isVideo)
                {
                    // The name is "TorreTia-" plus 32 hex digits plus the URL's extension, e.g. a
                    // link ending clip.mp4 gives TorreTia-<32 hex>.mp4.
                    videoFile = Path.Combine(Path.GetTempPath(), "TorreTia-" + Guid.NewGuid().ToString("N") + Path.GetExtension(uri.LocalPath));
                    File.WriteAllBytes(videoFile, media);
                    player.Source = new Uri(videoFile);
                    player.Play();
                }
                else
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.StreamSource = new MemoryStream(media);
                    // OnLoad decodes the whole stream during EndInit, so the bitmap is complete
                    // once it is assigned.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    image.Source = bitmap;
                }
                status.Text = url;
                save.IsEnabled = true;
            }
            catch (Exception ex)
            {
                status.Text = (isVideo ? "Could not play this video: " : "Could not load this picture: ") + ex.Message;
            }
        };
        // Added after the buttons so it is the DockPanel's last child and fills the width the
        // buttons leave.
        bar.Children.Add(status);
        Content = root;
    }
}
