/*
 * Builds the help text for fourteen feature topics, from channel settings to keyboard shortcuts,
 * inside the partial HelpWindow class. Each method appends to ContentPanel.Children a heading from
 * TopicTitle, then Sub subheadings, each followed by one or more Body paragraphs. The order of the
 * Add calls is the order of the children. No method removes existing children, so a caller that
 * switches topics must empty ContentPanel first, or the new topic is added below the old one. The
 * methods share no state besides ContentPanel and make no decisions: every name, number and key in
 * the text is a literal string.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TorreTia.App.Views;

public partial class HelpWindow : Window
{
    /// <summary>
    /// Appends the Channel Settings topic in five areas: topic and ban-style lists, the per-channel
    /// profile, translation, regulars and modes. Each Sub call heads the Body call or calls after
    /// it, so move a heading together with its paragraphs or the text ends up under the wrong
    /// subheading.
    /// </summary>
    private void BuildChannelSettingsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Channel Settings: Topic, Bans, Regulars & Modes"));
        // The note about channel rank only describes the behaviour. Nothing here checks
        // permissions, so if the dialog's rank rules change, this sentence must be edited by hand.
        ContentPanel.Children.Add(Body("Right-click a joined channel and choose Channel Settings. The controls that can change the channel are available only when your current channel rank permits them."));
        ContentPanel.Children.Add(Sub("Topic & Bans"));
        // IRC mode letters are case-sensitive, so lowercase e (ban exceptions) and uppercase I
        // (invite exceptions) name different lists. Keep the letters exactly as written when
        // editing this string.
        ContentPanel.Children.Add(Body("Use the Topic box to view or change the channel topic. Topic history lets you reuse a recently seen topic. Under Ban-style lists, choose Bans (+b), Ban exceptions (+e), or Invite exceptions (+I), then Refresh to request the current list from the server."));
        ContentPanel.Children.Add(Sub("Remove or copy a list entry"));
        ContentPanel.Children.Add(Body("Select one or more entries and choose Remove selected. Ctrl/Shift-click selects several entries. You can also right-click an entry or press Delete. Copy selected copies the chosen masks without changing the channel."));
        ContentPanel.Children.Add(Sub("Add, import and export masks"));
        ContentPanel.Children.Add(Body("Choose the list you want first, type a mask and use Add mask. Import list reads one mask per line from a text file and adds each mask to the selected list. Export list saves the currently selected list for reference or reuse."));
        ContentPanel.Children.Add(Sub("Per-channel Profile"));
        // The list of settings a profile can override is plain text and does not come from the
        // profile itself. Adding or removing an override elsewhere leaves this sentence out of
        // date until it is changed here too.
        ContentPanel.Children.Add(Body("Profile overrides selected global settings only for this channel. Each Use global choice follows Options. You can override notifications, mention sound, taskbar flash, desktop popup, speech, logging and automatic translation. Now Playing auto-posting is separate because it sends messages to IRC."));
        ContentPanel.Children.Add(Sub("Translation"));
        // The option names in this string are labels the reader goes looking for. If those labels
        // are renamed in the translation picker, this text needs the same change.
        ContentPanel.Children.Add(Body("Set the language normally used in this channel. This is a local TorreTia preference and does not change the channel for anybody else. For mixed India/Pakistan chat typed with Latin letters, use South Asian chat (Latin letters - Auto), or choose Roman Hindi/Hinglish, Roman Urdu/Punjabi or Roman Gujarati explicitly. Native-script choices are labelled separately."));
        ContentPanel.Children.Add(Sub("Channel Regulars: what they mean"));
        // Sets channel regulars apart from Trusted Users, which BuildUserListsHelp describes. Both
        // topics should keep saying that a regular gets no IRC privilege.
        ContentPanel.Children.Add(Body("Channel Regulars are a local, optional TorreTia feature scoped to each network and channel. They help you recognise familiar people; they are NOT the same as Trusted Users and never grant voice, halfop, op, access, or any other IRC privilege."));
        ContentPanel.Children.Add(Sub("Manually marked regulars (R)"));
        ContentPanel.Children.Add(Body("Right-click a nickname in the People list and choose Mark as Channel Regular, or use the Regulars page in Channel Settings. Manually marked users display an R badge in People. To remove the designation, right-click the person and choose Remove Channel Regular, or manage the entry in the Regulars page."));
        ContentPanel.Children.Add(Sub("Automatically learned regulars (R*)"));
        // R and R* appear here only as badge text. They must match what the People list actually
        // shows, or readers cannot connect the help to the badges.
        ContentPanel.Children.Add(Body("Automatic learning is opt-in. Open Tools → Add-ons → Channel Regulars to enable the add-on and automatic learning, and to change the thresholds. An automatically learned regular displays R* in People. You can remove one with the Forget Learned Regular action or from the Regulars list."));
        // The default thresholds are literals: a 30-day window, 5 distinct days, and either 5
        // joins or 20 messages. Example: someone seen on 6 days with 3 joins and 25 messages
        // qualifies through the message branch. Someone with 6 days, 8 joins and no live message
        // does not, because of the live-message rule in the same paragraph. Changing the defaults
        // elsewhere does not update this text.
        ContentPanel.Children.Add(Body("Default learning settings: a 30-day observation window, activity on at least 5 distinct days, and either at least 5 joins OR at least 20 channel messages. The person must also have sent at least one live channel message: a silent user cannot become a learned regular from joins alone. ZNC historical playback does not count as new live activity."));
        ContentPanel.Children.Add(Sub("How TorreTia recognises regulars"));
        // Describes the matching order from strongest to weakest: services account, then
        // ident/host, then nickname. It warns that a nickname or shared host is not proof of
        // identity.
        ContentPanel.Children.Add(Body("TorreTia prefers a known services account, then ident/host, and finally nickname if stronger information is unavailable. A matching regular can therefore remain recognised after a nickname change, but nicknames or shared host information alone are not proof of identity. The People list has a Regulars filter to show them quickly."));
        ContentPanel.Children.Add(Sub("Modes"));
        // The +k key and +l limit are the two modes described as needing an extra value. The
        // paragraph also explains that unknown mode letters still appear, by letter only.
        ContentPanel.Children.Add(Body("The Modes page is built from the modes the connected network reports. Tick or untick supported modes, enter a channel key for +k or a user limit for +l when needed, then choose Apply mode changes. Mode letters with no common description are still shown by letter."));
    }

    /// <summary>
    /// Appends the User Lists topic. Four rule kinds (Ignore, Nick Watch, Trusted users, Permanent
    /// bans) each get a heading and one paragraph. A closing section describes the right-click
    /// route that reaches all four from a nickname.
    /// </summary>
    private void BuildUserListsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("User Lists & Moderation Rules"));
        ContentPanel.Children.Add(Body("User Lists keeps TorreTia's local rules for people together. Open it from the Tools/User Lists area or from a nickname's right-click menu."));
        ContentPanel.Children.Add(Sub("Ignore"));
        // Sets out two ignore levels. Ignore Privates covers only private messages, and Ignore
        // Everything covers all of the user's activity. Both are undone the same way.
        ContentPanel.Children.Add(Body("Ignore Privates suppresses private messages from a matching user. Ignore Everything is broader and should be used only when you do not want that user's IRC activity shown normally. Use Unignore or remove the rule from User Lists to restore normal display."));
        ContentPanel.Children.Add(Sub("Nick Watch"));
        ContentPanel.Children.Add(Body("Nick Watch helps you notice when a selected nickname appears. A watch can apply to one network or all networks. From the list you can open the watched user's User Card or start a private message."));
        ContentPanel.Children.Add(Sub("Trusted users"));
        ContentPanel.Children.Add(Body("Trusted User marks a person as someone TorreTia's moderation features should treat cautiously rather than as an ordinary unknown user. Review the matching rule before relying on it, especially if a nickname or host may be shared."));
        ContentPanel.Children.Add(Sub("Permanent bans"));
        ContentPanel.Children.Add(Body("Permanent-ban rules are local TorreTia rules used to help reapply a ban when the matching person appears again. Review the stored match information in User Lists and remove rules that are no longer appropriate."));
        ContentPanel.Children.Add(Sub("Manage from a nickname"));
        // Lists the same four rule kinds named in the sections above. A rule kind added or renamed
        // there should be reflected in this sentence too.
        ContentPanel.Children.Add(Body("Right-click a nickname to add or manage Ignore, Nick Watch, Permanent ban and Trusted User entries without first opening the full list. Use the Manage action when you want to inspect the exact saved rule."));
    }

    /// <summary>
    /// Appends the message tools topic. It moves from the right-click menu to reply and quote,
    /// optional threads, Message Details, and finally bookmarks and search.
    /// </summary>
    private void BuildMessageToolsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Message Tools, Replies & Threads"));
        ContentPanel.Children.Add(Sub("Right-click a message"));
        ContentPanel.Children.Add(Body("Message actions depend on what you clicked. Common choices include Copy, reply/quote tools, Message Details, bookmark/search actions and moderation context. These actions operate on the selected message rather than the whole channel."));
        ContentPanel.Children.Add(Sub("Reply and quote"));
        ContentPanel.Children.Add(Body("Use Reply/Quote when you want to make it clear which earlier message you are answering. TorreTia prepares the reply in the message box so you can review it before sending."));
        ContentPanel.Children.Add(Sub("Threaded conversations"));
        // The Options path and the two thread actions are literal names. Threads are described as
        // local so readers know that other IRC clients still see ordinary channel lines.
        ContentPanel.Children.Add(Body("Enable optional threaded conversations under Options → Conversations. Right-click a message and choose Reply in thread or Follow thread. Threads are local TorreTia organisation; people using ordinary IRC clients still see normal channel messages."));
        ContentPanel.Children.Add(Sub("Message Details"));
        ContentPanel.Children.Add(Body("Message Details shows the information TorreTia retained for one line, such as the displayed text and available sender/message context. Use it when a line needs closer inspection before taking moderation action."));
        ContentPanel.Children.Add(Sub("Bookmarks and search"));
        ContentPanel.Children.Add(Body("Bookmark important conversation points so they are easier to return to later. Message Search can search retained/logged messages; opening a result in context shows nearby conversation rather than only the matching line."));
    }

    /// <summary>
    /// Appends the navigation topic: sidebar filters, how unread works, navigation commands, the
    /// switcher and dashboards, and scroll position.
    /// </summary>
    private void BuildNavigationHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Navigation, Unread & Conversation Tools"));
        ContentPanel.Children.Add(Sub("Sidebar filters"));
        // One paragraph covers all three sidebar filters. Resetting Active is described as working
        // on either the current network or all networks.
        ContentPanel.Children.Add(Body("Unread Only shows conversations with unread activity, @ Only narrows to mentions, and Active keeps conversations that have received live chat during this TorreTia session. Right-click Active to reset the Active list for the current network or all networks."));
        ContentPanel.Children.Add(Sub("Unread behaviour"));
        // Explains one exception: under Unread Only, the conversation being read stays listed even
        // after it becomes read, until the reader moves away.
        ContentPanel.Children.Add(Body("The conversation you are currently reading can remain visible while Unread Only is active even after it becomes read. When you move elsewhere, it drops out if nothing unread remains."));
        ContentPanel.Children.Add(Sub("Navigation commands"));
        ContentPanel.Children.Add(Body("Tools → Navigation can move to the next unread conversation or next mention, mark the current conversation read, and clear unread counters when you deliberately want a clean slate."));
        ContentPanel.Children.Add(Sub("Conversation Switcher and dashboards"));
        ContentPanel.Children.Add(Body("Conversation Switcher provides a quick way to jump between open conversations. Global Conversation Dashboard gives a broader view across networks and can help find, filter, snooze or manage many conversations together."));
        ContentPanel.Children.Add(Sub("Scroll position"));
        // Ctrl+End and Ctrl+Home also appear in BuildKeyboardShortcutsHelp. A change to either key
        // must be made in both strings so the two topics agree.
        ContentPanel.Children.Add(Body("When you scroll upward, TorreTia stops following new messages so the text does not move under you. Ctrl+End returns to the newest message; Ctrl+Home goes to the top of the currently loaded view."));
    }

    /// <summary>
    /// Appends the moderation history topic. It has four review tools plus the Repeat Offender
    /// section, each of which stresses that stored data is context for a manual decision.
    /// </summary>
    private void BuildModerationHistoryHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Moderation History, Evidence & Activity"));
        ContentPanel.Children.Add(Sub("Moderation History"));
        ContentPanel.Children.Add(Body("Moderation History reviews locally retained moderation events and cases. Use it to see what TorreTia previously detected or did before deciding whether a new event is genuinely related."));
        ContentPanel.Children.Add(Sub("Protection Evidence"));
        ContentPanel.Children.Add(Body("Protection Evidence contains the evidence TorreTia retained for protection decisions. Simulation results are advisory: review the evidence and the live IRC context before manually acting on somebody."));
        ContentPanel.Children.Add(Sub("User History"));
        ContentPanel.Children.Add(Body("User History shows locally observed history for a selected identity. Alias and repeat-offender information is intended as context, not proof that two nicknames are the same person."));
        ContentPanel.Children.Add(Sub("Activity Timeline"));
        ContentPanel.Children.Add(Body("Activity Timeline lets you review retained IRC activity over time. It is useful when you need context around joins, parts, quits, kicks, bans or mode changes without searching the live channel view."));
        ContentPanel.Children.Add(Sub("Repeat Offender Intelligence"));
        // The three signals listed (same nickname, confirmed account, alias link) are contrasted
        // with shared hosts or BNCs, which the text says must not be treated alone as proof.
        ContentPanel.Children.Add(Body("Repeat Offender Intelligence is advisory only. Same nickname, confirmed account or an existing alias link can point to earlier protection evidence, but shared hosts/BNCs alone should not be treated as identity proof. Open User History or Moderation Evidence before acting."));
    }

    /// <summary>
    /// Appends the Link Library topic: the library itself, ignoring links from it, reviewing ignore
    /// rules, and how this differs from advertising protection.
    /// </summary>
    private void BuildLinkLibraryHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Link Library & Ignored Links"));
        ContentPanel.Children.Add(Sub("Link Library"));
        ContentPanel.Children.Add(Body("Link Library keeps links TorreTia has observed locally so you can find them later. Open a saved link, copy it, bookmark it or remove it from the library without changing the original IRC message."));
        ContentPanel.Children.Add(Sub("Ignore a URL or domain"));
        // Lists four ignore scopes, from narrowest to broadest in meaning: the exact URL, the
        // whole domain, links from one user, and one URL in the current channel only.
        ContentPanel.Children.Add(Body("Right-click a Link Library entry when you do not want similar links collected. You can ignore that exact URL, the whole domain, links from a particular user, or that URL only in the current channel."));
        ContentPanel.Children.Add(Sub("Ignored Links"));
        ContentPanel.Children.Add(Body("Open Ignored Links to review the rules that prevent links being collected. Remove a rule when you want matching links to be eligible for the Link Library again."));
        ContentPanel.Children.Add(Sub("Advertising protection"));
        // Points readers to Channel Protection so that hiding links from the personal library is
        // not confused with detecting advertising as a moderation action.
        ContentPanel.Children.Add(Body("Channel/Link Advertising protection is a moderation feature separate from Link Library ignoring. Configure it under Channel Protection when you want TorreTia to detect advertising-style messages rather than merely hide links from your personal library."));
    }

    /// <summary>
    /// Appends the Now Playing topic: turning it on, manual and automatic posting, what the message
    /// includes, and setting up the browser companion.
    /// </summary>
    private void BuildNowPlayingHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Now Playing & Browser Companion"));
        ContentPanel.Children.Add(Sub("Enable Now Playing"));
        ContentPanel.Children.Add(Body("Open Protections / Add-ons → Now Playing and enable the add-on. TorreTia reads the active Windows media session used by players such as Spotify, VLC and many browsers."));
        ContentPanel.Children.Add(Sub("Manual posting"));
        // Gives two command spellings, /np and /nowplaying. Both are described as only preparing
        // text in the message box, the same as the manual action, and never sending it.
        ContentPanel.Children.Add(Body("A manual Now Playing action prepares the track information in the message box first. Review or edit it, then press Enter yourself. This works in both channels and private-message conversations; /np and /nowplaying also prepare the current track directly in the active channel or PM."));
        ContentPanel.Children.Add(Sub("Automatic channel announcements"));
        // Automatic posting is described as set per channel. It sends only when the track changes,
        // and no sooner than the minimum-gap setting allows.
        ContentPanel.Children.Add(Body("Right-click a channel → Now Playing → Auto announce in this channel. Automatic posting is per-channel and only sends when the playing track changes, subject to the minimum-gap setting."));
        ContentPanel.Children.Add(Sub("What is included"));
        ContentPanel.Children.Add(Body("The add-on can include album, playback position/duration, player name and a listen/search link. Leave Preferred player blank for automatic selection, or name a player you normally want TorreTia to prefer."));
        ContentPanel.Children.Add(Sub("Browser Companion"));
        // The setup steps are listed in the order they must be done: install, turn on developer
        // mode, load unpacked, choose the folder, then check the connection.
        ContentPanel.Children.Add(Body("Browser Companion helps TorreTia obtain a more exact browser link when Windows only exposes basic media information. Use Install / Setup for Brave, enable Developer mode in Brave Extensions, choose Load unpacked, and select the folder TorreTia opens for you. Check connection confirms whether the companion can communicate with TorreTia."));
    }

    /// <summary>
    /// Appends the schedules and utilities topic: Command Palette, snippets, scheduled commands,
    /// Birthday Manager, and the symbol picker.
    /// </summary>
    private void BuildSchedulesUtilitiesHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Schedules, Snippets & Utilities"));
        ContentPanel.Children.Add(Sub("Command Palette"));
        // Ctrl+Shift+P is also listed under Tools in the shortcuts topic, so a key change belongs
        // in both places.
        ContentPanel.Children.Add(Body("Use the Command Palette when you know what you want to do but do not remember where it lives. Ctrl+Shift+P opens it. Search for an action and choose the matching entry."));
        ContentPanel.Children.Add(Sub("Quick Snippets"));
        ContentPanel.Children.Add(Body("Quick Snippets stores pieces of text or commands you use repeatedly. Pick a saved snippet when you want to reuse it instead of typing it again."));
        ContentPanel.Children.Add(Sub("Scheduled Commands"));
        // Warns that a scheduled command can send to IRC without the user typing it at that
        // moment, which is why the text asks for the target and command to be checked first.
        ContentPanel.Children.Add(Body("Scheduled Commands lets you save IRC commands to run at a chosen time or recurrence. Check the target network/channel and command carefully before enabling a schedule because scheduled commands can send to IRC without you typing them at that moment."));
        ContentPanel.Children.Add(Sub("Birthday Manager"));
        ContentPanel.Children.Add(Body("Birthday Manager keeps locally saved birthdays together. It does not automatically announce birthdays unless you deliberately use the posting action."));
        ContentPanel.Children.Add(Sub("Symbols & Alt Codes"));
        // The Ω character is written straight into the string, so this source file must be saved
        // in an encoding that keeps it.
        ContentPanel.Children.Add(Body("Use the Ω button beside the message box to browse and search special characters. Clicking a symbol inserts it at the current cursor position without sending it."));
    }

    /// <summary>
    /// Appends the diagnostics topic: four tools, then a step-by-step check for one network that
    /// keeps failing.
    /// </summary>
    private void BuildDiagnosticsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Diagnostics & Troubleshooting"));
        ContentPanel.Children.Add(Sub("Connection Health"));
        ContentPanel.Children.Add(Body("Connection Health shows the current connection state and quality information TorreTia has available. Use it when a network feels slow or unstable."));
        ContentPanel.Children.Add(Sub("Connection Diagnostics"));
        ContentPanel.Children.Add(Body("Connection Diagnostics runs connection checks and presents the results together. Save or copy the report when you need to provide useful information with a bug report."));
        ContentPanel.Children.Add(Sub("Raw IRC Viewer"));
        // Describes the three Raw IRC Viewer actions: Pause/Resume, Clear traffic and Copy
        // traffic. It warns that copied traffic may contain account information.
        ContentPanel.Children.Add(Body("Raw IRC Viewer shows live IRC protocol traffic for troubleshooting. Pause/Resume freezes the view, Clear traffic empties the visible capture and Copy traffic copies it. Raw traffic can contain private/account information, so review it before sharing."));
        ContentPanel.Children.Add(Sub("UI Responsiveness"));
        ContentPanel.Children.Add(Body("UI Responsiveness shows interface delays TorreTia recorded. Use it when the client feels frozen or sluggish and include the relevant information with a report."));
        ContentPanel.Children.Add(Sub("If one network is failing"));
        // The advice is in order: test the server or bouncer first, then compare the connection
        // address with the connected server, then read the server's own error in Status.
        ContentPanel.Children.Add(Body("Open Network Settings and use Test server or Test ZNC before changing several settings at once. Compare Connection address with Connected server, check TLS/ZNC details, and review Status for the server's actual error message."));
    }

    /// <summary>
    /// Appends the feedback topic: what to report, which details help, which diagnostic reports to
    /// attach, and where to find the website.
    /// </summary>
    private void BuildFeedbackHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Feedback, Reports & Support"));
        ContentPanel.Children.Add(Sub("Report Bug / Feedback"));
        ContentPanel.Children.Add(Body("Use TorreTia's feedback/report window when something crashes, behaves incorrectly or is confusing. Describe what you were doing, what you expected and what actually happened."));
        ContentPanel.Children.Add(Sub("Useful details to include"));
        ContentPanel.Children.Add(Body("Include the IRC network, whether you connect directly or through ZNC/BNC, whether it happens every time, and the shortest steps that reproduce it. Screenshots are useful for layout/readability problems."));
        ContentPanel.Children.Add(Sub("Diagnostics"));
        // Repeats the warning from the diagnostics topic that copied raw or diagnostic text can
        // include server, account or host details. Keep the two warnings consistent.
        ContentPanel.Children.Add(Body("For connection or performance problems, add a Connection Diagnostics or UI Responsiveness report when relevant. Review copied diagnostic/raw IRC text before sharing because it may contain server, account or host information."));
        ContentPanel.Children.Add(Sub("Website and community"));
        ContentPanel.Children.Add(Body("About TorreTia provides the main TorreTia website. The website also links to the r/TorreTia Reddit community for release updates, discussion and feedback."));
    }

    /// <summary>
    /// Appends the account and gateway topic: account and device management, turning on the gateway
    /// per network, bouncer connections, and device upkeep.
    /// </summary>
    private void BuildAccountGatewayHelp()
    {
        ContentPanel.Children.Add(TopicTitle("TorreTia Account & Gateway"));
        ContentPanel.Children.Add(Sub("TorreTia Account"));
        ContentPanel.Children.Add(Body("Open TorreTia Account to sign this computer in, see devices associated with the account, refresh the device list, revoke an old device or log this computer out."));
        ContentPanel.Children.Add(Sub("TorreTia Gateway"));
        ContentPanel.Children.Add(Body("A saved network can use the TorreTia Gateway when the feature is available for your account. Enable it in Network Settings → Advanced for that network. The gateway is intended to connect using your TorreTia account identity rather than exposing the normal direct connection address."));
        ContentPanel.Children.Add(Sub("ZNC/BNC"));
        // States that the gateway and a bouncer do not combine: a bouncer connection goes straight
        // to the bouncer and is set up in Network Settings instead.
        ContentPanel.Children.Add(Body("ZNC/BNC connections go directly to the configured bouncer and do not use the TorreTia Gateway. If you use ZNC, configure the ZNC host/account/network name in Network Settings instead."));
        ContentPanel.Children.Add(Sub("Device safety"));
        ContentPanel.Children.Add(Body("Revoke devices you no longer use or recognise. Logging this computer out removes its current account session; your ordinary saved IRC networks remain local TorreTia configuration."));
    }

    /// <summary>
    /// Appends the censor display topic. It separates global display masking, set in Options, from
    /// per-channel Censor protection, then covers revealing words and simulation lines.
    /// </summary>
    private void BuildCensorDisplayHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Censor Display & Filtered Words"));
        ContentPanel.Children.Add(Sub("Filtered-word protection"));
        ContentPanel.Children.Add(Body("Global swear masking and Channel Protection are separate. For simple display-only masking, open File → Options → Chat Display, enable Mask swear / censor words in chat, and click Swear words... to edit the global list. Channel Protection → Censor is only needed when you want per-channel detection and moderation actions such as warnings, devoice, kicks or bans."));
        ContentPanel.Children.Add(Sub("Mask filtered words"));
        // Masking keeps the word's length: each character becomes one *, so a five-letter word
        // shows as *****. Only the local display changes, not the message on the network.
        ContentPanel.Children.Add(Body("Open File → Options → Chat Display and enable Mask filtered swear / censor words in chat when you want words caught by enabled censor lists hidden with matching-length * characters. The original IRC message is not changed on the network."));
        ContentPanel.Children.Add(Sub("Reveal a masked word"));
        ContentPanel.Children.Add(Body("Click a masked word when you need to see the word that was actually used. Click it again to hide it. This reveal is local to your TorreTia display."));
        ContentPanel.Children.Add(Sub("Simulation lines"));
        // Explains that simulation lines follow the same masking setting, so a rule match can be
        // explained without showing the word.
        ContentPanel.Children.Add(Body("When masking is enabled, filtered words shown inside Censor simulation text are masked too. That lets the simulation explain why the rule matched without automatically placing the offensive word on screen."));
    }

    /// <summary>
    /// Appends the shortcuts reference in four groups: message box, conversation view, tools and
    /// Help. Each group is a single Body string with entries separated by \n, one shortcut per
    /// line.
    /// </summary>
    private void BuildKeyboardShortcutsHelp()
    {
        ContentPanel.Children.Add(TopicTitle("Keyboard Shortcuts"));
        ContentPanel.Children.Add(Body("These are the main shortcuts intended for normal TorreTia use. Some Windows-standard text editing shortcuts also work where appropriate."));
        ContentPanel.Children.Add(Sub("Message box"));
        // Has eight message-box entries. The Ctrl+V entry says the image-upload flow is possible
        // only when uploads are enabled.
        ContentPanel.Children.Add(Body("Enter — send the current message/command.\nTab — complete a nickname; keep pressing Tab to cycle matching nicks.\nCtrl+B — bold.\nCtrl+I — italic.\nCtrl+U — underline.\nCtrl+K — IRC colour picker.\nCtrl+O — return following text to plain formatting.\nCtrl+V — paste text; if an image is on the clipboard and uploads are enabled, TorreTia can start the image-upload flow."));
        ContentPanel.Children.Add(Sub("Conversation view"));
        // F6 is described as reaching only invites up to 10 minutes old. F7 and F10 both act on
        // the same join-history advisory: F7 opens its details, and F10 clears the kick history
        // after confirmation. The function keys are not listed in numeric order, so read the whole
        // list before adding a key to avoid a duplicate.
        ContentPanel.Children.Add(Body("F6 — join the most recent IRC channel invite (up to 10 minutes old).\nF8 — ignore future IRC INVITEs from the sender of the most recent invite; manage the list under Protections → Other.\nF7 — open details for the most recent join-history advisory in the active channel.\nF10 — clear that advisory target's local kick / ban-kick history after confirmation.\nCtrl+Home — go to the top of currently loaded chat.\nCtrl+End — return to the newest message.\nCtrl+Shift+K — Quick Switcher.\nCtrl+Shift+H — Recent Conversations.\nAlt+Left — back to the previous conversation.\nAlt+Right — forward to the next conversation.\nCtrl+Shift+U — next unread conversation.\nCtrl+Shift+J — next mention.\nCtrl+Shift+R — mark all conversations read.\nCtrl+Shift+M — Mentions Inbox.\nCtrl+Shift+C — Conversation Dashboard."));
        ContentPanel.Children.Add(Sub("Tools"));
        // Ctrl+Shift+S is described as working only when Screenshot Upload is enabled.
        // Ctrl+Shift+P matches the Command Palette text in BuildSchedulesUtilitiesHelp.
        ContentPanel.Children.Add(Body("Ctrl+Shift+P — Command Palette.\nCtrl+Alt+S — Quick Reply Snippets.\nCtrl+Shift+G — Global Network Dashboard.\nCtrl+Shift+S — screenshot/upload flow when Screenshot Upload is enabled."));
        ContentPanel.Children.Add(Sub("Help"));
        // Escape is described as clearing Help search only when it contains text.
        ContentPanel.Children.Add(Body("Ctrl+F — focus Help search.\nEscape — clear Help search when text is present."));
    }
}
