/*
 * Stores saved message-search presets and recent searches as indented JSON files under the profile
 * root. One shared lock serialises every read, write and delete on both files. Loads go through
 * JsonFileSafety.TryDeserializeWithLastGood with a 16 MiB cap and return cloned items. A JSON
 * parse failure preserves the damaged file and is logged; any other failure is only logged, and
 * both cases return an empty list. Saves filter and cap the input, clone it, write it through
 * JsonFileSafety and report success as a bool.
 */
using System.IO;
using System.Text.Json;
using TorreTia.App.Models;

namespace TorreTia.App.Services;

public static class MessageSearchPresetService
{
    /// <summary>
    /// Applied on both load and save of presets; recent searches use their own hard-coded cap of
    /// 10.
    /// </summary>
    private const int MaxPresets = 512;
    /// <summary>
    /// A single lock covers both files, so a preset save also blocks a concurrent recent-search
    /// load or clear.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly string FilePath = Path.Combine(AppProfilePaths.RootPath, "message-search-presets.json");
    private static readonly string RecentFilePath = Path.Combine(AppProfilePaths.RootPath, "message-search-recent.json");

    public static List<MessageSearchPreset> Load()
    {
        lock (Sync)
        {
            try
            {
                if (!JsonFileSafety.TryDeserializeWithLastGood<List<MessageSearchPreset>>(
                        FilePath,
                        out var presets,
                        JsonOptions,
                        16L * 1024 * 1024)
                    || presets is null)
                {
                    return [];
                }
                // Names are grouped after trimming and ignoring case, and the first entry in file
                // order wins. For example, "Inbox " followed later by "inbox" keeps only "Inbox ",
                // which keeps its untrimmed Name. The survivors are sorted before the 512 cap, so
                // the cap drops names that sort last, not entries that come last in the file.
                return presets
                    .Where(p => !string.IsNullOrWhiteSpace(p.Name))
                    .Select(p => new { Key = p.Name.Trim(), Preset = p })
                    .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First().Preset)
                    .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .Take(MaxPresets)
                    .Select(p => p.Clone())
                    .ToList();
            }
            catch (JsonException exception)
            {
                // Only a JsonException preserves the file; a null backup path switches the logged
                // message to the unreadable wording.
                var backup = JsonFileSafety.PreserveCorruptFile(FilePath);
                ErrorLogService.Write("Message Search presets load",
                    new InvalidDataException(backup is null
                        ? "The saved-search preset file could not be read."
                        : $"The saved-search preset file was damaged and preserved as '{backup}'.",
                        exception));
                return [];
            }
            catch (Exception exception)
            {
                ErrorLogService.Write("Message Search presets load", exception);
                return [];
            }
        }
    }

    /// <summary>
    /// The bool from TrySave is dropped, so callers learn of a failure only through the error log.
    /// </summary>
    public static void Save(IEnumerable<MessageSearchPreset> presets)
        => TrySave(presets);

    public static bool TrySave(IEnumerable<MessageSearchPreset> presets)
    {
        lock (Sync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Save neither deduplicates nor sorts, so file order follows the caller's order
                // and duplicates are collapsed only on the next Load. Blank names are removed
                // before Take, so they never use up any of the 512 slots.
                var clean = presets.Where(p => !string.IsNullOrWhiteSpace(p.Name))
                                   .Select(p => p.Clone())
                                   .Take(MaxPresets)
                                   .ToList();
                JsonFileSafety.WriteAllTextAtomicWithLastGood(FilePath, JsonSerializer.Serialize(clean, JsonOptions));
                return true;
            }
            catch (Exception exception)
            {
                ErrorLogService.Write("Message Search presets save", exception);
                return false;
            }
        }
    }

    public static List<MessageSearchRecent> LoadRecent()
    {
        lock (Sync)
        {
            try
            {
                if (!JsonFileSafety.TryDeserializeWithLastGood<List<MessageSearchRecent>>(
                        RecentFilePath,
                        out var recent,
                        JsonOptions,
                        16L * 1024 * 1024)
                    || recent is null)
                {
                    return [];
                }
                // Keeps the first ten in stored order with no deduplication, matching the cap
                // TrySaveRecent writes with.
                return recent.Take(10).Select(r => r.Clone()).ToList();
            }
            catch (JsonException exception)
            {
                var backup = JsonFileSafety.PreserveCorruptFile(RecentFilePath);
                ErrorLogService.Write("Message Search recent searches load",
                    new InvalidDataException(backup is null
                        ? "The recent-search file could not be read."
                        : $"The recent-search file was damaged and preserved as '{backup}'.",
                        exception));
                return [];
            }
            catch (Exception exception)
            {
                ErrorLogService.Write("Message Search recent searches load", exception);
                return [];
            }
        }
    }

    public static void SaveRecent(IEnumerable<MessageSearchRecent> recent)
        => TrySaveRecent(recent);

    public static bool TryClearRecent()
    {
        lock (Sync)
        {
            try
            {
                JsonFileSafety.DeleteWithRetry(RecentFilePath);
                // Success is judged by whether the file still exists afterwards, not by the delete
                // call returning.
                return !File.Exists(RecentFilePath);
            }
            catch (Exception exception)
            {
                ErrorLogService.Write("Message Search recent searches clear", exception);
                return false;
            }
        }
    }

    public static bool TrySaveRecent(IEnumerable<MessageSearchRecent> recent)
    {
        lock (Sync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(RecentFilePath)!);
                // Take runs before cloning, so only the first ten items of the input are ever
                // enumerated and copied.
                var clean = recent.Take(10).Select(r => r.Clone()).ToList();
                JsonFileSafety.WriteAllTextAtomicWithLastGood(RecentFilePath, JsonSerializer.Serialize(clean, JsonOptions));
                return true;
            }
            catch (Exception exception)
            {
                ErrorLogService.Write("Message Search recent searches save", exception);
                return false;
            }
        }
    }
}
