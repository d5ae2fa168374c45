namespace TorreTia.App.Services;

/// <summary>
/// How a protection action picks the ban mask it sets.
/// </summary>
public enum ProtectionBanMode
{
    /// <summary>The caller gives the mask in <see cref="ChannelProtectionOptions.CustomBanMask"/>.</summary>
    Custom
}
