/*
 * Backs a WPF window that edits two ignore lists and a nick-watch list per network or for all
 * networks, plus the global permanent-ban host patterns and TrustedOpMasks. A combo chooses the
 * scope: index 0 means all networks, and index i+1 means _networks[i]. LoadLists then copies
 * either the AppSettings.Instance global lists or that network's profile lists into sorted
 * observable collections bound to the list boxes. Selecting an entry loads it into the edit boxes
 * and remembers it as the original, so the next save renames it instead of adding a second entry.
 * Each add or remove handler validates, may confirm through a MessageBox, changes the source list,
 * saves, reloads and reports on the status line.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views
{
    public partial class UserListsWindow : Window
    {
        /// <summary>
        /// Used for the profile save and for the NetworkAdded and NetworkRemoving events, which are
        /// unsubscribed when the window closes.
        /// </summary>
        private readonly MainViewModel _mainViewModel;
        /// <summary>
        /// A flat copy of every network across all groups, taken at construction. Combo index i+1
        /// maps to element i, so the order here and the combo items must stay in step; the add and
        /// remove handlers keep them so.
        /// </summary>
        private readonly List<NetworkViewModel> _networks;
        /// <summary>
        /// The network whose lists are shown, or null for the all-networks scope. LoadLists sets it
        /// from the combo index, and most handlers branch on it to pick global settings or
        /// per-network calls.
        /// </summary>
        private NetworkViewModel? _network;
        /// <summary>
        /// Bound to the list boxes in the constructor, so clearing and refilling these collections
        /// updates the UI directly.
        /// </summary>
        private readonly ObservableCollection<string> _privates = new();
        private readonly ObservableCollection<string> _everything = new();
        private readonly ObservableCollection<string> _notify = new();
        private readonly ObservableCollection<string> _permanentBans = new();
        private readonly ObservableCollection<string> _trustedOps = new();
        /// <summary>
        /// The entry currently loaded for editing in each tab, or null when adding a new one. Add
        /// handlers treat a non-null value that differs from the typed text as a rename and remove
        /// the old entry first. LoadLists and the New buttons reset these.
        /// </summary>
        private string? _selectedPrivateEntry;
        private string? _selectedEverythingEntry;
        private string? _selectedNotifyEntry;
        private string? _selectedPermanentBanEntry;
        private string? _selectedTrustedOpEntry;

        /// <summary>The tab a caller opens the lists on; Userlist is the window's first tab.</summary>
        public enum BuddyListTab
        {
            /// <summary>
            /// The constructor casts this value to int, so it must match the tab's index in
            /// UserListsTabs.
            /// </summary>
            Userlist = 0,
        }

        /// <summary>
        /// Converts the enum tab to its integer index and forwards to the main constructor.
        /// </summary>
        public UserListsWindow(
            MainViewModel mainViewModel,
            NetworkViewModel? initialNetwork = null,
            BuddyListTab preselectTab = BuddyListTab.Userlist,
            string? preselectQuery = null)
            : this(mainViewModel, initialNetwork, (int)preselectTab, preselectQuery)
        {
        }

        /// <summary>
        /// The setup order matters. The combo items must exist before SelectedIndex is set, the
        /// collections must be bound before the Load methods fill them, and the lists must be
        /// loaded before SelectInitialEntry searches their items.
        /// </summary>
        public UserListsWindow(
            MainViewModel mainViewModel,
            NetworkViewModel? initialNetwork,
            int initialTabIndex = 0,
            string? initialEntry = null)
        {
            InitializeComponent();
            // Placement is attached under the key "UserLists"; presumably other windows use other
            // keys.
            WindowPlacementService.Attach(this, "UserLists");
            _mainViewModel = mainViewModel;
            // Flattens NetworkGroups into one list, so a network's combo position is its
            // group-major order. For example, groups [A, B] and [C] give _networks [A, B, C] and
            // combo indexes 1, 2 and 3.
            _networks = mainViewModel.NetworkGroups.SelectMany(g => g.Networks).ToList();

            // Keep network changes in this open window in step with the
            // main tree; the explicit Closed handler makes detach deterministic.
            RefreshNetworkChoices();
            _mainViewModel.NetworkAdded += MainViewModel_NetworkAdded;
            _mainViewModel.NetworkRemoving += MainViewModel_NetworkRemoving;
            Closed += (_, _) =>
            {
                _mainViewModel.NetworkAdded -= MainViewModel_NetworkAdded;
                _mainViewModel.NetworkRemoving -= MainViewModel_NetworkRemoving;
            };

            // An initial network that is not found gives -1, which falls back to the all-networks
            // item. For example, a network at _networks index 2 becomes combo index 3.
            int initialChoice = initialNetwork is null ? -1 : _networks.IndexOf(initialNetwork);
            NetworkCombo.SelectedIndex = initialChoice >= 0 ? initialChoice + 1 : 0;
            PrivatesList.ItemsSource = _privates;
            EverythingList.ItemsSource = _everything;
            NotifyListBox.ItemsSource = _notify;
            PermanentBanListBox.ItemsSource = _permanentBans;
            TrustedOpsListBox.ItemsSource = _trustedOps;
            LoadLists();
            LoadPermanentBanList();
            LoadTrustedOpsList();
            LoadNickWatchOptions();

            // An out-of-range tab index leaves the default tab selected. SelectInitialEntry still
            // gets the raw index and returns early because it finds no list for it.
            if (initialTabIndex >= 0 && initialTabIndex < UserListsTabs.Items.Count)
                UserListsTabs.SelectedIndex = initialTabIndex;

            SelectInitialEntry(initialTabIndex, initialEntry);

            // Runs last so the scope text and combo enabled state reflect the final tab and
            // network choice.
            UpdateScopeUi();
        }

        /// <summary>
        /// Selects and scrolls to the entry that matches the requested text, ignoring case, within
        /// the list for the given tab index. Indexes 0 to 4 map to the five list boxes in tab
        /// order. Blank text, an unknown index or text that is not in the list does nothing.
        /// </summary>
        private void SelectInitialEntry(int tabIndex, string? entry)
        {
            if (string.IsNullOrWhiteSpace(entry)) return;
            string target = entry.Trim();
            ListBox? list = tabIndex switch
            {
                0 => PrivatesList,
                1 => EverythingList,
                2 => NotifyListBox,
                3 => PermanentBanListBox,
                4 => TrustedOpsListBox,
                _ => null,
            };
            if (list is null) return;
            // Searches the bound items, which are already trimmed, deduplicated and sorted.
            // Comparing without case means a request for "bob" selects a stored "Bob".
            string? selected = list.Items.OfType<string>().FirstOrDefault(item => string.Equals(item, target, StringComparison.OrdinalIgnoreCase));
            if (selected is null) return;

            // Setting SelectedItem raises that list's SelectionChanged, the same as a user click.
            list.SelectedItem = selected;
            list.ScrollIntoView(selected);
        }

        /// <summary>
        /// Rebuilds the combo items as "All networks" followed by each network's DisplayLabel in
        /// _networks order. Replacing ItemsSource can drop the current selection, so callers
        /// restore SelectedIndex afterward.
        /// </summary>
        private void RefreshNetworkChoices()
        {
            var display = new List<string> { "All networks" };
            display.AddRange(_networks.Select(n => n.DisplayLabel));
            NetworkCombo.ItemsSource = display;
        }

        /// <summary>
        /// Index 0 is the all-networks item. An index of -1, meaning no selection, counts as not
        /// all networks.
        /// </summary>
        private bool IsAllNetworksSelected => NetworkCombo.SelectedIndex == 0;

        /// <summary>
        /// Adds a network that MainViewModel reports as new. It appends to the end of _networks, so
        /// existing combo indexes are unchanged, and then restores the previous choice. A network
        /// already in the list is ignored so it never appears twice.
        /// </summary>
        private void MainViewModel_NetworkAdded(NetworkViewModel network)
        {
            if (_networks.Contains(network))
                return;

            // Captured before RefreshNetworkChoices replaces the combo items, because the
            // selection has to be restored from these saved values.
            var selectedNetwork = _network;
            bool selectedAllNetworks = IsAllNetworksSelected;
            _networks.Add(network);
            RefreshNetworkChoices();

            // If neither the all-networks item nor a network was selected, nothing is reselected.
            if (selectedAllNetworks)
                NetworkCombo.SelectedIndex = 0;
            else if (selectedNetwork is not null)
                NetworkCombo.SelectedIndex = _networks.IndexOf(selectedNetwork) + 1;
        }

        /// <summary>
        /// Keeps the combo valid when a network is about to be removed. The current choice is saved
        /// first and _networks is then shrunk, which moves every later network down one combo slot.
        /// The choice is restored by reference, or moved to a neighbour when the removed network
        /// was the one shown.
        /// </summary>
        private void MainViewModel_NetworkRemoving(NetworkViewModel network)
        {
            var selectedNetwork = _network;
            bool selectedAllNetworks = IsAllNetworksSelected;
            int index = _networks.IndexOf(network);
            // A network this window never listed needs no change.
            if (index < 0)
                return;

            _networks.RemoveAt(index);
            RefreshNetworkChoices();

            if (selectedAllNetworks)
                NetworkCombo.SelectedIndex = 0;
            else if (ReferenceEquals(selectedNetwork, network))
            {
                // Cleared at once so nothing in this window keeps pointing at the removed network
                // before the combo settles on a new choice.
                _network = null;
                // Selects the network that now sits at the same position, or the last one when the
                // removed network was at the end. For example, with [A, B, C] and B removed at
                // index 1, the list becomes [A, C] and Min(1, 1)+1 = 2 selects C. If C is removed
                // at index 2, Min(2, 1)+1 = 2 selects B. If no networks are left, the all-networks
                // item is selected.
                NetworkCombo.SelectedIndex = _networks.Count == 0
                    ? 0
                    : Math.Min(index, _networks.Count - 1) + 1;
            }
            else if (selectedNetwork is not null)
            {
                // Another network stays selected; its index may have dropped by one, so it is
                // looked up again.
                int remainingIndex = _networks.IndexOf(selectedNetwork);
                NetworkCombo.SelectedIndex = remainingIndex >= 0 ? remainingIndex + 1 : 0;
            }

            // Reload now so the lists never retain rules for a network
            // which no longer exists.
            LoadLists();
        }

        /// <summary>
        /// A scope change rebuilds the first three lists from the new source, which also clears any
        /// half-edited entry, and then refreshes the scope text.
        /// </summary>
        private void NetworkCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadLists();
            UpdateScopeUi();
        }

        private void UserListsTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so changes in the list boxes and the
            // combo inside the tabs also reach this handler. Only the tab control's own changes
            // should refresh the scope UI.
            if (!ReferenceEquals(e.Source, UserListsTabs))
                return;

            UpdateScopeUi();
        }

        /// <summary>
        /// Sets the scope caption, the combo enabled state and the status hint for the current tab
        /// and network. The null guard lets it return without effect if it runs before the named
        /// controls exist.
        /// </summary>
        private void UpdateScopeUi()
        {
            if (NetworkCombo is null || NetworkScopeText is null || UserListsTabs is null)
                return;

            // Tabs 3 and 4 (permanent bans and TrustedOpMasks) always read AppSettings globals, so
            // the network combo is disabled there.
            bool globalTab = UserListsTabs.SelectedIndex is 3 or 4;
            NetworkCombo.IsEnabled = !globalTab;

            if (globalTab)
            {
                NetworkScopeText.Text = "This section is global; Network does not apply";
                SetStatus(UserListsTabs.SelectedIndex == 3
                    ? "Permanent bans are global and apply wherever permanent-ban enforcement is used."
                    : "Trusted users are global and are not limited to one IRC network.");
                return;
            }

            if (IsAllNetworksSelected)
            {
                NetworkScopeText.Text = "Global rules for every current and future network";
                SetStatus("Showing rules that apply on every network. Add or remove entries here to change the global list.");
                return;
            }

            // With no selection at all (index -1) and no network, the caption and status are left
            // as they were.
            if (_network is not null)
            {
                NetworkScopeText.Text = "Rules only for " + _network.DisplayLabel;
                SetStatus("Showing user lists for " + _network.DisplayLabel + ". Changes are saved immediately.");
            }
        }

        private void SetStatus(string message) => StatusText.Text = message;

        /// <summary>
        /// Removes blank entries and collapses entries that differ only in case, keeping the first
        /// one, then sorts without case. For example, ["bob", "Alice", " ", "BOB"] becomes
        /// ["Alice", "bob"].
        /// </summary>
        private static IEnumerable<string> SortedEntries(IEnumerable<string> entries)
            => entries
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Allows only one literal nickname: no whitespace anywhere and none of the wildcard or
        /// mask characters * ? ! @ , :. For example, "Alice" passes, while "Al*" and
        /// "nick!user@host" fail.
        /// </summary>
        private static bool IsValidNickWatchNick(string nick)
        {
            if (string.IsNullOrWhiteSpace(nick)) return false;
            if (nick.Any(char.IsWhiteSpace)) return false;
            return nick.IndexOfAny(new[] { '*', '?', '!', '@', ',', ':' }) < 0;
        }

        /// <summary>
        /// True when the trimmed text has at least one '*' and is made only of '*' and '?'. For
        /// example, "*" and "?*?" are true, "???" is false because it has no '*', and "a*" is
        /// false.
        /// </summary>
        private static bool IsVeryBroadIgnorePattern(string value)
        {
            string text = value.Trim();
            return text.Contains('*') && text.All(ch => ch == '*' || ch == '?');
        }

        /// <summary>
        /// Returns true with no prompt unless the pattern is a pure wildcard. It returns false only
        /// when the user declines the warning. The message names the shown network, or every
        /// network when _network is null.
        /// </summary>
        private bool ConfirmMatchEverythingIgnore(string pattern, string listName)
        {
            if (!IsVeryBroadIgnorePattern(pattern))
                return true;

            string target = _network is null ? "every network" : _network.DisplayLabel;
            var result = MessageBox.Show(this,
                $"'{pattern}' can match almost every nickname on {target}. Saving it in {listName} may hide nearly all matching IRC activity.\n\nSave this rule anyway?",
                "User Lists",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            return result == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Decides whether a save may go ahead when an edited entry is renamed to a value already
        /// in the list. That save removes the original and leaves only the existing entry. No
        /// prompt is shown when there is no original, when the original equals the new value
        /// ignoring case, or when the new value is not already present. Callers pass the list
        /// before any removal.
        /// </summary>
        private bool ConfirmMergeExistingEntry(string? original, string replacement, IEnumerable<string> existingEntries, string listName)
        {
            if (string.IsNullOrWhiteSpace(original) || string.Equals(original, replacement, StringComparison.OrdinalIgnoreCase))
                return true;

            if (!existingEntries.Any(entry => string.Equals(entry, replacement, StringComparison.OrdinalIgnoreCase)))
                return true;

            var result = MessageBox.Show(this,
                $"{listName} already contains '{replacement}'.\n\nSaving this edit will remove '{original}' and merge the selection into the existing '{replacement}' entry. Continue?",
                "User Lists",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            return result == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Does a linear scan for a key equal to the given key ignoring case and returns the stored
        /// key with its own casing, or null. The reason dictionaries may hold keys whose casing
        /// differs from the nick in the list.
        /// </summary>
        private static string? FindDictionaryKeyIgnoreCase(Dictionary<string, string> values, string key)
            => values.Keys.FirstOrDefault(existing => string.Equals(existing, key, StringComparison.OrdinalIgnoreCase));

        private static string? NormalizePermanentBanHostPattern(string input)
        {
            string value = input.Trim();
            if (value.Length == 0 || value.Any(char.IsWhiteSpace))
                return null;

            // A complete IRC mask is accepted for convenience, but only its
            // host part is kept.
            int at = value.LastIndexOf('@');
            if (at >= 0)
                value = at + 1 < value.Length ? value[(at + 1)..].Trim() : "";
            else if (value.Contains('!'))
                return null;

            if (value.Length == 0 || value.Any(char.IsWhiteSpace))
                return null;

            // Reject a pattern which asks for every host. Users must supply a
            // deliberate host, suffix, prefix or pattern rather than a global ban.
            if (value == "*" || value == "?" || value.All(ch => ch == '*' || ch == '?' || ch == '.'))
                return null;

            return value;
        }

        private static bool IsValidTrustedOpMask(string input)
        {
            string value = input.Trim();
            if (value.Length == 0 || value.Any(char.IsWhiteSpace))
                return false;

            int at = value.LastIndexOf('@');
            if (at <= 0 || at == value.Length - 1)
                return false;

            // A request source is only as strong as the mask used to identify
            // it. Refuse masks which would effectively permit every requester.
            if (value.Equals("*!*@*", StringComparison.OrdinalIgnoreCase)
                || value.Equals("*@*", StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>
        /// Detects host wildcards whose parent zone is a top-level or common second-level zone.
        /// Only the text after the last '@' is checked, and only when it starts with "*.". "*.com"
        /// gives one label and is broad. "*.co.uk" gives ["co", "uk"] with a two-letter last label
        /// and a listed first label, so it is broad. "*.example.uk" and "*.example.com" are not.
        /// </summary>
        private static bool IsVeryBroadHostWildcard(string hostOrMask)
        {
            string text = hostOrMask.Trim();
            int at = text.LastIndexOf('@');
            if (at >= 0 && at < text.Length - 1)
                text = text[(at + 1)..];
            if (!text.StartsWith("*.", StringComparison.Ordinal))
                return false;

            // "*." alone leaves no labels after splitting, which counts as broad under the check
            // that follows.
            string[] labels = text[2..].Split('.', StringSplitOptions.RemoveEmptyEntries);
            // Single-label zones such as *.com and second-level zones such as
            // *.co.uk are commonly shared by thousands of unrelated hosts. A
            // normal parent domain like *.example.com remains allowed.
            if (labels.Length <= 1) return true;
            if (labels.Length == 2 && labels[1].Length == 2)
            {
                return labels[0].ToLowerInvariant() is "co" or "ac" or "com" or "net" or "org" or "gov" or "edu";
            }
            return false;
        }

        /// <summary>
        /// Returns true with no prompt for a pattern that is not broad. Otherwise the user's Yes or
        /// No answer decides. Used for both permanent bans and TrustedOpMasks.
        /// </summary>
        private bool ConfirmVeryBroadHostWildcard(string value, string listName)
        {
            if (!IsVeryBroadHostWildcard(value))
                return true;

            var result = MessageBox.Show(this,
                $"'{value}' is an unusually broad wildcard for {listName} and may match a very large number of unrelated users.\n\nSave this rule anyway?",
                "User Lists",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            return result == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Copies the five nick-watch toggles from AppSettings into the check boxes. This runs once
        /// at construction, and these options are global in every scope.
        /// </summary>
        private void LoadNickWatchOptions()
        {
            var settings = AppSettings.Instance;
            NickWatchOnlineBox.IsChecked = settings.NickWatchNotifyOnline;
            NickWatchOfflineBox.IsChecked = settings.NickWatchNotifyOffline;
            NickWatchNickChangesBox.IsChecked = settings.NickWatchNotifyNickChanges;
            NickWatchSharedChannelBox.IsChecked = settings.NickWatchNotifySharedChannel;
            NickWatchChannelPollBox.IsChecked = settings.NickWatchChannelPollingEnabled;
        }

        /// <summary>
        /// Writes all five check boxes back together, whichever box was clicked. A null
        /// (indeterminate) IsChecked counts as false. If TrySave fails, the in-memory settings keep
        /// the change for the session and the status line says so.
        /// </summary>
        private void NickWatchOption_Click(object sender, RoutedEventArgs e)
        {
            var settings = AppSettings.Instance;
            settings.NickWatchNotifyOnline   = NickWatchOnlineBox.IsChecked == true;
            settings.NickWatchNotifyOffline  = NickWatchOfflineBox.IsChecked == true;
            settings.NickWatchNotifyNickChanges = NickWatchNickChangesBox.IsChecked == true;
            settings.NickWatchNotifySharedChannel = NickWatchSharedChannelBox.IsChecked == true;
            settings.NickWatchChannelPollingEnabled = NickWatchChannelPollBox.IsChecked == true;
            SetStatus(settings.TrySave()
                ? "Nick Watch notification options saved."
                : "Nick Watch options changed for this session, but TorreTia could not save them to disk.");
        }

        /// <summary>
        /// Rebuilds the two ignore collections and the notify collection for the current combo
        /// choice, and clears their edit boxes and remembered selections. It is called after every
        /// change to these lists, so any edit in progress is dropped. The permanent-ban and
        /// TrustedOpMasks collections are not touched.
        /// </summary>
        private void LoadLists()
        {
            int choice = NetworkCombo.SelectedIndex;
            // The bounds check covers a combo index that is briefly past the end of _networks;
            // that gives null, the same as the all-networks choice.
            _network = choice > 0 && choice - 1 < _networks.Count ? _networks[choice - 1] : null;

            _privates.Clear();
            _everything.Clear();
            _notify.Clear();
            _selectedPrivateEntry = null;
            _selectedEverythingEntry = null;
            _selectedNotifyEntry = null;
            NewPrivateNickBox.Text = "";
            NewPrivateReasonBox.Text = "";
            NewEverythingNickBox.Text = "";
            NewEverythingReasonBox.Text = "";
            NewNotifyNickBox.Text = "";

            // A choice of -1 (no selection) loads neither source, so the three lists stay empty.
            if (choice == 0)
            {
                // Global is available even when no connection exists.
                var settings = AppSettings.Instance;
                foreach (var nick in SortedEntries(settings.GlobalIgnoredNicks)) _privates.Add(nick);
                foreach (var nick in SortedEntries(settings.GlobalFullyIgnoredNicks)) _everything.Add(nick);
                foreach (var nick in SortedEntries(settings.GlobalNotifyOnlineNicks)) _notify.Add(nick);
            }
            else if (_network is not null)
            {
                foreach (var nick in SortedEntries(_network.Profile.IgnoredNicks)) _privates.Add(nick);
                foreach (var nick in SortedEntries(_network.Profile.FullyIgnoredNicks)) _everything.Add(nick);
                foreach (var nick in SortedEntries(_network.Profile.NotifyOnlineNicks)) _notify.Add(nick);
            }

            // Refilling the list clears the notify selection, so the buttons that need one are
            // turned off until NotifyListBox_SelectionChanged turns them back on.
            NotifyUserCardButton.IsEnabled = false;
            NotifyMessageButton.IsEnabled = false;
            NotifyRemoveButton.IsEnabled = false;
            UpdateHeaderCounts();
        }

        /// <summary>
        /// Rebuilds the permanent-ban collection from AppSettings and clears its selection and edit
        /// box. It is independent of the network combo.
        /// </summary>
        private void LoadPermanentBanList()
        {
            _permanentBans.Clear();
            _selectedPermanentBanEntry = null;
            NewPermanentBanBox.Text = "";

            foreach (var entry in SortedEntries(AppSettings.Instance.PermanentBanList))
                _permanentBans.Add(entry);

            UpdateHeaderCounts();
        }

        /// <summary>
        /// Rebuilds the TrustedOpMasks collection from AppSettings and clears its selection and
        /// edit box. It is independent of the network combo.
        /// </summary>
        private void LoadTrustedOpsList()
        {
            _trustedOps.Clear();
            _selectedTrustedOpEntry = null;
            NewTrustedOpBox.Text = "";

            foreach (var entry in SortedEntries(AppSettings.Instance.TrustedOpMasks))
                _trustedOps.Add(entry);

            UpdateHeaderCounts();
        }

        /// <summary>
        /// Writes the visible entry count of each collection into its tab header. The counts come
        /// after blank entries and case duplicates are removed, so they can be lower than the
        /// stored list sizes.
        /// </summary>
        private void UpdateHeaderCounts()
        {
            PrivatesCountText.Text = $"({_privates.Count})";
            EverythingCountText.Text = $"({_everything.Count})";
            NotifyCountText.Text = $"({_notify.Count})";
            PermanentBanCountText.Text = $"({_permanentBans.Count})";
            TrustedOpsCountText.Text = $"({_trustedOps.Count})";
        }

        /// <summary>
        /// Saves every network profile through MainViewModel and then reloads the per-scope lists.
        /// The reload happens even when the save fails, so the UI shows the in-memory state.
        /// </summary>
        private bool Save()
        {
            bool saved = _mainViewModel.TrySaveProfiles();
            LoadLists();
            return saved;
        }

        /// <summary>
        /// Loads the clicked entry and its reason into the edit boxes and remembers it as the
        /// rename source for AddPrivate_Click. A cleared selection, such as during LoadLists, does
        /// nothing.
        /// </summary>
        private void PrivatesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PrivatesList.SelectedItem is not string selected) return;

            _selectedPrivateEntry = selected;
            NewPrivateNickBox.Text = selected;
            // In the all-networks scope the reason comes from the global dictionaries; otherwise
            // the network supplies it. A missing reason shows as an empty box.
            NewPrivateReasonBox.Text = _network is null
                ? GetGlobalIgnoreReason(selected, fullIgnore: false) ?? ""
                : _network.GetPrivateIgnoreReasonForEntry(selected) ?? "";
            SetStatus("Loaded " + selected + " for editing. Change the nickname/pattern or reason, then choose Save ignore; use Remove selected ignore to delete it.");
        }

        /// <summary>
        /// Does the same as the Privates handler for the Everything list, reading full-ignore
        /// reasons instead.
        /// </summary>
        private void EverythingList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (EverythingList.SelectedItem is not string selected) return;

            _selectedEverythingEntry = selected;
            NewEverythingNickBox.Text = selected;
            NewEverythingReasonBox.Text = _network is null
                ? GetGlobalIgnoreReason(selected, fullIgnore: true) ?? ""
                : _network.GetFullIgnoreReasonForEntry(selected) ?? "";
            SetStatus("Loaded " + selected + " for editing. Change the nickname/pattern or reason, then choose Save ignore; use Remove selected ignore to delete it.");
        }

        /// <summary>
        /// Returns the reason stored for this nick in the chosen list's own dictionary. Only when
        /// that reason is missing or blank does it fall back to the shared GlobalIgnoreReasons
        /// dictionary. The result is trimmed, and null means no reason.
        /// </summary>
        private static string? GetGlobalIgnoreReason(string nick, bool fullIgnore)
        {
            var settings = AppSettings.Instance;
            var reasons = fullIgnore ? settings.GlobalFullIgnoreReasons : settings.GlobalPrivateIgnoreReasons;
            string? key = FindDictionaryKeyIgnoreCase(reasons, nick);
            if (key is not null && reasons.TryGetValue(key, out string? specificReason) && !string.IsNullOrWhiteSpace(specificReason))
                return specificReason.Trim();

            // Older app versions stored one reason per shared nickname. Keep
            // reading it only when no list-specific reason has been saved.
            string? legacyKey = FindDictionaryKeyIgnoreCase(settings.GlobalIgnoreReasons, nick);
            return legacyKey is not null
                && settings.GlobalIgnoreReasons.TryGetValue(legacyKey, out string? legacyReason)
                && !string.IsNullOrWhiteSpace(legacyReason)
                    ? legacyReason.Trim()
                    : null;
        }

        /// <summary>
        /// Stores a trimmed reason in the chosen list's dictionary, or removes it when the reason
        /// is blank. A key that differs from the nick only in case is removed first, so the entry
        /// is stored again under the new casing. For example, an existing key "Bob" with nick "bob"
        /// leaves only "bob".
        /// </summary>
        private static void SetGlobalIgnoreReason(string nick, string reason, bool fullIgnore)
        {
            var settings = AppSettings.Instance;
            var reasons = fullIgnore ? settings.GlobalFullIgnoreReasons : settings.GlobalPrivateIgnoreReasons;
            string? existingKey = FindDictionaryKeyIgnoreCase(reasons, nick);

            if (string.IsNullOrWhiteSpace(reason))
            {
                if (existingKey is not null) reasons.Remove(existingKey);
                return;
            }

            if (existingKey is not null && !string.Equals(existingKey, nick, StringComparison.Ordinal))
                reasons.Remove(existingKey);
            reasons[nick] = reason.Trim();
        }

        /// <summary>
        /// Removes reason text that no longer belongs to any entry. It must run after the nick is
        /// removed from the list. The list's own reason is dropped only if the nick is no longer in
        /// that list. The shared GlobalIgnoreReasons entry is dropped only when the nick is in
        /// neither global ignore list.
        /// </summary>
        private static void RemoveUnusedGlobalIgnoreReason(string nick, bool fullIgnore)
        {
            var settings = AppSettings.Instance;
            bool stillInThisList = fullIgnore
                ? settings.GlobalFullyIgnoredNicks.Contains(nick, StringComparer.OrdinalIgnoreCase)
                : settings.GlobalIgnoredNicks.Contains(nick, StringComparer.OrdinalIgnoreCase);
            var listSpecificReasons = fullIgnore ? settings.GlobalFullIgnoreReasons : settings.GlobalPrivateIgnoreReasons;
            if (!stillInThisList)
            {
                string? listSpecificKey = FindDictionaryKeyIgnoreCase(listSpecificReasons, nick);
                if (listSpecificKey is not null) listSpecificReasons.Remove(listSpecificKey);
            }

            bool stillInAnyGlobalList = settings.GlobalIgnoredNicks.Contains(nick, StringComparer.OrdinalIgnoreCase)
                || settings.GlobalFullyIgnoredNicks.Contains(nick, StringComparer.OrdinalIgnoreCase);
            if (stillInAnyGlobalList) return;

            string? legacyKey = FindDictionaryKeyIgnoreCase(settings.GlobalIgnoreReasons, nick);
            if (legacyKey is not null) settings.GlobalIgnoreReasons.Remove(legacyKey);
        }

        /// <summary>
        /// Saves AppSettings and reloads the per-scope lists. Nick-watch changes also need every
        /// network to re-read the global watch list, so refreshWatch triggers that before the
        /// reload.
        /// </summary>
        private bool SaveGlobalLists(bool refreshWatch = false)
        {
            bool saved = AppSettings.Instance.TrySave();
            if (refreshWatch)
                foreach (var network in _networks) network.RefreshGlobalNickWatch();
            LoadLists();
            return saved;
        }

        /// <summary>
        /// Removes one exact entry, ignoring case, from both global ignore lists and from both
        /// ignore lists of every network in _networks. It saves whatever changed and then reports
        /// wildcard rules that would still match the value.
        /// </summary>
        private void RemoveFromAllIgnoreLists_Click(object sender, RoutedEventArgs e)
        {
            // Pre-fills the dialog from the Everything selection, then the Privates selection,
            // then either typed nick box, and finally an empty string.
            string? suggestion = _selectedEverythingEntry
                ?? _selectedPrivateEntry
                ?? (NewEverythingNickBox.Text.Trim().Length > 0 ? NewEverythingNickBox.Text.Trim() : null)
                ?? (NewPrivateNickBox.Text.Trim().Length > 0 ? NewPrivateNickBox.Text.Trim() : null)
                ?? string.Empty;

            var dialog = new RenameGroupWindow(
                "Remove from all ignore lists",
                "Nickname or exact ignore pattern",
                suggestion,
                actionText: "Save")
            {
                Owner = this,
            };

            if (dialog.ShowDialog() != true)
                return;

            string value = dialog.ResultName.Trim();
            if (value.Length == 0)
            {
                SetStatus("Enter a nickname or exact ignore pattern to remove.");
                return;
            }

            var confirm = MessageBox.Show(this,
                $"Remove the exact ignore entry '{value}' from Ignore: Privates and Ignore: Everything across All networks and every configured connection?",
                "Remove from all ignore lists",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
                return;

            var settings = AppSettings.Instance;
            // RemoveAll drops every entry that matches ignoring case, so several case variants
            // count separately in the removed total.
            int privateRemoved = settings.GlobalIgnoredNicks.RemoveAll(n => string.Equals(n, value, StringComparison.OrdinalIgnoreCase));
            int everythingRemoved = settings.GlobalFullyIgnoredNicks.RemoveAll(n => string.Equals(n, value, StringComparison.OrdinalIgnoreCase));

            // Prune unused shared text only after both visible lists are updated.
            if (privateRemoved > 0)
                RemoveUnusedGlobalIgnoreReason(value, fullIgnore: false);
            if (everythingRemoved > 0)
                RemoveUnusedGlobalIgnoreReason(value, fullIgnore: true);

            // Each network adds one count per list it changed, so a network that had the value in
            // both lists adds 2.
            var changedNetworks = new List<string>();
            int networkRemoved = 0;
            foreach (var network in _networks)
            {
                bool hadPrivate = network.Profile.IgnoredNicks.Contains(value, StringComparer.OrdinalIgnoreCase);
                bool hadEverything = network.Profile.FullyIgnoredNicks.Contains(value, StringComparer.OrdinalIgnoreCase);
                if (!hadPrivate && !hadEverything) continue;

                if (hadPrivate) { network.StopIgnoringPrivates(value); networkRemoved++; }
                if (hadEverything) { network.StopIgnoringEverything(value); networkRemoved++; }
                changedNetworks.Add(network.DisplayLabel);
            }

            bool globalChanged = privateRemoved + everythingRemoved > 0;
            // A save is attempted only for a side that changed. An untouched side counts as saved
            // so it cannot cause the warning.
            bool globalSaved = !globalChanged || settings.TrySave();
            bool networkSaved = networkRemoved == 0 || _mainViewModel.TrySaveProfiles();
            LoadLists();

            int removed = privateRemoved + everythingRemoved + networkRemoved;
            var wildcardMatches = new System.Collections.Generic.List<string>();
            // Wildcard matches are looked up only for a literal value, because a pattern typed
            // here has no single nick to test against other patterns.
            if (!value.Contains('*') && !value.Contains('?'))
            {
                foreach (var network in _networks)
                {
                    string? localPattern = network.GetMatchingFullIgnorePatternLocally(value)
                        ?? network.GetMatchingPrivateIgnorePatternLocally(value);
                    if (localPattern is not null)
                        wildcardMatches.Add(network.DisplayLabel + ": " + localPattern);
                }

                // Takes the global match from the first network that reports one. With no networks
                // in _networks, no global match is checked.
                string? globalPattern = _networks
                    .Select(network => network.GetMatchingFullIgnorePatternGlobally(value)
                        ?? network.GetMatchingPrivateIgnorePatternGlobally(value))
                    .FirstOrDefault(pattern => pattern is not null);
                if (globalPattern is not null)
                    wildcardMatches.Add("All networks: " + globalPattern);
            }

            if (removed == 0)
            {
                SetStatus(wildcardMatches.Count > 0
                    ? $"No exact '{value}' entry was stored, but it is still matched by {string.Join("; ", wildcardMatches.Distinct(StringComparer.OrdinalIgnoreCase))}."
                    : $"No exact '{value}' ignore entry was found in any current network or All networks list.");
                return;
            }

            var affected = new System.Collections.Generic.List<string>();
            if (globalChanged)
                affected.Add("All networks");
            // Network labels are deduplicated ignoring case, so two networks with the same display
            // label appear once.
            affected.AddRange(changedNetworks.Distinct(StringComparer.OrdinalIgnoreCase));

            string saveWarning = globalSaved && networkSaved
                ? string.Empty
                : " Warning: TorreTia could not save every changed list to disk.";

            string remainingWildcardWarning = wildcardMatches.Count == 0
                ? string.Empty
                : " A wildcard rule still matches this nick: " + string.Join("; ", wildcardMatches.Distinct(StringComparer.OrdinalIgnoreCase)) + ".";

            // Uses "entry" for exactly one and "entries" otherwise. For example, removing from the
            // global Privates list and from one network's Everything list gives "Removed 2 exact
            // ignore entries".
            SetStatus($"Removed {removed} exact ignore entr{(removed == 1 ? "y" : "ies")} for '{value}' from {string.Join(", ", affected)}.{remainingWildcardWarning}{saveWarning}");
        }

        /// <summary>
        /// Saves the typed Privates rule. If an entry was selected and its text changed, the old
        /// entry is removed first. The reason is stored with the rule in the global dictionaries or
        /// through the network. The order matters: the wildcard warning, then the merge check
        /// against the list before removal, then the change.
        /// </summary>
        private void AddPrivate_Click(object sender, RoutedEventArgs e)
        {
            string nick = NewPrivateNickBox.Text.Trim();
            if (nick.Length == 0) { SetStatus("Enter a nickname to ignore first."); return; }
            if (!ConfirmMatchEverythingIgnore(nick, "Ignore: Privates"))
            {
                SetStatus("Ignore rule was not saved.");
                return;
            }

            string? renamedFrom = _selectedPrivateEntry;
            var existing = _network is null
                ? AppSettings.Instance.GlobalIgnoredNicks
                : _network.Profile.IgnoredNicks;
            if (!ConfirmMergeExistingEntry(renamedFrom, nick, existing, "Ignore: Privates"))
            {
                SetStatus("Edit was not saved.");
                return;
            }

            if (_network is null)
            {
                var settings = AppSettings.Instance;
                // A rename in the global scope removes the old entry and prunes its reason before
                // the new one is added, so the old reason does not linger.
                if (!string.IsNullOrWhiteSpace(renamedFrom)
                    && !string.Equals(renamedFrom, nick, StringComparison.OrdinalIgnoreCase))
                {
                    settings.GlobalIgnoredNicks.RemoveAll(n => string.Equals(n, renamedFrom, StringComparison.OrdinalIgnoreCase));
                    RemoveUnusedGlobalIgnoreReason(renamedFrom, fullIgnore: false);
                }

                // An existing entry is not added again, but its reason is still replaced by the
                // reason box, even when the box is blank.
                bool alreadyThere = settings.GlobalIgnoredNicks.Contains(nick, StringComparer.OrdinalIgnoreCase);
                if (!alreadyThere) settings.GlobalIgnoredNicks.Add(nick);
                SetGlobalIgnoreReason(nick, NewPrivateReasonBox.Text, fullIgnore: false);
                NewPrivateNickBox.Text = ""; NewPrivateReasonBox.Text = "";
                // SaveGlobalLists reloads the lists, which also clears _selectedPrivateEntry, so
                // the next save is treated as a new entry.
                bool savedGlobal = SaveGlobalLists();
                SetStatus(!savedGlobal
                    ? nick + " changed for this session, but TorreTia could not save User Lists to disk."
                    : alreadyThere ? nick + " was already ignored for all networks; its reason was updated." : nick + " added to Ignore: Privates for all networks.");
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(renamedFrom)
                    && !string.Equals(renamedFrom, nick, StringComparison.OrdinalIgnoreCase))
                {
                    _network.StopIgnoringPrivates(renamedFrom);
                }
                // Checked before IgnorePrivates so the status can tell a new rule from a reason
                // update.
                bool alreadyThere = _network.Profile.IgnoredNicks.Contains(nick, StringComparer.OrdinalIgnoreCase);
                _network.IgnorePrivates(nick, NewPrivateReasonBox.Text);
                NewPrivateNickBox.Text = ""; NewPrivateReasonBox.Text = "";
                bool saved = Save();
                SetStatus(!saved
                    ? nick + " changed for this session, but TorreTia could not save the network profile to disk."
                    : alreadyThere ? nick + " was already in Ignore: Privates; its reason was updated." : nick + " added to Ignore: Privates and saved.");
            }
        }

        private void NewPrivateNickBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the nick box runs the same save as the button; KeyEventArgs is a
            // RoutedEventArgs, so it can be passed through.
            if (e.Key == Key.Enter) AddPrivate_Click(sender, e);
        }

        /// <summary>
        /// Removes the selected Privates entry. In the all-networks scope it asks first and prunes
        /// orphaned reasons; in a network scope it removes at once and warns if a global rule still
        /// applies.
        /// </summary>
        private void RemovePrivate_Click(object sender, RoutedEventArgs e)
        {
            if (PrivatesList.SelectedItem is not string nick)
            {
                SetStatus("Select an Ignore: Privates entry to remove first.");
                return;
            }

            if (_network is null)
            {
                var confirm = MessageBox.Show(this,
                    "Remove '" + nick + "' from Ignore: Privates on all networks?",
                    "User Lists",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;

                AppSettings.Instance.GlobalIgnoredNicks.RemoveAll(n => string.Equals(n, nick, StringComparison.OrdinalIgnoreCase));
                RemoveUnusedGlobalIgnoreReason(nick, fullIgnore: false);
                bool savedGlobal = SaveGlobalLists();
                SetStatus(savedGlobal ? nick + " removed from Ignore: Privates for all networks." : nick + " was removed for this session, but TorreTia could not save User Lists to disk.");
                return;
            }

            _network.StopIgnoringPrivates(nick);
            // Checked after the network-level removal, because a global rule still ignores the
            // nick on this network.
            bool stillGlobal = _network.IsIgnoringPrivatesGlobally(nick);
            bool saved = Save();
            SetStatus(!saved
                ? nick + " was removed for this session, but TorreTia could not save the network profile to disk."
                : stillGlobal ? nick + " removed from this network's Ignore: Privates list, but an All networks rule still applies." : nick + " removed from Ignore: Privates.");
        }

        /// <summary>
        /// Does the same as AddPrivate_Click for the Everything list, using the full-ignore reason
        /// dictionary and the network's IgnoreEverything.
        /// </summary>
        private void AddEverything_Click(object sender, RoutedEventArgs e)
        {
            string nick = NewEverythingNickBox.Text.Trim();
            if (nick.Length == 0) { SetStatus("Enter a nickname to ignore first."); return; }
            if (!ConfirmMatchEverythingIgnore(nick, "Ignore: Everything"))
            {
                SetStatus("Ignore rule was not saved.");
                return;
            }

            string? renamedFrom = _selectedEverythingEntry;
            var existing = _network is null
                ? AppSettings.Instance.GlobalFullyIgnoredNicks
                : _network.Profile.FullyIgnoredNicks;
            if (!ConfirmMergeExistingEntry(renamedFrom, nick, existing, "Ignore: Everything"))
            {
                SetStatus("Edit was not saved.");
                return;
            }

            if (_network is null)
            {
                var settings = AppSettings.Instance;
                if (!string.IsNullOrWhiteSpace(renamedFrom)
                    && !string.Equals(renamedFrom, nick, StringComparison.OrdinalIgnoreCase))
                {
                    settings.GlobalFullyIgnoredNicks.RemoveAll(n => string.Equals(n, renamedFrom, StringComparison.OrdinalIgnoreCase));
                    RemoveUnusedGlobalIgnoreReason(renamedFrom, fullIgnore: true);
                }

                // An existing global entry is not duplicated; only its reason is rewritten from
                // the box.
                bool alreadyThere = settings.GlobalFullyIgnoredNicks.Contains(nick, StringComparer.OrdinalIgnoreCase);
                if (!alreadyThere) settings.GlobalFullyIgnoredNicks.Add(nick);
                SetGlobalIgnoreReason(nick, NewEverythingReasonBox.Text, fullIgnore: true);
                NewEverythingNickBox.Text = ""; NewEverythingReasonBox.Text = "";
                bool savedGlobal = SaveGlobalLists();
                SetStatus(!savedGlobal
                    ? nick + " changed for this session, but TorreTia could not save User Lists to disk."
                    : alreadyThere ? nick + " was already fully ignored for all networks; its reason was updated." : nick + " added to Ignore: Everything for all networks.");
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(renamedFrom)
                    && !string.Equals(renamedFrom, nick, StringComparison.OrdinalIgnoreCase))
                {
                    _network.StopIgnoringEverything(renamedFrom);
                }
                // Read before IgnoreEverything so the status can report a reason update for an
                // existing entry.
                bool alreadyThere = _network.Profile.FullyIgnoredNicks.Contains(nick, StringComparer.OrdinalIgnoreCase);
                _network.IgnoreEverything(nick, NewEverythingReasonBox.Text);
                NewEverythingNickBox.Text = ""; NewEverythingReasonBox.Text = "";
                bool saved = Save();
                SetStatus(!saved
                    ? nick + " changed for this session, but TorreTia could not save the network profile to disk."
                    : alreadyThere ? nick + " was already in Ignore: Everything; its reason was updated." : nick + " added to Ignore: Everything and saved.");
            }
        }

        /// <summary>
        /// Enter in the Everything nick box runs the save handler.
        /// </summary>
        private void NewEverythingNickBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) AddEverything_Click(sender, e);
        }

        /// <summary>
        /// Does the same as RemovePrivate_Click for the Everything list; a confirmation is asked
        /// only in the all-networks scope.
        /// </summary>
        private void RemoveEverything_Click(object sender, RoutedEventArgs e)
        {
            if (EverythingList.SelectedItem is not string nick)
            {
                SetStatus("Select an Ignore: Everything entry to remove first.");
                return;
            }

            if (_network is null)
            {
                var confirm = MessageBox.Show(this,
                    "Remove '" + nick + "' from Ignore: Everything on all networks?",
                    "User Lists",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;

                AppSettings.Instance.GlobalFullyIgnoredNicks.RemoveAll(n => string.Equals(n, nick, StringComparison.OrdinalIgnoreCase));
                RemoveUnusedGlobalIgnoreReason(nick, fullIgnore: true);
                bool savedGlobal = SaveGlobalLists();
                SetStatus(savedGlobal ? nick + " removed from Ignore: Everything for all networks." : nick + " was removed for this session, but TorreTia could not save User Lists to disk.");
                return;
            }

            _network.StopIgnoringEverything(nick);
            bool stillGlobal = _network.IsIgnoringEverythingGlobally(nick);
            bool saved = Save();
            SetStatus(!saved
                ? nick + " was removed for this session, but TorreTia could not save the network profile to disk."
                : stillGlobal ? nick + " removed from this network's Ignore: Everything list, but an All networks rule still applies." : nick + " removed from Ignore: Everything.");
        }

        /// <summary>
        /// Saves a nick-watch entry. Unlike the ignore lists it allows no wildcards and stores no
        /// reason. The same rename and merge rules apply, and global changes make every network
        /// refresh its global watch.
        /// </summary>
        private void AddNotify_Click(object sender, RoutedEventArgs e)
        {
            string nick = NewNotifyNickBox.Text.Trim();
            if (nick.Length == 0) { SetStatus("Enter a nickname to watch first."); return; }

            // Runs after the empty check, which has its own message, so "Al*" or "a b" gets the
            // exact-nickname message instead.
            if (!IsValidNickWatchNick(nick))
            {
                SetStatus("Nick Watch requires one exact nickname. Wildcards, masks and spaces are not supported.");
                return;
            }

            string? renamedFrom = _selectedNotifyEntry;
            var existingWatches = _network is null
                ? AppSettings.Instance.GlobalNotifyOnlineNicks
                : _network.Profile.NotifyOnlineNicks;
            if (!ConfirmMergeExistingEntry(renamedFrom, nick, existingWatches, "Nick Watch"))
            {
                SetStatus("Edit was not saved.");
                return;
            }

            if (_network is null)
            {
                var settings = AppSettings.Instance;
                if (!string.IsNullOrWhiteSpace(renamedFrom)
                    && !string.Equals(renamedFrom, nick, StringComparison.OrdinalIgnoreCase))
                {
                    settings.GlobalNotifyOnlineNicks.RemoveAll(n => string.Equals(n, renamedFrom, StringComparison.OrdinalIgnoreCase));
                }

                bool alreadyThere = settings.GlobalNotifyOnlineNicks.Contains(nick, StringComparer.OrdinalIgnoreCase);
                if (!alreadyThere) settings.GlobalNotifyOnlineNicks.Add(nick);
                NewNotifyNickBox.Text = "";
                // refreshWatch makes each network in _networks re-read the global watch list
                // before the lists reload.
                bool savedGlobal = SaveGlobalLists(refreshWatch: true);
                SetStatus(!savedGlobal
                    ? "Nick Watch changed for this session, but TorreTia could not save User Lists to disk."
                    : alreadyThere ? nick + " is already on Nick Watch for all networks." : "Nick Watch enabled for " + nick + " on all networks.");
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(renamedFrom)
                    && !string.Equals(renamedFrom, nick, StringComparison.OrdinalIgnoreCase))
                {
                    _network.StopNotifyWhenOnline(renamedFrom);
                }
                // Read before NotifyWhenOnline so an existing watch is reported as already
                // present.
                bool alreadyThere = _network.Profile.NotifyOnlineNicks.Contains(nick, StringComparer.OrdinalIgnoreCase);
                _network.NotifyWhenOnline(nick);
                NewNotifyNickBox.Text = "";
                bool saved = Save();
                SetStatus(!saved
                    ? "Nick Watch changed for this session, but TorreTia could not save the network profile to disk."
                    : alreadyThere
                      ? nick + " is already on Nick Watch for " + _network.DisplayLabel + "."
                      : $"Nick Watch enabled for {nick} on {_network.DisplayLabel}.");
            }
        }

        /// <summary>
        /// Enter in the notify nick box runs the save handler.
        /// </summary>
        private void NewNotifyNickBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) AddNotify_Click(sender, e);
        }

        /// <summary>
        /// Opening a user card or a private message needs a concrete network's profile name and
        /// host, so those buttons stay off in the all-networks scope; remove works in either scope.
        /// </summary>
        private void NotifyListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool hasSelection = NotifyListBox.SelectedItem is string;
            NotifyUserCardButton.IsEnabled = hasSelection && _network is not null;
            NotifyMessageButton.IsEnabled = hasSelection && _network is not null;
            NotifyRemoveButton.IsEnabled = hasSelection;

            if (NotifyListBox.SelectedItem is string selected)
            {
                _selectedNotifyEntry = selected;
                NewNotifyNickBox.Text = selected;
                SetStatus(_network is null
                    ? "Selected the All networks watch for " + selected + ". Use Save watch to keep/update it or Remove watch to delete it."
                    : $"Selected the {_network.DisplayLabel} watch for {selected}. Use Save watch to keep/update it or Remove watch to delete it.");
            }
        }

        /// <summary>
        /// A double-click opens the user card through the same checks as the button.
        /// </summary>
        private void NotifyListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            NotifyUserCard_Click(sender, e);
        }

        /// <summary>
        /// Does nothing without a concrete network and a selected nick. If
        /// Application.Current.MainWindow is not a MainWindow, nothing happens.
        /// </summary>
        private void NotifyUserCard_Click(object sender, RoutedEventArgs e)
        {
            if (_network is null || NotifyListBox.SelectedItem is not string nick) return;

            if (Application.Current.MainWindow is MainWindow mainWindow)
                mainWindow.PeekOpenUserCard(_network.Profile.Name, _network.Profile.Host, nick);
        }

        /// <summary>
        /// Opens a private message to the selected watched nick on the shown network, with the same
        /// guards as the user card.
        /// </summary>
        private void NotifyMessage_Click(object sender, RoutedEventArgs e)
        {
            if (_network is null || NotifyListBox.SelectedItem is not string nick) return;

            if (Application.Current.MainWindow is MainWindow mainWindow)
                mainWindow.PeekOpenPrivateMessage(_network.Profile.Name, _network.Profile.Host, nick);
        }

        /// <summary>
        /// Removes the selected watch. In the all-networks scope it asks first and refreshes every
        /// network's global watch; in a network scope it removes at once and reports a remaining
        /// global watch.
        /// </summary>
        private void RemoveNotify_Click(object sender, RoutedEventArgs e)
        {
            if (NotifyListBox.SelectedItem is not string nick)
            {
                SetStatus("Select a Nick Watch entry to remove first.");
                return;
            }

            if (_network is null)
            {
                var confirm = MessageBox.Show(this,
                    "Remove the All networks Nick Watch for '" + nick + "'?",
                    "User Lists",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;

                AppSettings.Instance.GlobalNotifyOnlineNicks.RemoveAll(n => string.Equals(n, nick, StringComparison.OrdinalIgnoreCase));
                bool savedGlobal = SaveGlobalLists(refreshWatch: true);
                SetStatus(savedGlobal ? "Nick Watch removed for " + nick + " on all networks." : "Nick Watch was removed for this session, but TorreTia could not save User Lists to disk.");
                return;
            }

            _network.StopNotifyWhenOnline(nick);
            bool stillGlobal = _network.IsWatchingForOnlineGlobally(nick);
            bool saved = Save();
            SetStatus(!saved
                ? "Nick Watch was removed for this session, but TorreTia could not save the network profile to disk."
                : stillGlobal ? "Network-only Nick Watch removed for " + nick + "; the All networks watch still applies." : $"Nick Watch removed for {nick} on {_network.DisplayLabel}.");
        }

        /// <summary>
        /// Clears the selection and edit boxes so the next save adds a new Privates entry instead
        /// of renaming one.
        /// </summary>
        private void NewPrivate_Click(object sender, RoutedEventArgs e)
        {
            PrivatesList.SelectedItem = null;
            _selectedPrivateEntry = null;
            NewPrivateNickBox.Text = "";
            NewPrivateReasonBox.Text = "";
            NewPrivateNickBox.Focus();
            SetStatus("Ready to add a new Ignore: Privates rule.");
        }

        /// <summary>
        /// Prepares the Everything tab for a new entry by clearing its selection, its remembered
        /// entry and both boxes.
        /// </summary>
        private void NewEverything_Click(object sender, RoutedEventArgs e)
        {
            EverythingList.SelectedItem = null;
            _selectedEverythingEntry = null;
            NewEverythingNickBox.Text = "";
            NewEverythingReasonBox.Text = "";
            NewEverythingNickBox.Focus();
            SetStatus("Ready to add a new Ignore: Everything rule.");
        }

        /// <summary>
        /// Prepares the notify tab for a new entry; the selection-dependent buttons are turned off
        /// because clearing the selection may not raise the handler that would do it.
        /// </summary>
        private void NewNotify_Click(object sender, RoutedEventArgs e)
        {
            NotifyListBox.SelectedItem = null;
            _selectedNotifyEntry = null;
            NewNotifyNickBox.Text = "";
            NotifyUserCardButton.IsEnabled = false;
            NotifyMessageButton.IsEnabled = false;
            NotifyRemoveButton.IsEnabled = false;
            NewNotifyNickBox.Focus();
            SetStatus("Ready to add a new Nick Watch entry.");
        }

        /// <summary>
        /// Loads the selected ban pattern into the box and remembers it as the rename source.
        /// </summary>
        private void PermanentBanListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PermanentBanListBox.SelectedItem is not string selected) return;

            _selectedPermanentBanEntry = selected;
            NewPermanentBanBox.Text = selected;
            SetStatus("Loaded " + selected + " for editing. Change the host/pattern and choose Save permanent ban, or remove it.");
        }

        /// <summary>
        /// Clears the ban selection and box so the next save adds instead of renaming.
        /// </summary>
        private void NewPermanentBan_Click(object sender, RoutedEventArgs e)
        {
            PermanentBanListBox.SelectedItem = null;
            _selectedPermanentBanEntry = null;
            NewPermanentBanBox.Text = "";
            NewPermanentBanBox.Focus();
            SetStatus("Ready to add a new Permanent ban rule.");
        }

        private void AddPermanentBan_Click(object sender, RoutedEventArgs e)
        {
            string input = NewPermanentBanBox.Text.Trim();
            if (input.Length == 0)
            {
                SetStatus("Enter a host or host pattern for the Permanent ban list first.");
                return;
            }

            string? entry = NormalizePermanentBanHostPattern(input);
            if (entry is null)
            {
                SetStatus("Permanent bans need a safe host or host pattern. A full nick!ident@host mask is accepted and its host part will be used; a match-everything pattern is not allowed.");
                return;
            }

            if (!ConfirmVeryBroadHostWildcard(entry, "Permanent bans"))
            {
                SetStatus("Permanent ban was not saved.");
                return;
            }

            var settings = AppSettings.Instance;
            // A copy taken before any change; it is restored when TrySave fails.
            var oldPermanentBans = settings.PermanentBanList.ToList();
            string? renamedFrom = _selectedPermanentBanEntry;
            // The merge check compares against the normalized entry, so renaming to a full mask
            // whose host part is already listed also asks first.
            if (!ConfirmMergeExistingEntry(renamedFrom, entry, settings.PermanentBanList, "Permanent bans"))
            {
                SetStatus("Edit was not saved.");
                return;
            }

            if (!string.IsNullOrWhiteSpace(renamedFrom)
                && !string.Equals(renamedFrom, entry, StringComparison.OrdinalIgnoreCase))
            {
                settings.PermanentBanList.RemoveAll(existing => string.Equals(existing, renamedFrom, StringComparison.OrdinalIgnoreCase));
            }

            bool alreadyThere = settings.PermanentBanList.Contains(entry, StringComparer.OrdinalIgnoreCase);
            if (!alreadyThere)
                settings.PermanentBanList.Add(entry);

            bool saved = settings.TrySave();
            // Reloads before checking the result. On failure it restores the copy and reloads
            // again, so the list shows what is actually stored.
            LoadPermanentBanList();
            if (!saved)
            {
                settings.PermanentBanList.Clear();
                settings.PermanentBanList.AddRange(oldPermanentBans);
                LoadPermanentBanList();
                SetStatus("TorreTia could not save the Permanent ban change, so the previous list was kept.");
                return;
            }

            SetStatus(!string.IsNullOrWhiteSpace(renamedFrom)
                && !string.Equals(renamedFrom, entry, StringComparison.OrdinalIgnoreCase)
                    ? $"Permanent ban updated from {renamedFrom} to {entry}."
                    : alreadyThere
                        ? entry + " is already on the Permanent ban list."
                        : entry + " added to the Permanent ban list and saved.");
        }

        /// <summary>
        /// Enter in the ban box runs the save handler.
        /// </summary>
        private void NewPermanentBanBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) AddPermanentBan_Click(sender, e);
        }

        /// <summary>
        /// Removes the selected ban after confirmation. If TrySave fails, the earlier list is
        /// restored before the reload, so the entry reappears.
        /// </summary>
        private void RemovePermanentBan_Click(object sender, RoutedEventArgs e)
        {
            if (PermanentBanListBox.SelectedItem is not string selected)
            {
                SetStatus("Select a Permanent ban entry to remove first.");
                return;
            }

            var confirm = MessageBox.Show(this,
                "Remove '" + selected + "' from the global Permanent ban list?",
                "User Lists",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            var settings = AppSettings.Instance;
            var oldPermanentBans = settings.PermanentBanList.ToList();
            settings.PermanentBanList.RemoveAll(entry => string.Equals(entry, selected, StringComparison.OrdinalIgnoreCase));
            bool saved = settings.TrySave();
            if (!saved)
            {
                settings.PermanentBanList.Clear();
                settings.PermanentBanList.AddRange(oldPermanentBans);
            }
            LoadPermanentBanList();
            SetStatus(saved
                ? selected + " removed from the Permanent ban list."
                : "TorreTia could not save the Permanent ban removal, so the entry was kept.");
        }

        /// <summary>
        /// Loads the selected mask into the box and remembers it as the rename source.
        /// </summary>
        private void TrustedOpsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TrustedOpsListBox.SelectedItem is not string selected) return;

            _selectedTrustedOpEntry = selected;
            NewTrustedOpBox.Text = selected;
            SetStatus("Loaded " + selected + " for editing. Change the mask and choose Save trusted user, or remove it.");
        }

        /// <summary>
        /// Clears the TrustedOpMasks selection and box so the next save adds a new mask.
        /// </summary>
        private void NewTrustedOp_Click(object sender, RoutedEventArgs e)
        {
            TrustedOpsListBox.SelectedItem = null;
            _selectedTrustedOpEntry = null;
            NewTrustedOpBox.Text = "";
            NewTrustedOpBox.Focus();
            SetStatus("Ready to add a new Trusted user mask.");
        }

        /// <summary>
        /// Saves a TrustedOpMasks entry. Unlike bans, the mask is stored as typed, apart from
        /// trimming, and only checked by IsValidTrustedOpMask. A host such as "*.com" after the '@'
        /// needs confirmation. A copy of the list allows a rollback if the save fails.
        /// </summary>
        private void AddTrustedOp_Click(object sender, RoutedEventArgs e)
        {
            string entry = NewTrustedOpBox.Text.Trim();
            if (entry.Length == 0)
            {
                SetStatus("Enter a trusted operator mask first.");
                return;
            }

            if (!IsValidTrustedOpMask(entry))
            {
                SetStatus("Trusted users need a nick/ident@host-style mask such as SomeNick!*@* or *!*@trusted.host. A match-everyone mask is not allowed because it would disable Deop unrecognized users.");
                return;
            }

            // IsVeryBroadHostWildcard checks only the part after the last '@', so "nick!*@*.co.uk"
            // triggers the prompt.
            if (!ConfirmVeryBroadHostWildcard(entry, "Trusted users"))
            {
                SetStatus("Trusted user was not saved.");
                return;
            }

            var settings = AppSettings.Instance;
            var oldTrustedOps = settings.TrustedOpMasks.ToList();
            string? renamedFrom = _selectedTrustedOpEntry;
            if (!ConfirmMergeExistingEntry(renamedFrom, entry, settings.TrustedOpMasks, "Trusted users"))
            {
                SetStatus("Edit was not saved.");
                return;
            }

            if (!string.IsNullOrWhiteSpace(renamedFrom)
                && !string.Equals(renamedFrom, entry, StringComparison.OrdinalIgnoreCase))
            {
                settings.TrustedOpMasks.RemoveAll(existing => string.Equals(existing, renamedFrom, StringComparison.OrdinalIgnoreCase));
            }

            bool alreadyThere = settings.TrustedOpMasks.Contains(entry, StringComparer.OrdinalIgnoreCase);
            if (!alreadyThere)
                settings.TrustedOpMasks.Add(entry);

            bool saved = settings.TrySave();
            // On a failed save the copy is restored and the list reloaded again, so the in-memory
            // list matches the last saved state.
            LoadTrustedOpsList();
            if (!saved)
            {
                settings.TrustedOpMasks.Clear();
                settings.TrustedOpMasks.AddRange(oldTrustedOps);
                LoadTrustedOpsList();
                SetStatus("TorreTia could not save the Trusted users change, so the previous list was kept.");
                return;
            }

            SetStatus(!string.IsNullOrWhiteSpace(renamedFrom)
                && !string.Equals(renamedFrom, entry, StringComparison.OrdinalIgnoreCase)
                    ? $"Trusted user mask updated from {renamedFrom} to {entry}."
                    : alreadyThere
                        ? entry + " is already in Trusted users."
                        : entry + " added to Trusted users and saved.");
        }

        /// <summary>
        /// Enter in the mask box runs the save handler.
        /// </summary>
        private void NewTrustedOpBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) AddTrustedOp_Click(sender, e);
        }

        /// <summary>
        /// Removes the selected mask after confirmation. A failed save restores the earlier list
        /// before the reload.
        /// </summary>
        private void RemoveTrustedOp_Click(object sender, RoutedEventArgs e)
        {
            if (TrustedOpsListBox.SelectedItem is not string selected)
            {
                SetStatus("Select a Trusted users entry to remove first.");
                return;
            }

            var confirm = MessageBox.Show(this,
                "Remove '" + selected + "' from the global Trusted users list?",
                "User Lists",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            var settings = AppSettings.Instance;
            var oldTrustedOps = settings.TrustedOpMasks.ToList();
            settings.TrustedOpMasks.RemoveAll(entry => string.Equals(entry, selected, StringComparison.OrdinalIgnoreCase));
            bool saved = settings.TrySave();
            if (!saved)
            {
                settings.TrustedOpMasks.Clear();
                settings.TrustedOpMasks.AddRange(oldTrustedOps);
            }
            LoadTrustedOpsList();
            SetStatus(saved
                ? selected + " removed from Trusted users."
                : "TorreTia could not save the Trusted users removal, so the entry was kept.");
        }

        /// <summary>
        /// Closing raises Closed, whose handler unsubscribes from MainViewModel's network events.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
