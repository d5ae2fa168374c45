/*
 * Builds the right-click menus for conversation tabs and runs the actions behind them. The
 * private-conversation menu adds entries depending on the tab's kind and settings, then always
 * adds the notification snooze and reminder submenus. The fun add-ons submenu is built by a
 * separate method that sends slash commands through the view model. Async helpers capture the
 * network's live-session generation before they await and check it again afterwards, so a
 * reconnect or a tab switch does not leave a result in the wrong conversation. The helpers also
 * share the window's input box, per-buffer draft store and recovery snapshot.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fills the input box with the current media track line so the user can review it before
    /// sending. When replaceCurrentInput is false, any existing draft is kept and only a notice is
    /// written. Every UI access comes after an await that uses ConfigureAwait(true), so it runs
    /// back on the dispatcher thread.
    /// </summary>
    private async Task PreviewNowPlayingAsync(BufferViewModel buffer, bool replaceCurrentInput = false)
    {
        var network = buffer.Network;
        // The generation is captured before the OS query so that a reconnect during the await can
        // be detected afterwards.
        var sessionGeneration = network.CaptureLiveSessionGeneration();

        if (!replaceCurrentInput && HasMeaningfulInputText())
        {
            buffer.AddLine(MessageKind.System, "",
                "*** Now Playing didn't replace your draft. Clear the message box first, then try again.");
            InputBox.Focus();
            return;
        }

        // This runs only after the draft check has passed, so an input box holding only blank text
        // can be overwritten by the preview.
        NormalizeEmptyInputDraft();

        try
        {
            var preview = await NowPlayingService.GetPreviewTextAsync().ConfigureAwait(true);

            // Windows media-session discovery is intentionally asynchronous. Do not
            // insert it into the wrong channel or into a replacement network if the
            // active conversation changed while the OS was being queried.
            if (!network.IsLiveSessionCurrent(sessionGeneration) ||
                !network.OwnsLiveBuffer(buffer) ||
                ViewModel.ActiveBuffer != buffer)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(preview))
            {
                // A blank preview clears the box only when the caller asked for replacement, so a
                // draft the user kept is never wiped.
                if (replaceCurrentInput)
                    ClearInputBox();
                buffer.AddLine(MessageKind.System, "",
                    "*** No active Windows media session is currently playing.");
                InputBox.Focus();
                return;
            }

            // Both the visible box and the view model's InputText are set, so the two agree before
            // the user presses send.
            SetInputPlainText(preview);
            ViewModel.InputText = preview;
            InputBox.Focus();
        }
        catch (Exception ex)
        {
            // The error path checks ownership and the active tab before writing, so the failure
            // notice does not appear in a conversation the user has left.
            if (!network.OwnsLiveBuffer(buffer) || ViewModel.ActiveBuffer != buffer)
                return;

            if (replaceCurrentInput)
                ClearInputBox();

            buffer.AddLine(MessageKind.System, "",
                "*** Couldn't read Now Playing information: " + ex.Message);
            InputBox.Focus();
        }
    }

    /// <summary>
    /// Sends a slap action to a channel or nick. The classic flag picks the fixed wording instead
    /// of a random one. The send goes through TryRunLiveSessionSendAsync with the captured
    /// generation, and its boolean result decides whether anything is echoed locally.
    /// </summary>
    private async Task SendRandomSlapAsync(
        NetworkViewModel net,
        BufferViewModel buffer,
        string channel,
        string nick,
        bool classic = false)
    {
        var sessionGeneration = net.CaptureLiveSessionGeneration();

        // This bails out before building the text if the buffer already belongs to a replaced
        // session.
        if (!net.IsLiveSessionCurrent(sessionGeneration) || !net.OwnsLiveBuffer(buffer))
            return;

        var slap = classic
            ? SlapAddonService.BuildClassic(nick)
            : SlapAddonService.BuildRandom(nick);
        var sent = await net
            .TryRunLiveSessionSendAsync(sessionGeneration, () => net.Client.ActionAsync(channel, slap))
            .ConfigureAwait(true);

        // A false result means the send did not run for this session, so nothing is echoed.
        if (!sent || !net.OwnsLiveBuffer(buffer))
            return;

        // When the server echoes our own messages back, adding a local line here would show the
        // action twice. The local line is added only when echo-message is off.
        if (!net.Client.EchoMessageEnabled)
        {
            buffer.AddLine(
                MessageKind.Action,
                net.Client.CurrentNick,
                slap,
                rankSymbol: net.GetRankSymbol(channel, net.Client.CurrentNick));
        }
    }

    /// <summary>
    /// Places a random slap in the input box as a "/me" command instead of sending it. The draft
    /// guard checks trimmed plain text, so a box holding only spaces counts as empty and is
    /// replaced.
    /// </summary>
    private void PreviewRandomSlap(BufferViewModel buffer, string nick)
    {
        if (GetInputPlainText().Trim().Length > 0)
        {
            buffer.AddLine(MessageKind.System, "",
                "*** Slap preview didn't replace your draft. Clear the message box first, then try again.");
            InputBox.Focus();
            return;
        }

        SetInputPlainText("/me " + SlapAddonService.BuildRandom(nick));
        InputBox.Focus();
    }

    /// <summary>
    /// Shared runner for menu-triggered slash commands. The generation passed in is captured at
    /// click time, so a click on a menu that was built before a reconnect is ignored. The command
    /// targets the buffer by its name through ExecuteScheduledInputAsync.
    /// </summary>
    private async Task RunLiveBufferCommandAsync(
        NetworkViewModel net,
        BufferViewModel buffer,
        long generation,
        string command,
        string context)
    {
        if (!net.IsLiveSessionCurrent(generation) || !net.OwnsLiveBuffer(buffer))
            return;

        try
        {
            await ViewModel.ExecuteScheduledInputAsync(net, buffer.Name, command).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Failures are always logged under the context label. The in-buffer notice is added
            // only if the session and buffer are still live.
            ErrorLogService.Write(context, ex);
            if (net.IsLiveSessionCurrent(generation) && net.OwnsLiveBuffer(buffer))
            {
                buffer.AddLine(MessageKind.System, "",
                    "*** " + context + " could not be completed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Adds the "Fun Add-ons" submenu, but only for channel and private tabs and only when the
    /// master setting is on. Each entry is disabled individually by its feature setting. Entries
    /// that send commands use AddFunItem, which captures the session generation when clicked rather
    /// than when the menu is built.
    /// </summary>
    private void AddFunAddonsMenu(ItemsControl menu, NetworkViewModel net, BufferViewModel buffer, Style? itemStyle)
    {
        if (buffer.Kind is not (BufferKind.Channel or BufferKind.Query))
            return;

        var settings = AppSettings.Instance;
        if (!settings.FunAddonsEnabled)
            return;

        var fun = new MenuItem { Header = "Fun Add-ons" };
        if (itemStyle != null) fun.Style = itemStyle;

        // Local factory that wires a labelled item to RunLiveBufferCommandAsync. The header
        // doubles as the context text in error messages, for example "Roll d20 could not be
        // completed: ...".
        MenuItem AddFunItem(string header, string command, bool enabled)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            if (itemStyle != null) item.Style = itemStyle;

            item.Click += async (_, _) =>
                await RunLiveBufferCommandAsync(net, buffer, net.CaptureLiveSessionGeneration(), command, header)
                    .ConfigureAwait(true);

            return item;
        }

        fun.Items.Add(AddFunItem("Roll d6", "/dice", settings.FunDiceEnabled));
        fun.Items.Add(AddFunItem("Roll d20", "/dice 20", settings.FunDiceEnabled));
        fun.Items.Add(AddFunItem("Roll 2d6", "/dice 6 2", settings.FunDiceEnabled));
        fun.Items.Add(AddFunItem("Coin Toss", "/coin", settings.FunCoinEnabled));

        var ball = new MenuItem { Header = "Magic 8 Ball...", IsEnabled = settings.FunEightBallEnabled };
        if (itemStyle != null) ball.Style = itemStyle;
        // The dialog handler is attached only when the feature is on. A disabled item cannot be
        // clicked anyway.
        if (settings.FunEightBallEnabled) ball.Click += (_, _) => ShowEightBallDialog(net, buffer);
        fun.Items.Add(ball);

        fun.Items.Add(AddFunItem("Fortune", "/fortune", settings.FunFortuneEnabled));
        fun.Items.Add(AddFunItem("Random Excuse", "/excuse", settings.FunExcuseEnabled));
        fun.Items.Add(AddFunItem("Dad Joke", "/dadjoke", settings.FunDadJokeEnabled));

        var reactions = new MenuItem { Header = "ASCII Reactions", IsEnabled = settings.FunReactionsEnabled };
        if (itemStyle != null) reactions.Style = itemStyle;
        // One entry per reaction name, each sending "/react " plus that name. The parent item is
        // disabled as a whole when reactions are off.
        foreach (var reaction in FunAddonService.ReactionNames)
            reactions.Items.Add(AddFunItem(reaction, "/react " + reaction, settings.FunReactionsEnabled));
        fun.Items.Add(reactions);

        var birthdays = new MenuItem { Header = "Birthdays", IsEnabled = settings.FunBirthdaysEnabled };
        if (itemStyle != null) birthdays.Style = itemStyle;
        var birthdayManager = new MenuItem { Header = "Birthday Manager...", IsEnabled = settings.FunBirthdaysEnabled };
        if (itemStyle != null) birthdayManager.Style = itemStyle;
        // The birthday manager opens non-modal and owned by this window, so the chat stays usable
        // while it is open.
        birthdayManager.Click += (_, _) => new BirthdayManagerWindow(ViewModel, net, buffer) { Owner = this }.Show();
        birthdays.Items.Add(birthdayManager);
        birthdays.Items.Add(AddFunItem("List saved birthdays", "/birthday list", settings.FunBirthdaysEnabled));
        fun.Items.Add(birthdays);

        var countdown = new MenuItem { Header = "Countdown...", IsEnabled = settings.FunCountdownEnabled };
        if (itemStyle != null) countdown.Style = itemStyle;
        countdown.Click += (_, _) => ShowCountdownDialog(net, buffer);
        fun.Items.Add(countdown);

        var mePacks = new MenuItem { Header = "Custom /me Packs", IsEnabled = settings.FunMePacksEnabled };
        if (itemStyle != null) mePacks.Style = itemStyle;
        // The foreach variable is a fresh variable on each iteration, so each pack's handler keeps
        // its own pack name.
        foreach (var capturedPack in MePackService.PackNames())
        {
            var packItem = new MenuItem { Header = capturedPack, IsEnabled = settings.FunMePacksEnabled };
            if (itemStyle != null) packItem.Style = itemStyle;
            packItem.Click += async (_, _) =>
                await RunLiveBufferCommandAsync(
                    net,
                    buffer,
                    net.CaptureLiveSessionGeneration(),
                    "/mepack " + capturedPack,
                    "Custom /me pack " + capturedPack)
                    .ConfigureAwait(true);
            mePacks.Items.Add(packItem);
        }
        // The separator divides the dynamic pack list from the fixed "Add template" and "List
        // packs" actions that follow.
        mePacks.Items.Add(new Separator());
        var addTemplate = new MenuItem { Header = "Add template...", IsEnabled = settings.FunMePacksEnabled };
        if (itemStyle != null) addTemplate.Style = itemStyle;
        addTemplate.Click += (_, _) => ShowMePackDialog(net, buffer);
        mePacks.Items.Add(addTemplate);
        mePacks.Items.Add(AddFunItem("List packs", "/mepack list", settings.FunMePacksEnabled));
        fun.Items.Add(mePacks);

        var textEffects = new MenuItem { Header = "Old-school Text Effects", IsEnabled = settings.FunTextEffectsEnabled };
        if (itemStyle != null) textEffects.Style = itemStyle;
        foreach (var effect in FunAddonService.TextEffectNames)
        {
            // Copying the name keeps the command text and the error context tied to this effect.
            // For example, the effect "rainbow" would send "/rainbow".
            var capturedEffect = effect;
            var effectItem = new MenuItem { Header = capturedEffect, IsEnabled = settings.FunTextEffectsEnabled };
            if (itemStyle != null) effectItem.Style = itemStyle;
            effectItem.Click += async (_, _) =>
                await RunLiveBufferCommandAsync(net, buffer, net.CaptureLiveSessionGeneration(), "/" + capturedEffect, capturedEffect)
                    .ConfigureAwait(true);
            textEffects.Items.Add(effectItem);
        }
        fun.Items.Add(textEffects);
        menu.Items.Add(fun);
    }

    /// <summary>
    /// Builds the snooze submenu. Its header and the enabled state of "Unmute now" reflect the mute
    /// state at the moment the menu is built. Because the menu is rebuilt on each open, they stay
    /// current.
    /// </summary>
    private void AddNotificationSnoozeMenu(ItemsControl menu, BufferViewModel buf, Style? itemStyle)
    {
        var header = new MenuItem
        {
            Header = buf.IsNotificationMuted ? "Notification snooze (muted)" : "Notification snooze",
            ToolTip = "Temporarily suppress sound, popup, taskbar flash and speech without affecting unread or mention tracking.",
        };
        if (itemStyle != null) header.Style = itemStyle;

        // Local helper that turns a label and an action into a styled menu item.
        MenuItem Preset(string text, Action action)
        {
            var item = new MenuItem { Header = text };
            if (itemStyle != null) item.Style = itemStyle;
            item.Click += (_, _) => action();
            return item;
        }

        header.Items.Add(Preset("Mute 15 minutes", () => buf.MuteNotificationsFor(TimeSpan.FromMinutes(15))));
        header.Items.Add(Preset("Mute 1 hour", () => buf.MuteNotificationsFor(TimeSpan.FromHours(1))));
        // The session-long mute is passed as a method group and takes no duration.
        header.Items.Add(Preset("Mute until TorreTia closes", buf.MuteNotificationsForSession));
        var unmute = Preset("Unmute now", buf.UnmuteNotifications);
        unmute.IsEnabled = buf.IsNotificationMuted;
        header.Items.Add(unmute);
        menu.Items.Add(header);
    }

    /// <summary>
    /// Builds the reminder submenu. The header shows one of three states: "Remind me" when none is
    /// set, "Reminder (due)" once it has passed, or the reminder time otherwise.
    /// </summary>
    private void AddConversationReminderMenu(ItemsControl menu, BufferViewModel buf, Style? itemStyle)
    {
        var header = new MenuItem
        {
            Header = buf.HasConversationReminder ? (buf.IsConversationReminderDue ? "Reminder (due)" : "Reminder (" + buf.ConversationReminderTimeText + ")") : "Remind me",
            ToolTip = "Set a local reminder to return to this channel or PM later.",
        };
        if (itemStyle != null) header.Style = itemStyle;

        MenuItem Preset(string text, Action action)
        {
            var item = new MenuItem { Header = text };
            if (itemStyle != null) item.Style = itemStyle;
            item.Click += (_, _) => action();
            return item;
        }

        header.Items.Add(Preset("In 15 minutes", () => buf.SetConversationReminderAfter(TimeSpan.FromMinutes(15))));
        header.Items.Add(Preset("In 1 hour", () => buf.SetConversationReminderAfter(TimeSpan.FromHours(1))));
        header.Items.Add(Preset("In 4 hours", () => buf.SetConversationReminderAfter(TimeSpan.FromHours(4))));
        header.Items.Add(Preset("Custom...", () => SetCustomConversationReminder(buf)));
        var clear = Preset("Clear reminder", buf.ClearConversationReminder);
        // "Clear reminder" is enabled only when a reminder exists.
        clear.IsEnabled = buf.HasConversationReminder;
        header.Items.Add(clear);
        menu.Items.Add(header);
    }

    /// <summary>
    /// Asks for a free-form reminder time, with "30m" as the default. Cancelling or entering only
    /// whitespace does nothing. Text that does not parse brings up a hint box and leaves any
    /// existing reminder unchanged.
    /// </summary>
    private void SetCustomConversationReminder(BufferViewModel buf)
    {
        var prompt = new SimplePromptWindow("Conversation Reminder", "When should TorreTia remind you? Enter a duration such as 30m, 2h, or a local time such as 18:30:", "30m", false)
        {
            Owner = this,
        };
        if (prompt.ShowDialog().GetValueOrDefault() && !string.IsNullOrWhiteSpace(prompt.Value))
        {
            if (TryParseReminderWhen(prompt.Value.Trim(), out var when))
                buf.SetConversationReminderAt(when);
            else
                MessageBox.Show(this, "I couldn't understand that reminder time. Try something like 30m, 2h, or 18:30.", "Conversation Reminder", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Accepts three forms: a positive number of minutes ending in "m", a positive number of hours
    /// ending in "h", or a time of day. Input is lower-cased first, so "2H" works. The numbers go
    /// through double.TryParse with the current culture, so "1.5h" gives 90 minutes where "." is
    /// the decimal separator.
    /// </summary>
    private static bool TryParseReminderWhen(string input, out DateTimeOffset when)
    {
        when = default;
        var value = input.Trim().ToLowerInvariant();
        if (value.EndsWith("m") && double.TryParse(value[..^1], out var minutes) && minutes > 0)
        {
            when = DateTimeOffset.Now.AddMinutes(minutes);
            return true;
        }
        // Minutes are checked first. This cannot catch hour input, because "2h" does not end with
        // "m".
        if (value.EndsWith("h") && double.TryParse(value[..^1], out var hours) && hours > 0)
        {
            when = DateTimeOffset.Now.AddHours(hours);
            return true;
        }
        // A bare number also parses as a TimeSpan, but it is read as days. For example, "30"
        // becomes 30 days and is rejected by the under-one-day bound.
        if (TimeSpan.TryParse(value, out var clock) && clock >= TimeSpan.Zero && clock < TimeSpan.FromDays(1))
        {
            var now = DateTimeOffset.Now;
            // Seconds are dropped and the current local offset is used. For example, "18:30"
            // entered at 17:00 gives 18:30 today.
            var candidate = new DateTimeOffset(now.Year, now.Month, now.Day, clock.Hours, clock.Minutes, 0, now.Offset);
            // A time at or before now moves to the next day. For example, "18:30" entered at 19:00
            // gives 18:30 tomorrow.
            if (candidate <= now)
                candidate = candidate.AddDays(1);
            when = candidate;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Asks before discarding a conversation's unsent draft, with "No" as the default button. When
    /// there is no draft, the user gets an information box instead of a prompt.
    /// </summary>
    private void ConfirmClearConversationDraft(BufferViewModel buffer)
    {
        if (!buffer.HasDraft)
        {
            MessageBox.Show(this, "There is no unsent draft to clear.",
                "Clear Conversation Draft", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var answer = MessageBox.Show(this,
            "Discard the unsent draft for " + buffer.DisplayName + "?\n\nThis cannot be undone.",
            "Clear Conversation Draft",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
            return;

        ClearConversationDraft(buffer);
    }

    /// <summary>
    /// Asks before clearing the reminder, with "No" as the default. When no reminder exists, an
    /// information box is shown instead.
    /// </summary>
    private void ConfirmClearConversationReminder(BufferViewModel buffer)
    {
        if (!buffer.HasConversationReminder)
        {
            MessageBox.Show(this, "There is no conversation reminder to clear.",
                "Clear Conversation Reminder", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var answer = MessageBox.Show(this,
            "Clear the conversation reminder for " + buffer.DisplayName + "?",
            "Clear Conversation Reminder",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
            return;

        buffer.ClearConversationReminder();
    }

    /// <summary>
    /// Removes the draft from both the window's per-buffer store and the buffer itself.
    /// </summary>
    private void ClearConversationDraft(BufferViewModel buffer)
    {
        _bufferDrafts[buffer] = "";
        buffer.DraftText = "";

        // The input box is touched only when it currently shows this buffer's draft. Drafts of
        // other tabs live only in the store.
        if (ReferenceEquals(_draftBuffer, buffer))
        {
            // The flag is raised around the programmatic clear and reset in finally, so it cannot
            // stay set if the setter throws.
            _recoveryRestoreInProgress = true;
            try
            {
                SetInputPlainText("");
            }
            finally
            {
                _recoveryRestoreInProgress = false;
            }
        }

        // The recovery snapshot is saved after the clear so the discarded draft is not written
        // back to the stored recovery data.
        SaveRecoverySnapshot();
    }

    /// <summary>
    /// Builds and opens the context menu for a conversation tab at the mouse position. Style
    /// resources are optional, and items fall back to the default look when they are missing. Every
    /// item's handler captures this buffer.
    /// </summary>
    private void ShowQueryMenu(BufferViewModel buf, UIElement placementTarget)
    {
        var itemStyle = Application.Current.Resources["MossMenuItemStyle"] as Style;

        var menu = new ContextMenu
        {
            PlacementTarget = placementTarget,
            Placement      = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
        };
        if (Application.Current.Resources["MossContextMenuStyle"] is Style bufMenuStyle)
            menu.Style = bufMenuStyle;

        var moveTop = new MenuItem { Header = "Move to top" };
        if (itemStyle != null) moveTop.Style = itemStyle;
        moveTop.Click += (_, _) => MoveConversationToTop(buf);
        menu.Items.Add(moveTop);

        // The pin option appears only for a private tab named "VPN", compared without regard to
        // case.
        if (buf.Kind == BufferKind.Query &&
            buf.Name.Equals("VPN", StringComparison.OrdinalIgnoreCase))
        {
            var pinVpn = new MenuItem
            {
                Header = buf.IsPinned ? "Unpin VPN tab" : "Pin VPN tab near top",
                IsCheckable = true,
                IsChecked = buf.IsPinned,
                ToolTip = "Keep the local VPN report tab above ordinary conversations in this network. Saved between restarts.",
            };
            if (itemStyle != null) pinVpn.Style = itemStyle;
            // WPF toggles IsChecked on a checkable item before raising Click, so IsChecked here
            // already holds the new choice.
            pinVpn.Click += (_, _) =>
            {
                var profile = buf.Network.Profile;
                // Every matching entry is removed first, whatever its case, so repeated toggling
                // never leaves duplicates before the optional re-add.
                profile.PinnedChannels.RemoveAll(x => string.Equals(x, "query:VPN", StringComparison.OrdinalIgnoreCase));
                if (pinVpn.IsChecked)
                    profile.PinnedChannels.Add("query:VPN");
                buf.IsPinned = pinVpn.IsChecked;
                // The buffer flag is set before the channels are re-sorted so the new pin takes
                // effect at once, even if saving fails.
                buf.Network.ApplyChannelSort();
                if (!ViewModel.TrySaveProfiles())
                {
                    buf.AddLine(MessageKind.Error, "", "*** VPN pin preference could not be saved to disk.");
                }
            };
            menu.Items.Add(pinVpn);
        }

        if (buf.Kind == BufferKind.Query && !string.IsNullOrWhiteSpace(buf.Name))
        {
            var notes = new MenuItem { Header = "User Details / Notes..." };
            if (itemStyle != null) notes.Style = itemStyle;
            // The notes dialog is keyed by the network host and the nick, and it opens modal.
            notes.Click += (_, _) => new UserNoteWindow(buf.Network.Profile.Host, buf.Name, buf.Network) { Owner = this }.ShowDialog();
            menu.Items.Add(notes);

            var card = new MenuItem { Header = "User Card..." };
            if (itemStyle != null) card.Style = itemStyle;
            card.Click += (_, _) => new UserHistoryWindow(buf.Network, buf.Name) { Owner = this }.Show();
            menu.Items.Add(card);

            if (AppSettings.Instance.NowPlayingAddonEnabled)
            {
                var nowPlaying = new MenuItem
                {
                    Header = "Now Playing → Preview current track",
                    ToolTip = "Put the current Now Playing line into this PM's message box for review before sending.",
                };
                if (itemStyle != null) nowPlaying.Style = itemStyle;
                // The task is handed to TaskReliability.Observe instead of being awaited inside
                // the event handler. The default replaceCurrentInput of false keeps any typed
                // draft.
                nowPlaying.Click += (_, _) => TaskReliability.Observe(PreviewNowPlayingAsync(buf), "Now Playing PM preview");
                menu.Items.Add(nowPlaying);
            }

        }

        // Search, mark-read and copy-nick apply only to real private conversations, so the local
        // VPN report and the raw debug buffer are excluded.
        if (buf.Kind == BufferKind.Query &&
            !IsLocalVpnReport(buf) &&
            !buf.Network.IsRawDebugBuffer(buf) &&
            !string.IsNullOrWhiteSpace(buf.Name))
        {
            var search = new MenuItem
            {
                Header = "Search this private conversation...",
                ToolTip = "Find incoming and outgoing messages in this conversation, including locally retained history.",
            };
            if (itemStyle != null) search.Style = itemStyle;
            search.Click += (_, _) => new MessageSearchWindow(ViewModel, buf.Network.Profile.Name, buf.Name) { Owner = this }.Show();
            menu.Items.Add(search);

            var markRead = new MenuItem
            {
                Header = "Mark private conversation as read",
                IsEnabled = buf.HasUnread || buf.IsMentioned,
            };
            if (itemStyle != null) markRead.Style = itemStyle;
            markRead.Click += (_, _) => buf.MarkRead();
            menu.Items.Add(markRead);

            var copyNick = new MenuItem { Header = "Copy private-message nickname" };
            if (itemStyle != null) copyNick.Style = itemStyle;
            copyNick.Click += (_, _) =>
            {
                // A clipboard error is reported in a warning box instead of escaping the click
                // handler.
                try { ClipboardReliability.SetText(buf.Name); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "TorreTia could not copy the nickname.\n\n" + ex.Message,
                        "Copy Nickname", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            menu.Items.Add(copyNick);
        }

        // Snooze and reminder appear for every tab that reaches this point, whatever its kind.
        AddNotificationSnoozeMenu(menu, buf, itemStyle);
        AddConversationReminderMenu(menu, buf, itemStyle);

        // The draft entry is added only when a draft exists, and its click still goes through the
        // confirmation prompt.
        if (buf.HasDraft)
        {
            var clearDraft = new MenuItem { Header = "Clear unsent draft" };
            if (itemStyle != null) clearDraft.Style = itemStyle;
            clearDraft.Click += (_, _) => ConfirmClearConversationDraft(buf);
            menu.Items.Add(clearDraft);
        }

        // Setting IsOpen shows the menu at the mouse point, using the target and placement set
        // above.
        menu.IsOpen = true;
    }
}
