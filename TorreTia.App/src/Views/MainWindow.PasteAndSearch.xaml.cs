/*
 * Handles the message box, the transcript search bar, the buffer tree and clicks in the transcript
 * for the main window. Pasted text is split into lines. One line is inserted later through the
 * dispatcher; several lines go to a tracked send into the buffer that was active at paste time.
 * Search walks the document's text runs with TextPointers and wraps around at either end. Each
 * user edit in the input saves a per-buffer draft, sends a typing notification only when the
 * typing state changes, and may auto-correct the word just finished. Transcript clicks are routed
 * by the Tag of the clicked inline or one of its ancestors.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Views;

public partial class MainWindow : Window
{
    // ---- Paste Handling ----

    private void InputBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Any failure while preparing the paste is logged and the paste is cancelled by the catch
        // below, so partial text never lands in the box.
        try
        {
            // Unicode text is preferred over plain Text. If neither is present, the method returns
            // without cancelling, so WPF's default paste handling still runs for non-text data.
            var format = e.DataObject.GetDataPresent(DataFormats.UnicodeText)
                ? DataFormats.UnicodeText
                : e.DataObject.GetDataPresent(DataFormats.Text)
                    ? DataFormats.Text
                    : null;
            if (format == null) return;
            var text = e.DataObject.GetData(format) as string;
            // An empty string also returns without cancelling the default paste.
            if (string.IsNullOrEmpty(text)) return;

            var lines = NormalizePastedLines(text);
            // Input that normalizes to no lines cancels the paste, so nothing is inserted.
            if (lines.Length == 0) { e.CancelCommand(); return; }
            if (lines.Length == 1)
            {
                // Defer the insertion rather than replacing the text
                // synchronously during the paste event.
                e.CancelCommand();
                // The mode string marks the paste as queued until the deferred callback below
                // starts running.
                _inputDiagnosticMode = "input-paste-queued";
                // Input priority runs the insertion only after this paste event handler has
                // returned.
                base.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    _inputDiagnosticMode = "input-paste";
                    try
                    {
                        InsertPlainTextIntoInputSelection(lines[0]);
                        InputBox.Focus();
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged and an error line is added to the active buffer, if
                        // there is one. The finally block resets the mode to idle either way.
                        Services.ErrorLogService.Write("Message input paste", ex);
                        ViewModel.ActiveBuffer?.AddLine(MessageKind.Error, "", "*** TorreTia could not paste that text. The error was saved to errors.log.");
                    }
                    finally { _inputDiagnosticMode = "idle"; }
                }));
                return;
            }

            // With two or more lines, the default paste is always cancelled and the lines are sent
            // instead of being placed in the box.
            e.CancelCommand();
            // The buffer is captured now, so switching buffers before the Background callback runs
            // does not change where the lines go. With no active buffer, the paste is simply
            // dropped.
            var buffer = ViewModel.ActiveBuffer;
            if (buffer == null) return;
            _inputDiagnosticMode = "input-multiline-paste-queued";
            base.Dispatcher.BeginInvoke(new Action(() => Services.TaskReliability.Observe(RunTrackedMultiLinePasteAsync(lines, buffer), "Multi-line paste")), DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            // Resets the mode in case the exception came after it had been set to a queued value.
            _inputDiagnosticMode = "idle";
            Services.ErrorLogService.Write("Message input paste preparation", ex);
            e.CancelCommand();
        }
    }

    /// <summary>
    /// The mode stays "input-multiline-paste" for the whole awaited send, and the finally block
    /// resets it even if the send throws.
    /// </summary>
    private async Task RunTrackedMultiLinePasteAsync(string[] lines, BufferViewModel buffer)
    {
        _inputDiagnosticMode = "input-multiline-paste";
        try { await TrySendMultipleLinesAsync(lines, buffer); }
        finally { _inputDiagnosticMode = "idle"; }
    }

    // ---- Recently Closed ----

    private void ReopenClosedBuffer()
    {
        // PopMostRecent takes the newest entry; a null result means there is nothing to reopen.
        var closed = Services.RecentlyClosedTracker.PopMostRecent();
        if (closed == null) return;

        // Channels are rejoined through their network. Every other kind is reopened as a Query
        // buffer, and activation of that buffer is requested.
        if (closed.Kind == BufferKind.Channel)
        {
            Services.TaskReliability.Observe(closed.Network.JoinKnownChannelAsync(closed.Name), "Reopen closed channel");
        }
        else
        {
            var query = closed.Network.GetOrCreateBuffer(closed.Name, BufferKind.Query);
            Services.NotificationCenter.RequestActivation(query);
        }
    }

    // ---- Find in Transcript ----

    private void OpenSearchBar()
    {
        SearchBar.Visibility = Visibility.Visible;
        // Clears the status left over from the last search; SelectAll lets new typing replace the
        // previous term.
        SearchStatusText.Text = "";
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private void CloseSearchBar()
    {
        SearchBar.Visibility = Visibility.Collapsed;
        // Collapses the selected match to its start so the highlight does not stay on screen after
        // the bar closes.
        if (!MessageDisplay.Selection.IsEmpty)
            MessageDisplay.Selection.Select(MessageDisplay.Selection.Start, MessageDisplay.Selection.Start);  
        Keyboard.Focus(InputBox);
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseSearchBar();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Only plain Shift+Enter searches backward. Any other modifier state, including none
            // or Ctrl+Shift, searches forward.
            bool forward = Keyboard.Modifiers != ModifierKeys.Shift;
            FindInBuffer(forward);
        }
    }

    private void FindInBuffer(bool forward)
    {
        var text = SearchBox.Text;
        if (string.IsNullOrEmpty(text))
        {
            SearchStatusText.Text = "";
            return;
        }

        TextPointer? start;
        // A forward search starts after the current selection, so pressing Enter again moves past
        // the current match. With no selection it starts at the document start; a backward search
        // likewise starts before the selection or at the end.
        if (forward)
        {
            start = MessageDisplay.Selection.IsEmpty
                ? MessageDisplay.Document.ContentStart
                : MessageDisplay.Selection.End;
        }
        else
        {
            start = MessageDisplay.Selection.IsEmpty
                ? MessageDisplay.Document.ContentEnd
                : MessageDisplay.Selection.Start;
        }

        var result = forward
            ? FindForward(start, text)
            : FindBackward(start, text);

        // If nothing is found from the start point, the search retries from the opposite end. When
        // only one match exists, that same match is selected again.
        if (result == null)
        {
            // Wrap around.
            result = forward
                ? FindForward(MessageDisplay.Document.ContentStart, text)
                : FindBackward(MessageDisplay.Document.ContentEnd, text);
        }

        if (result != null)
        {
            var (matchStart, matchEnd) = result.Value;
            MessageDisplay.Selection.Select(matchStart, matchEnd);
            // Scrolling uses the match's paragraph; when the match has no paragraph, scrolling is
            // skipped but the selection is still made.
            matchStart.Paragraph?.BringIntoView();
            SearchStatusText.Text = "";
        }
        else
        {
            SearchStatusText.Text = "No matches";
        }
        // Focus goes back to the search box so further Enter presses keep searching.
        SearchBox.Focus();
    }

    /// <summary>
    /// Steps through every context position forward. At each text run it reads the text from the
    /// pointer to the run's end and searches it case-insensitively. Example: run "Hello World" with
    /// term "world" gives idx 6, so the match runs from pos+6 to pos+11. Text is searched one run
    /// at a time.
    /// </summary>
    private static (TextPointer Start, TextPointer End)? FindForward(TextPointer from, string term)
    {
        for (var pos = from; pos != null; pos = pos.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (pos.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text) continue;
            var textRun = pos.GetTextInRun(LogicalDirection.Forward);
            var idx = textRun.IndexOf(term, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) continue;
            var matchStart = pos.GetPositionAtOffset(idx);
            var matchEnd = matchStart!.GetPositionAtOffset(term.Length);
            return (matchStart, matchEnd);
        }
        return null;
    }

    /// <summary>
    /// Mirrors FindForward, reading the text that lies before the pointer within its run and taking
    /// the last occurrence. The pointer is moved back by the run length to reach that text's start,
    /// then forward by idx. Example: text "abc abc" before pos with term "abc" gives idx 4, so the
    /// pointer moves -7 then +4.
    /// </summary>
    private static (TextPointer Start, TextPointer End)? FindBackward(TextPointer from, string term)
    {
        for (var pos = from; pos != null; pos = pos.GetNextContextPosition(LogicalDirection.Backward))
        {
            if (pos.GetPointerContext(LogicalDirection.Backward) != TextPointerContext.Text) continue;
            var textRun = pos.GetTextInRun(LogicalDirection.Backward);
            var idx = textRun.LastIndexOf(term, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) continue;
            var matchStart = pos.GetPositionAtOffset(-textRun.Length).GetPositionAtOffset(idx);
            var matchEnd = matchStart!.GetPositionAtOffset(term.Length);
            return (matchStart, matchEnd);
        }
        return null;
    }

    // ---- Input typing indicator ----


    private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Edits made programmatically skip all of this: no draft save, typing notice or
        // auto-correct.
        if (_programmaticInputUpdateDepth > 0) return;

        // Tab-completion state is reset only for real user edits. It is kept while a completion
        // applies its text, while auto-correct is suppressed, and during a recovery restore.
        if (!_tabCompletionApplying && !_suppressAutoCorrect && !_recoveryRestoreInProgress)
            ResetTabCompletion();

        if (!_recoveryRestoreInProgress && _draftBuffer != null)
        {
            // The draft is built from the document with formatting codes included. It is stored
            // both in the window's dictionary and on the buffer itself.
            var draft = Services.MircTextFormatter.BuildRawString(InputBox.Document, _inputDefaultForeground);
            _bufferDrafts[_draftBuffer] = draft;
            _draftBuffer.DraftText = draft;
        }

        // During a recovery restore, nothing beyond this point runs, neither typing notices nor
        // auto-correct.
        if (_recoveryRestoreInProgress) return;

        var buf = ViewModel.ActiveBuffer;
        if (buf is not { Kind: BufferKind.Channel or BufferKind.Query }) return;
        var client = buf.Network.Client;
        // Never announce typing in services/status/raw buffers or in a channel
        // we've parted.
        if (!((buf.Kind == BufferKind.Query &&
             (buf.Name.StartsWith('*') || WellKnownServiceNames.Contains(buf.Name.Split('@', 2)[0]))) ||
            buf.Network.IsRawDebugBuffer(buf) ||
            !buf.Network.OwnsLiveBuffer(buf) ||
            (buf.Kind == BufferKind.Channel && !client.IsOnChannel(buf.Name))))
        {
            // Reached only for live Query or Channel buffers that pass the checks above. Query
            // names starting with '*' are skipped, and well-known service names are matched on the
            // part before the first '@'.
            var text = GetInputPlainText();
            // An empty line or a slash command counts as Done, so typing a command never shows you
            // as typing.
            var state = string.IsNullOrEmpty(text) || text.StartsWith("/", StringComparison.Ordinal)
                ? TypingState.Done
                : TypingState.Active;
            // The network profile name is part of the key, so the same channel name on two
            // networks is tracked separately.
            var key = buf.Network.Profile.Name + "\n" + buf.Name;
            // Only state changes are sent. Typing a second character while already Active sends
            // nothing.
            if (!_lastSentTypingStates.TryGetValue(key, out var last) || last != state)
            {
                _lastSentTypingStates[key] = state;
                // Update our own row immediately, then send the notification
                // within the current live session.
                buf.SetTyping(client.CurrentNick, state);
                var generation = buf.Network.CaptureLiveSessionGeneration();
                var label = state == TypingState.Done ? "Typing notification done" : "Typing notification active";
                buf.Network.ObserveLiveSessionSend(generation,
                    () => client.SendTypingAsync(buf.Name, state),
                    label);
            }
        }

        // Auto-correct needs both spell-check settings on. The suppression flag is one-shot and is
        // cleared after every edit that reaches this point; the early returns above leave it set.
        if (AppSettings.Instance.SpellCheckEnabled && AppSettings.Instance.SpellCheckAutoCorrect && !_suppressAutoCorrect)
            TryAutoCorrectLastWord();
        _suppressAutoCorrect = false;
    }

    /// <summary>
    /// Acts only when the character just before the caret is whitespace, meaning a word was just
    /// finished. Example: "teh " with the caret at 4 gives lastChar ' ', wordEnd 3, and a walk back
    /// to 0, so word = "teh".
    /// </summary>
    private void TryAutoCorrectLastWord()
    {
        var text = GetInputPlainText();
        if (SpellCheckAutoCorrectPolicy.ShouldIgnoreLine(text, AppSettings.Instance.SpellCheckAutoCorrectIgnoredLinePrefixes))
            return;

        int caret = GetCaretPlainOffset();
        if (caret <= 0 || caret > text.Length) return;
        char lastChar = text[caret - 1];
        if (!char.IsWhiteSpace(lastChar)) return;
        int wordEnd = caret - 1;
        // The character before the whitespace must be a letter or digit, so "hi! " never triggers
        // a correction.
        if (wordEnd <= 0 || !char.IsLetterOrDigit(text[wordEnd - 1])) return;
        int wordStart = wordEnd;
        while (wordStart > 0 && IsAutoCorrectWordChar(text[wordStart - 1])) wordStart--;
        if (wordStart >= wordEnd) return;
        if (SpellCheckAutoCorrectPolicy.IsChannelNameToken(text, wordStart)) return;
        if (SpellCheckAutoCorrectPolicy.IsIrcIdentifierToken(text, wordStart, wordEnd)) return;
        var word = text[wordStart..wordEnd];

        // A one-shot keep-word entry: if it names this exact word at this start offset, the
        // correction is skipped once. The entry is cleared whether it matched or not.
        if (_autoCorrectUndoKeepWord != null)
        {
            bool suppress = wordStart == _autoCorrectUndoKeepWordStart &&
                string.Equals(word, _autoCorrectUndoKeepWord, StringComparison.Ordinal);
            _autoCorrectUndoKeepWord = null;
            _autoCorrectUndoKeepWordStart = -1;
            if (suppress) return;
        }

        // Nicknames, service names, chat technical terms, known IRC terms and user-listed
        // exceptions are never corrected.
        if (IsNicknameOrServiceName(word) || IsCommonChatTechnicalTerm(word) || IrcSpellingDictionary.IsKnownTerm(word) || IsAutoCorrectException(word)) return;

        // The spelling error is looked up at the word's start pointer. A null result means the
        // spell checker sees no error there.
        var error = InputBox.GetSpellingError(GetTextPointerAtPlainOffset(InputBox.Document, wordStart));
        if (error == null) return;
        var suggestion = error.Suggestions.FirstOrDefault();
        if (string.IsNullOrEmpty(suggestion)) return;

        // The original word, replacement, position and boundary character are recorded before the
        // replacement is applied.
        _lastAutoCorrectOriginal = word;
        _lastAutoCorrectResult = suggestion;
        _lastAutoCorrectWordStart = wordStart;
        _lastAutoCorrectBoundaryChar = lastChar;
        error.Correct(suggestion);
    }

    /// <summary>
    /// The exception list is re-parsed on every call, split on commas, semicolons and whitespace,
    /// and compared case-insensitively. Example: "irc; tmux" matches "IRC".
    /// </summary>
    private static bool IsAutoCorrectException(string word)
    {
        if (string.IsNullOrWhiteSpace(word)) return false;
        var raw = AppSettings.Instance.SpellCheckAutoCorrectExceptions;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var entries = raw.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var entry in entries)
        {
            if (string.Equals(entry, word, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Nicknames are compared case-insensitively against the active buffer's user list only. With
    /// no active buffer, only service names match.
    /// </summary>
    private bool IsNicknameOrServiceName(string word)
    {
        if (WellKnownServiceNames.Contains(word)) return true;
        var buf = ViewModel.ActiveBuffer;
        if (buf != null)
        {
            foreach (var nick in buf.Users)
            {
                if (string.Equals(nick.Nick, word, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }

    // ---- Buffer selection ----

    private void BufferTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // The selected tree item decides what the main pane shows. Each case clears the other
        // targets, so at most one of buffer, network info or group info is set.
        switch (e.NewValue)
        {
            case BufferViewModel buf:
                ViewModel.InfoNetwork = null;
                ViewModel.InfoGroup = null;
                ViewModel.ActiveBuffer = buf;
                RememberLastNormalConversation(buf);
                break;
            case SidebarSectionViewModel:
                // Sections are headers, not conversation roots; selecting one
                // leaves the current conversation context unchanged.
                break;
            case NetworkViewModel net:
                ViewModel.InfoGroup = null;
                ViewModel.InfoNetwork = net;
                ViewModel.ActiveBuffer = null;
                break;
            case NetworkGroupViewModel group:
                ViewModel.InfoNetwork = null;
                ViewModel.InfoGroup = group;
                ViewModel.ActiveBuffer = null;
                break;
            // Any other value, including null when the selection is cleared, clears all three.
            default:
                ViewModel.InfoNetwork = null;
                ViewModel.InfoGroup = null;
                ViewModel.ActiveBuffer = null;
                break;
        }
    }

    /// <summary>
    /// Saves the group name, profile id and buffer name. Nothing is saved if no group contains the
    /// buffer's network, and null ids or names are stored as empty strings.
    /// </summary>
    private void RememberLastNormalConversation(BufferViewModel buffer)
    {
        var group = ViewModel.NetworkGroups.FirstOrDefault(g => g.Networks.Contains(buffer.Network));
        if (group is null) return;
        var settings = AppSettings.Instance;
        settings.LastActiveGroupName = group.Name;
        settings.LastActiveProfileId = buffer.Network.Profile.Id ?? "";
        settings.LastActiveBufferName = buffer.Name ?? "";
    }

    // ---- Sidebar right-click ----

    private void AddServerToGroup(NetworkGroupViewModel group)
    {
        // The new profile starts with the group's name. Cancelling the dialog returns before the
        // group is changed.
        var profile = new ServerProfile { Name = group.Name };
        var dialog = new NetworkSettingsWindow(profile) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        // The network is added and its server buffer activated before saving. If the save fails,
        // the network stays for this session and an error line explains this.
        var vm = ViewModel.AddNetworkToGroup(group, profile);
        ViewModel.ActiveBuffer = vm.ServerBuffer;
        if (!ViewModel.TrySaveProfiles())
            vm.ServerBuffer.AddLine(MessageKind.Error, "",
                "*** This connection is available for the current session, but TorreTia could not save it. Open Network Settings and save again before restarting.");
        // Connects only when AutoConnect was set in the dialog.
        if (profile.AutoConnect)
            Services.TaskReliability.Observe(ViewModel.ConnectAsync(vm), "connect: " + vm.Profile.Name);
    }

    private void NewNetwork_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new RenameGroupWindow("New Network", "Heading name (e.g. the network's name)", "New Network", actionText: "Save")
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true) return;

        var group = ViewModel.AddGroup(new NetworkGroup { Name = dialog.ResultName }, false);
        AddServerToGroup(group);
    }

    /// <summary>
    /// The menu opens at the mouse pointer. Theme styles are applied only when those resources
    /// exist, and each item runs its action on Click.
    /// </summary>
    private ContextMenu BuildContextMenu(UIElement placementTarget, params (string Header, Action Action)[] items)
    {
        var menu = new ContextMenu { PlacementTarget = placementTarget, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        if (Application.Current.Resources["MossContextMenuStyle"] is Style menuStyle)
            menu.Style = menuStyle;
        var menuItemStyle = Application.Current.Resources["MossMenuItemStyle"] as Style;
        foreach (var (header, action) in items)
        {
            var mi = new MenuItem { Header = header };
            if (menuItemStyle != null)
                mi.Style = menuItemStyle;
            mi.Click += (_, _) => action();
            menu.Items.Add(mi);
        }
        return menu;
    }

    // ---- Hyperlink double-click / links in transcript ----

        private void MessageDisplay_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Reset on every press. Each branch below that consumes the click sets it again.
        _suppressTranscriptFocusOnMouseUp = false;
        var pos = e.GetPosition(MessageDisplay);
        // Snapping to text always yields a nearby position. The check near the end uses false
        // instead to tell whether the click hit empty space.
        var docPos = MessageDisplay.GetPositionFromPoint(pos, true);
        if (docPos == null) return;

        // Walk up the logical tree of the clicked element so a link/tag inside an
        // inline is still handled here.
        MessageLine? clickedMessageLine = null;
        // Content elements expose Parent directly; other elements go through LogicalTreeHelper.
        // The innermost matching Tag wins, because the walk starts at the clicked position.
        for (var parent = docPos.Parent; parent != null; parent = parent is FrameworkContentElement ce ? ce.Parent : System.Windows.LogicalTreeHelper.GetParent(parent))
        {
            if (parent is FrameworkContentElement fce && fce.Tag is MircText.InlineUserMarker marker && e.ClickCount == 1)
            {
                _suppressTranscriptFocusOnMouseUp = true;
                e.Handled = true;
                OpenPinnedUserPeekForInlineUser(marker.Line, marker.Nick);
                return;
            }
            if (parent is FrameworkContentElement senderElement && senderElement.Tag is MircText.SenderMarker senderMarker && e.ClickCount == 1 && !string.IsNullOrWhiteSpace(senderMarker.Line.Sender))
            {
                _suppressTranscriptFocusOnMouseUp = true;
                e.Handled = true;
                OpenPinnedUserPeekForMessage(senderMarker.Line);
                return;
            }
            // The censored-word toggle works on any click count. The mask is at least one '*'; for
            // "word" it is "****". If the run currently shows the mask, the original is revealed,
            // otherwise it is masked again.
            if (parent is Hyperlink censoredSpan && censoredSpan.Tag is MircText.CensoredWordMarker censored)
            {
                _suppressTranscriptFocusOnMouseUp = true;
                e.Handled = true;
                var masked = new string('*', Math.Max(1, censored.OriginalDisplay.Length));
                var currentRun = censoredSpan.Inlines.FirstOrDefault() as Run;
                var currentlyRevealed = currentRun != null && string.Equals(currentRun.Text, masked, StringComparison.Ordinal);
                censoredSpan.Inlines.Clear();
                censoredSpan.Inlines.Add(new Run(currentlyRevealed ? censored.OriginalDisplay : masked));
                censoredSpan.ToolTip = currentlyRevealed ? "Filtered word revealed locally — click to hide again" : "Filtered word hidden locally — click to reveal";
                return;
            }
            if (parent is Hyperlink managerSpan && managerSpan.Tag is MircText.AliasManagerMarker manager)
            {
                _suppressTranscriptFocusOnMouseUp = true;
                e.Handled = true;
                var peekNetwork = FindPeekNetwork(manager.Line.NetworkName, manager.Line.NetworkHost);
                if (peekNetwork != null) ShowAliasViewer(peekNetwork, manager.Line.AliasIdentityKey);
                return;
            }
            // Records the innermost MessageLine tag seen during the walk, for the Mentions
            // navigation after the loop.
            if (parent is FrameworkContentElement messageElement &&
                messageElement.Tag is MessageLine peekableLine &&
                clickedMessageLine == null)
            {
                clickedMessageLine = peekableLine;
            }
            // Image and video URLs open in the in-app viewer when that setting is on; other URLs
            // go to TorManager.OpenUrl. A returned error is shown in a warning box.
            if (parent is Hyperlink span && span.Tag is MircText.LinkTag tag)
            {
                _suppressTranscriptFocusOnMouseUp = true;
                e.Handled = true;
                if (AppSettings.Instance.OpenMediaInApp)
                {
                    if (MircTextFormatter.IsImageUrl(tag.Url)) { new MediaViewerWindow(tag.Url, isVideo: false).Show(); return; }
                    if (MircTextFormatter.IsVideoUrl(tag.Url)) { new MediaViewerWindow(tag.Url, isVideo: true).Show(); return; }
                }
                var error = TorManager.OpenUrl(tag.Url);
                if (error != null)
                    MessageBox.Show(this, "Couldn't open this link:\n\n" + tag.Url + "\n\n" + error.Message, "TorreTia", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        var activeBuffer = ViewModel.ActiveBuffer;
        // In a Mentions buffer, a single click on a line carrying navigation data jumps to the
        // source message. The buffer is matched by name case-insensitively within the same
        // network, and the line by LocalId.
        if (e.ClickCount == 1 &&
            clickedMessageLine != null &&
            activeBuffer is { Kind: BufferKind.Mentions } &&
            !string.IsNullOrWhiteSpace(clickedMessageLine.NavigationBufferName) &&
            clickedMessageLine.NavigationMessageLocalId is { } sourceLocalId)
        {
            var sourceBuffer = activeBuffer.Network.Buffers
                .FirstOrDefault(buffer => string.Equals(buffer.Name, clickedMessageLine.NavigationBufferName, StringComparison.OrdinalIgnoreCase));
            var sourceLine = sourceBuffer?.Messages.FirstOrDefault(line => line.LocalId == sourceLocalId);
            if (sourceBuffer != null && sourceLine != null)
            {
                _suppressTranscriptFocusOnMouseUp = true;
                e.Handled = true;
                ViewModel.ActiveBuffer = sourceBuffer;
                // Queued at Loaded priority so the scroll runs after pending layout and render
                // work for the newly active buffer.
                Dispatcher.BeginInvoke(
                    new Action(() => BringTranscriptLineIntoView(sourceLine)),
                    System.Windows.Threading.DispatcherPriority.Loaded);
                return;
            }
        }

        // Double-click empty space in a channel transcript -> open Channel Settings.
        if (e.ClickCount != 2 || ViewModel.ActiveBuffer is not { Kind: BufferKind.Channel } buf)
            return;
        // A null unsnapped position means the click hit no text, so only a double-click on empty
        // space opens Channel Settings.
        if (MessageDisplay.GetPositionFromPoint(pos, false) != null)
            return;

        _suppressTranscriptFocusOnMouseUp = true;
        e.Handled = true;
        var dialog = new ChannelSettingsWindow(buf.Network, buf.Name) { Owner = this };
        dialog.ShowDialog();
    }

    private void BringTranscriptLineIntoView(MessageLine targetLine)
    {
        // Forces layout first so BringIntoView works against the current content.
        MessageDisplay.UpdateLayout();
        foreach (var block in MessageDisplay.Document.Blocks)
        {
            if (block is not Paragraph paragraph) continue;
            foreach (var inline in paragraph.Inlines)
            {
                // The first inline that belongs to the message is scrolled to, and live-follow is
                // switched off afterwards.
                if (!InlineBelongsToMessage(inline, targetLine)) continue;
                inline.BringIntoView();
                SetMessageFollowLive(false);
                return;
            }
        }
    }
}
