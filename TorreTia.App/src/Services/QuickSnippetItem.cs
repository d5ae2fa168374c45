/*
 * Holds one saved reply snippet and derives display strings from its pin flag, text and update
 * time.
 */
namespace TorreTia.App.Services;

/// <summary>
/// Reusable text snippet for frequent replies.
/// </summary>
public sealed class QuickSnippetItem
{
    public bool IsPinned { get; set; }

    public string PinDisplay => IsPinned ? "★" : "";

    public string UpdatedDisplay
    {
        get
        {
            var local = UpdatedUtc.ToLocalTime();
            // The "g" format gives short date and time in the current culture.
            return local.ToString("g");
        }
    }

    /// <summary>Single-line preview for the list column.</summary>
    public string Preview
    {
        get
        {
            var text = (Text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // Longer text is cut to 90 characters: 120 characters keeps the first 87 plus "...".
            return text.Length <= 90 ? text : text[..87] + "...";
        }
    }

    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "Quick reply";

    public string Text { get; set; } = "";

    /// <summary>User-defined category.</summary>
    public string Category { get; set; } = "";

    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}
