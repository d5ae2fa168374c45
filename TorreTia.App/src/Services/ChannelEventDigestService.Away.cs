/*
 * Counts the joins, parts, kicks, quits, nick changes, topics, bans, other modes and mentions each
 * channel received during an away period. It also keeps up to 500 sample lines, and stores one
 * digest per channel that had any events.
 */
using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

public static partial class ChannelEventDigestService
{
    /// <summary>
    /// Limits the sample lines kept, not the counts. Events beyond 500 are still counted.
    /// </summary>
    private const int MaxItemsPerDigest = 500;

    /// <summary>
    /// Builds and keeps a digest for each open channel of the network from the lines it received
    /// while the user was away. Channels where nothing happened get none.
    /// </summary>
    public static void OnAwayEnded(NetworkViewModel network, DateTimeOffset startedAt, DateTimeOffset endedAt)
    {
        // Takes a snapshot of the open, non-retired channel buffers, so changes to the buffer list
        // during the loop don't affect it.
        foreach (var buffer in network.Buffers.Where(b => b.Kind == BufferKind.Channel && !b.IsRetired).ToList())
        {
            // Both ends of the away window are included. Historical lines are left out, so a
            // replayed backlog isn't counted as new activity.
            var lines = buffer.Messages.Where(l => l.Timestamp >= startedAt && l.Timestamp <= endedAt && !l.IsHistorical).ToList();
            int joins = 0, parts = 0, quits = 0, nicks = 0, kicks = 0, bans = 0, topics = 0, modes = 0, mentions = 0;
            var items = new List<ChannelEventDigestItem>();
            foreach (var line in lines)
            {
                // The arms are tried in order. A Part line containing " was kicked " counts as a
                // Kick and not a Part, and a Mode line with "+b" anywhere counts as a Ban and not
                // a Mode.
                string? type = line.Kind switch
                {
                    MessageKind.Join => Count(ref joins, "Join"),
                    MessageKind.Part when line.Text.Contains(" was kicked ", StringComparison.OrdinalIgnoreCase) => Count(ref kicks, "Kick"),
                    MessageKind.Part => Count(ref parts, "Part"),
                    MessageKind.Quit => Count(ref quits, "Quit"),
                    MessageKind.Nick => Count(ref nicks, "Nick"),
                    MessageKind.Topic => Count(ref topics, "Topic"),
                    MessageKind.Mode when line.Text.Contains("+b", StringComparison.Ordinal) => Count(ref bans, "Ban"),
                    MessageKind.Mode => Count(ref modes, "Mode"),
                    MessageKind.Chat or MessageKind.Action when buffer.MatchesMentionText(line.Text) => Count(ref mentions, "Mention"),
                    _ => null,
                };
                if (type != null && items.Count < MaxItemsPerDigest)
                    items.Add(new ChannelEventDigestItem(line.Timestamp, type, line.Sender, line.Text));
            }
            var digest = new ChannelEventDigest(network.Profile.Host, network.Profile.Name, buffer.Name, startedAt, endedAt,
                joins, parts, quits, nicks, kicks, bans, topics, modes, 0, mentions, items);
            // Channels where the digest's TotalEvents is zero are not stored.
            if (digest.TotalEvents > 0) Store(digest);
        }
    }

    /// <summary>
    /// Increments the given counter and returns the label, so one switch arm both counts and names
    /// the event.
    /// </summary>
    private static string Count(ref int counter, string type)
    {
        counter++;
        return type;
    }
}
