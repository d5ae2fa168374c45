/*
 * Checks that NoticeRoutingService.Decide sends a notice to an existing query when its first
 * argument is true and not when it is false, with the other arguments fixed.
 */
using TorreTia.App.Services;

namespace TorreTia.Tests.Services;

public class NoticeRoutingTests
{
    [Fact]
    public void ANoticeGoesToTheQueryAlreadyOpenWithItsSender()
    {
        Assert.True(NoticeRoutingService.Decide(true, false, ServicesReplyDestination.SameAsNotices, NoticeDestination.NoticesTab).RouteToExistingQuery);
        Assert.False(NoticeRoutingService.Decide(false, false, ServicesReplyDestination.SameAsNotices, NoticeDestination.NoticesTab).RouteToExistingQuery);
    }
}
