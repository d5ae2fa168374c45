/*
 * Checks reachability one stage at a time, each stage timed with a shared stopwatch and limited to
 * 10 seconds: name lookup, then a TCP connect to the first address found, then an optional TLS
 * handshake on that socket. Each result records a stage name, a PASS, FAIL or SKIP status, the
 * time taken and a detail line. When a stage fails, the stages after it are added as SKIP and the
 * probe returns, so a caller always gets a result for every stage that applies.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace TorreTia.App.Services;

/// <summary>One stage of a connection check: what was tried, PASS/FAIL/SKIP, how long, and what was seen.</summary>
public sealed class ConnectionDiagnosticResult
{
    public required string Stage { get; init; }
    public required string Status { get; init; }
    public required string Detail { get; init; }
    public TimeSpan Duration { get; init; }
    /// <summary>
    /// Under a second shows whole milliseconds, such as "850 ms". Otherwise it shows seconds with
    /// one decimal, so 1,234 ms becomes "1.2 s".
    /// </summary>
    public string DurationText => Duration.TotalMilliseconds < 1000
        ? $"{Duration.TotalMilliseconds:0} ms"
        : $"{Duration.TotalSeconds:0.0} s";
}

/// <summary>
/// Checks that an IRC server can be reached: name lookup, TCP connect, then (when used) the TLS
/// handshake. Each stage after a failed one is skipped.
/// </summary>
public static partial class ConnectionDiagnosticsService
{
    /// <summary>
    /// WaitAsync turns a stage that runs past this limit into a TimeoutException, which that
    /// stage's catch reports as FAIL.
    /// </summary>
    private static readonly TimeSpan StageTimeout = TimeSpan.FromSeconds(10);

    public static async Task<List<ConnectionDiagnosticResult>> ProbeEndpointAsync(string host, int port, bool useTls, bool allowInvalidCert, CancellationToken cancellationToken)
    {
        var results = new List<ConnectionDiagnosticResult>();
        // A null host becomes empty and is rejected as a DNS failure just below.
        host = (host ?? "").Trim();

        var watch = Stopwatch.StartNew();
        IPAddress[] addresses;
        try
        {
            if (host.Length == 0) throw new ArgumentException("No server host is set.");
            // A literal IP address skips the lookup but is still reported as a passing DNS stage.
            addresses = IPAddress.TryParse(host, out var literal)
                ? [literal]
                : await Dns.GetHostAddressesAsync(host, cancellationToken).WaitAsync(StageTimeout, cancellationToken).ConfigureAwait(false);
            // An empty lookup result is turned into a HostNotFound error so it fails like any
            // other failed lookup.
            if (addresses.Length == 0) throw new SocketException((int)SocketError.HostNotFound);
            // Shows at most the first four addresses.
            results.Add(Pass("DNS", watch, $"{host} → {string.Join(", ", addresses.Take(4).Select(a => a.ToString()))}"));
        }
        catch (Exception ex) when (ex is SocketException or TimeoutException or ArgumentException)
        {
            results.Add(Fail("DNS", watch, $"Could not resolve {host}: {ex.Message}"));
            results.Add(Skip("TCP connect"));
            if (useTls) results.Add(Skip("TLS handshake"));
            return results;
        }

        watch.Restart();
        // The socket is created for the first address's family, IPv4 or IPv6. Only that address is
        // tried.
        using var client = new TcpClient(addresses[0].AddressFamily);
        try
        {
            await client.ConnectAsync(addresses[0], port, cancellationToken).AsTask().WaitAsync(StageTimeout, cancellationToken).ConfigureAwait(false);
            results.Add(Pass("TCP connect", watch, $"Connected to {addresses[0]}:{port}"));
        }
        catch (Exception ex) when (ex is SocketException or TimeoutException)
        {
            results.Add(Fail("TCP connect", watch, $"Could not connect to {addresses[0]}:{port}: {ex.Message}"));
            if (useTls) results.Add(Skip("TLS handshake"));
            return results;
        }

        // Without TLS the result list ends after the TCP stage.
        if (!useTls) return results;

        watch.Restart();
        try
        {
            // The SslStream takes over the TCP client's stream and closes it when disposed.
            await using var tls = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
            // When invalid certificates are allowed, the callback accepts any certificate, so the
            // handshake can pass with a bad certificate.
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host, RemoteCertificateValidationCallback = allowInvalidCert ? (_, _, _, _) => true : null }, cancellationToken)
                .WaitAsync(StageTimeout, cancellationToken).ConfigureAwait(false);
            var certificate = tls.RemoteCertificate;
            results.Add(Pass("TLS handshake", watch,
                $"{tls.SslProtocol}, certificate for {certificate?.Subject ?? "(none)"}" +
                (certificate is null ? "" : $", expires {certificate.GetExpirationDateString()}")));
        }
        catch (Exception ex) when (ex is System.Security.Authentication.AuthenticationException or IOException or TimeoutException)
        {
            results.Add(Fail("TLS handshake", watch, $"TLS with {host} failed: {ex.Message}"));
        }
        return results;
    }

    private static ConnectionDiagnosticResult Pass(string stage, Stopwatch watch, string detail)
        => new() { Stage = stage, Status = "PASS", Detail = detail, Duration = watch.Elapsed };

    private static ConnectionDiagnosticResult Fail(string stage, Stopwatch watch, string detail)
        => new() { Stage = stage, Status = "FAIL", Detail = detail, Duration = watch.Elapsed };

    /// <summary>
    /// Skipped stages have a zero duration.
    /// </summary>
    private static ConnectionDiagnosticResult Skip(string stage)
        => new() { Stage = stage, Status = "SKIP", Detail = "Not tried because an earlier stage failed." };
}
