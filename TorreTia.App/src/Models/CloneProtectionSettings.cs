namespace TorreTia.App.Models
{
    /// <summary>
    /// Clone protection: warns at WarnThreshold users sharing one host and acts at MaxThreshold.
    /// </summary>
    public class CloneProtectionSettings
    {
        public bool Enabled { get; set; }
        public int WarnThreshold { get; set; } = 2;
        public int MaxThreshold { get; set; } = 4;
        public bool KickAllMatchingUsersOnBan { get; set; }
        public ProtectionActionChain Actions { get; set; } = new();
    }
}
