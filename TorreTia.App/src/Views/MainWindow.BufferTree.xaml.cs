/*
 * Handles the main window's interaction with the sidebar buffer tree and the active channel:
 * double-clicks and the topic bar open channel settings, and a quick-actions menu opens channel
 * windows or hops, leaves and rejoins the channel. Hop and rejoin tie their PART and JOIN to a
 * captured live-session generation so a reconnect in between is detected. Drag-and-drop and the
 * move helpers reorder channel and query buffers inside one network. Every reorder path ends the
 * same way: set the sort mode to "custom", remember the sidebar order, re-apply pins, and save
 * profiles, logging an error line to the server buffer if saving fails. A drag starts on
 * mouse-down, which records a start point and a candidate buffer in shared fields that the
 * mouse-move handler consumes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;
using Forms = System.Windows.Forms;

namespace TorreTia.App.Views
{
    public partial class MainWindow : Window
    {
        // Open the Channel Settings window for the double-clicked channel.
        private void BufferTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject source) return;

            // Walk up from the click target to the TreeViewItem.
            DependencyObject? dep = source;
            // Clicks usually land on a child element inside the row, such as text or an icon, so
            // walk the parent chain until a TreeViewItem or the root is reached.
            while (dep != null && dep is not TreeViewItem)
                dep = GetParentAny(dep);

            if (dep is not TreeViewItem tvi) return;
            // Only channel rows open settings; for network, query and server rows the event is
            // left unhandled so the tree's default behaviour still runs.
            if (tvi.DataContext is not BufferViewModel buf || buf.Kind != BufferKind.Channel) return;

            e.Handled = true;
            var win = new ChannelSettingsWindow(buf.Network, buf.Name) { Owner = this };
            win.ShowDialog();
        }

        // Open the Channel Settings window via the top bar.
        private void TopicBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A single click on the topic bar does nothing here; only ClickCount 2 opens the
            // settings.
            if (e.ClickCount != 2) return;
            // This acts on the active buffer, not on anything under the cursor, so the bar always
            // refers to the channel currently shown.
            if (ViewModel.ActiveBuffer is not BufferViewModel buf || buf.Kind != BufferKind.Channel) return;

            e.Handled = true;
            var win = new ChannelSettingsWindow(buf.Network, buf.Name) { Owner = this };
            win.ShowDialog();
        }

        private void ChannelInfo_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.ActiveBuffer is not BufferViewModel buf || buf.Kind != BufferKind.Channel) return;
            var win = new ChannelInfoWindow(buf) { Owner = this };
            win.ShowDialog();
        }

        private void OpenActiveChannelDashboard()
        {
            // The mini dashboard opens with Show, so it is modeless and the main window stays
            // usable, unlike the info window.
            if (ViewModel.ActiveBuffer is not BufferViewModel buf || buf.Kind != BufferKind.Channel) return;
            var win = new ChannelMiniDashboardWindow(ViewModel, buf) { Owner = this };
            win.Show();
        }

        private void OpenActiveChannelInfo()
        {
            if (ViewModel.ActiveBuffer is not BufferViewModel buf || buf.Kind != BufferKind.Channel) return;
            var win = new ChannelInfoWindow(buf) { Owner = this };
            win.ShowDialog();
        }

        private void OpenActiveChannelProtection()
        {
            if (ViewModel.ActiveBuffer is not BufferViewModel buf || buf.Kind != BufferKind.Channel) return;
            var win = new ChannelProtectionWindow(buf.Name) { Owner = this };
            win.ShowDialog();
            // Runs after the modal protection window closes, so the shortcut states pick up any
            // changes made in it.
            ViewModel.RefreshActiveChannelShortcutStates();
        }

        private void OpenActiveChannelTimeline()
        {
            if (ViewModel.ActiveBuffer is not BufferViewModel buf || buf.Kind != BufferKind.Channel) return;
            var win = new ActivityTimelineWindow(buf) { Owner = this };
            win.Show();
        }

        private void OpenActiveChannelSelfWhois()
        {
            if (ViewModel.ActiveBuffer is not BufferViewModel buf || buf.Kind != BufferKind.Channel) return;
            // Opens the history card for the user's own current nick on this network; the channel
            // is only used to require a channel buffer.
            var win = new UserHistoryWindow(buf.Network, buf.Network.Client.CurrentNick) { Owner = this };
            win.Show();
        }

        /// <summary>
        /// If the client is on the channel but the buffer is not marked joined, it only fixes the
        /// flag and verifies membership. If both agree, it hops. If the client is not on the
        /// channel, it joins again.
        /// </summary>
        private async Task RejoinOrHopActiveChannelAsync()
        {
            if (ViewModel.ActiveBuffer is not BufferViewModel buf || buf.Kind != BufferKind.Channel) return;
            // Nothing is sent unless the network is connected.
            if (buf.Network.State != ConnectionState.Connected) return;

            if (buf.Network.Client.IsOnChannel(buf.Name))
            {
                if (!buf.IsJoinedChannel)
                {
                    buf.IsJoinedChannel = true;
                    buf.Network.VerifySelectedChannelMembership(buf.Name);
                    return;
                }

                await HopChannelAsync(buf.Network, buf.Name);
            }
            else
            {
                // The generation identifies the current live session; JoinKnownChannelAsync
                // receives it so the join can be tied to this session.
                long generation = buf.Network.CaptureLiveSessionGeneration();
                if (!buf.Network.IsLiveSessionCurrent(generation)) return;
                await buf.Network.JoinKnownChannelAsync(buf.Name, generation);
            }
        }

        private async Task HopActiveChannelAsync()
        {
            if (ViewModel.ActiveBuffer is not BufferViewModel buf || buf.Kind != BufferKind.Channel) return;
            await HopChannelAsync(buf.Network, buf.Name);
        }

        /// <summary>
        /// Parts the channel and then joins it again. Each exit after a successful
        /// TryBeginChannelAction passes through the finally block, which calls EndChannelAction.
        /// </summary>
        private async Task HopChannelAsync(NetworkViewModel network, string channel)
        {
            if (network.State != ConnectionState.Connected || !network.Client.IsOnChannel(channel)) return;
            // If TryBeginChannelAction refuses, no hop starts and EndChannelAction is never
            // reached.
            if (!TryBeginChannelAction(network, channel)) return;

            // Captured before the PART so a reconnect between the part and the join can be
            // detected.
            long generation = network.CaptureLiveSessionGeneration();
            // The hopping mark is set before parting; every failure path below calls CancelHopping
            // to undo it.
            network.MarkHopping(channel);

            try
            {
                // The PART goes through TryRunLiveSessionSendAsync with the captured generation;
                // false means it was not sent.
                bool sent = await network.TryRunLiveSessionSendAsync(
                    generation,
                    () => network.Client.PartAsync(channel));
                if (!sent)
                {
                    network.CancelHopping(channel);
                    return;
                }

                // Checked again after the await, because the session may have been replaced or
                // dropped while the PART was in flight.
                if (!network.IsLiveSessionCurrent(generation) || network.State != ConnectionState.Connected)
                {
                    network.CancelHopping(channel);
                    return;
                }

                if (!await network.JoinKnownChannelAsync(channel, generation))
                    network.CancelHopping(channel);
            }
            catch
            {
                // Clears the hopping mark and then rethrows, so callers still see the exception.
                network.CancelHopping(channel);
                throw;
            }
            finally
            {
                EndChannelAction(network, channel);
            }
        }

        /// <summary>
        /// Builds a fresh context menu on each click, placed below the button, with items for the
        /// active channel.
        /// </summary>
        private void ChannelQuickActions_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            var buf = ViewModel.ActiveBuffer;
            if (buf == null || buf.Kind != BufferKind.Channel) return;
            var net = buf.Network;
            string channel = buf.Name;

            // The `as` casts leave null when the resource is not a Style, and null styles are
            // simply not applied.
            var itemStyle = Application.Current.Resources["MossMenuItemStyle"] as Style;
            var menu = new ContextMenu
            {
                PlacementTarget = button,
                Placement = PlacementMode.Bottom
            };

            var contextMenuStyle = Application.Current.Resources["MossContextMenuStyle"] as Style;
            if (contextMenuStyle is not null)
                menu.Style = contextMenuStyle;

            // Local helper: it creates a styled MenuItem with an optional tooltip and enabled
            // state, and runs the action when the item is clicked.
            void add(string header, Action action, bool enabled = true, string? tip = null)
            {
                var mi = new MenuItem { Header = header, IsEnabled = enabled };
                if (itemStyle is not null) mi.Style = itemStyle;
                mi.ToolTip = tip;
                mi.Click += (_, _) => action();
                menu.Items.Add(mi);
            }

            void separator()
            {
                // A separator is added only after at least one item, so the menu never starts with
                // one.
                if (menu.Items.Count > 0)
                    menu.Items.Add(new Separator());
            }

            add("Channel Info...", OpenActiveChannelInfo);
            add("My User Card (WHOIS)...", OpenActiveChannelSelfWhois);
            // Lambdas capture net, channel and buf when the menu is built. The OpenActiveChannel*
            // items read ActiveBuffer again when clicked.
            add("Channel Settings...", () => new ChannelSettingsWindow(net, channel) { Owner = this }.ShowDialog());
            add("Channel Protection...", OpenActiveChannelProtection);
            add("Moderation Evidence...", () => new ProtectionEvidenceWindow(channel) { Owner = this }.ShowDialog());
            add("Activity Timeline...", OpenActiveChannelTimeline);

            separator();
            // The topic is stripped of mIRC formatting before copying. A blank topic becomes "",
            // which disables Copy Topic and swaps its tooltip.
            string topicText = string.IsNullOrWhiteSpace(buf.Topic)
                ? ""
                : MircTextFormatter.StripFormatting(buf.Topic);
            add("Copy Topic", () => ChannelInfoWindow.CopyChannelCommand(topicText),
                enabled: topicText.Length > 0,
                tip: topicText.Length == 0 ? "This channel does not currently have a topic." : "Copy the current channel topic to the clipboard.");
            // This is a heuristic (see CanLikelyChangeTopic); the item is only disabled, not
            // hidden, when it returns false.
            bool canTopic = CanLikelyChangeTopic(buf);
            add("Change Topic...", () => new ChannelTopicWindow(buf) { Owner = this }.Show(),
                enabled: canTopic,
                tip: canTopic ? "Set or clear the channel topic." : "This channel appears to be +t and TorreTia does not see operator-level channel status for your nick.");
            separator();

            // Hop and Leave are offered when the current nick is listed as a channel user;
            // otherwise only Rejoin is offered.
            if (net.Client.IsChannelUser(channel, net.Client.CurrentNick))
            {
                // The task is discarded, so the click handler does not await the hop and does not
                // observe its exceptions.
                add("Hop Channel", () => _ = HopActiveChannelAsync(),
                    tip: "Leave and immediately rejoin this channel");
                add("Leave Channel...", () => new ChannelPartWindow(buf) { Owner = this }.Show());
            }
            else
            {
                add("Rejoin Channel", () => _ = RejoinOrHopActiveChannelAsync(),
                    tip: "Join this channel again");
            }

            menu.IsOpen = true;
        }

        /// <summary>
        /// Any channel whose ModesDisplay lacks a 't' counts as changeable. With 't', the user's
        /// channel state must be known and must hold a prefix mode ranked above 'v'. Example: for
        /// PrefixModeLetters "qaohv", vIndex is 4, so q, a, o and h qualify, and a user with only v
        /// gets false. If 'v' is not in the letters, every prefix letter qualifies.
        /// </summary>
        private static bool CanLikelyChangeTopic(BufferViewModel buf)
        {
            if (string.IsNullOrEmpty(buf.ModesDisplay) || !buf.ModesDisplay.Contains('t'))
                return true;

            var client = buf.Network.Client;
            // An unknown channel or unknown user state gives false, because +t is already known to
            // be set.
            if (!client.Channels.TryGetValue(buf.Name, out var ch))
                return false;

            if (!client.TryGetChannelUserState(ch.Name, client.CurrentNick, out var user))
                return false;

            string prefixModes = client.PrefixModeLetters;
            int vIndex = prefixModes.IndexOf('v');
            int limit = vIndex < 0 ? prefixModes.Length : vIndex;
            for (int i = 0; i < limit; i++)
            {
                if (user.Modes.Contains(prefixModes[i]))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The same parent walk as the inline loops; it returns null when no TreeViewItem is an
        /// ancestor.
        /// </summary>
        private static TreeViewItem? FindTreeViewItemFromSource(DependencyObject? source)
        {
            DependencyObject? dep = source;
            while (dep != null && dep is not TreeViewItem)
                dep = GetParentAny(dep);
            return dep as TreeViewItem;
        }

        // Remember where a potential drag started, and the buffer under the cursor.
        private void BufferTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Recorded on every left press, including presses that never become drags; the
            // position is relative to BufferTree.
            _bufferTreeDragStart = e.GetPosition(BufferTree);
            var tvi = FindTreeViewItemFromSource(e.OriginalSource as DependencyObject);
            _bufferTreeDragBuffer = (tvi?.DataContext as BufferViewModel);
            // Reorderable buffer kinds only - server buffers stay pinned.
            if (_bufferTreeDragBuffer?.Kind is not (BufferKind.Channel or BufferKind.Query))
                _bufferTreeDragBuffer = null;
        }

        // Once the mouse has moved far enough with the left button held, start
        // the drag.
        private void BufferTree_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Without a pending channel or query buffer from the mouse-down, moving the mouse
            // never starts a drag.
            if (e.LeftButton != MouseButtonState.Pressed || _bufferTreeDragBuffer is null) return;

            Point p = e.GetPosition(BufferTree);
            // The drag is ignored only while the movement on both axes stays under the system
            // minimums; passing either one starts it.
            if (Math.Abs(p.X - _bufferTreeDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(p.Y - _bufferTreeDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            var buffer = _bufferTreeDragBuffer;
            // Cleared before DoDragDrop, which blocks until the drop ends, so one press starts at
            // most one drag.
            _bufferTreeDragBuffer = null;
            DragDrop.DoDragDrop(BufferTree, new DataObject(typeof(BufferViewModel), buffer), DragDropEffects.Move);
        }

        private void BufferTree_DragOver(object sender, DragEventArgs e)
        {
            // Set to None first, so every early exit below shows the no-drop cursor.
            e.Effects = DragDropEffects.None;

            if (!e.Data.GetDataPresent(typeof(BufferViewModel))) { e.Handled = true; return; }

            if (e.Data.GetData(typeof(BufferViewModel)) is not BufferViewModel dragged) { e.Handled = true; return; }
            if (FindTreeViewItemFromSource(e.OriginalSource as DependencyObject)?.DataContext is not BufferViewModel target) { e.Handled = true; return; }

            // Reorderable only within the same network and the same kind
            // (channels among channels, queries among queries).
            if (dragged.Network != target.Network || ReferenceEquals(dragged, target) ||
                dragged.Kind != target.Kind ||
                dragged.Kind is not (BufferKind.Channel or BufferKind.Query) ||
                target.Kind is not (BufferKind.Channel or BufferKind.Query))
            { e.Handled = true; return; }

            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void BufferTree_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(typeof(BufferViewModel)) is not BufferViewModel dragged) return;
            if (FindTreeViewItemFromSource(e.OriginalSource as DependencyObject)?.DataContext is not BufferViewModel target) return;

            // Drop repeats the DragOver checks rather than trusting the cursor effect.
            if (dragged.Network != target.Network || ReferenceEquals(dragged, target) ||
                dragged.Kind != target.Kind ||
                dragged.Kind is not (BufferKind.Channel or BufferKind.Query) ||
                target.Kind is not (BufferKind.Channel or BufferKind.Query))
                return;

            // The indices come from the network's full Buffers list, which also holds
            // non-reorderable buffers.
            var list = dragged.Network.Buffers;
            int from = list.IndexOf(dragged);
            int to = list.IndexOf(target);
            if (from < 0 || to < 0) return;

            // Drop above or below the target depending on which half it lands in.
            var item = FindTreeViewItemFromSource(e.OriginalSource as DependencyObject);
            // Lands just below the target when dropped on its lower half, or just above when
            // dropped on its upper half. Example: dragging up from 5 onto 2 and dropping low gives
            // to=3; dragging down from 1 onto 4 and dropping high gives to=3.
            if (item != null)
            {
                double half = item.ActualHeight / 2.0;
                if (e.GetPosition(item).Y > half && from > to) to++;
                else if (e.GetPosition(item).Y <= half && from < to) to--;
            }
            // Keeps the index in range after the ++ or -- adjustment.
            to = Math.Clamp(to, 0, list.Count - 1);
            if (from != to) list.Move(from, to);
            // These three calls run in the same order in every reorder path, even when from equals
            // to and nothing moved.
            dragged.Network.Profile.ChannelSortMode = "custom";
            dragged.Network.RememberSidebarBufferOrder();
            dragged.Network.ReorderBuffersForPins();

            // Keep the new order for this session but report a save failure.
            if (!ViewModel.TrySaveProfiles())
            {
                // A failed save keeps the new order in memory and reports it as an error line in
                // the network's server buffer.
                dragged.Network.ServerBuffer.AddLine(
                    MessageKind.Error,
                    "",
                    "*** The conversation order changed for this session, but TorreTia could not save the new order.");
            }
            e.Handled = true;
        }

        // Move a buffer to the slot of the network's first channel or query.
        private void MoveConversationToTop(BufferViewModel buffer)
        {
            var n = buffer.Network;
            // Finds the index of the first channel or query in the full list; if there is none,
            // the index falls back to Buffers.Count.
            int topSlot = n.Buffers
                .Select((b, i) => new { b, i })
                .FirstOrDefault(x => x.b.Kind is BufferKind.Channel or BufferKind.Query)?.i ?? n.Buffers.Count;
            int from = n.Buffers.IndexOf(buffer);
            if (from >= 0 && topSlot >= 0 && from != topSlot)
                n.Buffers.Move(from, topSlot);
            // Sort mode, remembered order, pins and save all run even when the buffer was already
            // at the top.
            n.Profile.ChannelSortMode = "custom";
            n.RememberSidebarBufferOrder();
            n.ReorderBuffersForPins();

            if (!ViewModel.TrySaveProfiles())
            {
                n.ServerBuffer.AddLine(
                    MessageKind.Error,
                    "",
                    "*** The conversation order changed for this session, but TorreTia could not save the new order.");
            }
        }

        // Shift a channel one slot up (direction -1) / down (+1) among its
        // network's channels, then persist the new order.
        private void MoveChannelOneSlot(BufferViewModel channel, int direction)
        {
            var n = channel.Network;

            // The network's channel buffers, in order.
            var block = n.Buffers.Where(b => b.Kind == BufferKind.Channel).ToList();
            int idx = block.IndexOf(channel), target = idx + direction;
            // Moving the first channel up or the last channel down does nothing and saves nothing.
            if (idx < 0 || target < 0 || target >= block.Count) return;

            // Moves the channel to its neighbour's index in the full list. Example: with [server,
            // #a, query, #b], moving #b up gives Move(3,1), which produces [server, #b, #a,
            // query].
            n.Buffers.Move(n.Buffers.IndexOf(channel), n.Buffers.IndexOf(block[target]));
            n.Profile.ChannelSortMode = "custom";
            n.RememberSidebarBufferOrder();
            n.ReorderBuffersForPins();
            if (!ViewModel.TrySaveProfiles())
                n.ServerBuffer.AddLine(MessageKind.Error, "", "*** Channel order could not be saved.");
        }

        private void MoveChannelToBottom(BufferViewModel channel)
        {
            var n = channel.Network;
            var block = n.Buffers.Where(b => b.Kind == BufferKind.Channel).ToList();
            if (block.Count == 0) return;
            // The last channel in list order; moving onto its index places the channel after it,
            // while non-channel buffers further down stay where they are.
            var last = block[^1];

            // Already last: it returns before any order or save work.
            if (ReferenceEquals(last, channel)) return;
            n.Buffers.Move(n.Buffers.IndexOf(channel), n.Buffers.IndexOf(last));
            n.Profile.ChannelSortMode = "custom";
            n.RememberSidebarBufferOrder();
            n.ReorderBuffersForPins();
            if (!ViewModel.TrySaveProfiles())
                n.ServerBuffer.AddLine(MessageKind.Error, "", "*** Channel order could not be saved.");
        }

        // Right-click context menu on a tree row.
        private void BufferTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject source) return;
            // Walk up to the TreeViewItem.
            DependencyObject? dep = source;
            while (dep != null && dep is not TreeViewItem) dep = GetParentAny(dep);
            if (dep is not TreeViewItem item) return;

            // The row is selected before its menu opens, and marking the event handled stops the
            // tree's default right-click handling; the menu depends on the row's view-model type.
            switch (item.DataContext)
            {
                case NetworkGroupViewModel group:
                    item.IsSelected = true;
                    e.Handled = true;
                    ShowGroupMenu(group, item);
                    break;

                case NetworkViewModel net:
                    item.IsSelected = true;
                    e.Handled = true;
                    ShowConnectionMenu(net, item);
                    break;

                case BufferViewModel b:
                    // Buffer kinds other than channel, query and server get no menu, and the event
                    // stays unhandled.
                    switch (b.Kind)
                    {
                        case BufferKind.Channel:
                            item.IsSelected = true;
                            e.Handled = true;
                            ShowChannelMenu(b, item);
                            break;

                        case BufferKind.Query:
                            var q = b;
                            item.IsSelected = true;
                            e.Handled = true;
                            ShowQueryMenu(q, item);
                            break;

                        case BufferKind.Server:
                            var s = b;
                            item.IsSelected = true;
                            e.Handled = true;
                            ShowStatusMenu(s, item);
                            break;
                    }

                    break;
            }
        }
    }
}
