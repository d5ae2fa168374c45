/*
 * Pure scroll helpers: a view follows live output unless auto-scroll is paused and the offset sits
 * above a bottom threshold, and a pointer move becomes a selection drag once it passes either axis
 * minimum.
 */
using System;

namespace TorreTia.App.Services;

public static class LiveScrollStateController
{
    public static bool IsNearBottom(double verticalOffset, double scrollableHeight, double thresholdPixels = 48)
    {
        if (scrollableHeight <= 0) return true;
        // Negative thresholds clamp to zero; with height 1000 and threshold 48, any offset of 952
        // or more counts as near bottom.
        return verticalOffset >= Math.Max(0, scrollableHeight - Math.Max(0, thresholdPixels));
    }

    public static bool ShouldFollowLive(bool autoScrollPaused, bool isNearBottom) =>
        !autoScrollPaused || isNearBottom;

    public static bool IsSelectionDrag(double deltaX, double deltaY, double minimumX, double minimumY) =>
        Math.Abs(deltaX) > Math.Max(0, minimumX) || Math.Abs(deltaY) > Math.Max(0, minimumY);
}
