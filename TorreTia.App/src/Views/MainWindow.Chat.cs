/*
 * Drives the chat pane's scrolling and the "older logged messages" prompt. Scroll, wheel and mouse
 * handlers decide whether the view follows the live bottom or stays paused. The choice is stored
 * per buffer in _messageScrollStates, and a new-message counter runs while paused. Deferred
 * dispatcher callbacks snap the view back to the bottom; each one rechecks the pause, selection
 * and active-buffer state first. For the prompt, a background scan counts locally saved history
 * older than the earliest live message, and the count is cached per buffer under that timestamp. A
 * panel shows the count and hides itself after five minutes. Clicking it loads the entries, keeps
 * the scroll position, then asks the server for still older history where the client supports it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

public partial class MainWindow
{
    /// <summary>
    /// Turns a press in the message display into a selection drag once
    /// LiveScrollStateController.IsSelectionDrag accepts the offset from the press point, judged
    /// against the system minimum drag distances. It then pauses live following so arriving
    /// messages do not scroll the selection away. Once _messageSelectionDragged is set, later moves
    /// skip the check.
    /// </summary>
    private void MessageDisplay_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_messageSelectionPointerDown || e.LeftButton != MouseButtonState.Pressed)
            return;

        var p = e.GetPosition(MessageDisplay);
        if (!_messageSelectionDragged && LiveScrollStateController.IsSelectionDrag(
                p.X - _messageSelectionStart.X, p.Y - _messageSelectionStart.Y,
                SystemParameters.MinimumHorizontalDragDistance, SystemParameters.MinimumVerticalDragDistance))
        {
            _messageSelectionDragged = true;
            SetMessageFollowLive(false);
        }
    }

    private void MessageDisplay_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_messageSelectionPointerDown)
            return;

        // The pointer flag is cleared before the click check so later ScrollChanged events are no
        // longer treated as part of a selection.
        _messageSelectionPointerDown = false;
        // Only a plain click (no drag) that began at the bottom while following gets a bottom
        // ensure, so clicking never leaves a following view off the live end.
        if (!_messageSelectionDragged && _messageSelectionStartedAtBottom && !_messageAutoScrollPaused)
        {
            if (_displayedMessageBuffer is { } liveBuffer)
                ScheduleLiveAppendBottomEnsure(liveBuffer);
        }
    }

    private void MessageScrollViewer_ScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Offset changes made while a saved scroll state is being restored are ignored, so the
        // restore cannot flip the follow mode.
        if (_restoringMessageScrollState)
            return;

        // Content or viewport growth while following, with no gesture or thumb drag under way,
        // queues one snap at ContextIdle. The scheduled flag merges a burst of extent changes into
        // a single snap. The callback rechecks everything, because the user may have started
        // scrolling or switched buffers before it runs.
        if ((Math.Abs(e.ExtentHeightChange) > 0.01 || Math.Abs(e.ViewportHeightChange) > 0.01)
            && !_messageAutoScrollPaused
            && !_messageSelectionPointerDown
            && !_messageUserScrollGesture
            && Mouse.Captured is not Thumb
            && !_messageExtentBottomRepairScheduled
            && _displayedMessageBuffer is { } extentBuffer)
        {
            _messageExtentBottomRepairScheduled = true;
            Dispatcher.BeginInvoke(() =>
            {
                _messageExtentBottomRepairScheduled = false;
                if (_messageAutoScrollPaused || _messageSelectionPointerDown || _messageUserScrollGesture
                    || Mouse.Captured is Thumb || !ReferenceEquals(extentBuffer, ViewModel.ActiveBuffer))
                    return;
                SnapMessageDisplayToLiveBottom(extentBuffer);
            }, DispatcherPriority.ContextIdle);
        }

        // Changes that did not move the offset end here; the steps below react only to real
        // vertical movement.
        if (Math.Abs(e.VerticalChange) <= 0.01)
            return;

        // After the prompt is suppressed, it comes back only when the user scrolls more than 40 px
        // away from the top and then returns within 4 px. For example, offsets 0 → 120 → 2 remove
        // the suppression and re-evaluate the button; 0 → 30 → 2 do not.
        if (_displayedMessageBuffer is { } promptBuffer
            && _olderLoggedMessagesSuppressed.Contains(promptBuffer))
        {
            var offset = (sender as ScrollViewer)?.VerticalOffset ?? 0;
            if (offset > 40)
                _olderLoggedMessagesLeftTopAfterSuppress.Add(promptBuffer);
            else if (offset <= 4 && _olderLoggedMessagesLeftTopAfterSuppress.Remove(promptBuffer))
            {
                _olderLoggedMessagesSuppressed.Remove(promptBuffer);
                UpdateOlderLoggedMessagesButton(promptBuffer);
            }
        }

        // Movement while the left button is held from a press in the display is selection
        // autoscroll, so following pauses.
        if (_messageSelectionPointerDown && Mouse.LeftButton == MouseButtonState.Pressed)
        {
            SetMessageFollowLive(false);
            return;
        }

        // Reaching the bottom by any means resumes following.
        if (IsMessageDisplayNearBottom())
        {
            SetMessageFollowLive(true);
            return;
        }

        var scrollbarThumbDrag = Mouse.Captured is Thumb;

        // Movement that came from neither the wheel nor the scrollbar thumb, while following, is
        // treated as layout drift. It is snapped back at Render priority, after checking that the
        // same buffer is still active.
        if (!_messageUserScrollGesture && !scrollbarThumbDrag)
        {
            if (!_messageAutoScrollPaused && _displayedMessageBuffer is { } liveBuffer)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (_messageAutoScrollPaused || _messageSelectionPointerDown)
                        return;
                    if (!ReferenceEquals(liveBuffer, ViewModel.ActiveBuffer))
                        return;
                    SnapMessageDisplayToLiveBottom(liveBuffer);
                }, DispatcherPriority.Render);
            }

            return;
        }

        // Any remaining movement is a user scroll away from the bottom. Following pauses, and
        // earlier transcript lines are flushed when ShouldHydrateEarlierTranscriptPrefix asks for
        // it.
        SetMessageFollowLive(false);

        if (ShouldHydrateEarlierTranscriptPrefix(sender as ScrollViewer))
            SchedulePendingMessageRenderFlush();
    }

    private void MessageDisplay_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // This flag makes the ScrollChanged events raised by this wheel tick count as a user
        // gesture, not as drift to snap back.
        _messageUserScrollGesture = true;
        // Scrolling up (positive Delta) while a prefix-hydration snapshot is pending for the
        // active buffer pauses following and may flush more earlier lines at once.
        if (e.Delta > 0
            && _pendingPrefixHydrationSnapshot is not null
            && _pendingMessageRenderBuffer is not null
            && ReferenceEquals(_pendingMessageRenderBuffer, ViewModel.ActiveBuffer))
        {
            SetMessageFollowLive(false);
            if (ShouldHydrateEarlierTranscriptPrefix(GetMessageScrollViewer()))
                SchedulePendingMessageRenderFlush();
        }

        // Runs at Input priority, after the wheel's scroll has been applied. Ending near the
        // bottom resumes following only if no prefix hydration is pending, so a pending hydration
        // is not snapped away.
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsMessageDisplayNearBottom())
                SetMessageFollowLive(false);
            else if (_pendingPrefixHydrationSnapshot is null)
                SetMessageFollowLive(true);

            _messageUserScrollGesture = false;
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// _messageAutoScrollPaused is updated even when no buffer is displayed. When following, the
    /// saved offset is 0; when paused, it is the current offset clamped at 0 or more. With no
    /// viewer it is also 0.
    /// </summary>
    private void SetMessageFollowLive(bool followLive)
    {
        _messageAutoScrollPaused = !followLive;
        if (followLive)
            ResetPausedNewMessageIndicator();

        if (_displayedMessageBuffer is null)
            return;

        var viewer = GetMessageScrollViewer();
        _messageScrollStates[_displayedMessageBuffer] = new MessageScrollState
        {
            FollowLive = followLive,
            VerticalOffset = followLive || viewer is null ? 0 : Math.Max(0, viewer.VerticalOffset)
        };
    }

    /// <summary>
    /// Counts only while paused, and ignores zero or negative counts. For example, calls with 1 and
    /// then 3 show "1 new message ↓" and then "4 new messages ↓".
    /// </summary>
    private void NotePausedNewMessages(int count)
    {
        if (count <= 0 || !_messageAutoScrollPaused)
            return;

        _pausedNewMessageCount += count;
        NewMessagesButton.Content = _pausedNewMessageCount == 1
            ? "1 new message ↓"
            : $"{_pausedNewMessageCount} new messages ↓";
        NewMessagesButton.Visibility = Visibility.Visible;
    }

    private void ResetPausedNewMessageIndicator()
    {
        _pausedNewMessageCount = 0;
        NewMessagesButton.Visibility = Visibility.Collapsed;
        NewMessagesButton.Content = "New messages";
    }

    /// <summary>
    /// Defaults to the active buffer. The count uses N0 formatting, so 1234 shows as "(1,234)" in
    /// cultures that group with commas. The older-logged prompt is refreshed afterwards, because it
    /// depends on archivedCount being zero.
    /// </summary>
    private void UpdateEarlierSessionMessagesButton(BufferViewModel? buffer = null)
    {
        buffer ??= ViewModel.ActiveBuffer;
        if (EarlierSessionMessagesButton is null)
            return;
        var archivedCount = buffer?.ArchivedSessionMessageCount ?? 0;
        EarlierSessionMessagesButton.Visibility =
            archivedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        EarlierSessionMessagesButton.Content = archivedCount > 0
            ? $"Load earlier session messages ({archivedCount:N0})"
            : "Load earlier session messages";
        UpdateOlderLoggedMessagesButton(buffer);
    }

    /// <summary>
    /// The automatic prompt applies only to non-server buffers that are neither a local VPN report
    /// nor a raw debug buffer.
    /// </summary>
    private static bool SupportsAutomaticOlderLogPrompt(BufferViewModel buffer) =>
        buffer is not null && buffer.Kind != BufferKind.Server
        && !IsLocalVpnReport(buffer) && !buffer.Network.IsRawDebugBuffer(buffer);

    /// <summary>
    /// Returns a count only while archived session messages are fully loaded and the cache entry
    /// was made for the same earliest live timestamp. Otherwise it returns 0, so a stale count is
    /// never reported after earlier lines arrive.
    /// </summary>
    private int GetOlderLoggedMessagesAvailableCount(BufferViewModel buffer)
    {
        if (!SupportsAutomaticOlderLogPrompt(buffer) || buffer.ArchivedSessionMessageCount > 0)
            return 0;
        var earliest = GetEarliestLiveMessageTimestamp(buffer);
        return _olderLoggedMessagesAvailability.TryGetValue(buffer, out var availability)
               && availability.EarliestMessage == earliest ? availability.Count : 0;
    }

    private void UpdateOlderLoggedMessagesButton(BufferViewModel? buffer = null)
    {
        if (OlderLoggedMessagesButton is null || OlderLoggedMessagesPanel is null)
            return;
        buffer ??= ViewModel.ActiveBuffer;
        // Each call cancels any scan still running before deciding, so at most one availability
        // scan belongs to this window at a time.
        _olderLoggedMessagesAvailabilityCts?.Cancel();
        _olderLoggedMessagesAvailabilityCts = null;
        if (!SupportsAutomaticOlderLogPrompt(buffer) || buffer.ArchivedSessionMessageCount > 0)
        {
            HideOlderLoggedMessagesPanel();
            return;
        }
        var earliest = GetEarliestLiveMessageTimestamp(buffer);
        if (_olderLoggedMessagesAvailability.TryGetValue(buffer, out var cached)
            && cached.EarliestMessage == earliest)
        {
            ApplyOlderLoggedMessagesAvailability(buffer, cached.Count);
            return;
        }

        // On a cache miss the panel stays hidden until the new background count finishes. The new
        // source is stored so the next call can cancel it.
        HideOlderLoggedMessagesPanel();
        var operationCts = new CancellationTokenSource();
        _olderLoggedMessagesAvailabilityCts = operationCts;
        TaskReliability.Observe(RefreshOlderLoggedMessagesAvailabilityAsync(buffer, earliest, operationCts),
            $"Older logged messages availability");
    }


    private async Task RefreshOlderLoggedMessagesAvailabilityAsync(
        BufferViewModel buffer,
        DateTimeOffset earliest,
        CancellationTokenSource operationCts)
    {
        // Profile name, host and buffer name are read on the calling thread, so the background
        // lambda uses only these copies and the token.
        var token = operationCts.Token;
        var networkName = buffer.Network.Profile.Name;
        var networkHost = buffer.Network.Profile.Host;
        var bufferName = buffer.Name;
        try
        {
            var available = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                // The gate is entered with the token, so a cancelled scan stops waiting. Wait sits
                // outside the try, which means Release in finally runs only after the gate was
                // actually entered.
                OlderLoggedAvailabilityScanGate.Wait(token);
                try
                {
                    token.ThrowIfCancellationRequested();
                    var scanStopwatch = Stopwatch.GetTimestamp();
                    var count = ActivityHistoryService.CountForBufferBefore(
                        networkName, networkHost, bufferName, earliest, token);
                    var scanElapsed = Stopwatch.GetElapsedTime(scanStopwatch);
                    // Scans taking 250 ms or more are logged with their duration and result.
                    if (scanElapsed.TotalMilliseconds >= 250)
                        ErrorLogService.WriteMessage(
                            "Older message availability",
                            $"Background history count took {scanElapsed.TotalMilliseconds:F0} ms; result={count}; no UI-thread scan.");
                    token.ThrowIfCancellationRequested();
                    return count;
                }
                finally
                {
                    OlderLoggedAvailabilityScanGate.Release();
                }
            }, token);

            if (token.IsCancellationRequested)
                return;
            await Dispatcher.InvokeAsync(() =>
            {
                if (token.IsCancellationRequested)
                    return;
                // The result is cached even if the user has switched buffers, so returning to that
                // buffer is a cache hit.
                _olderLoggedMessagesAvailability[buffer] = new OlderLoggedMessagesAvailability(earliest, available);
                if (!ReferenceEquals(ViewModel.ActiveBuffer, buffer))
                    return;
                // If the earliest live message changed during the scan, the count is out of date.
                // UpdateOlderLoggedMessagesButton then misses the cache and starts a fresh scan.
                if (GetEarliestLiveMessageTimestamp(buffer) != earliest)
                    UpdateOlderLoggedMessagesButton(buffer);
                else
                    ApplyOlderLoggedMessagesAvailability(buffer, available);
            });
        }
        catch (OperationCanceledException) { }
        catch { }
        finally
        {
            // The field is cleared only if it still holds this operation's source, so a newer
            // scan's source survives. Each operation disposes only its own source.
            if (ReferenceEquals(_olderLoggedMessagesAvailabilityCts, operationCts))
                _olderLoggedMessagesAvailabilityCts = null;
            operationCts.Dispose();
        }
    }

    private void ApplyOlderLoggedMessagesAvailability(BufferViewModel buffer, int available)
    {
        // The button is re-enabled only when no load is running, so a refresh cannot unlock it in
        // the middle of a load.
        if (_olderLoggedMessagesLoadCts is null)
            OlderLoggedMessagesButton.IsEnabled = true;
        var suppressed = _olderLoggedMessagesSuppressed.Contains(buffer);
        if (!SupportsAutomaticOlderLogPrompt(buffer) || available <= 0 || suppressed)
        {
            HideOlderLoggedMessagesPanel();
            return;
        }

        // The five-minute auto-hide starts only when the panel newly appears for this buffer, so
        // repeated refreshes do not restart the timer. For example, 1500 shows "Load older
        // messages (1,500 locally saved)".
        var panelAlreadyVisibleForBuffer = OlderLoggedMessagesPanel.Visibility == Visibility.Visible
            && ReferenceEquals(_olderLoggedMessagesPanelBuffer, buffer);
        OlderLoggedMessagesButton.Content = $"Load older messages ({available:N0} locally saved)";
        OlderLoggedMessagesPanel.Visibility = Visibility.Visible;
        if (!panelAlreadyVisibleForBuffer)
            StartOlderLoggedMessagesAutoHide(buffer);
    }

    private void HideOlderLoggedMessagesPanel()
    {
        // Hiding does not suppress the prompt, so the next update may show it again.
        OlderLoggedMessagesPanel.Visibility = Visibility.Collapsed;
        _olderLoggedMessagesAutoHideCts?.Cancel();
        _olderLoggedMessagesPanelBuffer = null;
    }

    private void StartOlderLoggedMessagesAutoHide(BufferViewModel buffer)
    {
        _olderLoggedMessagesAutoHideCts?.Cancel();
        var operationCts = new CancellationTokenSource();
        _olderLoggedMessagesAutoHideCts = operationCts;
        _olderLoggedMessagesPanelBuffer = buffer;
        TaskReliability.Observe(AutoHideOlderLoggedMessagesAsync(buffer, operationCts), "Older logged messages auto-hide");
    }

    private async Task AutoHideOlderLoggedMessagesAsync(BufferViewModel buffer, CancellationTokenSource operationCts)
    {
        var token = operationCts.Token;
        try
        {
            // Cancelling during the delay throws OperationCanceledException, which is swallowed
            // below.
            await Task.Delay(TimeSpan.FromMinutes(5), token);
            if (token.IsCancellationRequested)
                return;
            await Dispatcher.InvokeAsync(() =>
            {
                // The prompt is suppressed only if the panel is still showing for the same buffer
                // when the five minutes run out.
                if (!ReferenceEquals(_olderLoggedMessagesPanelBuffer, buffer)
                    || OlderLoggedMessagesPanel.Visibility != Visibility.Visible)
                {
                    return;
                }
                SuppressOlderLoggedMessagesPrompt(buffer);
            });
        }
        catch (OperationCanceledException) { }
        finally
        {
            if (ReferenceEquals(_olderLoggedMessagesAutoHideCts, operationCts))
                _olderLoggedMessagesAutoHideCts = null;
            operationCts.Dispose();
        }
    }

    private void SuppressOlderLoggedMessagesPrompt(BufferViewModel buffer)
    {
        _olderLoggedMessagesSuppressed.Add(buffer);
        // Clearing the left-top marker means the user must again scroll more than 40 px down
        // before a return to the top restores the prompt.
        _olderLoggedMessagesLeftTopAfterSuppress.Remove(buffer);
        OlderLoggedMessagesPanel.Visibility = Visibility.Collapsed;
        _olderLoggedMessagesAutoHideCts?.Cancel();
        _olderLoggedMessagesPanelBuffer = null;
    }

    private void DismissOlderLoggedMessagesButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.ActiveBuffer is { } buffer)
            SuppressOlderLoggedMessagesPrompt(buffer);
    }

    private void ShowOlderLoggedMessagesPrompt(BufferViewModel buffer)
    {
        // An explicit request clears both suppression markers, makes the buffer active and
        // re-evaluates both history buttons.
        _olderLoggedMessagesSuppressed.Remove(buffer);
        _olderLoggedMessagesLeftTopAfterSuppress.Remove(buffer);
        ViewModel.ActiveBuffer = buffer;
        UpdateEarlierSessionMessagesButton(buffer);
    }

    private async void OlderLoggedMessagesButton_Click(object sender, RoutedEventArgs e)
    {
        var buffer = ViewModel.ActiveBuffer;
        if (buffer is null || !SupportsAutomaticOlderLogPrompt(buffer))
            return;
        // The user has acted, so the auto-hide timer is stopped.
        _olderLoggedMessagesAutoHideCts?.Cancel();
        _olderLoggedMessagesPanelBuffer = null;
        if (buffer.ArchivedSessionMessageCount > 0)
        {
            MessageBox.Show(this, "Load the earlier session messages first.", "Older messages", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Messages[0] is taken as the earliest line. An empty buffer reads from now backwards. The
        // identity set lets log entries already on screen be skipped.
        var earliest = buffer.Messages.Count > 0 ? buffer.Messages[0].Timestamp : DateTimeOffset.Now;
        var existing = buffer.Messages
            .Select(m => HistoryIdentity(m.Timestamp, m.Kind, m.Sender, m.Text))
            .ToHashSet(StringComparer.Ordinal);
        var networkName = buffer.Network.Profile.Name;
        var networkHost = buffer.Network.Profile.Host;
        var bufferName = buffer.Name;
        // Any earlier load is cancelled, and this operation's source becomes the owner of the
        // button state.
        _olderLoggedMessagesLoadCts?.Cancel();
        var operationCts = new CancellationTokenSource();
        _olderLoggedMessagesLoadCts = operationCts;
        OlderLoggedMessagesButton.IsEnabled = false;
        OlderLoggedMessagesButton.Content = "Loading older messages…";
        List<ActivityHistoryEntry> entries;
        try
        {
            entries = await Task.Run(() =>
            {
                operationCts.Token.ThrowIfCancellationRequested();
                var currentNick = buffer.Network.Client.CurrentNick;
                // Up to 1200 entries older than earliest are read. Routine channel snapshots,
                // entries whose Kind does not parse as a MessageKind, and entries already shown
                // are dropped. TakeLast keeps only the newest MaxPendingLiveMessageRenders
                // entries, the ones nearest the current earliest line.
                var results = ActivityHistoryService
                    .ReadForBufferBefore(networkName, networkHost, bufferName, earliest, 1200, operationCts.Token)
                    .Where(entry => !IsRoutineChannelSnapshotHistory(entry.Text, currentNick))
                    .Where(entry => Enum.TryParse<MessageKind>(entry.Kind, true, out _))
                    .Where(entry => !existing.Contains(HistoryIdentity(entry.Timestamp,
                        Enum.TryParse<MessageKind>(entry.Kind, true, out var kind) ? kind : default,
                        entry.Sender, entry.Text)))
                    .TakeLast(MaxPendingLiveMessageRenders)
                    .ToList();
                operationCts.Token.ThrowIfCancellationRequested();
                return results;
            }, operationCts.Token);
        }
        catch (OperationCanceledException)
        {
            // After cancellation the button is restored only if this load is still the current
            // one; a newer load owns the button.
            if (ReferenceEquals(_olderLoggedMessagesLoadCts, operationCts))
            {
                _olderLoggedMessagesLoadCts = null;
                if (ReferenceEquals(ViewModel.ActiveBuffer, buffer))
                {
                    OlderLoggedMessagesButton.IsEnabled = true;
                    OlderLoggedMessagesButton.Content = "Load older logged messages";
                }
            }
            return;
        }
        catch (Exception ex)
        {
            // Never let a diagnostic-log failure become another async void.
            TaskReliability.Observe(Task.Run(() =>
                ErrorLogService.Write("OlderLoggedMessagesLoad", ex)), "older-message load diagnostic");
            if (ReferenceEquals(_olderLoggedMessagesLoadCts, operationCts))
                _olderLoggedMessagesLoadCts = null;
            if (ReferenceEquals(ViewModel.ActiveBuffer, buffer))
            {
                OlderLoggedMessagesButton.IsEnabled = true;
                OlderLoggedMessagesButton.Content = "Load older logged messages";
                MessageBox.Show(this,
                    "TorreTia could not read the older local history. Your IRC connection is unaffected.",
                    "Older messages", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }

        // A load that was cancelled or whose buffer is no longer active after reading discards its
        // entries.
        if (ReferenceEquals(_olderLoggedMessagesLoadCts, operationCts))
            _olderLoggedMessagesLoadCts = null;
        if (operationCts.IsCancellationRequested || !ReferenceEquals(ViewModel.ActiveBuffer, buffer))
            return;

        // With nothing new locally, it falls back to server chat history (500 lines), or to ZNC
        // playback for channels, then drops the cache so a fresh scan runs.
        if (entries.Count == 0)
        {
            if (buffer.Network.Client.CanRequestChatHistory)
                await buffer.Network.Client.RequestOlderChatHistoryAsync(buffer.Name, earliest, 500);
            else if (buffer.Kind == BufferKind.Channel && buffer.Network.Client.CanRequestZncBufferPlayback)
                await RequestClassicZncBufferOnceAsync(buffer, earliest);
            OlderLoggedMessagesButton.IsEnabled = true;
            _olderLoggedMessagesAvailability.Remove(buffer);
            UpdateOlderLoggedMessagesButton(buffer);
            return;
        }

        // The offset and scrollable height are captured before the lines are inserted, so the same
        // content can stay in view afterwards.
        var viewer = GetMessageScrollViewer();
        var oldOffset = viewer?.VerticalOffset ?? 0;
        var oldScrollableHeight = viewer?.ScrollableHeight ?? 0;
        var pending = new List<MessageLine>(entries.Count);

        // Per-line rendering is suppressed while the lines are added, and the flag is reset in
        // finally even if AddLine throws.
        _suppressMessageCollectionRender = true;
        try
        {
            foreach (var entry in entries)
            {
                if (!Enum.TryParse<MessageKind>(entry.Kind, true, out var kind))
                    continue;
                pending.Add(buffer.AddLine(
                    kind,
                    entry.Sender,
                    entry.Text,
                    entry.Timestamp,
                    archivedHistory: true,
                    renderImmediately: false));
            }
        }
        finally
        {
            _suppressMessageCollectionRender = false;
        }

        if (pending.Count == 0)
        {
            OlderLoggedMessagesButton.IsEnabled = true;
            UpdateOlderLoggedMessagesButton(buffer);
            return;
        }

        // The whole document is rebuilt, and UpdateLayout makes ScrollableHeight include the new
        // lines before the offset is corrected.
        CancelPendingMessageRenders();
        pending.Sort((a, b) => a.Timestamp.CompareTo(b.Timestamp));
        RebuildMessageDocument();
        MessageDisplay.UpdateLayout();

        if (viewer is not null)
        {
            // The offset moves by the growth. For example, offset 300 with scrollable height 2000
            // growing to 3200 moves to 1500, keeping the same line in view.
            var growth = Math.Max(0, viewer.ScrollableHeight - oldScrollableHeight);
            viewer.ScrollToVerticalOffset(Math.Max(0, oldOffset + growth));
        }

        // Following stays paused and the new offset is saved, so the inserted history is not
        // snapped to the bottom.
        _messageAutoScrollPaused = true;
        _messageScrollStates[buffer] = new MessageScrollState
        {
            FollowLive = false,
            VerticalOffset = viewer?.VerticalOffset ?? oldOffset
        };
        // After the local load, the server is asked for history older than the new earliest line.
        if (buffer.Network.Client.CanRequestChatHistory)
        {
            var earliestLoaded = buffer.Messages.Count > 0 ? buffer.Messages[0].Timestamp : earliest;
            await buffer.Network.Client.RequestOlderChatHistoryAsync(buffer.Name, earliestLoaded, 500);
        }
        else if (buffer.Kind == BufferKind.Channel && buffer.Network.Client.CanRequestZncBufferPlayback)
        {
            await RequestClassicZncBufferOnceAsync(
                buffer,
                buffer.Messages.Count > 0 ? buffer.Messages[0].Timestamp : earliest);
        }
        OlderLoggedMessagesButton.IsEnabled = true;
        _olderLoggedMessagesAvailability.Remove(buffer);
        UpdateOlderLoggedMessagesButton(buffer);
    }
}
