using System.Net;
using System.Net.Sockets;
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
        var open = await ConnectionDiagnosticsService.ProbeEndpointAsync("localhost", port, useTls: false, CancellationToken.None);
        listener.Stop();
        Assert.Equal(["PASS", "PASS"], open.Select(r => r.Status));

        var closed = await ConnectionDiagnosticsService.ProbeEndpointAsync("localhost", port, useTls: true, CancellationToken.None);
        Assert.Equal(["DNS:PASS", "TCP connect:FAIL", "TLS handshake:SKIP"], closed.Select(r => r.Stage + ":" + r.Status));
    }
}
