/*
 * Fills the help window's ContentPanel with the text of moderation, protection and IRC-operator
 * help topics, one private method per topic. Every method builds its page the same way: one
 * TopicTitle call for the page heading, then Sub headings, each followed by one or more Body
 * paragraphs, all appended to ContentPanel.Children in call order. The methods share no state
 * beyond ContentPanel and do not call one another. They only add children and never remove any, so
 * running a method twice without clearing the panel leaves two copies of the page stacked
 * together.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorreTia.App.Views;

public partial class HelpWindow : Window
{
    /// <summary>
    /// Builds the scripting troubleshooting page as five Sub/Body pairs. The sections run in a
    /// fix-then-reload order: find the first validation error, reload the corrected script, then
    /// read conflicts, compatibility and diagnostics. Because children are appended in call order,
    /// moving one Sub call without its Body would leave a heading above the wrong paragraph.
    /// </summary>
    private void BuildMslScriptingErrorsReloadAccessRulesHelp()
    {
        ContentPanel.Children.Add(TopicTitle("mSL Scripting: Errors, Reload & Access Rules"));

        ContentPanel.Children.Add(Sub("Validation errors"));
        // The advice to start with the first reported problem rests on the claim that later errors
        // can be knock-on effects of an earlier unbalanced brace or bad expression.
        ContentPanel.Children.Add(Body("When Script Editor or Script Manager reports an error, start with the first reported line/parse problem. A later error can be a side-effect of an earlier missing brace, bad expression or malformed command."));

        ContentPanel.Children.Add(Sub("Reload"));
        // This paragraph tells users that a reload resets in-memory variables and hash tables. Any
        // change to what a reload keeps must be mirrored in this string.
        ContentPanel.Children.Add(Body("After saving a corrected script, use Reload All so TorreTia replaces the previous script engine, timers, menu bindings and hotkeys with the newly validated set. In-memory script variables and hash tables are intentionally reset by a reload unless the script persists and restores them itself."));

        ContentPanel.Children.Add(Sub("Conflicts and runtime errors"));
        // Two severities are described: an alias conflict between enabled scripts is an error,
        // while bad hotkey or menu metadata is only a warning. Runtime errors stay confined to one
        // script and are rate-limited.
        ContentPanel.Children.Add(Body("Two enabled scripts cannot silently own the same alias. Script Manager reports the later conflict as an error. Duplicate or invalid hotkey/menu metadata is ignored with a warning. Ordinary runtime exceptions are isolated to the offending script, and repeated identical event errors are rate-limited so one broken broad handler cannot flood a channel with error lines."));

        ContentPanel.Children.Add(Sub("Compatibility and access"));
        ContentPanel.Children.Add(Body("Compatibility diagnostics explain mSL features TorreTia supports differently or not at all. Access rules limit what a script is permitted to do; if a valid script is blocked from a sensitive action, review its access/permission rule rather than weakening unrelated protections."));

        ContentPanel.Children.Add(Sub("Troubleshooting snapshot"));
        // Tells reporters to remove passwords and tokens before sharing a reproducing script. The
        // wording is shown as it stands, with no check on what users paste.
        ContentPanel.Children.Add(Body("Use Script Manager's diagnostics/troubleshooting information when reporting a scripting problem. Include the smallest script that reproduces it and the exact error text, but remove passwords, tokens and other secrets first."));
    }

    /// <summary>
    /// Explains the display-only global swear mask. The page overlaps with
    /// BuildCensorProtectionVsGlobalDisplayMaskingHelp, which repeats the masking rule and the menu
    /// path, so wording changes here should be matched there.
    /// </summary>
    private void BuildGlobalSwearMaskingSwearWordListHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Global Swear Masking & Swear Word List"));
        ContentPanel.Children.Add(Sub("Where to find it"));
        // The menu path File → Options → Chat Display also appears in the ignore topic and the
        // censor comparison topic. Matching-length masking means a five-letter word is shown as
        // five asterisks.
        ContentPanel.Children.Add(Body("Open File → Options → Chat Display. Enable Mask swear / censor words in chat when you want offensive words hidden locally with matching-length * characters. Choose Swear words... to edit the global list in a separate window."));
        ContentPanel.Children.Add(Sub("What the list does"));
        // Separates this list from Channel Protection: the list never warns, devoices, kicks or
        // bans, and it applies to private conversations as well as channels.
        ContentPanel.Children.Add(Body("The global list is a display feature. Matching words are replaced in TorreTia chat, but the setting does not warn, devoice, kick or ban anyone. It works independently of Channel Protection and can apply in channels and private conversations."));
        ContentPanel.Children.Add(Sub("Editing the list"));
        // States the list format of one word or pattern per line, with wildcard entries allowed.
        ContentPanel.Children.Add(Body("Put one word or pattern on each line. Plain entries are best for normal words; wildcard entries can cover common endings or variations. Keep the list focused so ordinary words are not hidden accidentally."));
    }

    /// <summary>
    /// Builds the nicklist context-menu page covering copying, regular marking and the six Channel
    /// Status mode actions. BuildOperatorModerationFromNicklistHelp describes the same Channel
    /// Status menu by mode letters, so the two pages should stay consistent.
    /// </summary>
    private void BuildNicklistChannelStatusOpHalfopVoiceHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Nicklist Channel Status: Op, Halfop & Voice"));
        ContentPanel.Children.Add(Sub("Right-click a nickname"));
        // One paragraph covers three separate features: Copy Nickname or Ctrl+C, the locally
        // remembered R badge for channel regulars, and the Op through Devoice actions, which
        // depend on network support and the user's privileges.
        ContentPanel.Children.Add(Body("In a channel, right-click a person in the nicklist to access person and channel actions. Copy Nickname copies the raw nick directly to the Windows clipboard; you can also select a person in the People list and press Ctrl+C. Mark as Channel Regular remembers that person locally and shows an R badge beside them on future visits to that channel. Channel Status provides Op, Deop, Halfop, Dehalfop, Voice and Devoice when the network/channel supports those modes and your current privileges allow them."));
        ContentPanel.Children.Add(Sub("Current status matters"));
        // Worked case: for a member who already holds operator status, Op is disabled and Deop
        // stays enabled, so each choice reflects the member's current status.
        ContentPanel.Children.Add(Body("TorreTia uses the member's current channel status when enabling the choices. For example, Op is unavailable for somebody who is already an operator while Deop remains available."));
        ContentPanel.Children.Add(Sub("Halfop support"));
        // Halfop depends on whether the network advertises that mode, so a missing Halfop entry is
        // presented as normal rather than as a fault.
        ContentPanel.Children.Add(Body("Halfop is only offered when the connected IRC network advertises support for that user mode. Networks differ, so a missing Halfop choice is not necessarily an error."));
    }

    /// <summary>
    /// Builds the kick-reason page around three flows. Quick Kick is also mentioned in
    /// BuildOperatorModerationFromNicklistHelp, and both pages describe it as using the configured
    /// default reason.
    /// </summary>
    private void BuildKickBanReasonsDadJokeMessagesHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Kick / Ban Reasons & Dad Joke Messages"));
        ContentPanel.Children.Add(Sub("Quick Kick"));
        // Quick Kick never prompts, so its reason is always the configured default, which may be a
        // joke-style reason when that option is on.
        ContentPanel.Children.Add(Body("Quick Kick performs the kick immediately and uses the configured automatic/default reason. If Dad Joke kick messages are enabled, that can be the joke-style reason."));
        ContentPanel.Children.Add(Sub("Kick..."));
        // A blank Kick... prompt behaves like Quick Kick: the reason falls back to the Dad Joke or
        // default reason.
        ContentPanel.Children.Add(Body("Use Kick... when you want to type your own reason. Leaving the prompt blank falls back to the configured Dad Joke/default reason."));
        ContentPanel.Children.Add(Sub("Kick + Ban"));
        // Gives the order of the Kick + Ban flow, ban mask first and kick message second. A typed
        // message overrides the joke setting; only a blank message uses the automatic reason.
        ContentPanel.Children.Add(Body("Choose Kick + Ban, select the ban mask, then enter the kick message. You can always type a custom message even when Dad Joke messages are enabled; leave it blank only when you want the automatic/default reason."));
    }

    /// <summary>
    /// Builds the ignore page. The key rule is that ignoring hides messages but leaves
    /// channel-state events visible unless a separate option is enabled.
    /// </summary>
    private void BuildIgnoringUsersMessagesVsChannelActivityHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Ignoring Users: Messages vs Channel Activity"));
        ContentPanel.Children.Add(Sub("Default behaviour"));
        // Lists the channel-state events that stay visible by default: joins, parts, quits, kicks,
        // nick changes, topics, modes, bans and unbans.
        ContentPanel.Children.Add(Body("Ignoring a user suppresses the message types selected by the ignore rule. By default it does not hide useful channel-state events, so joins, parts, quits, kicks, nick changes, topic changes, modes, bans and unbans remain visible."));
        // A second Body under the same Default behaviour heading describes the session-only,
        // channel-only game-bot filter. It creates no Ignore entry, which keeps it apart from the
        // ignore rules above.
        ContentPanel.Children.Add(Body("Options → Chat Display also has an optional game-bot auto-hide filter. It learns from repeated live game-like output such as trivia questions/answers, rounds, player prompts and scoring. Detection is session-only and channel-message-only; it does not create a permanent Ignore entry or block PMs."));
        ContentPanel.Children.Add(Sub("Hide their activity too"));
        // States that Hide channel activity from ignored users is off by default. If that default
        // changes, this sentence must change with it.
        ContentPanel.Children.Add(Body("If you deliberately want those events hidden, open File → Options → Chat Display and enable Hide channel activity from ignored users. This option is off by default."));
        ContentPanel.Children.Add(Sub("Why they are separate"));
        ContentPanel.Children.Add(Body("Keeping channel activity visible lets you understand changes to the room even when you do not want to read a person's chat. It is especially useful to channel operators."));
    }

    /// <summary>
    /// Builds the netsplit recovery page. BuildJoinFloodProtectionGenuineMassJoinsHelp makes the
    /// same exclusion claim from the join-flood side, so both pages describe one rule.
    /// </summary>
    private void BuildNetsplitsProtectionRecoveryHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Netsplits & Protection Recovery"));
        ContentPanel.Children.Add(Sub("What TorreTia looks for"));
        // Two detection routes are named: standard split quit reasons, and an inferred split from
        // a sudden group of quits in one channel when no classic split message is sent.
        ContentPanel.Children.Add(Body("A netsplit can make many users quit and then return together. TorreTia recognises standard split reasons and can also infer a likely split from a sudden group of quits in the same channel when the network does not expose a classic split message."));
        ContentPanel.Children.Add(Sub("Returning users are not a join flood"));
        // Returning users are still displayed but are left out of join-flood counts and
        // join-triggered actions during the recovery period.
        ContentPanel.Children.Add(Body("Users remembered as part of that split are treated as returning netjoins during the recovery period. Their joins still display, but they are excluded from join-flood counting and join-triggered protection actions."));
        ContentPanel.Children.Add(Sub("Unrelated users"));
        // The exemption covers only users remembered from the split. A new nick joining during
        // recovery is still counted.
        ContentPanel.Children.Add(Body("A genuinely new user who was not part of the preceding split is not automatically exempted just because they happen to join during recovery."));
    }

    /// <summary>
    /// Builds the page for heuristic nickname scoring and the Test nickname tool.
    /// BuildNicknameEvasionPunctuationLeetspeakHelp describes the normalisation step this scoring
    /// uses.
    /// </summary>
    private void BuildSuspiciousNicknameDetectionTestToolHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Suspicious Nickname Detection & Test Tool"));
        ContentPanel.Children.Add(Sub("Purpose"));
        // Sensitivity sets the score threshold: a nickname matches only when its score reaches the
        // threshold for the chosen sensitivity.
        ContentPanel.Children.Add(Body("Suspicious/random nickname detection scores unusual nickname shapes and selected strong abuse/evasion traits. The configured sensitivity decides the score required before the rule is considered a match."));
        ContentPanel.Children.Add(Sub("Test a nickname"));
        // The test result lists four things: score, trigger threshold, important traits, and
        // whether a blocked pattern also matched.
        ContentPanel.Children.Add(Body("In Channel Protection, enter a nickname in Test a nickname and choose Test nickname. The result shows the score, trigger threshold, important traits and whether a blocked nickname pattern also matched."));
        ContentPanel.Children.Add(Sub("Use Simulation first"));
        // Recommends Simulation before any kick or ban action because the heuristic can produce
        // false positives.
        ContentPanel.Children.Add(Body("Nickname heuristics can have false positives. Use Simulation while tuning sensitivity and patterns, especially before assigning disruptive actions such as kicks or bans."));
    }

    /// <summary>
    /// Builds the evasion page. Its point is that normalisation is used only for comparison, and
    /// blocked patterns remain a separate, exact rule.
    /// </summary>
    private void BuildNicknameEvasionPunctuationLeetspeakHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Nickname Evasion, Punctuation & Leetspeak"));
        ContentPanel.Children.Add(Sub("Evasion-aware comparison"));
        // Normalisation removes simple leetspeak and IRC-valid punctuation inside a word before
        // comparison, and it applies to abuse detection only.
        ContentPanel.Children.Add(Body("For abuse detection only, TorreTia can compare a normalised form of a nickname so simple leetspeak and IRC-valid punctuation inserted inside an abusive word do not automatically defeat the detector."));
        ContentPanel.Children.Add(Sub("The real nickname is preserved"));
        // Makes clear that the person's real nickname is never changed by this comparison.
        ContentPanel.Children.Add(Body("TorreTia does not rename or rewrite the person. Normalisation is only an internal comparison used by suspicious-nickname scoring."));
        ContentPanel.Children.Add(Sub("Blocked patterns stay explicit"));
        // Names the three pattern modes available for blocked nicknames: contains, wildcard and
        // regular expression.
        ContentPanel.Children.Add(Body("Your Blocked nickname patterns remain a separate rule and continue to use the pattern mode you selected. Use those patterns when you need a precise contains, wildcard or regular-expression rule rather than relying on heuristic scoring."));
    }

    /// <summary>
    /// Builds the Repeat Offender page, which frames a match as advice to review history rather
    /// than a verdict. BuildServiceBotsProtectionExclusionsHelp explains which clients are left out
    /// of these matches.
    /// </summary>
    private void BuildRepeatOffenderIntelligenceHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Repeat Offender Intelligence"));
        ContentPanel.Children.Add(Sub("What the advisory means"));
        ContentPanel.Children.Add(Body("Repeat Offender Intelligence compares a joining user's available identity with earlier TorreTia protection evidence. A message such as previous protection cases is an advisory to review the history; it is not proof that the current user should be punished."));
        ContentPanel.Children.Add(Sub("Confidence and match basis"));
        // Ranks match strength: a nickname-only match is weaker than a stable identity match
        // because nicknames can be reused by different people.
        ContentPanel.Children.Add(Body("Read the confidence and match-basis text. A nickname-only match is weaker than a stable identity match and should be treated cautiously because nicknames can be reused by different people."));
        ContentPanel.Children.Add(Sub("Review before acting"));
        // Points to User History and Moderation Evidence, where a past case shows whether it was
        // Simulation or Enforced.
        ContentPanel.Children.Add(Body("Open User History or Moderation Evidence to see the earlier cases, whether they were Simulation or Enforced, and what actually triggered them before taking action."));
    }

    /// <summary>
    /// Builds the service-client exclusion page. The exclusion applies only to Repeat Offender
    /// advisories, not to what is displayed.
    /// </summary>
    private void BuildServiceBotsProtectionExclusionsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Service Bots & Protection Exclusions"));
        ContentPanel.Children.Add(Sub("Network services are different"));
        // The named service clients are examples. The exclusion exists because a service nick
        // could look like an old human nick in local history.
        ContentPanel.Children.Add(Body("Recognised network service/bot clients such as NickServ, ChanServ, OperServ and HOPM-style service clients are excluded from Repeat Offender Intelligence where appropriate. A service nickname can otherwise resemble an old human nickname in local history."));
        ContentPanel.Children.Add(Sub("What still displays"));
        // Service joins, parts, notices and modes keep displaying; only another display setting
        // can hide them.
        ContentPanel.Children.Add(Body("Their joins, parts, notices and channel modes still display normally unless another display setting hides that event type. The exclusion only prevents an inappropriate protection advisory; it does not make service traffic invisible."));
        ContentPanel.Children.Add(Sub("Unknown bots"));
        // A bot-like name alone earns no trust, and users are told to add deliberate exclusions
        // for clients that cannot be recognised.
        ContentPanel.Children.Add(Body("A random bot is not automatically trusted merely because its nickname looks bot-like. Use trusted-user/protection exclusions deliberately for network-specific clients that TorreTia cannot recognise safely."));
    }

    /// <summary>
    /// Builds the OPER login page and says where failures are reported, which ties it to
    /// BuildIrcOperatorLogHelp.
    /// </summary>
    private void BuildOperLoginAuthenticationFailuresHelp()
    {
        ContentPanel.Children.Add(TopicTitle("OPER Login & Authentication Failures"));
        ContentPanel.Children.Add(Sub("Ways to OPER"));
        // Lists three ways to OPER: the command, the Network Settings button, and OPER-on-connect.
        // All three use the per-network name and password.
        ContentPanel.Children.Add(Body("Use /oper <name> <password>, Network Settings → OPER now, or the automatic OPER-on-connect option. All three send the operator name and password supplied for that network."));
        ContentPanel.Children.Add(Sub("If authentication fails"));
        // Offers a diagnostic test: if a raw OPER line works but the normal path fails, the fault
        // is on the client side rather than in the server's oper block.
        ContentPanel.Children.Add(Body("Check the operator name, password and server you are connected to. If the equivalent raw OPER line succeeds but TorreTia's normal OPER path does not, that indicates a client-side problem rather than a bad server oper block."));
        ContentPanel.Children.Add(Sub("Where the failure appears"));
        // Failures go to IRC Operator Log instead of Status, which matches the routing described
        // on the next page.
        ContentPanel.Children.Add(Body("OPER authentication failures and UnrealIRCd OPER_FAILED notices are routed to IRC Operator Log instead of ordinary Status so operator administration does not clutter normal connection messages."));
    }

    /// <summary>
    /// Builds the longest page here, describing which operator traffic leaves Status and which of
    /// four operator buffers receives it when Separate operator traffic is on.
    /// </summary>
    private void BuildIrcOperatorLogHelp()
    {
        ContentPanel.Children.Add(TopicTitle("IRC Operator Log: What Goes There"));
        ContentPanel.Children.Add(Sub("Operator-only traffic"));
        // The whole page body is one string, so editing any rule means finding it inside a single
        // paragraph. The backslash-quote pairs are C# escapes that print literal quotation marks.
        // The relay fallback for Failed-* notices runs in this order: explicit channel target,
        // remembered relay destination, explicitly named channel, #help-relay when open, sole open
        // *-relay channel, and finally IRC Operator Log. The split-mode routing assigns
        // server-link events to Server Connections, kill-type events to Oper Monitor and Global
        // communications to Oper Notices.
        ContentPanel.Children.Add(Body("IRC Operator Log is the dedicated place for operator-focused notices and events that TorreTia recognises, including failed OPER attempts and supported IRCop alert/snomask traffic. DALnet K-Line/BOPM/autokill notices and Global operator/service notices are routed here by their operator-only content, so they do not fall back into Status if a ZNC or server leaves the local +o snapshot briefly out of sync. TorreTia always retains these unmistakable operator events in operator history so an older category preference cannot make them disappear completely after an upgrade. Dedicated operator buffers also participate in the sidebar Active view: when IRC Operator Log, Server Connections, Oper Monitor or Oper Notices receives new live operator traffic, that buffer is marked active and appears automatically even when the sidebar is filtered to Active windows. Use the normal Reset Active command when you want to clear those session activity markers. TorreTia also treats the server's successful OPER reply as authoritative even when the network does not send a separate +o mode line. DALnet server notices such as \"nick is now operator (o)\" are also treated as OPER authentication/state traffic and are kept out of ordinary Status. DALnet/Bahamut CHECK replies, hostname-mask notices, and server-origin \"nick invited nick into channel\" operator notices are likewise kept out of Status; with category splitting enabled, hostname-mask activity goes to Server Connections while CHECK/invite activity stays in IRC Operator Log. If another operator or server KILLs your own IRC session, TorreTia records the KILL there as well, including who issued it and the server-supplied reason, before automatic reconnect begins. When Separate operator traffic is enabled, server-link failures, DALnet/Bahamut *** Routing -- from ... link/synchronisation notices, and connect/disconnect events appear in Server Connections; KILL/K-Line/BOPM/autokill events appear in Oper Monitor; and Global operator communications appear in Oper Notices. DALnet/Bahamut /STATS K K-line table results are also routed to Oper Monitor (or the combined IRC Operator Log when split mode is off) instead of ordinary Status. DALnet Failed message/Failed utf8-message/Failed join/Failed mode/Failed quit_msg notices use their explicit channel target when supplied (for example #help-relay). TorreTia remembers a confirmed *-relay destination for later targetless Failed-* notices on the same logical IRC/ZNC target; otherwise it uses an explicitly named channel, #help-relay when open, or a sole open *-relay channel. It falls back to IRC Operator Log only when no safe relay destination is known."));
        ContentPanel.Children.Add(Sub("Why it is separate from Status"));
        ContentPanel.Children.Add(Body("Status remains useful for connection, registration and ordinary server information. Keeping operator administration in its own log makes both views easier to follow."));
        ContentPanel.Children.Add(Sub("Network differences"));
        // Names the bounded logs/irc-unhandled-numerics.log diagnostic file. If that file path
        // changes, this sentence must change with it.
        ContentPanel.Children.Add(Body("Networks and IRC server packages label operator notices differently. If a particular operator notice still lands in Status, save the exact line when reporting it so its server-specific form can be recognised safely. During the beta, numeric replies the IRC core does not yet recognise are written to the bounded logs/irc-unhandled-numerics.log diagnostic instead of being dumped noisily into Status."));
    }

    /// <summary>
    /// Builds the WHOWAS page. It separates what the server keeps from what the client shows, so
    /// missing fields are described as the server's choice.
    /// </summary>
    private void BuildWhowasHistoricalUserInformationHelp()
    {
        ContentPanel.Children.Add(TopicTitle("WHOWAS: Historical User Information"));
        ContentPanel.Children.Add(Sub("Use /whowas"));
        ContentPanel.Children.Add(Body("Use /whowas <nick> to ask the IRC server for historical information about a nickname that is no longer online or has changed. The amount of retained information is controlled by the server."));
        ContentPanel.Children.Add(Sub("What TorreTia displays"));
        // Extra real-host, IP, account, country and ASN fields appear only when the server sends
        // them. Replies go to the WHOIS window when it is enabled; otherwise they stay in the
        // window where the command was issued, even if the user switches buffers mid-reply.
        ContentPanel.Children.Add(Body("TorreTia shows the useful WHOWAS fields the server returns, including nickname, ident, the recorded/displayed host, real name, server and recorded/logoff time. On UnrealIRCd, IRC operators may also receive the historical real host and IP address, Services account, country and ASN; TorreTia displays those fields when the server sends them. When the dedicated WHOIS window is enabled, manual /whowas replies appear there too; otherwise they stay in the window where you issued the command, even if you change buffers while the multi-line reply is arriving."));
        ContentPanel.Children.Add(Sub("Limits"));
        ContentPanel.Children.Add(Body("WHOWAS is not a permanent identity database. The extra real-host/IP fields are controlled by the IRC server and your privileges. If the server has already discarded the record or does not send a field, TorreTia cannot reconstruct it locally."));
    }

    /// <summary>
    /// Builds the NAMES page. It states that results are shown as the server returns them, with
    /// operator visibility kept and nothing trimmed.
    /// </summary>
    private void BuildNamesFullChannelMemberListHelp()
    {
        ContentPanel.Children.Add(TopicTitle("NAMES: Full Channel Member List"));
        ContentPanel.Children.Add(Sub("Use /names #channel"));
        // Choosing where to display the result: an open channel window receives it; otherwise it
        // stays in the conversation where /names was typed.
        ContentPanel.Children.Add(Body("/names #channel asks the server for its current member list. If that channel is open in TorreTia, the returned list is displayed in the channel; otherwise it remains in the conversation from which you requested it."));
        ContentPanel.Children.Add(Sub("IRCop visibility"));
        ContentPanel.Children.Add(Body("TorreTia displays the names the server actually returns, including any additional visibility your IRC operator privileges provide. It does not intentionally trim the result to only the users visible to an ordinary client."));
        ContentPanel.Children.Add(Sub("Prefixes"));
        // Long lists are split into several readable lines rather than cut short, and rank
        // prefixes follow what the network sends.
        ContentPanel.Children.Add(Body("Operator, halfop, voice and other rank prefixes are preserved according to what the network sends. Long member lists are split into readable lines rather than intentionally truncated."));
    }

    /// <summary>
    /// Builds the input-history page. History is keyed by both conversation and network.
    /// </summary>
    private void BuildInputHistoryUpDownPerConversationHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Input History: Up / Down Per Conversation"));
        ContentPanel.Children.Add(Sub("Recall what you typed"));
        ContentPanel.Children.Add(Body("Press Up in the message box to recall earlier lines and Down to move forward again. History is kept separately for each channel, private conversation and Status buffer."));
        ContentPanel.Children.Add(Sub("Networks are separate too"));
        // Example: the same channel name on two different networks keeps two separate histories,
        // so Up in one never recalls a line typed in the other.
        ContentPanel.Children.Add(Body("The same channel name on two different IRC networks has separate input history. This prevents a line typed in one room or network from unexpectedly appearing when you press Up somewhere else."));
        ContentPanel.Children.Add(Sub("Saved between restarts"));
        ContentPanel.Children.Add(Body("Per-conversation input history can persist between TorreTia sessions according to the application's local-data settings."));
    }

    /// <summary>
    /// Builds the Away Event Digest page, presenting the digest as a navigation aid rather than
    /// evidence.
    /// </summary>
    private void BuildAwayEventDigestReviewingWhatHappenedHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Away Event Digest: Reviewing What Happened"));
        ContentPanel.Children.Add(Sub("What it summarises"));
        ContentPanel.Children.Add(Body("Away Event Digest gives a compact review of notable events recorded while you were away, such as joins and protection events. The heading shows the away period and a count summary."));
        ContentPanel.Children.Add(Sub("Filter and find"));
        // Show narrows the digest by event type and Find searches its text. The two can be
        // combined to reach protection events or one nickname.
        ContentPanel.Children.Add(Body("Use Show to narrow the event type and Find to locate text within the digest. This is useful when a long away period contains many routine events but you only want protection-related activity or a particular nickname."));
        ContentPanel.Children.Add(Sub("Follow up"));
        ContentPanel.Children.Add(Body("Use the available event actions to open the relevant conversation/evidence where offered. Treat summaries as navigation aids; review the underlying messages or evidence before moderating somebody."));
    }

    /// <summary>
    /// Builds the message-order page. Its core distinction is that live traffic follows arrival
    /// order while replayed history follows its original timestamps.
    /// </summary>
    private void BuildLiveMessageOrderHistoryReplayHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Live Message Order & History Replay"));
        ContentPanel.Children.Add(Sub("Live IRC traffic"));
        ContentPanel.Children.Add(Body("Live PRIVMSG, JOIN, PART, QUIT, MODE and related events are displayed in the order TorreTia receives them from the IRC connection. TorreTia does not move a later QUIT above an earlier message merely because their displayed timestamps came from slightly different clocks."));
        ContentPanel.Children.Add(Sub("Server timestamps"));
        // Live timestamps may be adjusted to stay monotonic when server and local clocks differ by
        // a few seconds, but arrival order itself never changes; replayed history keeps its
        // original server times.
        ContentPanel.Children.Add(Body("When IRCv3 server-time is available, TorreTia uses it for message timestamps while keeping live traffic in the order it actually arrives. If mixed server/local clocks differ by only a few seconds, TorreTia keeps the displayed live times monotonic so you do not see a later clock time immediately above an earlier one. Historical/ZNC playback still uses its original server timestamps."));
        ContentPanel.Children.Add(Sub("History / ZNC replay"));
        ContentPanel.Children.Add(Body("Historical playback is different: replayed lines can be ordered using their original timestamps because the purpose is to reconstruct earlier conversation history rather than represent the order packets are arriving now."));
    }

    /// <summary>
    /// Builds the join-flood page, which repeats the netsplit exclusion from
    /// BuildNetsplitsProtectionRecoveryHelp from the flood-counting side.
    /// </summary>
    private void BuildJoinFloodProtectionGenuineMassJoinsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Join Flood Protection: Genuine Mass Joins"));
        ContentPanel.Children.Add(Sub("What counts"));
        // Joins are counted within a configured time window; reaching the threshold runs the
        // action chain, whose effect depends on Simulation or Enforce mode.
        ContentPanel.Children.Add(Body("Join-flood protection counts genuine new joins inside the configured time window. When the threshold is reached, the selected action chain can warn, change channel modes or perform other configured protection steps depending on Simulation/Enforce mode."));
        ContentPanel.Children.Add(Sub("Netsplit returns are excluded"));
        ContentPanel.Children.Add(Body("Users returning from a detected netsplit recovery are not counted as hostile mass joins. This prevents a normal network reconnection burst from causing +Rm or other join-flood actions."));
        ContentPanel.Children.Add(Sub("Tune on the real channel"));
        // Advises tuning the count and window in Simulation on the real channel, because busy
        // channels can legitimately receive several joins close together.
        ContentPanel.Children.Add(Body("Busy public channels can legitimately receive several joins close together. Start in Simulation, review the events, then adjust the count/time window before enabling enforcement."));
    }

    /// <summary>
    /// Builds the page contrasting the two word lists. It restates the global masking rules from
    /// BuildGlobalSwearMaskingSwearWordListHelp, so both pages must describe masking the same way.
    /// </summary>
    private void BuildCensorProtectionVsGlobalDisplayMaskingHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Censor Protection vs Global Display Masking"));
        ContentPanel.Children.Add(Sub("Global masking"));
        // Same menu path and matching-length masking as the global swear topic; stated again here
        // so this page can be read on its own.
        ContentPanel.Children.Add(Body("File → Options → Chat Display controls the global visual swear-word mask. Its Swear words... list decides what is locally masked with matching-length * characters. It is a display preference and does not punish users."));
        ContentPanel.Children.Add(Sub("Channel Protection censoring"));
        // Censor rules are per channel, can create protection evidence, and act only in Enforce
        // mode.
        ContentPanel.Children.Add(Body("Channel Protection → Censor uses its own per-channel word groups and action chains. Those rules can create protection evidence and, in Enforce mode, carry out the moderation actions you configured."));
        ContentPanel.Children.Add(Sub("Use both when useful"));
        // The two lists are independent: one can be broad and the other narrow, or global masking
        // can be off while channel protection keeps running.
        ContentPanel.Children.Add(Body("You can mask a broad personal list globally while keeping the enforcement list narrower, or leave global masking off while still running channel protection. The two lists do not have to match."));
    }

    /// <summary>
    /// Builds the nicklist moderation page. It repeats the Channel Status and kick flows described
    /// in BuildNicklistChannelStatusOpHalfopVoiceHelp and BuildKickBanReasonsDadJokeMessagesHelp.
    /// </summary>
    private void BuildOperatorModerationFromNicklistHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Operator Moderation from the Nicklist"));
        ContentPanel.Children.Add(Sub("Channel status"));
        // The mode letters pair with the earlier names: +o/-o are Op/Deop, +h/-h are
        // Halfop/Dehalfop, and +v/-v are Voice/Devoice.
        ContentPanel.Children.Add(Body("Right-click a nick and use Channel Status for routine +o/-o, +h/-h and +v/-v changes. These are channel-role changes rather than punishments."));
        ContentPanel.Children.Add(Sub("Moderation"));
        // Separates the flows that prompt for a reason (Kick..., Kick + Ban) from Quick Kick,
        // which uses the default reason.
        ContentPanel.Children.Add(Body("Use Moderation for kick/ban actions. Choose the deliberate Kick... or Kick + Ban flow when you need to enter a reason; Quick Kick is intended for the configured quick/default reason."));
        ContentPanel.Children.Add(Sub("Check context first"));
        // Lists context sources to check before stronger actions, and keeps network-wide KLINE,
        // GLINE and KILL with the operator tools rather than the nicklist.
        ContentPanel.Children.Add(Body("WHOIS/User Card, User History and Moderation Evidence can provide context before stronger actions. For network-wide IRCop commands such as KLINE/GLINE/KILL, use the IRC Operator tools/commands and follow your network policy."));
    }
}
