/*
 * Handles the main window's sidebar expand and collapse persistence, the startup crash-recovery
 * offer, the confirmed shutdown sequence, window placement across monitors, and saving of recovery
 * snapshots. Closing runs in two passes: Window_Closing cancels the first close, then either hides
 * to the tray or asks for confirmation. After confirmation it cancels the lifetime token, stops
 * timers, retires and disconnects networks within a bounded wait, saves settings, flushes
 * diagnostics, and queues a second Close that `_closeConfirmed` lets through. Recovery snapshots
 * first run CaptureCurrentDraft and PruneClosedBufferUiState so that `_bufferDrafts` holds only
 * open buffers before SessionRecoveryService captures it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

public partial class MainWindow
{
    /// <summary>
    /// Expanded is a routed event that bubbles, so ancestor TreeViewItems receive it too; the
    /// ReferenceEquals check lets only the item that actually expanded act. Group and network
    /// states are saved through TrySaveProfiles; section state is only set on the view model. A
    /// failed save is logged, and the in-memory state stays expanded.
    /// </summary>
    private void BufferTreeItem_Expanded(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, sender) || sender is not TreeViewItem item)
            return;

        switch (item.DataContext)
        {
            case NetworkGroupViewModel group:
                group.IsExpanded = true;
                if (!ViewModel.TrySaveProfiles())
                    ErrorLogService.WriteMessage("Sidebar group expand", $"Could not remember expanded state for {group.Name}.");
                break;

            case SidebarSectionViewModel section:
                section.IsExpanded = true;
                break;

            case NetworkViewModel net:
                net.IsExpanded = true;
                if (!ViewModel.TrySaveProfiles())
                    ErrorLogService.WriteMessage("Sidebar network expand", $"Could not remember expanded state for {net.DisplayLabel}.");
                break;

            default:
                return;
        }
    }

    /// <summary>
    /// Mirror of BufferTreeItem_Expanded for collapse: the same bubbling guard applies, and only
    /// group and network states are saved.
    /// </summary>
    private void BufferTreeItem_Collapsed(object sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, sender) || sender is not TreeViewItem item)
            return;

        switch (item.DataContext)
        {
            case NetworkGroupViewModel group:
                group.IsExpanded = false;
                if (!ViewModel.TrySaveProfiles())
                    ErrorLogService.WriteMessage("Sidebar group collapse", $"Could not remember collapsed state for {group.Name}.");
                break;

            case SidebarSectionViewModel section:
                section.IsExpanded = false;
                break;

            case NetworkViewModel net:
                net.IsExpanded = false;
                if (!ViewModel.TrySaveProfiles())
                    ErrorLogService.WriteMessage("Sidebar network collapse", $"Could not remember collapsed state for {net.DisplayLabel}.");
                break;

            default:
                return;
        }
    }

    /// <summary>
    /// Containers for a group and its child network may not be generated yet, for example right
    /// after the group expands. The local function retries at Loaded priority for attempts 0
    /// through 4, five tries in all, then gives up silently. A network that belongs to no group is
    /// ignored.
    /// </summary>
    private void ExpandNetworkInTree(NetworkViewModel net)
    {
        var group = ViewModel.NetworkGroups.FirstOrDefault(g => g.Networks.Contains(net));
        if (group is null) return;
        ExpandGroupInTree(0);

        void ExpandGroupInTree(int attempt)
        {
            if (TryGetGeneratedTreeContainer(BufferTree.ItemContainerGenerator, group, out var groupItem) &&
                TryGetGeneratedTreeContainer(groupItem!.ItemContainerGenerator, net, out var netItem))
            {
                netItem!.IsExpanded = true;
                return;
            }

            if (attempt >= 4)
                return;

            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => ExpandGroupInTree(attempt + 1)));
        }

        // Returns true whenever the generator yields a TreeViewItem for the item. The first branch
        // is taken only once the generator reports that its containers are generated.
        static bool TryGetGeneratedTreeContainer(
            ItemContainerGenerator generator,
            object item,
            out TreeViewItem? container)
        {
            if (generator.Status == GeneratorStatus.ContainersGenerated &&
                generator.ContainerFromItem(item) is TreeViewItem cached)
            {
                container = cached;
                return true;
            }

            container = generator.ContainerFromItem(item) as TreeViewItem;
            return container is not null;
        }
    }

    /// <summary>
    /// Each try forces layout on the group item so that child containers get generated. Attempts 0
    /// through 5 give up to six tries, and retries stop once the dispatcher begins shutting down,
    /// so no callbacks are queued onto a dying dispatcher.
    /// </summary>
    private static void TryExpandNetworkItem(TreeViewItem groupItem, NetworkViewModel net, int attempt)
    {
        if (attempt > 5 || groupItem.Dispatcher.HasShutdownStarted || groupItem.Dispatcher.HasShutdownFinished)
            return;

        groupItem.UpdateLayout();
        if (groupItem.ItemContainerGenerator.ContainerFromItem(net) is TreeViewItem inner)
        {
            inner.IsExpanded = true;
            return;
        }

        // Container not yet generated — retry after layout has settled.
        groupItem.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() => TryExpandNetworkItem(groupItem, net, attempt + 1)));
    }

    /// <summary>
    /// If the crash-recovery offer restored a session, normal workspace activation is skipped. The
    /// lifetime token is checked after each await because the window may have started closing in
    /// the meantime. Restoring the last conversation runs without being awaited, and its failures
    /// are observed and not thrown.
    /// </summary>
    private async Task InitializeStartupWorkspaceAsync()
    {
        if (await OfferCrashRecoveryAsync() || _windowLifetimeCts.IsCancellationRequested)
        {
            return;
        }

        await ActivateStartupWorkspaceAsync();
        if (_windowLifetimeCts.IsCancellationRequested)
        {
            return;
        }

        TaskReliability.Observe(RestoreLastNormalConversationAsync(), "Restore last conversation");
    }

    /// <summary>
    /// Disconnect and dispose each catch and log their own exceptions, so dispose still runs after
    /// a failed disconnect and the task never faults. That keeps the Task.WhenAll in Window_Closing
    /// from being faulted by a single network. No cancellation token is passed; the overall wait is
    /// bounded by the caller instead.
    /// </summary>
    private static async Task DisconnectForShutdownAsync(NetworkViewModel network)
    {
        try
        {
            await network.Client.DisconnectAsync(AppSettings.Instance.EffectiveQuitMessage, default);
        }
        catch (Exception ex)
        {
            ErrorLogService.Write($"Shutdown disconnect: {network.Profile.Name}", ex);
        }
        finally
        {
            try
            {
                await network.Client.DisposeAsync();
            }
            catch (Exception ex)
            {
                ErrorLogService.Write($"Shutdown client dispose: {network.Profile.Name}", ex);
            }
        }
    }

    /// <summary>
    /// With this flag set, the confirmed shutdown path skips saving profiles and settings, so the
    /// files on disk are left as they are.
    /// </summary>
    internal void PrepareForRestoredBackupShutdown()
    {
        _skipConfigurationSaveOnExit = true;
    }

    /// <summary>
    /// The method is async void because it is an event handler. It cancels the first close and
    /// later calls Close again; on that second pass `_closeConfirmed` is true and the window closes
    /// normally.
    /// </summary>
    private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closeConfirmed)
        {
            return;
        }

        // Tray hiding applies only when both tray settings are on, the close did not come from the
        // tray's explicit exit, and a confirmed shutdown is not already running.
        if (!_trayExplicitExit && !_isClosing &&
            AppSettings.Instance.MinimizeToSystemTray && AppSettings.Instance.CloseToSystemTray)
        {
            e.Cancel = true;
            // WindowState becomes Minimized as soon as we hide to tray.
            // Keep the normal/maximized state here so a restore brings the
            // window back where the user left it.
            if (!_hiddenInTray)
            {
                _trayRestoreMaximized = WindowState == WindowState.Maximized;
                WindowState = WindowState.Minimized;
            }

            return;
        }

        e.Cancel = true;  // we always own the close decision below

        var networks = ViewModel.NetworkGroups
            .SelectMany(g => g.Networks)
            .ToList();
        // Any state other than Disconnected counts as active, so networks that are still
        // connecting also raise the warning.
        var activeNetworks = networks
            .Where(n => n.State != TorreTia.Core.ConnectionState.Disconnected)
            .ToList();

        string prompt;
        if (activeNetworks.Count > 0)
        {
            // For example, a count of 1 gives "1 network" and a count of 3 gives "3 networks".
            prompt = $"You're still connected to {activeNetworks.Count} network{(activeNetworks.Count == 1 ? "" : "s")}. Quit TorreTia?";
        }
        else
        {
            prompt = "Quit TorreTia?";
        }

        if (MessageBox.Show(this, prompt, "TorreTia",
                MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
        {
            // Reset the explicit flag so a later close (e.g. Alt+F4 pressed twice)
            // doesn't ride in on the previous Quit-click's owner-confirmed state.
            _trayExplicitExit = false;
            return;
        }

        // Placement is captured while the window still has its real state, and before the settings
        // save below, so the saved settings include it.
        CaptureMainWindowPlacement();
        // Once this flag is set, any later Closing pass skips the tray branch.
        _isClosing = true;
        try
        {
            try
            {
                // Cancelling the lifetime token makes startup work such as
                // InitializeStartupWorkspaceAsync stop at its next check.
                _windowLifetimeCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Another close/cleanup path has already disposed the token source during an overlapping shutdown.
            }

            // Stop UI timers before network shutdown so they cannot
            // re-enter or repopulate disposed clients/buffers.
            _recoveryHeartbeatTimer.Stop();
            _peopleSearchDebounceTimer.Stop();
            _awayButtonRefreshTimer.Stop();
            _userLocalTimeTimer.Stop();
            _nowPlayingTimer.Stop();
            _statusWidgetTimer.Stop();
            _scheduledCommandTimer.Stop();
            _recoverySaveDebounceTimer?.Stop();
            // The field is set to null after disposal, so null-conditional calls elsewhere skip
            // the disposed monitor.
            _uiResponsivenessMonitor?.Dispose();
            _uiResponsivenessMonitor = null;
            _autoAwayService.Dispose();

            // Retire every network, dispose speech, then disconnect/dispose bounded concurrently.
            foreach (var net in networks)
            {
                // Every network is retired before any disconnect begins.
                net.Retire();
            }

            if (_speechEngine is not null)
            {
                // Exceptions from stopping recognition are ignored, so Dispose still runs.
                try { _speechEngine.RecognizeAsyncStop(); } catch { }
                _speechEngine.Dispose();
                _speechEngine = null;
            }

            _pluginManager.ShutdownAll();

            if (networks.Count > 0)
            {
                // Shutdown waits at most about 3000 ms for all disconnects. If the delay finishes
                // first, shutdown continues without waiting for the remaining networks.
                await Task.WhenAny(
                    Task.WhenAll(networks.Select(DisconnectForShutdownAsync)),
                    Task.Delay(3000));
            }

            // PrepareForRestoredBackupShutdown sets this flag to skip the save.
            if (!_skipConfigurationSaveOnExit)
            {
                // v0.8.0036 — final safety-net save before shutdown wraps up.
                if (!ViewModel.TrySaveProfiles())
                    ErrorLogService.WriteMessage("Application shutdown", "Could not save network profiles during shutdown.");
                if (!AppSettings.Instance.TrySave())
                    ErrorLogService.WriteMessage("Application shutdown", "Could not save application settings during shutdown.");
            }

            // All four services are prepared before any flush starts, and the flushes below then
            // run concurrently.
            ActivityHistoryService.PrepareForShutdown();
            LoggingService.PrepareForShutdown();
            LinkLibraryService.PrepareForShutdown();
            UiResponsivenessMonitor.PrepareForShutdown();
            // v0.8.0182 — bounded FIFO drain.
            Task<(bool Completed, Exception? Exception)> activityFlushTask = FlushBufferedDiagnosticsAsync(() => ActivityHistoryService.FlushPendingWrites(TimeSpan.FromMilliseconds(1500)));
            Task<(bool Completed, Exception? Exception)> logFlushTask = FlushBufferedDiagnosticsAsync(() => LoggingService.FlushPendingWrites(TimeSpan.FromMilliseconds(1500)));
            Task<(bool Completed, Exception? Exception)> linkLibraryFlushTask = FlushBufferedDiagnosticsAsync(() => LinkLibraryService.FlushPendingRecords(TimeSpan.FromMilliseconds(1200)));
            Task<(bool Completed, Exception? Exception)> responsivenessFlushTask = FlushBufferedDiagnosticsAsync(() => UiResponsivenessMonitor.FlushPendingWrites(TimeSpan.FromMilliseconds(750)));

            (bool Completed, Exception? Exception)[] diagnosticsFlushResults = await Task.WhenAll(activityFlushTask, logFlushTask, linkLibraryFlushTask, responsivenessFlushTask);
            // Task.WhenAll returns results in argument order, so indexes 0 to 3 match the
            // activity, log, link-library and responsiveness flushes.
            ReportShutdownDiagnosticsFlush("Activity History shutdown flush", "Timed out waiting for queued Activity History entries to reach disk.", diagnosticsFlushResults[0]);
            ReportShutdownDiagnosticsFlush("IRC log shutdown flush", "Timed out waiting for queued IRC log lines to reach disk.", diagnosticsFlushResults[1]);
            ReportShutdownDiagnosticsFlush("Link Library shutdown flush", "Timed out waiting for queued Link Library records to reach disk.", diagnosticsFlushResults[2]);
            ReportShutdownDiagnosticsFlush("UI responsiveness shutdown flush", "Timed out waiting for queued UI responsiveness diagnostics to reach disk.", diagnosticsFlushResults[3]);
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so the finally block still completes the
            // close.
            ErrorLogService.Write("Confirmed application shutdown", ex);
        }
        finally
        {
            // This runs even after an exception, so a confirmed quit is recorded as a clean
            // shutdown. `_closeConfirmed` is set before Close is queued, so the re-entered Closing
            // handler returns at its first check.
            SessionRecoveryService.MarkCleanShutdown();
            _closeConfirmed = true;
            Dispatcher.BeginInvoke(new Action(Close));
        }
    }

    /// <summary>
    /// Nothing is restored unless a saved size of at least 500 by 350 exists, the same thresholds
    /// CaptureMainWindowPlacement uses when saving. Example: a saved width of 1200 and left of
    /// -3000 on a 0,0,1920,1040 work area gives a left clamp range of -1080 to 1800, so Left
    /// becomes -1080.
    /// </summary>
    private void RestoreMainWindowPlacement()
    {
        var s = AppSettings.Instance;

        if (s.MainWindowWidth is not { } mainWindowWidth ||
            s.MainWindowHeight is not { } mainWindowHeight ||
            mainWindowWidth < 500d ||
            mainWindowHeight < 350d)
            return;

        WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;

        // If the saved monitor is not found by device name, the primary work area is used instead.
        var workArea = FindSavedMonitorWorkArea(s.MainWindowMonitorDevice)
            ?? new Rect(
                SystemParameters.WorkArea.Left,
                SystemParameters.WorkArea.Top,
                SystemParameters.WorkArea.Width,
                SystemParameters.WorkArea.Height);

        // The size is bounded by the work area, but never below 500 by 350. Example: a saved width
        // of 2500 on a 1920-wide work area gives 1920.
        var width = Math.Clamp(mainWindowWidth, MinWidth > 0 ? MinWidth : 500d, Math.Max(500d, workArea.Width));
        var height = Math.Clamp(mainWindowHeight, MinHeight > 0 ? MinHeight : 350d, Math.Max(350d, workArea.Height));
        // A missing saved position centres the window in the work area.
        var left = s.MainWindowLeft ?? workArea.Left + ((workArea.Width - width) / 2d);
        var top = s.MainWindowTop ?? workArea.Top + ((workArea.Height - height) / 2d);

        // Keep at least 120 logical pixels of the window on that monitor
        // so a monitor unplug/layout shrink cannot place the restored window off-screen.
        var clampedLeft = Math.Clamp(left, workArea.Left - width + 120d, workArea.Right - 120d);
        // Top can't go above the work area, and at least 80 pixels stay above its bottom, so the
        // title bar stays reachable.
        var clampedTop = Math.Clamp(top, workArea.Top, workArea.Bottom - 80d);

        Left = clampedLeft;
        Top = clampedTop;
        Width = width;
        Height = height;

        if (s.MainWindowMaximized)
        {
            Loaded += delegate
            {
                // Maximize after layout so WPF restores to the Manual
                // normal bounds saved above, not to WorkArea.Width/Height defaults.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => WindowState = WindowState.Maximized));
            };
        }
    }

    /// <summary>
    /// Returns null for a blank name or when no monitor matches. The callback returns true to keep
    /// enumerating and false to stop at the first case-insensitive device-name match. Width and
    /// height are at least 1, so the Rect is never empty. GC.KeepAlive keeps the delegate reachable
    /// until the native enumeration returns.
    /// </summary>
    private static Rect? FindSavedMonitorWorkArea(string? deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
            return null;

        Rect? result = null;
        MonitorEnumProc callback = delegate(nint monitor, nint _, nint _, nint _)
        {
            // GetMonitorInfo reads Size to decide which structure layout to fill, including the
            // device name.
            MonitorInfoEx info = new()
            {
                Size = Marshal.SizeOf<MonitorInfoEx>(),
                DeviceName = string.Empty
            };

            if (!GetMonitorInfo(monitor, ref info))
                return true;

            if (!string.Equals(info.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                return true;

            result = new Rect(
                info.WorkArea.Left,
                info.WorkArea.Top,
                Math.Max(1, info.WorkArea.Right - info.WorkArea.Left),
                Math.Max(1, info.WorkArea.Bottom - info.WorkArea.Top));
            return false;
        };

        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero);
        GC.KeepAlive(callback);
        return result;
    }


    /// <summary>
    /// The maximized flag and the monitor device are updated on every call, but bounds are stored
    /// only when they meet the 500 by 350 minimum. Failures while reading the monitor are logged,
    /// and the bounds already stored on the settings object are kept.
    /// </summary>
    private void CaptureMainWindowPlacement()
    {
        var s = AppSettings.Instance;

        // WindowState.Minimized appears as Left=-32000/Top=-32000 on WPF, so
        // capture RestoreBounds whenever the window is not in the Normal state.
        var bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;

        if (bounds.Width >= 500d && bounds.Height >= 350d)
        {
            s.MainWindowLeft = bounds.Left;
            s.MainWindowTop = bounds.Top;
            s.MainWindowWidth = bounds.Width;
            s.MainWindowHeight = bounds.Height;
        }

        s.MainWindowMaximized = WindowState == WindowState.Maximized;
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                // Nearest-monitor lookup still returns a monitor when the window is partly or
                // fully off every screen.
                var monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
                if (monitor != IntPtr.Zero)
                {
                    MonitorInfoEx info = new()
                    {
                        Size = Marshal.SizeOf<MonitorInfoEx>(),
                        DeviceName = string.Empty
                    };
                    if (GetMonitorInfo(monitor, ref info) && !string.IsNullOrWhiteSpace(info.DeviceName))
                        s.MainWindowMonitorDevice = info.DeviceName;
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Save main-window placement", ex);
        }
    }
    /// <summary>
    /// The draft is skipped while RestoreDraftForActiveBuffer is writing the input box, so text
    /// that is only half restored is never captured back. It is stored both in `_bufferDrafts`,
    /// which snapshots read, and on the buffer itself.
    /// </summary>
    private void CaptureCurrentDraft()
    {
        if (_draftBuffer is null || _recoveryRestoreInProgress)
        {
            return;
        }

        // Store the same control-character format the input box produces so
        // recovery can restore the draft's formatting.
        string draft = MircTextFormatter.BuildRawString(InputBox.Document, _inputDefaultForeground);
        _bufferDrafts[_draftBuffer] = draft;
        _draftBuffer.DraftText = draft;
    }

    /// <summary>
    /// A buffer with no stored draft gets an empty string, which clears the input box. The
    /// in-progress flag is cleared in finally, even if setting the text throws.
    /// </summary>
    private void RestoreDraftForActiveBuffer()
    {
        _recoveryRestoreInProgress = true;
        try
        {
            string draft = _draftBuffer is not null &&
                           _bufferDrafts.TryGetValue(_draftBuffer, out var text)
                ? text
                : string.Empty;

            if (_draftBuffer is not null)
            {
                _draftBuffer.DraftText = draft;
            }

            SetInputPlainText(draft);
        }
        finally
        {
            _recoveryRestoreInProgress = false;
        }
    }

    /// <summary>
    /// The 0/1 flag, swapped atomically, allows only one periodic save in flight, and overlapping
    /// calls return at once. The capture runs on the UI thread and only the disk write runs on the
    /// thread pool. The flag is released in the background task's finally, or in the catch when
    /// capture fails before the task starts.
    /// </summary>
    private void SavePeriodicRecoverySnapshot()
    {
        if (Interlocked.CompareExchange(ref _periodicRecoverySaveRunning, 1, 0) != 0)
        {
            return;
        }

        try
        {
            CaptureCurrentDraft();
            PruneClosedBufferUiState();
            SessionRecoveryService.Snapshot snapshot = SessionRecoveryService.Capture(ViewModel, _bufferDrafts);
            TaskReliability.Observe(Task.Run(() =>
            {
                try
                {
                    SessionRecoveryService.SaveSnapshot(snapshot);
                }
                finally
                {
                    Interlocked.Exchange(ref _periodicRecoverySaveRunning, 0);
                }
            }), "periodic recovery snapshot");
        }
        catch (Exception ex)
        {
            Interlocked.Exchange(ref _periodicRecoverySaveRunning, 0);
            ErrorLogService.Write("MainWindow.SavePeriodicRecoverySnapshot", ex);
        }
    }


    /// <summary>
    /// Synchronous variant: it captures and writes on the calling thread, with no in-flight guard.
    /// </summary>
    private void SaveRecoverySnapshot()
    {
        CaptureCurrentDraft();
        PruneClosedBufferUiState();
        SessionRecoveryService.Save(ViewModel, _bufferDrafts);
    }
    /// <summary>
    /// Keys are copied with ToList before removal, because a dictionary can't be modified while it
    /// is being enumerated. Each pruned render cache also loses its LRU node, so the cache and the
    /// LRU list stay in step.
    /// </summary>
    private void PruneClosedBufferUiState()
    {
        foreach (BufferViewModel buffer in _bufferDrafts.Keys.Where(b => !IsConversationBufferOpen(b)).ToList())
        {
            _bufferDrafts.Remove(buffer);
        }

        foreach (BufferViewModel buffer in _transcriptRenderCaches.Keys.Where(b => !IsConversationBufferOpen(b)).ToList())
        {
            _transcriptRenderCaches.Remove(buffer);
            LinkedListNode<BufferViewModel>? node = _transcriptRenderCacheLru.Find(buffer);
            if (node is not null)
            {
                _transcriptRenderCacheLru.Remove(node);
            }
        }

        foreach (BufferViewModel buffer in _messageScrollStates.Keys.Where(b => !IsConversationBufferOpen(b)).ToList())
        {
            _messageScrollStates.Remove(buffer);
        }

        foreach (BufferViewModel buffer in _olderLoggedMessagesAvailability.Keys.Where(b => !IsConversationBufferOpen(b)).ToList())
        {
            _olderLoggedMessagesAvailability.Remove(buffer);
        }

        _aliasSummaryCleanupChecked.RemoveWhere(b => !IsConversationBufferOpen(b));

        // Drop local threads whose buffer has closed, even if the close path didn't get a chance to run.
        foreach (Guid threadId in _localThreads.Where(x => !IsConversationBufferOpen(x.Value.Buffer)).Select(x => x.Key).ToList())
        {
            _localThreads.Remove(threadId);
        }

        // An open thread or a pending reply whose buffer has closed is also cleared.
        if (_openThread is not null && !IsConversationBufferOpen(_openThread.Buffer))
        {
            _openThread = null;
        }

        if (_pendingThreadReply is not null && !IsConversationBufferOpen(_pendingThreadReply.Buffer))
        {
            _pendingThreadReply = null;
        }
    }

    /// <summary>
    /// Every call restarts the 400 ms timer, so a burst of calls yields one save 400 ms after the
    /// last call. The handler is removed before it is added, so exactly one subscription remains.
    /// </summary>
    private void QueueRecoverySnapshot()
    {
        _recoverySaveDebounceTimer ??= new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };

        _recoverySaveDebounceTimer.Stop();
        _recoverySaveDebounceTimer.Tick -= RecoverySaveDebounceTimer_Tick;
        _recoverySaveDebounceTimer.Tick += RecoverySaveDebounceTimer_Tick;
        _recoverySaveDebounceTimer.Start();
    }

    /// <summary>
    /// Stopping the timer first makes each burst save once. The snapshot is captured on the UI
    /// thread and only written in the background.
    /// </summary>
    private void RecoverySaveDebounceTimer_Tick(object? sender, EventArgs e)
    {
        _recoverySaveDebounceTimer?.Stop();
        CaptureCurrentDraft();
        PruneClosedBufferUiState();
        SessionRecoveryService.Snapshot snapshot = SessionRecoveryService.Capture(ViewModel, _bufferDrafts);
        TaskReliability.Observe(Task.Run(() =>
        {
            SessionRecoveryService.SaveSnapshot(snapshot);
        }), "debounced recovery snapshot");
    }

    /// <summary>
    /// A snapshot of the current state is saved first, whether or not a crash session exists. It
    /// returns true only when the user accepts and the previous session is restored, which makes
    /// InitializeStartupWorkspaceAsync skip normal activation. The restored state is then saved
    /// again.
    /// </summary>
    private async Task<bool> OfferCrashRecoveryAsync()
    {
        SaveRecoverySnapshot();

        if (_previousCrashSession is null)
        {
            return false;
        }

        MessageBoxResult answer =
            MessageBox.Show(
                this,
                "TorreTia did not close normally last time.\n\n" +
                "Restore the networks, channel/private-message tabs and unsent drafts from that session?\n\n" +
                "Drafts are restored into the input box only - TorreTia will not send them automatically.",
                "Restore Previous TorreTia Session",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

        if (answer != MessageBoxResult.Yes)
        {
            return false;
        }

        await RestoreCrashSessionAsync(_previousCrashSession);
        SaveRecoverySnapshot();
        return true;
    }
}
