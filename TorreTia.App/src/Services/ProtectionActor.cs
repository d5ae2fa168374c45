using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

/// <summary>
/// Carries out moderation the user confirmed outside the automatic protection engine: bans set
/// from scan results and private warnings. Each action goes out on the network's own session.
/// </summary>
public static partial class ProtectionActor
{
    /// <summary>
    /// Sets the ban the options describe in the channel and records it in the protection activity
    /// log under <paramref name="source"/>; with <paramref name="export"/> it also stores an
    /// evidence case. When the policy refuses it says why in the buffer and throws, so a live-session
    /// send reports the ban as not done.
    /// </summary>
    public static async Task ApplyAsync(NetworkViewModel net, BufferViewModel buf, string channel,
        ChannelProtectionOptions options, ModerationPolicy policy, ModerationOrigin origin, bool export, string source)
    {
        var mask = options.ResolveBanMask();
        if (policy.RefusalFor(net.CanModerate(channel), mask) is { } refusal)
        {
            buf.AddLine(MessageKind.System, "", $"*** {source}: no ban was set in {channel}: {refusal}.");
            throw new InvalidOperationException($"{source}: ban in {channel} refused: {refusal}.");
        }

        await net.Client.BanAsync(channel, mask!);
        ProtectionEventLog.Record(net.Client.NetworkName ?? net.Profile.Name, channel, source, "Ban", mask!);
        if (export)
            ProtectionEvidenceService.Capture(buf, source, "Ban", "", mask!, simulation: false, triggerText: $"{origin}: +b {mask}");
    }

    /// <summary>
    /// Sends a private warning about the channel and takes no channel action. The warning is kept
    /// in the nick's private conversation, which follows the nick through later nick changes.
    /// </summary>
    public static async Task PostWarningWithoutActAndFollowNickAsync(NetworkViewModel net, string channel, string nick, string warning)
    {
        var text = $"[{channel}] {warning}";
        await net.Client.PrivmsgAsync(nick, text);
        // With echo-message the server's echo lands in the conversation already.
        if (!net.Client.EchoMessageEnabled)
            net.GetOrCreateBuffer(nick, BufferKind.Query).AddLine(MessageKind.Chat, net.Client.CurrentNick, text);
    }
}
