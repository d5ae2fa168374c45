using System;
using System.IO;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.App.WebCompanion;
using TorreTia.Core;

namespace TorreTia.App.Views;

/// <summary>
/// Main application window.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        StartChannelSortingTimer();

        _peopleSearchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        _peopleSearchDebounceTimer.Tick += (_, _) =>
        {
            // Stopping on the first tick makes the timer one-shot. Each keystroke restarts it, so
            // the filter runs once, 180ms after typing pauses.
            _peopleSearchDebounceTimer.Stop();
            ApplyPeopleFilter();
        };

        _recoveryHeartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _recoveryHeartbeatTimer.Tick += (_, _) => SavePeriodicRecoverySnapshot();
        _awayButtonRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _awayButtonRefreshTimer.Tick += (_, _) =>
        {
            // The button refresh is skipped while minimized, but the away-status check runs on
            // every tick regardless.
            if (WindowState != System.Windows.WindowState.Minimized)
                RefreshAwayButton();
            EnsureStatusProfileAway();
        };
        _userLocalTimeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _userLocalTimeTimer.Tick += (_, _) =>
        {
            if (WindowState != System.Windows.WindowState.Minimized)
                RefreshActiveUserLocalTime();
        };
        _nowPlayingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _nowPlayingTimer.Tick += (_, _) => TaskReliability.Observe(PollAutoNowPlayingAsync(), "Automatic Now Playing timer");
        _statusWidgetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _statusWidgetTimer.Tick += (_, _) =>
        {
            // Tray indicators are refreshed even when the window is hidden. The visible widgets
            // below are skipped while minimized.
            if (_hiddenInTray) RefreshTrayIndicators();
            if (WindowState != System.Windows.WindowState.Minimized)
            {
                TaskReliability.Observe(RefreshStatusWidgetsAsync(forceNowPlaying: false), "Status widget timer");
                RefreshTopUtilityBufferShortcuts();
                RefreshComposerIdentityBadge();
            }
        };
        _scheduledCommandTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _scheduledCommandTimer.Tick += (_, _) => TaskReliability.Observe(RunDueScheduledCommandsAsync(), "Scheduled command timer");

        StartupTimingService.Mark("MainWindow InitializeComponent starting");
        InitializeComponent();
        // Both lookups use "as", so a missing or mistyped resource yields null, and every helper
        // that builds menus then skips setting the style.
        _messageContextMenu = Resources["TextContextMenu"] as ContextMenu;
        _menuItemStyle = Resources["ContextMenuItem"] as Style;
        // Loaded handlers run in subscription order, so ApplySettings runs before the recovery
        // dialogs subscribed further down.
        Loaded += (_, _) => ApplySettings();

        InitializeDesktopChannelActivity();

        Loaded += (_, _) =>
        {
            // ??= stops a repeated Loaded from starting a second companion service. The result may
            // be null, which is why Closed disposes it with ?.
            _webCompanion ??= WebCompanionLoopbackService.TryStart(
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
        };
        Closed += (_, _) =>
        {
            _webCompanion?.Dispose();
            _webCompanion = null;
        };

        IrcSpellingDictionary.Attach(InputBox);

        // Each language option must expose Name and Code properties for display and selection to
        // bind.
        PmTranslationLanguageCombo.ItemsSource = TranslationService.SourceLanguageOptions;
        PmTranslationLanguageCombo.DisplayMemberPath = "Name";
        PmTranslationLanguageCombo.SelectedValuePath = "Code";

        // Restore window size/position/maximised state from last session
        RestoreMainWindowPlacement();

        // Test profiles are real TorreTia instances pointed at a disposable
        // profile root; make that obvious at a glance so nobody confuses their
        // scratch servers/messages for the live ones.
        if (AppProfilePaths.IsTestProfile)
            Title += " — TEST PROFILE";
        StartupTimingService.Mark("MainWindow InitializeComponent finished");
        ContentRendered += (_, _) => StartupTimingService.Mark("MainWindow first content rendered");

        // Render on return to a non-minimized state. This covers tray restore,
        // toolbar restore/maximize and taskbar activation.
        StateChanged += (_, _) =>
        {
            if (_isClosing) return;
            // Only a non-minimized state is recorded. Otherwise minimizing would overwrite whether
            // the window was maximized, and a tray restore would lose it.
            if (WindowState != System.Windows.WindowState.Minimized)
                _trayRestoreMaximized = WindowState == System.Windows.WindowState.Maximized;

            if (WindowState == System.Windows.WindowState.Minimized)
            {
                MinimizeToTrayIfEnabled();
                // While minimized, queued renders, removals and prefix hydration are dropped
                // rather than applied to a hidden transcript. The dirty flag records that the
                // on-screen document is stale, so the restore path rebuilds it in full.
                if (_pendingMessageRenders.Count > 0 || _pendingMessageRemovals.Count > 0 || _pendingPrefixHydrationSnapshot != null)
                {
                    _transcriptDirtyWhileMinimized = true;
                    CancelPendingMessageRenders();
                }
            }
            else
            {
                RestoreTaskbarAfterMinimize();
                RefreshAwayButton();
                RefreshActiveUserLocalTime();
                TaskReliability.Observe(RefreshStatusWidgetsAsync(forceNowPlaying: false), "Status widgets after restore");
                // The rebuild needs an active buffer. With none, the flag stays set, so the next
                // restore that has a buffer still rebuilds.
                if (_transcriptDirtyWhileMinimized && ViewModel.ActiveBuffer != null)
                {
                    _transcriptDirtyWhileMinimized = false;
                    RebuildMessageDocument();
                }
            }
        };

        // Clamped to the same 130–900 range the splitter enforces, so an out-of-range saved width
        // cannot apply.
        _lastNickListWidth = Math.Clamp(AppSettings.Instance.NickListWidth, 130, 900);

        PreviewMouseLeftButtonDown += MainWindow_PreviewMouseLeftButtonDown;

        // Recovery: check for an unclean previous shutdown, write the heartbeat.
        _previousCrashSession = SessionRecoveryService.LoadPreviousCrash();
        // The previous session's crash state is read before BeginSession starts this session's
        // recovery tracking.
        SessionRecoveryService.BeginSession();
        IrcClient.GetGatewayToken = async () =>
        {
            // With no account set up, no gateway token is requested and both values come back
            // null.
            if (!_accountService.IsSetUp)
                return (null, null);
            return await _accountService.GetValidGatewayTokenAsync();
        };
        NotificationCenter.NotifyWorthy += OnNotifyWorthy;
        SmartHighlightService.Instance.Matched += OnSmartHighlightMatched;
        Activated += (_, _) =>
        {
            NotificationCenter.IsMainWindowActive = true;
            // The selected buffer counts as read once the window is activated.
            ViewModel?.ActiveBuffer?.MarkRead();
            TaskReliability.Observe(RefreshStatusWidgetsAsync(forceNowPlaying: false), "main-window activation status refresh");
        };
        Deactivated += (_, _) => NotificationCenter.IsMainWindowActive = false;
        NotificationCenter.ExpandRequested += OnExpandRequested;
        NotificationCenter.ChannelListRequested += OnChannelListRequested;
        NotificationCenter.TitleBarChangeRequested += OnTitleBarChangeRequested;
        NotificationCenter.DccOfferRequested += OnDccOfferRequested;
        NotificationCenter.DccChatOfferRequested += OnDccChatOfferRequested;
        NotificationCenter.ServerCommandRequested += OnServerCommandRequested;
        UserNotesService.Instance.NotesChanged += OnUserNotesChanged;

        StartupTimingService.Mark("MainViewModel construction starting");
        DataContext = new MainViewModel();
        ViewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.ActiveBuffer) or nameof(MainViewModel.IsActiveJoinedChannel) or nameof(MainViewModel.IsShowingAnyInfoPanel))
                RefreshComposerIdentityBadge();
        };
        // Initial badge state, since the handler above only reacts to later property changes.
        RefreshComposerIdentityBadge();
        StartupTimingService.Mark("MainViewModel construction finished");
        ViewModel.NetworkRemoving += OnNetworkRemoving;
        _autoAwayService = new AutoAwayService(ViewModel);
        _pluginManager = new PluginManager(ViewModel);
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;

        // History starts with the initial buffer at index 0, so back/forward have a starting
        // point.
        if (ViewModel.ActiveBuffer is { } initialBuffer)
        {
            _conversationHistory.Add(initialBuffer);
            _conversationHistoryIndex = 0;
        }
        UpdateConversationHistoryButtons();

        // Restore the Notify list now, before the first connect.
        RefreshNotifyWatchView();

        Closing += Window_Closing;
        // Closed has several handlers in this constructor, and each one cleans up its own
        // resource.
        Closed += (_, _) => DisposeTrayIcon();

        Loaded += (_, _) =>
        {
            // Both settings must be on. Starting minimized to the tray has no effect when tray
            // minimizing is off.
            if (AppSettings.Instance.MinimizeToSystemTray && AppSettings.Instance.StartMinimizedToTray)
            {
                // Apply after normal window startup completes so WPF doesn't
                // treat the initial Minimized state as a user minimize event.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () =>
                {
                    // Checked again at idle time, since the window may have started closing or
                    // already gone to the tray after this was queued.
                    if (!_isClosing && !_hiddenInTray)
                    {
                        // Capture the maximized state before forcing Minimized, because the
                        // StateChanged handler skips recording while minimized.
                        _trayRestoreMaximized = WindowState == System.Windows.WindowState.Maximized;
                        WindowState = System.Windows.WindowState.Minimized;
                    }
                });
            }
        };

        StartupTimingService.Mark("theme load starting");
        _themeManager.LoadSaved();
        StartupTimingService.Mark("theme load finished");
        _themeManager.ThemeChanged += _ => UpdateThemeMenuCheckmarks();
        UpdateThemeMenuCheckmarks();

        AppSettings.Instance.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(AppSettings.ShowNickList))
                ApplyNickListVisibility();
            if (args.PropertyName == nameof(AppSettings.InterfaceFontSize))
                ApplyNickListSizingForUiScale();
            if (args.PropertyName == nameof(AppSettings.MessageFontSize))
                ApplyInputSizingForChatScale(); // keeps the composer roughly two typed lines tall as chat text changes

            if (args.PropertyName is nameof(AppSettings.ShowTopUtilityBufferShortcuts) or nameof(AppSettings.TopUtilityBufferScope) or nameof(AppSettings.TopUtilityBufferGrouping) or nameof(AppSettings.MentionsBufferEnabled))
            {
                RefreshTopUtilityBufferShortcuts();
                // An immediate refresh of the left list, so the mirrored entries hide or show
                // without waiting for another change.
                BufferTree?.Items.Refresh(); // immediate, stable hide/show of the left-list mirror
            }

            // Timestamps and nick colours are each baked into a buffer's rendered
            // document, so toggling either needs the transcript rebuilt for every
            // buffer — InvalidateTranscriptRenderCachesAndRebuild handles that for
            // all buffers, not just the one on screen right now.
            if (args.PropertyName == nameof(AppSettings.ShowTimestamps))
                InvalidateTranscriptRenderCachesAndRebuild();

            // Rebuild the cached transcripts immediately when nick display choices change
            // so the transcript shows fresh formatting.
            if (args.PropertyName == nameof(AppSettings.UseNickColors) ||
                (args.PropertyName?.StartsWith("NickColour", StringComparison.Ordinal) ?? false) ||
                args.PropertyName == nameof(AppSettings.NickAwayOverridesRole))
                InvalidateTranscriptRenderCachesAndRebuild();
            // The prefix match catches every NickColour* setting, including NickColourMode.
            if (args.PropertyName is nameof(AppSettings.UseNickColors) or nameof(AppSettings.NickColourMode) or nameof(AppSettings.NickAwayOverridesRole) or nameof(AppSettings.ChannelRegularsAddonEnabled) ||
                (args.PropertyName?.StartsWith("NickColour", StringComparison.Ordinal) ?? false))
                RefreshComposerIdentityBadge();
            if (args.PropertyName == nameof(AppSettings.IrcColorReadability))
                InvalidateTranscriptRenderCachesAndRebuild();

            // Status-widget toggles are saved explicitly here so they don't
            // silently revert on the next load.
            if (args.PropertyName?.StartsWith("StatusWidget", StringComparison.Ordinal) ?? false)
            {
                // A failed save is only logged. The widget refresh below still runs, this time
                // with network probes enabled.
                if (!AppSettings.Instance.TrySave())
                    ErrorLogService.Write("Status widget settings", new IOException("TorreTia could not save the status-widget preference."));
                TaskReliability.Observe(RefreshStatusWidgetsAsync(forceNowPlaying: true), "Status widget refresh");
            }
        };

        // PropertyChanged only reports later changes, so the current font sizes and visibility are
        // applied once here.
        ApplyNickListSizingForUiScale();
        ApplyNickListVisibility();
        ApplyInputSizingForChatScale();
        RefreshTopUtilityBufferShortcuts();

        // Handle clicks on nicks and channel links inside messages, including
        // events the message display has already handled itself.
        MessageDisplay.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(MessageDisplay_PreviewMouseLeftButtonDown), handledEventsToo: true);
        MessageDisplay.AddHandler(UIElement.MouseLeftButtonUpEvent,
            new MouseButtonEventHandler(MessageDisplay_MouseLeftButtonUp), handledEventsToo: true);
        // The AppForeground resource must be a Brush, or this cast throws.
        _inputDefaultForeground = (Brush)Application.Current.Resources["AppForeground"];
        InputBox.Foreground = _inputDefaultForeground;
        // The input box keeps a single paragraph for its whole lifetime.
        InputBox.Document = new System.Windows.Documents.FlowDocument(_inputParagraph);
        ClearInputBox();
        _draftBuffer = ViewModel.ActiveBuffer;

        // Cancel any in-flight background polling on close so a request never outlives the window
        Closed += (_, _) =>
        {
            // Cancel throws ObjectDisposedException if the source was already disposed. That case
            // is ignored so the remaining cleanup in this handler still runs.
            try { _windowLifetimeCts.Cancel(); } catch (ObjectDisposedException) { }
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
        };

        // Anything that doesn't need to be ready before the window is visible
        // waits until after the first paint, so the window appears immediately.
        ContentRendered += (_, _) =>
        {
            // The guard keeps deferred startup work to a single run, however many times
            // ContentRendered fires.
            if (_deferredStartupWorkStarted)
                return;
            _deferredStartupWorkStarted = true;

            // Background priority lets input and rendering go first, so this work starts after the
            // window is responsive.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
                TaskReliability.Observe(RunDeferredStartupAfterFirstPaintAsync(), "Deferred startup work"));
        };

        // These three settings warnings are mutually exclusive, and write protection takes
        // precedence. The user-notes warning below is independent and can appear as well.
        if (AppSettings.SettingsWriteProtectionActive)
        {
            Loaded += (_, _) =>
            {
                string backupLine = AppSettings.SettingsLoadFailedBackupPath is { Length: > 0 } backupPath
                    ? "\n\nThe unreadable live file was preserved here:\n" + backupPath
                    : string.Empty;
                // The && short-circuits, so the defaults are accepted only on Yes. The second box
                // appears only when that accept call returns false.
                if (System.Windows.MessageBox.Show(this,
                        "TorreTia could not safely recover your saved settings.\n\n" +
                        AppSettings.SettingsRecoveryReason + backupLine +
                        "\n\nIMPORTANT: TorreTia has blocked automatic settings saves, so the temporary defaults you see have NOT replaced your remaining recovery data." +
                        "\n\nChoose Yes only if you intentionally want to accept these defaults as your new settings. Choose No to keep the profile protected while you restore a recovery copy.",
                        "Settings Protected From Reset",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes &&
                    !AppSettings.AcceptRecoveryDefaultsAndEnableSaving())
                {
                    System.Windows.MessageBox.Show(this,
                        "TorreTia could not save the accepted defaults. Your profile remains protected; check the error log before changing more settings.",
                        "Settings Save Failed",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
            };
        }
        else if (AppSettings.SettingsRecoveredFromMissingLiveFile &&
                 AppSettings.SettingsRecoverySourcePath is { } missingRecoverySource)
        {
            Loaded += (_, _) => System.Windows.MessageBox.Show(this,
                "TorreTia found that settings.json was missing, but this was not treated as a fresh install. " +
                "Your saved settings were automatically restored from:\n\n" + missingRecoverySource +
                "\n\nA validated recovery copy was used before any normal startup save could run.",
                "Settings Automatically Recovered",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        else if (AppSettings.SettingsLoadFailedBackupPath is { } backupPath)
        {
            Loaded += (_, _) =>
            {
                // Treated as recovered when either the last-good flag is set or a recovery source
                // path is known. With no path, the message names settings.json.lastgood.
                bool recoveredFromLastGood = AppSettings.SettingsRecoveredFromLastGood ||
                                            AppSettings.SettingsRecoverySourcePath is not null;
                System.Windows.MessageBox.Show(this,
                    recoveredFromLastGood
                        ? "Your settings.json couldn't be read on startup, but TorreTia automatically recovered a validated saved copy.\n\n" +
                          "The unreadable file was preserved here:\n" + backupPath +
                          "\n\nRecovery source:\n" + (AppSettings.SettingsRecoverySourcePath ?? "settings.json.lastgood")
                        : "Your settings.json couldn't be read on startup. The unreadable file was preserved here:\n" + backupPath,
                    recoveredFromLastGood ? "Settings Recovered" : "Settings Couldn't Be Loaded",
                    System.Windows.MessageBoxButton.OK,
                    recoveredFromLastGood ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
            };
        }

        if (UserNotesService.Instance.LoadFailedBackupPath is { } notesBackupPath)
        {
            Loaded += (_, _) => System.Windows.MessageBox.Show(this,
                "Your usernotes.json couldn't be read on startup, so TorreTia started with no saved notes.\n\n" +
                "Your real notes weren't deleted. They've been saved here:\n" + notesBackupPath +
                "\n\nIf you'd like to try recovering them, close TorreTia, delete the current usernotes.json, " +
                "rename the backup file above to usernotes.json, and restart.",
                "User Notes Couldn't Be Loaded",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    // A smaller font needs a smaller nick list to avoid wasted space, and a larger
    // font needs a wider one so nick text/badge don't get clipped as they scale up.
    // This is only a floor the list won't go below, never an override of a bigger
    // size the user already dragged to.
    private double RecommendedNickListWidth()
    {
        double interfaceFontSize = Math.Clamp(AppSettings.Instance.InterfaceFontSize, 10, 40);

        // 12pt maps to 190px; each point up or down moves the width by 6.5px,
        // kept within 175–390px.
        return Math.Clamp(190 + (interfaceFontSize - 12) * 6.5, 175, 390);
    }

    // Keeps the nick list's minimum width correct as UI text size changes, without
    // clobbering a size the user deliberately dragged to instead.
    private void ApplyNickListSizingForUiScale()
    {
        double recommended = RecommendedNickListWidth();
        // The minimum is 78% of the recommendation, but never below 130. Example: 12pt gives 190 ×
        // 0.78 = 148.2px, and 40pt gives 372 × 0.78 ≈ 290px.
        NickListColumn.MinWidth = Math.Max(130, recommended * 0.78);
        NickListColumn.MaxWidth = 900;
        // Only track the font-based scaling while the user hasn't deliberately
        // dragged the splitter to a different width (that goes through
        // NickListSplitter_DragCompleted below, which updates this as the new
        // floor) — otherwise a later font-size change would snap it straight
        // back and undo their drag.
        if (_lastNickListWidth < recommended)
            _lastNickListWidth = recommended;
        // This only widens the column, never narrows it. It runs only while the list is shown and
        // laid out: ActualWidth is 0 before the first layout or while collapsed.
        if (AppSettings.Instance.ShowNickList && ViewModel.IsActivePeopleSidebarVisible && NickListColumn.ActualWidth > 0
            && NickListColumn.ActualWidth < recommended)
        {
            NickListColumn.Width = new GridLength(recommended);
        }
    }

    private void ApplyInputSizingForChatScale()
    {
        // Keep the composer roughly two typed lines tall across all chat font sizes.
        double chatFontSize = Math.Clamp(AppSettings.Instance.MessageFontSize, 10, 48);
        // Example: 20pt gives 20 × 1.55 + 18 = 49px. Below about 16.8pt the 44px floor applies,
        // and at 48pt the result is 92.4px, so the 100px cap is never reached.
        InputBox.MinHeight = Math.Clamp((chatFontSize * 1.55) + 18, 44, 100);
    }

    // Save the nick list width after an explicit splitter drag.
    private void NickListSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        if (NickListColumn.ActualWidth > 0)
        {
            // The lower bound is the larger of 130 and the current font-based MinWidth, and the
            // upper bound is 900. This matches the 130–900 clamp applied when the width is loaded
            // at startup.
            _lastNickListWidth = Math.Clamp(NickListColumn.ActualWidth, Math.Max(130, NickListColumn.MinWidth), 900);
            AppSettings.Instance.NickListWidth = _lastNickListWidth;
            // A failed save is only logged. The in-memory width and the setting keep the new value
            // for this session.
            if (!AppSettings.Instance.TrySave())
                ErrorLogService.Write("Nick list width", new IOException("TorreTia could not save the nick-list width."));
        }
    }
}
