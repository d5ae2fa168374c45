/*
 * Holds the settings for matching channel messages against phrase patterns: the patterns, how they
 * match, the text folding to apply first, and the action chain to run on a hit.
 */
namespace TorreTia.App.Models
{
    /// <summary>
    /// Channel messages matched against phrase patterns.
    /// </summary>
    public class PhraseProtectionSettings
    {
        public bool Enabled { get; set; }
        public List<string> Patterns { get; set; } = new();
        /// <summary>
        /// Uses the nickname match mode type, with Contains as the default.
        /// </summary>
        public NicknameMatchMode MatchMode { get; set; } = NicknameMatchMode.Contains;
        public bool CaseSensitive { get; set; }
        public bool NormalizePunctuation { get; set; }
        public bool FoldCommonSubstitutions { get; set; }
        public ProtectionActionChain Actions { get; set; } = new();
    }
}
