/*
 * Detects "Now Playing" URL announcements, shows translations of incoming lines, and checks
 * invites by sending NAMES and warning if the channel stays silent. It counts messages per sender
 * in sliding time windows to auto-ignore self, CTCP, DCC and notice floods, and to warn about or
 * kick channel message floods. The flood checks share one pattern: a per-key queue of timestamps
 * is pruned to the window, compared with a threshold, then cleared when it fires. Historical ZNC
 * playback is held in bounded queues and replayed on the dispatcher in slices. Work started
 * asynchronously captures the live-session generation first and rechecks it before touching
 * buffers, so results from a replaced session are dropped.
 */
using System.Text.RegularExpressions;
using System.Windows;
using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.ViewModels;

/// <summary>
/// Represents a single IRC network and its buffers.
/// </summary>
public sealed partial class NetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Accepts only a "Now Playing" announcement whose final token is an HTTP(S) URL.
    /// Normal chat and song text without a URL are intentionally ignored.
    /// </summary>
    private static bool TryGetAdvertisedNowPlayingUrl(string text, out string url)
    {
        // Cleared first so every false return leaves the out value defined.
        url = "";
        // Formatting codes are stripped before the marker test so colour or bold codes cannot hide
        // the marker, and the trim keeps trailing spaces from making the last token empty.
        string display = MircTextFormatter.StripFormatting(text).Trim();
        const string marker = "♫ Now Playing:";
        if (!display.StartsWith(marker, StringComparison.OrdinalIgnoreCase)) return false;
        // The URL candidate is only the token after the last space; any earlier URL in the line is
        // ignored.
        int separator = display.LastIndexOf(' ');
        if (separator < 0 || separator + 1 >= display.Length) return false;
        // An absolute URI is required, so a plain last word such as a song title fails here and
        // the method returns false.
        if (!Uri.TryCreate(display[(separator + 1)..].Trim(), UriKind.Absolute, out var uri)) return false;
        // Only http and https pass; any other scheme that parses as absolute is rejected.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return false;
        // The parsed URI's absolute form is returned, not the raw token text.
        url = uri.AbsoluteUri;
        return true;
    }

    /// <summary>
    /// Translates one received line after it is displayed, and either attaches the result to the
    /// original line as a hover preview or inserts a translation row under it.
    /// </summary>
    private async Task ShowTranslationIfNeededAsync(BufferViewModel buf, MessageLine originalLine, string rawText, long sessionGeneration)
    {
        // The cancellation source is tied to the session generation, and disposing it at the end
        // of the block covers the whole awaited translation.
        using (var cancellation = CreateLiveSessionCancellation(sessionGeneration))
        {
            if (cancellation.IsCancellationRequested || buf.IsRetired) return;
            var plainText = MircTextFormatter.StripFormatting(rawText);
            var settings = AppSettings.Instance;
            // Falls back to the profile name when the client has no network name, so per-channel
            // language settings still resolve.
            var networkName = Client.NetworkName ?? Profile.Name;
            // Channels and queries use their own configured source language; any other buffer kind
            // lets the service auto-detect.
            var sourceLanguage = buf.Kind switch
            {
                BufferKind.Channel => settings.GetTranslationSourceLanguage(networkName, buf.Name),
                BufferKind.Query => settings.GetPrivateMessageTranslationSourceLanguage(networkName, buf.Name),
                _ => "auto",
            };
            var (translated, detectedCode, _) = await TranslationService.TranslateIfDifferentLanguageAsync(
                plainText,
                settings.TranslationTargetLanguage,
                sourceLanguage,
                cancellation.Token);
            // Everything is checked again after the await, because the session can change or the
            // buffer can be retired or removed while the translation call runs.
            if (translated is null || detectedCode is null || cancellation.IsCancellationRequested
                || !IsLiveSessionCurrent(sessionGeneration) || buf.IsRetired || !Buffers.Contains(buf)) return;
            // The detected language and time are stored on the buffer even in hover-preview mode.
            buf.LastDetectedTranslationSourceCode = detectedCode;
            buf.LastDetectedTranslationSourceAt = DateTimeOffset.UtcNow;
            var languageName = TranslationService.LanguageName(detectedCode);

            // In hover-preview mode, no row is added; the translation is only attached to the
            // original line.
            if (settings.TranslationHoverPreview)
            {
                // The same live checks are repeated inside the dispatched action because it runs
                // later, when the buffer may have gone.
                DispatchIfActive(() =>
                {
                    if (!IsLiveSessionCurrent(sessionGeneration) || buf.IsRetired || !Buffers.Contains(buf)) return;
                    originalLine.TranslationPreviewLanguageCode = detectedCode;
                    originalLine.TranslationPreviewLanguage = languageName;
                    originalLine.TranslationPreviewText = translated;
                });
                return;
            }

            // Format-control delimiters make this generated row visually secondary
            // without disturbing later mIRC formatting in the translation itself.
            var bubbleText = $"\x1D↳ Translated from {languageName}: {translated}\x1D";
            DispatchIfActive(() =>
            {
                if (!IsLiveSessionCurrent(sessionGeneration) || buf.IsRetired || !Buffers.Contains(buf)) return;
                // Inserted directly after the original line, so the translation stays beside it
                // even if other lines arrived during the call.
                buf.InsertLineAfter(
                    originalLine,
                    MessageKind.Translation,
                    "",
                    bubbleText,
                    DateTimeOffset.Now);
            });
        }
    }

    /// <summary>
    /// Reports the last invite only when both channel and nick are non-empty and it is at most ten
    /// minutes old; the out values are filled even when it returns false.
    /// </summary>
    public bool TryGetRecentInvite(out string channel, out string nick, out DateTimeOffset receivedAt)
    {
        channel = _lastInviteChannel;
        nick = _lastInviteNick;
        receivedAt = _lastInviteAt;
        return channel.Length > 0 && nick.Length > 0
            && DateTimeOffset.Now - receivedAt <= TimeSpan.FromMinutes(10);
    }

    /// <summary>
    /// Adds the nick to the global invite ignore list once, using a case-insensitive comparison,
    /// and saves settings even when the nick was already listed.
    /// </summary>
    public void IgnoreInviteSender(string nick)
    {
        nick = (nick ?? string.Empty).Trim();
        if (nick.Length == 0) return;
        var entries = AppSettings.Instance.GlobalIgnoredInviteNicks;
        if (!entries.Any(p => string.Equals(p, nick, StringComparison.OrdinalIgnoreCase)))
            entries.Add(nick);
        AppSettings.Instance.TrySave();
    }

    /// <summary>
    /// Starts a NAMES check for an invited channel; the inviter is stored per channel and a token
    /// marks the current round.
    /// </summary>
    private void VerifyInvite(string channel, string inviterNick)
    {
        _pendingInviteVerifications[channel] = inviterNick;

        // A repeated invite for the same channel simply refreshes the expected inviter
        // without queuing duplicate NAMES traffic or duplicate delayed alarms.
        if (_pendingInviteVerificationTokens.ContainsKey(channel)) return;
        // The token lets the error handler and the delayed check tell whether they still own this
        // channel's round.
        var token = NextOneShotRequestToken();
        _pendingInviteVerificationTokens[channel] = token;
        // Generation is captured now so the send and the delayed alarm are skipped if the live
        // session is replaced.
        var inviteSessionGeneration = CurrentLiveSessionGeneration;
        TaskReliability.Observe(VerifyInviteAsync(channel, token, inviteSessionGeneration), "Invite NAMES verification");
    }

    /// <summary>
    /// Sends NAMES for the channel, then warns after five seconds if the pending inviter entry has
    /// not been removed.
    /// </summary>
    private async Task VerifyInviteAsync(string channel, long token, long inviteSessionGeneration)
    {
        try
        {
            if (!IsLiveSessionCurrent(inviteSessionGeneration)) return;
            var sent = await TryRunLiveSessionSendAsync(
                inviteSessionGeneration,
                () => Client.SendRawAsync("NAMES " + channel));
            if (!sent) return;
        }
        catch (Exception ex)
        {
            // On a send failure, pending state is cleared only if this round's token is still
            // current, and a message is shown only while connected.
            DispatchIfActive(() =>
            {
                if (!_pendingInviteVerificationTokens.TryGetValue(channel, out var currentToken) || currentToken != token) return;
                _pendingInviteVerificationTokens.Remove(channel);
                _pendingInviteVerifications.Remove(channel);
                if (State == ConnectionState.Connected)
                    ServerBuffer.AddLine(
                        MessageKind.System,
                        "",
                        "*** Invite check: couldn't verify " + channel + ": " + ex.Message);
            });
            return;
        }

        // The five-second wait runs only for the captured session generation.
        await RunDelayedForLiveSessionAsync(TimeSpan.FromSeconds(5), inviteSessionGeneration, () =>
        {
            // A missing or different token means this round was already settled or replaced, so it
            // does nothing.
            if (!_pendingInviteVerificationTokens.TryGetValue(channel, out var currentToken) || currentToken != token) return;
            _pendingInviteVerificationTokens.Remove(channel);
            // Remove returns false when the pending entry has already been cleared, and in that
            // case no trap warning is shown.
            if (!_pendingInviteVerifications.Remove(channel)) return;
            ServerBuffer.AddLine(
                MessageKind.System,
                "",
                "*** Invite check: " + channel + " didn't respond - possible invite trap.",
                suppressResponseTracker: true);
        });
    }

    /// <summary>
    /// Counts this sender's messages in a sliding window and auto-ignores their private messages
    /// when the count reaches the threshold. For example, with threshold 5 and window 10s, the
    /// fifth message within 10 seconds triggers.
    /// </summary>
    private void CheckSelfProtection(string nick)
    {
        var threshold = AppSettings.Instance.SelfProtectionThreshold;
        var window = TimeSpan.FromSeconds(AppSettings.Instance.SelfProtectionWindowSeconds);

        if (!_selfMessageHistory.TryGetValue(nick, out var queue))
        {
            queue = new Queue<DateTimeOffset>();
            _selfMessageHistory[nick] = queue;
        }

        var now = DateTimeOffset.Now;
        // The new timestamp is added before pruning, and entries exactly one window old are kept
        // because the test is strictly greater than.
        queue.Enqueue(now);
        while (queue.Count > 0 && now - queue.Peek() > window) queue.Dequeue();

        // A threshold of 1 or less fires on the first message.
        if (queue.Count < threshold) return;
        // History is dropped when the check fires, so counting starts again from zero.
        _selfMessageHistory.Remove(nick);

        // A sender who is already ignored produces no second notice.
        if (IsIgnoringPrivates(nick)) return;

        IgnorePrivates(nick);
        NotificationCenter.RequestSave();
        ServerBuffer.AddLine(
            MessageKind.System,
            "",
            $"*** Self protection: auto-ignored {nick}'s private messages ({threshold} within {(int)window.TotalSeconds}s).",
            suppressResponseTracker: true);
    }

    private void ChangeNickRandomlyIfConfigured()
    {
        if (!AppSettings.Instance.ChangeNickRandomlyOnProtectionTrigger) return;
        // The upper bound of Random.Next is exclusive, so the suffix is a five-digit number from
        // 10000 to 99998.
        var suffix = Random.Shared.Next(10000, 99999);
        var guest = $"Guest{suffix}";
        ObserveLiveSessionSend(() => Client.ChangeNickAsync(guest), "Guest nick fallback");
    }

    /// <summary>
    /// Same sliding-window count as above for CTCP requests, and it can also switch to a guest
    /// nick. Already ignored senders return before being counted.
    /// </summary>
    private void CheckCtcpFlood(string nick)
    {
        if (!AppSettings.Instance.CtcpFloodProtectionEnabled) return;
        if (IsIgnoringPrivates(nick)) return;

        var threshold = AppSettings.Instance.CtcpFloodCount;
        var window = TimeSpan.FromSeconds(AppSettings.Instance.CtcpFloodWindowSeconds);

        if (!_ctcpFloodHistory.TryGetValue(nick, out var queue))
        {
            queue = new Queue<DateTimeOffset>();
            _ctcpFloodHistory[nick] = queue;
        }

        var now = DateTimeOffset.Now;
        queue.Enqueue(now);
        while (queue.Count > 0 && now - queue.Peek() > window) queue.Dequeue();

        if (queue.Count < threshold) return;
        _ctcpFloodHistory.Remove(nick);

        IgnorePrivates(nick);
        ChangeNickRandomlyIfConfigured();
        NotificationCenter.RequestSave();
        ServerBuffer.AddLine(
            MessageKind.System,
            "",
            $"*** CTCP flood protection: auto-ignored {nick} ({threshold} CTCP requests within {(int)window.TotalSeconds}s).",
            suppressResponseTracker: true);
    }

    /// <summary>
    /// Returns true when the DCC offer should be suppressed, and false to let it proceed.
    /// </summary>
    private bool CheckDccFlood(string nick)
    {
        // Offers from an already ignored sender are suppressed without being counted.
        if (IsIgnoringPrivates(nick)) return true;
        // The ignore check comes first, so offers from ignored senders are suppressed even with
        // flood protection turned off.
        if (!AppSettings.Instance.DccFloodProtectionEnabled) return false;

        var threshold = AppSettings.Instance.DccFloodOfferCount;
        var window = TimeSpan.FromSeconds(AppSettings.Instance.DccFloodWindowSeconds);

        if (!_dccFloodHistory.TryGetValue(nick, out var queue))
        {
            queue = new Queue<DateTimeOffset>();
            _dccFloodHistory[nick] = queue;
        }

        var now = DateTimeOffset.Now;
        queue.Enqueue(now);
        while (queue.Count > 0 && now - queue.Peek() > window) queue.Dequeue();

        // Below the threshold, the offer is allowed, but its timestamp stays counted.
        if (queue.Count < threshold) return false;
        _dccFloodHistory.Remove(nick);

        IgnorePrivates(nick);
        ChangeNickRandomlyIfConfigured();
        NotificationCenter.RequestSave();
        ServerBuffer.AddLine(
            MessageKind.System,
            "",
            $"*** DCC flood protection: auto-ignored {nick} ({threshold} DCC offers within {(int)window.TotalSeconds}s).",
            suppressResponseTracker: true);
        return true;
    }

    /// <summary>
    /// Same sliding-window count for private notices; disabled protection or an already ignored
    /// sender skips counting.
    /// </summary>
    private void CheckPrivateNoticeFlood(string nick)
    {
        if (!AppSettings.Instance.NoticeFloodProtectionEnabled) return;
        if (IsIgnoringPrivates(nick)) return;

        var threshold = AppSettings.Instance.NoticeFloodCount;
        var window = TimeSpan.FromSeconds(AppSettings.Instance.NoticeFloodWindowSeconds);

        if (!_privateNoticeFloodHistory.TryGetValue(nick, out var queue))
        {
            queue = new Queue<DateTimeOffset>();
            _privateNoticeFloodHistory[nick] = queue;
        }

        var now = DateTimeOffset.Now;
        queue.Enqueue(now);
        while (queue.Count > 0 && now - queue.Peek() > window) queue.Dequeue();

        if (queue.Count < threshold) return;
        _privateNoticeFloodHistory.Remove(nick);

        IgnorePrivates(nick);
        ChangeNickRandomlyIfConfigured();
        NotificationCenter.RequestSave();
        ServerBuffer.AddLine(
            MessageKind.System,
            "",
            $"*** Notice flood protection: auto-ignored {nick} ({threshold} notices within {(int)window.TotalSeconds}s).",
            suppressResponseTracker: true);
    }

    /// <summary>
    /// Returns a plain reason only when a valid exact exception or an existing immunity rule
    /// would normally prevent punishment.
    /// </summary>
    private string? GetProtectionExemptionReason(ChannelProtectionProfile profile, string channel, string category,
        string nick, ChannelUser user, string? host = null)
    {
        // An exact protection exception is checked before immunity and takes precedence; the
        // user's known host is preferred over the passed host.
        if (ProtectionExceptionMatcher.FindMatch(profile, category, nick, user.User, user.Host ?? host, user.Account).HasValue)
            return "protection exception";
        if (IsProtectionImmune(profile, user, nick))
        {
            // The generic wording is used when no specific immunity reason is available.
            var reason = GetProtectionImmunityReason(channel, user) ?? "protection immunity";
            return "immune (" + reason + ")";
        }
        return null;
    }

    /// <summary>
    /// Reports that a simulated trigger would have been exempt, choosing "is" or "matches a"
    /// wording based on whether the reason begins with "immune (".
    /// </summary>
    private static void ReportSimulationExemption(BufferViewModel buf, string category,
        string triggerText, string exemptionReason,
        IReadOnlyList<CensoredWordSpan> triggerCensoredWords = null)
    {
        var reason = exemptionReason.StartsWith("immune (", StringComparison.OrdinalIgnoreCase)
            ? "the user is " + exemptionReason
            : "the user matches a " + exemptionReason;
        var prefix = "*** [SIMULATION] " + category + ": ";
        var text = $"{prefix}{triggerText} No action would be taken because {reason}.";
        IReadOnlyList<CensoredWordSpan> spans = null;
        // Censored spans index into triggerText, which follows the prefix in the final line, so
        // each start is shifted by the prefix length. For the prefix "*** [SIMULATION] Message
        // Flood: ", a span at 0 moves to 32.
        if (triggerCensoredWords?.Count > 0)
            spans = triggerCensoredWords
                .Select(span => new CensoredWordSpan(prefix.Length + span.Start, span.Length, span.OriginalText))
                .ToArray();
        buf.AddLine(MessageKind.System, "", text, censoredWordSpans: spans);
    }

    /// <summary>
    /// Counts messages per channel and nick, warns once at the warn threshold, and kicks or
    /// simulates a kick at the kick threshold.
    /// </summary>
    private void CheckChannelFlood(string channel, string nick, BufferViewModel buf, string triggerText)
    {
        var profile = GetProtectionProfile(channel);
        if (profile.Mode == ProtectionRunMode.Off) return;
        // Nothing is counted unless the client is itself in the channel and knows the sender as a
        // member.
        if (!Client.TryGetChannelState(channel, out var c) || !Client.IsChannelUser(c.Name, Client.CurrentNick))
            return; // not in channel
        if (!Client.TryGetChannelUserState(c.Name, nick, out var user)) return;

        var key = (channel, nick);
        // Outside Simulation, an exempt user's history and warned flag are cleared and nothing is
        // counted. In Simulation, exempt users are still counted so the report can show what would
        // have happened.
        var exemptionReason = GetProtectionExemptionReason(profile, channel, "Message Flood", nick, user, user.Host);
        if (exemptionReason != null && profile.Mode != ProtectionRunMode.Simulation)
        {
            _channelFloodHistory.Remove(key);
            _channelFloodWarned.Remove(key);
            return;
        }

        var settings = AppSettings.Instance;
        var window = TimeSpan.FromSeconds(settings.ChannelFloodWindowSeconds);

        if (!_channelFloodHistory.TryGetValue(key, out var queue))
        {
            queue = new Queue<DateTimeOffset>();
            _channelFloodHistory[key] = queue;
        }

        var now = DateTimeOffset.Now;
        queue.Enqueue(now);
        while (queue.Count > 0 && now - queue.Peek() > window) queue.Dequeue();

        // The kick threshold is tested before the warn threshold, and clearing the warned flag
        // lets the next burst warn again.
        if (queue.Count >= settings.ChannelFloodKickThreshold)
        {
            _channelFloodHistory.Remove(key);
            _channelFloodWarned.Remove(key);
            // In Simulation, an exempt user only gets the exemption report, with no simulated kick
            // line or event record.
            if (profile.Mode == ProtectionRunMode.Simulation && exemptionReason != null)
            {
                ReportSimulationExemption(buf, "Message Flood",
                    $"{nick} reached the message-flood kick threshold ({settings.ChannelFloodKickThreshold} messages within {(int)window.TotalSeconds}s).",
                    exemptionReason);
                return;
            }
            var canKick = CanModerate(channel);
            // With no recognised operator status, the kick is reported as simulated even in a live
            // mode, and the event log records it as skipped rather than simulated.
            if (profile.Mode == ProtectionRunMode.Simulation || !canKick)
            {
                var reason = profile.Mode == ProtectionRunMode.Simulation
                    ? "profile is in Simulation mode"
                    : "TorreTia has no recognised channel operator privileges at the time of detection";
                buf.AddLine(MessageKind.System, "",
                    $"*** [SIMULATION] Message Flood: {nick} reached {settings.ChannelFloodKickThreshold} messages " +
                    $"in {settings.ChannelFloodWindowSeconds}s on {channel}. No kick sent: {reason}. " +
                    $"Profile: {(string.IsNullOrWhiteSpace(profile.ChannelOverride) ? "Default Protection" : profile.ChannelOverride)}; " +
                    $"effective mode: {profile.Mode}; CanModerate: {canKick}.");
                ProtectionEventLog.Record(Client.NetworkName ?? Profile.Name, channel, "Message Flood",
                    canKick ? "SimulatedKick" : "SkippedNoChannelOp", nick);
            }
            else
            {
                buf.AddLine(MessageKind.System, "",
                    $"*** Message Flood: kick threshold reached by {nick} " +
                    $"({settings.ChannelFloodKickThreshold} messages/{settings.ChannelFloodWindowSeconds}s); " +
                    $"sending KICK to IRC server (server acknowledgement not yet confirmed).");
                // Generation is captured here so the asynchronous kick can tell whether this
                // session is still live.
                var generation = CurrentLiveSessionGeneration;
                TaskReliability.Observe(ExecuteMessageFloodKickAsync(
                    channel, nick, user.Host ?? "", triggerText, buf, generation), "message flood kick");
            }
        }
        else if (queue.Count >= settings.ChannelFloodWarnThreshold && _channelFloodWarned.Add(key))
        {
            // The warned set's Add above returns false for a key already warned, so each burst
            // warns at most once until the history is cleared.
            if (profile.Mode == ProtectionRunMode.Simulation && exemptionReason != null)
            {
                ReportSimulationExemption(buf, "Message Flood",
                    $"{nick} reached the message-flood warning threshold ({settings.ChannelFloodWarnThreshold} messages within {(int)window.TotalSeconds}s).",
                    exemptionReason);
                return;
            }
            // The warning is labelled as a simulation whenever a kick could not actually be sent.
            var prefix = profile.Mode == ProtectionRunMode.Simulation || !CanModerate(channel) ? "*** [SIMULATION]" : "***";
            var profileName = string.IsNullOrWhiteSpace(profile.ChannelOverride)
                ? "Default Protection" : "channel override (" + profile.ChannelOverride + ")";
            var completeness = CanModerate(channel)
                ? "No kick yet; the kick threshold has not been reached."
                : "No moderation permissions recognised; a kick cannot be sent until operator status is known.";
            // Simulation warnings leave the response tracker active; live warnings suppress it.
            buf.AddLine(MessageKind.System, "",
                $"{prefix} Channel protection: {nick} reached the message-flood WARNING threshold " +
                $"({queue.Count}/{settings.ChannelFloodKickThreshold} messages in {settings.ChannelFloodWindowSeconds}s; " +
                $"profile: {profileName}; mode: {profile.Mode}; operator: {CanModerate(channel)}). {completeness}",
                suppressResponseTracker: profile.Mode != ProtectionRunMode.Simulation);
        }
    }

    /// <summary>
    /// Only the client's own PART or KICK, replayed with a channel name, produces a history notice.
    /// </summary>
    private void OnHistoricalStateEventObserved(HistoricalStateEventArgs e)
    {
        if (_isRetired || !e.IsSelf || string.IsNullOrWhiteSpace(e.Channel)) return;
        if (e.Command is not ("PART" or "KICK")) return;

        var channel = e.Channel.Trim();
        // Runs at Background priority on the dispatcher, so the buffer lookup happens on the UI
        // side after the current work.
        DispatchIfActive(() =>
        {
            if (_isRetired) return;
            if (!_bufferIndex.TryGetValue(channel, out var buffer) ||
                buffer.Kind != BufferKind.Channel || buffer.IsRetired)
                return;
            // Records that a membership-loss explanation has been shown for this channel.
            _membershipLossExplanationShown.Add(channel);
            var reason = string.IsNullOrWhiteSpace(e.Reason) ? "" : " (" + e.Reason.Trim() + ")";
            var action = e.Command == "KICK"
                ? $"You were kicked from {channel} by {e.Actor ?? "server"}{reason} while TorreTia was away or receiving ZNC playback. Current membership is verified separately."
                : $"You parted {channel}{reason} while TorreTia was away or receiving ZNC playback. Current membership is verified separately.";
            // The line carries the event's own timestamp, not the current time.
            buffer.AddLine(MessageKind.System, "", "*** [HISTORY] " + action, e.Timestamp, true);
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Holds a playback message for a channel until membership is verified. Keys are folded IRC
    /// identifiers, so case variants share one bounded queue.
    /// </summary>
    private void QueuePendingHistoricalChannelMessage(string channel, ChatMessageEventArgs message, long attemptSerial)
    {
        var key = Client.FoldIrcIdentifier(channel);
        if (!_pendingHistoricalChannelMessages.TryGetValue(key, out var queue))
        {
            queue = new BoundedFifoQueue<QueuedHistoricalPlayback>(MaxPendingHistoricalMessagesPerChannel);
            _pendingHistoricalChannelMessages[key] = queue;
        }
        queue.Enqueue(new QueuedHistoricalPlayback(message, attemptSerial));
        // NAMES is sent only for the first queued message per channel until a flush or drop clears
        // the request flag.
        if (!_pendingHistoricalChannelNamesRequested.Add(key)) return;
        var generation = CaptureLiveSessionGeneration();
        // A generation of zero or less means there is no live session, so no NAMES is sent.
        if (generation <= 0) return;
        ObserveLiveSessionSend(generation, () => Client.SendRawAsync("NAMES " + channel),
            "Historical ZNC playback membership verification");
    }

    /// <summary>
    /// Replays held messages in timestamp order, keeping only those from the current connection
    /// attempt.
    /// </summary>
    private void FlushPendingHistoricalChannelMessages(string channel)
    {
        var key = Client.FoldIrcIdentifier(channel);
        _pendingHistoricalChannelNamesRequested.Remove(key);
        if (!_pendingHistoricalChannelMessages.Remove(key, out var queue) || queue.Count == 0) return;
        var currentAttempt = CaptureConnectionAttemptSerial();

        foreach (var queued in queue.ToArray()
            .Where(x => x.ConnectionAttemptSerial == currentAttempt)
            .OrderBy(x => x.Message.Timestamp))
            OnMessageReceived(queued.Message, queued.ConnectionAttemptSerial);
    }

    /// <summary>
    /// Discards held messages and the request flag without replaying anything.
    /// </summary>
    private void DropPendingHistoricalChannelMessages(string channel)
    {
        var key = Client.FoldIrcIdentifier(channel);
        _pendingHistoricalChannelNamesRequested.Remove(key);
        _pendingHistoricalChannelMessages.Remove(key);
    }

    /// <summary>
    /// Restarting the timer on each call means the summary fires once, after the burst has gone
    /// quiet.
    /// </summary>
    private void QueueHistoricalPlaybackSummary()
    {
        // Playback completion can arrive in a burst; reset one timer instead of
        // raising an independent summary for every independently ending event.
        _historicalPlaybackSummaryTimer.Stop();
        _historicalPlaybackSummaryTimer.Start();
    }

    /// <summary>
    /// Queues a playback message for sliced dispatch; messages from an older connection attempt, or
    /// arriving while disconnected, are ignored.
    /// </summary>
    private void QueueHistoricalPlaybackMessage(ChatMessageEventArgs e, long attemptSerial)
    {
        if (_isRetired || attemptSerial != CaptureConnectionAttemptSerial()
            || State == ConnectionState.Disconnected) return;
        _historicalPlaybackQueue.Enqueue(new QueuedHistoricalPlayback(e, attemptSerial));
        // When the queue is over the cap, the oldest entries are removed from the front and
        // counted. For a cap of N, the N+1th message drops one old message and adds 1 to the drop
        // count.
        while (_historicalPlaybackQueue.Count > MaxQueuedHistoricalPlaybackMessages
               && _historicalPlaybackQueue.TryDequeue(out _))
            Interlocked.Increment(ref _historicalPlaybackDroppedMessages);

        // The exchange flag ensures at most one flush is scheduled, and a flush is scheduled only
        // while connected.
        if (State == ConnectionState.Connected
            && Interlocked.Exchange(ref _historicalPlaybackFlushScheduled, 1) == 0)
            DispatchIfActive(
                FlushHistoricalPlaybackMessages,
                System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Handles at most 120 queued messages per dispatcher pass so a large replay does not block the
    /// UI. Stale entries still count toward the 120 but are not delivered.
    /// </summary>
    private void FlushHistoricalPlaybackMessages()
    {
        const int processedPerSlice = 120;
        var processed = 0;
        while (processed < processedPerSlice && _historicalPlaybackQueue.TryDequeue(out var queued))
        {
            processed++;
            if (!_isRetired && queued.ConnectionAttemptSerial == CaptureConnectionAttemptSerial()
                && State == ConnectionState.Connected)
                OnMessageReceived(queued.Message, queued.ConnectionAttemptSerial);
        }

        // The scheduled flag stays set while the method reschedules itself for the rest of the
        // queue.
        if (!_historicalPlaybackQueue.IsEmpty)
        {
            DispatchIfActive(
                FlushHistoricalPlaybackMessages,
                System.Windows.Threading.DispatcherPriority.Background);
            return;
        }
        Interlocked.Exchange(ref _historicalPlaybackFlushScheduled, 0);
        // The drop count is read and reset in one step, so each drop is reported once.
        var dropped = Interlocked.Exchange(ref _historicalPlaybackDroppedMessages, 0);
        if (dropped > 0)
            ServerBuffer.AddLine(
                MessageKind.System, "",
                $"*** ZNC playback safety limit: skipped {dropped:N0} oldest queued history messages " +
                $"because a replay burst exceeded {MaxQueuedHistoricalPlaybackMessages:N0} pending messages. " +
                "Live IRC traffic was not affected.",
                suppressResponseTracker: true);
        // A message may be queued after the final empty check but before this
        // assignment observes scheduling as false. Reschedule that late arrival.
        if (!_historicalPlaybackQueue.IsEmpty
            && Interlocked.Exchange(ref _historicalPlaybackFlushScheduled, 1) == 0)
            DispatchIfActive(
                FlushHistoricalPlaybackMessages,
                System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Kicks a flooding user, and only when the kick succeeds and the channel context is still live
    /// does it log the kick, record the event and capture evidence.
    /// </summary>
    private async Task ExecuteMessageFloodKickAsync(string channel, string nick,
        string host, string triggerText, BufferViewModel buf, long generation)
    {
        var counter = GetProtectionProfile(channel).Options.KickCounterEnabled;
        // The kick counter option is read from the channel's current protection profile.
        if (!await ExecuteProtectionKickAsync(channel, nick, "Flooding", counter, buf, generation)) return;
        if (!IsProtectionExecutionContextLive(channel, buf, generation)) return;
        buf.AddLine(
            MessageKind.System,
            "",
            "*** Channel protection: kicked " + nick + " for flooding.",
            suppressResponseTracker: true);
        ProtectionEventLog.Record(
            Client.NetworkName ?? Profile.Name, channel, "Message Flood", "Kick", nick);
        ProtectionEvidenceService.Capture(
            buf, "Message Flood", "Kick", nick, host, false, triggerText);
    }

    /// <summary>
    /// Same kick-then-record sequence for a user matching an existing ban; a netsplit return
    /// changes only the wording of the message.
    /// </summary>
    private async Task ExecuteBanEnforcementKickAsync(string channel, string nick, string userHost,
        string matchingMask, BufferViewModel buf, long generation, bool isNetsplitReturn)
    {
        var counter = GetProtectionProfile(channel).Options.KickCounterEnabled;
        if (!await ExecuteProtectionKickAsync(channel, nick, "Banned", counter, buf, generation)) return;
        if (!IsProtectionExecutionContextLive(channel, buf, generation)) return;
        buf.AddLine(
            MessageKind.System,
            "",
            $"*** Ban enforcement: {nick} matched an existing ban ({matchingMask}) - kicked" +
            (isNetsplitReturn ? " after netsplit return (not classified as ban evasion)." : "."),
            suppressResponseTracker: true);
        ProtectionEventLog.Record(
            Client.NetworkName ?? Profile.Name, channel, "Options", "BanEnforcement", nick);
        ProtectionEvidenceService.Capture(
            buf, "Options", "BanEnforcement", nick, userHost, false, matchingMask);
    }
}
