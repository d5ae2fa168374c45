namespace TorreTia.App.ViewModels;

/// <summary>
/// The outcome of checking one nick in a bad-channel scan, reported to the scan's window.
/// ScanId is the live-session generation the scan was started under.
/// </summary>
public sealed record BadChannelScanProgress(
    long ScanId,
    string Channel,
    string Nick,
    string? MatchedChannel,
    string? MatchDescription,
    string? ActionOutcome,
    bool MatchedBadChannelList = false,
    bool MatchedChannelCombination = false,
    bool TimedOut = false,
    bool IrcOperatorDetected = false,
    string? VerifiedHost = null);
