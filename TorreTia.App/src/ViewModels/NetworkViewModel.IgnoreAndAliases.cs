/*
 * Decides which nicks are ignored, keeps per-host alias history, and handles several smaller chat
 * features: redacting raw lines before they are shown, routing one-off ban/exception list replies,
 * remembering closed private chats and auto-hiding game bots. Every ignore check searches the
 * profile's own list first and then the global list in AppSettings. Alias history lives in
 * Profile.KnownAliases, keyed by AliasTrackerIdentityKey; RecordAlias writes to it,
 * ScanAliasesForHost reads it, and the cleanup methods rewrite it. A manual list query runs in a
 * fixed order: RegisterManualChannelListRequest, then OnManualChannelListEntry for each entry,
 * then OnManualChannelListEnd. These three calls share _manualChannelLists and are checked against
 * the live-session generation.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;
using TorreTia.Core;
using TorreTia.App.Services;
using TorreTia.PluginApi;

namespace TorreTia.App.ViewModels;

public sealed partial class NetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Redacts the payload of an IRC raw line so passwords, SASL payloads,
    /// and service-identification messages never land in the debug browser or
    /// log files. The wire itself is unaffected; this only alters what gets
    /// surfaced to humans and on-disk diagnostics.
    /// </summary>
    private static string RedactRawDebugLine(string line)
    {
        // Leading whitespace is trimmed first so the checks for '@' and ':' see the real first
        // character.
        ReadOnlySpan<char> source = line.AsSpan().TrimStart();
        // IRCv3 message tags run up to the first space and are skipped. If there is no space, the
        // tag text is left in place.
        if (source.StartsWith("@", StringComparison.Ordinal))
        {
            int tagEnd = source.IndexOf(' ');
            if (tagEnd >= 0) source = source[(tagEnd + 1)..].TrimStart();
        }

        // Skips the ":nick!user@host" source prefix in the same way, so the first word becomes the
        // command.
        if (source.StartsWith(":", StringComparison.Ordinal))
        {
            int prefixEnd = source.IndexOf(' ');
            if (prefixEnd >= 0) source = source[(prefixEnd + 1)..].TrimStart();
        }

        // Splits into at most four pieces, with the last piece holding the rest of the line. For
        // example, "PRIVMSG NickServ :IDENTIFY pw" gives ["PRIVMSG", "NickServ", ":IDENTIFY",
        // "pw"].
        string[] first = source.ToString().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        // A blank line, or one made only of tags and prefix, returns an empty string rather than
        // the input.
        if (first.Length == 0) return "";
        string command = first[0];

        // For these commands every parameter is dropped, and only the upper-cased command
        // survives.
        if (command.Equals("PASS", StringComparison.OrdinalIgnoreCase) ||
            command.Equals("AUTHENTICATE", StringComparison.OrdinalIgnoreCase) ||
            command.Equals("OPER", StringComparison.OrdinalIgnoreCase))
        {
            return command.ToUpperInvariant() + " [REDACTED]";
        }

        // Needs at least three pieces, so a message body exists. The target loses leading '@'/'+'
        // status characters and anything after '@', so "NickServ@services" is compared as
        // "NickServ".
        if ((command.Equals("PRIVMSG", StringComparison.OrdinalIgnoreCase) ||
             command.Equals("NOTICE", StringComparison.OrdinalIgnoreCase)) &&
            first.Length >= 3 &&
            first[1].TrimStart('@', '+').Split('@')[0] is { Length: > 0 } target &&
            (target.Equals("NickServ", StringComparison.OrdinalIgnoreCase) ||
             target.Equals("NS", StringComparison.OrdinalIgnoreCase) ||
             target.Equals("ChanServ", StringComparison.OrdinalIgnoreCase) ||
             target.Equals("CS", StringComparison.OrdinalIgnoreCase) ||
             target.Equals("OperServ", StringComparison.OrdinalIgnoreCase) ||
             target.Equals("OS", StringComparison.OrdinalIgnoreCase) ||
             target.Equals("*status", StringComparison.OrdinalIgnoreCase)))
        {
            // The target is kept as written after stripping, while the whole message body is
            // replaced.
            return command.ToUpperInvariant() + " " + target + " :[REDACTED service message]";
        }

        // Any other line is returned unchanged, including its tags, prefix and original spacing.
        return line;
    }

    /// <summary>
    /// Pattern semantics come entirely from MatchesWildcardPattern. An empty pattern list never
    /// matches.
    /// </summary>
    private static bool MatchesIgnorePattern(IEnumerable<string> patterns, string nick) =>
        patterns.Any(pattern => MatchesWildcardPattern(pattern, nick));

    /// <summary>
    /// Returns the first matching pattern in list order, or null when nothing matches.
    /// </summary>
    private static string? FindMatchingIgnorePattern(IEnumerable<string> patterns, string nick) =>
        patterns.FirstOrDefault(pattern => MatchesWildcardPattern(pattern, nick));

    /// <summary>
    /// The profile's list is checked before the global one, and the check stops at the first match.
    /// </summary>
    private bool MatchesPrivateIgnore(string nick) =>
        MatchesIgnorePattern(Profile.IgnoredNicks, nick) ||
        MatchesIgnorePattern(AppSettings.Instance.GlobalIgnoredNicks, nick);

    private bool MatchesFullIgnore(string nick) =>
        MatchesIgnorePattern(Profile.FullyIgnoredNicks, nick) ||
        MatchesIgnorePattern(AppSettings.Instance.GlobalFullyIgnoredNicks, nick);

    /// <summary>
    /// When both lists match, the profile's pattern is reported, because of the ?? order.
    /// </summary>
    private string? FindPrivateIgnorePattern(string nick) =>
        FindMatchingIgnorePattern(Profile.IgnoredNicks, nick) ??
        FindMatchingIgnorePattern(AppSettings.Instance.GlobalIgnoredNicks, nick);

    private string? FindFullIgnorePattern(string nick) =>
        FindMatchingIgnorePattern(Profile.FullyIgnoredNicks, nick) ??
        FindMatchingIgnorePattern(AppSettings.Instance.GlobalFullyIgnoredNicks, nick);

    /// <summary>
    /// Needs the display setting to be on and a non-blank nick; either kind of ignore then hides
    /// the event.
    /// </summary>
    private bool ShouldHideIgnoredChannelEvent(string nick) =>
        AppSettings.Instance.HideIgnoredUserChannelEvents &&
        !string.IsNullOrWhiteSpace(nick) &&
        (MatchesFullIgnore(nick) || MatchesPrivateIgnore(nick));
    /// <summary>
    /// The unsuffixed methods combine both lists, "Locally" reads only the profile's list, and
    /// "Globally" reads only the AppSettings list.
    /// </summary>
    public bool IsIgnoringPrivates(string nick) => MatchesPrivateIgnore(nick);

    public bool IsIgnoringPrivatesLocally(string nick) => MatchesIgnorePattern(Profile.IgnoredNicks, nick);

    public bool IsIgnoringPrivatesGlobally(string nick) => MatchesIgnorePattern(AppSettings.Instance.GlobalIgnoredNicks, nick);

    public void IgnoreHostForAliasTracker(string host) => UseIdentForAliasTrackerHost(host);
    /// <summary>
    /// A channel with no stored level yields the string "None" rather than null.
    /// </summary>
    public string? GetMyAccessLevel(string channel) => Profile.ChannelAccessLevels.TryGetValue(channel, out var lvl) ? lvl : "None";
    public bool IsIgnoringEverything(string nick) => MatchesFullIgnore(nick);

    public bool IsIgnoringEverythingLocally(string nick) => MatchesIgnorePattern(Profile.FullyIgnoredNicks, nick);

    public bool IsIgnoringEverythingGlobally(string nick) => MatchesIgnorePattern(AppSettings.Instance.GlobalFullyIgnoredNicks, nick);

    /// <summary>
    /// The boolean passed to GetIgnoreReason selects the list: false for private-message ignores,
    /// true for full ignores.
    /// </summary>
    public string? GetPrivateIgnoreReasonForEntry(string nickOrPattern) => GetIgnoreReason(nickOrPattern, false);
    public string? GetFullIgnoreReasonForEntry(string nickOrPattern) => GetIgnoreReason(nickOrPattern, true);
    public string? GetMatchingPrivateIgnorePattern(string nick) => FindPrivateIgnorePattern(nick);
    public string? GetMatchingFullIgnorePattern(string nick) => FindFullIgnorePattern(nick);
    public string? GetMatchingPrivateIgnorePatternLocally(string nick) => FindMatchingIgnorePattern(Profile.IgnoredNicks, nick);
    public string? GetMatchingFullIgnorePatternLocally(string nick) => FindMatchingIgnorePattern(Profile.FullyIgnoredNicks, nick);
    public string? GetMatchingPrivateIgnorePatternGlobally(string nick) => FindMatchingIgnorePattern(AppSettings.Instance.GlobalIgnoredNicks, nick);
    public string? GetMatchingFullIgnorePatternGlobally(string nick) => FindMatchingIgnorePattern(AppSettings.Instance.GlobalFullyIgnoredNicks, nick);

    /// <summary>Returns true if the text starts with one of the configured command
    /// prefixes that channel protection ignores.</summary>
    private static bool IsIgnoredCommandPrefix(string text) =>
        AppSettings.Instance.ChannelProtectionIgnoredCommandPrefixes
            .Any(p => p.Length > 0 && text.StartsWith(p, StringComparison.Ordinal));

    /// <summary>
    /// Builds the key from the folded nick, a '|', and the trimmed, upper-cased command. For
    /// example, "Bob" with " version" gives FoldIrcIdentifier("Bob") + "|VERSION"; a null command
    /// gives an empty command part.
    /// </summary>
    private string BuildCtcpRequestKey(string nick, string command) =>
        Client.FoldIrcIdentifier(nick) + "|" + (command ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>True when this nick is being watched for online-arrival notifications.</summary>
    public bool IsWatchingForOnline(string nick) => _watchedNicks.Contains(nick);

    /// <summary>
    /// Unlike IsWatchingForOnline, these compare with OrdinalIgnoreCase against the stored lists
    /// directly.
    /// </summary>
    public bool IsWatchingForOnlineLocally(string nick) =>
        Profile.NotifyOnlineNicks.Contains(nick, StringComparer.OrdinalIgnoreCase);

    public bool IsWatchingForOnlineGlobally(string nick) =>
        AppSettings.Instance.GlobalNotifyOnlineNicks.Contains(nick, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Copies the set into an array, so callers can iterate while _watchedNicks keeps changing.
    /// </summary>
    public IReadOnlyCollection<string> GetWatchedNicksSnapshot() => _watchedNicks.ToArray();


    public event Action<WhoisInfo>? WhoisInfoUpdated;
    public event Action<BadChannelScanProgress>? BadChannelScanProgressChanged;

    bool IsLikelyZncSession()
    {
        return Client.IsZncSession;
    }


    /// <summary>Query a channel's modes without rendering the result, bound to the
    /// current live session.</summary>
    public void RequestModesSilently(string channel) {
        // Captures the current generation so the query belongs to the session that is live right
        // now.
        RequestModesSilently(channel, CaptureLiveSessionGeneration());
    }

    /// <summary>Stable identity for alias history on a host. IRCCloud users are keyed
    /// by ident across the shared gateway suffix; built-in or configured shared hosts
    /// are keyed by ident plus host; all other hosts are keyed by host alone.</summary>
    public static string AliasTrackerIdentityKey(string? user, string host)
    {
        host = host.Trim();
        if (host.EndsWith(".irccloud.com", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(user)) return NormalizeAliasIdent(user) + "@*.irccloud.com";
        if (UsesIdentForAliasHost(host) && !string.IsNullOrWhiteSpace(user)) return NormalizeAliasIdent(user) + "@" + host.ToLowerInvariant();
        return host;
    }

    /// <summary>
    /// Removes every leading '~', so "~~Bob" and "bob" both become "bob".
    /// </summary>
    private static string NormalizeAliasIdent(string user) => user.Trim().TrimStart('~').ToLowerInvariant();

    /// <summary>
    /// Only exact, case-insensitive matches on these three names count; subdomains do not.
    /// </summary>
    internal static bool IsBuiltInSharedAliasHost(string host)
    {
        host = host.Trim();
        return host.Equals("dalnet", StringComparison.OrdinalIgnoreCase) ||
               host.Equals("staff.dal.net", StringComparison.OrdinalIgnoreCase) ||
               host.Equals("staff.dalnet", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The configured AliasTrackerIgnoredHosts entries are treated as wildcard patterns, using the
    /// same matcher as ignore lists.
    /// </summary>
    private static bool UsesIdentForAliasHost(string host) =>
        IsBuiltInSharedAliasHost(host) ||
        MatchesIgnorePattern(AppSettings.Instance.AliasTrackerIgnoredHosts, host);

    /// <summary>
    /// True only for "Guest" followed by one or more digits and nothing else: "Guest4821"
    /// qualifies, but "Guest" and "Guest12a" do not.
    /// </summary>
    private static bool IsTransientGuestAlias(string nick)
    {
        if (string.IsNullOrWhiteSpace(nick)) return false;
        nick = nick.Trim();
        if (nick.Length <= 5 || !nick.StartsWith("Guest", StringComparison.OrdinalIgnoreCase)) return false;
        for (int i = 5; i < nick.Length; i++) if (!char.IsDigit(nick[i])) return false;
        return true;
    }

    private static string BuildNickFloodIdentityKey(string? user, string host)
    {
        string normalizedUser = string.IsNullOrWhiteSpace(user) ? "*" : NormalizeAliasIdent(user);
        return normalizedUser + "@" + host.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Loops over a copy of the keys because buckets are removed during the loop. Returns true if
    /// any guest nick or empty bucket was dropped.
    /// </summary>
    private static bool CleanupTransientGuestAliases(ServerProfile profile)
    {
        bool removed = false;
        foreach (var key in profile.KnownAliases.Keys.ToList())
        {
            var aliases = profile.KnownAliases[key];
            if (aliases.RemoveAll(IsTransientGuestAlias) > 0) removed = true;
            if (aliases.Count == 0)
            {
                profile.KnownAliases.Remove(key);
                removed = true;
            }
        }
        return removed;
    }

    /// <summary>
    /// Buckets keyed by a bare host (no '@') whose host now needs ident-based keys are deleted
    /// outright, together with their aliases; nothing is migrated.
    /// </summary>
    private static bool CleanupSharedAliasHostBuckets(ServerProfile profile)
    {
        if (profile.KnownAliases.Count == 0) return false;

        var legacySharedBuckets = profile.KnownAliases.Keys
            .Where(key => key.IndexOf('@') < 0 && UsesIdentForAliasHost(key.Trim()))
            .ToList();
        foreach (var key in legacySharedBuckets) profile.KnownAliases.Remove(key);
        return legacySharedBuckets.Count > 0;
    }

    /// <summary>
    /// Returns how many buckets were removed. A save is requested only when at least one went.
    /// </summary>
    public int CleanupConfiguredSharedAliasHosts()
    {
        int before = Profile.KnownAliases.Count;
        if (!CleanupSharedAliasHostBuckets(Profile)) return 0;

        NotificationCenter.RequestSave();
        return before - Profile.KnownAliases.Count;
    }

    /// <summary>
    /// Accepts the normalized "ident@*.irccloud.com" form, a raw "ident@host" key, or a bare host.
    /// With more than one '@', the part after the last one is treated as the host.
    /// </summary>
    public static bool IsIrcCloudAliasKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        key = key.Trim();
        if (key.EndsWith("@*.irccloud.com", StringComparison.OrdinalIgnoreCase)) return true;
        int atIndex = key.LastIndexOf('@');
        string host = atIndex >= 0 ? key[(atIndex + 1)..] : key;
        return host.EndsWith(".irccloud.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Moves are collected first and applied afterwards, because the dictionary cannot change while
    /// it is being enumerated. Keys with no ident before the '@', non-IRCCloud hosts, and keys
    /// already ending in "@*.irccloud.com" are skipped.
    /// </summary>
    private static bool NormalizeStoredAliasKeys(ServerProfile profile)
    {
        var moves = new List<(string OldKey, string NewKey, List<string> Aliases)>();
        foreach (var pair in profile.KnownAliases.ToList())
        {
            string key = pair.Key.Trim();
            int atIndex = key.LastIndexOf('@');
            if (atIndex <= 0) continue;
            string ident = key[..atIndex];
            string host = key[(atIndex + 1)..];
            if (!host.EndsWith(".irccloud.com", StringComparison.OrdinalIgnoreCase) ||
                host == "*.irccloud.com") continue;
            moves.Add((pair.Key, AliasTrackerIdentityKey(ident, host), pair.Value));
        }

        bool changed = false;
        foreach (var move in moves)
        {
            // Merging only adds nicks the destination lacks (case-insensitive).
            // AliasTrackerMaxPerHost is not enforced at this point.
            if (!profile.KnownAliases.TryGetValue(move.NewKey, out var destination))
            {
                destination = [];
                profile.KnownAliases[move.NewKey] = destination;
            }
            foreach (var alias in move.Aliases)
                if (!destination.Contains(alias, StringComparer.OrdinalIgnoreCase)) destination.Add(alias);
            // The result is true only when an old key was actually removed; merging alone does not
            // set it.
            if (!move.OldKey.Equals(move.NewKey, StringComparison.Ordinal))
                changed |= profile.KnownAliases.Remove(move.OldKey);
        }
        return changed;
    }

    /// <summary>
    /// A caller may pass the bucket in as known to skip the lookup. The
    /// MaxAutomaticAliasIdentityBuckets cap is applied only when a new bucket would be created, and
    /// in that case the nick is dropped silently.
    /// </summary>
    private void RecordAlias(string identityKey, string nick, List<string>? known = null)
    {
        if (IsTransientGuestAlias(nick)) return;
        if (known is null && !Profile.KnownAliases.TryGetValue(identityKey, out known))
        {
            if (Profile.KnownAliases.Count >= MaxAutomaticAliasIdentityBuckets) return;
            known = [];
            Profile.KnownAliases[identityKey] = known;
        }

        // Idempotent - keep one entry per nick (case-insensitive)
        if (known.Contains(nick, StringComparer.OrdinalIgnoreCase)) return;

        // New nicks go at the end, so each list runs from oldest to newest.
        known.Add(nick);

        int maxStored = AppSettings.Instance.AliasTrackerMaxPerHost;
        // The oldest entries are trimmed first. For example, with a limit of 3, [a,b,c] plus d
        // becomes [b,c,d]; a limit of 0 or less empties the list.
        while (known.Count > maxStored)
            known.RemoveAt(0);

        // Refresh the local-time user rollup whenever a new alias is learned.
        UserNotesService.Instance.RegisterLocalTimeAliasGroup(Profile.Host, known);

        // Push to disk so the next connection picks this up even if TorreTia crashes
        NotificationCenter.RequestSave();
    }

    /// <summary>Posts the known aliases for a nick's host into the given buffer.</summary>
    public void ScanAliasesForHost(string host, string nick, BufferViewModel buf, string? user = null)
    {
        // Uses the same key function as RecordAlias, so the lookup reaches the bucket that was
        // written.
        string identityKey = AliasTrackerIdentityKey(user, host);
        List<string> others;

        if (Profile.KnownAliases.TryGetValue(identityKey, out var known))
        {
            // Exclude the nick being scanned, from the list
            others = known
                .Where(n => !IsTransientGuestAlias(n) && !string.Equals(n, nick, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        else
        {
            others = [];
        }

        string text = others.Count > 0
            ? BuildAliasSummary(others)
            : $"\u001D↳ No other aliases known for {nick}'s host.\u001D";

        buf.AddLine(MessageKind.UserCommand, "", text, identityKey: identityKey);
    }



    /// <summary>
    /// Shows only the last five aliases, which are the newest under RecordAlias's ordering. For
    /// example, 8 aliases show five plus "and 3 other nicks", and 6 aliases give "1 other nick".
    /// </summary>
    private static string BuildAliasSummary(IReadOnlyList<string> aliases)
    {
        var shown = aliases.Count > 5
            ? (IReadOnlyList<string>)aliases.Skip(aliases.Count - 5).ToList()
            : aliases;
        int remaining = aliases.Count - shown.Count;
        string suffix = remaining <= 0
            ? string.Empty
            : $" — and {remaining} other nick{(remaining == 1 ? "" : "s")} (Click for Alias Manager to see all)";
        return "\u001D↳ Also known as: " + string.Join(", ", shown) + suffix + "\u001D";
    }


    /// <summary>Applies a user-reviewed action for historical bad-channel evidence.
    /// This deliberately does not start scanning and verifies current channel state
    /// immediately before acting, so stale or promotional search text never becomes a
    /// privileged command from the dialog.</summary>
    public async Task<bool> ApplyReviewedBadChannelActionAsync(
        string channel,
        string nick,
        string? verifiedHost,
        string action)
    {
        // A nick containing a space, CR, LF or NUL is rejected, so it cannot break the IRC command
        // it is sent in. Nicks in _knownOperNicks are never acted on.
        if (string.IsNullOrWhiteSpace(channel) || string.IsNullOrWhiteSpace(nick) ||
            nick.IndexOfAny([' ', '\r', '\n', '\0']) >= 0 || _knownOperNicks.Contains(nick)) return false;
        // The channel must be an open channel buffer, compared with the server's IRC case rules.
        var target = Buffers.FirstOrDefault(b => b.Kind == BufferKind.Channel &&
            Client.IrcEquals(b.Name, channel));
        if (target is null || !IsLiveChannelContext(channel, target, nick)) return false;

        // The generation is read once and passed to every send, tying the action to the session
        // that was live at this check.
        long generation = CurrentLiveSessionGeneration;
        // Action names are matched exactly and case-sensitively; an unknown action returns false.
        if (action is "Warn")
            return await TryRunLiveSessionSendAsync(generation, () => Client.PrivmsgAsync(nick,
                $"Warning: your channel membership violates the rules for {channel}. Please leave the prohibited channel(s)."));
        if (action is "Kick")
            return await TryModerationKickAsync(channel, nick, "Bad channel membership", target, generation);
        // BanKick also needs a host free of spaces, line breaks, NUL and the mask characters * ?
        // !, so the "*!*@host" mask matches only that literal host.
        if (action != "BanKick" || string.IsNullOrWhiteSpace(verifiedHost) ||
            verifiedHost.IndexOfAny([' ', '\r', '\n', '\0', '*', '?', '!']) >= 0) return false;
        var prof = GetProtectionProfile(channel);
        return await ExecuteProtectionBanKickAsync(channel, "*!*@" + verifiedHost,
            [nick], "Bad channel membership",
            prof.Options.KickCounterEnabled, target, generation);
    }

    private string ManualChannelListKey(string channel, string listType) =>
        Client.FoldIrcIdentifier(channel) + "\u001F" + listType;

    /// <summary>Marks the next live-list response for a context-menu query so it is
    /// shown once in the active buffer instead of polluting a server or channel log.</summary>
    internal void RegisterManualChannelListRequest(string channel, string listType, BufferViewModel destination)
    {
        // Nothing is registered unless the session captured here is still the live one.
        long generation = CaptureLiveSessionGeneration();
        if (!IsLiveSessionCurrent(generation)) return;
        // The stored Started value is an expiry time set 30 seconds ahead. Entries past it, or
        // from another generation, are pruned here.
        foreach (string stale in _manualChannelLists.Where(x =>
                     x.Value.Started < DateTimeOffset.UtcNow || x.Value.Generation != generation)
                 .Select(x => x.Key).ToArray())
            _manualChannelLists.Remove(stale);
        // When the map reaches PendingMessagesPerWhoisNickLimit entries, every pending request is
        // dropped before the new one is added.
        if (_manualChannelLists.Count >= PendingMessagesPerWhoisNickLimit) _manualChannelLists.Clear();
        // A repeat request for the same channel and list type replaces the earlier one and resets
        // its count to zero.
        _manualChannelLists[ManualChannelListKey(channel, listType)] =
            (destination, 0, generation, DateTimeOffset.UtcNow.AddSeconds(30));
    }

    private void OnManualChannelListEntry(string channel, string listType, string mask, string? setBy, DateTimeOffset? setAt, long generation)
    {
        // The body runs on the dispatcher, and only while the reply's generation is still live.
        DispatchIfLiveSession(generation, () =>
        {
        string key = ManualChannelListKey(channel, listType);
        // Replies with no matching request, from another generation, or past the expiry are
        // ignored here.
        if (!_manualChannelLists.TryGetValue(key, out var state) || state.Generation != generation ||
            state.Started < DateTimeOffset.UtcNow) return;
        // The header line is written only before the first entry.
        if (state.Count == 0)
            ResolveOwnedResultBuffer(state.Destination).AddLine(MessageKind.System, "", $"*** {ManualChannelListTitle(listType)} for {channel}:");
        // The setter is appended only when known, and the local timestamp only alongside a setter.
        string details = string.IsNullOrWhiteSpace(setBy) ? "" : $" (set by {setBy}{(setAt is { } at ? $", {at.ToLocalTime():yyyy-MM-dd HH:mm:ss}" : "")})";
        ResolveOwnedResultBuffer(state.Destination).AddLine(MessageKind.System, "", "  " + mask + details);
        // The tuple is replaced with the count raised by one; the expiry is kept, not extended.
        _manualChannelLists[key] = (state.Destination, state.Count + 1, generation, state.Started);
        }, System.Windows.Threading.DispatcherPriority.Normal);
    }

    private void OnManualChannelListEnd(string channel, string listType, long generation)
    {
        DispatchIfLiveSession(generation, () =>
        {
        string key = ManualChannelListKey(channel, listType);
        // Removing the key makes each request one-shot, so a later reply of the same list type no
        // longer reaches this buffer.
        if (!_manualChannelLists.Remove(key, out var state) || state.Generation != generation ||
            state.Started < DateTimeOffset.UtcNow) return;
        // Example: 0 gives "no entries", 1 gives "1 entry", and 3 gives "3 entries". An empty list
        // gets only this end line, with no header.
        string countText = state.Count == 0 ? "no entries" : $"{state.Count} entr{(state.Count == 1 ? "y" : "ies")}";
        ResolveOwnedResultBuffer(state.Destination).AddLine(MessageKind.System, "", $"*** End of {ManualChannelListTitle(listType).ToLowerInvariant()} for {channel} ({countText}).");
        }, System.Windows.Threading.DispatcherPriority.Normal);
    }

    /// <summary>
    /// Any list type not listed here gets the generic "Channel list" title.
    /// </summary>
    private static string ManualChannelListTitle(string type) => type switch
    {
        "ban" => "Ban list",
        "except" => "Ban exception list",
        "invex" => "Invite exception list",
        _ => "Channel list"
    };

    private string ClosedPmKey(string nick)
    {
        // The key combines the lower-cased profile name, the lower-cased network key and the
        // folded nick, so the same nick on another profile or network stays separate.
        return $"{Profile.Name.Trim().ToLowerInvariant()}|{UserNotesService.NetworkKey(Profile).ToLowerInvariant()}|{Client.FoldIrcIdentifier(nick)}";
    }
    /// <summary>
    /// A null list counts as not closed.
    /// </summary>
    private bool WasPmExplicitlyClosed(string nick) => AppSettings.Instance.ExplicitlyClosedPrivateMessages?.Contains(ClosedPmKey(nick), StringComparer.OrdinalIgnoreCase) == true;
    private void RememberClosedPm(string nick)
    {
        // Creates the list the first time a chat is closed.
        var settings = AppSettings.Instance; settings.ExplicitlyClosedPrivateMessages ??= []; string key = ClosedPmKey(nick);
        if (settings.ExplicitlyClosedPrivateMessages.Contains(key, StringComparer.OrdinalIgnoreCase)) return;
        settings.ExplicitlyClosedPrivateMessages.Add(key);
        // Keeps at most 1000 keys and drops the oldest from the front.
        if (settings.ExplicitlyClosedPrivateMessages.Count > 1000)
            settings.ExplicitlyClosedPrivateMessages.RemoveRange(0, settings.ExplicitlyClosedPrivateMessages.Count - 1000);
        settings.TrySave();
    }
    /// <summary>
    /// Removes every case-insensitive copy of the key, and saves only if something was removed.
    /// </summary>
    private void ForgetClosedPm(string nick) { var settings = AppSettings.Instance; if (settings.ExplicitlyClosedPrivateMessages is { } list && list.RemoveAll(x => string.Equals(x, ClosedPmKey(nick), StringComparison.OrdinalIgnoreCase)) > 0) settings.TrySave(); }
    /// <summary>
    /// A default timestamp is replaced by the current local time.
    /// </summary>
    private void PersistClosedPmMessage(string partnerKey, string sender, string text, DateTimeOffset timestamp) =>
        LoggingService.Log(Profile.Name, partnerKey, sender, text, timestamp == default ? DateTime.Now : timestamp.LocalDateTime);


    /// <summary>
    /// The user@host form is preferred, so a bot that changes nick keeps the same key; the nick is
    /// used only when the user@host is blank.
    /// </summary>
    private static string GameBotIdentityKey(ChatMessageEventArgs e)
        => !string.IsNullOrWhiteSpace(e.FromUserHost) ? "uh:" + e.FromUserHost.Trim() : "nick:" + e.FromNick;

    private bool ShouldAutoIgnoreGameBotMessage(ChatMessageEventArgs e, BufferViewModel buf)
    {
        // Nothing is hidden when the setting is off, for history replay, or for the user's own
        // messages.
        if (!AppSettings.Instance.AutoIgnoreGameBotsInChannels || e.IsHistorical || Client.IrcEquals(e.FromNick, Client.CurrentNick)) return false;
        string key = GameBotIdentityKey(e);
        // Once a key is flagged, every later message from it is hidden without being classified
        // again.
        if (_sessionAutoIgnoredGameBots.Contains(key)) return true;
        GameBotSignal signal = GameBotDetector.Classify(e.Text);
        // A message with no game signal returns false and records nothing, but earlier
        // observations are kept.
        if (signal == GameBotSignal.None) return false;

        if (!_gameBotObservations.TryGetValue(key, out GameBotObservation? observation))
            _gameBotObservations[key] = observation = new GameBotObservation();

        DateTimeOffset now = e.Timestamp == default ? DateTimeOffset.UtcNow : e.Timestamp;
        observation.Events.Enqueue((now, signal));
        // Drops events older than the window, measured from this message's time. A missing
        // timestamp was replaced with UtcNow above.
        while (observation.Events.Count > 0 && now - observation.Events.Peek().At > GameBotObservationWindow)
            observation.Events.Dequeue();

        // The combined signals are rebuilt from the remaining events, so signals that aged out no
        // longer count.
        observation.CombinedSignals = GameBotSignal.None;
        foreach (var candidate in observation.Events) observation.CombinedSignals |= candidate.Signal;

        // Normally four events showing at least two distinct signal kinds are needed. Nicks ending
        // in "bot" or containing "gamebot"/"triviabot" need only three; for example, "TriviaBot"
        // sending three signalled lines of two kinds in the window is hidden.
        bool strict = observation.Events.Count >= 4 && GameBotDetector.DistinctSignalCount(observation.CombinedSignals) >= 2;
        bool botNamedBurst = e.FromNick.EndsWith("bot", StringComparison.OrdinalIgnoreCase) ||
                             e.FromNick.Contains("gamebot", StringComparison.OrdinalIgnoreCase) ||
                             e.FromNick.Contains("triviabot", StringComparison.OrdinalIgnoreCase);
        if (!strict && botNamedBurst)
            strict = observation.Events.Count >= 3 && GameBotDetector.DistinctSignalCount(observation.CombinedSignals) >= 2;
        if (!strict) return false;

        _sessionAutoIgnoredGameBots.Add(key);
        // The notice is posted only when the key is newly added to the announced set, so each bot
        // is announced once.
        if (_announcedAutoIgnoredGameBots.Add(key))
            buf.AddLine(MessageKind.System, "",
                $"*** TorreTia detected {e.FromNick} as a game bot and is hiding its channel messages for this session. Change this under Options → Chat Display.");
        return true;
    }

}
