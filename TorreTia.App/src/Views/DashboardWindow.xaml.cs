/*
 * Code-behind for the Dashboard window, which has four areas: AI summaries of recent chat through
 * a local Ollama server, a Link Library that can be browsed, filtered and edited, a live Network
 * Health table, and statistics on Channel Protection activity. Each async operation takes a token
 * source linked to the window's lifetime source through BeginLifetimeOperation and gives it back
 * through EndLifetimeOperation. The lifetime source is disposed only once the window has closed
 * and no operation is still running. Link and protection refreshes each keep a generation counter
 * and a per-kind token source, so only the newest refresh updates the controls. Saved UI state is
 * restored in the constructor and written back when the window closes.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using TorreTia.Core;
using System.Windows.Input;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

public partial class DashboardWindow : Window
{
    /// <summary>
    /// Width of the longest bar in the protection charts. BuildBarRows scales every other bar in
    /// proportion to it.
    /// </summary>
    const double MaxBarWidth = 300;

    private readonly MainViewModel _mainViewModel;
    /// <summary>
    /// Bound to AwaySourcesList. RefreshSummaryActivity clears and refills it, and the person list
    /// and the AI summaries read from it.
    /// </summary>
    private readonly ObservableCollection<AwaySourceRow> _awaySources = new();
    /// <summary>
    /// Gates LinkFilter_Changed. RefreshLinkLibraryAsync lowers it while PopulateLinkFilter
    /// rebuilds the combos, so that each Items.Clear and each reselection does not run the filter
    /// again.
    /// </summary>
    private bool _linkLibraryReady;
    /// <summary>
    /// Gates the selection handlers for the summary range and the protection filters. It stays
    /// false during construction, and RefreshProtectionAsync lowers it while it rebuilds the
    /// network combo, so those selection changes do not start another refresh.
    /// </summary>
    private bool _dashboardLoaded;
    private readonly DispatcherTimer _healthTimer;
    /// <summary>
    /// Number of operations between BeginLifetimeOperation and EndLifetimeOperation. The lifetime
    /// token source must not be disposed while this is above zero, because linked sources are still
    /// registered on its token.
    /// </summary>
    private int _activeLifetimeOperations;
    private bool _windowLifetimeDisposed;
    /// <summary>
    /// Set first in the Closed handler. Every continuation after an await checks it before touching
    /// any control.
    /// </summary>
    private bool _isClosed;
    /// <summary>
    /// Parent of every operation's linked token source. Cancelling it on close cancels every
    /// running read, AI call and mutation together.
    /// </summary>
    private readonly CancellationTokenSource _windowLifetimeCts = new();
    /// <summary>
    /// Each field below holds the token source of the newest operation of its kind. A new operation
    /// swaps itself in and cancels the one it replaced, and its finally clears the field only if
    /// the field still holds its own source.
    /// </summary>
    private CancellationTokenSource? _linkRefreshCts;
    private CancellationTokenSource? _protectionRefreshCts;
    private CancellationTokenSource? _protectionDetailsCts;
    /// <summary>
    /// Incremented when a refresh starts. A result is applied only if the counter has not moved
    /// since, which also covers an older refresh that finishes without seeing its cancellation.
    /// </summary>
    private long _linkRefreshGeneration;
    private long _protectionRefreshGeneration;
    /// <summary>
    /// A 0/1 flag set with CompareExchange, so at most one bookmark, remove, ignore or clear runs
    /// at a time. A second request only gets a status message.
    /// </summary>
    private int _linkMutationInProgress;
    /// <summary>
    /// Static, so it is shared by every DashboardWindow in the process. The history pruning started
    /// from Loaded runs at most once per process, however many Dashboards are opened.
    /// </summary>
    private static int _protectionMaintenanceStarted;
    /// <summary>
    /// The last full Link Library read. ApplyLinkFilters filters this list in memory without
    /// reading the store again.
    /// </summary>
    private List<LinkLibraryEntry> _linkEntries = [];

    public DashboardWindow(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
        InitializeComponent();
        WindowPlacementService.Attach(this, "Dashboard");

        // Network Health is status data, not chat activity.  Refresh it every
        // second while this window is active, every five seconds while it is
        // in the background, and not at all while it is minimized.
        _healthTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        // Returning to the foreground resets the one-second interval. The timer is restarted only
        // if the window is loaded and not minimized.
        Activated += (_, _) =>
        {
            if (_isClosed) return;
            _healthTimer.Interval = TimeSpan.FromSeconds(1);
            if (IsLoaded && WindowState != WindowState.Minimized) _healthTimer.Start();
        };
        // In the background the timer keeps running at five seconds. Only minimizing stops it.
        Deactivated += (_, _) =>
        {
            if (_isClosed) return;
            _healthTimer.Interval = TimeSpan.FromSeconds(5);
        };
        // Index 2 is the Network Health tab. Ticks while any other tab is shown do nothing.
        _healthTimer.Tick += (_, _) =>
        {
            if (_isClosed || WindowState == WindowState.Minimized || DashboardTabs.SelectedIndex != 2) return;
            RefreshNetworkHealth();
        };
        // Minimizing stops the timer. Restoring the window restarts it and refreshes at once if
        // the health tab is showing, instead of waiting up to a full interval.
        StateChanged += (_, _) =>
        {
            if (_isClosed)
            {
                return;
            }
            if (WindowState == WindowState.Minimized)
            {
                _healthTimer.Stop();
            }
            else
            {
                _healthTimer.Start();
                if (DashboardTabs.SelectedIndex == 2)
                {
                    RefreshNetworkHealth();
                }
            }
        };
        // Interlocked.Exchange returns the old value, so only the first Dashboard to load in the
        // process starts the pruning. The pruning runs on the thread pool so the file work stays
        // off the UI thread, and the task is handed to TaskReliability.Observe with a label.
        Loaded += (_, _) =>
        {
            if (DashboardTabs.SelectedIndex == 2) RefreshNetworkHealth();
            _healthTimer.Start();
            if (Interlocked.Exchange(ref _protectionMaintenanceStarted, 1) == 0)
                TaskReliability.Observe(Task.Run(() =>
                {
                    ProtectionEventLog.PruneNow();
                    ProtectionEvidenceService.PruneNow();
                }), "Dashboard protection history maintenance");
        };
        // The order matters. _isClosed is set first so pending continuations stop touching
        // controls, then every operation kind is cancelled. ObjectDisposedException is caught
        // because EndLifetimeOperation may already have disposed a source that was read from a
        // field. TryDisposeWindowLifetime releases the parent only if nothing is still running;
        // otherwise the last EndLifetimeOperation does it.
        Closed += (_, _) =>
        {
            _isClosed = true;
            _healthTimer.Stop();
            try { _linkRefreshCts?.Cancel(); } catch (ObjectDisposedException) { }
            try { _protectionRefreshCts?.Cancel(); } catch (ObjectDisposedException) { }
            try { _protectionDetailsCts?.Cancel(); } catch (ObjectDisposedException) { }
            try { _windowLifetimeCts.Cancel(); } catch (ObjectDisposedException) { }
            TryDisposeWindowLifetime();
            SaveUiState();
        };

        // The AI boxes show the stored settings. SaveAiSettings_Click writes them back before each
        // AI action.
        var settings = AppSettings.Instance;
        OllamaUrlBox.Text = settings.OllamaBaseUrl;
        OllamaModelBox.Text = settings.OllamaSummaryModel;
        AwaySourcesList.ItemsSource = _awaySources;
        // These selections raise SelectionChanged, but _dashboardLoaded is still false, so neither
        // the summary handler nor the protection handler starts a refresh yet.
        SummaryRangeCombo.SelectedIndex = 1; // Last hour
        TimeRangeCombo.SelectedIndex = 0;
        // Placeholder entry. RefreshProtectionAsync replaces the combo's items with the networks
        // found in the data.
        ProtectionNetworkCombo.Items.Add("All");
        ProtectionNetworkCombo.SelectedIndex = 0;
        LinkDateCombo.SelectedIndex = 0; // All time

        // Keep the filter controls quiet until every control and event handler
        // in this new window has been created.
        _linkLibraryReady = true;

        // Restoring selects the saved tab while IsLoaded is still false, so
        // DashboardTabs_SelectionChanged skips the health refresh and the Loaded handler does it
        // instead.
        RestoreUiState();
        // Raised only after the restore, so restored selections cannot trigger refreshes on their
        // own; the initial refreshes are started explicitly below.
        _dashboardLoaded = true;
        RefreshSummaryActivity();
        // The constructor cannot await, so the first link and protection reads are started and
        // handed to TaskReliability.Observe.
        TaskReliability.Observe(RefreshLinkLibraryAsync(), "Dashboard initial Link Library refresh");
        TaskReliability.Observe(RefreshProtectionAsync(), "Dashboard initial protection refresh");
        // The local AI check is deferred to Loaded, so it starts once the window has loaded rather
        // than from the constructor.
        Loaded += (_, _) => TaskReliability.Observe(CheckLocalAiAsync(), "Dashboard initial local AI check");
    }

    /// <summary>
    /// The count is raised before the linked source is created, so a close happening at the same
    /// moment cannot dispose the parent between the two steps. If creation throws, for example
    /// because the parent is already disposed, the count is lowered again and the exception
    /// rethrown. Callers must pair each call with EndLifetimeOperation in a finally.
    /// </summary>
    private CancellationTokenSource BeginLifetimeOperation()
    {
        Interlocked.Increment(ref _activeLifetimeOperations);
        try
        {
            return CancellationTokenSource.CreateLinkedTokenSource(_windowLifetimeCts.Token);
        }
        catch
        {
            if (Interlocked.Decrement(ref _activeLifetimeOperations) == 0)
            {
                TryDisposeWindowLifetime();
            }

            throw;
        }
    }

    /// <summary>
    /// Disposing the operation's source first removes its registration from the parent token. Only
    /// then may the last operation after close dispose the parent.
    /// </summary>
    private void EndLifetimeOperation(CancellationTokenSource operationCts)
    {
        operationCts.Dispose();
        if (Interlocked.Decrement(ref _activeLifetimeOperations) == 0)
        {
            TryDisposeWindowLifetime();
        }
    }

    /// <summary>
    /// Disposes the parent only when the window is closed, no operation is running, and it has not
    /// been disposed yet. The last condition matters because both the Closed handler and the last
    /// EndLifetimeOperation can reach this method.
    /// </summary>
    private void TryDisposeWindowLifetime()
    {
        if (!_isClosed || Volatile.Read(ref _activeLifetimeOperations) != 0 || _windowLifetimeDisposed)
        {
            return;
        }

        _windowLifetimeDisposed = true;
        _windowLifetimeCts.Dispose();
    }

    private void DashboardTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Network Health is only refreshed while its tab is visible.  Populate
        // it the moment the user opens the tab, without waiting for the next
        // timer tick.
        if (IsLoaded && DashboardTabs.SelectedIndex == 2)
        {
            // IsLoaded is false while the constructor selects a restored tab; the Loaded handler
            // covers that first refresh.
            RefreshNetworkHealth();
        }
    }

    private void RestoreUiState()
    {
        // The saved tab index is used only if it falls within the current tab count, so an
        // out-of-range value keeps the default tab.
        if (UiStateService.GetInt("Dashboard.SelectedTab") is { } tab &&
            tab >= 0 &&
            tab < DashboardTabs.Items.Count)
        {
            DashboardTabs.SelectedIndex = tab;
        }

        // The combos hold no link data yet, so RestoreLinkFilter adds each saved value as a
        // temporary item.
        RestoreLinkFilter(LinkNetworkCombo, "Dashboard.LinkNetwork");
        RestoreLinkFilter(LinkChannelCombo, "Dashboard.LinkChannel");
        RestoreLinkFilter(LinkNickCombo, "Dashboard.LinkNick");
        RestoreLinkFilter(LinkTypeCombo, "Dashboard.LinkType");

        // The date filter is stored by Tag, not by its displayed text, and matched
        // case-insensitively. An unknown tag leaves the default "All time" selected.
        var dateTag = UiStateService.GetString("Dashboard.LinkDate");
        if (!string.IsNullOrWhiteSpace(dateTag))
        {
            var item = LinkDateCombo.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(
                    i.Tag?.ToString(),
                    dateTag,
                    StringComparison.OrdinalIgnoreCase));
            if (item is not null)
            {
                LinkDateCombo.SelectedItem = item;
            }
        }

        // Each width is accepted only within its bounds. For the Time column a saved 500 falls
        // outside 70–320, so the XAML width is kept.
        RestoreColumnWidth(LinkBookmarkColumn, "Dashboard.LinkCol.Bookmark", 24, 100);
        RestoreColumnWidth(LinkTimeColumn, "Dashboard.LinkCol.Time", 70, 320);
        RestoreColumnWidth(LinkNetworkColumn, "Dashboard.LinkCol.Network", 70, 420);
        RestoreColumnWidth(LinkChannelColumn, "Dashboard.LinkCol.Channel", 70, 420);
        RestoreColumnWidth(LinkNickColumn, "Dashboard.LinkCol.Nick", 70, 420);
        RestoreColumnWidth(LinkTypeColumn, "Dashboard.LinkCol.Type", 55, 300);
        RestoreColumnWidth(LinkUrlColumn, "Dashboard.LinkCol.Url", 140, 1600);

        // _linkEntries is still empty here, so the list shows no rows until the first
        // RefreshLinkLibraryAsync completes.
        ApplyLinkFilters();
    }

    /// <summary>
    /// Filter combos are saved by their displayed strings, which RestoreLinkFilter matches back
    /// case-insensitively. Column widths are saved as ActualWidth, the rendered width; a value
    /// outside the restore bounds is simply ignored on the next open.
    /// </summary>
    private void SaveUiState()
    {
        UiStateService.SetInt("Dashboard.SelectedTab", DashboardTabs.SelectedIndex);
        UiStateService.SetString("Dashboard.LinkNetwork", LinkNetworkCombo.SelectedItem?.ToString());
        UiStateService.SetString("Dashboard.LinkChannel", LinkChannelCombo.SelectedItem?.ToString());
        UiStateService.SetString("Dashboard.LinkNick", LinkNickCombo.SelectedItem?.ToString());
        UiStateService.SetString("Dashboard.LinkType", LinkTypeCombo.SelectedItem?.ToString());
        UiStateService.SetString("Dashboard.LinkDate", (LinkDateCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString());
        UiStateService.SetDouble("Dashboard.LinkCol.Bookmark", LinkBookmarkColumn.ActualWidth);
        UiStateService.SetDouble("Dashboard.LinkCol.Time", LinkTimeColumn.ActualWidth);
        UiStateService.SetDouble("Dashboard.LinkCol.Network", LinkNetworkColumn.ActualWidth);
        UiStateService.SetDouble("Dashboard.LinkCol.Channel", LinkChannelColumn.ActualWidth);
        UiStateService.SetDouble("Dashboard.LinkCol.Nick", LinkNickColumn.ActualWidth);
        UiStateService.SetDouble("Dashboard.LinkCol.Type", LinkTypeColumn.ActualWidth);
        UiStateService.SetDouble("Dashboard.LinkCol.Url", LinkUrlColumn.ActualWidth);
    }

    /// <summary>
    /// A blank saved value leaves the combo as it is. Otherwise the saved value is matched
    /// case-insensitively against the combo's current items.
    /// </summary>
    private static void RestoreLinkFilter(ComboBox combo, string key)
    {
        var saved = UiStateService.GetString(key);
        if (string.IsNullOrWhiteSpace(saved))
        {
            return;
        }

        var item = combo.Items.Cast<object>().FirstOrDefault(i =>
            string.Equals(i?.ToString(), saved, StringComparison.OrdinalIgnoreCase));
        if (item is not null)
        {
            combo.SelectedItem = item;
        }
        else
        {
            // The combo is filled later by PopulateLinkFilter, which keeps this choice if it still exists.
            combo.Items.Add(saved);
            combo.SelectedItem = saved;
        }
    }

    /// <summary>
    /// A missing key returns null and fails the pattern match, so the column keeps its XAML width.
    /// </summary>
    private static void RestoreColumnWidth(
        GridViewColumn column,
        string key,
        double min,
        double max)
    {
        if (UiStateService.GetDouble(key) is { } width && width >= min && width <= max)
        {
            column.Width = width;
        }
    }

    /// <summary>
    /// Builds a fresh row list from every network in every group on each call and replaces
    /// ItemsSource. The timer, the tab handler, the StateChanged handler and the Refresh button all
    /// come here. The null checks cover calls made before the named controls exist.
    /// </summary>
    private void RefreshNetworkHealth()
    {
        if (NetworkHealthList == null || NetworkHealthSummaryText == null) return;
        var rows = _mainViewModel.NetworkGroups.SelectMany(g => g.Networks).Select(net =>
        {
            // Prefers the server name the client reports, then the configured host, then "-".
            var server = string.IsNullOrWhiteSpace(net.Client.CurrentServerName)
                ? (string.IsNullOrWhiteSpace(net.Profile.Host) ? "-" : net.Profile.Host)
                : net.Client.CurrentServerName;
            // The "0" format rounds to whole milliseconds, so 42.6 ms shows as "43 ms". A network
            // with no lag sample shows "-".
            var lag = net.LastLag is { } l ? $"{l.TotalMilliseconds:0} ms" : "-";
            // Four cases. TLS is off in the profile and nothing was negotiated: "Off". No
            // negotiated protocol: "TLS (details unavailable)" while connected, otherwise "-". A
            // protocol with no cipher suite: the protocol alone. Both known: "protocol / cipher".
            // A negotiated protocol is shown even when the profile has TLS off.
            var tls = !net.Profile.UseTls && string.IsNullOrWhiteSpace(net.Client.TlsProtocol)
                ? "Off"
                : string.IsNullOrWhiteSpace(net.Client.TlsProtocol)
                    ? net.State == ConnectionState.Connected ? "TLS (details unavailable)" : "-"
                    : string.IsNullOrWhiteSpace(net.Client.TlsCipherSuite)
                        ? net.Client.TlsProtocol!
                        : $"{net.Client.TlsProtocol} / {net.Client.TlsCipherSuite}";
            // Capabilities are sorted case-insensitively so the column text does not reorder
            // between refreshes.
            var capabilities = net.Client.EnabledCapabilities.Count == 0
                ? "-"
                : string.Join(", ", net.Client.EnabledCapabilities.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
            // Oper status only means something on a live connection, so disconnected networks show
            // "-".
            var oper = net.State == ConnectionState.Connected
                ? (net.Client.IsOper ? "Yes" : "No")
                : "-";
            return new NetworkHealthRow(
                net.Profile.Name,
                net.State.ToString(),
                server,
                net.Client.CurrentNick,
                net.UptimeDisplay,
                lag,
                tls,
                net.SaslHealthDisplay,
                oper,
                capabilities,
                net.ReconnectCount.ToString(),
                net.LastDisconnectReason);
        }).ToList();
        NetworkHealthList.ItemsSource = rows;
        // Compares with the text of ConnectionState.Connected, because rows store the state as a
        // string.
        var connected = rows.Count(r => string.Equals(r.State, "Connected", StringComparison.OrdinalIgnoreCase));
        // With 3 networks of which 2 are connected this reads "2 of 3 networks connected."; with
        // one network the "s" is dropped.
        NetworkHealthSummaryText.Text = rows.Count == 0
            ? "No IRC networks are configured."
            : $"{connected} of {rows.Count} network{(rows.Count == 1 ? "" : "s")} connected. Health information is local and refreshes once per second while this Dashboard is open.";
    }

    private void RefreshNetworkHealth_Click(object sender, RoutedEventArgs e) => RefreshNetworkHealth();

    /// <summary>
    /// Blank boxes fall back to the local Ollama endpoint and the named default model, and other
    /// text is trimmed. The in-memory settings change even when TrySave fails, which is why the
    /// failure message says they still apply for this session. Other methods call this handler
    /// directly so that every AI action uses the text currently in the boxes.
    /// </summary>
    private void SaveAiSettings_Click(object sender, RoutedEventArgs e)
    {
        var settings = AppSettings.Instance;
        settings.OllamaBaseUrl = string.IsNullOrWhiteSpace(OllamaUrlBox.Text) ? "http://127.0.0.1:11434" : OllamaUrlBox.Text.Trim();
        settings.OllamaSummaryModel = string.IsNullOrWhiteSpace(OllamaModelBox.Text) ? "llama3.2" : OllamaModelBox.Text.Trim();
        AiStatusText.Text = settings.TrySave()
            ? "Local AI settings saved."
            : "Local AI settings are active for this session, but TorreTia could not save them to disk.";
    }

    private async void CheckAi_Click(object sender, RoutedEventArgs e) => await CheckLocalAiAsync();

    /// <summary>
    /// Disables Check and Download, asks AwaySummaryService about the server and model, then sets
    /// each button's visibility and enabled state from Reachable and ModelInstalled. Both summary
    /// buttons need both flags. A cancellation caused by closing the window is swallowed. Any other
    /// error is logged and shown as the status text, and all summary actions are disabled.
    /// </summary>
    private async Task CheckLocalAiAsync()
    {
        // Can be reached from Loaded, from a button, or after a download or a failed summary, so
        // it checks for closure and for the status control first.
        if (_isClosed || AiSetupStatusText is null)
        {
            return;
        }
        SaveAiSettings_Click(this, new RoutedEventArgs());
        CheckAiButton.IsEnabled = false;
        DownloadModelButton.IsEnabled = false;
        AiSetupStatusText.Text = "Checking local Ollama...";
        var operationCts = BeginLifetimeOperation();
        try
        {
            var status = await AwaySummaryService.CheckStatusAsync(
                AppSettings.Instance.OllamaBaseUrl,
                AppSettings.Instance.OllamaSummaryModel,
                operationCts.Token);
            // The window may have closed during the await; in that case no control is touched.
            if (_isClosed || _windowLifetimeCts.IsCancellationRequested)
            {
                return;
            }
            AiSetupStatusText.Text = status.Message;
            // The install link is shown only when the server cannot be reached. The download
            // button is shown and enabled only when the server answers but the model is missing.
            InstallOllamaButton.Visibility = status.Reachable ? Visibility.Collapsed : Visibility.Visible;
            DownloadModelButton.Visibility = status.Reachable && !status.ModelInstalled ? Visibility.Visible : Visibility.Collapsed;
            DownloadModelButton.IsEnabled = status.Reachable && !status.ModelInstalled;
            SummarizeSelectedButton.IsEnabled = status.Reachable && status.ModelInstalled;
            SummarizeAllButton.IsEnabled = status.Reachable && status.ModelInstalled;
            // Person catch-up also needs a person chosen in PersonCombo.
            PersonCatchupButton.IsEnabled = status.Reachable && status.ModelInstalled && PersonCombo.SelectedItem is PersonChoiceRow;
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // DownloadModelButton is left disabled from the start of the method; only a later
            // successful check can enable it.
            ErrorLogService.Write("Dashboard AI check", ex);
            if (_isClosed)
            {
                return;
            }
            AiSetupStatusText.Text = ex.Message;
            InstallOllamaButton.Visibility = Visibility.Visible;
            SummarizeSelectedButton.IsEnabled = false;
            SummarizeAllButton.IsEnabled = false;
            PersonCatchupButton.IsEnabled = false;
        }
        finally
        {
            // Check is re-enabled after success, failure or cancellation, unless the window has
            // closed. EndLifetimeOperation comes last, after every control update.
            if (!_isClosed)
            {
                CheckAiButton.IsEnabled = true;
            }
            EndLifetimeOperation(operationCts);
        }
    }

    private void InstallOllama_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the download page to the default browser. A failure is logged
            // and reported in a message box, and the status text is not changed.
            Process.Start(new ProcessStartInfo("https://ollama.com/download/windows") { UseShellExecute = true });
            AiSetupStatusText.Text = "Install Ollama from the official page, start it, then click Check.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Dashboard open Ollama page", ex);
            MessageBox.Show(this, "Could not open the Ollama installer page.\n\n" + ex.Message, "Install Ollama", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Progress&lt;string&gt; is created on the UI thread and captures its synchronization context,
    /// so progress text from the pull is posted back to the dispatcher and can safely set
    /// AiSetupStatusText.
    /// </summary>
    private async void DownloadModel_Click(object sender, RoutedEventArgs e)
    {
        SaveAiSettings_Click(this, new RoutedEventArgs());
        DownloadModelButton.IsEnabled = false;
        CheckAiButton.IsEnabled = false;
        AiSetupStatusText.Text = "Downloading " + AppSettings.Instance.OllamaSummaryModel + "...";
        var progress = new Progress<string>(text =>
        {
            if (!_isClosed) AiSetupStatusText.Text = text;
        });
        var operationCts = BeginLifetimeOperation();
        try
        {
            // After a successful pull, CheckLocalAiAsync runs as a nested lifetime operation of
            // its own and sets the final button states.
            await AwaySummaryService.PullModelAsync(AppSettings.Instance.OllamaBaseUrl, AppSettings.Instance.OllamaSummaryModel, progress, operationCts.Token);
            if (_isClosed)
            {
                return;
            }
            AiSetupStatusText.Text = "Model downloaded. Checking...";
            await CheckLocalAiAsync();
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // On failure DownloadModelButton stays disabled and only Check comes back; the next
            // successful check decides whether download is offered again.
            ErrorLogService.Write("DashboardModelDownload", ex);
            if (_isClosed)
            {
                return;
            }
            AiSetupStatusText.Text = "Model download failed.";
            MessageBox.Show(this, "TorreTia couldn't download the local AI model.\n\n" + ex.Message, "Download AI Model", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            if (!_isClosed)
            {
                CheckAiButton.IsEnabled = true;
            }
            EndLifetimeOperation(operationCts);
        }
    }

    private void SummaryRangeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored during construction, where the constructor calls RefreshSummaryActivity itself
        // once setup is complete.
        if (_dashboardLoaded) RefreshSummaryActivity();
    }

    private void RefreshAway_Click(object sender, RoutedEventArgs e) => RefreshSummaryActivity();

    /// <summary>
    /// Rebuilds _awaySources from the range chosen in SummaryRangeCombo. The "away" tag switches to
    /// the Away Log, and every other tag filters scrollback by a cutoff. A missing tag counts as
    /// "1h". A tag with no cutoff, such as one for all scrollback, gives null, which keeps every
    /// message.
    /// </summary>
    private void RefreshSummaryActivity()
    {
        if (SummaryRangeCombo is null || AwayPeriodText is null) return;
        _awaySources.Clear();

        var period = (SummaryRangeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "1h";
        if (period == "away")
        {
            RefreshAwayPeriodActivity();
            return;
        }

        // With "15m", a message stamped 20 minutes ago is dropped and one stamped 10 minutes ago
        // is kept.
        var cutoff = period switch
        {
            "15m" => (DateTimeOffset?)DateTimeOffset.Now.AddMinutes(-15),
            "1h" => DateTimeOffset.Now.AddHours(-1),
            "6h" => DateTimeOffset.Now.AddHours(-6),
            _ => null
        };

        foreach (var net in _mainViewModel.NetworkGroups.SelectMany(g => g.Networks))
        {
            // The Away Log is a collated audit/history panel.  Keep it out of
            // channel/private-message summaries so status lines and entry/exit
            // notices do not dilute the selected conversation's context.
            foreach (var buffer in net.Buffers.Where(b => b.Kind is BufferKind.Channel or BufferKind.Query))
            {
                // Only normal messages and actions are kept. Every other MessageKind is dropped,
                // so counts and summaries reflect conversation only.
                var lines = buffer.Messages
                    .Where(m => m.Kind is MessageKind.Normal or MessageKind.Action)
                    .Where(m => cutoff is null || m.Timestamp >= cutoff)
                    .ToList();

                // Conversations with no kept lines are not listed at all.
                if (lines.Count == 0) continue;
                _awaySources.Add(new AwaySourceRow
                {
                    Network = net,
                    Key = buffer.Name,
                    Label = buffer.Kind == BufferKind.Query ? $"Private: {buffer.Name}" : buffer.Name,
                    NetworkLabel = net.Profile.Name,
                    Messages = lines
                });
            }
        }

        // For three conversations holding 4, 1 and 7 lines this reads "12 messages across 3
        // conversations."
        int total = _awaySources.Sum(x => x.Messages.Count);
        AwayPeriodText.Text = total == 0
            ? "No matching recent chat activity."
            : $"{total} message{(total == 1 ? "" : "s")} across {_awaySources.Count} conversation{(_awaySources.Count == 1 ? "" : "s")}.";
        AwayPeriodText.ToolTip = "Current-session summaries use chat currently held in TorreTia's scrollback buffers.";
        AiStatusText.Text = "";
        // The person list is rebuilt from the new sources after every refresh.
        RefreshPersonChoices();
    }

    /// <summary>
    /// The sources built here come from each network's Away Log buffer instead of its conversation
    /// buffers, and they are split back into conversations with GetSourceKey. A network that has
    /// never been away is skipped. A session with no end time runs up to now.
    /// </summary>
    private void RefreshAwayPeriodActivity()
    {
        // "Away period" means the interval of each network's current or most
        // recent away session.  Its Away Log lines are split back into the
        // conversations they came from.
        var periodDescriptions = new List<string>();
        foreach (var net in _mainViewModel.NetworkGroups
            .SelectMany(g => g.Networks))
        {
            if (net.LastAwaySessionStartedAt is not { } start) continue;
            DateTimeOffset? end = net.LastAwaySessionEndedAt;
            var lines = net.AwayLogBuffer.Messages
                .Where(m => m.Timestamp >= start && (end is null || m.Timestamp <= end))
                .ToList();
            if (lines.Count == 0) continue;

            // One tooltip line per contributing network, with start and end in the local short
            // date/time format, or "now" for a session still open.
            periodDescriptions.Add(
                $"{net.Profile.Name}: {start.LocalDateTime:g} - {(end is null ? "now" : end.Value.LocalDateTime.ToString("g"))}");

            // Keys are compared ignoring case, so lines tagged "#Chat" and "#chat" end up in one
            // conversation, keyed by the spelling seen first.
            var groups = lines.GroupBy(line => GetSourceKey(net, line), StringComparer.OrdinalIgnoreCase);
            foreach (var group in groups)
            {
                var channel = group.Key;
                // Keys the client does not treat as channel names are shown as private
                // conversations.
                var label = net.Client.IsChannelName(channel) ? channel : $"Private: {channel}";

                _awaySources.Add(new AwaySourceRow
                {
                    Network = net,
                    Key = channel,
                    Label = label,
                    NetworkLabel = net.Profile.Name,
                    Messages = group.ToList()
                });
            }
        }

        int total = _awaySources.Sum(x => x.Messages.Count);
        AwayPeriodText.Text = total == 0
            ? "No Away Log activity found for the current/most recent away period."
            : $"{total} missed message{(total == 1 ? "" : "s")} across {_awaySources.Count} conversation{(_awaySources.Count == 1 ? "" : "s")}.";
        // A null tooltip is used when no network contributed lines, rather than an empty one.
        AwayPeriodText.ToolTip = periodDescriptions.Count == 0 ? null : string.Join(Environment.NewLine, periodDescriptions);
        AiStatusText.Text = "";
        RefreshPersonChoices();
    }


    /// <summary>
    /// Counts messages per trimmed sender, ignoring case, and sorts by count descending, then by
    /// nick. With alice 5, Bob 5 and carol 2 the order is alice, Bob, carol. The previous choice is
    /// kept if that nick is still present; otherwise the busiest sender is selected.
    /// </summary>
    private void RefreshPersonChoices()
    {
        if (PersonCombo is null) return;
        var previous = (PersonCombo.SelectedItem as PersonChoiceRow)?.Nick;
        var people = _awaySources
            .SelectMany(source => source.Messages)
            .Where(message => !string.IsNullOrWhiteSpace(message.Sender))
            .GroupBy(message => message.Sender.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => new PersonChoiceRow(group.Key, group.Count()))
            .OrderByDescending(person => person.MessageCount)
            .ThenBy(person => person.Nick, StringComparer.OrdinalIgnoreCase)
            .ToList();

        PersonCombo.ItemsSource = people;
        PersonCombo.SelectedItem = people.FirstOrDefault(person =>
                !string.IsNullOrWhiteSpace(previous) &&
                string.Equals(person.Nick, previous, StringComparison.OrdinalIgnoreCase))
            ?? people.FirstOrDefault();

        if (PersonCatchupButton is not null)
        {
            // The catch-up button depends on the status text starting with "Ready", so this check
            // relies on the wording of the message from CheckStatusAsync.
            PersonCatchupButton.IsEnabled = PersonCombo.SelectedItem is PersonChoiceRow &&
                AiSetupStatusText?.Text.StartsWith("Ready", StringComparison.OrdinalIgnoreCase) == true;
        }
    }

    private void PersonCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PersonCatchupButton is not null)
        {
            // Same rule as in RefreshPersonChoices, applied again whenever the user picks a
            // person.
            PersonCatchupButton.IsEnabled = PersonCombo.SelectedItem is PersonChoiceRow &&
                AiSetupStatusText?.Text.StartsWith("Ready", StringComparison.OrdinalIgnoreCase) == true;
        }
    }

    /// <summary>
    /// A line "[#dev] hello" gives "#dev"; a private target such as "[bob] hi" gives "bob". Text
    /// inside the brackets that is only whitespace trims to empty and falls through to the sender.
    /// A line with no sender at all goes under "Private message".
    /// </summary>
    private static string GetSourceKey(NetworkViewModel network, MessageLine line)
    {
        // The Away Report can collate messages from several channel/private
        // buffers into one Away Log buffer.  Preserve the source split the
        // same way the report does: prefer the bracketed target recorded by
        // the Away Report (or an old local-echo), then the message sender.
        var match = Regex.Match(line.Text, @"^\[([^\]]+)\]\s*");
        if (match.Success)
        {
            var target = match.Groups[1].Value.Trim();
            if (network.Client.IsChannelName(target)) return target;
            if (target.Length > 0) return target;
        }

        if (!string.IsNullOrWhiteSpace(line.Sender)) return line.Sender;
        return "Private message";
    }

    /// <summary>
    /// Strips one leading "[key] " header, ignoring case, so Away Log lines do not repeat their
    /// conversation name. It then builds "yyyy-MM-dd HH:mm:ss [Network/Label] &lt;nick&gt; text" in
    /// local time, with "* " before the nick for actions.
    /// </summary>
    private static string FormatForAi(AwaySourceRow source, MessageLine line)
    {
        var text = line.Text;
        var bracketedHeader = $"[{source.Key}] ";
        if (text.StartsWith(bracketedHeader, StringComparison.OrdinalIgnoreCase))
        {
            text = text[bracketedHeader.Length..];
        }

        var action = line.Kind == MessageKind.Action ? "* " : "";
        return $"{line.Timestamp.LocalDateTime:yyyy-MM-dd HH:mm:ss} [{source.NetworkLabel}/{source.Label}] {action}<{line.Sender}> {text}";
    }

    private async void SummarizeSelected_Click(object sender, RoutedEventArgs e)
    {
        // Summarizes only the conversations highlighted in the list; with none selected the user
        // is told so and no request is sent.
        var sources = AwaySourcesList.SelectedItems.Cast<AwaySourceRow>().ToList();
        if (sources.Count == 0)
        {
            MessageBox.Show(this, "Select one or more conversations first.", "AI Channel Summary", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await RunSummaryAsync(sources);
    }

    private async void SummarizeAll_Click(object sender, RoutedEventArgs e)
    {
        if (_awaySources.Count == 0)
        {
            MessageBox.Show(this, "There is no activity in the selected range to summarise yet.", "AI Channel Summary", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The ToList snapshot keeps the summary's input fixed if a refresh clears _awaySources
        // during the await.
        await RunSummaryAsync(_awaySources.ToList());
    }

    /// <summary>
    /// Disables all three AI buttons, formats and merges the messages, and sends them with the
    /// translation target language to the local model. The buttons come back only if the status
    /// still begins with "Ready". A failure runs CheckLocalAiAsync before the finally, so that
    /// check decides the final button state.
    /// </summary>
    private async Task RunSummaryAsync(IReadOnlyList<AwaySourceRow> sources)
    {
        SaveAiSettings_Click(this, new RoutedEventArgs());
        SummarizeSelectedButton.IsEnabled = false;
        SummarizeAllButton.IsEnabled = false;
        PersonCatchupButton.IsEnabled = false;
        AiStatusText.Text = "Summarising locally...";
        AwaySummaryText.Text = "Working...";
        var operationCts = BeginLifetimeOperation();
        try
        {
            // Lines from every conversation are interleaved in time order. OrderBy is stable, so
            // lines with the same timestamp keep their per-conversation order.
            var lines = sources
                .SelectMany(source => source.Messages.Select(message => (Time: message.Timestamp, Text: FormatForAi(source, message))))
                .OrderBy(x => x.Time)
                .Select(x => x.Text)
                .ToList();

            // A single source gives "Net / #chan", and several give "Net/#a, Net/#b".
            var scope = sources.Count == 1
                ? sources[0].NetworkLabel + " / " + sources[0].Label
                : string.Join(", ", sources.Select(s => s.NetworkLabel + "/" + s.Label));
            AwaySummaryText.Text = await AwaySummaryService.SummarizeAsync(
                AppSettings.Instance.OllamaBaseUrl, AppSettings.Instance.OllamaSummaryModel,
                scope, lines, AppSettings.Instance.TranslationTargetLanguage,
                operationCts.Token);
            if (_isClosed)
            {
                return;
            }
            // The count is of the formatted lines sent, for example "Summarised 1 message."
            AiStatusText.Text = $"Summarised {lines.Count} message{(lines.Count == 1 ? "" : "s")}.";
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("DashboardAiSummary", ex);
            if (_isClosed)
            {
                return;
            }
            AwaySummaryText.Text = "Summary unavailable.";
            AiStatusText.Text = "Local AI unavailable.";
            MessageBox.Show(
                this,
                "TorreTia couldn't get a local AI summary.\n\n" + ex.Message + "\n\n" +
                "Use Check in the Dashboard to verify Ollama and the selected model.",
                "AI Channel Summary",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // Runs before the finally, so the "Ready" check there sees the status just refreshed.
            await CheckLocalAiAsync();
        }
        finally
        {
            if (!_isClosed && AiSetupStatusText.Text.StartsWith("Ready", StringComparison.OrdinalIgnoreCase))
            {
                SummarizeSelectedButton.IsEnabled = true;
                SummarizeAllButton.IsEnabled = true;
                PersonCatchupButton.IsEnabled = PersonCombo.SelectedItem is PersonChoiceRow;
            }
            EndLifetimeOperation(operationCts);
        }
    }


    /// <summary>
    /// Uses the selected conversations, or all of them when none are selected. Each of the person's
    /// messages brings in up to two messages before and two after, from the same conversation only.
    /// </summary>
    private async void PersonCatchup_Click(object sender, RoutedEventArgs e)
    {
        if (PersonCombo.SelectedItem is not PersonChoiceRow person)
        {
            MessageBox.Show(this, "Choose a person first.", "AI User Catch-up", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var selectedSources = AwaySourcesList.SelectedItems.Cast<AwaySourceRow>().ToList();
        var sources = selectedSources.Count > 0 ? selectedSources : _awaySources.ToList();
        var selected = new List<(DateTimeOffset Time, string Text)>();
        var focusMessages = 0;

        foreach (var source in sources)
        {
            var messages = source.Messages;
            // A SortedSet merges overlapping windows and keeps message order. In a ten-message
            // conversation with the person at indices 3 and 5, indices 1 to 7 are each included
            // once.
            var included = new SortedSet<int>();

            for (var i = 0; i < messages.Count; i++)
            {
                var message = messages[i];
                if (!string.Equals(message.Sender, person.Nick, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                focusMessages++;
                // Windows are clamped to the conversation: a match at index 0 takes indices 0 to
                // 2.
                var first = Math.Max(0, i - 2);
                var last = Math.Min(messages.Count - 1, i + 2);
                for (var n = first; n <= last; n++)
                {
                    included.Add(n);
                }
            }

            foreach (var index in included)
            {
                var message = messages[index];
                // FOCUS marks the person's own lines and CONTEXT marks the lines around them.
                var marker = string.Equals(message.Sender, person.Nick, StringComparison.OrdinalIgnoreCase) ? "FOCUS" : "CONTEXT";
                selected.Add((message.Timestamp, $"[{marker}] {FormatForAi(source, message)}"));
            }
        }

        // With no matching message the AI call is skipped, and no lifetime operation or button
        // change has happened yet.
        if (focusMessages == 0)
        {
            MessageBox.Show(this, $"No messages from {person.Nick} were found in the selected conversation(s) and activity range.", "AI User Catch-up", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SaveAiSettings_Click(this, new RoutedEventArgs());
        SummarizeSelectedButton.IsEnabled = false;
        SummarizeAllButton.IsEnabled = false;
        PersonCatchupButton.IsEnabled = false;
        AiStatusText.Text = $"Catching up on {person.Nick} locally...";
        AwaySummaryText.Text = "Working...";
        var operationCts = BeginLifetimeOperation();

        try
        {
            var scope = sources.Count == 1
                ? sources[0].NetworkLabel + " / " + sources[0].Label
                : string.Join(", ", sources.Select(source => source.NetworkLabel + "/" + source.Label));

            // Merged windows from all conversations are sent in time order.
            AwaySummaryText.Text = await AwaySummaryService.SummarizePersonAsync(
                AppSettings.Instance.OllamaBaseUrl,
                AppSettings.Instance.OllamaSummaryModel,
                person.Nick,
                scope,
                selected.OrderBy(item => item.Time).Select(item => item.Text).ToList(),
                AppSettings.Instance.TranslationTargetLanguage,
                operationCts.Token);
            if (_isClosed)
            {
                return;
            }
            // The count is of the person's own messages, not counting the context lines around
            // them.
            AiStatusText.Text = $"Catch-up used {focusMessages} message{(focusMessages == 1 ? "" : "s")} from {person.Nick}.";
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("DashboardAiPersonCatchup", ex);
            if (_isClosed)
            {
                return;
            }
            AwaySummaryText.Text = "User catch-up unavailable.";
            AiStatusText.Text = "Local AI unavailable.";
            MessageBox.Show(
                this,
                $"TorreTia couldn't create a local AI catch-up for {person.Nick}.\n\n{ex.Message}\n\nUse Check in the Dashboard to verify Ollama and the selected model.",
                "AI User Catch-up",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            await CheckLocalAiAsync();
        }
        finally
        {
            if (!_isClosed && AiSetupStatusText.Text.StartsWith("Ready", StringComparison.OrdinalIgnoreCase))
            {
                SummarizeSelectedButton.IsEnabled = true;
                SummarizeAllButton.IsEnabled = true;
                PersonCatchupButton.IsEnabled = PersonCombo.SelectedItem is PersonChoiceRow;
            }
            EndLifetimeOperation(operationCts);
        }
    }

    private void CopySelectedSummary_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected the text box just gets focus so the user can select. An
        // ExternalException from the clipboard, raised when it cannot be opened, is swallowed, so
        // the copy then does nothing.
        var selected = AwaySummaryText.SelectedText;
        if (string.IsNullOrEmpty(selected))
        {
            AwaySummaryText.Focus();
            return;
        }

        try { Clipboard.SetText(selected); }
        catch (System.Runtime.InteropServices.ExternalException) { }
    }

    private void CopyAllSummary_Click(object sender, RoutedEventArgs e)
    {
        var text = AwaySummaryText.Text;
        // A blank summary is not copied.
        if (string.IsNullOrWhiteSpace(text)) return;
        try { Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.ExternalException) { }
    }

    private void ClearSummary_Click(object sender, RoutedEventArgs e)
    {
        // Restores the placeholder text shown before any summary.
        AwaySummaryText.Text = "Your AI summary will appear here.";
        AiStatusText.Text = "";
    }

    private async void RefreshLinks_Click(object sender, RoutedEventArgs e)
    {
        // The status is set only when this refresh's data was applied; a superseded or failed
        // refresh leaves the status alone.
        if (await RefreshLinkLibraryAsync())
        {
            LinkStatusText.Text = "Link Library refreshed.";
        }
    }

    private void LinkFilter_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored while the combos are being rebuilt and before construction sets the flag.
        if (_linkLibraryReady) ApplyLinkFilters();
    }

    /// <summary>
    /// Returns true only when this call's data ended up in the list. It cancels any earlier refresh
    /// and reads on the thread pool. It then rebuilds the four filter combos with the filter
    /// handler gated off, and filters once at the end.
    /// </summary>
    private async Task<bool> RefreshLinkLibraryAsync()
    {
        if (_isClosed || LinkLibraryList is null)
        {
            return false;
        }

        // Taken before any await, so each later call gets a higher number than this one.
        var generation = Interlocked.Increment(ref _linkRefreshGeneration);
        var operationCts = BeginLifetimeOperation();
        // The swap and the cancel of the previous source are separate steps. The previous source
        // may already be disposed, hence the catch.
        var previousCts = Interlocked.Exchange(ref _linkRefreshCts, operationCts);
        try
        {
            previousCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        try
        {
            // Link Library reads happen off the UI dispatcher.  Only replace
            // ItemsSource if this refresh is still the newest one.
            var entries = await Task.Run(() => LinkLibraryService.ReadAll(operationCts.Token), operationCts.Token);
            if (_isClosed || operationCts.IsCancellationRequested ||
                generation != Volatile.Read(ref _linkRefreshGeneration))
            {
                return false;
            }

            _linkEntries = entries;
            // PopulateLinkFilter clears and reselects items, and each change raises
            // SelectionChanged into LinkFilter_Changed. Lowering the flag reduces that to the
            // single ApplyLinkFilters below.
            _linkLibraryReady = false;
            PopulateLinkFilter(LinkNetworkCombo, _linkEntries.Select(e => e.NetworkName));
            PopulateLinkFilter(LinkChannelCombo, _linkEntries.Select(e => e.BufferName));
            PopulateLinkFilter(LinkNickCombo, _linkEntries.Select(e => e.Nick));
            PopulateLinkFilter(LinkTypeCombo, _linkEntries.Select(e => e.Type));
            _linkLibraryReady = true;
            ApplyLinkFilters();
            return true;
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            // After close neither the status nor the error log is written.
            if (!_isClosed)
            {
                LinkStatusText.Text = "TorreTia could not refresh the Link Library.";
                ErrorLogService.Write("Dashboard Link Library refresh", ex);
            }
            return false;
        }
        finally
        {
            // Clears the field only if it still holds this operation's source, so a newer
            // refresh's source stays in place to be cancelled later.
            Interlocked.CompareExchange(ref _linkRefreshCts, null, operationCts);
            EndLifetimeOperation(operationCts);
        }
    }

    /// <summary>
    /// Keeps the current choice by its text, rebuilds the items as "All" plus the distinct
    /// non-blank values sorted ignoring case, and reselects a match ignoring case, or "All". A
    /// placeholder added by RestoreLinkFilter is removed by Clear and survives only if the data
    /// contains it.
    /// </summary>
    private static void PopulateLinkFilter(ComboBox combo, IEnumerable<string> values)
    {
        var previous = combo.SelectedItem?.ToString() ?? "All";
        combo.Items.Clear();
        combo.Items.Add("All");
        foreach (var value in values.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.OrdinalIgnoreCase))
            combo.Items.Add(value);
        combo.SelectedItem = combo.Items.Cast<object>().FirstOrDefault(i => string.Equals(i?.ToString(), previous, StringComparison.OrdinalIgnoreCase)) ?? "All";
    }

    /// <summary>
    /// Applies, in order: a text search over five fields, the four combo filters, then the date
    /// range. The LINQ chain runs once, at ToList. Rows are sorted with bookmarks first, then
    /// newest first.
    /// </summary>
    private void ApplyLinkFilters()
    {
        if (LinkLibraryList is null) return;
        IEnumerable<LinkLibraryEntry> filtered = _linkEntries;
        // The search is trimmed; blank text applies no search filter.
        var search = LinkSearchBox?.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(search))
            filtered = filtered.Where(e =>
                e.Url.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                e.Nick.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                e.BufferName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                e.NetworkName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                e.Type.Contains(search, StringComparison.OrdinalIgnoreCase));

        filtered = FilterLinkValue(filtered, LinkNetworkCombo, e => e.NetworkName);
        filtered = FilterLinkValue(filtered, LinkChannelCombo, e => e.BufferName);
        filtered = FilterLinkValue(filtered, LinkNickCombo, e => e.Nick);
        filtered = FilterLinkValue(filtered, LinkTypeCombo, e => e.Type);

        // "today" means since local midnight, "7d" and "30d" are rolling windows from now, and any
        // other tag means MinValue, which keeps every entry.
        var tag = (LinkDateCombo?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";
        var cutoff = tag switch { "today" => new DateTimeOffset(DateTime.Today), "7d" => DateTimeOffset.Now.AddDays(-7), "30d" => DateTimeOffset.Now.AddDays(-30), _ => DateTimeOffset.MinValue };
        filtered = filtered.Where(e => e.Timestamp >= cutoff);

        // OrderByDescending on a bool puts true first, so bookmarked links stay at the top.
        var rows = filtered.OrderByDescending(e => e.Bookmarked).ThenByDescending(e => e.Timestamp).Select(e => new LinkRow { Entry = e }).ToList();
        LinkLibraryList.ItemsSource = rows;
        LinkCountText.Text = $"{rows.Count:N0} link{(rows.Count == 1 ? "" : "s")}";
        // The rows are new LinkRow objects, so no earlier selection carries over and the button
        // label returns to its default.
        BookmarkLinkButton.Content = "Bookmark";
    }

    /// <summary>
    /// A missing combo, a blank selection or "All" leaves the sequence unfiltered. Otherwise the
    /// selected field must equal the selection, ignoring case.
    /// </summary>
    private static IEnumerable<LinkLibraryEntry> FilterLinkValue(IEnumerable<LinkLibraryEntry> source, ComboBox? combo, Func<LinkLibraryEntry, string> selector)
    {
        var selected = combo?.SelectedItem?.ToString();
        if (string.IsNullOrWhiteSpace(selected) || selected == "All") return source;
        return source.Where(e => string.Equals(selector(e), selected, StringComparison.OrdinalIgnoreCase));
    }

    private LinkRow? SelectedLink => LinkLibraryList?.SelectedItem as LinkRow;

    private void LinkLibraryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Shows the toggle that BookmarkLink_Click will perform on the current selection.
        BookmarkLinkButton.Content = SelectedLink?.Entry.Bookmarked == true ? "Remove bookmark" : "Bookmark";
    }

    /// <summary>
    /// Selects the row under the pointer before the context menu opens, so the menu commands act on
    /// the row that was clicked. A right-click on empty space clears the selection, and the
    /// commands then ask for a link.
    /// </summary>
    private void LinkLibraryList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source) return;
        var item = ItemsControl.ContainerFromElement(LinkLibraryList, source) as ListViewItem;
        if (item is not null)
        {
            item.IsSelected = true;
            item.Focus();
        }
        else
        {
            LinkLibraryList.SelectedItem = null;
        }
    }

    /// <summary>
    /// Each ignore command supplies its label for the dialog and the service call to run on the
    /// thread pool.
    /// </summary>
    private void IgnoreExactUrl_Click(object sender, RoutedEventArgs e) => IgnoreSelectedLinkAsync("exact URL", row => LinkLibraryService.IgnoreExactUrl(row.Url));
    private void IgnoreDomain_Click(object sender, RoutedEventArgs e) => IgnoreSelectedLinkAsync("domain", row => LinkLibraryService.IgnoreDomain(row.Url));
    private void IgnoreNickLinks_Click(object sender, RoutedEventArgs e) => IgnoreSelectedLinkAsync("nick", row => LinkLibraryService.IgnoreNick(row.NetworkHost, row.Nick));
    private void IgnoreChannelUrl_Click(object sender, RoutedEventArgs e) => IgnoreSelectedLinkAsync("URL in this channel", row => LinkLibraryService.IgnoreUrlInChannel(row.NetworkHost, row.BufferName, row.Url));

    /// <summary>
    /// Confirms the ignore with the user, then runs the rule on the thread pool while holding the
    /// mutation flag. If the rule was saved it refreshes the list and reports how many stored
    /// entries were purged. An unsaved rule skips the refresh.
    /// </summary>
    private async void IgnoreSelectedLinkAsync(string kind, Func<LinkRow, LinkLibraryIgnoreResult> ignoreAction)
    {
        var row = SelectedLink;
        if (row is null)
        {
            LinkStatusText.Text = "Select a link first.";
            return;
        }

        // "domain" shows the host only when the URL parses as absolute; otherwise it falls to the
        // last arm and shows the full URL.
        string target = kind switch
        {
            "domain" when Uri.TryCreate(row.Url, UriKind.Absolute, out var uri) => uri.Host,
            "nick" => row.Nick + " on " + row.NetworkName,
            "URL in this channel" => $"{row.Url} in {row.NetworkName}/{row.BufferName}",
            _ => row.Url
        };
        // A 200-character target becomes its first 177 characters plus "...", 180 in all.
        if (target.Length > 180) target = target[..177] + "...";

        if (MessageBox.Show(
            this,
            $"Ignore this {kind}?\n\n{target}\n\nMatching entries already in Link Library, including bookmarks, will be removed. Future matching links will not be indexed.",
            "Ignore Link",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // The flag is taken after the confirmation dialog, so an open dialog never holds it.
        if (Interlocked.CompareExchange(ref _linkMutationInProgress, 1, 0) != 0)
        {
            LinkStatusText.Text = "A Link Library change is already in progress.";
            return;
        }

        var operationCts = BeginLifetimeOperation();
        try
        {
            // If the token is already cancelled when Task.Run is called, the action is not started
            // and the await throws a cancellation.
            var result = await Task.Run(() => ignoreAction(row), operationCts.Token);
            if (_isClosed || operationCts.IsCancellationRequested)
            {
                return;
            }

            if (!result.RuleSaved)
            {
                LinkStatusText.Text = "TorreTia could not save that ignored-link rule.";
                return;
            }

            // The list is refreshed before the status is set. RefreshLinkLibraryAsync sets no
            // status when it succeeds, so this message stays visible.
            await RefreshLinkLibraryAsync();
            if (_isClosed)
            {
                return;
            }
            // A removed count of 1 gives "entry"; any other count, including 0, gives "entries".
            LinkStatusText.Text = result.PurgeComplete
                ? $"Ignored {kind}; removed {result.RemovedCount:N0} matching Link Library entr{(result.RemovedCount == 1 ? "y" : "ies")}."
                : $"Ignored {kind} for future links, but TorreTia could not remove every existing matching entry.";
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Dashboard ignore Link Library item", ex);
            if (!_isClosed)
            {
                LinkStatusText.Text = "TorreTia could not add that ignored-link rule.";
            }
        }
        finally
        {
            // Released in the finally, so the early returns above also free the flag.
            Interlocked.Exchange(ref _linkMutationInProgress, 0);
            EndLifetimeOperation(operationCts);
        }
    }

    private async void IgnoredLinks_Click(object sender, RoutedEventArgs e)
    {
        // The dialog can change ignore rules, so the list is reloaded after it closes.
        var window = new IgnoredLinksWindow { Owner = this };
        window.ShowDialog();
        await RefreshLinkLibraryAsync();
    }

    private void OpenLink_Click(object sender, RoutedEventArgs e) => OpenSelectedLink();
    private void LinkLibraryList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelectedLink();

    private void OpenSelectedLink()
    {
        var row = SelectedLink;
        if (row is null)
        {
            LinkStatusText.Text = "Select a link first.";
            return;
        }

        try
        {
            // Shell execution passes the URL itself as the file name, so the system's default
            // handler opens it.
            Process.Start(new ProcessStartInfo { FileName = row.Url, UseShellExecute = true });
            LinkStatusText.Text = "Opened the selected link in your default browser.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Dashboard open Link Library URL", ex);
            LinkStatusText.Text = "TorreTia could not open the selected link.";
            MessageBox.Show(this, "TorreTia couldn't open that link.\n\n" + ex.Message, "Link Library", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CopyLink_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedLink;
        if (row is null)
        {
            LinkStatusText.Text = "Select a link first.";
            return;
        }

        try
        {
            // Failures are logged and shown both in the status line and in a message box.
            ClipboardReliability.SetText(row.Url);
            LinkStatusText.Text = "URL copied.";
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Dashboard copy Link Library URL", ex);
            LinkStatusText.Text = "TorreTia could not copy the URL because the Windows clipboard may be busy.";
            MessageBox.Show(this, ex.Message, "Copy URL", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Toggles the stored bookmark of the selected entry under the mutation flag. It then reloads
    /// so the list re-sorts with bookmarks on top. A false result means the store did not change,
    /// and no refresh follows.
    /// </summary>
    private async void BookmarkLink_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedLink;
        if (row is null)
        {
            LinkStatusText.Text = "Select a link first.";
            return;
        }
        if (Interlocked.CompareExchange(ref _linkMutationInProgress, 1, 0) != 0)
        {
            LinkStatusText.Text = "A Link Library change is already in progress.";
            return;
        }

        var newValue = !row.Entry.Bookmarked;
        var operationCts = BeginLifetimeOperation();
        try
        {
            var changed = await Task.Run(() => LinkLibraryService.SetBookmarked(row.Entry.Id, newValue), operationCts.Token);
            if (_isClosed || operationCts.IsCancellationRequested)
            {
                return;
            }
            if (!changed)
            {
                LinkStatusText.Text = "TorreTia could not save that Link Library change. The error was written to the error log.";
                return;
            }
            await RefreshLinkLibraryAsync();
            if (!_isClosed)
            {
                LinkStatusText.Text = newValue ? "Link bookmarked." : "Link bookmark removed.";
            }
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
        }
        finally
        {
            Interlocked.Exchange(ref _linkMutationInProgress, 0);
            EndLifetimeOperation(operationCts);
        }
    }

    private async void RemoveLink_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedLink;
        if (row is null)
        {
            LinkStatusText.Text = "Select a link first.";
            return;
        }

        // A URL longer than 120 characters is shown as its first 117 characters plus "...".
        var shortUrl = row.Url.Length > 120 ? row.Url[..117] + "..." : row.Url;
        var confirm = MessageBox.Show(
            this,
            "Remove this link from TorreTia's local Link Library?\n\n" + shortUrl + "\n\nThis only removes the saved Link Library entry. It does not delete the original IRC message.",
            "Remove Link",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }
        if (Interlocked.CompareExchange(ref _linkMutationInProgress, 1, 0) != 0)
        {
            LinkStatusText.Text = "A Link Library change is already in progress.";
            return;
        }

        var operationCts = BeginLifetimeOperation();
        try
        {
            bool removed = await Task.Run(() => LinkLibraryService.Remove(row.Entry.Id), operationCts.Token);
            if (_isClosed || operationCts.IsCancellationRequested)
            {
                return;
            }
            if (!removed)
            {
                LinkStatusText.Text = "TorreTia could not remove that Link Library entry. It may already be gone, or the local file could not be saved.";
                // Reloading even when removal failed makes the list match what is actually stored,
                // for example when the entry was already gone.
                await RefreshLinkLibraryAsync();
                return;
            }

            await RefreshLinkLibraryAsync();
            if (!_isClosed)
            {
                LinkStatusText.Text = "Link removed from the local Link Library.";
            }
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
        }
        finally
        {
            Interlocked.Exchange(ref _linkMutationInProgress, 0);
            EndLifetimeOperation(operationCts);
        }
    }

    private async void ClearAllLinks_Click(object sender, RoutedEventArgs e)
    {
        // The count comes from the last full read, not from the filtered view, since clearing
        // removes every entry regardless of filters.
        if (_linkEntries.Count == 0)
        {
            LinkStatusText.Text = "Link Library is already empty.";
            return;
        }

        var confirm = MessageBox.Show(
            this,
            $"Clear all {_linkEntries.Count:N0} Link Library entr{(_linkEntries.Count == 1 ? "y" : "ies")}?\n\nThis includes bookmarked Link Library entries. It does not delete the original IRC messages or chat logs. This cannot be undone.",
            "Clear Link Library",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }
        if (Interlocked.CompareExchange(ref _linkMutationInProgress, 1, 0) != 0)
        {
            LinkStatusText.Text = "A Link Library change is already in progress.";
            return;
        }

        var operationCts = BeginLifetimeOperation();
        try
        {
            // TryClearAll is passed as a method group and runs on the thread pool; its bool
            // reports whether clearing fully succeeded.
            var cleared = await Task.Run(LinkLibraryService.TryClearAll, operationCts.Token);
            if (_isClosed || operationCts.IsCancellationRequested)
            {
                return;
            }
            if (!cleared)
            {
                LinkStatusText.Text = "TorreTia could not fully clear the Link Library. Refresh the list and try again.";
                return;
            }
            await RefreshLinkLibraryAsync();
            if (!_isClosed)
            {
                LinkStatusText.Text = "Link Library cleared.";
            }
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
        }
        finally
        {
            Interlocked.Exchange(ref _linkMutationInProgress, 0);
            EndLifetimeOperation(operationCts);
        }
    }

    private void GoToLinkBuffer_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedLink;
        if (row is null)
        {
            LinkStatusText.Text = "Select a link first.";
            return;
        }

        // Tries three matches in turn and takes the first hit: name and host together, then host
        // alone, then name alone, all ignoring case.
        var network = _mainViewModel.NetworkGroups.SelectMany(g => g.Networks).FirstOrDefault(n =>
                          string.Equals(n.Profile.Name, row.NetworkName, StringComparison.OrdinalIgnoreCase) &&
                          string.Equals(n.Profile.Host, row.NetworkHost, StringComparison.OrdinalIgnoreCase))
                      ?? _mainViewModel.NetworkGroups.SelectMany(g => g.Networks).FirstOrDefault(n =>
                          string.Equals(n.Profile.Host, row.NetworkHost, StringComparison.OrdinalIgnoreCase))
                      ?? _mainViewModel.NetworkGroups.SelectMany(g => g.Networks).FirstOrDefault(n =>
                          string.Equals(n.Profile.Name, row.NetworkName, StringComparison.OrdinalIgnoreCase));

        var buffer = network?.Buffers.FirstOrDefault(b =>
            string.Equals(b.Name, row.BufferName, StringComparison.OrdinalIgnoreCase));

        if (buffer is null)
        {
            MessageBox.Show(
                this,
                "That channel or private-message buffer is not currently open.",
                "Link Library",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Setting ActiveBuffer switches the main view to that buffer, and the owner window is
        // brought to the front.
        _mainViewModel.ActiveBuffer = buffer;
        LinkStatusText.Text = "Opened " + row.BufferName + ".";
        Owner?.Activate();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshProtectionAsync();
    private async void TimeRangeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored during construction and while RefreshProtectionAsync rebuilds its network combo.
        if (_dashboardLoaded) await RefreshProtectionAsync();
    }

    private async void ProtectionFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_dashboardLoaded) await RefreshProtectionAsync();
    }

    /// <summary>
    /// Cancels any earlier protection refresh and reads events, network names, reviews and evidence
    /// cases on the thread pool. If it is still the newest refresh, it rebuilds the network filter
    /// and fills the totals, feedback, bar charts and recent list from the events in range.
    /// </summary>
    private async Task RefreshProtectionAsync()
    {
        var generation = Interlocked.Increment(ref _protectionRefreshGeneration);
        var operationCts = BeginLifetimeOperation();
        var previousCts = Interlocked.Exchange(ref _protectionRefreshCts, operationCts);
        try { previousCts?.Cancel(); }
        catch (ObjectDisposedException) { }
        // Index 1 is the last 7 days and index 2 the last 30; any other index, including 0, means
        // all time.
        var cutoff = TimeRangeCombo.SelectedIndex switch
        {
            1 => DateTimeOffset.Now.AddDays(-7),
            2 => DateTimeOffset.Now.AddDays(-30),
            _ => DateTimeOffset.MinValue
        };

        // The current network choice is read before the await so it can be reselected after the
        // items are rebuilt.
        var previousNetwork = ProtectionNetworkCombo.SelectedItem?.ToString() ?? "All";
        try
        {
            var (allEvents, networkNames, evidenceReviews, evidenceCases) = await Task.Run(() =>
            {
                var token = operationCts.Token;
                // Reads up to 5000 of the newest events, whatever the range, so the network combo
                // can list networks from outside the chosen range. The evidence cases, also capped
                // at 5000, are filtered by the cutoff while they are read.
                var events = ProtectionEventLog.ReadNewest(5000, token)
                    .OrderByDescending(e => e.Timestamp)
                    .ToList();
                var names = ProtectionEvidenceService.ReadNetworkNames(token);
                var reviews = ProtectionEvidenceReviewService.ReadLatest(token);
                var cases = ProtectionEvidenceService.ReadMatching(e => e.Timestamp >= cutoff, 5000, token);
                return (events, names, reviews, cases);
            }, operationCts.Token);
            if (_isClosed || operationCts.IsCancellationRequested ||
                generation != Volatile.Read(ref _protectionRefreshGeneration))
            {
                return;
            }

            // Lowered so the SelectionChanged raised by clearing and refilling the combo does not
            // start another refresh through ProtectionFilter_Changed.
            _dashboardLoaded = false;
            ProtectionNetworkCombo.Items.Clear();
            ProtectionNetworkCombo.Items.Add("All");
            foreach (var name in allEvents.Select(e => e.Network).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n))
                ProtectionNetworkCombo.Items.Add(name);
            // Adds networks that appear only in the evidence store, after those taken from the
            // events.
            foreach (var name in networkNames.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n))
                if (!ProtectionNetworkCombo.Items.Contains(name)) ProtectionNetworkCombo.Items.Add(name);
            ProtectionNetworkCombo.SelectedItem = ProtectionNetworkCombo.Items.Cast<object>().FirstOrDefault(i => string.Equals(i?.ToString(), previousNetwork, StringComparison.OrdinalIgnoreCase)) ?? "All";
            var selectedNetwork = ProtectionNetworkCombo.SelectedItem?.ToString() ?? "All";
            _dashboardLoaded = true;

            // Time and network filters on the events are applied here on the UI thread, once the
            // combo is settled.
            var events = allEvents
                .Where(e => e.Timestamp >= cutoff)
                .Where(e => selectedNetwork == "All" || string.Equals(e.Network, selectedNetwork, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // An evidence case matches the chosen network by either its name or its host. Only
            // cases with a review feed the feedback panel.
            var feedbackRows = evidenceCases
                .Where(e => selectedNetwork == "All" ||
                              string.Equals(e.NetworkName, selectedNetwork, StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(e.NetworkHost, selectedNetwork, StringComparison.OrdinalIgnoreCase))
                .Where(e => evidenceReviews.ContainsKey(e.Id))
                .Select(e => (Case: e, Review: evidenceReviews[e.Id]))
                .ToList();

            RenderProtectionTotals(events);
            RenderEvidenceFeedback(feedbackRows);
            // Events with a blank category are left out of the category chart.
            CategoryBars.ItemsSource = BuildBarRows(events.Where(e => !string.IsNullOrWhiteSpace(e.Category)).GroupBy(e => e.Category));
            // Grouping by the friendly label puts simulated and enforced runs of one action in a
            // single bar.
            ActionBars.ItemsSource = BuildBarRows(events.GroupBy(e => FriendlyAction(e.ActionType)));
            ChannelBars.ItemsSource = BuildBarRows(events.GroupBy(e => e.Channel).Where(g => !string.IsNullOrWhiteSpace(g.Key)));
            // Only nicks with at least two events get a bar.
            NickBars.ItemsSource = BuildBarRows(events.GroupBy(e => e.Nick).Where(g => !string.IsNullOrWhiteSpace(g.Key) && g.Count() >= 2));
            RecentActivityList.ItemsSource = events
                .Select(e => new RecentActivityRow(
                    e.Timestamp.ToLocalTime().ToString("g"),
                    e.Network,
                    e.Channel,
                    e.Category,
                    e.Nick,
                    IsSimulationEvent(e) ? "Simulated" : "Enforced",
                    FriendlyAction(e.ActionType),
                    e))
                .ToList();
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Dashboard protection refresh", ex);
            if (!_isClosed)
            {
                SummaryText.Text = "TorreTia could not refresh the protection activity.";
            }
        }
        finally
        {
            Interlocked.CompareExchange(ref _protectionRefreshCts, null, operationCts);
            EndLifetimeOperation(operationCts);
        }
    }

    /// <summary>
    /// Looks up the stored evidence closest to the double-clicked event, within 60 seconds of its
    /// timestamp, on the thread pool, cancelling any earlier lookup.
    /// </summary>
    private async void RecentActivityList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_isClosed || RecentActivityList.SelectedItem is not RecentActivityRow row)
        {
            return;
        }

        var operationCts = BeginLifetimeOperation();
        var previousCts = Interlocked.Exchange(ref _protectionDetailsCts, operationCts);
        try
        {
            previousCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        try
        {
            var match = await Task.Run(() => ProtectionEvidenceService.FindClosest(
                row.Source.Network,
                row.Source.Channel,
                row.Source.Category,
                row.Source.Nick,
                row.Source.Timestamp,
                TimeSpan.FromSeconds(60),
                operationCts.Token), operationCts.Token);
            // The dialog opens only if this lookup is still the newest; ReferenceEquals tells
            // whether another double-click has replaced it in the meantime.
            if (_isClosed || operationCts.IsCancellationRequested || !ReferenceEquals(_protectionDetailsCts, operationCts))
            {
                return;
            }

            // Modal, owned by the Dashboard; a null match is passed through to the details window
            // unchanged.
            new ProtectionActivityDetailsWindow(row.Source, match) { Owner = this }.ShowDialog();
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Lookup failures are only logged; nothing is shown to the user.
            ErrorLogService.Write("Dashboard protection details", ex);
        }
        finally
        {
            Interlocked.CompareExchange(ref _protectionDetailsCts, null, operationCts);
            EndLifetimeOperation(operationCts);
        }
    }

    /// <summary>
    /// Fills the Totals box from the filtered events: all, enforced, simulated, distinct nicks and
    /// distinct channels (a channel counts once per network), plus the busiest category.
    /// </summary>
    private void RenderProtectionTotals(IReadOnlyList<ProtectionEvent> events)
    {
        // Simulated events are recognised by their action prefix, and Enforced is the total minus
        // that count.
        var simulated = events.Count(IsSimulationEvent);
        ProtectionTotalText.Text = $"Total: {events.Count:N0}";
        ProtectionEnforcedText.Text = $"Enforced: {events.Count - simulated:N0}";
        ProtectionSimulatedText.Text = $"Simulated: {simulated:N0}";
        ProtectionUsersText.Text = $"Users: {events.Select(e => e.Nick).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).Count():N0}";
        // The key is network plus a newline plus channel, so "#help" on two networks counts as two
        // channels.
        ProtectionChannelsText.Text = $"Channels: {events.Where(e => !string.IsNullOrWhiteSpace(e.Channel)).Select(e => e.Network + "\n" + e.Channel).Distinct(StringComparer.OrdinalIgnoreCase).Count():N0}";
        // Categories are grouped ignoring case. The sort is stable, so on a tie the group met
        // first among the events wins.
        var top = events.Where(e => !string.IsNullOrWhiteSpace(e.Category))
            .GroupBy(e => e.Category, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault();
        SummaryText.Text = events.Count == 0
            ? "No Channel Protection activity in this range."
            : top is null
                ? $"{events.Count:N0} protection action(s) in this range."
                : $"{events.Count:N0} protection action(s) in this range; most frequent category: {top.Key} ({top.Count():N0}).";
    }

    /// <summary>
    /// Fills the Evidence feedback box from reviewed cases. As in the Evidence window, the
    /// false-positive rate counts decided cases (Correct or False Positive) only, so Unsure is left
    /// out: 6 correct and 2 false positives give 25%.
    /// </summary>
    private void RenderEvidenceFeedback(IReadOnlyList<(ProtectionEvidenceCase Case, ProtectionEvidenceReview Review)> rows)
    {
        // The "0.#" format keeps at most one decimal: 1 false positive out of 3 decided cases
        // gives "33.3%". With no decided cases the rate is "n/a" rather than a division by zero.
        static string Rate(int correct, int falsePositive)
            => correct + falsePositive > 0 ? $"{falsePositive * 100.0 / (correct + falsePositive):0.#}%" : "n/a";

        var correct = rows.Count(r => r.Review.Verdict == "Correct");
        var falsePositive = rows.Count(r => r.Review.Verdict == "False Positive");
        var unsure = rows.Count(r => r.Review.Verdict == "Unsure");
        ProtectionReviewedText.Text = $"Reviewed: {rows.Count:N0}";
        ProtectionCorrectText.Text = $"Correct: {correct:N0}";
        ProtectionFalsePositiveText.Text = $"False positive: {falsePositive:N0}";
        ProtectionUnsureText.Text = $"Unsure: {unsure:N0}";
        ProtectionFeedbackText.Text = rows.Count == 0
            ? "No reviewed evidence cases in this range. Mark cases Correct, False Positive or Unsure in the Evidence Log to see tuning feedback here."
            : $"False-positive rate: {Rate(correct, falsePositive)} of decided cases.";
        // Cases with a blank category are grouped under "(none)", and categories are listed by
        // number of reviewed cases, most first.
        FeedbackByCategoryList.ItemsSource = rows
            .GroupBy(r => string.IsNullOrWhiteSpace(r.Case.Category) ? "(none)" : r.Case.Category, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var groupCorrect = g.Count(r => r.Review.Verdict == "Correct");
                var groupFalsePositive = g.Count(r => r.Review.Verdict == "False Positive");
                return new ProtectionFeedbackRow(g.Key, g.Count(), groupCorrect, groupFalsePositive,
                    g.Count(r => r.Review.Verdict == "Unsure"), Rate(groupCorrect, groupFalsePositive));
            })
            .OrderByDescending(r => r.Reviewed)
            .ToList();
    }

    private static bool IsSimulationEvent(ProtectionEvent e)
        => e.ActionType.StartsWith("Simulation:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Drops the "Simulation:" prefix before the lookup, so a simulated action gets the same label
    /// as the enforced one. Names not in the table are shown as they are, without the prefix.
    /// </summary>
    private static string FriendlyAction(string actionType)
    {
        var raw = actionType.StartsWith("Simulation:", StringComparison.OrdinalIgnoreCase)
            ? actionType["Simulation:".Length..]
            : actionType;

        return raw switch
        {
            "BanKickNormal" => "Ban + kick (ident + host)",
            "BanKickSite" => "Ban + kick (exact host)",
            "BanKickDomain" => "Ban + kick (host domain)",
            "CloneBan" => "Clone ban (exact host)",
            "PermanentBan" => "PERMANENT ban + kick",
            "OperKill" => "IRCop KILL",
            "OperKLine" => "IRCop K-LINE",
            "OperGLine" => "IRCop G-LINE",
            "OperKLineKill" => "IRCop K-LINE + KILL",
            "OperGLineKill" => "IRCop G-LINE + KILL",
            "FilterKickAllClones" => "Kick all clones",
            "WarnPrivately" => "Private warning",
            "WarnInChannel" => "Channel warning",
            "WarnYourself" => "Local warning",
            "WarnOpsOpNotice" => "Oper warning",
            "WarnViaMsg" => "Message warning",
            "ChannelLimit" => "Channel limit",
            "DeopUnrecognized" => "Deop unrecognised",
            "BanEnforcement" => "Ban enforcement",
            "PermanentBlocklist" => "Permanent blocklist",
            "RemoveBroadBan" => "Remove broad ban",
            _ => raw
        };
    }

    /// <summary>
    /// Sorts by count descending and scales every bar against the first. Counts 10, 5 and 2 give
    /// widths 300, 150 and 60. With no groups an empty list is returned, so values[0] is never read
    /// on empty input.
    /// </summary>
    private static List<BarRow> BuildBarRows(IEnumerable<IGrouping<string, ProtectionEvent>> groups)
    {
        var values = groups
            .Select(g => (Label: g.Key, Count: g.Count()))
            .OrderByDescending(x => x.Count)
            .ToList();
        if (values.Count == 0) return [];
        var max = values[0].Count;
        return values.Select(x => new BarRow(x.Label, x.Count, max == 0 ? 0 : MaxBarWidth * x.Count / max)).ToList();
    }

    /// <summary>
    /// Wraps a LinkLibraryEntry for binding in the list view. The entry itself is kept for the
    /// bookmark, remove and go-to actions.
    /// </summary>
    private sealed class LinkRow
    {
        public required LinkLibraryEntry Entry { get; init; }
        public string BookmarkText => Entry.Bookmarked ? "★" : "";
        public string TimeText => Entry.Timestamp.ToLocalTime().ToString("g");
        public string NetworkName => Entry.NetworkName;
        public string NetworkHost => Entry.NetworkHost;
        public string BufferName => Entry.BufferName;
        public string Nick => Entry.Nick;
        public string Type => Entry.Type;
        public string Url => Entry.Url;
    }

    /// <summary>
    /// One conversation in the summary list. Key is the buffer name or the Away Log source key that
    /// FormatForAi strips from each line, and Messages is the filtered line list taken when the
    /// list was built.
    /// </summary>
    private sealed class AwaySourceRow
    {
        public required NetworkViewModel Network { get; init; }
        public required string Key { get; init; }
        public required string Label { get; init; }
        public required string NetworkLabel { get; init; }
        public required List<MessageLine> Messages { get; init; }
        public string CountText => $"{Messages.Count} message{(Messages.Count == 1 ? "" : "s")}";
    }

    /// <summary>
    /// ToString returns Display, so the combo shows "nick — N messages". As a record, two instances
    /// are equal when both nick and count match.
    /// </summary>
    private sealed record PersonChoiceRow(string Nick, int MessageCount)
    {
        public string MessageCountText => $"{MessageCount} message{(MessageCount == 1 ? "" : "s")}";
        public string Display => Nick + " — " + MessageCountText;
        public override string ToString() => Display;
    }

    /// <summary>
    /// Chart bar: BarWidth is already scaled against MaxBarWidth by BuildBarRows.
    /// </summary>
    private sealed record BarRow(string Label, int Count, double BarWidth);
    /// <summary>
    /// Source keeps the raw event for the details lookup on double-click; the other fields are
    /// preformatted display text.
    /// </summary>
    private sealed record RecentActivityRow(string TimeText, string Network, string Channel, string Category, string Nick, string Mode, string ActionType, ProtectionEvent Source);
    private sealed record ProtectionFeedbackRow(string Category, int Reviewed, int Correct, int FalsePositive, int Unsure, string FalsePositiveRate);
    /// <summary>
    /// Every field is preformatted text, so the health list binds without converters.
    /// </summary>
    private sealed record NetworkHealthRow(
        string Network,
        string State,
        string Server,
        string Nick,
        string Uptime,
        string Lag,
        string Tls,
        string Sasl,
        string Oper,
        string Capabilities,
        string Reconnects,
        string LastDisconnect);
}
