namespace TorreTia.App.Models
{
    /// <summary>
    /// Mass-highlight spam: many nicks in one message, or many distinct nicks over a window.
    /// </summary>
    public class MentionSpamProtectionSettings
    {
        public bool Enabled { get; set; }
        public int SingleMessageThreshold { get; set; } = 5;
        public int RollingUniqueThreshold { get; set; } = 8;
        public int RollingWindowSeconds { get; set; } = 15;
        /// <summary>
        /// Messages shorter than this are not checked.
        /// </summary>
        public int MinimumMessageLength { get; set; }
        public ProtectionActionChain Actions { get; set; } = new();
    }
}
