/*
 * Holds the on/off switch, threshold count, window length and action chain for each mass deop,
 * kick, user-ban and ban detector, plus two lockdown detection flags.
 */
namespace TorreTia.App.Models
{
    /// <summary>
    /// Takeover detection: mass deops, kicks and bans within a window, and lockdown mode changes.
    /// </summary>
    public class TakeoverSettings
    {
        public bool MassDeopEnabled { get; set; }
        /// <summary>
        /// Each detector pairs a count with a window in seconds. The defaults are 3 deops, or 4
        /// kicks, user bans or bans, each within 10 seconds.
        /// </summary>
        public int MassDeopCount { get; set; } = 3;
        public int MassDeopWindowSeconds { get; set; } = 10;
        public ProtectionActionChain MassDeopActions { get; set; } = new();
        public bool MassKickEnabled { get; set; }
        public int MassKickCount { get; set; } = 4;
        public int MassKickWindowSeconds { get; set; } = 10;
        public ProtectionActionChain MassKickActions { get; set; } = new();
        public bool MassBanUsersEnabled { get; set; }
        public int MassBanUsersCount { get; set; } = 4;
        public int MassBanUsersWindowSeconds { get; set; } = 10;
        public ProtectionActionChain MassBanUsersActions { get; set; } = new();
        public bool MassBanEnabled { get; set; }
        public int MassBanCount { get; set; } = 4;
        public int MassBanWindowSeconds { get; set; } = 10;
        public ProtectionActionChain MassBanActions { get; set; } = new();
        /// <summary>
        /// These two lockdown flags have no action chain or threshold of their own in this class.
        /// </summary>
        public bool DetectLimitSetToOne { get; set; }
        public bool DetectLockdownCombo { get; set; }
    }
}
