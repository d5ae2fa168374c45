/*
 * Runs the message-input side of the main window: Translate & Send from the input box, replies to
 * translated lines from their badge, the local thread panel, the Quote / Reply and thread
 * context-menu items, screenshot uploads, and plain-text reads and writes of the rich input box.
 * Both translation flows capture the network's live session generation before awaiting, and check
 * it again after translating and after the review dialog, so nothing goes to a reconnected session
 * or a buffer the network no longer owns. Thread state is shared through _localThreads,
 * _openThread and _pendingThreadReply. RecordPendingThreadOutgoing runs just before a send so that
 * a pending thread reply is logged. Programmatic input writes raise _programmaticInputUpdateDepth
 * and call CompleteProgrammaticInputUpdate only after the counter has been lowered again.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Views;

public partial class MainWindow
{
    /// <summary>
    /// Reads the typed draft, picks a source-language preference for this buffer, translates it,
    /// shows the review dialog, then sends the reviewed text. As an async void click handler it
    /// catches window-shutdown cancellation itself, and it disables the button for the whole run.
    /// </summary>
    private async void TranslateSend_Click(object sender, RoutedEventArgs e)
    {
        var buf = ViewModel.ActiveBuffer;
        // Only channel and private-message buffers qualify; any other buffer kind, or no active
        // buffer, gets an information box and nothing is translated.
        if (buf is null ||
            buf.Kind is not (BufferKind.Channel or BufferKind.Query))
        {
            MessageBox.Show(this,
                "Translate & Send is available in channels and private messages.",
                "TorreTia", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The draft is trimmed first, so a draft made only of spaces or line breaks counts as
        // empty.
        var original = GetInputPlainText().Trim();
        if (original.Length == 0)
        {
            MessageBox.Show(this, "Type the message you want to translate first.",
                            "TorreTia", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The client's network name is preferred; when it is null the profile name is used.
        // Together with the buffer name it is the key for the per-conversation language settings.
        var network = buf.Network.Client.NetworkName ?? buf.Network.Profile.Name;
        // Private-message buffers read the private-message source setting, and channels read the
        // channel setting.
        var source = buf.Kind == BufferKind.Query
            ? AppSettings.Instance.GetPrivateMessageTranslationSourceLanguage(network, buf.Name)
            : AppSettings.Instance.GetTranslationSourceLanguage(network, buf.Name);
        // The stored preference is combined with the buffer's last detected source code and its
        // timestamp, judged against the current UTC time.
        source = TranslationService.ResolveOutgoingSourcePreference(
            source,
            buf.LastDetectedTranslationSourceCode,
            buf.LastDetectedTranslationSourceAt,
            DateTimeOffset.UtcNow);
        // Captured before the first await, so the checks after translation and after review can
        // tell whether the connection was replaced in the meantime.
        var translationSessionGeneration = buf.Network.CaptureLiveSessionGeneration();
        // Stops a second click from starting a parallel translation; the finally block re-enables
        // the button on every exit, early returns included.
        TranslateSendButton.IsEnabled = false;
        try
        {
            // Uses the window-lifetime token, so closing the window cancels the request; that
            // cancellation is caught by the filtered catch below.
            var result = await TranslationService.TranslateForSendingAsync(
                original, source, _windowLifetimeCts.Token);
            // Both conditions must hold: the session generation is still the live one, and the
            // network still owns this exact buffer object.
            if (!buf.Network.IsLiveSessionCurrent(translationSessionGeneration) ||
                !buf.Network.OwnsLiveBuffer(buf))
            {
                // No message box while the window is closing; the handler just ends quietly.
                if (!_isClosing)
                {
                    MessageBox.Show(this,
                        "The IRC session or conversation changed while the translation was running. Nothing was sent.",
                        "Translate & Send", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return;
            }

            // A null Translated marks a failed translation; the service's error text is shown when
            // present, otherwise a generic message.
            if (result.Translated is null)
            {
                MessageBox.Show(this, result.Error ?? "Translation failed.",
                                "Translate & Send", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The label falls back to the source preference when the service gives no display
            // language; the last argument is the flag the badge reply passes by name as draftOnly.
            TranslateSendWindow dialog = new TranslateSendWindow(
                buf.Name, original, result.Translated, result.DisplayLanguage ?? source,
                result.UsedLocalAi, false) { Owner = this };
            // Cancelling or closing the review dialog returns anything other than true, so nothing
            // is sent.
            if (dialog.ShowDialog() != true) return;

            // Checked again because the modal review can stay open for any length of time, and a
            // reconnect during it would otherwise send into a new session.
            if (!buf.Network.IsLiveSessionCurrent(translationSessionGeneration) ||
                !buf.Network.OwnsLiveBuffer(buf))
            {
                if (!_isClosing)
                {
                    MessageBox.Show(this,
                        "The IRC session or conversation changed while the translation was being reviewed. Nothing was sent.",
                        "Translate & Send", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return;
            }

            // Put the (possibly edited) final text in the message box and send it through the
            // normal pipeline so ignore, outgoing hooks, away handling and echo all behave exactly
            // like a typed message.
            SetInputPlainText(dialog.TextToSend);
            // The view-model text is set as well, so it matches the rich box before the send
            // pipeline reads it.
            ViewModel.InputText = dialog.TextToSend;
            // Counts as normal chat activity for the auto-away service, before the send is
            // attempted.
            _autoAwayService.NotifyUserInput(buf.Network, isNormalChat: true);
            // Must run before the send: if a thread reply is pending for the active buffer, the
            // text is logged into that thread and the pending mark is cleared.
            RecordPendingThreadOutgoing(dialog.TextToSend);
            try
            {
                await ViewModel.SendTextAsync(dialog.TextToSend, buf);
                // The input box is cleared only after SendTextAsync finishes without throwing.
                ClearInputBox();
            }
            catch (Exception ex)
            {
                // Never eat a prepared message. Keep the translated text so the user can retry.
                ErrorLogService.Write("Translate and send", ex);
                // Both the view-model text and the rich box get the reviewed text back, and an
                // error line in the buffer tells the user why it is still there.
                ViewModel.InputText = dialog.TextToSend;
                SetInputPlainText(dialog.TextToSend);
                buf.AddLine(MessageKind.Error, "", "Send failed — the translated text was kept in the message box.");
            }
        }
        catch (OperationCanceledException) when (_windowLifetimeCts.IsCancellationRequested)
        {
            // Only cancellation caused by window shutdown is taken here; it ends the handler
            // without a message.
            return;
        }
        finally
        {
            // Runs on every exit path, so a failed or abandoned translation never leaves the
            // button disabled.
            TranslateSendButton.IsEnabled = true;
        }
    }

    // ─── Reply from an incoming translation badge ──────────────────────────────────────────────
    // When a background translation badge is on, its tooltip offers "Reply in <language>". This
    // opens a small composer in the badge's own (original) language, runs the same reviewed
    // Translate & Send flow, and sends the reviewed text.
    /// <summary>
    /// Reply to an incoming translated message from its translation badge.
    /// <paramref name="replyLanguageOverride"/>, when given, is used instead of the line's
    /// translation preview language.
    /// </summary>
    internal async void ReplyToTranslationBadge(
        MessageLine line, string? replyLanguageOverride = null)
    {
        // All three must hold: the reply-from-badge setting is on, the line has a translation
        // preview, and its preview language code is not blank.
        if (!(AppSettings.Instance.TranslationReplyFromBadge &&
            line.HasTranslationPreview &&
            !string.IsNullOrWhiteSpace(line.TranslationPreviewLanguageCode))) return;

        var buf = ViewModel.ActiveBuffer;
        // The line has to be in the active buffer's message list, so a badge from a buffer that is
        // no longer active does nothing.
        if (buf is null ||
            buf.Kind is not (BufferKind.Channel or BufferKind.Query) ||
            !buf.Messages.Contains(line))
        {
            return;
        }
        // An explicit override wins; otherwise the preview code is used, which the guard above has
        // already shown to be non-blank.
        var lang = replyLanguageOverride ?? line.TranslationPreviewLanguageCode!;
        // The readable language name is used for the window title, the prompt and the fallback
        // label in the review dialog.
        var languageDisplay = TranslationService.LanguageName(lang);

        // Composer: reply-in-language prompt + a translation-style editor, Cancel / Translate & preview.
        var draft = new Window
        {
            Title = "Reply in " + languageDisplay,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = 640, Height = 330, MinWidth = 500, MinHeight = 280,
            FontFamily = FontFamily,
            FontSize = AppSettings.Instance.InterfaceFontSize,
            Foreground = (Brush)FindResource("AppForeground"),
            Background = (Brush)FindResource("AppBackground"),
        };

        // Children are added in the order top prompt, bottom buttons, then editor, so the editor
        // is the DockPanel's last child and fills the space left in the middle.
        var panel = new DockPanel { Margin = new Thickness(15) };

        // Prompt.
        var prompt = new TextBlock
        {
            Text = $"Reply to {line.Sender} in {buf.Name} using {languageDisplay}. " +
                   "Type in your language, then preview the translation before sending.",
            Foreground = (Brush)FindResource("AppForeground"),
            FontSize = AppSettings.Instance.InterfaceFontSize,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(prompt, Dock.Top);
        panel.Children.Add(prompt);

        // Buttons.
        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
        };
        DockPanel.SetDock(buttonPanel, Dock.Bottom);
        var cancelBtn = new Button { Content = "Cancel", MinWidth = 90, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        var translateBtn = new Button { Content = "Translate & preview", MinWidth = 155, IsDefault = true };
        // TryFindResource yields null when the style is missing, and then both buttons keep the
        // default look.
        if (TryFindResource("MossButtonStyle") is Style buttonStyle)
        {
            cancelBtn.Style = buttonStyle;
            translateBtn.Style = buttonStyle;
        }
        buttonPanel.Children.Add(cancelBtn);
        buttonPanel.Children.Add(translateBtn);
        panel.Children.Add(buttonPanel);

        // Editor, fills the remaining middle.
        var editor = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = AppSettings.Instance.InterfaceFontSize,
            Foreground = (Brush)FindResource("AppForeground"),
            Background = (Brush)FindResource("InputBackground"),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MinHeight = 100, Padding = new Thickness(8),
            Text = _translationBadgeDraft,
        };
        // The editor starts with _translationBadgeDraft, so text from an earlier cancelled or
        // failed reply comes back.
        panel.Children.Add(editor);

        draft.Content = panel;
        // Setting DialogResult closes the window with true, but only when the editor holds
        // non-blank text; a blank editor just stays open. Cancel has IsCancel set, so it closes
        // with a non-true result.
        translateBtn.Click += (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(editor.Text))
                draft.DialogResult = true;
        };

        // On cancel the untrimmed editor text is kept as the draft for the next time the composer
        // opens.
        if (draft.ShowDialog() != true)
        {
            _translationBadgeDraft = editor.Text;
            return;   // Cancel or empty.
        }
        var original = editor.Text.Trim();
        // The trimmed text stays saved as the draft until a reviewed send completes.
        _translationBadgeDraft = original;

        // Compose path: translate OUR text into the badge's language, then the standard review.
        var session = buf.Network.CaptureLiveSessionGeneration();
        try
        {
            // The badge language is passed in the position where Translate & Send passes its
            // resolved source preference.
            var result = await TranslationService.TranslateForSendingAsync(
                original, lang, _windowLifetimeCts.Token);
            // Unlike Translate & Send, a session or buffer change here returns without a message.
            if (!buf.Network.IsLiveSessionCurrent(session) || !buf.Network.OwnsLiveBuffer(buf))
                return;   // session/buffer changed while translating; nothing was sent.
            if (result.Translated is null)
            {
                MessageBox.Show(this, result.Error ?? "Translation failed. Nothing was sent.",
                    "Reply in original language", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Falls back to the readable badge-language name when the service gives no display
            // language.
            var dialog = new TranslateSendWindow(
                buf.Name, original, result.Translated, result.DisplayLanguage ?? languageDisplay,
                result.UsedLocalAi, draftOnly: false) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            // Checked again after the modal review for the same reason as in Translate & Send.
            if (!buf.Network.IsLiveSessionCurrent(session) || !buf.Network.OwnsLiveBuffer(buf))
                return;

            // Send exactly the reviewed text; the main composer stays empty so nothing extra goes out.
            await ViewModel.SendTextAsync(dialog.TextToSend, buf);
            // Cleared only once SendTextAsync has returned without throwing; any failure leaves
            // the saved draft in place.
            _translationBadgeDraft = "";       // only after a successful reviewed send
            // In this flow the auto-away notification comes after the send, while Translate & Send
            // sends it before.
            _autoAwayService.NotifyUserInput(buf.Network, isNormalChat: true);
        }
        catch (OperationCanceledException) when (_windowLifetimeCts.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            // Any other failure is logged and reported. The main input box was never touched in
            // this flow, and the saved composer draft is still kept.
            ErrorLogService.Write("Translation badge reply", ex);
            MessageBox.Show(this,
                            "The translated reply was not sent. Your existing message draft is unchanged.",
                            "Reply in original language",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Threads are keyed by the root line's LocalId and created on first open, then reused, so
    /// replies gathered earlier reappear on reopening. When focusForReply is set, the thread is
    /// also marked pending so that the next send in its buffer is logged as a reply. Nothing
    /// happens when threaded conversations are off.
    /// </summary>
    private void OpenThread(BufferViewModel buffer, MessageLine root, bool focusForReply)
    {
        if (!AppSettings.Instance.ThreadedConversationsEnabled) return;
        if (!_localThreads.TryGetValue(root.LocalId, out var thread))
        {
            thread = new LocalThread { Buffer = buffer, Root = root };
            _localThreads[root.LocalId] = thread;
        }
        _openThread = thread;
        ThreadPanel.Visibility = Visibility.Visible;
        RefreshThreadPanel();
        if (focusForReply)
        {
            _pendingThreadReply = thread;
            // Next outgoing message in this buffer is recorded as a thread reply.
            InputBox.Focus();
        }
    }

    /// <summary>
    /// Lines are added only to an open thread in the same buffer. The root line is skipped, and the
    /// AddedLineIds set makes a second add of the same line a no-op.
    /// </summary>
    private void AddLineToOpenThread(BufferViewModel buffer, MessageLine line)
    {
        if (_openThread is null || !ReferenceEquals(_openThread.Buffer, buffer)) return;
        if (line.LocalId == _openThread.Root.LocalId) return;
        if (!_openThread.AddedLineIds.Add(line.LocalId)) return;
        // The sender prefix is left out when the sender is blank, and mIRC formatting codes are
        // stripped; for example sender "ana" and text "hi" give "ana: hi".
        var prefix = string.IsNullOrWhiteSpace(line.Sender) ? "" : line.Sender + ": ";
        _openThread.Replies.Add(prefix + MircTextFormatter.StripFormatting(line.Text));
        RefreshThreadPanel();
    }

    /// <summary>
    /// Uses up the pending mark once: the current nick and the stripped text are appended, that
    /// thread becomes the open one, and the mark is cleared. If the pending thread belongs to a
    /// different buffer than the active one, nothing is recorded and the mark stays.
    /// </summary>
    private void RecordPendingThreadOutgoing(string text)
    {
        if (_pendingThreadReply is null || ViewModel.ActiveBuffer is null) return;
        if (!ReferenceEquals(_pendingThreadReply.Buffer, ViewModel.ActiveBuffer)) return;
        var nick = _pendingThreadReply.Buffer.Network.Client.CurrentNick;
        _pendingThreadReply.Replies.Add(nick + ": " + MircTextFormatter.StripFormatting(text));
        _openThread = _pendingThreadReply;
        _pendingThreadReply = null;
        RefreshThreadPanel();
    }

    /// <summary>
    /// Rebuilds the whole panel from _openThread, and collapses the panel when no thread is open.
    /// </summary>
    private void RefreshThreadPanel()
    {
        if (_openThread is null)
        {
            ThreadPanel.Visibility = Visibility.Collapsed;
            return;
        }
        ThreadTitleText.Text = "Thread · " + _openThread.Buffer.Name;
        var rootPrefix = string.IsNullOrWhiteSpace(_openThread.Root.Sender) ? "" : _openThread.Root.Sender + ": ";
        ThreadRootText.Text = rootPrefix + MircTextFormatter.StripFormatting(_openThread.Root.Text);
        // ItemsSource is set to null first, then to a fresh snapshot copy; later additions to
        // Replies appear only after another refresh call.
        ThreadRepliesList.ItemsSource = null;
        ThreadRepliesList.ItemsSource = _openThread.Replies.ToList();
        // Only a count of exactly one is singular: 0 gives "0 replies" and 3 gives "3 replies".
        ThreadCountText.Text = _openThread.Replies.Count == 1
            ? "1 reply"
            : $"{_openThread.Replies.Count} replies";
    }

    /// <summary>
    /// Clears the pending mark as well, so the next send is not logged as a reply. The thread
    /// itself stays in _localThreads, with its replies, for reopening.
    /// </summary>
    private void CloseThread_Click(object sender, RoutedEventArgs e)
    {
        _openThread = null;
        _pendingThreadReply = null;
        ThreadPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Only applies to privmsg, notice and action lines. It builds a Quote / Reply submenu and puts
    /// it at the top of the given context menu, followed by a separator.
    /// </summary>
    private void AddQuoteReplyItems(ContextMenu menu, BufferViewModel buffer, MessageLine? clickedLine)
    {
        if (clickedLine is null) return;
        if (clickedLine.Kind is not (MessageKind.Privmsg or MessageKind.Notice or MessageKind.Action)) return;

        // Each style is applied only when the resource is found and is a Style; otherwise the
        // default look is used.
        var itemStyle = System.Windows.Application.Current.Resources["MossMenuItemStyle"] as Style;
        var sepStyle  = System.Windows.Application.Current.Resources["MossSeparatorStyle"] as Style;

        var quotePanel = new MenuItem { Header = "Quote / Reply" };
        if (itemStyle != null) quotePanel.Style = itemStyle;

        // Default style entry point.
        quotePanel.Items.Add(Item("Use default style", () =>
        {
            // The default quote is built from the clicked line and the current nick, and it
            // replaces the whole draft because appendToDraft is false.
            var quote = TorreTia.App.Services.QuoteReplyFormatter.BuildDefaultQuote(clickedLine, ViewModel.CurrentNick);
            InsertQuoteIntoInput(quote, appendToDraft: false);
        }));
        quotePanel.Items.Add(new Separator());

        quotePanel.Items.Add(Item("Nick: > message",   () => InsertQuoteReply(clickedLine, TorreTia.App.Services.QuoteReplyStyle.NickQuote)));
        quotePanel.Items.Add(Item("Nick said: message",() => InsertQuoteReply(clickedLine, TorreTia.App.Services.QuoteReplyStyle.NickSaid)));
        quotePanel.Items.Add(Item("> message",         () => InsertQuoteReply(clickedLine, TorreTia.App.Services.QuoteReplyStyle.QuoteOnly)));
        quotePanel.Items.Add(Item("Nick: message",     () => InsertQuoteReply(clickedLine, TorreTia.App.Services.QuoteReplyStyle.NickColon)));

        // The custom-template entry appears only when a non-blank template is configured; the
        // copy-as submenu uses the same check.
        if (!string.IsNullOrWhiteSpace(AppSettings.Instance.QuoteReplyCustomTemplate))
            quotePanel.Items.Add(Item("Custom template", () => InsertQuoteReply(clickedLine, TorreTia.App.Services.QuoteReplyStyle.Custom)));

        quotePanel.Items.Add(new Separator());
        quotePanel.Items.Add(Item("Copy default quote", () =>
        {
            var quote = TorreTia.App.Services.QuoteReplyFormatter.BuildDefaultQuote(clickedLine, ViewModel.CurrentNick);
            // Any clipboard exception is swallowed, so a failed copy does nothing visible.
            try { System.Windows.Clipboard.SetText(quote); } catch { }
        }));

        // Copy-as sub-menu: choose a specific style to copy without inserting.
        var copyAsMenu = new MenuItem { Header = "Copy quote as" };
        if (itemStyle != null) copyAsMenu.Style = itemStyle;
        CopyQuoteAsItem("Nick: > message",   TorreTia.App.Services.QuoteReplyStyle.NickQuote);
        CopyQuoteAsItem("Nick said: message",TorreTia.App.Services.QuoteReplyStyle.NickSaid);
        CopyQuoteAsItem("> message",         TorreTia.App.Services.QuoteReplyStyle.QuoteOnly);
        CopyQuoteAsItem("Nick: message",     TorreTia.App.Services.QuoteReplyStyle.NickColon);
        if (!string.IsNullOrWhiteSpace(AppSettings.Instance.QuoteReplyCustomTemplate))
            CopyQuoteAsItem("Custom template", TorreTia.App.Services.QuoteReplyStyle.Custom);
        quotePanel.Items.Add(copyAsMenu);
        quotePanel.Items.Add(Item("Quote / Reply Settings...", () => ShowQuoteReplySettings()));
        var sep = new Separator();
        if (sepStyle != null) sep.Style = sepStyle;
        // The separator is inserted at index 0 first and the submenu after it, so the final order
        // is submenu, separator, then the menu's existing items.
        menu.Items.Insert(0, sep);
        menu.Items.Insert(0, quotePanel);

        // A local helper shared by every entry; it captures itemStyle and wires the click to the
        // given action.
        MenuItem Item(string header, Action onClick)
        {
            var item = new MenuItem { Header = header };
            if (itemStyle != null) item.Style = itemStyle;
            item.Click += (_, _) => onClick();
            return item;
        }

        // Adds a copy-only entry to copyAsMenu for one style, which is captured per entry.
        // copyAsMenu is assigned before the first call.
        void CopyQuoteAsItem(string header, TorreTia.App.Services.QuoteReplyStyle style)
        {
            copyAsMenu.Items.Add(Item(header, () =>
            {
                var quote = TorreTia.App.Services.QuoteReplyFormatter.BuildQuote(clickedLine, style, ViewModel.CurrentNick);
                try { System.Windows.Clipboard.SetText(quote); } catch { }
            }));
        }
    }

    /// <summary>
    /// Line breaks become spaces, because the input holds one message line; for example "a\r\nb"
    /// becomes "a  b". A quote that is empty after trimming leaves the input untouched.
    /// </summary>
    private void InsertQuoteIntoInput(string quote, bool appendToDraft)
    {
        var sanitized = (quote ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (sanitized.Length == 0) return;
        var current = GetInputPlainText().Trim();
        // Appending joins the existing trimmed draft and the quote with two spaces; otherwise the
        // quote replaces the draft.
        if (appendToDraft && current.Length > 0)
            SetInputPlainText(current + "  " + sanitized);
        else
            SetInputPlainText(sanitized);
        // Both logical focus and keyboard focus are set, so typing goes straight into the input
        // box.
        InputBox.Focus();
        System.Windows.Input.Keyboard.Focus(InputBox);
    }

    // ─── Local thread tracking ──────────────────────────────────────────────────────────────────
    // Local follow / reply groups. Activated by AppSettings.ThreadedConversationsEnabled.
    // Entirely outside any IRC client: a thread is just a visible transcript block assembled
    // from existing buffer lines.
    private void AddThreadItems(ContextMenu menu, BufferViewModel buffer, MessageLine? clickedLine)
    {
        // Needs threaded conversations on, and only privmsg and action lines qualify (no notices,
        // unlike the quote menu).
        if (!AppSettings.Instance.ThreadedConversationsEnabled) return;
        if (clickedLine is null ||
            clickedLine.Kind is not (MessageKind.Privmsg or MessageKind.Action)) return;

        var itemStyle = System.Windows.Application.Current.Resources["MossMenuItemStyle"] as Style;
        var sepStyle = System.Windows.Application.Current.Resources["MossSeparatorStyle"] as Style;

        MenuItem MakeItem(string header, Action onClick)
        {
            var item = new MenuItem { Header = header };
            if (itemStyle != null) item.Style = itemStyle;
            item.Click += (_, _) => onClick();
            return item;
        }

        // Each Insert at index 0 pushes the earlier items down, so the final order is: "Add to
        // open thread" when present, "Reply in thread", "Follow / open thread", then the
        // separator.
        var sep = new Separator();
        if (sepStyle != null) sep.Style = sepStyle;
        menu.Items.Insert(0, sep);
        menu.Items.Insert(0, MakeItem("Follow / open thread", () => OpenThread(buffer, clickedLine, focusForReply: false)));
        menu.Items.Insert(0, MakeItem("Reply in thread", () => OpenThread(buffer, clickedLine, focusForReply: true)));
        // The add entry is offered only while a thread in this same buffer is open and the clicked
        // line is not that thread's root.
        if (_openThread is not null && ReferenceEquals(_openThread.Buffer, buffer) &&
            _openThread.Root.LocalId != clickedLine.LocalId)
        {
            menu.Items.Insert(0, MakeItem("Add to open thread", () => AddLineToOpenThread(buffer, clickedLine)));
        }
    }

    // ─── Screenshot ───────────────────────────────────────────────────────────
    private bool EnsureImageUploadsEnabled(bool showPrompt)
    {
        // Uploads count as enabled only when the upload setting is on and the current safety
        // agreement has been accepted.
        var settings = AppSettings.Instance;
        if (settings.ScreenshotUploadEnabled && settings.HasAcceptedCurrentMossUploadsSafetyAgreement)
            return true;
        // Without a prompt the caller just gets false.
        if (!showPrompt) return false;
        var response = MessageBox.Show(this,
            "Moss Uploads is currently disabled. Image uploads are opt-in and require acceptance of the Moss Uploads safety agreement.\n\nOpen Add-ons → Screenshot Upload now?",
            "Moss Uploads", MessageBoxButton.YesNo, MessageBoxImage.Information);
        // After the settings window closes, both settings are read again, so turning uploads on
        // there lets the caller go ahead.
        if (response == MessageBoxResult.Yes)
        {
            var win = new ProtectionsWindow(ViewModel) { Owner = this };
            win.ShowScreenshotUploadSettings();
            win.ShowDialog();
        }
        return settings.ScreenshotUploadEnabled && settings.HasAcceptedCurrentMossUploadsSafetyAgreement;
    }

    /// <summary>
    /// Each menu entry starts an async capture handed to TaskReliability.Observe, since a click
    /// handler cannot await it; the upload-file entry reuses UploadFromComputer_Click.
    /// </summary>
    private void Screenshot_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureImageUploadsEnabled(showPrompt: true)) return;
        var itemStyle = System.Windows.Application.Current.Resources["MossMenuItemStyle"] as Style;
        var menu = new ContextMenu
        {
            PlacementTarget = ScreenshotButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };
        if (System.Windows.Application.Current.Resources["MossContextMenuStyle"] is Style cmStyle)
            menu.Style = cmStyle;

        var hideTorreTiaItem = new MenuItem { Header = "Screenshot something else (hides TorreTia first)" };
        if (itemStyle != null) hideTorreTiaItem.Style = itemStyle;
        hideTorreTiaItem.Click += (_, _) => TaskReliability.Observe(TakeScreenshotAndUploadAsync(hideTorreTiaFirst: true), "screenshot upload");

        var keepTorreTiaItem = new MenuItem { Header = "Screenshot TorreTia itself" };
        if (itemStyle != null) keepTorreTiaItem.Style = itemStyle;
        keepTorreTiaItem.Click += (_, _) => TaskReliability.Observe(TakeScreenshotAndUploadAsync(hideTorreTiaFirst: false), "screenshot upload");

        var uploadFileItem = new MenuItem { Header = "Upload a Picture from Your Computer..." };
        if (itemStyle != null) uploadFileItem.Style = itemStyle;
        uploadFileItem.Click += UploadFromComputer_Click;

        menu.Items.Add(hideTorreTiaItem);
        menu.Items.Add(keepTorreTiaItem);
        menu.Items.Add(uploadFileItem);
        menu.IsOpen = true;
    }

    /// <summary>
    /// _screenshotCaptureInProgress blocks a second capture while one is waiting. The origin buffer
    /// is read before any await, so the upload goes to the buffer that was active when the capture
    /// began.
    /// </summary>
    private async Task TakeScreenshotAndUploadAsync(bool hideTorreTiaFirst)
    {
        if (_windowLifetimeCts.IsCancellationRequested || _screenshotCaptureInProgress) return;
        _screenshotCaptureInProgress = true;
        var originBuffer = ViewModel.ActiveBuffer;
        try
        {
            // Clear the clipboard so we can tell the difference between "the user cancelled the
            // snip" (no new image appears) and "an old snip from minutes ago is still lying
            // around" (which would otherwise get re-uploaded as if it were new).
            try { System.Windows.Clipboard.Clear(); }
            catch { /* another app may be holding the clipboard open; the wait loop will cope */ }

            // Saved so the window can return to normal or maximized after being minimized for the
            // snip.
            var previousState = WindowState;
            if (hideTorreTiaFirst)
            {
                WindowState = WindowState.Minimized;
                // A short delay after minimizing, before the snip tool starts; window shutdown
                // ends the capture here.
                try { await Task.Delay(250, _windowLifetimeCts.Token); }
                catch (OperationCanceledException) { return; }
            }

            // Starts the system snipping tool; the result is detected only by polling the
            // clipboard below.
            ScreenshotHelper.TriggerSystemSnip();

            // Wait up to a minute, polling every ~200 ms, for the snip to land on the clipboard.
            // A cancelled snip simply times out.
            var gotImage = false;
            // 300 polls of 200 ms each give about 60 seconds. If the window closes during the
            // wait, the method returns without restoring the window or showing a message.
            for (var i = 0; i < 300; i++)
            {
                try { await Task.Delay(200, _windowLifetimeCts.Token); }
                catch (OperationCanceledException) { return; }
                if (ScreenshotHelper.ClipboardHasImage()) { gotImage = true; break; }
            }

            // The window is restored and activated only if it was minimized and the window is not
            // shutting down.
            if (hideTorreTiaFirst && !_windowLifetimeCts.IsCancellationRequested)
            {
                WindowState = previousState;
                Activate();
            }

            // Only a detected image is uploaded; a timeout shows the information box instead.
            if (gotImage && !_windowLifetimeCts.IsCancellationRequested)
                await UploadClipboardImageAsync(originBuffer);
            else
                MessageBox.Show(this,
                    "No screenshot was captured - the snipping tool may have been cancelled, or timed out after a minute of waiting for a selection.",
                    "TorreTia", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            _screenshotCaptureInProgress = false;   // a stuck flag would silently lock out every capture forever with no feedback
        }
    }

    // ─── Message input text ───────────────────────────────────────────────────
    private string GetInputPlainText()
    {
        // A TextRange over the whole document returns the text with paragraph breaks as line
        // breaks; one trailing break is removed, so "hi\r\n" becomes "hi".
        var text = new TextRange(InputBox.Document.ContentStart, InputBox.Document.ContentEnd).Text;
        // The document always ends with a paragraph break; drop it.
        if (text.EndsWith("\r\n"))
            text = text.Substring(0, text.Length - 2);
        else if (text.EndsWith("\n"))
            text = text.Substring(0, text.Length - 1);
        return text;
    }

    private bool HasMeaningfulInputText()
    {
        var text = GetInputPlainText();
        foreach (var ch in text)
        {
            // Zero-width space/joiners, word joiner and BOM don't count as content.
            if (!char.IsWhiteSpace(ch) &&
                ch != '\u200B' && ch != '\u200C' && ch != '\u200D' &&
                ch != '\u2060' && ch != '\uFEFF')
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A draft made only of whitespace or those invisible characters is cleared to a truly empty
    /// box.
    /// </summary>
    private void NormalizeEmptyInputDraft()
    {
        if (HasMeaningfulInputText()) return;
        ClearInputBox();
    }

    /// <summary>
    /// The outermost flag is read before the depth goes up, so nested programmatic updates finish
    /// only once. CompleteProgrammaticInputUpdate runs after the finally block has lowered the
    /// depth, and it is skipped when an exception is rethrown.
    /// </summary>
    private void SetInputPlainText(string raw, int? caretOffset = null)
    {
        var isOutermostUpdate = _programmaticInputUpdateDepth == 0;
        _programmaticInputUpdateDepth++;
        try
        {
            var blocks = InputBox.Document.Blocks;
            // The document is reset to hold only _inputParagraph when it has other blocks, or more
            // than one block.
            if (blocks.Count != 1 || !ReferenceEquals(blocks.FirstBlock, _inputParagraph))
            {
                blocks.Clear();
                blocks.Add(_inputParagraph);
            }
            _inputParagraph.Inlines.Clear();
            // Formatting codes in raw are rendered as formatted inlines over the default input
            // colour.
            MircTextFormatter.AppendFormatted(_inputParagraph.Inlines, raw, _inputDefaultForeground);
            // With an offset, the caret goes to that plain-text position; otherwise it goes to the
            // end of the document.
            InputBox.CaretPosition = caretOffset is int offset
                ? GetTextPointerAtPlainOffset(InputBox.Document, offset)
                : InputBox.Document.ContentEnd;
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Message input programmatic replacement", ex);
            throw;
        }
        finally
        {
            _programmaticInputUpdateDepth--;
        }
        CompleteProgrammaticInputUpdate(isOutermostUpdate);
    }

    /// <summary>
    /// Replaces the current selection with unformatted text and puts the caret right after it,
    /// using the same depth-counter rules as SetInputPlainText.
    /// </summary>
    private void InsertPlainTextIntoInputSelection(string text)
    {
        var isOutermostUpdate = _programmaticInputUpdateDepth == 0;
        _programmaticInputUpdateDepth++;
        try
        {
            var selection = InputBox.Selection;
            selection.Text = text;
            InputBox.CaretPosition = selection.End;
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("Message input plain-text paste", ex);
            throw;
        }
        finally
        {
            _programmaticInputUpdateDepth--;
        }
        CompleteProgrammaticInputUpdate(isOutermostUpdate);
    }
}
