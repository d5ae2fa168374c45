using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TorreTia.Core;

/// <summary>
/// Manages a raw IRC TCP/TLS connection as a reusable library component.
/// All operations are async and cancellation-token driven.
/// </summary>
public sealed class IrcConnection : IAsyncDisposable
{
    private TcpClient?          _tcpClient;
    private Stream?             _stream;
    private StreamReader?       _reader;
    private CancellationTokenSource? _cts;
    private Task?               _readLoopTask;
    private long                _receivedLines;
    private long                _sentLines;
    private long                _lastReceiveUtcTicks;
    private long                _lastSendUtcTicks;
    private long                _connectedUtcTicks;
    private Task?               _activityTask;
    private long                _transportSequence;
    private long                _activeTransport;
    private SemaphoreSlim? _writeLock = new(1, 1);
    private volatile bool       _disposed;
    private volatile bool       _disconnectedFired;

    /// <summary>
    /// Builds a one-line counter summary for traces. The read loop, senders and the activity
    /// observer update these fields on different threads, so each is read with Interlocked.Read; a
    /// plain 64-bit read is not guaranteed atomic on 32-bit runtimes.
    /// </summary>
    private string ActivitySnapshot()
    {
        var now = DateTime.UtcNow.Ticks;
        return $"uptime_seconds={SecondsSince(now, Interlocked.Read(ref _connectedUtcTicks))} " +
               $"rx_lines={Interlocked.Read(ref _receivedLines)} tx_lines={Interlocked.Read(ref _sentLines)} " +
               $"last_rx_age_seconds={SecondsSince(now, Interlocked.Read(ref _lastReceiveUtcTicks))} " +
               $"last_tx_age_seconds={SecondsSince(now, Interlocked.Read(ref _lastSendUtcTicks))}";
    }

    /// <summary>
    /// Traces an activity snapshot every two minutes until the token is cancelled. Cancellation
    /// during the delay surfaces as OperationCanceledException and ends the loop quietly.
    /// </summary>
    private async Task ObserveActivityAsync(CancellationToken token)
    {
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromMinutes(2), token);
                // Covers a cancellation that arrives after the delay completed but before the
                // trace is written.
                if (token.IsCancellationRequested) return;
                TraceTransport("activity_snapshot " + ActivitySnapshot());
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Whole seconds between two tick values. Zero marks a timestamp that was never set and yields
    /// "never". A negative gap from a clock step is clamped to 0, and integer division truncates.
    /// Example: now 50,000,000 and previous 20,000,000 gives 30,000,000 / 10,000,000 = "3".
    /// </summary>
    internal static string SecondsSince(long nowTicks, long previousTicks)
    {
        if (previousTicks == 0) return "never";
        return Math.Max(0, (nowTicks - previousTicks) / TimeSpan.TicksPerSecond)
            .ToString(CultureInfo.InvariantCulture);
    }

    // ── Observable properties ──────────────────────────────────────────────────

    /// <summary>True when the underlying TCP socket is connected.</summary>
    public bool IsConnected => _tcpClient?.Connected == true;

    /// <summary>Negotiated TLS protocol version, or <c>null</c> when plain TCP.</summary>
    public string? TlsProtocol { get; private set; }

    /// <summary>Negotiated TLS cipher suite, or <c>null</c> when plain TCP.</summary>
    public string? TlsCipherSuite { get; private set; }

    /// <summary>"host:port" of the remote server.</summary>
    public string? RemoteEndpoint => _tcpClient?.Client.RemoteEndPoint?.ToString();
    /// <summary>
    /// Null when not connected or when the endpoint is not an IP endpoint.
    /// </summary>
    public string? RemoteAddress => (_tcpClient?.Client.RemoteEndPoint as System.Net.IPEndPoint)?.Address.ToString();

    /// <summary>Local "ip:port" assigned by the OS.</summary>
    public string? LocalEndpoint => _tcpClient?.Client.LocalEndPoint?.ToString();
    public string? LocalAddress => (_tcpClient?.Client.LocalEndPoint as System.Net.IPEndPoint)?.Address.ToString();
    /// <summary>
    /// 0 when there is no local IP endpoint.
    /// </summary>
    public int LocalPort => (_tcpClient?.Client.LocalEndPoint as System.Net.IPEndPoint)?.Port ?? 0;

    // ── Events ────────────────────────────────────────────────────────────────

    /// <summary>Fires once per complete non-empty line received from the server.</summary>
    public event Action<string>?                   LineReceived;

    /// <summary>Fires after each successful write, with the line text written.</summary>
    public event Action<string>?                   LineSent;

    /// <summary>Fires when the read loop terminates (EOF or error).</summary>
    public event Action<Exception?>?               Disconnected;
    /// <summary>
    /// Receives transport trace text. Every message is tagged with the current transport id.
    /// </summary>
    public event Action<string>? Diagnostic;

    /// <summary>
    /// Subscriber exceptions are swallowed so tracing can never break the connect, read, write or
    /// dispose paths.
    /// </summary>
    private void TraceTransport(string detail)
    {
        try { Diagnostic?.Invoke($"transport={_activeTransport} {detail}"); } catch { }
    }

    /// <summary>
    /// The endpoint properties touch the socket, which can throw once it is closed. This keeps
    /// trace calls from failing.
    /// </summary>
    private string SafeEndpoints()
    {
        try { return $"local={LocalEndpoint} remote={RemoteEndpoint}"; }
        catch (Exception) { return "local=unavailable remote=unavailable"; }
    }

    /// <summary>
    /// Adds socket error codes when available, including a SocketException wrapped in an
    /// IOException as network streams report it.
    /// </summary>
    private static string ExceptionKind(Exception ex)
    {
        if (ex is IOException io && io.InnerException is SocketException inner)
            return $"IOException/SocketException socket_error={inner.SocketErrorCode} native_error={inner.NativeErrorCode}";
        if (ex is SocketException socket) return $"SocketException socket_error={socket.SocketErrorCode} native_error={socket.NativeErrorCode}";
        return ex.GetType().Name;
    }

    // ── Connect / Disconnect ──────────────────────────────────────────────────

    /// <summary>
    /// Connects to an IRC server over raw TCP or TLS.
    /// </summary>
    /// <param name="host">Hostname or IP address.</param>
    /// <param name="port">Remote port (typically 6667 for plain, 6697 for TLS).</param>
    /// <param name="useTls">When true wraps the socket in <see cref="SslStream"/>.</param>
    /// <param name="allowInvalidCert">
    ///   When true, accepts any certificate (useful for self-signed/internal servers).
    ///   Set false in production to verify the server's certificate chain.
    /// </param>
    /// <param name="ct">Optional cancellation token.</param>
    /// <param name="preConnectLine">
    ///   An optional raw IRC line written immediately after the socket/TLS handshake
    ///   completes, BEFORE the receive loop starts. Pass a sanitized
    ///   <c>CAP LS 302</c> line here to guarantee the server sees it as the very
    ///   first bytes on the wire, which is required for reliable CAP negotiation.
    /// </param>
    public async Task ConnectAsync(
        string host,
        int    port,
        bool   useTls,
        bool   allowInvalidCert,
        CancellationToken ct = default,
        string? preConnectLine = null)
    {
        // ConnectAsync may be called again after DisposeAsync to reconnect.
        // Clearing these flags ensures the new socket can produce Disconnected
        // events; the write lock is recreated only if it was disposed.
        if (_disposed)
            _writeLock = new SemaphoreSlim(1, 1);
        _disposed = false;
        _disconnectedFired = false;
        // Each connect gets a new transport id so traces from an earlier connection on the same
        // instance can be told apart. For example, the third ConnectAsync traces transport=3.
        _activeTransport = Interlocked.Increment(ref _transportSequence);
        TraceTransport($"connect_start host={host} port={port} tls={useTls}");
        // Counters restart for this connection. Connected ticks stay 0 ("never") until the
        // handshake and the optional pre-connect write finish.
        Interlocked.Exchange(ref _receivedLines, 0);
        Interlocked.Exchange(ref _sentLines, 0);
        Interlocked.Exchange(ref _lastReceiveUtcTicks, 0);
        Interlocked.Exchange(ref _lastSendUtcTicks, 0);
        Interlocked.Exchange(ref _connectedUtcTicks, 0);

        TlsProtocol    = null;
        TlsCipherSuite = null;

        _tcpClient = new TcpClient();
        try { await _tcpClient.ConnectAsync(host, port, ct); }
        catch (Exception ex)
        {
            TraceTransport($"tcp_connect_failed kind={ExceptionKind(ex)} canceled={ct.IsCancellationRequested}");
            throw;
        }
        TraceTransport("tcp_connected " + SafeEndpoints());

        var netStream = _tcpClient.GetStream();

        if (useTls)
        {
            // leaveInnerStreamOpen is false, so disposing the SslStream also closes the network
            // stream.
            var sslStream = new SslStream(
                netStream,
                leaveInnerStreamOpen: false,
                userCertificateValidationCallback: allowInvalidCert
                    ? (_, _, _, _) => true
                    : null);

            // host is the target name used for SNI and for the certificate name check.
            try { await sslStream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct); }
            catch (Exception ex)
            {
                TraceTransport($"tls_failed kind={ExceptionKind(ex)} canceled={ct.IsCancellationRequested}");
                throw;
            }
            TraceTransport($"tls_ready protocol={sslStream.SslProtocol}");
            // Set only after a successful handshake. On failure both TLS properties stay null from
            // the reset above.
            TlsProtocol    = sslStream.SslProtocol.ToString();
            // NegotiatedCipherSuite can throw PlatformNotSupportedException on some platforms.
            try { TlsCipherSuite = sslStream.NegotiatedCipherSuite.ToString(); }
            catch (PlatformNotSupportedException) { TlsCipherSuite = null; }
            _stream = sslStream;
        }
        else
        {
            _stream = netStream;
        }

        // ReadLineAsync accepts CR, LF or CRLF endings, so server lines arrive without their
        // terminator.
        _reader = new StreamReader(_stream, Encoding.UTF8);
        if (preConnectLine is not null)
        {
            // An invalid line throws before any bytes are written.
            if (!IrcLineSafety.TryValidate(preConnectLine, out var preErr))
                throw new ArgumentException(preErr, nameof(preConnectLine));

            // Write the pre-connect line directly to the stream rather than going
            // through SendLineAsync, before the read loop and activity observer
            // are started.
            var preBytes = Encoding.UTF8.GetBytes(preConnectLine + "\n");
            await _stream.WriteAsync(preBytes, ct);
            await _stream.FlushAsync(ct);
        }
        // Uptime counts from here, after the handshake and the pre-connect write.
        Interlocked.Exchange(ref _connectedUtcTicks, DateTime.UtcNow.Ticks);

        // A fresh token source per connection. DisposeAsync cancels it to stop both background
        // tasks.
        _cts            = new CancellationTokenSource();
        _activityTask   = ObserveActivityAsync(_cts.Token);
        // Runs on the thread pool so ConnectAsync returns without waiting for server data.
        _readLoopTask   = Task.Run(() => ReadLoopAsync(_cts.Token));
        TraceTransport("read_loop_started");
    }

    // ── Read loop ─────────────────────────────────────────────────────────────

    private async Task ReadLoopAsync(CancellationToken ct)
    {
        try
        {
            // Runs until EOF, error or cancellation. EOF and errors raise Disconnected at most
            // once; _disconnectedFired is shared with the write path. Cancellation raises nothing.
            while (!ct.IsCancellationRequested)
            {
                string? line = await _reader!.ReadLineAsync(ct);
                if (line is null)
                {
                    TraceTransport($"read_eof {ActivitySnapshot()} canceled={ct.IsCancellationRequested} disposed={_disposed} {SafeEndpoints()}"); // clean EOF
                    // A null line means the remote side closed the stream. It is reported as an
                    // IOException.
                    if (!_disconnectedFired) { _disconnectedFired = true; Disconnected?.Invoke(new IOException("Connection closed by remote host.")); }
                    break;
                }
                // Blank lines still count as received and refresh the last-receive time, but they
                // are not delivered to LineReceived.
                Interlocked.Increment(ref _receivedLines);
                Interlocked.Exchange(ref _lastReceiveUtcTicks, DateTime.UtcNow.Ticks);
                if (line.Length != 0)
                {
                    // Callbacks run on the read-loop thread, so a slow handler delays every later
                    // line. Handlers taking 250 ms or more are traced with their command name.
                    var callbackStart = Stopwatch.GetTimestamp();
                    try { LineReceived?.Invoke(line); }
                    catch { /* consumer fault must not kill the read loop */ }
                    finally
                    {
                        var elapsed = Stopwatch.GetElapsedTime(callbackStart);
                        if (elapsed >= TimeSpan.FromMilliseconds(250))
                            Trace.WriteLine($"TorreTia IRC read callback slow: {elapsed.TotalMilliseconds:F0}ms; command={ReadCommandForDiagnostics(line)}");
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            TraceTransport($"read_canceled disposed={_disposed}");
            /* normal cancellation */
        }
        catch (Exception ex)
        {
            TraceTransport($"read_failed {ActivitySnapshot()} kind={ExceptionKind(ex)} canceled={ct.IsCancellationRequested} disposed={_disposed} {SafeEndpoints()}");
            if (!_disconnectedFired) { _disconnectedFired = true; Disconnected?.Invoke(ex); }
        }
    }

    private static string ReadCommandForDiagnostics(string raw)
    {
        int i = 0;
        if (raw.StartsWith('@'))
        {
            i = raw.IndexOf(' ');
            if (i < 0) return "tagged";
            i++;
        }
        if (i < raw.Length && raw[i] == ':')
        {
            i = raw.IndexOf(' ', i);
            if (i < 0) return "prefixed";
            i++;
        }
        while (i < raw.Length && raw[i] == ' ') i++;
        var end = raw.IndexOf(' ', i);
        if (end < 0) end = raw.Length;
        var count = Math.Min(end - i, 16);
        return count > 0 ? raw.Substring(i, count) : "unknown";
    }

    // ── Send ──────────────────────────────────────────────────────────────────

    /// <summary>
    /// Sends a single IRC line. CRLF is appended automatically.
    /// Thread-safe: concurrent calls are serialised with a semaphore.
    /// </summary>
    public async Task SendLineAsync(string line, CancellationToken ct = default)
    {
        // Before connect or after dispose the call returns without validating or sending anything.
        if (_disposed || _stream is null) return;
        if (!IrcLineSafety.TryValidate(line, out var lineError)) throw new ArgumentException(lineError, nameof(line));
        // Encoded before taking the lock, so the lock covers only the write. Example: 510 content
        // bytes plus CRLF is 512 on the wire.
        var bytes = Encoding.UTF8.GetBytes(line + "\r\n");

        // A disposed semaphore means shutdown is under way, so the send becomes a no-op.
        try { await _writeLock!.WaitAsync(ct); }
        catch (ObjectDisposedException) { return; }
        bool sentSuccessfully = false;
        try
        {
            // Re-check inside the lock: Dispose() may have run while we were waiting.
            if (_disposed || _stream is null) return;
            await _stream.WriteAsync(bytes, ct);
            await _stream.FlushAsync(ct);
            sentSuccessfully = true;
        }
        catch (ObjectDisposedException) { /* peer disposed concurrently - treat as clean exit */ }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Write failures are reported through Disconnected rather than thrown, so the caller
            // sees a normal return.
            TraceTransport($"write_failed {ActivitySnapshot()} kind={ExceptionKind(ex)} disposed={_disposed} {SafeEndpoints()}");
            if (!_disconnectedFired) { _disconnectedFired = true; Disconnected?.Invoke(ex); }
        }
        finally
        {
            // After dispose the semaphore may already be disposed, so a failed release is ignored.
            try { _writeLock!.Release(); }
            catch (ObjectDisposedException) { /* legitimate shutdown race */ }
        }

        // The counters and LineSent reflect only lines whose flush completed.
        if (sentSuccessfully)
        {
            Interlocked.Increment(ref _sentLines);
            Interlocked.Exchange(ref _lastSendUtcTicks, DateTime.UtcNow.Ticks);
            // LineSent subscribers are echo/logging callbacks. A bug there must
            // not make an already-written command appear to have failed.
            try { LineSent?.Invoke(line); }
            catch { }
        }
    }

    // ── Dispose ───────────────────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        // Order matters. Cancel first, then wait for both background tasks so neither touches the
        // reader or stream while they are disposed, then release resources.
        TraceTransport($"local_dispose_start {SafeEndpoints()} already_disposed={_disposed}");
        // Set first so that concurrent senders see it and return, both before and after the lock.
        _disposed = true;

        // Cancellation makes ReadLineAsync throw OperationCanceledException. The read loop treats
        // that as a normal exit, so a local dispose raises no Disconnected.
        try { _cts?.Cancel(); } catch { /* ignore */ }

        if (_activityTask is not null) { try { await _activityTask; } catch { } }
        if (_readLoopTask is not null) { try { await _readLoopTask; } catch { } }

        _reader?.Dispose();
        if (_stream is not null) await _stream.DisposeAsync();
        _tcpClient?.Dispose();
        _cts?.Dispose();
        // Because the lock is disposed here, ConnectAsync recreates it when _disposed is set.
        // Taking it first lets every sender already waiting get it, see _disposed and release it.
        try { await _writeLock!.WaitAsync(); } catch (ObjectDisposedException) { }
        _writeLock!.Dispose();

        // Cleared so a later ConnectAsync starts empty and the endpoint and TLS properties report
        // nothing.
        _reader = null; _stream = null; _tcpClient = null;
        _cts = null; _readLoopTask = null; _activityTask = null;
        TlsProtocol = null; TlsCipherSuite = null;
        TraceTransport("local_dispose_done");
    }
}
