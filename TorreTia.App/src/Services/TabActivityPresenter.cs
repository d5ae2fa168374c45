using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

/// <summary>How a buffer's tab shows that something in it wants the user's attention.</summary>
public static class TabActivityPresenter
{
    /// <summary>Marks the tab as signalling for the line at this time; later lines no newer than it do not signal again.</summary>
    public static void SignalAttention(BufferViewModel buffer, DateTimeOffset timestamp)
        => buffer.LastQualifyingActivity = AttentionEventTime.EffectiveTimeUtc(timestamp);

    /// <summary>The buffer is on screen: its tab shows no attention level.</summary>
    public static void ClearPresentation(BufferViewModel buffer)
        => buffer.NotificationHighlightLevel = ChannelHighlightLevel.None;
}
