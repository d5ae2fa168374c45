/*
 * Adds main-window behaviour for duplicating a network profile, for the Nick Watch dashboard and
 * its per-nick actions, for the transcript's right-click menus, and for public "peek" lookups that
 * other windows call. A right-click walks up from the hit text to the nearest tagged element, then
 * builds a person, channel or query menu. The Add* helpers each insert at the top of that menu, so
 * the order in which they are called decides the final item order. The dashboard window, the
 * embedded panel and the watch view mode live in fields that the handlers share. Every peek method
 * resolves its network through FindPeekNetwork.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorreTia.App.ViewModels;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Clones the profile, clears the state the copy has learned, and opens the settings editor on
    /// that copy. If the edit is saved, the copy joins the same group as the source and is then
    /// saved, and connected if it is set to.
    /// </summary>
    private void DuplicateNetwork(NetworkViewModel source)
    {
        // A source that is not in any group cannot be placed anywhere, so the duplicate is
        // abandoned before any dialog opens.
        var group = ViewModel.NetworkGroups.FirstOrDefault(g => g.Networks.Contains(source));
        if (group is null)
            return;

        // The clone gets a fresh id so it never shares identity with the source; the "N" format
        // gives 32 hex digits without hyphens.
        var copy = source.Profile.Clone();
        copy.Id = Guid.NewGuid().ToString("N");
        // A blank name falls back to the host, so a nameless profile on host "h" becomes "h
        // (copy)".
        var sourceName = string.IsNullOrWhiteSpace(source.Profile.Name) ? source.Profile.Host : source.Profile.Name.Trim();
        copy.Name = sourceName + " (copy)";
        // Resets connected time, aliases, access levels, mutes, pins, sidebar order, ignores with
        // their reasons, and the online-watch list, so the copy starts with none of the source's
        // history.
        copy.TotalConnectedSeconds = 0;
        copy.KnownAliases.Clear();
        copy.ChannelAccessLevels.Clear();
        copy.MutedNotificationChannels.Clear();
        copy.PinnedChannels.Clear();
        copy.SidebarBufferOrder.Clear();
        copy.IgnoredNicks.Clear();
        copy.FullyIgnoredNicks.Clear();
        copy.IgnoreReasons.Clear();
        copy.PrivateIgnoreReasons.Clear();
        copy.FullIgnoreReasons.Clear();
        copy.NotifyOnlineNicks.Clear();

        // The editor changes the copy in place. Cancelling drops the whole duplicate, and nothing
        // is added to the group.
        var editor = new NetworkSettingsWindow(copy) { Owner = this };
        if (editor.ShowDialog() != true)
            return;

        // A bouncer target counts as the same when host, port, bouncer username and bouncer
        // network name all match case-insensitively. A null network name is compared as empty, so
        // null and "" match.
        if (copy.ConnectViaBnc)
        {
            // Searches the group's other networks; the source is left out here because it is
            // tested separately just below.
            var sameBncTarget = group.Networks.FirstOrDefault(n =>
                !ReferenceEquals(n, source) &&
                n.Profile.ConnectViaBnc &&
                string.Equals(n.Profile.Host, copy.Host, StringComparison.OrdinalIgnoreCase) &&
                n.Profile.Port == copy.Port &&
                string.Equals(n.Profile.BncUsername, copy.BncUsername, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(n.Profile.BncNetworkName ?? "", copy.BncNetworkName ?? "", StringComparison.OrdinalIgnoreCase));
            var sourceSameTarget = source.Profile.ConnectViaBnc &&
                string.Equals(source.Profile.Host, copy.Host, StringComparison.OrdinalIgnoreCase) &&
                source.Profile.Port == copy.Port &&
                string.Equals(source.Profile.BncUsername, copy.BncUsername, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(source.Profile.BncNetworkName ?? "", copy.BncNetworkName ?? "", StringComparison.OrdinalIgnoreCase);

            // A match with either a sibling or the source triggers the warning.
            if (sameBncTarget is not null || sourceSameTarget)
            {
                // A blank bouncer network name is described as the default network in the warning
                // text.
                var networkLabel = string.IsNullOrWhiteSpace(copy.BncNetworkName) ? "the default ZNC network" : copy.BncNetworkName;
                var answer = MessageBox.Show(
                    this,
                    $"This copied connection still points to {networkLabel} on the same ZNC account.\n\nIf you meant to create a connection for another IRC network, edit the ZNC network name first.\n\nSave this duplicate anyway?",
                    "TorreTia — duplicate ZNC target",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                // Answering No reopens the editor on the same copy. A save from that second editor
                // is accepted without checking the target again, and cancelling it drops the
                // duplicate. Answering Yes saves as is.
                if (answer != MessageBoxResult.Yes)
                {
                    editor = new NetworkSettingsWindow(copy) { Owner = this };
                    if (editor.ShowDialog() != true)
                        return;
                }
            }
        }

        // The new server buffer is made active before saving, so a save failure message lands in
        // the buffer the user is looking at.
        var added = ViewModel.AddNetworkToGroup(group, copy);
        ViewModel.ActiveBuffer = added.ServerBuffer;
        // A failed save does not remove the copy; it stays usable for this session, and the error
        // line tells the user to save again.
        if (!ViewModel.TrySaveProfiles())
        {
            added.ServerBuffer.AddLine(MessageKind.Error, "", "*** The copied connection is available for this session, but TorreTia could not save it. Open Network Settings and save again before restarting.");
        }

        // The connect runs without being awaited, and its task is handed to Observe with a label
        // naming the copy.
        if (copy.AutoConnect)
            TaskReliability.Observe(ViewModel.ConnectAsync(added), "Connect duplicated network: " + added.Profile.Name);
    }

    /// <summary>
    /// Keeps a single floating dashboard. If one is open and visible it is brought forward instead
    /// of creating another.
    /// </summary>
    private void NickWatchDashboard_Click(object sender, RoutedEventArgs e)
    {
        if (_nickWatchDashboard is { IsVisible: true })
        {
            _nickWatchDashboard.Activate();
            return;
        }
        // The networks argument is a delegate, so the dashboard reads the current group list each
        // time it calls it rather than a list fixed at creation.
        _nickWatchDashboard = new NickWatchDashboardWindow(
            networks: () => ViewModel.NetworkGroups.SelectMany(g => g.Networks).ToArray(),
            action: NickWatchDashboardAction) { Owner = this };
        // Clearing the field on close lets the next click build a fresh window.
        _nickWatchDashboard.Closed += (_, _) => _nickWatchDashboard = null;
        _nickWatchDashboard.Show();
    }

    /// <summary>
    /// Routes a dashboard action string for one nick on one network. Unknown strings do nothing.
    /// The floating window and the embedded panel both use this method.
    /// </summary>
    private void NickWatchDashboardAction(NetworkViewModel net, string nick, string action)
    {
        switch (action)
        {
            case "card":
                new UserHistoryWindow(net, nick) { Owner = this }.Show();
                break;
            case "message":
                // Clears the info network and group before selecting the query buffer, the same
                // steps PeekOpenPrivateMessage takes.
                ViewModel.InfoNetwork = null;
                ViewModel.InfoGroup = null;
                ViewModel.ActiveBuffer = net.GetOrCreateBuffer(nick, BufferKind.Query);
                InputBox.Focus();
                break;
            case "whois":
                // WHOIS and WHOWAS output goes to the network's notify buffer rather than the
                // active buffer.
                net.WhoisAgain(nick, net.NotifyBuffer);
                break;
            case "whowas":
                TaskReliability.Observe(net.RunWhowasAsync(nick, net.NotifyBuffer), "Nick Watch WHOWAS");
                break;
            case "kill":
                // KILL needs both operator status on this connection and the app setting;
                // otherwise it returns silently with no dialog.
                if (!net.Client.IsOper || !AppSettings.Instance.IrcOpCommandsEnabled) return;
                var killReason = new IrcOperReasonWindow("Kill User", IrcOperReasonWindow.ReasonKind.Kill) { Owner = this };
                // The session generation is captured when the reason dialog closes and is passed
                // to RunQuickIrcOperActionAsync together with the KILL call.
                if (killReason.ShowDialog() == true)
                    TaskReliability.Observe(RunQuickIrcOperActionAsync(net, net.CaptureLiveSessionGeneration(), async () => await net.Client.KillAsync(nick, killReason.ResultReason), "KILL", true), "Nick Watch KILL");
                break;
            case "kline":
                // K-Line is gated the same way as KILL, then asks for the mask, the duration and
                // the reason in turn. Cancelling any step, or leaving the mask blank, ends it.
                if (!net.Client.IsOper || !AppSettings.Instance.IrcOpCommandsEnabled) return;
                var maskInput = new RenameGroupWindow("K-Line", "Enter verified current user@host or IP mask", "") { Owner = this };
                if (maskInput.ShowDialog() != true || string.IsNullOrWhiteSpace(maskInput.ResultName)) return;

                var minsInput = new RenameGroupWindow("K-Line", "Duration in minutes (0 = permanent)", "60") { Owner = this };
                // Minutes must parse as an integer from 0 to 525600, which is 365 days of 1440
                // minutes; anything else aborts silently. The prompt starts at "60".
                if (minsInput.ShowDialog() != true || !int.TryParse(minsInput.ResultName, out var mins) || mins < 0 || mins > 525600) return;

                var reason = new IrcOperReasonWindow("K-Line", IrcOperReasonWindow.ReasonKind.Ban) { Owner = this };
                if (reason.ShowDialog() == true)
                {
                    // The mask is trimmed only here, after the blank check has already passed.
                    var mask = maskInput.ResultName.Trim();
                    TaskReliability.Observe(RunQuickIrcOperActionAsync(net, net.CaptureLiveSessionGeneration(), async () => await net.Client.KLineAsync(mins.ToString(), mask, reason.ResultReason), "KLINE", true), "Nick Watch KLINE");
                }
                break;
            case "remove":
                // Removing a watched nick is saved at once, but the result of TrySaveProfiles is
                // ignored.
                net.StopNotifyWhenOnline(nick);
                ViewModel.TrySaveProfiles();
                break;
        }
    }

    /// <summary>
    /// Picks between the dashboard overlay and the activity log for the notify buffer. Moving to a
    /// different buffer that is a notify buffer resets to the dashboard, while refreshing the same
    /// buffer keeps the chosen mode.
    /// </summary>
    private void RefreshNotifyWatchView()
    {
        var buffer = ViewModel.ActiveBuffer;
        var isWatchView = buffer != null && buffer.Kind == BufferKind.Notify;
        if (!ReferenceEquals(_lastNotifyWatchBuffer, buffer))
        {
            _lastNotifyWatchBuffer = buffer;
            if (isWatchView)
                _notifyWatchActivityLog = false;
        }

        // The embedded panel is created lazily, once, and then reused on later visits.
        if (isWatchView && !_notifyWatchActivityLog && _embeddedNickWatchDashboard is null)
        {
            _embeddedNickWatchDashboard = new NickWatchDashboardPanel(
                networks: () => ViewModel.NetworkGroups.SelectMany(g => g.Networks).ToArray(),
                action: NickWatchDashboardAction);
            NotifyWatchDashboardContent.Content = _embeddedNickWatchDashboard;
        }

        // The overlay and the back button are mutually exclusive, and both collapse outside a
        // notify buffer. For example, a notify buffer in log mode collapses the overlay and shows
        // the back button.
        NotifyWatchDashboardOverlay.Visibility = isWatchView && !_notifyWatchActivityLog ? Visibility.Visible : Visibility.Collapsed;
        NotifyBackToWatchButton.Visibility = isWatchView && _notifyWatchActivityLog ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Both toggles only set the mode and redraw through RefreshNotifyWatchView.
    /// </summary>
    private void NotifyWatchedUsers_Click(object sender, RoutedEventArgs e)
    {
        _notifyWatchActivityLog = false;
        RefreshNotifyWatchView();
    }

    private void NotifyActivityLog_Click(object sender, RoutedEventArgs e)
    {
        _notifyWatchActivityLog = true;
        RefreshNotifyWatchView();
    }

    private void OperatorActionHistory_Click(object sender, RoutedEventArgs e)
    {
        new OperatorActionHistoryWindow { Owner = this }.Show();
    }

/// <summary>
/// Builds "ident@host" from trimmed parts. For example, ident "u" with host "h" gives "u@h", ident
/// alone gives "u", and a blank ident gives the trimmed host or an empty string.
/// </summary>
private static string BuildSenderHost(MessageLine line) => (line.SenderIdent?.Trim() ?? string.Empty) switch
    {
        var i when i.Length > 0 && !string.IsNullOrWhiteSpace(line.SenderHost) => i + "@" + line.SenderHost!.Trim(),
        var i when i.Length > 0 => i,
        _ => line.SenderHost?.Trim() ?? string.Empty
    };

    // Clipboard: never let a locked/busy Windows clipboard escape the UI gesture as an exception.
    private void TrySetClipboard(string text, string description = "text")
    {
        // Blank text is skipped, so the clipboard keeps whatever it held before.
        if (string.IsNullOrWhiteSpace(text)) return;
        try { ClipboardReliability.SetText(text); }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"TorreTia could not copy the {description} to the clipboard.\n\n{ex.Message}", "Copy Failed",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Formatting codes are stripped first. Time "12:01", sender "n" and text "hi" give "[12:01]
    /// &lt;n&gt; hi", and with no sender it gives "[12:01] hi". TrimEnd drops the trailing space
    /// left by an empty body.
    /// </summary>
    private void CopyMessageWithTimestamp(MessageLine line)
    {
        var body = MircTextFormatter.StripFormatting(line.Text);
        var senderPart = string.IsNullOrWhiteSpace(line.Sender) ? string.Empty : $" <{line.Sender}>";
        TrySetClipboard($"[{line.TimeLabel}]{senderPart} {body}".TrimEnd(), "message");
    }

    private void MessageDisplay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The suppress flag is one-shot: the first mouse-up consumes it and clears it.
        if (_suppressTranscriptFocusOnMouseUp)
        {
            _suppressTranscriptFocusOnMouseUp = false;
            return;
        }

        // Transcript selection should not steal typing focus. If the user just made a mouse selection,
        // keep the selected transcript highlight visible and leave focus where they clicked. Otherwise a
        // plain click/focus release returns to the composer so typing always has a home.
        if (!MessageDisplay.Selection.IsEmpty)
            return;

        // Both the element focus and the keyboard focus are set so that typing goes straight to
        // the composer.
        InputBox.Focus();
        Keyboard.Focus(InputBox);
    }

    private void MessageDisplay_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        MessageLine? clickedLine = null;
        string? nick = null;
        var nickFromInlineSpan = false;
        // snapToText returns the nearest text position, so a click between glyphs still resolves
        // to an element.
        var hit = MessageDisplay.GetPositionFromPoint(e.GetPosition(MessageDisplay), snapToText: true);
        if (hit is not null)
        {
            // Climbs ancestors until a tag is found, so the nearest tagged element wins. On a
            // single element an inline user marker beats a sender marker, which beats a link,
            // which beats a bare line.
            DependencyObject? node = hit.Parent;
            while (node is not null)
            {
                if (node is FrameworkContentElement fce && fce.Tag is MircText.InlineUserMarker inlineMarker)
                {
                    clickedLine = inlineMarker.Line;
                    nick = inlineMarker.Nick;
                    nickFromInlineSpan = true;
                    break;
                }
                if (node is FrameworkContentElement fcs && fcs.Tag is MircText.SenderMarker senderMarker)
                {
                    clickedLine = senderMarker.Line;
                    nick = senderMarker.Line.Sender;
                    break;
                }
                if (node is FrameworkContentElement fcl && fcl.Tag is MircText.LinkTag link)
                {
                    clickedLine = link.Line;
                    break;
                }
                if (node is FrameworkContentElement container && container.Tag is MessageLine line)
                {
                    clickedLine = line;
                    break;
                }
                // Content elements are climbed through Parent; anything else goes through the
                // logical tree, which stops at the root with null.
                node = node is FrameworkContentElement child ? child.Parent : LogicalTreeHelper.GetParent(node);
            }
        }

        var buf = ViewModel.ActiveBuffer;
        // With no active buffer the event is left unhandled, so default right-click handling still
        // runs.
        if (buf is null) return;

        // No nick was found. Channels get the channel menu when ShowChannelMenu reports that it
        // showed one; queries get a built menu. Any other case returns unhandled.
        if (string.IsNullOrWhiteSpace(nick))
        {
            if (buf.Kind == BufferKind.Channel && ShowChannelMenu(buf, MessageDisplay, clickedLine))
            {
                e.Handled = true;
                return;
            }

            // Empty space in a private conversation still belongs to the person being messaged.
            if (buf.Kind == BufferKind.Query)
            {
                // Missing style resources leave the items and the menu with their default look
                // instead of failing.
                var buildItemStyle = Application.Current.Resources["MossMenuItemStyle"] as Style;
                var queryMenu = new ContextMenu { PlacementTarget = MessageDisplay, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
                if (Application.Current.Resources["MossContextMenuStyle"] is Style querySurfaceStyle) queryMenu.Style = querySurfaceStyle;
                var userNote = new MenuItem { Header = "User Details / Notes..." };
                if (buildItemStyle is not null) userNote.Style = buildItemStyle;
                // The note dialog is keyed by the profile host and the query's name.
                userNote.Click += (_, _) =>
                    new UserNoteWindow(buf.Network.Profile.Host, buf.Name, buf.Network) { Owner = this }.ShowDialog();
                queryMenu.Items.Add(userNote);
                var openCard = new MenuItem { Header = "User Card..." };
                if (buildItemStyle is not null) openCard.Style = buildItemStyle;
                openCard.Click += (_, _) => new UserHistoryWindow(buf.Network, buf.Name) { Owner = this }.Show();
                queryMenu.Items.Add(openCard);
                var searchThis = new MenuItem { Header = "Search this conversation..." };
                if (buildItemStyle is not null) searchThis.Style = buildItemStyle;
                searchThis.Click += (_, _) => new MessageSearchWindow(ViewModel, buf.Network.Profile.Name, buf.Name) { Owner = this }.Show();
                queryMenu.Items.Add(searchThis);
                AddFunAddonsMenu(queryMenu, buf.Network, buf, buildItemStyle);
                // Custom popups are requested with the "pm" context and the query partner's name.
                AddCustomPopupMenus(queryMenu, buf.Network, buf, "pm", buf.Name, null, buildItemStyle);
                AddBookmarkItems(queryMenu, buf, clickedLine);
                AddCopyItems(queryMenu, clickedLine);
                AddQuoteReplyItems(queryMenu, buf, clickedLine);
                if (queryMenu.Items.Count > 0)
                {
                    e.Handled = true;
                    queryMenu.IsOpen = true;
                }
            }
            return;
        }

        // Once a nick is found the event is always marked handled, so only this menu opens.
        e.Handled = true;

        var channelName = buf.Kind == BufferKind.Channel ? buf.Name : null;

        // Ignore only applies to users we know are in the current channel. A Nick Watch
        // row, recent-join row, or replayed old line may carry a nick but not prove
        // membership; do not turn those contexts into an ignore/private-ignore menu.
        if (nickFromInlineSpan && channelName is not null &&
            !buf.Network.Client.TryGetChannelUserState(channelName, nick, out _))
        {
            channelName = null;
        }
        // The person menu is built with the "nicktext" context; a null channel name gives it no
        // channel to act on.
        var menu = BuildPersonMenu(buf.Network, nick, buf, channelName, MessageDisplay, "nicktext");
        AddBookmarkItems(menu, buf, clickedLine);

        // Details goes to the top after the bookmark items. Copy items then go above it, giving
        // the order Copy, Copy Message, separator, Message Details, bookmark items, separator,
        // then the person items.
        if (clickedLine is not null)
        {
            var details = new MenuItem { Header = "Message Details..." };
            if (Application.Current.Resources["MossMenuItemStyle"] is Style detailsStyle) details.Style = detailsStyle;
            details.Click += (_, _) => new MessageDetailsWindow(buf, clickedLine) { Owner = this }.ShowDialog();
            menu.Items.Insert(0, details);
        }

        AddCopyItems(menu, clickedLine);
        AddQuoteReplyItems(menu, buf, clickedLine);
        AddThreadItems(menu, buf, clickedLine);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Puts bookmark items at the top of the menu, and does nothing when no line was clicked. A
    /// bookmarked line gets one item and a separator at index 1; otherwise it gets two items and a
    /// separator at index 2.
    /// </summary>
    private void AddBookmarkItems(ContextMenu menu, BufferViewModel buffer, MessageLine? clickedLine)
    {
        if (clickedLine is null) return;
        var itemStyle = Application.Current.Resources["MossMenuItemStyle"] as Style;
        var separatorStyle = Application.Current.Resources["MossSeparatorStyle"] as Style;

        MenuItem MakeItem(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            if (itemStyle is not null) item.Style = itemStyle;
            item.Click += (_, _) => action();
            return item;
        }

        var bookmarked = ConversationBookmarkService.IsBookmarked(buffer, clickedLine);
        if (bookmarked)
        {
            menu.Items.Insert(0, MakeItem("Remove Bookmark", () => ToggleBookmark(buffer, clickedLine)));
        }
        else
        {
            menu.Items.Insert(0, MakeItem("Bookmark Message", () => ToggleBookmark(buffer, clickedLine)));
            menu.Items.Insert(1, MakeItem("Bookmark with Note...", () =>
            {
                // The note dialog opens only when Toggle reports true and hands back the bookmark.
                if (ConversationBookmarkService.Toggle(buffer, clickedLine, out var bookmark))
                    AddBookmarkNote(bookmark);
            }));
        }
        var separator = new Separator();
        if (separatorStyle is not null) separator.Style = separatorStyle;
        menu.Items.Insert(bookmarked ? 1 : 2, separator);
    }

    /// <summary>
    /// Puts Copy (when there is a selection) and Copy Message (when a line was clicked) at the top.
    /// insertAt counts what was added, so a separator follows only when at least one item went in.
    /// </summary>
    private void AddCopyItems(ContextMenu menu, MessageLine? clickedLine)
    {
        var itemStyle = Application.Current.Resources["MossMenuItemStyle"] as Style;
        var separatorStyle = Application.Current.Resources["MossSeparatorStyle"] as Style;
        var insertAt = 0;

        if (!MessageDisplay.Selection.IsEmpty)
        {
            var copySelected = new MenuItem { Header = "Copy" };
            if (itemStyle is not null) copySelected.Style = itemStyle;
            copySelected.Click += (_, _) =>
            {
                // Copy failures from the transcript's own selection copy are reported in a dialog
                // rather than thrown.
                try { MessageDisplay.Copy(); }
                catch (Exception ex) { MessageBox.Show(this, $"TorreTia could not copy the selected text.\n\n{ex.Message}", "Copy Failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            menu.Items.Insert(insertAt++, copySelected);
        }

        if (clickedLine is not null)
        {
            var copyLine = new MenuItem { Header = "Copy Message" };
            if (itemStyle is not null) copyLine.Style = itemStyle;
            // Copies the raw line text with formatting codes left in, unlike
            // CopyMessageWithTimestamp.
            copyLine.Click += (_, _) => TrySetClipboard(clickedLine.Text, "message");
            menu.Items.Insert(insertAt++, copyLine);
        }

        if (insertAt > 0)
        {
            var separator = new Separator();
            if (separatorStyle is not null) separator.Style = separatorStyle;
            menu.Items.Insert(insertAt, separator);
        }
    }

    // ---- In-parent client peek -----------------------------------------------
    // Popped-out transcript windows live in the same WPF process. This bridge
    // lets a torn-off window find the parent network row and read shared
    // notes / recognised aliases through the same services.
    private NetworkViewModel? FindPeekNetwork(string? networkName, string? networkHost)
    {
        // Resolves in three passes, each taking the first network in group order: profile name
        // plus host, then the server-reported network name plus host, then host alone. All
        // comparisons ignore case, and a null host matches only a null host.
        var nets = ViewModel.NetworkGroups.SelectMany(g => g.Networks).ToList();
        if (!string.IsNullOrWhiteSpace(networkName))
        {
            var named = nets.FirstOrDefault(n =>
                string.Equals(n.Profile.Name, networkName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(n.Profile.Host, networkHost, StringComparison.OrdinalIgnoreCase));
            if (named is not null)
                return named;
            // Handles windows that carry the server's network name; for example, a profile named
            // "A" whose server reports "B" is still found when asked for "B".
            named = nets.FirstOrDefault(n =>
                string.Equals(n.Client.NetworkName, networkName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(n.Profile.Host, networkHost, StringComparison.OrdinalIgnoreCase));
            if (named is not null)
                return named;
        }
        return nets.FirstOrDefault(n => string.Equals(n.Profile.Host, networkHost, StringComparison.OrdinalIgnoreCase));
    }

    public string? PeekPeopleNetworkKey(string? networkName, string? networkHost)
    {
        var net = FindPeekNetwork(networkName, networkHost);
        // When no network matches, the raw host is returned as the key.
        return net is not null ? UserNotesService.NetworkKey(net.Profile) : networkHost;
    }

    public string? PeekAliasSummary(string? networkName, string? networkHost, string nick, string? ident, string? host)
    {
        var net = FindPeekNetwork(networkName, networkHost);
        // Without a host there is no identity key, so no summary is given.
        if (net is null || string.IsNullOrWhiteSpace(host))
            return null;
        var key = NetworkViewModel.AliasTrackerIdentityKey(ident, host);
        if (!net.Profile.KnownAliases.TryGetValue(key, out var names))
            return null;
        // The current nick and blank entries are dropped, and duplicates are removed without
        // regard to case.
        var shown = names.Where(a => !string.IsNullOrWhiteSpace(a) && !a.Equals(nick, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (shown.Count == 0)
            return null;
        // More than six names are cut to six plus a count, so nine names show six followed by " …
        // (+3)".
        if (shown.Count > 6)
            return string.Join(", ", shown.Take(6)) + $" … (+{shown.Count - 6})";
        return string.Join(", ", shown);
    }

    public void PeekOpenPrivateMessage(string? networkName, string? networkHost, string nick)
    {
        var net = FindPeekNetwork(networkName, networkHost);
        // Blank nicks and nicks the network knows as server identities are ignored, so no query
        // buffer is created for them.
        if (net is null || string.IsNullOrWhiteSpace(nick) || net.IsKnownServerIdentity(nick))
            return;
        ViewModel.InfoNetwork = null;
        ViewModel.InfoGroup = null;
        ViewModel.ActiveBuffer = net.GetOrCreateBuffer(nick, BufferKind.Query);
        InputBox.Focus();
    }

    /// <summary>
    /// Returns false when nothing opened, which lets the calling window fall back to its own
    /// handling.
    /// </summary>
    public bool TryOpenUserCard(string? networkName, string? networkHost, string nick)
    {
        var net = FindPeekNetwork(networkName, networkHost);
        if (net is null || string.IsNullOrWhiteSpace(nick) || net.IsKnownServerIdentity(nick))
            return false;
        new UserHistoryWindow(net, nick) { Owner = this }.Show();
        return true;
    }

    /// <summary>
    /// Both watch checks return false when the network cannot be resolved or the nick is blank.
    /// </summary>
    public bool PeekIsWatchingGlobally(string? networkName, string? networkHost, string nick)
    {
        var net = FindPeekNetwork(networkName, networkHost);
        return net is not null && !string.IsNullOrWhiteSpace(nick) && net.IsWatchingForOnlineGlobally(nick);
    }

    public bool PeekIsWatchingLocally(string? networkName, string? networkHost, string nick)
    {
        var net = FindPeekNetwork(networkName, networkHost);
        return net is not null && !string.IsNullOrWhiteSpace(nick) && net.IsWatchingForOnlineLocally(nick);
    }
}
