/*
 * Builds the text of Atheme services commands for NickServ, ChanServ, OperServ, MemoServ, BotServ,
 * HostServ and GlobalServ. Each method joins a verb, its target and its arguments with single
 * spaces and returns the string; nothing is quoted, escaped or checked. The string never names the
 * service, so the caller must route it to the right one, because some strings are identical across
 * services. For example, "INFO #room" comes from both ChanServ's ChannelInfo and BotServ's
 * BotServInfo. The class keeps no state, so the methods can be called in any order.
 */
namespace TorreTia.App.Services
{
    /// <summary>
    /// Minimal, consistent helpers for building Atheme services commands.
    /// </summary>
    public static class AthemeCommands
    {
        // Basic NickServ helpers
        public static string GhostMyNick(string nick, string password)
        {
            // NickServ GHOST <nick> <password>
            return "GHOST " + nick + " " + password;
        }

        /// <summary>
        /// The verb sent is REGAIN even though the method is called Recover. Recover further down
        /// is unrelated: it builds the channel-level ChanServ RECOVER and takes no nick.
        /// </summary>
        public static string RecoverMyNick(string nick, string password)
        {
            // NickServ REGAIN/RECOVER <nick> <password>
            // Many IRCd modules support both REGAIN/RECOVER; send as REGAIN (alias).
            return "REGAIN " + nick + " " + password;
        }

        // ChanServ helpers
        public static string ChannelInfo(string channel) => "INFO " + channel;
        /// <summary>
        /// In ChanServ commands the channel comes before the subcommand, so this yields "ACCESS
        /// #room LIST" and not "ACCESS LIST #room". The AKICK, xOP, CLEAR and SET builders below
        /// follow the same order.
        /// </summary>
        public static string AccessList(string channel) => "ACCESS " + channel + " LIST";
        public static string RegisterChannel(string channel) => "REGISTER " + channel;
        public static string DropChannel(string channel) => "DROP " + channel;

        /// <summary>
        /// The target is appended verbatim, so Op("#room", "ann") gives "OP #room ann". Plain
        /// concatenation turns a null who into an empty string, which leaves a trailing space.
        /// </summary>
        public static string Op(string channel, string who) => "OP " + channel + " " + who;
        public static string Deop(string channel, string who) => "DEOP " + channel + " " + who;
        public static string Voice(string channel, string who) => "VOICE " + channel + " " + who;
        public static string Devoice(string channel, string who) => "DEVOICE " + channel + " " + who;
        public static string Halfop(string channel, string who) => "HALFOP " + channel + " " + who;
        public static string Dehalfop(string channel, string who) => "DEHALFOP " + channel + " " + who;
        /// <summary>
        /// Only the channel is sent and no nick argument is appended.
        /// </summary>
        public static string Invite(string channel) => "INVITE " + channel;

        public static string AkickList(string channel) => "AKICK " + channel + " LIST";
        public static string AkickAdd(string channel, string who) => "AKICK " + channel + " ADD " + who;
        public static string AkickDel(string channel, string who) => "AKICK " + channel + " DEL " + who;

        /// <summary>
        /// This shares the ACCESS verb with AccessList but uses the INFO subcommand for one entry,
        /// for example "ACCESS #room INFO ann".
        /// </summary>
        public static string AccessCheck(string channel, string who) => "ACCESS " + channel + " INFO " + who;
        public static string Why(string channel, string who) => "WHY " + channel + " " + who;

        // Extended access helpers (Atheme)
        public static string AddAop(string channel, string who) => "AOP " + channel + " ADD " + who;
        public static string RemoveAop(string channel, string who) => "AOP " + channel + " DEL " + who;

        public static string AddSop(string channel, string who) => "SOP " + channel + " ADD " + who;
        public static string RemoveSop(string channel, string who) => "SOP " + channel + " DEL " + who;

        public static string AddVop(string channel, string who) => "VOP " + channel + " ADD " + who;
        public static string RemoveVop(string channel, string who) => "VOP " + channel + " DEL " + who;

        /// <summary>
        /// Of the four access-level families (AOP, SOP, VOP, HOP), only HOP has a LIST builder
        /// here.
        /// </summary>
        public static string ListHop(string channel) => "HOP " + channel + " LIST";
        public static string AddHop(string channel, string who) => "HOP " + channel + " ADD " + who;
        public static string RemoveHop(string channel, string who) => "HOP " + channel + " DEL " + who;

        /// <summary>
        /// A null or empty reason drops the last field, so ("#c", "bob", "") gives "KICK #c bob".
        /// Otherwise the reason is placed after a space, spaces included, so "too much spam" gives
        /// "KICK #c bob too much spam". KickBan below follows the same rule.
        /// </summary>
        public static string Kick(string channel, string who, string reason)
            => string.IsNullOrEmpty(reason)
                ? "KICK " + channel + " " + who
                : string.Format("KICK {0} {1} {2}", channel, who, reason);

        // Ban / management
        public static string KickBan(string channel, string who, string reason)
            => string.IsNullOrEmpty(reason)
                ? "KICKBAN " + channel + " " + who
                : string.Format("KICKBAN {0} {1} {2}", channel, who, reason);

        /// <summary>
        /// Masks are passed through unchanged, so the caller supplies the full hostmask form.
        /// </summary>
        public static string Ban(string channel, string mask) => "BAN " + channel + " " + mask;
        public static string Unban(string channel, string mask) => "UNBAN " + channel + " " + mask;
        public static string Quiet(string channel, string mask) => "QUIET " + channel + " " + mask;
        public static string Unquiet(string channel, string mask) => "UNQUIET " + channel + " " + mask;
        public static string Topic(string channel, string text) => "TOPIC " + channel + " " + text;
        public static string BanSearch(string channel) => "BANSEARCH " + channel;
        public static string ClearBans(string channel) => "CLEAR " + channel + " BANS";
        public static string Count(string channel) => "COUNT " + channel;
        public static string GetKey(string channel) => "GETKEY " + channel;
        public static string Status(string channel) => "STATUS " + channel;
        public static string Sync(string channel) => "SYNC " + channel;
        /// <summary>
        /// This recovers a channel and takes no nick, unlike RecoverMyNick.
        /// </summary>
        public static string Recover(string channel) => "RECOVER " + channel;
        /// <summary>
        /// With no reason this gives "CLOSE #c ON". CloseChannel always appends a space and the
        /// reason, so an empty reason there gives "CLOSE #c ON " with a trailing space.
        /// </summary>
        public static string Close(string channel, string reason)
            => string.IsNullOrEmpty(reason)
                ? "CLOSE " + channel + " ON"
                : "CLOSE " + channel + " ON " + reason;
        /// <summary>
        /// The new founder is placed directly after the channel, for example "FTRANSFER #room ann".
        /// </summary>
        public static string FTransfer(string channel, string newFounder) => "FTRANSFER " + channel + " " + newFounder;

        /// <summary>
        /// Every SET builder takes the form "SET &lt;channel&gt; &lt;OPTION&gt; &lt;value&gt;". The
        /// value is not checked, so onOff arguments must already be ON or OFF as the service
        /// expects.
        /// </summary>
        public static string SetEntryMsg(string channel, string text) => "SET " + channel + " ENTRYMSG " + text;
        public static string SetMlock(string channel, string modes) => "SET " + channel + " MLOCK " + modes;
        public static string SetUrl(string channel, string url) => "SET " + channel + " URL " + url;
        public static string SetAntiflood(string channel, string action) => "SET " + channel + " ANTIFLOOD " + action;
        public static string SetEmail(string channel, string email) => "SET " + channel + " EMAIL " + email;
        /// <summary>
        /// This produces the same string as BotSetFantasy. Only the service the caller sends it to
        /// decides which setting changes.
        /// </summary>
        public static string SetFantasy(string channel, string onOff) => "SET " + channel + " FANTASY " + onOff;
        public static string SetKeepTopic(string channel, string onOff) => "SET " + channel + " KEEPTOPIC " + onOff;
        public static string SetNoSync(string channel, string onOff) => "SET " + channel + " NOSYNC " + onOff;
        public static string SetPrefix(string channel, string prefix) => "SET " + channel + " PREFIX " + prefix;
        public static string SetPrivate(string channel, string onOff) => "SET " + channel + " PRIVATE " + onOff;
        /// <summary>
        /// Name and value travel as one argument, so the caller must put the space between them,
        /// for example "color blue".
        /// </summary>
        public static string SetProperty(string channel, string nameAndValue) => "SET " + channel + " PROPERTY " + nameAndValue;
        public static string SetRestricted(string channel, string onOff) => "SET " + channel + " RESTRICTED " + onOff;
        public static string SetSecure(string channel, string onOff) => "SET " + channel + " SECURE " + onOff;
        public static string SetTopicLock(string channel, string onOff) => "SET " + channel + " TOPICLOCK " + onOff;
        public static string SetVerbose(string channel, string onOff) => "SET " + channel + " VERBOSE " + onOff;

        // Oper-level ChanServ wrappers (channel administration/control)
        public static string CloseChannel(string channel, string reason) => "CLOSE " + channel + " ON " + reason;
        /// <summary>
        /// This is the counterpart of Close and CloseChannel and switches the same CLOSE flag OFF.
        /// </summary>
        public static string ReopenChannel(string channel) => "CLOSE " + channel + " OFF";

        // NickServ FREEZE (suspend a nickname)
        public static string FreezeNick(string nick, string reason) => "FREEZE " + nick + " ON " + reason;
        /// <summary>
        /// This reverses FreezeNick, which takes a reason, and needs only the nick.
        /// </summary>
        public static string UnfreezeNick(string nick) => "FREEZE " + nick + " OFF";

        // OperServ-level helpers (AKILL / CLEARCHAN / global moderation)
        public static string AkillAdd(string mask, string durationToken, string reason)
            => string.Format("AKILL ADD {0} {1} {2}", mask, durationToken, reason);
        /// <summary>
        /// The argument goes out verbatim, so either a mask or a list number is accepted.
        /// </summary>
        public static string AkillDel(string maskOrNumber) => "AKILL DEL " + maskOrNumber;
        public static string AkillList() => "AKILL LIST";
        /// <summary>
        /// The mode comes first and the channel second, so ("KICK", "#c", "raid") gives "CLEARCHAN
        /// KICK #c raid".
        /// </summary>
        public static string ClearChan(string mode, string channel, string reason)
            => string.Format("CLEARCHAN {0} {1} {2}", mode, channel, reason);
        // Mode manipulation on any channel (oper-level)
        public static string OperMode(string channel, string modeChange) => "MODE " + channel + " " + modeChange;

        // MemoServ helpers
        public static string MemoSend(string target, string text) => "SEND " + target + " " + text;
        /// <summary>
        /// The MemoServ list and read builders carry no target nick and rely on the account that
        /// sends them.
        /// </summary>
        public static string MemoList() => "LIST";
        public static string MemoReadNumber(string number) => "READ " + number;
        public static string MemoReadNew() => "READ NEW";
        /// <summary>
        /// The selector is passed as is, for example "3", "ALL" or "OLD".
        /// </summary>
        public static string MemoDelete(string numberOrAllOrOld) => "DELETE " + numberOrAllOrOld;

        // BotServ helpers (assign and control service bots)
        public static string BotAssign(string channel, string botNick) => "ASSIGN " + channel + " " + botNick;
        /// <summary>
        /// Only the channel is sent, because the bot being removed is whichever one is assigned
        /// there.
        /// </summary>
        public static string BotUnassign(string channel) => "UNASSIGN " + channel;
        public static string BotServInfo(string channelOrBotNick) => "INFO " + channelOrBotNick;
        public static string BotSay(string channel, string text) => "SAY " + channel + " " + text;
        public static string BotAct(string channel, string text) => "ACT " + channel + " " + text;
        /// <summary>
        /// This is identical to SetFantasy, and BotSetPrivate likewise matches SetPrivate. They
        /// differ only by routing to BotServ.
        /// </summary>
        public static string BotSetFantasy(string channel, string onOff) => "SET " + channel + " FANTASY " + onOff;
        public static string BotSetNoBot(string channel, string onOff) => "SET " + channel + " NOBOT " + onOff;
        public static string BotSetPrivate(string channel, string onOff) => "SET " + channel + " PRIVATE " + onOff;

        // HostServ / Vhost helpers
        public static string VhostRequest(string vhost) => "REQUEST " + vhost;
        /// <summary>
        /// VhostOn and VhostOff are bare verbs with no argument.
        /// </summary>
        public static string VhostOn() => "ON";
        public static string VhostOff() => "OFF";
        // Oper
        public static string VhostActivate(string nick) => "ACTIVATE " + nick;
        public static string VhostReject(string nick) => "REJECT " + nick;
        /// <summary>
        /// This is the oper-side listing of pending requests and is the counterpart of
        /// VhostActivate and VhostReject.
        /// </summary>
        public static string VhostWaiting() => "WAITING";

        // GlobalServ helpers (broadcast)
        public static string GlobalAddLine(string text) => "GLOBAL " + text;
        /// <summary>
        /// This is a fixed string, so GlobalAddLine("SEND") produces exactly the same text as this
        /// call.
        /// </summary>
        public static string GlobalSend() => "GLOBAL SEND";
        /// <summary>
        /// Like GlobalSend, this is a fixed two-word string with no text argument.
        /// </summary>
        public static string GlobalClear() => "GLOBAL CLEAR";
    }
}
