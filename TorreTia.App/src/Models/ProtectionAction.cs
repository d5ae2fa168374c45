namespace TorreTia.App.Models
{
    /// <summary>
    /// One step of a protection action chain: what to do to an offender, how many offenses it
    /// covers, and an optional follow-up action.
    /// </summary>
    public class ProtectionAction
    {
        public ProtectionActionType Type { get; set; }
        /// <summary>
        /// The raw IRC command template run by a Custom action.
        /// </summary>
        public string CustomCommand { get; set; } = "";
        /// <summary>
        /// The kick reason or warning text sent with the action.
        /// </summary>
        public string Message { get; set; } = "";
        /// <summary>
        /// How many consecutive offenses this step covers before the chain moves on.
        /// </summary>
        public int RepeatCount { get; set; } = 1;
        public ProtectionSecondActionType SecondAction { get; set; }
        public int SecondActionDurationSeconds { get; set; } = 60;
        public int TempBanDurationSeconds { get; set; } = 3600;
        /// <summary>
        /// K-LINE/G-LINE duration in minutes; 0 means permanent.
        /// </summary>
        public int OperBanDurationMinutes { get; set; } = 60;

        public ProtectionAction Clone() => (ProtectionAction)MemberwiseClone();

        /// <summary>
        /// True when every setting of the other action equals this one's.
        /// </summary>
        public bool HasSameSettings(ProtectionAction other)
            => Type == other.Type
               && string.Equals(CustomCommand ?? "", other.CustomCommand ?? "", StringComparison.Ordinal)
               && string.Equals(Message ?? "", other.Message ?? "", StringComparison.Ordinal)
               && RepeatCount == other.RepeatCount
               && SecondAction == other.SecondAction
               && SecondActionDurationSeconds == other.SecondActionDurationSeconds
               && TempBanDurationSeconds == other.TempBanDurationSeconds
               && OperBanDurationMinutes == other.OperBanDurationMinutes;

        /// <summary>
        /// The short description lists and protection messages show, e.g. "TempBan 3600s ×2 + SetModeModerated 60s".
        /// </summary>
        public override string ToString()
        {
            var text = Type switch
            {
                ProtectionActionType.Custom => "Custom: " + CustomCommand,
                ProtectionActionType.TempBan => $"TempBan {TempBanDurationSeconds}s",
                ProtectionActionType.OperKLine or ProtectionActionType.OperGLine or ProtectionActionType.OperKLineKill or ProtectionActionType.OperGLineKill
                    => $"{Type} {(OperBanDurationMinutes == 0 ? "permanent" : OperBanDurationMinutes + "m")}",
                _ => Type.ToString()
            };
            if (RepeatCount > 1) text += $" ×{RepeatCount}";
            if (SecondAction != ProtectionSecondActionType.None) text += $" + {SecondAction}";
            return text;
        }
    }
}
