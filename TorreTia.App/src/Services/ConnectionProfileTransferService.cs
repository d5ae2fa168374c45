/*
 * Turns a server profile into a portable JSON envelope and turns such JSON back into a fresh
 * profile. Export works on source.Clone(). It strips identity, usage history, per-nick lists and
 * secrets, and wraps the result in an Envelope marked as secret-free. Import validates the
 * envelope and applies the same reset before returning the profile. ImportFile checks that the
 * file exists and checks its size before handing off to Import. Both directions end in
 * ClearSecrets, so passwords, channel keys and post-connect commands are emptied on the way out
 * and again on the way in.
 */
using TorreTia.Core;
using System.IO;
using System.Text.Json;

namespace TorreTia.App.Services;

public static class ConnectionProfileTransferService
{
    private const string FormatName = "TorreTia.ConnectionProfile";
    private const int FormatVersion = 1;
    /// <summary>
    /// 2 MiB, which is 2,097,152 bytes. ImportFile checks the file length against it and passes the
    /// same cap to the bounded read.
    /// </summary>
    public const long MaxImportBytes = 2L * 1024 * 1024;

    public static string ExportWithoutSecrets(ServerProfile source)
    {
        var profile = source.Clone();
        // Only the clone is changed here. The envelope's Format and Version come from the Envelope
        // property defaults.
        PreparePortableProfile(profile);
        var envelope = new Envelope { SecretsIncluded = false, Profile = profile };
        return JsonSerializer.Serialize(envelope, new JsonSerializerOptions { WriteIndented = true });
    }

    public static ServerProfile ImportFile(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
            throw new FileNotFoundException("The selected connection profile no longer exists.", path);
        if (info.Length <= 0) throw new InvalidDataException("The selected connection profile is empty.");
        if (info.Length > MaxImportBytes) throw new InvalidDataException("This connection profile is unexpectedly large and was not imported.");
        return Import(JsonFileSafety.ReadAllTextWithRetryBounded(path, MaxImportBytes));
    }

    public static ServerProfile Import(string json)
    {
        // Malformed JSON throws the serializer's JsonException here. A document that is the
        // literal null falls through to the InvalidDataException.
        var envelope = JsonSerializer.Deserialize<Envelope>(json)
            ?? throw new InvalidDataException("This is not a valid TorreTia connection profile.");
        // The format name must match exactly, including case. Any version of 1 or higher is
        // accepted.
        if (!string.Equals(envelope.Format, FormatName, StringComparison.Ordinal) || envelope.Version < 1)
            throw new InvalidDataException("This file is not a supported TorreTia connection profile.");
        // An envelope flagged as carrying secrets is refused outright rather than having them
        // stripped.
        if (envelope.SecretsIncluded)
            throw new InvalidDataException("TorreTia does not import connection profiles that contain embedded secrets.");
        var profile = envelope.Profile ?? throw new InvalidDataException("This file is not a supported TorreTia connection profile.");
        if (string.IsNullOrWhiteSpace(profile.Host))
            throw new InvalidDataException("The connection profile does not contain a server or ZNC host.");

        // A new Id gives the imported profile an identity of its own, even when the file was just
        // exported from this app. The resets that follow match PreparePortableProfile.
        profile.Id = Guid.NewGuid().ToString("N");
        profile.TotalConnectedSeconds = 0;
        profile.KnownAliases.Clear();
        profile.ChannelAccessLevels.Clear();
        profile.IgnoredNicks.Clear();
        profile.FullyIgnoredNicks.Clear();
        profile.IgnoreReasons.Clear();
        profile.PrivateIgnoreReasons.Clear();
        profile.FullIgnoreReasons.Clear();
        profile.NotifyOnlineNicks.Clear();
        profile.SidebarBufferOrder.Clear();
        // Sidebar expansion and AutoConnect are set to fixed values, whatever the file contained.
        profile.SidebarExpanded = true;
        profile.AutoConnect = false;
        ClearSecrets(profile);
        return profile;
    }

    private static void PreparePortableProfile(ServerProfile profile)
    {
        profile.Id = Guid.NewGuid().ToString("N");
        profile.TotalConnectedSeconds = 0;
        profile.KnownAliases.Clear();
        profile.ChannelAccessLevels.Clear();
        profile.IgnoredNicks.Clear();
        profile.FullyIgnoredNicks.Clear();
        profile.IgnoreReasons.Clear();
        profile.PrivateIgnoreReasons.Clear();
        profile.FullIgnoreReasons.Clear();
        profile.NotifyOnlineNicks.Clear();
        profile.SidebarBufferOrder.Clear();
        profile.SidebarExpanded = true;
        profile.AutoConnect = false;
        ClearSecrets(profile);
    }

    /// <summary>
    /// Password fields become empty strings rather than null. Channel keys and post-connect
    /// commands are cleared along with them.
    /// </summary>
    private static void ClearSecrets(ServerProfile profile)
    {
        profile.ServerPassword = "";
        profile.SaslPassword = "";
        profile.ServicesPassword = "";
        profile.OperPassword = "";
        profile.BncPassword = "";
        profile.JoinScanDirectServerPassword = "";
        profile.JoinScanDirectNickServPassword = "";
        profile.AutoJoinChannelKeys.Clear();
        profile.PostConnectCommands.Clear();
    }

    private sealed class Envelope
    {
        public string Format { get; set; } = FormatName;
        public int Version { get; set; } = FormatVersion;
        public bool SecretsIncluded { get; set; }
        public ServerProfile? Profile { get; set; }
    }
}
