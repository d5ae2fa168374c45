/*
 * Provides a fixed catalogue of public IRC networks, each an immutable record of display name,
 * host, port, TLS flag and a short description, exposed as one shared static array.
 */
namespace TorreTia.Core;

/// <summary>
/// Positional record, so two entries with equal fields compare equal and can be copied with a
/// with-expression; UseTls is stored beside Port rather than inferred from it.
/// </summary>
public sealed record KnownServer(string Network, string Host, int Port, bool UseTls, string Description);

/// <summary>
/// Static holder with nothing computed; the array is built once, when the class is first used.
/// </summary>
public static class KnownServers
{
    /// <summary>
    /// In every entry here port 6697 goes with UseTls true and 6667 with false, and one host can
    /// appear twice, as the first two entries do, so Host alone does not identify an entry.
    /// Readonly only stops the field being reassigned; the array slots themselves can still be
    /// replaced.
    /// </summary>
    public static readonly KnownServer[] All =
    [
        new("EYErc.net", "irc.eyerc.net", 6697, true, "SSL port."),
        new("EYErc.net (Standard)", "irc.eyerc.net", 6667, false, "Non-SSL port."),
        new("Libera.Chat", "irc.libera.chat", 6697, true, "The largest FOSS/open-source community network - successor to Freenode."),
        new("OFTC", "irc.oftc.net", 6697, true, "Open and Free Technology Community - widely used by FOSS projects."),
        new("Rizon", "irc.rizon.net", 6697, true, "General-purpose, popular with anime/tech communities."),
        new("QuakeNet", "irc.quakenet.org", 6697, true, "The largest gaming-focused IRC network."),
        new("Undernet", "irc.undernet.org", 6667, false, "One of the oldest general-purpose networks."),
        new("EFnet", "irc.efnet.org", 6697, true, "Direct descendant of the original IRC network."),
        new("DALnet", "irc.dal.net", 6697, true, "One of the first networks to offer nick/channel registration."),
        new("IRCnet", "open.ircnet.net", 6697, true, "One of the oldest IRC networks still running, since 1996."),
        new("Snoonet", "irc.snoonet.org", 6697, true, "General-purpose network with roots in Reddit communities - thousands of active channels."),
        new("GameSurge", "irc.gamesurge.net", 6667, false, "Long-running network focused on online multiplayer gaming communities."),
        new("hackint", "irc.hackint.org", 6697, true, "Communication network for the hacker community - requires TLS, one of the larger technical networks."),
        new("IRC-Hispano", "irc.irc-hispano.org", 6667, false, "The largest Spanish-language IRC network."),
        new("AnonOps", "irc.anonops.com", 6697, true, "Activist-affiliated network - TLS required, non-SSL connections are refused outright."),
        new("SwiftIRC", "irc.swiftirc.net", 6697, true, "General chat and gaming community network."),
        new("IRCHighWay", "irc.irchighway.net", 6697, true, "File-sharing and general chat community, one of the older still-active independent networks."),
        new("GeekShed", "irc.geekshed.net", 6697, true, "General tech-community network."),
        new("AfterNET", "irc.afternet.org", 6697, true, "General-purpose network running continuously since 1996."),
        new("SlashNET", "irc.slashnet.org", 6697, true, "Long-running general-purpose network, originally spun off from Slashdot in 1999."),
        new("Coldfront", "irc.coldfront.net", 6697, true, "Gaming-focused community network."),
        new("PIRC", "irc.pirc.pl", 6697, true, "The largest Polish-language IRC network."),
        new("AustNet", "irc.austnet.org", 6697, true, "Australian community network.")
    ];
}
