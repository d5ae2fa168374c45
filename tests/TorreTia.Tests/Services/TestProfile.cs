using TorreTia.App.Services;

namespace TorreTia.Tests.Services;

/// <summary>Points the App's profile folder at a fresh temporary folder before a store test runs.</summary>
internal static class TestProfile
{
    private static readonly Lazy<string> _root = new(() =>
    {
        var root = Path.Combine(Path.GetTempPath(), "TorreTia.Tests-" + Guid.NewGuid().ToString("N"));
        AppProfilePaths.ConfigureForTests(root);
        return root;
    });

    /// <summary>Call first in every test class that touches a store writing under the profile. The
    /// profile can be configured once per process, so every test shares this root.</summary>
    public static string Ensure() => _root.Value;

    /// <summary>A new instance of a singleton store, so it reads back what the shared one wrote.</summary>
    public static T Reload<T>() => (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;
}
