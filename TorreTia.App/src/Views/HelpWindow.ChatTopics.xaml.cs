/*
 * Fills the help window's content area with the chat-related help topics: channels and messages,
 * people and user cards, image uploads, media previews, notifications, away handling, translation
 * and AI, workspaces, and search and history. Each Build method appends one topic to
 * ContentPanel.Children. It starts with a TopicTitle heading and then follows each Sub heading
 * with one or more Body paragraphs. ContentPanel is the only state these methods touch, and they
 * only add to it. The order of calls inside a method is therefore the order readers see, and
 * calling two methods in a row stacks both topics in the same panel. All wording is literal
 * English text passed straight to the helpers, with no lookups or formatting arguments.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class HelpWindow : Window
    {
        /// <summary>
        /// Builds the Channels &amp; Messages topic under seven Sub headings, in the order the
        /// calls are written. Nothing here reads settings or network state, so every feature, limit
        /// and menu path it mentions is fixed text. When the matching behaviour or menu wording
        /// changes, the string has to be edited by hand. The method never clears ContentPanel, so
        /// it only shows this topic alone if the panel is already empty when it runs.
        /// </summary>
        private void BuildChannelsMessages()
        {
            // The title goes first because everything after it is appended below it. Moving this
            // line would put the heading under the paragraphs it introduces.
            ContentPanel.Children.Add(TopicTitle("Channels & Messages"));

            ContentPanel.Children.Add(Sub("Channel tools"));
            // One long Body call covers general channel tools, Remembered Bans and Tempban
            // together, so they render as a single paragraph. To give Remembered Bans its own
            // heading, split this string and insert a Sub call between the parts.
            ContentPanel.Children.Add(Body("Open a channel's tools for topic, modes, bans, Channel Protection, activity, scans and other room-specific controls. The available actions depend on the network and your channel privileges. Remembered Bans lists bans TorreTia observed while you were in the channel. Use its filter to search by mask or setter, Refresh to reload the current observations, and Copy filtered bans to copy the visible matches. These records are not the server's full ban list and disappear on part/disconnect. Tempban adds a temporary ban and removes it after the selected duration; if that ban already existed before Tempban was used, TorreTia leaves the existing ban in place."));
            // A separate Body call under the same heading, so the ban-mask options appear as their
            // own paragraph directly after the channel tools text.
            ContentPanel.Children.Add(Body("For Ban, Kick + Ban and Tempban, By user+host is available when TorreTia knows both the ident and host. By domain targets the user's host domain; IP addresses remain exact. Review the mask shown before applying a broad ban."));
            // The auto-rejoin figures are literal text: a 7-second default and a range of 1 to 60
            // seconds. They are not read from the Options page, so they stay as written even if
            // those limits change.
            ContentPanel.Children.Add(Body("If you are kicked, TorreTia keeps the channel tab and kick reason visible but hides the People list because its roster is no longer current. A Rejoin banner appears, and Hop changes to Rejoin until you are back. TorreTia also stops sending channel typing indicators until you have rejoined. Automatic rejoin is under Options → Protections; the default delay is 7 seconds and can be set from 1 to 60 seconds. Clicking Rejoin yourself tries immediately."));

            // Each Sub call starts a new section. A section's paragraphs are simply the Body calls
            // that follow it, up to the next Sub.
            ContentPanel.Children.Add(Sub("Channel List"));
            ContentPanel.Children.Add(Body("Channel List shows channels reported by the IRC server. Use Server search to request matching channels, Filter loaded to narrow the results already shown, double-click a channel to join it, or right-click it to add or remove it from Auto-Join."));


            // The per-channel profile section has two Body paragraphs. The second, about Now
            // Playing links and the browser companion, renders under this heading because no Sub
            // call comes before it.
            ContentPanel.Children.Add(Sub("Per-channel profile"));
            ContentPanel.Children.Add(Body("Channel Settings → Profile lets one room use its own notification, logging, translation and Now Playing choices instead of the global Options. Use Save channel profile to keep changes, or Copy to channel... to copy the profile to another joined channel on the same network."));
            // The menu path is written with arrow characters as plain text. It only guides the
            // reader if it matches the labels actually shown in the app.
            ContentPanel.Children.Add(Body("Now Playing can include a clickable listen/search link so other people can open the track. For supported browser players, the optional TorreTia Browser Companion can provide the exact currently-playing YouTube/YouTube Music, Spotify Web, SoundCloud, Twitch or Vimeo page instead of a search link. Set it up under Tools → Add-ons & Protections → Now Playing → Install / Setup for Brave; TorreTia prepares the folder and opens the places you need, then Brave asks you to confirm Load unpacked. Right-click a person → User Lists → Allow Now Playing playback if you want TorreTia to open that person's advertised Now Playing links automatically. This is off by default for everyone."));

            // This paragraph about Channel Settings lists comes after the Now Playing text with no
            // Sub of its own, so it still renders under the Per-channel profile heading.
            ContentPanel.Children.Add(Body("Channel Settings can change the topic and modes and manage ban, exception and invite-exception lists. Use the list buttons to request the current server list, Add to add one mask, Remove selected to remove chosen entries, and Import when you already have a list of masks. If the network reconnects while Channel Settings is open, reopen it before making more live channel changes. Server rejections appear in Status."));


            // The Messages, Replies, Draft safety and Channel activity sections each have one
            // heading and one paragraph, so reordering any pair of lines moves a whole section.
            ContentPanel.Children.Add(Sub("Messages"));
            ContentPanel.Children.Add(Body("Right-click a message to copy it, reply, bookmark it, inspect details or search related messages. Quote / Reply can insert a quote into the message box or copy it in a chosen style without changing your draft. Multi-line pastes are confirmed before they are sent as separate IRC lines."));

            ContentPanel.Children.Add(Sub("Replies and local threads"));
            ContentPanel.Children.Add(Body("Reply tools help quote or organise a conversation. Optional local threads let you group related messages together inside TorreTia."));

            // Draft safety comes after the reply tools and before channel activity, and readers
            // scrolling the panel see it in that position.
            ContentPanel.Children.Add(Sub("Draft safety"));
            ContentPanel.Children.Add(Body("If a message fails to send or you disconnect, TorreTia keeps the unsent text in the message box. Closing a conversation with unsent text asks before discarding it."));

            ContentPanel.Children.Add(Sub("Channel activity"));
            ContentPanel.Children.Add(Body("Activity Timeline records useful locally observed events for a channel. Channel Event Digest can help review a busy room without reading every status line."));
        }

        /// <summary>
        /// Builds the People, Notes &amp; User Card topic. It uses the same pattern of one
        /// TopicTitle, then Sub headings each followed by a single Body paragraph, all appended to
        /// ContentPanel in call order. Nine sections are added, running from People &amp; Notes to
        /// Private information. Private information comes last, so it closes the topic.
        /// </summary>
        private void BuildPeople()
        {
            ContentPanel.Children.Add(TopicTitle("People, Notes & User Card"));

            ContentPanel.Children.Add(Sub("People & Notes"));
            // The string holds typographic quotes (“ ” and ’) as literal characters. They display
            // as written; if the text is rewritten with plain ASCII quotes, the visible
            // punctuation changes but the layout does not.
            ContentPanel.Children.Add(Body("Use People & Notes to save someone even when they are offline. You can keep private notes, other nicknames, birthday, local time and identity details. When the person is currently in one of your channels, TorreTia fills any identity details it already knows from the live channel state. Use WHOIS while that network is connected to refresh or complete ident, host, account and real name. Normal WHOIS lookups also keep identity details current for people you have already saved. A person saved on more than one network can appear as one combined entry with their networks listed together. In User Details, “Also save this person on” is remembered when you save and keeps that person’s saved details available on the selected networks."));


            ContentPanel.Children.Add(Sub("Channel People list"));
            // The option label is quoted in the text as ‘Show ident/host details in the People
            // list’ under Options → Chat Display. Readers search the Options window for that exact
            // wording, so the two labels have to match.
            ContentPanel.Children.Add(Body("The People panel beside a channel shows the users currently in that channel. Use Search and the filters to narrow the list by nick, account, host, notes, aliases, watched users, away users or channel role. Each row shows the nickname and role plus account or ident@host when available. To hide ident/host details, open Options → Chat Display and turn off ‘Show ident/host details in the People list’. WHOIS and User Card still show their normal identity details."));

            ContentPanel.Children.Add(Sub("User Lists: ignores, Nick Watch and trusted users"));
            // The text names five User Lists entries: two ignore lists, Nick Watch, Permanent bans
            // and Trusted users. It also says the right-click menu gives "all five actions".
            // Adding or removing a list means updating both the list of names and that count in
            // this one string.
            ContentPanel.Children.Add(Body("Open User Lists to manage Ignore: Privates, Ignore: Everything, Nick Watch, Permanent bans and Trusted users. You can also right-click a person in chat or the nick list and choose User Lists for quick access to all five actions. Choose a section on the left, then choose a network or All networks where available. Select an existing entry to edit it, use Save to add or update it, New entry to start a separate rule, and Remove to delete the selected entry. Ignore rules may use * and ? patterns; Nick Watch uses an exact nickname. TorreTia asks before unusually broad or merging rules."));


            ContentPanel.Children.Add(Sub("Export visible People"));
            // The warning that the CSV can hold private notes, aliases, birthdays and local-time
            // details sits in the same paragraph as the export instructions, so it shows up
            // wherever Export visible is described here.
            ContentPanel.Children.Add(Body("Export visible... saves the People rows currently shown by your search/network filter as a CSV file. The export can contain private notes, aliases, birthdays and local-time details, so save it somewhere you trust. This is separate from TorreTia's full Backup & Restore feature."));

            ContentPanel.Children.Add(Sub("User Card"));
            // The User Card paragraph covers hover, pinning, IRCCloud pictures, reconnect
            // behaviour and All-networks watches in one Body call. All of it renders as a single
            // block under the User Card heading.
            ContentPanel.Children.Add(Body("Open a user's User Card for WHOIS details, shared channels, aliases, local time, birthday, Nick Watch, private notes, moderation context and recent locally observed activity. Hover a nickname in chat, the People list, a JOIN line, or the JOIN 'is also in' line for a quick card; click the nickname to pin it. IRCCloud profile pictures are shown when TorreTia has a usable IRCCloud identity for that user. Message opens a private chat, Copy Summary copies the overview, and View aliases opens the full alias list. If you reconnect while a User Card is open, reopen it before requesting fresh WHOIS or changing Nick Watch. An All networks Nick Watch is labelled clearly; Manage Watch opens User Lists directly on that global watch entry."));

            ContentPanel.Children.Add(Sub("WHOIS Card"));
            // The numbers 338, 378 and 311 are IRC WHOIS reply numerics quoted inside the text.
            // They are plain characters here and are not parsed or matched against anything.
            ContentPanel.Children.Add(Body("WHOIS Card shows current information about a nickname. Use Refresh WHOIS to request fresh details. Manual WHOIS automatically sends the duplicate-nick form (WHOIS nick nick), which lets the target user's server return idle and signon information when available. You can also type /whois nick nick explicitly; the standard server-target WHOIS form is preserved. Extended WHOIS shows one Real host/IP line when the server supplies IRCop-visible 338/378 data, or shows the WHOIS-visible host clearly labelled as unverified when the server supplies no separate real-host reply. DALnet +H masks hosts while -H exposes the real host; a WHOIS 311 reply alone does not prove the target mode. If approximate location lookup is enabled, TorreTia prefers that IRCop-visible real IP/host (including IPv6), then falls back to the visible host. Location is approximate and may arrive just after the main WHOIS because the online lookup runs separately. If the primary geolocation provider has no result, TorreTia tries a second provider. If you reconnect to IRC, reopen the card before refreshing."));

            ContentPanel.Children.Add(Sub("Aliases"));
            // The aliases paragraph is kept brief, and Alias Manager's tools are named only in
            // this sentence list.
            ContentPanel.Children.Add(Body("Alias tracking remembers nicknames that appear to belong to the same IRC identity. Alias Manager lets you search, review, merge, remove and undo local alias changes. IRCCloud identities use the stable ident where possible so changing cloud hosts do not automatically look like different people."));

            ContentPanel.Children.Add(Sub("Nick Watch and birthdays"));
            // This section mentions Nick Watch, the quick popups and Birthday Manager together,
            // and its last sentence covers local-time sharing across aliases. To give birthdays a
            // separate heading, split this string and add a Sub call.
            ContentPanel.Children.Add(Body("Nick Watch helps you notice when selected nicknames appear. In User Lists → Nick Watch, select a watched nick to open its User Card or start a private message; double-clicking the watched nick opens the User Card. Quick user popups also label All-networks watches and use Manage Watch for them rather than offering a misleading local Unwatch. Birthday Manager keeps saved birthdays together and can post a birthday message to the conversation it was opened from. If that IRC connection reconnects, reopen Birthday Manager from the current conversation before posting. Local-time information can be shared across known aliases of the same person."));

            ContentPanel.Children.Add(Sub("Private information"));
            // Ending the topic on the statement that notes and aliases stay local follows from
            // call order. Any section added after this line would appear below it.
            ContentPanel.Children.Add(Body("Notes, aliases and other People information are local TorreTia data. They are not sent to IRC just because you save them."));
        }

        /// <summary>
        /// Builds the Image Uploads &amp; Screenshots topic with six sections, running from
        /// enabling uploads to troubleshooting failures. Each section is one Sub followed by one
        /// Body appended to ContentPanel. The order walks through setup, capture, shortcuts, the
        /// result, privacy and failure, so inserting a section means picking where in that sequence
        /// it belongs.
        /// </summary>
        private void BuildImageUploads()
        {
            ContentPanel.Children.Add(TopicTitle("Image Uploads & Screenshots"));

            ContentPanel.Children.Add(Sub("Turn uploads on"));
            // The text says uploads start disabled and need the safety agreement accepted first.
            // It is the first section, so readers see it before the camera and shortcut
            // instructions.
            ContentPanel.Children.Add(Body("Image uploads are disabled by default. Open Protections / Add-ons → Screenshot Upload, read and accept the Moss Uploads safety agreement, then enable the addon. Choose the upload service there and whether TorreTia should ask for confirmation before every upload. If you click the camera button while uploads are disabled, TorreTia offers to take you straight to these settings."));

            ContentPanel.Children.Add(Sub("Camera button"));
            // The three camera menu choices are quoted by name. Their wording here has to follow
            // the actual menu text for the instructions to make sense.
            ContentPanel.Children.Add(Body("Click the camera button beside the message box. Choose Screenshot something else to temporarily hide TorreTia while Windows lets you select an area, Screenshot TorreTia itself to keep the app visible, or Upload a Picture from Your Computer to choose an existing image file. TorreTia reads a chosen picture without blocking the main chat window before the upload starts."));

            ContentPanel.Children.Add(Sub("Keyboard shortcuts"));
            // Two separate behaviours are explained together: Ctrl+Shift+S for the screenshot
            // flow, and Ctrl+V deciding between an image upload and a plain-text paste. The note
            // about RTF/XAML formatting belongs to the paste case only.
            ContentPanel.Children.Add(Body("Ctrl+Shift+S starts the screenshot flow that hides TorreTia first. If an image is already copied to the Windows clipboard, Ctrl+V in the message box uploads that image instead of pasting text. Ordinary one-line text pastes are inserted as plain Unicode text rather than importing RTF/XAML formatting from another RichTextBox or application; use TorreTia's formatting controls when you want IRC bold/color/underline."));

            ContentPanel.Children.Add(Sub("What happens after upload"));
            // States that the link goes into the message box and is sent only on Enter. Keep this
            // wording if the upload-to-send flow is described anywhere else in the help.
            ContentPanel.Children.Add(Body("TorreTia uploads the image and puts the resulting public link into your message box. It does not send the link to IRC until you press Enter."));

            ContentPanel.Children.Add(Sub("Privacy"));
            ContentPanel.Children.Add(Body("Uploaded images leave your PC and the resulting link can be opened by anyone who has it. The confirmation window shows which service will receive the image. If privacy matters, review the image carefully before uploading."));

            ContentPanel.Children.Add(Sub("If upload fails"));
            // The failure advice comes last, after privacy, so it is what readers see at the
            // bottom of the topic.
            ContentPanel.Children.Add(Body("Try another configured upload service. Public anonymous upload hosts can sometimes be blocked by security software or can temporarily stop accepting uploads. TorreTia Hosted can be selected when available."));
        }

        /// <summary>
        /// Builds the Media Previews &amp; Link Privacy topic with four sections: previews, opening
        /// links, Link Library and Privacy Dashboard. Each section is one heading and one paragraph
        /// appended in call order.
        /// </summary>
        private void BuildMediaPreviewsAndPrivacy()
        {
            ContentPanel.Children.Add(TopicTitle("Media Previews & Link Privacy"));

            ContentPanel.Children.Add(Sub("Media previews"));
            // The size limits are literal text: 10 MB for hover thumbnails, 25 MB for full inline
            // images and 512 MB for videos. For example, a 30 MB image is over the quoted 25 MB
            // inline limit but under the 512 MB video figure. These numbers are not linked to any
            // setting.
            ContentPanel.Children.Add(Body("TorreTia can preview supported images and media links in chat. Configure this under Protections / Add-ons → Media Previews. Hover thumbnails are limited to 10 MB, full inline images to 25 MB and videos to 512 MB. Close Media Viewer when you no longer want to view the item."));

            ContentPanel.Children.Add(Sub("Opening links"));
            ContentPanel.Children.Add(Body("Opening or previewing remote media can contact another website. Use the preview privacy controls, Tor or proxy options where supported if you do not want normal direct requests."));

            ContentPanel.Children.Add(Sub("Link Library"));
            // Names four right-click ignore scopes (URL, domain, nick, URL in the current channel)
            // and says Clear all keeps the IRC messages and logs. Both claims are fixed text.
            ContentPanel.Children.Add(Body("Link Library keeps useful links TorreTia has observed locally so you can find them later. Select a link to open, copy, bookmark or remove it. Right-click a link to ignore that URL, its domain, links from that nick, or that URL in the current channel. Use Ignored links to review or remove those rules. Clear all empties the Link Library without deleting the original IRC messages or chat logs."));

            ContentPanel.Children.Add(Sub("Privacy Dashboard"));
            ContentPanel.Children.Add(Body("Privacy Dashboard summarises which optional TorreTia features store local information or can contact services outside your PC, including image uploads, media previews and AI features."));
        }

        /// <summary>
        /// Builds the Notifications, Mentions &amp; Highlights topic with six sections, from the
        /// general notification types to IRC notices. Everything is appended to ContentPanel in
        /// call order, one heading and one paragraph per section.
        /// </summary>
        private void BuildNotifications()
        {
            ContentPanel.Children.Add(TopicTitle("Notifications, Mentions & Highlights"));

            ContentPanel.Children.Add(Sub("Notification types"));
            ContentPanel.Children.Add(Body("Options → Notifications controls sounds, taskbar attention, popup/toast notifications and speech. Right-click a channel and open Notifications to enable or disable notifications for that channel, or temporarily snooze them."));

            ContentPanel.Children.Add(Sub("Mentions"));
            ContentPanel.Children.Add(Body("Your nickname and configured Highlight Words can count as mentions. Mention counts appear with @ in the sidebar and recent mentions can be reviewed in Mentions Inbox."));

            ContentPanel.Children.Add(Sub("Smart Highlight Rules"));
            ContentPanel.Children.Add(Body("Smart Highlight Rules let you create more specific highlights for messages. Choose what the rule should match, choose the attention actions you want, and use Test rule to try a sample before saving."));

            ContentPanel.Children.Add(Sub("Temporary snooze"));
            // Snooze visible 1h is described as acting only on the rows that are currently
            // filtered into view. Unmute all is described as clearing every temporary snooze, not
            // just the visible ones.
            ContentPanel.Children.Add(Body("A channel or private message can be snoozed temporarily without changing its permanent notification settings. In the Global Conversation Dashboard, filter or search to the conversations you want and use Snooze visible 1h to mute only those visible channel/PM rows for one hour. Unmute all restores all temporary snoozes."));

            ContentPanel.Children.Add(Sub("Unread and restored history"));
            // The longest paragraph in this topic. It explains that restored history causes no
            // unread badges, when a conversation counts as read, and that only one copy of a
            // NOTICE shown in several places triggers attention. All of this is one Body block.
            ContentPanel.Children.Add(Body("Only unseen live activity creates unread/mention attention. Local PM history and ZNC/server history are restored as historical context and do not create unread badges, sounds or popups. Selecting a conversation while TorreTia is minimized or behind another application does not silently mark it read; it is marked read when you actually return to TorreTia with that conversation visible. If one NOTICE is configured to display in several places, TorreTia shows every requested copy but only one copy owns unread/notification attention so it cannot produce duplicate sounds or popups."));

            ContentPanel.Children.Add(Sub("Speech"));
            // Lists the message kinds that are never spoken: ZNC control messages, IRC Services
            // messages and loaded history. The list is fixed text and is not built from the speech
            // settings.
            ContentPanel.Children.Add(Body("TorreTia can speak mentions or, if enabled, all incoming chat. ZNC control messages, IRC Services messages and loaded history are not read aloud. Speaking every line can be noisy in large rooms, so mute channels you do not need read aloud."));

            ContentPanel.Children.Add(Sub("IRC notices"));
            ContentPanel.Children.Add(Body("Options → Notices controls where normal IRC notices, Services replies and IRC operator traffic are displayed."));
        }

        /// <summary>
        /// Builds the Away &amp; Auto-Away topic with five sections. The Saved Away &amp; Sleep
        /// Messages section and the Away reply and log section each get two Body paragraphs, while
        /// the others get one. Every element is appended to ContentPanel in call order.
        /// </summary>
        private void BuildAwaySystem()
        {
            ContentPanel.Children.Add(TopicTitle("Away & Auto-Away"));

            ContentPanel.Children.Add(Sub("Manual away"));
            ContentPanel.Children.Add(Body("Use /away message or the Away button to mark yourself away. Use /back or the same button to return. TorreTia can optionally change your nickname while away and restore it when you return."));

            ContentPanel.Children.Add(Sub("Auto-away"));
            ContentPanel.Children.Add(Body("Options → Away can mark you away after a period with no messages or commands sent through TorreTia. You can show a warning first, optionally change to an away nickname, deop yourself from channels, and restore your normal nickname when you return."));

            ContentPanel.Children.Add(Sub("Saved Away & Sleep Messages"));
            // NEVER is capitalised inside the string and is shown exactly like that. The text
            // describes each random list as using every saved reason once per cycle before
            // repeating.
            ContentPanel.Children.Add(Body("Right-click the Away button and choose Manage away messages to edit permanent Away and Sleep lists. Random Away and Random Sleep use each saved reason once per cycle, then repeat the collection. Using a message NEVER deletes it from your saved list."));
            // The second Body under the saved-messages heading, covering Restore, Export and
            // Import. It adds no new Sub, so it stays in the same section as the paragraph above.
            ContentPanel.Children.Add(Body("The manager includes Restore Funny Messages (adds missing originals without overwriting your own), Export and Import. Imported presets are merged with existing messages; click Save to commit changes. The old stock defaults are upgraded automatically only when the original lists were unmodified. Back up your settings and exported preset JSON before reinstalling or resetting a profile."));
            // This Sub directly follows the previous Body with no blank line between them. That
            // has no effect on output, because only call order decides layout.
            ContentPanel.Children.Add(Sub("Away reply and log"));
            ContentPanel.Children.Add(Body("TorreTia can automatically reply to private messages while you are away and collect away-time activity in the Away Log. Set the repeat delay to control how often the same person can receive another automatic away reply."));
            // The 500-row cap is literal text. A digest for a very busy channel is described as
            // keeping only the newest 500 events, for example the last 500 of 2,000 recorded
            // events.
            ContentPanel.Children.Add(Body("For joined channels, TorreTia can also show an Away Event Digest when you return. The summary counts the notable activity TorreTia retained for that away period. Clear all digests removes the saved digest summaries without deleting Activity Timeline history or chat logs. If a channel was extremely busy, the detailed digest keeps only the newest 500 event rows so opening old digests stays quick and memory use stays predictable."));

            ContentPanel.Children.Add(Sub("Operator safety"));
            // The exclusion list is described as covering both directions, meaning deop when away
            // starts and re-op on return. Both halves sit in this one paragraph.
            ContentPanel.Children.Add(Body("If configured, TorreTia can remove your channel operator status when away starts and can make staggered attempts to regain +o when you return. Add channels to the Away operator exclusion list when you want TorreTia to leave your op status untouched in those channels in both directions."));
        }

        /// <summary>
        /// Builds the Translation &amp; AI topic with four sections covering conversation language,
        /// local translation, AI summaries and what to check when AI fails. Each is one heading and
        /// one paragraph appended to ContentPanel.
        /// </summary>
        private void BuildTranslationAi()
        {
            ContentPanel.Children.Add(TopicTitle("Translation & AI"));

            ContentPanel.Children.Add(Sub("Conversation language"));
            // Names the Latin-script South Asian/Roman modes for romanised chat. The wording has
            // to match the language choices readers will see.
            ContentPanel.Children.Add(Body("A channel can have a translation language configured. In a private message, use the Translation section in the person panel to choose that person’s usual language. If you leave a conversation on Auto detect, TorreTia can reuse the most recent successful incoming detection for Translate & Send during the current session. For mixed India/Pakistan chat typed with English letters, use the Latin-script South Asian/Roman modes rather than a native-script language choice."));

            ContentPanel.Children.Add(Sub("Local translation"));
            // States that online fallback is off by default and has to be turned on explicitly. It
            // sits directly after the local-translation description so the default is read
            // together with it.
            ContentPanel.Children.Add(Body("When local translation is enabled, TorreTia uses Ollama / TranslateGemma first for incoming translation and Translate & Send. Online fallback is off by default, so a failed local translation does not silently send the message to an Internet translation provider. You can explicitly enable online fallback in Protections / Add-ons if you want it."));

            ContentPanel.Children.Add(Sub("AI summaries and review"));
            ContentPanel.Children.Add(Body("AI features can help summarise channel activity or review protection evidence when enabled. Treat AI output as assistance rather than an automatic moderation decision. If local AI is unavailable, check the Local AI/Ollama setup guidance in Help or use the feature without AI where possible."));

            ContentPanel.Children.Add(Sub("If AI does not work"));
            ContentPanel.Children.Add(Body("Open the relevant AI settings and check the local AI status. Confirm Ollama is running and the required model is installed. If you do not want local AI, leave the optional feature disabled; normal IRC functions continue to work."));
        }

        /// <summary>
        /// Builds the Workspaces topic with three short sections, each one heading and one
        /// paragraph appended to ContentPanel in call order.
        /// </summary>
        private void BuildWorkspaces()
        {
            ContentPanel.Children.Add(TopicTitle("Workspaces"));

            ContentPanel.Children.Add(Sub("What a workspace is"));
            ContentPanel.Children.Add(Body("A workspace is a named group of networks/channels you use together, such as Work, Friends or Gaming. It helps you switch to a useful set of IRC conversations without making separate TorreTia installations."));

            ContentPanel.Children.Add(Sub("Create and activate"));
            // Describes confirmation before removing or replacing workspace channels. It also says
            // already-open channels are not parted, and that text is fixed.
            ContentPanel.Children.Add(Body("Open Channel Workspaces from Tools or the Command Palette. Choose the networks and channels for the workspace, save it, then use Activate when you want TorreTia to connect the required networks and restore those channels. Removing a saved channel or replacing the workspace channel list asks for confirmation and does not part channels that are already open."));

            ContentPanel.Children.Add(Sub("Remembered preferences"));
            ContentPanel.Children.Add(Body("A workspace can remember useful preferences such as a Status Profile and a preferred network/channel. A workspace can also be selected for startup so TorreTia opens the way you prefer."));
        }

        /// <summary>
        /// Builds the Search, History &amp; Bookmarks topic with five sections. The Logs section
        /// gets two Body paragraphs. Every element is appended to ContentPanel in call order, and
        /// this topic's last paragraph is the final text added by the method.
        /// </summary>
        private void BuildSearchHistory()
        {
            ContentPanel.Children.Add(TopicTitle("Search, History & Bookmarks"));

            ContentPanel.Children.Add(Sub("Message Search"));
            // Clear recent is described as removing only the recent-search list, not saved
            // searches or history. Tools → Messages & History → Search Current Conversation is
            // given as the menu path to a pre-filtered search.
            ContentPanel.Children.Add(Body("Message Search looks through available scrollback, structured history and local logs. Use search presets for searches you run often. The Recent list remembers your last searches locally; Clear recent removes only that recent-search list, not saved searches or message history. Tools → Messages & History → Search Current Conversation opens it already filtered to the selected channel or private chat, and channel/nickname context menus can open similarly pre-filled searches. Double-click or open a result to inspect its surrounding message context."));

            ContentPanel.Children.Add(Sub("Activity Timeline"));
            // Separates the two clear actions: Clear this channel affects one channel's timeline,
            // while Clear all affects every channel and network.
            ContentPanel.Children.Add(Body("Activity Timeline shows locally observed events for the selected channel, including joins, moderation and other activity. Widen the window when you need more room for long event text. Clear this channel removes only that channel's timeline; Clear all removes Activity Timeline history for every channel and network."));

            ContentPanel.Children.Add(Sub("Bookmarks"));
            ContentPanel.Children.Add(Body("Right-click a message and bookmark it when you want to keep a quick reference. Conversation Bookmarks collects those saved messages in one place, where you can copy them, add a private note, refresh the list, remove one bookmark, or use Clear all to remove every saved bookmark after confirmation. Clearing bookmarks does not delete the original IRC messages, Activity Timeline history or chat logs."));

            ContentPanel.Children.Add(Sub("Mentions Inbox"));
            ContentPanel.Children.Add(Body("Mentions Inbox collects recent messages that matched your nickname or Highlight Words so you can review attention-worthy messages across conversations. Clear all empties the Mentions Inbox while leaving the same messages available in Activity Timeline, Message Search and chat logs. New mentions appear normally afterwards."));

            ContentPanel.Children.Add(Sub("Logs"));
            // The first of two Body calls under the Logs heading. It covers opening logs,
            // filtering and searching across them, and both paragraphs render in sequence in the
            // same section.
            ContentPanel.Children.Add(Body("Use Log Viewer to open saved conversation logs, filter the current log, or search across all logs. Select a search result to view the messages around it. If a log cannot be read, TorreTia shows that in the window."));
            // The second Logs paragraph covers Clear all logs and where the logging options are.
            // Because it is appended last, it is the bottom of this topic.
            ContentPanel.Children.Add(Body("Log Viewer lets you read saved conversation logs. Use Clear all logs to remove saved logs after confirmation. Current chat text, Activity Timeline and bookmarks are not cleared. Logging options are under Options → Logging."));
        }
}
