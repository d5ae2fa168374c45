using System;
using System.IO;
using System.Text.Json;
using TorreTia.Core;

namespace TorreTia.App.Services;

// The partial file alone is not enough: it is also checked against the
// network, peer, advertised name, and advertised size, so stale or unrelated
// .part data is ignored.
internal sealed record DccResumeMetadata(string Network, string Peer, string FileName, long FileSize)
{
    /// <summary>
    /// Both sidecar paths hang off the full destination path, so relative and absolute forms of one
    /// destination share sidecars.
    /// </summary>
    public static string PartialPath(string destination) => Path.GetFullPath(destination) + ".torretia-dcc-part";
    public static string MetadataPath(string destination) => Path.GetFullPath(destination) + ".torretia-dcc-info.json";

    public static bool Matches(string destination, string network, DccOffer offer, out long partialSize)
    {
        partialSize = 0;
        try
        {
            string part = PartialPath(destination);
            // Both the partial and its metadata are required. Either one alone is not resumable.
            if (!File.Exists(part) || !File.Exists(MetadataPath(destination))) return false;
            var meta = JsonSerializer.Deserialize<DccResumeMetadata>(File.ReadAllText(MetadataPath(destination)));
            // The network and peer are compared ignoring case, but the file name must match
            // exactly.
            if (meta is null ||
                !string.Equals(meta.Network, network, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(meta.Peer, offer.PeerNick, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(meta.FileName, offer.FileName, StringComparison.Ordinal) ||
                meta.FileSize != offer.FileSize)
            {
                return false;
            }
            // For an offer of 1000 bytes, a 400-byte partial resumes at 400. A partial of 0 or
            // 1000 bytes is refused.
            partialSize = new FileInfo(part).Length;
            // A zero-byte or already complete partial is not resumable.
            return partialSize > 0 && partialSize < offer.FileSize;
        }
        catch (Exception)
        {
            // A damaged or unreadable metadata sidecar is treated exactly like the
            // absence of the sidecar: refuse to infer resume eligibility.
            return false;
        }
    }

    public static void Prepare(string destination, string network, DccOffer offer)
    {
        // Existing sidecars are never overwritten, because they may belong to another transfer.
        if (File.Exists(PartialPath(destination)) || File.Exists(MetadataPath(destination)))
            throw new IOException("An existing DCC partial or its metadata is already at this location. Select a different destination or inspect/remove those files manually.");
        File.WriteAllText(MetadataPath(destination), JsonSerializer.Serialize(new DccResumeMetadata(network, offer.PeerNick, offer.FileName, offer.FileSize)));
    }

    public static void CleanupAfterCompletion(string destination)
    {
        // Only the metadata sidecar is deleted here. A delete that fails with an IOException is
        // ignored.
        try { File.Delete(MetadataPath(destination)); } catch (IOException) { }
    }
}
