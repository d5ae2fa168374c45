/*
 * Fills the help window's ContentPanel with fixed help text, using one private method per topic.
 * Each method adds a TopicTitle element first, then Sub headings and Body paragraphs built by the
 * shared helpers, and sometimes an untitled Body straight after the title. The methods read no
 * settings or state, so each one always produces the same elements in the same order. None of them
 * removes existing children, so if only the chosen topic should show, the panel must be cleared
 * before one of these methods is called. The order of the Add calls is the order of the panel's
 * children.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace TorreTia.App.Views;
public partial class HelpWindow : Window
{
    /// <summary>
    /// Builds the directory topic: a title and an intro paragraph, then six category headings, each
    /// followed by exactly one Body that holds every entry for that category.
    /// </summary>
    private void BuildWindowDirectoryHelp()
    {
        // The title is added first so the topic heading is the first child this method appends.
        ContentPanel.Children.Add(TopicTitle("Window & Feature Directory"));
        // This intro only points users to Help search. No topic is linked from here, so the
        // directory and the dedicated topics can drift apart unless both are edited together.
        ContentPanel.Children.Add(Body("This is a quick index of the larger TorreTia windows and what they are for. Search Help for the feature name to find more detail where a dedicated topic exists."));
        // Each category is a Sub/Body pair. A new category needs both calls, in that order, so the
        // heading sits above its list.
        ContentPanel.Children.Add(Sub("Networks and channels"));
        // Entries are joined with \n inside one string literal, in the form "name — purpose". To
        // add a window, insert another \n-separated line here rather than another Add call, or the
        // layout of that category will change.
        ContentPanel.Children.Add(Body("Network Settings — connection, identity, authentication, ZNC, Auto-Join, Services, Gateway and OPER settings.\nServer List — manage alternate server addresses.\nNetwork Overview / Global Network Dashboard — overview of saved/connected networks.\nChannel Info — current channel information.\nChannel Settings — topic, ban-style lists, profile, translation and modes.\nChannel List — browse the server's channel list.\nChannel Mini Dashboard — quick actions/status for one channel."));
        ContentPanel.Children.Add(Sub("People and identity"));
        // Same one-string-per-category layout as the networks list. The names are plain text and
        // are not checked against the real window titles.
        ContentPanel.Children.Add(Body("User Card / WHOIS Card — current identity and locally known context.\nAlias Manager / Alias Details — review nickname links.\nPeople & Notes / Contacts — locally saved people information.\nUser Lists — Ignore, Nick Watch, Trusted User and permanent-ban rules.\nUser History / Activity Timeline — retained local history."));
        ContentPanel.Children.Add(Sub("Moderation and protection"));
        // The scan entries tell users to review results before acting. This wording matches the
        // cautions given in the protection topic.
        ContentPanel.Children.Add(Body("Protections / Add-ons — optional built-in features and master protection controls.\nChannel Protection — clone/flood/censor/takeover/text and related rules.\nProtection Evidence / Activity Details — review why a protection matched.\nModeration History / Moderation People — review retained moderation context.\nBad Channel Scan / Join Message Scan — explicit scans; review results before acting.\nIRC Operator Tools — operator-oriented actions for authorised users."));
        ContentPanel.Children.Add(Sub("Messages and history"));
        // Six entries, one per \n. Each name must match the window caption users see, because it
        // is the term they will search Help for.
        ContentPanel.Children.Add(Body("Message Search / Search Context — find retained messages and inspect surrounding conversation.\nConversation Bookmarks — saved conversation points.\nMentions Inbox — recent mentions.\nAway Event Digest — channel activity retained while you were away.\nLog Viewer — read local chat logs.\nLink Library / Ignored Links — saved and excluded links."));
        ContentPanel.Children.Add(Sub("Tools and customisation"));
        // This is the longest list, with ten \n-separated entries. It is kept as a single Body, so
        // it renders as one paragraph element.
        ContentPanel.Children.Add(Body("Dashboard — general shortcuts/status.\nWorkspace Manager — save/open groups of conversations.\nCommand Palette — search actions.\nQuick Snippets — reusable text/commands.\nScheduled Commands — commands run on a schedule.\nBirthday Manager — saved birthdays.\nTheme Builder — custom themes.\nSymbols & Alt Codes — special-character picker.\nAdd-on Browser — available add-ons.\nScript Manager / Script Editor / Script Users — scripting tools."));
        ContentPanel.Children.Add(Sub("Privacy, diagnostics and support"));
        // Last category in the directory. Nothing is added after it, so this Body is the final
        // child of the topic.
        ContentPanel.Children.Add(Body("Privacy Dashboard — privacy-related feature summary.\nLocal Data & Retention — storage, cleanup and retention periods.\nConnection Health / Connection Diagnostics — network troubleshooting.\nRaw IRC Viewer — live IRC protocol traffic.\nUI Responsiveness — recorded interface delays.\nFeedback Report — send/report a problem.\nAbout — version, updates, website and account links."));
    }
    /// <summary>
    /// Builds the People &amp; Notes / Alias Tracker topic: four headings and five Body paragraphs,
    /// because Alias Tracker gets two paragraphs under one heading.
    /// </summary>
    private void BuildPeopleNotesAliasHelp()
    {
        ContentPanel.Children.Add(TopicTitle("People & Notes, Alias Tracker & Identity"));
        ContentPanel.Children.Add(Sub("People & Notes"));
        // Button captions such as Add Person and Edit User Details are quoted inside the text. If
        // the window is renamed, only this string changes here.
        ContentPanel.Children.Add(Body("Open People & Notes to keep private information about people you know on IRC. Search by nickname, network or note text. Use Add Person for somebody who is offline, or select an existing person and choose Edit User Details to save a private note, local time, birthday or other locally useful details."));
        ContentPanel.Children.Add(Sub("User Details"));
        // The text describes Set Time as saving a difference between clocks rather than a fixed
        // time. Clear time and Clear birthday are described as removing a single field only.
        ContentPanel.Children.Add(Body("User Details lets you edit the selected person's private note, local-time information and birthday. Set Time saves the difference between your time and theirs so TorreTia can show their current local time later. Clear time or Clear birthday removes only that saved field. Remove Person deletes the locally saved person record."));
        ContentPanel.Children.Add(Sub("Alias Tracker"));
        // Lists the four Alias Tracker actions in one paragraph. Undo is described as covering
        // only the last change made in that window.
        ContentPanel.Children.Add(Body("Alias Tracker records nickname relationships TorreTia has actually observed or that you add manually. Search by host or known nickname. Add Entry creates a new identity record; Add Alias adds another nickname to the selected identity; Merge into combines two records when you know they belong together; Undo reverses the last Alias Tracker change made in that window."));
        // A second Body with no new Sub, so it reads as a continuation under the Alias Tracker
        // heading. It holds the caveat that alias links are not proof of identity.
        ContentPanel.Children.Add(Body("Clear IRCCloud removes only IRCCloud-derived alias records. Clear All removes Alias Tracker records. Alias history is informational and should not be treated as proof that two people are the same user; shared hosts, bouncers and gateways can be used by many people."));
        ContentPanel.Children.Add(Sub("WHOIS and User Card"));
        // Quotes the menu path File → Options → Chat Display. The arrow is a non-ASCII character,
        // so the source file's encoding must keep it intact.
        ContentPanel.Children.Add(Body("WHOIS Card shows the current network information the IRC server returns. User Card combines current identity information with locally saved notes/history. By default a manual /whois result appears where you requested it; File → Options → Chat Display can instead send manual WHOIS results to a dedicated WHOIS window. Use Refresh when you want fresh WHOIS data, and review moderation/alias information before acting on it."));
    }
    /// <summary>
    /// Builds the Smart Highlight Rules topic: a title and an intro Body, then four Sub/Body pairs
    /// covering matching, actions, testing and rule management.
    /// </summary>
    private void BuildSmartHighlightsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Smart Highlight Rules"));
        // Quotes the full menu path to the rules window. It also names the Smart Highlight Rule
        // Editor so users can tell the list window apart from the per-rule editor.
        ContentPanel.Children.Add(Body("Smart Highlight Rules are for notifications that need more control than ordinary Highlight Words. Open Tools → Messages & History → Smart Highlight Rules, then Add a rule or select one and Edit it. The window used to change an individual rule is the Smart Highlight Rule Editor."));
        ContentPanel.Children.Add(Sub("Choose what must match"));
        // States the matching rules users rely on: blank fields do not restrict the match, * and ?
        // are wildcards where the editor allows them, and regex and own-nick checks are optional.
        ContentPanel.Children.Add(Body("A rule can be limited by network, channel/query, nickname, hostmask, NickServ account and message text. Blank fields mean that part is not required. Where the editor says wildcards are supported, * and ? can be used. Message text can optionally be treated as a regular expression, and you can require the message to mention your current nickname."));
        ContentPanel.Children.Add(Sub("Choose what happens"));
        // Cooldown is described as applying to the repeating actions only (sound, toast, TTS and
        // taskbar), not to the highlight colour.
        ContentPanel.Children.Add(Body("A matching rule can highlight the message, mark the conversation unread, play a sound, show a desktop notification, use text-to-speech or flash the taskbar. Choose a highlight colour when you want the matching line to stand out. Action cooldown limits how often sound/toast/TTS/taskbar actions repeat for the same rule."));
        ContentPanel.Children.Add(Sub("Test before saving"));
        // Makes clear that testing has no side effects: nothing is sent to IRC and the rule is not
        // saved.
        ContentPanel.Children.Add(Body("Use the Test this rule section in the Smart Highlight Rule Editor. Enter sample network, channel, nick, host/account, your nick and message, then choose Test rule. Testing does not send anything to IRC and does not save the rule. It tells you whether the sample matches."));
        ContentPanel.Children.Add(Sub("Manage rules"));
        // Distinguishes Save Rule, which returns the rule to the list, from Cancel, which leaves
        // the saved rule unchanged.
        ContentPanel.Children.Add(Body("Enable / Disable keeps a rule without deleting it. Duplicate is useful when creating a similar rule. Delete removes the selected rule. Save Rule returns the edited rule to the rules list; Cancel leaves the saved rule unchanged."));
    }
    /// <summary>
    /// Builds the AI tools topic: five Sub headings and six Body paragraphs, with an extra advisory
    /// paragraph under the first heading.
    /// </summary>
    private void BuildAiToolsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("AI Review & AI Script Assist"));
        ContentPanel.Children.Add(Sub("Local AI Moderation Review"));
        // Names the controls in order of use: time range, optional nickname, Review Locally, then
        // Copy Review or Evidence Log.
        ContentPanel.Children.Add(Body("Open AI Review from Channel Protection when you want an AI-assisted summary of recent channel/protection activity. Choose the time range, optionally enter a nickname to focus on, then choose Review Locally. Copy Review copies the result; Evidence Log opens the protection evidence used for manual review."));
        // An untitled follow-up Body under the same heading. It states that the review is advisory
        // and not an automatic decision.
        ContentPanel.Children.Add(Body("AI moderation review is advisory. It does not replace the evidence and should not be treated as an automatic decision about a user."));
        ContentPanel.Children.Add(Sub("Local AI setup"));
        // Lists the features that depend on the local AI service, so users know where to check
        // when any of them stops working.
        ContentPanel.Children.Add(Body("Local AI features require the configured local AI service/model to be available. If Review Locally, AI summaries or local translation are unavailable, check the AI status shown by TorreTia and confirm the local AI service is running."));
        ContentPanel.Children.Add(Sub("AI Script Assist / AI Script Generator"));
        // Describes generating, reviewing and then moving a script into Script Editor, with
        // Validate as the step before loading.
        ContentPanel.Children.Add(Body("Open Script Editor and choose AI Assist. In AI Script Assist, describe what you want the script to do in plain language, then choose Generate script. Review the Generated script and choose Use This Script only when you want to place it into Script Editor. You can then edit it and use Validate before loading it."));
        ContentPanel.Children.Add(Sub("Anthropic API key"));
        // Tells users to keep the API key private. The show/hide control is described as something
        // to use only when needed.
        ContentPanel.Children.Add(Body("AI Script Assist uses an Anthropic API key when configured. Enter the key, choose Save API key, and use the show/hide control only when you need to check what was entered. Change API key lets you replace it later. Treat API keys as private credentials and do not paste them into IRC, screenshots or bug reports."));
        ContentPanel.Children.Add(Sub("If generation fails"));
        // Falls back to manual editing and repeats that validation and review come before enabling
        // generated code.
        ContentPanel.Children.Add(Body("If AI Script Assist reports that it could not generate a script, check the API key and Internet access, then try a shorter, clearer description. You can still write or edit the script manually in Script Editor. Generated code should always be validated and reviewed before you enable it."));
    }
    /// <summary>
    /// Builds the protection editors topic as seven Sub/Body pairs, ending with the simulation
    /// advice.
    /// </summary>
    private void BuildProtectionRuleEditorsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Protection Actions, Word Lists & Combination Rules"));
        ContentPanel.Children.Add(Sub("Protection Actions"));
        // States that the action order matters for repeat violations, which is why Move up and
        // Move down are described.
        ContentPanel.Children.Add(Body("Channel Protection rules can have one or more actions. Open Actions for a rule to see the ordered action list. Add creates another action, Edit changes the selected action, Delete action removes it, and Move up / Move down changes the order used for repeat violations. Use global default actions returns that rule to the global action chain."));
        ContentPanel.Children.Add(Sub("Protection Action Edit"));
        // Durations and follow-up actions are named so users check them before saving. Oper-only
        // actions are described as shown only on an opered connection.
        ContentPanel.Children.Add(Body("The Protection Action editor is where you choose the action type and its details. Depending on the action, this can include a message/reason, temporary-ban duration, repeat count, a follow-up action or a custom command. Save only after checking that the action and durations are what you intend. IRC-operator-only actions are offered only when the active connection is currently opered and able to use them."));
        ContentPanel.Children.Add(Sub("Action Library / Action Library Picker"));
        // Explains that adding from the library places an independent copy in the rule, so
        // deleting the library entry does not change existing rules.
        ContentPanel.Children.Add(Body("From library opens the Action Library Picker. It contains protection actions previously saved for reuse. Select one and choose Add selected to place an independent copy into the current rule. Delete library action removes only the reusable library copy; rules that already contain their own copy are not changed."));
        ContentPanel.Children.Add(Sub("Word lists"));
        // Covers both ways to add a word (Enter or Add word) and the difference between Save list
        // and Cancel.
        ContentPanel.Children.Add(Body("Word List windows are used by protections that scan for words or patterns. Type an entry and press Enter or choose Add word. Select entries and choose Remove selected words to delete them. Save list keeps your changes; Cancel closes without keeping them."));
        ContentPanel.Children.Add(Sub("Word Combo Flag Editor"));
        // Describes the trigger as a count of distinct configured words within a time window. The
        // separator and substitution options are described as optional.
        ContentPanel.Children.Add(Body("A Word Combination rule triggers only when enough distinct configured words are seen within its time window. Set the distinct-word threshold and time window, open Words to maintain the list, open Actions to choose what should happen, then Save rule. Optional matching choices can ignore punctuation/symbol separators and fold common character substitutions used to evade filters."));
        ContentPanel.Children.Add(Sub("Channel Combo Flag Editor"));
        // Recommends keeping new combination rules in Simulation, which ties into the closing
        // Simulation section below.
        ContentPanel.Children.Add(Body("A Channel Combination rule looks for a configured combination across channel activity. Give the rule a clear label, set the number of distinct configured items required, edit the list and choose its Actions. Keep a new combination rule in Simulation until you have seen that it matches the intended behaviour."));
        ContentPanel.Children.Add(Sub("Simulation first"));
        // Final pair of the topic. It names Protection Evidence as the place to check before
        // switching a rule to Enforce.
        ContentPanel.Children.Add(Body("Simulation mode records what a rule would have done without carrying out the moderation action. Use it for new or substantially changed rules, then inspect Protection Evidence before switching to Enforce."));
    }
    /// <summary>
    /// Builds the channel and network information topic as five Sub/Body pairs, one per window.
    /// </summary>
    private void BuildChannelNetworkInfoHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Channel & Network Information Windows"));
        ContentPanel.Children.Add(Sub("Channel Info"));
        // Points users to Channel Settings and Activity Timeline for edits and history, so Channel
        // Info is presented as read-only.
        ContentPanel.Children.Add(Body("Channel Info shows the current topic, your status in the channel, connection information and recent activity. Use Channel Settings for editable channel settings or Activity Timeline for the structured local activity history."));
        ContentPanel.Children.Add(Sub("Channel Mini Dashboard"));
        // Lists the four windows the dashboard's buttons open.
        ContentPanel.Children.Add(Body("The Channel Mini Dashboard is a quick view of users, modes, latency, security/status profile, unread activity elsewhere and the topic. Its buttons open Channel Info, Channel Protection, Evidence and Timeline without searching through menus."));
        ContentPanel.Children.Add(Sub("Channel List"));
        // Separates Server search (what is requested from the server) from Filter loaded (results
        // already downloaded). Refresh list is described as repeating the current server search.
        ContentPanel.Children.Add(Body("Channel List asks the IRC server for its visible channel directory. Server search changes what is requested from the server. Filter loaded only filters results already downloaded. Refresh list repeats the current server search."));
        ContentPanel.Children.Add(Sub("Network Overview / Global Network Dashboard"));
        // Covers two window names under one heading, joined by a slash, the same way the directory
        // lists them.
        ContentPanel.Children.Add(Body("These windows summarise saved and connected IRC networks. Use them to see connection state and quickly reach network actions without opening each network separately."));
        ContentPanel.Children.Add(Sub("Server List"));
        // Shortest section. It only names the Use This Network action.
        ContentPanel.Children.Add(Body("Server List is used when choosing among saved server/network entries. Select the network you want and choose Use This Network."));
    }
    /// <summary>
    /// Builds the DCC topic: an untitled command paragraph, then five Sub headings, the last of
    /// which carries three Body paragraphs about connection problems.
    /// </summary>
    private void BuildDccOffersTransfersHelp()
    {
        ContentPanel.Children.Add(TopicTitle("DCC Offers, Transfers & Direct Chat"));
        // The commands are plain text inside a normal string, so <nick> appears literally. The
        // paragraph describes them as local commands, not IRC server commands.
        ContentPanel.Children.Add(Body("Local DCC commands: /dcc send <nick> opens the file picker and outgoing transfer setup; /dcc chat <nick> opens direct-chat connection setup; /dcc security opens the DCC Security Centre. Type /dcc or /dcc help to see available commands. These are TorreTia commands, not IRC server commands."));
        ContentPanel.Children.Add(Sub("Incoming file offer"));
        // Says offer details are shown before anything is accepted, and that Decline starts no
        // transfer.
        ContentPanel.Children.Add(Body("When somebody offers a DCC file, TorreTia shows the sender and file details before anything is accepted. Accept only an expected file from a sender you trust. Decline closes the offer without starting the transfer."));
        ContentPanel.Children.Add(Sub("DCC Chat Offer"));
        // Notes that declining a DCC chat does not stop normal private messages.
        ContentPanel.Children.Add(Body("A DCC Chat Offer is a request to open a direct chat connection with another IRC user. Check the nickname before accepting. Accept starts the direct-chat connection; Decline refuses it. You do not need to accept a DCC Chat request to keep talking to the person through normal IRC private messages."));
        ContentPanel.Children.Add(Sub("File transfers"));
        // Covers the order of a transfer: accept, choose a location, watch progress, optionally
        // cancel, then Open folder.
        ContentPanel.Children.Add(Body("After you accept a file and choose where to save it, DCC Transfer shows progress. You can cancel a transfer while it is running. When complete, Open folder takes you to the saved file. Scan downloaded files with your normal security software before opening them."));
        ContentPanel.Children.Add(Sub("DCC Chat"));
        // Describes the DCC Chat window as separate from the query window, with closing it ending
        // the direct chat.
        ContentPanel.Children.Add(Body("After a DCC Chat connection succeeds, the DCC Chat window is used for that direct conversation. It is separate from the normal IRC query window. Close the DCC Chat window when you want to end the direct chat."));
        ContentPanel.Children.Add(Sub("Connection problems"));
        // The Check connection setup advice is described as local only, unable to confirm public
        // reachability.
        ContentPanel.Children.Add(Body("DCC relies on direct connectivity and can fail because of NAT, routers, firewalls, VPNs or blocked ports. A failed DCC transfer/chat does not normally mean the IRC connection itself is broken. Use the Check connection setup button in DCC Send for local address and port advice. It cannot verify public reachability."));
        // The 30-second connection timeout and the two-minute stall timer are literal text here.
        // Nothing in this method reads them from the transfer code, so the text needs a manual
        // edit if either value changes.
        ContentPanel.Children.Add(Body("Incoming DCC file connections time out after 30 seconds if the sender cannot be reached (or, for passive DCC, does not connect). This connection timeout is separate from the two-minute stalled-transfer timer. A timeout does not mean your IRC connection is broken; check the peer address, firewall and forwarded port, then request a fresh offer."));
        // Separates a user cancel, described as giving no failure warning, from a timeout, which
        // is still reported.
        ContentPanel.Children.Add(Body("Cancelling a DCC transfer, including while it is still waiting for a TCP connection, is a normal action and should not produce a transfer-failed warning. If a transfer times out without being cancelled, TorreTia still reports the connection problem."));
    }
    /// <summary>
    /// Builds the Quote &amp; Reply topic: an intro Body, then three Sub/Body pairs.
    /// </summary>
    private void BuildQuoteReplySettingsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Quote & Reply Settings"));
        ContentPanel.Children.Add(Body("Quote/Reply settings control how TorreTia inserts a quoted message into your message box when you reply or quote from the message context menu."));
        ContentPanel.Children.Add(Sub("Choose a format"));
        // {nick} and {text} sit in a regular string literal, so the braces show as written. Adding
        // a $ prefix would turn them into interpolation holes and break the text.
        ContentPanel.Children.Add(Body("Pick one of the built-in quote formats or use the custom template. In a custom template, {nick} represents the sender nickname and {text} represents the original message. The Preview shows what the current format will look like."));
        ContentPanel.Children.Add(Sub("Existing drafts"));
        // The option name is quoted in full so users can find the matching checkbox.
        ContentPanel.Children.Add(Body("Enable Preserve an existing draft and append the quote after it when you do not want a reply action to replace text you have already typed in that conversation."));
        ContentPanel.Children.Add(Sub("Threads"));
        // Makes clear that quote formatting only changes the inserted text and creates no protocol
        // thread.
        ContentPanel.Children.Add(Body("Thread tools are separate local organisation features. Quote/Reply formatting changes only what is inserted into your message box; it does not create an IRC protocol thread by itself."));
    }
    /// <summary>
    /// Builds the theme and colour topic as four Sub/Body pairs.
    /// </summary>
    private void BuildThemeColourToolsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Theme Builder, Colours & Display Tools"));
        ContentPanel.Children.Add(Sub("Theme Builder"));
        // Lists the theme colour roles in the order the text presents them: background, panels,
        // message text, accent and muted text.
        ContentPanel.Children.Add(Body("Open Theme Builder when you want a custom TorreTia theme. Choose a built-in theme as the starting point, give the custom theme a name, then choose colours for the background, panels, message text, accent and muted text. Save the theme when the preview is readable."));
        ContentPanel.Children.Add(Sub("Colour Palette"));
        // Gives both accepted hex layouts, #RRGGBB and #AARRGGBB, where the second adds an alpha
        // pair in front.
        ContentPanel.Children.Add(Body("Colour Palette appears when a setting needs a colour. Pick from the palette or type a #RRGGBB / #AARRGGBB value, then choose Use colour. Cancel leaves the previous colour unchanged."));
        ContentPanel.Children.Add(Sub("IRC colour picker"));
        // Contrasts Ctrl+K outgoing IRC colours with the interface theme, because both involve
        // picking colours.
        ContentPanel.Children.Add(Body("Ctrl+K in the message box opens the IRC colour picker for outgoing formatted text. This is different from Theme Builder: it affects the IRC text you send, not the TorreTia interface theme."));
        ContentPanel.Children.Add(Sub("Symbols & Alt Codes"));
        // Contains the Ω character in a string literal, which again depends on the file's encoding
        // being preserved.
        ContentPanel.Children.Add(Body("Use the Ω button to open Symbols & Alt Codes. Search by character, Alt code, category or Unicode name, then choose a symbol to insert it at the cursor."));
    }
    /// <summary>
    /// Builds the add-on repository topic as three Sub/Body pairs.
    /// </summary>
    private void BuildAddonRepositoryHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Add-on Repository"));
        ContentPanel.Children.Add(Sub("Trusted Add-on Repository"));
        // Names the catalogue columns and the two filters, the search box and Installed only.
        ContentPanel.Children.Add(Body("The Add-on Browser shows catalogue entries with name, description, author/version, install status and security information. Refresh catalogue reloads the available list. Use the search box or Installed only to narrow it."));
        ContentPanel.Children.Add(Sub("Install, update and remove"));
        // Advises leaving unverified or incompatible add-ons disabled rather than bypassing the
        // warning.
        ContentPanel.Children.Add(Body("Use Install/Update for an add-on you trust. Uninstall removes the selected installed add-on. If TorreTia reports that an add-on cannot be verified or is incompatible, leave it disabled rather than bypassing the warning."));
        ContentPanel.Children.Add(Sub("Built-in Add-ons"));
        // Lists the built-in features configured from Protections / Add-ons. If a built-in is
        // added or removed, this list has to be updated by hand.
        ContentPanel.Children.Add(Body("Built-in features such as Spellchecker, Channel Protection, Alias Tracker, Screenshot Upload, Voice to Text, Media Previews, Translation, Auto-WHOIS, Now Playing and Scripting are configured from Protections / Add-ons even though they do not need a separate repository install."));
    }
    /// <summary>
    /// Builds the local data and privacy topic as five Sub/Body pairs.
    /// </summary>
    private void BuildLocalDataLogsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Local Data, Logs & Privacy Controls"));
        ContentPanel.Children.Add(Sub("Local Data & Retention"));
        // Describes Clear routine history as leaving notes, bookmarks, workspaces and settings in
        // place, which is the difference from the other clear actions.
        ContentPanel.Children.Add(Body("Use Local Data & Retention to see supported locally stored data, choose retention periods and clear selected history. Save & prune now applies the current retention settings. Clear routine history removes automatically collected history without deliberately removing your notes, bookmarks, workspaces or normal settings."));
        ContentPanel.Children.Add(Sub("Log Viewer"));
        // Refers to Options → Logging and to per-channel settings for turning logging off.
        ContentPanel.Children.Add(Body("Log Viewer reads chat/event logs TorreTia has saved locally. Logging is controlled under Options → Logging and can be disabled per channel through Channel Settings/Profile where supported."));
        ContentPanel.Children.Add(Sub("Encrypted logging"));
        // Says encryption applies to new entries only and is bound to the Windows account, so
        // moved logs may not be readable.
        ContentPanel.Children.Add(Body("When encrypted logging is enabled, new log entries are protected for the current Windows account. Existing plaintext entries are not automatically rewritten. Moving encrypted logs to another Windows account or PC may make them unreadable."));
        ContentPanel.Children.Add(Sub("Privacy Dashboard"));
        // Presents the Privacy Dashboard as the place to review before enabling features that
        // contact outside services.
        ContentPanel.Children.Add(Body("Privacy Dashboard summarises features that store local information or may contact outside services. Review it when deciding whether to enable uploads, previews, AI or other optional features."));
        ContentPanel.Children.Add(Sub("Open data/log folders"));
        // Warns that editing files by hand while the app runs can be overwritten.
        ContentPanel.Children.Add(Body("Several diagnostic/privacy windows provide Open data folder or Open log folder. These open the local TorreTia folders in File Explorer; changing files manually while TorreTia is running can cause your manual changes to be overwritten."));
    }
    /// <summary>
    /// Builds the network-specific tools topic: an untitled intro Body, then three Sub/Body pairs.
    /// </summary>
    private void BuildNetworkSpecificToolsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Network-specific & DALnet Tools"));
        // Describes the expected behaviour for unsupported commands as showing the server's own
        // reply.
        ContentPanel.Children.Add(Body("Some TorreTia windows or commands only appear or become useful on networks that support them. If a network does not support a command, TorreTia should show the server's normal unsupported-command response instead of pretending the action succeeded."));
        ContentPanel.Children.Add(Sub("DALnet Channel Ops"));
        // Makes clear that results depend on Services access and channel permissions, not on this
        // window.
        ContentPanel.Children.Add(Body("The DALnet Channel Ops window provides shortcuts for supported DALnet/Services channel-management actions. Use it only with channels where your account has the required Services access. The exact result is still controlled by DALnet Services and your channel permissions."));
        ContentPanel.Children.Add(Sub("Server map and topology"));
        // Lists which server commands are common and which may be limited by the network or by
        // operator privileges.
        ContentPanel.Children.Add(Body("/links works on normal IRC networks that provide LINKS. /map is commonly available on UnrealIRCd networks but is not universal. /trace, /info, /stats and similar server commands can also be limited by the network or your IRC operator privileges."));
        ContentPanel.Children.Add(Sub("Services differences"));
        // Defers to each network's own Services help for exact syntax.
        ContentPanel.Children.Add(Body("NickServ/ChanServ command syntax and available features differ between Services packages. TorreTia's Services shortcuts send the relevant IRC/Services command, but the network's own Services help remains authoritative for network-specific syntax."));
    }
    /// <summary>
    /// Builds the About and startup screens topic as three Sub/Body pairs, the last section in this
    /// group of help methods.
    /// </summary>
    private void BuildAboutRegistrationHelp()
    {
        ContentPanel.Children.Add(TopicTitle("About, Registration & Welcome Screen"));
        ContentPanel.Children.Add(Sub("About TorreTia"));
        // Names Copy version and Check for updates as the two About actions.
        ContentPanel.Children.Add(Body("About TorreTia shows the installed version, website/donation links and update controls. Copy version copies the version information for a bug report. Check for updates asks TorreTia to check for a newer release now."));
        ContentPanel.Children.Add(Sub("Registration"));
        // Covers both builds that need a registration code and open-beta builds that need no
        // tester key.
        ContentPanel.Children.Add(Body("If your TorreTia build uses a registration code, enter or update it in About TorreTia. Open-beta builds that do not require individual beta keys can be used without entering a tester key."));
        ContentPanel.Children.Add(Sub("Welcome / splash screen"));
        // Explains how to hide the splash screen and how to show it again from About TorreTia.
        ContentPanel.Children.Add(Body("The welcome screen shows the TorreTia version and project links at startup when enabled. Tick Don't show this again to stop showing it automatically. About TorreTia → Show splash screen displays it again later."));
    }
}
