using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

/// <summary>
/// Which buffer kinds are a network's utility buffers (notices, WHOIS, oper tabs…), the order they
/// sit in after the server buffer, and whether closing one keeps it for reuse.
/// </summary>
public static class BufferRoutingService
{
    private static readonly BufferKind[] UtilityKinds =
    [
        BufferKind.Notices,
        BufferKind.Mentions,
        BufferKind.Notify,
        BufferKind.AwayLog,
        BufferKind.Whois,
        BufferKind.Rwho,
        BufferKind.Wallops,
        BufferKind.OperLog,
        BufferKind.OperConnections,
        BufferKind.OperMonitor,
        BufferKind.OperCommunications,
    ];

    public static bool IsUtilityKind(BufferKind kind) => Array.IndexOf(UtilityKinds, kind) >= 0;

    /// <summary>Utility buffers are the network's fixed instances, so a closed one is kept and shown again later.</summary>
    public static bool IsReusableUtilityBuffer(BufferKind kind) => IsUtilityKind(kind);

    /// <summary>The server buffer first, then utility buffers in a fixed order, then every other buffer.</summary>
    public static int UtilityOrder(BufferKind kind)
    {
        if (kind == BufferKind.Server) return 0;
        int index = Array.IndexOf(UtilityKinds, kind);
        return index >= 0 ? index + 1 : int.MaxValue;
    }
}
