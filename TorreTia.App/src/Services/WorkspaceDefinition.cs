namespace TorreTia.App.Services;

/// <summary>A saved workspace: the network/channel targets it brings up and the buffer it focuses.</summary>
public sealed class WorkspaceDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public List<WorkspaceTarget> Targets { get; set; } = new();
    public string PreferredNetworkName { get; set; } = "";
    public string PreferredNetworkHost { get; set; } = "";
    public string PreferredChannel { get; set; } = "";
    /// <summary>Status profile switched to on activation; blank keeps the current one.</summary>
    public string StatusProfileName { get; set; } = "";
    public bool StartOnStartup { get; set; }
}

/// <summary>One network, and optionally one channel on it, that a workspace connects and joins.</summary>
public sealed class WorkspaceTarget
{
    public string NetworkName { get; set; } = "";
    public string NetworkHost { get; set; } = "";
    /// <summary>Blank means the network is only connected.</summary>
    public string Channel { get; set; } = "";
}
