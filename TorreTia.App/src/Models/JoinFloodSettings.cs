namespace TorreTia.App.Models
{
    /// <summary>
    /// Join/part flood by one user, and mass-join detection.
    /// </summary>
    public class JoinFloodSettings
    {
        public bool JoinPartFloodEnabled { get; set; }
        public int JoinPartFloodCount { get; set; } = 5;
        public int JoinPartFloodWindowSeconds { get; set; } = 10;
        public ProtectionActionChain JoinPartFloodActions { get; set; } = new();
        public bool MassJoinEnabled { get; set; }
        public int MassJoinMinJoins { get; set; } = 8;
        public int MassJoinMaxJoins { get; set; } = 12;
        public int MassJoinWindowSeconds { get; set; } = 5;
        /// <summary>
        /// Joins counted as a mass join when they reach this percentage of the channel's users; 0
        /// turns the percentage test off.
        /// </summary>
        public int MassJoinPercentThreshold { get; set; }
        public ProtectionAction MassJoinAction { get; set; } = new();
        /// <summary>
        /// Keeps the channel limit (+l) a little above the user count: PercentExtra percent of the
        /// users, at least MinExtra and at most MaxExtra more, refreshed every RefreshSeconds.
        /// </summary>
        public bool ChannelLimitEnabled { get; set; }
        public int ChannelLimitPercentExtra { get; set; } = 10;
        public int ChannelLimitMinExtra { get; set; } = 2;
        public int ChannelLimitMaxExtra { get; set; } = 10;
        public int ChannelLimitRefreshSeconds { get; set; } = 60;
    }
}
