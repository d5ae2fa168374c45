namespace TorreTia.App.Models
{
    /// <summary>
    /// A list of filtered word patterns (wildcards allowed) and the actions taken on a match.
    /// </summary>
    public class CensorWordGroup
    {
        public bool Enabled { get; set; }
        public List<string> Words { get; set; } = new();
        public ProtectionActionChain Actions { get; set; } = new();
    }
}
