/*
 * Keeps the main window's transcript render caches, header line, utility-buffer shortcut strip and
 * topic line in step with the view model, and reacts when the active buffer changes. The shortcut
 * strip is rebuilt from scratch on each refresh. It shows either one button per utility buffer, or
 * one drop-down button per network or server label whose menu opens or closes the buffers in that
 * group. Click handlers read the target buffer back from each control's Tag.
 * ViewModel_PropertyChanged sends each property change to the matching refresh. On an
 * "ActiveBuffer" change it moves drafts, scroll state and collection subscriptions to the new
 * buffer in a fixed order, timing each stage for slow-operation logging.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

public partial class MainWindow : Window
{
    // ---- transcript render caches ----

    private int CountInactiveTranscriptCachedLines()
    {
        // Counts rendered lines in every cached buffer except the active one. For example,
        // background caches of 120 and 80 lines plus an active cache of 500 give 200.
        var count = 0;
        foreach (var entry in _transcriptRenderCaches)
        {
            if (entry.Key != ViewModel.ActiveBuffer)
                count += entry.Value.RenderedLines.Count;
        }
        return count;
    }

    /// <summary>
    /// Walks the LRU list from its first node and removes the first buffer that is not active, from
    /// both the list and the dictionary so the two stay paired. Returns false when the only cached
    /// buffer is the active one or nothing is cached, which lets a caller loop on it until it
    /// fails.
    /// </summary>
    private bool TryEvictOldestInactiveTranscriptCache()
    {
        var node = _transcriptRenderCacheLru.First;
        while (node is not null)
        {
            var next = node.Next;
            var buffer = node.Value;
            if (buffer != ViewModel.ActiveBuffer)
            {
                _transcriptRenderCacheLru.Remove(node);
                _transcriptRenderCaches.Remove(buffer);
                return true;
            }
            node = next;
        }
        return false;
    }

    private void InvalidateTranscriptRenderCachesAndRebuild()
    {
        // Pending renders are cancelled before the caches are cleared, and the active cache
        // reference is dropped, so the rebuild starts with no cached lines.
        CancelPendingMessageRenders();
        _transcriptRenderCaches.Clear();
        _transcriptRenderCacheLru.Clear();
        _activeTranscriptRenderCache = null;
        RebuildMessageDocument();
    }

    private void NoteUiQueueHighWater()
    {
        // Tracks the peak length of each pending queue; both values only ever grow.
        if (_pendingMessageRenders.Count > _renderQueueHighWater)
            _renderQueueHighWater = _pendingMessageRenders.Count;
        if (_pendingMessageRemovals.Count > _trimQueueHighWater)
            _trimQueueHighWater = _pendingMessageRemovals.Count;
    }

    // ---- header ----

    private void RefreshActiveUserLocalTime()
    {
        var buffer = ViewModel.ActiveBuffer;
        // The local time applies only to query buffers. In any other case the text is blanked as
        // well as collapsed, so a previous buffer's time cannot reappear later.
        if (buffer is null || buffer.Kind != BufferKind.Query)
        {
            UserLocalTimeHeaderText.Visibility = Visibility.Collapsed;
            UserLocalTimeHeaderText.Text = "";
            return;
        }

        // The lookup is keyed by network host plus buffer name. A null result hides the line, just
        // as a non-query buffer does.
        var localTime = UserNotesService.Instance.GetLocalTimeDisplay(buffer.Network.Profile.Host, buffer.Name);
        if (localTime is null)
        {
            UserLocalTimeHeaderText.Visibility = Visibility.Collapsed;
            UserLocalTimeHeaderText.Text = "";
            return;
        }

        UserLocalTimeHeaderText.Text = "Local time: " + localTime;
        UserLocalTimeHeaderText.Visibility = Visibility.Visible;
    }

    // ---- top utility buffer shortcuts ----

    private static string GetTopUtilityNetworkLabel(NetworkViewModel network)
    {
        // Fallback order is the network name reported by the client, then the profile name, then
        // the first label of the host, then DisplayLabel. Names are trimmed first, so
        // whitespace-only values fall through.
        var networkName = network.Client.NetworkName?.Trim();
        if (!string.IsNullOrWhiteSpace(networkName))
            return networkName;

        var profileName = network.Profile.Name?.Trim();
        if (!string.IsNullOrWhiteSpace(profileName))
            return profileName;

        var host = network.Profile.Host?.Trim();
        if (string.IsNullOrWhiteSpace(host))
            return network.DisplayLabel;

        // Host "irc.example.net" gives "irc". dot <= 0 covers both no dot (-1) and a leading dot
        // (0); in those cases the whole host is kept.
        var dot = host.IndexOf('.');
        return dot <= 0 ? host : host.Substring(0, dot);
    }

    private static string GetTopUtilityServerLabel(NetworkViewModel network)
    {
        // Unlike the network label, these values are returned untrimmed; whitespace-only still
        // counts as missing.
        if (!string.IsNullOrWhiteSpace(network.Client.CurrentServerName))
            return network.Client.CurrentServerName;
        if (!string.IsNullOrWhiteSpace(network.Profile.Host))
            return network.Profile.Host;
        return network.DisplayLabel;
    }

    private static string GetTopUtilityGroupLabel(NetworkViewModel network, TopUtilityBufferGrouping grouping)
    {
        // None, or any value not listed, yields an empty string.
        return grouping switch
        {
            TopUtilityBufferGrouping.Network => GetTopUtilityNetworkLabel(network),
            TopUtilityBufferGrouping.Server => GetTopUtilityServerLabel(network),
            _ => string.Empty,
        };
    }

    private void RefreshTopUtilityBufferShortcuts()
    {
        // Returns without changes when either named element is null.
        if (TopUtilityShortcutPanel is null || TopUtilityShortcutSeparator is null)
            return;

        var settings = AppSettings.Instance;
        // Clearing the children when the feature is off removes the old buttons together with
        // their click handlers.
        if (!settings.ShowTopUtilityBufferShortcuts)
        {
            TopUtilityShortcutPanel.Children.Clear();
            TopUtilityShortcutPanel.Visibility = Visibility.Collapsed;
            TopUtilityShortcutSeparator.Visibility = Visibility.Collapsed;
            return;
        }

        var scope = settings.TopUtilityBufferScope;
        var grouping = settings.TopUtilityBufferGrouping;
        // The scope's "active" network is the info panel's network first, then the active buffer's
        // network, then SingleNetwork. If all three are null, the per-network filter keeps only
        // buffers whose Network is null.
        var activeNetwork = ViewModel.InfoNetwork ?? ViewModel.ActiveBuffer?.Network ?? ViewModel.SingleNetwork;

        // Flattens every network's buffers, keeps utility kinds, applies the scope, then sorts by
        // utility order and by name ignoring case.
        var buffers = ViewModel.NetworkGroups
            .SelectMany(group => group.Networks)
            .SelectMany(network => network.Buffers)
            .Where(buffer => BufferRoutingService.IsUtilityKind(buffer.Kind))
            .Where(buffer => scope == TopUtilityBufferScope.AllConnections || buffer.Network == activeNetwork)
            .OrderBy(buffer => BufferRoutingService.UtilityOrder(buffer.Kind))
            .ThenBy(buffer => buffer.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        TopUtilityShortcutPanel.Children.Clear();
        if (grouping == TopUtilityBufferGrouping.None)
        {
            foreach (var buffer in buffers)
                AddFlatTopUtilityShortcut(buffer, scope);
        }
        else
        {
            // Labels are grouped ignoring case, so "Libera" and "libera" share one button; the
            // group key keeps the casing of the first buffer seen. Groups are ordered by that key.
            foreach (var group in buffers
                         .GroupBy(buffer => GetTopUtilityGroupLabel(buffer.Network, grouping), StringComparer.OrdinalIgnoreCase)
                         .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
                AddGroupedTopUtilityShortcut(group.Key, group.ToList(), grouping);
        }

        // The separator always follows the panel, so an empty list hides both.
        var visibility = buffers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        TopUtilityShortcutPanel.Visibility = visibility;
        TopUtilityShortcutSeparator.Visibility = visibility;
    }

    private void AddFlatTopUtilityShortcut(BufferViewModel buffer, TopUtilityBufferScope scope)
    {
        var label = buffer.Name;
        // In all-connections scope the network label is appended, so same-named utility buffers on
        // two networks can be told apart. The unread count is appended only when positive.
        if (scope == TopUtilityBufferScope.AllConnections)
            label = label + " · " + GetTopUtilityNetworkLabel(buffer.Network);
        if (buffer.UnreadCount > 0)
            label += $" ({buffer.UnreadCount})";

        var isActive = buffer == ViewModel.ActiveBuffer;
        var button = new Button
        {
            Content = label,
            Tag = buffer,
            ToolTip = "Open " + buffer.Name + " on " + buffer.Network.DisplayLabel,
            FontWeight = isActive ? FontWeights.Bold : FontWeights.SemiBold,
        };
        button.SetResourceReference(StyleProperty, "TopUtilityShortcutButton");
        // Unread styling takes priority over active styling and forces bold. HasUnread alone
        // triggers it even when UnreadCount is zero.
        if (buffer.HasUnread || buffer.UnreadCount > 0)
        {
            button.SetResourceReference(Control.BorderBrushProperty, "UnreadBrush");
            button.SetResourceReference(Control.ForegroundProperty, "UnreadBrush");
            button.FontWeight = FontWeights.Bold;
        }
        else if (isActive)
        {
            button.SetResourceReference(Control.BorderBrushProperty, "AccentBrush");
            button.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
        }
        button.Click += TopUtilityShortcut_Click;

        // The shortcut and its close button sit side by side in one StackPanel. Both carry the
        // buffer in Tag, which their click handlers read.
        var host = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        host.Children.Add(button);

        var closeButton = new Button
        {
            Content = "✕",
            Tag = buffer,
            Padding = new Thickness(7, 3, 7, 3),
            Margin = new Thickness(0, 2, 3, 2),
            MinWidth = 28,
            MinHeight = 30,
            ToolTip = "Close " + buffer.Name + " (hide this utility view)",
            Cursor = Cursors.Hand,
        };
        closeButton.SetResourceReference(StyleProperty, "TopUtilityShortcutButton");
        closeButton.Click += TopUtilityClose_Click;
        host.Children.Add(closeButton);

        TopUtilityShortcutPanel.Children.Add(host);
    }

    private void AddGroupedTopUtilityShortcut(string groupLabel, IReadOnlyList<BufferViewModel> buffers, TopUtilityBufferGrouping grouping)
    {
        // Negative counts are clamped to zero before summing. The total is always shown, even at
        // zero, e.g. "Libera (0)".
        var unreadTotal = buffers.Sum(buffer => Math.Max(0, buffer.UnreadCount));
        var label = $"{groupLabel} ({unreadTotal})";
        var menu = new ContextMenu();
        // True only when the group holds two or more distinct networks. Skip(1).Any() avoids
        // counting them all.
        var spansNetworks = buffers.Select(buffer => buffer.Network).Distinct().Skip(1).Any();

        // The final tiebreak on DisplayLabel keeps same-named buffers from different networks in a
        // fixed order.
        foreach (var buffer in buffers
                     .OrderBy(buffer => BufferRoutingService.UtilityOrder(buffer.Kind))
                     .ThenBy(buffer => buffer.Name, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(buffer => buffer.Network.DisplayLabel, StringComparer.OrdinalIgnoreCase))
        {
            var itemLabel = buffer.Name;
            if (spansNetworks)
            {
                // The detail shows the dimension the group does not: the server when grouped by
                // network, the network when grouped by server.
                var detail = grouping == TopUtilityBufferGrouping.Network
                    ? GetTopUtilityServerLabel(buffer.Network)
                    : GetTopUtilityNetworkLabel(buffer.Network);
                itemLabel = itemLabel + " · " + detail;
            }
            if (buffer.UnreadCount > 0)
                itemLabel += $" ({buffer.UnreadCount})";

            var openItem = new MenuItem
            {
                Header = itemLabel,
                Tag = buffer,
                FontWeight = buffer == ViewModel.ActiveBuffer ? FontWeights.Bold : FontWeights.Normal,
                ToolTip = "Open " + buffer.Name + " on " + buffer.Network.DisplayLabel,
            };
            openItem.Click += TopUtilityGroupedItem_Click;
            menu.Items.Add(openItem);

            // Each buffer gets an open item followed by a close item. The close handler accepts
            // any FrameworkElement, so it works for these MenuItems as well as for the flat close
            // buttons.
            var closeItem = new MenuItem
            {
                Header = "Close " + itemLabel,
                Tag = buffer,
                ToolTip = "Hide " + buffer.Name + " on " + buffer.Network.DisplayLabel,
            };
            closeItem.Click += TopUtilityClose_Click;
            menu.Items.Add(closeItem);
        }

        var containsActive = buffers.Any(buffer => buffer == ViewModel.ActiveBuffer);
        // The menu is also set as ContextMenu, which TopUtilityGroupShortcut_Click reads. This
        // lets a left click open the same menu a right click would.
        var button = new Button
        {
            Content = label,
            Tag = menu,
            ContextMenu = menu,
            ToolTip = grouping == TopUtilityBufferGrouping.Network
                ? "Open utility buffers for IRC network " + groupLabel
                : "Open utility buffers for IRC server " + groupLabel,
            FontWeight = containsActive ? FontWeights.Bold : FontWeights.SemiBold,
        };
        button.SetResourceReference(StyleProperty, "TopUtilityShortcutButton");
        // Uses the same precedence as the flat buttons: unread first, then active.
        if (buffers.Any(buffer => buffer.HasUnread || buffer.UnreadCount > 0))
        {
            button.SetResourceReference(Control.BorderBrushProperty, "UnreadBrush");
            button.SetResourceReference(Control.ForegroundProperty, "UnreadBrush");
            button.FontWeight = FontWeights.Bold;
        }
        else if (buffers.Any(buffer => buffer == ViewModel.ActiveBuffer))
        {
            button.SetResourceReference(Control.BorderBrushProperty, "AccentBrush");
            button.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
        }
        button.Click += TopUtilityGroupShortcut_Click;
        TopUtilityShortcutPanel.Children.Add(button);
    }

    private void ScheduleTreeSelectionToActiveBuffer(BufferViewModel buffer)
    {
        // Each call bumps the generation, so when several syncs are queued only the latest runs.
        // It also does nothing if the active buffer has changed again before Background priority
        // lets it run.
        var generation = ++_treeSelectionSyncGeneration;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (generation != _treeSelectionSyncGeneration)
                return;
            if (ViewModel.ActiveBuffer != buffer)
                return;
            SyncTreeSelectionToActiveBuffer(buffer);
        }), DispatcherPriority.Background);
    }

    private void TopUtilityGroupShortcut_Click(object sender, RoutedEventArgs e)
    {
        // A left click opens the button's menu directly below it.
        if (sender is not Button button || button.ContextMenu is not { } menu)
            return;
        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void TopUtilityGroupedItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Tag is not BufferViewModel buffer)
            return;
        // Both info selections are cleared before ActiveBuffer is set, matching the flat shortcut
        // handler.
        ViewModel.InfoGroup = null;
        ViewModel.InfoNetwork = null;
        ViewModel.ActiveBuffer = buffer;
    }

    private void TopUtilityClose_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not BufferViewModel buffer)
            return;
        // Marks the routed event handled so the click stops routing to ancestors.
        e.Handled = true;
        // The Contains check makes a click on a leftover control for an already removed buffer
        // harmless. The strip is rebuilt either way, which drops that control.
        if (buffer.Network.Buffers.Contains(buffer))
            buffer.Network.RemoveBuffer(buffer);
        RefreshTopUtilityBufferShortcuts();
    }

    private void TopUtilityShortcut_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not BufferViewModel buffer)
            return;
        ViewModel.InfoGroup = null;
        ViewModel.InfoNetwork = null;
        ViewModel.ActiveBuffer = buffer;
    }

    private void RefreshTopicTextDisplay()
    {
        // Inlines are cleared first, so a null active buffer leaves the topic empty.
        TopicTextDisplay.Inlines.Clear();
        var buffer = ViewModel.ActiveBuffer;
        if (buffer is null)
            return;
        // Channels with a non-empty raw topic pass that raw text to the mIRC formatter; every
        // other case uses TopicOrFallback.
        var topic = buffer.Kind == BufferKind.Channel && !string.IsNullOrEmpty(buffer.RawTopic)
            ? buffer.RawTopic
            : buffer.TopicOrFallback;
        MircTextFormatter.AppendFormatted(TopicTextDisplay.Inlines, topic, TopicTextDisplay.Foreground);
    }

    // ---- active buffer switching ----

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        string? p = e.PropertyName;
        // Checked before the branches below, because several of them return early.
        if (p == nameof(MainViewModel.ActiveBuffer)
            || p == nameof(MainViewModel.IsActiveJoinedChannel)
            || p == nameof(MainViewModel.IsShowingAnyInfoPanel))
            RefreshComposerIdentityBadge();

        // A topic-only change needs nothing else, so it returns here.
        if (e.PropertyName == "ActiveTopicRaw")
        {
            RefreshTopicTextDisplay();
            return;
        }
        // The shortcut scope depends on InfoNetwork, so the strip is rebuilt. There is no return,
        // but the ActiveBuffer check further down stops the handler afterwards.
        if (e.PropertyName == "InfoNetwork")
            RefreshTopUtilityBufferShortcuts();

        // These changes only affect the nick list, so the handler stops after applying them.
        if (e.PropertyName is "IsActiveChannel" or "IsActiveJoinedChannel" or "IsActiveQuery" or "IsActivePeopleSidebarVisible")
        {
            ApplyNickListVisibility();
            return;
        }
        if (e.PropertyName != "ActiveBuffer")
            return;

        RefreshNotifyWatchView();
        // Cancels any older-log load still running for the previous buffer and re-enables its
        // button for the new one.
        _olderLoggedMessagesLoadCts?.Cancel();
        _olderLoggedMessagesLoadCts = null;
        OlderLoggedMessagesButton.IsEnabled = true;

        var switchTimer = Stopwatch.StartNew();
        var switchStages = new List<string>();
        var stageStart = switchTimer.Elapsed;
        // Each mark records the time since the previous mark; marks at 3.2 ms and 5.0 ms produce
        // "draft=1.8ms".
        void MarkStage(string stage)
        {
            var now = switchTimer.Elapsed;
            switchStages.Add($"{stage}={(now - stageStart).TotalMilliseconds:0.0}ms");
            stageStart = now;
        }

        RecordConversationHistory(ViewModel.ActiveBuffer);
        RefreshTopUtilityBufferShortcuts();
        MarkStage("history-nav");

        _inputHistoryController.Reset();
        // Order matters: the draft is captured while _draftBuffer still points at the previous
        // buffer, and only then is _draftBuffer reassigned and the new draft restored. Swapping
        // these steps would store the old text under the new buffer.
        CaptureCurrentDraft();
        _draftBuffer = ViewModel.ActiveBuffer;
        RestoreDraftForActiveBuffer();
        MarkStage("draft");

        QueueRecoverySnapshot();
        MarkStage("recovery-queue");

        RefreshAwayButton();
        RefreshActiveUserLocalTime();
        RefreshPmUserInfoPanel(true);
        RefreshTopicTextDisplay();
        MarkStage("header-state");

        // Queued on the dispatcher, so both run after this handler returns.
        Dispatcher.BeginInvoke(new Action(ApplyNickListVisibility));
        Dispatcher.BeginInvoke(new Action(ApplyPeopleFilter));

        // The previously shown buffer's scroll position is saved before its renders are cancelled
        // and the document is rebuilt.
        CaptureMessageScrollState(_displayedMessageBuffer);
        MarkStage("old-scroll");

        CancelPendingMessageRenders();
        MarkStage("cancel-render");

        // Detaches from the previous buffer's collections so their changes no longer reach the
        // transcript or people handlers.
        if (_subscribedMessages is not null)
            _subscribedMessages.CollectionChanged -= Messages_CollectionChanged;
        if (_subscribedPeople is not null)
            _subscribedPeople.CollectionChanged -= PeopleUsers_CollectionChanged;

        var buffer = ViewModel.ActiveBuffer;
        if (buffer is not null)
        {
            buffer.Messages.CollectionChanged += Messages_CollectionChanged;
            buffer.Users.CollectionChanged += PeopleUsers_CollectionChanged;
            _subscribedPeople = buffer.Users;
            _subscribedMessages = buffer.Messages;
            EnsureRecentQueryHistory(buffer);
            MarkStage("subscriptions");

            RebuildMessageDocument();
            MarkStage("transcript-start");

            // Set after RebuildMessageDocument returns, then tree selection is queued rather than
            // done inline.
            _displayedMessageBuffer = buffer;
            ActiveBufferTracker.VisibleCurrent = buffer;
            ScheduleTreeSelectionToActiveBuffer(buffer);
            MarkStage("tree-sync-queued");

            Dispatcher.BeginInvoke(new Func<bool>(() => MessageInput.Focus()));
        }
        else
        {
            // With no buffer, every display field is reset, and suppression and opacity are
            // restored, so the transcript is not left hidden from an interrupted rebuild.
            _subscribedMessages = null;
            _subscribedPeople = null;
            _displayedMessageBuffer = null;
            ActiveBufferTracker.VisibleCurrent = null;
            _messageDisplaySuppressedForRebuild = false;
            MessageDisplay.Opacity = 1;
            _restoringMessageScrollState = false;
        }

        MarkStage("finish");
        var handlerElapsed = switchTimer.Elapsed;
        var handlerMs = handlerElapsed.TotalMilliseconds;
        var stageSummary = string.Join(", ", switchStages);
        var activeForProbe = ViewModel.ActiveBuffer;
        // Logs the synchronous handler time using the same 100 that the combined check below uses.
        UiResponsivenessMonitor.LogSlowOperation(
            "channel-switch-handler",
            handlerElapsed,
            activeForProbe?.Network.Profile.Name,
            activeForProbe?.Name,
            activeForProbe?.Messages.Count ?? 0,
            activeForProbe?.Users.Count ?? 0,
            100L);

        // The timestamp is taken before queueing at Input priority. The measured delay is how long
        // the dispatcher takes to reach input-level work after the handler. A debug line is
        // written when handler time plus that delay reach 100 ms, e.g. 60 + 45 = 105.
        var probeQueuedAt = Stopwatch.GetTimestamp();
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var inputDelay = Stopwatch.GetElapsedTime(probeQueuedAt);
            UiResponsivenessMonitor.LogSlowOperation(
                "channel-switch-input-ready",
                inputDelay,
                activeForProbe?.Network.Profile.Name,
                activeForProbe?.Name,
                activeForProbe?.Messages.Count ?? 0,
                activeForProbe?.Users.Count ?? 0,
                100L);
            if (handlerMs + inputDelay.TotalMilliseconds >= 100)
                Debug.WriteLine($"channel-switch: handler {handlerMs:0}ms, input-ready {inputDelay.TotalMilliseconds:0}ms [{stageSummary}]");
        }), DispatcherPriority.Input);
    }
}
