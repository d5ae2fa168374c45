namespace TorreTia.App.Services;

/// <summary>
/// ZNC effectively echoes some client-issued “control” commands back over the normal message path,
/// which makes them look like user text. IRC clients should not display those hints as chat.
/// </summary>
public static class ZncInternalControlEchoPolicy
{
    public static bool ShouldSuppress(bool isZncSession, bool isOwnMessage, bool targetIsStatusOrSelf, string? text)
    {
        // Only the user's own non-blank messages sent to the status or self target are considered.
        if (!isOwnMessage || !targetIsStatusOrSelf || string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        return IsCommand(trimmed, "ListChans") ||
               IsCommand(trimmed, "PlayBuffer") ||
               IsCommand(trimmed, "SendBuffer") ||
               IsCommand(trimmed, "Attach");
    }

    /// <summary>
    /// Matches the bare word or the word followed by a space, so "ListChansX" is not suppressed.
    /// </summary>
    private static bool IsCommand(string text, string command) =>
        text.Equals(command, StringComparison.OrdinalIgnoreCase) ||
        text.StartsWith(command + " ", StringComparison.OrdinalIgnoreCase);
}
