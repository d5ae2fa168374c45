namespace TorreTia.App.Services;

/// <summary>The program's name as shown to the user.</summary>
public static class AppInfo
{
    public const string DisplayName = "TorreTia";
}

/// <summary>Start-up defaults used when a network profile leaves a value empty.</summary>
public static class StartupConfig
{
    /// <summary>The IRC username (ident) sent when a profile has none; the same as a new profile's.</summary>
    public static string IrcUsername => new TorreTia.Core.ServerProfile().Username;
}

/// <summary>The time an attention event counts as having happened at.</summary>
public static class AttentionEventTime
{
    /// <summary>A missing (default) time counts as now; every time is compared in UTC.</summary>
    public static DateTimeOffset EffectiveTimeUtc(DateTimeOffset time)
        => (time == default ? DateTimeOffset.UtcNow : time).ToUniversalTime();
}

/// <summary>A username and password saved for a server.</summary>
public sealed record CredentialEntry(string Username, string Password);

/// <summary>A time zone offered in the options (blank Id = the system's).</summary>
public sealed record TimeZoneOption(string Id, string Name);

/// <summary>A text-to-speech voice offered in the options (blank Name = the system default).</summary>
public sealed record VoiceOption(string Name, string DisplayName);
