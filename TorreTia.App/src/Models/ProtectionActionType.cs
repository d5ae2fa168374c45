/*
 * Choices of protection action, numbered 0 to 25 in declaration order. Custom is 0, the value of
 * an unset field. Inserting a member shifts every later number.
 */
namespace TorreTia.App.Models
{
    public enum ProtectionActionType
    {
        Custom,
        BanKickNormal,
        BanKickSite,
        BanKickDomain,
        CloneBan,
        Deop,
        FilterKickAllClones,
        Kick,
        TempBan,
        WarnPrivately,
        WarnInChannel,
        WarnYourself,
        WarnOpsOpNotice,
        WarnViaMsg,
        BanKickChannel,
        PermanentBan,
        OperKill,
        OperKLine,
        OperGLine,
        OperKLineKill,
        OperGLineKill,
        IrcOperBanNick,
        IrcOperBanIp,
        IrcOperBanDomain,
        IrcOperLocalKill,
        IrcOperGlobalKill,
    }
}
