/*
 * Edits the application-wide settings object through the Options window and saves each change to
 * disk as soon as it is made. The constructor copies every stored value into its control while
 * _loading is true, so change events raised by that setup return early. After that, each handler
 * writes one setting and calls SaveSettings, and the list and folder editors undo their edit when
 * the save fails. Closing checks the visible text boxes and keeps the window open if saving them
 * fails. The backup section exports chosen JSON data files to a ZIP, and restores them through
 * staging and rollback folders before shutting the app down.
 */
using TorreTia.App.Services;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfClipboard = System.Windows.Clipboard;

namespace TorreTia.App.Views;

public partial class OptionsWindow
{
    /// <summary>
    /// Asks for confirmation before clearing the stored layouts. Any answer other than Yes,
    /// including dismissing the box, returns without calling the placement service.
    /// </summary>
    private void ResetWindowLayouts_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (WpfMessageBox.Show(this,
            "Reset saved sizes and positions for all utility windows? Reopen a window to see its default layout. The main TorreTia window will not be changed.",
            "Reset window layouts",
            WpfMessageBoxButton.YesNo,
            WpfMessageBoxImage.Question) != WpfMessageBoxResult.Yes)
        {
            return;
        }
        // A false result switches the second message to the warning text and icon instead of the
        // information ones. Nothing is retried.
        bool ok = WindowPlacementService.ResetAll();
        WpfMessageBox.Show(this,
            ok ? "Saved utility window layouts were reset. Reopen dialogs to use the defaults." : "Unable to reset saved layouts. Check the TorreTia error log.",
            "Window layouts",
            WpfMessageBoxButton.OK,
            ok ? WpfMessageBoxImage.Information : WpfMessageBoxImage.Warning);
    }


    /// <summary>
    /// Shared settings instance that every handler here reads and writes. A change lands in it at
    /// once and stays in memory for the session even when the save to disk fails, except where a
    /// handler puts the previous value back.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Instance;
    /// <summary>
    /// Supplied by the caller. It is used both for the initial theme selection and for applying a
    /// newly picked theme.
    /// </summary>
    private readonly ThemeManager _themeManager;
    /// <summary>
    /// True from construction until the end of the constructor. Assigning control values there
    /// raises the same selection, text and value events a user would. Each handler checks this flag
    /// first, so loading neither writes settings back nor triggers saves.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Lives as long as the window and is cancelled when it closes. Each backup operation links its
    /// own token to this one, so closing the window also cancels a running export or import.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Token source of the backup operation that is running now, if any. A new export or import
    /// cancels the previous one before replacing it. Each operation's finally block clears this
    /// field only when it still refers to that operation's own source.
    /// </summary>
    private CancellationTokenSource? _backupOperationCts;
    /// <summary>
    /// Set once the Closed event runs. The async backup handlers read it after resuming, so they
    /// show no dialogs and do not re-enable a window that is already gone. The Closing handler also
    /// returns early when it is set.
    /// </summary>
    private bool _isClosed;
    /// <summary>
    /// Set only after a successful restore, just before shutdown. It makes the Closing handler skip
    /// writing the window's now outdated text box values over the restored files.
    /// </summary>
    private bool _suppressCloseCommit;

    public OptionsWindow(ThemeManager themeManager)
    {
        // Must run first because it creates the named controls that every later statement assigns.
        InitializeComponent();
        // Registers this window with the placement service under the key "Options".
        WindowPlacementService.Attach(this, "Options");
        _themeManager = themeManager;
        // Closing runs before Closed, so a failed commit can still cancel the close. Closed then
        // marks the window finished and cancels background work.
        Closing += OptionsWindow_Closing;
        Closed += (_, _) =>
        {
            // Stop long operations before releasing window/CTS resources.
            _isClosed = true;
            // The per-operation source is cancelled directly, as well as through its link to the
            // lifetime source cancelled next.
            _backupOperationCts?.Cancel();
            _lifetimeCts.Cancel();
        };

        // Themes
        ThemeCombo.ItemsSource = Theme.BuiltIn.Select(t => t.Name).ToList();
        // Selects the active theme by name. The list holds only built-in theme names, so an active
        // theme that is not among them leaves the combo with no selection.
        ThemeCombo.SelectedItem = _themeManager.Current.Name;

        // Installed fonts, plus the saved family if it is not installed
        var fonts = Fonts.SystemFontFamilies
            .Select(f => f.Source)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // A saved family that is not installed is put at the top of the list. This lets the combo
        // still show it, and opening the window does not replace the stored font. Example: a saved
        // family missing from the system fonts becomes item 0 and is selected below.
        if (!fonts.Contains(_settings.MessageFontFamily, StringComparer.OrdinalIgnoreCase))
        {
            fonts.Insert(0, _settings.MessageFontFamily);
        }
        FontCombo.ItemsSource = fonts;
        // Matching ignores case, so a saved name that differs only in case selects the installed
        // entry. If nothing matches, the first font is shown instead; it is not written to
        // settings, because _loading is still true.
        FontCombo.SelectedItem = fonts.FirstOrDefault(n =>
            string.Equals(n, _settings.MessageFontFamily, StringComparison.OrdinalIgnoreCase))
            ?? fonts.FirstOrDefault();

        // Assigning a slider value raises ValueChanged at once, which is why these assignments sit
        // inside the _loading window.
        FontSizeSlider.Value = _settings.MessageFontSize;
        InterfaceFontSizeSlider.Value = _settings.InterfaceFontSize;
        // The combo items must be in the same order as the enum's numeric values, because the
        // index is cast to and from the enum. The same holds for every SelectedIndex assignment
        // from an enum below.
        IrcColorReadabilityCombo.SelectedIndex = (int)_settings.IrcColorReadability;

        // Toggles reflect current settings (handlers wired now – guarded by _loading below)
        PlaySoundBox.IsChecked = _settings.PlayNotificationSound;
        FlashTaskbarBox.IsChecked = _settings.FlashTaskbar;
        MinimizeToTrayBox.IsChecked = _settings.MinimizeToSystemTray;
        StartMinimizedToTrayBox.IsChecked = _settings.StartMinimizedToTray;
        CloseToTrayBox.IsChecked = _settings.CloseToSystemTray;
        ToastNotificationBox.IsChecked = _settings.ToastNotificationEnabled;
        TextToSpeechBox.IsChecked = _settings.TextToSpeechEnabled;
        TextToSpeechReadAllBox.IsChecked = _settings.TextToSpeechReadAllMessages;

        // The list boxes are bound directly to the settings lists. The Refresh helpers rebind them
        // after each edit.
        RefreshHighlightWordsList();

        AutoNickCycleBox.IsChecked = _settings.AutoPartChannelsForNickChange;
        AutoMinusHCycleBox.IsChecked = _settings.AutoCycleChannelsForMinusH;
        AutoAwayBox.IsChecked = _settings.AutoAwayEnabled;
        AutoBackOnChatBox.IsChecked = _settings.AutoBackOnChatAfterIdleAway;
        AutoAwayMinutesBox.Text = _settings.AutoAwayIdleMinutes.ToString();
        AutoAwayMessageBox.Text = _settings.AutoAwayMessage;
        AutoAwayWarnSecondsBox.Text = _settings.AutoAwayWarnSeconds.ToString();
        AutoAwaySuppressNotificationsBox.IsChecked = _settings.AutoAwaySuppressNotifications;
        AutoAwaySetOnAllConnectionsBox.IsChecked = _settings.AutoAwaySetOnAllConnections;
        AutoAwayChangeNickBox.IsChecked = _settings.AutoAwayChangeNick;
        AutoAwayNickTemplateBox.Text = _settings.AutoAwayNickTemplate;
        AutoAwayDeopSelfBox.IsChecked = _settings.AutoAwayDeopSelf;
        AutoAwayReopOnReturnBox.IsChecked = _settings.AutoAwayReopOnReturn;
        AutoAwayOpSelectedChannelsOnlyBox.IsChecked = _settings.AutoAwayOpSelectedChannelsOnly;
        RefreshAutoAwayOpIncludedChannelsList();
        RefreshAutoAwayOpExcludedChannelsList();
        // Must come after the deop and selected-channels boxes are set, because the enabled state
        // is computed from their IsChecked values.
        UpdateAwayOperatorControlState();
        AwayReplyEnabledBox.IsChecked = _settings.AwayReplyEnabled;
        AwayReplyMessageBox.Text = _settings.AwayReplyMessage;
        AwayReplyAsActionBox.IsChecked = _settings.AwayReplyAsAction;
        AwayReplyOnPrivateMessageBox.IsChecked = _settings.AwayReplyOnPrivateMessage;
        AwayReplyOnMentionBox.IsChecked = _settings.AwayReplyOnMention;
        AwayReplyRepeatMinutesBox.Text = _settings.AwayReplyRepeatMinutes.ToString();
        RefreshAwayReplyTriggerWordsList();
        RefreshAwayReplyIgnoredChannelsList();
        AwayLoggingEnabledBox.IsChecked = _settings.AwayLoggingEnabled;
        AwayLogChannelMentionsBox.IsChecked = _settings.AwayLogChannelMentions;
        FunnyKickMessagesBox.IsChecked = _settings.FunnyKickMessagesEnabled;
        AutoPrivilegesEnabledBox.IsChecked = _settings.AutoPrivilegesEnabled;
        AutoPrivilegesRulesBox.Text = _settings.AutoPrivilegesRules;
        RefreshKickReasonPresetsList();

        // An entry with an empty name stands for the system default voice and is always first, so
        // an empty stored name selects it.
        var voices = new List<VoiceOption> { new("", "(System default)") };
        voices.AddRange(NotificationService.GetInstalledVoiceNames().Select(v => new VoiceOption(v, v)));
        TextToSpeechVoiceCombo.ItemsSource = voices;
        TextToSpeechVoiceCombo.DisplayMemberPath = nameof(VoiceOption.DisplayName);
        TextToSpeechVoiceCombo.SelectedValuePath = nameof(VoiceOption.Name);
        // A stored voice that is no longer installed selects the default entry instead of leaving
        // the combo empty. The stored name itself stays unchanged until the user picks another
        // voice.
        TextToSpeechVoiceCombo.SelectedValue =
            voices.Any(v => v.Name == _settings.TextToSpeechVoiceName) ? _settings.TextToSpeechVoiceName : "";

        TextToSpeechRateSlider.Value = _settings.TextToSpeechRate;
        ShowTimestampsBox.IsChecked = _settings.ShowTimestamps;
        ThreadedConversationsBox.IsChecked = _settings.ThreadedConversationsEnabled;

        // Time zone (blank / null = follow the system clock).
        var timeZones = new List<TimeZoneOption> { new("", "System default") };
        // Each option pairs the system time-zone Id, which is what gets stored, with its display
        // name, which is what the combo shows.
        timeZones.AddRange(TimeZoneInfo.GetSystemTimeZones().Select(tz => new TimeZoneOption(tz.Id, tz.DisplayName)));
        TimeZoneCombo.ItemsSource = timeZones;
        TimeZoneCombo.DisplayMemberPath = nameof(TimeZoneOption.Name);
        TimeZoneCombo.SelectedValuePath = nameof(TimeZoneOption.Id);
        // Selecting by value matches the stored Id against TimeZoneOption.Id. An empty Id matches
        // the system-default entry.
        TimeZoneCombo.SelectedValue = _settings.DisplayTimeZoneId;
        // A null or unknown stored Id leaves no item selected, so the default entry is selected
        // explicitly instead.
        if (TimeZoneCombo.SelectedItem is null)
        {
            TimeZoneCombo.SelectedIndex = 0;
        }

        // Timestamp format: preset dropdown plus an editable custom box (mIRC formats allowed).
        var presets = new List<TimestampPreset> { new("Custom", "") };
        presets.AddRange(TimestampFormatConverter.Presets);
        TimestampPresetCombo.ItemsSource = presets;
        TimestampPresetCombo.DisplayMemberPath = nameof(TimestampPreset.Label);
        // The text box always shows the stored format, even when that format matches no preset.
        TimestampCustomBox.Text = _settings.TimestampFormat;
        var matchingPreset = TimestampFormatConverter.Presets
            .FirstOrDefault(p => p.Format == _settings.TimestampFormat);
        // The index is searched in the combined list, so it already includes the Custom offset.
        // Example: a format equal to the converter's first preset is found at index 1, because
        // Custom occupies index 0. A format that matches no preset selects Custom.
        TimestampPresetCombo.SelectedIndex = matchingPreset is not null
            ? presets.FindIndex(p => p.Format == matchingPreset.Format)
            : 0;
        // Called explicitly because TimestampCustomBox_TextChanged returned early while loading
        // and so did not refresh the preview.
        UpdateTimestampPreview();
        ShowJoinPartQuitBox.IsChecked = _settings.ShowJoinPartQuit;
        ShowSharedChannelPrivilegesBox.IsChecked = _settings.ShowSharedChannelPrivileges;
        HideIgnoredUserChannelEventsBox.IsChecked = _settings.HideIgnoredUserChannelEvents;
        AutoIgnoreGameBotsInChannelsBox.IsChecked = _settings.AutoIgnoreGameBotsInChannels;
        MaskFilteredWordsInChatBox.IsChecked = _settings.MaskFilteredWordsInChat;
        UseDedicatedWhoisWindowBox.IsChecked = _settings.UseDedicatedWhoisWindow;
        EnableUserLocationLookupBox.IsChecked = _settings.EnableUserLocationLookup;
        WhoisShowHostMaskBox.IsChecked = _settings.WhoisShowHostMask;
        WhoisShowRealNameBox.IsChecked = _settings.WhoisShowRealName;
        WhoisShowServerBox.IsChecked = _settings.WhoisShowServer;
        WhoisShowChannelsBox.IsChecked = _settings.WhoisShowChannels;
        WhoisShowAccountBox.IsChecked = _settings.WhoisShowAccount;
        WhoisShowAwayBox.IsChecked = _settings.WhoisShowAway;
        WhoisShowConnectedAtBox.IsChecked = _settings.WhoisShowConnectedAt;
        WhoisShowIdleBox.IsChecked = _settings.WhoisShowIdle;
        WhoisShowSecureConnectionBox.IsChecked = _settings.WhoisShowSecureConnection;
        WhoisShowOperatorStatusBox.IsChecked = _settings.WhoisShowOperatorStatus;
        WhoisShowRestrictionBox.IsChecked = _settings.WhoisShowRestriction;
        WhoisShowRealHostIpBox.IsChecked = _settings.WhoisShowRealHostIp;
        WhoisShowModesBox.IsChecked = _settings.WhoisShowModes;
        WhoisShowLocationBox.IsChecked = _settings.WhoisShowLocation;
        WhoisShowExtraLinesBox.IsChecked = _settings.WhoisShowExtraLines;
        QuitMessageBox.Text = _settings.QuitMessage;
        ShowHostmasksBox.IsChecked = _settings.ShowHostmasks;
        ShowPeopleListHostsBox.IsChecked = _settings.ShowPeopleListHosts;
        AutoWhoisOnMessageBox.IsChecked = _settings.AutoWhoisOnMessage;
        ScrollbackLimitBox.Text = _settings.ScrollbackLimit.ToString();
        ShowNickListBox.IsChecked = _settings.ShowNickList;
        UseNickColorsBox.IsChecked = _settings.UseNickColors;
        NickColourModeBox.SelectedIndex = (int)_settings.NickColourMode;
        NickAwayOverridesBox.IsChecked = _settings.NickAwayOverridesRole;
        // Builds the colour rows from the values just loaded; the colour mode and away override
        // boxes were set first.
        BuildNickColourButtons();
        ShowDateSeparatorsBox.IsChecked = _settings.ShowDateSeparators;
        KeepClosedPmPlaybackBox.IsChecked = _settings.KeepClosedPmTabsClosedDuringZncPlayback;
        ReopenClosedPmLiveBox.IsChecked = _settings.ReopenClosedPmTabsForLiveMessages;
        ShowRoutineZncHistoryEventsBox.IsChecked = _settings.ShowRoutineZncHistoryEvents;
        ShowUnreadMessageDividerBox.IsChecked = _settings.ShowUnreadMessageDivider;
        ShowMotdBox.IsChecked = _settings.ShowMotd;
        DownloadFolderBox.Text = _settings.DownloadFolder;
        EnableLoggingBox.IsChecked = _settings.EnableLogging;
        EncryptLocalLogsBox.IsChecked = _settings.EncryptLocalLogs;
        LogFolderBox.Text = _settings.LogFolder;
        ShowTopUtilityBufferShortcutsBox.IsChecked = _settings.ShowTopUtilityBufferShortcuts;
        MentionsBufferEnabledBox.IsChecked = _settings.MentionsBufferEnabled;
        TopUtilityBufferScopeCombo.SelectedIndex = (int)_settings.TopUtilityBufferScope;
        TopUtilityBufferGroupingCombo.SelectedIndex = (int)_settings.TopUtilityBufferGrouping;
        NoticeDestinationCombo.SelectedIndex = (int)_settings.NoticeDestination;
        ServicesReplyDestinationCombo.SelectedIndex = (int)_settings.ServicesReplyDestination;
        OperNoticeDestinationCombo.SelectedIndex = (int)_settings.OperNoticeDestination;
        NetworkEnforcementRejoinAlertsBox.IsChecked = _settings.NetworkEnforcementRejoinAlertsEnabled;
        NetworkEnforcementIncludeKlinesBox.IsChecked = _settings.NetworkEnforcementIncludeKlines;
        NetworkEnforcementIncludeAkillsBox.IsChecked = _settings.NetworkEnforcementIncludeAkills;
        NetworkEnforcementHistoryExclusionsBox.IsChecked = _settings.NetworkEnforcementHistoryExclusionsEnabled;
        HideExcludedEnforcementOperNoticesBox.IsChecked = _settings.HideExcludedEnforcementOperNotices;
        HideCorrelatedExcludedKlineActiveBox.IsChecked = _settings.HideCorrelatedExcludedKlineActiveNotices;
        NetworkEnforcementExcludedActorsText.Text = _settings.NetworkEnforcementExcludedActors;
        ShowOperAuthNoticesBox.IsChecked = _settings.ShowOperAuthNotices;
        ShowOperWhoisNoticesBox.IsChecked = _settings.ShowOperWhoisNotices;
        ShowOperKillBanNoticesBox.IsChecked = _settings.ShowOperKillBanNotices;
        ShowOperConnectNoticesBox.IsChecked = _settings.ShowOperConnectNotices;
        ShowOperCommunicationsNoticesBox.IsChecked = _settings.ShowOperCommunicationsNotices;
        SeparateWallopsWindowBox.IsChecked = _settings.SeparateWallopsWindow;
        SplitOperLogByCategoryBox.IsChecked = _settings.SplitOperLogByCategory;
        ShowOtherOperNoticesBox.IsChecked = _settings.ShowOtherOperNotices;
        FlashOnNoticeBox.IsChecked = _settings.FlashOnNotice;
        // Maps stored strings to combo positions. Any unrecognised or missing string shows the
        // first entry. UpdateBehaviorCombo_SelectionChanged writes that back as "NotifyOnly" only
        // if the user changes the selection.
        UpdateBehaviorCombo.SelectedIndex = _settings.UpdateBehavior switch
        {
            "DownloadAndPrompt" => 1,
            "Silent" => 2,
            _ => 0,
        };

        // The order must match the items of CategoryList, because the sidebar index selects the
        // panel at the same position.
        _panels = [
            AppearancePanel, NotificationsPanel, ChatDisplayPanel, WhoisPanel,
            ConversationsPanel, NoticesPanel, NickModesPanel, AwayPanel,
            KickBanPanel, AutoPrivilegesPanel, LoggingPanel, FileTransfersPanel, UpdatesPanel, BackupPanel,
        ];
        // Set only after _panels is filled, so the SelectionChanged it raises shows the first
        // panel and collapses the rest.
        CategoryList.SelectedIndex = 0;

        // From here on, control events are treated as user edits and saved.
        _loading = false;
    }

    /// <summary>
    /// Starts as an empty array rather than null, so CategoryList_SelectionChanged has nothing to
    /// loop over if it runs before the constructor assigns the panels.
    /// </summary>
    private StackPanel[] _panels = [];

    /// <summary>
    /// Common save path for most handlers. It returns the TrySave result so list and folder editors
    /// can undo their change. Scalar settings keep the new in-memory value, and only the status
    /// text reports the failure.
    /// </summary>
    private bool SaveSettings()
    {
        // Persist immediately for normal detent changes, while still reporting failure without rolling back a control's selection.
        bool ok = _settings.TrySave();
        // The status update is skipped when the named element is null; the save result is returned
        // either way.
        if (OptionsSaveStatusText is not null)
        {
            OptionsSaveStatusText.Text = ok ? "Saved" : "Changes are active for this session, but TorreTia could not save Options to disk.";
            OptionsSaveStatusText.Visibility = Visibility.Visible;
        }
        return ok;
    }

    /// <summary>
    /// Called by the list and folder editors after they have put the previous value back.
    /// settingName is inserted into the message, for example "the highlight-word list".
    /// </summary>
    private void ShowSaveRollbackStatus(string settingName)
    {
        if (OptionsSaveStatusText is null)
        {
            return;
        }
        OptionsSaveStatusText.Text = $"Could not save {settingName}; the previous setting was kept.";
        OptionsSaveStatusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Runs on every close attempt, including the Close button. It commits the visible text box
    /// values, and cancels the close only when that save fails.
    /// </summary>
    private void OptionsWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Nothing is committed after a restore, or once the window has already closed.
        if (_suppressCloseCommit || _isClosed)
        {
            return;
        }

        // In this case the close goes ahead without any save attempt.
        if (AppSettings.SettingsWriteProtectionActive)
        {
            // A storage fault already happened elsewhere; an empty settings
            // snapshot must not overwrite the last on-disk settings again.
            return;
        }

        // True means the commit was saved, so the close goes ahead.
        if (CommitVisibleTextSettings())
        {
            return;
        }

        // Cancelling keeps the window open with the user's edits intact, so the close can be tried
        // again.
        e.Cancel = true;
        WpfMessageBox.Show(
            this,
            "TorreTia could not save the latest Options changes to disk. The Options window has stayed open so you can try again.",
            "TorreTia",
            WpfMessageBoxButton.OK,
            WpfMessageBoxImage.Warning);
    }

    // ---- sidebar ----

    private void CategoryList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // An index of -1 (no category selected) collapses every panel, because no position matches
        // it.
        int index = CategoryList.SelectedIndex;
        for (var i = 0; i < _panels.Length; i++)
        {
            _panels[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    // ---- updates / appearance ----

    private void UpdateBehaviorCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        // Indexes 1 and 2 map to their names. Index 0 and any other index, including -1, store
        // "NotifyOnly". This is the reverse of the mapping in the constructor.
        _settings.UpdateBehavior = UpdateBehaviorCombo.SelectedIndex switch
        {
            1 => "DownloadAndPrompt",
            2 => "Silent",
            _ => "NotifyOnly",
        };
        SaveSettings();
    }

    private void ThemeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Only string items are handled, because the combo is filled with theme names.
        if (_loading || ThemeCombo.SelectedItem is not string name)
        {
            return;
        }
        // An unknown name yields null, and nothing is applied. A false return from Apply only
        // shows the status message; the combo selection is not reverted.
        Theme? theme = Theme.Named(name);
        if (theme is not null && !_themeManager.Apply(theme, true) && OptionsSaveStatusText is not null)
        {
            OptionsSaveStatusText.Text = "Theme is active for this session, but TorreTia could not save it. It may revert after restart.";
            OptionsSaveStatusText.Visibility = Visibility.Visible;
        }
    }

    private void FontCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Empty or whitespace-only names are ignored, so a blank entry cannot replace the stored
        // font.
        if (_loading || FontCombo.SelectedItem is not string family || string.IsNullOrWhiteSpace(family))
        {
            return;
        }
        _settings.MessageFontFamily = family;
        SaveSettings();
    }

    private void FontSizeSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading)
        {
            return;
        }
        // The slider's new value is stored unrounded; any range limit comes from the slider's own
        // minimum and maximum.
        _settings.MessageFontSize = e.NewValue;
        SaveSettings();
    }

    private void InterfaceFontSizeSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading)
        {
            return;
        }
        _settings.InterfaceFontSize = e.NewValue;
        SaveSettings();
    }

    private void IrcColorReadabilityCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || IrcColorReadabilityCombo.SelectedIndex < 0)
        {
            return;
        }
        // A negative index (no selection) is filtered out above, so only a real combo position is
        // cast to the enum.
        _settings.IrcColorReadability = (IrcColorReadabilityMode)IrcColorReadabilityCombo.SelectedIndex;
        SaveSettings();
    }

    private void TextToSpeechVoiceCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectedValue is the VoiceOption.Name, so picking the default entry stores an empty
        // string.
        if (_loading || TextToSpeechVoiceCombo.SelectedValue is not string value)
        {
            return;
        }
        _settings.TextToSpeechVoiceName = value;
        SaveSettings();
    }

    private void TextToSpeechRateSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading)
        {
            return;
        }
        // The cast truncates toward zero, so a slider value of 2.7 is stored as 2 and -1.5 as -1.
        _settings.TextToSpeechRate = (int)e.NewValue;
        SaveSettings();
    }

    // ---- away / notifications ----

    private bool CommitVisibleTextSettings()
    {
        // The textboxes still commit on focus-loss, but a close button click
        // does not move focus. Validate the visible values before shutdown.
        if (_loading)
        {
            // A close during construction has nothing to commit, so it is allowed.
            return true;
        }

        // Applies the same bounds as the focus-loss handlers: idle minutes at least 1, warning
        // seconds and repeat minutes at least 0, scrollback at least 100. Invalid text is replaced
        // by the stored value instead of blocking the close. Example: "0" in the idle box restores
        // the previous value, while "15" is stored.
        if (int.TryParse(AutoAwayMinutesBox.Text, out int idleMinutes) && idleMinutes >= 1)
        {
            _settings.AutoAwayIdleMinutes = idleMinutes;
        }
        else
        {
            AutoAwayMinutesBox.Text = _settings.AutoAwayIdleMinutes.ToString();
        }

        if (int.TryParse(AutoAwayWarnSecondsBox.Text, out int warnSeconds) && warnSeconds >= 0)
        {
            _settings.AutoAwayWarnSeconds = warnSeconds;
        }
        else
        {
            AutoAwayWarnSecondsBox.Text = _settings.AutoAwayWarnSeconds.ToString();
        }

        if (int.TryParse(AwayReplyRepeatMinutesBox.Text, out int repeatMinutes) && repeatMinutes >= 0)
        {
            _settings.AwayReplyRepeatMinutes = repeatMinutes;
        }
        else
        {
            AwayReplyRepeatMinutesBox.Text = _settings.AwayReplyRepeatMinutes.ToString();
        }

        if (int.TryParse(ScrollbackLimitBox.Text, out int scrollback) && scrollback >= 100)
        {
            _settings.ScrollbackLimit = scrollback;
        }
        else
        {
            ScrollbackLimitBox.Text = _settings.ScrollbackLimit.ToString();
        }

        // Free-text fields are copied without checks, so an empty box stores an empty string.
        _settings.AutoAwayMessage = AutoAwayMessageBox.Text;
        _settings.AutoAwayNickTemplate = AutoAwayNickTemplateBox.Text;
        _settings.AwayReplyMessage = AwayReplyMessageBox.Text;
        _settings.QuitMessage = QuitMessageBox.Text;
        // One save covers every field above, and its result decides whether the window may close.
        return SaveSettings();
    }

    /// <summary>
    /// Runs when the box loses focus. Non-numeric input, or a value below 1, puts the stored value
    /// back into the box. The save runs in both cases.
    /// </summary>
    private void AutoAwayMinutesBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        if (int.TryParse(AutoAwayMinutesBox.Text, out int minutes) && minutes >= 1)
        {
            _settings.AutoAwayIdleMinutes = minutes;
        }
        else
        {
            AutoAwayMinutesBox.Text = _settings.AutoAwayIdleMinutes.ToString();
        }
        SaveSettings();
    }

    private void AutoAwayWarnSecondsBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        // Zero is accepted here, unlike the idle minutes, which must be at least 1.
        if (int.TryParse(AutoAwayWarnSecondsBox.Text, out int seconds) && seconds >= 0)
        {
            _settings.AutoAwayWarnSeconds = seconds;
        }
        else
        {
            AutoAwayWarnSecondsBox.Text = _settings.AutoAwayWarnSeconds.ToString();
        }
        SaveSettings();
    }

    private void AutoAwayNickTemplateBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        // Stored exactly as typed, spaces included; the template's content is not checked here.
        _settings.AutoAwayNickTemplate = AutoAwayNickTemplateBox.Text;
        SaveSettings();
    }

    private void AwayReplyMessageBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        _settings.AwayReplyMessage = AwayReplyMessageBox.Text;
        SaveSettings();
    }

    private void AwayReplyRepeatMinutesBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        // Zero is accepted. Negative or non-numeric text restores the stored value.
        if (int.TryParse(AwayReplyRepeatMinutesBox.Text, out int minutes) && minutes >= 0)
        {
            _settings.AwayReplyRepeatMinutes = minutes;
        }
        else
        {
            AwayReplyRepeatMinutesBox.Text = _settings.AwayReplyRepeatMinutes.ToString();
        }
        SaveSettings();
    }

    // ---- away-while-mentioned rules ----

    private void RefreshAwayReplyTriggerWordsList()
    {
        // The settings lists raise no change notifications. Clearing ItemsSource and setting it
        // again makes the list box re-read the current contents.
        AwayReplyTriggerWordsList.ItemsSource = null;
        AwayReplyTriggerWordsList.ItemsSource = _settings.AwayReplyTriggerWords;
    }

    private void AwayReplyTriggerWordAdd_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Trimmed so that leading or trailing spaces cannot create a near-duplicate. An empty
        // result adds nothing and leaves the input as it is.
        string word = AwayReplyTriggerWordInput.Text.Trim();
        if (word.Length == 0)
        {
            return;
        }
        // The duplicate check ignores case. A word already present is not added again, but the
        // input is still cleared below.
        if (!_settings.AwayReplyTriggerWords.Contains(word, StringComparer.OrdinalIgnoreCase))
        {
            _settings.AwayReplyTriggerWords.Add(word);
            // On a failed save the word is removed again, so memory matches what is on disk.
            // RemoveAll uses the same case-insensitive test as the duplicate check, and the word
            // was not present before, so only the new entry matches.
            if (!SaveSettings())
            {
                _settings.AwayReplyTriggerWords.RemoveAll(x => x.Equals(word, StringComparison.OrdinalIgnoreCase));
                ShowSaveRollbackStatus("the away-reply trigger list");
            }
            RefreshAwayReplyTriggerWordsList();
        }
        AwayReplyTriggerWordInput.Text = "";
    }

    private void AwayReplyTriggerWordRemove_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only a string selection can be removed; with nothing selected the click does nothing.
        if (AwayReplyTriggerWordsList.SelectedItem is not string selected)
        {
            return;
        }
        // The position is looked up, ignoring case, so the entry can be put back at the same
        // place.
        int index = _settings.AwayReplyTriggerWords.FindIndex(x => x.Equals(selected, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return;
        }
        _settings.AwayReplyTriggerWords.RemoveAt(index);
        if (!SaveSettings())
        {
            // Puts the entry back at its old position if the save fails. Example: removing "b"
            // from [a, b, c] leaves [a, c]; a failed save reinserts it at index 1, giving [a, b,
            // c]. Math.Min keeps the index within 0..Count.
            _settings.AwayReplyTriggerWords.Insert(Math.Min(index, _settings.AwayReplyTriggerWords.Count), selected);
            ShowSaveRollbackStatus("the away-reply trigger list");
        }
        RefreshAwayReplyTriggerWordsList();
    }

    // ---- away operator channel scope ----

    private void RefreshAutoAwayOpIncludedChannelsList()
    {
        AutoAwayOpIncludedChannelsList.ItemsSource = null;
        AutoAwayOpIncludedChannelsList.ItemsSource = _settings.AutoAwayOpIncludedChannels;
    }

    private void AutoAwayOpIncludedChannelAdd_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Trimmed. Empty input adds nothing and leaves the input box unchanged.
        string channel = AutoAwayOpIncludedChannelInput.Text.Trim();
        if (channel.Length == 0)
        {
            return;
        }
        // A name without a leading # or & gets # in front, so "ops" is stored as "#ops" while
        // "&local" is kept as typed. The duplicate check below then compares the adjusted name,
        // ignoring case.
        if (!channel.StartsWith('#') && !channel.StartsWith('&'))
        {
            channel = "#" + channel;
        }
        if (!_settings.AutoAwayOpIncludedChannels.Contains(channel, StringComparer.OrdinalIgnoreCase))
        {
            _settings.AutoAwayOpIncludedChannels.Add(channel);
            // A failed save removes the channel again and reports that the previous list was kept.
            if (!SaveSettings())
            {
                _settings.AutoAwayOpIncludedChannels.RemoveAll(x => x.Equals(channel, StringComparison.OrdinalIgnoreCase));
                ShowSaveRollbackStatus("the away operator selected-channel list");
            }
            RefreshAutoAwayOpIncludedChannelsList();
        }
        AutoAwayOpIncludedChannelInput.Text = "";
    }

    private void AutoAwayOpIncludedChannelRemove_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (AutoAwayOpIncludedChannelsList.SelectedItem is not string selected)
        {
            return;
        }
        // Looked up ignoring case, so the selected entry is found even if the list holds it in a
        // different case.
        int index = _settings.AutoAwayOpIncludedChannels.FindIndex(x => x.Equals(selected, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return;
        }
        _settings.AutoAwayOpIncludedChannels.RemoveAt(index);
        if (!SaveSettings())
        {
            // Reinserted at its old position on a failed save, as in the trigger-word list.
            _settings.AutoAwayOpIncludedChannels.Insert(Math.Min(index, _settings.AutoAwayOpIncludedChannels.Count), selected);
            ShowSaveRollbackStatus("the away operator selected-channel list");
        }
        RefreshAutoAwayOpIncludedChannelsList();
    }

    private void RefreshAutoAwayOpExcludedChannelsList()
    {
        AutoAwayOpExcludedChannelsList.ItemsSource = null;
        AutoAwayOpExcludedChannelsList.ItemsSource = _settings.AutoAwayOpExcludedChannels;
    }

    private void AutoAwayOpExcludedChannelAdd_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        string channel = AutoAwayOpExcludedChannelInput.Text.Trim();
        if (channel.Length == 0)
        {
            return;
        }
        // Same prefix rule as the selected-channel list, so "ops" becomes "#ops" before the
        // duplicate check.
        if (!channel.StartsWith('#') && !channel.StartsWith('&'))
        {
            channel = "#" + channel;
        }
        if (!_settings.AutoAwayOpExcludedChannels.Contains(channel, StringComparer.OrdinalIgnoreCase))
        {
            _settings.AutoAwayOpExcludedChannels.Add(channel);
            // On a failed save the channel just added is removed again, and the status line
            // reports it.
            if (!SaveSettings())
            {
                _settings.AutoAwayOpExcludedChannels.RemoveAll(x => x.Equals(channel, StringComparison.OrdinalIgnoreCase));
                ShowSaveRollbackStatus("the away operator exclusion list");
            }
            RefreshAutoAwayOpExcludedChannelsList();
        }
        AutoAwayOpExcludedChannelInput.Text = "";
    }

    private void AutoAwayOpExcludedChannelRemove_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (AutoAwayOpExcludedChannelsList.SelectedItem is not string selected)
        {
            return;
        }
        int index = _settings.AutoAwayOpExcludedChannels.FindIndex(x => x.Equals(selected, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return;
        }
        _settings.AutoAwayOpExcludedChannels.RemoveAt(index);
        if (!SaveSettings())
        {
            // Restores the removed channel at its former index when the save fails.
            _settings.AutoAwayOpExcludedChannels.Insert(Math.Min(index, _settings.AutoAwayOpExcludedChannels.Count), selected);
            ShowSaveRollbackStatus("the away operator exclusion list");
        }
        RefreshAutoAwayOpExcludedChannelsList();
    }

    private void RefreshAwayReplyIgnoredChannelsList()
    {
        AwayReplyIgnoredChannelsList.ItemsSource = null;
        AwayReplyIgnoredChannelsList.ItemsSource = _settings.AwayReplyIgnoredChannels;
    }

    private void AwayReplyIgnoredChannelAdd_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        string channel = AwayReplyIgnoredChannelInput.Text.Trim();
        if (channel.Length == 0)
        {
            return;
        }
        // Unlike the operator channel lists, names here are stored as typed, with no # prefix
        // added. The duplicate check still ignores case.
        if (!_settings.AwayReplyIgnoredChannels.Contains(channel, StringComparer.OrdinalIgnoreCase))
        {
            _settings.AwayReplyIgnoredChannels.Add(channel);
            if (!SaveSettings())
            {
                _settings.AwayReplyIgnoredChannels.RemoveAll(x => x.Equals(channel, StringComparison.OrdinalIgnoreCase));
                ShowSaveRollbackStatus("the away-reply excluded-channel list");
            }
            RefreshAwayReplyIgnoredChannelsList();
        }
        AwayReplyIgnoredChannelInput.Text = "";
    }

    private void AwayReplyIgnoredChannelRemove_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (AwayReplyIgnoredChannelsList.SelectedItem is not string selected)
        {
            return;
        }
        int index = _settings.AwayReplyIgnoredChannels.FindIndex(x => x.Equals(selected, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return;
        }
        _settings.AwayReplyIgnoredChannels.RemoveAt(index);
        if (!SaveSettings())
        {
            // The removed name goes back at its old index if saving fails.
            _settings.AwayReplyIgnoredChannels.Insert(Math.Min(index, _settings.AwayReplyIgnoredChannels.Count), selected);
            ShowSaveRollbackStatus("the away-reply excluded-channel list");
        }
        RefreshAwayReplyIgnoredChannelsList();
    }

    private void AutoAwayMessageBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        // Stored as typed on focus loss; CommitVisibleTextSettings also copies it when the window
        // closes.
        _settings.AutoAwayMessage = AutoAwayMessageBox.Text;
        SaveSettings();
    }

    /// <summary>
    /// Used by the focus-loss handler. On close, CommitVisibleTextSettings sets QuitMessage
    /// directly instead.
    /// </summary>
    private void CommitQuitMessage()
    {
        if (_loading)
        {
            return;
        }
        _settings.QuitMessage = QuitMessageBox.Text;
        SaveSettings();
    }

    private void QuitMessageBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        CommitQuitMessage();
    }

    private void GlobalSwearWords_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        // Replaces a null list with an empty one before it is handed to the dialog.
        _settings.GlobalSwearMaskWords ??= [];
        // The settings list is passed to the dialog, and a save runs only when the dialog returns
        // true. Cancelling or closing it skips the save.
        if (new WordListWindow(
            "Global swear / censor words",
            "These words and wildcard patterns are masked with the same number of * characters as the matched text when global swear masking is enabled. This list is display-only and does not kick, ban, warn, or otherwise moderate anyone. Plain words match whole tokens; use * or ? only when you intentionally want broader matching.",
            _settings.GlobalSwearMaskWords)
        { Owner = this }.ShowDialog() == true)
        {
            SaveSettings();
        }
    }

    private void UpdateAwayOperatorControlState()
    {
        // Re-op and channel scoping depend on deop being checked, and the channel panel also needs
        // the selected-channels-only box. Example: deop checked and selected-only unchecked
        // enables both boxes but disables the panel.
        bool enabled = AutoAwayDeopSelfBox.IsChecked == true;
        AutoAwayReopOnReturnBox.IsEnabled = enabled;
        AutoAwayOpSelectedChannelsOnlyBox.IsEnabled = enabled;
        AutoAwayOpSelectedChannelsPanel.IsEnabled = enabled && AutoAwayOpSelectedChannelsOnlyBox.IsChecked == true;
    }

    private void NetworkEnforcementExcludedActorsText_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Saves on every text change rather than on focus loss, so each keystroke writes the full
        // text to settings and to disk.
        if (_loading || _settings is null)
        {
            return;
        }
        _settings.NetworkEnforcementExcludedActors = NetworkEnforcementExcludedActorsText.Text;
        SaveSettings();
    }

    /// <summary>
    /// Shared handler for the toggles and the two top utility buffer combos. Each sender is matched
    /// by reference against a control field. Each toggle stores IsChecked == true, so an
    /// indeterminate (null) state is saved as false. The two combos store their index only when it
    /// is non-negative.
    /// </summary>
    private void Setting_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // The constructor sets every toggle while loading, and each assignment raises this
        // handler; returning here keeps those from saving.
        if (_loading)
        {
            return;
        }
        // Identify the toggle by instance, not Name, so the handler is independent of XAML wiring.
        if (sender == PlaySoundBox) _settings.PlayNotificationSound = PlaySoundBox.IsChecked == true;
        else if (sender == FlashTaskbarBox) _settings.FlashTaskbar = FlashTaskbarBox.IsChecked == true;
        else if (sender == MinimizeToTrayBox) _settings.MinimizeToSystemTray = MinimizeToTrayBox.IsChecked == true;
        else if (sender == StartMinimizedToTrayBox) _settings.StartMinimizedToTray = StartMinimizedToTrayBox.IsChecked == true;
        else if (sender == CloseToTrayBox) _settings.CloseToSystemTray = CloseToTrayBox.IsChecked == true;
        else if (sender == ToastNotificationBox) _settings.ToastNotificationEnabled = ToastNotificationBox.IsChecked == true;
        else if (sender == TextToSpeechBox) _settings.TextToSpeechEnabled = TextToSpeechBox.IsChecked == true;
        else if (sender == TextToSpeechReadAllBox) _settings.TextToSpeechReadAllMessages = TextToSpeechReadAllBox.IsChecked == true;
        else if (sender == ThreadedConversationsBox) _settings.ThreadedConversationsEnabled = ThreadedConversationsBox.IsChecked == true;
        else if (sender == AutoNickCycleBox) _settings.AutoPartChannelsForNickChange = AutoNickCycleBox.IsChecked == true;
        else if (sender == AutoMinusHCycleBox) _settings.AutoCycleChannelsForMinusH = AutoMinusHCycleBox.IsChecked == true;
        else if (sender == AutoAwayBox) _settings.AutoAwayEnabled = AutoAwayBox.IsChecked == true;
        else if (sender == AutoBackOnChatBox) _settings.AutoBackOnChatAfterIdleAway = AutoBackOnChatBox.IsChecked == true;
        else if (sender == AutoAwaySuppressNotificationsBox) _settings.AutoAwaySuppressNotifications = AutoAwaySuppressNotificationsBox.IsChecked == true;
        else if (sender == AutoAwaySetOnAllConnectionsBox) _settings.AutoAwaySetOnAllConnections = AutoAwaySetOnAllConnectionsBox.IsChecked == true;
        else if (sender == AutoAwayChangeNickBox) _settings.AutoAwayChangeNick = AutoAwayChangeNickBox.IsChecked == true;
        else if (sender == AutoAwayDeopSelfBox) _settings.AutoAwayDeopSelf = AutoAwayDeopSelfBox.IsChecked == true;
        else if (sender == AutoAwayReopOnReturnBox) _settings.AutoAwayReopOnReturn = AutoAwayReopOnReturnBox.IsChecked == true;
        else if (sender == AutoAwayOpSelectedChannelsOnlyBox) _settings.AutoAwayOpSelectedChannelsOnly = AutoAwayOpSelectedChannelsOnlyBox.IsChecked == true;
        else if (sender == AwayReplyEnabledBox) _settings.AwayReplyEnabled = AwayReplyEnabledBox.IsChecked == true;
        else if (sender == AwayReplyAsActionBox) _settings.AwayReplyAsAction = AwayReplyAsActionBox.IsChecked == true;
        else if (sender == AwayReplyOnPrivateMessageBox) _settings.AwayReplyOnPrivateMessage = AwayReplyOnPrivateMessageBox.IsChecked == true;
        else if (sender == AwayReplyOnMentionBox) _settings.AwayReplyOnMention = AwayReplyOnMentionBox.IsChecked == true;
        else if (sender == AwayLoggingEnabledBox) _settings.AwayLoggingEnabled = AwayLoggingEnabledBox.IsChecked == true;
        else if (sender == AwayLogChannelMentionsBox) _settings.AwayLogChannelMentions = AwayLogChannelMentionsBox.IsChecked == true;
        else if (sender == FunnyKickMessagesBox) _settings.FunnyKickMessagesEnabled = FunnyKickMessagesBox.IsChecked == true;
        else if (sender == AutoPrivilegesEnabledBox) _settings.AutoPrivilegesEnabled = AutoPrivilegesEnabledBox.IsChecked == true;
        else if (sender == ShowTimestampsBox) _settings.ShowTimestamps = ShowTimestampsBox.IsChecked == true;
        else if (sender == ShowJoinPartQuitBox) _settings.ShowJoinPartQuit = ShowJoinPartQuitBox.IsChecked == true;
        else if (sender == ShowSharedChannelPrivilegesBox) _settings.ShowSharedChannelPrivileges = ShowSharedChannelPrivilegesBox.IsChecked == true;
        else if (sender == HideIgnoredUserChannelEventsBox) _settings.HideIgnoredUserChannelEvents = HideIgnoredUserChannelEventsBox.IsChecked == true;
        else if (sender == AutoIgnoreGameBotsInChannelsBox) _settings.AutoIgnoreGameBotsInChannels = AutoIgnoreGameBotsInChannelsBox.IsChecked == true;
        else if (sender == MaskFilteredWordsInChatBox) _settings.MaskFilteredWordsInChat = MaskFilteredWordsInChatBox.IsChecked == true;
        else if (sender == UseDedicatedWhoisWindowBox) _settings.UseDedicatedWhoisWindow = UseDedicatedWhoisWindowBox.IsChecked == true;
        else if (sender == EnableUserLocationLookupBox) _settings.EnableUserLocationLookup = EnableUserLocationLookupBox.IsChecked == true;
        else if (sender == WhoisShowHostMaskBox) _settings.WhoisShowHostMask = WhoisShowHostMaskBox.IsChecked == true;
        else if (sender == WhoisShowRealNameBox) _settings.WhoisShowRealName = WhoisShowRealNameBox.IsChecked == true;
        else if (sender == WhoisShowServerBox) _settings.WhoisShowServer = WhoisShowServerBox.IsChecked == true;
        else if (sender == WhoisShowChannelsBox) _settings.WhoisShowChannels = WhoisShowChannelsBox.IsChecked == true;
        else if (sender == WhoisShowAccountBox) _settings.WhoisShowAccount = WhoisShowAccountBox.IsChecked == true;
        else if (sender == WhoisShowOperatorStatusBox) _settings.WhoisShowOperatorStatus = WhoisShowOperatorStatusBox.IsChecked == true;
        else if (sender == WhoisShowAwayBox) _settings.WhoisShowAway = WhoisShowAwayBox.IsChecked == true;
        else if (sender == WhoisShowRestrictionBox) _settings.WhoisShowRestriction = WhoisShowRestrictionBox.IsChecked == true;
        else if (sender == WhoisShowConnectedAtBox) _settings.WhoisShowConnectedAt = WhoisShowConnectedAtBox.IsChecked == true;
        else if (sender == WhoisShowIdleBox) _settings.WhoisShowIdle = WhoisShowIdleBox.IsChecked == true;
        else if (sender == WhoisShowSecureConnectionBox) _settings.WhoisShowSecureConnection = WhoisShowSecureConnectionBox.IsChecked == true;
        else if (sender == WhoisShowRealHostIpBox) _settings.WhoisShowRealHostIp = WhoisShowRealHostIpBox.IsChecked == true;
        else if (sender == WhoisShowModesBox) _settings.WhoisShowModes = WhoisShowModesBox.IsChecked == true;
        else if (sender == WhoisShowLocationBox) _settings.WhoisShowLocation = WhoisShowLocationBox.IsChecked == true;
        else if (sender == WhoisShowExtraLinesBox) _settings.WhoisShowExtraLines = WhoisShowExtraLinesBox.IsChecked == true;
        else if (sender == ShowHostmasksBox) _settings.ShowHostmasks = ShowHostmasksBox.IsChecked == true;
        else if (sender == ShowPeopleListHostsBox) _settings.ShowPeopleListHosts = ShowPeopleListHostsBox.IsChecked == true;
        else if (sender == AutoWhoisOnMessageBox) _settings.AutoWhoisOnMessage = AutoWhoisOnMessageBox.IsChecked == true;
        else if (sender == ShowNickListBox) _settings.ShowNickList = ShowNickListBox.IsChecked == true;
        else if (sender == UseNickColorsBox) _settings.UseNickColors = UseNickColorsBox.IsChecked == true;
        else if (sender == ShowDateSeparatorsBox) _settings.ShowDateSeparators = ShowDateSeparatorsBox.IsChecked == true;
        else if (sender == KeepClosedPmPlaybackBox) _settings.KeepClosedPmTabsClosedDuringZncPlayback = KeepClosedPmPlaybackBox.IsChecked == true;
        else if (sender == ReopenClosedPmLiveBox) _settings.ReopenClosedPmTabsForLiveMessages = ReopenClosedPmLiveBox.IsChecked == true;
        else if (sender == ShowRoutineZncHistoryEventsBox) _settings.ShowRoutineZncHistoryEvents = ShowRoutineZncHistoryEventsBox.IsChecked == true;
        else if (sender == ShowUnreadMessageDividerBox) _settings.ShowUnreadMessageDivider = ShowUnreadMessageDividerBox.IsChecked == true;
        else if (sender == ShowMotdBox) _settings.ShowMotd = ShowMotdBox.IsChecked == true;
        else if (sender == EnableLoggingBox) _settings.EnableLogging = EnableLoggingBox.IsChecked == true;
        else if (sender == EncryptLocalLogsBox) _settings.EncryptLocalLogs = EncryptLocalLogsBox.IsChecked == true;
        else if (sender == FlashOnNoticeBox) _settings.FlashOnNotice = FlashOnNoticeBox.IsChecked == true;
        else if (sender == ShowTopUtilityBufferShortcutsBox) _settings.ShowTopUtilityBufferShortcuts = ShowTopUtilityBufferShortcutsBox.IsChecked == true;
        else if (sender == MentionsBufferEnabledBox) _settings.MentionsBufferEnabled = MentionsBufferEnabledBox.IsChecked == true;
        else if (sender == TopUtilityBufferScopeCombo && TopUtilityBufferScopeCombo.SelectedIndex >= 0) _settings.TopUtilityBufferScope = (TopUtilityBufferScope)TopUtilityBufferScopeCombo.SelectedIndex;
        else if (sender == TopUtilityBufferGroupingCombo && TopUtilityBufferGroupingCombo.SelectedIndex >= 0) _settings.TopUtilityBufferGrouping = (TopUtilityBufferGrouping)TopUtilityBufferGroupingCombo.SelectedIndex;
        else if (sender == NetworkEnforcementRejoinAlertsBox) _settings.NetworkEnforcementRejoinAlertsEnabled = NetworkEnforcementRejoinAlertsBox.IsChecked == true;
        else if (sender == NetworkEnforcementIncludeKlinesBox) _settings.NetworkEnforcementIncludeKlines = NetworkEnforcementIncludeKlinesBox.IsChecked == true;
        else if (sender == NetworkEnforcementIncludeAkillsBox) _settings.NetworkEnforcementIncludeAkills = NetworkEnforcementIncludeAkillsBox.IsChecked == true;
        else if (sender == NetworkEnforcementHistoryExclusionsBox) _settings.NetworkEnforcementHistoryExclusionsEnabled = NetworkEnforcementHistoryExclusionsBox.IsChecked == true;
        else if (sender == HideExcludedEnforcementOperNoticesBox) _settings.HideExcludedEnforcementOperNotices = HideExcludedEnforcementOperNoticesBox.IsChecked == true;
        else if (sender == HideCorrelatedExcludedKlineActiveBox) _settings.HideCorrelatedExcludedKlineActiveNotices = HideCorrelatedExcludedKlineActiveBox.IsChecked == true;
        else if (sender == ShowOperAuthNoticesBox) _settings.ShowOperAuthNotices = ShowOperAuthNoticesBox.IsChecked == true;
        else if (sender == ShowOperWhoisNoticesBox) _settings.ShowOperWhoisNotices = ShowOperWhoisNoticesBox.IsChecked == true;
        else if (sender == ShowOperKillBanNoticesBox) _settings.ShowOperKillBanNotices = ShowOperKillBanNoticesBox.IsChecked == true;
        else if (sender == ShowOperConnectNoticesBox) _settings.ShowOperConnectNotices = ShowOperConnectNoticesBox.IsChecked == true;
        else if (sender == ShowOperCommunicationsNoticesBox) _settings.ShowOperCommunicationsNotices = ShowOperCommunicationsNoticesBox.IsChecked == true;
        else if (sender == SeparateWallopsWindowBox) _settings.SeparateWallopsWindow = SeparateWallopsWindowBox.IsChecked == true;
        else if (sender == SplitOperLogByCategoryBox) _settings.SplitOperLogByCategory = SplitOperLogByCategoryBox.IsChecked == true;
        else if (sender == ShowOtherOperNoticesBox) _settings.ShowOtherOperNotices = ShowOtherOperNoticesBox.IsChecked == true;
        else return;

        // Either of these two boxes changes which dependent controls are enabled, so that state is
        // recomputed after the setting is stored.
        if (sender == AutoAwayDeopSelfBox || sender == AutoAwayOpSelectedChannelsOnlyBox)
        {
            UpdateAwayOperatorControlState();
        }

        // Reached only when the sender matched one branch; an unrecognised sender returned above
        // without saving.
        SaveSettings();
    }

    // ---- Notices ----

    private void NoticeDestinationCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        // The index is cast straight to the enum, so the combo items must keep the enum's order.
        _settings.NoticeDestination = (NoticeDestination)NoticeDestinationCombo.SelectedIndex;
        SaveSettings();
    }

    private void ServicesReplyDestinationCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        // Same index-to-enum cast as the notice destination combo.
        _settings.ServicesReplyDestination = (ServicesReplyDestination)ServicesReplyDestinationCombo.SelectedIndex;
        SaveSettings();
    }

    private void OperNoticeDestinationCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || OperNoticeDestinationCombo.SelectedIndex < 0)
        {
            return;
        }
        // A negative index is filtered out above, so only a real combo position reaches the cast.
        _settings.OperNoticeDestination = (OperNoticeDestination)OperNoticeDestinationCombo.SelectedIndex;
        SaveSettings();
    }

    // ---- chat display ----

    private void TimeZoneCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectedValue is the TimeZoneOption.Id, so the system-default entry stores an empty
        // string.
        if (_loading || TimeZoneCombo.SelectedValue is not string id)
        {
            return;
        }
        _settings.DisplayTimeZoneId = id;
        SaveSettings();
    }

    private void TimestampPresetCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Selecting Custom, whose format is empty, returns here and keeps whatever the user typed.
        if (_loading || TimestampPresetCombo.SelectedItem is not TimestampPreset preset || string.IsNullOrEmpty(preset.Format))
        {
            return;
        }
        // Picking a preset just fills the custom box; the box change handler saves and previews.
        TimestampCustomBox.Text = preset.Format;
    }

    private void TimestampCustomBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        // Blank or whitespace text stores the fallback "HH:nn:ss" format, while the preview below
        // still uses the box's own text. The save runs on every text change, including the one
        // caused by picking a preset.
        _settings.TimestampFormat = string.IsNullOrWhiteSpace(TimestampCustomBox.Text) ? "HH:nn:ss" : TimestampCustomBox.Text;
        SaveSettings();
        UpdateTimestampPreview();
    }

    /// <summary>
    /// Converts the box text with TimestampFormatConverter, then formats the current local time
    /// with the result. Any exception from the conversion or the formatting shows the
    /// invalid-format text instead of being passed on.
    /// </summary>
    private void UpdateTimestampPreview()
    {
        try
        {
            string nativeFormat = TimestampFormatConverter.ToDotNetFormat(TimestampCustomBox.Text);
            TimestampPreviewText.Text = "Preview: " + DateTimeOffset.Now.ToString(nativeFormat);
        }
        catch
        {
            TimestampPreviewText.Text = "Preview: (invalid format)";
        }
    }

    private void ScrollbackLimitBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        // Input below 100, or non-numeric, restores the stored value and returns without saving,
        // since the setting did not change.
        if (int.TryParse(ScrollbackLimitBox.Text, out int value) && value >= 100)
        {
            _settings.ScrollbackLimit = value;
        }
        else
        {
            ScrollbackLimitBox.Text = _settings.ScrollbackLimit.ToString();
            return;
        }
        SaveSettings();
    }

    // ---- logging ----

    private void BrowseLogFolder_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The dialog opens in the current log folder. Cancelling it leaves everything unchanged.
        var dialog = new OpenFolderDialog
        {
            InitialDirectory = _settings.LogFolder,
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // The previous folder is put back if the save fails. The text box is then filled from the
        // settings value, so it shows whichever folder is actually in effect.
        string previous = _settings.LogFolder;
        _settings.LogFolder = dialog.FolderName;
        if (!SaveSettings())
        {
            _settings.LogFolder = previous;
            ShowSaveRollbackStatus("the logging folder");
        }
        LogFolderBox.Text = _settings.LogFolder;
    }

    // ---- transfers ----

    private void Browse_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Same pattern as the log folder browser, applied to the download folder.
        var dialog = new OpenFolderDialog
        {
            InitialDirectory = _settings.DownloadFolder,
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // Kept so a failed save can restore it; the box below always shows the value that remains
        // in settings.
        string previous = _settings.DownloadFolder;
        _settings.DownloadFolder = dialog.FolderName;
        if (!SaveSettings())
        {
            _settings.DownloadFolder = previous;
            ShowSaveRollbackStatus("the download folder");
        }
        DownloadFolderBox.Text = _settings.DownloadFolder;
    }

    private void TestToast_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Shows a sample toast with fixed text, passing null as the last argument; nothing is
        // saved.
        ToastNotificationWindow.Show("TorreTia", "This is what a notification preview looks like.", null);
    }

    private void TestSpeech_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Speaks a fixed sample sentence; nothing is saved.
        NotificationService.Speak("This is what TorreTia sounds like.");
    }

    // ---- smart highlights ----

    private void RefreshHighlightWordsList()
    {
        // Rebinds the list box so it re-reads the highlight list after an edit.
        HighlightWordsList.ItemsSource = null;
        HighlightWordsList.ItemsSource = _settings.HighlightWords;
    }

    private void HighlightWordAdd_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        string word = HighlightWordInput.Text.Trim();
        if (word.Length == 0)
        {
            return;
        }
        // The duplicate check ignores case. Trimmed empty input returned above.
        if (!_settings.HighlightWords.Contains(word, StringComparer.OrdinalIgnoreCase))
        {
            _settings.HighlightWords.Add(word);
            // A failed save removes the new word again and shows the kept-previous message.
            if (!SaveSettings())
            {
                _settings.HighlightWords.RemoveAll(x => x.Equals(word, StringComparison.OrdinalIgnoreCase));
                ShowSaveRollbackStatus("the highlight-word list");
            }
            RefreshHighlightWordsList();
        }
        HighlightWordInput.Text = "";
    }

    private void HighlightWordRemove_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (HighlightWordsList.SelectedItem is not string selected)
        {
            return;
        }
        // Looked up ignoring case, so the removed entry can be put back at the same index.
        int index = _settings.HighlightWords.FindIndex(x => x.Equals(selected, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return;
        }
        _settings.HighlightWords.RemoveAt(index);
        if (!SaveSettings())
        {
            // Restores the word at its old position when the save fails; Math.Min keeps the index
            // within range.
            _settings.HighlightWords.Insert(Math.Min(index, _settings.HighlightWords.Count), selected);
            ShowSaveRollbackStatus("the highlight-word list");
        }
        RefreshHighlightWordsList();
    }

    // ---- general / preferences ----

    private void ScrollbackPreset_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The preset value comes from the button's Tag. A non-button sender, a missing Tag or a
        // non-numeric Tag is ignored. No minimum is enforced here, unlike the text box.
        if (sender is not System.Windows.Controls.Button { Tag: string tag } || !int.TryParse(tag, out int value))
        {
            return;
        }
        _settings.ScrollbackLimit = value;
        // Saved before the box text is updated, and the save result is not checked, so a failed
        // save keeps the new value in memory. Setting the text does not raise the box's focus-loss
        // handler.
        SaveSettings();
        ScrollbackLimitBox.Text = value.ToString();
    }

    private void FunnyKickExample_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Shows a sample built for the fixed nickname "Troublemaker"; nothing is saved.
        FunnyKickExampleText.Text = FunnyKickMessageService.ExampleFor("Troublemaker");
    }

    private void AutoPrivilegesExamples_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Toggles the examples text between visible and collapsed.
        AutoPrivilegesExamplesText.Visibility = AutoPrivilegesExamplesText.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private void AutoPrivilegesSave_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Checks the whole rule text before storing it. Parse returns a list of error messages;
        // its parsed output is discarded here.
        string text = AutoPrivilegesRulesBox.Text;
        List<string> errors = AutoPrivilegeRules.Parse(text, out _);
        if (errors.Count > 0)
        {
            // Shows at most the first five errors, joined by "; ", and leaves the stored rules
            // unchanged.
            AutoPrivilegesStatusText.Text = string.Join("; ", errors.Take(5));
            return;
        }
        _settings.AutoPrivilegesRules = text;
        // Calls TrySave directly rather than SaveSettings, so the result appears in the rules
        // status line. On failure the new text stays in memory.
        if (!_settings.TrySave())
        {
            AutoPrivilegesStatusText.Text = "Could not save the settings. Check settings diagnostics.";
            return;
        }
        AutoPrivilegesStatusText.Text = "Rules saved. They apply to future live JOINs only.";
    }

    /// <summary>
    /// Rebinds the preset list. When select is given, it also selects the matching entry, ignoring
    /// case. That selection raises KickReasonPresetsList_SelectionChanged, which copies the entry
    /// into the input box.
    /// </summary>
    private void RefreshKickReasonPresetsList(string? select = null)
    {
        KickReasonPresetsList.ItemsSource = null;
        KickReasonPresetsList.ItemsSource = _settings.KickReasonPresets;
        if (!string.IsNullOrWhiteSpace(select))
        {
            string? match = _settings.KickReasonPresets.FirstOrDefault(x => x.Equals(select, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                KickReasonPresetsList.SelectedItem = match;
            }
        }
    }

    private void KickReasonPresetsList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Copies the chosen preset into the input so it can be edited and written back with
        // Update.
        if (KickReasonPresetsList.SelectedItem is string reason)
        {
            KickReasonPresetInput.Text = reason;
        }
    }

    private void KickReasonPresetAdd_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        string reason = KickReasonPresetInput.Text.Trim();
        if (reason.Length == 0)
        {
            return;
        }
        // An existing match, ignoring case, is selected instead of being added again, and the
        // input keeps its text.
        if (_settings.KickReasonPresets.Any(x => x.Equals(reason, StringComparison.OrdinalIgnoreCase)))
        {
            RefreshKickReasonPresetsList(reason);
            return;
        }
        _settings.KickReasonPresets.Add(reason);
        // On a failed save the new entry is removed again. Only the message written by
        // SaveSettings reports the failure here.
        if (!SaveSettings())
        {
            _settings.KickReasonPresets.RemoveAll(x => x.Equals(reason, StringComparison.OrdinalIgnoreCase));
        }
        // Selecting the new entry copies it into the input through the selection handler. That is
        // why the input is cleared afterwards, not before.
        RefreshKickReasonPresetsList(reason);
        KickReasonPresetInput.Text = "";
    }

    private void KickReasonPresetUpdate_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (KickReasonPresetsList.SelectedItem is not string selected)
        {
            return;
        }
        string replacement = KickReasonPresetInput.Text.Trim();
        if (replacement.Length == 0)
        {
            return;
        }
        // Looked up ignoring case, so the update edits the entry the list box shows as selected.
        int index = _settings.KickReasonPresets.FindIndex(x => x.Equals(selected, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return;
        }
        // Rejects a replacement equal to a different entry, ignoring case. Example: with ["Spam",
        // "Flood"] and "Spam" selected, "flood" is refused, while "SPAM" is accepted as a case
        // change of the same entry.
        if (_settings.KickReasonPresets.Any(x => !x.Equals(selected, StringComparison.OrdinalIgnoreCase)
            && x.Equals(replacement, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        // The original text is kept so it can be written back at the same index if the save fails.
        string original = _settings.KickReasonPresets[index];
        _settings.KickReasonPresets[index] = replacement;
        if (!SaveSettings())
        {
            _settings.KickReasonPresets[index] = original;
        }
        RefreshKickReasonPresetsList(replacement);
        KickReasonPresetInput.Text = "";
    }

    private void KickReasonPresetRemove_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (KickReasonPresetsList.SelectedItem is not string selected)
        {
            return;
        }
        int index = _settings.KickReasonPresets.FindIndex(x => x.Equals(selected, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return;
        }
        _settings.KickReasonPresets.RemoveAt(index);
        if (!SaveSettings())
        {
            // Reinserted at its old position on a failed save. The list is then rebound with no
            // selection, and the input is cleared.
            _settings.KickReasonPresets.Insert(Math.Min(index, _settings.KickReasonPresets.Count), selected);
        }
        RefreshKickReasonPresetsList();
        KickReasonPresetInput.Text = "";
    }

    /// <summary>
    /// Sets the WHOIS visibility flags for the compact layout (full false) or the full layout (full
    /// true). Only account, secure connection, real host IP and modes follow the argument; every
    /// other flag is turned on in both presets. The settings are assigned first, the checkboxes are
    /// then copied from them, and one save follows.
    /// </summary>
    private void ApplyWhoisDisplayPreset(bool full)
    {
        _settings.WhoisShowHostMask = true;
        _settings.WhoisShowRealName = true;
        _settings.WhoisShowServer = true;
        _settings.WhoisShowChannels = true;
        _settings.WhoisShowAccount = full;
        _settings.WhoisShowOperatorStatus = true;
        _settings.WhoisShowAway = true;
        _settings.WhoisShowRestriction = true;
        _settings.WhoisShowConnectedAt = true;
        _settings.WhoisShowIdle = true;
        _settings.WhoisShowSecureConnection = full;
        _settings.WhoisShowRealHostIp = full;
        _settings.WhoisShowModes = full;
        _settings.WhoisShowLocation = true;
        _settings.WhoisShowExtraLines = true;

        WhoisShowHostMaskBox.IsChecked = _settings.WhoisShowHostMask;
        WhoisShowRealNameBox.IsChecked = _settings.WhoisShowRealName;
        WhoisShowServerBox.IsChecked = _settings.WhoisShowServer;
        WhoisShowChannelsBox.IsChecked = _settings.WhoisShowChannels;
        WhoisShowAccountBox.IsChecked = _settings.WhoisShowAccount;
        WhoisShowOperatorStatusBox.IsChecked = _settings.WhoisShowOperatorStatus;
        WhoisShowAwayBox.IsChecked = _settings.WhoisShowAway;
        WhoisShowRestrictionBox.IsChecked = _settings.WhoisShowRestriction;
        WhoisShowConnectedAtBox.IsChecked = _settings.WhoisShowConnectedAt;
        WhoisShowIdleBox.IsChecked = _settings.WhoisShowIdle;
        WhoisShowSecureConnectionBox.IsChecked = _settings.WhoisShowSecureConnection;
        WhoisShowRealHostIpBox.IsChecked = _settings.WhoisShowRealHostIp;
        WhoisShowModesBox.IsChecked = _settings.WhoisShowModes;
        WhoisShowLocationBox.IsChecked = _settings.WhoisShowLocation;
        WhoisShowExtraLinesBox.IsChecked = _settings.WhoisShowExtraLines;
        SaveSettings();
    }

    private void WhoisCompactPreset_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ApplyWhoisDisplayPreset(false);
    }

    private void WhoisFullPreset_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ApplyWhoisDisplayPreset(true);
    }

    // ---- misc ----

    private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

    /// <summary>
    /// Yields the file names of each checked backup group in a fixed order: core, people, saved
    /// items, tools. An unchecked or indeterminate box adds nothing.
    /// </summary>
    private IEnumerable<string> SelectedBackupFiles()
    {
        if (BackupCoreBox.IsChecked == true)
        {
            foreach (string file in BackupCoreFiles)
            {
                yield return file;
            }
        }
        if (BackupPeopleBox.IsChecked == true)
        {
            foreach (string file in BackupPeopleFiles)
            {
                yield return file;
            }
        }
        if (BackupSavedItemsBox.IsChecked == true)
        {
            foreach (string file in BackupSavedItemFiles)
            {
                yield return file;
            }
        }
        if (BackupToolsBox.IsChecked == true)
        {
            foreach (string file in BackupToolFiles)
            {
                yield return file;
            }
        }
    }

    private async void ExportSettings_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The suggested name is "TorreTia-backup-" plus the current local date as eight digits,
        // year first.
        Microsoft.Win32.SaveFileDialog save = new()
        {
            FileName = $"TorreTia-backup-{DateTime.Now:yyyyMMdd}.zip",
            Filter = "TorreTia backup (*.zip)|*.zip"
        };
        if (save.ShowDialog(this) != true)
        {
            return;
        }

        // Names are de-duplicated, ignoring case. An empty selection shows a hint, and no archive
        // is created.
        List<string> selected = SelectedBackupFiles().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (selected.Count == 0)
        {
            WpfMessageBox.Show(this, "Choose at least one backup group first.", "TorreTia", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
            return;
        }

        // Disabling the window blocks a second export or import while this one runs.
        IsEnabled = false;
        // Any earlier operation is cancelled before its source is replaced. The new source is
        // linked to the lifetime source, so closing the window cancels it too.
        _backupOperationCts?.Cancel();
        var operationCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        _backupOperationCts = operationCts;
        try
        {
            // ZIP compression and bounded file reads can take a while. Move
            // them off the UI thread so the dialog can be closed and the app
            // remains responsive; cancellation removes stale temporary ZIPs.
            string appDataDir = AppProfilePaths.RootPath;
            // The dialog values are copied into locals, so the background task works only with
            // plain strings and the selected list.
            string destinationPath = save.FileName;
            // The background task returns the number of files actually written; missing files are
            // skipped inside it.
            int exported = await Task.Run(
                () => CreatePortableBackup(appDataDir, selected, destinationPath, operationCts.Token),
                operationCts.Token);
            // If the window closed, or the operation was cancelled while the task ran, no success
            // message is shown.
            if (_isClosed || operationCts.IsCancellationRequested)
            {
                return;
            }
            WpfMessageBox.Show(this, $"Backup saved with {exported} TorreTia data file(s).", "TorreTia", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
            // TorreTia is closing; no stale UI or dialog should be shown.
        }
        catch (Exception ex)
        {
            // Any other failure, including the size-limit and nothing-to-back-up errors, is
            // logged. Its message is shown while the window is still open.
            ErrorLogService.Write("Backup export", ex);
            if (!_isClosed)
            {
                WpfMessageBox.Show(this, $"Export failed: {ex.Message}", "TorreTia", WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
            }
        }
        finally
        {
            // Clears the shared field only if no newer operation has replaced it, then disposes
            // this operation's source.
            if (ReferenceEquals(_backupOperationCts, operationCts))
            {
                _backupOperationCts = null;
            }
            operationCts.Dispose();
            // Re-enables the window only while it is still open and loaded.
            if (!_isClosed && IsLoaded)
            {
                IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Runs on a background thread and returns the number of data files placed in the archive. All
    /// selected files are written first, then a JSON manifest, and the finished temporary file is
    /// then copied to the destination.
    /// </summary>
    private static int CreatePortableBackup(
        string appDataDir,
        IReadOnlyCollection<string> selected,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        // Write the archive to a unique temporary name, then publish it
        // atomically to the chosen destination.
        string temporaryPath = destinationPath + $".torretia-tmp-{Guid.NewGuid():N}";
        // This list also becomes the manifest's file list, so the manifest names only files
        // actually in the archive. The temporary name is the destination plus ".torretia-tmp-" and
        // 32 hex digits, so two exports to one destination never share a file.
        var entriesWritten = new List<string>();
        // The finally block deletes the temporary archive whether the copy succeeded, failed or
        // was cancelled.
        try
        {
            using (ZipArchive archive = ZipFile.Open(temporaryPath, ZipArchiveMode.Create))
            {
                // Sums the on-disk lengths of the files added so far. Example: three files of 90
                // MB each all pass the 100 MB per-file check, but the third raises the total to
                // 270 MB and aborts the export.
                long totalPayloadBytes = 0;
                foreach (string name in selected)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string source = Path.Combine(appDataDir, name);
                    // A file that does not exist is skipped without comment and is left out of the
                    // manifest.
                    if (!File.Exists(source))
                    {
                        continue;
                    }
                    FileInfo sourceInfo = new(source);
                    // The on-disk length is checked before reading. CopyWithLimit applies the same
                    // limit again to the bytes actually read, so a file that reads longer than
                    // that also throws.
                    if (sourceInfo.Length > MaxBackupEntryBytes)
                    {
                        throw new InvalidDataException($"{name} is larger than 100 MB and was not added to the portable backup.");
                    }
                    totalPayloadBytes += sourceInfo.Length;
                    if (totalPayloadBytes > MaxBackupTotalBytes)
                    {
                        throw new InvalidDataException("The selected portable backup data is larger than 250 MB.");
                    }
                    // The source is opened with ReadWrite and Delete sharing, so reading does not
                    // fail when the file is already open for writing elsewhere.
                    ZipArchiveEntry entry = archive.CreateEntry(name, CompressionLevel.Optimal);
                    using FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using Stream output = entry.Open();
                    CopyWithLimit(input, output, MaxBackupEntryBytes, cancellationToken);
                    // A name is added only after its bytes are copied, so the manifest and the
                    // returned count list only completed entries.
                    entriesWritten.Add(name);
                }
                // When every selected file is missing, the export fails instead of publishing an
                // archive that holds only a manifest.
                if (entriesWritten.Count == 0)
                {
                    throw new InvalidDataException("None of the selected TorreTia data files currently exist, so no backup was created.");
                }
                ZipArchiveEntry manifest = archive.CreateEntry("torretia-backup-manifest.json");
                using Stream manifestStream = manifest.Open();
                using StreamWriter writer = new(manifestStream);
                // The manifest records format number 1, the UTC creation time, the assembly
                // version (or "unknown" when none is set) and the list of files written.
                writer.Write(JsonSerializer.Serialize(new
                {
                    format = 1,
                    created_utc = DateTime.UtcNow,
                    torretia_version = typeof(OptionsWindow).Assembly.GetName().Version?.ToString() ?? "unknown",
                    files = entriesWritten,
                }, new JsonSerializerOptions { WriteIndented = true }));
            }
            // Cancellation is checked before and after publishing. A cancellation seen after the
            // copy still throws, even though the destination already holds the archive.
            cancellationToken.ThrowIfCancellationRequested();
            JsonFileSafety.CopyFileAtomic(temporaryPath, destinationPath);
            cancellationToken.ThrowIfCancellationRequested();
            return entriesWritten.Count;
        }
        finally
        {
            // Deletion failures are swallowed, so they cannot replace the export's own result or
            // exception.
            try { JsonFileSafety.DeleteWithRetry(temporaryPath); }
            catch { /* Best-effort removal of the temporary archive. */ }
        }
    }

    /// <summary>
    /// Restores data files from a chosen ZIP after confirmation, then shuts the application down.
    /// Its cancellation and error handling follow the same pattern as ExportSettings_Click.
    /// </summary>
    private async void ImportSettings_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Microsoft.Win32.OpenFileDialog open = new()
        {
            Filter = "TorreTia backup (*.zip)|*.zip"
        };
        if (open.ShowDialog(this) != true)
        {
            return;
        }

        WpfMessageBoxResult result = WpfMessageBox.Show(this,
            "This restores the TorreTia data files contained in this backup. A selective backup only replaces the groups that were actually included; other local TorreTia data is left alone. TorreTia will then close. Continue?",
            "TorreTia", WpfMessageBoxButton.YesNo, WpfMessageBoxImage.Warning);
        // Any answer other than Yes leaves the data untouched.
        if (result != WpfMessageBoxResult.Yes)
        {
            return;
        }

        // Blocks other Options actions while the restore runs; a newer backup operation cancels
        // any earlier one through the shared field.
        IsEnabled = false;
        _backupOperationCts?.Cancel();
        var operationCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        _backupOperationCts = operationCts;
        try
        {
            // The path is read on the UI thread before the work moves to the background.
            string backupPath = open.FileName;
            // Validate and stage the replacement data off the UI thread. The
            // live files are replaced only after every selected entry extracts
            // and parses successfully.
            await Task.Run(() => RestoreBackupTransactionally(backupPath, operationCts.Token), operationCts.Token);
            // Shows nothing, and does not shut down, if the window closed or the operation was
            // cancelled during the restore.
            if (_isClosed || operationCts.IsCancellationRequested)
            {
                return;
            }
            WpfMessageBox.Show(this,
                "Backup restored and verified. TorreTia will now close - reopen it to see the changes.",
                "TorreTia", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
            // Normal Options close commits the current in-window values. After
            // a backup restore they are no longer current, so preserve the
            // restored files while preparing the intentional shutdown.
            _suppressCloseCommit = true;
            // When the application's main window is a MainWindow, it is told a restore-driven
            // shutdown is coming. Shutdown then closes this window, and its Closing handler sees
            // _suppressCloseCommit already set.
            if (WpfApplication.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.PrepareForRestoredBackupShutdown();
            }
            WpfApplication.Current.Shutdown();
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
            // TorreTia is closing; no stale UI or dialog should be shown.
        }
        catch (Exception ex)
        {
            // Failures are logged. By this point the restore method has already put back any files
            // it replaced, as far as its rollback could.
            ErrorLogService.Write("Backup restore", ex);
            if (!_isClosed)
            {
                WpfMessageBox.Show(
                    this,
                    $"Import failed: {ex.Message}\n\nTorreTia kept the previous local data where possible.",
                    "TorreTia",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Error);
            }
        }
        finally
        {
            // Same guarded clean-up as the export: clear only this operation's source, dispose it,
            // and re-enable a window that is still open.
            if (ReferenceEquals(_backupOperationCts, operationCts))
            {
                _backupOperationCts = null;
            }
            operationCts.Dispose();
            if (!_isClosed && IsLoaded)
            {
                IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Copies in 81920-byte chunks and returns the byte count. The running total is checked before
    /// each chunk is written, so the output never exceeds maxBytes; the chunk that would cross the
    /// limit throws without being written. Cancellation is checked before each read.
    /// </summary>
    private static long CopyWithLimit(
        Stream input,
        Stream output,
        long maxBytes,
        CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[81920];
        long total = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int read = input.Read(buffer, 0, buffer.Length);
            if (read == 0)
            {
                return total;
            }
            total += read;
            if (total > maxBytes)
            {
                throw new InvalidDataException("A backup entry expanded beyond the permitted size.");
            }
            output.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Restores a backup in three phases. First, each supported entry is extracted to a staging
    /// folder and parsed as JSON. Next, each staged file replaces its live file after the live one
    /// is copied to a rollback folder. Last, the .lastgood copies are refreshed. Any exception in
    /// these phases puts back the replaced files and rethrows.
    /// </summary>
    private static void RestoreBackupTransactionally(string zipPath, CancellationToken cancellationToken)
    {
        // The compressed file is checked before opening it: a missing file, an empty file or one
        // over the total limit fails at once.
        FileInfo zipInfo = new(zipPath);
        if (!zipInfo.Exists)
        {
            throw new FileNotFoundException("The selected backup no longer exists.", zipPath);
        }
        if (zipInfo.Length <= 0)
        {
            throw new InvalidDataException("The selected backup is empty.");
        }
        if (zipInfo.Length > MaxBackupTotalBytes)
        {
            throw new InvalidDataException("This backup ZIP is unexpectedly large and was not restored.");
        }

        string appData = AppProfilePaths.RootPath;
        // Makes sure the data folder exists before the staging and rollback folders are created
        // inside it.
        Directory.CreateDirectory(appData);
        // A fresh id per attempt keeps the staging and rollback folders of different attempts
        // apart, so FileMode.CreateNew below finds no leftover files.
        string attemptId = Guid.NewGuid().ToString("N");
        string stagingDir = Path.Combine(appData, ".restore-stage-" + attemptId);
        string rollbackDir = Path.Combine(appData, ".restore-rollback-" + attemptId);
        Directory.CreateDirectory(stagingDir);
        Directory.CreateDirectory(rollbackDir);

        var stagedNames = new List<string>();
        // Records each live file replaced so far, in replacement order, and whether it existed
        // before; the catch block rolls back from this list.
        var rollback = new List<(string Name, bool OriginalExisted)>();
        try
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                long totalUncompressed = 0;
                // Only the known backup names are looked up, so any other entries in the archive
                // are ignored, and every staged and live path is built from these fixed names.
                // Entries missing from a selective backup are skipped, leaving their live files
                // alone.
                foreach (string name in BackupFileNames)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ZipArchiveEntry? entry = archive.GetEntry(name);
                    if (entry is null)
                    {
                        continue;
                    }
                    // The declared uncompressed length is checked first. CopyWithLimit then
                    // enforces the same limit on the bytes that decompression actually produces.
                    if (entry.Length < 0 || entry.Length > MaxBackupEntryBytes)
                    {
                        throw new InvalidDataException($"Backup entry {name} is unexpectedly large.");
                    }

                    string staged = Path.Combine(stagingDir, name);
                    long copied;
                    using (Stream input = entry.Open())
                    using (FileStream output = new(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        copied = CopyWithLimit(input, output, MaxBackupEntryBytes, cancellationToken);
                    }
                    // The total comes from the bytes actually copied. Passing 250 MB aborts before
                    // any live file is touched.
                    totalUncompressed += copied;
                    if (totalUncompressed > MaxBackupTotalBytes)
                    {
                        throw new InvalidDataException("The uncompressed backup contents are unexpectedly large.");
                    }

                    // All restored files are JSON. Parse them before touching
                    // the user's real settings/data.
                    using (FileStream stagedStream = File.OpenRead(staged))
                    {
                        using JsonDocument _ = JsonDocument.Parse(stagedStream);
                    }
                    // Only entries that extracted and parsed are listed. A parse failure throws
                    // into the catch block while the rollback list is still empty.
                    stagedNames.Add(name);
                }
            }
            // An archive that holds none of the known names is rejected before any live file
            // changes.
            if (stagedNames.Count == 0)
            {
                throw new InvalidDataException("This ZIP does not contain any supported TorreTia backup files.");
            }

            // Replace the real set only after the whole archive staged and
            // parsed. Overly large entries were rejected above.
            foreach (string name in stagedNames)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string destination = Path.Combine(appData, name);
                string backup = Path.Combine(rollbackDir, name);
                // A live file that existed is copied to the rollback folder first. One that did
                // not exist is recorded so the rollback can delete the restored copy.
                bool originalExisted = File.Exists(destination);
                if (originalExisted)
                {
                    JsonFileSafety.CopyFileAtomic(destination, backup);
                }
                JsonFileSafety.CopyFileAtomic(Path.Combine(stagingDir, name), destination);
                // Recorded only after the destination copy succeeded.
                rollback.Add((name, originalExisted));
            }

            // A restored file is the user's latest deliberate state. Refresh
            // any older backup generation so a later recovery cannot resurrect
            // the replaced profile. If this housekeeping copy fails, remove the
            // potentially older/stale sidecar and keep the active JSON.
            foreach (string name in stagedNames)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string destination = Path.Combine(appData, name);
                try
                {
                    // A failure here does not abort the restore. It is logged and the sidecar is
                    // deleted, so only the freshly restored file remains.
                    JsonFileSafety.CopyFileAtomic(destination, destination + ".lastgood");
                }
                catch (Exception ex)
                {
                    ErrorLogService.Write($"Backup restore last-good refresh: {name}", ex);
                    try { JsonFileSafety.DeleteWithRetry(destination + ".lastgood"); } catch { }
                }
            }
        }
        catch
        {
            // Rollback walks the replaced files in reverse order. Example: if two files were
            // replaced and the third failed, the second and then the first are restored. An
            // original is copied back from the rollback folder, and a file that did not exist
            // before is deleted. Each failure is logged and the loop continues; then the original
            // exception is rethrown.
            foreach (var restored in Enumerable.Reverse(rollback))
            {
                string destination = Path.Combine(appData, restored.Name);
                try
                {
                    if (restored.OriginalExisted)
                    {
                        JsonFileSafety.CopyFileAtomic(Path.Combine(rollbackDir, restored.Name), destination);
                    }
                    else
                    {
                        JsonFileSafety.DeleteWithRetry(destination);
                    }
                }
                catch (Exception rollbackEx)
                {
                    ErrorLogService.Write($"Backup restore rollback: {restored.Name}", rollbackEx);
                }
            }
            throw;
        }
        finally
        {
            // Both temporary folders are removed whether the restore succeeded or failed, and
            // cleanup errors are swallowed.
            try { JsonFileSafety.DeleteDirectoryWithRetry(stagingDir, recursive: true); }
            catch { /* Best-effort cleanup only; never delete the user's data. */ }
            try { JsonFileSafety.DeleteDirectoryWithRetry(rollbackDir, recursive: true); }
            catch { /* Best-effort cleanup only; never delete the user's data. */ }
        }
    }

    // ---- backup file groups / nickname colours ----

    private const long MaxBackupEntryBytes = 100L * 1024 * 1024;
    /// <summary>
    /// Limits in bytes (1024-based): 100 per entry and 250 in total, in megabytes. Export and
    /// import both use them, and the total also caps the size of a ZIP chosen for import.
    /// </summary>
    private const long MaxBackupTotalBytes = 250L * 1024 * 1024;

    /// <summary>
    /// Groups behind the backup checkboxes; SelectedBackupFiles maps each checked box to its array.
    /// </summary>
    private static readonly string[] BackupCoreFiles = ["settings.json", "servers.json"];
    private static readonly string[] BackupPeopleFiles = ["usernotes.json", "workspaces.json"];
    private static readonly string[] BackupSavedItemFiles =
        ["conversation-bookmarks.json", "link-library.json", "link-library-ignores.json"];
    private static readonly string[] BackupToolFiles =
        ["smart-highlights.json", "quick-snippets.json", "scheduled-commands.json", "message-search-presets.json"];
    /// <summary>
    /// All groups combined, in group order. Restore looks up exactly these names, so a file that
    /// belongs to no group is never restored.
    /// </summary>
    private static readonly string[] BackupFileNames =
        [.. BackupCoreFiles, .. BackupPeopleFiles, .. BackupSavedItemFiles, .. BackupToolFiles];

    /// <summary>
    /// One entry per nickname colour row, ten in all. Each holds the label shown, the AppSettings
    /// property name read and written through reflection, and the hex value the defaults button
    /// restores.
    /// </summary>
    private static readonly (string Label, string PropertyName, string Default)[] NickColourOptions =
    {
        ("IRC operators", nameof(AppSettings.NickColourIrcOper), "#FF7070"),
        ("Channel owners/admins", nameof(AppSettings.NickColourOwner), "#C99BFF"),
        ("Channel operators", nameof(AppSettings.NickColourChannelOper), "#76DB95"),
        ("Half operators", nameof(AppSettings.NickColourHalfOp), "#FFBC75"),
        ("Voiced users", nameof(AppSettings.NickColourVoice), "#7CBFFF"),
        ("Regular users", nameof(AppSettings.NickColourRegular), "#F5CD73"),
        ("Away users", nameof(AppSettings.NickColourAway), "#9DA4AD"),
        ("Other users", nameof(AppSettings.NickColourNormal), "#D7E4D5"),
        ("Private messages – you", nameof(AppSettings.NickColourPmSelf), "#7CBFFF"),
        ("Private messages – other person", nameof(AppSettings.NickColourPmOther), "#C99BFF"),
    };

    private void NickColourMode_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The index is cast to the colour scheme enum; -1 (no selection) is ignored.
        if (_loading || NickColourModeBox.SelectedIndex < 0) return;
        _settings.NickColourMode = (NicknameColourScheme)NickColourModeBox.SelectedIndex;
        SaveSettings();
    }

    private void NickAwayOverride_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_loading) return;
        // Stores the checkbox state, with an indeterminate state saved as false.
        _settings.NickAwayOverridesRole = NickAwayOverridesBox.IsChecked == true;
        SaveSettings();
    }

    /// <summary>
    /// Clears the panel and recreates one row per NickColourOptions entry. It runs again after each
    /// change, so the button captions and colours match the stored values.
    /// </summary>
    private void BuildNickColourButtons()
    {
        if (NickColourButtonsPanel is null) return;
        NickColourButtonsPanel.Children.Clear();
        foreach (var option in NickColourOptions)
        {
            // Property names come from nameof, so the lookups match AppSettings members; each
            // value is read as a string.
            PropertyInfo property = typeof(AppSettings).GetProperty(option.PropertyName)!;
            string current = (string)property.GetValue(_settings)!;

            Grid row = new() { Margin = new Thickness(0, 3, 0, 3), MaxWidth = 370, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var label = new TextBlock
            {
                Text = option.Label,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = option.Label,
            };
            Grid.SetColumn(label, 0);
            row.Children.Add(label);

            var button = new WpfButton
            {
                Content = $"{current}  •  Change",
                Width = 155,
                Padding = new Thickness(5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                ToolTip = $"Choose the nickname colour for {option.Label}",
            };
            Grid.SetColumn(button, 1);
            // The caption already shows the stored text. If that text does not parse as a colour,
            // the button keeps its default foreground.
            try { button.Foreground = (System.Windows.Media.Brush?)new System.Windows.Media.BrushConverter().ConvertFromString(current); }
            catch { /* keep the row usable with an invalid saved colour */ }
            // The handler captures this row's property and current value. After saving, the whole
            // panel is rebuilt, so later clicks capture the new value.
            button.Click += (_, _) =>
            {
                string? chosen = PickNicknameColour(option.Label, current);
                if (chosen is null) return;
                property.SetValue(_settings, chosen);
                SaveSettings();
                BuildNickColourButtons();
            };
            row.Children.Add(button);
            NickColourButtonsPanel.Children.Add(row);
        }
    }

    /// <summary>
    /// Shows a modal picker. It returns the chosen colour in upper case, or null when the dialog
    /// closes without Apply.
    /// </summary>
    private string? PickNicknameColour(string label, string current)
    {
        var dialog = new Window
        {
            Title = "Nickname colour – " + label,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = 390,
            Height = 320,
            ResizeMode = ResizeMode.NoResize,
            Background = System.Windows.Media.Brushes.White,
            Foreground = System.Windows.Media.Brushes.Black,
        };
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = "Choose a colour or enter a #RRGGBB value:", Margin = new Thickness(0, 0, 0, 8) });
        var input = new System.Windows.Controls.TextBox { Text = current, Width = 145, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 9) };
        panel.Children.Add(input);
        var swatches = new WrapPanel();
        string[] palette = ["#FF7070", "#E06C75", "#C99BFF", "#C678DD", "#76DB95", "#98C379", "#FFBC75", "#E5C07B", "#7CBFFF", "#61AFEF", "#F5CD73", "#D7E4D5", "#9DA4AD", "#FFFFFF", "#222222", "#56B6C2", "#E06C9F", "#F0A868"];
        foreach (string hex in palette)
        {
            var swatch = new WpfButton
            {
                Width = 34,
                Height = 34,
                Margin = new Thickness(2),
                ToolTip = hex,
                Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!
            };
            // A swatch only fills the text box; nothing is chosen until Apply checks it.
            swatch.Click += (_, _) => input.Text = hex;
            swatches.Children.Add(swatch);
        }
        panel.Children.Add(swatches);
        var apply = new WpfButton { Content = "Apply colour", Width = 130, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        string? selected = null;
        apply.Click += (_, _) =>
        {
            string chosen = input.Text.Trim();
            // Accepts only # followed by exactly six hex digits. Short forms such as #FFF, or
            // colour names, are refused with a warning, and the dialog stays open.
            if (!Regex.IsMatch(chosen, "^#[0-9a-fA-F]{6}$"))
            {
                WpfMessageBox.Show(dialog, "Enter a colour such as #76DB95.", "Invalid colour", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                return;
            }
            // Upper-casing gives one stored form, so "#76db95" is saved as "#76DB95".
            selected = chosen.ToUpperInvariant();
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            dialog.DialogResult = true;
        };
        panel.Children.Add(apply);
        dialog.Content = panel;
        return dialog.ShowDialog() == true ? selected : null;
    }

    /// <summary>
    /// Writes every default from NickColourOptions through reflection and turns the away override
    /// back on. It then rebuilds the rows and saves.
    /// </summary>
    private void NickColourDefaults_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        foreach (var (_, propertyName, defaultValue) in NickColourOptions)
        {
            typeof(AppSettings).GetProperty(propertyName)!.SetValue(_settings, defaultValue);
        }
        _settings.NickAwayOverridesRole = true;
        NickAwayOverridesBox.IsChecked = true;
        BuildNickColourButtons();
        SaveSettings();
    }
}
