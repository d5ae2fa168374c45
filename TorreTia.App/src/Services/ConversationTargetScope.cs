using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

/// <summary>
/// Contextual state is intentionally scoped to a logical conversation target, such as a nick
/// or channel.
/// </summary>
public static class ConversationTargetScope
{
    /// <summary>
    /// A blank target on either side counts as no change, so blanks never reset the scope.
    /// </summary>
    public static bool HasChanged(string? previousTarget, string? currentTarget)
    {
        if (string.IsNullOrWhiteSpace(previousTarget) || string.IsNullOrWhiteSpace(currentTarget))
            return false;
        return !LogicalSessionTarget.Matches(previousTarget, currentTarget);
    }

    /// <summary>
    /// For example, (Channel, " #moss ") gives "Channel:#moss".
    /// </summary>
    public static string BufferKey(BufferKind kind, string? name) => $"{kind}:{(name ?? string.Empty).Trim()}";
}
