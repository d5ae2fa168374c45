/*
 * Installs a browser extension that ships as embedded resources and helps the user load it.
 * InstallOrRefreshFiles copies the four names in Files into a folder under the profile root, and
 * IsInstalled checks that all four exist there. The two Open methods show that folder in Explorer
 * or open the browser's extensions page.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace TorreTia.App.Services;

public static class BrowserCompanionSetup
{
    private static readonly string[] Files =
    [
        "manifest.json",
        "background.js",
        "content.js",
        "README.txt"
    ];

    public static string InstallFolder
        => Path.Combine(AppProfilePaths.RootPath, "BrowserCompanion");

    /// <summary>
    /// This checks only that the files exist, not their content, so a partly finished copy reports
    /// false.
    /// </summary>
    public static bool IsInstalled
        => Files.All(name => File.Exists(Path.Combine(InstallFolder, name)));

    public static void InstallOrRefreshFiles()
    {
        Directory.CreateDirectory(InstallFolder);

        var assembly = typeof(BrowserCompanionSetup).Assembly;

        foreach (var fileName in Files)
        {
            // A missing resource throws, which leaves any files copied earlier in place.
            var resourceName = "TorreTia.App.Resources.BrowserCompanion." + fileName;

            using var source = assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException(
                    "Embedded Browser Companion file is missing: " + fileName);

            // File.Create truncates, so each run overwrites the earlier copies.
            using var destination = File.Create(Path.Combine(InstallFolder, fileName));
            source.CopyTo(destination);
        }
    }

    public static void OpenInstallFolder()
    {
        Directory.CreateDirectory(InstallFolder);

        Process.Start(new ProcessStartInfo(
            "explorer.exe",
            "\"" + InstallFolder + "\"")
        {
            UseShellExecute = true
        });
    }

    public static bool OpenBraveExtensions()
    {
        // Tries the per-user install location first, then both Program Files folders, and takes
        // the first that exists.
        var bravePath = new[]
        {
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BraveSoftware", "Brave-Browser", "Application", "brave.exe"),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "BraveSoftware", "Brave-Browser", "Application", "brave.exe"),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "BraveSoftware", "Brave-Browser", "Application", "brave.exe")
        }.FirstOrDefault(File.Exists);

        // Returns false without starting anything when no executable is found.
        if (bravePath == null)
            return false;

        // ArgumentList passes the flag and the page address as separate arguments, so no manual
        // quoting is needed.
        Process.Start(new ProcessStartInfo
        {
            FileName = bravePath,
            UseShellExecute = false,
            ArgumentList = { "--new-tab", "brave://extensions/" }
        });

        return true;
    }
}
