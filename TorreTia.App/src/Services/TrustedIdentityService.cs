/*
 * Stores user-approved links between a nick on a network and the account or user@host seen for it,
 * in a JSON file under the profile root, and grades a live sighting against them. The file is read
 * lazily on first use and then kept in memory. Save and Remove build a new list, write it to disk
 * and only then swap it in. All of this runs under one lock, which Check and HasRecord also take.
 */
using System.IO;
using System.Text.Json;

namespace TorreTia.App.Services;

/// <summary>
/// User-curated associations between a live nick and either account or host identity.
/// </summary>
public static class TrustedIdentityService
{
    private static readonly object Sync = new();
    private static readonly string Pathname = Path.Combine(AppProfilePaths.RootPath, "trusted-identities.json");
    /// <summary>
    /// Null until first read, and read only through Records, which every caller reaches while
    /// holding Sync.
    /// </summary>
    private static List<Record>? _records;

    /// <summary>
    /// Any load failure gives an empty list instead of throwing, and errors other than a missing
    /// file or folder are also logged. A JSON null also gives an empty list.
    /// </summary>
    private static List<Record> Records
    {
        get
        {
            if (_records != null)
                return _records;
            try
            {
                _records = JsonSerializer.Deserialize<List<Record>>(File.ReadAllText(Pathname)) ?? [];
            }
            catch (FileNotFoundException)
            {
                _records = [];
            }
            catch (DirectoryNotFoundException)
            {
                _records = [];
            }
            catch (Exception ex)
            {
                ErrorLogService.Write("Trusted identities load", ex);
                _records = [];
            }
            return _records;
        }
    }

    /// <summary>
    /// A blank or null value never equals anything, not even another blank, so empty stored fields
    /// cannot match an empty live value. The comparison trims both values and ignores case.
    /// </summary>
    private static bool Same(string? a, string? b)
        => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
            && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Grades in a fixed order, and an account match wins over a host match. Example: a row with
    /// account "x" and host "a@b" checked against live account "" and host "c@d" gives
    /// InsufficientEvidence, because the live account is blank but a stored one exists. The same
    /// row checked against live account "y" gives Mismatch.
    /// </summary>
    public static Result Check(string? network, string? nick, string? account, string? userHost)
    {
        lock (Sync)
        {
            var rows = Records.Where(r => Same(r.Network, network) && Same(r.Nick, nick)).ToArray();
            if (rows.Length == 0)
                return Result.None;
            if (rows.Any(r => Same(r.Account, account)))
                return Result.VerifiedAccount;
            if (rows.Any(r => Same(r.UserHost, userHost)))
                return Result.KnownHost;
            // With neither live value present, there is nothing to compare.
            if (string.IsNullOrWhiteSpace(account) && string.IsNullOrWhiteSpace(userHost))
                return Result.InsufficientEvidence;
            return rows.Any(r => !string.IsNullOrWhiteSpace(r.Account)) && string.IsNullOrWhiteSpace(account)
                ? Result.InsufficientEvidence
                : Result.Mismatch;
        }
    }

    public static bool HasRecord(string? network, string? nick)
    {
        lock (Sync)
        {
            return Records.Any(r => Same(r.Network, network) && Same(r.Nick, nick));
        }
    }

    /// <summary>
    /// Rejects the call only when both live values are blank. It replaces every row for this
    /// network and nick with one new row.
    /// </summary>
    public static void Save(string? network, string? nick, string? account, string? userHost)
    {
        if (string.IsNullOrWhiteSpace(account) && string.IsNullOrWhiteSpace(userHost))
            throw new ArgumentException("A live account or user@host is required.");
        lock (Sync)
        {
            var updated = Records.Where(r => !Same(r.Network, network) || !Same(r.Nick, nick)).ToList();
            updated.Add(new Record { Network = network!, Nick = nick!, Account = account?.Trim() ?? "", UserHost = userHost?.Trim() ?? "" });
            // Persist runs before the swap, so if it throws, the in-memory list stays as it was
            // and the exception reaches the caller.
            Persist(updated);
            _records = updated;
        }
    }

    public static void Remove(string? network, string? nick)
    {
        lock (Sync)
        {
            var updated = Records.Where(r => !Same(r.Network, network) || !Same(r.Nick, nick)).ToList();
            Persist(updated);
            _records = updated;
        }
    }

    private static void Persist(List<Record> updated)
    {
        // Writes a sibling temp file and then moves it over the target with overwrite, so the
        // target is replaced in one step and is not left half-written.
        Directory.CreateDirectory(Path.GetDirectoryName(Pathname)!);
        string temp = Pathname + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(updated, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, Pathname, overwrite: true);
    }

    public sealed class Record
    {
        public string Network { get; set; } = "";
        public string Nick { get; set; } = "";
        public string Account { get; set; } = "";
        public string UserHost { get; set; } = "";
    }

    public enum Result { None = 0, VerifiedAccount = 1, KnownHost = 2, Mismatch = 3, InsufficientEvidence = 4 }
}
