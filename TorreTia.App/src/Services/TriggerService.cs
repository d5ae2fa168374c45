using TorreTia.Core;
using TorreTia.Scripting;

namespace TorreTia.App.Services;

/// <summary>A trigger that matched a line, with the text and sender it matched.</summary>
public sealed record TriggerMatch(TriggerRule Rule, string Text, string Sender);

/// <summary>
/// Matches a network's notification triggers against an incoming line.
/// </summary>
public static class TriggerService
{
    /// <summary>
    /// The first enabled trigger, in list order, whose text and sender wildcards match and whose
    /// buffer conditions hold; null when none does.
    /// </summary>
    public static TriggerMatch? EvaluateFirst(IEnumerable<TriggerRule>? triggers, string? text, string? sender,
        bool isActiveBuffer, bool isWatchedBuffer)
    {
        if (triggers is null) return null;
        text ??= "";
        sender ??= "";
        foreach (var rule in triggers)
        {
            if (!rule.Enabled) continue;
            if (rule.WatchedBuffersOnly && !isWatchedBuffer) continue;
            if (rule.InactiveBuffersOnly && isActiveBuffer) continue;
            if (!ScriptEngine.WildcardMatches(rule.TextPattern ?? "", text)) continue;
            if (!ScriptEngine.WildcardMatches(rule.SenderPattern ?? "", sender)) continue;
            return new TriggerMatch(rule, text, sender);
        }
        return null;
    }
}
