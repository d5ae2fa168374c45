/*
 * Moves protection settings between the currently selected profile and the controls on the
 * combo-flag, Options, Takeover Attempts and Text Protection 1 tabs. The Load methods copy profile
 * values into check boxes and text boxes. The change handlers read every related control back,
 * keep numeric text only if it parses and meets a minimum, put the stored value back into any box
 * that fails, and then call TryPersistProtectionSettings. The two combo-flag lists are rebuilt
 * from the profile's collections after each add, edit or delete, and the selection is restored by
 * index. The shared _loadingCategoryFields flag makes the change handlers return early, so
 * programmatic writes to controls are not read back as edits.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TorreTia.App.Models;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class ChannelProtectionWindow
{
    /// <summary>
    /// Builds one summary string per group in the profile's Censor.ChannelComboFlags, so the list
    /// shows text, not the group objects. A group that is enabled, labelled Spam, with 3 words and
    /// Threshold 2 shows as "[On] Spam - 3 word(s), 2 of them in one channel name". An empty label
    /// shows as "(unnamed)".
    /// </summary>
    private void RefreshChannelComboFlagGroupsList()
    {
        var categorySettings = GetSelectedProfile().Censor;
        // The index is captured before ItemsSource is cleared, because clearing it drops the
        // ListBox selection.
        int prevIdx = ChannelComboFlagGroupsList.SelectedIndex;
        ChannelComboFlagGroupsList.ItemsSource = null;
        ChannelComboFlagGroupsList.ItemsSource = categorySettings.ChannelComboFlags
            .Select(g => $"{(g.Enabled ? "[On] " : "[Off] ")}{(string.IsNullOrEmpty(g.Label) ? "(unnamed)" : g.Label)} - {g.Words.Count} word(s), {g.Threshold} of them in one channel name")
            .ToList();
        // Restores the old position only if it still exists. If the last of 3 groups is deleted,
        // the stale index 2 is out of range for the 2 that remain, so nothing is selected. If the
        // first is deleted, index 0 stays and now selects what was the second group.
        ChannelComboFlagGroupsList.SelectedIndex = prevIdx >= 0 && prevIdx < categorySettings.ChannelComboFlags.Count ? prevIdx : -1;
        // Edit and Delete work on the selected index, so they are enabled only while a row is
        // selected.
        ChannelComboFlagEditButton.IsEnabled = ChannelComboFlagGroupsList.SelectedIndex >= 0;
        ChannelComboFlagDelButton.IsEnabled = ChannelComboFlagGroupsList.SelectedIndex >= 0;
    }

    private void ChannelComboFlagGroupsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ChannelComboFlagEditButton.IsEnabled = ChannelComboFlagGroupsList.SelectedIndex >= 0;
        ChannelComboFlagDelButton.IsEnabled = ChannelComboFlagGroupsList.SelectedIndex >= 0;
    }

    /// <summary>
    /// The new group goes to the editor before it joins the profile. Cancelling the dialog discards
    /// it, so nothing is added or saved.
    /// </summary>
    private void ChannelComboFlagAdd_Click(object sender, RoutedEventArgs e)
    {
        var grp = new ChannelComboFlagGroup { Label = "New flag group" };
        var dlg = new ChannelComboFlagEditorWindow(grp) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        GetSelectedProfile().Censor.ChannelComboFlags.Add(grp);
        TryPersistProtectionSettings();
        RefreshChannelComboFlagGroupsList();
    }

    /// <summary>
    /// Passes the stored group object itself to the editor. Only an OK result triggers a save, but
    /// the list is rebuilt in both cases so the summary matches whatever the group now holds.
    /// </summary>
    private void ChannelComboFlagEdit_Click(object sender, RoutedEventArgs e)
    {
        int idx = ChannelComboFlagGroupsList.SelectedIndex;
        var flags = GetSelectedProfile().Censor.ChannelComboFlags;
        // Guards against a selection that no longer matches the collection, such as -1 or an index
        // left over from another profile.
        if (idx < 0 || idx >= flags.Count) return;
        var dlg = new ChannelComboFlagEditorWindow(flags[idx]) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            TryPersistProtectionSettings();
        }
        RefreshChannelComboFlagGroupsList();
    }

    /// <summary>
    /// Removes the group immediately, with no confirmation, then saves and rebuilds. The rebuild
    /// applies the index-restoring rule in RefreshChannelComboFlagGroupsList.
    /// </summary>
    private void ChannelComboFlagDel_Click(object sender, RoutedEventArgs e)
    {
        int idx = ChannelComboFlagGroupsList.SelectedIndex;
        var flags = GetSelectedProfile().Censor.ChannelComboFlags;
        if (idx < 0 || idx >= flags.Count) return;
        flags.RemoveAt(idx);
        TryPersistProtectionSettings();
        RefreshChannelComboFlagGroupsList();
    }

    /// <summary>
    /// Does the same as the channel-name list, but for TextProtection1.ComboFlags, and adds the
    /// time window. A group with 4 words, Threshold 2 and WindowSeconds 10 shows "4 word(s), 2
    /// within 10s". " • evasion matching" is appended when NormalizePunctuation or
    /// FoldCommonSubstitutions is set.
    /// </summary>
    private void RefreshComboFlagGroupsList()
    {
        var categorySettings = GetSelectedProfile().TextProtection1;
        int prevIdx = ComboFlagGroupsList.SelectedIndex;
        ComboFlagGroupsList.ItemsSource = null;
        ComboFlagGroupsList.ItemsSource = categorySettings.ComboFlags
            .Select(g => $"{(g.Enabled ? "[On] " : "[Off] ")}{(string.IsNullOrEmpty(g.Label) ? "(unnamed)" : g.Label)} - {g.Words.Count} word(s), {g.Threshold} within {g.WindowSeconds}s{(g.NormalizePunctuation || g.FoldCommonSubstitutions ? " • evasion matching" : "")}")
            .ToList();
        ComboFlagGroupsList.SelectedIndex = prevIdx >= 0 && prevIdx < categorySettings.ComboFlags.Count ? prevIdx : -1;
        ComboFlagEditButton.IsEnabled = ComboFlagGroupsList.SelectedIndex >= 0;
        ComboFlagDelButton.IsEnabled = ComboFlagGroupsList.SelectedIndex >= 0;
    }

    private void ComboFlagGroupsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ComboFlagEditButton.IsEnabled = ComboFlagGroupsList.SelectedIndex >= 0;
        ComboFlagDelButton.IsEnabled = ComboFlagGroupsList.SelectedIndex >= 0;
    }

    /// <summary>
    /// Follows the same add, edit and delete pattern as the channel-name groups, using
    /// WordComboFlagEditorWindow and the TextProtection1 collection.
    /// </summary>
    private void ComboFlagAdd_Click(object sender, RoutedEventArgs e)
    {
        var grp = new WordComboFlagGroup { Label = "New flag group" };
        var dlg = new WordComboFlagEditorWindow(grp) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        GetSelectedProfile().TextProtection1.ComboFlags.Add(grp);
        TryPersistProtectionSettings();
        RefreshComboFlagGroupsList();
    }

    private void ComboFlagEdit_Click(object sender, RoutedEventArgs e)
    {
        int idx = ComboFlagGroupsList.SelectedIndex;
        var flags = GetSelectedProfile().TextProtection1.ComboFlags;
        if (idx < 0 || idx >= flags.Count) return;
        var dlg = new WordComboFlagEditorWindow(flags[idx]) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            TryPersistProtectionSettings();
        }
        RefreshComboFlagGroupsList();
    }

    private void ComboFlagDel_Click(object sender, RoutedEventArgs e)
    {
        int idx = ComboFlagGroupsList.SelectedIndex;
        var flags = GetSelectedProfile().TextProtection1.ComboFlags;
        if (idx < 0 || idx >= flags.Count) return;
        flags.RemoveAt(idx);
        TryPersistProtectionSettings();
        RefreshComboFlagGroupsList();
    }

    // ---- Options tab -------------------------------------------------------

    private void LoadOptionsFields()
    {
        // Maps the run mode to a combo index: Simulation is 1, Off is 2, and Enforce or any other
        // value is 0. ProtectionModeCombo_SelectionChanged must keep the reverse of this mapping.
        var profile = GetSelectedProfile();
        var options = profile.Options;
        ProtectionModeCombo.SelectedIndex = profile.Mode switch
        {
            ProtectionRunMode.Simulation => 1,
            ProtectionRunMode.Off => 2,
            _ => 0
        };
        TextProtectionsEnabledBox.IsChecked = options.TextProtectionsEnabled;
        CtcpDccProtectionsEnabledBox.IsChecked = options.CtcpDccProtectionsEnabled;
        AllOtherProtectionsEnabledBox.IsChecked = options.AllOtherProtectionsEnabled;
        KickCounterEnabledBox.IsChecked = options.KickCounterEnabled;
        // The total kick count lives on _settings, not on the profile, so every profile shows and
        // edits the same number.
        TotalKickCountBox.Text = _settings.TotalKickCount.ToString();
        RefreshIgnoredCommandPrefixesList();
        NickFloodEnabledBox.IsChecked = options.NickFloodEnabled;
        NickFloodCountBox.Text = options.NickFloodCount.ToString();
        NickFloodWindowBox.Text = options.NickFloodWindowSeconds.ToString();
        HostNickFloodEnabledBox.IsChecked = options.HostNickFloodEnabled;
        HostNickFloodCountBox.Text = options.HostNickFloodCount.ToString();
        HostNickFloodWindowBox.Text = options.HostNickFloodWindowSeconds.ToString();
        MassNickFloodEnabledBox.IsChecked = options.MassNickFloodEnabled;
        MassNickFloodCountBox.Text = options.MassNickFloodCount.ToString();
        MassNickFloodDistinctUsersBox.Text = options.MassNickFloodDistinctUsers.ToString();
        MassNickFloodWindowBox.Text = options.MassNickFloodWindowSeconds.ToString();
        EnforceBansBox.IsChecked = options.EnforceBans;
        DetectBansAgainstYouBox.IsChecked = options.DetectBansAgainstYou;
        IgnoreBroadBansBox.IsChecked = options.IgnoreBroadBans;
        DeopUnrecognizedUsersBox.IsChecked = options.DeopUnrecognizedUsers;
        // Index 0 is the fallback profile, and an index of -1 (nothing selected) is treated the
        // same way.
        bool isFallbackProfile = ProfileCombo.SelectedIndex <= 0;
        // The toggle only applies to a profile — the fallback profile has nothing to inherit from.
        UseDefaultImmunityBox.IsEnabled = !isFallbackProfile;
        // The fallback profile always shows the inherit toggle unchecked, whatever its stored
        // UseDefaultImmunity value is.
        UseDefaultImmunityBox.IsChecked = !isFallbackProfile && options.UseDefaultImmunity;
        // While a profile inherits, the immunity boxes show the fallback profile's values instead
        // of the profile's own stored values.
        var displayedImmunity = !isFallbackProfile && options.UseDefaultImmunity
            ? _settings.DefaultProtectionProfile.Options : options;
        IrcOpsImmuneBox.IsChecked = displayedImmunity.IrcOpsImmune;
        OwnersAdminsImmuneBox.IsChecked = displayedImmunity.OwnersAdminsImmune;
        OpsImmuneBox.IsChecked = displayedImmunity.OpsImmune;
        HalfopsImmuneBox.IsChecked = displayedImmunity.HalfopsImmune;
        VoicedImmuneBox.IsChecked = displayedImmunity.VoicedImmune;
        RegisteredUsersImmuneBox.IsChecked = displayedImmunity.RegisteredUsersImmune;
        // Disables the immunity boxes when inheriting, and refreshes the mirrored values.
        UpdateImmunityEditorState();
    }

    private void ProtectionModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made while fields are loading or before the window has loaded, and
        // ignores a cleared selection (index -1), so none of these overwrite the profile's mode.
        if (_loadingCategoryFields || !IsLoaded || ProtectionModeCombo.SelectedIndex < 0)
            return;
        var profile = GetSelectedProfile();
        // This is the reverse of the mapping in LoadOptionsFields. Index 0 and any unexpected
        // index both become Enforce.
        profile.Mode = ProtectionModeCombo.SelectedIndex switch
        {
            1 => ProtectionRunMode.Simulation,
            2 => ProtectionRunMode.Off,
            _ => ProtectionRunMode.Enforce
        };
        TryPersistProtectionSettings();
        // Refreshes the status text for _preselectedChannel after saving, so the new mode shows at
        // once.
        UpdateProfileStatusText(_preselectedChannel);
    }

    /// <summary>
    /// Whichever control raised the event, every Options field is read back from its control, so
    /// one handler serves the whole tab.
    /// </summary>
    private void OptionsCategory_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingCategoryFields) return;
        var o = GetSelectedProfile().Options;
        o.TextProtectionsEnabled = TextProtectionsEnabledBox.IsChecked == true;
        o.CtcpDccProtectionsEnabled = CtcpDccProtectionsEnabledBox.IsChecked == true;
        o.AllOtherProtectionsEnabled = AllOtherProtectionsEnabledBox.IsChecked == true;
        o.KickCounterEnabled = KickCounterEnabledBox.IsChecked == true;
        // Zero is allowed for the total kick count. Text such as "abc" or "-1" is replaced with
        // the stored count, and the stored count stays unchanged.
        if (int.TryParse(TotalKickCountBox.Text, out int totalKicks) && totalKicks >= 0)
            _settings.TotalKickCount = totalKicks;
        else
            TotalKickCountBox.Text = _settings.TotalKickCount.ToString();
        o.NickFloodEnabled = NickFloodEnabledBox.IsChecked == true;
        // Flood counts must be at least 2 and windows at least 1 second. Typing "1" into the nick
        // flood count puts the previous count back in the box, and the model keeps that previous
        // count.
        if (int.TryParse(NickFloodCountBox.Text, out int nickCount) && nickCount >= 2) o.NickFloodCount = nickCount; else NickFloodCountBox.Text = o.NickFloodCount.ToString();
        if (int.TryParse(NickFloodWindowBox.Text, out int nickWindow) && nickWindow >= 1) o.NickFloodWindowSeconds = nickWindow; else NickFloodWindowBox.Text = o.NickFloodWindowSeconds.ToString();
        o.HostNickFloodEnabled = HostNickFloodEnabledBox.IsChecked == true;
        if (int.TryParse(HostNickFloodCountBox.Text, out int hostCount) && hostCount >= 2) o.HostNickFloodCount = hostCount; else HostNickFloodCountBox.Text = o.HostNickFloodCount.ToString();
        if (int.TryParse(HostNickFloodWindowBox.Text, out int hostWindow) && hostWindow >= 1) o.HostNickFloodWindowSeconds = hostWindow; else HostNickFloodWindowBox.Text = o.HostNickFloodWindowSeconds.ToString();
        o.MassNickFloodEnabled = MassNickFloodEnabledBox.IsChecked == true;
        if (int.TryParse(MassNickFloodCountBox.Text, out int massCount) && massCount >= 2) o.MassNickFloodCount = massCount; else MassNickFloodCountBox.Text = o.MassNickFloodCount.ToString();
        // The distinct-users field for mass nick floods has the same minimum of 2 as the flood
        // counts.
        if (int.TryParse(MassNickFloodDistinctUsersBox.Text, out int massDistinct) && massDistinct >= 2) o.MassNickFloodDistinctUsers = massDistinct; else MassNickFloodDistinctUsersBox.Text = o.MassNickFloodDistinctUsers.ToString();
        if (int.TryParse(MassNickFloodWindowBox.Text, out int massWindow) && massWindow >= 1) o.MassNickFloodWindowSeconds = massWindow; else MassNickFloodWindowBox.Text = o.MassNickFloodWindowSeconds.ToString();
        o.EnforceBans = EnforceBansBox.IsChecked == true;
        o.DetectBansAgainstYou = DetectBansAgainstYouBox.IsChecked == true;
        o.IgnoreBroadBans = IgnoreBroadBansBox.IsChecked == true;
        o.DeopUnrecognizedUsers = DeopUnrecognizedUsersBox.IsChecked == true;
        bool isFallbackProfile = ProfileCombo.SelectedIndex <= 0;
        // The fallback profile can never inherit immunity, even if its check box somehow reads
        // checked.
        o.UseDefaultImmunity = !isFallbackProfile && UseDefaultImmunityBox.IsChecked == true;
        // While inheriting, the immunity boxes hold mirrored fallback values. Skipping them here
        // leaves the profile's own stored immunity settings as they were, ready for when
        // inheritance is turned off.
        if (!o.UseDefaultImmunity)
        {
            o.IrcOpsImmune = IrcOpsImmuneBox.IsChecked == true;
            o.OwnersAdminsImmune = OwnersAdminsImmuneBox.IsChecked == true;
            o.OpsImmune = OpsImmuneBox.IsChecked == true;
            o.HalfopsImmune = HalfopsImmuneBox.IsChecked == true;
            o.VoicedImmune = VoicedImmuneBox.IsChecked == true;
            o.RegisteredUsersImmune = RegisteredUsersImmuneBox.IsChecked == true;
        }
        // Runs before saving, so the boxes are disabled and re-mirrored as soon as the inherit
        // toggle changes.
        UpdateImmunityEditorState();
        TryPersistProtectionSettings();
    }

    private void UpdateImmunityEditorState()
    {
        // Computes inheritance from the controls, not the model. It counts only for a non-fallback
        // profile whose inherit box is checked.
        bool inheriting = ProfileCombo.SelectedIndex > 0 && UseDefaultImmunityBox.IsChecked == true;
        IrcOpsImmuneBox.IsEnabled = !inheriting;
        OwnersAdminsImmuneBox.IsEnabled = !inheriting;
        OpsImmuneBox.IsEnabled = !inheriting;
        HalfopsImmuneBox.IsEnabled = !inheriting;
        VoicedImmuneBox.IsEnabled = !inheriting;
        RegisteredUsersImmuneBox.IsEnabled = !inheriting;
        if (inheriting)
        {
            // Mirror the fallback profile's settings in the boxes while inheriting, so flipping
            // the shared toggle shows concretely where it gets its protections from. These
            // mirror values aren't the room's own, so they stay out of the save.
            var defaults = _settings.DefaultProtectionProfile.Options;
            // Raises the loading flag while writing the mirrored values, so handlers that check
            // it, such as OptionsCategory_Changed, return early instead of saving them. The
            // previous value is restored in finally, so a call made during a load leaves the flag
            // set.
            bool prevLoading = _loadingCategoryFields;
            _loadingCategoryFields = true;
            try
            {
                IrcOpsImmuneBox.IsChecked = defaults.IrcOpsImmune;
                OwnersAdminsImmuneBox.IsChecked = defaults.OwnersAdminsImmune;
                OpsImmuneBox.IsChecked = defaults.OpsImmune;
                HalfopsImmuneBox.IsChecked = defaults.HalfopsImmune;
                VoicedImmuneBox.IsChecked = defaults.VoicedImmune;
                RegisteredUsersImmuneBox.IsChecked = defaults.RegisteredUsersImmune;
            }
            finally { _loadingCategoryFields = prevLoading; }
        }
    }

    /// <summary>
    /// The actions dialog receives the profile's NickFloodActions collection itself. The settings
    /// are saved only when the dialog returns OK. The other action buttons on this tab and the
    /// Takeover tab follow the same pattern.
    /// </summary>
    private void NickFloodActions_Click(object sender, RoutedEventArgs e)
    {
        var win = new ProtectionActionsWindow(GetSelectedProfile().Options.NickFloodActions, "Nick flood - individual user") { Owner = this };
        if (win.ShowDialog() == true) TryPersistProtectionSettings();
    }

    private void HostNickFloodActions_Click(object sender, RoutedEventArgs e)
    {
        var win = new ProtectionActionsWindow(GetSelectedProfile().Options.HostNickFloodActions, "Host nick flood") { Owner = this };
        if (win.ShowDialog() == true) TryPersistProtectionSettings();
    }

    private void MassNickFloodActions_Click(object sender, RoutedEventArgs e)
    {
        var win = new ProtectionActionsWindow(GetSelectedProfile().Options.MassNickFloodActions, "Mass nick flood") { Owner = this };
        if (win.ShowDialog() == true) TryPersistProtectionSettings();
    }

    // ---- Takeover Attempts tab ---------------------------------------------

    private void LoadTakeoverFields()
    {
        // Copies the profile's Takeover settings (mass deop, kick and ban thresholds, plus the two
        // detection toggles) into their controls.
        var t = GetSelectedProfile().Takeover;
        MassDeopEnabledBox.IsChecked = t.MassDeopEnabled;
        MassDeopCountBox.Text = t.MassDeopCount.ToString();
        MassDeopWindowBox.Text = t.MassDeopWindowSeconds.ToString();
        MassKickEnabledBox.IsChecked = t.MassKickEnabled;
        MassKickCountBox.Text = t.MassKickCount.ToString();
        MassKickWindowBox.Text = t.MassKickWindowSeconds.ToString();
        MassBanUsersEnabledBox.IsChecked = t.MassBanUsersEnabled;
        MassBanUsersCountBox.Text = t.MassBanUsersCount.ToString();
        MassBanUsersWindowBox.Text = t.MassBanUsersWindowSeconds.ToString();
        MassBanEnabledBox.IsChecked = t.MassBanEnabled;
        MassBanCountBox.Text = t.MassBanCount.ToString();
        MassBanWindowBox.Text = t.MassBanWindowSeconds.ToString();
        DetectLimitOneBox.IsChecked = t.DetectLimitSetToOne;
        DetectLockdownComboBox.IsChecked = t.DetectLockdownCombo;
    }

    /// <summary>
    /// Reads every Takeover control back on any change. Counts below 2 or windows below 1 second,
    /// and unparsable text, are replaced in the box with the stored value.
    /// </summary>
    private void TakeoverCategory_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingCategoryFields) return;
        var t = GetSelectedProfile().Takeover;
        t.MassDeopEnabled = MassDeopEnabledBox.IsChecked == true;
        if (int.TryParse(MassDeopCountBox.Text, out int massDeopCount) && massDeopCount >= 2) t.MassDeopCount = massDeopCount; else MassDeopCountBox.Text = t.MassDeopCount.ToString();
        if (int.TryParse(MassDeopWindowBox.Text, out int massDeopWindow) && massDeopWindow >= 1) t.MassDeopWindowSeconds = massDeopWindow; else MassDeopWindowBox.Text = t.MassDeopWindowSeconds.ToString();
        t.MassKickEnabled = MassKickEnabledBox.IsChecked == true;
        if (int.TryParse(MassKickCountBox.Text, out int massKickCount) && massKickCount >= 2) t.MassKickCount = massKickCount; else MassKickCountBox.Text = t.MassKickCount.ToString();
        if (int.TryParse(MassKickWindowBox.Text, out int massKickWindow) && massKickWindow >= 1) t.MassKickWindowSeconds = massKickWindow; else MassKickWindowBox.Text = t.MassKickWindowSeconds.ToString();
        t.MassBanUsersEnabled = MassBanUsersEnabledBox.IsChecked == true;
        if (int.TryParse(MassBanUsersCountBox.Text, out int massBanUsersCount) && massBanUsersCount >= 2) t.MassBanUsersCount = massBanUsersCount; else MassBanUsersCountBox.Text = t.MassBanUsersCount.ToString();
        if (int.TryParse(MassBanUsersWindowBox.Text, out int massBanUsersWindow) && massBanUsersWindow >= 1) t.MassBanUsersWindowSeconds = massBanUsersWindow; else MassBanUsersWindowBox.Text = t.MassBanUsersWindowSeconds.ToString();
        t.MassBanEnabled = MassBanEnabledBox.IsChecked == true;
        if (int.TryParse(MassBanCountBox.Text, out int massBanCount) && massBanCount >= 2) t.MassBanCount = massBanCount; else MassBanCountBox.Text = t.MassBanCount.ToString();
        if (int.TryParse(MassBanWindowBox.Text, out int massBanWindow) && massBanWindow >= 1) t.MassBanWindowSeconds = massBanWindow; else MassBanWindowBox.Text = t.MassBanWindowSeconds.ToString();
        // The two toggles have no numeric field and are copied directly.
        t.DetectLimitSetToOne = DetectLimitOneBox.IsChecked == true;
        t.DetectLockdownCombo = DetectLockdownComboBox.IsChecked == true;
        TryPersistProtectionSettings();
    }

    /// <summary>
    /// Each Takeover actions button edits its own actions collection on the profile with the same
    /// OK-only save.
    /// </summary>
    private void MassDeopActions_Click(object sender, RoutedEventArgs e)
    {
        var win = new ProtectionActionsWindow(GetSelectedProfile().Takeover.MassDeopActions, "Mass deop detected") { Owner = this };
        if (win.ShowDialog() == true) TryPersistProtectionSettings();
    }

    private void MassKickActions_Click(object sender, RoutedEventArgs e)
    {
        var win = new ProtectionActionsWindow(GetSelectedProfile().Takeover.MassKickActions, "Mass kick detected") { Owner = this };
        if (win.ShowDialog() == true) TryPersistProtectionSettings();
    }

    private void MassBanUsersActions_Click(object sender, RoutedEventArgs e)
    {
        var win = new ProtectionActionsWindow(GetSelectedProfile().Takeover.MassBanUsersActions, "Mass ban detected") { Owner = this };
        if (win.ShowDialog() == true) TryPersistProtectionSettings();
    }

    private void MassBanActions_Click(object sender, RoutedEventArgs e)
    {
        var win = new ProtectionActionsWindow(GetSelectedProfile().Takeover.MassBanActions, "Mass ban / lockdown detected") { Owner = this };
        if (win.ShowDialog() == true) TryPersistProtectionSettings();
    }

    // ---- Text Protection 1 tab ---------------------------------------------

    private void LoadTextProtection1Fields()
    {
        // Fills the Text Protection 1 tab from the profile's TextProtection1 settings.
        var tp = GetSelectedProfile().TextProtection1;

        // Rebuilds the text combo-flag list for the selected profile. If the old selection index
        // still fits, it is kept.
        RefreshComboFlagGroupsList();

        TextFloodEnabledBox.IsChecked = tp.TextFloodEnabled;
        TextFloodBytesBox.Text = tp.TextFloodBytes.ToString();
        TextFloodWindowBox.Text = tp.TextFloodWindowSeconds.ToString();

        // The inline phrase minimum and maximum lengths, the repeat count and the minimum message
        // length are loaded as separate plain numbers. Nothing here checks them against each
        // other.
        InlinePhraseEnabledBox.IsChecked = tp.InlinePhraseRepeatEnabled;
        InlinePhraseMinBox.Text = tp.InlinePhraseMinLength.ToString();
        InlinePhraseMaxBox.Text = tp.InlinePhraseMaxLength.ToString();
        InlinePhraseCountBox.Text = tp.InlinePhraseRepeatCount.ToString();
        InlinePhraseMessageLengthBox.Text = tp.InlinePhraseMinMessageLength.ToString();

        TextScrollEnabledBox.IsChecked = tp.TextScrollEnabled;
        TextScrollLinesBox.Text = tp.TextScrollLines.ToString();
        TextScrollWindowBox.Text = tp.TextScrollWindowSeconds.ToString();

        RepeatingEnabledBox.IsChecked = tp.RepeatingEnabled;
        RepeatingCountBox.Text = tp.RepeatingCount.ToString();
        RepeatingWindowBox.Text = tp.RepeatingWindowSeconds.ToString();

        NoticeFloodEnabledBox.IsChecked = tp.NoticeFloodEnabled;
        NoticeFloodLinesBox.Text = tp.NoticeFloodLines.ToString();
        NoticeFloodWindowBox.Text = tp.NoticeFloodWindowSeconds.ToString();

        // These two values are loaded as plain line counts and have no matching enable box on this
        // tab.
        TopicRequestLinesBox.Text = tp.TopicRequestEqualsLines.ToString();
        SoundRequestLinesBox.Text = tp.SoundRequestEqualsLines.ToString();
    }
}
