using System.Collections.Concurrent;

namespace TorreTia.Core;

/// <summary>
/// IRCv3 Strict Transport Security policies learned from the "sts" capability, kept per host for
/// this process. A stored, unexpired policy upgrades a later plaintext connect to TLS on its port.
/// </summary>
public static class StsPolicyStore
{
    /// <summary>The TLS port to use for a host, valid until ExpiresAtUtc.</summary>
    public sealed record StsPolicy(int Port, DateTimeOffset ExpiresAtUtc);

    private static readonly ConcurrentDictionary<string, StsPolicy> _policies = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The unexpired policy for the host, or null.</summary>
    public static StsPolicy? Get(string host)
    {
        if (!_policies.TryGetValue(host, out var policy)) return null;
        if (policy.ExpiresAtUtc > DateTimeOffset.UtcNow) return policy;
        _policies.TryRemove(host, out _);
        return null;
    }

    /// <summary>
    /// Parses a value like "port=6697,duration=86400". A plaintext advertisement must name a
    /// valid port; a missing duration counts as zero.
    /// </summary>
    public static bool TryParse(string stsValue, out int port, out TimeSpan duration)
    {
        port = 0;
        duration = TimeSpan.Zero;
        var hasPort = false;
        foreach (var part in stsValue.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = part.IndexOf('=');
            var key = eq < 0 ? part : part[..eq];
            var value = eq < 0 ? "" : part[(eq + 1)..];
            if (key.Equals("port", StringComparison.OrdinalIgnoreCase))
                hasPort = int.TryParse(value, out port) && port is > 0 and <= 65535;
            else if (key.Equals("duration", StringComparison.OrdinalIgnoreCase)
                && long.TryParse(value, out var seconds) && seconds >= 0)
                duration = TimeSpan.FromSeconds(Math.Min(seconds, (long)TimeSpan.MaxValue.TotalSeconds / 2));
        }
        return hasPort;
    }

    /// <summary>Stores the policy for the duration; a zero duration removes the host's policy.</summary>
    public static void Set(string host, int port, TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
        {
            _policies.TryRemove(host, out _);
            return;
        }
        _policies[host] = new StsPolicy(port, DateTimeOffset.UtcNow.Add(duration));
    }
}
