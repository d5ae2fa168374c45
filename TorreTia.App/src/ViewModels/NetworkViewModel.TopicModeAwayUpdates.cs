/*
 * Applies live IRC topic, mode, typing, away, account and host events to the matching buffers in
 * _bufferIndex, skipping any whose buffer is missing or of the wrong kind. Topic and mode events
 * first check their generation against the live session. Mode text is parsed for protection
 * signals, which feed mass-deop, lockdown and op checks when channel protection is enabled. Away
 * events keep a per-nick record of the last away message shown, and track the start and end times
 * of our own away session.
 */
using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.ViewModels;

public sealed partial class NetworkViewModel : ViewModelBase
{
    private void OnTopicChanged(TopicChangedEventArgs e, long eventGeneration)
    {
        // Events from an earlier session generation are dropped so a reconnect cannot apply stale
        // changes.
        if (!IsLiveSessionCurrent(eventGeneration)) return;
        if (!_bufferIndex.TryGetValue(e.Channel, out var buffer) || buffer.Kind != BufferKind.Channel) return;
        // The topic is stored before the ignore check, so the buffer's topic stays current even
        // when the change line itself is hidden.
        buffer.RawTopic = e.Topic;
        buffer.Topic = MircTextFormatter.StripFormatting(e.Topic);
        if (ShouldHideIgnoredChannelEvent(e.SetByNick)) return;
        string set = string.IsNullOrEmpty(e.SetByNick) ? "" : " by " + e.SetByNick;
        buffer.AddLine(MessageKind.Topic, "", "*** Topic changed" + set + ": " + e.Topic);
    }

    private void OnModeChanged(ModeChangedEventArgs e, long eventGeneration)
    {
        if (!IsLiveSessionCurrent(eventGeneration)) return;

        MaybeRelieveTransientTrackerPressure();

        if (!_bufferIndex.TryGetValue(e.Channel, out var buffer) || buffer.Kind != BufferKind.Channel)
            return;

        ForgetTemporaryModeLeasesRemovedByLiveMode(e.Channel, e.ModeText, eventGeneration);

        if (!ShouldHideIgnoredChannelEvent(e.SetBy))
            buffer.AddLine(MessageKind.Mode, "", "*** " + e.SetBy + " sets mode: " + e.ModeText);
        buffer.RefreshUsers();

        MaybeStartInheritedProtectionInSimulation(e.Channel, buffer);

        if (Client.TryGetChannelState(e.Channel, out var state))
        {
            string modes = Client.FormatChannelModes(state);
            // The "Modes loading..." placeholder is kept only while the server still reports
            // "(none set)"; any real mode string, or any display already past the placeholder, is
            // overwritten.
            if (modes != "(none set)" || buffer.ModesDisplay != "Modes loading...")
                buffer.ModesDisplay = modes;
        }

        if (AppSettings.Instance.ChannelProtectionEnabled)
        {
            // Our own mode changes skip the mass-deop and lockdown checks, but the loop over op
            // targets below still runs for them.
            bool isSelfSetter = Client.IrcEquals(e.SetBy, Client.CurrentNick);

            var (deopCount, setters, hasLimitOne, lockdownAddition) = ParseTakeoverSignals(e.ModeText);

            if (!isSelfSetter)
            {
                if (deopCount > 0)
                    CheckMassDeop(e.Channel, e.SetBy, deopCount, buffer);

                if (lockdownAddition || hasLimitOne)
                    CheckLockdownSignals(e.Channel, e.SetBy, hasLimitOne, lockdownAddition, buffer);
            }

            foreach (var setter in setters)
                CheckDeopUnrecognized(e.Channel, setter, buffer);
        }
    }

    /// <summary>
    /// Walks the first word's mode letters, tracking the current sign, and hands out the following
    /// words as parameters in order, only to letters that ModeTakesParameter says take one. Letters
    /// before any sign count as additions. Example: "-oo a b" gives DeopCount 2; "+ikl key 1" with
    /// k and l taking parameters gives HasLimitOne true and LockdownAddition true.
    /// </summary>
    private (int DeopCount, List<string> OpSetters, bool HasLimitOne, bool LockdownAddition) ParseTakeoverSignals(string modeText)
    {
        var parts = modeText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return (0, new List<string>(), false, false);

        string letters = parts[0];
        var parameters = parts.Skip(1).ToList();
        int paramIndex = 0;

        int deopCount = 0;
        bool adding = true;
        var opSetters = new List<string>();
        bool hasLimitOne = false;
        var lockdownModes = new HashSet<char>();

        foreach (char c in letters)
        {
            if (c == '+') { adding = true; continue; }
            if (c == '-') { adding = false; continue; }

            string? parameter = null;
            // When the words run out, the letter gets a null parameter instead of throwing.
            if (Client.ModeTakesParameter(c, adding) && paramIndex < parameters.Count)
                parameter = parameters[paramIndex++];

            if (c == 'o' && !adding) deopCount++;
            // Collects the nick given op by each +o, which the caller checks one by one.
            if (c == 'o' && adding && parameter != null) opSetters.Add(parameter);
            if (c == 'l' && adding && parameter == "1") hasLimitOne = true;
            // The set counts each of i, k and l once, so LockdownAddition needs at least two
            // different ones added in one change.
            if (adding && (c == 'i' || c == 'k' || c == 'l')) lockdownModes.Add(c);
        }

        return (deopCount, opSetters, hasLimitOne, lockdownModes.Count >= 2);
    }

    private void OnTypingReceived(TypingEventArgs e)
    {
        // Our own typing notifications are ignored.
        if (Client.IrcEquals(e.Nick, Client.CurrentNick)) return;
        // Which buffer does this belong in? For channel typing, the target IS the channel;
        // for private typing, it's our nick (target), so the sender's nick is the buffer key.
        string bufferKey = Client.IsChannelName(e.Target) ? e.Target : e.Nick;
        if (!_bufferIndex.TryGetValue(bufferKey, out var buffer)) return;
        buffer.SetTyping(e.Nick, e.State);
    }

    private void RefreshChannelsContaining(string nick)
    {
        foreach (var channel in Client.Channels.Values)
        {
            // Only channels where the nick is a member are refreshed, and only if a channel buffer
            // for them exists.
            if (!Client.IsChannelUser(channel.Name, nick)) continue;
            if (_bufferIndex.TryGetValue(channel.Name, out var buffer) && buffer.Kind == BufferKind.Channel)
                buffer.RefreshUsers();
        }
    }

    private void OnUserAwayChanged(UserAwayChangedEventArgs e)
    {
        // The folded nick keys the away record so that case variants of one nick share an entry.
        string normalizedNick = Client.FoldIrcIdentifier(e.Nick);
        if (!e.IsAway)
        {
            // Removing the record on return means the next away message is compared against null.
            _displayedAwayMessages.Remove(normalizedNick);
        }
        else if (!string.IsNullOrWhiteSpace(e.AwayMessage))
        {
            string message = e.AwayMessage.Trim();
            string? previousMessage = _displayedAwayMessages.TryGetValue(normalizedNick, out string? recordedMessage)
                ? recordedMessage
                : null;
            // The record is updated only when the message is shown, so a suppressed message does
            // not replace the one last displayed.
            if (AwayMessageDisplayPolicy.ShouldDisplay(previousMessage, message))
            {
                _displayedAwayMessages[normalizedNick] = message;
                // Only an open query buffer gets the away line; channel buffers are just refreshed
                // below.
                if (_bufferIndex.TryGetValue(e.Nick, out var dm) && dm.Kind == BufferKind.Query)
                    dm.AddLine(MessageKind.System, "", "*** " + e.Nick + " is away: " + message);
            }
        }
        // Runs for every away change, including an away with a blank message.
        RefreshChannelsContaining(e.Nick);
    }

    private void OnUserAccountChanged(UserAccountChangedEventArgs e)
    {
        // User lists are refreshed whether or not protection is enabled.
        RefreshChannelsContaining(e.Nick);

        if (!AppSettings.Instance.ChannelProtectionEnabled) return;

        foreach (var channel in Client.Channels.Values)
        {
            if (!Client.IsChannelUser(channel.Name, e.Nick)) continue;
            if (_bufferIndex.TryGetValue(channel.Name, out var buffer) && buffer.Kind == BufferKind.Channel)
                CheckUserIdentityProtection(channel.Name, e.Nick, buffer, requestWhoisIfNeeded: true);
        }
    }

    private void OnUserHostChanged(UserHostChangedEventArgs e)
    {
        RefreshChannelsContaining(e.Nick);

        if (!AppSettings.Instance.ChannelProtectionEnabled) return;

        foreach (var channel in Client.Channels.Values)
        {
            if (!Client.IsChannelUser(channel.Name, e.Nick)) continue;
            if (_bufferIndex.TryGetValue(channel.Name, out var buffer) && buffer.Kind == BufferKind.Channel)
                CheckUserIdentityProtection(channel.Name, e.Nick, buffer, true);
        }
    }

    private void OnSelfAwayChanged(SelfAwayChangedEventArgs e)
    {
        // One timestamp serves the log line and the session start or end, so they match.
        DateTimeOffset now = DateTimeOffset.Now;
        if (e.IsAway)
        {
            // Being marked away again while an away session is already running
            // keeps the original start time.
            if (AppSettings.Instance.AwayLoggingEnabled)
            {
                EnsureBufferVisible(AwayLogBuffer);
                AwayLogBuffer.AddLine(MessageKind.System, "",
                    "*** Away session started. Incoming private messages will be collected here.",
                    now, false, false, null, null, null, false, null, null, null, null, null, true, false, false);
            }

            // A start time is also set when we are already away but none was recorded.
            if (!IsSelfAway || LastAwaySessionStartedAt is null)
            {
                LastAwaySessionStartedAt = now;
                LastAwaySessionEndedAt = null;
            }
        }
        else if (IsSelfAway && LastAwaySessionStartedAt is { } awayStarted)
        {
            // The digest runs only when ending a session that had a recorded start.
            LastAwaySessionEndedAt = now;
            ChannelEventDigestService.OnAwayEnded(this, awayStarted, now);
        }

        // Updated last because the checks above compare against the previous away state.
        IsSelfAway = e.IsAway;
        GetLocalStatusBuffer().AddLine(MessageKind.Own, "",
            e.IsAway ? "You are now marked as away." : "You are no longer marked as away.");
    }
}
