using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TorreTia.App.Services;

/// <summary>
/// A compact card under a message that carries a web link: what kind of link it is, the site and
/// the address, with a button to open it. Nothing is fetched from the site.
/// </summary>
public static partial class SmartInlinePreviewService
{
    [GeneratedRegex(@"https?://[^\s<>""]+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlPattern();

    /// <summary>Null when the message has no http(s) link.</summary>
    public static FrameworkElement? CreateForMessage(string? text)
    {
        var match = UrlPattern().Match(text ?? "");
        if (!match.Success || !Uri.TryCreate(match.Value.TrimEnd('.', ',', ')', '!', '?'), UriKind.Absolute, out var uri))
            return null;

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock { Text = Describe(uri), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(new TextBlock
        {
            Text = uri.Host + (uri.AbsolutePath.Length > 1 ? Shorten(uri.AbsolutePath) : ""),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        });
        var open = new Button { Content = "Open", Padding = new Thickness(6, 0, 6, 0) };
        open.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { ErrorLogService.Write("Inline preview open", ex); }
        };
        panel.Children.Add(open);
        var border = new Border { Child = panel, Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(24, 2, 0, 2), CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1) };
        if (Application.Current?.TryFindResource("DividerBrush") is Brush divider) border.BorderBrush = divider;
        return border;
    }

    private static string Describe(Uri uri)
    {
        var host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
        var path = uri.AbsolutePath.ToLowerInvariant();
        if (host is "youtube.com" or "youtu.be" or "m.youtube.com") return "▶ YouTube";
        if (host == "github.com") return "GitHub";
        if (host is "twitter.com" or "x.com") return "Post on X";
        if (host.EndsWith("wikipedia.org", StringComparison.OrdinalIgnoreCase)) return "Wikipedia";
        if (path.EndsWith(".png") || path.EndsWith(".jpg") || path.EndsWith(".jpeg") || path.EndsWith(".gif") || path.EndsWith(".webp")) return "Image";
        if (path.EndsWith(".mp4") || path.EndsWith(".webm")) return "Video";
        return "Link";
    }

    private static string Shorten(string path) => path.Length <= 48 ? path : path[..45] + "…";
}
