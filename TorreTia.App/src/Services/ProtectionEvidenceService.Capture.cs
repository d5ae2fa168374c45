using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

public static partial class ProtectionEvidenceService
{
    /// <summary>
    /// How many of the buffer's latest lines are kept as context.
    /// </summary>
    private const int ContextLines = 12;

    /// <summary>
    /// Stores a case for a protection that acted (or would have acted) in this channel buffer, with
    /// the buffer's latest lines as context.
    /// </summary>
    public static void Capture(BufferViewModel buf, string category, string actionType, string nick, string host, bool simulation, string triggerText)
    {
        Write(new ProtectionEvidenceCase
        {
            Id = Guid.NewGuid().ToString("N"),
            Timestamp = DateTimeOffset.Now,
            NetworkName = buf.Network.Client.NetworkName ?? buf.Network.Profile.Name,
            NetworkHost = buf.Network.Profile.Host ?? "",
            Channel = buf.Name,
            Category = category ?? "",
            ActionType = actionType ?? "",
            Nick = nick ?? "",
            Host = host ?? "",
            Simulated = simulation,
            TriggerText = triggerText ?? "",
            Context = buf.Messages.TakeLast(ContextLines).Select(line => new ProtectionEvidenceContextLine
            {
                Timestamp = line.Timestamp,
                Kind = line.Kind.ToString(),
                Sender = line.Sender ?? "",
                Text = line.Text ?? ""
            }).ToList()
        });
    }
}
