using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;

namespace TorreTia.Core;

/// <summary>
/// One-shot receiver for a single DCC file offer, the mirror of <see cref="DccSendSession"/>. For an
/// active offer it connects to the sender; for a passive offer it listens on the port named in
/// <see cref="PassiveResponse"/> and the sender connects in. Every received chunk is acknowledged
/// with the absolute byte count, 32-bit big-endian.
/// </summary>
public sealed class DccReceiveSession : IAsyncDisposable
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan TransferIdleTimeout = TimeSpan.FromMinutes(2);
    private readonly DccOffer _offer;
    private TcpListener? _listener;
    private int _started;
    private readonly CancellationTokenSource _stop = new();
    private Task? _active;
    /// <summary>The offer to send back for a passive request, set by <see cref="PreparePassive"/>.</summary>
    public DccOffer? PassiveResponse { get; private set; }
    public event Action<long>? ProgressChanged;
    public event Action? Completed;
    public event Action<Exception>? Failed;

    public DccReceiveSession(DccOffer offer) => _offer = offer;

    /// <summary>
    /// Starts listening for a passive (reverse) offer and builds the reply that tells the sender
    /// where to connect. Port 0 lets the OS choose, so the real port is read back.
    /// </summary>
    public void PreparePassive(string advertisedIp, int port)
    {
        if (!_offer.IsPassiveRequest) throw new InvalidOperationException("The DCC offer is not a passive request.");
        if (_listener is not null) throw new InvalidOperationException("The passive DCC listener is already prepared.");
        if (!IPAddress.TryParse(advertisedIp, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.Broadcast)) throw new ArgumentException("Enter a valid IPv4 address (not 0.0.0.0).", nameof(advertisedIp));
        if (port is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        var listener = new TcpListener(IPAddress.Any, port); listener.Start(1);
        _listener = listener;
        PassiveResponse = _offer with { Ip = ip.ToString(), Port = ((IPEndPoint)listener.LocalEndpoint).Port };
    }

    /// <summary>Receives the whole file straight into <paramref name="savePath"/>.</summary>
    public Task RunAsync(string savePath) => RunAsync(savePath, CancellationToken.None, savePath, 0);

    /// <summary>
    /// Receives into <paramref name="partialPath"/>, continuing at <paramref name="resumeOffset"/>
    /// (agreed with the sender through DCC RESUME/ACCEPT), and moves it to <paramref name="savePath"/>
    /// once every byte has arrived. A failed or cancelled transfer leaves the partial for a later resume.
    /// </summary>
    public Task RunAsync(string savePath, CancellationToken cancellationToken, string partialPath, long resumeOffset)
    {
        // A second call throws, even after the first run has finished.
        if (Interlocked.Exchange(ref _started, 1) != 0) throw new InvalidOperationException("DCC receive sessions are one-shot.");
        _active = RunCoreAsync(savePath, partialPath, resumeOffset, cancellationToken);
        return _active;
    }

    private async Task RunCoreAsync(string savePath, string partialPath, long offset, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        string phase = _offer.IsPassiveRequest ? "passive-accept" : "active-connect";
        try
        {
            // Resume applies strictly between 0 and the file size, as the sender grants it.
            if (offset < 0 || (offset > 0 && offset >= _offer.FileSize)) throw new ArgumentOutOfRangeException(nameof(offset), "The DCC resume offset must lie inside the offered file.");
            linked.CancelAfter(ConnectTimeout);
            TcpClient client;
            if (_offer.IsPassiveRequest)
            {
                if (_listener is null) throw new InvalidOperationException("PreparePassive must be called before a passive DCC offer is received.");
                client = await _listener.AcceptTcpClientAsync(linked.Token).ConfigureAwait(false);
                // Stops listening after the first peer, so no second connection is accepted.
                _listener.Stop();
            }
            else
            {
                client = new TcpClient();
                try
                {
                    await client.ConnectAsync(_offer.Ip, _offer.Port, linked.Token).ConfigureAwait(false);
                }
                catch (SocketException ex) when (!linked.IsCancellationRequested)
                {
                    throw new IOException($"Could not connect to DCC sender at {_offer.Ip}:{_offer.Port}: {ex.Message}", ex);
                }
                finally
                {
                    if (!client.Connected) client.Dispose();
                }
            }
            using (client)
            {
                // Only idle I/O is bounded once connected, not the whole transfer.
                linked.CancelAfter(Timeout.InfiniteTimeSpan);
                Exception? failure = null;
                var file = new FileStream(partialPath, offset > 0 ? FileMode.Open : FileMode.Create, FileAccess.Write, FileShare.Read, 65536, FileOptions.Asynchronous);
                try
                {
                    if (offset > 0)
                    {
                        if (file.Length < offset) throw new IOException("The partial file is shorter than the agreed resume offset.");
                        // Bytes past the offset are not trusted; the sender sends them again.
                        file.SetLength(offset);
                        file.Seek(offset, SeekOrigin.Begin);
                    }
                    using var network = client.GetStream();
                    var buffer = new byte[32768];
                    var ack = new byte[4];
                    // The count is the absolute file position, so a resumed transfer starts at the offset.
                    long total = offset;
                    if (total > 0) ProgressChanged?.Invoke(total);
                    while (total < _offer.FileSize)
                    {
                        int read = await ReadChunkAsync(network, buffer, linked.Token).ConfigureAwait(false);
                        if (read == 0) throw new IOException($"The DCC sender closed the connection after {total} of {_offer.FileSize} bytes.");
                        total += read;
                        if (total > _offer.FileSize) throw new IOException("The DCC sender sent more data than it offered.");
                        await file.WriteAsync(buffer.AsMemory(0, read), linked.Token).ConfigureAwait(false);
                        // Acknowledgements are modulo 2^32, as the sender expects.
                        BinaryPrimitives.WriteUInt32BigEndian(ack, unchecked((uint)total));
                        await WriteAcknowledgementAsync(network, ack, linked.Token).ConfigureAwait(false);
                        ProgressChanged?.Invoke(total);
                    }
                    await file.FlushAsync(linked.Token).ConfigureAwait(false);
                }
                catch (Exception ex) { failure = ex; }
                await file.DisposeAsync();
                // The file is closed before the failure is rethrown with its original stack.
                if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
                if (!string.Equals(Path.GetFullPath(partialPath), Path.GetFullPath(savePath), StringComparison.Ordinal))
                    File.Move(partialPath, savePath, overwrite: true);
                Completed?.Invoke();
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested || ct.IsCancellationRequested) { }
        catch (OperationCanceledException) { Failed?.Invoke(new TimeoutException(phase == "passive-accept"
            ? "The DCC sender did not connect to the advertised passive port before the timeout. Check the advertised IP address and port forwarding."
            : $"Could not connect to DCC sender at {_offer.Ip}:{_offer.Port} before the connection timeout.")); }
        catch (Exception) when (_stop.IsCancellationRequested || ct.IsCancellationRequested) { }
        catch (Exception ex) { Failed?.Invoke(ex); }
        finally { _listener?.Stop(); }
    }

    public void Cancel()
    {
        // Can be called after DisposeAsync, when the token source is already disposed.
        try { _stop.Cancel(); _listener?.Stop(); } catch (ObjectDisposedException) { }
    }

    private static async Task<int> ReadChunkAsync(NetworkStream stream, byte[] buffer, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TransferIdleTimeout);
        try { return await stream.ReadAsync(buffer, deadline.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new TimeoutException("DCC sender stopped sending transfer data."); }
    }

    private static async Task WriteAcknowledgementAsync(NetworkStream stream, byte[] ack, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TransferIdleTimeout);
        try { await stream.WriteAsync(ack, deadline.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new TimeoutException("DCC sender stopped accepting acknowledgements."); }
    }

    public async ValueTask DisposeAsync()
    { Cancel(); if (_active is not null) await _active.ConfigureAwait(false); _stop.Dispose(); }
}
