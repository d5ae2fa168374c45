using TorreTia.Core;

namespace TorreTia.App.ViewModels;

/// <summary>
/// Keys for per-buffer notification settings.
/// </summary>
public static class NotificationCenterViewModel
{
    /// <summary>Names a buffer across sessions: the profile's id, the buffer's kind and its name ("id|Channel|#moss").</summary>
    public static string BufferId(ServerProfile profile, BufferViewModel buffer)
        => $"{profile.Id}|{buffer.Kind}|{buffer.Name}";
}
