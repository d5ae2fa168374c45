/*
 * Appends the WPF inline elements for one chat message to an InlineCollection, and maps those
 * elements back to their message. AppendMessage adds parts in a fixed order: an optional date
 * separator, the unread divider, the timestamp, the sender, the body, an optional translation
 * badge, a line break and an optional smart preview. The body takes one of several routes: masked
 * filtered words, an Alias Manager link, a clickable inline nick, Whois/location styling, or plain
 * mIRC formatting. Every added inline gets a Tag that is either the MessageLine or one of the
 * marker records at the end. GetOwningLine turns any such tag back into its line. Appearance comes
 * from AppSettings.Instance and the application's resource brushes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text;
using System.Globalization;
using TorreTia.App.ViewModels;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

/// <summary>
/// Builds the inline content of a chat message line: separators, timestamp, sender,
/// formatted body and the optional translation badge and inline preview.
/// </summary>
public static class MircText
{
    /// <summary>
    /// Resolves an inline's Tag to its MessageLine, either directly or through one of the six
    /// marker records that AppendMessage assigns. Any other tag, including null, yields null.
    /// </summary>
    public static MessageLine? GetOwningLine(object? tag)
    {
        return tag switch
        {
            MessageLine line => line,
            SenderMarker marker => marker.Line,
            InlineUserMarker marker => marker.Line,
            LinkTag marker => marker.Line,
            AliasManagerMarker marker => marker.Line,
            CensoredWordMarker marker => marker.Line,
            MessageDecoration marker => marker.Line,
            _ => null
        };
    }

    /// <summary>
    /// Appends to the end of target, so target may already hold earlier messages. previousLine is
    /// used only to decide whether a date separator is needed.
    /// </summary>
    public static void AppendMessage(InlineCollection target, MessageLine line, MessageLine? previousLine = null)
    {
        var mutedBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MutedForeground"];
        // The brush for the message kind comes from the converter. If the converter returns
        // something that is not a Brush, AppForeground is used instead.
        var textBrush = new MessageKindToBrushConverter().Convert(line.Kind, typeof(System.Windows.Media.Brush), null, CultureInfo.InvariantCulture) as System.Windows.Media.Brush
                        ?? (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AppForeground"];

        // Both timestamps are converted into the effective zone before their dates are compared,
        // so the separator follows the local calendar day. At UTC+2, 21:30 UTC and 22:30 UTC
        // become 23:30 and 00:30, which are different days, so a separator is drawn.
        var currentTime = TimeZoneInfo.ConvertTime(line.Timestamp, AppSettings.Instance.EffectiveTimeZone);
        var previousTime = previousLine != null
            ? (DateTimeOffset?)TimeZoneInfo.ConvertTime(previousLine.Timestamp,
                AppSettings.Instance.EffectiveTimeZone)
            : null;
        // A separator appears when there is no previous line, such as the first message in a view,
        // or when the local dates differ.
        if (AppSettings.Instance.ShowDateSeparators &&
            (!previousTime.HasValue || previousTime.Value.Date != currentTime.Date))
        {
            // The date text takes its day and month names from the current culture.
            var divider = new Run($"────────  {currentTime:dddd, d MMMM yyyy}  ────────")
            {
                Foreground = mutedBrush,
                FontWeight = FontWeights.SemiBold
            };
            // The font size is bound OneWay rather than copied, so changing MessageFontSize
            // resizes separators that were already rendered.
            divider.SetBinding(TextElement.FontSizeProperty, new System.Windows.Data.Binding("MessageFontSize") { Source = AppSettings.Instance, Mode = System.Windows.Data.BindingMode.OneWay });
            // The separator and its line break are both tagged MessageDecoration. GetOwningLine
            // still resolves them to the line, but callers can tell them apart from message
            // content.
            AddMessageElement(divider, new MessageDecoration(line));
            AddMessageElement(new LineBreak(), new MessageDecoration(line));
        }

        // When the setting is on, this run is added for every line. Its text is bound to the
        // line's UnreadDividerText, so what it shows follows that property after rendering.
        if (AppSettings.Instance.ShowUnreadMessageDivider)
        {
            var dividerRun = new Run();
            dividerRun.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["UnreadBrush"];
            dividerRun.FontWeight = FontWeights.Bold;
            dividerRun.SetBinding(TextElement.FontSizeProperty, new System.Windows.Data.Binding("MessageFontSize") { Source = AppSettings.Instance, Mode = System.Windows.Data.BindingMode.OneWay });
            var dividerText = new System.Windows.Data.Binding("UnreadDividerText") { Source = line, Mode = System.Windows.Data.BindingMode.OneWay };
            dividerRun.SetBinding(Run.TextProperty, dividerText);
            AddMessageElement(dividerRun, new MessageDecoration(line));
        }

        // The timestamp run gets the default tag, which is the line itself.
        if (AppSettings.Instance.ShowTimestamps)
            AddMessageElement(new Run(line.TimeLabel + " ") { Foreground = mutedBrush });

        if (!string.IsNullOrEmpty(line.Sender))
        {
            // Nick colours apply only to Message and Action lines when UseNickColors is set.
            // Private conversations use the private-message colour and channels use the role-based
            // colour. Every other case falls back to textBrush.
            var senderBrush = line.Kind is MessageKind.Message or MessageKind.Action
                ? AppSettings.Instance.UseNickColors
                    ? line.IsPrivateConversation
                        ? NickColorProvider.ForPrivateMessage(line.Sender, line.SenderWasSelf)
                        : NickColorProvider.ForRole(line.Sender, line.SenderRankSymbol, line.SenderWasIrcOperator, line.SenderWasAway, line.SenderWasRegular)
                    : textBrush
                : textBrush;
            if (line.Kind is MessageKind.Message or MessageKind.Action)
            {
                // Inline user note indicator; clicking it opens the note editor.
                if (line.NoteText is { } noteText)
                {
                    var noteIcon = new TextBlock
                    {
                        Text = "✎ ",
                        FontSize = 11,
                        Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["UnreadBrush"],
                        Cursor = Cursors.Hand,
                        ToolTip = noteText,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    ToolTipService.SetPlacement(noteIcon, System.Windows.Controls.Primitives.PlacementMode.Mouse);
                    ToolTipService.SetHorizontalOffset(noteIcon, 18);
                    ToolTipService.SetVerticalOffset(noteIcon, 8);

                    // Setting Handled keeps the click from reaching the surrounding text element's
                    // handlers. ShowDialog blocks until the note editor closes.
                    noteIcon.MouseLeftButtonDown += (_, e) =>
                    {
                        e.Handled = true;
                        var win = new UserNoteWindow(line.NetworkHost, line.Sender)
                        {
                            Owner = System.Windows.Application.Current.MainWindow
                        };
                        win.ShowDialog();
                    };

                    var inlineNoteIcon = new InlineUIContainer(noteIcon)
                    {
                        BaselineAlignment = System.Windows.BaselineAlignment.Center
                    };
                    // The icon is tagged SenderMarker, so it resolves like the sender name does.
                    AddMessageElement(inlineNoteIcon, new SenderMarker(line));
                }
            }

            // Builds the sender label by kind. Notice gives "-nick- ", Action gives "• nick ", and
            // Message gives "(@nick): " with the rank symbol inside the parentheses. Other kinds
            // show the bare nick followed by a space.
            var speaker = new Run((line.Kind == MessageKind.Notice ? $"-{line.Sender}-" : line.Kind == MessageKind.Action ? $"• {line.Sender}" : line.Kind == MessageKind.Message ? $"({line.SenderRankSymbol}{line.Sender}):" : line.Sender) + " ")
            {
                Foreground = senderBrush,
                FontWeight = FontWeights.Bold
            };
            if ((line.Kind == MessageKind.Message || line.Kind == MessageKind.Action) &&
                !line.IsPrivateConversation &&
                AppSettings.Instance.UseNickColors)
            {
                // For channel Message/Action lines with nick colours on, this binding replaces the
                // senderBrush set above. The colour then follows SenderChannelNickBrush on the
                // line.
                speaker.SetBinding(TextElement.ForegroundProperty, new System.Windows.Data.Binding("SenderChannelNickBrush") { Source = line, Mode = System.Windows.Data.BindingMode.OneWay });
            }

            // Only senders that are users get the peek tooltip and a SenderMarker tag. Any other
            // sender run is tagged with the line itself.
            if (line.SenderIsUser)
            {
                ToolTipService.SetToolTip(speaker, UserPeekToolTipFactory.Create(
                    line.NetworkName,
                    line.NetworkHost,
                    line.Sender,
                    line.SenderIdent,
                    line.SenderHost,
                    line.SenderAccount,
                    line.SenderRankSymbol,
                    line.SenderWasAway,
                    line.SenderWasWatched));
                ToolTipService.SetInitialShowDelay(speaker, 250);
                AddMessageElement(speaker, new SenderMarker(line));
            }
            else
            {
                AddMessageElement(speaker, line);
            }
        }

        // Historical lines are always muted and never take the smart highlight. If the colour
        // string cannot be parsed, ConvertFromString throws, the empty catch swallows it, and the
        // previous brush is kept.
        var textForeground = line.IsHistorical ? mutedBrush : textBrush;
        if (!line.IsHistorical && !string.IsNullOrWhiteSpace(line.SmartHighlightColorHex))
        {
            try
            {
                var converted = System.Windows.Media.ColorConverter.ConvertFromString(line.SmartHighlightColorHex);
                if (converted is System.Windows.Media.Color color)
                    textForeground = new System.Windows.Media.SolidColorBrush(color);
            }
            catch { }
        }
        // Records where the body starts, so the retagging loop below touches only the body's
        // inlines and not the sender or timestamp.
        var messageStartIndex = target.Count;
        // The Alias Manager marker text is looked up, with an exact ordinal match, only for
        // AliasTracker lines or lines that carry an alias identity key. Otherwise the index is -1.
        var whoisAliasMarkerIndex = line.Kind == MessageKind.AliasTracker || !string.IsNullOrWhiteSpace(line.AliasIdentityKey)
            ? line.Text.IndexOf("(Click for Alias Manager to see all)", StringComparison.Ordinal)
            : -1;
        // Current line has hideable filtered words → render body in per-char/word spans with inline reveal.
        if (line.CensoredWords.Count > 0)
        {
            // Censored words take precedence, so on such lines neither the alias link nor the
            // inline nick link is built.
            AppendBodyWithCensoredSpans();
        }
        else if (whoisAliasMarkerIndex >= 0)
        {
            // The inline nick is searched for only in the text before the marker,
            // case-insensitively, and only its first occurrence is used. For the prefix "Bob also
            // used bob2 " with InlineUserNick "bob", index 0 matches and the link shows "Bob".
            var prefix = line.Text[..whoisAliasMarkerIndex];
            var userNickIndex = string.IsNullOrWhiteSpace(line.InlineUserNick)
                ? -1
                : prefix.IndexOf(line.InlineUserNick, StringComparison.OrdinalIgnoreCase);
            if (userNickIndex >= 0)
            {
                MircTextFormatter.AppendFormatted(target, prefix[..userNickIndex], textForeground);
                // The link text is cut from the message itself, so it keeps the message's casing
                // rather than InlineUserNick's casing.
                var userLink = new Run(prefix.Substring(userNickIndex, line.InlineUserNick.Length))
                {
                    Foreground = AppSettings.Instance.UseNickColors
                        ? NickColorProvider.ForRole(line.InlineUserNick, prefix: null, isIrcOperator: false, away: line.InlineUserWasAway, regular: false)
                        : textForeground,
                    FontWeight = FontWeights.Bold,
                    Cursor = Cursors.Hand,
                    Tag = new InlineUserMarker(line, line.InlineUserNick)
                };
                ToolTipService.SetToolTip(userLink, UserPeekToolTipFactory.Create(
                    line.NetworkName,
                    line.NetworkHost,
                    line.InlineUserNick,
                    line.InlineUserIdent,
                    line.InlineUserHost,
                    line.InlineUserAccount,
                    isAway: line.InlineUserWasAway,
                    isWatched: line.InlineUserWasWatched));
                ToolTipService.SetInitialShowDelay(userLink, 250);
                // Added directly instead of through AddMessageElement so that its InlineUserMarker
                // tag survives. The retagging loop also skips runs that carry that marker.
                target.Add(userLink);
                MircTextFormatter.AppendFormatted(
                    target,
                    prefix[(userNickIndex + line.InlineUserNick.Length)..],
                    textForeground);
            }
            else
            {
                MircTextFormatter.AppendFormatted(target, prefix, textForeground);
            }

            // The marker text becomes a hyperlink tagged AliasManagerMarker. Any text after it is
            // formatted normally.
            var aliasLink = new Hyperlink(new Run("(Click for Alias Manager to see all)"))
            {
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AccentBrush"],
                Cursor = Cursors.Hand,
                TextDecorations = TextDecorations.Underline,
                Tag = new AliasManagerMarker(line)
            };
            target.Add(aliasLink);
            MircTextFormatter.AppendFormatted(
                target,
                line.Text[(whoisAliasMarkerIndex + "(Click for Alias Manager to see all)".Length)..],
                textForeground);
        }
        else
        {
            // appended records whether the nick split happened. When it did, Whois styling and
            // plain formatting are both skipped.
            var appended = false;
            if (!string.IsNullOrWhiteSpace(line.InlineUserNick))
            {
                // Links the first case-insensitive occurrence anywhere in the text, even when it
                // sits inside a longer word.
                var nickIndex = line.Text.IndexOf(line.InlineUserNick, StringComparison.OrdinalIgnoreCase);
                if (nickIndex >= 0)
                {
                    MircTextFormatter.AppendFormatted(target, line.Text[..nickIndex], textForeground);
                    var userLink = new Run(line.Text.Substring(nickIndex, line.InlineUserNick.Length))
                    {
                        Foreground = AppSettings.Instance.UseNickColors
                            ? NickColorProvider.ForRole(line.InlineUserNick, prefix: null, isIrcOperator: false, away: line.InlineUserWasAway, regular: false)
                            : textForeground,
                        FontWeight = FontWeights.Bold,
                        Cursor = Cursors.Hand,
                        Tag = new InlineUserMarker(line, line.InlineUserNick)
                    };
                    ToolTipService.SetToolTip(userLink, UserPeekToolTipFactory.Create(
                        line.NetworkName,
                        line.NetworkHost,
                        line.InlineUserNick,
                        line.InlineUserIdent,
                        line.InlineUserHost,
                        line.InlineUserAccount,
                        isAway: line.InlineUserWasAway,
                        isWatched: line.InlineUserWasWatched));
                    ToolTipService.SetInitialShowDelay(userLink, 250);
                    target.Add(userLink);
                    MircTextFormatter.AppendFormatted(
                        target,
                        line.Text[(nickIndex + line.InlineUserNick.Length)..],
                        textForeground);
                    appended = true;
                }
            }

            // Whois styling is tried only when no nick was linked. If it declines the line, the
            // text is formatted plainly.
            if (!appended && !TryAppendWhoisStyledBody(target, line, textForeground))
                MircTextFormatter.AppendFormatted(target, line.Text, textForeground);
        }

        // Tags every body inline with the line, except alias links, masked words and nick runs,
        // which keep their markers. Hyperlinks carrying a string Tag are rewrapped as LinkTag with
        // the string as Url. Only Tag values change, not the collection, so enumerating with Skip
        // is unaffected.
        foreach (var inline in target.Skip(messageStartIndex))
        {
            if (inline is Hyperlink { Tag: AliasManagerMarker })
                continue;
            if (inline is Hyperlink { Tag: CensoredWordMarker })
                continue;
            if (inline is Run { Tag: InlineUserMarker })
                continue;
            if (inline is Hyperlink { Tag: string rawUrl })
            {
                inline.Tag = new LinkTag(rawUrl, line);
                continue;
            }

            inline.Tag = line;
        }

        // The badge is built only for live Message/Action lines when translation and hover preview
        // are both enabled. It stays collapsed until HasTranslationPreview becomes true.
        if (!line.IsHistorical && line.Kind is MessageKind.Message or MessageKind.Action &&
            AppSettings.Instance.TranslationEnabled && AppSettings.Instance.TranslationHoverPreview)
        {
            var badge = new Border
            {
                Margin = new Thickness(5, 0, 0, 0),
                Padding = new Thickness(4, 0, 4, 0),
                CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(1),
                BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["DividerBrush"],
                Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["InputBackground"],
                Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = "TR ↩",
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AccentBrush"]
                }
            };
            if (badge.Child is TextBlock badgeText)
                badgeText.SetBinding(TextBlock.FontSizeProperty, new System.Windows.Data.Binding("InterfaceFontSize") { Source = AppSettings.Instance, Mode = System.Windows.Data.BindingMode.OneWay });

            badge.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding("HasTranslationPreview")
            {
                Source = line,
                Mode = System.Windows.Data.BindingMode.OneWay,
                Converter = new System.Windows.Controls.BooleanToVisibilityConverter()
            });

            var tipText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 700
            };
            tipText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("TranslationPreviewToolTip")
            {
                Source = line,
                Mode = System.Windows.Data.BindingMode.OneWay
            });
            tipText.SetBinding(TextBlock.FontSizeProperty, new System.Windows.Data.Binding("InterfaceFontSize")
            {
                Source = AppSettings.Instance,
                Mode = System.Windows.Data.BindingMode.OneWay
            });
            badge.ToolTip = new ToolTip
            {
                Content = tipText,
                Padding = new Thickness(10, 7, 10, 7)
            };
            ToolTipService.SetInitialShowDelay(badge, 150);
            // The tooltip appears after 150 ms, follows the mouse with an offset, and can stay
            // open for up to 30 seconds.
            ToolTipService.SetShowDuration(badge, 30000);
            ToolTipService.SetPlacement(badge, System.Windows.Controls.Primitives.PlacementMode.Mouse);
            ToolTipService.SetHorizontalOffset(badge, 16);
            ToolTipService.SetVerticalOffset(badge, 8);

            // Uses the preview event, and leaves the click unhandled when there is no preview.
            // When badge replies are off, the user is asked first. Answering No changes nothing
            // and opens no menu, while Yes turns the setting on for later clicks as well.
            badge.PreviewMouseLeftButtonDown += (_, e) =>
            {
                if (!line.HasTranslationPreview) return;
                e.Handled = true;
                if (!AppSettings.Instance.TranslationReplyFromBadge)
                {
                    var enable = System.Windows.MessageBox.Show(
                        "Translation replies are disabled in this profile. Enable clicking the TR badge to reply in the original language?\n\nYou can disable this again under Protections / Add-ons → Translation.",
                        "Enable translated replies",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);
                    if (enable != MessageBoxResult.Yes) return;
                    AppSettings.Instance.TranslationReplyFromBadge = true;
                }
                // The picker is queued at Input priority, so it opens only after the current
                // mouse-down handling has finished.
                _ = badge.Dispatcher.BeginInvoke(ShowTranslationReplyPicker, DispatcherPriority.Input);
            };

            // A null tag means the badge is tagged with the line.
            AddMessageElement(new InlineUIContainer(badge) { BaselineAlignment = System.Windows.BaselineAlignment.Center }, null);

            void ShowTranslationReplyPicker()
            {
                // Prefers the MainWindow that hosts the badge, and falls back to the active
                // MainWindow. If neither is found, no menu opens.
                var main = System.Windows.Window.GetWindow(badge) as MainWindow
                    ?? System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(w => w.IsActive);
                if (main == null) return;
                var cm = new System.Windows.Controls.ContextMenu { PlacementTarget = badge, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
                // The language code is lower-cased and mapped to a romanized target. For example,
                // "PA" becomes "pa" and then "roman-ur", while an unknown code gives null and no
                // romanized option.
                var original = (line.TranslationPreviewLanguageCode ?? string.Empty).ToLowerInvariant();
                var roman = original switch
                {
                    "hi" => "roman-hi",
                    "ur" or "pa" => "roman-ur",
                    "gu" => "roman-gu",
                    "roman-sa" => "roman-hi",
                    _ => null
                };
                var isLatinScript = TranslationService.IsLatinScriptMessage(line.Text);
                // Sets the menu order. For a message already in Latin script, the romanized reply
                // comes first and the native reply second; otherwise native comes first and
                // romanized second.
                if (roman != null && isLatinScript)
                {
                    var mi = new System.Windows.Controls.MenuItem { Header = $"Reply in {TranslationService.LanguageName(roman)}..." };
                    mi.Click += (_, _) => main.ReplyToTranslationBadge(line, roman);
                    cm.Items.Add(mi);
                }

                // "roman-sa" gets no native-script option. Passing null asks for a reply in the
                // original language. The menu always has at least one item, because "roman-sa"
                // maps to "roman-hi".
                if (original != "roman-sa")
                {
                    var native = new System.Windows.Controls.MenuItem
                    {
                        Header = $"Reply in {line.TranslationPreviewLanguage ?? "original language"} (native script)..."
                    };
                    native.Click += (_, _) => main.ReplyToTranslationBadge(line, null);
                    cm.Items.Add(native);
                }

                if (roman != null && !isLatinScript)
                {
                    var mi = new System.Windows.Controls.MenuItem { Header = $"Reply in {TranslationService.LanguageName(roman)}..." };
                    mi.Click += (_, _) => main.ReplyToTranslationBadge(line, roman);
                    cm.Items.Add(mi);
                }
                cm.IsOpen = true;
            }
        }

        // Ends the message's visual line; a preview, if any, goes on its own line beneath it.
        AddMessageElement(new LineBreak(), null);

        if (!line.IsHistorical && AppSettings.Instance.SmartInlinePreviewsEnabled)
        {
            // The preview is built from the raw message text. Null means there is nothing to
            // preview.
            var preview = SmartInlinePreviewService.CreateForMessage(line.Text);
            if (preview != null)
            {
                AddMessageElement(new InlineUIContainer(preview)
                {
                    BaselineAlignment = System.Windows.BaselineAlignment.Center
                }, null);
                AddMessageElement(new LineBreak(), null);
            }
        }

        // Shared helper for the non-body parts. A null tag defaults to the current line.
        void AddMessageElement(Inline inline, object? tag = null)
        {
            inline.Tag = tag ?? line;
            target.Add(inline);
        }

        // --- Censored word spans (inline hide-by-default + reveal on click) ---
        void AppendBodyWithCensoredSpans()
        {
            // pos marks the end of the text already emitted. Spans are visited by start position.
            // A span that overlaps an earlier one, or falls outside the text, is skipped, and its
            // characters are rendered as ordinary text. For "you idiot now" with a span at 4 of
            // length 5, the output is "you ", then "*****", then " now".
            var pos = 0;
            foreach (var span in line.CensoredWords.OrderBy(x => x.Start))
            {
                if (span.Start < pos) continue;
                if (span.Start < 0 || span.Length <= 0 || span.Start + span.Length > line.Text.Length) continue;

                if (span.Start > pos)
                    MircTextFormatter.AppendFormatted(target, line.Text.Substring(pos, span.Start - pos), textForeground);

                // The mask length follows the original word with formatting stripped (at least one
                // asterisk), not span.Length. If stripping leaves nothing, the raw original is
                // used. The marker keeps that text alongside the line.
                var original = MircTextFormatter.StripFormatting(span.OriginalText);
                if (string.IsNullOrEmpty(original)) original = span.OriginalText;
                var masked = new Hyperlink(new Run(new string('*', Math.Max(1, original.Length))))
                {
                    Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AccentBrush"],
                    Cursor = Cursors.Hand,
                    TextDecorations = TextDecorations.Underline,
                    ToolTip = "Filtered word hidden locally — click to reveal",
                    Tag = new CensoredWordMarker(line, original)
                };
                target.Add(masked);
                pos = span.Start + span.Length;
            }
            // Formats whatever follows the last accepted span.
            if (pos < line.Text.Length)
                MircTextFormatter.AppendFormatted(target, line.Text.Substring(pos, line.Text.Length - pos), textForeground);
        }
    }

    /// <summary>
    /// Styles System lines that start with "*** Whois " or "*** Approximate location for ".
    /// Returning false tells the caller to format the text plainly instead.
    /// </summary>
    private static bool TryAppendWhoisStyledBody(InlineCollection target, MessageLine line,
        System.Windows.Media.Brush textForeground)
    {
        if (line.Kind != MessageKind.System || string.IsNullOrWhiteSpace(line.Text))
            return false;

        var isWhois = line.Text.StartsWith("*** Whois ", StringComparison.OrdinalIgnoreCase);
        var isAproxLocation = line.Text.StartsWith("*** Approximate location for ", StringComparison.OrdinalIgnoreCase);
        if (!isWhois && !isAproxLocation)
            return false;

        var accent = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AccentBrush"];
        var label = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["UnreadBrush"];
        var emphasis = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["MentionBrush"];

        if (isAproxLocation)
        {
            // The part before the first colon is shown bold in the label brush, and the rest also
            // uses the label brush. colon > 0 requires a non-empty name. "*** Approximate location
            // for alice: Paris" renders "alice" bold, then ": ", then "Paris".
            var body = line.Text["*** Approximate location for ".Length..];
            var colon = body.IndexOf(':');
            AddWhoisStyledRun("*** Approximate location for ", textForeground);
            if (colon > 0)
            {
                AddWhoisStyledRun(body[..colon], label, weight: FontWeights.Bold);
                AddWhoisStyledRun(": ", textForeground);
                MircTextFormatter.AppendFormatted(target, body[(colon + 1)..].TrimStart(), label);
            }
            else
            {
                MircTextFormatter.AppendFormatted(target, body, label);
            }

            return true;
        }

        // Line endings are normalized before splitting. Every line after the first is preceded by
        // a LineBreak tagged with the message.
        var lines = line.Text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var text = lines[index];
            if (index > 0)
                target.Add(new LineBreak { Tag = line });

            // Only the first line can be the heading. Trailing colons are trimmed from the nick,
            // and a single bold colon is re-added if any were there. "*** Whois bob:" renders "***
            // Whois ", a coloured "bob", then ":".
            if (index == 0 && text.StartsWith("*** Whois ", StringComparison.OrdinalIgnoreCase))
            {
                var nick = text["*** Whois ".Length..];
                var bareNick = nick.TrimEnd(':');
                AddWhoisStyledRun("*** Whois ", textForeground);
                AddWhoisStyledRun(
                    bareNick,
                    AppSettings.Instance.UseNickColors
                        ? NickColorProvider.GetBrush(bareNick)
                        : label,
                    weight: FontWeights.Bold);
                if (nick.EndsWith(':'))
                    AddWhoisStyledRun(":", textForeground, weight: FontWeights.Bold);
                continue;
            }

            // Lines with no colon, or with a colon first, have no field name and are formatted
            // plainly.
            var colon = text.IndexOf(':');
            if (colon <= 0)
            {
                MircTextFormatter.AppendFormatted(target, text, textForeground);
                continue;
            }

            // "Host mask: a@b" renders "Host mask: " in the accent brush, semibold, followed by
            // "a@b" in the mention brush.
            var field = text[..colon].Trim();
            var value = text[(colon + 1)..].TrimStart();
            AddWhoisStyledRun($"{field}: ", accent, weight: FontWeights.SemiBold);
            // Unlisted fields keep the normal text brush.
            var valueBrush = field switch
            {
                "Host mask" or "Actual host" => emphasis,
                "Location" => label,
                "Channels" or "Operator" or "Connected to" or "Away" => label,
                _ => textForeground
            };
            MircTextFormatter.AppendFormatted(target, value, valueBrush);
        }

        return true;

        // Runs are tagged with the line here as well, because the caller's retagging loop only
        // rewrites inlines that are not already marked.
        void AddWhoisStyledRun(string text, System.Windows.Media.Brush brush, FontWeight? weight = null)
        {
            target.Add(new Run(text)
            {
                Foreground = brush,
                FontWeight = weight ?? FontWeights.Normal,
                Tag = line
            });
        }
    }

    /// <summary>
    /// Tags the sender name and the note icon of a user sender.
    /// </summary>
    public sealed record SenderMarker(MessageLine Line);
    /// <summary>
    /// Tags a linked nick inside the body, together with the nick that was matched.
    /// </summary>
    public sealed record InlineUserMarker(MessageLine Line, string Nick);
    /// <summary>
    /// Replaces a hyperlink's raw string tag, keeping the URL together with its line.
    /// </summary>
    public sealed record LinkTag(string Url, MessageLine Line);
    /// <summary>
    /// Tags the Alias Manager link.
    /// </summary>
    public sealed record AliasManagerMarker(MessageLine Line);
    /// <summary>
    /// Tags a masked filtered word. OriginalDisplay is the text with formatting stripped, or the
    /// raw text if stripping emptied it.
    /// </summary>
    public sealed record CensoredWordMarker(MessageLine Line, string OriginalDisplay);
    /// <summary>
    /// Tags date separators and unread dividers that belong to a line but are not its content.
    /// </summary>
    public sealed record MessageDecoration(MessageLine Line);
}
