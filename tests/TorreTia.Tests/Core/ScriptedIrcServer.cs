using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using TorreTia.Core;

namespace TorreTia.Tests.Core;

/// <summary>
/// A one-connection IRC peer on 127.0.0.1 that a test drives line by line, for replies a real
/// server would not give on demand (other 005 tokens, CAP offers, SASL). <see cref="Register"/>
/// connects an IrcClient and answers its registration with 001 plus the given lines.
/// </summary>
internal sealed class ScriptedIrcServer : IAsyncDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Channel<string> _received = Channel.CreateUnbounded<string>();
    private readonly TaskCompletionSource<StreamWriter> _writer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private TcpClient? _peer;

    public ScriptedIrcServer()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public ServerProfile Profile(string host = "127.0.0.1") => new()
    {
        Host = host,
        Port = Port,
        UseTls = false,
        UseTorreTiaGateway = false,
        AllowInvalidCert = true,
        Nickname = "me",
        AutoIdentify = false,
    };

    private async Task AcceptAsync()
    {
        try
        {
            _peer = await _listener.AcceptTcpClientAsync();
            var stream = _peer.GetStream();
            _writer.SetResult(new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true });
            using var reader = new StreamReader(stream, Encoding.UTF8);
            while (await reader.ReadLineAsync() is { } line) _received.Writer.TryWrite(line);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException) { }
        _received.Writer.TryComplete();
    }

    /// <summary>The next line from the client that matches, skipping others; 5 s at most.</summary>
    public async Task<string> Expect(Func<string, bool> match)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        while (true)
        {
            var line = await _received.Reader.ReadAsync(timeout.Token);
            if (match(line)) return line;
        }
    }

    public Task<string> Expect(string prefix) => Expect(l => l.StartsWith(prefix, StringComparison.Ordinal));

    public async Task Send(params string[] lines)
    {
        var writer = await _writer.Task;
        foreach (var line in lines) await writer.WriteLineAsync(line);
    }

    /// <summary>Sends PING and waits for its PONG, so every line sent before it was handled.</summary>
    public async Task Sync()
    {
        var token = Guid.NewGuid().ToString("N");
        await Send("PING :" + token);
        await Expect("PONG :" + token);
    }

    /// <summary>Connects the client, lets the test answer CAP LS, then sends 001 and the lines.</summary>
    public async Task Register(IrcClient client, params string[] afterWelcome)
    {
        await client.ConnectAsync();
        await Expect("USER ");
        await Send([":irc.test 001 me :Welcome", .. afterWelcome]);
        await Sync();
    }

    public async ValueTask DisposeAsync()
    {
        _peer?.Dispose();
        _listener.Stop();
        await Task.CompletedTask;
    }
}
