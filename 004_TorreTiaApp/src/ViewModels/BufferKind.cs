namespace TorreTia.App.ViewModels
{
    /// <summary>
    /// Numbers follow declaration order; Server is 0 and the default kind.
    /// </summary>
    public enum BufferKind
    {
        Server,
        Channel,
        Query,
        Notices,
        Whois,
        Rwho,
        OperLog,
        OperConnections,
        OperMonitor,
        OperCommunications,
        Wallops,
        Notify,
        AwayLog,
        Mentions
    }
}
