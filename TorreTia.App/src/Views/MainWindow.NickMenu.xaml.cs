/*
 * Builds the main window's right-click menus in code: a bookmark menu for a clicked message, the
 * user menu for a nickname, and a filter predicate for the nick list. Each menu is created fresh
 * on every call and opened at once by setting PlacementTarget to the window and IsOpen to true.
 * Handlers capture the arguments and local values of the call that built the menu. Most settings
 * items change the in-memory AppSettings.Instance list, call TrySave, and undo the in-memory
 * change if saving fails. IRC operator items record the live session generation when clicked and
 * then hand their async work to TaskReliability.Observe instead of awaiting it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Offers add and remove actions for the bookmark on clickedLine in buffer; both values are
    /// captured by the handlers, so every item acts on the message that was right-clicked when the
    /// menu was built.
    /// </summary>
    private void ShowForwardedLinkMenu(BufferViewModel buffer, MessageLine clickedLine)
    {
        var menu = new ContextMenu();
        var removeBookmark = new MenuItem
        {
            Header = "Remove Bookmark",
        };
        removeBookmark.Click += (_, _) =>
        {
            // The default button is No, so pressing Enter on this prompt keeps the bookmark.
            var result = MessageBox.Show(
                this,
                "Remove this conversation bookmark?\n\n"
                + "This only removes the saved bookmark. The IRC message itself is not deleted.",
                "Remove Bookmark",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (result != MessageBoxResult.Yes)
                return;

            // Remove returns only a bool, so one warning covers both an absent bookmark and a
            // failed save.
            if (!ConversationBookmarkService.Remove(buffer, clickedLine))
            {
                MessageBox.Show(
                    this,
                    "TorreTia could not remove that bookmark. It may already be gone, "
                    + "or the local bookmark file could not be saved.",
                    "Remove Bookmark",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        };

        // Shared by both add items. A false result from TryAdd is treated as a save failure and
        // stops here. On success, alreadyBookmarked separates an existing bookmark (an information
        // box) from a new one (no message at all). The first out value is discarded.
        void TryAddConversationBookmark(string note)
        {
            if (!ConversationBookmarkService.TryAdd(buffer, clickedLine, note, out _, out var alreadyBookmarked))
            {
                MessageBox.Show(
                    this,
                    "TorreTia could not save that conversation bookmark. "
                    + "The local bookmark file may be unavailable or locked.",
                    "Bookmark Not Saved",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            if (alreadyBookmarked)
            {
                MessageBox.Show(
                    this,
                    "That message is already bookmarked.",
                    "Conversation Bookmark",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        var quickBookmark = new MenuItem { Header = "Quick Bookmark (no note)" };
        // The quick item passes an empty note, so it stores the same bookmark the note item stores
        // when its prompt is left blank.
        quickBookmark.Click += (_, _) => TryAddConversationBookmark(string.Empty);
        var noteBookmark = new MenuItem { Header = "Quick Bookmark + Private Note..." };
        noteBookmark.Click += (_, _) =>
        {
            // The prompt starts empty. Cancel adds nothing, while OK with a blank value still adds
            // a bookmark with an empty note.
            var prompt = new SimplePromptWindow(
                "Bookmark message",
                "Optional private note for this bookmark:",
                string.Empty)
            {
                Owner = this,
            };
            if (prompt.ShowDialog() == true)
                TryAddConversationBookmark(prompt.Value);
        };
        // The two add items come first, and the separator keeps the remove action apart from them.
        menu.Items.Add(quickBookmark);
        menu.Items.Add(noteBookmark);
        menu.Items.Add(new Separator());
        menu.Items.Add(removeBookmark);

        // With no Placement set, a WPF ContextMenu opens at the mouse position. Targeting the
        // window gives the menu a visual owner for resources and focus.
        menu.PlacementTarget = this;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Returns a predicate for a collection view filter. Objects that are not NickEntry are hidden.
    /// The category check runs first and the text search second, so both must pass. The filter
    /// string is matched exactly and with case sensitivity, so any other value, such as "All", lets
    /// every entry through. search must not be null because its Length is read.
    /// </summary>
    private static Predicate<object> CreateNickListFilter(string filter, string search)
        => item =>
        {
            if (item is not NickEntry entry)
                return false;
            // "Ops" accepts the ~, &, @ and % prefixes but not +. For example, an entry prefixed
            // '@' passes and one prefixed '+' is rejected.
            bool passesFilter = filter switch
            {
                "Ops" => entry.PrefixSymbol is '~' or '&' or '@' or '%',
                "Watched" => entry.IsWatched,
                "Regulars" => entry.IsRegular,
                "Away" => entry.IsAway,
                "Notes" => entry.HasNote,
                "Aliases" => entry.HasAliases,
                _ => true,
            };
            if (!passesFilter)
                return false;
            // An empty search keeps every entry that passed the category. Otherwise a match in any
            // one of the five fields is enough.
            if (search.Length == 0)
                return true;
            return MatchesNickSearch(entry.Nick, search)
                || MatchesNickSearch(entry.Ident, search)
                || MatchesNickSearch(entry.Host, search)
                || MatchesNickSearch(entry.Account, search)
                || MatchesNickSearch(entry.AliasSummary, search);
        };

    /// <summary>
    /// Builds the full user menu for nick on net. displayBuffer is where WHOIS, CTCP, scan output
    /// and save errors are written. channelContext is null when the menu is not opened from a
    /// channel, and the current-channel SAJOIN and SAPART items then do nothing when clicked. Items
    /// that depend on a known host are added only when the alias data has one.
    /// </summary>
    private void ShowUserNickMenu(
        string nick,
        NetworkViewModel net,
        string? channelContext,
        BufferViewModel displayBuffer)
    {
        // Styles are looked up once and reused. TryFindResource returns null for a missing key,
        // and a value that is not a Style also becomes null, so items then keep the default menu
        // look.
        var itemStyle = TryFindResource("IrcMenuItem") as Style;
        var separatorStyle = TryFindResource("IrcMenuSeparator") as Style;

        // Disabled items never get a Click handler, so their action cannot run even if the item is
        // enabled later.
        MenuItem LabelItem(string header, Action click, bool enabled = true, string? tooltip = null)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            if (itemStyle is not null) item.Style = itemStyle;
            if (tooltip is not null) item.ToolTip = tooltip;
            if (enabled) item.Click += (_, _) => click();
            return item;
        }

        // Applies the shared separator style when it exists, so separators match the menu items.
        void Sep(ItemsControl parent)
        {
            var separator = new Separator();
            if (separatorStyle is not null) separator.Style = separatorStyle;
            parent.Items.Add(separator);
        }

        // The clipboard helper receives a description of the copied value and a title for its
        // failure dialog.
        var copyNick = LabelItem("Copy Nickname", () =>
            ClipboardReliability.TrySetText(this, nick, "the nickname", "Copy Failed"));

        var menu = new ContextMenu { Style = TryFindResource("IrcContextMenu") as Style };

        menu.Items.Add(copyNick);
        Sep(menu);

        menu.Items.Add(LabelItem("Nick History...", () =>
            new UserHistoryWindow(net, nick) { Owner = this }.Show()));
        menu.Items.Add(LabelItem("Recent Aliases...", () =>
            new UserHistoryWindow(net, nick) { Owner = this }.Show()));
        // The forced variant passes true as the third argument. The plain one leaves it at its
        // default.
        menu.Items.Add(LabelItem("Whois Again", () => net.WhoisAgain(nick, displayBuffer)));
        menu.Items.Add(LabelItem("Force Whois (+rdn, bypasses Stop negative whois hits)", () =>
            net.WhoisAgain(nick, displayBuffer, true)));
        menu.Items.Add(LabelItem("Search...", () =>
        {
            // Only channel and query buffers narrow the search to their own name. For any other
            // buffer kind the target is null.
            string? menuTarget = displayBuffer.Kind is BufferKind.Channel or BufferKind.Query
                ? displayBuffer.Name
                : null;
            new MessageSearchWindow(
                ViewModel,
                net.Profile.Name,
                menuTarget,
                nick)
            { Owner = this }.Show();
        }));
        menu.Items.Add(LabelItem("AI moderation report...", () =>
            new AiModerationWindow(net, displayBuffer, nick) { Owner = this }.Show()));

        Sep(menu);

        menu.Items.Add(LabelItem("Send File", () =>
            InitiateDccSend(net, nick)));
        menu.Items.Add(LabelItem("DCC Chat", () =>
            InitiateDccChat(net, nick)));

        // Opens the Userlist tab of the user lists window modally. This item does not ban the nick
        // by itself.
        menu.Items.Add(LabelItem("Ban...", () =>
            new UserListsWindow(ViewModel, net, UserListsWindow.BuddyListTab.Userlist)
            { Owner = this }.ShowDialog()));

        // knownHost is null unless the alias data has a host for this nick. The bool from the
        // ident lookup is ignored, and knownIdent is passed to the alias scan whatever that lookup
        // produced.
        string? knownHost = net.TryGetKnownAliasHost(nick, out var knownHostValue) ? knownHostValue : null;
        net.TryGetKnownAliasIdent(nick, out var knownIdent);

        // Every host-based action below needs knownHost, so the whole group and its separator
        // appear only when a host is known.
        if (knownHost is not null)
        {
            Sep(menu);

            menu.Items.Add(LabelItem("Ignore Host for Clone Protection...", () =>
            {
                // The && short-circuits: the ignore list is changed only after Yes, and the
                // warning shows only when the save reports failure.
                if (MessageBox.Show(this,
                        "Never flag connections from this host for clone protection?\n\n"
                        + knownHost
                        + "\n\nApplies everywhere, not just this network - manage the list under Add-ons → Protections → Channel Protection → Open Channel Protection... → Clone protection.",
                        "Ignore Host",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes
                    && !net.IgnoreHostForCloneProtection(knownHost))
                {
                    MessageBox.Show(this,
                        "TorreTia could not save the clone-protection ignore list, so this host was not added. Check that the TorreTia data folder is writable and try again.",
                        "Clone Protection",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }));

            menu.Items.Add(LabelItem("Track Shared Host by Ident...", () =>
            {
                // The prompt interpolates knownHost into an example such as alice@host and
                // bob@host, to show that aliases would then be split by ident on that host.
                var question = $"Treat this as a shared/generic host and track aliases by ident + host instead?\n\n{knownHost}"
                    + $"\n\nFor example, alice@{knownHost} and bob@{knownHost} will be kept as separate identities. "
                    + "Any old host-only alias bucket for this host will be removed because it may already contain several different people. "
                    + "Applies everywhere, not just this network - manage the list under Add-ons → Protections → Alias Tracker.";
                if (MessageBox.Show(this,
                        question,
                        "Track Shared Host by Ident",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes
                    && !net.UseIdentForAliasTrackerHost(knownHost))
                {
                    MessageBox.Show(this,
                        "TorreTia could not save this Alias Tracker host rule, so the change was not applied. Check that the TorreTia data folder is writable and try again.",
                        "Alias Tracker",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }));

            menu.Items.Add(LabelItem("Add Host to Permanent Ban List...", () =>
            {
                var result = MessageBox.Show(this,
                    "Permanently ban and kick this host on sight, in every channel you moderate, on every network?\n\n"
                    + knownHost
                    + "\n\nUnlike a normal channel ban, this survives an op manually /unban-ing them later. Manage the list under User Info → Userlist...",
                    "Add to Permanent Ban List",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Declining, or a host already listed (compared without regard to case), ends the
                // action silently without saving.
                if (result != MessageBoxResult.Yes) return;
                var settings = AppSettings.Instance;
                if (settings.PermanentBanList.Contains(knownHost, StringComparer.OrdinalIgnoreCase)) return;
                settings.PermanentBanList.Add(knownHost);
                if (!settings.TrySave())
                {
                    // Removing the entry again after a failed save keeps the in-memory list the
                    // same as the file on disk. The earlier Contains check means no older copy is
                    // lost by RemoveAll.
                    settings.PermanentBanList.RemoveAll(h => string.Equals(h, knownHost, StringComparison.OrdinalIgnoreCase));
                    MessageBox.Show(this,
                        "TorreTia could not save the Permanent Ban List, so this host was not added. Check that the TorreTia data folder is writable and try again.",
                        "Permanent Ban List",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }));

            menu.Items.Add(LabelItem("Add Mask to Trusted Users...", () =>
            {
                // The ident is a wildcard. For example, nick "bob" with host "example.org" gives
                // "bob!*@example.org".
                string mask = nick + "!*@" + knownHost;
                var result = MessageBox.Show(this,
                    "Trust this mask to hold ops, in every channel you moderate, on every network?\n\n"
                    + mask
                    + "\n\nUsed by Channel Protection's Options → Deop unrecognized users - when that's on, anyone opped without matching a trusted mask is immediately deopped again. Manage the list under User Info → Userlist...",
                    "Add to Trusted Users",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Same pattern as the ban list: ask, skip a duplicate without regard to case, add,
                // save, and roll back if the save fails.
                if (result != MessageBoxResult.Yes) return;
                var settings = AppSettings.Instance;
                if (settings.TrustedOpMasks.Contains(mask, StringComparer.OrdinalIgnoreCase)) return;
                settings.TrustedOpMasks.Add(mask);
                if (!settings.TrySave())
                {
                    settings.TrustedOpMasks.RemoveAll(m => string.Equals(m, mask, StringComparison.OrdinalIgnoreCase));
                    MessageBox.Show(this,
                        "TorreTia could not save Trusted Users, so this mask was not added. Check that the TorreTia data folder is writable and try again.",
                        "Trusted Users",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }));

            menu.Items.Add(LabelItem("Scan aliases...", () =>
                net.ScanAliasesForHost(knownHost, nick, displayBuffer, knownIdent)));
        }

        // The separator appears only when the host block or a channel context exists. The slap
        // items after it depend on knownHost alone.
        if (knownHost is not null || channelContext is not null)
            Sep(menu);

        if (knownHost is not null)
        {
            // The slap sends are handed to TaskReliability.Observe with a label instead of being
            // awaited, so the click handler returns at once. The trout variant passes classic:
            // true to the same method.
            menu.Items.Add(LabelItem("Random slap!", () => TaskReliability.Observe(SendRandomSlapAsync(net, displayBuffer, channelContext, nick), "Random slap")));
            // The preview item does not go through TaskReliability.Observe.
            menu.Items.Add(LabelItem("Preview selected slap template!", () => PreviewRandomSlap(displayBuffer, nick)));
            menu.Items.Add(LabelItem("Random trout slap!", () => TaskReliability.Observe(SendRandomSlapAsync(net, displayBuffer, channelContext, nick, classic: true), "Classic trout slap")));
        }

        Sep(menu);

        // The operator submenu is built only when the network reports that IRC operator
        // administration is available. Otherwise it is left out entirely.
        MenuItem? ircOperSubmenu = null;
        if (net.CanUseIrcOperAdministration())
        {
            ircOperSubmenu = new MenuItem { Header = "IRC Operator", Style = itemStyle };
            ircOperSubmenu.Items.Add(LabelItem("KILL User...", () =>
            {
                // The generation is read at click time, before any dialog opens. The value passed
                // on therefore belongs to the session that was live when the action was chosen,
                // not to one that starts while the user is typing.
                long releaseSession = net.CaptureLiveSessionGeneration();
                var dialog = new IrcOperReasonWindow("Kill User", IrcOperReasonWindow.ReasonKind.Kill)
                { Owner = this };
                // An empty reason is treated like Cancel, so no KILL is sent.
                if (dialog.ShowDialog() == true && dialog.ResultReason.Length > 0)
                {
                    TaskReliability.Observe(
                        RunQuickIrcOperActionAsync(
                            net,
                            releaseSession,
                            () => net.Client.KillAsync(nick, dialog.ResultReason),
                            "KILL",
                            global: true),
                        "IRC operator KILL");
                }
            }));
            ircOperSubmenu.Items.Add(LabelItem("K-Line nick!user@host...", () =>
            {
                long releaseSession = net.CaptureLiveSessionGeneration();
                // The mask is prefilled as "*@" plus the known host. When no host is known, the
                // literal text "host" is used as a placeholder for the user to edit.
                var maskDialog = new RenameGroupWindow(
                    "K-Line",
                    "Mask to ban (edit as needed)",
                    "*@" + (knownHost ?? "host"),
                    allowEmpty: false,
                    actionText: "Save")
                { Owner = this };
                if (maskDialog.ShowDialog() != true || maskDialog.ResultName.Length == 0) return;
                var durDialog = new RenameGroupWindow(
                    "K-Line",
                    "Duration in minutes (0 = permanent)",
                    "60",
                    allowEmpty: false,
                    actionText: "Save")
                { Owner = this };
                if (durDialog.ShowDialog() != true || durDialog.ResultName.Length == 0) return;
                // The text is trimmed and must parse as an int from 0 to 525600, which is 365 × 24
                // × 60, one year in minutes. "abc" and "-5" are rejected, and " 030 " is sent as
                // "30" because the parsed number is re-formatted.
                if (!int.TryParse(durDialog.ResultName.Trim(), out var durationMinutes)
                    || durationMinutes < 0 || durationMinutes > 525600)
                {
                    MessageBox.Show(this,
                        "K-Line duration must be a whole number from 0 to 525600 minutes. Use 0 for permanent.",
                        "K-Line",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
                var reasonDialog = new IrcOperReasonWindow("K-Line", IrcOperReasonWindow.ReasonKind.Ban)
                { Owner = this };
                // The reason is asked for last. Cancelling at any of the three steps sends
                // nothing.
                if (reasonDialog.ShowDialog() != true || reasonDialog.ResultReason.Length == 0) return;
                TaskReliability.Observe(
                    RunQuickIrcOperActionAsync(
                        net,
                        releaseSession,
                        () => net.Client.KLineAsync(
                            durationMinutes.ToString(),
                            maskDialog.ResultName,
                            reasonDialog.ResultReason),
                    "KLINE",
                    global: true),
                    "IRC operator KLINE");
            }));
            ircOperSubmenu.Items.Add(LabelItem("G-Line nick!user@host...", () =>
            {
                long releaseSession = net.CaptureLiveSessionGeneration();
                var maskDialog = new RenameGroupWindow(
                    "G-Line",
                    "Mask to ban (edit as needed)",
                    "*@" + (knownHost ?? "host"),
                    allowEmpty: false,
                    actionText: "Save")
                { Owner = this };
                if (maskDialog.ShowDialog() != true || maskDialog.ResultName.Length == 0) return;
                // Same three steps as K-Line, but the duration defaults to "0", which the prompt
                // labels as permanent.
                var durDialog = new RenameGroupWindow(
                    "G-Line",
                    "Duration in minutes (0 = permanent)",
                    "0",
                    allowEmpty: false,
                    actionText: "Save")
                { Owner = this };
                if (durDialog.ShowDialog() != true || durDialog.ResultName.Length == 0) return;
                if (!int.TryParse(durDialog.ResultName.Trim(), out var durationMinutes)
                    || durationMinutes < 0 || durationMinutes > 525600)
                {
                    MessageBox.Show(this,
                        "G-Line duration must be a whole number from 0 to 525600 minutes. Use 0 for permanent.",
                        "G-Line",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
                var reasonDialog = new IrcOperReasonWindow("G-Line", IrcOperReasonWindow.ReasonKind.Ban)
                { Owner = this };
                if (reasonDialog.ShowDialog() != true || reasonDialog.ResultReason.Length == 0) return;
                TaskReliability.Observe(
                    RunQuickIrcOperActionAsync(
                        net,
                        releaseSession,
                        () => net.Client.GLineAsync(
                            durationMinutes.ToString(),
                            maskDialog.ResultName,
                            reasonDialog.ResultReason),
                    "GLINE",
                    global: true),
                    "IRC operator GLINE");
            }));
            ircOperSubmenu.Items.Add(LabelItem("SAJOIN into current channel", () =>
            {
                // Without a channel context the click does nothing and shows no message.
                if (channelContext is null) return;
                long releaseSession = net.CaptureLiveSessionGeneration();
                TaskReliability.Observe(
                    RunQuickIrcOperActionAsync(
                        net,
                        releaseSession,
                        () => net.Client.SaJoinAsync(nick, channelContext),
                        "SAJOIN",
                        global: true),
                    "IRC operator SAJOIN");
            }));
            ircOperSubmenu.Items.Add(LabelItem("SAJOIN into #channel...", () =>
            {
                long releaseSession = net.CaptureLiveSessionGeneration();
                // Prefilled with the current channel, or with just "#" so the user types the rest.
                var dialog = new RenameGroupWindow(
                    "SAJOIN",
                    "Channel",
                    channelContext ?? "#",
                    allowEmpty: false,
                    actionText: "Join")
                { Owner = this };
                if (dialog.ShowDialog() != true || dialog.ResultName.Length == 0)
                    return;
                TaskReliability.Observe(
                    RunQuickIrcOperActionAsync(
                        net,
                        releaseSession,
                        () => net.Client.SaJoinAsync(nick, dialog.ResultName),
                        "SAJOIN",
                        global: true),
                    "IRC operator SAJOIN");
            }));
            ircOperSubmenu.Items.Add(LabelItem("SAPART from current channel", () =>
            {
                if (channelContext is null) return;
                long releaseSession = net.CaptureLiveSessionGeneration();
                // allowEmpty is true here, so a blank reason still sends SAPART. Only Cancel stops
                // it.
                var reason = new RenameGroupWindow("SAPART", "Reason (optional)", "", allowEmpty: true, actionText: "Part") { Owner = this };
                if (reason.ShowDialog() != true) return;
                TaskReliability.Observe(
                    RunQuickIrcOperActionAsync(
                        net,
                        releaseSession,
                        () => net.Client.SaPartAsync(nick, channelContext, reason.ResultName),
                        "SAPART",
                        global: true),
                    "IRC operator SAPART");
            }));
            ircOperSubmenu.Items.Add(LabelItem("SANICK", () =>
            {
                long releaseSession = net.CaptureLiveSessionGeneration();
                // The new nick defaults to the current one. The user must confirm a second time
                // before the raw SANICK line, built from both names, is sent.
                var dialog = new RenameGroupWindow("SANICK", "New nickname", nick, allowEmpty: false, actionText: "Change nick") { Owner = this };
                if (dialog.ShowDialog() != true || dialog.ResultName.Length == 0) return;
                if (MessageBox.Show(
                        this,
                        $"Force {nick} to change nickname to {dialog.ResultName}?",
                        "SANICK",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                TaskReliability.Observe(
                    RunQuickIrcOperActionAsync(
                        net,
                        releaseSession,
                        () => net.Client.SendRawAsync($"SANICK {nick} {dialog.ResultName}"),
                        "SANICK",
                        global: true),
                    "IRC operator SANICK");
            }));

            // The separator style may be null here, which leaves the default separator look.
            ircOperSubmenu.Items.Add(new Separator { Style = separatorStyle });
            ircOperSubmenu.Items.Add(LabelItem("More IRC-op tools...", () => new IrcOperatorToolsWindow(net) { Owner = this }.Show()));

            menu.Items.Add(ircOperSubmenu);
        }

        // Builds a checkable item. WPF flips IsChecked before Click runs, so the handler reads the
        // new state to choose on or off. Any exception from the toggle shows the notify-list busy
        // dialog and leaves the check mark as the user set it. The notify list is then written to
        // settings and persisted whether or not the toggle threw.
        MenuItem MakeTick(ItemsControl parent, string header, bool isChecked, Action toggleOn, Action toggleOff)
        {
            var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = isChecked };
            if (itemStyle is not null) item.Style = itemStyle;
            item.Click += (_, _) =>
            {
                try
                {
                    if (item.IsChecked) toggleOn();
                    else toggleOff();
                }
                catch
                {
                    MessageBox.Show(
                        this,
                        "The network temporarily rejected the notify-list change. The command queue is telling us to try again.",
                        "Notify List Busy",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                ViewModel.PersistNotifyListToSettingsIfDirty(net, ViewModel.ApplyNotifyListToSettings(net));
            };
            parent.Items.Add(item);
            return item;
        }

        var ignore = new MenuItem { Header = "Ignore", Style = itemStyle };
        // Each check mark reflects the ignore state at the moment the menu is built.
        MakeTick(ignore, "Private Messages", net.IsIgnoringPrivates(nick),
            () => net.IgnorePrivates(nick), () => net.StopIgnoringPrivates(nick));
        MakeTick(ignore, "Everything", net.IsIgnoring(nick),
            () => net.IgnoreEverything(nick), () => net.StopIgnoringEverything(nick));
        ignore.Items.Add(LabelItem("Remove Network-Only Ignore", () =>
        {
            // The local ignore states are read before both are cleared. If saving profiles then
            // fails, only the states that were set are restored, and the error goes to
            // displayBuffer instead of a dialog.
            bool wasIgnoringPrivates = net.IsIgnoringPrivatesLocally(nick);
            bool wasIgnoringEverything = net.IsIgnoringEverythingLocally(nick);
            net.StopIgnoringPrivates(nick);
            net.StopIgnoringEverything(nick);
            if (!ViewModel.TrySaveProfiles())
            {
                if (wasIgnoringPrivates)
                    net.IgnorePrivates(nick);
                if (wasIgnoringEverything)
                    net.IgnoreEverything(nick);
                displayBuffer.AddLine(MessageKind.Error, "",
                    "*** The network-only ignore was not removed because TorreTia could not save the network settings. Try again.");
            }
        }));
        menu.Items.Add(ignore);

        Sep(menu);

        menu.Items.Add(LabelItem("Private message", () =>
        {
            // Clearing the info selections before setting ActiveBuffer lets the query buffer show.
            // The buffer is created if it does not exist yet, and focus then moves to the input
            // box.
            ViewModel.InfoNetwork = null;
            ViewModel.InfoGroup = null;
            ViewModel.ActiveBuffer = net.GetOrCreateBuffer(nick, BufferKind.Query);
            InputBox.Focus();
        }));
        // Notice appears only while the network is connected. Whitespace-only text is rejected,
        // and the text is trimmed before sending.
        if (net.IsConnected)
        {
            menu.Items.Add(LabelItem("Notice", () =>
            {
                var prompt = new RenameGroupWindow(
                    "Notice User",
                    $"Notice to {nick}",
                    "",
                    allowEmpty: false,
                    actionText: "Send")
                { Owner = this };
                if (prompt.ShowDialog() != true || string.IsNullOrWhiteSpace(prompt.ResultName))
                    return;
                TaskReliability.Observe(
                    SendPersonNoticeAsync(net, displayBuffer, nick, prompt.ResultName.Trim()),
                    $"NOTICE {nick}");
            }));
        }
        var ctcp = new MenuItem { Header = "CTCP", Style = itemStyle };
        // Each CTCP item sends its request type unchanged, and replies are tied to displayBuffer.
        ctcp.Items.Add(LabelItem("VERSION", () => net.SendCtcpRequest(nick, "VERSION", displayBuffer)));
        ctcp.Items.Add(LabelItem("TIME", () => net.SendCtcpRequest(nick, "TIME", displayBuffer)));
        ctcp.Items.Add(LabelItem("PING", () => net.SendCtcpRequest(nick, "PING", displayBuffer)));
        ctcp.Items.Add(LabelItem("CLIENTINFO", () => net.SendCtcpRequest(nick, "CLIENTINFO", displayBuffer)));
        menu.Items.Add(ctcp);
        menu.Items.Add(LabelItem("Get File", () => InitiateDccSend(net, nick)));
        menu.Items.Add(LabelItem("DCC chat", () => InitiateDccChat(net, nick)));
        menu.Items.Add(LabelItem("User lists", () =>
            new UserListsWindow(ViewModel, preselectTab: UserListsWindow.BuddyListTab.Userlist, preselectQuery: nick)
            { Owner = this }.ShowDialog()));

        menu.Items.Add(new Separator { Style = separatorStyle });

        // User Info repeats the two ignore toggles from the Ignore submenu. Each copy reads the
        // state when it is built, so the two copies can disagree after one of them is clicked
        // while the menu is open.
        var userInfo = new MenuItem { Header = "User Info", Style = itemStyle };
        MakeTick(userInfo, "Ignore Private Messages", net.IsIgnoringPrivates(nick),
            () => net.IgnorePrivates(nick), () => net.StopIgnoringPrivates(nick));
        MakeTick(userInfo, "Ignore Everything", net.IsIgnoring(nick),
            () => net.IgnoreEverything(nick), () => net.StopIgnoringEverything(nick));
        menu.Items.Add(userInfo);

        var notify = new MenuItem { Header = "Notify", Style = itemStyle };
        MakeTick(notify, "When Online", net.IsNotifyWhenOnline(nick),
            () => net.NotifyWhenOnline(nick), () => net.StopNotifyWhenOnline(nick));
        menu.Items.Add(notify);

        // Only the second value from PlaybackPermissionKey is used. It is matched without regard
        // to case when deciding the initial check mark.
        var (_, nowPlayingPlaybackKey) = PlaybackPermissionKey(net, nick);
        var nowPlayingPlaybackItem = new MenuItem
        {
            Header = "Let this user trigger playback from Now Playing !np commands",
            IsCheckable = true,
            IsChecked = AppSettings.Instance.NowPlayingPlaybackUsers.Any(x =>
                string.Equals(x, nowPlayingPlaybackKey, StringComparison.OrdinalIgnoreCase)),
            Style = itemStyle,
            ToolTip = "Only trusted users you explicitly allow can use !np playback commands. Commands must be addressed to your exact current nickname over real IRC, and playback controls still require an explicit playback.example service account. !npstatus and !player are readable too.",
        };
        // IsChecked already holds the new state when this runs. Every case-variant of the key is
        // removed first and one copy is added back if checked, so the list ends with at most one
        // entry. On a failed save, both the list and the check mark return to their earlier state.
        nowPlayingPlaybackItem.Click += (_, _) =>
        {
            var settings = AppSettings.Instance;
            bool original = settings.NowPlayingPlaybackUsers.Any(x =>
                string.Equals(x, nowPlayingPlaybackKey, StringComparison.OrdinalIgnoreCase));
            settings.NowPlayingPlaybackUsers.RemoveAll(x =>
                string.Equals(x, nowPlayingPlaybackKey, StringComparison.OrdinalIgnoreCase));
            if (nowPlayingPlaybackItem.IsChecked)
                settings.NowPlayingPlaybackUsers.Add(nowPlayingPlaybackKey);
            if (!settings.TrySave())
            {
                settings.NowPlayingPlaybackUsers.RemoveAll(x =>
                    string.Equals(x, nowPlayingPlaybackKey, StringComparison.OrdinalIgnoreCase));
                if (original)
                    settings.NowPlayingPlaybackUsers.Add(nowPlayingPlaybackKey);
                nowPlayingPlaybackItem.IsChecked = original;
                displayBuffer.AddLine(MessageKind.Error, "",
                    "*** Now Playing playback permission was not changed because TorreTia could not save it.");
            }
        };
        menu.Items.Add(nowPlayingPlaybackItem);

        // Built the same way as the mask in the host block. It is null exactly when knownHost is
        // null.
        string? trustedMask = knownHost is not null ? nick + "!*@" + knownHost : null;
        // Disabled when no host is known, and the click handler also checks for null. Unlike the
        // host-block version, a failed save is reported in displayBuffer instead of a dialog.
        menu.Items.Add(LabelItem("Add to Permanent Ban List (auto-ban in every channel I moderate)", () =>
        {
            if (knownHost is null) return;
            var result = MessageBox.Show(this,
                "Permanently ban and kick this host on sight, in every channel you moderate, on every network?\n\n"
                + knownHost,
                "Add to Permanent Ban List",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;
            var settings = AppSettings.Instance;
            if (settings.PermanentBanList.Contains(knownHost, StringComparer.OrdinalIgnoreCase)) return;
            settings.PermanentBanList.Add(knownHost);
            if (!settings.TrySave())
            {
                settings.PermanentBanList.RemoveAll(h => string.Equals(h, knownHost, StringComparison.OrdinalIgnoreCase));
                displayBuffer.AddLine(MessageKind.Error, "",
                    "*** Permanent Ban was not added because TorreTia could not save User Lists to disk.");
            }
        }, enabled: knownHost is not null));

        // Same add, save and roll-back steps for the trusted mask, also disabled when there is no
        // host.
        menu.Items.Add(LabelItem("Add to Trusted Users (ignore in opguard)", () =>
        {
            if (trustedMask is null) return;
            var result = MessageBox.Show(this,
                "Trust this mask to hold ops, in every channel you moderate, on every network?\n\n"
                + trustedMask,
                "Add to Trusted Users",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;
            var settings = AppSettings.Instance;
            if (settings.TrustedOpMasks.Contains(trustedMask, StringComparer.OrdinalIgnoreCase)) return;
            settings.TrustedOpMasks.Add(trustedMask);
            if (!settings.TrySave())
            {
                settings.TrustedOpMasks.RemoveAll(m => string.Equals(m, trustedMask, StringComparison.OrdinalIgnoreCase));
                displayBuffer.AddLine(MessageKind.Error, "",
                    "*** Trusted User was not added because TorreTia could not save User Lists to disk.");
            }
        }, enabled: trustedMask is not null));

        // Opens the same Userlist tab as the Ban item, modally.
        menu.Items.Add(LabelItem("Userlist...", () =>
            new UserListsWindow(ViewModel, net, UserListsWindow.BuddyListTab.Userlist)
            { Owner = this }.ShowDialog()));

        // The menu is opened only after all items are added, including the optional submenus.
        menu.PlacementTarget = this;
        menu.IsOpen = true;
    }
}
