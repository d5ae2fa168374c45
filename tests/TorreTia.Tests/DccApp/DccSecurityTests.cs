/*
 * Exercises the App's DCC safety services on files under the test profile folder. It covers the
 * record store with its filtering, hashing, updates and removal, and warnings based on file names.
 * It also covers reserving quarantined partial files for resume, and the release risk assessment
 * built from a stored antivirus status and the hash the scan saw.
 */
using System.Security.Cryptography;
using TorreTia.App.Services;
using TorreTia.Core;
using TorreTia.Tests.Services;

namespace TorreTia.Tests.DccApp;

public class DccSecurityTests
{
    public DccSecurityTests() => TestProfile.Ensure();

    [Fact]
    public async Task SecurityStoreRecordsFiltersRemovesAndHashesTheFile()
    {
        // A random peer name keeps this test's records apart from others in the shared store.
        string peer = "peer" + Guid.NewGuid().ToString("N")[..8];
        string path = Path.Combine(TestProfile.Ensure(), peer + "-photo.jpg.exe");
        File.WriteAllText(path, "not really a photo");

        var incoming = DccSecurityStore.Record("Incoming", peer, path, "Quarantined", requestedPath: path);
        var outgoing = DccSecurityStore.Record("Outgoing", peer, path, "Sent");
        Assert.StartsWith("DANGER", incoming.Warning);

        var mine = DccSecurityStore.Filter(DccSecurityStore.Load(), peer.ToUpperInvariant(), null);
        // The upper-cased peer still finds both records, so the search ignores case, and the later
        // record comes first.
        Assert.Equal(new[] { outgoing.Id, incoming.Id }, mine.Select(e => e.Id));
        Assert.Equal(incoming.Id, Assert.Single(DccSecurityStore.Filter(mine, "quarantined", "Incoming")).Id);
        Assert.Empty(DccSecurityStore.Filter(mine, "Released", null));

        string hash = await DccSecurityStore.CalculateSha256Async(path);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), hash, ignoreCase: true);
        DccSecurityStore.Update(incoming with { Sha256 = hash });
        Assert.Equal(hash, DccSecurityStore.Load().Single(e => e.Id == incoming.Id).Sha256);

        Assert.True(DccSecurityStore.RemoveRecord(incoming.Id));
        Assert.False(DccSecurityStore.RemoveRecord(incoming.Id));
        Assert.Equal(outgoing.Id, Assert.Single(DccSecurityStore.Filter(DccSecurityStore.Load(), peer, null)).Id);
    }

    [Theory]
    [InlineData("holiday.jpg.exe", "DANGER")]
    [InlineData("setup.EXE", "WARNING")]
    [InlineData("holiday.jpg", null)]
    public void WarningForFlagsExecutablesAndDoubleExtensions(string name, string? prefix)
    {
        // A double extension hiding an executable gives DANGER, and an executable extension in any
        // case gives WARNING. A plain file gets no warning.
        string? warning = DccSecurityStore.WarningFor(name);
        if (prefix is null) Assert.Null(warning);
        else Assert.StartsWith(prefix, warning);
    }

    [Fact]
    public void QuarantinedPartialResumesAtRecordedOffsetOnlyForTheSameOffer()
    {
        string quarantine = Path.Combine(TestProfile.Ensure(), "q-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(quarantine);
        var offer = new DccOffer { PeerNick = "Alice", FileName = "song.ogg", FileSize = 1000, Ip = "192.0.2.1", Port = 5000 };
        string intended = Path.Combine(quarantine, "..", "song.ogg");
        string destination = Path.Combine(quarantine, Guid.NewGuid().ToString("N") + "_song.ogg");

        // ReserveFresh claims the destination for this network, offer and intended path. Prepare
        // and the 400-byte partial then make it a resumable file.
        DccQuarantineResumeStore.ReserveFresh(destination, "Libera", offer, intended, quarantine);
        DccResumeMetadata.Prepare(destination, "Libera", offer);
        File.WriteAllBytes(DccResumeMetadata.PartialPath(destination), new byte[400]);
        // While the first transfer holds it, the partial is not offered to a second one.
        Assert.False(DccQuarantineResumeStore.TryReserveMatch("Libera", offer, intended, out _, out _, quarantine));
        DccQuarantineResumeStore.Release(destination);

        // After release, a different file size or network finds no match. The same network name in
        // other letter case does match, and returns the full destination path with the partial's
        // length, 400, as the offset.
        Assert.False(DccQuarantineResumeStore.TryReserveMatch("Libera", offer with { FileSize = 2000 }, intended, out _, out _, quarantine));
        Assert.False(DccQuarantineResumeStore.TryReserveMatch("OFTC", offer, intended, out _, out _, quarantine));
        Assert.True(DccQuarantineResumeStore.TryReserveMatch("libera", offer, intended, out string resumed, out long offset, quarantine));
        Assert.Equal(Path.GetFullPath(destination), resumed);
        Assert.Equal(400, offset);
        DccQuarantineResumeStore.Release(resumed);
    }

    /// <summary>
    /// Hashes compare ignoring case, so abc and ABC count as the same bytes. A missing or different
    /// scanned hash turns both a threat status and a clean status into Unverified. Status prefixes
    /// are recognised in either case.
    /// </summary>
    [Theory]
    [InlineData(null, "abc", "abc", DccReleaseAssessment.Risk.NotScanned)]
    [InlineData("Threat detected: Trojan", "abc", "ABC", DccReleaseAssessment.Risk.ThreatDetected)]
    [InlineData("threat detected: Trojan", "abc", "def", DccReleaseAssessment.Risk.Unverified)]
    [InlineData("No detection reported: clean", null, "abc", DccReleaseAssessment.Risk.Unverified)]
    [InlineData("no detection reported: clean", "abc", "abc", DccReleaseAssessment.Risk.NoDetectionReported)]
    [InlineData("Unavailable: MpCmdRun.exe was not found", "abc", "abc", DccReleaseAssessment.Risk.Inconclusive)]
    public void ReleaseAssessmentTrustsOnlyAScanOfTheCurrentBytes(string? status, string? scannedHash, string currentHash, DccReleaseAssessment.Risk expected)
    {
        var entry = new DccSecurityStore.Entry { AntivirusStatus = status, AntivirusSha256 = scannedHash };
        Assert.Equal(expected, DccReleaseAssessment.Assess(entry, currentHash));
    }
}
