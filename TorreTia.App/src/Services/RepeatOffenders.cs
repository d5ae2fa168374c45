/*
 * Checks whether a joining user matches earlier protection evidence on the same network. Check
 * gathers the nick and any known aliases stored for the user's ident and host, then matches them
 * against evidence case nicks. When an account is given, it also adds cases whose nick appeared in
 * activity history under that account. History and evidence come from a per-network snapshot that
 * is reused for twenty seconds and guarded by one shared lock. A delayed task, a sixteen-network
 * cap and ReleaseNetwork each drop entries, and the result record turns the counts and reasons
 * into a summary line.
 */
using System.Text.Json;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Services
{
    /// <summary>
    /// Result of Check: PreviousCases counts deduplicated matching cases, EnforcedCases counts
    /// those not marked Simulated, and LastCaseAt is the timestamp of the newest match.
    /// </summary>
    public sealed record RepeatOffenderMatch(
        int PreviousCases,
        int EnforcedCases,
        DateTimeOffset? LastCaseAt,
        string Confidence,
        List<string> Reasons,
        List<string> PreviousNicks)
    {
        public bool HasHistory => PreviousCases > 0;
        /// <summary>
        /// Only the first six previous nicks are shown, although Check supplies up to twelve; one
        /// case reads "1 previous protection case" with no plural s.
        /// </summary>
        public string Summary => !HasHistory ? "No matching previous protection cases found." : $"Possible returning user: {PreviousCases} previous protection case{(PreviousCases == 1 ? "" : "s")} ({EnforcedCases} enforced). Confidence: {Confidence}.{(PreviousNicks.Count > 0 ? " Previous nick" + (PreviousNicks.Count == 1 ? "" : "s") + ": " + string.Join(", ", PreviousNicks.Take(6)) + "." : "")}";
    }

    /// <summary>
    /// Read-only Repeat Offender detection. It correlates existing activity history and protection evidence
    /// by nickname, known alias, and services account.
    /// It never bans, mutes, or modifies channel modes.
    /// </summary>
    public static class RepeatOffenderService
    {
        /// <summary>
        /// After a new snapshot is stored, the oldest entries by CreatedAt are evicted until at
        /// most this many networks remain.
        /// </summary>
        private const int SnapshotNetworkLimit = 16;
        private sealed record CorrelationSnapshot(DateTimeOffset CreatedAt, List<ActivityHistoryEntry> History, List<ProtectionEvidenceCase> Evidence);
        private static readonly object SnapshotLock = new();
        private static readonly Dictionary<string, CorrelationSnapshot> Snapshots = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, CancellationTokenSource> SnapshotExpiry = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An older snapshot is pruned on the next read; the timer task waits one extra second
        /// before removing it.
        /// </summary>
        private static readonly TimeSpan SnapshotLifetime = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Confidence is "higher" when any reason came from a known alias or a services account,
        /// otherwise "medium" for three or more matches and "low" for one or two; two same-nick
        /// cases give "low". forceFresh skips the cached snapshot.
        /// </summary>
        public static RepeatOffenderMatch Check(NetworkViewModel network, string nick, string? userHost = null, string? account = null, bool forceFresh = false)
        {
            // Both values come from a "nick!ident@host" string; with no host, the alias lookup is
            // skipped and only the nick and account are used.
            var host = ExtractHost(userHost);
            var ident = ExtractIdent(userHost);
            // The queried nick is always in the set, so evidence under the same nickname matches
            // even without alias data.
            var aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { nick };
            if (!string.IsNullOrWhiteSpace(host))
            {
                var identityKey = NetworkViewModel.AliasTrackerIdentityKey(ident, host);
                if (network.Profile.KnownAliases.TryGetValue(identityKey, out var knownAliases))
                    foreach (var alias in knownAliases.Where(x => !string.IsNullOrWhiteSpace(x))) aliases.Add(alias);
            }
            var snapshot = GetSnapshot(network, forceFresh);
            var accounts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(account))
                accounts.Add(account);
            var evidence = snapshot.Evidence;
            var reasons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The predicate adds a reason as a side effect while ToList runs it once per case,
            // telling the exact nick apart from an alias.
            var matches = evidence.Where(e =>
            {
                if (aliases.Contains(e.Nick))
                {
                    reasons.Add(e.Nick.Equals(nick, StringComparison.OrdinalIgnoreCase) ? "same nickname has previous evidence" : "known alias has previous evidence");
                    return true;
                }
                return false;
            }).ToList();
            if (accounts.Count > 0)
            {
                // Sender nicks seen in history under the account are linked to evidence cases
                // under those nicks; cases already matched by Id are not added twice.
                var accountNicks = snapshot.History
                    .Where(e => !string.IsNullOrWhiteSpace(e.Account) && accounts.Contains(e.Account!))
                    .Select(e => e.Sender)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var accountMatches = evidence.Where(e => accountNicks.Contains(e.Nick) && matches.All(m => m.Id != e.Id)).ToList();
                if (accountMatches.Count > 0)
                    reasons.Add("services account linked to previous evidence");
                matches.AddRange(accountMatches);
            }
            // Duplicates are dropped by Id and the rest sorted newest first, so FirstOrDefault
            // gives LastCaseAt.
            matches = matches.GroupBy(e => e.Id).Select(g => g.First()).OrderByDescending(e => e.Timestamp).ToList();
            // Previous nicks exclude the queried nick, are distinct case-insensitively, and are
            // capped at twelve.
            var names = matches.Select(e => e.Nick).Where(n => !n.Equals(nick, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToList();
            // Reasons are tested by substring, so changing the reason texts above changes the
            // confidence.
            var strong = reasons.Any(r => r.Contains("account", StringComparison.OrdinalIgnoreCase) || r.Contains("known alias", StringComparison.OrdinalIgnoreCase));
            var confidence = matches.Count == 0 ? "none" : strong ? "higher" : matches.Count >= 3 ? "medium" : "low";
            return new(matches.Count, matches.Count(e => !e.Simulated), matches.FirstOrDefault()?.Timestamp, confidence, reasons.ToList(), names);
        }
        /// <summary>
        /// Drops the network's cached snapshot and cancels its expiry timer; the cancel runs
        /// outside the lock, and ObjectDisposedException is ignored because the expiry task
        /// disposes its source when it finishes.
        /// </summary>
        public static void ReleaseNetwork(NetworkViewModel? network)
        {
            if (network is null) return;
            // This key must be built exactly as in GetSnapshot or nothing is removed.
            var key = network.Profile.Name + "\u001F" + network.Profile.Host;
            CancellationTokenSource? expiryCts = null;
            lock (SnapshotLock)
            {
                Snapshots.Remove(key);
                if (SnapshotExpiry.Remove(key, out var pending))
                    expiryCts = pending;
            }
            try
            {
                expiryCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
        /// <summary>
        /// Prunes expired entries, then returns a cached snapshot unless forceFresh is set. Reads
        /// happen outside the lock, so concurrent callers may each read, and the last one stored
        /// wins.
        /// </summary>
        private static CorrelationSnapshot GetSnapshot(NetworkViewModel network, bool forceFresh)
        {
            var key = network.Profile.Name + "\u001F" + network.Profile.Host;
            var now = DateTimeOffset.Now;
            lock (SnapshotLock)
            {
                // Keys are copied with ToList first because the dictionary cannot be changed while
                // it is enumerated.
                foreach (var expired in Snapshots.Where(x => now - x.Value.CreatedAt > SnapshotLifetime).Select(x => x.Key).ToList())
                {
                    Snapshots.Remove(expired);
                    if (SnapshotExpiry.Remove(expired, out var expiry))
                    {
                        try
                        {
                            expiry.Cancel();
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                    }
                }
                if (!forceFresh && Snapshots.TryGetValue(key, out var cached))
                    return cached;
            }
            var history = ActivityHistoryService.ReadAllForNetwork(network.Profile.Name, network.Profile.Host);
            var liveNetworkName = network.Client.NetworkName;
            // Evidence must share the profile host and match either the profile name or the live
            // name reported by the client.
            var evidence = ProtectionEvidenceService.ReadMatching(e =>
                e.NetworkHost.Equals(network.Profile.Host, StringComparison.OrdinalIgnoreCase) &&
                (e.NetworkName.Equals(network.Profile.Name, StringComparison.OrdinalIgnoreCase) ||
                 (!string.IsNullOrWhiteSpace(liveNetworkName) && e.NetworkName.Equals(liveNetworkName, StringComparison.OrdinalIgnoreCase))), 5000);
            // This is a deliberately small recent slice of the existing evidence log, not a second permanent knowledge
            // subsystem. Caching one snapshot per network lets overlapping joins share a single read.
            var snapshot = new CorrelationSnapshot(now, history, evidence);
            lock (SnapshotLock)
            {
                Snapshots[key] = snapshot;
                if (Snapshots.Count > SnapshotNetworkLimit)
                {
                    // With 17 entries, one oldest entry is removed along with its expiry timer.
                    foreach (var oldest in Snapshots.OrderBy(x => x.Value.CreatedAt).Take(Snapshots.Count - SnapshotNetworkLimit).Select(x => x.Key).ToList())
                    {
                        Snapshots.Remove(oldest);
                        if (SnapshotExpiry.Remove(oldest, out var expiry))
                        {
                            try
                            {
                                expiry.Cancel();
                            }
                            catch (ObjectDisposedException)
                            {
                            }
                        }
                    }
                }
            }
            // When a snapshot is replaced, the previous timer is cancelled outside the lock so its
            // task ends early. That task's cleanup leaves the new source alone because it checks
            // reference equality.
            CancellationTokenSource? previousExpiry = null;
            var newExpiry = new CancellationTokenSource();
            lock (SnapshotLock)
            {
                if (SnapshotExpiry.TryGetValue(key, out var existing))
                {
                    SnapshotExpiry[key] = newExpiry;
                    previousExpiry = existing;
                }
                else
                {
                    SnapshotExpiry.Add(key, newExpiry);
                }
            }
            try
            {
                previousExpiry?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            // The expiry task is not awaited here; it is handed to TaskReliability.Observe with a
            // label.
            TaskReliability.Observe(ExpireSnapshotAsync(key, snapshot.CreatedAt, newExpiry), "Repeat Offender snapshot expiry");
            return snapshot;
        }
        /// <summary>
        /// Waits the lifetime plus one second, then removes the snapshot only if its CreatedAt
        /// still matches, so a newer snapshot under the same key survives. Cancellation is
        /// swallowed only when its own source requested it. The finally block removes its own
        /// source entry and disposes it.
        /// </summary>
        private static async Task ExpireSnapshotAsync(string key, DateTimeOffset createdAt, CancellationTokenSource expiryCts)
        {
            try
            {
                await Task.Delay(SnapshotLifetime + TimeSpan.FromSeconds(1), expiryCts.Token).ConfigureAwait(false);
                lock (SnapshotLock)
                {
                    if (Snapshots.TryGetValue(key, out var snapshot) && snapshot.CreatedAt == createdAt)
                        Snapshots.Remove(key);
                }
            }
            catch (OperationCanceledException) when (expiryCts.IsCancellationRequested)
            {
            }
            finally
            {
                lock (SnapshotLock)
                {
                    if (SnapshotExpiry.TryGetValue(key, out var current) && ReferenceEquals(current, expiryCts))
                        SnapshotExpiry.Remove(key);
                }
                expiryCts.Dispose();
            }
        }

        /// <summary>
        /// Drops any "nick!" prefix, takes the text before the last '@' and strips a leading '~':
        /// "bob!~u@h" gives "u". No '@', or '@' at the start, gives "".
        /// </summary>
        private static string ExtractIdent(string? userHost)
        {
            if (string.IsNullOrWhiteSpace(userHost)) return "";
            var value = userHost.Trim();
            var bang = value.IndexOf('!'); if (bang >= 0) value = value[(bang + 1)..];
            var at = value.LastIndexOf('@');
            return at > 0 ? value[..at].TrimStart('~') : "";
        }
        /// <summary>
        /// Returns the text after the last '@', or the whole remainder when there is none:
        /// "bob!~u@h" gives "h", and "h" alone gives "h".
        /// </summary>
        private static string ExtractHost(string? userHost)
        {
            if (string.IsNullOrWhiteSpace(userHost)) return "";
            var value = userHost.Trim();
            var bang = value.IndexOf('!'); if (bang >= 0) value = value[(bang + 1)..];
            var at = value.LastIndexOf('@');
            return at < 0 ? value : value[(at + 1)..];
        }
    }
}
