using TorreTia.Core;

namespace TorreTia.App.Services;

/// <summary>Anope service command construction. Pure command-string fragments - each returns the
/// full text to send to the service nick, so it keeps one place for vocabulary and needs no
/// dependency on any particular connection. Vocabulary matches Anope's OperServ/ChanServ/BotServ/
/// NickServ modules; anything a given Anope build lacks is answered by that service itself.</summary>
public static class AnopeCommands
{
    /// <summary>
    /// Overloads differ only by the description, which follows the channel after one space. An
    /// empty description still leaves a trailing space, e.g. "REGISTER #moss ".
    /// </summary>
    public static string RegisterChannel(string channel) => "REGISTER " + channel;
    public static string RegisterChannel(string channel, string description) => "REGISTER " + channel + " " + description;
    /// <summary>
    /// The channel name is sent twice, e.g. DropChannel("#moss") gives "DROP #moss #moss".
    /// </summary>
    public static string DropChannel(string channel) => "DROP " + channel + " " + channel;
    public static string ChannelInfo(string channel) => "INFO " + channel;

    // Channel access: direct one-shot channel-mode operations, plus invite and the
    // GETKEY/STATUS/SYNC/ENFORCE/MODE LOCK commands handled by ChanServ itself.
    public static string Invite(string channel) => "INVITE " + channel;
    /// <summary>
    /// Arguments are joined with single spaces as given. A nick containing a space reaches the
    /// service as two arguments.
    /// </summary>
    public static string Op(string channel, string who) => "OP " + channel + " " + who;
    public static string Deop(string channel, string who) => "DEOP " + channel + " " + who;
    public static string Voice(string channel, string who) => "VOICE " + channel + " " + who;
    public static string Devoice(string channel, string who) => "DEVOICE " + channel + " " + who;
    public static string Halfop(string channel, string who) => "HALFOP " + channel + " " + who;
    public static string Dehalfop(string channel, string who) => "DEHALFOP " + channel + " " + who;
    public static string Owner(string channel, string who) => "OWNER " + channel + " " + who;
    public static string Deowner(string channel, string who) => "DEOWNER " + channel + " " + who;
    public static string Protect(string channel, string who) => "PROTECT " + channel + " " + who;
    public static string Deprotect(string channel, string who) => "DEPROTECT " + channel + " " + who;
    /// <summary>
    /// Only a null or empty reason is omitted; a whitespace-only reason is still appended.
    /// Kick("#c", "bob", "") gives "KICK #c bob".
    /// </summary>
    public static string Kick(string channel, string who, string reason) =>
        string.IsNullOrEmpty(reason) ? "KICK " + channel + " " + who : $"KICK {channel} {who} {reason}";
    public static string Ban(string channel, string mask) => "BAN " + channel + " " + mask;
    /// <summary>
    /// Same reason rule as Kick: KickBan("#c", "bob", null) gives "KICKBAN #c bob".
    /// </summary>
    public static string KickBan(string channel, string who, string reason) =>
        string.IsNullOrEmpty(reason) ? "KICKBAN " + channel + " " + who : $"KICKBAN {channel} {who} {reason}";
    public static string Unban(string channel, string mask) => "UNBAN " + channel + " " + mask;
    public static string Quiet(string channel, string mask) => "QUIET " + channel + " " + mask;
    public static string Unquiet(string channel, string mask) => "UNQUIET " + channel + " " + mask;
    /// <summary>
    /// SET sits between channel and text, e.g. Topic("#c", "hi all") gives "TOPIC #c SET hi all".
    /// </summary>
    public static string Topic(string channel, string text) => "TOPIC " + channel + " SET " + text;
    public static string GetKey(string channel) => "GETKEY " + channel;
    /// <summary>STATUS on a whole channel or, with <paramref name="who"/>, on just one user.</summary>
    public static string Status(string channel, string who = null) =>
        who == null ? "STATUS " + channel : "STATUS " + channel + " " + who;
    public static string Sync(string channel) => "SYNC " + channel;
    // UP/DOWN take an optional nick - null means "you".
    public static string Up(string channel, string who = null) => who == null ? "UP " + channel : "UP " + channel + " " + who;
    /// <summary>
    /// Only null drops the nick. An empty string gives "DOWN #c " with a trailing space, and the
    /// same holds for Up.
    /// </summary>
    public static string Down(string channel, string who = null) => who == null ? "DOWN " + channel : "DOWN " + channel + " " + who;
    public static string Enforce(string channel) => "ENFORCE " + channel;
    /// <summary>
    /// For example, ModeLock("#c", "+nt") gives "MODE #c LOCK SET +nt".
    /// </summary>
    public static string ModeLock(string channel, string modes) => "MODE " + channel + " LOCK SET " + modes;

    // Channel levels: explicit AOP/SOP/VOP/HOP/QOP list management (ADD/DEL/LIST).
    public static string AddAop(string channel, string who) => "AOP " + channel + " ADD " + who;
    public static string RemoveAop(string channel, string who) => "AOP " + channel + " DEL " + who;
    public static string ListAop(string channel) => "AOP " + channel + " LIST";
    public static string AddSop(string channel, string who) => "SOP " + channel + " ADD " + who;
    public static string RemoveSop(string channel, string who) => "SOP " + channel + " DEL " + who;
    public static string ListSop(string channel) => "SOP " + channel + " LIST";
    public static string AddVop(string channel, string who) => "VOP " + channel + " ADD " + who;
    public static string RemoveVop(string channel, string who) => "VOP " + channel + " DEL " + who;
    public static string ListVop(string channel) => "VOP " + channel + " LIST";
    public static string AddHop(string channel, string who) => "HOP " + channel + " ADD " + who;
    public static string RemoveHop(string channel, string who) => "HOP " + channel + " DEL " + who;
    public static string ListHop(string channel) => "HOP " + channel + " LIST";
    public static string AddQop(string channel, string who) => "QOP " + channel + " ADD " + who;
    public static string RemoveQop(string channel, string who) => "QOP " + channel + " DEL " + who;
    public static string ListQop(string channel) => "QOP " + channel + " LIST";

    // AKICK - persistent, ChanServ-side kick/ban list.
    public static string AkickList(string channel) => "AKICK " + channel + " LIST";
    /// <summary>Raw mask (e.g. "Nick!ident@host") or nick, passed through as given.</summary>
    public static string AkickAdd(string channel, string who) => "AKICK " + channel + " ADD " + who;
    public static string AkickDel(string channel, string who) => "AKICK " + channel + " DEL " + who;

    // Channel settings - the SET options. Values are appended as given.
    public static string SetDescription(string channel, string text) => "SET " + channel + " DESCRIPTION " + text;
    /// <summary>
    /// SetEmail, SetPrivate and SetSecure also have one-argument overloads further down that build
    /// account-level "SET EMAIL x" without a channel. The argument count alone decides which form
    /// is built.
    /// </summary>
    public static string SetEmail(string channel, string email) => "SET " + channel + " EMAIL " + email;
    public static string SetUrl(string channel, string url) => "SET " + channel + " URL " + url;
    public static string SetKeepTopic(string channel, string onOff) => "SET " + channel + " KEEPTOPIC " + onOff;
    public static string SetPrivate(string channel, string onOff) => "SET " + channel + " PRIVATE " + onOff;
    public static string SetRestricted(string channel, string onOff) => "SET " + channel + " RESTRICTED " + onOff;
    public static string SetSecure(string channel, string onOff) => "SET " + channel + " SECURE " + onOff;
    public static string SetSecureOps(string channel, string onOff) => "SET " + channel + " SECUREOPS " + onOff;
    public static string SetPeace(string channel, string onOff) => "SET " + channel + " PEACE " + onOff;
    public static string SetPersist(string channel, string onOff) => "SET " + channel + " PERSIST " + onOff;
    /// <summary>Transfer the channel to another registered nick's account (FOUNDER setting).</summary>
    public static string SetFounder(string channel, string newFounder) => "SET " + channel + " FOUNDER " + newFounder;

    // Entry messages - notices a service sends to users just joining the channel.
    public static string EntryMsgAdd(string channel, string message) => "ENTRYMSG " + channel + " ADD " + message;
    public static string EntryMsgList(string channel) => "ENTRYMSG " + channel + " LIST";
    /// <summary>
    /// The entry number is a string passed through unparsed, e.g. EntryMsgDel("#c", "2") gives
    /// "ENTRYMSG #c DEL 2".
    /// </summary>
    public static string EntryMsgDel(string channel, string number) => "ENTRYMSG " + channel + " DEL " + number;

    // NickServ account management - recovering/reclaiming/reserving a nickname, and
    // viewing/editing this user's own account settings.
    public static string GhostMyNick(string nick, string password) => "GHOST " + nick + " " + password;
    /// <summary>Reclaim a protected nickname held by someone else.</summary>
    public static string RecoverMyNick(string nick, string password) => "RECOVER " + nick + " " + password;
    /// <summary>
    /// The returned text contains the password verbatim, as do GhostMyNick, RecoverMyNick, Group
    /// and SetPassword.
    /// </summary>
    public static string Release(string nick, string password) => "RELEASE " + nick + " " + password;
    /// <summary>
    /// Same "DROP x" shape as the channel form but with the name once. Only the service nick the
    /// text is sent to tells the two apart.
    /// </summary>
    public static string DropNick(string nick) => "DROP " + nick;
    /// <summary>
    /// NickInfo, ChannelInfo and BotServInfo all produce identical "INFO x" text.
    /// </summary>
    public static string NickInfo(string nick) => "INFO " + nick;
    /// <summary>
    /// A one-argument Status("x") call binds here rather than to the channel overload with its
    /// optional parameter. Both yield "STATUS x".
    /// </summary>
    public static string Status(string nick) => "STATUS " + nick;
    /// <summary>
    /// ALIST takes no arguments and lists channels for the account of the sender.
    /// </summary>
    public static string ListMyChannels() => "ALIST";
    /// <summary>GROUP links the current nickname into *another* account (the one owning
    /// <paramref name="targetNick"/>).</summary>
    public static string Group(string targetNick, string password) => "GROUP " + targetNick + " " + password;
    public static string SetPassword(string password) => "SET PASSWORD " + password;
    public static string SetEmail(string email) => "SET EMAIL " + email;
    public static string SetLanguage(string language) => "SET LANGUAGE " + language;
    public static string SetKill(string onOff) => "SET KILL " + onOff;
    public static string SetPrivate(string onOff) => "SET PRIVATE " + onOff;
    public static string SetSecure(string onOff) => "SET SECURE " + onOff;
    /// <summary>HIDE what = EMAIL | USERMASK | QUIT (suppress that field in INFO output).</summary>
    public static string SetHide(string what, string onOff) => "SET HIDE " + what + " " + onOff;

    // Suspension.
    public static string SuspendNick(string nick, string reason) => "SUSPEND " + nick + " " + reason;
    public static string UnsuspendNick(string nick) => "UNSUSPEND " + nick;
    /// <summary>
    /// Same text shape as SuspendNick. An empty reason leaves a trailing space, e.g. "SUSPEND #c ".
    /// </summary>
    public static string SuspendChannel(string channel, string reason) => "SUSPEND " + channel + " " + reason;
    public static string UnsuspendChannel(string channel) => "UNSUSPEND " + channel;

    // BotServ.
    public static string BotAssign(string channel, string botNick) => "ASSIGN " + channel + " " + botNick;
    public static string BotUnassign(string channel) => "UNASSIGN " + channel;
    public static string BotServInfo(string channel) => "INFO " + channel;
    public static string BotSay(string channel, string text) => "SAY " + channel + " " + text;
    public static string BotAct(string channel, string text) => "ACT " + channel + " " + text;
    /// <summary>KICK <b>kickType</b> <b>channel</b> ON|OFF - kickType is a kicker name such as
    /// BADWORDS/BOLDS/CAPS/COLORS/FLOOD/REPEAT/REVERSES/UNDERLINES, taken as a raw string.</summary>
    public static string BotKickerToggle(string kickType, string channel, string onOff) => $"KICK {kickType} {channel} {onOff}";
    /// <summary>
    /// BotServ SET options for a channel's bot, each "SET #c OPTION ON|OFF", e.g.
    /// BotDontKickOps("#c", "ON") gives "SET #c DONTKICKOPS ON".
    /// </summary>
    public static string BotDontKickOps(string channel, string onOff) => "SET " + channel + " DONTKICKOPS " + onOff;
    public static string BotDontKickVoices(string channel, string onOff) => "SET " + channel + " DONTKICKVOICES " + onOff;
    public static string BotPrivate(string channel, string onOff) => "SET " + channel + " PRIVATE " + onOff;
    /// <summary>NOBOT keeps a bot from being assigned to the channel again.</summary>
    public static string BotNoBotOnDrop(string channel, string onOff) => "SET " + channel + " NOBOT " + onOff;
    public static string BotSymbiosisMode(string channel, string onOff) => "SET " + channel + " SYMBIOSIS " + onOff;

    // OperServ.
    public static string AkillAdd(string mask, string reason) => "AKILL ADD " + mask + " " + reason;
    public static string AkillDel(string mask) => "AKILL DEL " + mask;
    public static string AkillList() => "AKILL LIST";
    public static string ChanKill(string channel, string reason) => "CHANKILL " + channel + " " + reason;
    /// <summary>
    /// Unlike Kick, the reason is always appended, so an empty reason gives "KICK #c bob ". Here
    /// the channel precedes the user, whereas BotKickerToggle's KICK puts the kicker type first.
    /// </summary>
    public static string OperKick(string channel, string user, string reason) => $"KICK {channel} {user} {reason}";
    public static string OperKill(string user, string reason) => "KILL " + user + " " + reason;
}
