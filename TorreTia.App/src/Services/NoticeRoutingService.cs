using TorreTia.App.Models;

namespace TorreTia.App.Services;

/// <summary>Per-delivery NOTICE routing. Known network services may
/// also open/update a dedicated query while the selected service setting
/// still mirrors the notice elsewhere; this avoids unrelated NOTICE
/// traffic from the same service opening an empty query instance.</summary>
public readonly record struct NoticeRoutingDecision(
    bool RouteToExistingQuery,
    bool RouteToServiceQuery,
    NoticeDestination? GeneralDestination);

public static class NoticeRoutingService
{
    /// <summary>
    /// Known services go to the service query under DedicatedWindow or Both. Both also keeps the
    /// general destination. Any other setting, and any non-service notice, goes to a query already
    /// open with the sender, else to the general destination.
    /// </summary>
    public static NoticeRoutingDecision Decide(bool hasExistingQuery, bool isKnownService, ServicesReplyDestination servicesReplyDestination, NoticeDestination noticeDestination) =>
        isKnownService ? (servicesReplyDestination switch
        {
            ServicesReplyDestination.DedicatedWindow => new NoticeRoutingDecision(false, true, null),
            ServicesReplyDestination.Both => new NoticeRoutingDecision(false, true, noticeDestination),
            _ => new NoticeRoutingDecision(hasExistingQuery, false, noticeDestination),
        }) : new NoticeRoutingDecision(hasExistingQuery, false, noticeDestination);

    /// <summary>
    /// Outgoing service commands are echoed to the dedicated query under the same two settings that
    /// send replies there.
    /// </summary>
    public static bool ShowOutgoingServiceCommandInDedicatedQuery(
        ServicesReplyDestination servicesReplyDestination) =>
        servicesReplyDestination is ServicesReplyDestination.DedicatedWindow
            or ServicesReplyDestination.Both;
}
