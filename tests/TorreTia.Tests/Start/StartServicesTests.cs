using System.Net;
using System.Net.Http;
using TorreTia.App.Services;
using TorreTia.Tests.Services;

namespace TorreTia.Tests.Start;

public class ErrorLogTests
{
    [Fact]
    public void ExceptionGoesToErrorsLogInTheProfileUnderItsSource()
    {
        var root = TestProfile.Ensure();
        var marker = Guid.NewGuid().ToString("N");
        TaskReliability.Observe(Task.FromException(new InvalidOperationException(marker)), "start test " + marker);

        Assert.Equal(Path.Combine(root, "errors.log"), ErrorLogService.LogPath);
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!(File.Exists(ErrorLogService.LogPath) && File.ReadAllText(ErrorLogService.LogPath).Contains(marker)) && DateTime.UtcNow < deadline)
            Thread.Sleep(20);
        var lines = File.ReadAllLines(ErrorLogService.LogPath);
        int header = Array.FindIndex(lines, l => l.EndsWith("  start test " + marker));
        Assert.True(header >= 0);
        Assert.True(DateTimeOffset.TryParse(lines[header][..lines[header].IndexOf("  ", StringComparison.Ordinal)], out _));
        Assert.Contains("System.InvalidOperationException: " + marker, lines[header + 1]);
    }

    [Fact]
    public void OversizedLogDropsItsOlderHalfAtAnEntryBoundary()
    {
        TestProfile.Ensure();
        var first = "first-" + Guid.NewGuid().ToString("N");
        var last = "last-" + Guid.NewGuid().ToString("N");
        ErrorLogService.WriteMessage(first, new string('x', 100));
        for (int i = 0; i < 12; i++)
            ErrorLogService.WriteMessage("filler " + i, new string('y', 100_000));
        ErrorLogService.WriteMessage(last, "end");

        var text = File.ReadAllText(ErrorLogService.LogPath);
        Assert.True(new FileInfo(ErrorLogService.LogPath).Length <= ErrorLogService.MaxBytes);
        Assert.DoesNotContain(first, text);
        Assert.Contains(last, text);
        Assert.True(DateTimeOffset.TryParse(text[..text.IndexOf("  ", StringComparison.Ordinal)], out _));
    }
}

public class HttpContentSafetyTests
{
    /// <summary>A body whose length is unknown until it has been read.</summary>
    private sealed class UnsizedContent(byte[] body) : HttpContent
    {
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) => stream.WriteAsync(body).AsTask();
        protected override bool TryComputeLength(out long length) { length = 0; return false; }
    }

    [Theory]
    [InlineData(true, 100, false)]
    [InlineData(true, 101, true)]
    [InlineData(false, 100, false)]
    [InlineData(false, 101, true)]
    public async Task BodyIsReadOnlyUpToTheCap(bool declared, int size, bool refused)
    {
        var body = new byte[size];
        Array.Fill(body, (byte)'a');
        HttpContent content = declared ? new ByteArrayContent(body) : new UnsizedContent(body);

        var read = HttpContentSafety.ReadStringAsync(content, 100, default, "test reply");
        if (refused)
            Assert.Contains("test reply", (await Assert.ThrowsAsync<InvalidDataException>(() => read)).Message);
        else
            Assert.Equal(new string('a', size), await read);
    }
}

public class RedactionTests
{
    [Theory]
    [InlineData("PASS hunter2", "PASS [REDACTED]")]
    [InlineData("@time=x :me!u@h AUTHENTICATE dXNlcgB1c2VyAHB3", "AUTHENTICATE [REDACTED]")]
    [InlineData("OPER admin s3cret", "OPER [REDACTED]")]
    [InlineData("NICKSERV IDENTIFY s3cret", "NICKSERV [REDACTED]")]
    [InlineData("PRIVMSG NickServ :IDENTIFY me s3cret", "PRIVMSG NickServ :[REDACTED]")]
    [InlineData("PRIVMSG #chan :hello there", "PRIVMSG #chan :hello there")]
    [InlineData("script=a.mrc error=/msg nickserv identify s3cret failed", "script=a.mrc error=/msg nickserv identify [REDACTED]")]
    [InlineData("could not identify user, login failed password=s3cret token: abc123", "could not identify user, login failed password=[REDACTED] token: [REDACTED]")]
    [InlineData("/ns ghost me s3cret", "/ns ghost [REDACTED]")]
    [InlineData("GET https://bob:s3cret@example.org/x Authorization Bearer abc.def", "GET https://[REDACTED]@example.org/x Authorization Bearer [REDACTED]")]
    [InlineData("Authorization: Bearer abc.def", "Authorization: Bearer [REDACTED]")]
    public void SecretsAreHidden(string line, string expected)
        => Assert.Equal(expected, DiagnosticRedactionService.Redact(line));

    [Fact]
    public void SettingsDiagnosticsReachDiskRedacted()
    {
        TestProfile.Ensure();
        var marker = Guid.NewGuid().ToString("N");
        SettingsDiagnosticsService.Write($"SAVE result=failed id={marker} message=proxy password=s3cret");

        var line = File.ReadAllLines(SettingsDiagnosticsService.LogPath).Single(l => l.Contains(marker));
        Assert.EndsWith($"SAVE result=failed id={marker} message=proxy password=[REDACTED]", line);
    }
}

public class BetaAccessTests
{
    [Fact]
    public async Task StartIsRefusedWhenTheAccessServerCannotBeReached()
    {
        TestProfile.Ensure();
        var result = await BetaAccessService.ValidateAsync();
        Assert.False(result.Allowed);
        Assert.False(string.IsNullOrWhiteSpace(result.Message));
    }
}
