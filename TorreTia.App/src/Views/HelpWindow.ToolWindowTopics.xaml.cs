/*
 * Fills the help window's content area with the text for the tool-window topics, one private
 * builder method per topic. Each builder makes a fixed sequence of ContentPanel.Children.Add
 * calls: first one TopicTitle heading, then pairs of a Sub subheading followed by its Body
 * paragraph. The order of those calls is the order of the elements in the panel's children. No
 * builder takes arguments, reads any state or clears ContentPanel, so anything already in the
 * panel stays and the new elements are appended after it. Several paragraphs repeat wording from
 * other builders here, and those copies have to be edited together.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorreTia.App.Views;

public partial class HelpWindow
{
    /// <summary>
    /// Builds one title and four subheading/paragraph pairs. The last pair tells users which
    /// outputs of the three tools described above to attach to a bug report, so renaming any of
    /// those tools means editing both its own paragraph and the final one.
    /// </summary>
    private void BuildConnectionHealthDiagnosticsUiResponsivenessHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Connection Health, Diagnostics & UI Responsiveness"));
        ContentPanel.Children.Add(Sub("Connection Health"));
        // Button captions such as Check Services now and Reconnect now are plain strings, so
        // nothing checks them against the real controls. If a button is renamed, this paragraph
        // will still use the old caption.
        ContentPanel.Children.Add(Body("Connection Health shows connection quality, server/security details, ping, reconnect count, Services status, auto-reconnect and recent quality history. Check Services now refreshes service/login status where supported; Reconnect now cancels a pending reconnect countdown and starts an immediate attempt on the currently selected endpoint."));
        ContentPanel.Children.Add(Sub("Connection Diagnostics"));
        // Cancel, Copy report, Save report and Support bundle are quoted the same way. The Support
        // bundle name comes back in the freeze section of BuildTroubleshootingBySymptomHelp, so a
        // rename has to be made in both places.
        ContentPanel.Children.Add(Body("Run diagnostics performs the connection checks shown in the Stage list. Cancel stops an in-progress run. Copy report or Save report keeps the result; Support bundle collects a broader troubleshooting package when you need to report a problem."));
        ContentPanel.Children.Add(Sub("UI Responsiveness"));
        ContentPanel.Children.Add(Body("UI Responsiveness records noticeable interface stalls. Refresh stats updates the view. Copy/export options help share the recorded data, and Clear history removes old stall records after confirmation."));
        ContentPanel.Children.Add(Sub("What to send with a bug report"));
        // The three items named here are the diagnostics report, the UI Responsiveness data and
        // the Support Bundle from the sections above. The freeze section of
        // BuildTroubleshootingBySymptomHelp asks for the same set.
        ContentPanel.Children.Add(Body("For connection problems, include the diagnostics report. For freezing or lag, include the UI Responsiveness information. A Support Bundle is useful when a problem needs more context than one screenshot or error line."));
    }

    /// <summary>
    /// Covers three tools in four sections. Local Data &amp; Retention gets two of them: one for
    /// the retention settings and one for targeted clearing. The Privacy Dashboard paragraph refers
    /// back to it by the shorter name Local Data.
    /// </summary>
    private void BuildLogViewerLocalDataPrivacyDashboardHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Log Viewer, Local Data & Privacy Dashboard"));
        ContentPanel.Children.Add(Sub("Log Viewer"));
        ContentPanel.Children.Add(Body("Select a log on the left, then use Filter log for the current file or Search all logs to search across logs. Clear all logs removes local log contents after confirmation."));
        ContentPanel.Children.Add(Sub("Local Data & Retention"));
        // Save & prune is described as saving first and then applying retention at once. Refresh
        // storage only updates the display. Keep the two captions separate if either one changes.
        ContentPanel.Children.Add(Body("Local Data & Retention controls how long supported activity/evidence/history data is kept. Save & prune now saves the settings and immediately applies retention. Refresh storage updates the displayed storage information."));
        ContentPanel.Children.Add(Sub("Clear specific data"));
        ContentPanel.Children.Add(Body("Use Clear routine history for ordinary historical data or Clear selected after choosing a category when you want a more targeted cleanup. Open data folder opens the folder TorreTia is currently using for local data."));
        ContentPanel.Children.Add(Sub("Privacy Dashboard"));
        ContentPanel.Children.Add(Body("Privacy Dashboard summarises local privacy-related settings/data without displaying saved passwords or secret values. Use Local Data for retention/cleanup and Refresh privacy after changing related settings."));
    }

    /// <summary>
    /// Walks through a workspace in the order a user meets it: create, edit, attach a Status
    /// Profile and startup flag, then open. The third section is restated in the Workspaces
    /// paragraph of BuildStatusProfilesHelp, so a change to the Status Profile option touches both
    /// builders.
    /// </summary>
    private void BuildWorkspaceManagerStartupWorkspacesHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Workspace Manager & Startup Workspaces"));
        ContentPanel.Children.Add(Sub("Create a workspace"));
        ContentPanel.Children.Add(Body("Open Channel Workspaces and choose Save current channels as workspace to capture the channels you currently have open. Replace with current channels updates an existing workspace to match your current set."));
        ContentPanel.Children.Add(Sub("Edit"));
        ContentPanel.Children.Add(Body("Rename workspace changes its name. Add current channel and Remove selected adjust individual entries. Preferred tab chooses which conversation TorreTia should focus after opening the workspace."));
        ContentPanel.Children.Add(Sub("Status Profile and startup"));
        // The startup checkbox is quoted by its full caption inside the sentence, so a shorter or
        // reworded label has to be copied here word for word.
        ContentPanel.Children.Add(Body("A workspace can apply an optional Status Profile after opening. Enable Automatically activate this workspace when TorreTia starts when you want that workspace restored at startup."));
        ContentPanel.Children.Add(Sub("Opening"));
        // Tells users that joins are paced and that opening can go on after the manager window
        // closes. The Cancel Opening caption is literal text and has to match the control's label.
        ContentPanel.Children.Add(Body("Open Workspace begins opening its saved conversations. TorreTia paces joins rather than flooding the server. Workspace opening can continue after the manager closes; use Cancel Opening when offered if you want to stop the remaining joins."));
    }

    /// <summary>
    /// Four sections that move from finding a command, to what the server allows, to the
    /// high-impact commands, to a pointer away from this window for users who are not operators.
    /// </summary>
    private void BuildIrcOperatorToolsWindowHelp()
    {
        ContentPanel.Children.Add(TopicTitle("IRC Operator Tools Window"));
        ContentPanel.Children.Add(Sub("Find operator commands"));
        ContentPanel.Children.Add(Body("IRC Operator Tools groups supported operator actions into Operator messages & information, User actions, Bans/exceptions/filtering and Server administration. Use Find command to locate an action quickly."));
        ContentPanel.Children.Add(Sub("Permissions"));
        // Draws a line between two error paths. Recognised operator authentication or
        // administration failures go to IRC Operator Log, and every other server error keeps its
        // normal reply routing. A change to that routing would make this sentence wrong.
        ContentPanel.Children.Add(Body("The server decides which IRC operator commands your operclass may use. A button being visible does not guarantee the server will permit the command. Recognised operator authentication/administration failures appear in IRC Operator Log; other server errors follow their normal reply routing."));
        ContentPanel.Children.Add(Sub("High-impact actions"));
        // The command names are introduced with "such as", so they are examples that need no
        // updating each time a command is added.
        ContentPanel.Children.Add(Body("Commands such as KILL, KLINE/GLINE, REHASH, RESTART and DIE can affect other users or the server itself. Review the target and network policy before sending them."));
        ContentPanel.Children.Add(Sub("Normal users"));
        ContentPanel.Children.Add(Body("If you are not currently an IRC operator, operator-only actions are not intended for normal channel moderation. Use the channel nick/menu moderation controls instead."));
    }

    /// <summary>
    /// The longest builder here: eight symptom sections, each made of a subheading that names the
    /// symptom and a paragraph of checks. Several sections overlap other topics in this file. For
    /// example, the notifications section shares its checklist with
    /// BuildDesktopToastNotificationsHelp, and the freeze section asks for the same items as the
    /// bug-report section of BuildConnectionHealthDiagnosticsUiResponsivenessHelp.
    /// </summary>
    private void BuildTroubleshootingBySymptomHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Troubleshooting by Symptom"));
        ContentPanel.Children.Add(Sub("Cannot connect"));
        // Names two separate tests, Test ZNC and Test server, and tells ZNC users to pick the
        // first. Both names are literal text, so renaming either test needs an edit here.
        ContentPanel.Children.Add(Body("Open Connection Health or Connection Diagnostics. Check the configured host, port and TLS setting in Network Settings. If you use ZNC, use Test ZNC rather than Test server. Review Status for the server's actual error."));
        ContentPanel.Children.Add(Sub("Cannot join or send to a channel"));
        ContentPanel.Children.Add(Body("Check whether you are still joined, whether the channel is invite-only/keyed/moderated, and whether you were kicked. Channel Info and Channel Settings show useful state. If a Rejoin banner is present, rejoin before sending channel text."));
        ContentPanel.Children.Add(Sub("Text remains in the message box"));
        // Asks for the exact steps and whether the text had wrapped or was multiline. The Tab
        // completion section below asks similar questions about multiline typing and paste.
        ContentPanel.Children.Add(Body("Do not resend repeatedly until you know whether the first message went through. Check the channel for your sent line, then try a short new message. If stale input or Tab completion stops working again, report the exact steps and whether the text had wrapped or contained multiple lines."));
        ContentPanel.Children.Add(Sub("No nickname Tab completion"));
        ContentPanel.Children.Add(Body("Type at least the first part of a nickname and press Tab. Repeated Tab presses should cycle through matching nicks. If it stops, confirm the People list is current and whether the problem started after multiline typing, paste, reconnect or channel switching."));
        ContentPanel.Children.Add(Sub("Missing notifications or sound"));
        // This is one of the two copies of the notification checklist. The copy in
        // BuildDesktopToastNotificationsHelp also names the status profile, so the two lists are
        // not word-for-word the same.
        ContentPanel.Children.Add(Body("Check Options → Notifications, per-channel Channel Settings, mute/snooze state and Smart Highlight Rules. Windows notification settings can also prevent desktop notifications even when TorreTia is enabled."));
        ContentPanel.Children.Add(Sub("Missing/blank history after reconnect"));
        // Points ZNC users at buffer playback and at Load older messages. The Troubleshooting text
        // and the Global Conversation Dashboard both treat local history as separate from what IRC
        // holds.
        ContentPanel.Children.Add(Body("If you use ZNC, allow channel recovery and buffer playback to finish. Use History & Messages / Load older messages where available. Local history depends on logging and retention settings."));
        ContentPanel.Children.Add(Sub("Unreadable or badly sized UI"));
        ContentPanel.Children.Add(Body("Check Options → Appearance / Accessibility and General UI size. Try a standard theme to determine whether the issue is theme-specific. Take a screenshot showing the full affected window and your UI-size setting when reporting it."));
        ContentPanel.Children.Add(Sub("Freeze, lag or repeated errors"));
        // The same three items asked for at the end of
        // BuildConnectionHealthDiagnosticsUiResponsivenessHelp, with a restart check added so the
        // report shows whether the problem comes back.
        ContentPanel.Children.Add(Body("Open UI Responsiveness and Connection Diagnostics, then create a Support Bundle or bug report. Include what you were doing immediately before the problem and whether it happens again after restarting TorreTia."));
    }

    /// <summary>
    /// Three sections: what the view gathers, how to look into one person, and a caution that
    /// records are context and not proof. BuildAliasDetailsAliasViewerHelp and BuildUserNotesHelp
    /// give a similar shared-host caution.
    /// </summary>
    private void BuildModerationPeopleHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Moderation People"));
        ContentPanel.Children.Add(Sub("What it is"));
        ContentPanel.Children.Add(Body("Moderation People brings together users who have appeared in protection or moderation records so you can review people rather than individual events one at a time."));
        ContentPanel.Children.Add(Sub("Review a person"));
        ContentPanel.Children.Add(Body("Select a person to see the available moderation context, then open their User Card, User History or related evidence when you need more detail. Use filters/search to narrow a long list."));
        ContentPanel.Children.Add(Sub("Do not treat it as proof"));
        // Tells users to confirm live WHOIS or account details before acting. The shared-host
        // warning is worded differently in the alias and notes topics but makes the same point.
        ContentPanel.Children.Add(Body("Historical matches are context, not an automatic judgement. Shared hosts, changed accounts and old nicknames can be misleading, so confirm live WHOIS/account information before acting."));
    }

    /// <summary>
    /// Three sections in the order a user meets them: where the controls are, checking the result
    /// before sending, and the per-channel automatic options kept in Channel Settings.
    /// </summary>
    private void BuildTranslateSendHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Translate & Send"));
        ContentPanel.Children.Add(Sub("Open it"));
        ContentPanel.Children.Add(Body("Use the translation controls from a channel/private-message conversation when you want to write in one language and send in another."));
        ContentPanel.Children.Add(Sub("Before sending"));
        ContentPanel.Children.Add(Body("Choose the target language, review the translated result, then send only when it says what you intend. Keep or edit the original draft if the translation needs correcting."));
        ContentPanel.Children.Add(Sub("Automatic translation"));
        // Lists the romanised chat modes by name. Adding or renaming such a mode means editing
        // this string by hand, since nothing builds it from the mode list.
        ContentPanel.Children.Add(Body("Per-channel translation preferences are controlled in Channel Settings. Auto detect can reuse a recent successful incoming detection for Translate & Send. Roman Hindi/Hinglish, Roman Urdu/Punjabi, Roman Gujarati and mixed South Asian chat modes always validate that outgoing words stay in Latin letters."));
    }

    /// <summary>
    /// Covers purpose, adding or editing, and removal. The removal paragraph keeps contacts apart
    /// from the moderation lists in User Lists, so users don't expect removing a contact to ban or
    /// ignore anyone.
    /// </summary>
    private void BuildContactsSavedPeopleHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Contacts / Saved People"));
        ContentPanel.Children.Add(Sub("Purpose"));
        ContentPanel.Children.Add(Body("Contacts keeps people you deliberately want to remember, along with notes and identity details TorreTia has saved for them."));
        ContentPanel.Children.Add(Sub("Add or edit"));
        // People & Notes is also named as the entry point in BuildUserNotesHelp, so a rename of
        // that window affects both topics.
        ContentPanel.Children.Add(Body("Open People & Notes or the user context menu, add the person, then edit their note, birthday/local time or other user-facing fields as needed."));
        ContentPanel.Children.Add(Sub("Remove"));
        ContentPanel.Children.Add(Body("Removing a saved contact removes the contact entry; it does not ban, ignore or remove that user from IRC. Moderation lists are managed separately in User Lists."));
    }

    /// <summary>
    /// Follows one protection case from where it is opened, through what to check, to recording a
    /// review.
    /// </summary>
    private void BuildProtectionActivityDetailsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Protection Activity Details"));
        ContentPanel.Children.Add(Sub("Open a case"));
        ContentPanel.Children.Add(Body("Open a protection event from Moderation History or Protection Evidence to see the saved details for that specific trigger."));
        ContentPanel.Children.Add(Sub("What to review"));
        // Lists the fields a reviewer should check, including whether the protection ran in
        // Simulation or enforcement mode. Keep this list in step with the fields the details
        // window shows.
        ContentPanel.Children.Add(Body("Check the channel, nick, trigger/reason, action, whether the protection was in Simulation or enforcement mode, and the evidence text before deciding whether the result was correct."));
        ContentPanel.Children.Add(Sub("Review outcome"));
        // The three review outcomes, correct, false positive and unsure, are quoted as text. The
        // paragraph also states that a review changes nothing already done on IRC.
        ContentPanel.Children.Add(Body("Where review controls are available, mark the case correct, false positive or unsure. Reviews help you tune rules later; they do not retroactively change what happened on IRC."));
    }

    /// <summary>
    /// Three sections. The last one is the pool and round-robin explanation that
    /// BuildNetworkOverviewHelp also gives.
    /// </summary>
    private void BuildServerListHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Server List"));
        ContentPanel.Children.Add(Sub("Choose a server"));
        ContentPanel.Children.Add(Body("Server List shows the servers configured for a network. Select the server you want to use, then connect or return to Network Settings to edit the entry."));
        ContentPanel.Children.Add(Sub("Multiple servers"));
        // Says TLS and port belong to each saved server entry. The Cannot connect section of
        // BuildTroubleshootingBySymptomHelp sends users to check the same host, port and TLS
        // settings in Network Settings.
        ContentPanel.Children.Add(Body("Keeping more than one server gives you alternatives if the preferred server is unavailable. TLS/port settings belong to each saved server entry."));
        ContentPanel.Children.Add(Sub("Connected server versus address"));
        // The pool and round-robin explanation matches the one in BuildNetworkOverviewHelp. Edit both
        // together.
        ContentPanel.Children.Add(Body("The address you connect to can be a pool or round-robin address. TorreTia may show a different Connected server after IRC tells it which server actually accepted the connection."));
    }

    /// <summary>
    /// Covers loading, finding and joining. The load paragraph warns that large networks are slow
    /// to return the list. The join paragraph explains why secret or private channels are missing
    /// from it.
    /// </summary>
    private void BuildChannelListHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Channel List"));
        ContentPanel.Children.Add(Sub("Load channels"));
        ContentPanel.Children.Add(Body("Channel List requests the network's public channel list. Large networks may take time to return all entries."));
        ContentPanel.Children.Add(Sub("Find a channel"));
        ContentPanel.Children.Add(Body("Use the search/filter controls to narrow by channel name or topic. User counts can help distinguish active channels from nearly empty ones."));
        ContentPanel.Children.Add(Sub("Join"));
        ContentPanel.Children.Add(Body("Select or double-click a channel when the window offers Join. Secret/private channels normally do not appear in the public list."));
    }

    /// <summary>
    /// The palette is opened with Ctrl+K and formatting is reset with Ctrl+O. Both shortcuts are
    /// quoted as text, so changing either key binding means changing this topic too.
    /// </summary>
    private void BuildIrcColourPaletteHelp()
    {
        ContentPanel.Children.Add(TopicTitle("IRC Colour Palette"));
        ContentPanel.Children.Add(Sub("Open the palette"));
        ContentPanel.Children.Add(Body("Press Ctrl+K in the message box or use the formatting controls to choose IRC colours."));
        ContentPanel.Children.Add(Sub("Foreground/background"));
        ContentPanel.Children.Add(Body("Choose the text colour and, where offered, a background colour. Continue typing after the selection to apply that formatting to the following text."));
        ContentPanel.Children.Add(Sub("Return to plain text"));
        // Also warns that the recipient's own client decides how the colours look, so what the
        // sender picks here may not be what others see.
        ContentPanel.Children.Add(Body("Use Ctrl+O to reset IRC formatting. Colour display still depends on the recipient's IRC client and their colour/theme settings."));
    }

    /// <summary>
    /// Three sections. The reading-state paragraph says marking read is local only, the same
    /// local-versus-IRC point made for notes, contacts and protection reviews in other builders
    /// here.
    /// </summary>
    private void BuildGlobalConversationDashboardHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Global Conversation Dashboard"));
        ContentPanel.Children.Add(Sub("See conversations together"));
        ContentPanel.Children.Add(Body("Global Conversation Dashboard gives one view across networks so you can find conversations needing attention without expanding every network in the sidebar."));
        ContentPanel.Children.Add(Sub("Unread and mentions"));
        ContentPanel.Children.Add(Body("Use unread/mention information to decide what to open next. Opening a conversation takes you back to its normal channel or private-message view."));
        ContentPanel.Children.Add(Sub("Reading state"));
        ContentPanel.Children.Add(Body("Marking something read changes TorreTia's local unread state; it does not send anything to IRC or alter channel history."));
    }

    /// <summary>
    /// Three sections that lead users from the summary to one network's tools, then suggest
    /// reconnecting only that network instead of all of them.
    /// </summary>
    private void BuildGlobalNetworkDashboardHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Global Network Dashboard"));
        ContentPanel.Children.Add(Sub("All networks"));
        ContentPanel.Children.Add(Body("Global Network Dashboard summarises your configured networks, connection state and useful health information in one place."));
        ContentPanel.Children.Add(Sub("Investigate problems"));
        // Network Overview, Connection Health and Connection Diagnostics are named here as the
        // tools to open next. Each has its own topic in this file.
        ContentPanel.Children.Add(Body("If one network looks unhealthy, open its Network Overview, Connection Health or Connection Diagnostics for more detail rather than reconnecting every network."));
        ContentPanel.Children.Add(Sub("Reconnect"));
        ContentPanel.Children.Add(Body("Reconnect only the affected network when possible. Reconnecting can interrupt private messages and channel state while the session is rebuilt."));
    }

    /// <summary>
    /// Three sections. The middle one is the second copy of the connection-address explanation. The
    /// last sends users on to Connection Health or Diagnostics, as BuildGlobalNetworkDashboardHelp
    /// does.
    /// </summary>
    private void BuildNetworkOverviewHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Network Overview"));
        ContentPanel.Children.Add(Sub("What it shows"));
        ContentPanel.Children.Add(Body("Network Overview summarises the selected IRC connection, including the network, actual connected server, connection address and other available status/security information."));
        ContentPanel.Children.Add(Sub("Connection address"));
        // The difference between connection address and connected server is also explained in
        // BuildServerListHelp under "Connected server versus address". Keep the two explanations
        // consistent.
        ContentPanel.Children.Add(Body("Connection address is what TorreTia dialled. Connected server is the IRC server you ended up on. They can be different when a network uses a server pool."));
        ContentPanel.Children.Add(Sub("Use with diagnostics"));
        ContentPanel.Children.Add(Body("Use Network Overview for a quick picture; use Connection Health or Diagnostics when you need to investigate latency, repeated reconnects or authentication problems."));
    }

    /// <summary>
    /// Three sections: what the summary is, the tools it links to, and a warning that its counts
    /// depend on data that is still arriving.
    /// </summary>
    private void BuildChannelMiniDashboardHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Channel Mini Dashboard"));
        ContentPanel.Children.Add(Sub("Quick channel view"));
        ContentPanel.Children.Add(Body("The mini dashboard gives a compact summary of the current channel without opening several separate tools."));
        ContentPanel.Children.Add(Sub("Use it to jump deeper"));
        ContentPanel.Children.Add(Body("Use the available buttons/links to open Channel Info, Channel Settings, protection/history or other channel tools when you need to make changes."));
        ContentPanel.Children.Add(Sub("Live information"));
        // NAMES and WHOIS are IRC commands whose replies fill in channel member lists and user
        // details. The paragraph tells users the dashboard is not complete until those replies
        // have arrived after a reconnect.
        ContentPanel.Children.Add(Body("Counts and status are based on what TorreTia currently knows. After reconnecting, allow NAMES/WHOIS/recovery information to finish before treating the dashboard as complete."));
    }

    /// <summary>
    /// Three sections: how to open the viewer, why to use the full list, and how to handle wrong
    /// matches.
    /// </summary>
    private void BuildAliasDetailsAliasViewerHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Alias Details & Alias Viewer"));
        ContentPanel.Children.Add(Sub("View aliases"));
        ContentPanel.Children.Add(Body("Alias Viewer/Details shows nicknames TorreTia has associated with an identity. Open it from Alias Tracker or from the 'also known as' information shown for a user."));
        ContentPanel.Children.Add(Sub("Long alias lists"));
        ContentPanel.Children.Add(Body("Use the dedicated list when a user has many observed nicknames rather than relying on the shortened summary in the channel/user card."));
        ContentPanel.Children.Add(Sub("Correct mistakes"));
        // IRCCloud is named as an example of a shared host. The sentence repeats the caution in
        // BuildModerationPeopleHelp that a matching host is not proof of the same person.
        ContentPanel.Children.Add(Body("Delete or clear incorrect alias records when available. Treat IRCCloud/shared-host matches carefully: a host alone should not be considered proof that two people are the same user."));
    }

    /// <summary>
    /// Three sections: what notes are, how to edit them, and an identity caution before saving.
    /// </summary>
    private void BuildUserNotesHelp()
    {
        ContentPanel.Children.Add(TopicTitle("User Notes"));
        ContentPanel.Children.Add(Sub("Private local notes"));
        // States that notes stay local and are never sent to the network or to the user. Keep that
        // promise in step with how notes are actually stored.
        ContentPanel.Children.Add(Body("User Notes are for information you want TorreTia to remember locally about a person. Notes are not sent to the IRC network or shown to that user."));
        ContentPanel.Children.Add(Sub("Edit"));
        ContentPanel.Children.Add(Body("Open the user's People & Notes/User Details entry, edit the note and save. Use clear/delete when you no longer want the note stored."));
        ContentPanel.Children.Add(Sub("Identity caution"));
        ContentPanel.Children.Add(Body("Before putting important information in a note, make sure the saved identity really belongs to the intended person, especially on shared hosts or bouncers."));
    }

    /// <summary>
    /// Three sections. The first two cover profiles on their own. The third links them to Channel
    /// Workspaces.
    /// </summary>
    private void BuildStatusProfilesHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Status Profiles"));
        ContentPanel.Children.Add(Sub("What a profile does"));
        ContentPanel.Children.Add(Body("Status Profiles let you switch a group of attention/notification choices together, for example when you want normal notifications versus a quieter session."));
        ContentPanel.Children.Add(Sub("Apply a profile"));
        // Notes that the status bar shows the current state only when this applies, so the help
        // makes no promise that the state is always visible.
        ContentPanel.Children.Add(Body("Choose the profile from the available status/profile control. The status bar shows the current state when applicable."));
        ContentPanel.Children.Add(Sub("Workspaces"));
        // This repeats the "Status Profile and startup" section of BuildWorkspaceManagerStartupWorkspacesHelp. Both describe
        // the same workspace option and should say the same thing.
        ContentPanel.Children.Add(Body("A Channel Workspace can optionally apply a Status Profile when it opens, which is useful when different channel sets need different notification behaviour."));
    }

    /// <summary>
    /// Three sections: what triggers a notification, clicking or dismissing it, and a checklist for
    /// when notifications are missing.
    /// </summary>
    private void BuildDesktopToastNotificationsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Desktop / Toast Notifications"));
        ContentPanel.Children.Add(Sub("What happens"));
        ContentPanel.Children.Add(Body("When enabled, TorreTia can show a desktop notification for events such as private messages, mentions or configured highlights."));
        ContentPanel.Children.Add(Sub("Open the conversation"));
        // Clicking depends on Windows letting the notification open the conversation. Dismissing
        // it is separate from deleting the message.
        ContentPanel.Children.Add(Body("Click a TorreTia notification when Windows allows it to open/focus the relevant conversation. Dismissing the notification does not mark the IRC message as deleted."));
        ContentPanel.Children.Add(Sub("If notifications do not appear"));
        // This checklist repeats the "Missing notifications or sound" paragraph in
        // BuildTroubleshootingBySymptomHelp, and this one also names the status profile. Keep both lists in step
        // when a notification setting is added or renamed.
        ContentPanel.Children.Add(Body("Check Options → Notifications, the channel's settings, mute/snooze/status profile, Smart Highlight Rules and Windows notification permissions."));
    }

    /// <summary>
    /// The shortest builder, with two sections. The second one promises that unread and mention
    /// indicators still help when groups are collapsed.
    /// </summary>
    private void BuildSidebarNetworkGroupsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Sidebar Network Groups"));
        ContentPanel.Children.Add(Sub("Organise networks"));
        ContentPanel.Children.Add(Body("Network groups help organise a long sidebar. Rename a group when available, then keep related networks/conversations together for easier navigation."));
        ContentPanel.Children.Add(Sub("Collapse and reorder"));
        ContentPanel.Children.Add(Body("Collapse groups/networks you are not using and drag/reorder supported items to put frequently used connections near the top. Unread/mention indicators remain useful even when sections are collapsed."));
    }

    /// <summary>
    /// Four kinds of prompt in rising order of impact, ending with why confirmations exist.
    /// </summary>
    private void BuildPromptsPasswordsConfirmationDialogsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Prompts, Passwords & Confirmation Dialogs"));
        ContentPanel.Children.Add(Sub("Simple prompts"));
        ContentPanel.Children.Add(Body("A Simple Prompt asks for a short value needed by the action you just chose, such as a name or other setting. Enter the requested value and confirm, or Cancel to leave the action unchanged."));
        ContentPanel.Children.Add(Sub("Password prompts"));
        // Tells users not to paste passwords into IRC chat or support reports. This matters
        // because the Troubleshooting and Connection Health topics ask users to attach reports and
        // bundles.
        ContentPanel.Children.Add(Body("Password prompts are used when TorreTia needs a password or secret that should not be shown as ordinary text. Enter the requested value and continue only for the network/service you intended. Do not copy passwords into IRC chat or support reports."));
        ContentPanel.Children.Add(Sub("Selection prompts"));
        // Says Cancel leaves IRC state unchanged, while the simple-prompt paragraph says Cancel
        // leaves the action unchanged. The two wordings cover different prompt types.
        ContentPanel.Children.Add(Body("Some actions need you to choose one item before continuing. Select the intended entry and confirm; Cancel leaves the existing IRC state unchanged."));
        ContentPanel.Children.Add(Sub("High-impact confirmations"));
        // Lists the kinds of action that get a confirmation and gives the reason: they may be hard
        // or impossible to undo.
        ContentPanel.Children.Add(Body("Read confirmations for deleting history, clearing lists, uploads and operator/moderation actions. These prompts exist because the action may be difficult or impossible to undo."));
    }
}
