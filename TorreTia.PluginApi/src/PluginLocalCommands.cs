/*
 * Maps command names, case-insensitively, to plugin handlers, and runs the handler a name maps to.
 */
namespace TorreTia.PluginApi;

// Process-wide registry of plugin-provided commands, shared by every load context.
public static class PluginLocalCommands
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Func<string, IReadOnlyList<string>>> Commands = new(StringComparer.OrdinalIgnoreCase);

    public static void Register(string name, Func<string, IReadOnlyList<string>> handler)
    {
        // Registering an existing name replaces its handler.
        lock (Gate) Commands[name] = handler;
    }

    public static void Unregister(string name, Func<string, IReadOnlyList<string>> handler)
    {
        // Removes the entry only if it still holds this exact handler, so a later replacement
        // isn't dropped.
        lock (Gate)
            if (Commands.TryGetValue(name, out var current) && current == handler)
                Commands.Remove(name);
    }

    // False when nothing is registered under that name.
    public static bool TryExecute(string name, string args, out IReadOnlyList<string> lines)
    {
        Func<string, IReadOnlyList<string>>? handler;
        lock (Gate) Commands.TryGetValue(name, out handler);
        if (handler is null)
        {
            lines = Array.Empty<string>();
            return false;
        }

        // The handler runs outside the lock, and a throw becomes a single error line.
        try { lines = handler(args); }
        catch (Exception ex) { lines = [$"Plugin command failed: {ex.GetBaseException().Message}"]; }
        return true;
    }
}
