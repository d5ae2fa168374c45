/*
 * Builds the text shown for a finished WHOIS. Format walks the fields in a fixed order and adds a
 * labelled line for each field that has a non-blank value. A field is included when its display
 * setting is on, or always in extended mode. The lines are joined with newlines. The real host/IP
 * line comes from FormatRealHostIpLine, which prefers the server's 338 text, then the 378 text
 * with its lead phrase removed, then the visible host. FormatIdle renders idle time compactly.
 */
using System.Net;
using System.Text;
using TorreTia.Core;

namespace TorreTia.App.Services;

/// <summary>
/// Turns a finished WHOIS into the lines shown to the user. The WHOIS display settings choose the
/// fields; an extended WHOIS shows every field the server sent.
/// </summary>
public static class WhoisDisplayFormatter
{
    public static string Format(WhoisInfo info, bool extended)
    {
        var s = AppSettings.Instance;
        var lines = new List<string> { "Nick: " + info.Nick };
        // Blank values are skipped even in extended mode, so a missing field never produces an
        // empty label; kept values are trimmed.
        void Add(bool show, string label, string? value)
        {
            if ((extended || show) && !string.IsNullOrWhiteSpace(value))
                lines.Add(label + ": " + value.Trim());
        }

        // Built when either part is known, with the missing part shown as *; for example, User
        // "joe" with no Host gives joe@*.
        Add(s.WhoisShowHostMask, "Host mask", info.User != null || info.Host != null ? $"{info.User ?? "*"}@{info.Host ?? "*"}" : null);
        Add(s.WhoisShowRealName, "Real name", info.RealName);
        Add(s.WhoisShowServer, "Server", string.IsNullOrWhiteSpace(info.ServerInfo) ? info.Server : $"{info.Server} ({info.ServerInfo})");
        Add(s.WhoisShowChannels, "Channels", info.Channels.Count > 0 ? string.Join(" ", info.Channels) : null);
        Add(s.WhoisShowAccount, "Account", info.Account);
        Add(s.WhoisShowOperatorStatus, "Operator", info.OperatorText);
        Add(s.WhoisShowAway, "Away", info.AwayMessage);
        // One setting controls this line and the next two.
        Add(s.WhoisShowRestriction, "Restriction", info.SquelchText);
        Add(s.WhoisShowRestriction, "Registered nick", info.RegisteredNickText);
        Add(s.WhoisShowRestriction, "Special", info.SpecialText);
        Add(s.WhoisShowConnectedAt, "Signed on", info.SignOnTime is { } signOn
            ? TimeZoneInfo.ConvertTime(signOn, s.EffectiveTimeZone).ToString("g")
            : null);
        Add(s.WhoisShowIdle, "Idle", info.IdleSeconds is { } idle ? FormatIdle(idle) : null);
        // Added only when the server marked the connection secure; a non-secure connection gets no
        // line at all.
        if ((extended || s.WhoisShowSecureConnection) && info.IsSecure)
            lines.Add("Secure connection: yes");
        // Unlike the other fields, this line is added even when nothing is known, and then reads
        // "not provided".
        if (extended || s.WhoisShowRealHostIp)
            lines.Add(FormatRealHostIpLine(info));
        Add(s.WhoisShowModes, "Modes", info.ModesText);
        Add(s.WhoisShowLocation, "Location", info.ApproximateLocation);
        // Extra server lines are added as sent and unlabelled, with blank ones dropped.
        if (extended || s.WhoisShowExtraLines)
            lines.AddRange(info.ExtraLines.Where(l => !string.IsNullOrWhiteSpace(l)));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The real host/IP the server gave operators (338 "is actually", else 378 "is connecting
    /// from"); null when it sent neither.
    /// </summary>
    public static string? GetRealHostIp(WhoisInfo info)
    {
        // When both replies arrived, the 338 text takes precedence over the 378 text.
        if (!string.IsNullOrWhiteSpace(info.ActualHostText))
            return info.ActualHostText.Trim();
        var from = info.ConnectingFromText?.Trim();
        if (string.IsNullOrWhiteSpace(from)) return null;
        foreach (var prefix in new[] { "is connecting from ", "connecting from " })
        {
            // The lead phrase is matched without regard to case, so "Is connecting from user@host"
            // yields "user@host"; text with neither phrase is returned whole.
            if (from.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return from[prefix.Length..].Trim();
        }
        return from;
    }

    /// <summary>One "Real host/IP" line: the server's real host, or the visible host marked unverified.</summary>
    public static string FormatRealHostIpLine(WhoisInfo info)
    {
        var real = GetRealHostIp(info);
        if (!string.IsNullOrWhiteSpace(real)) return "Real host/IP: " + real;
        return string.IsNullOrWhiteSpace(info.Host)
            ? "Real host/IP: not provided"
            : $"Real host/IP: {info.Host} (WHOIS-visible host, unverified)";
    }

    private static string FormatIdle(int seconds)
    {
        // Negative seconds are clamped to zero. Once a higher unit appears, the lower ones are
        // kept, so 3725 gives "1h 2m 5s", 86400 gives "1d 0h 0m 0s" and 45 gives "45s".
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        var text = new StringBuilder();
        if (span.Days > 0) text.Append(span.Days).Append("d ");
        if (span.Days > 0 || span.Hours > 0) text.Append(span.Hours).Append("h ");
        if (span.TotalMinutes >= 1) text.Append(span.Minutes).Append("m ");
        text.Append(span.Seconds).Append('s');
        return text.ToString();
    }

    /// <summary>The first token of a real-host text that is an IP address, if any.</summary>
    internal static string? FirstIpAddress(string? text)
        => (text ?? "").Split([' ', '[', ']', '(', ')', ',', ';', '@'], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(part => IPAddress.TryParse(part, out _));
}
