/*
 * Searches chat messages from three sources with one set of filters: live buffer scrollback, the
 * activity history store, and per-buffer .log files under the configured log folder. It keeps one
 * row per message and shows at most the newest MaxResults matches. Each search first reads the
 * filter controls and a copy of scrollback on the UI thread, then does the scanning on a
 * thread-pool task. A version counter and a CancellationTokenSource let a newer search or a closed
 * window discard older results. Saved presets and a ten-entry recent list are stored through
 * MessageSearchPresetService and can refill the filters and rerun the search. A selected result
 * can be opened in the main window, copied, shown with its surrounding messages, used to open a
 * user history window, or exported with the other results to CSV.
 */
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace TorreTia.App.Views
{
    public partial class MessageSearchWindow : Window
    {
        /// <summary>
        /// One normalized result from any source. Timestamp is the real instant, used for sorting,
        /// the date filter and DedupKey. Time is only the display string in the configured time
        /// zone. Source is "Scrollback", "History" or "Log", and SourcePriority uses it to pick
        /// between duplicates.
        /// </summary>
        private sealed record SearchRow(
            DateTimeOffset Timestamp,
            string Time,
            string Network,
            string NetworkHost,
            string Buffer,
            string Type,
            string Nick,
            string Text,
            string Source,
            bool IsMention);

        /// <summary>
        /// A stored filter set from the recent list. Display is the one-line summary from
        /// BuildRecentDisplay; the other fields hold the raw control values that ApplyRecent puts
        /// back.
        /// </summary>
        private sealed record RecentSearch(
            string Display,
            string Words,
            string Network,
            string Buffer,
            string Nick,
            string When,
            string Type);

        /// <summary>
        /// Output of ComputeSearch. MatchCount counts every unique match, so it can exceed
        /// Results.Count when more than MaxResults matched.
        /// </summary>
        private sealed record SearchComputation(
            List<SearchRow> Results,
            int MatchCount,
            bool LogScanLimitReached);

        /// <summary>
        /// The shared view model. It supplies networks, buffers and current nicks, and it raises
        /// the network add and remove events this window listens to.
        /// </summary>
        private readonly MainViewModel _viewModel;
        private readonly List<RecentSearch> _recentSearches = [];
        /// <summary>
        /// One token source per kind of background work. Starting a new request cancels and
        /// replaces the field, and only the run that still owns the field sets it back to null.
        /// </summary>
        private CancellationTokenSource? _searchCancellation;
        private CancellationTokenSource? _contextCancellation;
        private CancellationTokenSource? _exportCancellation;
        /// <summary>
        /// Incremented on every search. A finished run shows its results only if this still equals
        /// the version it captured.
        /// </summary>
        private int _searchVersion;
        private int _exportVersion;
        /// <summary>
        /// Set in the Closed handler. Continuations that resume after an await check it before
        /// touching any control.
        /// </summary>
        private bool _isClosed;
        /// <summary>
        /// Limit on rows kept and displayed. The status line reports the full match count when it
        /// is larger.
        /// </summary>
        private const int MaxResults = 2000;
        /// <summary>
        /// Total number of .log files opened per search, counted across all network folders.
        /// </summary>
        private const int MaxLogFilesPerSearch = 20000;
        /// <summary>
        /// Parses a log line as a bracketed timestamp, an optional "nick: " prefix and the rest as
        /// text. The nick group takes everything before the first ": " that has no colon in it. A
        /// line without such a prefix gets an empty nick and all of it as text.
        /// </summary>
        private static readonly Regex LogLineRegex = new(
            @"^\[(?<time>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})\] (?:(?<nick>[^:]+): )?(?<text>.*)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The selected result row, or null when nothing is selected.
        /// </summary>
        private SearchRow? Selected => ResultsList.SelectedItem as SearchRow;

        /// <summary>
        /// InitializeComponent must run before PopulateNetworks and the preset and recent loading,
        /// because those fill controls. The first search waits until Loaded, so values set by the
        /// other constructor are already in place when it runs.
        /// </summary>
        public MessageSearchWindow(MainViewModel viewModel)
        {
            // Kept for the window's lifetime. The event subscriptions below are removed again in
            // the Closed handler.
            _viewModel = viewModel;
            InitializeComponent();
            WindowPlacementService.Attach(this, "MessageSearch");
            PopulateNetworks();

            _viewModel.NetworkAdded += MainViewModel_NetworkAdded;
            _viewModel.NetworkRemoving += MainViewModel_NetworkRemoving;
            RefreshPresets();
            LoadRecentSearches();
            Loaded += MessageSearchWindow_Loaded;
            Closed += MessageSearchWindow_Closed;
        }

        /// <summary>
        /// The initial load task is passed to TaskReliability.Observe rather than awaited, because
        /// this handler is synchronous.
        /// </summary>
        private void MessageSearchWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            TaskReliability.Observe(InitialLoadAsync(), "Message Search initial load");
        }

        /// <summary>
        /// _isClosed is set first so that pending continuations bail out. All three kinds of
        /// background work are then cancelled, and the view model events are unhooked so the view
        /// model no longer references this window.
        /// </summary>
        private void MessageSearchWindow_Closed(object? sender, EventArgs e)
        {
            _isClosed = true;
            Loaded -= MessageSearchWindow_Loaded;
            Closed -= MessageSearchWindow_Closed;
            _searchCancellation?.Cancel();
            _searchCancellation = null;
            _contextCancellation?.Cancel();
            _contextCancellation = null;
            _exportCancellation?.Cancel();
            _exportCancellation = null;
            _viewModel.NetworkAdded -= MainViewModel_NetworkAdded;
            _viewModel.NetworkRemoving -= MainViewModel_NetworkRemoving;
            _recentSearches.Clear();
            _presets.Clear();
        }

        /// <summary>
        /// The initial search is not added to the recent list. Focus is set only if the window is
        /// still open after the await.
        /// </summary>
        private async Task InitialLoadAsync()
        {
            await RunSearchAsync(recordRecent: false);
            if (!_isClosed) SearchBox.Focus();
        }

        /// <summary>
        /// Chains to the main constructor and then prefills the filters before Loaded starts the
        /// first search. The network is selected only if it is already in the list; otherwise the
        /// box stays on "All networks".
        /// </summary>
        public MessageSearchWindow(MainViewModel viewModel, string? networkName, string? buffer, string? nick = null, string? words = null)
            : this(viewModel)
        {
            if (!string.IsNullOrWhiteSpace(networkName) && NetworkBox.Items.Contains(networkName))
                NetworkBox.SelectedItem = networkName;
            if (!string.IsNullOrWhiteSpace(buffer)) BufferBox.Text = buffer;
            if (!string.IsNullOrWhiteSpace(nick)) NickBox.Text = nick;
            if (!string.IsNullOrWhiteSpace(words)) SearchBox.Text = words;
        }

        /// <summary>
        /// Replaced as a whole by RefreshPresets. Edits are made on cloned copies, so this list is
        /// unchanged if saving fails.
        /// </summary>
        private List<MessageSearchPreset> _presets = [];
        private MessageSearchPreset? SelectedPreset => PresetBox.SelectedItem as MessageSearchPreset;

        /// <summary>
        /// Reloads the presets from storage and rebinds the box. If selectName is given, it is
        /// matched case-insensitively; when no preset matches, nothing is selected and the buttons
        /// are disabled.
        /// </summary>
        private void RefreshPresets(string? selectName = null)
        {
            _presets = MessageSearchPresetService.Load();
            PresetBox.ItemsSource = null;
            PresetBox.ItemsSource = _presets;
            if (!string.IsNullOrWhiteSpace(selectName))
            {
                PresetBox.SelectedItem = _presets.FirstOrDefault(p =>
                    p.Name.Equals(selectName, StringComparison.OrdinalIgnoreCase));
            }
            UpdatePresetButtons();
        }

        private void PresetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePresetButtons();
        }

        /// <summary>
        /// Load, update and delete each need a selected preset.
        /// </summary>
        private void UpdatePresetButtons()
        {
            var selected = SelectedPreset is not null;
            LoadPresetButton.IsEnabled = selected;
            UpdatePresetButton.IsEnabled = selected;
            DeletePresetButton.IsEnabled = selected;
        }

        /// <summary>
        /// Builds a preset from the current controls, trimming the text. When a combo box has no
        /// selection, the default label is stored in its place.
        /// </summary>
        private MessageSearchPreset CapturePreset(string name)
        {
            return new MessageSearchPreset
            {
                Name = name.Trim(),
                Words = SearchBox.Text.Trim(),
                Network = (NetworkBox.SelectedItem?.ToString() ?? "All networks"),
                Buffer = BufferBox.Text.Trim(),
                Nick = NickBox.Text.Trim(),
                When = (DateBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Any time",
                Type = (TypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All",
            };
        }

        /// <summary>
        /// Applies the preset and searches at once; this search is recorded in the recent list.
        /// </summary>
        private async void LoadPreset_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPreset is not { } preset) return;
            ApplyPreset(preset);
            await RunSearchAsync(recordRecent: true);
        }

        /// <summary>
        /// Null fields become empty text. A stored network that is no longer in the list falls back
        /// to "All networks".
        /// </summary>
        private void ApplyPreset(MessageSearchPreset preset)
        {
            SearchBox.Text = preset.Words ?? "";
            BufferBox.Text = preset.Buffer ?? "";
            NickBox.Text = preset.Nick ?? "";
            NetworkBox.SelectedItem = NetworkBox.Items.Cast<object?>()
                .FirstOrDefault(i => string.Equals(i?.ToString(), preset.Network, StringComparison.OrdinalIgnoreCase)) ?? "All networks";
            SelectComboItemByText(DateBox, preset.When, "Any time");
            SelectComboItemByText(TypeBox, preset.Type, "All");
        }

        /// <summary>
        /// Finds the ComboBoxItem whose content matches wanted, ignoring case, and tries fallback
        /// if there is none. If neither is present, the current selection stays as it is.
        /// </summary>
        private static void SelectComboItemByText(ComboBox box, string wanted, string fallback)
        {
            var item = box.Items.Cast<object?>()
                .OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(i.Content?.ToString(), wanted, StringComparison.OrdinalIgnoreCase))
                ?? box.Items.Cast<object?>().OfType<ComboBoxItem>()
                    .FirstOrDefault(i => string.Equals(i.Content?.ToString(), fallback, StringComparison.OrdinalIgnoreCase));
            if (item is not null) box.SelectedItem = item;
        }

        /// <summary>
        /// A cancelled prompt or a blank name stops here. A name that already exists, compared
        /// without case, asks before the old preset is replaced.
        /// </summary>
        private void SavePresetAs_Click(object sender, RoutedEventArgs e)
        {
            var prompt = new SimplePromptWindow("Save Message Search", "Name this saved search:", "")
            {
                Owner = this,
            };
            if (prompt.ShowDialog() != true || string.IsNullOrWhiteSpace(prompt.Value))
                return;

            var name = prompt.Value.Trim();
            // Edits a cloned list so that _presets stays intact if TrySave fails.
            var next = _presets.Select(p => p.Clone()).ToList();
            var existing = next.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                if (MessageBox.Show(this, $"A saved search named '{name}' already exists. Replace it?", "Message Search",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                next.Remove(existing);
            }
            next.Add(CapturePreset(name));
            SavePresets(next, name, $"Saved search '{name}'.");
        }

        /// <summary>
        /// Overwrites the selected preset with the current filters and keeps its name. It returns
        /// quietly if the name is no longer in the list.
        /// </summary>
        private void UpdatePreset_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPreset is not { } selected) return;
            var name = selected.Name;
            var next = _presets.Select(p => p.Clone()).ToList();
            var index = next.FindIndex(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return;
            next[index] = CapturePreset(name);
            SavePresets(next, name, $"Updated saved search '{name}'.");
        }

        /// <summary>
        /// Asks for confirmation first, then writes the remaining cloned presets straight through
        /// TrySave without re-sorting them. The list reloads only on success.
        /// </summary>
        private void DeletePreset_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPreset is not { } selected) return;
            if (MessageBox.Show(this, $"Delete the saved search '{selected.Name}'?", "Message Search",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            var next = _presets.Where(p => !p.Name.Equals(selected.Name, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Clone())
                .ToList();
            if (!MessageSearchPresetService.TrySave(next))
            {
                StatusText.Text = "Could not delete the saved search; the existing saved searches were kept.";
                MessageBox.Show(this, "TorreTia could not save the updated saved-search list. Your existing saved searches were kept unchanged.",
                    "Message Search", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            RefreshPresets();
            StatusText.Text = $"Deleted saved search '{selected.Name}'.";
        }

        /// <summary>
        /// Sorts by name, ignoring case, before saving. Only after a successful save does it reload
        /// from storage and reselect the named preset; on failure the in-memory list and selection
        /// are left unchanged.
        /// </summary>
        private void SavePresets(List<MessageSearchPreset> candidate, string selectedName, string status)
        {
            var ordered = candidate.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
            if (!MessageSearchPresetService.TrySave(ordered))
            {
                StatusText.Text = "Could not save the saved-search change; the existing saved searches were kept.";
                MessageBox.Show(this, "TorreTia could not save this saved-search change. The previous saved-search file was kept unchanged.",
                    "Message Search", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            RefreshPresets(selectedName);
            StatusText.Text = status;
        }


        private RecentSearch? SelectedRecent => RecentBox.SelectedItem as RecentSearch;

        /// <summary>
        /// Rebuilds the recent list from storage and recomputes each display line. Load stays
        /// disabled until the user picks an entry.
        /// </summary>
        private void LoadRecentSearches()
        {
            _recentSearches.Clear();
            foreach (var recent in MessageSearchPresetService.LoadRecent())
            {
                _recentSearches.Add(new RecentSearch(
                    BuildRecentDisplay(recent.Words, recent.Network, recent.Buffer, recent.Nick, recent.When, recent.Type),
                    recent.Words,
                    recent.Network,
                    recent.Buffer,
                    recent.Nick,
                    recent.When,
                    recent.Type));
            }

            RecentBox.ItemsSource = null;
            RecentBox.ItemsSource = _recentSearches;
            LoadRecentButton.IsEnabled = false;
        }

        private void RecentBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadRecentButton.IsEnabled = SelectedRecent is not null;
        }

        /// <summary>
        /// An empty list only updates the status. The confirmation dialog defaults to No.
        /// </summary>
        private void ClearRecent_Click(object sender, RoutedEventArgs e)
        {
            if (_recentSearches.Count == 0)
            {
                StatusText.Text = "Recent search history is already empty.";
                return;
            }

            var answer = MessageBox.Show(
                this,
                "Clear all recent Message Search entries?\n\nSaved searches and message history are not deleted.",
                "Clear Recent Searches",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes) return;

            // The in-memory list is cleared only after the stored history has been cleared.
            if (!MessageSearchPresetService.TryClearRecent())
            {
                StatusText.Text = "TorreTia could not clear recent search history.";
                return;
            }

            _recentSearches.Clear();
            RecentBox.ItemsSource = null;
            RecentBox.ItemsSource = _recentSearches;
            LoadRecentButton.IsEnabled = false;
            StatusText.Text = "Recent search history cleared.";
        }

        /// <summary>
        /// Applies the recent entry and searches again. RecordRecentSearch then moves that entry to
        /// the top.
        /// </summary>
        private async void LoadRecent_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedRecent is not { } recent) return;
            ApplyRecent(recent);
            await RunSearchAsync(recordRecent: true);
        }

        /// <summary>
        /// Same as ApplyPreset, except recent fields are used without null fallbacks.
        /// </summary>
        private void ApplyRecent(RecentSearch recent)
        {
            SearchBox.Text = recent.Words;
            BufferBox.Text = recent.Buffer;
            NickBox.Text = recent.Nick;
            NetworkBox.SelectedItem = NetworkBox.Items.Cast<object?>()
                .FirstOrDefault(i => string.Equals(i?.ToString(), recent.Network, StringComparison.OrdinalIgnoreCase)) ?? "All networks";
            SelectComboItemByText(DateBox, recent.When, "Any time");
            SelectComboItemByText(TypeBox, recent.Type, "All");
        }

        /// <summary>
        /// Does not record a search in which every filter is at its default. Any entry with all six
        /// fields equal, ignoring case, is removed and the new one is put first, so repeating a
        /// search moves it to the top instead of duplicating it. The list is capped at ten. The
        /// in-memory list changes only if saving succeeds.
        /// </summary>
        private void RecordRecentSearch(string words, string network, string buffer, string nick, string when, string type)
        {
            var isEmptyDefault = string.IsNullOrWhiteSpace(words) &&
                                 string.IsNullOrWhiteSpace(buffer) &&
                                 string.IsNullOrWhiteSpace(nick) &&
                                 network.Equals("All networks", StringComparison.OrdinalIgnoreCase) &&
                                 when.Equals("Any time", StringComparison.OrdinalIgnoreCase) &&
                                 type.Equals("All", StringComparison.OrdinalIgnoreCase);
            if (isEmptyDefault) return;

            var display = BuildRecentDisplay(words, network, buffer, nick, when, type);
            var next = _recentSearches.ToList();
            next.RemoveAll(r => r.Words.Equals(words, StringComparison.OrdinalIgnoreCase) &&
                                r.Network.Equals(network, StringComparison.OrdinalIgnoreCase) &&
                                r.Buffer.Equals(buffer, StringComparison.OrdinalIgnoreCase) &&
                                r.Nick.Equals(nick, StringComparison.OrdinalIgnoreCase) &&
                                r.When.Equals(when, StringComparison.OrdinalIgnoreCase) &&
                                r.Type.Equals(type, StringComparison.OrdinalIgnoreCase));
            next.Insert(0, new RecentSearch(display, words, network, buffer, nick, when, type));
            // With ten stored entries plus the new one, the count is eleven and the last entry is
            // dropped.
            if (next.Count > 10) next.RemoveRange(10, next.Count - 10);
            if (!MessageSearchPresetService.TrySaveRecent(next.Select(r => new MessageSearchRecent
            {
                Words = r.Words,
                Network = r.Network,
                Buffer = r.Buffer,
                Nick = r.Nick,
                When = r.When,
                Type = r.Type,
            })))
            {
                return;
            }

            _recentSearches.Clear();
            _recentSearches.AddRange(next);
            RecentBox.ItemsSource = null;
            RecentBox.ItemsSource = _recentSearches;
            RecentBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Joins only the non-default parts with " · ". For example, words hello, buffer #chan and
        /// type Links give "\"hello\" · #chan · Links". When everything is default the result is
        /// empty, but RecordRecentSearch never stores that case.
        /// </summary>
        private static string BuildRecentDisplay(string words, string network, string buffer, string nick, string when, string type)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(words)) parts.Add($"\"{words}\"");
            if (!string.IsNullOrWhiteSpace(buffer)) parts.Add(buffer);
            if (!string.IsNullOrWhiteSpace(nick)) parts.Add($"nick:{nick}");
            if (!network.Equals("All networks", StringComparison.OrdinalIgnoreCase)) parts.Add(network);
            if (!type.Equals("All", StringComparison.OrdinalIgnoreCase)) parts.Add(type);
            if (!when.Equals("Any time", StringComparison.OrdinalIgnoreCase)) parts.Add(when);
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// A new network only needs the network choices rebuilt.
        /// </summary>
        private void MainViewModel_NetworkAdded(NetworkViewModel network)
        {
            RefreshNetworkChoicesAfterChange();
        }

        /// <summary>
        /// Passes the departing network as exclude so that it is left out of the rebuilt list.
        /// </summary>
        private void MainViewModel_NetworkRemoving(NetworkViewModel network)
        {
            RefreshNetworkChoicesAfterChange(network);
        }

        /// <summary>
        /// Does nothing once the window is closed or the dispatcher is shutting down. A call from
        /// another thread is queued onto the UI thread. It keeps the current network choice if that
        /// name still exists, and it cancels any running search and context lookup, since their
        /// results may refer to the old network list.
        /// </summary>
        private void RefreshNetworkChoicesAfterChange(NetworkViewModel? exclude = null)
        {
            if (_isClosed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => RefreshNetworkChoicesAfterChange(exclude));
                return;
            }

            var current = (NetworkBox.SelectedItem ?? "All networks").ToString() ?? "All networks";
            PopulateNetworks(current, exclude);
            _searchCancellation?.Cancel();
            _contextCancellation?.Cancel();
            StatusText.Text = "Network list changed. Search again to refresh results.";
        }

        /// <summary>
        /// "All networks" is always item 0; Escape and Clear rely on that when they set
        /// SelectedIndex to 0. Retired networks and blank names are skipped, names are deduplicated
        /// ignoring case, and the rest are sorted. The preferred name is reselected if present,
        /// otherwise "All networks".
        /// </summary>
        private void PopulateNetworks(string? preferred = null, NetworkViewModel? exclude = null)
        {
            var wanted = string.IsNullOrWhiteSpace(preferred) ? "All networks" : preferred;
            NetworkBox.Items.Clear();
            NetworkBox.Items.Add("All networks");
            foreach (var network in _viewModel.NetworkGroups.SelectMany(g => g.Networks)
                .Where(n => n != exclude && !n.IsRetired)
                .Select(n => n.Profile.Name).Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n))
            {
                NetworkBox.Items.Add(network);
            }
            NetworkBox.SelectedItem = NetworkBox.Items.Cast<object?>()
                .FirstOrDefault(i => string.Equals(i?.ToString(), wanted, StringComparison.OrdinalIgnoreCase)) ?? "All networks";
        }

        /// <summary>
        /// Ctrl+F focuses and selects the search box. Escape resets all filters and searches again,
        /// but only when some filter is not at its default; otherwise the key is left unhandled.
        /// </summary>
        private async void MessageSearchWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                SearchBox.Focus();
                SearchBox.SelectAll();
                return;
            }

            if (e.Key == Key.Escape &&
                (!string.IsNullOrWhiteSpace(SearchBox.Text) ||
                 !string.IsNullOrWhiteSpace(BufferBox.Text) ||
                 !string.IsNullOrWhiteSpace(NickBox.Text) ||
                 NetworkBox.SelectedIndex > 0 ||
                 DateBox.SelectedIndex > 0 ||
                 TypeBox.SelectedIndex > 0))
            {
                e.Handled = true;
                SearchBox.Clear();
                BufferBox.Clear();
                NickBox.Clear();
                NetworkBox.SelectedIndex = 0;
                DateBox.SelectedIndex = 0;
                TypeBox.SelectedIndex = 0;
                await RunSearchAsync(recordRecent: false);
                SearchBox.Focus();
            }
        }

        /// <summary>
        /// A search started by the button is recorded in the recent list.
        /// </summary>
        private async void Search_Click(object sender, RoutedEventArgs e) => await RunSearchAsync(recordRecent: true);
        /// <summary>
        /// Enter in the search box searches and records, the same as the Search button.
        /// </summary>
        private async void SearchBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) await RunSearchAsync(recordRecent: true); }
        /// <summary>
        /// Resets every filter to its default, including item 0 of each combo box, then searches
        /// without recording.
        /// </summary>
        private async void Clear_Click(object sender, RoutedEventArgs e)
        {
            SearchBox.Clear(); BufferBox.Clear(); NickBox.Clear();
            NetworkBox.SelectedIndex = 0; DateBox.SelectedIndex = 0; TypeBox.SelectedIndex = 0;
            await RunSearchAsync(recordRecent: false);
        }

        /// <summary>
        /// Builds a lookup key from the trimmed, lowercased name and host. For example, " Net " and
        /// "Irc.Host" become "net|irc.host".
        /// </summary>
        private static string NetworkNickKey(string networkName, string networkHost)
            => $"{networkName.Trim().ToLowerInvariant()}|{networkHost.Trim().ToLowerInvariant()}";

        /// <summary>
        /// Returns "" when the network is unknown. IsMention then skips the nick test and relies on
        /// highlight words only.
        /// </summary>
        private static string CurrentNickFor(
            IReadOnlyDictionary<string, string> currentNicks,
            string networkName,
            string networkHost)
            => currentNicks.TryGetValue(NetworkNickKey(networkName, networkHost), out var nick) ? nick : "";

        /// <summary>
        /// Runs on the UI thread so that the background search never reads view model collections.
        /// Formatting is stripped before the mention test and the stored text. A line counts as a
        /// mention if it was already flagged or if IsMention matches.
        /// </summary>
        private List<SearchRow> SnapshotScrollback(IReadOnlyDictionary<string, string> currentNicks)
        {
            var results = new List<SearchRow>();
            foreach (var group in _viewModel.NetworkGroups)
                foreach (var network in group.Networks)
                {
                    var currentNick = CurrentNickFor(currentNicks, network.Profile.Name, network.Profile.Host);
                    foreach (var buffer in network.Buffers)
                        foreach (var line in buffer.Messages)
                        {
                            var clean = MircTextFormatter.StripFormatting(line.Text);
                            var mention = line.IsMentionForPreview || IsMention(line.Kind, clean, currentNick);
                            results.Add(ToRow(line.Timestamp, network.Profile.Name, network.Profile.Host, buffer.Name,
                                KindLabel(line.Kind, clean), line.Sender, clean, "Scrollback", mention));
                        }
                }
            return results;
        }

        /// <summary>
        /// Every control value, the current nicks and the scrollback copy are read here on the UI
        /// thread before the work moves to Task.Run. Any pending context lookup is cancelled as
        /// well.
        /// </summary>
        private async Task RunSearchAsync(bool recordRecent = true)
        {
            if (_isClosed) return;
            _contextCancellation?.Cancel();
            var term = SearchBox.Text.Trim();
            var bufferFilter = BufferBox.Text.Trim();
            var nickFilter = NickBox.Text.Trim();
            var networkFilter = (NetworkBox.SelectedItem?.ToString() ?? "All networks");
            var typeFilter = (TypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All";
            var whenChoice = (DateBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Any time";
            var since = ResolveSince(whenChoice);
            // Networks that share a name and host collapse to one key, and the first one's current
            // nick is used. A null nick becomes "".
            var currentNicks = _viewModel.NetworkGroups
                .SelectMany(g => g.Networks)
                .GroupBy(n => NetworkNickKey(n.Profile.Name, n.Profile.Host), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Client.CurrentNick ?? "", StringComparer.OrdinalIgnoreCase);
            var live = SnapshotScrollback(currentNicks);
            // Cancels the previous search before creating its own source. Together with the
            // version number, this makes only the latest run show results.
            _searchCancellation?.Cancel();
            var cancellation = _searchCancellation = new CancellationTokenSource();
            var version = ++_searchVersion;
            StatusText.Text = "Searching local history and logs...";
            // Clears the old results while searching. Export also finds nothing to export until
            // new results arrive.
            ResultsList.ItemsSource = null;
            try
            {
                var computation = await Task.Run(() => ComputeSearch(
                    live,
                    currentNicks,
                    term,
                    networkFilter,
                    bufferFilter,
                    nickFilter,
                    typeFilter,
                    since,
                    cancellation.Token),
                    cancellation.Token);
                // Results are dropped if the window closed, the run was cancelled, or a newer
                // search started.
                if (_isClosed || cancellation.IsCancellationRequested || version != _searchVersion) return;
                ResultsList.ItemsSource = computation.Results;
                EmptyStatePanel.Visibility = computation.Results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                var warning = computation.LogScanLimitReached
                    ? $" · log scan stopped after {MaxLogFilesPerSearch:N0} files"
                    : "";
                // Matches beyond MaxResults switch to a message that reports the number shown
                // against the total.
                StatusText.Text = computation.MatchCount <= MaxResults
                    ? $"{computation.MatchCount:N0} matches · newest first · click a column heading to sort{warning}"
                    : $"Showing {MaxResults:N0} of {computation.MatchCount:N0} matches (newest first). Click Date / time to reverse the order.{warning}";
                // Only a search that finished and displayed its results is added to the recent
                // list.
                if (recordRecent) RecordRecentSearch(term, networkFilter, bufferFilter, nickFilter, whenChoice, typeFilter);
            }
            catch (OperationCanceledException)
            {
                // Superseded by a newer search or cancelled when the window closed.
            }
            catch (Exception ex)
            {
                // Failures from superseded runs or after closing are ignored silently; the current
                // run logs the error and shows the empty state.
                if (_isClosed || version != _searchVersion) return;
                ErrorLogService.Write("Message Search", ex);
                StatusText.Text = "TorreTia couldn't search local message history right now.";
                EmptyStatePanel.Visibility = Visibility.Visible;
            }
            finally
            {
                // Clears the field only if no newer search has replaced it. This source is always
                // disposed.
                if (_searchCancellation == cancellation) _searchCancellation = null;
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Runs off the UI thread and uses only its arguments and static services. Scrollback and
        /// history matches are merged first, keeping one row per DedupKey with the lowest
        /// SourcePriority, so scrollback beats history. Log files are then scanned, keeping only
        /// the newest MaxResults rows, and finally log rows that closely repeat a kept scrollback
        /// or history row are removed.
        /// </summary>
        private static SearchComputation ComputeSearch(
            List<SearchRow> live,
            IReadOnlyDictionary<string, string> currentNicks,
            string term,
            string networkFilter,
            string bufferFilter,
            string nickFilter,
            string typeFilter,
            DateTimeOffset? since,
            CancellationToken cancellationToken)
        {
            var preferredMatches = new Dictionary<string, SearchRow>(StringComparer.Ordinal);

            foreach (var row in live)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!Matches(row, term, networkFilter, bufferFilter, nickFilter, typeFilter, since)) continue;
                var key = DedupKey(row);
                if (!preferredMatches.TryGetValue(key, out var existing) || SourcePriority(row) < SourcePriority(existing))
                    preferredMatches[key] = row;
            }

            // Called once per stored history entry. An unknown kind string is treated as Status,
            // and mentions are worked out from the current nick of the entry's network.
            TorreTia.App.Services.ActivityHistoryService.VisitAll(entry =>
            {
                var kind = Enum.TryParse<MessageKind>(entry.Kind, out var parsed) ? parsed : MessageKind.Status;
                var candidate = ToRow(
                    entry.Timestamp,
                    entry.NetworkName,
                    entry.NetworkHost,
                    entry.Buffer,
                    KindLabel(kind, entry.Text),
                    entry.Sender,
                    entry.Text,
                    "History",
                    IsMention(kind, entry.Text, CurrentNickFor(currentNicks, entry.NetworkName, entry.NetworkHost)));
                if (!Matches(candidate, term, networkFilter, bufferFilter, nickFilter, typeFilter, since)) return;
                var key = DedupKey(candidate);
                if (!preferredMatches.TryGetValue(key, out var existing) || SourcePriority(candidate) < SourcePriority(existing))
                    preferredMatches[key] = candidate;
            }, cancellationToken);

            // Counts unique scrollback and history matches. Log matches not already present add to
            // it below.
            var matchCount = preferredMatches.Count;
            // A min-heap keyed by UTC ticks. Once it holds more than MaxResults rows, the oldest
            // row is dequeued, so the newest MaxResults rows remain.
            var newest = new PriorityQueue<SearchRow, long>();
            var retainedKeys = new HashSet<string>(StringComparer.Ordinal);

            // retainedKeys stops the same key from being queued twice. An evicted row's key is
            // released, so a later row with that key can enter again.
            void RetainNewest(SearchRow row)
            {
                var key = DedupKey(row);
                if (!retainedKeys.Add(key)) return;

                newest.Enqueue(row, row.Timestamp.UtcDateTime.Ticks);
                // With MaxResults rows held, a newer row raises the count to MaxResults + 1 and
                // the oldest is evicted.
                if (newest.Count <= MaxResults) return;
                var evicted = newest.Dequeue();
                retainedKeys.Remove(DedupKey(evicted));
            }
            foreach (var row in preferredMatches.Values)
            {
                cancellationToken.ThrowIfCancellationRequested();
                RetainNewest(row);
            }

            // The log folder has one subfolder per network and one .log file per buffer. A folder
            // that cannot be listed is skipped.
            var maxLogFilesPerSearch = MaxLogFilesPerSearch;
            var logRoot = AppSettings.Instance.LogFolder;
            var logFilesScanned = 0;
            var logScanLimitReached = false;
            if (Directory.Exists(logRoot))
            {
                foreach (var networkFolder in Directory.EnumerateDirectories(logRoot))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var network = Path.GetFileName(networkFolder);
                    IEnumerable<string> files;
                    try { files = Directory.EnumerateFiles(networkFolder, "*.log"); }
                    catch (IOException) { continue; }
                    catch (UnauthorizedAccessException) { continue; }

                    foreach (var path in files)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // The counter is incremented before the check, so at most
                        // MaxLogFilesPerSearch files are read. Opening one more sets the flag and
                        // ends the scan, and the outer loop then stops too.
                        if (++logFilesScanned > maxLogFilesPerSearch)
                        {
                            logScanLimitReached = true;
                            break;
                        }
                        var buffer = Path.GetFileNameWithoutExtension(path);
                        try
                        {
                            foreach (var line in LoggingService.ReadLines(path))
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                var match = LogLineRegex.Match(line);
                                if (!match.Success ||
                                    !DateTime.TryParseExact(match.Groups["time"].Value,
                                        "yyyy-MM-dd HH:mm:ss",
                                        System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.AssumeLocal,
                                        out var localTime))
                                {
                                    continue;
                                }

                                // Log timestamps have no offset and only whole seconds, and they
                                // are read as local time.
                                var stamp = new DateTimeOffset(localTime);
                                var nick = match.Groups["nick"].Value;
                                var text = match.Groups["text"].Value;
                                // The folder name fills both Network and NetworkHost. Log rows are
                                // typed "Log" and never count as mentions.
                                var row = ToRow(stamp, network, network, buffer, "Log", nick, text, "Log", false);
                                if (!Matches(row, term, networkFilter, bufferFilter, nickFilter, typeFilter, since)) continue;
                                // Skip log lines already matched from scrollback or history.
                                var key = DedupKey(row);
                                // Only identical keys are skipped here. Because the host of a log
                                // row is the folder name, a log copy of a live message can still
                                // differ from it; the near-duplicate filter below handles that.
                                if (preferredMatches.ContainsKey(key)) continue;
                                matchCount++;
                                RetainNewest(row);
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                        catch (InvalidDataException) { /* Skip one damaged log file; other archives remain readable. */ }
                    }

                    if (logScanLimitReached) break;
                }
            }

            // Newest first, the order the status text promises.
            var results = newest.UnorderedItems.Select(item => item.Element).OrderByDescending(r => r.Timestamp).ToList();
            var primary = results.Where(r => r.Source != "Log").ToList();
            // Drops a log row when a kept scrollback or history row has the same network, buffer
            // and nick (ignoring case), the same text, and a timestamp within two seconds. For
            // example, a scrollback row at 12:00:00.8 hides a log row at 12:00:00.
            var finalResults = results.Where(r => r.Source != "Log" || !primary.Any(other =>
                    other.Network.Equals(r.Network, StringComparison.OrdinalIgnoreCase) &&
                    other.Buffer.Equals(r.Buffer, StringComparison.OrdinalIgnoreCase) &&
                    other.Nick.Equals(r.Nick, StringComparison.OrdinalIgnoreCase) &&
                    other.Text.Equals(r.Text, StringComparison.Ordinal) &&
                    Math.Abs((other.Timestamp - r.Timestamp).TotalSeconds) <= 2))
                .ToList();
            // Subtracts the hidden log copies so that the reported count matches the unique
            // messages.
            var suppressedLogTwins = results.Count - finalResults.Count;
            return new SearchComputation(finalResults, matchCount - suppressedLogTwins, logScanLimitReached);
        }

        /// <summary>
        /// Gathers the same conversation as the selected row from scrollback, history and its log
        /// file. It keeps up to 40 rows at or before the selected time and 40 after it, plus the
        /// best-sourced copy of the selected row. It then merges them, keeps one row per key and
        /// sorts them oldest first.
        /// </summary>
        private static List<SearchRow> LoadContextCandidates(
            List<SearchRow> liveConversation,
            SearchRow selected,
            CancellationToken cancellationToken)
        {
            // before is a min-heap on ticks, so evicting removes the oldest and keeps the 40
            // closest earlier rows. after uses negated ticks, so evicting removes the latest and
            // keeps the 40 closest later rows.
            var before = new PriorityQueue<SearchRow, long>();
            var after = new PriorityQueue<SearchRow, long>();
            var exact = new Dictionary<string, SearchRow>(StringComparer.Ordinal);
            var selectedKey = DedupKey(selected);

            void Consider(SearchRow row)
            {
                // Only rows with the selected row's network, host and buffer, compared without
                // case, are considered.
                if (!row.Network.Equals(selected.Network, StringComparison.OrdinalIgnoreCase) ||
                    !row.NetworkHost.Equals(selected.NetworkHost, StringComparison.OrdinalIgnoreCase) ||
                    !row.Buffer.Equals(selected.Buffer, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var key = DedupKey(row);
                // Copies of the selected message go into exact, keeping the lowest SourcePriority.
                // This way the message is returned even if the before queue evicts it.
                if (key == selectedKey || (row.Timestamp == selected.Timestamp && row.Text.Equals(selected.Text, StringComparison.Ordinal) &&
                    row.Nick.Equals(selected.Nick, StringComparison.OrdinalIgnoreCase)))
                {
                    if (!exact.TryGetValue(key, out var current) ||
                        SourcePriority(row) < SourcePriority(current))
                    {
                        exact[key] = row;
                    }
                }

                if (row.Timestamp <= selected.Timestamp)
                {
                    before.Enqueue(row, row.Timestamp.UtcDateTime.Ticks);
                    if (before.Count > 40) before.Dequeue();
                }
                else
                {
                    after.Enqueue(row, -row.Timestamp.UtcDateTime.Ticks);
                    if (after.Count > 40) after.Dequeue();
                }
            }

            foreach (var row in liveConversation)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Consider(row);
            }

            // History is read through its own context query, asking for 40 entries on each side of
            // the selected time.
            foreach (var entry in TorreTia.App.Services.ActivityHistoryService.ReadContext(
                selected.Network,
                selected.NetworkHost,
                selected.Buffer,
                selected.Timestamp,
                40,
                40,
                cancellationToken))
            {
                var kind = Enum.TryParse<MessageKind>(entry.Kind, out var parsed) ? parsed : MessageKind.Status;
                Consider(ToRow(entry.Timestamp, entry.NetworkName, entry.NetworkHost,
                    entry.Buffer, KindLabel(kind, entry.Text), entry.Sender, entry.Text, "History", false));
            }

            // The log path is built from the network and buffer names. Log rows take the selected
            // row's host so that Consider's host check passes for them.
            var logPath = Path.Combine(AppSettings.Instance.LogFolder, selected.Network, selected.Buffer + ".log");
            if (File.Exists(logPath))
            {
                try
                {
                    foreach (var line in LoggingService.ReadLines(logPath))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var match = LogLineRegex.Match(line);
                        if (!match.Success ||
                            !DateTime.TryParseExact(match.Groups["time"].Value, "yyyy-MM-dd HH:mm:ss",
                                System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.AssumeLocal,
                                out var localTime))
                        {
                            continue;
                        }

                        Consider(ToRow(new DateTimeOffset(localTime), selected.Network, selected.NetworkHost, selected.Buffer,
                            "Log", match.Groups["nick"].Value, match.Groups["text"].Value, "Log", false));
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (InvalidDataException) { }
            }

            // Duplicates across the queues and sources collapse to the row with the lowest
            // SourcePriority, and the result is ordered by time ascending.
            return before.UnorderedItems.Select(i => i.Element)
                .Concat(exact.Values)
                .Concat(after.UnorderedItems.Select(i => i.Element))
                .GroupBy(DedupKey, StringComparer.Ordinal)
                .Select(g => g.OrderBy(SourcePriority).First())
                .OrderBy(r => r.Timestamp)
                .ToList();
        }

        /// <summary>
        /// Timestamp keeps the original instant. Only the Time display string is converted to the
        /// effective time zone setting.
        /// </summary>
        private static SearchRow ToRow(DateTimeOffset stamp, string network, string host, string buffer, string type, string nick, string text, string source, bool mention)
        {
            var time = TimeZoneInfo.ConvertTime(stamp, AppSettings.Instance.EffectiveTimeZone).ToString("yyyy-MM-dd HH:mm:ss");
            return new SearchRow(stamp, time, network, host, buffer, type, nick, text, source, mention);
        }

        /// <summary>
        /// "Today" means from local midnight; the other choices count back from now. Any other
        /// label, including "Any time", means no date filter.
        /// </summary>
        private static DateTimeOffset? ResolveSince(string label) => label switch
        {
            "Today" => new DateTimeOffset(DateTime.Today),
            "Last 7 days" => DateTimeOffset.Now.AddDays(-7),
            "Last 30 days" => DateTimeOffset.Now.AddDays(-30),
            "Last 90 days" => DateTimeOffset.Now.AddDays(-90),
            _ => null,
        };

        /// <summary>
        /// Checks the date, network, buffer, nick and words filters, then the type filter. A row
        /// passes only if every active filter accepts it, and empty text filters accept everything.
        /// </summary>
        private static bool Matches(SearchRow r, string term, string network, string buffer, string nick, string type, DateTimeOffset? since)
        {
            if (since is not null && r.Timestamp < since) return false;
            if (!network.Equals("All networks", StringComparison.OrdinalIgnoreCase) &&
                !r.Network.Equals(network, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (buffer.Length > 0 && !r.Buffer.Contains(buffer, StringComparison.OrdinalIgnoreCase)) return false;
            if (nick.Length > 0 && !r.Nick.Contains(nick, StringComparison.OrdinalIgnoreCase)) return false;
            // The words filter matches the nick as well as the text. The channel and nick filters
            // are plain substrings, so "moss" also matches "#torretia".
            if (term.Length > 0 &&
                !r.Text.Contains(term, StringComparison.OrdinalIgnoreCase) &&
                !r.Nick.Contains(term, StringComparison.OrdinalIgnoreCase)) return false;

            return type switch
            {
                "Chat" => r.Type is "Chat" or "Log",
                "Actions" => r.Type == "Action",
                "Notices" => r.Type == "Notice",
                "Links" => ContainsLink(r.Text),
                "Mentions" => r.IsMention,
                "Moderation" => IsModeration(r.Type, r.Text),
                "Joins / Parts / Quits" => r.Type is "Join" or "Part" or "Quit",
                "Nick changes" => r.Type == "Nick",
                "Topics / Modes" => r.Type is "Topic" or "Mode",
                "Protection" => IsProtection(r.Text),
                _ => true,
            };
        }

        /// <summary>
        /// Text that matches a protection keyword is labelled Protection whatever its kind;
        /// otherwise the enum name is used.
        /// </summary>
        private static string KindLabel(MessageKind kind, string text) => IsProtection(text) ? "Protection" : kind.ToString();
        /// <summary>
        /// Only chat and action lines can be mentions. Either the current nick or any non-blank
        /// highlight word must appear in the text, ignoring case.
        /// </summary>
        private static bool IsMention(MessageKind kind, string text, string nick)
        {
            return (kind is MessageKind.Chat or MessageKind.Action) &&
                   ((!string.IsNullOrWhiteSpace(nick) && text.Contains(nick, StringComparison.OrdinalIgnoreCase)) ||
                    TorreTia.App.Services.AppSettings.Instance.HighlightWords.Any(w => !string.IsNullOrWhiteSpace(w) && text.Contains(w, StringComparison.OrdinalIgnoreCase)));
        }
        private static bool ContainsLink(string text) =>
            text.Contains("http://", StringComparison.OrdinalIgnoreCase) || text.Contains("https://", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// A case-insensitive keyword test used both for the Protection label and for the
        /// Protection and Moderation filters.
        /// </summary>
        private static bool IsProtection(string text) =>
            text.Contains("protection", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("clone", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("flood", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("blocklist", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("ban enforcement", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Mode and Protection rows always count. Other rows count if their text contains kick or
        /// ban wording, or matches the protection keywords.
        /// </summary>
        private static bool IsModeration(string type, string text) =>
            type == "Mode" || type == "Protection" ||
            text.Contains(" kicked ", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("was kicked", StringComparison.OrdinalIgnoreCase) ||
            text.Contains(" banned ", StringComparison.OrdinalIgnoreCase) ||
            text.Contains(" ban ", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("unban", StringComparison.OrdinalIgnoreCase) ||
            IsProtection(text);

        /// <summary>
        /// The user card needs a result with a nonempty nick; the other actions need only a
        /// selection.
        /// </summary>
        private void ResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = Selected;
            OpenConversationButton.IsEnabled = selected is not null;
            UserCardButton.IsEnabled = selected?.Nick?.Length > 0;
            CopyButton.IsEnabled = selected is not null;
            ContextButton.IsEnabled = selected is not null;
        }


        private void ResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelectedConversation();
        }

        /// <summary>
        /// Enter opens the conversation. Control plus C copies, and since HasFlag is used, extra
        /// modifiers such as Shift are also accepted.
        /// </summary>
        private void ResultsList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && Selected is not null)
            {
                OpenSelectedConversation();
                e.Handled = true;
            }
            else if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && Selected is not null)
            {
                CopySelectedToClipboard();
                e.Handled = true;
            }
        }

        private void OpenConversation_Click(object sender, RoutedEventArgs e)
        {
            OpenSelectedConversation();
        }

        /// <summary>
        /// Needs a selected row with a buffer name and a loaded network. A missing channel buffer
        /// is not created, and the user is told to rejoin; a missing non-channel buffer is created
        /// as a query. The buffer is then made active and the owning main window is restored and
        /// brought forward.
        /// </summary>
        private void OpenSelectedConversation()
        {
            if (Selected is not { } row || string.IsNullOrWhiteSpace(row.Buffer)) return;

            var network = FindNetworkForRow(row);
            if (network is null)
            {
                MessageBox.Show(this, "That network is not currently loaded in TorreTia.", "Message Search", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var buffer = network.Buffers.FirstOrDefault(b => b.Name.Equals(row.Buffer, StringComparison.OrdinalIgnoreCase));
            if (buffer is null)
            {
                if (network.Client.IsChannelName(row.Buffer))
                {
                    MessageBox.Show(this,
                        $"{row.Buffer} is a historical channel result. Rejoin the channel before opening that conversation.",
                        "Message Search",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                buffer = network.GetOrCreateBuffer(row.Buffer, BufferKind.Query);
            }

            _viewModel.ActiveBuffer = buffer;
            if (Owner is MainWindow mainWindow)
            {
                if (mainWindow.WindowState == WindowState.Minimized) mainWindow.WindowState = WindowState.Normal;
                mainWindow.Show();
                mainWindow.Activate();
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            CopySelectedToClipboard();
        }

        /// <summary>
        /// Copies one line in the form "[time] network buffer &lt;nick&gt; text", leaving out the
        /// nick part when it is blank. Failures are logged and reported to the user.
        /// </summary>
        private void CopySelectedToClipboard()
        {
            if (Selected is not { } row) return;
            try
            {
                var nick = string.IsNullOrWhiteSpace(row.Nick) ? "" : $" <{row.Nick}>";
                ClipboardReliability.SetText($"[{row.Time}] {row.Network} {row.Buffer}{nick} {row.Text}");
                StatusText.Text = "Copied selected result.";
            }
            catch (Exception ex)
            {
                ErrorLogService.Write("Message Search copy", ex);
                StatusText.Text = "Could not copy the selected result.";
                MessageBox.Show(this,
                    $"TorreTia couldn't copy that search result.\n\n{ex.Message}",
                    "Message Search",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Copies the live conversation on the UI thread, then loads the context in the background.
        /// A newer context request cancels this one. The button is disabled while the lookup runs
        /// and re-enabled in finally according to the current selection.
        /// </summary>
        private async void ShowContext_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not { } selected) return;
            var liveConversation = SnapshotConversation(selected);
            _contextCancellation?.Cancel();
            var cancellation = _contextCancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            ContextButton.IsEnabled = false;
            StatusText.Text = "Finding surrounding messages...";

            try
            {
                var candidates = await Task.Run(() => LoadContextCandidates(liveConversation, selected, token), token);
                // Shows nothing if the window closed or a newer request took over the field.
                if (_isClosed || token.IsCancellationRequested || !ReferenceEquals(_contextCancellation, cancellation)) return;

                var rows = BuildContextRows(candidates, selected);
                if (rows.Count == 0)
                {
                    StatusText.Text = "Could not find surrounding messages for that result.";
                    return;
                }

                new MessageSearchContextWindow(selected.Network, selected.Buffer, rows)
                {
                    Owner = this,
                }.Show();
                StatusText.Text = "Opened message context.";
            }
            catch (OperationCanceledException)
            {
                // Intentional cleanup from closing the window or replacing this request.
            }
            catch (Exception ex)
            {
                if (_isClosed || !ReferenceEquals(_contextCancellation, cancellation)) return;
                ErrorLogService.Write("Message Search context", ex);
                StatusText.Text = "TorreTia couldn't load the surrounding messages right now.";
            }
            finally
            {
                if (ReferenceEquals(_contextCancellation, cancellation)) _contextCancellation = null;
                cancellation.Dispose();
                if (!_isClosed) ContextButton.IsEnabled = Selected is not null;
            }
        }

        /// <summary>
        /// Copies only the selected row's buffer from scrollback. It returns an empty list when
        /// that network or buffer is not loaded.
        /// </summary>
        private List<SearchRow> SnapshotConversation(SearchRow selected)
        {
            var results = new List<SearchRow>();
            var network = FindNetworkForRow(selected);
            if (network is null) return results;

            var buffer = network.Buffers.FirstOrDefault(b => b.Name.Equals(selected.Buffer, StringComparison.OrdinalIgnoreCase));
            if (buffer is null) return results;

            foreach (var line in buffer.Messages)
            {
                results.Add(ToRow(line.Timestamp, network.Profile.Name, network.Profile.Host, buffer.Name,
                    KindLabel(line.Kind, line.Text), line.Sender, MircTextFormatter.StripFormatting(line.Text), "Scrollback", false));
            }

            return results;
        }

        /// <summary>
        /// Keeps the rows of the selected conversation and finds the selected row by DedupKey, or
        /// else by exact time, text and nick. It returns up to ten rows on each side of it. For
        /// example, index 3 in 30 rows gives start 0 and end 13, so 14 rows. It returns nothing if
        /// the selected row is not found.
        /// </summary>
        private static List<MessageSearchContextWindow.ContextRow> BuildContextRows(List<SearchRow> allRows, SearchRow selected)
        {
            var conversationRows = allRows
                .Where(r => r.Network.Equals(selected.Network, StringComparison.OrdinalIgnoreCase) &&
                            r.NetworkHost.Equals(selected.NetworkHost, StringComparison.OrdinalIgnoreCase) &&
                            r.Buffer.Equals(selected.Buffer, StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => r.Timestamp)
                .ToList();

            if (conversationRows.Count == 0) return [];
            var selectedKey = DedupKey(selected);
            var selectedIndex = conversationRows.FindIndex(r => DedupKey(r).Equals(selectedKey, StringComparison.Ordinal));

            if (selectedIndex < 0)
            {
                selectedIndex = conversationRows.FindIndex(r =>
                    r.Timestamp == selected.Timestamp &&
                    r.Text.Equals(selected.Text, StringComparison.Ordinal) &&
                    r.Nick.Equals(selected.Nick, StringComparison.OrdinalIgnoreCase));
            }

            if (selectedIndex < 0) return [];

            var start = Math.Max(0, selectedIndex - 10);
            var end = Math.Min(conversationRows.Count - 1, selectedIndex + 10);
            return conversationRows.Skip(start).Take(end - start + 1)
                .Select(r => new MessageSearchContextWindow.ContextRow(
                    r.Time,
                    r.Type,
                    r.Nick,
                    r.Text,
                    r.Source,
                    DedupKey(r).Equals(selectedKey, StringComparison.Ordinal)))
                .ToList();
        }

        /// <summary>
        /// Needs a nick and a loaded network. A nick that the network recognizes as the server gets
        /// a status message instead of a user history window.
        /// </summary>
        private void UserCard_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not { Nick.Length: > 0 } row) return;
            var networkVm = FindNetworkForRow(row);
            if (networkVm is null) return;
            if (networkVm.IsKnownServerIdentity(row.Nick))
            {
                StatusText.Text = row.Nick + " is the IRC server, not a user nickname.";
                return;
            }
            new UserHistoryWindow(networkVm, row.Nick) { Owner = this }.Show();
        }

        /// <summary>
        /// Always quotes the value and doubles any embedded quotes; null becomes an empty quoted
        /// field. For example, say "hi" becomes "say ""hi""".
        /// </summary>
        internal static string CsvField(string value) => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// Exports the rows currently shown. ItemsSource is null during a search, so nothing is
        /// exported then. The rows are copied before the dialog opens. The whole CSV is built in
        /// memory and written by WriteAllTextAtomic as UTF-8 with a byte order mark. A newer export
        /// cancels this one, and the version check decides which run may update the status.
        /// </summary>
        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            if (_isClosed || ResultsList.ItemsSource is not IEnumerable<SearchRow> rows) return;
            var materialized = rows.ToList();
            if (materialized.Count == 0)
            {
                MessageBox.Show(this, "There are no search results to export.", "Message Search", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export Message Search Results",
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                FileName = $"TorreTia-message-search-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
                AddExtension = true,
                DefaultExt = ".csv",
            };
            if (dialog.ShowDialog(this) != true) return;

            _exportCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            _exportCancellation = cancellation;
            var version = ++_exportVersion;
            var outputPath = dialog.FileName;
            StatusText.Text = $"Exporting {materialized.Count:N0} matches...";
            try
            {
                await Task.Run(() =>
                {
                    var csv = new StringBuilder();
                    csv.AppendLine("Timestamp,Network,Buffer,Type,Nick,Text,Source");
                    foreach (var row in materialized)
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                        csv.AppendLine(string.Join(',',
                            CsvField(row.Time), CsvField(row.Network), CsvField(row.Buffer), CsvField(row.Type), CsvField(row.Nick), CsvField(row.Text), CsvField(row.Source)));
                    }
                    cancellation.Token.ThrowIfCancellationRequested();
                    JsonFileSafety.WriteAllTextAtomic(outputPath, csv.ToString(), new UTF8Encoding(true));
                }, cancellation.Token);
                if (_isClosed || cancellation.IsCancellationRequested || version != _exportVersion) return;
                StatusText.Text = $"Exported {materialized.Count:N0} matches to {Path.GetFileName(outputPath)}";
            }
            catch (OperationCanceledException)
            {
                if (!_isClosed && version == _exportVersion) StatusText.Text = "Export cancelled.";
            }
            catch (Exception ex)
            {
                // The error is logged even for a superseded export; only the current export shows
                // it to the user.
                ErrorLogService.Write("Message Search export", ex);
                if (_isClosed || version != _exportVersion) return;
                StatusText.Text = "Could not export the search results.";
                MessageBox.Show(this, "Could not export the search results:\n\n" + ex.Message, "Message Search", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (_exportCancellation == cancellation) _exportCancellation = null;
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Tries name and host together first, then host alone, then name alone, each compared
        /// without case. Log rows carry the folder name as their host, so they usually match by
        /// name.
        /// </summary>
        private NetworkViewModel? FindNetworkForRow(SearchRow row)
        {
            var allNetworks = _viewModel.NetworkGroups.SelectMany(g => g.Networks).ToList();
            return allNetworks.FirstOrDefault(n =>
                       n.Profile.Name.Equals(row.Network, StringComparison.OrdinalIgnoreCase) &&
                       n.Profile.Host.Equals(row.NetworkHost, StringComparison.OrdinalIgnoreCase)) ??
                   allNetworks.FirstOrDefault(n => n.Profile.Host.Equals(row.NetworkHost, StringComparison.OrdinalIgnoreCase)) ??
                   allNetworks.FirstOrDefault(n => n.Profile.Name.Equals(row.Network, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Lowercases the identity fields, reduces the time to whole Unix seconds, and keeps the
        /// text exactly as it is. Two copies of a message a fraction of a second apart in the same
        /// second share a key, while a difference in text case gives separate keys.
        /// </summary>
        private static string DedupKey(SearchRow r) => $"{r.Network.ToLowerInvariant()}|{r.NetworkHost.ToLowerInvariant()}|{r.Buffer.ToLowerInvariant()}|{r.Timestamp.ToUnixTimeSeconds()}|{r.Nick.ToLowerInvariant()}|{r.Text}";

        /// <summary>
        /// The lower value wins when duplicates meet: scrollback first, then history, then logs and
        /// anything else.
        /// </summary>
        private static int SourcePriority(SearchRow r) => r.Source switch
        {
            "Scrollback" => 0,
            "History" => 1,
            _ => 2,
        };
    }
}
