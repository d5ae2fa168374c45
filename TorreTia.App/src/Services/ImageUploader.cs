using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace TorreTia.App.Services;

/// <summary>
/// Uploads an image to the host chosen in the settings ("catbox" = catbox.moe, the default;
/// "0x0" = 0x0.st; "torretia" = TorreTia's own endpoint) and returns the public link.
/// </summary>
public static class ImageUploader
{
    private const string CatboxUrl = "https://catbox.moe/user/api.php";
    private const string ZeroXZeroUrl = "https://0x0.st";
    private const string TorreTiaUrl = "https://api.torretia.example/upload.php";
    private static readonly HttpClient Http = CreateClient();

    public static async Task<(string? Url, string? Error)> UploadAsync(byte[] bytes, string fileName, string? service, CancellationToken cancellationToken)
    {
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue(ContentTypeFor(fileName));
        string url;
        switch (service)
        {
            case "0x0":
                url = ZeroXZeroUrl;
                form.Add(file, "file", fileName);
                break;
            case "torretia":
                url = TorreTiaUrl;
                form.Add(file, "file", fileName);
                break;
            default:
                url = CatboxUrl;
                form.Add(new StringContent("fileupload"), "reqtype");
                form.Add(file, "fileToUpload", fileName);
                break;
        }

        try
        {
            using var response = await Http.PostAsync(url, form, cancellationToken).ConfigureAwait(false);
            var body = (await HttpContentSafety.ReadStringAsync(response.Content, 64 * 1024, cancellationToken, "image upload reply").ConfigureAwait(false)).Trim();
            if (!response.IsSuccessStatusCode)
                return (null, $"The upload host answered {(int)response.StatusCode}: {Shorten(body)}");
            var link = body.StartsWith('{') ? ReadJsonUrl(body) : body;
            return Uri.TryCreate(link, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                ? (uri.AbsoluteUri, null)
                : (null, "The upload host did not return a link: " + Shorten(body));
        }
        catch (Exception ex) when (ex is HttpRequestException or System.IO.InvalidDataException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return (null, "The upload failed: " + ex.Message);
        }
    }

    private static string? ReadJsonUrl(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("url", out var url) ? url.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string ContentTypeFor(string fileName) => System.IO.Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        _ => "image/png",
    };

    private static string Shorten(string text) => text.Length <= 200 ? text : text[..200] + "…";

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("TorreTia/" + Core.IrcClient.ClientVersion.Replace("TorreTia ", "").Replace(' ', '-'));
        return client;
    }
}
