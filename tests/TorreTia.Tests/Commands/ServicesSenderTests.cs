using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TorreTia.Core;

namespace TorreTia.Tests.Commands;

/// <summary>
/// The services, oper and NAMES senders of IrcClient, against a raw listener that plays the
/// server: it welcomes the client and records every line that reaches it.
/// </summary>
public class ServicesSenderTests
{
    private sealed class RawServer : IAsyncDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.IPv6Any, 0);
        private readonly BlockingCollection<string> _lines = new();
        private StreamWriter? _writer;
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public RawServer()
        {
            _listener.Server.DualMode = true;
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            using var tcp = await _listener.AcceptTcpClientAsync();
            var stream = tcp.GetStream();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
            while (await reader.ReadLineAsync() is { } line)
            {
                if (line.StartsWith("USER ", StringComparison.Ordinal))
                    await SendAsync(":irc.test 001 tester :Welcome");
                _lines.Add(line);
            }
        }

        public Task SendAsync(string line) => _writer!.WriteLineAsync(line);

        /// <summary>Waits for the client to send this line; the lines before it are returned.</summary>
        public string Expect(string expected)
        {
            var seen = new List<string>();
            while (_lines.TryTake(out var line, TimeSpan.FromSeconds(10)))
            {
                if (line == expected)
                    return string.Join(" | ", seen);
                seen.Add(line);
            }
            throw new TimeoutException($"'{expected}' not sent; got: {string.Join(" | ", seen)}");
        }

        public ValueTask DisposeAsync()
        {
            _listener.Stop();
            return ValueTask.CompletedTask;
        }
    }

    private static async Task<IrcClient> ConnectAsync(RawServer server, string networkName = "TestNet")
    {
        var client = new IrcClient(new ServerProfile
        {
            Name = networkName, Host = "localhost", Port = server.Port, UseTls = false,
            UseTorreTiaGateway = false, Nickname = "tester", ServicesSoftwareOverride = "Anope",
        });
        await client.ConnectAsync();
        for (var i = 0; i < 200 && client.State != ConnectionState.Connected; i++)
            await Task.Delay(25);
        Assert.Equal(ConnectionState.Connected, client.State);
        return client;
    }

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
        await using var server = new RawServer();
        await using var client = await ConnectAsync(server);
        await send(client);
        server.Expect(expected);
    }

    [Fact]
    public async Task On_DALnet_services_are_addressed_at_services_dal_net_and_WHY_takes_the_entry()
    {
        await using var server = new RawServer();
        await using var client = await ConnectAsync(server, "DALnet");
        Assert.True(await client.ChanServWhyAsync("#moss", "bob", "3"));
        server.Expect("PRIVMSG ChanServ@services.dal.net :WHY #moss bob 3");
        await client.SendNickServCommandAsync("INFO bob");
        server.Expect("PRIVMSG NickServ@services.dal.net :INFO bob");
    }

    [Fact]
    public async Task ChanServ_sends_report_false_without_a_connection()
    {
        await using var client = new IrcClient(new ServerProfile());
        Assert.False(await client.SendChatServAsync("INFO #moss"));
    }

    [Fact]
    public async Task An_armed_drop_answers_ChanServs_confirmation_request_and_a_cleared_one_does_not()
    {
        await using var server = new RawServer();
        await using var client = await ConnectAsync(server);
        await client.ConcealChanServDropConfirmationRequestAsync("#moss", "#moss");
        await client.ConcealChanServDropConfirmationRequestAsync("#kept", "#kept");
        client.ClearChanServDropConfirmationRequest("#kept");
        await server.SendAsync(":ChanServ!s@services NOTICE tester :Please confirm by replying with /msg ChanServ DROP #kept K1");
        await server.SendAsync(":ChanServ!s@services NOTICE tester :Please confirm by replying with /msg ChanServ DROP #moss ab12");
        Assert.DoesNotContain("DROP #kept", server.Expect("PRIVMSG ChanServ :DROP #moss ab12"));
    }

    [Fact]
    public async Task Only_a_status_holder_can_moderate_a_channel()
    {
        await using var server = new RawServer();
        await using var client = await ConnectAsync(server);
        await server.SendAsync(":tester!u@h JOIN #ops");
        await server.SendAsync(":irc.test 353 tester = #ops :@tester bob");
        await server.SendAsync(":irc.test 366 tester #ops :End of NAMES");
        await server.SendAsync(":tester!u@h JOIN #plain");
        await server.SendAsync(":irc.test 353 tester = #plain :tester @bob");
        await server.SendAsync(":irc.test 366 tester #plain :End of NAMES");
        for (var i = 0; i < 200 && !(client.TryGetChannelState("#plain", out var plain) && plain.Users.Count == 2); i++)
            await Task.Delay(25);
        Assert.True(client.CanModerateChannel("#ops"));
        Assert.False(client.CanModerateChannel("#plain"));
        Assert.False(client.CanModerateChannel("#elsewhere"));
    }
}
