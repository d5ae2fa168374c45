/*
 * Expands a custom popup entry into one slash command for the current context, or returns null
 * when it cannot be built. The message destinations, Automatic, Channel and Nickname, require a
 * msg-style command and rewrite it as "/msg target text". Custom fills placeholders into a
 * free-form command. Every inserted value goes through Safe first. The final result is limited to
 * 500 characters on a single line.
 */
using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

public static class CustomPopupCommands
{
    /// <summary>
    /// Removes CR, LF and NUL so that an inserted nick, channel or network name cannot start an
    /// extra protocol line.
    /// </summary>
    private static string Safe(string? value)
        => (value ?? "").Replace("\r", "").Replace("\n", "").Replace("\0", "").Trim();

    public static string? Resolve(CustomPopupDefinition entry, string location, string? nick, string? channel, string network, string me)
    {
        var safeNick = Safe(nick);
        var safeChannel = Safe(channel);
        var command = entry.Command.Trim();
        var destination = entry.Destination ?? "Custom";
        if (destination is "Automatic" or "Channel" or "Nickname")
        {
            // Automatic picks the nick for the "pm", "pmnick" and "nick" locations and the channel
            // for "channel". Any other location yields an empty target, so the method returns
            // null.
            var target = destination switch
            {
                "Channel" => safeChannel,
                "Nickname" => safeNick,
                _ => location is "pm" or "pmnick" ? safeNick : location == "channel" ? safeChannel : location == "nick" ? safeNick : ""
            };
            if (string.IsNullOrWhiteSpace(target)) return null;
            // The stored command must begin with "msg" or "/msg". That prefix is stripped because
            // the target is supplied here.
            if (command.StartsWith("/msg ", StringComparison.OrdinalIgnoreCase))
                command = command[5..].TrimStart();
            else if (command.StartsWith("msg ", StringComparison.OrdinalIgnoreCase))
                command = command[4..].TrimStart();
            else return null;
            if (command.Length == 0) return null;
            var colon = safeNick.Length > 0 ? safeNick + ":" : "";
            // Explicit highlighting is still available, but a nickname token can also be the
            // natural beginning of a public channel message ("[nick] good morning").
            command = command.Replace("[nick]:", colon, StringComparison.OrdinalIgnoreCase)
                             .Replace("[nick]", colon, StringComparison.OrdinalIgnoreCase);
            command = command.Replace("{nick}", safeNick, StringComparison.OrdinalIgnoreCase)
                             .Replace("{channel}", safeChannel, StringComparison.OrdinalIgnoreCase)
                             .Replace("{network}", Safe(network), StringComparison.OrdinalIgnoreCase)
                             .Replace("{me}", Safe(me), StringComparison.OrdinalIgnoreCase);
            // Example: "/msg [nick] good morning" in channel #c with nick bob becomes "/msg #c
            // bob: good morning". With no nick, the token simply disappears.
            command = "/msg " + target + " " + command.TrimStart();
        }
        else if (destination == "Custom")
        {
            // A placeholder that needs a missing nick or channel makes the whole entry
            // unavailable, rather than sending text with a gap.
            if ((command.Contains("{nick}", StringComparison.OrdinalIgnoreCase) && safeNick.Length == 0)
                || (command.Contains("{channel}", StringComparison.OrdinalIgnoreCase) && safeChannel.Length == 0)
                || (command.Contains("[nick]", StringComparison.OrdinalIgnoreCase) && safeNick.Length == 0))
                return null;
            // In this branch [nick] becomes the bare nick, with no colon.
            command = command.Replace("{nick}", safeNick, StringComparison.OrdinalIgnoreCase)
                             .Replace("[nick]", safeNick, StringComparison.OrdinalIgnoreCase)
                             .Replace("{channel}", safeChannel, StringComparison.OrdinalIgnoreCase)
                             .Replace("{network}", Safe(network), StringComparison.OrdinalIgnoreCase)
                             .Replace("{me}", Safe(me), StringComparison.OrdinalIgnoreCase);
            if (!command.StartsWith("/", StringComparison.Ordinal)) command = "/" + command;
        }
        else return null;
        // This check runs on the expanded text, because substitutions can push a command past
        // Save's 450-character limit.
        if (command.Length == 0 || command.Length > 500 || command.IndexOfAny(['\r', '\n', '\0']) >= 0)
            return null;
        return command;
    }
}
