namespace TorreTia.App.ViewModels;

/// <summary>
/// The outcome of checking one nick in a bad-channel scan, reported to the scan's window,
/// which keeps only the progress of its own scan (ScanId).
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
