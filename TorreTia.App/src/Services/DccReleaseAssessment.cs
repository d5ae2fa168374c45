/*
 * Turns a stored antivirus result into a Risk level and a warning text for the user. Assess checks
 * the entry before it reads the status text, so an old result that does not match the current
 * file's hash comes back as Unverified. This includes an old "Threat detected" result.
 */
using System;
using System.Security.Cryptography;
using TorreTia.App;

namespace TorreTia.App.Services;

public static class DccReleaseAssessment
{
    public enum Risk
    {
        NotScanned,
        Unverified,
        Inconclusive,
        NoDetectionReported,
        ThreatDetected
    }

    /// Classify a recorded scan for the hash of the file currently at its
    /// pinned path. Pass null/empty when the file cannot or should not be hashed.
    public static Risk Assess(DccSecurityStore.Entry? entry, string? currentSha256)
    {
        // A null entry and a blank status are both treated as no scan at all.
        if (entry is null || string.IsNullOrWhiteSpace(entry.AntivirusStatus)) return Risk.NotScanned;
        if (!DccSecurityStore.IsRecordedScanCurrent(entry, currentSha256)) return Risk.Unverified;
        string status = entry.AntivirusStatus!;
        // Only the start of the status text is checked, ignoring case, so extra detail after these
        // words is allowed.
        if (status.StartsWith("Threat detected", StringComparison.OrdinalIgnoreCase))
            return Risk.ThreatDetected;
        if (status.StartsWith("No detection reported", StringComparison.OrdinalIgnoreCase))
            return Risk.NoDetectionReported;
        // Any other status text, including an empty hash match with unknown wording, falls through
        // to Inconclusive.
        return Risk.Inconclusive;
    }

    /// <summary>
    /// Inconclusive has no case of its own and gets the default text.
    /// </summary>
    public static string Describe(Risk risk) => risk switch
    {
        Risk.NotScanned => "No local antivirus scan result is recorded for this file.",
        Risk.Unverified => "WARNING: The stored scan result cannot be verified against the current file. Scan again before release.",
        Risk.ThreatDetected => "DANGER: Microsoft Defender reported a threat in this file. Releasing it is strongly discouraged.",
        Risk.NoDetectionReported => "Microsoft Defender reported no detection for these file contents. This does not prove the file is safe.",
        _ => "WARNING: The local antivirus scan was inconclusive or unavailable. Treat this file as unscanned."
    };
}
