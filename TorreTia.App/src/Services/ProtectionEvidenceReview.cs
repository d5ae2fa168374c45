namespace TorreTia.App.Services;

/// <summary>
/// A reviewer's verdict on an evidence case ("Correct", "False Positive" or "Unsure"). An empty
/// verdict records that the review was cleared.
/// </summary>
public sealed record ProtectionEvidenceReview(string CaseId, string Verdict, DateTimeOffset ReviewedAt);
