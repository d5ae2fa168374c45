/*
 * These tests run raw IrcClient members against the shared ngIRCd fixture. One test shows that
 * Configure decides where and under which nick the client connects, while the saved profile stays
 * unchanged. It also shows that a raw-line handler can join quietly once the welcome numeric
 * arrives. The other test shows that InvalidateRuntimeSnapshot drops the NAMES list kept from a
 * join.
 */
using TorreTia.Core;
using TorreTia.Tests.Core;

namespace TorreTia.Tests.CoreApp;

/// <summary>
/// The Core members the App's join scan and ChanServ drop use, against the shared ngIRCd.
/// </summary>
[Collection(NgircdCollection.Name)]
public sealed class AppSupportTests(NgircdFixture server)
{
    private static int _next;
    /// <summary>
    /// Gives each instance a suffix such as 213y1 (process id 48213, first instance), so nicks and
    /// channels stay distinct between tests and between test processes that share one server.
    /// </summary>
    private readonly string _id = $"{Environment.ProcessId % 1000}y{Interlocked.Increment(ref _next)}";

    [Fact]
    public async Task A_configured_probe_connects_directly_sees_raw_lines_and_joins_with_a_quiet_send()
    {
        // The profile points nowhere; Configure alone must take the client to the server.
        var saved = server.Profile("saved" + _id);
        (saved.Host, saved.Port) = ("unused.invalid", 1);
        await using var client = new IrcClient(saved);
        var channel = "#p" + _id;
        var joined = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Probe(string raw)
        {
            var msg = IrcMessage.Parse(raw);
            // JOIN goes out only after 001, when registration is done. The reply is recognised by
            // the client's own nick prefix.
            if (msg.Command == "001") client.SendQuiet("JOIN " + channel);
            else if (msg.Command == "JOIN" && raw.StartsWith(":probe" + _id + "!")) joined.TrySetResult();
        }
        client.PrivateLineReceived += Probe;

        client.Configure(server.Host, server.Port, "probe" + _id, "scan", null, false, null, null, true);
        await client.ConnectAsync();
        await joined.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal("probe" + _id, client.CurrentNick);
        Assert.Equal("saved" + _id, saved.Nickname);
        Assert.Equal("unused.invalid", saved.Host);
        client.PrivateLineReceived -= Probe;
    }

    [Fact]
    public async Task Invalidating_the_runtime_snapshot_forgets_the_kept_NAMES_list()
    {
        await using var client = new IrcClient(server.Profile("snap" + _id));
        var channel = "#s" + _id;
        var names = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.NamesEnd += _ => names.TrySetResult();
        await TestClients.Register(client);
        await client.JoinAsync(channel);
        await names.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.NotEmpty(client.GetLastNamesSnapshot(channel));

        client.InvalidateRuntimeSnapshot();

        Assert.Empty(client.GetLastNamesSnapshot(channel));
    }
}
