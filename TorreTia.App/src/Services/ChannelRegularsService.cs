/*
 * Keeps a per-network, per-channel list of channel regulars and a separate set of activity
 * observations. Both live in memory under one lock and are mirrored to two JSON files in the
 * profile folder. The singleton loads both files once when it is built, and every read returns
 * clones so callers never hold the live objects. Identity checks try the account first, then ident
 * plus host, and only then the nick. ObserveActivity counts joins, messages and distinct days per
 * person, and once the configured thresholds are met it promotes that person to an automatic
 * regular, saving before RegularsChanged is raised.
 */
using System.IO;
using System.Text.Json;
using TorreTia.Core;

namespace TorreTia.App.Services;

/// <summary>
/// Channel-scoped regulars: lenient notification awareness for people who are
/// expected to be present, not a private ignore list and not a permission
/// system. State is local and managed from this TorreTia profile only.
/// </summary>
public sealed class ChannelRegularsService
{
    public static ChannelRegularsService Instance => LazyInstance.Value;
    /// <summary>
    /// Lazy&lt;T&gt; defaults to thread-safe creation, so the constructor and its two file loads
    /// run once, on the first access to Instance.
    /// </summary>
    private static readonly Lazy<ChannelRegularsService> LazyInstance = new(() => new ChannelRegularsService());
    /// <summary>
    /// Set only when regulars.json fails to load and is preserved as a backup. The next successful
    /// save of regulars clears it. A failed learning-file load leaves it untouched.
    /// </summary>
    public string? LoadFailedBackupPath { get; private set; }
    /// <summary>
    /// Arguments are the network key and the channel whose regulars changed. It is always raised
    /// after _gate has been released.
    /// </summary>
    public event Action<string, string>? RegularsChanged;
    /// <summary>
    /// Guards both lists and every read or write of the two files. Methods whose names end in
    /// Locked expect the caller to already hold it.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<ChannelRegularEntry> _entries = [];
    private readonly List<ChannelRegularObservation> _observations = [];
    private readonly string _path, _observationsPath;
    /// <summary>
    /// Applied on load to each file before reading (8 MiB), so an oversized file is treated as
    /// corrupt rather than parsed.
    /// </summary>
    private const long MaxFileBytes = 8 * 1024 * 1024;
    private const int MaxEntries = 20_000;
    private const int MaxObservations = 50_000;

    private ChannelRegularsService()
    {
        string root = AppProfilePaths.RootPath;
        _path = Path.Combine(root, "regulars.json");
        _observationsPath = Path.Combine(root, "regulars-learning.json");
        // A failure here is only logged; Load and LoadObservations still run and log their own
        // errors if the folder is unusable.
        try { Directory.CreateDirectory(root); } catch (Exception ex) { ErrorLogService.Write("Channel regulars folder", ex); }
        Load(); LoadObservations();
    }

    public static string NetworkKey(ServerProfile profile) => UserNotesService.NetworkKey(profile);

    public IReadOnlyList<ChannelRegularEntry> GetRegulars(string networkKey, string channel)
    {
        // When the add-on is off this returns an empty list even though entries are kept and still
        // saved.
        if (!AppSettings.Instance.ChannelRegularsAddonEnabled) return [];
        lock (_gate) return _entries.Where(e => ScopeMatches(e, networkKey, channel)).OrderBy(e => e.Nick, StringComparer.OrdinalIgnoreCase).Select(Clone).ToList();
    }

    public IReadOnlyList<ChannelRegularObservation> GetLearningCandidates(string networkKey, string channel)
    {
        // Not gated by the add-on setting. Sorted by the most distinct days first, with ties
        // broken by the higher message count.
        lock (_gate) return _observations.Where(e => ScopeMatches(e, networkKey, channel)).OrderByDescending(e => e.DistinctDays).ThenByDescending(e => e.MessageCount).Select(CloneObservation).ToList();
    }

    public bool IsRegular(string networkKey, string channel, string nick, string ident, string host, string account)
        => TryGetRegular(networkKey, channel, nick, ident, host, account, out _);

    public bool TryGetRegular(string networkKey, string channel, string nick, string ident, string host, string account, out ChannelRegularEntry? regular)
    {
        regular = null;
        if (!AppSettings.Instance.ChannelRegularsAddonEnabled) return false;
        lock (_gate)
        {
            // The first scope-and-identity match in list order wins. The caller receives a clone,
            // so editing it does not change stored state.
            ChannelRegularEntry? match = _entries.FirstOrDefault(e => ScopeMatches(e, networkKey, channel) && MatchesIdentity(e, nick, ident, host, account));
            if (match is null) return false;
            regular = Clone(match);
            return true;
        }
    }

    internal static bool MatchesAny(IEnumerable<ChannelRegularEntry> entries, string nick, string ident, string host, string account)
        => entries.Any(e => MatchesIdentity(e, nick, ident, host, account));

    internal static bool MatchesIdentity(ChannelRegularEntry entry, string nick, string ident, string host, string account)
        => IdentityMatches(entry.Account, entry.Ident, entry.Host, entry.Nick, account, ident, host, nick);

    private static bool MatchesIdentity(ChannelRegularObservation entry, string nick, string ident, string host, string account)
        => IdentityMatches(entry.Account, entry.Ident, entry.Host, entry.Nick, account, ident, host, nick);

    /// <summary>
    /// Tiered match. If both sides have an account, only the accounts decide: saved "alice" against
    /// current "bob" is false even when the nicks agree. Otherwise, if both sides have ident and
    /// host, both must match. Only then is the nick compared, and a blank current nick never
    /// matches. All comparisons are ordinal and ignore case.
    /// </summary>
    private static bool IdentityMatches(string savedAccountRaw, string savedIdentRaw, string savedHostRaw, string savedNickRaw, string account, string ident, string host, string nick)
    {
        string savedAccount = CleanIdentity(savedAccountRaw);
        string currentAccount = CleanIdentity(account);
        if (savedAccount.Length > 0 && currentAccount.Length > 0) return savedAccount.Equals(currentAccount, StringComparison.OrdinalIgnoreCase);
        string savedIdent = CleanIdentity(savedIdentRaw), savedHost = CleanIdentity(savedHostRaw), currentIdent = CleanIdentity(ident), currentHost = CleanIdentity(host);
        if (savedIdent.Length > 0 && savedHost.Length > 0 && currentIdent.Length > 0 && currentHost.Length > 0)
            return savedIdent.Equals(currentIdent, StringComparison.OrdinalIgnoreCase) && savedHost.Equals(currentHost, StringComparison.OrdinalIgnoreCase);
        return !string.IsNullOrWhiteSpace(nick) && savedNickRaw.Equals(nick.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Not gated by the add-on setting. Returns false for a blank network, channel or nick, when a
    /// new entry would exceed MaxEntries, or when the save fails.
    /// </summary>
    public bool AddOrUpdateRegular(string networkKey, string channel, string nick, string? ident = null, string? host = null, string? account = null, bool isManual = true)
    {
        networkKey = networkKey.Trim(); channel = channel.Trim(); nick = nick.Trim(); ident = CleanIdentity(ident); host = CleanIdentity(host); account = CleanIdentity(account);
        if (networkKey.Length == 0 || channel.Length == 0 || nick.Length == 0) return false;
        lock (_gate)
        {
            // The snapshot is taken before anything is touched, so a failed save can put back the
            // exact prior list, including removing a just-added entry.
            var snapshot = _entries.Select(Clone).ToList();
            // If no identity match exists, it falls back to a plain nick match in the same scope.
            // Adding a known nick therefore updates that entry instead of creating a duplicate.
            ChannelRegularEntry? existing = _entries.FirstOrDefault(e => ScopeMatches(e, networkKey, channel) && MatchesIdentity(e, nick, ident, host, account))
                       ?? _entries.FirstOrDefault(e => ScopeMatches(e, networkKey, channel) && e.Nick.Equals(nick, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                if (_entries.Count >= MaxEntries) return false;
                existing = new()
                {
                    Id = Guid.NewGuid(), NetworkKey = networkKey, Channel = channel, Nick = nick,
                    IsManual = isManual, AddedAt = DateTimeOffset.Now
                };
                _entries.Add(existing);
            }
            existing.NetworkKey = networkKey; existing.Channel = channel; existing.Nick = nick;
            // Blank or "*" values never erase saved identity data; only non-empty values
            // overwrite.
            if (!string.IsNullOrWhiteSpace(ident)) existing.Ident = ident;
            if (!string.IsNullOrWhiteSpace(host)) existing.Host = host;
            if (!string.IsNullOrWhiteSpace(account)) existing.Account = account;
            // A manual add can turn an automatic entry into a manual one, but an automatic call
            // never clears the manual flag.
            if (isManual) existing.IsManual = true;
            existing.UpdatedAt = DateTimeOffset.Now;
            if (!TrySaveLocked()) { RestoreLocked(snapshot); return false; }
        }
        // Raised outside the lock so handlers never run while _gate is held.
        RaiseChanged(networkKey, channel);
        return true;
    }

    /// <summary>
    /// Fills only identity fields that are still empty and never overwrites existing ones. It
    /// returns true without saving when nothing changed, and false when no entry matches, the
    /// add-on is off, or the save fails.
    /// </summary>
    public bool EnrichKnownRegular(string networkKey, string channel, string nick, string ident, string host, string account)
    {
        if (!AppSettings.Instance.ChannelRegularsAddonEnabled) return false;
        lock (_gate)
        {
            ChannelRegularEntry? entry = _entries.FirstOrDefault(e => ScopeMatches(e, networkKey, channel) && MatchesIdentity(e, nick, ident, host, account))
                ?? _entries.FirstOrDefault(e => ScopeMatches(e, networkKey, channel) && e.Nick.Equals(nick, StringComparison.OrdinalIgnoreCase));
            if (entry is null) return false;
            bool changed = false;
            if (!string.IsNullOrWhiteSpace(ident) && string.IsNullOrWhiteSpace(entry.Ident)) { entry.Ident = CleanIdentity(ident); changed = true; }
            if (!string.IsNullOrWhiteSpace(host) && string.IsNullOrWhiteSpace(entry.Host)) { entry.Host = CleanIdentity(host); changed = true; }
            if (!string.IsNullOrWhiteSpace(account) && string.IsNullOrWhiteSpace(entry.Account)) { entry.Account = CleanIdentity(account); changed = true; }
            if (!changed) return true;
            entry.UpdatedAt = DateTimeOffset.Now;
            if (!TrySaveLocked()) return false;
        }
        RaiseChanged(networkKey, channel); return true;
    }

    public void ObserveActivity(string networkKey, string channel, string nick, string ident, string host, string account, bool joined, bool messaged, DateTimeOffset? when = null)
    {
        AppSettings settings = AppSettings.Instance;
        // Learning requires both the add-on and the auto-learn setting. The "*" nick is ignored
        // along with any blank key, channel or nick.
        if (!settings.ChannelRegularsAddonEnabled || !settings.ChannelRegularsAutoLearnEnabled) return;
        networkKey = networkKey.Trim(); channel = channel.Trim(); nick = nick.Trim();
        if (networkKey.Length == 0 || channel.Length == 0 || nick.Length == 0 || nick.Equals("*", StringComparison.Ordinal)) return;
        ident = CleanIdentity(ident); host = CleanIdentity(host); account = CleanIdentity(account);
        DateTimeOffset now = when ?? DateTimeOffset.Now;
        bool promoted = false;
        lock (_gate)
        {
            // Uses the same identity-then-nick lookup as AddOrUpdateRegular, so one person keeps a
            // single observation across nick changes when account or ident and host match.
            ChannelRegularObservation? existing = _observations.FirstOrDefault(e => ScopeMatches(e, networkKey, channel) && MatchesIdentity(e, nick, ident, host, account))
                ?? _observations.FirstOrDefault(e => ScopeMatches(e, networkKey, channel) && e.Nick.Equals(nick, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                // When the list is full, stale observations are pruned first. If the list is still
                // full, this new person is not tracked at all.
                if (_observations.Count >= MaxObservations) PruneObservationsLocked(now);
                if (_observations.Count >= MaxObservations) return;
                existing = new() { NetworkKey = networkKey, Channel = channel, Nick = nick, FirstSeen = now };
                _observations.Add(existing);
            }
            existing.Nick = nick; existing.LastSeen = now;
            if (ident.Length > 0) existing.Ident = ident;
            if (host.Length > 0) existing.Host = host;
            if (account.Length > 0) existing.Account = account;
            if (joined) existing.JoinCount++;
            if (messaged) existing.MessageCount++;
            // Days are counted by local calendar date, so two sightings on the same local date
            // count once.
            var today = DateOnly.FromDateTime(now.LocalDateTime);
            bool newDay = !existing.DaysSeen.Contains(today);
            if (newDay) existing.DaysSeen.Add(today);
            // The lookback is clamped to 7–365 days. With 30, any day older than 30 days before
            // today is dropped from DaysSeen, so day counts cover only that window.
            var cutoff = DateOnly.FromDateTime(now.LocalDateTime.AddDays(-Math.Clamp(settings.ChannelRegularsLookbackDays, 7, 365)));
            existing.DaysSeen.RemoveAll(d => d < cutoff);
            // Saves are throttled: on a join, on the first sighting of a day, and on message 1,
            // 10, 20 and so on. Messages 2–9 stay in memory only. The save result is ignored here.
            if (joined || newDay || (messaged && (existing.MessageCount == 1 || existing.MessageCount % 10 == 0))) TrySaveObservationsLocked();
            // Thresholds are clamped (days 2–60, joins 2–500, messages 1–100000). Promotion needs
            // enough days and either enough joins or enough messages.
            bool observationsConfirm = existing.DistinctDays >= Math.Clamp(settings.ChannelRegularsMinimumDays, 2, 60)
                && (existing.JoinCount >= Math.Clamp(settings.ChannelRegularsMinimumJoins, 2, 500)
                    || existing.MessageCount >= Math.Clamp(settings.ChannelRegularsMinimumMessages, 1, 100_000));
            // Only an identity match counts as already present. The nick fallback used above is
            // not applied here.
            ChannelRegularEntry? already = _entries.FirstOrDefault(e => ScopeMatches(e, networkKey, channel) && MatchesIdentity(e, nick, ident, host, account));
            // At least one message is required, so someone who only ever joins is never promoted,
            // whatever JoinCount reaches.
            if (existing.MessageCount > 0 && observationsConfirm && already is null && _entries.Count < MaxEntries)
            {
                _entries.Add(new()
                {
                    NetworkKey = networkKey, Channel = channel, Nick = nick, Ident = ident, Host = host, Account = account,
                    IsManual = false, AddedAt = now, UpdatedAt = now
                });
                // The event fires only when this save succeeded.
                promoted = TrySaveLocked();
            }
        }
        if (promoted) RaiseChanged(networkKey, channel);
    }

    /// <summary>
    /// Removes every entry and every observation in the scope that matches the identity, with no
    /// nick fallback. It saves both files and, if either save fails, restores both lists. It
    /// returns true even when nothing matched.
    /// </summary>
    public bool RemoveRegular(string networkKey, string channel, string nick, string? ident = null, string? host = null, string? account = null)
    {
        networkKey = networkKey.Trim(); channel = channel.Trim(); nick = nick.Trim();
        List<ChannelRegularEntry> previousEntries;
        List<ChannelRegularObservation> previousObservations;
        bool removed = false;
        lock (_gate)
        {
            previousEntries = _entries.Select(Clone).ToList();
            previousObservations = _observations.Select(CloneObservation).ToList();
            removed = _entries.RemoveAll(e => ScopeMatches(e, networkKey, channel) && MatchesIdentity(e, nick, ident, host, account)) > 0;
            _observations.RemoveAll(e => ScopeMatches(e, networkKey, channel) && MatchesIdentity(e, nick, ident, host, account));
            if (!TrySaveLocked() || !TrySaveObservationsLocked()) { RestoreLocked(previousEntries); RestoreObservationsLocked(previousObservations); return false; }
        }
        if (removed) RaiseChanged(networkKey, channel);
        return true;
    }

    /// <summary>
    /// Copies the entry under the lock, then removes by its identity after releasing it. An unknown
    /// id returns true, and other entries sharing that identity are removed too.
    /// </summary>
    public bool RemoveRegularById(Guid id)
    {
        ChannelRegularEntry? entry;
        lock (_gate)
        {
            ChannelRegularEntry? found = _entries.FirstOrDefault(e => e.Id == id);
            entry = found is null ? null : Clone(found);
        }
        return entry is null || RemoveRegular(entry.NetworkKey, entry.Channel, entry.Nick, entry.Ident, entry.Host, entry.Account);
    }

    /// <summary>
    /// A missing file leaves the list as it is. Any read, size or parse failure preserves the file
    /// as a backup, records its path and logs the error.
    /// </summary>
    private void Load()
    {
        if (!File.Exists(_path)) return;
        try
        {
            if (new FileInfo(_path).Length > MaxFileBytes)
                throw new InvalidDataException("regulars.json exceeded the 8 MB safety limit.");
            var loaded = JsonSerializer.Deserialize<List<ChannelRegularEntry>>(JsonFileSafety.ReadAllTextWithRetryBounded(_path, MaxFileBytes)) ?? [];
            lock (_gate)
            {
                _entries.Clear();
                // Take runs before the filter, so at most MaxEntries records are read and rows
                // with a blank network, channel or nick are then dropped from those.
                _entries.AddRange(loaded.Take(MaxEntries).Where(e => !string.IsNullOrWhiteSpace(e.NetworkKey) && !string.IsNullOrWhiteSpace(e.Channel) && !string.IsNullOrWhiteSpace(e.Nick)));
            }
        }
        catch (Exception ex) { LoadFailedBackupPath = JsonFileSafety.PreserveCorruptFile(_path); ErrorLogService.Write("Channel regulars load", ex); }
    }

    /// <summary>
    /// Mirrors Load for the learning file, but the backup path from a failure is not recorded
    /// anywhere.
    /// </summary>
    private void LoadObservations()
    {
        if (!File.Exists(_observationsPath)) return;
        try
        {
            if (new FileInfo(_observationsPath).Length > MaxFileBytes)
                throw new InvalidDataException("regulars-learning.json exceeded the 8 MB safety limit.");
            var loaded = JsonSerializer.Deserialize<List<ChannelRegularObservation>>(JsonFileSafety.ReadAllTextWithRetryBounded(_observationsPath, MaxFileBytes)) ?? [];
            lock (_gate)
            {
                _observations.Clear();
                _observations.AddRange(loaded.Take(MaxObservations).Where(e => !string.IsNullOrWhiteSpace(e.NetworkKey) && !string.IsNullOrWhiteSpace(e.Channel) && !string.IsNullOrWhiteSpace(e.Nick)));
            }
        }
        catch (Exception ex) { JsonFileSafety.PreserveCorruptFile(_observationsPath); ErrorLogService.Write("Channel regulars learning load", ex); }
    }

    private bool TrySaveLocked()
    {
        try
        {
            // Writes only the first MaxEntries entries, through the atomic write helper.
            JsonFileSafety.WriteAllTextAtomic(_path, JsonSerializer.Serialize(_entries.Take(MaxEntries).ToList(), new JsonSerializerOptions { WriteIndented = true }));
            LoadFailedBackupPath = null;
            return true;
        }
        catch (Exception ex) { ErrorLogService.Write("Channel regulars save", ex); return false; }
    }

    private bool TrySaveObservationsLocked()
    {
        try
        {
            JsonFileSafety.WriteAllTextAtomic(_observationsPath, JsonSerializer.Serialize(_observations.Take(MaxObservations).ToList(), new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception ex) { ErrorLogService.Write("Channel regulars learning save", ex); return false; }
    }

    private void PruneObservationsLocked(DateTimeOffset now)
    {
        // The cutoff is twice the raw lookback setting, but never under 30 days. A lookback of 45
        // prunes observations last seen over 90 days ago; a lookback of 10 uses 30 days.
        var cutoff = now.AddDays(-Math.Max(30, AppSettings.Instance.ChannelRegularsLookbackDays * 2));
        _observations.RemoveAll(e => e.LastSeen < cutoff);
    }

    /// <summary>
    /// The snapshot is cloned again so the restored list never shares objects with the snapshot.
    /// </summary>
    private void RestoreLocked(IEnumerable<ChannelRegularEntry> snapshot) { _entries.Clear(); _entries.AddRange(snapshot.Select(Clone)); }
    private void RestoreObservationsLocked(IEnumerable<ChannelRegularObservation> snapshot) { _observations.Clear(); _observations.AddRange(snapshot.Select(CloneObservation)); }
    private void RaiseChanged(string networkKey, string channel) => EventReliability.Raise(RegularsChanged, networkKey, channel, "Channel regulars change subscriber");
    /// <summary>
    /// Scope comparison is ordinal and ignores case but does not trim, so it relies on callers
    /// passing trimmed values, as the mutating methods do.
    /// </summary>
    private static bool ScopeMatches(ChannelRegularEntry e, string n, string c) => e.NetworkKey.Equals(n, StringComparison.OrdinalIgnoreCase) && e.Channel.Equals(c, StringComparison.OrdinalIgnoreCase);
    private static bool ScopeMatches(ChannelRegularObservation e, string n, string c) => e.NetworkKey.Equals(n, StringComparison.OrdinalIgnoreCase) && e.Channel.Equals(c, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps null to empty, trims, and treats a lone "*" as no value.
    /// </summary>
    private static string CleanIdentity(string? value)
    {
        string clean = (value ?? "").Trim();
        return clean == "*" ? "" : clean;
    }

    private static ChannelRegularEntry Clone(ChannelRegularEntry e) => new()
    {
        Id = e.Id, NetworkKey = e.NetworkKey, Channel = e.Channel, Nick = e.Nick, Ident = e.Ident,
        Host = e.Host, Account = e.Account, IsManual = e.IsManual, AddedAt = e.AddedAt, UpdatedAt = e.UpdatedAt
    };

    /// <summary>
    /// DaysSeen is copied into a new list so callers cannot change the live day history.
    /// </summary>
    private static ChannelRegularObservation CloneObservation(ChannelRegularObservation e) => new()
    {
        Id = e.Id, NetworkKey = e.NetworkKey, Channel = e.Channel, Nick = e.Nick, Ident = e.Ident, Host = e.Host,
        Account = e.Account, FirstSeen = e.FirstSeen, LastSeen = e.LastSeen, JoinCount = e.JoinCount,
        MessageCount = e.MessageCount, DaysSeen = e.DaysSeen.ToList()
    };
}
