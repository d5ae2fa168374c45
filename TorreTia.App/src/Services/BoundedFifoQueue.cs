namespace TorreTia.App.Services;

/// <summary>
/// Small capacity-bounded FIFO queue. Enqueues beyond capacity drop the oldest
/// item and report that drop.
/// </summary>
public sealed class BoundedFifoQueue<T>
{
    private readonly Queue<T> _items;

    public BoundedFifoQueue(int capacity)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        Capacity = capacity;
        // Initial storage is capped at 256 so a large capacity does not preallocate. The queue
        // grows as needed.
        _items = new Queue<T>(Math.Min(capacity, 256));
    }

    public int Capacity { get; }
    public int Count => _items.Count;

    /// <summary>Adds an item. Returns true if an older item was dropped.</summary>
    public bool Enqueue(T item)
    {
        var dropped = false;
        // At capacity the oldest item goes first, so Count never exceeds Capacity. With capacity 3
        // holding a, b, c, adding d leaves b, c, d.
        if (_items.Count >= Capacity)
        {
            _items.Dequeue();
            dropped = true;
        }
        _items.Enqueue(item);
        return dropped;
    }

    /// <summary>Snapshot of queued items, oldest first.</summary>
    public T[] ToArray() => _items.ToArray();
}
