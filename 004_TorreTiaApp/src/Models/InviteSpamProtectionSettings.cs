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
        public ProtectionActionChain Actions { get; set; } = new();
    }
}
