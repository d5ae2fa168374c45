using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

/// <summary>Tells whether a network's services are Atheme, for the services menus.</summary>
public static class AthemeIdentify
{
    /// <summary>
    /// True when the services software the client detected from the services VERSION reply (or
    /// the one the profile chose) is Atheme. The answer is per network, whatever the channel.
    /// </summary>
    public static bool IsAtheme(NetworkViewModel net, string channel)
        => string.Equals(net.Client.DetectedServicesSoftware, "Atheme", StringComparison.OrdinalIgnoreCase);
}
