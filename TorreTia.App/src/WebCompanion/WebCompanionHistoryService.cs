/*
 * Reads one page of a buffer's durable log for the web companion. Paging runs backwards from the
 * end of the log, so offset 0 returns the most recent messages. The result is an anonymous object
 * holding the messages, the next offset, a has-more flag and a note that explains empty results.
 */
using System.IO;
using TorreTia.App.Services;

namespace TorreTia.App.WebCompanion;

internal static class WebCompanionHistoryService
{
    private const int PageSize = 200;
    private const long MaximumLogBytes = 64L * 1024L * 1024L;

    internal static object ReadPage(string network, string buffer, int offset)
    {
        var path = LoggingService.GetBufferLogPath(network, buffer);
        if (!System.IO.File.Exists(path))
            return new { messages = Array.Empty<object>(), nextOffset = offset, hasMore = false, note = "No local log found (logging may be disabled)." };

        try
        {
            // The size is checked before reading, so oversized logs are refused rather than
            // streamed.
            if (new System.IO.FileInfo(path).Length > MaximumLogBytes)
                return new { messages = Array.Empty<object>(), nextOffset = offset, hasMore = false, note = "Log exceeds the 64 MB web preview safety limit. Use the desktop log viewer." };

            // QueryHistoryRestoreService owns the canonical durable-log grammar.
            var retained = new Queue<QueryHistoryRestoreService.ReplayLine>();
            // While streaming, only the last offset+201 parsed lines are kept; the extra line lets
            // hasMore detect older entries. Example: offset 200 keeps 401 lines, take = 200, the
            // skip is 401−200−200 = 1, and hasMore is 401 > 400, which is true.
            var retentionLimit = offset + PageSize + 1;
            foreach (var raw in LoggingService.ReadLines(path))
            {
                if (!QueryHistoryRestoreService.TryParseDurableLogLine(raw, out var parsed))
                    continue;

                retained.Enqueue(parsed);
                if (retained.Count > retentionLimit)
                    retained.Dequeue();
            }

            var all = retained.ToArray();
            var take = Math.Max(0, Math.Min(PageSize, all.Length - offset));
            var page = all.Skip(Math.Max(0, all.Length - offset - take)).Take(take).Select(m => (object)new
            {
                time = m.Timestamp,
                sender = m.Sender,
                kind = m.Kind.ToString(),
                text = m.Text,
                historical = true
            }).ToArray();
            return new { messages = page, nextOffset = offset + take, hasMore = all.Length > offset + take, note = "" };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return new { messages = Array.Empty<object>(), nextOffset = offset, hasMore = false, note = "Local log could not be read." };
        }
    }
}
