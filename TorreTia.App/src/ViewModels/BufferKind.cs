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
        // Another name for a private conversation; it shares Query's number, and Query stays
        // the name the number prints as. Notices keeps 3.
        Private = Query,
        Notices = 3,
        Whois,
        Rwho,
        OperLog,
        OperConnections,
        OperMonitor,
        OperCommunications,
        Wallops,
        Notify,
        AwayLog,
        Mentions,
        Announcements,
        ClientInfo,
        Debug,
        Dice,
        Flood,
        Gallery,
        GiveawayMonitor,
        Help,
        LinkLog,
        Log,
        Messages,
        Monitor,
        MossAssistant,
        NetworkNotices,
        NowPlaying,
        PrivateNotices,
        Scan,
        Scoreboard,
        Scripts,
        ShadowFileEditor,
        SoloQuery,
        Tracker,
        UrlCatcher,
        WebInfo,
        WebLinks,
        UnclassifiedTraffic
    }
}
