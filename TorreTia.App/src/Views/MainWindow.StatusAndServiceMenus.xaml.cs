/*
 * Builds the right-click status menu for a network buffer as a WPF ContextMenu. It adds one
 * submenu group for each services bot whose check matches the connection: a NickServ-style
 * Services group, Atheme MemoServ and HostServ, X, Q, and an oper-only OperServ group, followed by
 * custom popup and script entries. Each group captures the live-session generation when it is
 * built. It then hands that generation, a resolved target nick and a command line to an async
 * helper that runs the PRIVMSG only through TryRunLiveSessionSendAsync. When that call returns
 * false, the helper writes a system line to the server buffer telling the user to reopen the menu.
 * Dialog input is put into command lines as typed, and the most drastic commands pass through a
 * confirmation dialog before anything is sent.
 */
using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TorreTia.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sends one services PRIVMSG tied to the session generation captured when the menu was built.
    /// Callers discard the returned task, so this method reports a refused send itself instead of
    /// returning a result.
    /// </summary>
    private static async Task SendObservedPrivmsgForSessionAsync(NetworkViewModel net,
        long generation, string target, string message)
    {
        // The send is passed as a delegate, so PrivmsgAsync runs only if
        // TryRunLiveSessionSendAsync chooses to call it for this generation. The bool it returns
        // is the only signal this method looks at.
        bool sent = await net.TryRunLiveSessionSendAsync(generation,
            () => net.Client.PrivmsgAsync(target, message));
        // The notice is written only while the network still owns the server buffer as a live
        // buffer. Otherwise the refused send leaves no trace.
        if (!sent && net.OwnsLiveBuffer(net.ServerBuffer))
        {
            // The text tells the user to reopen the menu because every item keeps the generation
            // it was built with, so clicking the same stale menu again would be refused again.
            net.ServerBuffer.AddLine(MessageKind.System, "",
                $"*** Services command to {target} was not sent because the IRC session changed. Reopen the Services menu on the current connection.");
        }
    }

    /// <summary>
    /// Adds the group for the effective services convention's bot. The full NickServ item set is
    /// added only when that bot's nick is NickServ; any other convention gets a submenu holding
    /// just Identify Now.
    /// </summary>
    private void AddServicesMenu(ContextMenu menu, NetworkViewModel net, Style itemStyle)
    {
        // Captured before any check, so every item built below compares against the session that
        // existed when the menu was opened, not the one live at click time.
        long menuSessionGeneration = net.CaptureLiveSessionGeneration();
        ServicesConvention? convention = net.EffectiveServicesConvention();
        // Both the global services setting and a resolved convention are required. With either
        // missing, nothing is added, not even a separator.
        if (!AppSettings.Instance.ServicesCommandsEnabled || convention == null)
        {
            return;
        }

        // Local helper that behaves like the static SendObservedPrivmsgForSessionAsync: a send
        // refused for the captured generation ends as a system line in the server buffer, not as
        // an exception or a return value.
        static async Task SendObservedPrivmsgAsync(NetworkViewModel net,
            long operationGeneration, string target, string message)
        {
            if (await net.TryRunLiveSessionSendAsync(operationGeneration,
                () => net.Client.PrivmsgAsync(target, message)))
                return;
            if (net.OwnsLiveBuffer(net.ServerBuffer))
                net.ServerBuffer.AddLine(MessageKind.System, "",
                    $"*** Services command to {target} was not sent because the IRC session changed. Reopen the Services menu on the current connection.");
        }

        // A separator is added only when earlier groups already put items in the menu, so the menu
        // never starts with one. Every Add...Menu method in this file repeats this check.
        if (menu.Items.Count > 0)
        {
            Separator separator = new();
            // The separator style is optional. A missing resource, or one that is not a Style,
            // leaves the separator with its default look.
            if (Application.Current.Resources["MossSeparatorStyle"] is Style separatorStyle)
                separator.Style = separatorStyle;
            menu.Items.Add(separator);
        }

        // The same nick serves as the submenu header and, through ResolveServicesTarget, as the
        // key for the real message target.
        string nick = convention.ServicesNick;

        MenuItem nickMenu = new() { Header = nick };
        // itemStyle comes from a resource lookup in ShowStatusMenu and can be null. In that case
        // the header keeps its default style.
        if (itemStyle != null)
        {
            nickMenu.Style = itemStyle;
        }

        // Credentials are read at click time, not when the menu is built, so a password saved
        // after the menu opened is still used.
        AddMenuItem(nickMenu, "Identify Now", () =>
        {
            CredentialEntry? credential = AppSettings.Instance.ResolveCredential(net.EffectiveServer);
            // A missing credential or a blank password stops here with an information box, and
            // nothing is sent.
            if (credential == null || string.IsNullOrWhiteSpace(credential.Password))
            {
                DarkMessageBox.Show(this,
                    "Save a password for this network first - Settings, Edit Server..., Credential.",
                    "No password", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // An empty or whitespace username falls back to the current nick. Example: no saved
            // username while connected as "moss" sends the convention's identify line for moss.
            string username = string.IsNullOrWhiteSpace(credential.Username)
                ? net.Client.CurrentNick : credential.Username;
            // Both the chosen username and the current nick are passed to the convention's
            // identify builder, so the builder can use either one.
            _ = SendObservedPrivmsgAsync(net, menuSessionGeneration,
                net.ResolveServicesTarget(nick),
                NetworkServicesCatalog.BuildIdentifyCommand(convention, username, net.Client.CurrentNick, credential.Password));
        }, tooltip: "Logs you into your account with services, using the login details saved for this network.");

        // The comparison ignores case, so a convention naming nickserv in any casing gets the full
        // NickServ menu.
        if (string.Equals(nick, "NickServ", StringComparison.OrdinalIgnoreCase))
        {
            string target = net.ResolveServicesTarget(nick);
            // isAtheme and isAnope compare the same detected string, so at most one of them is
            // true. DALnet is detected separately, and items below are enabled by combinations of
            // the three flags.
            bool isAtheme = string.Equals(net.Client.DetectedServicesSoftware, "Atheme", StringComparison.OrdinalIgnoreCase);
            bool isAnope = string.Equals(net.Client.DetectedServicesSoftware, "Anope", StringComparison.OrdinalIgnoreCase);
            bool isDalnet = net.IsDalnetConnection();
            // The nick is captured now. INFO, STATUS, GHOST, RECOVER, SENDPASS and the Anope SET
            // lines keep using it even if the user changes nick before clicking.
            string who = net.Client.CurrentNick;

            // An ON/OFF account setting as a submenu with On and Off; each sends the setting's
            // command line to NickServ for the account of the nick the menu was opened under.
            void AddOnOffSetting(ItemsControl parent, string label, string tooltip, string account, Func<string, string> command)
            {
                MenuItem settingMenu = AddSubmenu(parent, label);
                settingMenu.ToolTip = tooltip;
                // The command function receives the literal ON or OFF. Example: onOff => $"SET
                // NOMEMO {onOff}" sends SET NOMEMO ON from On and SET NOMEMO OFF from Off.
                AddMenuItem(settingMenu, "On", () => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, command("ON")),
                    tooltip: $"Turns {label} on for {account}.");
                AddMenuItem(settingMenu, "Off", () => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, command("OFF")),
                    tooltip: $"Turns {label} off for {account}.");
            }
            // Only reorders its arguments for AddOnOffSetting. The command builders are supplied
            // whole from AnopeCommands and are used as given.
            void AddAnopeOnOffSetting(string label, Func<string, string> command, string tooltip, ItemsControl parent, string account)
                => AddOnOffSetting(parent, label, tooltip, account, command);
            // Atheme 7 takes "SET <OPTION> ON|OFF" for the identified account.
            void AddAtheme7OnOffSetting(string option, string label, string account, string tooltip, ItemsControl parent)
                => AddOnOffSetting(parent, label, tooltip, account, onOff => $"SET {option} {onOff}");

            // Info passes no enabled argument, unlike Status and List My Channels below, which are
            // disabled on DALnet connections.
            AddMenuItem(nickMenu, "Info", () => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"INFO {who}"),
                tooltip: "Shows registration details for your nick - when it was registered, last seen, etc.");
            AddMenuItem(nickMenu, "Status", () => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"STATUS {who}"),
                enabled: !isDalnet,
                tooltip: "Checks whether you're currently identified/logged in to your account.");
            // LISTCHANS takes no nick; it goes to the resolved NickServ target on its own.
            AddMenuItem(nickMenu, "List My Channels", () => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, "LISTCHANS"),
                enabled: !isDalnet,
                tooltip: "Lists every channel you have access on.");
            // Ghost and Recover both act on the nick captured when the menu was built, not on a
            // typed name.
            AddMenuItem(nickMenu, "Ghost My Nick", () => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"GHOST {who}"),
                tooltip: "Disconnects whoever's currently using your nick elsewhere (e.g. an old session that didn't close cleanly), freeing it up for you to use.");
            AddMenuItem(nickMenu, "Recover My Nick", () => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"RECOVER {who}"),
                tooltip: "Forces whoever's using your nick to change to a different one, then holds it for you to reclaim.");
            // The dialog is given the services nick as its second argument, but the typed name is
            // what gets sent. Example: typing guest7 sends RELEASE guest7.
            AddMenuItem(nickMenu, "Release My Nick...", () => ShowTextInputDialog("Release Nick", nick,
                (name, _, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"RELEASE {name}"), "Nickname to release"),
                tooltip: "Releases a nick you (or services) recently held via Ghost/Recover, so it can actually be used again.");
            // The command shape is chosen at click time from the flags captured when the menu was
            // built.
            AddMenuItem(nickMenu, "Register...", () =>
            {
                // DALnet and Anope both send the literal REGISTER verb. Any other NickServ network
                // uses the convention's RegisterVerb; for example, inputs pw and addr give
                // "<RegisterVerb> pw addr".
                if (isDalnet)
                {
                    ShowTextInputDialog("Register Account", "REGISTER <password> <email>",
                        (password, email, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"REGISTER {password} {email}"),
                        "Account password", "Email address");
                    return;
                }
                if (isAnope)
                {
                    ShowTextInputDialog("Register Account", "REGISTER <password> <email>",
                        (password, email, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"REGISTER {password} {email}"),
                        "Account password", "Email address");
                    return;
                }
                ShowTextInputDialog("Register Account", $"{convention.RegisterVerb} <password> <email>",
                    (password, email, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration,
                        target, $"{convention.RegisterVerb} {password} {email}"), "Account password", "Email address");
            },
                tooltip: "Registers your current nick as an account, protecting it from being used by anyone else.");
            // Two Group entries send the same GROUP line. The dialog version is enabled only on
            // Anope, and the plain one only when the connection is neither Anope nor DALnet. So at
            // most one is enabled, and a DALnet connection not detected as Anope gets neither.
            AddMenuItem(nickMenu, "Group...", () => ShowTextInputDialog("Group Nickname", nick,
                (name, _, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"GROUP {name}"), "Nickname or account to group with"),
                enabled: isAnope,
                tooltip: "Links your current nick to another account, so both nicks share the same registration and access.");
            AddMenuItem(nickMenu, "Group", () => ShowTextInputDialog("Group Nickname", nick,
                (name, _, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"GROUP {name}"), "Nickname or account to group with"),
                enabled: !isDalnet && !isAnope,
                tooltip: "Links your current nick to another account, so both nicks share the same registration and access.");
            // UNGROUP, like LOGOUT below, takes no argument and is disabled on DALnet.
            AddMenuItem(nickMenu, "Ungroup", () => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, "UNGROUP"), enabled: !isDalnet,
                tooltip: "Removes your current nick from its group, giving it its own separate registration again.");
            AddMenuItem(nickMenu, "Logout", () => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, "LOGOUT"),
                enabled: !isDalnet,
                tooltip: "Logs you out of your account without disconnecting - the opposite of Identify Now.");

            // The Access List submenu is built on every NickServ network, DALnet included.
            MenuItem accessMenu = AddSubmenu(nickMenu, "Access List");
            AddMenuItem(accessMenu, "List", () => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, "ACCESS LIST"),
                tooltip: "Shows the hostmasks allowed to identify to your account without a password.");
            // The typed hostmask follows ACCESS ADD unchanged. Example: *!*@h1 sends ACCESS ADD
            // *!*@h1.
            AddMenuItem(accessMenu, "Add...", () => ShowTextInputDialog("Add Access Entry", "ACCESS ADD",
                (host, _, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"ACCESS ADD {host}"), "Hostmask (e.g. *!*@your-host)"),
                tooltip: "Adds a hostmask that can identify to your account automatically, without needing the password.");
            // Removal mirrors Add, with the hostmask placed after ACCESS DEL as typed.
            AddMenuItem(accessMenu, "Remove...", () => ShowTextInputDialog("Remove Access Entry", "ACCESS DEL",
                (host, _, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"ACCESS DEL {host}"), "Hostmask to remove"),
                tooltip: "Removes a hostmask from your account's access list.");

            // There are three Set layouts. Anope puts the captured nick after SET, other
            // non-DALnet networks use the form without a nick, and DALnet gets a free-form Set
            // dialog plus Language directly in the NickServ menu.
            if (isAnope)
            {
                MenuItem setMenu = AddSubmenu(nickMenu, "Set");
                // Example: connected as moss, typing an address sends SET moss EMAIL followed by
                // that address.
                AddMenuItem(setMenu, "Email...", () => ShowTextInputDialog("Change Email", $"SET {who} EMAIL",
                    (email, _, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"SET {who} EMAIL {email}"), "Email address"),
                    tooltip: "Changes the email address associated with your account.");
                AddMenuItem(setMenu, "Language...", () => ShowTextInputDialog("Change Language", $"SET {who} LANGUAGE",
                    (lang, _, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"SET {who} LANGUAGE {lang}"), "Language code (e.g. EN_US)"),
                    tooltip: "Sets which language services replies to you in.");
                // Hide uses both dialog fields. For nick moss, field EMAIL and value ON give SET
                // moss HIDE EMAIL ON. Neither field is checked before sending.
                AddMenuItem(setMenu, "Hide...", () => ShowTextInputDialog("Hide Account Field",
                    $"SET {who} HIDE", (what, on, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration,
                        target, $"SET {who} HIDE {what} {on}"), "Field to hide (e.g. EMAIL)", "ON or OFF"),
                    tooltip: "Hides a piece of your account information (like email) from showing up in Info to other people.");
                // Private/Secure/Kill all follow the same SET <nick>
                // <OPTION> <ON|OFF> shape.
                AddAnopeOnOffSetting("Private", AnopeCommands.SetPrivate,
                    "When on, hides your account from the LIST command so other people can't see it's registered.", setMenu, who);
                // Each Anope toggle becomes a Set child with On and Off items whose tooltips name
                // the captured nick.
                AddAnopeOnOffSetting("Secure", AnopeCommands.SetSecure,
                    "When on, only hostmasks on your access list can identify without a password - stricter account security.", setMenu, who);
                AddAnopeOnOffSetting("Kill Protection", AnopeCommands.SetKill,
                    "When on, someone using your nick without identifying gets disconnected automatically.", setMenu, who);
            }
            else if (!isDalnet)
            {
                MenuItem setMenu = AddSubmenu(nickMenu, "Set");
                AddMenuItem(setMenu, "Email...", () => ShowTextInputDialog("Change Email", "SET EMAIL",
                    (email, _, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"SET EMAIL {email}"), "Email address"),
                    tooltip: "Changes the email address associated with your account.");
                AddMenuItem(setMenu, "Language...", () => ShowTextInputDialog("Change Language", "SET LANGUAGE",
                    (lang, _, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"SET LANGUAGE {lang}"), "Language code (e.g. EN_US)"),
                    tooltip: "Sets which language services replies to you in.");
                // These five use AddAtheme7OnOffSetting, so each sends SET <option> ON or OFF with
                // no nick. Example: Enforce, then On, sends SET ENFORCE ON.
                AddAtheme7OnOffSetting("HIDEMAIL", "Hide Email", who,
                    "When on, hides your email address from showing up in Info to other people.", setMenu);
                AddAtheme7OnOffSetting("PRIVATE", "Private", who,
                    "When on, hides your account from the LIST command so other people can't see it's registered.", setMenu);
                AddAtheme7OnOffSetting("NOMEMO", "No Memo", who,
                    "When on, blocks memos from being sent to you.", setMenu);
                AddAtheme7OnOffSetting("NOGREET", "No Greet", who,
                    "When on, disables your channel greet messages (shown to others when you join, if set).", setMenu);
                AddAtheme7OnOffSetting("ENFORCE", "Enforce", who,
                    "When on, someone using your nick without identifying gets disconnected automatically.", setMenu);
            }
            else
            {
                // The DALnet Set dialog joins the option and the value after SET with single
                // spaces. Example: EMAIL and a value v send SET EMAIL v.
                AddMenuItem(nickMenu, "Set...", () => ShowTextInputDialog("NickServ Set Command", "SET",
                    (option, value, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"SET {option} {value}"), "Option (e.g. EMAIL)", "Value"),
                    tooltip: "Changes an account setting - type the option name and value, e.g. \"EMAIL you@example.com\".");
                // On DALnet, Language sits directly in the NickServ menu because there is no Set
                // submenu.
                AddMenuItem(nickMenu, "Language...", () => ShowTextInputDialog("Change Language", "SET LANGUAGE",
                    (lang, _, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"SET LANGUAGE {lang}"), "Language code (e.g. EN_US)"),
                    tooltip: "Sets which language services replies to you in.");
            }
            // The captured nick goes between SetVerb and PASSWORD. With nick moss and inputs old
            // and new, the line is "<SetVerb> moss PASSWORD old new". This item is disabled on
            // DALnet, where Email My Password is enabled instead.
            AddMenuItem(nickMenu, "Change Password...", () => ShowTextInputDialog("Change Password", $"{convention.SetVerb} PASSWORD",
                (oldPassword, newPassword, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration,
                    target, $"{convention.SetVerb} {who} PASSWORD {oldPassword} {newPassword}"), "Current password", "New password"),
                enabled: !isDalnet,
                tooltip: "Changes your account's password.");
            // SENDPASS is enabled only on DALnet and targets the captured nick.
            AddMenuItem(nickMenu, "Email My Password", () => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"SENDPASS {who}"),
                enabled: isDalnet,
                tooltip: "Emails your current password to the address on file for your account.");
            // Oper-only services commands.
            AddMenuItem(nickMenu, "Suspend Nick...", () => ShowTextInputDialog("Suspend Nick", "SUSPEND",
                (name, reason, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"SUSPEND {name} {reason}"), "Nickname to suspend", "Reason"),
                enabled: isAnope && net.Client.IsOper,
                tooltip: "Oper-only. Freezes someone's account, preventing it from being used or identified to until unsuspended.");
            // Suspend and Unsuspend need an Anope detection and oper status when the menu is
            // built. Freeze and Unfreeze below need Atheme and oper status instead, so a non-oper
            // sees all four disabled.
            AddMenuItem(nickMenu, "Unsuspend Nick...", () => ShowTextInputDialog("Unsuspend Nick", "UNSUSPEND",
                (name, _, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"UNSUSPEND {name}"), "Nickname to unsuspend"),
                enabled: isAnope && net.Client.IsOper,
                tooltip: "Oper-only. Lifts a suspension placed on someone's account.");
            // Freeze sends ON followed by the reason. Example: name x1 and reason flood give
            // "<SetVerb> x1 FREEZE ON flood".
            AddMenuItem(nickMenu, "Freeze Nick...", () => ShowTextInputDialog("Freeze Nick", $"{convention.SetVerb} FREEZE",
                (name, reason, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration,
                    target, $"{convention.SetVerb} {name} FREEZE ON {reason}"), "Nickname to freeze", "Reason"),
                enabled: isAtheme && net.Client.IsOper,
                tooltip: "Oper-only. Logs out and locks someone's account, preventing further logins until unfrozen.");
            // Unfreeze uses the same SetVerb form with OFF and sends no reason.
            AddMenuItem(nickMenu, "Unfreeze Nick...", () => ShowTextInputDialog("Unfreeze Nick", $"{convention.SetVerb} FREEZE",
                (name, _, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration,
                    target, $"{convention.SetVerb} {name} FREEZE OFF"), "Nickname to unfreeze"),
                enabled: isAtheme && net.Client.IsOper,
                tooltip: "Oper-only. Lifts a freeze placed on someone's account.");
            // Drop takes two steps. The name dialog opens a confirmation, and only the
            // confirmation callback sends DROP with the name typed in the first step.
            AddMenuItem(nickMenu, "Drop Nick...", () => ShowTextInputDialog("Drop Nickname", nick,
                (name, _, _) => ShowConfirmationDialog(
                    $"Are you sure you want to unregister {name}? This cannot be undone - anyone can then register it again.",
                    "Confirm Drop", (_, _, _) => _ = SendObservedPrivmsgAsync(net, menuSessionGeneration, target, $"DROP {name}"))),
                tooltip: "Permanently unregisters your nick - it goes back to being unregistered and anyone could claim it afterward. Cannot be undone.");
        }

        // The group is appended even when only Identify Now was added to it.
        menu.Items.Add(nickMenu);
    }

    /// <summary>
    /// Builds a new ContextMenu at the mouse pointer for the buffer's network and fills it in a
    /// fixed order. Each Add call appends to the same menu, so whether a group gets a leading
    /// separator depends on what earlier calls added.
    /// </summary>
    private void ShowStatusMenu(BufferViewModel buf, UIElement placementTarget)
    {
        // A missing style resource yields null, and each Add method checks for that before
        // applying the style.
        Style? itemStyle = Application.Current.Resources["MossMenuItemStyle"] as Style;
        ContextMenu menu = new()
        {
            PlacementTarget = placementTarget,
            Placement = PlacementMode.MousePoint
        };
        if (Application.Current.Resources["MossContextMenuStyle"] is Style menuStyle)
            menu.Style = menuStyle;

        // The call order here is the on-screen order: services groups first, then custom popups
        // and script entries for the "status" context.
        AddServicesMenu(menu, buf.Network, itemStyle);
        AddMemoServMenu(menu, buf.Network, itemStyle);
        AddHostServMenu(menu, buf.Network, itemStyle);
        AddXPersonalMenu(menu, buf.Network, itemStyle);
        AddQPersonalMenu(menu, buf.Network, itemStyle);
        AddOperServMenu(menu, buf.Network, itemStyle);
        AddCustomPopupMenus(menu, buf.Network, buf, "status", itemStyle: itemStyle);
        // Script entries receive the separator style directly, unlike the group methods, which
        // look it up themselves.
        AddScriptContextMenus(menu, buf.Network, "status", buf, "", "",
            itemStyle: itemStyle,
            separatorStyle: Application.Current.Resources["MossSeparatorStyle"] as Style);

        // When no group matched and no custom or script entries were added, the menu is never
        // opened, so no empty popup appears.
        if (menu.Items.Count == 0)
            return;
        // Opening is the last step, after every group has been appended.
        menu.IsOpen = true;
    }

    // Atheme MemoServ: an offline inbox-style messaging system.
    private void AddMemoServMenu(ContextMenu menu, NetworkViewModel net, Style? itemStyle)
    {
        // As in the other groups, the generation is captured before the software check, so items
        // compare against the session current when the menu was built.
        long menuSessionGeneration = net.CaptureLiveSessionGeneration();
        // MemoServ is offered only when the detected services software is Atheme, compared without
        // regard to case.
        if (!string.Equals(net.Client.DetectedServicesSoftware, "Atheme", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (menu.Items.Count > 0)
        {
            Separator separator = new();
            if (Application.Current.Resources["MossSeparatorStyle"] is Style separatorStyle)
                separator.Style = separatorStyle;
            menu.Items.Add(separator);
        }

        // The header is fixed text, unlike the Services group, whose header comes from the
        // convention.
        MenuItem memoServMenu = new() { Header = "MemoServ" };
        if (itemStyle != null)
        {
            memoServMenu.Style = itemStyle;
        }

        // Lines go to the resolved MemoServ target without a MEMOSERV prefix. The MEMOSERV words
        // passed to the dialogs are not part of the sent line.
        string target = net.ResolveServicesTarget("MemoServ");
        // Send uses two fields, and the text is kept whole after the recipient. Example: recipient
        // x1 and text see you later send SEND x1 see you later.
        AddMenuItem(memoServMenu, "Send Memo...", () => ShowTextInputDialog("Send Memo", "MEMOSERV SEND",
            (recipient, text, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                target, $"SEND {recipient} {text}"),
            "Recipient nick", "Memo text"),
            tooltip: "Sends an offline message to a nick - they'll be told about it the next time they connect.");
        AddMenuItem(memoServMenu, "List Memos", () => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
            target, "LIST"),
            tooltip: "Shows every memo in your inbox, with who sent each one and when.");
        // The memo number is not parsed; whatever is typed follows READ.
        AddMenuItem(memoServMenu, "Read Memo...", () => ShowTextInputDialog("Read Memo", "MEMOSERV READ",
            (index, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                target, $"READ {index}"),
            "Memo number (from MEMOSERV LIST)"),
            tooltip: "Reads a specific memo by its number.");
        AddMenuItem(memoServMenu, "Read New Memos", () => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
            target, "READ NEW"),
            tooltip: "Reads any memos you haven't seen yet.");
        // The field is sent as typed after DELETE, so a number or a keyword such as OLD, ALL or
        // NEW reaches MemoServ unchanged.
        AddMenuItem(memoServMenu, "Delete Memo...", () => ShowTextInputDialog("Delete Memo", "MEMOSERV DELETE",
            (index, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                target, $"DELETE {index}"),
            "Memo number, OLD, ALL, or NEW"),
            tooltip: "Deletes a specific memo (by number), all your read memos (OLD), or your entire inbox (ALL).");

        // The group is appended only after all five items are in it.
        menu.Items.Add(memoServMenu);
    }

    // Atheme HostServ: request a vhost / activate-deactivate your own
    // approved vhost, plus oper-only handling of pending requests.
    private void AddHostServMenu(ContextMenu menu, NetworkViewModel net, Style? itemStyle)
    {
        long menuSessionGeneration = net.CaptureLiveSessionGeneration();
        // HostServ uses the same Atheme-only check as MemoServ.
        if (!string.Equals(net.Client.DetectedServicesSoftware, "Atheme", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (menu.Items.Count > 0)
        {
            Separator separator = new();
            if (Application.Current.Resources["MossSeparatorStyle"] is Style separatorStyle)
                separator.Style = separatorStyle;
            menu.Items.Add(separator);
        }

        MenuItem hostServMenu = new() { Header = "HostServ" };
        if (itemStyle != null)
        {
            hostServMenu.Style = itemStyle;
        }

        // The target is resolved once, and every HostServ item in this group, oper items included,
        // uses it.
        string target = net.ResolveServicesTarget("HostServ");
        AddMenuItem(hostServMenu, "Request Vhost...", () => ShowTextInputDialog("Request Vhost", "REQUEST",
            (vhost, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                target, $"REQUEST {vhost}"),
            "Requested vhost"),
            tooltip: "Requests a custom vhost for your account. Network staff need to approve it before it takes effect.");
        // ON and OFF are sent as bare words because the target is already HostServ.
        AddMenuItem(hostServMenu, "Activate My Vhost", () => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
            target, "ON"),
            tooltip: "Turns on your approved vhost - others see it instead of your real hostname.");
        AddMenuItem(hostServMenu, "Deactivate My Vhost", () => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
            target, "OFF"),
            tooltip: "Turns off your vhost - others see your real hostname again. For permanent removal, network staff need to be asked.");

        // The approval submenu depends on oper status at build time. A user who becomes an oper
        // later must reopen the menu to see it.
        if (net.Client.IsOper)
        {
            MenuItem approveRequestsMenu = new()
            {
                Header = "Approve Requests"
            };
            if (itemStyle != null)
            {
                approveRequestsMenu.Style = itemStyle;
            }
            AddMenuItem(approveRequestsMenu, "List Waiting", () => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration, target, "WAITING"),
                tooltip: "Oper-only. Lists every vhost request currently waiting for approval.");
            // Approval sends ACTIVATE with the typed nick and asks for no confirmation.
            AddMenuItem(approveRequestsMenu, "Activate...", () => ShowTextInputDialog("Approve Vhost Request", "HOSTSERV ACTIVATE",
                (name, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                    target, $"ACTIVATE {name}"),
                "Nickname"),
                tooltip: "Oper-only. Approves a pending vhost request - the person gets a memo letting them know.");
            // Reject puts the reason after the nick. Example: nick x1 and reason too long send
            // REJECT x1 too long.
            AddMenuItem(approveRequestsMenu, "Reject...", () => ShowTextInputDialog("Reject Vhost Request", "HOSTSERV REJECT",
                (name, reason, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                    target, $"REJECT {name} {reason}"),
                "Nickname", "Reason"),
                tooltip: "Oper-only. Rejects a pending vhost request - the person gets a memo letting them know.");
            // The submenu is attached after its items are added, and before the HostServ group is
            // added to the context menu.
            hostServMenu.Items.Add(approveRequestsMenu);
        }

        menu.Items.Add(hostServMenu);
    }

    // Personal commands for networks whose services bot is named "X".
    private void AddXPersonalMenu(ContextMenu menu, NetworkViewModel net, Style? itemStyle)
    {
        // The generation is captured before the check, as in the other groups.
        long menuSessionGeneration = net.CaptureLiveSessionGeneration();

        // A null convention makes the left side null, which never equals X, so networks without a
        // convention get no X group.
        if (!string.Equals(net.EffectiveServicesConvention()?.ServicesNick, "X", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (menu.Items.Count > 0)
        {
            Separator separator = new();
            if (Application.Current.Resources["MossSeparatorStyle"] is Style separatorStyle)
                separator.Style = separatorStyle;
            menu.Items.Add(separator);
        }

        MenuItem xMenu = new() { Header = "X" };
        if (itemStyle != null)
        {
            xMenu.Style = itemStyle;
        }

        // Dialog captions include the resolved target, but each sent line starts with the command
        // word only.
        string target = net.ResolveServicesTarget("X");
        // The whole Password field follows LOGIN, so extra words typed there, such as a TOTP code,
        // travel in the same line.
        AddMenuItem(xMenu, "Login...", () => ShowTextInputDialog("X Login", $"LOGIN {target}",
            (arg, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                target, $"LOGIN {arg}"),
            "Password", null, "If you have TOTP two-factor enabled, add the code as a third word after your password."),
            tooltip: "Logs you into your X account. If you have TOTP two-factor enabled, add the code as a third word after your password.");
        // VERIFY and INFO below send the typed nick or username, not the user's own nick.
        AddMenuItem(xMenu, "Verify...", () => ShowTextInputDialog("X Verify User", $"VERIFY {target}",
            (arg, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                target, $"VERIFY {arg}"),
            "Nickname"),
            tooltip: "Checks whether a nick is logged into X, and whether they're network staff or an IRCop.");
        // The argument-free items that follow each send one fixed word to the X target.
        AddMenuItem(xMenu, "My Info", () => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
            target, "MYINFO"),
            tooltip: "Shows every channel you have access to (only visible to you and CService staff).");
        AddMenuItem(xMenu, "Lookup User...", () => ShowTextInputDialog("X Lookup User", $"INFO {target}",
            (arg, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                target, $"INFO {arg}"),
            "Username"),
            tooltip: "Shows information about a user's account, unless they've set themselves invisible.");
        AddMenuItem(xMenu, "Show My Commands", () => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
            target, "COMMANDS"),
            tooltip: "Lists every X command available at your current access level.");
        AddMenuItem(xMenu, "Show My Ignore Entry", () => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
            target, "SHOWIGNORE"),
            tooltip: "Shows whether X is currently ignoring you or a friend, and for how much longer.");
        AddMenuItem(xMenu, "MOTD", () => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
            target, "MOTD"),
            tooltip: "Shows X's message of the day.");

        // SET has its own submenu, mirroring the Services menu's
        // NickServ > Set pattern.
        MenuItem setMenu = new() { Header = "Set" };
        if (itemStyle != null)
        {
            setMenu.Style = itemStyle;
        }
        // X's Set items follow the same pattern: the caption names the target, and the sent line
        // is SET LANGUAGE with the typed code.
        AddMenuItem(setMenu, "Language...", () => ShowTextInputDialog("X Set Language", $"SET {target} LANGUAGE",
            (lang, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                target, $"SET LANGUAGE {lang}"),
            "Language code (e.g. EN)"),
            tooltip: "Sets which language X replies to you in.");
        // Invisible first takes a value, then shows a confirmation that quotes it. The value is
        // sent unchanged, so whatever was typed, not only ON or OFF, ends up after SET INVISIBLE.
        AddMenuItem(setMenu, "Invisible (ON/OFF)...", () => ShowSingleValueDialog("X Invisible", $"SET {target} INVISIBLE ON",
            "ON or OFF", "OFF",
            (value, _, _) => ShowConfirmationDialog($"Send {target} INVISIBLE {value}?", "X Set Invisible",
                (_, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                    target, $"SET INVISIBLE {value}"))),
            tooltip: "When on, hides your account info (like online status) from the INFO command. On by default for accounts registered after November 2016.");
        // No Add User uses the same value-then-confirm chain, sending SET NOADDUSER with the
        // entered value.
        AddMenuItem(setMenu, "No Add User (ON/OFF)...", () => ShowSingleValueDialog("X No Add User", $"SET {target} NOADDUSER ON",
            "ON or OFF", "OFF",
            (value, _, _) => ShowConfirmationDialog($"Send {target} NOADDUSER {value}?", "X Set No Add User",
                (_, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                    target, $"SET NOADDUSER {value}"))),
            tooltip: "When on, stops other users from adding you to their channels' access lists.");
        // Set is attached here, so it appears after MOTD and before Suspend My Account.
        xMenu.Items.Add(setMenu);

        // Self-suspension is sent only after confirmation. Days and reason are placed as typed;
        // for example, 3 and compromised give SUSPEND 3 compromised.
        AddMenuItem(xMenu, "Suspend My Account...", () => ShowTextInputDialog("Suspend Account", "SUSPEND",
            (days, reason, _) => ShowConfirmationDialog($"Suspend your own X account for {days} day(s): {reason}? This is meant for a suspected compromise only - don't do this casually.",
                "Confirm Suspend", (_, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                    target, $"SUSPEND {days} {reason}")),
            "Days", "Reason"),
            tooltip: "Immediately suspends your own account. Meant only for a suspected compromise - use with extreme caution.");

        // The X group is appended only when the earlier check passed.
        menu.Items.Add(xMenu);
    }

    // Personal commands for networks whose services bot is named "Q".
    private void AddQPersonalMenu(ContextMenu menu, NetworkViewModel net, Style? itemStyle)
    {
        long menuSessionGeneration = net.CaptureLiveSessionGeneration();

        // Q uses the same null-safe, case-insensitive check on the convention's bot nick as X.
        if (!string.Equals(net.EffectiveServicesConvention()?.ServicesNick, "Q", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (menu.Items.Count > 0)
        {
            Separator separator = new();
            if (Application.Current.Resources["MossSeparatorStyle"] is Style separatorStyle)
                separator.Style = separatorStyle;
            menu.Items.Add(separator);
        }

        MenuItem qMenu = new() { Header = "Q" };
        if (itemStyle != null)
        {
            qMenu.Style = itemStyle;
        }

        // Every Q item below messages this one resolved target.
        string target = net.ResolveServicesTarget("Q");
        // AUTH takes the account name and password from two fields. Example: account a1 and
        // password p send AUTH a1 p.
        AddMenuItem(qMenu, "Auth...", () => ShowTextInputDialog("Q Auth", $"AUTH {target}",
            (user, pass, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                target, $"AUTH {user} {pass}"),
            "Account name (not your nick)", "Password",
            "QuakeNet recommends using /auth instead where your client supports it."),
            tooltip: "Logs you into your Q account. QuakeNet recommends using /auth instead where your client supports it.");
        // Create Account shows a confirmation quoting the chosen name, and only then sends ADDUSER
        // with the name and the email.
        AddMenuItem(qMenu, "Create Account...", () => ShowTextInputDialog("Q Create Account", $"ADDUSER {target}",
            (chosenUsername, email, _) => ShowConfirmationDialog(
                $"Create a new Q account named '{chosenUsername}' using your current nick? You'll receive an emailed confirmation link and need to complete a captcha before it's usable - unauthed accounts are removed after 3 days.",
                "Confirm Create Account", (_, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                    target, $"ADDUSER {chosenUsername} {email}")),
            "Account name (can differ from your nick)", "E-mail address"),
            tooltip: "Creates a new Q account under your current nick. You'll get an emailed link and a captcha to complete setup - accounts never authed to expire after 3 days.");
        // WHOAMI, like the other argument-free Q items, sends immediately with no dialog.
        AddMenuItem(qMenu, "Who Am I", () => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration, target, "WHOAMI"),
            tooltip: "Shows your account details - ID, flags, email, last auth, and every channel you're known at.");
        AddMenuItem(qMenu, "Look Up User...", () => ShowTextInputDialog("Q Look Up User", $"WHOIS {target}",
            (arg, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                target, $"WHOIS {arg}"),
            "Username"),
            tooltip: "Shows account details for another user, if they're currently authed.");
        AddMenuItem(qMenu, "Auth History", () => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
            target, "HISTORY"),
            tooltip: "Shows the last 10 logins to your account - useful for spotting a stolen password.");
        // Email and password changes are each confirmed before SET EMAIL or PASS is sent with the
        // typed value.
        AddMenuItem(qMenu, "Change Email...", () => ShowTextInputDialog("Q Change Email", $"SET {target} EMAIL",
            (email, _, _) => ShowConfirmationDialog($"Change your Q account's email address to '{email}'? This can't be undone directly for a while - critical settings get locked down afterward except via RESET.",
                "Confirm Email Change", (_, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                    target, $"SET EMAIL {email}")),
            "New e-mail address"),
            tooltip: "Changes the email address on your account. Other critical settings can't be changed for a few days afterward except via RESET, for security.");
        AddMenuItem(qMenu, "Change Password...", () => ShowTextInputDialog("Q Change Password", $"PASS {target}",
            (newPassword, _, _) => ShowConfirmationDialog("Change your Q account's password? This can't be undone directly for a while - critical settings get locked down afterward except via RESET.",
                "Confirm Password Change", (_, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                    target, $"PASS {newPassword}")),
            "New password"),
            tooltip: "Changes your account password. Other critical settings can't be changed for a few days afterward except via RESET, for security.");
        // This request needs no confirmation. The username and the email follow EMAIL in that
        // order.
        AddMenuItem(qMenu, "Request Password By Email...", () => ShowTextInputDialog("Q Request Password By Email",
            $"EMAIL {target}", (username, email, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                target, $"EMAIL {username} {email}"), "Account name", "E-mail address"),
            tooltip: "Emails your password to you if you've lost it. Accounts expire after 180 days of inactivity.");
        // The code field is placed after RESET exactly as typed.
        AddMenuItem(qMenu, "Reset Recent Change...", () => ShowTextInputDialog("Q Reset", $"RESET {target}",
            (activationKey, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                target, $"RESET {activationKey}"),
            "The code emailed to you (starts with '/msg X RESET ' in Q's actual message)"),
            tooltip: "Undoes a recent email or password change using the code Q emailed you - only works if you actually received that email.");

        // SET has its own submenu, mirroring the Services menu's
        // NickServ > Set pattern and X's Set submenu above.
        MenuItem setMenu = new() { Header = "Set" };
        if (itemStyle != null)
        {
            setMenu.Style = itemStyle;
        }
        // USET text is sent unchanged after confirmation. Example: SIGNUP ON reaches Q as USET
        // SIGNUP ON.
        AddMenuItem(setMenu, "User Flags...", () => ShowTextInputDialog("Q Set User Flags", $"USET {target}",
            (uset, _, _) => ShowConfirmationDialog($"Change your Q user flags to '{uset}' (signup flag, achievements, and notice-vs-privmsg preference)?",
                "Confirm Set User Flags", (_, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                    target, $"USET {uset}")),
            "User flags (e.g. SIGNUP ON; ACHIEVE AUTO; NOTICE ON)"),
            tooltip: "Changes your personal account flags - achievements system and notice-vs-privmsg preference.");
        // Set is attached before the Op, Voice and Invite items, which places it in the middle of
        // the Q list.
        qMenu.Items.Add(setMenu);
        AddMenuItem(qMenu, "Op Me Everywhere", () => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration, target, "OPME"),
            tooltip: "Ops you on every channel where you have op access and aren't already opped.");
        AddMenuItem(qMenu, "Voice Me Everywhere", () => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration, target, "VOICEME"),
            tooltip: "Voices you on every channel where you have voice access and aren't already voiced.");
        AddMenuItem(qMenu, "Invite Me Everywhere", () => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration, target, "INVITEME"),
            tooltip: "Invites you to every channel you're known at but not currently in.");
        // The mask is passed through unchanged. Example: typing * sends REQUEST *.
        AddMenuItem(qMenu, "Show My Commands...", () => ShowTextInputDialog("Q Request My Commands", $"REQUEST {target}",
            (mask, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                target, $"REQUEST {mask}"), "Wildcard mask (leave as a single * to list all)"),
            tooltip: "Lists every Q command currently available to you, optionally filtered by a wildcard mask.");
        AddMenuItem(qMenu, "Q Version", () => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration, target, "VERSION"),
            tooltip: "Shows Q's version number and compile date.");
        // CHALLENGE is sent bare. This menu does nothing with the reply.
        AddMenuItem(qMenu, "Request Secure Login Challenge", () => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
            target, "CHALLENGE"),
            tooltip: "Requests a challenge string for encrypted authentication (CHALLENGEAUTH), so your password never has to be sent in plain text. Computing the actual response requires external tooling that TorreTia doesn't provide.");

        menu.Items.Add(qMenu);
    }

    // Staff services commands, offered to opers on Anope and Atheme networks.
    private void AddOperServMenu(ContextMenu menu, NetworkViewModel net, Style? itemStyle)
    {
        // The generation is captured first, then both software flags are read from the same
        // detected string.
        long menuSessionGeneration = net.CaptureLiveSessionGeneration();
        bool isAnope = string.Equals(net.Client.DetectedServicesSoftware, "Anope", StringComparison.OrdinalIgnoreCase);
        bool isAtheme = string.Equals(net.Client.DetectedServicesSoftware, "Atheme", StringComparison.OrdinalIgnoreCase);
        // && binds tighter than ||, so this returns when neither Anope nor Atheme is detected, or
        // when the user is not an oper. Example: Atheme without oper status gives false || true,
        // which returns.
        if (!isAnope && !isAtheme || !net.Client.IsOper)
        {
            return;
        }

        if (menu.Items.Count > 0)
        {
            Separator separator = new();
            if (Application.Current.Resources["MossSeparatorStyle"] is Style separatorStyle)
                separator.Style = separatorStyle;
            menu.Items.Add(separator);
        }

        MenuItem operMenu = new() { Header = "OperServ" };
        if (itemStyle != null)
        {
            operMenu.Style = itemStyle;
        }
        // OperServ items use this target; the Global items further down resolve their own.
        string target = net.ResolveServicesTarget("OperServ");
        // AKill is shared by both kinds of services software and is attached before the
        // software-specific items.
        MenuItem akillMenu = new() { Header = "AKill" };
        if (itemStyle != null)
        {
            akillMenu.Style = itemStyle;
        }
        AddMenuItem(akillMenu, "List", () => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration, target, "AKILL LIST"),
            tooltip: "Shows every network-wide ban (AKill) currently active.");
        // Add inserts the REASON keyword. Example: mask *@h1 and reason flood send AKILL ADD *@h1
        // REASON flood.
        AddMenuItem(akillMenu, "Add...", () => ShowTextInputDialog("AKill a User", "OPERSERV AKILL ADD",
            (mask, reason, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                target, $"AKILL ADD {mask} REASON {reason}"),
            "Nick!user@host (or user@host) mask", "Reason"),
            tooltip: "Bans a hostmask from the entire network, not just one channel - anyone matching it gets disconnected and can't reconnect.");
        // Removal sends only the mask after AKILL DEL and asks for no confirmation.
        AddMenuItem(akillMenu, "Remove...", () => ShowTextInputDialog("Remove AKill", "OPERSERV AKILL DEL",
            (mask, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                target, $"AKILL DEL {mask}"),
            "Nick!user@host (or user@host) mask"),
            tooltip: "Lifts a network-wide ban, letting that hostmask connect again.");
        operMenu.Items.Add(akillMenu);
        // Anope gets Kill, Kick and Chankill. The else branch can be reached only on Atheme after
        // the earlier check, and it gets the CLEARCHAN sweeps, MODE and the Global items.
        if (isAnope)
        {
            AddMenuItem(operMenu, "Kill User...", () => ShowTextInputDialog("Kill User", "OPERSERV KILL",
                (name, reason, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                    target, $"KILL {name} {reason}"),
                "Nickname", "Reason"),
                tooltip: "Disconnects a user from the network immediately. A one-off disconnect, not a ban - they can reconnect right away unless also AKilled.");
            // Kick uses all three dialog fields in order: channel, then nick, then reason.
            AddMenuItem(operMenu, "Kick From Channel...", () => ShowTextInputDialog("Kick User From Channel", "OPERSERV KICK",
                (channel, name, reason) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                    target, $"KICK {channel} {name} {reason}"),
                "Channel", "Nickname", "Reason"),
                tooltip: "Kicks someone from any channel you choose, using OperServ's authority rather than needing ops in that channel yourself.");
            // Chankill needs a confirmation that names the channel before CHANKILL is sent.
            AddMenuItem(operMenu, "Channel Kill (AKill everyone in a channel)...", () => ShowTextInputDialog("Channel Kill", "OPERSERV CHANKILL",
                (channel, reason, _) => ShowConfirmationDialog($"AKill EVERYONE currently in {channel}? They'll all be banned network-wide.", "Confirm Channel Kill", (_, _, _) =>
                _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                    target, $"CHANKILL {channel} {reason}")),
                "Channel", "Reason"),
                tooltip: "Network-wide bans every single person currently in a channel, all at once. Severe and wide-reaching - meant for shutting down a channel being used for abuse.");
        }
        else
        {
            // Kick, kill or ban everyone in one channel at once.
            void AddChannelSweep(string label, string command, string tooltip)
            {
                // Each sweep pairs a display label with a CLEARCHAN subcommand. Example: label
                // Kick with command KICK gives the header Kick Channel Occupants (all of them)...
                // and, after confirmation, sends CLEARCHAN KICK followed by the channel and the
                // reason.
                AddMenuItem(operMenu, $"{label} Channel Occupants (all of them)...", () => ShowTextInputDialog(
                    $"{label} Channel Occupants", $"OPERSERV CLEARCHAN {command}",
                    (channel, reason, _) => ShowConfirmationDialog($"{command} EVERYONE currently in {channel}?", $"Confirm {label}",
                        (_, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                            target, $"CLEARCHAN {command} {channel} {reason}")),
                    "Channel", "Reason"),
                    tooltip: tooltip);
            }

            AddChannelSweep("Kick", "KICK",
                "Kicks every user currently in a channel, all at once.");
            AddChannelSweep("Kill", "KILL",
                "Disconnects every user currently in a channel from the network, all at once.");
            AddChannelSweep("AKill", "AKILL",
                "Network-bans every user currently in a channel for one week, all at once. The most severe of the three options.");
            // MODE sends the channel and then the mode string as typed, with no confirmation.
            AddMenuItem(operMenu, "Set Channel Mode...", () => ShowTextInputDialog("OperServ Channel Mode", "OPERSERV MODE",
                (channel, modes, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                    target, $"MODE {channel} {modes}"),
                "Channel", "Modes (e.g. +b-o Nick)"),
                tooltip: "Directly changes a channel's modes using OperServ's authority, bypassing normal access. Some networks consider this an inappropriate use of oper power outside genuine emergencies.");
            // Global items go to a separately resolved Global target, not to OperServ, so GLOBAL
            // and CLEAR are sent to that service.
            string globalTarget = net.ResolveServicesTarget("Global");
            AddMenuItem(operMenu, "Broadcast Network Notice...", () => ShowTextInputDialog("Network Notice", "GLOBAL",
                (text, _, _) => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                    globalTarget, $"GLOBAL {text}"),
                "Message text"),
                tooltip: "Sends a one-line message to every user currently on the network.");
            // CLEAR is sent at once, with no dialog or confirmation.
            AddMenuItem(operMenu, "Clear Global Buffer", () => _ = SendObservedPrivmsgForSessionAsync(net, menuSessionGeneration,
                globalTarget, "CLEAR"),
                tooltip: "Discards any queued global message lines that haven't been sent yet.");
        }
        // The OperServ group is appended last among the services groups, matching the order of
        // calls in ShowStatusMenu.
        menu.Items.Add(operMenu);
    }
}
