/*
 * Holds one user-defined highlight rule: the conditions to match (network, channel, nick,
 * hostmask, account, message text with optional regex, mention, message type) and the actions to
 * take when it matches. A new rule starts enabled for any message type, highlighting and marking
 * unread.
 */
namespace TorreTia.App.Services;

public sealed class SmartHighlightRule
{
    /// <summary>
    /// Each new instance gets a fresh Guid; a serializer that sets Id replaces it with the stored
    /// value.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "New rule";
    public bool Enabled { get; set; } = true;
    public string Network { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Nick { get; set; } = "";
    public string Hostmask { get; set; } = "";
    public string Account { get; set; } = "";
    public string MessageText { get; set; } = "";
    public bool UseRegex { get; set; }
    public bool RequireMention { get; set; }
    public string MessageType { get; set; } = "Any";
    public bool PlaySound { get; set; }
    public bool DesktopNotification { get; set; }
    public bool TextToSpeech { get; set; }
    public bool FlashTaskbar { get; set; }
    public int ActionCooldownSeconds { get; set; }
    public string HighlightColorHex { get; set; } = "#FFD54F";
    public bool HighlightMessage { get; set; } = true;
    public bool MarkUnread { get; set; } = true;
}
