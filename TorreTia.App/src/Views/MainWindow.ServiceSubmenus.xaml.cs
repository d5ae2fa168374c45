/*
 * Builds the service submenus of the main window's channel context menu: a BotServ "Bot" menu, the
 * ChanServ Set, channel-state, My Access and per-user menus, and a separate X channel-service
 * menu. Each builder adds its own local helpers that create MenuItems with the shared
 * `_menuItemStyle`. Every leaf item's click handler builds one service command and hands it to
 * `SendObservedPrivmsg` together with the network, the menu session generation and the target
 * captured when the menu was built. The isDalnet, isAnope and isAtheme flags choose which command
 * builder (`DalnetCommands`, `AnopeCommands`, `AthemeCommands` or a raw string) produces the text,
 * and also decide which items are created. Text input comes from modal `RenameGroupWindow` or
 * `KickReasonWindow` dialogs, and nothing is sent unless the dialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Appends a "Bot: nick" item to parent, holding BotServ actions, five setting toggles and a
    /// nested Kicker submenu. Each handler closes over net, menuSessionGeneration, target and
    /// channel as they were when the menu was built, so a click sends to that network and channel
    /// whatever happens in the window afterwards. isAnope chooses between the Anope and Atheme
    /// builders only where a ternary appears.
    /// </summary>
    private void AddBotSubmenu(System.Windows.Controls.ItemsControl parent, string botNick, NetworkViewModel net, long menuSessionGeneration, string target, bool isAnope, string channel)
    {
        // Read once into a local so that every nested helper and lambda below uses the same style;
        // when it is null, the items keep the default MenuItem look.
        var itemStyle = _menuItemStyle;

        // Local factory for leaf items: it creates the item, styles it, sets a tooltip only when
        // one is given, wires the click to the supplied action and appends the item to menu, so
        // items appear in call order.
        void AddGroupMenuItem(System.Windows.Controls.ItemsControl menu, string header, Action click, string? tooltip = null)
        {
            var item = new MenuItem { Header = header };
            if (itemStyle != null)
            {
                item.Style = itemStyle;
            }

            if (tooltip != null)
            {
                item.ToolTip = tooltip;
            }

            // Sender and event args are discarded; the action carries everything it needs through
            // its captured variables.
            item.Click += (_, _) => click();
            menu.Items.Add(item);
        }

        var botMenu = new MenuItem { Header = $"Bot: {botNick}" };
        if (itemStyle != null)
        {
            botMenu.Style = itemStyle;
        }

        // The bot menu is attached to parent first and filled afterwards; its children are added
        // to botMenu itself, so the order of attaching does not affect their placement.
        parent.Items.Add(botMenu);

        // A read-only query; nothing is sent until the item is clicked, and the builder is chosen
        // when it is clicked, from the captured isAnope.
        AddGroupMenuItem(botMenu, "BotInfo", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isAnope ? AnopeCommands.BotServInfo(channel) : AthemeCommands.BotServInfo(channel)));
        AddGroupMenuItem(botMenu, "Assign Bot", () =>
        {
            // `RenameGroupWindow` serves as a generic one-line text prompt: title, prompt, empty
            // initial text, the same fourth argument that AddSetting fills from allowEmpty, and
            // the button label.
            var dlg = new RenameGroupWindow("Assign Bot", "Bot nick to assign to this channel", "", false, "Save") { Owner = this };
            // `ShowDialog` returns a nullable bool, so only an explicit true passes; cancelling or
            // closing the dialog, or leaving the text empty, sends nothing.
            if (dlg.ShowDialog() == true && dlg.ResultName.Length > 0)
            {
                SendObservedPrivmsg(net, menuSessionGeneration, target, isAnope ? AnopeCommands.BotAssign(channel, dlg.ResultName) : AthemeCommands.BotAssign(channel, dlg.ResultName));
            }
        });
        AddGroupMenuItem(botMenu, "Unassign Bot", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isAnope ? AnopeCommands.BotUnassign(channel) : AthemeCommands.BotUnassign(channel)));
        AddGroupMenuItem(botMenu, "Make Bot Say...", () =>
        {
            // The typed message is passed to the builder unchanged.
            var dlg = new RenameGroupWindow("Make Bot Say", "Message for the bot to say in this channel", "", false, "Save") { Owner = this };
            if (dlg.ShowDialog() == true && dlg.ResultName.Length > 0)
            {
                SendObservedPrivmsg(net, menuSessionGeneration, target, AthemeCommands.BotSay(channel, dlg.ResultName));
            }
        });
        AddGroupMenuItem(botMenu, "Make Bot Act...", () =>
        {
            var dlg = new RenameGroupWindow("Make Bot Act", "Action text (like /me) for the bot to perform", "", false, "Save") { Owner = this };
            if (dlg.ShowDialog() == true && dlg.ResultName.Length > 0)
            {
                SendObservedPrivmsg(net, menuSessionGeneration, target, AthemeCommands.BotAct(channel, dlg.ResultName));
            }
        });

        // Each toggle prompts for ON or OFF and calls build(channel, value) with the input
        // uppercased, e.g. typing "off" on #room calls build("#room", "OFF"). The input is not
        // checked against ON and OFF: any non-empty text is uppercased and sent.
        void AddBotToggle(string label, Func<string, string, string> build, string tooltip)
        {
            AddGroupMenuItem(botMenu, $"{label} (ON/OFF)...", () =>
            {
                var dlg = new RenameGroupWindow($"Set {label}", "Type ON or OFF", "", false, "Save") { Owner = this };
                if (dlg.ShowDialog() == true && dlg.ResultName.Length > 0)
                {
                    SendObservedPrivmsg(net, menuSessionGeneration, target, build(channel, dlg.ResultName.ToUpperInvariant()));
                }
            }, tooltip);
        }

        // The label becomes both the menu header ("DontKickOps (ON/OFF)...") and the dialog title
        // ("Set DontKickOps"); the tooltip is shown on the menu item.
        AddBotToggle("DontKickOps", AnopeCommands.BotDontKickOps, "Don't kick users with channel op");
        AddBotToggle("DontKickVoices", AnopeCommands.BotDontKickVoices, "Don't kick users with voice");
        AddBotToggle("Private", AnopeCommands.BotPrivate, "Mark bot as private (hidden from BotServ LIST)");
        AddBotToggle("NoBotOnDrop", AnopeCommands.BotNoBotOnDrop, "Don't automatically remove bot when channel is dropped");
        AddBotToggle("SymbiosisMode", AnopeCommands.BotSymbiosisMode, "Bot acts only as a helper to regular access-based rules");

        // The Kicker submenu has no click action of its own and only holds the kicker toggles
        // below; it is nested inside botMenu, after the items added so far.
        var kickerMenu = new MenuItem { Header = "Kicker" };
        if (itemStyle != null)
        {
            kickerMenu.Style = itemStyle;
        }

        botMenu.Items.Add(kickerMenu);

        // Kicker toggles share a single builder: kickType is the keyword handed to BotKickerToggle
        // along with the channel and the uppercased value, while label only shapes the header and
        // the dialog title.
        void AddKickerToggle(string label, string kickType, string tooltip)
        {
            AddGroupMenuItem(kickerMenu, $"{label} (ON/OFF)...", () =>
            {
                var dlg = new RenameGroupWindow($"Kicker: {label}", "Type ON or OFF", "", false, "Save") { Owner = this };
                if (dlg.ShowDialog() == true && dlg.ResultName.Length > 0)
                {
                    SendObservedPrivmsg(net, menuSessionGeneration, target, AnopeCommands.BotKickerToggle(kickType, channel, dlg.ResultName.ToUpperInvariant()));
                }
            }, tooltip);
        }

        // Items appear in the Kicker submenu in the order of these calls.
        AddKickerToggle("BadWords", "BADWORDS", "Kick users who use profane or disallowed words");
        AddKickerToggle("Bolds", "BOLDS", "Kick users who use bold text (or other Bold/Color/Reverse/Underline codes)");
        AddKickerToggle("Caps", "CAPS", "Kick users who use more than 50 characters in all capitals");
        AddKickerToggle("Colors", "COLORS", "Kick users who use mIRC color codes (Bold/Color/Reverse/Underline/Plain)");
        AddKickerToggle("Flood", "FLOOD", "Kick users who send too many messages too fast");
        AddKickerToggle("Italics", "ITALICS", "Kick users who use italic text");
        AddKickerToggle("Repeat", "REPEAT", "Kick users who repeat themselves rapidly");
        AddKickerToggle("Reverses", "REVERSES", "Kick users who send text highlighted with the reverse code");
        AddKickerToggle("Underlines", "UNDERLINES", "Kick users who send underlined text");
    }

    /// <summary>
    /// Builds the ChanServ part of the channel menu under parent: a Set submenu, channel-state
    /// actions, a My Access picker, and, when who or targetNick is non-null, per-user action,
    /// status, enforcement and access-list submenus. myAccessLevels supplies the choices for My
    /// Access, and displayBuffer receives the error line written when saving that choice fails.
    /// </summary>
    private void AddChanServSubmenus(
        System.Windows.Controls.ItemsControl parent,
        NetworkViewModel net,
        long menuSessionGeneration,
        string target,
        string channel,
        string? targetNick,
        string? who,
        string[] myAccessLevels,
        BufferViewModel displayBuffer,
        bool isDalnet,
        bool isAnope,
        bool isAtheme)
    {
        // Captured once and shared by both local helpers below.
        var itemStyle = _menuItemStyle;

        // Unlike the bot-menu helper, this one takes a visible flag: when it is false it returns
        // before creating anything, so items for other service flavors are left out completely
        // rather than being added and hidden.
        void AddGroupMenuItem(System.Windows.Controls.ItemsControl menu, string header, Action click, bool visible = true, string? tooltip = null)
        {
            if (!visible)
            {
                return;
            }

            var item = new MenuItem { Header = header };
            if (itemStyle != null)
            {
                item.Style = itemStyle;
            }

            if (tooltip != null)
            {
                item.ToolTip = tooltip;
            }

            item.Click += (_, _) => click();
            menu.Items.Add(item);
        }

        // Creates a styled container item with no click handler and returns it so that children
        // can be added to it.
        MenuItem AddSubmenuItem(System.Windows.Controls.ItemsControl menu, string header)
        {
            var item = new MenuItem { Header = header };
            if (itemStyle != null)
            {
                item.Style = itemStyle;
            }

            menu.Items.Add(item);
            return item;
        }

        // setMenu has to exist before AddSetting and AddToggle are defined, because their lambdas
        // capture it.
        var setMenu = AddSubmenuItem(parent, "Set");

        // With isAtheme, athemeBuild receives the typed text, and the channel comes from the
        // lambda at the call site. Otherwise a generic line is built, e.g. Entry Message with
        // "Welcome" on #room becomes "SET #room ENTRYMSG Welcome". allowEmpty goes both to the
        // dialog and to the length check below.
        void AddSetting(string label, string prompt, Func<string, string> athemeBuild, string genericSetting, string? tooltip, bool allowEmpty = false)
        {
            AddGroupMenuItem(setMenu, label + "...", () =>
            {
                var dlg = new RenameGroupWindow("Set " + label, prompt, "", allowEmpty, "Save") { Owner = this };
                // A cancelled or closed dialog ends here without sending anything.
                if (dlg.ShowDialog() != true)
                {
                    return;
                }

                // Empty text is sent only when allowEmpty is true; every call below relies on the
                // default false.
                if (!allowEmpty && dlg.ResultName.Length == 0)
                {
                    return;
                }

                SendObservedPrivmsg(net, menuSessionGeneration, target, isAtheme ? athemeBuild(dlg.ResultName) : $"SET {channel} {genericSetting} {dlg.ResultName}");
            }, true, tooltip);
        }

        // Same branching as AddSetting, but the input is uppercased before use and athemeBuild
        // receives both the channel and the value, e.g. "on" for Guard on #room sends "SET #room
        // <genericSetting> ON" off Atheme.
        void AddToggle(string label, Func<string, string, string> athemeBuild, string genericSetting, string? tooltip)
        {
            AddGroupMenuItem(setMenu, label + " (ON/OFF)...", () =>
            {
                var dlg = new RenameGroupWindow("Set " + label, "Type ON or OFF", "", false, "Save") { Owner = this };
                if (dlg.ShowDialog() == true && dlg.ResultName.Length > 0)
                {
                    var value = dlg.ResultName.ToUpperInvariant();
                    SendObservedPrivmsg(net, menuSessionGeneration, target, isAtheme ? athemeBuild(channel, value) : $"SET {channel} {genericSetting} {value}");
                }
            }, true, tooltip);
        }

        // All of these settings are always created; only the text that gets sent depends on
        // isAtheme.
        AddSetting("Entry Message", "Message shown to users joining the channel", t => AthemeCommands.SetEntryMsg(channel, t), "ENTRYMSG", null);
        AddSetting("Mode Lock", "Modes to lock", t => AthemeCommands.SetMlock(channel, t), "MLOCK", null);
        AddSetting("URL", "Channel URL", t => AthemeCommands.SetUrl(channel, t), "URL", null);
        AddSetting("Email", "Channel contact email", t => AthemeCommands.SetEmail(channel, t), "EMAIL", null);
        AddSetting("Antiflood", "Antiflood setting", t => AthemeCommands.SetAntiflood(channel, t), "ANTIFLOOD", null);
        AddSetting("Prefix", "Command prefix", t => AthemeCommands.SetPrefix(channel, t), "PREFIX", null);
        AddSetting("Property", "Property name and value", t => AthemeCommands.SetProperty(channel, t), "PROPERTY", null);
        // Free-form fallback: whatever is typed is appended after "SET #channel " with no builder,
        // e.g. "KEEPTOPIC ON" becomes "SET #room KEEPTOPIC ON".
        AddGroupMenuItem(setMenu, "Set...", () =>
        {
            var dlg = new RenameGroupWindow("Set", "Option and value (see /msg ChanServ HELP SET for DALnet's exact options)", "", false, "Save") { Owner = this };
            if (dlg.ShowDialog() == true && dlg.ResultName.Length > 0)
            {
                SendObservedPrivmsg(net, menuSessionGeneration, target, "SET " + channel + " " + dlg.ResultName);
            }
        });

        // Created only on Atheme menus, and it sends only after a Yes in the warning box.
        AddGroupMenuItem(parent, "Recover Channel...", () =>
        {
            var result = System.Windows.MessageBox.Show(this, "This forcibly takes back " + channel + " - deopping everyone else, clearing modes that lock you out, and giving you ops. Meant for reclaiming a channel someone else has taken over.\n\nContinue?", "Recover Channel", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                SendObservedPrivmsg(net, menuSessionGeneration, target, AthemeCommands.Recover(channel));
            }
        }, visible: isAtheme);
        // Created only on Anope menus; it needs a non-empty reason.
        AddGroupMenuItem(parent, "Suspend Channel...", () =>
        {
            var dlg = new RenameGroupWindow("Suspend Channel", "Reason", "", false, "Save") { Owner = this };
            if (dlg.ShowDialog() == true && dlg.ResultName.Length > 0)
            {
                SendObservedPrivmsg(net, menuSessionGeneration, target, AnopeCommands.SuspendChannel(channel, dlg.ResultName));
            }
        }, visible: isAnope);
        AddGroupMenuItem(parent, "Unsuspend Channel", () => SendObservedPrivmsg(net, menuSessionGeneration, target, AnopeCommands.UnsuspendChannel(channel)), visible: isAnope);
        // Created only on Atheme menus; it needs a non-empty reason.
        AddGroupMenuItem(parent, "Close Channel...", () =>
        {
            var dlg = new RenameGroupWindow("Close Channel", "Reason", "", false, "Save") { Owner = this };
            if (dlg.ShowDialog() == true && dlg.ResultName.Length > 0)
            {
                SendObservedPrivmsg(net, menuSessionGeneration, target, AthemeCommands.CloseChannel(channel, dlg.ResultName));
            }
        }, visible: isAtheme);
        AddGroupMenuItem(parent, "Reopen Channel", () => SendObservedPrivmsg(net, menuSessionGeneration, target, AthemeCommands.ReopenChannel(channel)), visible: isAtheme);
        // Present for every flavor, and it sends only after a Yes.
        AddGroupMenuItem(parent, "Drop Channel...", () =>
        {
            var result = System.Windows.MessageBox.Show(this, "This permanently unregisters " + channel + " from ChanServ - the channel itself keeps existing, but loses its founder, access list, and all settings.\n\nThis cannot be undone. Continue?", "Drop Channel", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                // The flags are tested in order DALnet, Anope, Atheme, so DALnet wins if more than
                // one is set; when none is set the raw "DROP #channel" is sent.
                SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.DropChannel(channel) : isAnope ? AnopeCommands.DropChannel(channel) : isAtheme ? AthemeCommands.DropChannel(channel) : "DROP " + channel);
            }
        });

        // One child per entry of myAccessLevels; an empty array leaves the My Access submenu
        // empty. These items change local settings only and send nothing to the server.
        var myAccessMenu = AddSubmenuItem(parent, "My Access");
        foreach (var lvl in myAccessLevels)
        {
            var levelItem = AddSubmenuItem(myAccessMenu, lvl);
            // lvl is the foreach variable, so each handler captures its own level rather than the
            // last one.
            levelItem.Click += (_, _) =>
            {
                // The current value is read before it is overwritten so that it can be restored if
                // saving fails.
                var previous = net.GetMyAccessLevel(channel);
                net.SetMyAccessLevel(channel, lvl);
                // Persisting the profiles succeeded, so the new level stays.
                if (ViewModel.TrySaveProfiles())
                {
                    return;
                }

                // Rollback, e.g. previous "AOP", clicked "SOP", save fails: the level goes back to
                // "AOP" and the error line below is appended to displayBuffer.
                net.SetMyAccessLevel(channel, previous);
                displayBuffer.AddLine(MessageKind.Error, "", "*** My Access was not changed because TorreTia could not save the network settings. Try again.", null, false, false, null, null, null, true, null, null, null, null, null, false, false, true, null, null, false);
            };
        }

        // The user action items exist only when who is non-null, so the lambdas below can use who
        // without null checks.
        if (who != null)
        {
            var userMenu = AddSubmenuItem(parent, $"{who} Actions");
            // Op, Deop, Voice and Devoice use the same DALnet, Anope, Atheme, raw-text chain as
            // Drop.
            AddGroupMenuItem(userMenu, "Op", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.Op(channel, who) : isAnope ? AnopeCommands.Op(channel, who) : isAtheme ? AthemeCommands.Op(channel, who) : $"OP {channel} {who}"));
            AddGroupMenuItem(userMenu, "Deop", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.Deop(channel, who) : isAnope ? AnopeCommands.Deop(channel, who) : isAtheme ? AthemeCommands.Deop(channel, who) : $"DEOP {channel} {who}"));
            AddGroupMenuItem(userMenu, "Voice", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.Voice(channel, who) : isAnope ? AnopeCommands.Voice(channel, who) : isAtheme ? AthemeCommands.Voice(channel, who) : $"VOICE {channel} {who}"));
            AddGroupMenuItem(userMenu, "Devoice", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.Devoice(channel, who) : isAnope ? AnopeCommands.Devoice(channel, who) : isAtheme ? AthemeCommands.Devoice(channel, who) : $"DEVOICE {channel} {who}"));
            // Halfop and Dehalfop have no raw-text fallback: when neither isDalnet nor isAnope is
            // set, the Atheme builder is used.
            AddGroupMenuItem(userMenu, "Halfop", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.Halfop(channel, who) : isAnope ? AnopeCommands.Halfop(channel, who) : AthemeCommands.Halfop(channel, who)));
            AddGroupMenuItem(userMenu, "Dehalfop", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.Dehalfop(channel, who) : isAnope ? AnopeCommands.Dehalfop(channel, who) : AthemeCommands.Dehalfop(channel, who)));
            // Protect and Owner, with their reverses, are created only on Anope menus and always
            // use the Anope builders.
            AddGroupMenuItem(userMenu, "Protect", () => SendObservedPrivmsg(net, menuSessionGeneration, target, AnopeCommands.Protect(channel, who)), visible: isAnope);
            AddGroupMenuItem(userMenu, "DeProtect", () => SendObservedPrivmsg(net, menuSessionGeneration, target, AnopeCommands.Deprotect(channel, who)), visible: isAnope);
            AddGroupMenuItem(userMenu, "Owner", () => SendObservedPrivmsg(net, menuSessionGeneration, target, AnopeCommands.Owner(channel, who)), visible: isAnope);
            AddGroupMenuItem(userMenu, "DeOwner", () => SendObservedPrivmsg(net, menuSessionGeneration, target, AnopeCommands.Deowner(channel, who)), visible: isAnope);
        }

        // The status, enforcement and access-list submenus exist only when targetNick is non-null.
        if (targetNick != null)
        {
            var statusMenu = AddSubmenuItem(parent, $"{targetNick} Status");
            AddGroupMenuItem(statusMenu, "Check Access", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.AccessCheck(channel, targetNick) : isAtheme ? AthemeCommands.AccessCheck(channel, targetNick) : "ACCESS " + channel + " " + targetNick));
            // Created only for DALnet or Atheme; any case that is not DALnet therefore reaches the
            // Atheme builder.
            AddGroupMenuItem(statusMenu, "Why", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.Why(channel, targetNick) : AthemeCommands.Why(channel, targetNick)), visible: isDalnet || isAtheme);
            AddGroupMenuItem(statusMenu, "Op", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.Op(channel, targetNick) : isAnope ? AnopeCommands.Op(channel, targetNick) : isAtheme ? AthemeCommands.Op(channel, targetNick) : "OP " + channel + " " + targetNick));
            AddGroupMenuItem(statusMenu, "Deop", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.Deop(channel, targetNick) : isAnope ? AnopeCommands.Deop(channel, targetNick) : isAtheme ? AthemeCommands.Deop(channel, targetNick) : "DEOP " + channel + " " + targetNick));
            AddGroupMenuItem(statusMenu, "Protect", () => SendObservedPrivmsg(net, menuSessionGeneration, target, AnopeCommands.Protect(channel, targetNick)), visible: isAnope);
            AddGroupMenuItem(statusMenu, "DeProtect", () => SendObservedPrivmsg(net, menuSessionGeneration, target, AnopeCommands.Deprotect(channel, targetNick)), visible: isAnope);
            AddGroupMenuItem(statusMenu, "Owner", () => SendObservedPrivmsg(net, menuSessionGeneration, target, AnopeCommands.Owner(channel, targetNick)), visible: isAnope);
            AddGroupMenuItem(statusMenu, "DeOwner", () => SendObservedPrivmsg(net, menuSessionGeneration, target, AnopeCommands.Deowner(channel, targetNick)), visible: isAnope);

            var enforcementMenu = AddSubmenuItem(parent, $"{targetNick} Enforcement");
            // `KickReasonWindow` supplies ResultReason, and the reason is not checked for length,
            // so a true result sends the kick even when it is empty.
            AddGroupMenuItem(enforcementMenu, "Kick", () =>
            {
                var dlg = new KickReasonWindow("Kick", $"Reason for kicking {targetNick}", "") { Owner = this };
                if (dlg.ShowDialog() == true)
                {
                    SendObservedPrivmsg(net, menuSessionGeneration, target, isAnope ? AnopeCommands.Kick(channel, targetNick, dlg.ResultReason) : AthemeCommands.Kick(channel, targetNick, dlg.ResultReason));
                }
            });
            AddGroupMenuItem(enforcementMenu, "Kick + Ban", () =>
            {
                var dlg = new KickReasonWindow("Kick + Ban", $"Kick message for {targetNick}", "") { Owner = this };
                if (dlg.ShowDialog() == true)
                {
                    SendObservedPrivmsg(net, menuSessionGeneration, target, isAnope ? AnopeCommands.KickBan(channel, targetNick, dlg.ResultReason) : AthemeCommands.KickBan(channel, targetNick, dlg.ResultReason));
                }
            });
            // Ban uses Anope when isAnope is set and the Atheme builder in every other case; Unban
            // on the next line has the full four-way chain.
            AddGroupMenuItem(enforcementMenu, "Ban", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isAnope ? AnopeCommands.Ban(channel, targetNick) : AthemeCommands.Ban(channel, targetNick)));
            AddGroupMenuItem(enforcementMenu, "Unban", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.Unban(channel, targetNick) : isAnope ? AnopeCommands.Unban(channel, targetNick) : isAtheme ? AthemeCommands.Unban(channel, targetNick) : $"UNBAN {channel} {targetNick}"));
            AddGroupMenuItem(enforcementMenu, "Quiet", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isAnope ? AnopeCommands.Quiet(channel, targetNick) : AthemeCommands.Quiet(channel, targetNick)), visible: isAnope || isAtheme);
            AddGroupMenuItem(enforcementMenu, "Unquiet", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isAnope ? AnopeCommands.Unquiet(channel, targetNick) : AthemeCommands.Unquiet(channel, targetNick)), visible: isAnope || isAtheme);

            var accessMenu = AddSubmenuItem(parent, $"{targetNick} Access List");
            // In the raw fallback the role is a keyword, e.g. "ACCESS #room ADD nick VOP".
            AddGroupMenuItem(accessMenu, "VOP", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.AddVop(channel, targetNick) : isAnope ? AnopeCommands.AddVop(channel, targetNick) : isAtheme ? AthemeCommands.AddVop(channel, targetNick) : $"ACCESS {channel} ADD {targetNick} VOP"));
            // The raw removal line is the same for VOP, AOP and SOP: "ACCESS #channel DEL nick".
            AddGroupMenuItem(accessMenu, "Remove VOP", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.RemoveVop(channel, targetNick) : isAnope ? AnopeCommands.RemoveVop(channel, targetNick) : isAtheme ? AthemeCommands.RemoveVop(channel, targetNick) : $"ACCESS {channel} DEL {targetNick}"));
            AddGroupMenuItem(accessMenu, "HOP", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.AddHop(channel, targetNick) : isAnope ? AnopeCommands.AddHop(channel, targetNick) : AthemeCommands.AddHop(channel, targetNick)));
            AddGroupMenuItem(accessMenu, "Remove HOP", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.RemoveHop(channel, targetNick) : isAnope ? AnopeCommands.RemoveHop(channel, targetNick) : AthemeCommands.RemoveHop(channel, targetNick)));
            // The QOP entries are created only on Anope menus.
            AddGroupMenuItem(accessMenu, "QOP", () => SendObservedPrivmsg(net, menuSessionGeneration, target, AnopeCommands.AddQop(channel, targetNick)), visible: isAnope);
            AddGroupMenuItem(accessMenu, "Remove QOP", () => SendObservedPrivmsg(net, menuSessionGeneration, target, AnopeCommands.RemoveQop(channel, targetNick)), visible: isAnope);
            AddGroupMenuItem(accessMenu, "AOP", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.AddAop(channel, targetNick) : isAnope ? AnopeCommands.AddAop(channel, targetNick) : isAtheme ? AthemeCommands.AddAop(channel, targetNick) : $"ACCESS {channel} ADD {targetNick} AOP"));
            AddGroupMenuItem(accessMenu, "Remove AOP", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.RemoveAop(channel, targetNick) : isAnope ? AnopeCommands.RemoveAop(channel, targetNick) : isAtheme ? AthemeCommands.RemoveAop(channel, targetNick) : $"ACCESS {channel} DEL {targetNick}"));
            AddGroupMenuItem(accessMenu, "AKICK", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.AkickAdd(channel, targetNick) : isAnope ? AnopeCommands.AkickAdd(channel, targetNick) : isAtheme ? AthemeCommands.AkickAdd(channel, targetNick) : $"AKICK {channel} ADD {targetNick}"));
            AddGroupMenuItem(accessMenu, "SOP (Super Op)", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.AddSop(channel, targetNick) : isAnope ? AnopeCommands.AddSop(channel, targetNick) : isAtheme ? AthemeCommands.AddSop(channel, targetNick) : $"ACCESS {channel} ADD {targetNick} SOP"));
            AddGroupMenuItem(accessMenu, "Remove SOP", () => SendObservedPrivmsg(net, menuSessionGeneration, target, isDalnet ? DalnetCommands.RemoveSop(channel, targetNick) : isAnope ? AnopeCommands.RemoveSop(channel, targetNick) : isAtheme ? AthemeCommands.RemoveSop(channel, targetNick) : $"ACCESS {channel} DEL {targetNick}"));
            // Sends only after a Yes: Anope sets the founder through its builder, Atheme uses
            // FTransfer, and any other flavor gets the raw "FTRANSFER #channel nick".
            AddGroupMenuItem(accessMenu, "Transfer Founder", () =>
            {
                var result = System.Windows.MessageBox.Show(this, $"This makes {targetNick} the new founder of {channel}, replacing you. This cannot be undone by you afterward - only the new founder could transfer it back.\n\nContinue?", "Transfer Founder", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    SendObservedPrivmsg(net, menuSessionGeneration, target, isAnope ? AnopeCommands.SetFounder(channel, targetNick) : isAtheme ? AthemeCommands.FTransfer(channel, targetNick) : $"FTRANSFER {channel} {targetNick}");
                }
            });
        }
    }

    // ---- X channel service submenus ----

    private void AddXSubmenus(System.Windows.Controls.ItemsControl parent, string[] levels, int currentIndex, NetworkViewModel net, long menuSessionGeneration, string target, string channel, string? who)
    {
        // Adds an "X ChanServ" submenu of channel queries and, when who is non-null, a per-user
        // submenu; every command is built by `XCommands`. levels and currentIndex feed HasLevel,
        // and the remaining parameters play the same roles as in the ChanServ builder.
        var itemStyle = _menuItemStyle;

        // Same item factory as in the ChanServ builder, including the visible flag.
        void AddGroupMenuItem(System.Windows.Controls.ItemsControl menu, string header, Action click, bool visible = true, string? tooltip = null)
        {
            if (!visible)
            {
                return;
            }

            var item = new MenuItem { Header = header };
            if (itemStyle != null)
            {
                item.Style = itemStyle;
            }

            if (tooltip != null)
            {
                item.ToolTip = tooltip;
            }

            item.Click += (_, _) => click();
            menu.Items.Add(item);
        }

        MenuItem AddSubmenuItem(System.Windows.Controls.ItemsControl menu, string header)
        {
            var item = new MenuItem { Header = header };
            if (itemStyle != null)
            {
                item.Style = itemStyle;
            }

            menu.Items.Add(item);
            return item;
        }

        // Compares the user's level index with the index of the named level, e.g. levels
        // ["A","B","C"] with currentIndex 1: HasLevel("C") is 1 >= 2, false, and HasLevel("B") is
        // true. A name missing from levels gives an IndexOf of -1, so the check passes for any
        // currentIndex of -1 or more.
        bool HasLevel(string need) => currentIndex >= Array.IndexOf(levels, need);

        // The X menu is a separate submenu of parent and does not depend on the ChanServ flags.
        var sub = AddSubmenuItem(parent, "X ChanServ");
        AddGroupMenuItem(sub, "ChanInfo", () => SendObservedPrivmsg(net, menuSessionGeneration, target, XCommands.ChanInfo(channel)));
        AddGroupMenuItem(sub, "Check Access...", () =>
        {
            // The username is passed to `XCommands.Access` as typed.
            var dlg = new RenameGroupWindow("Check Access", "Username to check", "", false, "Save") { Owner = this };
            if (dlg.ShowDialog() == true && dlg.ResultName.Length > 0)
            {
                SendObservedPrivmsg(net, menuSessionGeneration, target, XCommands.Access(channel, dlg.ResultName));
            }
        });
        AddGroupMenuItem(sub, "Status", () => SendObservedPrivmsg(net, menuSessionGeneration, target, XCommands.Status(channel)));
        AddGroupMenuItem(sub, "Ban List", () => SendObservedPrivmsg(net, menuSessionGeneration, target, XCommands.BanList(channel)));
        AddGroupMenuItem(sub, "Search Ban List...", () =>
        {
            // The pattern is passed through unchanged; the prompt itself suggests "*" for all
            // entries.
            var dlg = new RenameGroupWindow("Search Ban List", "Pattern to search for (e.g. *!*@*.example.com, or * for all)", "", false, "Save") { Owner = this };
            if (dlg.ShowDialog() == true && dlg.ResultName.Length > 0)
            {
                SendObservedPrivmsg(net, menuSessionGeneration, target, XCommands.LBanList(channel, dlg.ResultName));
            }
        });
        AddGroupMenuItem(sub, "Support In Registration...", () =>
        {
            // The answer goes to `XCommands.Support` exactly as typed, without the uppercasing the
            // ON/OFF prompts apply.
            var dlg = new RenameGroupWindow("Support Registration", "Type YES to support or NO to object", "", false, "Save") { Owner = this };
            if (dlg.ShowDialog() == true && dlg.ResultName.Length > 0)
            {
                SendObservedPrivmsg(net, menuSessionGeneration, target, XCommands.Support(channel, dlg.ResultName));
            }
        });

        // The per-user X actions are created only when who is non-null, and each sends immediately
        // with no dialog.
        if (who != null)
        {
            var userSub = AddSubmenuItem(parent, $"{who} X Actions");
            AddGroupMenuItem(userSub, "Remove User", () => SendObservedPrivmsg(net, menuSessionGeneration, target, XCommands.RemUser(channel, who)));
            AddGroupMenuItem(userSub, "Voice", () => SendObservedPrivmsg(net, menuSessionGeneration, target, XCommands.Voice(channel, who)));
            AddGroupMenuItem(userSub, "Devoice", () => SendObservedPrivmsg(net, menuSessionGeneration, target, XCommands.Devoice(channel, who)));
        }
    }
}
