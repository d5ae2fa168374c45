namespace TorreTia.App.Models
{
    /// <summary>
    /// Known bad channels (wildcards allowed): a joining user whose WHOIS lists one of them gets
    /// the Actions.
    /// </summary>
    public class BadChannelSettings
    {
        public bool Enabled { get; set; }
        public List<string> Channels { get; set; } = new();
        public ProtectionActionChain Actions { get; set; } = new();
    }
}
