/*
 * Tests UserNotesService per nick and network. A note, a clock offset and a birthday are kept and
 * cleared independently, and SetPersonDetailsWithNetworkScope copies a person onto other networks
 * and links the copies. The checks that matter go through TestProfile.Reload, so they prove what
 * was written to disk.
 */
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
        // Offsets are in minutes; -330 is five and a half hours behind.
        Assert.True(notes.SetLocalTimeOffset(Host, "Carol", -330));
        Assert.True(notes.SetBirthday(Host, "Carol", 2, 29, null));

        var reloaded = TestProfile.Reload<UserNotesService>();
        // The nick lookup ignores case.
        Assert.Equal(-330, reloaded.GetLocalTimeOffsetMinutes(Host, "carol"));
        Assert.Equal((2, 29, (int?)null), reloaded.GetBirthday(Host, "CAROL"));

        // A blank note keeps the person while the clock difference or birthday remains.
        Assert.True(notes.SetNote(Host, "Carol", "  "));
        // The whitespace-only note above counts as no note; clearing the birthday too leaves only
        // the clock offset.
        Assert.True(notes.ClearBirthday(Host, "Carol"));
        reloaded = TestProfile.Reload<UserNotesService>();
        Assert.False(reloaded.HasNote(Host, "Carol"));
        // The person stays while the clock offset remains.
        Assert.NotNull(reloaded.GetSavedPerson(Host, "Carol"));

        Assert.True(notes.ClearLocalTime(Host, "Carol"));
        // Once the last field is cleared, the person itself is gone.
        Assert.Null(TestProfile.Reload<UserNotesService>().GetSavedPerson(Host, "Carol"));
    }

    [Fact]
    public void ClockDifferenceIsClampedTo26Hours()
    {
        // 1800 minutes, or 30 hours, is clamped to 26 × 60 = 1560 and still reported as saved.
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
        // The refused call saved nothing.
        Assert.Null(notes.GetBirthday(Host, "Erin"));
    }

    [Fact]
    public void PersonSavedOnOtherNetworksKeepsTheCopiesWhenUnshared()
    {
        const string Other = "other.example.net";
        var notes = UserNotesService.Instance;
        Assert.True(notes.SetLocalTimeOffset(Host, "Frank", 60));
        Assert.True(notes.SetPersonDetailsWithNetworkScope(Host, "Frank", "met at the meetup", "frank", "frank.example.org", "FrankAcct", "Frank F", ["frankie"], [Other, Host]));

        var reloaded = TestProfile.Reload<UserNotesService>();
        // The copy on the other network is found by the alternate nick and carries the nick, note,
        // account and the clock offset set earlier.
        var copy = reloaded.GetSavedPerson(Other, "frankie")!;
        Assert.Equal(("Frank", "met at the meetup", "FrankAcct", (int?)60), (copy.Nick, copy.Text, copy.ManualAccount, copy.LocalTimeOffsetMinutes));
        // Each copy lists only the other network as shared, never its own.
        Assert.Equal([Host], copy.SharedNetworkKeys);
        Assert.Equal([Other], reloaded.GetSavedPerson(Host, "Frank")!.SharedNetworkKeys);

        // Unticking the other network keeps its copy and drops only the link between the two.
        Assert.True(notes.SetPersonDetailsWithNetworkScope(Host, "Frank", "met at the meetup", "", "", "", "", [], []));
        reloaded = TestProfile.Reload<UserNotesService>();
        // With empty lists the other network's copy remains with its account, and neither copy
        // lists the other any more.
        Assert.Equal("FrankAcct", reloaded.GetSavedPerson(Other, "Frank")!.ManualAccount);
        Assert.Empty(reloaded.GetSavedPerson(Other, "Frank")!.SharedNetworkKeys);
        Assert.Empty(reloaded.GetSavedPerson(Host, "Frank")!.SharedNetworkKeys);
    }
}
