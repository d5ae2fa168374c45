/*
 * Runs the endpoint probe against the network profile's host, port and TLS settings, then adds one
 * more stage for the live IRC session. That stage passes with the server and lag when connected,
 * and is skipped otherwise.
 */
using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

public static partial class ConnectionDiagnosticsService
{
    /// <summary>The endpoint checks for the network's server (or bouncer), then the state of its live IRC session.</summary>
    public static async Task<List<ConnectionDiagnosticResult>> RunAsync(NetworkViewModel network, CancellationToken cancellationToken)
    {
        var profile = network.Profile;
        // Probes the configured host and port afresh, not the connection the session is already
        // using.
        var results = await ProbeEndpointAsync(profile.Host, profile.Port, profile.UseTls, profile.AllowInvalidCert, cancellationToken).ConfigureAwait(false);
        results.Add(network.State == Core.ConnectionState.Connected
            ? new ConnectionDiagnosticResult
            {
                Stage = "IRC session",
                Status = "PASS",
                Detail = $"Connected to {network.ConnectedServerDisplay}" + (network.LastLag is { } lag ? $", lag {lag.TotalMilliseconds:0} ms" : ", lag not measured yet"),
            }
            : new ConnectionDiagnosticResult
            {
                Stage = "IRC session",
                Status = "SKIP",
                Detail = $"Not connected now ({network.State}).",
            });
        return results;
    }
}
