/*
 * Builds the channel "Scan" menu and runs the scans it offers from the main window: a reply-paced
 * WHOIS scan for bad channels, a join-message scan that uses a separate probe nick, and a
 * clone-scan window. Each scan reads its state from NetworkViewModel and writes progress lines
 * into the channel buffer or a dedicated scan buffer. The bad-channel scan gives its live window
 * to a BadChannelScanSession, which receives progress events and review actions while the scan
 * task runs. The join scan connects a separate client under a short random nick, listens for 30
 * seconds after sending JOIN, and retries only when joining timed out. Moderation actions
 * recapture the live-session generation and check it again before each send, and clone groups bind
 * their buttons through per-group context objects.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;
using WpfFontStyle = System.Windows.FontStyle;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfMouse = System.Windows.Input.Mouse;
namespace TorreTia.App.Views;

public partial class MainWindow
{
    /// <summary>
    /// Runs the manual bad-channel scan in four stages: check that a profile has rules, count
    /// eligible users, ask the user to confirm with a time estimate, then run the scan while a live
    /// results window is open. Both early exits show an information box and start nothing. Once the
    /// user confirms, the scan is review-only: this method only reports results, and any punishment
    /// comes from the window's review actions.
    /// </summary>
    private async Task RunBadChannelScanAsync(NetworkViewModel net, BufferViewModel buf, string channel)
    {
        // The profile-source text is read first because both the "not configured" message and the
        // confirmation dialog show it.
        var profileSource = net.GetBadChannelScanProfileSource(channel);
        if (!net.IsBadChannelScanConfigured(channel))
        {
            MessageBox.Show(this, "Effective profile: " + profileSource + "\n\nNo enabled Bad Channel List or Channel Combination Flag rules were found in this profile. Under Default Protection, configured rules apply automatically to channels without a specific override. Open Channel Protection → Censor / Filter and enable the desired rules, then Apply changes or Save & close. A channel override takes precedence over Default Protection.",
                "Bad Channel Scan", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Counts split users into eligible ones, known IRC operators and users whose operator
        // status is unknown; only Eligible decides whether the scan can run.
        var counts = net.GetBadChannelScanCounts(channel);
        if (counts.Eligible == 0)
        {
            // When nobody is eligible, the message depends on whether operators or unknown-status
            // users were excluded or the channel simply has no other users.
            var suppressed = counts.KnownOper + counts.UnknownOper;
            MessageBox.Show(this,
                suppressed > 0
                    ? $"There are no eligible users to scan. {counts.KnownOper} known IRC operator(s) and {counts.UnknownOper} user(s) whose IRCop status is not yet known were excluded for safety. A WHO/WHOIS status refresh is needed before they become eligible."
                    : "There are no other users to scan in this channel.",
                "Bad Channel Scan", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The estimate allows 1.1 seconds per user. For example, 100 eligible users give 110 s,
        // which rounds up to 2 minutes.
        var estimateSeconds = (int)Math.Ceiling(counts.Eligible * 1.1);
        var estimateMinutes = Math.Max(1, (int)Math.Ceiling(estimateSeconds / 60.0));
        // Fewer than 40 users get a fixed label. Otherwise the range runs from the rounded minutes
        // to the larger of minutes + 1 and minutes × 1.8 rounded up: 2 minutes gives "roughly 2–4
        // minutes", and 40 users (44 s) give "roughly 1–2 minutes".
        var estimateLabel = counts.Eligible < 40
            ? "usually under a minute"
            : $"roughly {estimateMinutes}–{Math.Max(estimateMinutes + 1, (int)Math.Ceiling(estimateMinutes * 1.8))} minutes, depending on the server";
        var suppressedText = $"\n\nKnown IRC operators excluded: {counts.KnownOper}. " +
                             $"Of the eligible users, {counts.UnknownOper} have unknown operator status; " +
                             "their status will be checked by completed WHOIS before any action.";
        var answer = MessageBox.Show(this,
            $"Protection profile: {profileSource}\n\n" +
            $"Scan {counts.Eligible} current user(s) in {channel} using its effective bad-channel and channel-combination rules?\n\n" +
            $"TorreTia will use reply-paced WHOIS: it sends one quiet WHOIS, waits for that reply, then moves to the next user. This should take {estimateLabel}. " +
            "This is deliberately slower so large scans are much less likely to trigger IRC-server WHOIS throttling. Known IRC operators are excluded. Unknown operator status is checked from the completed WHOIS before any enforcement. This manual scan is ALWAYS review-only, even if Channel Protection is in Enforce mode. No one is punished without selecting matches and confirming Warn, Kick or Ban + Kick." + suppressedText,
            "Bad Channel Scan", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer other than Yes, including closing the box, stops here before a scan id or
        // cancellation source is created.
        if (answer != MessageBoxResult.Yes) return;

        // Interlocked.Increment gives each run a new, increasing id. The same id goes to both the
        // session and ScanChannelForBadChannelsAsync, so the two refer to the same run.
        long scanId = Interlocked.Increment(ref _badChannelScanSequence);
        // The source is shared with the session so the window's Cancel button can stop the scan.
        // The outer finally disposes it only after the scan task and its catch blocks have
        // completed.
        var cancellation = new CancellationTokenSource();
        try
        {
            var patterns = net.GetBadChannelScanPatterns(channel);
            var ruleCounts = net.GetBadChannelScanRuleCounts(channel);
            var results = new BadChannelScanWindow(channel, counts.Eligible, counts.KnownOper, 0,
                    ruleCounts.BadChannel, ruleCounts.ChannelCombination)
            { Owner = this };
            // The session holds everything the window's event handlers need, so those handlers
            // keep working after this method returns.
            var session = new BadChannelScanSession
            {
                cancellation = cancellation, net = net, channel = channel, resultsWindow = results,
                patterns = patterns, scanId = scanId, owner = this
            };
            // CancelRequested and the progress subscription are removed in the inner finally. The
            // review, list, settings and Closed handlers stay attached, so the window can still be
            // used to act on matches after scanning stops.
            results.CancelRequested += session.CancelScan;
            results.ReviewActionRequested += session.ApplyManualActionAsync;
            results.BadChannelListRequested += session.EditScanList;
            results.ProtectionSettingsRequested += session.OpenChannelProtection;
            net.BadChannelScanProgressChanged += session.OnScanProgressChanged;
            results.Closed += session.ResultsWindow_Closed;
            results.Show();
            // This start line goes to the channel buffer, not the results window, so the channel
            // history records the scan.
            buf.AddLine(MessageKind.System, "", $"*** Bad-channel scan started: profile {profileSource}; {counts.Eligible} candidate(s) using reply-paced WHOIS; known IRCops excluded, operator status checked; results are review-only.");

            try
            {
                // The scan reports each nick it queues through session.OnNickQueued. Its returned
                // status carries the counts and the flags that pick the summary below.
                var status = await net.ScanChannelForBadChannelsAsync(channel, scanId, session.OnNickQueued, cancellation.Token);
                // FinishQueueing is called here without an IsClosed check, unlike the catch paths
                // below.
                results.FinishQueueing(status.CheckedOrQueued, status.Skipped, status.SkippedUnknownOper, status.PendingSkipped, status.Cancelled, status.OutputStalled);
                // Messages are chosen in priority order: an output stall first, then cancellation,
                // then normal completion with the skipped counts.
                buf.AddLine(MessageKind.System, "", status.OutputStalled
                    ? $"*** Bad-channel scan stopped after {status.CheckedOrQueued} check(s) because the IRC server did not answer three WHOIS requests in a row. This usually means WHOIS throttling; try again later."
                    : status.Cancelled
                    ? $"*** Bad-channel scan cancelled after {status.CheckedOrQueued} WHOIS check(s)."
                    : $"*** Bad-channel scan finished {status.CheckedOrQueued} WHOIS check(s). Skipped {status.Skipped} IRC operator(s), {status.SkippedUnknownOper} unknown-oper-status user(s), and {status.PendingSkipped} already-pending check(s). Live results are shown in the Bad Channel Scan window.");
            }
            catch (OperationCanceledException)
            {
                // When the scan throws instead of returning a status, the window is given zero
                // checks, the pre-scan operator counts as skipped, and is marked cancelled, unless
                // the user has already closed it.
                if (!results.IsClosed) results.FinishQueueing(0, counts.KnownOper, counts.UnknownOper, 0, cancelled: true);
                buf.AddLine(MessageKind.System, "", "*** Bad-channel scan cancelled.");
            }
            catch (Exception ex)
            {
                // Any other exception is reported the same way in the window, and only its message
                // reaches the channel buffer.
                if (!results.IsClosed) results.FinishQueueing(0, counts.KnownOper, counts.UnknownOper, 0, cancelled: true);
                buf.AddLine(MessageKind.System, "", "*** Bad-channel scan stopped: " + ex.Message);
            }
            finally
            {
                // Unsubscribing from the view-model event stops progress reaching this session
                // after the run. An attached handler also keeps the session reachable for as long
                // as the view model exists.
                results.CancelRequested -= session.CancelScan;
                net.BadChannelScanProgressChanged -= session.OnScanProgressChanged;
            }
        }
        finally
        {
            cancellation.Dispose();
        }
    }
    /// <summary>
    /// True for a non-blank nick that starts with '*' or that IsJoinScanServiceNick accepts. A null
    /// or whitespace nick returns false.
    /// </summary>
    private static bool IsTextToSpeechServiceOrZncSender(string nick, string networkName)
        => !string.IsNullOrWhiteSpace(nick) && (nick.StartsWith('*') || IsJoinScanServiceNick(nick, networkName));

    /// <summary>
    /// Matches against a fixed case-insensitive list of common services nicks, plus the services
    /// nick that NetworkServicesCatalog gives for this network name. The set is rebuilt on every
    /// call, so catalogue changes are picked up at once.
    /// </summary>
    private static bool IsJoinScanServiceNick(string nick, string networkName)
    {
        if (string.IsNullOrWhiteSpace(nick)) return false;
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NickServ", "ChanServ", "MemoServ", "OperServ", "HostServ", "BotServ", "HelpServ",
            "Global", "StatServ", "RootServ", "InfoServ", "SaslServ", "HOPM", "Q", "X"
        };
        var services = NetworkServicesCatalog.Resolve(networkName);
        if (!string.IsNullOrWhiteSpace(services.ServicesNick)) known.Add(services.ServicesNick);
        return known.Contains(nick);
    }

    /// <summary>
    /// Random.Shared.Next's upper bound is exclusive, so the suffix runs from 1000 to 9998 and the
    /// nick is always 12 characters, such as "MossScan1234".
    /// </summary>
    private static string MakeJoinScanNick() => "MossScan" + Random.Shared.Next(1000, 9999);

    /// <summary>
    /// Allows nicks of 1–30 characters made only of printable ASCII from '!' to '~', excluding the
    /// four characters listed.
    /// </summary>
    private static bool IsReasonableJoinScanNick(string nick)
    {
        if (string.IsNullOrWhiteSpace(nick) || nick.Length > 30) return false;
        // Avoid path/channel-looking nicks and IRC syntax characters that would break NICK/JOIN.
        return nick.All(ch => !char.IsWhiteSpace(ch) && ch != ',' && ch != ':' && ch != '#' && ch != '&' && ch >= '!' && ch <= '~');
    }

    /// <summary>
    /// Appends "_" while keeping the result at 30 characters or fewer. "MossScan1234" becomes
    /// "MossScan1234_", and a 30-character nick keeps its first 29 characters before the
    /// underscore.
    /// </summary>
    private static string MakeJoinScanAltNick(string nick) => nick.Length < 30 ? nick + "_" : nick[..29] + "_";

    /// <summary>
    /// Connects a separate probe client to the network, joins the channel, and records private
    /// messages, notices, invites and channel messages that arrive in the following 30 seconds.
    /// Results go to both the scan window and a "Probe:" scan buffer. Only a join timeout triggers
    /// another attempt; every other outcome ends the scan with a summary line.
    /// </summary>
    private async Task RunJoinMessageScanAsync(NetworkViewModel net, BufferViewModel buf, string channel)
    {
        var networkName = net.Name;
        // This one value sets the observation window, the text of the status messages, and the
        // release delay in the outer finally (30 + 5 = 35).
        const int defaultProbeSeconds = 30;
        var reusedProtectionActor = false;
        // The lifecycle token ties the scan buffer and the client to this scan. Once it is
        // cancelled, ProbeLine drops all lines and the wait loops stop.
        var lifecycle = SessionLifecycleToken.Create("JoinMessageScan", net.Name, net.Host, net.Port);
        var scanBuffer = net.EnsureLifecycleBuffer($"Probe: {channel}", BufferKind.Scan, lifecycle, lifecycle.Generation);
        scanBuffer.AddLine(MessageKind.System, "", $"Join Message Scan on {channel}: listening for join-triggered non-Services private messages or relevant channel messages…");
        var window = new JoinMessageScanWindow(channel) { Owner = this };
        // Each moderation request from the window is passed to HandleJoinScanModerationAsync
        // together with this scan's buffer and channel.
        window.ModerationRequested += (action, result) => HandleJoinScanModerationAsync(window, net, scanBuffer, channel, action, result);
        window.Show();

        // The client can be null here. RunProbeSessionAsync then returns at once, and the
        // EnsurePermanentClient check below decides whether the scan can start.
        IrcClient? client = net.AcquirePermanentClientForLifecycle(lifecycle, reserveSession: true);
        var ownsClientSession = true;
        // Every later handler and loop compares against this generation, so lines and waits from a
        // replaced live session are ignored.
        var generation = net.CaptureLiveSessionGeneration();
        var nick = MakeJoinScanNick();
        // Written by each probe attempt and read by the retry loop and the final summary; its
        // exact wording decides whether another attempt runs.
        string? fallbackReason = null;

        // Adds one finding to the window and the scan buffer. A blank nick is shown as
        // "(unknown)". A channel notice with neither nick nor host is dropped, which filters out
        // server-origin notices.
        void AddResult(string source, string? sourceNick, string? userHost, string detail, string? liveChannel = null, bool surface = false)
        {
            var normalizedNick = string.IsNullOrWhiteSpace(sourceNick) ? "(unknown)" : sourceNick.Trim();
            if (string.IsNullOrWhiteSpace(sourceNick) && string.IsNullOrWhiteSpace(userHost) && string.Equals(source, "Channel notice", StringComparison.OrdinalIgnoreCase))
                return;

            // Findings are labelled with the channel they came from when one is given, and with
            // the probed channel otherwise.
            var displayChannel = string.IsNullOrWhiteSpace(liveChannel) ? channel : liveChannel.Trim();
            window.AddResult(normalizedNick, userHost?.Trim() ?? "", $"[{DateTimeOffset.Now:HH:mm:ss}] {displayChannel} · {source}: {detail}");

            // The two bullet styles only change the indentation of the buffer line.
            var bullet = surface ? "• " : "  • ";
            scanBuffer.AddLine(MessageKind.System, "", $"{bullet}{source} from {(normalizedNick == "(unknown)" ? "unknown sender" : $"{normalizedNick} ({userHost?.Trim()})")}: {detail}");
        }

        // Runs one connect, join and observe attempt on the current client. It resets
        // fallbackReason at the start and leaves in it the reason the attempt ended, which the
        // caller reads.
        async Task RunProbeSessionAsync(bool initialSession)
        {
            // When no client could be acquired, the attempt returns with fallbackReason unchanged.
            if (client == null) return;
            lifecycle.ThrowIfInvalid();

            var activeClient = client;
            PluginEventResult triggerHookResult;
            var triggerHandled = false;
            bool joinedProbe = false;
            bool joinAttempted = false;
            bool nickInUse = false;
            fallbackReason = null;
            string? lastIrcError = null;
            try
            {
                // The probe uses its own nick and the network's TLS, password and SASL settings.
                // The username falls back to StartupConfig.IrcUsername when the network has none.
                activeClient.Configure(net.Host, net.Port, nick, net.Network.Username ?? StartupConfig.IrcUsername, net.Network.Password, net.Network.Tls, net.Network.SaslUsername, net.Network.SaslPassword, net.Network.SaslSmartSaslEnabled);

                // Parses each raw line the client reports. Lines are skipped once the lifecycle is
                // cancelled, the client is no longer owned, or the live session has changed.
                void ProbeLine(string raw)
                {
                    if (lifecycle.IsCancelled || !net.OwnsClient(activeClient) || !net.IsLiveSessionCurrent(generation)) return;
                    if (!IrcLineParser.TryParse(raw, out var command, out var p, out var trailing, out var from)) return;
                    // 001 is the IRC welcome numeric. JOIN is sent at that point, and
                    // joinAttempted is enough for the wait loop to treat the probe as joined; no
                    // JOIN echo is awaited.
                    if (string.Equals(command, "001", StringComparison.OrdinalIgnoreCase))
                    {
                        activeClient.SendQuiet($"JOIN {channel}");
                        joinAttempted = true;
                        buf.AddLine(MessageKind.System, "", $"  • Joined {channel}; observing for {defaultProbeSeconds} seconds");
                        return;
                    }
                    // 433 is the IRC "nickname in use" numeric. The wait loop ends the attempt
                    // when it sees this flag and no error has been recorded.
                    if (string.Equals(command, "433", StringComparison.OrdinalIgnoreCase))
                    {
                        nickInUse = true;
                        return;
                    }
                    // A server ERROR line is saved as the reason, and the wait loop ends the
                    // attempt on it.
                    if (string.Equals(command, "ERROR", StringComparison.OrdinalIgnoreCase))
                    {
                        lastIrcError = MircTextFormatter.StripFormatting(trailing ?? raw);
                        return;
                    }

                    var sourceNick = from?.Nick;
                    // When the server echoes a JOIN for a variant of the probe nick, such as
                    // "MossScan1234_", that variant becomes the nick. Later filtering and retries
                    // then use it.
                    if (string.Equals(command, "JOIN", StringComparison.OrdinalIgnoreCase)
                        && sourceNick?.StartsWith(nick + "_", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        nick = sourceNick;
                        return;
                    }
                    // Lines from an underscore variant of the probe nick are treated as the
                    // probe's own, and the next check drops them.
                    if (sourceNick != null && sourceNick.StartsWith(nick + "_", StringComparison.OrdinalIgnoreCase)) sourceNick = nick;
                    if (!string.IsNullOrWhiteSpace(sourceNick) && string.Equals(sourceNick, nick, StringComparison.OrdinalIgnoreCase)) return;
                    // Builds "user@host" when the prefix has a user part, and otherwise the bare
                    // host or an empty string.
                    var sourceHost = from?.User is { Length: > 0 } user ? user + "@" + from.Host : (from?.Host ?? "");

                    // Private messages go through the OnMessage script hook first. A handled
                    // result stops processing, and CTCP VERSION requests are ignored so the
                    // probe's own client traffic creates no findings.
                    if (string.Equals(command, "PRIVMSG", StringComparison.OrdinalIgnoreCase) && p.Count >= 1 && trailing != null)
                    {
                        var dest = p[0];
                        var text = MircTextFormatter.StripFormatting(trailing);
                        triggerHookResult = ScriptManager.RunIrcHook(net.Network.Name, OnMessageHookName, net.Nick, sourceNick, dest, text, sourceHost, raw);
                        triggerHandled = triggerHookResult.Handled;
                        ApplyScriptCommands(net, buf, triggerHookResult.Commands);
                        if (!string.IsNullOrWhiteSpace(triggerHookResult.OutputMessage))
                            buf.AddLine(MessageKind.System, "", $"[{triggerHookResult.OutputLevel ?? "script"}] {triggerHookResult.OutputMessage}");
                        if (triggerHandled) return;
                        if (IrcLineParser.TryParseCtcp(raw, out var ctcpCommand, out var ctcpArgument) && ctcpCommand.Equals("VERSION", StringComparison.OrdinalIgnoreCase))
                            return;

                        // Ignore the normal expected non-trigger events in the probe channel: the joiner's own post-join
                        // chat/names activity and service notices. Services messages remain in the channel buffer below
                        // when they are relevant to the channel, but do not create Join Message Scan results.
                        if (string.Equals(dest, channel, StringComparison.OrdinalIgnoreCase))
                        {
                            // Every PRIVMSG to the probed channel returns here. Only those from
                            // senders who are neither services nor '*'-prefixed become "Channel
                            // message" findings.
                            if (!IsJoinScanServiceNick(sourceNick, networkName) && !IsTextToSpeechServiceOrZncSender(sourceNick, networkName))
                                AddResult("Channel message", sourceNick, sourceHost, $"{dest}: {text}");
                            return;
                        }
                        // Messages addressed to any other '#' or '&' channel are dropped. Only
                        // direct messages from non-service senders are recorded.
                        if (!dest.StartsWith("#", StringComparison.Ordinal) && !dest.StartsWith("&", StringComparison.Ordinal))
                        {
                            if (!IsJoinScanServiceNick(sourceNick, networkName) && !IsTextToSpeechServiceOrZncSender(sourceNick, networkName))
                                AddResult("Private message", sourceNick, sourceHost, text);
                        }
                    }
                    else if (string.Equals(command, "NOTICE", StringComparison.OrdinalIgnoreCase) && trailing != null)
                    {
                        // Notices to other channels are dropped. Notices to the probed channel are
                        // recorded whatever the sender, while private notices must come from a
                        // non-service sender. The && binds before the ||.
                        var dest = p.Count > 0 ? p[0] : null;
                        var text = MircTextFormatter.StripFormatting(trailing);
                        var isChannel = dest != null && (dest.StartsWith("#", StringComparison.Ordinal) || dest.StartsWith("&", StringComparison.Ordinal));
                        if (isChannel && !string.Equals(dest, channel, StringComparison.OrdinalIgnoreCase))
                            return;
                        if (isChannel
                            || !IsJoinScanServiceNick(sourceNick, networkName)
                            && !IsTextToSpeechServiceOrZncSender(sourceNick, networkName))
                            AddResult(isChannel ? "Channel notice" : "Private notice", sourceNick, sourceHost, isChannel ? $"{dest}: {text}" : text);
                    }
                    else if (string.Equals(command, "INVITE", StringComparison.OrdinalIgnoreCase) && trailing != null)
                    {
                        // Invites are always recorded; the trailing text is taken as the invited
                        // channel.
                        AddResult("Invite", sourceNick, sourceHost, "invites to " + MircTextFormatter.StripFormatting(trailing));
                    }
                }

                // Both handlers are attached before ConnectAsync, so the 001 welcome line cannot
                // arrive before ProbeLine is listening.
                activeClient.PrivateLineReceived += ProbeLine;
                activeClient.Error += OnError;
                void OnError(ClientErrorEventArgs error)
                {
                    lastIrcError = MircTextFormatter.StripFormatting(error.Message);
                    buf.AddLine(MessageKind.System, "", $"  • IRC error during probe: {lastIrcError}");
                }

                try
                {
                    if (!initialSession)
                    {
                        buf.AddLine(MessageKind.System, "", "  • Connection dropped; rejoining with the same short probe nick");
                    }
                    else
                    {
                        buf.AddLine(MessageKind.System, "", $"  • Connecting as {nick} with a {defaultProbeSeconds}-second probe window");
                    }
                    // After connecting, the ownership and generation checks run again, because the
                    // session may have been replaced while the connection was being made.
                    await activeClient.ConnectAsync();
                    if (lifecycle.IsCancelled || !net.OwnsClient(activeClient) || !net.IsLiveSessionCurrent(generation))
                    {
                        fallbackReason = "The scan session was replaced.";
                        return;
                    }
                    // Runs the OnConnect script hook with the probe nick, and applies any commands
                    // or output it returns to the channel buffer.
                    triggerHookResult = ScriptManager.RunIrcHook(networkName, OnConnectHookName, nick, nick, "", "");
                    ApplyScriptCommands(net, buf, triggerHookResult.Commands);
                    if (!string.IsNullOrWhiteSpace(triggerHookResult.OutputMessage))
                        buf.AddLine(MessageKind.System, "", $"  • [{triggerHookResult.OutputLevel ?? "script"}] {triggerHookResult.OutputMessage}");

                    // Polls every 75 ms for up to 20 s while waiting for the join. A nick
                    // conflict, a recorded error or a started join ends the wait.
                    var connectStarted = DateTimeOffset.UtcNow;
                    while (!joinedProbe && (DateTimeOffset.UtcNow - connectStarted).TotalSeconds < 20 && !lifecycle.IsCancelled && net.IsLiveSessionCurrent(generation) && net.OwnsClient(activeClient))
                    {
                        if (nickInUse && lastIrcError == null)
                        {
                            fallbackReason = $"Nick {nick} was already in use ({defaultProbeSeconds}-second probe window ended).";
                            break;
                        }
                        if (lastIrcError != null)
                        {
                            fallbackReason = lastIrcError;
                            break;
                        }
                        // Once JOIN has been sent, the probe watches for the full 30 s in 250 ms
                        // steps. It stops early only if the lifecycle, the generation or the
                        // client ownership changes.
                        if (joinAttempted)
                        {
                            joinedProbe = true;
                            var observeEnded = System.Diagnostics.Stopwatch.StartNew();
                            while (observeEnded.ElapsedMilliseconds < TimeSpan.FromSeconds(defaultProbeSeconds).TotalMilliseconds && !lifecycle.IsCancelled && net.IsLiveSessionCurrent(generation) && net.OwnsClient(activeClient))
                                await Task.Delay(250);
                            // This text contains "second probe window completed", which both the
                            // block below and the final summary treat as a normal finish.
                            if (!lifecycle.IsCancelled && net.IsLiveSessionCurrent(generation) && net.OwnsClient(activeClient))
                            {
                                fallbackReason = $"Judged join messages after {defaultProbeSeconds}-second probe window completed.";
                            }
                            else if (fallbackReason == null)
                            {
                                fallbackReason = "The scan session ended.";
                            }
                            break;
                        }
                        await Task.Delay(75);
                    }
                    if (fallbackReason?.Contains("second probe window completed", StringComparison.OrdinalIgnoreCase) != true)
                    {
                        // Only a wait that ran the full 20 s with no other reason while the
                        // session is still current is labelled a join timeout. That is the
                        // exact text the retry loop matches.
                        if (fallbackReason == null && connectStarted <= DateTimeOffset.UtcNow.AddSeconds(-20) && !lifecycle.IsCancelled && net.IsLiveSessionCurrent(generation) && net.OwnsClient(activeClient))
                        {
                            fallbackReason = $"Nick {nick} could not be joined before timing out after 20s.";
                        }
                        else if (fallbackReason == null && connectStarted < DateTimeOffset.UtcNow.AddSeconds(-20))
                        {
                            // Reached when 20 s have passed with no reason but the lifecycle was
                            // cancelled or the session or client is no longer current. This text
                            // lacks the retry phrase, so no retry follows.
                            fallbackReason = $"Scan was cancelled by the IRC connection while waiting for JOIN; probe window covered the first {defaultProbeSeconds} seconds.";
                        }
                        else if (fallbackReason == null)
                        {
                            // Covers a wait loop that stopped before 20 s without setting any
                            // reason, for example because the session changed early.
                            fallbackReason = "The scan session ended.";
                        }
                    }
                    // A failed attempt on a still-current session pauses 700 ms before returning,
                    // so a retry does not reconnect straight away.
                    if (!joinedProbe && !lifecycle.IsCancelled && net.IsLiveSessionCurrent(generation) && net.OwnsClient(activeClient))
                    {
                        buf.AddLine(MessageKind.System, "", $"  • {fallbackReason}; waiting briefly before retrying with the same probe nick.");
                        await Task.Delay(700);
                    }
                }
                finally
                {
                    // The handlers are detached so a later attempt on the same client object does
                    // not also run this attempt's ProbeLine and OnError.
                    activeClient.PrivateLineReceived -= ProbeLine;
                    activeClient.Error -= OnError;
                    nickInUse = false;
                    lastIrcError = null;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it reaches the caller and skips the retry loop.
                throw;
            }
            catch (Exception ex) when (IsTransientJoinScanTimeout(ex))
            {
                // Neither timeout message contains "could not be joined before timing out", so a
                // connection timeout ends the scan after the pause instead of retrying.
                if (!joinedProbe)
                {
                    fallbackReason = $"Join Scan lost the IRC connection before JOIN; probe window covered the first {defaultProbeSeconds} seconds: ({ex.Message})";
                }
                else
                {
                    fallbackReason = $"Join Scan lost the IRC connection during the {defaultProbeSeconds}-second probe window: {ex.Message}";
                }
                if (!lifecycle.IsCancelled && net.IsLiveSessionCurrent(generation) && net.OwnsClient(activeClient))
                {
                    buf.AddLine(MessageKind.System, "", $"  • {fallbackReason}; waiting briefly before retrying with the same probe nick.");
                    await Task.Delay(700);
                }
            }
            catch (Exception ex) when (net.OwnsClient(activeClient) && net.IsLiveSessionCurrent(generation))
            {
                // Other exceptions are caught only while the client is still owned and the session
                // is current; otherwise they propagate out of the scan after the outer finally
                // runs.
                fallbackReason = "Scan session ended unexpectedly: " + ex.Message;
                buf.AddLine(MessageKind.System, "", $"  • {fallbackReason}");
                return;
            }
        }

        try
        {
            // The permanent client must be available before the first attempt; if it is not, the
            // scan stops with a message in the scan buffer.
            if (!net.EnsurePermanentClient(reserveSession: true))
            {
                scanBuffer.AddLine(MessageKind.System, "", "*** Join scan could not start because no permanent IRC client is available.");
                return;
            }

            await RunProbeSessionAsync(initialSession: true);

            // Retries continue only while the last reason is the 20-second join timeout and the
            // lifecycle and the session are still current.
            while (fallbackReason != null && !lifecycle.IsCancelled && net.IsLiveSessionCurrent(generation) &&
                fallbackReason.Contains("could not be joined before timing out", StringComparison.OrdinalIgnoreCase))
            {
                // Checked at the start of each retry so that a closed window, a shutting-down
                // network or a new generation stops retrying before reconnecting.
                if (generation != net.CaptureLiveSessionGeneration() || net.IsClosing || lifecycle.IsCancelled)
                {
                    scanBuffer.AddLine(MessageKind.System, "", $"  • Scan window closed while retrying {nick}.");
                    break;
                }

                // The reserved session is released and a fresh client acquired, and the generation
                // is recaptured so later checks compare against the new session.
                if (ownsClientSession)
                {
                    net.ReleaseManualJoinScanSession(reusedProtectionActor);
                    client = net.AcquirePermanentClientForLifecycle(lifecycle, reserveSession: true);
                    if (client == null)
                    {
                        scanBuffer.AddLine(MessageKind.System, "", "*** Scan could not reacquire a permanent client for retry.");
                        return;
                    }
                    ownsClientSession = true;
                    generation = net.CaptureLiveSessionGeneration();
                }

                scanBuffer.AddLine(MessageKind.System, "", $"  • Attempt to JOIN {channel} as {nick} again; will keep trying for 30s before pausing.");
                await RunProbeSessionAsync(initialSession: false);
            }

            // The summary line depends on the outcome: the user cancelled, the scan ended for a
            // reason other than a completed window, or the probe window completed.
            if (lifecycle.IsCancelled)
            {
                scanBuffer.AddLine(MessageKind.System, "", "*** Scan cancelled by user.");
            }
            else if (fallbackReason != null && !fallbackReason.Contains("second probe window completed", StringComparison.OrdinalIgnoreCase))
            {
                scanBuffer.AddLine(MessageKind.System, "", $"  • Unable to complete an extended scan: {fallbackReason}");
            }
            else
            {
                scanBuffer.AddLine(MessageKind.System, "", "  • Join Message Scan ended after the extended probe attempt.");
            }
            // The count and the closed state are read before FinishProbeAsync, so the final line
            // describes what the probe itself collected.
            var listedResults = window.ResultCount;
            var closedDuringProbe = window.IsClosed;
            await window.FinishProbeAsync(channel);
            scanBuffer.AddLine(MessageKind.System, "", listedResults == 0
                ? (closedDuringProbe
                    ? "*** Scan ended before the probe join could be completed."
                    : "*** No messages or private notices were triggered by the probe join.")
                : $"*** Scan complete: {listedResults} item(s) listed.");
        }
        finally
        {
            // A cancelled scan releases its session with no extra argument. Otherwise
            // defaultProbeSeconds + 5, which is 35, is passed along.
            if (lifecycle.IsCancelled)
                net.ReleaseManualJoinScanSession(reusedProtectionActor);
            else
                net.ReleaseManualJoinScanSession(reusedProtectionActor, defaultProbeSeconds + 5);
        }
    }

    /// <summary>
    /// Walks the exception and its inner exceptions. Any TimeoutException, any socket TimedOut
    /// error, or any message containing "timed out" or "timeout" (ignoring case) counts; an
    /// IOException wrapping a timed-out SocketException returns true.
    /// </summary>
    private static bool IsTransientJoinScanTimeout(Exception ex)
    {
        for (Exception? cur = ex; cur != null; cur = cur.InnerException)
        {
            if (cur is TimeoutException) return true;
            if (cur is System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.TimedOut })
                return true;
            if (cur.Message.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
                cur.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Carries out one warn, kick or kick+ban action chosen in the join-scan window. Every path,
    /// including early returns and exceptions, ends with SetModerationBusy(false), so the window's
    /// buttons are enabled again.
    /// </summary>
    private async Task HandleJoinScanModerationAsync(JoinMessageScanWindow window, NetworkViewModel net, BufferViewModel buf,
        string channel, string action, JoinMessageScanResult result)
    {
        var nick = result.Nick;
        if (string.IsNullOrWhiteSpace(nick))
        {
            window.SetModerationBusy(false);
            return;
        }

        // The generation captured here is passed to each send helper, so an action started on one
        // connection is never sent on a newer one.
        var generation = net.CaptureLiveSessionGeneration();

        // The session is usable only while the window is open, the generation is current and this
        // buffer is still live. On top of that, kick actions need moderation rights and a warning
        // needs only the right to interact.
        bool CanUseCurrentSession(bool requireOp)
        {
            if (window.IsClosed || !net.IsLiveSessionCurrent(generation) || !net.OwnsLiveBuffer(buf)) return false;
            return requireOp ? net.CanModerate(channel) : net.CanInteract(channel);
        }
        // Writes the explanation only while the buffer is live, and picks the wording by checking
        // the session again.
        void Stop(bool requireOp)
        {
            if (net.OwnsLiveBuffer(buf))
                buf.AddLine(MessageKind.System, "", CanUseCurrentSession(requireOp)
                    ? $"*** Join-message scan moderation: User {nick} is no longer in {channel}."
                    : "*** Join-message scan moderation was cancelled because the IRC connection, selected network or channel state changed.");
        }

        // Only "kick" and "kickban" require channel-operator rights; "warn" and unknown actions
        // are checked with the weaker rule.
        var requiresOp = action is "kick" or "kickban";
        if (!CanUseCurrentSession(requiresOp))
        {
            Stop(requiresOp);
            window.SetModerationBusy(false);
            return;
        }

        try
        {
            if (action == "warn")
            {
                // RenameGroupWindow serves as a text prompt here. Cancelling, or confirming with
                // blank text, sends nothing.
                var dialog = new RenameGroupWindow("Warn join-message sender", $"Private warning to {nick}", "Please do not send automated messages or notices to users when they join this channel.", multiline: false, actionText: "Save") { Owner = window };
                if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.ResultName)) return;
                // The check is repeated after each modal dialog because the connection or channel
                // state can change while the dialog is open.
                if (!CanUseCurrentSession(requireOp: false)) { Stop(requireOp: false); return; }
                // A false result means the generation changed before the send ran, so nothing is
                // reported.
                var sent = await net.TryRunLiveSessionSendAsync(generation, () =>
                    ProtectionActor.PostWarningWithoutActAndFollowNickAsync(net, channel, nick, dialog.ResultName.Trim()));
                if (!sent) return;
                if (net.OwnsLiveBuffer(buf))
                    buf.AddLine(MessageKind.System, "", $"*** Sent a private warning to {nick} about join-triggered messages.");
                return;
            }

            if (action == "kick")
            {
                var dialog = new RenameGroupWindow("Kick join-message sender", $"Reason for kicking {nick}", "Automated join message", multiline: true, actionText: "Save") { Owner = window };
                if (dialog.ShowDialog() != true) return;
                if (!CanUseCurrentSession(requireOp: true)) { Stop(requireOp: true); return; }
                // A blank reason falls back to "Automated join message".
                var reason = string.IsNullOrWhiteSpace(dialog.ResultName) ? "Automated join message" : dialog.ResultName.Trim();
                if (!await net.TryModerationKickAsync(channel, nick, reason, buf, generation) && net.OwnsLiveBuffer(buf))
                {
                    buf.AddLine(MessageKind.System, "", $"*** Kick was not sent to {nick}; the user, channel or IRC connection changed before it completed.");
                }
                return;
            }

            // Any action other than the three handled here is ignored, and the finally still
            // resets the busy state.
            if (action != "kickban") return;

            var combinedDialog = new RenameGroupWindow("Kick + Ban join-message sender", $"Reason for kicking {nick}", "Automated join message", multiline: true, actionText: "Save") { Owner = window };
            if (combinedDialog.ShowDialog() != true) return;
            if (!CanUseCurrentSession(requireOp: true)) { Stop(requireOp: true); return; }
            var reasonCombined = string.IsNullOrWhiteSpace(combinedDialog.ResultName) ? "Automated join message" : combinedDialog.ResultName.Trim();

            var mask = nick + "!*@*";
            if (!string.IsNullOrWhiteSpace(result.UserHost))
            {
                var atIndex = result.UserHost.LastIndexOf('@');
                var host = atIndex >= 0 && atIndex < result.UserHost.Length - 1
                    ? result.UserHost[(atIndex + 1)..]
                    : "";
                if (!string.IsNullOrWhiteSpace(host))
                    mask = "*!*@" + host;
            }

            // The ban goes through ProtectionActor with a custom mask and export disabled, inside
            // the generation-checked send. A false result means the session changed before it ran.
            var ownerGenerationStillCurrent = await net.TryRunLiveSessionSendAsync(generation, async () =>
            {
                await ProtectionActor.ApplyAsync(net, buf, channel, new ChannelProtectionOptions
                {
                    BanMode = ProtectionBanMode.Custom,
                    CustomBanMask = mask
                }, ProtectionActor.ModerationPolicy.AnyChannelOperator("the same safe-protection path as the HostServ and /ignore safe-ban shortcuts."), ProtectionActor.ModerationOrigin.MainScan, export: false, source: JoinMessageScanActor.JoinScanEnforcementSource);
            });
            if (!ownerGenerationStillCurrent)
            {
                if (net.OwnsLiveBuffer(buf))
                    buf.AddLine(MessageKind.System, "", $"*** Join-message scan action was interrupted before the ban for {nick} completed.");
                return;
            }
            // Do not kick after a successful protection/ban call unless the same session,
            // selected network and channel-operator rights are still current.
            if (!CanUseCurrentSession(requireOp: true))
            {
                if (net.IsLiveSessionCurrent(generation) && net.OwnsLiveBuffer(buf))
                    buf.AddLine(MessageKind.System, "", $"*** Join-message scan action: set ban {mask}, but the session/channel changed before the kick could be sent.");
                return;
            }
            // The kick is sent only after the ban completes, so a failed kick still leaves the ban
            // in place, and the message says so.
            if (!await net.TryModerationKickAsync(channel, nick, reasonCombined, buf, generation))
            {
                if (net.OwnsLiveBuffer(buf))
                    buf.AddLine(MessageKind.System, "", $"*** Join-message scan action set ban {mask}, but the follow-up kick for {nick} did not complete.");
                return;
            }
            if (net.IsLiveSessionCurrent(generation) && net.OwnsLiveBuffer(buf))
                buf.AddLine(MessageKind.System, "", $"*** Join-message scan action: banned {mask} and kicked {nick} from {channel}.");
        }
        catch (Exception ex)
        {
            // Every failure is logged; the warning box appears only while the window is open and
            // the session is still current.
            Services.ErrorLogService.Write("Join Message Scan moderation", ex);
            if (!window.IsClosed && net.IsLiveSessionCurrent(generation))
                MessageBox.Show(window, "The moderation action could not be completed: " + ex.Message, "Join Message Scan", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            window.SetModerationBusy(false);
        }
    }

    /// <summary>
    /// Builds the "Scan" submenu for one channel. Each item is bound to the network, buffer and
    /// channel passed in, and a separator divides the scan actions from the member-list filters.
    /// </summary>
    private MenuItem BuildChannelScanMenu(NetworkViewModel net, BufferViewModel buf, string channel, Style? itemStyle)
    {
        var scanMenu = new MenuItem { Header = "Scan" };
        if (itemStyle != null)
            scanMenu.Style = itemStyle;

        // Creates one styled item that runs its action when clicked and appends it to the submenu
        // in call order.
        void Add(string header, Action action, string toolTip)
        {
            var item = new MenuItem { Header = header, ToolTip = toolTip };
            if (itemStyle != null)
                item.Style = itemStyle;
            item.Click += (_, _) => action();
            scanMenu.Items.Add(item);
        }
            
        Add("Clones", () => ShowCloneScanResults(net, buf, channel),
            "Finds two or more current channel users sharing the same known host.");
        Add("Mask...", () => ShowChannelMaskScan(net, buf, channel),
            "Search by a full or partial nick!ident@host mask, nick, ident, host or account. Wildcards * and ? are supported.");
        // The async scans are started and their tasks discarded, so the click handler returns at
        // once; each scan reports its own results.
        Add("Refresh channel information", () => _ = RefreshChannelScanInformationAsync(net, buf, channel),
            "Requests one fresh WHO for this channel. Normal scans use information TorreTia already has and do not WHOIS everyone.");
        Add("Bad channels (slow)...", () => _ = RunBadChannelScanAsync(net, buf, channel),
            "Slowly WHOISes confirmed non-IRCops against the configured bad-channel list. Known IRC operators and unknown-status users are skipped; a live window shows progress, matches and Cancel Scan.");
        Add("Join messages (probe bot)...", () => _ = RunJoinMessageScanAsync(net, buf, channel),
            "Temporarily joins with a separate scan nick for about 30 seconds and reports non-Services private notices/messages or relevant channel messages triggered by the join.");

        // Separate the join probes from normal membership/activity scans.
        var firstSeparator = new Separator();
        // The separator is styled only when the application resources define MossSeparatorStyle.
        if (Application.Current.Resources["MossSeparatorStyle"] is Style sepStyle)
            firstSeparator.Style = sepStyle;
        scanMenu.Items.Add(firstSeparator);

        Add("IRCCloud users", () => ShowChannelUsersScan(net, buf, channel, ChannelUserScanKind.IrcCloudUsers),
            "Shows members currently known to be connected through IRCCloud.");
        Add("Away users", () => ShowChannelUsersScan(net, buf, channel, ChannelUserScanKind.Away),
            "Shows users currently marked away.");
        Add("Channel operators", () => ShowChannelUsersScan(net, buf, channel, ChannelUserScanKind.ChannelOperators),
            "Shows operators and higher-ranked channel users.");
        Add("IRC operators", () => ShowChannelUsersScan(net, buf, channel, ChannelUserScanKind.IrcOperators),
            "Shows network IRC operators currently known to be in this channel.");
        Add("Voiced users", () => ShowChannelUsersScan(net, buf, channel, ChannelUserScanKind.Voiced),
            "Shows users currently holding voice (+v).");
        Add("Registered users", () => ShowChannelUsersScan(net, buf, channel, ChannelUserScanKind.Registered),
            "Shows users currently logged in to a services account.");
        Add("Unregistered users", () => ShowChannelUsersScan(net, buf, channel, ChannelUserScanKind.Unregistered),
            "Shows users not currently known to be logged in to services.");
        Add("Protection-immune users", () => ShowChannelUsersScan(net, buf, channel, ChannelUserScanKind.ProtectionImmune),
            "Shows who Channel Protection currently ignores in this channel and why.");
        Add("Recently active (30 min)", () => ShowChannelUsersScan(net, buf, channel, ChannelUserScanKind.RecentlyActive),
            "Shows members who have spoken live in this channel during the last 30 minutes.");

        return scanMenu;
    }

    /// <summary>
    /// Shows a non-modal window listing each shared host and its nicks, taken from
    /// ScanChannelForClones. The generation captured at build time is shared with the group actions
    /// and with the nick context menus, so they can tell when the session has changed.
    /// </summary>
    private void ShowCloneScanResults(NetworkViewModel net, BufferViewModel buf, string channel)
    {
        var groups = net.ScanChannelForClones(channel);
        var scanGeneration = net.CaptureLiveSessionGeneration();
        var win = new Window
        {
            Title = $"Clone Scan - {channel}",
            Width = 760,
            Height = 460,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FontSize = AppSettings.Instance.InterfaceFontSize
        };
        if (Application.Current.Resources["AppBackground"] is Brush bg) win.Background = bg;
        if (Application.Current.Resources["AppForeground"] is Brush fg) win.Foreground = fg;

        var panel = new StackPanel { Margin = new Thickness(14) };
        // An empty result shows one line of text, and no action buttons or context objects are
        // created.
        if (groups.Count == 0)
        {
            panel.Children.Add(new TextBlock { Text = "No shared hosts (2+ connections) found in this channel.", TextWrapping = TextWrapping.Wrap });
        }
        else
        {
            // One scan context is shared by all groups, so every group action checks the same
            // window, network and generation.
            var cloneScan = new CloneScanContext { win = win, net = net, scanGeneration = scanGeneration, channel = channel, buf = buf, owner = this };
            foreach (var (host, nicks) in groups)
            {
                var headerRow = new DockPanel { Margin = new Thickness(0, 10, 0, 4), LastChildFill = true };

                var groupButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
                DockPanel.SetDock(groupButtons, System.Windows.Controls.Dock.Right);
                var groupWarn = CreateCloneGroupActionButton("Warning", enabled: true);
                groupWarn.ToolTip = "Posts a warning in the channel asking for these clone connections to be removed.";
                // Moderation rights are checked once when the window is built; the Kick buttons'
                // enabled state and tooltips are not updated later.
                var canModerateGroup = net.CanModerate(channel);
                var groupKick = CreateCloneGroupActionButton("Kick All", canModerateGroup);
                groupKick.ToolTip = canModerateGroup ? "Kicks every nick shown in this shared-host group." : "You need channel operator/moderator privileges to kick these users.";
                var groupKickBan = CreateCloneGroupActionButton("Kick + Ban All", canModerateGroup);
                groupKickBan.ToolTip = canModerateGroup ? "Sets one host ban for this shared host, then kicks every nick shown in the group." : "You need channel operator/moderator privileges to ban and kick these users.";

                // The warning names the group's nicks in the channel; Warn must come first in the
                // button list, as it only needs a live session.
                var cloneButtons = new CloneGroupButtons
                {
                    groupButtons = new[] { groupWarn, groupKick, groupKickBan },
                    group = new CloneGroupContext { nicks = nicks, host = host, scan = cloneScan }
                };
                // Each group's CloneGroupButtons object holds its own nicks and host, so a click
                // acts only on the group it belongs to.
                groupWarn.Click += cloneButtons.Warn_Click;
                groupKick.Click += cloneButtons.KickAll_Click;
                groupKickBan.Click += cloneButtons.KickBanAll_Click;

                groupButtons.Children.Add(groupWarn);
                groupButtons.Children.Add(groupKick);
                groupButtons.Children.Add(groupKickBan);
                headerRow.Children.Add(groupButtons);

                headerRow.Children.Add(new TextBlock { Text = $"{host} — {nicks.Count} connections", FontWeight = System.Windows.FontWeights.Bold, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });

                panel.Children.Add(headerRow);
                foreach (var nick in nicks)
                {
                    var row = new TextBlock { Text = "  • " + nick, Margin = new Thickness(0, 0, 0, 2), Cursor = System.Windows.Input.Cursors.Hand };
                    // Right-clicking a nick opens the normal nick menu with a check that the
                    // clone-scan generation is still current, and marks the event handled.
                    row.MouseRightButtonUp += (_, e) =>
                    {
                        _ = ShowNickContextMenuAsync(nick, row, () => CloneScanGenerationStillCurrent(net, win, scanGeneration));
                        e.Handled = true;
                    };
                    panel.Children.Add(row);
                }
            }
        }

        // The panel is wrapped in a ScrollViewer so long clone lists stay reachable in the fixed
        // 760×460 window.
        win.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        win.Show();
    }
}
