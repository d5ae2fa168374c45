/*
 * Holds a shared, lock-guarded stack of up to MaxTracked closed query and channel buffers for
 * reopening. Record pushes onto the end, and PopMostRecent takes from the end. RemoveForNetwork
 * purges entries for a network matched by reference.
 */
using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

/// <summary>
/// Remembers private conversations and channels closed this session so the most
/// recently closed buffer can be reopened.
/// </summary>
public static class RecentlyClosedTracker
{
    public sealed record ClosedBuffer(NetworkViewModel Network, string Name, BufferKind Kind);

    private const int MaxTracked = 20;

    private static readonly List<ClosedBuffer> _recentlyClosed = [];
    private static readonly object Sync = new();

    public static void Record(NetworkViewModel network, string name, BufferKind kind)
    {
        if (kind is not (BufferKind.Query or BufferKind.Channel)) return;
        lock (Sync)
        {
            _recentlyClosed.Add(new ClosedBuffer(network, name, kind));
            // The list is trimmed from the front. With 20 entries stored, a 21st addition removes
            // index 0, the oldest entry.
            if (_recentlyClosed.Count > MaxTracked) _recentlyClosed.RemoveAt(0);
        }
    }

    /// <summary>Removes every recorded entry for the supplied network.</summary>
    public static void RemoveForNetwork(NetworkViewModel network)
    {
        if (network is null) return;
        lock (Sync)
        {
            _recentlyClosed.RemoveAll(item => ReferenceEquals(item.Network, network));
        }
    }

    public static ClosedBuffer? PopMostRecent()
    {
        lock (Sync)
        {
            while (_recentlyClosed.Count > 0)
            {
                var last = _recentlyClosed[^1];
                _recentlyClosed.RemoveAt(_recentlyClosed.Count - 1);
                // Entries whose network is retired or not connected are discarded for good while
                // searching, not kept for later.
                if (!last.Network.IsRetired
                    && last.Network.State == Core.ConnectionState.Connected)
                    return last;
            }
            return null;
        }
    }
}
