namespace TorreTia.App.Models
{
    /// <summary>
    /// The escalating actions of one protection rule. With UseGlobalDefaultActions set the rule
    /// uses the global default chain instead of its own list.
    /// </summary>
    public class ProtectionActionChain
    {
        public bool UseGlobalDefaultActions { get; set; } = true;
        public List<ProtectionAction> Actions { get; set; } = new();
    }
}
