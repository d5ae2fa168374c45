/*
 * Handles the message input box and the keyboard and upload actions around it: it keeps per-buffer
 * drafts, clears the box after sends, applies bold, italic and underline, and runs Tab completion.
 * It also routes page and Home/End keys to the transcript or nick list, decides whether typed
 * input needs a live connection, uploads images into the draft, and sends pasted multi-line text
 * one line at a time. The members share window state: `_draftBuffer` and `_bufferDrafts` hold
 * drafts, the `_completion*` fields hold Tab cycling state, and one-shot flags such as
 * `_suppressAutoCorrect`, `_tabCompletionApplying` and `_recoveryRestoreInProgress` tell
 * `CompleteProgrammaticInputUpdate` which follow-up work to skip after the box text is replaced in
 * code.
 */
using System.Collections.Concurrent;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using System.Windows.Threading;

namespace TorreTia.App.Views;

public partial class MainWindow
{
    /// <summary>
    /// Runs once a programmatic change to the box has finished. It does nothing for nested
    /// replacements or while `_programmaticInputUpdateDepth` is non-zero, so only the outermost
    /// change stores the draft and resets completion.
    /// </summary>
    private void CompleteProgrammaticInputUpdate(bool isOutermostReplacement)
    {
        if (!isOutermostReplacement || _programmaticInputUpdateDepth != 0)
            return;

        // The draft is the raw formatted string built from the document, not the plain text, so
        // bold and colour survive a buffer switch. It is written to both the dictionary and the
        // buffer so they stay equal. A recovery restore skips this step so the value being
        // restored is not overwritten.
        if (!_recoveryRestoreInProgress && _draftBuffer is not null)
        {
            var rawInput = MircTextFormatter.BuildRawString(InputBox.Document, _inputDefaultForeground);
            _bufferDrafts[_draftBuffer] = rawInput;
            _draftBuffer.DraftText = rawInput;
        }

        // When the change came from Tab completion or carried the suppress flag, the completion
        // state is kept, so the next Tab continues the same cycle instead of starting over.
        if (!_tabCompletionApplying && !_suppressAutoCorrect && !_recoveryRestoreInProgress)
            ResetTabCompletion();
        // `_suppressAutoCorrect` is one-shot: it is cleared after every outermost update,
        // whichever branch ran.
        _suppressAutoCorrect = false;
    }

    /// <summary>
    /// A null buffer is ignored. Otherwise both the dictionary entry and `DraftText` become empty,
    /// so neither store can bring the old text back.
    /// </summary>
    private void ClearDraftForBuffer(BufferViewModel? buffer)
    {
        if (buffer is null) return;
        _bufferDrafts[buffer] = string.Empty;
        buffer.DraftText = string.Empty;
    }

    /// <summary>
    /// Resets the view model text, the draft, the autocorrect undo memory and the completion cycle
    /// before emptying the document. The -1 start marks that no word is kept for undo.
    /// </summary>
    private void ClearInputBox()
    {
        ViewModel.InputText = string.Empty;
        ClearDraftForBuffer(_draftBuffer);
        _lastAutoCorrectOriginal = null;
        _lastAutoCorrectResult = null;
        _autoCorrectUndoKeepWord = null;
        _autoCorrectUndoKeepWordStart = -1;
        ResetTabCompletion();
        SetInputPlainText(string.Empty);
    }

    /// <summary>
    /// The submitted buffer's draft is cleared first and unconditionally, so a send that finishes
    /// after the user switched away still leaves that buffer with no stale draft.
    /// </summary>
    private void ClearInputAfterSuccessfulSend(BufferViewModel submittedBuffer)
    {
        ClearDraftForBuffer(submittedBuffer);
        // Only touch the live box while the submitted buffer is still the
        // active one.
        if (!ReferenceEquals(ViewModel.ActiveBuffer, submittedBuffer))
            return;
        // Pins `_draftBuffer` to the submitted buffer, then sets the recovery flag so
        // `CompleteProgrammaticInputUpdate` neither saves a draft nor resets completion while the
        // box is emptied. The `finally` block clears the flag even if clearing throws.
        _draftBuffer = submittedBuffer;
        _recoveryRestoreInProgress = true;
        try
        {
            ViewModel.InputText = string.Empty;
            ClearDraftForBuffer(submittedBuffer);
            SetInputPlainText(string.Empty);
        }
        finally { _recoveryRestoreInProgress = false; }
        _lastAutoCorrectOriginal = null;
        _lastAutoCorrectResult = null;
        _autoCorrectUndoKeepWord = null;
        _autoCorrectUndoKeepWordStart = -1;
        // Completion is reset here, after the flag is cleared, because the guarded update skipped
        // it.
        ResetTabCompletion();
    }

    /// <summary>
    /// Maps a character offset that counts only text runs to a `TextPointer`. Element boundaries
    /// such as run and paragraph edges are stepped over without being counted. Example: runs "ab"
    /// and "cde" with target 3 give walked 2, then 2+3 &gt;= 3, so the pointer lands 1 character
    /// into "cde", between c and d. With no text, or an offset past the end, the result is
    /// `ContentEnd`.
    /// </summary>
    private static TextPointer GetTextPointerAtPlainOffset(FlowDocument doc, int targetOffset)
    {
        var pointer = doc.ContentStart;
        int walked = 0;
        while (pointer is not null)
        {
            if (pointer.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                int runLength = pointer.GetTextRunLength(LogicalDirection.Forward);
                if (walked + runLength >= targetOffset)
                    return pointer.GetPositionAtOffset(targetOffset - walked, LogicalDirection.Forward) ?? doc.ContentEnd;
                walked += runLength;
                // Jumps past the whole run at once instead of stepping character by character.
                pointer = pointer.GetPositionAtOffset(runLength);
            }
            else
            {
                pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
            }
        }
        return doc.ContentEnd;
    }

    private void ToggleInputBold()
    {
        // On a mixed selection, WPF returns `DependencyProperty.UnsetValue`. That is not equal to
        // Bold, so mixed text is made bold, not normal.
        var current = InputBox.Selection.GetPropertyValue(TextElement.FontWeightProperty);
        bool isBold = Equals(current, FontWeights.Bold);
        InputBox.Selection.ApplyPropertyValue(TextElement.FontWeightProperty,
            isBold ? FontWeights.Normal : FontWeights.Bold);
    }

    private void ToggleInputItalic()
    {
        var current = InputBox.Selection.GetPropertyValue(TextElement.FontStyleProperty);
        bool isItalic = Equals(current, FontStyles.Italic);
        InputBox.Selection.ApplyPropertyValue(TextElement.FontStyleProperty,
            isItalic ? FontStyles.Normal : FontStyles.Italic);
    }

    private void ToggleInputUnderline()
    {
        // A mixed selection returns `UnsetValue`, not a collection, so `current` is null and the
        // comparison is false. The selection is then underlined. Removing underline applies an
        // empty collection.
        var current = InputBox.Selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
        bool isUnderlined = current?.Count > 0;
        InputBox.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty,
            isUnderlined ? new TextDecorationCollection() : TextDecorations.Underline);
    }

    /// <summary>
    /// Sets each formatting property back to the box defaults: weight, style, decorations, the
    /// default input foreground and a transparent background. It then returns focus to the box,
    /// because this is usually triggered from outside it.
    /// </summary>
    private void ResetInputFormatting()
    {
        InputBox.Selection.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
        InputBox.Selection.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
        InputBox.Selection.ApplyPropertyValue(Inline.TextDecorationsProperty, new TextDecorationCollection());
        InputBox.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, _inputDefaultForeground);
        InputBox.Selection.ApplyPropertyValue(TextElement.BackgroundProperty, Brushes.Transparent);
        InputBox.Focus();
    }

    private void ScrollTranscriptPageUp()
    {
        // When an earlier part of the transcript still has to be loaded, the page-up is deferred.
        // Otherwise it runs at once on the scroll viewer, or on `MessageDisplay` if none is found.
        var viewer = GetMessageScrollViewer();
        if (viewer is not null)
        {
            var expectedBuffer = ViewModel.ActiveBuffer;
            if (expectedBuffer is not null && ShouldHydrateEarlierTranscriptPrefix(viewer))
            {
                // Live-follow is turned off before hydrating so newly added content does not pull
                // the view back to the bottom.
                SetMessageFollowLive(false);
                HydrateEarlierTranscriptPrefix(expectedBuffer, viewer);
                // Queued at Background priority so the page-up runs after the hydrated content has
                // been handled. The active-buffer check drops the scroll if the user switched
                // conversations in between, and the viewer is looked up again because it may have
                // been recreated.
                Dispatcher.BeginInvoke(() =>
                {
                    if (!ReferenceEquals(ViewModel.ActiveBuffer, expectedBuffer))
                        return;
                    var materializedViewer = GetMessageScrollViewer();
                    if (materializedViewer is not null)
                        materializedViewer.PageUp();
                    else
                        MessageDisplay.PageUp();
                    SetMessageFollowLive(false);
                }, DispatcherPriority.Background);
                return;
            }
        }

        if (viewer is not null)
            viewer.PageUp();
        else
            MessageDisplay.PageUp();
        SetMessageFollowLive(false);
    }

    private void ScrollTranscriptPageDown()
    {
        if (GetMessageScrollViewer() is { } viewer)
            viewer.PageDown();
        else
            MessageDisplay.PageDown();

        // Paging down can reach the bottom, so live-follow is decided from the resulting position.
        // The check is queued instead of run immediately so it reads the offset after the
        // page-down.
        Dispatcher.BeginInvoke(() => SetMessageFollowLive(IsMessageDisplayNearBottom()), DispatcherPriority.Input);
    }

    private void ScrollTranscriptHome()
    {
        var viewer = GetMessageScrollViewer();
        if (viewer is not null)
            viewer.ScrollToTop();
        else
            MessageDisplay.ScrollToHome();
        SetMessageFollowLive(false);
        // Reaching the top may expose an unloaded earlier prefix. A render flush is scheduled for
        // it rather than loading synchronously.
        if (ShouldHydrateEarlierTranscriptPrefix(viewer))
            SchedulePendingMessageRenderFlush();
    }

    private void ScrollTranscriptEnd()
    {
        if (GetMessageScrollViewer() is { } viewer)
            viewer.ScrollToBottom();
        else
            MessageDisplay.ScrollToEnd();
        // Scrolling to the end always resumes live-follow, unlike the other three actions, which
        // leave it off or decide it from position.
        SetMessageFollowLive(true);
    }

    /// <summary>
    /// Returns true when the key was consumed. Ctrl+Home/End always targets the transcript, even
    /// from the input box.
    /// </summary>
    private bool HandleGlobalScrollNavigation(System.Windows.Input.KeyEventArgs e)
    {
        var modifiers = Keyboard.Modifiers;
        if (modifiers == ModifierKeys.Control &&
            e.Key is Key.Home or Key.End)
        {
            e.Handled = true;
            if (e.Key == Key.Home)
                ScrollTranscriptHome();
            else
                ScrollTranscriptEnd();
            return true;
        }

        // Plain Home and End inside the input box move the caret, so they are left to the box.
        // Page Up and Page Down still scroll the transcript from there.
        if (InputBox.IsKeyboardFocusWithin &&
            e.Key is Key.Home or Key.End)
            return false;
        // Any other modifier combination, or a key that is not a navigation key, is passed through
        // unhandled.
        if (modifiers != ModifierKeys.None || !IsScrollNavigationKey(e.Key))
            return false;

        e.Handled = true;
        // When the pointer is over a visible nick list, the navigation key scrolls that list
        // instead of the transcript.
        if (NickList.IsVisible && NickList.IsMouseOver && GetNickListScrollViewer() is { } nickListViewer)
        {
            switch (e.Key)
            {
                case Key.PageUp: nickListViewer.PageUp(); break;
                case Key.PageDown: nickListViewer.PageDown(); break;
                case Key.Home: nickListViewer.ScrollToTop(); break;
                case Key.End: nickListViewer.ScrollToBottom(); break;
            }
            return true;
        }

        switch (e.Key)
        {
            case Key.PageUp:
                ScrollTranscriptPageUp();
                break;
            case Key.PageDown:
                ScrollTranscriptPageDown();
                break;
            case Key.Home:
                ScrollTranscriptHome();
                break;
            case Key.End:
                ScrollTranscriptEnd();
                break;
        }

        return true;
    }

    /// <summary>
    /// Decides whether input can only be handled with a live connection. Blank input never needs
    /// one. Plain text, or text escaped with a leading "//", needs one only in channel or query
    /// buffers.
    /// </summary>
    private static bool InputNeedsLiveConnection(string input, BufferKind bufferKind)
    {
        if (string.IsNullOrWhiteSpace(input))
            return false;

        if (!input.StartsWith('/'))
            return bufferKind is BufferKind.Channel or BufferKind.Query;
        if (input.StartsWith("//", StringComparison.Ordinal))
            return bufferKind is BufferKind.Channel or BufferKind.Query;

        // Spaces after the slash are skipped, and the command is the first word, lower-cased.
        // Example: "/ J #room" gives raw "J #room" and cmd "j", so the result is true. "/help"
        // matches nothing in the list and returns false.
        var raw = input[1..].TrimStart();
        var spaceIndex = raw.IndexOf(' ');
        var cmd = (spaceIndex < 0 ? raw : raw[..spaceIndex]).ToLowerInvariant();

        return cmd switch
        {
            "join" or "part" or "nick" or "kick" or "mode" or "away"
            or "back" or "j"
            or "leave" or "query" or "quote"
            or "topic" or "whois" or "names" or "cycle" or "msg" or "raw"
            or "ban" or "who" or "hop" or "me" or "ms" or "cs" or "ns"
            or "notice" or "invite" or "rejoin" or "chanserv" or "nickserv" or "memoserv" => true,
            _ => false
        };
    }

    /// <summary>
    /// The key handler is async, but the event is synchronous, so the task is passed to
    /// `TaskReliability.Observe` with a label instead of being awaited.
    /// </summary>
    private void InputBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        => TaskReliability.Observe(HandleInputBoxKeyDownAsync(sender, e), "Message input key handling");

    private async Task UploadClipboardImageAsync(BufferViewModel? originBuffer = null)
    {
        // The origin buffer is fixed before any await, so a later conversation switch does not
        // change where the URL goes.
        originBuffer ??= ViewModel.ActiveBuffer;
        var bytes = ScreenshotHelper.GetClipboardImageBytes();
        if (bytes is null)
        {
            System.Windows.MessageBox.Show(this,
                "Couldn't read an image from the clipboard - it may not actually contain one, or it couldn't be decoded.",
                "TorreTia", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The generated name is a PNG name stamped with the local date and time to the second.
        await UploadImageBytesAsync(bytes, $"torretia-{DateTime.Now:yyyyMMdd-HHmmss}.png", originBuffer);
    }

    private async void UploadFromComputer_Click(object sender, RoutedEventArgs e)
    {
        // The buffer is captured before the modal dialog opens, so it stays the one active when
        // the user clicked.
        var originBuffer = ViewModel.ActiveBuffer;

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a Picture to Upload",
            Filter = "Image files (*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        byte[] bytes;
        try
        {
            // The length is checked from file metadata first, so an oversized file is refused
            // without being read. The same limit is passed to the bounded read.
            const long maxInteractiveImageBytes = 52_428_800L; // 50 MiB
            var metadata = new System.IO.FileInfo(dialog.FileName);
            if (metadata.Length > maxInteractiveImageBytes)
            {
                System.Windows.MessageBox.Show(this,
                    "That image is larger than 50 MB. TorreTia did not load it into memory for upload.",
                    "TorreTia", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            bytes = await JsonFileSafety.ReadAllBytesWithRetryBoundedAsync(
                dialog.FileName, maxInteractiveImageBytes, _windowLifetimeCts.Token);
        }
        catch (OperationCanceledException) when (_windowLifetimeCts.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, "Couldn't read that file:\n\n" + ex.Message,
                "TorreTia", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await UploadImageBytesAsync(bytes, System.IO.Path.GetFileName(dialog.FileName), originBuffer);
    }

    private async Task UploadImageBytesAsync(byte[] bytes, string fileName, BufferViewModel? originBuffer = null)
    {
        if (!EnsureImageUploadsEnabled(showPrompt: true))
            return;
        originBuffer ??= ViewModel.ActiveBuffer;
        if (originBuffer == null)
            return;

        // Starting an upload cancels any upload already running. The new source is linked to the
        // window lifetime, so closing the window cancels it too.
        _imageUploadCts?.Cancel();
        var operationCts = CancellationTokenSource.CreateLinkedTokenSource(_windowLifetimeCts.Token);
        _imageUploadCts = operationCts;
        var cancellationToken = operationCts.Token;
        try
        {
            // The confirmation dialog is modal. "Don't ask again" is saved even if the user then
            // declines this upload.
            if (AppSettings.Instance.ConfirmBeforeImageUpload)
            {
                var confirmation = new UploadConfirmWindow(bytes) { Owner = this };
                confirmation.ShowDialog();
                if (confirmation.DontAskAgain)
                    AppSettings.Instance.ConfirmBeforeImageUpload = false;
                if (!confirmation.Confirmed)
                    return;
            }
            // Checked after the dialog, because a newer upload or a window close may have happened
            // while it was open.
            cancellationToken.ThrowIfCancellationRequested();

            var (url, error) = await ImageUploader.UploadAsync(
                bytes, fileName, AppSettings.Instance.ImageUploadService, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Upload errors are shown only while the window is still alive, since a message box
            // owned by a closing window is pointless.
            if (error is not null)
            {
                if (!_windowLifetimeCts.IsCancellationRequested)
                {
                    System.Windows.MessageBox.Show(this, "Upload failed:\n\n" + error, "TorreTia",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else if (!string.IsNullOrWhiteSpace(url))
            {
                // If the origin conversation was closed, the URL is not lost: it is written as a
                // system line in the server buffer.
                if (!originBuffer.Network.OwnsLiveBuffer(originBuffer))
                {
                    originBuffer.Network.ServerBuffer.AddLine(MessageKind.System, "",
                        "*** Image upload completed, but " + originBuffer.DisplayName
                        + " is no longer open. The URL was not inserted: " + url);
                }
                else if (ReferenceEquals(ViewModel.ActiveBuffer, originBuffer)
                    && ReferenceEquals(_draftBuffer, originBuffer))
                {
                    // The URL is appended to the raw formatted text with one separating space, or
                    // it stands alone when the box is empty. Suppressing autocorrect keeps the URL
                    // from being altered, and `CaptureCurrentDraft` then stores the new text as
                    // the draft.
                    _suppressAutoCorrect = true;
                    var rawInput = MircTextFormatter.BuildRawString(InputBox.Document, _inputDefaultForeground);
                    SetInputPlainText(rawInput.Length > 0 ? rawInput + " " + url : url);
                    InputBox.Focus();
                    CaptureCurrentDraft();
                }
                else
                {
                    // The user switched conversations: append the URL to the
                    // origin buffer's draft instead of the live box.
                    var targetDraft = originBuffer.DraftText ?? string.Empty;
                    // Same joining rule as the live box. A stored draft of "look" becomes "look "
                    // followed by the URL.
                    var merged = targetDraft.Length > 0 ? targetDraft + " " + url : url;
                    originBuffer.DraftText = merged;
                    _bufferDrafts[originBuffer] = merged;
                    originBuffer.Network.ServerBuffer.AddLine(MessageKind.System, "",
                        "*** Image upload completed for " + originBuffer.DisplayName
                        + "; the URL was added to that conversation's draft.");
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancelled by closing the window or by a newer upload; nothing to report.
        }
        finally
        {
            // Only the upload that still owns the field clears it. If an older upload finishes
            // after a newer one started, it leaves the newer source in place, but it always
            // disposes its own.
            if (ReferenceEquals(_imageUploadCts, operationCts))
                _imageUploadCts = null;
            operationCts.Dispose();
        }
    }

    /// <summary>
    /// The first Tab finds the word before the caret and builds a sorted, case-insensitively
    /// distinct candidate list. Later presses reuse that list until the state is reset. The word
    /// runs back from the caret to the nearest whitespace, so an empty word, such as right after a
    /// space, does nothing.
    /// </summary>
    private void HandleTabCompletion(bool reverse = false)
    {
        var buffer = ViewModel.ActiveBuffer;
        if (buffer is null) return;

        var raw = GetInputPlainText();
        int caret = Math.Clamp(GetCaretPlainOffset(), 0, raw.Length);

        if (_completionPrefix is null)
        {
            int wordStart = caret;
            while (wordStart > 0 && !char.IsWhiteSpace(raw[wordStart - 1])) wordStart--;
            string partial = raw[wordStart..caret];
            if (partial.Length == 0) return;

            _completionPrefix = partial;
            _completionIndex = 0;

            // The candidate source depends on the word's first character: a leading "/" gives
            // known commands, "#" gives channel buffers on the same network, and anything else
            // gives nicknames.
            if (partial.StartsWith('/') && !partial.Contains(' '))
            {
                var cmdPartial = partial[1..];
                _completionCandidates = KnownCommands
                    .Where(c => c.StartsWith(cmdPartial, StringComparison.OrdinalIgnoreCase))
                    .Select(c => "/" + c)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            else if (partial.StartsWith('#'))
            {
                _completionCandidates = buffer.Network.Buffers
                    .Where(b => b.Kind == BufferKind.Channel &&
                                b.Name.StartsWith(partial, StringComparison.OrdinalIgnoreCase))
                    .Select(b => b.Name)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            else
            {
                IEnumerable<string> nicks = buffer.Users.Select(u => u.Nick);
                // For channels, the client's channel state is used when available, in place of the
                // buffer's own user list.
                if (buffer.Kind == BufferKind.Channel &&
                    buffer.Network.Client.TryGetChannelState(buffer.Name, out var chanState))
                {
                    nicks = chanState.Users.Values.Select(u => u.Nick);
                }
                _completionCandidates = nicks
                    .Where(n => !string.IsNullOrWhiteSpace(n) && n.StartsWith(partial, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            _completionWordStart = wordStart;
        }

        if (_completionCandidates is not { Count: > 0 })
        {
            ResetTabCompletion();
            return;
        }

        // `SelectIndex` is given the current index, count, direction and whether a candidate was
        // already chosen. The index it returns is stored for the next press.
        var next = TorreTia.App.Services.TabCompletionCycle.SelectIndex(
            _completionIndex,
            _completionCandidates.Count,
            reverse,
            _completionHasSelected);
        var candidate = _completionCandidates[next];
        _completionIndex = next;
        _completionHasSelected = true;

        // On the first Tab, the text to replace is the typed partial. Afterwards it is the
        // previously inserted candidate. Example: "hi ali" with the caret at 6 gives wordStart 3
        // and length 3. Inserting "alice" makes the length 5, so the next Tab replaces positions 3
        // to 8 with the next candidate.
        if (_completionReplacementLength == 0)
            _completionReplacementLength = caret - _completionWordStart;

        // Clamped so a replacement length that no longer fits the current text cannot index past
        // its end.
        int replaceEnd = Math.Clamp(_completionWordStart + _completionReplacementLength, _completionWordStart, raw.Length);
        var prefix = raw[..(_completionWordStart)];
        var suffix = raw[replaceEnd..];
        _suppressAutoCorrect = true;
        // This flag is what `CompleteProgrammaticInputUpdate` checks before resetting completion,
        // so inserting the candidate does not end the cycle. It is cleared in `finally`.
        _tabCompletionApplying = true;
        try
        {
            SetInputPlainText(prefix + candidate + suffix, prefix.Length + candidate.Length);
            _completionReplacementLength = candidate.Length;
        }
        finally
        {
            _tabCompletionApplying = false;
        }
    }

    private void ResetTabCompletion()
    {
        _completionPrefix = null;
        _completionCandidates = null;
        _completionIndex = 0;
        _completionHasSelected = false;
        _completionWordStart = 0;
        _completionReplacementLength = 0;
    }

    /// <summary>
    /// Example: "a\r\n\r\nb\r\n" becomes "a\n\nb\n", then ["a","","b",""]. The trailing entry is
    /// dropped, then blank lines are removed, giving ["a","b"]. Null input returns an empty array.
    /// </summary>
    private static string[] NormalizePastedLines(string? text)
    {
        // Normalize line endings first so Windows-style clipboard content
        // is split the same way as macOS/Linux content.
        var lines = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        if (lines.Length > 1 && lines[^1].Length == 0)
            lines = lines[..^1];
        return lines.Where(line => line.Length > 0).ToArray();
    }

    /// <summary>
    /// Returns true only when every line was sent. Each early exit puts the unsent text back in the
    /// box and in `ViewModel.InputText`, so nothing is lost.
    /// </summary>
    private async Task<bool> TrySendMultipleLinesAsync(string[] lines, BufferViewModel buffer, bool sendLiterally = false)
    {
        if (lines.Length == 0) return false;

        var combinedText = string.Join(Environment.NewLine, lines);
        if (buffer.Network.State != ConnectionState.Connected)
        {
            SetInputPlainText(combinedText);
            ViewModel.InputText = combinedText;
            buffer.AddLine(
                MessageKind.Error,
                "",
                "Not connected — the pasted lines were kept in the message box.");
            return false;
        }

        var confirm = System.Windows.MessageBox.Show(this,
            $"That's {lines.Length} lines. Send each one as its own message?",
            "TorreTia",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
        {
            SetInputPlainText(combinedText);
            ViewModel.InputText = combinedText;
            return false;
        }

        if (_windowLifetimeCts.IsCancellationRequested)
            return false;

        // The session generation is captured before the box is cleared and before the first send.
        // A reconnect during the loop then stops the remaining lines instead of sending them into
        // a new session.
        var sendSessionGeneration = buffer.Network.CaptureLiveSessionGeneration();
        ClearInputBox();

        for (var index = 0; index < lines.Length; index++)
        {
            if (_windowLifetimeCts.IsCancellationRequested)
                return false;

            if (!buffer.Network.IsLiveSessionCurrent(sendSessionGeneration) ||
                !buffer.Network.OwnsLiveBuffer(buffer))
            {
                // The kept text starts at the current index, so the line that was not sent is kept
                // along with all later ones.
                var remaining = string.Join(Environment.NewLine, lines[index..]);
                SetInputPlainText(remaining);
                ViewModel.InputText = remaining;
                // The error line is written only if the network still owns this buffer.
                if (buffer.Network.OwnsLiveBuffer(buffer))
                {
                    buffer.AddLine(
                        MessageKind.Error,
                        "",
                        "Sending stopped because the IRC session or conversation changed. The remaining lines were kept in the message box.");
                }
                return false;
            }

            try
            {
                var line = lines[index];
                // Lines starting with "/" are commands, unless sent literally. Only non-command
                // lines are recorded as outgoing thread messages, and the same test tells the
                // auto-away service whether this was a message.
                if (sendLiterally || !line.TrimStart().StartsWith('/'))
                    RecordPendingThreadOutgoing(line);
                _autoAwayService.NotifyUserInput(buffer.Network, sendLiterally || !line.TrimStart().StartsWith('/'));
                if (sendLiterally)
                    await ViewModel.SendLiteralTextAsync(line, buffer);
                else
                    await ViewModel.SendTextAsync(line, buffer);
            }
            catch (Exception ex)
            {
                ErrorLogService.Write("Multi-line send", ex);

                var remaining = string.Join(Environment.NewLine, lines[index..]);
                SetInputPlainText(remaining);
                ViewModel.InputText = remaining;
                buffer.AddLine(
                    MessageKind.Error,
                    "",
                    "Sending stopped — the remaining lines were kept in the message box.");
                return false;
            }

            // A 600 ms pause separates consecutive lines but is skipped after the last one.
            // Closing the window during the pause ends the loop with false.
            if (index < lines.Length - 1)
            {
                try
                {
                    await Task.Delay(600, _windowLifetimeCts.Token);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }
        }

        return true;
    }
}
