using System;
using System.Collections.Generic;
using System.Linq;

namespace TorreTia.App.Services;

/// <summary>
/// Creates one attention owner when a single IRC NOTICE fans out to every
/// channel in which both peers are present.  Identical text then appears
/// locally in each visible destination, while sound/flash/title alert/queue
/// metadata remain one logical delivery.
/// </summary>
public static class NoticeDeliveryPlanner
{
    public sealed record Delivery<T>(T Destination, bool OwnsAttention) where T : class;

    public static IReadOnlyList<Delivery<T>> Plan<T>(
        IEnumerable<T> destinations,
        T? preferredAttentionOwner = null) where T : class
    {
        ArgumentNullException.ThrowIfNull(destinations);
        // Destinations are deduplicated by reference, not Equals. Nulls are dropped and first-seen
        // order is kept.
        var unique = new List<T>();
        foreach (T destination in destinations)
            if (destination != null && !unique.Any(existing => ReferenceEquals(existing, destination)))
                unique.Add(destination);
        // With no destinations there are no deliveries and no attention owner.
        if (unique.Count == 0) return Array.Empty<Delivery<T>>();
        // The preferred owner wins only if it is one of the destinations; otherwise the first one
        // owns attention. Exactly one delivery owns attention whenever any exist.
        T owner = preferredAttentionOwner != null && unique.Any(destination => ReferenceEquals(destination, preferredAttentionOwner))
            ? preferredAttentionOwner
            : unique[0];
        return unique.Select(destination => new Delivery<T>(destination, ReferenceEquals(destination, owner))).ToArray();
    }
}
