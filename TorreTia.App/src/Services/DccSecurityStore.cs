using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace TorreTia.App.Services;

/// <summary>
/// Local DCC transfer history with its security facts (SHA-256, local antivirus result, filename
/// warning), kept as one JSON file under the profile, plus the quarantine folder that incoming
/// files are held in until the user releases them.
/// </summary>
public static class DccSecurityStore
{
    /// <summary>One sent or received file. AntivirusSha256 is the hash of the bytes that were scanned.</summary>
    public sealed record Entry
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;
        public string Direction { get; init; } = "";
        public string Peer { get; init; } = "";
        public string FileName { get; init; } = "";
        public string Path { get; init; } = "";
        public string? IntendedSavePath { get; init; }
        public string Status { get; init; } = "";
        public string? Sha256 { get; init; }
        public string? Warning { get; init; }
        public string? AntivirusStatus { get; init; }
        public string? AntivirusSha256 { get; init; }
    }

    private static readonly object Gate = new();

    private static readonly string[] ExecutableExtensions =
    [
        ".exe", ".com", ".scr", ".pif", ".bat", ".cmd", ".msi", ".msp", ".dll", ".cpl", ".ps1", ".psm1",
        ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".jar", ".lnk", ".reg", ".inf", ".sys"
    ];

    private static string DataPath => System.IO.Path.Combine(AppProfilePaths.RootPath, "dcc-security-history.json");

    /// <summary>Incoming files are received here; the Security Centre releases them elsewhere.</summary>
    public static string QuarantineFolder => System.IO.Path.Combine(AppProfilePaths.RootPath, "DccQuarantine");

    /// <summary>Every record, newest first. A missing or damaged file reads as no history.</summary>
    public static IReadOnlyList<Entry> Load()
    {
        lock (Gate) return LoadCore();
    }

    /// <summary>Adds a record for a finished (or failed) transfer and returns it.</summary>
    public static Entry Record(string direction, string peer, string path, string status, string? requestedPath = null)
    {
        var entry = new Entry
        {
            Direction = direction,
            Peer = peer,
            FileName = System.IO.Path.GetFileName(path),
            Path = path,
            IntendedSavePath = requestedPath,
            Status = status,
            Warning = WarningFor(requestedPath ?? path)
        };
        lock (Gate)
        {
            var entries = LoadCore();
            entries.Insert(0, entry);
            SaveCore(entries);
        }
        return entry;
    }

    /// <summary>Replaces the record with the same Id; an Id no longer stored is ignored.</summary>
    public static void Update(Entry entry)
    {
        lock (Gate)
        {
            var entries = LoadCore();
            int index = entries.FindIndex(e => e.Id == entry.Id);
            if (index < 0) return;
            entries[index] = entry;
            SaveCore(entries);
        }
    }

    /// <summary>Removes the history record only; the file itself is not touched.</summary>
    public static bool RemoveRecord(Guid id)
    {
        lock (Gate)
        {
            var entries = LoadCore();
            if (entries.RemoveAll(e => e.Id == id) == 0) return false;
            SaveCore(entries);
            return true;
        }
    }

    /// <summary>
    /// Keeps the records of one direction (null or empty: all) whose file name, peer or status
    /// contains the search text, ignoring case.
    /// </summary>
    public static IReadOnlyList<Entry> Filter(IEnumerable<Entry> entries, string? search, string? direction)
    {
        string text = search?.Trim() ?? "";
        return entries
            .Where(e => string.IsNullOrEmpty(direction) || string.Equals(e.Direction, direction, StringComparison.OrdinalIgnoreCase))
            .Where(e => text.Length == 0
                || e.FileName.Contains(text, StringComparison.OrdinalIgnoreCase)
                || e.Peer.Contains(text, StringComparison.OrdinalIgnoreCase)
                || e.Status.Contains(text, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>SHA-256 of the file as lowercase hex, computed locally.</summary>
    public static async Task<string> CalculateSha256Async(string path)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        byte[] hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Names the file type its first bytes show and warns when the name's extension hides an
    /// executable or script.
    /// </summary>
    public static string InspectSignature(string path)
    {
        var header = new byte[8];
        int read;
        try
        {
            using var stream = File.OpenRead(path);
            read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "File signature: could not be read (" + ex.Message + ").";
        }
        bool Starts(params byte[] magic) => read >= magic.Length && header.AsSpan(0, magic.Length).SequenceEqual(magic);
        (string kind, bool executable) = true switch
        {
            _ when Starts(0x4D, 0x5A) => ("Windows executable (MZ)", true),
            _ when Starts(0x7F, 0x45, 0x4C, 0x46) => ("ELF executable", true),
            _ when Starts(0x23, 0x21) => ("script with an interpreter line (#!)", true),
            _ when Starts(0x50, 0x4B, 0x03, 0x04) => ("ZIP-based archive or document", false),
            _ when Starts(0x52, 0x61, 0x72, 0x21) => ("RAR archive", false),
            _ when Starts(0x37, 0x7A, 0xBC, 0xAF) => ("7-Zip archive", false),
            _ when Starts(0x25, 0x50, 0x44, 0x46) => ("PDF document", false),
            _ when Starts(0x89, 0x50, 0x4E, 0x47) => ("PNG image", false),
            _ when Starts(0xFF, 0xD8, 0xFF) => ("JPEG image", false),
            _ when Starts(0x47, 0x49, 0x46, 0x38) => ("GIF image", false),
            _ when read == 0 => ("empty file", false),
            _ => ("unrecognised content", false)
        };
        string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        if (executable && !ExecutableExtensions.Contains(extension))
            return $"WARNING: File signature: {kind}, but the name ends in '{extension}'. The contents are executable whatever the name says.";
        return "File signature: " + kind + ".";
    }

    /// <summary>
    /// A recorded scan counts only for the bytes it scanned: both hashes must be known and equal.
    /// </summary>
    public static bool IsRecordedScanCurrent(Entry entry, string? currentSha256) =>
        !string.IsNullOrWhiteSpace(entry.AntivirusSha256)
        && !string.IsNullOrWhiteSpace(currentSha256)
        && string.Equals(entry.AntivirusSha256, currentSha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A filename-based warning for executable or script types and for double extensions such as
    /// photo.jpg.exe; null when the name raises none.
    /// </summary>
    public static string? WarningFor(string path)
    {
        string name = System.IO.Path.GetFileName(path);
        string extension = System.IO.Path.GetExtension(name).ToLowerInvariant();
        if (!ExecutableExtensions.Contains(extension)) return null;
        string inner = System.IO.Path.GetExtension(System.IO.Path.GetFileNameWithoutExtension(name));
        if (inner.Length > 1)
            return $"DANGER: '{name}' has a double extension; it looks like a '{inner}' file but runs as '{extension}'.";
        return $"WARNING: '{extension}' files can run programs or change your system. Open only if you trust the sender.";
    }

    /// <summary>
    /// A fresh path in the quarantine folder: 32 hex digits, an underscore, then the offered name
    /// reduced to a plain file name.
    /// </summary>
    public static string CreateQuarantinePath(string fileName)
    {
        Directory.CreateDirectory(QuarantineFolder);
        string safe = System.IO.Path.GetFileName(fileName ?? "");
        foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            safe = safe.Replace(c, '_');
        if (string.IsNullOrWhiteSpace(safe) || safe.Trim('.').Length == 0) safe = "download";
        return System.IO.Path.Combine(QuarantineFolder, Guid.NewGuid().ToString("N") + "_" + safe);
    }

    private static List<Entry> LoadCore()
    {
        try
        {
            if (!File.Exists(DataPath)) return [];
            return JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(DataPath)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ErrorLogService.Write("DCC security history load", ex);
            return [];
        }
    }

    private static void SaveCore(List<Entry> entries)
    {
        Directory.CreateDirectory(AppProfilePaths.RootPath);
        // Written beside the store and moved over it, so a failed write never leaves half a file.
        string temp = DataPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(entries));
        File.Move(temp, DataPath, overwrite: true);
    }
}
