/*
 * Immutable record holding a loaded plugin's display details and its file name.
 */
using System.Collections.Concurrent;
using System.Runtime.Loader;
using TorreTia.PluginApi;

namespace TorreTia.App.Services;

public sealed record LoadedPluginInfo(string Name, string Description, string Author, string Version, string FileName);
