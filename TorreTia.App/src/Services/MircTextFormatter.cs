/*
 * Renders IRC text with control codes for bold, italic, underline, reset and colour into WPF
 * inlines, turns URLs into hyperlinks with optional image hover previews, and turns a FlowDocument
 * back into control-coded text. AppendFormatted walks the text keeping a running style and hands
 * each styled segment to AppendWithLinks, which splits out URLs and passes the plain text on to
 * AppendEmojiAware and MakeRun. Colour numbers index a 16-entry palette and may be shifted toward
 * readable contrast according to the readability setting. Image previews share one cached
 * HttpClient whose proxy follows the media-preview settings. BuildRawString reverses the path,
 * writing toggles and colour codes only when the tracked state changes.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorreTia.App.Services;

public static class MircTextFormatter
{
    /// <summary>
    /// Byte cap for a hover-preview download, 10 × 1024 × 1024 = 10,485,760 bytes. It is checked
    /// against Content-Length first and again while streaming.
    /// </summary>
    private const long MaxHoverPreviewBytes = 10 * 1024 * 1024;
    private const char Bold = '\u0002';
    private const char Color = '\u0003';
    private const char Italic = '\u001D';
    private const char Underline = '\u001F';
    private const char Reset = '\u000F';
    private const char Reverse = '\u0016';

    /// <summary>
    /// Colour codes index this table from 0 to 15. ParseColorCode accepts two digits, up to 99, and
    /// any index outside the table yields no brush.
    /// </summary>
    private static readonly string[] MircPalette =
    [
        "#FFFFFF", "#000000", "#00007F", "#009300", "#FF0000", "#7F0000", "#9C009C", "#FC7F00",
        "#FFFF00", "#00FC00", "#009393", "#00FFFF", "#0000FC", "#FF00FF", "#7F7F7F", "#D2D2D2"
    ];

    /// <summary>
    /// Matches run up to the next whitespace, so trailing punctuation such as ")." becomes part of
    /// the match and is trimmed later by NormalizeMediaUrl.
    /// </summary>
    private static readonly Regex UrlPattern = new(@"(https?://[^\s]+|www\.[^\s]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Anchored at the end of the string, with an optional query, so "a.png?x=1" matches but
    /// "a.png/page" does not.
    /// </summary>
    private static readonly Regex ImageUrlPattern = new(@"\.(?:png|jpe?g|gif|webp|bmp)(?:\?\S*)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex VideoUrlPattern = new(@"\.(?:mp4|webm|mov|avi|mkv)(?:\?\S*)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// One client is shared by previews and GetSharedHttpClientAsync. The two cached fields record
    /// the proxy mode and address it was built for, so it is reused until the settings change.
    /// </summary>
    private static HttpClient? _mediaHttpClient;
    private static string _cachedProxyMode = "None";
    private static string _cachedProxyAddress = "";

    /// <summary>
    /// Counts only the six control characters themselves. The digits and comma that follow a colour
    /// code are not counted.
    /// </summary>
    public static int CountAttributeCodes(string text) =>
        text.Count(c => c is Bold or Color or Reset or Reverse or Italic or Underline);

    /// <summary>
    /// Picks the client for the current proxy mode. Built-in Tor starts Tor first if it is not
    /// ready, and uses the local SOCKS port. Custom mode is used only with a non-blank address; a
    /// blank address falls through to a direct client. A cached client is returned when its
    /// recorded mode and address match, otherwise RebuildClient replaces it.
    /// </summary>
    private static async Task<HttpClient> GetMediaHttpClientAsync(Action<string>? status = null)
    {
        var settings = AppSettings.Instance;

        if (settings.MediaPreviewProxyMode == "BuiltInTor")
        {
            if (!TorManager.IsReady)
                await TorManager.EnsureRunningAsync(status ?? (_ => { }));

            string proxyAddress = $"127.0.0.1:{AppSettings.BuiltInTorSocksPort}";
            if (_mediaHttpClient is not null && _cachedProxyMode == "BuiltInTor" && _cachedProxyAddress == proxyAddress)
                return _mediaHttpClient;

            return RebuildClient("BuiltInTor", proxyAddress);
        }

        if (settings.MediaPreviewProxyMode == "Custom" && !string.IsNullOrWhiteSpace(settings.MediaPreviewProxyAddress))
        {
            if (_mediaHttpClient is not null && _cachedProxyMode == "Custom" && _cachedProxyAddress == settings.MediaPreviewProxyAddress)
                return _mediaHttpClient;

            return RebuildClient("Custom", settings.MediaPreviewProxyAddress);
        }

        // The direct path records an empty address, so only the mode needs comparing here.
        if (_mediaHttpClient is not null && _cachedProxyMode == "None")
            return _mediaHttpClient;

        return RebuildClient("None", "");
    }

    /// <summary>
    /// Builds a new client and stores it, together with its mode and address, in the shared cache
    /// fields that GetMediaHttpClientAsync compares against.
    /// </summary>
    private static HttpClient RebuildClient(string mode, string proxyAddress)
    {
        var handler = new HttpClientHandler();

        if (mode != "None" && !string.IsNullOrWhiteSpace(proxyAddress))
        {
            try
            {
                string uri = proxyAddress.Contains("://") ? proxyAddress : "socks5://" + proxyAddress;
                handler.Proxy = new System.Net.WebProxy(new Uri(uri));
                handler.UseProxy = true;
            }
            catch (UriFormatException ex)
            {
                // A malformed proxy address throws instead of leaving the handler without a proxy,
                // so previews are not fetched over a direct connection when a proxy was
                // configured. The handler is disposed because no client takes ownership of it.
                handler.Dispose();
                throw new InvalidOperationException(
                    "Invalid media-preview proxy address; refusing a direct connection.", ex);
            }
        }

        _mediaHttpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        _mediaHttpClient.DefaultRequestHeaders.UserAgent.ParseAdd("TorreTia/0.9");
        _cachedProxyMode = mode;
        _cachedProxyAddress = proxyAddress;
        return _mediaHttpClient;
    }

    public static Task<HttpClient> GetSharedHttpClientAsync(Action<string>? status = null) =>
        GetMediaHttpClientAsync(status);

    public static string NormalizeMediaUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return string.Empty;
        return url.Trim().TrimEnd('.', ',', ';', ':', '!', ')', ']', '}');
    }

    public static bool IsImageUrl(string url)
    {
        string value = NormalizeMediaUrl(url);
        if (ImageUrlPattern.IsMatch(value))
            return true;

        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri))
            return false;

        // Decoding lets an encoded path such as "/a%2Epng" still count as an image.
        if (Regex.IsMatch(Uri.UnescapeDataString(uri.AbsolutePath), @"\.(?:png|jpe?g|gif|webp|bmp)$", RegexOptions.IgnoreCase))
            return true;

        return Regex.IsMatch(uri.Query, @"(?:[?&](?:format|fm|ext|type)=)(?:png|jpe?g|gif|webp|bmp)(?:&|$)", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Checks the end of the raw string, with an optional query, and then the decoded path. Unlike
    /// IsImageUrl, it has no query-parameter check.
    /// </summary>
    public static bool IsVideoUrl(string url)
    {
        string value = NormalizeMediaUrl(url);
        if (VideoUrlPattern.IsMatch(value))
            return true;

        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri))
            return false;

        return Regex.IsMatch(Uri.UnescapeDataString(uri.AbsolutePath), @"\.(?:mp4|webm|mov|avi|mkv)$", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Keeps the current style in locals and accumulates plain characters in a buffer. Every
    /// control code first flushes the buffer, so text already collected keeps the style that was
    /// active before the code.
    /// </summary>
    public static void AppendFormatted(InlineCollection target, string text, Brush defaultForeground)
    {
        bool bold = false;
        bool italic = false;
        bool underline = false;
        Brush? foreground = null;
        Brush? background = null;
        var buffer = new StringBuilder();

        // An empty buffer is skipped so that back-to-back control codes do not produce empty runs.
        void FlushBuffer()
        {
            if (buffer.Length == 0) return;
            AppendWithLinks(target, buffer.ToString(), bold, italic, underline, foreground ?? defaultForeground, background);
            buffer.Clear();
        }

        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            switch (c)
            {
                case Bold:
                    FlushBuffer();
                    bold = !bold;
                    i++;
                    break;
                case Italic:
                    FlushBuffer();
                    italic = !italic;
                    i++;
                    break;
                case Underline:
                    FlushBuffer();
                    underline = !underline;
                    i++;
                    break;
                case Reverse:
                    FlushBuffer();
                    i++;
                    break;
                // Reset clears both colours as well as the toggles, so later text falls back to
                // defaultForeground with no background.
                case Reset:
                    FlushBuffer();
                    bold = italic = underline = false;
                    foreground = null;
                    background = null;
                    i++;
                    break;
                case Color:
                    FlushBuffer();
                    i++;
                    // The index points just past the colour character. The consumed count tells
                    // how many digit and comma characters belong to the code, so they are not
                    // shown as text.
                    var (fg, bg, hasBg, consumed) = ParseColorCode(text, i);
                    // A bare colour character with no digits ends colouring, the same as Reset
                    // does for colours only.
                    if (consumed == 0)
                    {
                        foreground = null;
                        background = null;
                    }
                    else if (AppSettings.Instance.IrcColorReadability == IrcColorReadabilityMode.IgnoreColors)
                    {
                        foreground = null;
                        background = null;
                    }
                    else
                    {
                        if (hasBg) background = bg;
                        var effectiveBackground = background ?? GetDefaultMessageBackground();
                        foreground = AdjustIrcForegroundForReadability(fg, effectiveBackground, defaultForeground);
                    }
                    i += consumed;
                    break;
                default:
                    buffer.Append(c);
                    i++;
                    break;
            }
        }

        // Emits any text that remains after the last control code.
        FlushBuffer();
    }

    public static string StripFormatting(string text)
    {
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c is Bold or Reset or Reverse or Italic or Underline)
                continue;
            if (c == Color)
            {
                // The loop's own i++ steps past the colour character, and consumed covers the
                // digits, so the next iteration starts at the first text character.
                int consumed = ParseColorCode(text, i + 1).Consumed;
                i += consumed;
                continue;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads up to two foreground digits, then an optional comma and up to two background digits.
    /// "12,05x" consumes 5 characters, "123" consumes 2 and leaves "3" as text, and "4," consumes
    /// only 1 because a comma without digits is left as text. Consumed is 0 when no digits follow,
    /// either directly or after a leading comma.
    /// </summary>
    private static (Brush? Foreground, Brush? Background, bool HasBackground, int Consumed) ParseColorCode(string text, int start)
    {
        int i = start;
        int fgStart = i;
        while (i < text.Length && IsAsciiDigit(text[i]) && i - fgStart < 2) i++;
        if (i == fgStart)
        {
            // With no foreground digits, a comma followed by digits still sets the background, so
            // ",5" returns a null foreground, a background, and 2 consumed characters.
            if (i < text.Length && text[i] == ',')
            {
                int bgStart = i + 1;
                int j = bgStart;
                while (j < text.Length && IsAsciiDigit(text[j]) && j - bgStart < 2) j++;
                if (j > bgStart)
                {
                    int bgIdx = ParseAsciiColorNumber(text, bgStart, j);
                    Brush? bgToOnly = bgIdx >= 0 && bgIdx < MircPalette.Length ? (SolidColorBrush)new BrushConverter().ConvertFromString(MircPalette[bgIdx])! : null;
                    return (null, bgToOnly, true, j - start);
                }
            }
            return (null, null, false, 0);
        }

        int fgIdx = ParseAsciiColorNumber(text, fgStart, i);
        int consumed = i - start;
        bool hasBg = false;
        Brush? bg = null;

        if (i < text.Length && text[i] == ',')
        {
            int bgStart = i + 1;
            int j = bgStart;
            while (j < text.Length && IsAsciiDigit(text[j]) && j - bgStart < 2) j++;
            if (j > bgStart)
            {
                consumed = j - start;
                hasBg = true;
                int bgIdx = ParseAsciiColorNumber(text, bgStart, j);
                bg = bgIdx >= 0 && bgIdx < MircPalette.Length ? (SolidColorBrush)new BrushConverter().ConvertFromString(MircPalette[bgIdx])! : null;
            }
        }

        var fg = fgIdx >= 0 && fgIdx < MircPalette.Length ? (SolidColorBrush)new BrushConverter().ConvertFromString(MircPalette[fgIdx])! : null;
        return (fg, bg, hasBg, consumed);
    }

    private static bool IsAsciiDigit(char c) => c >= '0' && c <= '9';

    /// <summary>
    /// Callers pass at most two digits, so the result stays within 0 to 99.
    /// </summary>
    private static int ParseAsciiColorNumber(string text, int start, int end)
    {
        int value = 0;
        for (int i = start; i < end; i++)
            value = value * 10 + (text[i] - '0');
        return value;
    }

    /// <summary>
    /// Looks up the theme brushes in order of preference and falls back to black when none is a
    /// SolidColorBrush or when there is no running Application.
    /// </summary>
    private static Brush GetDefaultMessageBackground()
    {
        if (Application.Current?.Resources["ChatBackground"] is SolidColorBrush chat)
            return chat;
        if (Application.Current?.Resources["AppBackground"] is SolidColorBrush app)
            return app;
        if (Application.Current?.Resources["PanelBackground"] is SolidColorBrush panel)
            return panel;
        return Brushes.Black;
    }

    /// <summary>
    /// Returns the requested colour when its contrast against the background reaches 4.5, or 7.0 in
    /// high-contrast mode. Otherwise it blends the colour toward white or black, whichever
    /// contrasts more with the background, in 5% steps, and returns the first blend that passes.
    /// </summary>
    private static Brush AdjustIrcForegroundForReadability(Brush requested, Brush background, Brush defaultForeground)
    {
        if (requested is not SolidColorBrush requestedBrush)
            return defaultForeground;

        var mode = AppSettings.Instance.IrcColorReadability;
        if (mode == IrcColorReadabilityMode.AsSent)
            return requested;
        if (mode == IrcColorReadabilityMode.IgnoreColors)
            return defaultForeground;

        if (background is not SolidColorBrush backgroundBrush)
            backgroundBrush = GetDefaultMessageBackground() as SolidColorBrush;
        if (backgroundBrush is null)
            return requested;

        double required = mode == IrcColorReadabilityMode.HighContrast ? 7.0 : 4.5;
        var originalColor = requestedBrush.Color;
        if (ContrastRatio(originalColor, backgroundBrush.Color) >= required)
            return requested;

        var lightVariant = System.Windows.Media.Colors.White;
        var darkVariant = System.Windows.Media.Colors.Black;
        var target = ContrastRatio(lightVariant, backgroundBrush.Color) >= ContrastRatio(darkVariant, backgroundBrush.Color)
            ? lightVariant
            : darkVariant;

        for (int step = 1; step <= 20; step++)
        {
            double amount = step / 20.0;
            var adjusted = Mix(originalColor, target, amount);
            if (ContrastRatio(adjusted, backgroundBrush.Color) >= required)
                return new SolidColorBrush(adjusted);
        }

        // Reached only when even pure white or black fails the target, for example on a mid-grey
        // background under the 7.0 threshold. Step 20 is already a full blend to the target.
        return new SolidColorBrush(target);
    }

    /// <summary>
    /// Interpolates each channel linearly and keeps the source alpha. Mixing R=0 toward 255 at
    /// amount 0.5 gives 127.5, which Math.Round's default to-even rounding turns into 128.
    /// </summary>
    private static System.Windows.Media.Color Mix(System.Windows.Media.Color from, System.Windows.Media.Color to, double amount)
    {
        return System.Windows.Media.Color.FromArgb(
            from.A,
            (byte)Math.Round(from.R + (to.R - from.R) * amount),
            (byte)Math.Round(from.G + (to.G - from.G) * amount),
            (byte)Math.Round(from.B + (to.B - from.B) * amount));
    }

    /// <summary>
    /// Adding 0.05 to both luminances keeps the ratio finite for black. White on black gives 1.05 /
    /// 0.05 = 21, the maximum, and equal colours give 1.
    /// </summary>
    private static double ContrastRatio(System.Windows.Media.Color a, System.Windows.Media.Color b)
    {
        double l1 = RelativeLuminance(a);
        double l2 = RelativeLuminance(b);
        double lighter = Math.Max(l1, l2);
        double darker = Math.Min(l1, l2);
        return (lighter + 0.05) / (darker + 0.05);
    }

    /// <summary>
    /// Converts each sRGB channel to linear light and weights green most heavily. For example white
    /// has luminance 0.2126 + 0.7152 + 0.0722 = 1.0.
    /// </summary>
    private static double RelativeLuminance(System.Windows.Media.Color c)
    {
        double Channel(byte value)
        {
            double v = value / 255.0;
            return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }

    /// <summary>
    /// Splits a styled segment into text and URL matches. The text between matches goes to
    /// AppendEmojiAware, and each URL becomes a Hyperlink whose Tag holds the address that
    /// HyperlinkOnClick opens.
    /// </summary>
    private static void AppendWithLinks(InlineCollection target, string segment, bool bold, bool italic, bool underline, Brush foreground, Brush? background)
    {
        int lastIndex = 0;
        foreach (Match match in UrlPattern.Matches(segment))
        {
            if (match.Index > lastIndex)
                AppendEmojiAware(target, segment[lastIndex..match.Index], bold, italic, underline, foreground, background);

            string rawUrl = match.Value;
            string cleanUrl = NormalizeMediaUrl(rawUrl);
            string navigateUrl = cleanUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? cleanUrl
                : "http://" + cleanUrl;
            var link = new Hyperlink(new Run(cleanUrl))
            {
                Foreground = foreground,
                TextDecorations = TextDecorations.Underline,
                Tag = navigateUrl
            };
            if (background is not null)
                link.Background = background;
            link.Click += HyperlinkOnClick;

            // Images take precedence over video. Each kind is checked only when its own preview
            // setting is on.
            if (AppSettings.Instance.MediaPreviewsEnabled && IsImageUrl(navigateUrl))
                AttachImagePreviewTooltip(link, navigateUrl);
            else if (AppSettings.Instance.VideoPreviewsEnabled && IsVideoUrl(navigateUrl))
                link.ToolTip = AppSettings.Instance.OpenMediaInApp
                    ? "Click to play this video in TorreTia."
                    : "Click to play this video in your default player.";

            target.Add(link);

            if (cleanUrl.Length < rawUrl.Length)
                AppendEmojiAware(target, rawUrl[cleanUrl.Length..], bold, italic, underline, foreground, background);

            lastIndex = match.Index + match.Length;
        }

        if (lastIndex < segment.Length)
            AppendEmojiAware(target, segment[lastIndex..], bold, italic, underline, foreground, background);
    }

    /// <summary>
    /// Scans character by character for emoji sequences. Text before each match is emitted as one
    /// run, each match becomes a 28-pixel image inline that carries the matched text in its ToolTip
    /// and Tag, and scanning resumes after the match.
    /// </summary>
    private static void AppendEmojiAware(InlineCollection target, string text, bool bold, bool italic, bool underline, Brush foreground, Brush? background)
    {
        if (text.Length == 0)
            return;

        int pendingTextStart = 0;
        int i = 0;
        while (i < text.Length)
        {
            if (ColorEmojiAssets.TryMatch(text, i, out int emojiLength, out var emojiImage))
            {
                if (i > pendingTextStart)
                    target.Add(MakeRun(text[pendingTextStart..i], bold, italic, underline, foreground, background));

                var image = new Image
                {
                    Source = emojiImage,
                    Height = 28,
                    Width = 28,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    SnapsToDevicePixels = true,
                    IsHitTestVisible = false,
                    ToolTip = text.Substring(i, emojiLength)
                };
                var container = new InlineUIContainer(image)
                {
                    BaselineAlignment = BaselineAlignment.Center,
                    Tag = text.Substring(i, emojiLength)
                };
                if (background is not null)
                    container.Background = background;
                target.Add(container);

                i += emojiLength;
                pendingTextStart = i;
                continue;
            }

            i++;
        }

        if (pendingTextStart < text.Length)
            target.Add(MakeRun(text[pendingTextStart..], bold, italic, underline, foreground, background));
    }

    /// <summary>
    /// Accepts either a plain string Tag or a LinkTag. Images and videos open in the in-app viewer
    /// only when that setting is on; everything else goes to TorManager.OpenUrl, whose non-null
    /// result is shown as a warning.
    /// </summary>
    private static void HyperlinkOnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Hyperlink hyperlink) return;

        string? url = hyperlink.Tag switch
        {
            string value => value,
            Views.MircText.LinkTag linkTag => linkTag.Url,
            _ => null
        };
        if (url is null) return;

        if (AppSettings.Instance.OpenMediaInApp)
        {
            // Only the end-of-string extension patterns are checked here, so URLs that IsImageUrl
            // recognises by decoded path or query parameter are sent to OpenUrl.
            if (ImageUrlPattern.IsMatch(url))
            {
                var viewer = new Views.MediaViewerWindow(url, false);
                viewer.Show();
                return;
            }

            if (VideoUrlPattern.IsMatch(url))
            {
                var viewer = new Views.MediaViewerWindow(url, true);
                viewer.Show();
                return;
            }
        }

        var error = TorManager.OpenUrl(url);
        if (error is not null)
            MessageBox.Show($"Couldn't open this link:\n\n{url}\n\n{error.Message}", "TorreTia", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Each link gets its own tooltip and its own loaded and loading flags, captured by the
    /// closures below. The image is fetched on first open rather than when the link is built.
    /// </summary>
    private static void AttachImagePreviewTooltip(Hyperlink link, string url)
    {
        bool loaded = false;
        bool loading = false;
        var content = new TextBlock { Text = "Hover preview loading...", FontSize = 11, Foreground = Brushes.Gray };
        var tooltip = new ToolTip
        {
            Content = content,
            Background = Brushes.Black,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4),
            IsHitTestVisible = false
        };

        ToolTipService.SetInitialShowDelay(link, 400);
        ToolTipService.SetShowDuration(link, 6000);
        ToolTipService.SetPlacement(link, System.Windows.Controls.Primitives.PlacementMode.Mouse);
        ToolTipService.SetVerticalOffset(link, 22);
        link.ToolTip = tooltip;

        async Task LoadAsync()
        {
            try
            {
                loaded = await LoadPreviewAsync(url, tooltip, content);
            }
            finally
            {
                loading = false;
            }
        }

        // The loading flag stops a second fetch while one is in flight. A failed load leaves
        // loaded false, so reopening the tooltip starts a new attempt.
        tooltip.Opened += (_, _) =>
        {
            if (loaded || loading) return;
            loading = true;
            content.Text = "Hover preview loading...";
            TaskReliability.Observe(LoadAsync(), "media hover preview");
        };
    }

    /// <summary>
    /// Makes at most two requests. On the first attempt, a transient status, an HTML page returned
    /// with a success status, a request exception or a timeout waits 650 ms and retries. On the
    /// second attempt, any response is returned as is and exceptions propagate.
    /// </summary>
    private static async Task<HttpResponseMessage> GetHoverImageResponseAsync(HttpClient client, string url)
    {
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Accept.ParseAdd("image/avif,image/webp,image/png,image/jpeg,image/*;q=0.8");
                // Reading headers only lets the caller check the content type and length before
                // any body bytes are downloaded.
                var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                string mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
                bool transient = response.StatusCode is
                    System.Net.HttpStatusCode.Forbidden or
                    System.Net.HttpStatusCode.RequestTimeout or
                    System.Net.HttpStatusCode.TooManyRequests or
                    System.Net.HttpStatusCode.BadGateway or
                    System.Net.HttpStatusCode.ServiceUnavailable or
                    System.Net.HttpStatusCode.GatewayTimeout;
                bool htmlInsteadOfImage = response.IsSuccessStatusCode &&
                    mediaType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase);
                if (attempt == 0 && (transient || htmlInsteadOfImage))
                {
                    response.Dispose();
                    await Task.Delay(650);
                    continue;
                }
                return response;
            }
            catch (HttpRequestException) when (attempt == 0)
            {
                await Task.Delay(650);
            }
            catch (TaskCanceledException) when (attempt == 0)
            {
                await Task.Delay(650);
            }
        }

        throw new HttpRequestException("Image preview failed after retry.");
    }

    /// <summary>
    /// Fetches the image, rejects non-image content and anything over the byte cap, decodes the
    /// result at the configured width, and puts it in the tooltip. It returns true only when the
    /// image is shown; every failure writes a message to the status text and returns false.
    /// </summary>
    private static async Task<bool> LoadPreviewAsync(string url, ToolTip tooltip, TextBlock statusText)
    {
        int maxSize = AppSettings.Instance.MediaPreviewMaxSize;
        try
        {
            // Status messages, such as Tor start-up progress, are posted through the TextBlock's
            // dispatcher.
            var client = await GetMediaHttpClientAsync(msg =>
                statusText.Dispatcher.BeginInvoke(() => statusText.Text = msg));

            using var response = await GetHoverImageResponseAsync(client, url);
            string mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
            if (!mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                string reason = string.IsNullOrEmpty(mediaType)
                    ? "This link doesn't point directly to an image file."
                    : "This link points to a webpage, not an image (got: " + mediaType + ").";
                string hint = AppSettings.Instance.MediaPreviewProxyMode != "None"
                    ? " This can also happen if the site specifically blocks or challenges Tor/proxy traffic and returns a block page instead of the real file - try switching to Direct mode on the same link to check."
                    : "";
                statusText.Text = reason + hint + " (Hover again to retry.)";
                return false;
            }

            // A declared oversize length is rejected before any body bytes are read. Responses
            // without a length, or with a wrong one, are still capped by the copy loop below.
            if (response.Content.Headers.ContentLength is long contentLength &&
                contentLength > MaxHoverPreviewBytes)
            {
                statusText.Text = "This image is too large for a hover preview. Open it in Media Viewer or your browser instead.";
                return false;
            }

            await using var input = await response.Content.ReadAsStreamAsync();
            using var bounded = new MemoryStream();
            var copyBuffer = new byte[81920];
            long downloaded = 0;
            while (true)
            {
                int read = await input.ReadAsync(copyBuffer.AsMemory());
                if (read == 0)
                    break;
                downloaded += read;
                // The count is checked before writing, so the buffer never holds more than the
                // cap, and an oversize body stops as soon as it crosses 10,485,760 bytes.
                if (downloaded > MaxHoverPreviewBytes)
                {
                    statusText.Text = "This image is too large for a hover preview. Open it in Media Viewer or your browser instead.";
                    return false;
                }
                await bounded.WriteAsync(copyBuffer.AsMemory(0, read));
            }
            byte[] bytes = bounded.ToArray();

            var image = new BitmapImage();
            using (var bitmapSource = new MemoryStream(bytes))
            {
                image.BeginInit();
                // OnLoad decodes during EndInit, which allows the source stream to be disposed
                // right after the using block. Freezing makes the image shareable across threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = bitmapSource;
                // Decoding at the target width keeps large images from being held in memory at
                // full resolution. The same value bounds the displayed size.
                image.DecodePixelWidth = maxSize;
                image.EndInit();
            }
            image.Freeze();

            tooltip.Content = new Image
            {
                Source = image,
                MaxWidth = maxSize,
                MaxHeight = maxSize,
                Stretch = Stretch.Uniform
            };
            return true;
        }
        catch
        {
            statusText.Text = "(preview failed to load - hover again to retry)";
            return false;
        }
    }

    /// <summary>
    /// Walks the paragraphs' runs and hyperlinks in order, carrying one style state across the
    /// whole document. Each run's wanted style is compared with that state, and only the
    /// differences are emitted before its text.
    /// </summary>
    public static string BuildRawString(FlowDocument document, Brush defaultForeground)
    {
        var sb = new StringBuilder();
        bool curBold = false, curItalic = false, curUnderline = false;
        int curFg = -1, curBg = -1;
        // Approximates the UI default foreground by the nearest palette entry. It is sent when a
        // background needs an explicit foreground on the wire.
        int defaultWireFg = ClosestPaletteColor(defaultForeground);

        void EmitColorTransition(int requestedFg, int requestedBg)
        {
            // A background-only transition keeps the displayed foreground.
            string transition = EncodeColorTransition(curFg, curBg, requestedFg, requestedBg, defaultWireFg, out curFg, out curBg);
            sb.Append(transition);
        }

        void EmitRun(Inline inline, string text)
        {
            if (text.Length == 0) return;

            bool wantBold = inline.FontWeight == FontWeights.Bold;
            bool wantItalic = inline.FontStyle == FontStyles.Italic;
            bool wantUnderline = inline.TextDecorations is { Count: > 0 };
            // The reference comparison treats a run using the default brush as uncoloured. A
            // colour that is not exactly a palette entry also becomes -1, which means no colour
            // code.
            int wantFg = (inline.Foreground is SolidColorBrush fg && inline.Foreground != defaultForeground)
                ? IndexOfPaletteColor(fg.Color)
                : -1;
            int wantBg = inline.Background is SolidColorBrush bg ? IndexOfPaletteColor(bg.Color) : -1;

            if (wantBold != curBold) { sb.Append(Bold); curBold = wantBold; }
            if (wantItalic != curItalic) { sb.Append(Italic); curItalic = wantItalic; }
            if (wantUnderline != curUnderline) { sb.Append(Underline); curUnderline = wantUnderline; }

            EmitColorTransition(wantFg, wantBg);

            sb.Append(text);
        }

        foreach (var block in document.Blocks)
        {
            if (block is not Paragraph paragraph) continue;
            foreach (var inline in paragraph.Inlines)
            {
                switch (inline)
                {
                    case Run run:
                        EmitRun(run, run.Text);
                        break;
                    case Hyperlink link:
                        // Link text is emitted with the Hyperlink's own properties, so formatting
                        // set on the inner runs is not used.
                        foreach (var child in link.Inlines)
                        {
                            if (child is Run linkRun)
                                EmitRun(link, linkRun.Text);
                        }
                        break;
                }
            }
        }

        return sb.ToString();
    }

    // IRC color state is persistent. When only the background changes, re-sending the
    // default foreground keeps text readable; otherwise receiving clients revert that
    // text to their own palette/default rendering.
    internal static string EncodeColorTransition(
        int currentFg,
        int currentBg,
        int requestedFg,
        int requestedBg,
        int defaultWireFg,
        out int nextFg,
        out int nextBg)
    {
        // The -1 value means "no colour". The out values become the caller's new current state,
        // which is what keeps later transitions minimal.
        int effectiveFg = requestedFg;
        int effectiveBg = requestedBg;

        if (effectiveBg >= 0 && effectiveFg < 0) effectiveFg = defaultWireFg;

        // An unchanged effective state writes nothing, so runs that differ only in bold or italic
        // add no colour codes.
        if (effectiveFg == currentFg && effectiveBg == currentBg)
        {
            nextFg = currentFg;
            nextBg = currentBg;
            return string.Empty;
        }

        var colorBuilder = new StringBuilder();
        if (effectiveFg < 0 && effectiveBg < 0)
        {
            colorBuilder.Append(Color);
            nextFg = -1;
            nextBg = -1;
            return colorBuilder.ToString();
        }

        if (effectiveBg >= 0)
        {
            colorBuilder.Append(Color).Append(effectiveFg.ToString("D2")).Append(',').Append(effectiveBg.ToString("D2"));
            nextFg = effectiveFg;
            nextBg = effectiveBg;
            return colorBuilder.ToString();
        }

        if (currentBg >= 0)
        {
            // IRC color state is persistent; a foreground change with no new
            // background must clear any previously-set background.
            colorBuilder.Append(Color);
        }
        if (effectiveFg >= 0)
        {
            colorBuilder.Append(Color).Append(effectiveFg.ToString("D2"));
        }

        nextFg = effectiveFg;
        nextBg = -1;
        return colorBuilder.ToString();
    }

    /// <summary>
    /// Picks the palette entry with the smallest squared RGB distance, keeping the lower index on
    /// ties. A non-solid or null brush maps to index 1.
    /// </summary>
    private static int ClosestPaletteColor(Brush? defaultForeground)
    {
        if (defaultForeground is not SolidColorBrush brush) return 1;

        int best = 0;
        long bestDist = long.MaxValue;
        for (int idx = 0; idx < MircPalette.Length; idx++)
        {
            var c = (System.Windows.Media.Color)ColorConverter.ConvertFromString(MircPalette[idx])!;
            int dr = brush.Color.R - c.R;
            int dg = brush.Color.G - c.G;
            int db = brush.Color.B - c.B;
            long dist = (long)dr * dr + (long)dg * dg + (long)db * db;
            if (dist < bestDist)
            {
                bestDist = dist;
                best = idx;
            }
        }
        return best;
    }

    /// <summary>
    /// Requires an exact ARGB match. Palette entries parse fully opaque, so any translucent brush
    /// returns -1.
    /// </summary>
    private static int IndexOfPaletteColor(System.Windows.Media.Color color)
    {
        for (int i = 0; i < MircPalette.Length; i++)
        {
            if ((System.Windows.Media.Color)ColorConverter.ConvertFromString(MircPalette[i])! == color)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Only properties that are set are applied, so unstyled runs keep the inherited font weight,
    /// style and decorations.
    /// </summary>
    private static Run MakeRun(string text, bool bold, bool italic, bool underline, Brush foreground, Brush? background)
    {
        var run = new Run(text) { Foreground = foreground };
        if (background is not null) run.Background = background;
        if (bold) run.FontWeight = FontWeights.Bold;
        if (italic) run.FontStyle = FontStyles.Italic;
        if (underline) run.TextDecorations = TextDecorations.Underline;
        return run;
    }
}
