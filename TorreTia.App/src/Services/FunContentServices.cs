/*
 * Queues IRC channel log lines and writes them on one background task to per-network, per-buffer
 * text files, optionally encrypting each line with Windows DPAPI for the current user. The readers
 * turn stored lines back into plain text. Callers enqueue through Log, and shutdown code calls
 * PrepareForShutdown and then FlushPendingWrites to wait for the queue to empty. The file also
 * builds comparable session-target keys, keeps /me action packs (built-in plus custom ones cached
 * in memory and saved as JSON), and holds two plain search-settings classes.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorreTia.Core;

namespace TorreTia.App.Services;

public static class LoggingService
{
    /// <summary>
    /// Sanitize uses this set to replace each character that cannot appear in a file or folder
    /// name.
    /// </summary>
    private static readonly char[] InvalidChars = Path.GetInvalidFileNameChars();
    /// <summary>
    /// Paired with _pendingLogCount, which is raised before each enqueue and lowered after each
    /// dequeue, so the count can briefly run ahead of the queue's real size.
    /// </summary>
    private static readonly ConcurrentQueue<PendingLog> PendingLogs = new();
    /// <summary>
    /// Passed to both Protect and Unprotect, so it must stay identical for earlier encrypted lines
    /// to remain readable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TorreTia.LocalLog.v1");
    /// <summary>
    /// Holds 0 or 1 and is switched with CompareExchange, so at most one drain loop runs at a time.
    /// </summary>
    private static int _writerRunning;
    private static int _pendingLogCount;
    private const int MaxPendingLogs = 50000;
    /// <summary>
    /// Counts entries dropped by the cap; the next drain run reports the total and resets it to
    /// zero.
    /// </summary>
    private static long _droppedPendingLogs;
    private static int _shutdownRequested;
    /// <summary>
    /// Marks a stored line as base64 DPAPI ciphertext; lines without it are read back as plain
    /// text.
    /// </summary>
    private const string EncryptedPrefix = "TORRETIA-DPAPI1:";

    private sealed record PendingLog(
        string NetworkName,
        string BufferName,
        string Sender,
        string Text,
        DateTime Timestamp);

    /// <summary>
    /// Returns without queuing once shutdown is requested or when logging is off for this channel.
    /// A missing timestamp becomes local DateTime.Now.
    /// </summary>
    public static void Log(
        string networkName,
        string bufferName,
        string sender,
        string text,
        DateTime? originalTimestamp = null)
    {
        if (Volatile.Read(ref _shutdownRequested) != 0)
        {
            return;
        }

        if (!AppSettings.Instance.IsChannelLoggingEnabled(networkName, bufferName))
        {
            return;
        }

        // Counting before enqueue means the trim loop below already includes the new entry.
        Interlocked.Increment(ref _pendingLogCount);
        PendingLogs.Enqueue(new PendingLog(
            networkName,
            bufferName,
            sender,
            text,
            originalTimestamp ?? DateTime.Now));

        // Drops the oldest entries while over the cap. For example, at 50,000 pending a new entry
        // makes 50,001, so one oldest entry is removed and counted as dropped.
        while (Volatile.Read(ref _pendingLogCount) > MaxPendingLogs &&
               PendingLogs.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _pendingLogCount);
            Interlocked.Increment(ref _droppedPendingLogs);
        }

        EnsureWriterRunning();
    }

    /// <summary>
    /// Only the caller that flips the flag from 0 to 1 starts a drain task. Any other caller
    /// returns, because the running loop will pick up its entry.
    /// </summary>
    private static void EnsureWriterRunning()
    {
        if (Interlocked.CompareExchange(ref _writerRunning, 1, 0) != 0)
        {
            return;
        }
        TaskReliability.Observe(
            Task.Run(DrainPendingLogsAsync),
            "IRC log writer loop");
    }

    /// <summary>
    /// Only blocks new entries; anything already queued still gets written, so a flush should
    /// follow.
    /// </summary>
    public static void PrepareForShutdown()
    {
        Interlocked.Exchange(ref _shutdownRequested, 1);
    }

    /// <summary>
    /// Polls every 10 ms until the queue is empty and no writer is running. It returns false if the
    /// deadline passes first. A negative timeout is treated as zero, so the call then succeeds only
    /// if already idle.
    /// </summary>
    public static bool FlushPendingWrites(TimeSpan timeout)
    {
        if (timeout < TimeSpan.Zero)
        {
            timeout = TimeSpan.Zero;
        }
        if (!PendingLogs.IsEmpty)
        {
            EnsureWriterRunning();
        }
        var deadlineUtc = DateTime.UtcNow + timeout;
        while (!PendingLogs.IsEmpty || Volatile.Read(ref _writerRunning) != 0)
        {
            if (DateTime.UtcNow >= deadlineUtc)
            {
                return false;
            }
            Thread.Sleep(10);
        }
        return true;
    }

    private static async Task DrainPendingLogsAsync()
    {
        try
        {
            // Drops that happen during this run are reported at the start of the next run.
            var dropped = Interlocked.Exchange(ref _droppedPendingLogs, 0);
            if (dropped > 0)
            {
                ErrorLogService.Write(
                    "IRC logging",
                    new IOException($"Dropped {dropped:N0} queued log entries after the background log queue exceeded {MaxPendingLogs:N0} entries."));
            }

            // Each entry has its own try/catch, so one failing entry is logged and the loop
            // continues with the rest.
            while (PendingLogs.TryDequeue(out var item))
            {
                Interlocked.Decrement(ref _pendingLogCount);
                try
                {
                    // Produces LogFolder/network/buffer.log, the same path that GetBufferLogPath
                    // computes for readers.
                    var safeNetwork = Sanitize(item.NetworkName);
                    var safeBuffer = Sanitize(item.BufferName);
                    var folder = Path.Combine(
                        AppSettings.Instance.LogFolder,
                        safeNetwork);

                    Directory.CreateDirectory(folder);

                    var file = Path.Combine(folder, safeBuffer + ".log");
                    // Format is "[timestamp] sender: text"; when the sender is empty, both the
                    // name and the colon are left out.
                    var plainLine = $"[{item.Timestamp:yyyy-MM-dd HH:mm:ss}] " +
                                    $"{(string.IsNullOrEmpty(item.Sender) ? "" : item.Sender + ": ")}" +
                                    item.Text;

                    string lineToWrite;
                    // Base64 keeps the ciphertext on one text line, so the line-by-line reader can
                    // find and decode each entry separately.
                    if (AppSettings.Instance.EncryptLocalLogs)
                    {
                        var protectedBytes = ProtectedData.Protect(
                            Encoding.UTF8.GetBytes(plainLine),
                            Entropy,
                            DataProtectionScope.CurrentUser);
                        lineToWrite = EncryptedPrefix + Convert.ToBase64String(protectedBytes);
                    }
                    else
                    {
                        lineToWrite = plainLine;
                    }

                    Exception? appendFailure = null;
                    // Makes up to five attempts with waits of 20, 50, 100 and 200 ms between them,
                    // 370 ms in total. Only IO and access errors are retried; any other exception
                    // goes to the outer catch.
                    int[] delays = [20, 50, 100, 200];
                    for (var attempt = 0; attempt <= delays.Length; attempt++)
                    {
                        try
                        {
                            await File.AppendAllTextAsync(
                                file,
                                lineToWrite + Environment.NewLine).ConfigureAwait(false);
                            appendFailure = null;
                            break;
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            appendFailure = ex;
                            if (attempt >= delays.Length)
                            {
                                break;
                            }
                            await Task.Delay(delays[attempt]).ConfigureAwait(false);
                        }
                    }

                    // After the last failed attempt the error is logged and this entry is not
                    // written.
                    if (appendFailure is not null)
                    {
                        ErrorLogService.Write(
                            "IRC log append",
                            appendFailure);
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogService.Write(
                        "IRC logging",
                        ex);
                }
            }
        }
        finally
        {
            // Clears the flag and then checks the queue again. An entry queued after the loop saw
            // an empty queue, but before the flag was cleared, would otherwise sit unwritten,
            // because its own EnsureWriterRunning call saw the flag still set.
            Interlocked.Exchange(ref _writerRunning, 0);
            if (!PendingLogs.IsEmpty)
            {
                EnsureWriterRunning();
            }
        }
    }

    /// <summary>
    /// Reads lazily, and the share flags let it read while the writer is appending. Each line is
    /// decoded, and the file stays open until enumeration finishes or the enumerator is disposed.
    /// </summary>
    public static IEnumerable<string> ReadLines(string filePath)
    {
        using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        while (reader.ReadLine() is { } line)
        {
            yield return DecodeStoredLine(line);
        }
    }

    /// <summary>
    /// Reads the whole file into memory, so the file is closed when this returns.
    /// </summary>
    public static List<string> ReadAllLines(string filePath)
    {
        return ReadLines(filePath).ToList();
    }

    /// <summary>
    /// Uses the same sanitizing and folder layout as the writer, so it finds the file the writer
    /// uses.
    /// </summary>
    public static string GetBufferLogPath(
        string networkName,
        string bufferName)
    {
        var safeNetwork = Sanitize(networkName);
        var safeBuffer = Sanitize(bufferName);

        return Path.Combine(
            AppSettings.Instance.LogFolder,
            safeNetwork,
            safeBuffer + ".log");
    }

    public static bool IsEncryptedStoredLine(string line)
    {
        return line.StartsWith(
            EncryptedPrefix,
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Plain lines come back unchanged. Bad base64, or ciphertext from another Windows account,
    /// gives a fixed placeholder line instead of an exception.
    /// </summary>
    private static string DecodeStoredLine(string storedLine)
    {
        if (!IsEncryptedStoredLine(storedLine))
        {
            return storedLine;
        }

        try
        {
            var encodedPayload = storedLine[
                EncryptedPrefix.Length..];
            var encryptedBytes = Convert.FromBase64String(
                encodedPayload);
            var plainBytes = ProtectedData.Unprotect(
                encryptedBytes,
                Entropy,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch
        {
            return "(Encrypted log entry could not be decrypted for this Windows account.)";
        }
    }

    /// <summary>
    /// Each invalid character becomes '_', so "a/b" and "a_b" share one file. An empty or
    /// whitespace-only result becomes "unknown".
    /// </summary>
    private static string Sanitize(string name)
    {
        var safe = new string(name
            .Select(c => InvalidChars.Contains(c) ? '_' : c)
            .ToArray());

        return string.IsNullOrWhiteSpace(safe) ? "unknown" : safe;
    }
}
public static class LogicalSessionTarget
{
    /// <summary>
    /// A BNC profile is keyed by trimmed, lower-cased host, user and network plus the port, for
    /// example "znc|host|6697|user|net". Two profiles with those same values therefore get the same
    /// key. Every other profile is keyed by its Id.
    /// </summary>
    public static string Build(ServerProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (profile.ConnectViaBnc)
        {
            var host = (profile.Host ?? "").Trim().ToLowerInvariant();
            var network = (profile.BncNetworkName ?? "").Trim().ToLowerInvariant();
            var user = (profile.BncUsername ?? "").Trim().ToLowerInvariant();
            return $"znc|{host}|{profile.Port}|{user}|{network}";
        }
        return "irc|" + profile.Id;
    }

    /// <summary>
    /// A blank value on either side never matches; otherwise values are compared ignoring case.
    /// </summary>
    public static bool Matches(string snapshotTarget, string currentTarget)
    {
        return !string.IsNullOrWhiteSpace(snapshotTarget) &&
               !string.IsNullOrWhiteSpace(currentTarget) &&
               string.Equals(snapshotTarget, currentTarget, StringComparison.OrdinalIgnoreCase);
    }
}

public static class MePackService
{
    private const int MaxPacks = 512;
    private const int MaxTemplatesPerPack = 512;
    /// <summary>
    /// Each template has a {nick} placeholder that TryBuild fills with the target nick.
    /// </summary>
    private static readonly Dictionary<string, string[]> BuiltIns = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cheer"] = ["cheers for {nick}!", "gives {nick} a standing ovation.", "waves a tiny victory flag for {nick}."],
        ["coffee"] = ["hands {nick} a fresh coffee.", "slides a mug of coffee over to {nick}.", "starts an emergency coffee delivery for {nick}."],
        ["hug"] = ["gives {nick} a friendly hug.", "sends {nick} a big virtual hug.", "wraps {nick} in a completely non-suspicious IRC hug."],
        ["poke"] = ["pokes {nick} with a virtual stick.", "gently pokes {nick} to see if they are still awake.", "deploys one carefully aimed poke at {nick}."],
        ["wave"] = ["waves to {nick}.", "gives {nick} an enthusiastic wave.", "waves at {nick} from across the channel."],
    };
    /// <summary>
    /// Guards both the _packs cache and the JSON file; Load reads and sets _packs without locking,
    /// so call it only while holding this lock.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Null until the first Load; afterwards it is replaced only by a successful save.
    /// </summary>
    private static List<MePack>? _packs;
    private static string FilePath => Path.Combine(AppProfilePaths.RootPath, "fun-me-packs.json");
    public sealed class MePack
    {
        public string Name { get; set; } = "";
        public List<string> Templates { get; set; } = [];
    }
    /// <summary>
    /// A custom pack with the same name as a built-in one is listed once.
    /// </summary>
    public static IReadOnlyList<string> PackNames()
    {
        lock (Sync) return BuiltIns.Keys
            .Concat(Load().Select(p => p.Name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
    /// <summary>
    /// A custom pack with templates replaces the built-in pack of the same name, and an empty
    /// custom pack falls back to it. If a custom pack holds only blank templates the result is
    /// false. For example, "hug" with nick "Bob" may give "gives Bob a friendly hug."; a blank nick
    /// becomes "someone".
    /// </summary>
    public static bool TryBuild(string packName, string nick, out string action)
    {
        action = "";
        if (string.IsNullOrWhiteSpace(packName)) return false;
        string[] templates;
        lock (Sync)
        {
            var custom = Load().FirstOrDefault(p => p.Name.Equals(packName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (custom is not null && custom.Templates.Count > 0)
            {
                templates = custom.Templates.Where(t => !string.IsNullOrWhiteSpace(t)).ToArray();
            }
            else if (!BuiltIns.TryGetValue(packName.Trim(), out templates!))
            {
                return false;
            }
        }
        if (templates.Length == 0) return false;
        var template = templates[Random.Shared.Next(templates.Length)];
        var target = string.IsNullOrWhiteSpace(nick) ? "someone" : nick.Trim();
        action = template.Replace("{nick}", target, StringComparison.OrdinalIgnoreCase).Trim();
        return action.Length > 0;
    }
    /// <summary>
    /// Edits a cloned list, so a failed save leaves the cache as it was. Templates are deduplicated
    /// ignoring case, and the pack is created if missing.
    /// </summary>
    public static bool AddTemplate(string packName, string template)
    {
        packName = packName.Trim();
        template = template.Trim();
        if (packName.Length == 0 || template.Length == 0) return false;
        lock (Sync)
        {
            var packs = Load().Select(Clone).ToList();
            var pack = packs.FirstOrDefault(p => p.Name.Equals(packName, StringComparison.OrdinalIgnoreCase));
            if (pack is null) { pack = new MePack { Name = packName }; packs.Add(pack); }
            if (!pack.Templates.Contains(template, StringComparer.OrdinalIgnoreCase)) pack.Templates.Add(template);
            if (!TrySave(packs)) return false;
            _packs = packs;
            return true;
        }
    }
    public static bool IsCustomPack(string packName)
    {
        lock (Sync) return Load().Any(p => p.Name.Equals(packName.Trim(), StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Removes only custom packs; a built-in pack of the same name remains usable afterwards.
    /// </summary>
    public static bool RemoveCustomPack(string packName)
    {
        lock (Sync)
        {
            var packs = Load().Select(Clone).ToList();
            if (packs.RemoveAll(p => p.Name.Equals(packName.Trim(), StringComparison.OrdinalIgnoreCase)) <= 0)
            {
                return false;
            }
            if (!TrySave(packs)) return false;
            _packs = packs;
            return true;
        }
    }
    private static MePack Clone(MePack pack)
    {
        return new MePack { Name = pack.Name, Templates = pack.Templates.ToList() };
    }
    /// <summary>
    /// A missing or unreadable file gives an empty list, and that list is cached too. On an
    /// exception the file is first preserved as corrupt, so a later save does not lose its contents
    /// unseen. At most 512 packs are kept.
    /// </summary>
    private static List<MePack> Load()
    {
        if (_packs is not null) return _packs;
        try
        {
            if (!JsonFileSafety.TryDeserializeWithLastGood<List<MePack>>(
                    FilePath,
                    out var loaded) || loaded == null)
            {
                return _packs = [];
            }
            _packs = loaded.Take(MaxPacks).Select(SanitizePack).ToList();
            return _packs;
        }
        catch (Exception ex)
        {
            JsonFileSafety.PreserveCorruptFile(FilePath);
            ErrorLogService.Write("Fun /me packs load", ex);
            return _packs = [];
        }
    }
    /// <summary>
    /// Does not update the cache itself; callers assign _packs only after this returns true.
    /// </summary>
    private static bool TrySave(List<MePack> packs)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            JsonFileSafety.WriteAllTextAtomicWithLastGood(
                FilePath,
                JsonSerializer.Serialize(
                    packs.Take(MaxPacks).Select(SanitizePack),
                    new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Fun /me packs save", ex);
            return false;
        }
    }
    /// <summary>
    /// Copies the pack, turns null Templates into an empty list, and keeps at most 512 templates;
    /// the name is left as stored.
    /// </summary>
    private static MePack SanitizePack(MePack pack)
    {
        return new MePack
        {
            Name = pack.Name,
            Templates = (pack.Templates ?? []).Take(MaxTemplatesPerPack).ToList()
        };
    }
}

/// <summary>
/// Every member is a string, so Clone gives a copy whose edits never reach the original.
/// </summary>
public sealed class MessageSearchPreset
{
    public string Name { get; set; } = "";
    public string Words { get; set; } = "";
    public string Network { get; set; } = "All networks";
    public string Buffer { get; set; } = "";
    public string Nick { get; set; } = "";
    public string When { get; set; } = "Any time";
    public string Type { get; set; } = "All";

    public MessageSearchPreset Clone() => new()
    {
        Name = Name,
        Words = Words,
        Network = Network,
        Buffer = Buffer,
        Nick = Nick,
        When = When,
        Type = Type
    };
}

/// <summary>
/// Holds the same fields as MessageSearchPreset except Name, and Clone copies them the same way.
/// </summary>
public sealed class MessageSearchRecent
{
    public string Words { get; set; } = "";
    public string Network { get; set; } = "All networks";
    public string Buffer { get; set; } = "";
    public string Nick { get; set; } = "";
    public string When { get; set; } = "Any time";
    public string Type { get; set; } = "All";

    public MessageSearchRecent Clone() => new()
    {
        Words = Words,
        Network = Network,
        Buffer = Buffer,
        Nick = Nick,
        When = When,
        Type = Type
    };
}
