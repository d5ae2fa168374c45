using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TorreTia.App.Services;

/// <summary>
/// Reads an HTTP body as text with a byte cap, so a server can't make the program buffer an
/// unbounded reply. Over the cap (by Content-Length or by bytes read) it throws
/// <see cref="InvalidDataException"/> naming the context.
/// </summary>
public static class HttpContentSafety
{
    public static async Task<string> ReadStringAsync(
        HttpContent content,
        long maxBytes,
        CancellationToken cancellationToken = default,
        string context = "HTTP response")
    {
        ArgumentNullException.ThrowIfNull(content);
        if (content.Headers.ContentLength is long declared && declared > maxBytes)
            throw TooLarge(context, maxBytes);

        await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > maxBytes)
                throw TooLarge(context, maxBytes);
            buffer.Write(chunk, 0, read);
        }

        var encoding = Encoding.UTF8;
        var charset = content.Headers.ContentType?.CharSet?.Trim('"');
        if (!string.IsNullOrWhiteSpace(charset))
        {
            try { encoding = Encoding.GetEncoding(charset); }
            catch (ArgumentException) { }
        }

        buffer.Position = 0;
        using var reader = new StreamReader(buffer, encoding, detectEncodingFromByteOrderMarks: true);
        return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
    }

    private static InvalidDataException TooLarge(string context, long maxBytes)
        => new($"The {context} was larger than the {maxBytes:N0}-byte limit and was not read.");
}
