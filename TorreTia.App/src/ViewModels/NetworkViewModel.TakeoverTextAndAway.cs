/*
 * Watches channel events for takeover patterns (mass bans, lockdown mode changes), text abuse
 * (floods, scrolling, repeats, capitals, formatting codes) and away-time messages. Most checks
 * keep a per-(channel, nick) sliding window in a dictionary. When the window reaches its
 * threshold, the window is cleared and a Run*Action method picks the next step of the configured
 * action chain, executes it against the user's live host and writes a system line to the buffer.
 * Away handling logs private messages and mentions, then sends throttled auto-replies.
 * TryReserveAwayReply must succeed before SendAwayReply, and the async send always ends with
 * FinishAwayReplyReservation.
 */
using System.Collections.Generic;
using System.Linq;
using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.App.Views;
using TorreTia.Core;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace TorreTia.App.ViewModels;

public sealed partial class NetworkViewModel : ViewModelBase
{
    /// <summary>
    /// Counts distinct ban masks per setter inside the window, compared case-insensitively, so
    /// repeating one mask never advances the count. With MassBanUsersCount 3, masks a, b, A, c
    /// inside the window leave a, b, c and trigger.
    /// </summary>
    private void CheckMassBanUsers(string channel, string setBy, string mask, BufferViewModel buf)
    {
        var profile = GetProtectionProfile(channel);
        var t = profile.Takeover;
        if (!t.MassBanUsersEnabled) return;

        var key = (channel, setBy);
        if (!_massBanUsersTimestamps.TryGetValue(key, out var list)) _massBanUsersTimestamps[key] = list = new();

        var now = DateTimeOffset.Now;
        var window = TimeSpan.FromSeconds(t.MassBanUsersWindowSeconds);
        // Pruning runs before the duplicate test, so a mask that has aged out of the window counts
        // again when it is reused.
        list.RemoveAll(p => now - p.Timestamp > window);
        // Dedup repeated masks (an op typing the same mask twice shouldn't rearm).
        if (!list.Any(p => string.Equals(p.User, mask, StringComparison.OrdinalIgnoreCase)))
            list.Add((now, mask));

        if (list.Count < t.MassBanUsersCount) return;
        // Clearing after a trigger means the next trigger needs a full new set of distinct masks.
        list.Clear();
        RunTakeoverAction(channel, setBy, "MassBanUsers", t.MassBanUsersActions, buf,
            $"banned {t.MassBanUsersCount}+ different people rapidly");
    }

    /// <summary>
    /// Unlike CheckMassBanUsers, every ban counts, even a repeated mask. With MassBanCount 4 and a
    /// 5-second window, bans at 0, 1, 2 and 3 seconds trigger on the fourth.
    /// </summary>
    private void CheckMassBan(string channel, string setBy, BufferViewModel buf)
    {
        var profile = GetProtectionProfile(channel);
        var t = profile.Takeover;
        if (!t.MassBanEnabled) return;

        var key = (channel, setBy);
        if (!_massBanTimestamps.TryGetValue(key, out var list)) _massBanTimestamps[key] = list = new();

        var now = DateTimeOffset.Now;
        list.Add(now);
        var window = TimeSpan.FromSeconds(t.MassBanWindowSeconds);
        // The entry just added is never pruned because now minus now is zero, so a count of 1 or
        // less triggers on every ban.
        list.RemoveAll(timestamp => now - timestamp > window);

        if (list.Count < t.MassBanCount) return;
        list.Clear();
        RunTakeoverAction(channel, setBy, "MassBan", t.MassBanActions, buf,
            $"set {t.MassBanCount}+ bans rapidly");
    }

    /// <summary>
    /// Acts on a single mode line with no window. Because it passes the "MassBan" sub, these
    /// signals share the escalation counter with CheckMassBan.
    /// </summary>
    private void CheckLockdownSignals(string channel, string setBy, bool limitSetToOne, bool lockdownCombo, BufferViewModel buf)
    {
        // Pseudo-takeover signals: use the Mass Ban profile for limits/actions.
        var t = GetProtectionProfile(channel).Takeover;
        if (!t.MassBanEnabled || string.IsNullOrEmpty(setBy)) return;
        // Each signal needs both its detection switch and the flag from the caller. If neither
        // pair holds, nothing runs.
        if (!(t.DetectLimitSetToOne && limitSetToOne) && !(t.DetectLockdownCombo && lockdownCombo)) return;
        // When both flags are set, the limit wording is the one reported.
        var desc = limitSetToOne
            ? "set the channel limit to 1"
            : "set +k/+l/+i together in one line";
        RunTakeoverAction(channel, setBy, "MassBan", t.MassBanActions, buf, desc);
    }

    private void RunTakeoverAction(
        string channel, string setBy, string sub, ProtectionActionChain chain,
        BufferViewModel buf, string description)
    {
        // Takeover actions are gated by the profile's all-other-protections switch. The text
        // protections check TextProtectionsEnabled in their Check methods instead.
        if (!GetProtectionProfile(channel).Options.AllOtherProtectionsEnabled) return;

        if (!CanEvaluateProtection(channel))
            return;

        // Nothing happens unless the setter is currently in the channel with a known host. The
        // caller has already cleared its window, so the count starts again either way.
        if (!Client.TryGetChannelState(channel, out var chInfo) ||
            !Client.TryGetChannelUserState(chInfo.Name, setBy, out var liveUser) ||
            string.IsNullOrEmpty(liveUser.Host))
            return;

        // The sub is part of the key, so each takeover kind escalates on its own counter.
        var key = (Channel: channel, Nick: setBy, Sub: sub);
        int n = IncrementBoundedOffense(_takeoverOffenseCounts, key);

        // The offense number picks the step from the chain. A null result means no action and no
        // system line.
        var action = GetNextProtectionAction(chain, n);
        if (action is null) return;

        ExecuteProtectionAction(action, channel, setBy, liveUser.Host, buf, "Takeover", description);

        buf.AddLine(MessageKind.System, "", $"*** Takeover protection: {setBy} {description} - {action}.");
    }

    /// <summary>
    /// Checks for a phrase repeated inside one message first. A match is handled there and returns
    /// early, so that message's bytes never enter the flood window.
    /// </summary>
    private void CheckTextFlood(string channel, string nick, string text, BufferViewModel buf)
    {
        var profile = GetProtectionProfile(channel);
        if (!profile.Options.TextProtectionsEnabled) return;

        var t1 = profile.TextProtection1;
        if (t1 is { InlinePhraseRepeatEnabled: true }
            && ContainsObviousRepeatedTextFlood(
                text,
                t1.InlinePhraseMinLength,
                t1.InlinePhraseMaxLength,
                t1.InlinePhraseRepeatCount,
                t1.InlinePhraseMinMessageLength))
        {
            RunTextProtection1Action(channel, nick, "InlinePhraseRepeat",
                t1.InlinePhraseRepeatActions, buf,
                $"repeated a phrase {Math.Max(2, t1.InlinePhraseRepeatCount)}+ times within one message",
                text);
            return;
        }

        if (!t1.TextFloodEnabled)
            return;

        var key = (channel, nick);
        if (!_textFloodBytes.TryGetValue(key, out var list)) _textFloodBytes[key] = list = new();

        var now = DateTimeOffset.Now;
        // Measures UTF-8 bytes, not characters: "héllo" weighs 6 bytes.
        int byteLen = System.Text.Encoding.UTF8.GetByteCount(text);
        list.Add((now, byteLen));
        // A window setting of 0 or less is treated as 1 second. The description still shows the
        // configured value.
        var window = TimeSpan.FromSeconds(Math.Max(1, t1.TextFloodWindowSeconds));
        list.RemoveAll(entry => now - entry.Timestamp > window);

        // With a limit of 500 bytes, messages of 200, 200 and 150 bytes inside the window total
        // 550 and trigger.
        var total = list.Sum(entry => entry.Bytes);
        if (total < t1.TextFloodBytes) return;
        list.Clear();
        var desc = $"sent {total} UTF-8 bytes in {t1.TextFloodWindowSeconds}s (limit {t1.TextFloodBytes})";
        RunTextProtection1Action(channel, nick, "TextFlood", t1.TextFloodActions, buf, desc, text);
    }

    /// <summary>
    /// True when RepeatedPhraseFloodDetector.Find returns a value for these bounds.
    /// </summary>
    private static bool ContainsObviousRepeatedTextFlood(
        string text,
        int minPhraseLength,
        int maxPhraseLength,
        int repeatCount,
        int minMessageLength)
    {
        return RepeatedPhraseFloodDetector.Find(
            text,
            minPhraseLength,
            maxPhraseLength,
            repeatCount,
            minMessageLength).HasValue;
    }

    /// <summary>
    /// A weight of 0 or less adds no timestamps, but pruning and the threshold test still run.
    /// triggerText is only passed on to the action.
    /// </summary>
    private void CheckTextScroll(string channel, string nick, BufferViewModel buf, int weight = 1, string? triggerText = null)
    {
        var profile = GetProtectionProfile(channel);
        if (!profile.Options.TextProtectionsEnabled) return;

        var t1 = profile.TextProtection1;
        if (!t1.TextScrollEnabled) return;

        var key = (channel, nick);
        if (!_textScrollTimestamps.TryGetValue(key, out var list)) _textScrollTimestamps[key] = list = new();

        var now = DateTimeOffset.Now;
        // Append the message timestamp `weight` times so that heavyweight
        // messages (e.g. channel CTCP requests) saturate the threshold sooner.
        for (int i = 0; i < weight; i++) list.Add(now);
        var window = TimeSpan.FromSeconds(t1.TextScrollWindowSeconds);
        list.RemoveAll(timestamp => now - timestamp > window);

        // With TextScrollLines 5, one CTCP request weighted 3 plus two ordinary lines reach 5 and
        // trigger.
        if (list.Count < t1.TextScrollLines) return;
        list.Clear();
        RunTextProtection1Action(channel, nick, "TextScroll",
            t1.TextScrollActions, buf, $"sent {t1.TextScrollLines}+ lines rapidly", triggerText);
    }

    /// <summary>
    /// Turns a channel CTCP request into weighted text-scroll lines. It needs the global protection
    /// switch and the CTCP/DCC switch here, and CheckTextScroll then also needs its own text
    /// switches.
    /// </summary>
    private void CheckCtcpChannelRequest(string channel, string nick, string command, BufferViewModel buf)
    {
        if (!AppSettings.Instance.ChannelProtectionEnabled) return;
        var profile = GetProtectionProfile(channel);
        if (!profile.Options.CtcpDccProtectionsEnabled) return;

        // Trimming and upper-casing let " topic" match "TOPIC". Any other command maps to 0 and is
        // ignored.
        var normalized = command.Trim().ToUpperInvariant();
        var lines = normalized switch
        {
            "TOPIC" => profile.TextProtection1.TopicRequestEqualsLines,
            "SOUND" => profile.TextProtection1.SoundRequestEqualsLines,
            _ => 0
        };
        if (lines <= 0) return;
        // The clamp keeps a single request from adding more than 100 timestamps.
        var weight = Math.Clamp(lines, 0, 100);
        CheckTextScroll(channel, nick, buf, weight,
            $"CTCP {normalized} request to {channel} (weighted as {weight} line{(weight == 1 ? "" : "s")})");
    }

    /// <summary>
    /// Same sliding-window pattern as text scroll, one entry per notice.
    /// </summary>
    private void CheckNoticeFlood(string channel, string nick, BufferViewModel buf, string? triggerText)
    {
        var profile = GetProtectionProfile(channel);
        if (!profile.Options.TextProtectionsEnabled) return;

        var t1 = profile.TextProtection1;
        if (!t1.NoticeFloodEnabled) return;

        var key = (channel, nick);
        if (!_noticeFloodTimestamps.TryGetValue(key, out var list)) _noticeFloodTimestamps[key] = list = new();

        var now = DateTimeOffset.Now;
        list.Add(now);
        var window = TimeSpan.FromSeconds(t1.NoticeFloodWindowSeconds);
        list.RemoveAll(timestamp => now - timestamp > window);

        if (list.Count < t1.NoticeFloodLines) return;
        list.Clear();
        RunTextProtection1Action(channel, nick, "NoticeFlood",
            t1.NoticeFloodActions, buf, $"sent {t1.NoticeFloodLines}+ notices rapidly", triggerText);
    }

    /// <summary>
    /// The buffer the user is actively looking at on THIS network right now,
    /// falling back to the server buffer.
    /// </summary>
    private BufferViewModel GetLocalStatusBuffer()
    {
        var active = ActiveBufferTracker.Current;
        // ReferenceEquals makes sure the active buffer belongs to this network instance and not to
        // another connection.
        return active is not null && ReferenceEquals(active.Network, this)
            ? active
            : ServerBuffer;
    }

    // V: Add Stalk-style away log entry.
    private void AddAwayLogLine(string nick, string text)
    {
        // The settings log is only mutated on the dispatcher thread. A call from elsewhere
        // re-enters this method through the dispatcher and then takes this branch.
        if (_dispatcher.CheckAccess())
        {
            var log = AppSettings.Instance.AwayLog;
            log.Add(new AwayLogEntry
            {
                Timestamp = DateTime.Now,
                Network = Client.Profile?.Name ?? Client.Profile?.Host ?? "?",
                Nick = nick,
                Text = text,
            });
            // Oldest entries are removed from the front until at most 8192 remain.
            const int MaxEntries = 8192;
            while (log.Count > MaxEntries) log.RemoveAt(0);
        }
        else
        {
            // Off the UI thread: marshal the whole log mutation to the dispatcher.
            DispatchIfActive(() => AddAwayLogLine(nick, text), DispatcherPriority.Normal);
        }
    }

    // V: Away auto-reply (trigger word / PM / mention).
    private void CheckAwayReplyAndLogging(string target, string nick, string text, bool isChannel)
    {
        // Logging and replying are decided separately, so a message can be logged without any
        // reply, or the other way round.
        var s = AppSettings.Instance;

        // Stalk logging
        if (s.AwayLoggingEnabled)
        {
            // Private messages are always logged while away logging is on. Channel lines are
            // logged only when they contain the nick or a trigger word, prefixed with the channel
            // in brackets.
            if (!isChannel)
            {
                AddAwayLogLine(nick, text);
            }
            else if (s.AwayLogChannelMentions)
            {
                var mentionsUs = ContainsAwayTrigger(text);
                if (mentionsUs) AddAwayLogLine(nick, "[" + target + "] " + text);
            }
        }

        // A reply needs both the user setting and the current status profile to allow
        // auto-replies.
        bool globalStatusAllowsReply = StatusProfileService.AllowAutoReplies;
        if (!s.AwayReplyEnabled || !globalStatusAllowsReply) return;

        if (!isChannel)
        {
            if (!s.AwayReplyOnPrivateMessage) return;
            // The reservation comes first, so a throttled or already-in-flight nick gets no second
            // reply. A private reply goes back to the sender.
            if (!TryReserveAwayReply(nick)) return;
            SendAwayReply(nick, nick);
        }
        else
        {
            if (!s.AwayReplyOnMention) return;
            // Channels on the ignore list are matched case-insensitively.
            if (s.AwayReplyIgnoredChannels.Contains(target, StringComparer.OrdinalIgnoreCase)) return;
            if (!ContainsAwayTrigger(text)) return;
            if (!TryReserveAwayReply(nick)) return;
            // A mention reply goes to the channel itself, but throttling is keyed on the
            // mentioning nick.
            SendAwayReply(target, nick);
        }
    }

    private bool ContainsAwayTrigger(string text)
    {
        // Compares the case-folded text against the case-folded current nick as a plain substring,
        // so the nick also matches inside longer words.
        if (Client.FoldIrcIdentifier(text).Contains(
                Client.FoldIrcIdentifier(Client.CurrentNick),
                StringComparison.Ordinal))
            return true;
        foreach (var w in AppSettings.Instance.AwayReplyTriggerWords)
            if (w.Length > 0 && text.Contains(w, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Grants a reply only when the nick's last successful reply is older than the throttle and no
    /// reply to it is already in flight. With a 5-minute setting, a reply sent 3 minutes ago blocks
    /// a new one. A grant leaves the key in the in-flight set until FinishAwayReplyReservation
    /// runs.
    /// </summary>
    private bool TryReserveAwayReply(string nick)
    {
        var s = AppSettings.Instance;
        // A throttle setting below 1 minute is raised to 1.
        var throttle = Math.Max(1, s.AwayReplyRepeatMinutes);
        var now = DateTimeOffset.Now;
        var key = Client.FoldIrcIdentifier(nick);
        if (_lastAwayReplySent.TryGetValue(key, out var prev)
            && (now - prev).TotalMinutes < throttle)
        {
            return false;
        }
        if (!_awayReplyInFlight.Add(key))
        {
            return false;
        }

        // When a new nick arrives and the map is at its hard limit, the 1024 oldest send times are
        // dropped to bound memory.
        if (!_lastAwayReplySent.ContainsKey(key) && _lastAwayReplySent.Count >= AwayReplyThrottleHardLimit)
        {
            foreach (var item in _lastAwayReplySent
                         .OrderBy(x => x.Value)
                         .Take(1024)
                         .Select(x => x.Key)
                         .ToList())
            {
                _lastAwayReplySent.Remove(item);
            }
        }

        return true;
    }

    /// <summary>
    /// Only a successful send records a time, so a failed send does not throttle the next attempt.
    /// </summary>
    private void FinishAwayReplyReservation(string nick, bool sent)
    {
        var key = Client.FoldIrcIdentifier(nick);
        _awayReplyInFlight.Remove(key);
        if (sent)
        {
            _lastAwayReplySent[key] = DateTimeOffset.Now;
        }
    }

    private void SendAwayReply(string target, string throttleNick)
    {
        // The session generation is captured now so the send can be skipped if the connection
        // changes before it runs.
        var generation = CaptureLiveSessionGeneration();
        TaskReliability.Observe(
            SendAwayReplyAsync(target, throttleNick, generation),
            "Away auto-reply");
    }

    private async Task SendAwayReplyAsync(string target, string throttleNick, long generation)
    {
        var s = AppSettings.Instance;
        var reason = AutoAwayService.Instance?.GetCurrentAwayReason(this) ?? "";
        var msg = s.AwayReplyMessage.Replace("{reason}", reason.Length == 0 ? "" : " (" + reason + ")");
        var sent = false;
        try
        {
            if (s.AwayReplyAsAction)
            {
                sent = await TryRunLiveSessionSendAsync(generation,
                    () => Client.PrivmsgAsync(target, "\u0001ACTION " + msg + "\u0001"));
            }
            else
            {
                sent = await TryRunLiveSessionSendAsync(generation,
                    () => Client.PrivmsgAsync(target, msg));
            }
        }
        finally
        {
            // Release even when the user disconnected/reconnected while the send
            // was in flight; otherwise the reservation would stay wedged.
            FinishAwayReplyReservation(throttleNick, sent);
        }
    }

    // V C: Repeating — same exact message N times within W.
    private void CheckRepeating(string channel, string nick, string text, BufferViewModel buf)
    {
        var profile = GetProtectionProfile(channel);
        if (!profile.Options.TextProtectionsEnabled) return;

        var t1 = profile.TextProtection1;
        if (!t1.RepeatingEnabled) return;

        var key = (channel, nick);
        var now = DateTimeOffset.Now;
        var window = TimeSpan.FromSeconds(t1.RepeatingWindowSeconds);

        if (_repeatingTracking.TryGetValue(key, out var tracking)
            && string.Equals(tracking.LastMessage, text, StringComparison.OrdinalIgnoreCase))
        {
            // The list inside the tuple is a reference, so adding to it updates the dictionary
            // entry directly.
            tracking.Timestamps.Add(now);
            tracking.Timestamps.RemoveAll(timestamp => now - timestamp > window);
        }
        else
        {
            // Any different text replaces the tracked message and restarts its window with this
            // one timestamp.
            _repeatingTracking[key] = (text, new List<DateTimeOffset> { now });
            tracking = _repeatingTracking[key];
        }

        if (tracking.Timestamps.Count < t1.RepeatingCount) return;
        // LastMessage is kept after a trigger, so further repeats count up again from zero.
        tracking.Timestamps.Clear();
        RunTextProtection1Action(channel, nick, "Repeating",
            t1.RepeatingActions, buf, $"repeated the same message {t1.RepeatingCount}+ times", text);
    }

    /// <summary>
    /// Same gating and escalation as RunTakeoverAction, without the all-other-protections switch
    /// and with its own offense counter.
    /// </summary>
    private void RunTextProtection1Action(
        string channel, string nick, string sub, ProtectionActionChain chain,
        BufferViewModel buf, string description, string? triggerText = null)
    {
        if (!CanEvaluateProtection(channel))
            return;

        if (!Client.TryGetChannelState(channel, out var chInfo) ||
            !Client.TryGetChannelUserState(chInfo.Name, nick, out var liveUser) ||
            string.IsNullOrEmpty(liveUser.Host))
            return;

        var key = (Channel: channel, Nick: nick, Sub: sub);
        int n = IncrementBoundedOffense(_textProtection1OffenseCounts, key);

        var action = GetNextProtectionAction(chain, n);
        if (action is null) return;

        ExecuteProtectionAction(action, channel, nick, liveUser.Host, buf, "Text Protection 1", triggerText);

        buf.AddLine(MessageKind.System, "", $"*** Text protection: {nick} {description} - {action}.");
    }

    // V C: Text protection 2 — too many capitals.
    private void CheckTooManyCaps(string channel, string nick, string text, BufferViewModel buf)
    {
        var profile = GetProtectionProfile(channel);
        if (!profile.Options.TextProtectionsEnabled) return;

        var t2 = profile.TextProtection2;
        if (!t2.TooManyCapsEnabled) return;

        // The percentage is uppercase characters over letters: "HELLO world" has 10 letters and 5
        // capitals, so 50%.
        int letters = text.Count(char.IsLetter);
        // The minimum letter count keeps short messages like "OK" from being judged.
        if (letters < t2.TooManyCapsMinLetters) return;
        int caps = text.Count(char.IsUpper);
        double percent = caps * 100.0 / letters;
        if (percent < t2.TooManyCapsPercent) return;

        RunTextProtection2Action(channel, nick, "TooManyCaps",
            t2.TooManyCapsActions, buf, $"sent a message that's {t2.TooManyCapsPercent}%+ capitals", text);
    }

    // V C: Attribute flood — too many mIRC formatting codes within the sliding window.
    // Uses the weighted count so a message containing several codes contributes
    // all of them.
    private void CheckAttributeFlood(string channel, string nick, string text, BufferViewModel buf)
    {
        var profile = GetProtectionProfile(channel);
        if (!profile.Options.TextProtectionsEnabled) return;

        var t2 = profile.TextProtection2;
        if (!t2.AttributeFloodEnabled) return;

        // Messages with no formatting codes return before the window is touched, so they neither
        // add entries nor prune old ones.
        var count = MircTextFormatter.CountAttributeCodes(text);
        if (count == 0) return;

        var key = (channel, nick);
        if (!_attributeFloodCounts.TryGetValue(key, out var list)) _attributeFloodCounts[key] = list = new();

        var now = DateTimeOffset.Now;
        list.Add((now, count));
        var window = TimeSpan.FromSeconds(t2.AttributeFloodWindowSeconds);
        list.RemoveAll(entry => now - entry.Timestamp > window);

        // With AttributeFloodCount 20, messages carrying 8, 7 and 6 codes inside the window total
        // 21 and trigger.
        var total = list.Sum(entry => entry.Attributes);
        if (total < t2.AttributeFloodCount) return;
        list.Clear();
        RunTextProtection2Action(channel, nick, "AttributeFlood",
            t2.AttributeFloodActions, buf, $"sent {t2.AttributeFloodCount}+ formatting codes rapidly", text);
    }

    // V C: Attribute Abuse — single message with too many formatting codes. Uses the
    // same weighted count as Attribute Flood.
    private void CheckAttributeAbuse(string channel, string nick, string text, BufferViewModel buf)
    {
        var profile = GetProtectionProfile(channel);
        if (!profile.Options.TextProtectionsEnabled) return;

        var t2 = profile.TextProtection2;
        if (!t2.AttributeAbuseEnabled) return;

        // Judges one message alone, with no window and no state to clear.
        var count = MircTextFormatter.CountAttributeCodes(text);
        if (count < t2.AttributeAbuseCount) return;
        RunTextProtection2Action(channel, nick, "AttributeAbuse",
            t2.AttributeAbuseActions, buf, $"sent a single message with {t2.AttributeAbuseCount}+ formatting codes", text);
    }

    /// <summary>
    /// Same flow as RunTextProtection1Action but with a separate offense counter, so text
    /// protection 2 escalates independently.
    /// </summary>
    private void RunTextProtection2Action(
        string channel, string nick, string sub, ProtectionActionChain chain,
        BufferViewModel buf, string description, string? triggerText = null)
    {
        if (!CanEvaluateProtection(channel))
            return;

        if (!Client.TryGetChannelState(channel, out var chInfo) ||
            !Client.TryGetChannelUserState(chInfo.Name, nick, out var liveUser) ||
            string.IsNullOrEmpty(liveUser.Host))
            return;

        var key = (Channel: channel, Nick: nick, Sub: sub);
        int n = IncrementBoundedOffense(_textProtection2OffenseCounts, key);

        var action = GetNextProtectionAction(chain, n);
        if (action is null) return;

        ExecuteProtectionAction(action, channel, nick, liveUser.Host, buf, "Text Protection 2", triggerText);

        buf.AddLine(MessageKind.System, "", $"*** Text protection: {nick} {description} - {action}.");
    }
}
