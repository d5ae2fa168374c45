/*
 * Loads each .dll in a folder into its own collectible AssemblyLoadContext, finds the public
 * concrete classes that implement ITorreTiaPlugin, and creates one instance of each. Each file
 * ends up either in Loaded, with its context and instances, or in Failed with a reason. A failing
 * file has its context unloaded. Nothing here calls Initialize; the caller does that with the
 * returned instances.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace TorreTia.PluginApi;

public static class PluginLoader
{
    public sealed record LoadedPlugin(string FilePath, AssemblyLoadContext LoadContext, IReadOnlyList<ITorreTiaPlugin> Plugins);
    
    public sealed record PluginLoadFailure(string FilePath, string Reason);

    public sealed record LoadResult(IReadOnlyList<LoadedPlugin> Loaded, IReadOnlyList<PluginLoadFailure> Failed);

    public static LoadResult LoadFromFolder(string folderPath)
    {
        var loaded = new List<LoadedPlugin>();
        var failed = new List<PluginLoadFailure>();
        // A missing folder is not an error: both lists come back empty.
        if (!Directory.Exists(folderPath)) return new LoadResult(loaded, failed);

        foreach (var dllPath in Directory.GetFiles(folderPath, "*.dll"))
        {
            // One collectible context per file lets each file be unloaded on its own. For example,
            // "Foo.dll" gets the context "TorreTiaPlugin_Foo".
            var pluginLoadContext = new AssemblyLoadContext("TorreTiaPlugin_" + Path.GetFileNameWithoutExtension(dllPath), isCollectible: true);
            try
            {
                // FileShare.Read | FileShare.Delete lets others read or delete the file while this
                // stream has it open.
                using var fs = new FileStream(dllPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                var assembly = pluginLoadContext.LoadFromStream(fs);
                var pluginTypes = FindPluginTypes(assembly);
                if (pluginTypes.Count == 0)
                {
                    failed.Add(new PluginLoadFailure(dllPath, "No public class implementing ITorreTiaPlugin was found in this file."));
                    pluginLoadContext.Unload();
                    continue;
                }
                var instances = new List<ITorreTiaPlugin>();
                foreach (var type in pluginTypes)
                {
                    // A constructor that throws is unwrapped and rethrown, so the whole file fails
                    // with the constructor's own message rather than the reflection wrapper's.
                    try { if (Activator.CreateInstance(type) is ITorreTiaPlugin plugin) instances.Add(plugin); }
                    catch (TargetInvocationException tie) when (tie.InnerException is not null) { throw tie.InnerException; }
                }
                if (instances.Count == 0)
                {
                    failed.Add(new PluginLoadFailure(dllPath, "Found a matching type, but it couldn't be instantiated (needs a public parameterless constructor)."));
                    pluginLoadContext.Unload();
                    continue;
                }
                loaded.Add(new LoadedPlugin(dllPath, pluginLoadContext, instances));
            }
            catch (Exception ex)
            {
                failed.Add(new PluginLoadFailure(dllPath, ex.Message));
                // Unload errors are swallowed so one bad file can't stop the rest of the folder
                // loading.
                try { pluginLoadContext.Unload(); } catch { }
            }
        }
        return new LoadResult(loaded, failed);
    }

    // GetTypes() can throw ReflectionTypeLoadException partway through - in
    // that case still try to use everything that *did* load successfully.
    private static List<Type> FindPluginTypes(Assembly assembly)
    {
        IEnumerable<Type?> types;
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types; }
        // Null entries left by a partial load are dropped first, so the ! only silences the
        // nullable warning.
        return types
            .Where(t => t is not null && t.IsClass && !t.IsAbstract && t.IsPublic && typeof(ITorreTiaPlugin).IsAssignableFrom(t))
            .ToList()!;
    }
}
