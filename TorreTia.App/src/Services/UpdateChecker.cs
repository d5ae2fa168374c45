/*
 * Checks a remote version endpoint for a newer release and, separately, downloads and verifies an
 * installer. CheckAsync reads a size-limited JSON body and turns every failure into an
 * UpdateCheckResult with Error set. It compares the reported version with the running assembly's
 * version and returns the SHA-256 already normalized. DownloadInstallerAsync takes that URL and
 * hash and refuses to start without a valid 64-hex-digit hash and an HTTPS URL. It streams the
 * file to a uniquely named temp path under a size cap, checks it against ComputeSha256Async, and
 * deletes the file on any failure before rethrowing.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TorreTia.App.Services;

/// <summary>
/// Talks to the TorreTia update API.
/// <para>
/// The response is simple JSON: { "ok": true, "latest_version": "0.9 Beta RC1d",
/// "download_url": "https://.../TorreTia-Setup-Beta-RC1d.exe", "sha256": "...", "notes": "..." }.
/// </para>
/// </summary>
[Obfuscation(Feature = "apply to member * when method or constructor: code control flow obfuscation", Exclude = false)]
public static class UpdateChecker
{
	private const string VersionCheckUrl = "https://api.update-server.example/version.php";
	/// <summary>
	/// 512 × 1024 × 1024 = 536,870,912 bytes; enforced both against Content-Length and against the
	/// running byte count while streaming.
	/// </summary>
	private const long MaxInstallerBytes = 512L * 1024 * 1024;

	/// <summary>
	/// Ask the server for its latest version and what's in it. Anything about
	/// this - the server being down, no internet, whatever - comes back in
	/// <see cref="UpdateCheckResult.Error"/> rather than an exception, so the
	/// caller never has anything to catch.
	/// </summary>
	public static async Task<UpdateCheckResult> CheckAsync()
	{
		try
		{
			using var client = new HttpClient();
			client.Timeout = TimeSpan.FromSeconds(10);
			client.DefaultRequestHeaders.UserAgent.ParseAdd(
				$"TorreTia/{TorreTia.Core.IrcClient.ClientVersion.Replace("TorreTia ", "")}");

			// ResponseHeadersRead returns once headers arrive, so the body is read separately with
			// a maxBytes of 512 KB rather than buffered by HttpClient.
			using var response = await client.GetAsync(VersionCheckUrl, HttpCompletionOption.ResponseHeadersRead);
			var body = await HttpContentSafety.ReadStringAsync(
				response.Content,
				maxBytes: 512 * 1024,
				context: "update-check response");

			if (!response.IsSuccessStatusCode)
			{
				return new UpdateCheckResult(
					Success: false,
					UpdateAvailable: false,
					LatestVersion: null,
					DownloadUrl: null,
					Sha256: null,
					Notes: null,
					Error: $"Server returned {(int)response.StatusCode} {response.StatusCode}.");
			}

			if (string.IsNullOrWhiteSpace(body))
			{
				return new UpdateCheckResult(
					Success: false,
					UpdateAvailable: false,
					LatestVersion: null,
					DownloadUrl: null,
					Sha256: null,
					Notes: null,
					Error: "The server responded but sent back nothing.");
			}

			VersionResponse? parsed;
			try
			{
				parsed = JsonSerializer.Deserialize<VersionResponse>(
					body,
					new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
			}
			catch (JsonException)
			{
				return new UpdateCheckResult(
					Success: false,
					UpdateAvailable: false,
					LatestVersion: null,
					DownloadUrl: null,
					Sha256: null,
					Notes: null,
					Error: "The server sent back something that wasn't valid JSON.");
			}

			// A body with ok false or no latest_version counts as a failure; the server's own
			// error field is used as the message when it sent one.
			if (parsed is null || !parsed.Ok || string.IsNullOrWhiteSpace(parsed.LatestVersion))
			{
				return new UpdateCheckResult(
					Success: false,
					UpdateAvailable: false,
					LatestVersion: null,
					DownloadUrl: null,
					Sha256: null,
					Notes: null,
					Error: parsed?.Error ?? "The server sent back something TorreTia didn't understand.");
			}

			var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;

			var updateAvailable = Version.TryParse(parsed.LatestVersion, out var remoteVersion)
				&& currentVersion != null
				&& remoteVersion > currentVersion;

			// An invalid hash becomes null here, which DownloadInstallerAsync later refuses as
			// unverifiable.
			var normalizedSha256 = NormalizeSha256(parsed.Sha256);

			return new UpdateCheckResult(
				Success: true,
				UpdateAvailable: updateAvailable,
				LatestVersion: parsed.LatestVersion,
				DownloadUrl: parsed.DownloadUrl,
				Sha256: normalizedSha256,
				Notes: parsed.Notes,
				Error: null);
		}
		catch (Exception ex)
		{
			// Catches network errors, timeouts and anything thrown by the bounded read, so
			// CheckAsync itself does not throw.
			return new UpdateCheckResult(
				Success: false,
				UpdateAvailable: false,
				LatestVersion: null,
				DownloadUrl: null,
				Sha256: null,
				Notes: null,
				Error: $"Couldn't reach update-server.example to check for updates: {ex.Message}");
		}
	}

	/// <summary>
	/// Download the installer at <paramref name="url"/> to a temp file, verify it
	/// against <paramref name="expectedSha256"/> and return its path. Caller is
	/// responsible for actually running it - this just gets the file onto disk.
	/// </summary>
	public static async Task<string> DownloadInstallerAsync(string url, string? expectedSha256)
	{
		// Normalizing again means raw server text gets the same check; without a valid hash the
		// method stops before any network traffic or file creation.
		var normalizedExpected = NormalizeSha256(expectedSha256);
		if (normalizedExpected is null)
		{
			throw new InvalidDataException("The update could not be verified, so TorreTia will not download or run it automatically.");
		}

		// Relative URLs and any scheme other than https are rejected before a temp file is
		// created.
		if (!Uri.TryCreate(url, UriKind.Absolute, out var downloadUri) ||
			!string.Equals(downloadUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidDataException("The update download URL is not a valid HTTPS address.");
		}

		using var client = new HttpClient
		{
			// Installers are large; give the download some legroom.
			Timeout = TimeSpan.FromMinutes(5)
		};
		client.DefaultRequestHeaders.UserAgent.ParseAdd(
			$"TorreTia/{TorreTia.Core.IrcClient.ClientVersion.Replace("TorreTia ", "")}");

		// The "N" format gives 32 hex digits with no dashes; a fresh name per download keeps
		// FileMode.Create from overwriting an earlier file.
		var fileName = $"TorreTia-Update-{Guid.NewGuid():N}.exe";
		var tempPath = Path.Combine(Path.GetTempPath(), fileName);

		try
		{
			using (var response = await client.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead))
			{
				response.EnsureSuccessStatusCode();

				// Content-Length may be absent or understated, so this early rejection is backed
				// by the running count in the loop below.
				if (response.Content.Headers.ContentLength is { } reportedLength &&
					reportedLength > MaxInstallerBytes)
				{
					throw new InvalidDataException("The update installer is larger than TorreTia's 512 MB safety limit.");
				}

				await using (var source = await response.Content.ReadAsStreamAsync())
				await using (var destination = new FileStream(
					tempPath,
					FileMode.Create,
					FileAccess.Write,
					FileShare.None,
					bufferSize: 81920,
					useAsync: true))
				{
					var buffer = new byte[81920];
					long total = 0;
					int read;
					// Each chunk is counted before it is written, so the chunk that pushes the
					// total past 536,870,912 bytes throws without reaching disk.
					while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length))) != 0)
					{
						total += read;
						if (total > MaxInstallerBytes)
						{
							throw new InvalidDataException("The update installer is larger than TorreTia's 512 MB safety limit.");
						}

						await destination.WriteAsync(buffer.AsMemory(0, read));
					}

					// The flush and the close at the end of this block must happen before hashing,
					// because ComputeSha256Async reopens the file and must see every byte.
					await destination.FlushAsync();
				}
			}

			// Both strings are 64 hex digits, so FromHexString yields two 32-byte arrays;
			// FixedTimeEquals takes the same time wherever they differ.
			var actual = await ComputeSha256Async(tempPath);
			if (!CryptographicOperations.FixedTimeEquals(
				Convert.FromHexString(normalizedExpected),
				Convert.FromHexString(actual)))
			{
				throw new InvalidDataException(
					"Update verification failed. The downloaded file did not match the trusted release information, so it will not be run.");
			}

			return tempPath;
		}
		catch
		{
			// Covers a bad status, the size limit and a hash mismatch alike: the partial or
			// rejected file is removed, then the original exception is rethrown with its stack.
			try
			{
				JsonFileSafety.DeleteWithRetry(tempPath);
			}
			catch
			{
				// A failed temp cleanup must not mask the original update error.
			}
			throw;
		}
	}

	/// <summary>
	/// Whitespace anywhere, including line breaks, is stripped before validation; a 63-digit or
	/// non-hex value returns null rather than throwing.
	/// </summary>
	public static string? NormalizeSha256(string? value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return null;
		}

		var normalized = Regex.Replace(value, @"\s+", "").ToUpperInvariant();
		return Regex.IsMatch(normalized, "^[0-9A-F]{64}$")
			? normalized
			: null;
	}

	/// <summary>
	/// Returns 64 uppercase hex digits, the same form NormalizeSha256 produces, so the two can be
	/// compared directly.
	/// </summary>
	public static async Task<string> ComputeSha256Async(string filePath)
	{
		await using var stream = new FileStream(
			filePath,
			FileMode.Open,
			FileAccess.Read,
			FileShare.Read,
			bufferSize: 81920,
			useAsync: true);
		using var sha256 = SHA256.Create();
		var hash = await sha256.ComputeHashAsync(stream);
		return Convert.ToHexString(hash);
	}

	/// <summary>The JSON body from the version API.</summary>
	private sealed record VersionResponse(
		bool Ok,
		[property: JsonPropertyName("latest_version")] string? LatestVersion,
		[property: JsonPropertyName("download_url")] string? DownloadUrl,
		[property: JsonPropertyName("sha256")] string? Sha256,
		string? Notes,
		string? Error);

	/// <summary>What <see cref="CheckAsync"/> found out.</summary>
	public sealed record UpdateCheckResult(
		bool Success,
		bool UpdateAvailable,
		string? LatestVersion,
		string? DownloadUrl,
		string? Sha256,
		string? Notes,
		string? Error);
}
