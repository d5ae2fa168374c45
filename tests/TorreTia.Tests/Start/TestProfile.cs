using TorreTia.App.Services;

namespace TorreTia.Tests.Start;

/// <summary>Points the App's profile folder at one temporary root for the whole test run.</summary>
internal static class TestProfile
{
    private static readonly Lazy<string> Root = new(() =>
    {
        var root = Path.Combine(Path.GetTempPath(), "TorreTia.Tests-" + Environment.ProcessId);
        AppProfilePaths.ConfigureForTests(root);
        return AppProfilePaths.RootPath;
    });

    public static string Ensure() => Root.Value;
}
