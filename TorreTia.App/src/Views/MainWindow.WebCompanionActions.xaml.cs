/*
 * Carries out web companion requests against the live IRC networks and builds the state snapshot
 * the companion reads. Most actions look up a network by exact profile name among non-retired
 * networks and give up unless exactly one matches. They then require a connected state and a
 * current live-session generation before acting. Sends go through TryRunLiveSessionSendAsync with
 * the generation captured earlier, so the send is tied to the session the checks saw. Every action
 * returns a bool and never reports why it failed.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Views;

public partial class MainWindow : Window
{
        /// <summary>
        /// Joins or parts a channel after the policy check, the single-network lookup and the state
        /// checks all pass; the result comes from the guarded send, and any exception becomes
        /// false.
        /// </summary>
        private async Task<bool> RunWebCompanionChannelAction(string networkName, string channel, bool joining)
        {
            if (!WebCompanion.WebCompanionChannelPolicy.IsSafeChannel(channel)) return false;
            // Take(2) is enough to tell a unique match from an ambiguous one without scanning
            // every network.
            var matches = ViewModel.NetworkGroups
                .SelectMany(g => g.Networks)
                .Where(n => !n.IsRetired && string.Equals(n.Profile.Name, networkName, StringComparison.Ordinal))
                .Take(2)
                .ToArray();
            if (matches.Length != 1) return false;
            var net = matches[0];
            if (net.State != ConnectionState.Connected) return false;
            // The generation is captured before any membership checks so the send below is refused
            // if the session changes in the meantime.
            var generation = net.CaptureLiveSessionGeneration();
            if (!net.IsLiveSessionCurrent(generation)) return false;
            var onChannel = net.Client.IsOnChannel(channel);
            // A request that changes nothing fails, for example a join while already on the
            // channel, or a part while not on it.
            if (joining == onChannel) return false;
            if (!joining)
            {
                // Parting also requires a channel buffer that this session owns, so a leftover
                // buffer from an earlier session cannot trigger a part.
                var targetBuffer = net.FindLiveBuffer(channel, BufferKind.Channel);
                if (targetBuffer == null || !net.OwnsLiveBuffer(targetBuffer)) return false;
            }
            try
            {
                // The send is passed as a lambda, so it only starts if TryRunLiveSessionSendAsync
                // accepts the generation.
                return await net.TryRunLiveSessionSendAsync(generation,
                    () => joining ? net.Client.JoinAsync(channel) : net.Client.PartAsync(channel));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Requests a nick change on one connected network and returns the guarded send's result;
        /// exceptions become false.
        /// </summary>
        private async Task<bool> ChangeWebCompanionNick(string networkName, string nick)
        {
            if (!WebCompanion.WebCompanionQueryPolicy.IsSafeNick(nick)) return false;
            var matches = ViewModel.NetworkGroups
                .SelectMany(g => g.Networks)
                .Where(n => !n.IsRetired && string.Equals(n.Profile.Name, networkName, StringComparison.Ordinal))
                .Take(2)
                .ToArray();
            if (matches.Length != 1) return false;
            var network = matches[0];
            if (network.State != ConnectionState.Connected
                || string.Equals(network.Client.CurrentNick, nick, StringComparison.OrdinalIgnoreCase)) return false;
            var generation = network.CaptureLiveSessionGeneration();
            if (!network.IsLiveSessionCurrent(generation)) return false;
            try
            {
                return await network.TryRunLiveSessionSendAsync(generation,
                    () => network.Client.ChangeNickAsync(nick));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Matches are counted across buffers rather than networks, so a name that fits buffers on
        /// two networks is treated as ambiguous. Only owned channel and query buffers qualify,
        /// which leaves server buffers out.
        /// </summary>
        private bool MarkWebCompanionBufferRead(string networkName, string bufferName)
        {
            var matches = ViewModel.NetworkGroups
                .SelectMany(g => g.Networks)
                .Where(n => !n.IsRetired && string.Equals(n.Profile.Name, networkName, StringComparison.Ordinal))
                .SelectMany(n => n.Buffers.Where(b => string.Equals(b.Name, bufferName, StringComparison.Ordinal)
                    && b.Kind is BufferKind.Channel or BufferKind.Query && n.OwnsLiveBuffer(b)))
                .Take(2)
                .ToArray();
            if (matches.Length != 1) return false;
            matches[0].MarkRead();
            return true;
        }

        /// <summary>
        /// Sends text to one channel or query buffer and returns true only if the session that
        /// passed the checks is still current after the await.
        /// </summary>
        private async Task<bool> SendWebCompanionLiteralMessage(string networkName, string bufferName, string message)
        {
            // Retired networks are not filtered out before counting, so a retired network sharing
            // the name makes the lookup ambiguous and the call fails.
            var networks = ViewModel.NetworkGroups
                .SelectMany(g => g.Networks)
                .Where(n => string.Equals(n.Profile.Name, networkName, StringComparison.Ordinal))
                .ToArray();
            if (networks.Length != 1) return false;
            var network = networks[0];
            if (network.IsRetired || network.State != ConnectionState.Connected) return false;
            var buffers = network.Buffers
                .Where(b => string.Equals(b.Name, bufferName, StringComparison.Ordinal)
                    && b.Kind is BufferKind.Channel or BufferKind.Query)
                .ToArray();
            if (buffers.Length != 1 || !network.OwnsLiveBuffer(buffers[0])) return false;
            // A channel buffer must still be joined; query buffers skip this check.
            if (buffers[0].Kind == BufferKind.Channel && !network.Client.IsOnChannel(buffers[0].Name))
                return false;
            var generation = network.CaptureLiveSessionGeneration();
            if (!network.IsLiveSessionCurrent(generation)) return false;
            await ViewModel.SendLiteralTextAsync(message, buffers[0]);
            // Auto-away hears about the input only while the session is unchanged, so a reconnect
            // during the send does not reset idle tracking for the new session.
            if (network.IsLiveSessionCurrent(generation))
                _autoAwayService.NotifyUserInput(network, isNormalChat: true);
            return network.IsLiveSessionCurrent(generation);
        }

        /// <summary>
        /// Leaves away state through the auto-away service, and only when the client currently
        /// reports being away.
        /// </summary>
        private bool ReturnWebCompanionFromAway(string networkName)
        {
            var matches = ViewModel.NetworkGroups
                .SelectMany(g => g.Networks)
                .Where(n => !n.IsRetired && string.Equals(n.Profile.Name, networkName, StringComparison.Ordinal))
                .Take(2)
                .ToArray();
            if (matches.Length != 1) return false;
            var network = matches[0];
            if (network.State != ConnectionState.Connected || !network.Client.IsAway) return false;
            _autoAwayService.ComeBack(network);
            return true;
        }

        /// <summary>
        /// Marks one connected network as away with a user-given reason, not an idle-triggered one.
        /// </summary>
        private bool SetWebCompanionAway(string networkName, string reason)
        {
            // Both limits apply: 120 characters of three bytes each pass the 240-character test
            // but reach 360 UTF-8 bytes and are rejected.
            if (string.IsNullOrWhiteSpace(reason)
                || reason.Length > 240
                || System.Text.Encoding.UTF8.GetByteCount(reason) > 300
                || reason.Any(char.IsControl))
            {
                return false;
            }
            var matches = ViewModel.NetworkGroups
                .SelectMany(g => g.Networks)
                .Where(n => !n.IsRetired && string.Equals(n.Profile.Name, networkName, StringComparison.Ordinal))
                .Take(2)
                .ToArray();
            if (matches.Length != 1 || matches[0].State != ConnectionState.Connected) return false;
            _autoAwayService.GoAway(matches[0], reason, triggeredByIdle: false);
            return true;
        }

    /// <summary>
    /// Builds an anonymous object describing every network, including retired ones, with their
    /// buffers, users and recent messages. Each call increments the shared sequence counter, so
    /// later snapshots carry higher numbers.
    /// </summary>
    private object CaptureWebCompanionSnapshot()
        {
            var timestamp = DateTimeOffset.UtcNow;
            var instanceId = _webCompanionInstanceId;
            var sequence = ++_webCompanionSnapshotSequence;
            var webProtectionEvents = CaptureWebProtectionEvents();
            // The first 40 normalized presets are taken before filtering, so fewer than 40 can
            // remain.
            var savedAwayPresets = AwayPresetLibrary.Normalize(AppSettings.Instance.SavedAwayMessages)
                .Take(40)
                .Where(x => x.Length <= 240 && !x.Any(char.IsControl))
                .ToArray();
            var awayMessage = AppSettings.Instance.AutoAwayMessage;
            var selected = ViewModel.ActiveBuffer;
            return new
            {
                capturedAt = timestamp,
                desktopInstanceId = instanceId,
                snapshotSequence = sequence,
                protectionEvents = webProtectionEvents,
                awayPresets = savedAwayPresets,
                defaultAwayMessage = awayMessage,
                active = selected == null ? "" : $"{selected.Network.Profile.Name}/{selected.Name}",
                networks = ViewModel.NetworkGroups.SelectMany(group => group.Networks).Select(network => new
                {
                    id = network.Profile.Name,
                    label = network.DisplayLabel,
                    state = network.State.ToString(),
                    nick = network.Client.CurrentNick,
                    away = network.Client.IsAway,
                    operModeReported = network.Client.IsOper,
                    operVerified = network.Client.IsOperStatusVerified,
                    userModesKnown = network.UserModesDisplay != "-",
                    autoOperConfigured = network.Profile.AutoOper,
                    buffers = network.Buffers.Select(buffer => new
                    {
                        id = $"{network.Profile.Name}/{buffer.Name}",
                        name = buffer.Name,
                        kind = buffer.Kind.ToString(),
                        topic = buffer.Topic,
                        modes = buffer.ModesDisplay,
                        unread = buffer.UnreadCount,
                        people = buffer.Users.Take(350).Select(user => new
                        {
                            nick = user.Nick,
                            prefix = user.PrefixSymbol.ToString(),
                            role = user.RoleLabel
                        }).ToArray(),
                        messages = buffer.GetWebCompanionMessages(1000).Select(message => new
                        {
                            time = message.Timestamp,
                            sender = message.Sender,
                            kind = message.Kind.ToString(),
                            text = message.Text,
                            historical = message.IsHistorical
                        }).ToArray()
                    }).ToArray()
                }).ToArray()
            };
        }

        /// <summary>
        /// A cast rather than "as": a DataContext of another type throws instead of yielding null.
        /// </summary>
        private MainViewModel ViewModel => (MainViewModel)DataContext;
}
