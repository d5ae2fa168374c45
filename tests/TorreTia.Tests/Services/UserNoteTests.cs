using TorreTia.App.Services;

namespace TorreTia.Tests.Services;

/// <summary>
/// The rules UserNoteWindow's save rests on: a note, a clock difference and a birthday kept per
/// nick and network, each cleared on its own, and the person forgotten only when nothing is left.
/// </summary>
public class UserNoteTests
{
    private const string Host = "notes.example.net";

    public UserNoteTests() => TestProfile.Ensure();

    [Fact]
    public void NoteClockAndBirthdayAreKeptUntilAllAreCleared()
    {
        var notes = UserNotesService.Instance;
        Assert.True(notes.SetNote(Host, "Carol", "from the dev channel"));
        Assert.True(notes.SetLocalTimeOffset(Host, "Carol", -330));
        Assert.True(notes.SetBirthday(Host, "Carol", 2, 29, null));

        var reloaded = TestProfile.Reload<UserNotesService>();
        Assert.Equal(-330, reloaded.GetLocalTimeOffsetMinutes(Host, "carol"));
        Assert.Equal((2, 29, (int?)null), reloaded.GetBirthday(Host, "CAROL"));

        // A blank note keeps the person while the clock difference or birthday remains.
        Assert.True(notes.SetNote(Host, "Carol", "  "));
        Assert.True(notes.ClearBirthday(Host, "Carol"));
        reloaded = TestProfile.Reload<UserNotesService>();
        Assert.False(reloaded.HasNote(Host, "Carol"));
        Assert.NotNull(reloaded.GetSavedPerson(Host, "Carol"));

        Assert.True(notes.ClearLocalTime(Host, "Carol"));
        Assert.Null(TestProfile.Reload<UserNotesService>().GetSavedPerson(Host, "Carol"));
    }

    [Fact]
    public void ClockDifferenceIsClampedTo26Hours()
    {
        Assert.True(UserNotesService.Instance.SetLocalTimeOffset(Host, "Dave", 1800));
        Assert.Equal(26 * 60, UserNotesService.Instance.GetLocalTimeOffsetMinutes(Host, "Dave"));
    }

    [Theory]
    [InlineData(2, 29, 2001)]
    [InlineData(13, 1, null)]
    [InlineData(1, 1, 1800)]
    public void ImpossibleBirthdaysAreRefusedAndChangeNothing(int month, int day, int? year)
    {
        var notes = UserNotesService.Instance;
        Assert.ThrowsAny<ArgumentOutOfRangeException>(() => notes.SetBirthday(Host, "Erin", month, day, year));
        Assert.Null(notes.GetBirthday(Host, "Erin"));
    }
}
