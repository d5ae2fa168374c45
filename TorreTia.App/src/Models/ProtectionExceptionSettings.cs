namespace TorreTia.App.Models
{
    /// <summary>
    /// Users exempt from a protection category, matched by nick, ident, host or account patterns.
    /// </summary>
    public class ProtectionExceptionSettings
    {
        public List<string> NickPatterns { get; set; } = new();
        public List<string> IdentPatterns { get; set; } = new();
        public List<string> HostPatterns { get; set; } = new();
        public List<string> AccountPatterns { get; set; } = new();
        public IdentityMatchMode MatchMode { get; set; } = IdentityMatchMode.Wildcard;
        public bool CaseSensitive { get; set; }
    }
}
