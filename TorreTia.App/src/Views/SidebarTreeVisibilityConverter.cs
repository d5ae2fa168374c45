/*
 * Decides whether a sidebar tree node is shown, using a multi-binding of the node plus search text
 * and filter flags. The mode filters apply only to buffers that are not server buffers, and only
 * while the query flag is off. Any remaining search text is then matched against the node and its
 * descendants.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

public sealed class SidebarTreeVisibilityConverter : System.Windows.Data.IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // With fewer than nine bound values, nothing is filtered. Indexes 9 and 10 are optional
        // and default to false.
        if (values.Length < 9)
        {
            return Visibility.Visible;
        }

        var item = values[0];
        var search = values[1] as string ?? string.Empty;
        var utilityMatch = values[2] is bool utilityFlag && utilityFlag;
        var mentionMatch = values[3] is bool mentionFlag && mentionFlag;
        var favouriteMatch = values[4] is bool favouriteFlag && favouriteFlag;
        var unreadMatch = values[5] is bool unreadFlag && unreadFlag;
        var activityMatch = values[6] is bool activityFlag && activityFlag;
        var queryMatch = values[7] is bool queryFlag && queryFlag;
        var activeBufferSearch = values.Length > 8 && values[8] is bool activeBufferSearchFlag && activeBufferSearchFlag;
        var hideUtilityFromSidebar = values.Length > 9 && values[9] is bool hideUtilityFlag && hideUtilityFlag;
        var alwaysShowPinnedChannels = values.Length > 10 && values[10] is bool alwaysShowPinnedFlag && alwaysShowPinnedFlag;

        // Hidden utility buffers are removed before any mode or search check, so a search cannot
        // bring them back.
        if (hideUtilityFromSidebar && item is BufferViewModel utilityCandidate && IsPromotedUtilityBuffer(utilityCandidate.Kind))
        {
            return Visibility.Collapsed;
        }

        // Server buffers always skip the mode filters. So do all buffers while the query flag at
        // index 7 is set.
        if (item is BufferViewModel bufferCandidate &&
            !(bufferCandidate.Kind == BufferKind.Server || queryMatch))
        {
            // Index 2 set without index 5 collapses the buffer, and so does index 3 set without
            // index 6.
            if (utilityMatch && !unreadMatch)
            {
                return Visibility.Collapsed;
            }
            if (mentionMatch && !activityMatch)
            {
                return Visibility.Collapsed;
            }
            // With index 4 set, a buffer stays visible in two cases. The first is a channel, or a
            // query named VPN, while both pinned-channel settings are on. The second is when the
            // buffer-search, unread or activity flag is set.
            if (favouriteMatch)
            {
                if ((bufferCandidate.Kind == BufferKind.Channel ||
                     (bufferCandidate.Kind == BufferKind.Query &&
                      string.Equals(bufferCandidate.Name, "VPN", StringComparison.OrdinalIgnoreCase))) &&
                    alwaysShowPinnedChannels &&
                    bufferCandidate.Network.Profile.AlwaysShowPinnedChannelsInActive)
                {
                    // Keep pinned conversation context visible in active mode.
                }
                else if (!activeBufferSearch && !unreadMatch && !activityMatch)
                {
                    return Visibility.Collapsed;
                }
            }
        }

        // Only the trimmed search counts, so text made only of whitespace shows the node.
        search = search.Trim();
        if (search.Length == 0)
        {
            return Visibility.Visible;
        }

        return Matches(item, search) ? Visibility.Visible : Visibility.Collapsed;
    }

    // The kinds the top utility strip shows (RefreshTopUtilityBufferShortcuts); channels and
    // private messages stay in the sidebar.
    private static bool IsPromotedUtilityBuffer(BufferKind kind) => BufferRoutingService.IsUtilityKind(kind);

    /// <summary>
    /// Matches recursively. A buffer matches on its name, display name, network label or profile
    /// name. A network matches on its label, profile name or host, or on any of its buffers. A
    /// group matches on its name or on any network, and a section matches on any buffer. Example:
    /// searching "net" shows a channel whose network label contains it. A null item or blank search
    /// matches, and unknown types never do.
    /// </summary>
    public static bool Matches(object? item, string search)
    {
        if (item is null || string.IsNullOrWhiteSpace(search))
        {
            return true;
        }

        return item switch
        {
            SidebarSectionViewModel section => section.Buffers.Any(buffer => Matches(buffer, search)),
            BufferViewModel buffer => Contains(buffer.Name, search) ||
                                      Contains(buffer.DisplayName, search) ||
                                      Contains(buffer.Network.DisplayLabel, search) ||
                                      Contains(buffer.Network.Profile.Name, search),
            NetworkViewModel network => Contains(network.DisplayLabel, search) ||
                                        Contains(network.Profile.Name, search) ||
                                        Contains(network.Profile.Host, search) ||
                                        network.Buffers.Any(buffer => Matches(buffer, search)),
            NetworkGroupViewModel group => Contains(group.Name, search) ||
                                           group.Networks.Any(network => Matches(network, search)),
            _ => false
        };
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// A case-insensitive substring test in which null or blank values never match.
    /// </summary>
    internal static bool Contains(string? value, string query)
        => !string.IsNullOrWhiteSpace(value) &&
           value.Contains(query, StringComparison.OrdinalIgnoreCase);
}
