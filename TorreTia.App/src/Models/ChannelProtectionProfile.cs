/*
 * Holds every protection setting for one channel, or for the default profile, as a tree of
 * settings objects. Each section starts out as a new instance, so a freshly built profile has no
 * null sections. It can be read without null checks.
 */
namespace TorreTia.App.Models
{
    /// <summary>
    /// One channel's protection settings; ChannelOverride names the channel, or is empty for the default profile.
    /// </summary>
    public class ChannelProtectionProfile
    {
        /// <summary>
        /// Declared nullable, so readers of a profile must handle null as well as an empty name.
        /// </summary>
        public string? ChannelOverride { get; set; }
        /// <summary>
        /// Left unset, Mode takes the enum's zero value.
        /// </summary>
        public ProtectionRunMode Mode { get; set; }
        public CloneProtectionSettings CloneProtection { get; set; } = new();
        public JoinFloodSettings JoinFlood { get; set; } = new();
        public CensorProtectionSettings Censor { get; set; } = new();
        /// <summary>
        /// Holds the master switches over the other sections. A channel override can take its
        /// immunity settings from the default profile through these options.
        /// </summary>
        public OptionsSettings Options { get; set; } = new();
        public TakeoverSettings Takeover { get; set; } = new();
        public TextProtection1Settings TextProtection1 { get; set; } = new();
        public TextProtection2Settings TextProtection2 { get; set; } = new();
        public NicknameProtectionSettings NicknameProtection { get; set; } = new();
        public UserIdentityProtectionSettings UserIdentityProtection { get; set; } = new();
        public MentionSpamProtectionSettings MentionSpamProtection { get; set; } = new();
        public CtcpAbuseProtectionSettings CtcpAbuseProtection { get; set; } = new();
        public InviteSpamProtectionSettings InviteSpamProtection { get; set; } = new();
        public PhraseProtectionSettings PhraseProtection { get; set; } = new();
        /// <summary>
        /// Exemptions by protection category; the "*" key applies to every category.
        /// </summary>
        public Dictionary<string, ProtectionExceptionSettings> ProtectionExceptions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
