namespace TorreTia.App.Models
{
    /// <summary>
    /// Flags a user whose WHOIS channel list holds a channel name containing at least Threshold of
    /// the Words.
    /// </summary>
    public class ChannelComboFlagGroup
    {
        public string Label { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public List<string> Words { get; set; } = new();
        public int Threshold { get; set; } = 2;
        public ProtectionActionChain Actions { get; set; } = new();
    }
}
