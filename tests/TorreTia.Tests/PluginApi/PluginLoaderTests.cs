/*
 * Copies assemblies into a temporary folder and loads it with PluginLoader.LoadFromFolder. The
 * test assembly holds SamplePlugin and loads. A copy of the loader's own assembly is reported as a
 * failure with its path and reason. A missing folder gives empty lists rather than an error.
 */
using TorreTia.PluginApi;

namespace TorreTia.Tests.PluginApi;

/// <summary>
/// A plug-in that the loader finds when this test assembly is copied into a plug-in folder.
/// </summary>
public sealed class SamplePlugin : ITorreTiaPlugin
{
    public string Name => "Sample";
    public string Description => "Test plug-in";
    public string Version => "1.0";
    public string Author => "Tests";
    public void Initialize(IPluginHost host) { }
    public void Shutdown() { }
}

public class PluginLoaderTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own folder. Dispose ignores IO and access errors, so cleanup never
    /// fails a test.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("torretia-plugins-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    [Fact]
    public void LoadFromFolder_LoadsPluginsAndReportsFilesWithout()
    {
        File.Copy(typeof(SamplePlugin).Assembly.Location, Path.Combine(_folder, "Sample.dll"));
        File.Copy(typeof(PluginLoader).Assembly.Location, Path.Combine(_folder, "NoPlugin.dll"));

        var result = PluginLoader.LoadFromFolder(_folder);

        var loaded = Assert.Single(result.Loaded);
        var plugin = Assert.Single(loaded.Plugins);
        Assert.Equal("Sample", plugin.Name);
        // The load context is named from the file name without its extension, here Sample.
        Assert.Equal("TorreTiaPlugin_Sample", loaded.LoadContext.Name);
        var failure = Assert.Single(result.Failed);
        Assert.EndsWith("NoPlugin.dll", failure.FilePath);
        Assert.Contains("No public class implementing ITorreTiaPlugin", failure.Reason);
    }

    [Fact]
    public void LoadFromFolder_MissingFolderGivesEmptyResult()
    {
        var result = PluginLoader.LoadFromFolder(Path.Combine(_folder, "missing"));
        Assert.Empty(result.Loaded);
        Assert.Empty(result.Failed);
    }
}
