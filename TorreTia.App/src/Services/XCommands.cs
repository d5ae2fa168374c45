/*
 * Builds command strings for X by interpolating arguments into space-separated words, without
 * quoting, escaping or validating them. Sending the text is left to the caller.
 */
namespace TorreTia.App.Services;

/// <summary>X user command strings.</summary>
public static class XCommands
{
    public static string Access(string channel, string username) => $"ACCESS {channel} {username}";
    public static string ChanInfo(string channel) => $"CHANINFO {channel}";
    public static string Info(string username) => $"INFO {username}";
    public static string LBanList(string channel, string pattern) => $"LBANLIST {channel} {pattern}";
    /// <summary>
    /// The returned text contains the password verbatim.
    /// </summary>
    public static string Login(string username, string password) => $"LOGIN {username} {password}";
    public static string Motd() => "MOTD";
    public static string SetLang(string languageCode) => $"SET LANG {languageCode}";
    public static string SetInvisible(string onOff) => $"SET INVISIBLE {onOff}";
    public static string SetNoAddUser(string onOff) => $"SET NOADDUSER {onOff}";
    /// <summary>
    /// A null channel gives the bare SHOWCOMMANDS. An empty string still adds a trailing space.
    /// </summary>
    public static string ShowCommands(string? channel) =>
        channel is null ? "SHOWCOMMANDS" : $"SHOWCOMMANDS {channel}";
    public static string ShowIgnore() => "SHOWIGNORE";
    public static string Support(string channel, string yesNo) => $"SUPPORT {channel} {yesNo}";
    public static string SuspendMe(string password) => $"SUSPENDME {password}";
    public static string Verify(string nick) => $"VERIFY {nick}";

    public static string BanList(string channel) => $"BANLIST {channel}";
    public static string RemUser(string channel, string username) => $"REMUSER {channel} {username}";
    public static string Status(string channel) => $"STATUS {channel}";
    public static string Voice(string channel, string nick) => $"VOICE {channel} {nick}";
    public static string Devoice(string channel, string nick) => $"DEVOICE {channel} {nick}";

    /// <summary>
    /// TrimEnd drops the trailing space when the reason is empty. For example, ("#c", "nick", "")
    /// gives "KICK #c nick".
    /// </summary>
    public static string Kick(string channel, string nickOrMask, string reason) =>
        $"KICK {channel} {nickOrMask} {reason}".TrimEnd();

    public static string Topic(string channel, string text) => $"TOPIC {channel} {text}";

    /// <summary>
    /// Only trailing blanks are trimmed. Empty duration, access and reason give "BAN #c mask", but
    /// an empty value before a filled one leaves two adjacent spaces.
    /// </summary>
    public static string Ban(string channel, string mask, string duration, string access, string reason) =>
        $"BAN {channel} {mask} {duration} {access} {reason}".TrimEnd();

    public static string Unban(string channel, string mask) => $"UNBAN {channel} {mask}";
    /// <summary>
    /// nicks is inserted as one string, so several nicks must already be joined by the caller.
    /// </summary>
    public static string Op(string channel, string nicks) => $"OP {channel} {nicks}";
    public static string Deop(string channel, string nicks) => $"DEOP {channel} {nicks}";
    public static string Invite(string channel) => $"INVITE {channel}";
    /// <summary>
    /// Auto-invite goes through MODINFO with the INVITE keyword, not through SET.
    /// </summary>
    public static string SetAutoInvite(string channel, string onOff) => $"MODINFO {channel} INVITE {onOff}";
    public static string Mode(string channel, string modeChange) => $"MODE {channel} {modeChange}";

    /// <summary>
    /// Formed like Ban, with the same TrimEnd handling of an empty trailing reason.
    /// </summary>
    public static string Suspend(string channel, string username, string duration, string access, string reason) =>
        $"SUSPEND {channel} {username} {duration} {access} {reason}".TrimEnd();

    public static string Unsuspend(string channel, string username) => $"UNSUSPEND {channel} {username}";

    /// <summary>
    /// Produces the same text as Kick. The mask simply takes the nick position.
    /// </summary>
    public static string KickByHost(string channel, string mask, string reason) =>
        $"KICK {channel} {mask} {reason}".TrimEnd();

    public static string AddUser(string channel, string username, string access) =>
        $"ADDUSER {channel} {username} {access}";

    public static string ClearMode(string channel) => $"CLEARMODE {channel}";
    public static string ModinfoAccess(string channel, string username, string level) =>
        $"MODINFO {channel} ACCESS {username} {level}";

    public static string ModinfoAutomode(string channel, string username, string opVoiceNone) =>
        $"MODINFO {channel} AUTOMODE {username} {opVoiceNone}";

    /// <summary>
    /// Produces the same text as RemUser.
    /// </summary>
    public static string RemUserAdmin(string channel, string username) => $"REMUSER {channel} {username}";

    /// <summary>Asks X to join a channel.</summary>
    public static string Join(string channel) => $"JOIN {channel}";

    /// <summary>Calls X's "SET" command to change a channel feature.</summary>
    public static string SetChannelFeature(string channel, string featureAndValue) => $"SET {channel} {featureAndValue}";

    /// <summary>Tells X to part a channel.</summary>
    public static string Part(string channel) => $"PART {channel}";
}
