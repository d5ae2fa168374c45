/*
 * Lists each local data store with its on-disk size and retention note, and clears one store by
 * key. GetCategories produces rows whose Key values are the exact strings Clear switches on, so
 * adding a store means adding both a row and a case. Clear mostly asks the owning service to clear
 * first, then checks the disk on its own terms, so a result of success reflects what is actually
 * left in storage. Every failure comes back as a LocalDataClearResult with a user-facing message
 * rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace TorreTia.App.Services;

/// <summary>
/// Path holds a full file path, a folder, or for multi-file rows only the joined file names; Bytes
/// is 0 when nothing exists or sizes cannot be read.
/// </summary>
public sealed record LocalDataCategory(string Key, string Name, string Path, long Bytes, string Detail);

public sealed record LocalDataClearResult(bool Success, string Detail);

public static class LocalDataManagementService
{
    /// <summary>
    /// All fixed file names below resolve under this profile root; only the error log and chat log
    /// folder come from other settings.
    /// </summary>
    private static string AppData => AppProfilePaths.RootPath;

    /// <summary>
    /// Sizes are read fresh on each call; cancellation is checked once up front and then per file
    /// only inside the chat log folder walk, since single-file rows are cheap.
    /// </summary>
    public static List<LocalDataCategory> GetCategories(CancellationToken cancellationToken = default)
    {
        var settings = AppSettings.Instance;
        cancellationToken.ThrowIfCancellationRequested();
        return new List<LocalDataCategory>
        {
            Row("activity", "Activity history", Path.Combine(AppData, "activity-history.jsonl"), $"Automatically pruned after {settings.ActivityHistoryRetentionDays} days."),
            RowMulti("evidence", "Moderation evidence", new[]{Path.Combine(AppData, "protection-evidence.jsonl"), Path.Combine(AppData, "protection-evidence-reviews.jsonl")}, $"Evidence is automatically pruned after {settings.ProtectionEvidenceRetentionDays} days; review feedback is cleared with it."),
            Row("moderation-history", "Observed kick / ban-kick history", Path.Combine(AppData, "user-moderation-history.jsonl"), "Local join/user-card moderation history observed by this TorreTia install. Automatically limited to about 365 days."),
            Row("ui-responsiveness", "UI responsiveness diagnostics", Path.Combine(AppData, "ui-responsiveness.log"), "Local stall timings used to diagnose temporary freezes. Automatically capped to a small rolling log."),
            Row("errors", "Unexpected error diagnostics", ErrorLogService.LogPath, "Technical exception details retained locally for troubleshooting. Automatically capped to a small rolling log."),
            Row("bookmarks", "Conversation bookmarks", Path.Combine(AppData, "conversation-bookmarks.json"), "Deliberately saved messages. Never expires automatically."),
            Row("links", "Link Library", Path.Combine(AppData, "link-library.json"), $"Non-bookmarked links are automatically pruned after {settings.LinkLibraryRetentionDays} days; bookmarked links are retained."),
            Row("notes", "User notes / local times", Path.Combine(AppData, "usernotes.json"), "Private notes and saved local clocks. Never expires automatically."),
            Row("workspaces", "Channel workspaces", Path.Combine(AppData, "workspaces.json"), "Saved workspace layouts and startup preference."),
            Row("recovery", "Crash recovery", Path.Combine(AppData, "recovery-session.json"), "Temporary abnormal-exit recovery state and unsent drafts."),
            FolderRow("logs", "Chat logs", settings.LogFolder, "Durable IRC logs. Clearing removes all files below the configured log folder.", cancellationToken),
        };
    }

    /// <summary>Runs the expiry rules of the activity history, moderation
    /// evidence and Link Library stores now, so the sizes shown reflect the
    /// configured retention. Clear-only stores (bookmarks, user notes,
    /// workspaces) never expire silently.</summary>
    public static void PruneNow()
    {
        ActivityHistoryService.PruneNow();
        ProtectionEvidenceService.PruneNow();
        LinkLibraryService.PruneNow();
    }

    /// <summary>
    /// Unknown keys, including casing differences, fall to the default failure. Each store is
    /// verified in the form its service leaves it: a missing file, a zero-length file, an empty
    /// JSON array, or a reload returning no entries. Unexpected exceptions are logged with the key
    /// and returned as a failure carrying the exception message.
    /// </summary>
    public static LocalDataClearResult Clear(string key)
    {
        try
        {
            switch (key)
            {
                case "activity":
                    if (!ActivityHistoryService.TryClearAll())
                        return new(false, "Activity history is still being written or could not be removed. Wait a moment and try again.");
                    return VerifyMissing(Path.Combine(AppData, "activity-history.jsonl"), "Activity history");
                case "evidence":
                    // Both clears run before the check, so a failed evidence clear still attempts
                    // the reviews clear.
                    var evidenceCleared = ProtectionEvidenceService.TryClearAll();
                    var reviewsCleared = ProtectionEvidenceReviewService.TryClearAll();
                    if (!evidenceCleared || !reviewsCleared)
                        return new(false, "Moderation evidence was only partly cleared. Close any window/program using the files and try again.");
                    // Even when both services report success, the files are counted again; one
                    // survivor yields a partly cleared message.
                    return VerifyAllMissing(new[] { Path.Combine(AppData, "protection-evidence.jsonl"), Path.Combine(AppData, "protection-evidence-reviews.jsonl") }, "Moderation evidence");
                case "moderation-history":
                    if (!UserModerationHistoryService.TryClearAll())
                        return new(false, "Observed moderation history could not be cleared. The existing history was kept unchanged.");
                    // A zero-length file counts as cleared here, not only a missing one.
                    return VerifyEmptyFile(Path.Combine(AppData, "user-moderation-history.jsonl"), "Observed moderation history");
                case "ui-responsiveness":
                    // If pending diagnostics cannot be flushed within 750 ms, no delete is
                    // attempted and the user is asked to retry.
                    if (!UiResponsivenessMonitor.FlushPendingWrites(TimeSpan.FromMilliseconds(750)))
                        return new(false, "UI responsiveness diagnostics are still being written. Wait a moment and try again.");
                    return DeleteFile(Path.Combine(AppData, "ui-responsiveness.log"), "UI responsiveness diagnostics");
                case "errors":
                    // The error log is deleted directly, with no flush step beforehand.
                    return DeleteFile(ErrorLogService.LogPath, "Unexpected error diagnostics");
                case "bookmarks":
                    if (!ConversationBookmarkService.TryClearAll())
                        return new(false, "Conversation bookmarks could not be cleared. The existing bookmarks were kept unchanged.");
                    return VerifyMissing(Path.Combine(AppData, "conversation-bookmarks.json"), "Conversation bookmarks");
                case "links":
                    if (!LinkLibraryService.TryClearAll())
                        return new(false, "Link Library could not be cleared. Close anything using the file and try again.");
                    return VerifyMissing(Path.Combine(AppData, "link-library.json"), "Link Library");
                case "notes":
                    if (!UserNotesService.Instance.TryClearAll())
                        return new(false, "User notes / local times could not be cleared. The current notes were kept unchanged.");
                    return VerifyJsonArrayEmpty(Path.Combine(AppData, "usernotes.json"), "User notes / local times");
                case "workspaces":
                    // Workspaces are cleared by saving an empty list rather than deleting the
                    // file, then reloaded to confirm the count is zero.
                    if (!WorkspaceService.TrySave(Array.Empty<WorkspaceDefinition>()))
                        return new(false, "Channel workspaces could not be cleared. The existing workspace file was kept unchanged.");
                    return WorkspaceService.Load().Count == 0 ? new(true, "Channel workspaces cleared.") : new(false, "Channel workspaces could not be cleared from local storage.");
                case "recovery":
                    return DeleteFile(Path.Combine(AppData, "recovery-session.json"), "Crash recovery snapshot");
                case "logs":
                    // Same flush-then-act order as diagnostics, with a longer 1500 ms bound before
                    // the folder is touched.
                    if (!LoggingService.FlushPendingWrites(TimeSpan.FromMilliseconds(1500)))
                        return new(false, "Chat logs are still being written. Wait a moment and try clearing them again.");
                    return ClearFolder(AppSettings.Instance.LogFolder);
                default:
                    return new(false, "Unknown local-data category.");
            }
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("LocalDataManagementService.Clear(" + key + ")", ex);
            return new(false, "Cleanup failed: " + ex.Message);
        }
    }

    private static LocalDataCategory Row(string key, string name, string path, string detail) => new(key, name, path, FileSize(path), detail);
    private static LocalDataCategory RowMulti(string key, string name, IEnumerable<string> paths, string detail)
    {
        var files = paths.ToList();
        // Shows only file names, e.g. "protection-evidence.jsonl +
        // protection-evidence-reviews.jsonl", while Bytes is the sum of both sizes.
        return new(key, name, string.Join(" + ", files.Select(Path.GetFileName)), files.Sum(FileSize), detail);
    }
    private static LocalDataCategory FolderRow(string key, string name, string path, string detail, CancellationToken cancellationToken) => new(key, name, path, FolderSize(path, cancellationToken), detail);

    private static long FileSize(string path)
    {
        // A missing or unreadable file contributes 0 bytes instead of failing the whole listing.
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; } catch { return 0; }
    }

    /// <summary>
    /// Sums every file below the folder recursively. Cancellation is rethrown so the caller can
    /// abandon the listing, while any other error reports the whole folder as 0 bytes.
    /// </summary>
    private static long FolderSize(string path, CancellationToken cancellationToken)
    {
        try
        {
            if (!Directory.Exists(path)) return 0;
            long total = 0;
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                total += FileSize(file);
            }
            return total;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch { return 0; }
    }

    private static LocalDataClearResult DeleteFile(string path, string name)
    {
        try
        {
            JsonFileSafety.DeleteWithRetry(path);
            // Success is judged by whether the file still exists after the delete, not by the
            // delete call alone.
            return File.Exists(path) ? new(false, name + " is still present after the clear attempt.") : new(true, name + " cleared.");
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Local data clear: " + name, ex);
            return new(false, name + " could not be cleared: " + ex.Message);
        }
    }

    /// <summary>
    /// A missing folder counts as already cleared. Each file delete failure is logged and skipped
    /// so one locked file does not stop the rest; empty subfolders are then pruned while the root
    /// folder itself is kept. The result counts files still present, e.g. two locked files give "2
    /// chat log files could not be removed".
    /// </summary>
    private static LocalDataClearResult ClearFolder(string path)
    {
        if (!Directory.Exists(path)) return new(true, "Chat logs were already empty.");
        try
        {
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                try { JsonFileSafety.DeleteWithRetry(file); }
                catch (Exception ex) { ErrorLogService.Write("Local data clear: chat log", ex); }
            }
            foreach (var dir in Directory.EnumerateDirectories(path, "*", SearchOption.TopDirectoryOnly))
                RemoveEmptyDirectoryTree(dir);
            int remaining = 0;
            foreach (var _ in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)) remaining++;
            return remaining == 0
                ? new(true, "Chat logs cleared.")
                : new(false, $"{remaining} chat log file{(remaining == 1 ? "" : "s")} could not be removed. Close any program using the files and try again.");
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Local data clear: chat logs", ex);
            return new(false, "Chat logs could not be fully cleared: " + ex.Message);
        }
    }

    /// <summary>
    /// Depth-first: children are handled before the parent so a parent whose subfolders were all
    /// removed becomes empty and can be deleted too. A folder still holding any entry is left, and
    /// errors are swallowed so pruning never fails the clear.
    /// </summary>
    private static void RemoveEmptyDirectoryTree(string path)
    {
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(path, "*", SearchOption.TopDirectoryOnly))
                RemoveEmptyDirectoryTree(dir);
            if (!Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path);
        }
        catch { }
    }

    private static LocalDataClearResult VerifyMissing(string path, string name) => File.Exists(path)
        ? new LocalDataClearResult(false, name + " is still present after the clear attempt.")
        : new LocalDataClearResult(true, name + " cleared.");

    private static LocalDataClearResult VerifyAllMissing(IEnumerable<string> paths, string name)
    {
        // Counts survivors rather than stopping at the first, so the message can state how many
        // files remain.
        var present = paths.Count(File.Exists);
        return present == 0
            ? new LocalDataClearResult(true, name + " cleared.")
            : new LocalDataClearResult(false, $"{name} was only partly cleared ({present} local file{(present == 1 ? "" : "s")} remain).");
    }

    private static LocalDataClearResult VerifyEmptyFile(string path, string name)
    {
        try
        {
            // A missing file and a zero-length file are both accepted as cleared.
            return !File.Exists(path) || new FileInfo(path).Length == 0
                ? new LocalDataClearResult(true, name + " cleared.")
                : new LocalDataClearResult(false, name + " is still present after the clear attempt.");
        }
        catch (Exception ex) { return new LocalDataClearResult(false, "Could not verify " + name.ToLowerInvariant() + ": " + ex.Message); }
    }

    /// <summary>
    /// Only an empty JSON array counts as cleared; a missing file also passes.
    /// </summary>
    private static LocalDataClearResult VerifyJsonArrayEmpty(string path, string name)
    {
        try
        {
            if (!File.Exists(path)) return new LocalDataClearResult(true, name + " cleared.");
            // Bounded: this reads settings the user/AI can grow; a huge or
            // mid-rewrite file must not stall the main thread.
            var text = JsonFileSafety.ReadAllTextWithRetryBounded(path, 1048576L).Trim();
            // After trimming, only "[]" or "[" and "]" separated by one LF or CRLF match; any
            // other spacing or content is reported as not verified.
            return text == "[]" || text == "[\r\n]" || text == "[\n]"
                ? new LocalDataClearResult(true, name + " cleared.")
                : new LocalDataClearResult(false, name + " could not be verified as empty after the clear attempt.");
        }
        catch (Exception ex) { return new LocalDataClearResult(false, "Could not verify " + name.ToLowerInvariant() + ": " + ex.Message); }
    }
}
