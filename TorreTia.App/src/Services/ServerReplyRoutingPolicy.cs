/*
 * Holds small rules for routing server replies: trimming and lowercasing a family name, treating
 * numerics from 400 to 599 as errors, formatting an unhandled numeric as a display line, and
 * recognizing the lines of a WHOWAS display and its closing line.
 */
using TorreTia.Core;

namespace TorreTia.App.Services;

public static class ServerReplyRoutingPolicy
{
    public static string NormalizeFamily(string? family)
        => (family ?? string.Empty).Trim().ToLowerInvariant();

    public static bool IsUnhandledErrorNumeric(int numeric)
        => numeric >= 400 && numeric <= 599;

    public static string FormatUnhandledNumeric(NumericEventArgs e)
    {
        var message = e.Message;
        // The first parameter is skipped because it is the target of the reply. The rest, the
        // trailing text last among them, are joined with spaces.
        var paramsText = string.Join(' ', message.Parameters.Skip(message.Parameters.Count > 0 ? 1 : 0));

        // The numeric is padded to three digits; for example, 401 with parameters me, bob and "No
        // such nick" gives "IRC numeric 401: bob No such nick", and a reply with only its target
        // gives "IRC numeric 401".
        return string.IsNullOrWhiteSpace(paramsText)
            ? $"IRC numeric {e.Numeric:000}"
            : $"IRC numeric {e.Numeric:000}: {paramsText}";
    }

    public static bool IsWhowasDisplayLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return false;
        var trimmed = line.Trim();
        // The trimmed line is compared ignoring case against fixed prefixes, covering the header,
        // each field label, the no-such-user notice and the closing line.
        return trimmed.StartsWith("*** WHOWAS ", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("Nick:", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("Ident:", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("Recorded/displayed host:", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("Real name:", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("Server:", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("Recorded/logoff time:", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("Account:", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("Country:", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("Real host:", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("IP address:", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("ASN:", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("*** There was no such user:", StringComparison.OrdinalIgnoreCase) ||
               trimmed.StartsWith("*** End of WHOWAS for ", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsWhowasTerminalLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return false;
        // Only the closing line counts as terminal; the no-such-user line does not.
        return line.Trim().StartsWith("*** End of WHOWAS for ", StringComparison.OrdinalIgnoreCase);
    }
}
