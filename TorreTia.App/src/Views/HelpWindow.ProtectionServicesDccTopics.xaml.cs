/*
 * Fills the help window's ContentPanel with the text for five topics: channel protection, IRC
 * Services, IRC operator tools, DCC, and add-ons and plugins. Each topic has its own builder
 * method. Each builder appends a title from TopicTitle, then subheadings from Sub and paragraphs
 * from Body, straight into ContentPanel.Children, so the order of the Add calls is the reading
 * order on screen. The builders share no state except ContentPanel and never clear it, so calling
 * one on a panel that already has content puts the new topic below it. All wording is literal and
 * reads no settings, so it must be edited by hand whenever the behaviour it describes changes.
 */
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;
using WpfControls = System.Windows.Controls;

namespace TorreTia.App.Views;

public partial class HelpWindow : Window
{
    /// <summary>
    /// Builds the Channel Protection topic, the longest one here. The Sub headings split it into
    /// master switch, flood settings, protection rules, bad-channel scan, join-message probe, kick
    /// counter, action list, Simulation and Enforce, and evidence. Any new paragraph goes after the
    /// Sub it belongs to, because nothing groups the elements except their order.
    /// </summary>
    private void BuildChannelProtection()
    {
        // The title must be added first so it sits above every subheading and paragraph appended
        // after it.
        ContentPanel.Children.Add(TopicTitle("Channel Protection & Scans"));
        ContentPanel.Children.Add(Sub("Master switch"));
        ContentPanel.Children.Add(Body("Channel Protection only acts when Enable Channel Protection is turned on. A channel can use the shared default protection setup or its own channel-specific profile."));
        ContentPanel.Children.Add(Sub("Flood settings"));
        // This paragraph explains how immune or excepted users are handled in Enforce and in
        // Simulation. If those modes change, keep it in step with the Simulation and Enforce
        // section further down, which describes the same modes.
        ContentPanel.Children.Add(Body("Warn threshold and Kick threshold count messages inside the configured Time window. The simple message-flood check follows the same protection immunity, exception and Simulation rules as the rest of Channel Protection. In Enforce mode, immune or excepted users are ignored. In Simulation, TorreTia can still show when their activity reaches a detection threshold, but clearly says why they are immune or excepted and that no action would be taken. Reset flood settings restores only those message-flood values; the other protection rules are left unchanged.") );
        // This paragraph has no Sub of its own, so on screen it reads as part of Flood settings
        // even though it covers link and channel advertising.
        ContentPanel.Children.Add(Body("Link / Channel Advertising can block listed domains, catch repeated link posting, and detect repeated advertising of other IRC channels. Open Channel Protection, choose Link / channel advertising, set the limits you want, then choose Actions."));
        ContentPanel.Children.Add(Sub("Protection rules"));
        // Ends with the advice to tune in Simulation first. The later Simulation and Enforce
        // section repeats that idea, so an edit to one usually needs a matching edit to the other.
        ContentPanel.Children.Add(Body("Protection can watch for floods, repeated text, excessive caps/formatting, clone joins, suspicious nick changes, unwanted phrases, bad channels and takeover-style behaviour. Use Simulation while tuning rules before allowing automatic actions."));
        // Describes two ways a netsplit is recognised: the normal split reason, and a burst of
        // users quitting together. It also describes returning users being left out of join-driven
        // actions, which is why Mass Join is named.
        ContentPanel.Children.Add(Body("Netsplits are treated as network recovery, not as a join attack. TorreTia recognises the normal server-to-server split reason and also watches for a sudden burst of users quitting together when a network hides or rewrites that reason. When those same users return, their netjoin burst is excluded from join-driven protection and automatic channel-limit changes, so a recovering server link does not trigger Mass Join or other join actions."));
        // The mask keeps the length of the word it covers. For example, a five-letter match shows
        // as five asterisks. The path File → Options → Chat Display is written out in full, so it
        // must change if that menu changes.
        ContentPanel.Children.Add(Body("TorreTia can mask swear/censor words in the chat display, using the same number of * characters as the matched word. Turn this on or off globally under File → Options → Chat Display, then click Swear words... to edit the global list. The list stays in its own dialog so it does not fill the Options screen. Channel Protection can also supply additional per-channel censor matches. Click a mask to reveal that word locally and click again to hide it."));
        ContentPanel.Children.Add(Sub("Bad-channel scan"));
        // The manual scan sends one WHOIS at a time and waits for each reply. This text also sets
        // the expectation that known IRCops and users of unknown IRCop status are skipped rather
        // than checked.
        ContentPanel.Children.Add(Body("The automatic bad-channel checks can check new arrivals against your saved Bad Channel List and enabled Channel Combination Flags. To check people already in the room, right-click the channel and choose Scan → Bad channels (slow). The manual scan uses both kinds of rules, sends one WHOIS at a time and waits for the reply before moving on. It skips known IRCops and users whose IRCop status is still unknown."));
        // Lists what the live scan window reports and notes that a match can still be shown while
        // protection is Off. The closing sentence tells users to save rule changes before a scan.
        ContentPanel.Children.Add(Body("The live Bad Channel Scan window shows progress, matches, skipped users and inconclusive checks. Each match says whether it came from the Bad Channel List or a Channel Combination Flag, and shows the protection outcome — for example what Simulation would do, what Enforce would do, or why no action can run. A manual scan can still report a matching rule while protection is Off; it will clearly say that no action ran. Use Copy results to copy the scan summary. Bad Channel List edits whole-channel patterns; Protection Settings lets you review combination rules. Save or apply protection changes before starting a scan."));
        // The limit is three unanswered WHOIS requests in a row. For example, two timeouts
        // followed by a reply do not stop the scan, but a third consecutive timeout does.
        ContentPanel.Children.Add(Body("If three WHOIS requests in a row receive no reply, TorreTia stops instead of continuing to push requests into a server that may be throttling WHOIS."));
        ContentPanel.Children.Add(Sub("Join-message probe"));
        // The probe's watch period is stated as about 30 seconds. The nickname is chosen before
        // the probe starts.
        ContentPanel.Children.Add(Body("Right-click the channel and choose Scan → Join messages (probe bot) to temporarily connect with a separate nick, joins the current channel, watches for about 30 seconds for join-triggered private notices/messages or relevant channel messages, ignores known IRC Services/security bots, then leaves. You choose the temporary nickname before it starts.") );
        // Explains why a bouncer or gateway connection leads to a request for a direct server, and
        // includes the IP exposure warning. Windows DPAPI is named as the protection for scan-only
        // passwords.
        ContentPanel.Children.Add(Body("Join Message Scan always uses a separate temporary connection. If the live network is through ZNC/BNC or the TorreTia Gateway, TorreTia asks for a scan-specific direct IRC server instead of opening a second bouncer session. The direct-scan warning explains that bypassing the bouncer may expose your real IP/hostname. Scan-only server/NickServ passwords can be saved per network and are protected with Windows DPAPI."));
        // Warn is always offered for a non-service result. Kick and Kick + Ban depend on the
        // operator status of the normal connection, not the probe connection.
        ContentPanel.Children.Add(Body("Select a non-service result to Warn the sender. Kick and Kick + Ban are only available when your normal connection has channel-operator privileges."));
        ContentPanel.Children.Add(Sub("Kick counter"));
        // The Add call is split across lines here only for length; the element is built and added
        // exactly as in the single-line calls above. The list of tools that get the kick number
        // should be kept in line with the moderation features named elsewhere in this topic.
        ContentPanel.Children.Add(
            Body("Find Kick Counter under Channel Protection → Options / kick counter. Turn on Enable kick counter to append a running number to KICK reasons from Channel Protection and TorreTia moderation tools such as Quick Kick, Kick..., Kick + Ban, Message Flood, existing-ban enforcement, Join Message Scan and Clone Scan. Current count lets you choose the next starting point. Protection Evidence shows completed protection actions for later review.") );
        ContentPanel.Children.Add(Sub("Protection action list"));
        // This starts the action-list section that the three following paragraphs continue: mask
        // types, the Action Library, and repeat counts with follow-up actions.
        ContentPanel.Children.Add(
            Body("Use Actions... inside a protection category to choose what TorreTia should do when that protection triggers. Actions can include warnings, kicks, bans, temporary bans, deop, clone actions and Permanent Ban List actions. IRC operators can also enable supported operator actions. Use repeat counts and follow-up actions when you want the response to become stronger after repeated behaviour. Review automatic Enforce actions carefully before enabling them.") );
        // The message here is that a mask type can be refused when there is not enough information
        // for it, and that broad host or domain bans need checking.
        ContentPanel.Children.Add(
            Body("Ban actions let you choose the type of mask to use. TorreTia only offers or runs a mask when it has enough information for that choice; review broad host or domain bans before using them.") );
        ContentPanel.Children.Add(
            Body("Action Library lets you save protection actions so you can reuse them in other rules. Actions can include a duration, repeats and an optional follow-up action. Select an action from the library when editing a protection rule.") );
        ContentPanel.Children.Add(Sub("Simulation and Enforce"));
        // The badge shows both the profile being edited and its mode, and also any paused group.
        // The next paragraph points users back to this badge when a rule seems not to run.
        ContentPanel.Children.Add(
            Body("At the top of Channel Protection, the profile badge shows both which settings you are editing and whether that profile is in Simulation, Enforce or Off mode. If a protection group has been paused on the Options page, the badge also tells you which group is paused."));
        // Makes clear that a group-level pause is separate from each category's own Enable switch.
        // A rule has to pass both before it runs.
        ContentPanel.Children.Add(
            Body("The Options page has group-level pause switches for text protections, CTCP/DCC protections and the remaining protection categories. These are in addition to each category's own Enable switch, so check the profile badge if a rule looks enabled but is not running.") );
        // Says numeric fields are checked on save rather than quietly reset to defaults. It also
        // says enabled combination rules warn when an empty list or an unreachable threshold means
        // they cannot trigger.
        ContentPanel.Children.Add(
            Body("Protection rule editors warn before discarding unsaved word lists, combination-rule settings or action changes. Numeric rule/action fields are checked when you save instead of being silently replaced with default values. Enabled combination rules also warn if an empty list or an unreachable threshold means the rule cannot currently trigger."));
        // Sets Simulation against Enforce and names the Nickname Protection tester for scoring a
        // sample.
        ContentPanel.Children.Add(
            Body("Use Simulation to test protections without sending moderation commands. Use Enforce when you want configured warnings, kicks or bans to run. The Nickname Protection tester shows how the current nickname rules would score a sample. Use exceptions and immunity settings for users or situations that should not be acted on."));
        ContentPanel.Children.Add(Sub("Evidence and false-positive tuning"));
        // Lists the single-key review shortcuts: 1 Correct, 2 False Positive, 3 Unsure, N next
        // unreviewed. The summary's false-positive rate follows the current filters. For example,
        // if 2 of 10 shown cases are marked False Positive, the rate applies to those 10 cases,
        // not the whole log.
        ContentPanel.Children.Add(Body("Open Evidence Log to inspect what triggered a rule and what TorreTia would do or did. You can filter by mode, review result, protection category and suspicious-nickname score; Reset filters returns to the full view. Mark cases Correct, False Positive or Unsure. The summary follows the cases currently shown and displays the false-positive rate and nickname score range when available. Copy Tuning Summary gives a category-by-category report for the current filters. Press 1 for Correct, 2 for False Positive, 3 for Unsure and N for the next unreviewed case. Use Protection Settings... to jump back to the selected case's channel. Evidence retention is controlled under Local Data & Retention."));
    }

    /// <summary>
    /// Builds the IRC Services topic. It covers NickServ and automatic identification, failed joins
    /// on DALnet, ChanServ and other Services, the right-click and slash-command entry points, and
    /// Services health.
    /// </summary>
    private void BuildServices()
    {
        // Title first; every Sub and Body below appears beneath it in the order added.
        ContentPanel.Children.Add(TopicTitle("IRC Services"));
        ContentPanel.Children.Add(Sub("NickServ"));
        // The nick-recovery behaviour is described only for DALnet and only after a successful
        // automatic NickServ login.
        ContentPanel.Children.Add(Body("NickServ usually manages registered nicknames/accounts. Network Settings → Advanced → Services can store the account details TorreTia should use on connection where supported. On DALnet, if your preferred nickname is already in use and TorreTia connects with a fallback nick, a successful automatic NickServ login lets TorreTia try to recover the preferred nick and switch back to it."));
        ContentPanel.Children.Add(Sub("Automatic identification and +R channels"));
        // Describes a wait of up to 15 seconds for the auto-identify result before automatic
        // JOINs. After a failure or timeout the JOINs go ahead anyway. A channel refused with 477
        // because of +R is retried once NickServ confirms identification. The text warns that a
        // timeout does not prove a wrong password.
        ContentPanel.Children.Add(Body("On every fresh IRC connection or reconnect, when Automatically identify on connect is enabled and a Services password is saved, TorreTia sends its identification request without waiting for NickServ to ask. This also applies when your host is recognized by Services and no prompt appears. TorreTia waits briefly for the configured NickServ auto-identify result before sending automatic JOINs. This prevents channels requiring an identified nickname (+R on some networks, including DALnet) from rejecting a JOIN that arrived before authentication. If NickServ reports a failure or no recognizable response arrives within 15 seconds, TorreTia reports this in Status and continues attempting the JOINs. Configure the registered account, password and Automatically identify on connect in Network Settings -> Advanced -> Services. For troubleshooting, check the latest Services authentication result in Network Health. If a saved auto-join channel is refused because of +R (IRC 477), TorreTia remembers it for this connection and retries after NickServ confirms identification, including a later manual IDENTIFY. In Status, check the redacted auto-identify attempt message to see the account and Services target used. If the attempt was not sent, check that Auto-identify is enabled and the Services password is saved. A timed-out attempt is not proof of a wrong password; Services replies differ by network."));
        // Gives two DALnet IDENTIFY forms: one with just the password when the current nick is
        // registered, and one with the registered nick first when connected under another nick.
        // The angle-bracket words are placeholders in the help text, not values.
        ContentPanel.Children.Add(Body("DALnet: when identifying the current registered nickname, TorreTia uses IDENTIFY <password> to NickServ@services.dal.net. If you connected with a different nickname, it uses IDENTIFY <registered nickname> <password>. The NickServ 'Password accepted' notice is the confirmation; an ACC query is not required. A request being sent does not itself prove authentication. Never include your password when sharing connection logs."));
        ContentPanel.Children.Add(Sub("Failed channel joins (DALnet)"));
        // Separates +R, which auto-identify can fix, from +i, +b, +l and +k, which need a ChanServ
        // INVITE from someone authorised. States that ChanServ commands are never sent
        // automatically.
        ContentPanel.Children.Add(Body("If a JOIN fails, TorreTia shows the reason and suggests recovery steps in Status. For +R (registered users only), enable NickServ auto-identify and allow time for the password-accepted notice. Failed configured +R auto-joins are retried on confirmed identification. For +i (invite only), +b (banned), +l (full) or +k (key), an authorised channel member may request /msg ChanServ@services.dal.net INVITE #channel. ChanServ access is not the same as merely having previously been a channel operator; TorreTia never assumes that you have it, and it does not send ChanServ commands automatically. For a wrong +k key, update the stored auto-join key. Ask the channel staff for help if you do not have ChanServ access."));
        ContentPanel.Children.Add(Sub("ChanServ"));
        // ChanServ right-click actions are described as depending on the recognised Services style
        // of the network.
        ContentPanel.Children.Add(Body("ChanServ usually handles registered channels, access lists and channel privileges. Right-click menus can expose common ChanServ actions when TorreTia knows the network's Services style."));
        ContentPanel.Children.Add(Sub("Other Services"));
        ContentPanel.Children.Add(Body("Networks may also provide MemoServ, HostServ, BotServ, OperServ, Undernet X or QuakeNet Q. The exact commands and availability depend on the IRC network and your access level."));
        ContentPanel.Children.Add(Sub("Right-click Services menus"));
        // Account-level actions are reached from Status, and channel-level actions from a channel.
        // Reopening the menu after a reconnect is advised.
        ContentPanel.Children.Add(Body("Right-click Status for account-level Services actions such as NickServ, MemoServ, HostServ, OperServ, X or Q. Right-click a channel for channel-level Services actions such as ChanServ, BotServ, X or Q when TorreTia recognises that network's Services style. If you reconnect while a Services prompt is open, reopen the menu before sending the command."));
        ContentPanel.Children.Add(Sub("Slash commands"));
        // The listed aliases pair each long command with its two-letter short form, for example
        // /nickserv with /ns. A Help search for any of them is said to show syntax and an example.
        ContentPanel.Children.Add(Body("You can also type Services commands directly. Search Help for /nickserv, /ns, /chanserv, /cs, /memoserv, /ms, /hostserv, /hs, /botserv, /bs, /operserv or /os to see the syntax and an example."));
        ContentPanel.Children.Add(Sub("Services Health"));
        // Clear history is described as emptying only the connection-quality samples and leaving
        // the IRC connection as it is. Check Services now reports one of three outcomes:
        // completed, no reply, or failed.
        ContentPanel.Children.Add(Body("Network Health shows the latest Services detection and recent NickServ/services authentication result when TorreTia has one. It also keeps a small recent connection-quality history for the current session; Clear history empties those samples without changing the IRC connection. Check Services now repeats the lightweight detection request if Services came back after a split or the first check was missed, and reports whether the check completed, received no reply, or failed."));
        // Lists what the health report includes and says saved passwords and secrets are left out.
        // Reconnect waits for any connection action already running.
        ContentPanel.Children.Add(Body("Copy health report copies a troubleshooting summary with the connection address, connected server, TLS, latency, reconnects and Services state. Saved passwords and other secrets are not included. Reconnect restarts the selected network; if another connection action is already running, wait for it to finish first."));
    }

    /// <summary>
    /// Builds the IRC Operator Tools topic: signing in, the right-click operator menu, the general
    /// tools window, routing of operator notices, and a closing note that notice settings only
    /// affect display.
    /// </summary>
    private void BuildIrcOperator()
    {
        // Title first, so the operator subsections follow beneath it.
        ContentPanel.Children.Add(TopicTitle("IRC Operator Tools"));
        ContentPanel.Children.Add(Sub("Sign in as an IRC operator"));
        // Automatic /OPER is described as checking the restored IRC or ZNC operator state several
        // times before sending credentials. On DALnet, an existing oper-hostmask state counts as
        // already opered.
        ContentPanel.Children.Add(Body("If the server administrator has given you an oper name and password, enter them under Network Settings → Advanced → IRC Operator. Automatically /OPER on connect checks the restored IRC/ZNC operator state several times before sending credentials. On DALnet, an existing oper-hostmask state is also treated as evidence that the ZNC session is already opered. OPER now sends it immediately while connected."));
        ContentPanel.Children.Add(Sub("Operator menu"));
        // The upper limit of 525600 minutes equals 365 × 24 × 60, one year of whole minutes, and 0
        // means permanent. The menu is described as appearing only while +o is confirmed.
        ContentPanel.Children.Add(Body("When TorreTia knows you are an IRC operator, right-click users to reach IRC Operator actions such as Kill, K-Line and G-Line. K-Line/G-Line duration prompts accept whole minutes from 0 to 525600; 0 means permanent, so obvious invalid duration text is stopped before TorreTia sends the command. The Force actions submenu also offers SAJOIN, SAPART and SANICK on ircds that support them. TorreTia only shows this menu while your connection is confirmed +o."));
        ContentPanel.Children.Add(Sub("General operator tools"));
        // High-impact server commands need an extra confirmation, and required arguments are asked
        // for before sending. The text still notes that the commands available depend on the
        // server and operclass.
        ContentPanel.Children.Add(Body("Open Tools → Networks & Connection → IRC Operator Tools for common IRCop commands. Commands are grouped into operator information/messages, user actions, bans/exceptions and server administration. OPERMOTD and LUSERS replies appear in Status. TorreTia asks for required arguments before sending commands, and high-impact server commands require extra confirmation. If you reconnect while an operator prompt is open, reopen IRC Operator Tools. Available commands still depend on the IRC server software, modules and your operclass."));
        ContentPanel.Children.Add(Sub("Operator notices"));
        // Split mode sends traffic to Server Connections, Oper Monitor, Oper Notices, an optional
        // WALLOPS tab and IRC Operator Log. With split mode off, everything goes to one log.
        // Routing stops on disconnect or loss of +o and resumes only after the server confirms +o
        // again.
        ContentPanel.Children.Add(Body("OPER authentication results, including failed /OPER attempts, are kept in IRC Operator Log instead of ordinary Status. After TorreTia confirms that you are an IRC operator, Options → Notices → IRC operator traffic can send operator/server notices to the dedicated operator log, the currently focused tab, or both. Turn on Separate operator traffic to use Server Connections for client/server connect/disconnect activity and server-link failures (including UnrealIRCd LINK_ERROR_CONNECT/TLS link errors), Oper Monitor for kills and network bans such as K-Lines/G-Lines/Z-Lines/shuns, Oper Notices for GLOBOPS/LOCOPS/CHATOPS and similar operator communications, an optional dedicated WALLOPS tab for received WALLOPS, and IRC Operator Log for the remaining operator traffic. Some IRC servers deliver GLOBOPS/LOCOPS/CHATOPS as specially labelled server notices rather than as literal command names; TorreTia recognises the common received forms so they can still be separated from ordinary Status notices. Leave split mode off to keep one combined IRC Operator Log. Changing split mode affects new traffic; existing tabs remain as history. Operator routing is paused immediately when you disconnect or lose +o, and only becomes active again after the current server positively confirms +o. These tabs are not opened on an ordinary non-oper connection."));
        ContentPanel.Children.Add(Sub("Display only"));
        // This paragraph draws the line between display and access: turning a category off changes
        // only what is shown.
        ContentPanel.Children.Add(Body("Turning an operator-notice category off only changes what TorreTia displays. It does not change your IRC operator access or the notices the server sends."));
    }

    /// <summary>
    /// Builds the DCC topic. It covers receiving, sending, the communication shortcuts, passive
    /// mode, the listening-port check, filename rejection, security profiles, the Security Centre,
    /// clashing destinations, stall timeouts, acknowledgements and resume. The order puts basic use
    /// first and the security and failure details later.
    /// </summary>
    private void BuildDcc()
    {
        ContentPanel.Children.Add(TopicTitle("DCC: Files & Direct Chat"));
        // The opening paragraph carries the trust warning so it is the first thing under the
        // title.
        ContentPanel.Children.Add(Body("DCC lets two IRC users send files or open a direct chat. Only accept DCC requests from people you trust."));
        ContentPanel.Children.Add(Sub("Receive a file"));
        // Points out that a timeout does not mean the file was downloaded, and ties timeouts to
        // the sender's advertised address and port being reachable.
        ContentPanel.Children.Add(Body("When someone sends you a file, choose Accept file to pick where it will be saved, or Decline file to reject it. The transfer window shows a wrapped filename, scrollable connection status and a progress bar. If a direct connection times out, check that the sender is online and that the advertised IP address and listening port are reachable through their firewall/router. A timeout does not mean the file was downloaded. When a transfer finishes, Open folder shows the received file in File Explorer."));
        // Copy diagnostics is described as local only. It uploads nothing and is not a
        // reachability test, and its output can contain IP information.
        ContentPanel.Children.Add(Body("If a file connection fails, select Copy diagnostics in the receiving window. It copies the error, offered address and port (for normal DCC), and locally generated troubleshooting steps. Check the details before sharing: DCC addresses can disclose IP information. This is not an Internet reachability test, and the button does not upload anything."));
        ContentPanel.Children.Add(Sub("Send a file"));
        ContentPanel.Children.Add(Body("Right-click a nickname and choose the DCC file-send action, then choose the file. The other person must accept the offer before the transfer starts."));
        ContentPanel.Children.Add(Sub("Communication shortcuts"));
        // Groups Query, Notice and DCC Chat under the Communication submenu, which is reached from
        // channel text or the nick list.
        ContentPanel.Children.Add(Body("Right-click a nickname in channel text or the nick list → Communication. Message / Query opens a normal private-message conversation with that user. Notice sends a direct IRC NOTICE after you enter the message. DCC Chat requests a direct chat that bypasses the IRC server once connected; incoming requests can be accepted or declined, and closing the DCC chat window ends it."));
        ContentPanel.Children.Add(Sub("Passive DCC file transfers"));
        // In passive mode the recipient supplies the IPv4 address and port instead of the sender
        // opening a port. The text says passive resume is not supported, which matches the resume
        // paragraph below.
        ContentPanel.Children.Add(Body("The DCC Send window offers an optional Passive DCC mode. The sender does not open a listening port; instead, the recipient accepts the offer and supplies a reachable IPv4 address and port. Passive DCC is helpful when the sender cannot forward ports, but the recipient must be reachable. Normal IRC hostname cloaking does not conceal the address disclosed in DCC. Passive DCC resume is not yet supported; quarantine remains available."));
        ContentPanel.Children.Add(Sub("Connection setup check"));
        // The port range counts inclusively, so 1024 to 2024 is exactly 1001 ports, the stated
        // maximum. A busy range reports an error instead of falling back to an unforwarded port,
        // and passive sends ignore the range.
        ContentPanel.Children.Add(Body("In the DCC Send window, optionally select Use saved DCC listening port range and enter a start and end port (1024–65535, up to 1001 ports). TorreTia picks an available port inside that range for standard sends and remembers the choice. Forward the same inbound TCP range on your router if necessary. A busy range reports an error rather than silently selecting an unforwarded port. Passive DCC does not use the sender listening range. Choose Check connection setup to review the advertised IPv4 address and listening port. It warns about private addresses, NAT/port forwarding and IP exposure. This local check cannot tell whether someone outside your network can reach your computer."));
        // Names the three kinds of rejected filenames: paths, direction controls that disguise the
        // extension, and Windows reserved device names. Rejection happens before any save dialog,
        // and the text notes that this does not make the file itself safe.
        ContentPanel.Children.Add(Body("Incoming DCC filenames are untrusted. Offers containing paths, disguised extension direction controls or Windows reserved device names are rejected before a save dialog opens. This protects the filename suggestion; it does not make a downloaded file safe. Only accept expected transfers."));
        ContentPanel.Children.Add(Sub("DCC security profiles"));
        // Describes the three profiles: Standard is opt-in quarantine, Protected and Maximum
        // require quarantine and a local SHA-256, and Maximum adds a Defender scan. Scan results
        // are tied to the fingerprint, so a changed file is checked again before release. Profile
        // changes apply only to new offers.
        ContentPanel.Children.Add(Body("In Tools → Privacy & Data → DCC Security Centre, select Standard, Protected (default), or Maximum. Standard allows you to opt in to quarantine per received file. Protected and Maximum require quarantine for incoming files and calculate SHA-256 locally after completion. Received files stay quarantined until you explicitly release them in Security Centre. The fingerprint identifies a file but does not show whether it is safe. Maximum also attempts a local Microsoft Defender scan after a completed quarantined download. The Security Centre records whether a threat was detected, no detection was reported, or the scan was unavailable/inconclusive. Scan results are tied to a SHA-256 fingerprint; if a file changes, its previous result must not be treated as current. TorreTia checks file integrity again after you choose a release destination; if the file changes while you are deciding, the release is cancelled. A recorded Defender threat requires an additional warning confirmation, and inconclusive or missing scans are never described as clean. Suspicious double extensions (for example photo.jpg.exe) are flagged. No result proves a file is safe; local scans never upload the file. VirusTotal checks/uploads always require user action. Changing profiles affects new incoming offers, not transfers already running."));
        ContentPanel.Children.Add(Sub("DCC Security Centre"));
        // When a transfer has made no progress for several seconds, speed and ETA are shown as
        // unavailable rather than as old numbers.
        ContentPanel.Children.Add(Body("Current transfers show the recent transfer speed and an estimated time remaining (ETA), updated while the Security Centre is open. Speed is smoothed over recent progress; when a transfer has not made progress for several seconds, the speed and ETA become unavailable rather than showing stale numbers. ETA is an estimate, not a guaranteed completion time."));
        // Lists the three notification options and says automatic opening never releases or runs a
        // file. Cancel works only on unfinished transfers and can leave resumable partial
        // downloads on disk.
        ContentPanel.Children.Add(Body("DCC transfer notifications: open the DCC Security Centre and select Show notification (default), Open Security Centre automatically, or Manual only. A clickable notification can bring up the Security Centre; completed quarantined downloads link directly to the file for inspection. Automatic opening never releases or executes a received file. The selected option is saved for future sessions. Current transfers show a live count; double-click a transfer or select Show selected transfer to open its transfer window. A progress bar shows completed percentage, and Copy details copies the selected transfer's status for troubleshooting (including its peer nickname and filename). Select Cancel transfer to cancel an unfinished upload or download after confirming; the transfer window closes, its connection is stopped, and resumable partial downloads can remain on disk. Completed and failed transfers cannot be cancelled from this button. History shows a friendly empty state when no records match your filters."));
        ContentPanel.Children.Add(Body("Open Tools → Privacy & Data → DCC Security Centre to review current transfers, transfer history, quarantined files, SHA-256 information and optional Microsoft Defender or VirusTotal checks. VirusTotal uploads require explicit permission; a clean scan is not proof of safety."));
        // Removing a history record leaves the file alone, and the CSV export contains nicknames
        // and local paths.
        ContentPanel.Children.Add(Body("Transfer history: search by filename, nickname, direction, status or file path; filter incoming and outgoing transfers; export the visible records to CSV; remove a selected history record; or open its folder. Removing a history record never deletes or releases a downloaded file. A CSV export contains nicknames and local file paths, so share it carefully. These controls do not affect active transfers."));
        ContentPanel.Children.Add(Sub("Simultaneous downloads"));
        // Only one incoming transfer may use a given destination name at a time. A second transfer
        // to the same name fails at once rather than downloading a file that could not be saved,
        // and existing files are never overwritten.
        ContentPanel.Children.Add(Body("If two incoming DCC transfers target the same destination, TorreTia allows only one to use that filename at a time. The second transfer fails immediately with a clear message so it does not waste bandwidth downloading a file that could not be saved. Select a different filename, or retry after the first transfer finishes or is cancelled. Existing files are never silently overwritten."));
        ContentPanel.Children.Add(Sub("Stalled DCC transfers"));
        // The timeout is two minutes without data or acknowledgements, not a limit on total size,
        // so a large transfer that keeps moving continues. Partial files stay available for
        // resume.
        ContentPanel.Children.Add(Body("If a connected DCC peer stops transferring data or acknowledging received bytes for two minutes, TorreTia ends the stalled transfer and reports a timeout instead of leaving the transfer running indefinitely. This is an inactivity timeout, not a total file-size limit; active large transfers can continue. Resumable partial files remain available when the transfer fails. Network disconnections and firewall issues can also cause DCC timeouts."));
        // Acknowledgements are 32-bit cumulative counts. Incremental ones split across TCP packets
        // are accepted, and invalid or out-of-order ones are checked.
        ContentPanel.Children.Add(Body("Classic DCC sends use 32-bit cumulative acknowledgements to confirm how much the recipient has received. TorreTia accepts incremental acknowledgements from other clients, including those delivered in fragmented TCP packets, and checks for invalid or out-of-order confirmations. Transfer success and interoperability with a particular peer still depend on live testing."));
        ContentPanel.Children.Add(Sub("Interrupted downloads"));
        // The .torretia-dcc-part suffix is user-visible here. Resume is offered only when sender,
        // network, destination, name, size and partial metadata all match. Quarantined partials
        // stay in quarantine and cannot be released as completed files.
        ContentPanel.Children.Add(Body("TorreTia retains unfinished .torretia-dcc-part files for normal and quarantined classic DCC downloads. Accept a fresh offer from the same sender on the same network and choose the same destination: TorreTia will offer to resume if the file name, size and partial metadata match. Quarantined partials remain inside the quarantine folder, cannot be released as completed files, and require confirmation before continuing. You may instead start a new transfer without deleting the partial. The sender must support DCC RESUME/ACCEPT. Passive DCC resume is not supported yet."));
        // General network and encryption caveat; it repeats the IP exposure point at the end of
        // the topic.
        ContentPanel.Children.Add(Body("DCC connections may be affected by your firewall, router or network setup. Ordinary DCC transfers are not encrypted and can reveal the IP address you advertise."));
        ContentPanel.Children.Add(Body("Incoming DCC SEND offers must contain a usable sender IP address and TCP port. TorreTia rejects active offers that advertise 0.0.0.0 or 255.255.255.255; a zero address is valid only for an initial passive DCC request."));
    }
    /// <summary>
    /// Builds the Add-ons &amp; Plugins topic: the built-in Protections / Add-ons list, the
    /// Spellchecker, the Add-on Browser, and installing add-ons.
    /// </summary>
    private void BuildAddons()
    {
        // Title first, so the add-on sections follow beneath it.
        ContentPanel.Children.Add(TopicTitle("Add-ons & Plugins"));
        ContentPanel.Children.Add(Sub("Protections / Add-ons"));
        // The feature names in this list are hand-written, so they must be updated when items are
        // added to or removed from the Protections / Add-ons list.
        ContentPanel.Children.Add(Body("Open Protections / Add-ons to enable and configure TorreTia's optional built-in features. The list includes Services, Spellchecker, Channel Protection, IRC Operator Commands, Alias Tracker, Screenshot Upload / Moss Uploads, Voice to Text, IRCop Alerts, Media Previews, Translation, Auto-WHOIS on Join, Slap System, Now Playing, Fun Add-ons and Scripting. Choose an item on the left to see its settings."));
        ContentPanel.Children.Add(Sub("Spellchecker"));
        // Auto-correct applies the top suggestion when a word is ended with whitespace. Backspace
        // straight after a correction restores what was typed, and listed exceptions are never
        // corrected.
        ContentPanel.Children.Add(Body("Open Protections / Add-ons → Spellchecker. Enable spellchecker to underline words Windows believes are misspelled, then right-click an underlined word for suggestions. Auto-correct can apply the top suggestion when you finish a word with whitespace. Add words to Auto-correct exceptions when TorreTia must leave them exactly as typed. Press Backspace immediately after an automatic correction to restore the word you entered."));
        ContentPanel.Children.Add(Sub("Add-on Browser"));
        // Install/Update covers both new installs and updates. A restart is advised when the
        // add-on was already running.
        ContentPanel.Children.Add(Body("The Add-on Browser shows add-ons available from the TorreTia catalogue. Search by name, description or publisher, or show only add-ons you already have. TorreTia shows whether an installed add-on is up to date or has an update available. Use Install/Update to add it and Uninstall to remove it; restart TorreTia if the add-on was already running."));
        ContentPanel.Children.Add(Sub("Installing add-ons"));
        // Repeats Install/Update from the browser paragraph and adds that add-ons which cannot be
        // verified are blocked.
        ContentPanel.Children.Add(Body("Use Install/Update in Add-on Browser to add an available add-on. TorreTia blocks an add-on if it cannot be verified. Only install add-ons from publishers and sources you trust."));
    }
}
