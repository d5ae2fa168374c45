/*
 * Handles the main window's timer ticks and window lifecycle events. Most tick handlers skip
 * visual refreshes while the window is minimized. Async work is handed to TaskReliability.Observe
 * with a label instead of being awaited. Minimizing records whether the window was maximized and
 * drops pending transcript render work, and restoring rebuilds the transcript once if needed.
 * Closing cancels the window's cancellation sources, unsubscribes from shared notification and
 * service events, and stops timers. Static helpers for dialog buttons and background flushes, and
 * small nested types for threads, render caches and scroll position, are also declared here.
 */
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.App.WebCompanion;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace TorreTia.App.Views;

/// <summary>Code-behind for the main client window.</summary>
public partial class MainWindow : Window
{
    private void PeopleSearchDebounceTimer_Tick(object? sender, EventArgs e)
    {
        // Stopping first makes each tick one-shot: the filter is applied once after the interval
        // and runs again only if the timer is started again.
        _peopleSearchDebounceTimer.Stop();
        ApplyPeopleFilter();
    }

    private void RecoveryHeartbeatTimer_Tick(object? sender, EventArgs e)
    {
        SavePeriodicRecoverySnapshot();
    }

    private void AwayTimer_Tick(object? sender, EventArgs e)
    {
        // Only the button redraw is skipped while minimized; EnsureStatusProfileAway still runs on
        // every tick.
        if (WindowState != WindowState.Minimized)
            RefreshAwayButton();
        EnsureStatusProfileAway();
    }

    private void LocalTimeTimer_Tick(object? sender, EventArgs e)
    {
        if (WindowState != WindowState.Minimized)
            RefreshActiveUserLocalTime();
    }

    private void NowPlayingTimer_Tick(object? sender, EventArgs e)
    {
        // The poll is not awaited, so the tick handler returns at once; Observe receives the task
        // together with a label that names its source.
        TaskReliability.Observe(PollAutoNowPlayingAsync(), "Automatic Now Playing timer");
    }

    private void StatusWidgetTimer_Tick(object? sender, EventArgs e)
    {
        // Tray indicators are only refreshed while the window is hidden in the tray, and this
        // check runs whether or not the window is minimized.
        if (_hiddenInTray)
            RefreshTrayIndicators();

        // Skip redrawing the visible panels while the window is minimised.
        if (WindowState != WindowState.Minimized)
        {
            TaskReliability.Observe(RefreshStatusWidgetsAsync(forceNowPlaying: false), "Status widget timer");
            RefreshTopUtilityBufferShortcuts();
            RefreshComposerIdentityBadge();
        }
    }

    private void ScheduledCommandTimer_Tick(object? sender, EventArgs e)
    {
        TaskReliability.Observe(RunDueScheduledCommandsAsync(), "Scheduled command timer");
    }

    private void WebCompanion_Loaded(object? sender, RoutedEventArgs e)
    {
        // The null check keeps a repeated Loaded event from starting a second service. The
        // window's Dispatcher and callback methods are handed to TryStart.
        if (_webCompanion == null)
        {
            _webCompanion = WebCompanionLoopbackService.TryStart(
                Dispatcher,
                CaptureWebCompanionSnapshot,
                IsWebCompanionOpenBuffer,
                MarkWebCompanionBufferRead,
                OpenWebCompanionQuery,
                RunWebCompanionChannelAction,
                SendWebCompanionLiteralMessage,
                ReturnWebCompanionFromAway,
                SetWebCompanionAway,
                ChangeWebCompanionNick);
        }
    }

    private void WebCompanion_Closed(object? sender, EventArgs e)
    {
        _webCompanion?.Dispose();
        // Clearing the field after disposing lets a later Loaded event start a new service.
        _webCompanion = null;
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        // State changes raised during shutdown are ignored.
        if (_isClosing)
            return;

        // This is only updated for non-minimized states, so it keeps the state from before
        // minimizing. For example, going from Maximized to Minimized leaves it true.
        if (WindowState != WindowState.Minimized)
            _trayRestoreMaximized = WindowState == WindowState.Maximized;

        if (WindowState == WindowState.Minimized)
        {
            MinimizeToTrayIfEnabled();

            // Drop pending render work while minimised and rebuild the
            // transcript once when the window is restored.
            if (_pendingMessageRenders.Count > 0 || _pendingMessageRemovals.Count > 0
                || _pendingPrefixHydrationSnapshot != null)
            {
                // The flag is set only when there was pending render work to drop. The restore
                // path below rebuilds the transcript only when the flag is set.
                _transcriptDirtyWhileMinimized = true;
                CancelPendingMessageRenders();
            }

            return;
        }

        RestoreTaskbarAfterMinimize();

        RefreshAwayButton();
        RefreshActiveUserLocalTime();

        // Redraw the status widgets; the cached status lookups are left alone
        // since this is not a forced refresh.
        TaskReliability.Observe(RefreshStatusWidgetsAsync(forceNowPlaying: false), "Status widgets after restore");

        // If no buffer is active, the flag stays set, so the rebuild happens on a later restore
        // that has an active buffer.
        if (_transcriptDirtyWhileMinimized && ViewModel.ActiveBuffer != null)
        {
            _transcriptDirtyWhileMinimized = false;
            RebuildMessageDocument();
        }
    }

    private async Task<(string? GatewayToken, string? SyncToken)> GetPeopleGatewayTokensAsync()
    {
        // Without an account set up, both tokens are null and the account service is not asked for
        // a gateway token.
        if (!_accountService.IsSetUp) return (null, null);
        return await _accountService.GetValidGatewayTokenAsync();
    }

    private void MainWindow_Activated(object? sender, EventArgs e)
    {
        NotificationCenter.IsMainWindowActive = true;
        // Focus returned to the app: whatever buffer is active is being looked
        // at right now, so its unread marker has to clear even though the tab
        // was already open when the messages arrived (the user was in another
        // app for a while).
        ViewModel?.ActiveBuffer?.MarkRead();
        TaskReliability.Observe(
            RefreshStatusWidgetsAsync(forceNowPlaying: false),
            "main-window activation status refresh");
    }

    private void TrayIcon_Closed(object? sender, EventArgs e)
    {
        DisposeTrayIcon();
    }

    private void StartMinimizedToTray_Loaded(object? sender, RoutedEventArgs e)
    {
        if (AppSettings.Instance.MinimizeToSystemTray && AppSettings.Instance.StartMinimizedToTray)
        {
            // Queuing at ApplicationIdle delays the minimize until pending dispatcher work has
            // run. The closing and tray checks are made again when the action runs, because the
            // state may have changed since it was queued.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                if (!_isClosing && !_hiddenInTray)
                {
                    // The maximized state is captured here because the StateChanged handler does
                    // not update it once the window is minimized.
                    _trayRestoreMaximized = WindowState == WindowState.Maximized;
                    WindowState = WindowState.Minimized;
                }
            }));
        }
    }

    private void Theme_Changed(Theme theme)
    {
        UpdateThemeMenuCheckmarks();
    }

    private void settings_PropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == "ShowNickList")
            ApplyNickListVisibility();

        if (args.PropertyName == "InterfaceFontSize")
            ApplyNickListSizingForUiScale();

        if (args.PropertyName == "MessageFontSize")
            ApplyInputSizingForChatScale();

        // Each check is independent, so one property can trigger several updates. For example,
        // "NickColourMode" matches the "NickColour" prefix, so it both rebuilds the transcript and
        // refreshes the composer badge.
        string? p = args.PropertyName;
        if (p == "ShowTopUtilityBufferShortcuts"
            || p == "TopUtilityBufferScope"
            || p == "TopUtilityBufferGrouping"
            || p == "MentionsBufferEnabled")
        {
            RefreshTopUtilityBufferShortcuts();
            BufferTree?.Items.Refresh();
        }

        if (args.PropertyName == "ShowTimestamps")
            InvalidateTranscriptRenderCachesAndRebuild();

        if (args.PropertyName == "UseNickColors"
            || args.PropertyName?.StartsWith("NickColour", StringComparison.Ordinal) == true
            || args.PropertyName == "NickAwayOverridesRole")
            InvalidateTranscriptRenderCachesAndRebuild();

        p = args.PropertyName;
        if (p == "UseNickColors"
            || p == "NickColourMode"
            || p == "NickAwayOverridesRole"
            || p == "ChannelRegularsAddonEnabled"
            || args.PropertyName?.StartsWith("NickColour", StringComparison.Ordinal) == true)
            RefreshComposerIdentityBadge();

        if (args.PropertyName == "IrcColorReadability")
            InvalidateTranscriptRenderCachesAndRebuild();

        if (args.PropertyName?.StartsWith("StatusWidget", StringComparison.Ordinal) == true)
        {
            // Status widget settings are saved as soon as they change. A failed save is logged as
            // an IOException, but the forced refresh below still runs.
            if (!AppSettings.Instance.TrySave())
            {
                ErrorLogService.Write(
                    "Status widget settings",
                    new IOException("TorreTia could not save the status-widget preference."));
            }
            TaskReliability.Observe(RefreshStatusWidgetsAsync(forceNowPlaying: true), "Status widget refresh");
        }
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        // Cancel throws ObjectDisposedException if the source was already disposed. Swallowing it
        // lets the rest of the cleanup run.
        try
        {
            _windowLifetimeCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        // These sources may be null, so each is cancelled only if it exists.
        _connectionProfileTransferCts?.Cancel();
        _imageUploadCts?.Cancel();
        _olderLoggedMessagesAvailabilityCts?.Cancel();
        _olderLoggedMessagesAutoHideCts?.Cancel();
        _olderLoggedMessagesLoadCts?.Cancel();

        NotificationCenter.NotifyWorthy -= OnNotifyWorthy;
        NotificationCenter.ExpandRequested -= OnExpandRequested;
        NotificationCenter.ChannelListRequested -= OnChannelListRequested;
        NotificationCenter.TitleBarChangeRequested -= OnTitleBarChangeRequested;
        NotificationCenter.DccOfferRequested -= OnDccOfferRequested;
        NotificationCenter.DccChatOfferRequested -= OnDccChatOfferRequested;
        NotificationCenter.ServerCommandRequested -= OnServerCommandRequested;
        SmartHighlightService.Instance.Matched -= OnSmartHighlightMatched;
        UserNotesService.Instance.NotesChanged -= OnUserNotesChanged;
        SubscribePmInfoNetwork(null);

        _recoveryHeartbeatTimer.Stop();
        _peopleSearchDebounceTimer.Stop();
        _uiResponsivenessMonitor?.Dispose();
        _uiResponsivenessMonitor = null;
    }

    private void MainWindow_ContentRendered(object? sender, EventArgs e)
    {
        // ContentRendered can be raised more than once, so the flag lets deferred startup start
        // only once.
        if (_deferredStartupWorkStarted)
            return;
        _deferredStartupWorkStarted = true;

        // Deferred until after the first frame so heavy startup work never
        // delays the window from drawing.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            TaskReliability.Observe(RunDeferredStartupAfterFirstPaintAsync(), "Deferred startup work");
        }));
    }

    private void SettingsRecoveryReview_Click(object sender, RoutedEventArgs e)
    {
        string? backupPath = AppSettings.SettingsLoadFailedBackupPath;
        string backupNote = !string.IsNullOrEmpty(backupPath)
            ? "\n\nThe unreadable live file was preserved here:\n" + backupPath
            : string.Empty;

        // Because of the short-circuit &&, the recovery defaults are accepted only after a Yes
        // answer. The failure message is shown only if accepting them returns false.
        if (MessageBox.Show(this,
                "TorreTia could not safely recover your saved settings.\n\n" +
                AppSettings.SettingsRecoveryReason + backupNote +
                "\n\nIMPORTANT: TorreTia has blocked automatic settings saves, so the temporary defaults you see have NOT replaced your remaining recovery data.\n\n" +
                "Choose Yes only if you intentionally want to accept these defaults as your new settings. Choose No to keep the profile protected while you restore a recovery copy.",
                "Settings Protected From Reset",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes
            && !AppSettings.AcceptRecoveryDefaultsAndEnableSaving())
        {
            MessageBox.Show(this,
                "TorreTia could not save the accepted defaults. Your profile remains protected; check the error log before changing more settings.",
                "Settings Save Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// A single slot that is static, so one availability scan at a time can hold it across all
    /// MainWindow instances.
    /// </summary>
    private static readonly SemaphoreSlim OlderLoggedAvailabilityScanGate = new(1, 1);

    private static readonly string[] KnownCommands =
    {
        "join", "j", "part", "leave", "msg", "query", "me", "nick", "topic",
        "quit", "raw", "quote", "away", "back", "ignore", "unignore",
    };

    /// <summary>
    /// Case-insensitive, so "nickserv" and "NICKSERV" both match.
    /// </summary>
    private static readonly HashSet<string> WellKnownServiceNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "NickServ", "ChanServ", "MemoServ", "HostServ", "BotServ", "OperServ",
    };

    /// <summary>
    /// Short technical words, matched case-insensitively.
    /// </summary>
    private static readonly HashSet<string> CommonChatTechnicalTerms = new(StringComparer.OrdinalIgnoreCase)
    {
        "irc", "znc", "nick", "nicks", "op", "ops", "bot", "bots",
        "usb", "cpu", "gpu", "ram", "rom", "ssd", "hdd", "wifi",
        "url", "uri", "api", "dns", "tcp", "udp", "ssl", "tls",
        "ssh", "ftp", "http", "https", "html", "css", "json", "xml",
        "sql", "vpn", "vps",
    };

    internal static Button CreateDialogButton(string text, bool enabled = true)
    {
        var button = new Button
        {
            Content = text,
            IsEnabled = enabled,
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(6, 0, 0, 0),
            MinWidth = 68,
        };
        // The style is applied only if the resource can be found; otherwise the button keeps the
        // default style.
        if (Application.Current.TryFindResource("MossButtonStyle") is Style style)
            button.Style = style;
        return button;
    }

    internal static Task<(bool Completed, Exception? Error)> RunFlushAsync(Func<bool> flush)
    {
        // The flush runs on the thread pool. Any exception is caught and returned in the tuple, so
        // the task itself completes normally. A flush that returns false without throwing gives
        // (false, null).
        return Task.Run<(bool Completed, Exception? Error)>(() =>
        {
            try
            {
                return (flush(), null);
            }
            catch (Exception ex)
            {
                return (false, ex);
            }
        });
    }

    internal static void LogFlushResult(string area, string timeoutMessage, (bool Completed, Exception? Error) result)
    {
        if (result.Completed)
            return;
        // An incomplete result is logged with its captured exception. If there is none, it is
        // logged as a TimeoutException built from timeoutMessage, so a flush that returned false
        // is recorded as a timeout.
        ErrorLogService.Write(area, result.Error ?? new TimeoutException(timeoutMessage));
    }

    internal static bool ContainsIgnoreCase(string? value, string needle)
    {
        // A null or whitespace value returns false. For any other value, an empty needle returns
        // true, since every string contains the empty string.
        return !string.IsNullOrWhiteSpace(value) && value.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Buffer and Root are required, so they must be set at creation. Replies and AddedLineIds
    /// start empty.
    /// </summary>
    private sealed class LocalThread
    {
        public required BufferViewModel Buffer { get; init; }
        public required MessageLine Root { get; init; }
        public List<string> Replies { get; } = new();
        public HashSet<Guid> AddedLineIds { get; } = new();
    }

    private sealed class TranscriptRenderCache
    {
        public List<MessageLine> RenderedLines { get; } = new();

        /// <summary>
        /// The document holds a single paragraph, with its margin and the page padding set to zero.
        /// Both properties are get-only, so the pair stays fixed for the cache's lifetime.
        /// </summary>
        public TranscriptRenderCache()
        {
            Paragraph = new Paragraph { Margin = new Thickness(0) };
            Document = new FlowDocument { PagePadding = new Thickness(0) };
            Document.Blocks.Add(Paragraph);
        }

        public FlowDocument Document { get; }
        public Paragraph Paragraph { get; }
    }

    private sealed class MessageScrollState
    {
        public double VerticalOffset { get; set; }
        /// <summary>
        /// Defaults to true for a newly created state.
        /// </summary>
        public bool FollowLive { get; set; } = true;
    }

    /// <summary>
    /// As a record, two instances with the same earliest time and count compare equal.
    /// </summary>
    private sealed record OlderLoggedMessagesAvailability(DateTimeOffset EarliestMessage, int Count);
}
