/*
 * Covers profile files and templates. Each test instance gets its own temporary folder, which is
 * removed on dispose. Profiles are compared through their JSON serialization, so any field
 * difference shows up. Export writes the profile with inheriting action chains replaced by the
 * global actions, and Materialize builds the same expectation independently by walking the object
 * graph, so the import can be checked against it.
 */
using System.Text.Json;
using TorreTia.App.Models;
using TorreTia.App.Services;

namespace TorreTia.Tests.Protection;

public class ProtectionProfileTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("torretia-protection-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }

    private static string Json(ChannelProtectionProfile profile) => JsonSerializer.Serialize(profile);

    private static ChannelProtectionProfile SampleProfile()
    {
        // Only the text flood chain, the combo flag groups and the censor group stop inheriting.
        // Every other chain is left as constructed; the JoinFlood chain, for example, comes back
        // from import holding the global Kick.
        var profile = new ChannelProtectionProfile { Mode = ProtectionRunMode.Simulation };
        profile.TextProtection1.TextFloodEnabled = true;
        profile.TextProtection1.TextFloodActions = new ProtectionActionChain
        {
            UseGlobalDefaultActions = false,
            Actions = { new ProtectionAction { Type = ProtectionActionType.TempBan, TempBanDurationSeconds = 600, RepeatCount = 2, SecondAction = ProtectionSecondActionType.SetModeModerated } }
        };
        profile.TextProtection1.ComboFlags.Add(new WordComboFlagGroup { Id = new Guid("5c0a3e2e-6a1b-4d6f-9a57-1f2e3d4c5b6a"), Label = "scam", Words = { "free", "nitro" }, Actions = { UseGlobalDefaultActions = false } });
        profile.Censor.GroupOne = new CensorWordGroup { Enabled = true, Words = { "badword*" }, Actions = { UseGlobalDefaultActions = false } };
        profile.Censor.ChannelComboFlags.Add(new ChannelComboFlagGroup { Label = "warez", Words = { "warez", "crack" }, Actions = { UseGlobalDefaultActions = false } });
        profile.NicknameProtection.Patterns.Add("troll*");
        profile.NicknameProtection.MatchMode = NicknameMatchMode.Wildcard;
        profile.ProtectionExceptions["*"] = new ProtectionExceptionSettings { NickPatterns = { "ChanBot" }, MatchMode = IdentityMatchMode.Exact };
        return profile;
    }

    /// <summary>
    /// Every chain the sample leaves inheriting is materialized on export, so the expected profile
    /// holds the global actions in their place.
    /// </summary>
    private static void Materialize(ChannelProtectionProfile profile, ProtectionActionChain global)
    {
        // A chain ends the walk once it is materialized. Dictionaries are visited by value, and
        // other collections item by item, with strings excluded. Other objects are walked only
        // when their type shares ProtectionAction's namespace, which keeps the reflection away
        // from framework types.
        void Fix(object? node)
        {
            if (node is ProtectionActionChain chain)
            {
                // Each global action is cloned so the expected profile never shares action objects
                // with the global chain.
                if (chain.UseGlobalDefaultActions) { chain.UseGlobalDefaultActions = false; chain.Actions = global.Actions.Select(a => a.Clone()).ToList(); }
                return;
            }
            if (node is System.Collections.IDictionary dictionary) { foreach (var value in dictionary.Values) Fix(value); return; }
            if (node is System.Collections.IEnumerable items and not string) { foreach (var item in items) Fix(item); return; }
            if (node?.GetType().Namespace != typeof(ProtectionAction).Namespace) return;
            foreach (var property in node.GetType().GetProperties()) Fix(property.GetValue(node));
        }
        Fix(profile);
    }

    [Fact]
    public void ExportedProfile_ImportsBackEqual()
    {
        var source = SampleProfile();
        source.ChannelOverride = "#room";
        var global = new ProtectionActionChain { Actions = { new ProtectionAction { Type = ProtectionActionType.Kick, Message = "Calm down" } } };
        var before = Json(source);
        var path = Path.Combine(_folder, "room.mossprotect");

        ProtectionProfileFileService.Export(path, source, global);
        var imported = ProtectionProfileFileService.Import(path);

        // Export must leave the source profile exactly as it was, including its inheriting chains
        // and its channel override.
        Assert.Equal(before, Json(source));
        var expected = SampleProfile();
        Materialize(expected, global);
        Assert.Equal(Json(expected), Json(imported));
        // The channel override is not carried through the file.
        Assert.Null(imported.ChannelOverride);
        Assert.Equal(ProtectionActionType.Kick, imported.JoinFlood.JoinPartFloodActions.Actions.Single().Type);
        // The ChanBot exception uses Exact mode yet still matches chanbot, and the Censor category
        // reaches it through the catch-all entry.
        Assert.NotNull(ProtectionExceptionMatcher.FindMatch(imported, "Censor", "chanbot"));
    }

    /// <summary>
    /// The refused inputs are a foreign format name, an unknown version, a profile with a section
    /// set to null, and text that is not JSON. Each must surface as InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("{\"Format\":\"Other\",\"Version\":1,\"Profile\":{}}")]
    [InlineData("{\"Format\":\"TorreTia Protection Profile\",\"Version\":2,\"Profile\":{}}")]
    [InlineData("{\"Format\":\"TorreTia Protection Profile\",\"Version\":1,\"Profile\":{\"Censor\":null}}")]
    [InlineData("not json")]
    public void Import_RefusesFilesThatAreNotAWholeProfile(string content)
    {
        var path = Path.Combine(_folder, "bad.mossprotect");
        File.WriteAllText(path, content);
        Assert.Throws<InvalidDataException>(() => ProtectionProfileFileService.Import(path));
    }

    [Fact]
    public void Template_GivesTheProfileItNames()
    {
        var source = SampleProfile();
        var before = Json(source);

        var strict = ProtectionProfileTemplateService.Apply("Strict", source);
        var relaxed = ProtectionProfileTemplateService.Apply("Relaxed", source);

        // Apply returns new profiles and leaves the source untouched, and the source's run mode is
        // kept.
        Assert.Equal(before, Json(source));
        Assert.Equal(ProtectionRunMode.Simulation, strict.Mode);
        Assert.Equal((2, 3), (strict.CloneProtection.WarnThreshold, strict.CloneProtection.MaxThreshold));
        Assert.Equal((350, 5, 70), (strict.TextProtection1.TextFloodBytes, strict.TextProtection1.TextScrollLines, strict.TextProtection2.TooManyCapsPercent));
        Assert.True(strict.Takeover.MassDeopEnabled && strict.CtcpAbuseProtection.CountActions);
        Assert.False(relaxed.Takeover.MassDeopEnabled);
        Assert.Equal(4, relaxed.Takeover.MassDeopCount);
        // Custom words survive; pattern protections are on exactly when they have patterns.
        Assert.Equal(new[] { "badword*" }, strict.Censor.GroupOne.Words);
        Assert.True(strict.NicknameProtection.Enabled);
        Assert.False(strict.PhraseProtection.Enabled);
        // Template names are case-sensitive, so strict in lower case is refused.
        Assert.Throws<ArgumentException>(() => ProtectionProfileTemplateService.Apply("strict", source));
    }
}
