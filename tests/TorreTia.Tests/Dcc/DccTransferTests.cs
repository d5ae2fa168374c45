/*
 * Sends a random 200,000-byte file from DccSendSession to DccReceiveSession on loopback in three
 * ways: active, passive, and active resumed part way. Each offer, passive reply and RESUME request
 * passes through its CTCP text and parser first. A second test plays a sender that stops early and
 * checks the receiver's failure and the partial file it keeps. Each instance works in its own
 * temporary folder, which is deleted on dispose.
 */
using System.Net;
using System.Net.Sockets;
using TorreTia.Core;

namespace TorreTia.Tests.Dcc;

/// <summary>
/// DccSendSession to DccReceiveSession over loopback, with every handshake carried as CTCP text the
/// way the App sends it through IRC.
/// </summary>
public class DccTransferTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("torretia-dcc-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Wraps a TryParse call so that a failed parse fails the test with the payload as its message;
    /// otherwise it returns the parsed value.
    /// </summary>
    private static T Parse<T>(TryParseFn<T> parse, string nick, string payload)
    {
        Assert.True(parse(nick, payload, out var value), payload);
        return value;
    }

    private delegate bool TryParseFn<T>(string nick, string ctcp, out T value);

    [Theory]
    [InlineData("active", 0)]
    [InlineData("active", 70_000)]
    [InlineData("passive", 0)]
    public async Task File_sent_arrives_whole(string mode, long resumeOffset)
    {
        var data = new byte[200_000];
        Random.Shared.NextBytes(data);
        var source = Path.Combine(_folder, "payload file.bin");
        File.WriteAllBytes(source, data);
        var save = Path.Combine(_folder, "saved.bin");
        var partial = save + ".part";

        await using var send = mode == "passive"
            ? DccSendSession.CreatePassive("bob", source)
            : DccSendSession.Create("bob", source, "127.0.0.1");
        var offer = Parse<DccOffer>(DccOffer.TryParse, "alice", send.Offer.ToCtcpPayload());
        await using var receive = new DccReceiveSession(offer);
        if (mode == "passive")
        {
            // In passive mode the receiver listens first. Its reply, parsed as a DccOffer, must be
            // accepted by the sender before either side runs.
            receive.PreparePassive("127.0.0.1", 0);
            Assert.True(send.TryAcceptPassiveResponse(Parse<DccOffer>(DccOffer.TryParse, "bob", receive.PassiveResponse!.ToCtcpPayload())));
        }
        if (resumeOffset > 0)
        {
            // The partial holds the right first bytes and a stale tail the resume must overwrite;
            // RESUME and ACCEPT travel as CTCP text.
            File.WriteAllBytes(partial, [.. data[..(int)resumeOffset], 1, 2, 3]);
            // The request names the offered file and port plus the resume offset, and the sender
            // must authorize it before running.
            var request = new DccResumeMessage(offer.PeerNick, "RESUME", offer.FileName, offer.Port, resumeOffset);
            Assert.True(send.TryAuthorizeResume(Parse<DccResumeMessage>(DccResumeMessage.TryParse, "bob", request.ToCtcpPayload())));
        }

        Exception? failure = null;
        bool sent = false, received = false;
        long lastProgress = 0;
        send.Completed += () => sent = true;
        send.Failed += ex => failure = ex;
        receive.Completed += () => received = true;
        receive.Failed += ex => failure = ex;
        receive.ProgressChanged += bytes => lastProgress = bytes;

        await Task.WhenAll(send.RunAsync(TimeSpan.FromSeconds(20)), receive.RunAsync(save, CancellationToken.None, partial, resumeOffset))
            .WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Null(failure);
        Assert.True(sent && received);
        // Progress ends at the full 200,000 bytes even when resuming from 70,000, so it counts the
        // whole file and not only this run's bytes.
        Assert.Equal(data.Length, lastProgress);
        // The saved file must equal the source byte for byte, which proves the three stale bytes
        // past the resume offset were overwritten.
        Assert.Equal(data, File.ReadAllBytes(save));
        Assert.False(File.Exists(partial));
    }

    [Fact]
    public async Task Sender_closing_early_fails_and_keeps_the_partial()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start(1);
        var offer = new DccOffer { PeerNick = "bob", FileName = "a.bin", FileSize = 1000, Ip = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };
        // The fake sender writes 400 of the 1,000 offered bytes, waits for four bytes from the
        // receiver, then drops the connection.
        var peer = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            await client.GetStream().WriteAsync(new byte[400]);
            await client.GetStream().ReadExactlyAsync(new byte[4]);
        });
        var save = Path.Combine(_folder, "a.bin");
        var partial = save + ".part";
        Exception? failure = null;
        await using var receive = new DccReceiveSession(offer);
        receive.Failed += ex => failure = ex;

        await receive.RunAsync(save, CancellationToken.None, partial, 0).WaitAsync(TimeSpan.FromSeconds(20));
        await peer;
        listener.Stop();

        // A short stream fails with IOException, keeps exactly the 400 received bytes in the
        // partial file and never creates the final file.
        Assert.IsType<IOException>(failure);
        Assert.Equal(400, new FileInfo(partial).Length);
        Assert.False(File.Exists(save));
    }
}
