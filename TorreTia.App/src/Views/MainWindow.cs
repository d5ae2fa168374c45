/*
 * Manages the main window's message transcript. It recovers older local history for bouncer
 * channel buffers, asks ZNC once per session for channel playback, restores archived session
 * lines, and keeps the view either following live output or pinned at a saved offset.
 * RebuildMessageDocument is the hub. It saves the outgoing position, then reuses a buffer's render
 * cache when the current messages extend it by front trimming or appending, or builds a fresh
 * cache, and queues lines for batched rendering. The scroll handlers share
 * _messageAutoScrollPaused, _messageScrollStates and _restoringMessageScrollState. The last is
 * raised around programmatic scrolls so that CaptureMessageScrollState ignores them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

public partial class MainWindow
{
    /// <summary>The application's main window, or null before it is shown or off the UI app.</summary>
    public static MainWindow? Current => Application.Current?.MainWindow as MainWindow;

    /// <summary>
    /// Reads up to 5000 local history entries for this buffer on a worker thread. It keeps entries
    /// that are older than the oldest shown line, are not routine join, topic or mode snapshots,
    /// have a parseable kind, and are not already present. Only the last
    /// MaxPendingLiveMessageRenders of those survive, and they are added on the UI thread. Server
    /// and retired buffers are skipped.
    /// </summary>
    internal void RecoverBlankBncChannelLocalHistory(BufferViewModel buffer)
    {
        if (buffer.Kind == BufferKind.Server || buffer.IsRetired)
        {
            return;
        }

        // An empty buffer uses the current time, so any stored entry qualifies. If shown lines
        // start at 10:00 and 10:05, only entries before 10:00 pass.
        var earliest = buffer.Messages.Count > 0 ? buffer.Messages.Min(m => m.Timestamp) : DateTimeOffset.Now;
        // The identity set is built here on the UI thread so the worker lambda never enumerates
        // buffer.Messages.
        var existing = buffer.Messages
            .Select(m => HistoryIdentity(m.Timestamp, m.Kind, m.Sender, m.Text))
            .ToHashSet(StringComparer.Ordinal);
        // These values are copied into locals so the background query reads no view model state.
        var networkName = buffer.Network.Profile.Name;
        var networkHost = buffer.Network.Profile.Host;
        var bufferName = buffer.Name;
        var currentNick = buffer.Network.Client.CurrentNick;

        TaskReliability.Observe(Task.Run(() =>
        {
            try
            {
                return ActivityHistoryService.ReadForBuffer(networkName, networkHost, bufferName, 5000, CancellationToken.None)
                    .Where(entry => entry.Timestamp < earliest)
                    .Where(entry => !IsRoutineChannelSnapshotHistory(entry.Text, currentNick))
                    .Where(entry => Enum.TryParse<MessageKind>(entry.Kind, true, out _))
                    .Where(entry =>
                    {
                        // This parse always succeeds because the previous filter already dropped
                        // unparseable kinds.
                        Enum.TryParse<MessageKind>(entry.Kind, true, out var kind);
                        return !existing.Contains(HistoryIdentity(entry.Timestamp, kind, entry.Sender, entry.Text));
                    })
                    .TakeLast(MaxPendingLiveMessageRenders)
                    .ToList();
            }
            catch (Exception ex)
            {
                // A read failure is logged on a separate observed task, and an empty list is
                // returned so the continuation simply finds nothing to add.
                TaskReliability.Observe(
                    Task.Run(() => ErrorLogService.Write("RecoveredBncLocalHistory", ex)),
                    "recovered BNC local-history diagnostic");
                return new List<ActivityHistoryEntry>();
            }
        }).ContinueWith(async readTask =>
        {
            // The read lambda catches its own exceptions, so Result yields a list here rather than
            // rethrowing.
            var entries = readTask.Result;
            if (entries.Count == 0)
            {
                return;
            }

            // The continuation runs off the UI thread, so adding lines is marshalled through the
            // dispatcher.
            await Dispatcher.InvokeAsync(() =>
            {
                // The buffer may have been retired or removed from its network while history was
                // being read; adding to it then would be pointless.
                if (buffer.IsRetired || !buffer.Network.Buffers.Contains(buffer))
                {
                    return;
                }

                foreach (var entry in entries)
                {
                    if (Enum.TryParse<MessageKind>(entry.Kind, true, out var kind))
                    {
                        buffer.AddLine(kind, entry.Sender, entry.Text, entry.Timestamp, true, false, null, null, null, true, null, null, null, null, null, false, false, true, null, null, false);
                    }
                }
            });
        }).Unwrap(), "Recovered BNC local history");
    }

    /// <summary>
    /// Requests ZNC playback at most once per buffer this session. The buffer is recorded before
    /// the first await, so a second call for the same buffer returns early even while the first is
    /// still waiting. It counts historical lines older than oldestNow before the request and three
    /// seconds after it.
    /// </summary>
    private async Task RequestClassicZncBufferOnceAsync(BufferViewModel buffer, DateTimeOffset oldestNow)
    {
        if (_zncBufferPlaybackRequestedThisSession.Contains(buffer))
        {
            return;
        }

        _zncBufferPlaybackRequestedThisSession.Add(buffer);
        var historicalBefore = buffer.Messages.Count(m => m.IsHistorical && m.Timestamp < oldestNow);

        await buffer.Network.Client.RequestZncChannelBufferPlaybackAsync(buffer.Name);
        // Only lines that arrive within this fixed wait count toward historicalAfter.
        await Task.Delay(TimeSpan.FromSeconds(3d));

        // If the buffer was closed during the wait, no notice is posted.
        if (!buffer.Network.Buffers.Contains(buffer))
        {
            return;
        }

        var historicalAfter = buffer.Messages.Count(m => m.IsHistorical && m.Timestamp < oldestNow);
        // For example, 12 historical lines before the request and still 12 after it means ZNC
        // added nothing, so the system notice is shown.
        if (historicalAfter <= historicalBefore)
        {
            buffer.AddLine(MessageKind.System, "", "*** ZNC returned no additional buffered messages for this channel.", null, false, false, null, null, null, true, null, null, null, null, null, false, false, true, null, null, false);
        }
    }

    /// <summary>
    /// Returns true for topic, mode, channel-protection and own-join lines, all matched
    /// case-insensitively after trimming. Recovery uses it to skip snapshot noise that each join
    /// regenerates. Blank text returns false.
    /// </summary>
    private static bool IsRoutineChannelSnapshotHistory(string text, string currentNick)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        if (trimmed.StartsWith("*** Topic for ", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("*** Topic set by ", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("*** Modes for ", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("*** Channel Protection: this new channel ", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(currentNick))
        {
            // With nick "ana" the prefix is "*** ana ", so "*** ana (u@h) has joined #c" matches.
            // The trailing space stops "*** anabel ..." from matching.
            var ownJoinPrefix = "*** " + currentNick + " ";
            if (trimmed.StartsWith(ownJoinPrefix, StringComparison.OrdinalIgnoreCase)
                && trimmed.Contains(" has joined ", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Restores up to MaxPendingLiveMessageRenders archived lines into the active buffer. When the
    /// displayed cache belongs to this buffer it prepends them in place and keeps the viewport
    /// anchored; otherwise it rebuilds. Afterwards it pins the view.
    /// </summary>
    private void EarlierSessionMessagesButton_Click(object sender, RoutedEventArgs e)
    {
        var buffer = ViewModel.ActiveBuffer;
        if (buffer == null)
        {
            return;
        }

        var scrollViewer = GetMessageScrollViewer();
        var previousOffset = scrollViewer?.VerticalOffset ?? 0d;
        var previousScrollableHeight = scrollViewer?.ScrollableHeight ?? 0d;

        // While the flag is set, the collection-change render path stays out of the restore. The
        // finally block clears it even if the restore throws.
        _suppressMessageCollectionRender = true;
        int restoredCount;
        try
        {
            restoredCount = buffer.RestoreArchivedSessionMessages(MaxPendingLiveMessageRenders);
        }
        finally
        {
            _suppressMessageCollectionRender = false;
        }

        // Nothing was restored, so only the button state is refreshed.
        if (restoredCount <= 0)
        {
            UpdateEarlierSessionMessagesButton(buffer);
            return;
        }

        CancelPendingMessageRenders();
        // The first restoredCount lines of Messages are the ones handed to the prepend path.
        var restoredLines = buffer.Messages.Take(restoredCount).ToList();
        if (_activeTranscriptRenderCache != null && ReferenceEquals(_displayedMessageBuffer, buffer))
        {
            PrependRenderedLines(buffer, restoredLines);
            MessageDisplay.UpdateLayout();
            if (scrollViewer != null)
            {
                // Prepending grows the scrollable height, so the growth is added to the old offset
                // to keep the same lines visible. For example, offset 200 with height 1000 growing
                // to 1400 gives a new offset of 600.
                var addedHeight = Math.Max(0d, scrollViewer.ScrollableHeight - previousScrollableHeight);
                scrollViewer.ScrollToVerticalOffset(Math.Max(0d, previousOffset + addedHeight));
            }
        }
        else
        {
            RebuildMessageDocument();
        }

        // The view is pinned so live output does not pull the reader away from the restored lines.
        _messageAutoScrollPaused = true;
        _messageScrollStates[buffer] = new MessageScrollState
        {
            FollowLive = false,
            VerticalOffset = scrollViewer?.VerticalOffset ?? previousOffset
        };
        UpdateEarlierSessionMessagesButton(buffer);
    }

    /// <summary>
    /// Jumps to the bottom and resumes following live. The restoring flag keeps
    /// CaptureMessageScrollState from saving the intermediate scroll positions.
    /// </summary>
    private void NewMessagesButton_Click(object sender, RoutedEventArgs e)
    {
        _restoringMessageScrollState = true;
        MessageDisplay.UpdateLayout();
        MessageDisplay.ScrollToEnd();
        var scrollViewer = GetMessageScrollViewer();
        scrollViewer?.ScrollToVerticalOffset(scrollViewer.ScrollableHeight);
        _restoringMessageScrollState = false;
        SetMessageFollowLive(true);
    }

    /// <summary>
    /// Saves whether the buffer follows live, and its offset if it does not. Calls made during
    /// programmatic restores are ignored so those positions are not stored as the user's. A
    /// following state stores offset 0 because the offset is not used in that case.
    /// </summary>
    private void CaptureMessageScrollState(BufferViewModel buffer)
    {
        if (buffer == null || _restoringMessageScrollState)
        {
            return;
        }

        var scrollViewer = GetMessageScrollViewer();
        if (scrollViewer == null)
        {
            return;
        }

        // The decision also updates the shared pause flag, keeping it consistent with the saved
        // state.
        var followLive = LiveScrollStateController.ShouldFollowLive(_messageAutoScrollPaused, IsMessageDisplayNearBottom());
        _messageAutoScrollPaused = !followLive;
        _messageScrollStates[buffer] = new MessageScrollState
        {
            FollowLive = followLive,
            VerticalOffset = followLive ? 0d : scrollViewer.VerticalOffset
        };
    }

    private bool IsMessageDisplayNearBottom()
    {
        var scrollViewer = GetMessageScrollViewer();
        if (scrollViewer == null)
        {
            // Without a scroll viewer, the display is treated as being at the bottom.
            return true;
        }

        // The threshold is 10% of the viewport, clamped between 72 and 160 pixels. A 500 px
        // viewport gives 72, 1200 gives 120, and 2000 gives 160.
        var threshold = Math.Clamp(scrollViewer.ViewportHeight * 0.1, 72d, 160d);
        return LiveScrollStateController.IsNearBottom(scrollViewer.VerticalOffset, scrollViewer.ScrollableHeight, threshold);
    }

    /// <summary>
    /// Scrolls to the bottom immediately and then schedules settle passes at ContextIdle and then
    /// ApplicationIdle, so the bottom is measured again after later layout. Nothing happens while
    /// auto-scroll is paused or a selection drag is in progress.
    /// </summary>
    private void SnapMessageDisplayToLiveBottom(BufferViewModel expectedBuffer = null)
    {
        if (_messageAutoScrollPaused || _messageSelectionPointerDown)
        {
            return;
        }

        _restoringMessageScrollState = true;
        MessageDisplay.UpdateLayout();
        MessageDisplay.ScrollToEnd();
        var scrollViewer = GetMessageScrollViewer();
        scrollViewer?.ScrollToVerticalOffset(scrollViewer.ScrollableHeight);
        _restoringMessageScrollState = false;

        if (_messageBottomSettleScheduled)
        {
            return;
        }

        // Only one settle chain is pending at a time. The flag is cleared when the chain starts,
        // so a snap made after that can schedule another.
        _messageBottomSettleScheduled = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _messageBottomSettleScheduled = false;
            if (_messageAutoScrollPaused || _messageSelectionPointerDown)
            {
                return;
            }

            // The settle is dropped if the user switched buffers after it was scheduled.
            if (expectedBuffer != null && !ReferenceEquals(expectedBuffer, ViewModel.ActiveBuffer))
            {
                return;
            }

            // When tail lines were missing and have now been queued, this pass returns without
            // scrolling.
            if (expectedBuffer != null && RepairMissingLiveRenderedTail(expectedBuffer))
            {
                return;
            }

            _restoringMessageScrollState = true;
            MessageDisplay.UpdateLayout();
            MessageDisplay.ScrollToEnd();
            var settleViewer = GetMessageScrollViewer();
            settleViewer?.ScrollToVerticalOffset(settleViewer.ScrollableHeight);
            _restoringMessageScrollState = false;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_messageAutoScrollPaused || _messageSelectionPointerDown)
                {
                    return;
                }

                if (expectedBuffer != null && !ReferenceEquals(expectedBuffer, ViewModel.ActiveBuffer))
                {
                    return;
                }

                _restoringMessageScrollState = true;
                MessageDisplay.UpdateLayout();
                MessageDisplay.ScrollToEnd();
                var finalViewer = GetMessageScrollViewer();
                finalViewer?.ScrollToVerticalOffset(finalViewer.ScrollableHeight);
                _restoringMessageScrollState = false;

                // After the final pass, the displayed buffer is saved as following live.
                var displayed = _displayedMessageBuffer;
                if (displayed != null)
                {
                    _messageScrollStates[displayed] = new MessageScrollState { FollowLive = true };
                }
            }), DispatcherPriority.ApplicationIdle);
        }), DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Detects that the buffer's last message is not the last rendered line and queues the gap for
    /// rendering. It returns true only when it queued lines. It does nothing if the view is paused,
    /// not active, not using this buffer's cache, or has renders or removals pending, because
    /// pending work would otherwise look like a gap.
    /// </summary>
    private bool RepairMissingLiveRenderedTail(BufferViewModel buffer)
    {
        if (_messageAutoScrollPaused || _messageSelectionPointerDown || !ReferenceEquals(buffer, ViewModel.ActiveBuffer))
        {
            return false;
        }

        if (buffer.Messages.Count == 0)
        {
            return false;
        }

        if (_activeTranscriptRenderCache == null || !ReferenceEquals(_displayedMessageBuffer, buffer))
        {
            return false;
        }

        var renderedLines = _activeTranscriptRenderCache.RenderedLines;
        var lastMessage = buffer.Messages[buffer.Messages.Count - 1];
        if (renderedLines.Count > 0 && ReferenceEquals(renderedLines[renderedLines.Count - 1], lastMessage))
        {
            return false;
        }

        if (_pendingMessageRenders.Count > 0 || _pendingMessageRemovals.Count > 0)
        {
            return false;
        }

        var lastRenderedIndex = -1;
        // Scans backward for the newest rendered line that is still in Messages. With Messages
        // [a,b,c,d] and rendered [a,b], lastRenderedIndex is 1 and [c,d] are queued. If no
        // rendered line remains, it stays -1 and every message is queued.
        for (var i = renderedLines.Count - 1; i >= 0; i--)
        {
            var index = buffer.Messages.IndexOf(renderedLines[i]);
            if (index >= 0)
            {
                lastRenderedIndex = index;
                break;
            }
        }

        if (lastRenderedIndex >= buffer.Messages.Count - 1)
        {
            return false;
        }

        var firstMissing = Math.Max(0, lastRenderedIndex + 1);
        var missingLines = buffer.Messages.Skip(firstMissing).ToList();
        if (missingLines.Count == 0)
        {
            return false;
        }

        QueuePlainMessageRender(buffer, missingLines);
        return true;
    }

    /// <summary>
    /// Walks from newest to oldest, so the newest alias summary for each key is kept and older
    /// copies are removed. The key is the alias identity when present, otherwise the text, compared
    /// case-insensitively. Removal happens after the scan so indices stay valid while scanning.
    /// </summary>
    private static void PruneDuplicateAliasSummaryLines(BufferViewModel buffer)
    {
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var duplicates = new List<MessageLine>();
        for (var i = buffer.Messages.Count - 1; i >= 0; i--)
        {
            var line = buffer.Messages[i];
            if (line.Kind == MessageKind.AliasTracker
                && line.Text.IndexOf("Click for Alias Manager to see all", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var key = !string.IsNullOrWhiteSpace(line.AliasIdentityKey)
                    ? "id:" + line.AliasIdentityKey.Trim()
                    : "text:" + line.Text.Trim();
                if (!seenKeys.Add(key))
                {
                    duplicates.Add(line);
                }
            }
        }

        if (duplicates.Count == 0)
        {
            return;
        }

        foreach (var duplicate in duplicates)
        {
            buffer.Messages.Remove(duplicate);
        }
    }

    private void ScheduleLegacyAliasSummaryCleanup(BufferViewModel buffer)
    {
        // The set's Add result makes the cleanup run at most once per buffer.
        if (!_aliasSummaryCleanupChecked.Add(buffer))
        {
            return;
        }

        Dispatcher.BeginInvoke(new Action(() => PruneDuplicateAliasSummaryLines(buffer)), DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Rebuilds the transcript for the active buffer along one of three paths. It may reuse the
    /// cached document and queue only the delta, render the newest tail now and fill in earlier
    /// lines later, or queue every line for batched rendering.
    /// </summary>
    private void RebuildMessageDocument()
    {
        // When the shown buffer is still active, its current position is saved first so the
        // rebuild can restore it.
        if (ReferenceEquals(_displayedMessageBuffer, ViewModel.ActiveBuffer))
        {
            CaptureMessageScrollState(_displayedMessageBuffer);
        }

        CancelPendingMessageRenders();
        var buffer = ViewModel.ActiveBuffer;
        if (buffer == null)
        {
            _activeTranscriptRenderCache = null;
            _messageDisplaySuppressedForRebuild = false;
            MessageDisplay.Opacity = 1d;
            _restoringMessageScrollState = false;
            return;
        }

        // A buffer with no saved state starts out following live.
        var state = _messageScrollStates.TryGetValue(buffer, out var savedState)
            ? savedState
            : new MessageScrollState { FollowLive = true };

        UpdateEarlierSessionMessagesButton(buffer);
        ResetPausedNewMessageIndicator();
        _restoringMessageScrollState = true;
        _messageAutoScrollPaused = !state.FollowLive;
        _pendingRebuildRestoreOffset = state.FollowLive ? null : Math.Max(0d, state.VerticalOffset);
        ScheduleLegacyAliasSummaryCleanup(buffer);

        // A snapshot keeps the planning below stable if the collection changes while batches are
        // pending.
        var snapshot = buffer.Messages.ToList();
        if (_transcriptRenderCaches.TryGetValue(buffer, out var cache)
            && TryPrepareCachedTranscriptDelta(cache, snapshot, out var removedFromFront, out var appended))
        {
            // The cache is reused when the view is pinned, or when it follows live and has at most
            // one batch of new lines. Otherwise control falls through to a fresh cache.
            if (!state.FollowLive || appended.Count <= MessageRenderBatchSize)
            {
                _activeTranscriptRenderCache = cache;
                TouchTranscriptRenderCache(buffer);
                MessageDisplay.Document = cache.Document;
                _messageDisplaySuppressedForRebuild = false;
                MessageDisplay.Opacity = 1d;

                if (removedFromFront.Count > 0)
                {
                    // Lines trimmed from the front are removed from both the document and
                    // RenderedLines, so the cache keeps matching Messages.
                    RemoveRenderedMessageLines(cache, removedFromFront);
                    var removedSet = new HashSet<MessageLine>(removedFromFront);
                    cache.RenderedLines.RemoveAll(removedSet.Contains);
                }

                PrimeCachedTranscriptViewport(buffer, state);
                if (appended.Count == 0)
                {
                    return;
                }

                _pendingMessageRenderBuffer = buffer;
                _pendingMessageRenderWasNearBottom = state.FollowLive;
                _pendingMessageRenderMode = "cache-delta";
                // Each queued line is linked to its predecessor, starting from the last rendered
                // line, so it renders with the same context as a full render.
                var previousLine = cache.RenderedLines.LastOrDefault();
                foreach (var line in appended)
                {
                    _pendingMessageRenders.Enqueue(line);
                    _pendingRebuildPrevious[line] = previousLine;
                    _pendingRebuildRemaining.Add(line);
                    previousLine = line;
                }

                SchedulePendingMessageRenderFlush();
                return;
            }
        }

        // A fresh cache replaces any earlier cache for this buffer.
        cache = new TranscriptRenderCache();
        _transcriptRenderCaches[buffer] = cache;
        _activeTranscriptRenderCache = cache;
        TouchTranscriptRenderCache(buffer);
        MessageDisplay.Document = cache.Document;
        _messageDisplaySuppressedForRebuild = false;
        MessageDisplay.Opacity = 1d;

        // An empty buffer has nothing to render, so only the scroll state is restored.
        if (snapshot.Count == 0)
        {
            RestoreMessageScrollStateAfterRebuild(buffer, state.FollowLive);
            return;
        }

        if (state.FollowLive && snapshot.Count > InitialTranscriptTailLines)
        {
            var tailStart = snapshot.Count - InitialTranscriptTailLines;
            MessageDisplay.BeginChange();
            try
            {
                // The line just before the tail is passed as context, so the first tail line
                // renders as it would in a full pass.
                var previousLine = tailStart > 0 ? snapshot[tailStart - 1] : null;
                for (var i = tailStart; i < snapshot.Count; i++)
                {
                    var line = snapshot[i];
                    MircText.AppendMessage(cache.Paragraph.Inlines, line, previousLine);
                    cache.RenderedLines.Add(line);
                    previousLine = line;
                }
            }
            finally
            {
                MessageDisplay.EndChange();
            }

            _pendingMessageRenderBuffer = buffer;
            _pendingMessageRenderWasNearBottom = true;
            _pendingMessageRenderMode = "prefix-hydration";
            _pendingPrefixHydrationSnapshot = snapshot;
            _pendingPrefixHydrationEnd = tailStart;
            _messageAutoScrollPaused = false;
            _messageScrollStates[buffer] = new MessageScrollState { FollowLive = true };
            _pendingRebuildRestoreOffset = null;

            // The scroll to the end is deferred to Loaded priority so layout of the tail exists
            // first. It is skipped if the user has since switched buffers.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!ReferenceEquals(ViewModel.ActiveBuffer, buffer))
                {
                    return;
                }

                _restoringMessageScrollState = true;
                try
                {
                    MessageDisplay.ScrollToEnd();
                    var scrollViewer = GetMessageScrollViewer();
                    scrollViewer?.ScrollToVerticalOffset(scrollViewer.ScrollableHeight);
                }
                finally
                {
                    _restoringMessageScrollState = false;
                }
            }), DispatcherPriority.Loaded);

            SchedulePendingMessageRenderFlush();
            return;
        }

        // This is the full path: every line is queued with its predecessor for batched rendering.
        _pendingMessageRenderBuffer = buffer;
        _pendingMessageRenderWasNearBottom = state.FollowLive;
        _pendingMessageRenderMode = "rebuild";
        MessageLine previous = null;
        foreach (var line in snapshot)
        {
            _pendingMessageRenders.Enqueue(line);
            _pendingRebuildPrevious[line] = previous;
            _pendingRebuildRemaining.Add(line);
            previous = line;
        }

        SchedulePendingMessageRenderFlush();
    }

    /// <summary>
    /// Records the target state immediately, then applies it at Loaded priority once the cached
    /// document is laid out. A pinned offset is clamped to the current ScrollableHeight and the
    /// clamped value is saved. A saved offset of 900 with a height of 600 becomes 600.
    /// </summary>
    private void PrimeCachedTranscriptViewport(BufferViewModel buffer, MessageScrollState state)
    {
        _messageAutoScrollPaused = !state.FollowLive;
        _messageScrollStates[buffer] = state.FollowLive
            ? new MessageScrollState { FollowLive = true }
            : new MessageScrollState { FollowLive = false, VerticalOffset = Math.Max(0d, state.VerticalOffset) };

        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!ReferenceEquals(ViewModel.ActiveBuffer, buffer))
            {
                return;
            }

            _restoringMessageScrollState = true;
            try
            {
                var scrollViewer = GetMessageScrollViewer();
                if (state.FollowLive)
                {
                    MessageDisplay.ScrollToEnd();
                    scrollViewer?.ScrollToVerticalOffset(scrollViewer.ScrollableHeight);
                    _messageAutoScrollPaused = false;
                    return;
                }

                if (scrollViewer != null)
                {
                    MessageDisplay.UpdateLayout();
                    var offset = Math.Min(Math.Max(0d, state.VerticalOffset), scrollViewer.ScrollableHeight);
                    scrollViewer.ScrollToVerticalOffset(offset);
                    _messageAutoScrollPaused = true;
                    _messageScrollStates[buffer] = new MessageScrollState { FollowLive = false, VerticalOffset = offset };
                }
            }
            finally
            {
                _restoringMessageScrollState = false;
            }
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Succeeds when the current messages are the rendered lines with some removed from the front
    /// and some appended, matched by reference. Rendered [a,b,c,d] and current [c,d,e] give start 2
    /// and overlap 2, so removed is [a,b] and appended is [e]. It fails when current[0] was never
    /// rendered or a pair in the overlap differs.
    /// </summary>
    private static bool TryPrepareCachedTranscriptDelta(
        TranscriptRenderCache cache,
        IReadOnlyList<MessageLine> current,
        out List<MessageLine> removedFromFront,
        out List<MessageLine> appended)
    {
        removedFromFront = new List<MessageLine>();
        appended = new List<MessageLine>();
        var rendered = cache.RenderedLines;

        // An empty cache takes every current line as appended.
        if (rendered.Count == 0)
        {
            appended.AddRange(current);
            return true;
        }

        // An empty buffer removes every rendered line.
        if (current.Count == 0)
        {
            removedFromFront.AddRange(rendered);
            return true;
        }

        var start = rendered.IndexOf(current[0]);
        if (start < 0)
        {
            return false;
        }

        var overlap = Math.Min(rendered.Count - start, current.Count);
        for (var i = 0; i < overlap; i++)
        {
            if (!ReferenceEquals(rendered[start + i], current[i]))
            {
                return false;
            }
        }

        // Rendered lines beyond the overlap mean lines vanished from the end, which this delta
        // cannot express. For example, rendered [a,b,c,d] with current [b,c] gives 1 + 2 != 4.
        if (start + overlap != rendered.Count)
        {
            return false;
        }

        if (start > 0)
        {
            removedFromFront.AddRange(rendered.Take(start));
        }

        if (current.Count > overlap)
        {
            appended.AddRange(current.Skip(overlap));
        }

        return true;
    }
}
