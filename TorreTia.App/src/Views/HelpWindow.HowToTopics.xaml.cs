/*
 * Fills the help window's ContentPanel with how-to topics, one method per topic, covering setup,
 * add-ons, channel protection, user lists, ZNC recovery, drafts, filters and connection settings.
 * Each method appends to ContentPanel.Children in a fixed sequence: the TopicTitle result first,
 * then each Sub result followed by one or more Body results, so the order of the Add calls is the
 * order a reader sees. The methods share only ContentPanel and the three helpers TopicTitle, Sub
 * and Body. None of them clears the panel, so a topic stands alone only if ContentPanel was empty
 * before the call; otherwise it stacks below what was already there.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;

namespace TorreTia.App.Views;

public partial class HelpWindow : Window
{
    /// <summary>
    /// Adds the first-run topic as a title and three heading/paragraph pairs, in order: first
    /// start, existing installation, test profile. Screen names such as Welcome/Getting Started and
    /// Backup/Restore appear only inside string literals, so renaming those screens elsewhere
    /// leaves this wording unchanged until it is edited here.
    /// </summary>
    private void BuildFirstRunWelcomeCleanInstallationHelp()
    {
        ContentPanel.Children.Add(TopicTitle("First Run, Welcome & Clean Installation"));
        ContentPanel.Children.Add(Sub("First start"));
        ContentPanel.Children.Add(Body("On a clean installation, use the Welcome/Getting Started flow to add or edit a network, choose your nickname and connect. Optional add-ons can be enabled later rather than all at once."));
        ContentPanel.Children.Add(Sub("Existing installation"));
        ContentPanel.Children.Add(Body("When upgrading, TorreTia normally keeps your user data/settings. Use Backup/Restore before major changes if you want a recovery copy."));
        ContentPanel.Children.Add(Sub("Test profile"));
        ContentPanel.Children.Add(Body("For development/testing, the separate Test Profile keeps its own settings, logs, history and other writable data so you can test a new build without mixing it with your normal TorreTia profile."));
    }

    /// <summary>
    /// The names of these methods do not set where a topic appears. Only the order of the
    /// calls does.
    /// </summary>
    private void BuildAutoWhoisOnJoinHelp()
    {
        // Every topic begins with its title. Each Body paragraph then belongs visually to the Sub
        // heading added just before it, so moving one Add line without its partner separates a
        // paragraph from its heading.
        ContentPanel.Children.Add(TopicTitle("Auto-WHOIS on Join"));
        ContentPanel.Children.Add(Sub("What it does"));
        ContentPanel.Children.Add(Body("When enabled, TorreTia can request WHOIS information for people as they join so User Cards, People & Notes and identity information fill in sooner."));
        ContentPanel.Children.Add(Sub("Turn it on or off"));
        ContentPanel.Children.Add(Body("Open Add-ons and enable Auto-WHOIS on Join. Disable it if you prefer fewer background WHOIS requests."));
        ContentPanel.Children.Add(Sub("Delayed replies"));
        // /whois nick is literal text inside the paragraph. Nothing in this method sends a
        // command.
        ContentPanel.Children.Add(Body("Background WHOIS replies are handled quietly where possible. Open a User Card or run /whois nick when you want to request the information yourself."));
    }

    /// <summary>
    /// Builds the user-card topic: how to open a card, what it may show, then a caution. The
    /// closing identity-caution pair qualifies the alias information listed in the pair before it,
    /// so the two should stay together if the topic is reordered.
    /// </summary>
    private void BuildNickHoverUserCardsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Nick Hover & User Cards"));
        ContentPanel.Children.Add(Sub("Open a card"));
        ContentPanel.Children.Add(Body("Hover or click an interactive nickname where supported to see quick user information. Pin/open the full User Card when you want to keep it visible."));
        ContentPanel.Children.Add(Sub("What you may see"));
        ContentPanel.Children.Add(Body("Cards can show current nick/ident/host, account or IRC operator information, common channels, saved notes, local time and known aliases when that information is available."));
        ContentPanel.Children.Add(Sub("Identity caution"));
        ContentPanel.Children.Add(Body("Alias and repeat-offender information is advisory. Shared hosts, gateways and bouncers can be used by many people, so review the evidence before treating two identities as the same person."));
    }

    /// <summary>
    /// Auto-away topic in three pairs: going away automatically, changing nick while away, and
    /// returning. The return paragraph packs /back, the moon button, the Away Event Digest and the
    /// operator exclusion list into a single Body string, so a change to any of those features
    /// means editing that one literal.
    /// </summary>
    private void BuildAutoAwayAwayNicknameHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Auto-Away & Away Nickname"));
        ContentPanel.Children.Add(Sub("Automatic away"));
        ContentPanel.Children.Add(Body("Options → Away can mark you away after a chosen period of inactivity and can warn you shortly before it happens."));
        ContentPanel.Children.Add(Sub("Away nickname"));
        ContentPanel.Children.Add(Body("If you enable an away nickname/suffix, TorreTia can change your nick while away and restore the original nick when you return where the network permits it."));
        ContentPanel.Children.Add(Sub("Return"));
        ContentPanel.Children.Add(Body("Use /back or the Away/Back moon button. Returning also ends the local away session and can show the Away Event Digest for channel activity collected while you were away. If away deop/re-op is enabled, channels in the Away operator exclusion list are left untouched."));
    }

    /// <summary>
    /// Screenshot and Moss Uploads topic. The pairs follow the order a user acts in: enable the
    /// add-on and accept the safety rules, upload, then the privacy note. The shortcuts
    /// Ctrl+Shift+S and Ctrl+V are plain text, so changing the real key bindings does not update
    /// them.
    /// </summary>
    private void BuildScreenshotUploadsMossUploadsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Screenshot Uploads / Moss Uploads"));
        ContentPanel.Children.Add(Sub("Enable first"));
        ContentPanel.Children.Add(Body("Open Add-ons → Screenshot Upload. Moss Uploads is disabled by default and requires acceptance of the Moss Uploads safety rules before it can be used."));
        ContentPanel.Children.Add(Sub("Upload"));
        ContentPanel.Children.Add(Body("Use the camera button, Ctrl+Shift+S, or paste an image with Ctrl+V when image upload is enabled. TorreTia uploads the image and inserts a shareable link into the message input."));
        ContentPanel.Children.Add(Sub("Privacy"));
        ContentPanel.Children.Add(Body("Treat uploaded links as shareable/public to anyone who receives the URL. Only upload material you have the right and permission to share."));
    }

    /// <summary>
    /// Media preview topic in three pairs: what previews do, how to switch them off, and when to
    /// open a link in a browser. The Tor proxy is mentioned only as something that applies when
    /// configured.
    /// </summary>
    private void BuildMediaPreviewsPrivacyHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Media Previews & Privacy"));
        ContentPanel.Children.Add(Sub("What previews do"));
        ContentPanel.Children.Add(Body("TorreTia can preview supported image, video and web links so you can inspect media without manually opening every URL."));
        ContentPanel.Children.Add(Sub("Control previews"));
        ContentPanel.Children.Add(Body("Use the media/privacy options or Add-ons settings to disable previews you do not want. Some preview features can use privacy tools such as the local Tor proxy when configured."));
        ContentPanel.Children.Add(Sub("Open externally"));
        ContentPanel.Children.Add(Body("Only open a link in your browser when you trust the destination. A preview is not a guarantee that a remote site is safe."));
    }

    /// <summary>
    /// Voice to Text topic in three pairs: enable, use, troubleshoot. The enable paragraph is a
    /// single sentence naming the add-on. The troubleshooting pair comes last, after the normal
    /// usage steps.
    /// </summary>
    private void BuildVoiceToTextHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Voice to Text"));
        ContentPanel.Children.Add(Sub("Enable"));
        ContentPanel.Children.Add(Body("Open Add-ons and enable Voice to Text."));
        ContentPanel.Children.Add(Sub("Use it"));
        ContentPanel.Children.Add(Body("Use the microphone/voice control beside the message input, speak, then review the recognised text before sending it to IRC."));
        ContentPanel.Children.Add(Sub("If it does not work"));
        ContentPanel.Children.Add(Body("Check Windows microphone permission and the selected input device, then disable/re-enable the add-on. You can always type the message normally instead."));
    }

    /// <summary>
    /// Now Playing topic. It separates showing the detected track from announcing it to channels,
    /// and its last pair says the feature can stay on without sending anything to IRC.
    /// </summary>
    private void BuildNowPlayingAutoAnnounceHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Now Playing Auto-Announce"));
        ContentPanel.Children.Add(Sub("Now Playing"));
        ContentPanel.Children.Add(Body("Now Playing can show the current media track TorreTia detects from supported players or the Browser Companion."));
        ContentPanel.Children.Add(Sub("Automatic announcements"));
        ContentPanel.Children.Add(Body("If you enable automatic channel announcements, choose the channels carefully so track changes do not become unwanted chat/flood."));
        ContentPanel.Children.Add(Sub("Manual use"));
        ContentPanel.Children.Add(Body("You can keep Now Playing enabled for your own status display without automatically sending anything to IRC."));
    }

    /// <summary>
    /// Fun add-on topic. The command names slap, dice/roll, coin, 8ball, fortune, excuse and dad
    /// joke are listed as text in one Body string. Adding or removing a fun command elsewhere does
    /// not change this list.
    /// </summary>
    private void BuildSlapSystemFunAddonsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Slap System & Fun Add-ons"));
        ContentPanel.Children.Add(Sub("Optional features"));
        ContentPanel.Children.Add(Body("Slap System and Fun Add-ons are optional and may be disabled on a fresh installation."));
        ContentPanel.Children.Add(Sub("Use"));
        ContentPanel.Children.Add(Body("Enable them from Add-ons, then use the related commands/actions such as slap, dice/roll, coin, 8ball, fortune, excuse, dad joke or text effects."));
        ContentPanel.Children.Add(Sub("Channel etiquette"));
        ContentPanel.Children.Add(Body("These commands send visible chat/actions. Use them only where the channel permits them and avoid repeated use that could be treated as flooding."));
    }

    /// <summary>
    /// Operator-alerts topic in three pairs: purpose, how to enable it, and how to reduce noise.
    /// The final paragraph also states that the add-on grants no operator privileges.
    /// </summary>
    private void BuildIrcOperatorAlertsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("IRC Operator Alerts"));
        ContentPanel.Children.Add(Sub("Purpose"));
        ContentPanel.Children.Add(Body("IRC Operator Alerts is an optional add-on for users who need extra visibility of operator/network events."));
        ContentPanel.Children.Add(Sub("Enable"));
        ContentPanel.Children.Add(Body("Open Add-ons and enable IRCop Alerts. The information available depends on your IRC network and privileges."));
        ContentPanel.Children.Add(Sub("Noise control"));
        ContentPanel.Children.Add(Body("If operator traffic becomes too busy, adjust the IRC operator traffic/notice settings or disable the add-on. It does not grant operator privileges."));
    }

    /// <summary>
    /// Protection-mode topic. The pairs run Simulation, Enforce, then review. The last paragraph
    /// ties the two modes together by advising that Simulation results and Protection Evidence be
    /// checked before enforcement is enabled.
    /// </summary>
    private void BuildChannelProtectionSimulationVsEnforceHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Channel Protection: Simulation vs Enforce"));
        ContentPanel.Children.Add(Sub("Simulation"));
        ContentPanel.Children.Add(Body("Simulation lets protection rules detect and report what they would do without carrying out the moderation action. Use this when tuning a new rule."));
        ContentPanel.Children.Add(Sub("Enforce"));
        ContentPanel.Children.Add(Body("Enforce mode allows enabled protection rules to carry out their configured actions when the rule matches and you have the required channel/network privileges."));
        ContentPanel.Children.Add(Sub("Review before enabling"));
        ContentPanel.Children.Add(Body("Watch Simulation results and Protection Evidence first. Set sensible thresholds/exceptions, then enable enforcement only for rules you are comfortable allowing to act automatically."));
    }

    /// <summary>
    /// Censor topic. It separates the global display-only swear word list under Chat Display from
    /// the per-channel Censor rules in Channel Protection, then covers masking and reveal. The menu
    /// paths are arrow-separated plain text, not links.
    /// </summary>
    private void BuildCensorWordListsMaskingHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Censor Word Lists & Masking"));
        ContentPanel.Children.Add(Sub("Filtered words"));
        ContentPanel.Children.Add(Body("For display-only masking, use File → Options → Chat Display → Swear words... to edit the global list. Channel Protection → Censor remains separate and is where you configure per-channel detection and moderation actions. Use exact words or broader wildcard matching only as needed so ordinary words are not caught accidentally."));
        ContentPanel.Children.Add(Sub("Mask in chat"));
        // Per this paragraph, a matched four-letter word would appear as ****, one asterisk for
        // each character of the match.
        ContentPanel.Children.Add(Body("When File → Options → Chat Display → Mask filtered swear / censor words in chat is enabled, TorreTia can display a matched word as the same number of * characters in normal chat and Simulation output."));
        ContentPanel.Children.Add(Sub("Reveal"));
        ContentPanel.Children.Add(Body("Click the masked word to reveal it locally; click again to hide it. Masking changes only the local display and does not change what the person actually sent on IRC."));
    }

    /// <summary>
    /// Nick-flood topic covering three detections in turn: one identity, one host or several users,
    /// and clones among current members. The clone paragraph repeats the shared-host caution that
    /// also appears in the user-card topic.
    /// </summary>
    private void BuildNickFloodCloneProtectionHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Nick Flood & Clone Protection"));
        ContentPanel.Children.Add(Sub("Individual nick flood"));
        ContentPanel.Children.Add(Body("Detects one live identity changing nick repeatedly within the configured time window."));
        ContentPanel.Children.Add(Sub("Host and mass nick flood"));
        ContentPanel.Children.Add(Body("Host Nick Flood looks for excessive changes associated with one host, while Mass Nick Flood looks for a wider channel attack involving several users."));
        ContentPanel.Children.Add(Sub("Clone protection"));
        ContentPanel.Children.Add(Body("Clone Protection looks at current live membership rather than old aliases. Review Simulation/evidence before enforcing because shared hosts, gateways and bouncers can legitimately contain many users."));
    }

    /// <summary>
    /// Advertising-protection topic. Its third pair separates the Link Library from moderation
    /// rules so that ignoring a link there is not mistaken for configuring protection.
    /// </summary>
    private void BuildLinkChannelAdvertisingProtectionHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Link / Channel Advertising Protection"));
        ContentPanel.Children.Add(Sub("What it watches"));
        ContentPanel.Children.Add(Body("Link/Channel Advertising protection can detect configured unwanted links or channel advertising in channel messages."));
        ContentPanel.Children.Add(Sub("Configure carefully"));
        ContentPanel.Children.Add(Body("Set the rule, exceptions/trusted users and action in Channel Protection. Start in Simulation so normal links or legitimate channel references are not punished."));
        ContentPanel.Children.Add(Sub("Link Library is separate"));
        ContentPanel.Children.Add(Body("The Link Library is for collecting/browsing links you have seen. Ignoring a link in the library is not the same as configuring a moderation rule unless the protection setting says so."));
    }

    /// <summary>
    /// Bad Channel Watch topic. The Join Message Scan paragraph lists the values the scan window
    /// reports: progress, checked items, matches and skipped results.
    /// </summary>
    private void BuildBadChannelWatchJoinMessageScanHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Bad Channel Watch & Join Message Scan"));
        ContentPanel.Children.Add(Sub("Bad Channel Watch"));
        ContentPanel.Children.Add(Body("Bad Channel Watch can flag users associated with channels you have configured as unwanted/suspicious."));
        ContentPanel.Children.Add(Sub("Join Message Scan"));
        ContentPanel.Children.Add(Body("Join Message Scan temporarily observes join-related information/messages to help find configured matches. The scan window shows progress, checked items, matches and skipped results."));
        ContentPanel.Children.Add(Sub("Cancel and review"));
        ContentPanel.Children.Add(Body("You can cancel a scan. Review results before taking action; a match is evidence for you to assess, not proof by itself."));
    }

    /// <summary>
    /// User-list topic covering permanent bans, trusted users and where both are managed. The
    /// closing pair advises keeping rules specific so they do not catch others on a shared host.
    /// </summary>
    private void BuildPermanentBansTrustedUsersHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Permanent Bans & Trusted Users"));
        ContentPanel.Children.Add(Sub("Permanent bans"));
        ContentPanel.Children.Add(Body("User Lists → Permanent Bans stores rules TorreTia can use to recognise a banned user again, including when their current host changes if the saved rule includes an appropriate nickname/identity match."));
        ContentPanel.Children.Add(Sub("Trusted users"));
        ContentPanel.Children.Add(Body("Trusted Users are people/rules you want supported protection features to treat as trusted or exempt where applicable."));
        ContentPanel.Children.Add(Sub("Manage"));
        ContentPanel.Children.Add(Body("Open User Lists to add, edit or remove rules. Keep rules as specific as practical so another person on a shared host is not accidentally affected."));
    }

    /// <summary>
    /// Ignore topic with four pairs instead of the usual three. The display option for hiding
    /// ignored users' channel activity sits between Ignore Everything and Nick Watch because it
    /// extends the Ignore Everything behaviour described just before it.
    /// </summary>
    private void BuildIgnoreUsersNickWatchHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Ignore Users & Nick Watch"));
        ContentPanel.Children.Add(Sub("Ignore Privates"));
        ContentPanel.Children.Add(Body("Use Ignore Privates when you want TorreTia to suppress private-message attention/content from the matching user according to the ignore behaviour."));
        ContentPanel.Children.Add(Sub("Ignore Everything"));
        ContentPanel.Children.Add(Body("Use the stronger Ignore Everything rule when you also want that person's channel messages, notices and CTCP suppressed. Routine channel-state activity such as joins, parts, quits, kicks, nick changes, topic changes and modes/bans still remains visible by default, so you can see what is happening in the room."));
        ContentPanel.Children.Add(Sub("Hide ignored-user channel activity"));
        // The sentence saying the option is off by default is fixed text. If that default changes
        // in Options, this string must be edited to match.
        ContentPanel.Children.Add(Body("Open Options → Chat Display and enable Hide channel activity from ignored users only if you also want those routine membership/moderation lines hidden. It is off by default. This display option applies to ignored-user channel activity; it does not turn the ignore itself on or off."));
        ContentPanel.Children.Add(Sub("Nick Watch"));
        ContentPanel.Children.Add(Body("Nick Watch lets you keep track of selected nicknames. Manage these rules from User Lists and remove them when you no longer need the watch."));
    }

    /// <summary>
    /// Ban-list topic in three pairs: where to open the list, which list to load, and how to remove
    /// entries. Refresh is described as a request to the server, so the list reflects the server's
    /// reply, not a local copy.
    /// </summary>
    private void BuildChannelBanListsExceptionsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Channel Ban Lists & Exceptions"));
        ContentPanel.Children.Add(Sub("Open"));
        ContentPanel.Children.Add(Body("Open Channel Settings → Topic & Bans (or the relevant list controls) while the channel is active."));
        ContentPanel.Children.Add(Sub("Choose a list"));
        ContentPanel.Children.Add(Body("Select Bans (+b), Ban exceptions (+e) or Invite exceptions (+I), then Refresh to request the current list from the server."));
        ContentPanel.Children.Add(Sub("Remove"));
        ContentPanel.Children.Add(Body("Select an entry and use Remove selected, the right-click Remove action, or Delete. You need the channel privileges required by the IRC server to change that list."));
    }

    /// <summary>
    /// ZNC topic, the longest here, with four headings and five paragraphs. The third heading owns
    /// two consecutive Body calls, so the number of Sub calls does not match the number of Body
    /// calls in this method.
    /// </summary>
    private void BuildZncRecoveryPlaybackHelp()
    {
        ContentPanel.Children.Add(TopicTitle("ZNC Recovery & Playback"));
        ContentPanel.Children.Add(Sub("After reconnect/startup"));
        ContentPanel.Children.Add(Body("When using ZNC, TorreTia reconciles current channels and can request available playback/history after the connection is restored. Historical PART/KICK state is never allowed to mutate current membership, but a historical PART or KICK affecting your own nick is shown in the retained channel as [HISTORY] context so you can see why you may no longer be joined."));
        ContentPanel.Children.Add(Sub("If a channel is missing"));
        ContentPanel.Children.Add(Body("Allow recovery/NAMES to finish first. If needed, open/rejoin the channel or use your ZNC channel controls; TorreTia also uses the bouncer channel list as a recovery aid."));
        ContentPanel.Children.Add(Sub("Closed private messages and ZNC playback"));
        ContentPanel.Children.Add(Body("Closing a private message remembers that choice separately for each saved IRC network. By default, historical ZNC playback will not reopen that tab or create unread/desktop alerts. When local logging is enabled, replayed chat is kept in the local log; deliberately opening the conversation restores available history."));
        // This Body has no Sub before it, so it continues under the closed-private-messages
        // heading. The option names are wrapped in single quotes, which need no escaping inside
        // this double-quoted literal; double quotes would need \" escapes.
        ContentPanel.Children.Add(Body("A genuinely new live PM normally reopens the conversation. Change this using Options → Chat Display → 'Do not reopen closed private messages from ZNC playback' and 'Reopen closed private messages for genuinely new live messages'. Use Close PMs in the network sidebar to close read PMs or all PMs; unsent drafts remain open."));
        ContentPanel.Children.Add(Sub("Private messages"));
        // Explains that merged older PM lines are not counted as unread, and gives two reasons
        // history may be absent: it was removed by local retention, or this profile never saw the
        // conversation.
        ContentPanel.Children.Add(Body("Opening or reopening a known PM/query automatically restores recent locally retained PM history when available, including when the first thing that recreates the query is a new incoming PM. Older retained lines are merged around live text without being counted as new/unread activity. Missing history may mean local retention has already removed it or the conversation was never observed by this TorreTia profile."));
    }

    /// <summary>
    /// Draft topic in three pairs: per-conversation drafts, clearing after a send, and recovering
    /// stuck text. The last paragraph asks the user to report the steps that led to the problem.
    /// </summary>
    private void BuildConversationDraftsMessageInputRecoveryHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Conversation Drafts & Message Input Recovery"));
        ContentPanel.Children.Add(Sub("Drafts"));
        ContentPanel.Children.Add(Body("TorreTia remembers unsent text per conversation so switching channels/queries does not normally lose what you were typing."));
        ContentPanel.Children.Add(Sub("After sending"));
        ContentPanel.Children.Add(Body("A successful send clears the originating editor and draft. Multiline/wrapped input is normal; it should not leave the sent text behind afterward."));
        ContentPanel.Children.Add(Sub("If text gets stuck"));
        ContentPanel.Children.Add(Body("Switch away and back or clear/retype the draft, then report the sequence that caused it. Tab completion and nick cycling should continue to work after the input is cleared."));
    }

    /// <summary>
    /// Filter topic describing the three sidebar views in turn: Unread Only, @ Only and Active. The
    /// Active paragraph says Reset Active clears only the session view and deletes no chat or
    /// history.
    /// </summary>
    private void BuildUnreadMentionsActiveFiltersHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Unread, Mentions & Active Filters"));
        ContentPanel.Children.Add(Sub("Unread Only"));
        ContentPanel.Children.Add(Body("Shows conversations waiting for unread activity. The currently selected conversation can remain visible while you are reading it even after its unread state clears."));
        ContentPanel.Children.Add(Sub("@ Only"));
        ContentPanel.Children.Add(Body("Filters for conversations with mention/highlight attention. Use Next Mention to jump through waiting mentions."));
        ContentPanel.Children.Add(Sub("Active"));
        ContentPanel.Children.Add(Body("Shows conversations that have had session activity. Use Reset Active for the current network or all networks when you want to start that session view again; it does not delete chat/history."));
    }

    /// <summary>
    /// Connection topic in three pairs: TLS, SASL, and troubleshooting a failed connection. Port
    /// 6697 is given as an example of a common IRC TLS port, and the text tells the user to match
    /// the secure-connection option to it.
    /// </summary>
    private void BuildTlsSslSaslConnectionsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("TLS, SSL & SASL Connections"));
        ContentPanel.Children.Add(Sub("Secure connection"));
        ContentPanel.Children.Add(Body("In Network Settings, enable TLS/SSL for servers that provide a secure IRC connection and use the port supplied by that network. If the network gives you a TLS port such as 6697, make sure the secure-connection option matches it."));
        ContentPanel.Children.Add(Sub("SASL"));
        ContentPanel.Children.Add(Body("SASL can identify you during connection when the network supports it. Enter the account name and password supplied or registered with that network, then save the network settings."));
        ContentPanel.Children.Add(Sub("If connection fails"));
        ContentPanel.Children.Add(Body("Check the host, port, TLS setting and SASL details first. Connection Diagnostics can help distinguish a server/port problem from an authentication problem."));
    }

    /// <summary>
    /// Final topic in this set: auto-join lists, saved startup commands, and a note on bouncers.
    /// The ZNC pair points back to bouncer recovery, which is described in the ZNC topic above.
    /// </summary>
    private void BuildAutoJoinStartupCommandsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Auto-Join & Startup Commands"));
        ContentPanel.Children.Add(Sub("Auto-join channels"));
        ContentPanel.Children.Add(Body("Add channels to the network's Auto-Join list when you want TorreTia to join them automatically after that network connects."));
        ContentPanel.Children.Add(Sub("Startup commands"));
        ContentPanel.Children.Add(Body("Network Settings can run saved commands after connection. Use only commands you would be comfortable typing manually after connecting."));
        ContentPanel.Children.Add(Sub("Bouncers"));
        ContentPanel.Children.Add(Body("When ZNC already keeps you joined, avoid duplicating unnecessary JOIN/startup commands. Let TorreTia's bouncer recovery reconcile channels that already exist."));
    }
}
