using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;

namespace TorreTia.App.WebCompanion;

internal sealed partial class WebCompanionLoopbackService : IDisposable
{
    /// <summary>
    /// Bound only to the loopback prefix added in the constructor; closing it in Dispose is what
    /// ends the accept loop.
    /// </summary>
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Checked by the accept loop between requests; Dispose cancels it before closing the listener.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Lets one channel join or part run at a time and guards _lastChannelAction, which is only
    /// read and written while this gate is held.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _channelGate = new(1, 1);
    /// <summary>
    /// Start of the last accepted channel action; MinValue lets the first request through the
    /// 3-second spacing check.
    /// </summary>
    private DateTimeOffset _lastChannelAction = DateTimeOffset.MinValue;
    /// <summary>
    /// Lets one nick change run at a time; _lastNickChange is only touched while it is held.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _nickGate = new(1,1);
    private DateTimeOffset _lastNickChange = DateTimeOffset.MinValue;
    /// <summary>
    /// Shared by set-away and back, so one of those two requests running makes the other answer
    /// 429.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _awayGate = new(1, 1);
    /// <summary>
    /// Guards _lastSend and _sendReceipts, so this plain Dictionary is only read or changed by one
    /// send at a time.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _sendGate = new(1, 1);
    private DateTimeOffset _lastSend = DateTimeOffset.MinValue;
    /// <summary>
    /// Keyed by normalized requestId; holds the SHA-256 hex of network, buffer and text, whether
    /// the send succeeded, and when it was recorded, for replaying retried sends.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string,(string Fingerprint, bool Sent, DateTimeOffset Seen)> _sendReceipts=new(StringComparer.Ordinal);
    private readonly Dispatcher _dispatcher;
    private readonly Func<object> _snapshot;
    private readonly Func<string, string, bool> _isOpenBuffer;
    private readonly Func<string, string, bool> _markBufferRead;
    private readonly Func<string, string, bool> _openQuery;
    private readonly Func<string, string, bool, Task<bool>> _channelAction;
    private readonly Func<string, string, string, Task<bool>> _sendLiteralMessage;
    private readonly Func<string, bool> _returnFromAway;
    private readonly Func<string, string, bool> _setAway;
    private readonly Func<string, string, Task<bool>> _changeNick;
    /// <summary>
    /// True only when TORRETIA_WEB_LOCAL_MESSAGING is exactly "1" (or when passed directly); every
    /// POST action except mark-read answers 403 without it.
    /// </summary>
    private readonly bool _messagingEnabled;
    /// <summary>
    /// Compared against the Authorization header as "Bearer " plus this value on every request
    /// except the page and script.
    /// </summary>
    private readonly string _token;
    /// <summary>
    /// Held only so the loop task is referenced; it is never awaited.
    /// </summary>
    private Task? _acceptTask;

    /// <summary>
    /// Only stores the delegates and settings; the listener is started by TryStartWithToken, not
    /// here.
    /// </summary>
    private WebCompanionLoopbackService(
        Dispatcher dispatcher,
        Func<object> snapshot,
        Func<string, string, bool> isOpenBuffer,
        Func<string, string, bool> markBufferRead,
        Func<string, string, bool> openQuery,
        Func<string, string, bool, Task<bool>> channelAction,
        Func<string, string, string, Task<bool>> sendLiteralMessage,
        Func<string, bool> returnFromAway,
        Func<string, string, bool> setAway,
        Func<string, string, Task<bool>> changeNick,
        string token,
        bool messagingEnabled)
    {
        _dispatcher = dispatcher;
        _snapshot = snapshot;
        _isOpenBuffer = isOpenBuffer;
        _markBufferRead = markBufferRead;
        _openQuery = openQuery;
        _channelAction = channelAction;
        _sendLiteralMessage = sendLiteralMessage;
        _returnFromAway = returnFromAway;
        _setAway = setAway;
        _changeNick = changeNick;
        _messagingEnabled = messagingEnabled;
        _token = token;
        // Requests are matched only against this fixed address and port, and the Origin checks in
        // the POST handlers expect the same scheme, host and port.
        _listener.Prefixes.Add("http://127.0.0.1:17880/");
    }

    /// <summary>
    /// Reads the token and messaging switch from the environment and returns null when the token is
    /// missing, blank or shorter than 24 characters, so the server never runs without one.
    /// </summary>
    public static WebCompanionLoopbackService? TryStart(Dispatcher dispatcher, Func<object> snapshot, Func<string, string, bool> isOpenBuffer, Func<string, string, bool> markBufferRead, Func<string, string, bool> openQuery, Func<string, string, bool, Task<bool>> channelAction, Func<string, string, string, Task<bool>> sendLiteralMessage, Func<string, bool> returnFromAway, Func<string, string, bool> setAway, Func<string, string, Task<bool>> changeNick)
    {
        var token = Environment.GetEnvironmentVariable("TORRETIA_WEB_LOCAL_TOKEN");
        if (string.IsNullOrWhiteSpace(token) || token.Length < 24) return null;
        // Any value other than the exact string "1", including "true" or " 1", leaves messaging
        // off.
        var messagingEnabled = string.Equals(Environment.GetEnvironmentVariable("TORRETIA_WEB_LOCAL_MESSAGING"), "1", StringComparison.Ordinal);
        return TryStartWithToken(dispatcher, snapshot, isOpenBuffer, markBufferRead, openQuery, channelAction, sendLiteralMessage, returnFromAway, setAway, changeNick, token, messagingEnabled);
    }
    /// <summary>
    /// Repeats the 24-character token check because it can be called directly, then starts the
    /// listener and the accept loop; on success the caller owns the instance and must Dispose it.
    /// </summary>
    internal static WebCompanionLoopbackService? TryStartWithToken(Dispatcher dispatcher, Func<object> snapshot, Func<string, string, bool> isOpenBuffer, Func<string, string, bool> markBufferRead, Func<string, string, bool> openQuery, Func<string, string, bool, Task<bool>> channelAction, Func<string, string, string, Task<bool>> sendLiteralMessage, Func<string, bool> returnFromAway, Func<string, string, bool> setAway, Func<string, string, Task<bool>> changeNick, string token, bool messagingEnabled)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length < 24) return null;
        var service = new WebCompanionLoopbackService(dispatcher, snapshot, isOpenBuffer, markBufferRead, openQuery, channelAction, sendLiteralMessage, returnFromAway, setAway, changeNick, token, messagingEnabled);
        // If Start throws HttpListenerException, for example when the prefix cannot be bound, the
        // half-built service is disposed and null is returned instead of throwing.
        try { service._listener.Start(); service._acceptTask = service.AcceptLoopAsync(); return service; }
        catch (HttpListenerException) { service.Dispose(); return null; }
    }

    /// <summary>
    /// Accepts requests until Dispose cancels _stop and closes the listener; closing makes the
    /// pending GetContextAsync throw, which breaks the loop.
    /// </summary>
    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { break; }
            // Not awaited, so several requests are handled at once; HandleAsync catches its own
            // exceptions, so the discarded task does not surface an unobserved fault.
            _ = HandleAsync(context);
        }
    }

    /// <summary>
    /// Routes one request by method and path: the page and its script, the token-checked snapshot
    /// and history reads, and the POST actions, each of which checks its own token. Every response
    /// is closed here, and a handler that throws answers 400 for bad JSON and 500 otherwise.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            // A request without a parsed Url is treated as "/" and gets the page.
            var path = request.Url?.AbsolutePath ?? "/";
            Func<HttpListenerContext, Task>? post = path switch
            {
                "/api/nick" => HandleNickAsync,
                "/api/away" => HandleSetAwayAsync,
                "/api/back" => HandleBackAsync,
                "/api/query" => HandleOpenQueryAsync,
                "/api/channel" => HandleChannelAsync,
                "/api/mark-read" => HandleMarkReadAsync,
                "/api/send" => HandleSendAsync,
                _ => null
            };
            // A known POST path with any other method gets 405 rather than falling through to the
            // GET routes.
            if (post != null)
            {
                // Returning inside the try still reaches the finally, so the 405 response is
                // closed.
                if (request.HttpMethod != "POST") { response.StatusCode = 405; return; }
                await post(context).ConfigureAwait(false);
                return;
            }
            // Paths are matched exactly and case-sensitively; "/api/snapshot/" or "/App.js" gets
            // 404.
            if (path is not ("/" or "/index.html" or "/app.js" or "/api/snapshot" or "/api/history")) { response.StatusCode = 404; return; }
            if (request.HttpMethod != "GET") { response.StatusCode = 405; return; }
            switch (path)
            {
                // The page and script need no token, so a browser can load them before it has one.
                case "/" or "/index.html": await WriteResourceAsync(response, "index.html", "text/html; charset=utf-8").ConfigureAwait(false); return;
                case "/app.js": await WriteResourceAsync(response, "app.js", "text/javascript; charset=utf-8").ConfigureAwait(false); return;
            }
            // Only these two GET reads are token-checked; unlike the POST actions they do not
            // check Origin.
            if (!SecureEquals(request.Headers["Authorization"], "Bearer " + _token)) { response.StatusCode = 401; return; }
            if (path == "/api/snapshot")
            {
                // The snapshot delegate runs on the UI thread, and its result is serialized here
                // with its runtime type.
                var snapshot = await _dispatcher.InvokeAsync(_snapshot);
                await WriteJsonAsync(response, snapshot).ConfigureAwait(false);
                return;
            }
            // Missing parameters become empty strings, which then fail the length check with 400.
            var network = request.QueryString["network"] ?? ""; var buffer = request.QueryString["buffer"] ?? "";
            // Names must be 1 to 160 characters without control characters, and offset must parse
            // as 0 to 100,000; a missing offset is "0", while "-1" or "abc" answers 400.
            if (network.Length is < 1 or > 160 || buffer.Length is < 1 or > 160 || network.Any(char.IsControl) || buffer.Any(char.IsControl)
                || !int.TryParse(request.QueryString["offset"] ?? "0", out var offset) || offset is < 0 or > 100_000) { response.StatusCode = 400; return; }
            // Only a buffer the desktop has open may have its local log read.
            if (!await _dispatcher.InvokeAsync(() => _isOpenBuffer(network, buffer))) { response.StatusCode = 404; return; }
            // The page is read here, on the request's thread, after the UI thread has confirmed
            // the buffer is open.
            await WriteJsonAsync(response, WebCompanionHistoryService.ReadPage(network, buffer, offset)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // JsonException covers malformed bodies in handlers that do not catch it themselves,
            // such as mark-read; setting the status throws InvalidOperationException once the
            // response has started, which is ignored so the finally still closes it.
            try { response.StatusCode = ex is JsonException ? 400 : 500; } catch (InvalidOperationException) { }
        }
        finally
        {
            // Every path through this method, including early returns in the handlers, ends here,
            // so the handlers never close responses themselves.
            try { response.Close(); } catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { }
        }
    }

    /// <summary>
    /// The value is serialized to a byte array first because ContentLength64 has to be set before
    /// anything is written to the output stream.
    /// </summary>
    private static async Task WriteJsonAsync(HttpListenerResponse response, object value)
    {
        response.StatusCode = 200;
        response.ContentType = "application/json; charset=utf-8";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    /// <summary>
    /// Changes the nick on one network; the checks run in a fixed order, so a disabled,
    /// unauthenticated or cross-origin request is refused before its body is read.
    /// </summary>
    private async Task HandleNickAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        if (!_messagingEnabled) { response.StatusCode = 403; return; }
        if (!SecureEquals(request.Headers["Authorization"], "Bearer " + _token)) { response.StatusCode = 401; return; }
        if (!string.Equals(request.Headers["Origin"], "http://127.0.0.1:17880", StringComparison.Ordinal)) { response.StatusCode = 403; return; }
        // Only the media type before any ";" is compared, so "application/json; charset=utf-8"
        // passes; a body sent without Content-Length reports -1 and fails the 1 to 512 check with
        // 400.
        if (!string.Equals(request.ContentType?.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase) || request.ContentLength64 is < 1 or > 512) { response.StatusCode = 400; return; }
        // WaitAsync(0) does not wait: a second nick change arriving while one runs gets 429 at
        // once, and the early returns above never hold the gate, so they need no release.
        if (!await _nickGate.WaitAsync(0)) { response.StatusCode = 429; return; }
        try {
        using var ms = new MemoryStream();
        await request.InputStream.CopyToAsync(ms);
        // The declared length was checked above, but the bytes actually read are checked again
        // against the same limit before parsing.
        if (ms.Length > 512) { response.StatusCode = 413; return; }
        using var doc = JsonDocument.Parse(ms.ToArray());
        var r = doc.RootElement;
        // The root must be an object with string "network" and "nick" properties; other properties
        // are ignored, and a number or null in either one answers 400.
        if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("network", out var networkElement) || networkElement.ValueKind != JsonValueKind.String || !r.TryGetProperty("nick", out var nickElement) || nickElement.ValueKind != JsonValueKind.String) { response.StatusCode = 400; return; }
        var network = networkElement.GetString() ?? ""; var nick = nickElement.GetString() ?? "";
        if (network.Length is < 1 or > 160 || network.Any(char.IsControl) || !WebCompanionQueryPolicy.IsSafeNick(nick)) { response.StatusCode = 400; return; }
        // Spacing is measured from the last accepted attempt, so with one at 0 s a request at 4 s
        // gets 429 and one at 5 s goes on.
        if (DateTimeOffset.UtcNow - _lastNickChange < TimeSpan.FromSeconds(5)) { response.StatusCode = 429; return; }
        // The time is recorded before the change runs, so a change that returns false or throws
        // still counts toward the 5-second spacing.
        _lastNickChange = DateTimeOffset.UtcNow;
        // InvokeAsync yields the Task that the delegate returned on the UI thread; the second
        // await waits for that task's result.
        var accepted = await (await _dispatcher.InvokeAsync(() => _changeNick(network, nick))).ConfigureAwait(false);
        // A false result answers 409 with {"accepted":false}, so the client can tell a refused
        // change from a malformed request.
        response.StatusCode = accepted ? 200 : 409; response.ContentType = "application/json; charset=utf-8";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { accepted });
        response.ContentLength64 = bytes.Length; await response.OutputStream.WriteAsync(bytes);
        } catch (JsonException) { response.StatusCode = 400; }
        finally { _nickGate.Release(); }
    }

    /// <summary>
    /// Sets an away reason for one network; it shares _awayGate with HandleBackAsync and has no
    /// time-based spacing, only the gate.
    /// </summary>
    private async Task HandleSetAwayAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        if (!_messagingEnabled) { response.StatusCode = 403; return; }
        if (!SecureEquals(request.Headers["Authorization"], "Bearer " + _token)) { response.StatusCode = 401; return; }
        if (!string.Equals(request.Headers["Origin"], "http://127.0.0.1:17880", StringComparison.Ordinal)) { response.StatusCode = 403; return; }
        if (!string.Equals(request.ContentType?.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase) || request.ContentLength64 is < 1 or > 1024) { response.StatusCode = 400; return; }
        if (!await _awayGate.WaitAsync(0)) { response.StatusCode = 429; return; }
        try {
        using var ms = new MemoryStream(); await request.InputStream.CopyToAsync(ms);
        if (ms.Length > 1024) { response.StatusCode = 413; return; }
        using var doc = JsonDocument.Parse(ms.ToArray()); var r = doc.RootElement;
        if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("network", out var np) || np.ValueKind != JsonValueKind.String
            || !r.TryGetProperty("reason", out var rp) || rp.ValueKind != JsonValueKind.String) { response.StatusCode = 400; return; }
        var network = np.GetString() ?? ""; var reason = rp.GetString() ?? "";
        // The reason must be non-blank, at most 240 characters and at most 300 UTF-8 bytes, with
        // no control characters; 240 two-byte characters are 480 bytes and fail even though the
        // character count passes.
        if (network.Length is < 1 or > 160 || network.Any(char.IsControl) || string.IsNullOrWhiteSpace(reason) || reason.Length > 240 || Encoding.UTF8.GetByteCount(reason) > 300 || reason.Any(char.IsControl)) { response.StatusCode = 400; return; }
        // _setAway is synchronous, so a single await gives the bool.
        var accepted = await _dispatcher.InvokeAsync(() => _setAway(network, reason));
        response.StatusCode = accepted ? 200 : 409; response.ContentType = "application/json; charset=utf-8";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new{accepted});response.ContentLength64=bytes.Length;await response.OutputStream.WriteAsync(bytes);}
        catch(JsonException){response.StatusCode=400;}
        finally { _awayGate.Release(); }
    }

    /// <summary>
    /// Clears away state on one network; the body only needs a string "network", and the shared
    /// away gate turns an overlapping set-away or back into 429.
    /// </summary>
    private async Task HandleBackAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        if (!_messagingEnabled) { response.StatusCode = 403; return; }
        if (!SecureEquals(request.Headers["Authorization"],"Bearer "+_token)) { response.StatusCode = 401; return; }
        if (!string.Equals(request.Headers["Origin"], "http://127.0.0.1:17880", StringComparison.Ordinal)) { response.StatusCode = 403; return; }
        if (!string.Equals(request.ContentType?.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase) || request.ContentLength64 is < 1 or > 512) { response.StatusCode = 400; return; }
        if(!await _awayGate.WaitAsync(0)){response.StatusCode=429;return;}try{using var ms=new MemoryStream();await request.InputStream.CopyToAsync(ms);if(ms.Length>512){response.StatusCode=413;return;}
        using var doc=JsonDocument.Parse(ms.ToArray());var r=doc.RootElement;if(r.ValueKind!=JsonValueKind.Object||!r.TryGetProperty("network",out var np)||np.ValueKind!=JsonValueKind.String){response.StatusCode=400;return;}var network=np.GetString()??"";if(network.Length is<1 or>160||network.Any(char.IsControl)){response.StatusCode=400;return;}
        // The delegate gets only the network name; its false result answers 409.
        var accepted=await _dispatcher.InvokeAsync(()=>_returnFromAway(network));response.StatusCode=accepted?200:409;response.ContentType="application/json; charset=utf-8";
        var bytes=JsonSerializer.SerializeToUtf8Bytes(new{accepted});response.ContentLength64=bytes.Length;await response.OutputStream.WriteAsync(bytes);}
        catch(JsonException){response.StatusCode=400;}
        finally{_awayGate.Release();}
    }

    /// <summary>
    /// Opens a query buffer with one nick; unlike the other messaging actions it takes no gate and
    /// has no spacing, so overlapping requests each reach the UI thread.
    /// </summary>
    private async Task HandleOpenQueryAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        if (!_messagingEnabled) { response.StatusCode = 403; return; }
        if (!SecureEquals(request.Headers["Authorization"], "Bearer " + _token)) { response.StatusCode = 401; return; }
        if (!string.Equals(request.Headers["Origin"], "http://127.0.0.1:17880", StringComparison.Ordinal)) { response.StatusCode = 403; return; }
        if (!string.Equals(request.ContentType?.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase) || request.ContentLength64 is < 1 or > 1024) { response.StatusCode = 400; return; }
        try {
        using var ms = new MemoryStream();
        await request.InputStream.CopyToAsync(ms);
        if (ms.Length > 1024) { response.StatusCode = 413; return; }
        using var doc = JsonDocument.Parse(ms.ToArray());
        var r = doc.RootElement;
        if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("network", out var networkElement) || networkElement.ValueKind != JsonValueKind.String || !r.TryGetProperty("nick", out var nickElement) || nickElement.ValueKind != JsonValueKind.String) { response.StatusCode = 400; return; }
        var network = networkElement.GetString() ?? ""; var nick = nickElement.GetString() ?? "";
        // The nick is checked by WebCompanionQueryPolicy.IsSafeNick, the same rule the nick-change
        // handler uses.
        if (network.Length is < 1 or > 160 || network.Any(char.IsControl) || !WebCompanionQueryPolicy.IsSafeNick(nick)) { response.StatusCode = 400; return; }
        var opened = await _dispatcher.InvokeAsync(() => _openQuery(network, nick));
        response.StatusCode=opened?200:409; response.ContentType="application/json; charset=utf-8";
        // The response property is "opened" here, not "accepted" as in the other actions.
        var bytes=JsonSerializer.SerializeToUtf8Bytes(new{opened}); response.ContentLength64=bytes.Length; await response.OutputStream.WriteAsync(bytes); return;
        } catch(JsonException) { response.StatusCode = 400; }
    }

    /// <summary>
    /// Joins or parts one channel, gated by _channelGate and spaced by at least 3 seconds between
    /// accepted actions.
    /// </summary>
    private async Task HandleChannelAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        if (!_messagingEnabled) { response.StatusCode = 403; return; }
        if (!SecureEquals(request.Headers["Authorization"], "Bearer " + _token)) { response.StatusCode = 401; return; }
        if (!string.Equals(request.Headers["Origin"], "http://127.0.0.1:17880", StringComparison.Ordinal)) { response.StatusCode = 403; return; }
        if (!string.Equals(request.ContentType?.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase) || request.ContentLength64 is < 1 or > 1024) { response.StatusCode = 400; return; }
        if (!await _channelGate.WaitAsync(0)) { response.StatusCode = 429; return; }
        try {
        using var ms = new MemoryStream();
        await request.InputStream.CopyToAsync(ms);
        if (ms.Length > 1024) { response.StatusCode = 413; return; }
        using var doc = JsonDocument.Parse(ms.ToArray());
        var r = doc.RootElement;
        if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("network", out var networkElement) || networkElement.ValueKind != JsonValueKind.String || !r.TryGetProperty("channel", out var channelElement) || channelElement.ValueKind != JsonValueKind.String || !r.TryGetProperty("action", out var actionElement) || actionElement.ValueKind != JsonValueKind.String) { response.StatusCode = 400; return; }
        var network = networkElement.GetString() ?? ""; var channel = channelElement.GetString() ?? ""; var action = actionElement.GetString() ?? "";
        // The action must be exactly "join" or "part" in lower case; "Join" answers 400, and the
        // channel name must pass WebCompanionChannelPolicy.IsSafeChannel.
        if (network.Length is < 1 or > 160 || network.Any(c => char.IsControl(c)) || !WebCompanionChannelPolicy.IsSafeChannel(channel) || action is not ("join" or "part")) { response.StatusCode = 400; return; }
        // As with nick changes, the time is taken before the action runs, so a refused join still
        // starts a new 3-second wait.
        if (DateTimeOffset.UtcNow - _lastChannelAction < TimeSpan.FromSeconds(3)) { response.StatusCode = 429; return; }
        _lastChannelAction = DateTimeOffset.UtcNow;
        // The bool passed on is true for "join" and false for "part".
        var accepted = await (await _dispatcher.InvokeAsync(() => _channelAction(network, channel, action == "join"))).ConfigureAwait(false);
        response.StatusCode = accepted ? 200 : 409; response.ContentType = "application/json; charset=utf-8";
        var bytes=JsonSerializer.SerializeToUtf8Bytes(new{accepted}); response.ContentLength64=bytes.Length; await response.OutputStream.WriteAsync(bytes); return;
        } catch (JsonException) { response.StatusCode = 400; return; }
        finally { _channelGate.Release(); }
    }

    /// <summary>
    /// Marks one buffer as read; there is no gate and no JsonException catch here, so a malformed
    /// body reaches HandleAsync and answers 400 there.
    /// </summary>
    private async Task HandleMarkReadAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        // Marking read does not depend on TORRETIA_WEB_LOCAL_MESSAGING. Only the token and origin
        // checks apply.
        if (!SecureEquals(request.Headers["Authorization"], "Bearer " + _token)) { response.StatusCode = 401; return; }
        if (!string.Equals(request.Headers["Origin"], "http://127.0.0.1:17880", StringComparison.Ordinal)) { response.StatusCode = 403; return; }
        if (!string.Equals(request.ContentType?.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase) || request.ContentLength64 is < 1 or > 1024) { response.StatusCode = 400; return; }
        using var ms = new MemoryStream();
        await request.InputStream.CopyToAsync(ms);
        if (ms.Length > 1024) { response.StatusCode = 413; return; }
        using var doc = JsonDocument.Parse(ms.ToArray());
        var r = doc.RootElement;
        if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("network", out var networkElement) || networkElement.ValueKind != JsonValueKind.String || !r.TryGetProperty("buffer", out var bufferElement) || bufferElement.ValueKind != JsonValueKind.String) { response.StatusCode = 400; return; }
        var network = networkElement.GetString() ?? ""; var buffer = bufferElement.GetString() ?? "";
        // Both names must be 1 to 160 characters with no control characters, the same rule the
        // history read applies to its query string.
        if (network.Length is < 1 or > 160 || buffer.Length is < 1 or > 160 || network.Any(char.IsControl) || buffer.Any(char.IsControl)) { response.StatusCode = 400; return; }
        var marked = await _dispatcher.InvokeAsync(()=>_markBufferRead(network,buffer));
        // A false result answers 404 rather than 409, and the body is written as a fixed JSON
        // literal.
        response.StatusCode = marked ? 200 : 404;
        response.ContentType = "application/json; charset=utf-8";
        var bytes = Encoding.UTF8.GetBytes(marked ? "{\"marked\":true}" : "{\"marked\":false}");
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    /// <summary>
    /// Sends one line of text to a buffer, with optional retry handling by requestId and a 2-second
    /// spacing between sends that reach the desktop.
    /// </summary>
    private async Task HandleSendAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        if (!_messagingEnabled) { response.StatusCode = 403; return; }
        if (!SecureEquals(request.Headers["Authorization"], "Bearer " + _token)) { response.StatusCode = 401; return; }
        if (!string.Equals(request.Headers["Origin"], "http://127.0.0.1:17880", StringComparison.Ordinal)) { response.StatusCode = 403; return; }
        // Of the POST actions this one allows the largest body, 2048 bytes.
        if (!string.Equals(request.ContentType?.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase) || request.ContentLength64 is < 1 or > 2048) { response.StatusCode = 400; return; }
        if(!await _sendGate.WaitAsync(0)){response.StatusCode=429;return;}try{using var ms=new MemoryStream();await request.InputStream.CopyToAsync(ms);if(ms.Length>2048){response.StatusCode=413;return;}
        using var doc=JsonDocument.Parse(ms.ToArray());var root=doc.RootElement;
        if(root.ValueKind!=JsonValueKind.Object||!root.TryGetProperty("network",out var networkElement)||networkElement.ValueKind!=JsonValueKind.String||!root.TryGetProperty("buffer",out var bufferElement)||bufferElement.ValueKind!=JsonValueKind.String||!root.TryGetProperty("text",out var textElement)||textElement.ValueKind!=JsonValueKind.String){response.StatusCode=400;return;}
        var network=networkElement.GetString()??"";var buffer=bufferElement.GetString()??"";var message=textElement.GetString()??"";
        // The text must be non-blank, at most 400 UTF-8 bytes and free of control characters and
        // DEL; buffer gets only the 1 to 160 length check.
        if(network.Length is <1 or >160||buffer.Length is <1 or >160||string.IsNullOrWhiteSpace(message)||Encoding.UTF8.GetByteCount(message)>400||message.Any(c=>char.IsControl(c)||c==127)){response.StatusCode=400;return;}
        // requestId is optional, but when present it must be a string GUID in hyphenated "D" form;
        // it is stored in lower-case "D" form, so the same GUID in upper case finds the same
        // receipt.
        string? requestId=null;if(root.TryGetProperty("requestId",out var reqEl)){if(reqEl.ValueKind!=JsonValueKind.String||!Guid.TryParseExact(reqEl.GetString(),"D",out var reqGuid)){response.StatusCode=400;return;}requestId=reqGuid.ToString("D");}
        // The NUL separators keep ("ab","c") and ("a","bc") from hashing alike. Receipts older
        // than 15 minutes are removed on every send before the lookup, so a retry after that is
        // treated as new.
        var fingerprint=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(network+"\0"+buffer+"\0"+message)));var now=DateTimeOffset.UtcNow;foreach(var stale in _sendReceipts.Where(x=>now-x.Value.Seen>TimeSpan.FromMinutes(15)).Select(x=>x.Key).ToArray())_sendReceipts.Remove(stale);
        // A known requestId with a different fingerprint answers 409; with the same fingerprint
        // the stored result is replayed with duplicate true, without sending again and without the
        // 2-second check.
        if(requestId!=null&&_sendReceipts.TryGetValue(requestId,out var previous)){if(!string.Equals(previous.Fingerprint,fingerprint,StringComparison.Ordinal)){response.StatusCode=409;return;}await WriteSendReceiptAsync(response,previous.Sent,true);return;}
        // Retries are answered before this check, so a quick retry of a recorded send is not
        // refused with 429; a new send within 2 s of the last one is.
        if(now-_lastSend<TimeSpan.FromSeconds(2)){response.StatusCode=429;return;}_lastSend=DateTimeOffset.UtcNow;
        // A receipt is kept only when a requestId was given, even if the send returned false; at
        // 256 entries the one with the oldest Seen time is evicted first. A send that throws
        // records nothing.
        var sent=await(await _dispatcher.InvokeAsync(()=>_sendLiteralMessage(network,buffer,message))).ConfigureAwait(false);if(requestId!=null){if(_sendReceipts.Count>=256)_sendReceipts.Remove(_sendReceipts.OrderBy(x=>x.Value.Seen).First().Key);_sendReceipts[requestId]=(fingerprint,sent,DateTimeOffset.UtcNow);}await WriteSendReceiptAsync(response,sent,false);
        }catch(JsonException){response.StatusCode=400;}
        finally { _sendGate.Release(); }
    }

    /// <summary>
    /// Answers 200 or 409 depending on whether the desktop accepted the send, with a body like
    /// {"sent":true,"duplicate":false}.
    /// </summary>
    private static async Task WriteSendReceiptAsync(HttpListenerResponse response, bool sent, bool duplicate)
    {
        response.StatusCode = sent ? 200 : 409;
        response.ContentType = "application/json; charset=utf-8";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { sent, duplicate });
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    /// <summary>
    /// Both strings are hashed to 32-byte SHA-256 digests before FixedTimeEquals, so the compared
    /// inputs always have equal length and the time taken does not depend on where the header first
    /// differs; a missing header is false.
    /// </summary>
    private static bool SecureEquals(string? a, string b)
    {
        if (a is null) return false;
        var ah = SHA256.HashData(Encoding.UTF8.GetBytes(a));
        var bh = SHA256.HashData(Encoding.UTF8.GetBytes(b));
        return CryptographicOperations.FixedTimeEquals(ah, bh);
    }

    /// <summary>
    /// Streams a manifest resource named "TorreTia.App.WebCompanion." plus the file name; if the
    /// resource is absent the answer is 404, otherwise the status stays at the default 200.
    /// </summary>
    private static async Task WriteResourceAsync(HttpListenerResponse res, string file, string contentType)
    {
        using var stream = typeof(WebCompanionLoopbackService).Assembly.GetManifestResourceStream("TorreTia.App.WebCompanion." + file);
        if (stream is null) { res.StatusCode = 404; return; }
        res.ContentType = contentType;
        res.ContentLength64 = stream.Length;
        await stream.CopyToAsync(res.OutputStream);
    }

    /// <summary>
    /// Cancelling first and then closing the listener makes the pending GetContextAsync throw,
    /// which ends AcceptLoopAsync; TryStartWithToken also calls this when Start fails.
    /// </summary>
    public void Dispose() { _stop.Cancel(); _listener.Close(); _stop.Dispose(); }
}
