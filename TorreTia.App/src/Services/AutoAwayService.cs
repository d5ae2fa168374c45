/*
 * A one-second dispatcher timer drives Poll, which measures idle time since the last user input,
 * posts a warning on each connected network when the warning window starts, and asks for AWAY once
 * the idle threshold has passed and the warning has run its full length. GoAway and ComeBack
 * record per-network request state and then start async side-effect routines. Those routines send
 * AWAY, may swap the nick using a template and drop channel operator status, and on return undo
 * each of these steps. The dictionaries and sets keyed by NetworkViewModel are shared by Poll, the
 * public methods and these routines, and in-progress sets stop the same routine from overlapping
 * with itself on one network. Each async routine captures a live-session generation and stops once
 * that session is no longer current; Poll also replays AWAY after a reconnect and keeps retrying
 * nick and op restoration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Services
{
    /// <summary>
    /// Handles automatic away management: sets your away status after a period of inactivity
    /// and clears it as soon as you send your first message back.
    /// </summary>
    public sealed class AutoAwayService : IDisposable
    {
        private readonly MainViewModel _mainViewModel;
        private readonly DispatcherTimer _pollTimer;
        /// <summary>
        /// Idle time is measured from this value. It starts at construction, so idle time counts
        /// from startup until the first input or ComeBack.
        /// </summary>
        private DateTimeOffset _lastUserActivityAt = DateTimeOffset.Now;
        /// <summary>
        /// When the inactivity warning was posted on each network. Poll asks for away only after
        /// the warning is at least warnSeconds old, and any user input clears the whole map.
        /// </summary>
        private readonly Dictionary<NetworkViewModel, DateTimeOffset> _warningShownAt = new();
        /// <summary>
        /// When an idle away request was queued for each network. Poll skips that network for 10
        /// seconds after this time so it does not send repeated requests before the server answers.
        /// </summary>
        private readonly Dictionary<NetworkViewModel, DateTimeOffset> _autoAwayRequestPendingAt = new();
        /// <summary>
        /// Networks that have already been told they are still away after chatting. Each away
        /// period gets one reminder, and the come-back steps reset it.
        /// </summary>
        private readonly HashSet<NetworkViewModel> _sentWhileAwayReminderShown = new();
        /// <summary>
        /// Networks whose current away came from idleness. Only these qualify for auto-back on
        /// chat. A manual GoAway or any ComeBack removes the mark.
        /// </summary>
        private readonly HashSet<NetworkViewModel> _idleAwayOwned = new();
        private readonly Dictionary<NetworkViewModel, string> _preAwayNicks = new(); // stores original nick before changing it
        private readonly Dictionary<NetworkViewModel, HashSet<string>> _deoppedForAway = new(); // stores channels we removed channel ops from
        /// <summary>
        /// Earliest time Poll may retry op restoration after a pass that left channels pending.
        /// Each such pass sets it 30 seconds ahead.
        /// </summary>
        private readonly Dictionary<NetworkViewModel, DateTimeOffset> _awayOpRestoreRetryAfter = new();
        /// <summary>
        /// Stops two RestoreAwayOpsAsync runs from overlapping on the same network, whether started
        /// by Poll or by the come-back steps.
        /// </summary>
        private readonly HashSet<NetworkViewModel> _awayOpRestoreInProgress = new();
        private readonly HashSet<NetworkViewModel> _nickChangePending = new(); // tracks if we've issued nick change but haven't confirmed
        private readonly HashSet<NetworkViewModel> _awayRequested = new(); // tracks if we've requested away but server hasn't confirmed yet
        /// <summary>
        /// Poll treats any entry older than 10 seconds as timed out and removes it along with the
        /// matching _awayRequested entry, so a new request can be sent.
        /// </summary>
        private readonly Dictionary<NetworkViewModel, DateTimeOffset> _awayRequestedAt = new(); // tracks when we requested away status
        /// <summary>
        /// Guard sets that keep each side-effect routine to one run per network at a time; each
        /// routine removes its entry in a finally block.
        /// </summary>
        private readonly HashSet<NetworkViewModel> _goAwayInProgress = new();
        private readonly HashSet<NetworkViewModel> _comeBackInProgress = new();
        private readonly HashSet<NetworkViewModel> _subscribedForNickConfirmation = new(); // tracks networks we've subscribed to for nick changes
        private readonly Dictionary<NetworkViewModel, Action<NickChangedEventArgs>> _nickChangedHandlers = new();
        private readonly Dictionary<NetworkViewModel, string> _currentAwayReasons = new(); // tracks current away reason per network for idle advancement
        /// <summary>
        /// Networks that dropped while an away reason was recorded. Poll replays AWAY with that
        /// reason once the network is Connected again.
        /// </summary>
        private readonly HashSet<NetworkViewModel> _reapplyAwayOnReconnect = new();
        /// <summary>
        /// Marks a replay that is already in flight, so later ticks do not start a second one.
        /// </summary>
        private readonly HashSet<NetworkViewModel> _reapplyingAway = new();
        private bool _disposed;

        /// <summary>
        /// Set to the most recently constructed service. Dispose clears it only if it still points
        /// to that instance.
        /// </summary>
        public static AutoAwayService? Instance { get; private set; }

        public AutoAwayService(MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
            Instance = this;

            // A DispatcherTimer raises Tick on the dispatcher thread that created it, so Poll runs
            // on that thread once per second.
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _pollTimer.Tick += (_, _) => Poll();
            _pollTimer.Start();
        }

        /// <summary>
        /// Get the current away reason for a network (tracked by the AutoAwayService).
        /// </summary>
        public string GetCurrentAwayReason(NetworkViewModel network)
        {
            // Returns an empty string when no reason is recorded. GoAway compares this result
            // against the requested reason.
            return _currentAwayReasons.GetValueOrDefault(network, "");
        }

        // ── polling ──────────────────────────────────────────────────────────────

        private void Poll()
        {
            // This first pass covers every network and ignores the auto-away setting, so reconnect
            // replay and restore retries still run when idle auto-away is turned off.
            foreach (var network in _mainViewModel.NetworkGroups.SelectMany(g => g.Networks))
            {
                // A network that disconnects while holding an away reason is flagged for replay.
                // The reason itself is kept for that replay.
                if (network.State != ConnectionState.Connected)
                {
                    if (_currentAwayReasons.ContainsKey(network))
                        _reapplyAwayOnReconnect.Add(network);
                    continue;
                }

                // Skipped while a replay is already running, so each tick starts at most one
                // replay per network.
                if (_reapplyAwayOnReconnect.Contains(network) &&
                    !_reapplyingAway.Contains(network))
                {
                    TaskReliability.Observe(
                        ReapplyAwayAfterReconnectAsync(network),
                        $"Restore AWAY after reconnect ({network.Profile.Name})");
                }

                // Self-heal. A network that is no longer away but still has a remembered pre-away
                // nick, with no nick change or away reapply in flight, runs the come-back steps
                // again to restore the nick.
                if (!_awayRequested.Contains(network) && !network.Client.IsAway &&
                    _preAwayNicks.ContainsKey(network) && !_nickChangePending.Contains(network) &&
                    !_reapplyAwayOnReconnect.Contains(network) && !_reapplyingAway.Contains(network))
                {
                    TaskReliability.Observe(
                        ApplyComeBackSideEffectsAsync(network),
                        $"Auto Away self-heal back ({network.Profile.Name})");
                }

                // Op self-heal. With reop-on-return enabled, a network that is no longer away but
                // still has deopped channels gets another restore pass, subject to the 30-second
                // retry time.
                if (!_awayRequested.Contains(network) && !network.Client.IsAway &&
                    AppSettings.Instance.AutoAwayReopOnReturn &&
                    _deoppedForAway.TryGetValue(network, out var pending) && pending.Count > 0 &&
                    !_awayOpRestoreInProgress.Contains(network))
                {
                    if (!_awayOpRestoreRetryAfter.TryGetValue(network, out var retryAfter) ||
                        DateTimeOffset.Now >= retryAfter)
                    {
                        // Captured now so the restore pass stops if the session changes before or
                        // while it runs.
                        long generation = network.CaptureLiveSessionGeneration();
                        TaskReliability.Observe(
                            RestoreAwayOpsAsync(network, generation),
                            $"Auto Away self-heal channel ops ({network.Profile.Name})");
                    }
                }
            }

            // Everything below is the idle timer, and only this setting gates it.
            if (!AppSettings.Instance.AutoAwayEnabled)
                return;

            var settings = AppSettings.Instance;
            var idle = DateTimeOffset.Now - _lastUserActivityAt;
            var away = TimeSpan.FromMinutes(settings.AutoAwayIdleMinutes);
            // The warning length is clamped to the whole idle period. Example: 10 idle minutes and
            // 30 warning seconds give away = 600 s and warnAt = 570 s. With 0 idle minutes,
            // warnSeconds becomes 0 and warnAt becomes 0.
            var warnSeconds = Math.Min(settings.AutoAwayWarnSeconds, (int)Math.Max(0, away.TotalSeconds));
            var warnAt = away - TimeSpan.FromSeconds(warnSeconds);
            bool pastThreshold = idle >= away;

            // Clear warning state when user is active again
            if (idle < warnAt)
            {
                _warningShownAt.Clear();
            }

            var connectedNetworks = _mainViewModel.NetworkGroups
                .SelectMany(g => g.Networks)
                .Where(n => n.State == ConnectionState.Connected)
                .ToList();

            // Show the inactivity warning on each connected network
            foreach (var network in connectedNetworks)
            {
                // The server already reports away, so all pending markers for this network are
                // obsolete.
                if (network.Client.IsAway)
                {
                    // Clear pending state when already away
                    _autoAwayRequestPendingAt.Remove(network);
                    _awayRequestedAt.Remove(network);
                    _warningShownAt.Remove(network);
                    continue;
                }

                // Check if request has timed out (10 second timeout)
                if (_awayRequestedAt.TryGetValue(network, out var requestedAt) && (DateTimeOffset.Now - requestedAt) >= TimeSpan.FromSeconds(10))
                {
                    // Request timed out, clear it so we can retry
                    _awayRequested.Remove(network);
                    _awayRequestedAt.Remove(network);
                }

                if (_awayRequested.Contains(network))
                {
                    // Away status request in flight — clear the warning
                    _warningShownAt.Remove(network);
                    continue;
                }

                // The warning is posted once per network per idle spell. A warnSeconds of 0
                // disables the warning and also the warning-age check further down.
                if (warnSeconds > 0 && idle >= warnAt &&
                    !_warningShownAt.ContainsKey(network))
                {
                    _warningShownAt[network] = DateTimeOffset.Now;
                    GetLocalStatusBuffer(network).AddLine(MessageKind.System, "",
                        $"*** You'll be marked away in {warnSeconds} seconds due to inactivity.");
                }
            }

            // Only mark away once the threshold is actually crossed; otherwise idle
            // would be satisfied the instant the warning window is entered.
            if (!pastThreshold)
                return;

            foreach (var network in connectedNetworks)
            {
                if (network.Client.IsAway || _awayRequested.Contains(network))
                    continue;

                // Only request on networks that completed their warning flow — newly
                // connected networks must not immediately /away before they ever hit
                // the warning window.
                if (warnSeconds > 0 && !(_warningShownAt.TryGetValue(network, out var warnedAt) &&
                    (DateTimeOffset.Now - warnedAt) >= TimeSpan.FromSeconds(warnSeconds)))
                {
                    continue;
                }

                // A request queued within the last 10 seconds, including one queued for all
                // connections, blocks another request for this network.
                if (_autoAwayRequestPendingAt.TryGetValue(network, out var pendingAt) &&
                    (DateTimeOffset.Now - pendingAt) < TimeSpan.FromSeconds(10))
                {
                    continue; // Wait for server confirmation before retrying
                }

                GetLocalStatusBuffer(network).AddLine(MessageKind.System, "",
                    $"*** Auto-away: marked away after {settings.AutoAwayIdleMinutes} minute{(settings.AutoAwayIdleMinutes == 1 ? "" : "s")} of inactivity. Use /back or the Away button when you return.");

                // With all-connections on, every other eligible network is stamped pending and one
                // GoAway call fans out to all connected networks. Poll then returns so the loop
                // does not request again.
                if (settings.AutoAwaySetOnAllConnections)
                {
                    var now = DateTimeOffset.Now;
                    foreach (var other in connectedNetworks.Where(n => !n.Client.IsAway && !_awayRequested.Contains(n)))
                        _autoAwayRequestPendingAt[other] = now;

                    GoAway(network, PickAutoAwayReason(settings), true);
                    return;
                }

                // Single-network mode: each connected network that reached the threshold gets its
                // own request.
                _autoAwayRequestPendingAt[network] = DateTimeOffset.Now;
                GoAway(network, PickAutoAwayReason(settings), true);
            }
        }

        /// <summary>
        /// With no saved presets, this returns the fixed auto-away message. Otherwise it asks
        /// AwayPresetLibrary.PickNext for the next preset, stores the used-message list back into
        /// settings and saves them.
        /// </summary>
        private static string PickAutoAwayReason(AppSettings settings)
        {
            var presets = AwayPresetLibrary.Normalize(settings.SavedAwayMessages);
            if (presets.Count == 0)
                return settings.AutoAwayMessage;

            // previouslyUsed keeps the old contents for rollback, and snapshot is the list passed
            // to PickNext and stored. If the save fails, the in-memory setting is put back to the
            // old list.
            var previouslyUsed = settings.UsedRandomAwayMessages?.ToList() ?? new List<string>();
            var snapshot = previouslyUsed.ToList();
            var picked = AwayPresetLibrary.PickNext(presets, snapshot);
            settings.UsedRandomAwayMessages = snapshot;
            if (!settings.TrySave())
                settings.UsedRandomAwayMessages = previouslyUsed;
            return picked;
        }

        /// <summary>
        /// Replays the last away reason after a reconnect. The replay counts as done only if the
        /// AWAY send ran on the same live session that was captured at the start.
        /// </summary>
        private async System.Threading.Tasks.Task ReapplyAwayAfterReconnectAsync(
            NetworkViewModel network)
        {
            if (!_reapplyingAway.Add(network))
                return;

            long generation = network.CaptureLiveSessionGeneration();
            try
            {
                // ComeBack or ReleaseNetwork may have cleared the replay flag or the reason since
                // Poll queued this call; in that case nothing is sent.
                if (!_reapplyAwayOnReconnect.Contains(network) ||
                    !_currentAwayReasons.TryGetValue(network, out var reason))
                {
                    return;
                }

                // The server already reports away, so only the replay flag needs clearing.
                if (network.Client.IsAway)
                {
                    _reapplyAwayOnReconnect.Remove(network);
                    return;
                }

                // On success the request is recorded the same way GoAway records one, so Poll's
                // 10-second timeout and warning logic treat it as in flight.
                if (await network.TryRunLiveSessionSendAsync(
                        generation,
                        () => network.Client.AwayAsync(reason)) &&
                    network.IsLiveSessionCurrent(generation))
                {
                    _awayRequested.Add(network);
                    _awayRequestedAt[network] = DateTimeOffset.Now;
                    _reapplyAwayOnReconnect.Remove(network);
                    GetLocalStatusBuffer(network).AddLine(
                        MessageKind.System,
                        "",
                        "*** Restored your previous AWAY status after reconnect.");
                }
            }
            catch (Exception ex)
            {
                GetLocalStatusBuffer(network).AddLine(
                    MessageKind.Error,
                    "",
                    $"*** Could not restore AWAY after reconnect: {ex.Message}");
            }
            finally
            {
                // Releasing the guard lets a later Poll try again if the replay flag is still set,
                // for example after a send that did not run.
                _reapplyingAway.Remove(network);
            }
        }

        // ── public API ───────────────────────────────────────────────────────────

        public void GoAway(NetworkViewModel triggeringNetwork, string reason, bool triggeredByIdle = false)
        {
            IEnumerable<NetworkViewModel> networks = AppSettings.Instance.AutoAwaySetOnAllConnections
                ? _mainViewModel.NetworkGroups
                    .SelectMany(g => g.Networks)
                    .Where(n => n.State == ConnectionState.Connected)
                : new[] { triggeringNetwork };

            foreach (var network in networks)
            {
                if (network.State != ConnectionState.Connected)
                    continue;

                // A manual away takes idle ownership away, so chatting later does not auto-return
                // from it.
                if (!triggeredByIdle)
                    _idleAwayOwned.Remove(network);

                // The same reason while already away is a no-op. A different reason sends AWAY
                // again to change the message.
                if (network.Client.IsAway && string.Equals(GetCurrentAwayReason(network), reason, StringComparison.Ordinal))
                {
                    continue;
                }

                // Check if there's a pending away request
                if (_awayRequestedAt.TryGetValue(network, out var requestedAt) && !network.Client.IsAway && (DateTimeOffset.Now - requestedAt) < TimeSpan.FromSeconds(10))
                {
                    GetLocalStatusBuffer(network).AddLine(MessageKind.System, "",
                        "*** Away request is awaiting server confirmation; please try again shortly.");
                    continue;
                }

                // Request state is recorded before the async work starts, so Poll sees the request
                // as in flight right away.
                _awayRequested.Add(network);
                if (triggeredByIdle)
                    _idleAwayOwned.Add(network);
                _awayRequestedAt[network] = DateTimeOffset.Now;
                // Subscribed now so the self-nick confirmation clears _nickChangePending once the
                // away nick is applied.
                EnsureSubscribedForNickConfirmation(network);

                // Let the server confirm AWAY before side effects.
                TaskReliability.Observe(
                    ApplyGoAwaySideEffectsAsync(network, reason),
                    $"Auto Away go away ({network.Profile.Name})");
            }
        }

        /// <summary>
        /// Resets the idle clock and all warning and pending markers, then clears away state and
        /// starts the come-back steps for the triggering network, or for every connected network
        /// when all-connections is on.
        /// </summary>
        public void ComeBack(NetworkViewModel triggeringNetwork)
        {
            _lastUserActivityAt = DateTimeOffset.Now;
            _warningShownAt.Clear();
            _autoAwayRequestPendingAt.Clear();

            IEnumerable<NetworkViewModel> networks = AppSettings.Instance.AutoAwaySetOnAllConnections
                ? _mainViewModel.NetworkGroups
                    .SelectMany(g => g.Networks)
                    .Where(n => n.State == ConnectionState.Connected)
                : new[] { triggeringNetwork };

            foreach (var network in networks)
            {
                // Always clear state, regardless of server confirmation
                _awayRequested.Remove(network);
                _awayRequestedAt.Remove(network);
                _idleAwayOwned.Remove(network);
                _reapplyAwayOnReconnect.Remove(network);
                // Removing the reason stops reconnect replay. _preAwayNicks and _deoppedForAway
                // are left in place so the come-back steps can restore the nick and ops from them.
                _currentAwayReasons.Remove(network);

                EnsureSubscribedForNickConfirmation(network);

                TaskReliability.Observe(
                    ApplyComeBackSideEffectsAsync(network),
                    $"Auto Away come back ({network.Profile.Name})");
            }
        }

        /// <summary>
        /// Called from MainViewModel whenever the user sends input.
        /// Returns from idle away on normal chat if enabled, otherwise reminds the user once.
        /// </summary>
        public void NotifyUserInput(NetworkViewModel network, bool isNormalChat)
        {
            _lastUserActivityAt = DateTimeOffset.Now;
            _warningShownAt.Clear();

            if (!isNormalChat)
                return;

            // Auto-back applies only to an idle-owned away, including one the server has not yet
            // confirmed.
            if (AppSettings.Instance.AutoBackOnChatAfterIdleAway &&
                _idleAwayOwned.Contains(network) &&
                (network.Client.IsAway || _awayRequested.Contains(network)))
            {
                ComeBack(network);
                GetLocalStatusBuffer(network).AddLine(MessageKind.System, "",
                    "*** Auto-back: returning from idle away because you sent a message.");
                return;
            }

            if (!network.Client.IsAway)
                return;

            // HashSet.Add returns false for a network that was already reminded, so the reminder
            // appears once until the come-back steps clear the flag.
            if (!_sentWhileAwayReminderShown.Add(network))
                return;

            // Tell the user they're still marked away
            GetLocalStatusBuffer(network).AddLine(MessageKind.System, "",
                "*** You are still marked as away. Use /back or the Away button when you return.");
        }

        /// <summary>
        /// Messages go to the active buffer when it belongs to this network, so they show up where
        /// the user is typing; otherwise they go to the network's server buffer.
        /// </summary>
        private static BufferViewModel GetLocalStatusBuffer(NetworkViewModel network)
        {
            var current = ActiveBufferTracker.Current;
            return current != null && ReferenceEquals(current.Network, network)
                ? current
                : network.ServerBuffer;
        }

        /// <summary>
        /// Subscribe to NickChanged for this network so we can detect when our nick change
        /// has been confirmed by the server.
        /// </summary>
        private void EnsureSubscribedForNickConfirmation(NetworkViewModel network)
        {
            // Nothing is subscribed after disposal. The set Add doubles as the once-per-network
            // check.
            if (_disposed || !_subscribedForNickConfirmation.Add(network))
                return;

            // Any self nick change clears the pending flag, not only the one that was requested.
            // The handler is stored so ReleaseNetwork can unsubscribe exactly this delegate.
            Action<NickChangedEventArgs> handler = e =>
            {
                if (e.IsSelf)
                {
                    _nickChangePending.Remove(network);
                }
            };

            _nickChangedHandlers[network] = handler;
            network.Client.NickChanged += handler;
        }

        /// <summary>
        /// Unsubscribes the nick handler and forgets every per-network marker, saved nick, deopped
        /// channel and away reason for this network.
        /// </summary>
        public void ReleaseNetwork(NetworkViewModel network)
        {
            if (_nickChangedHandlers.Remove(network, out var handler))
                network.Client.NickChanged -= handler;
            _subscribedForNickConfirmation.Remove(network);
            _warningShownAt.Remove(network);
            _autoAwayRequestPendingAt.Remove(network);
            _sentWhileAwayReminderShown.Remove(network);
            _preAwayNicks.Remove(network);
            _deoppedForAway.Remove(network);
            _awayOpRestoreRetryAfter.Remove(network);
            _awayOpRestoreInProgress.Remove(network);
            _nickChangePending.Remove(network);
            _goAwayInProgress.Remove(network);
            _awayRequested.Remove(network);
            _awayRequestedAt.Remove(network);
            _comeBackInProgress.Remove(network);
            _currentAwayReasons.Remove(network);
            _idleAwayOwned.Remove(network);
            _reapplyAwayOnReconnect.Remove(network);
            _reapplyingAway.Remove(network);
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;

            _pollTimer.Stop();
            // The keys are copied because ReleaseNetwork removes entries from this dictionary
            // during the loop. Only networks with a stored nick handler are released here.
            foreach (var network in _nickChangedHandlers.Keys.ToList())
                ReleaseNetwork(network);

            if (ReferenceEquals(Instance, this))
                Instance = null;
        }

        /// <summary>
        /// Runs the go-away steps in order: send AWAY, then optionally switch to the template nick,
        /// then optionally remove own +o in eligible channels. It stops after any send that did not
        /// run on the captured session, or once the request has been cleared.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyGoAwaySideEffectsAsync(NetworkViewModel network, string reason)
        {
            if (!_goAwayInProgress.Add(network))
                return;

            long generation = network.CaptureLiveSessionGeneration();
            // Read before sending. When already away, for example during a reason change, the nick
            // change and deop are skipped.
            bool wasAlreadyAway = network.Client.IsAway;
            if (!network.IsLiveSessionCurrent(generation))
            {
                _goAwayInProgress.Remove(network);
                return;
            }

            try
            {
                var settings = AppSettings.Instance;

                try
                {
                    // A false result means the send did not run on the captured session, so the
                    // request markers are dropped and Poll may retry.
                    if (!await network.TryRunLiveSessionSendAsync(
                            generation,
                            () => network.Client.AwayAsync(reason)))
                    {
                        _awayRequested.Remove(network);
                        _awayRequestedAt.Remove(network);
                        return;
                    }

                    // Recorded only after the send, so the reconnect replay and
                    // GetCurrentAwayReason reflect what was actually sent.
                    _currentAwayReasons[network] = reason;
                    GetLocalStatusBuffer(network).AddLine(MessageKind.System, "",
                        "*** Away requested: " + (string.IsNullOrWhiteSpace(reason) ? "(no reason)" : reason));
                }
                catch (Exception ex)
                {
                    _awayRequested.Remove(network);
                    _awayRequestedAt.Remove(network);
                    _autoAwayRequestPendingAt.Remove(network);
                    GetLocalStatusBuffer(network).AddLine(MessageKind.Error, "",
                        $"*** Could not set away on {network.Profile.Name}: {ex.Message}");
                    return;
                }

                // ComeBack or the 10-second timeout may have cleared the request during the await;
                // then the nick and deop steps are skipped.
                if (!_awayRequested.Contains(network))
                    return;

                // Change nick AFTER the AWAY request is accepted.
                if (!wasAlreadyAway && settings.AutoAwayChangeNick && !_preAwayNicks.ContainsKey(network) &&
                    _nickChangePending.Add(network))
                {
                    var currentNick = network.Client.CurrentNick;
                    // Example: template "{nick}|afk" with nick "ana" gives "ana|afk". The replace
                    // here is case-sensitive, and a template without "{nick}" becomes the whole
                    // new nick.
                    var newNick = settings.AutoAwayNickTemplate.Replace("{nick}", currentNick);
                    if (!string.IsNullOrWhiteSpace(newNick) && newNick != currentNick)
                    {
                        // Saved before sending so the come-back steps can restore it. It is
                        // removed again if the send does not run or throws.
                        _preAwayNicks[network] = currentNick;
                        try
                        {
                            // An exception here is reported but does not return, so the deop step
                            // still runs.
                            if (!await network.TryRunLiveSessionSendAsync(
                                    generation,
                                    () => network.Client.ChangeNickAsync(newNick)))
                            {
                                _preAwayNicks.Remove(network);
                                _nickChangePending.Remove(network);
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            _preAwayNicks.Remove(network);
                            _nickChangePending.Remove(network);
                            GetLocalStatusBuffer(network).AddLine(MessageKind.Error, "",
                                $"*** Auto-away could not change your nick: {ex.Message}");
                        }
                    }
                    else
                    {
                        _nickChangePending.Remove(network);
                    }
                }

                if (!network.IsLiveSessionCurrent(generation) || !_awayRequested.Contains(network))
                    return;

                // Optionally deop from every channel where we currently have channel operator status
                if (!wasAlreadyAway && settings.AutoAwayDeopSelf)
                {
                    // The channel list is copied because the awaits inside the loop can let the
                    // client's channel collection change.
                    foreach (var chan in network.Client.Channels.ToList())
                    {
                        if (!network.IsLiveSessionCurrent(generation) || !_awayRequested.Contains(network))
                            return;

                        if (!IsAwayOpEligible(chan.Key))
                            continue;

                        if (network.Client.TryGetChannelUserState(
                                chan.Value.Name, network.Client.CurrentNick, out var self) &&
                            self.Modes.Contains('o'))
                        {
                            if (!_deoppedForAway.TryGetValue(network, out var deoppedChannels))
                                _deoppedForAway[network] = deoppedChannels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                            // The channel is remembered before -o is sent and forgotten again if
                            // the send fails, so only attempted deops are restored later.
                            deoppedChannels.Add(chan.Key);
                            try
                            {
                                if (!await network.TryRunLiveSessionSendAsync(
                                        generation,
                                        () => network.Client.SetModesAsync(
                                            chan.Key, $"-o {network.Client.CurrentNick}")))
                                {
                                    deoppedChannels.Remove(chan.Key);
                                    return;
                                }

                                GetLocalStatusBuffer(network).AddLine(MessageKind.System, "",
                                    $"*** Away: requested -o in {chan.Key}; awaiting server confirmation.");
                            }
                            catch (Exception ex)
                            {
                                deoppedChannels.Remove(chan.Key);
                                GetLocalStatusBuffer(network).AddLine(MessageKind.Error, "",
                                    $"*** Auto-away could not deop you in {chan.Key}: {ex.Message}");
                            }
                        }
                    }
                }
            }
            finally
            {
                // When the session changed, the idle pending stamp is dropped so Poll can request
                // again on the new session without waiting 10 seconds.
                if (!network.IsLiveSessionCurrent(generation))
                    _autoAwayRequestPendingAt.Remove(network);
                _goAwayInProgress.Remove(network);
            }
        }

        public bool IsUsingAwayNick(NetworkViewModel network)
        {
            return TryRecoverNormalNickFromAwayTemplate(network) != null;
        }

        /// <summary>
        /// Gets the base nick back from an away nick by stripping the template's prefix and suffix.
        /// Example: template "{nick}|afk" and current nick "ana|afk" give prefix "", suffix "|afk",
        /// length 7-0-4=3, and the result "ana".
        /// </summary>
        private static string? TryRecoverNormalNickFromAwayTemplate(NetworkViewModel network)
        {
            var settings = AppSettings.Instance;
            if (!settings.AutoAwayChangeNick)
                return null;

            string current = network.Client.CurrentNick ?? string.Empty;
            string template = settings.AutoAwayNickTemplate ?? string.Empty;
            if (string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(template))
                return null;

            const string placeholder = "{nick}";
            // The placeholder is matched case-insensitively here, unlike the case-sensitive
            // Replace used when the away nick was built.
            int placeholderIndex = template.IndexOf(placeholder, StringComparison.OrdinalIgnoreCase);
            if (placeholderIndex < 0)
                return null;

            string prefix = template[..placeholderIndex];
            string suffix = template[(placeholderIndex + placeholder.Length)..];
            if (current.Length < prefix.Length + suffix.Length ||
                !current.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                !current.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            int recoveredLength = current.Length - prefix.Length - suffix.Length;
            // A nick that is exactly prefix plus suffix leaves nothing to recover, so it returns
            // null.
            if (recoveredLength <= 0)
                return null;

            var recovered = current.Substring(prefix.Length, recoveredLength);
            var configured = network.Profile.Nickname?.Trim();
            // If filling the template with the profile nickname reproduces the current nick, the
            // configured nickname is returned so its original casing is used.
            if (!string.IsNullOrWhiteSpace(configured) &&
                string.Equals(template.Replace(placeholder, configured,
                    StringComparison.OrdinalIgnoreCase), current, StringComparison.OrdinalIgnoreCase))
            {
                return configured;
            }

            return recovered;
        }

        /// <summary>
        /// Sends AWAY with no reason to clear away, then restores the nick, then restores or drops
        /// channel op state. If the unaway send did not run, it returns early and leaves the nick
        /// and op state in place for Poll's self-heal.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyComeBackSideEffectsAsync(NetworkViewModel network)
        {
            if (!_comeBackInProgress.Add(network))
                return;

            long generation = network.CaptureLiveSessionGeneration();
            if (!network.IsLiveSessionCurrent(generation))
            {
                _comeBackInProgress.Remove(network);
                return;
            }
            try
            {
                // Cleared so the next away period can show the still-away reminder again.
                _sentWhileAwayReminderShown.Remove(network);

                try
                {
                    if (!await network.TryRunLiveSessionSendAsync(
                            generation,
                            () => network.Client.AwayAsync(null)))
                    {
                        return;
                    }

                    _currentAwayReasons.Remove(network);
                }
                catch (Exception ex)
                {
                    GetLocalStatusBuffer(network).AddLine(MessageKind.Error, "",
                        $"*** Could not clear away on {network.Profile.Name}: {ex.Message}");
                    return;
                }

                // Restore pre-away nick only after the server accepted the return.
                string? restoreNick = null;
                // A remembered pre-away nick takes priority. Without one, the nick is recovered
                // from the template, which covers away nicks whose saved value was lost.
                bool hadRememberedNick = _preAwayNicks.TryGetValue(network, out var savedNick);
                if (hadRememberedNick)
                {
                    restoreNick = savedNick;
                }
                else
                {
                    // No remembered nick: recover the base nick from the configured away template.
                    restoreNick = TryRecoverNormalNickFromAwayTemplate(network);
                }

                // Must also ignore a server that already gave us the normal nick,
                // not only an empty remembered value.
                if (!string.IsNullOrWhiteSpace(restoreNick) &&
                    !network.Client.IrcEquals(restoreNick, network.Client.CurrentNick) &&
                    _nickChangePending.Add(network))
                {
                    try
                    {
                        if (!await network.TryRunLiveSessionSendAsync(
                                generation,
                                () => network.Client.ChangeNickAsync(restoreNick)))
                        {
                            _nickChangePending.Remove(network);
                            return;
                        }

                        // Only a remembered nick is removed here. A nick recovered from the
                        // template had no entry.
                        if (hadRememberedNick)
                            _preAwayNicks.Remove(network);
                    }
                    catch (Exception ex)
                    {
                        _nickChangePending.Remove(network);
                        // The away command was accepted. Do not revert it merely because a nick race
                        // or services rule prevented our attempted return nick.
                        GetLocalStatusBuffer(network).AddLine(MessageKind.Error, "",
                            $"*** Away was cleared, but TorreTia could not restore your nick: {ex.Message}");
                    }
                }
                else if (hadRememberedNick)
                {
                    // Stale/invalid saved value or already correct nick: clear so the
                    // heal branch does not keep retrying forever.
                    if (string.IsNullOrWhiteSpace(restoreNick) ||
                        network.Client.IrcEquals(restoreNick, network.Client.CurrentNick))
                    {
                        _preAwayNicks.Remove(network);
                    }
                }

                // With reop off, the remembered deopped channels and retry time are discarded, so
                // Poll's op self-heal has nothing left to do.
                if (AppSettings.Instance.AutoAwayReopOnReturn)
                {

                    TaskReliability.Observe(
                        RestoreAwayOpsAsync(network, generation),
                        $"Auto Away restore channel ops ({network.Profile.Name})");
                }
                else
                {
                    _deoppedForAway.Remove(network);
                    _awayOpRestoreRetryAfter.Remove(network);
                }
            }
            finally
            {
                _comeBackInProgress.Remove(network);
            }
        }


        /// <summary>
        /// A blank channel is never excluded. Entries are trimmed and compared case-insensitively.
        /// </summary>
        private static bool IsAwayOpExcluded(string channel)
        {
            if (string.IsNullOrWhiteSpace(channel))
                return false;

            var excluded = AppSettings.Instance.AutoAwayOpExcludedChannels;
            return excluded != null && excluded.Any(x =>
                !string.IsNullOrWhiteSpace(x) &&
                x.Trim().Equals(channel, StringComparison.OrdinalIgnoreCase));
        }


        /// <summary>
        /// Same matching rules as the exclusion check, applied to the include list.
        /// </summary>
        private static bool IsAwayOpIncluded(string channel)
        {
            if (string.IsNullOrWhiteSpace(channel))
                return false;

            var included = AppSettings.Instance.AutoAwayOpIncludedChannels;
            return included != null && included.Any(x =>
                !string.IsNullOrWhiteSpace(x) &&
                x.Trim().Equals(channel, StringComparison.OrdinalIgnoreCase));
        }


        /// <summary>
        /// Exclusion wins over inclusion. With selected-only off, every non-excluded channel is
        /// eligible; with it on, only channels on the include list are.
        /// </summary>
        private static bool IsAwayOpEligible(string channel)
        {
            if (string.IsNullOrWhiteSpace(channel))
                return false;

            if (IsAwayOpExcluded(channel))
                return false;

            return !AppSettings.Instance.AutoAwayOpSelectedChannelsOnly ||
                IsAwayOpIncluded(channel);
        }

        /// <summary>
        /// Builds the ChanServ command text. omitNick gives a bare "OP channel" for the retry.
        /// Otherwise DALnet is checked first, then Anope, then Atheme, and any other network falls
        /// back to "OP channel nick".
        /// </summary>
        private static string BuildChanServSelfOpCommand(NetworkViewModel network, string channel, bool omitNick = false)
        {
            if (omitNick)
                return $"OP {channel}";

            var nick = network.Client.CurrentNick;
            bool isAtheme = string.Equals(network.Client.DetectedServicesSoftware, "Atheme", StringComparison.OrdinalIgnoreCase);
            bool isAnope = string.Equals(network.Client.DetectedServicesSoftware, "Anope", StringComparison.OrdinalIgnoreCase);

            if (network.IsDalnetConnection())
                return DalnetCommands.Op(channel, nick);

            if (isAnope)
                return AnopeCommands.Op(channel, nick);

            if (isAtheme)
                return AthemeCommands.Op(channel, nick);

            return $"OP {channel} {nick}";
        }


        /// <summary>
        /// Posts a status line, then sends the command as a PRIVMSG to the resolved ChanServ
        /// target. Returns whether the send ran on the captured session.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> RequestChanServOpAsync(NetworkViewModel network, long generation, string channel, BufferViewModel status, bool omitNick = false)
        {
            var serviceTarget = network.ResolveServicesTarget("ChanServ");

            var command = BuildChanServSelfOpCommand(network, channel, omitNick);
            status.AddLine(MessageKind.System, "", omitNick
                ? $"*** Away return: retrying ChanServ self-op in {channel} using {command}."
                : $"*** Away return: requesting +o in {channel} from {serviceTarget}.");
            return await network.TryRunLiveSessionSendAsync(
                generation,
                () => network.Client.PrivmsgAsync(serviceTarget, command));
        }
        /// <summary>
        /// Works through each remembered channel in escalating steps: ask ChanServ for op, wait 3
        /// s, retry without the nick, wait 4 s, and if the user is alone in the channel, part and
        /// rejoin, then wait 4 s. Each step checks for +o and drops the channel once it is
        /// restored.
        /// </summary>
        private async System.Threading.Tasks.Task RestoreAwayOpsAsync(NetworkViewModel network, long generation)
        {
            if (!_awayOpRestoreInProgress.Add(network))
                return;

            try
            {
                if (!_deoppedForAway.TryGetValue(network, out var remembered) || remembered.Count == 0)
                    return;

                // Iterates over a copy because channels are removed from remembered inside the
                // loop.
                var channels = remembered.ToList();
                var status = GetLocalStatusBuffer(network);
                status.AddLine(MessageKind.System, "",
                    $"*** Away return: restoring operator status in {channels.Count} channel{(channels.Count == 1 ? "" : "s")}.");

                // A 2-second pause before the first request, after which the session is checked
                // again.
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(2));
                if (!network.IsLiveSessionCurrent(generation))
                    return;

                foreach (var channel in channels)
                {
                    if (!network.IsLiveSessionCurrent(generation))
                        return;

                    // A channel that is no longer eligible under the current settings is dropped
                    // instead of being restored.
                    if (!IsAwayOpEligible(channel))
                    {
                        remembered.Remove(channel);
                        continue;
                    }

                    // The channel is no longer joined, so it is forgotten.
                    if (!network.Client.Channels.TryGetValue(channel, out var channelState))
                    {
                        remembered.Remove(channel);
                        continue;
                    }

                    if (network.Client.TryGetChannelUserState(
                            channel, network.Client.CurrentNick, out var self) &&
                        self.Modes.Contains('o'))
                    {
                        remembered.Remove(channel);
                        GetLocalStatusBuffer(network).AddLine(MessageKind.System, "",
                            $"*** Away return: operator status is already restored in {channel}.");
                        continue;
                    }

                    var localStatus = GetLocalStatusBuffer(network);
                    try
                    {
                        if (!await RequestChanServOpAsync(
                                network,
                                generation,
                                channel,
                                localStatus))
                        {
                            // The send did not run on the captured session. The whole pass ends
                            // here, and the retry time below is not updated.
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        localStatus.AddLine(MessageKind.Error, "",
                            $"*** Away return: could not request ops in {channel}: {ex.Message}");
                        // Only this channel is affected: it stays pending and the loop moves to
                        // the next one.
                        continue;
                    }

                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(3));
                    if (!network.IsLiveSessionCurrent(generation))
                        return;

                    if (network.Client.TryGetChannelUserState(
                            channel, network.Client.CurrentNick, out self) &&
                        self.Modes.Contains('o'))
                    {
                        remembered.Remove(channel);
                        localStatus.AddLine(MessageKind.System, "",
                            $"*** Away return: operator status restored in {channel}.");
                        continue;
                    }

                    try
                    {
                        if (!await RequestChanServOpAsync(
                                network,
                                generation,
                                channel,
                                localStatus,
                                true))
                        {
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        localStatus.AddLine(MessageKind.Error, "",
                            $"*** Away return: ChanServ self-op retry failed in {channel}: {ex.Message}");
                    }

                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(4));
                    if (!network.IsLiveSessionCurrent(generation))
                        return;

                    if (network.Client.TryGetChannelUserState(
                            channel, network.Client.CurrentNick, out self) &&
                        self.Modes.Contains('o'))
                    {
                        remembered.Remove(channel);
                        localStatus.AddLine(MessageKind.System, "",
                            $"*** Away return: operator status restored in {channel}.");
                        continue;
                    }

                    localStatus.AddLine(MessageKind.System, "",
                        $"*** Away return: ChanServ did not restore +o in {channel} on this pass; it will remain pending.");

                    if (!network.Client.Channels.TryGetValue(channel, out var latestState))
                    {
                        remembered.Remove(channel);
                        continue;
                    }

                    // Counts users other than self in the channel.
                    int otherUsers = latestState.Users.Values.Count(u =>
                        !network.Client.IrcEquals(u.Nick, network.Client.CurrentNick));

                    // A user who joins an empty IRC channel is usually given operator status by
                    // the server, so the part/join cycle is tried only when nobody else is
                    // present.
                    if (otherUsers > 0)
                    {
                        localStatus.AddLine(MessageKind.System, "",
                            $"*** Away return: +o has not been restored in {channel} yet; keeping it pending for another ChanServ retry.");
                        continue;
                    }

                    localStatus.AddLine(MessageKind.System, "",
                        $"*** Away return: no other users are in {channel}; cycling once to try to regain channel operator status.");

                    // The join key is looked up before parting and stored again before the join,
                    // so the rejoin can use it.
                    var key = network.GetPreferredJoinKey(channel);

                    // The channel is marked as hopping before PART, and every failure path below
                    // cancels that mark so it is not left set.
                    network.MarkHopping(channel);
                    try
                    {
                        if (!await network.TryRunLiveSessionSendAsync(
                                generation,
                                () => network.Client.PartAsync(channel)))
                        {
                            network.CancelHopping(channel);
                            return;
                        }

                        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(2));
                        if (!network.IsLiveSessionCurrent(generation))
                        {
                            network.CancelHopping(channel);
                            return;
                        }

                        network.RememberJoinKey(channel, key);
                        if (!await network.TryRunLiveSessionSendAsync(
                                generation,
                                () => network.Client.JoinAsync(channel, key)))
                        {
                            network.CancelHopping(channel);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        network.CancelHopping(channel);
                        localStatus.AddLine(MessageKind.Error, "",
                            $"*** Away return: could not cycle {channel}: {ex.Message}");
                        continue;
                    }

                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(4));
                    if (!network.IsLiveSessionCurrent(generation))
                        return;

                    if (network.Client.TryGetChannelUserState(
                            channel, network.Client.CurrentNick, out self) &&
                        self.Modes.Contains('o'))
                    {
                        remembered.Remove(channel);
                        localStatus.AddLine(MessageKind.System, "",
                            $"*** Away return: operator status restored in {channel} after cycling.");
                    }
                    else
                    {
                        localStatus.AddLine(MessageKind.System, "",
                            $"*** Away return: +o is still not restored in {channel}; keeping it pending for another retry.");
                    }
                }

                // An empty set ends restoration for this network. Otherwise Poll waits 30 seconds
                // before trying the remaining channels again.
                if (remembered.Count == 0)
                {
                    _deoppedForAway.Remove(network);
                    _awayOpRestoreRetryAfter.Remove(network);
                }
                else
                {
                    _awayOpRestoreRetryAfter[network] = DateTimeOffset.Now.AddSeconds(30);
                }
            }
            finally
            {
                _awayOpRestoreInProgress.Remove(network);
            }
        }
    }
}
