namespace TorreTia.App.Services;

/// <summary>
/// Decides when an existing live channel buffer may recover its Join/Part bar
/// because the shared IRC connection is verifiably on that channel. This keeps
/// the recovery narrow: it must not resurrect closed buffers, add a live bar to
/// historical transcripts, or treat a routed 353/PING as proof after a PART.
/// TorreTia is a bouncer-first client, so a bouncer-managed connection counts as
/// verified membership even after an initial detach/attach replay has already
/// produced real chat lines.
/// </summary>
public static class LiveChannelMembershipRecoveryPolicy
{
    public static bool ShouldRecover(
        bool isHistorical,
        bool hasExistingChannelBuffer,
        bool bufferIsRetired,
        bool bufferIsJoined,
        bool explicitSelfMembershipLoss,
        bool ircCoreIsOnChannel,
        bool isBouncerSession)
    {
        // Any one of these rules out recovery: historical transcripts and retired buffers stay
        // without a bar, no buffer is created here, and a joined buffer needs nothing.
        if (isHistorical || !hasExistingChannelBuffer || bufferIsRetired || bufferIsJoined)
            return false;

        // An explicit self PART/KICK remains authoritative even if a later PING,
        // numeric 353, or globally-routed self-origin echo arrives afterward.
        if (explicitSelfMembershipLoss)
            return false;

        // Reached only without an explicit self loss, so a bouncer session counts as membership
        // even when the core has not seen the channel.
        return ircCoreIsOnChannel || isBouncerSession;
    }
}
