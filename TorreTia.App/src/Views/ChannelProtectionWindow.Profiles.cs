/*
 * Manages the profiles this window edits: adding, copying into, removing and replacing per-channel
 * overrides, exporting and importing profile files, applying templates, summarising the selected
 * profile and editing the global default actions. Most handlers call CommitCurrentCategory first,
 * so values typed into the visible category panel reach the selected profile before it is read or
 * replaced. GetSelectedProfile resolves the combo selection to the default profile, a saved
 * override or the staged pending draft, and ReplaceSelectedProfile writes back to whichever of
 * those three it found. Changes are saved through TryPersistProtectionSettings, and of these
 * handlers only removal puts things back when that save fails. RefreshProfileCombo rebuilds the
 * list after overrides are added or removed, and LoadCategoryPanel reloads the fields after a
 * profile's contents change.
 */
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using TorreTia.App.Models;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

/// <summary>
/// Channel overrides (new, copy from, remove), .mossprotect export and import, templates, the
/// overview and the global default action chain.
/// </summary>
public partial class ChannelProtectionWindow
{
    /// <summary>
    /// Each label and pattern pair separated by a bar is one choice in the open and save dialogs,
    /// with the profile extension listed first.
    /// </summary>
    private const string ProtectionFileFilter = "TorreTia protection profile (*.mossprotect)|*.mossprotect|All files (*.*)|*.*";

    /// <summary>
    /// Creates a saved override for a channel, starting from a copy of the default profile that
    /// inherits the default immunity, like the override staged for a pre-selected channel. A
    /// channel that already has one is just selected.
    /// </summary>
    private void AddProfile_Click(object sender, RoutedEventArgs e)
    {
        // The prompt is pre-filled with the preselected channel or a bare "#"; a cancelled prompt
        // gives null, which the null-conditional Trim passes through as null.
        var channel = PromptGui.InputBox("Channel to give its own protection settings:", "New Channel Override",
            _preselectedChannel ?? "#", this)?.Trim();
        // Empty input, an untouched bare "#" or the default-profile label does not name a channel,
        // so the handler stops without changing anything.
        if (string.IsNullOrEmpty(channel) || channel == "#" || channel == DefaultProfileLabel) return;

        // Unsaved panel edits are committed into the currently selected profile before the
        // selection moves, so when the default is selected they are also part of the copy made
        // below.
        CommitCurrentCategory();
        // The lookup ignores case, so entering "#Chat" finds an existing "#chat" override instead
        // of adding a second one.
        var existing = _settings.ChannelProtectionOverrides
            .FirstOrDefault(p => string.Equals(p.ChannelOverride, channel, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            // The override starts as a copy, so later edits to it never change the default
            // profile.
            var profile = CloneProfile(_settings.DefaultProtectionProfile);
            profile.ChannelOverride = channel;
            profile.Options.UseDefaultImmunity = true;
            _settings.ChannelProtectionOverrides.Add(profile);
            // A staged draft for the same channel is replaced by the saved override.
            if (_pendingChannelProfile is not null
                && string.Equals(_pendingChannelProfile.ChannelOverride, channel, StringComparison.OrdinalIgnoreCase))
            {
                _pendingChannelProfile = null;
                _pendingChannelProfileOriginalJson = null;
            }
            TryPersistProtectionSettings("the new channel override");
        }
        // When an override already existed, its stored name is selected, so entering "#CHAT"
        // selects the saved "#chat".
        RefreshProfileCombo(existing?.ChannelOverride ?? channel);
    }

    /// <summary>
    /// Copies another profile's settings into the selected one, which keeps its own channel name.
    /// </summary>
    private void CopyProfile_Click(object sender, RoutedEventArgs e)
    {
        CommitCurrentCategory();
        var target = ProfileCombo.SelectedItem as string ?? DefaultProfileLabel;
        // The list starts with the default entry, then the other named overrides sorted without
        // regard to case; the target itself and unnamed overrides are left out.
        var sources = new List<string> { DefaultProfileLabel };
        sources.AddRange(_settings.ChannelProtectionOverrides
            .Select(p => p.ChannelOverride)
            .Where(c => !string.IsNullOrEmpty(c) && !string.Equals(c, target, StringComparison.OrdinalIgnoreCase))
            .Select(c => c!)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
        // A profile cannot copy from itself, so the default entry is dropped when the default is
        // the target.
        if (target == DefaultProfileLabel) sources.Remove(DefaultProfileLabel);
        // The list can only be empty when the default is the target and no named override exists.
        if (sources.Count == 0)
        {
            ProfileStatusText.Text = "There is no other protection profile to copy from.";
            return;
        }

        var picker = new SelectionPromptWindow("Copy Protection Settings", "Copy the settings of this profile into " + target + ":", sources) { Owner = this };
        // Cancelling the picker or a non-string selection leaves every profile unchanged.
        if (picker.ShowDialog() != true || picker.SelectedValue is not string source) return;

        // The source name came from the overrides list built above, so First finds the matching
        // entry.
        var from = source == DefaultProfileLabel
            ? _settings.DefaultProtectionProfile
            : _settings.ChannelProtectionOverrides.First(p => string.Equals(p.ChannelOverride, source, StringComparison.OrdinalIgnoreCase));
        // A clone is used so the source and target do not share one object; ReplaceSelectedProfile
        // then gives the copy the target's channel name.
        ReplaceSelectedProfile(CloneProfile(from));
        TryPersistProtectionSettings("the copied protection settings");
        ProfileStatusText.Text = "Copied the settings of " + source + " into " + target + ".";
    }

    /// <summary>
    /// Deletes the selected saved override after confirmation, so the channel inherits the default
    /// profile again. A failed save puts the override back.
    /// </summary>
    private void RemoveProfile_Click(object sender, RoutedEventArgs e)
    {
        var selected = ProfileCombo.SelectedItem as string;
        // The position is kept so a failed save can restore the override at the same place. A
        // selection with no saved override, such as the default entry, gives -1 and the handler
        // does nothing.
        var index = _settings.ChannelProtectionOverrides
            .FindIndex(p => string.Equals(p.ChannelOverride, selected, StringComparison.OrdinalIgnoreCase));
        if (selected is null || index < 0) return;

        var confirm = MessageBox.Show(this,
            "Remove the protection override for " + selected + "? The channel will use (Default settings) again.",
            "Remove Channel Override", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;

        var removed = _settings.ChannelProtectionOverrides[index];
        _settings.ChannelProtectionOverrides.RemoveAt(index);
        // The removal is undone if it cannot be saved, so the list in memory matches what is on
        // disk.
        if (!TryPersistProtectionSettings("the override removal"))
        {
            _settings.ChannelProtectionOverrides.Insert(index, removed);
            return;
        }
        // The list is rebuilt because the removed channel is no longer an entry.
        RefreshProfileCombo();
    }

    /// <summary>
    /// Writes the selected profile, with the fields on screen committed first, to a .mossprotect
    /// file. Chains that use the global defaults are written out as explicit actions.
    /// </summary>
    private void ExportProtectionProfile_Click(object sender, RoutedEventArgs e)
    {
        CommitCurrentCategory();
        var label = ProfileCombo.SelectedItem as string ?? DefaultProfileLabel;
        // Leading channel prefix characters are trimmed, so "#chat" gives the suggested name
        // "TorreTia-Protection-chat.mossprotect".
        var name = label == DefaultProfileLabel ? "Default" : label.TrimStart('#', '&', '!', '+');
        var dialog = new SaveFileDialog
        {
            Title = "Export Protection Profile",
            Filter = ProtectionFileFilter,
            DefaultExt = ".mossprotect",
            AddExtension = true,
            FileName = "TorreTia-Protection-" + string.Concat(name.Split(Path.GetInvalidFileNameChars())) + ".mossprotect"
        };
        if (dialog.ShowDialog(this) != true) return;

        // Only these three exception kinds become a warning box; any other exception still
        // propagates.
        try
        {
            ProtectionProfileFileService.Export(dialog.FileName, GetSelectedProfile(), _settings.DefaultProtectionActions);
            ProfileStatusText.Text = "Exported " + label + " to " + dialog.FileName + ".";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            MessageBox.Show(this, "The protection profile could not be exported: " + ex.Message,
                "Export Protection Profile", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Replaces the selected profile's settings with a .mossprotect file after confirmation. The
    /// imported profile takes the selected profile's channel; its mode comes from the file.
    /// </summary>
    private void ImportProtectionProfile_Click(object sender, RoutedEventArgs e)
    {
        // The dialog confirms nothing about the contents; Import below reads and checks the file.
        var dialog = new OpenFileDialog { Title = "Import Protection Profile", Filter = ProtectionFileFilter };
        if (dialog.ShowDialog(this) != true) return;

        ChannelProtectionProfile imported;
        try
        {
            // A file that cannot be read or parsed is reported and the selected profile stays as
            // it was.
            imported = ProtectionProfileFileService.Import(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            MessageBox.Show(this, "The protection profile could not be imported: " + ex.Message,
                "Import Protection Profile", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var label = ProfileCombo.SelectedItem as string ?? DefaultProfileLabel;
        // The mode is read from the imported profile so the user sees, before confirming, whether
        // it would enforce.
        var confirm = MessageBox.Show(this,
            "Replace the protection settings of " + label + " with " + Path.GetFileName(dialog.FileName) + "?\n\n" +
            "The imported profile runs in " + imported.Mode + " mode. Review its thresholds, exceptions and actions before enforcing it.",
            "Import Protection Profile", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;

        // The imported profile keeps its own mode but takes the selected profile's channel name
        // inside ReplaceSelectedProfile.
        ReplaceSelectedProfile(imported);
        TryPersistProtectionSettings("the imported protection profile");
        ProfileStatusText.Text = "Imported " + Path.GetFileName(dialog.FileName) + " into " + label + " (" + imported.Mode + " mode).";
    }

    /// <summary>
    /// Applies the chosen template to the selected profile. Templates keep the profile's words and
    /// patterns and start in Simulation.
    /// </summary>
    private void ApplyProtectionTemplate_Click(object sender, RoutedEventArgs e)
    {
        // With no template chosen the click does nothing.
        if (ProtectionTemplateCombo.SelectedItem is not string template) return;
        var label = ProfileCombo.SelectedItem as string ?? DefaultProfileLabel;
        var confirm = MessageBox.Show(this,
            "Apply the " + template + " template to " + label + "? Its thresholds replace the current ones and the profile switches to Simulation.",
            "Apply Protection Template", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;

        // Committing first lets the template start from the words and patterns currently on
        // screen.
        CommitCurrentCategory();
        ReplaceSelectedProfile(ProtectionProfileTemplateService.Apply(template, GetSelectedProfile()));
        TryPersistProtectionSettings("the protection template");
        ProfileStatusText.Text = "Applied the " + template + " template to " + label + ". It runs in Simulation until you choose Enforce.";
    }

    /// <summary>
    /// Puts a replacement where the selected profile lives (the defaults, a saved override or the
    /// staged draft) under the selected profile's channel name, then reloads the page.
    /// </summary>
    private void ReplaceSelectedProfile(ChannelProtectionProfile replacement)
    {
        // The selected profile is looked up again here so the replacement goes to the same place
        // the user is editing.
        var current = GetSelectedProfile();
        replacement.ChannelOverride = current.ChannelOverride;
        // Reference comparison decides where the profile lives, so an override whose contents
        // equal the default is not mistaken for it.
        if (ReferenceEquals(current, _settings.DefaultProtectionProfile))
        {
            _settings.DefaultProtectionProfile = replacement;
        }
        else if (ReferenceEquals(current, _pendingChannelProfile))
        {
            // A staged draft stays a draft; it only joins the saved overrides when
            // ApplyPendingChannelProfileIfChanged sees it differ from its snapshot.
            _pendingChannelProfile = replacement;
        }
        else
        {
            // Any other profile is a saved override, replaced at its own index so the list order
            // stays the same.
            var index = _settings.ChannelProtectionOverrides.IndexOf(current);
            _settings.ChannelProtectionOverrides[index] = replacement;
        }
        UpdateProfileStatusText(_preselectedChannel);
        // The panel reloads so its fields show the replacement instead of the old profile.
        LoadCategoryPanel();
    }

    /// <summary>
    /// Summarises which rules of the selected profile are on, and which groups are paused.
    /// </summary>
    private void ProtectionOverview_Click(object sender, RoutedEventArgs e)
    {
        // Committing first makes the summary include values typed but not yet applied.
        CommitCurrentCategory();
        var p = GetSelectedProfile();
        var label = ProfileCombo.SelectedItem as string ?? DefaultProfileLabel;
        // A local helper turns each flag into the "on" or "off" word used on every line below.
        static string OnOff(bool on) => on ? "on" : "off";

        var text = new StringBuilder();
        text.AppendLine(label + " - " + p.Mode + " mode");
        // The pause lines appear only for groups that are switched off, so a profile with all
        // groups enabled shows none of them.
        if (!p.Options.TextProtectionsEnabled) text.AppendLine("Text protections are paused.");
        if (!p.Options.CtcpDccProtectionsEnabled) text.AppendLine("CTCP/DCC protections are paused.");
        if (!p.Options.AllOtherProtectionsEnabled) text.AppendLine("All other protections are paused.");
        text.AppendLine();
        text.AppendLine("Nickname protection: " + OnOff(p.NicknameProtection.Enabled) + $" ({p.NicknameProtection.Patterns.Count} pattern(s), suspicious nicknames {OnOff(p.NicknameProtection.DetectSuspiciousNicknames)})");
        text.AppendLine("Host / ident / account protection: " + OnOff(p.UserIdentityProtection.Enabled));
        text.AppendLine("Mass-highlight / mention spam: " + OnOff(p.MentionSpamProtection.Enabled));
        text.AppendLine("CTCP abuse: " + OnOff(p.CtcpAbuseProtection.Enabled));
        text.AppendLine("Link / channel advertising: " + OnOff(p.InviteSpamProtection.Enabled));
        text.AppendLine("Bad phrases: " + OnOff(p.PhraseProtection.Enabled) + $" ({p.PhraseProtection.Patterns.Count} pattern(s))");
        text.AppendLine($"Censor: group 1 {OnOff(p.Censor.GroupOne.Enabled)}, group 2 {OnOff(p.Censor.GroupTwo.Enabled)}, bad channels {OnOff(p.Censor.BadChannels.Enabled)}");
        text.AppendLine($"Join flood: join/part {OnOff(p.JoinFlood.JoinPartFloodEnabled)}, mass join {OnOff(p.JoinFlood.MassJoinEnabled)}");
        text.AppendLine("Clone protection: " + OnOff(p.CloneProtection.Enabled));
        text.AppendLine($"Takeover: mass deop {OnOff(p.Takeover.MassDeopEnabled)}, mass kick {OnOff(p.Takeover.MassKickEnabled)}, mass ban {OnOff(p.Takeover.MassBanEnabled)}");
        text.AppendLine($"Text protection 1: flood {OnOff(p.TextProtection1.TextFloodEnabled)}, inline phrase {OnOff(p.TextProtection1.InlinePhraseRepeatEnabled)}, scrolling {OnOff(p.TextProtection1.TextScrollEnabled)}, repeating {OnOff(p.TextProtection1.RepeatingEnabled)}, notices {OnOff(p.TextProtection1.NoticeFloodEnabled)}");
        text.AppendLine($"Text protection 2: caps {OnOff(p.TextProtection2.TooManyCapsEnabled)}, attribute flood {OnOff(p.TextProtection2.AttributeFloodEnabled)}, attribute abuse {OnOff(p.TextProtection2.AttributeAbuseEnabled)}");
        text.AppendLine($"Nick flood: user {OnOff(p.Options.NickFloodEnabled)}, host {OnOff(p.Options.HostNickFloodEnabled)}, mass {OnOff(p.Options.MassNickFloodEnabled)}");
        // This counts the exception scopes, not the individual rules inside them.
        text.AppendLine($"Exception scopes with rules: {p.ProtectionExceptions.Count}");
        MessageBox.Show(this, text.ToString(), "Protection Overview", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Edits the global default action chain that every rule with "Use global default actions"
    /// runs.
    /// </summary>
    private void TryActionEngine_Click(object sender, RoutedEventArgs e)
    {
        var window = new ProtectionActionsWindow(_settings.DefaultProtectionActions, "Channel protection", editingGlobalDefaults: true) { Owner = this };
        // Settings are saved only when the dialog returns true; a cancelled dialog starts no save.
        if (window.ShowDialog() == true) TryPersistProtectionSettings("the global default actions");
    }
}
