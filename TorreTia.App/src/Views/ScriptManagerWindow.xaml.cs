/*
 * Shows the scripts loaded on every network, merged into one row per filename, alongside a
 * combined log of recent script diagnostics, with filters, copy and export actions, and file
 * operations on the scripts folder. When a network's script manager raises ScriptsReloaded or
 * DiagnosticsChanged, RefreshList or RefreshDiagnostics runs. Each of these uses an interlocked
 * flag so that a burst of events queues a single background dispatcher pass. That pass rebuilds
 * _allScriptRows or _allDiagnosticRows, and ApplyScriptFilter or ApplyDiagnosticFilter then
 * derives the visible list from those snapshots and the current control state. Enabling,
 * disabling, renaming, duplicating and editor saves all end in ReloadEveryNetwork, which folds the
 * reload events into one list rebuild. Once _closed is set, queued callbacks stop touching the
 * window.
 */
using TorreTia.App.ViewModels;
using TorreTia.App.Services;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mouse = System.Windows.Input.Mouse;

namespace TorreTia.App.Views;

public partial class ScriptManagerWindow : Window
{
    /// <summary>
    /// Never cached beyond the reference itself: every rebuild and every per-network action
    /// re-reads NetworkGroups, so the window always reflects the networks present at that moment.
    /// </summary>
    private readonly MainViewModel _mainViewModel;
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked.Exchange. A value of 1 means a
    /// diagnostics pass is already queued, so further change notifications are dropped until that
    /// pass resets the flag.
    /// </summary>
    private int _diagnosticsRefreshQueued;
    /// <summary>
    /// Same 0/1 coalescing flag as the diagnostics one, but for the script list. It is reset in
    /// RefreshList's finally block, so a change that arrives after a rebuild has run queues a fresh
    /// pass.
    /// </summary>
    private int _scriptListRefreshQueued;
    /// <summary>
    /// True only while ReloadEveryNetwork loops over the networks. During that time RefreshList
    /// only records _scriptRefreshPending, so reloading N networks produces one rebuild instead of
    /// N.
    /// </summary>
    private bool _batchReloadInProgress;
    private bool _scriptRefreshPending;
    /// <summary>
    /// Set first thing in OnClosed. Every event handler and every queued dispatcher callback checks
    /// it, so work posted before the close never reaches the window's controls afterwards.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Unfiltered snapshot, replaced as a whole list by each rebuild rather than edited in place.
    /// ApplyScriptFilter reads it both for the visible rows and for the summary totals.
    /// </summary>
    private List<ScriptRow> _allScriptRows = new();
    /// <summary>
    /// Holds the newest diagnostics across all networks, at most 500, in newest-first order as
    /// built by RefreshDiagnostics.
    /// </summary>
    private List<DiagnosticRow> _allDiagnosticRows = new();
    /// <summary>
    /// Each keystroke restarts this 180 ms timer, so the script filter runs once typing has paused
    /// for 180 ms rather than once per character.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _scriptSearchDebounce = new()
    {
        Interval = TimeSpan.FromMilliseconds(180)
    };
    private readonly System.Windows.Threading.DispatcherTimer _diagnosticSearchDebounce = new()
    {
        Interval = TimeSpan.FromMilliseconds(180)
    };
    /// <summary>
    /// Records which networks have had handlers attached. This keeps attachment idempotent when the
    /// constructor and NetworkAdded see the same network, and gives OnClosed the exact list to
    /// detach.
    /// </summary>
    private readonly HashSet<NetworkViewModel> _subscribedNetworks = new();

    /// <summary>
    /// Handlers are attached before the first refresh. The network filter is filled before the
    /// diagnostics pass is queued, so ApplyDiagnosticFilter finds a selection in the network combo
    /// when it runs.
    /// </summary>
    public ScriptManagerWindow(MainViewModel mainViewModel)
    {
        InitializeComponent();
        WindowPlacementService.Attach(this, "ScriptManager");
        _mainViewModel = mainViewModel;
        // The tick stops the timer before filtering, so it fires once per pause in typing instead
        // of repeating every 180 ms.
        _scriptSearchDebounce.Tick += (_, _) =>
        {
            _scriptSearchDebounce.Stop();
            ApplyScriptFilter();
        };
        _diagnosticSearchDebounce.Tick += (_, _) =>
        {
            _diagnosticSearchDebounce.Stop();
            ApplyDiagnosticFilter();
        };

        _mainViewModel.NetworkAdded += MainViewModel_NetworkAdded;
        _mainViewModel.NetworkRemoving += MainViewModel_NetworkRemoving;
        // Networks that already exist in any group are subscribed here; networks created later
        // arrive through MainViewModel_NetworkAdded.
        foreach (var network in _mainViewModel.NetworkGroups.SelectMany(g => g.Networks))
            SubscribeNetwork(network);

        RefreshDiagnosticNetworkFilter();
        RefreshList();
        RefreshDiagnostics();
    }

    private void SubscribeNetwork(NetworkViewModel network)
    {
        // HashSet.Add returns false for a network already present, so handlers are never attached
        // twice. A double attachment would run each refresh twice per event.
        if (!_subscribedNetworks.Add(network))
            return;

        network.ScriptManager.ScriptsReloaded += RefreshList;
        network.ScriptManager.DiagnosticsChanged += RefreshDiagnostics;
    }

    private void UnsubscribeNetwork(NetworkViewModel network)
    {
        // Remove returns false for a network that was never subscribed or was already detached,
        // which keeps the set and the event subscriptions in step.
        if (!_subscribedNetworks.Remove(network))
            return;

        network.ScriptManager.ScriptsReloaded -= RefreshList;
        network.ScriptManager.DiagnosticsChanged -= RefreshDiagnostics;
    }

    /// <summary>
    /// The event may be raised off the UI thread. In that case the call is re-posted to the
    /// dispatcher and runs again on the UI thread, where _closed is checked once more before any
    /// control is touched.
    /// </summary>
    private void MainViewModel_NetworkAdded(NetworkViewModel network)
    {
        if (_closed)
            return;

        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => MainViewModel_NetworkAdded(network));
            return;
        }

        SubscribeNetwork(network);
        RefreshDiagnosticNetworkFilter();
        RefreshList();
        RefreshDiagnostics();
    }

    /// <summary>
    /// Mirrors NetworkAdded, but detaches handlers at once, while the network is still listed, and
    /// defers the rebuild.
    /// </summary>
    private void MainViewModel_NetworkRemoving(NetworkViewModel network)
    {
        if (_closed)
            return;

        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => MainViewModel_NetworkRemoving(network));
            return;
        }

        // Detaching immediately means a final reload or diagnostic event from the departing
        // network no longer triggers a refresh of this window.
        UnsubscribeNetwork(network);

        // Refresh after the removal has finished.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // The window may have closed between the removal and this background callback, so
            // _closed is checked again here.
            if (_closed)
                return;

            RefreshDiagnosticNetworkFilter();
            RefreshList();
            RefreshDiagnostics();
        });
    }

    /// <summary>
    /// Callers may fire in rapid bursts. The first call swaps the flag from 0 to 1 and posts one
    /// background rebuild; later calls see 1 and return. The rebuild clears the flag in finally, so
    /// one pass absorbs every change made before it runs.
    /// </summary>
    private void RefreshList()
    {
        if (_closed)
            return;

        // ReloadEveryNetwork issues the real refresh from its finally block once every network has
        // reloaded.
        if (_batchReloadInProgress)
        {
            _scriptRefreshPending = true;
            return;
        }

        if (_closed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;

        // Interlocked.Exchange returns the old value. Only the caller that found 0 posts the
        // rebuild.
        if (Interlocked.Exchange(ref _scriptListRefreshQueued, 1) != 0)
            return;

        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            try
            {
                if (_closed)
                    return;

                // Scripts from every live network are merged by filename; the
                // rebuild is coalesced into one background dispatcher pass.
                var groups = _mainViewModel.NetworkGroups
                    .SelectMany(g => g.Networks)
                    .SelectMany(network => network.ScriptManager.LoadedScripts.Select(script => (network, script)))
                    .GroupBy(x => x.script.FileName, StringComparer.OrdinalIgnoreCase);
                // GroupBy matches filenames ignoring case and keeps the spelling of the first
                // occurrence as the key. For example, "Away.mrc" on network A and "away.mrc" on
                // network B become one group of two with FileName "Away.mrc".
                var rows = new List<ScriptRow>();

                foreach (var group in groups)
                {
                    // The group is materialised because it is enumerated several times below.
                    var scripts = group.ToList();
                    // A merged row counts as enabled when at least one network has that script
                    // enabled.
                    var anyEnabled = scripts.Any(x => x.script.Enabled);
                    var errorOccurrences = scripts.Where(x => x.script.Error != null).ToList();
                    var warningOccurrences = scripts.Where(x => !string.IsNullOrWhiteSpace(x.script.Warning)).ToList();
                    string status;
                    // Status precedence is: any error, then disabled, then the content counts. The
                    // filter later classifies rows by this text: "Error" as a prefix means an
                    // error, and "Warning:" anywhere means a warning. Changing these wordings
                    // changes what the filter and summary count.
                    if (errorOccurrences.Count > 0)
                    {
                        var firstError = errorOccurrences[0];
                        status = "Error on " + firstError.network.DisplayLabel + ": " + firstError.script.Error;
                        // With errors on 3 networks the suffix reads " (+2 networks)"; with 2
                        // networks it reads " (+1 network)".
                        if (errorOccurrences.Count > 1)
                            status += $" (+{errorOccurrences.Count - 1} network{(errorOccurrences.Count == 2 ? "" : "s")})";
                    }
                    else if (!anyEnabled)
                    {
                        status = "Disabled";
                    }
                    else
                    {
                        // The counts come from the first enabled occurrence only; other networks'
                        // copies of the same file are not added in. A typical result is "1 alias,
                        // 3 events, 0 menu items, 2 hotkeys • loaded on 2 networks".
                        var active = scripts.First(x => x.script.Enabled).script;
                        status = $"{active.AliasCount} alias{(active.AliasCount == 1 ? "" : "es")}, {active.EventCount} event{(active.EventCount == 1 ? "" : "s")}, {active.MenuCount} menu item{(active.MenuCount == 1 ? "" : "s")}, {active.HotkeyCount} hotkey{(active.HotkeyCount == 1 ? "" : "s")}";
                        // Warnings appear only in this branch, so a script that has an error or is
                        // disabled everywhere never shows a warning and is not counted as one.
                        if (warningOccurrences.Count > 0)
                            status += " • Warning: " + warningOccurrences[0].script.Warning;
                        if (scripts.Count > 1)
                            status += $" • loaded on {scripts.Count} networks";
                    }

                    // NetworkName shows the single network's label, or "N networks" when the file
                    // is loaded on several.
                    rows.Add(new ScriptRow
                    {
                        FileName = group.Key,
                        NetworkName = scripts.Count == 1 ? scripts[0].network.DisplayLabel : $"{scripts.Count} networks",
                        Enabled = anyEnabled,
                        StatusText = status
                    });
                }

                // The snapshot is kept in filename order; ApplyScriptFilter applies the user's
                // chosen sort on top of it.
                rows.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.FileName, b.FileName));

                // The rebuild runs on the UI thread, so the list is swapped and filtered there
                // without any locking.
                _allScriptRows = rows;
                ApplyScriptFilter();
            }
            finally
            {
                // Resetting the flag in finally means an exception during the rebuild cannot leave
                // it at 1, which would block every later refresh.
                Interlocked.Exchange(ref _scriptListRefreshQueued, 0);
            }
        });
    }

    /// <summary>
    /// Works in two stages. Off the UI thread it only posts a hop back to the dispatcher, because
    /// the pause checkbox can be read only on the UI thread. On the UI thread it honours the pause
    /// and queues the actual rebuild.
    /// </summary>
    private void RefreshDiagnostics()
    {
        if (!Dispatcher.CheckAccess())
        {
            if (_closed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                return;

            if (Interlocked.Exchange(ref _diagnosticsRefreshQueued, 1) != 0)
                return;

            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                // The flag is cleared before the re-call so the UI-thread stage can claim it
                // again; otherwise that stage would see 1 and return without rebuilding.
                Interlocked.Exchange(ref _diagnosticsRefreshQueued, 0);
                RefreshDiagnostics();
            });
            return;
        }

        // While paused, changes are dropped rather than queued. PauseDiagnosticsCheckBox_Changed
        // requests a fresh pass when the pause is lifted, so nothing is lost from the underlying
        // stores.
        if (_closed || PauseDiagnosticsCheckBox?.IsChecked == true)
            return;

        if (Interlocked.Exchange(ref _diagnosticsRefreshQueued, 1) != 0)
            return;

        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            try
            {
                if (_closed)
                    return;

                // Entries from all networks are merged and the 500 newest overall are kept. A busy
                // network can therefore push out another network's older entries: 400 entries plus
                // 300 entries yields only the newest 500. TimeText is local-time HH:mm:ss for
                // display.
                var diagnostics = _mainViewModel.NetworkGroups
                    .SelectMany(g => g.Networks)
                    .SelectMany(n => n.ScriptManager.RecentDiagnostics)
                    .OrderByDescending(d => d.Timestamp)
                    .Take(500)
                    .Select(d => new DiagnosticRow
                    {
                        Timestamp = d.Timestamp,
                        TimeText = d.Timestamp.ToLocalTime().ToString("HH:mm:ss"),
                        NetworkName = d.NetworkName,
                        Kind = d.Kind,
                        FileName = d.FileName,
                        EventType = d.EventType,
                        SourceLine = d.SourceLine,
                        Handler = d.Handler,
                        Message = d.Message
                    })
                    .ToList();

                _allDiagnosticRows = diagnostics;
                ApplyDiagnosticFilter();
            }
            finally
            {
                // Cleared in finally so that a failure while building the rows cannot leave the
                // diagnostics flag stuck at 1.
                Interlocked.Exchange(ref _diagnosticsRefreshQueued, 0);
            }
        });
    }

    /// <summary>
    /// One merged, immutable row per script filename. Because rows are rebuilt rather than updated,
    /// Enabled always holds the state from the last rebuild, which ScriptEnabledCheckBox_Click
    /// relies on to know which way the user toggled.
    /// </summary>
    public sealed class ScriptRow
    {
        public required string FileName { get; init; }
        public required string NetworkName { get; init; }
        public required bool Enabled { get; init; }
        public required string StatusText { get; init; }
    }

    /// <summary>
    /// A snapshot of one diagnostic's fields taken at rebuild time, plus derived strings used for
    /// display, search, copying and export.
    /// </summary>
    public sealed class DiagnosticRow
    {
        public required DateTimeOffset Timestamp { get; init; }
        public required string TimeText { get; init; }
        public required string NetworkName { get; init; }
        public required string Kind { get; init; }
        public required string FileName { get; init; }
        public required string EventType { get; init; }
        public required int SourceLine { get; init; }
        /// <summary>
        /// A line value of 0 or below means no line is known, and it is shown as blank.
        /// </summary>
        public string LineText => SourceLine > 0 ? SourceLine.ToString() : "";
        public required string Handler { get; init; }
        public required string Message { get; init; }
        /// <summary>
        /// Joins the handler and message, for example "OnJoin — failed", or gives the message alone
        /// when there is no handler. The text filter searches this field.
        /// </summary>
        public string Details => string.IsNullOrWhiteSpace(Handler) ? Message : Handler + " — " + Message;
        /// <summary>
        /// Produces one line in the form "[yyyy-MM-dd HH:mm:ss] [Net] Kind file.mrc:12 [TEXT]
        /// handler message". The ":line" part, the event part and the handler part are dropped when
        /// empty, and Trim removes edge spaces. The timestamp keeps its own offset, unlike
        /// TimeText, which converts to local time.
        /// </summary>
        public string CopyText => $"[{Timestamp:yyyy-MM-dd HH:mm:ss}] [{NetworkName}] {Kind} {FileName}{(SourceLine > 0 ? $":{SourceLine}" : "")}{(string.IsNullOrWhiteSpace(EventType) ? "" : " [" + EventType + "]")} {(string.IsNullOrWhiteSpace(Handler) ? "" : Handler + " ")}{Message}".Trim();
    }

    /// <summary>
    /// Handled in the preview phase so the shortcuts work whichever control has focus. Ctrl+F
    /// targets the search box of the current tab (index 1 is diagnostics). Ctrl+E only opens the
    /// editor on the scripts tab, and elsewhere the key is left unhandled.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var modifiers = Keyboard.Modifiers;

        if (e.Key == Key.F5)
        {
            ReloadEveryNetwork();
            e.Handled = true;
        }
        else if (modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.F)
        {
            if (MainTabs?.SelectedIndex == 1)
                DiagnosticSearchBox?.Focus();
            else
                ScriptSearchBox?.Focus();
            e.Handled = true;
        }
        else if (modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.N)
        {
            NewScript_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.E)
        {
            if (MainTabs?.SelectedIndex == 0)
            {
                OpenSelectedScript();
                e.Handled = true;
            }
        }
    }

    private void ScriptSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Debounce filtering while typing.
        _scriptSearchDebounce.Stop();
        // Restarting the timer resets the 180 ms countdown, so only the last keystroke of a burst
        // leads to a filter pass.
        _scriptSearchDebounce.Start();
    }

    /// <summary>
    /// Selection changes filter immediately, because one selection is a single event and needs no
    /// debounce.
    /// </summary>
    private void ScriptStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyScriptFilter();
    }

    private void ScriptSortBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyScriptFilter();
    }

    private void DiagnosticSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _diagnosticSearchDebounce.Stop();
        _diagnosticSearchDebounce.Start();
    }

    private void DiagnosticKindFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyDiagnosticFilter();
    }

    private void DiagnosticNetworkFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyDiagnosticFilter();
    }

    private void DiagnosticTimeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyDiagnosticFilter();
    }

    private void DiagnosticOrderBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyDiagnosticFilter();
    }

    /// <summary>
    /// Rebuilds the network choices as "All networks" followed by distinct display labels, compared
    /// without regard to case and sorted. The previous choice is kept if a label still matches it
    /// ignoring case; otherwise the filter falls back to "All networks", for example after the
    /// selected network is removed.
    /// </summary>
    private void RefreshDiagnosticNetworkFilter()
    {
        // Returns quietly when the named control is not available.
        if (DiagnosticNetworkFilter == null)
            return;

        var previous = DiagnosticNetworkFilter.SelectedItem as string ?? "All networks";
        var networkNames = _mainViewModel.NetworkGroups
            .SelectMany(g => g.Networks)
            .Select(n => n.DisplayLabel)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n)
            .ToList();

        DiagnosticNetworkFilter.ItemsSource = new[] { "All networks" }.Concat(networkNames).ToList();
        DiagnosticNetworkFilter.SelectedItem = DiagnosticNetworkFilter.Items
            .Cast<string>()
            .FirstOrDefault(n => string.Equals(n, previous, StringComparison.OrdinalIgnoreCase)) ?? "All networks";
    }

    /// <summary>
    /// Only unpausing requests a refresh, since updates were skipped while paused; pausing leaves
    /// the current list frozen as it stands.
    /// </summary>
    private void PauseDiagnosticsCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (PauseDiagnosticsCheckBox?.IsChecked != true)
            RefreshDiagnostics();
    }

    /// <summary>
    /// Applies filters in the order status, then text, then sort. Status index 1 is enabled without
    /// error, 2 is disabled, 3 is error and 4 is warning; any other index shows all rows.
    /// Classification reads StatusText, so a disabled script whose text starts with "Error" counts
    /// as both disabled and error.
    /// </summary>
    private void ApplyScriptFilter()
    {
        if (ScriptsList == null || ScriptSearchBox == null)
            return;

        static bool IsWarning(ScriptRow row) => row.StatusText.Contains("Warning:", StringComparison.OrdinalIgnoreCase);

        // The query is trimmed, and an empty result means no text filter is applied.
        var q = ScriptSearchBox.Text.Trim();
        var statusFilter = ScriptStatusFilter?.SelectedIndex ?? 0;
        IEnumerable<ScriptRow> rows = _allScriptRows;
        if (statusFilter == 1)
            rows = rows.Where(r => r.Enabled && !IsError(r));
        else if (statusFilter == 2)
            rows = rows.Where(r => !r.Enabled);
        else if (statusFilter == 3)
            rows = rows.Where(IsError);
        else if (statusFilter == 4)
            rows = rows.Where(IsWarning);

        // A row matches when the query is a case-insensitive substring of its filename, network
        // text or status text. For example, "freenode" also matches rows whose NetworkName is "3
        // networks" only if that text contains it.
        if (q.Length > 0)
        {
            rows = rows.Where(r =>
                r.FileName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                r.NetworkName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                r.StatusText.Contains(q, StringComparison.OrdinalIgnoreCase));
        }

        // Sort index 1 orders by network then file, index 2 by status then file, and anything else
        // by file then network.
        var sortMode = ScriptSortBox?.SelectedIndex ?? 0;
        rows = sortMode switch
        {
            1 => rows.OrderBy(r => r.NetworkName, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.FileName, StringComparer.OrdinalIgnoreCase),
            2 => rows.OrderBy(r => r.StatusText, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.FileName, StringComparer.OrdinalIgnoreCase),
            _ => rows.OrderBy(r => r.FileName, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.NetworkName, StringComparer.OrdinalIgnoreCase)
        };

        // The query is materialised once, and the list receives a new list on every pass.
        var filtered = rows.ToList();
        ScriptsList.ItemsSource = filtered;

        if (ScriptSummaryText != null)
        {
            // Summary counts come from the unfiltered snapshot, so they describe all rows while
            // "Showing X of Y" reflects the filter. The categories can overlap, so enabled,
            // disabled and errors need not add up to Y.
            var enabled = _allScriptRows.Count(r => r.Enabled && !IsError(r));
            var disabled = _allScriptRows.Count(r => !r.Enabled);
            var errors = _allScriptRows.Count(IsError);
            var warnings = _allScriptRows.Count(IsWarning);
            // When scripting is off globally, the summary is prefixed with a notice while the
            // per-script states stay visible.
            var globalPrefix = AppSettings.Instance.ScriptingEnabled ? "" : "Scripting is disabled globally — scripts are not active • ";
            ScriptSummaryText.Text = $"{globalPrefix}Showing {filtered.Count} of {_allScriptRows.Count} rows • {enabled} enabled • {disabled} disabled • {errors} error{(errors == 1 ? "" : "s")} • {warnings} warning{(warnings == 1 ? "" : "s")}";
        }

        static bool IsError(ScriptRow row) => row.StatusText.StartsWith("Error", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies filters in the order network, time window, kind, text and then ordering, all over
    /// the snapshot of at most 500 rows.
    /// </summary>
    private void ApplyDiagnosticFilter()
    {
        if (DiagnosticsList == null || DiagnosticSearchBox == null)
            return;

        var query = DiagnosticSearchBox.Text.Trim();
        var kind = DiagnosticKindFilter?.SelectedIndex ?? 0;
        // A missing selection is treated as "All networks".
        var networkName = DiagnosticNetworkFilter?.SelectedItem as string ?? "All networks";

        IEnumerable<DiagnosticRow> rows = _allDiagnosticRows;
        if (!string.Equals(networkName, "All networks", StringComparison.OrdinalIgnoreCase))
        {
            rows = rows.Where(r => string.Equals(r.NetworkName, networkName, StringComparison.OrdinalIgnoreCase));
        }

        var timeFilter = DiagnosticTimeFilter?.SelectedIndex ?? 0;
        if (timeFilter > 0)
        {
            // Index 1 keeps 5 minutes, index 2 keeps 15 minutes, and any higher index keeps 1
            // hour. For example, index 2 evaluated at 10:00 keeps rows stamped at 09:45 or later.
            // DateTimeOffset compares instants, so rows with different offsets are still compared
            // correctly.
            var cutoff = DateTimeOffset.Now - (timeFilter == 1
                ? TimeSpan.FromMinutes(5)
                : timeFilter == 2
                    ? TimeSpan.FromMinutes(15)
                    : TimeSpan.FromHours(1));
            rows = rows.Where(r => r.Timestamp >= cutoff);
        }

        // Kind matching uses substrings: index 1 keeps kinds containing "error", index 2 keeps
        // "match" or "event", and index 3 keeps "load". A kind containing several of these words
        // passes more than one filter.
        if (kind == 1)
            rows = rows.Where(r => r.Kind.Contains("error", StringComparison.OrdinalIgnoreCase));
        else if (kind == 2)
            rows = rows.Where(r => r.Kind.Contains("match", StringComparison.OrdinalIgnoreCase) || r.Kind.Contains("event", StringComparison.OrdinalIgnoreCase));
        else if (kind == 3)
            rows = rows.Where(r => r.Kind.Contains("load", StringComparison.OrdinalIgnoreCase));

        // The search covers network, kind, file, event type and Details (handler plus message),
        // but not the time or line number.
        if (query.Length > 0)
        {
            rows = rows.Where(r =>
                r.NetworkName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                r.Kind.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                r.FileName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                r.EventType.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                r.Details.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        // Index 1 orders oldest first; every other index orders newest first.
        var ordering = DiagnosticOrderBox?.SelectedIndex ?? 0;
        rows = ordering == 1
            ? rows.OrderBy(r => r.Timestamp)
            : rows.OrderByDescending(r => r.Timestamp);

        var filtered = rows.ToList();
        DiagnosticsList.ItemsSource = filtered;

        if (DiagnosticSummaryText != null)
        {
            // The total comes from the whole snapshot and the visible count from the filtered
            // list, giving for example "2 visible errors / 7 total".
            var totalErrors = _allDiagnosticRows.Count(r => r.Kind.Contains("error", StringComparison.OrdinalIgnoreCase));
            var visibleErrors = filtered.Count(r => r.Kind.Contains("error", StringComparison.OrdinalIgnoreCase));
            var visibleNetworks = filtered.Select(r => r.NetworkName).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            DiagnosticSummaryText.Text = $"Showing {filtered.Count} of {_allDiagnosticRows.Count} entries • {visibleErrors} visible error{(visibleErrors == 1 ? "" : "s")} / {totalErrors} total • {visibleNetworks} network{(visibleNetworks == 1 ? "" : "s")}" + (PauseDiagnosticsCheckBox?.IsChecked == true ? " • live view paused" : "");
        }
    }

    private void OpenDiagnosticScript_Click(object sender, RoutedEventArgs e) => OpenSelectedDiagnosticScript();

    private void DiagnosticsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelectedDiagnosticScript();

    /// <summary>
    /// Ignores rows without a filename. The path is resolved against the scripts folder, and a file
    /// that no longer exists only produces an information box. The editor opens at the row's line
    /// when one is known and calls ReloadEveryNetwork as its callback.
    /// </summary>
    private void OpenSelectedDiagnosticScript()
    {
        if (DiagnosticsList.SelectedItem is not DiagnosticRow row || string.IsNullOrWhiteSpace(row.FileName))
            return;

        var path = Path.Combine(ScriptManager.ScriptsFolder, row.FileName);
        if (!File.Exists(path))
        {
            MessageBox.Show(this, "The script file is no longer present:\n" + path, "Script Manager", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The editor is modeless and owned by this window, so several editors can be open at the
        // same time.
        ScriptEditorWindow editor = new(path, ReloadEveryNetwork, row.SourceLine > 0 ? row.SourceLine : null)
        {
            Owner = this
        };
        editor.Show();
    }

    private void CopyDiagnostic_Click(object sender, RoutedEventArgs e)
    {
        if (DiagnosticsList.SelectedItem is not DiagnosticRow row)
            return;

        try
        {
            ClipboardReliability.SetText(row.CopyText);
            // This message lasts only until the next ApplyDiagnosticFilter pass rewrites the
            // summary.
            DiagnosticSummaryText.Text = "Selected diagnostic copied.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "TorreTia couldn't copy that diagnostic entry.\n\n" + ex.Message, "Script Diagnostics", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Copies the selected row together with up to three visible rows on each side. The selected
    /// row is marked with "&gt; " and the others are indented by two spaces.
    /// </summary>
    private void CopyDiagnosticContext_Click(object sender, RoutedEventArgs e)
    {
        if (DiagnosticsList.SelectedItem is not DiagnosticRow selected)
            return;

        var visible = VisibleDiagnostics();
        // IndexOf uses reference equality, because DiagnosticRow does not override Equals. It
        // returns -1 when the selected instance is not among the rows currently shown, and nothing
        // is copied in that case.
        var index = visible.IndexOf(selected);
        if (index < 0)
            return;

        // The ListView is sorted newest-first by default, so "chronology around
        // the failure" means the adjacent rows in the current visible order.
        var first = Math.Max(0, index - 3);
        // With the selection at index 1 of 10 rows, first is 0 and last is 4, so the header reads
        // "rows 1-5 of 10; selected row 2".
        var last = Math.Min(visible.Count - 1, index + 3);
        var context = new System.Text.StringBuilder();
        context.AppendLine("TorreTia Script Diagnostic Context");
        context.AppendLine($"Showing visible rows {first + 1}-{last + 1} of {visible.Count}; selected row {index + 1}.");
        context.AppendLine();
        for (var i = first; i <= last; i++)
            context.AppendLine((i == index ? "> " : "  ") + visible[i].CopyText);

        try
        {
            ClipboardReliability.SetText(context.ToString().TrimEnd());
            DiagnosticSummaryText.Text = "Diagnostic context copied.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "TorreTia couldn't copy the diagnostic context.\n\n" + ex.Message, "Script Diagnostics", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Reads the rows exactly as the list currently holds them, meaning the filtered and ordered
    /// list from the last ApplyDiagnosticFilter. Copies, exports and snapshots therefore match what
    /// the user sees.
    /// </summary>
    private List<DiagnosticRow> VisibleDiagnostics()
        => DiagnosticsList.Items.OfType<DiagnosticRow>().ToList();

    /// <summary>
    /// An empty view produces a message in the summary line instead of an empty clipboard. The
    /// count message reads "1 visible diagnostic entry" or "N … entries".
    /// </summary>
    private void CopyVisibleDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        var visible = VisibleDiagnostics();
        if (visible.Count == 0)
        {
            DiagnosticSummaryText.Text = "There are no visible diagnostics to copy.";
            return;
        }

        try
        {
            ClipboardReliability.SetText(string.Join(Environment.NewLine, visible.Select(r => r.CopyText)));
            DiagnosticSummaryText.Text = $"Copied {visible.Count} visible diagnostic entr{(visible.Count == 1 ? "y" : "ies")}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "TorreTia couldn't copy the visible diagnostics.\n\n" + ex.Message, "Script Diagnostics", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns silently when nothing is visible. Otherwise it writes a short header followed by one
    /// CopyText line per visible row, in the order shown. The default filename carries the local
    /// time to the minute.
    /// </summary>
    private void ExportVisibleDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        var visible = VisibleDiagnostics();
        if (visible.Count == 0)
            return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Script Diagnostics",
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            FileName = $"TorreTia-script-diagnostics-{DateTime.Now:yyyyMMdd-HHmm}.txt"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            var text = new System.Text.StringBuilder();
            text.AppendLine("TorreTia Script Diagnostics");
            text.AppendLine($"Exported: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
            text.AppendLine($"Visible entries: {visible.Count}");
            text.AppendLine();
            foreach (var row in visible)
                text.AppendLine(row.CopyText);

            // The UTF8Encoding is created with its byte-order-mark option switched on.
            JsonFileSafety.WriteAllTextAtomic(dialog.FileName, text.ToString(), new System.Text.UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not export diagnostics:\n" + ex.Message, "Script Diagnostics", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Writes the visible rows as CSV with a header line and every field quoted. Line uses
    /// LineText, so a row with no line number gives an empty field, and the timestamp keeps its
    /// offset.
    /// </summary>
    private void ExportVisibleDiagnosticsCsv_Click(object sender, RoutedEventArgs e)
    {
        // Follows the usual CSV quoting: quotes are doubled inside the field, so He said "hi"
        // becomes "He said ""hi""", and a null value becomes "".
        string Csv(string? value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
        var visible = VisibleDiagnostics();
        if (visible.Count == 0)
            return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Script Diagnostics CSV",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = $"TorreTia-script-diagnostics-{DateTime.Now:yyyyMMdd-HHmm}.csv"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            var text = new System.Text.StringBuilder();
            text.AppendLine("Timestamp,Network,Kind,File,Line,Event,Handler,Message");
            foreach (var row in visible)
                text.AppendLine(string.Join(",", new[]
                {
                    Csv(row.Timestamp.ToString("yyyy-MM-dd HH:mm:ss zzz")), Csv(row.NetworkName), Csv(row.Kind), Csv(row.FileName),
                    Csv(row.LineText), Csv(row.EventType), Csv(row.Handler), Csv(row.Message)
                }));
            JsonFileSafety.WriteAllTextAtomic(dialog.FileName, text.ToString(), new System.Text.UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not export diagnostics CSV:\n" + ex.Message, "Script Diagnostics", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Only the per-network stores are cleared. This window's rows change only when a refresh pass
    /// runs.
    /// </summary>
    private void ClearDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        foreach (var network in _mainViewModel.NetworkGroups.SelectMany(g => g.Networks))
            network.ScriptManager.ClearDiagnostics();
    }

    /// <summary>
    /// Enter opens the selected entry's script, and Ctrl+C copies that entry's CopyText.
    /// </summary>
    private void DiagnosticsList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            OpenSelectedDiagnosticScript();
            e.Handled = true;
        }
        else if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            CopyDiagnostic_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    /// <summary>
    /// row.Enabled is the state before the click, because rows are immutable snapshots. True means
    /// the user is disabling, so the filename is added once to DisabledScriptFiles, compared
    /// without case; false means enabling, so every case variant is removed. The setting is keyed
    /// by filename, so it applies on every network.
    /// </summary>
    private void ScriptEnabledCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb || cb.Tag is not ScriptRow row)
            return;

        var s = AppSettings.Instance;
        if (row.Enabled)
        {
            if (!s.DisabledScriptFiles.Contains(row.FileName, StringComparer.OrdinalIgnoreCase))
                s.DisabledScriptFiles.Add(row.FileName);
        }
        else
        {
            s.DisabledScriptFiles.RemoveAll(f => string.Equals(f, row.FileName, StringComparison.OrdinalIgnoreCase));
        }

        // If the save fails, the list change is undone and the checkbox is reset to row.Enabled,
        // so nothing is reloaded and the shown state matches the saved one.
        if (!s.TrySave())
        {
            // Roll back the in-memory change and undo the checkbox's visible toggle,
            // so the UI does not lie about a state that will revert at next launch.
            if (row.Enabled)
                s.DisabledScriptFiles.RemoveAll(f => string.Equals(f, row.FileName, StringComparison.OrdinalIgnoreCase));
            else if (!s.DisabledScriptFiles.Contains(row.FileName, StringComparer.OrdinalIgnoreCase))
                s.DisabledScriptFiles.Add(row.FileName);

            if (sender is CheckBox revert)
                revert.IsChecked = row.Enabled;

            MessageBox.Show(this, "TorreTia could not save the script enabled/disabled setting, so the change was not applied. Try again.", "Script Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // After a successful save, reloading every network rebuilds the list from the new setting.
        ReloadEveryNetwork();
    }

    private void ReloadAll_Click(object sender, RoutedEventArgs e) => ReloadEveryNetwork();

    /// <summary>
    /// pending is cleared first so that only reloads from this batch count. If any manager reported
    /// ScriptsReloaded during the loop, exactly one RefreshList runs afterwards; reports arriving
    /// after the loop go through RefreshList's normal coalescing. The finally block restores normal
    /// refreshes even if a reload throws.
    /// </summary>
    private void ReloadEveryNetwork()
    {
        _batchReloadInProgress = true;
        _scriptRefreshPending = false;
        try
        {
            foreach (var network in _mainViewModel.NetworkGroups.SelectMany(g => g.Networks))
                network.ScriptManager.ReloadScripts();
        }
        finally
        {
            _batchReloadInProgress = false;
            if (_scriptRefreshPending)
            {
                _scriptRefreshPending = false;
                RefreshList();
            }
        }
    }

    /// <summary>
    /// Passing a null path opens the editor for a new script. The editor receives
    /// ReloadEveryNetwork so saves become visible everywhere.
    /// </summary>
    private void NewScript_Click(object sender, RoutedEventArgs e)
    {
        var editor = new ScriptEditorWindow(null, ReloadEveryNetwork) { Owner = this };
        editor.Show();
    }

    private void EditSelected_Click(object sender, RoutedEventArgs e) => OpenSelectedScript();

    private void ScriptsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelectedScript();

    private void ScriptsList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        OpenSelectedScript();
        e.Handled = true;
    }

    /// <summary>
    /// The path is the merged row's filename inside the scripts folder, so one editor serves that
    /// file for all networks.
    /// </summary>
    private void OpenSelectedScript()
    {
        if (ScriptsList.SelectedItem is not ScriptRow row)
            return;

        var path = Path.Combine(ScriptManager.ScriptsFolder, row.FileName);
        var editor = new ScriptEditorWindow(path, ReloadEveryNetwork) { Owner = this };
        editor.Show();
    }

    /// <summary>
    /// Suggests "&lt;name&gt; - Copy&lt;ext&gt;", so "away.mrc" becomes "away - Copy.mrc". The
    /// target is accepted only when it sits directly in the scripts folder, has a .mrc or .txt
    /// extension and differs from the source. The copy's filename gets no DisabledScriptFiles entry
    /// from here.
    /// </summary>
    private void DuplicateSelected_Click(object sender, RoutedEventArgs e)
    {
        if (ScriptsList.SelectedItem is not ScriptRow row)
            return;

        var folder = ScriptManager.ScriptsFolder;
        try
        {
            // Creating the folder first means the dialog's InitialDirectory exists; a failure
            // stops the operation with a message.
            Directory.CreateDirectory(folder);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not prepare the scripts folder:\n" + ex.Message, "Script Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var source = Path.Combine(folder, row.FileName);
        if (!File.Exists(source))
        {
            MessageBox.Show(this, "The selected script is no longer present:\n" + source,
                "Script Manager", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The source's extension becomes the dialog's default, with the leading dot removed as
        // DefaultExt expects.
        var extension = Path.GetExtension(row.FileName);
        var name = Path.GetFileNameWithoutExtension(row.FileName) + " - Copy" + extension;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Duplicate Script",
            InitialDirectory = folder,
            FileName = name,
            Filter = "mSL scripts (*.mrc;*.txt)|*.mrc;*.txt|All files (*.*)|*.*",
            AddExtension = true,
            DefaultExt = extension.TrimStart('.'),
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true)
            return;
        if (!IsManagedScriptPath(dialog.FileName, folder) || !IsSupportedScriptFile(dialog.FileName))
        {
            MessageBox.Show(this, "Choose a .mrc or .txt filename inside the TorreTia scripts folder.", "Script Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Full paths are compared ignoring case, so "Away.mrc" against "away.mrc" counts as the
        // same file and is refused.
        if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(dialog.FileName), StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "Choose a different filename for the copy.", "Script Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            JsonFileSafety.CopyFileAtomic(source, dialog.FileName);
            ReloadEveryNetwork();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not duplicate the script:\n" + ex.Message,
                "Script Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The overwrite prompt is off because an existing target is refused explicitly below. Choosing
    /// the same file is a silent no-op. After the move, a disabled entry is carried over to the new
    /// filename.
    /// </summary>
    private void RenameSelected_Click(object sender, RoutedEventArgs e)
    {
        if (ScriptsList.SelectedItem is not ScriptRow row)
            return;

        var folder = ScriptManager.ScriptsFolder;
        try
        {
            Directory.CreateDirectory(folder);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not prepare the scripts folder:\n" + ex.Message,
                "Script Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var source = Path.Combine(folder, row.FileName);
        if (!File.Exists(source))
        {
            MessageBox.Show(this, "The selected script is no longer present:\n" + source,
                "Script Manager", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var extension = Path.GetExtension(row.FileName);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Rename Script",
            InitialDirectory = folder,
            FileName = row.FileName,
            Filter = "mSL scripts (*.mrc;*.txt)|*.mrc;*.txt|All files (*.*)|*.*",
            AddExtension = true,
            DefaultExt = extension.TrimStart('.'),
            OverwritePrompt = false
        };
        if (dialog.ShowDialog(this) != true)
            return;
        if (!IsManagedScriptPath(dialog.FileName, folder) || !IsSupportedScriptFile(dialog.FileName))
        {
            MessageBox.Show(this, "Choose a .mrc or .txt filename inside the TorreTia scripts folder.", "Script Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var target = dialog.FileName;
        if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            return;
        if (File.Exists(target))
        {
            MessageBox.Show(this, "A script with that filename already exists. Choose a different name.",
                "Script Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The third argument's meaning lies inside JsonFileSafety; this call moves source to
            // target.
            JsonFileSafety.MoveWithRetry(source, target, false);

            var settings = AppSettings.Instance;
            // RemoveAll returns how many entries matched the old name in any casing. More than
            // zero means the script was disabled, and the new name is added in its place.
            var wasDisabled = settings.DisabledScriptFiles.RemoveAll(f =>
                string.Equals(f, row.FileName, StringComparison.OrdinalIgnoreCase)) > 0;
            if (wasDisabled)
                settings.DisabledScriptFiles.Add(Path.GetFileName(target));
            // Saving is attempted even when nothing changed. The reload runs regardless, because
            // the file has already moved.
            var stateSaved = settings.TrySave();

            ReloadEveryNetwork();

            // Only a lost disabled state is reported, since an enabled script has nothing to carry
            // over.
            if (!stateSaved && wasDisabled)
            {
                MessageBox.Show(this, "The script was renamed, but TorreTia could not save its disabled state. It may be enabled after the next restart; disable it again once settings can be saved.",
                    "Script Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not rename the script:\n" + ex.Message,
                "Script Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Compares the extension without regard to case, so "A.MRC" passes while "a.mrc.bak" fails.
    /// </summary>
    private static bool IsSupportedScriptFile(string path)
    {
        var extension = Path.GetExtension(path);
        return string.Equals(extension, ".mrc", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keep browse flexibility but restrict destinations to the active profile's
    /// scripts directory, avoiding overwrites through ../ traversal.
    /// </summary>
    private static bool IsManagedScriptPath(string path, string folder)
    {
        // Accepts only files placed directly in the folder. With folder C:\S, the path C:\S\x.mrc
        // passes, while C:\S\..\x.mrc resolves to parent C:\ and fails, as does C:\S\sub\x.mrc.
        // Trailing separators are trimmed on both sides before the case-insensitive comparison.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        var expected = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // GetDirectoryName returns null for a root path, which is rejected.
        return directory is not null && string.Equals(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a plain-text report from per-network script metadata only: counts, names, statuses
    /// and error strings. No file contents are read. The version line is taken from this assembly
    /// at run time.
    /// </summary>
    private string BuildCompatibilityReportText()
    {
        var version = typeof(ScriptManagerWindow).Assembly.GetName().Version;
        var text = new System.Text.StringBuilder();
        text.AppendLine("TorreTia Script Compatibility Report");
        text.AppendLine($"Generated: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        text.AppendLine($"TorreTia assembly: {version}");
        text.AppendLine("Privacy: no script source, chat text, passwords, channel keys, account tokens or credentials are included.");
        text.AppendLine();
        text.AppendLine("Supported event bridge:");
        text.AppendLine("TEXT, ACTION, NOTICE, JOIN, PART, KICK, NICK, QUIT, TOPIC, RAWMODE, OP, DEOP, VOICE, DEVOICE, BAN, UNBAN, INVITE, CTCP, CTCPREPLY");
        text.AppendLine();

        foreach (var network in _mainViewModel.NetworkGroups.SelectMany(g => g.Networks))
        {
            var scripts = network.ScriptManager.LoadedScripts;
            // The counts can overlap: a disabled script with an error counts as both disabled and
            // error, while enabled/clean excludes any script with an error.
            var errorCount = scripts.Count(x => x.Error != null);
            var enabledCount = scripts.Count(x => x.Enabled && x.Error == null);
            text.AppendLine($"Network: {network.DisplayLabel}");
            text.AppendLine($"Scripts: {scripts.Count} total, {enabledCount} enabled/clean, {scripts.Count(x => !x.Enabled)} disabled, {errorCount} error(s)");
            foreach (var script in scripts)
            {
                // An error takes precedence over the enabled flag, in the same way as in the
                // merged list.
                var status = script.Error != null ? "ERROR" : script.Enabled ? "ENABLED" : "DISABLED";
                text.AppendLine($"  {script.FileName} | {status} | aliases={script.AliasCount} | events={script.EventCount}{(script.Error == null ? "" : " | error=" + script.Error)}");
            }
            text.AppendLine();
        }

        text.AppendLine("Notes:");
        text.AppendLine("- Variables are kept in memory. Hash tables can also be saved and loaded explicitly with the supported script commands.");
        text.AppendLine("- Some advanced mIRC features are intentionally outside TorreTia scripting support.");
        text.AppendLine("- This report describes loaded script metadata and TorreTia capabilities only; it never embeds script contents.");
        return text.ToString();
    }

    /// <summary>
    /// On success or failure the script summary line reports the result, and a failure also shows a
    /// message box.
    /// </summary>
    private void CopyCompatibilityReport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ClipboardReliability.SetText(BuildCompatibilityReportText());
            ScriptSummaryText.Text = "Compatibility report copied.";
        }
        catch (Exception ex)
        {
            ScriptSummaryText.Text = "Could not copy the compatibility report.";
            MessageBox.Show(this, "TorreTia couldn't copy the compatibility report.\n\n" + ex.Message, "Script Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Writes the same report text as the clipboard copy to a file chosen by the user.
    /// </summary>
    private void CompatibilityReport_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save Script Compatibility Report",
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            FileName = $"TorreTia-script-compatibility-{DateTime.Now:yyyyMMdd-HHmm}.txt"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            JsonFileSafety.WriteAllTextAtomic(dialog.FileName, BuildCompatibilityReportText(), new System.Text.UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not create the compatibility report:\n" + ex.Message, "Script Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Appends the current diagnostic filter settings and the visible rows to the compatibility
    /// report. Filter labels come from the selected ComboBoxItem content when present; otherwise
    /// the default wording stands in for each one.
    /// </summary>
    private string BuildTroubleshootingSnapshotText()
    {
        var visible = VisibleDiagnostics();
        var text = new System.Text.StringBuilder();
        text.Append(BuildCompatibilityReportText());
        text.AppendLine();
        text.AppendLine("Filtered Script Diagnostics");
        text.AppendLine($"Visible entries: {visible.Count} of {_allDiagnosticRows.Count}");
        text.AppendLine($"Network filter: {DiagnosticNetworkFilter?.SelectedItem as string ?? "All networks"}");
        text.AppendLine($"Kind filter: {(DiagnosticKindFilter?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "All diagnostics"}");
        text.AppendLine($"Time filter: {(DiagnosticTimeFilter?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "All session"}");
        text.AppendLine($"Order: {(DiagnosticOrderBox?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Newest first"}");
        // The search text is reported trimmed, or as "(none)" when empty or whitespace.
        text.AppendLine($"Search: {(string.IsNullOrWhiteSpace(DiagnosticSearchBox?.Text) ? "(none)" : DiagnosticSearchBox.Text.Trim())}");
        text.AppendLine("Privacy: diagnostics contain Script Manager metadata/errors only; script source, IRC chat, passwords, keys and account tokens are not added by this snapshot action.");
        text.AppendLine();
        foreach (var row in visible)
            text.AppendLine(row.CopyText);
        return text.ToString();
    }

    private void CopyTroubleshootingSnapshot_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ClipboardReliability.SetText(BuildTroubleshootingSnapshotText());
            DiagnosticSummaryText.Text = "Troubleshooting snapshot copied.";
        }
        catch (Exception ex)
        {
            DiagnosticSummaryText.Text = "Could not copy the troubleshooting snapshot.";
            MessageBox.Show(this, "TorreTia couldn't copy the troubleshooting snapshot.\n\n" + ex.Message, "Script Diagnostics", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Each assignment may raise that control's change handler. The final ApplyDiagnosticFilter
    /// call makes sure one pass runs with all the defaults in place. Index 0 on the network combo
    /// is "All networks".
    /// </summary>
    private void ResetDiagnosticFilters_Click(object sender, RoutedEventArgs e)
    {
        if (DiagnosticSearchBox is not null) DiagnosticSearchBox.Text = string.Empty;
        if (DiagnosticKindFilter is not null) DiagnosticKindFilter.SelectedIndex = 0;
        if (DiagnosticTimeFilter is not null) DiagnosticTimeFilter.SelectedIndex = 0;
        if (DiagnosticOrderBox is not null) DiagnosticOrderBox.SelectedIndex = 0;
        if (DiagnosticNetworkFilter is not null) DiagnosticNetworkFilter.SelectedIndex = 0;
        if (PauseDiagnosticsCheckBox is not null) PauseDiagnosticsCheckBox.IsChecked = false;
        ApplyDiagnosticFilter();
    }

    private void TroubleshootingSnapshot_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save Script Troubleshooting Snapshot",
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            FileName = $"TorreTia-script-troubleshooting-{DateTime.Now:yyyyMMdd-HHmm}.txt"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            JsonFileSafety.WriteAllTextAtomic(dialog.FileName, BuildTroubleshootingSnapshotText(), new System.Text.UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not create troubleshooting snapshot:\n" + ex.Message, "Script Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The folder is created if missing, then opened through the shell. Any failure is reported in
    /// a message box.
    /// </summary>
    private void OpenScriptsFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = ScriptManager.ScriptsFolder;
        try
        {
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "TorreTia could not open the scripts folder.\n\n" + ex.Message,
                "Open Folder Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Replaces the activity text with whatever snapshot the file log returns at this moment.
    /// </summary>
    private void ShowScriptActivity_Click(object sender, RoutedEventArgs e)
        => ScriptActivityText.Text = ScriptDiagnosticFileLog.GetActivitySnapshot();

    /// <summary>
    /// Reports pass or fail from the boolean returned by the logging test.
    /// </summary>
    private void TestScriptLogging_Click(object sender, RoutedEventArgs e)
    {
        var ok = ScriptDiagnosticFileLog.RunDiagnosticTest();
        ScriptActivityText.Text = ok
            ? "Logging test passed. A test entry was written to script-performance.log."
            : "Logging test failed. Check permissions for the TorreTia logs folder.";
    }

    /// <summary>
    /// The logs folder sits under the profile root and is created before it is opened through the
    /// shell.
    /// </summary>
    private void OpenScriptLogFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = Path.Combine(AppProfilePaths.RootPath, "logs");
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    /// <summary>
    /// _closed is set first so dispatcher callbacks that are already queued return early. The
    /// debounce timers are stopped so a pending tick cannot filter a closed window. The snapshot
    /// from ToArray is needed because UnsubscribeNetwork removes entries from the set being looped
    /// over.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        _scriptSearchDebounce.Stop();
        _diagnosticSearchDebounce.Stop();
        _mainViewModel.NetworkAdded -= MainViewModel_NetworkAdded;
        _mainViewModel.NetworkRemoving -= MainViewModel_NetworkRemoving;
        foreach (var network in _subscribedNetworks.ToArray())
            UnsubscribeNetwork(network);
        base.OnClosed(e);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Opens the users window modally, owned by this window.
    /// </summary>
    private void ScriptUsers_Click(object sender, RoutedEventArgs e)
    {
        var w = new ScriptUsersWindow { Owner = this };
        w.ShowDialog();
    }
}
