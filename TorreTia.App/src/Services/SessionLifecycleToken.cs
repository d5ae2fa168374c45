namespace TorreTia.App.Services;

/// <summary>
/// Marks one run of a network task (a join scan…) so that later steps can tell whether it was
/// cancelled or replaced. Each token gets a new generation number.
/// </summary>
public sealed class SessionLifecycleToken
{
    private static long _lastGeneration;
    private readonly CancellationTokenSource _cancellation = new();

    private SessionLifecycleToken(string purpose, string networkName, string host, int port, long generation)
    {
        Purpose = purpose;
        NetworkName = networkName;
        Host = host;
        Port = port;
        Generation = generation;
    }

    public string Purpose { get; }
    public string NetworkName { get; }
    public string Host { get; }
    public int Port { get; }
    public long Generation { get; }
    public bool IsCancelled => _cancellation.IsCancellationRequested;
    public CancellationToken Token => _cancellation.Token;

    public static SessionLifecycleToken Create(string purpose, string networkName, string host, int port)
        => new(purpose, networkName, host, port, Interlocked.Increment(ref _lastGeneration));

    public void Cancel() => _cancellation.Cancel();

    /// <summary>Throws OperationCanceledException once the run was cancelled.</summary>
    public void ThrowIfInvalid() => _cancellation.Token.ThrowIfCancellationRequested();
}
