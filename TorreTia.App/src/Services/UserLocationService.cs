/*
 * Finds an approximate place for a WHOIS target and stores it on the WhoisInfo. EnrichAsync gets
 * one address from ResolveAddressAsync, which tries the real host text before the visible host and
 * resolves a dotted name through DNS. It stops there for private, loopback and link-local
 * addresses. Otherwise it asks the primary provider through QueryAsync with ReadPrimary, and asks
 * the secondary provider with ReadSecondary only when that gives null. Both readers build the same
 * "city, region, country" text through Text and Join, and a provider failure becomes null instead
 * of an exception.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using TorreTia.Core;

namespace TorreTia.App.Services;

/// <summary>
/// Looks up an approximate location for a WHOIS target and writes it into the WhoisInfo. It
/// prefers the operator-visible real IP/host, then the visible host; a host name is resolved
/// first. The primary geolocation provider is asked first, the second one when it has no result.
/// </summary>
public static class UserLocationService
{
    /// <summary>
    /// The {0} slot takes the address's string form; status, country, regionName and city are the
    /// only reply fields ReadPrimary reads.
    /// </summary>
    private const string PrimaryProviderUrl = "http://ip-api.com/json/{0}?fields=status,country,regionName,city";
    private const string SecondaryProviderUrl = "https://ipwho.is/{0}";
    /// <summary>
    /// One client is shared by every lookup; when the eight-second timeout expires, the request
    /// throws TaskCanceledException, which QueryAsync turns into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    public static async Task EnrichAsync(WhoisInfo info, CancellationToken cancellationToken = default)
    {
        var realHost = WhoisDisplayFormatter.GetRealHostIp(info);
        // source is "real IP/host" or "visible host", after whichever candidate produced the
        // address; the confidence below depends on which one it was.
        var (address, source) = await ResolveAddressAsync(realHost, info.Host, cancellationToken).ConfigureAwait(false);
        // A null address means neither candidate held an IP or a dotted name that resolved; in
        // that case, and for non-public addresses, the info is left unchanged.
        if (address is null || IsPrivate(address)) return;

        // Because of the ??, the secondary request is made only when the primary gives null,
        // whether from an error, a non-success status or no usable place fields.
        var location = await QueryAsync(string.Format(PrimaryProviderUrl, address), ReadPrimary, cancellationToken).ConfigureAwait(false)
                       ?? await QueryAsync(string.Format(SecondaryProviderUrl, address), ReadSecondary, cancellationToken).ConfigureAwait(false);
        // When both providers give null, the three location properties keep whatever they held
        // before.
        if (location is null) return;
        info.ApproximateLocation = location;
        // A city found for a real IP is the best case; a visible (often cloaked) host is weaker.
        info.ApproximateLocationConfidence = source == "real IP/host" ? "medium" : "low";
        info.ApproximateLocationSource = source;
    }

    private static async Task<(IPAddress? Address, string Source)> ResolveAddressAsync(string? realHost, string? visibleHost, CancellationToken ct)
    {
        // The candidates are tried in this order, so the real host wins whenever it yields an
        // address.
        foreach (var (text, source) in new[] { (realHost, "real IP/host"), (visibleHost, "visible host") })
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            if (WhoisDisplayFormatter.FirstIpAddress(text) is { } ip)
                return (IPAddress.Parse(ip), source);
            var host = text.Split([' ', '@'], StringSplitOptions.RemoveEmptyEntries).LastOrDefault(t => t.Contains('.'));
            if (host is null) continue;
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
                // Only the first resolved address is used; an empty result falls through to the
                // next candidate.
                if (addresses.Length > 0) return (addresses[0], source);
            }
            catch (System.Net.Sockets.SocketException)
            {
                // Cloaked or made-up hosts do not resolve; the next candidate is tried.
            }
        }
        // The empty source is never read, because EnrichAsync returns on a null address.
        return (null, "");
    }

    private static async Task<string?> QueryAsync(string url, Func<JsonElement, string?> read, CancellationToken ct)
    {
        try
        {
            // ResponseHeadersRead lets the status be checked before any of the body is read.
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            // The limit passed is 64 * 1024 = 65,536.
            var body = await HttpContentSafety.ReadStringAsync(response.Content, 64 * 1024, ct, "location lookup").ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            return read(doc.RootElement);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or InvalidDataException)
        {
            // Only the four listed exception types are logged and turned into null. A cancelled
            // token also surfaces as TaskCanceledException, so it ends here as a logged null.
            ErrorLogService.Write("WHOIS location provider", ex);
            return null;
        }
    }

    /// <summary>
    /// The reply is read only when status is exactly "success"; city "Lyon", regionName
    /// "Auvergne-Rhône-Alpes" and country "France" give "Lyon, Auvergne-Rhône-Alpes, France".
    /// </summary>
    private static string? ReadPrimary(JsonElement root)
        => Text(root, "status") == "success" ? Join(Text(root, "city"), Text(root, "regionName"), Text(root, "country")) : null;

    /// <summary>
    /// success must be the JSON literal true; a missing property or the string "true" gives null.
    /// </summary>
    private static string? ReadSecondary(JsonElement root)
        => root.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.True
            ? Join(Text(root, "city"), Text(root, "region"), Text(root, "country"))
            : null;

    /// <summary>
    /// A property that is missing or not a string, such as a number or JSON null, reads as null
    /// instead of throwing.
    /// </summary>
    private static string? Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static string? Join(params string?[] parts)
    {
        // Blank parts are dropped, and case-insensitive duplicates collapse to the first one; city
        // "Singapore", region "singapore" and country "Singapore" give just "Singapore".
        var present = parts.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // null when nothing is left, which lets EnrichAsync move on to the secondary provider.
        return present.Count == 0 ? null : string.Join(", ", present);
    }

    private static bool IsPrivate(IPAddress address)
    {
        if (IPAddress.IsLoopback(address) || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal) return true;
        // An IPv4-mapped IPv6 address is unwrapped so that the byte checks below see its four IPv4
        // bytes.
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        var b = address.GetAddressBytes();
        return b.Length == 4 && (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254));
    }
}
