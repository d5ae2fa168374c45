/*
 * Decides the root, log and download folders for the process, by default under the per-user
 * AppData, Documents and Downloads locations. Configuration is one-shot. In Configure, the
 * "--test-profile" argument (matched case-insensitively) moves all three folders under a
 * TorreTia-Test folder in Documents; without it, the defaults stay and TORRETIA_PROFILE_ROOT is
 * cleared. ConfigureForTests applies a caller-chosen isolated root instead, and throws if an
 * earlier configuration left a different state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorreTia.App.Services;

public static class AppProfilePaths
{
    private static bool _configured;

    public static bool IsTestProfile { get; private set; }
    public static string ProfileLabel => IsTestProfile ? "TEST PROFILE" : "Normal";

    public static string RootPath { get; private set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TorreTia");

    public static string LogsPath { get; private set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "TorreTia",
        "Logs");

    public static string DownloadsPath { get; private set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Downloads",
        "TorreTia");

    public static void Configure(IEnumerable<string> args)
    {
        // The first call wins. Later calls are ignored even when their arguments differ.
        if (_configured) return;
        _configured = true;

        IsTestProfile = args != null && args.Any(a => string.Equals(a, "--test-profile", StringComparison.OrdinalIgnoreCase));
        if (!IsTestProfile)
        {
            // Clears any TORRETIA_PROFILE_ROOT inherited from the launching environment, so the
            // normal profile never carries an isolated root.
            Environment.SetEnvironmentVariable("TORRETIA_PROFILE_ROOT", null);
            return;
        }

        var testRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "TorreTia-Test");
        ApplyIsolatedProfile(testRoot);
    }

    internal static void ConfigureForTests(string rootPath)
    {
        if (_configured)
        {
            // Calling again with the same root (compared case-insensitively) after a test
            // configuration is allowed and does nothing. A normal profile or a different root
            // throws.
            if (!IsTestProfile || !string.Equals(RootPath, rootPath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("TorreTia profile paths were configured before the test profile bootstrap.");
            return;
        }

        _configured = true;
        ApplyIsolatedProfile(rootPath);
    }

    private static void ApplyIsolatedProfile(string rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
            throw new ArgumentException("An isolated profile root is required.", nameof(rootPath));

        IsTestProfile = true;
        // GetFullPath resolves a relative root against the current directory. For a root of
        // "prof", the logs go in "<full>/prof/Logs" and downloads in "<full>/prof/Downloads".
        RootPath = Path.GetFullPath(rootPath);
        LogsPath = Path.Combine(RootPath, "Logs");
        DownloadsPath = Path.Combine(RootPath, "Downloads");
        Directory.CreateDirectory(RootPath);
        Directory.CreateDirectory(LogsPath);
        Directory.CreateDirectory(DownloadsPath);
        // Publishes the absolute root in this process's environment, the counterpart of the
        // clearing done for the normal profile.
        Environment.SetEnvironmentVariable("TORRETIA_PROFILE_ROOT", RootPath);
    }
}
