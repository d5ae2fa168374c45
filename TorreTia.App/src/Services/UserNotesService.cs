/*
 * Keeps notes about chat users, keyed by network and nick, in one JSON file under the app profile
 * folder, and exposes them through a single lazily created instance. Each entry can hold free
 * text, a local time offset, a birthday, and manually entered identity details and aliases. The
 * aliases feed an in-memory index so that a lookup by alias reaches the owning nick. Most mutating
 * methods follow the same order: snapshot the notes, change them in memory, write the whole set to
 * disk, restore the snapshot if the write fails, and raise NotesChanged only after a successful
 * write. Local time and birthday edits spread across alias groups that are registered at run time
 * and held only in memory.
 */
using System.IO;
using System.Text.Json;

namespace TorreTia.App.Services;

public sealed class UserNotesService
{
    /// <summary>
    /// The instance is built on the first read of Instance, and its constructor loads the file at
    /// that moment.
    /// </summary>
    private static readonly Lazy<UserNotesService> _instance = new(() => new UserNotesService());
    private readonly string _path;
    /// <summary>
    /// Files larger than 16 MB are refused by Load before any of their content is read.
    /// </summary>
    private const long MaxNotesFileBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Caps both how many entries Load accepts and how many entries TrySaveCurrent writes.
    /// </summary>
    private const int MaxNotes = 20000;
    /// <summary>
    /// Maps Key(network, nick) to the stored note. Keys are already lowercased, so the
    /// case-insensitive comparer is a second guard.
    /// </summary>
    private readonly Dictionary<string, UserNote> _notes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps Key(network, alias) to the nick of the note that lists that alias.
    /// RebuildManualAliasIndex rebuilds it from _notes after every change to aliases.
    /// </summary>
    private readonly Dictionary<string, string> _manualAliasCanonical = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each member's key points to the same HashSet instance holding the whole group. Only _notes
    /// is written to disk, so these groups last only for the current run.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _localTimeAliasGroups = new(StringComparer.OrdinalIgnoreCase);
    public static UserNotesService Instance => _instance.Value;

    /// <summary>
    /// Set by Load when the file could not be read, or cleared by TryClearAll. It stays set until
    /// ConsumeLoadRecoveryBackupPath reads it.
    /// </summary>
    public string? LoadFailedBackupPath { get; private set; }

    /// <summary>The backup of an unreadable notes file, handed out once; null when the notes loaded.</summary>
    public string? ConsumeLoadRecoveryBackupPath()
    {
        // Clearing the property after reading it means a second call returns null, so the recovery
        // path is reported only once.
        var path = LoadFailedBackupPath;
        LoadFailedBackupPath = null;
        return path;
    }

    /// <summary>
    /// Raised only after the file write has succeeded, so subscribers always see state that matches
    /// the file.
    /// </summary>
    public event Action? NotesChanged;

    private UserNotesService()
    {
        // A failure to create the folder is only logged. Load still runs, and later saves report
        // their own errors.
        var dir = AppProfilePaths.RootPath;
        _path = Path.Combine(dir, "usernotes.json");
        try { Directory.CreateDirectory(dir); }
        catch (Exception ex) { ErrorLogService.Write("User notes folder", ex); }
        Load();
    }

    /// <summary>
    /// Builds the network part of every key. For example, Host " NetHost " with ConnectViaBnc on
    /// and BncNetworkName "main" gives "NetHost|znc:main". With the BNC switch off, or with a blank
    /// BNC name, the result is just the trimmed host.
    /// </summary>
    public static string NetworkKey(TorreTia.Core.ServerProfile profile)
    {
        var host = (profile.Host ?? string.Empty).Trim();
        var bnc = (profile.BncNetworkName ?? string.Empty).Trim();
        return profile.ConnectViaBnc && bnc.Length > 0 ? host + "|znc:" + bnc : host;
    }

    /// <summary>
    /// The null character separates the two parts, so network "ab" with nick "c" cannot collide
    /// with network "a" with nick "bc". The whole key is lowercased, so "NetA"/"Bob" and
    /// "neta"/"BOB" are the same entry.
    /// </summary>
    private static string Key(string networkHost, string nick)
        => $"{networkHost}\0{nick}".ToLowerInvariant();

    /// <summary>
    /// A nick that has its own entry wins over any alias mapping. Otherwise a nick registered as a
    /// manual alias resolves to the owner's nick, and an unknown nick comes back unchanged.
    /// </summary>
    private string CanonicalNick(string networkHost, string nick)
    {
        if (_notes.ContainsKey(Key(networkHost, nick)))
            return nick;
        return _manualAliasCanonical.TryGetValue(Key(networkHost, nick), out var canonical) ? canonical : nick;
    }

    /// <summary>
    /// If two notes on one network list the same alias, TryAdd keeps whichever note the dictionary
    /// enumerates first.
    /// </summary>
    private void RebuildManualAliasIndex()
    {
        _manualAliasCanonical.Clear();
        foreach (var note in _notes.Values)
        {
            // Blank aliases are skipped, and the rest are trimmed before keying, so " bob " maps
            // the same way as "bob".
            if (note.ManualAliases is null) continue;
            foreach (var alias in note.ManualAliases)
                if (!string.IsNullOrWhiteSpace(alias))
                    _manualAliasCanonical.TryAdd(Key(note.NetworkHost, alias.Trim()), note.Nick);
        }
    }

    /// <summary>
    /// An entry that holds only a time, a birthday or identity details does not count as having a
    /// note, because its Text is blank.
    /// </summary>
    public bool HasNote(string networkHost, string nick)
        => _notes.TryGetValue(Key(networkHost, CanonicalNick(networkHost, nick)), out var note) && !string.IsNullOrWhiteSpace(note.Text);

    /// <summary>
    /// Unlike HasNote, this returns an empty string, not null, when an entry exists but its text
    /// was cleared.
    /// </summary>
    public string? GetNoteText(string networkHost, string nick)
        => _notes.TryGetValue(Key(networkHost, CanonicalNick(networkHost, nick)), out var note) ? note.Text : null;

    /// <summary>
    /// Returns null for entries with blank text, even though UpdatedAt is still stored on them.
    /// </summary>
    public DateTimeOffset? GetNoteUpdatedAt(string networkHost, string nick)
        => _notes.TryGetValue(Key(networkHost, CanonicalNick(networkHost, nick)), out var note) && !string.IsNullOrWhiteSpace(note.Text) ? note.UpdatedAt : null;

    /// <summary>
    /// Returns copies, with fresh lists for aliases and shared keys, so callers cannot change
    /// stored notes without going through the save path. The result is sorted by network and then
    /// by nick, ignoring case.
    /// </summary>
    public IReadOnlyList<UserNote> GetAllNotes()
        => _notes.Values
            .Select(note => new UserNote { NetworkHost = note.NetworkHost, Nick = note.Nick, Text = note.Text, UpdatedAt = note.UpdatedAt, LocalTimeOffsetMinutes = note.LocalTimeOffsetMinutes, LocalTimeUpdatedAt = note.LocalTimeUpdatedAt, BirthdayMonth = note.BirthdayMonth, BirthdayDay = note.BirthdayDay, BirthYear = note.BirthYear, BirthdayUpdatedAt = note.BirthdayUpdatedAt, ManualIdent = note.ManualIdent, ManualHost = note.ManualHost, ManualAccount = note.ManualAccount, ManualRealName = note.ManualRealName, ManualAliases = note.ManualAliases?.ToList() ?? new(), DetailsUpdatedAt = note.DetailsUpdatedAt, SharedNetworkKeys = note.SharedNetworkKeys?.ToList() ?? new() })
            .OrderBy(note => note.NetworkHost, StringComparer.OrdinalIgnoreCase)
            .ThenBy(note => note.Nick, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Looks up on the given network only, after alias resolution, and returns a detached copy.
    /// </summary>
    public UserNote? GetSavedPerson(string networkHost, string nick)
    {
        if (!_notes.TryGetValue(Key(networkHost, CanonicalNick(networkHost, nick)), out var note))
            return null;

        return new UserNote
        {
            NetworkHost = note.NetworkHost,
            Nick = note.Nick,
            Text = note.Text,
            UpdatedAt = note.UpdatedAt,
            LocalTimeOffsetMinutes = note.LocalTimeOffsetMinutes,
            LocalTimeUpdatedAt = note.LocalTimeUpdatedAt,
            BirthdayMonth = note.BirthdayMonth,
            BirthdayDay = note.BirthdayDay,
            BirthYear = note.BirthYear,
            BirthdayUpdatedAt = note.BirthdayUpdatedAt,
            ManualIdent = note.ManualIdent,
            ManualHost = note.ManualHost,
            ManualAccount = note.ManualAccount,
            ManualRealName = note.ManualRealName,
            ManualAliases = note.ManualAliases?.ToList() ?? new(),
            DetailsUpdatedAt = note.DetailsUpdatedAt,
            SharedNetworkKeys = note.SharedNetworkKeys?.ToList() ?? new()
        };
    }

    /// <summary>
    /// Falls back to searching every network when the current network has no entry for the nick.
    /// </summary>
    public UserNote? GetSavedPersonResolved(string networkHost, string nick, string? ident = null, string? host = null, string? account = null)
    {
        // Exact nick match on the current network keeps the common path unchanged.
        var exact = GetSavedPerson(networkHost, nick);
        if (exact is not null)
            return exact;

        // A candidate is any note on any network whose nick or one of whose manual aliases equals
        // the requested nick, ignoring case.
        var candidates = _notes.Values
            .Where(note =>
                note.Nick.Equals(nick, StringComparison.OrdinalIgnoreCase) ||
                (note.ManualAliases?.Any(alias => alias.Equals(nick, StringComparison.OrdinalIgnoreCase)) == true))
            .Select(note =>
            {
                // Scoring example: a matching account (100) plus an exact nick (20) gives 120. A
                // matching ident and host (80) plus an alias hit (10) gives 90. A bare nick match
                // with no identity supplied gives only 20.
                var score = 0;
                if (!string.IsNullOrWhiteSpace(account) &&
                    !string.IsNullOrWhiteSpace(note.ManualAccount) &&
                    account.Equals(note.ManualAccount, StringComparison.OrdinalIgnoreCase))
                    score += 100;
                // Ident and host count only as a pair. One of them matching alone adds nothing.
                if (!string.IsNullOrWhiteSpace(ident) &&
                    !string.IsNullOrWhiteSpace(host) &&
                    ident.Equals(note.ManualIdent, StringComparison.OrdinalIgnoreCase) &&
                    host.Equals(note.ManualHost, StringComparison.OrdinalIgnoreCase))
                    score += 80;
                // Every candidate gets at least 10, so an exact nick always beats an alias hit
                // when identity scores are equal.
                if (note.Nick.Equals(nick, StringComparison.OrdinalIgnoreCase))
                    score += 20;
                else
                    score += 10;
                // Ties in score are ordered by the newer of DetailsUpdatedAt and UpdatedAt, but
                // that ordering does not settle the adoption check below.
                return new { Note = note, Score = score };
            })
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Note.DetailsUpdatedAt ?? x.Note.UpdatedAt)
            .ToList();

        // Adoption example: two networks both hold "Bob" with no identity passed in, so both score
        // 20 and the result is null. Passing a matching account lifts one to 120, which then wins
        // outright.
        if (candidates.Count == 0) return null;

        // Require stronger identity to auto-adopt a cross-network note, or a unique best match.
        if (candidates[0].Score >= 80 || candidates.Count == 1 || candidates[0].Score > candidates[1].Score)
            return CloneNote(candidates[0].Note);

        // Reached only on a score tie below 80, where the nick alone cannot tell the candidates
        // apart.
        return null;
    }

    /// <summary>
    /// Same resolution as GetSavedPersonResolved, reduced to the note text.
    /// </summary>
    public string? GetNoteTextResolved(string networkHost, string nick, string? ident = null, string? host = null, string? account = null)
        => GetSavedPersonResolved(networkHost, nick, ident, host, account)?.Text;

    // Saves one person once, shares the display/details to the selected networks, and
    // records the target-network keys everywhere so double-click never opens duplicate copies.
    public bool SetPersonDetailsWithNetworkScope(
        string networkHost, string nick, string text,
        string ident, string host, string account, string realName,
        IEnumerable<string> aliases, IEnumerable<string> selectedNetworkKeys)
    {
        // Taken before any change so that a failed write can put every touched entry back,
        // including the copies on other networks.
        var snapshot = SnapshotNotes();
        nick = CanonicalNick(networkHost, nick);
        var key = Key(networkHost, nick);
        _notes.TryGetValue(key, out var current);
        // With no entry on this network, a resolved match from another network becomes the base.
        // Its shared list and untouched fields, such as birthday, carry over into the new entry
        // here.
        var existingElsewhere = current is null
            ? GetSavedPersonResolved(networkHost, nick)
            : null;
        var oldShared = (current ?? existingElsewhere)?.SharedNetworkKeys?
                            .ToHashSet(StringComparer.OrdinalIgnoreCase) ??
                        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Blank keys are dropped, keys are trimmed, and the saving network is removed, so an entry
        // never lists itself as shared.
        var shared = selectedNetworkKeys
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Where(value => !value.Equals(networkHost, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var note = current
                   ?? existingElsewhere
                   ?? new UserNote { NetworkHost = networkHost, Nick = nick };
        // Writing NetworkHost again matters when the base came from another network, so the entry
        // is re-homed onto this network's key.
        note.NetworkHost = networkHost;
        note.Nick = nick;
        note.Text = text.Trim();
        note.UpdatedAt = DateTimeOffset.Now;
        note.ManualIdent = ident.Trim();
        note.ManualHost = host.Trim();
        note.ManualAccount = account.Trim();
        note.ManualRealName = realName.Trim();
        // The entry's own nick is dropped from its aliases, so an alias can never point back at
        // the same note.
        note.ManualAliases = aliases.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim())
            .Where(a => !a.Equals(nick, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        note.DetailsUpdatedAt = DateTimeOffset.Now;
        note.SharedNetworkKeys = shared.ToList();
        _notes[key] = note;

        // Keep one complete copy per selected network. Each copy lists every other
        // network (including the saved one) that holds the same details.
        var membership = shared.Append(networkHost).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var target in shared)
        {
            // Each copy replaces whatever entry the target network had for this nick, including
            // its time and birthday fields, with the saved note's values.
            var copy = CloneNote(note);
            copy.NetworkHost = target;
            copy.SharedNetworkKeys = membership.Where(value => !value.Equals(target, StringComparison.OrdinalIgnoreCase)).ToList();
            _notes[Key(target, copy.Nick)] = copy;
        }
        // Remove only references that the shared editor explicitly removed. Any copy not
        // explicitly selected here is preserved, because absent networks are unknown.
        foreach (var removed in oldShared.Except(shared, StringComparer.OrdinalIgnoreCase))
        {
            // Example: A was shared with B and D, and now only B is selected. D's copy stays, but
            // A is removed from D's list, so D no longer points back at A.
            if (_notes.TryGetValue(Key(removed, nick), out var oldCopy))
                oldCopy.SharedNetworkKeys = (oldCopy.SharedNetworkKeys ?? new()).Where(value => !value.Equals(networkHost, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        // The aliases changed here and on every copy, so the index is rebuilt before saving. A
        // failed save restores it through RestoreNotes.
        RebuildManualAliasIndex();
        if (!TrySaveCurrent()) { RestoreNotes(snapshot); return false; }
        EventReliability.Raise(NotesChanged, "User Notes scoped change subscriber");
        return true;
    }

    /// <summary>
    /// Replaces only identity details and aliases. Text, time and birthday stay as they are, and an
    /// entry is created even when every field is blank.
    /// </summary>
    public bool SetManualDetails(string networkHost, string nick, string ident, string host, string account, string realName, IEnumerable<string> aliases)
    {
        var snapshot = SnapshotNotes();
        nick = CanonicalNick(networkHost, nick);
        var key = Key(networkHost, nick);
        _notes.TryGetValue(key, out var note);
        if (note is null) note = new UserNote { NetworkHost = networkHost, Nick = nick };
        note.ManualIdent = ident.Trim();
        note.ManualHost = host.Trim();
        note.ManualAccount = account.Trim();
        note.ManualRealName = realName.Trim();
        note.ManualAliases = aliases.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim())
            .Where(a => !a.Equals(nick, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        note.DetailsUpdatedAt = DateTimeOffset.Now;
        _notes[key] = note;
        RebuildManualAliasIndex();
        if (!TrySaveCurrent()) { RestoreNotes(snapshot); return false; }
        EventReliability.Raise(NotesChanged, "User Notes change subscriber");
        return true;
    }

    /// <summary>
    /// Sets text and identity together. If the result holds no text, time, birthday or identity
    /// details, the entry is removed instead of stored.
    /// </summary>
    public bool SetPersonDetails(string networkHost, string nick, string text, string ident, string host, string account, string realName, IEnumerable<string> aliases)
    {
        var snapshot = SnapshotNotes();
        nick = CanonicalNick(networkHost, nick);
        var key = Key(networkHost, nick);
        _notes.TryGetValue(key, out var note);
        if (note is null) note = new UserNote { NetworkHost = networkHost, Nick = nick };

        note.Text = text.Trim();
        note.UpdatedAt = DateTimeOffset.Now;
        note.ManualIdent = ident.Trim();
        note.ManualHost = host.Trim();
        note.ManualAccount = account.Trim();
        note.ManualRealName = realName.Trim();
        note.ManualAliases = aliases.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim())
            .Where(a => !a.Equals(nick, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        note.DetailsUpdatedAt = DateTimeOffset.Now;

        // The same emptiness rule as in SetNote, applied after the manual fields have been
        // replaced, so clearing every field deletes the person.
        if (string.IsNullOrWhiteSpace(note.Text) &&
            !note.LocalTimeOffsetMinutes.HasValue &&
            !note.BirthdayMonth.HasValue &&
            !HasManualDetails(note))
            _notes.Remove(key);
        else
            _notes[key] = note;

        RebuildManualAliasIndex();
        if (!TrySaveCurrent()) { RestoreNotes(snapshot); return false; }
        EventReliability.Raise(NotesChanged, "User Notes change subscriber");
        return true;
    }

    /// <summary>
    /// Returns true with changed false when nothing needs saving. It returns false only when a
    /// write failed, and in that case changed is reset to false.
    /// </summary>
    public bool UpdateSavedIdentityFromWhois(string networkHost, string nick, string ident, string host, string account, string realName, out bool changed)
    {
        changed = false;
        // Only the network is trimmed here. The nick is resolved through aliases as given.
        networkHost = networkHost.Trim();
        nick = CanonicalNick(networkHost, nick);
        var key = Key(networkHost, nick);
        // WHOIS data only refreshes people who already have an entry. An unknown nick is a
        // successful no-op.
        if (!_notes.TryGetValue(key, out var note)) return true; // do not create new people from WHOIS
        var snapshot = SnapshotNotes();

        // An empty or missing incoming value never clears a stored field. The comparison is
        // ordinal, so a change only in letter case still counts as a change and is written.
        static bool set(string? incoming, string current, Action<string> apply)
        {
            var value = incoming?.Trim() ?? string.Empty;
            if (value.Length == 0 || value.Equals(current, StringComparison.Ordinal)) return false;
            apply(value);
            return true;
        }

        changed |= set(ident, note.ManualIdent, value => note.ManualIdent = value);
        changed |= set(host, note.ManualHost, value => note.ManualHost = value);
        changed |= set(account, note.ManualAccount, value => note.ManualAccount = value);
        changed |= set(realName, note.ManualRealName, value => note.ManualRealName = value);
        // Skipping the save when nothing differs avoids rewriting the file and raising
        // NotesChanged on every repeated WHOIS reply.
        if (!changed) return true;

        note.DetailsUpdatedAt = DateTimeOffset.Now;
        _notes[key] = note;
        if (!TrySaveCurrent()) { RestoreNotes(snapshot); changed = false; return false; }
        EventReliability.Raise(NotesChanged, "User Notes WHOIS update subscriber");
        return true;
    }

    /// <summary>
    /// A nick with no entry counts as success, so callers can delete without checking first.
    /// </summary>
    public bool DeletePerson(string networkHost, string nick)
    {
        var snapshot = SnapshotNotes();
        nick = CanonicalNick(networkHost, nick);
        if (!_notes.Remove(Key(networkHost, nick))) return true;
        RebuildManualAliasIndex();
        if (!TrySaveCurrent()) { RestoreNotes(snapshot); return false; }
        EventReliability.Raise(NotesChanged, "User Notes change subscriber");
        return true;
    }

    /// <summary>
    /// Returns false for a blank source or target network, or when the source has no entry. The
    /// copy overwrites any entry the target already has for that nick.
    /// </summary>
    public bool CopyPersonToNetwork(string sourceNetworkHost, string nick, string targetNetworkHost)
    {
        sourceNetworkHost = sourceNetworkHost.Trim();
        targetNetworkHost = targetNetworkHost.Trim();
        if (sourceNetworkHost.Length == 0 || targetNetworkHost.Length == 0) return false;

        nick = CanonicalNick(sourceNetworkHost, nick);
        if (!_notes.TryGetValue(Key(sourceNetworkHost, nick), out var source)) return false;

        // SharedNetworkKeys is copied as it stands, so the copy lists the same networks as the
        // source and does not add the source itself.
        var copy = new UserNote
        {
            NetworkHost = targetNetworkHost,
            Nick = source.Nick,
            Text = source.Text,
            UpdatedAt = source.UpdatedAt,
            LocalTimeOffsetMinutes = source.LocalTimeOffsetMinutes,
            LocalTimeUpdatedAt = source.LocalTimeUpdatedAt,
            BirthdayMonth = source.BirthdayMonth,
            BirthdayDay = source.BirthdayDay,
            BirthYear = source.BirthYear,
            BirthdayUpdatedAt = source.BirthdayUpdatedAt,
            ManualIdent = source.ManualIdent,
            ManualHost = source.ManualHost,
            ManualAccount = source.ManualAccount,
            ManualRealName = source.ManualRealName,
            ManualAliases = source.ManualAliases?.ToList() ?? new(),
            DetailsUpdatedAt = source.DetailsUpdatedAt,
            SharedNetworkKeys = source.SharedNetworkKeys?.ToList() ?? new()
        };

        var snapshot = SnapshotNotes();
        _notes[Key(targetNetworkHost, copy.Nick)] = copy;
        RebuildManualAliasIndex();
        if (!TrySaveCurrent()) { RestoreNotes(snapshot); return false; }
        EventReliability.Raise(NotesChanged, "User Notes change subscriber");
        return true;
    }

    /// <summary>
    /// Copies every field and gives the copy fresh alias and shared-key lists, so edits to the
    /// clone never reach the original's lists.
    /// </summary>
    private static UserNote CloneNote(UserNote note) => new()
    {
        NetworkHost = note.NetworkHost,
        Nick = note.Nick,
        Text = note.Text,
        UpdatedAt = note.UpdatedAt,
        LocalTimeOffsetMinutes = note.LocalTimeOffsetMinutes,
        LocalTimeUpdatedAt = note.LocalTimeUpdatedAt,
        BirthdayMonth = note.BirthdayMonth,
        BirthdayDay = note.BirthdayDay,
        BirthYear = note.BirthYear,
        BirthdayUpdatedAt = note.BirthdayUpdatedAt,
        ManualIdent = note.ManualIdent,
        ManualHost = note.ManualHost,
        ManualAccount = note.ManualAccount,
        ManualRealName = note.ManualRealName,
        ManualAliases = note.ManualAliases?.ToList() ?? new(),
        DetailsUpdatedAt = note.DetailsUpdatedAt,
        SharedNetworkKeys = note.SharedNetworkKeys?.ToList() ?? new()
    };
    /// <summary>
    /// Notes are edited in place by the mutating methods, so the snapshot has to hold clones.
    /// Otherwise a restore would bring back the already-changed objects.
    /// </summary>
    private Dictionary<string, UserNote> SnapshotNotes()
        => _notes.ToDictionary(pair => pair.Key, pair => CloneNote(pair.Value), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The alias index is derived from _notes, so it is rebuilt after the swap to match the
    /// restored entries.
    /// </summary>
    private void RestoreNotes(Dictionary<string, UserNote> snapshot)
    {
        _notes.Clear();
        foreach (var pair in snapshot) _notes[pair.Key] = pair.Value;
        RebuildManualAliasIndex();
    }

    private bool TrySaveCurrent()
    {
        try
        {
            // At most MaxNotes entries are written, taken in the dictionary's enumeration order.
            var notes = _notes.Values.Take(MaxNotes).ToList();
            var json = JsonSerializer.Serialize(notes, new JsonSerializerOptions { WriteIndented = true });
            // The whole set is rewritten on every change, and there is no partial update of one
            // entry.
            JsonFileSafety.WriteAllTextAtomic(_path, json);
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("User notes save", ex);
            // The error is logged here, and callers react to false by restoring their snapshot.
            return false;
        }
    }

    /// <summary>
    /// An alias list that holds any element counts as a detail. Entries here have already had their
    /// blank aliases filtered out on save.
    /// </summary>
    private static bool HasManualDetails(UserNote note)
        => !(string.IsNullOrWhiteSpace(note.ManualIdent) &&
             string.IsNullOrWhiteSpace(note.ManualHost) &&
             string.IsNullOrWhiteSpace(note.ManualAccount) &&
             string.IsNullOrWhiteSpace(note.ManualRealName) &&
             (note.ManualAliases?.Count ?? 0) == 0);

    // ==========================================================
    // Local time
    // ==========================================================

    public int? GetLocalTimeOffsetMinutes(string networkHost, string nick)
    {
        // The nick is resolved through manual aliases first, so a time stored under the owner's
        // nick is found from an alias.
        nick = CanonicalNick(networkHost, nick);
        // Exact nick first; fall back to any alias recorded by RegisterLocalTimeAliasGroup.
        if (_notes.TryGetValue(Key(networkHost, nick), out var exact) && exact.LocalTimeOffsetMinutes.HasValue)
            return exact.LocalTimeOffsetMinutes;

        // The group is a HashSet, so when members disagree on the offset, the first one the set
        // yields is returned.
        foreach (var alias in GetAliasGroup(networkHost, nick))
        {
            if (_notes.TryGetValue(Key(networkHost, alias), out var note) && note.LocalTimeOffsetMinutes.HasValue)
                return note.LocalTimeOffsetMinutes;
        }
        return null;
    }

    /// <summary>
    /// Unlike the offset lookup, this checks every member and returns the newest stamp among them.
    /// </summary>
    public DateTimeOffset? GetLocalTimeUpdatedAt(string networkHost, string nick)
    {
        DateTimeOffset? newest = null;
        foreach (var alias in GetAliasGroup(networkHost, nick).Append(nick).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!_notes.TryGetValue(Key(networkHost, alias), out var note) || !note.LocalTimeUpdatedAt.HasValue)
                continue;

            if (!newest.HasValue || note.LocalTimeUpdatedAt.Value > newest.Value)
                newest = note.LocalTimeUpdatedAt.Value;
        }
        return newest;
    }

    /// <summary>
    /// The offset is applied to this machine's local clock, not to UTC. For example, an offset of
    /// 120 at 10:00 here gives 12:00.
    /// </summary>
    public DateTime? GetLocalTime(string networkHost, string nick)
    {
        var offset = GetLocalTimeOffsetMinutes(networkHost, nick);
        return offset.HasValue ? DateTime.Now.AddMinutes(offset.Value) : null;
    }

    public string? GetLocalTimeDisplay(string networkHost, string nick)
    {
        var localTime = GetLocalTime(networkHost, nick);
        if (!localTime.HasValue) return null;

        // Compares calendar dates, not hours. For example, 23:30 here with an offset of +60 gives
        // 00:30 on the next date, so the label is "tomorrow".
        var dayDelta = (localTime.Value.Date - DateTime.Now.Date).Days;
        var dayLabel = dayDelta switch
        {
            -1 => "yesterday",
            0 => "today",
            1 => "tomorrow",
            _ => localTime.Value.ToString("ddd d MMM")
        };

        // Both formats follow the current culture's day and month names.
        return $"{localTime.Value:ddd d MMM yyyy, h:mm tt} ({dayLabel})";
    }

    public bool SetNote(string networkHost, string nick, string text)
    {
        // Save-first: if the file write fails, the snapshot is restored so memory never
        // differs from what a later session/app restart would actually see.
        var snapshot = SnapshotNotes();
        nick = CanonicalNick(networkHost, nick);
        var key = Key(networkHost, nick);
        _notes.TryGetValue(key, out var note);
        // Setting text on an unknown nick creates a new entry for it.
        note ??= new UserNote { NetworkHost = networkHost, Nick = nick };
        note.Text = text.Trim();
        note.UpdatedAt = DateTimeOffset.Now;

        // An entry is removed only when the blank text was also the last data it held. Otherwise
        // it is kept with empty text.
        if (string.IsNullOrWhiteSpace(note.Text) &&
            !note.LocalTimeOffsetMinutes.HasValue &&
            !note.BirthdayMonth.HasValue &&
            !HasManualDetails(note))
            _notes.Remove(key);
        else
            _notes[key] = note;

        if (!TrySaveCurrent()) { RestoreNotes(snapshot); return false; }
        EventReliability.Raise(NotesChanged, "User Notes change subscriber");
        return true;
    }

    public bool DeleteNote(string networkHost, string nick)
    {
        var snapshot = SnapshotNotes();
        nick = CanonicalNick(networkHost, nick);
        var key = Key(networkHost, nick);
        // A missing entry counts as success, with no write and no event.
        if (!_notes.TryGetValue(key, out var note)) return true;
        note.Text = "";
        note.UpdatedAt = DateTimeOffset.Now;

        // Only remove the entry outright if there is nothing else worth keeping on it - a timezone
        // offset shouldn't be silently discarded just because the note text got blanked out.
        if (!note.LocalTimeOffsetMinutes.HasValue && !note.BirthdayMonth.HasValue && !HasManualDetails(note))
            _notes.Remove(key);

        if (!TrySaveCurrent()) { RestoreNotes(snapshot); return false; }
        EventReliability.Raise(NotesChanged, "User Notes change subscriber");
        return true;
    }

    /// <summary>
    /// Convenience for one group. It shares the same rollback and event rules as the batch version.
    /// </summary>
    public void RegisterLocalTimeAliasGroup(string networkHost, IEnumerable<string> aliases)
        => RegisterLocalTimeAliasGroups(networkHost, new[] { aliases });

    public void RegisterLocalTimeAliasGroups(string networkHost, IEnumerable<IEnumerable<string>> aliasGroups)
    {
        // Stay atomic across every group in this batch: a failed save rolls back the notes
        // and alias groups of all groups, not just the last one.
        var snapshot = SnapshotNotes();
        var aliasSnapshot = _localTimeAliasGroups.ToDictionary(
            pair => pair.Key,
            pair => new HashSet<string>(pair.Value, StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);
        var changed = false;
        foreach (var aliases in aliasGroups)
            changed |= ApplyLocalTimeAliasGroup(networkHost, aliases);
        // When no time or birthday values moved, no save happens and no event is raised, although
        // the alias groups in memory may still have been merged.
        if (!changed) return;
        if (!TrySaveCurrent())
        {
            RestoreNotes(snapshot);
            _localTimeAliasGroups.Clear();
            foreach (var pair in aliasSnapshot)
                _localTimeAliasGroups[pair.Key] = pair.Value;
            return;
        }
        EventReliability.Raise(NotesChanged, "User Notes change subscriber");
    }

    private bool ApplyLocalTimeAliasGroup(string networkHost, IEnumerable<string> aliases)
    {
        // Blank names are dropped and the rest are trimmed and de-duplicated ignoring case, so "
        // Bob" and "bob" count as one member.
        var cleaned = aliases
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A single name is not a group. This returns false and touches nothing.
        if (cleaned.Count < 2) return false;

        var merged = new HashSet<string>(cleaned, StringComparer.OrdinalIgnoreCase);
        // Groups are merged transitively. For example, with {a, b} already registered, registering
        // {b, c} gives {a, b, c}.
        foreach (var alias in cleaned)
        {
            if (_localTimeAliasGroups.TryGetValue(Key(networkHost, alias), out var existing))
                merged.UnionWith(existing);
        }

        // Every member key points at the same merged set, so a later lookup from any member sees
        // the whole group.
        foreach (var alias in merged)
            _localTimeAliasGroups[Key(networkHost, alias)] = merged;

        // The member with the newest LocalTimeUpdatedAt wins, and a missing stamp counts as the
        // earliest possible time. On equal stamps the first member found is kept.
        UserNote? timeWinner = null;
        foreach (var alias in merged)
        {
            if (_notes.TryGetValue(Key(networkHost, alias), out var note) && note.LocalTimeOffsetMinutes.HasValue)
            {
                if (timeWinner is null || (note.LocalTimeUpdatedAt ?? DateTimeOffset.MinValue) > (timeWinner.LocalTimeUpdatedAt ?? DateTimeOffset.MinValue))
                    timeWinner = note;
            }
        }

        // Chosen the same way as the time winner, but by BirthdayUpdatedAt.
        UserNote? birthdayWinner = null;
        foreach (var alias in merged)
        {
            if (_notes.TryGetValue(Key(networkHost, alias), out var note) && note.BirthdayMonth.HasValue)
            {
                if (birthdayWinner is null || (note.BirthdayUpdatedAt ?? DateTimeOffset.MinValue) > (birthdayWinner.BirthdayUpdatedAt ?? DateTimeOffset.MinValue))
                    birthdayWinner = note;
            }
        }

        var changed = false;

        // A winner is copied only if it has both month and day. Year may stay null.
        if (birthdayWinner?.BirthdayMonth is int month && birthdayWinner.BirthdayDay is int day)
        {
            // Members receive the winner's own stamp instead of the current time, so repeating the
            // same registration finds nothing different and reports no change.
            var stamp = birthdayWinner.BirthdayUpdatedAt ?? DateTimeOffset.Now;
            foreach (var alias in merged)
            {
                var key = Key(networkHost, alias);
                _notes.TryGetValue(key, out var note);
                // Members with no entry get one, so the birthday becomes visible from every nick
                // in the group.
                note ??= new UserNote { NetworkHost = networkHost, Nick = alias };
                if (note.BirthdayMonth != month || note.BirthdayDay != day || note.BirthYear != birthdayWinner.BirthYear || note.BirthdayUpdatedAt != stamp)
                    changed = true;
                note.BirthdayMonth = month;
                note.BirthdayDay = day;
                note.BirthYear = birthdayWinner.BirthYear;
                note.BirthdayUpdatedAt = stamp;
                _notes[key] = note;
            }
        }

        // Applied independently of the birthday step, so one member can supply the time while
        // another supplies the birthday.
        if (timeWinner?.LocalTimeOffsetMinutes is int offset)
        {
            var stamp = timeWinner.LocalTimeUpdatedAt ?? DateTimeOffset.Now;
            foreach (var alias in merged)
            {
                var key = Key(networkHost, alias);
                _notes.TryGetValue(key, out var note);
                note ??= new UserNote { NetworkHost = networkHost, Nick = alias };
                if (note.LocalTimeOffsetMinutes != offset || note.LocalTimeUpdatedAt != stamp)
                    changed = true;
                note.LocalTimeOffsetMinutes = offset;
                note.LocalTimeUpdatedAt = stamp;
                _notes[key] = note;
            }
        }
        return changed;
    }

    /// <summary>
    /// Returns the registered group plus the resolved nick, or just the nick when it has no group.
    /// </summary>
    private IEnumerable<string> GetAliasGroup(string networkHost, string nick)
    {
        nick = CanonicalNick(networkHost, nick);
        var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (_localTimeAliasGroups.TryGetValue(Key(networkHost, nick), out var group))
            aliases.UnionWith(group);
        aliases.Add(nick);
        return aliases;
    }

    public bool SetLocalTimeOffset(string networkHost, string nick, int offsetMinutes)
    {
        var snapshot = SnapshotNotes();
        nick = CanonicalNick(networkHost, nick);
        // Clamped to plus or minus 26 hours, which is 1560 minutes. For example, 2000 becomes 1560
        // and -1600 becomes -1560.
        offsetMinutes = Math.Clamp(offsetMinutes, -26 * 60, 26 * 60);
        var stamp = DateTimeOffset.Now;

        // Appending the raw nick covers a nick that was not resolved to itself. Distinct then
        // removes the overlap.
        foreach (var alias in GetAliasGroup(networkHost, nick).Append(nick).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            var key = Key(networkHost, alias);
            _notes.TryGetValue(key, out var note);
            // Every group member gets the offset, and entries are created for members that had
            // none, all with one shared stamp.
            note ??= new UserNote { NetworkHost = networkHost, Nick = alias };
            note.LocalTimeOffsetMinutes = offsetMinutes;
            note.LocalTimeUpdatedAt = stamp;
            _notes[key] = note;
        }

        if (!TrySaveCurrent()) { RestoreNotes(snapshot); return false; }
        EventReliability.Raise(NotesChanged, "User Notes change subscriber");
        return true;
    }

    public bool ClearLocalTime(string networkHost, string nick)
    {
        var snapshot = SnapshotNotes();
        nick = CanonicalNick(networkHost, nick);
        var changed = false;
        // Only members that actually hold an offset are touched. A member left with no text,
        // birthday or identity details is removed.
        foreach (var alias in GetAliasGroup(networkHost, nick).Append(nick).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            var key = Key(networkHost, alias);
            if (!_notes.TryGetValue(key, out var note) || !note.LocalTimeOffsetMinutes.HasValue) continue;
            note.LocalTimeOffsetMinutes = null;
            note.LocalTimeUpdatedAt = null;

            if (string.IsNullOrWhiteSpace(note.Text) && !note.BirthdayMonth.HasValue && !HasManualDetails(note))
                _notes.Remove(key);

            changed = true;
        }

        // Returns true without saving when no member held an offset.
        if (!changed) return true;
        if (!TrySaveCurrent()) { RestoreNotes(snapshot); return false; }
        EventReliability.Raise(NotesChanged, "User Notes change subscriber");
        return true;
    }

    // ==========================================================
    // Birthday
    // ==========================================================

    public (int Month, int Day, int? Year)? GetBirthday(string networkHost, string nick)
    {
        nick = CanonicalNick(networkHost, nick);
        // Returns the first member in group order that has both month and day. Members are not
        // compared by stamp here.
        foreach (var alias in GetAliasGroup(networkHost, nick).Append(nick).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (_notes.TryGetValue(Key(networkHost, alias), out var note) &&
                note.BirthdayMonth is int month && note.BirthdayDay is int day)
            {
                return (month, day, note.BirthYear);
            }
        }
        return null;
    }

    public string? GetBirthdayDisplay(string networkHost, string nick)
    {
        var birthday = GetBirthday(networkHost, nick);
        if (!birthday.HasValue) return null;

        var (month, day, year) = birthday.Value;
        // The year 2000 is a leap year, so a stored 29 February still forms a valid date for
        // display when no birth year is known.
        var dateText = new DateTime(year ?? 2000, month, day).ToString("d MMMM");
        if (year is int birthYear)
        {
            var today = DateTime.Today;
            var age = today.Year - birthYear;
            // For a 29 February birthday in a non-leap year, the comparison date becomes 28
            // February. For example, born 29 February 2000 gives age 22 on 27 February 2023 and
            // age 23 on 28 February 2023.
            if (today < new DateTime(today.Year, month, Math.Min(day, DateTime.DaysInMonth(today.Year, month))))
                age--;

            dateText += $" {birthYear}";
            // A birth year after the current year gives a negative age, so the age is left out and
            // only the year is shown.
            if (age >= 0) dateText += $" (age {age})";
        }

        return dateText;
    }

    public bool SetBirthday(string networkHost, string nick, int month, int day, int? year)
    {
        nick = CanonicalNick(networkHost, nick);
        // Throws for impossible dates such as 31 April, or 29 February paired with a non-leap
        // year. This happens before the snapshot, so nothing has changed yet.
        _ = new DateTime(year ?? 2000, month, day); // validate exact date, including leap years
        // A date that is valid but out of range, such as year 1800, throws here instead of
        // returning false.
        if (year is < 1900 or > 2100) throw new ArgumentOutOfRangeException(nameof(year));

        var snapshot = SnapshotNotes();
        var stamp = DateTimeOffset.Now;
        // Writes the same birthday and stamp to every group member, creating entries where none
        // existed.
        foreach (var alias in GetAliasGroup(networkHost, nick).Append(nick).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            var key = Key(networkHost, alias);
            _notes.TryGetValue(key, out var note);
            note ??= new UserNote { NetworkHost = networkHost, Nick = alias };
            note.BirthdayMonth = month;
            note.BirthdayDay = day;
            note.BirthYear = year;
            note.BirthdayUpdatedAt = stamp;
            _notes[key] = note;
        }

        if (!TrySaveCurrent()) { RestoreNotes(snapshot); return false; }
        EventReliability.Raise(NotesChanged, "User Notes change subscriber");
        return true;
    }

    public bool ClearBirthday(string networkHost, string nick)
    {
        var snapshot = SnapshotNotes();
        nick = CanonicalNick(networkHost, nick);
        var changed = false;
        foreach (var alias in GetAliasGroup(networkHost, nick).Append(nick).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            var key = Key(networkHost, alias);
            // Members with no birthday are skipped. Entries left with nothing else to hold are
            // removed.
            if (!_notes.TryGetValue(key, out var note) || !note.BirthdayMonth.HasValue) continue;
            note.BirthdayMonth = null;
            note.BirthdayDay = null;
            note.BirthYear = null;
            note.BirthdayUpdatedAt = null;

            if (string.IsNullOrWhiteSpace(note.Text) && !note.LocalTimeOffsetMinutes.HasValue && !HasManualDetails(note))
                _notes.Remove(key);

            changed = true;
        }

        // Returns true without saving when no member held a birthday.
        if (!changed) return true;
        if (!TrySaveCurrent()) { RestoreNotes(snapshot); return false; }
        EventReliability.Raise(NotesChanged, "User Notes change subscriber");
        return true;
    }

    /// <summary>
    /// Discards the success flag, so a failed clear is visible only in the error log.
    /// </summary>
    public void ClearAll() => TryClearAll();

    public bool TryClearAll()
    {
        try
        {
            // The file is emptied first, and memory is cleared only if that write succeeded. On
            // failure every entry, index and group stays as it was.
            JsonFileSafety.WriteAllTextAtomic(_path, "[]");
            _notes.Clear();
            _localTimeAliasGroups.Clear();
            _manualAliasCanonical.Clear();
            // Once the notes are cleared, a pending recovery path is dropped so it is not offered
            // afterwards.
            LoadFailedBackupPath = null;
            EventReliability.Raise(NotesChanged, "User Notes change subscriber");
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("User notes clear", ex);
            return false;
        }
    }

    private void Load()
    {
        // A missing file leaves the service empty and sets no recovery path.
        if (!File.Exists(_path)) return;
        try
        {
            var size = new FileInfo(_path).Length;
            // The length check comes before the read, so an oversized file is never loaded into
            // memory. It goes to the recovery path in the catch block below.
            if (size > MaxNotesFileBytes)
                throw new InvalidDataException($"usernotes.json exceeded the {16} MB safety limit.");

            var json = JsonFileSafety.ReadAllTextWithRetryBounded(_path, MaxNotesFileBytes);
            var notes = JsonSerializer.Deserialize<List<UserNote>>(json);
            // A JSON literal null yields no entries and is not treated as a failure.
            if (notes is null) return;
            // Entries beyond MaxNotes are ignored. A later entry with the same network and nick
            // replaces an earlier one.
            foreach (var note in notes.Take(MaxNotes))
                _notes[Key(note.NetworkHost, note.Nick)] = note;
            RebuildManualAliasIndex();
        }
        catch (Exception ex)
        {
            // The return value of PreserveCorruptFile becomes LoadFailedBackupPath, which
            // ConsumeLoadRecoveryBackupPath hands out once.
            LoadFailedBackupPath = JsonFileSafety.PreserveCorruptFile(_path);
            ErrorLogService.Write("User notes load", ex);
        }
    }

    /// <summary>
    /// Discards the success flag that TrySaveCurrent returns.
    /// </summary>
    private void Save() => TrySaveCurrent();
}
