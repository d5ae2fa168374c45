/*
 * Exercises two static detectors with fixed inputs. The repeated-phrase finder must flag a long
 * message built from one phrase and must pass short repeats and ordinary prose. The nickname
 * analyzer's score is compared with the threshold each sensitivity gives, and a separate test pins
 * the order of those thresholds so that a higher sensitivity flags more nicknames.
 */
using TorreTia.App.Models;
using TorreTia.App.Services;

namespace TorreTia.Tests.Protection;

public class ProtectionDetectorTests
{
    [Fact]
    public void RepeatedPhraseFlood_FindsAPhraseRepeatedInOneMessage()
    {
        // Fifteen copies of the 13-character phrase make 195 characters; the six copies tested
        // below make only 78.
        var flood = string.Concat(Enumerable.Repeat("buy my stuff ", 15));
        var match = RepeatedPhraseFloodDetector.Find(flood, 8, 48, 5, 160);
        Assert.NotNull(match);
        Assert.True(match.Value.Repetitions >= 5);

        // Too short a message, or an ordinary long one, is not a flood.
        Assert.Null(RepeatedPhraseFloodDetector.Find(string.Concat(Enumerable.Repeat("buy my stuff ", 6)), 8, 48, 5, 160));
        var prose = "The quick brown fox jumps over the lazy dog while the band plays on, and everyone in the channel "
            + "keeps talking about the weather, the match last night and what to cook for dinner this weekend.";
        Assert.Null(RepeatedPhraseFloodDetector.Find(prose, 8, 48, 5, 160));
    }

    [Theory]
    [InlineData("Alice", SuspiciousNicknameSensitivity.High, false)]
    [InlineData("x!!!__--##@@!!a1b2c3d4", SuspiciousNicknameSensitivity.Low, true)]
    [InlineData("St00pid.F00l", SuspiciousNicknameSensitivity.Low, true)]
    public void SuspiciousNickname_ScoresAgainstTheSensitivityThreshold(string nick, SuspiciousNicknameSensitivity sensitivity, bool suspicious)
    {
        var result = SuspiciousNicknameDetector.Analyze(nick);
        // A nick flagged at Low, the highest threshold, is flagged at every sensitivity. In these
        // cases the analyzer must give reasons exactly when the nick counts as suspicious.
        Assert.Equal(suspicious, result.Score >= SuspiciousNicknameDetector.ThresholdFor(sensitivity));
        Assert.Equal(suspicious, result.Reasons.Count > 0);
    }

    [Fact]
    public void SuspiciousNickname_HigherSensitivityMeansALowerThreshold()
    {
        Assert.True(SuspiciousNicknameDetector.ThresholdFor(SuspiciousNicknameSensitivity.High)
            < SuspiciousNicknameDetector.ThresholdFor(SuspiciousNicknameSensitivity.Medium));
        Assert.True(SuspiciousNicknameDetector.ThresholdFor(SuspiciousNicknameSensitivity.Medium)
            < SuspiciousNicknameDetector.ThresholdFor(SuspiciousNicknameSensitivity.Low));
    }
}
