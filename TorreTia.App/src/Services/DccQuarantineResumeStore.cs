/*
 * Lets a quarantined DCC download resume only into a partial that was reserved for the same offer,
 * using a JSON intent sidecar stored next to each quarantine destination. ReserveFresh writes the
 * intent when a new destination is reserved. TryReserveMatch later scans those intents and
 * reserves the first destination whose intent and resume metadata both match the offer. Both
 * methods record reservations in one process-wide set under a single lock. Release removes a
 * reservation, and CleanupAfterCompletion deletes the sidecars once the download has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using TorreTia.Core;

namespace TorreTia.App.Services;

// The exact local server/protocol network must match too, not
// merely the server-supplied DCC network name, which the remote peer controls.
// A session-wide destination reservation prevents two overlapping quarantine
// offers from racing through an identical metadata match and sharing one partial.
internal static class DccQuarantineResumeStore
{
    /// <summary>
    /// IntendedPath holds a full path, because ReserveFresh normalizes it before writing.
    /// </summary>
    internal sealed record Intent(string Network, string Peer, string FileName, long FileSize, string IntendedPath);

    private static readonly object Sync = new();
    /// <summary>
    /// The comparer ignores case, so two destinations that differ only in letter case count as one
    /// reservation.
    /// </summary>
    private static readonly HashSet<string> Active = new(StringComparer.OrdinalIgnoreCase);
    private const string Suffix = ".torretia-dcc-intent.json";
    /// <summary>
    /// TryReserveMatch reverses this by cutting the suffix off each intent file name to get its
    /// destination back.
    /// </summary>
    private static string IntentPath(string destination) => destination + Suffix;

    public static bool TryReserveMatch(string network, DccOffer offer, string intendedPath, out string destination, out long partialSize, string? quarantineFolder = null)
    {
        destination = "";
        partialSize = 0;
        string quarantine = quarantineFolder ?? DccSecurityStore.QuarantineFolder;
        if (!Directory.Exists(quarantine)) return false;
        // Normalized so a relative argument can equal the full path that ReserveFresh stored.
        string intended = Path.GetFullPath(intendedPath);
        lock (Sync)
        {
            foreach (string intentFile in Directory.EnumerateFiles(quarantine, "*" + Suffix, SearchOption.TopDirectoryOnly))
            {
                string candidate = intentFile[..^Suffix.Length];
                // Already reserved destinations are skipped, so a second matching offer looks for
                // another partial or fails.
                if (Active.Contains(candidate)) continue;
                try
                {
                    var intent = JsonSerializer.Deserialize<Intent>(File.ReadAllText(intentFile));
                    // DccResumeMetadata.Matches also requires a partial strictly between 0 and the
                    // offer size. For example, a 1000-byte offer with a 400-byte partial gives
                    // size 400, while a 1000-byte partial is rejected.
                    if (intent is null
                        || !string.Equals(intent.Network, network, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(intent.Peer, offer.PeerNick, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(intent.FileName, offer.FileName, StringComparison.Ordinal)
                        || intent.FileSize != offer.FileSize
                        || !string.Equals(intent.IntendedPath, intended, StringComparison.OrdinalIgnoreCase)
                        || !DccResumeMetadata.Matches(candidate, network, offer, out long size))
                    {
                        continue;
                    }
                    // Re-check at reservation so a symlink raced into the partial slot cannot be trusted.
                    if ((File.GetAttributes(DccResumeMetadata.PartialPath(candidate)) & FileAttributes.ReparsePoint) != 0)
                        continue;
                    Active.Add(candidate);
                    destination = candidate;
                    partialSize = size;
                    return true;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { }
            }
        }
        // Reached when the folder is missing or nothing matches, so destination stays "" and
        // partialSize stays 0.
        return false;
    }

    public static void ReserveFresh(string destination, string network, DccOffer offer, string intendedPath, string? quarantineFolder = null)
    {
        string quarantine = Path.GetFullPath(quarantineFolder ?? DccSecurityStore.QuarantineFolder);
        string fullDestination = Path.GetFullPath(destination);
        // The parent directory must equal the quarantine folder itself, so a destination in a
        // subfolder is rejected.
        if (!string.Equals(Path.GetDirectoryName(fullDestination), quarantine, StringComparison.OrdinalIgnoreCase))
            throw new IOException("A quarantined DCC download must stay inside the quarantine folder.");
        lock (Sync)
        {
            // The reservation is made before the file is written, and the catch removes it again
            // if writing fails.
            if (!Active.Add(fullDestination)) throw new IOException("That quarantine destination is already in use.");
            try
            {
                var intent = new Intent(network, offer.PeerNick, offer.FileName, offer.FileSize, Path.GetFullPath(intendedPath));
                // CreateNew throws if an intent file already exists, so an earlier intent is never
                // overwritten.
                using var stream = new FileStream(IntentPath(fullDestination), FileMode.CreateNew, FileAccess.Write, FileShare.None);
                JsonSerializer.Serialize(stream, intent);
            }
            catch
            {
                Active.Remove(fullDestination);
                throw;
            }
        }
    }

    public static void Release(string destination)
    {
        // Only the in-memory reservation is dropped, and the sidecars stay on disk for a later
        // TryReserveMatch.
        lock (Sync) Active.Remove(Path.GetFullPath(destination));
    }

    public static void CleanupAfterCompletion(string destination)
    {
        DccResumeMetadata.CleanupAfterCompletion(destination);
        // A failed delete is ignored, which leaves a stale intent on disk.
        try { File.Delete(IntentPath(Path.GetFullPath(destination))); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
