/*
 * Holds two static lookup tables for the help window's search. TopicSearchText has one lowercase
 * keyword string per built-in topic, and an entry's position is its topic number, as the numbered
 * comments mark. Inserting or removing an entry therefore shifts every later topic.
 * CommandReference holds CommandHelp records for the slash commands.
 */
using System.Windows;

namespace TorreTia.App.Views
{
    public partial class HelpWindow : Window
    {
        #region topic-search-index
        // Search keywords for each built-in help topic, one string per topic, in topic order.
        private static readonly string[] TopicSearchText = new[]
        {
            // 0 Getting started
            "getting started connect network server join channel navigation unread scrollback draft",
            // 1 Connecting to networks
            "networks connection settings tls sasl znc bouncer gateway auto join export import health diagnostics raw irc network overview global network dashboard connect offline restore mark group read copy overview reconnect recovering",
            // 2 Channels and messages
            "channels messages topic modes people list reply quote thread upload input message box chat box editor typing nick nickname completion tab completion drafts multiline wrap paste clipboard spell spellcheck spellchecker spelling autocorrect auto-correct formatting bold italic underline colours colors symbols alt codes voice input bookmarks",
            // 3 People, notes and privacy
            "people notes user card whois aliases birthday local time nick watch history moderation contacts user lists ignore privates everything trusted users permanent bans all networks",
            // 4 Upload images for a link
            "upload image screenshot picture clipboard camera ctrl shift s catbox 0x0 torretia hosted public link",
            // 5 Media links, previews and privacy
            "media preview image video youtube tor proxy privacy links",
            // 6 Notifications and highlights
            "notifications highlights mentions inbox sound toast speech tts flash mute snooze smart highlight",
            // 7 Away, replies and logging
            "away auto-away back away log reply suffix summary deop",
            // 8 Translation and local AI summaries
            "translation translate send language local ai ollama translategemma ai summaries moderation",
            // 9 Workspaces, groups and status profiles
            "workspaces groups status profile startup preferred channel network",
            // 10 Search, timeline, bookmarks, links and logs
            "search message search activity timeline bookmarks link library mentions history logs",
            // 11 Channel protection and moderation notices
            "channel protection scan bad channels join messages probe bot flood clone censor swear swearing filtered words mask censor mask reveal **** takeover nickname spam evidence simulation enforce kick counter actions action library remembered bans tempban ircop kill kline gline",
            // 12 Services and support commands
            "services nickserv chanserv memoserv hostserv botserv operserv identify register authentication health",
            // 13 IRC operator and KILL/K-line
            "irc operator oper operator log kill kline gline whois oper now server notices",
            // 14 Sending and receiving files
            "dcc files send receive chat transfer download folder safety quarantine security centre resume accept part file virustotal defender sha256 connection setup nat port forwarding advertised ipv4",
            // 15 Add-ons and expanded protections
            "addons add-ons protections optional features plugins repository browser install update uninstall compatibility publisher spellchecker spell check autocorrect auto-correct irc operator commands channel protection alias tracker screenshot upload moss uploads voice to text ircop alerts media previews translation auto whois auto-whois slap system now playing fun addons scripting",
            // 16 Scripting and MSL scripts
            "scripting msl script manager aliases variables timers events hash tables script data ai assist",
            // 17 Backup, restore and privacy
            "backup restore export import local data retention privacy dashboard logs encryption cleanup crash recovery snapshot drafts",
            // 18 Options and appearance
            "appearance accessibility themes fonts colours colors readability timestamps nick colours scaling ui size interface size voice speech spellchecker spelling message input",
            // 19 ZNC and bouncers
            "znc bouncer playback buffers multiple networks test znc password",
            // 20 Advanced tools
            "tools dashboard network health diagnostics save report support bundle raw irc command palette snippets scheduled commands birthdays feedback global network dashboard conversation dashboard channel summary protection statistics",
            // 21 Command reference
            "slash commands command reference syntax examples aliases /server /join /j /part /leave /hop /cycle /rejoin /msg /query /notice /me /describe /say /amsg /ame /nick /topic /names /who /rwho /whois /ewhois /whowas /mode /umode /op /deop /voice /devoice /halfop /dehalfop /kick /ban /unban /invite /knock /ctcp /ping /time /version /away /back /notify /unnotify /ignore /unignore /identify /nickserv /ns /chanserv /cs /memoserv /ms /hostserv /hs /botserv /bs /operserv /os /oper /kill /kline /unkline /gline /check /zline /gzline /eline /shun /tempshun /sajoin /sapart /sanick /samode /chghost /chgident /chgname /sethost /setident /vhost /globops /locops /chatops /adchat /nachat /spamfilter /dccdeny /undccdeny /connect /squit /close /dns /botmotd /opermotd /tsctl /rehash /wallops /die /restart /onotice /opnotice /wallchops /wc /list /motd /admin /links /map /trace /info /sversion /serverversion /servertime /stime /stats /lusers /raw /quote /partall /closemsg /clear /echo /timestamp /titlebar /beep /play /sound /dice /roll /coin /8ball /eightball /fortune /excuse /dadjoke /react /birthday /countdown /mepack /textfx /texteffect /quit /disconnect",
            // 22 About and updates
            "updates beta open beta unavailable disabled about check updates installer website donate",
            // 23 Feature index
            "feature index find anything quick reference where is locate feature settings options addons protections",
            // 24 Typing, spellchecker, autocorrect and formatting
            "typing spellchecker spell check spelling autocorrect auto-correct exceptions dictionary suggestions right click underlines message input chat box editor multiline second line wrap paste clipboard draft tab nick nickname completion cycle formatting bold italic underline ctrl b ctrl i ctrl u ctrl k ctrl o symbols alt codes omega voice to text",
            // 25 Channel settings
            "channel settings topic bans ban list unban except exceptions invite exceptions modes key limit profile notifications logging translation now playing copy channel moderator remove selected refresh",
            // 26 Ignore, watch and user lists
            "user lists ignore ignored privates everything trusted trusted user permanent ban permban nick watch notify moderation people contacts manage rules all networks",
            // 27 Message tools and context menus
            "message tools right click reply quote thread follow thread bookmark details copy search context reaction edit box message details conversation bookmarks",
            // 28 Navigation, unread and search
            "navigation unread mentions active next unread next mention mark read clear unread conversation switcher global conversation dashboard sidebar filters",
            // 29 Moderation, history and evidence
            "moderation history evidence protection evidence activity details repeat offender user history timeline cases enforced simulation advisory review",
            // 30 Link library
            "link library ignored links ignore url domain user channel bookmark copy remove clear links advertising protection",
            // 31 Now playing and music announcements
            "now playing music spotify vlc browser companion brave extension player track album auto announce automatic channel media session",
            // 32 Schedules, snippets, palette and birthdays
            "scheduled commands schedules scheduler snippets quick snippets command palette birthdays countdown tools automation local timer recurring command",
            // 33 Connection health, raw and troubleshooting
            "diagnostics connection health network health raw irc raw viewer traffic ui responsiveness troubleshooting support report save diagnostic reconnect latency",
            // 34 Feedback and support reports
            "feedback report bug support feedback crash report diagnostics copy save report website reddit community",
            // 35 TorreTia account and gateway devices
            "torretia account device devices login logout revoke gateway hide ip account identity registered device",
            // 36 Swear masking
            "censor filtered words swear swearing mask **** reveal click filtered word simulation display hide offensive language protection",
            // 37 Keyboard shortcuts
            "keyboard shortcuts ctrl f ctrl home ctrl end ctrl b ctrl i ctrl u ctrl k ctrl o ctrl shift s tab escape enter shortcuts hotkeys",
            // 38 Windows and panels
            "window feature directory channel info channel mini dashboard channel list network overview server list activity timeline mentions inbox log viewer local data privacy dashboard theme builder symbol picker media viewer alias manager user history protections workspace manager",
            // 39 People notes, contacts and aliases
            "people notes contacts alias tracker alias manager alias details add person edit user details local time birthday whois manual alias merge undo clear irccloud",
            // 40 Smart highlight rules
            "smart highlight rules smart highlight rule editor highlight rule regex wildcard cooldown attention sound toast speech flash test duplicate enable disable nickserv account hostmask",
            // 41 Local AI and AI script assist
            "ai moderation local ai review evidence focus nick review locally ai script assist ai script generator anthropic api key generated script use this script ollama summaries",
            // 42 Protection actions and lists
            "protection actions protection action edit action library action library picker actions editor word list word combo flag editor channel combo flag editor word combination channel combination flag threshold distinct words evasion substitutions simulation enforce scan rules",
            // 43 Channel info, server list and network overview
            "channel info channel mini dashboard channel list server search loaded filter network overview global network dashboard server list topic users modes latency security",
            // 44 Secure file transfer and direct chat
            "dcc offer dcc chat offer receive file transfer accept decline save open folder direct chat dcc chat progress cancel firewall incoming outgoing connection setup diagnostics ip port resume security centre quarantine",
            // 45 Reply and quote settings
            "reply quote settings quote reply template append draft preserve draft custom template thread reply in thread follow thread",
            // 46 Theme builder, colour palette and media viewer
            "theme builder colour color palette custom theme background panels message text accent muted text base theme symbols alt codes media viewer",
            // 47 Add-on browser
            "addon browser trusted repository plugins catalogue install update uninstall publisher security compatibility",
            // 48 Local data, log viewer, retention and encryption
            "local data retention log viewer logs privacy dashboard clear history storage cleanup prune encryption crash recovery data folder",
            // 49 Specific DALnet channel operator workflow
            "dalnet channel ops network specific channel operator chanserv access akick invite op voice kick ban dalnet services tools",
            // 50 Registration code, welcome and about
            "about registration code welcome splash show splash website donate copy version check updates open beta version build registration",
            // 51 Options reference
            "options reference notices irc operator traffic away kick ban defaults logging encrypted logs file transfers dcc updates backup appearance notifications conversations chat display simple prompt selection prompt password prompt confirmation dialog",
            // 52 Main window
            "main window menus toolbar status bar widgets latency tls profile away unread now playing connection quick switcher recent conversations back forward search current conversation support bundle status profile do not disturb",
            // 53 Network server list
            "network settings server list choose network host port tls ssl sasl password nick username real name auto join startup commands services znc bouncer gateway oper test server test znc export import save",
            // 54 Mentions inbox
            "mentions inbox mentions highlight review refresh copy mention open conversation message search notification unread @ mention",
            // 55 Message search panel
            "message search message search context saved search recent stored locally words network channel nick when message context copy context bookmarks edit note remove bookmark clear all",
            // 56 Activity timeline panel
            "activity timeline away event digest joins parts quits kicks bans mode changes show find copy digest export csv user card clear digests newest clear filter",
            // 57 Join message scan
            "join message scan bad channel scan temporary scan client observed join messages warn kick kick ban cancel scan checked remaining matches skipped results bad channel list",
            // 58 People notes editor and user card
            "people notes add person edit user details add nick user card nick watch remove saved data private note birthday local time ident host account real name other aliases whois",
            // 59 Advanced user card
            "whois card user history current identity local time account status connection channels known aliases moderation protection history observed history shared channels recent activity copy mask host account refresh",
            // 60 AI channel summaries
            "dashboard ai channel summaries ollama model local ai catch up one user link library irc network health summary generated locally",
            // 61 Command palette
            "command palette quick switcher search feature action setting enter run escape close recent conversations open channel private message status buffer",
            // 62 Script editor and user access
            "script manager script editor script users access levels new open edit duplicate rename reload validate find replace go to line ai assist compatibility diagnostics export troubleshooting user host access",
            // 63 Word lists and flag editors
            "word list word combination channel combination flag editor add word remove selected enable rule punctuation separators evasion substitutions actions threshold distinct words protection",
            // 64 Moderation evidence workflow
            "moderation evidence log protection evidence review correct false positive unsure clear review next unreviewed delete export filtered copy tuning summary category nick score mode",
            // 65 Image and video viewer
            "media viewer image video open browser save as copy url pause volume upload confirm upload image dont ask again screenshot picture safety",
            // 66 Connection health headings
            "connection health diagnostics ui responsiveness ping reconnects services auto reconnect run diagnostics copy save support bundle stalls worst average export csv clear history",
            // 67 Local logs and data privacy
            "log viewer local data retention privacy dashboard filter logs search logs clear logs retention days storage prune clear selected open data folder passwords secrets",
            // 68 Workspace manager
            "workspace manager channel workspaces save current channels replace rename delete add current remove selected open workspace status profile preferred tab startup automatically activate cancel opening",
            // 69 Operator tools
            "irc operator tools find command operator messages information user actions bans exceptions filtering server administration oper permissions network policy",
            // 70 Feedback troubleshooting answers
            "troubleshooting cannot connect cannot join cannot send message text stuck input tab completion not working no sound notification missing history znc blank channel ui unreadable scaling frozen lag support bundle diagnostics",
            // 71 Moderation queue and people quick actions
            "moderation people users protection cases list review filter nick channel action warning kick ban evidence open user card history clear",
            // 72 Send translated text
            "translate send translation language detected target source text preview send translated replace draft keep original channel message",
            // 73 Manage saved people/contacts
            "contacts saved people user contacts address book notes nick aliases birthday local time add edit remove open user card",
            // 74 Protection activity case detail
            "protection activity details case details trigger evidence action score reason mode simulation enforced reviewed false positive correct unsure",
            // 75 Server list profiles and test server
            "server list servers network choose server connect test ping latency tls secure favourite preferred add edit remove reorder",
            // 76 Channel list browser
            "channel list list channels search filter users topic join double click refresh minimum users hide secret private",
            // 77 Colour palette
            "colour palette color palette irc colours foreground background reset recently used formatting ctrl k choose colour",
            // 78 Global conversation dashboard
            "global conversation dashboard conversations unread mentions active network channel private message sort filter open mark read",
            // 79 Global network dashboard
            "global network dashboard networks connected disconnected latency tls users channels services open overview reconnect diagnostics",
            // 80 Network overview panel
            "network overview server connection address connected server nickname channels users latency security tls sasl services health",
            // 81 Channel mini dashboard
            "channel mini dashboard channel stats topic users modes activity protection links mentions summary open channel settings",
            // 82 Advanced alias details dialog
            "alias details alias viewer previous nicks observed aliases delete clear irccloud identity open user card merge alias tracker",
            // 83 Editing a person's note
            "user note note editor person notes private note save delete birthday local time trusted nick watch contacts people",
            // 84 Status profiles
            "status profiles do not disturb quiet normal gaming work profile notifications sounds speech highlights apply workspace status bar",
            // 85 Toast Notifications
            "toast notification desktop notification click open conversation dismiss mention private message highlight windows notifications",
            // 86 Rename and organise groups
            "rename group network group sidebar group rename organise networks drag reorder collapse expand",
            // 87 Selection, password and confirmation prompts
            "selection prompt password prompt dialogs choose option password secret sasl znc nickserv confirmation cancel secure entry",
            // 88 Welcome, registration and import
            "first run welcome splash registration account setup new user clean install import existing settings starter networks",
            // 89 Automatic background information
            "auto whois auto-whois join user info whois on join background delayed replies status clutter people notes user card",
            // 90 Hover nickname cards and avatars
            "nick hover nickname hover user card pinned card avatar irccloud picture local time aliases also known as whois quick user info",
            // 91 Auto-away and away log
            "auto away away nick away nickname suffix return back moon button inactivity warning deop away reply away log",
            // 92 TorreTia Uploads images
            "screenshot uploads moss uploads image upload clipboard paste camera ctrl shift s enable disable safety acceptable use public shareable link click upload",
            // 93 Preview media privately
            "media previews privacy image preview youtube link preview tor proxy open external disable preview hover preview",
            // 94 Dictate messages into chat
            "voice to text microphone speech dictation chat input addon add-on enable disable windows speech",
            // 95 Announce the music playing
            "now playing auto announce music track browser companion spotify vlc channel announce automatic status",
            // 96 Slap system and recreational commands
            "slap system fun addons fun add-ons slap dad joke dice coin eightball fortune excuse text effects recreational commands",
            // 97 Watch operator notices for selected events
            "ircop alerts irc operator alerts operator notices alerts join oper event network staff addon add-on",
            // 98 Preview enforcement actions safely
            "channel protection simulation enforce enforcement simulated action would take action enable disable dry run review protection",
            // 99 Mask unwanted words locally
            "censor word lists filtered words swear swearing exact contains mask reveal click stars asterisks simulation censor protection",
            // 100 Detect individual host and mass-clone activity
            "nick flood individual host mass clone protection guest nickname changes threshold distinct users devoice kick ban protection",
            // 101 Detect advertised IRC channels or URLs
            "link channel advertising protection url invite channel advertise spam link advertising domains exemptions trusted",
            // 102 Controls for watched-channel join messages
            "bad channel watch join message scan badchan join scan temporary scan probe suspicious channel warning kick ban",
            // 103 User and host authority rules
            "permanent bans trusted users permban trusted user list host nickname rules add remove user lists immunity protection",
            // 104 Ignore noisy users/privates/everything
            "ignore users ignore privates ignore everything nick watch notify user lists private messages all messages watch online offline",
            // 105 Manage bans remembered by the client
            "channel ban lists bans +b exceptions +e invite exceptions +I remove unban refresh copy selected delete moderator channel settings",
            // 106 Recover buffers after attaching to ZNC
            "znc recovery playback history buffer playbuffer listchans attach bouncer reconnect missing channels blank rooms query history",
            // 107 Stale or sent text in the box
            "conversation drafts message input recovery stale text sent text remains multiline second line richtextbox clear draft switch channel tab completion",
            // 108 Find conversations quickly
            "search unread active filters unread only @ only mentions active reset active mark read next unread next mention sidebar conversation navigation",
            // 109 Encrypt the IRC connection
            "tls ssl secure connection certificate sasl authentication password network settings connection security starttls",
            // 110 Channels and commands after connecting
            "auto join autojoin startup commands connect channel network favourites favorites startup sequence commands after connect",
            // 111 Disconnect and recovery behaviour
            "reconnect disconnect quit connection lost retry recovery network offline online restore channels bouncer znc",
            // 112 Channel modes and access controls
            "channel modes mode key password limit +k +l channel settings moderated invite only secret private topic lock",
            // 113 Dedicated moderation commands
            "kick ban unban op deop voice devoice halfop moderation nick list right click channel operator shortcuts",
            // 114 Nickname actions and user information
            "user right click nick menu whois query message ignore trusted permanent ban nick watch operator moderation user card",
            // 115 Channel-level actions
            "channel right click menu settings info topic bans away event digest history messages hop rejoin part copy channel",
            // 116 Per-message actions
            "message right click reply quote thread bookmark details copy search context links translate moderation evidence",
            // 117 Display options and readability
            "chat display timestamps time nick colours colors nickname colour readability message font join part quit display options",
            // 118 Mentions and private messages
            "sound speech tts text to speech notifications mention read aloud mute voice audio options",
            // 119 Encrypted archives and privacy
            "logging logs encrypted logs retention history local data privacy clear prune export conversation log",
            // 120 Move settings between computers
            "backup restore import export settings networks profile data recovery local backup configuration",
            // 121 Receive direct transfers
            "downloads file transfer dcc receive save folder open folder incoming file path transfer options",
            // 122 Paste text or images
            "clipboard paste ctrl v image screenshot upload moss uploads text paste multiline send picture camera",
            // 123 Customise one channel
            "channel notifications mute sound highlight speech profile per channel settings logging translation now playing",
            // 124 Identity and account services
            "nick nickname account services identify nickserv away nick identity user card aliases account-notify",
            // 125 Join/part/quit/kick/mode messages
            "join part quit kick mode event display hide show event messages channel activity timeline chat options",
            // 126 IRC server notices
            "server notices wallops ircop traffic operator notices snomask oper connections server messages options",
            // 127 Link privacy and previews
            "tor proxy privacy media preview image viewer external link private loading browser media viewer",
            // 128 Find a feature or setting
            "find feature where is settings options search help command slash commands feature index menus add-ons protections tools",
            // 129 Operations dashboard and local assistant
            "dashboard ai setup check ai install ollama download model save ai settings channel summaries summarise selected everything person clear result activity refresh",
            // 130 Link library actions
            "dashboard link library activity links open copy url go to buffer bookmark remove ignore exact url domain nick channel ignored links refresh health stats",
            // 131 Channel-specific protection behaviour
            "channel protection overrides create override copy from remove override export import mossprotect template apply template per channel global inherited settings",
            // 132 Advanced protection editors
            "channel protection test nickname identity message exception actions action library word channel combinations prefixes apply changes save close simulation enforce",
            // 133 Scripts and source editing
            "script editor new open save save as save reload validate find replace go to line ai assist editing msl script errors reload",
            // 134 Scripts, access and diagnostics
            "script manager compatibility report troubleshooting snapshot diagnostics filters copy context export csv reload all duplicate rename users access scripts folder",
            // 135 Scheduled IRC commands
            "scheduled irc commands recurrence one time daily weekly interval enable disable run now next run save command scheduler automation",
            // 136 Saved insertable replies
            "quick reply snippets new save pin delete insert chat snippets reusable replies pinned quick text",
            // 137 Filtered global conversation list
            "global conversation dashboard filters all unread mentions pinned muted drafts reminders mark visible read next mention unread snooze unmute clear draft reminder",
            // 138 Network recovery controls
            "global network dashboard connect all offline reconnect recovering open next mention refresh network status open network health bulk actions",
            // 139 Recalling searches
            "message search saved search preset save as update delete recent search clear recent filters export csv open conversation user card context",
            // 140 Complete person investigation dialog
            "user card user history tabs identity moderation activity mask host account local time aliases kick history evidence message refresh copy summary",
            // 141 Manual identity linking
            "alias tracker add entry add alias remove merge undo clear irccloud clear all search identity aliases nickname history",
            // 142 Startup channels and per-network commands
            "network settings auto join add currently joined channel join now reorder startup commands oper now test server server list save network",
            // 143 Testing alert delivery and rules
            "options notifications test popup test speech triggers channels mute sounds speech highlight settings test notification",
            // 144 Save and restore local client data
            "options backup export backup import backup restore settings local configuration browse file transfer folder",
            // 145 Individual client behaviour switches
            "addons protections reset flood message ctcp dcc notice lag alias preview tor verify local ai ollama brave extension scripts folder setup",
            // 146 Saving one channel's settings
            "channel profile save channel profile copy to channel use global settings per channel topic bans modes notification logging translation now playing",
            // 147 Customising evidence review output
            "moderation evidence tuning summary export filtered review correct false positive unsure clear review next unreviewed delete evidence protection settings",
            // 148 TorreTia problem reports and bundles
            "support troubleshooting error log view error log support bundle create support bundle feedback report diagnostics privacy limited report bug save copy",
            // 149 Header connection buttons and status
            "connection controls connect disconnect reconnect status bar tls latency nickname connected server connection address current network quick actions",
            // 150 Sidebar organisation and selection
            "sidebar network tree conversation pin unpin move top reorder close part query collapse expand add network active unread mention filters quick switcher",
            // 151 Stored and on-screen message history
            "scrollback history load older logged messages current buffer clear buffer search conversation local history logs retention session",
            // 152 Automatic server failover
            "fallback servers reconnect order primary server alternate failover retry network settings connection recovery fallback list",
            // 153 IRC away profile and do-not-disturb
            "status profile available busy do not disturb dnd away notification profile muted quiet status dropdown workspace",
            // 154 Reminder dialog actions
            "conversation reminders reminder due snooze dismiss open conversation follow up local reminder notification toolbar",
            // 155 Receiving, accepting and declining file offers
            "dcc receive file offer accept decline save folder download open folder safety overwrite filename direct transfer progress cancel",
            // 156 Direct private chat connection
            "dcc chat direct chat offer accept decline firewall nat ip port troubleshooting connection direct peer chat",
            // 157 Viewing TorreTia's activity history
            "log viewer filter log search all logs clear search clear all logs local chat logging select log delete history",
            // 158 Private message bookmarks and notes
            "conversation bookmarks bookmark private note edit note refresh copy remove clear all local saved message",
            // 159 Browsing public channels and auditorium channels
            "channel list server search wildcard user count contains filter loaded refresh join auto join right click directory list",
            // 160 Selecting or entering another IRC network
            "server list choose network presets public network use this network host port tls known networks starter network",
            // 161 IRC formatting and character input
            "irc formatting colours colors bold italic underline reset palette symbol picker alt codes text effects ctrl b ctrl i ctrl u ctrl k ctrl o",
            // 162 Opening or saving shared media
            "media viewer open browser save as copy url image video preview download media privacy external browser",
            // 163 Filtering and grouping the roster
            "people list filters search watched away role account host notes aliases grouping flat channel nick list",
            // 164 Create or edit custom highlight rules
            "smart highlights editor rule match contains exact wildcard regex nick account host channel cooldown sound toast speech flash test duplicate",
            // 165 Message, join and mode scripting events
            "scripting events on text join part quit nick kick mode notice action alias command event handlers msl scripting reference",
            // 166 MSL local and global variables
            "scripting variables local global var set unset identifiers builtins parameters tokens timers timer repeat delay msl",
            // 167 MSL named lookup tables
            "scripting hash tables hmake hadd hdel hget hfind hfree data persistence script data msl table",
            // 168 Script problems and compatibility
            "scripting errors validation reload diagnostics compatibility access rules permissions script manager troubleshooting console line number error",
            // 169 The global swear mask list
            "global swear masking swear words word list file options chat display mask filtered censor words wildcard local display independent channel protection",
            // 170 Channel roster actions
            "nicklist right click channel status op deop halfop dehalfop voice devoice permissions user modes prefixes",
            // 171 Custom kick messages
            "nicklist kick ban custom reason dad joke quick kick kick ban mask custom message blank default moderation",
            // 172 Ignore noisy event types
            "ignore user ignored messages joins parts quits modes bans kicks nick changes hide channel activity option default chat display",
            // 173 Server link splits and recovery activity
            "netsplit netjoin split recovery mass quit mass join join flood suppression returning users protection channel recovery",
            // 174 Suspicious generated or randomized nicknames
            "suspicious random nickname detector sensitivity test nickname score threshold abusive wording random symbols leetspeak blocked patterns",
            // 175 Mask abusive words written to avoid filters
            "nickname evasion punctuation symbols leetspeak dirty dyrty slut normalize abuse detection comparison blocked patterns regex wildcard",
            // 176 Weight matches by user's moderation history
            "repeat offender intelligence previous protection cases evidence enforced simulation confidence medium advisory user history moderation evidence nickname host",
            // 177 Exclude trusted service bots
            "services bots hopm nickserv chanserv operserv service bot protection exclusions repeat offender trusted network service",
            // 178 IRC operator authentication
            "oper login /oper oper now auto oper network settings authentication failed operator name password raw oper ircop",
            // 179 Operator-only server information
            "irc operator log oper failed attempts snomask notices wallops kills klines glines operator traffic status routing",
            // 180 Recently seen former nickname details
            "whowas historical nickname ident host real name server signoff time server information old user offline",
            // 181 Complete visible member list
            "names channel full member list ircop hidden users prefixes operator halfop voice output channel complete list",
            // 182 Remember and recall commands
            "input history up arrow down arrow per channel query status network command history message history recall",
            // 183 Aggregate AWAY events
            "away event digest away summary joins protection events filter find event cards open evidence review while away",
            // 184 Message ordering and timestamp options
            "live message ordering arrival order server time ircv3 timestamps quit message ordering znc replay history playback",
            // 185 Mass-join limit and simulation
            "join flood mass join threshold window simulation enforce +Rm lockdown warning genuine joins netsplit excluded protection actions",
            // 186 Global list masking display
            "censor protection global masking difference moderation actions word lists channel protection file options display only local ****",
            // 187 Actions against a selected user
            "nicklist moderation kick ban custom reason channel status op deop halfop voice user history whois right click operator workflow",
            // 188 Simulated alert review before protection
            "protection alert simulation repeat offender suspicious nickname evidence user history advisory review before action false positive tuning"
        };
        #endregion

        #region slash-command-reference
        /// <summary>
        /// Each entry passes five strings: the command with any aliases, a usage pattern, an
        /// explanation, one example line and extra search words, such as "privmsg private message
        /// pm" for /msg. Topic 21's keyword string repeats these command names, so a command added
        /// here and not there is missing from that topic's keywords.
        /// </summary>
        private static readonly CommandHelp[] CommandReference = new[]
        {
            new CommandHelp("/server", "/server [-m] <host>[:+port]",
                "Connect this network to another IRC server. Use -m to open a separate temporary connection. A + before the port requests TLS.",
                "/server irc.example.net:+6697", "connect network tls ssl new connection"),
            new CommandHelp("/join /j", "/join <#channel> [key]",
                "Join an IRC channel. /j is a shorter alias.",
                "/join #help", "channel enter"),
            new CommandHelp("/part /leave", "/part [#channel] [message]",
                "Leave the current channel, or a named channel, with an optional part message.",
                "/part #help See you later", "channel leave"),
            new CommandHelp("/hop /cycle /rejoin", "/hop [#channel]",
                "Leave and immediately rejoin a channel. /cycle and /rejoin provide the same convenience.",
                "/hop", "channel refresh rejoin"),
            new CommandHelp("/msg", "/msg <nick|#channel> <message>",
                "Send a private message or send text to a named channel.",
                "/msg Alex Hello", "privmsg private message pm"),
            new CommandHelp("/query", "/query <nick> [message]",
                "Open a private-message conversation, optionally sending the first message.",
                "/query Alex Hello", "private message pm chat"),
            new CommandHelp("/notice", "/notice <nick|#channel> <message>",
                "Send an IRC NOTICE.",
                "/notice Alex Please check your PM", "notice"),
            new CommandHelp("/me", "/me <action>",
                "Send an IRC action to the current conversation. Actions appear as • Nick action rather than normal (Nick): chat.",
                "/me waves", "action emote"),
            new CommandHelp("/describe", "/describe <target> <action>",
                "Send an IRC action to a specific nick or channel.",
                "/describe #help waves", "action emote target"),
            new CommandHelp("/say", "/say <message>",
                "Send normal chat text to the current conversation. This is useful from aliases or scripts.",
                "/say Hello everyone", "chat text"),
            new CommandHelp("/amsg", "/amsg <message>",
                "Send the same normal message to all joined channels on the current network.",
                "/amsg Dinner time — back soon", "all channels message"),
            new CommandHelp("/ame", "/ame <action>",
                "Send the same action to all joined channels on the current network.",
                "/ame is away for lunch", "all channels action"),
            new CommandHelp("/nick", "/nick <newnick>",
                "Change your nickname on the current IRC network.",
                "/nick MauriceMoss", "nickname rename"),
            new CommandHelp("/topic", "/topic [#channel] [new topic]",
                "View or change a channel topic, depending on your channel permissions.",
                "/topic #help Welcome to #help", "channel topic"),
            new CommandHelp("/names", "/names [#channel]",
                "Ask the IRC server for the complete nickname list it permits you to see. If that channel is open in TorreTia, the result is shown in the channel; otherwise it stays with the conversation where you requested it. IRC operators may see users that an ordinary user cannot, depending on the server.",
                "/names #help", "users nick list roster ircop complete visible channel output"),
            new CommandHelp("/who", "/who <mask|#channel>",
                "Request IRC WHO information from the server.",
                "/who #help", "lookup users"),
            new CommandHelp("/whois", "/whois <nick>  |  /whois <target> <nick>",
                "Request normal IRC WHOIS information. TorreTia uses the standard fast WHOIS nick form for a one-nick request. The standard server-target form remains available.",
                "/whois Alex", "lookup user info identity normal fast target server"),
            new CommandHelp("/ewhois", "/ewhois <nick>  |  /ewhois <target> <nick>",
                "Request TorreTia Extended WHOIS. Extended WHOIS shows the complete detail set and, for a one-nick lookup, uses WHOIS nick nick so supported servers can provide authoritative idle/signon information.",
                "/ewhois Alex", "extended whois lookup user info identity idle signon real host ip target server"),
            new CommandHelp("/whowas", "/whowas <nick>",
                "Ask the server for historical information about a nickname that is no longer online. TorreTia shows all useful WHOWAS details returned by the server, including recorded host, real host/IP for IRC operators when supplied, account, country/ASN on supported UnrealIRCd versions, real name and server information.",
                "/whowas Alex", "lookup old nickname historical ident host real hostname IP address account country ASN server details ircop"),
            new CommandHelp("/mode", "/mode <target> <modes> [parameters]",
                "View or change IRC channel or nickname modes.",
                "/mode #help +m", "channel modes user modes"),
            new CommandHelp("/timer /timers", "/timerNAME repeats seconds command | /.timerNAME repeats seconds command | /timerNAME off | /timer off | /timerNAME (inspect) | /timers",
                "Create or cancel LOCAL mIRC-compatible script timers. A repeat count of 0 repeats indefinitely. /timer confirms creation, stop, pause and resume requests locally, while /.timer is silent. /timerNAME with no arguments inspects its state; invalid timer arguments report a local error. /timers lists named timers and shows the number of unnamed timers. Timers execute using their original IRC network and the scripting engine, not by sending TIMER to the server. Requires Scripting enabled. $timer(NAME).reps and .delay inspect named timers; .secs shows the countdown to the next execution. .ticks/.runs counts executions, .errors counts callback exceptions, and .last displays the last execution time in UTC. Pausing preserves the remaining delay. on *:START: can initialise them when scripts load.",
                "/.timerHousekeeping 0 30 checkexpiry", "script timer msl timers silent repeat cancel start load timeout network"),
            new CommandHelp("/umode", "/umode [modes]",
                "View or request changes to your own IRC user modes without typing your nickname. If +H is active, /umode -H can temporarily part/rejoin joined channels (Options > Nick / User Modes, enabled by default). The server-confirmed mode change appears in Status; also works in Network Settings > Additional startup commands (e.g. /umode +w).",
                "/umode +w", "user mode self mode wallops startup commands additional status confirmation"),
            new CommandHelp("/op /deop", "/op <nick...>  |  /deop <nick...>",
                "Give or remove channel operator status for one or more nicknames.",
                "/op Alex Sam", "channel operator mode +o -o"),
            new CommandHelp("/voice /devoice", "/voice <nick...>  |  /devoice <nick...>",
                "Give or remove channel voice for one or more nicknames.",
                "/voice Alex", "channel voice mode +v -v"),
            new CommandHelp("/halfop /dehalfop", "/halfop <nick...>  |  /dehalfop <nick...>",
                "Give or remove half-operator status on networks that support it.",
                "/halfop Alex", "channel half operator mode +h -h"),
            new CommandHelp("/kick", "/kick [#channel] <nick> [reason]",
                "Kick a nickname from a channel when you have permission.",
                "/kick Alex Please stop flooding", "moderation channel remove user"),
            new CommandHelp("/ban", "/ban [#channel] <nick|mask>",
                "Set a channel ban. TorreTia can resolve a nickname to a suitable mask when information is available.",
                "/ban Alex", "moderation +b mask"),
            new CommandHelp("/unban", "/unban [#channel] <mask>",
                "Remove a channel ban mask.",
                "/unban *!*@example.host", "moderation -b mask"),
            new CommandHelp("/invite", "/invite <nick> [#channel]",
                "Invite a nickname to a channel.",
                "/invite Alex #help", "channel invitation"),
            new CommandHelp("/knock", "/knock <#channel> [message]",
                "Ask to enter an invite-only channel on networks that support KNOCK.",
                "/knock #private Please invite me", "channel invite only"),
            new CommandHelp("/ctcp", "/ctcp <nick> <command> [text]",
                "Send a CTCP request such as VERSION, TIME or PING.",
                "/ctcp Alex VERSION", "client request version time ping"),
            new CommandHelp("/ping", "/ping <nick>",
                "Send a CTCP PING to a nickname to measure a reply round trip.",
                "/ping Alex", "ctcp latency"),
            new CommandHelp("/time", "/time <nick>",
                "Send a CTCP TIME request to a nickname.",
                "/time Alex", "ctcp clock"),
            new CommandHelp("/version", "/version <nick>",
                "Send a CTCP VERSION request to a nickname.",
                "/version Alex", "ctcp client"),
            new CommandHelp("/away", "/away [message]",
                "Mark yourself away, optionally with an away message. TorreTia's Auto-Away settings can also manage this automatically.",
                "/away At dinner", "away status"),
            new CommandHelp("/back", "/back",
                "Clear your away state and return from TorreTia's Away mode.",
                "/back", "away return"),
            new CommandHelp("/notify /unnotify", "/notify <nick...>  |  /unnotify <nick...>",
                "Add or remove nicknames from TorreTia's notify/watch list.",
                "/notify Alex", "watch nick online offline"),
            new CommandHelp("/ignore /unignore", "/ignore [-all] <nick|pattern>  |  /unignore [-all] <nick|pattern>",
                "Add or remove an Ignore: Everything rule. Without -all the rule belongs only to the current network; -all manages the All networks list. If a global wildcard still matches a nick, removing a network-only entry does not make that nick visible again.",
                "/ignore -all Noisy*", "block mute local global all networks wildcard user lists"),
            new CommandHelp("/identify", "/identify <password>",
                "Send an identify request using the Services configuration for the current network. Avoid typing passwords where other people can see your screen.",
                "/identify my-password", "services nickserv login authentication"),
            new CommandHelp("/nickserv /ns", "/ns <command>",
                "Send a command to NickServ. On DALnet, TorreTia uses the native NICKSERV command so operator-aware HELP output matches /raw NICKSERV.",
                "/ns INFO MauriceMoss", "services nickname"),
            new CommandHelp("/chanserv /cs", "/cs <command>",
                "Send a command to ChanServ using the configured Services name for this network.",
                "/cs INFO #help", "services channel"),
            new CommandHelp("/memoserv /ms", "/ms <command>",
                "Send a command to MemoServ.",
                "/ms LIST", "services memo"),
            new CommandHelp("/hostserv /hs", "/hs <command>",
                "Send a command to HostServ.",
                "/hs ON", "services vhost cloak"),
            new CommandHelp("/botserv /bs", "/bs <command>",
                "Send a command to BotServ.",
                "/bs INFO #help", "services bot"),
            new CommandHelp("/operserv /os", "/os <command>",
                "Send a command to OperServ. This normally requires Services operator privileges.",
                "/os STATS", "services operator admin"),
            new CommandHelp("/oper", "/oper <name> <password>",
                "Request IRC operator status from the server. Network Settings can also store operator details for OPER now/automatic use.",
                "/oper MyOperName my-password", "irc operator admin login"),
            new CommandHelp("/kill", "/kill <nick> <reason>",
                "IRC operator command: disconnect a user from the network. TorreTia requires a current live IRCop session before sending it.",
                "/kill BadNick Abuse", "ircop operator moderation"),
            new CommandHelp("/kline /gline /zline /gzline", "/kline <parameters>  |  /gline <parameters>  |  /zline <parameters>  |  /gzline <parameters>",
                "IRC operator ban commands. Exact syntax depends on the IRC server software and network policy, so TorreTia passes the supplied parameters through unchanged.",
                "/gline *@bad.host 1h :Abuse", "ircop operator ban network ip"),
            new CommandHelp("/unkline", "/unkline <nick or user@hostmask>",
                "DALnet/Bahamut operator command that removes a server K-line. The mask must match the K-line the server has stored; use /stats k when you need to inspect it.",
                "/unkline user@host.example", "dalnet bahamut ircop operator kline remove ban"),
            new CommandHelp("/check", "/check nick <nick>",
                "DALnet/Bahamut operator CHECK command. CHECK NICK reports why a nickname is unavailable or being held. TorreTia passes other CHECK arguments through unchanged so server-supported CHECK extensions remain usable.",
                "/check nick Drew", "dalnet bahamut ircop operator nickname enforcer sqline"),
            new CommandHelp("/sajoin /sapart /sanick", "/sajoin <nick> <#channel>  |  /sapart <nick> <#channel> [reason]  |  /sanick <nick> <newnick>",
                "IRC operator force-user commands on networks that support them. These are the typed equivalents of the Force actions in the IRCop user menu.",
                "/sajoin Alex #help", "ircop operator force join part nick unrealircd"),
            new CommandHelp("/rwho (Bahamut only)", "/rwho [<matchflags>[/<outputflags>[:<cookie>]] <args>]",
                "Runs Bahamut RWHO and shows replies in the RWHO Results window. On Bahamut/DALnet, typing /rwho by itself opens the RWHO helper with plain-English descriptions, examples, selectable match/output flags and a command preview. You can still type the complete Bahamut syntax directly. The command is disabled on unrelated IRCds.",
                "/rwho +m/nuhRisfm o", "bahamut rwho helper operator search real host ip clones modes"),
            new CommandHelp("/samode /chghost /chgident /chgname", "/samode <target> <modes...>  |  /chghost <nick> <host>  |  /chgident <nick> <ident>  |  /chgname <nick> <real name>",
                "Additional IRC operator user-management commands. Server support and permissions vary.",
                "/chghost Alex staff.example", "ircop operator force user host ident gecos modes unrealircd"),
            new CommandHelp("/shun /tempshun /eline", "/shun <parameters>  |  /tempshun <parameters>  |  /eline <parameters>",
                "IRC operator restriction/exception commands. TorreTia leaves the network-specific parameters unchanged.",
                "/tempshun Alex", "ircop operator restriction ban exception unrealircd"),
            new CommandHelp("/globops /locops /chatops /adchat /nachat", "/globops <message>  |  /locops <message>  |  /chatops <message>",
                "Send operator communications on networks that support the selected command. ADCHAT/NACHAT are also accepted for networks that provide them.",
                "/globops Maintenance shortly", "ircop operator communications notice dalnet unrealircd"),
            new CommandHelp("/sethost /setident /vhost", "/sethost <host>  |  /setident <ident>  |  /vhost <login> <password>",
                "IRC operator/server-specific identity commands where supported.",
                "/sethost staff.example", "ircop operator host ident vhost unrealircd"),
            new CommandHelp("/spamfilter /dccdeny /undccdeny", "/spamfilter <parameters>  |  /dccdeny <parameters>  |  /undccdeny <parameters>",
                "Advanced IRC operator filtering commands. Use the network/server help for the exact syntax.",
                "/dccdeny *.exe :Blocked file type", "ircop operator filtering dcc unrealircd"),
            new CommandHelp("/connect /squit /close /dns /botmotd /opermotd /tsctl", "/connect <server>  |  /squit <server> [reason]  |  /close  |  /dns [args]  |  /botmotd  |  /opermotd  |  /tsctl <args>",
                "Additional server-operator commands corresponding to the IRC Operator Tools window. Availability depends on the IRCd.",
                "/opermotd", "ircop operator server administration unrealircd"),
            new CommandHelp("/rehash", "/rehash [server]",
                "IRC operator command: ask the IRC server to reload its configuration.",
                "/rehash", "ircop operator config reload"),
            new CommandHelp("/wallops", "/wallops <message>",
                "Send a WALLOPS message when your IRC operator privileges and network policy allow it.",
                "/wallops Maintenance begins shortly", "ircop operator notice"),
            new CommandHelp("/die /restart", "/die [reason]  |  /restart [reason]",
                "High-impact IRC operator commands that stop or restart the server when supported. Use only when you are authorised to administer that server.",
                "/restart Planned maintenance", "ircop operator server dangerous"),
           new CommandHelp("/onotice", "/onotice <message>",
               "Send an IRC NOTICE to the operators of the current channel. TorreTia prefixes the text with 'Op Notice:'.",
               "/onotice Please check the recent joins.", "channel operators op notice private operator-only notice"),
           new CommandHelp("/opnotice", "/opnotice <message>",
               "Alias of /onotice. Sends an IRC NOTICE to the operators of the current channel.",
               "/opnotice Please check the recent joins.", "channel operators op notice alias"),
           new CommandHelp("/wallchops /wc", "/wallchops <message>",
               "Send a message to channel operators using the network's supported operator-target syntax.",
               "/wc Please check the ban list", "channel ops message"),
           new CommandHelp("/list", "/list [filter]",
               "Request the IRC server's channel list. The Channel List window provides a graphical version.",
               "/list", "channels directory"),
           new CommandHelp("/motd", "/motd [server]",
               "Request the Message of the Day. If a linked server name is supplied, TorreTia sends MOTD for that server instead of the server you are directly connected to.",
               "/motd hub.example.net", "server information linked server"),
           new CommandHelp("/admin", "/admin [server]",
               "Request the IRC server's administrative contact information.",
               "/admin", "server information"),
           new CommandHelp("/links", "/links [mask]",
               "Show the IRC server links/topology returned by the network.",
               "/links", "server network topology"),
           new CommandHelp("/map", "/map [server]",
               "Request the server map when supported (commonly UnrealIRCd). Unsupported networks will say so.",
               "/map", "server network topology unrealircd"),
           new CommandHelp("/trace", "/trace [target]",
               "Request the server/network TRACE information permitted to your connection.",
               "/trace", "server network trace routing"),
           new CommandHelp("/info", "/info [server]",
               "Request server software/information text.",
               "/info", "server information"),
           new CommandHelp("/sversion", "/sversion [server]",
               "Request the IRC server software version. /serverversion is an alias; /version remains CTCP VERSION to a user.",
               "/sversion", "server version"),
           new CommandHelp("/servertime", "/servertime [server]",
               "Request the IRC server's current time. /stime is an alias; /time remains CTCP TIME to a user.",
               "/servertime", "server time"),
           new CommandHelp("/stats", "/stats <letter> [server]",
               "Request an IRC STATS report. Available letters and permissions vary by network.",
               "/stats u", "server statistics"),
           new CommandHelp("/lusers", "/lusers",
               "Request the server's current user/channel count summary.",
               "/lusers", "server users statistics"),
           new CommandHelp("/raw /quote", "/raw <IRC line>",
               "Send a raw IRC protocol command. /quote is an alias. Common server-information replies such as VERSION, TIME, STATS, LINKS, MAP, TRACE, INFO and ADMIN are routed back to the buffer where you issued the command. Use this only when you understand the command; TorreTia applies extra checks to high-impact IRCop verbs.",
               "/quote VERSION", "advanced protocol quote"),
           new CommandHelp("/partall", "/partall [message]",
               "Leave every joined channel on the current network.",
               "/partall Reconnecting soon", "all channels leave"),
           new CommandHelp("/closemsg", "/closemsg [nick]",
               "Close a private-message conversation locally.",
               "/closemsg Alex", "private message close tab"),
           new CommandHelp("/clear", "/clear",
               "Clear the visible text in the current conversation locally.",
               "/clear", "screen local chat"),
           new CommandHelp("/echo", "/echo <text>",
               "Display text locally in the current conversation without sending anything to IRC.",
               "/echo This is only visible to me", "local text"),
           new CommandHelp("/timestamp", "/timestamp [on|off]",
               "Toggle timestamps in chat, or set an explicit state when supported by the current settings.",
               "/timestamp on", "time display"),
           new CommandHelp("/titlebar", "/titlebar <text>",
               "Set custom local title-bar text.",
               "/titlebar Testing network", "window title local"),
           new CommandHelp("/beep", "/beep",
               "Play a local notification beep.",
               "/beep", "sound local"),
           new CommandHelp("/play /sound", "/play <file>  |  /sound <file>",
               "Play a local sound file when the file and format are supported.",
               "/sound alert.wav", "audio local"),
           new CommandHelp("/dice /roll", "/dice [sides]",
               "Roll a virtual die. /roll is an alias.",
               "/roll 20", "fun random"),
           new CommandHelp("/coin", "/coin",
               "Flip a virtual coin.",
               "/coin", "fun random"),
           new CommandHelp("/8ball /eightball", "/8ball <question>",
               "Ask the local Magic 8-Ball style responder a question.",
               "/8ball Will it rain?", "fun random"),
           new CommandHelp("/fortune", "/fortune",
               "Show a local fortune-style line.",
               "/fortune", "fun"),
           new CommandHelp("/excuse", "/excuse",
               "Show a random light-hearted excuse.",
               "/excuse", "fun"),
           new CommandHelp("/dadjoke", "/dadjoke",
               "Show a random dad joke.",
               "/dadjoke", "fun joke"),
           new CommandHelp("/react", "/react <reaction>",
               "Post a quick reaction using TorreTia's reaction helper.",
               "/react 👍", "fun reaction emoji"),
           new CommandHelp("/birthday", "/birthday <subcommand>",
               "Use TorreTia's birthday helper. Birthday Manager is available from Tools for graphical management.",
               "/birthday", "people birthdays"),
           new CommandHelp("/countdown", "/countdown <arguments>",
               "Use TorreTia's local countdown helper.",
               "/countdown", "timer fun"),
           new CommandHelp("/mepack", "/mepack <arguments>",
               "Use TorreTia's action/message pack helper.",
               "/mepack", "actions fun"),
           new CommandHelp("/textfx /texteffect", "/textfx <arguments>",
               "Apply one of TorreTia's text effects before sending or displaying text.",
               "/textfx", "text formatting effect"),
            new CommandHelp("/quit /disconnect", "/quit [message]",
                "Disconnect the current IRC network, optionally with a quit message. /disconnect is an alias.",
                "/quit Goodbye", "network leave disconnect")
        };
        #endregion
    }
}
