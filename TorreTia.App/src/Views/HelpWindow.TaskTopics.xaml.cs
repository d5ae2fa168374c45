/*
 * Fills the help window's ContentPanel with task-oriented help topics, one private builder method
 * per topic, as part of the partial HelpWindow class. Each builder first appends the element from
 * TopicTitle, then alternates elements from Sub and Body, adding each directly to
 * ContentPanel.Children, so the order of the Add calls is the order the reader sees. The builders
 * share only ContentPanel and never remove anything from it, so calling a second builder without
 * first emptying the panel stacks its topic under the first. No builder reads any state, takes an
 * argument or returns a value; each one produces the same fixed English text on every call.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorreTia.App.Views;

public partial class HelpWindow
{
    /// <summary>
    /// Builds the script editor topic as one title followed by four subheading and paragraph pairs,
    /// which adds nine children in total (1 + 4 + 4). Each Sub call is followed directly by its
    /// Body call, and only their position links a heading to its text, so moving one Add without
    /// its partner would put a heading over the wrong paragraph.
    /// </summary>
    private void BuildScriptEditorEditingValidationReloadHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Script Editor: Editing, Validation & Reload"));
        ContentPanel.Children.Add(Sub("Create or open a script"));
        ContentPanel.Children.Add(Body("Choose New script for a blank script or Open to edit an existing file. Save script writes the current file; Save as creates another file."));
        ContentPanel.Children.Add(Sub("Validate"));
        // Only displays advice. Nothing here runs validation or reload, so this wording has to be
        // kept in step by hand with how those commands actually behave.
        ContentPanel.Children.Add(Body("Use Validate before reloading a script. Validation checks the script for syntax and other errors TorreTia can detect without requiring you to trigger every event manually."));
        ContentPanel.Children.Add(Sub("Save & Reload"));
        ContentPanel.Children.Add(Body("Save & Reload saves the file and reloads the scripting system so the changed script can take effect. If validation or reload reports an error, correct the indicated script/line and try again."));
        ContentPanel.Children.Add(Sub("Editing tools"));
        ContentPanel.Children.Add(Body("Find text, Replace and Go to line help navigate larger scripts. AI Assist can draft scripting code, but review and validate generated code before using it."));
    }

    /// <summary>
    /// Script manager topic with four pairs in the fixed order manage, access, compatibility,
    /// troubleshooting, nine children in all. Like every builder here it only appends, so if this
    /// topic should be the only one shown, the panel has to be emptied before the call.
    /// </summary>
    private void BuildScriptManagerCompatibilityTroubleshootingHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Script Manager: Compatibility & Troubleshooting"));
        ContentPanel.Children.Add(Sub("Manage scripts"));
        ContentPanel.Children.Add(Body("Script Manager can create, edit, duplicate or rename scripts and open the scripts folder. Reload All reloads the script set after files have changed."));
        ContentPanel.Children.Add(Sub("Users / Access"));
        // The warning about moderation and operator functions is static text. This method does not
        // check or apply any access rule.
        ContentPanel.Children.Add(Body("Users / Access opens the rules that control which IRC users may trigger script features that use access checks. Review those rules carefully for scripts that expose moderation or operator functions."));
        ContentPanel.Children.Add(Sub("Compatibility"));
        ContentPanel.Children.Add(Body("Copy Compatibility and Compatibility Report show information about supported or unsupported mSL behaviour detected for scripts. Use this when adapting a mIRC-style script that does not behave as expected."));
        ContentPanel.Children.Add(Sub("Troubleshooting"));
        ContentPanel.Children.Add(Body("Troubleshooting Snapshot and the diagnostics area collect script-related errors/events for investigation. Filters help narrow the list; Copy Selected, Copy with Context, Copy Visible and export options make it easier to include the useful part in a bug report."));
    }

    /// <summary>
    /// Scheduled commands topic, four pairs ordered create, recurrence, run now, edit or remove, so
    /// the steps follow a schedule's life from top to bottom. The method holds no reference to any
    /// schedule, so the next-run and connection checks it recommends are left to the reader.
    /// </summary>
    private void BuildScheduledIrcCommandsCreatingRunningSchedulesHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Scheduled IRC Commands: Creating & Running Schedules"));
        ContentPanel.Children.Add(Sub("Create a schedule"));
        ContentPanel.Children.Add(Body("Open Scheduled IRC Commands and choose New command. Enter the IRC command, choose the network/target details offered by the editor, configure when it should run, then choose Save command."));
        ContentPanel.Children.Add(Sub("Recurrence"));
        ContentPanel.Children.Add(Body("Schedules can use the recurrence choices provided by the window, such as a one-time or repeating command. Check the next-run information after saving so you know when TorreTia expects to execute it."));
        ContentPanel.Children.Add(Sub("Run now"));
        // This paragraph puts a safety caution next to the Run now description on purpose, because
        // that action sends immediately. If the Run now text is edited, keep the caution with it.
        ContentPanel.Children.Add(Body("Run now executes the selected scheduled command immediately, which is useful for testing. Make sure you are connected to the intended network and that the command is safe to send before testing it."));
        ContentPanel.Children.Add(Sub("Edit or remove"));
        ContentPanel.Children.Add(Body("Select a schedule to edit its fields and save again. Delete command removes the selected schedule. Refresh list updates the displayed schedule/next-run state."));
    }

    /// <summary>
    /// Quick reply snippets topic. Its four pairs are ordered create, use, pin, delete and add nine
    /// children, one title plus four headings and four paragraphs.
    /// </summary>
    private void BuildQuickReplySnippetsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Quick Reply Snippets"));
        ContentPanel.Children.Add(Sub("Create a snippet"));
        ContentPanel.Children.Add(Body("Open Quick Reply Snippets and choose New snippet. Give the reusable text a useful name/content and choose Save snippet."));
        ContentPanel.Children.Add(Sub("Use a snippet"));
        ContentPanel.Children.Add(Body("Select a snippet and choose Insert into chat. TorreTia places it into the current message draft so you can review or edit it before sending."));
        ContentPanel.Children.Add(Sub("Pinning"));
        ContentPanel.Children.Add(Body("Pin snippet makes a frequently used snippet easier to reach from supported quick-snippet controls, including the Snips shortcut when available."));
        ContentPanel.Children.Add(Sub("Delete"));
        // This paragraph separates deleting the stored snippet from deleting messages already
        // sent, so readers do not expect the deletion to reach back into chat history.
        ContentPanel.Children.Add(Body("Delete snippet removes the saved snippet. It does not delete messages that were previously sent using that text."));
    }

    /// <summary>
    /// Global conversation dashboard topic. It covers filters, navigation, bulk actions, and drafts
    /// with reminders as four pairs, nine children in all.
    /// </summary>
    private void BuildGlobalConversationDashboardFiltersBulkActionsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Global Conversation Dashboard: Filters & Bulk Actions"));
        ContentPanel.Children.Add(Sub("Filter conversations"));
        ContentPanel.Children.Add(Body("Use All, Unread, Mentions, Pinned, Muted, Drafts or Reminders to focus the list. Clear search removes text filtering without changing any conversation state."));
        ContentPanel.Children.Add(Sub("Open the next item"));
        ContentPanel.Children.Add(Body("Open next @ jumps to the next conversation with a mention. Open next unread jumps to the next unread conversation. Open chat opens the selected row."));
        ContentPanel.Children.Add(Sub("Bulk read and notification actions"));
        // The button names inside these strings are literal text with no binding to any control.
        // They change only when this string is edited, so a renamed button elsewhere leaves this
        // paragraph showing the old label.
        ContentPanel.Children.Add(Body("Mark visible read marks the currently visible filtered conversations as read. Mark all @ read clears mention-read state. Snooze visible 1h temporarily quiets the visible set; Unmute all clears conversation muting."));
        ContentPanel.Children.Add(Sub("Drafts and reminders"));
        ContentPanel.Children.Add(Body("Clear draft removes the selected conversation's saved input draft. Clear reminder removes its local reminder. These controls do not delete chat history."));
    }

    /// <summary>
    /// Global network dashboard topic with four pairs. The bulk actions come before the
    /// single-network actions so that the warnings against over-using Connect all offline and
    /// repeated reconnects appear where those actions are described.
    /// </summary>
    private void BuildGlobalNetworkDashboardBulkConnectionRecoveryHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Global Network Dashboard: Bulk Connection Recovery"));
        ContentPanel.Children.Add(Sub("Network overview"));
        ContentPanel.Children.Add(Body("Global Network Dashboard shows saved networks together so you can quickly see which are connected, offline or recovering."));
        ContentPanel.Children.Add(Sub("Connect all offline"));
        ContentPanel.Children.Add(Body("Connect all offline starts connections for the saved networks that are currently offline. Use it when you intentionally want all of those networks online, not when testing one network's settings."));
        ContentPanel.Children.Add(Sub("Reconnect recovering"));
        // This paragraph points repeated failures to the diagnostics views rather than to the
        // reconnect button. It is guidance text only and triggers nothing.
        ContentPanel.Children.Add(Body("Reconnect recovering retries networks that are in a recovery/problem state. For a network that repeatedly fails, open its Health or Connection Diagnostics rather than repeatedly reconnecting it."));
        ContentPanel.Children.Add(Sub("Open and refresh"));
        ContentPanel.Children.Add(Body("Open network moves to the selected network. Health opens its connection-health view. Refresh status updates the dashboard, and Open next mention moves to the next network/conversation requiring mention attention."));
    }

    /// <summary>
    /// Message search topic. Its four pairs move from running a search, to saved presets, to recent
    /// searches, to acting on one result, adding nine children.
    /// </summary>
    private void BuildMessageSearchPresetsRecentSearchesExportHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Message Search: Presets, Recent Searches & Export"));
        ContentPanel.Children.Add(Sub("Search"));
        ContentPanel.Children.Add(Body("Set the available text/network/channel/nickname/date filters and choose Search messages. Clear filters resets the current search fields."));
        ContentPanel.Children.Add(Sub("Saved searches"));
        ContentPanel.Children.Add(Body("Save As stores the current search as a named preset. Load saved search restores a preset, Update saves changed filters back to it, and Delete preset removes it."));
        ContentPanel.Children.Add(Sub("Recent searches"));
        ContentPanel.Children.Add(Body("Load recent search reuses a recent set of filters without requiring a named preset. Clear recent removes that recent-search list."));
        ContentPanel.Children.Add(Sub("Work with a result"));
        // A single paragraph lists five result actions in one sentence. If one action needs more
        // explanation, give it its own Sub and Body pair here so the one-heading-one-paragraph
        // pattern is kept.
        ContentPanel.Children.Add(Body("Open Conversation jumps to the message's conversation, User Card opens information about the sender, Copy message copies the line, Show Context displays nearby messages, and Export CSV saves the current result set for external review."));
    }

    /// <summary>
    /// User card topic. The four pairs are opening the card, identity values, local notes, and
    /// history with evidence, added strictly in that order.
    /// </summary>
    private void BuildUserCardIdentityHistoryModerationActionsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("User Card: Identity, History & Moderation Actions"));
        ContentPanel.Children.Add(Sub("Open a User Card"));
        ContentPanel.Children.Add(Body("Open User Card from a nickname right-click menu, People & Notes, moderation/history tools or WHOIS-related views. Refresh card updates information that can be refreshed from the current session."));
        ContentPanel.Children.Add(Sub("Identity information"));
        ContentPanel.Children.Add(Body("Copy mask, Copy host and Copy account copy the currently displayed identity values. Use the current account/WHOIS information rather than old aliases when making a moderation decision."));
        ContentPanel.Children.Add(Sub("Personal organisation"));
        // The statement that notes and aliases stay local and are not sent to IRC Services is a
        // claim in the displayed text only. Nothing in this method sends or withholds anything, so
        // the text must be revised if that behaviour ever differs.
        ContentPanel.Children.Add(Body("Edit Note / Time and Set local time maintain your local notes/time information for that person. View aliases opens known nickname history. These are local organisational aids, not information sent to IRC Services."));
        ContentPanel.Children.Add(Sub("History and evidence"));
        ContentPanel.Children.Add(Body("Moderation Evidence/Open Evidence shows protection cases for the person. Activity filtering helps review history. Clear Kick History removes the locally stored kick-history information after confirmation; it cannot undo previous kicks."));
    }

    /// <summary>
    /// Alias tracker topic with four pairs. The order search, manual entry, merge and undo, cleanup
    /// runs from the least to the most destructive action, which puts Clear All last.
    /// </summary>
    private void BuildAliasTrackerAddingMergingCleaningAliasesHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Alias Tracker: Adding, Merging & Cleaning Aliases"));
        ContentPanel.Children.Add(Sub("Search and inspect"));
        ContentPanel.Children.Add(Body("Use the Alias Tracker search box to find known identities/nicknames. Alias Details or User Card provides a more focused view for an individual."));
        ContentPanel.Children.Add(Sub("Manual entries"));
        ContentPanel.Children.Add(Body("Add Entry creates a tracker record when you need one manually. Add Alias adds another nickname to the selected identity. Use manual linking only when you have a sound reason to believe the names belong together."));
        ContentPanel.Children.Add(Sub("Merge and undo"));
        ContentPanel.Children.Add(Body("Merge into combines selected identity information with another record. Undo reverses the most recent supported alias-management change when available."));
        ContentPanel.Children.Add(Sub("Cleanup"));
        // Three removal scopes are described in rising order, from the selected alias, to one
        // category of records, to the whole local store. Only the broadest is stated as needing
        // confirmation.
        ContentPanel.Children.Add(Body("Remove deletes selected alias data. Clear IRCCloud removes IRCCloud-related alias records without clearing everything. Clear All removes the entire local alias-tracking store after confirmation."));
    }

    /// <summary>
    /// Network settings topic. It has four pairs covering auto-join, server tests, OPER and saving,
    /// and adds nine children.
    /// </summary>
    private void BuildNetworkSettingsAutoJoinTestingOperHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Network Settings: Auto-Join, Testing & OPER"));
        ContentPanel.Children.Add(Sub("Build the Auto-Join list"));
        ContentPanel.Children.Add(Body("Add currently joined channels copies your current joined channels into the saved Auto-Join list. Add channel and Remove channel edit individual entries; Move up/Move down control their order. Join now joins the selected entry immediately for testing."));
        ContentPanel.Children.Add(Sub("Server List and tests"));
        ContentPanel.Children.Add(Body("Server List opens the saved network/server chooser. Test server checks the IRC endpoint currently entered before you save it. For ZNC/bouncer settings, use the ZNC-specific test where provided."));
        ContentPanel.Children.Add(Sub("OPER now"));
        // The paragraph limits OPER to authorised operators and says the server, not the client,
        // decides acceptance. This builder neither reads nor sends any operator details.
        ContentPanel.Children.Add(Body("OPER now uses the operator details entered for this network to request IRC operator status on the current live connection. It is only for authorised IRC operators; the server decides whether the credentials and operclass are accepted."));
        ContentPanel.Children.Add(Sub("Save network"));
        ContentPanel.Children.Add(Body("Choose Save network after changing server, identity, authentication, auto-join, startup-command or operator settings. Cancel leaves unapplied edits unchanged."));
    }

    /// <summary>
    /// Options topic about testing alerts, with four pairs. It ends with a pair listing every
    /// settings level that can affect an alert, so a reader who worked through the test steps
    /// finishes with the wider checklist.
    /// </summary>
    private void BuildOptionsTestingNotificationsSpeechHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Options: Testing Notifications & Speech"));
        ContentPanel.Children.Add(Sub("Test popup"));
        ContentPanel.Children.Add(Body("After changing desktop-notification options, use Test popup to check whether a TorreTia notification can appear. If TorreTia reports success but Windows shows nothing, check Windows notification permissions and Do Not Disturb/Focus settings."));
        ContentPanel.Children.Add(Sub("Test speech"));
        ContentPanel.Children.Add(Body("Use Test speech after changing text-to-speech options. This lets you check the selected speech behaviour without waiting for a real mention or highlight."));
        ContentPanel.Children.Add(Sub("Triggers and channels"));
        ContentPanel.Children.Add(Body("Add trigger/Remove trigger manages configured words or patterns that create attention where that option is used. Add channel/Remove channel maintains channel-specific notification lists where provided."));
        ContentPanel.Children.Add(Sub("Check more than one level"));
        // Global Options, Status Profile, Channel Settings and Smart Highlight Rules are named
        // together here as the places to check. If another setting can affect alerts, this is the
        // sentence to extend.
        ContentPanel.Children.Add(Body("A missing or unwanted alert can be affected by global Options, Status Profile, per-channel Channel Settings and Smart Highlight Rules. Check all of those when behaviour seems inconsistent."));
    }

    /// <summary>
    /// Backup and restore topic, four pairs ordered export, import, browse, and advice before major
    /// changes. It adds nine children.
    /// </summary>
    private void BuildOptionsBackupRestoreFileLocationsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Options: Backup, Restore & File Locations"));
        ContentPanel.Children.Add(Sub("Export Backup"));
        ContentPanel.Children.Add(Body("Export Backup creates a TorreTia backup using the categories supported by the current version. Keep important backups somewhere separate from the normal TorreTia data folder."));
        ContentPanel.Children.Add(Sub("Import Backup"));
        // The reminder to recheck passwords, paths and machine-specific settings after a move sits
        // with Import rather than Export, because the reader acts on it after restoring.
        ContentPanel.Children.Add(Body("Import Backup restores supported data/settings from a TorreTia backup. Review network passwords, paths and machine-specific settings after moving a backup to another computer."));
        ContentPanel.Children.Add(Sub("Browse"));
        ContentPanel.Children.Add(Body("Browse beside a folder/file setting lets you choose the location rather than typing its path. This is commonly useful for downloads, sounds or other local files depending on the option currently shown."));
        ContentPanel.Children.Add(Sub("Before major changes"));
        ContentPanel.Children.Add(Body("Create a backup before a large settings cleanup or migration. Network Settings export/import is available separately when you only need shareable network connection settings."));
    }

    /// <summary>
    /// Add-ons topic with four pairs: opening the window, reset buttons, external dependencies and
    /// the scripts folder. Like the others it adds nine children and clears nothing.
    /// </summary>
    private void BuildAddonsSetupResetDependencyChecksHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Add-ons: Setup, Reset & Dependency Checks"));
        ContentPanel.Children.Add(Sub("Open Add-ons"));
        ContentPanel.Children.Add(Body("The Add-ons window contains optional features. Disabled add-ons do not need to be configured. Select/enable only features you intend to use, then follow the controls shown for that add-on."));
        ContentPanel.Children.Add(Sub("Reset buttons"));
        // A single paragraph names every reset area in one list. Adding a new reset button
        // elsewhere does not update this list by itself.
        ContentPanel.Children.Add(Body("Reset flood settings, message limits, CTCP, DCC, NOTICE, lag, alias or preview settings restores that add-on area's configured defaults. Use a reset when experimentation has left thresholds/settings in an unknown state, then review them before enabling enforcement."));
        ContentPanel.Children.Add(Sub("External/local dependencies"));
        // This longest paragraph covers several unrelated external tools in one Body element.
        // Splitting it means adding further Sub and Body pairs here, in the order they should
        // appear.
        ContentPanel.Children.Add(Body("Verify with torproject.org checks the configured local Tor path where that feature is used. Check local AI tests the local AI service; Install Ollama and Download model help set it up. Brave companion controls help install/open the browser extension needed by supported browser Now Playing features."));
        ContentPanel.Children.Add(Sub("Scripts folder"));
        ContentPanel.Children.Add(Body("Open scripts folder opens the local folder used by TorreTia scripting. Use Script Manager/Editor for normal script management so validation, reload and diagnostics remain available."));
    }

    /// <summary>
    /// Channel profiles topic with four pairs. The final pair separates client-side profile
    /// preferences from server-side IRC channel modes, so it is kept last as a closing
    /// clarification.
    /// </summary>
    private void BuildChannelProfilesSaveCopyReturnToGlobalSettingsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Channel Profiles: Save, Copy & Return to Global Settings"));
        ContentPanel.Children.Add(Sub("Save channel profile"));
        ContentPanel.Children.Add(Body("Channel Settings can save supported per-channel choices as a channel profile. Make the changes for the current channel and choose Save channel profile so they persist."));
        ContentPanel.Children.Add(Sub("Copy to channel"));
        ContentPanel.Children.Add(Body("Copy to channel copies the current channel-profile settings to another selected channel. Review the target afterward when the two channels have different moderation or notification needs."));
        ContentPanel.Children.Add(Sub("Use global settings"));
        ContentPanel.Children.Add(Body("Use global settings removes the channel-specific profile behaviour for the supported settings and returns that channel to the application's global choices."));
        ContentPanel.Children.Add(Sub("IRC modes are separate"));
        // Mode strings such as +m, +k and +l are shown literally as examples. They are not parsed
        // or applied by this method.
        ContentPanel.Children.Add(Body("Saved TorreTia channel-profile preferences are not the same thing as IRC channel modes such as +m, +k or +l. Use Apply mode changes for actual server-side channel modes."));
    }

    /// <summary>
    /// Evidence review topic, four pairs in the order classify, tune, export, delete. The
    /// destructive pair is placed last.
    /// </summary>
    private void BuildEvidenceReviewTuningExportCleanupHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Evidence Review: Tuning, Export & Cleanup"));
        ContentPanel.Children.Add(Sub("Classify cases"));
        ContentPanel.Children.Add(Body("Use Correct, False Positive or Unsure to label the selected protection case for your review. Clear review removes that label when you want to reassess it. Next unreviewed jumps to another case that has not been classified."));
        ContentPanel.Children.Add(Sub("Tune protections"));
        ContentPanel.Children.Add(Body("Copy tuning summary collects useful information from the evidence view for adjusting protection thresholds/rules. Protection settings opens the relevant protection configuration so you can change it after reviewing enough evidence."));
        ContentPanel.Children.Add(Sub("Export filtered"));
        ContentPanel.Children.Add(Body("Set the evidence filters first, then Export filtered to save only the currently filtered cases. Copy evidence copies the selected case for a smaller report."));
        ContentPanel.Children.Add(Sub("Delete carefully"));
        // The note that deletion does not undo IRC actions already taken is kept in the same
        // paragraph as both delete actions, so neither appears without the caveat.
        ContentPanel.Children.Add(Body("Delete selected removes one local evidence record; Delete all evidence clears the evidence store after confirmation. Neither action reverses kicks, bans, warnings or other IRC actions that already happened."));
    }

    /// <summary>
    /// Support topic with four pairs. It ends with a privacy pair so the advice to review
    /// attachments comes after every description of what to include.
    /// </summary>
    private void BuildSupportBundleErrorLogsBugReportsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Support Bundle, Error Logs & Bug Reports"));
        ContentPanel.Children.Add(Sub("Create Support Bundle"));
        // This string contains a non-ASCII arrow character. The source file's encoding must
        // preserve it, or the menu path will display incorrectly.
        ContentPanel.Children.Add(Body("Use Help → Create Support Bundle when a problem needs more diagnostic context than a screenshot. The bundle is intended for troubleshooting and is limited to support information TorreTia chooses to collect; still review anything you plan to share."));
        ContentPanel.Children.Add(Sub("Error log"));
        ContentPanel.Children.Add(Body("The feedback/report window can open the error log when one is available. For scripting problems, Script Manager has separate diagnostics and troubleshooting snapshots that are usually more useful than the general error log alone."));
        ContentPanel.Children.Add(Sub("Report a Bug / Suggestion"));
        ContentPanel.Children.Add(Body("Describe what you were doing, what you expected, what happened instead and whether it happens again. Add the exact error text, relevant diagnostics or Support Bundle when they help reproduce the problem."));
        ContentPanel.Children.Add(Sub("Privacy"));
        ContentPanel.Children.Add(Body("Do not deliberately include passwords, private messages or authentication secrets in a report. Review copied diagnostics and attachments before sending them."));
    }

    /// <summary>
    /// Connection controls topic. It has three subheadings and four paragraphs, because the first
    /// subheading is followed by two Body calls. That makes 1 + 3 + 4 = 8 children, one fewer than
    /// the four-pair builders.
    /// </summary>
    private void BuildConnectionControlsStatusBarHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Connection Controls & Status Bar"));
        ContentPanel.Children.Add(Sub("Connect, disconnect and reconnect"));
        // This paragraph and the next both sit under the same subheading. Keep them adjacent and
        // directly after the Sub call above, or the second paragraph will appear under the wrong
        // heading.
        ContentPanel.Children.Add(Body("Use the main Connection controls to connect the selected network, disconnect it, or try Reconnect now after a failed connection. These actions apply to the network currently selected in the sidebar, not every configured network. Reconnect now cancels any older automatic-reconnect countdown and tries immediately; a deliberate Disconnect cancels automatic reconnect until you connect again."));
        // Describes keeping drafts and unread state across an ordinary reconnect, and closing
        // conversation buffers when a saved connection switches to a different bouncer network.
        // This is explanatory text only and none of that handling happens here.
        ContentPanel.Children.Add(Body("Channel and private-message drafts/unread state survive an ordinary reconnect to the same logical IRC network. If one saved ZNC connection is switched to a different ZNC network, TorreTia closes the previous target's live conversation buffers so their membership, PM and unread state cannot leak into the new network. Unsent drafts are kept only for that previous target during the current TorreTia session and return if you switch back."));
        ContentPanel.Children.Add(Sub("Read the connection information"));
        // Explains why the network name and the connected server name can differ. It is static
        // text and reads no live connection values.
        ContentPanel.Children.Add(Body("The conversation information area can show the IRC network, the server you actually reached, the connection address TorreTia used, your current nickname, whether TLS is in use, and how long the connection has been active. A network name and a connected-server name can be different when a network uses round-robin addresses or a bouncer."));
        ContentPanel.Children.Add(Sub("Status indicators"));
        ContentPanel.Children.Add(Body("The lower/status controls give quick access to connection state, TLS, status profile/Away, muted conversations and other attention indicators. Hover an indicator if its meaning is not obvious; clicking an active indicator normally opens the related control or manager."));
    }

    /// <summary>
    /// Sidebar topic with three subheading and paragraph pairs, adding seven children (1 + 3 + 3),
    /// the smallest count among these builders.
    /// </summary>
    private void BuildSidebarPinMoveCloseOrganiseConversationsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Sidebar: Pin, Move, Close & Organise Conversations"));
        ContentPanel.Children.Add(Sub("Organise conversations"));
        ContentPanel.Children.Add(Body("Networks, channels and private messages live in the left sidebar. Drag conversation rows to reorder them where supported, or right-click a conversation and use Move to top. Pinning a channel keeps it easy to find among other conversations."));
        ContentPanel.Children.Add(Sub("Close versus leave"));
        // Contrasts closing a channel, which leaves it, with closing a private query, which only
        // removes it locally, and refers readers to User Lists for ignoring someone. The paragraph
        // describes behaviour and does not perform any part of it.
        ContentPanel.Children.Add(Body("Closing a channel parts/leaves that IRC channel when you are connected. Closing a private-message conversation removes the local query from the sidebar; it does not block that person. Use User Lists if you need an ignore rule."));
        ContentPanel.Children.Add(Sub("Collapse and filter"));
        // The closing note that sidebar search does not contact the IRC server is part of the
        // displayed text and is the last child this builder adds.
        ContentPanel.Children.Add(Body("Collapse a network to reduce clutter. Unread Only, @ Only and Active filter conversation children while keeping network/status rows available. The local sidebar search can find a channel, query or network without asking the IRC server."));
    }
}
