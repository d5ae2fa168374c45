/*
 * Checks IrcClient events that Core derives from traffic. The first test puts two clients from the
 * shared ngIRCd in one channel. It shows that only a channel notice raises ChannelNoticeReceived,
 * that each incoming line counts as activity, and that removed handlers go silent. The second test
 * points a client at a scripted loopback server, which answers registration with WATCH and MONITOR
 * numerics, and records the resulting events in order.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using TorreTia.Core;
using TorreTia.Tests.Core;

namespace TorreTia.Tests.NetworkViewModel;

/// <summary>
/// The client events NetworkViewModel listens to that Core derives from its own traffic: channel
/// notices and activity against ngIRCd; WATCH and MONITOR numerics (which ngIRCd does not speak)
/// from a scripted loopback server.
/// </summary>
[Collection(NgircdCollection.Name)]
public sealed class ClientDerivedEventsTests(NgircdFixture server) : IAsyncLifetime
{
    private static int _next;
    private readonly TestClients _clients = new();
    /// <summary>
    /// A suffix such as 213d1 keeps nicks and channels unique between instances and between
    /// processes.
    /// </summary>
    private readonly string _id = $"{Environment.ProcessId % 1000}d{Interlocked.Increment(ref _next)}";

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync() => await _clients.DisposeAsync();

    private Task<IrcClient> Connect(ServerProfile profile) => _clients.Connect(profile);

    [Fact]
    public async Task ChannelNotice_IsReported_PrivateNoticeIsNot_AndRemovedHandlersStop()
    {
        var a = await Connect(server.Profile("cna" + _id));
        var b = await Connect(server.Profile("cnb" + _id));
        var channel = "#n" + _id;
        var joined = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Waiting until the first client sees the second one's JOIN ensures both are in the
        // channel before any notice is sent.
        a.ChannelJoined += e => { if (!e.IsSelf) joined.TrySetResult(); };
        await a.JoinAsync(channel);
        await Task.Delay(300);
        await b.JoinAsync(channel);
        await joined.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var notices = new List<ChanNoticeEventArgs>();
        var activity = 0;
        Action<ChanNoticeEventArgs> onNotice = e => { lock (notices) notices.Add(e); };
        Action onActivity = () => Interlocked.Increment(ref activity);
        b.ChannelNoticeReceived += onNotice;
        b.ActivityObserved += onActivity;
        var last = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        b.MessageReceived += m => { if (m.Text == "end") last.TrySetResult(); };

        await a.NoticeAsync(b.CurrentNick, "just you");
        await a.NoticeAsync(channel, "to the channel");
        // The PRIVMSG sent last marks the end: once it arrives on the same connection, the two
        // notices sent before it have been handled.
        await a.PrivmsgAsync(channel, "end");
        await last.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var notice = Assert.Single(notices);
        Assert.Equal((a.CurrentNick, "to the channel", false), (notice.Sender, notice.Text, notice.IsAction));
        // Three lines reached the second client, so activity is at least three.
        Assert.True(activity >= 3);

        b.ChannelNoticeReceived -= onNotice;
        b.ActivityObserved -= onActivity;
        var before = activity;
        var again = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // MessageReceived also fires for a channel notice. That gives a signal that the last
        // notice was processed while the other handlers were removed.
        b.MessageReceived += m => { if (m.Text == "again") again.TrySetResult(); };
        await a.NoticeAsync(channel, "again");
        await again.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Single(notices);
        Assert.Equal(before, activity);
    }

    [Fact]
    public async Task WatchAndMonitorNumerics_RaiseTheirEvents()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var script = Task.Run(async () =>
        {
            using var socket = await listener.AcceptTcpClientAsync();
            using var stream = socket.GetStream();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // No byte-order mark, so the first line the client reads starts with its prefix, and
            // CRLF line endings as IRC uses.
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
            // Skips the client's registration lines up to USER; the scripted replies start after
            // that.
            while (await reader.ReadLineAsync() is { } line && !line.StartsWith("USER ", StringComparison.Ordinal)) { }
            foreach (var line in new[]
            {
                ":fake 001 me :Welcome",
                ":fake 604 me alice a host.example 0 :is online",
                ":fake 601 me bob b host.example 0 :logged offline",
                ":fake 732 me :carol,dave!d@h",
                ":fake 734 me 2 erin,frank :Monitor list is full.",
                ":fake 733 me :End of MONITOR list",
            })
                await writer.WriteLineAsync(line);
            // Reading once more keeps the connection open until the client sends or closes, so the
            // replies are not cut off.
            await reader.ReadLineAsync();
        });

        var client = _clients.New(new ServerProfile
        {
            Name = "fake", Host = "127.0.0.1", Port = port, UseTls = false, UseTorreTiaGateway = false,
            Nickname = "me", AltNickname = "me_", Username = "tt", RealName = "t", AutoIdentify = false,
        });
        var seen = new List<string>();
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Add(string s) { lock (seen) seen.Add(s); }
        client.OnlineNotifyReceived += e => Add("on " + e.Nick);
        client.OfflineNotifyReceived += e => Add("off " + e.Nick);
        client.MonitorListReceived += e => Add($"list {e.Target} {e.Nick}");
        // RawLine is the unparsed line, so its last word is "full." from the trailing text.
        client.MonitorListFullReceived += e => Add("full " + e.RawLine.TrimStart(':').Split(' ')[^1]);
        client.MonitorUsageReceived += e => { Add("end"); done.TrySetResult(); };
        await client.ConnectAsync();
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // 604 and 601 map to online and offline. 732 splits its comma list into one entry per
        // nick, dropping the mask after "!". 734 raises the full event, and 733 ends the list.
        Assert.Equal(["on alice", "off bob", "list me carol", "list me dave", "full full.", "end"], seen);
    }
}
