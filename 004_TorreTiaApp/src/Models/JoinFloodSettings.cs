namespace TorreTia.App.Models
{
    /// <summary>
    /// Join/part flood by one user, and mass-join detection.
    /// </summary>
    public class JoinFloodSettings
    {
        public bool JoinPartFloodEnabled { get; set; }
        public int JoinPartFloodCount { get; set; } = 5;
        public int JoinPartFloodWindowSeconds { get; set; } = 10;
        public ProtectionActionChain JoinPartFloodActions { get; set; } = new();
        public bool MassJoinEnabled { get; set; }
        public int MassJoinMinJoins { get; set; } = 8;
        public int MassJoinMaxJoins { get; set; } = 12;
        public int MassJoinWindowSeconds { get; set; } = 5;
        public ProtectionAction MassJoinAction { get; set; } = new();
    }
}
