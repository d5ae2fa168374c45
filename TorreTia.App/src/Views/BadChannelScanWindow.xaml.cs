/*
 * Shows the live progress and results of a channel scan that an outside caller drives. The caller
 * builds the window with its starting counts. It then calls ReportQueued as checks are sent,
 * ReportCompleted once for each reply, and FinishQueueing when no more will be sent. All these
 * calls update shared counters, and Refresh recomputes every summary label from them. TryFinish
 * writes the final status and footer once queueing has ended and every queued check has been
 * reported. Selecting eligible rows enables manual Warn, Kick and Ban actions, which are confirmed
 * and then handed to ReviewActionRequested. Closing the window raises CancelRequested, clears the
 * events and makes the report methods return early.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class BadChannelScanWindow : Window
{
    /// <summary>
    /// Eligible is true only for match rows. Timeout, IRC-operator and manual-action rows are
    /// false, so they can never enable the moderation buttons. Ban also needs a non-blank
    /// VerifiedHost.
    /// </summary>
    public sealed record ScanResult(string Nick, string Display, string? VerifiedHost, bool Eligible);
    private readonly ObservableCollection<ScanResult> _results = new();
    private int _candidateCount;
    /// <summary>
    /// Holds the highest queued count reported so far, until FinishQueueing overwrites it with the
    /// final count.
    /// </summary>
    private int _queued;
    private int _checked;
    private int _matches;
    private int _badListMatches;
    private int _comboMatches;
    private int _timedOut;
    private int _unexpectedIrcOps;
    private int _skippedIrcOps;
    private int _skippedUnknown;
    /// <summary>
    /// Only FinishQueueing sets this; it stays zero while the scan runs.
    /// </summary>
    private int _skippedPending;
    private bool _queueingFinished;
    private bool _cancelled;
    private bool _stoppedForTimeouts;
    private int _patternCount;
    private int _combinationRuleCount;
    private bool _isClosed;

    public bool IsClosed => _isClosed;

    public BadChannelScanWindow(string channel, int candidateCount, int skippedIrcOps, int skippedUnknown, int patternCount, int combinationRuleCount)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "BadChannelScan");
        ChannelText.Text = channel;
        _candidateCount = candidateCount;
        _skippedIrcOps = skippedIrcOps;
        _skippedUnknown = skippedUnknown;
        _patternCount = patternCount;
        _combinationRuleCount = combinationRuleCount;
        ResultsList.ItemsSource = _results;
        // Detach subscribers explicitly as well as exposing an IsClosed lifetime gate.
        Closed += (_, _) =>
        {
            // The guard makes the teardown run only once, even if Closed fires again.
            if (_isClosed) return;
            _isClosed = true;
            // Cancellation is raised before the events are cleared, so subscribers are still
            // attached and can stop the scan.
            EventReliability.Raise(CancelRequested, "Bad Channel Scan close cancellation subscriber");
            CancelRequested = null;
            BadChannelListRequested = null;
            ProtectionSettingsRequested = null;
            ReviewActionRequested = null;
        };
        Refresh();
    }

    public void ReportQueued(string nick, int queued)
    {
        if (_isClosed) return;
        // Math.Max keeps the count from going backwards when reports arrive out of order: a report
        // of 5 followed by one of 4 leaves 5.
        _queued = Math.Max(_queued, queued);
        StatusText.Text = $"Scanning… queued {_queued} of {_candidateCount} eligible user(s).";
        Refresh();
    }

    public void ReportCompleted(
        string nick,
        string? matchedChannel,
        string? matchDescription,
        string? actionOutcome,
        bool matchedBadChannelList,
        bool matchedChannelCombination,
        bool timedOut,
        bool ircOperatorDetected,
        string? verifiedHost)
    {
        if (_isClosed) return;
        // Every reply counts as checked, but a reply with no timeout, no operator flag and no
        // match text or channel adds no row.
        _checked++;
        // The branches are tried in order, so a reply flagged both timed out and operator is
        // recorded only as a timeout.
        if (timedOut)
        {
            _timedOut++;
            _results.Add(new ScanResult(nick, $"{nick} — WHOIS timed out; no result.", null, false));
        }
        else if (ircOperatorDetected)
        {
            _unexpectedIrcOps++;
            _results.Add(new ScanResult(nick, $"{nick} — IRC operator detected; ignored and no protection action taken.", null, false));
        }
        else if (!string.IsNullOrWhiteSpace(matchDescription))
        {
            // One match can raise both the bad-list and the combination counter, so the breakdown
            // may add up to more than _matches.
            _matches++;
            if (matchedBadChannelList)
                _badListMatches++;
            if (matchedChannelCombination)
                _comboMatches++;

            var actionText = string.IsNullOrWhiteSpace(actionOutcome) ? string.Empty : $" — {actionOutcome}";
            _results.Add(new ScanResult(
                nick,
                $"{nick} — {matchDescription}{actionText}",
                verifiedHost,
                true));
        }
        else if (!string.IsNullOrWhiteSpace(matchedChannel))
        {
            // Fallback when only the matched channel is known.
            _matches++;
            // When only the channel is known, the match is counted as a bad-list match.
            _badListMatches++;
            var actionText = string.IsNullOrWhiteSpace(actionOutcome) ? string.Empty : $" — {actionOutcome}";
            _results.Add(new ScanResult(nick, $"{nick} — matched {matchedChannel}{actionText}", verifiedHost, true));
        }
        Refresh();
        TryFinish();
    }

    public void FinishQueueing(int queued, int skippedIrcOps, int skippedUnknown, int skippedPending, bool cancelled, bool stoppedForTimeouts = false)
    {
        if (_isClosed) return;
        // The count is assigned, not maxed, so the final count sets the total. With 10 candidates
        // and 7 queued, the total drops from 10 to 7.
        _queued = queued;
        // The skip counts keep the larger of the constructor value and the final value.
        _skippedIrcOps = Math.Max(_skippedIrcOps, skippedIrcOps);
        _skippedUnknown = Math.Max(_skippedUnknown, skippedUnknown);
        _skippedPending = skippedPending;
        _cancelled = cancelled;
        _stoppedForTimeouts = stoppedForTimeouts;
        _queueingFinished = true;
        // Cancel is disabled once queueing ends; only TryFinish enables Close.
        CancelButton.IsEnabled = false;
        Refresh();
        TryFinish();
    }

    private void TryFinish()
    {
        // Both ReportCompleted and FinishQueueing call this, so whichever event happens last
        // completes the scan.
        if (!_queueingFinished || _checked < _queued) return;
        CancelButton.IsEnabled = false;
        CloseButton.IsEnabled = true;
        StatusText.Text = _stoppedForTimeouts
            ? "Scan stopped — the IRC server stopped answering WHOIS requests."
            : _cancelled ? "Scan cancelled." : "Scan complete.";
        if (_matches > 0)
        {
            var breakdown = new System.Collections.Generic.List<string>();
            if (_badListMatches > 0)
                breakdown.Add($"{_badListMatches} bad-list");
            if (_comboMatches > 0)
                breakdown.Add($"{_comboMatches} combination-rule");
            var suffix = breakdown.Count > 0 ? $" ({string.Join(", ", breakdown)})" : string.Empty;
            // With 3 matches (2 bad-list, 1 combination) and 1 timeout, this gives "3 matching
            // users found (2 bad-list, 1 combination-rule). 1 check was inconclusive."
            FooterText.Text = $"{_matches} matching user{(_matches == 1 ? "" : "s")} found{suffix}." +
                (_timedOut > 0 ? $" {_timedOut} check{(_timedOut == 1 ? " was" : "s were")} inconclusive." : "");
        }
        else if (_timedOut > 0)
            FooterText.Text = $"No matches found in completed checks. {_timedOut} WHOIS check{(_timedOut == 1 ? " was" : "s were")} inconclusive.";
        else
            FooterText.Text = _cancelled ? "Cancelled. No bad-channel matches were found in completed checks." : "No bad-channel matches found.";
    }

    private void Refresh()
    {
        // Until queueing ends, the total is the larger of the candidate count and the queued
        // count, so 10 candidates with 12 queued shows 12. Afterwards it is the final queued
        // count.
        var total = _queueingFinished ? _queued : Math.Max(_candidateCount, _queued);
        CheckedText.Text = $"{_checked} / {total}";
        RemainingText.Text = Math.Max(0, total - _checked).ToString();
        MatchesText.Text = _matches.ToString();
        // Operators found after queueing count as skipped. Timeouts appear only in the detail
        // line, not in this total.
        var skipped = _skippedIrcOps + _skippedUnknown + _skippedPending + _unexpectedIrcOps;
        SkippedText.Text = skipped.ToString();
        var patterns = new System.Collections.Generic.List<string>();
        if (_patternCount > 0)
            patterns.Add($"{_patternCount} bad-channel pattern{(_patternCount == 1 ? "" : "s")}");
        if (_combinationRuleCount > 0)
            patterns.Add($"{_combinationRuleCount} channel-combination rule{(_combinationRuleCount == 1 ? "" : "s")}");
        PatternCountText.Text = patterns.Count == 0
            ? "No active bad-channel scan rules."
            : $"Scanning with {string.Join(" and ", patterns)}.";
        SkippedDetailText.Text = $"IRCop: {_skippedIrcOps} · unknown oper status: {_skippedUnknown} · already pending: {_skippedPending}" +
            (_unexpectedIrcOps > 0 ? $" · IRCop discovered after queue: {_unexpectedIrcOps}" : "") +
            (_timedOut > 0 ? $" · timed out: {_timedOut}" : "");
        // Setting the maximum to at least 1 gives the bar a non-zero range even when nothing was
        // queued.
        Progress.Maximum = Math.Max(1, total);
        Progress.Value = Math.Min(_checked, Progress.Maximum);
        // The placeholder stays until the first row arrives or queueing ends; TryFinish then
        // replaces the footer.
        if (_results.Count == 0 && !_queueingFinished)
            FooterText.Text = "Matches and timeouts will appear here as replies arrive.";
    }

    /// <summary>
    /// Refreshes the rule summary with a new pattern count.
    /// </summary>
    public void SetPatternCount(int count)
    {
        if (_isClosed) return;
        // Negative counts are clamped to zero so the rule summary never shows a negative number.
        _patternCount = Math.Max(0, count);
        Refresh();
    }

    public void SetRuleCounts(int patternCount, int combinationRuleCount)
    {
        if (_isClosed) return;
        _patternCount = Math.Max(0, patternCount);
        _combinationRuleCount = Math.Max(0, combinationRuleCount);
        Refresh();
    }

    private void CopyResults_Click(object sender, RoutedEventArgs e)
    {
        // The copied summary uses the same total as Refresh, followed by a blank line and one line
        // for each result row.
        var lines = new System.Collections.Generic.List<string>
        {
            "Bad Channel Scan — " + ChannelText.Text,
            $"Checked: {_checked}/{(_queueingFinished ? _queued : Math.Max(_candidateCount, _queued))}",
            $"Matches: {_matches} (bad-list: {_badListMatches}, channel-combination: {_comboMatches})",
            $"Skipped: IRCop {_skippedIrcOps}, unknown oper status {_skippedUnknown}, already pending {_skippedPending}, IRCop discovered {_unexpectedIrcOps}",
            $"Timed out: {_timedOut}",
            string.Empty
        };
        lines.AddRange(_results.Select(item => item.Display));
        try
        {
            ClipboardReliability.SetText(string.Join(Environment.NewLine, lines));
            StatusText.Text = "Scan results copied to the clipboard.";
        }
        catch (Exception ex)
        {
            // A clipboard failure is shown in the status line instead of being thrown to the
            // caller.
            StatusText.Text = "Could not copy scan results: " + ex.Message;
        }
    }
    /// <summary>
    /// Subscribers receive the selected eligible rows and the action name "Warn", "Kick" or
    /// "BanKick", and the window awaits them.
    /// </summary>
    public event Func<System.Collections.Generic.IReadOnlyList<ScanResult>, string, Task>? ReviewActionRequested;

    public event Action? CancelRequested;

    /// <summary>Opens the live Bad Channel List from this scan review window.</summary>
    public event Action? BadChannelListRequested;

    /// <summary>Opens generic Automatic Protection settings (profiles, limits, etc.).</summary>
    public event Action? ProtectionSettingsRequested;

    private void List_Click(object sender, RoutedEventArgs e) =>
        TorreTia.App.Services.EventReliability.Raise(
            BadChannelListRequested,
            "Bad Channel Scan list subscriber");

    private void ProtectionSettings_Click(object sender, RoutedEventArgs e) =>
        TorreTia.App.Services.EventReliability.Raise(
            ProtectionSettingsRequested,
            "Bad Channel Scan protection-settings subscriber");

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The check ignores clicks after the first one, and after FinishQueueing has disabled the
        // button.
        if (!CancelButton.IsEnabled) return;
        CancelButton.IsEnabled = false;
        StatusText.Text = "Cancelling… already-sent WHOIS checks may still finish.";
        TorreTia.App.Services.EventReliability.Raise(
            CancelRequested,
            "Bad Channel Scan cancel subscriber");
    }

    private void ResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only eligible rows count. Ban also needs every eligible selected row to have a verified
        // host, so one row without a host disables it.
        var selected = ResultsList.SelectedItems.OfType<ScanResult>().Count(r => r.Eligible);
        WarnSelectedButton.IsEnabled = selected > 0;
        KickSelectedButton.IsEnabled = selected > 0;
        BanSelectedButton.IsEnabled = selected > 0 &&
            ResultsList.SelectedItems.OfType<ScanResult>().Where(r => r.Eligible).All(r => !string.IsNullOrWhiteSpace(r.VerifiedHost));
    }

    private async Task ApplySelectedAsync(string action)
    {
        var selected = ResultsList.SelectedItems.OfType<ScanResult>().Where(r => r.Eligible).ToList();
        // Nothing happens when no eligible row is selected or no handler is attached.
        if (selected.Count == 0 || ReviewActionRequested is null) return;

        var confirm = System.Windows.MessageBox.Show(
            this,
            $"Apply {action} to {selected.Count} selected matched user(s) in {ChannelText.Text}?\n\n" +
            string.Join(", ", selected.Select(r => r.Nick)) +
            "\n\nThis sends real IRC moderation commands and cannot be undone automatically.",
            "Confirm manual moderation",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        // The buttons stay disabled while the handler is awaited, so a second action can't start
        // during the first.
        WarnSelectedButton.IsEnabled = KickSelectedButton.IsEnabled = BanSelectedButton.IsEnabled = false;
        try
        {
            await ReviewActionRequested(selected, action);
        }
        finally
        {
            // The button states are rebuilt from the current selection whether or not the handler
            // threw. Null event args are passed because the method doesn't read them.
            ResultsList_SelectionChanged(this, null!);
        }
    }

    /// <summary>
    /// All three buttons share ApplySelectedAsync and differ only in the action string; Ban sends
    /// "BanKick".
    /// </summary>
    private async void WarnSelected_Click(object sender, RoutedEventArgs e) => await ApplySelectedAsync("Warn");
    private async void KickSelected_Click(object sender, RoutedEventArgs e) => await ApplySelectedAsync("Kick");
    private async void BanSelected_Click(object sender, RoutedEventArgs e) => await ApplySelectedAsync("BanKick");

    /// <summary>
    /// Manual-action rows are added as not eligible and with no host, so they can't be selected for
    /// moderation again. This method does not call Refresh, so the counters stay unchanged.
    /// </summary>
    public void ReportManualAction(string nick, string action, bool successful) =>
        _results.Add(new ScanResult(nick, $"MANUAL {action}: {nick} — {(successful ? "command sent (server acknowledgement not implied)" : "not sent; check membership, permissions and host")}", null, false));

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
