/*
 * Loads and saves the user's network groups and their server profiles as a JSON array in
 * servers.json under the app profile root. Loading works on a JsonNode tree first: it gives each
 * server an Id if it lacks one and unprotects its secret fields, then deserializes the tree, caps
 * its size and writes it back when anything was migrated. Saving does the reverse: it serializes,
 * protects the secret fields in the node tree, and writes the main file and a .lastgood copy. A
 * load that throws backs up the bad file and may restore the .lastgood copy once before falling
 * back to an empty list.
 */
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorreTia.Core;

namespace TorreTia.App.Services;

public sealed class ProfileStore
{
    private const long MaxProfileFileBytes = 8L * 1024 * 1024; // large enough for many servers; protects startup from bad/corrupt files
    /// <summary>
    /// Loaded and saved lists are cut to at most 512 groups, each holding at most 128 servers.
    /// </summary>
    private const int MaxGroups = 512;
    private const int MaxServersPerGroup = 128;

    private readonly string _filePath;

    /// <summary>
    /// Set to the backup copy's path when a load failed and the bad file could be copied aside, so
    /// the caller can report where it went.
    /// </summary>
    public string? LoadFailedBackupPath { get; private set; }
    /// <summary>
    /// Set when a failed load was replaced by the .lastgood copy.
    /// </summary>
    public bool RecoveredFromLastGood { get; private set; }

    public ProfileStore()
    {
        var root = AppProfilePaths.RootPath;

        _filePath = Path.Combine(root, "servers.json");

        // A failure to create the folder is only logged, so construction still succeeds and any
        // later file error surfaces in Load or Save.
        try
        {
            Directory.CreateDirectory(root);
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Network profile folder", ex);
        }
    }

    public List<NetworkGroup> Load()
    {
        return LoadInternal(allowLastGoodRecovery: true);
    }

    /// <summary>
    /// The flag permits at most one restore from .lastgood; the recursive retry passes false, so a
    /// bad backup cannot loop.
    /// </summary>
    private List<NetworkGroup> LoadInternal(bool allowLastGoodRecovery)
    {
        // Only a missing file gives the built-in groups; an existing file whose root is not a
        // non-empty array gives an empty list instead.
        if (!File.Exists(_filePath))
            return BuildDefaultGroups();

        try
        {
            var fileInfo = new FileInfo(_filePath);
            // The size is checked before reading, so a file larger than 8 MB throws and takes the
            // backup and recovery path below.
            if (fileInfo.Length > MaxProfileFileBytes)
                throw new InvalidDataException($"servers.json exceeded the {MaxProfileFileBytes / (1024 * 1024)} MB safety limit.");

            var json = JsonFileSafety.ReadAllTextWithRetryBounded(_filePath, MaxProfileFileBytes);
            if (JsonNode.Parse(json) is not JsonArray root || root.Count == 0)
                return new List<NetworkGroup>();

            var firstItem = root[0] as JsonObject;
            // The format is judged from the first element alone: a "Servers" key means the group
            // format, and anything else means the older flat list of servers.
            var isGroupFormat = firstItem != null && firstItem.ContainsKey("Servers");
            var needsMigration = false;
            var needsIdentityMigration = false;

            if (isGroupFormat)
            {
                foreach (var group in root.OfType<JsonObject>())
                {
                    if (group["Servers"] is not JsonArray servers)
                        continue;

                    foreach (var server in servers.OfType<JsonObject>())
                    {
                        // Identity and secrets are fixed on the nodes before deserializing, so the
                        // typed objects carry Ids and plain values.
                        EnsureServerIdentity(server, ref needsIdentityMigration);
                        UnprotectServerNode(server, ref needsMigration);
                    }
                }

                var groups = JsonSerializer.Deserialize<List<NetworkGroup>>(root.ToJsonString()) ?? new List<NetworkGroup>();
                groups = SanitizeGroups(groups);

                // The file is rewritten only when an Id was added or a secret needed migration.
                if (needsMigration || needsIdentityMigration)
                    Save(groups);

                return groups;
            }

            // Older flat format, where each array element is a single server profile.
            foreach (var item in root.OfType<JsonObject>())
            {
                EnsureServerIdentity(item, ref needsIdentityMigration);
                UnprotectServerNode(item, ref needsMigration);
            }

            var legacyServers = JsonSerializer.Deserialize<List<ServerProfile>>(root.ToJsonString()) ?? new List<ServerProfile>();
            // Each old server becomes its own group named after that server.
            var migratedGroups = SanitizeGroups(legacyServers.Select(p => new NetworkGroup
            {
                Name = p.Name,
                Servers = new List<ServerProfile> { p }
            }).ToList());

            // The flat format is always rewritten in the group format, so this branch runs once
            // per file.
            Save(migratedGroups);

            return migratedGroups;
        }
        catch (Exception ex)
        {
            try
            {
                // The bad file is copied aside under a .bak suffix with a local timestamp; if the
                // copy fails the load still goes on to recovery.
                var backupPath = _filePath + $".bak-{DateTimeOffset.Now:yyyyMMdd-HHmmss}";
                JsonFileSafety.CopyFileAtomic(_filePath, backupPath);
                LoadFailedBackupPath = backupPath;
            }
            catch
            {
                // Keep the normal fallback path. The log below is the important part.
            }

            ErrorLogService.Write("Network profile load", ex);

            if (allowLastGoodRecovery)
            {
                // The .lastgood file is the copy that each successful save writes after the main
                // file.
                var lastGoodPath = _filePath + ".lastgood";

                try
                {
                    if (File.Exists(lastGoodPath))
                    {
                        var lastGoodInfo = new FileInfo(lastGoodPath);
                        if (lastGoodInfo.Length > MaxProfileFileBytes)
                            throw new InvalidDataException($"servers.json.lastgood exceeded the {MaxProfileFileBytes / (1024 * 1024)} MB safety limit.");

                        var lastGoodJson = JsonFileSafety.ReadAllTextWithRetryBounded(lastGoodPath, MaxProfileFileBytes);

                        // Validate the last-good backup before applying it. Never copy an empty or corrupt fallback
                        // over the real network profile file.
                        if (JsonNode.Parse(lastGoodJson) is not JsonArray lastGoodRoot)
                            throw new JsonException("servers.json.lastgood was not a valid network-profile array.");

                        // An empty array counts as a valid backup and is restored as is; a
                        // non-empty one must deserialize in the format shown by its first element.
                        if (lastGoodRoot.Count > 0)
                        {
                            var firstItem = lastGoodRoot[0] as JsonObject;
                            var isGroupFormat = firstItem != null && firstItem.ContainsKey("Servers");
                            if (isGroupFormat)
                            {
                                var recoveredGroups = JsonSerializer.Deserialize<List<NetworkGroup>>(lastGoodRoot.ToJsonString());
                                if (recoveredGroups == null)
                                    throw new JsonException("servers.json.lastgood contained no network groups.");
                            }
                            else
                            {
                                var recoveredProfiles = JsonSerializer.Deserialize<List<ServerProfile>>(lastGoodRoot.ToJsonString());
                                if (recoveredProfiles == null)
                                    throw new JsonException("servers.json.lastgood contained no server profiles.");
                            }
                        }

                        // The validated backup overwrites the main file, and the retry then reads
                        // it through the normal path, including migration and capping.
                        JsonFileSafety.WriteAllTextAtomic(_filePath, lastGoodJson);
                        RecoveredFromLastGood = true;
                        return LoadInternal(allowLastGoodRecovery: false);
                    }
                }
                catch (Exception lastGoodEx)
                {
                    ErrorLogService.Write("Network profile last-good recovery", lastGoodEx);
                }
            }

            // Reached when recovery is not allowed, there is no .lastgood file, or recovery
            // failed.
            return new List<NetworkGroup>();
        }
    }

    /// <summary>
    /// Starting list used only when servers.json does not exist yet.
    /// </summary>
    private static List<NetworkGroup> BuildDefaultGroups()
    {
        return new List<NetworkGroup>
        {
            new()
            {
                Name = "EYErc",
                Servers = new List<ServerProfile>
                {
                    new() { Name = "EYErc", Host = "irc.eyerc.net" }
                }
            },
            new()
            {
                Name = "DALnet",
                Servers = new List<ServerProfile>
                {
                    new() { Name = "DALnet", Host = "irc.dal.net" }
                }
            }
        };
    }

    /// <summary>
    /// An Id that is missing, empty or whitespace gets a new GUID as 32 hex digits with no hyphens,
    /// and the flag asks the loader to save it.
    /// </summary>
    private static void EnsureServerIdentity(JsonObject server, ref bool needsMigration)
    {
        var id = server["Id"]?.GetValue<string?>();
        if (!string.IsNullOrWhiteSpace(id))
            return;

        server["Id"] = Guid.NewGuid().ToString("N");
        needsMigration = true;
    }

    /// <summary>
    /// Top-level string properties of each server node that are stored protected on disk and
    /// unprotected on load.
    /// </summary>
    private static readonly string[] SensitiveFields =
    {
        nameof(ServerProfile.ServerPassword),
        nameof(ServerProfile.SaslPassword),
        nameof(ServerProfile.ServicesPassword),
        nameof(ServerProfile.OperPassword),
        nameof(ServerProfile.BncPassword),
        nameof(ServerProfile.JoinScanDirectServerPassword),
        nameof(ServerProfile.JoinScanDirectNickServPassword)
    };

    /// <summary>
    /// Beyond the listed fields, every channel key value and every post-connect command string is
    /// treated the same way.
    /// </summary>
    private static void UnprotectServerNode(JsonObject server, ref bool needsMigration)
    {
        foreach (var field in SensitiveFields)
        {
            UnprotectStringProperty(server, field, ref needsMigration);
        }

        if (server["AutoJoinChannelKeys"] is JsonObject keysObject)
        {
            // Iterates a snapshot of the entries so values can be reassigned while looping.
            foreach (var item in keysObject.ToList())
            {
                if (item.Value is not JsonValue value || !value.TryGetValue<string>(out var keyText) || string.IsNullOrEmpty(keyText))
                    continue;

                if (LocalSecretProtector.TryUnprotect(keyText, out var plain, out var wasProtected))
                {
                    keysObject[item.Key] = plain;
                    if (!wasProtected) needsMigration = true;
                }
                else keysObject[item.Key] = string.Empty;
            }
        }

        if (server["PostConnectCommands"] is JsonArray commands)
        {
            for (var i = 0; i < commands.Count; i++)
            {
                if (commands[i] is not JsonValue value || !value.TryGetValue<string>(out var commandText) || string.IsNullOrEmpty(commandText))
                    continue;

                if (LocalSecretProtector.TryUnprotect(commandText, out var plain, out var wasProtected))
                {
                    commands[i] = plain;
                    if (!wasProtected) needsMigration = true;
                }
                else commands[i] = string.Empty;
            }
        }
    }

    /// <summary>
    /// Non-string and empty values stay as they are; a value that fails to unprotect is blanked,
    /// and one reported as not protected flags a resave so it gets protected.
    /// </summary>
    private static void UnprotectStringProperty(JsonObject server, string propertyName, ref bool needsMigration)
    {
        if (server[propertyName] is not JsonValue value)
            return;

        if (!value.TryGetValue<string>(out var text) || string.IsNullOrEmpty(text))
            return;

        if (LocalSecretProtector.TryUnprotect(text, out var plain, out var wasProtected))
        {
            server[propertyName] = plain;
            if (!wasProtected)
                needsMigration = true;
        }
        else
        {
            server[propertyName] = string.Empty;
        }
    }

    /// <summary>
    /// Runs on the serialized node tree, so the in-memory profiles passed to TrySave keep their
    /// plain values.
    /// </summary>
    private static void ProtectServerNode(JsonObject server)
    {
        foreach (var field in SensitiveFields)
        {
            if (server[field] is not JsonValue value)
                continue;

            if (!value.TryGetValue<string>(out var text) || string.IsNullOrEmpty(text))
                continue;

            // Only non-empty strings are protected, which matches what the unprotect path skips on
            // load.
            server[field] = LocalSecretProtector.Protect(text);
        }

        if (server["AutoJoinChannelKeys"] is JsonObject keysObject)
        {
            foreach (var item in keysObject.ToList())
            {
                if (item.Value is not JsonValue value || !value.TryGetValue<string>(out var keyText) || string.IsNullOrEmpty(keyText))
                    continue;
                keysObject[item.Key] = LocalSecretProtector.Protect(keyText);
            }
        }

        if (server["PostConnectCommands"] is JsonArray commands)
        {
            for (var i = 0; i < commands.Count; i++)
            {
                if (commands[i] is not JsonValue value || !value.TryGetValue<string>(out var commandText) || string.IsNullOrEmpty(commandText))
                    continue;
                commands[i] = LocalSecretProtector.Protect(commandText);
            }
        }
    }

    /// <summary>
    /// Any failure is logged by TrySave and dropped here; callers that need the result use TrySave.
    /// </summary>
    public void Save(IEnumerable<NetworkGroup> groups)
    {
        TrySave(groups);
    }

    /// <summary>
    /// Returns true only when the main file was written; a failed .lastgood write is logged but
    /// still counts as success.
    /// </summary>
    public bool TrySave(IEnumerable<NetworkGroup> groups)
    {
        try
        {
            // Capping reassigns the Servers list on the caller's group objects, since
            // SanitizeGroups changes the groups it is given.
            var safeGroups = SanitizeGroups(groups.ToList());

            var serialized = JsonSerializer.SerializeToNode(safeGroups, new JsonSerializerOptions { WriteIndented = true });
            // Falls back to an empty array if serialization does not produce one, so the file
            // always holds an array.
            var root = serialized as JsonArray ?? new JsonArray();

            foreach (var item in root)
            {
                if (item is not JsonObject group || group["Servers"] is not JsonArray servers)
                    continue;

                foreach (var server in servers.OfType<JsonObject>())
                {
                    ProtectServerNode(server);
                }
            }

            var json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

            // Serialization runs outside the lock; only the two file writes are serialized, across
            // every ProfileStore instance because the gate is static.
            lock (SaveGate)
            {
                return SaveAtomicallyWithRetry(json);
            }
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Network profile serialization/save", ex);
            return false;
        }
    }

    /// <summary>
    /// Example: 600 groups keep the first 512, and a group with 200 servers keeps its first 128; a
    /// null Servers list becomes empty.
    /// </summary>
    private static List<NetworkGroup> SanitizeGroups(IEnumerable<NetworkGroup> groups)
    {
        return groups
            .Take(MaxGroups)
            .Select(group =>
            {
                group.Servers ??= new List<ServerProfile>();
                group.Servers = group.Servers.Take(MaxServersPerGroup).ToList();
                return group;
            })
            .ToList();
    }

    /// <summary>
    /// Shared by all instances because they all write the same file under the profile root.
    /// </summary>
    private static readonly object SaveGate = new();

    /// <summary>
    /// The main file is written first; .lastgood is updated only after that succeeds, so it always
    /// holds the last content that was saved.
    /// </summary>
    private bool SaveAtomicallyWithRetry(string json)
    {
        try
        {
            JsonFileSafety.WriteAllTextAtomic(_filePath, json);

            try
            {
                JsonFileSafety.WriteAllTextAtomic(_filePath + ".lastgood", json);
            }
            catch (Exception backupEx)
            {
                ErrorLogService.Write("Network profile last-good backup", backupEx);
            }

            return true;
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Network profile save", ex);
            return false;
        }
    }
}
