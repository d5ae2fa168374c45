/*
 * Setting or clearing a review only ever appends a line. ReadLatest replays the file in order, so
 * the last line for a case decides its state, and an empty verdict removes the case from the
 * result. Case ids are compared ignoring case both there and when one case's history is deleted.
 * Every file access holds one lock. Failures are logged: appends swallow them, while the delete
 * and clear methods report them by returning false.
 */
using System.IO;
using System.Text.Json;

namespace TorreTia.App.Services;

/// <summary>
/// Reviewer verdicts on evidence cases, appended as JSON lines to protection-evidence-reviews.jsonl;
/// the latest line for a case is its review, and an empty verdict means the review was cleared.
/// </summary>
public static class ProtectionEvidenceReviewService
{
    private static readonly object Sync = new();
    private static string FilePath => Path.Combine(AppProfilePaths.RootPath, "protection-evidence-reviews.jsonl");

    public static void SetReview(string caseId, string verdict) => Append(new ProtectionEvidenceReview(caseId, verdict, DateTimeOffset.Now));

    public static void ClearReview(string caseId) => Append(new ProtectionEvidenceReview(caseId, "", DateTimeOffset.Now));

    /// <summary>
    /// The current review of every reviewed case, keyed by case id.
    /// </summary>
    public static Dictionary<string, ProtectionEvidenceReview> ReadLatest(CancellationToken cancellationToken = default)
    {
        // Ignoring case makes "ABC" and "abc" one case, the same rule TryDeleteCaseHistory uses.
        var latest = new Dictionary<string, ProtectionEvidenceReview>(StringComparer.OrdinalIgnoreCase);
        lock (Sync)
        {
            if (!File.Exists(FilePath)) return latest;
            foreach (var line in JsonFileSafety.ReadLinesShared(FilePath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (TryParse(line) is not { } review) continue;
                // For lines Correct, then empty, then Unsure, the case ends as Unsure; if the
                // empty line came last, the case would be absent.
                if (string.IsNullOrEmpty(review.Verdict)) latest.Remove(review.CaseId);
                else latest[review.CaseId] = review;
            }
        }
        return latest;
    }

    /// <summary>
    /// Removes every review line of one case. False when the file could not be rewritten.
    /// </summary>
    public static bool TryDeleteCaseHistory(string caseId)
    {
        try
        {
            lock (Sync)
            {
                // No file means there is nothing to delete, which counts as success.
                if (!File.Exists(FilePath)) return true;
                var lines = JsonFileSafety.ReadLinesShared(FilePath).ToList();
                // Unreadable lines also fail this test, so a rewrite drops them too.
                var kept = lines.Where(line => TryParse(line) is { } review && !string.Equals(review.CaseId, caseId, StringComparison.OrdinalIgnoreCase)).ToList();
                if (kept.Count != lines.Count)
                    JsonFileSafety.WriteAllLinesAtomic(FilePath, kept);
                // True even when no line matched the case.
                return true;
            }
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("ProtectionEvidenceReviewService.TryDeleteCaseHistory", ex);
            return false;
        }
    }

    public static bool TryClearAll()
    {
        try
        {
            // The result is whatever DeleteWithRetry reports.
            lock (Sync)
                return JsonFileSafety.DeleteWithRetry(FilePath);
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("ProtectionEvidenceReviewService.TryClearAll", ex);
            return false;
        }
    }

    private static void Append(ProtectionEvidenceReview review)
    {
        try
        {
            // The lock keeps this append from landing in the middle of a rewrite.
            lock (Sync)
                JsonFileSafety.AppendAllTextWithRetry(FilePath, JsonSerializer.Serialize(review) + Environment.NewLine);
        }
        catch (Exception ex) { ErrorLogService.Write("ProtectionEvidenceReviewService.Append", ex); }
    }

    private static ProtectionEvidenceReview? TryParse(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        // Only malformed JSON is treated as a skippable line; other exceptions reach the caller.
        try { return JsonSerializer.Deserialize<ProtectionEvidenceReview>(line); }
        catch (JsonException) { return null; }
    }
}
