/*
 * Boots the WPF application and keeps one running instance per profile with a named mutex. Later
 * launches signal a named auto-reset event and exit; in the first instance a background loop turns
 * each signal into a dispatcher call that brings the main window forward. Startup installs
 * exception handlers and an Exit cleanup chain, then checks beta access while MainWindow is being
 * built. The window is shown only if access is allowed, and a five-minute timer then repeats the
 * check. _appLifetimeCts ties the background work to the process lifetime and is cancelled on
 * Exit.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

using TorreTia.App.Services;
using TorreTia.App.Views;

namespace TorreTia.App;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Both names carry the Local\ prefix, so the single-instance check applies per logon session;
    /// a test profile appends a suffix so it can run beside a normal instance.
    /// </summary>
    const string SingleInstanceMutexName = @"Local\TorreTia.SingleInstance.v1";
    const string SingleInstanceSignalName = @"Local\TorreTia.SingleInstance.Activate.v1";

    /// <summary>
    /// Held for the whole process lifetime and released and disposed only in the Exit handler.
    /// </summary>
    Mutex? _singleInstanceMutex;
    EventWaitHandle? _singleInstanceSignal;
    /// <summary>
    /// The listener thread writes this flag and the UI thread reads it, hence volatile; it records
    /// an activation that arrived before MainWindow existed so that the end of startup can honour
    /// it.
    /// </summary>
    volatile bool _activationRequested;

    /// <summary>
    /// Cancelled on Exit to stop the beta checks and install statistics that were started with its
    /// token.
    /// </summary>
    readonly CancellationTokenSource _appLifetimeCts = new();
    DispatcherTimer? _betaAvailabilityTimer;
    /// <summary>
    /// Guards against overlapping ticks, because an awaited check can still be running when the
    /// next tick fires.
    /// </summary>
    bool _betaAvailabilityCheckInProgress;

    /// <summary>
    /// Show-window command passed to ShowWindow to restore a minimized window.
    /// </summary>
    const int SwRestore = 9;

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// Because this is async void, exceptions from the awaited core are caught here rather than
    /// lost. A failure is logged, shown with the log path if a dialog can appear, and followed by
    /// Shutdown. Configure runs first so that every IsTestProfile check in the core sees the parsed
    /// arguments.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        AppProfilePaths.Configure(e.Args);
        StartupTimingService.Begin();
        try
        {
            await OnStartupCoreAsync(e);
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Application startup", ex);
            // Catches everything so that a MessageBox failure cannot skip the Shutdown call.
            try
            {
                MessageBox.Show(
                    "TorreTia could not finish starting.\n\n" +
                    ex.GetBaseException().Message +
                    "\n\nDetails were saved to:\n" +
                    ErrorLogService.LogPath,
                    "TorreTia - Startup Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch { }
            Shutdown();
        }
    }

    async Task OnStartupCoreAsync(StartupEventArgs e)
    {
        var appMutexName = AppProfilePaths.IsTestProfile
            ? SingleInstanceMutexName + ".TestProfile"
            : SingleInstanceMutexName;
        var activationSignalName = AppProfilePaths.IsTestProfile
            ? SingleInstanceSignalName + ".TestProfile"
            : SingleInstanceSignalName;

        // initiallyOwned makes the first process the owner; createdNew comes back false when
        // another instance already holds the name.
        _singleInstanceMutex = new Mutex(
            initiallyOwned: true,
            name: appMutexName,
            createdNew: out var createdNew);

        if (!createdNew)
        {
            try
            {
                // Setting the first instance's event wakes its listener loop, which raises its
                // window; this process then exits without building any UI.
                using var existingActivationSignal = EventWaitHandle.OpenExisting(activationSignalName);
                existingActivationSignal.Set();
            }
            catch
            {
                // If the activation signal doesn't exist, keep the legacy no-focus behavior.
            }

            Shutdown();
            return;
        }

        // AutoReset clears the event after each wake, so each later launch produces exactly one
        // activation.
        _singleInstanceSignal = new EventWaitHandle(
            initialState: false,
            mode: EventResetMode.AutoReset,
            name: activationSignalName);
        // The listener blocks on WaitOne, so it runs as a thread-pool task instead of on the UI
        // thread.
        TaskReliability.Observe(Task.Run(ListenForActivationRequests), "single-instance activation listener");

        base.OnStartup(e);
        ButtonPressFeedback.Install();

        if (!AppProfilePaths.IsTestProfile)
            BrowserMediaBridge.Start();

        // Single, centralised handler for exceptions thrown on the UI thread,
        // so the IRC session survives an interface glitch.
        string? lastUiErrorSignature = null;
        var lastUiErrorShownUtc = DateTime.MinValue;
        bool showingUiError = false;

        // Every UI-thread exception is marked handled so the app keeps running. No dialog or log
        // entry is made while a dialog is already open, or when the same type and message were
        // reported less than 15 seconds ago; for example, an error repeating every frame yields
        // one dialog and one log entry per 15 seconds.
        DispatcherUnhandledException += (_, args) =>
        {
            args.Handled = true;

            Exception ex = args.Exception.GetBaseException();
            string signature = ex.GetType().FullName + "|" + ex.Message;
            var now = DateTime.UtcNow;

            bool duplicate =
                string.Equals(signature, lastUiErrorSignature, StringComparison.Ordinal) &&
                now - lastUiErrorShownUtc < TimeSpan.FromSeconds(15);

            if (showingUiError || duplicate)
                return;

            lastUiErrorSignature = signature;
            lastUiErrorShownUtc = now;

            ErrorLogService.Write("WPF dispatcher", args.Exception);
            // Set before the modal dialog, which keeps dispatching messages; an error raised
            // meanwhile would otherwise stack a second dialog.
            showingUiError = true;

            try
            {
                MessageBox.Show(
                    "TorreTia hit an unexpected interface error, but the IRC session has been kept running.\n\n" +
                    ex.Message +
                    "\n\nFull details were saved to:\n" +
                    ErrorLogService.LogPath,
                    "TorreTia - Interface Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                showingUiError = false;
            }
        };

        // A faulted task with no awaiter is otherwise swallowed until the object
        // is finalised, possibly much later and on another thread entirely.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            ErrorLogService.Write("Unobserved task", args.Exception);
            args.SetObserved();
        };

        // Last resort for anything that escaped every other handler.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
            {
                ErrorLogService.Write(args.IsTerminating ? "AppDomain fatal error" : "AppDomain unhandled error", ex);
            }
        };

        // The timer is stopped and the token cancelled first so background checks end. Pending
        // writes are then flushed with bounded waits, the media bridge and Tor are stopped, and
        // the single-instance handles are released last.
        Exit += (_, _) =>
        {
            _betaAvailabilityTimer?.Stop();
            try { _appLifetimeCts.Cancel(); } catch { }
            ActivityHistoryService.FlushPendingWrites(TimeSpan.FromMilliseconds(500));
            LoggingService.FlushPendingWrites(TimeSpan.FromMilliseconds(500));
            LinkLibraryService.FlushPendingRecords(TimeSpan.FromMilliseconds(400));
            UiResponsivenessMonitor.FlushPendingWrites(TimeSpan.FromMilliseconds(250));
            BrowserMediaBridge.Stop();
            TorManager.Shutdown();

            try { _singleInstanceSignal?.Dispose(); } catch { }
            // ReleaseMutex throws when the calling thread does not own the mutex; the catch
            // absorbs that.
            try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
            try { _singleInstanceMutex?.Dispose(); } catch { }
            try { _appLifetimeCts.Dispose(); } catch { }
        };

        // Keep the process alive until the main window is explicitly shown.
        // In WPF that means ShutdownMode must remain OnExplicitShutdown until
        // MainWindow.Show() succeeds, otherwise an early failure could terminate
        // the process before any user-visible error dialogue could appear.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        StartupTimingService.Mark("beta availability request started");
        // Started without awaiting so the network check overlaps the settings work, the splash and
        // MainWindow construction; it is awaited only after the window is built.
        var betaAvailabilityValidation = BetaAccessService.ValidateAsync(_appLifetimeCts.Token);

        // Every launch resets the status profile to Available; a failed save is only logged, and
        // the session still starts as Available.
        if (!string.Equals(AppSettings.Instance.CurrentStatusProfile, "Available", StringComparison.OrdinalIgnoreCase))
        {
            AppSettings.Instance.CurrentStatusProfile = "Available";
            if (!AppSettings.Instance.TrySave())
                ErrorLogService.WriteMessage(
                    "Startup status profile",
                    "Could not save the reset to Available; the current session will still start as Available.");
        }

        Core.IrcClient.GetDisplayTimeZone = () => AppSettings.Instance.EffectiveTimeZone;

        if (AppSettings.Instance.MediaPreviewProxyMode == "BuiltInTor")
        {
            // Tor startup status text is discarded here; the task is observed only for faults.
            Action<string> setStatus = _ => { };
            TaskReliability.Observe(TorManager.EnsureRunningAsync(
                    setStatus,
                    CancellationToken.None),
                "built-in Tor startup");
        }

        StartupTimingService.Mark("core startup settings ready");

        // The splash is modal and blocks until it is closed; it appears for unregistered installs
        // or when the setting requests it.
        if (!AppSettings.Instance.IsRegistered || AppSettings.Instance.ShowSplashScreen)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            new SplashWindow().ShowDialog();
        }

        // Constructing MainWindow initialises the entire UI. Ensure that any
        // constructor fault is reported before WPF has a chance to terminate
        // the process through its final-window shutdown path.
        StartupTimingService.Mark("MainWindow construction starting");
        var mainWindow = new MainWindow();
        StartupTimingService.Mark("MainWindow construction finished");

        // When access is denied, the constructed window is never shown and the app shuts down.
        var betaAvailability = await betaAvailabilityValidation;
        StartupTimingService.Mark("beta availability response received");
        if (!betaAvailability.Allowed)
        {
            MessageBox.Show(
                betaAvailability.Message,
                "TorreTia 0.9 Beta RC1c",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Shutdown();
            return;
        }
        StartBetaAvailabilityMonitor();

        // OnMainWindowClose is enabled only after MainWindow is assigned, just before Show, so
        // closing the splash or an earlier dialog cannot end the process.
        MainWindow = mainWindow;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        mainWindow.Show();
        StartupTimingService.Mark("MainWindow Show returned");
        TaskReliability.Observe(
            InstallStatisticsService.RunAsync(_appLifetimeCts.Token),
            "anonymous install statistics");

        // Covers a second launch whose signal arrived during startup, when the dispatched call
        // found no MainWindow yet.
        if (_activationRequested)
            BringMainWindowToFront();
    }

    /// <summary>
    /// Runs until the event is disposed, at which point WaitOne throws ObjectDisposedException; any
    /// other exception also ends the loop. The flag is set before dispatching, so a request is
    /// still remembered when the dispatcher is shutting down.
    /// </summary>
    void ListenForActivationRequests()
    {
        while (true)
        {
            try
            {
                _singleInstanceSignal?.WaitOne();

                if (_singleInstanceSignal == null)
                    break;

                _activationRequested = true;

                // During shutdown the request is not dispatched, but the loop keeps waiting.
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                    continue;

                _ = Dispatcher.BeginInvoke(new Action(BringMainWindowToFront));
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch
            {
                break;
            }
        }
    }

    /// <summary>
    /// Clears the pending-activation flag first. It then restores through MainWindow's own method
    /// when the window is that type, and otherwise only shows it if hidden.
    /// </summary>
    void BringMainWindowToFront()
    {
        _activationRequested = false;

        var window = MainWindow;
        if (window == null)
            return;

        if (window is MainWindow mainWindow)
        {
            mainWindow.RestoreFromExternalActivation();
        }
        else if (!window.IsVisible)
        {
            window.Show();
        }

        // Read after the restore step, so it reflects only what still needs un-minimizing.
        bool wasMinimized = window.WindowState == WindowState.Minimized;
        IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;

        if (hwnd != IntPtr.Zero)
        {
            // With a native handle the window is restored through Win32; without one the code
            // falls back to the WPF WindowState.
            if (wasMinimized)
                ShowWindow(hwnd, SwRestore);

            SetForegroundWindow(hwnd);
        }
        else if (wasMinimized)
        {
            window.WindowState = WindowState.Normal;
        }

        // SetForegroundWindow may be refused when this process was not granted
        // the foreground-switch rights, so also activate the window and briefly
        // raise it above other windows.
        window.Activate();

        // Turning Topmost on and then off lifts the window above others without leaving it always
        // on top.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    /// <summary>
    /// The ??= and the -=/+= pair let repeated calls reuse one timer with a single handler
    /// attached.
    /// </summary>
    void StartBetaAvailabilityMonitor()
    {
        _betaAvailabilityTimer ??= new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMinutes(5)
        };

        _betaAvailabilityTimer.Tick -= BetaAvailabilityTimer_Tick;
        _betaAvailabilityTimer.Tick += BetaAvailabilityTimer_Tick;
        _betaAvailabilityTimer.Start();
    }

    /// <summary>
    /// Runs every five minutes on the dispatcher. Only a result that is both not allowed and
    /// EnforcedStop shuts the app down, so a soft denial or a failed check leaves the session
    /// running. Cancellation during Exit is ignored, and other errors are only logged.
    /// </summary>
    async void BetaAvailabilityTimer_Tick(object? sender, EventArgs e)
    {
        if (_betaAvailabilityCheckInProgress || _appLifetimeCts.IsCancellationRequested)
            return;

        _betaAvailabilityCheckInProgress = true;
        try
        {
            var result = await BetaAccessService.ValidateAsync(_appLifetimeCts.Token);
            if (!result.Allowed && result.EnforcedStop && !_appLifetimeCts.IsCancellationRequested)
            {
                _betaAvailabilityTimer?.Stop();
                MessageBox.Show(
                    result.Message,
                    "TorreTia 0.9 Beta RC1c",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                Shutdown();
            }
        }
        catch (OperationCanceledException) when (_appLifetimeCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Background beta availability check", ex);
        }
        finally
        {
            _betaAvailabilityCheckInProgress = false;
        }
    }
}
