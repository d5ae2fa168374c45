/*
 * Holds helpers behind slash-command handling: suppressing fast repeats of the same input,
 * preparing reply routing for raw server queries, and sending text under a live-session guard.
 * Most send paths capture the network's live-session generation, pass it to
 * TryRunLiveSessionSendAsync, and then check OwnsLiveBuffer before writing results or errors, so a
 * line is only written to a buffer the current session still owns. Two locked collections are
 * shared across calls: recent inputs with their last-seen times, and the networks that have a
 * typed operator action running. Chat text is split into protocol-sized chunks by IrcClient before
 * sending, and the local echo is written only when the server's echo-message feature is off.
 */
using TorreTia.Core;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

/// <summary>
/// Handles slash command input from the composer box.
/// </summary>
public sealed partial class CommandProcessor
{
    /// <summary>How long /names waits for the end of the NAMES reply before saying it timed out.</summary>
    public const int NamesReplyTimeoutMs = 15000;

    /// <summary>
    /// Guards _recentInputs, since a Dictionary is not safe for concurrent use and IsRapidDuplicate
    /// reads and writes it.
    /// </summary>
    private readonly object _recentInputGate = new();
    /// <summary>
    /// Maps each network, buffer and exact raw text to the UTC time it was last submitted;
    /// IsRapidDuplicate prunes it once it grows past 200 entries.
    /// </summary>
    private readonly Dictionary<(NetworkViewModel Network, BufferViewModel Buffer, string Raw), DateTime> _recentInputs = new();
    /// <summary>
    /// Guards _typedOperActionsInProgress; every Add and Remove on that set happens under this
    /// lock.
    /// </summary>
    private readonly object _typedOperActionGate = new();
    /// <summary>
    /// Holds the networks that have a typed operator action running; a failed Add means one is
    /// already in flight for that network.
    /// </summary>
    private readonly HashSet<NetworkViewModel> _typedOperActionsInProgress = new();

    /// <summary>
    /// Returns true when the same text was last submitted to the same network and buffer less than
    /// 350 ms ago. The timestamp is refreshed even for a duplicate, so presses at 0, 300 and 600 ms
    /// give false, true, true: each gap is 300 ms from the refreshed time.
    /// </summary>
    private bool IsRapidDuplicate(NetworkViewModel network, BufferViewModel buffer, string input)
    {
        var now = DateTime.UtcNow;
        var key = (network, buffer, input);
        lock (_recentInputGate)
        {
            // Pruning runs only once the map holds more than 200 keys, so a small map is never
            // scanned; the first pass drops entries older than 5 seconds.
            if (_recentInputs.Count > 200)
            {
                var cutoff = now.AddSeconds(-5);
                foreach (var stale in _recentInputs.Where(x => x.Value < cutoff).Select(x => x.Key).ToList())
                    _recentInputs.Remove(stale);
                // If recent activity alone keeps the map above 512, the oldest entries are removed
                // until 512 remain. For example, 600 entries lose their 88 oldest, and the current
                // key is then added on top.
                if (_recentInputs.Count > 512)
                {
                    foreach (var tooOld in _recentInputs
                        .OrderBy(x => x.Value)
                        .Take(_recentInputs.Count - 512)
                        .Select(x => x.Key)
                        .ToList())
                    {
                        _recentInputs.Remove(tooOld);
                    }
                }
            }

            // A missing key, or a gap of 350 ms or more, falls through and records the input as
            // new.
            if (_recentInputs.TryGetValue(key, out var last)
                && (now - last).TotalMilliseconds < 350)
            {
                _recentInputs[key] = now;
                return true;
            }

            _recentInputs[key] = now;
            return false;
        }
    }

    /// <summary>
    /// Only registers where replies to a raw command should go, keyed on its first word in any
    /// letter case; it sends nothing itself. Blank input and unknown commands leave routing
    /// unchanged.
    /// </summary>
    private static void PrepareRawReplyRouting(NetworkViewModel network, BufferViewModel buffer, string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return;

        var parts = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return;

        // The same key is given to both the routing and the client query; VERSION and TIME use the
        // keys "sversion" and "servertime" rather than the command names.
        switch (parts[0].ToUpperInvariant())
        {
            case "LINKS":
                network.BeginServerInfoReplyRouting("links", buffer);
                network.Client.BeginServerInfoQuery("links");
                break;
            case "MAP":
                network.BeginServerInfoReplyRouting("map", buffer);
                network.Client.BeginServerInfoQuery("map");
                break;
            case "TRACE":
                network.BeginServerInfoReplyRouting("trace", buffer);
                network.Client.BeginServerInfoQuery("trace");
                break;
            case "INFO":
                network.BeginServerInfoReplyRouting("info", buffer);
                network.Client.BeginServerInfoQuery("info");
                break;
            case "ADMIN":
                network.BeginServerInfoReplyRouting("admin", buffer);
                network.Client.BeginServerInfoQuery("admin");
                break;
            case "STATS":
                network.BeginServerInfoReplyRouting("stats", buffer);
                network.Client.BeginServerInfoQuery("stats");
                // Only "STATS k" (either case) turns on the extra stats-K routing; other letters
                // or a bare STATS get only the general stats routing.
                if (parts.Length > 1 && string.Equals(parts[1], "K", StringComparison.OrdinalIgnoreCase))
                    network.BeginStatsKReplyRouting();
                break;
            case "VERSION":
                network.BeginServerInfoReplyRouting("sversion", buffer);
                network.Client.BeginServerInfoQuery("sversion");
                break;
            case "TIME":
                network.BeginServerInfoReplyRouting("servertime", buffer);
                network.Client.BeginServerInfoQuery("servertime");
                break;
            case "LUSERS":
                network.BeginServerInfoReplyRouting("lusers", buffer);
                network.Client.BeginServerInfoQuery("lusers");
                break;
            // OPERMOTD starts a separate client capture instead of BeginServerInfoQuery.
            case "OPERMOTD":
                network.BeginServerInfoReplyRouting("opermotd", buffer);
                network.Client.BeginOperMotdReplyCapture();
                break;
            case "WHO":
                network.BeginManualWhoReplyRouting(buffer);
                break;
            // WHOWAS routes replies for the nick given as the second word; without one, nothing is
            // routed.
            case "WHOWAS":
                if (parts.Length > 1)
                    network.BeginWhowasReplyRouting(parts[1], buffer);
                break;
        }
    }

    /// <summary>
    /// Takes the text before the first space, trims and uppercases it, and checks it against 14
    /// fixed command names. For example, "kill bob :bye" yields "KILL" and returns true.
    /// </summary>
    private static bool IsHighImpactOperRawCommand(string line)
    {
        var space = line.IndexOf(' ');
        var cmd = (space < 0 ? line : line[..space]).Trim().ToUpperInvariant();
        return cmd is "KILL" or "KLINE" or "GLINE" or "SQUIT" or "REHASH" or "LOCOPS" or "SAJOIN" or "SAPART"
            or "SANICK" or "WALLOPS" or "GLOBOPS" or "RESTART" or "CONNECT" or "DIE";
    }

    /// <summary>
    /// Returns true only if the line was sent under the captured generation and the buffer is still
    /// owned afterwards. Its two error texts tell apart a session that was already gone from one
    /// that changed during the send.
    /// </summary>
    private static async Task<bool> SendRawForLiveSessionAsync(
        NetworkViewModel network,
        BufferViewModel buffer,
        string line,
        string commandLabel)
    {
        // The generation is captured first so the check and the send refer to the same session; if
        // it changes during the await, TryRunLiveSessionSendAsync reports the send as not done.
        var sessionGeneration = network.CaptureLiveSessionGeneration();
        if (!network.IsLiveSessionCurrent(sessionGeneration) || !network.OwnsLiveBuffer(buffer))
        {
            // Errors are written only to a buffer this session still owns, so a dead conversation
            // never receives new lines.
            if (network.OwnsLiveBuffer(buffer))
            {
                buffer.AddLine(TorreTia.App.ViewModels.MessageKind.Error, "",
                    $"/{commandLabel} was not sent because the IRC session or conversation is no longer active.");
            }

            return false;
        }

        var sent = await network.TryRunLiveSessionSendAsync(
            sessionGeneration,
            () => network.Client.SendRawAsync(line));
        if (!sent)
        {
            if (network.OwnsLiveBuffer(buffer))
            {
                buffer.AddLine(TorreTia.App.ViewModels.MessageKind.Error, "",
                    $"/{commandLabel} did not complete because the IRC session changed. Try again on the current connection.");
            }

            return false;
        }

        // The send succeeded, but ownership can be lost during the await; false then tells the
        // caller not to write follow-up output.
        return network.OwnsLiveBuffer(buffer);
    }

    /// <summary>
    /// Same guard and result rules as SendRawForLiveSessionAsync, but runs any supplied send action
    /// instead of a single raw line.
    /// </summary>
    private static async Task<bool> RunForLiveSessionAsync(
        NetworkViewModel network,
        BufferViewModel buffer,
        string commandLabel,
        Func<Task> action)
    {
        var sessionGeneration = network.CaptureLiveSessionGeneration();
        if (!network.IsLiveSessionCurrent(sessionGeneration) || !network.OwnsLiveBuffer(buffer))
        {
            if (network.OwnsLiveBuffer(buffer))
            {
                buffer.AddLine(TorreTia.App.ViewModels.MessageKind.Error, "",
                    $"/{commandLabel} was not sent because the IRC session or conversation is no longer active.");
            }

            return false;
        }

        var sent = await network.TryRunLiveSessionSendAsync(sessionGeneration, action);
        if (!sent)
        {
            if (network.OwnsLiveBuffer(buffer))
            {
                buffer.AddLine(TorreTia.App.ViewModels.MessageKind.Error, "",
                    $"/{commandLabel} did not complete because the IRC session changed. Try again on the current connection.");
            }

            return false;
        }

        return network.OwnsLiveBuffer(buffer);
    }

    /// <summary>
    /// Typed oper commands share one in-flight guard per network so two of them
    /// cannot race each other, and the session generation is checked again
    /// before the completion message is shown.
    /// </summary>
    private async Task RunTypedOperActionAsync(
        NetworkViewModel network,
        BufferViewModel buffer,
        string commandLabel,
        Func<Task> action,
        string? successMessage = null)
    {
        // The generation is captured before the guard is taken, so the session checks below
        // compare against the moment the command was issued.
        var sessionGeneration = network.CaptureLiveSessionGeneration();
        lock (_typedOperActionGate)
        {
            // HashSet.Add returns false when the network is already present. This error is written
            // without an ownership check because nothing has been sent yet.
            if (!_typedOperActionsInProgress.Add(network))
            {
                buffer.AddLine(TorreTia.App.ViewModels.MessageKind.Error, "",
                    "Another typed IRC operator action is already in progress for this network.");
                return;
            }
        }

        try
        {
            // Besides the session and buffer checks, the client must still report operator status;
            // losing it cancels the command before anything is sent.
            if (!network.IsLiveSessionCurrent(sessionGeneration)
                || !network.OwnsLiveBuffer(buffer)
                || !network.Client.IsOper)
            {
                if (network.OwnsLiveBuffer(buffer))
                {
                    buffer.AddLine(TorreTia.App.ViewModels.MessageKind.Error, "",
                        $"/{commandLabel} was cancelled because the IRC session or operator state changed.");
                }

                return;
            }

            var sent = await network.TryRunLiveSessionSendAsync(sessionGeneration, action);
            if (!sent)
            {
                if (network.OwnsLiveBuffer(buffer))
                {
                    buffer.AddLine(TorreTia.App.ViewModels.MessageKind.Error, "",
                        $"/{commandLabel} was cancelled because the IRC session changed before the command completed.");
                }

                return;
            }

            // The success message is dropped when the buffer was lost during the send.
            if (!network.OwnsLiveBuffer(buffer))
                return;

            if (!string.IsNullOrEmpty(successMessage))
                buffer.AddLine(TorreTia.App.ViewModels.MessageKind.System, "", successMessage);
        }
        finally
        {
            // Runs on every path, including the early returns and any exception from the action,
            // so the network is never left marked as busy.
            lock (_typedOperActionGate)
                _typedOperActionsInProgress.Remove(network);
        }
    }

    /// <summary>
    /// Chooses the action or PRIVMSG splitter for the target. On failure it writes the splitter's
    /// error to the buffer and sets an empty list, so the out value is always assigned.
    /// </summary>
    private static bool TryGetChatChunks(
        BufferViewModel buffer, string target, string text, bool action,
        out IReadOnlyList<string> chunks)
    {
        var ok = action
            ? IrcClient.TrySplitAction(target, text, out chunks, out var error)
            : IrcClient.TrySplitPrivmsg(target, text, out chunks, out error);
        if (ok)
            return true;

        buffer.AddLine(TorreTia.App.ViewModels.MessageKind.Error, "", error);
        chunks = [];
        return false;
    }

    /// <summary>
    /// Errors go to errorBuffer and local echoes to displayBuffer. A caller may pass a generation
    /// captured earlier; otherwise it is captured now. It returns true only if every chunk was
    /// sent, and chunks already sent before a stop stay sent.
    /// </summary>
    private static async Task<bool> SendChatChunksAsync(
        NetworkViewModel network,
        BufferViewModel errorBuffer,
        BufferViewModel displayBuffer,
        string target,
        string text,
        bool action = false,
        long? expectedSessionGeneration = null)
    {
        if (!TryGetChatChunks(errorBuffer, target, text, action, out var chunks))
            return false;

        var sessionGeneration = expectedSessionGeneration ?? network.CaptureLiveSessionGeneration();
        for (var index = 0; index < chunks.Count; index++)
        {
            // Checked before each chunk, so a session or buffer change between chunks stops the
            // rest with one error line.
            if (!network.IsLiveSessionCurrent(sessionGeneration) || !network.OwnsLiveBuffer(displayBuffer))
            {
                if (network.OwnsLiveBuffer(errorBuffer))
                {
                    errorBuffer.AddLine(TorreTia.App.ViewModels.MessageKind.Error, "",
                        "Sending stopped because the IRC session or conversation changed.");
                }

                return false;
            }

            var chunk = chunks[index];
            var sent = action
                ? await network.TryRunLiveSessionSendAsync(
                    sessionGeneration,
                    () => network.Client.ActionAsync(target, chunk))
                : await network.TryRunLiveSessionSendAsync(
                    sessionGeneration,
                    () => network.Client.PrivmsgAsync(target, chunk));
            // A failed or superseded send returns without writing an error line, unlike the check
            // before it.
            if (!sent)
                return false;

            // Rechecked after the await so no echo is written for a session that changed during
            // the send.
            if (!network.IsLiveSessionCurrent(sessionGeneration) || !network.OwnsLiveBuffer(displayBuffer))
                return false;

            // Echo is written locally only when the server will not echo it back. PRIVMSG text is
            // passed through SensitiveContentMasker keyed by the buffer name, while action text is
            // shown as sent. Rank symbols are looked up only for channel buffers.
            if (!network.Client.EchoMessageEnabled)
            {
                var echo = action ? chunk : SensitiveContentMasker.MaskIfSensitive(displayBuffer.Name, chunk);
                displayBuffer.AddLine(
                    action ? TorreTia.App.ViewModels.MessageKind.Action : TorreTia.App.ViewModels.MessageKind.Chat,
                    network.Client.CurrentNick,
                    echo,
                    rankSymbol: displayBuffer.Kind == TorreTia.App.ViewModels.BufferKind.Channel
                        ? network.GetRankSymbol(displayBuffer.Name, network.Client.CurrentNick)
                        : null);
            }
        }

        return true;
    }

    /// <summary>
    /// Parses "[-m] host[:[+]port]". For example, "-m host:+6697" gives host "host", port 6697, TLS
    /// on and temporary true; a bare "host" gives port 6667 without TLS.
    /// </summary>
    private static bool TryParseServerCommand(string rest, out ServerCommandRequest request, out string error)
    {
        // Placeholder values make sure the out parameter is assigned on every failure path.
        request = new ServerCommandRequest("", 6667, false, false);
        error = "";

        var tokens = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        var temporary = false;
        // "-m" is recognised only as the first token, and any tokens after the host spec are
        // ignored.
        if (tokens.Count > 0 && tokens[0].Equals("-m", StringComparison.OrdinalIgnoreCase))
        {
            temporary = true;
            tokens.RemoveAt(0);
        }

        if (tokens.Count == 0)
        {
            error = "Usage: /server [-m] <host>[:+port]";
            return false;
        }

        var spec = tokens[0].Trim();
        var host = spec;
        var port = 6667;
        var useTls = false;
        string? portToken = null;

        if (spec.StartsWith('['))
        {
            var end = spec.IndexOf(']');
            // IndexOf returns -1 with no closing bracket and 1 for "[]"; both fail here because no
            // host lies between the brackets.
            if (end <= 1)
            {
                error = "Invalid server address.";
                return false;
            }

            host = spec[1..end];
            // After "]" only ":" may follow. "[h]:" leaves an empty port token, which falls back
            // to 6667.
            if (end + 1 < spec.Length)
            {
                if (spec[end + 1] != ':')
                {
                    error = "Invalid server address.";
                    return false;
                }

                portToken = spec[(end + 2)..];
            }
        }
        else
        {
            // An unbracketed spec is split only when it has exactly one colon and that colon is
            // not its first character; a spec with several colons stays whole as the host, with
            // the default port.
            var colon = spec.LastIndexOf(':');
            if (colon > 0 && spec.IndexOf(':') == colon)
            {
                host = spec[..colon];
                portToken = spec[(colon + 1)..];
            }
        }

        if (string.IsNullOrWhiteSpace(host))
        {
            error = "Invalid server address.";
            return false;
        }

        if (!string.IsNullOrEmpty(portToken))
        {
            // A leading "+" turns on TLS. "+" alone leaves an empty token, which fails
            // int.TryParse and is reported as an invalid port.
            if (portToken.StartsWith('+'))
            {
                useTls = true;
                portToken = portToken[1..];
            }

            if (!int.TryParse(portToken, out port) || port < 1 || port > 65535)
            {
                error = "Invalid server port.";
                return false;
            }
        }

        // The parsed pieces replace the placeholder only after every check has passed.
        request = new ServerCommandRequest(host.Trim(), port, useTls, temporary);
        return true;
    }

    /// <summary>
    /// Silly fun commands visible to the whole channel. Only allowed in a channel or query.
    /// </summary>
    private static async Task SendFunTextAsync(NetworkViewModel network, TorreTia.App.ViewModels.BufferViewModel buffer, string text)
    {
        if (buffer.Kind is not (TorreTia.App.ViewModels.BufferKind.Channel or TorreTia.App.ViewModels.BufferKind.Query))
        {
            buffer.AddLine(TorreTia.App.ViewModels.MessageKind.Error, "",
                "Fun commands can only be used in a channel or private query.");
            return;
        }

        // The target is the buffer's own name, and the same buffer receives both errors and the
        // echo.
        await SendChatChunksAsync(network, buffer, buffer, buffer.Name, text);
    }

    private static async Task SendFunActionAsync(NetworkViewModel network, TorreTia.App.ViewModels.BufferViewModel buffer, string text)
    {
        if (buffer.Kind is not (TorreTia.App.ViewModels.BufferKind.Channel or TorreTia.App.ViewModels.BufferKind.Query))
        {
            buffer.AddLine(TorreTia.App.ViewModels.MessageKind.Error, "",
                "Fun commands can only be used in a channel or private query.");
            return;
        }

        // Same as SendFunTextAsync, except the text is sent and echoed as an action.
        await SendChatChunksAsync(network, buffer, buffer, buffer.Name, text, action: true);
    }

    /// <summary>
    /// Sends a remote-service control message TO the given service nick. Errors go to
    /// `errorBuffer`. When the services reply setting asks for a dedicated query, the
    /// outgoing line is shown in the service's query buffer, which is created if needed.
    /// </summary>
    private static async Task SendToServiceAsync(
        NetworkViewModel network,
        TorreTia.App.ViewModels.BufferViewModel errorBuffer,
        string serviceNick,
        string text)
    {
        // Only the session is checked before sending; errorBuffer ownership is checked just when
        // an error has to be written.
        var sessionGeneration = network.CaptureLiveSessionGeneration();
        if (!network.IsLiveSessionCurrent(sessionGeneration))
        {
            if (network.OwnsLiveBuffer(errorBuffer))
            {
                errorBuffer.AddLine(TorreTia.App.ViewModels.MessageKind.Error, "",
                    $"/{serviceNick.ToLowerInvariant()} was not sent because the IRC session is no longer active.");
            }

            return;
        }

        // The wire target can differ from serviceNick, but the mirrored query buffer is looked up
        // by serviceNick.
        var wireTarget = network.ResolveServicesTarget(serviceNick);
        var sent = await network.TryRunLiveSessionSendAsync(
            sessionGeneration,
            () => network.Client.PrivmsgAsync(wireTarget, text));
        if (!sent)
        {
            if (network.OwnsLiveBuffer(errorBuffer))
            {
                errorBuffer.AddLine(TorreTia.App.ViewModels.MessageKind.Error, "",
                    $"{serviceNick} command was not sent because the IRC session changed. Try again on the current connection.");
            }

            return;
        }

        // Mirror the outgoing message into the service's query buffer when settings ask
        // for it and this session still owns that buffer.
        if (NoticeRoutingService.ShowOutgoingServiceCommandInDedicatedQuery(
                AppSettings.Instance.ServicesReplyDestination))
        {
            // The query buffer is fetched or created whenever the setting asks for it, even when
            // server echo means no line is written to it here.
            var queryBuffer = network.GetOrCreateBuffer(serviceNick, TorreTia.App.ViewModels.BufferKind.Query);
            if (!network.Client.EchoMessageEnabled && network.OwnsLiveBuffer(queryBuffer))
            {
                queryBuffer.AddLine(
                    TorreTia.App.ViewModels.MessageKind.Chat,
                    network.Client.CurrentNick,
                    SensitiveContentMasker.MaskIfSensitive(serviceNick, text));
            }
        }
    }

    /// <summary>Sends MODE ±flags in batches (≤4 targets each) to avoid IRCd limits and flood.</summary>
    private static async Task ApplyChannelModesAsync(
        NetworkViewModel network,
        BufferViewModel buffer,
        string cmd,
        char flag,
        bool adding,
        string rest)
    {
        string channel;
        IEnumerable<string> nickTokens;
        var first = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A first token that the client recognises as a channel name is taken as the channel;
        // otherwise the current buffer must itself be a channel.
        if (first.Length > 0 && first[0].Length > 0 && network.Client.IsChannelName(first[0]))
        {
            channel = first[0];
            nickTokens = first.Skip(1);
        }
        else
        {
            if (buffer.Kind != TorreTia.App.ViewModels.BufferKind.Channel)
            {
                buffer.AddLine(TorreTia.App.ViewModels.MessageKind.Error, "",
                    $"Usage: /{cmd} [#channel] <nick> [nick2 ...]");
                return;
            }

            channel = buffer.Name;
            nickTokens = first;
        }

        var nicks = nickTokens.ToList();
        if (nicks.Count == 0)
        {
            buffer.AddLine(TorreTia.App.ViewModels.MessageKind.Error, "",
                $"Usage: /{cmd} [#channel] <nick> [nick2 ...]");
            return;
        }

        // For example, six nicks with flag 'o' and adding true send "MODE #c +oooo a b c d" and
        // then "MODE #c +oo e f".
        const int batchSize = 4;
        var sessionGeneration = network.CaptureLiveSessionGeneration();
        for (var i = 0; i < nicks.Count; i += batchSize)
        {
            // Checked before each batch and again after each send; a break stops the remaining
            // batches, while batches already sent stay applied.
            if (!network.IsLiveSessionCurrent(sessionGeneration))
            {
                if (network.OwnsLiveBuffer(buffer))
                {
                    buffer.AddLine(TorreTia.App.ViewModels.MessageKind.Error, "",
                        $"/{cmd} stopped because the IRC session changed.");
                }

                break;
            }

            var batch = nicks.Skip(i).Take(batchSize).ToList();
            // One flag letter is repeated per nick in the batch, so the flags and the nicks line
            // up one to one.
            var flags = new string(flag, batch.Count);
            var sent = await network.TryRunLiveSessionSendAsync(
                sessionGeneration,
                () => network.Client.SendRawAsync($"MODE {channel} {(adding ? '+' : '-')}{flags} {string.Join(' ', batch)}"));
            if (!sent)
            {
                if (network.OwnsLiveBuffer(buffer))
                {
                    buffer.AddLine(TorreTia.App.ViewModels.MessageKind.Error, "",
                        $"/{cmd} stopped because the IRC session changed.");
                }

                break;
            }

            if (!network.IsLiveSessionCurrent(sessionGeneration))
            {
                if (network.OwnsLiveBuffer(buffer))
                {
                    buffer.AddLine(TorreTia.App.ViewModels.MessageKind.Error, "",
                        $"/{cmd} stopped because the IRC session changed.");
                }

                break;
            }
        }
    }

    /// <summary>
    /// Adds "#" only when the client does not already treat the name as a channel, so "foo" becomes
    /// "#foo" and "#foo" stays unchanged.
    /// </summary>
    private static string NormalizeChannelName(IrcClient client, string name) =>
        client.IsChannelName(name) ? name : "#" + name;
}
