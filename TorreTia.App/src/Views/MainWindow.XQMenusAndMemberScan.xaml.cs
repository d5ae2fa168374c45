/*
 * Builds the two channel-service submenus of the window's channel context menu, one headed "X" and
 * one headed "Q", and a scan of a channel's live member list. Each menu captures the session
 * generation, the resolved services target and the user's nick once, at build time. Every item's
 * closure reuses those captured values, so a click sends its command line, after any prompt
 * dialog, against the session the menu was built in. Further items are added in blocks, each only
 * when its own HasProtectiveChannelAccess check passes. The member scan prompts for a query,
 * filters the live member list through ChannelScanTextMatch into a result window, and its refresh
 * button awaits RefreshChannelScanInformationAsync before reopening that window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the submenu headed "X" for one channel. No item sends anything while the menu is
        /// built. Each closure reads only locals captured here, so `who` holds the nick current
        /// when the menu opened, even if the nick changes before the click.
        /// </summary>
        private MenuItem BuildXChannelMenu(NetworkViewModel net, string channel, Style? itemStyle, Style? separatorStyle)
        {
            // Captured once and passed to every SendLiveService call in this menu. A click long
            // after the menu opened still passes this value, not the session's newest generation.
            long menuSessionGeneration = net.CaptureLiveSessionGeneration();
            MenuItem menu = new MenuItem
            {
                Header = "X"
            };
            if (itemStyle != null) menu.Style = itemStyle;

            // Items that send straight from the menu use this resolved target. Items whose dialog
            // callback hands back a `service` name send to that name instead.
            string target = net.ResolveServicesTarget("X");
            string who = net.Client.CurrentNick;
            string[] levels = new[] { "None", "AOP", "SOP", "Founder" };
            string current = net.GetMyAccessLevel(channel);
            int currentIndex = Array.IndexOf(levels, current);
            if (currentIndex < 0) currentIndex = 0;

            // Available to everyone, any access level.
            AddChannelCommand(menu, "Channel Info", () =>
                SendLiveService(net, target, "INFO " + channel, menuSessionGeneration), itemStyle,
                "Shows whether this channel is registered, who it's registered to, its description, and URL.");
            // Cancelling the prompt sends nothing. A blank entry sends ACCESS with only the
            // channel, while text is appended after a space: entering "bob" on #help sends "ACCESS
            // #help bob".
            AddChannelCommand(menu, "Check Access...", () =>
            {
                RenameGroupWindow dlg = new RenameGroupWindow("Check Access",
                    "Which user do you want to check on " + channel + "? Leave it blank to check yourself.",
                    "") { Owner = this };
                if (dlg.ShowDialog() != true) return;
                string targetUser = dlg.ResultName.Trim();
                SendLiveService(net, target, targetUser.Length == 0 ? "ACCESS " + channel : "ACCESS " + channel + " " + targetUser, menuSessionGeneration);
            }, itemStyle, "Shows a user's access level in this channel.");
            AddChannelCommand(menu, "Channel Status", () =>
                SendLiveService(net, target, "INFO " + channel + " ALL", menuSessionGeneration), itemStyle,
                "Shows channel flags, settings, modes, user/op counts, and authenticated users. Higher access levels see more detail (e.g. the channel key, if set).");
            AddChannelCommand(menu, "Ban List", () =>
                SendLiveService(net, target, "BANLIST " + channel, menuSessionGeneration), itemStyle,
                "Shows the channel's ban list.");
            // Same blank-or-append rule as Check Access. A blank pattern sends a plain "BANLIST
            // #help", and "*!*@*" sends "BANLIST #help *!*@*".
            AddChannelCommand(menu, "Search Ban List...", () =>
            {
                RenameGroupWindow dlg = new RenameGroupWindow("Search Ban List",
                    "Search pattern for " + channel + "'s ban list (nick, user, host, or a hostmask with wildcards * and ?) Blank matches all.",
                    "") { Owner = this };
                if (dlg.ShowDialog() != true) return;
                string pattern = dlg.ResultName.Trim();
                SendLiveService(net, target, pattern.Length == 0 ? "BANLIST " + channel : "BANLIST " + channel + " " + pattern, menuSessionGeneration);
            }, itemStyle, "Searches the channel's ban list in X for a specific pattern.");
            // The optional message is appended after a plain space, so a blank entry sends only
            // "SUPPORT #help".
            AddChannelCommand(menu, "Support Registration...", () =>
            {
                RenameGroupWindow dlg = new RenameGroupWindow("Support Registration",
                    "Why do you support this channel's registration? (optional)",
                    "") { Owner = this };
                if (dlg.ShowDialog() != true) return;
                string msg = dlg.ResultName.Trim();
                SendLiveService(net, target, msg.Length == 0 ? "SUPPORT " + channel : "SUPPORT " + channel + " " + msg, menuSessionGeneration);
            }, itemStyle, "Votes for or against this channel's pending registration application. Only works while an application is active.");
            // A reason goes after " :" as the IRC trailing parameter so it may contain spaces,
            // e.g. "REMUSER #help :not needed". A blank reason sends "REMUSER #help" with no
            // colon.
            AddChannelCommand(menu, "Remove Myself From Channel", () =>
            {
                RenameGroupWindow dlg = new RenameGroupWindow("Remove Yourself: " + channel,
                    "Reason (optional; type MoreInfo for more details)",
                    "") { Owner = this };
                if (dlg.ShowDialog() != true) return;
                string reason = dlg.ResultName.Trim();
                SendLiveService(net, target, reason.Length == 0 ? "REMUSER " + channel : "REMUSER " + channel + " :" + reason, menuSessionGeneration);
            }, itemStyle, "Removes you from this channel's access list, if you no longer want to be on it. You can't do this if you're the channel manager.");

            // Items in this block appear only when HasProtectiveChannelAccess passes for "AOP".
            // The SOP and Founder blocks below call it again with their own level, so each block
            // depends only on its own check.
            if (HasProtectiveChannelAccess(net, channel, "AOP"))
            {
                // The four self-mode items skip the service entirely. They send a raw MODE line
                // through SendLine with the captured nick and no session generation, e.g. "MODE
                // #help +v ann".
                MenuItem myModes = AddSubmenu(menu, "My Modes");
                AddChannelCommand(myModes, "Voice Me", () =>
                {
                    SendLine(net, "MODE " + channel + " +v " + who);
                }, itemStyle, "Gives yourself voice.");
                AddChannelCommand(myModes, "Devoice Me", () =>
                {
                    SendLine(net, "MODE " + channel + " -v " + who);
                }, itemStyle, "Removes your own voice.");
                AddChannelCommand(myModes, "Op Me", () =>
                {
                    SendLine(net, "MODE " + channel + " +o " + who);
                }, itemStyle, "Gives yourself channel operator status.");
                AddChannelCommand(myModes, "Deop Me", () =>
                {
                    SendLine(net, "MODE " + channel + " -o " + who);
                }, itemStyle, "Removes your own channel operator status.");

                // The dialog callback supplies a service name and the values for string.Format.
                // For "X" the line is VOICE, the channel and {0}. For any other service it is a
                // MODE line with {1} after MODE and {0} after the mode letter. Devoice, Op and
                // Deop below follow the same shape with their own keyword and mode letter.
                AddChannelCommand(menu, "Voice...", () => ChannelModeDialog.RunUserModeThroughX(this, channel, "Voice", null, true,
                    (service, values) => SendLiveService(net, service, string.Format(service == "X" ? "VOICE " + channel + " {0}" : "MODE {1} +v {0}", values), menuSessionGeneration), net, who), itemStyle,
                    "Gives voice to one or more users.");
                AddChannelCommand(menu, "Devoice...", () => ChannelModeDialog.RunUserModeThroughX(this, channel, "Devoice", null, false,
                    (service, values) => SendLiveService(net, service, string.Format(service == "X" ? "DEVOICE " + channel + " {0}" : "MODE {1} -v {0}", values), menuSessionGeneration), net, who), itemStyle,
                    "Removes voice from one or more users.");
                AddChannelCommand(menu, "Op...", () => ChannelModeDialog.RunUserModeThroughX(this, channel, "Give Channel Operator (op)", null, true,
                    (service, values) => SendLiveService(net, service, string.Format(service == "X" ? "OP " + channel + " {0}" : "MODE {1} +o {0}", values), menuSessionGeneration), net, who), itemStyle,
                    "Gives channel operator status to one or more users.");
                AddChannelCommand(menu, "Deop...", () => ChannelModeDialog.RunUserModeThroughX(this, channel, "Take Channel Operator (op) Away", null, false,
                    (service, values) => SendLiveService(net, service, string.Format(service == "X" ? "DEOP " + channel + " {0}" : "MODE {1} -o {0}", values), menuSessionGeneration), net, who), itemStyle,
                    "Removes channel operator status from one or more users.");
                // The kick line puts the first formatted value after the channel and the second
                // after " :" as the trailing parameter, whatever service name the dialog returns.
                AddChannelCommand(menu, "Kick...", () => ChannelModeDialog.RunKick(this, net, channel, (service, values) => SendLiveService(net, service, string.Format("KICK " + channel + " {0} :{1}", values), menuSessionGeneration), who), itemStyle,
                    "Kicks a user from the channel through X.");
                // The topic text always follows " :", so spaces in it survive as one trailing
                // parameter. It goes to the resolved target, not a dialog-chosen service.
                AddChannelCommand(menu, "Set Topic...", () =>
                    ChannelModeDialog.RunTopic(this, net, channel, topic => SendLiveService(net, target, "TOPIC " + channel + " :" + topic, menuSessionGeneration)), itemStyle,
                    "Sets the channel topic through X. Your username is prepended to the topic you set.");
                // RunBan supplies only the service name. This callback then runs two modal
                // prompts, for the mask and for the duration. Cancelling either one, or leaving
                // the mask blank, sends nothing.
                AddChannelCommand(menu, "Ban...", () => ChannelModeDialog.RunBan(this, "Ban a User Through X", "X", target, channel, service =>
                {
                    RenameGroupWindow dlg = new RenameGroupWindow("Ban User",
                        "Who do you want to ban? (nick, or a full *!*@* hostmask)",
                        "") { Owner = this };
                    if (dlg.ShowDialog() != true) return;
                    string banned = dlg.ResultName.Trim();
                    if (banned.Length == 0) return;

                    // The duration picker's text result alone decides whether the ban is timed.
                    // Its other constructor arguments are passed through as they are.
                    var durWindow = new ChannelModeDialog.DurationPickerWindow("Ban User", who, "Banning " + banned + " on " + channel + ".", 24, 1, "Ban Duration (optional)") { Owner = this };
                    if (durWindow.ShowDialog() != true) return;
                    string durationText = durWindow.ResultDuration.Text.Trim();
                    bool timed = durationText.Length > 0;

                    string command = service == "X" ? "BAN" : "BAN";
                    // A non-empty duration adds the "!T" switch followed by the text as typed:
                    // banning "bob" on #help for "2h" sends "BAN #help bob !T 2h", and an empty
                    // duration sends "BAN #help bob".
                    string line = timed ? command + " " + channel + " " + banned + " !T " + durationText : command + " " + channel + " " + banned;
                    SendLiveService(net, service, line, menuSessionGeneration);
                }), itemStyle, "Bans one or more users for a set duration. Ban access 75+ kickbans; 74 or below just prevents the person from being opped. Minimum duration is 5 minutes, maximum 365 days.");
                // The mask is sent exactly as trimmed. A blank entry or a cancelled prompt returns
                // without sending.
                AddChannelCommand(menu, "Unban...", () => ChannelModeDialog.RunUnban(this, "Remove a Ban", "X", target, channel, service =>
                {
                    RenameGroupWindow dlg = new RenameGroupWindow("Unban",
                        "Who do you want to unban? (must match exactly)",
                        "") { Owner = this };
                    if (dlg.ShowDialog() != true) return;
                    string unbanned = dlg.ResultName.Trim();
                    if (unbanned.Length == 0) return;
                    SendLiveService(net, service, "UNBAN " + channel + " " + unbanned, menuSessionGeneration);
                }), itemStyle, "Removes a ban from the channel.");
                AddChannelCommand(menu, "Invite Me", () =>
                {
                    SendLiveService(net, target, "INVITE " + channel, menuSessionGeneration);
                }, itemStyle, "Invites you into the channel - useful if it's +i, +k, or you're banned.");
                // The callback ignores the dialog's values and sends "INV" with the channel only.
                // singleUserOnly limits the dialog to a single user.
                AddChannelCommand(menu, "Set My Auto-Invite...", () => ChannelModeDialog.RunUserModeThroughX(this, channel, "Set Auto-Invite (INV) On or Off", null, true,
                    (service, _) => SendLiveService(net, service, "INV " + channel, menuSessionGeneration), net, who, singleUserOnly: true), itemStyle,
                    "Turns your personal auto-invite for this channel on or off. Only you can set this for yourself.");
                // The dialog's first value is placed after "MODE #channel", so the values the
                // dialog returns make up the rest of the mode line.
                AddChannelCommand(menu, "Set Channel Mode...", () => ChannelModeDialog.RunChannelMode(this, channel, (service, values) => SendLiveService(net, service, string.Format("MODE " + channel + " {0}", values), menuSessionGeneration)), itemStyle,
                    "Sets channel modes through X. Op/deop/voice/devoice aren't accepted here - use the dedicated commands for those.");
                AddChannelCommand(menu, "Suspend User...", () => ChannelModeDialog.RunSuspend(this, "Suspend a User on " + channel, "X", target, channel,
                    (service, action, targets, durationText, reason) =>
                    {
                        // The command word comes from the dialog's action, "add" giving SUSPEND
                        // and anything else UNSUSPEND. Only the "X" service sends a line; any
                        // other service returns silently.
                        string command = action == "add" ? "SUSPEND" : "UNSUSPEND";
                        if (service != "X") return;

                        if (action == "add")
                        {
                            // An empty duration, or "permanent" in any letter case, skips the
                            // duration switches. The reason then follows the targets after a plain
                            // space, not after " :".
                            if (durationText.Equals("permanent", StringComparison.OrdinalIgnoreCase) || durationText.Length == 0)
                            {
                                SendLiveService(net, service, command + " " + channel + " " + targets + " " + reason, menuSessionGeneration);
                                return;
                            }

                            // Convert must return at least six parts, because indexes 0 to 5 are
                            // read below. Each part is paired in order with one switch.
                            string[] parts = ChannelMetadataWindow.SuspendFormHelper.Convert(durationText);
                            List<string> args = new List<string> { command, channel, targets };
                            // Switches whose part is the string "0" are dropped. Parts
                            // {"0","0","2","3","0","0"} for bob on #help build SUSPEND #help bob
                            // !dd 2 !hh 3, followed by the reason.
                            var pairs = new[] { ("!yy", parts[0]), ("!mm", parts[1]), ("!dd", parts[2]), ("!hh", parts[3]), ("!mi", parts[4]), ("!ss", parts[5]) };
                            foreach (var pair in pairs)
                            {
                                if (pair.Item2 != "0") { args.Add(pair.Item1); args.Add(pair.Item2); }
                            }
                            args.Add(reason);
                            // The argument list goes through WithChannelModeDurationSwitches
                            // before being joined with single spaces into one line.
                            SendLiveService(net, service, string.Join(" ", WithChannelModeDurationSwitches(args)), menuSessionGeneration);
                        }
                        else
                        {
                            // A non-"add" action sends only the command, the channel and the
                            // targets, dropping any duration or reason from the dialog.
                            SendLiveService(net, service, command + " " + channel + " " + targets, menuSessionGeneration);
                        }
                    }, net), itemStyle, "Suspends a user's access in this channel for a set duration. You can't suspend someone with access equal to or higher than your own.");
                AddChannelCommand(menu, "Unsuspend User...", () => ChannelModeDialog.RunSuspend(this, "Unsuspend a User on " + channel, "X", target, channel,
                    (service, action, targets, durationText, reason) =>
                    {
                        // This item reuses the suspend dialog but acts only on its "remove" action
                        // for "X". Any other combination returns without sending.
                        if (service != "X" || action != "remove") return;
                        // The prompt is prefilled with the dialog's targets so the account name
                        // can be edited. Clearing the box or cancelling the prompt sends nothing.
                        RenameGroupWindow dlg = new RenameGroupWindow("Unsuspend User",
                            "Who do you want to unsuspend? (type the account name)",
                            targets) { Owner = this };
                        if (dlg.ShowDialog() != true) return;
                        string unsuspended = dlg.ResultName.Trim();
                        if (unsuspended.Length == 0) return;
                        // The reason is appended after " :" only when non-empty, so "UNSUSPEND
                        // #help bob" carries no trailing colon.
                        SendLiveService(net, service, "UNSUSPEND " + channel + " " + unsuspended + (reason.Length > 0 ? " :" + reason : ""), menuSessionGeneration);
                    }, net), itemStyle, "Removes a suspension from a user's access in this channel.");
                // KICKMASK puts the first value after the channel and the second after " :" as the
                // trailing reason.
                AddChannelCommand(menu, "Kick By Hostmask...", () => ChannelModeDialog.RunMassKick(this, net, channel,
                    (service, values) => SendLiveService(net, service, string.Format("KICKMASK " + channel + " {0} :{1}", values), menuSessionGeneration)), itemStyle,
                    "Kicks everyone matching a hostmask at once - you won't be kicked even if you match it. Useful during heavy channel flooding.");
            }

            // SOP: full channel management without owner-only powers.
            if (HasProtectiveChannelAccess(net, channel, "SOP"))
            {
                // Add User and Set Channel Feature receive a complete command line from their
                // dialog and forward it unchanged. Remove User, Set User Access and Set User
                // Automode build the line here from the values their dialog returns.
                AddChannelCommand(menu, "Add User...", () => { ChannelMetadataWindow.RunChannelUserAdd(this, channel, session => SendLiveService(net, target, session, menuSessionGeneration)); }, itemStyle,
                    "Adds a new user to the channel's access list. You can't give access equal to or higher than your own.");
                AddChannelCommand(menu, "Remove User...", () => ChannelModeDialog.RunUserTargets(this, "Remove a User from the Access List", "REMOVE...", "Who do you want to remove? (account names, separated by commas or spaces)", "X", target, channel,
                    targets => SendLiveService(net, target, "REMUSER " + channel + " " + targets, menuSessionGeneration)), itemStyle, "Removes a user from the channel's access list. You need higher access than the user you're removing.");
                // The targets and level are joined with spaces: targets "bob" and level "100" give
                // "SET #help bob 100".
                AddChannelCommand(menu, "Set User Access...", () => ChannelModeDialog.RunUserLevel(this, "Set a User's Access", "X", target, channel,
                    (targets, level) => SendLiveService(net, target, "SET " + channel + " " + targets + " " + level, menuSessionGeneration)), itemStyle, "Changes an existing user's access level in the channel. Can't set it equal to or higher than your own, and can't modify a user with access higher than your own.");
                AddChannelCommand(menu, "Set User Automode...", () => ChannelModeDialog.RunAutomode(this, "Set User Automode", "X", target, channel,
                    (user, mode) => SendLiveService(net, target, "SET " + channel + " " + user + " AUTOMODE " + mode, menuSessionGeneration)), itemStyle, "Sets what a user automatically receives when they join - op, voice, or nothing.");
                AddChannelCommand(menu, "Clear Modes (locked out)", () =>
                {
                    // CLEARCHAN with RESETMODES is sent only when the warning box returns OK.
                    // Cancel, or closing the box, sends nothing.
                    var result = TorreTia.App.Themed.ThemedMessageBox.Show(this, "Clear +i, +l, and +k from " + channel + " (meant for when you're locked out of a channel because +i, +l, or +k is set). Go ahead?", "Clear Lockout Modes", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                    if (result != MessageBoxResult.OK) return;
                    SendLiveService(net, target, "CLEARCHAN " + channel + " RESETMODES", menuSessionGeneration);
                }, itemStyle, "Clears +i, +l, and +k from the channel - meant for regaining entry if you're locked out.");
                AddChannelCommand(menu, "Make X Join Channel", () =>
                {
                    SendLiveService(net, target, "JOIN " + channel, menuSessionGeneration);
                }, itemStyle, "Tells X to join this channel.");
                AddChannelCommand(menu, "Set Channel Feature...", () => ChannelMetadataWindow.RunChannelSet(this, channel,
                    session => SendLiveService(net, target, session, menuSessionGeneration)), itemStyle, "Changes a channel feature - covers settings like AUTOTOPIC, DESCRIPTION, URL, KEYWORDS, USERFLAGS, FLOATLIM, FLOODPRO, and JOINLIM plus their sub-options.");
            }

            // Founder-only block. Its one item needs a Yes in the warning box before PART is sent
            // to the resolved target.
            if (HasProtectiveChannelAccess(net, channel, "Founder"))
            {
                AddChannelCommand(menu, "Make X Leave Channel...", () =>
                {
                    var result = TorreTia.App.Themed.ThemedMessageBox.Show(this, "Make X leave " + channel + "? If you're able to rejoin (you're not on the bans list), you'll still have the +q access.\n\nUndernet's own documentation calls this \"usually a bad idea.\" Do you want to do it anyway?", "Make X Leave Channel", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (result != MessageBoxResult.Yes) return;
                    SendLiveService(net, target, "PART " + channel, menuSessionGeneration);
                }, itemStyle, "Tells X to leave the channel entirely. Undernet's own documentation calls this usually a bad idea.");
            }

            return menu;
        }

        /// <summary>
        /// Builds the submenu headed "Q" the same way as the X menu: one captured generation, one
        /// resolved target and the captured nick, with access-gated blocks. It uses a different
        /// command vocabulary.
        /// </summary>
        private MenuItem BuildQChannelMenu(NetworkViewModel net, string channel, Style? itemStyle, Style? separatorStyle)
        {
            long menuSessionGeneration = net.CaptureLiveSessionGeneration();
            MenuItem menu = new MenuItem
            {
                Header = "Q"
            };
            if (itemStyle != null) menu.Style = itemStyle;

            string target = net.ResolveServicesTarget("Q");
            string who = net.Client.CurrentNick;
            string[] levels = new[] { "None", "AOP", "SOP", "Founder" };
            string current = net.GetMyAccessLevel(channel);
            int currentIndex = Array.IndexOf(levels, current);
            if (currentIndex < 0) currentIndex = 0;

            // Everyone, any access level.
            AddChannelCommand(menu, "View Access List", () =>
            { SendLiveService(net, target, "ACCESS " + channel + " LIST", menuSessionGeneration); }, itemStyle,
                "Shows everyone's access flags on this channel.");
            // Opens no prompt. It sends ACCESS with GLOBAL followed by the nick captured when the
            // menu was built.
            AddChannelCommand(menu, "Check My Access...", () =>
            { SendLiveService(net, target, "ACCESS " + channel + " GLOBAL " + who, menuSessionGeneration); }, itemStyle,
                "Shows a specific person's access flags on this channel.");
            // QUsers gets a ServiceMenuContext bundling the network, generation, target, channel
            // and nick, so it works from the same captured session values as the other items.
            AddChannelCommand(menu, "Users On Channel", () => QUsers(new ServiceMenuContext(net, menuSessionGeneration, target, channel, who)),
                itemStyle, "Lists everyone currently on the channel along with their account name and flags.");
            AddChannelCommand(menu, "Invite Me", () =>
            { SendLiveService(net, target, "INVITEME " + channel, menuSessionGeneration); }, itemStyle,
                "Invites you into this channel - useful if it's +i, +k, or you're banned.");

            // Added outside every access block, so Voice Me appears at any access level. It sends
            // a raw MODE line through SendLine.
            AddChannelCommand(menu, "Voice Me", () =>
            {
                SendLine(net, "MODE " + channel + " +v " + who);
            }, itemStyle, "Gives yourself voice.");
            AddChannelCommand(menu, "Unban Me", () =>
            { SendLiveService(net, target, "UNBAN " + channel, menuSessionGeneration); }, itemStyle,
                "Removes every ban currently affecting you on this channel.");
            // Unlike the optional reasons in the X menu, the reason here is required: a blank
            // entry returns without sending. Text follows the channel after a plain space, not "
            // :".
            AddChannelCommand(menu, "Request Ownership...", () =>
            {
                RenameGroupWindow dlg = new RenameGroupWindow("Request Ownership",
                    "Why is your account being bumped up to +n on " + channel + "?",
                    "") { Owner = this };
                if (dlg.ShowDialog() != true) return;
                string reason = dlg.ResultName.Trim();
                if (reason.Length == 0) return;
                SendLiveService(net, target, "REQUESTOWNER " + channel + " " + reason, menuSessionGeneration);
            }, itemStyle,
                "Requests ownership of this channel - only works if there's currently no owner and you're the highest-access user remaining.");

            if (HasProtectiveChannelAccess(net, channel, "AOP"))
            {
                AddChannelCommand(menu, "Op Me", () =>
                {
                    SendLine(net, "MODE " + channel + " +o " + who);
                }, itemStyle, "Gives yourself channel operator status.");
                // These callbacks always build the MODE form, whatever service name the dialog
                // returns.
                AddChannelCommand(menu, "Voice...", () => ChannelModeDialog.RunUserModeThroughX(this, channel, "Voice", null, true,
                    (service, values) => SendLiveService(net, service, string.Format("MODE {1} +v {0}", values), menuSessionGeneration), net, who), itemStyle,
                    "Gives voice to one or more users.");
                AddChannelCommand(menu, "Op...", () => ChannelModeDialog.RunUserModeThroughX(this, channel, "Give Channel Operator (op)", null, true,
                    (service, values) => SendLiveService(net, service, string.Format("MODE {1} +o {0}", values), menuSessionGeneration), net, who), itemStyle,
                    "Gives channel operator status to one or more users.");
                // A blank topic sends "TOPIC #help" alone. Text is sent as a trailing parameter
                // after " :".
                AddChannelCommand(menu, "Set Topic...", () =>
                {
                    RenameGroupWindow dlg = new RenameGroupWindow("Set Topic: " + channel,
                        "New topic (leave blank to restore the stored topic)",
                        "") { Owner = this };
                    if (dlg.ShowDialog() != true) return;
                    string topic = dlg.ResultName.Trim();
                    SendLiveService(net, target, topic.Length == 0 ? "TOPIC " + channel : "TOPIC " + channel + " :" + topic, menuSessionGeneration);
                }, itemStyle, "Sets the channel topic through Q. Leaving it blank restores the previously stored topic.");
                AddChannelCommand(menu, "View Channel Flags", () =>
                { SendLiveService(net, target, "CHANFLAGS " + channel, menuSessionGeneration); }, itemStyle,
                    "Shows this channel's current CHANFLAGS settings (auto-op, bitch mode, enforce, etc.).");
                AddChannelCommand(menu, "View Enforced Modes", () =>
                { SendLiveService(net, target, "GETMODE " + channel, menuSessionGeneration); }, itemStyle,
                    "Shows which channel modes Q is currently enforcing.");

                // Ban items under AOP send fixed lines or one prompted value. A blank or cancelled
                // prompt sends nothing.
                MenuItem bans = AddSubmenu(menu, "Bans");
                AddChannelCommand(bans, "List", () =>
                { SendLiveService(net, target, "BANS " + channel + " LIST", menuSessionGeneration); }, itemStyle, "Shows every permanent ban Q is enforcing on this channel.");
                AddChannelCommand(bans, "Remove...", () =>
                {
                    // The entered number or mask is appended after REMOVE: entering "2" on #help
                    // sends "BANS #help REMOVE 2".
                    RenameGroupWindow dlg = new RenameGroupWindow("Remove Ban",
                        "Ban number or mask to remove (e.g. 2 or *!*@evil.host)",
                        "") { Owner = this };
                    if (dlg.ShowDialog() != true) return;
                    string pattern = dlg.ResultName.Trim();
                    if (pattern.Length == 0) return;
                    SendLiveService(net, target, "BANS " + channel + " REMOVE " + pattern, menuSessionGeneration);
                }, itemStyle, "Removes a specific ban by its number or mask.");
                AddChannelCommand(bans, "Remove All Matching Mask...", () =>
                {
                    RenameGroupWindow dlg = new RenameGroupWindow("Remove Matching Bans",
                        "Remove ALL bans overlapping this mask (e.g. *!*@bad.host) - both channel bans and Q's own registered bans",
                        "") { Owner = this };
                    if (dlg.ShowDialog() != true) return;
                    string mask = dlg.ResultName.Trim();
                    if (mask.Length == 0) return;
                    SendLiveService(net, target, "BANS " + channel + " REMOVEALL " + mask, menuSessionGeneration);
                }, itemStyle, "Removes every ban overlapping a given mask, both channel bans and Q's own registered bans.");
                AddChannelCommand(bans, "View Ban Timer", () =>
                { SendLiveService(net, target, "GET " + channel + " BTIME", menuSessionGeneration); }, itemStyle,
                    "Shows how long channel bans are kept before Q automatically removes them.");
                AddChannelCommand(bans, "View Auto-Limit", () =>
                { SendLiveService(net, target, "GET " + channel + " ALIM", menuSessionGeneration); }, itemStyle,
                    "Shows the current auto-limit threshold (used with CHANFLAGS +c to resist join floods).");

                AddChannelCommand(menu, "Recent Op History", () =>
                { SendLiveService(net, target, "OPLIST " + channel, menuSessionGeneration); }, itemStyle,
                    "Shows the last 10 people opped on this channel by Q, and who was responsible.");
                AddChannelCommand(menu, "View Welcome Message", () =>
                { SendLiveService(net, target, "GETWMSG " + channel, menuSessionGeneration); }, itemStyle,
                    "Shows the message currently sent to people when they join (if CHANFLAGS +w is enabled).");
            }

            // Most SOP items hand their dialog a callback that forwards a complete command line
            // unchanged to the resolved target. Reset Stats and Clear All Bans send a fixed line
            // only after a Yes in their warning box.
            if (HasProtectiveChannelAccess(net, channel, "SOP"))
            {
                AddChannelCommand(menu, "Channel Status", () =>
                { SendLiveService(net, target, "CSTATS " + channel, menuSessionGeneration); }, itemStyle, "Shows statistics for this channel - total joins and peak size, both lifetime and since the last reset.");
                AddChannelCommand(menu, "Reset Channel Stats...", () =>
                {
                    var result = TorreTia.App.Themed.ThemedMessageBox.Show(this, "Reset " + channel + "'s statistics? This only resets the resettable counter - the lifetime counter is unaffected.", "Reset Channel Stats", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (result != MessageBoxResult.Yes) return;
                    SendLiveService(net, target, "CLEARCSTATS " + channel, menuSessionGeneration);
                }, itemStyle, "Resets the resettable statistics counter - the lifetime counter is unaffected.");
                AddChannelCommand(menu, "Add User...", () => { ChannelMetadataWindow.RunQChannelUserAdd(this, channel, session => SendLiveService(net, target, session, menuSessionGeneration)); }, itemStyle,
                        "Adds one or more users to the CHANLEV access list, up to 18 at once.");
                // The targets string is appended after "ACCESS #channel REMOVE" exactly as the
                // dialog returns it.
                AddChannelCommand(menu, "Remove User...", () => ChannelModeDialog.RunUserTargets(this, "Remove a User from the CHANLEV", "ACCESS... REMOVE", "Who do you want to remove? (account names, separated by commas or spaces)", "Q", target, channel,
                    targets => SendLiveService(net, target, "ACCESS " + channel + " REMOVE " + targets, menuSessionGeneration)), itemStyle, "Removes one or more users from the CHANLEV access list. Can't remove the channel owner.");
                AddChannelCommand(menu, "Edit User Flags...", () => ChannelMetadataWindow.RunAccessModify(this, "Edit a User's CHANLEV", channel, "Q", target,
                    session => SendLiveService(net, target, session, menuSessionGeneration)), itemStyle, "Changes a specific person's CHANLEV flags. The owner flag (+n) can't be set this way - use Give Owner instead.");
                AddChannelCommand(menu, "Set Channel Flags...", () => ChannelMetadataWindow.RunSetChanflags(this, channel,
                    session => SendLiveService(net, target, session, menuSessionGeneration)), itemStyle, "Changes this channel's CHANFLAGS settings (auto-op, bitch mode, enforce, welcome message, etc.).");
                AddChannelCommand(menu, "Set Enforced Modes...", () => ChannelMetadataWindow.RunSetMode(this, channel,
                    session => SendLiveService(net, target, session, menuSessionGeneration)), itemStyle, "Sets which channel modes Q enforces. This replaces the whole list every time, not just adds to it.");

                MenuItem qBans = AddSubmenu(menu, "Bans");
                AddChannelCommand(qBans, "Temporary Ban...", () => ChannelMetadataWindow.RunSetBan(this, "Temporary Ban a Hostmask", channel, "Q", target, false,
                    session => SendLiveService(net, target, session, menuSessionGeneration)), itemStyle, "Bans a hostmask for a set duration - automatically removed when it expires.");
                AddChannelCommand(qBans, "Permanent Ban...", () => ChannelMetadataWindow.RunSetBan(this, "Permanent Ban a Hostmask", channel, "Q", target, true,
                    session => SendLiveService(net, target, session, menuSessionGeneration)), itemStyle, "Bans a hostmask permanently until manually removed.");
                AddChannelCommand(qBans, "Clear All Bans...", () =>
                {
                    var result = TorreTia.App.Themed.ThemedMessageBox.Show(this, "Clear ALL bans Q is enforcing on " + channel + "? This removes both channel bans and Q's own (permanent) bans, and is more thorough than \"Remove All Channel Bans\".", "Clear All Bans", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (result != MessageBoxResult.Yes) return;
                    // "CLEARCHAN #channel F" is sent only after the warning box returns Yes.
                    SendLiveService(net, target, "CLEARCHAN " + channel + " F", menuSessionGeneration);
                }, itemStyle, "Removes every ban Q is enforcing on this channel, including permanent ones. More thorough than Remove All Channel Bans.");
                AddChannelCommand(qBans, "Remove All Channel Bans", () =>
                { SendLiveService(net, target, "BANS " + channel + " REMOVEALL BANS", menuSessionGeneration); }, itemStyle, "Removes all channel bans, but not Q's own permanent bans set via Temporary/Permanent Ban.");
                AddChannelCommand(qBans, "Set Ban Timer...", () => ChannelMetadataWindow.RunBanTime(this, channel,
                    session => SendLiveService(net, target, session, menuSessionGeneration)), itemStyle, "Sets how long channel bans last before Q automatically removes them.");
                AddChannelCommand(qBans, "Set Auto-Limit...", () => ChannelMetadataWindow.RunAutoLimit(this, channel,
                    session => SendLiveService(net, target, session, menuSessionGeneration)), itemStyle, "Sets the auto-limit threshold - needs CHANFLAGS +c enabled to actually take effect.");
                menu.Items.Add(qBans);

                AddChannelCommand(menu, "Recover Channel...", () => ChannelMetadataWindow.RunRecover(this, channel,
                    session => SendLiveService(net, target, session, menuSessionGeneration)), itemStyle, "Forcibly reclaims this channel from a takeover - deops everyone unprotected, clears bans, and removes lockout modes.");
                AddChannelCommand(menu, "Clear All Modes...", () => ChannelMetadataWindow.RunClearModes(this, channel,
                    session => SendLiveService(net, target, session, menuSessionGeneration)), itemStyle, "Clears every channel mode except any Q is specifically enforcing.");
                // After forwarding the dialog's command line, a raw "MODE #channel -o" with the
                // captured nick also removes the user's own op, sent without the session
                // generation.
                AddChannelCommand(menu, "Deop Everyone...", () => ChannelMetadataWindow.RunDeopAll(this, channel,
                    session => { SendLiveService(net, target, session, menuSessionGeneration); SendLine(net, "MODE " + channel + " -o " + who); }), itemStyle, "Removes operator status from everyone in the channel at once, except those with the protect flag.");
                AddChannelCommand(menu, "Set Welcome Message...", () =>
                {
                    RenameGroupWindow dlg = new RenameGroupWindow("Set Welcome Message: " + channel,
                        "Welcome message shown to people when they join:",
                        "") { Owner = this };
                    if (dlg.ShowDialog() != true) return;
                    string wmsg = dlg.ResultName.Trim();
                    // The text always follows " :". Confirming an empty box sends "SETWMSG #help
                    // :" with an empty trailing parameter.
                    SendLiveService(net, target, "SETWMSG " + channel + " :" + wmsg, menuSessionGeneration);
                }, itemStyle, "Sets the message sent to people when they join. Requires CHANFLAGS +w to actually display it.");
            }

            // Give Owner appears only when the Founder-level check passes.
            if (HasProtectiveChannelAccess(net, channel, "Founder"))
            {
                AddChannelCommand(menu, "Give Owner...", () => ChannelMetadataWindow.RunGiveOwner(this, channel,
                    session => SendLiveService(net, target, session, menuSessionGeneration)), itemStyle, "Gives someone complete control over this channel, including the ability to remove you. The target must already be a master. Two-step: Q sends back a code you must confirm.");
            }

            return menu;
        }

        /// <summary>
        /// Builds a nick!ident@host mask for display, copying and matching. A blank ident or host
        /// becomes "*", so a user with neither known gives "ann!*@*".
        /// </summary>
        private static string BuildChannelScanMask(ChannelUser user)
        {
            string ident = string.IsNullOrWhiteSpace(user.User) ? "*" : user.User;
            string host = string.IsNullOrWhiteSpace(user.Host) ? "*" : user.Host;
            return user.Nick + "!" + ident + "@" + host;
        }

        /// <summary>
        /// Regex.Escape turns the pattern's * and ? into \* and \?, and these are rewritten to ".*"
        /// and ".". The result is anchored at both ends, so the whole value must match. Matching
        /// ignores case and culture: "a*n" matches "ANN" but not "annie". An empty or null value
        /// never matches.
        /// </summary>
        private static bool ChannelScanWildcardMatch(string pattern, string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            string expression = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
                .Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(value, expression,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }

        private static bool ChannelScanTextMatch(ChannelUser user, string query)
        {
            // Null ident, host, account and real name become "", which never match a wildcard and
            // only match a substring query that is empty. The built mask lets one query cover
            // nick, ident and host together.
            string[] values = { user.Nick, user.User ?? "", user.Host ?? "", user.Account ?? "", user.RealName ?? "", BuildChannelScanMask(user) };
            // Any * or ? switches to anchored wildcard matching, so "ann*" matches the nick "anna"
            // but "*ann" does not. Otherwise a plain case-insensitive substring test applies, so
            // "nn" matches "Ann".
            if (query.IndexOfAny(new[] { '*', '?' }) >= 0)
                return values.Any(value => ChannelScanWildcardMatch(query, value));
            return values.Any(value => value.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        // Checking prefix letters keeps custom ISUPPORT prefix orders working.
        private static bool HasChannelOperatorOrHigher(IrcClient client, ChannelUser user)
        {
            // The prefix letters are treated as ordered from highest to lowest rank, so any mode
            // at or before 'o' counts. With "qaohv", opIndex is 2: 'a' (rank 1) qualifies, while
            // 'h' (rank 3) or 'v' (rank 4) alone does not.
            string letters = client.PrefixModeLetters;
            int opIndex = letters.IndexOf('o');
            // When the prefix letters lack 'o', only a literal 'o' mode counts as operator.
            if (opIndex < 0) return user.Modes.Contains('o');
            return user.Modes.Any(mode =>
            {
                int rank = letters.IndexOf(mode);
                return rank >= 0 && rank <= opIndex;
            });
        }

        /// <summary>
        /// Sends one WHO for the channel and waits up to six seconds for the client to report that
        /// channel's WHO as complete. It returns true only if that happens while the window,
        /// session and buffer are all still current. Each false result either has already written a
        /// line to the buffer or ends silently because the context is gone.
        /// </summary>
        private async Task<bool> RefreshChannelScanInformationAsync(NetworkViewModel net, BufferViewModel buf, string channel)
        {
            // Refuses to send while disconnected and writes the reason to the buffer.
            if (net.State != ConnectionState.Connected)
            {
                buf.AddLine(MessageKind.System, "", "*** Not connected — reconnect before refreshing channel information.");
                return false;
            }

            long generation = net.CaptureLiveSessionGeneration();
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the client's event handler when TrySetResult fires.
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            // Completions for other channels are ignored, and the channel comparison ignores case.
            // TrySetResult tolerates repeated completions of the same channel.
            void OnChannelWhoCompleted(string completedChannel)
            {
                if (completedChannel.Equals(channel, StringComparison.OrdinalIgnoreCase))
                    completion.TrySetResult(true);
            }

            // Subscribing before the WHO is sent means a fast reply cannot complete before the
            // handler is attached. The finally block removes the handler on every exit path.
            net.Client.ChannelWhoCompleted += OnChannelWhoCompleted;
            try
            {
                net.PrepareForOrdinaryWho();
                // A false result from the guarded send returns false without writing anything to
                // the buffer here.
                if (!await net.TryRunLiveSessionSendAsync(generation,
                        () => net.Client.WhoAsync(channel)))
                    return false;

                // The delay is tied to the window's lifetime token. If the window closes, it ends
                // as cancelled, and WhenAny returns it without throwing.
                Task timeout = Task.Delay(TimeSpan.FromSeconds(6), _windowLifetimeCts.Token);
                Task finished = await Task.WhenAny(completion.Task, timeout);
                // Checked before reporting a timeout, so a closed window, a newer session or a
                // buffer the network no longer owns ends quietly with false.
                if (_windowLifetimeCts.IsCancellationRequested ||
                    !net.IsLiveSessionCurrent(generation) || !net.OwnsLiveBuffer(buf))
                    return false;
                // Reaching here with the delay task means six seconds passed without a matching
                // completion.
                if (finished != completion.Task)
                {
                    buf.AddLine(MessageKind.System, "", "*** Channel information refresh for " + channel + " timed out.");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the send or the wait is reported to the buffer, and the
                // method returns false.
                buf.AddLine(MessageKind.System, "", "*** Couldn't refresh channel information: " + ex.Message);
                return false;
            }
            finally
            {
                net.Client.ChannelWhoCompleted -= OnChannelWhoCompleted;
            }
        }

        /// <summary>
        /// Opens a modeless window listing the channel members that pass the predicate, using the
        /// client's current live member list. Every value needed to rebuild it is kept, so Refresh
        /// can reopen it with the same title, description, filter and extra detail.
        /// </summary>
        private void ShowChannelUserScanResults(NetworkViewModel net, BufferViewModel buf, string channel,
            string title, string description, Func<ChannelUser, bool> predicate,
            Func<ChannelUser, string?>? extraDetail = null)
        {
            // Without live channel state there is nothing to scan, so the buffer gets a message
            // and no window opens.
            if (!net.Client.TryGetChannelState(channel, out ChannelState? state) || state == null)
            {
                buf.AddLine(MessageKind.System, "", "*** Can't scan " + channel + " because TorreTia does not currently have its live member list.");
                return;
            }
            // Members are sorted by nick, ignoring case, so the list order is stable across
            // refreshes.
            List<ChannelUser> users = state.Users.Values.Where(predicate)
                .OrderBy(u => u.Nick, StringComparer.OrdinalIgnoreCase).ToList();
            Window win = new Window
            {
                Title = title + " - " + channel, Width = 820, Height = 500,
                MinWidth = 520, MinHeight = 300, Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FontSize = AppSettings.Instance.InterfaceFontSize
            };
            // Theme brushes are applied only when the resources exist and are brushes. Otherwise
            // the window keeps its defaults.
            if (Application.Current.Resources["AppBackground"] is Brush background) win.Background = background;
            if (Application.Current.Resources["AppForeground"] is Brush foreground) win.Foreground = foreground;

            StackPanel root = new StackPanel { Margin = new Thickness(14) };
            // The count line pluralises itself: 1 gives "1 match found." and 3 gives "3 matches
            // found."
            root.Children.Add(new TextBlock { Text = description + "\n" + users.Count + " match" + (users.Count == 1 ? "" : "es") + " found.",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });

            if (users.Count == 0)
                root.Children.Add(new TextBlock { Text = "No matching users found.", TextWrapping = TextWrapping.Wrap });
            else foreach (ChannelUser user in users)
            {
                // Each member gets one bordered row, with a hand cursor to show that it reacts to
                // right-click.
                Border row = new Border { Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 4),
                    CornerRadius = new CornerRadius(4), Background = Application.Current.TryFindResource("PanelBackground") as Brush,
                    Cursor = Cursors.Hand };
                StackPanel info = new StackPanel();
                // A row shows at most one of operator and voice, because voice is checked only
                // when the operator test fails.
                List<string> flags = new List<string>();
                if (user.IsAway) flags.Add("away");
                if (HasChannelOperatorOrHigher(net.Client, user)) flags.Add("operator");
                else if (user.Modes.Contains('v')) flags.Add("voice");
                if (net.IsKnownIrcOperator(user)) flags.Add("IRC operator");
                // The account flag is skipped when blank, "*" or "0", so only a real account name
                // is shown.
                if (!string.IsNullOrWhiteSpace(user.Account) && user.Account != "*" && user.Account != "0")
                    flags.Add("account: " + user.Account);
                info.Children.Add(new TextBlock { Text = flags.Count == 0 ? user.Nick : user.Nick + "  (" + string.Join(", ", flags) + ")",
                    FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
                info.Children.Add(new TextBlock { Text = BuildChannelScanMask(user), TextWrapping = TextWrapping.Wrap,
                    Foreground = Application.Current.TryFindResource("MutedForeground") as Brush });
                if (!string.IsNullOrWhiteSpace(user.RealName))
                    info.Children.Add(new TextBlock { Text = user.RealName, TextWrapping = TextWrapping.Wrap,
                        Foreground = Application.Current.TryFindResource("MutedForeground") as Brush });
                // The optional extraDetail callback can add one italic line per member. A null
                // callback or a blank result adds nothing.
                string? detail = extraDetail?.Invoke(user);
                if (!string.IsNullOrWhiteSpace(detail))
                    info.Children.Add(new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap,
                        FontStyle = FontStyles.Italic, Foreground = Application.Current.TryFindResource("MutedForeground") as Brush });
                row.Child = info;
                // The user context menu is built at the moment of each right-click, not when the
                // row is created. Marking the event handled stops it from bubbling further.
                row.MouseRightButtonUp += (s, e) => { row.ContextMenu = BuildUserContextMenu(net, buf, channel, user.Nick); row.ContextMenu.PlacementTarget = row; row.ContextMenu.IsOpen = true; e.Handled = true; };
                root.Children.Add(row);
            }

            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(14, 0, 14, 14) };
            Button copy = new Button { Content = "Copy results", Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 6, 12, 6) };
            // Copies the description followed by one "nick mask" line per listed member. It uses
            // the list captured when the window opened, not a fresh scan.
            copy.Click += (s, e) => Clipboard.SetText(description + "\n" + string.Join("\n", users.Select(u => u.Nick + " " + BuildChannelScanMask(u))));
            Button refreshButton = new Button { Content = "Refresh from IRC", Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 6, 12, 6),
                ToolTip = "Requests one WHO for the channel, then reruns this scan." };
            // Each guard stops the refresh early: the main window closing, the buffer changing
            // owner, a failed WHO refresh, or the channel state disappearing.
            refreshButton.Click += async (s, e) =>
            {
                if (_windowLifetimeCts.IsCancellationRequested || !net.OwnsLiveBuffer(buf) ||
                    !await RefreshChannelScanInformationAsync(net, buf, channel) ||
                    !net.Client.TryGetChannelState(channel, out _))
                    return;
                // The old window closes before the scan reruns, so the new window reflects the
                // refreshed member list and only one result window is left open.
                win.Close();
                ShowChannelUserScanResults(net, buf, channel, title, description, predicate, extraDetail);
            };
            // IsCancel lets the Escape key close the window through this button.
            Button close = new Button { Content = "Close", Padding = new Thickness(12, 6, 12, 6), IsCancel = true };
            close.Click += (s, e) => win.Close();
            actions.Children.Add(copy); actions.Children.Add(refreshButton); actions.Children.Add(close);

            // The button row is docked to the bottom and added first, so the scroll viewer added
            // last fills the remaining space.
            DockPanel dock = new DockPanel();
            DockPanel.SetDock(actions, Dock.Bottom);
            dock.Children.Add(actions);
            // Horizontal scrolling is disabled so long masks and real names wrap instead of
            // widening the content.
            dock.Children.Add(new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
            win.Content = dock;
            win.Show();
        }

        /// <summary>
        /// Prompts for a query and shows the members whose nick, ident, host, account, real name or
        /// built mask matches it.
        /// </summary>
        private void ShowChannelMaskScan(NetworkViewModel net, BufferViewModel buf, string channel)
        {
            RenameGroupWindow prompt = new RenameGroupWindow("Scan Channel by Mask",
                "Full/partial mask, nick, ident, host or account (wildcards * and ? are supported)", "") { Owner = this };
            if (prompt.ShowDialog() != true) return;
            string query = prompt.ResultName.Trim();
            // A blank query or a cancelled prompt opens no window. The trimmed query is captured
            // by the predicate, so a refresh reruns the same search.
            if (query.Length == 0) return;
            ShowChannelUserScanResults(net, buf, channel, "Mask Scan: " + query,
                "Matches the live member information TorreTia currently knows for this channel. Partial text is allowed; use * and ? for wildcard matching.",
                user => ChannelScanTextMatch(user, query));
        }
    }
}
