/*
 * Drives two DccChatSession ends over loopback. One end listens and builds an offer, and the
 * offer's CTCP text is parsed back as if it had been received. The other end connects from the
 * parsed offer. Watch records each session's events so the tests can await a line or closure, then
 * inspect the connection and failure flags.
 */
using TorreTia.Core;

namespace TorreTia.Tests.Dcc;

public class DccChatTests
{
    /// <summary>Collects a session's events so the test can wait for them.</summary>
    private sealed class Watch
    {
        public readonly TaskCompletionSource<string> Line = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource Closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool Connected;
        public Exception? Failure;

        public Watch(DccChatSession session)
        {
            session.Connected += () => Connected = true;
            session.LineReceived += line => Line.TrySetResult(line);
            session.Disconnected += () => Closed.TrySetResult();
            session.Failed += ex => Failure = ex;
        }
    }

    [Fact]
    public async Task Two_sessions_exchange_lines_and_see_the_other_side_close()
    {
        // Port 0 lets the system pick a free port, and the offer carries that port to the
        // connecting side.
        var (offering, offer) = DccChatSession.ListenAndOffer("bob", "127.0.0.1", 0);
        await using var _ = offering;
        Assert.True(DccChatOffer.TryParse("alice", offer.ToCtcpPayload(), out var incoming));
        await using var accepting = DccChatSession.Connect(incoming);
        Assert.Equal("alice", accepting.PeerNick);
        var offeringWatch = new Watch(offering);
        var acceptingWatch = new Watch(accepting);

        await Task.WhenAll(offering.WaitForConnectionAsync(), accepting.WaitForConnectionAsync()).WaitAsync(TimeSpan.FromSeconds(20));
        // The check mark confirms that non-ASCII text survives the line encoding.
        await offering.SendLineAsync("hello from alice ✓");
        await accepting.SendLineAsync("hi bob");

        Assert.Equal("hello from alice ✓", await acceptingWatch.Line.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.Equal("hi bob", await offeringWatch.Line.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        // Closing one end must raise Disconnected on the other end. Any later send on the closed
        // end throws InvalidOperationException.
        accepting.Close();
        await offeringWatch.Closed.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.True(offeringWatch.Connected && acceptingWatch.Connected);
        Assert.Null(offeringWatch.Failure ?? acceptingWatch.Failure);
        await Assert.ThrowsAsync<InvalidOperationException>(() => accepting.SendLineAsync("late"));
    }

    [Fact]
    public async Task Connecting_to_a_closed_port_reports_Failed()
    {
        var (listening, offer) = DccChatSession.ListenAndOffer("bob", "127.0.0.1", 0);
        await listening.DisposeAsync();
        await using var accepting = DccChatSession.Connect(offer);
        var watch = new Watch(accepting);

        // WaitForConnectionAsync completes instead of throwing when the connect is refused; the
        // error arrives through Failed.
        await accepting.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(20));

        Assert.IsType<IOException>(watch.Failure);
        Assert.False(watch.Connected);
    }
}
