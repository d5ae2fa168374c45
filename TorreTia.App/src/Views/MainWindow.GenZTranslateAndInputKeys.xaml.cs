/*
 * Handles the main window's chat input box in two ways: it translates the current draft through
 * GenZTranslationService, and it runs the input box's key-down handler. Translation takes a
 * snapshot of the trimmed draft and the active buffer, awaits the service, and shows
 * TranslateSendWindow for confirmation. It writes the result back only if the buffer and the draft
 * are still the same. The key handler checks, in order: autocorrect undo, Ctrl/Ctrl+Shift
 * shortcuts, Enter sends, Up/Down history, Tab completion, then formatting keys. Its state lives
 * in fields shared with the rest of the partial class: the _lastAutoCorrect* values,
 * _suppressAutoCorrect, _inputHistoryController, _draftBuffer and _bufferDrafts.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;
using TorreTia.PluginApi;

namespace TorreTia.App.Views;

public partial class MainWindow : Window
{
    private async void OnGenZTranslateDraftClick(object sender, RoutedEventArgs e)
    {
        // The flag is set only after the empty-draft check and cleared in finally, so a second
        // menu click during a pending translation does nothing.
        if (_genZTranslationInProgress)
            return;

        var draft = GetInputPlainText().Trim();
        if (draft.Length == 0)
        {
            MessageBox.Show(this, "Type a message first, then right-click the input to translate it.", "Gen Z Translator", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The menu item's Tag picks the mode, and any sender without a string Tag falls back to
        // "light"; unknown Tags also end up labelled "Light Gen Z" by the switch below.
        var mode = (sender as MenuItem)?.Tag as string ?? "light";
        // The active buffer is captured before the await so the result can be dropped if the user
        // switches conversation meanwhile.
        var targetBuffer = ViewModel.ActiveBuffer;
        _genZTranslationInProgress = true;
        try
        {
            var translated = await GenZTranslationService.ConvertAsync(draft, mode, _windowLifetimeCts.Token);
            // The result is discarded silently if the window is closing or the active buffer is no
            // longer the captured object.
            if (_isClosing || !ReferenceEquals(ViewModel.ActiveBuffer, targetBuffer))
                return;
            // The draft is compared ordinally after trimming, so any edit made while waiting, even
            // a case change, aborts the replace instead of overwriting the user's newer text.
            if (!string.Equals(GetInputPlainText().Trim(), draft, StringComparison.Ordinal))
            {
                MessageBox.Show(this, "The draft changed during translation, so it was left untouched.", "Gen Z Translator", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var modeLabel = mode switch
            {
                "full" => "Full Gen Z",
                "brainrot" => "Brainrot",
                "normal" => "Normal English",
                _ => "Light Gen Z"
            };
            // LastUsedLocalAi and LastFallbackReason are read right after this call's await, so
            // they describe this translation unless another call changed them in between.
            var modal = new TranslateSendWindow(
                targetBuffer?.Name ?? "Draft",
                draft,
                translated,
                modeLabel,
                GenZTranslationService.LastUsedLocalAi,
                draftOnly: true,
                fallbackReason: GenZTranslationService.LastFallbackReason) { Owner = this };
            if (modal.ShowDialog() == true)
            {
                // Checked again after the modal closes, because the user can edit the input while
                // the dialog is open.
                if (string.Equals(GetInputPlainText().Trim(), draft, StringComparison.Ordinal))
                {
                    SetInputPlainText(modal.TextToSend);
                    InputBox.Focus();
                }
            }
        }
        catch (OperationCanceledException) when (_windowLifetimeCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Gen Z draft translation", ex);
            MessageBox.Show(this, ex.Message, "Gen Z Translator", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on every exit path, including the early returns inside try.
            _genZTranslationInProgress = false;
        }
    }

    private async Task HandleInputBoxKeyDownAsync(object sender, KeyEventArgs e)
    {
        // Undo a just-autocorrected word: Backspace with the caret right
        // after the corrected word (one space trailing) restores what was
        // typed. Runs before anything else so the Backspace is consumed.
        if (e.Key == Key.Back && _lastAutoCorrectOriginal != null)
        {
            var doc = GetInputPlainText();
            var caret = GetCaretPlainOffset();
            var corrected = _lastAutoCorrectResult!;
            // The example values are an original "dont" (4 chars), a corrected "don't" (5 chars)
            // and a word start of 6. That gives afterWord = 11, so atBoundaryEnd needs caret 12
            // and atWordEnd needs caret 11.
            var afterWord = _lastAutoCorrectWordStart + corrected.Length;
            bool atBoundaryEnd = caret == afterWord + 1; // one space after the word
            bool atWordEnd = caret == _lastAutoCorrectWordStart + _lastAutoCorrectOriginal.Length + 1;
            bool undone = false;
            // Besides the caret position, the text must still hold the exact corrected word at its
            // recorded start, followed by the same boundary character. Any edit since the
            // correction therefore leaves the text alone.
            if ((atBoundaryEnd || atWordEnd)
                && afterWord < doc.Length
                && _lastAutoCorrectWordStart >= 0
                && doc.Length >= afterWord + 1
                && string.CompareOrdinal(doc, _lastAutoCorrectWordStart, corrected, 0, corrected.Length) == 0
                && doc[afterWord] == _lastAutoCorrectBoundaryChar)
            {
                undone = true;
                e.Handled = true;
                // Restore the original word, keep the boundary char the user
                // just typed, and put the caret at the end of the original so
                // the next keystroke continues the original WORD — without
                // this the caret sits where the corrected word ended and the
                // next letter gets inserted into the restored word, producing
                // "fighfting" instead of "fighting ".
                var restored = doc[.._lastAutoCorrectWordStart]
                    + _lastAutoCorrectOriginal
                    + doc[(afterWord + 1)..];
                var targetCaret = _lastAutoCorrectWordStart + _lastAutoCorrectOriginal.Length;
                // The flag is raised before SetInputPlainText, so it is already in force during
                // the text change that call makes.
                _suppressAutoCorrect = true;
                SetInputPlainText(restored, targetCaret);
                // Keeps the restored word and its start in separate fields, since the
                // _lastAutoCorrect* values are cleared just below.
                _autoCorrectUndoKeepWord = _lastAutoCorrectOriginal;
                _autoCorrectUndoKeepWordStart = _lastAutoCorrectWordStart;
            }
            // Cleared on every Backspace, whether or not the undo applied, so only the first
            // Backspace after a correction can revert it.
            _lastAutoCorrectOriginal = null;
            if (undone) return;
        }
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.F)
        {
            e.Handled = true;
            OpenSearchBar();
            return;
        }
        if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.T)
        {
            e.Handled = true;
            ReopenClosedBuffer();
            return;
        }
        // Only consumed when the clipboard holds an image; a text paste falls through to the box's
        // normal Ctrl+V handling.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.V
            && ScreenshotHelper.ClipboardHasImage())
        {
            e.Handled = true;
            // The key stays handled even if uploads are off, so the image is not pasted into the
            // box.
            if (!EnsureImageUploadsEnabled(true))
                return;
            // Reuse the user's active storage setting (same as drag-and-drop and the
            // screenshot buttons).
            await UploadClipboardImageAsync(ViewModel.ActiveBuffer);
            return;
        }
        if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.S)
        {
            e.Handled = true;
            if (!EnsureImageUploadsEnabled(true))
                return;
            // Screenshots always go to the temp image host.
            await TakeScreenshotAndUploadAsync(hideTorreTiaFirst: true);
            return;
        }
        // Every Enter is marked handled, so the box never inserts a newline; Ctrl+Enter sends the
        // text literally.
        if (e.Key == Key.Enter)
        {
            var ctrlHeld = Keyboard.Modifiers == ModifierKeys.Control;
            e.Handled = true;
            var typed = GetInputPlainText().Trim();
            // The "/np" check runs on the trimmed plain text before anything is built or sent, and
            // only for channel or query buffers.
            if (!ctrlHeld && (typed.Equals("/np", StringComparison.OrdinalIgnoreCase)
                || typed.Equals("/nowplaying", StringComparison.OrdinalIgnoreCase))
                && ViewModel.ActiveBuffer is { Kind: BufferKind.Channel or BufferKind.Query } npTarget)
            {
                _inputHistoryController.Reset();
                if (!AppSettings.Instance.NowPlayingAddonEnabled)
                {
                    ClearInputBox();
                    npTarget.AddLine(MessageKind.System, "", "*** The Now Playing add-on is disabled. Enable it under Tools → Add-ons.");
                    return;
                }
                await PreviewNowPlayingAsync(npTarget, replaceCurrentInput: true);
                return;
            }

            // Builds the raw string from the rich document with mIRC formatting codes; this, not
            // the plain text, is what gets sent.
            ViewModel.InputText = MircTextFormatter.BuildRawString(InputBox.Document, _inputDefaultForeground);
            var inputTrimmed = GetInputPlainText().TrimStart();
            if (inputTrimmed.Length > 0)
            {
                // Auto-away is notified for any non-empty input; literal sends and lines without a
                // leading '/' count as normal chat.
                var awayNet = ViewModel.ActiveBuffer?.Network;
                if (awayNet is not null)
                    _autoAwayService.NotifyUserInput(awayNet, isNormalChat: ctrlHeld || !inputTrimmed.StartsWith('/'));
            }

            // Split pasted multi-line text into individual messages.
            var multiTarget = ViewModel.ActiveBuffer;
            // Pasted text with line breaks is split; if it collapses to one line, the normal
            // single-send path below handles it.
            if (multiTarget is not null && (inputTrimmed.Contains('\n') || inputTrimmed.Contains('\r')))
            {
                var lines = NormalizePastedLines(inputTrimmed);
                if (lines.Length > 1)
                {
                    e.Handled = true;
                    if (await TrySendMultipleLinesAsync(lines, multiTarget, ctrlHeld))
                        _inputHistoryController.Reset();
                    return;
                }
            }

            // If the conversation backing the active buffer is not online, do not
            // queue an outbound line and silently mark success — that hides the new
            // logged message and looks like a lost connection. Allow /-commands
            // (e.g. /reconnect, /quit) through so users can still recover from the input.
            if (ViewModel.ActiveBuffer is { Network.State: not ConnectionState.Connected } offlineBuffer
                && InputNeedsLiveConnection(inputTrimmed, offlineBuffer.Kind))
            {
                offlineBuffer.AddLine(MessageKind.Error, "", "Not connected — reconnect this network, then send again.");
                e.Handled = true;
                return;
            }
            // Commands are not recorded as outgoing thread messages unless sent literally with
            // Ctrl.
            if (ctrlHeld || !inputTrimmed.StartsWith('/'))
                RecordPendingThreadOutgoing(inputTrimmed);

            var sentText = ViewModel.InputText;
            var sendTarget = ViewModel.ActiveBuffer;
            System.Threading.Tasks.Task sendTask;
            try
            {
                // The send task is started before the box is cleared, so the UI empties at once.
                // An exception thrown while starting it is logged and rethrown before anything is
                // cleared.
                sendTask = ctrlHeld
                    ? ViewModel.SendLiteralTextAsync(sentText, sendTarget)
                    : ViewModel.SendTextAsync(sentText, sendTarget);
            }
            catch (Exception ex)
            {
                ErrorLogService.Write("Start send input", ex);
                throw;
            }
            // The visible box is cleared only if the user is still on the target buffer.
            // _recoveryRestoreInProgress is raised around the clear and lowered in finally.
            if (sendTarget is not null && ReferenceEquals(ViewModel.ActiveBuffer, sendTarget))
            {
                _draftBuffer = sendTarget;
                _recoveryRestoreInProgress = true;
                try
                {
                    ViewModel.InputText = string.Empty;
                    ClearDraftForBuffer(sendTarget);
                    SetInputPlainText(string.Empty);
                }
                finally
                {
                    _recoveryRestoreInProgress = false;
                }
            }
            else
            {
                // The user has moved elsewhere, so only the stored draft for the target buffer is
                // dropped.
                ClearDraftForBuffer(sendTarget);
            }
            try
            {
                await sendTask;
                ClearInputAfterSuccessfulSend(sendTarget);
                _inputHistoryController.Reset();
            }
            catch (Exception ex)
            {
                ErrorLogService.Write("Send input", ex);
                if (sendTarget is not null)
                {
                    // On failure the raw text is put back into both the per-buffer draft map and
                    // the buffer's DraftText, so it reappears when that buffer is shown.
                    _bufferDrafts[sendTarget] = sentText;
                    sendTarget.DraftText = sentText;
                }
                // The visible box is refilled only when that buffer is both the draft owner and
                // still active, so a failed send never overwrites another conversation's input.
                if (ReferenceEquals(_draftBuffer, sendTarget) && ReferenceEquals(ViewModel.ActiveBuffer, sendTarget))
                {
                    ViewModel.InputText = sentText;
                    SetInputPlainText(sentText);
                }
                sendTarget?.AddLine(MessageKind.Error, "", "Send failed — your text was kept in that conversation's message box. Try again after checking the connection.");
            }
            return;
        }

        if (e.Key == Key.Up && Keyboard.Modifiers == ModifierKeys.None)
        {
            var history = ViewModel.GetInputHistoryForBuffer(ViewModel.ActiveBuffer);
            // The current raw text is passed in, so the history controller gets what is in the box
            // before the first step back.
            var current = MircTextFormatter.BuildRawString(InputBox.Document, _inputDefaultForeground);
            // If there is no earlier entry, the key is left unhandled and the caret moves as
            // usual.
            if (_inputHistoryController.TryPrevious(history, current, out var prev))
            {
                _suppressAutoCorrect = true;
                SetInputPlainText(prev!);
                e.Handled = true;
            }
            return;
        }
        if (e.Key == Key.Down && Keyboard.Modifiers == ModifierKeys.None)
        {
            var history = ViewModel.GetInputHistoryForBuffer(ViewModel.ActiveBuffer);
            if (_inputHistoryController.TryNext(history, out var next))
            {
                _suppressAutoCorrect = true;
                SetInputPlainText(next!);
                e.Handled = true;
            }
            return;
        }

        if (e.Key == Key.Tab && (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Shift))
        {
            HandleTabCompletion(reverse: Keyboard.Modifiers == ModifierKeys.Shift);
            e.Handled = true;
            return;
        }

        // Any key other than Tab ends the current completion cycle, so the next Tab starts a fresh
        // completion.
        if (e.Key != Key.Tab)
            ResetTabCompletion();

        // Formatting shortcuts — toggle bold/underline/italic on the selection, open the color
        // picker (Ctrl+K), or reset formatting (Ctrl+O).
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            switch (e.Key)
            {
                case Key.B:
                    ToggleInputBold();
                    e.Handled = true;
                    break;
                case Key.U:
                    ToggleInputUnderline();
                    e.Handled = true;
                    break;
                case Key.I:
                    ToggleInputItalic();
                    e.Handled = true;
                    break;
                case Key.K:
                    // Ctrl+K reuses the color picker button's click handler with a synthetic event
                    // instead of separate picker logic.
                    ColorPickerButton_Click(ColorPickerButton, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.O:
                    ResetInputFormatting();
                    e.Handled = true;
                    break;
            }
        }

    }
}
