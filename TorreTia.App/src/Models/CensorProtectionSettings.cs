namespace TorreTia.App.Models
{
    /// <summary>
    /// Filtered-word groups, and the channel-name combinations flagged in a user's WHOIS channels.
    /// </summary>
    public class CensorProtectionSettings
    {
        public CensorWordGroup GroupOne { get; set; } = new();
        public CensorWordGroup GroupTwo { get; set; } = new();
        public List<ChannelComboFlagGroup> ChannelComboFlags { get; set; } = new();
        public BadChannelSettings BadChannels { get; set; } = new();
    }
}
