/*
 * Checks that Clone carries the sidebar label, the gateway flag and the channel sort mode over to
 * the copy, compared as one tuple.
 */
using TorreTia.Core;

namespace TorreTia.Tests.Core;

public class ServerProfileTests
{
    [Fact]
    public void Clone_KeepsSidebarLabelGatewayAndSortMode()
    {
        var profile = new ServerProfile { SidebarLabel = "Lib", UseTorreTiaGateway = false, ChannelSortMode = "name" };
        var copy = profile.Clone();
        Assert.Equal(("Lib", false, "name"), (copy.SidebarLabel, copy.UseTorreTiaGateway, copy.ChannelSortMode));
    }
}
