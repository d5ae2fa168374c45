/*
 * Offers one local file to one peer over DCC, in one of two modes: listen on a TCP port for the
 * peer (active), or wait for the peer's passive reply and connect to the address it names. The
 * factory methods check the recipient, file, address and name, then build the DccOffer.
 * TryAcceptPassiveResponse and TryAuthorizeResume are called from message handling and share state
 * with the transfer under _resumeGate. RunAsync runs once: it waits for a connection within the
 * accept timeout, then streams the file from any resume offset. After each chunk it waits for
 * cumulative 32-bit big-endian acknowledgements before raising progress, completion or failure
 * events. Cancel and DisposeAsync stop the listener and end the run.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;

namespace TorreTia.Core;

public sealed class DccSendSession : IAsyncDisposable
{
    private readonly TcpListener _listener;
    private readonly string _path;
    /// <summary>
    /// Starts at 0 and is swapped atomically to 1 by the first RunAsync call, so any later call
    /// throws.
    /// </summary>
    private int _started;
    /// <summary>
    /// Completed by the first matching passive response. Asynchronous continuations keep the
    /// transfer from running inline inside TryAcceptPassiveResponse.
    /// </summary>
    private readonly TaskCompletionSource<DccOffer> _passiveReply = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// This field and _peerConnected are only touched under _resumeGate. A nonzero offset means a
    /// resume was already granted, and no second one is granted.
    /// </summary>
    private long _resumeOffset;
    private bool _peerConnected;
    private readonly object _resumeGate = new();
    /// <summary>
    /// Task of the single run, awaited by DisposeAsync before the stop token source is disposed.
    /// </summary>
    private Task? _active;
    public DccOffer Offer { get; }
    /// <summary>
    /// Bounds each single write and each acknowledgement read separately, not the whole transfer; a
    /// zero or negative value makes those steps throw.
    /// </summary>
    public TimeSpan TransferIdleTimeout { get; set; } = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Reports the total bytes the peer has confirmed, counting any resume offset.
    /// </summary>
    public event Action<long>? ProgressChanged;
    public event Action? Completed;
    public event Action<Exception>? Failed;

    /// <summary>
    /// Passive sessions pass a null listener, so every later use goes through the null-conditional
    /// operator.
    /// </summary>
    private DccSendSession(TcpListener? listener, DccOffer offer, string path)
    { _listener = listener!; Offer = offer; _path = path; }

    public static DccSendSession Create(string peerNick, string filePath, string advertisedIpv4, int port = 0)
    {
        if (string.IsNullOrWhiteSpace(peerNick) || peerNick.IndexOfAny([' ', '\r', '\n', '\u0001']) >= 0) throw new ArgumentException("Invalid DCC recipient.", nameof(peerNick));
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) throw new FileNotFoundException("The file to send was not found.", filePath);
        if (!IPAddress.TryParse(advertisedIpv4, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.Broadcast)) throw new ArgumentException("Enter a valid IPv4 address (not 0.0.0.0).", nameof(advertisedIpv4));
        if (port is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        var full = new FileInfo(filePath);
        if (!DccOffer.IsSafeOutgoingFileName(full.Name)) throw new ArgumentException("The filename is unsafe for a DCC offer (reserved name, control character, or unsupported punctuation).", nameof(filePath));
        // Port 0 lets the system choose a free port. The backlog is 1 because only one peer
        // connection is ever accepted.
        var listener = new TcpListener(IPAddress.Any, port); listener.Start(1);
        var actualPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        var offer = new DccOffer { PeerNick = peerNick, FileName = full.Name, FileSize = full.Length, Ip = ip.ToString(), Port = actualPort };
        return new DccSendSession(listener, offer, full.FullName);
    }

    public static DccSendSession CreateInPortRange(
        string peerNick,
        string filePath,
        string advertisedIpv4,
        int firstPort,
        int lastPort)
    {
        // The range must lie in 1024–65535, be ascending, and hold at most 1001 ports; for
        // example, 5000–6000 passes and 5000–6001 fails.
        if (firstPort is < 1024 or > 65535 || lastPort is < 1024 or > 65535 ||
            firstPort > lastPort || lastPort - firstPort > 1000)
            throw new ArgumentOutOfRangeException(nameof(firstPort),
                "DCC port range must be between 1024 and 65535, in ascending order, and span at most 1001 ports.");
        if (string.IsNullOrWhiteSpace(peerNick) || peerNick.IndexOfAny([' ', '\r', '\n', '\u0001']) >= 0)
            throw new ArgumentException("Invalid DCC recipient.", nameof(peerNick));
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            throw new FileNotFoundException("The file to send was not found.", filePath);
        if (!IPAddress.TryParse(advertisedIpv4, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork
            || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.Broadcast))
            throw new ArgumentException("Enter a valid IPv4 address (not 0.0.0.0).", nameof(advertisedIpv4));

        var full = new FileInfo(filePath);
        if (!DccOffer.IsSafeOutgoingFileName(full.Name))
            throw new ArgumentException("The filename is unsafe for a DCC offer (reserved name, control character, or unsupported punctuation).", nameof(filePath));

        int span = lastPort - firstPort + 1;
        // A random start spreads sessions over the range. For example, with 5000–5009 and a start
        // offset of 7, the probes are 5007, 5008, 5009, 5000 … 5006, so each port is tried exactly
        // once.
        int startOffset = RandomNumberGenerator.GetInt32(span);
        for (int probe = 0; probe < span; probe++)
        {
            int actualPort = firstPort + ((startOffset + probe) % span);
            var listener = new TcpListener(IPAddress.Any, actualPort);
            try
            {
                // Start throws SocketException if the port is taken; that listener is stopped and
                // the next port is tried.
                listener.Start(1);
                var offer = new DccOffer
                {
                    PeerNick = peerNick,
                    FileName = full.Name,
                    FileSize = full.Length,
                    Ip = ip.ToString(),
                    Port = actualPort
                };
                return new DccSendSession(listener, offer, full.FullName);
            }
            catch (SocketException)
            {
                listener.Stop();
            }
        }

        // Reached only when every port in the range failed to start.
        throw new IOException(
            $"No available DCC TCP listening port between {firstPort} and {lastPort}. Check other transfers and firewall settings.");
    }

    public static DccSendSession CreatePassive(string peerNick, string filePath)
    {
        if (string.IsNullOrWhiteSpace(peerNick) || peerNick.IndexOfAny([' ', '\r', '\n', '\u0001']) >= 0)
            throw new ArgumentException("Invalid DCC recipient.", nameof(peerNick));
        var full = new FileInfo(filePath);
        if (!full.Exists) throw new FileNotFoundException("The file to send was not found.", filePath);
        if (!DccOffer.IsSafeOutgoingFileName(full.Name)) throw new ArgumentException("The filename is unsafe for a DCC offer (reserved name, control character, or unsupported punctuation).", nameof(filePath));
        // The token is a decimal string in 1..int.MaxValue-1, because the upper bound is
        // exclusive. A passive response must echo it exactly.
        var token = RandomNumberGenerator.GetInt32(1, int.MaxValue).ToString(CultureInfo.InvariantCulture);
        var offer = new DccOffer { PeerNick = peerNick, FileName = full.Name, Ip = "0.0.0.0", Port = 0, FileSize = full.Length, PassiveToken = token };
        return new DccSendSession(null, offer, full.FullName);
    }

    public bool TryAcceptPassiveResponse(DccOffer response)
    {
        // The response is accepted only if it is passive and matches the nick (ignoring case) and
        // the token, file name and size (exactly), and only while the session is not cancelled.
        if (!Offer.IsPassiveRequest || !response.IsPassiveResponse ||
            !string.Equals(Offer.PeerNick, response.PeerNick, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Offer.PassiveToken, response.PassiveToken, StringComparison.Ordinal) ||
            !string.Equals(Offer.FileName, response.FileName, StringComparison.Ordinal) ||
            Offer.FileSize != response.FileSize || _stop.IsCancellationRequested) return false;
        // TrySetResult provides the required single accepted response semantics.
        return _passiveReply.TrySetResult(response);
    }

    /// <summary>
    /// Returns the first IPv4 unicast address of any up, non-loopback interface, in enumeration
    /// order, or an empty string when none exists.
    /// </summary>
    public static string GetSuggestedLocalIPv4() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(x => x.GetIPProperties().UnicastAddresses).Select(x => x.Address)
        .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x))?.ToString() ?? "";

    public bool TryAuthorizeResume(DccResumeMessage request)
    {
        // Resume applies only to active offers on the same port, file and nick. The offset must
        // lie strictly inside the file; for a 1000-byte file, 1 through 999 are accepted.
        if (Offer.IsPassiveRequest || request.Verb != "RESUME" || request.Port != Offer.Port ||
            !request.FileName.Equals(Offer.FileName, StringComparison.Ordinal) ||
            !request.PeerNick.Equals(Offer.PeerNick, StringComparison.OrdinalIgnoreCase) ||
            request.Offset <= 0 || request.Offset >= Offer.FileSize) return false;
        lock (_resumeGate)
        {
            // Refused once the peer has connected, because the transfer already read its start
            // offset, or once a resume was already granted.
            if (_peerConnected || _resumeOffset != 0 || _stop.IsCancellationRequested) return false;
            // The file must still exist and be the offered length, or seeking to the offset would
            // send the wrong data.
            if (!File.Exists(_path) || new FileInfo(_path).Length != Offer.FileSize)
                return false;
            _resumeOffset = request.Offset;
            return true;
        }
    }

    public Task RunAsync(TimeSpan acceptTimeout, CancellationToken cancellationToken = default)
    {
        if (Interlocked.Exchange(ref _started, 1) != 0) throw new InvalidOperationException("DCC SEND sessions are one-shot.");
        _active = RunCoreAsync(acceptTimeout, cancellationToken);
        return _active;
    }

    private async Task RunCoreAsync(TimeSpan acceptTimeout, CancellationToken ct)
    {
        // Combines the caller's token with Cancel; the accept timeout is also set on this combined
        // source.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        // Phase selects the timeout message if the connect stage times out.
        string phase = Offer.IsPassiveRequest ? "passive-reply" : "active-accept";
        try
        {
            // Thrown inside the try, so an invalid timeout is reported through Failed instead of
            // escaping to the caller.
            if (acceptTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(acceptTimeout), "DCC offer connection timeout must be positive.");
            linked.CancelAfter(acceptTimeout);
            TcpClient client;
            if (Offer.IsPassiveRequest)
            {
                var response = await _passiveReply.Task.WaitAsync(linked.Token).ConfigureAwait(false);
                phase = $"passive-connect:{response.Ip}:{response.Port}";
                client = new TcpClient();
                try
                {
                    await client.ConnectAsync(response.Ip, response.Port, linked.Token).ConfigureAwait(false);
                }
                catch (SocketException ex) when (!linked.IsCancellationRequested)
                {
                    throw new IOException(
                        $"Could not connect to passive DCC receiver at {response.Ip}:{response.Port}: {ex.Message}",
                        ex);
                }
                finally
                {
                    // Keeps the client only after a successful connect; on failure or cancellation
                    // it is disposed here.
                    if (!client.Connected) client.Dispose();
                }
            }
            else
            {
                client = await _listener.AcceptTcpClientAsync(linked.Token).ConfigureAwait(false);
                // Stops the listener after the single accept so no further peer can connect.
                _listener.Stop();
            }
            using (client)
            {
                long offset;
                // Setting the flag and reading the offset under one lock means a concurrent resume
                // is either seen here or refused afterwards.
                lock (_resumeGate) { _peerConnected = true; offset = _resumeOffset; }
                // Once the peer is connected, bound idle I/O only (per acknowledgement/write), not the
                // whole potentially legitimately long transfer. Clear the offer timeout now so a long but
                // actively-progressing transfer is not aborted at the offer deadline.
                linked.CancelAfter(Timeout.InfiniteTimeSpan);
                Exception? failure = null;
                var file = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan);
                    try
                    {
                        // Guards against the file changing size between the offer and the
                        // connection.
                        if (file.Length != Offer.FileSize) throw new IOException("The selected file changed after the offer was sent.");
                        if (offset > 0) file.Seek(offset, SeekOrigin.Begin);
                        var network = client.GetStream();
                        try {
                        var buffer = new byte[32768];
                        var ack = new byte[4];
                        // total counts bytes sent and acked counts bytes confirmed; both start at
                        // the resume offset, treating the peer's acknowledgement as an absolute
                        // file position.
                        long total = offset, acked = offset;
                        if (total > 0) ProgressChanged?.Invoke(total);
                        while (true)
                        {
                            int read = await file.ReadAsync(buffer, linked.Token).ConfigureAwait(false);
                            if (read == 0) break;
                            await WriteChunkAsync(network, buffer.AsMemory(0, read), linked.Token).ConfigureAwait(false);
                            total += read;
                            // After each chunk, four-byte acknowledgements are read until every
                            // sent byte is confirmed.
                            do
                            {
                                await ReadAcknowledgementAsync(network, ack, linked.Token).ConfigureAwait(false);
                                var reported = BinaryPrimitives.ReadUInt32BigEndian(ack);
                                // The unsigned subtraction wraps past 4 GiB. For example, if acked
                                // is 4294967290 and total is 4294967300, the peer reports 4, and 4
                                // − 0xFFFFFFFA wraps to 10, which equals claimed.
                                var delta = unchecked(reported - (uint)acked);
                                // DCC acknowledgements are modulo 2^32. Require cumulative, in-order progress.
                                long claimed = total - acked;
                                // Zero means a repeated acknowledgement; more than claimed means
                                // bytes not yet sent were confirmed. Either one ends the transfer.
                                if (delta == 0 || delta > claimed) throw new IOException("DCC peer returned an invalid or out-of-order transfer acknowledgement.");
                                acked += delta;
                            } while (acked < total);
                            // A replay of previously confirmed low-32-bit blocks is not progress.
                            ProgressChanged?.Invoke(total);
                        }
                        // Raised only after end of file with every byte confirmed.
                        Completed?.Invoke();
                        } finally {
                            if (network != null)
                                network.Dispose();
                        }
                    }
                    catch (Exception ex) { failure = ex; }
                if (file != null)
                    await file.DisposeAsync();
                if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested || ct.IsCancellationRequested) { }
        catch (OperationCanceledException) { Failed?.Invoke(new TimeoutException(phase switch
        {
            "passive-reply" => "Passive DCC recipient did not reply to the file offer before the connection timeout.",
            "active-accept" => "No recipient connected to the outgoing DCC listening port before the offer timed out. Check the advertised IP address and port forwarding.",
            _ => "Could not connect to passive DCC receiver at " + phase["passive-connect:".Length..] + " before the connection timeout. Check the recipient's advertised address and listening port."
        })); }
        catch (Exception) when (_stop.IsCancellationRequested || ct.IsCancellationRequested) { }
        catch (Exception ex) { Failed?.Invoke(ex); }
        finally { _listener?.Stop(); }
    }

    public void Cancel()
    {
        // Tolerates being called after DisposeAsync has disposed the token source.
        try { _stop.Cancel(); _listener?.Stop(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Each acknowledgement gets its own deadline. Only that deadline becomes TimeoutException,
    /// while cancellation of ct passes through as OperationCanceledException.
    /// </summary>
    private async Task ReadAcknowledgementAsync(NetworkStream stream, byte[] ack, CancellationToken ct)
    {
        if (TransferIdleTimeout <= TimeSpan.Zero) throw new InvalidOperationException("DCC idle timeout must be positive.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TransferIdleTimeout);
        try { await stream.ReadExactlyAsync(ack, deadline.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new TimeoutException("DCC recipient stopped acknowledging transfer data."); }
    }

    /// <summary>
    /// Same per-call deadline as for acknowledgements, applied to one chunk write.
    /// </summary>
    private async Task WriteChunkAsync(NetworkStream stream, ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        if (TransferIdleTimeout <= TimeSpan.Zero) throw new InvalidOperationException("DCC idle timeout must be positive.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TransferIdleTimeout);
        try { await stream.WriteAsync(data, deadline.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new TimeoutException("DCC recipient stopped accepting transfer data."); }
    }

    /// <summary>
    /// Cancels, then waits for the run to finish before disposing the token source it still uses.
    /// </summary>
    public async ValueTask DisposeAsync()
    { Cancel(); if (_active is not null) await _active.ConfigureAwait(false); _stop.Dispose(); }
}
