using TorreTia.App.Services;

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
        public ProtectionActionChain Actions { get; set; } = new();
    }
}
