/*
 * Accepts a nick only if it has 1 to 30 characters and starts with an ASCII letter or one of the
 * listed symbols. Every character must be an ASCII letter, digit, hyphen or one of those symbols.
 */
namespace TorreTia.App.WebCompanion;

internal static class WebCompanionQueryPolicy
{
    internal static bool IsSafeNick(string nick)
    {
        if (string.IsNullOrEmpty(nick) || nick.Length > 30) return false;
        var first = nick[0];
        if (!(IsLetter(first) || "[]\\`_^{|}".IndexOf(first) >= 0)) return false;
        foreach (var c in nick)
        {
            if (!(IsLetter(c) || char.IsAsciiDigit(c) || c == '-' || "[]\\`_^{|}".IndexOf(c) >= 0)) return false;
        }
        return true;
    }

    private static bool IsLetter(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
}
