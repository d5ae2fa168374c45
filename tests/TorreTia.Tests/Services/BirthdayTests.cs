/*
 * Checks that BirthdayService.TryParseDate reads the twenty-ninth of February, given without a
 * year, from both month-day and day/month text.
 */
using TorreTia.App.Services;

namespace TorreTia.Tests.Services;

public class BirthdayTests
{
    public BirthdayTests() => TestProfile.Ensure();

    [Theory]
    [InlineData("02-29")]
    [InlineData("29/2")]
    public void TwentyNinthFebruaryWithoutAYearIsAccepted(string text)
    {
        Assert.True(BirthdayService.TryParseDate(text, out var month, out var day));
        Assert.Equal((2, 29), (month, day));
    }
}
