namespace TorreTia.App.Models
{
    /// <summary>
    /// Text flood, scroll, repeat and notice flood, and the word combination flags.
    /// </summary>
    public class TextProtection1Settings
    {
        public bool TextFloodEnabled { get; set; }
        public int TextFloodBytes { get; set; } = 500;
        public int TextFloodWindowSeconds { get; set; } = 5;
        public ProtectionActionChain TextFloodActions { get; set; } = new();
        /// <summary>
        /// One message that repeats a phrase of MinLength to MaxLength characters RepeatCount times;
        /// messages shorter than MinMessageLength are not checked.
        /// </summary>
        public bool InlinePhraseRepeatEnabled { get; set; }
        public int InlinePhraseMinLength { get; set; } = 8;
        public int InlinePhraseMaxLength { get; set; } = 48;
        public int InlinePhraseRepeatCount { get; set; } = 5;
        public int InlinePhraseMinMessageLength { get; set; } = 160;
        public ProtectionActionChain InlinePhraseRepeatActions { get; set; } = new();
        public bool TextScrollEnabled { get; set; }
        public int TextScrollLines { get; set; } = 6;
        public int TextScrollWindowSeconds { get; set; } = 5;
        public ProtectionActionChain TextScrollActions { get; set; } = new();
        public bool RepeatingEnabled { get; set; }
        public int RepeatingCount { get; set; } = 3;
        public int RepeatingWindowSeconds { get; set; } = 10;
        public ProtectionActionChain RepeatingActions { get; set; } = new();
        public bool NoticeFloodEnabled { get; set; }
        public int NoticeFloodLines { get; set; } = 6;
        public int NoticeFloodWindowSeconds { get; set; } = 5;
        public ProtectionActionChain NoticeFloodActions { get; set; } = new();
        /// <summary>
        /// How many text-scroll lines one sound request counts as.
        /// </summary>
        public int SoundRequestEqualsLines { get; set; } = 3;
        /// <summary>
        /// How many text-scroll lines one topic request counts as.
        /// </summary>
        public int TopicRequestEqualsLines { get; set; } = 3;
        public List<WordComboFlagGroup> ComboFlags { get; set; } = new();
    }
}
