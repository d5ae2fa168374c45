namespace TorreTia.App.Services;

/// <summary>
/// Masks the secret part of an outgoing message to an IRC service before it is shown or logged,
/// e.g. "IDENTIFY hunter2" to NickServ is echoed as "IDENTIFY ********".
/// </summary>
public static class SensitiveContentMasker
{
    private const string Mask = "********";

    private static readonly HashSet<string> ServiceTargets = new(StringComparer.OrdinalIgnoreCase)
    {
        "NickServ", "NS", "ChanServ", "CS", "OperServ", "OS", "HostServ", "HS", "MemoServ", "MS",
        "AuthServ", "Q", "Q@CServe.quakenet.org", "X", "X@channels.undernet.org", "*status"
    };

    /// <summary>
    /// Commands whose arguments carry a password; the two-word ones keep their second word.
    /// </summary>
    private static readonly string[] SensitiveCommands =
    {
        "SET PASSWORD", "SET PASS", "IDENTIFY", "ID", "REGISTER", "GHOST", "RECOVER", "RELEASE",
        "LOGIN", "AUTH", "GROUP", "CONFIRM", "REGAIN"
    };

    public static string MaskIfSensitive(string target, string text)
    {
        if (string.IsNullOrEmpty(text) || !ServiceTargets.Contains(target?.Trim() ?? ""))
            return text;
        var trimmed = text.TrimStart();
        foreach (var command in SensitiveCommands)
        {
            if (!trimmed.StartsWith(command, StringComparison.OrdinalIgnoreCase))
                continue;
            // The command must be a whole word; "IDLE" is not "ID".
            if (trimmed.Length > command.Length && !char.IsWhiteSpace(trimmed[command.Length]))
                continue;
            return trimmed.Length > command.Length
                ? trimmed[..command.Length] + " " + Mask
                : text;
        }
        return text;
    }
}
