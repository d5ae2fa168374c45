/*
 * Keeps an in-memory list of reply snippets behind one lock, filled once from a JSON file in the
 * profile root when the singleton is built. Each mutation clones the current list, applies its
 * change and rewrites the whole file; if anything throws, the clone is put back and the exception
 * rethrown, so memory matches the last good save. Changed fires outside the lock, and only after a
 * change was saved. Snapshot hands out sorted clones, so callers cannot edit stored items.
 */
using System.IO;
using System.Text.Json;

namespace TorreTia.App.Services;

/// <summary>
/// Reusable reply snippets.
/// </summary>
public sealed class QuickSnippetService
{
    /// <summary>
    /// Caps how many entries are taken when loading and how many are written on each save.
    /// </summary>
    private const int MaxItems = 4_096;

    public static QuickSnippetService Instance { get; } = new();

    private readonly object _gate = new();
    private readonly List<QuickSnippetItem> _items = [];
    private readonly string _path = Path.Combine(AppProfilePaths.RootPath, "quick-snippets.json");

    public event Action? Changed;

    private QuickSnippetService()
    {
        Load();
    }

    public IReadOnlyList<QuickSnippetItem> Snapshot()
    {
        lock (_gate)
        {
            // Pinned items sort first because true orders above false when descending; ties sort
            // by name, ignoring case, in the current culture.
            return _items
                .Select(Clone)
                .OrderByDescending(x => x.IsPinned)
                .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }

    public void Upsert(QuickSnippetItem item)
    {
        if (string.IsNullOrWhiteSpace(item.Text)) return;
        lock (_gate)
        {
            // Clones are needed because TogglePinned edits an item in place, and a plain reference
            // copy would carry that edit into the rollback.
            var previous = _items.Select(Clone).ToList();
            try
            {
                var copy = Clone(item);
                // A blank name falls back to "Quick reply", trailing whitespace is cut from the
                // text, and a null category becomes empty.
                copy.Name = string.IsNullOrWhiteSpace(copy.Name) ? "Quick reply" : copy.Name.Trim();
                copy.Text = copy.Text.TrimEnd();
                copy.Category = (copy.Category ?? "").Trim();
                copy.UpdatedUtc = DateTimeOffset.UtcNow;
                // Matching is by Id. An existing Id is replaced wholesale, and an unknown Id is
                // appended as a new snippet.
                int index = _items.FindIndex(x => x.Id == copy.Id);
                if (index >= 0) _items[index] = copy;
                else _items.Add(copy);
                SaveLocked();
            }
            catch
            {
                RestoreLocked(previous);
                throw;
            }
        }
        // Raised after the lock is released, so a subscriber never runs while the lock is held.
        EventReliability.Raise(Changed, "Quick Snippets change subscriber");
    }

    public void TogglePinned(Guid id)
    {
        lock (_gate)
        {
            var item = _items.FirstOrDefault(x => x.Id == id);
            if (item is null) return;
            var previous = _items.Select(Clone).ToList();
            try
            {
                item.IsPinned = !item.IsPinned;
                item.UpdatedUtc = DateTimeOffset.UtcNow;
                SaveLocked();
            }
            catch
            {
                RestoreLocked(previous);
                throw;
            }
        }
        EventReliability.Raise(Changed, "Quick Snippets change subscriber");
    }

    public void Delete(Guid id)
    {
        lock (_gate)
        {
            // An unknown id returns without saving or raising Changed.
            if (_items.All(x => x.Id != id)) return;
            var previous = _items.Select(Clone).ToList();
            try
            {
                _items.RemoveAll(x => x.Id == id);
                SaveLocked();
            }
            catch
            {
                RestoreLocked(previous);
                throw;
            }
        }
        EventReliability.Raise(Changed, "Quick Snippets change subscriber");
    }

    private void Load()
    {
        try
        {
            // A failed or null read leaves the list empty; blank-text entries are dropped before
            // the cap applies.
            if (!JsonFileSafety.TryDeserializeWithLastGood<List<QuickSnippetItem>>(
                    _path, out var loaded, null, 16_777_216L) || loaded is null) return;
            lock (_gate)
            {
                _items.Clear();
                _items.AddRange(loaded
                    .Where(x => !string.IsNullOrWhiteSpace(x.Text))
                    .Take(MaxItems)
                    .Select(Clone));
            }
        }
        catch (Exception ex)
        {
            // The failing file is set aside and the error logged, so construction still completes.
            JsonFileSafety.PreserveCorruptFile(_path);
            ErrorLogService.Write("Quick Reply Snippets load", ex);
        }
    }

    private void SaveLocked()
    {
        // Creates the profile folder first so the atomic write has somewhere to go.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var json = JsonSerializer.Serialize(_items.Take(MaxItems),
            new JsonSerializerOptions { WriteIndented = true });
        JsonFileSafety.WriteAllTextAtomicWithLastGood(_path, json);
    }

    private void RestoreLocked(IEnumerable<QuickSnippetItem> items)
    {
        _items.Clear();
        _items.AddRange(items.Select(Clone));
    }

    /// <summary>
    /// Null name, text or category are replaced with defaults, so later Trim and sort calls get
    /// non-null strings.
    /// </summary>
    private static QuickSnippetItem Clone(QuickSnippetItem x) => new()
    {
        Id = x.Id,
        Name = x.Name ?? "Quick reply",
        Text = x.Text ?? "",
        Category = x.Category ?? "",
        UpdatedUtc = x.UpdatedUtc,
        IsPinned = x.IsPinned
    };
}
