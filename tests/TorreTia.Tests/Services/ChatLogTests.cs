using TorreTia.App.Services;

namespace TorreTia.Tests.Services;

/// <summary>
/// BufferViewModel.AddLine hands each live line but the Mentions tab's copies to LoggingService.Log;
/// the view model holds a WPF Dispatcher and cannot load here, so the log is tested where the line
/// lands.
/// </summary>
public class ChatLogTests
{
    public ChatLogTests() => TestProfile.Ensure();

    [Fact]
    public void LinesLandInTheBufferLogUnlessTheChannelProfileTurnsLoggingOff()
    {
        var network = "LogNet-" + Guid.NewGuid().ToString("N");
        AppSettings.Instance.SetChannelBehaviorProfile(network, "#quiet", new ChannelBehaviorProfile { LoggingEnabled = false });
        var at = new DateTime(2026, 1, 2, 3, 4, 5);
        LoggingService.Log(network, "#room", "alice", "hello bob", at);
        LoggingService.Log(network, "alice", "alice", "psst", at);
        LoggingService.Log(network, "#quiet", "alice", "not kept", at);
        Assert.True(LoggingService.FlushPendingWrites(TimeSpan.FromSeconds(10)));

        Assert.Equal(["[2026-01-02 03:04:05] alice: hello bob"], LoggingService.ReadAllLines(LoggingService.GetBufferLogPath(network, "#room")));
        Assert.Equal(["[2026-01-02 03:04:05] alice: psst"], LoggingService.ReadAllLines(LoggingService.GetBufferLogPath(network, "alice")));
        Assert.False(File.Exists(LoggingService.GetBufferLogPath(network, "#quiet")));
    }
}
