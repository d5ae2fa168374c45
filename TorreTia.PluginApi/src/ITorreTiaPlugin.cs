/*
 * Contract each plugin class implements: identity properties plus lifecycle hooks.
 */
namespace TorreTia.PluginApi;

public interface ITorreTiaPlugin
{
    string Name { get; }
    string Description { get; }
    string Version { get; }
    string Author { get; }

    void Initialize(IPluginHost host);
    void Shutdown();
}
