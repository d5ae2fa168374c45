using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TorreTia.Core;

/// <summary>
/// One DCC CHAT connection: lines of UTF-8 text ended by LF. The offering side listens
/// (<see cref="ListenAndOffer"/>); the side that accepts an incoming offer connects to it
/// (<see cref="Connect"/>). Nothing happens on the network until <see cref="WaitForConnectionAsync"/>
/// is called, so the caller can subscribe to the events first.
/// </summary>
public sealed class DccChatSession : IAsyncDisposable
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMinutes(2);
    private readonly TcpListener? _listener;
    private readonly DccChatOffer? _remote;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly object _gate = new();
    private TcpClient? _client;
    private NetworkStream? _stream;
    private Task? _connect;
    private Task? _reading;
    public string PeerNick { get; }
    public event Action? Connected;
    public event Action<string>? LineReceived;
    /// <summary>Raised when the peer closes the connection (not after <see cref="Close"/>).</summary>
    public event Action? Disconnected;
    public event Action<Exception>? Failed;

    private DccChatSession(string peerNick, TcpListener? listener, DccChatOffer? remote)
    { PeerNick = peerNick; _listener = listener; _remote = remote; }

    /// <summary>
    /// Listens on <paramref name="port"/> (0 lets the OS choose) and returns the offer to send to
    /// <paramref name="peerNick"/>, advertising <paramref name="advertisedIPv4"/> and the real port.
    /// </summary>
    public static (DccChatSession Session, DccChatOffer Offer) ListenAndOffer(string peerNick, string advertisedIPv4, int port)
    {
        if (string.IsNullOrWhiteSpace(peerNick) || peerNick.IndexOfAny([' ', '\r', '\n', '\u0001']) >= 0) throw new ArgumentException("Invalid DCC chat partner.", nameof(peerNick));
        if (!IPAddress.TryParse(advertisedIPv4, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.Broadcast)) throw new ArgumentException("Enter a valid IPv4 address (not 0.0.0.0).", nameof(advertisedIPv4));
        if (port is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        var listener = new TcpListener(IPAddress.Any, port); listener.Start(1);
        var offer = new DccChatOffer(peerNick, ip.ToString(), ((IPEndPoint)listener.LocalEndpoint).Port);
        return (new DccChatSession(peerNick, listener, null), offer);
    }

    /// <summary>The accepting side of an incoming offer: connects to the address the offer names.</summary>
    public static DccChatSession Connect(DccChatOffer offer) => new(offer.PeerNick, null, offer);

    /// <summary>
    /// Accepts the peer (offering side) or connects to it (accepting side), raises
    /// <see cref="Connected"/> and starts reading lines. Failures are reported through
    /// <see cref="Failed"/>; repeated calls return the same task.
    /// </summary>
    public Task WaitForConnectionAsync()
    {
        lock (_gate) return _connect ??= ConnectCoreAsync();
    }

    private async Task ConnectCoreAsync()
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        deadline.CancelAfter(ConnectTimeout);
        try
        {
            TcpClient client;
            if (_listener is not null)
            {
                client = await _listener.AcceptTcpClientAsync(deadline.Token).ConfigureAwait(false);
                // Only the first peer is served.
                _listener.Stop();
            }
            else
            {
                client = new TcpClient();
                try { await client.ConnectAsync(_remote!.Ip, _remote.Port, deadline.Token).ConfigureAwait(false); }
                catch (SocketException ex) when (!deadline.IsCancellationRequested)
                {
                    client.Dispose();
                    throw new IOException($"Could not connect to DCC chat at {_remote!.Ip}:{_remote.Port}: {ex.Message}", ex);
                }
                catch { client.Dispose(); throw; }
            }
            lock (_gate)
            {
                // Close may have run while connecting; the new connection is then dropped.
                if (_stop.IsCancellationRequested) { client.Dispose(); return; }
                _client = client;
                _stream = client.GetStream();
            }
            Connected?.Invoke();
            _reading = ReadLoopAsync(_stream, _stop.Token);
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (OperationCanceledException)
        {
            Failed?.Invoke(new TimeoutException(_listener is not null
                ? "No one connected to the DCC chat port before the offer timed out. Check the advertised IP address and port forwarding."
                : $"Could not connect to DCC chat at {_remote!.Ip}:{_remote.Port} before the connection timeout."));
        }
        catch (Exception) when (_stop.IsCancellationRequested) { }
        catch (Exception ex) { Failed?.Invoke(ex); }
        finally { _listener?.Stop(); }
    }

    private async Task ReadLoopAsync(NetworkStream stream, CancellationToken ct)
    {
        // Yields first so Connected handlers and the caller run before any line is raised.
        await Task.Yield();
        try
        {
            using var reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
                LineReceived?.Invoke(line);
            if (!ct.IsCancellationRequested) Disconnected?.Invoke();
        }
        catch (Exception) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { Failed?.Invoke(ex); }
    }

    /// <summary>Sends one line; throws when the chat is not connected or the send fails.</summary>
    public async Task SendLineAsync(string line)
    {
        var stream = _stream;
        if (stream is null || _stop.IsCancellationRequested) throw new InvalidOperationException("The DCC chat is not connected.");
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        await _sendGate.WaitAsync(_stop.Token).ConfigureAwait(false);
        try { await stream.WriteAsync(bytes, _stop.Token).ConfigureAwait(false); }
        finally { _sendGate.Release(); }
    }

    /// <summary>Stops listening and closes the connection; raises no event.</summary>
    public void Close()
    {
        lock (_gate)
        {
            // Can be called after DisposeAsync, when the token source is already disposed.
            try { _stop.Cancel(); } catch (ObjectDisposedException) { }
            _listener?.Stop();
            _client?.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        Close();
        if (_connect is not null) await _connect.ConfigureAwait(false);
        if (_reading is not null) await _reading.ConfigureAwait(false);
        _stop.Dispose();
    }
}
