/*
 * Keeps small string key/value display settings in a JSON file under the profile root, loaded
 * lazily into a dictionary on first access. The typed getters and setters store ints and doubles
 * as invariant-culture text. Each write copies the dictionary, saves the copy and adopts it only
 * if the save succeeded, all under one lock.
 */
using System.IO;
using System.Text.Json;
using System.Globalization;

namespace TorreTia.App.Services;

/// <summary>
/// Small app-owned display state outside appsettings.
/// </summary>
public static class UiStateService
{
    private static readonly object Sync = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private const int MaxEntries = 4096;
    /// <summary>
    /// Null until EnsureLoaded runs. It is never changed in place, only replaced as a whole.
    /// </summary>
    private static Dictionary<string, string>? _values;

    private static string DataPath => Path.Combine(AppProfilePaths.RootPath, "ui-state.json");

    public static string? GetString(string key)
    {
        lock (Sync)
        {
            EnsureLoaded();
            return _values!.TryGetValue(key, out string? value) ? value : null;
        }
    }

    /// <summary>
    /// Returns null for a missing key, or for text that is not an invariant-culture integer.
    /// </summary>
    public static int? GetInt(string key)
        => int.TryParse(GetString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : null;

    /// <summary>
    /// Infinity and NaN are rejected, as well as unparsable text.
    /// </summary>
    public static double? GetDouble(string key)
        => double.TryParse(GetString(key), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            && double.IsFinite(v) ? v : null;

    public static void SetString(string key, string? value)
    {
        lock (Sync)
        {
            EnsureLoaded();
            var updated = new Dictionary<string, string>(_values!, StringComparer.Ordinal);
            // A null or whitespace value deletes the key instead of storing it.
            if (string.IsNullOrWhiteSpace(value))
                updated.Remove(key);
            else
                updated[key] = value;
            // If the save fails, the old dictionary stays in place, so memory never runs ahead of
            // the file.
            if (SaveUnlocked(updated))
                _values = updated;
        }
    }

    public static void SetInt(string key, int value)
        => SetString(key, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// The "R" format round-trips the double, so GetDouble reads back the same value.
    /// </summary>
    public static void SetDouble(string key, double value)
        => SetString(key, value.ToString("R", CultureInfo.InvariantCulture));

    /// <summary>
    /// Must be called with Sync held. A missing file, a failed read or a null result all start from
    /// an empty dictionary. A loaded file keeps at most the first 4,096 entries in enumeration
    /// order, with keys compared ordinally.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_values != null)
            return;
        if (!File.Exists(DataPath))
        {
            _values = new Dictionary<string, string>(StringComparer.Ordinal);
            return;
        }
        if (JsonFileSafety.TryDeserializeWithLastGood<Dictionary<string, string>>(
                DataPath, out Dictionary<string, string>? loaded, JsonOptions, maxBytes: 16L * 1024 * 1024)
            && loaded != null)
        {
            _values = loaded.Take(MaxEntries).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            return;
        }
        _values = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// The caller holds Sync. Errors are logged and reported as false instead of thrown.
    /// </summary>
    private static bool SaveUnlocked(Dictionary<string, string> values)
    {
        try
        {
            string? dir = Path.GetDirectoryName(DataPath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);
            var bounded = values.Take(MaxEntries).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            JsonFileSafety.WriteAllTextAtomicWithLastGood(DataPath, JsonSerializer.Serialize(bounded, JsonOptions));
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("UI state save", ex);
            return false;
        }
    }
}
