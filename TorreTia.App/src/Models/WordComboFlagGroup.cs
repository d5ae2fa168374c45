namespace TorreTia.App.Models
{
    /// <summary>
    /// Flags a host that uses at least Threshold distinct Words within WindowSeconds.
    /// </summary>
    public class WordComboFlagGroup
    {
        /// <summary>
        /// Empty until the rule is first evaluated; keys the per-host hit counters.
        /// </summary>
        public Guid Id { get; set; }
        public string Label { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public List<string> Words { get; set; } = new();
        public bool NormalizePunctuation { get; set; } = true;
        public bool FoldCommonSubstitutions { get; set; } = true;
        public int Threshold { get; set; } = 2;
        public int WindowSeconds { get; set; } = 60;
        public ProtectionActionChain Actions { get; set; } = new();
    }
}
