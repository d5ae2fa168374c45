using System.Collections.Concurrent;

namespace TorreTia.App.Services;

/// <summary>
/// Remembered answers to "close while work is still running?" questions, keyed by what was
/// asked. Invalidating drops them, so the next close asks again.
/// </summary>
public static class CloseProtectionService
{
    private static readonly ConcurrentDictionary<string, bool> CachedDecisions = new(StringComparer.Ordinal);

    public static void InvalidateAllCachedDecisions() => CachedDecisions.Clear();
}
