/*
 * Handles the Channel Protection dialog's action buttons: opening the AI review and evidence
 * windows, switching the selected profile between Simulation and Enforce, and saving or closing.
 * Every path that saves follows the same order. CommitCurrentCategory first pushes the visible
 * category's fields into the profile. ApplyPendingChannelProfileIfChanged then turns an edited
 * pending channel profile into a stored override, and only after that does _settings.TrySave run,
 * so on-screen edits are written with it. If saving fails, the in-memory settings keep the changes
 * and a status message says so instead of closing.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

public partial class ChannelProtectionWindow : Window
{
    private void AiReview_Click(object sender, RoutedEventArgs e)
    {
        // A selected item other than the default label names the channel. Otherwise the channel
        // comes from _preselectedChannel, so a window opened for one channel still targets it
        // while Default is shown.
        string? selected = ProfileCombo.SelectedItem as string;
        string? channel = selected != null && selected != DefaultProfileLabel
            ? selected
            : _preselectedChannel;

        // Collects every buffer from all networks of the main window's view model. If the main
        // window or its DataContext is not a MainViewModel, the sequence is empty and the lookup
        // below gives null.
        var allBuffers = (Application.Current.MainWindow?.DataContext as MainViewModel)?.NetworkGroups.SelectMany(g => g.Networks).SelectMany(n => n.Buffers) ?? Enumerable.Empty<BufferViewModel>();
        // The name match ignores case, so "#Foo" finds a buffer named "#foo". If the same channel
        // is open on several networks, the first one in group order wins.
        BufferViewModel? target = !string.IsNullOrWhiteSpace(channel)
            ? allBuffers.FirstOrDefault(b => b.Kind == BufferKind.Channel && string.Equals(b.Name, channel, StringComparison.OrdinalIgnoreCase))
            : null;

        if (target == null)
        {
            // Falls back to the main window's active buffer, but only if that buffer is a channel;
            // a query or server buffer is ignored.
            BufferViewModel? active = (Application.Current.MainWindow?.DataContext as MainViewModel)?.ActiveBuffer;
            if (active is { Kind: BufferKind.Channel })
                target = active;
        }

        if (target == null)
        {
            MessageBox.Show(this, "Open or select a channel in TorreTia first, then try AI Review again.",
                "AI Moderation Review", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Opened without blocking, with this window as owner, for the network of the buffer that
        // was found.
        var win = new AiModerationWindow(target.Network, target) { Owner = this };
        win.Show();
    }

    private void EvidenceLog_Click(object sender, RoutedEventArgs e)
    {
        string? selected = ProfileCombo.SelectedItem as string;
        // Uses the same channel choice as the AI review, but this window opens modally.
        var win = new ProtectionEvidenceWindow(
            selected != null && selected != DefaultProfileLabel ? selected : _preselectedChannel)
        {
            Owner = this
        };
        win.ShowDialog();
    }

    private void SimulationNow_Click(object sender, RoutedEventArgs e)
    {
        // Commits the visible fields and any pending per-channel profile first, so that
        // GetSelectedProfile returns the profile that is actually stored before its mode is
        // changed.
        CommitCurrentCategory();
        ApplyPendingChannelProfileIfChanged();

        ChannelProtectionProfile profile = GetSelectedProfile();
        profile.Mode = ProtectionRunMode.Simulation;
        bool saved = _settings.TrySave();
        if (ProtectionModeCombo is not null)
        {
            // The flag is raised while the mode combo is changed from code and is reset in finally
            // even if the assignment throws. Here index 1 is paired with Simulation;
            // EnforceNow_Click uses index 0 for Enforce.
            _loadingCategoryFields = true;
            try { ProtectionModeCombo.SelectedIndex = 1; }
            finally { _loadingCategoryFields = false; }
        }

        string label = ProfileCombo.SelectedItem as string ?? DefaultProfileLabel;
        // The mode has already changed in memory whether or not the save worked; only the message
        // differs.
        ProfileStatusText.Text = saved
            ? label + " is now in Simulation mode. TorreTia will record what would have happened but will not send protection moderation commands."
            : label + " is in Simulation mode for this session, but TorreTia could not save the change to disk. Try Apply changes again.";
    }

    private void EnforceNow_Click(object sender, RoutedEventArgs e)
    {
        string label = ProfileCombo.SelectedItem as string ?? DefaultProfileLabel;
        // No is the default button, and any answer other than Yes returns before anything is
        // committed or changed.
        MessageBoxResult confirm = MessageBox.Show(this,
            "Switch " + label + " to ENFORCE mode?" + "\n\n" +
            "Real Channel Protection actions such as warnings, kicks and bans can be sent when a rule triggers and you have sufficient privileges." + "\n\n" +
            "It is best to review Simulation evidence first, especially after changing thresholds or patterns.",
            "Enable Channel Protection Enforcement",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirm != MessageBoxResult.Yes)
            return;

        CommitCurrentCategory();
        ApplyPendingChannelProfileIfChanged();

        ChannelProtectionProfile profile = GetSelectedProfile();
        // Same sequence as SimulationNow_Click, but it runs only after the user confirms.
        profile.Mode = ProtectionRunMode.Enforce;
        bool saved = _settings.TrySave();
        if (ProtectionModeCombo is not null)
        {
            _loadingCategoryFields = true;
            try { ProtectionModeCombo.SelectedIndex = 0; }
            finally { _loadingCategoryFields = false; }
        }

        ProfileStatusText.Text = saved
            ? label + " is now in ENFORCE mode. Real protection actions can run when rules trigger and you have sufficient channel privileges."
            : label + " is in ENFORCE mode for this session, but TorreTia could not save the change to disk. Try Apply changes again.";
    }

    private void CommitCurrentCategory()
    {
        // Dispatches on the exact text of the category combo item, so these labels must match the
        // combo's entries. An unmatched or null label commits nothing but still falls through to
        // the persist call.
        switch (CategoryCombo.SelectedItem as string)
        {
            case "Nickname protection":
                // Nickname fields are committed with persist: false because
                // TryPersistProtectionSettings below saves once for every category. The other
                // categories reuse their change handlers with a new RoutedEventArgs.
                CommitNicknameProtectionFields(persist: false);
                break;
            case "Host / ident / account protection":
                IdentityProtectionCategory_Changed(this, new RoutedEventArgs());
                break;
            case "Mass-highlight / mention spam":
                MentionSpamProtectionCategory_Changed(this, new RoutedEventArgs());
                break;
            case "CTCP abuse protection":
                CtcpAbuseProtectionCategory_Changed(this, new RoutedEventArgs());
                break;
            case "Link / channel advertising":
                InviteSpamProtectionCategory_Changed(this, new RoutedEventArgs());
                break;
            case "Bad phrase / regex protection":
                PhraseProtectionCategory_Changed(this, new RoutedEventArgs());
                break;
            case "Trusted users / exceptions":
                ProtectionExceptions_Changed(this, new RoutedEventArgs());
                break;
            case "Clone protection":
                CloneCategory_Changed(this, new RoutedEventArgs());
                break;
            case "Join flood protection":
                JoinFloodCategory_Changed(this, new RoutedEventArgs());
                break;
            case "Censor protection":
                CensorCategory_Changed(this, new RoutedEventArgs());
                break;
            case "Options / kick counter":
                OptionsCategory_Changed(this, new RoutedEventArgs());
                break;
            case "Takeover protection":
                TakeoverCategory_Changed(this, new RoutedEventArgs());
                break;
            case "Text protection 1":
                TextProtection1Category_Changed(this, new RoutedEventArgs());
                break;
            case "Text protection 2":
                TextProtection2Category_Changed(this, new RoutedEventArgs());
                break;
        }

        TryPersistProtectionSettings();
    }

    private bool ApplyPendingChannelProfileIfChanged()
    {
        // Returns false when there is no pending channel profile or no JSON snapshot to compare it
        // against.
        if (_pendingChannelProfile is null || _pendingChannelProfileOriginalJson is null)
            return false;

        // Edits are detected by serializing the profile again and comparing it ordinally to the
        // snapshot. An untouched profile gives identical JSON, so no override is added.
        string? currentJson = JsonSerializer.Serialize(_pendingChannelProfile);
        if (string.Equals(currentJson, _pendingChannelProfileOriginalJson, StringComparison.Ordinal))
            return false;

        string channel = _pendingChannelProfile.ChannelOverride;
        // Removes every existing override whose channel matches ignoring case before adding the
        // pending one. This leaves this profile as the only override for that channel.
        _settings.ChannelProtectionOverrides.RemoveAll(p =>
            string.Equals(p.ChannelOverride, channel, StringComparison.OrdinalIgnoreCase));
        _settings.ChannelProtectionOverrides.Add(_pendingChannelProfile);
        TryPersistProtectionSettings();

        // Clears the pending state so a second call returns false. It then rebuilds the profile
        // combo with the channel selected and reloads the category panel from the stored profile.
        _pendingChannelProfile = null;
        _pendingChannelProfileOriginalJson = null;
        RefreshProfileCombo(channel);
        LoadCategoryPanel();
        return true;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        CommitCurrentCategory();
        bool profileApplied = ApplyPendingChannelProfileIfChanged();
        // Saves even when no pending profile was applied, because CommitCurrentCategory may have
        // changed other settings.
        bool saved = _settings.TrySave();
        string label = ProfileCombo.SelectedItem as string ?? DefaultProfileLabel;

        if (!saved)
        {
            ProfileStatusText.Text = "Changes for " + label + " are active for this session, but TorreTia could not save them to disk. Check that the TorreTia data folder is writable and try Apply changes again.";
            return;
        }

        // The wording depends on whether this call has just created the channel's own override.
        ProfileStatusText.Text = profileApplied
            ? "Saved. " + label + " now has its own Channel Protection settings and they are active immediately."
            : "Saved. Changes for " + label + " are active immediately.";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        CommitCurrentCategory();
        ApplyPendingChannelProfileIfChanged();

        // The window closes only after a successful save; on failure it stays open with a status
        // message.
        if (!_settings.TrySave())
        {
            string label = ProfileCombo.SelectedItem as string ?? DefaultProfileLabel;
            ProfileStatusText.Text = "Could not save Channel Protection settings for " + label + " to disk. The window has stayed open so you can try again.";
            return;
        }

        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Closes without committing the visible fields. Changes already made by Apply, Simulation
        // or Enforce remain in the settings.
        Close();
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this,
            "Channel Protection lets you configure protection separately for each channel or use shared defaults. Use Simulation while testing rules, then switch to Enforce only when you are happy with the results. Channels without an explicit override always inherit Default Protection, including its Enforce/Simulation setting. TorreTia does not silently switch inherited protection to Simulation. Apply changes saves without closing this window; Save & close saves and closes it.",
            "Channel Protection",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
}
