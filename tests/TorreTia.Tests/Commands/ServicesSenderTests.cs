/*
 * Drives the client's services, oper and NAMES senders against a scripted in-process server and
 * checks the exact line each one writes. It also covers DALnet addressing, the result of a send
 * when unconnected, the armed DROP confirmation and channel status checks. ConnectAsync builds a
 * fresh scripted server and registered client for each test, optionally under a chosen network
 * name, and each test disposes both. The last test uses the shared real server from the collection
 * fixture instead, with one client taking the ChanServ nick so it can see the message arrive.
 */
using TorreTia.Core;
using TorreTia.Tests.Core;

namespace TorreTia.Tests.Commands;

/// <summary>
/// The services, oper and NAMES senders of IrcClient: the line that reaches a scripted server
/// (Core's test peer) is the one the command means, and on the shared ngIRCd a services command
/// reaches the services nick.
/// </summary>
[Collection(NgircdCollection.Name)]
public class ServicesSenderTests(NgircdFixture ngircd)
{
    /// <summary>
    /// Setting profile.Name before the client is built lets a test choose the network that the
    /// client's services addressing keys on.
    /// </summary>
    private static async Task<(ScriptedIrcServer Server, IrcClient Client)> ConnectAsync(string networkName = "TestNet")
    {
        var server = new ScriptedIrcServer();
        var profile = server.Profile();
        profile.Name = networkName;
        var client = new IrcClient(profile);
        await server.Register(client);
        return (server, client);
    }

    /// <summary>
    /// Matches the whole line exactly, so an extra or missing word fails.
    /// </summary>
    private static Task Expect(ScriptedIrcServer server, string line) => server.Expect(l => l == line);

    /// <summary>
    /// Each row is a label, a send call and the line that must reach the server; the label only
    /// names the row in test output. The rows fix normalisation: verbs are upper-cased, an empty
    /// reason leaves no trailing space, a ban given a mask puts the mask where the nick would be,
    /// and oper arguments are trimmed.
    /// </summary>
    public static TheoryData<string, Func<IrcClient, Task>, string> Sends => new()
    {
        { "chanserv", c => c.SendChatServAsync("HOP #moss LIST"), "PRIVMSG ChanServ :HOP #moss LIST" },
        { "nickserv", c => c.SendNickServCommandAsync("INFO bob"), "PRIVMSG NickServ :INFO bob" },
        { "kick with reason", c => c.ChanServCommandAsync("bkick", "#moss", "bob", "go away", false), "PRIVMSG ChanServ :BKICK #moss bob go away" },
        { "kick without reason", c => c.ChanServCommandAsync("KICK", "#moss", "bob", "", true), "PRIVMSG ChanServ :KICK #moss bob" },
        { "ban by mask", c => c.ChanServCommandAsync("BAN", "#moss", "bob", "*!*@bad.host", false), "PRIVMSG ChanServ :BAN #moss *!*@bad.host" },
        { "quiet by nick", c => c.ChanServCommandAsync("QUIET", "#moss", "bob", "", true), "PRIVMSG ChanServ :QUIET #moss bob" },
        { "why without WHY", c => c.ChanServWhyAsync("#moss", "bob", ""), "PRIVMSG ChanServ :ACCESS #moss LIST" },
        { "register", c => c.RegisterChannelAsync("#moss"), "PRIVMSG ChanServ :REGISTER #moss" },
        { "info", c => c.RegistrationInfoAsync("#moss"), "PRIVMSG ChanServ :INFO #moss" },
        { "access refresh", c => c.RefreshChanServAccessListAsync("#moss"), "PRIVMSG ChanServ :ACCESS #moss LIST" },
        { "akick list", c => c.RequestAkickListAsync("#moss"), "PRIVMSG ChanServ :AKICK #moss LIST" },
        { "access set", c => c.SetChannelAccessAsync("#moss", "AOP", "true"), "PRIVMSG ChanServ :ACCESS #moss SET AOP" },
        { "invite me", c => c.InviteMeAsync("#moss"), "PRIVMSG ChanServ :INVITE #moss" },
        { "kline", c => c.RunOperCommandAsync("kline", " *@bad.host :spam "), "KLINE *@bad.host :spam" },
        { "bare oper verb", c => c.RunOperCommandAsync("dns", ""), "DNS" },
        { "check", c => c.CheckUserAsync("nick bob"), "CHECK nick bob" },
        { "sanick", c => c.ForceNickAsync("bob", "bobby"), "SANICK bob bobby" },
        { "globops", c => c.SendOpersAsync("globops", "hello opers"), "GLOBOPS :hello opers" },
        { "rehash", c => c.RehashAsync(""), "REHASH" },
        { "wallops", c => c.WallopsAsync("all hands"), "WALLOPS :all hands" },
        { "die", c => c.DieAsync("irc.test"), "DIE irc.test" },
        { "restart", c => c.RestartAsync(null), "RESTART" },
        { "names", c => c.RequestNamesAsync("#moss"), "NAMES #moss" },
        { "mode with arguments", c => c.SetModesAsync("#moss", "+ov", ["bob", "amy"]), "MODE #moss +ov bob amy" },
    };

    [Theory]
    [MemberData(nameof(Sends))]
    public async Task A_sender_puts_the_meant_line_on_the_wire(string _, Func<IrcClient, Task> send, string expected)
    {
        var (server, client) = await ConnectAsync();
        // Nested await using disposes the client before the server, so the client closes while its
        // peer is still there.
        await using (server)
        await using (client)
        {
            await send(client);
            await Expect(server, expected);
        }
    }

    [Fact]
    public async Task On_DALnet_services_are_addressed_at_services_dal_net_and_WHY_takes_the_entry()
    {
        var (server, client) = await ConnectAsync("DALnet");
        await using var _ = server;
        await using var __ = client;
        Assert.True(await client.ChanServWhyAsync("#moss", "bob", "3"));
        await Expect(server, "PRIVMSG ChanServ@services.dal.net :WHY #moss bob 3");
        await client.SendNickServCommandAsync("INFO bob");
        await Expect(server, "PRIVMSG NickServ@services.dal.net :INFO bob");
    }

    [Fact]
    public async Task ChanServ_sends_report_false_without_a_connection()
    {
        // This client never connected, so the send returns false, and the awaited call shows it
        // does so without throwing.
        await using var client = new IrcClient(new ServerProfile());
        Assert.False(await client.SendChatServAsync("INFO #moss"));
    }

    [Fact]
    public async Task An_armed_drop_answers_ChanServs_confirmation_request_and_a_cleared_one_does_not()
    {
        var (server, client) = await ConnectAsync();
        await using var _ = server;
        await using var __ = client;
        // Arming two channels and clearing one checks that clearing works per channel.
        await client.ConcealChanServDropConfirmationRequestAsync("#moss", "#moss");
        await client.ConcealChanServDropConfirmationRequestAsync("#kept", "#kept");
        client.ClearChanServDropConfirmationRequest("#kept");
        // The cleared channel's request arrives first, and Expect returns the first DROP line, so
        // any answer to #kept would fail the equality below.
        await server.Send(
            ":ChanServ!s@services NOTICE me :Please confirm by replying with /msg ChanServ DROP #kept K1",
            ":ChanServ!s@services NOTICE me :Please confirm by replying with /msg ChanServ DROP #moss ab12");
        // The reply repeats the channel and the confirmation code taken from the notice.
        Assert.Equal("PRIVMSG ChanServ :DROP #moss ab12", await server.Expect(l => l.Contains(" :DROP ")));
    }

    [Fact]
    public async Task Only_a_status_holder_can_moderate_a_channel()
    {
        var (server, client) = await ConnectAsync();
        await using var _ = server;
        await using var __ = client;
        // In the 353 replies, our own nick carries @ only in #ops; in #plain another member holds
        // it.
        await server.Send(
            ":me!u@h JOIN #ops", ":irc.test 353 me = #ops :@me bob", ":irc.test 366 me #ops :End of NAMES",
            ":me!u@h JOIN #plain", ":irc.test 353 me = #plain :me @bob", ":irc.test 366 me #plain :End of NAMES");
        // The status is read only after Sync, since the client handles the sent lines
        // asynchronously.
        await server.Sync();
        Assert.True(client.CanModerateChannel("#ops"));
        Assert.False(client.CanModerateChannel("#plain"));
        // A channel the client never joined counts as one it cannot moderate.
        Assert.False(client.CanModerateChannel("#elsewhere"));
    }

    [Fact]
    public async Task On_a_real_server_a_ChanServ_command_reaches_the_ChanServ_nick()
    {
        await using var chanServ = new IrcClient(ngircd.Profile("ChanServ"));
        // The process-id suffix keeps this nick apart from other test runs on the shared server.
        await using var user = new IrcClient(ngircd.Profile("csuser" + Environment.ProcessId % 1000));
        foreach (var client in new[] { chanServ, user })
            await TestClients.Register(client);
        // RunContinuationsAsynchronously stops the awaiting test from running inline on the thread
        // that raises the client's event.
        var received = new TaskCompletionSource<ChatMessageEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only a message starting with ACCESS completes the wait, so other messages reaching this
        // client are ignored.
        chanServ.MessageReceived += e => { if (e.Text.StartsWith("ACCESS ", StringComparison.Ordinal)) received.TrySetResult(e); };

        Assert.True(await user.SendChatServAsync("ACCESS #moss LIST"));
        // The ten-second cap makes a lost message fail the test instead of hanging it.
        var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((user.CurrentNick, "ACCESS #moss LIST"), (message.FromNick, message.Text));
    }
}
