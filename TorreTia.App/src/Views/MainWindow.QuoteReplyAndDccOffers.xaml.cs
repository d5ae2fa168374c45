/*
 * Builds quote-reply text from a clicked message line and either puts it into the input box or
 * copies it to the clipboard, and builds the context menu items that trigger these actions. It
 * also classifies channel users by host, voice mode and account, and matches groups, networks and
 * buffers against the last-active names saved in settings. DCC file and chat offer windows are
 * tied to the connection generation that delivered them. A network PropertyChanged handler closes
 * such a window once that session ends, and the window's Closed handler removes the subscription
 * and the tracking entry. AcceptDccOffer checks the same generation before it opens a transfer
 * window.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;

namespace TorreTia.App.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a menu item whose click runs the given action; a null style leaves the item's
        /// default style in place.
        /// </summary>
        private static MenuItem CreateContextMenuItem(string header, Style? itemStyle, Action action)
        {
            var item = new MenuItem { Header = header };
            if (itemStyle != null)
            {
                item.Style = itemStyle;
            }
            item.Click += (_, _) => action();
            return item;
        }

        private void InsertQuoteReply(MessageLine clickedLine, QuoteReplyStyle style)
        {
            var settings = AppSettings.Instance;
            // Formatting codes are stripped before the text reaches the template, so the quote
            // holds plain text only.
            var quote = QuoteReplySettingsWindow.BuildPreview(style, settings.QuoteReplyCustomTemplate,
                clickedLine.Sender, MircTextFormatter.StripFormatting(clickedLine.Text));
            // The append-to-draft setting is passed along so the insertion can follow it.
            InsertQuoteIntoInput(quote, settings.QuoteReplyAppendToDraft);
        }

        private void CopyQuoteReply(MessageLine clickedLine, QuoteReplyStyle style)
        {
            var settings = AppSettings.Instance;
            var quote = QuoteReplySettingsWindow.BuildPreview(style, settings.QuoteReplyCustomTemplate,
                clickedLine.Sender, MircTextFormatter.StripFormatting(clickedLine.Text));
            // A clipboard failure is shown as a warning owned by this window, so it does not
            // escape the click handler.
            try
            {
                ClipboardReliability.SetText(quote);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "TorreTia could not copy the quote to the clipboard.\n\n" + ex.Message,
                    "Copy Quote", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void AddCopyQuoteAsItem(MenuItem copyAsMenu, string header, QuoteReplyStyle style,
            MessageLine clickedLine, Style? itemStyle)
        {
            // The line and style are captured for each item, so every entry in the submenu copies
            // the same line in its own style.
            copyAsMenu.Items.Add(CreateContextMenuItem(header, itemStyle, () => CopyQuoteReply(clickedLine, style)));
        }

        private void ShowQuoteReplySettings()
        {
            // ShowDialog blocks until the settings window closes, and setting Owner keeps it above
            // this window.
            new QuoteReplySettingsWindow { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// The host match is a case-insensitive substring test.
        /// </summary>
        private static bool IsIrcCloudUser(ChannelUser u) =>
            !string.IsNullOrWhiteSpace(u.Host) && u.Host.Contains("irccloud.com", StringComparison.OrdinalIgnoreCase);

        private static bool IsVoicedUser(ChannelUser u) => u.Modes.Contains('v');

        /// <summary>
        /// Blank, "*" and "0" all count as no account. This predicate and the next are exact
        /// complements, so every user falls into exactly one of the two.
        /// </summary>
        private static bool IsIdentifiedUser(ChannelUser u) =>
            !string.IsNullOrWhiteSpace(u.Account) && u.Account != "*" && u.Account != "0";

        private static bool IsUnidentifiedUser(ChannelUser u) =>
            string.IsNullOrWhiteSpace(u.Account) || u.Account == "*" || u.Account == "0";

        /// <summary>
        /// These comparisons ignore case, so a saved name "#Chat" matches a group, profile id or
        /// buffer named "#chat".
        /// </summary>
        private static bool IsLastActiveGroup(NetworkGroupViewModel g, AppSettings settings) =>
            string.Equals(g.Name, settings.LastActiveGroupName, StringComparison.OrdinalIgnoreCase);

        private static bool IsLastActiveNetwork(NetworkViewModel n, AppSettings settings) =>
            string.Equals(n.Profile.Id, settings.LastActiveProfileId, StringComparison.OrdinalIgnoreCase);

        private static bool IsLastActiveBuffer(BufferViewModel b, AppSettings settings) =>
            string.Equals(b.Name, settings.LastActiveBufferName, StringComparison.OrdinalIgnoreCase);

        private void OnFirstContentRendered(object? sender, EventArgs e)
        {
            StartupTimingService.Mark("MainWindow first content rendered");
        }

        private void OnMainWindowDeactivated(object? sender, EventArgs e)
        {
            NotificationCenter.IsMainWindowActive = false;
        }

        // An offer window belongs to the connection that delivered the offer;
        // once that connection ends, the window is closed.
        private void TrackDccOfferWindow(DccOfferWindow window, NetworkViewModel net, long generation)
        {
            // The handler returns early for any property other than "State", and also while this
            // generation is still the live session. Only a State change after that session has
            // ended closes the window.
            PropertyChangedEventHandler onNetworkChanged = (_, e) =>
            {
                if (e.PropertyName != "State" || net.IsLiveSessionCurrent(generation))
                {
                    return;
                }
                // Nothing is queued once the window's dispatcher has begun shutting down.
                if (!window.Dispatcher.HasShutdownStarted && !window.Dispatcher.HasShutdownFinished)
                {
                    // The close is queued on the window's dispatcher. The IsLoaded check skips a
                    // window that is no longer loaded when the queued call runs.
                    window.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (window.IsLoaded)
                        {
                            window.Close();
                        }
                    }));
                }
            };
            net.PropertyChanged += onNetworkChanged;
            // Closing the window, whether by the user or by the forced close above, unsubscribes
            // the handler from the network. It also drops every _dccOfferWindows entry whose first
            // item is this window.
            window.Closed += (_, _) =>
            {
                net.PropertyChanged -= onNetworkChanged;
                _dccOfferWindows.RemoveAll(x => x.Item1 == window);
            };
        }

        private void AcceptDccOffer(NetworkViewModel net, long generation, DccOffer offer, DccOfferWindow window, string savePath)
        {
            // The generation is checked again when the offer is accepted, because the connection
            // can end while the dialog is open. In that case a system line is written to the
            // server buffer and no transfer starts.
            if (!net.IsLiveSessionCurrent(generation))
            {
                net.ServerBuffer.AddLine(MessageKind.System, "",
                    "*** DCC SEND from " + offer.PeerNick + " was not accepted because the IRC connection that delivered the offer has ended. Ask the sender to offer the file again.",
                    default, false, false, default, null, null, true, null, null, null, null, null, false, false, true, null, default, false);
                return;
            }
            // The transfer window takes its quarantine and passive-mode settings from the offer
            // window and is shown without blocking.
            new DccTransferWindow(net, offer, savePath, window.QuarantineEnabled, window.PassiveAdvertisedIp, window.PassivePort) { Owner = this }.Show();
        }

        private void TrackDccChatOfferWindow(DccChatOfferWindow window, NetworkViewModel net, long generation)
        {
            // Follows the same close-on-session-end pattern as the file-offer tracking, but
            // removes entries from _dccChatOfferWindows.
            PropertyChangedEventHandler onNetworkChanged = (_, e) =>
            {
                if (e.PropertyName != "State" || net.IsLiveSessionCurrent(generation))
                {
                    return;
                }
                if (!window.Dispatcher.HasShutdownStarted && !window.Dispatcher.HasShutdownFinished)
                {
                    window.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (window.IsLoaded)
                        {
                            window.Close();
                        }
                    }));
                }
            };
            net.PropertyChanged += onNetworkChanged;
            window.Closed += (_, _) =>
            {
                net.PropertyChanged -= onNetworkChanged;
                _dccChatOfferWindows.RemoveAll(x => x.Item1 == window);
            };
        }
    }
}
