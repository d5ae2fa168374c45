/*
 * Finds which mapped emoji text starts at a given position in a string and supplies a decoded
 * bitmap for it. A JSON map embedded as a resource is parsed once, on first use, into candidate
 * lists keyed by first UTF-16 unit, each sorted longest first. TryMatch takes the first candidate
 * that matches and loads its PNG through GetImage, which caches decoded bitmaps by file key.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;

namespace TorreTia.App.Services;

internal static class ColorEmojiAssets
{
    /// <summary>
    /// Built on first access with thread-safe lazy initialisation; its result, even an empty map,
    /// is kept for the process lifetime.
    /// </summary>
    private static readonly Lazy<Dictionary<char, List<Entry>>> Lookup = new(Load, true);
    private static readonly Dictionary<string, BitmapImage?> Images =
        new(StringComparer.Ordinal);

    private sealed record Entry(string Text, string FileKey);

    private static Dictionary<char, List<Entry>> Load()
    {
        var lookup = new Dictionary<char, List<Entry>>();

        try
        {
            var resource = Application.GetResourceStream(
                new Uri("/TorreTia;component/Assets/Emoji/emoji-map.json", UriKind.Relative));
            if (resource is null)
                return lookup;

            using var stream = resource.Stream;
            using var document = JsonDocument.Parse(stream);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (property.Name.Length == 0)
                    continue;

                // A non-string value makes GetString throw, which the catch turns into an entirely
                // empty map.
                var fileKey = property.Value.GetString();
                if (string.IsNullOrEmpty(fileKey))
                    continue;

                if (!lookup.TryGetValue(property.Name[0], out var candidates))
                    lookup[property.Name[0]] = candidates = new List<Entry>();

                candidates.Add(new Entry(property.Name, fileKey));
            }

            foreach (var candidates in lookup.Values)
                candidates.Sort((a, b) => b.Text.Length.CompareTo(a.Text.Length));
        }
        catch (Exception)
        {
            // Any read or parse failure leaves every lookup unmatched, and the Lazy never calls
            // Load again.
            return new Dictionary<char, List<Entry>>();
        }

        return lookup;
    }

    private static BitmapImage? GetImage(string key)
    {
        if (Images.TryGetValue(key, out var image))
            return image;

        // Cache only successful image loads. Failed loads are retried.
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(
                $"pack://application:,,,/TorreTia;component/Assets/Emoji/{key}.png",
                UriKind.Absolute);
            // OnLoad decodes during EndInit so the resource stream is not held, and Freeze lets
            // the bitmap be shared across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 76;
            bitmap.EndInit();
            bitmap.Freeze();

            Images[key] = bitmap;
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static bool TryMatch(string text, int index, out int length,
        out BitmapImage? image)
    {
        length = 0;
        image = null;

        if (index < 0 || index >= text.Length ||
            !Lookup.Value.TryGetValue(text[index], out var candidates))
        {
            return false;
        }

        // Candidates are grouped by their leading UTF-16 unit, which avoids a
        // full dictionary scan and a substring allocation for each message
        // character rendered in the hot WPF path.
        foreach (var candidate in candidates)
        {
            // Skips candidates that would run past the end of the text.
            if (index + candidate.Text.Length > text.Length)
                continue;

            if (text.AsSpan(index, candidate.Text.Length)
                .SequenceEqual(candidate.Text.AsSpan()))
            {
                // Length is set even when the image then fails to load, and no shorter candidate
                // is tried.
                length = candidate.Text.Length;
                image = GetImage(candidate.FileKey);
                return image is not null;
            }
        }

        return false;
    }
}
