/*
 * Registers this device with the account server, stores the returned device id and secret, and
 * uses that login to list devices, revoke them and fetch gateway tokens. Every call goes through
 * PostAsync, which accepts a reply only when it has a JSON true "ok" field and a success status.
 * The secret is kept in protected form both on disk and in _state, and Secret() unprotects it only
 * when a request body is built. The gateway token is cached with its expiry behind a one-slot
 * semaphore. SetUpDeviceAsync must succeed before the device calls can send a usable login.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorreTia.App.Services;

/// <summary>
/// The TorreTia account on this device (api.torretia.example): setting the device up with the
/// account's username and password, listing and revoking devices, and the short-lived gateway
/// token the IRC gateway asks for. The device secret is kept in account.json in the profile,
/// protected for the Windows user.
/// </summary>
public sealed class AccountService
{
    private const string ApiBase = "https://api.torretia.example/account/";
    /// <summary>
    /// One shared client serves every request, and each request is capped at 20 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string _path = Path.Combine(AppProfilePaths.RootPath, "account.json");
    /// <summary>
    /// Lets only one caller at a time check or refresh the cached gateway token, so concurrent
    /// callers never fetch two tokens at once.
    /// </summary>
    private readonly SemaphoreSlim _tokenGate = new(1, 1);
    /// <summary>
    /// Null when not set up. DeviceSecret here is always the protected form, matching the file.
    /// </summary>
    private StoredAccount? _state;
    private string? _gatewayToken;
    /// <summary>
    /// Compared with the current UTC time before the cached token is reused.
    /// </summary>
    private DateTimeOffset _gatewayTokenExpires;

    /// <summary>A device on the account as the server lists it.</summary>
    public sealed record DeviceInfo(
        [property: JsonPropertyName("id")] int Id,
        [property: JsonPropertyName("device_name")] string DeviceName,
        [property: JsonPropertyName("revoked")] bool Revoked,
        [property: JsonPropertyName("last_seen_at")] string? LastSeenAt,
        [property: JsonPropertyName("last_ip")] string? LastIp);

    /// <summary>Success, or the reason it failed.</summary>
    public sealed record ActionResult(bool Success, string? Error);

    /// <summary>
    /// The shape written to and read from account.json.
    /// </summary>
    private sealed class StoredAccount
    {
        public string Username { get; set; } = "";
        public string? Ident { get; set; }
        public int DeviceId { get; set; }
        public string DeviceSecret { get; set; } = "";
    }

    /// <summary>
    /// Loads any saved login. A file that can't be read or parsed is set aside through
    /// PreserveCorruptFile, and the service starts not set up. The read is capped at 64 KB.
    /// </summary>
    public AccountService()
    {
        try
        {
            if (File.Exists(_path))
                _state = JsonSerializer.Deserialize<StoredAccount>(JsonFileSafety.ReadAllTextWithRetryBounded(_path, 64 * 1024));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            JsonFileSafety.PreserveCorruptFile(_path);
            ErrorLogService.Write("Account state load", ex);
        }
    }

    /// <summary>
    /// True only with a positive device id and a non-empty stored secret. A file missing either
    /// counts as not set up.
    /// </summary>
    public bool IsSetUp => _state is { DeviceId: > 0 } && _state.DeviceSecret.Length > 0;
    public string? Username => _state?.Username;
    public string? Ident => _state?.Ident;
    public int? DeviceId => _state?.DeviceId;

    public async Task<ActionResult> SetUpDeviceAsync(string username, string password, string deviceName, CancellationToken cancellationToken)
    {
        var (root, error) = await PostAsync("device-setup.php", new { username, password, device_name = deviceName }, cancellationToken).ConfigureAwait(false);
        if (root is not { } reply) return new ActionResult(false, error);
        // The typed username is used when the reply has none. A missing or non-integer device_id
        // becomes 0, which the check below rejects.
        var state = new StoredAccount
        {
            Username = Text(reply, "username") ?? username,
            Ident = Text(reply, "ident"),
            DeviceId = reply.TryGetProperty("device_id", out var id) && id.TryGetInt32(out var deviceId) ? deviceId : 0,
            DeviceSecret = Text(reply, "device_secret") ?? "",
        };
        if (state.DeviceId <= 0 || state.DeviceSecret.Length == 0)
            return new ActionResult(false, "The account server did not return a device login.");
        // TrySave also replaces state.DeviceSecret with its protected form, so _state ends up
        // holding what the file holds.
        if (!TrySave(state))
            return new ActionResult(false, "Signed in, but TorreTia could not save the device login locally.");
        _state = state;
        // Drops any token cached for an earlier device login.
        _gatewayToken = null;
        return new ActionResult(true, null);
    }

    /// <summary>Forgets the device login here; false (and still signed in) when the file could not be cleared.</summary>
    public bool LogOut()
    {
        try
        {
            // A missing file counts as logged out. Only a failed delete keeps the in-memory login.
            if (File.Exists(_path)) File.Delete(_path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLogService.Write("Account log out", ex);
            return false;
        }
        // Memory is cleared only after the file is gone, so a failure leaves both in agreement.
        _state = null;
        _gatewayToken = null;
        return true;
    }

    public async Task<(List<DeviceInfo>? Devices, string? Error)> GetDevicesAsync(CancellationToken cancellationToken)
    {
        var (root, error) = await PostAsync("devices.php", DeviceLogin(), cancellationToken).ConfigureAwait(false);
        if (root is not { } reply) return (null, error);
        if (!reply.TryGetProperty("devices", out var list) || list.ValueKind != JsonValueKind.Array)
            return (null, "The account server sent no device list.");
        // A null from deserialising becomes an empty list.
        return (list.Deserialize<List<DeviceInfo>>() ?? new(), null);
    }

    public async Task<ActionResult> RevokeDeviceAsync(int deviceId, CancellationToken cancellationToken)
    {
        // The request is signed with this device's own id and secret, while revoke_device_id may
        // name any device on the account.
        var (root, error) = await PostAsync("revoke-device.php", new { device_id = _state?.DeviceId, device_secret = Secret(), revoke_device_id = deviceId }, cancellationToken).ConfigureAwait(false);
        if (root is null) return new ActionResult(false, error);
        // Revoking the device in use also forgets the local login, as LogOut does.
        if (deviceId == _state?.DeviceId) LogOut();
        return new ActionResult(true, null);
    }

    /// <summary>A gateway token still valid for at least a minute, fetched anew when needed.</summary>
    public async Task<(string? Token, string? Error)> GetValidGatewayTokenAsync()
    {
        await _tokenGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Reuses the cached token while more than a minute of life remains. For example, a
            // token given 300 seconds is reused for about 240 of them.
            if (_gatewayToken != null && _gatewayTokenExpires - DateTimeOffset.UtcNow > TimeSpan.FromMinutes(1))
                return (_gatewayToken, null);
            // Runs with no cancellation token, under the gate.
            var (root, error) = await PostAsync("gateway-token.php", DeviceLogin(), CancellationToken.None).ConfigureAwait(false);
            if (root is not { } reply) return (null, error);
            var token = Text(reply, "token");
            if (string.IsNullOrEmpty(token)) return (null, "The account server sent no gateway token.");
            // A missing or non-integer expires_in is taken as 300 seconds.
            var lifetime = reply.TryGetProperty("expires_in", out var seconds) && seconds.TryGetInt32(out var s) ? s : 300;
            _gatewayToken = token;
            _gatewayTokenExpires = DateTimeOffset.UtcNow.AddSeconds(lifetime);
            return (token, null);
        }
        finally
        {
            // Released in finally, so an error or exception during the fetch never leaves the gate
            // held for later callers.
            _tokenGate.Release();
        }
    }

    /// <summary>
    /// The login body sent by the device list and gateway token calls. It has a null id and an
    /// empty secret when not set up.
    /// </summary>
    private object DeviceLogin() => new { device_id = _state?.DeviceId, device_secret = Secret() };

    /// <summary>
    /// Empty when there is no state or the stored secret can't be unprotected.
    /// </summary>
    private string Secret()
        => _state != null && LocalSecretProtector.TryUnprotect(_state.DeviceSecret, out var plain, out _) ? plain : "";

    private bool TrySave(StoredAccount state)
    {
        try
        {
            // Only the protected secret is serialised. The caller's object keeps the plain secret
            // until the write has succeeded.
            var stored = new StoredAccount { Username = state.Username, Ident = state.Ident, DeviceId = state.DeviceId, DeviceSecret = LocalSecretProtector.Protect(state.DeviceSecret) };
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written atomically, so a failure part way through doesn't leave a half-written
            // account.json.
            JsonFileSafety.WriteAllTextAtomic(_path, JsonSerializer.Serialize(stored));
            state.DeviceSecret = stored.DeviceSecret;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or PlatformNotSupportedException)
        {
            ErrorLogService.Write("Account state save", ex);
            return false;
        }
    }

    /// <summary>Posts JSON; the reply's root when it says ok, else the error to show.</summary>
    private static async Task<(JsonElement? Root, string? Error)> PostAsync(string endpoint, object body, CancellationToken ct)
    {
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync(ApiBase + endpoint, content, ct).ConfigureAwait(false);
        // The reply body is read with a 256 KB cap.
        var text = await HttpContentSafety.ReadStringAsync(response.Content, 256 * 1024, ct, "account server reply").ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Cloned because the JsonDocument is disposed when this block ends.
            var root = doc.RootElement.Clone();
            // Success needs both "ok": true and a 2xx status. Otherwise the server's "error"
            // string is shown, or a text such as "answered 503." when there is none.
            if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True && response.IsSuccessStatusCode)
                return (root, null);
            return (null, Text(root, "error") ?? $"The account server answered {(int)response.StatusCode}.");
        }
        catch (JsonException)
        {
            // Covers bodies that aren't JSON, such as an HTML error page.
            return (null, $"The account server answered {(int)response.StatusCode} with something TorreTia could not read.");
        }
    }

    /// <summary>
    /// Null when the property is missing or isn't a JSON string.
    /// </summary>
    private static string? Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
