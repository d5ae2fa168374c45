/*
 * Holds thresholds and action chains for three text checks: too many capitals, attribute flood
 * within a time window, and attribute abuse within a message.
 */
namespace TorreTia.App.Models
{
    /// <summary>
    /// Too many capitals, attribute (colour/bold) flood and attribute abuse.
    /// </summary>
    public class TextProtection2Settings
    {
        public bool TooManyCapsEnabled { get; set; }
        /// <summary>
        /// Defaults are 75 for the capitals percentage and 12 for the minimum letter count.
        /// </summary>
        public int TooManyCapsPercent { get; set; } = 75;
        public int TooManyCapsMinLetters { get; set; } = 12;
        public ProtectionActionChain TooManyCapsActions { get; set; } = new();
        public bool AttributeFloodEnabled { get; set; }
        public int AttributeFloodCount { get; set; } = 8;
        public int AttributeFloodWindowSeconds { get; set; } = 5;
        public ProtectionActionChain AttributeFloodActions { get; set; } = new();
        public bool AttributeAbuseEnabled { get; set; }
        /// <summary>
        /// Abuse has a count but no window, unlike the flood setting above it.
        /// </summary>
        public int AttributeAbuseCount { get; set; } = 7;
        public ProtectionActionChain AttributeAbuseActions { get; set; } = new();
    }
}
