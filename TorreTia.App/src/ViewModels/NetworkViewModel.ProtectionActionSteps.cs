/*
 * Carries out NetworkViewModel's automatic channel-protection responses: IRC-operator KILL, K-LINE
 * and G-LINE, raw commands, mode changes, kicks, bans, temporary bans and modes, and warnings. It
 * also handles channel part events. Nearly every step first checks
 * IsProtectionExecutionContextLive for the channel, buffer and session generation, then sends
 * through TryRunLiveSessionSendAsync, so success means the send went through. Temporary bans and
 * modes are reference-counted leases in two dictionaries keyed per generation and guarded by
 * _temporaryProtectionLeaseGate. A delayed callback releases each lease, and only the last holder
 * sends the unban or mode removal. IRCop actions share one in-progress flag and a timestamped
 * cooldown map.
 */
using TorreTia.App.Services;
using TorreTia.App.Models;
using TorreTia.App.Views;
using TorreTia.Core;
using System.Threading;
using System.Windows;

namespace TorreTia.App.ViewModels;

public sealed partial class NetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Runs one automatic IRCop action (KILL, K-LINE or G-LINE, optionally followed by a KILL)
    /// against nick and returns true once the main command is sent. The target must still be in the
    /// channel with the detection-time host, must not be our own nick or a known operator, and must
    /// not have had the same action kind inside the cooldown. For the "...Kill" variants the ban
    /// goes first. The KILL follows only after a second identity check, and a failed follow-up KILL
    /// still returns true because the ban was sent.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ExecuteProtectionIrcOperActionAsync(
        ProtectionAction action,
        string channel,
        string nick,
        string host,
        string user,
        string message,
        BufferViewModel buf,
        long generation)
    {
        // Fast re-entrancy guard for IRCop actions. This prevents another
        // protection action from starting while a KILL/K/G sequence is in progress.
        if (System.Threading.Interlocked.CompareExchange(
                ref _protectionIrcOperActionInProgress,
                1,
                0) != 0)
        {
            // The skip notice is written only while the context is live. The flag is not cleared
            // here because this call never claimed it.
            if (IsProtectionExecutionContextLive(channel, buf, generation))
            {
                buf.AddLine(MessageKind.System, "", "*** IRCop protection action skipped because another IRC operator protection action is already in progress.");
            }

            return false;
        }

        try
        {
            // These checks sit inside the try, so the finally clears the in-progress flag on every
            // early return below.
            if (!IsProtectionExecutionContextLive(channel, buf, generation) ||
                !CanRunIrcOperProtectionAction())
            {
                return false;
            }

            // IrcEquals applies IRC case rules, so a differently cased spelling of our own nick is
            // still caught.
            if (Client.IrcEquals(nick, Client.CurrentNick))
            {
                buf.AddLine(MessageKind.System, "", "*** IRCop protection action skipped: TorreTia will never automatically KILL/K-LINE/G-LINE your own nick.");
                return false;
            }

            // Identity gate. The detection-time host is the stable targeting
            // key: re-resolve the nick and proceed only if it is still present
            // with that same host. This also means a queued action can never
            // land on a reused nick with a different host.
            if (!Client.TryGetChannelUserState(channel, nick, out var liveTarget))
            {
                // The nick has left the channel: nothing is sent and nothing is written to the
                // buffer.
                return false;
            }

            if (IsKnownIrcOperator(liveTarget))
            {
                buf.AddLine(
                    MessageKind.System,
                    "",
                    $"*** IRCop protection action skipped for {nick}: the user is a confirmed IRC operator. Use the manual IRC Operator tools if action is intentionally required.");
                return false;
            }

            // Host comparison ignores case. An empty or whitespace live host fails the gate even
            // if the detection-time host is also empty.
            if (string.IsNullOrWhiteSpace(liveTarget.Host) ||
                !string.Equals(liveTarget.Host, host, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // One KILL/K/G action per identity within a short window. This
            // keeps the same IRCop command from being sent more than once when
            // several events for the same identity arrive close together.
            string cooldownIdentity = $"{liveTarget.User ?? "*"}@{liveTarget.Host}";
            // Action types collapse into three buckets, so OperKLine and OperKLineKill share one
            // cooldown. A missing user becomes "*": no user at host h gives identity "*@h".
            string cooldownAction;
            switch (action.Type)
            {
                case ProtectionActionType.OperKLine:
                case ProtectionActionType.OperKLineKill:
                    cooldownAction = "KLINE";
                    break;
                case ProtectionActionType.OperGLine:
                case ProtectionActionType.OperGLineKill:
                    cooldownAction = "GLINE";
                    break;
                default:
                    cooldownAction = "KILL";
                    break;
            }
            // The generation is part of the key, so a new session starts with fresh cooldowns. For
            // example, generation 7, a K-LINE and bob@h give "7|KLINE|bob@h".
            string cooldownKey = $"{generation}|{cooldownAction}|{cooldownIdentity}";
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Every call drops entries older than five minutes so the map stays small. ToList
            // copies the keys first so the dictionary is not changed while it is being enumerated.
            foreach (string stale in _recentProtectionIrcOperActions
                         .Where(kv => now - kv.Value > TimeSpan.FromMinutes(5))
                         .Select(kv => kv.Key)
                         .ToList())
            {
                _recentProtectionIrcOperActions.Remove(stale);
            }

            // The window is ProtectionIrcOperRepeatCooldown, measured from the last successful
            // send for this key.
            if (_recentProtectionIrcOperActions.TryGetValue(cooldownKey, out DateTimeOffset lastCooldownAction) &&
                now - lastCooldownAction < ProtectionIrcOperRepeatCooldown)
            {
                buf.AddLine(
                    MessageKind.System,
                    "",
                    $"*** IRCop protection {action.Type} skipped for {nick}: an automatic {cooldownAction} action already ran for this identity within the last 60 seconds.");
                return false;
            }

            // A null, empty or whitespace message falls back to the default reason.
            string reason = string.IsNullOrWhiteSpace(message)
                ? "TorreTia Channel Protection"
                : message;
            // The duration is clamped to 0..525600 minutes (365 days), so -10 becomes 0 and 600000
            // becomes 525600. It is sent as a decimal string.
            int safeOperDurationMinutes = Math.Clamp(action.OperBanDurationMinutes, 0, 525600);
            bool isKLine(ProtectionActionType actionType) =>
                actionType is ProtectionActionType.OperKLine
                    or ProtectionActionType.OperKLineKill;
            bool isGLine(ProtectionActionType actionType) =>
                actionType is ProtectionActionType.OperGLine
                    or ProtectionActionType.OperGLineKill;
            // A plain KILL needs no mask. mask stays null, and the later mask! is only reached on
            // the K-LINE/G-LINE paths.
            bool usesServerBan = isKLine(action.Type) || isGLine(action.Type);
            string? mask = null;
            if (usesServerBan)
            {
                string maskHost = liveTarget.Host;
                // A host of "*" would widen the ban to every host, and a space or '@' would break
                // the "*@host" form. Any of these stops the action.
                if (string.IsNullOrWhiteSpace(maskHost) ||
                    maskHost == "*" ||
                    maskHost.Contains(' ') ||
                    maskHost.Contains('@'))
                {
                    buf.AddLine(
                        MessageKind.System,
                        "",
                        $"*** IRCop protection {action.Type} was not sent because TorreTia does not have a safe exact host for {nick}. Use a manual IRCop action if you deliberately need a broader mask.");
                    return false;
                }

                // The ban covers any user at the exact host, e.g. host a.example.net gives
                // "*@a.example.net".
                mask = "*@" + maskHost;
            }

            // A plain KILL stamps the cooldown only on success and returns the send result
            // directly.
            if (action.Type == ProtectionActionType.OperKill)
            {
                bool ok = await TryRunLiveSessionSendAsync(generation, () =>
                    Client.KillAsync(nick, reason));

                // Record the KILL only after the command actually left the socket.
                if (ok)
                {
                    _recentProtectionIrcOperActions[cooldownKey] = DateTimeOffset.UtcNow;
                }
                return ok;
            }

            // kLineSent holds the result for both K-LINE and G-LINE. The action type picks which
            // client call runs.
            bool kLineSent = isKLine(action.Type)
                ? await TryRunLiveSessionSendAsync(
                    generation,
                    () => Client.KLineAsync(safeOperDurationMinutes.ToString(), mask!, reason))
                : await TryRunLiveSessionSendAsync(
                    generation,
                    () => Client.GLineAsync(safeOperDurationMinutes.ToString(), mask!, reason));

            if (!kLineSent)
            {
                return false;
            }

            // The cooldown is stamped right after the ban is sent, before any follow-up KILL. A
            // repeat event inside the window therefore won't resend the ban, even if the KILL
            // later fails.
            _recentProtectionIrcOperActions[cooldownKey] = DateTimeOffset.UtcNow;

            // OperKLine and OperGLine stop here.
            if (action.Type != ProtectionActionType.OperKLineKill &&
                action.Type != ProtectionActionType.OperGLineKill)
            {
                return true;
            }

            // From here on, each early exit returns true: the ban was already sent, so the action
            // counts as done even though the KILL is skipped.
            if (!IsProtectionExecutionContextLive(channel, buf, generation) ||
                !CanRunIrcOperProtectionAction())
            {
                return true;
            }

            if (!Client.TryGetChannelUserState(channel, nick, out var latestTarget))
            {
                return true;
            }

            if (IsKnownIrcOperator(latestTarget) ||
                Client.IrcEquals(nick, Client.CurrentNick))
            {
                return true;
            }

            // The KILL runs only if user and host still match those seen before the ban. A nick
            // taken over by a different identity in the meantime is left alone.
            if (!string.Equals(latestTarget.User, liveTarget.User, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(latestTarget.Host, liveTarget.Host, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The failure line is written only if the context is still live. The method returns
            // true either way.
            if (!await TryRunLiveSessionSendAsync(generation, () =>
                    Client.KillAsync(nick, reason)) &&
                IsProtectionExecutionContextLive(channel, buf, generation))
            {
                buf.AddLine(
                    MessageKind.System,
                    "",
                    $"*** IRCop protection: the {(isKLine(action.Type) ? "K-LINE" : "G-LINE")} succeeded, but the follow-up KILL for {nick} did not complete.");
            }

            return true;
        }
        finally
        {
            // The volatile write pairs with the CompareExchange above and lets the next IRCop
            // action claim the flag.
            System.Threading.Volatile.Write(ref _protectionIrcOperActionInProgress, 0);
        }
    }
    /// <summary>
    /// Sends command unchanged and returns whether it was sent. Returns false without sending if
    /// the context is no longer live.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ExecuteProtectionRawCommandAsync(
        string command,
        string channel,
        BufferViewModel buf,
        long generation)
    {
        if (!IsProtectionExecutionContextLive(channel, buf, generation))
        {
            return false;
        }

        return await TryRunLiveSessionSendAsync(generation, () =>
            Client.SendRawAsync(command));
    }
    /// <summary>
    /// Applies modes exactly as given (for example "+m") and returns the send result. Returns false
    /// if the context is gone.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ExecuteProtectionModeAsync(
        string channel,
        string modes,
        BufferViewModel buf,
        long generation)
    {
        if (!IsProtectionExecutionContextLive(channel, buf, generation))
        {
            return false;
        }

        return await TryRunLiveSessionSendAsync(
            generation,
            () => Client.SetModesAsync(channel, modes));
    }
    /// <summary>
    /// Kicks each distinct target still on the channel, in order. Matching ignores case, so "Bob"
    /// and "bob" are kicked once. Absent nicks are skipped. The loop stops at the first failed kick
    /// or once the context stops being live. Returns true if at least one kick succeeded, and false
    /// for an empty list.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ExecuteProtectionKicksAsync(
        string channel,
        IEnumerable<string> targets,
        string message,
        bool kickCounterEnabled,
        BufferViewModel buf,
        long generation)
    {
        bool anyKicked = false;

        foreach (string target in targets.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!IsProtectionExecutionContextLive(channel, buf, generation))
            {
                break;
            }

            if (IsProtectionNickStillPresent(channel, target))
            {
                if (!await ExecuteProtectionKickAsync(channel, target, message, kickCounterEnabled, buf, generation))
                {
                    break;
                }

                anyKicked = true;
            }
        }

        return anyKicked;
    }
    /// <summary>
    /// Bans mask and then kicks targets. Returns false if the context is gone or the ban send
    /// fails. Once the ban is sent it returns true whatever the kicks do.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ExecuteProtectionBanKickAsync(
        string channel,
        string mask,
        IEnumerable<string> targets,
        string message,
        bool kickCounterEnabled,
        BufferViewModel buf,
        long generation)
    {
        if (!IsProtectionExecutionContextLive(channel, buf, generation))
        {
            return false;
        }

        bool banned = await TryRunLiveSessionSendAsync(
            generation,
            () => Client.BanAsync(channel, mask));

        // BAN IRCD numerics (for example 478 ban-list-full) arrive
        // asynchronously, so a ban that is about to fail still reports
        // success here.

        if (!banned || !IsProtectionExecutionContextLive(channel, buf, generation))
        {
            // Also covers a ban that was sent after the context ended: true is returned and no
            // kicks run.
            return banned;
        }

        // Ban first, then kick.
        await ExecuteProtectionKicksAsync(channel, targets, message, kickCounterEnabled, buf, generation);

        return true;
    }
    /// <summary>
    /// Like the ban-and-kick path, but the mask is built from host alone and host is also added to
    /// the permanent blocklist after the ban is sent.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ExecuteProtectionPermanentBanAsync(
        string channel,
        string host,
        IEnumerable<string> targets,
        string message,
        bool kickCounterEnabled,
        BufferViewModel buf,
        long generation)
    {
        if (!IsProtectionExecutionContextLive(channel, buf, generation))
        {
            return false;
        }

        // The mask matches any nick and user at the host, e.g. host a.example gives
        // "*!*@a.example".
        string mask = $"*!*@{host}";
        bool banned = await TryRunLiveSessionSendAsync(
            generation,
            () => Client.BanAsync(channel, mask));

        // A ban-list-full numeric (478) can arrive asynchronously after the
        // socket write, so success here does not prove the mode was stored.

        if (!banned || !IsProtectionExecutionContextLive(channel, buf, generation))
        {
            return banned;
        }

        // A failed blocklist save is reported but does not undo the live ban or stop the kicks,
        // and true is still returned.
        if (!AddToPermanentBlocklist(host))
        {
            buf.AddLine(
                MessageKind.System,
                "",
                $"*** Permanent Ban: the live channel ban for {host} was set, but TorreTia could not save the permanent blocklist entry. The host may not be blocked automatically after restart.",
                null,
                false,
                true);
        }

        await ExecuteProtectionKicksAsync(channel, targets, message, kickCounterEnabled, buf, generation);

        return true;
    }
    /// <summary>
    /// Drops every ban and mode lease whose key does not start with "&lt;generation&gt;|". With
    /// generation 12, "12|..." keys stay and "11|..." keys go. Callers here run it while holding
    /// _temporaryProtectionLeaseGate.
    /// </summary>
    private void PruneTemporaryProtectionLeases(long currentGeneration)
    {
        string generationPrefix = $"{currentGeneration}|";
        foreach (string key in _temporaryProtectionBanLeases.Keys
                     .Where(k => !k.StartsWith(generationPrefix, StringComparison.Ordinal))
                     .ToList())
        {
            _temporaryProtectionBanLeases.Remove(key);
        }

        foreach (string key in _temporaryProtectionModeLeases.Keys
                     .Where(k => !k.StartsWith(generationPrefix, StringComparison.Ordinal))
                     .ToList())
        {
            _temporaryProtectionModeLeases.Remove(key);
        }
    }
    /// <summary>
    /// Sets a temporary ban on mask, records a reference-counted lease, schedules its release after
    /// duration, and then kicks targets. Returns false if the context is gone or the ban send
    /// fails, otherwise true.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ExecuteTemporaryProtectionBanAsync(
        string channel,
        string mask,
        IEnumerable<string> targets,
        string message,
        bool kickCounterEnabled,
        TimeSpan duration,
        BufferViewModel buf,
        long generation)
    {
        if (!IsProtectionExecutionContextLive(channel, buf, generation))
        {
            return false;
        }

        string leaseKey = BuildTemporaryProtectionLeaseKey(generation, channel, mask);
        bool ownsTemporaryBan = false;

        await _temporaryProtectionLeaseGate.WaitAsync();
        try
        {
            // Re-checked after the wait for the gate, since the session may have changed while
            // queued.
            if (!IsProtectionExecutionContextLive(channel, buf, generation))
            {
                return false;
            }

            PruneTemporaryProtectionLeases(generation);

            // Another temporary ban on the same mask is active. The count goes up so removal waits
            // for the last expiry, and no new ban is sent.
            if (_temporaryProtectionBanLeases.TryGetValue(leaseKey, out int activeLeaseCount))
            {
                _temporaryProtectionBanLeases[leaseKey] = activeLeaseCount + 1;
                ownsTemporaryBan = true;
            }
            else if (!GetObservedBans(channel).Any(b =>
                         string.Equals(b.Mask, mask, StringComparison.OrdinalIgnoreCase)))
            {
                // The ban is sent while holding the gate, so two concurrent calls for the same
                // mask cannot both send it.
                bool banned = await TryRunLiveSessionSendAsync(
                    generation,
                    () => Client.BanAsync(channel, mask));

                if (!banned)
                {
                    return false;
                }

                // The ban was sent but the context ended. True is returned with no lease, so no
                // unban is scheduled.
                if (!IsProtectionExecutionContextLive(channel, buf, generation))
                {
                    return true;
                }

                _temporaryProtectionBanLeases[leaseKey] = 1;
                ownsTemporaryBan = true;
            }
        }
        finally
        {
            _temporaryProtectionLeaseGate.Release();
        }

        // One timer per lease taken. A count of n needs n expiries before the unban is sent.
        if (ownsTemporaryBan)
        {
            // The logical target is captured now. If BuildLogicalTargetKey differs when the timer
            // fires, this release is skipped.
            string logicalTarget = BuildLogicalTargetKey();

            RunDelayedForLiveSessionAsync(duration, generation, () =>
            {
                if (!string.Equals(logicalTarget, BuildLogicalTargetKey(), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // The release task is handed to TaskReliability.Observe rather than awaited inside
                // the callback.
                TaskReliability.Observe(
                    ReleaseTemporaryProtectionBanLeaseAsync(channel, mask, buf, generation),
                    "temporary protection ban lease expiry");
            });
        }

        // Kicks run whether or not a lease was taken, including when the ban already existed.
        if (IsProtectionExecutionContextLive(channel, buf, generation))
        {
            await ExecuteProtectionKicksAsync(channel, targets, message, kickCounterEnabled, buf, generation);
        }

        return true;
    }
    /// <summary>
    /// Sets each mode in modeChars temporarily, sharing reference-counted leases per mode
    /// character. Each leased mode is scheduled for removal after duration. Returns false if the
    /// context is gone or the mode send fails, otherwise true.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ExecuteTemporaryProtectionModeAsync(
        string channel,
        string modeChars,
        TimeSpan duration,
        BufferViewModel buf,
        long generation)
    {
        if (!IsProtectionExecutionContextLive(channel, buf, generation))
        {
            return false;
        }

        var leasedModes = new List<char>();

        await _temporaryProtectionLeaseGate.WaitAsync();
        try
        {
            if (!IsProtectionExecutionContextLive(channel, buf, generation))
            {
                return false;
            }

            PruneTemporaryProtectionLeases(generation);

            // The return value is ignored. If state stays null, every unleased mode counts as new.
            Client.TryGetChannelState(channel, out ChannelState? state);
            var newModes = new List<char>();

            // Example: for "mmR" on a channel already +R with no leases, the distinct chars are m
            // and R. R is skipped, "+m" is sent, and only m gets a lease.
            foreach (char mode in modeChars.Distinct())
            {
                string leaseKey = BuildTemporaryProtectionLeaseKey(
                    generation,
                    channel,
                    mode.ToString());

                if (_temporaryProtectionModeLeases.TryGetValue(leaseKey, out int activeModeLeaseCount))
                {
                    _temporaryProtectionModeLeases[leaseKey] = activeModeLeaseCount + 1;
                    leasedModes.Add(mode);
                    continue;
                }

                // A mode already set without a lease is left alone and is never removed by this
                // code.
                if (state?.Modes.Contains(mode) == true)
                {
                    continue;
                }

                newModes.Add(mode);
            }

            // All new modes go out in one MODE command, so they succeed or fail together.
            if (newModes.Count > 0)
            {
                // Send-confirmed: a request that could not be sent must not
                // take a temporary-protection lease.
                string adding = new string(newModes.ToArray());
                bool sent = await TryRunLiveSessionSendAsync(
                    generation,
                    () => Client.SetModesAsync(channel, "+" + adding));

                if (!sent)
                {
                    return false;
                }

                // The modes were sent but the context ended. True is returned without leases or
                // timers; modes leased earlier in the loop are already counted.
                if (!IsProtectionExecutionContextLive(channel, buf, generation))
                {
                    return true;
                }

                foreach (char mode in newModes)
                {
                    string leaseKey = BuildTemporaryProtectionLeaseKey(
                        generation,
                        channel,
                        mode.ToString());

                    _temporaryProtectionModeLeases[leaseKey] = 1;
                    leasedModes.Add(mode);
                }
            }
        }
        finally
        {
            _temporaryProtectionLeaseGate.Release();
        }

        // Nothing was leased, for example because all modes were already set, so no timers are
        // scheduled.
        if (leasedModes.Count == 0)
        {
            return true;
        }

        string logicalTarget = BuildLogicalTargetKey();

        foreach (char mode in leasedModes)
        {
            char capturedMode = mode;

            // Each leased mode gets its own timer and releases only its own lease.
            RunDelayedForLiveSessionAsync(duration, generation, () =>
            {
                if (!string.Equals(logicalTarget, BuildLogicalTargetKey(), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                TaskReliability.Observe(
                    ReleaseTemporaryProtectionModeLeaseAsync(channel, capturedMode, buf, generation),
                    "temporary protection mode lease expiry");
            });
        }

        return true;
    }
    /// <summary>
    /// Releases one hold on a temporary ban lease. Only the last holder sends the unban. Returns
    /// true only when that unban was sent.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ReleaseTemporaryProtectionBanLeaseAsync(
        string channel,
        string mask,
        BufferViewModel buf,
        long generation)
    {
        string leaseKey = BuildTemporaryProtectionLeaseKey(generation, channel, mask);

        await _temporaryProtectionLeaseGate.WaitAsync();
        try
        {
            if (!_temporaryProtectionBanLeases.TryGetValue(leaseKey, out int activeLeaseCount))
            {
                return false;
            }

            if (activeLeaseCount > 1)
            {
                _temporaryProtectionBanLeases[leaseKey] = activeLeaseCount - 1;
                return false;
            }

            // The lease is removed before the live check, so an ended session does not leave a
            // lease behind; in that case no unban is sent.
            _temporaryProtectionBanLeases.Remove(leaseKey);

            if (!IsProtectionExecutionContextLive(channel, buf, generation))
            {
                return false;
            }

            // The unban is sent while holding the gate, so a new temporary ban on the same mask
            // waits until the lease is gone and the unban has been sent.
            bool unbanned = await TryRunLiveSessionSendAsync(
                generation,
                () => Client.UnbanAsync(channel, mask));

            if (!unbanned && IsProtectionExecutionContextLive(channel, buf, generation))
            {
                buf.AddLine(MessageKind.System, "", $"*** Temporary protection ban expired, but TorreTia could not remove {mask}. Check your channel privileges/server response and remove it manually if needed.", null, false, true);
            }

            return unbanned;
        }
        finally
        {
            _temporaryProtectionLeaseGate.Release();
        }
    }
    /// <summary>
    /// Releases one hold on a temporary mode lease. The last holder sends "-mode" and reports a
    /// failure in the buffer.
    /// </summary>
    private async System.Threading.Tasks.Task ReleaseTemporaryProtectionModeLeaseAsync(
        string channel,
        char mode,
        BufferViewModel buf,
        long generation)
    {
        string leaseKey = BuildTemporaryProtectionLeaseKey(
            generation,
            channel,
            mode.ToString());

        await _temporaryProtectionLeaseGate.WaitAsync();
        try
        {
            if (!_temporaryProtectionModeLeases.TryGetValue(leaseKey, out int activeModeLeaseCount))
            {
                return;
            }

            if (activeModeLeaseCount > 1)
            {
                _temporaryProtectionModeLeases[leaseKey] = activeModeLeaseCount - 1;
                return;
            }

            _temporaryProtectionModeLeases.Remove(leaseKey);

            if (!IsProtectionExecutionContextLive(channel, buf, generation))
            {
                return;
            }

            bool removed = await TryRunLiveSessionSendAsync(
                generation,
                () => Client.SetModesAsync(channel, $"-{mode}"));

            if (!removed && IsProtectionExecutionContextLive(channel, buf, generation))
            {
                buf.AddLine(
                    MessageKind.System,
                    "",
                    $"*** Temporary protection mode +{mode} expired, but TorreTia could not remove -{mode}. Check your channel privileges/server response and remove it manually if needed.",
                    null,
                    false,
                    true);
            }
        }
        finally
        {
            _temporaryProtectionLeaseGate.Release();
        }
    }
    /// <summary>
    /// Delivers a warning in the form warnType selects. Returns true when it was shown locally or
    /// sent, and false for unknown types, absent nicks, an ended context or a failed send.
    /// </summary>
    private async Task<bool> SendProtectionWarningAsync(
        ProtectionActionType warnType,
        string channel,
        string nick,
        string message,
        BufferViewModel buf,
        long generation)
    {
        // Send-confirmed: a warning that could not be sent must not be
        // reported to the user as delivered.
        string text = string.IsNullOrEmpty(message) ? "Protection warning" : message;

        // Only a null or empty message is replaced; a whitespace message is sent as given.
        if (!IsProtectionExecutionContextLive(channel, buf, generation))
        {
            return false;
        }

        // WarnYourself writes only to the local buffer and sends nothing.
        if (warnType == ProtectionActionType.WarnYourself)
        {
            // Local status only; never echoed to the protected channel.
            buf.AddLine(MessageKind.System, "", $"*** {text}");
            return true;
        }

        switch (warnType)
        {
            case ProtectionActionType.WarnPrivately:
                // Private notices and messages require the nick to still be on the channel.
                // Otherwise false is returned without sending.
                return IsProtectionNickStillPresent(channel, nick) &&
                       await TryRunLiveSessionSendAsync(
                           generation,
                           () => Client.NoticeAsync(nick, text));

            case ProtectionActionType.WarnInChannel:
                return await TryRunLiveSessionSendAsync(generation, () =>
                    Client.PrivmsgAsync(channel, text));

            // The "@" prefix on the channel addresses its operators on servers that support such
            // targets.
            case ProtectionActionType.WarnOpsOpNotice:
                return await TryRunLiveSessionSendAsync(generation, () =>
                    Client.NoticeAsync("@" + channel, text));

            case ProtectionActionType.WarnViaMsg:
                return IsProtectionNickStillPresent(channel, nick) &&
                       await TryRunLiveSessionSendAsync(
                           generation,
                           () => Client.PrivmsgAsync(nick, text));

            // Other action types are not warnings and return false.
            default:
                return false;
        }
    }
    /// <summary>
    /// Cuts a hostname down to its last two labels, or three when the top-level label has two
    /// letters and the one before it is co, com, net, org, gov, edu or ac. Examples:
    /// "a.b.example.com" gives "example.com", and "x.example.co.uk" gives "example.co.uk".
    /// </summary>
    private static string ExtractDomain(string host)
    {
        string[] parts = host.Split('.', StringSplitOptions.RemoveEmptyEntries);

        // IP addresses and single-label names such as "localhost" come back unchanged. Empty
        // labels are dropped, so "example.com." still gives "example.com".
        if (parts.Length < 2 ||
            System.Net.IPAddress.TryParse(host, out _))
        {
            return host;
        }

        string tld = parts[^1];
        string second = parts[^2];

        if (tld.Length == 2 &&
            (second.Equals("co", StringComparison.OrdinalIgnoreCase) ||
             second.Equals("com", StringComparison.OrdinalIgnoreCase) ||
             second.Equals("net", StringComparison.OrdinalIgnoreCase) ||
             second.Equals("org", StringComparison.OrdinalIgnoreCase) ||
             second.Equals("gov", StringComparison.OrdinalIgnoreCase) ||
             second.Equals("edu", StringComparison.OrdinalIgnoreCase) ||
             second.Equals("ac", StringComparison.OrdinalIgnoreCase)))
        {
            // A bare "co.uk" has only two labels and is returned as is.
            if (parts.Length < 3)
            {
                return host;
            }

            return string.Join('.', parts[^3..]);
        }

        return string.Join('.', parts[^2..]);
    }
    /// <summary>
    /// Handles a part event for the current session. It shows the part line, refreshes the user
    /// list and runs protection checks. When we are the one leaving, it also clears per-channel
    /// state and, unless the channel is in _hoppingChannels, forgets the channel for this
    /// connection and reconnects.
    /// </summary>
    private void OnChannelParted(
        ChannelPartedEventArgs e,
        long eventGeneration)
    {
        // Events from an older session generation are ignored entirely.
        if (!IsLiveSessionCurrent(eventGeneration))
        {
            return;
        }

        _bufferIndex.TryGetValue(e.Channel, out BufferViewModel? buf);

        // A non-channel buffer with this name is treated as no buffer.
        if (buf?.Kind != BufferKind.Channel)
        {
            buf = null;
        }

        if (buf is not null)
        {
            // Our own part skips the churn throttle. The line still needs ShowJoinPartQuit on and
            // the nick not ignored.
            if ((e.IsSelf ||
                 !ShouldThrottleMembershipChurn(e.Channel, e.Nick, e.UserHost, buf)) &&
                AppSettings.Instance.ShowJoinPartQuit &&
                !ShouldHideIgnoredChannelEvent(e.Nick))
            {
                string hostmask = AppSettings.Instance.ShowHostmasks && e.UserHost is not null
                    ? $" ({e.UserHost})"
                    : "";

                string reason = string.IsNullOrEmpty(e.Reason)
                    ? ""
                    : $" ({e.Reason})";

                buf.AddLine(
                    MessageKind.Part,
                    "",
                    $"*** {e.Nick}{hostmask} has left {e.Channel}{reason}",
                    nick: e.Nick);
            }

            buf.RefreshUsers();

            // Other users' parts are also passed to CheckJoinFlood when channel protection is on.
            if (!e.IsSelf &&
                AppSettings.Instance.ChannelProtectionEnabled)
            {
                CheckJoinFlood(e.Channel, e.Nick, e.UserHost, buf);
            }
        }

        // Clears the clone-warning mark for this nick so a later rejoin can warn again.
        _cloneWarned.Remove((e.Channel, e.Nick));

        if (buf is not null)
        {
            CheckChannelLimitRefresh(e.Channel);
        }

        // Our own part clears every pending per-channel request and the observed ban list for this
        // channel.
        if (e.IsSelf)
        {
            _membershipLossExplanationShown.Add(e.Channel);
            _explicitSelfMembershipLossThisSession.Add(e.Channel);

            if (buf is not null && !buf.IsRetired)
            {
                buf.IsJoinedChannel = false;
                buf.RefreshUsers(force: true);
            }

            _pendingDefaultProtectionSimulation.Remove(e.Channel);
            _pendingDefaultProtectionSimulationTokens.Remove(e.Channel);
            _observedBans.Remove(e.Channel);
            _silentModeRequests.Remove(e.Channel);
            _silentModeRequestTokens.Remove(e.Channel);
            _pendingInviteVerifications.Remove(e.Channel);
            _pendingInviteVerificationTokens.Remove(e.Channel);

            // A channel listed in _hoppingChannels keeps its joined-channel records and buffer.
            // Its mark and hop token are removed here.
            bool wasHopping = _hoppingChannels.Remove(e.Channel);
            _hopRequestTokens.Remove(e.Channel);

            if (!wasHopping)
            {
                // These connection-wide channel sets are changed only under _joinedChannelSync.
                lock (_joinedChannelSync)
                {
                    _joinedChannelsThisConnection.Remove(e.Channel);
                    _joinedChannelKeysThisConnection.Remove(e.Channel);
                    _channelsToRestoreAfterReconnect.Remove(e.Channel);
                    _channelKeysToRestoreAfterReconnect.Remove(e.Channel);
                }

                if (buf is not null)
                {
                    // With a buffer, RemoveBuffer is called. Without one, protection state for the
                    // channel is removed directly.
                    RemoveBuffer(buf);
                }
                else
                {
                    RemoveProtectionStateForChannel(e.Channel);
                }
            }
        }
    }
}
