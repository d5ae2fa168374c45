namespace TorreTia.App.Services;

/// <summary>
/// Conversation Attention resolves which buffer messages should change into background events.
/// The policy is intentionally deterministic and side-effect free.
/// </summary>
public static class ConversationAttentionPolicy
{
    /// <summary>
    /// A line counts as seen only while its buffer is selected and the main window is active.
    /// </summary>
    public static bool IsAlreadySeen(bool bufferIsActive, bool mainWindowIsActive)
        => bufferIsActive && mainWindowIsActive;

    public static bool ShouldMarkReadWhenSelected(bool mainWindowIsActive)
        => mainWindowIsActive;
}
