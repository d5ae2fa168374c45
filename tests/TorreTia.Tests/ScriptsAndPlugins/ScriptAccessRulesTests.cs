using TorreTia.App.Services;
using TorreTia.Tests.Services;

namespace TorreTia.Tests.ScriptsAndPlugins;

/// <summary>
/// The rules script events rest on outside the engine: users.ini access levels (which handler
/// levels a sender reaches) and the ;@hotkey lines that bind keys to aliases.
/// </summary>
public class ScriptAccessRulesTests
{
    // users.ini sits under the profile root, which the shared test profile isolates.
    public ScriptAccessRulesTests() => TestProfile.Ensure();

    [Theory]
    [InlineData("3", 3, true)]
    [InlineData("3", 2, true)]
    [InlineData("3", 4, false)]
    [InlineData("=3", 2, false)]
    [InlineData("=3", 3, true)]
    [InlineData("3,5", 4, false)]
    [InlineData("3,5", 5, true)]
    public void UsersIniLevelGrantsLowerLevelsUnlessExact(string levels, int required, bool expected)
    {
        ScriptUserAccessService.SaveRules([new ScriptUserAccessService.UserRule(levels, "*!*@trusted.example")]);
        Assert.Equal(expected, ScriptUserAccessService.CanAccess("alice", "al@trusted.example", required));
        // A sender no rule matches reaches level 1 only.
        Assert.False(ScriptUserAccessService.CanAccess("mallory", "m@elsewhere.example", 2));
    }

    [Fact]
    public void ASenderResolvesToItsHighestLevelAndTheFirstMaskGrantingALevel()
    {
        ScriptUserAccessService.SaveRules([new("2", "*!*@trusted.example"), new("5", "alice!*@*")]);
        Assert.Equal(5, ScriptUserAccessService.Resolve("alice", "al@trusted.example"));
        // Both rules grant level 2; the first in file order is named.
        Assert.Equal("*!*@trusted.example", ScriptUserAccessService.ResolveMatchingMask("alice", "al@trusted.example", 2));
        Assert.Equal("alice!*@*", ScriptUserAccessService.ResolveMatchingMask("alice", "al@trusted.example", 3));
        Assert.Equal("", ScriptUserAccessService.ResolveMatchingMask("alice", "al@trusted.example", 6));
        Assert.Equal(1, ScriptUserAccessService.Resolve("mallory", "m@elsewhere.example"));
    }

    [Fact]
    public void AFailedReadOfUsersIniIsRetriedOnTheNextCall()
    {
        ScriptUserAccessService.SaveRules([new("5", "alice!*@*")]);
        // Another program holds users.ini while it is reloaded, so that read fails.
        using (new FileStream(ScriptUserAccessService.FilePath, FileMode.Open, FileAccess.Read, FileShare.None))
            ScriptUserAccessService.Reload();
        Assert.Equal(5, ScriptUserAccessService.Resolve("alice", "al@trusted.example"));
    }

    [Theory]
    [InlineData("=5,2,2", true, "=2,5")]
    [InlineData("4,7,2", true, "4,2,7")]
    [InlineData("0", false, "")]
    [InlineData("=", false, "")]
    public void LevelsAreValidatedAndNormalizedBeforeSaving(string text, bool valid, string normalized)
    {
        Assert.Equal(valid, ScriptUserAccessService.TryValidateLevels(text, out var result, out _));
        Assert.Equal(normalized, result);
    }

    [Theory]
    [InlineData(";@hotkey f5|/op|Op them|libera", "F5", "op")]
    [InlineData("  ;@hotkey F12|kick", "F12", "kick")]
    [InlineData(";@hotkey F1|op", null, null)]
    [InlineData(";@hotkey F5|/", null, null)]
    [InlineData(";@hotkey F5", null, null)]
    [InlineData("; @hotkey F5|op", null, null)]
    public void HotkeyLinesBindOnlySupportedKeysToAnAlias(string line, string? key, string? alias)
    {
        var entry = ScriptHotkeyMetadataParser.Parse("alias op { }\n" + line, "a.mrc").SingleOrDefault();
        Assert.Equal(key, entry?.Key);
        Assert.Equal(alias, entry?.Alias);
    }
}
