/*
 * Handles the main window's keyboard shortcuts, the sidebar conversation search and the command
 * palette. MainWindow_PreviewKeyDown tests the pressed key against an ordered chain of checks: Tab
 * completion, scroll navigation, F1 help, script function-key hotkeys, the invite, history and
 * moderation F-keys, Alt+arrow history, then the Ctrl+Shift and Ctrl+Alt shortcuts. Each check
 * that acts ends the handler with a return. A check that does not apply leaves the key for the
 * checks after it and then for normal WPF routing. Script hotkeys come from the ScriptManager of
 * the active buffer's network. The palette list is rebuilt each time it opens, so status profiles
 * and the channel-only entries match the state at that moment.
 */
using DiagnosticProcess = System.Diagnostics.Process;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;
using TorreTia.App.ViewModels;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true when the key counts as consumed and false when it should fall through to the
    /// remaining shortcuts. Consumed cases include a conflicting declaration, a declined
    /// confirmation and a failed alias, not only a successful run. A false return happens only when
    /// scripting is off, there is no active buffer, the key is not a supported hotkey name, or no
    /// enabled entry matches.
    /// </summary>
    private bool TryRunScriptFunctionHotkey(Key key)
    {
        if (!AppSettings.Instance.ScriptingEnabled)
            return false;

        var buffer = ViewModel.ActiveBuffer;
        if (buffer is null)
            return false;

        // Key.ToString() gives the enum name, for example Key.F5 becomes "F5". Upper-casing it
        // gives a stable name for IsSupportedKey and for the messages below.
        string keyName = key.ToString().ToUpperInvariant();
        if (!ScriptHotkeyMetadataParser.IsSupportedKey(keyName))
            return false;

        var network = buffer.Network;
        // An entry must match the key name, ignoring case, and its network filter must accept this
        // buffer's network. The result is materialised so it can be counted.
        var matches = network.ScriptManager.HotkeyEntries
            .Where(entry => entry.Key.Equals(keyName, StringComparison.OrdinalIgnoreCase))
            .Where(entry => ScriptMenuAppliesToNetwork(entry.NetworkFilter, network))
            .ToList();
        if (matches.Count == 0)
            return false;
        // With two or more matches nothing runs. The error line is written to the active buffer
        // and true is returned, so the key is still swallowed and does not trigger a built-in
        // shortcut.
        if (matches.Count > 1)
        {
            buffer.AddLine(MessageKind.Error, "", "*** Script hotkey " + keyName + " is claimed by more than one enabled script for this network. Disable or edit one of the conflicting declarations before using it.");
            return true;
        }

        var hotkey = matches[0];
        // The Yes/No prompt appears only when the entry has non-blank ConfirmText. Its title is
        // the entry's Description, or "Script hotkey F5" style text when that is blank. Answering
        // No still returns true.
        if (!string.IsNullOrWhiteSpace(hotkey.ConfirmText) &&
            MessageBox.Show(this, hotkey.ConfirmText, string.IsNullOrWhiteSpace(hotkey.Description) ? "Script hotkey " + keyName : hotkey.Description, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return true;

        // The alias gets context from the buffer kind. A channel buffer supplies the channel name,
        // plus a nick only when the nick list has a selection with a non-blank nick. A query
        // buffer supplies its name as the nick. Any other kind leaves both null.
        string? nick = null;
        string? channel = null;
        if (buffer.Kind == BufferKind.Channel)
        {
            channel = buffer.Name;
            if (NickList.SelectedItem is NickEntry selectedNick && !string.IsNullOrWhiteSpace(selectedNick.Nick))
                nick = selectedNick.Nick;
        }
        else if (buffer.Kind == BufferKind.Query)
        {
            nick = buffer.Name;
        }

        // The active buffer is recorded on the network before the alias runs, so anything that
        // reads LastCommandBuffer during the run sees this buffer.
        network.LastCommandBuffer = buffer;
        // When the run fails without reporting a reason, a generic "not available" message is
        // filled in, so a failure is never silent.
        if (!network.ScriptManager.TryRunHotkeyAlias(hotkey.Alias, buffer, nick, channel, out var error) && string.IsNullOrWhiteSpace(error))
            error = "The script alias /" + hotkey.Alias + " is not available.";
        // Any non-blank error is shown, including one reported while TryRunHotkeyAlias returned
        // true.
        if (!string.IsNullOrWhiteSpace(error))
            MessageBox.Show(this, error, "Script hotkey " + keyName, MessageBoxButton.OK, MessageBoxImage.Warning);
        return true;
    }

    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt combinations and F10 arrive as Key.System, with the real key in SystemKey. The F-key
        // checks and the Alt+Left/Alt+Right shortcuts use this value so they are still seen. The
        // Ctrl shortcuts further down compare e.Key directly.
        var effectiveKey = e.Key == Key.System ? e.SystemKey : e.Key;

        // Tab with no modifiers inside the input box runs nick/command completion. Marking it
        // handled keeps WPF from moving keyboard focus to the next control.
        if (InputBox.IsKeyboardFocusWithin && effectiveKey == Key.Tab && Keyboard.Modifiers == ModifierKeys.None)
        {
            HandleTabCompletion();
            e.Handled = true;
            return;
        }

        // Scroll navigation is checked right after Tab. When it reports it dealt with the key, no
        // other shortcut is considered.
        if (HandleGlobalScrollNavigation(e))
            return;

        // F1 opens help modally, so the handler does not continue until the help window closes.
        if (Keyboard.Modifiers == ModifierKeys.None && effectiveKey == Key.F1)
        {
            e.Handled = true;
            var helpWindow = new HelpWindow { Owner = this };
            helpWindow.ShowDialog();
            return;
        }

        // Script hotkeys are tried only with no modifiers and only after F1. A script declaring F1
        // therefore never runs, while a script claiming F6, F7, F8 or F10 takes precedence over
        // the built-in actions below.
        if (Keyboard.Modifiers == ModifierKeys.None && TryRunScriptFunctionHotkey(effectiveKey))
        {
            e.Handled = true;
            return;
        }

        if (Keyboard.Modifiers == ModifierKeys.None)
        {
            // F6 and F8 both act on the single most recent invite across every network in every
            // group, ordered by its timestamp. Networks without a recent invite project to null
            // and are filtered out.
            if (effectiveKey == Key.F6 || effectiveKey == Key.F8)
            {
                var candidate = ViewModel.NetworkGroups
                    .SelectMany(g => g.Networks)
                    .Select(n => n.TryGetRecentInvite(out var ch, out var inv, out var at) ? new { Network = n, Channel = ch, Nick = inv, At = at } : null)
                    .Where(x => x is not null)
                    .OrderByDescending(x => x!.At)
                    .FirstOrDefault();

                // When no network has a recent invite, the key is left unhandled and falls
                // through.
                if (candidate is not null)
                {
                    e.Handled = true;
                    // F6 joins the invited channel by sending /join through the network's server
                    // buffer. The task is observed rather than awaited, keeping the key handler
                    // synchronous.
                    if (effectiveKey == Key.F6)
                    {
                        var target = candidate.Network.ServerBuffer;
                        TaskReliability.Observe(ViewModel.SendTextAsync("/join " + candidate.Channel, target), "F6 join invite");
                    }
                    else
                    {
                        // F8 adds the inviter to the network's ignore-invite list and confirms it
                        // in the server buffer. The invite itself is not acted on.
                        candidate.Network.IgnoreInviteSender(candidate.Nick);
                        candidate.Network.ServerBuffer.AddLine(MessageKind.System, "", "*** Future invites from " + candidate.Nick + " will be ignored. Remove the nick under Protections → Other if needed.");
                    }
                    return;
                }
            }
        }

        // F7 opens the history window for the last join-moderation target of the active channel.
        // It applies only when the active buffer is a channel with such a target; otherwise the
        // key falls through.
        if (Keyboard.Modifiers == ModifierKeys.None && effectiveKey == Key.F7)
        {
            var buffer = ViewModel.ActiveBuffer;
            if (buffer is not null &&
                buffer.Kind == BufferKind.Channel &&
                buffer.Network.TryGetLastJoinModerationTarget(buffer.Name, out var nick, out _))
            {
                e.Handled = true;
                // Show is used rather than ShowDialog, so the history window stays open beside the
                // main window.
                new UserHistoryWindow(buffer.Network, nick) { Owner = this }.Show();
                return;
            }
        }

        // F10 normally arrives as Key.System, so it is matched through effectiveKey. As with F7,
        // it applies only when the active channel has a last join-moderation target.
        if (Keyboard.Modifiers == ModifierKeys.None && effectiveKey == Key.F10)
        {
            var buffer = ViewModel.ActiveBuffer;
            if (buffer is not null &&
                buffer.Kind == BufferKind.Channel &&
                buffer.Network.TryGetLastJoinModerationTarget(buffer.Name, out var nick, out _))
            {
                // The key is marked handled whether or not the user confirms. Only Yes clears the
                // channel's local history and writes the confirmation line.
                e.Handled = true;
                if (MessageBox.Show(this, $"Clear the locally recorded kick / ban-kick history for {nick} on {buffer.Network.Profile.Name}?\n\nThis only clears TorreTia's local history; it does not change any IRC bans or channel settings.", "Clear moderation history", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    buffer.Network.ClearLastJoinModerationHistory(buffer.Name);
                    buffer.AddLine(MessageKind.System, "", "*** Cleared local kick / ban-kick history for " + nick + ".");
                }
                return;
            }
        }

        // Alt+Left steps back one entry in conversation history, and Alt+Right below steps forward
        // one.
        if (Keyboard.Modifiers == ModifierKeys.Alt && effectiveKey == Key.Left)
        {
            e.Handled = true;
            NavigateConversationHistory(-1);
            return;
        }

        if (Keyboard.Modifiers == ModifierKeys.Alt && effectiveKey == Key.Right)
        {
            e.Handled = true;
            NavigateConversationHistory(1);
            return;
        }

        // The Ctrl+Shift and Ctrl+Alt checks require the exact modifier set, so adding a third
        // modifier such as Alt to Ctrl+Shift+P matches none of them.
        if (e.Key == Key.P && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            e.Handled = true;
            OpenCommandPalette();
            return;
        }

        if (e.Key == Key.M && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            e.Handled = true;
            OpenMentionsInbox();
            return;
        }

        if (e.Key == Key.K && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            e.Handled = true;
            OpenQuickSwitcher();
            return;
        }

        if (e.Key == Key.H && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            e.Handled = true;
            OpenRecentConversations();
            return;
        }

        if (e.Key == Key.G && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            e.Handled = true;
            OpenGlobalNetworkDashboard();
            return;
        }

        if (e.Key == Key.C && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            e.Handled = true;
            OpenGlobalConversationDashboard();
            return;
        }

        if (e.Key == Key.S && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Alt))
        {
            e.Handled = true;
            OpenQuickSnippets();
            return;
        }

        // In this group J goes to the next conversation with unread mentions, U to the next with
        // any unread messages, and R marks every conversation read. Other keys leave the switch
        // without being handled.
        if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            switch (e.Key)
            {
                case Key.J:
                    e.Handled = true;
                    NavigateUnread(true);
                    return;
                case Key.R:
                    e.Handled = true;
                    MarkAllConversationsRead();
                    return;
                case Key.U:
                    e.Handled = true;
                    NavigateUnread(false);
                    return;
            }
        }

        // Ctrl+Alt+L is tested before the channel-only Ctrl+Alt group, so it works whatever kind
        // of buffer is active. It selects the existing search text so typing replaces it.
        if (e.Key == Key.L && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Alt))
        {
            e.Handled = true;
            SidebarConversationSearchBox.Focus();
            SidebarConversationSearchBox.SelectAll();
            return;
        }

        // These Ctrl+Alt shortcuts act only when the active buffer is a channel. In any other
        // buffer, or for keys outside the switch, the key is left unhandled.
        if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Alt))
        {
            var activeBufferForChannelShortcut = ViewModel.ActiveBuffer;
            if (activeBufferForChannelShortcut is not null && activeBufferForChannelShortcut.Kind == BufferKind.Channel)
            {
                switch (e.Key)
                {
                    case Key.D:
                        e.Handled = true;
                        OpenActiveChannelDashboard();
                        return;
                    case Key.I:
                        e.Handled = true;
                        OpenActiveChannelInfo();
                        return;
                    case Key.P:
                        e.Handled = true;
                        OpenActiveChannelProtection();
                        return;
                    case Key.T:
                        e.Handled = true;
                        OpenActiveChannelTimeline();
                        return;
                    case Key.W:
                        e.Handled = true;
                        OpenActiveChannelSelfWhois();
                        return;
                    case Key.R:
                        e.Handled = true;
                        // The hop runs asynchronously and is only observed, so the key event
                        // completes before the part and rejoin finish.
                        TaskReliability.Observe(HopActiveChannelAsync(), "Channel hop shortcut");
                        return;
                    default:
                        break;
                }
            }
        }
    }

    private void SidebarConversationSearchClear_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the search text removes the sidebar filter, and focus returns to the search box
        // for a new term.
        ViewModel.SidebarSearchText = string.Empty;
        SidebarConversationSearchBox.Focus();
    }

    private void ClearSidebarFocus_Click(object sender, RoutedEventArgs e)
    {
        // All three sidebar focus filters are reset together, and typing goes back to the message
        // input.
        ViewModel.SidebarUnreadOnly = false;
        ViewModel.SidebarMentionsOnly = false;
        ViewModel.SidebarActiveOnly = false;
        InputBox.Focus();
    }

    private void ResetActiveCurrentNetwork_Click(object sender, RoutedEventArgs e)
    {
        // The network to reset comes from the active buffer first, then the info-panel network,
        // then SingleNetwork. When all three are null, nothing is reset.
        var network = ViewModel.ActiveBuffer?.Network ?? ViewModel.InfoNetwork ?? ViewModel.SingleNetwork;
        if (network is null)
            return;
        // Only buffers of that one network have their activity reset. The next handler does the
        // same for every network in every group.
        foreach (var buffer in network.Buffers)
            buffer.ResetConversationActivity();
    }

    private void ResetActiveAllNetworks_Click(object sender, RoutedEventArgs e)
    {
        foreach (var group in ViewModel.NetworkGroups)
            foreach (var network in group.Networks)
                foreach (var buffer in network.Buffers)
                    buffer.ResetConversationActivity();
    }

    private void SidebarConversationSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape clears the search and hands focus back to the message input.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            ViewModel.SidebarSearchText = string.Empty;
            InputBox.Focus();
            return;
        }

        // Any key other than Escape and Enter is left for the text box to handle normally.
        if (e.Key != Key.Enter)
            return;

        // Surrounding spaces are ignored, and a blank term leaves Enter unhandled.
        var term = ViewModel.SidebarSearchText.Trim();
        if (term.Length == 0)
            return;

        // The first match in group, then network, then buffer order wins, using the same matching
        // test as the sidebar tree's visibility filter.
        var first = ViewModel.NetworkGroups
            .SelectMany(g => g.Networks)
            .SelectMany(n => n.Buffers)
            .FirstOrDefault(b => SidebarTreeVisibilityConverter.Matches(b, term));
        if (first is null)
            return;

        // Enter is marked handled only when a matching buffer exists.
        e.Handled = true;
        // InfoNetwork and InfoGroup are cleared before the buffer is selected, so the jump lands
        // on the conversation itself.
        ViewModel.InfoNetwork = null;
        ViewModel.InfoGroup = null;
        ViewModel.ActiveBuffer = first;
        // The buffer's network node is expanded so the selected conversation is visible in the
        // tree.
        ExpandNetworkInTree(first.Network);

        // Focus is queued on the dispatcher, so it moves to the input box only after the current
        // key event and the selection change have been processed.
        Dispatcher.BeginInvoke(new Func<bool>(() => InputBox.Focus()), Array.Empty<object>());
    }

    private void OpenCommandPalette()
    {
        // Only one palette exists at a time. If one is already owned by this window, it is brought
        // forward instead of creating a second.
        if (OwnedWindows.OfType<CommandPaletteWindow>().FirstOrDefault() is { } existingPalette)
        {
            existingPalette.Activate();
            return;
        }

        // The item list is built fresh here, so it reflects the active buffer and status profiles
        // as they are when the palette opens.
        var palette = new CommandPaletteWindow(BuildCommandPaletteItems())
        {
            Owner = this
        };

        // ShowDialog blocks until the palette closes.
        palette.ShowDialog();
    }

    /// <summary>
    /// Items are added in a fixed order, with the channel-specific entries last. Each item's action
    /// calls the same method or click handler used by the matching menu item or shortcut.
    /// </summary>
    private List<CommandPaletteItem> BuildCommandPaletteItems()
    {
        var items = new List<CommandPaletteItem>();

        // Add takes searchText before action; the item takes them by name. Gesture strings are only
        // display text and must be kept in step with the keys in MainWindow_PreviewKeyDown by hand.
        void Add(string title, string category, string subtitle, string searchText, Action action, string gesture = "")
            => items.Add(new CommandPaletteItem { Title = title, Category = category, Description = subtitle, Execute = action, Keywords = searchText, Shortcut = gesture });

        Add("Back to Previous Conversation", "Navigation", "Return to the conversation you viewed previously.", "back previous conversation history channel query", () => NavigateConversationHistory(-1), "Alt+Left");
        Add("Forward to Next Conversation", "Navigation", "Move forward again after using Back.", "forward next conversation history channel query", () => NavigateConversationHistory(1), "Alt+Right");
        Add("Quick Switcher...", "Navigation", "Jump to any open channel, private message or status buffer.", "conversation channel query recent switch jump", OpenQuickSwitcher, "Ctrl+Shift+K");
        Add("Recent Conversations...", "Navigation", "Open your most recently viewed conversations in MRU order.", "recent conversations history mru previous channels queries tabs", OpenRecentConversations, "Ctrl+Shift+H");
        Add("Global Network Dashboard...", "Network", "See every configured network across all groups with live health and attention totals.", "network dashboard global groups health ping unread mentions connect", OpenGlobalNetworkDashboard, "Ctrl+Shift+G");
        Add("Global Conversation Dashboard...", "Navigation", "See and manage every open conversation across all networks.", "conversation dashboard global channels queries unread mentions pinned recent activity", OpenGlobalConversationDashboard, "Ctrl+Shift+C");
        Add("Quick Reply Snippets...", "Messaging", "Insert reusable local text into the current message composer without sending it.", "snippet snippets canned reply reusable text greeting template response", OpenQuickSnippets, "Ctrl+Alt+S");
        // The symbol picker has no keyboard shortcut, so its gesture is an empty string.
        Add("Symbols & Alt Codes...", "Messaging", "Insert a symbol or traditional Windows Alt-code character at the current cursor position.", "symbols alt codes ascii characters unicode arrows hearts currency math box drawing", () => SymbolPickerButton_Click(this, new RoutedEventArgs()), "");

        // Entries without a gesture argument take the empty default and have no shortcut text.
        Add("New Network...", "Network", "Add another IRC network/server profile.", "server add connection", () => NewNetwork_Click(this, new RoutedEventArgs()));
        Add("Connect Current Network", "Network", "Connect the network for the active tab.", "server online reconnect", () => ConnectActive_Click(this, new RoutedEventArgs()));
        Add("Disconnect Current Network", "Network", "Disconnect the network for the active tab.", "server offline quit", () => DisconnectActive_Click(this, new RoutedEventArgs()));
        Add("Edit Current Network...", "Network", "Open settings for the active IRC network.", "server settings sasl nick", () => EditActiveNetwork_Click(this, new RoutedEventArgs()));
        Add("Join Channel...", "IRC", "Enter a channel name and join it on the current network.", "join channel room", JoinChannelFromPalette);
        Add("User Card...", "IRC", "Look up a nickname and open the unified TorreTia user card.", "user card history aliases note local time nick watch evidence whois", UserCardFromPalette);
        Add("User Card (WHOIS)...", "IRC", "Look up a nickname and show the focused WHOIS card.", "whois user info nick", WhoisFromPalette);
        Add("Away / Back", "Status", "Toggle away status for the current network.", "away back presence", () => AwayToggle_Click(this, new RoutedEventArgs()));
        // One palette entry is generated for each status profile service entry, so this part of
        // the list grows or shrinks with that collection.
        foreach (var status in TorreTia.App.Services.StatusProfileService.All)
        {
            // The name is copied into a local before the lambda captures it, so each entry
            // switches to its own profile.
            var captured = status.Name;
            Add("Status: " + captured, "Status", "Switch TorreTia to the " + captured + " status profile.", "available working gaming away do not disturb dnd notifications tts", () => SetStatusProfileFromPalette(captured));
        }
        Add("TorreTia Account...", "Settings", "Open TorreTia account and gateway settings.", "account gateway login subscription", () => Account_Click(this, new RoutedEventArgs()));
        Add("Options...", "Settings", "Open general TorreTia options.", "preferences settings notifications logging translation", () => Options_Click(this, new RoutedEventArgs()));
        Add("Theme Builder...", "Appearance", "Create, import, export, or edit a TorreTia theme.", "theme colour color background mosstheme", () => ThemeBuilder_Click(this, new RoutedEventArgs()));
        Add("Channel Workspaces...", "Navigation", "Group networks and channels into named workspaces and activate them together.", "workspace favourites favorites channels groups work friends gaming", () => Workspaces_Click(this, new RoutedEventArgs()));
        Add("Add-ons & Protections...", "Tools", "Open add-ons and Channel Protection.", "addons protection moderation slaps now playing", () => Protections_Click(this, new RoutedEventArgs()));
        Add("Dashboard...", "Tools", "Open TorreTia's dashboard and network information.", "dashboard health links ai statistics", () => Dashboard_Click(this, new RoutedEventArgs()));
        Add("Message Search...", "Tools", "Search scrollback, structured history, and local logs.", "find history logs messages nick date", () => MessageSearch_Click(this, new RoutedEventArgs()));
        Add("People & Notes...", "Users", "Browse and manage people you have saved, including notes, aliases, birthday and identity details.", "contacts people users notes aliases birthday local time friends nick", () => UserContacts_Click(this, new RoutedEventArgs()));
        Add("Mentions Inbox...", "Tools", "Review recent messages that matched your nick or Highlight Words.", "mentions highlights inbox attention unread", OpenMentionsInbox, "Ctrl+Shift+M");
        Add("Next Unread", "Navigation", "Jump to the next conversation with unread messages.", "next unread channel query navigation", () => NavigateUnread(false), "Ctrl+Shift+U");
        Add("Next Mention", "Navigation", "Jump to the next conversation that has unread mention-level activity.", "next mention highlight attention navigation", () => NavigateUnread(true), "Ctrl+Shift+J");
        Add("Mark All Read", "Navigation", "Clear unread and mention counters across every conversation.", "read clear unread mentions all", MarkAllConversationsRead, "Ctrl+Shift+R");
        Add("Conversation Bookmarks...", "Tools", "Browse IRC messages you deliberately saved for later.", "bookmarks saved messages quotes evidence notes", OpenConversationBookmarks);
        Add("Moderation History...", "Tools", "Browse locally observed kick and ban-kick history across networks and channels.", "moderation kick bankick ban history operator reason channel user", OpenModerationHistory);
        Add("Log Viewer...", "Tools", "Browse TorreTia's local log files.", "logs history files", () => LogViewer_Click(this, new RoutedEventArgs()));
        Add("Smart Highlight Rules...", "Tools", "Manage advanced word, nick, host, channel, and regex highlights.", "highlight mention regex sound tts toast", () => SmartHighlightRules_Click(this, new RoutedEventArgs()));
        Add("Connection Diagnostics...", "Tools", "Test DNS, TCP, TLS and IRC connection stages.", "diagnostics dns tls sasl connection troubleshoot", () => ConnectionDiagnostics_Click(this, new RoutedEventArgs()));
        Add("Raw IRC Viewer...", "Tools", "Watch live incoming and outgoing IRC lines for the selected network.", "raw irc protocol debug diagnostics server lines", () => RawIrcViewer_Click(this, new RoutedEventArgs()));
        Add("UI Responsiveness...", "Tools", "Review locally recorded UI stalls and busy-channel freeze diagnostics.", "performance freeze freezing lag stall responsiveness render queue memory", () => UiResponsiveness_Click(this, new RoutedEventArgs()));
        Add("Privacy Dashboard...", "Privacy", "See what TorreTia stores locally and which features can communicate outside your PC.", "privacy local data logs api ollama tor uploads", () => PrivacyDashboard_Click(this, new RoutedEventArgs()));
        Add("Local Data & Retention...", "Privacy", "Review local storage, retention periods, sizes and cleanup controls.", "privacy storage cleanup retention clear history evidence logs", () => LocalData_Click(this, new RoutedEventArgs()));
        Add("Scheduled IRC Commands...", "Tools", "Create or manage local scheduled IRC commands.", "schedule timer msg notice topic join", () => ScheduledCommands_Click(this, new RoutedEventArgs()));
        Add("Script Manager...", "Tools", "Manage TorreTia scripts.", "scripts automation", () => ScriptManager_Click(this, new RoutedEventArgs()));
        Add("Script Editor...", "Tools", "Open the TorreTia script editor.", "scripts code editor", () => ScriptEditor_Click(this, new RoutedEventArgs()));
        Add("User Lists...", "Users", "Manage ignore lists, Nick Watch, permanent bans and trusted operators.", "users ignore nick watch bans trusted operators", () => UserLists_Click(this, new RoutedEventArgs()));
        Add("Help Topics...", "Help", "Open TorreTia's built-in help.", "help documentation manual", () => HelpTopics_Click(this, new RoutedEventArgs()));
        Add("Report Bug / Suggestion...", "Help", "Send feedback from inside TorreTia.", "bug suggestion feature feedback", () => ReportFeedback_Click(this, new RoutedEventArgs()));
        Add("Create Support Bundle...", "Help", "Create a privacy-limited diagnostic ZIP for beta/support troubleshooting.", "support bundle diagnostics beta freeze crash logs troubleshooting", () => CreateSupportBundle_Click(this, new RoutedEventArgs()));

        // The current-channel entries appear only when the active buffer is a channel at the time
        // the palette opens.
        var channelBuffer = ViewModel.ActiveBuffer;
        if (channelBuffer is not null && channelBuffer.Kind == BufferKind.Channel)
        {
            // The channel name is fixed into the descriptions at build time, and a palette opened
            // from another buffer does not show these entries.
            var channel = channelBuffer.Name;
            Add("Channel Protection...", "Current Channel", "Configure Channel Protection for " + channel + ".", "protection moderation flood clone nickname ban kick", () => ChannelShortcutProtection_Click(this, new RoutedEventArgs()));
            Add("Moderation Evidence...", "Current Channel", "Review Channel Protection evidence for " + channel + ".", "evidence protection moderation cases", () => ModerationEvidenceMenuItem_Click(this, new RoutedEventArgs()));
            Add("AI Moderation Review...", "Current Channel", "Ask local Ollama to review recent moderation-relevant behaviour in " + channel + ".", "ai moderation review ollama behaviour operator advisory", () => AiModerationReviewMenuItem_Click(this, new RoutedEventArgs()));
            Add("Activity Timeline...", "Current Channel", "Open the structured activity timeline for " + channel + ".", "timeline history joins parts kicks topic events", () => ChannelShortcutTimeline_Click(this, new RoutedEventArgs()));
            Add("Channel Settings...", "Current Channel", "Open per-channel settings for " + channel + ".", "channel settings translation tts notifications logging", () => ChannelSettingsMenuItem_Click(this, new RoutedEventArgs()));
            Add("Translate & Send", "Current Channel", "Translate the current input using this channel's configured language, preview it, then send.", "translate language send", () => TranslateSend_Click(this, new RoutedEventArgs()));
        }

        return items;
    }
}
