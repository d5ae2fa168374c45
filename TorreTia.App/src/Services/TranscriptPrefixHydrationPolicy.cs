namespace TorreTia.App.Services;

/// <summary>Decides whether the earlier part of a transcript is rendered in, from the reader's scroll position.</summary>
public static class TranscriptPrefixHydrationPolicy
{
    /// <summary>True when nothing scrolls yet or the reader is within one screen of the top.</summary>
    public static bool ShouldHydrate(double scrollableHeight, double verticalOffset, double viewportHeight)
        => scrollableHeight <= 0 || verticalOffset <= Math.Max(0, viewportHeight);
}
