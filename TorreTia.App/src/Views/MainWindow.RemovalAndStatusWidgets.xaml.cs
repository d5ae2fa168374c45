/*
 * Confirms and performs removal of a single network or a whole network heading, and refreshes the
 * status bar widgets. Both removal methods warn more strongly when channels are joined, remove the
 * item from the view model in memory, and then try to persist profiles, warning the user if saving
 * fails. The status refresh reads the widget toggles from the shared settings, picks one network
 * to describe, and tallies muted, reminder, unread and mention counts across every buffer.
 * Now-playing text is fetched at most every ten seconds and cached in window fields, so repeated
 * calls reuse the last result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Asks for confirmation before disconnecting and forgetting one network, then saves the
        /// updated profiles.
        /// </summary>
        private void RemoveNetwork(NetworkGroupViewModel group, NetworkViewModel net)
        {
            // Only channel buffers are listed; the names shape the warning text and the choice of
            // icon, not the removal itself.
            List<string> joinedChannels = net.Buffers
                .Where(b => b.Kind == BufferKind.Channel)
                .Select(b => b.Name)
                .ToList();
            string warning = joinedChannels.Count > 0
                ? $"Remove {net.DisplayLabel}? You're currently in {joinedChannels.Count} channel(s) " +
                  $"({string.Join(", ", joinedChannels)}) - removing it disconnects and forgets its " +
                  $"saved settings (channels, nickname, password, everything). This can't be undone."
                : "Remove " + net.DisplayLabel + "? This disconnects and forgets its saved settings " +
                  "(channels, nickname, password, everything). This can't be undone.";
            // Any answer other than Yes, including closing the dialog, leaves the network
            // untouched.
            if (MessageBox.Show(this, warning, "TorreTia",
                MessageBoxButton.YesNo,
                joinedChannels.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Removal happens in memory before saving, and a failed save does not undo it: the
            // network stays gone for this session and the user is only warned.
            ViewModel.RemoveNetwork(group, net);
            if (!ViewModel.TrySaveProfiles())
            {
                MessageBox.Show(this,
                    "The network was removed from this session, but TorreTia could not save the change. It may return after you restart TorreTia.",
                    "Remove Network", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Same confirm, remove and save flow as RemoveNetwork, applied to every network under the
        /// heading.
        /// </summary>
        private void RemoveGroup(NetworkGroupViewModel group)
        {
            // Channels are flattened across all networks, so networks with 2 and 1 joined channels
            // give a count of 3.
            List<string> joinedChannels = group.Networks
                .SelectMany(n => n.Buffers.Where(b => b.Kind == BufferKind.Channel))
                .Select(b => b.Name)
                .ToList();
            int serverCount = group.Networks.Count;
            // The server count appears only for more than one network; a heading with one or zero
            // networks shows just its name.
            string plural = serverCount > 1 ? $" ({serverCount} servers)" : "";
            string warning = joinedChannels.Count > 0
                ? $"Remove '{group.Name}'{plural}? You're currently in {joinedChannels.Count} channel(s) " +
                  $"({string.Join(", ", joinedChannels)}) - removing it disconnects and forgets everything under this heading."
                : $"Remove '{group.Name}'{plural}? This disconnects and forgets everything under this heading.";
            if (MessageBox.Show(this, warning, "TorreTia",
                MessageBoxButton.YesNo,
                joinedChannels.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            ViewModel.RemoveGroup(group);
            // As with a single network, the heading stays removed in memory even when saving
            // fails.
            if (!ViewModel.TrySaveProfiles())
            {
                MessageBox.Show(this,
                    "The heading was removed from this session, but TorreTia could not save the change. It may return after you restart TorreTia.",
                    "Remove Heading", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// forceNowPlaying skips the ten-second poll wait but not the in-progress guard, so a
        /// forced call during a running fetch still shows the cached text.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshStatusWidgetsAsync(bool forceNowPlaying = false)
        {
            AppSettings settings = AppSettings.Instance;
            // The first non-null source wins; when all are null, each widget below falls back to
            // its own placeholder text.
            NetworkViewModel? network = ViewModel.SingleNetwork ?? ViewModel.InfoNetwork ?? ViewModel.ActiveBuffer?.Network;

            // Visibility is reapplied on every call, while the text of a hidden widget is left as
            // it was.
            StatusConnectionWidget.Visibility = settings.StatusWidgetConnection ? Visibility.Visible : Visibility.Collapsed;
            StatusLatencyWidget.Visibility = settings.StatusWidgetLatency ? Visibility.Visible : Visibility.Collapsed;
            StatusTlsWidget.Visibility = settings.StatusWidgetTls ? Visibility.Visible : Visibility.Collapsed;
            StatusProfileWidget.Visibility = settings.StatusWidgetProfile ? Visibility.Visible : Visibility.Collapsed;
            StatusUnreadWidget.Visibility = settings.StatusWidgetUnread ? Visibility.Visible : Visibility.Collapsed;

            // When the main window is inactive, no buffer counts as viewed, so the active buffer's
            // unread and mention flags are counted too.
            BufferViewModel? viewedBuffer = NotificationCenter.IsMainWindowActive ? ViewModel.ActiveBuffer : null;
            int mutedCount = 0;
            int reminderCount = 0;
            int unreadCount = 0;
            int mentionCount = 0;
            foreach (NetworkGroupViewModel group in ViewModel.NetworkGroups)
            {
                foreach (NetworkViewModel buffers in group.Networks)
                {
                    foreach (BufferViewModel buffer in buffers.Buffers)
                    {
                        if (buffer.IsNotificationMuted) mutedCount++;
                        if (buffer.IsConversationReminderDue) reminderCount++;
                        // Only the unread and mention tallies skip the viewed buffer; muted and
                        // reminder counts include it.
                        if (!ReferenceEquals(buffer, viewedBuffer))
                        {
                            if (buffer.HasUnread) unreadCount++;
                            if (buffer.IsMentioned) mentionCount++;
                        }
                    }
                }
            }
            // These two widgets appear only when their count is above zero.
            StatusMutedWidget.Visibility = mutedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusReminderWidget.Visibility = reminderCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusNowPlayingWidget.Visibility = settings.StatusWidgetNowPlaying ? Visibility.Visible : Visibility.Collapsed;
            if (mutedCount > 0)
            {
                StatusMutedText.Text = $"Muted {mutedCount}";
                StatusMutedWidget.ToolTip =
                    $"{mutedCount} conversation{(mutedCount == 1 ? " is" : "s are")} temporarily muted. Click to manage muted conversations.";
            }
            if (reminderCount > 0)
            {
                // One due reminder reads "Reminder 1"; three read "Reminders 3".
                StatusReminderText.Text = reminderCount == 1 ? "Reminder 1" : $"Reminders {reminderCount}";
                StatusReminderWidget.ToolTip =
                    $"{reminderCount} conversation reminder{(reminderCount == 1 ? " is" : "s are")} due. Click to open the reminder view.";
            }

            if (settings.StatusWidgetConnection)
            {
                StatusConnectionText.Text = network != null
                    ? $"● {network.DisplayLabel}: {network.State}"
                    : "● No network";
            }

            if (settings.StatusWidgetLatency)
            {
                StatusLatencyText.Text = network == null ? "Quality —" : network.ConnectionQualityStatusText;
                StatusLatencyWidget.ToolTip = network == null
                    ? "Connection quality: no active network is selected."
                    : network.ConnectionQualitySummary;
            }

            if (settings.StatusWidgetTls)
            {
                StatusTlsText.Text = network == null ? "TLS —" : network.Profile.UseTls ? "TLS On" : "TLS Off";
            }

            if (settings.StatusWidgetProfile)
            {
                string profile = StatusProfileService.Current.Name;
                // The away suffix needs both a chosen network and a client reporting away; with no
                // network, only the profile name is shown.
                string suffix = network?.Client.IsAway == true ? " • Away" : string.Empty;
                StatusProfileText.Text = profile + suffix;
            }

            if (settings.StatusWidgetUnread)
            {
                // With 5 unread and 2 mentions this shows "Unread 5 • Mentions 2"; with no
                // mentions the mention part is dropped.
                StatusUnreadText.Text = mentionCount > 0
                    ? $"Unread {unreadCount} • Mentions {mentionCount}"
                    : $"Unread {unreadCount}";
            }

            if (settings.StatusWidgetNowPlaying)
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // The flag stops overlapping fetches across awaits, and the timestamp limits
                // polling to one fetch per interval unless forced.
                if (!_statusNowPlayingRefreshInProgress && (forceNowPlaying || now >= _nextStatusNowPlayingPollUtc))
                {
                    _statusNowPlayingRefreshInProgress = true;
                    // The next poll time is set before awaiting, so calls made during the fetch or
                    // within ten seconds after it reuse the cached text.
                    _nextStatusNowPlayingPollUtc = now.AddSeconds(10);
                    try
                    {
                        NowPlayingService.NowPlayingInfo? nowPlaying = await NowPlayingService.GetCurrentAsync();
                        _statusNowPlayingText = nowPlaying == null
                            ? "Nothing playing"
                            : string.IsNullOrWhiteSpace(nowPlaying.Artist)
                                ? "♫ " + nowPlaying.Title
                                : "♫ " + nowPlaying.Artist + " – " + nowPlaying.Title;
                    }
                    catch
                    {
                        // Any failure becomes fixed text, and because the next poll time was
                        // already pushed forward, the retry waits for the normal interval.
                        _statusNowPlayingText = "Now Playing unavailable";
                    }
                    finally
                    {
                        // Clearing the flag in finally keeps one failed fetch from blocking all
                        // later polls.
                        _statusNowPlayingRefreshInProgress = false;
                    }
                }

                // The cached text is written on every call, even when no fetch ran this time.
                StatusNowPlayingText.Text = _statusNowPlayingText;
            }
        }
    }
}
