/*
 * Shows an away message only when it is non-blank and differs from the last shown one; the
 * comparison ignores surrounding whitespace but is case-sensitive.
 */
namespace TorreTia.App.Services;

public static class AwayMessageDisplayPolicy
{
    public static bool ShouldDisplay(string? previouslyDisplayedMessage, string? currentMessage)
    {
        if (string.IsNullOrWhiteSpace(currentMessage))
            return false;
        if (string.IsNullOrWhiteSpace(previouslyDisplayedMessage))
            return true;
        return !string.Equals(previouslyDisplayedMessage.Trim(), currentMessage.Trim(), StringComparison.Ordinal);
    }
}
