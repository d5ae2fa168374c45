/*
 * Runs a help viewer in which a left-hand topic list drives a content panel that is rebuilt in
 * code each time the selection changes. Search box edits filter the topics by title plus a
 * per-index search text, count matching entries in the command reference, and choose which topic
 * to select. A selection change clears the panel and calls the builder for that index. Builders
 * compose content from small factory helpers that take named styles and brushes from resources.
 * The switch cases, TopicSearchText and the fixed index 21 all depend on the position of each item
 * in TopicList, so reordering the list means updating all three.
 */
namespace TorreTia.App.Views;

using System.Linq;
using TorreTia.App.Services;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>
/// In-app help window with searchable topic navigation and organised content.
/// </summary>
public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
        // Registers the window with WindowPlacementService under the "Help" key before the first
        // topic is shown.
        WindowPlacementService.Attach(this, "Help");
        // Selecting index 0 raises SelectionChanged, which builds Getting Started, so the window
        // opens with content rather than an empty panel.
        TopicList.SelectedIndex = 0;
    }


    /// <summary>
    /// Preview (tunnelling) handling sees keys before the focused child does. This lets Ctrl+F and
    /// Escape work even while a control inside the content has focus.
    /// </summary>
    private void HelpWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The equality check on Keyboard.Modifiers needs Control alone, so Ctrl+Shift+F does not
        // match.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Marking the event handled stops it from tunnelling or bubbling on to the focused
            // control.
            e.Handled = true;
            SearchBox.Focus();
            // Selecting the existing text lets the next keystroke replace the previous query.
            SearchBox.SelectAll();
            return;
        }

        // Escape clears an active search and returns to the full topic list.
        if (e.Key == Key.Escape && !string.IsNullOrWhiteSpace(SearchBox.Text))
        {
            e.Handled = true;
            SearchBox.Clear();
            SearchBox.Focus();
        }
    }

    /// <summary>
    /// Trims the input, treats null as empty, and removes one leading slash. For example, "  /whois
    /// " becomes "whois" and "//x" becomes "/x".
    /// </summary>
    private static string NormaliseCommandSearch(string text)
    {
        string value = (text ?? string.Empty).Trim();
        return value.StartsWith('/') ? value[1..] : value;
    }

    /// <summary>
    /// Splits the normalised query on whitespace and requires every term to appear, ignoring case,
    /// somewhere in the joined command fields. Terms may match different fields or parts of words.
    /// "ban list" matches when "ban" is found in one field and "list" in another. An empty or
    /// slash-only query matches every command.
    /// </summary>
    private static bool CommandMatches(CommandHelp command, string query)
    {
        string[] terms = NormaliseCommandSearch(query)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (terms.Length == 0)
            return true;

        // Spaces between the fields keep the end of one field and the start of the next from
        // forming a false match, although a term that contains a space can never match, because
        // terms are split on whitespace.
        string haystack = $"{command.Names} {command.Syntax} {command.Description} {command.Example} {command.Keywords}";

        return terms.All(term => haystack.Contains(term, StringComparison.OrdinalIgnoreCase));
    }


    /// <summary>
    /// Decides whether a search should jump to the command reference. Blank input never counts.
    /// </summary>
    private static bool SearchLooksLikeCommand(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return false;

        string normalised = NormaliseCommandSearch(query);
        // With a slash any matching command counts. Without one only an exact command name or
        // alias counts, such as "whois", so other words still find their topic.
        if (query.Trim().StartsWith('/'))
            return CommandReference.Any(command => CommandMatches(command, normalised));
        // Each entry in Names is split on spaces, and every leading slash is trimmed from each
        // name before a case-insensitive equality test against the whole normalised query.
        return CommandReference.Any(command => command.Names
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Any(name => string.Equals(name.TrimStart('/'), normalised, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Recomputes topic visibility, the result label and the selected topic on every edit of the
    /// search box.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can arrive while the XAML is still loading, before TopicList is assigned.
        // This guard ignores such early events.
        if (TopicList is null)
            return;

        string query = SearchBox.Text.Trim();
        // Splitting with a null separator array splits on any whitespace. An empty query gives
        // zero terms, which shows every topic.
        string[] terms = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        ListBoxItem? first = null;
        ListBoxItem? exactTitleMatch = null;
        int visibleCount = 0;

        for (int i = 0; i < TopicList.Items.Count; i++)
        {
            // Items that are not ListBoxItem are skipped. They are neither counted nor hidden.
            if (TopicList.Items[i] is not ListBoxItem item)
                continue;

            string title = item.Content?.ToString() ?? string.Empty;
            // Entries in TopicSearchText are matched to topics by index. A topic without an entry
            // is searched by its title alone.
            string haystack = title + " " + (i < TopicSearchText.Length
                ? TopicSearchText[i]
                : string.Empty);

            // A topic stays visible only when every term is found in its title or search text,
            // ignoring case.
            bool visible = terms.Length == 0 ||
                terms.All(term => haystack.Contains(term, StringComparison.OrdinalIgnoreCase));

            item.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (!visible)
                continue;

            visibleCount++;
            // Remembers the first visible topic as a fallback selection.
            first ??= item;
            // Despite the name, this is not an equality test. It finds the first visible topic
            // whose title alone contains every term, so with "away", a title containing "Away"
            // wins over a topic that matches only through its search text.
            if (terms.Length > 0 &&
                terms.All(term => title.Contains(term, StringComparison.OrdinalIgnoreCase)))
            {
                exactTitleMatch ??= item;
            }
        }

        // CommandMatches strips a leading slash, so "/kick" and "kick" count the same commands.
        int commandMatches = terms.Length == 0
            ? 0
            : CommandReference.Count(command => CommandMatches(command, query));

        // With no query the label reads "N topics". If any command matches, it reads "1 command"
        // or "3 commands". Otherwise it reads "N found", the number of visible topics.
        SearchResultText.Text = terms.Length == 0
            ? $"{visibleCount} topics"
            : commandMatches > 0
                ? $"{commandMatches} command{(commandMatches == 1 ? "" : "s")}"
                : $"{visibleCount} found";

        // Slash-command searches, and bare command names no topic title contains, focus the full
        // command reference itself. Normal topic searches continue to find their best matching topic.
        if (terms.Length > 0 &&
            SearchLooksLikeCommand(query) &&
            (query.StartsWith('/') || exactTitleMatch is null) &&
            TopicList.Items.Count > 21 &&
            TopicList.Items[21] is ListBoxItem commandsItem &&
            commandsItem.Visibility == Visibility.Visible)
        {
            if (TopicList.SelectedIndex != 21)
            {
                // Changing the index raises SelectionChanged, which already calls
                // BuildSlashCommands. Returning here avoids building the page twice.
                TopicList.SelectedIndex = 21;
                return;
            }

            // Typing inside the already-open Commands page does not change the
            // selected topic. Rebuild it so the visible command list follows
            // the search text.
            BuildSlashCommands();
            return;
        }

        // A title match takes priority over keeping the current selection.
        if (exactTitleMatch is not null && !ReferenceEquals(TopicList.SelectedItem, exactTitleMatch))
        {
            TopicList.SelectedItem = exactTitleMatch;
        }
        else if (TopicList.SelectedItem is ListBoxItem selected &&
                 selected.Visibility == Visibility.Visible)
        {
            // If the user types more while the command page is open, keep the
            // command reference synchronised with the search text.
            if (TopicList.SelectedIndex == 21)
                BuildSlashCommands();
        }
        else if (first is not null)
        {
            // The current selection was filtered out, so the first visible topic is selected
            // instead.
            TopicList.SelectedItem = first;
        }
        else
        {
            // Deselecting first lets SelectionChanged clear the panel before the message is added.
            // In the reverse order the message would be wiped.
            TopicList.SelectedIndex = -1;
            ContentPanel.Children.Clear();
            ContentPanel.Children.Add(TopicTitle("No help topics found"));
            ContentPanel.Children.Add(Body("Try a shorter search, such as upload, aliases, away, DCC, notifications, scan, protection, ZNC or history."));
        }
    }

    /// <summary>
    /// Clears the panel and calls the builder for the selected index. An index with no case, such
    /// as -1 after a search that matches no topic, leaves the panel empty. Cases run from 0 to 188
    /// and must match the order of items in TopicList.
    /// </summary>
    private void TopicList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ContentPanel.Children.Clear();

        switch (TopicList.SelectedIndex)
        {
            case 0: BuildGettingStarted(); break;
            case 1: BuildNetworks(); break;
            case 2: BuildChannelsMessages(); break;
            case 3: BuildPeople(); break;
            case 4: BuildImageUploads(); break;
            case 5: BuildMediaPreviewsAndPrivacy(); break;
            case 6: BuildNotifications(); break;
            case 7: BuildAwaySystem(); break;
            case 8: BuildTranslationAi(); break;
            case 9: BuildWorkspaces(); break;
            case 10: BuildSearchHistory(); break;
            case 11: BuildChannelProtection(); break;
            case 12: BuildServices(); break;
            case 13: BuildIrcOperator(); break;
            case 14: BuildDcc(); break;
            case 15: BuildAddons(); break;
            case 16: BuildScripting(); break;
            case 17: BuildBackupPrivacy(); break;
            case 18: BuildAppearance(); break;
            case 19: BuildBouncer(); break;
            case 20: BuildTools(); break;
            case 21: BuildSlashCommands(); break;
            case 22: BuildUpdates(); break;
            case 23: BuildFeatureIndex(); break;
            case 24: BuildTypingSpellchecker(); break;
            case 25: BuildChannelSettingsHelp(); break;
            case 26: BuildUserListsHelp(); break;
            case 27: BuildMessageToolsHelp(); break;
            case 28: BuildNavigationHelp(); break;
            case 29: BuildModerationHistoryHelp(); break;
            case 30: BuildLinkLibraryHelp(); break;
            case 31: BuildNowPlayingHelp(); break;
            case 32: BuildSchedulesUtilitiesHelp(); break;
            case 33: BuildDiagnosticsHelp(); break;
            case 34: BuildFeedbackHelp(); break;
            case 35: BuildAccountGatewayHelp(); break;
            case 36: BuildCensorDisplayHelp(); break;
            case 37: BuildKeyboardShortcutsHelp(); break;
            case 38: BuildWindowDirectoryHelp(); break;
            case 39: BuildPeopleNotesAliasHelp(); break;
            case 40: BuildSmartHighlightsHelp(); break;
            case 41: BuildAiToolsHelp(); break;
            case 42: BuildProtectionRuleEditorsHelp(); break;
            case 43: BuildChannelNetworkInfoHelp(); break;
            case 44: BuildDccOffersTransfersHelp(); break;
            case 45: BuildQuoteReplySettingsHelp(); break;
            case 46: BuildThemeColourToolsHelp(); break;
            case 47: BuildAddonRepositoryHelp(); break;
            case 48: BuildLocalDataLogsHelp(); break;
            case 49: BuildNetworkSpecificToolsHelp(); break;
            case 50: BuildAboutRegistrationHelp(); break;
            case 51: BuildOptionsReferenceHelp(); break;
            case 52: BuildMainWindowMenusHelp(); break;
            case 53: BuildNetworkSettingsServerListHelp(); break;
            case 54: BuildMentionsInboxHighlightReviewHelp(); break;
            case 55: BuildMessageSearchContextBookmarksHelp(); break;
            case 56: BuildActivityTimelineAwayEventDigestHelp(); break;
            case 57: BuildJoinMessageScanBadChannelScanHelp(); break;
            case 58: BuildPeopleNotesUserDetailsHelp(); break;
            case 59: BuildWhoisCardUserHistoryHelp(); break;
            case 60: BuildDashboardAiChannelSummariesHelp(); break;
            case 61: BuildCommandPaletteQuickSwitcherHelp(); break;
            case 62: BuildScriptManagerEditorAccessRulesHelp(); break;
            case 63: BuildWordListsCombinationRulesHelp(); break;
            case 64: BuildProtectionEvidenceReviewWorkflowHelp(); break;
            case 65: BuildMediaViewerUploadConfirmationHelp(); break;
            case 66: BuildConnectionHealthDiagnosticsUiResponsivenessHelp(); break;
            case 67: BuildLogViewerLocalDataPrivacyDashboardHelp(); break;
            case 68: BuildWorkspaceManagerStartupWorkspacesHelp(); break;
            case 69: BuildIrcOperatorToolsWindowHelp(); break;
            case 70: BuildTroubleshootingBySymptomHelp(); break;
            case 71: BuildModerationPeopleHelp(); break;
            case 72: BuildTranslateSendHelp(); break;
            case 73: BuildContactsSavedPeopleHelp(); break;
            case 74: BuildProtectionActivityDetailsHelp(); break;
            case 75: BuildServerListHelp(); break;
            case 76: BuildChannelListHelp(); break;
            case 77: BuildIrcColourPaletteHelp(); break;
            case 78: BuildGlobalConversationDashboardHelp(); break;
            case 79: BuildGlobalNetworkDashboardHelp(); break;
            case 80: BuildNetworkOverviewHelp(); break;
            case 81: BuildChannelMiniDashboardHelp(); break;
            case 82: BuildAliasDetailsAliasViewerHelp(); break;
            case 83: BuildUserNotesHelp(); break;
            case 84: BuildStatusProfilesHelp(); break;
            case 85: BuildDesktopToastNotificationsHelp(); break;
            case 86: BuildSidebarNetworkGroupsHelp(); break;
            case 87: BuildPromptsPasswordsConfirmationDialogsHelp(); break;
            case 88: BuildFirstRunWelcomeCleanInstallationHelp(); break;
            case 89: BuildAutoWhoisOnJoinHelp(); break;
            case 90: BuildNickHoverUserCardsHelp(); break;
            case 91: BuildAutoAwayAwayNicknameHelp(); break;
            case 92: BuildScreenshotUploadsMossUploadsHelp(); break;
            case 93: BuildMediaPreviewsPrivacyHelp(); break;
            case 94: BuildVoiceToTextHelp(); break;
            case 95: BuildNowPlayingAutoAnnounceHelp(); break;
            case 96: BuildSlapSystemFunAddonsHelp(); break;
            case 97: BuildIrcOperatorAlertsHelp(); break;
            case 98: BuildChannelProtectionSimulationVsEnforceHelp(); break;
            case 99: BuildCensorWordListsMaskingHelp(); break;
            case 100: BuildNickFloodCloneProtectionHelp(); break;
            case 101: BuildLinkChannelAdvertisingProtectionHelp(); break;
            case 102: BuildBadChannelWatchJoinMessageScanHelp(); break;
            case 103: BuildPermanentBansTrustedUsersHelp(); break;
            case 104: BuildIgnoreUsersNickWatchHelp(); break;
            case 105: BuildChannelBanListsExceptionsHelp(); break;
            case 106: BuildZncRecoveryPlaybackHelp(); break;
            case 107: BuildConversationDraftsMessageInputRecoveryHelp(); break;
            case 108: BuildUnreadMentionsActiveFiltersHelp(); break;
            case 109: BuildTlsSslSaslConnectionsHelp(); break;
            case 110: BuildAutoJoinStartupCommandsHelp(); break;
            case 111: BuildReconnectDisconnectConnectionRecoveryHelp(); break;
            case 112: BuildChannelModesKeyUserLimitHelp(); break;
            case 113: BuildKickBanVoiceOperatorShortcutsHelp(); break;
            case 114: BuildUserRightClickMenuHelp(); break;
            case 115: BuildChannelRightClickMenuHelp(); break;
            case 116: BuildMessageRightClickMenuHelp(); break;
            case 117: BuildChatDisplayTimestampsNickColoursHelp(); break;
            case 118: BuildSoundsSpeechTextToSpeechHelp(); break;
            case 119: BuildLoggingEncryptedLogsRetentionHelp(); break;
            case 120: BuildBackupRestoreImportExportHelp(); break;
            case 121: BuildDownloadsFileTransfersSaveFolderHelp(); break;
            case 122: BuildClipboardPasteImageSendingHelp(); break;
            case 123: BuildChannelNotificationsPerChannelSettingsHelp(); break;
            case 124: BuildNicknameIdentityAccountChangesHelp(); break;
            case 125: BuildJoinPartQuitModeEventDisplayHelp(); break;
            case 126: BuildServerNoticesWallopsIrcOpTrafficHelp(); break;
            case 127: BuildTorProxyPrivateMediaLoadingHelp(); break;
            case 128: BuildFindingFeaturesSettingsCommandsHelp(); break;
            case 129: BuildDashboardAiSetupChannelSummariesHelp(); break;
            case 130: BuildDashboardLinksActivityStatisticsHelp(); break;
            case 131: BuildChannelProtectionOverridesTemplatesImportExportHelp(); break;
            case 132: BuildChannelProtectionTestingRulesActionsHelp(); break;
            case 133: BuildScriptEditorEditingValidationReloadHelp(); break;
            case 134: BuildScriptManagerCompatibilityTroubleshootingHelp(); break;
            case 135: BuildScheduledIrcCommandsCreatingRunningSchedulesHelp(); break;
            case 136: BuildQuickReplySnippetsHelp(); break;
            case 137: BuildGlobalConversationDashboardFiltersBulkActionsHelp(); break;
            case 138: BuildGlobalNetworkDashboardBulkConnectionRecoveryHelp(); break;
            case 139: BuildMessageSearchPresetsRecentSearchesExportHelp(); break;
            case 140: BuildUserCardIdentityHistoryModerationActionsHelp(); break;
            case 141: BuildAliasTrackerAddingMergingCleaningAliasesHelp(); break;
            case 142: BuildNetworkSettingsAutoJoinTestingOperHelp(); break;
            case 143: BuildOptionsTestingNotificationsSpeechHelp(); break;
            case 144: BuildOptionsBackupRestoreFileLocationsHelp(); break;
            case 145: BuildAddonsSetupResetDependencyChecksHelp(); break;
            case 146: BuildChannelProfilesSaveCopyReturnToGlobalSettingsHelp(); break;
            case 147: BuildEvidenceReviewTuningExportCleanupHelp(); break;
            case 148: BuildSupportBundleErrorLogsBugReportsHelp(); break;
            case 149: BuildConnectionControlsStatusBarHelp(); break;
            case 150: BuildSidebarPinMoveCloseOrganiseConversationsHelp(); break;
            case 151: BuildScrollbackOlderHistoryClearingCurrentBufferHelp(); break;
            case 152: BuildFallbackServersReconnectOrderHelp(); break;
            case 153: BuildStatusProfilesDoNotDisturbHelp(); break;
            case 154: BuildConversationRemindersFollowUpHelp(); break;
            case 155: BuildReceivingDccFilesSafelyHelp(); break;
            case 156: BuildDccChatDirectConnectionTroubleshootingHelp(); break;
            case 157: BuildLogViewerFilterSearchAllLogsClearLogsHelp(); break;
            case 158: BuildConversationBookmarksPrivateNotesHelp(); break;
            case 159: BuildChannelListServerSearchLocalFilterAutoJoinHelp(); break;
            case 160: BuildServerListChoosingStarterNetworkHelp(); break;
            case 161: BuildIrcFormattingColoursSymbolsHelp(); break;
            case 162: BuildMediaViewerOpenSaveCopyUrlHelp(); break;
            case 163: BuildPeopleListSearchFiltersGroupingHelp(); break;
            case 164: BuildSmartHighlightsMatchingCooldownsTestingHelp(); break;
            case 165: BuildMslScriptingEventsAliasesHelp(); break;
            case 166: BuildMslScriptingVariablesTimersHelp(); break;
            case 167: BuildMslScriptingHashTablesScriptDataHelp(); break;
            case 168: BuildMslScriptingErrorsReloadAccessRulesHelp(); break;
            case 169: BuildGlobalSwearMaskingSwearWordListHelp(); break;
            case 170: BuildNicklistChannelStatusOpHalfopVoiceHelp(); break;
            case 171: BuildKickBanReasonsDadJokeMessagesHelp(); break;
            case 172: BuildIgnoringUsersMessagesVsChannelActivityHelp(); break;
            case 173: BuildNetsplitsProtectionRecoveryHelp(); break;
            case 174: BuildSuspiciousNicknameDetectionTestToolHelp(); break;
            case 175: BuildNicknameEvasionPunctuationLeetspeakHelp(); break;
            case 176: BuildRepeatOffenderIntelligenceHelp(); break;
            case 177: BuildServiceBotsProtectionExclusionsHelp(); break;
            case 178: BuildOperLoginAuthenticationFailuresHelp(); break;
            case 179: BuildIrcOperatorLogHelp(); break;
            case 180: BuildWhowasHistoricalUserInformationHelp(); break;
            case 181: BuildNamesFullChannelMemberListHelp(); break;
            case 182: BuildInputHistoryUpDownPerConversationHelp(); break;
            case 183: BuildAwayEventDigestReviewingWhatHappenedHelp(); break;
            case 184: BuildLiveMessageOrderHistoryReplayHelp(); break;
            case 185: BuildJoinFloodProtectionGenuineMassJoinsHelp(); break;
            case 186: BuildCensorProtectionVsGlobalDisplayMaskingHelp(); break;
            case 187: BuildOperatorModerationFromNicklistHelp(); break;
            case 188: BuildReviewingProtectionAlertsBeforeActingHelp(); break;
        }
    }

    /// <summary>
    /// Builds a heading with the "PanelTitle" style. FindResource throws when the key cannot be
    /// resolved, so the style must exist in reachable resources.
    /// </summary>
    private TextBlock TopicTitle(string text)
    {
        var block = new TextBlock { Text = text };
        block.Style = (Style)FindResource("PanelTitle");
        return block;
    }

    /// <summary>
    /// Builds a section subheading with the "SubTitle" style.
    /// </summary>
    private TextBlock Sub(string text)
    {
        var block = new TextBlock { Text = text };
        block.Style = (Style)FindResource("SubTitle");
        return block;
    }

    private FrameworkElement Body(string text)
    {
        // A short single-line help paragraph is returned as a simple TextBlock.
        // The spacer/list path below is only used for long or multi-line
        // help content.
        if (text.Length < 330 && !text.Contains('\n'))
        {
            return HelpParagraph(text);
        }

        // The 6-pixel bottom margin of the panel matches the default margin of a single paragraph.
        var panel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 0, 0, 6) };
        // Each line break starts a new paragraph group. Blank lines become 5-pixel spacers, but
        // only after some content exists, so leading blank lines add nothing.
        foreach (string paragraph in text.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(paragraph))
            {
                if (panel.Children.Count > 0) panel.Children.Add(new Border { Height = 5 });
                continue;
            }

            // Splits after '.', '!' or '?' followed by whitespace, but only when the next
            // character is an uppercase letter, a digit or '/'. The lookarounds keep the
            // punctuation with its sentence, and a lowercase continuation such as "e.g. the" stays
            // joined.
            string[] bullets = Regex.Split(paragraph, @"(?<=[.!?])\s+(?=[A-Z0-9/])");
            var current = new System.Text.StringBuilder();
            foreach (string sentence in bullets)
            {
                // Packs whole sentences into chunks of about 240 characters. A 200-character chunk
                // followed by a 50-character sentence gives 250, which is over the limit, so the
                // chunk is flushed and the sentence starts a new one. A single sentence longer
                // than 240 becomes its own chunk and is not split.
                if (current.Length > 0 && current.Length + sentence.Length > 240)
                {
                    // Chunks use a bottom margin of 9 instead of the default 6, so breaks between
                    // chunks read like paragraph spacing.
                    panel.Children.Add(HelpParagraph(current.ToString(), 9));
                    current.Clear();
                }

                if (current.Length > 0) current.Append(' ');
                current.Append(sentence);
            }

            if (current.Length > 0) panel.Children.Add(HelpParagraph(current.ToString(), 9));
        }

        return panel;
    }

    /// <summary>
    /// Line height is the larger of 20 and 1.45 times the window's FontSize. At 12 points, 17.4
    /// rounds up to the floor of 20. At 16 points it becomes 23.2.
    /// </summary>
    private TextBlock HelpParagraph(string text, double bottomMargin = 6)
    {
        return new TextBlock
        {
            Text = text,
            Style = (Style)FindResource("Body"),
            Margin = new Thickness(0, 0, 0, bottomMargin),
            LineHeight = Math.Max(20, FontSize * 1.45)
        };
    }

    /// <summary>
    /// Shows a command sample in a wrapping Consolas block with only a 1-pixel accent rule on its
    /// left edge.
    /// </summary>
    private FrameworkElement HelpExample(string command)
    {
        return new Border
        {
            Background = (Brush)FindResource("PanelBackground"),
            BorderBrush = (Brush)FindResource("AccentBrush"),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Padding = new Thickness(12, 8, 10, 8),
            Margin = new Thickness(0, 3, 0, 12),
            Child = new TextBlock
            {
                Text = command,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                Foreground = (Brush)FindResource("AppForeground")
            }
        };
    }

    /// <summary>
    /// Appends to ContentPanel without clearing it. It relies on TopicList_SelectionChanged to
    /// clear the panel first, so calling it directly would duplicate content.
    /// </summary>
    private void BuildGettingStarted()
    {
        ContentPanel.Children.Add(TopicTitle("Getting Started"));

        ContentPanel.Children.Add(Sub("Add a network"));
        ContentPanel.Children.Add(Body("Choose File → New Network. Enter the IRC server, port and nickname, then save and connect. Starter network entries can also be edited before their first connection."));

        ContentPanel.Children.Add(Sub("Join and chat"));
        ContentPanel.Children.Add(Body("Type /join #channel in the message box or add channels to Auto-Join in Network Settings. Type at the bottom and press Enter to chat. Press Tab after part of a nickname to complete it. Tab inserts only the nickname, so you can add your own space or punctuation afterward."));

        ContentPanel.Children.Add(Sub("Use the sidebar"));
        // This paragraph is longer than 330 characters, so Body splits it into sentence chunks
        // rather than returning one TextBlock.
        ContentPanel.Children.Add(Body("Channels and private messages appear under each network. Drag them to reorder them, or right-click and choose Move to top. Collapse a network with its arrow; unread and @ mention counts remain visible. The sidebar filters include Unread Only, @ Only, and Active. Active keeps conversations that have had live chat during this TorreTia session visible even after you read them, making it easy to return to recent discussions. Right-click Active to reset the Active list for the current network or for all networks. Tools → Navigation can move to the next unread or mention, mark the current conversation read, or clear all unread counters."));

        ContentPanel.Children.Add(Sub("Read older messages"));
        // Lowercase sentence openings and the "×" symbol do not match the split lookahead, so any
        // split in this paragraph happens only before capitals, digits or slashes.
        ContentPanel.Children.Add(Body("Scroll up and TorreTia stops following new messages so you can read without the view jumping. When you enter a busy channel while following live, TorreTia immediately shows a useful block of the newest conversation and keeps the remaining retained rows ready behind it; scrolling upward, Page Up or Ctrl+Home loads earlier retained text without making the channel bounce while it opens. Ctrl+Home goes to the top and Ctrl+End returns to the newest message. The new-message button also returns you to the bottom. Older session and locally logged messages can be loaded when available. On a ZNC connection, Load older messages also asks the bouncer for older buffered chat. TorreTia uses IRCv3 chat history when available and falls back to ZNC's classic channel buffer when needed, including messages ZNC kept while TorreTia was disconnected. Replayed history is display-only and does not trigger TorreTia protections. The older-log prompt can be closed with ×; to show older messages later, right-click the channel and choose History & Messages → Show older logged messages."));

        ContentPanel.Children.Add(Sub("Right-click for more"));
        ContentPanel.Children.Add(Body("Right-click nicknames, messages, channels and networks for the actions that apply to them. Many TorreTia features are available from these context menus rather than the top menu."));
    }

    /// <summary>
    /// Like every topic builder, this one appends a title and then subheading and Body pairs to the
    /// panel that the selection handler has already cleared.
    /// </summary>
    private void BuildNetworks()
    {
        ContentPanel.Children.Add(TopicTitle("Networks & Connections"));

        ContentPanel.Children.Add(Sub("Network Settings"));
        ContentPanel.Children.Add(Body("Choose Save network to keep changes. If you close Network Settings after editing without saving, TorreTia warns before discarding them. Use Test server or Test ZNC to check the address currently entered. Export and import can be used to copy connection settings without including passwords or channel keys. TLS certificate validation is enabled by default. ‘Allow invalid/self-signed TLS certificate (unsafe)’ deliberately disables certificate validation for that saved IRC connection and should only be used for a server you control and trust."));
        // Two Body calls under one subheading produce two separate paragraph elements. Each one is
        // sized and split on its own.
        ContentPanel.Children.Add(Body("Open a saved network's settings to change its server address, TLS, nickname, SASL, Services sign-in, ZNC/bouncer details, TorreTia Gateway, auto-join channels, IRC operator details and startup commands. ZNC/bouncer connections are made directly to the bouncer; the TorreTia Gateway is disabled for those connections so multiple ZNC networks can stay connected at the same time."));

        ContentPanel.Children.Add(Sub("Connection address and connected server"));
        ContentPanel.Children.Add(Body("Connection address is what you configured. Connected server is the IRC server that actually accepted or routed your connection. They can be different on round-robin or load-balanced networks."));
        ContentPanel.Children.Add(Body("If an IRC network advertises Strict Transport Security (STS), TorreTia remembers that TLS is required and uses it for later connections to that network."));

        ContentPanel.Children.Add(Sub("Export and import"));
        ContentPanel.Children.Add(Body("Right-click a saved connection to export a shareable connection file. Right-click a network group to import one. Exported connection files do not include passwords or channel keys."));

        ContentPanel.Children.Add(Sub("Network Overview and recovery"));
        ContentPanel.Children.Add(Body("Network Overview shows all connections in one network group. Connect offline starts disconnected networks, Mark group read clears unread counters for the group, Copy overview copies a safe connection summary, and Restore rejoins missing Auto-Join channels on a connected network. If a connection is already being connected or disconnected elsewhere in TorreTia, wait for that action to finish and try again."));
        ContentPanel.Children.Add(Body("During reconnects, Status and connection details are updated for the current connection. If you use /server and the connection changes while its confirmation is open, run /server again."));

        ContentPanel.Children.Add(Sub("Global Network Dashboard"));
        ContentPanel.Children.Add(Body("The Global Network Dashboard gives one view across all network groups. Use Search to narrow the list, Connect all offline to start disconnected networks, Reconnect recovering to retry networks that are stuck recovering, Open next mention to jump to the next waiting mention, and Refresh status to update the view."));

        ContentPanel.Children.Add(Sub("Connection troubleshooting"));
        ContentPanel.Children.Add(Body("Use Network Health for recent connection quality and Services status. Use Connection Diagnostics when a network will not connect or behaves unexpectedly; the report can be copied or saved. Support bundle creates a privacy-limited troubleshooting ZIP and does not upload it automatically. Raw IRC Viewer is an advanced live traffic view that hides common authentication secrets; reopen it after reconnecting if you want to inspect the new connection."));

        ContentPanel.Children.Add(Sub("Temporary server connection"));
        // This text is under 330 characters and has no line break, so Body returns a single
        // paragraph with the default 6-pixel margin.
        ContentPanel.Children.Add(Body("/server -m host:+6697 opens another temporary connection. You can later move or save it under a normal group from its right-click menu."));
    }
}
