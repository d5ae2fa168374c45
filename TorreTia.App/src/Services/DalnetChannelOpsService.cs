namespace TorreTia.App.Services;

/// <summary>
/// The channels a DALnet account holds access in, as the DALnet channel access window lists them.
/// Fetching them needs DALnet's web sign-in (see FetchAsync); sorting is done here.
/// </summary>
public static partial class DalnetChannelOpsService
{
    /// <summary>One channel and the access level the account holds there.</summary>
    public sealed record ChannelAccess(string Channel, string Access);

    /// <summary>
    /// Sorts by "Channel" or "Access" (any other column sorts by channel), ignoring case, with the
    /// channel name breaking ties.
    /// </summary>
    public static List<ChannelAccess> SortChannels(IEnumerable<ChannelAccess> channels, string column, bool ascending)
    {
        var byAccess = string.Equals(column, "Access", StringComparison.OrdinalIgnoreCase);
        var ordered = byAccess
            ? (ascending
                ? channels.OrderBy(c => c.Access, StringComparer.OrdinalIgnoreCase)
                : channels.OrderByDescending(c => c.Access, StringComparer.OrdinalIgnoreCase))
            : (ascending
                ? channels.OrderBy(c => c.Channel, StringComparer.OrdinalIgnoreCase)
                : channels.OrderByDescending(c => c.Channel, StringComparer.OrdinalIgnoreCase));
        return byAccess
            ? ordered.ThenBy(c => c.Channel, StringComparer.OrdinalIgnoreCase).ToList()
            : ordered.ToList();
    }
}
