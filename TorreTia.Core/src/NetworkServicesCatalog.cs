namespace TorreTia.Core;

/// <summary>
/// The services conventions Core knows: which nick takes logins on a network and the form of the
/// login line. Templates use {account}, {nick} (the nick in use) and {password}. Networks not listed
/// get the common NickServ convention.
/// </summary>
public static class NetworkServicesCatalog
{
    private static readonly ServicesConvention Default = new()
    {
        NetworkNames = [],
        ServicesNick = "NickServ",
        IdentifyTemplate = "IDENTIFY {account} {password}",
    };

    private static readonly ServicesConvention[] Conventions =
    [
        new() { NetworkNames = ["DALnet"], ServicesNick = "NickServ", IdentifyTemplate = "IDENTIFY {account} {password}" },
        new() { NetworkNames = ["QuakeNet"], ServicesNick = "Q", IdentifyTemplate = "AUTH {account} {password}" },
        new() { NetworkNames = ["Undernet"], ServicesNick = "X", IdentifyTemplate = "LOGIN {account} {password}" },
        new() { NetworkNames = ["GameSurge"], ServicesNick = "AuthServ", IdentifyTemplate = "AUTH {account} {password}" },
    ];

    /// <summary>The convention for a network name (as 005 NETWORK gives it); never null.</summary>
    public static ServicesConvention Resolve(string? networkName)
        => Find(networkName) ?? Default;

    /// <summary>
    /// Like Resolve, but before 005 names the network it also tries the profile name and the
    /// built-in network whose server host the profile uses.
    /// </summary>
    public static ServicesConvention ResolveForProfile(string? networkName, string profileName, string host)
        => Find(networkName)
            ?? Find(profileName)
            ?? Find(KnownServers.All.FirstOrDefault(s => string.Equals(s.Host, host, StringComparison.OrdinalIgnoreCase))?.Network)
            ?? Default;

    public static string BuildIdentifyCommand(ServicesConvention convention, string account, string currentNick, string password)
        => convention.IdentifyTemplate
            .Replace("{account}", account, StringComparison.Ordinal)
            .Replace("{nick}", currentNick, StringComparison.Ordinal)
            .Replace("{password}", password, StringComparison.Ordinal);

    /// <summary>The login line for an account, when the account is also the nick.</summary>
    public static string BuildCommand(ServicesConvention convention, string account, string password)
        => BuildIdentifyCommand(convention, account, account, password);

    /// <summary>The services nick, as nick@host when the full address is wanted and the host is known.</summary>
    public static string BuildIdentifyTarget(ServicesConvention convention, bool useFullAddress, string? detectedServicesHost)
        => useFullAddress && !string.IsNullOrWhiteSpace(detectedServicesHost)
            ? convention.ServicesNick + "@" + detectedServicesHost
            : convention.ServicesNick;

    private static ServicesConvention? Find(string? name)
        => string.IsNullOrWhiteSpace(name)
            ? null
            : Conventions.FirstOrDefault(c => c.NetworkNames.Any(n => string.Equals(n, name.Trim(), StringComparison.OrdinalIgnoreCase)));
}
