/*
 * These nested classes hold the state and click handlers behind MainWindow's channel scan
 * features: filtered member lists, the bad-channel WHOIS scan, the join-message probe scan and the
 * clone scan. Each object captures the network, buffer and channel that a scan started from, so
 * that a later click or event can check the session is still current before it acts.
 * ChannelScanMenuBuilder creates the scan menu items and sends each click to a MainWindow method.
 * Clone group actions all run through CloneScanContext.RunGroupActionAsync, which disables the
 * group's buttons for the duration of the action. Delegates are created on first use and cached in
 * fields, so later clicks reuse the same instance.
 */
using TorreTia.App.ViewModels;
using System.Windows;

namespace TorreTia.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the arguments that built one filtered member-list window, so its Copy, Refresh and
    /// Close buttons can act without recomputing them; Refresh hands the same title, description,
    /// predicate and detail back to ShowChannelUserScanResults.
    /// </summary>
    private sealed class ChannelUserScanResultsState {
        public MainWindow owner;
        public TorreTia.App.ViewModels.NetworkViewModel net;
        public TorreTia.App.ViewModels.BufferViewModel buf;
        public string channel;
        public System.Collections.Generic.List<TorreTia.Core.ChannelUser> users;
        public System.Func<TorreTia.Core.ChannelUser,string> extraDetail;
        public string title;
        public System.Windows.Controls.Button refreshButton;
        public System.Windows.Window win;
        public string description;
        public System.Func<TorreTia.Core.ChannelUser,bool> predicate;
        public System.Func<TorreTia.Core.ChannelUser,string> formatUserLineDelegate;

        internal void
        CopyResults_Click( object sender, System.Windows.RoutedEventArgs e ) {
            // The formatter delegate is created once and stored in formatUserLineDelegate. Select
            // is lazy, so lines are only formatted when string.Join enumerates them, which happens
            // only when users is non-empty.
            System.Collections.Generic.IEnumerable<string> lines = System.Linq.Enumerable.Select( users, formatUserLineDelegate ?? ( formatUserLineDelegate = FormatUserLine ) );
            // The clipboard text is a header "title - channel", then one line per user, or a fixed
            // no-match line when the list is empty. The last two arguments are descriptive labels
            // handed to ClipboardReliability.
            TorreTia.App.Services.ClipboardReliability.TrySetText( owner, title + " - " + channel + "\n" + ( users.Count == 0 ? "No matching users found." : string.Join( "\n", lines ) ), "the channel scan results", "Copy Scan Results" );
        }

        internal string
        FormatUserLine( TorreTia.Core.ChannelUser user ) {
            string detail = extraDetail?.Invoke( user );
            if( !string.IsNullOrWhiteSpace( detail ) ) {
                return $"{user.Nick}  {MainWindow.BuildChannelScanMask( user )}  [{detail}]";
            }
            return user.Nick + "  " + MainWindow.BuildChannelScanMask( user );
        }

        internal void
        Refresh_Click( object sender, System.Windows.RoutedEventArgs e ) {
            // The button is disabled before the refresh starts so a second click cannot launch
            // another refresh. It is enabled again only when the refresh fails while the window is
            // still loaded; on success the window is replaced.
            refreshButton.IsEnabled = false;
            // The refresh task is given to TaskReliability.Observe with a label instead of being
            // awaited, so the click handler returns at once.
            TorreTia.App.Services.TaskReliability.Observe( RefreshAndReopenAsync(), "channel scan refresh" );
        }

        internal async System.Threading.Tasks.Task RefreshAndReopenAsync( ) {
            // When the refresh succeeds, this window is closed and a fresh one is built from the
            // stored arguments, so the list reflects the updated member data. The IsLoaded checks
            // skip reopening, or re-enabling the button, if the user closed the window during the
            // await.
            if( await owner.RefreshChannelScanInformationAsync( net, buf, channel ) ) {
                if( win.IsLoaded ) {
                    win.Close();
                    owner.ShowChannelUserScanResults( net, buf, channel, title, description, predicate, extraDetail );
                }
            } else if (win.IsLoaded)
                refreshButton.IsEnabled = true;
        }

        internal void
        Close_Click( object sender, System.Windows.RoutedEventArgs e ) {
            win.Close();
        }
    }

    /// <summary>
    /// Links one displayed member row to its user and to the parent results state, so a mouse
    /// handler on the row can open the person menu for that nick.
    /// </summary>
    private sealed class ChannelScanUserRow {
        public TorreTia.Core.ChannelUser user;
        public System.Windows.Controls.Border row;
        public MainWindow.ChannelUserScanResultsState results;

        internal void
        OpenPersonMenu( object sender, System.Windows.Input.MouseButtonEventArgs e ) {
            // The menu is built for the row's nick in the scanned channel, is placed relative to
            // the row Border and is opened right away.
            results.owner.BuildPersonMenu( results.net, user.Nick, results.buf, results.channel, row, "nick" ).IsOpen = true;
        }
    }

    /// <summary>
    /// Ties one running bad-channel scan to its results window. scanId and channel filter progress
    /// events that belong to other scans. The cancellation source is cancelled when the window
    /// closes. patterns is the shared scan list, and the edit dialog changes it directly.
    /// </summary>
    private sealed class BadChannelScanSession {
        public System.Threading.CancellationTokenSource cancellation;
        public TorreTia.App.ViewModels.NetworkViewModel net;
        public string channel;
        public BadChannelScanWindow resultsWindow;
        public System.Collections.Generic.List<string> patterns;
        public long scanId;
        public MainWindow owner;

        internal void
        CancelScan( ) {
            // The IsCancellationRequested check avoids cancelling twice. ObjectDisposedException
            // is swallowed, so a cancel that arrives after the source has been disposed does
            // nothing.
            try {
                if( !cancellation.IsCancellationRequested ) {
                    cancellation.Cancel();
                }
            } catch( System.ObjectDisposedException ) {
            }
        }

        /// <summary>
        /// Actions run one selected match at a time, in list order, and each is awaited before the
        /// next starts. If the window closes partway through, the remaining actions are still
        /// applied but their outcomes are no longer reported.
        /// </summary>
        internal async System.Threading.Tasks.Task ApplyManualActionAsync( System.Collections.Generic.IReadOnlyList<BadChannelScanWindow.ScanResult> selected, string action ) {
            foreach( BadChannelScanWindow.ScanResult match in selected) {
                bool succeeded = await net.ApplyReviewedBadChannelActionAsync( channel, match.Nick, match.VerifiedHost, action );
                if( !resultsWindow.IsClosed ) {
                    resultsWindow.ReportManualAction( match.Nick, action, succeeded );
                }
            }
        }

        internal void
        EditScanList( ) {
            // Snapshot taken before the dialog, because the dialog receives the live patterns list
            // itself. If saving fails, the list is put back from this copy.
            System.Collections.Generic.List<string> previousPatterns = System.Linq.Enumerable.ToList( patterns );
            if( new WordListWindow( "Bad Channel Scan List", "These are the whole-channel patterns used by this manual scan. Wildcards are supported, for example #warez*. Channel Combination Flags are configured separately in Channel Protection. Add or remove entries, then choose OK. Changes apply to WHOIS replies that have not been processed yet.", patterns ) {
                Owner = resultsWindow } .ShowDialog().GetValueOrDefault() ) {
                // Saving happens only after the dialog returns OK. If saving fails, the list is
                // reverted and a warning is shown. In both cases the rule counts are then reread.
                if( !TorreTia.App.Services.AppSettings.Instance.TrySave() ) {
                    patterns.Clear();
                    patterns.AddRange( previousPatterns );
                    System.Windows.MessageBox.Show( resultsWindow, "TorreTia could not save the Bad Channel Scan List, so the list was restored to its previous contents. Check that the TorreTia data folder is writable and try again.", "Bad Channel Scan List", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation );
                }
                // GetBadChannelScanRuleCounts returns two counts, and they are passed on to the
                // window in the same order.
                System.ValueTuple<int, int> counts = net.GetBadChannelScanRuleCounts( channel );
                resultsWindow.SetRuleCounts( counts.Item1, counts.Item2 );
            }
        }

        internal void
        OpenChannelProtection( ) {
            // The protection dialog is modal. The rule counts are reread after it closes, whatever
            // its result, so the results window shows the current totals.
            new ChannelProtectionWindow( channel ) {
                Owner = resultsWindow } .ShowDialog();
            System.ValueTuple<int, int> counts = net.GetBadChannelScanRuleCounts( channel );
            resultsWindow.SetRuleCounts( counts.Item1, counts.Item2 );
        }

        internal void
        OnScanProgressChanged( TorreTia.App.ViewModels.BadChannelScanProgress progress ) {
            // Progress events are dropped when the window is closed, when they belong to another
            // scan id, or when they name another channel. Channel names are compared with the
            // client's IRC equality, not ordinal string equality.
            if( resultsWindow.IsClosed || progress.ScanId != scanId || !net.Client.IrcEquals( progress.Channel, channel ) ) {
                return;
            }
            // The update is queued onto the UI thread. The window can close between queuing and
            // running, so the closed check is repeated inside the callback.
            owner.Dispatcher.BeginInvoke( () => {
                if( resultsWindow.IsClosed ) {
                    return;
                }
                resultsWindow.ReportCompleted( progress.Nick, progress.MatchedChannel, progress.MatchDescription, progress.ActionOutcome, progress.MatchedBadChannelList, progress.MatchedChannelCombination, progress.TimedOut, progress.IrcOperatorDetected, progress.VerifiedHost );
            } );
        }

        internal void
        ResultsWindow_Closed( object sender, System.EventArgs e ) {
            // Unsubscribing first stops further progress events from reaching this session.
            // Cancelling afterwards stops any work the scan still has pending.
            net.BadChannelScanProgressChanged -= OnScanProgressChanged;
            CancelScan();
        }

        /// <summary>
        /// Reports each nick as it enters the WHOIS queue, together with the queue count. It does
        /// nothing once the window is closed.
        /// </summary>
        internal void
        OnNickQueued( string nick, int queued ) {
            if( !resultsWindow.IsClosed ) {
                resultsWindow.ReportQueued( nick, queued );
            }
        }
    }

    /// <summary>
    /// State for a separate probe client that joins the channel and collects messages aimed at it.
    /// The scanning code awaits the three TaskCompletionSources, which the probe event handlers
    /// below complete. TrySetResult makes repeated events harmless.
    /// </summary>
    private sealed class JoinMessageScanSession {
        public System.Threading.CancellationTokenSource cts;
        public MainWindow owner;
        public JoinMessageScanWindow window;
        public TorreTia.App.ViewModels.NetworkViewModel net;
        public TorreTia.App.ViewModels.BufferViewModel buf;
        public string channel;
        public System.Threading.Tasks.TaskCompletionSource<bool> registeredTcs;
        public TorreTia.Core.IrcClient probe;
        /// <summary>
        /// joined and inChannel are set together on the probe's own join. Until then OnProbeMessage
        /// ignores every message.
        /// </summary>
        public bool joined;
        public bool inChannel;
        public System.Threading.Tasks.TaskCompletionSource<bool> joinedTcs;
        public System.Threading.Tasks.TaskCompletionSource<string> joinFailedTcs;
        /// <summary>
        /// Count of collected messages. It is updated with Interlocked because probe events are
        /// marshalled to the UI thread, so they can arrive on another thread.
        /// </summary>
        public int found;

        internal void
        CancelScan( ) {
            try {
                if( !cts.IsCancellationRequested ) {
                    cts.Cancel();
                }
            } catch( System.ObjectDisposedException ) {
            }
        }

        internal void
        OnModerationRequested( string action, JoinMessageScanResult result ) {
            // Moderation requests from the window are forwarded with the captured net, buf and
            // channel. The task is observed rather than awaited.
            TorreTia.App.Services.TaskReliability.Observe( owner.HandleJoinScanModerationAsync( window, net, buf, channel, action, result ), "Join Message Scan moderation" );
        }

        internal void
        OnProbeStateChanged( TorreTia.Core.ConnectionState state ) {
            // Any state other than Connected, including a transitional one, cancels the scan.
            if( state != TorreTia.Core.ConnectionState.Connected )
                CancelScan();
        }

        internal void
        OnProbeRegistered( ) {
            // TrySetResult returns false instead of throwing when the task is already complete, so
            // a repeated registration event is ignored.
            registeredTcs.TrySetResult( true );
        }

        internal void
        OnProbeChannelJoined( TorreTia.Core.ChannelJoinedEventArgs e ) {
            // Only the probe's own join of the scanned channel counts. The comparison uses IRC
            // case rules, so "#Chan" matches "#chan".
            if( e.IsSelf && probe.IrcEquals( e.Channel, channel ) ) {
                joined = true;
                inChannel = true;
                joinedTcs.TrySetResult( true );
            }
        }

        internal void
        OnProbeJoinFailed( TorreTia.Core.ChannelJoinFailedEventArgs e ) {
            if( probe.IrcEquals( e.Channel, channel ) ) {
                // Example: numeric 474 with reason "Cannot join channel" is recorded as "474:
                // Cannot join channel". Only the first failure for the channel is kept.
                joinFailedTcs.TrySetResult($"{e.Numeric}: {e.Reason}");
            }
        }

        internal void
        OnProbeMessage( TorreTia.Core.ChatMessageEventArgs e ) {
            // Messages are skipped before the join, and so are replayed history lines and
            // server-originated lines. Messages from the network's service nicks are skipped next.
            if( !joined || e.IsHistorical || e.IsServerOrigin ) {
                return;
            }
            if( MainWindow.IsJoinScanServiceNick( e.FromNick, probe.NetworkName ) ) {
                return;
            }
            // A message is kept only if it goes privately to the probe's current nick, or to the
            // scanned channel. Channel messages must also be notices, or must contain the probe's
            // nick as a case-insensitive substring. Example: with nick "probe7", "hi all" to the
            // channel is dropped and "hey PROBE7" is kept.
            bool privateMessageTarget = probe.IrcEquals( e.Target, probe.CurrentNick );
            bool channelTarget = probe.IrcEquals( e.Target, channel );
            if( !privateMessageTarget && !channelTarget ) {
                return;
            }
            if( channelTarget && ! inChannel ) {
                return;
            }
            if( channelTarget && ! e.IsNotice &&
                ! e.Text.Contains( probe.CurrentNick, System.StringComparison.OrdinalIgnoreCase ) ) {
                return;
            }
            // A notice takes precedence over an action when naming the message kind. place is
            // "private" for direct messages and the channel name otherwise.
            string kind = e.IsNotice ? "NOTICE" : e.IsAction ? "ACTION" : "MESSAGE";
            string place = privateMessageTarget ? "private" : channel;
            string line = $"{e.FromNick} — {kind} ({place}): {e.Text}";
            // The counter is incremented before the window check, so messages that arrive after
            // the window closes are still counted.
            System.Threading.Interlocked.Increment( ref found );
            if( window.IsClosed ) return;
            owner.Dispatcher.BeginInvoke(
                () => {
                    if (!window.IsClosed) window.AddResult(e.FromNick, e.FromUserHost, line);
                } );
        }

        internal void
        OnProbeError( TorreTia.Core.ClientErrorEventArgs e ) {
            // Probe errors are shown as status text prefixed with "Connecting: ". They are posted
            // to the UI thread, and the closed check is repeated there.
            if( window.IsClosed ) return;
            owner.Dispatcher.BeginInvoke(
                () => {
                    if (!window.IsClosed) window.SetStatus("Connecting: " + e.Message);
                } );
        }
    }

    /// <summary>
    /// Captures the session generation, buffer, channel and nick at the time a join-scan result was
    /// produced, so a moderation action can first confirm that this state still holds.
    /// </summary>
    private sealed class JoinScanModerationContext {
        public TorreTia.App.ViewModels.NetworkViewModel net;
        public long generation;
        public TorreTia.App.ViewModels.BufferViewModel buf;
        public string channel;
        public string nick;
        public JoinMessageScanWindow window;
        public MainWindow owner;

        internal bool
        IsStillActionable( bool requireModeration ) {
            // The checks run in order: the live session generation is unchanged, the buffer still
            // belongs to the live session, the channel is still tracked, the nick is still a
            // member of it, and, when requireModeration is true, the user can moderate the
            // channel.
            if( ! net.IsLiveSessionCurrent( generation ) || ! net.OwnsLiveBuffer( buf ) ) {
                return false;
            }
            TorreTia.Core.ChannelState channelState;
            TorreTia.Core.ChannelUser user;
            if( !net.Client.Channels.TryGetValue( channel, out channelState ) ||
                ! net.Client.TryGetChannelUserState( channelState.Name, nick, out user ) ) {
                return false;
            }
            return ! requireModeration || net.CanModerate( channel );
        }

        internal void
        ShowStaleResultMessage( bool requireModeration ) {
            // Nothing is shown if the window is closed or the dispatcher is shutting down, because
            // the message box is owned by the window.
            if( window.IsClosed || owner.Dispatcher.HasShutdownStarted ||
                owner.Dispatcher.HasShutdownFinished ) {
                return;
            }
            // If moderation was required and the session and buffer still match, the failure came
            // from membership or privileges, so the operator wording is used. Otherwise the
            // session-changed wording is used.
            string message = requireModeration && net.IsLiveSessionCurrent( generation ) && net.OwnsLiveBuffer( buf ) ? $"TorreTia can no longer confirm that {nick} is still in {channel} with you as an operator. Refresh the scan before taking moderation action." : "The IRC session/channel changed after this scan result was captured. Refresh the scan before acting on " + nick + ".";
            System.Windows.MessageBox.Show( window, message, "Join Message Scan", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information );
        }
    }

    private sealed class JoinScanReplyContext {
        public RenameGroupWindow dialog;
        public MainWindow.JoinScanModerationContext moderation;

        internal System.Threading.Tasks.Task SendReplyAsync( ) {
            // The reply is the dialog's ResultName with whitespace trimmed, sent as a PRIVMSG to
            // the captured nick.
            return moderation.net.Client.PrivmsgAsync( moderation.nick, dialog.ResultName.Trim() );
        }
    }

    private sealed class JoinScanBanContext {
        public string mask;
        public MainWindow.JoinScanModerationContext moderation;

        internal System.Threading.Tasks.Task SendBanAsync( ) {
            // Bans the given mask in the captured channel through the network's client.
            return moderation.net.Client.BanAsync( moderation.channel, mask );
        }
    }

    /// <summary>
    /// Builds the channel Scan submenu. Each Show method passes ShowChannelUserScanResults a title,
    /// a description and a member predicate. The named predicates are cached in fields and reused
    /// on later clicks.
    /// </summary>
    private sealed class ChannelScanMenuBuilder {
        public System.Windows.Style itemStyle;
        public System.Windows.Controls.MenuItem scanMenu;
        public MainWindow owner;
        public TorreTia.App.ViewModels.NetworkViewModel net;
        public TorreTia.App.ViewModels.BufferViewModel buf;
        public string channel;
        public System.Func<TorreTia.Core.ChannelUser,bool> channelOperatorFilter;
        public System.Func<TorreTia.Core.ChannelUser,bool> ircOperatorFilter;
        public System.Func<TorreTia.Core.ChannelUser,bool> protectionImmuneFilter;
        public System.Func<TorreTia.Core.ChannelUser,string> protectionImmuneDetail;

        internal System.Windows.Controls.MenuItem
        AddScanItem( string header, System.Action action, string tooltip ) {
            System.Windows.Controls.MenuItem item = new System.Windows.Controls.MenuItem();
            item.Header = header;
            item.ToolTip = tooltip;
            // A style is applied only when one was supplied; otherwise the item keeps its default
            // look.
            if( itemStyle != null ) {
                item.Style = itemStyle;
            }
            // The handler ignores the sender and event arguments and just runs the supplied
            // action.
            item.Click += new System.Windows.RoutedEventHandler( ( object _, System.Windows.RoutedEventArgs _ ) => {
                action.Invoke();
            }
             );
            scanMenu.Items.Add( item );
            return item;
        }

        internal void
        ShowCloneScan( ) {
            owner.ShowCloneScanResults( net, buf, channel );
        }

        internal void
        ShowMaskScan( ) {
            owner.ShowChannelMaskScan( net, buf, channel );
        }

        internal void
        RefreshScanInformation( ) {
            TorreTia.App.Services.TaskReliability.Observe( owner.RefreshChannelScanInformationAsync( net, buf, channel ), "Channel scan WHO refresh" );
        }

        internal void
        RunBadChannelScan( ) {
            TorreTia.App.Services.TaskReliability.Observe( owner.RunBadChannelScanAsync( net, buf, channel ), "Bad Channel Scan" );
        }

        internal void
        RunJoinMessageScan( ) {
            TorreTia.App.Services.TaskReliability.Observe( owner.RunJoinMessageScanAsync( net, buf, channel ), "Join Message Scan" );
        }

        internal void
        ShowIrcCloudUsers( ) {
            // Matches are based on a case-insensitive "irccloud.com" substring of the host.
            // Members whose host is blank or unknown are excluded.
            owner.ShowChannelUserScanResults( net, buf, channel, "IRCCloud Users", "Shows current members whose known host identifies an IRCCloud connection.", ( TorreTia.Core.ChannelUser u ) => {
                return ! string.IsNullOrWhiteSpace( u.Host ) && u.Host.Contains( "irccloud.com", System.StringComparison.OrdinalIgnoreCase );
            } );
        }

        internal void
        ShowAwayUsers( ) {
            owner.ShowChannelUserScanResults( net, buf, channel, "Away Users", "Shows members currently marked away by the IRC network.", ( TorreTia.Core.ChannelUser u ) => {
                return u.IsAway;
            } );
        }

        internal void
        ShowChannelOperators( ) {
            owner.ShowChannelUserScanResults( net, buf, channel, "Channel Operators", "Shows users with operator or higher channel status.", channelOperatorFilter ?? ( channelOperatorFilter = IsChannelOperator ) );
        }

        internal bool
        IsChannelOperator( TorreTia.Core.ChannelUser u ) {
            return MainWindow.HasChannelOperatorOrHigher( net.Client, u );
        }

        internal void
        ShowIrcOperators( ) {
            owner.ShowChannelUserScanResults( net, buf, channel, "IRC Operators", "Shows current members TorreTia knows are IRC operators from WHO or WHOIS information.", ircOperatorFilter ?? ( ircOperatorFilter = IsIrcOperator ) );
        }

        internal bool
        IsIrcOperator( TorreTia.Core.ChannelUser u ) {
            return net.IsKnownIrcOperator( u );
        }

        internal void
        ShowVoicedUsers( ) {
            owner.ShowChannelUserScanResults( net, buf, channel, "Voiced Users", "Shows members currently holding +v voice.", ( TorreTia.Core.ChannelUser u ) => {
                // Only the 'v' mode is tested, so an operator who does not also hold voice is not
                // listed.
                return u.Modes.Contains( 'v' );
            } );
        }

        internal void
        ShowRegisteredUsers( ) {
            owner.ShowChannelUserScanResults( net, buf, channel, "Registered Users", "Shows members currently logged in to a services account.", ( TorreTia.Core.ChannelUser u ) => {
                // "*" and "0" count as no account, just like a blank value. This makes the
                // Registered and Unregistered predicates exact complements, so each member appears
                // in exactly one of the two lists.
                return ! string.IsNullOrWhiteSpace( u.Account ) && u.Account != "*" && u.Account != "0";
            } );
        }

        internal void
        ShowUnregisteredUsers( ) {
            owner.ShowChannelUserScanResults( net, buf, channel, "Unregistered Users", "Shows members for whom the network has not reported a logged-in services account.", ( TorreTia.Core.ChannelUser u ) => {
                return string.IsNullOrWhiteSpace( u.Account ) || u.Account == "*" || u.Account == "0";
            } );
        }

        internal void
        ShowProtectionImmuneUsers( ) {
            owner.ShowChannelUserScanResults( net, buf, channel, "Protection-Immune Users", "Shows members the current Channel Protection immunity settings would ignore.", protectionImmuneFilter ?? ( protectionImmuneFilter = IsProtectionImmune ), protectionImmuneDetail ?? ( protectionImmuneDetail = DescribeProtectionImmunity ) );
        }

        internal bool
        IsProtectionImmune( TorreTia.Core.ChannelUser u ) {
            // A member is immune whenever a reason string exists. The detail text asks for the
            // reason a second time; example: reason "X" shows as "Ignored because: X".
            return ! ( net.GetProtectionImmunityReason( channel, u ) == null );
        }

        internal string
        DescribeProtectionImmunity( TorreTia.Core.ChannelUser u ) {
            return "Ignored because: " + net.GetProtectionImmunityReason( channel, u );
        }

        internal void
        ShowRecentlyActiveUsers( ) {
            // The cutoff is fixed once, when the item is clicked. Refreshing the results window
            // reuses this predicate, so the 30-minute window stays anchored to the original click.
            System.DateTimeOffset cutoff = System.DateTimeOffset.UtcNow - new System.TimeSpan( 0, 30, 0 );
            owner.ShowChannelUserScanResults( net, buf, channel, "Recently Active", "Shows members TorreTia has seen speak live in this channel during the last 30 minutes.", ( TorreTia.Core.ChannelUser u ) => {
                System.DateTimeOffset spokeAt;
                System.DateTimeOffset? lastSpoke = u.LastSpokeAtUtc;
                // Members with no recorded speaking time are excluded.
                if( lastSpoke.HasValue ) {
                    spokeAt = lastSpoke.GetValueOrDefault();
                    return spokeAt >= cutoff;
                }
                return false;
            } );
        }
    }

    /// <summary>
    /// Captures the window, session generation, channel and buffer of one clone scan, so its group
    /// buttons can check the scan still matches the live session.
    /// </summary>
    private sealed class CloneScanContext {
        public System.Windows.Window win;
        public TorreTia.App.ViewModels.NetworkViewModel net;
        public long scanGeneration;
        public string channel;
        public TorreTia.App.ViewModels.BufferViewModel buf;
        public MainWindow owner;

        internal bool
        IsStillActionable( bool requireModeration ) {
            // The checks are: the window is visible, the network is connected, the generation is
            // unchanged, the buffer is still the live channel buffer, the client is still on the
            // channel, and, if requireModeration is true, the user can moderate.
            if( !win.IsVisible || net.State != TorreTia.Core.ConnectionState.Connected ) {
                return false;
            }
            if( !net.IsLiveSessionCurrent( scanGeneration ) ) {
                return false;
            }
            if( net.FindLiveBuffer( channel, TorreTia.App.ViewModels.BufferKind.Channel ) != buf ) {
                return false;
            }
            if( !net.Client.IsOnChannel( channel ) ) {
                return false;
            }
            return ! requireModeration || net.CanModerate( channel );
        }

        internal async System.Threading.Tasks.Task RunGroupActionAsync( System.Collections.Generic.IReadOnlyList<System.Windows.Controls.Button> groupButtons, bool requireModeration, System.Func<System.Threading.Tasks.Task> action ) {
            // Stale results get an explanatory message only if the window is visible; the action
            // itself never runs.
            if( !IsStillActionable( requireModeration ) ) {
                if( win.IsVisible ) {
                    System.Windows.MessageBox.Show( win, requireModeration ? "This clone result is no longer safe to moderate. The IRC session/channel changed, or you no longer have channel moderation privileges. Run the scan again." : "This clone result belongs to an older IRC session/channel state. Run the scan again before posting from it.", "Clone Scan", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information );
                }
                return;
            }
            // Every button in the group is disabled while the action runs, so the same action
            // cannot be started twice at once.
            foreach( System.Windows.Controls.Button button in groupButtons ) {
                button.IsEnabled = false;
            }
            try {
                await action();
            } catch( System.Exception ex ) {
                // An exception is shown only while the result is still actionable; otherwise it is
                // dropped without a message.
                if( win.IsVisible && IsStillActionable( false ) ) {
                    System.Windows.MessageBox.Show( win, ex.Message, "Clone Scan", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning );
                }
            } finally {
                // Index 0 is enabled by the non-moderation check, and every later index by the
                // moderation check. groupButtons must therefore hold at least one button.
                if( win.IsVisible ) {
                    groupButtons[0].IsEnabled = IsStillActionable( false );
                    bool canModerate = IsStillActionable( true );
                    for( int i = 1; i < groupButtons.Count; i++ ) {
                        groupButtons[i].IsEnabled = canModerate;
                    }
                }
            }
        }
    }

    private sealed class CloneGroupContext {
        public System.Collections.Generic.List<string> nicks;
        public string host;
        public MainWindow.CloneScanContext scan;
        public System.Func<System.Threading.Tasks.Task> warnAction;
        public System.Func<System.Threading.Tasks.Task> kickAllAction;
    }

    /// <summary>
    /// Click handlers for one clone group. The warn and kick-all actions are built on first use and
    /// cached on the group, so repeated clicks reuse them.
    /// </summary>
    private sealed class CloneGroupButtons {
        public System.Windows.Controls.Button[] groupButtons;
        public MainWindow.CloneGroupContext group;

        internal void
        Warn_Click( object sender, System.Windows.RoutedEventArgs e ) {
            MainWindow.CloneScanContext scan = group.scan;
            System.Windows.Controls.Button[] buttons = groupButtons;
            bool requireModeration = false;
            System.Func<System.Threading.Tasks.Task> action = group.warnAction;
            if( action == null ) {
                // The nick list is joined when the action runs. Example: nicks a and b give
                // "...from the channel: a, b".
                action = group.warnAction = async ( ) => {
                    string names = string.Join( ", ", group.nicks );
                    // The send happens only if the captured generation is still the live session.
                    // If it was not sent and the buffer still belongs to the live session, a
                    // system line records that.
                    if( ! await group.scan.net.TryRunLiveSessionSendAsync(
                        group.scan.scanGeneration,
                        () => group.scan.net.Client.PrivmsgAsync(
                            group.scan.channel, "Warning: Please remove clone connections from the channel: " + names ) ) &&
                        group.scan.net.OwnsLiveBuffer( group.scan.buf ) ) {
                        group.scan.buf.AddLine( TorreTia.App.ViewModels.MessageKind.System, "", "*** Clone Scan warning was not sent because the IRC session changed." );
                    }
                };
            }
            TorreTia.App.Services.TaskReliability.Observe( scan.RunGroupActionAsync( buttons, requireModeration, action ), "Clone scan warning" );
        }

        internal void
        KickAll_Click( object sender, System.Windows.RoutedEventArgs e ) {
            string text = string.Join( ", ", group.nicks );
            // Nothing happens unless the user answers Yes to the confirmation.
            if( System.Windows.MessageBox.Show( group.scan.win, $"Kick all {group.nicks.Count} connections using {group.host}?\n\n{text}", "Clone Scan - Kick All", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning ) != System.Windows.MessageBoxResult.Yes ) {
                return;
            }
            MainWindow.CloneScanContext scan = group.scan;
            System.Windows.Controls.Button[] buttons = groupButtons;
            bool requireModeration = true;
            System.Func<System.Threading.Tasks.Task> action = group.kickAllAction;
            if( action == null ) {
                action = group.kickAllAction = async ( ) => {
                    foreach( string nick in group.nicks ) {
                        // Actionability is checked again before every kick, and the loop stops at
                        // the first failed check or kick. Nicks that are no longer in the channel
                        // are skipped without error.
                        if( ! group.scan.IsStillActionable( true ) ) {
                            return;
                        }
                        TorreTia.Core.ChannelState channelState;
                        TorreTia.Core.ChannelUser user;
                        if( group.scan.net.Client.Channels.TryGetValue( group.scan.channel, out channelState ) &&
                            group.scan.net.Client.TryGetChannelUserState( channelState.Name, nick, out user ) ) {
                            if( ! await group.scan.net.TryModerationKickAsync(
                                group.scan.channel, nick, "Clone connections", group.scan.buf,
                                group.scan.scanGeneration ) ) {
                                return;
                            }
                        }
                    }
                };
            }
            TorreTia.App.Services.TaskReliability.Observe( scan.RunGroupActionAsync( buttons, requireModeration, action ), "Clone scan kick all" );
        }

        internal void
        KickBanAll_Click( object sender, System.Windows.RoutedEventArgs e ) {
            // A fresh ban context is created for each click, so its cached ban delegate lasts only
            // for this confirmation.
            MainWindow.CloneGroupBanContext banContext = new MainWindow.CloneGroupBanContext();
            banContext.buttons = this;
            string text = string.Join( ", ", group.nicks );
            // The mask bans every nick and ident on the host. Example: host "example.net" gives
            // "*!*@example.net".
            banContext.mask = "*!*@" + group.host;
            if( System.Windows.MessageBox.Show( group.scan.win, $"Ban {banContext.mask} and kick all {group.nicks.Count} connections?\n\n{text}\n\nThis can also affect other users of the same shared host.", "Clone Scan - Kick + Ban All", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning ) != System.Windows.MessageBoxResult.Yes ) {
                return;
            }
            TorreTia.App.Services.TaskReliability.Observe(
                group.scan.RunGroupActionAsync( groupButtons, true, banContext.BanAndKickAllAsync ), "Clone scan ban and kick all" );
        }
    }

    private sealed class CloneGroupBanContext {
        public string mask;
        public MainWindow.CloneGroupButtons buttons;
        public System.Func<System.Threading.Tasks.Task> banAction;

        internal async System.Threading.Tasks.Task BanAndKickAllAsync( ) {
            // The ban is sent first, under the live-session check. If it is not sent, no member is
            // kicked.
            if( ! await buttons.group.scan.net.TryRunLiveSessionSendAsync(
                    buttons.group.scan.scanGeneration,
                    banAction ?? ( banAction = () => buttons.group.scan.net.Client.BanAsync(
                        buttons.group.scan.channel, mask ) ) ) ) {
                return;
            }
            // Kicks follow the same rules as kick-all: actionability is rechecked per nick, absent
            // nicks are skipped, and the loop stops at the first failure.
            foreach( string nick in buttons.group.nicks ) {
                if( ! buttons.group.scan.IsStillActionable( true ) ) {
                    return;
                }
                TorreTia.Core.ChannelState channelState;
                TorreTia.Core.ChannelUser user;
                if( buttons.group.scan.net.Client.Channels.TryGetValue( buttons.group.scan.channel, out channelState ) &&
                    buttons.group.scan.net.Client.TryGetChannelUserState( channelState.Name, nick, out user ) ) {
                    if( ! await buttons.group.scan.net.TryModerationKickAsync(
                        buttons.group.scan.channel, nick, "Clone connections", buttons.group.scan.buf,
                        buttons.group.scan.scanGeneration ) ) {
                        return;
                    }
                }
            }
        }
    }

    private sealed partial class CloneNickRow {
        /// <summary>
        /// Pairs one nick's text row in a clone group with that group's buttons.
        /// </summary>
        public string nick;
        public System.Windows.Controls.TextBlock row;
        public MainWindow.CloneGroupButtons buttons;
    }
}
