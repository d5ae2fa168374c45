/*
 * Builds the sidebar context menus for network groups and single connections, and carries out
 * their actions: bulk connect and disconnect, marking conversations read, expanding or collapsing
 * tree nodes, exporting and importing connection profiles, and moving a temporary connection into
 * a saved group. Each menu is built fresh when it opens, so whether an item is enabled reflects
 * the connection state at that moment. Changes to groups and profiles are persisted through
 * ViewModel.TrySaveProfiles. If saving fails, the in-memory change is kept and a note goes to the
 * network's server buffer or the error log. Export and import share _connectionProfileTransferCts:
 * while it is set, a new transfer is refused, and its token is linked to _windowLifetimeCts so
 * that closing the window cancels the transfer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Shell;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;
using TorreTia.Scripting;

namespace TorreTia.App.Views;

public partial class MainWindow
{
    private void ShowGroupMenu(NetworkGroupViewModel group, UIElement placementTarget)
    {
        Style? itemStyle = Application.Current.Resources["MossMenuItemStyle"] as Style;
        ContextMenu menu = new()
        {
            PlacementTarget = placementTarget,
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint
        };
        if (Application.Current.Resources["MossContextMenuStyle"] is Style menuStyle)
            menu.Style = menuStyle;

        // A network counts toward Connect all only when it is Disconnected. Any other state, such
        // as Connecting, Registering or Connected, counts toward Disconnect all. In a mixed group
        // both items are therefore enabled.
        bool canConnectAll = group.Networks.Any(n => n.State == ConnectionState.Disconnected);
        bool canDisconnectAll = group.Networks.Any(n => n.State != ConnectionState.Disconnected);
        menu.Items.Add(CreateMenuItem(group.IsExpanded ? "Collapse" : "Expand", () => SetGroupExpanded(group, !group.IsExpanded), true));
        // The item is disabled unless the group reports unread messages or mentions.
        menu.Items.Add(CreateMenuItem("Mark conversations read", () => MarkGroupConversationsRead(group), group.HasUnread || group.HasMentions));
        menu.Items.Add(CreateMenuItem("Network Overview...", () => new NetworkOverviewWindow(ViewModel, group) { Owner = this }.Show(), true));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Connect all", async () => await ConnectAllInGroupAsync(group), canConnectAll));
        menu.Items.Add(CreateMenuItem("Disconnect all", async () => await DisconnectAllInGroupAsync(group), canDisconnectAll));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Edit...", async () => await EditSelectedGroupAsync(), true));
        menu.Items.Add(CreateMenuItem("New...", async () => await AddGroupAsync(), true));
        menu.Items.Add(CreateMenuItem("Import connection...", () => ImportConnectionProfile(group), true));
        menu.Items.Add(CreateMenuItem("Remove", async () => await RemoveSelectedGroupAsync(), true));
        // Opening the menu places it at the mouse pointer, as set by the MousePoint placement
        // above.
        menu.IsOpen = true;
    }

    /// <summary>
    /// Starts the group's disconnected networks one at a time, with a 100 ms pause between
    /// attempts. Closing the window ends the loop quietly, because the catch filter swallows
    /// cancellation only once _windowLifetimeCts has been cancelled.
    /// </summary>
    private async Task ConnectAllInGroupAsync(NetworkGroupViewModel group)
    {
        try
        {
            // ToList takes a snapshot, so networks added to or removed from the group during the
            // awaits do not break the enumeration.
            foreach (NetworkViewModel net in group.Networks.Where(n => n.State == ConnectionState.Disconnected).ToList())
            {
                _windowLifetimeCts.Token.ThrowIfCancellationRequested();
                // A network removed from the group while earlier connects were awaited is skipped
                // rather than connected.
                if (!group.Networks.Contains(net))
                    continue;
                // An untouched starter profile gets a note in its server buffer instead of a
                // connection attempt.
                if (IsUntouchedStarterProfile(net.Profile))
                {
                    net.ServerBuffer.AddLine(MessageKind.System, "", "*** Set up this connection before using Connect all.");
                    continue;
                }
                // A profile with a blank host is skipped without any message.
                if (string.IsNullOrWhiteSpace(net.Profile.Host))
                    continue;
                // The note is written only when ConnectAsync returns false and the network is
                // still Disconnected. A false result with some other state leaves the buffer
                // unchanged.
                if (!await ViewModel.ConnectAsync(net) && net.State == ConnectionState.Disconnected)
                    net.ServerBuffer.AddLine(MessageKind.System, "", "*** Connect all skipped this network because another start owns it or the connection failed.");
                // The delay uses the window token, so closing the window interrupts the pause as
                // well as the loop.
                await Task.Delay(100, _windowLifetimeCts.Token);
            }
        }
        catch (OperationCanceledException) when (_windowLifetimeCts.IsCancellationRequested) { }
    }

    private async Task DisconnectAllInGroupAsync(NetworkGroupViewModel group)
    {
        // Snapshot of every network that is not Disconnected. An empty snapshot returns before the
        // confirmation prompt is shown.
        List<NetworkViewModel> networks = group.Networks.Where(n => n.State != ConnectionState.Disconnected).ToList();
        if (networks.Count == 0)
            return;
        // The prompt uses the plural only for counts other than one. For example, 1 gives
        // "Disconnect 1 connection in …" and 3 gives "Disconnect 3 connections in …".
        if (System.Windows.MessageBox.Show(this, $"Disconnect {networks.Count} connection{(networks.Count == 1 ? "" : "s")} in {group.Name}?",
            "Disconnect Group", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        foreach (NetworkViewModel net in networks)
        {
            // MarkIntentionalDisconnect is called on each network before its TryDisconnectAsync
            // call.
            net.MarkIntentionalDisconnect();
            try
            {
                // A false result means another TorreTia window is already running this network's
                // disconnect. That case gets its own note instead of the normal disconnect
                // message.
                bool ownsRun = await net.TryDisconnectAsync(AppSettings.Instance.EffectiveQuitMessage);
                if (!ownsRun)
                    net.ServerBuffer.AddLine(MessageKind.System, "", "*** Disconnect skipped because another TorreTia window is already disconnecting this network.");
                else
                    net.ServerBuffer.AddLine(MessageKind.System, "", "*** You have disconnected.");
            }
            catch (Exception ex)
            {
                // A failure is logged and shown in that network's buffer only. The loop then goes
                // on to the next network.
                ErrorLogService.Write("Disconnect group network " + net.DisplayLabel, ex);
                net.ServerBuffer.AddLine(MessageKind.Error, "", "*** Disconnect failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Calls MarkRead on every buffer the network holds. The group version below applies it to each
    /// network in the group.
    /// </summary>
    private static void MarkNetworkConversationsRead(NetworkViewModel network)
    {
        foreach (BufferViewModel buffer in network.Buffers)
            buffer.MarkRead();
    }

    private static void MarkGroupConversationsRead(NetworkGroupViewModel group)
    {
        foreach (NetworkViewModel network in group.Networks)
            MarkNetworkConversationsRead(network);
    }

    /// <summary>
    /// Sets the flag on the view model and also on the group's TreeViewItem. ContainerFromItem
    /// returns null when no container has been generated yet, in which case only the view model
    /// changes.
    /// </summary>
    private void SetGroupExpanded(NetworkGroupViewModel group, bool expanded)
    {
        group.IsExpanded = expanded;
        if (BufferTree.ItemContainerGenerator.ContainerFromItem(group) is TreeViewItem item)
            item.IsExpanded = expanded;
        // A failed save is only logged, so the expansion still applies for this session.
        if (!ViewModel.TrySaveProfiles())
            ErrorLogService.WriteMessage("Sidebar group expansion", "Could not remember expanded state for " + group.Name + ".");
    }

    private void SetNetworkExpanded(NetworkViewModel network, bool expanded)
    {
        network.IsExpanded = expanded;
        // Networks sit one level under their group in the tree, so the owner group's container
        // must be found first. If no group contains the network, only the view-model flag changes.
        NetworkGroupViewModel? ownerGroup = ViewModel.NetworkGroups.FirstOrDefault(g => g.Networks.Contains(network));
        if (ownerGroup != null && BufferTree.ItemContainerGenerator.ContainerFromItem(ownerGroup) is TreeViewItem groupItem)
        {
            // UpdateLayout lets the group item generate its child containers, so that the
            // ContainerFromItem call on the next line can find the network's item.
            groupItem.UpdateLayout();
            if (groupItem.ItemContainerGenerator.ContainerFromItem(network) is TreeViewItem networkItem)
                networkItem.IsExpanded = expanded;
        }
        if (!ViewModel.TrySaveProfiles())
            ErrorLogService.WriteMessage("Sidebar network expansion", "Could not remember expanded state for " + network.DisplayLabel + ".");
    }

    private void ShowConnectionMenu(NetworkViewModel net, UIElement placementTarget)
    {
        Style? itemStyle = Application.Current.Resources["MossMenuItemStyle"] as Style;
        ContextMenu menu = new()
        {
            PlacementTarget = placementTarget,
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint
        };
        if (Application.Current.Resources["MossContextMenuStyle"] is Style menuStyle)
            menu.Style = menuStyle;

        // canConnect is true only in the Connected state. Connect is enabled only when the network
        // is neither Connected nor Connecting or Registering, and the disconnect item covers every
        // other case. For example, while Registering, Connect is disabled and the second item
        // reads "Cancel connection attempt".
        bool canConnect = net.State == ConnectionState.Connected;
        bool isActiveState = net.State is ConnectionState.Connecting or ConnectionState.Registering;
        bool canConnectFromMenu = !canConnect && !isActiveState;
        bool canDisconnectFromMenu = canConnect || isActiveState;
        // A null owner group means no group lists this network. The Remove item is then left out
        // of the menu.
        NetworkGroupViewModel? ownerGroup = ViewModel.NetworkGroups.FirstOrDefault(g => g.Networks.Contains(net));

        menu.Items.Add(CreateMenuItem(net.IsExpanded ? "Collapse conversations" : "Expand conversations", () => SetNetworkExpanded(net, !net.IsExpanded), true));
        menu.Items.Add(CreateMenuItem("Mark conversations read", () => MarkNetworkConversationsRead(net), net.HasUnread || net.HasMentions));
        MenuItem channelSortingMenu = new()
        {
            Header = "Channel sorting"
        };
        if (itemStyle != null)
            channelSortingMenu.Style = itemStyle;
        (string Header, string Value)[] sortOptions =
        [
            ("Custom order (drag and drop)", "custom"),
            ("Alphabetical (A-Z)", "name-asc"),
            ("Alphabetical (Z-A)", "name-desc"),
            ("Most users first", "users-desc"),
            ("Fewest users first", "users-asc"),
            ("Most active first (30 minutes)", "activity-desc"),
            ("Least active first (30 minutes)", "activity-asc")
        ];
        // The sort mode is compared case-insensitively, so at most one option is checked. If the
        // saved mode matches none of the values, no option is checked.
        foreach ((string Header, string Value) option in sortOptions)
        {
            MenuItem item = new()
            {
                Header = option.Header,
                IsCheckable = true,
                IsChecked = string.Equals(net.Profile.ChannelSortMode, option.Value, StringComparison.OrdinalIgnoreCase)
            };
            if (itemStyle != null)
                item.Style = itemStyle;
            item.Click += (_, _) =>
            {
                // Each handler captures its own option from its loop iteration. Clicking stores
                // that value on the profile, re-sorts the channels, then saves.
                net.Profile.ChannelSortMode = option.Value;
                net.ApplyChannelSort();
                ViewModel.TrySaveProfiles();
            };
            channelSortingMenu.Items.Add(item);
        }
        channelSortingMenu.Items.Add(new Separator());
        MenuItem keepPinned = new()
        {
            Header = "Always show pinned channels in Active",
            IsCheckable = true,
            IsChecked = net.Profile.AlwaysShowPinnedChannelsInActive,
            ToolTip = "Pinned channels stay visible with the Active sidebar filter, even without new messages. Saved per network."
        };
        if (itemStyle != null)
            keepPinned.Style = itemStyle;
        // A checkable MenuItem flips IsChecked before Click is raised, so the handler reads the
        // new value.
        keepPinned.Click += (_, _) =>
        {
            net.Profile.AlwaysShowPinnedChannelsInActive = keepPinned.IsChecked;
            ViewModel.TrySaveProfiles();
            // The tree reads the setting from the profile, which does not notify: rebuild it.
            BufferTree.Items.Refresh();
        };
        channelSortingMenu.Items.Add(keepPinned);
        menu.Items.Add(channelSortingMenu);
        // The label depends on ConnectViaBnc. The item is enabled only when the profile has a
        // host, and it copies DisplayEndpoint to the clipboard.
        menu.Items.Add(CreateMenuItem(net.Profile.ConnectViaBnc ? "Copy ZNC address" : "Copy connection address",
            () => System.Windows.Clipboard.SetText(net.DisplayEndpoint), !string.IsNullOrWhiteSpace(net.Profile.Host)));
        menu.Items.Add(CreateMenuItem("Edit...", async () => await EditSelectedNetworkAsync(), true));
        menu.Items.Add(CreateMenuItem("Duplicate connection...", async () => await DuplicateSelectedNetworkAsync(), true));
        menu.Items.Add(CreateMenuItem("Export connection...", () => ExportConnectionProfile(net), true));
        // Move to group is offered only for connections that sit in a temporary group.
        if (ownerGroup?.IsTemporary == true)
            menu.Items.Add(CreateMenuItem("Move to group...", () => MoveTemporaryConnectionToGroup(ownerGroup, net), true));
        menu.Items.Add(CreateMenuItem("Connect", async () => await ConnectSelectedNetworkAsync(), canConnectFromMenu));
        menu.Items.Add(CreateMenuItem(isActiveState ? "Cancel connection attempt" : "Disconnect", async () => await DisconnectSelectedNetworkAsync(), canDisconnectFromMenu));
        if (ownerGroup != null)
            menu.Items.Add(CreateMenuItem("Remove...", async () => await RemoveSelectedNetworkAsync(), true));
        // A null network name is treated as empty. The check is a case-insensitive substring match
        // on the name the client reports.
        if ((net.Client.NetworkName ?? "").Contains("dalnet", StringComparison.OrdinalIgnoreCase))
            menu.Items.Add(CreateMenuItem("Where am I opped in? (DALnet)", () => net.ServicesTools.PromptAndScan(), true));
        menu.IsOpen = true;
    }

    private async void ExportConnectionProfile(NetworkViewModel network)
    {
        // Refused while the window is closing or another export or import holds
        // _connectionProfileTransferCts.
        if (_isClosing || _connectionProfileTransferCts != null)
            return;

        Microsoft.Win32.SaveFileDialog dialog = new()
        {
            Title = "Export TorreTia connection",
            Filter = "TorreTia connection (*.mossconnection)|*.mossconnection|JSON files (*.json)|*.json|All files (*.*)|*.*",
            FileName = MakeSafeFileName(network.Profile.Name) + ".mossconnection",
            AddExtension = true,
            DefaultExt = ".mossconnection"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        // The linked source is cancelled when the window lifetime source is cancelled. Storing it
        // in the shared field blocks other transfers until the finally block runs.
        CancellationTokenSource operationCts = CancellationTokenSource.CreateLinkedTokenSource(_windowLifetimeCts.Token);
        _connectionProfileTransferCts = operationCts;
        try
        {
            // ExportWithoutSecrets builds the JSON. The confirmation message below lists the
            // credential and command fields that are left out.
            string json = ConnectionProfileTransferService.ExportWithoutSecrets(network.Profile);
            await JsonFileSafety.WriteAllTextAtomicAsync(dialog.FileName, json, operationCts.Token);
            // The window may have begun closing during the write. In that case the success box is
            // skipped.
            if (_isClosing || operationCts.IsCancellationRequested)
                return;
            System.Windows.MessageBox.Show(this,
                "Connection exported.\n\nPasswords, channel keys, oper credentials and post-connect commands were not included.",
                "Export Connection", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Export connection profile", ex);
            if (!_isClosing)
                System.Windows.MessageBox.Show(this, "TorreTia couldn't export that connection file.", "Export Connection", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The field is cleared only if it still refers to this operation's source. The source
            // is disposed in every case.
            if (ReferenceEquals(_connectionProfileTransferCts, operationCts))
                _connectionProfileTransferCts = null;
            operationCts.Dispose();
        }
    }

    private async void ImportConnectionProfile(NetworkGroupViewModel targetGroup)
    {
        if (_isClosing || _connectionProfileTransferCts != null)
            return;
        // A temporary group cannot receive an import. The user is told to choose a saved group
        // instead.
        if (targetGroup.IsTemporary)
        {
            System.Windows.MessageBox.Show(this, "Choose a normal saved group before importing a connection.",
                "Import Connection", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = "Import TorreTia connection",
            Filter = "TorreTia connection (*.mossconnection)|*.mossconnection|JSON files (*.json)|*.json|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        CancellationTokenSource operationCts = CancellationTokenSource.CreateLinkedTokenSource(_windowLifetimeCts.Token);
        _connectionProfileTransferCts = operationCts;
        try
        {
            ServerProfile profile;
            try
            {
                // The file is read and parsed on a thread-pool thread. The token passed to
                // Task.Run can only stop the work from starting; it cannot interrupt a parse
                // already running.
                profile = await Task.Run(() => ConnectionProfileTransferService.ImportFile(dialog.FileName), operationCts.Token);
            }
            catch (OperationCanceledException) when (operationCts.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // Any failure other than cancellation is logged and reported as an invalid profile
                // file.
                ErrorLogService.Write("Import connection profile", ex);
                if (!_isClosing)
                    System.Windows.MessageBox.Show(this, "That file isn't a valid TorreTia connection profile.",
                        "Import Connection", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (_isClosing || operationCts.IsCancellationRequested)
                return;

            // The imported profile opens modally in the settings editor before it is added. If the
            // user does not confirm, nothing is added to the group.
            NetworkSettingsWindow editor = new(profile, null)
            {
                Owner = this
            };
            bool? edited = editor.ShowDialog();
            if (edited != true || _isClosing || operationCts.IsCancellationRequested)
                return;

            // A name that clashes, compared case-insensitively, with a profile already in the
            // target group is replaced by a numbered unique name.
            if (targetGroup.Model.Servers.Any(p => string.Equals(p.Name, profile.Name, StringComparison.OrdinalIgnoreCase)))
                profile.Name = MakeUniqueConnectionName(targetGroup, profile.Name);

            // The network is added and both its group and its node are expanded. Its server buffer
            // then becomes active, and the tree selection follows it.
            NetworkViewModel net = ViewModel.AddNetworkToGroup(targetGroup, profile);
            targetGroup.IsExpanded = true;
            net.IsExpanded = true;
            if (!ViewModel.TrySaveProfiles())
            {
                net.ServerBuffer.AddLine(MessageKind.Error, "",
                    "*** The imported connection is available for this session, but TorreTia could not save it. Open Network Settings and save again before restarting.");
            }
            ViewModel.ActiveBuffer = net.ServerBuffer;
            SyncTreeSelectionToActiveBuffer(net.ServerBuffer);
        }
        finally
        {
            if (ReferenceEquals(_connectionProfileTransferCts, operationCts))
                _connectionProfileTransferCts = null;
            operationCts.Dispose();
        }
    }

    private static string MakeSafeFileName(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // The name is trimmed and each invalid file-name character becomes '_'. For example, "
        // Libera/Chat " becomes "Libera_Chat". A blank name falls back to "TorreTia-connection".
        string safe = new string((string.IsNullOrWhiteSpace(value) ? "TorreTia-connection" : value.Trim())
            .Select(c => invalid.Contains(c) ? '_' : c)
            .ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "TorreTia-connection" : safe;
    }

    /// <summary>
    /// Returns the trimmed name if it is free, otherwise the first free numbered form. A blank name
    /// starts from "Imported connection". For example, if "Libera" and "Libera (2)" are taken, the
    /// result is "Libera (3)".
    /// </summary>
    private static string MakeUniqueConnectionName(NetworkGroupViewModel group, string requested)
    {
        string basis = string.IsNullOrWhiteSpace(requested) ? "Imported connection" : requested.Trim();
        if (!group.Model.Servers.Any(p => string.Equals(p.Name, basis, StringComparison.OrdinalIgnoreCase)))
            return basis;
        // Suffixes 2 through 999 are tried with case-insensitive comparison. If all are taken, a
        // 32-hex-digit GUID suffix in N format is used.
        for (int i = 2; i < 1000; i++)
        {
            string candidate = $"{basis} ({i})";
            if (!group.Model.Servers.Any(p => string.Equals(p.Name, candidate, StringComparison.OrdinalIgnoreCase)))
                return candidate;
        }
        return $"{basis} ({Guid.NewGuid():N})";
    }

    private void MoveTemporaryConnectionToGroup(NetworkGroupViewModel sourceGroup, NetworkViewModel network)
    {
        // Only connections in a temporary group can be moved this way.
        if (!sourceGroup.IsTemporary)
            return;

        // The picker lists saved groups sorted case-insensitively by name, with "<New group...>"
        // added as the last choice.
        List<NetworkGroupViewModel> permanentGroups = ViewModel.NetworkGroups
            .Where(g => !g.IsTemporary)
            .OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        List<string> choices = permanentGroups.Select(g => g.Name).Append("<New group...>").ToList();

        SelectionPromptWindow picker = new(
            "Move Connection",
            "Choose where to save this temporary connection.",
            choices,
            null)
        {
            Owner = this
        };
        if (picker.ShowDialog() != true || string.IsNullOrWhiteSpace(picker.SelectedValue))
            return;

        string targetName;
        NetworkGroupViewModel? targetGroup = null;
        if (picker.SelectedValue == "<New group...>")
        {
            // The name box starts with the connection's profile name. A cancelled or blank entry
            // aborts the move.
            RenameGroupWindow nameWindow = new("New Group", "Group name", network.Profile.Name, false, "Save")
            {
                Owner = this
            };
            if (nameWindow.ShowDialog() != true || string.IsNullOrWhiteSpace(nameWindow.ResultName))
                return;
            targetName = nameWindow.ResultName.Trim();
            // If the typed name matches an existing saved group, case-insensitively, that group is
            // reused instead of creating a second one with the same name.
            NetworkGroupViewModel? existing = permanentGroups.FirstOrDefault(
                g => string.Equals(g.Name, targetName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                targetGroup = existing;
        }
        else
        {
            targetName = picker.SelectedValue;
            targetGroup = permanentGroups.FirstOrDefault(
                g => string.Equals(g.Name, targetName, StringComparison.OrdinalIgnoreCase));
            // If the chosen group is no longer among the saved groups, the move is abandoned.
            if (targetGroup == null)
                return;
        }

        if (System.Windows.MessageBox.Show(
                this,
                $"Move {network.DisplayLabel} to {targetName}?\n\n" +
                "It will become a saved connection and will still be available after TorreTia restarts.",
                "Move Temporary Connection",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // The new group is created only after the user confirms, so declining leaves no empty
        // group behind.
        if (targetGroup == null)
        {
            targetGroup = ViewModel.AddGroup(new NetworkGroup
            {
                Name = targetName,
                SidebarExpanded = true
            }, false);
        }

        // After the move, the group and the connection are expanded and saved. A failed save
        // leaves the move in place for this session and writes an error to the server buffer.
        ViewModel.MoveNetworkToGroup(sourceGroup, targetGroup, network);
        targetGroup.IsExpanded = true;
        network.IsExpanded = true;
        if (!ViewModel.TrySaveProfiles())
        {
            network.ServerBuffer.AddLine(MessageKind.Error, "",
                "*** The connection was moved for this session, but TorreTia could not save its new location. Try again before restarting.");
        }
        ViewModel.ActiveBuffer = network.ServerBuffer;
        SyncTreeSelectionToActiveBuffer(network.ServerBuffer);
    }

    /// <summary>
    /// Sends nothing when the given generation no longer matches the network's live session.
    /// Otherwise the send runs without being awaited, and TaskReliability.Observe receives the task
    /// together with a label naming the target.
    /// </summary>
    private static void SendObservedPrivmsg(NetworkViewModel net, long generation, string target, string message)
    {
        if (!net.IsLiveSessionCurrent(generation))
            return;
        TaskReliability.Observe(SendObservedPrivmsgForSessionAsync(net, generation, target, message), "IRC PRIVMSG to " + target);
    }
}
