/*
 * Posts generated computer stats and Now Playing track announcements to IRC channels. It also
 * declares the window's shared state fields and a few Win32 monitor imports. Every send first
 * captures the network's live-session generation and rechecks it, together with buffer ownership,
 * after each await, so a reconnect or a closed buffer mid-operation ends the work quietly.
 * Auto-announcements are driven by a list of channel keys in AppSettings. SetAutoNowPlayingEnabled
 * edits that list, PollAutoNowPlayingAsync walks connected channels, and
 * AnnounceNowPlayingForChannelAsync decides per key whether to send, using two dictionaries of the
 * last track and the last send time.
 */
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using TorreTia.Core;
using TorreTia.App.WebCompanion;

namespace TorreTia.App.Views
{
    public partial class MainWindow : Window
    {
        private DispatcherTimer _desktopChannelActivityTimer = null!;
        private BufferViewModel? _desktopActivityRenderedBuffer;
        private int _desktopActivityRenderedCount;
        private DateTimeOffset _desktopActivityRenderedLast;
        private DateTimeOffset _desktopActivityRenderedFirst;



        /// <summary>
        /// Channel sorting timer with a fixed 30-second interval, set at construction; starting it
        /// and handling its ticks happen outside this section.
        /// </summary>
        private readonly DispatcherTimer _channelSortingTimer = new() { Interval = TimeSpan.FromSeconds(30) };
        private string? _lastComposerIdentityKey;
        private bool _composerInputCenterQueued;
        private bool _genZTranslationInProgress;
        private string? _translationBadgeDraft;
        /// <summary>
        /// The case-insensitive comparer makes keys that differ only in letter case share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, TypingState> _lastSentTypingStates = new(StringComparer.OrdinalIgnoreCase);

        private NickWatchDashboardWindow? _nickWatchDashboard;
        private NickWatchDashboardPanel? _embeddedNickWatchDashboard;
        private bool _notifyWatchActivityLog;

        private BufferViewModel? _lastNotifyWatchBuffer;

        private bool _messageSelectionPointerDown;
        private bool _messageSelectionStartedAtBottom;
        private Point _messageSelectionStart;
        private bool _messageSelectionDragged;
        private bool _messageExtentBottomRepairScheduled;

        // Desktop tray integration.
        private System.Windows.Forms.NotifyIcon? _trayIcon;
        private System.Windows.Forms.ContextMenuStrip? _trayMenu;
        private System.Drawing.Icon? _trayOwnedIcon;
        private bool _hiddenInTray;
        private bool _trayRestoreMaximized;
        private bool _trayExplicitExit;
        private Action? _trayNotificationAction;
        private System.Windows.Forms.ToolStripMenuItem? _trayUnreadItem;
        private System.Windows.Forms.ToolStripMenuItem? _trayMentionsItem;
        private System.Windows.Forms.ToolStripMenuItem? _trayConnectionsItem;
        private readonly Dictionary<object, ConnectionState> _trayKnownConnections = new();
        private bool _trayConnectionsInitialized;
        private WebCompanionLoopbackService? _webCompanion;
        private string? _webCompanionUiToken;
        private bool _webCompanionUiMessaging;
        private WebCompanionManagerWindow? _webCompanionManager;
        /// <summary>
        /// A fresh GUID for each window instance; the "N" format gives 32 hex digits without
        /// hyphens or braces.
        /// </summary>
        private readonly string _webCompanionInstanceId = Guid.NewGuid().ToString("N");
        private long _webCompanionSnapshotSequence;
        private DateTimeOffset _webProtectionEventsLastRead;
        private ProtectionEvent[] _webProtectionEvents = Array.Empty<ProtectionEvent>();
        private readonly ThemeManager _themeManager = new();
        private readonly AutoAwayService _autoAwayService;
        private readonly PluginManager _pluginManager;
        private readonly AccountService _accountService = new();

        // ── Now Playing add-on auto-announcements ─────────────────────────────
        private readonly Dictionary<string, string> _nowPlayingLastTrackByChannel = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time of the last successful auto or forced announcement per channel key, checked against
        /// the clamped minimum gap.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset> _nowPlayingLastSentAtByChannel = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guard that stops PollAutoNowPlayingAsync from starting a second pass while one is still
        /// awaiting; it is cleared in that method's finally block.
        /// </summary>
        private bool _nowPlayingPollInProgress;
        private string _statusNowPlayingText = "Now Playing: Lake";
        private bool _statusNowPlayingRefreshInProgress;
        private DateTimeOffset _nextStatusNowPlayingPollUtc;
        private NetworkViewModel? _pmInfoSubscribedNetwork;
        private string? _pmInfoNick;
        private bool _pmTranslationPreferenceLoading;

        // ── Voice dictation ───────────────────────────────────────────────────
        private System.Speech.Recognition.SpeechRecognitionEngine? _speechEngine;
        private bool _voiceActive;
        private System.Windows.Documents.TextPointer? _voicePartialStart;
        private System.Windows.Documents.TextPointer? _voicePartialEnd;

        // ── Local transcript threads ──────────────────────────────────────────
        private readonly Dictionary<Guid, LocalThread> _localThreads = new();
        private LocalThread? _openThread;
        private LocalThread? _pendingThreadReply;

        // Per-buffer composer drafts.
        private readonly Dictionary<BufferViewModel, string> _bufferDrafts = new();
        private BufferViewModel? _draftBuffer;

        private readonly SessionRecoveryService.Snapshot? _previousCrashSession;
        private bool _recoveryRestoreInProgress;
        private readonly HashSet<NetworkViewModel> _statusProfileAwayNetworks = new();

        private Popup? _pinnedUserPeekPopup;
        private ListBoxItem? _pinnedUserPeekItem;
        private Popup? _pinnedUnreadPreviewPopup;
        private SymbolPickerWindow? _symbolPickerWindow;
        private bool _suppressTranscriptFocusOnMouseUp;

        /// <summary>
        /// Paired with _conversationHistoryIndex, which starts at -1, meaning no position in this
        /// list yet.
        /// </summary>
        private readonly List<BufferViewModel> _conversationHistory = new();
        private int _conversationHistoryIndex = -1;
        private bool _conversationHistoryNavigation;

        private ObservableCollection<NickEntry>? _subscribedPeople;
        private ListSortDirection _personSortDirection = ListSortDirection.Ascending;

        private readonly DispatcherTimer _peopleSearchDebounceTimer;
        private bool _peopleFilterRefreshQueued;

        private UiResponsivenessMonitor? _uiResponsivenessMonitor;
        private readonly DispatcherTimer _recoveryHeartbeatTimer;
        private readonly DispatcherTimer _awayButtonRefreshTimer;
        private readonly DispatcherTimer _userLocalTimeTimer;
        private readonly DispatcherTimer _nowPlayingTimer;
        private readonly DispatcherTimer _statusWidgetTimer;
        private readonly DispatcherTimer _scheduledCommandTimer;
        private readonly CancellationTokenSource _windowLifetimeCts = new();
        private CancellationTokenSource? _supportBundleCts;
        private CancellationTokenSource? _connectionProfileTransferCts;
        private CancellationTokenSource? _imageUploadCts;
        private bool _screenshotCaptureInProgress;
        private readonly HashSet<NetworkViewModel> _networkActionInProgress = new();
        private readonly HashSet<NetworkViewModel> _quickOperActionInProgress = new();
        /// <summary>
        /// Tuple equality compares the network by reference and the name with the default ordinal,
        /// case-sensitive string comparison, so "#A" and "#a" are distinct entries.
        /// </summary>
        private readonly HashSet<(NetworkViewModel Network, string Name)> _channelActionInProgress = new();
        private bool _deferredStartupWorkStarted;
        /// <summary>
        /// Value of the Win32 MONITOR_DEFAULTTONEAREST flag, for passing to MonitorFromWindow so it
        /// returns the closest monitor instead of null when the window is off-screen.
        /// </summary>
        private const uint MonitorDefaultToNearest = 2u;
        private readonly Dictionary<NetworkViewModel, ChannelListWindow> _channelListWindows = new();
        private readonly Dictionary<NetworkViewModel, AliasViewerWindow> _aliasViewerWindows = new();
        private readonly List<(DccOfferWindow Window, NetworkViewModel Network)> _dccOfferWindows = new();
        private readonly List<(DccChatOfferWindow Window, NetworkViewModel Network)> _dccChatOfferWindows = new();
        private const int MaxPendingDccPromptWindows = 6;

        private bool _closeConfirmed;

        private bool _skipConfigurationSaveOnExit;
        private bool _isClosing;
        private int _periodicRecoverySaveRunning;
        private System.Windows.Threading.DispatcherTimer? _recoverySaveDebounceTimer;
        private double _lastNickListWidth = 220;
        private bool _scheduledCommandsRunning;

        /// <summary>
        /// Per-buffer transcript render caches; the linked list below holds the same buffers, and
        /// the constant after it limits the count to 24.
        /// </summary>
        private readonly Dictionary<BufferViewModel, TranscriptRenderCache> _transcriptRenderCaches = new();
        private readonly LinkedList<BufferViewModel> _transcriptRenderCacheLru = new();
        private const int MaxTranscriptRenderCaches = 24;
        private const int MaxInactiveTranscriptCachedLines = 12000;
        private TranscriptRenderCache? _activeTranscriptRenderCache;
        private ObservableCollection<MessageLine>? _subscribedMessages;
        private bool _suppressMessageCollectionRender;
        private readonly Queue<MessageLine> _pendingMessageRenders = new();
        private readonly Dictionary<MessageLine, MessageLine?> _pendingRebuildPrevious = new();
        private readonly HashSet<MessageLine> _pendingRebuildRemaining = new();
        private readonly HashSet<MessageLine> _pendingRebuildRemoved = new();
        private readonly HashSet<MessageLine> _pendingMessageRemovals = new();
        private readonly HashSet<BufferViewModel> _aliasSummaryCleanupChecked = new();
        private BufferViewModel? _pendingMessageRenderBuffer;
        private bool _messageRenderFlushScheduled;
        private bool _historicalTranscriptRebuildScheduled;
        private bool _pendingMessageRenderWasNearBottom;
        private string? _pendingMessageRenderMode;
        private const int MessageRenderBatchSize = 20;
        private const int MessageRebuildBatchSize = 6;
        private const int MaxPendingLiveMessageRenders = 400;
        private bool _transcriptDirtyWhileMinimized;

        private const int InitialTranscriptTailLines = 24;

        private List<MessageLine>? _pendingPrefixHydrationSnapshot;
        private int _pendingPrefixHydrationEnd;
        private int _renderQueueHighWater;
        private int _trimQueueHighWater;
        private int _treeSelectionSyncGeneration;

        private readonly Dictionary<BufferViewModel, MessageScrollState> _messageScrollStates = new();
        private ScrollViewer? _messageScrollViewer;
        private bool _messageBottomSettleScheduled;
        private BufferViewModel? _displayedMessageBuffer;
        private bool _messageAutoScrollPaused;
        private bool _messageUserScrollGesture;
        private bool _restoringMessageScrollState;
        private double? _pendingRebuildRestoreOffset;

        private bool _messageDisplaySuppressedForRebuild;
        private int _pausedNewMessageCount;

        private readonly HashSet<BufferViewModel> _olderLoggedMessagesSuppressed = new();
        private readonly HashSet<BufferViewModel> _queryHistoryRestoreAttempted = new();
        private readonly HashSet<BufferViewModel> _zncBufferPlaybackRequestedThisSession = new();
        private readonly HashSet<BufferViewModel> _olderLoggedMessagesLeftTopAfterSuppress = new();
        private readonly Dictionary<BufferViewModel, OlderLoggedMessagesAvailability> _olderLoggedMessagesAvailability = new();
        private CancellationTokenSource? _olderLoggedMessagesAvailabilityCts;
        private CancellationTokenSource? _olderLoggedMessagesAutoHideCts;
        private CancellationTokenSource? _olderLoggedMessagesLoadCts;
        private BufferViewModel? _olderLoggedMessagesPanelBuffer;

        // Tab completion state.
        private string? _completionPrefix;
        private List<string>? _completionCandidates;

        private int _completionIndex;
        private int _completionWordStart;
        private bool _completionHasSelected;
        private int _completionReplacementLength;

        private bool _tabCompletionApplying;




        private readonly InputHistoryController _inputHistoryController;
        private readonly Brush _inputDefaultForeground;
        private readonly Paragraph _inputParagraph;

        // AutoCorrect state.
        private bool _suppressAutoCorrect;
        private int _programmaticInputUpdateDepth;
        private string? _inputDiagnosticMode;



        private string? _lastAutoCorrectOriginal;
        private string? _lastAutoCorrectResult;
        private int _lastAutoCorrectWordStart;
        private char _lastAutoCorrectBoundaryChar;

        private string? _autoCorrectUndoKeepWord;
        private int _autoCorrectUndoKeepWordStart;
        private Point _bufferTreeDragStart;
        private BufferViewModel? _bufferTreeDragBuffer;

        /// <summary>
        /// Native monitor lookups from user32. The nint parameters carry window, monitor and
        /// device-context handles.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        private static extern nint MonitorFromWindow(nint hwnd, uint flags);

        /// <summary>
        /// With CharSet.Auto on Windows, the marshaller binds the Unicode entry point, so
        /// MonitorInfoEx must be laid out with a wide-character device name.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Auto)]
        private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoEx info);

        /// <summary>
        /// The callback delegate passed here must stay reachable until EnumDisplayMonitors returns,
        /// or it can be collected while native code still calls it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnumDisplayMonitors")]
        private static extern bool EnumDisplayMonitors(nint hdc, nint clipRect, MonitorEnumProc callback, nint data);

        /// <summary>
        /// Sends each stats line as its own PRIVMSG, in order. The generation is captured before
        /// any await so that a reconnect during stats collection is detected and the lines are not
        /// sent into the new session.
        /// </summary>
        private async Task PostComputerStatsAsync(NetworkViewModel net, BufferViewModel buffer, string channel)
        {
            long sessionGeneration = net.CaptureLiveSessionGeneration();
            try
            {
                // The stats are gathered on a thread-pool thread so the UI thread is not blocked
                // while system information is read.
                IReadOnlyList<string> statLines = await Task.Run<IReadOnlyList<string>>(ComputerStatsService.BuildIrcLines);
                // Checked once after collection, since the network may have reconnected or the
                // buffer may have closed while stats were gathered.
                if (!net.IsLiveSessionCurrent(sessionGeneration) || !net.OwnsLiveBuffer(buffer))
                    return;

                foreach (string line in statLines)
                {
                    if (!net.IsLiveSessionCurrent(sessionGeneration) || !net.OwnsLiveBuffer(buffer))
                        return;

                    bool sent = await net.TryRunLiveSessionSendAsync(
                        sessionGeneration,
                        () => net.Client.PrivmsgAsync(channel, line, default));
                    // A refused send ends the loop, so later lines are never sent after a gap.
                    if (!sent)
                        return;
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether from reading stats or from a send, is reported only if the
                // buffer still belongs to the live session; otherwise it is dropped without
                // notice.
                if (net.OwnsLiveBuffer(buffer))
                {
                    buffer.AddLine(MessageKind.System, "", "*** Couldn't read computer stats: " + ex.Message,
                        null, false, false, null, null, null, true, null, null, null, null, null, false, false, true, null, null, false);
                }
            }
        }

        /// <summary>
        /// Linear, case-insensitive scan of the saved key list. It uses the same key derivation and
        /// comparison as SetAutoNowPlayingEnabled, so the two stay consistent.
        /// </summary>
        private bool IsAutoNowPlayingEnabled(NetworkViewModel net, string channel)
        {
            string key = NowPlayingChannelKey(net, channel);
            return AppSettings.Instance.NowPlayingAutoChannels
                .Any(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds or removes the channel's key in the saved list and persists it. The in-memory list
        /// is rolled back if saving fails, so memory and disk never disagree.
        /// </summary>
        private void SetAutoNowPlayingEnabled(NetworkViewModel net, BufferViewModel buffer, string channel, bool enabled)
        {
            AppSettings settings = AppSettings.Instance;
            string key = NowPlayingChannelKey(net, channel);
            // Prior membership is recorded before editing so the rollback below can restore it.
            bool wasEnabled = settings.NowPlayingAutoChannels
                .Any(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));

            // RemoveAll before Add collapses entries that differ only in case, leaving at most one
            // entry for the key after enabling and none after disabling.
            settings.NowPlayingAutoChannels.RemoveAll(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));
            if (enabled)
                settings.NowPlayingAutoChannels.Add(key);

            // On a failed save, the list is restored to match the earlier enabled state and the
            // dedup dictionaries are left untouched, so behaviour stays as it was before the call.
            if (!settings.TrySave())
            {
                settings.NowPlayingAutoChannels.RemoveAll(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));
                if (wasEnabled)
                    settings.NowPlayingAutoChannels.Add(key);

                buffer.AddLine(MessageKind.Error, "",
                    "*** TorreTia could not save the Now Playing auto-announcement setting, so it was left unchanged.",
                    null, false, false, null, null, null, true, null, null, null, null, null, false, false, true, null, null, false);
                return;
            }

            // Clearing the last track and last send time means a later non-forced announcement is
            // not suppressed by state recorded before the toggle.
            _nowPlayingLastTrackByChannel.Remove(key);
            _nowPlayingLastSentAtByChannel.Remove(key);

            string notice = enabled
                ? "*** Now Playing auto-announcements enabled for this channel. New tracks will be announced automatically."
                : "*** Now Playing auto-announcements disabled for this channel.";
            buffer.AddLine(MessageKind.System, "", notice,
                null, false, false, null, null, null, true, null, null, null, null, null, false, false, true, null, null, false);

            if (enabled)
            {
                // Enabling announces at once with force set, which bypasses both the same-track
                // and minimum-gap checks. The task is not awaited, so the toggle returns
                // immediately.
                TaskReliability.Observe(
                    AnnounceNowPlayingForChannelAsync(net, buffer, channel, true, null),
                    "Now Playing announcement");
            }
        }

        /// <summary>
        /// One auto-announcement pass over every connected network's channel buffers, presumably
        /// driven by _nowPlayingTimer. The early return skips the track query entirely when the
        /// add-on is off or no channel is enabled.
        /// </summary>
        private async Task PollAutoNowPlayingAsync()
        {
            AppSettings settings = AppSettings.Instance;
            if (_nowPlayingPollInProgress || !settings.NowPlayingAddonEnabled || settings.NowPlayingAutoChannels.Count == 0)
                return;

            _nowPlayingPollInProgress = true;
            try
            {
                // The current track is read once per pass and handed to every channel, so all
                // channels compare against the same info. A null result means nothing is reported
                // as playing, and the pass ends.
                NowPlayingService.NowPlayingInfo? info = await NowPlayingService.GetCurrentAsync();
                if (info is null)
                    return;

                // This query is lazy: it runs while the loop enumerates, so each network's
                // Connected state is tested when it is reached, after earlier awaits.
                var connectedNetworks = ViewModel.NetworkGroups
                    .SelectMany(g => g.Networks)
                    .Where(n => n.State == ConnectionState.Connected);

                foreach (NetworkViewModel net in connectedNetworks)
                {
                    // A ToList snapshot, because the awaited announcements below can let the
                    // buffer collection change while the loop is still running.
                    var channels = net.Buffers.Where(b => b.Kind == BufferKind.Channel).ToList();
                    foreach (BufferViewModel channelBuffer in channels)
                    {
                        string channelName = channelBuffer.Name;
                        // Announcements run one after another, so a slow send to one channel
                        // delays the channels after it in the same pass.
                        if (IsAutoNowPlayingEnabled(net, channelName))
                            await AnnounceNowPlayingForChannelAsync(net, channelBuffer, channelName, false, info);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Reset in finally, so an exception swallowed by the empty catch cannot leave the
                // guard set and block every later poll.
                _nowPlayingPollInProgress = false;
            }
        }

        /// <summary>
        /// Announces the current track to one channel unless suppressed. The poll passes knownInfo
        /// to avoid repeated queries, and the toggle passes null so the track is fetched here.
        /// Force skips both duplicate checks but still records the result.
        /// </summary>
        private async Task AnnounceNowPlayingForChannelAsync(NetworkViewModel net, BufferViewModel buffer, string channel, bool force, NowPlayingService.NowPlayingInfo? knownInfo = null)
        {
            long sessionGeneration = net.CaptureLiveSessionGeneration();
            AppSettings settings = AppSettings.Instance;

            NowPlayingService.NowPlayingInfo? info = knownInfo ?? await NowPlayingService.GetCurrentAsync();
            // The session check follows the possible fetch, because the await may outlast a
            // reconnect.
            if (info is null || !net.IsLiveSessionCurrent(sessionGeneration) || !net.OwnsLiveBuffer(buffer))
                return;

            string key = NowPlayingChannelKey(net, channel);
            // Skips when this channel's last recorded TrackKey equals the current one exactly, so
            // a track is announced once however many polls see it.
            if (!force
                && _nowPlayingLastTrackByChannel.TryGetValue(key, out string? lastTrack)
                && string.Equals(lastTrack, info.TrackKey, StringComparison.Ordinal))
                return;

            // The configured gap is clamped to the range 5 to 600 seconds: a setting of 2 gives 5
            // seconds, and 900 gives 600. If the gap is 30 seconds and a new track appears 20
            // seconds after the last send, it is skipped, and because nothing is recorded, the
            // next poll past 30 seconds announces it if it is still playing.
            TimeSpan minimumGap = TimeSpan.FromSeconds(Math.Clamp(settings.NowPlayingAutoMinimumSeconds, 5, 600));
            if (!force
                && _nowPlayingLastSentAtByChannel.TryGetValue(key, out DateTimeOffset lastSent)
                && DateTimeOffset.Now - lastSent < minimumGap)
                return;

            string text = info.Format(settings);
            // The send is tied to the captured generation, so it is refused if the session changed
            // after the checks above.
            bool sent = await net.TryRunLiveSessionSendAsync(
                sessionGeneration,
                () => net.Client.PrivmsgAsync(channel, text, default));
            if (!sent || !net.OwnsLiveBuffer(buffer))
                return;

            // When the client reports the IRCv3 echo-message capability as off, the outgoing text
            // is added locally with the user's channel rank symbol. With echo on, no local line is
            // written here.
            if (!net.Client.EchoMessageEnabled)
            {
                char? rank = net.GetRankSymbol(channel, net.Client.CurrentNick);
                buffer.AddLine(MessageKind.Normal, net.Client.CurrentNick, text,
                    null, false, false, rank, null, null, true, null, null, null, null, null, false, false, true, null, null, false);
            }

            // Both records are written only after a successful send, so a refused or failed send
            // leaves the channel eligible on the next poll.
            _nowPlayingLastTrackByChannel[key] = info.TrackKey;
            _nowPlayingLastSentAtByChannel[key] = DateTimeOffset.Now;
        }
    }
}
