namespace TorreTia.App.Services;

/// <summary>
/// What one protection action applies to a channel through <see cref="ProtectionActor"/>: a ban
/// whose mask <see cref="BanMode"/> picks.
/// </summary>
public sealed class ChannelProtectionOptions
{
    public ProtectionBanMode BanMode { get; set; }

    /// <summary>The nick!user@host mask set when <see cref="BanMode"/> is Custom.</summary>
    public string? CustomBanMask { get; set; }

    /// <summary>
    /// The ban mask the mode selects, trimmed; null when the mode gives none.
    /// </summary>
    public string? ResolveBanMask() => BanMode switch
    {
        ProtectionBanMode.Custom when !string.IsNullOrWhiteSpace(CustomBanMask) => CustomBanMask.Trim(),
        _ => null
    };
}
