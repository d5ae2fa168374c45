/*
 * Small holder classes keep what the main window's context menus need when a click is handled
 * later: nick-list moderation, IRC operator and Anope OperServ actions, ban and kick menus,
 * setting toggles, mention alerts and filters for removed chat lines. Most moderation paths take a
 * live-session generation number first, before any dialog or await. They then recheck the session,
 * the channel buffer, channel membership and moderator rights before sending. If the send fails
 * they post a client notice to the display buffer, but only while the network still owns that
 * buffer. The toggle handlers change a setting, save the profiles, and undo the change and the
 * check mark if saving fails.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using TorreTia.App.ViewModels;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.Views;

public partial class MainWindow : Window
{
    private sealed partial class NickMenuScope
    {
        /// <summary>
        /// Runs the same gates in order and returns silently if any fails; only a send that was
        /// attempted and refused is reported. Example: mode 'o', adding true, channel "#x" and nick
        /// "bob" send "MODE #x +o bob".
        /// </summary>
        internal async Task SendModeChangeAsync(char mode, bool adding, string label, long generation)
        {
            // Compares against the generation taken at click time, so a click made before a
            // reconnect does nothing on the new session.
            if (!net.IsLiveSessionCurrent(generation) || net.State != ConnectionState.Connected)
                return;
            // Reference equality requires the live channel buffer to be the very object this menu
            // was opened from; a channel that was closed and reopened has a new buffer and fails
            // this check.
            if (!ReferenceEquals(net.FindLiveBuffer(channelContext, BufferKind.Channel), displayBuffer))
                return;
            if (!net.Client.IsOnChannel(channelContext) || !net.CanModerate(channelContext))
                return;
            // The nick must still be on the channel; the user state itself is not needed, so it is
            // discarded.
            if (!net.Client.TryGetChannelUserState(channelContext, nick, out ChannelUser? _))
                return;
            // The send runs under the same generation, and the lambda reads net.Client only when
            // it runs instead of capturing a client instance earlier.
            bool sent = await net.TryRunLiveSessionSendAsync(generation, () =>
            {
                var client = net.Client;
                return client.SendRawAsync($"MODE {channelContext} {(adding ? "+" : "-")}{mode} {nick}");
            });
            // When the buffer has been retired from the network, the failure is dropped instead of
            // being written to a buffer nobody shows.
            if (!sent && net.OwnsLiveBuffer(displayBuffer))
                displayBuffer.AddLine(MessageKind.Error, "", $"*** {label} was not sent for {nick} because the channel or IRC connection changed.", isClientNotice: true);
        }

        internal void ApplyModeChange(char mode, bool adding, string label)
        {
            // Captured synchronously on the UI thread at click time, so every later check compares
            // against the session that was live when the user acted.
            long sessionGeneration = net.CaptureLiveSessionGeneration();
            // The task is not awaited; it goes to TaskReliability.Observe with a label such as
            // "Nick-list Op".
            TaskReliability.Observe(SendModeChangeAsync(mode, adding, label, sessionGeneration), "Nick-list " + label);
        }

        /// <summary>
        /// The six wrappers map menu actions to mode letters: 'o' for Op and Deop, 'h' for Halfop
        /// and Dehalfop, 'v' for Voice and Devoice, with adding true for the grant and false for
        /// the removal. The label is also used in the failure notice.
        /// </summary>
        internal void Op()
        {
            ApplyModeChange('o', true, "Op");
        }

        internal void Deop()
        {
            ApplyModeChange('o', false, "Deop");
        }

        internal void Halfop()
        {
            ApplyModeChange('h', true, "Halfop");
        }

        internal void Dehalfop()
        {
            ApplyModeChange('h', false, "Dehalfop");
        }

        internal void Voice()
        {
            ApplyModeChange('v', true, "Voice");
        }

        internal void Devoice()
        {
            ApplyModeChange('v', false, "Devoice");
        }

        /// <summary>
        /// Forwards to MakeNamesModerationItem with null as the last argument.
        /// </summary>
        internal MenuItem MakeItem(string header, Action click, bool enabled)
        {
            return MakeNamesModerationItem(header, click, enabled, null);
        }
    }

    /// <summary>
    /// Holds the duration and both dialogs until the G-line is sent.
    /// </summary>
    private sealed class GLineScope
    {
        public int durationMinutes;
        public RenameGroupWindow maskDialog;
        public IrcOperReasonWindow reasonDialog;
        public NickMenuScope nickScope;

        internal Task SendGLine()
        {
            // The duration is sent as its decimal text (60 gives "60"). The mask and reason are
            // read from the dialogs when this runs, so both dialogs must already hold their
            // results.
            return nickScope.net.Client.GLineAsync(durationMinutes.ToString(), maskDialog.ResultName, reasonDialog.ResultReason);
        }
    }

    private sealed class SaJoinScope
    {
        public RenameGroupWindow dialog;
        public NickMenuScope nickScope;

        /// <summary>
        /// Passes the target nick and the dialog's ResultName, read at send time.
        /// </summary>
        internal Task SendSaJoin()
        {
            return nickScope.net.Client.SaJoinAsync(nickScope.nick, dialog.ResultName);
        }
    }

    private sealed class SaPartScope
    {
        public RenameGroupWindow reason;
        public NickMenuScope nickScope;

        internal Task SendSaPart()
        {
            // Uses the ResultName of the dialog stored in the field named reason as the third
            // argument, together with the menu's nick and channel.
            return nickScope.net.Client.SaPartAsync(nickScope.nick, nickScope.channelContext, reason.ResultName);
        }
    }

    private sealed class SaNickScope
    {
        public RenameGroupWindow dialog;
        public NickMenuScope nickScope;

        internal Task SendSaNick()
        {
            // Builds the raw line by concatenation with no trimming. Example: nick "bob" and
            // dialog text "rob" send "SANICK bob rob".
            return nickScope.net.Client.SendRawAsync("SANICK " + nickScope.nick + " " + dialog.ResultName);
        }
    }

    /// <summary>
    /// isChecked is the check state recorded when the menu was built, and it selects which action
    /// undoes the other.
    /// </summary>
    private sealed class ToggleSettingScope
    {
        public bool isChecked;
        public Action toggleOff;
        public Action toggleOn;
        public MenuItem mi;
        public string header;
        public NickMenuScope nickScope;

        /// <summary>
        /// Applies toggleOff if the item was checked and toggleOn otherwise, then saves. On a
        /// failed save it applies the opposite action, restores the check mark and posts an error
        /// notice.
        /// </summary>
        internal void OnToggleClick(object sender, RoutedEventArgs e)
        {
            if (isChecked)
                toggleOff();
            else
                toggleOn();
            // When the save succeeds nothing else happens, and the changed setting stays in place.
            if (nickScope.window.ViewModel.TrySaveProfiles()) return;
            if (isChecked)
                toggleOn();
            else
                toggleOff();
            // Puts the check mark back to the state before the click, so the menu matches the
            // restored setting.
            mi.IsChecked = isChecked;
            nickScope.displayBuffer.AddLine(MessageKind.Error, "", "*** " + header + " was not changed because TorreTia could not save the network settings. Try again.", isClientNotice: true);
        }
    }

    private sealed class GlobalIgnoreListScope
    {
        public int globalIgnoreTab;
        public string globalIgnoreEntry;
        public NickMenuScope nickScope;

        /// <summary>
        /// Opens a modal UserListsWindow owned by the main window, with the stored tab index and
        /// entry, and passes null as the second argument.
        /// </summary>
        internal void ShowGlobalIgnoreList()
        {
            var win = new UserListsWindow(nickScope.window.ViewModel, null, globalIgnoreTab, globalIgnoreEntry) { Owner = nickScope.window };
            win.ShowDialog();
        }
    }

    private sealed class NickWatchScope
    {
        public MenuItem notifyItem;
        public NickMenuScope nickScope;

        /// <summary>
        /// Reads the current watch state at click time instead of a value stored when the menu was
        /// built. It then uses the same change, save and undo sequence as the setting toggles.
        /// </summary>
        internal void OnNotifyItemClick(object sender, RoutedEventArgs e)
        {
            var net = nickScope.net;
            var nick = nickScope.nick;
            bool wasWatching = net.IsWatchingForOnlineLocally(nick);
            if (wasWatching)
                net.StopNotifyWhenOnline(nick);
            else
                net.NotifyWhenOnline(nick);
            if (nickScope.window.ViewModel.TrySaveProfiles()) return;
            if (wasWatching)
                net.NotifyWhenOnline(nick);
            else
                net.StopNotifyWhenOnline(nick);
            // After a failed save the check mark goes back to wasWatching, the state that was
            // restored.
            notifyItem.IsChecked = wasWatching;
            nickScope.displayBuffer.AddLine(MessageKind.Error, "", "*** Nick Watch was not changed because TorreTia could not save the network settings. Try again.", isClientNotice: true);
        }
    }

    private sealed class RegularScope
    {
        public bool isRegular;
        public ChannelRegularsService regularService;
        public string regularNetworkKey;
        public NickMenuScope nickScope;

        /// <summary>
        /// The result of the user-state lookup is ignored. If the nick is not found, currentUser is
        /// null and null user, host and account values go to the regulars service. isRegular picks
        /// removal or add, and the add passes true as its last argument. A failed save only shows a
        /// warning box; nothing is rolled back here.
        /// </summary>
        internal void ToggleRegular()
        {
            var net = nickScope.net;
            var channelContext = nickScope.channelContext;
            var nick = nickScope.nick;
            net.Client.TryGetChannelUserState(channelContext, nick, out ChannelUser? currentUser);
            bool saved = isRegular
                ? regularService.RemoveRegular(regularNetworkKey, channelContext, nick, currentUser?.User, currentUser?.Host, currentUser?.Account)
                : regularService.AddOrUpdateRegular(regularNetworkKey, channelContext, nick, currentUser?.User, currentUser?.Host, currentUser?.Account, true);
            if (!saved)
                System.Windows.MessageBox.Show(
                    nickScope.window,
                    "TorreTia could not save the regulars list for " + channelContext + ". Check that the TorreTia profile folder is writable and try again.",
                    "Channel Regulars",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
        }
    }

    private sealed class AnopeOperScope
    {
        public string operTarget;
        public NickMenuScope nickScope;

        /// <summary>
        /// The generation is taken before the modal dialog opens. If the connection changes while
        /// the dialog is open, RunQuickIrcOperActionAsync receives the older generation. A
        /// cancelled dialog or an empty reason sends nothing. The command goes out as a PRIVMSG to
        /// operTarget with text built by AnopeCommands.OperKick.
        /// </summary>
        internal void AnopeKick()
        {
            long sessionGeneration = nickScope.net.CaptureLiveSessionGeneration();
            var dialog = new KickReasonWindow("Kick From Channel", "Reason for kicking " + nickScope.nick, "") { Owner = nickScope.window };
            if (dialog.ShowDialog() == true && dialog.ResultReason.Length > 0)
            {
                TaskReliability.Observe(
                    nickScope.window.RunQuickIrcOperActionAsync(
                        nickScope.net,
                        sessionGeneration,
                        () => nickScope.net.Client.PrivmsgAsync(operTarget, AnopeCommands.OperKick(nickScope.channelContext, nickScope.nick, dialog.ResultReason)),
                        "OperServ KICK",
                        false),
                    "Anope OperServ kick");
            }
        }

        /// <summary>
        /// Follows the kick flow: the generation comes first, then a kill-reason dialog. An empty
        /// reason aborts, and the OperKill text is sent as a PRIVMSG to operTarget.
        /// </summary>
        internal void AnopeKill()
        {
            long sessionGeneration = nickScope.net.CaptureLiveSessionGeneration();
            var dialog = new IrcOperReasonWindow("Kill User", IrcOperReasonWindow.ReasonKind.Kill, "") { Owner = nickScope.window };
            if (dialog.ShowDialog() == true && dialog.ResultReason.Length > 0)
            {
                TaskReliability.Observe(
                    nickScope.window.RunQuickIrcOperActionAsync(
                        nickScope.net,
                        sessionGeneration,
                        () => nickScope.net.Client.PrivmsgAsync(operTarget, AnopeCommands.OperKill(nickScope.nick, dialog.ResultReason)),
                        "OperServ KILL",
                        false),
                    "Anope OperServ kill");
            }
        }

        /// <summary>
        /// Asks for the mask first, prefilled with the nick form (nick "bob" gives "bob!*@*"), then
        /// for a ban reason. Cancelling either dialog or leaving its text empty returns before
        /// anything is sent.
        /// </summary>
        internal void AnopeAkill()
        {
            long sessionGeneration = nickScope.net.CaptureLiveSessionGeneration();
            var maskDialog = new RenameGroupWindow("AKill", "Mask to ban (edit as needed)", nickScope.nick + "!*@*", false, "Save") { Owner = nickScope.window };
            if (maskDialog.ShowDialog() != true || maskDialog.ResultName.Length == 0)
                return;
            var reasonDialog = new IrcOperReasonWindow("AKill", IrcOperReasonWindow.ReasonKind.Ban, "") { Owner = nickScope.window };
            if (reasonDialog.ShowDialog() != true || reasonDialog.ResultReason.Length == 0)
                return;
            TaskReliability.Observe(
                nickScope.window.RunQuickIrcOperActionAsync(
                    nickScope.net,
                    sessionGeneration,
                    () => nickScope.net.Client.PrivmsgAsync(operTarget, AnopeCommands.AkillAdd(maskDialog.ResultName, reasonDialog.ResultReason)),
                    "OperServ AKILL",
                    false),
                "Anope OperServ AKILL");
        }
    }

    /// <summary>
    /// Builds the same OperServ kick message as AnopeOperScope.AnopeKick but reaches the nick,
    /// channel and target through operScope, reading the dialog's reason at send time.
    /// </summary>
    private sealed class AnopeKickSendScope
    {
        public KickReasonWindow dialog;
        public AnopeOperScope operScope;

        internal Task SendKick()
        {
            return operScope.nickScope.net.Client.PrivmsgAsync(operScope.operTarget, AnopeCommands.OperKick(operScope.nickScope.channelContext, operScope.nickScope.nick, dialog.ResultReason));
        }
    }

    /// <summary>
    /// Sends the OperServ kill text for the scope's nick with the dialog's reason.
    /// </summary>
    private sealed class AnopeKillSendScope
    {
        public IrcOperReasonWindow dialog;
        public AnopeOperScope operScope;

        internal Task SendKill()
        {
            return operScope.nickScope.net.Client.PrivmsgAsync(operScope.operTarget, AnopeCommands.OperKill(operScope.nickScope.nick, dialog.ResultReason));
        }
    }

    /// <summary>
    /// Sends an AKILL add built from the mask dialog's name and the reason dialog's reason.
    /// </summary>
    private sealed class AnopeAkillSendScope
    {
        public RenameGroupWindow maskDialog;
        public IrcOperReasonWindow reasonDialog;
        public AnopeOperScope operScope;

        internal Task SendAkill()
        {
            return operScope.nickScope.net.Client.PrivmsgAsync(operScope.operTarget, AnopeCommands.AkillAdd(maskDialog.ResultName, reasonDialog.ResultReason));
        }
    }

    private sealed class KillScope
    {
        public IrcOperReasonWindow dialog;
        public NickMenuScope nickScope;

        /// <summary>
        /// Sends a kill for the menu's nick with the reason read from the dialog when this runs.
        /// </summary>
        internal Task SendKill()
        {
            return nickScope.net.Client.KillAsync(nickScope.nick, dialog.ResultReason);
        }
    }

    private sealed class KLineScope
    {
        public int durationMinutes;
        public RenameGroupWindow maskDialog;
        public IrcOperReasonWindow reasonDialog;
        public NickMenuScope nickScope;

        /// <summary>
        /// Same shape as the G-line scope: the duration goes out as decimal text, and the mask and
        /// reason come from the two dialogs.
        /// </summary>
        internal Task SendKLine()
        {
            return nickScope.net.Client.KLineAsync(durationMinutes.ToString(), maskDialog.ResultName, reasonDialog.ResultReason);
        }
    }

    /// <summary>
    /// Shared by every chunk scope of one notice, so all chunks go to the same network and nick.
    /// </summary>
    private sealed class NoticeTarget
    {
        public NetworkViewModel net;
        public string nick;
    }

    private sealed class NoticeChunkScope
    {
        public string chunk;
        public NoticeTarget target;

        /// <summary>
        /// Sends a single chunk; the order of the chunks depends on the order in which their tasks
        /// are started.
        /// </summary>
        internal Task SendChunk()
        {
            return target.net.Client.NoticeAsync(target.nick, chunk);
        }
    }

    /// <summary>
    /// Holds the target's nick, ident and host as they were when the ban menu was built. haveHost
    /// records whether a host was known then.
    /// </summary>
    private sealed class BanMenuScope
    {
        public bool haveHost;
        public string nick;
        public string user;
        public string host;
        public NetworkViewModel net;
        public string channel;
        public BufferViewModel displayBuffer;
        public MainWindow window;
        public Style itemStyle;
        public Func<string, Action, bool, MenuItem> makeItem;
        public MenuItem tempBanMenu;

        /// <summary>
        /// Uses the host form when a host was known and falls back to the nick form otherwise.
        /// </summary>
        internal string DefaultBanMask()
        {
            if (!haveHost)
                return BuildBanMask(nick, user, host, "nick");
            return BuildBanMask(nick, user, host, "host");
        }

        /// <summary>
        /// Performs the same session, buffer, membership and moderator checks as the nick-menu mode
        /// change. When requireNick is true it also requires that the nick is still on the channel
        /// and that any stored ident and host still match, ignoring case. Example: stored host
        /// "h.example" passes against "H.EXAMPLE" but fails against "other.example", so a kick
        /// cannot hit a different person who now uses the same nick. A blank stored host or ident
        /// skips that comparison.
        /// </summary>
        internal bool IsStillValid(long generation, bool requireNick)
        {
            if (!net.IsLiveSessionCurrent(generation) || net.State != ConnectionState.Connected)
                return false;
            if (!ReferenceEquals(net.FindLiveBuffer(channel, BufferKind.Channel), displayBuffer))
                return false;
            if (!net.Client.IsOnChannel(channel) || !net.CanModerate(channel))
                return false;
            if (!requireNick)
                return true;
            // The user lookup uses the Name from the channel's state instead of the menu's channel
            // string.
            if (!net.Client.Channels.TryGetValue(channel, out ChannelState? channelState)
                || !net.Client.TryGetChannelUserState(channelState.Name, nick, out ChannelUser? currentUser))
                return false;
            if (!string.IsNullOrWhiteSpace(host) && !string.Equals(currentUser.Host, host, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.IsNullOrWhiteSpace(user) && !string.Equals(currentUser.User, user, StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }

        /// <summary>
        /// Requires the same live user before kicking. A refused kick is reported as a system
        /// notice while the buffer is still owned.
        /// </summary>
        internal async Task KickAsync(string reason, long generation)
        {
            if (!IsStillValid(generation, true))
                return;
            if (await net.TryModerationKickAsync(channel, nick, reason, displayBuffer, generation))
                return;
            if (net.OwnsLiveBuffer(displayBuffer))
                displayBuffer.AddLine(MessageKind.System, "", "*** Kick was not sent to " + nick + ". The user, channel or IRC connection changed before the action completed.", isClientNotice: true);
        }

        internal void Kick(string reason)
        {
            long sessionGeneration = net.CaptureLiveSessionGeneration();
            TaskReliability.Observe(KickAsync(reason, sessionGeneration), "Quick Kick");
        }

        /// <summary>
        /// Takes its own generation when it is called, not when the menu opened. requireNick is
        /// false because a ban mask does not need the user to be present.
        /// </summary>
        internal async Task BanAsync(string mask)
        {
            long sessionGeneration = net.CaptureLiveSessionGeneration();
            if (!IsStillValid(sessionGeneration, false))
                return;
            if (await net.TryRunLiveSessionSendAsync(sessionGeneration, () => net.Client.BanAsync(channel, mask)))
                return;
            if (net.OwnsLiveBuffer(displayBuffer))
                displayBuffer.AddLine(MessageKind.System, "", "*** Ban was not sent for " + nick + ". The channel or IRC connection changed before the action completed.", isClientNotice: true);
        }

        /// <summary>
        /// Sets the ban first, then re-checks that the nick is the same live user before kicking.
        /// Each of the three outcomes has its own notice: the ban was interrupted, the ban was set
        /// but the kick was skipped, or the kick did not complete.
        /// </summary>
        internal async Task BanKickAsync(string mask, string reason)
        {
            long sessionGeneration = net.CaptureLiveSessionGeneration();
            if (!IsStillValid(sessionGeneration, false))
                return;
            if (!await net.TryRunLiveSessionSendAsync(sessionGeneration, () => net.Client.BanAsync(channel, mask)))
            {
                if (net.OwnsLiveBuffer(displayBuffer))
                    displayBuffer.AddLine(MessageKind.System, "", "*** Ban + Kick was interrupted before the ban for " + nick + " completed.", isClientNotice: true);
                return;
            }
            if (!IsStillValid(sessionGeneration, true))
            {
                if (net.OwnsLiveBuffer(displayBuffer))
                    displayBuffer.AddLine(MessageKind.System, "", "*** Ban was set, but " + nick + " is no longer the same live channel user, so the follow-up kick was skipped.", isClientNotice: true);
                return;
            }
            if (!await net.TryModerationKickAsync(channel, nick, reason, displayBuffer, sessionGeneration) && net.OwnsLiveBuffer(displayBuffer))
                displayBuffer.AddLine(MessageKind.System, "", "*** Ban was set, but the follow-up kick for " + nick + " did not complete.", isClientNotice: true);
        }

        /// <summary>
        /// newlyAdded is false when the mask was already on the channel; the message then says the
        /// existing ban was left alone. The second validity check only gates the confirmation line.
        /// The label is lowercased, so "1 Hour" reads "for 1 hour".
        /// </summary>
        internal async Task TempBanAsync(string mask, TimeSpan duration, string label)
        {
            long sessionGeneration = net.CaptureLiveSessionGeneration();
            if (!IsStillValid(sessionGeneration, false))
                return;
            var (applied, newlyAdded) = await net.TryManualTemporaryBanAsync(channel, mask, duration, displayBuffer, sessionGeneration);
            if (!applied)
            {
                if (net.OwnsLiveBuffer(displayBuffer))
                    displayBuffer.AddLine(MessageKind.System, "", "*** Temporary ban was not applied to " + nick + ". The channel or IRC connection changed before it completed.", isClientNotice: true);
                return;
            }
            if (!IsStillValid(sessionGeneration, false))
                return;
            displayBuffer.AddLine(
                MessageKind.System,
                "",
                newlyAdded
                    ? $"*** Temporarily banned {mask} from {channel} for {label.ToLowerInvariant()}."
                    : $"*** {mask} is already present on {channel}. TorreTia left the existing ban alone and did not schedule automatic removal.",
                isClientNotice: true);
        }

        /// <summary>
        /// Uses the reason from FunnyKickMessageService, or "Requested by operator." when that
        /// returns null.
        /// </summary>
        internal void QuickKick()
        {
            Kick(FunnyKickMessageService.ReasonFor(nick) ?? "Requested by operator.");
        }

        internal void QuickBan()
        {
            TaskReliability.Observe(BanAsync(DefaultBanMask()), "Quick Ban");
        }

        /// <summary>
        /// The generation is taken before the dialog, and validity is checked once it closes. A
        /// blank reason falls back as in QuickKick.
        /// </summary>
        internal void KickWithReason()
        {
            long sessionGeneration = net.CaptureLiveSessionGeneration();
            var dialog = new KickReasonWindow("Kick", "Reason for kicking " + nick, "") { Owner = window };
            if (dialog.ShowDialog() != true || !IsStillValid(sessionGeneration, true))
                return;
            string reason = !string.IsNullOrWhiteSpace(dialog.ResultReason)
                ? dialog.ResultReason
                : FunnyKickMessageService.ReasonFor(nick) ?? "Requested by operator.";
            TaskReliability.Observe(KickAsync(reason, sessionGeneration), "Quick Kick with reason");
        }

        internal MenuItem MakeMaskMenu(string header, Action<string> apply)
        {
            var maskMenu = new MenuItem { Header = header };
            if (itemStyle is not null)
                maskMenu.Style = itemStyle;
            maskMenu.Items.Add(makeItem("By nick (" + nick + "!*@*)", () => apply(BuildBanMask(nick, user, host, "nick")), true));
            maskMenu.Items.Add(makeItem(haveHost ? "By host (*!*@" + host + ")" : "By host (looking up...)", () => apply(BuildBanMask(nick, user, host, "host")), haveHost));
            bool haveUserHost = haveHost && !string.IsNullOrWhiteSpace(user);
            maskMenu.Items.Add(makeItem(haveUserHost ? $"By user+host (*!{user}@{host})" : "By user+host (looking up ident/host...)", () => apply(BuildBanMask(nick, user, host, "userhost")), haveUserHost));
            maskMenu.Items.Add(makeItem(haveHost ? "By domain (*!*@" + WildcardDomain(host) + ")" : "By domain (looking up...)", () => apply(BuildBanMask(nick, user, host, "domain")), haveHost));
            maskMenu.Items.Add(makeItem(!string.IsNullOrEmpty(user) ? "By ident, any host (*!" + user + "@*)" : "By ident (looking up...)", () => apply("*!" + user + "@*"), !string.IsNullOrEmpty(user)));
            return maskMenu;
        }

        internal void BanWithMask(string mask)
        {
            TaskReliability.Observe(BanAsync(mask), "Quick Ban mask");
        }

        /// <summary>
        /// Takes the generation and checks validity the same way as KickWithReason. BanKickAsync
        /// then takes a fresh generation of its own before setting the ban.
        /// </summary>
        internal void BanKickWithReason(string mask)
        {
            long sessionGeneration = net.CaptureLiveSessionGeneration();
            var dialog = new KickReasonWindow("Kick + Ban", "Kick message for " + nick, "") { Owner = window };
            if (dialog.ShowDialog() != true || !IsStillValid(sessionGeneration, true))
                return;
            string reason = !string.IsNullOrWhiteSpace(dialog.ResultReason)
                ? dialog.ResultReason
                : FunnyKickMessageService.ReasonFor(nick) ?? "Requested by operator.";
            TaskReliability.Observe(BanKickAsync(mask, reason), "BanKick with reason");
        }

        /// <summary>
        /// Each duration gets its own scope object, so each menu item keeps its own duration and
        /// label when clicked.
        /// </summary>
        internal void AddTempBanItem(string label, TimeSpan duration)
        {
            var itemScope = new TempBanItemScope
            {
                banScope = this,
                duration = duration,
                label = label
            };
            tempBanMenu.Items.Add(makeItem(itemScope.label, itemScope.Apply, true));
        }
    }

    private sealed class TempBanItemScope
    {
        public TimeSpan duration;
        public string label;
        public BanMenuScope banScope;

        /// <summary>
        /// The mask is computed when the item is clicked, from the host data stored in the ban
        /// scope.
        /// </summary>
        internal void Apply()
        {
            string mask = banScope.DefaultBanMask();
            TaskReliability.Observe(banScope.TempBanAsync(mask, duration, label), "Manual tempban set");
        }
    }

    private sealed class MentionAlertScope
    {
        public MainWindow window;
        public BufferViewModel buffer;
        public ChannelBehaviorProfile? channelProfile;
        public string plainTriggerText;
        public MessageLine triggerLine;

        /// <summary>
        /// The alert is dropped while the window is closing, the buffer is retired or muted, or the
        /// conversation already counts as seen. Each channel-profile flag overrides the global
        /// setting when the profile is non-null. Flashing needs an inactive window. Sound and
        /// speech are also blocked while away if auto-away suppression is on. Speech skips
        /// historical lines, service or ZNC senders, kinds other than Normal and Action, and empty
        /// text.
        /// </summary>
        internal void RaiseAlert()
        {
            if (window._isClosing || buffer.IsRetired || buffer.IsNotificationMuted)
                return;
            bool windowActive = window.IsActive;
            if (ConversationAttentionPolicy.IsAlreadySeen(buffer.IsActive, windowActive))
                return;

            var settings = AppSettings.Instance;
            bool flash = channelProfile?.FlashEnabled ?? settings.FlashTaskbar;
            bool sound = channelProfile?.SoundEnabled ?? settings.PlayNotificationSound;
            bool speak = channelProfile?.TextToSpeechEnabled ?? settings.TextToSpeechEnabled;
            bool toast = channelProfile?.ToastEnabled ?? settings.ToastNotificationEnabled;

            if (!windowActive && !StatusProfileService.SuppressFlash && flash)
                NotificationService.FlashTaskbar(window);

            bool awayMuted = buffer.Network.Client.IsAway && settings.AutoAwaySuppressNotifications;
            if (!StatusProfileService.SuppressSound && !awayMuted && sound)
                NotificationService.PlayMentionSound();

            string text = plainTriggerText;
            string sender = triggerLine.Sender;
            // Example titles: a query from "ann" gives "Private message from ann"; sender "ann" in
            // "#x" gives "ann in #x"; an empty sender gives just "#x".
            string title = buffer.Kind == BufferKind.Query
                ? "Private message from " + sender
                : string.IsNullOrEmpty(sender) ? buffer.Name : sender + " in " + buffer.Name;
            bool spokenKind = triggerLine.Kind is MessageKind.Normal or MessageKind.Action;
            string networkName = buffer.Network.Client.NetworkName ?? buffer.Network.Profile.Name;
            bool serviceSender = IsTextToSpeechServiceOrZncSender(sender, networkName)
                || IsTextToSpeechServiceOrZncSender(buffer.Name, networkName);

            if (!StatusProfileService.SuppressTts && !awayMuted && speak && !triggerLine.IsHistorical && !serviceSender && spokenKind && text.Length > 0)
                NotificationService.Speak(string.IsNullOrEmpty(sender) ? text : sender + " says " + text);

            // A toast needs an inactive window and a line that is not historical. When the window
            // is hidden in the tray and the matching tray alert setting is off, the alert stops
            // here. Tray attention is tried first, and a toast window is shown only if that
            // returns false.
            if (!windowActive && !StatusProfileService.SuppressToast && !awayMuted && toast && !triggerLine.IsHistorical)
            {
                bool trayAlerts = buffer.Kind == BufferKind.Query ? settings.TrayPrivateMessageAlerts : settings.TrayMentionAlerts;
                if (window._hiddenInTray && !trayAlerts)
                    return;
                if (!window.TryShowTrayAttention(title, text, ActivateBuffer))
                    ToastNotificationWindow.Show(title, text, ActivateBuffer);
            }
        }

        /// <summary>
        /// Restores the window from the tray or from minimized, brings it forward, and then asks
        /// NotificationCenter to activate the alerting buffer.
        /// </summary>
        internal void ActivateBuffer()
        {
            if (window._hiddenInTray)
                window.RestoreFromTray();
            if (window.WindowState == System.Windows.WindowState.Minimized)
                window.WindowState = System.Windows.WindowState.Normal;
            window.Show();
            window.Activate();
            NotificationCenter.RequestActivation(buffer);
        }
    }

    private sealed class RemovedLinesFilter
    {
        public HashSet<MessageLine> removed;

        /// <summary>
        /// Finds the MessageLine that owns an inline through its Tag. Inlines with no owning line
        /// count as kept.
        /// </summary>
        internal bool IsRemoved(Inline inline)
        {
            MessageLine line = MircText.GetOwningLine(inline.Tag);
            return line != null && removed.Contains(line);
        }
    }

    private sealed class RemovedInlinesFilter
    {
        public HashSet<MessageLine> removed;

        /// <summary>
        /// Same test as RemovedLinesFilter: an inline is removed only when its owning line is in
        /// the set.
        /// </summary>
        internal bool IsRemoved(Inline inline)
        {
            MessageLine line = MircText.GetOwningLine(inline.Tag);
            return line != null && removed.Contains(line);
        }
    }

    private sealed partial class TopicMenuScope
    {
        /// <summary>
        /// Shared state for the topic context menu: the item style, the menu, the channel buffer
        /// and window, the network, the channel name and the topic text.
        /// </summary>
        public Style itemStyle;
        public ContextMenu menu;
        public BufferViewModel buf;
        public MainWindow window;
        public NetworkViewModel net;
        public string channel;
        public string topicText;
    }
}
