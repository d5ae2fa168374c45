/*
 * Stores the settings the client keeps for one IRC network: endpoints, nicknames, credentials for
 * server, SASL, services, oper and bouncer login, a separate direct-connection setup, channel
 * lists, ignore and notify lists, and notification triggers. ServerEndpoint describes each extra
 * server of the same network. Clone makes a new profile with the same Id, while CopyFrom
 * overwrites every other property of an existing profile and keeps its Id. Both rebuild each list,
 * dictionary and endpoint so the two profiles do not share them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorreTia.Core;

/// <summary>
/// An additional server for the network; its defaults, an empty host and port 6697 with TLS, match
/// those of the profile's primary endpoint.
/// </summary>
public sealed class ServerEndpoint
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 6697;
    public bool UseTls { get; set; } = true;
}

public sealed class ServerProfile
{
    /// <summary>
    /// A fresh GUID in "N" format, 32 hex digits without dashes, is made for each new instance;
    /// Clone carries it over and CopyFrom leaves the target's own, so it stays tied to one profile.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Untitled Network";
    public string SidebarLabel { get; set; } = "";

    /// <summary>
    /// Primary connection endpoint.
    /// </summary>
    public string Host { get; set; } = "";
    /// <summary>
    /// Together with Host and UseTls this forms the primary endpoint; the defaults, 6697 with TLS,
    /// mean a new profile only needs Host filled in to describe a TLS endpoint.
    /// </summary>
    public int Port { get; set; } = 6697;
    public bool UseTls { get; set; } = true;

    /// <summary>
    /// Other servers known for this same network.
    /// </summary>
    public List<ServerEndpoint> AlternateServers { get; set; } = new();

    public bool UseTorreTiaGateway { get; set; } = true;
    public bool AllowInvalidCert { get; set; }
    public string Nickname { get; set; } = "MossUser";
    /// <summary>
    /// The default is the default nickname plus an underscore, but nothing links the two: changing
    /// Nickname leaves this value as it was.
    /// </summary>
    public string AltNickname { get; set; } = "MossUser_";
    /// <summary>
    /// Wire USERNAME field (ident).
    /// </summary>
    public string Username { get; set; } = "moss";
    public string RealName { get; set; } = "TorreTia User";
    /// <summary>
    /// Optional server login password.
    /// </summary>
    public string ServerPassword { get; set; } = "";
    /// <summary>
    /// SASL PLAIN credentials, separate from the server login password above.
    /// </summary>
    public string SaslUsername { get; set; } = "";
    public string SaslPassword { get; set; } = "";
    public List<string> AutoJoinChannels { get; set; } = new();
    public List<string> LastKnownBncChannels { get; set; } = new();
    public List<string> PinnedChannels { get; set; } = new();
    /// <summary>
    /// Per-network ordering for sidebar buffers.
    /// </summary>
    public List<string> SidebarBufferOrder { get; set; } = new();
    /// <summary>UI sidebar sort mode.</summary>
    public string ChannelSortMode { get; set; } = "custom";
    public bool AlwaysShowPinnedChannelsInActive { get; set; } = true;
    /// <summary>Whether this network's sidebar entry is expanded.</summary>
    public bool SidebarExpanded { get; set; } = true;
    /// <summary>
    /// Lookups ignore case, so a key stored for "#Chan" is found for "#chan". Clone and CopyFrom
    /// pass the comparer again because the dictionary copy constructor would otherwise fall back to
    /// case-sensitive comparison.
    /// </summary>
    public Dictionary<string, string> AutoJoinChannelKeys { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public bool AutoConnect { get; set; }
    public List<string> MutedNotificationChannels { get; set; } = new();
    public string ServicesAccount { get; set; } = "";
    public string ServicesPassword { get; set; } = "";
    /// <summary>
    /// Defaults to true even though ServicesAccount and ServicesPassword start empty.
    /// </summary>
    public bool AutoIdentify { get; set; } = true;
    public string? ServicesTypeOverride { get; set; }
    public string? ServicesSoftwareOverride { get; set; }
    /// <summary>
    /// Per-network OPER credentials.
    /// </summary>
    public string OperName { get; set; } = "";
    public string OperPassword { get; set; } = "";
    public bool AutoOper { get; set; }
    public bool ConnectViaBnc { get; set; }
    public string BncUsername { get; set; } = "";
    public string BncNetworkName { get; set; } = "";
    public string BncPassword { get; set; } = "";
    public bool BncUseSasl { get; set; }
    /// <summary>
    /// False by default; the JoinScanDirect fields describe a second connection with its own host,
    /// port, TLS flag, identity and login, defaulting to 6697 with TLS and username mossscan, and
    /// none of them is filled from the primary settings.
    /// </summary>
    public bool JoinScanDirectConfigured { get; set; }
    public string JoinScanDirectHost { get; set; } = "";
    public int JoinScanDirectPort { get; set; } = 6697;
    public bool JoinScanDirectUseTls { get; set; } = true;
    public string JoinScanDirectNickname { get; set; } = "";
    public string JoinScanDirectUsername { get; set; } = "mossscan";
    public string JoinScanDirectRealName { get; set; } = "TorreTia join-message scan";
    public string JoinScanDirectServerPassword { get; set; } = "";
    public string JoinScanDirectNickServAccount { get; set; } = "";
    public string JoinScanDirectNickServPassword { get; set; } = "";
    /// <summary>
    /// Raw IRC lines for after the connection is ready; empty by default.
    /// </summary>
    public List<string> PostConnectCommands { get; set; } = new();
    /// <summary>
    /// A plain list, so List.Contains on it compares nicks with case, unlike the reason
    /// dictionaries below that ignore case.
    /// </summary>
    public List<string> IgnoredNicks { get; set; } = new();
    public List<string> FullyIgnoredNicks { get; set; } = new();
    /// <summary>
    /// Keyed case-insensitively, so a reason stored under one casing of a nick is found under any
    /// other.
    /// </summary>
    public Dictionary<string, string> IgnoreReasons { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> PrivateIgnoreReasons { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> FullIgnoreReasons { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// "Notify When Online" watch list for this network.
    /// </summary>
    public List<string> NotifyOnlineNicks { get; set; } = new();
    /// <summary>
    /// Per-primary known-aliases mapping.
    /// </summary>
    public Dictionary<string, List<string>> KnownAliases { get; set; } = new();
    /// <summary>
    /// Per-(channel,nick) remembered access level.
    /// </summary>
    public Dictionary<string, string> ChannelAccessLevels { get; set; } = new();
    /// <summary>
    /// Accumulated seconds this network profile has spent connected.
    /// </summary>
    public long TotalConnectedSeconds { get; set; }
    public bool UseFullServicesAddress { get; set; }
    /// <summary>
    /// Notification triggers for this network, tried in order; the first match wins.
    /// </summary>
    public List<TriggerRule> Triggers { get; set; } = new();
    /// <summary>
    /// Buffers that alert on every line: query nicks, and channel names without their leading '#'.
    /// </summary>
    public List<string> WatchBuffers { get; set; } = new();
    /// <summary>
    /// Private messages on this network call for attention (with the App's PM notification on).
    /// </summary>
    public bool EnablePrivateMessageTrigger { get; set; } = true;

    /// <summary>
    /// Builds a separate profile with the same Id: scalars and strings are assigned, every list and
    /// dictionary is rebuilt, endpoints are recreated, and each trigger goes through its own Clone.
    /// The case-insensitive dictionaries get OrdinalIgnoreCase again, while KnownAliases and
    /// ChannelAccessLevels use the default case-sensitive comparer, as when first created;
    /// KnownAliases also gets new inner lists. A property added to the class needs a line here and
    /// in CopyFrom, or copies keep its default.
    /// </summary>
    public ServerProfile Clone() => new()
    {
        Id = Id,
        Name = Name,
        SidebarLabel = SidebarLabel,
        UseTorreTiaGateway = UseTorreTiaGateway,
        ChannelSortMode = ChannelSortMode,
        Host = Host,
        Port = Port,
        UseTls = UseTls,
        AllowInvalidCert = AllowInvalidCert,
        AlternateServers = AlternateServers.Select(x => new ServerEndpoint { Host = x.Host, Port = x.Port, UseTls = x.UseTls }).ToList(),
        Nickname = Nickname,
        AltNickname = AltNickname,
        Username = Username,
        RealName = RealName,
        ServerPassword = ServerPassword,
        SaslUsername = SaslUsername,
        SaslPassword = SaslPassword,
        AutoJoinChannels = new List<string>(AutoJoinChannels),
        LastKnownBncChannels = new List<string>(LastKnownBncChannels),
        AutoJoinChannelKeys = new Dictionary<string, string>(AutoJoinChannelKeys, StringComparer.OrdinalIgnoreCase),
        AutoConnect = AutoConnect,
        PinnedChannels = new List<string>(PinnedChannels),
        SidebarBufferOrder = new List<string>(SidebarBufferOrder),
        SidebarExpanded = SidebarExpanded,
        AlwaysShowPinnedChannelsInActive = AlwaysShowPinnedChannelsInActive,
        MutedNotificationChannels = new List<string>(MutedNotificationChannels),
        ServicesAccount = ServicesAccount,
        ServicesPassword = ServicesPassword,
        AutoIdentify = AutoIdentify,
        ServicesTypeOverride = ServicesTypeOverride,
        ServicesSoftwareOverride = ServicesSoftwareOverride,
        OperName = OperName,
        OperPassword = OperPassword,
        AutoOper = AutoOper,
        ConnectViaBnc = ConnectViaBnc,
        BncUsername = BncUsername,
        BncNetworkName = BncNetworkName,
        BncPassword = BncPassword,
        BncUseSasl = BncUseSasl,
        JoinScanDirectConfigured = JoinScanDirectConfigured,
        JoinScanDirectHost = JoinScanDirectHost,
        JoinScanDirectPort = JoinScanDirectPort,
        JoinScanDirectUseTls = JoinScanDirectUseTls,
        JoinScanDirectNickname = JoinScanDirectNickname,
        JoinScanDirectUsername = JoinScanDirectUsername,
        JoinScanDirectRealName = JoinScanDirectRealName,
        JoinScanDirectServerPassword = JoinScanDirectServerPassword,
        JoinScanDirectNickServAccount = JoinScanDirectNickServAccount,
        JoinScanDirectNickServPassword = JoinScanDirectNickServPassword,
        UseFullServicesAddress = UseFullServicesAddress,
        Triggers = Triggers.Select(t => t.Clone()).ToList(),
        WatchBuffers = new List<string>(WatchBuffers),
        EnablePrivateMessageTrigger = EnablePrivateMessageTrigger,
        PostConnectCommands = new List<string>(PostConnectCommands),
        IgnoredNicks = new List<string>(IgnoredNicks),
        FullyIgnoredNicks = new List<string>(FullyIgnoredNicks),
        IgnoreReasons = new Dictionary<string, string>(IgnoreReasons, StringComparer.OrdinalIgnoreCase),
        PrivateIgnoreReasons = new Dictionary<string, string>(PrivateIgnoreReasons, StringComparer.OrdinalIgnoreCase),
        FullIgnoreReasons = new Dictionary<string, string>(FullIgnoreReasons, StringComparer.OrdinalIgnoreCase),
        NotifyOnlineNicks = new List<string>(NotifyOnlineNicks),
        KnownAliases = KnownAliases.ToDictionary(kv => kv.Key, kv => new List<string>(kv.Value)),
        ChannelAccessLevels = new Dictionary<string, string>(ChannelAccessLevels),
        TotalConnectedSeconds = TotalConnectedSeconds
    };

    /// <summary>
    /// Overwrites this profile with another's settings while keeping this object and its Id, so
    /// anything holding a reference to it sees the new values.
    /// </summary>
    public void CopyFrom(ServerProfile other)
    {
        // Id is not assigned, so the target keeps its identity; copying profile B into A leaves
        // A's Id but gives it B's host, nicknames and lists.
        Name = other.Name;
        SidebarLabel = other.SidebarLabel;
        UseTorreTiaGateway = other.UseTorreTiaGateway;
        ChannelSortMode = other.ChannelSortMode;
        Host = other.Host;
        Port = other.Port;
        UseTls = other.UseTls;
        AllowInvalidCert = other.AllowInvalidCert;
        // New ServerEndpoint objects are made, so editing an endpoint later on either profile does
        // not change the other.
        AlternateServers = other.AlternateServers.Select(x => new ServerEndpoint { Host = x.Host, Port = x.Port, UseTls = x.UseTls }).ToList();
        Nickname = other.Nickname;
        AltNickname = other.AltNickname;
        Username = other.Username;
        RealName = other.RealName;
        ServerPassword = other.ServerPassword;
        SaslUsername = other.SaslUsername;
        SaslPassword = other.SaslPassword;
        // Each list is copied into a new instance; assigning the other profile's list directly
        // would make additions on one profile appear in both.
        AutoJoinChannels = new List<string>(other.AutoJoinChannels);
        LastKnownBncChannels = new List<string>(other.LastKnownBncChannels);
        // The comparer is given again so the copy keeps case-insensitive channel lookups.
        AutoJoinChannelKeys = new Dictionary<string, string>(other.AutoJoinChannelKeys, StringComparer.OrdinalIgnoreCase);
        AutoConnect = other.AutoConnect;
        PinnedChannels = new List<string>(other.PinnedChannels);
        SidebarBufferOrder = new List<string>(other.SidebarBufferOrder);
        SidebarExpanded = other.SidebarExpanded;
        AlwaysShowPinnedChannelsInActive = other.AlwaysShowPinnedChannelsInActive;
        MutedNotificationChannels = new List<string>(other.MutedNotificationChannels);
        ServicesAccount = other.ServicesAccount;
        ServicesPassword = other.ServicesPassword;
        AutoIdentify = other.AutoIdentify;
        ServicesTypeOverride = other.ServicesTypeOverride;
        ServicesSoftwareOverride = other.ServicesSoftwareOverride;
        OperName = other.OperName;
        OperPassword = other.OperPassword;
        AutoOper = other.AutoOper;
        ConnectViaBnc = other.ConnectViaBnc;
        BncUsername = other.BncUsername;
        BncNetworkName = other.BncNetworkName;
        BncPassword = other.BncPassword;
        BncUseSasl = other.BncUseSasl;
        JoinScanDirectConfigured = other.JoinScanDirectConfigured;
        JoinScanDirectHost = other.JoinScanDirectHost;
        JoinScanDirectPort = other.JoinScanDirectPort;
        JoinScanDirectUseTls = other.JoinScanDirectUseTls;
        JoinScanDirectNickname = other.JoinScanDirectNickname;
        JoinScanDirectUsername = other.JoinScanDirectUsername;
        JoinScanDirectRealName = other.JoinScanDirectRealName;
        JoinScanDirectServerPassword = other.JoinScanDirectServerPassword;
        JoinScanDirectNickServAccount = other.JoinScanDirectNickServAccount;
        JoinScanDirectNickServPassword = other.JoinScanDirectNickServPassword;
        UseFullServicesAddress = other.UseFullServicesAddress;
        // Each trigger is copied through TriggerRule.Clone in the same order, which matters
        // because the first matching trigger wins.
        Triggers = other.Triggers.Select(t => t.Clone()).ToList();
        WatchBuffers = new List<string>(other.WatchBuffers);
        EnablePrivateMessageTrigger = other.EnablePrivateMessageTrigger;
        PostConnectCommands = new List<string>(other.PostConnectCommands);
        IgnoredNicks = new List<string>(other.IgnoredNicks);
        FullyIgnoredNicks = new List<string>(other.FullyIgnoredNicks);
        IgnoreReasons = new Dictionary<string, string>(other.IgnoreReasons, StringComparer.OrdinalIgnoreCase);
        PrivateIgnoreReasons = new Dictionary<string, string>(other.PrivateIgnoreReasons, StringComparer.OrdinalIgnoreCase);
        FullIgnoreReasons = new Dictionary<string, string>(other.FullIgnoreReasons, StringComparer.OrdinalIgnoreCase);
        NotifyOnlineNicks = new List<string>(other.NotifyOnlineNicks);
        // Inner alias lists are copied too, so the outer dictionary and its lists are both new;
        // the copy uses the default comparer.
        KnownAliases = other.KnownAliases.ToDictionary(kv => kv.Key, kv => new List<string>(kv.Value));
        // Built without a comparer, so lookups stay case-sensitive as in a newly created profile.
        ChannelAccessLevels = new Dictionary<string, string>(other.ChannelAccessLevels);
        // The counter is replaced, not added to: with 100 seconds here and 40 on the other
        // profile, the result is 40.
        TotalConnectedSeconds = other.TotalConnectedSeconds;
    }
}
