/*
 * Drives ConnectionDiagnosticsService.ProbeEndpointAsync at loopback listeners and checks the
 * stages it reports: DNS, TCP connect, and a TLS handshake only when TLS is asked for. Once a
 * stage fails, the later ones come back as SKIP. Ports come from binding to port 0, so the system
 * picks a free one.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TorreTia.App.Services;

namespace TorreTia.Tests.Services;

public class ConnectionDiagnosticsTests
{
    [Fact]
    public async Task ProbePassesAnOpenPortAndStopsAtAClosedOne()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var open = await ConnectionDiagnosticsService.ProbeEndpointAsync("localhost", port, useTls: false, allowInvalidCert: false, CancellationToken.None);
        // Stopping the listener leaves the same port closed for the second probe.
        listener.Stop();
        // Without TLS there are only two stages: DNS and TCP connect.
        Assert.Equal(["PASS", "PASS"], open.Select(r => r.Status));

        var closed = await ConnectionDiagnosticsService.ProbeEndpointAsync("localhost", port, useTls: true, allowInvalidCert: false, CancellationToken.None);
        Assert.Equal(["DNS:PASS", "TCP connect:FAIL", "TLS handshake:SKIP"], closed.Select(r => r.Stage + ":" + r.Status));
    }

    [Fact]
    public async Task BlankHostFailsTheNameLookup()
    {
        // A host of a single space fails at DNS, so the connect is skipped.
        var results = await ConnectionDiagnosticsService.ProbeEndpointAsync(" ", 6667, useTls: false, allowInvalidCert: false, CancellationToken.None);
        Assert.Equal(["DNS:FAIL", "TCP connect:SKIP"], results.Select(r => r.Stage + ":" + r.Status));
    }

    [Fact]
    public async Task SelfSignedServerPassesTlsOnlyWhenTheProfileAllowsInvalidCertificates()
    {
        using var key = RSA.Create(2048);
        using var made = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Exporting to PFX and loading it back gives a certificate with its private key loaded,
        // which AuthenticateAsServerAsync needs.
        using var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Accepts connections until listener.Stop makes the accept throw. A failed handshake, as
        // when the client rejects the certificate, is swallowed so the loop can serve the next
        // probe.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
                using (client)
                using (var tls = new SslStream(client.GetStream()))
                    try { await tls.AuthenticateAsServerAsync(certificate); } catch { }
            }
        });

        var verified = await ConnectionDiagnosticsService.ProbeEndpointAsync("localhost", port, useTls: true, allowInvalidCert: false, CancellationToken.None);
        var allowed = await ConnectionDiagnosticsService.ProbeEndpointAsync("localhost", port, useTls: true, allowInvalidCert: true, CancellationToken.None);
        listener.Stop();
        Assert.Equal("TLS handshake:FAIL", verified[^1].Stage + ":" + verified[^1].Status);
        Assert.Equal("TLS handshake:PASS", allowed[^1].Stage + ":" + allowed[^1].Status);
    }
}
