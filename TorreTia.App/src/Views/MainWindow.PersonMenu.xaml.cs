/*
 * Builds the right-click menu for one IRC nick in the main window and returns it without opening
 * it. It first works out what is known about the person: their ident and host, taken from live
 * channel membership, then from the Solsazo reported identity, then from a recently observed
 * history entry. It then adds submenus whose presence and enabled state depend on add-on settings,
 * oper status, detected services, channel moderation rights, and the nick's current ignore and
 * watch state. Most actions run inside TryRun with a failure caption. Each action uses values
 * captured when the menu was built, not values read again when it is clicked. Settings lists are
 * updated the same way each time: check for the entry case-insensitively, append it, sort, assign
 * the list back and call Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using TorreTia.Core;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a ContextMenu for nick on net. channelContext is null or blank when the nick is
        /// not being viewed in a channel, and every channel-only item checks it. displayBuffer
        /// chooses the buffer-kind-specific items and is where user cards and scans report.
        /// placementTarget anchors the popup. scriptLocation is passed only to
        /// AddScriptContextMenus, while custom popups pick their own location string from the
        /// buffer kind.
        /// </summary>
        private ContextMenu BuildPersonMenu(NetworkViewModel net, string nick, BufferViewModel displayBuffer, string? channelContext, UIElement placementTarget, string scriptLocation = "nick")
        {
            // The resource indexer gives null for a missing key, and the as cast gives null for a
            // wrong type, so both styles may be null. Every later style assignment is guarded for
            // this and falls back to default WPF styling.
            var itemStyle = Application.Current.Resources["MossMenuItemStyle"] as Style;
            var separatorStyle = Application.Current.Resources["MossSeparatorStyle"] as Style;

            // Local factory, so every item in this menu shares one item style. It goes through
            // CreateLiveMenuItem, which takes the header, click action, enabled flag and optional
            // tooltip.
            MenuItem CreateItem(string header, Action action, bool isEnabled = true, string? toolTip = null)
                => CreateLiveMenuItem(header, action, isEnabled, toolTip, itemStyle);

            // Wraps AddSeparatorIfPossible with the shared separator style. Whether a separator is
            // actually inserted is left to that helper.
            void AddSeparator(ItemsControl? targetMenu)
            {
                AddSeparatorIfPossible(targetMenu, separatorStyle);
            }

            // MousePoint opens the menu at the cursor rather than at the target's edge, so it
            // appears where the user right-clicked the nick.
            var contextMenu = new ContextMenu
            {
                PlacementTarget = placementTarget,
                Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint
            };

            // The menu style is applied only when the resource exists and really is a Style.
            // Otherwise the menu keeps its default look.
            if (Application.Current.Resources["MossContextMenuStyle"] is Style contextMenuStyle)
            {
                contextMenu.Style = contextMenuStyle;
            }

            // Clipboard access can throw when another process holds the clipboard, and TryRun
            // turns that into the given message. A blank nick is skipped, so an empty string is
            // never copied.
            contextMenu.Items.Add(CreateItem("Copy Nickname", () =>
            {
                TryRun("Could not copy nickname", () =>
                {
                    if (!string.IsNullOrWhiteSpace(nick))
                    {
                        Clipboard.SetText(nick);
                    }
                });
            }, true, "Copy " + nick + " to the Windows clipboard."));

            // The regulars entry needs a non-blank channel, which also makes the channelContext!
            // uses below valid, and the add-on switched on.
            if (!string.IsNullOrWhiteSpace(channelContext) && AppSettings.Instance.ChannelRegularsAddonEnabled)
            {
                // The bool result is ignored. When no state is found, regularChannelUser is null
                // and the null-conditionals below pass null ident, host and account to the
                // regulars lookup.
                net.Client.TryGetChannelUserState(channelContext, nick, out var regularChannelUser);
                var regularNetworkKey = ChannelRegularsService.NetworkKey(net.Profile);
                var regularService = ChannelRegularsService.Instance;
                // The regulars lookup is keyed by a network key derived from the profile, plus
                // channel and nick, with any known ident, host and account as extra identity.
                var isRegular = regularService.TryGetRegular(regularNetworkKey, channelContext, nick, regularChannelUser?.User, regularChannelUser?.Host, regularChannelUser?.Account, out var regularEntry);
                // A learned entry reports IsManual false and gets the Forget wording. A manual
                // entry, or a match that returned a null entry, compares as not false and gets
                // Remove. No match gets Mark. For example, isRegular true with IsManual false
                // gives "Forget Learned Regular".
                var regularHeader = isRegular
                    ? regularEntry?.IsManual == false ? "Forget Learned Regular" : "Remove Channel Regular"
                    : "Mark as Channel Regular";
                var regularToolTip = isRegular
                    ? regularEntry?.IsManual == false
                        ? "Forget the learned regular entry for " + nick + ". Their learning history is also cleared so they must qualify again from new activity."
                        : $"Stop remembering {nick} as a manually marked regular in {channelContext}."
                    : $"Remember {nick} manually as a regular in {channelContext}. Account/host identity is used when available so the marker can survive nick changes.";

                // isRegular is fixed when the menu is built, so a click removes or adds according
                // to that snapshot, even if the regulars list has changed while the menu was open.
                contextMenu.Items.Add(CreateItem(regularHeader, () =>
                    TryRun("Could not update channel regular", () =>
                    {
                        if (isRegular)
                            regularService.RemoveRegular(regularNetworkKey, channelContext!, nick);
                        else
                            regularService.AddOrUpdateRegular(regularNetworkKey, channelContext!, nick);
                    }), true, regularToolTip));
            }

            // Separates the quick actions above from the grouped submenus that follow.
            AddSeparator(contextMenu);

            // Submenu for looking the person up, DCC transfers, and host-based list actions. It is
            // added to the root menu only after all its children are built.
            var userInfoMenu = new MenuItem { Header = "User Info" };
            if (itemStyle != null) userInfoMenu.Style = itemStyle;

            // The card is opened through Dispatcher.InvokeAsync, so it is queued until the click
            // has finished. The outer TryRun returns before the queued work runs and cannot catch
            // its failures, which is why the queued lambda has its own TryRun.
            userInfoMenu.Items.Add(CreateItem("User Card...", () =>
            {
                TryRun("Could not open user card", () =>
                {
                    Dispatcher.InvokeAsync(() =>
                    {
                        TryRun("Could not open user card", () => OpenUserCard(net, nick, displayBuffer));
                    });
                });
            }, true, "Unified user card with live WHOIS, aliases, local time, private note, Nick Watch, observed history and Channel Protection context."));

            // Same card as the entry above, but opened synchronously inside the click handler.
            userInfoMenu.Items.Add(CreateItem("User Card (WHOIS)...", () =>
                TryRun("Could not open user card", () => OpenUserCard(net, nick, displayBuffer)), true,
                "Open the unified User Card, including live WHOIS and your saved notes and history."));

            // The task is discarded, so TryRun only covers the part of RunWhoisConfiguredAsync
            // that runs before its first await. Later failures surface on the task, not in this
            // handler.
            userInfoMenu.Items.Add(CreateItem("Whois", () =>
                TryRun("Could not start WHOIS", () => _ = RunWhoisConfiguredAsync(net, nick, displayBuffer)), true,
                "Uses the same normal WHOIS display fields and Options → WHOIS destination as typing /whois."));

            // The same WHOIS call with extended set to true. The tooltips describe the difference
            // as normal versus full display fields.
            userInfoMenu.Items.Add(CreateItem("Extended Whois", () =>
                TryRun("Could not start extended WHOIS", () => _ = RunWhoisConfiguredAsync(net, nick, displayBuffer, extended: true)), true,
                "Shows the full WHOIS detail set and uses the same Options → WHOIS destination as typing /whois."));
            // channelContext may be null here, for example from a query. The search helper
            // receives it unchanged.
            userInfoMenu.Items.Add(CreateItem("Search messages from this nick...", () =>
                TryRun("Could not open Message Search", () => OpenMessageSearchForUser(net, nick, channelContext)), true,
                "Open Message Search already filtered to this nick and, where useful, the current conversation."));

            // This depends on the kind of the displayed buffer, not on channelContext. A channel
            // buffer gets the review even when channelContext is null.
            if (displayBuffer.Kind == BufferKind.Channel)
            {
                userInfoMenu.Items.Add(CreateItem("AI Moderation Review...", () =>
                    TryRun("Could not start moderation review", () => _ = AskAiForModerationReviewAsync(net, displayBuffer, nick)), true,
                    "Ask the configured local Ollama model to review recent observable channel behaviour involving this nick. Advisory only; it cannot punish anyone."));
            }
            // The lookup items end here and the direct-connection items begin.
            AddSeparator(userInfoMenu);

            // The same DCC Send and DCC Chat actions are added again under Communication, so both
            // submenus start the same transfer helpers.
            userInfoMenu.Items.Add(CreateItem("DCC Send File...", () =>
                TryRun("Could not start DCC SEND", () => InitiateDccSend(net, nick)), true,
                "Send a file directly to this nick. Requires a reachable IPv4 address and possibly router port forwarding."));

            userInfoMenu.Items.Add(CreateItem("DCC Chat...", () =>
            {
                TryRun("Could not start DCC chat", () =>
                {
                    InitiateDccChat(net, nick);
                });
            }, true, "Starts a direct, private text chat with this person, bypassing the server entirely - only works reliably if you're reachable at your local IP (same network, or with the chosen port forwarded)."));

            AddSeparator(userInfoMenu);

            // The userlist task is discarded, so failures after its first await are not seen by
            // this TryRun.
            userInfoMenu.Items.Add(CreateItem("Userlist...", () =>
            {
                TryRun("Could not load userlist", () =>
                {
                    _ = RunUserlistConfiguredAsync(net, nick);
                });
            }, true));

            // The user's host, if known, gates the host-based actions below. Live
            // channel membership is preferred, then reported identity evidence, then
            // a recently observed identity.
            var knownChannelUser = net.Client.Channels.Values.Select(c => c.Users.Values.FirstOrDefault(u => string.Equals(u.Nick, nick, StringComparison.OrdinalIgnoreCase))).FirstOrDefault(u => u != null);
            // The host comes from the first channel, in dictionary order, whose user list holds
            // this nick case-insensitively. A found user can still have a null Host, in which case
            // the Solsazo and observed-history fallbacks below are tried.
            var knownHost = knownChannelUser?.Host;
            // The ident starts from the same live channel entry. The observed-history fallback
            // below may overwrite it.
            var knownIdent = knownChannelUser?.User;
            // hostSource names where the host came from and is shown in the K-Line and G-Line
            // tooltips. It stays null while no host is known.
            var hostSource = knownHost is null ? null : "live channel membership";
            // Solsazo evidence is consulted only when live membership gave no host. A non-blank
            // IP wins over the cloak, and hostSource records which one was used so the K-Line and
            // G-Line tooltips can name it.
            if (knownHost is null && net.TryGetRecentAyoadeReportedIdentity(nick, out var solsazoIp, out var solsazoCloak))
            {
                // For example, an IP of "" with a cloak "x.y" uses the cloak and records
                // masked-host evidence. A non-blank IP always wins over the cloak.
                knownHost = !string.IsNullOrWhiteSpace(solsazoIp) ? solsazoIp : solsazoCloak;
                hostSource = !string.IsNullOrWhiteSpace(solsazoIp) ? "Solsazo IP evidence" : "Solsazo masked-host evidence";
            }
            // Observed history is keyed by profile name and server host, and looks back a fixed
            // two hours.
            if (knownHost is null)
            {
                // Last-resort evidence. Prefer the short recent window so old
                // evidence cannot masquerade as the user's current address.
                var recentObservedHost = UserModerationHistoryService.GetRecentObservedUserHost(
                    net.Profile.Name,
                    net.Profile.Host,
                    nick,
                    TimeSpan.FromHours(2));
                if (!string.IsNullOrWhiteSpace(recentObservedHost))
                {
                    var at = recentObservedHost.IndexOf('@');
                    if (at > 0)
                    {
                        knownIdent = recentObservedHost[..at];
                        knownHost = at + 1 < recentObservedHost.Length ? recentObservedHost[(at + 1)..] : null;
                    }
                    else
                    {
                        knownHost = recentObservedHost;
                    }
                    // The source label is set only when a non-blank host came out of the split. A
                    // value like "bob@" leaves both the host and the source null, which hides the
                    // host actions.
                    if (!string.IsNullOrWhiteSpace(knownHost))
                        hostSource = "recent observed KICK identity";
                }
            }

            // Every host-based action below needs a host. Without one the items are left out
            // entirely, unlike the K-Line and G-Line items, which stay visible but disabled.
            if (knownHost != null)
            {
                userInfoMenu.Items.Add(CreateItem("Ignore Host (Clone Protection)...", () =>
                    TryRun("Could not ignore host", () =>
                    {
                        // Works on an array copy. An existing entry in any letter case makes this
                        // a no-op, so the list never gains a duplicate.
                        var ignored = AppSettings.Instance.IgnoredHosts.ToArray();
                        if (ignored.Any(h => string.Equals(h, knownHost, StringComparison.OrdinalIgnoreCase)))
                            return;

                        // The new list is sorted case-insensitively. It is pushed to the live
                        // client as well as to settings, so clone protection on this connection
                        // uses it straight away, and Save then persists it.
                        ignored = ignored.Concat([knownHost!]).OrderBy(h => h, StringComparer.OrdinalIgnoreCase).ToArray();
                        AppSettings.Instance.IgnoredHosts = ignored;
                        net.Client.IgnoredCloneHosts = ignored;
                        AppSettings.Instance.Save();
                    }), true,
                    "Adds this host to the clone-protection ignore list - useful for a known BNC, shared VPN, or other legitimate multi-connection source that isn't an IRCop."));

                // knownIdent may be null when the host came from Solsazo evidence or a bare
                // observed host. The alias helper receives it as it is.
                userInfoMenu.Items.Add(CreateItem("Track Alias by Ident + Host...", () =>
                    TryRun("Could not track shared alias identity", () => TrackUserHostAlias(net, nick, knownIdent, knownHost, displayBuffer)), true,
                    "For a shared staff/oper/BNC cloak, use ident@host as the Alias Tracker identity instead of merging everybody on the host."));

                // These are the same steps as the Permanent ban item under User Lists, except this
                // one checks for duplicates at click time rather than at build time.
                userInfoMenu.Items.Add(CreateItem("Add to Permanent Ban List...", () =>
                    TryRun("Could not add permanent ban", () =>
                    {
                        // The settings list is replaced with a new sorted list rather than
                        // modified in place. A host already present in any letter case is skipped.
                        var current = AppSettings.Instance.PermanentBanList;
                        if (current.Any(h => string.Equals(h, knownHost, StringComparison.OrdinalIgnoreCase)))
                            return;

                        current = current.Concat([knownHost!]).OrderBy(h => h, StringComparer.OrdinalIgnoreCase).ToList();
                        AppSettings.Instance.PermanentBanList = current;
                        AppSettings.Instance.Save();
                    }), true,
                    "Bans and kicks this host on sight going forward, in every channel you moderate - even if a channel ban against them is later removed."));

                userInfoMenu.Items.Add(CreateItem("Add to Trusted Users (Ops)...", () =>
                    TryRun("Could not trust user", () =>
                    {
                        // For nick "bob" and host "a.b" the mask is "bob!*@a.b". This is the same
                        // format that trustedMask uses further down.
                        var mask = $"{nick}!*@{knownHost}";
                        var current = AppSettings.Instance.TrustedOpMasks;
                        if (current.Any(m => string.Equals(m, mask, StringComparison.OrdinalIgnoreCase)))
                            return;

                        current = current.Concat([mask]).OrderBy(m => m, StringComparer.OrdinalIgnoreCase).ToList();
                        AppSettings.Instance.TrustedOpMasks = current;
                        AppSettings.Instance.Save();
                    }), true,
                    "Adds nick!*@host for this person to the trusted-ops list, so Deop unrecognized users (if enabled) leaves their op alone."));

                // The manual scan is offered only while the alias tracker is enabled. Results are
                // reported by buffer name.
                if (AppSettings.Instance.AliasTrackerEnabled)
                {
                    userInfoMenu.Items.Add(CreateItem("Scan Aliases", () =>
                        TryRun("Could not run alias scan", () => _ = RunAliasScanForHostAsync(net, knownHost!, displayBuffer.Name)), true,
                        "Shows any other nicks seen from this same host, right now - the same lookup that happens automatically on join/speak, run on demand."));
                }
            }

            // The User Info submenu is attached only here, after its optional host-based children
            // have been added.
            contextMenu.Items.Add(userInfoMenu);

            // This checks only for null, unlike the regulars block's blank check, so a blank
            // channelContext still shows Slap.
            if (channelContext != null && AppSettings.Instance.SlapAddonEnabled)
            {
                var slapMenu = new MenuItem { Header = "Slap" };
                if (itemStyle != null) slapMenu.Style = itemStyle;

                // This and Classic Large Trout call the same send helper. classic: true picks the
                // fixed trout line instead of a random one.
                slapMenu.Items.Add(CreateItem("Random Slap", () =>
                    TryRun("Could not send random slap", () => _ = SendRandomSlapAsync(net, displayBuffer, channelContext, nick)), true));
                slapMenu.Items.Add(CreateItem("Preview Random Slap", () =>
                    TryRun("Could not preview random slap", () => PreviewRandomSlap(displayBuffer, nick)), true,
                    "Puts the /me slap in the message box first so you can edit it before pressing Enter."));
                // This calls the underlying helper directly, which is the same as the local
                // AddSeparator.
                AddSeparatorIfPossible(slapMenu, separatorStyle);
                slapMenu.Items.Add(CreateItem("Classic Large Trout", () =>
                    TryRun("Could not send large trout", () => _ = SendRandomSlapAsync(net, displayBuffer, channelContext, nick, classic: true)), true));

                contextMenu.Items.Add(slapMenu);
            }

            // ChanServ access management - only when this network uses the
            // NickServ services convention, and only in a channel context;
            // queries/pm buffers have no channel for ChanServ to act on.
            var person_servicesConvention = net.EffectiveServicesConvention();
            // All three conditions must hold: the services toggle is on, a services convention
            // resolves, and there is a channel. A convention whose services nick is anything other
            // than NickServ, in any letter case, gets no ChanServ menu.
            if (AppSettings.Instance.ServicesCommandsEnabled && person_servicesConvention != null && channelContext != null &&
                string.Equals(person_servicesConvention.ServicesNick, "NickServ", StringComparison.OrdinalIgnoreCase))
            {
                contextMenu.Items.Add(BuildChanServMenu(net, channelContext, nick, itemStyle, separatorStyle));
            }

            // OperServ moderation - only where Anope services were detected, and
            // only for IRCops since everything here is network-wide authority.
            if (string.Equals(net.Client.DetectedServicesSoftware, "Anope", StringComparison.OrdinalIgnoreCase) && net.Client.IsOper)
            {
                // The OperServ target is resolved once, when the menu is built. Every OperServ
                // item sends to that captured target.
                var operTarget = net.ResolveServicesTarget("OperServ");
                var operServMenu = new MenuItem { Header = "OperServ" };
                if (itemStyle != null) operServMenu.Style = itemStyle;

                if (channelContext != null)
                {
                    // Sends "KICK #chan nick reason" as a private message to OperServ. An empty
                    // reason leaves a trailing space in the text.
                    operServMenu.Items.Add(CreateItem("Kick From This Channel...", () =>
                    {
                        TryRun("Could not send OperServ KICK", () =>
                        {
                            var reason = PromptGui.InputBox(
                                $"Optional kick reason for {nick} in {channelContext}:",
                                "Send OperServ Kick", "", this);
                            _ = net.Client.PrivmsgAsync(operTarget, $"KICK {channelContext} {nick} {reason}");
                        });
                    }, true, "Kicks this person from this channel using OperServ's authority, rather than needing ops here yourself."));
                }

                // Sends "KILL nick reason" to OperServ, with an empty reason allowed, the same way
                // as the kick.
                operServMenu.Items.Add(CreateItem("Kill...", () =>
                {
                    TryRun("Could not send OperServ KILL", () =>
                    {
                        var reason = PromptGui.InputBox(
                            $"Optional kill reason for {nick}:", "Send OperServ Kill", "", this);
                        _ = net.Client.PrivmsgAsync(operTarget, $"KILL {nick} {reason}");
                    });
                }, true, "Disconnects this person from the network immediately. A one-off disconnect, not a ban - they can reconnect right away unless also AKilled."));

                operServMenu.Items.Add(CreateItem("AKill (network ban)...", () =>
                {
                    TryRun("Could not send OperServ AKILL", () =>
                    {
                        // A blank mask cancels before the expiry or reason prompts appear. The
                        // default mask bans the nick from any user and host.
                        var banMask = PromptGui.InputBox(
                            $"Hostmask to ban (e.g. {nick}!*@*) - nick, user, or host can be *:",
                            "Send OperServ AKill", $"{nick}!*@*", this);
                        if (string.IsNullOrWhiteSpace(banMask)) return;
                        // The expiry is normalised to exactly one leading plus. For example " +7d
                        // " trims to "+7d", loses its plus to "7d", and is sent as "AKILL ADD +7d
                        // mask reason". A blank expiry leaves the duration out completely.
                        var expiry = PromptGui.InputBox(
                            "Expiry (e.g. 1h, 7d, 2w) or leave blank for permanent:",
                            "Send OperServ AKill", "1d", this);
                        var reason = PromptGui.InputBox(
                            "Reason:", "Send OperServ AKill", "", this);
                        _ = net.Client.PrivmsgAsync(operTarget, string.IsNullOrWhiteSpace(expiry)
                            ? $"AKILL ADD {banMask} {reason}"
                            : $"AKILL ADD +{expiry.Trim().TrimStart('+')} {banMask} {reason}");
                    });
                }, true, "Bans this person's hostmask from the entire network - they get disconnected and can't reconnect until the ban is lifted."));

                contextMenu.Items.Add(operServMenu);
            }

            // Generic IRCd-level operator tools, sent as raw IRC commands rather
            // than through any services package. Support varies by IRCd.
            if (AppSettings.Instance.IrcOpCommandsEnabled && net.Client.IsOper)
            {
                var ircOpMenu = new MenuItem { Header = "IRC Operator" };
                if (itemStyle != null) ircOpMenu.Style = itemStyle;

                ircOpMenu.Items.Add(CreateItem("Kill...", () =>
                    TryRun("Could not send IRC KILL", () =>
                    {
                        var reason = PromptGui.InputBox(
                            $"Optional kill reason for {nick}:", "Send IRC Kill", "", this);
                        // A null prompt result, for example from a cancelled dialog, is sent as an
                        // empty reason rather than null.
                        _ = net.Client.KillAsync(nick, reason ?? "");
                    }), true,
                    "Disconnects this person from the network immediately using the raw IRC KILL command - universal syntax, works regardless of what services software (if any) this network runs."));

                // Enabled only when host evidence exists, and the tooltip names its source. This
                // action and G-Line call PromptAndSendIrcLine directly, without TryRun, passing
                // only the nick and the line type.
                ircOpMenu.Items.Add(CreateItem("K-Line (this server)...", () => PromptAndSendIrcLine(net, "KLINE", nick), knownHost != null,
                    knownHost == null ? "No current host/IP evidence is available for this nick." : $"Bans this hostmask from this server only. Proposed from {hostSource}. The mask is editable before sending."));

                ircOpMenu.Items.Add(CreateItem("G-Line (network-wide)...", () => PromptAndSendIrcLine(net, "GLINE", nick), knownHost != null,
                    knownHost == null ? "No current host/IP evidence is available for this nick." : $"Bans this hostmask from the entire network where supported. Proposed from {hostSource}. The mask is editable before sending."));

                AddSeparatorIfPossible(ircOpMenu, separatorStyle);

                // Force actions are grouped under their own submenu inside IRC Operator.
                var forceMenu = new MenuItem { Header = "Force actions" };
                if (itemStyle != null) forceMenu.Style = itemStyle;

                // The item is disabled without a channel, and the action checks again because it
                // reads the captured channelContext.
                forceMenu.Items.Add(CreateItem("SAJOIN this channel", () =>
                    TryRun("Could not send SAJOIN", () =>
                    {
                        if (channelContext != null) _ = net.Client.SaJoinAsync(nick, channelContext);
                    }), channelContext != null,
                    "Forcibly joins this user to the current channel on ircds that support SAJOIN (including UnrealIRCd)."));

                forceMenu.Items.Add(CreateItem("SAJOIN another channel...", () =>
                    TryRun("Could not send SAJOIN", () =>
                    {
                        // The prompt starts with the current channel, or "#" when there is none. A
                        // blank answer sends nothing.
                        var channel = PromptGui.InputBox($"Channel to force {nick} into:", "Send SAJOIN", channelContext ?? "#", this);
                        if (!string.IsNullOrWhiteSpace(channel)) _ = net.Client.SaJoinAsync(nick, channel);
                    }), true,
                    "Forcibly joins this user to a channel. Support and permissions vary by ircd/operclass."));

                forceMenu.Items.Add(CreateItem("SAPART this channel...", () =>
                    TryRun("Could not send SAPART", () =>
                    {
                        if (channelContext != null) _ = net.Client.SaPartAsync(nick, channelContext);
                    }), channelContext != null,
                    "Forcibly parts this user from the current channel on ircds that support SAPART."));

                forceMenu.Items.Add(CreateItem("SANICK...", () =>
                    TryRun("Could not send SANICK", () =>
                    {
                        var nextNick = PromptGui.InputBox($"New nick for {nick}:", "Send SANICK", nick, this);
                        // Both a non-blank new nick and an explicit confirmation are needed before
                        // SANICK is sent.
                        if (!string.IsNullOrWhiteSpace(nextNick) && CustomMessageBox.ShowConfirmation($"Force {nick} to change nick to {nextNick.Trim()}?", "Send SANICK"))
                            _ = net.Client.ForceNickAsync(nick, nextNick);
                    }), true,
                    "Forcibly changes this user's nickname on ircds that support SANICK. A confirmation is required."));

                ircOpMenu.Items.Add(forceMenu);
                // The general operator tools dialog still opens when channelContext is null,
                // because the item is always enabled.
                ircOpMenu.Items.Add(CreateItem("Operator tools...", () =>
                    TryRun("Could not open operator tools", () => ShowIrcOperatorToolsDialog(net, channelContext, nick)), true,
                    "Open general operator commands such as WALLOPS, GLOBOPS, LOCOPS, REHASH and force-user actions."));

                contextMenu.Items.Add(ircOpMenu);
            }

            // Ignore state is read once for this menu. The local flags come from this network's
            // lists. A non-null pattern from the global lookups means an All networks rule
            // matches, and that pattern text is shown to the user.
            var person_onIgnoreList = net.IsIgnoringPrivatesLocally(nick);
            var person_onFullIgnoreList = net.IsIgnoringEverythingLocally(nick);
            var person_globalIgnorePatterns = net.GetMatchingPrivateIgnorePatternGlobally(nick);
            var person_globalEverythingIgnorePatterns = net.GetMatchingFullIgnorePatternGlobally(nick);
            var person_hasGlobalPrivateIgnore = person_globalIgnorePatterns != null;
            var person_hasGlobalFullIgnore = person_globalEverythingIgnorePatterns != null;
            var person_ignoreMenu = new MenuItem { Header = "Ignore" };
            if (itemStyle != null) person_ignoreMenu.Style = itemStyle;

            // When a global rule matches, a checked, disabled marker replaces the network toggle,
            // because removing the network entry would not stop the global rule from applying.
            if (person_hasGlobalPrivateIgnore)
            {
                var item = new MenuItem { Header = "Privates (All networks: " + person_globalIgnorePatterns + ")", IsCheckable = true, IsChecked = true, IsEnabled = false, ToolTip = "This user is matched by the All networks pattern " + person_globalIgnorePatterns + ". Manage the global entry in User Lists." };
                if (itemStyle != null) item.Style = itemStyle;
                person_ignoreMenu.Items.Add(item);
            }
            else
            {
                // The network toggle gets separate add and remove callbacks. Each one refreshes
                // profiles after changing the client's list.
                AddNetworkIgnoreToggle(person_ignoreMenu, "Privates", person_onIgnoreList,
                    () => { TryRun("Could not update ignore list", () => { net.Client.AddToIgnoreList(nick); RefreshProfilesNow(); }); },
                    () => { TryRun("Could not update ignore list", () => { net.Client.RemoveFromIgnoreList(nick); RefreshProfilesNow(); }); });
            }

            if (person_hasGlobalFullIgnore)
            {
                var item = new MenuItem { Header = "Everything (All networks: " + person_globalEverythingIgnorePatterns + ")", IsCheckable = true, IsChecked = true, IsEnabled = false, ToolTip = "This user is matched by the All networks pattern " + person_globalEverythingIgnorePatterns + ". Manage the global entry in User Lists." };
                if (itemStyle != null) item.Style = itemStyle;
                person_ignoreMenu.Items.Add(item);
            }
            else
            {
                AddNetworkIgnoreToggle(person_ignoreMenu, "Everything", person_onFullIgnoreList,
                    () => { TryRun("Could not update ignore list", () => { net.Client.AddToFullIgnoreList(nick); RefreshProfilesNow(); }); },
                    () => { TryRun("Could not update ignore list", () => { net.Client.RemoveFromFullIgnoreList(nick); RefreshProfilesNow(); }); });
            }
            // This clears both network lists in one action, whichever of them the nick is on.
            if (person_onIgnoreList || person_onFullIgnoreList)
            {
                AddSeparator(person_ignoreMenu);
                person_ignoreMenu.Items.Add(CreateItem("Remove network-only ignore", () =>
                    {
                        TryRun("Could not remove ignore", () => { net.Client.RemoveFromIgnoreList(nick); net.Client.RemoveFromFullIgnoreList(nick); RefreshProfilesNow(); });
                    }, true, person_hasGlobalPrivateIgnore || person_hasGlobalFullIgnore ? "Removes only this network's ignore entry. The All networks rule will still apply." : "Removes this network's ignore entry."));
            }
            if (person_hasGlobalPrivateIgnore || person_hasGlobalFullIgnore)
            {
                AddSeparator(person_ignoreMenu);
                // The User Lists tab index is 1 when the Everything rule matches and 0 for
                // Privates only. When both match, Everything wins for both the tab and the pattern
                // to select.
                var globalIgnoreTab = person_hasGlobalFullIgnore ? 1 : 0;
                var globalIgnoreEntry = person_globalEverythingIgnorePatterns ?? person_globalIgnorePatterns;
                person_ignoreMenu.Items.Add(CreateItem("Manage All networks ignores...", () =>
                    TryRun("Could not open User Lists", () => OpenUserListsForAllNetworks(globalIgnoreTab, globalIgnoreEntry)), true,
                    "Open User Lists at the matching All networks ignore rule."));
            }
            // Communication gathers messaging, CTCP, DCC, the Ignore submenu and Nick Watch.
            var communicationMenu = new MenuItem { Header = "Communication" };
            if (itemStyle != null) communicationMenu.Style = itemStyle;

            communicationMenu.Items.Add(CreateItem("Message / Query", () =>
            {
                TryRun("Could not open private message", () =>
                {
                    // The message is sent with empty text, then the conversation buffer is opened
                    // and activated, and the UI is refreshed after that.
                    _ = net.Client.PrivmsgAsync(nick, "");
                    net.OpenBufferForConversation(nick, activate: true);
                    RefreshUi();
                });
            }, true, "Open a private-message/query conversation with this user."));

            communicationMenu.Items.Add(CreateItem("Notice...", () =>
            {
                TryRun("Could not send notice", () =>
                {
                    // A blank notice is dropped without sending or refreshing.
                    var noticeText = PromptGui.InputBox($"Notice {nick}:", "Send Notice", "", this);
                    if (!string.IsNullOrWhiteSpace(noticeText))
                    {
                        _ = net.Client.NoticeAsync(nick, noticeText);
                        RefreshUi();
                    }
                });
            }, true, "Send an IRC NOTICE directly to this user."));

            AddSeparator(communicationMenu);

            var ctcp = new MenuItem { Header = "CTCP" };
            if (itemStyle != null) ctcp.Style = itemStyle;

            // Each CTCP item passes its request name to one helper that sends it and refreshes.
            ctcp.Items.Add(CreateItem("Version", () => TryRun("Could not send CTCP VERSION", () => SendCtcpRequestAndRefresh(net, nick, "VERSION"))));
            ctcp.Items.Add(CreateItem("Time", () => TryRun("Could not send CTCP TIME", () => SendCtcpRequestAndRefresh(net, nick, "TIME"))));
            ctcp.Items.Add(CreateItem("Ping", () => TryRun("Could not send CTCP PING", () => SendCtcpRequestAndRefresh(net, nick, "PING"))));
            ctcp.Items.Add(CreateItem("Client Info", () => TryRun("Could not send CTCP CLIENTINFO", () => SendCtcpRequestAndRefresh(net, nick, "CLIENTINFO"))));

            communicationMenu.Items.Add(ctcp);

            // Same handler as the DCC Send File entry under User Info.
            communicationMenu.Items.Add(CreateItem("DCC Send File...", () =>
                TryRun("Could not start DCC SEND", () => InitiateDccSend(net, nick)), true,
                "Send a file directly to this nick. Requires a reachable IPv4 address and possibly router port forwarding."));

            communicationMenu.Items.Add(CreateItem("DCC Chat...", () =>
            {
                TryRun("Could not start DCC chat", () =>
                {
                    InitiateDccChat(net, nick);
                });
            }, true, "Starts a direct, private text chat with this person, bypassing the server once connected."));

            AddSeparator(communicationMenu);
            // The ignore submenu built above is attached only here. The User Lists submenu builds
            // its own copies of these toggles, since one MenuItem cannot have two parents.
            communicationMenu.Items.Add(person_ignoreMenu);
            // A global watch shows a read-only checked marker plus a link to User Lists tab 3,
            // where the nick is selected.
            if (net.IsWatchingForOnlineGlobally(nick))
            {
                var notifyItem = new MenuItem
                {
                    Header = "Nick Watch (All networks)",
                    IsCheckable = true,
                    IsChecked = true,
                    IsEnabled = false,
                    ToolTip = "This watch comes from User Lists → All networks. Manage the global entry there."
                };
                if (itemStyle != null) notifyItem.Style = itemStyle;
                communicationMenu.Items.Add(notifyItem);
                communicationMenu.Items.Add(CreateItem("Manage All networks Nick Watch...", () =>
                    TryRun("Could not open User Lists", () => OpenUserListsForAllNetworks(3, nick)), true,
                    "Open User Lists at this All networks Nick Watch entry."));
            }
            else
            {
                // The initial tick reflects the network's notify list when the menu is built.
                var nickWatchHeader = new MenuItem { Header = "Nick Watch", IsCheckable = true, IsChecked = net.IsWatchingForOnlineLocally(nick) };
                if (itemStyle != null) nickWatchHeader.Style = itemStyle;
                // The click reads the list again instead of trusting IsChecked, so the toggle
                // follows the list's actual state even if it changed after the menu was built.
                nickWatchHeader.Click += (_, _) => TryRun("Could not update Nick Watch list", () =>
                    {
                        var current = net.IsWatchingForOnlineLocally(nick);
                        if (current)
                            net.Client.RemoveFromNotifyList(nick);
                        else
                            net.Client.AddToNotifyList(nick);

                        RefreshProfilesNow();
                    });
                communicationMenu.Items.Add(nickWatchHeader);
            }

            // User Lists repeats the ignore and watch toggles with new items, and adds the
            // playback, permanent-ban and trusted-user entries.
            var userListsMenu = new MenuItem { Header = "User Lists" };
            if (itemStyle != null) userListsMenu.Style = itemStyle;
            if (person_hasGlobalPrivateIgnore)
            {
                var item = new MenuItem { Header = "Ignore: Privates (All networks: " + person_globalIgnorePatterns + ")", IsCheckable = true, IsChecked = true, IsEnabled = false, ToolTip = "This user is already matched by an All networks Ignore: Privates rule. Manage it in User Lists." };
                if (itemStyle != null) item.Style = itemStyle;
                userListsMenu.Items.Add(item);
            }
            else
            {
                AddNetworkIgnoreToggle(userListsMenu, "Ignore: Privates", person_onIgnoreList,
                    () => { TryRun("Could not update ignore list", () => { net.Client.AddToIgnoreList(nick); RefreshProfilesNow(); }); },
                    () => { TryRun("Could not update ignore list", () => { net.Client.RemoveFromIgnoreList(nick); RefreshProfilesNow(); }); });
            }

            if (person_hasGlobalFullIgnore)
            {
                var item = new MenuItem { Header = "Ignore: Everything (All networks: " + person_globalEverythingIgnorePatterns + ")", IsCheckable = true, IsChecked = true, IsEnabled = false, ToolTip = "This user is already matched by an All networks Ignore: Everything rule. Manage it in User Lists." };
                if (itemStyle != null) item.Style = itemStyle;
                userListsMenu.Items.Add(item);
            }
            else
            {
                AddNetworkIgnoreToggle(userListsMenu, "Ignore: Everything", person_onFullIgnoreList,
                    () => { TryRun("Could not update ignore list", () => { net.Client.AddToFullIgnoreList(nick); RefreshProfilesNow(); }); },
                    () => { TryRun("Could not update ignore list", () => { net.Client.RemoveFromFullIgnoreList(nick); RefreshProfilesNow(); }); });
            }
            // The same rule as in Communication: a global watch is only shown, and is never
            // toggled from here.
            if (net.IsWatchingForOnlineGlobally(nick))
            {
                var nickWatchHeader = new MenuItem
                {
                    Header = "Nick Watch (All networks)",
                    IsCheckable = true,
                    IsChecked = true,
                    IsEnabled = false,
                    ToolTip = "This nickname is already watched on All networks. Manage it in User Lists."
                };
                if (itemStyle != null) nickWatchHeader.Style = itemStyle;
                userListsMenu.Items.Add(nickWatchHeader);
            }
            else
            {
                AddNetworkIgnoreToggle(userListsMenu, "Nick Watch",
                    net.IsWatchingForOnlineLocally(nick),
                    () => { TryRun("Could not update Nick Watch list", () => { net.Client.AddToNotifyList(nick); RefreshProfilesNow(); }); },
                    () => { TryRun("Could not update Nick Watch list", () => { net.Client.RemoveFromNotifyList(nick); RefreshProfilesNow(); }); });
            }

            // Keys are "profile|nick" and are compared case-insensitively. For example, profile
            // "Home" and nick "Bob" give "Home|Bob", which matches a stored "home|bob".
            var nowPlayingPlaybackKey = net.Profile.Name + "|" + nick;
            var nowPlayingPlaybackAllowed = AppSettings.Instance.NowPlayingPlaybackUsers.Any(x => string.Equals(x, nowPlayingPlaybackKey, StringComparison.OrdinalIgnoreCase));
            var nowPlayingPlaybackItem = new MenuItem
            {
                Header = "Allow Now Playing playback",
                IsCheckable = true,
                IsChecked = nowPlayingPlaybackAllowed,
                ToolTip = "When enabled, TorreTia may open this user's advertised Now Playing http/https link. Off by default."
            };
            if (itemStyle != null) nowPlayingPlaybackItem.Style = itemStyle;
            // On a checkable MenuItem, WPF flips IsChecked before raising Click, so IsChecked
            // already holds the state the user picked. The HashSet keeps a repeated add from
            // creating a duplicate, and the list is then sorted, saved and logged.
            nowPlayingPlaybackItem.Click += (_, _) => TryRun("Could not change Now Playing playback permission", () =>
            {
                var current = AppSettings.Instance.NowPlayingPlaybackUsers.ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (nowPlayingPlaybackItem.IsChecked) current.Add(nowPlayingPlaybackKey); else current.Remove(nowPlayingPlaybackKey);
                AppSettings.Instance.NowPlayingPlaybackUsers = current.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                AppSettings.Instance.Save();
                WriteClientLog($"NOW PLAYING START controls {(nowPlayingPlaybackItem.IsChecked ? "enabled" : "disabled")} for {nick}", net);
            });
            userListsMenu.Items.Add(nowPlayingPlaybackItem);
            AddSeparator(userListsMenu);
            // Calculated once. An already-listed host shows a disabled "already listed" header.
            var knownHostPermanentlyBanned = knownHost != null && AppSettings.Instance.PermanentBanList.Contains(knownHost, StringComparer.OrdinalIgnoreCase);
            var permanentBanMenu = CreateItem(knownHostPermanentlyBanned ? "Permanent ban (already listed)" : "Permanent ban", () =>
            {
                TryRun("Could not add permanent ban", () =>
                {
                    // The same guard applies again at click time, so a missing or already-listed
                    // host adds nothing even if the item were enabled.
                    if (knownHost is null || knownHostPermanentlyBanned)
                        return;

                    var current = AppSettings.Instance.PermanentBanList;
                    current = current.Concat([knownHost]).OrderBy(h => h, StringComparer.OrdinalIgnoreCase).ToList();
                    AppSettings.Instance.PermanentBanList = current;
                    AppSettings.Instance.Save();
                });
            }, knownHost is not null && !knownHostPermanentlyBanned, knownHost is null ? "TorreTia needs this user's current host before it can create a permanent host ban." : "Add this user's current host to the global Permanent bans list.");
            userListsMenu.Items.Add(permanentBanMenu);

            // Uses the same nick!*@host form as the Trusted Users item under User Info, and is
            // null without a host.
            var trustedMask = knownHost is null ? null : nick + "!*@" + knownHost;
            var knownHostTrusted = trustedMask != null && AppSettings.Instance.TrustedOpMasks.Contains(trustedMask, StringComparer.OrdinalIgnoreCase);
            var trustUserMenu = CreateItem(knownHostTrusted ? "Trusted user (already listed)" : "Trusted user", () =>
            {
                TryRun("Could not trust user", () =>
                {
                    if (trustedMask is null || knownHostTrusted)
                        return;

                    var current = AppSettings.Instance.TrustedOpMasks;
                    current = current.Concat([trustedMask]).OrderBy(m => m, StringComparer.OrdinalIgnoreCase).ToList();
                    AppSettings.Instance.TrustedOpMasks = current;
                    AppSettings.Instance.Save();
                });
            }, trustedMask is not null && !knownHostTrusted, trustedMask is null ? "TorreTia needs this user's current host before it can create a trusted mask." : "Add nick!*@host for this user to the global Trusted users list.");
            userListsMenu.Items.Add(trustUserMenu);
            AddSeparator(userListsMenu);
            // Opens User Lists for this network at tab 3, with the nick selected, as a modal
            // dialog owned by this window.
            userListsMenu.Items.Add(CreateItem("Manage User Lists...", () =>
                TryRun("Could not open User Lists", () => new UserListsWindow(ViewModel, net, 3, nick) { Owner = this }.ShowDialog()), true,
                "Open User Lists for this network to edit entries, reasons, patterns and All networks rules."));
            // User Lists and Communication go on the root menu after User Info, behind a
            // separator.
            AddSeparator(contextMenu);
            contextMenu.Items.Add(userListsMenu);
            contextMenu.Items.Add(communicationMenu);

            // Channel status changes are only offered where we can moderate the
            // channel; halfop items depend on the network advertising 'h'.
            if (channelContext != null && net.CanModerate(channelContext))
            {
                var channelModerationMenu = new MenuItem { Header = "Channel Status" };
                if (itemStyle != null) channelModerationMenu.Style = itemStyle;

                // When the target's channel state is unknown, targetModes is empty and every mode
                // item is disabled, because each one requires targetStateAvailable.
                var targetStateAvailable = net.Client.TryGetChannelUserState(channelContext, nick, out var targetChannelUser);
                var targetModes = targetStateAvailable ? targetChannelUser!.Modes : new HashSet<char>();
                // Halfop items are shown either way. They are enabled only when 'h' is among the
                // network's prefix mode letters, and the tooltip explains why when they are not.
                var halfopSupported = net.Client.PrefixModeLetters.Contains('h');

                // Each pair offers only the change that would have an effect. For example, a user
                // holding 'o' gets Deop enabled and Op disabled. These actions call
                // DoChannelModeAction directly, without TryRun.
                channelModerationMenu.Items.Add(CreateItem("Op", () => DoChannelModeAction(net, channelContext, nick, "o"), targetStateAvailable && !targetModes.Contains('o'),
                    "Give this user channel operator status (+o)."));
                channelModerationMenu.Items.Add(CreateItem("Deop", () => DoChannelModeAction(net, channelContext, nick, "o", false), targetStateAvailable && targetModes.Contains('o'),
                    "Remove this user's channel operator status (-o)."));
                AddSeparatorIfPossible(channelModerationMenu, separatorStyle);

                channelModerationMenu.Items.Add(CreateItem("Halfop", () => DoChannelModeAction(net, channelContext, nick, "h"), halfopSupported && targetStateAvailable && !targetModes.Contains('h'),
                    halfopSupported ? "Give this user half-operator status (+h)." : "This network does not advertise half-operator (+h) support."));
                channelModerationMenu.Items.Add(CreateItem("Dehalfop", () => DoChannelModeAction(net, channelContext, nick, "h", false), halfopSupported && targetStateAvailable && targetModes.Contains('h'),
                    halfopSupported ? "Remove this user's half-operator status (-h)." : "This network does not advertise half-operator (+h) support."));

                AddSeparatorIfPossible(channelModerationMenu, separatorStyle);
                channelModerationMenu.Items.Add(CreateItem("Voice", () => DoChannelModeAction(net, channelContext, nick, "v"), targetStateAvailable && !targetModes.Contains('v'),
                    "Give this user voice (+v)."));
                channelModerationMenu.Items.Add(CreateItem("Devoice", () => DoChannelModeAction(net, channelContext, nick, "v", false), targetStateAvailable && targetModes.Contains('v'),
                    "Remove this user's voice (-v)."));

                contextMenu.Items.Add(channelModerationMenu);

                var moderationMenu = new MenuItem { Header = "Moderation" };
                if (itemStyle != null) moderationMenu.Style = itemStyle;
                // The adapter lambda lets AddModerationItems create items through the shared
                // factory without tooltips.
                AddModerationItems(moderationMenu, net, channelContext, nick, displayBuffer, (header, action, isEnabled) => CreateItem(header, action, isEnabled), itemStyle);
                contextMenu.Items.Add(moderationMenu);
            }

            // Fun & Extras groups the cosmetic/roleplay items behind the Options
            // checkbox for fun add-ons.
            if (displayBuffer.Kind is BufferKind.Channel or BufferKind.Query && AppSettings.Instance.FunAddonsEnabled)
            {
                var funMenu = new MenuItem { Header = "Fun & Extras" };
                if (itemStyle != null) funMenu.Style = itemStyle;

                AddFunAddonsMenu(funMenu, net, displayBuffer, itemStyle);

                contextMenu.Items.Add(funMenu);
            }

            // Query buffers use the "pmnick" popup location and every other buffer kind uses
            // "nick", whatever scriptLocation is.
            AddCustomPopupMenus(contextMenu, net, displayBuffer, displayBuffer.Kind == BufferKind.Query ? "pmnick" : "nick", nick, channelContext, itemStyle);
            // Script menus get the scriptLocation parameter, which defaults to "nick".
            AddScriptContextMenus(contextMenu, net, scriptLocation, displayBuffer, nick, channelContext, itemStyle, separatorStyle);

            // The menu is returned unopened. Its PlacementTarget and MousePoint placement are
            // already set for when the caller shows it.
            return contextMenu;
        }
    }
}
