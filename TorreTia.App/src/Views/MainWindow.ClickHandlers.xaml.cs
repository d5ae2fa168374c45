/*
 * Handles the main window's menu, toolbar and status-bar clicks and holds small helpers used by
 * other parts of the window. Most handlers either open another window with this one as owner or
 * forward to a method elsewhere in the class. Handlers that use ShowDialog block until that window
 * closes; those that use Show return at once. The longer methods close buffers and private
 * messages, and connect or disconnect a network. They pair TryBeginNetworkAction or
 * TryBeginChannelAction with EndNetworkAction or EndChannelAction in a finally block, so each
 * begun action is released whatever path the method takes.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using TorreTia.Core;
using TorreTia.App.ViewModels;
using TorreTia.App.Services;
using System.Threading;

namespace TorreTia.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows the nick list column only when both the user setting and the view model allow it.
    /// Hiding keeps the last usable width so that showing the column again restores it, clamped to
    /// between the minimum and 900 pixels.
    /// </summary>
    private void ApplyNickListVisibility()
    {
        bool activePeopleSidebarPolicyAllows = AppSettings.Instance.ShowNickList && ViewModel.IsActivePeopleSidebarVisible;
        double minUsableWidth = Math.Max(130, NickListColumn.MinWidth);
        if (!activePeopleSidebarPolicyAllows)
        {
            // A column that is already collapsed (width 0) is below the minimum, so hiding it
            // twice never overwrites the saved width. For example, 250 is saved as 250, and a
            // later 0 is ignored.
            if (NickListColumn.ActualWidth >= minUsableWidth)
                _lastNickListWidth = Math.Clamp(NickListColumn.ActualWidth, minUsableWidth, 900);
            NickListColumn.Width = new GridLength(0);
        }
        else
        {
            // Sizing for UI scale runs before the width is applied. MinWidth is read again on the
            // next line so the clamp uses the scaled minimum. For example, a saved width of 1200
            // is shown as 900.
            ApplyNickListSizingForUiScale();
            minUsableWidth = Math.Max(130, NickListColumn.MinWidth);
            NickListColumn.Width = new GridLength(Math.Clamp(_lastNickListWidth, minUsableWidth, 900));
        }
    }

    /// <summary>
    /// Owner = this keeps each opened window tied to the main window; ShowDialog makes this one
    /// modal.
    /// </summary>
    void SmartHighlightRules_Click(object sender, RoutedEventArgs e)
        => new SmartHighlightRulesWindow { Owner = this }.ShowDialog();

    void ConnectionDiagnostics_Click(object sender, RoutedEventArgs e)
        => new ConnectionDiagnosticsWindow(ViewModel) { Owner = this }.ShowDialog();

    /// <summary>
    /// Uses Show, so the window is modeless and this handler returns at once.
    /// </summary>
    void UiResponsiveness_Click(object sender, RoutedEventArgs e)
        => new UiResponsivenessWindow { Owner = this }.Show();

    void ScheduledCommands_Click(object sender, RoutedEventArgs e)
        => new ScheduledCommandsWindow(ViewModel) { Owner = this }.ShowDialog();

    void QuickSnippets_Click(object sender, RoutedEventArgs e)
        => OpenQuickSnippets();

    void Workspaces_Click(object sender, RoutedEventArgs e)
        => new WorkspaceManagerWindow(ViewModel) { Owner = this }.ShowDialog();

    void CommandPalette_Click(object sender, RoutedEventArgs e)
        => OpenCommandPalette();

    void QuickSwitcher_Click(object sender, RoutedEventArgs e)
        => OpenQuickSwitcher();

    void RecentConversations_Click(object sender, RoutedEventArgs e)
        => OpenRecentConversations();

    /// <summary>
    /// True only while the buffer is still in some network's Buffers, searched across every group.
    /// This is a linear scan, not a lookup.
    /// </summary>
    bool IsConversationBufferOpen(BufferViewModel buffer)
        => ViewModel.NetworkGroups.SelectMany(g => g.Networks).Any(n => n.Buffers.Contains(buffer));

    /// <summary>
    /// The step is -1 for back and +1 for forward through conversation history.
    /// </summary>
    void ConversationBack_Click(object sender, RoutedEventArgs e)
        => NavigateConversationHistory(-1);

    void ConversationForward_Click(object sender, RoutedEventArgs e)
        => NavigateConversationHistory(1);

    /// <summary>
    /// Runs the async join without awaiting it. The label passed to TaskReliability.Observe names
    /// the task being observed.
    /// </summary>
    void JoinChannelFromPalette()
        => TaskReliability.Observe(JoinChannelFromPaletteAsync(), "Command palette channel join");

    void ThemeBuilder_Click(object sender, RoutedEventArgs e)
        => new ThemeBuilderWindow(_themeManager) { Owner = this }.ShowDialog();
    
    void Account_Click(object sender, RoutedEventArgs e)
        => new AccountWindow(_accountService) { Owner = this }.ShowDialog();

    void About_Click(object sender, RoutedEventArgs e)
        => new AboutWindow { Owner = this }.ShowDialog();

    void HelpTopics_Click(object sender, RoutedEventArgs e)
        => new HelpWindow { Owner = this }.ShowDialog();

    void ReportFeedback_Click(object sender, RoutedEventArgs e)
        => new FeedbackReportWindow { Owner = this }.ShowDialog();

    void Exit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Does nothing when no buffer is active.
    /// </summary>
    void ClearBuffer_Click(object sender, RoutedEventArgs e) =>
        ViewModel.ActiveBuffer?.ClearMessagesAndArchivedSession();

    void LogViewer_Click(object sender, RoutedEventArgs e)
        => new LogViewerWindow { Owner = this }.Show();

    void PrivacyDashboard_Click(object sender, RoutedEventArgs e)
        => new PrivacyDashboardWindow { Owner = this }.Show();

    void LocalData_Click(object sender, RoutedEventArgs e)
        => new LocalDataWindow { Owner = this }.Show();

    void MessageSearch_Click(object sender, RoutedEventArgs e)
        => new MessageSearchWindow(ViewModel) { Owner = this }.Show();

    void UserContacts_Click(object sender, RoutedEventArgs e)
        => new UserContactsWindow(ViewModel) { Owner = this }.Show();

    void MentionsInbox_Click(object sender, RoutedEventArgs e)
        => OpenMentionsInbox();

    /// <summary>
    /// The argument is false to go to the next unread conversation and true to go to the next
    /// mention.
    /// </summary>
    void NextUnread_Click(object sender, RoutedEventArgs e) => NavigateUnread(false);
    void NextMention_Click(object sender, RoutedEventArgs e) => NavigateUnread(true);
    void MarkAllRead_Click(object sender, RoutedEventArgs e) => MarkAllConversationsRead();

    /// <summary>
    /// Order follows group, then network, then each network's own buffer order. Only the listed
    /// kinds count, so kinds such as Server or Debug are left out.
    /// </summary>
    List<BufferViewModel> OrderedConversationBuffers() =>
        ViewModel.NetworkGroups.SelectMany(g => g.Networks).SelectMany(n => n.Buffers)
            .Where(b => b.Kind is BufferKind.Channel or BufferKind.Query or BufferKind.SoloQuery or BufferKind.GiveawayMonitor or BufferKind.Scoreboard or BufferKind.MossAssistant or BufferKind.ShadowFileEditor or BufferKind.WebLinks or BufferKind.Gallery or BufferKind.WebInfo or BufferKind.NowPlaying or BufferKind.Dice)
            .ToList();

    void StatusConnectionWidget_Click(object sender, MouseButtonEventArgs e)
        => OpenConnectionHealth();

    void ConnectionHealth_Click(object sender, RoutedEventArgs e)
        => OpenConnectionHealth();

    void GlobalNetworkDashboard_Click(object sender, RoutedEventArgs e)
        => OpenGlobalNetworkDashboard();

    void GlobalConversationDashboard_Click(object sender, RoutedEventArgs e)
        => OpenGlobalConversationDashboard();

    void StatusUnreadWidget_Click(object sender, MouseButtonEventArgs e)
        => OpenMentionsInbox();

    void PluginManager_Click(object sender, RoutedEventArgs e)
        => new PluginManagerWindow(_pluginManager) { Owner = this }.Show();
    
    void ScriptManager_Click(object sender, RoutedEventArgs e)
        => new ScriptManagerWindow(ViewModel) { Owner = this }.Show();

    /// <summary>
    /// The editor gets no script, plus a callback that reloads scripts on every network in every
    /// group.
    /// </summary>
    void ScriptEditor_Click(object sender, RoutedEventArgs e)
        => new ScriptEditorWindow(null, reloadScripts: () => {
            foreach (var net in ViewModel.NetworkGroups.SelectMany(g => g.Networks))
                net.ScriptManager.ReloadScripts();
        }) { Owner = this }.Show();

    void Dashboard_Click(object sender, RoutedEventArgs e)
        => new DashboardWindow(ViewModel) { Owner = this }.Show();

    /// <summary>
    /// Releases the guard taken by TryBeginNetworkAction for this network.
    /// </summary>
    void EndNetworkAction(NetworkViewModel net)
        => _networkActionInProgress.Remove(net);

    /// <summary>
    /// The key is the network plus the channel name upper-cased with the invariant culture, so
    /// "#Foo" and "#FOO" release the same entry.
    /// </summary>
    void EndChannelAction(NetworkViewModel net, string channel)
        => _channelActionInProgress.Remove((net, channel.ToUpperInvariant()));

    void Protections_Click(object sender, RoutedEventArgs e)
        => new ProtectionsWindow(ViewModel) { Owner = this }.ShowDialog();

    void ToolbarProtect_Click(object sender, RoutedEventArgs e)
        => new ChannelProtectionWindow { Owner = this }.ShowDialog();

    /// <summary>
    /// Uses the cached transcript paragraph when there is one and falls back to MessageParagraph
    /// otherwise.
    /// </summary>
    Paragraph? ActiveMessageParagraph => _activeTranscriptRenderCache?.Paragraph ?? MessageParagraph;

    /// <summary>
    /// True for ten utility kinds only.
    /// </summary>
    private static bool IsTopUtilityShortcutKind(BufferKind kind)
        => kind is BufferKind.Server
            or BufferKind.Debug
            or BufferKind.Monitor
            or BufferKind.Messages
            or BufferKind.Notify
            or BufferKind.UrlCatcher
            or BufferKind.Scripts
            or BufferKind.Help
            or BufferKind.ClientInfo
            or BufferKind.Flood;

    void SyncTreeSelectionToActiveBuffer(BufferViewModel buf)
    {
        // Returning early when the buffer is already selected avoids walking the tree again. It
        // also returns when the buffer's network belongs to no group.
        if (BufferTree.SelectedItem == buf) return;
        var net   = buf.Network;
        var group = ViewModel.NetworkGroups.FirstOrDefault(g => g.Networks.Contains(net));
        if (group is null) return;
        // Containers are found level by level, group then network then (for a channel or private
        // message) its section then buffer. Each step runs in the callback of the step before it.
        object? section = buf.Kind switch
        {
            BufferKind.Channel => net.ChannelsSection,
            BufferKind.Query => net.PrivateMessagesSection,
            _ => null,
        };
        FindContainerThen(BufferTree, group, groupItem =>
        {
            FindContainerThen(groupItem, net, netItem =>
            {
                if (section is null)
                    FindContainerThen(netItem, buf, SelectBufferItem);
                else
                    FindContainerThen(netItem, section, sectionItem => FindContainerThen(sectionItem, buf, SelectBufferItem));
            });
        });

        // Selects the found item and scrolls it into view; it runs only once every level has been
        // found.
        static void SelectBufferItem(TreeViewItem bufItem)
        {
            bufItem.IsSelected = true;
            bufItem.BringIntoView();
        }
    }

    /// <summary>
    /// For an empty buffer the current time is used, so the result is never earlier than now.
    /// </summary>
    DateTimeOffset GetEarliestLiveMessageTimestamp(BufferViewModel buffer)
        => buffer.Messages.Count > 0 ? buffer.Messages[0].Timestamp : DateTimeOffset.Now;

    /// <summary>
    /// Uses UTC ticks so the same instant gives the same key whatever its offset. For example,
    /// 10:00+02:00 and 08:00+00:00 match. A null sender leaves an empty field between the pipes.
    /// </summary>
    static string HistoryIdentity(DateTimeOffset timestamp, MessageKind kind, string? sender, string text)
        => $"{timestamp.UtcDateTime.Ticks}|{(int)kind}|{sender}|{text}";

    int GetCaretPlainOffset()
    {
        // The offset is the length of the text between the document start and the caret.
        var range = new TextRange(InputBox.Document.ContentStart, InputBox.CaretPosition);
        return range.Text.Length;
    }

    ScrollViewer? GetNickListScrollViewer()
        => FindVisualChild<ScrollViewer>(NickList);

    static bool IsScrollNavigationKey(Key key)
        => key is Key.PageUp or Key.PageDown or Key.Home or Key.End;

    void SearchClose_Click(object sender, RoutedEventArgs e)
        => CloseSearchBar();

    void SearchNext_Click(object sender, RoutedEventArgs e)
        => FindInBuffer(true);

    void SearchPrevious_Click(object sender, RoutedEventArgs e)
        => FindInBuffer(false);

    /// <summary>
    /// Apostrophes, hyphens and the typographic apostrophe count as word characters, so "don't" and
    /// "well-known" stay as single words.
    /// </summary>
    private static bool IsAutoCorrectWordChar(char c)
        => char.IsLetterOrDigit(c) || c == '\'' || c == '-' || c == '’';

    private static bool IsCommonChatTechnicalTerm(string word)
        => CommonChatTechnicalTerms.Contains(word);

    /// <summary>
    /// Visual and Visual3D nodes are walked up the visual tree. Anything else, such as text
    /// elements inside a flow document, is walked up the logical tree.
    /// </summary>
    static DependencyObject? GetParentAny(DependencyObject child)
    {
        if (child is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
            return VisualTreeHelper.GetParent(child);
        return LogicalTreeHelper.GetParent(child);
    }

    NetworkViewModel? FindPeekNetwork(string networkHost)
        => FindPeekNetwork("", networkHost);

    /// <summary>
    /// Returns false when no matching network is found.
    /// </summary>
    public bool PeekIsWatching(string networkName, string networkHost, string nick)
        => FindPeekNetwork(networkName, networkHost)?.IsWatchingForOnline(nick) ?? false;

    public bool PeekIsWatching(string networkHost, string nick)
        => PeekIsWatching("", networkHost, nick);

    public string PeekAliasSummary(string networkHost, string nick, string ident, string host)
        => PeekAliasSummary("", networkHost, nick, ident, host);

    public bool TryOpenUserCard(string networkHost, string nick)
        => TryOpenUserCard("", networkHost, nick);

    /// <summary>
    /// Drops the result of TryOpenUserCard, so a failed lookup is silent here.
    /// </summary>
    public void PeekOpenUserCard(string networkName, string networkHost, string nick)
        => TryOpenUserCard(networkName, networkHost, nick);

    public void PeekOpenUserCard(string networkHost, string nick)
        => TryOpenUserCard("", networkHost, nick);

    public void OpenUserListsForAllNetworks(int tabIndex = 0, string? entry = null)
        => new UserListsWindow(ViewModel, null, tabIndex, entry) { Owner = this }.ShowDialog();

    public void PeekOpenPrivateMessage(string networkHost, string nick)
        => PeekOpenPrivateMessage("", networkHost, nick);

    public void PeekToggleNickWatch(string networkHost, string nick)
        => PeekToggleNickWatch("", networkHost, nick);

    public void PeekEditNoteLocalTime(string networkHost, string nick)
        => PeekEditNoteLocalTime("", networkHost, nick);

    private static string BuildBanMask(string nick, string user, string host, string kind)
        => kind switch
        {
            "nick" => nick + "!*@*",
            "host" => "*!*@" + host,
            "userhost" => "*!" + (string.IsNullOrEmpty(user) ? "*" : user) + "@" + host,
            "domain" => "*!*@" + WildcardDomain(host),
            _ => "*!*@" + host
        };

    void ChannelShortcutDashboard_Click(object sender, RoutedEventArgs e)
        => OpenActiveChannelDashboard();

    void ChannelShortcutInfo_Click(object sender, RoutedEventArgs e)
        => OpenActiveChannelInfo();

    void ChannelShortcutProtection_Click(object sender, RoutedEventArgs e)
        => OpenActiveChannelProtection();

    void ChannelShortcutTimeline_Click(object sender, RoutedEventArgs e)
        => OpenActiveChannelTimeline();

    void ChannelShortcutWhois_Click(object sender, RoutedEventArgs e)
        => OpenActiveChannelSelfWhois();

    /// <summary>
    /// The shortcut and the banner below run the same rejoin; only the label passed to
    /// TaskReliability.Observe differs.
    /// </summary>
    void ChannelShortcutRejoin_Click(object sender, RoutedEventArgs e)
        => TaskReliability.Observe(RejoinOrHopActiveChannelAsync(), "Channel shortcut rejoin");

    void RejoinChannelBanner_Click(object sender, RoutedEventArgs e)
        => TaskReliability.Observe(RejoinOrHopActiveChannelAsync(), "Channel rejoin banner");

    /// <summary>
    /// The channel is not case-normalized here, so "#Foo" and "#foo" give different keys.
    /// </summary>
    private static string NowPlayingChannelKey(NetworkViewModel net, string channel)
        => net.Profile.Name + "|" + channel;

    /// <summary>
    /// Passes the generation on so the command can be tied to the session it was issued in; context
    /// serves both as the command's context and as the observer label.
    /// </summary>
    void ObserveLiveBufferCommand(NetworkViewModel net, BufferViewModel buffer, long generation, string command, string context)
        => TaskReliability.Observe(RunLiveBufferCommandAsync(net, buffer, generation, command, context), context);

    public void ClearDraftFromDashboard(BufferViewModel buffer)
        => ClearConversationDraft(buffer);

    void ClosePrivateMessages_Click(object sender, RoutedEventArgs e)
    {
        // Picks the active buffer's network, then the single network, then the info network; it
        // stops if none exists.
        var net = ViewModel.ActiveBuffer?.Network ?? ViewModel.SingleNetwork ?? ViewModel.InfoNetwork;
        if (net is null) return;
        // Only live private-message buffers count: raw debug and retired buffers are left out.
        var pms = net.Buffers
            .Where(b => b.Kind == BufferKind.Query && !net.IsRawDebugBuffer(b) && !b.IsRetired)
            .ToList();
        if (pms.Count == 0)
        {
            System.Windows.MessageBox.Show(this, "There are no open private messages on this network.",
                "Close PMs", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var answer = System.Windows.MessageBox.Show(this,
            $"Close private messages on {net.Profile.Name}?\n\n" +
            "Yes: Close read conversations only.\n" +
            "No: Close all conversations (including unread).\n" +
            "Cancel: Keep everything open.",
            "Close Private Messages",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel) return;

        // Yes closes only read buffers and No closes unread ones too. In both cases buffers with a
        // draft are kept.
        var toClose = answer == MessageBoxResult.Yes
            ? pms.Where(b => !b.HasUnread && !b.HasDraft).ToList()
            : pms.Where(b => !b.HasDraft).ToList();

        foreach (var buffer in toClose)
            net.RemoveBuffer(buffer);

        // Checks every listed buffer, not only those closed, so the notice also appears after Yes
        // whenever any private message has a draft.
        if (pms.Any(b => b.HasDraft))
            System.Windows.MessageBox.Show(this,
                "Conversations with unsent drafts were kept open.",
                "Close PMs", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    async void CloseBuffer_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BufferViewModel buf) return;
        // Marks the click handled so it is not also processed by elements further along the route.
        e.Handled = true;
        // When this buffer's draft lives in the input box, it is captured first so HasDraft
        // reflects unsent text.
        if (ReferenceEquals(_draftBuffer, buf)) CaptureCurrentDraft();
        if (buf.HasDraft)
        {
            if (System.Windows.MessageBox.Show(this,
                $"{buf.DisplayName} has unsent text. Close it and discard the draft?",
                "TorreTia", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Clears the draft only after the user agrees to discard it; any other answer leaves
            // the buffer open.
            ClearConversationDraft(buf);
        }

        if (buf.Kind == BufferKind.Channel)
        {
            var net = buf.Network;
            // Parts the channel only while the current nick is still in it; otherwise the buffer
            // is simply removed below.
            if (net.Client.IsChannelUser(buf.Name, net.Client.CurrentNick))
            {
                // Returns without doing anything while another action on this channel is in
                // progress.
                if (!TryBeginChannelAction(net, buf.Name)) return;
                // The session generation is captured so that a reconnect during the await makes
                // the live checks fail instead of acting on a new session.
                var generation = net.CaptureLiveSessionGeneration();
                try
                {
                    if (!IsLiveChannelActionContext(net, buf.Name, generation, buf)) return;
                    // If the PART send does not run for this generation, the buffer stays open.
                    if (!await net.TryRunLiveSessionSendAsync(generation,
                        () => net.Client.PartAsync(buf.Name))) return;

                    // Skips removal when the buffer has already been retired by the time the part
                    // completes.
                    if (!buf.IsRetired)
                        net.RemoveBuffer(buf);
                }
                catch (Exception ex)
                {
                    // Errors are shown only while the same session is current and the window is
                    // not closing.
                    if (net.IsLiveSessionCurrent(generation) && !_windowLifetimeCts.IsCancellationRequested)
                        System.Windows.MessageBox.Show(this, "Could not leave " + buf.Name + ".\n\n" + ex.Message, "Close Channel", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally
                {
                    // Always releases the channel guard, including on early returns and errors.
                    EndChannelAction(net, buf.Name);
                }
                return;
            }

            // Not currently in the channel (kicked, closed, or crash-recovered):
            // close still just removes the buffer.
            net.RemoveBuffer(buf);
        }
        else
            buf.Network.RemoveBuffer(buf);
    }

    private void RenameGroup(NetworkGroupViewModel group)
    {
        var dlg = new RenameGroupWindow("Rename", "Heading name", group.Name, false, "Save") { Owner = this };
        if (dlg.ShowDialog() != true) return;
        var previousName = group.Name;
        group.Name = dlg.ResultName;
        // On a failed save the old name is restored, so the heading on screen matches what is on
        // disk.
        if (!ViewModel.TrySaveProfiles())
        {
            group.Name = previousName;
            System.Windows.MessageBox.Show(this,
                "TorreTia could not save the renamed heading, so the previous name was restored. Try again.",
                "Rename Heading",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async void ConnectNetwork(NetworkViewModel net)
    {
        // Returns at once if another action on this network is in progress; every later return
        // passes through the finally block that releases it.
        if (!TryBeginNetworkAction(net)) return;
        try
        {
            // A first connection with an unedited starter profile asks the user to edit it first.
            // Cancelling either dialog stops the connect.
            if (IsUntouchedStarterProfile(net.Profile))
            {
                var question = "Choose your nickname before connecting for the first time.";
                if (System.Windows.MessageBox.Show(this, question, "Set Up Connection", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
                    return;
                var editNetworkDialog = new NetworkSettingsWindow(net.Profile, net) { Owner = this };
                if (editNetworkDialog.ShowDialog() != true) return;

                // A failed save does not block the connect: the edited settings apply for this
                // session and a warning goes to the server buffer.
                if (!ViewModel.TrySaveProfiles())
                    net.ServerBuffer.AddLine(MessageKind.Error, "", "*** The connection settings are active for this session, but TorreTia could not save them to disk. Fix the data-folder problem before relying on them after restart.");
            }
            if (net.State != ConnectionState.Disconnected)
            {
                // The state name is lower-cased into the message, for example "*** Already
                // connected".
                net.ServerBuffer.AddLine(MessageKind.System, "", $"*** Already {net.State.ToString().ToLowerInvariant()} - disconnect first if you want to reconnect.");
                return;
            }
            if (string.IsNullOrWhiteSpace(net.Profile.Host))
            {
                net.ServerBuffer.AddLine(MessageKind.Error, "", "No host configured - use Server → Edit Current Network... first.");
                return;
            }
            // Reports only when the connect returns false and the network is still disconnected.
            // The message tells a connect already being started elsewhere apart from a plain
            // failure.
            if (!await ViewModel.ConnectAsync(net) && net.State == ConnectionState.Disconnected)
                net.ServerBuffer.AddLine(MessageKind.System, "",
                    ViewModel.IsConnectOperationInProgress(net)
                        ? "*** Another TorreTia window is already starting this connection."
                        : "*** The connection could not be started. Check Status for details.");
        }
        finally
        {
            EndNetworkAction(net);
        }
    }

    /// <summary>
    /// Matches only an unedited profile: nickname "MossUser" in any case, no connected time, and a
    /// host equal to one of two fixed names. The host is trimmed and compared without case, and a
    /// null host counts as empty.
    /// </summary>
    private static bool IsUntouchedStarterProfile(ServerProfile profile)
        => string.Equals(profile.Nickname, "MossUser", StringComparison.OrdinalIgnoreCase)
           && profile.TotalConnectedSeconds == 0L
           && (string.Equals((profile.Host ?? "").Trim(), "irc.eyerc.net", StringComparison.OrdinalIgnoreCase)
               || string.Equals((profile.Host ?? "").Trim(), "irc.dal.net", StringComparison.OrdinalIgnoreCase));

    private async void DisconnectNetwork(NetworkViewModel net)
    {
        if (!TryBeginNetworkAction(net)) return;
        try
        {
            // The disconnect is marked as intentional before it starts, so the mark is already in
            // place when the connection drops.
            net.MarkIntentionalDisconnect();
            // A false result means another window is already disconnecting this network, so no
            // "disconnected" line is written.
            if (!await net.TryDisconnectAsync(AppSettings.Instance.EffectiveQuitMessage))
            {
                net.ServerBuffer.AddLine(MessageKind.System, "", "*** Another TorreTia window is already disconnecting this network.");
                return;
            }
            net.ServerBuffer.AddLine(MessageKind.System, "", "*** You have disconnected.");
        }
        catch (Exception ex)
        {
            // Failures are written to the error log and shown in the server buffer; the guard is
            // still released in finally.
            ErrorLogService.Write("Disconnect network", ex);
            net.ServerBuffer.AddLine(MessageKind.Error, "", $"*** Disconnect failed: {ex.Message}");
        }
        finally
        {
            EndNetworkAction(net);
        }
    }
}
