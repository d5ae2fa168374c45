/*
 * Fills the help window's ContentPanel with reference topics, one method per topic, and adds a
 * single Click handler that closes the window. Each Build method adds a heading from TopicTitle,
 * then alternating Sub headings and Body paragraphs, so the order of the Add calls is the order
 * the reader sees. ContentPanel is the only state these methods share, and each call appends below
 * whatever the panel already holds. The methods do not depend on one another, so they can be
 * called in any order; only the caller decides which topic is shown.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace TorreTia.App.Views;

public partial class HelpWindow : Window
{
    /// <summary>
    /// Builds the Options reference from one TopicTitle, one lead Body and ten Sub/Body pairs,
    /// which is 22 children in all. Each pair covers one Options area, in the order Appearance,
    /// Notifications, Chat Display, Notices, Away, Kick/Ban, Logging, File Transfers, Updates and
    /// Backup. To add, remove or reorder a section, move its Sub and its Body together, because a
    /// Body placed under the wrong Sub reads as part of that heading.
    /// </summary>
    private void BuildOptionsReferenceHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Options Reference"));
        // This lead paragraph sits directly under the title with no Sub, which is why this topic
        // has an even child count while most others have an odd one. It tells the reader that
        // every section below is local to the client unless a setting sends an IRC command.
        ContentPanel.Children.Add(Body("Options contains TorreTia-wide preferences. Channel Settings can override some of these for one channel. Changes described here affect the local TorreTia client unless the setting explicitly sends an IRC command."));
        ContentPanel.Children.Add(Sub("Appearance"));
        ContentPanel.Children.Add(Body("Choose theme, chat font, General UI size and incoming IRC-colour readability. General UI size scales the interface; chat-message font remains separate."));
        ContentPanel.Children.Add(Sub("Notifications & Accessibility"));
        ContentPanel.Children.Add(Body("Configure sounds, taskbar attention, popups, speech and Highlight Words. Accessibility options can read incoming chat aloud. Per-channel notification settings can mute or override some global behaviour."));
        ContentPanel.Children.Add(Sub("Chat Display & Conversations"));
        ContentPanel.Children.Add(Body("Configure timestamps, join/part presentation, nickname colours, People-list host display, date/new-message separators, scrollback/live-view behaviour, your default quit message and optional local thread organisation."));
        ContentPanel.Children.Add(Sub("Notices & IRC operator traffic"));
        ContentPanel.Children.Add(Body("Choose where normal NOTICE/Services replies appear. IRC operators can route operator traffic to dedicated operator tabs and choose which categories TorreTia displays. These display choices do not change server privileges."));
        ContentPanel.Children.Add(Sub("Away"));
        // This is the longest paragraph in the file and states several separate rules in one
        // string: re-op only for channels deopped for away, spaced-out Services requests, cycling
        // only when alone, and manual /away never cleared automatically. None of these rules comes
        // from a setting or constant, so if one of those behaviours changes, this literal must be
        // edited by hand.
        ContentPanel.Children.Add(Body("Configure Auto-away, warning time, away nickname, optional deop behaviour, optional staggered re-op on return, automatic Away replies and Away logging. The Away operator exclusion list leaves selected channels alone for both deop and re-op. If re-op on return is enabled, TorreTia only tries channels it deopped for away, spaces out Services requests, and only cycles a channel as a fallback when you are alone. Use /back or the Away/Back button to return. Optionally enable automatic return when sending chat after an idle-triggered AWAY; manual /away is never cleared automatically."));
        ContentPanel.Children.Add(Sub("Kick / Ban defaults"));
        ContentPanel.Children.Add(Body("Configure local defaults TorreTia uses when you manually kick/ban. If the optional random kick reason is enabled, TorreTia uses it only when you did not type your own reason; protection actions keep their own moderation reasons."));
        ContentPanel.Children.Add(Sub("Logging"));
        // The text says encryption covers new entries for the current Windows account and does not
        // rewrite older plaintext logs. Keep this sentence in step with the logging behaviour,
        // because the help states it as fact.
        ContentPanel.Children.Add(Body("Choose whether TorreTia writes local chat/event logs and whether new entries are encrypted. Encryption protects new entries for the current Windows account and does not rewrite older plaintext logs."));
        ContentPanel.Children.Add(Sub("File Transfers"));
        ContentPanel.Children.Add(Body("Configure DCC/file-transfer behaviour and safety choices. Incoming DCC offers still require you to decide whether you trust the sender."));
        ContentPanel.Children.Add(Sub("Updates"));
        ContentPanel.Children.Add(Body("Choose whether TorreTia only notifies about verified updates, downloads them for you, or installs verified updates automatically. The notify-first option gives you the most control."));
        ContentPanel.Children.Add(Sub("Backup"));
        // This credentials warning about backup ZIPs is the reverse of the export text in the
        // network-settings topic, which says passwords and channel keys are left out. The two
        // paragraphs describe different outputs, so keep both when editing either one.
        ContentPanel.Children.Add(Body("Export selected groups of settings/local configuration to a backup ZIP, or restore from a TorreTia backup. Keep backup ZIPs private because selected network/settings files may contain credentials."));
    }

    /// <summary>
    /// Builds the main-window topic from a title and eleven Sub/Body pairs, with no lead paragraph,
    /// which is 23 children. The Sub headings copy menu names and paths such as "Tools →
    /// Navigation". The arrow is a literal character inside the string, so renaming a menu item
    /// means finding and updating its heading here by hand.
    /// </summary>
    private void BuildMainWindowMenusHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Main Window, Menus, Toolbar & Status Bar"));
        ContentPanel.Children.Add(Sub("File"));
        // This paragraph refers to the menu path "Server → Edit Current Network", and the Server
        // section further down names the same item. If that menu entry is renamed, both strings
        // need updating.
        ContentPanel.Children.Add(Body("File contains New Network, TorreTia Account, Options and Exit. Use New Network when adding another IRC network; edit an existing saved network from Server → Edit Current Network."));
        ContentPanel.Children.Add(Sub("View"));
        // This paragraph separates clearing the visible buffer from deleting server history or log
        // files. Keep that distinction if the action's scope changes.
        ContentPanel.Children.Add(Body("View contains Channel Workspaces, Theme choices, Theme Builder, Nick List/timestamp/join-part display toggles, Status Bar Widgets and Clear Current Buffer. Clear Current Buffer removes the visible conversation text locally; it does not delete server history or necessarily delete local log files."));
        ContentPanel.Children.Add(Sub("Status Bar Widgets"));
        // The listed widgets are latency, TLS, Status Profile/Away, unread count, Now Playing and
        // connection state. The list is plain text, so adding or removing a widget means editing
        // this sentence.
        ContentPanel.Children.Add(Body("Choose which compact status indicators are shown at the bottom of the main window: latency, TLS, Status Profile/Away, unread count, Now Playing and connection state. Hiding a widget only hides that display; it does not disable the underlying feature."));
        ContentPanel.Children.Add(Sub("Server"));
        ContentPanel.Children.Add(Body("Server contains Connect/Disconnect, Away/Back, Status Profile, Edit Current Network and User Lists. Status Profiles such as Available, Working, Gaming, Away and Do Not Disturb are local TorreTia presence/organisation choices; Away also uses IRC away state where applicable."));
        // The Tools menu is split into five adjacent Sub/Body pairs, one per submenu, from
        // Navigation through Privacy & Data. A new Tools group belongs among them to keep the menu
        // order.
        ContentPanel.Children.Add(Sub("Tools → Navigation"));
        ContentPanel.Children.Add(Body("Quick Command Palette searches actions. Quick Switcher jumps directly to a conversation. Recent Conversations shows recently used conversations. Back/Forward moves through your conversation-selection history. Next Unread and Next Mention jump to waiting activity; Mark Current Conversation Read and Mark All Read clear the corresponding local unread state."));
        ContentPanel.Children.Add(Sub("Tools → Networks & Connection"));
        ContentPanel.Children.Add(Body("Connection Health, Global Network Dashboard, Connection Diagnostics, Raw IRC Viewer, IRC Operator Tools and UI Responsiveness are grouped here. Most users only need Connection Health/Diagnostics when troubleshooting."));
        ContentPanel.Children.Add(Sub("Tools → Messages & History"));
        ContentPanel.Children.Add(Body("Mentions Inbox, Conversation Dashboard, Message Search, Search Current Conversation, People & Notes, Log Viewer, Conversation Bookmarks, Moderation History, Quick Reply Snippets and Smart Highlight Rules are grouped here."));
        ContentPanel.Children.Add(Sub("Tools → Extensions & Automation"));
        ContentPanel.Children.Add(Body("Open Add-ons, Script Manager, Script Editor and Scheduled IRC Commands from this section."));
        ContentPanel.Children.Add(Sub("Tools → Privacy & Data"));
        ContentPanel.Children.Add(Body("Privacy Dashboard summarises optional privacy-impacting features. Local Data & Retention manages supported locally stored history and retention."));
        ContentPanel.Children.Add(Sub("Help"));
        // The Help section describes this guide itself ("Help Topics opens this guide"), along
        // with the support-bundle and About entries.
        ContentPanel.Children.Add(Body("Help Topics opens this guide. Report a Bug / Suggestion opens the feedback form. Create Support Bundle creates a privacy-limited diagnostic ZIP for troubleshooting; review anything you intend to share. About TorreTia shows version, update and project information."));
        ContentPanel.Children.Add(Sub("Channel shortcut buttons"));
        // The shortcut-row paragraph names six buttons. It points out that they repeat menu and
        // right-click actions, so it needs updating whenever that row changes.
        ContentPanel.Children.Add(Body("When a channel is active, the shortcut row can open Dashboard, Live information, Channel Info, Protection, Timeline and WHOIS for yourself. These are shortcuts to the same information available from menus/right-click actions."));
    }

    /// <summary>
    /// Expression-bodied handler with the routed-event signature, so it can be attached to a Click
    /// event. It ignores sender and e and closes the whole help window rather than the current
    /// topic.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Like the other topic builders, this adds exactly one topic to ContentPanel and never
    /// clears it. Whatever shows the topic decides whether earlier content is removed first.
    /// </summary>
    private void BuildNetworkSettingsServerListHelp()
    {
        // Produces eleven children: the title and five Sub/Body pairs. The pairs follow the path a
        // user takes: open and save, sign-in, test, choose, then export and import.
        ContentPanel.Children.Add(TopicTitle("Network Settings & Server List"));
        ContentPanel.Children.Add(Sub("Open and save network settings"));
        // This text promises a warning before unsaved changes are discarded. It is a statement
        // about the settings window's behaviour, so keep it in step with that window.
        ContentPanel.Children.Add(Body("Open a saved network's settings from the network menu. Change the server address, port, TLS, nickname and identity details, then choose Save network. If you close after making unsaved changes, TorreTia warns before discarding them."));
        ContentPanel.Children.Add(Sub("Sign-in and startup"));
        ContentPanel.Children.Add(Body("SASL, IRC Services sign-in, ZNC/bouncer details, TorreTia Gateway details, Auto-Join channels, IRC operator details and startup commands are kept with the network. Only fill in the parts your network actually uses."));
        ContentPanel.Children.Add(Sub("Test before connecting"));
        // Test server and Test ZNC are quoted as button labels. The note that testing uses the
        // address currently entered, without saving it, is the detail a user is most likely to
        // miss.
        ContentPanel.Children.Add(Body("Use Test server for a normal IRC endpoint or Test ZNC for a configured bouncer. Testing checks the address currently entered in the window; save it afterward if you want to keep the change."));
        ContentPanel.Children.Add(Sub("Choose a Network / Server List"));
        ContentPanel.Children.Add(Body("When TorreTia asks you to choose a network, select the saved entry you want and choose Use This Network. Cancel leaves the current operation unchanged."));
        ContentPanel.Children.Add(Sub("Export and import"));
        // This text says exported connection files omit passwords and channel keys, and it tells
        // the user to review server, TLS and nickname after import.
        ContentPanel.Children.Add(Body("Export can create a shareable connection file without passwords or channel keys. Import adds settings from such a file; review the server, TLS and nickname before connecting."));
    }
    /// <summary>
    /// Produces seven children: the title and three Sub/Body pairs covering opening, working with a
    /// mention, and clearing.
    /// </summary>
    private void BuildMentionsInboxHighlightReviewHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Mentions Inbox & Highlight Review"));
        ContentPanel.Children.Add(Sub("Open Mentions Inbox"));
        ContentPanel.Children.Add(Body("Use the Mentions Inbox when you want one place to review lines that mentioned or highlighted you across conversations. Refresh mentions updates the view from TorreTia's stored local information."));
        ContentPanel.Children.Add(Sub("Work with a mention"));
        ContentPanel.Children.Add(Body("Select a mention and choose Open conversation to jump back to where it happened. Copy mention copies the selected line. Message Search opens the broader search tool when you need more surrounding history."));
        ContentPanel.Children.Add(Sub("Clearing"));
        // The clearing paragraph says Clear all asks for confirmation, sends nothing to IRC and
        // leaves the live conversation alone. The same local-only point recurs across several
        // topics in this file.
        ContentPanel.Children.Add(Body("Clear all removes the stored Mentions Inbox entries after confirmation. It does not send anything to IRC and does not erase the live conversation itself."));
    }
    /// <summary>
    /// Produces nine children: the title and four pairs. Privacy comes last so it can sum up the
    /// three sections before it as local-data features.
    /// </summary>
    private void BuildMessageSearchContextBookmarksHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Message Search, Context & Bookmarks"));
        ContentPanel.Children.Add(Sub("Message Search"));
        // This paragraph ties search results to logging and retention settings, so users learn
        // that missing results can be expected. Search Current Conversation is described as the
        // same tool already limited to the active conversation.
        ContentPanel.Children.Add(Body("Open Message Search to look through locally available chat by words, network, channel/nick and time. Search Current Conversation opens the same tool already limited to the active channel or private message. Saved searches and recent searches make repeated lookups quicker. Results depend on what TorreTia still has locally according to your logging and retention settings."));
        ContentPanel.Children.Add(Sub("Message Search Context"));
        // The column list (date/time, type, nick, message/event, source) is literal text. If the
        // context table's columns change, this sentence does not update on its own.
        ContentPanel.Children.Add(Body("Open a search result's Message Context window to see nearby lines around that result. The table shows date/time, type, nick, message/event and source. Copy Selected copies one highlighted row; Copy Context copies useful surrounding information so you can review or share the conversation section with its context."));
        ContentPanel.Children.Add(Sub("Bookmarks"));
        ContentPanel.Children.Add(Body("Right-click an important message and bookmark it. Conversation Bookmarks lists saved items on this PC. You can refresh, copy a bookmark, add or edit a private note, remove one bookmark, or clear all bookmarks."));
        ContentPanel.Children.Add(Sub("Privacy"));
        ContentPanel.Children.Add(Body("Search results, bookmark notes and copied message context come from local TorreTia data. Opening or copying them does not post anything back to IRC."));
    }
    /// <summary>
    /// Produces nine children: the title and four Sub/Body pairs. The digest pair tells users where
    /// to find the digest (right-click the channel) before the review and export pair describes
    /// what to do with it.
    /// </summary>
    private void BuildActivityTimelineAwayEventDigestHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Activity Timeline & Away Event Digest"));
        ContentPanel.Children.Add(Sub("Activity Timeline"));
        ContentPanel.Children.Add(Body("Activity Timeline shows locally observed channel events. Use Show to choose the activity category, Find to narrow the visible entries, Newest to return to the latest activity, and Clear filter to remove filtering."));
        ContentPanel.Children.Add(Sub("Away Event Digest"));
        ContentPanel.Children.Add(Body("When TorreTia records channel changes while you are away, right-click the channel and open Away Event Digest. The digest can contain joins, parts, quits, kicks, bans and other mode changes that happened during your away period."));
        ContentPanel.Children.Add(Sub("Review and export"));
        // Copy Selected, Copy Digest and Export CSV are quoted as UI labels, so renaming those
        // buttons means editing this string.
        ContentPanel.Children.Add(Body("Copy Selected copies one event, Copy Digest copies the displayed summary, and Export CSV saves the digest for your own review. User Card and Activity Timeline let you investigate a selected user or the wider channel activity."));
        ContentPanel.Children.Add(Sub("Clear data"));
        ContentPanel.Children.Add(Body("Clear all digests removes the stored away digests after confirmation. Use this when you no longer need the historical away summaries."));
    }
    /// <summary>
    /// Produces seven children: the title and three Sub/Body pairs.
    /// </summary>
    private void BuildJoinMessageScanBadChannelScanHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Join Message Scan & Bad Channel Scan"));
        ContentPanel.Children.Add(Sub("Join Message Scan"));
        // The timings here, 30 seconds after joining and then 10 more seconds, are literal text.
        // Nothing in this method reads them from the scan, so a change to the probe's timing must
        // be copied into this string by hand. The text also warns never to enter the bouncer host
        // in the direct-server prompt.
        ContentPanel.Children.Add(Body("Join Message Scan observes join-time messages using its temporary scan connection. If your live connection uses a bouncer/gateway, enter the IRC network's direct server details when prompted; never enter the bouncer host there. TorreTia keeps those scan settings separate from the normal connection. The probe watches for 30 seconds after joining, then parts and keeps listening for direct messages/notices for 10 more seconds. Channel-wide messages sent after the probe parts cannot be received. Let the scan finish or choose Cancel Scan. Select an observed result before using Warn, Kick or Kick + Ban; kick actions require the necessary channel privileges."));
        ContentPanel.Children.Add(Sub("Bad Channel Scan"));
        ContentPanel.Children.Add(Body("Bad Channel Scan checks the configured bad-channel rules and shows checked, remaining, matches and skipped counts. Results appear as the scan progresses. Copy results copies what was found."));
        ContentPanel.Children.Add(Sub("Related settings"));
        // This paragraph presents the scan as a review tool and asks users to check each match
        // before acting on it.
        ContentPanel.Children.Add(Body("Bad Channel List opens the list used by that protection. Protection Settings opens the relevant protection controls. A scan is a review tool; do not assume every match requires enforcement without checking the result."));
    }
    /// <summary>
    /// Produces nine children: the title and four Sub/Body pairs, ending with removal of saved
    /// data.
    /// </summary>
    private void BuildPeopleNotesUserDetailsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("People & Notes / User Details"));
        ContentPanel.Children.Add(Sub("People & Notes"));
        ContentPanel.Children.Add(Body("Use People & Notes for people you want to remember even when they are offline. Find narrows the list; Network limits it to one network. Double-click a person to edit their saved details."));
        ContentPanel.Children.Add(Sub("Add and edit"));
        // This sentence lists the fields a user can edit: note, local time, birthday, ident, host,
        // account, real name and aliases. It should match the User Details editor.
        ContentPanel.Children.Add(Body("Add Person creates a saved person. Edit User Details lets you keep a private note, local time, birthday, ident, host, account, real name and known aliases. Add Nick adds another nickname to a saved person."));
        ContentPanel.Children.Add(Sub("Live information"));
        ContentPanel.Children.Add(Body("WHOIS requests current IRC information when the person is online. User Card combines current information with TorreTia's local notes, aliases and moderation/history context."));
        ContentPanel.Children.Add(Sub("Remove saved data"));
        // This text stresses that removing saved data is local and needs confirmation, the same
        // pattern as the other clearing sections in this file.
        ContentPanel.Children.Add(Body("Remove Saved Data deletes TorreTia's local saved information for that person after confirmation. It does not remove or affect the person on IRC."));
    }
    /// <summary>
    /// Produces seven children: the title and three Sub/Body pairs.
    /// </summary>
    private void BuildWhoisCardUserHistoryHelp()
    {
        ContentPanel.Children.Add(TopicTitle("WHOIS Card & User History"));
        ContentPanel.Children.Add(Sub("WHOIS Card"));
        // The text tells users to reopen the card after a reconnect before refreshing WHOIS. This
        // is one of the few ordering rules stated in the help.
        ContentPanel.Children.Add(Body("WHOIS Card presents current server-reported identity, account/status, connection and channel information. Refresh WHOIS requests fresh data from the current IRC connection; reopen the card after a reconnect before refreshing."));
        ContentPanel.Children.Add(Sub("User History / User Card"));
        // The figures 120 and 5,000 are literal, and "Load 120 more events" quotes a button label.
        // If the page size or cap changes, this text and that label must be updated together. For
        // example, the first view shows 120 events and each load adds 120, so reaching the
        // 5,000-event cap takes many loads.
        ContentPanel.Children.Add(Body("User History combines quick status, current identity, local time, known aliases, moderation/protection history, observed identity information, shared channels, your private note and recent observed activity. The activity list initially displays the newest 120 matching events; select Load 120 more events to page through up to 5,000 of the newest retained events. Search and category filters apply across all loaded events. Export filtered activity saves the matching events as a local UTF-8 text file. Older events removed by retention settings cannot be restored by this viewer."));
        ContentPanel.Children.Add(Sub("Useful actions"));
        ContentPanel.Children.Add(Body("Message opens a private conversation. Edit Note / Time changes your local information. Moderation Evidence opens related protection cases. Copy Summary copies the overview. Copy mask, host or account copies only that identity field when available."));
        ContentPanel.Children.Add(Sub("Interpret identity carefully"));
        // This section marks aliases and repeat-offender information as advisory. It lists shared
        // hosts, bouncers, gateways and changed accounts as reasons identity matching can be
        // wrong.
        ContentPanel.Children.Add(Body("Aliases and repeat-offender information are advisory. Shared hosts, bouncers, gateways and changed accounts can make identity correlation uncertain, so use current WHOIS/account information and the evidence details before treating two appearances as the same person."));
    }
    /// <summary>
    /// Produces seven children: the title and three Sub/Body pairs, with the fallback advice placed
    /// last.
    /// </summary>
    private void BuildDashboardAiChannelSummariesHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Dashboard & AI Channel Summaries"));
        ContentPanel.Children.Add(Sub("Dashboard"));
        ContentPanel.Children.Add(Body("Dashboard gathers several tools in one place, including activity summaries, Link Library information and IRC Network Health. Use it for an overview rather than opening several separate windows."));
        ContentPanel.Children.Add(Sub("AI Channel Summaries"));
        // The summary paragraph assumes a local AI service is configured, and the next section
        // covers the case where it is not. Keep both paragraphs if the AI backend changes.
        ContentPanel.Children.Add(Body("AI Channel Summaries use the configured local AI/Ollama support. Choose the conversation or user context the dashboard offers, then request a summary. TorreTia labels locally generated summaries so you know they came from your local AI setup."));
        ContentPanel.Children.Add(Sub("If AI is unavailable"));
        ContentPanel.Children.Add(Body("Check the displayed Ollama/model status first. If the local AI service or model is unavailable, ordinary IRC features continue working; use the normal message history/search tools until AI is available again."));
    }
    /// <summary>
    /// Produces seven children: the title and three Sub/Body pairs. The last pair tells users when
    /// to choose each tool.
    /// </summary>
    private void BuildCommandPaletteQuickSwitcherHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Command Palette & Quick Switcher"));
        ContentPanel.Children.Add(Sub("Command Palette"));
        // Up/Down, Enter and Esc are only described here. This method binds no keys, so the text
        // must follow the palette's real key handling.
        ContentPanel.Children.Add(Body("Open Command Palette when you know what you want to do but not where the button lives. Start typing a feature, action or setting, use Up/Down to choose a result, Enter to run it and Esc to close."));
        ContentPanel.Children.Add(Sub("Quick Switcher"));
        ContentPanel.Children.Add(Body("Quick Switcher jumps between open channels, private messages and Status buffers. Type part of the conversation or network name, use Up/Down to select it, then Enter to open it. Recent conversations are ranked prominently."));
        ContentPanel.Children.Add(Sub("When to use which"));
        ContentPanel.Children.Add(Body("Use Command Palette for actions/settings. Use Quick Switcher when the destination is another conversation."));
    }
    /// <summary>
    /// Produces nine children: the title and four Sub/Body pairs.
    /// </summary>
    private void BuildScriptManagerEditorAccessRulesHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Script Manager, Editor & Access Rules"));
        ContentPanel.Children.Add(Sub("Script Manager"));
        ContentPanel.Children.Add(Body("Script Manager lists TorreTia scripts and gives you New, Edit, Duplicate, Rename, Open Scripts Folder and Reload All. Compatibility and troubleshooting tools help identify scripts that need attention."));
        ContentPanel.Children.Add(Sub("Script Editor"));
        ContentPanel.Children.Add(Body("Script Editor provides New/Open/Save, Save & Reload, Validate, Find/Replace, Go to line and AI Assist. Validate checks the script before you rely on it; Save & Reload applies the saved changes to the running scripting system."));
        ContentPanel.Children.Add(Sub("Users / Access"));
        // The access-rules paragraph gives an order: add or delete rules, test a rule, then Save
        // rules. It ends with guidance on granting script-triggered privileges.
        ContentPanel.Children.Add(Body("Script Users / Access Levels controls which users or host patterns a script may treat as having a configured access level. Add or delete rules, test a rule, then Save rules. Only grant script-triggered privileges to identities you actually trust."));
        ContentPanel.Children.Add(Sub("Scripting detail"));
        // This points readers to another help topic by its title, "Scripting (mSL) Help". If that
        // topic is renamed, this reference goes stale.
        ContentPanel.Children.Add(Body("For mIRC-style syntax, identifiers, aliases, events, variables, timers and hash tables, use the main Scripting (mSL) Help topic. This section explains the windows rather than the scripting language itself."));
    }
    /// <summary>
    /// Produces nine children: the title and four Sub/Body pairs. They move from plain word lists
    /// to combination rules, then to the actions taken on a match.
    /// </summary>
    private void BuildWordListsCombinationRulesHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Word Lists & Combination Rules"));
        ContentPanel.Children.Add(Sub("Word lists"));
        ContentPanel.Children.Add(Body("Word Lists hold words or phrases used by supported protection rules. Add word adds an entry, Remove selected words removes chosen entries, and Save list keeps the result."));
        ContentPanel.Children.Add(Sub("Word Combination rules"));
        // The substitution examples, 0 for o and @ for a, are illustrations in the text only. This
        // method defines no folding table.
        ContentPanel.Children.Add(Body("A Word Combination rule can require several words to appear together before it matches. It can optionally ignore punctuation/symbol separators and fold common evasion substitutions such as 0 for o or @ for a."));
        ContentPanel.Children.Add(Sub("Channel Combination rules"));
        ContentPanel.Children.Add(Body("Channel Combination rules apply the same idea to channel-related matching where supported. Enable only the combinations you actually want to enforce."));
        ContentPanel.Children.Add(Sub("Actions"));
        // The text recommends simulation mode while tuning, because it shows likely matches
        // without enforcing them.
        ContentPanel.Children.Add(Body("Use Actions to choose what should happen after the rule matches. Simulation mode is useful while tuning new rules because it lets you review likely matches without immediately enforcing them."));
    }
    /// <summary>
    /// Produces nine children: the title and four Sub/Body pairs in workflow order: open the log,
    /// label cases, work through cases, then delete.
    /// </summary>
    private void BuildProtectionEvidenceReviewWorkflowHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Protection Evidence Review Workflow"));
        ContentPanel.Children.Add(Sub("Open the evidence log"));
        ContentPanel.Children.Add(Body("Moderation Evidence Log stores local Channel Protection cases. Search and filters can narrow by mode, review state, category and nickname score. Select a case to inspect its evidence."));
        ContentPanel.Children.Add(Sub("Review labels"));
        // The three review labels, Correct, False Positive and Unsure, and the Clear review action
        // are quoted by name. Renaming any of them in the evidence window means editing this
        // string.
        ContentPanel.Children.Add(Body("Mark a reviewed case Correct when the protection behaved as intended, False Positive when it should not have matched, or Unsure when you cannot confidently decide. Clear review removes your review label without deleting the evidence."));
        ContentPanel.Children.Add(Sub("Work through cases"));
        ContentPanel.Children.Add(Body("Next unreviewed moves to another case that still needs review. Copy evidence copies the selected details. Export filtered saves only the currently filtered set. Copy tuning summary helps collect information for adjusting rules."));
        ContentPanel.Children.Add(Sub("Delete evidence"));
        // The closing paragraph says deleting evidence cannot undo an IRC action that already
        // happened.
        ContentPanel.Children.Add(Body("Delete selected removes the selected local case. Delete all evidence clears the evidence store after confirmation. Deleting evidence does not undo an IRC action that already occurred."));
    }
    /// <summary>
    /// Produces seven children: the title and three Sub/Body pairs, ending with a privacy reminder.
    /// </summary>
    private void BuildMediaViewerUploadConfirmationHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Media Viewer & Upload Confirmation"));
        ContentPanel.Children.Add(Sub("Media Viewer"));
        ContentPanel.Children.Add(Body("Media Viewer opens supported images/media inside TorreTia. Open in Browser uses your browser, Save As saves a local copy, Copy URL copies the source address, and Close exits the viewer. Supported playable media also provides pause/volume controls."));
        ContentPanel.Children.Add(Sub("Upload confirmation"));
        // This text says "Don't ask me again" turns off confirmation for later uploads. It sends
        // users to the Screenshot Upload add-on settings to turn it back on, so that path must
        // stay accurate.
        ContentPanel.Children.Add(Body("When upload confirmation is enabled, TorreTia shows the image before uploading it. Choose Upload to continue or Cancel to stop. Don't ask me again disables that confirmation for later uploads; you can change upload behaviour again in the Screenshot Upload add-on settings."));
        ContentPanel.Children.Add(Sub("Privacy reminder"));
        // The last paragraph in the file warns that an uploaded image leaves the computer. It asks
        // users to review the image and the chosen service before uploading.
        ContentPanel.Children.Add(Body("An uploaded image is no longer only on your computer. Review the image and the selected upload service before continuing, especially if the screenshot may contain private chat, account details or other sensitive information."));
    }
}
