/*
 * Runs the client's everyday jobs against the shared real server from the collection fixture.
 * These cover registration and nick fallback, channel and private messages, splitting, invites,
 * CTCP, WHOIS, nick, topic, modes, kicks, LIST, PART and QUIT, LUSERS, TLS and STS. Each test
 * instance gets an id built from the process id and a static counter and appends it to its nicks
 * and channels, so tests and parallel runs don't collide. Connect builds a profile for that server
 * and hands it to TestClients, which is disposed after each test. Seen and WaitFor turn client
 * events into awaitable results, subscribing before the action runs.
 */
using TorreTia.Core;

namespace TorreTia.Tests.Core;

/// <summary>
/// The jobs of IrcClient against the shared ngIRCd: each test connects its own clients with
/// unique nicks and channels.
/// </summary>
[Collection(NgircdCollection.Name)]
public sealed class IrcClientServerTests(NgircdFixture server) : IAsyncLifetime
{
    /// <summary>
    /// Shared by all instances; Interlocked keeps the ids distinct even if instances are created
    /// concurrently.
    /// </summary>
    private static int _next;
    private readonly TestClients _clients = new();
    /// <summary>
    /// For example, process 4321 running the third test gives "321x3".
    /// </summary>
    private readonly string _id = $"{Environment.ProcessId % 1000}x{Interlocked.Increment(ref _next)}";

    /// <summary>
    /// Nothing to set up here, because each test connects its own clients.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync() => await _clients.DisposeAsync();

    /// <summary>Subscribes and gives the first event that matches, within 10 s.</summary>
    private static Task<T> Seen<T>(Action<Action<T>> subscribe, Func<T, bool> match)
    {
        var seen = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult lets later matching events pass quietly once the first one has completed
        // the task.
        subscribe(e => { if (match(e)) seen.TrySetResult(e); });
        return seen.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    private static async Task<T> WaitFor<T>(Action<Action<T>> subscribe, Func<T, bool> match, Func<Task> act)
    {
        // The subscription must exist before act runs, or a reply that arrives while act is
        // awaited would be missed.
        var seen = Seen(subscribe, match);
        await act();
        return await seen;
    }

    private async Task<IrcClient> Connect(string nick, bool tls = false, string? alt = null, string? host = null)
    {
        var profile = server.Profile(nick + _id, tls);
        if (alt is not null) profile.AltNickname = alt + _id;
        // A host override also accepts an invalid certificate, because the TLS port serves a
        // self-signed one.
        if (host is not null) (profile.Host, profile.AllowInvalidCert) = (host, true);
        return await _clients.Connect(profile);
    }

    private async Task<(IrcClient A, IrcClient B, string Channel)> TwoInChannel()
    {
        var a = await Connect("ann");
        var b = await Connect("bob");
        var channel = "#c" + _id;
        // Waits for a's own join before b joins, then for a to see b's join, so both are members
        // when this returns.
        await WaitFor<ChannelJoinedEventArgs>(h => a.ChannelJoined += h, e => e.IsSelf, () => a.JoinAsync(channel));
        await WaitFor<ChannelJoinedEventArgs>(h => a.ChannelJoined += h, e => !e.IsSelf, () => b.JoinAsync(channel));
        return (a, b, channel);
    }

    [Fact]
    public async Task Connect_GoesThroughRegistering_AndTakenNickFallsBackToAlternate()
    {
        var profile = server.Profile("reg" + _id);
        var client = _clients.New(profile);
        var states = new List<ConnectionState>();
        client.StateChanged += s => { lock (states) states.Add(s); };
        // Registered has no arguments, so it is adapted into an Action<bool> for WaitFor.
        await WaitFor<bool>(h => client.Registered += () => h(true), _ => true, () => client.ConnectAsync());
        // The exact sequence shows that no state is skipped or repeated during registration.
        Assert.Equal([ConnectionState.Connecting, ConnectionState.Registering, ConnectionState.Connected], states);
        Assert.Equal(NgircdFixture.NetworkName, client.NetworkName);

        // The first client still holds the reg nick, so this one must fall back to its alternate.
        var second = await Connect("reg", alt: "regalt");
        Assert.Equal("regalt" + _id, second.CurrentNick);
    }

    [Fact]
    public async Task ChannelMessageNoticeAndAction_ReachTheOtherMember()
    {
        var (a, b, channel) = await TwoInChannel();
        // Matching on the text keeps other traffic from ending the wait.
        var message = await WaitFor<ChatMessageEventArgs>(h => b.MessageReceived += h, m => m.Text == "hello all",
            () => a.PrivmsgAsync(channel, "hello all"));
        Assert.Equal((a.CurrentNick, channel, false, false), (message.FromNick, message.Target, message.IsNotice, message.IsAction));
        var notice = await WaitFor<ChatMessageEventArgs>(h => b.MessageReceived += h, m => m.Text == "note this",
            () => a.NoticeAsync(channel, "note this"));
        Assert.True(notice.IsNotice);
        var action = await WaitFor<ChatMessageEventArgs>(h => b.MessageReceived += h, m => m.IsAction,
            () => a.ActionAsync(channel, "waves"));
        Assert.Equal("waves", action.Text);
    }

    [Fact]
    public async Task LongMessage_SplitIntoChunks_ArrivesWholeAfterTheServerRelaysIt()
    {
        var (a, b, channel) = await TwoInChannel();
        // 200 seven-character words plus 199 spaces make 1599 bytes, which forces several chunks.
        var text = string.Join(' ', Enumerable.Range(0, 200).Select(i => $"word{i:D3}"));
        Assert.True(IrcClient.TrySplitPrivmsg(channel, text, out var chunks, out _));
        var received = new List<string>();
        // The predicate records every message and completes once as many have arrived as there
        // were chunks; all is started before sending so none is missed.
        var all = Seen<ChatMessageEventArgs>(h => b.MessageReceived += h, m => { received.Add(m.Text); return received.Count == chunks.Count; });
        foreach (var chunk in chunks) await a.PrivmsgAsync(channel, chunk);
        await all;
        // Joining with single spaces gives back the text only if the cuts fell on spaces and the
        // chunks arrived in order.
        Assert.Equal(text, string.Join(' ', received));
    }

    [Fact]
    public async Task PrivateMessage_ArrivesAddressedToTheRecipient()
    {
        var a = await Connect("pma");
        var b = await Connect("pmb");
        var message = await WaitFor<ChatMessageEventArgs>(h => b.MessageReceived += h, m => m.Text == "just you",
            () => a.PrivmsgAsync(b.CurrentNick, "just you"));
        Assert.Equal((a.CurrentNick, b.CurrentNick), (message.FromNick, message.Target));
    }

    [Fact]
    public async Task Invite_NamesTheInviterAndTheChannel()
    {
        var a = await Connect("inva");
        var b = await Connect("invb");
        var channel = "#i" + _id;
        await WaitFor<ChannelJoinedEventArgs>(h => a.ChannelJoined += h, e => e.IsSelf, () => a.JoinAsync(channel));
        // The inviter and channel pair is repacked so WaitFor can treat it as one value.
        var invite = await WaitFor<(string, string)>(h => b.InviteReceived += e => h((e.inviter, e.channel)), _ => true,
            () => a.InviteAsync(b.CurrentNick, channel));
        Assert.Equal((a.CurrentNick, channel), invite);
    }

    [Fact]
    public async Task CtcpVersion_IsAnsweredAutomatically()
    {
        var a = await Connect("cva");
        var b = await Connect("cvb");
        var reply = await WaitFor<CtcpReplyEventArgs>(h => a.CtcpReplyReceived += h, r => r.Command == "VERSION",
            () => a.CtcpRequestAsync(b.CurrentNick, "VERSION"));
        Assert.Equal(b.CurrentNick, reply.Nick);
        // The automatic VERSION reply contains ClientVersion.
        Assert.Contains(IrcClient.ClientVersion, reply.Text);
    }

    [Fact]
    public async Task Whois_YieldsHostAndChannels()
    {
        var (a, b, channel) = await TwoInChannel();
        var result = await WaitFor<WhoisResultEventArgs>(h => a.WhoisResult += h, _ => true, () => a.WhoisAsync(b.CurrentNick));
        Assert.Equal(b.CurrentNick, result.Info.Nick);
        // The clients connect over loopback, so that is the host the server reports.
        Assert.Equal("127.0.0.1", result.Info.Host);
        // Channel names in WHOIS may carry a status prefix such as @, hence EndsWith.
        Assert.Contains(result.Info.Channels, c => c.EndsWith(channel, StringComparison.Ordinal));
    }

    [Fact]
    public async Task ChangeNick_UpdatesCurrentNickAndTellsTheChannel()
    {
        var (a, b, _) = await TwoInChannel();
        var newNick = "new" + _id;
        var oldNick = b.CurrentNick;
        // a's watch starts before the change, so its event can't be missed.
        var seenByA = Seen<NickChangedEventArgs>(h => a.NickChanged += h, e => e.NewNick == newNick);
        await WaitFor<NickChangedEventArgs>(h => b.NickChanged += h, e => e.IsSelf, () => b.ChangeNickAsync(newNick));
        Assert.Equal(newNick, b.CurrentNick);
        Assert.Equal(oldNick, (await seenByA).OldNick);
    }

    [Fact]
    public async Task Topic_SetByOneIsSeenAndReadBack()
    {
        var (a, b, channel) = await TwoInChannel();
        var changed = await WaitFor<TopicChangedEventArgs>(h => b.TopicChanged += h, t => t.Topic == "today: tests",
            () => a.SetTopicAsync(channel, "today: tests"));
        Assert.Equal(a.CurrentNick, changed.SetByNick);
        // TopicInfo's four arguments are narrowed to channel and topic, and a reply with a null
        // topic doesn't end the wait.
        var read = await WaitFor<(string Channel, string? Topic)>(h => b.TopicInfo += (c, t, _, _) => h((c, t)),
            t => t.Channel == channel && t.Topic is not null, () => b.RequestTopicAsync(channel));
        Assert.Equal("today: tests", read.Topic);
    }

    [Fact]
    public async Task OpAndKick_AreSeenByTheKickedUser()
    {
        var (a, b, channel) = await TwoInChannel();
        // Any mode change seen by b ends the wait; after it, b's own user state must hold o.
        await WaitFor<ModeChangedEventArgs>(h => b.ModeChanged += h, _ => true,
            () => a.SetModesAsync(channel, "+o " + b.CurrentNick));
        Assert.True(b.TryGetChannelUserState(channel, b.CurrentNick, out var user) && user.Modes.Contains('o'));
        // The kick is awaited on a, the kicked client, where IsSelf must be true.
        var kicked = await WaitFor<ChannelKickedEventArgs>(h => a.UserKicked += h, k => k.Nick == a.CurrentNick,
            () => b.KickAsync(channel, a.CurrentNick, "bye"));
        Assert.Equal((b.CurrentNick, "bye", true), (kicked.Kicker, kicked.Reason, kicked.IsSelf));
        Assert.False(a.IsOnChannel(channel));
    }

    [Fact]
    public async Task List_YieldsChannelEntries()
    {
        var (a, _, channel) = await TwoInChannel();
        var entry = await WaitFor<IrcClient.ChannelListEntry>(h => a.ChannelListEntryReceived += h, e => e.Channel == channel,
            () => a.ListAsync());
        // Both members are counted, so the LIST entry shows 2.
        Assert.Equal(2, entry.UserCount);
    }

    [Fact]
    public async Task PartAndQuit_AreSeenByTheOtherMember()
    {
        var (a, b, channel) = await TwoInChannel();
        // The part is awaited on a and must come from the other member.
        var part = await WaitFor<ChannelPartedEventArgs>(h => a.ChannelParted += h, p => !p.IsSelf,
            () => b.PartAsync(channel, "later"));
        Assert.Equal((b.CurrentNick, "later"), (part.Nick, part.Reason));
        // b rejoins so that a shares a channel with it and sees its QUIT.
        await WaitFor<ChannelJoinedEventArgs>(h => a.ChannelJoined += h, e => !e.IsSelf, () => b.JoinAsync(channel));
        var quit = await WaitFor<UserQuitEventArgs>(h => a.UserQuit += h, q => q.Nick == b.CurrentNick,
            () => b.DisconnectAsync("gone"));
        Assert.Contains("gone", quit.Reason);
        Assert.Equal(ConnectionState.Disconnected, b.State);
    }

    [Fact]
    public async Task Lusers_ShowsEachCountWithItsText()
    {
        var a = await Connect("lus");
        // Joining first guarantees at least one channel, which is why the pattern asks for a count
        // of 1 or more.
        await WaitFor<ChannelJoinedEventArgs>(h => a.ChannelJoined += h, e => e.IsSelf, () => a.JoinAsync("#l" + _id));
        var line = await WaitFor<string>(h => a.ServerInfoLine += h, l => l.Contains("channels formed"), () => a.RequestLusersAsync());
        Assert.Matches(@"^[1-9]\d* channels formed$", line);
    }

    [Fact]
    public async Task ServerInfoQuery_ShowsEachRepliesTextOnce()
    {
        var a = await Connect("siq");
        await WaitFor<ChannelJoinedEventArgs>(h => a.ChannelJoined += h, e => e.IsSelf, () => a.JoinAsync("#q" + _id));
        // The query is armed before LUSERS is sent raw, so the replies arrive through
        // ServerInfoQueryLine; 254 is the channel-count reply.
        a.BeginServerInfoQuery("lusers");
        var line = await WaitFor<ServerInfoQueryLineEventArgs>(h => a.ServerInfoQueryLine += h, e => e.Numeric == 254, () => a.SendRawAsync("LUSERS"));
        Assert.Matches(@"^[1-9]\d* channels formed$", line.Text);
    }

    [Fact]
    public async Task Tls_ConnectsToTheTlsPortWithASelfSignedCertificate()
    {
        var client = await Connect("tls", tls: true);
        Assert.Equal(ConnectionState.Connected, client.State);
        // A non-null TlsProtocol shows the connection negotiated TLS.
        Assert.NotNull(client.TlsProtocol);
    }

    [Fact]
    public async Task StsOfferedOverPlaintext_UpgradesTheNextConnectToTls()
    {
        // "localhost" keeps the learned policy away from the other tests' 127.0.0.1.
        await using (var offering = new ScriptedIrcServer())
        await using (var first = new IrcClient(offering.Profile("localhost")))
        {
            // The scripted server offers an STS policy pointing at the real server's TLS port, and
            // completing CAP is enough for the client to store it.
            await first.ConnectAsync();
            await offering.Expect("USER ");
            await offering.Send($"CAP * LS :sts=port={server.TlsPort},duration=300");
            await offering.Expect("CAP END");
        }
        try
        {
            // Connect asks for the plain port on localhost, yet the stored policy makes the client
            // use TLS.
            var client = await Connect("sts", host: "localhost");
            Assert.NotNull(client.TlsProtocol);
        }
        finally
        {
            // Setting a zero duration removes the localhost policy, so later tests are not
            // upgraded.
            StsPolicyStore.Set("localhost", 0, TimeSpan.Zero);
        }
    }
}
