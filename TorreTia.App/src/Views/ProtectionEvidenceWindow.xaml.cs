/*
 * Shows stored channel-protection evidence cases in a window where they can be filtered, given a
 * review verdict, summarised for tuning, exported to a text file and deleted. ReloadAsync reads
 * all cases and the latest review for each case on a background thread into _all and _reviews.
 * ApplyFilter then turns those into _visibleRows, and that list drives the case list, the
 * counters, the tuning summaries, next-unreviewed navigation and export. Verdict changes are
 * written through the review service and mirrored into _reviews, so the view refilters without a
 * reload. Deletes always end in a reload. A generation counter and cancellation sources stop a
 * stale reload or export from updating a window that has moved on or closed.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class ProtectionEvidenceWindow : Window
{
    /// <summary>
    /// One display row per case: the case itself plus preformatted column strings. Review holds the
    /// verdict text or "Unreviewed", and the summaries and next-unreviewed search compare against
    /// these exact strings.
    /// </summary>
    private record EvidenceRow(ProtectionEvidenceCase Case, string TimeText, string Channel, string Category, string Nick, string Score, string Mode, string Review);

    /// <summary>
    /// Every case from the last successful reload. It is replaced as a whole on reload and is not
    /// edited in place; deletes re-read it from storage instead.
    /// </summary>
    private List<ProtectionEvidenceCase> _all = new();
    /// <summary>
    /// Latest review per case id. Verdict actions edit it locally, and a reload replaces it with
    /// the dictionary returned by ReadLatest.
    /// </summary>
    private Dictionary<string, ProtectionEvidenceReview> _reviews = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Output of the last ApplyFilter, newest first. It is what the tuning summaries,
    /// next-unreviewed navigation and export work from, so they always reflect the current filters.
    /// </summary>
    private List<EvidenceRow> _visibleRows = new();
    private readonly string? _initialChannel;
    /// <summary>
    /// Points at the reload in flight so a newer reload or closing the window can cancel it; it is
    /// cleared only by the reload that created it.
    /// </summary>
    private CancellationTokenSource? _reloadCancellation;
    /// <summary>
    /// Same role for an export in flight; a second export cancels the first.
    /// </summary>
    private CancellationTokenSource? _exportCancellation;
    /// <summary>
    /// Increased by each reload and on close. A reload applies its result only if its captured
    /// value still matches, so an older load that finishes late is dropped.
    /// </summary>
    private int _reloadGeneration;
    /// <summary>
    /// Set once the window closes; async continuations check it before touching controls.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Debounces search typing: each keystroke restarts the 180 ms interval, so filtering runs once
    /// after a pause instead of on every character.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _searchFilterTimer = new() { Interval = TimeSpan.FromMilliseconds(180) };

    // initialChannel pre-fills the search box so the view starts filtered to that channel's cases.
    public ProtectionEvidenceWindow(string? initialChannel = null)
    {
        // Kept so Reset Filters can restore the same starting search.
        _initialChannel = initialChannel;
        InitializeComponent();
        _searchFilterTimer.Tick += SearchFilterTimer_Tick;
        // Closing bumps the generation and cancels any reload or export, so a late result is never
        // applied. It also unhooks the timer so a pending tick cannot refilter a closed window.
        Closed += (_, _) =>
        {
            _closed = true;
            _reloadGeneration++;
            _reloadCancellation?.Cancel();
            _exportCancellation?.Cancel();
            _searchFilterTimer.Stop();
            _searchFilterTimer.Tick -= SearchFilterTimer_Tick;
        };
        WindowPlacementService.Attach(this, "ProtectionEvidence");
        // Defaults are selected before any data exists, so filter events raised here run against
        // the still-empty list.
        ModeBox.SelectedIndex = 0;
        ReviewBox.SelectedIndex = 0;
        ScoreBox.SelectedIndex = 0;
        // Setting the text also starts the debounce timer; the tick skips filtering until the
        // window is loaded.
        SearchBox.Text = initialChannel ?? "";
        Reload();
    }

    private void Reload()
    {
        // Reload is fire-and-forget: callers return at once and the task is handed to
        // TaskReliability.Observe with a label instead of being awaited.
        TaskReliability.Observe(ReloadAsync(), "Protection Evidence reload");
    }

    private async Task ReloadAsync()
    {
        // A reload already in flight is cancelled before this one starts, so only the newest
        // request does the reading.
        _reloadCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _reloadCancellation = cancellation;
        // Captured so the result can be checked against later reloads once the await finishes.
        var generation = ++_reloadGeneration;
        var token = cancellation.Token;
        try
        {
            if (ReviewStatusText is not null) ReviewStatusText.Text = "Loading evidence…";
            // Both reads run on the thread pool to keep the UI responsive. The token is checked
            // between steps, so a cancelled request stops before starting the next read.
            var loaded = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                var cases = ProtectionEvidenceService.ReadAll(token);
                token.ThrowIfCancellationRequested();
                var latestReviews = ProtectionEvidenceReviewService.ReadLatest(token);
                token.ThrowIfCancellationRequested();
                return (cases, latestReviews);
            }, token);
            // Any of three conditions drops the result: the window closed, this request was
            // cancelled, or a newer reload has started.
            if (_closed || token.IsCancellationRequested || generation != _reloadGeneration) return;
            _all = loaded.cases;
            _reviews = loaded.latestReviews;
            // Categories are rebuilt before filtering so ApplyFilter sees the restored category
            // selection.
            PopulateCategories();
            ApplyFilter();
            if (ReviewStatusText is not null)
                ReviewStatusText.Text = $"Loaded {_all.Count:N0} evidence case{(_all.Count == 1 ? "" : "s")}.";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A newer reload replaced this request.
        }
        catch (Exception ex)
        {
            // Other failures are always logged, but the status line changes only if this is still
            // the latest reload of an open window.
            ErrorLogService.Write("Protection Evidence reload", ex);
            if (!_closed && generation == _reloadGeneration && ReviewStatusText is not null)
                ReviewStatusText.Text = "Could not reload evidence: " + ex.Message;
        }
        finally
        {
            // The field is cleared only if it still points to this source. A newer reload may
            // already have stored its own source, and clearing that one would leave it
            // uncancellable.
            if (ReferenceEquals(_reloadCancellation, cancellation)) _reloadCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Rebuilds the category list from the loaded cases while keeping the user's choice. The
    /// current selection is remembered by text, and the distinct non-blank categories are listed in
    /// case-insensitive order. The choice is then reselected case-insensitively, so "spam" still
    /// matches a reloaded "Spam". If that category no longer exists, the selection falls back to
    /// "All categories".
    /// </summary>
    private void PopulateCategories()
    {
        if (CategoryBox is null) return;
        // With no selection, the choice is treated as "All categories".
        var selected = (CategoryBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All categories";
        // Distinct and OrderBy both ignore case, so "Spam" and "spam" become one entry, using
        // whichever spelling comes first.
        var values = _all.Select(e => e.Category)
            .Where(category => !string.IsNullOrWhiteSpace(category))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(category => category, StringComparer.OrdinalIgnoreCase)
            .ToList();

        CategoryBox.Items.Clear();
        CategoryBox.Items.Add(new ComboBoxItem { Content = "All categories" });
        foreach (var value in values) CategoryBox.Items.Add(new ComboBoxItem { Content = value });
        CategoryBox.SelectedItem = CategoryBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Content?.ToString(), selected, StringComparison.OrdinalIgnoreCase))
            ?? CategoryBox.Items[0];
    }

    private void ApplyFilter()
    {
        // Returns early while any filter control is still null, so the method can be called from
        // event handlers before every named element has been assigned.
        if (CaseList is null || ModeBox is null || ReviewBox is null || CategoryBox is null || ScoreBox is null || SearchBox is null) return;

        // Remembered so the same case can be reselected after the list is rebuilt.
        var selectedCaseId = (CaseList.SelectedItem as EvidenceRow)?.Case.Id;
        var search = SearchBox.Text.Trim();
        var mode = (ModeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All";
        var reviewFilter = (ReviewBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All";
        var categoryFilter = (CategoryBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All categories";
        // The score threshold comes from the selected item's Tag. A missing or non-numeric tag
        // parses to 0, which turns the score filter off.
        _ = int.TryParse((ScoreBox.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out var scoreFilter);

        var filtered = _all.AsEnumerable();
        // Any mode text other than "Enforced" or "Simulated", such as "All", keeps every case.
        if (mode == "Enforced") filtered = filtered.Where(e => !e.Simulated);
        else if (mode == "Simulated") filtered = filtered.Where(e => e.Simulated);

        // "Unreviewed" means the case has no entry in _reviews. Any other value except "All" must
        // equal the stored verdict exactly (case-sensitive), so the combo texts must match the
        // strings passed to SetSelectedReview.
        if (reviewFilter == "Unreviewed") filtered = filtered.Where(e => !_reviews.ContainsKey(e.Id));
        else if (reviewFilter != "All") filtered = filtered.Where(e => _reviews.TryGetValue(e.Id, out var r) && r.Verdict == reviewFilter);

        if (!string.Equals(categoryFilter, "All categories", StringComparison.OrdinalIgnoreCase))
            filtered = filtered.Where(e => string.Equals(e.Category, categoryFilter, StringComparison.OrdinalIgnoreCase));
        // Cases without a score, which includes every non-nickname category, are excluded once a
        // threshold is set. Example: a threshold of 70 keeps "scored 85/100" and drops "scored
        // 40/100".
        if (scoreFilter > 0) filtered = filtered.Where(e => ExtractScoreNumber(e) is { } score && score >= scoreFilter);

        // The filters above combine with AND. The search text matches if it appears, ignoring
        // case, in any listed field or in the sender or text of any context line.
        if (search.Length > 0)
        {
            filtered = filtered.Where(e =>
                e.NetworkName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || e.Channel.Contains(search, StringComparison.OrdinalIgnoreCase)
                || e.Category.Contains(search, StringComparison.OrdinalIgnoreCase)
                || e.ActionType.Contains(search, StringComparison.OrdinalIgnoreCase)
                || e.Nick.Contains(search, StringComparison.OrdinalIgnoreCase)
                || e.Host.Contains(search, StringComparison.OrdinalIgnoreCase)
                || e.TriggerText.Contains(search, StringComparison.OrdinalIgnoreCase)
                || e.Context.Any(c => c.Sender.Contains(search, StringComparison.OrdinalIgnoreCase) || c.Text.Contains(search, StringComparison.OrdinalIgnoreCase)));
        }

        // Nothing runs until ToList: the deferred filters are evaluated once here, newest case
        // first, and each case is turned into a display row.
        _visibleRows = filtered
            .OrderByDescending(e => e.Timestamp)
            .Select(e => new EvidenceRow(e,
                e.Timestamp.ToLocalTime().ToString("g"),
                e.Channel,
                e.Category,
                e.Nick,
                ExtractScoreText(e),
                e.Simulated ? "Simulated" : "Enforced",
                _reviews.TryGetValue(e.Id, out var review) ? review.Verdict : "Unreviewed"))
            .ToList();
        CaseList.ItemsSource = null;
        CaseList.ItemsSource = _visibleRows;
        // These counts use _all, not the visible rows, so the header reports overall review
        // progress whatever the filters are.
        var reviewedCount = _all.Count(e => _reviews.ContainsKey(e.Id));
        var unreviewedCount = _all.Count - reviewedCount;
        if (EvidenceCountText is not null)
            EvidenceCountText.Text = $"Showing {_visibleRows.Count:N0} of {_all.Count:N0} • {reviewedCount:N0} reviewed • {unreviewedCount:N0} unreviewed";
        // The previous selection is kept if the case is still visible; otherwise the first row is
        // selected. The detail pane is filled by CaseList_SelectionChanged, not here.
        if (CaseList.Items.Count > 0)
        {
            var rows = CaseList.Items.OfType<EvidenceRow>().ToList();
            CaseList.SelectedItem = rows.FirstOrDefault(r => r.Case.Id == selectedCaseId) ?? rows[0];
        }
        else
        {
            // With no rows the details are blanked here, which also makes Copy report that nothing
            // is selected.
            CaseHeading.Text = "No evidence cases match the current filter.";
            EvidenceText.Text = "";
        }
        UpdateTuningSummary();
        // Delete All depends on all cases, while the per-case buttons depend on whether a row
        // ended up selected.
        if (DeleteAllButton is not null) DeleteAllButton.IsEnabled = _all.Count > 0;
        if (DeleteSelectedButton is not null) DeleteSelectedButton.IsEnabled = CaseList.SelectedItem is EvidenceRow;
        if (OpenProtectionSettingsButton is not null) OpenProtectionSettingsButton.IsEnabled = CaseList.SelectedItem is EvidenceRow;
        // Next Unreviewed is enabled only when an unreviewed case is visible under the current
        // filters.
        if (NextUnreviewedButton is not null) NextUnreviewedButton.IsEnabled = _visibleRows.Any(r => r.Review == "Unreviewed");
    }

    /// <summary>
    /// With no row selected, only the per-case buttons are disabled and the detail pane keeps its
    /// last text. With a row, the heading and details are built from the case and its latest
    /// review.
    /// </summary>
    private void CaseList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (CaseList.SelectedItem is not EvidenceRow row)
        {
            if (ClearReviewButton is not null) ClearReviewButton.IsEnabled = false;
            if (DeleteSelectedButton is not null) DeleteSelectedButton.IsEnabled = false;
            if (OpenProtectionSettingsButton is not null) OpenProtectionSettingsButton.IsEnabled = false;
            return;
        }
        if (DeleteSelectedButton is not null) DeleteSelectedButton.IsEnabled = true;
        if (OpenProtectionSettingsButton is not null) OpenProtectionSettingsButton.IsEnabled = true;
        var c = row.Case;
        _reviews.TryGetValue(c.Id, out var review);
        CaseHeading.Text = $"{c.Category} — {c.Nick} — {(c.Simulated ? "Simulated" : "Enforced")} — {review?.Verdict ?? "Unreviewed"}";
        EvidenceText.Text = FormatCase(c, review);
        if (ClearReviewButton is not null)
        {
            // Clearing is offered only when a review exists; the tooltip names the verdict that
            // would be removed.
            ClearReviewButton.IsEnabled = review is not null;
            ClearReviewButton.ToolTip = review is null
                ? "This case is already Unreviewed."
                : "Clear the " + review.Verdict + " review and return this case to Unreviewed.";
        }
    }

    /// <summary>
    /// Only "Nickname Protection" cases (matched ignoring case) have a score, read from a "scored
    /// N/100" phrase in the trigger text. N may have one to three digits and the result is clamped
    /// to 0–100. Example: "scored 87/100" gives 87, "scored 250/100" gives 100, and "scored
    /// 1000/100" does not match at all, so it gives null.
    /// </summary>
    private static int? ExtractScoreNumber(ProtectionEvidenceCase c)
    {
        if (!string.Equals(c.Category, "Nickname Protection", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(c.TriggerText))
            return null;

        var match = Regex.Match(c.TriggerText, @"\bscored\s+(\d{1,3})/100\b", RegexOptions.IgnoreCase);
        return match.Success && int.TryParse(match.Groups[1].Value, out var score)
            ? Math.Clamp(score, 0, 100)
            : null;
    }

    /// <summary>
    /// Unscored cases get an empty string, which leaves the score column blank and omits the Score
    /// line in FormatCase.
    /// </summary>
    private static string ExtractScoreText(ProtectionEvidenceCase c)
    {
        var score = ExtractScoreNumber(c);
        return score is null ? "" : $"{score.Value}/100";
    }

    /// <summary>
    /// Builds the plain-text case block used by both the detail pane and the export, so both show
    /// the same layout. The Score, Reviewed and trigger-text parts appear only when they have
    /// content. The context heading is always written, with a placeholder when there are no lines.
    /// </summary>
    private static string FormatCase(ProtectionEvidenceCase c, ProtectionEvidenceReview? review)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"Time:      {c.Timestamp.ToLocalTime():F}");
        builder.AppendLine($"Network:   {c.NetworkName} ({c.NetworkHost})");
        builder.AppendLine($"Channel:   {c.Channel}");
        builder.AppendLine($"Category:  {c.Category}");
        builder.AppendLine($"Action:    {c.ActionType}");
        builder.AppendLine($"Mode:      {(c.Simulated ? "Simulation" : "Enforced")}");
        builder.AppendLine($"Nick:      {c.Nick}");
        var score = ExtractScoreText(c);
        if (!string.IsNullOrWhiteSpace(score)) builder.AppendLine($"Score:     {score}");
        builder.AppendLine($"Host:      {c.Host}");
        builder.AppendLine($"Review:    {review?.Verdict ?? "Unreviewed"}");
        if (review is not null) builder.AppendLine($"Reviewed:  {review.ReviewedAt.ToLocalTime():F}");
        if (!string.IsNullOrWhiteSpace(c.TriggerText))
        {
            builder.AppendLine();
            builder.AppendLine("Triggering text:");
            builder.AppendLine(c.TriggerText);
        }
        builder.AppendLine();
        builder.AppendLine("Recent channel context:");
        if (c.Context.Count == 0)
        {
            builder.AppendLine("(No recent context was available.)");
        }
        else
        {
            foreach (var line in c.Context)
            {
                // The sender is shown in angle brackets only when present, so lines without a
                // sender show just time, kind and text.
                var sender = string.IsNullOrWhiteSpace(line.Sender) ? "" : $" <{line.Sender}>";
                builder.AppendLine($"[{line.Timestamp.ToLocalTime():HH:mm:ss}] [{line.Kind}]{sender} {line.Text}");
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Summarises only the visible rows. The false-positive rate is FP ÷ (Correct + FP), with
    /// Unsure left out. Example: 6 Correct, 2 False Positive and 1 Unsure give 9 reviewed, 8
    /// decided and a rate of 2 × 100 ÷ 8 = 25%.
    /// </summary>
    private void UpdateTuningSummary()
    {
        if (TuningSummaryText is null) return;
        var visible = _visibleRows;
        var total = visible.Count;
        var correct = visible.Count(r => r.Review == "Correct");
        var falsePositive = visible.Count(r => r.Review == "False Positive");
        var unsure = visible.Count(r => r.Review == "Unsure");
        // "Reviewed" here counts only the three known verdict strings.
        var reviewed = correct + falsePositive + unsure;
        // Math.Max keeps the unreviewed count from going below zero.
        var unreviewed = Math.Max(0, total - reviewed);
        var decided = correct + falsePositive;
        var falsePositiveRate = decided > 0 ? falsePositive * 100.0 / decided : 0;
        var rateText = decided > 0 ? $"{falsePositiveRate:0.#}% false-positive rate" : "no decided cases yet";
        // Score figures come only from nickname cases that have a score. The part is omitted when
        // there are none, so Min, Max and Average never run on an empty list.
        var scores = visible
            .Select(r => ExtractScoreNumber(r.Case))
            .Where(score => score is not null)
            .Select(score => score!.Value)
            .ToList();
        var scoreText = scores.Count > 0
            ? $" • nickname scores {scores.Min()}/100–{scores.Max()}/100 (avg {scores.Average():0.#})"
            : "";
        TuningSummaryText.Text = $"Current view: {reviewed:N0}/{total:N0} reviewed • {correct:N0} correct • {falsePositive:N0} false positive • {unsure:N0} unsure • {unreviewed:N0} unreviewed • {rateText}{scoreText}.";
    }

    /// <summary>
    /// Builds the longer clipboard version of the summary for the current view, with the same rate
    /// rule applied overall and per category. It returns early with a notice when nothing is
    /// visible, so the category loop never runs on an empty set.
    /// </summary>
    private string BuildTuningSummary()
    {
        var visible = _visibleRows;
        var builder = new StringBuilder();
        builder.AppendLine("TorreTia Channel Protection Tuning Summary");
        builder.AppendLine($"Generated: {DateTime.Now:F}");
        builder.AppendLine($"Cases shown by current filters: {visible.Count:N0}");
        builder.AppendLine();
        if (visible.Count == 0)
        {
            builder.AppendLine("No evidence cases match the current filters.");
            return builder.ToString();
        }
        // Here any verdict other than "Unreviewed" counts as reviewed.
        var reviewed = visible.Count(r => r.Review != "Unreviewed");
        var correct = visible.Count(r => r.Review == "Correct");
        var falsePositive = visible.Count(r => r.Review == "False Positive");
        var unsure = visible.Count(r => r.Review == "Unsure");
        var unreviewed = visible.Count - reviewed;
        var decided = correct + falsePositive;
        var rate = decided > 0 ? falsePositive * 100.0 / decided : 0;
        builder.AppendLine($"Reviewed:       {reviewed:N0}");
        builder.AppendLine($"Correct:        {correct:N0}");
        builder.AppendLine($"False positive: {falsePositive:N0}");
        builder.AppendLine($"Unsure:         {unsure:N0}");
        builder.AppendLine($"Unreviewed:     {unreviewed:N0}");
        builder.AppendLine($"False-positive rate (Correct + False Positive only): {(decided > 0 ? $"{rate:0.#}%" : "n/a")}");
        builder.AppendLine();
        builder.AppendLine("By category:");
        // Categories group ignoring case and are listed by case count, largest first, then
        // alphabetically. Each group's key is the spelling of its first row.
        foreach (var group in visible.GroupBy(r => r.Category, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            var groupCorrect = group.Count(r => r.Review == "Correct");
            var groupFalsePositive = group.Count(r => r.Review == "False Positive");
            var groupUnsure = group.Count(r => r.Review == "Unsure");
            var groupUnreviewed = group.Count(r => r.Review == "Unreviewed");
            var groupDecided = groupCorrect + groupFalsePositive;
            var groupRate = groupDecided > 0 ? groupFalsePositive * 100.0 / groupDecided : 0;
            // Simulated and enforced are split per category, so the output shows how many cases
            // were only simulated.
            var simulated = group.Count(r => r.Case.Simulated);
            var enforced = group.Count() - simulated;
            var scores = group.Select(r => ExtractScoreNumber(r.Case)).Where(score => score is not null).Select(score => score!.Value).ToList();
            var scoreSummary = scores.Count > 0 ? $"; scores {scores.Min()}/100-{scores.Max()}/100 (avg {scores.Average():0.#})" : "";
            builder.AppendLine($"- {group.Key}: {group.Count():N0} total; {groupCorrect:N0} correct; {groupFalsePositive:N0} false positive; {groupUnsure:N0} unsure; {groupUnreviewed:N0} unreviewed; FP rate {(groupDecided > 0 ? $"{groupRate:0.#}%" : "n/a")}; {simulated:N0} simulated / {enforced:N0} enforced{scoreSummary}");
        }
        builder.AppendLine();
        builder.AppendLine("Tip: a high false-positive rate is a sign to loosen that category's threshold or patterns and test it in Simulation before enforcing again.");
        return builder.ToString();
    }

    private void CopyTuningSummary_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard failures are caught and reported in the status line, not thrown.
            ClipboardReliability.SetText(BuildTuningSummary());
            ReviewStatusText.Text = "Tuning summary copied for the current filters.";
        }
        catch (Exception ex)
        {
            ReviewStatusText.Text = "Could not copy tuning summary: " + ex.Message;
        }
    }

    private void OpenProtectionSettings_Click(object sender, RoutedEventArgs e)
    {
        // Opens the protection settings for the selected case's channel as a modal dialog owned by
        // this window. The evidence is not reloaded afterwards.
        if (CaseList.SelectedItem is not EvidenceRow row) return;
        var window = new ChannelProtectionWindow(row.Case.Channel) { Owner = this };
        window.ShowDialog();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Stop then Start restarts the interval, so only the last keystroke in a burst leads to a
        // filter pass.
        _searchFilterTimer.Stop();
        _searchFilterTimer.Start();
    }

    private void SearchFilterTimer_Tick(object? sender, EventArgs e)
    {
        // The timer is stopped so each pause filters once. Ticks before the window has loaded are
        // skipped, because ReloadAsync applies the filter itself once data arrives.
        _searchFilterTimer.Stop();
        if (IsLoaded) ApplyFilter();
    }
    /// <summary>
    /// Combo box changes refilter at once without debouncing.
    /// </summary>
    private void ModeBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => ApplyFilter();
    private void ReviewBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => ApplyFilter();
    private void CategoryBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => ApplyFilter();
    private void ScoreBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => ApplyFilter();

    private void ResetFilters_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Reset restores the starting channel search rather than an empty box. The text change
        // also restarts the debounce timer, so one more filter pass follows shortly.
        SearchBox.Text = _initialChannel ?? "";
        ModeBox.SelectedIndex = 0;
        ReviewBox.SelectedIndex = 0;
        CategoryBox.SelectedIndex = 0;
        ScoreBox.SelectedIndex = 0;
        ApplyFilter();
        ReviewStatusText.Text = _initialChannel is null ? "Filters reset." : "Filters reset for " + _initialChannel + ".";
    }

    private void Refresh_Click(object sender, System.Windows.RoutedEventArgs e) => Reload();
    /// <summary>
    /// These verdict strings must match those compared in ApplyFilter and the tuning summaries.
    /// </summary>
    private void MarkCorrect_Click(object sender, System.Windows.RoutedEventArgs e) => SetSelectedReview("Correct");
    private void MarkFalsePositive_Click(object sender, System.Windows.RoutedEventArgs e) => SetSelectedReview("False Positive");
    private void MarkUnsure_Click(object sender, System.Windows.RoutedEventArgs e) => SetSelectedReview("Unsure");

    private void ClearReview_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (CaseList.SelectedItem is not EvidenceRow row) return;
        // A case with no review just disables the button and stops, without calling the review
        // service.
        if (!_reviews.ContainsKey(row.Case.Id))
        {
            ReviewStatusText.Text = "Already Unreviewed.";
            ClearReviewButton.IsEnabled = false;
            return;
        }
        // The stored review is removed first, then the local copy, and the refilter updates the
        // counts and Review column.
        ProtectionEvidenceReviewService.ClearReview(row.Case.Id);
        _reviews.Remove(row.Case.Id);
        ReviewStatusText.Text = "Review cleared — now Unreviewed.";
        ApplyFilter();
    }

    /// <summary>
    /// Writes the verdict through the review service, then mirrors it into _reviews with the
    /// current time so the view updates without re-reading the review file. If the review filter is
    /// "Unreviewed", the case drops out of view on refilter and the selection moves to the first
    /// remaining row.
    /// </summary>
    private void SetSelectedReview(string verdict)
    {
        if (CaseList.SelectedItem is not EvidenceRow row) return;
        ProtectionEvidenceReviewService.SetReview(row.Case.Id, verdict);
        _reviews[row.Case.Id] = new ProtectionEvidenceReview(row.Case.Id, verdict, DateTimeOffset.Now);
        ReviewStatusText.Text = "Marked " + verdict + ".";
        ApplyFilter();
    }

    /// <summary>
    /// Searches the visible rows in a circle, starting just after the current selection. Example:
    /// with 5 rows and the selection at index 3, offsets 1–5 check indexes 4, 0, 1, 2 and finally 3
    /// itself. With no selection, or a selected case that is no longer visible, start is −1 and the
    /// check runs 0 to 4.
    /// </summary>
    private void NextUnreviewed_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_visibleRows.Count == 0) return;
        var current = CaseList.SelectedItem as EvidenceRow;
        var start = current is null ? -1 : _visibleRows.FindIndex(r => r.Case.Id == current.Case.Id);
        EvidenceRow? next = null;
        for (var offset = 1; offset <= _visibleRows.Count; offset++)
        {
            var index = (start + offset + _visibleRows.Count) % _visibleRows.Count;
            if (_visibleRows[index].Review == "Unreviewed")
            {
                next = _visibleRows[index];
                break;
            }
        }
        if (next is null)
        {
            ReviewStatusText.Text = "No Unreviewed cases match the current filters.";
            return;
        }
        CaseList.SelectedItem = next;
        CaseList.ScrollIntoView(next);
        CaseList.Focus();
        ReviewStatusText.Text = "Moved to next Unreviewed case.";
    }

    /// <summary>
    /// Exports the currently filtered cases to a text file the user chooses. Any earlier export is
    /// cancelled first. The rows and a copy of the reviews are taken as snapshots, so edits made
    /// while the file is being built do not change its contents. All exceptions are caught inside
    /// this async void handler.
    /// </summary>
    private async void ExportFiltered_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_visibleRows.Count == 0)
        {
            ReviewStatusText.Text = "There are no filtered evidence cases to export.";
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Moderation Evidence",
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            DefaultExt = ".txt",
            AddExtension = true,
            FileName = $"TorreTia-Moderation-Evidence-{DateTime.Now:yyyyMMdd-HHmm}.txt"
        };
        // Cancelling the save dialog leaves everything unchanged and starts no export.
        if (dialog.ShowDialog(this) != true) return;

        _exportCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _exportCancellation = cancellation;
        var token = cancellation.Token;
        // Snapshots copied before going off-thread, because _visibleRows and _reviews change on
        // the UI thread.
        var rows = _visibleRows.ToList();
        var reviews = new Dictionary<string, ProtectionEvidenceReview>(_reviews, StringComparer.OrdinalIgnoreCase);
        // One timestamp for the header, taken when the export starts rather than when writing
        // finishes.
        var exportedAt = DateTime.Now;
        try
        {
            ReviewStatusText.Text = $"Exporting {rows.Count:N0} evidence cases…";
            // Building and writing run on the thread pool. The token is checked for every case and
            // again just before writing, so closing the window or starting another export stops
            // this one before any file is written.
            await Task.Run(() =>
            {
                var text = new StringBuilder();
                text.AppendLine("TorreTia Moderation Evidence Export");
                text.AppendLine($"Exported: {exportedAt:F}");
                text.AppendLine($"Cases: {rows.Count:N0} (current filters)");
                text.AppendLine(new string('=', 72));
                text.AppendLine();
                for (var i = 0; i < rows.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var row = rows[i];
                    reviews.TryGetValue(row.Case.Id, out var review);
                    text.AppendLine($"Case {i + 1:N0} of {rows.Count:N0}");
                    text.AppendLine(FormatCase(row.Case, review));
                    // Separators go only between cases, never after the last one.
                    if (i + 1 < rows.Count)
                    {
                        text.AppendLine(new string('-', 72));
                        text.AppendLine();
                    }
                }
                token.ThrowIfCancellationRequested();
                // Written as UTF-8 without a byte-order mark through the atomic write helper.
                JsonFileSafety.WriteAllTextAtomic(dialog.FileName, text.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            }, token);
            // Success is reported only if the window is still open and the export was not
            // cancelled while the file was being written.
            if (!_closed && !token.IsCancellationRequested)
                ReviewStatusText.Text = $"Exported {rows.Count:N0} filtered evidence case{(rows.Count == 1 ? "" : "s")}.";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Reached when the window closes or a newer export replaces this one.
            if (!_closed) ReviewStatusText.Text = "Evidence export cancelled.";
        }
        catch (Exception ex)
        {
            // Failures are always logged; the message box is shown only while the window is open.
            ErrorLogService.Write("Protection Evidence export", ex);
            if (!_closed)
            {
                ReviewStatusText.Text = "Could not export the filtered evidence cases.";
                System.Windows.MessageBox.Show(this, "Could not export the evidence log.\n\n" + ex.Message, "Export Evidence", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            // Same ownership rule as the reload source: only the export that created the source
            // clears the field.
            if (ReferenceEquals(_exportCancellation, cancellation)) _exportCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Keyboard shortcuts, checked in order; the first match handles the key. Verdict keys and N
    /// need no modifier keys, and they also need focus to be outside the search box and the
    /// evidence text, so those keys can still be typed or used there.
    /// </summary>
    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Ctrl+F focuses search
        if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control && e.Key == System.Windows.Input.Key.F)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
        // F5 refreshes the evidence list
        else if (e.Key == System.Windows.Input.Key.F5)
        {
            // The status is set after Reload has already shown "Loading evidence…", so it reads
            // "Evidence refreshed." until the load finishes and reports the loaded count.
            Reload();
            ReviewStatusText.Text = "Evidence refreshed.";
            e.Handled = true;
        }
        // 1 / 2 / 3 (top row or numpad, no modifier) set the review verdict on the selected case — but not while the Search box or evidence text has focus
        else if (!SearchBox.IsKeyboardFocusWithin && !EvidenceText.IsKeyboardFocusWithin && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None
            && (e.Key == System.Windows.Input.Key.D1 || e.Key == System.Windows.Input.Key.NumPad1))
        {
            SetSelectedReview("Correct");
            e.Handled = true;
        }
        else if (!SearchBox.IsKeyboardFocusWithin && !EvidenceText.IsKeyboardFocusWithin && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None
            && (e.Key == System.Windows.Input.Key.D2 || e.Key == System.Windows.Input.Key.NumPad2))
        {
            SetSelectedReview("False Positive");
            e.Handled = true;
        }
        else if (!SearchBox.IsKeyboardFocusWithin && !EvidenceText.IsKeyboardFocusWithin && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None
            && (e.Key == System.Windows.Input.Key.D3 || e.Key == System.Windows.Input.Key.NumPad3))
        {
            SetSelectedReview("Unsure");
            e.Handled = true;
        }
        // N jumps to the next Unreviewed case (review queue), but not while the Search box or evidence text has focus
        else if (!SearchBox.IsKeyboardFocusWithin && !EvidenceText.IsKeyboardFocusWithin && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None
            && e.Key == System.Windows.Input.Key.N)
        {
            // Reuses the button handler so the key behaves exactly like clicking Next Unreviewed.
            NextUnreviewed_Click(sender, e);
            e.Handled = true;
        }
        // Ctrl+C copies the current case, but only while the Search box is NOT focused so it never hijacks text copying there
        else if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control && e.Key == System.Windows.Input.Key.C && !SearchBox.IsKeyboardFocusWithin)
        {
            Copy_Click(sender, e);
            e.Handled = true;
        }
        // Delete removes the selected evidence case while the case list has focus
        else if (e.Key == System.Windows.Input.Key.Delete && CaseList.IsKeyboardFocusWithin && CaseList.SelectedItem is EvidenceRow)
        {
            // Requiring focus in the case list keeps Delete inside text boxes from being
            // intercepted.
            DeleteSelected_Click(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Asks for confirmation with No as the default. It deletes the case first and stops if that
    /// fails, so the review record is left alone. If only the review record cannot be removed, it
    /// warns but still reloads, because the case itself is gone. Both successful paths reload
    /// rather than editing _all locally.
    /// </summary>
    private void DeleteSelected_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (CaseList.SelectedItem is not EvidenceRow row) return;
        var confirm = System.Windows.MessageBox.Show(
            this,
            $"Permanently delete this moderation evidence case?\n\n{row.Case.Channel} — {row.Case.Nick} — {row.Case.Category}\n\nIts review record will also be removed. This cannot be undone.",
            "Delete Evidence",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;
        if (!ProtectionEvidenceService.Delete(row.Case.Id))
        {
            ReviewStatusText.Text = "Could not delete the selected evidence case.";
            return;
        }
        if (!ProtectionEvidenceReviewService.TryDeleteCaseHistory(row.Case.Id))
        {
            ReviewStatusText.Text = "Evidence case deleted, but its review record could not be removed.";
            System.Windows.MessageBox.Show(this, "The evidence case was deleted, but TorreTia could not remove its local review record. The review file may be in use.", "Delete Evidence", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            Reload();
            return;
        }
        ReviewStatusText.Text = "Evidence case deleted.";
        Reload();
    }

    private void DeleteAll_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The count covers all loaded cases, not just the filtered ones, matching the "all" in the
        // confirmation.
        var count = _all.Count;
        if (count == 0)
        {
            ReviewStatusText.Text = "There is no evidence to delete.";
            return;
        }
        var noun = count == 1 ? "case" : "cases";
        var confirm = System.Windows.MessageBox.Show(
            this,
            $"Permanently delete all {count:N0} moderation evidence {noun}?\n\nAll stored evidence and all associated review records will be removed. This cannot be undone.",
            "Delete All Evidence",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        if (confirm != System.Windows.MessageBoxResult.Yes)
            return;

        // Both clears are attempted before the result is checked, so review records are cleared
        // even if clearing the evidence failed.
        var evidenceCleared = ProtectionEvidenceService.TryClearAll();
        var reviewsCleared = ProtectionEvidenceReviewService.TryClearAll();
        if (!evidenceCleared || !reviewsCleared)
        {
            ReviewStatusText.Text = "Could not completely clear moderation evidence. Existing files may still be in use.";
            System.Windows.MessageBox.Show(
                this,
                "TorreTia could not completely clear the evidence/review files. Close any program using them and try again.",
                "Delete All Evidence",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            // Reloads after a partial failure so the list shows what actually remains.
            Reload();
            return;
        }

        ReviewStatusText.Text = $"Deleted {count:N0} evidence {noun}.";
        Reload();
    }

    private void Copy_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Copies the detail pane text exactly as displayed, which is empty when no case is
        // selected or none match the filter.
        if (string.IsNullOrWhiteSpace(EvidenceText.Text))
        {
            ReviewStatusText.Text = "Select an evidence case to copy first.";
            return;
        }
        try
        {
            ClipboardReliability.SetText(EvidenceText.Text);
            ReviewStatusText.Text = "Evidence details copied to the clipboard.";
        }
        catch (Exception ex)
        {
            ReviewStatusText.Text = "Could not copy evidence details.";
            System.Windows.MessageBox.Show(this, "TorreTia could not copy the evidence details.\n\n" + ex.Message, "Copy Evidence", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Closing runs the Closed handler, which cancels any reload or export still running.
    /// </summary>
    private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
}
