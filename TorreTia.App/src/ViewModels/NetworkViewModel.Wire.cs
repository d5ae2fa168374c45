/*
 * Sends WHO, RWHO and WHOWAS commands and routes their numeric replies, along with server-info
 * replies, to the buffer that issued the command. Each Run method records routing state first
 * (target buffer, session generation, and an active flag or deadline), then sends. If the send
 * fails because the session changed, it clears that state. Reply handlers route a line only when
 * the generation matches, the target is not retired and is owned, and any deadline has not passed;
 * otherwise they decline or fall back to the last command's buffer. In numeric handling, RWHO
 * state takes precedence over manual WHO, and numeric 315 ends either one.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.Core;

namespace TorreTia.App.ViewModels;

/// <summary>
/// WHO/RWHO/WHOWAS command handling and reply routing (/rwho, /who, /whowas,
/// Bahamut 352/354 formatting), plus routing of server-info replies to the
/// buffer that issued the command.
/// </summary>
public sealed partial class NetworkViewModel
{
    /// <summary>
    /// Routing state is set before the send so that replies arriving right after it are already
    /// captured. The flags and cookie presence decide how 354 replies are split.
    /// </summary>
    public async Task RunRwhoAsync(string arguments, BufferViewModel sourceBuffer)
    {
        if (!SupportsBahamutRwho)
        {
            sourceBuffer.AddLine(MessageKind.Error, "",
                "/rwho is available only on Bahamut-based IRC networks (including DALnet).");
            return;
        }

        // Kept for the lifetime of this single RWHO only.
        _rwhoOutputFlags = ExtractRwhoOutputFlags(arguments);
        _rwhoCookieExpected = RwhoCookieIsPresent(arguments);
        _rwhoActive = true;
        EnsureRwhoBufferVisible();
        RwhoBuffer.AddLine(MessageKind.System, "", $"*** RWHO {arguments}");

        var generation = CaptureLiveSessionGeneration();
        if (!await TryRunLiveSessionSendAsync(generation, () => Client.SendRawAsync($"RWHO {arguments}")))
        {
            _rwhoActive = false;
            _rwhoOutputFlags = "";
            _rwhoCookieExpected = false;
            if (OwnsLiveBuffer(sourceBuffer))
            {
                sourceBuffer.AddLine(MessageKind.Error, "",
                    "/rwho was not sent because the IRC session changed.");
            }
        }
    }

    /// <summary>
    /// Reads flags from the first token after '/', stopping at ':'. For example, "x/abc:7 more"
    /// gives "abc". It returns "" when there is no slash or the slash ends the token.
    /// </summary>
    private static string ExtractRwhoOutputFlags(string arguments)
    {
        var firstToken = arguments.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        var slash = firstToken.IndexOf('/');
        if (slash < 0 || slash + 1 >= firstToken.Length)
            return "";
        var flags = firstToken[(slash + 1)..];
        var cookieSeparator = flags.IndexOf(':');
        if (cookieSeparator >= 0)
            flags = flags[..cookieSeparator];
        return flags;
    }

    /// <summary>
    /// The colon is searched only after the slash: "x/abc:7" gives true, but "x:7/abc" gives false.
    /// </summary>
    private static bool RwhoCookieIsPresent(string arguments)
    {
        var firstToken = arguments.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        var slash = firstToken.IndexOf('/');
        return slash >= 0 && firstToken.IndexOf(':', slash + 1) >= 0;
    }

    /// <summary>
    /// Clearing RWHO state sends later 352/354/315 numerics down the manual WHO path instead of to
    /// the RWHO buffer.
    /// </summary>
    public void PrepareForOrdinaryWho()
    {
        _rwhoActive = false;
        _rwhoOutputFlags = "";
        _rwhoCookieExpected = false;
    }

    /// <summary>
    /// Owns replies to server-info commands typed in a specific buffer for a short
    /// time, so /modules or /opermotd output is shown in the buffer that ran it.
    /// </summary>
    public void BeginServerInfoReplyRouting(string family, BufferViewModel sourceBuffer)
    {
        if (!OwnsLiveBuffer(sourceBuffer))
            return;

        // Families are normalized on both sides so Begin, Resolve and Complete compare equal
        // strings ordinally.
        _serverInfoReplyFamily = ServerReplyRoutingPolicy.NormalizeFamily(family);
        _serverInfoReplyTarget = sourceBuffer;
        _serverInfoReplyGeneration = CurrentLiveSessionGeneration;
        _serverInfoReplyUntil = DateTimeOffset.UtcNow.AddSeconds(30);
    }

    /// <summary>
    /// Returns the pending target only while the 30-second window is open, the generation matches,
    /// the family matches and the buffer is live and owned. Otherwise it falls back to the buffer
    /// of the last command.
    /// </summary>
    private BufferViewModel? ResolveServerInfoReplyTarget(string family)
    {
        var requestedFamily = ServerReplyRoutingPolicy.NormalizeFamily(family);
        if (_serverInfoReplyUntil > DateTimeOffset.UtcNow &&
            _serverInfoReplyGeneration == CurrentLiveSessionGeneration &&
            string.Equals(_serverInfoReplyFamily, requestedFamily, StringComparison.Ordinal) &&
            _serverInfoReplyTarget is { IsRetired: false } pending &&
            OwnsLiveBuffer(pending))
        {
            return pending;
        }

        return ResolveOwnedResultBuffer(LastCommandBuffer);
    }

    /// <summary>
    /// Clears the route only for the family that owns it, so completing a different family leaves
    /// the pending route intact.
    /// </summary>
    private void CompleteServerInfoReplyRouting(string family)
    {
        if (!string.Equals(
                _serverInfoReplyFamily,
                ServerReplyRoutingPolicy.NormalizeFamily(family),
                StringComparison.Ordinal))
        {
            return;
        }

        _serverInfoReplyTarget = null;
        _serverInfoReplyFamily = null;
        _serverInfoReplyGeneration = 0;
        _serverInfoReplyUntil = DateTimeOffset.MinValue;
    }

    public void BeginManualWhoReplyRouting(BufferViewModel sourceBuffer)
    {
        if (!OwnsLiveBuffer(sourceBuffer))
            return;

        // Only this WHO's numerics belong to the manual window, so any RWHO
        // state is cleared first.
        PrepareForOrdinaryWho();
        _manualWhoReplyTarget = sourceBuffer;
        _manualWhoReplyActive = true;
        _manualWhoReplyGeneration = CurrentLiveSessionGeneration;
    }

    /// <summary>
    /// Blank arguments return without sending and without changing any routing state.
    /// </summary>
    public async Task RunWhoAsync(string arguments, BufferViewModel sourceBuffer)
    {
        arguments = (arguments ?? string.Empty).Trim();
        if (arguments.Length == 0)
            return;

        BeginManualWhoReplyRouting(sourceBuffer);
        var generation = CaptureLiveSessionGeneration();
        if (!await TryRunLiveSessionSendAsync(generation, () => Client.SendRawAsync($"WHO {arguments}")))
        {
            // Only the target and active flag are cleared. The stored generation no longer matters
            // once the route is inactive.
            _manualWhoReplyActive = false;
            _manualWhoReplyTarget = null;
            if (OwnsLiveBuffer(sourceBuffer))
            {
                sourceBuffer.AddLine(MessageKind.Error, "",
                    "/who was not sent because the IRC session changed.");
            }
        }
    }

    /// <summary>
    /// Replies go to the dedicated WHOIS window when that setting is on, and to the issuing buffer
    /// otherwise, for 20 seconds.
    /// </summary>
    public void BeginWhowasReplyRouting(string nick, BufferViewModel sourceBuffer)
    {
        if (string.IsNullOrWhiteSpace(nick) || !OwnsLiveBuffer(sourceBuffer))
            return;

        if (AppSettings.Instance.UseDedicatedWhoisWindow)
        {
            EnsureWhoisBufferVisible();
            _manualWhowasReplyTarget = WhoisBuffer;
        }
        else
        {
            _manualWhowasReplyTarget = sourceBuffer;
        }
        _manualWhowasReplyGeneration = CurrentLiveSessionGeneration;
        _manualWhowasReplyUntil = DateTimeOffset.UtcNow.AddSeconds(20);
    }

    public async Task RunWhowasAsync(string nick, BufferViewModel sourceBuffer)
    {
        nick = (nick ?? string.Empty).Trim();
        if (nick.Length == 0)
            return;

        BeginWhowasReplyRouting(nick, sourceBuffer);
        var generation = CaptureLiveSessionGeneration();
        if (!await TryRunLiveSessionSendAsync(generation, () => Client.WhoWasAsync(nick)))
        {
            _manualWhowasReplyTarget = null;
            _manualWhowasReplyUntil = DateTimeOffset.MinValue;
            if (OwnsLiveBuffer(sourceBuffer))
            {
                sourceBuffer.AddLine(MessageKind.Error, "",
                    "/whowas was not sent because the IRC session changed.");
            }
        }
    }

    /// <summary>
    /// A true result means the line was consumed. Only lines that ServerReplyRoutingPolicy accepts
    /// as WHOWAS output are taken, and a terminal line ends the route.
    /// </summary>
    private bool TryRouteWhowasReply(string line)
    {
        if (_manualWhowasReplyUntil <= DateTimeOffset.UtcNow ||
            _manualWhowasReplyGeneration != CurrentLiveSessionGeneration ||
            _manualWhowasReplyTarget is not { IsRetired: false } target ||
            !OwnsLiveBuffer(target) ||
            !ServerReplyRoutingPolicy.IsWhowasDisplayLine(line))
        {
            return false;
        }

        target.AddLine(MessageKind.System, "", line);
        if (ServerReplyRoutingPolicy.IsWhowasTerminalLine(line))
        {
            _manualWhowasReplyTarget = null;
            _manualWhowasReplyGeneration = 0;
            _manualWhowasReplyUntil = DateTimeOffset.MinValue;
        }
        return true;
    }

    /// <summary>
    /// Applies only to the "opermotd" family. The route ends on either end-of-MOTD marker, matched
    /// case-insensitively.
    /// </summary>
    private bool TryRouteLegacyServerInfoReply(string line)
    {
        // Keep answering in the buffer that ran /opermotd even if foreground focus
        // has since changed. This is a bounded time window, not permanent ownership.
        if (_serverInfoReplyUntil <= DateTimeOffset.UtcNow ||
            _serverInfoReplyGeneration != CurrentLiveSessionGeneration ||
            !string.Equals(_serverInfoReplyFamily, "opermotd", StringComparison.Ordinal) ||
            _serverInfoReplyTarget is not { IsRetired: false } pending ||
            !OwnsLiveBuffer(pending))
        {
            return false;
        }

        pending.AddLine(MessageKind.System, "", line);
        if (line.Contains("End of /MOTD", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("End of OPERMOTD", StringComparison.OrdinalIgnoreCase))
        {
            CompleteServerInfoReplyRouting("opermotd");
        }
        return true;
    }

    /// <summary>
    /// Takes an error only when the message mentions OPERMOTD or OPER MOTD, and always ends the
    /// route, since no further output is expected.
    /// </summary>
    private bool TryRouteServerInfoError(string message)
    {
        if (_serverInfoReplyUntil <= DateTimeOffset.UtcNow ||
            _serverInfoReplyGeneration != CurrentLiveSessionGeneration ||
            !string.Equals(_serverInfoReplyFamily, "opermotd", StringComparison.Ordinal) ||
            _serverInfoReplyTarget is not { IsRetired: false } pending ||
            !OwnsLiveBuffer(pending) ||
            (!message.Contains("OPERMOTD", StringComparison.OrdinalIgnoreCase) &&
             !message.Contains("OPER MOTD", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        pending.AddLine(MessageKind.Error, "", message);
        CompleteServerInfoReplyRouting("opermotd");
        return true;
    }

    /// <summary>
    /// When a server-info query is active, its error numerics go to the pending target or to the
    /// last command's buffer.
    /// </summary>
    private bool TryRouteUnhandledNumeric(UnhandledNumericEventArgs e)
    {
        // Keep the route bounded to error numerics of an active server-info query.
        // Unrelated server policy numerics remain ordinary status.
        if (!ServerReplyRoutingPolicy.IsUnhandledErrorNumeric(e.Numeric) ||
            string.IsNullOrWhiteSpace(e.ActiveServerInfoQuery))
        {
            return false;
        }

        var target = ResolveServerInfoReplyTarget(e.ActiveServerInfoQuery);
        target.AddLine(MessageKind.Error, "",
            ServerReplyRoutingPolicy.FormatUnhandledNumeric(new NumericEventArgs { Numeric = e.Numeric, Message = e.Message }));
        return true;
    }

    /// <summary>
    /// Whether RWHO or manual WHO is active is read at receipt, but buffer writes and state resets
    /// are deferred through the dispatcher for the given generation.
    /// </summary>
    private void OnNumericForRwho(NumericEventArgs e, long generation)
    {
        // Numeric 004 (RPL_MYINFO) carries the server version: detect Bahamut
        // from it, with the DALnet hostname as a fallback.
        if (e.Numeric == 4)
        {
            // The first parameter of RPL_MYINFO is the client's own nick, so it is skipped. The
            // rest, plus any trailing text, is searched for "bahamut".
            var extras = string.Join(' ',
                e.Message.Parameters.Skip(1));
            if (!string.IsNullOrWhiteSpace(e.Message.Trailing))
                extras += " " + e.Message.Trailing;

            bool bahamut = extras.Contains("bahamut", StringComparison.OrdinalIgnoreCase);
            DispatchIfLiveSession(generation, () =>
            {
                IsBahamutServer = bahamut || IsDalnetConnection();
            });
            return;
        }

        // 352 = RPL_WHOREPLY (also used by RWHO).
        // 354 = Bahamut patched RWHO reply.
        // 315 = End of WHO/RWHO - prints a closing marker.
        if (e.Numeric is 352 or 354 or 315)
        {
            // While RWHO is active, every 352, 354 and 315 goes to the RWHO buffer. State is
            // cleared only when the dispatched 315 runs.
            if (_rwhoActive)
            {
                DispatchIfLiveSession(generation, () =>
                {
                    EnsureRwhoBufferVisible();
                    if (e.Numeric == 315)
                    {
                        var trail = e.Message.Trailing;
                        if (string.IsNullOrWhiteSpace(trail))
                            trail = "End of RWHO results.";
                        RwhoBuffer.AddLine(MessageKind.System, "", $"*** {trail}");
                        _rwhoActive = false;
                        _rwhoOutputFlags = "";
                        _rwhoCookieExpected = false;
                    }
                    else
                    {
                        // The flags and cookie are read when the queued work runs, not when the
                        // numeric arrived.
                        var line = e.Numeric switch
                        {
                            354 => FormatBahamutRwho354(e.Message, _rwhoOutputFlags, _rwhoCookieExpected),
                            _   => FormatBahamutRwho352(e.Message)
                        };
                        RwhoBuffer.AddLine(MessageKind.System, "", line);
                    }
                });
            }
            else if (_manualWhoReplyActive && _manualWhoReplyGeneration == generation)
            {
                DispatchIfLiveSession(generation, () =>
                {
                    if (!_manualWhoReplyActive ||
                        _manualWhoReplyGeneration != CurrentLiveSessionGeneration ||
                        _manualWhoReplyTarget is not { IsRetired: false } target ||
                        !OwnsLiveBuffer(target))
                    {
                        _manualWhoReplyActive = false;
                        _manualWhoReplyTarget = null;
                        return;
                    }

                    if (e.Numeric == 315)
                    {
                        var trail = e.Message.Trailing;
                        if (string.IsNullOrWhiteSpace(trail))
                            trail = "End of WHO results.";
                        target.AddLine(MessageKind.System, "", $"*** {trail}");
                        _manualWhoReplyActive = false;
                        _manualWhoReplyTarget = null;
                        _manualWhoReplyGeneration = 0;
                    }
                    else
                    {
                        // Outside RWHO, a 354 is shown with the generic formatter rather than the
                        // Bahamut one.
                        target.AddLine(MessageKind.System, "", e.Numeric switch
                        {
                            352 => FormatBahamutRwho352(e.Message),
                            _ => FormatGenericWho354(e.Message)
                        });
                    }
                });
            }
        }
    }
    /// <summary>
    /// Drops the first parameter and keeps the rest, the trailing text last. For example,
    /// [me, a, b, c] gives "WHO: a | b | c".
    /// </summary>
    private static string FormatGenericWho354(IrcMessage msg)
        => "WHO: " + string.Join(" | ", msg.Parameters.Skip(1));
}
