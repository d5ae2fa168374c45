/*
 * Edits the shared AppSettings instance from one window of check boxes, text boxes and combos. The
 * constructor copies stored settings into their controls while _loading is true. Afterwards,
 * change, click and lost-focus handlers write control values back and call SaveSettings, which
 * reports disk failures in SaveStatusText. A sidebar ModuleList and a gallery of AddonInfo rows
 * both navigate through ShowPanelByIndex, which shows one StackPanel from _panels. Async work
 * takes a linked token from BeginLifetimeOperation and hands it back through EndLifetimeOperation,
 * so closing cancels it and the lifetime source is disposed after the last operation ends.
 */
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;

namespace TorreTia.App.Views;

public partial class ProtectionsWindow : Window
{
    /// <summary>
    /// Set by the first Closed handler. Async continuations, dispatcher callbacks and network
    /// events check it before touching controls, because the window may close while they are
    /// pending.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Number of async operations currently holding a token source from BeginLifetimeOperation. It
    /// is changed with Interlocked and read with Volatile.Read, so an operation ending off the UI
    /// thread is counted correctly.
    /// </summary>
    private int _activeLifetimeOperations;
    /// <summary>
    /// Set once _lifetimeCts has been disposed, so TryDisposeLifetime does nothing on later calls.
    /// </summary>
    private bool _lifetimeDisposed;
    /// <summary>
    /// Cancelled by the Closed handler. Each async operation links its own source to this token, so
    /// closing the window cancels every pending check, download and Tor request.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    private readonly AppSettings _settings = AppSettings.Instance;
    private readonly MainViewModel _mainViewModel;
    /// <summary>
    /// Flat copy of the networks from every group. Item i of ServicesNetworkCombo is the label of
    /// _networks[i], because the combo's source is rebuilt from this list whenever the list
    /// changes; the services handlers index into it by SelectedIndex.
    /// </summary>
    private readonly List<NetworkViewModel> _networks;
    /// <summary>
    /// True for the whole constructor. Populating controls raises their change events, and the
    /// handlers return early while this is set, so stored values are not rewritten or saved during
    /// load.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Position in this array is the panel index used by AddonInfo.PanelIndex, ModuleList item tags
    /// and ShowScreenshotUploadSettings.
    /// </summary>
    private StackPanel[] _panels = Array.Empty<StackPanel>();

    /// <summary>
    /// Order matters in this constructor. Controls are filled before _loading is cleared, _panels
    /// is built before _addons refers to its indices, and the gallery and sidebar are built from
    /// _addons last.
    /// </summary>
    public ProtectionsWindow(MainViewModel mainViewModel)
    {
        // Named controls only exist after InitializeComponent, and every following line uses them.
        InitializeComponent();
        _mainViewModel = mainViewModel;
        // These subscriptions are paired with the unsubscribes in the Closed handler, so the
        // window stops receiving network events once it closes.
        _mainViewModel.NetworkAdded += MainViewModel_NetworkAdded;
        _mainViewModel.NetworkRemoving += MainViewModel_NetworkRemoving;
        // First Closed handler. It sets _closed before anything else so pending callbacks stop
        // updating controls. The spell-check text boxes normally save on LostFocus, so their
        // current text is copied here in case the window closes while one still has focus. Nothing
        // is written if the window closes during load.
        Closed += (_, _) =>
        {
            _closed = true;
            if (!_loading)
            {
                _settings.SpellCheckAutoCorrectIgnoredLinePrefixes = SpellCheckIgnoredPrefixesBox.Text;
                _settings.SpellCheckAutoCorrectExceptions = SpellCheckExceptionsBox.Text;
                SaveSettings();
            }
            _mainViewModel.NetworkAdded -= MainViewModel_NetworkAdded;
            _mainViewModel.NetworkRemoving -= MainViewModel_NetworkRemoving;
            // Cancelling stops every linked operation. The catch covers a source that has already
            // been disposed.
            try { _lifetimeCts.Cancel(); } catch (ObjectDisposedException) { }
            // Disposes _lifetimeCts now only if no operation is running; otherwise the last
            // EndLifetimeOperation does it.
            TryDisposeLifetime();
        };

        // Window position handling is delegated to WindowPlacementService under the key
        // "Protections".
        WindowPlacementService.Attach(this, "Protections");

        // Populate controls from current settings.
        ServicesBox.IsChecked = _settings.ServicesCommandsEnabled;
        SpellCheckBox.IsChecked = _settings.SpellCheckEnabled;
        SpellCheckAutoCorrectBox.IsChecked = _settings.SpellCheckAutoCorrect;
        SpellCheckIgnoredPrefixesBox.Text = _settings.SpellCheckAutoCorrectIgnoredLinePrefixes;
        SpellCheckExceptionsBox.Text = _settings.SpellCheckAutoCorrectExceptions;
        IrcOpCommandsBox.IsChecked = _settings.IrcOpCommandsEnabled;
        SelfProtectionBox.IsChecked = _settings.SelfProtectionEnabled;
        AutoReplyToCtcpBox.IsChecked = _settings.AutoReplyToCtcp;
        CtcpFloodProtectionBox.IsChecked = _settings.CtcpFloodProtectionEnabled;
        DccFloodProtectionBox.IsChecked = _settings.DccFloodProtectionEnabled;
        // Maps the stored policy string to a combo index. "Reject" gives 1, "AllowList" gives 2,
        // and anything else gives 0, including "Ask" and unknown strings. Setting_Changed uses the
        // inverse table.
        DccSendPolicyCombo.SelectedIndex = _settings.DccSendPolicy switch { "Reject" => 1, "AllowList" => 2, _ => 0 };
        DccChatPolicyCombo.SelectedIndex = _settings.DccChatPolicy switch { "Reject" => 1, "AllowList" => 2, _ => 0 };
        DccAllowedSendersBox.Text = _settings.DccAllowedSenders;
        NoticeFloodProtectionBox.IsChecked = _settings.NoticeFloodProtectionEnabled;
        ChangeNickRandomlyBox.IsChecked = _settings.ChangeNickRandomlyOnProtectionTrigger;
        VerifyInvitedChannelsBox.IsChecked = _settings.VerifyInvitedChannels;
        // The nick list is shown one per line; IgnoredInviteNicksBox_LostFocus splits the text
        // back into a list.
        IgnoredInviteNicksBox.Text = string.Join(Environment.NewLine, _settings.GlobalIgnoredInviteNicks);
        SelfLagCheckBox.IsChecked = _settings.SelfLagCheckEnabled;
        ChannelProtectionBox.IsChecked = _settings.ChannelProtectionEnabled;
        AutoRejoinBox.IsChecked = _settings.AutoRejoinOnKick;
        AutoRejoinDelayBox.Text = _settings.AutoRejoinOnKickDelaySeconds.ToString();
        AliasTrackerBox.IsChecked = _settings.AliasTrackerEnabled;
        RefreshAliasIgnoredHostsList();
        // An enabled upload flag without an accepted agreement is cleared before the upload box is
        // filled, so the box opens unticked in that case.
        if (!_settings.HasAcceptedCurrentMossUploadsSafetyAgreement)
        {
            _settings.ScreenshotUploadEnabled = false;
        }
        UploadSafetyAgreementBox.IsChecked = _settings.HasAcceptedCurrentMossUploadsSafetyAgreement;
        UpdateUploadSafetyAgreementStatus();
        ScreenshotUploadBox.IsChecked = _settings.ScreenshotUploadEnabled;
        // "0x0" gives index 1 and "torretia" gives index 2. Any other stored value gives 0, which
        // UploadServiceCombo_SelectionChanged saves back as "catbox".
        UploadServiceCombo.SelectedIndex = _settings.ImageUploadService switch
        {
            "0x0" => 1,
            "torretia" => 2,
            _ => 0,
        };
        // Called explicitly because no SelectionChanged event is raised when the index stays at
        // its initial value.
        UpdateTorreTiaHostedNoteVisibility();
        ConfirmUploadBox.IsChecked = _settings.ConfirmBeforeImageUpload;
        SmartInlinePreviewsBox.IsChecked = _settings.SmartInlinePreviewsEnabled;
        MediaPreviewsBox.IsChecked = _settings.MediaPreviewsEnabled;
        VideoPreviewsBox.IsChecked = _settings.VideoPreviewsEnabled;
        OpenMediaInAppBox.IsChecked = _settings.OpenMediaInApp;
        // "BuiltInTor" gives 1 and "Custom" gives 2. Anything else gives 0, which
        // ProxyModeCombo_SelectionChanged stores as "None".
        ProxyModeCombo.SelectedIndex = _settings.MediaPreviewProxyMode switch
        {
            "BuiltInTor" => 1,
            "Custom" => 2,
            _ => 0,
        };
        OpenLinksViaTorBrowserBox.IsChecked = _settings.OpenLinksViaTorBrowser;
        TorBrowserPathBox.Text = _settings.TorBrowserPathOverride;
        // Same reason as above: if the proxy combo stays at index 0, no event updates the proxy
        // panels.
        UpdateProxyModePanels();
        ProxyAddressBox.Text = _settings.MediaPreviewProxyAddress;
        // Languages are shown by Name and selected by Code. If the stored code is not among the
        // supported languages, no item is selected.
        TranslationLanguageCombo.ItemsSource = TranslationService.SupportedLanguages;
        TranslationLanguageCombo.DisplayMemberPath = "Name";
        TranslationLanguageCombo.SelectedValuePath = "Code";
        TranslationLanguageCombo.SelectedValue = _settings.TranslationTargetLanguage;
        TranslationBox.IsChecked = _settings.TranslationEnabled;
        TranslationHoverPreviewBox.IsChecked = _settings.TranslationHoverPreview;
        TranslationReplyBadgeBox.IsChecked = _settings.TranslationReplyFromBadge;
        TranslationSingleWordBox.IsChecked = _settings.TranslationTranslateSingleWords;
        TranslationLocalAiBox.IsChecked = _settings.TranslationUseLocalAiWhenAvailable;
        TranslationOnlineFallbackBox.IsChecked = _settings.TranslationAllowOnlineFallback;
        // The online fallback option only applies when the local AI option is on, so its box is
        // enabled to match. Setting_Changed keeps this in step afterwards.
        TranslationOnlineFallbackBox.IsEnabled = _settings.TranslationUseLocalAiWhenAvailable;
        AutoWhoisOnJoinBox.IsChecked = _settings.AutoWhoisOnJoinEnabled;
        if (_settings.AutoWhoisOnJoinAllChannels)
            AutoWhoisAllChannelsRadio.IsChecked = true;
        else
            AutoWhoisSelectedChannelsRadio.IsChecked = true;
        VoiceInputBox.IsChecked = _settings.VoiceInputEnabled;
        IrcOpAlertsBox.IsChecked = _settings.IrcOpAlertsEnabled;
        ChannelRegularsAddonBox.IsChecked = _settings.ChannelRegularsAddonEnabled;
        ChannelRegularsAutoLearnBox.IsChecked = _settings.ChannelRegularsAutoLearnEnabled;
        ChannelRegularsLookbackBox.Text = _settings.ChannelRegularsLookbackDays.ToString();
        ChannelRegularsMinimumDaysBox.Text = _settings.ChannelRegularsMinimumDays.ToString();
        ChannelRegularsMinimumJoinsBox.Text = _settings.ChannelRegularsMinimumJoins.ToString();
        ChannelRegularsMinimumMessagesBox.Text = _settings.ChannelRegularsMinimumMessages.ToString();
        SlapAddonBox.IsChecked = _settings.SlapAddonEnabled;
        NowPlayingAddonBox.IsChecked = _settings.NowPlayingAddonEnabled;
        NowPlayingAlbumBox.IsChecked = _settings.NowPlayingIncludeAlbum;
        NowPlayingProgressBox.IsChecked = _settings.NowPlayingIncludeProgress;
        NowPlayingPlayerBox.IsChecked = _settings.NowPlayingIncludePlayer;
        NowPlayingLinkBox.IsChecked = _settings.NowPlayingIncludeLink;
        NowPlayingPreferredPlayerBox.Text = _settings.NowPlayingPreferredPlayer;
        // The displayed gap is clamped to the same 5 to 600 second range used when it is saved.
        // For example, a stored 2 shows as 5.
        NowPlayingAutoGapBox.Text = Math.Clamp(_settings.NowPlayingAutoMinimumSeconds, 5, 600).ToString();
        RefreshBrowserCompanionStatus();
        FunAddonsBox.IsChecked = _settings.FunAddonsEnabled;
        FunDiceBox.IsChecked = _settings.FunDiceEnabled;
        FunCoinBox.IsChecked = _settings.FunCoinEnabled;
        FunEightBallBox.IsChecked = _settings.FunEightBallEnabled;
        FunFortuneBox.IsChecked = _settings.FunFortuneEnabled;
        FunExcuseBox.IsChecked = _settings.FunExcuseEnabled;
        FunDadJokeBox.IsChecked = _settings.FunDadJokeEnabled;
        FunReactionsBox.IsChecked = _settings.FunReactionsEnabled;
        FunBirthdaysBox.IsChecked = _settings.FunBirthdaysEnabled;
        FunCountdownBox.IsChecked = _settings.FunCountdownEnabled;
        FunMePacksBox.IsChecked = _settings.FunMePacksEnabled;
        FunTextEffectsBox.IsChecked = _settings.FunTextEffectsEnabled;
        ScriptingBox.IsChecked = _settings.ScriptingEnabled;
        LoadNumericFields();

        // Copies every network from all groups into a new list that this window then maintains
        // through the add and remove events.
        _networks = [.. mainViewModel.NetworkGroups.SelectMany(g => g.Networks)];
        ServicesNetworkCombo.ItemsSource = _networks.Select(n => n.DisplayLabel).ToList();
        // The first network is preselected so the services section has a network to show and edit.
        if (_networks.Count > 0)
            ServicesNetworkCombo.SelectedIndex = 0;

        BuildAutoWhoisChannelList();

        // Entries are addressed by position. ScreenshotUploadPanel at index 6 is the panel
        // ShowScreenshotUploadSettings opens, and AddonInfo entries 1 to 16 point at the panels
        // after OverviewPanel. Reordering this array breaks navigation.
        _panels = new[]
        {
            OverviewPanel,
            ServicesPanel,
            SpellCheckPanel,
            IrcOpCommandsPanel,
            AliasTrackerPanel,
            MediaPreviewsPanel,
            ScreenshotUploadPanel,
            TranslationPanel,
            AutoWhoisOnJoinPanel,
            VoiceToTextPanel,
            IrcOpAlertsPanel,
            ChannelRegularsPanel,
            ChannelProtectionSystemPanel,
            SlapSystemPanel,
            NowPlayingPanel,
            FunAddonsPanel,
            ScriptingPanel,
        };

        // Each entry pairs a getter and a setter for one add-on's master switch. Most setters also
        // tick the panel's own box so both views agree. Screenshot Upload goes through
        // TrySetScreenshotUploadEnabled so the safety agreement is enforced. The Protections entry
        // has no panel box to update.
        _addons = new[]
        {
            new AddonInfo("Services", "Detects the network's services convention (NickServ, X, Q) and adds ChanServ/services commands to right-click menus - and on Atheme networks, uses Atheme's actual command syntax rather than one generic guess for everyone.", () => _settings.ServicesCommandsEnabled, v => { _settings.ServicesCommandsEnabled = v; ServicesBox.IsChecked = v; }, 1),
            new AddonInfo("Spellchecker", "Underlines misspelled words as you type, with an optional auto-correct.", () => _settings.SpellCheckEnabled, v => { _settings.SpellCheckEnabled = v; SpellCheckBox.IsChecked = v; }, 2),
            new AddonInfo("IRC Operator Commands", "Shows TorreTia's operator-only user actions and IRC Operator Tools when you are confirmed +o on that network. Available commands still depend on the IRC server and your oper permissions.", () => _settings.IrcOpCommandsEnabled, v => { _settings.IrcOpCommandsEnabled = v; IrcOpCommandsBox.IsChecked = v; }, 3),
            new AddonInfo("Alias Tracker", "Remembers which nicks an IRC identity has used. Temporary Guest* nicks are ignored. Normal hosts use host correlation; shared/generic hosts can use ident@host so unrelated staff/BNC users are not merged.", () => _settings.AliasTrackerEnabled, v => { _settings.AliasTrackerEnabled = v; AliasTrackerBox.IsChecked = v; }, 4),
            new AddonInfo("Media Previews", "Hover an image link to see a preview thumbnail, or hover a video link for a play hint. Off by default - loading remote media can reveal your IP unless you use the preview proxy/Tor option.", () => _settings.MediaPreviewsEnabled, v => { _settings.MediaPreviewsEnabled = v; MediaPreviewsBox.IsChecked = v; }, 5),
            new AddonInfo("Screenshot Upload", "Take a screenshot, paste a copied image, or pick a file from your computer to upload it and get a shareable link, right from the input box. Disabled by default and requires acceptance of the Moss Uploads safety rules before first use.", () => _settings.ScreenshotUploadEnabled, v => TrySetScreenshotUploadEnabled(v), 6),
            new AddonInfo("Translation", "Shows a translated line under messages auto-detected as being in a different language than yours. Off by default - it sends message text to a third-party translation service over the network.", () => _settings.TranslationEnabled, v => { _settings.TranslationEnabled = v; TranslationBox.IsChecked = v; }, 7),
            new AddonInfo("Auto-WHOIS on Join", "Shows each JOIN immediately, then quietly WHOISes the person in the background and adds an indented “Also in” context line if other channels are reported. This keeps live channel chronology in order while still providing useful cross-channel context.", () => _settings.AutoWhoisOnJoinEnabled, v => { _settings.AutoWhoisOnJoinEnabled = v; AutoWhoisOnJoinBox.IsChecked = v; }, 8),
            new AddonInfo("Voice-to-Text", "Dictate into the message box with a microphone button next to the input area. Uses whichever speech engine is currently available on this install - see this addon's own panel for details on the better, optional engine.", () => _settings.VoiceInputEnabled, v => { _settings.VoiceInputEnabled = v; VoiceInputBox.IsChecked = v; }, 9),
            new AddonInfo("IRCop Alerts", "Announces an IRC operator's specific title when they join a channel you're in - Network Administrator, SRA, whatever wording the network uses. Silent for everyone else.", () => _settings.IrcOpAlertsEnabled, v => { _settings.IrcOpAlertsEnabled = v; IrcOpAlertsBox.IsChecked = v; }, 10),
            new AddonInfo("Channel Regulars", "Opt-in local channel familiarity tracking. Mark regulars manually or let TorreTia learn them from repeated live presence/activity. Regulars are never treated as trusted and no IRC privileges are granted.", () => _settings.ChannelRegularsAddonEnabled, v => { _settings.ChannelRegularsAddonEnabled = v; ChannelRegularsAddonBox.IsChecked = v; }, 11),
            new AddonInfo("Protections", "Channel Protection for rooms you moderate, plus Self Protection for private-message, CTCP, DCC and NOTICE flood handling. The two protection areas have separate settings but are grouped here for convenience.", () => _settings.ChannelProtectionSystemEnabled, v => _settings.ChannelProtectionSystemEnabled = v, 12),
            new AddonInfo("Slap System", $"Adds a fun old-school Slap submenu to channel nicklists, with {SlapAddonService.PossibleCombinationCount:N0}+ random combinations plus the classic large-trout slap. Nothing runs automatically.", () => _settings.SlapAddonEnabled, v => { _settings.SlapAddonEnabled = v; SlapAddonBox.IsChecked = v; }, 13),
            new AddonInfo("Now Playing", "Reads the active Windows media session (Spotify and many other players/browsers), supports review-before-send, and can optionally announce track changes automatically in channels you explicitly enable.", () => _settings.NowPlayingAddonEnabled, v => { _settings.NowPlayingAddonEnabled = v; NowPlayingAddonBox.IsChecked = v; }, 14),
            new AddonInfo("Fun Add-ons", "Manual IRC fun commands for dice, coin tosses, Magic 8 Ball answers, fortunes, excuses, dad jokes, ASCII reactions, birthdays, countdowns, custom /me packs and old-school IRC text effects. Every tool can be switched off separately; nothing posts automatically.", () => _settings.FunAddonsEnabled, v => { _settings.FunAddonsEnabled = v; FunAddonsBox.IsChecked = v; }, 15),
            new AddonInfo("Scripting", "Runs mSL (mIRC Scripting Language) scripts from .mrc/.txt files in the scripts folder - aliases, on-events, the common commands. Off by default: unlike every other add-on here, a script can actively act on your behalf (send messages, kick people, change your nick), not just observe.", () => _settings.ScriptingEnabled, v => { _settings.ScriptingEnabled = v; ScriptingBox.IsChecked = v; }, 16),
        };
        // The gallery reads _addons, so it is built after the array exists.
        BuildAddonGallery();

        // The sidebar gets one item per enabled add-on after its first, fixed item.
        RefreshModuleList();
        // Selecting index 0 shows the overview panel through ModuleList_SelectionChanged.
        ModuleList.SelectedIndex = 0; // Overview is the initial selection.

        // From here on, change handlers write to settings and save.
        _loading = false;
        // Registered after the first Closed handler, so it runs after the spell-check text is
        // copied. It commits numeric and path text boxes whose LostFocus may not have fired.
        // _closed is already true at that point, but CommitFocusedTextSettings checks only
        // _loading.
        Closed += (_, _) => CommitFocusedTextSettings();
    }

    /// <summary>
    /// Re-runs every text box validator so an edit still sitting in a focused box is kept when the
    /// window closes. Invalid entries revert to the stored value rather than being saved.
    /// </summary>
    private void CommitFocusedTextSettings()
    {
        if (_loading) return;
        // Every ValidateAndSave call also saves, so this method writes the settings file several
        // times and once more at the end.
        ValidateAndSave(SelfThresholdBox, 1, () => _settings.SelfProtectionThreshold, v => _settings.SelfProtectionThreshold = v);
        ValidateAndSave(SelfWindowBox, 1, () => _settings.SelfProtectionWindowSeconds, v => _settings.SelfProtectionWindowSeconds = v);
        ValidateAndSave(CtcpFloodCountBox, 1, () => _settings.CtcpFloodCount, v => _settings.CtcpFloodCount = v);
        ValidateAndSave(CtcpFloodWindowBox, 1, () => _settings.CtcpFloodWindowSeconds, v => _settings.CtcpFloodWindowSeconds = v);
        ValidateAndSave(DccFloodCountBox, 1, () => _settings.DccFloodOfferCount, v => _settings.DccFloodOfferCount = v);
        ValidateAndSave(DccFloodWindowBox, 1, () => _settings.DccFloodWindowSeconds, v => _settings.DccFloodWindowSeconds = v);
        ValidateAndSave(NoticeFloodCountBox, 1, () => _settings.NoticeFloodCount, v => _settings.NoticeFloodCount = v);
        ValidateAndSave(NoticeFloodWindowBox, 1, () => _settings.NoticeFloodWindowSeconds, v => _settings.NoticeFloodWindowSeconds = v);
        // Minimums differ by field. The lag interval needs at least 5, the alias limit at least 2,
        // and the media preview size at least 50; the other counts and windows need at least 1.
        ValidateAndSave(SelfLagIntervalBox, 5, () => _settings.SelfLagCheckIntervalSeconds, v => _settings.SelfLagCheckIntervalSeconds = v);
        ValidateAndSave(SelfLagWarn1Box, 1, () => _settings.SelfLagWarnSeconds1, v => _settings.SelfLagWarnSeconds1 = v);
        ValidateAndSave(SelfLagWarn2Box, 1, () => _settings.SelfLagWarnSeconds2, v => _settings.SelfLagWarnSeconds2 = v);
        ValidateAndSave(ChannelWarnBox, 1, () => _settings.ChannelFloodWarnThreshold, v => _settings.ChannelFloodWarnThreshold = v);
        ValidateAndSave(ChannelKickBox, 1, () => _settings.ChannelFloodKickThreshold, v => _settings.ChannelFloodKickThreshold = v);
        ValidateAndSave(ChannelWindowBox, 1, () => _settings.ChannelFloodWindowSeconds, v => _settings.ChannelFloodWindowSeconds = v);
        ValidateAndSave(AliasMaxBox, 2, () => _settings.AliasTrackerMaxPerHost, v => _settings.AliasTrackerMaxPerHost = v);
        ValidateAndSave(MediaPreviewMaxSizeBox, 50, () => _settings.MediaPreviewMaxSize, v => _settings.MediaPreviewMaxSize = v);
        _settings.MediaPreviewProxyAddress = ProxyAddressBox.Text.Trim();
        _settings.TorBrowserPathOverride = TorBrowserPathBox.Text.Trim();
        _settings.NowPlayingPreferredPlayer = NowPlayingPreferredPlayerBox.Text.Trim();
        // A valid gap is clamped to 5 to 600, so 1000 is stored as 600. Text that is not a number
        // is replaced by the stored value.
        if (int.TryParse(NowPlayingAutoGapBox.Text, out var nowPlayingGap))
            _settings.NowPlayingAutoMinimumSeconds = Math.Clamp(nowPlayingGap, 5, 600);
        else
            NowPlayingAutoGapBox.Text = _settings.NowPlayingAutoMinimumSeconds.ToString();
        SaveSettings();
    }

    /// <summary>
    /// Shows the panel at panelIndex and collapses all others. An index outside the array collapses
    /// every panel.
    /// </summary>
    private void ShowPanelByIndex(int panelIndex)
    {
        for (int i = 0; i < _panels.Length; i++)
            _panels[i].Visibility = i == panelIndex ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Keeps the first sidebar item, which is the overview, and rebuilds the rest from _addons.
    /// Only enabled add-ons are listed, and each item's Tag holds its panel index for
    /// ModuleList_SelectionChanged.
    /// </summary>
    private void RefreshModuleList()
    {
        while (ModuleList.Items.Count > 1)
            ModuleList.Items.RemoveAt(1);
        foreach (var addon in _addons)
        {
            if (!addon.IsEnabled()) continue;
            ModuleList.Items.Add(new System.Windows.Controls.ListBoxItem
            {
                Content = new System.Windows.Controls.TextBlock
                {
                    Text = addon.Name,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Foreground = System.Windows.Application.Current.Resources["AppForeground"] as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White,
                },
                Padding = new System.Windows.Thickness(10, 7, 10, 7),
                Tag = addon.PanelIndex,
            });
        }
    }

    /// <summary>
    /// Item 0 shows the overview; other items carry their panel index in Tag. With SelectedIndex -1
    /// neither branch matches and the visible panel is left unchanged, which
    /// ShowScreenshotUploadSettings relies on.
    /// </summary>
    private void ModuleList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (ModuleList.SelectedIndex == 0)
            ShowPanelByIndex(0);
        else if (ModuleList.SelectedItem is System.Windows.Controls.ListBoxItem item && item.Tag is int ai)
            ShowPanelByIndex(ai);
    }

    /// <summary>
    /// Rebuilds every gallery row from scratch, so each tick reflects the current getter. It is
    /// called again whenever a setting that affects an add-on switch changes.
    /// </summary>
    private void BuildAddonGallery()
    {
        AddonGalleryContainer.Children.Clear();
        // These brushes are looked up once per rebuild and may be null if the resources are
        // missing.
        var divider = (System.Windows.Application.Current.Resources["DividerBrush"] as System.Windows.Media.Brush);
        var hoverBrush = (System.Windows.Application.Current.Resources["InputBackground"] as System.Windows.Media.Brush);

        foreach (var addon in _addons)
        {
            var row = new System.Windows.Controls.Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                BorderBrush = divider,
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
                Padding = new System.Windows.Thickness(4, 10, 4, 10),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = addon.Description,
            };
            // The description tooltip stays up for 15 seconds and appears at the mouse, offset 20
            // pixels right and 10 pixels down.
            System.Windows.Controls.ToolTipService.SetShowDuration(row, 15000);
            System.Windows.Controls.ToolTipService.SetPlacement(row, System.Windows.Controls.Primitives.PlacementMode.Mouse);
            System.Windows.Controls.ToolTipService.SetHorizontalOffset(row, 20);
            System.Windows.Controls.ToolTipService.SetVerticalOffset(row, 10);
            row.MouseEnter += (_, _) => row.Background = hoverBrush;
            row.MouseLeave += (_, _) => row.Background = System.Windows.Media.Brushes.Transparent;

            var container = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var tick = new System.Windows.Controls.CheckBox
            {
                IsChecked = addon.IsEnabled(),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 10, 0),
            };
            // Click is raised by user interaction and not when IsChecked is set in code, so the
            // rebuild paths that assign IsChecked do not loop back into this handler.
            tick.Click += (_, e) =>
            {
                addon.SetEnabled(tick.IsChecked == true);
                SaveSettings();
                // The sidebar is refreshed because the set of enabled add-ons has changed.
                RefreshModuleList();
                e.Handled = true;
            };
            container.Children.Add(tick);
            container.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = addon.Name,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = System.Windows.Application.Current.Resources["AppForeground"] as System.Windows.Media.Brush,
                FontWeight = System.Windows.FontWeights.SemiBold
            });
            row.Child = container;

            // Clicking a row selects its sidebar item, and the selection handler shows the panel.
            // A disabled add-on has no sidebar item, so its panel is shown directly.
            row.MouseLeftButtonUp += (_, _) =>
            {
                foreach (var item in ModuleList.Items)
                {
                    if (item is System.Windows.Controls.ListBoxItem lbi && lbi.Tag is int ai && ai == addon.PanelIndex)
                    {
                        ModuleList.SelectedItem = lbi;
                        return;
                    }
                }
                // Fallback (disabled addon): navigate directly
                ShowPanelByIndex(addon.PanelIndex);
            };

            AddonGalleryContainer.Children.Add(row);
        }
    }

    /// <summary>
    /// One gallery and sidebar entry: Name is the label, Description the tooltip, IsEnabled and
    /// SetEnabled read and write the master switch, and PanelIndex points into _panels.
    /// </summary>
    private sealed record AddonInfo(
        string Name,
        string Description,
        Func<bool> IsEnabled,
        Action<bool> SetEnabled,
        int PanelIndex);

    /// <summary>
    /// Filled in the constructor once _panels exists.
    /// </summary>
    private AddonInfo[] _addons = Array.Empty<AddonInfo>();

    /// <summary>
    /// Returns the result of TrySave. On failure it shows a message explaining that the changes
    /// last only for this session. On success it replaces the text only if a message is already
    /// visible, so an earlier failure notice turns into "Saved." and nothing appears otherwise.
    /// </summary>
    private bool SaveSettings()
    {
        bool saved = _settings.TrySave();
        // The status text is only updated when the named element is available.
        if (SaveStatusText is not null)
        {
            if (!saved)
            {
                SaveStatusText.Text = "Could not save Add-ons settings to disk. Changes are active for this session; check that the TorreTia data folder is writable and try again.";
                SaveStatusText.Visibility = Visibility.Visible;
            }
            else if (SaveStatusText.Visibility == Visibility.Visible)
            {
                SaveStatusText.Text = "Saved.";
            }
        }
        return saved;
    }

    /// <summary>
    /// Copies every numeric protection setting into its text box. Called at startup, after each
    /// defaults button and after the channel protection dialog, to redisplay values changed
    /// elsewhere.
    /// </summary>
    private void LoadNumericFields()
    {
        SelfThresholdBox.Text = _settings.SelfProtectionThreshold.ToString();
        SelfWindowBox.Text = _settings.SelfProtectionWindowSeconds.ToString();
        CtcpFloodCountBox.Text = _settings.CtcpFloodCount.ToString();
        CtcpFloodWindowBox.Text = _settings.CtcpFloodWindowSeconds.ToString();
        DccFloodCountBox.Text = _settings.DccFloodOfferCount.ToString();
        DccFloodWindowBox.Text = _settings.DccFloodWindowSeconds.ToString();
        NoticeFloodCountBox.Text = _settings.NoticeFloodCount.ToString();
        NoticeFloodWindowBox.Text = _settings.NoticeFloodWindowSeconds.ToString();
        SelfLagIntervalBox.Text = _settings.SelfLagCheckIntervalSeconds.ToString();
        SelfLagWarn1Box.Text = _settings.SelfLagWarnSeconds1.ToString();
        SelfLagWarn2Box.Text = _settings.SelfLagWarnSeconds2.ToString();
        ChannelWarnBox.Text = _settings.ChannelFloodWarnThreshold.ToString();
        ChannelKickBox.Text = _settings.ChannelFloodKickThreshold.ToString();
        ChannelWindowBox.Text = _settings.ChannelFloodWindowSeconds.ToString();
        AliasMaxBox.Text = _settings.AliasTrackerMaxPerHost.ToString();
        MediaPreviewMaxSizeBox.Text = _settings.MediaPreviewMaxSize.ToString();
    }

    /// <summary>
    /// The spell-check text boxes save when they lose focus; the first Closed handler covers a box
    /// that still has focus.
    /// </summary>
    private void SpellCheckIgnoredPrefixesBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.SpellCheckAutoCorrectIgnoredLinePrefixes = SpellCheckIgnoredPrefixesBox.Text;
        SaveSettings();
    }

    /// <summary>
    /// Same pattern as the ignored-prefixes box, for the exceptions text.
    /// </summary>
    private void SpellCheckExceptionsBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.SpellCheckAutoCorrectExceptions = SpellCheckExceptionsBox.Text;
        SaveSettings();
    }

    /// <summary>
    /// Shared handler for many controls, identified by reference comparison with sender. A sender
    /// that matches no branch returns without saving. After any match, the setting is saved and the
    /// gallery and sidebar are rebuilt, so ticking an add-on's own panel box also updates its
    /// gallery tick and sidebar entry.
    /// </summary>
    private void Setting_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        if (sender == ServicesBox) _settings.ServicesCommandsEnabled = ServicesBox.IsChecked == true;
        else if (sender == OpenLinksViaTorBrowserBox) _settings.OpenLinksViaTorBrowser = OpenLinksViaTorBrowserBox.IsChecked == true;
        else if (sender == SpellCheckBox) _settings.SpellCheckEnabled = SpellCheckBox.IsChecked == true;
        else if (sender == SpellCheckAutoCorrectBox) _settings.SpellCheckAutoCorrect = SpellCheckAutoCorrectBox.IsChecked == true;
        else if (sender == IrcOpCommandsBox) _settings.IrcOpCommandsEnabled = IrcOpCommandsBox.IsChecked == true;
        else if (sender == SelfProtectionBox) _settings.SelfProtectionEnabled = SelfProtectionBox.IsChecked == true;
        else if (sender == AutoReplyToCtcpBox) _settings.AutoReplyToCtcp = AutoReplyToCtcpBox.IsChecked == true;
        else if (sender == CtcpFloodProtectionBox) _settings.CtcpFloodProtectionEnabled = CtcpFloodProtectionBox.IsChecked == true;
        else if (sender == DccFloodProtectionBox) _settings.DccFloodProtectionEnabled = DccFloodProtectionBox.IsChecked == true;
        else if (sender == DccSendPolicyCombo && DccSendPolicyCombo.SelectedIndex >= 0)
            _settings.DccSendPolicy = DccSendPolicyCombo.SelectedIndex switch { 1 => "Reject", 2 => "AllowList", _ => "Ask" };
        else if (sender == DccChatPolicyCombo && DccChatPolicyCombo.SelectedIndex >= 0)
            _settings.DccChatPolicy = DccChatPolicyCombo.SelectedIndex switch { 1 => "Reject", 2 => "AllowList", _ => "Ask" };
        else if (sender == NoticeFloodProtectionBox) _settings.NoticeFloodProtectionEnabled = NoticeFloodProtectionBox.IsChecked == true;
        else if (sender == ChangeNickRandomlyBox) _settings.ChangeNickRandomlyOnProtectionTrigger = ChangeNickRandomlyBox.IsChecked == true;
        else if (sender == VerifyInvitedChannelsBox) _settings.VerifyInvitedChannels = VerifyInvitedChannelsBox.IsChecked == true;
        else if (sender == SelfLagCheckBox) _settings.SelfLagCheckEnabled = SelfLagCheckBox.IsChecked == true;
        else if (sender == ChannelProtectionBox) _settings.ChannelProtectionEnabled = ChannelProtectionBox.IsChecked == true;
        else if (sender == AutoRejoinBox) _settings.AutoRejoinOnKick = AutoRejoinBox.IsChecked == true;
        else if (sender == AliasTrackerBox) _settings.AliasTrackerEnabled = AliasTrackerBox.IsChecked == true;
        else if (sender == ConfirmUploadBox) _settings.ConfirmBeforeImageUpload = ConfirmUploadBox.IsChecked == true;
        else if (sender == SmartInlinePreviewsBox) _settings.SmartInlinePreviewsEnabled = SmartInlinePreviewsBox.IsChecked == true;
        else if (sender == MediaPreviewsBox) _settings.MediaPreviewsEnabled = MediaPreviewsBox.IsChecked == true;
        else if (sender == VideoPreviewsBox) _settings.VideoPreviewsEnabled = VideoPreviewsBox.IsChecked == true;
        else if (sender == OpenMediaInAppBox) _settings.OpenMediaInApp = OpenMediaInAppBox.IsChecked == true;
        else if (sender == TranslationBox) _settings.TranslationEnabled = TranslationBox.IsChecked == true;
        else if (sender == TranslationHoverPreviewBox) _settings.TranslationHoverPreview = TranslationHoverPreviewBox.IsChecked == true;
        else if (sender == TranslationReplyBadgeBox) _settings.TranslationReplyFromBadge = TranslationReplyBadgeBox.IsChecked == true;
        else if (sender == TranslationSingleWordBox) _settings.TranslationTranslateSingleWords = TranslationSingleWordBox.IsChecked == true;
        else if (sender == TranslationLocalAiBox)
        {
            // The fallback option is enabled only while local AI use is on.
            _settings.TranslationUseLocalAiWhenAvailable = TranslationLocalAiBox.IsChecked == true;
            TranslationOnlineFallbackBox.IsEnabled = _settings.TranslationUseLocalAiWhenAvailable;
        }
        else if (sender == TranslationOnlineFallbackBox) _settings.TranslationAllowOnlineFallback = TranslationOnlineFallbackBox.IsChecked == true;
        else if (sender == AutoWhoisOnJoinBox) _settings.AutoWhoisOnJoinEnabled = AutoWhoisOnJoinBox.IsChecked == true;
        else if (sender == VoiceInputBox) _settings.VoiceInputEnabled = VoiceInputBox.IsChecked == true;
        else if (sender == IrcOpAlertsBox) _settings.IrcOpAlertsEnabled = IrcOpAlertsBox.IsChecked == true;
        else if (sender == ChannelRegularsAddonBox)
        {
            // Every channel buffer on every network refreshes its user list, so nick lists pick up
            // the change at once. Each buffer is passed whether it is active.
            _settings.ChannelRegularsAddonEnabled = ChannelRegularsAddonBox.IsChecked == true;
            foreach (var network in _networks)
                foreach (var buffer in network.Buffers.Where(b => b.Kind == BufferKind.Channel))
                    buffer.RefreshUsers(buffer.IsActive);
        }
        else if (sender == ChannelRegularsAutoLearnBox) _settings.ChannelRegularsAutoLearnEnabled = ChannelRegularsAutoLearnBox.IsChecked == true;
        else if (sender == ChannelRegularsLookbackBox)
        {
            // Text that is not a number leaves the setting unchanged and skips the save. A number
            // is clamped to 7 to 365 days; for example 3 becomes 7 and 1000 becomes 365.
            if (!int.TryParse(ChannelRegularsLookbackBox.Text, out var v)) return;
            _settings.ChannelRegularsLookbackDays = Math.Clamp(v, 7, 365);
        }
        else if (sender == ChannelRegularsMinimumDaysBox)
        {
            if (!int.TryParse(ChannelRegularsMinimumDaysBox.Text, out var v)) return;
            // Clamped to 2 to 60 days, so 1 is stored as 2.
            _settings.ChannelRegularsMinimumDays = Math.Clamp(v, 2, 60);
        }
        else if (sender == ChannelRegularsMinimumJoinsBox)
        {
            if (!int.TryParse(ChannelRegularsMinimumJoinsBox.Text, out var v)) return;
            // Clamped to 2 to 500 joins.
            _settings.ChannelRegularsMinimumJoins = Math.Clamp(v, 2, 500);
        }
        else if (sender == ChannelRegularsMinimumMessagesBox)
        {
            if (!int.TryParse(ChannelRegularsMinimumMessagesBox.Text, out var v)) return;
            // Clamped to 1 to 100000 messages.
            _settings.ChannelRegularsMinimumMessages = Math.Clamp(v, 1, 100000);
        }
        else if (sender == SlapAddonBox) _settings.SlapAddonEnabled = SlapAddonBox.IsChecked == true;
        else if (sender == NowPlayingAddonBox) _settings.NowPlayingAddonEnabled = NowPlayingAddonBox.IsChecked == true;
        else if (sender == NowPlayingAlbumBox) _settings.NowPlayingIncludeAlbum = NowPlayingAlbumBox.IsChecked == true;
        else if (sender == NowPlayingProgressBox) _settings.NowPlayingIncludeProgress = NowPlayingProgressBox.IsChecked == true;
        else if (sender == NowPlayingPlayerBox) _settings.NowPlayingIncludePlayer = NowPlayingPlayerBox.IsChecked == true;
        else if (sender == NowPlayingLinkBox) _settings.NowPlayingIncludeLink = NowPlayingLinkBox.IsChecked == true;
        else if (sender == NowPlayingPreferredPlayerBox)
            _settings.NowPlayingPreferredPlayer = NowPlayingPreferredPlayerBox.Text.Trim();
        else if (sender == NowPlayingAutoGapBox)
        {
            // Same 5 to 600 second clamp as in the constructor and in CommitFocusedTextSettings.
            if (!int.TryParse(NowPlayingAutoGapBox.Text, out var gap)) return;
            _settings.NowPlayingAutoMinimumSeconds = Math.Clamp(gap, 5, 600);
        }
        else if (sender == FunAddonsBox) _settings.FunAddonsEnabled = FunAddonsBox.IsChecked == true;
        else if (sender == FunDiceBox) _settings.FunDiceEnabled = FunDiceBox.IsChecked == true;
        else if (sender == FunCoinBox) _settings.FunCoinEnabled = FunCoinBox.IsChecked == true;
        else if (sender == FunEightBallBox) _settings.FunEightBallEnabled = FunEightBallBox.IsChecked == true;
        else if (sender == FunFortuneBox) _settings.FunFortuneEnabled = FunFortuneBox.IsChecked == true;
        else if (sender == FunExcuseBox) _settings.FunExcuseEnabled = FunExcuseBox.IsChecked == true;
        else if (sender == FunDadJokeBox) _settings.FunDadJokeEnabled = FunDadJokeBox.IsChecked == true;
        else if (sender == FunReactionsBox) _settings.FunReactionsEnabled = FunReactionsBox.IsChecked == true;
        else if (sender == FunBirthdaysBox) _settings.FunBirthdaysEnabled = FunBirthdaysBox.IsChecked == true;
        else if (sender == FunCountdownBox) _settings.FunCountdownEnabled = FunCountdownBox.IsChecked == true;
        else if (sender == FunMePacksBox) _settings.FunMePacksEnabled = FunMePacksBox.IsChecked == true;
        else if (sender == FunTextEffectsBox) _settings.FunTextEffectsEnabled = FunTextEffectsBox.IsChecked == true;
        else if (sender == ScriptingBox)
        {
            // Scripts are reloaded on every network so the new enabled state applies without
            // reconnecting.
            _settings.ScriptingEnabled = ScriptingBox.IsChecked == true;
            foreach (var n in _networks)
                n.ScriptManager.ReloadScripts();
        }
        else return;
        // Reached only when a branch matched and did not return early.
        SaveSettings();
        BuildAddonGallery();
        RefreshModuleList();
    }

    /// <summary>
    /// Creates a token source linked to the window's lifetime token for one async operation. The
    /// counter is raised first, so TryDisposeLifetime sees the operation as active. If linking
    /// throws, for example because the lifetime source was already disposed, the increment is
    /// undone, disposal is retried, and the exception is rethrown.
    /// </summary>
    private CancellationTokenSource BeginLifetimeOperation()
    {
        Interlocked.Increment(ref _activeLifetimeOperations);
        try
        {
            return CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        }
        catch
        {
            if (Interlocked.Decrement(ref _activeLifetimeOperations) == 0)
                TryDisposeLifetime();
            throw;
        }
    }

    /// <summary>
    /// Must be called once for each BeginLifetimeOperation, usually in a finally. It disposes the
    /// operation's own source, and when the count reaches zero after the window has closed, it
    /// disposes the lifetime source.
    /// </summary>
    private void EndLifetimeOperation(CancellationTokenSource operationCts)
    {
        operationCts.Dispose();
        if (Interlocked.Decrement(ref _activeLifetimeOperations) == 0)
            TryDisposeLifetime();
    }

    /// <summary>
    /// Disposes _lifetimeCts only when all three hold: the window has closed, no operation is
    /// running, and it has not already been disposed. Both Closed and EndLifetimeOperation call it,
    /// so whichever happens last does the disposal.
    /// </summary>
    private void TryDisposeLifetime()
    {
        if (!_closed || Volatile.Read(ref _activeLifetimeOperations) != 0 || _lifetimeDisposed)
            return;

        _lifetimeDisposed = true;
        _lifetimeCts.Dispose();
    }

    /// <summary>
    /// Ignores the event during load and when no language is selected, which leaves SelectedValue
    /// not a string.
    /// </summary>
    private void TranslationLanguageCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || TranslationLanguageCombo.SelectedValue is not string code) return;
        _settings.TranslationTargetLanguage = code;
        SaveSettings();
    }

    /// <summary>
    /// Clears the cached local AI status and runs the two checks one after the other with the
    /// operation's token. If neither endpoint is reachable, the install button is shown. If the
    /// translation model's endpoint is reachable but the model is not installed, the download
    /// button is shown.
    /// </summary>
    private async void TranslationCheckAi_Click(object sender, RoutedEventArgs e)
    {
        TranslationAiStatusText.Text = "Checking local Ollama / TranslateGemma...";
        var operationCts = BeginLifetimeOperation();
        try
        {
            TranslationService.InvalidateLocalAiStatus();
            var status = await TranslationService.CheckLocalAiStatusAsync(operationCts.Token);
            var general = await TranslationService.CheckRomanChatGeneralAiStatusAsync(operationCts.Token);
            // The window may have closed during the awaits, so controls are touched only if it is
            // still open.
            if (_closed) return;
            // An empty model setting is shown as "llama3.2".
            string generalModel = string.IsNullOrWhiteSpace(_settings.OllamaSummaryModel) ? "llama3.2" : _settings.OllamaSummaryModel.Trim();
            TranslationAiStatusText.Text = $"TranslateGemma: {status.Message}  Latin-script chat helper ({generalModel}): {general.Message}";
            TranslationInstallOllamaButton.Visibility = status.Reachable || general.Reachable ? Visibility.Collapsed : Visibility.Visible;
            TranslationDownloadModelButton.Visibility = status.Reachable && !status.ModelInstalled ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Cancellation caused by closing is silently ignored by the filter above. Other
            // failures, including a cancellation from some other source, are shown while the
            // window is open and written to the error log after it has closed.
            if (!_closed)
                TranslationAiStatusText.Text = "Local AI check failed: " + ex.Message;
            else
                ErrorLogService.Write("ProtectionTranslationAiCheck", ex);
        }
        finally
        {
            // Runs on every path, including the early return after closing, so the operation count
            // stays balanced.
            EndLifetimeOperation(operationCts);
        }
    }

    /// <summary>
    /// Opens the download page with shell execution, which hands the address to the default
    /// browser. Failures are shown in the status line rather than thrown.
    /// </summary>
    private void TranslationInstallOllama_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new ProcessStartInfo("https://ollama.com/download/windows") { UseShellExecute = true });
            TranslationAiStatusText.Text = "Install Ollama from the official page, start it, then click Check local AI.";
        }
        catch (Exception ex)
        {
            TranslationAiStatusText.Text = "Could not open the Ollama download page: " + ex.Message;
        }
    }

    /// <summary>
    /// The button is disabled while the model downloads so a second pull cannot start. The Progress
    /// callback is created on the UI thread, so its reports run there and update the status text
    /// while the window is open. The status is re-checked after the pull to decide whether the
    /// button is still needed.
    /// </summary>
    private async void TranslationDownloadModel_Click(object sender, RoutedEventArgs e)
    {
        TranslationDownloadModelButton.IsEnabled = false;
        var operationCts = BeginLifetimeOperation();
        try
        {
            await TranslationService.PullLocalAiModelAsync(new Progress<string>(s =>
            {
                if (!_closed)
                    TranslationAiStatusText.Text = "TranslateGemma: " + s;
            }), operationCts.Token);
            // The pull may finish after the window closed; nothing further is done then.
            if (_closed) return;
            TranslationService.InvalidateLocalAiStatus();
            var status = await TranslationService.CheckLocalAiStatusAsync(operationCts.Token);
            if (_closed) return;
            TranslationAiStatusText.Text = status.Message;
            TranslationDownloadModelButton.Visibility = status.ModelInstalled ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            if (!_closed)
                TranslationAiStatusText.Text = "Could not download the model: " + ex.Message;
            else
                ErrorLogService.Write("ProtectionTranslationModelDownload", ex);
        }
        finally
        {
            // Re-enables the button on every path while the window is open, then releases the
            // operation.
            if (!_closed)
                TranslationDownloadModelButton.IsEnabled = true;
            EndLifetimeOperation(operationCts);
        }
    }

    /// <summary>
    /// Shared by both scope radios and read from the "all channels" radio. The per-channel list is
    /// shown only for selected-channel mode, and the note only for all-channels mode.
    /// </summary>
    private void AutoWhoisScope_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.AutoWhoisOnJoinAllChannels = AutoWhoisAllChannelsRadio.IsChecked == true;
        SaveSettings();
        AutoWhoisChannelListPanel.Visibility = _settings.AutoWhoisOnJoinAllChannels ? Visibility.Collapsed : Visibility.Visible;
        AutoWhoisAllChannelsNote.Visibility = _settings.AutoWhoisOnJoinAllChannels ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Lists one check box per channel buffer across all networks, sorted case-insensitively by
    /// channel name. Each box is keyed by network name and channel, for example "Net|#chat", and
    /// matched case-insensitively against the saved list. IsChecked is set before the handlers are
    /// attached, so building the list does not toggle anything.
    /// </summary>
    private void BuildAutoWhoisChannelList()
    {
        AutoWhoisChannelListPanel.Children.Clear();
        AutoWhoisChannelListPanel.Visibility = _settings.AutoWhoisOnJoinAllChannels ? Visibility.Collapsed : Visibility.Visible;
        AutoWhoisAllChannelsNote.Visibility = _settings.AutoWhoisOnJoinAllChannels ? Visibility.Visible : Visibility.Collapsed;
        foreach (var network in _networks)
        {
            // The server-reported network name is used when known; otherwise the profile name is
            // used, so the key for a channel can differ before and after connecting.
            var networkName = network.Client.NetworkName ?? network.Profile.Name;
            foreach (var buffer in network.Buffers
                .Where(b => b.Kind == BufferKind.Channel)
                .OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase))
            {
                var key = networkName + "|" + buffer.Name;
                var cb = new System.Windows.Controls.CheckBox
                {
                    Content = network.DisplayLabel + ": " + buffer.Name,
                    IsChecked = _settings.AutoWhoisOnJoinSelectedChannels.Contains(key, StringComparer.OrdinalIgnoreCase),
                    Margin = new System.Windows.Thickness(0, 2, 0, 2),
                };
                cb.Checked += (_, _) => ToggleAutoWhoisChannel(key, true);
                cb.Unchecked += (_, _) => ToggleAutoWhoisChannel(key, false);
                AutoWhoisChannelListPanel.Children.Add(cb);
            }
        }
        // With no channel buffers, a help line is shown in place of the empty list.
        if (AutoWhoisChannelListPanel.Children.Count == 0)
        {
            AutoWhoisChannelListPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Style = (System.Windows.Style)FindResource("HelpText"),
                Text = "Not currently in any channels.",
            });
        }
    }

    /// <summary>
    /// May be raised off the UI thread, in which case it re-posts itself to the dispatcher. A
    /// network already in the list is ignored. The selected network is remembered by object and
    /// reselected after the combo source is rebuilt. With none selected, the new network is
    /// selected; for example, with [A, B] and B selected, adding C keeps index 1.
    /// </summary>
    private void MainViewModel_NetworkAdded(NetworkViewModel network)
    {
        if (_closed) return;
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(() => MainViewModel_NetworkAdded(network));
            return;
        }

        if (_networks.Contains(network)) return;
        var selected = ServicesNetworkCombo.SelectedIndex >= 0 && ServicesNetworkCombo.SelectedIndex < _networks.Count
            ? _networks[ServicesNetworkCombo.SelectedIndex]
            : null;
        _networks.Add(network);
        // Setting the source to null first makes the combo drop its old items before the new list
        // is attached.
        ServicesNetworkCombo.ItemsSource = null;
        ServicesNetworkCombo.ItemsSource = _networks.Select(n => n.DisplayLabel).ToList();
        ServicesNetworkCombo.SelectedIndex = selected is null ? _networks.Count - 1 : _networks.IndexOf(selected);
        BuildAutoWhoisChannelList();
    }

    /// <summary>
    /// Mirrors NetworkAdded. The selection is reselected by object after removal, and if the
    /// removed network was selected or nothing was, index 0 is selected. For example, with [A, B,
    /// C] and C selected, removing A leaves C at index 1; removing C instead selects A at index 0.
    /// An unknown network changes nothing.
    /// </summary>
    private void MainViewModel_NetworkRemoving(NetworkViewModel network)
    {
        if (_closed) return;
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(() => MainViewModel_NetworkRemoving(network));
            return;
        }

        var selected = ServicesNetworkCombo.SelectedIndex >= 0 && ServicesNetworkCombo.SelectedIndex < _networks.Count
            ? _networks[ServicesNetworkCombo.SelectedIndex]
            : null;
        if (!_networks.Remove(network)) return;

        ServicesNetworkCombo.ItemsSource = null;
        ServicesNetworkCombo.ItemsSource = _networks.Select(n => n.DisplayLabel).ToList();
        if (_networks.Count > 0)
        {
            int selectedIndex = selected is not null && !ReferenceEquals(selected, network)
                ? _networks.IndexOf(selected)
                : -1;
            ServicesNetworkCombo.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
        }
        // The auto-WHOIS list is rebuilt so the removed network's channels disappear.
        BuildAutoWhoisChannelList();
    }

    /// <summary>
    /// Adds the key only if no case-insensitive match exists, so "Net|#Chat" and "net|#chat" are
    /// stored once. Removal drops every case-insensitive match.
    /// </summary>
    private void ToggleAutoWhoisChannel(string key, bool enabled)
    {
        if (_loading) return;
        if (enabled)
        {
            if (!_settings.AutoWhoisOnJoinSelectedChannels.Contains(key, StringComparer.OrdinalIgnoreCase))
                _settings.AutoWhoisOnJoinSelectedChannels.Add(key);
        }
        else
        {
            _settings.AutoWhoisOnJoinSelectedChannels.RemoveAll(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        }
        SaveSettings();
    }

    /// <summary>
    /// Accepts any integer at or above minimum, with no upper bound. Anything else restores the box
    /// from the stored value; for example "0" or "abc" in a box with minimum 1 reverts. It saves in
    /// both cases.
    /// </summary>
    private void ValidateAndSave(System.Windows.Controls.TextBox box, int minimum, Func<int> getCurrent, Action<int> setValue)
    {
        if (_loading) return;
        if (int.TryParse(box.Text, out var value) && value >= minimum)
            setValue(value);
        else
            box.Text = getCurrent().ToString();
        SaveSettings();
    }

    private void SelfThresholdBox_LostFocus(object sender, RoutedEventArgs e)
        => ValidateAndSave(SelfThresholdBox, 1, () => _settings.SelfProtectionThreshold, v => _settings.SelfProtectionThreshold = v);

    private void SelfWindowBox_LostFocus(object sender, RoutedEventArgs e)
        => ValidateAndSave(SelfWindowBox, 1, () => _settings.SelfProtectionWindowSeconds, v => _settings.SelfProtectionWindowSeconds = v);

    private void CtcpFloodCountBox_LostFocus(object sender, RoutedEventArgs e)
        => ValidateAndSave(CtcpFloodCountBox, 1, () => _settings.CtcpFloodCount, v => _settings.CtcpFloodCount = v);

    private void CtcpFloodWindowBox_LostFocus(object sender, RoutedEventArgs e)
        => ValidateAndSave(CtcpFloodWindowBox, 1, () => _settings.CtcpFloodWindowSeconds, v => _settings.CtcpFloodWindowSeconds = v);

    private void IgnoredInviteNicksBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Splits on line breaks, commas and semicolons, trims entries, drops empty ones and
        // removes case-insensitive duplicates, keeping the first spelling. For example "x,
        // X;\r\ny" becomes ["x", "y"].
        _settings.GlobalIgnoredInviteNicks = IgnoredInviteNicksBox.Text
            .Split(['\r', '\n', ',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        _settings.TrySave();
    }

    private void DccAllowedSendersBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // The allowed-senders text is stored trimmed as one string.
        _settings.DccAllowedSenders = DccAllowedSendersBox.Text.Trim();
        SaveSettings();
    }

    private void DccFloodCountBox_LostFocus(object sender, RoutedEventArgs e)
        => ValidateAndSave(DccFloodCountBox, 1, () => _settings.DccFloodOfferCount, v => _settings.DccFloodOfferCount = v);

    private void DccFloodWindowBox_LostFocus(object sender, RoutedEventArgs e)
        => ValidateAndSave(DccFloodWindowBox, 1, () => _settings.DccFloodWindowSeconds, v => _settings.DccFloodWindowSeconds = v);

    private void NoticeFloodCountBox_LostFocus(object sender, RoutedEventArgs e)
        => ValidateAndSave(NoticeFloodCountBox, 1, () => _settings.NoticeFloodCount, v => _settings.NoticeFloodCount = v);

    private void NoticeFloodWindowBox_LostFocus(object sender, RoutedEventArgs e)
        => ValidateAndSave(NoticeFloodWindowBox, 1, () => _settings.NoticeFloodWindowSeconds, v => _settings.NoticeFloodWindowSeconds = v);

    private void SelfLagIntervalBox_LostFocus(object sender, RoutedEventArgs e)
        => ValidateAndSave(SelfLagIntervalBox, 5, () => _settings.SelfLagCheckIntervalSeconds, v => _settings.SelfLagCheckIntervalSeconds = v);

    private void SelfLagWarn1Box_LostFocus(object sender, RoutedEventArgs e)
        => ValidateAndSave(SelfLagWarn1Box, 1, () => _settings.SelfLagWarnSeconds1, v => _settings.SelfLagWarnSeconds1 = v);

    private void SelfLagWarn2Box_LostFocus(object sender, RoutedEventArgs e)
        => ValidateAndSave(SelfLagWarn2Box, 1, () => _settings.SelfLagWarnSeconds2, v => _settings.SelfLagWarnSeconds2 = v);

    private void ChannelWarnBox_LostFocus(object sender, RoutedEventArgs e)
        => ValidateAndSave(ChannelWarnBox, 1, () => _settings.ChannelFloodWarnThreshold, v => _settings.ChannelFloodWarnThreshold = v);

    private void ChannelKickBox_LostFocus(object sender, RoutedEventArgs e)
        => ValidateAndSave(ChannelKickBox, 1, () => _settings.ChannelFloodKickThreshold, v => _settings.ChannelFloodKickThreshold = v);

    private void ChannelWindowBox_LostFocus(object sender, RoutedEventArgs e)
        => ValidateAndSave(ChannelWindowBox, 1, () => _settings.ChannelFloodWindowSeconds, v => _settings.ChannelFloodWindowSeconds = v);

    private void AutoRejoinDelayBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Accepts only 1 to 60 seconds inclusive. A value such as 90, or text that is not a
        // number, reverts to the stored delay.
        if (int.TryParse(AutoRejoinDelayBox.Text, out var value) && value is >= 1 and <= 60)
            _settings.AutoRejoinOnKickDelaySeconds = value;
        else
            AutoRejoinDelayBox.Text = _settings.AutoRejoinOnKickDelaySeconds.ToString();
        SaveSettings();
    }

    private void AliasMaxBox_LostFocus(object sender, RoutedEventArgs e)
        => ValidateAndSave(AliasMaxBox, 2, () => _settings.AliasTrackerMaxPerHost, v => _settings.AliasTrackerMaxPerHost = v);

    /// <summary>
    /// Clearing and reassigning ItemsSource makes the list re-read the same collection after it has
    /// been changed in place.
    /// </summary>
    private void RefreshAliasIgnoredHostsList()
    {
        AliasIgnoredHostsList.ItemsSource = null;
        AliasIgnoredHostsList.ItemsSource = _settings.AliasTrackerIgnoredHosts;
    }

    /// <summary>
    /// Empty input is ignored, and hosts already present in any letter case are not added again.
    /// After a new host is saved, each network runs its cleanup for configured shared alias hosts
    /// so existing data reflects the change. The input is cleared whether or not the host was
    /// added.
    /// </summary>
    private void AliasIgnoredHostAdd_Click(object sender, RoutedEventArgs e)
    {
        var value = AliasIgnoredHostInput.Text.Trim();
        if (value.Length == 0) return;
        if (!_settings.AliasTrackerIgnoredHosts.Contains(value, StringComparer.OrdinalIgnoreCase))
        {
            _settings.AliasTrackerIgnoredHosts.Add(value);
            SaveSettings();
            foreach (var network in _networks)
                network.CleanupConfiguredSharedAliasHosts();
            RefreshAliasIgnoredHostsList();
        }
        AliasIgnoredHostInput.Text = "";
    }

    private void AliasIgnoredHostRemove_Click(object sender, RoutedEventArgs e)
    {
        // Removes the selected entry by its exact string; nothing happens without a selection.
        if (AliasIgnoredHostsList.SelectedItem is not string selected) return;
        _settings.AliasTrackerIgnoredHosts.Remove(selected);
        SaveSettings();
        RefreshAliasIgnoredHostsList();
    }

    /// <summary>
    /// Tor progress messages can arrive from outside the UI thread, so they are posted to the
    /// dispatcher. Nothing is queued once the window has closed or the dispatcher is shutting down.
    /// _closed is checked again inside the callback because the window can close before it runs.
    /// </summary>
    private void QueueTorStatus(string message)
    {
        if (_closed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (!_closed) TorStatusText.Text = message;
        });
    }

    private void MediaPreviewMaxSizeBox_LostFocus(object sender, RoutedEventArgs e)
        => ValidateAndSave(MediaPreviewMaxSizeBox, 50, () => _settings.MediaPreviewMaxSize, v => _settings.MediaPreviewMaxSize = v);

    private void ProxyAddressBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.MediaPreviewProxyAddress = ProxyAddressBox.Text.Trim();
        SaveSettings();
    }

    private void TorBrowserPathBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.TorBrowserPathOverride = TorBrowserPathBox.Text.Trim();
        SaveSettings();
    }

    /// <summary>
    /// Opens the upload panel directly by its index in _panels. Clearing the sidebar selection
    /// makes ModuleList_SelectionChanged do nothing, so the panel stays visible even when the
    /// add-on is disabled and has no sidebar item.
    /// </summary>
    public void ShowScreenshotUploadSettings()
    {
        ShowPanelByIndex(6);
        ModuleList.SelectedIndex = -1;
        ScreenshotUploadBox.Focus();
    }

    /// <summary>
    /// When accepted, shows the acceptance time converted to local time, or a generic line if no
    /// time is stored. Otherwise it states that uploads cannot be enabled.
    /// </summary>
    private void UpdateUploadSafetyAgreementStatus()
    {
        if (_settings.HasAcceptedCurrentMossUploadsSafetyAgreement)
        {
            DateTime? acceptedLocal = _settings.MossUploadsSafetyAcceptedUtc?.ToLocalTime();
            UploadSafetyAgreementStatus.Text = acceptedLocal is null
                ? "Safety agreement accepted for this profile."
                : $"Safety agreement accepted {acceptedLocal:dd MMM yyyy, h:mm tt}.";
        }
        else
        {
            UploadSafetyAgreementStatus.Text = "Not accepted. Image uploads cannot be enabled.";
        }
    }

    /// <summary>
    /// The event is marked handled only when the page opened; a failure is reported in a message
    /// box.
    /// </summary>
    private void MossUploadsSafetyLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not open the Moss Uploads safety page.\n\n" + ex.Message,
                "Moss Uploads", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Ticking records the agreement version string and the current UTC time. Unticking clears both
    /// and also turns uploads off with the box unticked, since uploads require acceptance. The
    /// sidebar and gallery are rebuilt because the upload add-on's enabled state may have changed.
    /// </summary>
    private void UploadSafetyAgreementBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        if (UploadSafetyAgreementBox.IsChecked == true)
        {
            _settings.MossUploadsSafetyAcceptedVersion = "2026-09-04";
            _settings.MossUploadsSafetyAcceptedUtc = DateTime.UtcNow;
        }
        else
        {
            _settings.MossUploadsSafetyAcceptedVersion = "";
            _settings.MossUploadsSafetyAcceptedUtc = null;
            _settings.ScreenshotUploadEnabled = false;
            ScreenshotUploadBox.IsChecked = false;
        }
        UpdateUploadSafetyAgreementStatus();
        RefreshModuleList();
        BuildAddonGallery();
        SaveSettings();
    }

    private void ScreenshotUploadBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Routes the panel box through the same agreement check as the gallery tick.
        TrySetScreenshotUploadEnabled(ScreenshotUploadBox.IsChecked == true);
    }

    /// <summary>
    /// Enabling without an accepted agreement is refused: the setting stays off, the box is
    /// unticked, a message explains why, and focus moves to the agreement box. Otherwise the value
    /// is stored and the box is set to match; IsChecked is assigned only when it differs. Both
    /// paths rebuild the sidebar and gallery and save.
    /// </summary>
    private void TrySetScreenshotUploadEnabled(bool enabled)
    {
        if (enabled && !_settings.HasAcceptedCurrentMossUploadsSafetyAgreement)
        {
            _settings.ScreenshotUploadEnabled = false;
            if (ScreenshotUploadBox.IsChecked == true)
                ScreenshotUploadBox.IsChecked = false;
            MessageBox.Show(this,
                "Before Moss Uploads can be enabled, read and tick the Moss Uploads safety agreement on this page.",
                "Moss Uploads", MessageBoxButton.OK, MessageBoxImage.Information);
            UploadSafetyAgreementBox.Focus();
        }
        else
        {
            _settings.ScreenshotUploadEnabled = enabled;
            if (ScreenshotUploadBox.IsChecked != enabled)
                ScreenshotUploadBox.IsChecked = enabled;
        }
        RefreshModuleList();
        BuildAddonGallery();
        SaveSettings();
    }

    private void UploadServiceCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Runs before the _loading check so the note also follows the initial selection.
        UpdateTorreTiaHostedNoteVisibility();
        if (_loading) return;
        // Index 1 is "0x0", index 2 is "torretia", and anything else is "catbox".
        _settings.ImageUploadService = UploadServiceCombo.SelectedIndex switch
        {
            1 => "0x0",
            2 => "torretia",
            _ => "catbox",
        };
        SaveSettings();
    }

    private void UpdateTorreTiaHostedNoteVisibility()
    {
        TorreTiaHostedNote.Visibility = UploadServiceCombo.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ProxyModeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Panel visibility is updated even during load, before the early return.
        UpdateProxyModePanels();
        if (_loading) return;
        _settings.MediaPreviewProxyMode = ProxyModeCombo.SelectedIndex switch
        {
            1 => "BuiltInTor",
            2 => "Custom",
            _ => "None",
        };
        SaveSettings();
        // Choosing the built-in Tor mode starts Tor at once. The task is handed to
        // TaskReliability.Observe with a label instead of being awaited.
        if (_settings.MediaPreviewProxyMode == "BuiltInTor")
            TaskReliability.Observe(EnsureTorRunningForWindowAsync(), "Protections Tor startup");
    }

    /// <summary>
    /// Wraps the Tor start in a lifetime operation, so closing the window cancels it. Cancellation
    /// caused by closing is swallowed.
    /// </summary>
    private async Task EnsureTorRunningForWindowAsync()
    {
        var operationCts = BeginLifetimeOperation();
        try
        {
            await TorManager.EnsureRunningAsync(msg => QueueTorStatus(msg), operationCts.Token);
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
        }
        finally
        {
            EndLifetimeOperation(operationCts);
        }
    }

    private void UpdateProxyModePanels()
    {
        BuiltInTorPanel.Visibility = ProxyModeCombo.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        CustomProxyPanel.Visibility = ProxyModeCombo.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Starts Tor if needed, then asks the Tor check service through the local SOCKS5 port whether
    /// requests exit through Tor. The button stays disabled until the check ends. Cancellation from
    /// closing exits quietly, and other errors are shown while the window is open.
    /// </summary>
    private async void VerifyTor_Click(object sender, RoutedEventArgs e)
    {
        VerifyTorButton.IsEnabled = false;
        TorVerifyText.Text = "Checking with check.torproject.org...";
        var operationCts = BeginLifetimeOperation();
        try
        {
            var running = await TorManager.EnsureRunningAsync(msg => QueueTorStatus(msg), operationCts.Token);
            if (_closed) return;
            if (!running)
            {
                TorVerifyText.Text = "Tor isn't running - can't verify.";
                return;
            }
            // The handler sends the request through a SOCKS5 proxy on the loopback address at
            // AppSettings.BuiltInTorSocksPort, so the check sees the Tor exit rather than the
            // direct connection.
            using var handler = new HttpClientHandler
            {
                Proxy = new System.Net.WebProxy(new Uri($"socks5://127.0.0.1:{AppSettings.BuiltInTorSocksPort}")),
                UseProxy = true,
            };
            // A 20 second timeout bounds the request on top of the cancellation token.
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
            using var response = await http.GetAsync("https://check.torproject.org/api/ip", HttpCompletionOption.ResponseHeadersRead, operationCts.Token);
            // A non-success status throws and is reported by the general catch.
            response.EnsureSuccessStatusCode();
            // The body is read through HttpContentSafety with a 131072-byte limit.
            var body = await HttpContentSafety.ReadStringAsync(response.Content,
                131072L, operationCts.Token, "Tor verification response");
            if (_closed) return;
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            // A missing IsTor property counts as not using Tor, and a missing IP shows as
            // "unknown". A non-boolean IsTor makes GetBoolean throw, which the general catch
            // reports.
            bool isTor = doc.RootElement.TryGetProperty("IsTor", out var isTorProp) && isTorProp.GetBoolean();
            string? ip = doc.RootElement.TryGetProperty("IP", out var ipProp) ? ipProp.GetString() : "unknown";
            TorVerifyText.Text = isTor
                ? $"Confirmed by torproject.org - you ARE using Tor. Exit IP: {ip}"
                : $"torproject.org says this is NOT going through Tor (IP seen: {ip}).";
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            if (!_closed)
                TorVerifyText.Text = "Couldn't verify: " + ex.Message;
        }
        finally
        {
            if (!_closed)
                VerifyTorButton.IsEnabled = true;
            EndLifetimeOperation(operationCts);
        }
    }

    /// <summary>
    /// Only the media preview size has a defaults button here; the field is then redisplayed and
    /// saved.
    /// </summary>
    private void MediaPreviewDefaults_Click(object sender, RoutedEventArgs e)
    {
        _settings.MediaPreviewMaxSize = AppSettings.MediaPreviewMaxSizeDefault;
        LoadNumericFields();
        SaveSettings();
    }

    /// <summary>
    /// The channel protection dialog is modal and edits the same settings, so the controls it can
    /// affect are reloaded after it closes.
    /// </summary>
    private void OpenChannelProtection_Click(object sender, RoutedEventArgs e)
    {
        new ChannelProtectionWindow { Owner = this }.ShowDialog();
        ChannelProtectionBox.IsChecked = _settings.ChannelProtectionEnabled;
        AutoRejoinBox.IsChecked = _settings.AutoRejoinOnKick;
        AutoRejoinDelayBox.Text = _settings.AutoRejoinOnKickDelaySeconds.ToString();
        LoadNumericFields();
    }

    private void ProtectionsSubNav_Click(object sender, RoutedEventArgs e)
    {
        // Two sub-navigation buttons share this handler. Any sender other than the channel button
        // shows the self protection sub-panel.
        bool showChannel = sender == ProtectionsSubNavChannelButton;
        ProtectionsChannelSubPanel.Visibility = showChannel ? Visibility.Visible : Visibility.Collapsed;
        ProtectionsSelfSubPanel.Visibility = showChannel ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SelfDefaults_Click(object sender, RoutedEventArgs e)
    {
        // The default is 5 events in 10 seconds; other buttons follow the same pattern with their
        // own values.
        _settings.SelfProtectionThreshold = 5;
        _settings.SelfProtectionWindowSeconds = 10;
        LoadNumericFields();
        SaveSettings();
    }

    private void CtcpFloodDefaults_Click(object sender, RoutedEventArgs e)
    {
        _settings.CtcpFloodCount = 5;
        _settings.CtcpFloodWindowSeconds = 10;
        LoadNumericFields();
        SaveSettings();
    }

    private void DccFloodDefaults_Click(object sender, RoutedEventArgs e)
    {
        // DCC uses a lower default of 3 offers in 10 seconds.
        _settings.DccFloodOfferCount = 3;
        _settings.DccFloodWindowSeconds = 10;
        LoadNumericFields();
        SaveSettings();
    }

    private void NoticeFloodDefaults_Click(object sender, RoutedEventArgs e)
    {
        _settings.NoticeFloodCount = 5;
        _settings.NoticeFloodWindowSeconds = 10;
        LoadNumericFields();
        SaveSettings();
    }

    private void SelfLagDefaults_Click(object sender, RoutedEventArgs e)
    {
        // Defaults: check every 30 seconds, with the first warning at 30 seconds of lag and the
        // second at 60.
        _settings.SelfLagCheckIntervalSeconds = 30;
        _settings.SelfLagWarnSeconds1 = 30;
        _settings.SelfLagWarnSeconds2 = 60;
        LoadNumericFields();
        SaveSettings();
    }

    private void ChannelDefaults_Click(object sender, RoutedEventArgs e)
    {
        // The kick threshold default, 12, is twice the warning threshold, 6, within an 8 second
        // window.
        _settings.ChannelFloodWarnThreshold = 6;
        _settings.ChannelFloodKickThreshold = 12;
        _settings.ChannelFloodWindowSeconds = 8;
        LoadNumericFields();
        SaveSettings();
    }

    private void AliasDefaults_Click(object sender, RoutedEventArgs e)
    {
        _settings.AliasTrackerMaxPerHost = 20;
        LoadNumericFields();
        SaveSettings();
    }

    // IRC Services (per-network override) ---------------------------------

    private void ServicesNetworkCombo_SelectionChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Shows the selected network's stored services override and what has been detected. The
        // override pair maps to an index; for example ("NickServ", "Anope") gives 2, ("X",
        // anything) gives 4, and a null or unrecognised pair gives 0, which ServicesTypeSet_Click
        // saves back as no override.
        int selected = ServicesNetworkCombo.SelectedIndex;
        if (selected < 0 || selected >= _networks.Count) return;
        var network = _networks[selected];
        ServicesTypeCombo.SelectedIndex = (network.Profile.ServicesTypeOverride, network.Profile.ServicesSoftwareOverride) switch
        {
            ("NickServ", "Atheme") => 1,
            ("NickServ", "Anope") => 2,
            ("NickServ", "DALnet") => 3,
            ("X", _) => 4,
            ("Q", _) => 5,
            ("None", _) => 6,
            _ => 0,
        };

        // A services nick can be looked up only once the server has reported a network name. The
        // text then covers three cases: nothing to detect, nick known but software not yet
        // identified, or both known.
        var networkName = network.Client.NetworkName;
        string? detectedNick = networkName is null
            ? null
            : TorreTia.Core.NetworkServicesCatalog.Resolve(networkName).ServicesNick;
        var detected = network.Client.DetectedServicesSoftware;
        DetectedServicesText.Text = detectedNick is null
            ? "Not connected yet, or the server hasn't reported a network name - nothing to detect."
            : detected is null
                ? $"Currently detected: {detectedNick} (network reports itself as \"{networkName}\") - software package not yet identified."
                : $"Currently detected: {detectedNick} / {detected} (network reports itself as \"{networkName}\")";
    }

    /// <summary>
    /// The inverse of the mapping in ServicesNetworkCombo_SelectionChanged. Index 0 clears both
    /// overrides to null, and the X, Q and None types carry no software override. Changes are
    /// stored on the network profile and saved through the main view model, and the message says a
    /// reconnect is needed or that saving failed.
    /// </summary>
    private void ServicesTypeSet_Click(object sender, RoutedEventArgs e)
    {
        int selected = ServicesNetworkCombo.SelectedIndex;
        if (selected < 0 || selected >= _networks.Count) return;
        var network = _networks[selected];
        (string? typeOverride, string? softwareOverride) = ServicesTypeCombo.SelectedIndex switch
        {
            1 => ("NickServ", "Atheme"),
            2 => ("NickServ", "Anope"),
            3 => ("NickServ", "DALnet"),
            4 => ("X", null),
            5 => ("Q", null),
            6 => ("None", null),
            _ => (null, null),
        };
        network.Profile.ServicesTypeOverride = typeOverride;
        network.Profile.ServicesSoftwareOverride = softwareOverride;
        bool profileSaved = _mainViewModel.TrySaveProfiles();
        MessageBox.Show(
            this,
            profileSaved
                ? "IRC Services for " + network.DisplayLabel + " updated. Reconnect for it to take effect."
                : "IRC Services for " + network.DisplayLabel + " changed for this session, but TorreTia could not save the network profile to disk. Check that the TorreTia data folder is writable and try again.",
            "TorreTia", MessageBoxButton.OK, profileSaved ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// A recent companion connection takes precedence. Otherwise the text depends only on whether
    /// the companion files are installed.
    /// </summary>
    private void RefreshBrowserCompanionStatus()
    {
        if (BrowserMediaBridge.IsCompanionRecentlyConnected)
        {
            BrowserCompanionStatusText.Text = "Status: Connected to TorreTia ✓";
            return;
        }

        BrowserCompanionStatusText.Text = BrowserCompanionSetup.IsInstalled
            ? "Status: Companion files are ready. Open a supported media page in Brave, then click Check connection."
            : "Status: Not set up yet.";
    }

    /// <summary>
    /// Writes or refreshes the companion files, tries to open the browser's extensions page, opens
    /// the files folder, and then shows the manual loading steps. OpenBraveExtensions reports
    /// whether the page opened, which selects the first sentence of the message. Any exception is
    /// shown in an error box.
    /// </summary>
    private void BrowserCompanionInstall_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            BrowserCompanionSetup.InstallOrRefreshFiles();
            bool openedBrave = BrowserCompanionSetup.OpenBraveExtensions();
            BrowserCompanionSetup.OpenInstallFolder();
            RefreshBrowserCompanionStatus();
            string access = openedBrave
                ? "TorreTia opened Brave's Extensions page and the Browser Companion folder."
                : "TorreTia prepared the Browser Companion folder, but could not find Brave automatically.";
            MessageBox.Show(this,
                access + "\n\nIn Brave:\n1. Turn on Developer mode.\n2. Click Load unpacked.\n3. Select the BrowserCompanion folder TorreTia opened.\n\nIf the extension was already loaded, click its Reload button instead. Then play a supported YouTube/Spotify/etc. page and use Check connection.",
                "TorreTia Browser Companion Setup", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "TorreTia could not prepare the Browser Companion.\n\n" + ex.Message,
                "Browser Companion", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BrowserCompanionOpenBrave_Click(object sender, RoutedEventArgs e)
    {
        // Failure to open the extensions page is reported with instructions to open it by hand.
        if (!BrowserCompanionSetup.OpenBraveExtensions())
        {
            MessageBox.Show(this,
                "TorreTia could not find Brave in its usual install locations. Open Brave and enter brave://extensions in the address bar.",
                "Browser Companion", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BrowserCompanionOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Files are written first if missing, so the folder being opened exists and has
            // content.
            if (!BrowserCompanionSetup.IsInstalled)
                BrowserCompanionSetup.InstallOrRefreshFiles();
            BrowserCompanionSetup.OpenInstallFolder();
            RefreshBrowserCompanionStatus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Browser Companion", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BrowserCompanionCheck_Click(object sender, RoutedEventArgs e)
    {
        // Refreshes the status line, then explains what to check if no recent connection was seen.
        RefreshBrowserCompanionStatus();
        if (!BrowserMediaBridge.IsCompanionRecentlyConnected)
        {
            MessageBox.Show(this,
                "No recent companion connection was detected. Keep TorreTia running, open a supported media page such as YouTube in Brave, and make sure the TorreTia Now Playing Companion is enabled. Then try again.",
                "Browser Companion", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void OpenScriptsFolder_Click(object sender, RoutedEventArgs e)
    {
        // The scripts folder sits under the profile root. CreateDirectory does nothing if the
        // folder already exists, so opening works on first use too.
        string folder = Path.Combine(AppProfilePaths.RootPath, "scripts");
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
    /// Closing raises both Closed handlers, which save pending text, cancel running operations and
    /// unsubscribe from network events.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
