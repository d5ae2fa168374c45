/*
 * Handles incoming chat messages for one network connection and keeps the per-profile ignore
 * reasons and short-lived reported identities used while doing so. OnMessageReceived is the
 * central pipeline. It first discards events from stale connection attempts and moves work onto
 * the dispatcher thread. Then it filters echoes, ignores and protection hits, routes the line to a
 * channel, query, service, server or mentions buffer, and afterwards runs side effects such as
 * translation or opening Now Playing links. Reported identities live in _ayoadeReportedIdentities
 * with a two-hour lifetime that is enforced both when writing and when reading. Historical
 * playback counters are updated as messages pass and feed the queued playback summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.ViewModels;

/// <summary>
/// Network-level event handlers: incoming messages and their helpers such as ignore reasons,
/// reported identities, live membership repair and Now Playing permissions.
/// </summary>
public sealed partial class NetworkViewModel
{
    /// <summary>
    /// Stores or clears the reason for an ignore entry in either the full-ignore or private-ignore
    /// map. Keys are matched case-insensitively, but the stored key takes the casing of the latest
    /// call: setting "bob" when "Bob" exists removes "Bob" and writes "bob". A blank reason deletes
    /// the entry, and a blank nick or pattern does nothing.
    /// </summary>
    public void SetIgnoreReason(string nickOrPattern, string reason, bool fullIgnore)
    {
        nickOrPattern = nickOrPattern.Trim();
        if (nickOrPattern.Length == 0)
            return;

        var reasons = fullIgnore ? Profile.FullIgnoreReasons : Profile.PrivateIgnoreReasons;
        string? existingKey = reasons.Keys.FirstOrDefault(
            k => string.Equals(k, nickOrPattern, StringComparison.OrdinalIgnoreCase));

        if (string.IsNullOrWhiteSpace(reason))
        {
            if (existingKey != null)
                reasons.Remove(existingKey);
            return;
        }

        // Drops the old key only when its casing differs, so that exactly one case variant of the
        // nick remains in the map.
        if (existingKey != null && !string.Equals(existingKey, nickOrPattern, StringComparison.Ordinal))
            reasons.Remove(existingKey);
        reasons[nickOrPattern] = reason.Trim();
    }

    /// <summary>
    /// Prunes reasons whose ignore entry is gone. The private reason goes if the nick is absent
    /// from IgnoredNicks, and the full reason goes if it is absent from FullyIgnoredNicks. The
    /// shared IgnoreReasons entry is removed only when neither list still contains the nick. All
    /// lookups are case-insensitive.
    /// </summary>
    private void RemoveUnusedIgnoreReason(string nickOrPattern)
    {
        bool privatelyIgnored = Profile.IgnoredNicks.Contains(nickOrPattern, StringComparer.OrdinalIgnoreCase);
        if (!privatelyIgnored)
        {
            string? privateKey = Profile.PrivateIgnoreReasons.Keys.FirstOrDefault(
                k => string.Equals(k, nickOrPattern, StringComparison.OrdinalIgnoreCase));
            if (privateKey != null)
                Profile.PrivateIgnoreReasons.Remove(privateKey);
        }

        bool fullyIgnored = Profile.FullyIgnoredNicks.Contains(nickOrPattern, StringComparer.OrdinalIgnoreCase);
        if (!fullyIgnored)
        {
            string? fullKey = Profile.FullIgnoreReasons.Keys.FirstOrDefault(
                k => string.Equals(k, nickOrPattern, StringComparison.OrdinalIgnoreCase));
            if (fullKey != null)
                Profile.FullIgnoreReasons.Remove(fullKey);
        }

        if (!Profile.IgnoredNicks.Contains(nickOrPattern, StringComparer.OrdinalIgnoreCase)
            && !Profile.FullyIgnoredNicks.Contains(nickOrPattern, StringComparer.OrdinalIgnoreCase))
        {
            string? sharedKey = Profile.IgnoreReasons.Keys.FirstOrDefault(
                k => string.Equals(k, nickOrPattern, StringComparison.OrdinalIgnoreCase));
            if (sharedKey != null)
                Profile.IgnoreReasons.Remove(sharedKey);
        }
    }

    /// <summary>
    /// Recognises lines from the one sender nick checked below that start with a bracketed tag from
    /// a fixed set. The nick is the first token after the tag. For "[JOIN] nick1: joined | masked
    /// host=h1" the tag is "JOIN", the rest is "nick1: joined …", the token ends at ':' giving
    /// "nick1", and maskedHost becomes "h1". ip and maskedHost stay null when their fields are
    /// absent, and the method still returns true.
    /// </summary>
    private static bool TryParseAyoadeReportedNick(
        string sender, string text, out string nick, out string? ip, out string? maskedHost)
    {
        nick = "";
        ip = null;
        maskedHost = null;
        if (!sender.Equals("Ayoade", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(text))
            return false;

        string trimmed = text.Trim();
        if (!trimmed.StartsWith("[", StringComparison.Ordinal))
            return false;

        int close = trimmed.IndexOf(']');
        // Rejects a missing ']' (-1), an empty "[]" (close 1) and a tag with nothing after it.
        if (close <= 1 || close + 1 >= trimmed.Length)
            return false;

        string tag = trimmed.Substring(1, close - 1).Trim();
        if (!tag.Equals("GEEK", StringComparison.OrdinalIgnoreCase)
            && !tag.Equals("ASSESS", StringComparison.OrdinalIgnoreCase)
            && !tag.Equals("IDENTITY", StringComparison.OrdinalIgnoreCase)
            && !tag.Equals("JOIN", StringComparison.OrdinalIgnoreCase)
            && !tag.Equals("PART", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string rest = trimmed.Substring(close + 1).TrimStart();
        if (rest.Length == 0)
            return false;

        // A nick ends at the first space, colon or pipe. If none is found, or the rest starts with
        // one of them (end 0), the whole rest is used.
        int end = rest.IndexOfAny(new[] { ' ', ':', '|' });
        nick = (end > 0 ? rest.Substring(0, end) : rest).Trim();
        if (nick.Length == 0)
            return false;

        // Runs on the full trimmed text, which starts with '[', so only the pipe alternative can
        // match: an "IP value" field that follows a '|'.
        var ipMatch = Regex.Match(trimmed, "(?:^|\\|)\\s*IP\\s+([^\\s|]+)", RegexOptions.IgnoreCase);
        if (ipMatch.Success)
            ip = ipMatch.Groups[1].Value.Trim();

        var hostMatch = Regex.Match(trimmed, "masked\\s+host=([^\\s|]+)", RegexOptions.IgnoreCase);
        if (hostMatch.Success)
            maskedHost = hostMatch.Groups[1].Value.Trim();

        return true;
    }

    /// <summary>
    /// Records the parsed nick in the identity cache and returns it with the masked host, falling
    /// back to the IP. It returns (null, null) when the line is not a recognised report. Values
    /// that are blank in this report leave earlier ones in place, so an IP and a masked host from
    /// separate lines merge into one entry.
    /// </summary>
    private (string? Nick, string? Identity) ObserveAyoadeReportedIdentity(string sender, string text)
    {
        if (!TryParseAyoadeReportedNick(sender, text, out var nick, out var ip, out var maskedHost))
            return (null, null);

        if (!_ayoadeReportedIdentities.TryGetValue(nick, out var identity))
        {
            identity = new AyoadeReportedIdentity { Nick = nick };
            _ayoadeReportedIdentities[nick] = identity;
        }

        if (!string.IsNullOrWhiteSpace(ip))
            identity.Ip = ip;
        if (!string.IsNullOrWhiteSpace(maskedHost))
            identity.MaskedHost = maskedHost;
        // Refreshed on every report, so an entry expires two hours after the last line about that
        // nick, not the first.
        identity.SeenAt = DateTimeOffset.Now;

        // ToList materialises the stale keys before removing them, because removing from the
        // dictionary while enumerating it would throw.
        foreach (string staleNick in _ayoadeReportedIdentities
                     .Where(kvp => DateTimeOffset.Now - kvp.Value.SeenAt > TimeSpan.FromHours(2))
                     .Select(kvp => kvp.Key)
                     .ToList())
        {
            _ayoadeReportedIdentities.Remove(staleNick);
        }

        return (nick, identity.MaskedHost ?? identity.Ip);
    }

    /// <summary>
    /// Read side of the same cache. An entry older than two hours is evicted here as well and
    /// reported as absent. The method returns true only when at least one of IP or masked host is
    /// non-blank.
    /// </summary>
    public bool TryGetRecentAyoadeReportedIdentity(string nick, out string? ip, out string? maskedHost)
    {
        ip = null;
        maskedHost = null;
        if (string.IsNullOrWhiteSpace(nick))
            return false;

        if (!_ayoadeReportedIdentities.TryGetValue(nick, out var identity))
            return false;

        if (DateTimeOffset.Now - identity.SeenAt > TimeSpan.FromHours(2))
        {
            _ayoadeReportedIdentities.Remove(nick);
            return false;
        }

        ip = identity.Ip;
        maskedHost = identity.MaskedHost;
        return !string.IsNullOrWhiteSpace(ip) || !string.IsNullOrWhiteSpace(maskedHost);
    }

    /// <summary>
    /// eventAttemptSerial ties the event to the connection attempt that raised it. Events from an
    /// older attempt, from a retired view model or after disconnecting are dropped before any
    /// buffer is touched.
    /// </summary>
    private void OnMessageReceived(ChatMessageEventArgs e, long eventAttemptSerial)
    {
        if (_isRetired || eventAttemptSerial != CaptureConnectionAttemptSerial() || State == ConnectionState.Disconnected)
            return;

        // Live events raised off the UI thread are re-posted and re-enter this method. State is
        // checked again inside because the connection may drop before the dispatcher runs the
        // callback.
        if (!e.IsHistorical && !_dispatcher.CheckAccess())
        {
            DispatchIfConnectionAttempt(eventAttemptSerial, () =>
            {
                if (State != ConnectionState.Disconnected)
                    OnMessageReceived(e, eventAttemptSerial);
            }, DispatcherPriority.Normal);
            return;
        }

        MaybeRelieveTransientTrackerPressure();
        // Historical playback arriving off the UI thread is handed to the playback queue instead
        // of being dispatched one message at a time.
        if (e.IsHistorical && !_dispatcher.CheckAccess())
        {
            QueueHistoricalPlaybackMessage(e, eventAttemptSerial);
            return;
        }

        bool fromSelf = Client.IrcEquals(e.FromNick, Client.CurrentNick);
        string bareTarget = StripHostSuffix(e.Target);
        bool targetsStatusOrSelf = Client.IrcEquals(bareTarget, "*status") || Client.IrcEquals(bareTarget, Client.CurrentNick);
        // Suppresses the bouncer's internal control echoes sent by this client to *status or to
        // its own nick.
        if (ZncInternalControlEchoPolicy.ShouldSuppress(Client.IsZncSession, fromSelf, targetsStatusOrSelf, e.Text))
            return;

        if (TryHandleZncMembershipProbeMessage(e))
            return;

        bool isChannel = Client.IsChannelName(e.Target);
        // Regulars tracking runs before the ignore checks, so activity from ignored nicks is still
        // recorded. Missing user or host values are filled from FromUserHost: "u@h" gives user "u"
        // and host "h", and "u@" leaves host null. ??= keeps any value the channel state already
        // had.
        if (isChannel && !e.IsHistorical && !fromSelf && AppSettings.Instance.ChannelRegularsAddonEnabled)
        {
            Client.TryGetChannelUserState(e.Target, e.FromNick, out var channelUser);
            string? user = channelUser?.User;
            string? host = channelUser?.Host;
            if ((string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(host))
                && !string.IsNullOrWhiteSpace(e.FromUserHost))
            {
                int at = e.FromUserHost.IndexOf('@');
                if (at > 0)
                {
                    user ??= e.FromUserHost.Substring(0, at);
                    host ??= at + 1 >= e.FromUserHost.Length ? null : e.FromUserHost.Substring(at + 1);
                }
            }

            var regulars = ChannelRegularsService.Instance;
            string networkKey = ChannelRegularsService.NetworkKey(Profile);
            regulars.EnrichKnownRegular(networkKey, e.Target, e.FromNick, user, host, channelUser?.Account);
            regulars.ObserveActivity(networkKey, e.Target, e.FromNick, user, host, channelUser?.Account, false, true, e.Timestamp);
        }

        // Full ignore drops the message everywhere, while private ignore drops it only outside
        // channels.
        if (MatchesFullIgnore(e.FromNick))
            return;
        if (!isChannel && MatchesPrivateIgnore(e.FromNick))
            return;

        // Own private messages are filed under their recipient and others' under the sender.
        // Channel names are kept as they are, while query names lose any host suffix so that
        // "nick!user@host" and "nick" share a buffer.
        string routeName = isChannel || fromSelf ? e.Target : e.FromNick;
        string target = isChannel ? routeName : StripHostSuffix(routeName);
        MessageKind kind = e.IsAction ? MessageKind.Action : e.IsNotice ? MessageKind.Notice : MessageKind.Normal;
        string displayText = fromSelf ? SensitiveContentMasker.MaskIfSensitive(target, e.Text) : e.Text;

        // A notice addressed to a status prefix of a channel, such as "@#chan", is labelled with
        // that audience, for example "[Ops-only notice] text".
        if (isChannel && e.IsNotice && e.ChannelStatusPrefix is char statusPrefix)
        {
            string label = statusPrefix switch
            {
                '@' => "Ops-only notice",
                '%' => "Half-ops notice",
                '+' => "Voiced-users notice",
                '&' or '~' => "Channel-staff notice",
                _ => $"Channel-status {statusPrefix} notice",
            };
            displayText = "[" + label + "] " + displayText;
        }

        if (IsZncPseudoUser(e.FromNick))
            NoteZncFloodDelay(displayText);

        // Routine bouncer history events are hidden unless the setting shows them, but they are
        // still counted for the playback summary.
        if (e.IsHistorical && IsZncBuffExtrasSource(e.FromNick)
            && !AppSettings.Instance.ShowRoutineZncHistoryEvents && IsRoutineZncHistoryEvent(e.Text))
        {
            _historicalPlaybackHiddenRoutineEvents++;
            QueueHistoricalPlaybackSummary();
            return;
        }

        string displaySender = e.IsHistorical && IsZncBuffExtrasSource(e.FromNick) ? "History" : e.FromNick;
        if (e.IsHistorical)
        {
            _historicalPlaybackMessages++;
            // Conversation messages are the non-bouncer ones whose kind is ordered at or before
            // Notice.
            if (!IsZncBuffExtrasSource(e.FromNick) && kind <= MessageKind.Notice)
                _historicalPlaybackConversationMessages++;
            QueueHistoricalPlaybackSummary();
        }

        // Server-origin lines never reach a channel or query buffer. They go to the failed-channel
        // notice route, the oper route or, failing both, the server buffer.
        if (e.IsServerOrigin)
        {
            if (TryRouteDalnetFailedChannelNotice(kind, displaySender, displayText, e.Timestamp, e.IsHistorical, e.Target))
                return;
            if (RouteOperLine(kind, displaySender, displayText, e.Timestamp, e.IsHistorical, false, false, false))
                return;

            ServerBuffer.AddLine(kind, displaySender, displayText, e.Timestamp, e.IsHistorical, false, null,
                null, null, false, null, null, null, null, null, false, false, true, null, null, false);
            return;
        }

        // A notice this client sent may come back as an echo. When it matches a recorded outgoing
        // notice it is consumed, so it is not shown twice.
        if (e.IsNotice && fromSelf && ConsumeOutgoingNoticeEcho(e.Target, e.Text))
            return;

        if (e.IsNotice && !isChannel)
        {
            RouteNotice(kind, target, displayText, e.Timestamp, e.IsHistorical);
            if (!e.IsHistorical && !fromSelf && !IsZncPseudoUser(e.FromNick))
                CheckPrivateNoticeFlood(e.FromNick);
            return;
        }

        // Outgoing service commands appear only when the reply destination setting asks for a
        // dedicated query. Incoming service replies use their own routing.
        if (!isChannel && IsFromKnownService(target))
        {
            if (fromSelf)
            {
                if (NoticeRoutingService.ShowOutgoingServiceCommandInDedicatedQuery(AppSettings.Instance.ServicesReplyDestination))
                {
                    var serviceBuffer = GetOrCreateBuffer(target, BufferKind.Query);
                    if (OwnsLiveBuffer(serviceBuffer))
                    {
                        serviceBuffer.AddLine(kind, displaySender, displayText, e.Timestamp, e.IsHistorical, false, null,
                            null, null, true, null, null, null, null, null, false, false, true, null, null, false);
                    }
                }
                return;
            }

            RouteServicePrivateMessage(kind, target, displaySender, displayText, e.Timestamp, e.IsHistorical);
            return;
        }

        // A private conversation the user explicitly closed stays closed according to the playback
        // and live-reopen settings. Suppressed chat lines are still persisted unless they come
        // from a bouncer pseudo-user or a service.
        if (!isChannel)
        {
            var settings = AppSettings.Instance;
            if (ClosedPmPlaybackPolicy.Suppress(WasPmExplicitlyClosed(target), _bufferIndex.ContainsKey(target),
                    e.IsHistorical, settings.KeepClosedPmTabsClosedDuringZncPlayback, settings.ReopenClosedPmTabsForLiveMessages))
            {
                if (kind <= MessageKind.Action && !IsZncPseudoUser(e.FromNick) && !IsFromKnownService(e.FromNick))
                    PersistClosedPmMessage(target, displaySender, displayText, e.Timestamp);
                return;
            }
        }

        // Once MaxIncomingQueryBuffers query buffers exist, a PM from a new sender opens no tab.
        // It still triggers self-protection and the away reply, and is shown in the server buffer
        // with an overflow prefix.
        if (!isChannel && !fromSelf && !_bufferIndex.ContainsKey(target)
            && _bufferIndex.Values.Count(candidate => candidate.Kind == BufferKind.Query) >= MaxIncomingQueryBuffers)
        {
            if (!e.IsHistorical && kind <= MessageKind.Action
                && !IsZncPseudoUser(e.FromNick) && !IsFromKnownService(e.FromNick))
            {
                if (AppSettings.Instance.SelfProtectionEnabled)
                    CheckSelfProtection(e.FromNick);
                if (Client.IsAway)
                    CheckAwayReplyAndLogging(target, e.FromNick, e.Text, false);
            }

            ServerBuffer.AddLine(kind, displaySender, "[PM overflow — conversation limit reached] " + displayText,
                e.Timestamp, e.IsHistorical, !e.IsHistorical, null, null, null, true, null, null, null, null, null,
                false, false, true, null, null, false);
            return;
        }

        BufferViewModel buffer;
        if (isChannel)
        {
            // Traffic for a channel without a live channel buffer is queued when historical, since
            // its buffer may not be created yet. Live traffic is dropped, with one notice per
            // case-folded channel name.
            if (!_bufferIndex.TryGetValue(target, out var channelBuffer) || channelBuffer == null
                || channelBuffer.Kind != BufferKind.Channel || channelBuffer.IsRetired)
            {
                if (e.IsHistorical)
                {
                    QueuePendingHistoricalChannelMessage(target, e, eventAttemptSerial);
                    return;
                }

                if (_lateChannelTrafficNotified.Add(Client.FoldIrcIdentifier(target)))
                {
                    ServerBuffer.AddLine(MessageKind.System, "",
                        "*** Ignored late traffic for " + target + " after that channel was closed/parted.",
                        null, false, false, null, null, null, true, null, null, null, null, null,
                        false, false, true, null, null, false);
                }
                return;
            }

            TryRepairMembershipFromLiveChannelTraffic(target, channelBuffer, e);
            buffer = channelBuffer;
        }
        else
        {
            // Recent local history is restored only when this message creates or replaces the
            // query, not when an open query already exists.
            bool hadOpenQuery = _bufferIndex.TryGetValue(target, out var knownQuery)
                                && knownQuery.Kind == BufferKind.Query && !knownQuery.IsRetired;
            buffer = GetOrCreateBuffer(target, BufferKind.Query);
            if (!e.IsHistorical && !fromSelf && WasPmExplicitlyClosed(target))
                ForgetClosedPm(target);
            if (!hadOpenQuery)
                TaskReliability.Observe(QueryHistoryRestoreService.RestoreRecentAsync(buffer, 400), "Incoming PM local-history restore");
        }

        bool isChat = kind <= MessageKind.Action;
        if (isChannel && !fromSelf && ShouldAutoIgnoreGameBotMessage(e, buffer))
            return;

        bool fromZncPseudoUser = !isChannel && IsZncPseudoUser(e.FromNick);
        bool fromService = !isChannel && IsFromKnownService(e.FromNick);

        // Private chat from real users goes to self-protection, and channel chat goes to flood
        // protection unless the text starts with an ignored command prefix.
        if (!e.IsHistorical && isChat && !fromSelf)
        {
            if (!isChannel && !fromZncPseudoUser && !fromService && AppSettings.Instance.SelfProtectionEnabled)
                CheckSelfProtection(e.FromNick);
            else if (isChannel && AppSettings.Instance.ChannelProtectionEnabled && !IsIgnoredCommandPrefix(e.Text))
                CheckChannelFlood(target, e.FromNick, buffer, e.Text);
        }

        if (!e.IsHistorical && isChannel && isChat && !fromSelf
            && AppSettings.Instance.ChannelProtectionEnabled && !IsIgnoredCommandPrefix(e.Text))
        {
            CheckMentionSpamProtection(target, e.FromNick, e.Text, buffer);
            CheckInviteSpamProtection(target, e.FromNick, e.Text, buffer);
            CheckPhraseProtection(target, e.FromNick, e.Text, buffer);
            if (e.IsAction)
                CheckCtcpAbuseProtection(target, e.FromNick, "ACTION", buffer, true, e.Text);
            CheckCensorWords(target, e.FromNick, e.Text, buffer);
            CheckComboFlags(target, e.FromNick, e.Text, buffer);
            CheckTextFlood(target, e.FromNick, e.Text, buffer);
            CheckTextScroll(target, e.FromNick, buffer, 1, e.Text);
            CheckRepeating(target, e.FromNick, e.Text, buffer);
            CheckTooManyCaps(target, e.FromNick, e.Text, buffer);
            CheckAttributeFlood(target, e.FromNick, e.Text, buffer);
            CheckAttributeAbuse(target, e.FromNick, e.Text, buffer);
        }

        if (!e.IsHistorical && isChannel && e.IsNotice && !fromSelf && AppSettings.Instance.ChannelProtectionEnabled)
            CheckNoticeFlood(target, e.FromNick, buffer, e.Text);

        if (!e.IsHistorical && isChat && !fromSelf && Client.IsAway && !fromZncPseudoUser && !fromService)
            CheckAwayReplyAndLogging(target, e.FromNick, e.Text, isChannel);

        // ShouldHoldForWhois may hold a live private chat line, and when it does the line is not
        // added here.
        if (!e.IsHistorical && !isChannel && !fromZncPseudoUser && !fromService && isChat
            && ShouldHoldForWhois(e.FromNick, kind, e.FromNick, displayText, e.Timestamp, buffer))
        {
            return;
        }

        char? rankSymbol = isChannel && isChat ? GetRankSymbol(target, e.FromNick) : null;

        // Replayed history is skipped when the buffer already holds a line with the same
        // timestamp, kind, sender and text. This stops repeated playback from duplicating lines.
        // The check scans every message in the buffer.
        if (e.IsHistorical && buffer.Messages.Any(existing =>
                existing.Timestamp == e.Timestamp
                && existing.Kind == kind
                && string.Equals(existing.Sender, displaySender, StringComparison.Ordinal)
                && string.Equals(existing.Text, displayText, StringComparison.Ordinal)))
        {
            return;
        }

        IReadOnlyList<CensoredWordSpan>? censorSpans = null;
        if (isChat)
        {
            bool censorEnabled = isChannel && AppSettings.Instance.ChannelProtectionEnabled && !IsIgnoredCommandPrefix(e.Text);
            censorSpans = GetCensorDisplaySpans(target, displayText, censorEnabled);
        }

        string? reportedNick = null;
        string? reportedIdentity = null;
        // Reported identities are taken only from live channel lines up to Notice kind, and are
        // attached to the added line.
        if (isChannel && !e.IsHistorical && kind <= MessageKind.Notice)
            (reportedNick, reportedIdentity) = ObserveAyoadeReportedIdentity(displaySender, displayText);

        bool isHistoricalPrivateChat = e.IsHistorical && !isChannel && isChat && !fromZncPseudoUser && !fromService;
        MessageLine line = buffer.AddLine(kind, displaySender, displayText, e.Timestamp, e.IsHistorical, false, rankSymbol,
            null, null, true, reportedNick, null, reportedIdentity, null, censorSpans, false, false, true, null, null,
            isHistoricalPrivateChat);

        // A mention is copied to the mentions buffer, prefixed with the channel and linked back to
        // the original line through line.LocalId.
        if (!e.IsHistorical && isChannel && isChat && !fromSelf
            && AppSettings.Instance.MentionsBufferEnabled && buffer.MatchesMentionText(displayText))
        {
            EnsureBufferVisible(MentionsBuffer);
            MentionsBuffer.AddLine(kind, displaySender, "[" + target + "] " + displayText, e.Timestamp, false, false, null,
                null, null, true, null, null, null, null, null, false, true, false, target, line.LocalId, false);
        }

        // A link is opened automatically only for senders allow-listed for this profile. A failure
        // is reported in the same buffer, not thrown.
        if (!e.IsHistorical && isChat && !fromSelf && IsNowPlayingPlaybackAllowed(e.FromNick)
            && TryGetAdvertisedNowPlayingUrl(displayText, out var nowPlayingUrl))
        {
            Exception? openError = TorManager.OpenUrl(nowPlayingUrl);
            if (openError != null)
            {
                buffer.AddLine(MessageKind.Error, "",
                    "*** Couldn't open " + e.FromNick + "'s Now Playing link: " + openError.Message,
                    null, false, false, null, null, null, true, null, null, null, null, null,
                    false, false, true, null, null, false);
            }
        }

        // The per-target chat count is updated under _playbackSummarySync. A missing entry counts
        // as 0, so the first message for a target stores 1.
        if (e.IsHistorical && !IsZncBuffExtrasSource(e.FromNick) && kind <= MessageKind.Notice)
            lock (_playbackSummarySync) _historicalPlaybackChatByTarget[buffer.Name] = _historicalPlaybackChatByTarget.GetValueOrDefault(buffer.Name) + 1;

        if (!e.IsHistorical && isChat && !fromSelf)
        {
            // Channels use the per-network, per-channel translation switch and queries use the
            // global one. The current live-session generation is passed along with the line.
            bool translate = isChannel
                ? AppSettings.Instance.IsChannelTranslationEnabled(Client.NetworkName ?? Profile.Name, target)
                : AppSettings.Instance.TranslationEnabled;
            if (translate)
                TaskReliability.Observe(ShowTranslationIfNeededAsync(buffer, line, displayText, CurrentLiveSessionGeneration), "Message translation");
        }
    }

    /// <summary>
    /// When live traffic shows the session is still in a channel that the buffer treats as not
    /// joined, membership is restored and a NAMES refresh is requested. Whether to act depends on
    /// the recovery policy, which weighs explicit self-parts or kicks this session and whether a
    /// bouncer is in use.
    /// </summary>
    private void TryRepairMembershipFromLiveChannelTraffic(string channel, BufferViewModel buffer, ChatMessageEventArgs message)
    {
        bool viaBouncer = Profile.ConnectViaBnc || IsLikelyZncSession();
        if (!LiveChannelMembershipRecoveryPolicy.ShouldRecover(
                message.IsHistorical,
                true,
                buffer.IsRetired,
                buffer.IsJoinedChannel,
                _explicitSelfMembershipLossThisSession.Contains(channel),
                Client.IsOnChannel(channel),
                viaBouncer))
        {
            return;
        }

        // The generation is captured before any change and checked again when sending. This
        // ensures a reconnect in between does not send NAMES on the new session.
        long generation = CaptureLiveSessionGeneration();
        if (!IsLiveSessionCurrent(generation))
            return;

        Client.RestoreBouncerJoinedChannelMembership(channel);
        _membershipLossExplanationShown.Remove(channel);
        // The explanation is shown at most once per channel name, while the restore and the NAMES
        // refresh run every time the policy allows it.
        if (_liveTrafficMembershipRecoveryNotified.Add(channel))
        {
            buffer.AddLine(MessageKind.System, "",
                "*** Live channel traffic confirmed that this IRC/ZNC session is still in " + channel
                + ". TorreTia restored the channel membership display and is refreshing the People list.",
                null, false, false, null, null, null, true, null, null, null, null, null, false, false, true, null, null, false);
        }

        ObserveLiveSessionSend(generation, () => Client.SendRawAsync("NAMES " + channel, default),
            "Live channel traffic membership reconciliation");
    }

    /// <summary>
    /// Allow-list entries take the form "profile|nick" and are compared case-insensitively, for
    /// example "Home|nick1" for nick1 on profile Home.
    /// </summary>
    private bool IsNowPlayingPlaybackAllowed(string nick)
    {
        string key = Profile.Name + "|" + nick;
        return AppSettings.Instance.NowPlayingPlaybackUsers
            .Any(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));
    }
}
