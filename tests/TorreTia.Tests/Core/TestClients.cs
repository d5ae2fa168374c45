using TorreTia.Core;

namespace TorreTia.Tests.Core;

/// <summary>
/// The IrcClients one test opens, all disposed when the test ends. <see cref="Connect"/> waits
/// (15 s at most) until the server has registered the client; <see cref="Register"/> does that
/// for a client the test holds itself.
/// </summary>
public sealed class TestClients : IAsyncDisposable
{
    private readonly List<IrcClient> _clients = new();

    /// <summary>A client for the profile, not yet connected.</summary>
    public IrcClient New(ServerProfile profile)
    {
        var client = new IrcClient(profile);
        _clients.Add(client);
        return client;
    }

    public async Task<IrcClient> Connect(ServerProfile profile)
    {
        var client = New(profile);
        await Register(client);
        return client;
    }

    /// <summary>Connects the client and waits (15 s at most) until the server has registered it.</summary>
    public static async Task Register(IrcClient client)
    {
        var registered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.Registered += () => registered.TrySetResult();
        await client.ConnectAsync();
        await registered.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var client in _clients) await client.DisposeAsync();
    }
}
