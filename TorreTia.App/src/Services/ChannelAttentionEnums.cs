namespace TorreTia.App.Services;

/// <summary>How strongly a channel tab calls for attention. None is 0 and the default.</summary>
public enum ChannelHighlightLevel
{
    None,
    High,
    Critical
}

/// <summary>Colour a channel's tab takes on activity, set per channel. None is 0 and the default.</summary>
public enum ChannelTabColor
{
    None,
    Amber,
    Red,
    /// <summary>Like the default, but every unseen mention keeps counting.</summary>
    Highlight
}

/// <summary>The groups of channel members a channel user scan can list.</summary>
public enum ChannelUserScanKind
{
    IrcCloudUsers,
    Away,
    ChannelOperators,
    IrcOperators,
    Voiced,
    Registered,
    Unregistered,
    ProtectionImmune,
    RecentlyActive
}

/// <summary>What a link library ignore rule matches; stored by name.</summary>
public enum LinkLibraryIgnoreKind
{
    ExactUrl,
    Domain,
    Nick,
    ChannelUrl
}
