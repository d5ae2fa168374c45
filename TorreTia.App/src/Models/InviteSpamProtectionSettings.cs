namespace TorreTia.App.Models
{
    /// <summary>
    /// Channel-invite spam: many channels named in one message, or many invite messages over a window.
    /// </summary>
    public class InviteSpamProtectionSettings
    {
        public bool Enabled { get; set; }
        public int SingleMessageChannelThreshold { get; set; } = 3;
        public int RollingMessageThreshold { get; set; } = 3;
        public int RollingWindowSeconds { get; set; } = 30;
        public bool DetectInviteWording { get; set; } = true;
        public bool LinkProtectionEnabled { get; set; }
        public List<string> BlockedDomains { get; set; } = new();
        public bool RepeatedLinkProtectionEnabled { get; set; }
        public int RepeatedLinkMessageThreshold { get; set; } = 3;
        public int RepeatedLinkWindowSeconds { get; set; } = 60;
        public ProtectionActionChain Actions { get; set; } = new();
    }
}
