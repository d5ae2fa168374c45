/*
 * Tracks whether watched nicks are online on this network. It uses IRC MONITOR when the server
 * supports it, and ISON polling otherwise or for nicks beyond the monitor limit. The live watch
 * set merges the profile list with the global list, and ActivateWatchList reconciles it with what
 * is registered on the server. MONITOR transitions, ISON replies and shared-channel joins update
 * _knownOnline and post notices to NotifyBuffer. Every send is bound to a live-session generation,
 * so results from an older session are dropped, and a failed MONITOR send undoes its local
 * bookkeeping. The WHOIS helpers poll online watched nicks to compare their visible channels,
 * replay messages held for a WHOIS, and retry a WHOIS to find a missing real host.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.ViewModels;

public sealed partial class NetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Sends the CTCP only while the captured generation is still current. A false result from
    /// TryRunLiveSessionSendAsync means the send was skipped. On an exception the pending-request
    /// entries for key are cleared and the exception is rethrown, so the caller's observer still
    /// sees the failure.
    /// </summary>
    private async System.Threading.Tasks.Task SendManualCtcpAsync(string nick, string command, string args, string key, long token, long generation)
    {
        if (!IsLiveSessionCurrent(generation))
            return;
        try
        {
            if (!await TryRunLiveSessionSendAsync(generation,
                    () => Client.CtcpRequestAsync(nick, command, args)))
                return;
        }
        catch
        {
            DispatchIfActive(() =>
            {
                // The session may have changed before this callback runs, so the generation is
                // checked again here.
                if (!IsLiveSessionCurrent(generation))
                    return;
                // Clears the entries only when the stored token matches, so a newer request
                // reusing the same key is not wiped by an older one failing.
                if (_ctcpRequestTokens.TryGetValue(key, out long currentToken) && currentToken == token)
                {
                    _ctcpRequestTokens.Remove(key);
                    _ctcpTarget.Remove(key);
                }
            });
            throw;
        }
    }

    /// <summary>
    /// Rebuilds the set from scratch, so a nick removed from either source list actually leaves the
    /// live set. The set then becomes the union of both lists, the server registrations are
    /// reconciled, and channel buffers reload their user lists against the new set.
    /// </summary>
    public void RefreshGlobalNickWatch()
    {
        _watchedNicks.Clear();
        foreach (var nick in Profile.NotifyOnlineNicks)
            _watchedNicks.Add(nick);
        foreach (var nick in AppSettings.Instance.GlobalNotifyOnlineNicks)
            _watchedNicks.Add(nick);
        ActivateWatchList();
        foreach (var channel in _bufferIndex.Values.Where(b => b.Kind == BufferKind.Channel))
            channel.RefreshUsers();
    }

    /// <summary>
    /// Sorts case-insensitively and pairs each nick with its current entry in _knownOnline. ToArray
    /// returns a copy that later changes to the live set do not affect.
    /// </summary>
    public IReadOnlyList<(string Nick, bool Online)> GetWatchedNickSnapshot() =>
        _watchedNicks
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .Select(n => (n, _knownOnline.Contains(n)))
            .ToArray();

    /// <summary>
    /// Removes the nick only from this profile's list. Nothing happens if the nick is not in that
    /// list.
    /// </summary>
    public void StopNotifyWhenOnline(string nick)
    {
        var removed = Profile.NotifyOnlineNicks.RemoveAll(n =>
            string.Equals(n, nick, StringComparison.OrdinalIgnoreCase));
        if (removed > 0)
        {
            RefreshGlobalNickWatch();
            // After the rebuild, the nick can still be present only because the global list holds
            // it. In that case its online state is kept and the user is told why.
            if (!_watchedNicks.Contains(nick))
            {
                _knownOnline.Remove(nick);
                NotifyBuffer.AddLine(MessageKind.System, "", $"*** No longer watching for {nick}.");
            }
            else
            {
                NotifyBuffer.AddLine(MessageKind.System, "", $"*** {nick} is still watched by the All networks list.");
            }
        }
    }

    public void NotifyWhenOnline(string nick)
    {
        // Returns without any notice only when the nick was already in both the live set and the
        // profile list. If the live set already had it through the global list, it is still added
        // to the profile and announced.
        bool added = _watchedNicks.Add(nick);
        if (!Profile.NotifyOnlineNicks.Contains(nick, StringComparer.OrdinalIgnoreCase))
            Profile.NotifyOnlineNicks.Add(nick);
        else if (!added)
            return;
        EnsureBufferVisible(NotifyBuffer);
        NotifyBuffer.AddLine(MessageKind.System, "", $"*** Watching for {nick} to come online.");
        ActivateWatchList();
        foreach (var channel in _bufferIndex.Values.Where(b => b.Kind == BufferKind.Channel))
            channel.RefreshUsers();
    }

    private void ActivateWatchList()
    {
        // Does nothing while disconnected. Registration therefore has to be repeated once the
        // connection reaches Connected.
        if (State != ConnectionState.Connected)
            return;

        // An empty watch set stops polling and unregisters every MONITOR nick. The registered set
        // is cleared before the send, and SendMonitorRemoveAsync restores it if that send fails.
        if (_watchedNicks.Count == 0)
        {
            _isonTimer.Stop();
            _isonPolledNicks.Clear();
            if (_monitorRegisteredNicks.Count > 0)
            {
                var removeNicks = _monitorRegisteredNicks.ToArray();
                _monitorRegisteredNicks.Clear();
                TaskReliability.Observe(SendMonitorRemoveAsync(removeNicks, CurrentLiveSessionGeneration), "MONITOR remove batch");
            }
            return;
        }

        EnsureBufferVisible(NotifyBuffer);
        if (Client.SupportsMonitor)
        {
            // A null or non-positive MonitorLimit counts as unlimited. For example, with a limit
            // of 2 and the watched set {a, b, c}, the first two nicks in the set's enumeration
            // order are monitored, and the remaining one falls through to ISON polling.
            int limit = Client.MonitorLimit is > 0 ? Client.MonitorLimit!.Value : int.MaxValue;
            var desiredMonitor = _watchedNicks.Take(limit).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var removals = _monitorRegisteredNicks.Where(n => !desiredMonitor.Contains(n)).ToArray();
            var additions = desiredMonitor.Where(n => !_monitorRegisteredNicks.Contains(n)).ToArray();
            if (removals.Length > 0)
                TaskReliability.Observe(SendMonitorRemoveAsync(removals, CurrentLiveSessionGeneration), "MONITOR remove batch");
            if (additions.Length > 0)
                TaskReliability.Observe(SendMonitorAddAsync(additions, CurrentLiveSessionGeneration), "MONITOR add batch");
            // Records the desired registrations before the sends finish. The failure handlers in
            // SendMonitorAddAsync and SendMonitorRemoveAsync undo this, so the next call retries.
            _monitorRegisteredNicks.Clear();
            foreach (var nick in desiredMonitor)
                _monitorRegisteredNicks.Add(nick);

            _isonPolledNicks.Clear();
            foreach (var nick in _watchedNicks.Where(n => !desiredMonitor.Contains(n)))
                _isonPolledNicks.Add(nick);

            // Starts the timer and sends one ISON right away, so the first result does not have to
            // wait for a tick.
            if (_isonPolledNicks.Count > 0)
            {
                _isonTimer.Start();
                ObserveLiveSessionSend(() => Client.IsonAsync(_isonPolledNicks), "ISON poll batch");
            }
            else
                _isonTimer.Stop();
            return;
        }

        // Without MONITOR, every watched nick is polled. _isonPolledNicks stays empty because
        // OnIsonResult walks _watchedNicks in this mode.
        _monitorRegisteredNicks.Clear();
        _isonPolledNicks.Clear();
        _isonTimer.Start();
        ObserveLiveSessionSend(() => Client.IsonAsync(_watchedNicks), "Watch-list ISON");
    }

    /// <summary>
    /// If the send throws, the nicks are taken back out of the registered set, so the next
    /// ActivateWatchList sees them as additions again. The generation check keeps a failure from an
    /// old session from changing a newer session's set.
    /// </summary>
    private async System.Threading.Tasks.Task SendMonitorAddAsync(IReadOnlyCollection<string> nicks, long generation)
    {
        try
        {
            if (!await TryRunLiveSessionSendAsync(generation, () => Client.MonitorAddAsync(nicks)))
                return;
        }
        catch
        {
            DispatchIfActive(() =>
            {
                if (!IsLiveSessionCurrent(generation))
                    return;
                foreach (var nick in nicks)
                    _monitorRegisteredNicks.Remove(nick);
            });
            throw;
        }
    }

    /// <summary>
    /// This mirrors SendMonitorAddAsync. On failure the nicks are put back as registered, so a
    /// later reconcile tries the removal again.
    /// </summary>
    private async System.Threading.Tasks.Task SendMonitorRemoveAsync(IReadOnlyCollection<string> nicks, long generation)
    {
        try
        {
            if (!await TryRunLiveSessionSendAsync(generation, () => Client.MonitorRemoveAsync(nicks)))
                return;
        }
        catch
        {
            DispatchIfActive(() =>
            {
                if (!IsLiveSessionCurrent(generation))
                    return;
                foreach (var nick in nicks)
                    _monitorRegisteredNicks.Add(nick);
            });
            throw;
        }
    }

    /// <summary>
    /// Ignores nicks that are not watched and acts only on an actual state change, so repeated
    /// reports do not produce duplicate notices.
    /// </summary>
    private void HandleMonitorTransition(IReadOnlyList<string> nicks, bool isOnline)
    {
        foreach (var nick in nicks)
        {
            if (!_watchedNicks.Contains(nick))
                continue;
            if (isOnline)
            {
                if (!_knownOnline.Contains(nick))
                {
                    _knownOnline.Add(nick);
                    if (AppSettings.Instance.NickWatchNotifyOnline)
                    {
                        EnsureBufferVisible(NotifyBuffer);
                        NotifyBuffer.AddLine(MessageKind.System, "", $"*** {nick} is now online on {DisplayLabel}.", null, false, true);
                    }
                }
            }
            else if (_knownOnline.Contains(nick))
            {
                // Going offline also drops the channel snapshot and any pending poll, so the
                // nick's next appearance starts a fresh channel comparison.
                _knownOnline.Remove(nick);
                _nickWatchChannelSnapshots.Remove(nick);
                _nickWatchChannelPending.Remove(nick);
                if (AppSettings.Instance.NickWatchNotifyOffline)
                {
                    EnsureBufferVisible(NotifyBuffer);
                    NotifyBuffer.AddLine(MessageKind.System, "", $"*** {nick} has gone offline.", null, false, true);
                }
            }
        }
    }

    /// <summary>
    /// An ISON reply lists only the nicks that are online, so any queried nick missing from it is
    /// treated as offline. With MONITOR, only the ISON-polled subset is checked, so monitored nicks
    /// are not marked offline just for being absent. For example, if {alice, bob} were polled and
    /// the reply is [ALICE], alice counts as online by the case-insensitive match, and bob goes
    /// offline if he was known online.
    /// </summary>
    private void OnIsonResult(IsonResultEventArgs e, long eventGeneration)
    {
        DispatchIfLiveSession(eventGeneration, () =>
        {
            var online = new HashSet<string>(e.OnlineNicks, StringComparer.OrdinalIgnoreCase);
            foreach (var nick in Client.SupportsMonitor ? _isonPolledNicks : _watchedNicks)
            {
                bool isOnline = online.Contains(nick);
                bool wasKnown = _knownOnline.Contains(nick);
                if (isOnline && !wasKnown)
                {
                    _knownOnline.Add(nick);
                    if (AppSettings.Instance.NickWatchNotifyOnline)
                    {
                        EnsureBufferVisible(NotifyBuffer);
                        NotifyBuffer.AddLine(MessageKind.System, "", $"*** {nick} is now online on {DisplayLabel}.", null, false, true);
                    }
                }
                else if (!isOnline && wasKnown)
                {
                    _knownOnline.Remove(nick);
                    _nickWatchChannelSnapshots.Remove(nick);
                    _nickWatchChannelPending.Remove(nick);
                    if (AppSettings.Instance.NickWatchNotifyOffline)
                    {
                        EnsureBufferVisible(NotifyBuffer);
                        NotifyBuffer.AddLine(MessageKind.System, "", $"*** {nick} has gone offline.", null, false, true);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Moves the watch to the new nick when a watched nick is renamed. Nothing happens when the
    /// change is only in letter case.
    /// </summary>
    private void FollowWatchedNickChange(string oldNick, string newNick)
    {
        if (!_watchedNicks.Contains(oldNick) || string.Equals(oldNick, newNick, StringComparison.OrdinalIgnoreCase))
            return;

        var settings = AppSettings.Instance;
        bool serverWatch = Profile.NotifyOnlineNicks.Contains(oldNick, StringComparer.OrdinalIgnoreCase);
        bool globalWatch = settings.GlobalNotifyOnlineNicks.Contains(oldNick, StringComparer.OrdinalIgnoreCase);

        // Only the profile entry is renamed. The global list is not edited.
        if (serverWatch)
        {
            Profile.NotifyOnlineNicks.RemoveAll(n => string.Equals(n, oldNick, StringComparison.OrdinalIgnoreCase));
            if (!Profile.NotifyOnlineNicks.Contains(newNick, StringComparer.OrdinalIgnoreCase))
                Profile.NotifyOnlineNicks.Add(newNick);
        }

        // A globally watched old nick stays in the live set alongside the new one, because the
        // next rebuild would restore it anyway.
        if (!globalWatch)
            _watchedNicks.Remove(oldNick);
        _watchedNicks.Add(newNick);

        // Carries the online state over, so the rename produces no spurious online notice later.
        if (_knownOnline.Remove(oldNick))
            _knownOnline.Add(newNick);

        ActivateWatchList();
    }

    /// <summary>
    /// Seeing a join proves the nick is online, so it is marked known even when all notices are
    /// turned off. One of three notice variants is chosen from the two settings, and at most one is
    /// written.
    /// </summary>
    private void ReportWatchedSharedChannelJoin(string nick, string channel)
    {
        if (!_watchedNicks.Contains(nick))
            return;

        var settings = AppSettings.Instance;
        bool wasKnownOnline = _knownOnline.Contains(nick);
        _knownOnline.Add(nick);

        if (!wasKnownOnline && settings.NickWatchNotifyOnline && settings.NickWatchNotifySharedChannel)
        {
            EnsureBufferVisible(NotifyBuffer);
            NotifyBuffer.AddLine(MessageKind.System, "",
                $"*** {nick} is now online and joined shared channel {channel} on {DisplayLabel}.", null, false, true);
            return;
        }

        if (!wasKnownOnline && settings.NickWatchNotifyOnline)
        {
            EnsureBufferVisible(NotifyBuffer);
            NotifyBuffer.AddLine(MessageKind.System, "",
                $"*** {nick} is now online on {DisplayLabel} (seen in {channel}).", null, false, true);
            return;
        }

        // This is reached when the nick was already known online, or when online notices are off.
        if (settings.NickWatchNotifySharedChannel)
        {
            EnsureBufferVisible(NotifyBuffer);
            NotifyBuffer.AddLine(MessageKind.System, "", $"*** {nick} joined shared channel {channel}.", null, false, true);
        }
    }

    /// <summary>
    /// Once WhoisTimeout has passed, drops the auto-message WHOIS target if it is still pending,
    /// along with its recent-WHOIS entry. Keys are folded with the client's identifier folding. The
    /// delay is bound to the generation captured now.
    /// </summary>
    private void ScheduleWhoisTimeout(string nick)
    {
        long generation = CurrentLiveSessionGeneration;
        RunDelayedForLiveSessionAsync(WhoisTimeout, generation, () =>
        {
            var key = Client.FoldIrcIdentifier(nick);
            if (_autoMessageWhoisTarget.Remove(key))
                _recentWhois.Remove(key);
        });
    }

    /// <summary>
    /// Removes the held entry in every case, then replays its messages into their buffers. Buffers
    /// that were retired in the meantime are skipped. The summary line goes into the first
    /// remaining message's buffer, ahead of the replayed messages.
    /// </summary>
    private void FlushHeld(string nick, string? whoisSummaryLine)
    {
        var key = Client.FoldIrcIdentifier(nick);
        if (!_heldForWhois.Remove(key, out var held) || held.Count == 0)
            return;
        var live = held.Where(m => !m.Item5.IsRetired).ToList();
        if (live.Count == 0)
            return;
        if (whoisSummaryLine is not null)
            live[0].Item5.AddLine(MessageKind.System, "", whoisSummaryLine);
        foreach (var msg in live)
            msg.Item5.AddLine(msg.Item1, msg.Item2, msg.Item3, msg.Item4);
    }

    public WhoisInfo? GetLatestWhoisInfo(string nick)
    {
        if (string.IsNullOrWhiteSpace(nick))
            return null;
        // Uses the trimmed nick for the lookup and returns null for blank input or an unknown
        // nick.
        return _latestWhoisByNick.TryGetValue(nick.Trim(), out var info) ? info : null;
    }

    /// <summary>
    /// Returns an already completed task when the nick is blank, when there is no live session, or
    /// when RegisterSilentWhois returns false.
    /// </summary>
    public System.Threading.Tasks.Task RequestUserHistoryWhoisAsync(string nick)
    {
        if (string.IsNullOrWhiteSpace(nick))
            return System.Threading.Tasks.Task.CompletedTask;
        var generation = CurrentLiveSessionGeneration;
        if (!IsLiveSessionCurrent(generation))
            return System.Threading.Tasks.Task.CompletedTask;
        if (!RegisterSilentWhois(nick))
            return System.Threading.Tasks.Task.CompletedTask;
        return SendRegisteredSilentWhoisAsync(nick, generation, throttleForZnc: false);
    }


    /// <summary>
    /// When the policy says a retry is warranted, sends one WHOIS addressed to the server the user
    /// is on. The target buffer is stored for that reply.
    /// </summary>
    private void TryStartRemoteRealHostWhois(WhoisInfo info, BufferViewModel displayTarget)
    {
        var key = Client.FoldIrcIdentifier(info.Nick);
        var realHost = WhoisDisplayFormatter.GetRealHostIp(info);
        if (!WhoisRemoteRealHostPolicy.ShouldRetry(
            Client.IsOper,
            AppSettings.Instance.WhoisShowRealHostIp,
            Client.CurrentServerName,
            info.Server,
            realHost))
        {
            return;
        }
        // Allows at most one attempt per folded nick for as long as its entry stays in
        // _remoteRealHostWhoisAttempted.
        if (!_remoteRealHostWhoisAttempted.Add(key))
            return;

        _pendingRemoteRealHostWhoisTarget[key] = displayTarget;
        var targetServer = info.Server;
        var generation = CaptureLiveSessionGeneration();
        displayTarget.AddLine(MessageKind.System, "",
            $"*** Real host/IP was not included in the first WHOIS for {info.Nick}; checking {targetServer} directly...",
            suppressNotification: true, countsAsActivity: false);
        ObserveLiveSessionSend(generation,
            () => Client.WhoisAsync(targetServer, info.Nick),
            "Remote real-host WHOIS");
    }

    /// <summary>
    /// Disabling polling or losing the connection discards all snapshots. A later run therefore
    /// rebuilds baselines without announcing any differences.
    /// </summary>
    private void PollWatchedNickChannels()
    {
        if (!AppSettings.Instance.NickWatchChannelPollingEnabled || State != ConnectionState.Connected)
        {
            _nickWatchChannelPending.Clear();
            _nickWatchChannelSnapshots.Clear();
            return;
        }

        var nicks = _knownOnline
            .Where(n => _watchedNicks.Contains(n))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (nicks.Length == 0)
            return;

        long generation = CaptureLiveSessionGeneration();
        // Each run polls a rotating window of up to three online watched nicks, sorted so the
        // rotation is stable. For example, with 5 nicks and an offset of 4, the run picks indices
        // 4, 0 and 1, and the offset becomes (4 + 3) % 5 = 2.
        int count = Math.Min(3, nicks.Length);
        for (int i = 0; i < count; i++)
        {
            var nick = nicks[(_nickWatchPollingOffset + i) % nicks.Length];
            // A poll still pending after less than two minutes is not repeated. An older one
            // counts as lost and is sent again.
            if (_nickWatchChannelPending.TryGetValue(nick, out var pendingSince)
                && DateTimeOffset.UtcNow - pendingSince < TimeSpan.FromMinutes(2))
            {
                continue;
            }

            _nickWatchChannelPending[nick] = DateTimeOffset.UtcNow;
            if (RegisterSilentWhois(nick))
                TaskReliability.Observe(
                    SendRegisteredSilentWhoisAsync(nick, generation, throttleForZnc: false),
                    "Nick Watch WHOIS channel poll");
            else
                _nickWatchChannelPending.Remove(nick);
        }
        _nickWatchPollingOffset = (_nickWatchPollingOffset + 3) % nicks.Length;
    }

    private void ObserveWatchedNickChannels(WhoisInfo info)
    {
        // Only WHOIS replies that this polling requested are handled, because each one consumes
        // its pending entry.
        if (!_nickWatchChannelPending.Remove(info.Nick))
            return;
        if (!AppSettings.Instance.NickWatchChannelPollingEnabled
            || !_watchedNicks.Contains(info.Nick)
            || !_knownOnline.Contains(info.Nick))
        {
            return;
        }

        var visible = info.Channels
            .Select(Client.NormalizeMembershipChannel)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The first reply only stores a baseline. Later replies announce the differences, sorted,
        // with wording that says they come from a comparison and not from a live event.
        if (_nickWatchChannelSnapshots.TryGetValue(info.Nick, out var previous))
        {
            foreach (var joined in visible.Except(previous).OrderBy(c => c))
            {
                EnsureBufferVisible(NotifyBuffer);
                NotifyBuffer.AddLine(MessageKind.System, "",
                    $"*** Nick Watch: {info.Nick} is now visible in {joined} (WHOIS comparison; not a live JOIN event).", null, false, true);
            }
            foreach (var left in previous.Except(visible).OrderBy(c => c))
            {
                EnsureBufferVisible(NotifyBuffer);
                NotifyBuffer.AddLine(MessageKind.System, "",
                    $"*** Nick Watch: {info.Nick} is no longer visible in {left} (WHOIS comparison; may be hidden).", null, false, true);
            }
        }
        _nickWatchChannelSnapshots[info.Nick] = visible;
    }

    /// <summary>
    /// Reports an operator when OperatorText is not blank. Otherwise it looks for one of four fixed
    /// phrases in SpecialText, ignoring case.
    /// </summary>
    private static bool WhoisConfirmsIrcOperator(WhoisInfo info)
    {
        if (!string.IsNullOrWhiteSpace(info.OperatorText))
            return true;
        if (string.IsNullOrWhiteSpace(info.SpecialText))
            return false;
        return info.SpecialText.Contains("IRC Operator", StringComparison.OrdinalIgnoreCase)
               || info.SpecialText.Contains("IRCOp", StringComparison.OrdinalIgnoreCase)
               || info.SpecialText.Contains("Server Administrator", StringComparison.OrdinalIgnoreCase)
               || info.SpecialText.Contains("Network Administrator", StringComparison.OrdinalIgnoreCase);
    }
}
