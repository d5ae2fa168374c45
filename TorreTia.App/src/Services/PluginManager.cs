/*
 * Discovers plugin assemblies in the profile's plugins folder, initializes every plugin they
 * expose against a shared host built from the main view model, and records which plugins loaded,
 * which failed and how long each step took. LoadAll runs a folder scan through PluginLoader, then
 * initializes the plugins one at a time, collecting results in local lists and publishing them
 * through the read-only properties when it finishes. Plugins whose Initialize returned normally
 * are kept so that ShutdownAll can stop them later. ShutdownAll then disposes the host, and it
 * runs only once.
 */
using TorreTia.App.ViewModels;
using TorreTia.PluginApi;
using System.IO;
using System.Diagnostics;

namespace TorreTia.App.Services;

public sealed record LoadedPluginInfo(string Name, string? Description, string? Author, string? Version, string FileName);
public sealed record PluginLoadFailureInfo(string FileName, string Reason);
public sealed record PluginStartupTiming(string Name, string FileName, double Milliseconds, bool Succeeded);

/// <summary>
/// Owns the plugin host and the set of active plugins, so it is the one place that decides which
/// plugins get Shutdown.
/// </summary>
public sealed class PluginManager
{
    public static string PluginsFolder => Path.Combine(AppProfilePaths.RootPath, "plugins");

    private readonly AppPluginHost _host;
    /// <summary>
    /// Holds only plugins whose Initialize returned without throwing; these are the only ones
    /// ShutdownAll calls Shutdown on.
    /// </summary>
    private readonly List<ITorreTiaPlugin> _activePlugins = new();
    /// <summary>
    /// Set on the first ShutdownAll call so later calls return at once and the host is not disposed
    /// twice.
    /// </summary>
    private bool _shutdown;

    public IReadOnlyList<LoadedPluginInfo> LoadedPlugins { get; private set; } = Array.Empty<LoadedPluginInfo>();
    public IReadOnlyList<PluginLoadFailureInfo> FailedPlugins { get; private set; } = Array.Empty<PluginLoadFailureInfo>();
    public IReadOnlyList<PluginStartupTiming> StartupTimings { get; private set; } = Array.Empty<PluginStartupTiming>();
    public TimeSpan LastScanDuration { get; private set; }
    public TimeSpan LastInitializationDuration { get; private set; }

    public PluginManager(MainViewModel mainViewModel)
    {
        _host = new AppPluginHost(mainViewModel);
    }

    /// <summary>
    /// The scan and the initialization are timed separately, and results are built in local lists
    /// so the public properties change only when a pass ends.
    /// </summary>
    public void LoadAll()
    {
        var loaded = new List<LoadedPluginInfo>();
        var failed = new List<PluginLoadFailureInfo>();
        var timings = new List<PluginStartupTiming>();
        // Timings are reset first so that an early return after a failed scan reports zero
        // initialization time and no per-plugin timings.
        LastScanDuration = TimeSpan.Zero;
        LastInitializationDuration = TimeSpan.Zero;
        StartupTimings = Array.Empty<PluginStartupTiming>();

        PluginLoader.LoadResult result;
        var scanStopwatch = Stopwatch.StartNew();
        try
        {
            // The folder is created before scanning, so a missing folder gives an empty scan
            // rather than an error.
            Directory.CreateDirectory(PluginsFolder);
            result = PluginLoader.LoadFromFolder(PluginsFolder);
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Plugin folder scan", ex);
            // A scan failure becomes a single failure entry under a generic file name, and no
            // plugin is initialized on this path.
            failed.Add(new PluginLoadFailureInfo("plugins folder", "TorreTia could not scan the plugins folder: " + ex.GetBaseException().Message));
            LoadedPlugins = Array.Empty<LoadedPluginInfo>();
            FailedPlugins = failed;
            LastScanDuration = scanStopwatch.Elapsed;
            StartupTimingService.Mark($"Plugin DLL scan failed ({LastScanDuration.TotalMilliseconds:F0} ms)");
            return;
        }

        LastScanDuration = scanStopwatch.Elapsed;
        StartupTimingService.Mark($"Plugin DLL scan finished ({result.Loaded.Count} DLLs, {LastScanDuration.TotalMilliseconds:F0} ms)");

        var initializationStopwatch = Stopwatch.StartNew();
        // Files the loader rejected are reported by file name only, ahead of any initialization
        // failures added below.
        failed.AddRange(result.Failed.Select(f => new PluginLoadFailureInfo(Path.GetFileName(f.FilePath), f.Reason)));
        foreach (var item in failed)
        {
            ErrorLogService.WriteMessage("Plugin load: " + item.FileName, item.Reason);
        }

        foreach (var loadedFile in result.Loaded)
        {
            foreach (var plugin in loadedFile.Plugins)
            {
                var pluginStopwatch = Stopwatch.StartNew();
                // The placeholder stays as the name when reading plugin.Name itself throws, so the
                // log and timing entries still have a label.
                var pluginName = "(unknown plugin)";
                try
                {
                    pluginName = plugin.Name;
                    plugin.Initialize(_host);
                    // The plugin is added only after Initialize returns; one that throws is logged
                    // and listed as failed but never shut down later.
                    _activePlugins.Add(plugin);
                    loaded.Add(new LoadedPluginInfo(plugin.Name, plugin.Description, plugin.Author, plugin.Version, Path.GetFileName(loadedFile.FilePath)));
                }
                catch (Exception ex)
                {
                    ErrorLogService.Write("Plugin initialize: " + Path.GetFileName(loadedFile.FilePath) + " / " + pluginName, ex);
                    failed.Add(new PluginLoadFailureInfo(Path.GetFileName(loadedFile.FilePath), "Loaded, but failed to initialize: " + ex.GetBaseException().Message));
                }
                finally
                {
                    var elapsed = pluginStopwatch.Elapsed.TotalMilliseconds;
                    // Success is found by looking up the entry the try block added for this file
                    // and name; when Initialize threw there is none, so the timing is marked
                    // failed.
                    var succeeded = loaded.Any(p => p.FileName == Path.GetFileName(loadedFile.FilePath) && p.Name == pluginName);
                    timings.Add(new PluginStartupTiming(pluginName, Path.GetFileName(loadedFile.FilePath), elapsed, succeeded));
                    // Any plugin taking 500 ms or more is also marked on the startup timeline, for
                    // example one that took 742 ms to initialize.
                    if (elapsed >= 500)
                    {
                        StartupTimingService.Mark($"Slow plugin startup: {Path.GetFileName(loadedFile.FilePath)} ({elapsed:F0} ms)");
                    }
                }
            }
        }

        // This duration also covers logging the loader's failures, since that stopwatch starts
        // before that loop.
        LastInitializationDuration = initializationStopwatch.Elapsed;
        StartupTimings = timings;
        StartupTimingService.Mark($"Plugin initialization finished ({loaded.Count} plugins, {LastInitializationDuration.TotalMilliseconds:F0} ms)");

        LoadedPlugins = loaded;
        FailedPlugins = failed;
    }

    /// <summary>
    /// Each plugin's Shutdown runs in its own try block, so one throwing plugin does not stop the
    /// rest from being shut down.
    /// </summary>
    public void ShutdownAll()
    {
        if (_shutdown) return;
        _shutdown = true;

        foreach (var plugin in _activePlugins)
        {
            try
            {
                plugin.Shutdown();
            }
            catch (Exception ex)
            {
                ErrorLogService.Write("Plugin shutdown: " + plugin.Name, ex);
            }
        }

        _activePlugins.Clear();
        // The host is disposed only after every active plugin has had its Shutdown call.
        _host.Dispose();
    }
}
