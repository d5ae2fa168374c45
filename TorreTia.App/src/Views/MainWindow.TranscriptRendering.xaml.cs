/*
 * Keeps the rendered message paragraph in step with the active buffer's message collection. It
 * turns collection changes into tail appends, middle insertions, removals or full rebuilds.
 * Appends and removals wait in queues that one Background dispatcher flush drains in small,
 * time-boxed batches, and each flush ends by settling the scroll position for the current render
 * mode. Older history waiting in a snapshot is added in 16-line chunks at the top of the
 * paragraph. All pending state belongs to one buffer at a time, and switching buffers, minimizing
 * the window or cancelling clears it.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;
using TorreTia.Scripting;
using Forms = System.Windows.Forms;

namespace TorreTia.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Renders a block that was inserted in the middle of the buffer and places its inlines right
    /// after the last inline of the line before it. Then it re-renders the line after the block,
    /// because that line was drawn against a different predecessor.
    /// </summary>
    private void InsertRenderedLinesAt(BufferViewModel buf, int newStartingIndex, IEnumerable<MessageLine> lines)
    {
        // The sequence is materialized once so it can be enumerated for rendering, for the cache
        // and for its count.
        var lineList = lines.ToList();
        lines = lineList;

        // The anchor is found through each inline's owning line, so its position comes from what
        // is actually rendered, not from the buffer index.
        var precedingLine = newStartingIndex > 0 ? buf.Messages[newStartingIndex - 1] : null;
        var anchor = precedingLine == null
            ? null
            : ActiveMessageParagraph.Inlines.LastOrDefault(i => ReferenceEquals(MircText.GetOwningLine(i.Tag), precedingLine));

        var linePrev = precedingLine;
        foreach (var line in lines)
        {
            // Each line is rendered into a scratch paragraph, and its inlines are then moved one
            // by one. Clearing the scratch paragraph first detaches them, so they can be inserted
            // into the live paragraph.
            var tmp = new Paragraph();
            MircText.AppendMessage(tmp.Inlines, line, linePrev);
            linePrev = line;
            var moved = tmp.Inlines.ToList();
            tmp.Inlines.Clear();
            foreach (var inline in moved)
            {
                // With no rendered predecessor, the first inline goes to the start of the paragraph.
                if (anchor != null)
                    ActiveMessageParagraph.Inlines.InsertAfter(anchor, inline);
                else if (ActiveMessageParagraph.Inlines.FirstOrDefault() is { } first)
                    ActiveMessageParagraph.Inlines.InsertBefore(first, inline);
                else
                    ActiveMessageParagraph.Inlines.Add(inline);
                // Each placed inline becomes the new anchor, so later inlines follow it in order.
                // Even when the first one went to the very start, the rest line up after it.
                anchor = inline;
            }
        }

        if (_activeTranscriptRenderCache is { } cache)
        {
            // The index is clamped because the cache may hold fewer lines than the buffer. For
            // example, with 5 cached lines and an insert at 8, the block goes at 5.
            var safeIndex = Math.Clamp(newStartingIndex, 0, cache.RenderedLines.Count);
            var existing = new HashSet<MessageLine>(cache.RenderedLines);
            // existing.Add returns false for lines already cached and also for repeats inside
            // lineList, so each line is inserted into the cache at most once.
            cache.RenderedLines.InsertRange(safeIndex, lineList.Where(existing.Add));
        }

        RefreshRenderedSuccessorAfterMiddleInsert(buf, newStartingIndex + lineList.Count);
    }

    /// <summary>
    /// Rebuilds the rendered form of the buffer line at successorIndex against its current
    /// predecessor. It does nothing when the index is out of range, the buffer is not active, or
    /// that line has no rendered inlines.
    /// </summary>
    private void RefreshRenderedSuccessorAfterMiddleInsert(BufferViewModel buf, int successorIndex)
    {
        if (successorIndex < 0 || successorIndex >= buf.Messages.Count) return;
        if (!ReferenceEquals(buf, ViewModel.ActiveBuffer)) return;

        var successor = buf.Messages[successorIndex];
        var previous = successorIndex > 0 ? buf.Messages[successorIndex - 1] : null;
        // The inlines are gathered before anything is removed, so the check that the line is
        // rendered at all is made on the unchanged paragraph.
        var successorInlines = ActiveMessageParagraph.Inlines.Where(i => ReferenceEquals(MircText.GetOwningLine(i.Tag), successor)).ToList();
        if (successorInlines.Count == 0) return;

        var anchorLine = previous;
        // The insertion point is found before removal. Because it belongs to the predecessor line,
        // removing the successor's inlines does not invalidate it.
        var insertAfter = anchorLine == null
            ? null
            : ActiveMessageParagraph.Inlines.LastOrDefault(i => ReferenceEquals(MircText.GetOwningLine(i.Tag), anchorLine));

        foreach (var inline in successorInlines)
            ActiveMessageParagraph.Inlines.Remove(inline);

        var tmp = new Paragraph();
        MircText.AppendMessage(tmp.Inlines, successor, previous);
        var replacement = tmp.Inlines.ToList();
        tmp.Inlines.Clear();

        if (insertAfter == null)
        {
            // With no rendered predecessor, the fresh render goes before whatever is now first.
            // Repeated InsertBefore against that same fixed inline keeps the replacement inlines
            // in their own order.
            var first = ActiveMessageParagraph.Inlines.FirstOrDefault();
            if (first == null)
            {
                foreach (var inline in replacement)
                    ActiveMessageParagraph.Inlines.Add(inline);
            }
            else
            {
                foreach (var inline in replacement)
                    ActiveMessageParagraph.Inlines.InsertBefore(first, inline);
            }

            return;
        }

        foreach (var inline in replacement)
        {
            ActiveMessageParagraph.Inlines.InsertAfter(insertAfter, inline);
            insertAfter = inline;
        }
    }

    /// <summary>
    /// Renders a list of lines and puts them in front of everything already in the paragraph. The
    /// first line has no predecessor, and each later line uses the one before it.
    /// </summary>
    private void PrependRenderedLines(BufferViewModel buf, IReadOnlyList<MessageLine> lines)
    {
        if (lines.Count == 0) return;

        // BeginChange and EndChange group all of these edits into one document change, and the
        // finally block ends the group even if rendering throws.
        MessageDisplay.BeginChange();
        try
        {
            var para = new Paragraph();
            MessageLine? prev = null;
            foreach (var line in lines)
            {
                MircText.AppendMessage(para.Inlines, line, prev);
                prev = line;
            }

            var movable = para.Inlines.ToList();
            para.Inlines.Clear();
            var insertBefore = ActiveMessageParagraph.Inlines.FirstOrDefault();
            if (insertBefore == null)
            {
                foreach (var inline in movable)
                    ActiveMessageParagraph.Inlines.Add(inline);
            }
            else
            {
                foreach (var inline in movable)
                    ActiveMessageParagraph.Inlines.InsertBefore(insertBefore, inline);
            }

            if (_activeTranscriptRenderCache is { } cache)
            {
                var existing = new HashSet<MessageLine>(cache.RenderedLines);
                // Lines that are already cached are skipped, and the remaining ones go to the
                // front of the cache in the same order as the list.
                cache.RenderedLines.InsertRange(0, lines.Where(existing.Add));
            }
        }
        finally
        {
            MessageDisplay.EndChange();
        }
    }

    /// <summary>
    /// Older history is hydrated only while a prefix snapshot is pending for the buffer that is
    /// still active. A missing scroll viewer counts as yes, and otherwise the policy decides from
    /// the scroll geometry.
    /// </summary>
    private bool ShouldHydrateEarlierTranscriptPrefix(ScrollViewer? scrollViewer)
    {
        if (_pendingPrefixHydrationSnapshot is null
            || _pendingMessageRenderBuffer is null
            || !ReferenceEquals(_pendingMessageRenderBuffer, ViewModel.ActiveBuffer))
            return false;

        scrollViewer ??= GetMessageScrollViewer();
        return scrollViewer is null
            || TranscriptPrefixHydrationPolicy.ShouldHydrate(
                scrollViewer.ScrollableHeight,
                scrollViewer.VerticalOffset,
                scrollViewer.ViewportHeight);
    }

    /// <summary>
    /// Adds the next chunk of up to 16 older snapshot lines, working backward from
    /// _pendingPrefixHydrationEnd, and tries to keep the reader's visible bottom where it was. It
    /// returns true while older chunks remain. Once the start is reached it clears the snapshot and
    /// returns false.
    /// </summary>
    private bool HydrateEarlierTranscriptPrefix(BufferViewModel buf, ScrollViewer? scrollViewer)
    {
        var snapshot = _pendingPrefixHydrationSnapshot;
        if (snapshot is null || _pendingPrefixHydrationEnd <= 0)
            return false;

        var end = _pendingPrefixHydrationEnd;
        // For example, with end at 40 the slice is 24 to 39 and the next end is 24. With end at 10
        // the slice is 0 to 9, the end becomes 0 and the snapshot is dropped.
        var start = Math.Max(0, end - 16);
        var slice = snapshot.GetRange(start, end - start);
        if (slice.Count > 0)
        {
            // The snapshot may have been captured after the user switched away and back.
            // Only prepend lines that still belong to the current canonical transcript.
            var liveLines = new HashSet<MessageLine>(buf.Messages);
            slice.RemoveAll(line => !liveLines.Contains(line));
        }

        // The end moves back even if filtering emptied the slice, so each call always makes
        // progress toward zero.
        _pendingPrefixHydrationEnd = start;
        if (slice.Count > 0)
        {
            var copyWatch = Stopwatch.StartNew();
            // The distance from the bottom is recorded before the insertion. For example,
            // scrollable height 1000 and offset 700 give 300, and if the height grows to 1400 the
            // restore scrolls to 1100.
            var previousDistanceFromBottom = scrollViewer is null
                ? 0
                : Math.Max(0, scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset);

            MessageDisplay.BeginChange();
            try
            {
                var para = new Paragraph();
                // The first chunk line is rendered against the snapshot line just before the
                // chunk, even though that line is added only in a later chunk.
                MessageLine? prev = start > 0 ? snapshot[start - 1] : null;
                foreach (var line in slice)
                {
                    MircText.AppendMessage(para.Inlines, line, prev);
                    prev = line;
                }

                var movable = para.Inlines.ToList();
                para.Inlines.Clear();
                var insertBefore = ActiveMessageParagraph.Inlines.FirstOrDefault();
                if (insertBefore == null)
                {
                    foreach (var inline in movable)
                        ActiveMessageParagraph.Inlines.Add(inline);
                }
                else
                {
                    foreach (var inline in movable)
                        ActiveMessageParagraph.Inlines.InsertBefore(insertBefore, inline);
                }

                if (_activeTranscriptRenderCache is { } cache)
                    cache.RenderedLines.InsertRange(0, slice);
            }
            finally
            {
                MessageDisplay.EndChange();
            }
            copyWatch.Stop();
            // Reports the time taken together with the buffer's network, name, message count and
            // user count.
            UiResponsivenessMonitor.LogSlowOperation(
                "transcript-prefix-insert",
                copyWatch.Elapsed,
                buf.Network.Profile.Name,
                buf.Name,
                buf.Messages.Count,
                buf.Users.Count,
                75);

            if (scrollViewer is not null)
            {
                // These values are copied into locals so the deferred callback checks and restores
                // against this call's buffer and distance.
                var expectedBuffer = buf;
                var heldDistanceFromBottom = previousDistanceFromBottom;
                // The restore waits until Loaded priority, after layout has measured the new
                // inlines. It is skipped if the user has switched buffers by then.
                Dispatcher.BeginInvoke(() =>
                {
                    if (!ReferenceEquals(ViewModel.ActiveBuffer, expectedBuffer)) return;
                    var sv = GetMessageScrollViewer();
                    if (sv is null) return;
                    // _restoringMessageScrollState is set only while the scroll call runs, and the
                    // finally block always clears it.
                    _restoringMessageScrollState = true;
                    try
                    {
                        // Backward hydration should preserve the visible bottom. If the user was
                        // paused while reading history, keep their approximate bottom-relative
                        // distance stable without forcing them back to live.
                        if (_messageAutoScrollPaused)
                            sv.ScrollToVerticalOffset(Math.Max(0, sv.ScrollableHeight - heldDistanceFromBottom));
                        else
                            sv.ScrollToVerticalOffset(sv.ScrollableHeight);
                    }
                    finally
                    {
                        _restoringMessageScrollState = false;
                    }
                }, DispatcherPriority.Loaded);
            }
        }

        if (_pendingPrefixHydrationEnd <= 0)
        {
            _pendingPrefixHydrationSnapshot = null;
            return false;
        }

        return true;
    }
    /// <summary>
    /// Adds tail-appended lines to the render queue for one buffer. A queue left by a different
    /// buffer is cancelled first.
    /// </summary>
    private void QueuePlainMessageRender(BufferViewModel buf, IEnumerable<MessageLine> lines)
    {
        if (_pendingMessageRenderBuffer is not null && !ReferenceEquals(_pendingMessageRenderBuffer, buf))
            CancelPendingMessageRenders();

        // The first batch of a new queue records the buffer and whether the view was following
        // live. It moves an idle mode to live and leaves any other mode unchanged.
        if (_pendingMessageRenders.Count == 0)
        {
            _pendingMessageRenderBuffer = buf;
            _pendingMessageRenderWasNearBottom = !_messageAutoScrollPaused;
            if (_pendingMessageRenderMode == "idle")
                _pendingMessageRenderMode = "live";
        }

        foreach (var line in lines)
            _pendingMessageRenders.Enqueue(line);

        // MaxPendingLiveMessageRenders applies only when the view is unpaused and the mode is live
        // or prefix-hydration. Past it, one rebuild replaces the queue and no flush is scheduled
        // here.
        NoteUiQueueHighWater();
        if (!_messageAutoScrollPaused
            && _pendingMessageRenders.Count > MaxPendingLiveMessageRenders
            && (_pendingMessageRenderMode == "live" || _pendingMessageRenderMode == "prefix-hydration"))
        {
            // A live room can receive many simultaneous messages. The unlimited render queue remains
            // correct, but coalescing those pending appends into one canonical document rebuild keeps
            // input and scroll responsiveness bounded until the operation finishes.
            RebuildMessageDocument();
            return;
        }

        SchedulePendingMessageRenderFlush();
    }


    /// <summary>
    /// Deferred at ContextIdle, a lower priority than the Background flush, so it runs after queued
    /// flush work. It lets go of the pause and snaps to the bottom only if the buffer is still
    /// active and its saved state follows live. The snap waits until both queues are empty.
    /// </summary>
    private void ScheduleLiveAppendBottomEnsure(BufferViewModel expectedBuffer)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (!ReferenceEquals(expectedBuffer, ViewModel.ActiveBuffer))
                return;

            if (!_messageScrollStates.TryGetValue(expectedBuffer, out var state) || !state.FollowLive)
                return;

            _messageAutoScrollPaused = false;
            if (_pendingMessageRenders.Count == 0 && _pendingMessageRemovals.Count == 0)
                SnapMessageDisplayToLiveBottom(expectedBuffer);
        }, DispatcherPriority.ContextIdle);
    }
    /// <summary>
    /// Queues lines that were removed from the buffer so the next flush removes their inlines and
    /// cache entries. A pending buffer that differs from buf is cancelled first.
    /// </summary>
    private void QueueMessageRemoval(BufferViewModel buf, IEnumerable<MessageLine> lines)
    {
        if (_pendingMessageRenderBuffer is not null && !ReferenceEquals(_pendingMessageRenderBuffer, buf))
            CancelPendingMessageRenders();

        if (_pendingMessageRenderBuffer is null)
            _pendingMessageRenderBuffer = buf;

        // Trim mode and the near-bottom flag are set only when nothing else is pending, so a trim
        // never overrides a rebuild or live mode already in progress.
        if (_pendingMessageRenders.Count == 0 && _pendingMessageRemovals.Count == 0 && _pendingMessageRenderMode == "idle")
        {
            _pendingMessageRenderMode = "trim";
            _pendingMessageRenderWasNearBottom = !_messageAutoScrollPaused;
        }

        foreach (var line in lines)
        {
            _pendingMessageRemovals.Add(line);
            NoteUiQueueHighWater();

            // If a rebuild is underway, its remaining replacement queue must not bring
            // back messages the trim has already excluded from the canonical buffer.
            if (_pendingRebuildRemaining.Remove(line))
                _pendingRebuildRemoved.Add(line);
        }

        SchedulePendingMessageRenderFlush();
    }
    /// <summary>
    /// The flag keeps at most one flush posted at a time. More queue calls before it runs only add
    /// work for that same flush.
    /// </summary>
    private void SchedulePendingMessageRenderFlush()
    {
        if (_messageRenderFlushScheduled) return;
        _messageRenderFlushScheduled = true;
        Dispatcher.BeginInvoke(FlushPendingMessageRenders, DispatcherPriority.Background);
    }

    private void FlushPendingMessageRenders()
    {
        // The flag is cleared first, so anything this flush queues or reschedules can post a new
        // flush.
        _messageRenderFlushScheduled = false;

        var buf = _pendingMessageRenderBuffer;
        // Pending work is dropped when its buffer is no longer active, because its lines belong to
        // a transcript that is no longer shown.
        if (buf is null || !ReferenceEquals(buf, ViewModel.ActiveBuffer))
        {
            CancelPendingMessageRenders();
            return;
        }

        var watch = Stopwatch.StartNew();
        var rendered = 0;
        // Rebuilds use their own batch size. Any batch also stops after about 4 ms, but at least
        // one line is always rendered per pass.
        var responsiveBatchLimit = string.Equals(_pendingMessageRenderMode, "rebuild", StringComparison.Ordinal)
            ? MessageRebuildBatchSize
            : MessageRenderBatchSize;
        var snapshotBeforeFlush = GetMessageScrollViewer();
        // A paused viewer's offset is captured before editing and put back afterward, so appended
        // text does not move what the reader is looking at.
        double? keepOffsetWhilePaused = _messageAutoScrollPaused && snapshotBeforeFlush is not null
            ? snapshotBeforeFlush.VerticalOffset
            : null;
        var cache = _activeTranscriptRenderCache;
        // renderedSet mirrors the cache so adds during this pass can be checked quickly and do not
        // duplicate entries.
        var renderedSet = cache is null ? null : new HashSet<MessageLine>(cache.RenderedLines);

        MessageDisplay.BeginChange();
        try
        {
            // Removals are applied before appends, so a line that was queued and then removed is
            // not rendered against stale neighbours.
            if (_pendingMessageRemovals.Count > 0)
            {
                var remove = new HashSet<MessageLine>(_pendingMessageRemovals);
                _pendingMessageRemovals.Clear();
                var obsolete = ActiveMessageParagraph.Inlines
                    .Where(inline => inline.Tag is MessageLine owner && remove.Contains(owner))
                    .ToList();
                foreach (var inline in obsolete)
                    ActiveMessageParagraph.Inlines.Remove(inline);
                if (_activeTranscriptRenderCache is TranscriptRenderCache removalCache)
                    removalCache.RenderedLines.RemoveAll(remove.Contains);
                renderedSet?.ExceptWith(remove);
            }

            while (rendered < responsiveBatchLimit
                && _pendingMessageRenders.Count > 0
                && (rendered == 0 || watch.ElapsedMilliseconds < 4))
            {
                var nextLine = _pendingMessageRenders.Dequeue();
                MessageLine? previous;
                // Lines queued by a rebuild carry a recorded predecessor. If a line is no longer
                // in the remaining set, a trim has already taken it, so it is skipped.
                if (_pendingRebuildPrevious.TryGetValue(nextLine, out var replacementPrevious))
                {
                    // Replacement snapshots can become stale if additional lines are appended while
                    // a rebuild is in progress.  Guarded removal deliberately returns false for an
                    // unqueued owner, so do not fall through to the buffer's current predecessor.
                    if (!_pendingRebuildRemaining.Remove(nextLine))
                    {
                        _pendingRebuildPrevious.Remove(nextLine);
                        continue;
                    }

                    previous = replacementPrevious;
                    // A recorded predecessor that was trimmed would draw against a line that is
                    // gone, so the line is rendered as though it had no predecessor.
                    if (previous is not null && _pendingRebuildRemoved.Contains(previous))
                        previous = null;
                    _pendingRebuildPrevious.Remove(nextLine);
                }
                else
                {
                    // Ordinary appends look up their predecessor in the live buffer. A line that
                    // has already left the buffer is skipped.
                    var bufferIndex = buf.Messages.IndexOf(nextLine);
                    if (bufferIndex < 0) continue;
                    previous = bufferIndex > 0 ? buf.Messages[bufferIndex - 1] : null;
                }

                MircText.AppendMessage(ActiveMessageParagraph.Inlines, nextLine, previous);
                // Only lines not yet in renderedSet are added to the cache, which stays free of
                // duplicates within a pass.
                if (_activeTranscriptRenderCache is TranscriptRenderCache renderCache && renderedSet is not null && renderedSet.Add(nextLine))
                    renderCache.RenderedLines.Add(nextLine);
                rendered++;
            }
        }
        finally
        {
            MessageDisplay.EndChange();
        }

        if (keepOffsetWhilePaused is { } pausedOffset
            && snapshotBeforeFlush is { } pausedViewer)
        {
            pausedViewer.ScrollToVerticalOffset(pausedOffset);
        }

        var needsBackwardHydration = false;
        // When the queues are empty and history is pending, a paused viewer near the top gets one
        // chunk now. Any other case leaves the snapshot pending.
        if (_pendingMessageRenders.Count == 0
            && _pendingMessageRemovals.Count == 0
            && _pendingPrefixHydrationSnapshot is not null)
        {
            if (_messageAutoScrollPaused && ShouldHydrateEarlierTranscriptPrefix(snapshotBeforeFlush))
                needsBackwardHydration = HydrateEarlierTranscriptPrefix(buf, snapshotBeforeFlush);
            else
                needsBackwardHydration = true;
        }
        watch.Stop();

        // This path returns without rescheduling. The mode, buffer and snapshot stay pending until
        // a later flush comes through.
        if (needsBackwardHydration && _pendingMessageRenders.Count == 0 && _pendingMessageRemovals.Count == 0)
        {
            // The hydration slice is already committed.  Leave the remaining older chunks
            // pending and avoid invalidating the live-tail render in this pass.
            return;
        }

        // While work remains, a live view is snapped down after each batch and another flush is
        // posted.
        if (_pendingMessageRenders.Count > 0 || _pendingMessageRemovals.Count > 0)
        {
            if (_pendingMessageRenderWasNearBottom && !_messageAutoScrollPaused)
            {
                // Do not wait for more renderer queue work once the visible bottom has expanded.
                // Sending/echo traffic can otherwise keep the live window blank while new text is
                // still correctly committed into the canonical transcript.
                SnapMessageDisplayToLiveBottom(buf);
            }

            SchedulePendingMessageRenderFlush();
            return;
        }

        var followLive = _pendingMessageRenderWasNearBottom;
        var mode = _pendingMessageRenderMode;

        // From here on all queues are empty, so the mode decides the final scroll state that is
        // saved for the buffer.
        if (mode == "rebuild")
        {
            RestoreMessageScrollStateAfterRebuild(buf, followLive);
        }
        else if (mode == "cache-delta")
        {
            // A message-cache hydration changes the already-rendered transcript without
            // invalidating its current semantic window. Keep a paused viewer exactly where
            // it was, and only follow the live tail.
            if (!_messageAutoScrollPaused)
            {
                SnapMessageDisplayToLiveBottom(buf);
                _messageScrollStates[buf] = new MessageScrollState { FollowLive = true };
            }
            else if (snapshotBeforeFlush is { } hydrationViewer)
            {
                _messageScrollStates[buf] = new MessageScrollState
                {
                    FollowLive = false,
                    VerticalOffset = Math.Max(0, hydrationViewer.VerticalOffset)
                };
            }
        }
        else if (mode == "prefix-hydration")
        {
            // Backward hydration also preserves the current semantic window: a paused viewer
            // keeps its position, and only an unpaused viewer follows the live tail.
            if (!_messageAutoScrollPaused)
            {
                SnapMessageDisplayToLiveBottom(buf);
                _messageScrollStates[buf] = new MessageScrollState { FollowLive = true };
            }
            else if (snapshotBeforeFlush is { } hydrationViewer)
            {
                _messageScrollStates[buf] = new MessageScrollState
                {
                    FollowLive = false,
                    VerticalOffset = Math.Max(0, hydrationViewer.VerticalOffset)
                };
            }
        }
        else if (followLive)
        {
            _messageAutoScrollPaused = false;
            SnapMessageDisplayToLiveBottom(buf);
            _messageScrollStates[buf] = new MessageScrollState { FollowLive = true };
        }
        else if (snapshotBeforeFlush is { } scrollViewer)
        {
            _messageAutoScrollPaused = true;
            _messageScrollStates[buf] = new MessageScrollState
            {
                FollowLive = false,
                VerticalOffset = Math.Max(0, scrollViewer.VerticalOffset)
            };
        }

        // Every pending field is reset to idle, so the next queue call starts a fresh batch.
        _pendingRebuildPrevious.Clear();
        _pendingRebuildRemaining.Clear();
        _pendingRebuildRemoved.Clear();
        _pendingPrefixHydrationSnapshot = null;
        _pendingPrefixHydrationEnd = 0;
        _pendingMessageRenderBuffer = null;
        _pendingMessageRenderWasNearBottom = false;
        _pendingMessageRenderMode = "idle";
    }
    /// <summary>
    /// Takes the offset saved for the rebuild and restores it after layout, or follows the tail.
    /// The offset is cleared right away, so a later rebuild cannot reuse it.
    /// </summary>
    private void RestoreMessageScrollStateAfterRebuild(BufferViewModel buf, bool followLive)
    {
        var wantedOffset = _pendingRebuildRestoreOffset;
        _pendingRebuildRestoreOffset = null;

        Dispatcher.BeginInvoke(() =>
        {
            if (!ReferenceEquals(buf, ViewModel.ActiveBuffer))
            {
                _restoringMessageScrollState = false;
                return;
            }

            // UpdateLayout makes ScrollableHeight reflect the rebuilt document before it is used
            // to clamp or scroll.
            MessageDisplay.UpdateLayout();
            var scrollViewer = GetMessageScrollViewer();

            if (followLive)
            {
                MessageDisplay.ScrollToEnd();
                if (scrollViewer is not null)
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.ScrollableHeight);

                _messageAutoScrollPaused = false;
                _messageScrollStates[buf] = new MessageScrollState { FollowLive = true };
            }
            else if (scrollViewer is not null)
            {
                // The offset is clamped to the range 0 to ScrollableHeight, and null counts as 0.
                // For example, 1500 against a height of 1200 restores to 1200.
                var restoredOffset = Math.Min(Math.Max(0, wantedOffset ?? 0), scrollViewer.ScrollableHeight);
                scrollViewer.ScrollToVerticalOffset(restoredOffset);
                _messageAutoScrollPaused = true;
                _messageScrollStates[buf] = new MessageScrollState
                {
                    FollowLive = false,
                    VerticalOffset = restoredOffset
                };
            }

            // The display is shown again only if the rebuild had hidden it.
            if (_messageDisplaySuppressedForRebuild)
            {
                MessageDisplay.Opacity = 1;
                _messageDisplaySuppressedForRebuild = false;
            }

            _restoringMessageScrollState = false;
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Resets every pending queue, snapshot and flag to idle. A flush that was already posted still
    /// runs, finds no pending buffer, and cancels again.
    /// </summary>
    private void CancelPendingMessageRenders()
    {
        _pendingMessageRenders.Clear();
        _pendingRebuildPrevious.Clear();
        _pendingRebuildRemaining.Clear();
        _pendingRebuildRemoved.Clear();
        _pendingMessageRemovals.Clear();
        _pendingPrefixHydrationSnapshot = null;
        _pendingPrefixHydrationEnd = 0;
        _pendingMessageRenderBuffer = null;
        _pendingMessageRenderWasNearBottom = false;
        _pendingRebuildRestoreOffset = null;
        _restoringMessageScrollState = false;
        _pendingMessageRenderMode = "idle";
        _messageRenderFlushScheduled = false;
    }
    /// <summary>
    /// Sorts each change to the active buffer's messages into a render path. It ignores changes
    /// while rendering is suppressed and changes to any other buffer.
    /// </summary>
    private void Messages_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_suppressMessageCollectionRender)
            return;

        if (!ReferenceEquals(sender, ViewModel.ActiveBuffer?.Messages))
            return;

        // Do not touch the message document for transcript appends while the window is
        // minimized. Keep the canonical buffer current and render again once the window
        // has a presentable client area.
        if (WindowState == WindowState.Minimized)
        {
            // While minimized, the window only marks the transcript dirty and drops queued work.
            // Nothing is rendered until the window is restored.
            _transcriptDirtyWhileMinimized = true;
            if (_pendingMessageRenders.Count > 0 || _pendingMessageRemovals.Count > 0 || _pendingPrefixHydrationSnapshot is not null)
                CancelPendingMessageRenders();
            return;
        }

        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add when e.NewItems is not null:
                var buf = ViewModel.ActiveBuffer;
                // A multi-line/CTCP-expanded insertion near an existing tail can also validly
                // append at the current end of the collection. Keep ordinary uninterrupted
                // live bursts on the incremental run-aware path, but route true middle
                // insertions through the paths below.
                if (buf is null || e.NewStartingIndex >= buf.Messages.Count - e.NewItems.Count)
                {
                    // The buffer's saved scroll state decides whether to follow live. With no
                    // saved state, an unpaused view follows live.
                    var followLive = buf is not null && (_messageScrollStates.TryGetValue(buf, out var liveState)
                        ? liveState.FollowLive
                        : !_messageAutoScrollPaused);
                    // Do not force a paused user back to live merely because an
                    // auto-rejoin/system event was appended. Except for an actual
                    // unpaused live buffer, leave the current viewer position alone
                    // and raise a clickable unread jump.
                    if (followLive)
                        _messageAutoScrollPaused = false;
                    else
                        NotePausedNewMessages(e.NewItems.Count);
                    QueuePlainMessageRender(buf!, e.NewItems.Cast<MessageLine>());
                    if (followLive)
                        ScheduleLiveAppendBottomEnsure(buf!);
                    return;
                }

                var inserted = e.NewItems.Cast<MessageLine>().ToList();
                // An all-historical insertion schedules at most one Background rebuild, however
                // many batches arrive before it runs.
                if (inserted.Count > 0 && inserted.All(m => m.IsHistorical))
                {
                    // History arrives through the collection rather than the line-added event.
                    // Batch it, preserve a paused viewer, and replace the canonical render in one place.
                    if (!_historicalTranscriptRebuildScheduled)
                    {
                        _historicalTranscriptRebuildScheduled = true;
                        Dispatcher.BeginInvoke(() =>
                        {
                            _historicalTranscriptRebuildScheduled = false;
                            if (buf is not null && ReferenceEquals(buf, ViewModel.ActiveBuffer))
                                RebuildMessageDocument();
                        }, DispatcherPriority.Background);
                    }
                    return;
                }

                // Queued work means rendered positions do not yet match buffer indexes, so a full
                // rebuild is used instead of a positional insert.
                if (_pendingMessageRenders.Count > 0 || _pendingMessageRemovals.Count > 0)
                {
                    RebuildMessageDocument();
                    return;
                }

                InsertRenderedLinesAt(buf!, e.NewStartingIndex, inserted);
                break;
            case NotifyCollectionChangedAction.Remove when e.OldItems is not null:
                // Removals go through the flush queue, and the earlier-messages button is
                // refreshed in a later dispatcher pass.
                QueueMessageRemoval(ViewModel.ActiveBuffer!, e.OldItems.Cast<MessageLine>());
                Dispatcher.BeginInvoke(() => UpdateEarlierSessionMessagesButton(ViewModel.ActiveBuffer));
                break;

            default:
                // Any other change, such as replace, move or reset, rebuilds the whole document.
                RebuildMessageDocument();
                break;
        }
    }
}
