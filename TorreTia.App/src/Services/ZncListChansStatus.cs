namespace TorreTia.App.Services
{
    /// <summary>
    /// Status of a channel on the connected ZNC bouncer, as last reported by LISTCHANS.
    /// </summary>
    public enum ZncListChansStatus
    {
        /// <summary>
        /// Unknown is 0, so a channel with no report defaults to Unknown.
        /// </summary>
        Unknown,
        Joined,
        Detached,
        Disabled
    }
}
