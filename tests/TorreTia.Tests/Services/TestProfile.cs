using TorreTia.App.Services;

namespace TorreTia.Tests.Services;

/// <summary>Points the App's profile folder at a fresh temporary folder before a store test runs.</summary>
internal static class TestProfile
{
    // The profile can be configured once per process, so this shares the Start tests' root.
    private static readonly Lazy<string> _root = new(Start.TestProfile.Ensure);

    /// <summary>Call first in every test class that touches a store writing under the profile.</summary>
    public static string Ensure() => _root.Value;

    /// <summary>A new instance of a singleton store, so it reads back what the shared one wrote.</summary>
    public static T Reload<T>() => (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;
}
