/*
 * Fills the help window's ContentPanel with fixed help topics, one builder method per topic, each
 * pushing a title, subheadings and body paragraphs through the TopicTitle, Sub and Body helpers.
 * Every builder except BuildSlashCommands only appends, so anything already in the panel stays
 * above its content. BuildSlashCommands clears the panel first, then rebuilds it from
 * CommandReference filtered by the trimmed SearchBox text. The panel's Children collection is the
 * one piece of state the builders share, and the order of the Add calls is exactly the order
 * readers see on screen.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class HelpWindow : Window
{
    /// <summary>
    /// Appends the scripting topic as one title followed by five subheading and body pairs. All
    /// wording is literal, so nothing here reads the loaded scripts or their state. The timers
    /// paragraph sends readers to another topic by its quoted title, so that quoted title has to
    /// match the topic's real title for the pointer to stay useful.
    /// </summary>
    private void BuildScripting()
    {
        ContentPanel.Children.Add(TopicTitle("Scripting (mSL)"));
        ContentPanel.Children.Add(Sub("Script Manager"));
        // This paragraph describes script behaviour in a fixed string: one entry per script file,
        // aliases becoming slash commands after reload, and the opvoice to /opvoice example. If
        // that behaviour changes, this text must be edited by hand.
        ContentPanel.Children.Add(Body("Use Script Manager to see loaded scripts, enable or disable them, reload them, and open Script Editor when you want to edit one. Each script file is shown once even though TorreTia loads it separately for each connected network. Script aliases become normal slash commands after reload - for example an alias named opvoice is used by typing /opvoice. Search helps find scripts or diagnostics, and Open scripts folder opens the folder where TorreTia scripts are stored. Very large scripts are better edited with an external editor."));
        ContentPanel.Children.Add(Sub("What scripts can do"));
        ContentPanel.Children.Add(Body("TorreTia scripting supports aliases, variables, timers, events, conditions, loops, hash tables and common text helpers for automating IRC tasks. Use Script Manager to load, enable, disable and review scripts. Scripts run IRC commands through the network they are attached to."));
        ContentPanel.Children.Add(Sub("Timers and scheduled scripts"));
        ContentPanel.Children.Add(Body("Open the 'mSL Scripting: Variables & Timers' topic for a step-by-step reference to creating, inspecting, pausing and stopping timers, with copyable examples and timer identifiers."));
        ContentPanel.Children.Add(Sub("Script Users"));
        ContentPanel.Children.Add(Body("Script Users controls which remote users may trigger numeric script access levels. Use Save rules to keep changes; TorreTia warns before closing or reloading if the rules have unsaved edits."));
        ContentPanel.Children.Add(Sub("AI Script Assist"));
        ContentPanel.Children.Add(Body("AI Script Assist can help draft or explain TorreTia scripts when enabled. Review generated code before running it, especially scripts that send commands or react automatically to IRC events."));
    }

    /// <summary>
    /// Appends the backup and local-data topic. It does not clear the panel, so the caller decides
    /// whether the panel starts empty. The Backup subheading takes two Body calls in a row, which
    /// show as two separate paragraphs under that one heading.
    /// </summary>
    private void BuildBackupPrivacy()
    {
        ContentPanel.Children.Add(TopicTitle("Backup, Privacy & Local Data"));
        ContentPanel.Children.Add(Sub("Backup"));
        ContentPanel.Children.Add(Body("Options → Backup exports a portable TorreTia backup. You can choose groups such as settings/networks, People/workspaces, bookmarks/links, and rules/snippets/schedules. Each backup also records when it was created and which groups were included."));
        // The privacy warning about credentials in backup ZIPs is repeated under "What backups
        // include". Both strings need matching updates if the contents of a backup change.
        ContentPanel.Children.Add(Body("Selective restore only replaces files that are actually present in the backup. Keep backup ZIPs private: selected settings/network files can contain saved connection credentials."));
        ContentPanel.Children.Add(Sub("Restore"));
        // States that restore ends by closing TorreTia. If restore stops closing the app, update
        // this body.
        ContentPanel.Children.Add(Body("Restoring replaces the supported local configuration with the contents of the backup, then TorreTia closes so the restored settings can be loaded cleanly on the next start."));
        ContentPanel.Children.Add(Sub("What backups include"));
        ContentPanel.Children.Add(Body("When exporting a backup, choose the groups you want to include. Keep backup ZIPs private because they can contain connection and account settings. Chat logs and diagnostic history are not part of a normal settings backup."));
        ContentPanel.Children.Add(Sub("Local Data & Retention"));
        // The list of what Clear routine history removes and keeps is plain text. It must match
        // the real cleanup behaviour, because readers rely on it to know that notes, bookmarks,
        // workspaces, settings and chat logs survive.
        ContentPanel.Children.Add(Body("Local Data & Retention shows supported local data, storage use, cleanup controls and retention periods. Clear routine history removes automatically collected activity, evidence and diagnostic history while keeping notes, bookmarks, workspaces, settings and chat logs. Use the individual Clear controls when you only want to remove one type of stored history, and Save & prune now to apply the retention periods."));
        ContentPanel.Children.Add(Sub("Crash recovery"));
        ContentPanel.Children.Add(Body("Crash recovery can restore open conversations and unsent drafts after an unexpected shutdown. Restored drafts are not sent automatically."));
        ContentPanel.Children.Add(Sub("Encrypted logs"));
        ContentPanel.Children.Add(Body("Options → Logging can encrypt new log entries. Use Log Viewer to read your logs and Options to choose what TorreTia records."));
        ContentPanel.Children.Add(Sub("Privacy Dashboard"));
        ContentPanel.Children.Add(Body("Privacy Dashboard gives a quick view of features that store local data or can communicate outside your computer. Use Open data folder when you want to view TorreTia's local files."));
    }

    /// <summary>
    /// Appends the appearance and accessibility topic as four subheading and body pairs, in the
    /// order themes, readability, scaling and voice.
    /// </summary>
    private void BuildAppearance()
    {
        ContentPanel.Children.Add(TopicTitle("Appearance & Accessibility"));
        ContentPanel.Children.Add(Sub("Themes and fonts"));
        // The built-in theme names are typed here as a fixed list, so adding or renaming a picture
        // theme means editing this string as well.
        ContentPanel.Children.Add(Body("Options → Appearance controls the TorreTia theme, chat font and general UI font size. Built-in picture themes include Ocean, Aqua, Minecraft, Anime, Dark Sad, pigeon and linux. Theme Builder lets you create or edit a custom theme and previews changes as you work. Chat colour-readability options can make low-contrast IRC colours easier to read. TorreTia also remembers the size and position of most resizable windows."));
        ContentPanel.Children.Add(Sub("Readability"));
        ContentPanel.Children.Add(Body("Chat colour readability settings can adjust how incoming IRC colours are displayed without changing the original message/log data. TorreTia also tries to keep secondary text readable against custom theme backgrounds."));
        ContentPanel.Children.Add(Sub("Scaling"));
        ContentPanel.Children.Add(Body("Chat font size changes conversation text. General UI font size changes the sidebar, People list, menus, tooltips, buttons and most TorreTia dialogs. Increase the UI size if controls or text are difficult to read."));
        ContentPanel.Children.Add(Sub("Voice input and speech"));
        ContentPanel.Children.Add(Body("Voice-to-Text can add a microphone button beside the input box using Windows speech recognition. Notification accessibility options can also read incoming chat or mentions aloud."));
    }

    /// <summary>
    /// Appends the ZNC / bouncer topic. The first Body is added straight after the title, before
    /// any Sub, so the introductory sentence sits under the title with no subheading.
    /// </summary>
    private void BuildBouncer()
    {
        ContentPanel.Children.Add(TopicTitle("ZNC / Bouncer"));
        ContentPanel.Children.Add(Body("A bouncer such as ZNC stays connected to IRC for you and can replay missed messages when TorreTia reconnects."));
        ContentPanel.Children.Add(Sub("Set up ZNC"));
        ContentPanel.Children.Add(Body("Edit a network and enable Use ZNC / bouncer. Enter the ZNC host/port and account details. If the same ZNC account contains several IRC networks, enter the ZNC network name for this saved connection. Network Settings shows the login target so you can confirm that separate entries point to the intended ZNC networks."));
        ContentPanel.Children.Add(Sub("Test and duplicate"));
        ContentPanel.Children.Add(Body("Use Test ZNC in Network Settings to check that the address can be reached. Duplicate a saved connection when you want another similar ZNC entry with a different ZNC network name or settings."));
        ContentPanel.Children.Add(Sub("Playback"));
        ContentPanel.Children.Add(Body("ZNC replayed messages are restored to the correct channel/query. Routine historical joins, parts, quits, nick changes and modes can be hidden under Options → Chat Display; historical kicks and bans remain visible."));
        // Second paragraph under Playback. It describes how background WHO and WHOIS lookups are
        // throttled through ZNC and that manual /who and /whois run at once. The text has to stay
        // in line with that throttling if its rules change.
        ContentPanel.Children.Add(Body("TorreTia throttles automatic WHO and WHOIS work when connected through ZNC so route_replies is not flooded by restored channels or reconnect bursts. Background channel WHO requests run one at a time, low-priority automatic WHOIS checks are capped and spaced out, and reconnect/netsplit recovery does not immediately WHOIS everyone again. When ZNC reports that its flood-protection queue is delayed, TorreTia pauses new background identity lookups. Manual /who and /whois commands remain immediate. Quiet automatic WHOIS results stay out of Status."));
        ContentPanel.Children.Add(Sub("Probe scan limitation"));
        // Warns that the scan connection bypasses the bouncer and can expose the real IP or
        // hostname. Keep this warning whenever the scan text is reworded.
        ContentPanel.Children.Add(Body("Join Message Scan uses a separate temporary IRC connection to test join messages. With ZNC/BNC or the TorreTia Gateway, configure a direct scan server when prompted; the temporary connection bypasses the bouncer and may expose your real IP/hostname. On a busy network the scan can take longer to start than your normal connection; if it cannot start, TorreTia reports that result in the scan window."));
    }

    /// <summary>
    /// Appends the tools topic as nine subheading and body pairs. The Diagnostics subheading is
    /// followed by two Body calls, so the note about disconnects shows as a separate paragraph.
    /// </summary>
    private void BuildTools()
    {
        ContentPanel.Children.Add(TopicTitle("Tools & Utilities"));
        ContentPanel.Children.Add(Sub("Dashboards"));
        ContentPanel.Children.Add(Body("Dashboard, Network Overview and channel dashboards collect status and shortcuts in one place. In a channel, Dashboard opens tools such as Channel Summary, Link Library, Network Health and Protection Statistics; Live opens the channel mini dashboard. Network Overview can connect offline networks, restore missing Auto-Join rooms, clear a group's unread state and copy a connection summary. Global Conversation Dashboard can filter conversations, open the next unread or mention, mark visible rows read, snooze conversations and pin important channels."));
        ContentPanel.Children.Add(Sub("Command Palette"));
        // States that Ctrl+Shift+P opens the palette and that Ctrl+K is kept for IRC colours. The
        // same Ctrl+K binding also appears in the formatting paragraphs below, so a change to
        // either key needs every mention updated.
        ContentPanel.Children.Add(Body("Command Palette provides a searchable way to open TorreTia features without remembering which menu contains them. Open it with Ctrl+Shift+P; Ctrl+K is reserved for IRC colours while typing."));
        ContentPanel.Children.Add(Sub("Message formatting shortcuts"));
        // The formatting shortcut list also appears in BuildTypingSpellchecker. Changing a key
        // binding means editing both strings.
        ContentPanel.Children.Add(Body("While typing a message: Ctrl+B toggles bold, Ctrl+I toggles italic, Ctrl+U toggles underline, Ctrl+K opens the IRC colour picker, and Ctrl+O returns the selection or following text to plain formatting."));
        ContentPanel.Children.Add(Sub("Quick Reply Snippets"));
        ContentPanel.Children.Add(Body("Quick Reply Snippets stores reusable text for quick insertion into the current message box. Create or select a snippet, edit its name/category/text, then use Save snippet. Double-click a saved snippet or use Insert into chat to insert it."));
        ContentPanel.Children.Add(Sub("Symbols & Alt Codes"));
        ContentPanel.Children.Add(Body("The Ω button beside the message box opens a searchable symbol picker for characters that are not already available as ordinary keyboard keys. Choose Common, Arrows, Currency, Math / Greek, Box drawing, letters, symbols or All, then click a character to insert it at the current cursor without sending the message. The cursor moves after the inserted symbol so you can keep typing immediately. The traditional Windows Alt number is shown for reference, and recently used symbols are kept in a Recent category for the current TorreTia session."));
        ContentPanel.Children.Add(Sub("Scheduled Commands"));
        ContentPanel.Children.Add(Body("Scheduled Commands runs saved IRC commands while TorreTia is open. Choose the network, command, timing and optional target, then use Save command. Select a saved item and use Run now when you want to run it immediately."));
        ContentPanel.Children.Add(Sub("Birthdays"));
        ContentPanel.Children.Add(Body("Birthday Manager stores birthdays locally. Enter a nick to find a saved birthday, enter a date and use Save birthday to add or update it, use Remove birthday to delete it, or Post to chat to share the birthday message in the conversation you opened it from."));
        ContentPanel.Children.Add(Sub("Feedback"));
        ContentPanel.Children.Add(Body("Report Bug / Feedback can send a problem report to TorreTia. Review any included information before submitting it, especially logs or diagnostics that may contain server/channel details."));
        ContentPanel.Children.Add(Sub("Diagnostics"));
        ContentPanel.Children.Add(Body("Network Health, Connection Diagnostics, UI Responsiveness and Raw IRC Viewer are troubleshooting tools. Network Health shows connection quality, Connection Diagnostics runs connection checks, UI Responsiveness shows recorded interface delays, and Raw IRC Viewer shows live IRC traffic with Pause/Resume, Clear traffic and Copy traffic controls."));
        ContentPanel.Children.Add(Body("If an action cannot be completed because the network disconnects, TorreTia normally leaves a message in the relevant window or Status so you can retry after reconnecting."));
    }

    /// <summary>
    /// Builds the searchable slash-command reference. It clears the panel, adds a fixed title and
    /// introduction, then filters CommandReference with CommandMatches against the current search
    /// text. It then shows either a no-match message, or an optional match count followed by one
    /// subheading and body per matching command. In the unfiltered view it ends with a note about
    /// network-specific syntax.
    /// </summary>
    private void BuildSlashCommands()
    {
        // Because the panel is cleared first, calling this method again replaces the earlier list
        // instead of stacking a second copy beneath it. It also means any content another builder
        // appended before this call is removed.
        ContentPanel.Children.Clear();
        ContentPanel.Children.Add(TopicTitle("Slash Command Reference"));
        // The title and this introduction are added before filtering, so they appear in every
        // outcome, including when nothing matches.
        ContentPanel.Children.Add(Body("Type slash commands in the normal message box. Search Help for a command name, alias or purpose — for example /whois, whois, private message, channel operator, CTCP or server stats. Searching an alias such as /j, /wc, /ns, /quote or /roll opens the same command entry."));

        // The null-conditional chain turns a missing SearchBox or null Text into an empty query
        // instead of throwing. Trim turns "  whois " into "whois", and a query of only spaces into
        // "".
        var query = SearchBox?.Text?.Trim() ?? string.Empty;
        // ToList evaluates the filter once. Count and the foreach below then work on the same
        // fixed list and don't call CommandMatches again for each access.
        var matches = CommandReference.Where(command => CommandMatches(command, query)).ToList();

        // When no entry passes the filter, this branch adds a hint and returns early. That skips
        // both the match-count line and the closing network-syntax note.
        if (matches.Count == 0)
        {
            ContentPanel.Children.Add(Sub("No matching commands"));
            ContentPanel.Children.Add(Body("Try the command without the slash, an alias, or a purpose such as private message, channel modes, Services, operator, fun or server information."));
            return;
        }

        // The query was already trimmed, so for it this whitespace test is true only for the empty
        // string. The count line is therefore shown only while the user is actually searching.
        if (!string.IsNullOrWhiteSpace(query))
        {
            // Chooses the plural by count: 1 match gives "1 matching command.", 3 matches give "3
            // matching commands.", because the ternary adds "s" for any count other than 1.
            ContentPanel.Children.Add(Body($"{matches.Count} matching command{(matches.Count == 1 ? "" : "s")}. Clear Search help to show the full command reference."));
        }

        // Entries appear in the same order as in CommandReference, since Where keeps the source
        // order.
        foreach (var command in matches)
        {
            // Names is used as the subheading, so an entry's aliases appear in its heading exactly
            // as stored.
            ContentPanel.Children.Add(Sub(command.Names));
            // Each entry's body is three lines joined by \n. For a command with Syntax "/join
            // #channel", the body starts "Syntax: /join #channel", then shows the description,
            // then "Example: " followed by its example.
            ContentPanel.Children.Add(Body($"Syntax: {command.Syntax}\n{command.Description}\nExample: {command.Example}"));
        }

        // The closing note is added only when the search is blank, so filtered results end right
        // after the last matching command.
        if (string.IsNullOrWhiteSpace(query))
        {
            ContentPanel.Children.Add(Sub("A note about network-specific syntax"));
            ContentPanel.Children.Add(Body("Some IRC operator and Services commands vary between networks and server software. TorreTia documents how to invoke them, but the network's own help or staff instructions remain authoritative for parameters and permissions."));
        }
    }

    /// <summary>
    /// Appends the updates, open beta and about topic as five subheading and body pairs. Nothing
    /// here checks update state, beta status or account data; all of it is fixed wording.
    /// </summary>
    private void BuildUpdates()
    {
        ContentPanel.Children.Add(TopicTitle("Updates, Open Beta & About"));
        ContentPanel.Children.Add(Sub("Check for updates"));
        ContentPanel.Children.Add(Body("Open About TorreTia and choose Check for updates, or let the startup update check run when enabled. Update behaviour can be changed under Options → Updates."));
        ContentPanel.Children.Add(Sub("Installing updates"));
        // The claim that unverifiable updates are never installed automatically is a statement
        // about the updater's behaviour. It must stay true if the update flow changes.
        ContentPanel.Children.Add(Body("When an update is available, follow the update prompt or open the TorreTia download page. TorreTia will not automatically install an update it cannot verify."));
        ContentPanel.Children.Add(Sub("Open beta"));
        ContentPanel.Children.Add(Body("Open-beta builds do not need a tester key. If a serious problem requires the beta to be paused, TorreTia shows the reason and will not continue until the beta is available again."));
        ContentPanel.Children.Add(Sub("Website and Donate"));
        ContentPanel.Children.Add(Body("About TorreTia provides shortcuts to the TorreTia website and donation page as well as version and registration information."));
        ContentPanel.Children.Add(Sub("TorreTia Account"));
        ContentPanel.Children.Add(Body("Open TorreTia Account to sign this computer in, view the devices on your account, refresh the device list, revoke an old device, or log this computer out."));
    }

    /// <summary>
    /// Appends the feature index topic. One introductory Body goes before the first Sub, and a
    /// "Common places" map comes next. A standalone paragraph about Computer Stats follows, with no
    /// subheading of its own, and the topic ends with search tips.
    /// </summary>
    private void BuildFeatureIndex()
    {
        ContentPanel.Children.Add(TopicTitle("Feature Index / Find Anything"));
        // Names the Ctrl+F and Escape keys for the search box and says slash commands have their
        // own searchable reference. That ties this text to the search box handling and to
        // BuildSlashCommands, so any change there needs this wording updated.
        ContentPanel.Children.Add(Body("Use the Search help box at the top when you know a feature or command but not where it is. Ctrl+F focuses the search box and Escape clears it. Slash commands have their own searchable reference: type /whois, whois, /j, private message, channel operator or another command/purpose and TorreTia shows the matching command entries with syntax and examples."));
        ContentPanel.Children.Add(Sub("Common places"));
        // One Body whose lines are separated by \n. Each line takes the form "Area — items", so
        // adding a feature to a menu means extending the matching line rather than adding another
        // Body.
        ContentPanel.Children.Add(Body("Network Settings — connection, TLS, SASL, Services, ZNC/BNC, Gateway, Auto-Join and IRC Operator login settings.\nOptions — appearance/UI size, notifications, sounds, notices, Away/Auto-Away, logging, DCC/file transfers, updates and backup.\nProtections / Add-ons — Spellchecker/Auto-correct, Channel Protection, IRC Operator Commands, Alias Tracker, Moss Uploads, Voice to Text, IRCop Alerts, Media Previews, Translation, Auto-WHOIS, Slap System, Now Playing, Fun Add-ons and Scripting.\nChannel Settings / channel right-click — topic, bans, ban exceptions, invite exceptions, modes, channel key/limit, per-channel profile, translation, protection, scans, Away Event Digest and history.\nNickname right-click — User Card, WHOIS/history, notes, Ignore/User Lists, communication and moderation actions.\nTools / Command Palette — dashboards, workspaces, bookmarks, Link Library, scheduled commands, birthdays, Local Data, plugins and diagnostics."));
        // Added with no Sub before it, so the Computer Stats paragraph shows under the "Common
        // places" heading.
        ContentPanel.Children.Add(Body("Computer Stats can be posted from the channel tools. It reports the physical graphics adapter separately from active displays. Connected physical displays are listed with resolution and refresh rate, and the primary display is marked. Obvious virtual/remote displays are left out of the physical display count."));
        ContentPanel.Children.Add(Sub("Still cannot find it?"));
        // The example search terms listed here only help if help search really matches them.
        // Adding a synonym to search should go together with a mention here when it is worth
        // pointing out.
        ContentPanel.Children.Add(Body("Try the name you see in TorreTia or a short everyday term. Examples: spellchecker, autocorrect, tab completion, draft, upload, screenshot, voice, alias, user card, ban, away digest, ZNC, operator, DCC, translation, bookmark, logging, theme, UI size, privacy, scripting or update. Help search matches topic names, feature names, common synonyms and slash commands."));
    }

    /// <summary>
    /// Appends the message-input topic. An introductory Body gives its scope, then nine subheading
    /// sections follow, and the multiline section has two paragraphs. The formatting and symbol
    /// sections repeat shortcuts described in BuildTools, so the two methods need matching edits.
    /// </summary>
    private void BuildTypingSpellchecker()
    {
        ContentPanel.Children.Add(TopicTitle("Typing, Spellchecker & Message Input"));
        ContentPanel.Children.Add(Body("This topic covers the message box at the bottom of channels and private-message windows: spelling, Auto-correct, nickname completion, drafts, multiline text, formatting and typing helpers."));
        ContentPanel.Children.Add(Sub("Spellchecker"));
        ContentPanel.Children.Add(Body("Open Protections / Add-ons → Spellchecker and turn on Enable spellchecker. TorreTia uses the Windows spellchecker in the normal message box. Words Windows believes are misspelled are underlined. Right-click an underlined word to see correction suggestions."));
        ContentPanel.Children.Add(Sub("Auto-correct"));
        // Documents the Auto-correct rule that only a word finished with whitespace triggers
        // correction, and that Backspace straight after a correction undoes it. Both need to match
        // the editor's behaviour.
        ContentPanel.Children.Add(Body("In Protections / Add-ons → Spellchecker, turn on Auto-correct if you want TorreTia to apply the first spelling suggestion automatically when you finish a misspelled word with whitespace. Punctuation by itself does not trigger Auto-correct. If TorreTia changes a word you wanted to keep, press Backspace immediately after the correction to restore what you typed."));
        ContentPanel.Children.Add(Sub("Auto-correct exceptions"));
        ContentPanel.Children.Add(Body("Use Auto-correct exceptions for IRC terms, nicknames or other words that must never be automatically changed. Enter words separated by commas, spaces, semicolons or new lines. Nicknames and common IRC/service names are also protected from normal Auto-correct where TorreTia can recognise them."));
        ContentPanel.Children.Add(Sub("Nickname and channel Tab completion"));
        // The Tab completion paragraph describes forward and backward cycling, the bare # case and
        // scoping channels to the active connection. Keep it in line with the completion code when
        // those rules change.
        ContentPanel.Children.Add(Body("Type the beginning of a nickname, or # followed by the beginning of a channel name, and press Tab. Press Tab again for the next match, or Shift+Tab for the previous match. Typing only # cycles through open channels on the current connection. Channel suggestions are limited to the active IRC connection, so identical ZNC hostnames on different networks do not get mixed together. Completion works after whitespace and in multiline drafts; editing normally starts a new search."));
        ContentPanel.Children.Add(Sub("Multiline messages and drafts"));
        ContentPanel.Children.Add(Body("The message box can grow or wrap onto more than one line while you type. TorreTia keeps unsent text as a draft for the conversation so switching channels does not deliberately discard it. Sending the message clears the editor. Pasted text is inserted into the same editor and is not sent until you press Enter."));
        // The Ctrl+Enter example shows the whole typed line going out as ordinary text. Typing
        // /msg david hi and pressing Ctrl+Enter shows the literal '/msg david hi' instead of
        // running the command.
        ContentPanel.Children.Add(Body("Press Ctrl+Enter to send the current line literally as ordinary chat text instead of interpreting a leading slash as a command. For example, typing /msg david hi and pressing Ctrl+Enter shows '/msg david hi' in the current channel or PM, which is useful when explaining commands to someone."));
        ContentPanel.Children.Add(Sub("Formatting shortcuts"));
        ContentPanel.Children.Add(Body("While typing: Ctrl+B toggles bold, Ctrl+I toggles italic, Ctrl+U toggles underline, Ctrl+K opens the IRC colour picker, and Ctrl+O returns following text to plain formatting. These produce IRC formatting that the receiving client may display differently."));
        ContentPanel.Children.Add(Sub("Symbols and special characters"));
        ContentPanel.Children.Add(Body("Use the Ω button beside the message box to open Symbols & Alt Codes. Search or browse the categories, then click a symbol to insert it at the cursor without sending the message."));
        ContentPanel.Children.Add(Sub("Voice to Text"));
        // States that Voice to Text is off by default on a fresh installation. If that default
        // changes, this sentence has to change with it.
        ContentPanel.Children.Add(Body("Voice to Text is optional and is disabled by default on a fresh installation. Enable it under Protections / Add-ons → Voice to Text, then use the microphone control beside the message box when available. Recognised text is placed into the editor so you can review it before sending."));
        ContentPanel.Children.Add(Sub("If spelling stops working"));
        ContentPanel.Children.Add(Body("First confirm Protections / Add-ons → Spellchecker → Enable spellchecker is still on. Spellchecking is provided by Windows, so available languages and suggestions depend on Windows language support. If the message editor behaves strangely after a long session, keep the unsent text, restart TorreTia and try again; use Report Bug / Feedback if the problem returns."));
    }
}
