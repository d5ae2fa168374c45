/*
 * Twelve categories numbered 0 to 11 in declaration order; Auth is 0, an unset field's value.
 */
namespace TorreTia.App.Services
{
    public enum OperatorTrafficCategory
    {
        Auth,
        Whois,
        KillBan,
        Dcc,
        Flood,
        Connect,
        Wallops,
        Communications,
        Spy,
        Other,
        OpChatter,
        IpChatter
    }
}
