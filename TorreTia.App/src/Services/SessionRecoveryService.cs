/*
 * Keeps a JSON snapshot of open networks, their channel and query buffers, and unsent drafts on
 * disk, so that a session which ends without a clean shutdown can be offered for restore. Capture
 * builds a Snapshot from the main view model. SaveSnapshot bounds it and writes it, but only after
 * BeginSession has enabled writes and until MarkCleanShutdown disables them and deletes the file.
 * On the next start LoadPreviousCrash reads, validates, ages out and bounds the file, while
 * InspectCurrentSnapshot only reports on it. Every read, write and delete of the file runs under
 * the Sync lock, and Matches pairs saved entries with live view models.
 */
using System.IO;
using TorreTia.Core;
using System.Text.Json;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

public static class SessionRecoveryService
{
    /// <summary>
    /// An 8 MiB cap is checked against the file size before reading and passed again to the bounded
    /// read, so an oversized file is never parsed.
    /// </summary>
    private const long MaxRecoveryFileBytes = 8L * 1024L * 1024L;
    private const int MaxRecoveredDraftChars = 256 * 1024;
    /// <summary>
    /// The network, per-network buffer and total buffer caps apply both in Capture and in
    /// BoundSnapshotInPlace, so a loaded file cannot bring back more than a fresh capture could
    /// hold.
    /// </summary>
    private const int MaxRecoveryNetworks = 256;
    private const int MaxRecoveryBuffersPerNetwork = 1024;
    private const int MaxRecoveryTotalBuffers = 4096;
    /// <summary>
    /// Guards _acceptWrites together with every file operation, so a save cannot interleave with a
    /// load, inspection or clean-shutdown delete.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// False until BeginSession runs. MarkCleanShutdown sets it back to false so that a late save
    /// cannot recreate the file after it has been deleted.
    /// </summary>
    private static bool _acceptWrites;
    private static string DataPath => Path.Combine(AppProfilePaths.RootPath, "recovery-session.json");

    /// <summary>
    /// Until this runs, SaveSnapshot returns without writing, so a snapshot left from an earlier
    /// session stays on disk for LoadPreviousCrash.
    /// </summary>
    public static void BeginSession()
    {
        lock (Sync) _acceptWrites = true;
    }

    /// <summary>
    /// Read-only status check: unlike LoadPreviousCrash, it never deletes, trims or preserves the
    /// file.
    /// </summary>
    public static RecoveryStatus InspectCurrentSnapshot()
    {
        lock (Sync) return InspectCurrentSnapshotUnlocked();
    }

    private static RecoveryStatus InspectCurrentSnapshotUnlocked()
    {
        try
        {
            if (!File.Exists(DataPath)) return new(false, false, "No recovery snapshot is currently present.", null, 0, 0, 0, 0);
            var fileInfo = new FileInfo(DataPath);
            // Reports the size but skips reading, so the status shows Exists true and IsValid
            // false.
            if (fileInfo.Length > MaxRecoveryFileBytes) return new(true, false, "The recovery snapshot is unexpectedly large and will not be loaded.", null, 0, 0, 0, fileInfo.Length);
            var snapshot = JsonSerializer.Deserialize<Snapshot>(JsonFileSafety.ReadAllTextWithRetryBounded(DataPath, MaxRecoveryFileBytes), JsonOptions);
            // Unlike LoadPreviousCrash, a snapshot with zero networks still counts as valid here.
            if (snapshot == null || snapshot.Version != 1) return new(true, false, "The recovery snapshot exists but is not in a format this version of TorreTia can restore.", null, 0, 0, 0, fileInfo.Length);
            // Counts come from the untrimmed file, so they can exceed what a load would actually
            // restore.
            int bufferCount = snapshot.Networks.Sum(n => n.Buffers.Count);
            int draftCount = snapshot.Networks.SelectMany(n => n.Buffers).Count(b => !string.IsNullOrWhiteSpace(b.Draft));
            // Staleness uses a five-minute threshold; for example, a snapshot saved six minutes
            // ago reads as not refreshed, though LoadPreviousCrash still accepts it for up to
            // seven days.
            var health = DateTimeOffset.Now - snapshot.SavedAt > TimeSpan.FromMinutes(5) ? "Readable, but it has not been refreshed recently." : "Healthy and readable.";
            return new(true, true, health, snapshot.SavedAt, snapshot.Networks.Count, bufferCount, draftCount, fileInfo.Length);
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("SessionRecoveryService.InspectCurrentSnapshot", ex);
            // File size is best effort and stays 0 if the file vanished or cannot be stat'ed.
            long bytes = 0; try { bytes = new FileInfo(DataPath).Length; } catch { }
            return new(true, false, "The recovery snapshot could not be read.", null, 0, 0, 0, bytes);
        }
    }

    /// <summary>
    /// Returns null with no file. It deletes oversized, wrong-version, empty or week-old snapshots,
    /// and keeps a copy of an unreadable file instead of deleting it. A returned snapshot has
    /// already been trimmed to the caps.
    /// </summary>
    public static Snapshot? LoadPreviousCrash()
    {
        lock (Sync)
        {
            try
            {
                if (!File.Exists(DataPath)) return null;
                if (new FileInfo(DataPath).Length > MaxRecoveryFileBytes)
                {
                    ErrorLogService.Write("SessionRecoveryService.LoadPreviousCrash", new InvalidDataException($"Recovery snapshot exceeded the {MaxRecoveryFileBytes / 1024 / 1024} MB safety limit."));
                    TryDelete();
                    return null;
                }
                var text = JsonFileSafety.ReadAllTextWithRetryBounded(DataPath, MaxRecoveryFileBytes);
                var snapshot = JsonSerializer.Deserialize<Snapshot>(text, JsonOptions);
                if (snapshot == null || snapshot.Version != 1 || snapshot.Networks.Count == 0) { TryDelete(); return null; }
                // For example, a snapshot saved eight days ago is deleted rather than restored.
                if (DateTimeOffset.Now - snapshot.SavedAt > TimeSpan.FromDays(7)) { TryDelete(); return null; }
                BoundSnapshotInPlace(snapshot);
                return snapshot;
            }
            catch (Exception ex)
            {
                // Keep a copy of the unreadable recovery file for the user.
                JsonFileSafety.PreserveCorruptFile(DataPath);
                ErrorLogService.Write("SessionRecoveryService.LoadPreviousCrash", ex);
                return null;
            }
        }
    }

    /// <summary>
    /// Version 1 is the only value the readers accept; the defaults stamp a fresh capture with the
    /// current time.
    /// </summary>
    public sealed class Snapshot
    {
        public int Version { get; set; } = 1;
        public DateTimeOffset SavedAt { get; set; } = DateTimeOffset.Now;
        public List<NetworkSnapshot> Networks { get; set; } = new();
        /// <summary>
        /// Null when nothing was active or the active buffer's network sat in no group. It is not
        /// trimmed, so it can name a buffer the caps dropped.
        /// </summary>
        public BufferIdentity? ActiveBuffer { get; set; }
    }

    public sealed class NetworkSnapshot
    {
        public string GroupName { get; set; } = "";
        public string ProfileName { get; set; } = "";
        public string Host { get; set; } = "";
        public int Port { get; set; }
        /// <summary>
        /// True for any connection state other than Disconnected.
        /// </summary>
        public bool WasConnected { get; set; }
        public List<BufferSnapshot> Buffers { get; set; } = new();
    }

    /// <summary>
    /// The name fields are compared case-insensitively by Matches, and BufferSnapshot repeats the
    /// network fields on every buffer so a buffer entry can be matched on its own.
    /// </summary>
    public class BufferIdentity
    {
        public string GroupName { get; set; } = "";
        public string ProfileName { get; set; } = "";
        public string Host { get; set; } = "";
        public int Port { get; set; }
        public BufferKind Kind { get; set; }
        public string Name { get; set; } = "";
    }

    public sealed class BufferSnapshot : BufferIdentity
    {
        public string Draft { get; set; } = "";
    }

    /// <summary>
    /// Walks groups, then networks, then buffers in view-model order, stopping at the caps. It
    /// keeps only Channel and Query buffers and touches neither the disk nor the lock.
    /// </summary>
    public static Snapshot Capture(MainViewModel vm, IReadOnlyDictionary<BufferViewModel, string> drafts)
    {
        var snapshot = new Snapshot { SavedAt = DateTimeOffset.Now };
        int remainingBuffers = MaxRecoveryTotalBuffers;
        int networkCount = 0;
        foreach (var group in vm.NetworkGroups)
        {
            foreach (var network in group.Networks)
            {
                // This break leaves only the current group's loop, but every later group breaks on
                // its first network as well. After the buffer quota runs out, not even an empty
                // network is added.
                if (networkCount >= MaxRecoveryNetworks || remainingBuffers <= 0) break;
                networkCount++;
                var entry = new NetworkSnapshot
                {
                    GroupName = group.Name,
                    ProfileName = network.Profile.Name,
                    Host = network.Profile.Host,
                    Port = network.Profile.Port,
                    WasConnected = network.State != ConnectionState.Disconnected
                };
                foreach (var buffer in network.Buffers)
                {
                    if (entry.Buffers.Count >= MaxRecoveryBuffersPerNetwork || remainingBuffers <= 0) break;
                    // Other buffer kinds are skipped without using up any quota.
                    if (buffer.Kind is not (BufferKind.Channel or BufferKind.Query)) continue;
                    // A buffer with no draft entry leaves draft null, which becomes "" below. A
                    // draft of 300,000 characters is cut to its first 262,144.
                    drafts.TryGetValue(buffer, out var draft);
                    entry.Buffers.Add(new BufferSnapshot
                    {
                        GroupName = group.Name,
                        ProfileName = network.Profile.Name,
                        Host = network.Profile.Host,
                        Port = network.Profile.Port,
                        Kind = buffer.Kind,
                        Name = buffer.Name,
                        Draft = string.IsNullOrEmpty(draft) ? "" : draft.Length <= MaxRecoveredDraftChars ? draft : draft[..MaxRecoveredDraftChars]
                    });
                    remainingBuffers--;
                }
                // A network is kept even when none of its buffers qualified.
                snapshot.Networks.Add(entry);
            }
        }

        var active = vm.ActiveBuffer;
        if (active != null)
        {
            // If no group contains the active buffer's network, ActiveBuffer stays null.
            var owningGroup = vm.NetworkGroups.FirstOrDefault(g => g.Networks.Contains(active.Network));
            if (owningGroup != null)
                snapshot.ActiveBuffer = new BufferIdentity
                {
                    GroupName = owningGroup.Name,
                    ProfileName = active.Network.Profile.Name,
                    Host = active.Network.Profile.Host,
                    Port = active.Network.Profile.Port,
                    Kind = active.Kind,
                    Name = active.Name
                };
        }
        return snapshot;
    }

    /// <summary>
    /// Repairs null lists and drafts and reapplies the Capture caps to a snapshot from disk or from
    /// a caller.
    /// </summary>
    private static void BoundSnapshotInPlace(Snapshot snapshot)
    {
        snapshot.Networks ??= new();
        if (snapshot.Networks.Count > MaxRecoveryNetworks)
            snapshot.Networks = snapshot.Networks.Take(MaxRecoveryNetworks).ToList();

        int remainingBuffers = MaxRecoveryTotalBuffers;
        foreach (var network in snapshot.Networks)
        {
            network.Buffers ??= new();
            network.Buffers = network.Buffers
                .Where(b => b.Kind is BufferKind.Channel or BufferKind.Query)
                .Take(Math.Min(MaxRecoveryBuffersPerNetwork, remainingBuffers))
                .ToList();
            foreach (var buffer in network.Buffers)
            {
                buffer.Draft ??= "";
                if (buffer.Draft.Length > MaxRecoveredDraftChars) buffer.Draft = buffer.Draft[..MaxRecoveredDraftChars];
            }
            remainingBuffers -= network.Buffers.Count;
            // Networks after the break keep their buffers unfiltered, which the second pass below
            // clears. For example, with five networks of 1000 channels each, the first four use
            // 4000, the fifth keeps 96, and a sixth is cut to 0 below.
            if (remainingBuffers <= 0) break;
        }
        if (remainingBuffers <= 0)
        {
            int used = 0;
            foreach (var network in snapshot.Networks)
            {
                // Math.Max keeps the Take count from going negative once used has reached the
                // total.
                int keep = Math.Max(0, Math.Min(network.Buffers.Count, MaxRecoveryTotalBuffers - used));
                if (keep < network.Buffers.Count) network.Buffers = network.Buffers.Take(keep).ToList();
                used += keep;
            }
        }
    }

    /// <summary>
    /// Does nothing until BeginSession has run. It trims the caller's snapshot object in place,
    /// creates the folder if needed, and logs failures instead of throwing.
    /// </summary>
    public static void SaveSnapshot(Snapshot snapshot)
    {
        lock (Sync)
        {
            if (!_acceptWrites) return;
            try
            {
                BoundSnapshotInPlace(snapshot);
                var dir = Path.GetDirectoryName(DataPath);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                JsonFileSafety.WriteAllTextAtomic(DataPath, JsonSerializer.Serialize(snapshot, JsonOptions));
            }
            catch (Exception ex)
            {
                ErrorLogService.Write("SessionRecoveryService.SaveSnapshot", ex);
            }
        }
    }

    public static void Save(MainViewModel vm,
        IReadOnlyDictionary<BufferViewModel, string> drafts)
    {
        // Capture runs outside the lock, and only the write itself is serialized.
        SaveSnapshot(Capture(vm, drafts));
    }

    public static void MarkCleanShutdown()
    {
        lock (Sync)
        {
            // Writes are turned off in the same locked section as the delete, so no queued save
            // can write the file back afterwards.
            _acceptWrites = false;
            TryDelete();
        }
    }

    /// <summary>
    /// Callers already hold Sync. Failures are logged and swallowed, so a locked or missing file
    /// does not stop startup or shutdown.
    /// </summary>
    private static void TryDelete()
    {
        try
        {
            JsonFileSafety.DeleteWithRetry(DataPath);
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("SessionRecoveryService.Delete", ex);
        }
    }

    /// <summary>
    /// Group, profile and host compare case-insensitively, and the port must match exactly.
    /// </summary>
    public static bool Matches(NetworkSnapshot saved, NetworkGroupViewModel group, NetworkViewModel net)
        => string.Equals(saved.GroupName, group.Name, StringComparison.OrdinalIgnoreCase) &&
           string.Equals(saved.ProfileName, net.Profile.Name, StringComparison.OrdinalIgnoreCase) &&
           string.Equals(saved.Host, net.Profile.Host, StringComparison.OrdinalIgnoreCase) &&
           saved.Port == net.Profile.Port;

    /// <summary>
    /// Also accepts a BufferSnapshot, since it derives from BufferIdentity. It adds the buffer kind
    /// and a case-insensitive buffer name to the network test.
    /// </summary>
    public static bool Matches(BufferIdentity saved, NetworkGroupViewModel group, NetworkViewModel net, BufferViewModel buffer)
        => string.Equals(saved.GroupName, group.Name, StringComparison.OrdinalIgnoreCase) &&
           string.Equals(saved.ProfileName, net.Profile.Name, StringComparison.OrdinalIgnoreCase) &&
           string.Equals(saved.Host, net.Profile.Host, StringComparison.OrdinalIgnoreCase) &&
           saved.Port == net.Profile.Port &&
           saved.Kind == buffer.Kind &&
           string.Equals(saved.Name, buffer.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exists and IsValid separate three cases: no file, present but unusable, and readable.
    /// SavedAt is null and the counts are 0 unless the snapshot is valid, while Bytes gives the
    /// file size where it is known.
    /// </summary>
    public sealed record RecoveryStatus(
        bool Exists,
        bool IsValid,
        string State,
        DateTimeOffset? SavedAt,
        int NetworkCount,
        int BufferCount,
        int DraftCount,
        long Bytes);
}
