/*
 * Builds the text of a set of everyday help topics for the help window, with one private method
 * per topic. Each method appends a fixed run of elements to ContentPanel.Children: one TopicTitle
 * heading, then alternating Sub sub-headings and Body paragraphs, all built from string literals.
 * No method reads or changes any other state or takes input. None of them clears the panel, so
 * anything already in ContentPanel stays in front of the new topic, and calling two builders in a
 * row puts both topics in one collection. The order of the Add calls is the order of the elements
 * in the collection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpfButton = System.Windows.Controls.Button;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using WpfCursor = System.Windows.Input.Cursor;
using WpfDragDrop = System.Windows.DragDrop;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfTextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;

namespace TorreTia.App.Views;

public partial class HelpWindow : Window
{
    /// <summary>
    /// Appends a title and three Sub/Body pairs covering disconnecting, reconnecting and unexpected
    /// drops. A Body belongs to the Sub just before it only because the two sit next to each other
    /// in the collection. Moving a Body call without its Sub attaches that paragraph to the wrong
    /// heading.
    /// </summary>
    private void BuildReconnectDisconnectConnectionRecoveryHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Reconnect, Disconnect & Connection Recovery"));
        ContentPanel.Children.Add(Sub("Disconnect"));
        ContentPanel.Children.Add(Body("Use the network disconnect control or /quit to leave the current network. Disconnecting does not remove its saved settings."));
        ContentPanel.Children.Add(Sub("Reconnect"));
        // The reconnect policy is described here in prose only, including the single quick retry
        // after a KILL of your own nick and the return to backoff and fallback rotation. Nothing
        // in this method enforces that policy, so if the reconnect behaviour changes, this literal
        // must be edited by hand to stay accurate.
        ContentPanel.Children.Add(Body("Reconnect the saved network from the sidebar/network controls. TorreTia then rebuilds live channel membership from the server or bouncer. Unexpected network failures use a conservative reconnect backoff; if the server KILLs your own nick, TorreTia instead makes one quick retry on the same server, then returns to normal backoff/fallback rotation if that retry fails."));
        ContentPanel.Children.Add(Sub("Unexpected drops"));
        // One Body call produces one element, so this whole explanation of drops, NAMES
        // re-verification and replayed PART/KICK history is a single paragraph. To split it, add
        // more Body calls. A Sub placed between them would start a new heading.
        ContentPanel.Children.Add(Body("When an unexpected connection loss occurs while you are in a channel, TorreTia leaves an explanation in that retained channel before membership is re-verified. If a later NAMES check shows you are no longer joined and no live PART/KICK was seen, the channel says that the change may have happened while disconnected. Historical self-PART/KICK events replayed by ZNC are also shown as context without changing live state. Allow channel recovery and ZNC playback to finish before manually reopening many channels. Use Connection Health or Diagnostics if the network repeatedly drops."));
    }

    /// <summary>
    /// Appends a title and three Sub/Body pairs about opening Channel Settings, the key and user
    /// limit, and other modes. It adds only static text; it does not look up the active channel or
    /// its modes.
    /// </summary>
    private void BuildChannelModesKeyUserLimitHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Channel Modes, Key & User Limit"));
        ContentPanel.Children.Add(Sub("Open Channel Settings"));
        ContentPanel.Children.Add(Body("Open Channel Settings for the active channel to view or change supported channel modes when you have the required privileges."));
        ContentPanel.Children.Add(Sub("Key and limit"));
        // The mode letters +k and +l are written literally in the string. If the settings window
        // labels these fields differently, only this text needs changing.
        ContentPanel.Children.Add(Body("A channel key is the password required to join a +k channel. The user limit controls +l. Enter or clear these values in Channel Settings and apply the change."));
        ContentPanel.Children.Add(Sub("Other modes"));
        ContentPanel.Children.Add(Body("Mode availability depends on the IRC network. If a mode is rejected, the server normally reports why."));
    }

    /// <summary>
    /// Appends a title and four Sub/Body pairs: nick-list actions, kick messages, slash commands,
    /// and a check-the-target reminder. It is one of the topics with four pairs rather than three.
    /// </summary>
    private void BuildKickBanVoiceOperatorShortcutsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Kick, Ban, Voice & Operator Shortcuts"));
        ContentPanel.Children.Add(Sub("From the nick list"));
        // The text names six Channel Status actions as three opposite pairs and says Halfop
        // depends on the network advertising +h. If menu items are renamed or regrouped, this
        // sentence no longer matches the menu.
        ContentPanel.Children.Add(Body("Right-click a nickname in a channel. If you have moderation privileges, Channel Status contains Op, Deop, Halfop, Dehalfop, Voice and Devoice. TorreTia enables the action that makes sense for the user's current status; Halfop controls are available only when the connected network advertises +h support. Kick and ban actions are under Moderation."));
        ContentPanel.Children.Add(Sub("Kick messages"));
        // The paragraph describes three kick paths: Quick Kick, Kick... and Kick + Ban. It
        // explains when each one falls back to the configured automatic message. Keep it in step
        // with the kick dialogs if their blank-message handling changes.
        ContentPanel.Children.Add(Body("Quick Kick uses the configured automatic kick message. Kick... lets you type a message and only falls back to the automatic/Dad Joke message when you leave it blank. Kick + Ban works the same way: choose the ban mask, then type a custom kick message if you want one. Leave the message blank to use the configured Dad Joke/default instead."));
        ContentPanel.Children.Add(Sub("Commands"));
        // The command names are plain text inside one literal. Adding or removing a moderation
        // command means editing this list by hand.
        ContentPanel.Children.Add(Body("You can also use /voice, /devoice, /op, /deop, /halfop, /dehalfop, /kick, /ban and /unban. Search Help for the command name for syntax."));
        ContentPanel.Children.Add(Sub("Check the target"));
        ContentPanel.Children.Add(Body("Before a ban or kick, confirm the nickname/channel and use User Card/WHOIS or protection evidence when identity matters."));
    }

    /// <summary>
    /// Appends a title and three Sub/Body pairs about how to open the user menu, what it offers,
    /// and why items vary. The text describes menu contents but does not read them.
    /// </summary>
    private void BuildUserRightClickMenuHelp()
    {
        ContentPanel.Children.Add(TopicTitle("User Right-Click Menu"));
        ContentPanel.Children.Add(Sub("Open it"));
        ContentPanel.Children.Add(Body("Right-click a nickname in the People/nick list or another supported nickname location to open actions for that user."));
        ContentPanel.Children.Add(Sub("Common actions"));
        // A single sentence lists every action group in the user menu. Keep its wording in line
        // with the menu's own item names so readers can match them.
        ContentPanel.Children.Add(Body("Depending on context, you can open a query, WHOIS/User Card, view history or aliases, add notes, manage Ignore/Nick Watch/Trusted/Permanent Ban rules, change Channel Status (op/halfop/voice and their opposites), and use Kick/Ban moderation actions."));
        ContentPanel.Children.Add(Sub("Why items vary"));
        ContentPanel.Children.Add(Body("Some actions only make sense in a channel, while channel-status and moderation actions require the appropriate live privileges. Halfop appears only on networks that support it."));
    }

    /// <summary>
    /// Appends a title and three Sub/Body pairs for the channel menu. The last pair gives the Away
    /// Event Digest its own heading even though the second pair already mentions it.
    /// </summary>
    private void BuildChannelRightClickMenuHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Channel Right-Click Menu"));
        ContentPanel.Children.Add(Sub("Open it"));
        ContentPanel.Children.Add(Body("Right-click a channel in the conversation/sidebar list to access channel-specific tools without typing commands."));
        ContentPanel.Children.Add(Sub("Common tools"));
        ContentPanel.Children.Add(Body("The menu can provide Channel Settings/Info, history/message tools, rejoin or hop actions, part/close actions and the Away Event Digest when one exists."));
        ContentPanel.Children.Add(Sub("Away Event Digest"));
        ContentPanel.Children.Add(Body("When an away digest exists, use this menu to review joins, parts, quits, kicks, bans and mode changes that happened while you were away."));
    }

    /// <summary>
    /// Appends a title and three Sub/Body pairs for the per-message context menu: opening it, its
    /// actions, and a moderation note. No message data is involved.
    /// </summary>
    private void BuildMessageRightClickMenuHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Message Right-Click Menu"));
        ContentPanel.Children.Add(Sub("Open it"));
        ContentPanel.Children.Add(Body("Right-click a chat message to see actions available for that message."));
        ContentPanel.Children.Add(Sub("Message actions"));
        ContentPanel.Children.Add(Body("Depending on the message, you can copy text, reply/quote, follow a thread, bookmark it, open Message Details or surrounding context, and use link/translation actions."));
        ContentPanel.Children.Add(Sub("Moderation context"));
        ContentPanel.Children.Add(Body("For protection cases, use evidence/history tools rather than relying only on a copied line because they preserve more context."));
    }

    /// <summary>
    /// Appends a title and three Sub/Body pairs on chat appearance, timestamps and nickname
    /// colours. The text stresses that these are local display settings.
    /// </summary>
    private void BuildChatDisplayTimestampsNickColoursHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Chat Display, Timestamps & Nick Colours"));
        ContentPanel.Children.Add(Sub("Chat appearance"));
        ContentPanel.Children.Add(Body("Use Options/Appearance and chat-display settings to adjust message text size, timestamps, nickname colouring and readability without changing what is sent to IRC."));
        ContentPanel.Children.Add(Sub("Timestamps"));
        // The /timestamp command is mentioned here only as text. The method does nothing to check
        // that the command exists.
        ContentPanel.Children.Add(Body("Turn timestamps on or off in settings, or use /timestamp for a quick display change."));
        ContentPanel.Children.Add(Sub("Nickname colours"));
        ContentPanel.Children.Add(Body("Nickname colours are a local visual aid. If a theme makes names hard to read, adjust theme/contrast or nickname-colour behaviour."));
    }

    /// <summary>
    /// Appends a title and three Sub/Body pairs separating notification sounds from text-to-speech,
    /// plus a pair on reducing noise.
    /// </summary>
    private void BuildSoundsSpeechTextToSpeechHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Sounds, Speech & Text-to-Speech"));
        ContentPanel.Children.Add(Sub("Notification sounds"));
        ContentPanel.Children.Add(Body("Options controls notification sounds for attention events such as mentions/highlights. Channel/profile settings can further reduce notifications where supported."));
        ContentPanel.Children.Add(Sub("Speech / TTS"));
        ContentPanel.Children.Add(Body("Text-to-speech can read supported notifications/messages aloud. Configure speech separately from ordinary notification sounds."));
        ContentPanel.Children.Add(Sub("Too noisy"));
        ContentPanel.Children.Add(Body("Use mute/snooze, notification settings or a quieter Status Profile instead of permanently disabling everything."));
    }

    /// <summary>
    /// Appends a title and three Sub/Body pairs on logging, encrypted logs, and retention or
    /// cleanup.
    /// </summary>
    private void BuildLoggingEncryptedLogsRetentionHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Logging, Encrypted Logs & Retention"));
        ContentPanel.Children.Add(Sub("Conversation logging"));
        ContentPanel.Children.Add(Body("Logging saves supported IRC conversation/activity locally for later review. Control it from Options and, where available, per-channel settings."));
        ContentPanel.Children.Add(Sub("Encrypted logs"));
        ContentPanel.Children.Add(Body("If encrypted logging is enabled, TorreTia protects stored log data using the app's encrypted-log option. Keep normal backups of data you care about."));
        ContentPanel.Children.Add(Sub("Retention and cleanup"));
        // The last paragraph limits what local cleanup removes. If cleanup gains new reach, this
        // wording must be revised by hand.
        ContentPanel.Children.Add(Body("Use Local Data, Log Viewer and Privacy Dashboard to review and clear/prune local history. This does not remove copies held by servers, bouncers or other users."));
    }

    /// <summary>
    /// Appends a title and three Sub/Body pairs covering backup, restore or import, and the
    /// narrower network-only export.
    /// </summary>
    private void BuildBackupRestoreImportExportHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Backup, Restore, Import & Export"));
        ContentPanel.Children.Add(Sub("Backup"));
        ContentPanel.Children.Add(Body("Use TorreTia's backup/export tools before major changes or when moving important settings. Store the backup somewhere recoverable."));
        ContentPanel.Children.Add(Sub("Restore / import"));
        ContentPanel.Children.Add(Body("Use the matching restore/import option for the data you exported. Review passwords and local paths afterward on a different computer."));
        ContentPanel.Children.Add(Sub("Network-only export"));
        ContentPanel.Children.Add(Body("Network Settings also provides import/export for saved network configuration when you do not need a full application-data backup."));
    }

    /// <summary>
    /// Appends a title and three Sub/Body pairs on incoming DCC offers, the transfer window, and
    /// the save folder setting.
    /// </summary>
    private void BuildDownloadsFileTransfersSaveFolderHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Downloads, File Transfers & Save Folder"));
        ContentPanel.Children.Add(Sub("Incoming DCC files"));
        ContentPanel.Children.Add(Body("When someone offers a DCC file, TorreTia shows an offer window so you can accept or decline it. Only accept expected files from senders you trust."));
        ContentPanel.Children.Add(Sub("Transfers"));
        ContentPanel.Children.Add(Body("The transfer window shows progress and lets you cancel an active transfer. Completed downloads can be opened from the saved location or folder."));
        ContentPanel.Children.Add(Sub("Save location"));
        ContentPanel.Children.Add(Body("Set the download/file-transfer folder in Options when you want received files stored elsewhere."));
    }

    /// <summary>
    /// Appends a title and three Sub/Body pairs on pasting text, pasting images, and checks before
    /// uploading.
    /// </summary>
    private void BuildClipboardPasteImageSendingHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Clipboard, Paste & Image Sending"));
        ContentPanel.Children.Add(Sub("Paste text"));
        ContentPanel.Children.Add(Body("Ctrl+V pastes text into the message editor. Multiline pasted text remains an editable draft until you send it."));
        ContentPanel.Children.Add(Sub("Paste an image"));
        // Image pasting is described as depending on two conditions: the upload feature is enabled
        // and its agreement is accepted. This text does not check either one.
        ContentPanel.Children.Add(Body("When Screenshot Upload/Moss Uploads is enabled and its safety agreement accepted, pasting an image can offer the image-upload workflow."));
        ContentPanel.Children.Add(Sub("Before uploading"));
        ContentPanel.Children.Add(Body("Check Upload Confirmation and make sure the image is appropriate for a public/shareable URL. Keep uploads disabled if you only want ordinary clipboard text."));
    }

    /// <summary>
    /// Appends a title and three Sub/Body pairs on per-channel settings, saving them, and why
    /// alerts can still arrive from global rules.
    /// </summary>
    private void BuildChannelNotificationsPerChannelSettingsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Channel Notifications & Per-Channel Settings"));
        ContentPanel.Children.Add(Sub("Different settings per channel"));
        ContentPanel.Children.Add(Body("Channel Settings can store supported per-channel choices such as profile/notification behaviour, logging, translation and Now Playing behaviour."));
        ContentPanel.Children.Add(Sub("Save changes"));
        ContentPanel.Children.Add(Body("Select the channel, open Channel Settings, change the relevant options, then confirm with OK/Save so the setting persists."));
        ContentPanel.Children.Add(Sub("Still receiving alerts"));
        ContentPanel.Children.Add(Body("Check both the channel setting and global Notifications/Status Profile settings because global highlight rules can also create attention."));
    }

    /// <summary>
    /// Appends a title and three Sub/Body pairs separating the visible nickname, the services
    /// account, and alias history for other users.
    /// </summary>
    private void BuildNicknameIdentityAccountChangesHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Nickname, Identity & Account Changes"));
        ContentPanel.Children.Add(Sub("Changing nick"));
        ContentPanel.Children.Add(Body("Use /nick <newname> or the relevant nickname control. TorreTia updates the active identity when the network confirms the change."));
        ContentPanel.Children.Add(Sub("Services account"));
        ContentPanel.Children.Add(Body("Your services account is separate from the visible nickname. Identify through SASL or Services where supported so account-aware information can show the authenticated account."));
        ContentPanel.Children.Add(Sub("Other users"));
        ContentPanel.Children.Add(Body("Alias history is advisory. Use current WHOIS/account information when identity matters, especially on shared hosts or bouncers."));
    }

    /// <summary>
    /// Appends a title and three Sub/Body pairs on how join, part, quit, kick and mode events are
    /// shown and reviewed.
    /// </summary>
    private void BuildJoinPartQuitModeEventDisplayHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Join, Part, Quit & Mode Event Display"));
        ContentPanel.Children.Add(Sub("Channel events"));
        ContentPanel.Children.Add(Body("TorreTia can display joins, parts, quits, kicks and mode changes alongside normal channel conversation. These are IRC events, not messages sent by the user."));
        ContentPanel.Children.Add(Sub("Review later"));
        ContentPanel.Children.Add(Body("Activity Timeline and Away Event Digest provide a focused way to review event-heavy periods without scrolling through every chat line."));
        ContentPanel.Children.Add(Sub("Display preferences"));
        ContentPanel.Children.Add(Body("Use available chat/conversation display options when you want less event noise. Relevant protection evidence can still be reviewed separately."));
    }

    /// <summary>
    /// Appends a title and three Sub/Body pairs for server notices, operator traffic options and
    /// WALLOPS. The middle paragraph is by far the longest Body in these topics.
    /// </summary>
    private void BuildServerNoticesWallopsIrcOpTrafficHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Server Notices, WALLOPS & IRCop Traffic"));
        ContentPanel.Children.Add(Sub("Server notices"));
        ContentPanel.Children.Add(Body("IRC servers can send notices and status traffic that are not normal channel messages. Operators may receive much more after /oper."));
        ContentPanel.Children.Add(Sub("IRCop traffic options"));
        // This literal holds non-ASCII characters: arrow separators and curly single quotes around
        // an option label. The source file's encoding must keep them intact. The quoted label and
        // the list of utility buffers only match the Options window as long as those names stay
        // the same.
        ContentPanel.Children.Add(Body("Use IRC Operator Traffic/notice options to control how supported operator/server traffic is shown so routine notices do not overwhelm conversations. Options → Notices also has ‘Show special/output buffers as quick-access buttons in the top toolbar’. When enabled, already-open utility buffers such as WHOIS, Mentions, Notices, RWHO Results, IRC Operator Log, Server Connections, Oper Monitor, Oper Notices, WALLOPS, Notify and Away Log move from the left sidebar into compact buttons in the spare top-toolbar area. WHOIS is ordered first in that utility strip. They are not duplicated in both places. By default the strip follows the current IRC connection, which avoids duplicate-looking Oper Log/Server Connections buttons when you are opered on several connections. Options → Notices → Top utility buttons can instead show All connections; in that mode each button includes its network name. Unread utility buffers light up with the theme's unread colour and show an unread count until opened. Clicking one switches directly to that buffer; channels and private messages stay in the normal sidebar."));
        ContentPanel.Children.Add(Sub("WALLOPS"));
        // This paragraph also uses curly quotes around an option label. Like the text above, it
        // restates settings names by hand, so renaming the option in Options means editing this
        // string as well.
        ContentPanel.Children.Add(Body("WALLOPS is operator/network notice traffic. Under Options → Notices → IRC operator traffic, enable ‘Put received WALLOPS in a dedicated WALLOPS tab’ to keep it separate from Status and other operator communications. /wallops sends one only when the server permits your current privileges."));
    }

    /// <summary>
    /// Appends a title and three Sub/Body pairs on remote media privacy, routing media through a
    /// local anonymity proxy, and unknown links. The second pair states that the IRC connection
    /// itself is not routed.
    /// </summary>
    private void BuildTorProxyPrivateMediaLoadingHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Tor, Proxy & Private Media Loading"));
        ContentPanel.Children.Add(Sub("Media privacy"));
        ContentPanel.Children.Add(Body("Opening remote images/media can contact an external site. Use media/privacy options when you prefer not to load every remote item automatically."));
        ContentPanel.Children.Add(Sub("Tor-assisted viewing"));
        ContentPanel.Children.Add(Body("Where enabled and available, TorreTia can route supported media retrieval through its configured local Tor path. This does not automatically route your IRC connection through Tor."));
        ContentPanel.Children.Add(Sub("Unknown links"));
        ContentPanel.Children.Add(Body("Treat unknown links/media as external content. You can keep previews disabled and open only items you choose."));
    }

    /// <summary>
    /// Appends a title and three Sub/Body pairs pointing readers to Ctrl+F search, the broad
    /// feature maps, and the Slash Commands reference.
    /// </summary>
    private void BuildFindingFeaturesSettingsCommandsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Finding Features, Settings & Commands"));
        ContentPanel.Children.Add(Sub("Search Help first"));
        // The example search words are just text in the literal. Nothing here registers them as
        // keywords.
        ContentPanel.Children.Add(Body("Press Ctrl+F in Help and type the ordinary name of a feature, such as spellchecker, ban, ZNC, screenshot, alias, DCC or notification."));
        ContentPanel.Children.Add(Sub("Feature Index"));
        ContentPanel.Children.Add(Body("Feature Index and Window & Feature Directory are broad maps when you know what you want to do but not which menu/window contains it."));
        ContentPanel.Children.Add(Sub("Commands"));
        ContentPanel.Children.Add(Body("Search a slash command by name, with or without the leading /. Slash Commands shows syntax, explanation and examples for supported commands."));
    }

    /// <summary>
    /// Appends a title and four Sub/Body pairs for the Dashboard's local AI setup, creating
    /// summaries, troubleshooting, and clearing a result. The button captions are quoted as plain
    /// words inside the body text.
    /// </summary>
    private void BuildDashboardAiSetupChannelSummariesHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Dashboard: AI Setup & Channel Summaries"));
        ContentPanel.Children.Add(Sub("Set up local AI"));
        // The sentence gives an order of steps: check availability, install or download if needed,
        // then Save AI settings. The text also says settings changes need that final save.
        ContentPanel.Children.Add(Body("Open Dashboard and use Check AI to see whether the configured local AI service is available. Install Ollama and Download model are setup shortcuts when local AI is not yet ready. After changing the AI options, choose Save AI settings."));
        ContentPanel.Children.Add(Sub("Create a summary"));
        ContentPanel.Children.Add(Body("Refresh activity first when you want the newest available activity. Select the material you want and choose Summarise selected, or use Summarise everything for the available channel material. Summarise person focuses the summary on one person."));
        ContentPanel.Children.Add(Sub("If AI does not work"));
        ContentPanel.Children.Add(Body("Use Check AI again and read the status shown by Dashboard. Confirm Ollama is running and the selected model has been downloaded. AI summaries are optional; ordinary IRC, history and search features continue to work without them."));
        ContentPanel.Children.Add(Sub("Clear result"));
        // The text states that clearing affects only the displayed summary, not stored messages or
        // logs. If Clear result ever deletes more, this sentence must change.
        ContentPanel.Children.Add(Body("Clear result removes the generated summary from the Dashboard display. It does not delete the underlying channel messages or logs."));
    }

    /// <summary>
    /// Appends a title and four Sub/Body pairs on the Dashboard link list, ignore rules, refresh
    /// and clear, and the health or statistics panels.
    /// </summary>
    private void BuildDashboardLinksActivityStatisticsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Dashboard: Links, Activity & Statistics"));
        ContentPanel.Children.Add(Sub("Link list"));
        ContentPanel.Children.Add(Body("Dashboard collects supported links from conversation activity. Select a link and use Open link, Copy URL, Go to buffer, Bookmark or Remove link. Go to buffer returns to the conversation location associated with the item when that context is available."));
        ContentPanel.Children.Add(Sub("Ignore unwanted links"));
        // Four ignore scopes are listed: exact URL, domain, nickname, and URL in the current
        // channel. The text must track the Dashboard link context menu if scopes are added or
        // removed.
        ContentPanel.Children.Add(Body("Right-click a Dashboard link to ignore that exact URL, its domain, links from that nickname, or that URL only in the current channel. Ignored links opens the list where those rules can be removed later."));
        ContentPanel.Children.Add(Sub("Refresh and clear"));
        ContentPanel.Children.Add(Body("Refresh links rebuilds the visible link list. Clear all removes the collected Dashboard link entries after confirmation; it does not remove messages from IRC or other users."));
        ContentPanel.Children.Add(Sub("Health and statistics"));
        ContentPanel.Children.Add(Body("Refresh health and Refresh stats update the Dashboard's current status/statistics panels. Use the dedicated Connection Health or protection/history windows when you need more detail."));
    }

    /// <summary>
    /// Appends a title and four Sub/Body pairs describing how channel overrides relate to global
    /// protection settings, templates, .mossprotect import and export, and the three ways to leave
    /// the window.
    /// </summary>
    private void BuildChannelProtectionOverridesTemplatesImportExportHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Channel Protection: Overrides, Templates & Import/Export"));
        ContentPanel.Children.Add(Sub("Global settings and channel overrides"));
        ContentPanel.Children.Add(Body("Channel Protection normally starts from the global protection settings. Create override makes channel-specific settings. Copy from copies another available configuration into the current channel override, and Remove override returns the channel to inherited/global behaviour."));
        ContentPanel.Children.Add(Sub("Templates"));
        ContentPanel.Children.Add(Body("Apply template fills protection settings from a predefined starting point. Review the resulting settings before saving because the template is a starting configuration, not a decision about what is appropriate for every channel."));
        ContentPanel.Children.Add(Sub("Export .mossprotect"));
        ContentPanel.Children.Add(Body("Export .mossprotect creates a portable protection configuration. Import .mossprotect loads one for review. Importing does not mean you should immediately enforce it; check its thresholds, exceptions and actions first."));
        ContentPanel.Children.Add(Sub("Save"));
        // Three closing buttons are described: Apply changes keeps the window open, Save & close
        // applies and closes, and Cancel drops unapplied edits. The text does not cover any other
        // closing path.
        ContentPanel.Children.Add(Body("Apply changes keeps the window open after applying the current edits. Save & close applies them and closes the window. Cancel discards edits that have not been applied."));
    }

    /// <summary>
    /// Appends a title and four Sub/Body pairs on the protection test tools, action lists, word and
    /// channel lists, and prefix and exception maintenance. It ends this group of topics.
    /// </summary>
    private void BuildChannelProtectionTestingRulesActionsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Channel Protection: Testing Rules & Actions"));
        ContentPanel.Children.Add(Sub("Test before enforcing"));
        // Four test buttons are named, and the text advises using them before switching a channel
        // from Simulation to Enforce.
        ContentPanel.Children.Add(Body("Use Test nickname, Test identity, Test message and Test exception to check how the current protection configuration treats sample input. These tests are useful before changing a live channel from Simulation to Enforce."));
        ContentPanel.Children.Add(Sub("Actions"));
        ContentPanel.Children.Add(Body("Actions opens the protection action list for a rule or protection area. You can edit the response, add actions manually, or choose a reusable entry from the Action Library where offered."));
        ContentPanel.Children.Add(Sub("Words and channels"));
        // The combination-editor sentence says a rule can require several distinct configured
        // words to match. Keep this in step with the editor if its matching rule changes.
        ContentPanel.Children.Add(Body("Words opens the word/rule list for protections that scan message content. Channels opens the channel list used by protections that match channel names. Combination editors can require several distinct configured words before a rule matches."));
        ContentPanel.Children.Add(Sub("Prefixes and exceptions"));
        ContentPanel.Children.Add(Body("Add prefix and Remove prefix maintain configured nickname-prefix rules where supported. Exception tests should be used to make sure trusted hosts/users are excluded as intended before enforcement is enabled."));
    }
}
