/*
 * Holds unsent composer text in memory only, first by logical target and then by channel or query
 * buffer. SaveSnapshot replaces everything held for a target. TryTake hands each draft back once
 * and removes it.
 */
using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

/// <summary>Stores composer drafts per logical conversation target.</summary>
public sealed class TargetScopedDraftStore
{
    private readonly Dictionary<string, Dictionary<string, string>> _draftsByTarget = new(StringComparer.OrdinalIgnoreCase);

    public int SaveSnapshot(string target, IEnumerable<(BufferKind Kind, string Name, string Draft)> drafts)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        ArgumentNullException.ThrowIfNull(drafts);
        var snapshot = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (kind, name, draft) in drafts)
        {
            // Only non-blank channel and query drafts are kept. A later draft with the same kind
            // and name, in any case, overwrites an earlier one.
            if ((kind == BufferKind.Channel || kind == BufferKind.Query) && !string.IsNullOrWhiteSpace(draft))
                snapshot[ConversationTargetScope.BufferKey(kind, name)] = draft;
        }
        // An empty snapshot clears the target, so saving nothing discards its old drafts. The
        // return value is the number of drafts kept.
        if (snapshot.Count == 0) _draftsByTarget.Remove(target);
        else _draftsByTarget[target] = snapshot;
        return snapshot.Count;
    }

    public bool TryTake(string target, BufferKind kind, string? name, out string draft)
    {
        draft = string.Empty;
        if (string.IsNullOrWhiteSpace(target) || (kind != BufferKind.Channel && kind != BufferKind.Query))
            return false;
        if (_draftsByTarget.TryGetValue(target, out var snapshot) && snapshot.Remove(ConversationTargetScope.BufferKey(kind, name), out var taken))
        {
            // Dropping the emptied inner map keeps targets with no drafts out of the store.
            if (snapshot.Count == 0) _draftsByTarget.Remove(target);
            draft = taken;
            return true;
        }
        return false;
    }

    public void Clear() => _draftsByTarget.Clear();
}
