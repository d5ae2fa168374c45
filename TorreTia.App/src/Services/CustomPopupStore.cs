/*
 * Persists the custom popup definitions as one JSON list in the roaming application data folder.
 * Load is forgiving and returns what it can. Save validates the whole list and throws before
 * writing anything if any entry breaks a limit. CustomPopupCommands consumes the stored Command
 * and Destination values.
 */
using System.IO;
using System.Text.Json;

namespace TorreTia.App.Services;

public sealed class CustomPopupDefinition
{
    public string Name { get; set; } = "New popup";
    public string Command { get; set; } = "/msg This is a test message.";
    public string Destination { get; set; } = "Custom";
    public bool InPrivateMessage { get; set; } = true;
    public bool InChannel { get; set; } = true;
    public bool OnNickname { get; set; } = true;
    public bool InStatus { get; set; } = false;
    public bool Enabled { get; set; } = true;
}

public static class CustomPopupStore
{
    /// <summary>The destinations Save accepts, as the editor offers them.</summary>
    public static readonly string[] Destinations = { "Automatic", "Channel", "Nickname", "Custom" };

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TorreTia", "custom-popups.json");

    public static List<CustomPopupDefinition> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new List<CustomPopupDefinition>();
            var loaded = JsonSerializer.Deserialize<List<CustomPopupDefinition>>(File.ReadAllText(FilePath));
            // Null entries are dropped, and at most the first 200 are kept, matching Save's limit.
            return loaded?.Where(x => x is not null).Take(200).ToList() ?? new List<CustomPopupDefinition>();
        }
        catch (Exception)
        {
            // A missing file, bad JSON and any read error all give an empty list.
            return new List<CustomPopupDefinition>();
        }
    }

    public static void Save(IEnumerable<CustomPopupDefinition> definitions)
    {
        var list = definitions.ToList();
        // The limits are: up to 200 popups; names of 1–100 characters that are not blank; a
        // Destination from Destinations, matched by exact case; and commands of up to 450
        // characters with no line breaks.
        if (list.Count > 200) throw new InvalidOperationException("A maximum of 200 custom popups is supported.");
        foreach (var popup in list)
        {
            if (string.IsNullOrWhiteSpace(popup.Name) || popup.Name.Length > 100)
                throw new InvalidOperationException("Each popup needs a name of up to 100 characters.");
            if (!Destinations.Contains(popup.Destination))
                throw new InvalidOperationException($"Popup '{popup.Name}' has an unsupported destination setting.");
            if (string.IsNullOrWhiteSpace(popup.Command) || popup.Command.Length > 450
                || popup.Command.Contains('\r') || popup.Command.Contains('\n'))
                throw new InvalidOperationException($"Popup '{popup.Name}' needs a single-line command (maximum 450 characters).");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The full JSON goes to a side file first and is then moved over the real file. The
        // previous list is only replaced once the new content has been written completely.
        var temporaryPath = FilePath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporaryPath, FilePath, overwrite: true);
    }
}
