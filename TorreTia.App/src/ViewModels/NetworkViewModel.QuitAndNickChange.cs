/*
 * Tears down per-channel tracking state, closes buffers, and reacts to IRC quit and nick-change
 * events for one network connection. RemoveProtectionStateForChannel drops every protection and
 * flood tracker entry tied to a channel. RemoveBuffer closes a buffer on the dispatcher thread and
 * clears selection, translation, rename and error references to it. OnUserQuit and OnNickChanged
 * update nick-watch state, channel buffers and clone, WHOIS and operator bookkeeping;
 * OnNickChanged hands query-tab retargeting to FollowOpenQueryNickChange. _bufferIndex,
 * _watchedNicks, _knownOnline and Profile.SidebarBufferOrder are shared across these methods.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using TorreTia.App.Services;
using TorreTia.Core;
using TorreTia.Scripting;

namespace TorreTia.App.ViewModels;

public sealed partial class NetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Composite-keyed trackers are filtered with ChannelMatches against the key's channel element,
    /// and the matching keys are copied with ToList before removal so nothing is removed while Keys
    /// is being enumerated. Trackers keyed by the channel name alone are removed directly, so their
    /// matching depends on each collection's own comparer.
    /// </summary>
    private void RemoveProtectionStateForChannel(string channel)
    {
        // The digest service scopes channels by profile name and host as well as channel.
        ChannelEventDigestService.RemoveChannel(Profile.Name, Profile.Host, channel);
        foreach (var key in _protectionOffenseCounts.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _protectionOffenseCounts.Remove(key);
        foreach (var key in _nicknameProtectionOffenseCounts.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _nicknameProtectionOffenseCounts.Remove(key);
        foreach (var key in _identityProtectionOffenseCounts.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _identityProtectionOffenseCounts.Remove(key);
        foreach (var key in _mentionSpamOffenseCounts.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _mentionSpamOffenseCounts.Remove(key);
        foreach (var key in _inviteSpamOffenseCounts.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _inviteSpamOffenseCounts.Remove(key);
        foreach (var key in _phraseProtectionOffenseCounts.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _phraseProtectionOffenseCounts.Remove(key);
        // CTCP abuse keys carry the channel in their Owner element rather than a Channel element.
        foreach (var key in _ctcpAbuseOffenseCounts.Keys.Where(k => ChannelMatches(k.Owner, channel)).ToList()) _ctcpAbuseOffenseCounts.Remove(key);
        foreach (var key in _joinFloodOffenseCounts.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _joinFloodOffenseCounts.Remove(key);
        foreach (var key in _censorOffenseCounts.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _censorOffenseCounts.Remove(key);
        foreach (var key in _takeoverOffenseCounts.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _takeoverOffenseCounts.Remove(key);
        foreach (var key in _textProtection1OffenseCounts.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _textProtection1OffenseCounts.Remove(key);
        foreach (var key in _textProtection2OffenseCounts.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _textProtection2OffenseCounts.Remove(key);
        foreach (var key in _nickFloodOffenseCounts.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _nickFloodOffenseCounts.Remove(key);
        foreach (var key in _hostNickFloodOffenseCounts.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _hostNickFloodOffenseCounts.Remove(key);
        // Mass nick-flood counts are keyed by channel alone, so one direct Remove is enough.
        _massNickFloodOffenseCounts.Remove(channel);
        foreach (var key in _membershipChurn.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _membershipChurn.Remove(key);
        foreach (var key in _suspiciousNicknameReentries.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _suspiciousNicknameReentries.Remove(key);
        // Simulation output coalescing keys hold the channel in Target.
        foreach (var key in _simulationOutputCoalescing.Keys.Where(k => ChannelMatches(k.Target, channel)).ToList()) _simulationOutputCoalescing.Remove(key);
        foreach (var key in _joinPartTimestamps.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _joinPartTimestamps.Remove(key);
        foreach (var key in _mentionSpamRecentNicks.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _mentionSpamRecentNicks.Remove(key);
        foreach (var key in _inviteSpamTimestamps.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _inviteSpamTimestamps.Remove(key);
        foreach (var key in _ctcpAbuseTimestamps.Keys.Where(k => ChannelMatches(k.Owner, channel)).ToList()) _ctcpAbuseTimestamps.Remove(key);
        foreach (var key in _recentIdentityProtectionMatches.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _recentIdentityProtectionMatches.Remove(key);
        // OnUserQuit stores these under (channel, nick), so the Owner element is the channel name.
        foreach (var key in _recentNetsplitQuits.Keys.Where(k => ChannelMatches(k.Owner, channel)).ToList()) _recentNetsplitQuits.Remove(key);
        foreach (var key in _recentChannelQuits.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _recentChannelQuits.Remove(key);
        _channelQuitBursts.Remove(channel);
        _likelyNetsplitRecoveryUntil.Remove(channel);
        _massJoinTimestamps.Remove(channel);
        _lastMassJoinTrigger.Remove(channel);
        _lastChannelLimitRefresh.Remove(channel);
        _pendingInviteVerifications.Remove(channel);
        _pendingInviteVerificationTokens.Remove(channel);
        foreach (var key in _massDeopTimestamps.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _massDeopTimestamps.Remove(key);
        foreach (var key in _massKickTimestamps.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _massKickTimestamps.Remove(key);
        foreach (var key in _massBanTimestamps.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _massBanTimestamps.Remove(key);
        foreach (var key in _massBanUsersTimestamps.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _massBanUsersTimestamps.Remove(key);
        foreach (var key in _textFloodBytes.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _textFloodBytes.Remove(key);
        foreach (var key in _textScrollTimestamps.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _textScrollTimestamps.Remove(key);
        foreach (var key in _noticeFloodTimestamps.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _noticeFloodTimestamps.Remove(key);
        foreach (var key in _repeatingTracking.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _repeatingTracking.Remove(key);
        foreach (var key in _attributeFloodCounts.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _attributeFloodCounts.Remove(key);
        foreach (var key in _nickFloodTimestamps.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _nickFloodTimestamps.Remove(key);
        foreach (var key in _hostNickFloodTimestamps.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _hostNickFloodTimestamps.Remove(key);
        _massNickFloodEvents.Remove(channel);
        foreach (var key in _comboFlagHits.Keys.Where(k => ChannelMatches(k.Channel, channel)).ToList()) _comboFlagHits.Remove(key);
        _observedBans.Remove(channel);
        _pendingDefaultProtectionSimulation.Remove(channel);
        _pendingDefaultProtectionSimulationTokens.Remove(channel);
        _silentModeRequests.Remove(channel);
        _silentModeRequestTokens.Remove(channel);
        // This set is keyed by the folded identifier from Client.FoldIrcIdentifier, unlike the raw
        // channel names used above; Client must be non-null when this runs.
        _silentModeRequestedThisSession.Remove(Client!.FoldIrcIdentifier(channel));
        _hoppingChannels.Remove(channel);
        _hopRequestTokens.Remove(channel);
    }

    /// <summary>
    /// On the UI thread the removal runs at once; from any other thread it is queued through
    /// DispatchIfActive, so an off-thread caller cannot assume the buffer is gone when this
    /// returns.
    /// </summary>
    public void RemoveBuffer(BufferViewModel buf)
    {
        Action remove = () =>
        {
            // Scroll position is recorded before CloseBufferNow retires the buffer.
            SaveScrollPosition(buf);
            // Retires the buffer, takes it out of Buffers and the index, and selects its neighbour
            // when it was the active one.
            CloseBufferNow(buf);
            // Muted notification settings are keyed by the buffer id that
            // NotificationCenterViewModel derives from the profile and buffer.
            _mutedBufferNotificationTypes.TryRemove(NotificationCenterViewModel.BufferId(Profile, buf), out _);
            // Channel names are compared case-insensitively, so "#Chat" also removes a saved
            // "#chat".
            _openProfileChannels.RemoveAll(c => string.Equals(c, buf.Target, StringComparison.OrdinalIgnoreCase));
            // The buffer kind is not checked, so both the "channel:" and "query:" sidebar entries
            // for this target are dropped; the following save writes the pruned lists.
            Profile.SidebarBufferOrder.RemoveAll(w => string.Equals(w, "channel:" + buf.Target, StringComparison.OrdinalIgnoreCase) || string.Equals(w, "query:" + buf.Target, StringComparison.OrdinalIgnoreCase));
            AppSettings.Instance.TrySave();
            // The scroll position was already saved above, so capture is suppressed while
            // selection falls back to ServerBuffer, then re-enabled.
            if (ReferenceEquals(_selectedBuffer, buf)) { _suppressScrollCapture = true; SelectedBuffer = ServerBuffer; _suppressScrollCapture = false; }
            // Translation input bound to this buffer is switched off, and change notifications are
            // raised for the dependent properties because the backing fields are written directly.
            if (ReferenceEquals(_translationInputTarget, buf)) { _translationInputTarget = null; _isTranslationInputEnabled = false; _translationInputLongMessageBypassTarget = null; OnPropertyChanged(nameof(IsTranslationInputEnabled)); OnPropertyChanged(nameof(CanShowTranslationInputPopOutWindow)); OnPropertyChanged(nameof(PreviewBroadcastText)); }
            if (ReferenceEquals(_renameDraftBuffer, buf)) IsRenameWindowOpen = false;
            if (ReferenceEquals(_pendingConnectionErrorBuffer, buf))
            {
                PendingConnectionError = null;
            }
            // Totals are recomputed only after the buffer has left the collections.
            UpdateUnreadTotals();
        };
        if (_dispatcher.CheckAccess())
        {
            remove();
            return;
        }
        DispatchIfActive(remove, DispatcherPriority.Normal);
    }


    private void OnUserQuit(UserQuitEventArgs e)
    {
        // Tracker pressure is checked before new quit entries are added below.
        MaybeRelieveTransientTrackerPressure();
        // The hostmask suffix appears only when the setting is on and the server supplied a user
        // host.
        var hostStr = AppSettings.Instance.ShowHostmasks && e.UserHost != null ? $" ({e.UserHost})" : "";
        var reasonStr = string.IsNullOrEmpty(e.Reason) ? "" : $" ({e.Reason})";

        var wasNetsplitQuit = IsNetsplitQuitReason(e.Reason);

        // The && chain calls _knownOnline.Remove for every watched nick even when offline notices
        // are turned off; Remove returns true only if the nick was marked online, so each online
        // period yields at most one offline notice.
        if (_watchedNicks.Contains(e.Nick) && _knownOnline.Remove(e.Nick) && AppSettings.Instance.NickWatchNotifyOffline)
        {
            EnsureBufferVisible(NotifyBuffer);
            var reason = string.IsNullOrWhiteSpace(e.Reason) ? "" : $" ({e.Reason})";
            NotifyBuffer.AddLine(MessageKind.System, "", $"*** {e.Nick} has gone offline{reason}.", null, false, true);
        }

        // Quit events list the channels the nick shared with us; only entries that resolve to
        // channel buffers are updated.
        foreach (var chName in e.AffectedChannels)
        {
            if (_bufferIndex.TryGetValue(chName, out var buf) && buf.Kind == BufferKind.Channel)
            {
                if (AppSettings.Instance.ShowJoinPartQuit && !ShouldHideIgnoredChannelEvent(e.Nick))
                    buf.AddLine(MessageKind.Quit, "", $"*** {e.Nick}{hostStr} has quit{reasonStr}", nickSender: e.Nick);
                    
                // The user list refreshes even when the quit line itself is hidden by settings or
                // ignores.
                buf.RefreshUsers();
                // The clone-warning entry for (channel, nick) is cleared in both branches, so a
                // returning nick can be warned again.
                _cloneWarned.Remove((chName, e.Nick));
                // Netsplit quits are timestamped per (channel, nick);
                // RemoveProtectionStateForChannel clears them with the channel.
                if (wasNetsplitQuit)
                    _recentNetsplitQuits[(chName, e.Nick)] = DateTimeOffset.Now;
                // Every quit in a channel buffer goes to netsplit tracking along with the netsplit
                // flag, not only the netsplit-shaped ones.
                TrackPotentialNetsplitQuit(chName, e.Nick, wasNetsplitQuit);
            }
            else
                _cloneWarned.Remove((chName, e.Nick));
        }
    }

    // A netsplit quit has exactly the reason shape "<lost server> <hub server>"; normal quits are
    // free-form text. Require two dotted, whitespace-free tokens so an ordinary one-space quit
    // message (e.g. "Let's go now") is not mistaken for a netsplit.
    private static bool IsNetsplitQuitReason(string? reason)
    {
        if (string.IsNullOrEmpty(reason)) return false;
        // RemoveEmptyEntries collapses repeated spaces: "hub.example.net  leaf.example.org" gives
        // two dotted parts and returns true, while "going home." gives two parts whose first has
        // no dot and returns false.
        var parts = reason.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2 && parts[0].Contains('.') && parts[1].Contains('.');
    }

    private void FollowOpenQueryNickChange(string oldNick, string newNick)
    {
        // Blank nicks and case-only changes such as "Bob" to "bob" leave the tab as it is.
        if (string.IsNullOrWhiteSpace(oldNick) || string.IsNullOrWhiteSpace(newNick) || string.Equals(oldNick, newNick, StringComparison.OrdinalIgnoreCase)) return;
        // Only a buffer of kind Query is retargeted; a channel buffer under the same key is
        // ignored.
        if (!_bufferIndex.TryGetValue(oldNick, out var queryBuffer) || queryBuffer.Kind != BufferKind.Query) return;

        // Do not retarget a private-message tab into a second conversation that
        // already exists under the same new name.
        if (_bufferIndex.TryGetValue(newNick, out var existing) && !ReferenceEquals(existing, queryBuffer))
        {
            queryBuffer.AddLine(MessageKind.Nick, "", $"*** {oldNick} is now known as {newNick}. A separate {newNick} conversation is already open, so this older tab was kept unchanged.", nickSender: oldNick);
            return;
        }

        // The entry removed must be the buffer found earlier; if the index changed in between,
        // nothing more is done.
        if (!_bufferIndex.TryRemove(oldNick, out var removed) || !ReferenceEquals(removed, queryBuffer)) return;
        if (!_bufferIndex.TryAdd(newNick, queryBuffer))
        {
            // Extremely unlikely unless another dispatcher callback raced in after
            // the existence check above. Put the original buffer back wholesale.
            _bufferIndex.TryAdd(oldNick, queryBuffer);
            queryBuffer.AddLine(MessageKind.Nick, "", $"*** {oldNick} is now known as {newNick}.", nickSender: oldNick);
            return;
        }

        // The buffer is renamed only after the index holds it under the new nick.
        queryBuffer.RenameConversation(newNick);
        queryBuffer.RenameTypingNick(oldNick, newNick);

        var oldEntry = "query:" + oldNick;
        var newEntry = "query:" + newNick;
        // Every sidebar entry matching "query:" plus the old nick, in any case, becomes the new
        // entry; RequestSave below persists the order.
        for (var i = 0; i < Profile.SidebarBufferOrder.Count; i++)
        {
            if (string.Equals(Profile.SidebarBufferOrder[i], oldEntry, StringComparison.OrdinalIgnoreCase))
                Profile.SidebarBufferOrder[i] = newEntry;
        }
        // A rename may rewrite the same "query:<nick>" token more than once, so collapse
        // exact sidebar-order duplicates before saving.
        Profile.SidebarBufferOrder = Profile.SidebarBufferOrder
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        NotificationCenter.RequestSave();

        // The private-message translation language follows the conversation
        // under its new nick just like sidebar order.
        var notificationNetwork = Client!.NetworkName ?? Profile.Name;
        // Settings are saved only when a stored source language was actually moved.
        if (AppSettings.Instance.MovePrivateMessageTranslationSourceLanguage(notificationNetwork, oldNick, newNick))
            AppSettings.Instance.TrySave();

        queryBuffer.AddLine(MessageKind.Nick, "", $"*** {oldNick} is now known as {newNick}. This private-message tab will continue under the new nick.", nickSender: oldNick);
    }

    private void OnNickChanged(NickChangedEventArgs e)
    {
        MaybeRelieveTransientTrackerPressure();

        // Server buffer
        if (e.IsSelf)
        {
            ServerBuffer.AddLine(MessageKind.System, "", $"*** You changed nickname from {e.OldNick} to {e.NewNick}.");
        }
        
        if (!e.IsSelf)
        {
            // Both nicks are checked before any state changes, so a change between two watched
            // nicks follows the old-nick branch.
            var watchedOld = _watchedNicks.Contains(e.OldNick);
            var watchedNew = _watchedNicks.Contains(e.NewNick);
            if (watchedOld)
            {
                // The watch follows the old nick regardless of the notification setting.
                FollowWatchedNickChange(e.OldNick, e.NewNick);
                if (AppSettings.Instance.NickWatchNotifyNickChanges)
                {
                    EnsureBufferVisible(NotifyBuffer);
                    NotifyBuffer.AddLine(MessageKind.System, "", $"*** Nick Watch: {e.OldNick} is now known as {e.NewNick}; continuing to watch the new nick.", null, false, true);
                }
            }
            else if (watchedNew && AppSettings.Instance.NickWatchNotifyNickChanges)
            {
                // When nick-change notices are off, a change into a watched nick does not mark it
                // online here.
                _knownOnline.Add(e.NewNick);
                EnsureBufferVisible(NotifyBuffer);
                NotifyBuffer.AddLine(MessageKind.System, "", $"*** Nick Watch: {e.OldNick} changed into watched nick {e.NewNick}.", null, false, true);
            }
        }

        if (!e.IsSelf)
        {
            // Held WHOIS output is keyed by the folded old nick; the recent-WHOIS entry is dropped
            // and the held lines are flushed under the old nick.
            var heldFolded = Client!.FoldIrcIdentifier(e.OldNick);
            if (_heldForWhois.ContainsKey(heldFolded))
            {
                _recentWhois.Remove(heldFolded);
                FlushHeld(e.OldNick, null);
            }

            FollowOpenQueryNickChange(e.OldNick, e.NewNick);

            // Known-operator status moves to the new nick only if the old nick had it.
            if (_knownOperNicks.Remove(e.OldNick))
                _knownOperNicks.Add(e.NewNick);
            _cloneOperStatusCheckedNicks.Remove(Client!.FoldIrcIdentifier(e.OldNick));
            _pendingCloneCheck.Remove(e.OldNick);
        }

        // Each channel is looked up by the new nick, so this relies on the client's channel state
        // already holding the renamed user; channels where that nick is absent are skipped.
        foreach (var channel in Client!.Channels.Values)
        {
            if (!Client.TryGetChannelUserState(channel.Name, e.NewNick, out var user))
                continue;
            if (_bufferIndex.TryGetValue(channel.Name, out var buf) && buf.Kind == BufferKind.Channel)
            {
                if (e.IsSelf)
                {
                    buf.AddLine(MessageKind.Nick, "", $"*** You changed nickname from {e.OldNick} to {e.NewNick}.");
                }
                else if (AppSettings.Instance.ShowJoinPartQuit && !ShouldHideIgnoredChannelEvent(e.OldNick) && !ShouldHideIgnoredChannelEvent(e.NewNick))
                    buf.AddLine(MessageKind.Nick, "", $"*** {e.OldNick} is now known as {e.NewNick}", nickSender: e.OldNick);
                
                // The user list refreshes even when the nick line is hidden.
                buf.RefreshUsers();

                if (AppSettings.Instance.AliasTrackerEnabled && !string.IsNullOrEmpty(user.Host))
                {
                    // Both nicks are recorded against the same user-and-host identity, so the
                    // alias tracker links them.
                    var identityKey = AliasTrackerIdentityKey(user.User, user.Host);
                    RecordAlias(identityKey, e.OldNick);
                    RecordAlias(identityKey, e.NewNick);
                }

                // Check protections.
                if (!e.IsSelf && !string.IsNullOrEmpty(user.Host) && AppSettings.Instance.ChannelProtectionEnabled)
                {
                    CheckNicknameProtection(channel.Name, e.NewNick, buf, null, false);
                    CheckNickFlood(channel.Name, e.NewNick, user.User, user.Host, buf);
                }
            }
        }
    }
}
