/*
 * Reads the Windows media session that is currently playing and turns it into a one-line "Now
 * Playing" message of about 420 characters at most. GetCurrentAsync picks a playing session,
 * preferring one that matches the preferred-player setting. It cleans the title, artist and album,
 * estimates the live position, and settles on a source name from the metadata, the app id and any
 * exact URL from BrowserMediaBridge. NowPlayingInfo.Format then builds the message from the
 * AppSettings flags, and GetPreviewTextAsync chains the two steps.
 */
using System.IO;
using Windows.Media.Control;

namespace TorreTia.App.Services;

public static class NowPlayingService
{
    public sealed record NowPlayingInfo(
        string Title,
        string Artist,
        string Album,
        string Source,
        TimeSpan Position,
        TimeSpan Duration,
        string ExactUrl = "")
    {
        /// <summary>
        /// The unit-separator character keeps fields apart, so the key changes whenever any field
        /// changes. Lowercasing makes keys that differ only in letter case equal.
        /// </summary>
        public string TrackKey => string.Join("\u001F", Source, Artist, Title, Album).ToLowerInvariant();

        public string Format(AppSettings settings)
        {
            // With only one of artist or title set, that one is used alone. With neither set, the
            // track text is empty.
            string track = Artist.Length > 0 && Title.Length > 0
                ? Artist + " – " + Title
                : Title.Length > 0 ? Title : Artist;

            // The album is skipped when it repeats the title, ignoring case, which happens with
            // singles.
            if (settings.NowPlayingIncludeAlbum &&
                Album.Length > 0 &&
                !string.Equals(Album, Title, StringComparison.OrdinalIgnoreCase))
            {
                track += " | " + Album;
            }

            // Progress needs a positive duration. The duration stays zero when the timeline could
            // not be read, so progress is left out.
            if (settings.NowPlayingIncludeProgress &&
                Duration > TimeSpan.Zero && Position >= TimeSpan.Zero)
            {
                track += " | " + FormatTime(Position) + " / " + FormatTime(Duration);
            }

            string message = settings.NowPlayingIncludePlayer && Source.Length > 0
                ? $"♫ Now Playing: {track} [{Source}]"
                : "♫ Now Playing: " + track;

            if (settings.NowPlayingIncludeLink)
            {
                // An exact URL wins over a built search link. BuildListenUrl returns "" when
                // artist and title are both blank, and then no link is added.
                string url = !string.IsNullOrWhiteSpace(ExactUrl)
                    ? ExactUrl
                    : BuildListenUrl(Source, Artist, Title);

                if (!string.IsNullOrWhiteSpace(url))
                    message += " " + url;
            }

            if (message.Length <= 420)
                return message;

            // The last " http" marks where the link starts, so the track text can be shortened
            // while the link stays whole.
            int urlSplit = message.LastIndexOf(" http",
                StringComparison.OrdinalIgnoreCase);

            if (urlSplit > 0)
            {
                string url = message[(urlSplit + 1)..];
                // For example, a 100-character URL gives a limit of 317. The track part becomes
                // 314 characters plus "...", and the result is 317 + 1 + 100 = 418 characters. The
                // floor of 40 keeps some track text even when the URL is long.
                int trackLimit = Math.Max(40, 417 - url.Length);

                string trackOnly = message[..urlSplit];
                if (trackOnly.Length > trackLimit)
                    trackOnly = trackOnly[..Math.Max(0, trackLimit - 3)] + "...";

                return trackOnly + " " + url;
            }

            // When there is no link, the message is cut to 417 characters plus "...", giving
            // exactly 420.
            return message[..417] + "...";
        }
    }

    /// <summary>
    /// Joins the non-blank artist and title, escapes the result for a URL, and picks a search site
    /// from a substring of the source. "YouTube Music" must be tested before "YouTube" because it
    /// contains it. Sources that match nothing fall back to a Google search.
    /// </summary>
    public static string BuildListenUrl(string source, string artist, string title)
    {
        string query = string.Join(" ",
            new[] { artist, title }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();

        if (query.Length == 0)
            return "";

        string encoded = Uri.EscapeDataString(query);

        if (source.Contains("Spotify", StringComparison.OrdinalIgnoreCase))
            return "https://open.spotify.com/search/" + encoded;

        if (source.Contains("YouTube Music", StringComparison.OrdinalIgnoreCase))
            return "https://music.youtube.com/search?q=" + encoded;

        if (source.Contains("YouTube", StringComparison.OrdinalIgnoreCase))
            return "https://www.youtube.com/results?search_query=" + encoded;

        if (source.Contains("SoundCloud", StringComparison.OrdinalIgnoreCase))
            return "https://soundcloud.com/search?q=" + encoded;

        if (source.Contains("Brave", StringComparison.OrdinalIgnoreCase))
            return "https://search.brave.com/search?q=" + encoded;

        return "https://www.google.com/search?q=" + encoded;
    }

    public static async Task<NowPlayingInfo?> GetCurrentAsync()
    {
        AppSettings settings = AppSettings.Instance;

        GlobalSystemMediaTransportControlsSessionManager manager =
            await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();

        // Only sessions reporting the Playing status are candidates.
        var playing = manager.GetSessions()
            .Where(IsPlaying)
            .ToList();

        GlobalSystemMediaTransportControlsSession? session = null;

        string? preferred = settings.NowPlayingPreferredPlayer?.Trim();

        if (!string.IsNullOrWhiteSpace(preferred))
        {
            // The preferred name may match either the friendly name (for example "Spotify") or the
            // raw app id.
            session = playing.FirstOrDefault(s =>
                FriendlySourceName(s.SourceAppUserModelId)
                    .Contains(preferred, StringComparison.OrdinalIgnoreCase) ||
                (s.SourceAppUserModelId?.Contains(
                    preferred, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        session ??= playing.FirstOrDefault();
        // The system's current session may be paused. The IsPlaying check below then returns null
        // instead of reporting stale media.
        session ??= manager.GetCurrentSession();

        if (session == null || !IsPlaying(session))
            return null;

        var properties = await session.TryGetMediaPropertiesAsync();

        string title = Clean(properties?.Title);
        string artist = Clean(properties?.Artist);
        string album = Clean(properties?.AlbumTitle);

        // An album on its own is not enough to build a message.
        if (title.Length == 0 && artist.Length == 0)
            return null;

        TimeSpan position = TimeSpan.Zero;
        TimeSpan duration = TimeSpan.Zero;

        // If reading the timeline fails, position and duration stay zero, and Format then omits
        // progress.
        try
        {
            var timeline = session.GetTimelineProperties();
            position = EstimateCurrentPosition(
                timeline.Position,
                timeline.EndTime,
                timeline.LastUpdatedTime);
            duration = timeline.EndTime;
        }
        catch
        {
        }

        // Metadata keywords can override the app name, for example a browser tab playing YouTube.
        string source = FriendlyMediaSource(
        session.SourceAppUserModelId, title, artist, album);

        string exactUrl = BrowserMediaBridge.GetExactPlayingUrl(
            title,
            artist,
            source) ?? "";

        // The host in the exact URL overrides any earlier guess about the source.
        // music.youtube.com is tested first because it also contains youtube.com.
        if (exactUrl.Contains("music.youtube.com",
            StringComparison.OrdinalIgnoreCase))
        {
            source = "YouTube Music";
        }
        else if (exactUrl.Contains("youtube.com",
                     StringComparison.OrdinalIgnoreCase) ||
                 exactUrl.Contains("youtu.be",
                     StringComparison.OrdinalIgnoreCase))
        {
            source = "YouTube";
        }
        else if (exactUrl.Contains("open.spotify.com",
                     StringComparison.OrdinalIgnoreCase))
        {
            source = "Spotify";
        }
        else if (exactUrl.Contains("soundcloud.com",
                     StringComparison.OrdinalIgnoreCase))
        {
            source = "SoundCloud";
        }
        
        return new NowPlayingInfo(
            title,
            artist,
            album,
            source,
            position,
            duration,
            exactUrl);
    }

    public static async Task<string?> GetPreviewTextAsync()
    {
        var info = await GetCurrentAsync();
        return info?.Format(AppSettings.Instance);
    }

    /// <summary>
    /// A session whose playback info throws or is null counts as not playing, so one broken session
    /// does not stop the search.
    /// </summary>
    private static bool IsPlaying(GlobalSystemMediaTransportControlsSession session)
    {
        try
        {
            return session.GetPlaybackInfo()?.PlaybackStatus ==
                   GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Line breaks become spaces so the formatted message stays on one line.
    /// </summary>
    private static string Clean(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? ""
            : value.Trim().Replace("\r", " ").Replace("\n", " ");

    /// <summary>
    /// Keywords in the title, artist or album take priority over the app-derived name. For example,
    /// a Chrome tab whose title contains "YouTube" yields "YouTube", not "Google Chrome".
    /// </summary>
    private static string FriendlyMediaSource(
        string? source,
        string title,
        string artist,
        string album)
    {
        string friendly = FriendlySourceName(source);

        string metadata = string.Join(' ', title, artist, album);

        if (metadata.Contains("YouTube Music", StringComparison.OrdinalIgnoreCase))
            return "YouTube Music";

        if (metadata.Contains("YouTube", StringComparison.OrdinalIgnoreCase))
            return "YouTube";

        if (metadata.Contains("SoundCloud", StringComparison.OrdinalIgnoreCase))
            return "SoundCloud";

        if (metadata.Contains("Twitch", StringComparison.OrdinalIgnoreCase))
            return "Twitch";

        if (metadata.Contains("Vimeo", StringComparison.OrdinalIgnoreCase))
            return "Vimeo";

        return friendly;
    }

    /// <summary>
    /// The reported position is correct only as of lastUpdatedTime, so the elapsed time is added to
    /// it. For example, a position of 1:00 updated 5 s ago becomes 1:05, capped at the duration.
    /// </summary>
    private static TimeSpan EstimateCurrentPosition(
        TimeSpan reportedPosition,
        TimeSpan duration,
        DateTimeOffset lastUpdatedTime)
    {
        TimeSpan position =
            reportedPosition < TimeSpan.Zero
                ? TimeSpan.Zero
                : reportedPosition;

        try
        {
            TimeSpan age = DateTimeOffset.UtcNow -
                           lastUpdatedTime.ToUniversalTime();

            // Ages that are negative or over seven days are ignored, which leaves the reported
            // position as it is, for example when the timestamp lies in the future or is unset.
            if (age >= TimeSpan.Zero &&
                age <= TimeSpan.FromDays(7))
            {
                position += age;
            }
        }
        catch
        {
        }

        if (duration > TimeSpan.Zero && position > duration)
            position = duration;

        return position;
    }

    /// <summary>
    /// Keywords are tested in order and the first match wins. Otherwise the fallback takes the file
    /// name without its extension, keeps only the part after the last '!', strips a ".UserData"
    /// suffix, and cuts the result to 32 characters.
    /// </summary>
    public static string FriendlySourceName(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
            return "";

        string value = source.Trim();

        if (value.Contains("spotify", StringComparison.OrdinalIgnoreCase))
            return "Spotify";

        if (value.Contains("brave", StringComparison.OrdinalIgnoreCase))
            return "Brave";

        if (value.Contains("msedge", StringComparison.OrdinalIgnoreCase))
            return "Microsoft Edge";

        if (value.Contains("chrome", StringComparison.OrdinalIgnoreCase))
            return "Google Chrome";

        if (value.Contains("firefox", StringComparison.OrdinalIgnoreCase))
            return "Firefox";

        if (value.Contains("opera", StringComparison.OrdinalIgnoreCase))
            return "Opera";

        if (value.Contains("vivaldi", StringComparison.OrdinalIgnoreCase))
            return "Vivaldi";

        if (value.Contains("vlc", StringComparison.OrdinalIgnoreCase))
            return "VLC";

        if (value.Contains("foobar", StringComparison.OrdinalIgnoreCase))
            return "foobar2000";

        string label = Path.GetFileNameWithoutExtension(value);

        if (label.Contains('!'))
            label = label[(label.LastIndexOf('!') + 1)..];

        if (label.EndsWith(".UserData", StringComparison.OrdinalIgnoreCase))
            label = label[..^".UserData".Length];

        return label.Length <= 32 ? label : label[..32];
    }

    /// <summary>
    /// Under an hour the format is m:ss, for example 3:07. From one hour upward it is h:mm:ss, with
    /// hours from TotalHours, so 62 minutes 5 seconds gives 1:02:05.
    /// </summary>
    private static string FormatTime(TimeSpan value)
        => value.TotalHours >= 1
            ? $"{(int)value.TotalHours}:{value.Minutes:00}:{value.Seconds:00}"
            : $"{value.Minutes}:{value.Seconds:00}";
}
