/*
 * Builds the ChanServ and BotServ context menus for a channel, and keeps the concealed command
 * lines that some services actions print. BuildChanServMenu reads your own access level once and
 * places it on the ordered None, AOP, SOP, Founder scale. That rank, the detected services
 * software (Atheme or Anope) and whether the connection is DALnet decide which items are added and
 * which are enabled. With no target nick it builds a menu about yourself and the channel; with a
 * nick it builds actions aimed at that person, and each click handler hands its command to a
 * shared runner helper, so nothing is sent while the menu is built. The channel drop path pairs
 * RequestTextCorrection with ClearRequestedTextCorrection through a per-buffer dictionary: it
 * prints the concealed command first and withdraws it if the send reports failure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Views;

public partial class MainWindow : Window
{
	/// <summary>
	/// Returns a new ChanServ menu item on each call. Which submenus exist and which items are
	/// enabled are fixed from the state read during this build. When targetNick is null the method
	/// returns from inside that branch, early for non-founders, so the per-nick part below runs
	/// only when a nick is given. Null styles leave the WPF defaults in place.
	/// </summary>
	private MenuItem BuildChanServMenu(NetworkViewModel net, string channel, string? targetNick, Style? itemStyle, Style? separatorStyle)
	{
		// Read once, when the menu is built, and handed to LiveSessionCheck in the My Access
		// handler. The confirmation is therefore checked against the session in which the menu was
		// opened, not whatever session is live when the user clicks.
		long menuSessionGeneration = net.CaptureLiveSessionGeneration();
		// Falls back to the network's server buffer when no live channel buffer is found. Both the
		// access-change confirmation and the channel drop flow report into this buffer.
		BufferViewModel displayBuffer = net.FindLiveBuffer(channel, BufferKind.Channel) ?? net.ServerBuffer;
		MenuItem chanServMenu = new MenuItem
		{
			Header = "ChanServ"
		};
		if (itemStyle != null)
		{
			chanServMenu.Style = itemStyle;
		}
		// The order matters because HasChanServPrivilege compares array positions, so the array
		// must run from lowest to highest. Example: with myLevel "SOP" the index is 2;
		// HasChanServPrivilege("AOP") is 2 >= 1 and true, while HasChanServPrivilege("Founder") is
		// 2 >= 3 and false.
		string[] levels = new string[4] { "None", "AOP", "SOP", "Founder" };
		string myLevel = net.GetMyAccessLevel(channel);
		// Array.IndexOf uses ordinal, case-sensitive string equality, so any other string,
		// including a differently cased name, gives -1 and is clamped to the None rank. No My
		// Access entry is then checked, because the checkmarks compare against myLevel itself.
		int currentIndex = Array.IndexOf(levels, myLevel);
		if (currentIndex < 0)
		{
			currentIndex = 0;
		}
		// Compares positions in levels; a level missing from the array gives -1 and always passes.
		bool HasChanServPrivilege(string need) => currentIndex >= Array.IndexOf(levels, need);
		// My Access is the first item added to chanServMenu, and the access-change handler finds
		// it again through Items[0], so nothing may be inserted ahead of it.
		MenuItem myAccessMenu = new MenuItem
		{
			Header = "My Access"
		};
		if (itemStyle != null)
		{
			myAccessMenu.Style = itemStyle;
		}
		// The foreach variable is scoped per iteration, so each Click closure keeps its own lvl
		// and its own item.
		foreach (string lvl in levels)
		{
			MenuItem item = new MenuItem
			{
				Header = FormatLevelHeader(lvl),
				IsCheckable = true,
				IsChecked = (lvl == myLevel)
			};
			if (itemStyle != null)
			{
				item.Style = itemStyle;
			}
			// Clicking a checkable MenuItem toggles IsChecked before Click is raised. For the
			// level already held, the check is restored and nothing is sent. currentIndex is read
			// at click time, so after a successful change this comparison uses the new level.
			item.Click += delegate
			{
				if (lvl == levels[currentIndex])
				{
					item.IsChecked = true;
					return;
				}
				// Any other level goes through a confirmation that previews the ACCESS ... SET
				// command with the formatted level name and carries the session check built from
				// the captured generation. The action delegate reports true on success and false
				// on failure.
				ShowChanServConfirmation(display: new[]
				{
					new ServicesActionDisplayContext(displayBuffer, "ChanServ access set")
				}, net: net, clearAfterSend: false, sessionGeneration: menuSessionGeneration, commandText: ChanServCommandPreviewText($"ACCESS {channel} SET {FormatLevelHeader(lvl)}"), detail: "This changes your own access level on " + channel + " - it grants or removes channel permissions, not the IRC operator status itself.", action: async delegate
				{
					bool success = await net.Client.SetChannelAccessAsync(channel, lvl, "true");
					// On a false result ShowOfflineActionDenied is called, and the item's check,
					// which the click had turned on, is cleared again.
					if (!success)
					{
						ShowOfflineActionDenied(net);
						item.IsChecked = false;
						return false;
					}
					// After success the access list is refreshed and the matching ACCESS command
					// is passed to ConcealSilentChatServCommand, both before the checkmarks are
					// redrawn.
					await net.Client.RefreshChanServAccessListAsync(channel);
					net.ConcealSilentChatServCommand(ChanServCommands.Access(channel));
					// The inner pass leaves checked only the My Access entry whose header equals
					// FormatLevelHeader(lvl), and it gives the same result on every turn of the
					// outer loop. The outer loop's own job is to find the index of lvl and store
					// it in currentIndex, which the already-held check at the top of later clicks
					// reads. Enabled flags elsewhere in the menu are not recomputed.
					for (int k = 0; k < levels.Length; k++)
					{
						string check = levels[k];
						// Items[0] is the My Access submenu added below, so its headers are the
						// formatted level names compared here.
						if (chanServMenu.Items[0] is MenuItem accessLevelMenu)
						{
							foreach (object child in accessLevelMenu.Items)
							{
								if (child is MenuItem menuItem)
								{
									// Header.ToString() is compared with FormatLevelHeader(lvl),
									// so the headers must keep exactly the text FormatLevelHeader
									// produced when the items were created.
									menuItem.IsChecked = FormatLevelHeader(lvl) == menuItem.Header.ToString();
								}
							}
						}
						if (check == lvl)
						{
							item.IsChecked = true;
							currentIndex = k;
						}
					}
					return true;
				}, session: LiveSessionCheck(net, menuSessionGeneration));
			};
			myAccessMenu.Items.Add(item);
		}
		// My Access is attached before the separator, so it sits at index zero whatever is added
		// after it.
		chanServMenu.Items.Add(myAccessMenu);
		AddSeparator(chanServMenu, separatorStyle);
		// Resolved once, when the menu is built. Every RunNamedNickAction call below that takes
		// target uses this value; the register items pass the literal "ChanServ" instead.
		string? target = net.ResolveServicesTarget("ChanServ");
		// string.Equals with OrdinalIgnoreCase returns false for a null DetectedServicesSoftware.
		// When no software has been detected, both flags are false and items that require Atheme
		// or Anope are off.
		bool isAtheme = string.Equals(net.Client.DetectedServicesSoftware, "Atheme", StringComparison.OrdinalIgnoreCase);
		bool isAnope = string.Equals(net.Client.DetectedServicesSoftware, "Anope", StringComparison.OrdinalIgnoreCase);
		bool isDalnet = net.IsDalnetConnection();
		// With no nick, the menu covers your own modes and the channel itself. This branch always
		// returns, so the per-nick items below are never mixed into it.
		if (targetNick == null)
		{
			// Your nick is read when the menu is built, so the self-mode items target the nick you
			// had at that moment.
			string who = net.Client.CurrentNick;
			// The self-mode submenu needs at least AOP. Inside it, op and voice are always
			// enabled; halfop needs DALnet, Atheme or Anope; protect needs Anope and SOP; owner
			// needs Anope and Founder. Example: an AOP on Anope sees halfop enabled but protect
			// and owner disabled.
			if (HasChanServPrivilege("AOP"))
			{
				MenuItem myModesMenu = GetOrAddChanServSubmenu(chanServMenu, "My Modes");
				AddDynamicChanServMenuItem(myModesMenu, "Op Me", delegate
				{
					RunNamedNickAction(net, "ChanServ op", target, delegate
					{
						// The returned task of SetModesAsync is not awaited, so the action
						// delegate finishes as soon as the request is started.
						net.Client.SetModesAsync(channel, "+o", new string[1] { who });
					});
				}, enabled: true, "Gives yourself channel operator status.");
				AddDynamicChanServMenuItem(myModesMenu, "Deop Me", delegate
				{
					RunNamedNickAction(net, "ChanServ deop", target, delegate
					{
						net.Client.SetModesAsync(channel, "-o", new string[1] { who });
					});
				}, enabled: true, "Removes your own channel operator status.");
				AddDynamicChanServMenuItem(myModesMenu, "Voice Me", delegate
				{
					RunNamedNickAction(net, "ChanServ voice", target, delegate
					{
						net.Client.SetModesAsync(channel, "+v", new string[1] { who });
					});
				}, enabled: true, "Gives yourself voice, letting you speak in a moderated (+m) channel.");
				AddDynamicChanServMenuItem(myModesMenu, "Devoice Me", delegate
				{
					RunNamedNickAction(net, "ChanServ devoice", target, delegate
					{
						net.Client.SetModesAsync(channel, "-v", new string[1] { who });
					});
				}, enabled: true, "Removes your own voice status.");
				AddDynamicChanServMenuItem(myModesMenu, "Halfop Me", delegate
				{
					RunNamedNickAction(net, "ChanServ halfop", target, delegate
					{
						net.Client.SetModesAsync(channel, "+h", new string[1] { who });
					});
				}, isDalnet | isAtheme | isAnope, "Gives yourself half-operator status - a lighter privilege tier below full op.");
				AddDynamicChanServMenuItem(myModesMenu, "Dehalfop Me", delegate
				{
					RunNamedNickAction(net, "ChanServ dehalfop", target, delegate
					{
						net.Client.SetModesAsync(channel, "-h", new string[1] { who });
					});
				}, isDalnet | isAtheme | isAnope, "Removes your own half-operator status.");
				AddDynamicChanServMenuItem(myModesMenu, "Protect Me", delegate
				{
					RunNamedNickAction(net, "ChanServ protect", target, delegate
					{
						net.Client.SetModesAsync(channel, "+a", new string[1] { who });
					});
				}, isAnope && HasChanServPrivilege("SOP"), "Gives yourself protected status - shields you from being kicked by ordinary ops.");
				AddDynamicChanServMenuItem(myModesMenu, "Deprotect Me", delegate
				{
					RunNamedNickAction(net, "ChanServ deprotect", target, delegate
					{
						net.Client.SetModesAsync(channel, "-a", new string[1] { who });
					});
				}, isAnope && HasChanServPrivilege("SOP"), "Removes your own protected status.");
				AddDynamicChanServMenuItem(myModesMenu, "Owner Me", delegate
				{
					RunNamedNickAction(net, "ChanServ owner", target, delegate
					{
						net.Client.SetModesAsync(channel, "+q", new string[1] { who });
					});
				}, isAnope && HasChanServPrivilege("Founder"), "Gives yourself owner status - the highest privilege tier on this channel.");
				AddDynamicChanServMenuItem(myModesMenu, "Deowner Me", delegate
				{
					RunNamedNickAction(net, "ChanServ deowner", target, delegate
					{
						net.Client.SetModesAsync(channel, "-q", new string[1] { who });
					});
				}, isAnope && HasChanServPrivilege("Founder"), "Removes your own owner status.");
			}
			// Info and Access List pass sendToServer: false together with a preview string. For
			// Info, the preview comes from ChanServCommands.InfoAllSafe while the request itself
			// goes through RegistrationInfoAsync.
			AddDynamicChanServMenuItem(chanServMenu, "Info", delegate
			{
				RunNamedChanServCommand(net, "ChanServ info", channel, "ChanServ info (no secret metadata or auth codes)", () => net.Client.RegistrationInfoAsync(channel), sendToServer: false, ChanServCommands.InfoAllSafe(channel));
			}, enabled: true, "Shows this channel's registration details - founder, registration date, settings, etc.");
			AddDynamicChanServMenuItem(chanServMenu, "Access List", delegate
			{
				RunNamedChanServCommand(net, "ChanServ access list", channel, "ChanServ access list (raw list retrieval)", () => net.Client.RequestChanServAccessListAsync(channel), sendToServer: false, ChanServCommands.AccessList(channel));
			}, enabled: true, "Shows everyone with access to this channel and their access level.");
			// Three Register entries share one purpose and differ in runner and enable condition:
			// Anope uses the named-nick path, DALnet uses RunDalnetCommand, and the remaining case
			// uses the named-nick path under a header without the ellipsis. Together the three
			// conditions cover every combination of isAnope and isDalnet, so at least one of them
			// is enabled.
			AddDynamicChanServMenuItem(chanServMenu, "Register Channel...", delegate
			{
				RunNamedNickAction(net, "ChanServ register", "ChanServ", delegate
				{
					net.Client.RegisterChannelAsync(channel);
				});
			}, isAnope, "Registers this channel with ChanServ, making you its founder.");
			AddDynamicChanServMenuItem(chanServMenu, "Register Channel...", delegate
			{
				RunDalnetCommand("ChanServ register", channel, () => net.Client.RegisterChannelAsync(channel));
			}, isDalnet, "Registers this channel with ChanServ, making you its founder.");
			AddDynamicChanServMenuItem(chanServMenu, "Register Channel", delegate
			{
				RunNamedNickAction(net, "ChanServ register", "ChanServ", delegate
				{
					net.Client.RegisterChannelAsync(channel);
				});
			}, !isAnope && !isDalnet, "Registers this channel with ChanServ, making you its founder.");
			// Invite Me and Set Topic need AOP. Set Topic's lambda reads TextInput.Text when the
			// runner invokes it, not when the menu is built.
			AddDynamicChanServMenuItem(chanServMenu, "Invite Me", delegate
			{
				RunNamedNickAction(net, "ChanServ invite", target, delegate
				{
					net.Client.InviteMeAsync(channel);
				});
			}, HasChanServPrivilege("AOP"), "Invites you into this channel - useful if it's invite-only (+i) and you're not in it.");
			AddDynamicChanServMenuItem(chanServMenu, "Set Topic...", delegate
			{
				RunChanServTextCommand(net, channel, "Channel topic", "Set Channel Topic", null, () => net.Client.SetTopicAsync(channel, TextInput.Text));
			}, HasChanServPrivilege("AOP"), "Changes this channel's topic through ChanServ.");
			// HOP list management for AOP and up on DALnet, Atheme or Anope. Add and Del append
			// whatever the input box holds after the ADD or DEL keyword.
			if (HasChanServPrivilege("AOP") && (isDalnet || isAtheme || isAnope))
			{
				MenuItem hopMenu = GetOrAddChanServSubmenu(chanServMenu, "HOP List");
				AddDynamicChanServMenuItem(hopMenu, "List", delegate
				{
					RunNamedChanServCommand(net, "ChanServ HOP list", channel, "ChanServ HOP list", () => net.Client.SendChatServAsync(ChanServCommands.HopList(channel)), sendToServer: false, ChanServCommands.HopList(channel));
				}, enabled: true, "Shows everyone on the HOP (Half-Op) access list for this channel.");
				AddDynamicChanServMenuItem(hopMenu, "Add...", delegate
				{
					RunChanServTextCommand(net, channel, "HOP target", dalnet: false, () => net.Client.SendChatServAsync("HOP " + channel + " ADD " + TextInput.Text));
				}, enabled: true, "Adds someone to the HOP list - they'll automatically get half-op status when they join.");
				AddDynamicChanServMenuItem(hopMenu, "Del...", delegate
				{
					RunChanServTextCommand(net, channel, "HOP target", dalnet: false, () => net.Client.SendChatServAsync("HOP " + channel + " DEL " + TextInput.Text));
				}, enabled: true, "Removes someone from the HOP list.");
			}
			// DALnet-only block for AOP and up. Any AOP may view the Manager list and XFlags,
			// while changing either needs Founder. Mass Deop is created in this block but is added
			// to the top-level menu.
			if (isDalnet && HasChanServPrivilege("AOP"))
			{
				MenuItem managerMenu = GetOrAddChanServSubmenu(chanServMenu, "Manager List");
				AddDynamicChanServMenuItem(managerMenu, "List", delegate
				{
					RunNamedChanServCommand(net, "ChanServ MANAGER list", channel, "ChanServ MANAGER list", () => net.Client.SendChatServAsync("MANAGER " + channel + " LIST"), sendToServer: false, "MANAGER " + channel + " LIST");
				}, enabled: true, "Shows everyone with Manager access - a tier above SOP with nearly full channel control.");
				// The detailed entry appends L to the LIST command. Both list entries share the
				// action name and differ only in the preview and the command sent.
				AddDynamicChanServMenuItem(managerMenu, "List (detailed)", delegate
				{
					RunNamedChanServCommand(net, "ChanServ MANAGER list", channel, "ChanServ MANAGER list L", () => net.Client.SendChatServAsync("MANAGER " + channel + " LIST L"), sendToServer: false, "MANAGER " + channel + " LIST L");
				}, enabled: true, "Same as List, but also shows who added each entry and when.");
				AddDynamicChanServMenuItem(managerMenu, "Add...", delegate
				{
					RunChanServTextCommand(net, channel, "MANAGER target", dalnet: false, () => net.Client.SendChatServAsync("MANAGER " + channel + " ADD " + TextInput.Text));
				}, HasChanServPrivilege("Founder"), "Grants someone Manager access - full channel control except transferring founder, setting a successor, or dropping the channel.");
				AddDynamicChanServMenuItem(managerMenu, "Remove...", delegate
				{
					RunChanServTextCommand(net, channel, "MANAGER target", dalnet: false, () => net.Client.SendChatServAsync("MANAGER " + channel + " DEL " + TextInput.Text));
				}, HasChanServPrivilege("Founder"), "Removes someone's Manager access.");
				// The wipe asks for the word CLEAR in the input box. The comparison ignores case,
				// so "clear" also passes; anything else sets a status message and returns a
				// completed task without sending.
				AddDynamicChanServMenuItem(managerMenu, "Wipe Entire List...", delegate
				{
					RunChanServTextCommand(net, channel, "Type CLEAR to wipe every MANAGER entry on " + channel, dalnet: false, delegate
					{
						if (!string.Equals(TextInput.Text, "CLEAR", StringComparison.OrdinalIgnoreCase))
						{
							StatusMessage.Text = "Type CLEAR exactly to wipe the Manager list";
							return Task.CompletedTask;
						}
						return net.Client.SendChatServAsync("MANAGER " + channel + " CLEAR");
					});
				}, HasChanServPrivilege("Founder"), "Removes everyone from the Manager list at once.");
				// XFlags is a second DALnet submenu: viewing is open to this block, and the three
				// changing entries need Founder.
				MenuItem xflagsMenu = GetOrAddChanServSubmenu(chanServMenu, "XFlags");
				AddDynamicChanServMenuItem(xflagsMenu, "View Current Settings", delegate
				{
					RunNamedChanServCommand(net, "ChanServ XFlags list", channel, "ChanServ XFlags list", () => net.Client.SendChatServAsync("XFLAGS " + channel + " LIST"), sendToServer: false, "XFLAGS " + channel + " LIST");
				}, enabled: true, "Shows this channel's current extended flags (anti-flood/anti-abuse settings).");
				AddDynamicChanServMenuItem(xflagsMenu, "Reset to Default", delegate
				{
					// RunChanServNamedOnlyCommand gets a description and the raw command text. Its
					// delegate starts SendChatServAsync without awaiting it.
					RunChanServNamedOnlyCommand(net, "Reset XFlags to defaults on " + channel, delegate
					{
						net.Client.SendChatServAsync("XFLAGS " + channel + " DEFAULT");
					}, "XFLAGS " + channel + " DEFAULT");
				}, HasChanServPrivilege("Founder"), "Resets every extended flag back to its default value.");
				AddDynamicChanServMenuItem(xflagsMenu, "Set to Recommended (anti-flood)", delegate
				{
					RunChanServNamedOnlyCommand(net, "Set recommended XFlags on " + channel, delegate
					{
						net.Client.SendChatServAsync("XFLAGS " + channel + " RECOMMENDED");
					}, "XFLAGS " + channel + " RECOMMENDED");
				}, HasChanServPrivilege("Founder"), "Applies DALnet's recommended flag preset for a channel that's actively being flooded or abused.");
				// The custom prompt is modal, and Cancel or a blank entry sends nothing. The
				// trimmed text is appended verbatim after SET, so "REPEATBAN=ON FLOODPRO=ON" for
				// #chan sends XFLAGS #chan SET REPEATBAN=ON FLOODPRO=ON, and the same string
				// serves as the preview.
				AddDynamicChanServMenuItem(xflagsMenu, "Set Custom...", delegate
				{
					TextPromptWindow textPromptWindow = new TextPromptWindow("Set XFlags", "Enter flag settings as FLAG=VALUE pairs, space-separated. Example: REPEATBAN=ON FLOODPRO=ON BANONHICCUP=ON", "", null)
					{
						Owner = this
					};
					if (textPromptWindow.ShowDialog() == true && !string.IsNullOrWhiteSpace(textPromptWindow.TextValue))
					{
						string pairs = textPromptWindow.TextValue.Trim();
						RunChanServNamedOnlyCommand(net, "Set XFlags on " + channel, delegate
						{
							net.Client.SendChatServAsync("XFLAGS " + channel + " SET " + pairs);
						}, "XFLAGS " + channel + " SET " + pairs);
					}
				}, HasChanServPrivilege("Founder"), "Sets one or more extended flags to specific values.");
				// Mass Deop sends XOP #chan DEOP, and no confirmation dialog is added here beyond
				// whatever the runner does.
				AddDynamicChanServMenuItem(chanServMenu, "Mass Deop Channel...", delegate
				{
					RunChanServNamedOnlyCommand(net, "Mass deop " + channel, delegate
					{
						net.Client.SendChatServAsync("XOP " + channel + " DEOP");
					}, "XOP " + channel + " DEOP");
				}, enabled: true, "Removes operator status from every opped user in the channel at once.");
			}
			// SOP and up: the AKick submenu, an Atheme-only Bans submenu, and several top-level
			// items whose enable flags depend on the services software.
			if (HasChanServPrivilege("SOP"))
			{
				MenuItem akickMenu = GetOrAddChanServSubmenu(chanServMenu, "AKick");
				AddDynamicChanServMenuItem(akickMenu, "List", delegate
				{
					RunNamedChanServCommand(net, "ChanServ AKick list", channel, "ChanServ AKick list", () => net.Client.RequestAkickListAsync(channel), sendToServer: false, ChanServCommands.AKickList(channel));
				}, enabled: true, "Shows everyone auto-kicked/banned from this channel by ChanServ.");
				AddDynamicChanServMenuItem(akickMenu, "Add...", delegate
				{
					RunChanServTextCommand(net, channel, "AKick target", dalnet: true, () => net.Client.SendChatServAsync("XOP xop " + channel + " ADD " + TextInput.Text));
				}, enabled: true, "Adds someone to the auto-kick list - ChanServ will automatically kick and ban them if they join.");
				AddDynamicChanServMenuItem(akickMenu, "Del...", delegate
				{
					RunChanServTextCommand(net, channel, "AKick target", dalnet: true, () => net.Client.SendChatServAsync("XOP xop " + channel + " DEL " + TextInput.Text));
				}, enabled: true, "Removes someone from the auto-kick list.");
				if (isAtheme)
				{
					// The Atheme Bans submenu's Clear All uses the same typed-CLEAR guard as the
					// Manager wipe.
					MenuItem bansMenu = GetOrAddChanServSubmenu(chanServMenu, "Bans");
					AddDynamicChanServMenuItem(bansMenu, "Search...", delegate
					{
						RunChanServTextCommand(net, channel, "Ban mask", dalnet: false, () => net.Client.SendChatServAsync("BANS " + channel + " SEARCH " + TextInput.Text));
					}, enabled: true, "Searches this channel's ban list for a nick or hostmask.");
					AddDynamicChanServMenuItem(bansMenu, "Clear All...", delegate
					{
						RunChanServTextCommand(net, channel, "Type CLEAR to remove every ban on " + channel, dalnet: false, delegate
						{
							if (!string.Equals(TextInput.Text, "CLEAR", StringComparison.OrdinalIgnoreCase))
							{
								StatusMessage.Text = "Type CLEAR exactly to remove every ban";
								return Task.CompletedTask;
							}
							return net.Client.SendChatServAsync("BANS " + channel + " CLEAR");
						});
					}, enabled: true, "Removes every ban currently set on this channel, all at once.");
				}
				// The command depends on the software: DALnet sends XOP xop #chan COUNT, Atheme
				// sends AKICK #chan COUNT, anything else sends ChanServCommands.AccessCount. The
				// same ternary is written twice, once for the send and once for the preview, so
				// any edit to one must be repeated in the other.
				AddDynamicChanServMenuItem(chanServMenu, "Count", delegate
				{
					RunNamedChanServCommand(net, "ChanServ AKick count", channel, "ChanServ AKick count", () => net.Client.SendChatServAsync((isDalnet ? ("XOP xop " + channel + " COUNT") : (isAtheme ? ("AKICK " + channel + " COUNT") : ChanServCommands.AccessCount(channel)))), sendToServer: false, isDalnet ? ("XOP xop " + channel + " COUNT") : (isAtheme ? ("AKICK " + channel + " COUNT") : ChanServCommands.AccessCount(channel)));
				}, isDalnet || isAtheme, "Shows how many entries are on this channel's access list.");
				AddDynamicChanServMenuItem(chanServMenu, "Get Key", delegate
				{
					// The delegate starts the send and returns Task.CompletedTask at once, so the
					// runner treats the action as finished before the send completes and never
					// sees its result. Atheme uses GETKEY; Anope uses INFO #chan ALL.
					RunNamedChanServCommand(net, "ChanServ get key", channel, "ChanServ get key", delegate
					{
						net.Client.SendChatServAsync((isAtheme ? ("GETKEY " + channel) : (isAnope ? ("INFO " + channel + " ALL") : ChanServCommands.GetKey(channel))));
						return Task.CompletedTask;
					}, sendToServer: false, isAtheme ? ("GETKEY " + channel) : (isAnope ? ("INFO " + channel + " ALL") : ChanServCommands.GetKey(channel)));
				}, isAtheme || isAnope, "Shows this channel's current key (password), if one is set.");
				AddDynamicChanServMenuItem(chanServMenu, "Channel Status", delegate
				{
					// On Atheme, FLAGS and TEMPLATE LIST are sent one after the other without
					// awaiting; otherwise ChanServCommands.Status is sent. Unlike the neighbouring
					// items, no preview string is passed.
					RunNamedChanServCommand(net, "ChanServ channel status", channel, "ChanServ channel status", delegate
					{
						if (isAtheme)
						{
							net.Client.SendChatServAsync("FLAGS " + channel);
							net.Client.SendChatServAsync("TEMPLATE " + channel + " LIST");
						}
						else
						{
							net.Client.SendChatServAsync(ChanServCommands.Status(channel));
						}
						return Task.CompletedTask;
					}, sendToServer: false);
				}, isAtheme || isAnope, "Shows a summary of this channel's current status/settings.");
				AddDynamicChanServMenuItem(chanServMenu, "Sync Channel", delegate
				{
					// Atheme sends SYNC #chan and Anope sends SET #chan SYNC; the same expression
					// is repeated for the preview.
					RunNamedChanServCommand(net, "ChanServ sync channel", channel, "ChanServ sync channel", () => net.Client.SendChatServAsync((isAtheme ? ("SYNC " + channel) : ("SET " + channel + " SYNC"))), sendToServer: false, isAtheme ? ("SYNC " + channel) : ("SET " + channel + " SYNC"));
				}, isAtheme || isAnope, "Re-applies channel modes to match everyone's actual access level - fixes drift after manual mode changes.");
				AddDynamicChanServMenuItem(chanServMenu, "Mass Kick (evacuate channel)...", delegate
				{
					// DALnet only. A Yes/No warning comes first, and only Yes reaches
					// RunChanServNamedOnlyCommand, which sends XOP #chan OPOFF.
					string warning = "This relinquishes ops to ChanServ, then kicks and bans each user currently on " + channel + ".\n\nCannot be undone without an IRCop's help. Continue?";
					if (MessageBox.Show(warning, "Mass kick " + channel, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
					{
						RunChanServNamedOnlyCommand(net, "Mass kick " + channel, delegate
						{
							net.Client.SendChatServAsync("XOP " + channel + " OPOFF");
						}, "XOP " + channel + " OPOFF");
					}
				}, isDalnet, "Emergency only: evacuates the entire channel by kicking and banning everyone, then locking it. Cannot be undone without an IRCop's help.");
			}
			// Everything after this point in the no-nick branch is Founder-only; lower ranks get
			// the menu as it has been built so far.
			if (!HasChanServPrivilege("Founder"))
			{
				return chanServMenu;
			}
			// Set options are built three ways. Anope gets a Set submenu of prompts and toggles;
			// any non-DALnet network, whether Atheme or undetected software, gets the Atheme-style
			// Set submenu; DALnet gets one free-form Set item.
			if (isAnope)
			{
				MenuItem setMenu = GetOrAddChanServSubmenu(chanServMenu, "Set");
				AddDynamicChanServMenuItem(setMenu, "Description...", delegate
				{
					// The Anope text settings append the input box text after SET #chan and the
					// option keyword: DESC, URL or EMAIL.
					RunChanServTextCommand(net, channel, "Description", "Channel description", false, () => net.Client.SendChatServAsync("SET " + channel + " DESC " + TextInput.Text));
				}, enabled: true, "Sets the description shown for this channel in LIST and INFO.");
				AddDynamicChanServMenuItem(setMenu, "Mode Lock...", delegate
				{
					// Mode Lock goes through the separate modes runner instead of the plain text
					// prompt.
					RunChanServModesCommand(net, channel, "Mode Lock", " MLOCK");
				}, enabled: true, "Locks specific channel modes on or off - ChanServ automatically re-applies them if anyone tries to change them.");
				AddDynamicChanServMenuItem(setMenu, "URL...", delegate
				{
					RunChanServTextCommand(net, channel, "URL", "Channel URL", false, () => net.Client.SendChatServAsync("SET " + channel + " URL " + TextInput.Text));
				}, enabled: true, "Sets a URL associated with this channel, shown in INFO.");
				AddDynamicChanServMenuItem(setMenu, "Email...", delegate
				{
					RunChanServTextCommand(net, channel, "Email", "Channel contact email", false, () => net.Client.SendChatServAsync("SET " + channel + " EMAIL " + TextInput.Text));
				}, enabled: true, "Sets a contact email associated with this channel.");
				// Each toggle gets a label, a command builder from AnopeCommands and a tooltip.
				// The Atheme block below also passes the option keyword.
				AddChanServSetBoolMenuItem(setMenu, net, channel, "Keep Topic", AnopeCommands.SetKeepTopic, "When on, the topic is remembered and restored even if the channel empties out completely.");
				AddChanServSetBoolMenuItem(setMenu, net, channel, "Private", AnopeCommands.SetPrivate, "When on, hides this channel from the LIST command.");
				AddChanServSetBoolMenuItem(setMenu, net, channel, "Restricted", AnopeCommands.SetRestricted, "When on, only people with access can join this channel at all.");
				AddChanServSetBoolMenuItem(setMenu, net, channel, "Secure", AnopeCommands.SetSecure, "When on, only hostmasks on the access list can gain status - stricter channel security.");
				AddChanServSetBoolMenuItem(setMenu, net, channel, "Secure Ops", AnopeCommands.SetSecureOps, "When on, only people with real access can be opped - even by other ops.");
				AddChanServSetBoolMenuItem(setMenu, net, channel, "Peace", AnopeCommands.SetPeace, "When on, users can't use ChanServ commands against others who outrank them.");
				AddChanServSetBoolMenuItem(setMenu, net, channel, "Persist", AnopeCommands.SetPersist, "When on, the channel stays alive (keeping modes/topic) even when completely empty.");
				MenuItem entryMsgMenu = GetOrAddChanServSubmenu(chanServMenu, "Entry Message");
				AddDynamicChanServMenuItem(entryMsgMenu, "List", delegate
				{
					RunNamedChanServCommand(net, "ChanServ entry message list", channel, "ChanServ entry message list", () => net.Client.SendChatServAsync("SET " + channel + " ENTRYMSG LIST"), sendToServer: false, "SET " + channel + " ENTRYMSG LIST");
				}, enabled: true, "Shows the messages currently sent to people when they join this channel.");
				AddDynamicChanServMenuItem(entryMsgMenu, "Add...", delegate
				{
					RunChanServTextCommand(net, channel, "Entry message", "Added entry message", clearAfterSend: true, () => net.Client.SendChatServAsync("SET " + channel + " ENTRYMSG ADD " + TextInput.Text));
				}, enabled: true, "Adds a message that's automatically sent to people when they join this channel.");
				AddDynamicChanServMenuItem(entryMsgMenu, "Delete...", delegate
				{
					// The extra delegate validates before sending. It returns an error text when
					// the input is not an integer and null otherwise, so "2" passes and "two" is
					// refused with "Enter the entry message number first".
					RunChanServTextCommand(net, channel, "Entry message number", "Deleted entry message", clearAfterSend: true, () => net.Client.SendChatServAsync("SET " + channel + " ENTRYMSG DEL " + TextInput.Text), () => !int.TryParse(TextInput.Text, out var _) ? "Enter the entry message number first" : null);
				}, enabled: true, null);
			}
			else if (!isDalnet)
			{
				MenuItem setMenu = GetOrAddChanServSubmenu(chanServMenu, "Set");
				// Value items take a header, a prompt, the SET keyword and a tooltip. Entry
				// Message, URL and Email pass clearAfterSend: true; Mode Lock, Anti-flood, Prefix
				// and Property do not pass it.
				AddChanServSetValueMenuItem(setMenu, net, channel, "Entry Message", "Message shown to people when they join", "ENTRYMSG", "Sets a message automatically sent to people when they join this channel.", clearAfterSend: true);
				AddChanServSetValueMenuItem(setMenu, net, channel, "Mode Lock", "Modes to lock (e.g. +nt-l)", "MLOCK", "Locks specific channel modes on or off - ChanServ automatically re-applies them if anyone tries to change them.");
				AddChanServSetValueMenuItem(setMenu, net, channel, "URL", "Channel URL", "URL", "Sets a URL associated with this channel, shown in INFO.", clearAfterSend: true);
				AddChanServSetValueMenuItem(setMenu, net, channel, "Email", "Channel contact email", "EMAIL", "Sets a contact email associated with this channel.", clearAfterSend: true);
				AddChanServSetValueMenuItem(setMenu, net, channel, "Anti-flood", "Action to take (e.g. KICKBAN, QUIET) or OFF", "ANTIFLOOD", "Sets what happens automatically to someone who floods this channel.");
				AddChanServSetValueMenuItem(setMenu, net, channel, "Prefix", "Fantasy-command prefix (e.g. !)", "PREFIX", "Sets the prefix character used for fantasy commands (ChanServ commands typed in-channel, like !op).");
				AddChanServSetValueMenuItem(setMenu, net, channel, "Property", "Property name and value (e.g. mykey myvalue)", "PROPERTY", "Sets a custom metadata property on this channel.");
				AddChanServSetBoolMenuItem(setMenu, net, channel, "Fantasy", AthemeCommands.SetFantasy, "When on, lets people type ChanServ commands directly in the channel using the fantasy prefix, instead of messaging ChanServ.", "FANTASY");
				AddChanServSetBoolMenuItem(setMenu, net, channel, "Keep Topic", AthemeCommands.SetKeepTopic, "When on, the topic is remembered and restored even if the channel empties out completely.", "KEEPTOPIC");
				AddChanServSetBoolMenuItem(setMenu, net, channel, "No Sync", AthemeCommands.SetNoSync, "When on, ChanServ won't automatically fix people's modes to match their access level.", "NOSYNC");
				AddChanServSetBoolMenuItem(setMenu, net, channel, "Private", AthemeCommands.SetPrivate, "When on, hides this channel from the LIST command.", "PRIVATE");
				AddChanServSetBoolMenuItem(setMenu, net, channel, "Restricted", AthemeCommands.SetRestricted, "When on, only people with access can join this channel at all.", "RESTRICTED");
				AddChanServSetBoolMenuItem(setMenu, net, channel, "Secure", AthemeCommands.SetSecure, "When on, only hostmasks on the access list can gain status - stricter channel security.", "SECURE");
				AddChanServSetBoolMenuItem(setMenu, net, channel, "Topic Lock", AthemeCommands.SetTopicLock, "When on, only people with access can change the topic.", "TOPICLOCK");
				AddChanServSetBoolMenuItem(setMenu, net, channel, "Verbose", AthemeCommands.SetVerbose, "When on, ChanServ announces actions (kicks, bans, etc.) to the channel instead of doing them silently.", "VERBOSE");
			}
			else
			{
				// On DALnet the input text follows SET #chan directly, so typing "MLOCK +nt" sends
				// SET #chan MLOCK +nt.
				AddDynamicChanServMenuItem(chanServMenu, "Set...", delegate
				{
					RunChanServTextCommand(net, channel, "SET option and value (OPTION VALUE)", "Updated channel settings", false, () => net.Client.SendChatServAsync("SET " + channel + " " + TextInput.Text));
				}, enabled: true, "Changes a channel setting - type the option name and value, e.g. \"MLOCK +nt\".");
			}
			// Recover needs Atheme. Suspend and Unsuspend need Anope plus IsOper, and Close and
			// Reopen need Atheme plus IsOper. All of them sit in the Founder-only part, so an oper
			// who is not the channel's founder does not get them from this menu.
			AddDynamicChanServMenuItem(chanServMenu, "Recover Channel...", delegate
			{
				RunChanServNamedOnlyCommand(net, "Recover " + channel, delegate
				{
					net.Client.SendChatServAsync("RECOVER " + channel);
				}, "RECOVER " + channel);
			}, isAtheme, "Forcibly reclaims this channel - deopping everyone else, clearing lockout modes, and giving you ops.");
			AddDynamicChanServMenuItem(chanServMenu, "Suspend Channel...", delegate
			{
				RunOperCommand(net, "Suspend " + channel, "Type the suspend reason", channel, delegate
				{
					// The reason is appended only when the input box is not empty, so a blank
					// reason sends just SUSPEND #chan. Close, by contrast, always appends a space
					// and the text.
					net.Client.SendChatServAsync("SUSPEND " + channel + ((TextInput.Text.Length > 0) ? (" " + TextInput.Text) : ""));
				});
			}, isAnope && net.Client.IsOper, "Oper-only. Freezes this channel, preserving its data but preventing it from being used until unsuspended.");
			AddDynamicChanServMenuItem(chanServMenu, "Unsuspend Channel", delegate
			{
				RunOperCommand(net, "Unsuspend " + channel, null, channel, delegate
				{
					net.Client.SendChatServAsync("UNSUSPEND " + channel);
				});
			}, isAnope && net.Client.IsOper, "Oper-only. Lifts a suspension placed on this channel.");
			AddDynamicChanServMenuItem(chanServMenu, "Close Channel...", delegate
			{
				RunOperCommand(net, "Close " + channel, "Type the close reason", channel, delegate
				{
					net.Client.SendChatServAsync("CLOSE " + channel + " " + TextInput.Text);
				});
			}, isAtheme && net.Client.IsOper, "Oper-only (needs the chan:admin privilege specifically). Prevents the channel from being used - anyone who joins is immediately kickbanned. Cannot be dropped or transferred while closed.");
			AddDynamicChanServMenuItem(chanServMenu, "Reopen Channel", delegate
			{
				RunOperCommand(net, "Reopen " + channel, null, channel, delegate
				{
					net.Client.SendChatServAsync("OPEN " + channel);
				});
			}, isAtheme && net.Client.IsOper, "Oper-only (needs the chan:admin privilege specifically). Reopens a channel that was previously closed.");
			AddDynamicChanServMenuItem(chanServMenu, "Drop Channel...", delegate
			{
				// The awaiter is created before the confirmation dialog but started only after the
				// user agrees; answering No leaves it unstarted.
				StandardFounderActionAwaiter standardFounderActionAwaiter = new StandardFounderActionAwaiter(displayBuffer, net, "Unregister " + channel);
				// Each double quote in the channel name is doubled, so a"b becomes a""b. The
				// escaped form goes into the concealed confirmation request and the DROP line,
				// while the tombstone and the state removal use the name as it is.
				string escaped = channel.Replace("\"", "\"\"");
				// The dialog defaults to No, so pressing Enter without choosing does not drop the
				// channel.
				if (MessageBox.Show("This permanently unregisters " + channel + ".\n\nThe channel stays open, but its founder, access list, and settings are wiped. Cannot be undone.", "Confirm channel drop", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) == MessageBoxResult.Yes)
				{
					// Order matters from here: the concealed confirmation request, the tombstone,
					// the concealed command line and the local state removal all happen before
					// DROP is sent. The channel therefore already looks dropped locally while the
					// request is in flight. The discard means this call's task is neither awaited
					// nor observed.
					_ = net.Client.ConcealChanServDropConfirmationRequestAsync(channel, escaped);
					net.QueueChannelRegistrationDropTombstone(channel);
					RequestTextCorrection(OpenMessageTopicLogs(), net, displayBuffer, ChanServCommands.DropConcealed(channel));
					net.ClearRuntimeSnapshotState();
					net.RemoveChannelStateForAction(channel, "ChanServ drop");
					net.Client.InvalidateRuntimeSnapshot();
					// The returned session id is kept so that the continuation can finish exactly
					// this correction session on success.
					long correctionSession = net.MarkTransientSessionCorrection(updateSnapshot: true, clearStaleAdditions: true);
					standardFounderActionAwaiter.Start(string.Format("ChanServ drop for {0} failed", channel));
					StatusMessage.Text = "Drop channel: waiting for " + channel + " to leave the live channel list";
					// The send is not awaited; the continuation handles both outcomes.
					net.Client.SendChatServAsync("DROP " + escaped).ContinueWith(delegate(Task<bool> task)
					{
						bool result;
						// Reading Result of a faulted or canceled task throws, and the catch turns
						// that into false, so an exception is handled the same way as a false
						// reply.
						try
						{
							result = task.Result;
						}
						catch
						{
							result = false;
						}
						// ContinueWith is called without a scheduler, so the continuation may run
						// off the UI thread. The buffer, tombstone and awaiter work is therefore
						// posted back through the window's Dispatcher.
						Dispatcher.BeginInvoke((Action)delegate
						{
							// On failure the steps taken before the send are undone in turn: the
							// tombstone and the confirmation request are cleared, the concealed
							// line is withdrawn with a Not sent note, and the awaiter fails with
							// the same message it was started with.
							if (!result)
							{
								net.ClearChannelRegistrationDropTombstone(channel);
								net.Client.ClearChanServDropConfirmationRequest(channel);
								ClearRequestedTextCorrection(net, displayBuffer);
								standardFounderActionAwaiter.Fail(string.Format("ChanServ drop for {0} failed", channel));
							}
							else
							{
								// On success only the correction session is finished. Completion
								// of the drop itself is left to the awaiter started above,
								// matching the status text that waits for the channel to leave the
								// live list.
								net.TryFinishTransientCorrectionSession(correctionSession);
							}
						});
					});
				}
			}, enabled: true, "Permanently unregisters this channel - it stays open, but loses its founder, access list, and settings. Cannot be undone.");
			return chanServMenu;
		}
		// From here on targetNick is non-null, and every item acts on that person.
		AddDynamicChanServMenuItem(chanServMenu, "Access", delegate
		{
			RunNamedNickAction(net, "ChanServ access", target, delegate
			{
				// The outer RunNamedNickAction receives a delegate that itself calls
				// RunChanServNamedOnlyCommand with ChanServCommands.Access(channel, targetNick).
				RunChanServNamedOnlyCommand(net, "ChanServ single-entry access", ChanServCommands.Access(channel, targetNick));
			});
		}, enabled: true, "Shows this person's access level on the channel.");
		// Why Opped prompts for an optional entry, and Cancel sends nothing. The preview depends
		// on the software: DALnet gets WHY with the entry appended only when one is typed, Atheme
		// gets WHY without it, and anything else gets ACCESS #chan LIST.
		AddDynamicChanServMenuItem(chanServMenu, "Why Opped", delegate
		{
			TextPromptWindow textPromptWindow = new TextPromptWindow("Why Opped", "Optional: which ChanServ access entry should DALnet explain? Leave blank to explain the current status.", "", null)
			{
				Owner = this
			};
			if (textPromptWindow.ShowDialog() == true)
			{
				RunNamedChanServCommand(net, "ChanServ why", channel, "ChanServ why", () => net.Client.ChanServWhyAsync(channel, targetNick, textPromptWindow.TextValue), sendToServer: false, isDalnet ? ("WHY " + channel + " " + targetNick + ((textPromptWindow.TextValue.Length > 0) ? (" " + textPromptWindow.TextValue) : "")) : (isAtheme ? ("WHY " + channel + " " + targetNick) : ("ACCESS " + channel + " LIST")));
			}
		}, isDalnet | isAtheme, "Explains why this person currently has the status they have (which access entry granted it).");
		// Op and Deop are always added but enabled only from AOP up; the remaining per-nick groups
		// below are added only when the rank allows.
		AddDynamicChanServMenuItem(chanServMenu, "Op", delegate
		{
			RunNamedNickAction(net, "ChanServ op", target, delegate
			{
				net.Client.SetModesAsync(channel, "+o", new string[1] { targetNick });
			});
		}, HasChanServPrivilege("AOP"), "Gives this person channel operator status.");
		AddDynamicChanServMenuItem(chanServMenu, "Deop", delegate
		{
			RunNamedNickAction(net, "ChanServ deop", target, delegate
			{
				net.Client.SetModesAsync(channel, "-o", new string[1] { targetNick });
			});
		}, HasChanServPrivilege("AOP"), "Removes this person's channel operator status.");
		// AOP block: protect needs Anope and SOP, owner needs Anope and Founder, and the Kick
		// submenu needs Atheme or Anope.
		if (HasChanServPrivilege("AOP"))
		{
			if (isAnope && HasChanServPrivilege("SOP"))
			{
				AddDynamicChanServMenuItem(chanServMenu, "Protect", delegate
				{
					RunNamedNickAction(net, "ChanServ protect", target, delegate
					{
						net.Client.SetModesAsync(channel, "+a", new string[1] { targetNick });
					});
				}, enabled: true, "Gives this person protected status - shields them from being kicked by ordinary ops.");
				AddDynamicChanServMenuItem(chanServMenu, "Deprotect", delegate
				{
					RunNamedNickAction(net, "ChanServ deprotect", target, delegate
					{
						net.Client.SetModesAsync(channel, "-a", new string[1] { targetNick });
					});
				}, enabled: true, "Removes this person's protected status.");
			}
			if (isAnope && HasChanServPrivilege("Founder"))
			{
				AddDynamicChanServMenuItem(chanServMenu, "Owner", delegate
				{
					RunNamedNickAction(net, "ChanServ owner", target, delegate
					{
						net.Client.SetModesAsync(channel, "+q", new string[1] { targetNick });
					});
				}, enabled: true, "Gives this person owner status - the highest privilege tier on this channel.");
				AddDynamicChanServMenuItem(chanServMenu, "Deowner", delegate
				{
					RunNamedNickAction(net, "ChanServ deowner", target, delegate
					{
						net.Client.SetModesAsync(channel, "-q", new string[1] { targetNick });
					});
				}, enabled: true, "Removes this person's owner status.");
			}
			if (isAtheme || isAnope)
			{
				MenuItem kickMenu = GetOrAddChanServSubmenu(chanServMenu, "Kick");
				AddDynamicChanServMenuItem(kickMenu, "Kick...", delegate
				{
					// Atheme uses KICK and KICKBAN; Anope uses BKICK and BKICKBAN. The last
					// argument is true when the reason box is empty.
					RunChanServTextCommand(net, channel, "Reason", isAtheme ? "ChanServ kick" : "ChanServ broadcast kick", false, () => net.Client.ChanServCommandAsync(isAtheme ? "KICK" : "BKICK", channel, targetNick, TextInput.Text, TextInput.Text.Length == 0));
				}, enabled: true, "Kicks this person from the channel through ChanServ.");
				AddDynamicChanServMenuItem(kickMenu, "Kick + Ban...", delegate
				{
					RunChanServTextCommand(net, channel, "Reason", isAtheme ? "ChanServ kickban" : "ChanServ broadcast kickban", false, () => net.Client.ChanServCommandAsync(isAtheme ? "KICKBAN" : "BKICKBAN", channel, targetNick, TextInput.Text, TextInput.Text.Length == 0));
				}, enabled: true, "Kicks this person and bans them from the channel in one step.");
			}
			// Ban is enabled only on Atheme or Anope, while Unban is always enabled. Quiet and
			// Unquiet are top-level items gated the same way as Ban.
			MenuItem banMenu = GetOrAddChanServSubmenu(chanServMenu, "Bans");
			AddDynamicChanServMenuItem(banMenu, "Ban", delegate
			{
				RunChanServTextCommand(net, channel, "Mask or nick", "ChanServ ban", false, () => net.Client.ChanServCommandAsync("BAN", channel, targetNick, TextInput.Text, TextInput.Text.Length == 0));
			}, isAtheme || isAnope, "Bans this person from the channel, without kicking them if they're currently in it.");
			AddDynamicChanServMenuItem(banMenu, "Unban", delegate
			{
				RunChanServTextCommand(net, channel, "Mask or nick", "ChanServ unban", false, () => net.Client.ChanServCommandAsync("UNBAN", channel, targetNick, TextInput.Text, TextInput.Text.Length == 0));
			}, enabled: true, "Removes any bans currently preventing this person from joining.");
			AddDynamicChanServMenuItem(chanServMenu, "Quiet", delegate
			{
				RunChanServTextCommand(net, channel, "Mask or nick", "ChanServ quiet", false, () => net.Client.ChanServCommandAsync("QUIET", channel, targetNick, TextInput.Text, TextInput.Text.Length == 0));
			}, isAtheme || isAnope, "Stops this person from speaking in the channel, without kicking them.");
			AddDynamicChanServMenuItem(chanServMenu, "Unquiet", delegate
			{
				RunChanServTextCommand(net, channel, "Mask or nick", "ChanServ unquiet", false, () => net.Client.ChanServCommandAsync("UNQUIET", channel, targetNick, TextInput.Text, TextInput.Text.Length == 0));
			}, isAtheme || isAnope, "Lets this person speak in the channel again.");
			// The VOP list is present for any AOP, HOP needs DALnet, Atheme or Anope, and QOP is
			// Anope only. Each entry calls RunChanServListCommand with the list name and "add" or
			// "del".
			MenuItem vopMenu = GetOrAddChanServSubmenu(chanServMenu, "VOP List");
			AddDynamicChanServMenuItem(vopMenu, "Add", delegate
			{
				RunChanServListCommand(net, channel, targetNick, "VOP", "add");
			}, enabled: true, "Adds this person to the VOP list - they'll automatically get voice when they join.");
			AddDynamicChanServMenuItem(vopMenu, "Remove", delegate
			{
				RunChanServListCommand(net, channel, targetNick, "VOP", "del");
			}, enabled: true, "Removes this person from the VOP list.");
			if (isDalnet | isAtheme | isAnope)
			{
				MenuItem hopMenu = GetOrAddChanServSubmenu(chanServMenu, "HOP List");
				AddDynamicChanServMenuItem(hopMenu, "Add", delegate
				{
					RunChanServListCommand(net, channel, targetNick, "HOP", "add");
				}, enabled: true, "Adds this person to the HOP list - they'll automatically get half-op status when they join.");
				AddDynamicChanServMenuItem(hopMenu, "Remove", delegate
				{
					RunChanServListCommand(net, channel, targetNick, "HOP", "del");
				}, enabled: true, "Removes this person from the HOP list.");
			}
			if (isAnope)
			{
				MenuItem qopMenu = GetOrAddChanServSubmenu(chanServMenu, "QOP List");
				AddDynamicChanServMenuItem(qopMenu, "Add", delegate
				{
					RunChanServListCommand(net, channel, targetNick, "QOP", "add");
				}, enabled: true, "Adds this person to the QOP list - a privilege tier above SOP on Anope.");
				AddDynamicChanServMenuItem(qopMenu, "Remove", delegate
				{
					RunChanServListCommand(net, channel, targetNick, "QOP", "del");
				}, enabled: true, "Removes this person from the QOP list.");
			}
		}
		// SOP block: AOP list entries and AutoKick.
		if (HasChanServPrivilege("SOP"))
		{
			MenuItem aopMenu = GetOrAddChanServSubmenu(chanServMenu, "AOP List");
			AddDynamicChanServMenuItem(aopMenu, "Add", delegate
			{
				RunChanServListCommand(net, channel, targetNick, "AOP", "add");
			}, enabled: true, "Adds this person to the AOP list - they'll automatically get op status when they join.");
			AddDynamicChanServMenuItem(aopMenu, "Remove", delegate
			{
				RunChanServListCommand(net, channel, targetNick, "AOP", "del");
			}, enabled: true, "Removes this person from the AOP list.");
			AddDynamicChanServMenuItem(chanServMenu, "AutoKick", delegate
			{
				// The DALnet form always appends " :" and the reason, even when the reason is
				// blank; the other form appends REASON only when text is present. Example: the
				// reason "spam" gives XOP xop #chan ADD nick :spam on DALnet and AKICK #chan ADD
				// nick REASON spam elsewhere.
				RunChanServTextCommand(net, channel, "Reason", "AutoKick", false, () => net.Client.SendChatServAsync(isDalnet ? ("XOP xop " + channel + " ADD " + targetNick + " :" + TextInput.Text) : ("AKICK " + channel + " ADD " + targetNick + ((TextInput.Text.Length > 0) ? (" REASON " + TextInput.Text) : ""))));
			}, enabled: true, "Adds this person to the auto-kick list - they'll be kicked and banned automatically if they join.");
		}
		// Founder block: the SOP list and founder transfer.
		if (HasChanServPrivilege("Founder"))
		{
			MenuItem sopMenu = GetOrAddChanServSubmenu(chanServMenu, "SOP List");
			AddDynamicChanServMenuItem(sopMenu, "Add", delegate
			{
				RunChanServListCommand(net, channel, targetNick, "SOP", "add");
			}, enabled: true, "Adds this person to the SOP list - a senior operator access tier above AOP.");
			AddDynamicChanServMenuItem(sopMenu, "Remove", delegate
			{
				RunChanServListCommand(net, channel, targetNick, "SOP", "del");
			}, enabled: true, "Removes this person from the SOP list.");
			AddDynamicChanServMenuItem(chanServMenu, "Transfer Founder...", delegate
			{
				// The confirmation defaults to No, and only Yes opens the reason prompt. Anope
				// sends OWNER and other networks send TRANSFER; the last argument is true whatever
				// the reason. The item is disabled on DALnet.
				if (MessageBox.Show("Make " + targetNick + " the new founder of " + channel + "?", "Confirm transfer", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
				{
					RunChanServTextCommand(net, channel, "Reason", "Transfer Founder", false, () => net.Client.ChanServCommandAsync(isAnope ? "OWNER" : "TRANSFER", channel, targetNick, TextInput.Text, true));
				}
			}, !isDalnet, "Makes this person the new founder of the channel, replacing you. Cannot be undone by you afterward.");
		}
		return chanServMenu;
	}

	/// <summary>
	/// Adds a BotServ submenu to menu only on Anope or Atheme and only when your own level is
	/// exactly "Founder"; otherwise it returns without touching menu. Atheme gets Say, Act and flag
	/// toggles, and Anope gets a Kicker submenu.
	/// </summary>
	private void AddBotServMenu(ItemsControl menu, NetworkViewModel net, string channel, Style? itemStyle)
	{
		long menuSessionGeneration = net.CaptureLiveSessionGeneration();
		bool isAnope = string.Equals(net.Client.DetectedServicesSoftware, "Anope", StringComparison.OrdinalIgnoreCase);
		bool isAtheme = string.Equals(net.Client.DetectedServicesSoftware, "Atheme", StringComparison.OrdinalIgnoreCase);
		bool isFounder = net.GetMyAccessLevel(channel) == "Founder";
		if ((!isAnope && !isAtheme) || !isFounder)
		{
			return;
		}
		MenuItem botMenu = new MenuItem
		{
			Header = "BotServ"
		};
		if (itemStyle != null)
		{
			botMenu.Style = itemStyle;
		}
		// Resolved once, and every BotServ action built below uses this target.
		string? target = net.ResolveServicesTarget("BotServ");
		// Each flag or kicker option gets an On and an Off entry, sent to BotServ for this channel.
		void AddBotServFlagMenuItem(string label, Func<string, string, string> build, string tooltip)
		{
			MenuItem flagMenu = GetOrAddChanServSubmenu(botMenu, label);
			flagMenu.ToolTip = tooltip;
			foreach (string value in new[] { "ON", "OFF" })
			{
				AddBotServSubItem(flagMenu, value == "ON" ? "On" : "Off", delegate
				{
					// The description carries the label and the ON or OFF value, and build
					// receives the channel and that value; for example, Fantasy On sends
					// AthemeCommands.BotSetFantasy(channel, "ON").
					RunBotServChannelAction(net, "BotServ " + label + " " + value, channel, target, build(channel, value));
				}, tooltip);
			}
		}
		// Same On/Off pattern for Anope kickers, but the entries go into the given parent and the
		// command comes from AnopeCommands.BotKickerToggle with the kicker keyword, for example
		// ("FLOOD", channel, "ON").
		void AddBotServKickerMenuItem(MenuItem parent, string label, string kickType, string tooltip)
		{
			MenuItem kickMenu = GetOrAddChanServSubmenu(parent, label);
			kickMenu.ToolTip = tooltip;
			foreach (string value in new[] { "ON", "OFF" })
			{
				AddBotServSubItem(kickMenu, value == "ON" ? "On" : "Off", delegate
				{
					RunBotServChannelAction(net, "BotServ kicker " + label + " " + value, channel, target, AnopeCommands.BotKickerToggle(kickType, channel, value));
				}, tooltip);
			}
		}
		AddBotServSubItem(botMenu, "Info", delegate
		{
			// Anope appends ALL to INFO; Atheme sends plain INFO #chan.
			RunBotServChannelAction(net, "BotServ info", channel, target, isAtheme ? ("INFO " + channel) : (isAnope ? ("INFO " + channel + " ALL") : "INFO " + channel));
		}, "Shows this channel's current BotServ settings - which bot (if any) is assigned, and its configuration.");
		AddBotServSubItem(botMenu, "Assign Bot...", delegate
		{
			TextBox nickInput = new TextBox
			{
				Text = "",
				Width = 220
			};
			// OK confirms (Enter) and Cancel closes (Esc), as in ShowTextInputPrompt.
			Button cancelButton = CodeBuiltWindow.RowButton("Cancel");
			cancelButton.IsCancel = true;
			Button okButton = new Button { Content = "OK", MinWidth = 80, IsDefault = true };
			StackPanel panel = new StackPanel { Margin = new Thickness(12) };
			panel.Children.Add(nickInput);
			panel.Children.Add(CodeBuiltWindow.ButtonRow(12, cancelButton, okButton));
			Window window = new Window
			{
				Title = "Assign BotServ Bot",
				SizeToContent = SizeToContent.WidthAndHeight,
				ResizeMode = ResizeMode.NoResize,
				Owner = this,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				Content = panel
			};
			okButton.Click += delegate
			{
				window.DialogResult = true;
			};
			// Focus is moved in ContentRendered, after the window has been shown, so typing starts
			// in the text box.
			window.ContentRendered += delegate
			{
				nickInput.Focus();
			};
			if (window.ShowDialog() == true)
			{
				// Only a non-blank trimmed nick is sent. A second form of the BOT line, with the
				// nick replaced by asterisks, is passed alongside the real one.
				string nick = nickInput.Text.Trim();
				if (!string.IsNullOrWhiteSpace(nick))
				{
					RunBotServChannelAction(net, "Assign bot", channel, target, "BOT " + channel + " " + nick, "BOT " + channel + " ****");
				}
			}
		}, "Puts a network bot in this channel.");
		AddBotServSubItem(botMenu, "Unassign Bot", delegate
		{
			RunBotServChannelAction(net, "Unassign bot", channel, target, "UNASSIGN " + channel);
		}, "Removes the assigned bot from this channel.");
		// The guard at the top leaves only Atheme or Anope, so the else branch is the Anope case.
		if (isAtheme)
		{
			AddBotServSubItem(botMenu, "Make Bot Say...", delegate
			{
				RunBotServMessagePrompt(net, channel, target, "SAY", "Message");
			}, "Makes this channel's assigned bot say something in the channel.");
			AddBotServSubItem(botMenu, "Make Bot Act...", delegate
			{
				RunBotServMessagePrompt(net, channel, target, "ACT", "Action");
			}, "Makes this channel's assigned bot perform a /me-style action in the channel.");
			AddBotServFlagMenuItem("Fantasy", AthemeCommands.BotSetFantasy, "When on, lets people use ChanServ commands directly in the channel with a ! prefix (like !op, !kick), instead of messaging ChanServ.");
			AddBotServFlagMenuItem("No Bot", AthemeCommands.BotSetNoBot, "When on, prevents a bot from ever being assigned to this channel.");
			AddBotServFlagMenuItem("Private", AthemeCommands.BotSetPrivate, "When on, hides this channel's assigned bot from BOTLIST.");
		}
		else
		{
			MenuItem kickerMenu = new MenuItem
			{
				Header = "Kicker"
			};
			if (itemStyle != null)
			{
				kickerMenu.Style = itemStyle;
			}
			AddBotServKickerMenuItem(kickerMenu, "Bad Words", "BADWORDS", "Automatically kicks anyone who says a word on the channel's bad-words list.");
			AddBotServKickerMenuItem(kickerMenu, "Caps", "CAPS", "Automatically kicks anyone posting excessive CAPS LOCK.");
			AddBotServKickerMenuItem(kickerMenu, "Flooding", "FLOOD", "Automatically kicks anyone sending messages too quickly (flooding).");
			AddBotServKickerMenuItem(kickerMenu, "Repeated Text", "REPEAT", "Automatically kicks anyone repeating the same line over and over.");
			AddBotServKickerMenuItem(kickerMenu, "Colors", "COLORS", "Automatically kicks anyone using mIRC color codes in their messages.");
			// The kicker submenu is attached to botMenu only after its five entries have been
			// added.
			botMenu.Items.Add(kickerMenu);
		}
		menu.Items.Add(botMenu);
	}

	// Concealed command lines shown for a services action, per buffer, until the send is known to
	// have failed.
	private readonly Dictionary<BufferViewModel, string> _requestedTextCorrections = new();

	/// <summary>The buffer where services replies (and their topic and message logs) land for the active network.</summary>
	private BufferViewModel? OpenMessageTopicLogs() => ViewModel.ActiveBuffer?.Network.NoticesBuffer;

	/// <summary>
	/// Shows a sent services command in its concealed form (secrets masked) in the buffer the user
	/// acted from and in the services log, instead of the line as sent.
	/// </summary>
	private void RequestTextCorrection(BufferViewModel? servicesLog, NetworkViewModel net, BufferViewModel buffer, string concealedText)
	{
		// The indexer replaces any earlier concealed text for the same buffer, so only the most
		// recent request per buffer can later be withdrawn.
		_requestedTextCorrections[buffer] = concealedText;
		buffer.AddLine(MessageKind.System, "", "-> ChanServ " + concealedText);
		// The log copy is skipped when the log is the acting buffer itself, which would duplicate
		// the line, or when the network does not own it. Because OpenMessageTopicLogs follows the
		// active buffer's network, a log from another network is excluded by the ownership check.
		if (servicesLog != null && !ReferenceEquals(servicesLog, buffer) && net.OwnsLiveBuffer(servicesLog))
			servicesLog.AddLine(MessageKind.System, "", "-> ChanServ " + concealedText);
	}

	/// <summary>Withdraws the concealed line: the command was not sent after all.</summary>
	private void ClearRequestedTextCorrection(NetworkViewModel net, BufferViewModel buffer)
	{
		// Remove both takes the entry out and reports whether there was one, so a second call, or
		// a call with nothing requested, adds nothing. The Not sent line is written only if the
		// buffer still belongs to the live network.
		if (_requestedTextCorrections.Remove(buffer, out var text) && net.OwnsLiveBuffer(buffer))
			buffer.AddLine(MessageKind.System, "", "*** Not sent: ChanServ " + text);
	}
}
