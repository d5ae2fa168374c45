/*
 * Restores a crash-recovery snapshot into the main window and provides the conversation navigation
 * tools: quick and recent switchers, back/forward history, symbol and snippet insertion,
 * smart-highlight focusing and the raw IRC viewer. Crash restore recreates query buffers and
 * drafts right away. For each network that was connected, it starts a background task that waits
 * for the connection, rejoins the saved channels and then polls until each channel buffer appears.
 * That work stops once the captured live-session generation is no longer current. Back/forward
 * navigation, history recording and the recent switcher share _conversationHistory and
 * _conversationHistoryIndex. The _conversationHistoryNavigation flag makes
 * RecordConversationHistory ignore selections that the navigation makes itself.
 */
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;
using TorreTia.Scripting;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.Json;
using System.ComponentModel;
using System.Windows.Data;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using Screen = System.Windows.Forms.Screen;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;
using Binding = System.Windows.Data.Binding;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using MouseButtons = System.Windows.Forms.MouseButtons;
using IO = System.IO;
using TorreTia.App.Views;

namespace TorreTia.App.Views;

public partial class MainWindow
{
    /// <summary>
    /// Matches every live network to its saved snapshot entry and recreates saved query buffers
    /// locally with GetOrCreateBuffer, because they need no server reply. Channel restore is
    /// started per network without being awaited. The active buffer is picked here only for query
    /// and server kinds; a channel target is handed to the per-network task.
    /// </summary>
    private async Task RestoreCrashSessionAsync(SessionRecoveryService.Snapshot snapshot)
    {
        BufferViewModel? activeToRestore = null;
        // Only a channel identity is passed on, because a channel buffer exists only once the
        // server confirms the rejoin.
        var activeChannel = snapshot.ActiveBuffer?.Kind == BufferKind.Channel ? snapshot.ActiveBuffer : null;
        foreach (var group in ViewModel.NetworkGroups)
            foreach (var net in group.Networks)
            {
                // If several saved networks match, only the first is used.
                var savedNet = snapshot.Networks.FirstOrDefault(n => SessionRecoveryService.Matches(n, group, net));
                if (savedNet is null) continue;
                foreach (var savedBuffer in savedNet.Buffers.Where(b => b.Kind == BufferKind.Query))
                {
                    // Saved entries with blank names cannot be recreated and are skipped.
                    if (string.IsNullOrWhiteSpace(savedBuffer.Name)) continue;
                    var buffer = net.GetOrCreateBuffer(savedBuffer.Name, BufferKind.Query);
                    // A draft is written both to _bufferDrafts and to the buffer's DraftText, so
                    // both places hold the same text.
                    if (!string.IsNullOrEmpty(savedBuffer.Draft)) { _bufferDrafts[buffer] = savedBuffer.Draft!; buffer.DraftText = savedBuffer.Draft; }
                    // Any matching query sets the target; if several match, the last one in the
                    // loop wins.
                    if (snapshot.ActiveBuffer is { } saved && SessionRecoveryService.Matches(saved, group, net, buffer)) activeToRestore = buffer;
                }
                // Networks that were offline keep their restored queries but are neither
                // reconnected nor rejoined.
                if (!savedNet.WasConnected) continue;
                // Only a Disconnected network is asked to connect. One that is already connecting
                // or connected gets no second connect, but its channels are still restored below.
                if (net.State == ConnectionState.Disconnected) TaskReliability.Observe(ViewModel.ConnectAsync(net), "recovery connect: " + net.Profile.Name);
                // Each network runs its own concurrent restore task; failures are routed through
                // TaskReliability.Observe with a label instead of being awaited here.
                TaskReliability.Observe(RestoreJoinedChannelsWhenReadyAsync(net, savedNet, activeChannel), "Restore joined channels: " + net.Profile.Name);
            }
        // A server buffer is identified by group name, profile name and host (compared
        // case-insensitively) plus port; the last match in the loop wins.
        if (snapshot.ActiveBuffer is { Kind: BufferKind.Server } server)
            foreach (var group in ViewModel.NetworkGroups) foreach (var net in group.Networks)
            if (string.Equals(server.GroupName, group.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(server.ProfileName, net.Profile.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(server.Host, net.Profile.Host, StringComparison.OrdinalIgnoreCase) && server.Port == net.Profile.Port) activeToRestore = net.ServerBuffer;
        // Lets queued dispatcher work of higher priority run before the selection changes.
        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        // The group and network info selections are cleared before the buffer is selected, as on
        // every other switch path in this file.
        if (activeToRestore is not null) { ViewModel.InfoGroup = null; ViewModel.InfoNetwork = null; ViewModel.ActiveBuffer = activeToRestore; }
    }

    private async Task RestoreJoinedChannelsWhenReadyAsync(NetworkViewModel net, SessionRecoveryService.NetworkSnapshot savedNet, SessionRecoveryService.BufferIdentity? activeChannelToRestore)
    {
        // Polls every 250 ms for up to 20 seconds, which is at most about 80 checks, and returns
        // quietly if the window is closing.
        DateTimeOffset timeoutAt = DateTimeOffset.Now + TimeSpan.FromSeconds(20);
        try { while (net.State != ConnectionState.Connected && DateTimeOffset.Now < timeoutAt) await Task.Delay(250, _windowLifetimeCts.Token); }
        catch (OperationCanceledException) { return; }
        // After the timeout, a network that never reached Connected is abandoned without any
        // message.
        if (_windowLifetimeCts.IsCancellationRequested || net.State != ConnectionState.Connected) return;
        // Holds the joins back a further 1.4 seconds after the connection is reported.
        try { await Task.Delay(1400, _windowLifetimeCts.Token); }
        catch (OperationCanceledException) { return; }
        // Every later step checks IsLiveSessionCurrent against this value and stops when it fails,
        // so joins started for one session are never sent on another.
        long recoverySessionGeneration = net.CaptureLiveSessionGeneration();
        foreach (var savedBuffer in savedNet.Buffers.Where(b => b.Kind == BufferKind.Channel))
        {
            if (_windowLifetimeCts.IsCancellationRequested || !net.IsLiveSessionCurrent(recoverySessionGeneration)) return;
            // Names are trimmed, and an empty result is skipped.
            string channel = savedBuffer.Name.Trim(); if (channel.Length == 0) continue;
            // A channel the client is already on is not joined again, but its buffer is still
            // awaited so the draft and the active selection can be restored.
            if (!net.Client.IsOnChannel(channel))
            {
                // The key comes from the profile's auto-join keys; when there is none, key stays
                // null. A blank key is sent as null.
                net.Profile.AutoJoinChannelKeys.TryGetValue(channel, out string? key);
                net.RememberJoinKey(channel, key);
                try
                {
                    // A false result means the session changed, so the rest of this network's
                    // channels are dropped. A thrown error only skips this channel, after logging
                    // to the server buffer.
                    if (!await net.TryRunLiveSessionSendAsync(recoverySessionGeneration, () => net.Client.JoinAsync(channel, string.IsNullOrWhiteSpace(key) ? null : key)))
                        return;
                }
                catch (Exception ex) { net.ServerBuffer.AddLine(MessageKind.Error, "", "*** Crash recovery could not rejoin " + channel + ": " + ex.Message); continue; }
            }
            // Channels are awaited one after another, so N unconfirmed channels can hold this loop
            // for up to 12×N seconds.
            var restored = await WaitForRecoveredChannelBufferAsync(net, channel, recoverySessionGeneration);
            if (restored is not null)
            {
                if (!string.IsNullOrEmpty(savedBuffer.Draft)) { _bufferDrafts[restored] = savedBuffer.Draft!; restored.DraftText = savedBuffer.Draft; }
                // The active channel must match group, profile, host, port and channel name before
                // it is selected.
                if (activeChannelToRestore is not null && string.Equals(activeChannelToRestore.GroupName, savedNet.GroupName, StringComparison.OrdinalIgnoreCase) && string.Equals(activeChannelToRestore.ProfileName, net.Profile.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(activeChannelToRestore.Host, net.Profile.Host, StringComparison.OrdinalIgnoreCase) && activeChannelToRestore.Port == net.Profile.Port && string.Equals(activeChannelToRestore.Name, channel, StringComparison.OrdinalIgnoreCase)) { ViewModel.InfoGroup = null; ViewModel.InfoNetwork = null; ViewModel.ActiveBuffer = restored; }
            }
        }
    }

    /// <summary>
    /// Checks every 100 ms for up to 12 seconds and returns the buffer only when it exists and the
    /// client also reports being on the channel. Cancellation, a changed session or a lost
    /// connection return null silently; only a plain timeout writes a System line.
    /// </summary>
    private async Task<BufferViewModel?> WaitForRecoveredChannelBufferAsync(
        NetworkViewModel net,
        string channel,
        long recoverySessionGeneration)
    {
        var deadline = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(12);

        while (DateTimeOffset.UtcNow < deadline)
        {
            if (_windowLifetimeCts.IsCancellationRequested ||
                !net.IsLiveSessionCurrent(recoverySessionGeneration) ||
                net.State != ConnectionState.Connected)
            {
                return null;
            }

            var restored = net.FindLiveBuffer(channel, BufferKind.Channel);

            if (restored is not null && net.Client.IsOnChannel(channel))
                return restored;

            try
            {
                await Task.Delay(100, _windowLifetimeCts.Token);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        net.ServerBuffer.AddLine(
            MessageKind.System,
            "",
            "*** Crash recovery did not recreate " +
            channel +
            "; the server did not confirm the JOIN in time.");

        return null;
    }

    /// <summary>
    /// Runs on the dispatcher and switches to the matched target only when a Connected network
    /// still carries the match's LiveSessionId. It then raises and focuses the window and puts the
    /// caret in the input box.
    /// </summary>
    private void OnSmartHighlightMatched(SmartHighlightMatch match) =>
        Dispatcher.BeginInvoke(() =>
        {
            // No switch happens while a group info view is selected.
            if (ViewModel.InfoGroup is not null) return;

            var network = ViewModel.NetworkGroups
                .SelectMany(group => group.Networks)
                .FirstOrDefault(candidate =>
                    candidate.LiveSessionId == match.SessionId &&
                    candidate.State == ConnectionState.Connected);

            // A delayed worker result from a prior disconnect/reconnect must
            // not escape or restore UI focus for a replacement session.
            if (network is null) return;

            // The target is created as a Channel buffer if it does not exist yet.
            var target = network.GetOrCreateBuffer(match.TargetName, BufferKind.Channel);
            ViewModel.InfoNetwork = null;
            ViewModel.ActiveBuffer = target;
            ExpandNetworkInTree(network);
            Activate();
            Focus();
            InputBox.Focus();
        });

    /// <summary>
    /// Picks the network in this order: the info network, then the active buffer's network, then
    /// the single network. A message box appears only when all three are null.
    /// </summary>
    private void RawIrcViewer_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var network = ViewModel.InfoNetwork
            ?? ViewModel.ActiveBuffer?.Network
            ?? ViewModel.SingleNetwork;

        if (network is null)
        {
            System.Windows.MessageBox.Show(this, "Select a connected network first.",
                "Raw IRC Viewer", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        new RawIrcWindow(network) { Owner = this }.Show();
    }

    /// <summary>
    /// Keeps one picker: a loaded instance is restored if minimized and then activated instead of
    /// opening another.
    /// </summary>
    private void SymbolPickerButton_Click(object sender, RoutedEventArgs e)
    {
        if (_symbolPickerWindow is { IsLoaded: true })
        {
            if (_symbolPickerWindow.WindowState == WindowState.Minimized)
                _symbolPickerWindow.WindowState = WindowState.Normal;

            _symbolPickerWindow.Activate();
            return;
        }

        _symbolPickerWindow = new SymbolPickerWindow(InsertSymbolIntoInput)
        {
            Owner = this
        };

        // The field is cleared on close, so the next click builds a new window.
        _symbolPickerWindow.Closed += (_, _) => _symbolPickerWindow = null;
        _symbolPickerWindow.Show();
    }

    private void InsertSymbolIntoInput(string symbol)
    {
        if (string.IsNullOrEmpty(symbol))
            return;

        // Insert the Unicode character directly at the caret, preserving
        // the normal WPF editable RichTextBox behavior.
        var symbolRun = new Run(symbol, InputBox.CaretPosition);

        // Moving the caret past the new run lets repeated picks go in left to right.
        InputBox.CaretPosition = symbolRun.ElementEnd;
        InputBox.Focus();
    }

    /// <summary>
    /// The dialog is modal; focus goes back to the input after it closes, posted so it runs after
    /// the dialog has finished.
    /// </summary>
    private void OpenQuickSnippets()
    {
        var dialog = new QuickSnippetsWindow(InsertQuickSnippetIntoInput)
        {
            Owner = this
        };
        dialog.ShowDialog();
        Dispatcher.BeginInvoke(() => InputBox.Focus());
    }

    /// <summary>
    /// Fills the placeholders case-insensitively from the active buffer and network. For example,
    /// in channel #x with nick bob, "{me} in {target}: {nick}" becomes "bob in #x: ", because
    /// {nick} is set only in query buffers.
    /// </summary>
    private void InsertQuickSnippetIntoInput(string snippet)
    {
        if (string.IsNullOrWhiteSpace(snippet)) return;
        var active = ViewModel.ActiveBuffer;
        // The network order here differs from the raw viewer: active buffer first, then the single
        // network, then the info network.
        var net = active?.Network ?? ViewModel.SingleNetwork ?? ViewModel.InfoNetwork;
        // Prefers the nick the client currently uses and falls back to the profile nickname.
        string me = net?.Client.CurrentNick ?? net?.Profile.Nickname ?? string.Empty;
        string target = active?.Kind is BufferKind.Channel or BufferKind.Query ? active.Name : string.Empty;
        string channel = active?.Kind == BufferKind.Channel ? active.Name : string.Empty;
        // Only direct conversations define {nick}. Other buffers must not
        // inherit a stale query target and insert an unexpected recipient.
        string nick = active?.Kind == BufferKind.Query ? active.Name : string.Empty;
        // Uses the server-reported network name when it is not blank, otherwise the profile name,
        // then the host.
        string? network = net?.Client.NetworkName;
        if (string.IsNullOrWhiteSpace(network))
            network = net?.Profile.Name ?? net?.Profile.Host ?? string.Empty;
        string text = snippet
            .Replace("{me}", me, StringComparison.OrdinalIgnoreCase)
            .Replace("{target}", target, StringComparison.OrdinalIgnoreCase)
            .Replace("{channel}", channel, StringComparison.OrdinalIgnoreCase)
            .Replace("{nick}", nick, StringComparison.OrdinalIgnoreCase)
            .Replace("{network}", network ?? string.Empty, StringComparison.OrdinalIgnoreCase);

        // One snippet must remain one message. Preserve typed newlines when
        // the user composes input manually, but collapse pasted/imported line
        // breaks instead of letting the send path split a command silently.
        text = text.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");

        // Replaces any selected text, or inserts at the caret when nothing is selected, and leaves
        // the caret after the inserted text.
        InputBox.Selection.Text = text;
        InputBox.CaretPosition = InputBox.Selection.End;
        InputBox.Focus();
    }

    /// <summary>
    /// Builds up to 12 distinct open buffers from the history, newest first, and shows them in a
    /// modal switcher. When none remain, it shows the active buffer alone.
    /// </summary>
    private void OpenRecentConversations()
    {
        // Same labels as in OpenQuickSwitcher; the two copies must be kept in sync.
        string KindLabel(BufferKind kind) => kind switch
        {
            BufferKind.Channel => "Channel",
            BufferKind.Query => "Private message",
            BufferKind.Server => "Status",
            BufferKind.Notices => "Notices",
            BufferKind.Whois => "WHOIS",
            BufferKind.Rwho => "RWHO Results",
            BufferKind.OperLog => "IRC Operator Log",
            BufferKind.OperConnections => "Server Connections",
            BufferKind.OperMonitor => "Oper Monitor",
            BufferKind.OperCommunications => "Oper Notices",
            BufferKind.Wallops => "WALLOPS",
            BufferKind.Notify => "Notify",
            BufferKind.AwayLog => "Away log",
            BufferKind.Mentions => "Mentions",
            _ => kind.ToString()
        };

        // Turns a timestamp into a short age. 90 seconds gives "1m ago", 3 h 59 m gives "3h ago",
        // and 8 days gives a local "d MMM" date. Future times count as "Now", and MinValue means
        // there are no messages.
        string ActivityText(DateTimeOffset when)
        {
            if (when == DateTimeOffset.MinValue) return "No recent activity";
            var age = DateTimeOffset.Now - when;
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;
            if (age.TotalSeconds < 60) return "Now";
            if (age.TotalMinutes < 60) return $"{Math.Max(1, (int)age.TotalMinutes)}m ago";
            if (age.TotalHours < 24) return $"{Math.Max(1, (int)age.TotalHours)}h ago";
            if (age.TotalDays < 7) return $"{Math.Max(1, (int)age.TotalDays)}d ago";
            return when.ToLocalTime().ToString("d MMM");
        }

        // The history can list the same buffer more than once when it was visited again later, so
        // the set keeps only its newest occurrence.
        var seen = new HashSet<BufferViewModel>();
        var ordered = new List<BufferViewModel>();

        // Newest entries are appended to the history list. Walk backward so
        // the switcher shows most recently viewed conversations first.
        for (int i = _conversationHistory.Count - 1; i >= 0 && ordered.Count < 12; i--)
        {
            var buffer = _conversationHistory[i];
            if (IsConversationBufferOpen(buffer) && seen.Add(buffer))
                ordered.Add(buffer);
        }

        // First run or a stale history list should still provide a useful short
        // navigator instead of an empty modal dialog.
        if (ordered.Count == 0 && ViewModel.ActiveBuffer is not null)
            ordered.Add(ViewModel.ActiveBuffer);

        var items = new List<ConversationSwitcherItem>();
        foreach (var buffer in ordered)
        {
            // A buffer whose network is not in any group is labeled "Network".
            var group = ViewModel.NetworkGroups.FirstOrDefault(g => g.Networks.Contains(buffer.Network));
            var lastActivity = buffer.Messages.LastOrDefault()?.Timestamp ?? DateTimeOffset.MinValue;
            // A mention badge takes precedence over an unread badge; with neither, the text is
            // empty.
            string attention = buffer.MentionCount > 0 ? buffer.MentionBadgeText : buffer.UnreadCount > 0 ? buffer.UnreadBadgeText : string.Empty;
            items.Add(new ConversationSwitcherItem
            {
                Buffer = buffer,
                DisplayName = buffer.DisplayName,
                LocationText = (group?.Name ?? "Network") + " · " + buffer.Network.DisplayLabel,
                KindLabel = KindLabel(buffer.Kind),
                AttentionText = attention,
                ActivityText = ActivityText(lastActivity),
                IsPinned = buffer.IsPinned,
                LastActivity = lastActivity
            });
        }

        // On a pick, the callback clears the info selections, selects the buffer, expands its
        // network in the tree and then posts focus to the input box.
        var dialog = new ConversationSwitcherWindow(
            items,
            buffer =>
            {
                ViewModel.InfoNetwork = null;
                ViewModel.InfoGroup = null;
                ViewModel.ActiveBuffer = buffer;
                ExpandNetworkInTree(buffer.Network);
                Dispatcher.BeginInvoke(() => InputBox.Focus());
            },
            "Recent Conversations",
            "Your 12 most recently viewed open conversations. The list is session-only and updates as you move around TorreTia.",
            preserveOrderWhenEmpty: true)
        {
            Owner = this
        };

        dialog.ShowDialog();
    }

    /// <summary>
    /// Lists every buffer of every network, with no history or open-state filter. If a switcher
    /// owned by this window already exists, it is activated instead.
    /// </summary>
    private void OpenQuickSwitcher()
    {
        string KindLabel(BufferKind kind) => kind switch
        {
            BufferKind.Channel => "Channel",
            BufferKind.Query => "Private message",
            BufferKind.Server => "Status",
            BufferKind.Notices => "Notices",
            BufferKind.Whois => "WHOIS",
            BufferKind.Rwho => "RWHO Results",
            BufferKind.OperLog => "IRC Operator Log",
            BufferKind.OperConnections => "Server Connections",
            BufferKind.OperMonitor => "Oper Monitor",
            BufferKind.OperCommunications => "Oper Notices",
            BufferKind.Wallops => "WALLOPS",
            BufferKind.Notify => "Notify",
            BufferKind.AwayLog => "Away log",
            BufferKind.Mentions => "Mentions",
            _ => kind.ToString()
        };

        // Same age rules as in OpenRecentConversations.
        string ActivityText(DateTimeOffset when)
        {
            if (when == DateTimeOffset.MinValue) return "No recent activity";
            var age = DateTimeOffset.Now - when;
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;
            if (age.TotalSeconds < 60) return "Now";
            if (age.TotalMinutes < 60) return $"{Math.Max(1, (int)age.TotalMinutes)}m ago";
            if (age.TotalHours < 24) return $"{Math.Max(1, (int)age.TotalHours)}h ago";
            if (age.TotalDays < 7) return $"{Math.Max(1, (int)age.TotalDays)}d ago";
            return when.ToLocalTime().ToString("d MMM");
        }

        var existing = OwnedWindows.OfType<ConversationSwitcherWindow>().FirstOrDefault();
        if (existing is not null)
        {
            existing.Activate();
            return;
        }

        var items = new List<ConversationSwitcherItem>();
        foreach (var group in ViewModel.NetworkGroups)
            foreach (var net in group.Networks)
                foreach (var buffer in net.Buffers)
                {
                    var lastActivity = buffer.Messages.LastOrDefault()?.Timestamp ?? DateTimeOffset.MinValue;
                    string attention = buffer.MentionCount > 0 ? buffer.MentionBadgeText : buffer.UnreadCount > 0 ? buffer.UnreadBadgeText : string.Empty;
                    items.Add(new ConversationSwitcherItem
                    {
                        Buffer = buffer,
                        DisplayName = buffer.DisplayName,
                        LocationText = group.Name + " · " + net.DisplayLabel,
                        KindLabel = KindLabel(buffer.Kind),
                        AttentionText = attention,
                        ActivityText = ActivityText(lastActivity),
                        IsPinned = buffer.IsPinned,
                        LastActivity = lastActivity
                    });
                }

        var dialog = new ConversationSwitcherWindow(items, buffer =>
        {
            ViewModel.InfoNetwork = null;
            ViewModel.InfoGroup = null;
            ViewModel.ActiveBuffer = buffer;
            ExpandNetworkInTree(buffer.Network);
            Dispatcher.BeginInvoke(() => InputBox.Focus());
        }) { Owner = this };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Adds a selection to history unless navigation is running or it repeats the current entry.
    /// Picking a new buffer after going back drops the forward entries: with [A,B,C] at index 0,
    /// selecting D gives [A,D] at index 1.
    /// </summary>
    private void RecordConversationHistory(BufferViewModel? buffer)
    {
        if (buffer is null || _conversationHistoryNavigation)
            return;

        if (_conversationHistoryIndex >= 0 &&
            _conversationHistoryIndex < _conversationHistory.Count &&
            ReferenceEquals(_conversationHistory[_conversationHistoryIndex], buffer))
        {
            UpdateConversationHistoryButtons();
            return;
        }

        // A normal selection after going back replaces the forward branch,
        // matching browser/file-explorer conventions.
        if (_conversationHistoryIndex < _conversationHistory.Count - 1)
            _conversationHistory.RemoveRange(_conversationHistoryIndex + 1, _conversationHistory.Count - _conversationHistoryIndex - 1);

        _conversationHistory.Add(buffer);
        // History is capped at 100 entries by dropping the oldest; the index is recomputed right
        // after, so it stays valid.
        if (_conversationHistory.Count > 100)
            _conversationHistory.RemoveAt(0);

        _conversationHistoryIndex = _conversationHistory.Count - 1;
        UpdateConversationHistoryButtons();
    }

    /// <summary>
    /// Direction is -1 or +1. Closed buffers are skipped, and the result is true if any open entry
    /// lies that way. With an empty history, the index is -1 and the loop does not run.
    /// </summary>
    private bool CanNavigateConversationHistory(int direction)
    {
        for (int i = _conversationHistoryIndex + direction; i >= 0 && i < _conversationHistory.Count; i += direction)
        {
            if (IsConversationBufferOpen(_conversationHistory[i]))
                return true;
        }

        return false;
    }

    private void UpdateConversationHistoryButtons()
    {
        // Guarded so the method can run before the named buttons exist.
        if (ConversationBackButton is not null)
            ConversationBackButton.IsEnabled = CanNavigateConversationHistory(-1);

        if (ConversationForwardButton is not null)
            ConversationForwardButton.IsEnabled = CanNavigateConversationHistory(1);
    }

    /// <summary>
    /// Jumps to the nearest open entry in the given direction; closed entries are skipped but stay
    /// in the list. If none is found, only the button states are refreshed.
    /// </summary>
    private void NavigateConversationHistory(int direction)
    {
        for (int i = _conversationHistoryIndex + direction; i >= 0 && i < _conversationHistory.Count; i += direction)
        {
            var target = _conversationHistory[i];
            if (!IsConversationBufferOpen(target))
                continue;

            // The flag makes RecordConversationHistory ignore this selection, and finally resets
            // it even if a setter throws.
            _conversationHistoryNavigation = true;
            try
            {
                // The index moves before ActiveBuffer is set, so anything reacting to the
                // selection already sees the new position.
                _conversationHistoryIndex = i;
                ViewModel.InfoNetwork = null;
                ViewModel.InfoGroup = null;
                ViewModel.ActiveBuffer = target;
                ExpandNetworkInTree(target.Network);
            }
            finally
            {
                _conversationHistoryNavigation = false;
            }

            UpdateConversationHistoryButtons();
            Dispatcher.BeginInvoke(() => InputBox.Focus());
            return;
        }

        UpdateConversationHistoryButtons();
    }
}
