/*
 * Connects the channel protection window's buttons to Core's execution-protection actions, builds
 * the window title from the current server, channel and protection mode, and copies one protection
 * profile into the window's many controls. LoadProtectionGates raises _updatingProtectionGates for
 * the length of the copy. While that flag is set, ProtectionModeCombo_SelectionChanged ignores the
 * selection changes the copy makes. A change made by the user instead refreshes the title, mode
 * text, simulation, firewall text, overview and tiles in turn. Every loaded field falls back to a
 * default when the profile is null and is raised to a floor, so the controls never show a value
 * below that floor.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using WpfColor = System.Windows.Media.Color;
using WpfEllipse = System.Windows.Shapes.Ellipse;

namespace TorreTia.App.Views;

public partial class ChannelProtectionWindow
{
    /// <summary>
    /// Starts a simulation run for the selected channel and returns at once. The returned task is
    /// discarded, so the click handler does not wait for the run to finish.
    /// </summary>
    private void SimulationNow_Click(object sender, RoutedEventArgs e)
    {
        // With no channel selected there is nothing to simulate, so the click is ignored.
        if (_channelDetail == null) return;
        _ = Core.RunExecutionProtectionSimulationNowAsync(_channelDetail);
    }

    /// <summary>
    /// Starts enforcement for the selected channel in the same way as the simulation handler: the
    /// call is started and its task discarded without awaiting.
    /// </summary>
    private void EnforceNow_Click(object sender, RoutedEventArgs e)
    {
        if (_channelDetail == null) return;
        _ = Core.RunExecutionProtectionEnforcementNowAsync(_channelDetail);
    }

    /// <summary>
    /// Opens the protection overview for the selected channel and does nothing when no channel is
    /// selected.
    /// </summary>
    private void ProtectionOverview_Click(object sender, RoutedEventArgs e)
    {
        if (_channelDetail == null) return;
        Core.ShowExecutionProtectionOverview(_channelDetail);
    }

    /// <summary>
    /// Opens the evidence log for the selected channel, scoped to whatever case key is currently
    /// selected.
    /// </summary>
    private void EvidenceLog_Click(object sender, RoutedEventArgs e)
    {
        if (_channelDetail == null) return;
        Core.ShowExecutionProtectionCaseEvidenceLog(_channelDetail, _selectedCaseKey);
    }

    /// <summary>
    /// Unlike the other button handlers, this one has no channel check and passes _channelDetail
    /// and _selectedCaseKey to Core even when they are null. TryActionEngine_Click also calls it
    /// directly.
    /// </summary>
    private void AiReview_Click(object sender, RoutedEventArgs e)
    {
        Core.ShowExecutionProtectionAiReview(_channelDetail, _selectedCaseKey);
    }

    /// <summary>
    /// Builds the window title in the form "Channel Protection - server / channel [Mode: name]".
    /// When no channel is selected, the target part becomes a prompt to select one.
    /// </summary>
    private void UpdateTitle()
    {
        // A null, empty or whitespace-only server name, for example "  ", is shown as "No active
        // server".
        var server = string.IsNullOrWhiteSpace(_server) ? "No active server" : _server;
        var target = _channelDetail == null ? "Select a channel sentry profile" : $"{server} / {_channelDetail.Name}";
        // The scoped config is used only when both _ownerBaseConfig and _scopedConfig are set.
        // Otherwise the channel's own profile is used, falling back to the service-wide profile
        // when the channel has none or no channel is selected.
        var targetProfile = (_ownerBaseConfig == null || _scopedConfig == null)
            ? (_channelDetail?.ExecutionProtectionProfile ?? _svc.GetExecutionProtectionProfile())
            : _scopedConfig;
        // With no profile at all, the title shows the normalized "same as execution" join mode.
        // This keeps the mode label present even before any profile exists.
        var mode = Core.NormalizeExecutionProtectionJoinMode(targetProfile == null
            ? Core.ExecutionProtections.JoinProtectionSameAsExecution
            : targetProfile.ProtectionMode);
        Title = $"Channel Protection - {target} [Mode: {Core.ExecutionProtectionPolicy.ProtectionModeDisplayName(mode)}]";
    }

    /// <summary>
    /// Copies every setting of the given profile into its control. A null profile loads the
    /// built-in defaults: checkboxes on (apart from a few that default off), numbers taken from the
    /// literals or Core constants shown. It also refreshes the dependent lists, the exception UI
    /// and the censor settings.
    /// </summary>
    private void LoadProtectionGates(Core.ExecutionProtectionProfile? profile)
    {
        // Marks the load as in progress so the mode combo's SelectionChanged handler returns
        // early. The flag must be cleared at the end, or later user changes to the mode would stop
        // refreshing the window.
        _updatingProtectionGates = true;
        var joinMode = Core.NormalizeExecutionProtectionJoinMode(profile?.ProtectionMode ?? Core.ExecutionProtections.JoinProtectionSameAsExecution);
        var effectiveMode = Core.ResolveExecutionProtectionMode(profile, Core.ExecutionProtectionScopedConfig?.ExecutionProtectionProfile);
        // Each control is null-checked before it is set, so an element that does not exist is
        // skipped instead of throwing.
        if (ProtectionModeCombo != null)
        {
            // Selects the combo item whose Tag equals the normalized join mode. If none matches,
            // it selects the SameAsExecution item. If that item is missing too, the selection
            // becomes null.
            ProtectionModeCombo.SelectedItem = ProtectionModeCombo.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item =>
                    item.Tag is Core.JoinProtectionMode mode &&
                    mode == joinMode)
                ?? ProtectionModeCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(item => item.Tag is Core.JoinProtectionMode mode && mode == Core.JoinProtectionMode.SameAsExecution);
        }

        // The three category gates read as enabled for a null profile. Otherwise they take
        // whatever CategoryEnabled reports for that category name.
        if (TextProtectionsEnabledBox != null) TextProtectionsEnabledBox.IsChecked = profile == null || Core.ExecutionProtectionPolicy.CategoryEnabled(profile, "TextProtections");
        if (CtcpDccProtectionsEnabledBox != null) CtcpDccProtectionsEnabledBox.IsChecked = profile == null || Core.ExecutionProtectionPolicy.CategoryEnabled(profile, "CtcpDccProtections");
        if (AllOtherProtectionsEnabledBox != null) AllOtherProtectionsEnabledBox.IsChecked = profile == null || Core.ExecutionProtectionPolicy.CategoryEnabled(profile, "AllOtherProtections");
        // The kick counter reads as enabled only when the threshold is positive. A stored
        // threshold of 0 therefore shows an unchecked box with a count of "1", because the count
        // box is raised to at least 1.
        if (KickCounterEnabledBox != null) KickCounterEnabledBox.IsChecked = profile == null || profile.TotalKickThreshold > 0;
        if (TotalKickCountBox != null) TotalKickCountBox.Text = Math.Max(1, profile?.TotalKickThreshold ?? 1).ToString();
        // Rebuilds the ignored-command-prefix list while the update flag is still set.
        RefreshIgnoredCommandPrefixList();

        if (MassDeopEnabledBox != null) MassDeopEnabledBox.IsChecked = profile == null || profile.MassDeopEnabled;
        // Each count and window value is raised to a floor before display. For example, a stored
        // mass-deop threshold of 1 shows as 2, and a null profile shows the default 3. A window of
        // 5 seconds shows as 10.
        if (MassDeopCountBox != null) MassDeopCountBox.Text = Math.Max(2, profile?.MassDeopThreshold ?? 3).ToString();
        if (MassDeopWindowBox != null) MassDeopWindowBox.Text = Math.Max(10, profile?.MassDeopWindowSeconds ?? 45).ToString();
        if (MassKickEnabledBox != null) MassKickEnabledBox.IsChecked = profile == null || profile.MassKickEnabled;
        if (MassKickCountBox != null) MassKickCountBox.Text = Math.Max(2, profile?.MassKickThreshold ?? 4).ToString();
        if (MassKickWindowBox != null) MassKickWindowBox.Text = Math.Max(10, profile?.MassKickWindowSeconds ?? 60).ToString();
        if (MassBanUsersEnabledBox != null) MassBanUsersEnabledBox.IsChecked = profile == null || profile.MassBanUsersEnabled;
        if (MassBanUsersCountBox != null) MassBanUsersCountBox.Text = Math.Max(2, profile?.MassBanUsersThreshold ?? 3).ToString();
        if (MassBanUsersWindowBox != null) MassBanUsersWindowBox.Text = Math.Max(10, profile?.MassBanUsersWindowSeconds ?? 60).ToString();
        if (MassBanEnabledBox != null) MassBanEnabledBox.IsChecked = profile == null || profile.MassBanEnabled;
        if (MassBanCountBox != null) MassBanCountBox.Text = Math.Max(2, profile?.MassBanThreshold ?? 4).ToString();
        if (MassBanWindowBox != null) MassBanWindowBox.Text = Math.Max(10, profile?.MassBanWindowSeconds ?? 60).ToString();
        if (DetectLimitOneBox != null) DetectLimitOneBox.IsChecked = profile == null || profile.DetectLimitOneAbuse;
        if (DetectLockdownComboBox != null) DetectLockdownComboBox.IsChecked = profile == null || profile.DetectLockdownCombo;

        if (MassJoinEnabledBox != null) MassJoinEnabledBox.IsChecked = profile == null || profile.MassJoinEnabled;
        // The mass-join and channel-limit fields use their own floors, mostly 1 or 5. Min and max
        // are each floored independently, and nothing here keeps min below max.
        if (MassJoinPercentBox != null) MassJoinPercentBox.Text = Math.Max(1, profile?.MassJoinPercentOfLimit ?? 40).ToString();
        if (MassJoinWindowBox != null) MassJoinWindowBox.Text = Math.Max(5, profile?.MassJoinWindowSeconds ?? 45).ToString();
        if (MassJoinMinBox != null) MassJoinMinBox.Text = Math.Max(1, profile?.MassJoinMinUsers ?? 5).ToString();
        if (MassJoinMaxBox != null) MassJoinMaxBox.Text = Math.Max(1, profile?.MassJoinMaxUsers ?? 15).ToString();
        if (ChannelLimitEnabledBox != null) ChannelLimitEnabledBox.IsChecked = profile == null || profile.ChannelLimitAdjustEnabled;
        if (ChannelLimitPercentBox != null) ChannelLimitPercentBox.Text = Math.Max(1, profile?.ChannelLimitExtraPercent ?? 20).ToString();
        if (ChannelLimitRefreshBox != null) ChannelLimitRefreshBox.Text = Math.Max(5, profile?.ChannelLimitRefreshSeconds ?? 30).ToString();
        if (ChannelLimitMinBox != null) ChannelLimitMinBox.Text = Math.Max(1, profile?.ChannelLimitMin ?? 10).ToString();
        if (ChannelLimitMaxBox != null) ChannelLimitMaxBox.Text = Math.Max(1, profile?.ChannelLimitMax ?? 200).ToString();
        if (JoinPartFloodEnabledBox != null) JoinPartFloodEnabledBox.IsChecked = profile == null || profile.JoinPartFloodEnabled;
        if (JoinPartFloodCountBox != null) JoinPartFloodCountBox.Text = Math.Max(2, profile?.JoinPartFloodCount ?? 5).ToString();
        if (JoinPartFloodWindowBox != null) JoinPartFloodWindowBox.Text = Math.Max(5, profile?.JoinPartFloodWindowSeconds ?? 15).ToString();

        // These flags use profile?.X ?? true. This gives the same result as the "profile == null
        // ||" pattern used elsewhere: checked whenever there is no profile.
        if (EnforceBansBox != null) EnforceBansBox.IsChecked = profile?.EnforceBans ?? true;
        if (DetectBansAgainstYouBox != null) DetectBansAgainstYouBox.IsChecked = profile?.DetectBansAgainstYou ?? true;
        if (IgnoreBroadBansBox != null) IgnoreBroadBansBox.IsChecked = profile?.IgnoreBroadBans ?? true;
        if (DeopUnrecognizedUsersBox != null) DeopUnrecognizedUsersBox.IsChecked = profile?.DeopUnrecognizedUsers ?? true;
        if (UseDefaultImmunityBox != null) UseDefaultImmunityBox.IsChecked = profile == null || profile.DefaultProtectionImmunity;
        if (IrcOpsImmuneBox != null) IrcOpsImmuneBox.IsChecked = profile?.IrcOpsProtectionImmune ?? true;
        if (OwnersAdminsImmuneBox != null) OwnersAdminsImmuneBox.IsChecked = profile?.OwnersAdminsProtectionImmune ?? true;
        if (OpsImmuneBox != null) OpsImmuneBox.IsChecked = profile?.OpsProtectionImmune ?? true;
        if (HalfopsImmuneBox != null) HalfopsImmuneBox.IsChecked = profile?.HalfopsProtectionImmune ?? true;
        if (VoicedImmuneBox != null) VoicedImmuneBox.IsChecked = profile?.VoicedProtectionImmune ?? true;
        if (RegisteredUsersImmuneBox != null) RegisteredUsersImmuneBox.IsChecked = profile?.RegisteredUsersProtectionImmune ?? true;

        if (TextFloodEnabledBox != null) TextFloodEnabledBox.IsChecked = profile == null || profile.TextFloodEnabled;
        if (TextFloodBytesBox != null) TextFloodBytesBox.Text = Math.Max(1, profile?.TextFloodBytes ?? 1024).ToString();
        if (TextFloodWindowBox != null) TextFloodWindowBox.Text = Math.Max(1, profile?.TextFloodWindowSeconds ?? 3).ToString();

        if (InlinePhraseEnabledBox != null) InlinePhraseEnabledBox.IsChecked = profile == null || profile.InlinePhraseSpamEnabled;
        if (InlinePhraseMinBox != null) InlinePhraseMinBox.Text = Math.Max(1, profile?.InlinePhraseSpamMin ?? 24).ToString();
        if (InlinePhraseMaxBox != null) InlinePhraseMaxBox.Text = Math.Max(1, profile?.InlinePhraseSpamMax ?? 26).ToString();
        if (InlinePhraseCountBox != null) InlinePhraseCountBox.Text = Math.Max(2, profile?.InlinePhraseSpamCount ?? 5).ToString();
        if (InlinePhraseMessageLengthBox != null) InlinePhraseMessageLengthBox.Text = Math.Max(1, profile?.InlinePhraseSpamMessageLength ?? 60).ToString();

        if (CensorBadChannelsEnabledBox != null) CensorBadChannelsEnabledBox.IsChecked = profile == null || profile.CensorBadChannelsEnabled;

        if (TextScrollEnabledBox != null) TextScrollEnabledBox.IsChecked = profile == null || profile.TextScrollEnabled;
        // The text-scroll byte limit has a floor of 64, so a stored 32 displays as 64. The default
        // is 512.
        if (TextScrollLinesBox != null) TextScrollLinesBox.Text = Math.Max(64, profile?.TextScrollMaxBytes ?? 512).ToString();
        if (TextScrollWindowBox != null) TextScrollWindowBox.Text = Math.Max(1, profile?.TextScrollWindowSeconds ?? 3).ToString();

        if (RepeatingEnabledBox != null) RepeatingEnabledBox.IsChecked = profile == null || profile.RepeatingEnabled;
        if (RepeatingCountBox != null) RepeatingCountBox.Text = Math.Max(2, profile?.RepeatingCount ?? 5).ToString();
        if (RepeatingWindowBox != null) RepeatingWindowBox.Text = Math.Max(1, profile?.RepeatingWindowSeconds ?? 15).ToString();

        if (NoticeFloodEnabledBox != null) NoticeFloodEnabledBox.IsChecked = profile == null || profile.NoticeFloodEnabled;
        if (NoticeFloodLinesBox != null) NoticeFloodLinesBox.Text = Math.Max(2, profile?.NoticeFloodLines ?? 3).ToString();
        if (NoticeFloodWindowBox != null) NoticeFloodWindowBox.Text = Math.Max(1, profile?.NoticeFloodWindowSeconds ?? 30).ToString();

        if (TopicRequestLinesBox != null) TopicRequestLinesBox.Text = Math.Max(1, profile?.TopicRequestLines ?? 3).ToString();
        if (SoundRequestLinesBox != null) SoundRequestLinesBox.Text = Math.Max(1, profile?.SoundRequestLines ?? 3).ToString();

        if (TooManyCapsEnabledBox != null) TooManyCapsEnabledBox.IsChecked = profile == null || profile.TooManyCapsEnabled;
        // The caps percentage is clamped to 10 to 100 on both sides. A stored 150 shows as 100, a
        // stored 5 shows as 10, and a null profile shows 60.
        if (TooManyCapsPercentBox != null) TooManyCapsPercentBox.Text = Math.Max(10, Math.Min(100, profile?.TooManyCapsPercent ?? 60)).ToString();
        if (TooManyCapsLettersBox != null) TooManyCapsLettersBox.Text = Math.Max(2, profile?.TooManyCapsMinLetters ?? 4).ToString();

        if (AttributeFloodEnabledBox != null) AttributeFloodEnabledBox.IsChecked = profile == null || profile.AttributeFloodEnabled;
        if (AttributeFloodCountBox != null) AttributeFloodCountBox.Text = Math.Max(2, profile?.AttributeFloodCount ?? 4).ToString();
        if (AttributeFloodWindowBox != null) AttributeFloodWindowBox.Text = Math.Max(1, profile?.AttributeFloodWindowSeconds ?? 15).ToString();

        if (AttributeAbuseEnabledBox != null) AttributeAbuseEnabledBox.IsChecked = profile == null || profile.AttributeAbuseEnabled;
        if (AttributeAbuseCountBox != null) AttributeAbuseCountBox.Text = Math.Max(2, profile?.AttributeAbuseCount ?? 4).ToString();


        // Both combo-flag-group lists get their item sources from separate calls to
        // GetComboFlagGroups with the same profile.
        if (ChannelComboFlagGroupsList != null)
            ChannelComboFlagGroupsList.ItemsSource = Core.GetComboFlagGroups(profile);
        if (ComboFlagGroupsList != null)
            ComboFlagGroupsList.ItemsSource = Core.GetComboFlagGroups(profile);

        if (MentionSpamEnabledBox != null) MentionSpamEnabledBox.IsChecked = profile == null || profile.MentionSpamEnabled;
        if (MentionSpamSingleThresholdBox != null) MentionSpamSingleThresholdBox.Text = Math.Max(2, profile?.MentionSpamSingleMessageThreshold ?? 5).ToString();
        if (MentionSpamRollingThresholdBox != null) MentionSpamRollingThresholdBox.Text = Math.Max(2, profile?.MentionSpamRollingThreshold ?? 5).ToString();
        if (MentionSpamWindowBox != null) MentionSpamWindowBox.Text = Math.Max(5, profile?.MentionSpamWindowSeconds ?? 15).ToString();
        if (MentionSpamMinimumLengthBox != null) MentionSpamMinimumLengthBox.Text = Math.Max(1, profile?.MentionSpamMinimumLength ?? 1).ToString();

        if (CtcpAbuseEnabledBox != null) CtcpAbuseEnabledBox.IsChecked = profile == null || profile.CtcpAbuseEnabled;
        // The CTCP abuse fields take their defaults from Core's drone-burst constants rather than
        // literals, with floors of 2 for the burst count and 3 for the action count.
        if (CtcpAbuseRequestCountBox != null) CtcpAbuseRequestCountBox.Text = Math.Max(2, profile?.CtcpAbuseBurstCount ?? Core.ExecutionProtectionDefaultDroneBurstCount).ToString();
        if (CtcpAbuseWindowBox != null) CtcpAbuseWindowBox.Text = Math.Max(1, profile?.CtcpAbuseWindowSeconds ?? Core.ExecutionProtectionDefaultDroneBurstWindowSeconds).ToString();
        if (CtcpAbuseCountActionsBox != null) CtcpAbuseCountActionsBox.IsChecked = profile?.CtcpAbuseCountActions ?? Core.ExecutionProtectionDefaultDroneBurstCountActions;
        if (CtcpAbuseActionCountBox != null) CtcpAbuseActionCountBox.Text = Math.Max(3, profile?.CtcpAbuseActionCount ?? Core.ExecutionProtectionDefaultDroneBurstActionCount).ToString();

        if (InviteSpamEnabledBox != null) InviteSpamEnabledBox.IsChecked = profile == null || profile.InviteSpamEnabled;
        if (InviteSpamSingleThresholdBox != null) InviteSpamSingleThresholdBox.Text = Math.Max(1, profile?.InviteSpamSingleSenderThreshold ?? Core.ExecutionProtectionDefaultInviteSpamSingleSenderThreshold).ToString();
        if (InviteSpamRollingThresholdBox != null) InviteSpamRollingThresholdBox.Text = Math.Max(2, profile?.InviteSpamRollingThreshold ?? Core.ExecutionProtectionDefaultInviteSpamRollingThreshold).ToString();
        if (InviteSpamWindowBox != null) InviteSpamWindowBox.Text = Math.Max(5, profile?.InviteSpamWindowSeconds ?? Core.ExecutionProtectionDefaultInviteSpamWindowSeconds).ToString();
        if (InviteSpamWordingBox != null) InviteSpamWordingBox.IsChecked = profile?.InviteSpamDetectWording ?? Core.ExecutionProtectionDefaultInviteSpamDetectWording;
        if (InviteSpamLinkProtectionBox != null) InviteSpamLinkProtectionBox.IsChecked = profile?.InviteSpamLinkProtectionEnabled ?? Core.ExecutionProtectionDefaultInviteSpamLinkProtectionEnabled;
        // The blocked-domain list is passed through Core's link-list normalization before display,
        // including when the profile is null.
        if (InviteSpamBlockedDomainsBox != null) InviteSpamBlockedDomainsBox.Text = Core.NormalizeExecutionProtectionLinkList(profile?.InviteSpamBlockedLinkDomains);
        if (InviteSpamRepeatedLinksBox != null) InviteSpamRepeatedLinksBox.IsChecked = profile?.InviteSpamRepeatedLinkProtectionEnabled ?? Core.ExecutionProtectionDefaultInviteSpamRepeatedLinkProtectionEnabled;
        if (InviteSpamRepeatedLinkThresholdBox != null) InviteSpamRepeatedLinkThresholdBox.Text = Math.Max(2, profile?.InviteSpamRepeatedLinkThreshold ?? Core.ExecutionProtectionDefaultInviteSpamRepeatedLinkThreshold).ToString();
        if (InviteSpamRepeatedLinkWindowBox != null) InviteSpamRepeatedLinkWindowBox.Text = Math.Max(5, profile?.InviteSpamRepeatedLinkWindowSeconds ?? Core.ExecutionProtectionDefaultInviteSpamRepeatedLinkWindowSeconds).ToString();

        if (PhraseProtectionEnabledBox != null) PhraseProtectionEnabledBox.IsChecked = profile == null || profile.PhraseProtectionEnabled;
        // Phrase patterns are shown as Core's normalized phrase list. Case sensitivity defaults to
        // off when there is no profile.
        if (PhrasePatternsBox != null) PhrasePatternsBox.Text = Core.NormalizeExecutionProtectionPhraseList(profile?.PhraseProtectionPatterns);
        if (PhraseCaseSensitiveBox != null) PhraseCaseSensitiveBox.IsChecked = profile?.PhraseProtectionCaseSensitive ?? false;
        if (PhraseMatchModeCombo != null)
        {
            // Maps the stored match mode to a combo index: ExactPhrase gives 1 and ContainsPhrase
            // gives 2. Any other mode, or a null profile, gives 0.
            PhraseMatchModeCombo.SelectedIndex = profile?.PhraseProtectionMatchMode == Core.ProtectionExceptionMatchMode.ExactPhrase ? 1
                : profile?.PhraseProtectionMatchMode == Core.ProtectionExceptionMatchMode.ContainsPhrase ? 2
                : 0;
        }
        if (PhraseNormalizePunctuationBox != null) PhraseNormalizePunctuationBox.IsChecked = profile?.PhraseProtectionNormalizePunctuation ?? Core.ExecutionProtectionDefaultPhraseProtectionNormalizePunctuation;
        if (PhraseFoldSubstitutionsBox != null) PhraseFoldSubstitutionsBox.IsChecked = profile?.PhraseProtectionFoldSubstitutions ?? Core.ExecutionProtectionDefaultPhraseProtectionFoldSubstitutions;
        // Clears the phrase tester's input, preview and result whenever a profile loads.
        if (PhraseTestMessageBox != null) PhraseTestMessageBox.Text = "";
        if (PhraseNormalizedPreviewText != null) PhraseNormalizedPreviewText.Text = "";
        if (PhraseTestResultText != null) PhraseTestResultText.Text = "";

        // Refreshes the exception controls from the same profile before the clone and censor
        // fields are loaded.
        RefreshProtectionExceptionUi(profile);

        if (CloneEnabledBox != null) CloneEnabledBox.IsChecked = profile == null || profile.CloneProtectionEnabled;
        // The clone warn and max thresholds each have a floor of 2 (defaults 3 and 5). Kicking
        // clones on a ban defaults to off.
        if (CloneWarnBox != null) CloneWarnBox.Text = Math.Max(2, profile?.CloneProtectionThreshold ?? 3).ToString();
        if (CloneMaxBox != null) CloneMaxBox.Text = Math.Max(2, profile?.CloneProtectionMaxThreshold ?? 5).ToString();
        if (CloneKickAllOnBanBox != null) CloneKickAllOnBanBox.IsChecked = profile?.KickCloneUsersOnBan ?? false;
        RefreshCloneIgnoredHostList();

        // Loads the censor group checkboxes last, then clears the update flag so user edits are
        // handled again.
        LoadCensorSettings(profile);

        _updatingProtectionGates = false;
    }

    /// <summary>
    /// Returns null when no channel is selected. Otherwise it builds a new profile holding only the
    /// channel name, server, source channel and the mode currently picked in the combo. Every other
    /// setting keeps the type's own initial values.
    /// </summary>
    private Core.ExecutionProtectionProfile? GetSelectedProtectionModeProfile()
    {
        if (_channelDetail == null)
            return null;

        return new Core.ExecutionProtectionProfile
        {
            ChannelName = _channelDetail.Name,
            Server = _server,
            SourceChannel = _channelDetail.Name,
            ProtectionMode = GetSelectedProtectionMode()
        };
    }

    /// <summary>
    /// Falls back to SameAsExecution when the combo is null, nothing is selected, or the selected
    /// item's Tag is not a JoinProtectionMode.
    /// </summary>
    private Core.JoinProtectionMode GetSelectedProtectionMode()
    {
        return (ProtectionModeCombo?.SelectedItem as ComboBoxItem)?.Tag is Core.JoinProtectionMode mode
            ? mode
            : Core.JoinProtectionMode.SameAsExecution;
    }

    /// <summary>
    /// On a user mode change, refreshes everything that depends on the mode. The title is refreshed
    /// first, and the protection tiles last.
    /// </summary>
    private void ProtectionModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made while LoadProtectionGates is copying a profile are ignored here.
        // That load sets the combo itself and should not trigger the refresh chain midway.
        if (_updatingProtectionGates)
            return;

        UpdateTitle();
        RefreshProtectionModeText();
        RefreshExecutionProtectionSimulationText();
        RefreshExecutionProtectionFirewallText();
        RefreshExecutionProtectionOverview();
        RefreshProtectionTiles();
    }

    /// <summary>
    /// Runs the overview, the AI review and a simulation one after another for the selected
    /// channel.
    /// </summary>
    private void TryActionEngine_Click(object sender, RoutedEventArgs e)
    {
        if (_channelDetail == null)
            return;

        // The overview opens first. AiReview_Click is then called with the same sender and
        // arguments. SimulationNow_Click runs last and starts its simulation without waiting for
        // it.
        Core.ShowExecutionProtectionOverview(_channelDetail);
        AiReview_Click(sender, e);
        SimulationNow_Click(sender, e);
    }

    /// <summary>
    /// Applies a named preset to the given profile. The name is trimmed and lower-cased first, so "
    /// Basic " matches "basic". Several aliases map to each preset.
    /// </summary>
    private void ApplyExecutionProtectionPreset(Core.ExecutionProtectionProfile profile, string preset)
    {
        // A null preset name is treated as "balanced".
        switch ((preset ?? "balanced").Trim().ToLowerInvariant())
        {
            case "basic-chat-abuse":
            case "basic":
                ApplyBasicExecutionProtectionPreset(profile);
                break;
            case "e-drone-hunter":
            case "e-drone":
            case "drone-hunter":
                Core.ApplyExecutionProtectionEDroneHunterPreset(profile);
                break;
            case "activity-flood":
            case "activity":
            case "activity-firewall":
                Core.ApplyExecutionProtectionActivityFloodPreset(profile);
                break;
            case "invite-spam":
            case "invite":
            case "invite-firewall":
                Core.ApplyExecutionProtectionInviteSpamPreset(profile);
                break;
            case "nick-identity-mentions":
            case "identity":
            case "mentions":
                Core.ApplyExecutionProtectionNickIdentityPreset(profile);
                break;
            case "watch-only":
            case "watch":
                Core.ApplyExecutionProtectionWatchOnlyPreset(profile);
                break;
            // Any name that matches no case, including "balanced" itself and unknown names,
            // applies the balanced preset.
            default:
                ApplyBalancedExecutionProtectionPreset(profile);
                break;
        }
    }

    /// <summary>
    /// Sets the two censor group checkboxes and the bad-channel censor checkbox from the profile.
    /// Each reads as checked when the profile is null. The bad-channel value is the same one
    /// LoadProtectionGates already set earlier.
    /// </summary>
    private void LoadCensorSettings(Core.ExecutionProtectionProfile? profile)
    {
        if (CensorGroup1EnabledBox != null) CensorGroup1EnabledBox.IsChecked = profile == null || profile.CensorGroup1Enabled;
        if (CensorGroup2EnabledBox != null) CensorGroup2EnabledBox.IsChecked = profile == null || profile.CensorGroup2Enabled;
        if (CensorBadChannelsEnabledBox != null) CensorBadChannelsEnabledBox.IsChecked = profile == null || profile.CensorBadChannelsEnabled;
    }

}
