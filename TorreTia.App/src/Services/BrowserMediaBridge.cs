using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TorreTia.App.Services;

/// <summary>
/// Local end of the Browser Companion (the Now Playing browser extension): a loopback listener on
/// http://127.0.0.1:17881/ that takes <c>POST /now-playing</c> with JSON <c>{"url","title"}</c>
/// for the tab that is playing. Now Playing asks it for the exact page URL of the media Windows
/// reports, and the Protections window asks whether the companion has been in touch lately.
/// </summary>
public static class BrowserMediaBridge
{
    private const string Prefix = "http://127.0.0.1:17881/";
    private const int MaxBodyBytes = 16 * 1024;
    private static readonly TimeSpan RecentWindow = TimeSpan.FromMinutes(2);

    private static readonly object Gate = new();
    private static HttpListener? _listener;
    private static DateTime _lastContactUtc = DateTime.MinValue;
    private static string? _lastUrl;
    private static string? _lastTitle;

    /// <summary>True when the companion reported within the last two minutes.</summary>
    public static bool IsCompanionRecentlyConnected
    {
        get { lock (Gate) return DateTime.UtcNow - _lastContactUtc < RecentWindow; }
    }

    /// <summary>Starts the listener once; a port already in use leaves the bridge off (logged).</summary>
    public static void Start()
    {
        lock (Gate)
        {
            if (_listener is not null) return;
            var listener = new HttpListener();
            listener.Prefixes.Add(Prefix);
            try
            {
                listener.Start();
            }
            catch (Exception ex) when (ex is HttpListenerException or PlatformNotSupportedException)
            {
                listener.Close();
                ErrorLogService.Write("Browser Companion listener start", ex);
                return;
            }
            _listener = listener;
            TaskReliability.Observe(Task.Run(() => AcceptLoopAsync(listener)), "Browser Companion listener");
        }
    }

    public static void Stop()
    {
        HttpListener? listener;
        lock (Gate)
        {
            listener = _listener;
            _listener = null;
        }
        try { listener?.Close(); } catch { }
    }

    /// <summary>
    /// The page URL the companion last reported, when it reported within two minutes and its tab
    /// title contains the playing <paramref name="title"/>; otherwise null.
    /// </summary>
    public static string? GetExactPlayingUrl(string title, string artist, string source)
    {
        lock (Gate)
        {
            if (_lastUrl is null || DateTime.UtcNow - _lastContactUtc >= RecentWindow)
                return null;
            if (!string.IsNullOrWhiteSpace(title) &&
                (_lastTitle is null || !_lastTitle.Contains(title.Trim(), StringComparison.OrdinalIgnoreCase)))
                return null;
            return _lastUrl;
        }
    }

    private static async Task AcceptLoopAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { break; }

            try { await HandleAsync(context).ConfigureAwait(false); }
            catch (Exception ex) { ErrorLogService.Write("Browser Companion request", ex); }
            finally { try { context.Response.Close(); } catch { } }
        }
    }

    private static async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        if (!IPAddress.IsLoopback(request.RemoteEndPoint.Address))
        {
            response.StatusCode = 403;
            return;
        }
        if (request.HttpMethod != "POST" || request.Url?.AbsolutePath != "/now-playing")
        {
            response.StatusCode = 404;
            return;
        }
        if (request.ContentLength64 > MaxBodyBytes)
        {
            response.StatusCode = 413;
            return;
        }

        var buffer = new byte[MaxBodyBytes + 1];
        int total = 0, read;
        while (total < buffer.Length && (read = await request.InputStream.ReadAsync(buffer.AsMemory(total)).ConfigureAwait(false)) > 0)
            total += read;
        if (total > MaxBodyBytes)
        {
            response.StatusCode = 413;
            return;
        }

        string? url = null, title = null;
        try
        {
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, total));
            if (doc.RootElement.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String)
                url = u.GetString();
            if (doc.RootElement.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String)
                title = t.GetString();
        }
        catch (JsonException)
        {
            response.StatusCode = 400;
            return;
        }

        // Only web pages are kept; anything else counts as contact without a URL.
        bool isWebUrl = Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        lock (Gate)
        {
            _lastContactUtc = DateTime.UtcNow;
            _lastUrl = isWebUrl ? uri!.AbsoluteUri : null;
            _lastTitle = title;
        }
        response.StatusCode = 204;
    }
}
