namespace TorreTia.App.Services;

/// <summary>
/// What a script hook run outside the normal event path (<c>ScriptManager.RunIrcHook</c>)
/// hands back: whether a handler took the event, the command lines it asked the caller to run, and
/// the text it echoed with its level ("error" when a handler failed).
/// </summary>
public sealed record PluginEventResult(bool Handled, IReadOnlyList<string> Commands, string? OutputMessage, string? OutputLevel)
{
    /// <summary>The result when scripting is off or no script took the event.</summary>
    public static PluginEventResult None { get; } = new(false, Array.Empty<string>(), null, null);
}
