/*
 * Scans script source for ";@hotkey" lines and turns each valid one into an Entry that binds a
 * supported function key to a command alias. Fields are separated by '|' in the order key, alias,
 * description, network, confirm text, and the last three are optional.
 */
using System.IO;

namespace TorreTia.App.Services;

public static class ScriptHotkeyMetadataParser
{
    private static readonly HashSet<string> SupportedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "F2","F3","F4","F5","F9","F11","F12"
    };

    public sealed record Entry(
        string SourceFile,
        string Key,
        string Alias,
        string Description,
        string NetworkFilter,
        string ConfirmText);

    public static bool IsSupportedKey(string? key) => !string.IsNullOrWhiteSpace(key) && SupportedKeys.Contains(key.Trim());

    public static IReadOnlyList<Entry> Parse(string source, string sourceFile)
    {
        var entries = new List<Entry>();
        using var reader = new StringReader(source ?? string.Empty);
        while (reader.ReadLine() is { } rawLine)
        {
            var line = rawLine.Trim();
            if (!line.StartsWith(";@hotkey ", StringComparison.OrdinalIgnoreCase))
                continue;

            // Skips the 9-character ";@hotkey " prefix; ";@hotkey f5 | /join | Join" gives key
            // "F5", alias "join", description "Join", and empty network and confirm.
            var payload = line[9..];
            var parts = payload.Split('|');
            if (parts.Length < 2) continue;

            var key = parts[0].Trim().ToUpperInvariant();
            var alias = parts[1].Trim().TrimStart('/');
            // A line with an unsupported key or an empty alias is dropped, and parts past the
            // fifth are ignored.
            if (!IsSupportedKey(key) || alias.Length == 0) continue;

            var description = parts.Length > 2 ? parts[2].Trim() : string.Empty;
            var network = parts.Length > 3 ? parts[3].Trim() : string.Empty;
            var confirm = parts.Length > 4 ? parts[4].Trim() : string.Empty;
            entries.Add(new Entry(sourceFile, key, alias, description, network, confirm));
        }
        return entries;
    }
}
