/*
 * Keeps bookmarked chat lines in one JSON file under the app profile root, with read, add, toggle,
 * remove, note-editing and clear operations on it. Every public operation takes the Sync lock and
 * does a full load-modify-save cycle through LoadUnlocked and SaveUnlocked. Nothing is cached, so
 * each call sees the file as it is on disk. A line is identified by SameLine rather than by Id, so
 * adding the same message twice returns the existing bookmark. Successful changes raise Changed
 * through EventReliability. Failed saves are logged and reported as false, and Changed is not
 * raised.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Text.Json;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

/// <summary>
/// One saved line. The text is stored with mIRC formatting stripped, and the network is recorded by
/// both name and host.
/// </summary>
public sealed class ConversationBookmark
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset BookmarkedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset Timestamp { get; set; }
    public string NetworkName { get; set; } = "";
    public string NetworkHost { get; set; } = "";
    public string BufferName { get; set; } = "";
    public string Sender { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Text { get; set; } = "";
    public string Note { get; set; } = "";
    /// <summary>
    /// Shows Timestamp, the message time, in the app's configured time zone rather than the
    /// machine's.
    /// </summary>
    public string TimeLabel => TimeZoneInfo.ConvertTime(Timestamp, AppSettings.Instance.EffectiveTimeZone)
        .ToString("yyyy-MM-dd HH:mm:ss");
    /// <summary>
    /// With a sender this reads "{Sender} · {Kind}". With a blank or whitespace sender only Kind is
    /// shown.
    /// </summary>
    public string SourceLabel => string.IsNullOrWhiteSpace(Sender) ? Kind : $"{Sender} · {Kind}";
}

public static class ConversationBookmarkService
{
    /// <summary>
    /// Guards the bookmarks file. Every Unlocked helper assumes the caller already holds this lock.
    /// </summary>
    private static readonly object Sync = new();
    private static string DataPath => Path.Combine(AppProfilePaths.RootPath, "conversation-bookmarks.json");
    /// <summary>
    /// The cap is applied on every load and after every add. The oldest entries by BookmarkedAt are
    /// dropped first.
    /// </summary>
    private const int MaxBookmarks = 5000;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static event Action? Changed;

    public static List<ConversationBookmark> ReadAll() => ReadAll(CancellationToken.None);

    // Bookmarks can become a large, user-grown list. Keep the full
    // read/order/materialise pass under the lock and honour cancellation between steps.
    public static List<ConversationBookmark> ReadAll(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (Sync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // LoadUnlocked may preserve a damaged file and truncates to MaxBookmarks.
            var loaded = LoadUnlocked();
            cancellationToken.ThrowIfCancellationRequested();
            var result = new List<ConversationBookmark>(loaded.Count);
            // Loaded items arrive oldest-bookmarked first. This reorders them by message time,
            // newest first, so callers see a different order from the stored one.
            foreach (var bookmark in loaded.OrderByDescending(x => x.Timestamp))
            {
                cancellationToken.ThrowIfCancellationRequested();
                result.Add(bookmark);
            }
            return result;
        }
    }

    public static bool IsBookmarked(BufferViewModel buffer, MessageLine line)
    {
        lock (Sync) return LoadUnlocked().Any(x => SameLine(x, buffer, line));
    }

    public static ConversationBookmark? Add(BufferViewModel buffer, MessageLine line, string note = "")
    {
        TryAdd(buffer, line, note, out var bookmark, out _);
        return bookmark;
    }

    public static bool TryAdd(BufferViewModel buffer, MessageLine line, string note, out ConversationBookmark? bookmark, out bool alreadyExisted)
    {
        lock (Sync)
        {
            var items = LoadUnlocked();
            // A duplicate is not an error. The existing bookmark comes back with alreadyExisted
            // set, and nothing is written or raised.
            var existing = items.FirstOrDefault(x => SameLine(x, buffer, line));
            if (existing != null)
            {
                bookmark = existing;
                alreadyExisted = true;
                return true;
            }
            bookmark = new ConversationBookmark
            {
                Timestamp = line.Timestamp,
                BookmarkedAt = DateTimeOffset.Now,
                NetworkName = buffer.Network.Profile.Name,
                NetworkHost = buffer.Network.Profile.Host,
                BufferName = buffer.Name,
                Sender = line.Sender ?? "",
                Kind = line.Kind.ToString(),
                Text = MircTextFormatter.StripFormatting(line.Text ?? ""),
                Note = note.Trim()
            };
            alreadyExisted = false;
            items.Add(bookmark);
            // Example: with 5,000 stored, an add makes 5,001. Sorting newest-first, taking 5,000
            // and re-sorting oldest-first drops the earliest-bookmarked entry and keeps the file
            // in ascending order.
            if (items.Count > MaxBookmarks)
                items = items.OrderByDescending(x => x.BookmarkedAt).Take(MaxBookmarks).OrderBy(x => x.BookmarkedAt).ToList();
            // If the save fails the method returns false and Changed is not raised.
            if (!SaveUnlocked(items)) return false;
            EventReliability.Raise(Changed, "Conversation Bookmarks change subscriber");
            return true;
        }
    }

    /// <summary>
    /// Bookmarks the line, or removes its bookmark when it has one. True (with the bookmark) only
    /// when the line ends up bookmarked.
    /// </summary>
    public static bool Toggle(BufferViewModel buffer, MessageLine line, out ConversationBookmark? bookmark)
    {
        lock (Sync)
        {
            // Remove and TryAdd take Sync again. Monitor locks are re-entrant on the same thread,
            // so the check and the change stay in one critical section.
            if (LoadUnlocked().Any(x => SameLine(x, buffer, line)))
            {
                bookmark = null;
                Remove(buffer, line);
                return false;
            }
            return TryAdd(buffer, line, "", out bookmark, out _);
        }
    }

    public static bool Remove(BufferViewModel buffer, MessageLine line)
    {
        lock (Sync)
        {
            var items = LoadUnlocked();
            if (items.RemoveAll(x => SameLine(x, buffer, line)) == 0) return false;
            if (!SaveUnlocked(items)) return false;
            EventReliability.Raise(Changed, "Conversation Bookmarks change subscriber");
            return true;
        }
    }

    public static bool Remove(Guid id)
    {
        lock (Sync)
        {
            var items = LoadUnlocked();
            if (items.RemoveAll(x => x.Id == id) == 0) return false;
            if (!SaveUnlocked(items)) return false;
            EventReliability.Raise(Changed, "Conversation Bookmarks change subscriber");
            return true;
        }
    }

    public static void ClearAll()
    {
        TryClearAll();
    }

    public static bool TryClearAll()
    {
        lock (Sync)
        {
            try
            {
                JsonFileSafety.DeleteWithRetry(DataPath);
                // Deletion is confirmed by checking the path afterwards. If the file is still
                // there, the method reports false.
                if (File.Exists(DataPath)) return false;
                EventReliability.Raise(Changed, "Conversation Bookmarks change subscriber");
                return true;
            }
            catch (Exception ex) { ErrorLogService.Write("Conversation bookmarks clear", ex); return false; }
        }
    }

    public static bool UpdateNote(Guid id, string note)
    {
        lock (Sync)
        {
            var items = LoadUnlocked();
            var item = items.FirstOrDefault(x => x.Id == id);
            if (item == null) return false;
            item.Note = note.Trim();
            if (!SaveUnlocked(items)) return false;
            EventReliability.Raise(Changed, "Conversation Bookmarks change subscriber");
            return true;
        }
    }

    /// <summary>
    /// Only the host identifies the network, not NetworkName. Host, buffer and sender ignore case.
    /// Timestamps are compared in whole milliseconds, so lines differing only by sub-millisecond
    /// ticks match. Text must match exactly once formatting is stripped.
    /// </summary>
    private static bool SameLine(ConversationBookmark x, BufferViewModel buffer, MessageLine line)
        => string.Equals(x.NetworkHost, buffer.Network.Profile.Host, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.BufferName, buffer.Name, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Sender, line.Sender ?? "", StringComparison.OrdinalIgnoreCase)
            && x.Timestamp.ToUnixTimeMilliseconds() == line.Timestamp.ToUnixTimeMilliseconds()
            && string.Equals(x.Text, MircTextFormatter.StripFormatting(line.Text ?? ""), StringComparison.Ordinal);

    private static List<ConversationBookmark> LoadUnlocked()
    {
        try
        {
            // Reading is capped at 16 MiB. The result is trimmed to MaxBookmarks and ordered
            // oldest-bookmarked first.
            if (JsonFileSafety.TryDeserializeWithLastGood<List<ConversationBookmark>>(DataPath, out var items, maxBytes: 16L * 1024 * 1024) && items is not null)
                return items
                    .OrderByDescending(x => x.BookmarkedAt)
                    .Take(MaxBookmarks)
                    .OrderBy(x => x.BookmarkedAt)
                    .ToList();
        }
        catch (JsonException ex)
        {
            // Damaged JSON is moved aside when possible, and the log entry names where it went.
            var preserved = JsonFileSafety.PreserveCorruptFile(DataPath);
            ErrorLogService.Write("Conversation bookmarks load", new InvalidDataException(
                preserved == null
                    ? "The conversation bookmarks file could not be read."
                    : $"The conversation bookmarks file was damaged and preserved as '{preserved}'.", ex));
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Conversation bookmarks load", ex);
        }
        // A missing file, a damaged file and any other load failure all yield an empty list.
        return [];
    }

    private static bool SaveUnlocked(List<ConversationBookmark> items)
    {
        try
        {
            // The profile directory may not exist yet on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(DataPath)!);
            JsonFileSafety.WriteAllTextAtomicWithLastGood(DataPath, JsonSerializer.Serialize(items, JsonOptions));
            return true;
        }
        catch (Exception ex) { ErrorLogService.Write("Conversation bookmarks save", ex); return false; }
    }
}
