namespace TorreTia.App.Models
{
    /// <summary>
    /// Master switches, immunity and nick-flood settings of a profile.
    /// </summary>
    public class OptionsSettings
    {
        public bool TextProtectionsEnabled { get; set; } = true;
        public bool CtcpDccProtectionsEnabled { get; set; } = true;
        public bool AllOtherProtectionsEnabled { get; set; } = true;
        public bool EnforceBans { get; set; }
        public bool IgnoreBroadBans { get; set; } = true;
        public bool DetectBansAgainstYou { get; set; } = true;
        public bool KickCounterEnabled { get; set; }
        /// <summary>
        /// Removes channel operator status from users who gain it without being recognised.
        /// </summary>
        public bool DeopUnrecognizedUsers { get; set; }
        /// <summary>
        /// A channel override with this set takes its immunity settings from the default profile.
        /// </summary>
        public bool UseDefaultImmunity { get; set; } = true;
        public bool IrcOpsImmune { get; set; } = true;
        public bool OwnersAdminsImmune { get; set; } = true;
        public bool OpsImmune { get; set; } = true;
        public bool HalfopsImmune { get; set; } = true;
        public bool VoicedImmune { get; set; }
        public bool RegisteredUsersImmune { get; set; }
        public bool NickFloodEnabled { get; set; }
        public int NickFloodCount { get; set; } = 4;
        public int NickFloodWindowSeconds { get; set; } = 30;
        public ProtectionActionChain NickFloodActions { get; set; } = new();
        public bool HostNickFloodEnabled { get; set; }
        public int HostNickFloodCount { get; set; } = 4;
        public int HostNickFloodWindowSeconds { get; set; } = 30;
        public ProtectionActionChain HostNickFloodActions { get; set; } = new();
        public bool MassNickFloodEnabled { get; set; }
        public int MassNickFloodCount { get; set; } = 6;
        public int MassNickFloodDistinctUsers { get; set; } = 3;
        public int MassNickFloodWindowSeconds { get; set; } = 30;
        public ProtectionActionChain MassNickFloodActions { get; set; } = new();
    }
}
