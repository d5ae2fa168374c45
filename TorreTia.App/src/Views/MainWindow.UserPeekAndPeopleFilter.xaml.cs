/*
 * Drives the user-peek cards and the people sidebar of the main window. Peek methods take a
 * network name or host plus a nick, find the matching network, and then toggle an online watch,
 * open a note dialog, or pick the channel-user record with the most identity detail. Pinned peek
 * popups open from message lines or nick list clicks; all three openers share _pinnedUserPeekPopup
 * and _pinnedUserPeekItem, close any earlier popup first, and clear those fields on Closed only if
 * the popup is still the current one. Search typing restarts a debounce timer, while filter and
 * grouping changes call ApplyPeopleFilter at once, which sets grouping, filter and count. Key and
 * right-click handlers on the nick list add copy, letter jump and a context menu.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using TorreTia.Core;
using System.Windows.Shell;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Scripting;
using WpfPoint = System.Windows.Point;
using Path = System.IO.Path;

namespace TorreTia.App.Views;

public partial class MainWindow
{
    /// <summary>
    /// Acts as a three-way switch on the watch state of a nick, and runs only one branch per call.
    /// </summary>
    public void PeekToggleNickWatch(string networkName, string networkHost, string nick)
    {
        var network = FindPeekNetwork(networkName, networkHost);
        // Nothing happens when no network matches, the nick is blank, or the nick is one of the
        // network's own server identities.
        if (network == null || string.IsNullOrWhiteSpace(nick) || network.IsKnownServerIdentity(nick))
            return;

        // A global watch is not changed here; the user lists for all networks are opened with this
        // nick instead, and the local checks below are skipped.
        if (network.IsWatchingForOnlineGlobally(nick))
        {
            OpenUserListsForAllNetworks(2, nick);
            return;
        }

        // A local watch is removed. Only a nick with neither kind of watch falls through to
        // NotifyWhenOnline below.
        if (network.IsWatchingForOnlineLocally(nick))
        {
            network.StopNotifyWhenOnline(nick);
            return;
        }

        network.NotifyWhenOnline(nick);
    }

    /// <summary>
    /// The note is keyed by host and nick, so a blank value for either one opens nothing.
    /// </summary>
    public void PeekEditNoteLocalTime(string networkName, string networkHost, string nick)
    {
        if (string.IsNullOrWhiteSpace(networkHost) || string.IsNullOrWhiteSpace(nick))
            return;

        // The lookup result is passed to the dialog as is, so it can be null when no network
        // matches the name or host.
        var owner = FindPeekNetwork(networkName, networkHost);
        var dialog = new UserNoteWindow(networkHost, nick, owner)
        {
            Owner = this
        };
        // ShowDialog is modal and blocks this handler until the note window is closed.
        dialog.ShowDialog();
    }

    /// <summary>
    /// Builds the ident, host and account for a nick from live per-channel state, not from anything
    /// the caller passes in.
    /// </summary>
    public (string? UserName, string? Host, string? AccountName) PeekResolveLiveIdentity(string? networkName, string? networkHost, string? nick)
    {
        if (string.IsNullOrWhiteSpace(nick))
            return (null, null, null);

        // Takes the first network, across all groups, whose name or host matches
        // case-insensitively; either value on its own is enough.
        var network = ViewModel.NetworkGroups
            .SelectMany(g => g.Networks)
            .FirstOrDefault(n =>
                (!string.IsNullOrWhiteSpace(networkName) && string.Equals(n.Profile.Name, networkName, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(networkHost) && string.Equals(n.Profile.Host, networkHost, StringComparison.OrdinalIgnoreCase)));
        if (network == null)
            return (null, null, null);

        ChannelUser? best = null;
        var bestScore = -1;
        foreach (var channel in network.Client.Channels.Values)
        {
            if (!network.Client.TryGetChannelUserState(channel.Name, nick, out var user))
                continue;

            // Weights the fields as 1 for user, 2 for host and 1 for account, so the maximum is 4.
            // For example, a record with only a host scores 2 and loses to one with user and host,
            // which scores 3.
            var score = (string.IsNullOrWhiteSpace(user.User) ? 0 : 1)
                      + (string.IsNullOrWhiteSpace(user.Host) ? 0 : 2)
                      + (string.IsNullOrWhiteSpace(user.Account) ? 0 : 1);

            // The comparison is strict, so on a tie the record from the channel enumerated first
            // is kept.
            if (score <= bestScore)
                continue;

            best = user;
            bestScore = score;

            // A score of 4 means every field is present, so no later channel can do better.
            if (score == 4)
                break;
        }

        // Because bestScore starts at -1, even a record scoring 0 wins, and its blank fields are
        // returned. Nulls come back only when the nick is in none of the network's channels.
        return best == null
            ? (null, null, null)
            : (best.User, best.Host, best.Account);
    }

    /// <summary>
    /// Pins a card for the sender of a message line at the mouse point, offset 12 right and 8 down
    /// from MessageDisplay.
    /// </summary>
    private void OpenPinnedUserPeekForMessage(MessageLine line)
    {
        if (string.IsNullOrWhiteSpace(line.NetworkHost) || string.IsNullOrWhiteSpace(line.Sender))
            return;

        // Only one pinned card exists at a time, so any earlier one is closed before this one is
        // built.
        ClosePinnedUserPeek();

        // The variable is declared first so the close callback passed to CreateCard can capture it
        // while the popup is still being built.
        Popup? popup = null;
        popup = new Popup
        {
            PlacementTarget = MessageDisplay,
            Placement = PlacementMode.MousePoint,
            HorizontalOffset = 12,
            VerticalOffset = 8,
            AllowsTransparency = true,
            StaysOpen = true,
            PopupAnimation = PopupAnimation.Fade,
            Child = TorreTia.App.Services.UserPeekToolTipFactory.CreateCard(
                line.NetworkName,
                line.NetworkHost,
                line.Sender,
                line.SenderIdent,
                line.SenderHost,
                line.SenderAccount,
                line.SenderRankSymbol,
                line.SenderWasAway,
                line.SenderWasWatched,
                true,
                () =>
                {
                    // Setting IsOpen to false raises Closed, and the handler below then clears the
                    // shared fields.
                    if (popup != null)
                        popup.IsOpen = false;
                })
        };

        // This card belongs to no nick list item, so the tooltip suppression in
        // NickListItem_ToolTipOpening does not apply to it.
        _pinnedUserPeekItem = null;
        _pinnedUserPeekPopup = popup;
        popup.Closed += (_, __) =>
        {
            // An older popup that closes late must not clear the fields of a newer popup that has
            // already replaced it.
            if (!ReferenceEquals(_pinnedUserPeekPopup, popup))
                return;
            _pinnedUserPeekPopup = null;
            _pinnedUserPeekItem = null;
        };

        popup.IsOpen = true;
    }

    /// <summary>
    /// Same flow as the sender card, but for a nick mentioned inside the message, built from the
    /// line's inline-user fields.
    /// </summary>
    private void OpenPinnedUserPeekForInlineUser(MessageLine line, string nick)
    {
        if (string.IsNullOrWhiteSpace(line.NetworkHost) || string.IsNullOrWhiteSpace(nick))
            return;

        ClosePinnedUserPeek();

        Popup? popup = null;
        popup = new Popup
        {
            PlacementTarget = MessageDisplay,
            Placement = PlacementMode.MousePoint,
            HorizontalOffset = 12,
            VerticalOffset = 8,
            AllowsTransparency = true,
            StaysOpen = true,
            PopupAnimation = PopupAnimation.Fade,
            Child = TorreTia.App.Services.UserPeekToolTipFactory.CreateCard(
                line.NetworkName,
                line.NetworkHost,
                nick,
                line.InlineUserIdent,
                line.InlineUserHost,
                line.InlineUserAccount,
                null,
                line.InlineUserWasAway,
                line.InlineUserWasWatched,
                true,
                () =>
                {
                    if (popup != null)
                        popup.IsOpen = false;
                })
        };

        _pinnedUserPeekItem = null;
        _pinnedUserPeekPopup = popup;
        popup.Closed += (_, __) =>
        {
            if (!ReferenceEquals(_pinnedUserPeekPopup, popup))
                return;
            _pinnedUserPeekPopup = null;
            _pinnedUserPeekItem = null;
        };

        popup.IsOpen = true;
    }

    /// <summary>
    /// Rebuilds the hover tooltip each time it opens, so it shows the entry's current state.
    /// </summary>
    private void NickListItem_ToolTipOpening(object sender, ToolTipEventArgs e)
    {
        if (sender is not ListBoxItem { DataContext: NickEntry entry } item)
            return;

        // Cancelling the tooltip while this item's pinned card is open keeps two cards from
        // overlapping.
        if (ReferenceEquals(item, _pinnedUserPeekItem) && _pinnedUserPeekPopup?.IsOpen == true)
        {
            e.Handled = true;
            return;
        }

        var host = ViewModel.ActiveBuffer?.Network.Profile.Host;
        if (string.IsNullOrWhiteSpace(host))
            return;

        item.ToolTip = TorreTia.App.Services.UserPeekToolTipFactory.Create(ViewModel.ActiveBuffer!.Network.Profile.Name, host, entry, false);
    }

    /// <summary>
    /// A left click pins a card to the left of the item. The hover tooltip is closed first so only
    /// the card remains visible.
    /// </summary>
    private void NickListItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBoxItem { DataContext: NickEntry entry } item)
            return;

        var host = ViewModel.ActiveBuffer?.Network.Profile.Host;
        if (string.IsNullOrWhiteSpace(host))
            return;

        ClosePinnedUserPeek();

        if (item.ToolTip is System.Windows.Controls.ToolTip tip)
            tip.IsOpen = false;

        Popup? popup = null;
        popup = new Popup
        {
            PlacementTarget = item,
            Placement = PlacementMode.Left,
            HorizontalOffset = -8,
            VerticalOffset = 0,
            AllowsTransparency = true,
            StaysOpen = true,
            PopupAnimation = PopupAnimation.Fade,
            Child = TorreTia.App.Services.UserPeekToolTipFactory.CreateCard(ViewModel.ActiveBuffer!.Network.Profile.Name, host, entry, true, () =>
            {
                if (popup != null)
                    popup.IsOpen = false;
            })
        };

        // Remembering the item lets the tooltip handler recognise it while the card stays open.
        _pinnedUserPeekItem = item;
        _pinnedUserPeekPopup = popup;
        popup.Closed += (_, __) =>
        {
            if (!ReferenceEquals(_pinnedUserPeekPopup, popup))
                return;
            _pinnedUserPeekPopup = null;
            _pinnedUserPeekItem = null;
        };

        popup.IsOpen = true;
    }

    /// <summary>
    /// Preview events tunnel from the window down, so this close runs before the nick list item's
    /// own preview handler opens a new card.
    /// </summary>
    private void MainWindow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ClosePinnedUserPeek();
    }

    /// <summary>
    /// Works when nothing is pinned and leaves both fields null.
    /// </summary>
    private void ClosePinnedUserPeek()
    {
        if (_pinnedUserPeekPopup != null)
            _pinnedUserPeekPopup.IsOpen = false;
        _pinnedUserPeekPopup = null;
        _pinnedUserPeekItem = null;
    }

    private void PeopleSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Stopping and then starting restarts the interval, so the timer only fires after a pause
        // in typing.
        _peopleSearchDebounceTimer.Stop();
        _peopleSearchDebounceTimer.Start();
    }

    private void PeopleFilterBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any pending debounced search is dropped because the filter is applied right away with
        // the current text.
        _peopleSearchDebounceTimer.Stop();
        ApplyPeopleFilter();
    }

    private void PeopleGroupBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The choice is kept in the settings, where ApplyPeopleFilter reads it.
        AppSettings.Instance.NickListGrouping = (PeopleGroupBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "None";
        AppSettings.Instance.TrySave();
        _peopleSearchDebounceTimer.Stop();
        ApplyPeopleFilter();
    }

    private void PeopleSearchClear_Click(object sender, RoutedEventArgs e)
    {
        // Setting Text raises TextChanged, so clearing the box goes through the debounce path like
        // typing does.
        PeopleSearchBox.Text = "";
        PeopleSearchBox.Focus();
    }

    private void PeopleUsers_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Coalesce: users list changes rapidly during NAMES replies / status banner floods.
        // One refresh per dispatcher tick is plenty for a count label.
        if (_peopleFilterRefreshQueued) return;
        // The flag is reset inside the callback before counting, so changes that arrive during the
        // update queue one more refresh.
        _peopleFilterRefreshQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _peopleFilterRefreshQueued = false;
            UpdatePeopleFilterCount();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void UpdatePeopleFilterCount()
    {
        // Returns early while any of these named controls is still null.
        if (PeopleFilterCount == null || NickList == null || PeopleSearchBox == null || PeopleFilterBox == null)
            return;

        var search = (PeopleSearchBox.Text ?? "").Trim();
        var filterTag = (PeopleFilterBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "All";

        // NickList.Items.Count reflects the CVS-filtered view, so it's the visible sidebar population
        var visible = NickList.Items.Count;
        // Show "{visible}/{total}" while a filter or search is active. When the filter is "All"
        // and no search is typed, the two are identical and we just show the single number.
        var total = ViewModel?.ActiveBuffer?.Users.Count ?? visible;

        // With 40 users and the Away filter showing 5, the label reads 5/40. With no filter and no
        // search it reads 40. A search that matches everyone still reads 40/40.
        PeopleFilterCount.Text = (visible == total && search.Length == 0 && filterTag == "All")
            ? $"{total}"
            : $"{visible}/{total}";
    }

    private void ApplyPeopleFilter()
    {
        // Also exits quietly when any of these controls is still null.
        if (NickList == null || PeopleSearchBox == null || PeopleFilterBox == null) return;

        // People moved between sidebar tabs can momentarily leave NickList detached
        // while the inactive tab is being hydrated. Do not restamp the count as 0/total then.
        if (NickList.ItemsSource == null)
        {
            if (PeopleFilterCount != null) PeopleFilterCount.Text = "";
            return;
        }

        var search = (PeopleSearchBox.Text ?? "").Trim();
        var filterTag = (PeopleFilterBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "All";

        // The default view is the one NickList displays, so the grouping and filter set on it
        // change the sidebar directly.
        var view = CollectionViewSource.GetDefaultView(NickList.ItemsSource);
        if (view == null) return;

        // Re-apply grouping descriptions when the grouping mode changed. Done inside
        // ApplyPeopleFilter (next to Filter + Refresh) so the sidebar reflects both the
        // user's Grouping selection AND the current Filter without an extra refresh.
        var wantStatus = string.Equals(TorreTia.App.Services.AppSettings.Instance.NickListGrouping, "Status", StringComparison.OrdinalIgnoreCase);
        // haveStatus is true only for exactly one description on StatusGroup. Extra descriptions
        // also force a rebuild, and then only the wanted one is added back.
        var haveStatus = view.GroupDescriptions.Count == 1
                      && view.GroupDescriptions[0] is PropertyGroupDescription pgd
                      && string.Equals(pgd.PropertyName, "StatusGroup", StringComparison.Ordinal);
        if (wantStatus != haveStatus || view.GroupDescriptions.Count > 1)
        {
            view.GroupDescriptions.Clear();
            if (wantStatus)
                view.GroupDescriptions.Add(new PropertyGroupDescription("StatusGroup"));
        }

        // search and filterTag are captured at this call, so later text or selection changes need
        // another ApplyPeopleFilter to take effect.
        view.Filter = item =>
        {
            if (item is not NickEntry n) return false;
            // Away users get the prefix A in place of their rank. An away operator therefore fails
            // WithO, and the rank filters only see present users.
            var prefix = n.IsAway ? "A" : (string.IsNullOrEmpty(n.Rank) ? "" : n.Rank);
            var tags = string.Join(",", n.StatusTags);

            // Mods use a + prefix to filter by any status-marker tag: +devoice, +watched, +away
            if (search.StartsWith("+"))
            {
                // A plus-sign search ignores the dropdown filter. An unknown name such as +foo, or
                // a lone +, matches nobody.
                var filterTagName = search[1..].ToLower();
                return filterTagName == "devoice" && n.IsDevoiced
                    || filterTagName == "watched" && n.IsWatched
                    || filterTagName == "away" && n.IsAway;
            }

            // Plain search is a case-insensitive substring match on nick, user, host or realname;
            // a null field counts as no match.
            var searchOk = string.IsNullOrEmpty(search)
                || (n.Nick?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
                || (n.User?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
                || (n.Host?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
                || (n.Realname?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false);

            // Status tags are joined with commas and searched for marker symbols. Any tag not
            // listed, All included, lets every entry through.
            var filterOk = filterTag switch
            {
                "WithO" => prefix == "@",
                "WithV" => prefix == "+",
                "WithOv" => prefix == "@" || prefix == "+",
                "WithP" => prefix == "%",
                "WithQ" => prefix == "~",
                "WithH" => prefix == "h" || prefix == "H",
                "WithSteward" => tags.Contains("🛡"),
                "WithSteward2" => tags.Contains("🛡"),  // was Janitor, collapsed to Steward
                "WithPolice" => tags.Contains("👮"),
                "WithHelpop" => tags.Contains("ℹ"),
                "WithService" => tags.Contains("⚙"),
                "WithAv" => tags.Contains("☑"),
                // Recognized user: anything better than the plain "user" identity on the live MODE
                // line. Covers staff titles (Staff/Root/Manager/Admin/Owner/Dev/Steward/Helper) and
                // non-canon operator-visible titles (Builder/Moderator/VIP). The single rule the
                // app uses everywhere is: explicit identity title (other than "user") = recognized,
                // regardless of where it sits in the hierarchy.
                "WithRecognized" => !string.IsNullOrEmpty(n.StatusLabel)
                                    && !string.Equals(n.StatusLabel, "user", StringComparison.OrdinalIgnoreCase),
                "WithBanned" => tags.Contains("🚫") || n.IsBanned,
                "WithMuted" => tags.Contains("🔇") || n.IsMuted,
                "WithDevoice" => n.IsDevoiced,
                "WithWatched" => n.IsWatched,
                "WithTor" => n.FingerprintEntries.Any(e => string.Equals(e.Source, "Tor Scan (Moss)", StringComparison.OrdinalIgnoreCase)),
                "WithVpn" => n.FingerprintEntries.Any(e => string.Equals(e.Source, "VPN Scan (Moss)", StringComparison.OrdinalIgnoreCase)),
                "WithCensored" => n.FingerprintEntries.Any(e => string.Equals(e.Source, "Internet Censorship Scan (Moss)", StringComparison.OrdinalIgnoreCase)),
                "Away" => n.IsAway,
                "Active" => !n.IsAway,
                _ => true
            };

            return searchOk && filterOk;
        };
        view.Refresh();

        // The count is taken after Refresh so that NickList.Items.Count reflects the new filter.
        UpdatePeopleFilterCount();
    }

    private void NickList_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Ctrl+C on the nicklist copies the selected nickname to the clipboard.
        // Do this before the letter-jump handler so Ctrl+C doesn't get swallowed.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.C)
        {
            if (NickList.SelectedItem is NickEntry entry && !string.IsNullOrWhiteSpace(entry.Nick))
            {
                ClipboardReliability.TrySetText(this, entry.Nick, "the nickname", "Copy Failed");
                e.Handled = true;
            }
            return;
        }

        // Letter jump works only with no modifier, so shortcuts using Shift, Alt or Control pass
        // through.
        if (Keyboard.Modifiers != ModifierKeys.None)
            return;

        // Maps A to Z and the top-row digits to lower-case characters; other keys, including the
        // numpad, map to the null character and are ignored.
        var ch = e.Key switch
        {
            >= Key.A and <= Key.Z => (char)('a' + (e.Key - Key.A)),
            >= Key.D0 and <= Key.D9 => (char)('0' + (e.Key - Key.D0)),
            _ => '\0'
        };

        if (ch == '\0')
            return;

        if (ViewModel.ActiveBuffer == null)
            return;

        var users = NickList.Items.Cast<NickEntry>().ToList();
        if (users.Count == 0)
            return;

        var currentIdx = NickList.SelectedIndex;
        // The search wraps around starting after the selection. With 5 users and index 3 selected
        // it checks 4, 0, 1, 2 and 3. With nothing selected the index is -1, so the search starts
        // at 0.
        for (int i = 1; i <= users.Count; i++)
        {
            int idx = (currentIdx + i) % users.Count;
            if (users[idx].Nick.StartsWith(ch.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                NickList.SelectedIndex = idx;
                NickList.ScrollIntoView(users[idx]);
                e.Handled = true;
                break;
            }
        }
    }

    private void NickList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Hit-tests the realized containers by hand, because the right click has not selected an
        // item yet.
        var pos = e.GetPosition(NickList);
        ListBoxItem? container = null;
        foreach (var item in NickList.Items)
        {
            // Items without a generated container are skipped, so only realized items can be hit.
            if (NickList.ItemContainerGenerator.ContainerFromItem(item) is not ListBoxItem lbi) continue;
            if (!lbi.IsVisible) continue;
            WpfPoint topLeft;
            // Containers that cannot be mapped into the NickList's coordinates are skipped instead
            // of ending the search.
            try { topLeft = lbi.TranslatePoint(new WpfPoint(0, 0), NickList); } catch { continue; }
            var bounds = new System.Windows.Rect(topLeft, lbi.RenderSize);
            if (bounds.Contains(pos)) { container = lbi; break; }
        }
        if (container?.DataContext is not NickEntry entry) return;
        var buffer = ViewModel.ActiveBuffer;
        // The person menu is only offered in channel buffers; elsewhere the click is left
        // unhandled.
        if (buffer == null || buffer.Kind != ViewModels.BufferKind.Channel) return;

        // Marking the event handled stops the right click from routing any further once the person
        // menu is shown.
        e.Handled = true;
        var menu = BuildPersonMenu(buffer.Network, entry.Nick, buffer, buffer.Name, container, scriptLocation: "nick");
        menu.IsOpen = true;
    }
}
