namespace TorreTia.App.Models
{
    /// <summary>
    /// Nicknames matched against patterns on join and nick change.
    /// </summary>
    public class NicknameProtectionSettings
    {
        public bool Enabled { get; set; }
        public List<string> Patterns { get; set; } = new();
        public NicknameMatchMode MatchMode { get; set; } = NicknameMatchMode.Wildcard;
        public bool CaseSensitive { get; set; }
        public bool NormalizePunctuation { get; set; }
        public bool FoldCommonSubstitutions { get; set; }
        public bool DetectSuspiciousNicknames { get; set; }
        public SuspiciousNicknameSensitivity SuspiciousSensitivity { get; set; } = SuspiciousNicknameSensitivity.Medium;
        /// <summary>
        /// Raises a suspicious nick's score when its host has earlier kicks or bans on record.
        /// </summary>
        public bool UseModerationHistoryConfidence { get; set; }
        public ProtectionActionChain Actions { get; set; } = new();
    }
}
