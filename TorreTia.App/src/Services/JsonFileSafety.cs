/*
 * Reads and writes local files in ways that tolerate brief locks and partial writes. Reads retry
 * transient IO and access errors on a fixed backoff, and the bounded variants refuse files over a
 * byte limit; the async forms run the same synchronous work on the thread pool. Writes go to a
 * per-save temporary file that is flushed and then swapped into place, under an in-process lock
 * keyed by full path that append, delete, move and corrupt-file preservation also take. JSON
 * loading builds on these: a malformed file is moved aside and the .lastgood copy restored, while
 * a file that could not be read at all is marked so WriteAllTextAtomicWithLastGood refuses to
 * overwrite it.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace TorreTia.App.Services;

/// <summary>
/// All members are static and share the gate registry and UnreadFiles, so the locks coordinate
/// callers within one process only; other processes are kept apart only by the temp-file names and
/// the file system's own sharing rules.
/// </summary>
public static class JsonFileSafety
{
    /// <summary>
    /// Live files whose last read failed while they stayed in place. WriteAllTextAtomicWithLastGood
    /// does not overwrite them until a later read succeeds, so data that could not be read is kept.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> UnreadFiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Encodes as UTF-8 without a byte order mark, and the live file is replaced only after the new
    /// contents are complete in a temporary file and flushed.
    /// </summary>
    public static void WriteAllTextAtomic(string path, string contents)
    {
        WriteAtomic(path, tempPath => File.WriteAllText(tempPath, contents, new UTF8Encoding(false)));
    }

    /// <summary>
    /// Whether a byte order mark is written depends on the given encoding; a null encoding is
    /// rejected before any file or lock is touched.
    /// </summary>
    public static void WriteAllTextAtomic(string path, string contents, Encoding encoding)
    {
        ArgumentNullException.ThrowIfNull(encoding);
        WriteAtomic(path, tempPath => File.WriteAllText(tempPath, contents, encoding));
    }

    /// <summary>
    /// Makes up to five attempts: the first four IOException or UnauthorizedAccessException
    /// failures sleep 20, 50, 100 and 200 ms before retrying, and the fifth failure is thrown.
    /// FileNotFoundException derives from IOException, so a missing file is also retried five times
    /// before it throws.
    /// </summary>
    public static string ReadAllTextWithRetry(string path)
    {
        // The full path is resolved once, so a change of current directory during the retries does
        // not change which file is read.
        var fullPath = Path.GetFullPath(path);

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return File.ReadAllText(fullPath);
            }
            catch (IOException) when (attempt < RetryDelaysMs.Length)
            {
                Thread.Sleep(RetryDelaysMs[attempt]);
            }
            catch (UnauthorizedAccessException) when (attempt < RetryDelaysMs.Length)
            {
                Thread.Sleep(RetryDelaysMs[attempt]);
            }
        }
    }

    /// <summary>
    /// Same retry schedule as ReadAllTextWithRetry, with the raw bytes returned unchanged, byte
    /// order mark included.
    /// </summary>
    public static byte[] ReadAllBytesWithRetry(string path)
    {
        var fullPath = Path.GetFullPath(path);

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return File.ReadAllBytes(fullPath);
            }
            catch (IOException) when (attempt < RetryDelaysMs.Length)
            {
                Thread.Sleep(RetryDelaysMs[attempt]);
            }
            catch (UnauthorizedAccessException) when (attempt < RetryDelaysMs.Length)
            {
                Thread.Sleep(RetryDelaysMs[attempt]);
            }
        }
    }

    /// <summary>
    /// Resolves the full path now, before the iterator runs, so a relative path binds to the
    /// current directory at call time rather than when enumeration starts.
    /// </summary>
    public static IEnumerable<string> ReadLinesShared(string path)
    {
        return ReadLinesSharedCore(Path.GetFullPath(path));
    }

    /// <summary>
    /// As an iterator, nothing is opened until the first MoveNext, and the file stays open until
    /// enumeration finishes or the enumerator is disposed. Only opening is retried; an error while
    /// reading lines reaches the caller mid-enumeration.
    /// </summary>
    internal static IEnumerable<string> ReadLinesSharedCore(string fullPath)
    {
        using var stream = OpenSharedReadStreamWithRetry(fullPath);
        // UTF-8 is the fallback, but a byte order mark for another Unicode encoding overrides it.
        using var reader = new StreamReader(stream, Encoding.UTF8, true, 16_384);
        while (reader.ReadLine() is { } line) yield return line;
    }

    /// <summary>
    /// Opens with ReadWrite and Delete sharing so a file another process is still writing, renaming
    /// or deleting can be read, and retries the open on the common five-attempt schedule.
    /// </summary>
    private static FileStream OpenSharedReadStreamWithRetry(string fullPath)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(
                    fullPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete,
                    65_536,
                    FileOptions.SequentialScan);
            }
            catch (IOException) when (attempt < RetryDelaysMs.Length)
            {
                Thread.Sleep(RetryDelaysMs[attempt]);
            }
            catch (UnauthorizedAccessException) when (attempt < RetryDelaysMs.Length)
            {
                Thread.Sleep(RetryDelaysMs[attempt]);
            }
        }
    }

    /// <summary>
    /// Rejects a non-positive limit up front. The Length check refuses an oversized file before
    /// reading, and the running total catches a file that grows past the limit while being read,
    /// since writers may share it. InvalidDataException is not among the retried exceptions, so a
    /// size failure is thrown at once.
    /// </summary>
    public static byte[] ReadAllBytesWithRetryBounded(string path, long maxBytes)
    {
        if (maxBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        var fullPath = Path.GetFullPath(path);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65_536, FileOptions.SequentialScan);
                if (stream.Length > maxBytes) throw new InvalidDataException($"{Path.GetFileName(path)} is larger than the {FormatByteLimit(maxBytes)} safety limit.");
                // Preallocates the known length but no more than 1 MiB: a 300,000-byte file starts
                // at 300,000, a 10 MiB file at 1,048,576 and grows as it is read.
                using var memory = new MemoryStream((int)Math.Min(1_048_576, Math.Max(0, stream.Length)));
                var buffer = new byte[65_536];
                long total = 0;
                for (;;)
                {
                    var read = stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0) break;
                    total += read;
                    // With maxBytes 100 and a file that reaches 150 bytes after the length check,
                    // the read that brings total to 150 throws and nothing is returned.
                    if (total > maxBytes) throw new InvalidDataException($"{Path.GetFileName(path)} is larger than the {FormatByteLimit(maxBytes)} safety limit.");
                    memory.Write(buffer, 0, read);
                }
                return memory.ToArray();
            }
            catch (IOException) when (attempt < RetryDelaysMs.Length) { Thread.Sleep(RetryDelaysMs[attempt]); }
            catch (UnauthorizedAccessException) when (attempt < RetryDelaysMs.Length) { Thread.Sleep(RetryDelaysMs[attempt]); }
        }
    }

    /// <summary>
    /// Reads the bounded bytes first and decodes afterwards, so the limit applies to the encoded
    /// size; a byte order mark selects the decoding and is not part of the result.
    /// </summary>
    public static string ReadAllTextWithRetryBounded(string path, long maxBytes)
    {
        var bytes = ReadAllBytesWithRetryBounded(path, maxBytes);
        using var memory = new MemoryStream(bytes, writable: false);
        using var reader = new StreamReader(memory, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Uses KB below 1 MiB and MB from there, with one optional decimal: 512,000 gives "500 KB",
    /// 1,572,864 gives "1.5 MB" and the 16 MiB JSON limit gives "16 MB".
    /// </summary>
    private static string FormatByteLimit(long maxBytes) => maxBytes < 1_048_576
        ? $"{maxBytes / 1024d:0.#} KB"
        : $"{maxBytes / 1_048_576d:0.#} MB";

    /// <summary>
    /// Argument and early cancellation errors are thrown synchronously to the caller, not through
    /// the task. The token is checked again inside the task and after the read, so a cancellation
    /// during the read discards the text, but the read itself is not interrupted.
    /// </summary>
    public static Task<string> ReadAllTextWithRetryBoundedAsync(
        string path,
        long maxBytes,
        CancellationToken cancellationToken = default)
    {
        if (maxBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var text = ReadAllTextWithRetryBounded(path, maxBytes);
            cancellationToken.ThrowIfCancellationRequested();
            return text;
        }, cancellationToken);
    }

    /// <summary>
    /// Mirrors ReadAllTextWithRetryBoundedAsync for raw bytes, with the same eager validation and
    /// post-read cancellation check.
    /// </summary>
    public static Task<byte[]> ReadAllBytesWithRetryBoundedAsync(
        string path,
        long maxBytes,
        CancellationToken cancellationToken = default)
    {
        if (maxBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var bytes = ReadAllBytesWithRetryBounded(path, maxBytes);
            cancellationToken.ThrowIfCancellationRequested();
            return bytes;
        }, cancellationToken);
    }

    /// <summary>
    /// Unlike the byte-bounded readers, this one checks the token before every line, so
    /// cancellation can stop a long read; OperationCanceledException is not retried. A retry after
    /// an IO error starts over from the first line with a fresh list.
    /// </summary>
    public static List<string> ReadLinesWithRetryBounded(
        string path,
        long maxBytes,
        int maxLines,
        CancellationToken cancellationToken = default)
    {
        if (maxBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        if (maxLines <= 0) throw new ArgumentOutOfRangeException(nameof(maxLines));
        cancellationToken.ThrowIfCancellationRequested();
        var fullPath = Path.GetFullPath(path);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var stream = new FileStream(
                    fullPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete,
                    65_536,
                    FileOptions.SequentialScan);
                if (stream.Length > maxBytes)
                {
                    throw new InvalidDataException(
                        $"{Path.GetFileName(path)} is larger than the {FormatByteLimit(maxBytes)} safety limit.");
                }

                // The final true leaves the stream open when the reader is disposed; the enclosing
                // using still closes it.
                using var reader = new StreamReader(stream, Encoding.UTF8, true, 16_384, true);
                // Capacity is capped at 1024 so a large maxLines does not preallocate a large
                // list.
                var lines = new List<string>(Math.Min(maxLines, 1024));
                for (;;)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var line = reader.ReadLine();
                    if (line is null) break;
                    // Position reports what the reader has pulled from the file, which can run
                    // ahead of the line just returned by up to its buffer, so this limit is
                    // applied in buffer-sized steps rather than at the exact line.
                    if (stream.Position > maxBytes)
                    {
                        throw new InvalidDataException(
                            $"{Path.GetFileName(path)} grew beyond the {FormatByteLimit(maxBytes)} safety limit while it was being read.");
                    }

                    // The check runs before Add, so exactly maxLines lines are accepted: with
                    // maxLines 3 the fourth line throws and no partial list is returned.
                    if (lines.Count >= maxLines)
                    {
                        throw new InvalidDataException(
                            $"{Path.GetFileName(path)} contains more than {maxLines:N0} lines and was not loaded.");
                    }

                    lines.Add(line);
                }

                return lines;
            }
            catch (IOException) when (attempt < RetryDelaysMs.Length)
            {
                Thread.Sleep(RetryDelaysMs[attempt]);
            }
            catch (UnauthorizedAccessException) when (attempt < RetryDelaysMs.Length)
            {
                Thread.Sleep(RetryDelaysMs[attempt]);
            }
        }
    }

    /// <summary>
    /// Validation of maxBytes and maxLines happens inside the task, so unlike the other bounded
    /// async readers those errors surface through the returned task.
    /// </summary>
    public static Task<List<string>> ReadLinesWithRetryBoundedAsync(string path, long maxBytes, int maxLines,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() => ReadLinesWithRetryBounded(path, maxBytes, maxLines, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Once the task has started, the token cannot interrupt the read or its retry sleeps.
    /// </summary>
    public static Task<string> ReadAllTextWithRetryAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return ReadAllTextWithRetry(path);
        }, cancellationToken);
    }

    public static Task<byte[]> ReadAllBytesWithRetryAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return ReadAllBytesWithRetry(path);
        }, cancellationToken);
    }

    /// <summary>
    /// Normalizes CRLF and lone CR to LF before splitting, so mixed line endings give the same
    /// lines; a file ending in a newline yields a trailing empty string, and an empty file yields
    /// one empty string.
    /// </summary>
    public static async Task<string[]> ReadAllLinesWithRetryAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        var content = await ReadAllTextWithRetryAsync(path, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return content.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
    }

    /// <summary>
    /// Cancellation is honored only before the write begins; once WriteAllTextAtomic runs it
    /// completes or throws.
    /// </summary>
    public static Task WriteAllTextAtomicAsync(string path, string contents, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            WriteAllTextAtomic(path, contents);
        }, cancellationToken);
    }

    public static Task WriteAllBytesAtomicAsync(string path, byte[] contents,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            WriteAllBytesAtomic(path, contents);
        }, cancellationToken);
    }

    public static Task CopyFileAtomicAsync(string sourcePath, string destinationPath,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            CopyFileAtomic(sourcePath, destinationPath);
        }, cancellationToken);
    }

    /// <summary>
    /// Returns false with value default for a missing file or one that deserializes to null. A
    /// successful parse clears the unread mark. A JSON or size failure moves the live file aside
    /// and falls back to the .lastgood copy, writing that copy back as the live file when it
    /// parses. Any other failure, such as a lock that outlasts the retries, leaves the file in
    /// place and marks it unread so WriteAllTextAtomicWithLastGood refuses to overwrite it.
    /// </summary>
    public static bool TryDeserializeWithLastGood<T>(
        string path,
        out T? value,
        JsonSerializerOptions? options = null,
        long maxBytes = MaxJsonFileBytes)
    {
        value = default;
        if (!File.Exists(path)) return false;

        try
        {
            value = JsonSerializer.Deserialize<T>(ReadAllTextWithRetryBounded(path, maxBytes), options);
            UnreadFiles.TryRemove(Path.GetFullPath(path), out _);
            return value is not null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            // Moving the malformed file away first keeps its bytes before the last-good contents
            // are written over the live path; if the move fails, preserved is null and the restore
            // below replaces the malformed file.
            var preserved = PreserveCorruptFile(path);
            ErrorLogService.Write(
                "Corrupt local JSON: " + Path.GetFileName(path),
                new InvalidDataException(preserved is null
                    ? "The live JSON was malformed and could not be preserved."
                    : $"The malformed live JSON was preserved as {preserved}.", ex));
            if (!TryReadLastGood(path, out var lastGood, maxBytes)) return false;
            try
            {
                var parsed = JsonSerializer.Deserialize<T>(lastGood, options);
                if (parsed is null) return false;
                // The restore uses plain WriteAllTextAtomic, so the backup is not rewritten with
                // its own contents.
                WriteAllTextAtomic(path, lastGood);
                value = parsed;
                return true;
            }
            catch (Exception recoveryEx)
            {
                ErrorLogService.Write("Last-good JSON recovery: " + Path.GetFileName(path), recoveryEx);
                return false;
            }
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Local JSON read: " + Path.GetFileName(path), ex);
            // Full paths are the keys, matching the case-insensitive lookup in
            // WriteAllTextAtomicWithLastGood.
            UnreadFiles[Path.GetFullPath(path)] = 0;
            return false;
        }
    }

    /// <summary>
    /// The live file is written first; if that throws, the backup is left as it was. A failed
    /// backup save is only logged, so the caller still sees success. A file whose last read failed
    /// is not written.
    /// </summary>
    public static void WriteAllTextAtomicWithLastGood(string path, string contents)
    {
        // Throws before any lock or write, so neither the live file nor the backup changes; the
        // mark is cleared only by a later successful parse in TryDeserializeWithLastGood.
        if (UnreadFiles.ContainsKey(Path.GetFullPath(path)))
            throw new IOException("The file could not be read, so it is not overwritten: " + Path.GetFileName(path));
        WriteAllTextAtomic(path, contents);
        // The backup is saved only after the live write succeeds, so .lastgood never holds
        // contents that failed to reach the live file.
        try { WriteAllTextAtomic(path + ".lastgood", contents); }
        catch (Exception ex) { ErrorLogService.Write("Last-good backup save: " + Path.GetFileName(path), ex); }
    }

    /// <summary>
    /// A whitespace-only backup counts as missing and returns false; read errors, including the
    /// size limit, are logged under the live file's name and also return false.
    /// </summary>
    public static bool TryReadLastGood(string path, out string contents, long maxBytes = MaxJsonFileBytes)
    {
        contents = string.Empty;
        var backup = path + ".lastgood";
        if (!File.Exists(backup)) return false;
        try { contents = ReadAllTextWithRetryBounded(backup, maxBytes); return !string.IsNullOrWhiteSpace(contents); }
        catch (Exception ex) { ErrorLogService.Write("Last-good backup read: " + Path.GetFileName(path), ex); return false; }
    }

    /// <summary>
    /// The byte array is written as given, with no encoding, through the same temp-file swap.
    /// </summary>
    public static void WriteAllBytesAtomic(string path, byte[] contents)
    {
        WriteAtomic(path, tempPath => File.WriteAllBytes(tempPath, contents));
    }

    /// <summary>
    /// Only the destination takes a path gate; the source is read under no gate. The copy lands in
    /// the temporary file, so an interrupted copy leaves the old destination intact.
    /// </summary>
    public static void CopyFileAtomic(string sourcePath, string destinationPath)
    {
        var sourceFullPath = Path.GetFullPath(sourcePath);
        WriteAtomic(destinationPath, tempPath => File.Copy(sourceFullPath, tempPath, true));
    }

    /// <summary>
    /// Appends UTF-8 without a byte order mark, creating the file and its directory as needed. The
    /// path gate orders appends from this process with atomic writes and moves of the same file;
    /// each retry repeats the whole append.
    /// </summary>
    public static void AppendAllTextWithRetry(string path, string contents)
    {
        var fullPath = Path.GetFullPath(path);
        var gate = AcquireGate(fullPath);
        try
        {
            lock (gate.SyncRoot)
            {
                var parent = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);

                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        File.AppendAllText(fullPath, contents, new UTF8Encoding(false));
                        return;
                    }
                    catch (IOException) when (attempt < RetryDelaysMs.Length)
                    {
                        Thread.Sleep(RetryDelaysMs[attempt]);
                    }
                    catch (UnauthorizedAccessException) when (attempt < RetryDelaysMs.Length)
                    {
                        Thread.Sleep(RetryDelaysMs[attempt]);
                    }
                }
            }
        }
        finally
        {
            ReleaseGate(fullPath, gate);
        }
    }

    /// <summary>
    /// Returns true whenever it returns, including when the file is already absent; after the fifth
    /// failure the exception propagates instead of a false result.
    /// </summary>
    public static bool DeleteWithRetry(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var gate = AcquireGate(fullPath);
        try
        {
            lock (gate.SyncRoot)
            {
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        if (File.Exists(fullPath)) File.Delete(fullPath);
                        return true;
                    }
                    catch (IOException) when (attempt < RetryDelaysMs.Length)
                    {
                        Thread.Sleep(RetryDelaysMs[attempt]);
                    }
                    catch (UnauthorizedAccessException) when (attempt < RetryDelaysMs.Length)
                    {
                        Thread.Sleep(RetryDelaysMs[attempt]);
                    }
                }
            }
        }
        finally
        {
            ReleaseGate(fullPath, gate);
        }
    }

    /// <summary>
    /// Takes the same gate a file at that path would; with recursive false a non-empty directory
    /// raises IOException, which is retried and then thrown.
    /// </summary>
    public static bool DeleteDirectoryWithRetry(string path, bool recursive = true)
    {
        var fullPath = Path.GetFullPath(path);
        var gate = AcquireGate(fullPath);
        try
        {
            lock (gate.SyncRoot)
            {
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        if (Directory.Exists(fullPath)) Directory.Delete(fullPath, recursive);
                        return true;
                    }
                    catch (IOException) when (attempt < RetryDelaysMs.Length)
                    {
                        Thread.Sleep(RetryDelaysMs[attempt]);
                    }
                    catch (UnauthorizedAccessException) when (attempt < RetryDelaysMs.Length)
                    {
                        Thread.Sleep(RetryDelaysMs[attempt]);
                    }
                }
            }
        }
        finally
        {
            ReleaseGate(fullPath, gate);
        }
    }

    /// <summary>
    /// Both gates are taken in ordinal case-insensitive order of path, so two moves over the same
    /// pair in opposite directions lock in the same order and cannot deadlock each other. When
    /// source and destination are the same path, one gate is taken and released once.
    /// </summary>
    public static void MoveWithRetry(string sourcePath, string destinationPath, bool overwrite = false)
    {
        var sourceFullPath = Path.GetFullPath(sourcePath);
        var destinationFullPath = Path.GetFullPath(destinationPath);
        var firstPath = string.Compare(sourceFullPath, destinationFullPath, StringComparison.OrdinalIgnoreCase) <= 0
            ? sourceFullPath
            : destinationFullPath;
        var secondPath = string.Equals(firstPath, sourceFullPath, StringComparison.OrdinalIgnoreCase)
            ? destinationFullPath
            : sourceFullPath;
        var firstGate = AcquireGate(firstPath);
        var secondGate = string.Equals(firstPath, secondPath, StringComparison.OrdinalIgnoreCase)
            ? firstGate
            : AcquireGate(secondPath);
        try
        {
            lock (firstGate.SyncRoot)
            lock (secondGate.SyncRoot)
            {
                var parent = Path.GetDirectoryName(destinationFullPath);
                if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        File.Move(sourceFullPath, destinationFullPath, overwrite);
                        return;
                    }
                    catch (IOException) when (attempt < RetryDelaysMs.Length)
                    {
                        Thread.Sleep(RetryDelaysMs[attempt]);
                    }
                    catch (UnauthorizedAccessException) when (attempt < RetryDelaysMs.Length)
                    {
                        Thread.Sleep(RetryDelaysMs[attempt]);
                    }
                }
            }
        }
        finally
        {
            // Releases in reverse order of acquisition, skipping the second release when both
            // names share one gate so its user count drops only once.
            if (!ReferenceEquals(firstGate, secondGate)) ReleaseGate(secondPath, secondGate);
            ReleaseGate(firstPath, firstGate);
        }
    }

    /// <summary>
    /// Each line ends with the platform newline and null lines are written as empty; the sequence
    /// is enumerated again on each retry of the temporary write.
    /// </summary>
    public static void WriteAllLinesAtomic(string path, IEnumerable<string> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        WriteAtomic(path, tempPath =>
        {
            using var writer = new StreamWriter(tempPath, false, new UTF8Encoding(false), 65_536);
            foreach (var line in lines) writer.WriteLine(line ?? string.Empty);
        });
    }

    /// <summary>
    /// 16 MiB (16,777,216 bytes), the default limit for JSON reads and last-good backup reads.
    /// </summary>
    private const long MaxJsonFileBytes = 16L * 1024 * 1024;
    private static readonly object WriteGateRegistryLock = new();
    /// <summary>
    /// Maps full paths to gates, case-insensitively; an entry exists only while at least one caller
    /// holds it.
    /// </summary>
    private static readonly Dictionary<string, PathGate> WriteGates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Four delays give five attempts per retry loop: four sleeps totaling 370 ms, then the fifth
    /// failure is thrown.
    /// </summary>
    private static readonly int[] RetryDelaysMs = { 20, 50, 100, 200 };

    /// <summary>
    /// The gate serializes writers in this process; the process id and GUID in the temp name keep
    /// writers in other processes off the same temporary file. The temp file is written, flushed
    /// and swapped in, each step with its own retries, and the finally removes any leftover temp
    /// file, so a failed save leaves the live file as it was.
    /// </summary>
    private static void WriteAtomic(string path, Action<string> writeTemp)
    {
        var fullPath = Path.GetFullPath(path);
        var gate = AcquireGate(fullPath);
        try
        {
            lock (gate.SyncRoot)
            {
                var parent = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);

                var tempPath = fullPath + $".tmp-{Environment.ProcessId}-{Guid.NewGuid():N}";
                try
                {
                    // A transient AV/indexer lock on this per-save temporary file is retried.
                    // Only the new temporary path is retried, so the live file is never truncated.
                    RunWithTransientLockRetry(() => writeTemp(tempPath));
                    RunWithTransientLockRetry(() =>
                    {
                        // Reopening and flushing with flushToDisk pushes the written bytes to
                        // storage before the rename, so the swap does not expose contents still
                        // held only in OS buffers.
                        using (var stream = new FileStream(tempPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Delete))
                            stream.Flush(flushToDisk: true);
                    });

                    RunWithTransientLockRetry(() =>
                    {
                        // File.Replace takes the existing file's place without a backup, ignoring
                        // merge errors; where it is not supported Move with overwrite is used, and
                        // Move alone handles a path that does not exist yet.
                        if (File.Exists(fullPath)) { try { File.Replace(tempPath, fullPath, null, true); } catch (PlatformNotSupportedException) { File.Move(tempPath, fullPath, true); } }
                        else File.Move(tempPath, fullPath, true);
                    });
                }
                finally
                {
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                }
            }
        }
        finally
        {
            ReleaseGate(fullPath, gate);
        }
    }

    /// <summary>
    /// Users counts callers between AcquireGate and ReleaseGate, so the registry entry outlives
    /// every holder and SyncRoot stays the same object for all of them.
    /// </summary>
    private sealed class PathGate
    {
        public object SyncRoot { get; } = new();
        public int Users { get; set; }
    }

    /// <summary>
    /// The count is raised under the registry lock before the caller locks SyncRoot, so a
    /// concurrent release cannot remove the gate in between and hand a later caller a different
    /// lock for the same path.
    /// </summary>
    private static PathGate AcquireGate(string fullPath)
    {
        lock (WriteGateRegistryLock)
        {
            if (!WriteGates.TryGetValue(fullPath, out var gate))
            {
                gate = new PathGate();
                WriteGates[fullPath] = gate;
            }

            gate.Users++;
            return gate;
        }
    }

    private static void ReleaseGate(string fullPath, PathGate gate)
    {
        lock (WriteGateRegistryLock)
        {
            // A gate no longer registered under this path is ignored, so a stray release cannot
            // lower the count of a newer gate.
            if (!WriteGates.TryGetValue(fullPath, out var registered) || !ReferenceEquals(registered, gate)) return;
            if (--gate.Users <= 0) WriteGates.Remove(fullPath);
        }
    }

    /// <summary>
    /// Shares the five-attempt schedule; any other exception type ends the loop at once.
    /// </summary>
    private static void RunWithTransientLockRetry(Action action)
    {
        for (var attempt = 0; ; attempt++)
        {
            try { action(); return; }
            catch (IOException) when (attempt < RetryDelaysMs.Length) { Thread.Sleep(RetryDelaysMs[attempt]); }
            catch (UnauthorizedAccessException) when (attempt < RetryDelaysMs.Length) { Thread.Sleep(RetryDelaysMs[attempt]); }
        }
    }

    /// <summary>
    /// Any failure, including a lock that outlasts the retries, returns null and leaves the file
    /// where it was; a missing file also returns null.
    /// </summary>
    public static string? PreserveCorruptFile(string path)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            var gate = AcquireGate(fullPath);
            try
            {
                lock (gate.SyncRoot)
                {
                    if (!File.Exists(fullPath)) return null;

                    var directory = Path.GetDirectoryName(fullPath) ?? "";
                    var name = Path.GetFileNameWithoutExtension(fullPath);
                    var extension = Path.GetExtension(fullPath);
                    // Local time to the second: settings.json becomes
                    // settings.corrupt-<stamp>.json, and if that name exists,
                    // settings.corrupt-<stamp>-1.json, then -2.
                    var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    var destination = Path.Combine(directory, name + ".corrupt-" + stamp + extension);
                    var suffix = 1;
                    while (File.Exists(destination))
                        destination = Path.Combine(directory, $"{name}.corrupt-{stamp}-{suffix++}{extension}");

                    for (var attempt = 0; ; attempt++)
                    {
                        // Move without overwrite, so an existing file is never replaced; if one
                        // appears at the destination after the check, the move fails and is
                        // retried against the same name.
                        try { File.Move(fullPath, destination); break; }
                        catch (IOException) when (attempt < RetryDelaysMs.Length) { Thread.Sleep(RetryDelaysMs[attempt]); }
                        catch (UnauthorizedAccessException) when (attempt < RetryDelaysMs.Length) { Thread.Sleep(RetryDelaysMs[attempt]); }
                    }

                    return destination;
                }
            }
            finally
            {
                ReleaseGate(fullPath, gate);
            }
        }
        catch
        {
            return null;
        }
    }
}
