/*
 * Checks, without any network, the pure string builders for several services dialects, the catalog
 * that picks a services nick and a login command, the /whois argument parser, and the raw-line and
 * CTCP parsers. The two TheoryData tables pair each builder call with the exact text it must
 * return and feed a single theory, so a new builder case is one more row. The remaining tests call
 * the catalog and the parsers directly and compare their out values or records.
 */
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.Tests.Commands;

/// <summary>The rules of the pure services command builders and the /whois and raw-line parsers.</summary>
public class ServicesCommandBuilderTests
{
    /// <summary>An empty optional reason or value is left off, with no trailing space.</summary>
    public static TheoryData<string, string> OptionalTails => new()
    {
        { AnopeCommands.Kick("#c", "bob", ""), "KICK #c bob" },
        { AnopeCommands.KickBan("#c", "bob", "flood"), "KICKBAN #c bob flood" },
        { AthemeCommands.Kick("#c", "amy", null!), "KICK #c amy" },
        { AthemeCommands.Close("#c", ""), "CLOSE #c ON" },
        { XCommands.Kick("#c", "cat", ""), "KICK #c cat" },
        { XCommands.Ban("#c", "*!*@h", "3d", "", ""), "BAN #c *!*@h 3d" },
        { QCommands.TempBan("#c", "*!*@h", "1h", ""), "TEMPBAN #c *!*@h 1h" },
        { QCommands.Op("#c", null), "OP #c" },
        { QCommands.GiveOwner("#c", "amy", "K7"), "GIVEOWNER #c amy K7" },
        { AnopeCommands.Up("#c"), "UP #c" },
        { AnopeCommands.Down("#c", ""), "DOWN #c " },
        { DalnetCommands.ManagerAdd("#c", "bob", ""), "MANAGER #c ADD bob" },
        { DalnetCommands.ManagerAdd("#c", "bob", "trusted op"), "MANAGER #c ADD bob trusted op" },
        { ChanServCommands.Access("#c"), "ACCESS #c LIST" },
        { ChanServCommands.Access("#c", "bob"), "ACCESS #c LIST bob" },
    };

    /// <summary>Where services want an argument twice or in an unusual order.</summary>
    public static TheoryData<string, string> Shapes => new()
    {
        { AnopeCommands.DropChannel("#c"), "DROP #c #c" },
        { QCommands.Hello("a@b.c"), "HELLO a@b.c a@b.c" },
        { QCommands.NewPass("old", "new"), "NEWPASS old new new" },
        { AthemeCommands.ClearChan("KICK", "#c", "spam"), "CLEARCHAN KICK #c spam" },
        { AthemeCommands.AccessCheck("#c", "bob"), "ACCESS #c INFO bob" },
        { AnopeCommands.BotKickerToggle("CAPS", "#c", "ON"), "KICK CAPS #c ON" },
        { AnopeCommands.BotDontKickOps("#c", "ON"), "SET #c DONTKICKOPS ON" },
        { AnopeCommands.BotNoBotOnDrop("#c", "OFF"), "SET #c NOBOT OFF" },
        { XCommands.SetAutoInvite("#c", "ON"), "MODINFO #c INVITE ON" },
        { DalnetCommands.RegisterChannel("#c", "secret", "Moss talk"), "REGISTER #c secret Moss talk" },
        { DalnetCommands.AccessCheck("#c", "bob"), "ACCESS #c bob" },
        { DalnetCommands.ManagerXList("#c"), "MANAGER #c LIST L" },
        { DalnetCommands.XFlagSet("#c", "NO_NOTICE:ON TALK_JOIN_TIME:30"), "XFLAGS #c SET NO_NOTICE:ON TALK_JOIN_TIME:30" },
        { DalnetCommands.MassDeop("#c"), "MDEOP #c" },
        { ChanServCommands.DropConcealed("#c"), "DROP #c ****" },
    };

    /// <summary>
    /// Each row already holds the built string, so the builders run when the table is enumerated
    /// and this method only compares.
    /// </summary>
    [Theory]
    [MemberData(nameof(OptionalTails))]
    [MemberData(nameof(Shapes))]
    public void A_builder_gives_the_line_its_service_expects(string built, string expected)
        => Assert.Equal(expected, built);

    /// <summary>
    /// A null or unrecognised network gets the default NickServ IDENTIFY convention, and the
    /// 'undernet' row shows names are matched case-insensitively.
    /// </summary>
    [Theory]
    [InlineData("QuakeNet", "Q", "AUTH amy pw")]
    [InlineData("undernet", "X", "LOGIN amy pw")]
    [InlineData("DALnet", "NickServ", "IDENTIFY amy pw")]
    [InlineData("SomeOtherNet", "NickServ", "IDENTIFY amy pw")]
    [InlineData(null, "NickServ", "IDENTIFY amy pw")]
    public void The_catalog_picks_the_networks_login_convention(string? network, string servicesNick, string login)
    {
        var convention = NetworkServicesCatalog.Resolve(network);
        Assert.Equal(servicesNick, convention.ServicesNick);
        // All three conventions shown take the account and then the password after their verb.
        Assert.Equal(login, NetworkServicesCatalog.BuildCommand(convention, "amy", "pw"));
    }

    [Fact]
    public void Before_005_the_catalog_falls_back_to_the_profile_name_then_the_servers_network()
    {
        // The host is looked up in KnownServers, so this test follows that list instead of holding
        // its own copy.
        var knownHost = KnownServers.All.First(s => string.Equals(s.Network, "QuakeNet", StringComparison.OrdinalIgnoreCase)).Host;
        // With no 005 network name, a profile name that names a known network decides.
        Assert.Equal("X", NetworkServicesCatalog.ResolveForProfile(null, "Undernet", "irc.example").ServicesNick);
        // A blank 005 name and an unknown profile name fall through to the server host, matched
        // case-insensitively, as the upper-cased host shows.
        Assert.Equal("Q", NetworkServicesCatalog.ResolveForProfile(" ", "My net", knownHost.ToUpperInvariant()).ServicesNick);
        // A 005 name wins over both a conflicting profile name and a known host.
        Assert.Equal("X", NetworkServicesCatalog.ResolveForProfile("Undernet", "QuakeNet", knownHost).ServicesNick);
        var q = NetworkServicesCatalog.Resolve("QuakeNet");
        // With the flag set and a services server known, the target is nick@server; if either is
        // missing, it is the bare services nick.
        Assert.Equal("Q@CServe.quakenet.org", NetworkServicesCatalog.BuildIdentifyTarget(q, true, "CServe.quakenet.org"));
        Assert.Equal("Q", NetworkServicesCatalog.BuildIdentifyTarget(q, true, null));
        Assert.Equal("Q", NetworkServicesCatalog.BuildIdentifyTarget(q, false, "CServe.quakenet.org"));
    }

    [Theory]
    [InlineData("bob", "bob", false, null)]
    [InlineData("  bob  ", "bob", false, null)]
    [InlineData("bob BOB", "BOB", true, null)]
    [InlineData("irc.example.net bob", "bob", false, "irc.example.net")]
    public void Whois_arguments_name_the_nick_and_where_to_ask(string arguments, string nick, bool idle, string? target)
    {
        // Surrounding spaces are trimmed. Two words that are equal apart from case ask for idle
        // information and take the second word as the nick, while two different words take the
        // first as the server to ask.
        Assert.True(WhoisCommandParser.TryParse(arguments, out var whois));
        Assert.Equal(new WhoisCommandParser.WhoisCommand(nick, idle, target), whois);
    }

    /// <summary>
    /// A CR or LF would end the line and start another command, so the parser refuses such
    /// arguments outright, as it does an empty nick and more than two words.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("a b c")]
    [InlineData("bob\r\nQUIT")]
    public void Whois_arguments_with_no_nick_too_many_words_or_line_breaks_are_refused(string arguments)
        => Assert.False(WhoisCommandParser.TryParse(arguments, out _));

    [Fact]
    public void A_raw_line_splits_into_command_parameters_trailing_and_sender()
    {
        // The message tags before the prefix are skipped, the prefix becomes the Source record of
        // nick, user and host, and the text after ' :' is the trailing part, kept out of the
        // parameter list.
        Assert.True(IrcLineParser.TryParse("@time=x :bob!b@host.example PRIVMSG #moss :hi there", out var command, out var parameters, out var trailing, out var from));
        Assert.Equal(("PRIVMSG", "#moss", "hi there"), (command, Assert.Single(parameters), trailing));
        Assert.Equal(new IrcLineParser.Source("bob", "b", "host.example"), from);
        Assert.True(IrcLineParser.TryParse("PING", out command, out parameters, out trailing, out from));
        Assert.Equal("PING", command);
        Assert.Empty(parameters);
        // trailing ?? from is null only when both are null, so this one assertion checks both.
        Assert.Null(trailing ?? (object?)from);
        // An empty line has no command and is refused.
        Assert.False(IrcLineParser.TryParse("", out _, out _, out _, out _));
    }

    [Theory]
    [InlineData("PRIVMSG probe :\u0001VERSION\u0001", true, "VERSION", "")]
    [InlineData(":a!b@c PRIVMSG probe :\u0001PING 123 456\u0001", true, "PING", "123 456")]
    [InlineData(":a!b@c PRIVMSG probe :VERSION", false, "", "")]
    [InlineData(":a!b@c PRIVMSG probe :\u0001\u0001", false, "", "")]
    public void A_CTCP_request_is_read_from_the_last_parameter(string raw, bool ok, string command, string argument)
    {
        Assert.Equal(ok, IrcLineParser.TryParseCtcp(raw, out var ctcp, out var arg));
        Assert.Equal((command, argument), (ctcp, arg));
    }
}
