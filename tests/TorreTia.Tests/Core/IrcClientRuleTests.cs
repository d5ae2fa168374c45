/*
 * Tests the client's protocol rules against a scripted server. These cover 005 tokens shaping
 * prefixes, channel types, case mapping and later parsing, CAP LS/REQ/END and SASL PLAIN
 * negotiation, and extended-join account data. They also cover refusing lines that carry CR or LF,
 * validating raw user lines, and splitting messages. Most tests register a client with extra
 * server lines and then read its properties. The CAP and SASL tests instead connect, wait for USER
 * and play the server's side step by step, so each client line is checked in order.
 */
using System.Text;
using TorreTia.Core;

namespace TorreTia.Tests.Core;

/// <summary>
/// The rules IrcClient's jobs rest on: 005 parsing, CAP and SASL negotiation, outgoing line
/// safety and splitting. Server replies come from a <see cref="ScriptedIrcServer"/>.
/// </summary>
public sealed class IrcClientRuleTests
{
    /// <summary>
    /// In row three the PREFIX token has one symbol for two letters, so the client keeps its
    /// default qaohv prefixes while still taking CHANTYPES. The rfc1459 mappings fold brackets with
    /// braces and ascii does not, and the \x20 escape in NETWORK is decoded to a space.
    /// </summary>
    [Theory]
    [InlineData(@"PREFIX=(ov)@+ CHANTYPES=# CASEMAPPING=rfc1459 NETWORK=Example\x20Net", "ov", "@+", "#", true, "Example Net")]
    [InlineData("PREFIX=(qaohv)~&@%+ CHANTYPES=#&+ CASEMAPPING=ascii NETWORK=TestNet", "qaohv", "~&@%+", "#&+", false, "TestNet")]
    [InlineData("PREFIX=(ov)@ CHANTYPES=& CASEMAPPING=strict-rfc1459", "qaohv", "~&@%+", "&", true, null)]
    public async Task ISupport_SetsPrefixesChannelTypesCaseMappingAndNetwork(
        string tokens, string letters, string symbols, string channelTypes, bool bracketsFold, string? network)
    {
        await using var server = new ScriptedIrcServer();
        await using var client = new IrcClient(server.Profile());
        string? detected = null;
        client.NetworkNameDetected += name => detected = name;
        await server.Register(client, $":irc.test 005 me {tokens} :are supported by this server");

        Assert.Equal((letters, symbols, channelTypes), (client.PrefixModeLetters, client.PrefixModeSymbols, client.ChannelTypes));
        Assert.Equal(bracketsFold, client.IrcEquals("Nick[a]", "nick{a}"));
        Assert.Equal((network, network), (client.NetworkName, detected));
        Assert.True(client.IsChannelName(channelTypes[0] + "room"));
        // '!' is in none of these CHANTYPES sets, so it never starts a channel name here.
        Assert.False(client.IsChannelName("!room"));
    }

    [Fact]
    public async Task ISupport_StatusMsgMonitorModesAndChanModes_ShapeLaterParsing()
    {
        await using var server = new ScriptedIrcServer();
        await using var client = new IrcClient(server.Profile());
        var monitorChanged = 0;
        client.MonitorCapabilitiesChanged += () => monitorChanged++;
        var messages = new List<ChatMessageEventArgs>();
        client.MessageReceived += messages.Add;
        // The PRIVMSG targets @#room; with STATUSMSG=@+ the client moves the @ into
        // ChannelStatusPrefix and reports #room as the target.
        await server.Register(client,
            ":irc.test 005 me STATUSMSG=@+ MONITOR=100 MODES=4 CHANMODES=beI,k,lf,imnpst ELIST=CMNTU :are supported",
            ":ann!a@h PRIVMSG @#room :ops only");

        // MonitorCapabilitiesChanged fires exactly once for the MONITOR token.
        Assert.Equal((true, (int?)100, 1), (client.SupportsMonitor, client.MonitorLimit, monitorChanged));
        Assert.Equal((4, "CMNTU"), (client.ModesPerLine, client.ExtendedListOptions));
        // f sits in the third CHANMODES group, which takes a parameter only when the mode is being
        // set.
        Assert.True(client.ModeTakesParameter('f', adding: true));
        Assert.False(client.ModeTakesParameter('f', adding: false));
        var message = Assert.Single(messages);
        Assert.Equal(("#room", (char?)'@'), (message.Target, message.ChannelStatusPrefix));
    }

    /// <summary>
    /// The rows show that unknown caps are dropped and that a '*' continuation line is merged with
    /// the final LS line. Row three shows sasl is left out when only EXTERNAL is offered, even with
    /// a SASL user set, and the last row shows no REQ goes out at all when nothing wanted is
    /// offered.
    /// </summary>
    [Theory]
    [InlineData(new[] { "multi-prefix server-time unknown-cap" }, "", "multi-prefix server-time")]
    [InlineData(new[] { "* :multi-prefix", ":away-notify" }, "", "multi-prefix away-notify")]
    [InlineData(new[] { "sasl=EXTERNAL multi-prefix" }, "acct", "multi-prefix")]
    [InlineData(new[] { "sasl multi-prefix" }, "", "multi-prefix")]
    [InlineData(new[] { "unknown-cap" }, "", null)]
    public async Task CapLs_RequestsOnlyWantedOfferedCaps_ThenEnds(string[] lsLines, string saslUser, string? requested)
    {
        await using var server = new ScriptedIrcServer();
        var profile = server.Profile();
        profile.SaslUsername = saslUser;
        await using var client = new IrcClient(profile);
        await client.ConnectAsync();
        await server.Expect("USER ");
        // Lines already starting with '*' or ':' are sent as given; the others get a ':' so the
        // caps form one trailing parameter.
        await server.Send(lsLines.Select(l => "CAP * LS " + (l.StartsWith('*') || l.StartsWith(':') ? l : ":" + l)).ToArray());
        if (requested is not null)
        {
            Assert.Equal("CAP REQ :" + requested, await server.Expect("CAP "));
            await server.Send("CAP * ACK :" + requested);
        }
        // CAP END follows the ACK, or comes straight away when nothing was requested.
        Assert.Equal("CAP END", await server.Expect("CAP "));
        // Both sides are sorted, so only which caps are enabled matters, not their order.
        Assert.Equal((requested ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Order(), client.EnabledCapabilities.Order());
    }

    [Theory]
    [InlineData("903", true)]
    [InlineData("904", false)]
    public async Task SaslPlain_SendsCredentialsAndEndsCapEitherWay(string numeric, bool success)
    {
        await using var server = new ScriptedIrcServer();
        var profile = server.Profile();
        (profile.SaslUsername, profile.SaslPassword) = ("acct", "secret");
        await using var client = new IrcClient(profile);
        bool? result = null;
        client.SaslResult += ok => result = ok;
        await client.ConnectAsync();
        await server.Expect("USER ");
        await server.Send("CAP * LS :sasl=PLAIN,EXTERNAL");
        Assert.Equal("CAP REQ :sasl", await server.Expect("CAP "));
        await server.Send("CAP * ACK :sasl");
        // PLAIN is chosen from the offered list, and the server's 'AUTHENTICATE +' invites the
        // payload.
        await server.Expect("AUTHENTICATE PLAIN");
        await server.Send("AUTHENTICATE +");
        var credentials = (await server.Expect("AUTHENTICATE "))["AUTHENTICATE ".Length..];
        // The payload is base64 of the authorization id, authentication id and password joined by
        // NUL bytes, with the account used for both ids.
        Assert.Equal("acct\0acct\0secret", Encoding.UTF8.GetString(Convert.FromBase64String(credentials)));
        await server.Send($":irc.test {numeric} me :SASL done");
        // CAP END follows both the 903 success and the 904 failure, so registration goes on either
        // way, and SaslResult reports which one happened.
        Assert.Equal("CAP END", await server.Expect("CAP "));
        Assert.Equal(success, result);
    }

    [Fact]
    public async Task Join_TakesTheRealNameOnlyFromAnExtendedJoin()
    {
        await using var server = new ScriptedIrcServer();
        await using var client = new IrcClient(server.Profile());
        // Plain JOINs carry only the channel; the extended form adds the account and real name,
        // and it is the only source for those fields.
        await server.Register(client,
            ":me!u@h JOIN :#room",
            ":ann!a@h JOIN :#room",
            ":bob!b@h JOIN #room bobacct :Bob Real");

        Assert.True(client.TryGetChannelUserState("#room", "ann", out var ann));
        Assert.True(client.TryGetChannelUserState("#room", "bob", out var bob));
        Assert.Equal(((string?)null, (string?)null, "bobacct", "Bob Real"), (ann.Account, ann.RealName, bob.Account, bob.RealName));
    }

    [Fact]
    public async Task Send_RefusesALineThatWouldSmuggleAnotherCommand()
    {
        await using var server = new ScriptedIrcServer();
        await using var client = new IrcClient(server.Profile());
        var errors = new List<string>();
        client.Error += e => errors.Add(e.Message);
        await server.Register(client);
        // The line containing CR LF is dropped whole and reported through Error; the next send
        // still goes out.
        await client.PrivmsgAsync("#room", "hi\r\nQUIT :bye");
        await client.PrivmsgAsync("#room", "after");
        // The predicate also matches QUIT, so if any part of the refused line reached the server
        // first, the equality would fail.
        Assert.Equal("PRIVMSG #room after", await server.Expect(l => l.StartsWith("PRIVMSG") || l.StartsWith("QUIT")));
        Assert.Contains(errors, e => e.Contains("CR, LF"));
    }

    /// <summary>
    /// A raw line may begin with tags but not with a source prefix. An empty tag section, a
    /// non-letter in the command name or an embedded newline each make it invalid.
    /// </summary>
    [Theory]
    [InlineData("JOIN #room", true)]
    [InlineData("@+typing=active TAGMSG #room", true)]
    [InlineData(":ann!a@h PRIVMSG #room :spoof", false)]
    [InlineData("@ PRIVMSG #room :x", false)]
    [InlineData("PRIV$MSG #room :x", false)]
    [InlineData("PRIVMSG #room :x\nQUIT", false)]
    public void RawUserLine_IsCheckedForPrefixTagsAndCommandName(string line, bool valid)
        => Assert.Equal(valid, IrcClient.TryValidateRawUserLine(line, out _));

    /// <summary>
    /// Matches the signature of the three TrySplit methods, so one test body can run each of them.
    /// </summary>
    public delegate bool Splitter(string target, string text, out IReadOnlyList<string> chunks, out string error);

    /// <summary>
    /// Each row gives the text wrapped around every chunk on the wire: nothing for PRIVMSG and
    /// NOTICE, and the CTCP ACTION envelope for actions.
    /// </summary>
    public static TheoryData<string, string, string> SplitCases => new()
    {
        { "PRIVMSG", "", "" },
        { "NOTICE", "", "" },
        { "ACTION", "\u0001ACTION ", "\u0001" },
    };

    [Theory]
    [MemberData(nameof(SplitCases))]
    public void Split_FillsEachLineToTheByteLimitLessTheRelayPrefixWithoutBreakingWordsOrCharacters(string kind, string wrapPrefix, string wrapSuffix)
    {
        Splitter split = kind switch
        {
            "PRIVMSG" => IrcClient.TrySplitPrivmsg,
            "NOTICE" => IrcClient.TrySplitNotice,
            _ => IrcClient.TrySplitAction,
        };
        var command = kind == "NOTICE" ? "NOTICE" : "PRIVMSG";
        // Counts the full line a chunk becomes, in UTF-8 bytes, including command, target and any
        // wrapper.
        int LineBytes(string chunk) => Encoding.UTF8.GetByteCount($"{command} #c :{wrapPrefix}{chunk}{wrapSuffix}");
        // The limit leaves room for the prefix that the server adds when it relays the line to
        // others.
        const int limit = IrcLineSafety.MaxContentBytes - IrcLineSafety.RelayPrefixBytes;

        var unbroken = new string('a', 1000);
        Assert.True(split("#c", unbroken, out var hard, out _));
        // With no spaces, the first chunk is cut hard and fills the limit exactly, and
        // concatenating the chunks must give back the text.
        Assert.Equal(limit, LineBytes(hard[0]));
        Assert.Equal(unbroken, string.Concat(hard));

        // 'wörd' has a two-byte ö in UTF-8, so byte and character counts differ. Every chunk must
        // start and end on a whole word, and joining the chunks with spaces restores the text,
        // showing the space at each cut is dropped.
        var words = string.Join(' ', Enumerable.Repeat("wörd", 300));
        Assert.True(split("#c", words, out var soft, out _));
        Assert.All(soft, c => Assert.True(LineBytes(c) <= limit && c.EndsWith("wörd") && c.StartsWith("wörd")));
        Assert.Equal(words, string.Join(' ', soft));

        // A newline inside the text makes the whole split fail.
        Assert.False(split("#c", "two\nlines", out _, out _));
    }
}
