/*
 * Builds the help window's daily-use topics as fixed text. Each private method appends a title,
 * headings, paragraphs and sometimes example blocks to ContentPanel through the TopicTitle, Sub,
 * Body and HelpExample helpers. The methods share only ContentPanel and read no settings or other
 * state, so every word shown comes from a string literal here. None of them removes existing
 * children, so calling two of them in a row stacks both topics in the same panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
namespace TorreTia.App.Views;

public partial class HelpWindow : Window
{
    /// <summary>
    /// Each Build...Help method in this file builds one topic by adding to ContentPanel in call order.
    /// TopicTitle comes first, then each Sub heading is followed by the Body paragraphs that belong
    /// to it. Moving a Body call therefore moves its paragraph under whichever heading precedes it.
    /// </summary>
    private void BuildScrollbackOlderHistoryClearingCurrentBufferHelp(){
        // Three Sub/Body pairs follow the title, so this topic adds seven children: one title,
        // three headings and three paragraphs, with each heading directly above its single
        // paragraph.
        ContentPanel.Children.Add(TopicTitle("Scrollback, Older History & Clearing the Current Buffer"));
        ContentPanel.Children.Add(Sub("Live scrollback"));
        ContentPanel.Children.Add(Body("The current conversation shows live messages plus the amount of in-memory scrollback allowed by your display settings. Scrolling upward pauses normal follow-the-bottom behaviour so you can read older lines without the view constantly jumping."));
        ContentPanel.Children.Add(Sub("Load older logged messages"));
        // The wording separates TorreTia's own saved history from anything the IRC server sends.
        // Because it is a literal, it stays correct only while the loading feature keeps reading
        // local history.
        ContentPanel.Children.Add(Body("When local chat logging/history is available, Load older logged messages brings earlier saved messages into the conversation view. This reads TorreTia's local history; it does not ask the IRC server to replay old messages."));
        ContentPanel.Children.Add(Sub("Clear Current Buffer"));
        // The menu path is plain text with an arrow character. Renaming or moving that menu item
        // does not change this string, so it must be edited by hand.
        ContentPanel.Children.Add(Body("Connection → Clear Current Buffer clears the currently displayed conversation buffer locally. It does not erase other users' messages from IRC. For stored logs/history, use the Log Viewer or Local Data/Privacy controls instead."));
    }
    private void BuildFallbackServersReconnectOrderHelp(){
        // The sections run from what fallbacks are, to how their order is used, to
        // troubleshooting. The last paragraph names Test server and Connection Health/Diagnostics
        // by their displayed captions.
        ContentPanel.Children.Add(TopicTitle("Fallback Servers & Reconnect Order"));
        ContentPanel.Children.Add(Sub("Primary and fallback servers"));
        ContentPanel.Children.Add(Body("Network Settings can keep a primary IRC endpoint plus reconnect fallback servers. If the primary endpoint cannot be reached, TorreTia can try the saved alternatives rather than leaving the network offline."));
        ContentPanel.Children.Add(Sub("Order matters"));
        // This paragraph states that a fallback belongs to the same saved network and gets no
        // sidebar entry of its own. Keep it in step with how fallbacks actually appear.
        ContentPanel.Children.Add(Body("Put preferred or geographically closest servers earlier in the fallback order. A fallback is still part of the same saved network; it is not a separate network entry in the sidebar."));
        ContentPanel.Children.Add(Sub("When troubleshooting"));
        ContentPanel.Children.Add(Body("Use Test server on the endpoint you are editing, then Connection Health/Diagnostics if reconnects continue to fail. If only one fallback fails, remove or correct that entry rather than changing unrelated identity or channel settings."));
    }
    private void BuildStatusProfilesDoNotDisturbHelp(){
        // The first section introduces status profiles, and the second contrasts them with IRC
        // Away. The Away paragraph leans on that introduction, so swapping the two pairs would
        // make it refer to a term not yet explained.
        ContentPanel.Children.Add(TopicTitle("Status Profiles & Do Not Disturb"));
        ContentPanel.Children.Add(Sub("What a status profile changes"));
        ContentPanel.Children.Add(Body("Status Profile gives TorreTia a quick local state such as your normal/available state or a quieter profile. Profiles can affect notification behaviour without changing every notification option individually."));
        ContentPanel.Children.Add(Sub("Away is related but separate"));
        ContentPanel.Children.Add(Body("IRC Away tells the server and other IRC users that you are away. A local quiet/Do Not Disturb style profile mainly changes how TorreTia alerts you. Check both when you expect an alert but do not receive one."));
        ContentPanel.Children.Add(Sub("Workspaces"));
        ContentPanel.Children.Add(Body("A workspace can remember a preferred status profile. If a status changes when a workspace opens, review that workspace's saved settings before assuming the global Options were changed."));
    }
    private void BuildConversationRemindersFollowUpHelp(){
        // The Purpose paragraph lists three things reminders do not do. The later sections on the
        // due indicator and on profile storage build on that local-only framing.
        ContentPanel.Children.Add(TopicTitle("Conversation Reminders & Follow-up"));
        ContentPanel.Children.Add(Sub("Purpose"));
        ContentPanel.Children.Add(Body("Conversation reminders are local follow-up markers for something you want to return to later. They do not send a message, create an IRC timer, or notify the other person."));
        ContentPanel.Children.Add(Sub("When a reminder is due"));
        ContentPanel.Children.Add(Body("A due-reminder indicator appears in the main window. Click it to open the reminder view, then open the related conversation to continue where you left off."));
        ContentPanel.Children.Add(Sub("Local data"));
        ContentPanel.Children.Add(Body("Reminders belong to your TorreTia profile on this computer. Treat them like bookmarks/notes: useful for your own organisation, but not something other IRC users can see."));
    }
    private void BuildReceivingDccFilesSafelyHelp(){
        // The sections follow the life of a file offer: before accepting, during the transfer,
        // after completion. Each section is one Sub followed by one Body.
        ContentPanel.Children.Add(TopicTitle("Receiving DCC Files Safely"));
        ContentPanel.Children.Add(Sub("When a file offer arrives"));
        ContentPanel.Children.Add(Body("A DCC file offer identifies the sender and offered file. Accept only files you expected from someone you trust. Decline anything unexpected, especially executable/script/archive files from unknown users."));
        ContentPanel.Children.Add(Sub("Save location and progress"));
        ContentPanel.Children.Add(Body("TorreTia uses the configured DCC download/save folder unless the offer flow asks you to choose another location. The Transfers window shows progress and lets you cancel an active transfer. Open folder takes you to the saved-file location."));
        ContentPanel.Children.Add(Sub("After receiving"));
        ContentPanel.Children.Add(Body("Receiving a file does not make its contents safe. Scan or inspect unfamiliar files before opening them. A completed DCC transfer is a direct file transfer between IRC users, not a guarantee from the IRC network."));
    }
    private void BuildDccChatDirectConnectionTroubleshootingHelp(){
        // After the "Why it may fail" heading, three more Body calls follow with no Sub between
        // them. That section therefore holds four paragraphs, unlike the one-paragraph sections
        // elsewhere.
        ContentPanel.Children.Add(TopicTitle("DCC Chat: Direct Connection & Troubleshooting"));
        ContentPanel.Children.Add(Sub("What DCC Chat is"));
        ContentPanel.Children.Add(Body("DCC Chat creates a direct peer-to-peer chat connection rather than sending the conversation through the IRC server. Accept only a direct-chat offer you recognise and want."));
        ContentPanel.Children.Add(Sub("Why it may fail"));
        ContentPanel.Children.Add(Body("Direct connections can be blocked by NAT, routers, firewalls, incorrect advertised addresses or security software. If ordinary IRC works but DCC Chat does not, the IRC connection itself may be completely healthy."));
        // The 30-second wait is written only inside this literal. No constant ties it to the DCC
        // connection code, so a changed timeout leaves this sentence stale until it is edited.
        ContentPanel.Children.Add(Body("DCC Chat waits up to 30 seconds for the initial peer connection, then reports a timeout if the other client cannot connect. A successful conversation is not limited to 30 seconds. Check port forwarding and your firewall if the offer expires."));
        // The port 0 and 192.168.x.x wording is advice text only. Nothing here reads the
        // configured port or the advertised address.
        ContentPanel.Children.Add(Body("When offering DCC Chat, TorreTia shows connection setup first. Check the advertised IPv4 address and listening port. Port 0 lets the computer choose a port; for router forwarding, choose a fixed TCP port and configure your firewall/router separately. An address such as 192.168.x.x is usually unreachable from outside your home network."));
        // The 16,384-character limit appears with a thousands separator for readers and is not a
        // numeric value used anywhere in this class. The final sentence keeps the limit scoped to
        // DCC Chat.
        ContentPanel.Children.Add(Body("For protection against malformed or hostile direct connections, DCC Chat limits individual messages to 16,384 characters and rejects multiline text sent as one message. An excessively long incoming message ends the direct chat with an error. Ordinary IRC private messages are unaffected."));
        ContentPanel.Children.Add(Sub("Use ordinary private messages instead"));
        ContentPanel.Children.Add(Body("If DCC Chat cannot connect, continue using the normal private-message/query conversation. That keeps chat on the normal IRC connection and avoids needing a direct inbound/outbound peer connection."));
    }
    private void BuildLogViewerFilterSearchAllLogsClearLogsHelp(){
        // The four sections move from one log, to all logs, to external programs, to deletion. The
        // buttons are named in the text exactly as "Filter log", "Search all logs", "Clear search"
        // and so on.
        ContentPanel.Children.Add(TopicTitle("Log Viewer: Filter, Search All Logs & Clear Logs"));
        ContentPanel.Children.Add(Sub("View one log"));
        ContentPanel.Children.Add(Body("Open Log Viewer and select a log on the left to read it. Enter text and use Filter log to narrow only the selected log view."));
        ContentPanel.Children.Add(Sub("Search across logs"));
        ContentPanel.Children.Add(Body("Search all logs looks across the local log files TorreTia can read. Use this when you remember a nickname or phrase but not which channel/query contained it. Clear search removes the current filter/search terms."));
        ContentPanel.Children.Add(Sub("Open in another program"));
        // This is the longest paragraph in the topic. It describes the decrypted temporary copy
        // and states that the encrypted original is left unchanged, so that claim must stay true
        // of the Log Viewer's behaviour.
        ContentPanel.Children.Add(Body("Select a log and use Open in default app to hand the complete .log file to the Windows-associated program, or Open in Notepad to use Windows Notepad explicitly. If the stored log contains DPAPI-encrypted entries, TorreTia asks before creating a temporary decrypted plaintext copy for the external program; the original encrypted log is not changed."));
        ContentPanel.Children.Add(Sub("Clear all logs"));
        ContentPanel.Children.Add(Body("Clear all logs permanently deletes the locally stored chat log files after confirmation. New logging continues according to Options. Clearing logs does not clear IRC server history or other people's clients."));
    }
    private void BuildConversationBookmarksPrivateNotesHelp(){
        // The three sections cover saving, annotating and managing bookmarks. Edit note, Copy
        // bookmark, Remove bookmark, Clear all and Refresh are named as they are labelled.
        ContentPanel.Children.Add(TopicTitle("Conversation Bookmarks & Private Notes"));
        ContentPanel.Children.Add(Sub("Save useful messages"));
        ContentPanel.Children.Add(Body("Bookmark a message from its right-click menu when you want to keep an easy reference to it. Conversation Bookmarks collects those saved messages across conversations on this PC."));
        ContentPanel.Children.Add(Sub("Add a private note"));
        ContentPanel.Children.Add(Body("Select a bookmark and use Edit note, or double-click it, to attach your own private note. The note is local and is not sent to the channel or message author."));
        ContentPanel.Children.Add(Sub("Copy, remove or clear"));
        ContentPanel.Children.Add(Body("Copy bookmark copies the selected saved item. Remove bookmark removes one; Clear all removes the complete bookmark collection after confirmation. Refresh reloads the current local bookmark list."));
    }
    private void BuildChannelListServerSearchLocalFilterAutoJoinHelp(){
        ContentPanel.Children.Add(TopicTitle("Channel List: Server Search, Local Filter & Auto-Join"));
        ContentPanel.Children.Add(Sub("Server search"));
        // The wildcard and user-count examples, *chat* and >100, are literal characters inside the
        // sentence. They are not patterns interpreted by this code.
        ContentPanel.Children.Add(Body("Channel List asks the IRC server for its public channel list. The Server search box is sent to the server; many networks accept channel-name wildcards such as *chat* and user-count filters such as >100, but exact support varies by server."));
        ContentPanel.Children.Add(Sub("Filter loaded results"));
        // This paragraph contrasts the local "Filter loaded" box with the server-side search in
        // the previous section. Keep the two sections in this order so the contrast reads
        // correctly.
        ContentPanel.Children.Add(Body("Filter loaded changes only the rows already received by TorreTia. It is fast and local, and it does not issue another LIST request. Use Refresh list to repeat the server search."));
        ContentPanel.Children.Add(Sub("Join or save"));
        ContentPanel.Children.Add(Body("Double-click a result to join it. Right-click a channel for extra actions, including adding it to the current network's Auto-Join list so TorreTia can join it after future connections."));
    }
    private void BuildServerListChoosingStarterNetworkHelp(){
        // Three short sections explain what the curated list is, how Use This Network copies
        // details, and that custom networks go straight into Network Settings.
        ContentPanel.Children.Add(TopicTitle("Server List: Choosing a Starter Network"));
        ContentPanel.Children.Add(Sub("What the list is"));
        ContentPanel.Children.Add(Body("Server List is a short curated list of known public IRC networks. It is a convenience for filling connection details, not a complete directory of every IRC network."));
        ContentPanel.Children.Add(Sub("Use This Network"));
        ContentPanel.Children.Add(Body("Select a network and choose Use This Network to copy its connection details into Network Settings. Review the nickname, authentication, Auto-Join and other personal settings before saving/connecting."));
        ContentPanel.Children.Add(Sub("Custom networks"));
        ContentPanel.Children.Add(Body("You are not limited to Server List. For another network, enter its host, port and TLS/authentication information directly in Network Settings."));
    }
    private void BuildIrcFormattingColoursSymbolsHelp(){
        ContentPanel.Children.Add(TopicTitle("IRC Formatting, Colours & Symbols"));
        ContentPanel.Children.Add(Sub("Formatting shortcuts"));
        // The paragraph lists five shortcuts, Ctrl+B, Ctrl+I, Ctrl+U, Ctrl+K and Ctrl+O, as text.
        // Changing an editor key binding does not update this list.
        ContentPanel.Children.Add(Body("The message editor supports IRC formatting controls such as bold, italic, underline, colour and reset where the target network/client supports them. Keyboard shortcuts include Ctrl+B, Ctrl+I, Ctrl+U, Ctrl+K and Ctrl+O for the related formatting controls."));
        ContentPanel.Children.Add(Sub("Colour palette"));
        ContentPanel.Children.Add(Body("Use the IRC Colour Palette when you want to choose IRC foreground/background colours without remembering control codes. Preview the message before sending if readability matters."));
        ContentPanel.Children.Add(Sub("Symbols"));
        ContentPanel.Children.Add(Body("Symbol Picker helps insert Unicode symbols and can be searched by symbol, category, Unicode name or Alt code. Remember that fonts and IRC clients can render unusual symbols differently."));
    }
    private void BuildMediaViewerOpenSaveCopyUrlHelp(){
        ContentPanel.Children.Add(TopicTitle("Media Viewer: Open, Save & Copy URL"));
        ContentPanel.Children.Add(Sub("Preview first"));
        // "Preview first" comes before the browser and save sections so the reader sees in-app
        // inspection before the actions that leave the preview.
        ContentPanel.Children.Add(Body("Media Viewer displays supported media that TorreTia has chosen to preview. Use it to inspect the item before deciding whether to open the remote link elsewhere."));
        ContentPanel.Children.Add(Sub("Open in Browser"));
        ContentPanel.Children.Add(Body("Open in Browser sends the media URL to your normal web browser. This leaves TorreTia's preview environment, so use it only when you trust the destination."));
        ContentPanel.Children.Add(Sub("Save As and Copy URL"));
        ContentPanel.Children.Add(Body("Save As stores a local copy when the media type can be saved. Copy URL copies the original media link to the clipboard so you can paste it elsewhere without reopening the message."));
    }
    private void BuildPeopleListSearchFiltersGroupingHelp(){
        ContentPanel.Children.Add(TopicTitle("People List: Search, Filters & Grouping"));
        ContentPanel.Children.Add(Sub("Search locally"));
        // The first section says typing in the search box sends no WHOIS. The filters and grouping
        // sections that follow also describe purely local views of channel state.
        ContentPanel.Children.Add(Body("The People search box filters the current channel's visible users using locally known details such as nickname, ident, host or account. It does not send a WHOIS for every person just because you type in the box."));
        ContentPanel.Children.Add(Sub("Useful filters"));
        ContentPanel.Children.Add(Body("Use the People filters to focus on watched users, away users, saved notes/aliases or channel roles when available. This can make a large nick list easier to review without changing anyone's IRC status."));
        ContentPanel.Children.Add(Sub("Flat or grouped"));
        ContentPanel.Children.Add(Body("Choose flat or grouped display according to preference. Grouping is only a TorreTia presentation choice; operator, voice and other role information still comes from the channel's IRC state."));
    }
    private void BuildSmartHighlightsMatchingCooldownsTestingHelp(){
        ContentPanel.Children.Add(TopicTitle("Smart Highlights: Matching, Cooldowns & Testing"));
        ContentPanel.Children.Add(Sub("Choose what should match"));
        // The sections follow rule setup order: match criteria, alert type with cooldown, then
        // testing. The last paragraph lists the places to check when a rule never fires.
        ContentPanel.Children.Add(Body("A Smart Highlight rule can narrow attention by message text and, where offered, nickname, account/host or channel. Use simple contains/exact matching unless you specifically need wildcard or regular-expression behaviour."));
        ContentPanel.Children.Add(Sub("Choose the alert"));
        ContentPanel.Children.Add(Body("A matched rule can use the attention methods enabled for that rule, such as highlight, sound, desktop popup, speech or window flashing. A cooldown prevents the same rule from repeatedly alerting you too quickly in a busy conversation."));
        ContentPanel.Children.Add(Sub("Test before relying on it"));
        ContentPanel.Children.Add(Body("Use the rule editor's test controls with representative text/identity details. If a rule never triggers, check the rule itself plus global notification settings, the current Status Profile and any per-channel notification override."));
    }
    private void BuildMslScriptingEventsAliasesHelp(){
        // mSL help is split across this method and the next two: events and aliases here,
        // variables and timers next, then hash tables. Each is a separate topic with its own
        // title.
        ContentPanel.Children.Add(TopicTitle("mSL Scripting: Events & Aliases"));
        ContentPanel.Children.Add(Sub("Aliases"));
        ContentPanel.Children.Add(Body("Aliases create reusable commands. They are useful for shortening a sequence you type often or wrapping several script actions behind one command name. Keep command names distinctive so they do not accidentally conflict with built-in IRC commands."));
        ContentPanel.Children.Add(Sub("Events"));
        ContentPanel.Children.Add(Body("Event handlers run when the matching IRC/client event occurs, such as text, joins, parts, quits, nickname changes, kicks, modes, notices or actions depending on the scripting support in the current build. Use event conditions so a script acts only on the networks/channels/users you intended."));
        ContentPanel.Children.Add(Sub("Test safely"));
        ContentPanel.Children.Add(Body("For scripts that can send commands or moderate users, test in a private/test channel first. Script Manager diagnostics and validation are the first places to check when an event or alias does not run."));
        // Of function keys F1 to F12, five are listed as reserved and seven as free for scripts,
        // which covers all twelve. The backtick-quoted syntax goes through Body, not HelpExample,
        // so it sits inside the paragraph text.
        ContentPanel.Children.Add(Body("Private scripts can claim an available unmodified function key with `;@hotkey F9|alias|description|network-filter|optional confirm text`. TorreTia keeps F1, F6, F7, F8 and F10 reserved; scripts may use F2, F3, F4, F5, F9, F11 or F12. A hotkey/menu binding is activated only after its owning script loads successfully, and conflicting bindings are shown as Script Manager warnings rather than silently replacing another script."));
        // The quoted /scriptconfirm syntax has four fields separated by "|": the yes command, the
        // no command, the title and the message.
        ContentPanel.Children.Add(Body("A private script can defer a Yes/No decision until after it has checked server state with `/scriptconfirm yes-command|no-command|title|message`. TorreTia shows that generic prompt on the UI thread so waiting for an answer does not block IRC PING/PONG processing; the script still owns all network-specific policy and the commands run after Yes or No."));
    }
    private void BuildMslScriptingVariablesTimersHelp(){
        // This topic mixes Body and HelpExample calls. Each example block is added right after the
        // Body sentence that introduces it, so reordering calls separates an example from its
        // explanation.
        ContentPanel.Children.Add(TopicTitle("mSL Scripting: Variables & Timers"));
        ContentPanel.Children.Add(Sub("Variables"));
        ContentPanel.Children.Add(Body("Variables let a script remember values while it works. Use local variables for temporary values inside the current routine and longer-lived/global storage only when information genuinely needs to be shared between script actions. Initialise values before testing or calculating with them."));
        ContentPanel.Children.Add(Sub("Identifiers and parameters"));
        ContentPanel.Children.Add(Body("Identifiers read current data such as event arguments or other script state. Parameters supplied to aliases/events are positional, so check which parameter contains the nick, channel or text before acting on it."));
        ContentPanel.Children.Add(Sub("What timers do"));
        ContentPanel.Children.Add(Body("Timers run locally through TorreTia's scripting engine. They continue even when no IRC messages are arriving. A timer remembers its original network and conversation context, so switching tabs does not redirect its commands."));
        ContentPanel.Children.Add(Sub("Create a timer"));
        ContentPanel.Children.Add(Body("Run a command once after ten seconds:"));
        // Following the count-then-interval order described below, 1 10 means one run after 10
        // seconds, matching the "once after ten seconds" sentence above it.
        ContentPanel.Children.Add(HelpExample("/timerReminder 1 10 echo -a Reminder complete"));
        ContentPanel.Children.Add(Body("Repeat a housekeeping alias every 30 seconds until stopped (0 means repeat indefinitely):"));
        // Here 0 30 means no repetition limit with a 30-second interval, matching the "(0 means
        // repeat indefinitely)" note in the preceding Body.
        ContentPanel.Children.Add(HelpExample("/timerHousekeeping 0 30 checkexpiry"));
        ContentPanel.Children.Add(Body("To run a timer without a creation confirmation, use the silent /.timer prefix:"));
        // This is the same command and timer name as the previous example with a leading dot, so
        // the two blocks differ only in the silent prefix.
        ContentPanel.Children.Add(HelpExample("/.timerHousekeeping 0 30 checkexpiry"));
        // The unnamed-timer example is embedded in the sentence rather than shown through
        // HelpExample, so it appears as part of the paragraph.
        ContentPanel.Children.Add(Body("Unnamed timers use /timer followed by the repeat count, interval in seconds, and command. For example: /timer 1 60 echo -a One minute passed."));
        ContentPanel.Children.Add(Sub("List and inspect timers"));
        // The "\n" inside the literal puts the list command and the inspect-one command on
        // separate lines of a single example block.
        ContentPanel.Children.Add(HelpExample("/timers\n/timerHousekeeping"));
        ContentPanel.Children.Add(Body("The list includes named timers and a count of unnamed timers, plus the next run, repetitions, execution count and errors. Inspect a named timer to see its remaining countdown."));
        ContentPanel.Children.Add(Sub("Pause, resume, and stop"));
        // Four commands share one block, separated by "\n": pause, resume, cancel by name, and
        // stop all. The paragraph after it explains them in that same order.
        ContentPanel.Children.Add(HelpExample("/timerHousekeeping -p\n/timerHousekeeping -r\n/timerHousekeeping off\n/timer off"));
        ContentPanel.Children.Add(Body("Pause preserves the remaining time. Resume continues from that point. A named timer can be cancelled by name; /timer off stops all timers in the current scripting context. Silent timer commands suppress routine confirmations, not errors."));
        ContentPanel.Children.Add(Sub("Timer identifiers"));
        // The block lists seven identifiers, and the next paragraph describes them in the same
        // order. reps, delay and secs map to the first three phrases, ticks and runs share
        // "execution counts", then errors and last follow.
        ContentPanel.Children.Add(HelpExample("$timer(Housekeeping).reps\n$timer(Housekeeping).delay\n$timer(Housekeeping).secs\n$timer(Housekeeping).ticks\n$timer(Housekeeping).runs\n$timer(Housekeeping).errors\n$timer(Housekeeping).last"));
        ContentPanel.Children.Add(Body("The identifiers report remaining repetitions, configured interval, time to next execution, execution counts, caught errors and last execution time (UTC). Use these values when debugging scheduled scripts."));
        ContentPanel.Children.Add(Sub("Start a timer when a script loads"));
        // The string holds a three-line START event block. The "\n" breaks and the two-space
        // indent inside the literal form the example's layout.
        ContentPanel.Children.Add(HelpExample("on *:START:{\n  /.timerHousekeeping 0 30 checkexpiry\n}"));
        // The closing paragraph mentions enabling scripting, the timer cancellation done by Reload
        // All, and flood risk from short intervals. These are three separate points placed under
        // one heading.
        ContentPanel.Children.Add(Body("Enable scripting in Protections / Add-ons. Reload All cancels previously created script timers before loading the new set. Avoid unnecessarily short intervals for commands that send IRC traffic; servers may treat repeated messages as flooding."));
    }
    private void BuildMslScriptingHashTablesScriptDataHelp(){
        // The sections cover what hash tables hold, choosing keys that survive nickname changes,
        // and the fact that in-memory data may not survive a restart.
        ContentPanel.Children.Add(TopicTitle("mSL Scripting: Hash Tables & Script Data"));
        ContentPanel.Children.Add(Sub("Hash tables"));
        ContentPanel.Children.Add(Body("Hash tables store values by named keys and are useful for counters, per-user state, lookup lists and other data that is awkward to keep in many individual variables. Common operations create a table, add/update an item, read/find data, delete an item and free the table."));
        ContentPanel.Children.Add(Sub("Choose stable keys"));
        ContentPanel.Children.Add(Body("For IRC users, a nickname is not always a stable identity because people can rename themselves. If a script needs long-lived per-user state, use the most appropriate identity information available for that script's purpose and handle missing data safely."));
        ContentPanel.Children.Add(Sub("Persistence"));
        ContentPanel.Children.Add(Body("Do not assume temporary in-memory script data survives a restart. If the script needs persistent data, use the persistence facilities supported by TorreTia scripting and document what the script stores so it can be cleaned up later."));
    }
}
