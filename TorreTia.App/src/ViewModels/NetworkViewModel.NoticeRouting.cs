/*
 * Routes server notices, operator traffic and private notices into the buffers of one network view
 * model, and formats WHO and RWHO replies for display. DALnet failed-channel notices and live oper
 * notices are checked against recent copies so that short bursts are shown once. Generic active
 * KLINE notices may be held for three seconds so that a matching exclusion notice can drop them
 * first. The client's own echoed notices are matched against a 15-second record of sends. Other
 * notices go through NoticeRoutingService and NoticeDeliveryPlanner. Buffers are published through
 * the shared `_bufferIndex`, with one buffer per name, and changes to `Buffers` run on the
 * dispatcher thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TorreTia.Core;
using TorreTia.App.Services;

namespace TorreTia.App.ViewModels
{
    public sealed partial class NetworkViewModel : ViewModelBase
    {
        /// <summary>
        /// Builds one pipe-separated line from a 352 reply. The trailing text holds the hop count
        /// and then the real name, and the first space-separated token is cut off. For example,
        /// parameters [me, #chan, u, h, srv, nick, H@] with trailing "0 Real Name" give "nick | u@h
        /// | srv | #chan | H@ | Real Name". If the trailing text has no space, for example "0", it
        /// is kept whole and shown as the real name.
        /// </summary>
        private static string FormatBahamutRwho352(IrcMessage msg)
        {
            // 352 <me> <chan> <user> <host> <server> <nick> <H|G>[*][@|+] :<hops> <realname>
            if (msg.Parameters.Count >= 7)
            {
                var chan = msg.Parameters[1];
                var user = msg.Parameters[2];
                var host = msg.Parameters[3];
                var server = msg.Parameters[4];
                var nick = msg.Parameters[5];
                var flags = msg.Parameters[6];
                var realName = msg.Trailing ?? "";
                var idx = realName.IndexOf(' ');
                if (idx >= 0 && idx + 1 < realName.Length) realName = realName[(idx + 1)..];
                return $"{nick} | {user}@{host} | {server} | {chan} | {flags}" +
                       (string.IsNullOrWhiteSpace(realName) ? "" : " | " + realName);
            }

            // With fewer than seven parameters the fields cannot be placed, so the raw parameters
            // are shown. Parameter 0 (the recipient) is skipped.
            return "WHO: " + string.Join(' ', msg.Parameters.Skip(1));
        }

        /// <summary>
        /// Pairs the values of a 354 reply with labels, in the order of the field letters in
        /// outputFlags. An optional cookie comes first. For example, flags "nuh" with a cookie
        /// expected and values [42, bob, b, h1] give "Cookie: 42", then the n, u and h labels on
        /// bob, b and h1. A fifth value would be appended without a label.
        /// </summary>
        private static string FormatBahamutRwho354(IrcMessage msg, string outputFlags, bool cookieExpected)
        {
            // Parameter 0 is the recipient and is skipped. When Trailing is empty or whitespace,
            // the last collected value is dropped as well.
            var values = msg.Parameters.Skip(1).ToList();
            if (values.Count > 0 && string.IsNullOrWhiteSpace(msg.Trailing))
                values.RemoveAt(values.Count - 1);

            var fields = ParseBahamutRwhoFieldFlags(outputFlags);
            // If the flags name no known field or there are no values, nothing can be labelled, so
            // the values are joined as they are.
            if (fields.Count == 0 || values.Count == 0)
                return "RWHO: " + string.Join(" | ", values);

            // When a cookie is expected it precedes the requested fields.
            var start = 0;
            var lines = new List<string>(fields.Count + (cookieExpected ? 1 : 0));
            // If the cookie is the only value, consumable below becomes min(fields, 0) = 0, and
            // the output is just the cookie line.
            if (cookieExpected && values.Count > 0)
            {
                lines.Add("Cookie: " + values[0]);
                start = 1;
            }

            // Label only as many values as there are requested fields; any
            // remaining values are appended unlabeled.
            var consumable = Math.Min(fields.Count, Math.Max(0, values.Count - start));
            for (var i = 0; i < consumable; i++)
                lines.Add(RwhoFieldLabel(fields[i]) + ": " + values[start + i]);

            if (values.Count > start + consumable)
                lines.AddRange(values.Skip(start + consumable));

            return string.Join(" | ", lines);
        }

        /// <summary>
        /// Returns the field letters in order, duplicates included, and the comparison is
        /// case-sensitive ('h' and 'H' differ). For example, "nuL10h$x" gives [n, u, h]: the 'L'
        /// and its digits are skipped, '$' is dropped, and 'x' is not in the accepted set.
        /// </summary>
        private static List<char> ParseBahamutRwhoFieldFlags(string flags)
        {
            var fields = new List<char>();
            for (var i = 0; i < flags.Length; i++)
            {
                var flag = flags[i];

                // 'L' carries a numeric argument that is not an output field, so the digits after
                // it are skipped as well.
                if (flag == 'L')
                {
                    while (i + 1 < flags.Length && char.IsDigit(flags[i + 1])) i++;
                    continue;
                }

                if (flag is '$' or 'C' || !"nuhHRisfcjdDtTmpga".Contains(flag)) continue;
                fields.Add(flag);
            }

            return fields;
        }

        // Ensure a buffer is visible in the tree, creating it if needed
        private void EnsureBufferVisible(BufferViewModel buf)
        {
            // On the dispatcher thread the buffer is added at once. From other threads the add is
            // queued, and the retired and Contains checks are repeated inside the callback,
            // because state can change before it runs and a second Add would list the buffer
            // twice.
            if (_dispatcher.CheckAccess())
            {
                if (!_isRetired && !Buffers.Contains(buf))
                    Buffers.Add(buf);
                return;
            }

            DispatchIfActive(() =>
            {
                if (!_isRetired && !Buffers.Contains(buf))
                    Buffers.Add(buf);
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// The configured services nick is compared case-insensitively. The built-in names are
        /// matched after ToUpperInvariant, so "ChanServ" and "chanserv" both count.
        /// </summary>
        private bool IsFromKnownService(string nick)
        {
            // Configured services nick always counts (handles non-standard names)
            var servicesNick = EffectiveServicesConvention()?.ServicesNick;
            if (string.Equals(servicesNick, nick, StringComparison.OrdinalIgnoreCase))
                return true;
            // Built-in well-known service nicks as a fallback
            var up = nick.ToUpperInvariant();
            return up is "CHANSERV" or "OPERSERV" or "MEMOSERV" or "HOSTSERV" or "SASLSERV" or "BOTSERV" or "HOPM";
        }

        /// <summary>
        /// Returns false only when the text is blank or is not a DALnet failed-channel notice.
        /// Every other path returns true, including a dropped duplicate, so the caller treats the
        /// line as handled.
        /// </summary>
        private bool TryRouteDalnetFailedChannelNotice(MessageKind kind, string sender, string text, DateTimeOffset timestamp, bool isHistorical, string? explicitTarget = null)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            var value = text.Trim();
            if (!OperatorTrafficRouter.IsDalnetFailedChannelNotice(value)) return false;

            // Deduplicate identical sender/text notices arriving within a short window.
            var now = DateTimeOffset.UtcNow;
            // Entries older than 3 seconds are pruned first, then a repeat within 2 seconds is
            // dropped. A dropped repeat does not refresh its time. For example, with copies at 0
            // s, 1.5 s and 2.5 s, the second copy is dropped and the third is routed and stored as
            // the new time.
            foreach (var key in _recentDalnetFailedOperNotices
                         .Where(x => now - x.Value > TimeSpan.FromSeconds(3))
                         .Select(x => x.Key).ToList())
                _recentDalnetFailedOperNotices.Remove(key);

            var duplicateKey = sender + "\u001F" + value;
            if (_recentDalnetFailedOperNotices.TryGetValue(duplicateKey, out var lastSeen) && now - lastSeen <= TimeSpan.FromSeconds(2))
                return true;
            _recentDalnetFailedOperNotices[duplicateKey] = now;

            BufferViewModel? routeTarget = null;
            // Target order: an explicit channel target with a live channel buffer, then the first
            // channel named in the text, then the relay policy's fallback, and finally the oper
            // log.
            if (!string.IsNullOrWhiteSpace(explicitTarget) &&
                Client.IsChannelName(explicitTarget!) &&
                _bufferIndex.TryGetValue(explicitTarget!, out var explicitBuffer) &&
                explicitBuffer.Kind == BufferKind.Channel && !explicitBuffer.IsRetired)
            {
                routeTarget = explicitBuffer;
            }
            else
            {
                // Matches a '#' or '&' token that starts the text or follows whitespace, ending at
                // whitespace, ',', ';' or ':'. For example, "Failed join #help: banned" yields
                // "#help".
                var channelMatch = System.Text.RegularExpressions.Regex.Match(value, @"(?<!\S)([#&][^\s,;:]+)");
                if (channelMatch.Success &&
                    _bufferIndex.TryGetValue(channelMatch.Groups[1].Value, out var channelBuffer) &&
                    channelBuffer.Kind == BufferKind.Channel && !channelBuffer.IsRetired)
                {
                    routeTarget = channelBuffer;
                }
            }

            if (routeTarget is null)
            {
                // Live channel names, deduplicated case-insensitively, are what the relay policy
                // can choose from.
                var channels = _bufferIndex.Values.Where(b => b.Kind == BufferKind.Channel && !b.IsRetired)
                    .Select(b => b.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                var fallbackName = DalnetFailedNoticeRelayPolicy.SelectFallbackChannel(_dalnetFailedNoticeRelayTarget, channels);
                if (!string.IsNullOrWhiteSpace(fallbackName) &&
                    _bufferIndex.TryGetValue(fallbackName!, out var fallback) &&
                    fallback.Kind == BufferKind.Channel &&
                    !fallback.IsRetired)
                {
                    routeTarget = fallback;
                }
            }

            if (routeTarget is not null)
            {
                // A chosen target whose name ends in "-relay" is remembered and passed to
                // SelectFallbackChannel on later notices.
                if (routeTarget.Name.EndsWith("-relay", StringComparison.OrdinalIgnoreCase))
                    _dalnetFailedNoticeRelayTarget = routeTarget.Name;

                routeTarget.AddLine(kind, sender, value, timestamp, isHistorical);
                return true;
            }

            EnsureOperLogBufferVisible();
            OperLogBuffer.AddLine(kind, sender, value, timestamp, isHistorical);
            return true;
        }

        // Routes a delayed generic KLINE notice unless it was dropped in the meantime.
        private void FlushPendingGenericKline(Guid id, long generation)
        {
            if (!IsLiveSessionCurrent(generation))
                return;

            var pending = _pendingGenericKlines.FirstOrDefault(x => x.Id == id);
            if (pending is null) return;
            _pendingGenericKlines.Remove(pending);
            // Routed as a live line with skipGenericKlineDelay set, so it is not held a second
            // time.
            RouteOperLine(pending.Kind, pending.Sender, pending.Text, pending.Timestamp, false, pending.SenderIsUser, pending.AllowAfterOwnKill, skipGenericKlineDelay: true);
        }

        /// <summary>Returns true when the line was actively routed as an OPER-category notice.</summary>
        private bool RouteOperLine(MessageKind kind, string sender, string text, DateTimeOffset timestamp, bool isHistorical, bool senderIsUser = true, bool allowAfterOwnKill = false, bool skipGenericKlineDelay = false)
        {
            var category = OperatorTrafficRouter.Classify(text);
            if (category is null) return false;

            // Collapse short bursts of identical live notices.
            if (!isHistorical && _recentDalnetInviteNotices.IsDuplicate(text, DateTimeOffset.UtcNow))
                return true;

            // Op/IP chatter goes to the oper monitor tab
            if (category.Value is OperatorTrafficCategory.OpChatter or OperatorTrafficCategory.IpChatter)
            {
                EnsureOperMonitorBufferVisible();
                OperMonitorBuffer.AddLine(kind, sender, text, timestamp, isHistorical);
                return true;
            }

            // KillBan lines are passed to the enforcement history before any of the hiding below,
            // including historical ones.
            if (category.Value == OperatorTrafficCategory.KillBan)
            {
                NetworkEnforcementHistoryService.Observe(Profile.Name, Profile.Host, sender, text, timestamp, isHistorical,
                    AppSettings.Instance.NetworkEnforcementHistoryExclusionsEnabled,
                    AppSettings.Instance.NetworkEnforcementExcludedActors);
            }

            // Excluded-IP auto-KLINE triage. When the exclusions feature is enabled, drop
            // pending generic KLINEs for an excluded IP and hold back new generic KLINEs
            // briefly so a correlated exclusion notice can cancel them.
            var settings = AppSettings.Instance;
            // The hold-and-cancel step runs only for live KillBan lines, and only when all three
            // exclusion settings are on.
            if (!isHistorical
                && settings.HideCorrelatedExcludedKlineActiveNotices
                && settings.HideExcludedEnforcementOperNotices
                && settings.NetworkEnforcementHistoryExclusionsEnabled
                && category.Value == OperatorTrafficCategory.KillBan)
            {
                var excludedIp = NetworkEnforcementHistoryService.GetExcludedKlineIp(text, settings.NetworkEnforcementExcludedActors);
                if (excludedIp is not null)
                {
                    // Drop any co-mingled no-level generic XLINE in the same burst.
                    _pendingGenericKlines.RemoveAll(x =>
                        !x.SenderIsUser &&
                        string.Equals(x.Ip, excludedIp, StringComparison.OrdinalIgnoreCase));
                }

                if (!skipGenericKlineDelay)
                {
                    // A generic active KLINE with an IP is stored and the method returns true at
                    // once. After about 3 seconds FlushPendingGenericKline routes it unless it was
                    // removed in the meantime.
                    var genericKlineIp = NetworkEnforcementHistoryService.GetGenericActiveKlineIp(text);
                    if (genericKlineIp is not null)
                    {
                        // The session generation is captured so a flush that fires after the
                        // session changes can be ignored.
                        var generation = CaptureLiveSessionGeneration();
                        var id = Guid.NewGuid();
                        _pendingGenericKlines.RemoveAll(p => p.Id == id);
                        _pendingGenericKlines.Add(new PendingGenericKline
                        {
                            Id = id,
                            Ip = genericKlineIp,
                            Kind = kind,
                            Sender = sender,
                            Text = text,
                            Timestamp = timestamp,
                            Generation = generation,
                            SenderIsUser = senderIsUser,
                            AllowAfterOwnKill = allowAfterOwnKill
                        });
                        _ = Task.Delay(TimeSpan.FromSeconds(3))
                            .ContinueWith(_ => DispatchIfActive(() => FlushPendingGenericKline(id, generation)),
                                TaskScheduler.Default);
                        return true;
                    }
                }
            }

            // Explicitly covered/excluded IPs are not operator actions, so they must not
            // populate the enforcement views even though the server emitted an alert-only
            // XLINE notice.
            settings = AppSettings.Instance;
            // Explicitly excluded notices are consumed here, with true and no display, so they
            // reach neither the enforcement views nor the normal notice path.
            if (category.Value == OperatorTrafficCategory.KillBan
                && settings.HideExcludedEnforcementOperNotices
                && settings.NetworkEnforcementHistoryExclusionsEnabled
                && NetworkEnforcementHistoryService.IsExplicitlyExcludedOperNotice(text, settings.NetworkEnforcementExcludedActors))
            {
                return true;
            }

            // Custom server-to-server problems that need visibility
            var isOpSignificantConnect = category.Value == OperatorTrafficCategory.Connect &&
                (text.Contains("LINK_ERROR", StringComparison.OrdinalIgnoreCase) ||
                 text.Contains("Unable to link", StringComparison.OrdinalIgnoreCase) ||
                 text.Contains("Server link failed", StringComparison.OrdinalIgnoreCase) ||
                 text.Contains("SSL_connect()", StringComparison.OrdinalIgnoreCase) ||
                 // Treat routing updates as an op-significant problem
                 text.Contains("*** Routing -- from ", StringComparison.OrdinalIgnoreCase) ||
                 text.StartsWith("Routing -- from ", StringComparison.OrdinalIgnoreCase));

            var isDalnetOperatorServerLine = OperatorTrafficRouter.IsDalnetOperatorServerLine(text);
            var isKnownOperLine = category.Value is OperatorTrafficCategory.Auth or OperatorTrafficCategory.Whois or
                OperatorTrafficCategory.KillBan or
                OperatorTrafficCategory.Communications or OperatorTrafficCategory.Spy ||
                isOpSignificantConnect || isDalnetOperatorServerLine;

            // When the client is not oper, only the recognised categories, op-significant
            // connects, DALnet operator server lines, or lines allowed after the client's own kill
            // continue.
            if (!Client.IsOper && !isKnownOperLine && !allowAfterOwnKill) return false; // not a recognized oper line and we're not oper

            var cfg = AppSettings.Instance;
            // Wallops and Communications share one toggle. Spy and every category without its own
            // arm use ShowOtherOperNotices.
            var showByCategory = category.Value switch
            {
                OperatorTrafficCategory.Auth => cfg.ShowOperAuthNotices,
                OperatorTrafficCategory.Whois => cfg.ShowOperWhoisNotices,
                OperatorTrafficCategory.KillBan => cfg.ShowOperKillBanNotices,
                OperatorTrafficCategory.Connect => cfg.ShowOperConnectNotices,
                OperatorTrafficCategory.Wallops => cfg.ShowOperCommunicationsNotices,
                OperatorTrafficCategory.Communications => cfg.ShowOperCommunicationsNotices,
                OperatorTrafficCategory.Spy => cfg.ShowOtherOperNotices,
                _ => cfg.ShowOtherOperNotices
            };

            // Must-see categories surface even if the category toggle is off
            var alwaysShow = category.Value is OperatorTrafficCategory.Auth or
                         OperatorTrafficCategory.Whois or
                         OperatorTrafficCategory.KillBan or
                         OperatorTrafficCategory.Wallops or
                         OperatorTrafficCategory.Communications or
                         OperatorTrafficCategory.Spy ||
                         isDalnetOperatorServerLine;

            var visible = showByCategory || alwaysShow;
            // Returns true even when hidden, so a line the user has turned off does not fall
            // through to normal notice routing.
            if (!visible) return true; // consumed by classifier; drop silently because the user has turned the category off

            switch (cfg.OperNoticeDestination)
            {
                case OperNoticeDestination.CurrentTab:
                {
                    // Falls back to the server buffer when no tab is visible or selected.
                    var current = ActiveBufferTracker.CurrentVisibleOrSelected ?? ServerBuffer;
                    current.AddLine(kind, sender, text, timestamp, isHistorical, senderIsUser: senderIsUser);
                    break;
                }
                case OperNoticeDestination.Both:
                {
                    // Both = "Opers tab" wins as the real landing.
                    var primary = GetOrCreateOpsBufferForCategory(category.Value);

                    // always land in primary Opers buffer
                    primary.AddLine(kind, sender, text, timestamp, isHistorical, senderIsUser: senderIsUser);
                    EnsureOperLogBufferVisible();
                    OperLogBuffer.AddLine(kind, sender, text, timestamp, isHistorical, senderIsUser: senderIsUser);

                    // Additionally reflect in the tab currently on screen as a UX echo.
                    var currentEcho = ActiveBufferTracker.CurrentVisibleOrSelected ?? ServerBuffer;
                    // Skipped when the visible tab is the category buffer itself, so that tab does
                    // not get the line twice.
                    if (!ReferenceEquals(currentEcho, primary))
                        currentEcho.AddLine(kind, sender, text, timestamp, isHistorical, senderIsUser: senderIsUser);
                    break;
                }
                // OperLog and any unlisted destination value both land in the oper log.
                case OperNoticeDestination.OperLog:
                default:
                    EnsureOperLogBufferVisible();
                    OperLogBuffer.AddLine(kind, sender, text, timestamp, isHistorical, senderIsUser: senderIsUser);
                    break;
            }

            return true;
        }

        /// <summary>
        /// Trims the target (null becomes empty) and strips one status prefix when the rest is a
        /// channel name, then folds case. For example, "@#Chan" and "#chan" normalize to the same
        /// key.
        /// </summary>
        private string NormalizeOutgoingNoticeEchoTarget(string? target)
        {
            target = (target ?? string.Empty).Trim();
            // NOTICE @#chan (STATUSMSG) and #chan are equivalent destinations; strip the
            // prefix before folding so local and echoed targets compare equal.
            if (target.Length > 1 && "@+%&~".Contains(target[0]) && Client.IsChannelName(target[1..]))
                target = target[1..];
            return Client.FoldIrcIdentifier(target);
        }

        /// <summary>
        /// Must be called when a notice is sent, before the server's echo arrives. Entries older
        /// than 15 seconds are pruned under the same lock. Sending the same text to the same target
        /// twice keeps a single entry with the later time, so only one echo is consumed.
        /// </summary>
        public void RememberOutgoingNotice(string target, string text)
        {
            var key = NormalizeOutgoingNoticeEchoTarget(target) + "\u001F" + text;
            var now = DateTimeOffset.UtcNow;
            lock (_outgoingNoticeEchoSync)
            {
                foreach (var stale in _recentOutgoingNoticeEchoes
                             .Where(x => now - x.Value > TimeSpan.FromSeconds(15))
                             .Select(x => x.Key).ToList())
                    _recentOutgoingNoticeEchoes.Remove(stale);
                _recentOutgoingNoticeEchoes[key] = now;
            }
        }

        // Consume a server-originated copy of this client's own outbound notice.
        // IRCv3 echo-message can return NOTICE lines the client sent itself;
        // they are send confirmations, not incoming user notices.
        private bool ConsumeOutgoingNoticeEcho(string target, string text)
        {
            var key = NormalizeOutgoingNoticeEchoTarget(target) + "\u001F" + text;
            var now = DateTimeOffset.UtcNow;
            lock (_outgoingNoticeEchoSync)
            {
                if (!_recentOutgoingNoticeEchoes.TryGetValue(key, out var sentAt) ||
                    now - sentAt > TimeSpan.FromSeconds(15))
                    return false;
                _recentOutgoingNoticeEchoes.Remove(key);
                return true;
            }
        }

        private void RouteNotice(MessageKind kind, string sender, string text, DateTimeOffset timestamp, bool isHistorical)
        {
            // Strip server-convention suffixes used for network oper activity
            sender = StripHostSuffix(sender);
            RoutePrivateMessageByNoticePolicy(kind, sender, sender, text, timestamp, isHistorical, IsFromKnownService(sender));
        }

        /// <summary>
        /// Routes a service reply using the notice and services-reply destination settings.
        /// </summary>
        private void RouteServicePrivateMessage(MessageKind kind, string serviceNick, string displaySender, string text, DateTimeOffset timestamp, bool isHistorical)
        {
            serviceNick = StripHostSuffix(serviceNick);
            RoutePrivateMessageByNoticePolicy(kind, serviceNick, displaySender, text, timestamp, isHistorical, isKnownService: true);
        }

        /// <summary>
        /// Collects candidate buffers and a preferred one, then lets NoticeDeliveryPlanner choose
        /// the final deliveries. A delivery notifies only when FlashOnNotice is on and the planner
        /// marks it as owning attention.
        /// </summary>
        private void RoutePrivateMessageByNoticePolicy(MessageKind kind, string routingPartner, string displaySender, string text, DateTimeOffset timestamp, bool isHistorical, bool isKnownService)
        {
            var settings = AppSettings.Instance;
            var notifyWorthy = settings.FlashOnNotice;

            // An open query counts only if it is a live buffer of kind Query under the partner's
            // name.
            var queryOpen = _bufferIndex.TryGetValue(routingPartner, out var existingQuery)
                && existingQuery.Kind == BufferKind.Query
                && !existingQuery.IsRetired;

            var routingDecision = NoticeRoutingService.Decide(
                queryOpen,
                isKnownService,
                settings.ServicesReplyDestination,
                settings.NoticeDestination);

            var shadowTargets = new List<BufferViewModel>();
            BufferViewModel? preferredTarget = null;

            // When the decision picks the existing query, that query is the only candidate and no
            // general destination is added.
            if (routingDecision.RouteToExistingQuery)
            {
                shadowTargets.Add(existingQuery!);
                preferredTarget = existingQuery!;
            }
            else
            {
                if (routingDecision.RouteToServiceQuery)
                {
                    // Creates the service's query if needed. It becomes the preferred target, and
                    // the general destination below is still added beside it.
                    var queryTarget = GetOrCreateBuffer(routingPartner, BufferKind.Query);
                    shadowTargets.Add(queryTarget);
                    preferredTarget = queryTarget;
                }

                switch (routingDecision.GeneralDestination)
                {
                    case NoticeDestination.WhereTyped:
                        // WhereTyped goes to the buffer where the last command was entered, as
                        // resolved by ResolveOwnedResultBuffer.
                        shadowTargets.Add(ResolveOwnedResultBuffer(LastCommandBuffer));
                        break;
                    case NoticeDestination.Status:
                        shadowTargets.Add(ServerBuffer);
                        break;
                    case NoticeDestination.CurrentTab:
                        var currentCand = ActiveBufferTracker.CurrentVisibleOrSelected;
                        shadowTargets.Add(currentCand ?? ServerBuffer);
                        break;
                    case NoticeDestination.AllTabs:
                        // With no buffers listed, AllTabs falls back to the server buffer. Retired
                        // buffers are skipped.
                        if (Buffers.Count == 0)
                        {
                            shadowTargets.Add(ServerBuffer);
                        }
                        else
                        {
                            foreach (var b in Buffers)
                                if (!b.IsRetired)
                                    shadowTargets.Add(b);
                        }

                        // AddLine() marks the preferred target read. If that tab is open,
                        // prefer it so the visible copy does not immediately unfilter.
                        if (preferredTarget is null)
                        {
                            var currentAll = ActiveBufferTracker.CurrentVisibleOrSelected;
                            if (currentAll is not null && !currentAll.IsRetired && shadowTargets.Contains(currentAll))
                                preferredTarget = currentAll;
                        }
                        break;
                    // A null destination adds nothing, so only the service query (if any) receives
                    // the notice.
                    case null:
                        break;
                    default:
                        EnsureNoticesBufferVisible();
                        shadowTargets.Add(NoticesBuffer);
                        break;
                }
            }

            var deliveryTargets = NoticeDeliveryPlanner.Plan(shadowTargets, preferredTarget);

            // The targets are chosen on the calling thread, and the AddLine calls run on the
            // dispatcher thread.
            if (_dispatcher.CheckAccess())
                Apply();
            else
                DispatchIfActive(Apply);

            void Apply()
            {
                foreach (var target in deliveryTargets)
                    target.Destination.AddLine(kind, displaySender, text, timestamp, isHistorical, notifyWorthy && target.OwnsAttention);
            }
        }


        /// <summary>
        /// Returns null when the name is not indexed, the kind differs, or the buffer is retired. A
        /// retired buffer still held in the index is never returned.
        /// </summary>
        public BufferViewModel? FindLiveBuffer(string name, BufferKind kind)
        {
            if (!_bufferIndex.TryGetValue(name, out var buffer)) return null;
            if (buffer.Kind != kind || buffer.IsRetired) return null;
            return buffer;
        }

        /// <summary>
        /// Blank or null input is false. Otherwise the trimmed value is compared case-insensitively
        /// with the current server name, the endpoint host and the profile's host.
        /// </summary>
        public bool IsKnownServerIdentity(string? value)
        {
            var candidate = value?.Trim();
            if (string.IsNullOrWhiteSpace(candidate)) return false;
            return string.Equals(candidate, Client.CurrentServerName, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(candidate, Client.CurrentEndpointHost, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(candidate, Profile.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only if every check holds: the buffer is a live channel, is listed in Buffers, and
        /// is the same instance the index holds for the name; the client is connected and on the
        /// channel; and, when a nick is given, that nick is in the channel.
        /// </summary>
        private bool IsLiveChannelContext(string channel, BufferViewModel buffer, string? nick = null)
        {
            if (buffer.IsRetired || buffer.Kind != BufferKind.Channel || !Buffers.Contains(buffer))
                return false;
            if (!_bufferIndex.TryGetValue(channel, out var indexed) || !ReferenceEquals(indexed, buffer))
                return false;
            if (State != ConnectionState.Connected || !Client.IsOnChannel(channel)) return false;
            return string.IsNullOrWhiteSpace(nick) || Client.IsChannelUser(channel, nick);
        }

        private void ScheduleRestoredChannelSort()
        {
            if (_isRetired) return;
            // The timer is created once, on the model's dispatcher at Background priority. Its
            // Tick stops it, so each start gives at most one sort.
            if (_restoredChannelSortTimer is null)
            {
                _restoredChannelSortTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(300)
                };
                _restoredChannelSortTimer.Tick += (_, _) =>
                {
                    _restoredChannelSortTimer.Stop();
                    if (!_isRetired) ApplyChannelSort();
                };
            }
            // Restarting the timer debounces the sort. Calls at 0, 100 and 250 ms produce a single
            // ApplyChannelSort at about 550 ms.
            _restoredChannelSortTimer.Stop();
            _restoredChannelSortTimer.Start();
        }

        /// <summary>
        /// Returns the indexed buffer, even a retired one, without checking its kind. A new buffer
        /// is returned as soon as it is indexed, possibly before the dispatched RestoreBuffer has
        /// added it to Buffers.
        /// </summary>
        public BufferViewModel GetOrCreateBuffer(string name, BufferKind kind)
        {
            if (_bufferIndex.TryGetValue(name, out var existing)) return existing;

            // GetOrAdd(factory) may construct a rejected duplicate before it observes
            // the concurrent winner. Publish only the definitive insertion. Keep that
            // winning insert atomic; a separate TryAdd after A creates but before A
            // inserts lets B return A and then lets A's later TryAdd overwrite it,
            // leaving two live buffers for one name.
            var candidate = new BufferViewModel(this, kind, name);
            // The draft is restored before publishing, so whichever thread receives the winning
            // buffer sees it already populated.
            RestoreTargetScopedDraft(candidate);
            // The value overload of GetOrAdd inserts the already built candidate. Comparing
            // references then tells whether this call's candidate is the one stored.
            var resolved = _bufferIndex.GetOrAdd(name, candidate);
            if (ReferenceEquals(resolved, candidate))
            {
                if (_dispatcher.CheckAccess()) Insert();
                else DispatchIfActive(Insert);

                void Insert()
                {
                    // Adds it once, and a channel or query is re-sorted into place.
                    RestoreBuffer(candidate, kind);
                }
            }
            else
                candidate.Retire();
            return resolved;
        }
    }
}
