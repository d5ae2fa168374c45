/*
 * Holds four pattern lists, one each for ident, host, account and real name, with one match mode,
 * one case setting and one action chain shared by all of them.
 */
namespace TorreTia.App.Models
{
    /// <summary>
    /// Users matched by ident, host, account or real-name patterns.
    /// </summary>
    public class UserIdentityProtectionSettings
    {
        public bool Enabled { get; set; }
        public List<string> IdentPatterns { get; set; } = new();
        public List<string> HostPatterns { get; set; } = new();
        public List<string> AccountPatterns { get; set; } = new();
        public List<string> RealNamePatterns { get; set; } = new();
        /// <summary>
        /// Wildcard is the default mode, and it applies to every list above.
        /// </summary>
        public IdentityMatchMode MatchMode { get; set; } = IdentityMatchMode.Wildcard;
        public bool CaseSensitive { get; set; }
        public ProtectionActionChain Actions { get; set; } = new();
    }
}
