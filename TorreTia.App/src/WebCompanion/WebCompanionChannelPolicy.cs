/*
 * Accepts 2–80-character names starting with '#' whose remainder has no whitespace, control
 * characters, commas or colons.
 */
namespace TorreTia.App.WebCompanion;

internal static class WebCompanionChannelPolicy
{
    public static bool IsSafeChannel(string channel)
        => channel is { Length: >= 2 and <= 80 } &&
           channel[0] == '#' &&
           channel.Skip(1).All(c => !char.IsWhiteSpace(c) && !char.IsControl(c) && c != ',' && c != ':' && c != '\u007f');
}
