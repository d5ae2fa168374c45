namespace TorreTia.App.Services;

/// <summary>
/// ChanServ command text shared by the services menus where Anope, Atheme and DALnet agree; each
/// returns the full text to send to ChanServ.
/// </summary>
public static class ChanServCommands
{
    /// <summary>The access list, or with a nick just that person's entry.</summary>
    public static string Access(string channel, string? who = null)
        => who is null ? AccessList(channel) : "ACCESS " + channel + " LIST " + who;
    public static string AccessList(string channel) => "ACCESS " + channel + " LIST";
    public static string AccessCount(string channel) => "ACCESS " + channel + " COUNT";
    public static string AKickList(string channel) => "AKICK " + channel + " LIST";
    public static string HopList(string channel) => "HOP " + channel + " LIST";
    public static string GetKey(string channel) => "GETKEY " + channel;
    public static string Status(string channel) => "STATUS " + channel;
    /// <summary>Plain INFO: without ALL, services leave out the key and other private settings.</summary>
    public static string InfoAllSafe(string channel) => "INFO " + channel;
    /// <summary>The drop confirmation line as shown, with its confirmation code concealed.</summary>
    public static string DropConcealed(string channel) => "DROP " + channel + " ****";
}
