/*
 * Edits channel protection settings held in the shared AppSettings instance: global flood
 * thresholds and auto-rejoin, plus a picker that switches between the shared default profile and
 * per-channel overrides. Checkbox changes are saved at once, while numeric boxes are read back on
 * focus loss and then reloaded so the boxes show what was stored. A guard flag keeps programmatic
 * control updates from being treated as user edits. When opened for a channel with no saved
 * override, a copy of the default profile is staged in memory and listed in the picker, but
 * nothing is saved. Changing the profile or category refreshes the status text, the category panel
 * and the tile highlight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorreTia.App.Models;
using TorreTia.App.Services;

namespace TorreTia.App.Views
{
    public partial class ChannelProtectionWindow : Window
    {
        private readonly AppSettings _settings = AppSettings.Instance;
        /// <summary>
        /// True only while LoadGlobalProtectionControls writes into the controls, so
        /// GlobalProtectionSetting_Changed does not save in response to its own updates.
        /// </summary>
        private bool _loadingGlobalProtectionControls;

        private void LoadGlobalProtectionControls()
        {
            // The finally block resets the flag even if a write throws; otherwise later checkbox
            // edits would be silently ignored.
            _loadingGlobalProtectionControls = true;
            try
            {
                GlobalChannelProtectionEnabledBox.IsChecked = _settings.ChannelProtectionEnabled;
                GlobalFloodWarnBox.Text = _settings.ChannelFloodWarnThreshold.ToString();
                GlobalFloodKickBox.Text = _settings.ChannelFloodKickThreshold.ToString();
                GlobalFloodWindowBox.Text = _settings.ChannelFloodWindowSeconds.ToString();
                GlobalAutoRejoinBox.IsChecked = _settings.AutoRejoinOnKick;
                GlobalAutoRejoinDelayBox.Text = _settings.AutoRejoinOnKickDelaySeconds.ToString();
            }
            finally
            {
                _loadingGlobalProtectionControls = false;
            }
        }

        private void GlobalProtectionSetting_Changed(object sender, RoutedEventArgs e)
        {
            // Checkbox events raised during loading are skipped here.
            if (_loadingGlobalProtectionControls) return;
            // IsChecked is a nullable bool, so comparing with true maps both false and the
            // indeterminate null state to false.
            _settings.ChannelProtectionEnabled = GlobalChannelProtectionEnabledBox.IsChecked == true;
            _settings.AutoRejoinOnKick = GlobalAutoRejoinBox.IsChecked == true;
            _settings.Save();
        }

        /// <summary>
        /// Rereads all four boxes, not only the one that lost focus, so one handler can serve every
        /// numeric box.
        /// </summary>
        private void GlobalProtectionNumber_LostFocus(object sender, RoutedEventArgs e)
        {
            // Each box is passed with its current stored value and a range: 1 to 100000 for the
            // flood values, and 1 to 60 seconds for the rejoin delay.
            _settings.ChannelFloodWarnThreshold = ParseIntInRange(GlobalFloodWarnBox, _settings.ChannelFloodWarnThreshold, 1, 100000);
            _settings.ChannelFloodKickThreshold = ParseIntInRange(GlobalFloodKickBox, _settings.ChannelFloodKickThreshold, 1, 100000);
            _settings.ChannelFloodWindowSeconds = ParseIntInRange(GlobalFloodWindowBox, _settings.ChannelFloodWindowSeconds, 1, 100000);
            _settings.AutoRejoinOnKickDelaySeconds = ParseIntInRange(GlobalAutoRejoinDelayBox, _settings.AutoRejoinOnKickDelaySeconds, 1, 60);
            _settings.Save();
            // Reloading replaces whatever text was typed with the values actually stored.
            LoadGlobalProtectionControls();
        }

        private void GlobalProtectionDefaults_Click(object sender, RoutedEventArgs e)
        {
            // Only the three flood numbers are reset; the enabled flags and the rejoin delay keep
            // their current values.
            _settings.ChannelFloodWarnThreshold = 6;
            _settings.ChannelFloodKickThreshold = 12;
            _settings.ChannelFloodWindowSeconds = 8;
            _settings.Save();
            LoadGlobalProtectionControls();
        }

        /// <summary>
        /// Reports whether the save succeeded; on failure it writes a message naming the action, or
        /// "Channel Protection" when the action is null or blank, and returns false.
        /// </summary>
        private bool TryPersistProtectionSettings(string action = null)
        {
            if (_settings.TrySave())
            {
                return true;
            }

            // The named status control is checked for null before use.
            if (ProfileStatusText != null)
            {
                var actionText = string.IsNullOrWhiteSpace(action) ? "Channel Protection" : action;
                ProfileStatusText.Text = "TorreTia could not save " + actionText + " to disk. The current protection changes are active for this session only; use Apply changes to retry.";
            }
            return false;
        }

        // ---- Channel override picker ----

        private const string DefaultProfileLabel = "(Default settings)";

        /// <summary>
        /// The channel the window was opened for, or null from the parameterless constructor;
        /// status warnings compare the current selection against it.
        /// </summary>
        private readonly string _preselectedChannel;

        // Staged override for a pre-selected channel that has no saved override yet.
        private ChannelProtectionProfile? _pendingChannelProfile;
        /// <summary>
        /// A JSON snapshot of the staged profile, taken as soon as it is built.
        /// </summary>
        private string? _pendingChannelProfileOriginalJson;

        /// <summary>
        /// Load guards for the exception, nickname protection and category fields, in the same
        /// pattern as the global flag.
        /// </summary>
        private bool _loadingExceptionFields;
        private bool _loadingNicknameProtectionFields;
        private bool _loadingCategoryFields;

        /// <summary>
        /// Passes null, so no channel is staged and the picker starts on the defaults.
        /// </summary>
        public ChannelProtectionWindow() : this(null) { }

        public ChannelProtectionWindow(string preselectChannel)
        {
            InitializeComponent();
            WindowPlacementService.Attach(this, "ChannelProtection");
            LoadGlobalProtectionControls();
            _preselectedChannel = preselectChannel;
            // Staging happens only for a non-blank channel with no saved override; names match
            // case-insensitively, so opening for "#Chat" when "#chat" has an override selects that
            // override instead.
            if (!string.IsNullOrWhiteSpace(preselectChannel)
                && !_settings.ChannelProtectionOverrides.Any(p => string.Equals(p.ChannelOverride, preselectChannel, StringComparison.OrdinalIgnoreCase)))
            {
                // Clones the default profile so edits to the staged copy leave the default profile
                // object untouched.
                _pendingChannelProfile = CloneProfile(_settings.DefaultProtectionProfile);
                _pendingChannelProfile.ChannelOverride = preselectChannel;
                _pendingChannelProfile.Options.UseDefaultImmunity = true;
                _pendingChannelProfileOriginalJson = JsonSerializer.Serialize(_pendingChannelProfile);
            }
            RefreshProfileCombo(preselectChannel);
            // The XAML lists placeholder items in these three combos; ItemsSource throws unless
            // the Items collection is empty first.
            ProtectionTemplateCombo.Items.Clear();
            ExceptionScopeCombo.Items.Clear();
            CategoryCombo.Items.Clear();
            ProtectionTemplateCombo.ItemsSource = ProtectionProfileTemplateService.TemplateNames;
            ProtectionTemplateCombo.SelectedItem = "Normal";
            // ExceptionScopes holds tuples; only their first item is shown as the combo text.
            ExceptionScopeCombo.ItemsSource = ExceptionScopes.Select(x => x.Item1).ToArray();
            ExceptionScopeCombo.SelectedIndex = 0;
            CategoryCombo.ItemsSource = Categories;
            CategoryCombo.SelectedIndex = 0;
            // Fills the category panel and highlights the tile for the first category.
            LoadCategoryPanel();
            UpdateActiveProtectionTile();
        }

        private void RefreshProfileCombo(string preselectChannel = null)
        {
            // The default label always sits at index 0, which the selection and status logic rely
            // on.
            var list = new List<string> { DefaultProfileLabel };
            // Blank override names are dropped and the rest are sorted case-insensitively.
            list.AddRange(_settings.ChannelProtectionOverrides.Select(p => p.ChannelOverride).Where(c => !string.IsNullOrEmpty(c)).OrderBy(c => c, StringComparer.OrdinalIgnoreCase));

            // If a channel was pre-selected and no saved override exists for it yet, surface it
            // now so the user can see it's the one they're about to start protecting.
            // Nothing is saved until they click Apply.
            if (!string.IsNullOrWhiteSpace(preselectChannel) && !list.Any(c => string.Equals(c, preselectChannel, StringComparison.OrdinalIgnoreCase)))
            {
                // The staged channel goes right after the defaults, ahead of the sorted names:
                // ["(Default settings)","#a","#b"] with "#new" becomes ["(Default
                // settings)","#new","#a","#b"].
                list.Insert(1, preselectChannel);
            }

            ProfileCombo.ItemsSource = list;
            // The search starts at index 1, so only channel entries can match; a null channel
            // gives -1, which falls back to the defaults.
            var index = preselectChannel == null ? -1 : list.FindIndex(1, list.Count - 1, c => string.Equals(c, preselectChannel, StringComparison.OrdinalIgnoreCase));
            ProfileCombo.SelectedIndex = index >= 0 ? index : 0;
            UpdateProfileStatusText(preselectChannel);
        }

        private void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = ProfileCombo.SelectedItem as string;
            // Remove is enabled only for a saved override; the staged channel is listed but cannot
            // be removed.
            RemoveProfileButton.IsEnabled = selected != null && selected != DefaultProfileLabel
                                            && _settings.ChannelProtectionOverrides.Any(p => string.Equals(p.ChannelOverride, selected, StringComparison.OrdinalIgnoreCase));
            // Passes the channel the window was opened for, not the current selection, so the
            // mismatch warnings stay tied to that channel.
            UpdateProfileStatusText(_preselectedChannel);
            LoadCategoryPanel();
        }

        private void UpdateProfileStatusText(string preselectChannel)
        {
            // A missing selection is treated as the defaults.
            var selected = ProfileCombo.SelectedItem as string ?? DefaultProfileLabel;
            var isDefaults = selected == DefaultProfileLabel;
            var hasOverride = !isDefaults && _settings.ChannelProtectionOverrides.Any(p => string.Equals(p.ChannelOverride, selected, StringComparison.OrdinalIgnoreCase));

            // Any mode other than Simulation or Off is shown as ENFORCE.
            var mode = GetSelectedProfile().Mode switch
            {
                ProtectionRunMode.Simulation => "SIMULATION",
                ProtectionRunMode.Off => "OFF",
                _ => "ENFORCE"
            };
            // INHERITED means a listed channel without a saved override, which is the staged one.
            var profileState = isDefaults ? "DEFAULT" : hasOverride ? "CUSTOM" : "INHERITED";
            var profile = GetSelectedProfile();
            var paused = new List<string>();
            if (!profile.Options.TextProtectionsEnabled) paused.Add("text");
            if (!profile.Options.CtcpDccProtectionsEnabled) paused.Add("CTCP/DCC");
            if (!profile.Options.AllOtherProtectionsEnabled) paused.Add("remaining");
            // For example, a custom enforcing profile with text and CTCP/DCC paused shows "CUSTOM
            // • ENFORCE • TEXT, CTCP/DCC PAUSED".
            ProfileStateText.Text = paused.Count == 0
                ? profileState + " • " + mode
                : $"{profileState} • {mode} • {string.Join(", ", paused).ToUpperInvariant()} PAUSED";

            // The user is editing the staged-but-unsaved override for this exact channel.
            if (!isDefaults && !hasOverride && _pendingChannelProfile != null
                && string.Equals(selected, _pendingChannelProfile.ChannelOverride, StringComparison.OrdinalIgnoreCase))
            {
                // The early return keeps the generic scope message from overwriting this one.
                ProfileStatusText.Text = "Editing protection for: " + selected + ". This channel currently uses (Default settings). Change anything here and use Apply changes or Save & close to create its own override, or choose (Default settings) above to edit the shared defaults.";
                return;
            }

            var scopeLabel = isDefaults ? "Applies to every channel that doesn't have its own override." : "Only applies to " + selected + " - other channels are unaffected.";
            if (preselectChannel != null && !string.Equals(selected, preselectChannel, StringComparison.OrdinalIgnoreCase) && !isDefaults)
            {
                ProfileStatusText.Text = $"⚠ You're viewing {selected}'s settings, not {preselectChannel}'s. {scopeLabel}";
            }
            else if (preselectChannel != null && isDefaults && _settings.ChannelProtectionOverrides.Any(p => string.Equals(p.ChannelOverride, preselectChannel, StringComparison.OrdinalIgnoreCase)))
            {
                // Covers the case where the window was opened for a channel that has an override,
                // but the user has switched to the defaults.
                ProfileStatusText.Text = $"⚠ {preselectChannel} actually has its own override - changes here won't affect it. Switch to {preselectChannel} above to edit its real settings.";
            }
            else
            {
                // This note lists the paused groups in lowercase, unlike the uppercase state line.
                var groupsPausedNote = paused.Count == 0 ? "" : " Paused groups: " + string.Join(", ", paused) + ". Categories inside a paused group will not run until that group is enabled on the Options page.";
                ProfileStatusText.Text = $"Editing: {selected}. {scopeLabel}{groupsPausedNote}";
            }
        }

        private void ProtectionTile_Click(object sender, RoutedEventArgs e)
        {
            // A tile is acted on only if its Tag exactly matches a known category; case matters
            // here.
            if (sender is Button button && button.Tag is string category && Categories.Contains(category, StringComparer.Ordinal))
            {
                // Setting the selection raises CategoryCombo_SelectionChanged only when the
                // category changes, so the explicit highlight update below covers clicking the
                // tile that is already selected.
                CategoryCombo.SelectedItem = category;
                UpdateActiveProtectionTile();
                // Scrolls the detailed settings section into view for the chosen category.
                DetailedProtectionSettingsSection.BringIntoView();
            }
        }

        private void CategoryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadCategoryPanel();
            UpdateActiveProtectionTile();
        }

        private void UpdateActiveProtectionTile()
        {
            // Returns early if either named control is still null, which can happen while the XAML
            // is still being loaded.
            if (ProtectionModuleTiles == null || CategoryCombo == null) return;
            var selected = CategoryCombo.SelectedItem as string;
            foreach (var button in ProtectionModuleTiles.Children.OfType<Button>())
            {
                // An ordinal match; a button whose Tag is not a string always gets the unselected
                // style.
                var isSelected = string.Equals(button.Tag as string, selected, StringComparison.Ordinal);
                // New brushes are created for every button on each call.
                button.BorderBrush = isSelected
                    ? new SolidColorBrush(Color.FromRgb(0x91, 0xF4, 0x7B))
                    : new SolidColorBrush(Color.FromRgb(0x38, 0x5B, 0x34));
                button.BorderThickness = new Thickness(isSelected ? 2 : 1);
                button.Background = new SolidColorBrush(isSelected ? Color.FromRgb(0x1F, 0x46, 0x1D) : Color.FromRgb(0x13, 0x23, 0x13));
            }
        }
    }
}
