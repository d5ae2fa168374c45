/*
 * Formats service commands as single strings, placing each argument in a fixed position separated
 * by single spaces. Arguments are inserted verbatim, with no quoting or checking, so a value
 * containing spaces becomes several words of the command. Optional arguments are nullable: null
 * drops the argument together with its space. The two ban builders that end in free text trim
 * trailing whitespace instead.
 */
namespace TorreTia.App.Services;

/// <summary>
/// Exact-format builders for the QBot commands the channel operations panel
/// sends.
/// </summary>
public static class QCommands
{
    // CHANLEV
    public static string ChanLevView(string channel) => $"CHANLEV {channel}";
    /// <summary>
    /// Adding a nick or auth narrows the view to one user; ChanLevEdit appends flags exactly as
    /// given.
    /// </summary>
    public static string ChanLevViewUser(string channel, string nickOrAuth) => $"CHANLEV {channel} {nickOrAuth}";
    public static string ChanLevEdit(string channel, string nickOrAuth, string flags) => $"CHANLEV {channel} {nickOrAuth} {flags}";

    // CHANFLAGS
    public static string ChanFlagsView(string channel) => $"CHANFLAGS {channel}";
    /// <summary>
    /// Flags are passed through unchanged, so any modifier syntax must already be in the string.
    /// </summary>
    public static string ChanFlagsEdit(string channel, string flags) => $"CHANFLAGS {channel} {flags}";

    // CHANMODE
    public static string ChanModeView(string channel) => $"CHANMODE {channel}";
    /// <summary>
    /// Whatever string is given becomes the mode argument; no keyword is substituted.
    /// </summary>
    public static string ChanModeSet(string channel, string modesOrNone) => $"CHANMODE {channel} {modesOrNone}";

    // ADDUSER / REMOVEUSER
    public static string AddUser(string channel, string flagsAndUsers) => $"ADDUSER {channel} {flagsAndUsers}";
    /// <summary>
    /// Users may be several names in one string; they are not split or joined here.
    /// </summary>
    public static string RemoveUser(string channel, string users) => $"REMOVEUSER {channel} {users}";

    // OP / VOICE / INVITE / SETTOPIC / CHANSTAT / TEMPBAN / PERMBAN / BANDEL /
    // BANLIST / UNBANALL / UNBANMASK / UNBANME / BANTIMER / AUTOLIMIT / RECOVER /
    // CLEARCHAN / USERS / WELCOME etc.
    public static string Op(string channel, string? nicks) => nicks is null ? $"OP {channel}" : $"OP {channel} {nicks}";
    /// <summary>
    /// Without a channel, OP and VOICE are sent as the bare command word.
    /// </summary>
    public static string OpEverywhere() => "OP";
    public static string Voice(string channel, string? nicks) => nicks is null ? $"VOICE {channel}" : $"VOICE {channel} {nicks}";
    public static string VoiceEverywhere() => "VOICE";
    /// <summary>
    /// A null channel yields a bare INVITE, while an empty string would still leave a trailing
    /// space.
    /// </summary>
    public static string Invite(string? channel) => channel is null ? "INVITE" : $"INVITE {channel}";
    public static string SetTopic(string channel, string? topic) => topic is null ? $"SETTOPIC {channel}" : $"SETTOPIC {channel} {topic}";
    /// <summary>
    /// Reset adds RESET as a third word; otherwise only the channel follows.
    /// </summary>
    public static string ChanStat(string channel, bool reset) => reset ? $"CHANSTAT {channel} RESET" : $"CHANSTAT {channel}";
    public static string TempBan(string channel, string mask, string duration, string reason) => $"TEMPBAN {channel} {mask} {duration} {reason}".TrimEnd();
    public static string PermBan(string channel, string mask, string reason) => $"PERMBAN {channel} {mask} {reason}".TrimEnd();
    /// <summary>
    /// A list number or a mask goes in the same position; the caller picks which.
    /// </summary>
    public static string BanDel(string channel, string numberOrMask) => $"BANDEL {channel} {numberOrMask}";
    public static string BanClear(string channel) => $"BANCLEAR {channel}";
    public static string BanList(string channel) => $"BANLIST {channel}";
    public static string UnbanAll(string channel) => $"UNBANALL {channel}";
    public static string UnbanMask(string channel, string mask) => $"UNBANMASK {channel} {mask}";
    public static string UnbanMe(string channel) => $"UNBANME {channel}";
    public static string BanTimerView(string channel) => $"BANTIMER {channel}";
    /// <summary>
    /// The view form and the set form differ only by the appended duration.
    /// </summary>
    public static string BanTimerSet(string channel, string duration) => $"BANTIMER {channel} {duration}";
    public static string AutoLimitView(string channel) => $"AUTOLIMIT {channel}";
    /// <summary>
    /// The threshold is sent as text, so no numeric range is applied here.
    /// </summary>
    public static string AutoLimitSet(string channel, string threshold) => $"AUTOLIMIT {channel} {threshold}";
    public static string Recover(string channel) => $"RECOVER {channel}";
    public static string ClearChan(string channel) => $"CLEARCHAN {channel}";
    public static string DeopAll(string channel) => $"DEOPALL {channel}";
    public static string Users(string channel) => $"USERS {channel}";
    public static string WelcomeView(string channel) => $"WELCOME {channel}";
    public static string WelcomeSet(string channel, string message) => $"WELCOME {channel} {message}";

    // GIVEOWNER / REQUESTOWNER
    public static string GiveOwner(string channel, string nickOrAuth, string? code) => code is null
        ? $"GIVEOWNER {channel} {nickOrAuth}"
        : $"GIVEOWNER {channel} {nickOrAuth} {code}";
    /// <summary>
    /// Only the channel is sent; no confirmation code is part of this command.
    /// </summary>
    public static string RequestOwner(string channel) => $"REQUESTOWNER {channel}";

    // CHANOPHISTORY
    public static string ChanOpHistory(string channel) => $"CHANOPHISTORY {channel}";

    // AUTH / HELLO / EMAIL / USERFLAGS / WHOAMI / WHOIS / NEWPASS / REQUESTPASSWORD / RESET
    public static string Auth(string username, string password) => $"AUTH {username} {password}";
    // HELLO <email> <email>
    public static string Hello(string email) => $"HELLO {email} {email}";
    /// <summary>
    /// Like HELLO, the address is written twice, here after the password.
    /// </summary>
    public static string Email(string password, string email) => $"EMAIL {password} {email} {email}";
    public static string UserFlags(string? flags) => flags is null ? "USERFLAGS" : $"USERFLAGS {flags}";
    public static string WhoAmI() => "WHOAMI";
    public static string WhoIs(string nickOrAuth) => $"WHOIS {nickOrAuth}";
    /// <summary>
    /// The new password is written twice after the old one.
    /// </summary>
    public static string NewPass(string oldPassword, string newPassword) => $"NEWPASS {oldPassword} {newPassword} {newPassword}";
    public static string RequestPassword(string email) => $"REQUESTPASSWORD {email}";
    /// <summary>
    /// The code is placed after the username exactly as received.
    /// </summary>
    public static string Reset(string username, string code) => $"RESET {username} {code}";
    public static string AuthHistory() => "AUTHHISTORY";

    // SHOWCOMMANDS - selectors are forwarded as-is.
    public static string ShowCommands(string? mask) => mask is null ? "SHOWCOMMANDS" : $"SHOWCOMMANDS {mask}";

    // VERSION / CHALLENGE
    public static string Version() => "VERSION";
    /// <summary>
    /// Takes no arguments and always returns the same word.
    /// </summary>
    public static string Challenge() => "CHALLENGE";
}
