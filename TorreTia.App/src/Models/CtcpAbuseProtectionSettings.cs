/*
 * Settings for detecting CTCP request floods within a time window, with an optional count for CTCP
 * ACTIONs.
 */
namespace TorreTia.App.Models
{
    /// <summary>
    /// CTCP request flood, optionally counting CTCP ACTIONs.
    /// </summary>
    public class CtcpAbuseProtectionSettings
    {
        public bool Enabled { get; set; }
        public int RequestCount { get; set; } = 4;
        public int WindowSeconds { get; set; } = 10;
        public bool CountActions { get; set; }
        public int ActionCount { get; set; } = 10;
        /// <summary>
        /// A new chain has UseGlobalDefaultActions set, so it starts out using the global default
        /// actions.
        /// </summary>
        public ProtectionActionChain Actions { get; set; } = new();
    }
}
