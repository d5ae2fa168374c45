namespace TorreTia.App.Services;

/// <summary>
/// DALnet ChanServ command construction: each returns the full text to send to ChanServ (at
/// services.dal.net). Arguments are joined with single spaces as given.
/// </summary>
public static class DalnetCommands
{
    /// <summary>DALnet registers a channel with a channel password and a description.</summary>
    public static string RegisterChannel(string channel, string password, string description)
        => "REGISTER " + channel + " " + password + " " + description;
    public static string DropChannel(string channel) => "DROP " + channel;
    public static string ChannelInfo(string channel) => "INFO " + channel;
    public static string Invite(string channel) => "INVITE " + channel;
    public static string Count(string channel) => "COUNT " + channel;

    // Access: the list, one person's level, and why a person holds their status.
    public static string AccessList(string channel) => "ACCESS " + channel + " LIST";
    public static string AccessCheck(string channel, string who) => "ACCESS " + channel + " " + who;
    public static string Why(string channel, string who) => "WHY " + channel + " " + who;

    // One-shot channel modes done by ChanServ.
    public static string Op(string channel, string who) => "OP " + channel + " " + who;
    public static string Deop(string channel, string who) => "DEOP " + channel + " " + who;
    public static string Voice(string channel, string who) => "VOICE " + channel + " " + who;
    public static string Devoice(string channel, string who) => "DEVOICE " + channel + " " + who;
    public static string Halfop(string channel, string who) => "HALFOP " + channel + " " + who;
    public static string Dehalfop(string channel, string who) => "DEHALFOP " + channel + " " + who;
    public static string Unban(string channel, string who) => "UNBAN " + channel + " " + who;
    /// <summary>Deops everyone in the channel at once.</summary>
    public static string MassDeop(string channel) => "MDEOP " + channel;
    /// <summary>Kicks everyone out of the channel at once.</summary>
    public static string MassKick(string channel) => "MKICK " + channel;

    // Access lists: VOP, HOP, AOP, SOP and MANAGER (ADD/DEL/LIST).
    public static string AddVop(string channel, string who) => "VOP " + channel + " ADD " + who;
    public static string RemoveVop(string channel, string who) => "VOP " + channel + " DEL " + who;
    public static string ListHop(string channel) => "HOP " + channel + " LIST";
    public static string AddHop(string channel, string who) => "HOP " + channel + " ADD " + who;
    public static string RemoveHop(string channel, string who) => "HOP " + channel + " DEL " + who;
    public static string AddAop(string channel, string who) => "AOP " + channel + " ADD " + who;
    public static string RemoveAop(string channel, string who) => "AOP " + channel + " DEL " + who;
    public static string AddSop(string channel, string who) => "SOP " + channel + " ADD " + who;
    public static string RemoveSop(string channel, string who) => "SOP " + channel + " DEL " + who;
    public static string ManagerList(string channel) => "MANAGER " + channel + " LIST";
    /// <summary>The detailed list, with who added each entry and when.</summary>
    public static string ManagerXList(string channel) => "MANAGER " + channel + " LIST L";
    /// <summary>An empty reason is left off: ManagerAdd("#c", "bob", "") gives "MANAGER #c ADD bob".</summary>
    public static string ManagerAdd(string channel, string who, string reason)
        => string.IsNullOrEmpty(reason) ? "MANAGER " + channel + " ADD " + who : "MANAGER " + channel + " ADD " + who + " " + reason;
    public static string ManagerDel(string channel, string who) => "MANAGER " + channel + " DEL " + who;
    public static string ManagerWipe(string channel) => "MANAGER " + channel + " CLEAR";

    // AKICK - the persistent ChanServ kick/ban list; a nick or mask is passed through as given.
    public static string AkickList(string channel) => "AKICK " + channel + " LIST";
    public static string AkickAdd(string channel, string who) => "AKICK " + channel + " ADD " + who;
    public static string AkickDel(string channel, string who) => "AKICK " + channel + " DEL " + who;

    // XFLAGS - the channel's extended anti-flood/anti-abuse settings.
    public static string XFlagView(string channel) => "XFLAGS " + channel + " LIST";
    public static string XFlagDefault(string channel) => "XFLAGS " + channel + " DEFAULT";
    public static string XFlagRecommended(string channel) => "XFLAGS " + channel + " RECOMMENDED";
    public static string XFlagSet(string channel, string pairs) => "XFLAGS " + channel + " SET " + pairs;
}
