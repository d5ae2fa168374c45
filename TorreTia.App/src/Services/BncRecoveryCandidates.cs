namespace TorreTia.App.Services;

public static class BncRecoveryCandidates
{
    private const string SidebarChannelPrefix = "channel:";

    /// <summary>
    /// Builds the ordered, de-duplicated channel candidate list used for BNC
    /// recovery. Sources are tried in priority order: last-known state,
    /// persisted sidebar order, then the pinned channels.
    /// </summary>
    public static string[] Build(
        IEnumerable<string> lastKnownChannels,
        IEnumerable<string> sidebarBufferOrder,
        IEnumerable<string> pinnedChannels,
        Func<string, bool> isChannelName)
    {
        ArgumentNullException.ThrowIfNull(lastKnownChannels);
        ArgumentNullException.ThrowIfNull(sidebarBufferOrder);
        ArgumentNullException.ThrowIfNull(pinnedChannels);
        ArgumentNullException.ThrowIfNull(isChannelName);

        // Sidebar entries count only with the "channel:" prefix, which is stripped. Distinct
        // ignores case and keeps the first occurrence, so earlier sources decide a channel's
        // position.
        return lastKnownChannels
            .Concat(sidebarBufferOrder
                .Where(x => x.StartsWith(SidebarChannelPrefix, StringComparison.OrdinalIgnoreCase))
                .Select(x => x[SidebarChannelPrefix.Length..]))
            .Concat(pinnedChannels)
            .Where(channel => !string.IsNullOrWhiteSpace(channel) && isChannelName(channel))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
