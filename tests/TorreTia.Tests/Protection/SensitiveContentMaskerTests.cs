/*
 * Checks that password arguments are masked only in text sent to NickServ, whatever its case.
 * IDENTIFY keeps only the command, dropping an account name too, and SET PASSWORD keeps its two
 * words. INFO, IDLE and channel targets pass through unchanged.
 */
using TorreTia.App.Services;

namespace TorreTia.Tests.Protection;

public class SensitiveContentMaskerTests
{
    [Theory]
    [InlineData("NickServ", "IDENTIFY hunter2", "IDENTIFY ********")]
    [InlineData("nickserv", "identify account hunter2", "identify ********")]
    [InlineData("NickServ", "SET PASSWORD newsecret", "SET PASSWORD ********")]
    [InlineData("NickServ", "INFO someone", "INFO someone")]
    [InlineData("NickServ", "IDLE hunter2", "IDLE hunter2")]
    [InlineData("#channel", "IDENTIFY hunter2", "IDENTIFY hunter2")]
    public void MasksPasswordsSentToServicesOnly(string target, string text, string expected)
        => Assert.Equal(expected, SensitiveContentMasker.MaskIfSensitive(target, text));
}
