/*
 * Turns choices from the channel-service menus into messages for two services named X and Q. Each
 * action takes a ServiceMenuContext, may collect input through modal dialogs or a yes/no box,
 * builds the command text with XCommands or QCommands, and passes it to SendServiceCommand. A
 * cancelled dialog or a declined confirmation stops the action before its next send. Small helpers
 * build menu items and compare access levels. The last two methods start a WHO request and build a
 * handler that completes a task when the listing for a channel ends in the same session.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
namespace TorreTia.App.Views

{
    public partial class MainWindow : Window
    {
		// What a channel-service menu acts on: the session it was opened in, the service nick,
		// the channel and the nick the menu was opened for.
		private sealed record ServiceMenuContext(NetworkViewModel Net, long MenuSessionGeneration, string Target, string Channel, string Who);

		/// <summary>
		/// Every action sends through here. It gives SendObservedPrivmsg the session generation
		/// stored in the context when the menu opened, rather than reading the network's current
		/// value at click time.
		/// </summary>
		private static void SendServiceCommand(ServiceMenuContext ctx, string command)
			=> SendObservedPrivmsg(ctx.Net, ctx.MenuSessionGeneration, ctx.Target, command);

		// Returns the entered text, or null when the dialog was cancelled.
		private string? PromptForText(string title, string prompt, string initialText = "", bool allowEmpty = false)
		{
			// RenameGroupWindow is reused as a general one-line text prompt with a "Save" button.
			// Setting Owner makes the dialog modal over this window. Only the Q topic prompt and
			// the optional-reason prompts pass allowEmpty as true.
			var dialog = new RenameGroupWindow(title, prompt, initialText, allowEmpty, "Save") { Owner = this };
			// ShowDialog returns a nullable bool, and GetValueOrDefault treats null the same as
			// false. Any outcome other than an accepted dialog gives null. Most callers test with
			// IsNullOrEmpty, so an empty string is handled the same as a cancel.
			return dialog.ShowDialog().GetValueOrDefault() ? dialog.ResultName : null;
		}

		// Returns the kick reason, or null when the dialog was cancelled.
		private string? PromptForKickReason(string title, string prompt)
		{
			// The reason box starts empty. Callers check only for null, so an accepted empty
			// reason is still sent with the kick.
			var dialog = new KickReasonWindow(title, prompt, "") { Owner = this };
			return dialog.ShowDialog().GetValueOrDefault() ? dialog.ResultReason : null;
		}

		/// <summary>
		/// Only an explicit Yes returns true. Every caller sends its command only on true, or in
		/// QGiveOwner returns early on false.
		/// </summary>
		private bool ConfirmServiceAction(string message, string caption, MessageBoxImage image)
			=> MessageBox.Show(this, message, caption, MessageBoxButton.YesNo, image) == MessageBoxResult.Yes;

		/// <summary>
		/// When visible is false, the method returns before creating anything, so hidden entries
		/// are never added to the menu rather than being collapsed. The click lambda drops the
		/// sender and event arguments and just runs the action.
		/// </summary>
		private static void AddServiceMenuItem(ItemsControl parent, Style? itemStyle, string header, Action click, bool visible = true, string? tooltip = null)
		{
			if (!visible) return;
			var item = new MenuItem { Header = header };
			if (itemStyle != null) item.Style = itemStyle;
			if (tooltip != null) item.ToolTip = tooltip;
			item.Click += (_, _) => click();
			parent.Items.Add(item);
		}

		/// <summary>
		/// Returns the new item so the caller can add child entries to it. The submenu header gets
		/// no click handler of its own.
		/// </summary>
		private static MenuItem AddServiceSubmenu(ItemsControl parent, Style? itemStyle, string header)
		{
			var item = new MenuItem { Header = header };
			if (itemStyle != null) item.Style = itemStyle;
			parent.Items.Add(item);
			return item;
		}

		/// <summary>
		/// The levels array is ordered from lowest to highest, and the check compares positions.
		/// For example, with levels {"a","b","c"} and currentIndex 1, need "b" gives 1 &gt;= 1,
		/// which is true, while need "c" gives 1 &gt;= 2, which is false. A need that is not in the
		/// array gives IndexOf -1, so any currentIndex of -1 or more passes.
		/// </summary>
		private static bool HasServiceLevel(string[] levels, int currentIndex, string need)
			=> currentIndex >= Array.IndexOf(levels, need);

		// X (channel service) actions

		private static void XOpWho(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, XCommands.Op(ctx.Channel, ctx.Who));

		/// <summary>
		/// Like XOpWho, this acts on the nick the menu was opened for without prompting.
		/// </summary>
		private static void XDeopWho(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, XCommands.Deop(ctx.Channel, ctx.Who));

		/// <summary>
		/// The space-separated nick list is passed to XCommands as one unsplit string. A cancel or
		/// empty entry sends nothing.
		/// </summary>
		private void XVoicePrompt(ServiceMenuContext ctx)
		{
			var nicks = PromptForText("Voice", "Nick(s) to voice, space-separated");
			if (!string.IsNullOrEmpty(nicks))
				SendServiceCommand(ctx, XCommands.Voice(ctx.Channel, nicks));
		}

		private void XDevoicePrompt(ServiceMenuContext ctx)
		{
			var nicks = PromptForText("Devoice", "Nick(s) to devoice, space-separated");
			if (!string.IsNullOrEmpty(nicks))
				SendServiceCommand(ctx, XCommands.Devoice(ctx.Channel, nicks));
		}

		private void XOpPrompt(ServiceMenuContext ctx)
		{
			var nicks = PromptForText("Op", "Nick(s) to op, space-separated");
			if (!string.IsNullOrEmpty(nicks))
				SendServiceCommand(ctx, XCommands.Op(ctx.Channel, nicks));
		}

		private void XDeopPrompt(ServiceMenuContext ctx)
		{
			var nicks = PromptForText("Deop", "Nick(s) to deop, space-separated");
			if (!string.IsNullOrEmpty(nicks))
				SendServiceCommand(ctx, XCommands.Deop(ctx.Channel, nicks));
		}

		/// <summary>
		/// The target is asked for first and must be non-empty. The reason is then checked only for
		/// null, so an empty reason still sends the kick.
		/// </summary>
		private void XKick(ServiceMenuContext ctx)
		{
			var who = PromptForText("Kick", "Nick or hostmask to kick");
			if (string.IsNullOrEmpty(who)) return;
			var reason = PromptForKickReason("Kick", "Reason for kicking " + who);
			if (reason != null)
				SendServiceCommand(ctx, XCommands.Kick(ctx.Channel, who, reason));
		}

		/// <summary>
		/// Only a cancel stops this. The 145-character limit shown in the prompt is not checked
		/// here, and the text goes through as entered.
		/// </summary>
		private void XSetTopic(ServiceMenuContext ctx)
		{
			var topic = PromptForText("Set Topic", "New topic (145 characters max)");
			if (topic != null)
				SendServiceCommand(ctx, XCommands.Topic(ctx.Channel, topic));
		}

		/// <summary>
		/// Four prompts in a fixed order: target, duration, level and reason. Each of the first
		/// three must be non-empty or the action ends with nothing sent. The level stays as the
		/// typed text and is not parsed. The reason prompt allows empty input, so a blank reason
		/// still sends the ban.
		/// </summary>
		private void XBan(ServiceMenuContext ctx)
		{
			var who = PromptForText("Ban", "Nick, hostmask, or comma-separated list");
			if (string.IsNullOrEmpty(who)) return;
			var duration = PromptForText("Ban", "Duration (e.g. 5m, 1h, 30d, or 0 for permanent)");
			if (string.IsNullOrEmpty(duration)) return;
			var level = PromptForText("Ban", "Ban access level (74 or below = deop only, 75+ = kickban)");
			if (string.IsNullOrEmpty(level)) return;
			var reason = PromptForText("Ban", "Reason (optional)", allowEmpty: true);
			if (reason != null)
				SendServiceCommand(ctx, XCommands.Ban(ctx.Channel, who, duration, level, reason));
		}

		private void XUnban(ServiceMenuContext ctx)
		{
			var who = PromptForText("Unban", "Nick, hostmask, or comma-separated list");
			if (!string.IsNullOrEmpty(who))
				SendServiceCommand(ctx, XCommands.Unban(ctx.Channel, who));
		}

		private static void XInvite(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, XCommands.Invite(ctx.Channel));

		/// <summary>
		/// The answer is upper-cased with the invariant culture, so "on" becomes "ON". Values other
		/// than ON or OFF are not rejected here.
		/// </summary>
		private void XSetAutoInvite(ServiceMenuContext ctx)
		{
			var value = PromptForText("Set Auto-Invite", "Type ON or OFF");
			if (!string.IsNullOrEmpty(value))
				SendServiceCommand(ctx, XCommands.SetAutoInvite(ctx.Channel, value.ToUpperInvariant()));
		}

		/// <summary>
		/// The mode string is sent as typed. The restriction stated in the prompt is not enforced
		/// in this method.
		/// </summary>
		private void XSetMode(ServiceMenuContext ctx)
		{
			var mode = PromptForText("Set Channel Mode", "Mode change (op/deop/voice/devoice aren't accepted here)");
			if (!string.IsNullOrEmpty(mode))
				SendServiceCommand(ctx, XCommands.Mode(ctx.Channel, mode));
		}

		/// <summary>
		/// Follows the same four-step shape as XBan. The rule that the level cannot exceed your own
		/// is left to the service, since the level is not checked here.
		/// </summary>
		private void XSuspend(ServiceMenuContext ctx)
		{
			var user = PromptForText("Suspend User", "Username to suspend");
			if (string.IsNullOrEmpty(user)) return;
			var duration = PromptForText("Suspend User", "Duration (e.g. 5m, 1h, 30d, or 0 for permanent)");
			if (string.IsNullOrEmpty(duration)) return;
			var level = PromptForText("Suspend User", "Suspension access level (cannot exceed your own)");
			if (string.IsNullOrEmpty(level)) return;
			var reason = PromptForText("Suspend User", "Reason (optional)", allowEmpty: true);
			if (reason != null)
				SendServiceCommand(ctx, XCommands.Suspend(ctx.Channel, user, duration, level, reason));
		}

		private void XUnsuspend(ServiceMenuContext ctx)
		{
			var user = PromptForText("Unsuspend User", "Username to unsuspend");
			if (!string.IsNullOrEmpty(user))
				SendServiceCommand(ctx, XCommands.Unsuspend(ctx.Channel, user));
		}

		private void XKickByHost(ServiceMenuContext ctx)
		{
			var mask = PromptForText("Kick By Hostmask", "Hostmask to kick (e.g. *!*ident@host)");
			if (string.IsNullOrEmpty(mask)) return;
			var reason = PromptForKickReason("Kick By Hostmask", "Reason for kicking " + mask);
			if (reason != null)
				SendServiceCommand(ctx, XCommands.KickByHost(ctx.Channel, mask, reason));
		}

		/// <summary>
		/// Both the username and the level must be non-empty. The level is sent as text and is not
		/// compared with the caller's own access.
		/// </summary>
		private void XAddUser(ServiceMenuContext ctx)
		{
			var user = PromptForText("Add User", "Username to add");
			if (string.IsNullOrEmpty(user)) return;
			var level = PromptForText("Add User", "Access level (must be lower than your own)");
			if (!string.IsNullOrEmpty(level))
				SendServiceCommand(ctx, XCommands.AddUser(ctx.Channel, user, level));
		}

		private void XRemoveUser(ServiceMenuContext ctx)
		{
			var user = PromptForText("Remove User", "Username to remove");
			if (!string.IsNullOrEmpty(user))
				SendServiceCommand(ctx, XCommands.RemUserAdmin(ctx.Channel, user));
		}

		private void XSetAccess(ServiceMenuContext ctx)
		{
			var user = PromptForText("Set Access", "Username");
			if (string.IsNullOrEmpty(user)) return;
			var level = PromptForText("Set Access", "New access level (must be lower than your own)");
			if (!string.IsNullOrEmpty(level))
				SendServiceCommand(ctx, XCommands.ModinfoAccess(ctx.Channel, user, level));
		}

		/// <summary>
		/// The mode is upper-cased like the auto-invite value, so "voice" is sent as "VOICE".
		/// </summary>
		private void XSetAutomode(ServiceMenuContext ctx)
		{
			var user = PromptForText("Set Automode", "Username");
			if (string.IsNullOrEmpty(user)) return;
			var mode = PromptForText("Set Automode", "Type OP, VOICE, or NONE");
			if (!string.IsNullOrEmpty(mode))
				SendServiceCommand(ctx, XCommands.ModinfoAutomode(ctx.Channel, user, mode.ToUpperInvariant()));
		}

		/// <summary>
		/// Needs a Yes in the warning box before the command is sent.
		/// </summary>
		private void XClearModes(ServiceMenuContext ctx)
		{
			if (ConfirmServiceAction("This removes modes +i, +l, and +k from " + ctx.Channel + " if you're locked out. This may not be the best way to regain entry. Continue?", "Clear Modes", MessageBoxImage.Warning))
				SendServiceCommand(ctx, XCommands.ClearMode(ctx.Channel));
		}

		private static void XJoin(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, XCommands.Join(ctx.Channel));

		/// <summary>
		/// Feature name and value travel together as one string, for example "AUTOTOPIC ON", with
		/// no parsing here.
		/// </summary>
		private void XSetChannelFeature(ServiceMenuContext ctx)
		{
			var feature = PromptForText("Set Channel Feature", "Feature and value (e.g. AUTOTOPIC ON, DESCRIPTION some text, URL https://example.com) - see the X documentation for the full list");
			if (!string.IsNullOrEmpty(feature))
				SendServiceCommand(ctx, XCommands.SetChannelFeature(ctx.Channel, feature));
		}

		/// <summary>
		/// Sent only after the user confirms the warning.
		/// </summary>
		private void XPart(ServiceMenuContext ctx)
		{
			if (ConfirmServiceAction("This tells X to leave " + ctx.Channel + ". Usually a bad idea - X won't be able to enforce channel security or answer commands here until it rejoins. Continue?", "Make X Leave", MessageBoxImage.Warning))
				SendServiceCommand(ctx, XCommands.Part(ctx.Channel));
		}

		// Q (channel service) actions

		private static void QShowAccessList(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, QCommands.ChanLevView(ctx.Channel));

		private void QCheckAccess(ServiceMenuContext ctx)
		{
			// The prompt is prefilled with the menu's nick, so accepting it unchanged checks the
			// person the menu was opened for.
			var who = PromptForText("Check Access", "Nick or #authname to check", ctx.Who);
			if (!string.IsNullOrEmpty(who))
				SendServiceCommand(ctx, QCommands.ChanLevViewUser(ctx.Channel, who));
		}

		private static void QUsers(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, QCommands.Users(ctx.Channel));

		private static void QInvite(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, QCommands.Invite(ctx.Channel));

		private static void QVoiceWho(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, QCommands.Voice(ctx.Channel, ctx.Who));

		private static void QUnbanMe(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, QCommands.UnbanMe(ctx.Channel));

		/// <summary>
		/// The conditions described in the message are not checked here. The box only asks for
		/// confirmation before sending.
		/// </summary>
		private void QRequestOwner(ServiceMenuContext ctx)
		{
			if (ConfirmServiceAction("This only works if " + ctx.Channel + " currently has no owner and you have the highest remaining access. Continue?", "Request Ownership", MessageBoxImage.Question))
				SendServiceCommand(ctx, QCommands.RequestOwner(ctx.Channel));
		}

		private static void QOpWho(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, QCommands.Op(ctx.Channel, ctx.Who));

		private void QVoicePrompt(ServiceMenuContext ctx)
		{
			var nicks = PromptForText("Voice", "Nick(s) to voice, space-separated");
			if (!string.IsNullOrEmpty(nicks))
				SendServiceCommand(ctx, QCommands.Voice(ctx.Channel, nicks));
		}

		private void QOpPrompt(ServiceMenuContext ctx)
		{
			var nicks = PromptForText("Op", "Nick(s) to op, space-separated");
			if (!string.IsNullOrEmpty(nicks))
				SendServiceCommand(ctx, QCommands.Op(ctx.Channel, nicks));
		}

		private void QSetTopic(ServiceMenuContext ctx)
		{
			// This prompt allows empty input, so a cancel (null) and a blank entry ("") mean
			// different things here. A blank entry is passed to SetTopic as null, while a cancel
			// sends nothing.
			var topic = PromptForText("Set Topic", "New topic (leave blank to restore the stored topic)", allowEmpty: true);
			if (topic != null)
				SendServiceCommand(ctx, QCommands.SetTopic(ctx.Channel, topic.Length == 0 ? null : topic));
		}

		private static void QShowChanFlags(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, QCommands.ChanFlagsView(ctx.Channel));

		private static void QShowChanModes(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, QCommands.ChanModeView(ctx.Channel));

		private static void QBanList(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, QCommands.BanList(ctx.Channel));

		private void QRemoveBan(ServiceMenuContext ctx)
		{
			var ban = PromptForText("Remove Ban", "Ban number (e.g. #1) or mask to remove");
			if (!string.IsNullOrEmpty(ban))
				SendServiceCommand(ctx, QCommands.BanDel(ctx.Channel, ban));
		}

		private void QUnbanMask(ServiceMenuContext ctx)
		{
			var mask = PromptForText("Unban Mask", "Mask to remove all matching bans for");
			if (!string.IsNullOrEmpty(mask))
				SendServiceCommand(ctx, QCommands.UnbanMask(ctx.Channel, mask));
		}

		private static void QBanTimerView(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, QCommands.BanTimerView(ctx.Channel));

		private static void QAutoLimitView(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, QCommands.AutoLimitView(ctx.Channel));

		private static void QChanOpHistory(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, QCommands.ChanOpHistory(ctx.Channel));

		private static void QWelcomeView(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, QCommands.WelcomeView(ctx.Channel));

		/// <summary>
		/// Passes false to ChanStat here, while QResetChanStat passes true after confirmation.
		/// </summary>
		private static void QChanStat(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, QCommands.ChanStat(ctx.Channel, false));

		private void QResetChanStat(ServiceMenuContext ctx)
		{
			if (ConfirmServiceAction("Reset the resettable (trip meter) stats counter for " + ctx.Channel + "?", "Reset Channel Stats", MessageBoxImage.Question))
				SendServiceCommand(ctx, QCommands.ChanStat(ctx.Channel, true));
		}

		private void QAddUser(ServiceMenuContext ctx)
		{
			// Optional flags and the user list share one string, for example "+ao nick #auth", and
			// go through unsplit.
			var users = PromptForText("Add User", "Optional +flags, then nick(s)/#authname(s), space-separated (default flags: +aot)");
			if (!string.IsNullOrEmpty(users))
				SendServiceCommand(ctx, QCommands.AddUser(ctx.Channel, users));
		}

		private void QRemoveUser(ServiceMenuContext ctx)
		{
			var users = PromptForText("Remove User", "Nick(s)/#authname(s) to remove, space-separated");
			if (!string.IsNullOrEmpty(users))
				SendServiceCommand(ctx, QCommands.RemoveUser(ctx.Channel, users));
		}

		private void QEditFlags(ServiceMenuContext ctx)
		{
			var who = PromptForText("Edit Flags", "Nick or #authname");
			if (string.IsNullOrEmpty(who)) return;
			var flags = PromptForText("Edit Flags", "Flags to add/remove (e.g. +ao or -n+b)");
			if (!string.IsNullOrEmpty(flags))
				SendServiceCommand(ctx, QCommands.ChanLevEdit(ctx.Channel, who, flags));
		}

		private void QSetChanFlags(ServiceMenuContext ctx)
		{
			var flags = PromptForText("Set Channel Flags", "Flags to add/remove (e.g. +e-f)");
			if (!string.IsNullOrEmpty(flags))
				SendServiceCommand(ctx, QCommands.ChanFlagsEdit(ctx.Channel, flags));
		}

		private void QSetEnforcedModes(ServiceMenuContext ctx)
		{
			// Whatever is entered replaces the whole enforced list, so the prompt asks for the
			// full set, not a change.
			var modes = PromptForText("Set Enforced Modes", "Full list of modes to enforce (e.g. +nt-i), or type NONE - this replaces the entire list each time");
			if (!string.IsNullOrEmpty(modes))
				SendServiceCommand(ctx, QCommands.ChanModeSet(ctx.Channel, modes));
		}

		/// <summary>
		/// Mask and duration are required, and the reason may be blank. The duration text is sent
		/// without checking its format.
		/// </summary>
		private void QTempBan(ServiceMenuContext ctx)
		{
			var mask = PromptForText("Temp Ban", "Hostmask to ban");
			if (string.IsNullOrEmpty(mask)) return;
			var duration = PromptForText("Temp Ban", "Duration (e.g. 3d, 5h, 1h30m, 1M)");
			if (string.IsNullOrEmpty(duration)) return;
			var reason = PromptForText("Temp Ban", "Reason (optional)", allowEmpty: true);
			if (reason != null)
				SendServiceCommand(ctx, QCommands.TempBan(ctx.Channel, mask, duration, reason));
		}

		private void QPermBan(ServiceMenuContext ctx)
		{
			var mask = PromptForText("Permanent Ban", "Hostmask to ban");
			if (string.IsNullOrEmpty(mask)) return;
			var reason = PromptForText("Permanent Ban", "Reason (optional)", allowEmpty: true);
			if (reason != null)
				SendServiceCommand(ctx, QCommands.PermBan(ctx.Channel, mask, reason));
		}

		private void QClearAllBans(ServiceMenuContext ctx)
		{
			if (ConfirmServiceAction("Remove every ban Q is enforcing on " + ctx.Channel + " - both channel bans and permanent bans?", "Clear All Bans", MessageBoxImage.Warning))
				SendServiceCommand(ctx, QCommands.BanClear(ctx.Channel));
		}

		private static void QUnbanAll(ServiceMenuContext ctx)
			=> SendServiceCommand(ctx, QCommands.UnbanAll(ctx.Channel));

		/// <summary>
		/// Entering "0" is non-empty, so it is sent like any other duration.
		/// </summary>
		private void QSetBanTimer(ServiceMenuContext ctx)
		{
			var duration = PromptForText("Set Ban Timer", "Duration (e.g. 3d2h), or 0 to keep bans forever");
			if (!string.IsNullOrEmpty(duration))
				SendServiceCommand(ctx, QCommands.BanTimerSet(ctx.Channel, duration));
		}

		/// <summary>
		/// The threshold is sent as text and is not parsed as a number here.
		/// </summary>
		private void QSetAutoLimit(ServiceMenuContext ctx)
		{
			var threshold = PromptForText("Set Auto-Limit", "Threshold (channel limit = current users + this number)");
			if (!string.IsNullOrEmpty(threshold))
				SendServiceCommand(ctx, QCommands.AutoLimitSet(ctx.Channel, threshold));
		}

		/// <summary>
		/// The confirmation text describes what the service will do. This method only gates the
		/// single Recover command.
		/// </summary>
		private void QRecover(ServiceMenuContext ctx)
		{
			if (ConfirmServiceAction("This deops everyone (except protected ops), removes all channel bans, and clears lockout modes (+i/+k/+l/+m/+r) on " + ctx.Channel + ". Meant for reclaiming a channel someone else has taken over. Continue?", "Recover Channel", MessageBoxImage.Warning))
				SendServiceCommand(ctx, QCommands.Recover(ctx.Channel));
		}

		private void QClearChan(ServiceMenuContext ctx)
		{
			if (ConfirmServiceAction("Clear all modes on " + ctx.Channel + " (except any enforced via Set Enforced Modes)? Useful if someone has locked the channel with a key or invite-only.", "Clear Modes", MessageBoxImage.Warning))
				SendServiceCommand(ctx, QCommands.ClearChan(ctx.Channel));
		}

		private void QDeopAll(ServiceMenuContext ctx)
		{
			if (ConfirmServiceAction("Deop everyone currently opped on " + ctx.Channel + ", except protected ops?", "Deop Everyone", MessageBoxImage.Warning))
				SendServiceCommand(ctx, QCommands.DeopAll(ctx.Channel));
		}

		private void QSetWelcome(ServiceMenuContext ctx)
		{
			var message = PromptForText("Set Welcome Message", "Message shown to people when they join (needs CHANFLAGS +w to actually show)");
			if (!string.IsNullOrEmpty(message))
				SendServiceCommand(ctx, QCommands.WelcomeSet(ctx.Channel, message));
		}

		/// <summary>
		/// Ownership transfer takes two sends in order. The first request goes out without a code,
		/// because the verification code only arrives in Q's reply. The second send repeats the
		/// request with that code. Cancelling the code prompt leaves the first request already
		/// sent.
		/// </summary>
		private void QGiveOwner(ServiceMenuContext ctx)
		{
			if (!ConfirmServiceAction("This gives COMPLETE control over the channel to someone else, including the ability to remove you as owner. Continue?", "Give Owner", MessageBoxImage.Warning))
				return;
			var who = PromptForText("Give Owner", "Nick or #authname to give owner to (must already be a master)");
			if (string.IsNullOrEmpty(who)) return;
			SendServiceCommand(ctx, QCommands.GiveOwner(ctx.Channel, who, null));
			var code = PromptForText("Give Owner", "Q will reply with a verification code - enter it here to confirm");
			if (!string.IsNullOrEmpty(code))
				SendServiceCommand(ctx, QCommands.GiveOwner(ctx.Channel, who, code));
		}

		// WHO listing for a channel: completes the task once the listing for that channel ends
		// in the same session.
		private static Action<string> CreateWhoCompletedHandler(NetworkViewModel net, long generation, string channel, TaskCompletionSource<bool> completion)
			=> completedChannel =>
			{
				// The handler ignores completions from an older session generation or for another
				// channel, so a late or unrelated listing cannot finish this task. TrySetResult
				// lets repeated completions for the same channel pass without throwing.
				if (net.IsLiveSessionCurrent(generation) && net.Client.IrcEquals(completedChannel, channel))
					completion.TrySetResult(true);
			};

		/// <summary>
		/// Passes a default token, so the WHO request started here cannot be cancelled through this
		/// call.
		/// </summary>
		private static Task StartWhoRequest(NetworkViewModel net, string channel)
			=> net.Client.WhoAsync(channel, default(CancellationToken));
	}
}
