/*
 * Drives a WPF dialog for one IRC channel: topic editing, the ban, exception and invite-exception
 * lists, mode flags with key and limit, saved regulars, the translation source language and a
 * per-channel behaviour profile. Each action that changes the channel passes through
 * BeginChannelMutation, which checks that the window still belongs to the live session and
 * channel, allows one change at a time and links a cancellation source to the window lifetime.
 * IsChannelMutationCurrent re-checks after each await, and EndChannelMutation releases the slot.
 * Lifetime operations are counted under a lock, so the shared CancellationTokenSource is disposed
 * only after the window has closed and the last operation has ended. Client events are marshalled
 * through the Dispatcher, which re-checks _closed and the session generation.
 */
using System.Linq;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using TorreTia.App.Services;
using TorreTia.App.ViewModels;
using TorreTia.Core;
using Microsoft.Win32;

namespace TorreTia.App.Views;

/// <summary>
/// Per-channel settings window. Two ways to change the channel:
///   - Display-only modes (+i, +m, +n, +t, +s, +p, +r, +R, +M, +c, +C, +z, +O, +A,
///     +N, +Q, +G, +K, +V, +T, +u) live as checkboxes that flip on click.
///   - Parameterised modes (+k password, +l user limit) get explicit
///     checkboxes too, but the user can fill in their values BEFORE
///     enabling, and additionally can edit values for already-active
///     parameters and click Apply without toggling the flag.
/// </summary>
public partial class ChannelSettingsWindow : Window
{
    private readonly NetworkViewModel _net;
    private readonly string _channel;
    /// <summary>
    /// Looked up once at construction. It may be null when the channel has no live buffer, and then
    /// no Retired handler is attached or removed.
    /// </summary>
    private readonly BufferViewModel? _channelBuffer;
    /// <summary>
    /// Session generation captured when the window opened. Mutations and incoming events are
    /// compared against it, so a window left open across a reconnect cannot act on the new session.
    /// </summary>
    private readonly long _windowSessionGeneration;
    /// <summary>
    /// Captured once in the constructor. A later change in moderator status does not re-enable or
    /// disable any control.
    /// </summary>
    private readonly bool _canModerate;
    /// <summary>
    /// Set by MarkProfileDirty and cleared only by a successful TrySaveBehaviorProfile. While it is
    /// true, the Closing handler asks before closing.
    /// </summary>
    private bool _profileDirty;
    /// <summary>
    /// Set once the user has answered the unsaved-changes prompt, so any later Closing pass goes
    /// through without asking again.
    /// </summary>
    private bool _closingAfterProfileChoice;
    /// <summary>
    /// Baseline mode letters that Apply diffs against. They are seeded from the channel state and
    /// rewritten after each successful Apply.
    /// </summary>
    private readonly HashSet<char> _originalModes = new();
    /// <summary>
    /// Key and limit baselines. Null means the parameter is currently not set on the channel.
    /// </summary>
    private string? _originalKey;
    private int? _originalLimit;
    /// <summary>
    /// Set first in the Closed handler. Every continuation after an await and every dispatched
    /// callback checks it, because the window can close while work is pending.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Number of operations holding a linked token source. Together with the two flags below it
    /// decides when _lifetimeCts may be disposed, and all three are guarded by _lifetimeGate.
    /// </summary>
    private int _activeLifetimeOperations;
    private bool _disposeLifetimeWhenIdle;
    private bool _lifetimeDisposed;
    /// <summary>
    /// Allows a single channel mutation at a time. BeginChannelMutation sets it and
    /// EndChannelMutation clears it.
    /// </summary>
    private bool _mutationInProgress;
    /// <summary>
    /// List-request state. The flag blocks overlapping requests and list switching, the active type
    /// filters incoming entries, and the token taken from the incrementing serial lets the
    /// 15-second timeout tell whether its own request is still active.
    /// </summary>
    private bool _listRequestInProgress;
    private string? _activeListRequestType;
    private long _listRequestSerial;
    private long _activeListRequestToken;
    /// <summary>
    /// While true, MarkProfileDirty ignores control changes.
    /// </summary>
    private bool _loadingProfile;
    /// <summary>
    /// Maps each known mode letter to its generated checkbox. SeedModeCheckboxes fills it in
    /// KnownModeLabels order, and ApplyModes_Click iterates it in that same order.
    /// </summary>
    private readonly Dictionary<char, System.Windows.Controls.CheckBox> _modeBoxes = new();
    /// <summary>
    /// One of "ban", "except" or "invex". It selects the request method, the mode letter (b, e or
    /// I), the heading and the status wording.
    /// </summary>
    private string _currentListType = "ban";
    /// <summary>
    /// Entries of the shown list in arrival order. BanListBox holds one formatted string per entry
    /// at the same index, and CopyMask_Click and RemoveMask_Click rely on that to map selected rows
    /// back to masks.
    /// </summary>
    private readonly List<(string Mask, string? SetBy, DateTimeOffset? SetAt)> _currentListEntries = new();
    /// <summary>
    /// Cancelled when the window closes. Every lifetime operation links to it, so cancelling here
    /// reaches every pending wait.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    private readonly object _lifetimeGate = new();

    // Canonical mode-letter order. Determines display order in the
    // checkbox grid and the order modes get applied when building
    // a MODE command.
    private static readonly Dictionary<char, string> KnownModeLabels = new()
    {
        ['i'] = "Invite only",
        ['m'] = "Moderated - only voiced/opped can speak",
        ['n'] = "No messages from outside the channel",
        ['t'] = "Only ops can change the topic",
        ['s'] = "Secret - hidden from channel list",
        ['p'] = "Private",
        ['r'] = "Registered channel/user only",
        ['R'] = "Only registered users can join",
        ['M'] = "Only registered users can speak",
        ['c'] = "No color codes allowed",
        ['C'] = "No CTCP allowed",
        ['z'] = "Secure connections (TLS) only",
        ['O'] = "IRC operators only",
        ['A'] = "Server admins only",
        ['N'] = "No nick changes while in the channel",
        ['Q'] = "No kicks allowed",
        ['G'] = "Censors/filters bad words",
        ['K'] = "No /knock allowed",
        ['V'] = "No /invite allowed",
        ['T'] = "No notices to the channel",
        ['u'] = "Auditorium - hides the user list from regular members",
    };

    /// <summary>
    /// Wires the subscriptions, seeds the controls and starts a topic refresh. Each subscription
    /// made here is removed again in the Closed handler below.
    /// </summary>
    public ChannelSettingsWindow(NetworkViewModel net, string channel)
    {
        // Must run first, because every following step touches named XAML controls.
        InitializeComponent();
        _net = net;
        _channel = channel;
        // The buffer and the generation are captured before any handler is attached, so the
        // handlers always see them set.
        _channelBuffer = _net.FindLiveBuffer(channel, BufferKind.Channel);
        _windowSessionGeneration = _net.CaptureLiveSessionGeneration();
        // Retirement of the network, a Disconnected client state and retirement of the channel
        // buffer all lead to CloseForRetiredOwner.
        _net.Retired += Network_Retired;
        _net.Client.StateChanged += Client_StateChanged;
        if (_channelBuffer != null) _channelBuffer.Retired += ChannelBuffer_Retired;
        _canModerate = _net.Client.CanModerateChannel(channel);
        TitleText.Text = "Channel Settings - " + channel;

        // List and topic events from the client. Each handler filters, then dispatches its UI work
        // onto the Dispatcher.
        _net.Client.BanListEntry += OnBanListEntry;
        _net.Client.BanListEnd += OnBanListEnd;
        _net.Client.TopicInfo += OnTopicInfo;
        _net.Client.TopicChanged += OnLiveTopicChanged;
        Closing += ChannelSettingsWindow_Closing;
        // Marks the window closed before anything else, so pending continuations stop touching
        // controls. It then cancels lifetime work and removes every subscription.
        Closed += (_, _) =>
        {
            _closed = true;
            _net.Retired -= Network_Retired;
            _net.Client.StateChanged -= Client_StateChanged;
            if (_channelBuffer != null) _channelBuffer.Retired -= ChannelBuffer_Retired;
            // Cancelling the shared source also cancels every linked per-operation source, which
            // ends pending WaitAsync calls and delays with OperationCanceledException.
            try { _lifetimeCts.Cancel(); }
            catch (ObjectDisposedException) { }
            net.Client.BanListEntry -= OnBanListEntry;
            net.Client.BanListEnd -= OnBanListEnd;
            net.Client.TopicInfo -= OnTopicInfo;
            net.Client.TopicChanged -= OnLiveTopicChanged;
            TorreTia.App.Services.ChannelRegularsService.Instance.RegularsChanged -= ChannelRegulars_Changed;
            // Disposal is deferred while any lifetime operation is still running; the last
            // EndLifetimeOperation performs it.
            DisposeLifetimeWhenOperationsFinish();
        };
        // Load the topic asynchronously with a bounded request timeout so
        // this window cannot wait forever for a reply.
        TorreTia.App.Services.TaskReliability.Observe(
            GuardedAsyncOperation(
                "Channel Settings topic refresh",
                () => net.Client.RequestTopicAsync(channel),
                TimeSpan.FromSeconds(12)),
            "Channel Settings topic refresh");

        // Must run before the read-only block below, which disables the checkboxes this creates.
        SeedModeCheckboxes();
        // Shows the cached topic immediately. Without cached channel state, null is passed and the
        // box starts empty.
        LoadTopicIntoBox(_net.Client.TryGetChannelState(channel, out var channelState) ? channelState.Topic : null);

        TorreTia.App.Services.ChannelRegularsService.Instance.RegularsChanged += ChannelRegulars_Changed;
        RefreshRegularsList();

        TranslationSourceCombo.SelectedValue = TorreTia.App.Services.TranslationService.NormalizeSourceLanguage(
            TorreTia.App.Services.AppSettings.Instance.GetTranslationSourceLanguage(net.Client.NetworkName ?? net.Profile.Name, channel));
        // Profile values are loaded before dirty tracking is wired, so setting the combos here
        // does not mark the profile as unsaved.
        LoadBehaviorProfile();
        WireProfileDirtyTracking();

        // Mutating controls are only enabled when the user can moderate the
        // channel. The dialog stays usable for copying topic/list context.
        bool readOnly = !_canModerate;
        TopicBox.IsEnabled = !readOnly;
        TopicColorButton.IsEnabled = !readOnly;
        SetTopicButton.IsEnabled = !readOnly;
        AddMaskBox.IsEnabled = !readOnly;
        AddMaskButton.IsEnabled = !readOnly;
        ImportListButton.IsEnabled = !readOnly;
        ApplyModesButton.IsEnabled = !readOnly;
        // The mode checkboxes exist only because SeedModeCheckboxes has already run.
        foreach (var cb in _modeBoxes.Values) cb.IsEnabled = !readOnly;
        KeyEnabledBox.IsEnabled = !readOnly; KeyBox.IsEnabled = !readOnly;
        LimitEnabledBox.IsEnabled = !readOnly; LimitBox.IsEnabled = !readOnly;
        ReadOnlyNotice.Visibility = readOnly ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Builds one checkbox per known mode letter in ModesContainer, ticked from the channel's
    /// current modes, and records those modes, key and limit as the baseline Apply compares to.
    /// </summary>
    private void SeedModeCheckboxes()
    {
        // A null state (channel not tracked) leaves every box unchecked and the key and limit
        // fields empty.
        var state = _net.Client.TryGetChannelState(_channel, out var current) ? current : null;
        foreach (var (flag, label) in KnownModeLabels)
        {
            var box = new System.Windows.Controls.CheckBox
            {
                Content = $"+{flag}  {label}",
                IsChecked = state?.Modes.Contains(flag) == true,
                Margin = new Thickness(0, 2, 0, 2),
            };
            _modeBoxes[flag] = box;
            ModesContainer.Children.Add(box);
            // The baseline uses the same test that ticked the box, so before any user change the
            // checkboxes and _originalModes agree.
            if (box.IsChecked == true) _originalModes.Add(flag);
        }
        // An empty key is treated as no key, so the key option starts off and Apply will not send
        // -k for it.
        _originalKey = string.IsNullOrEmpty(state?.Key) ? null : state!.Key;
        _originalLimit = state?.Limit;
        KeyEnabledBox.IsChecked = _originalKey != null;
        KeyBox.Text = _originalKey ?? "";
        LimitEnabledBox.IsChecked = _originalLimit != null;
        LimitBox.Text = _originalLimit?.ToString() ?? "";
    }

    /// <summary>
    /// Runs an operation tied to this window's lifetime, giving up after the timeout or when the
    /// window closes. A failure is logged under the given name rather than thrown.
    /// </summary>
    private async Task GuardedAsyncOperation(string name, Func<Task> operation, TimeSpan timeout)
    {
        var lifetime = BeginLifetimeOperation();
        try
        {
            // WaitAsync only stops waiting on timeout or cancellation; it does not stop the
            // operation itself. The resulting TimeoutException and OperationCanceledException are
            // swallowed as expected outcomes.
            await operation().WaitAsync(timeout, lifetime.Token);
        }
        catch (OperationCanceledException) { }
        catch (TimeoutException) { }
        catch (Exception ex)
        {
            TorreTia.App.Services.ErrorLogService.Write(name, ex);
        }
        finally { EndLifetimeOperation(lifetime); }
    }

    /// <summary>
    /// Counts one more operation and returns a source linked to the window lifetime. The caller
    /// must hand it to EndLifetimeOperation exactly once.
    /// </summary>
    private CancellationTokenSource BeginLifetimeOperation()
    {
        lock (_lifetimeGate)
        {
            // Once the shared source is disposed no link can be made, so an already-cancelled
            // standalone source is returned without counting it. The count guard in
            // EndLifetimeOperation keeps its later release from going below zero.
            if (_lifetimeDisposed)
            {
                var cancelled = new CancellationTokenSource();
                cancelled.Cancel();
                return cancelled;
            }
            _activeLifetimeOperations++;
            return CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        }
    }

    /// <summary>
    /// Disposes the per-operation source and then decrements the count. When the count reaches zero
    /// after the window asked for disposal, the shared source is disposed here. Example: the window
    /// closes with two operations running and the flag is set; the first end leaves 1, and the
    /// second reaches 0 and disposes.
    /// </summary>
    private void EndLifetimeOperation(CancellationTokenSource operation)
    {
        operation.Dispose();
        lock (_lifetimeGate)
        {
            if (_activeLifetimeOperations > 0) _activeLifetimeOperations--;
            if (_activeLifetimeOperations == 0 && _disposeLifetimeWhenIdle && !_lifetimeDisposed)
            {
                _lifetimeDisposed = true;
                _lifetimeCts.Dispose();
            }
        }
    }

    /// <summary>
    /// Called from Closed. It disposes immediately when no operation is running, otherwise it flags
    /// the last EndLifetimeOperation to do it. A second call after disposal does nothing.
    /// </summary>
    private void DisposeLifetimeWhenOperationsFinish()
    {
        lock (_lifetimeGate)
        {
            if (_lifetimeDisposed) return;
            if (_activeLifetimeOperations == 0)
            {
                _lifetimeDisposed = true;
                _lifetimeCts.Dispose();
                return;
            }
            _disposeLifetimeWhenIdle = true;
        }
    }

    /// <summary>
    /// Gate for every channel-changing action. It returns null after writing the reason into the
    /// given status text when the window is closed, belongs to an older session, is already busy,
    /// or the channel is no longer joined with a live buffer. Otherwise it claims the mutation slot
    /// and returns a lifetime source plus the current generation.
    /// </summary>
    private (CancellationTokenSource Operation, long Generation)? BeginChannelMutation(System.Windows.Controls.TextBlock status)
    {
        if (_closed) return null;
        if (!_net.IsLiveSessionCurrent(_windowSessionGeneration))
        {
            status.Text = "This Channel Settings window belongs to an older IRC session. Close it and reopen Channel Settings.";
            return null;
        }
        if (_mutationInProgress)
        {
            status.Text = "Another channel change is already in progress.";
            return null;
        }
        if (_net.State != ConnectionState.Connected ||
            !_net.Client.IsOnChannel(_channel) ||
            _net.FindLiveBuffer(_channel, BufferKind.Channel) == null)
        {
            status.Text = "This channel is no longer live on the current IRC session.";
            return null;
        }
        _mutationInProgress = true;
        try
        {
            // If BeginLifetimeOperation throws, the slot is released before rethrowing, so later
            // actions are not blocked forever.
            return (BeginLifetimeOperation(), _net.CaptureLiveSessionGeneration());
        }
        catch
        {
            _mutationInProgress = false;
            throw;
        }
    }

    /// <summary>
    /// Run again after each await. Besides the live checks made by BeginChannelMutation, it
    /// requires the generation to still equal the one captured when the window opened.
    /// </summary>
    private bool IsChannelMutationCurrent(long generation)
        => !_closed &&
           generation == _windowSessionGeneration &&
           _net.IsLiveSessionCurrent(generation) &&
           _net.State == ConnectionState.Connected &&
           _net.Client.IsOnChannel(_channel) &&
           _net.FindLiveBuffer(_channel, BufferKind.Channel) != null;

    /// <summary>
    /// Pairs with BeginChannelMutation and is called from each finally block, so the slot is
    /// released on every exit path.
    /// </summary>
    private void EndChannelMutation(CancellationTokenSource operation)
    {
        _mutationInProgress = false;
        EndLifetimeOperation(operation);
    }

    /// <summary>
    /// Chooses one of four messages: no topic, setter with a local full date and time, setter only,
    /// or setter not reported. A whitespace-only topic counts as no topic.
    /// </summary>
    private void RefreshTopicMetadata(ChannelState? channel)
    {
        if (channel == null || string.IsNullOrWhiteSpace(channel.Topic))
        {
            TopicMetadataText.Text = "No topic is currently set.";
            return;
        }
        if (!string.IsNullOrWhiteSpace(channel.TopicSetBy) && channel.TopicSetAt.HasValue)
            TopicMetadataText.Text = $"Current topic set by {channel.TopicSetBy} on {channel.TopicSetAt.Value.ToLocalTime():f}.";
        else if (!string.IsNullOrWhiteSpace(channel.TopicSetBy))
            TopicMetadataText.Text = "Current topic set by " + channel.TopicSetBy + ".";
        else
            TopicMetadataText.Text = "The server has not reported who set the current topic.";
    }

    /// <summary>
    /// Filters on the calling thread by closed state, session and IRC-aware channel comparison. It
    /// checks again on the UI thread, because the window can close before the dispatched call runs.
    /// </summary>
    private void OnTopicInfo(string channel, string? topic, string? setBy, DateTimeOffset? setAt)
    {
        if (_closed || !_net.IsLiveSessionCurrent(_windowSessionGeneration) || !_net.Client.IrcEquals(channel, _channel)) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (_closed || !_net.IsLiveSessionCurrent(_windowSessionGeneration)) return;
            // Prefers the client's cached state, which also supplies the topic history and setter.
            // The event's own topic only chooses the message when no state exists.
            var state = _net.Client.TryGetChannelState(_channel, out var current) ? current : null;
            if (state != null)
            {
                LoadTopicIntoBox(state.Topic);
                TopicHistoryCombo.ItemsSource = state.RecentTopics.ToList();
                RefreshTopicMetadata(state);
            }
            else
            {
                TopicMetadataText.Text = topic == null
                    ? "No topic is currently set."
                    : "Topic information refreshed.";
            }
        });
    }

    /// <summary>
    /// Same two-stage filter as OnTopicInfo. Replacing the document discards any unsent edits in
    /// TopicBox, and without cached state nothing is updated.
    /// </summary>
    private void OnLiveTopicChanged(TopicChangedEventArgs e)
    {
        if (_closed || !_net.IsLiveSessionCurrent(_windowSessionGeneration) || !_net.Client.IrcEquals(e.Channel, _channel)) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (_closed || !_net.IsLiveSessionCurrent(_windowSessionGeneration)) return;
            var state = _net.Client.TryGetChannelState(_channel, out var current) ? current : null;
            if (state == null) return;
            LoadTopicIntoBox(state.Topic);
            TopicHistoryCombo.ItemsSource = state.RecentTopics.ToList();
            RefreshTopicMetadata(state);
        });
    }

    /// <summary>
    /// Key under which ChannelRegularsService stores this network's regulars. It is recomputed on
    /// each access.
    /// </summary>
    private string RegularNetworkKey => TorreTia.App.Services.ChannelRegularsService.NetworkKey(_net.Profile);

    /// <summary>
    /// Reacts only to changes for this network and channel, both compared case-insensitively. It
    /// refreshes directly when already on the UI thread and posts the refresh otherwise.
    /// </summary>
    private void ChannelRegulars_Changed(string networkKey, string channel)
    {
        if (_closed) return;
        if (!networkKey.Equals(RegularNetworkKey, StringComparison.OrdinalIgnoreCase) ||
            !channel.Equals(_channel, StringComparison.OrdinalIgnoreCase)) return;
        if (Dispatcher.CheckAccess()) RefreshRegularsList();
        else Dispatcher.BeginInvoke(RefreshRegularsList);
    }

    /// <summary>
    /// One row of the nickname list: all saved identities sharing a nick. Display is the text the
    /// list shows.
    /// </summary>
    private sealed class RegularNickGroup
    {
        public string Nick { get; init; } = "";
        public List<TorreTia.App.Services.ChannelRegularEntry> Entries { get; init; } = new();
        public string Display => $"{Nick}  ·  {Entries.Count} saved {(Entries.Count == 1 ? "identity" : "identities")}";
    }

    /// <summary>
    /// Rebuilds the nickname groups from the service and restores the previous selection by nick.
    /// Example: entries alice@host1, Alice@host2 and bob@host3 give two groups and the heading "2
    /// nicknames / 3 identities". A group's Nick keeps the casing of its first entry.
    /// </summary>
    private void RefreshRegularsList()
    {
        if (RegularsListBox == null || RegularsHeading == null || RegularHostsListBox == null) return;
        var selectedNick = (RegularsListBox.SelectedItem as RegularNickGroup)?.Nick;
        var allRegulars = TorreTia.App.Services.ChannelRegularsService.Instance.GetRegulars(RegularNetworkKey, _channel);
        var groups = allRegulars
            .GroupBy(e => e.Nick, StringComparer.OrdinalIgnoreCase)
            .Select(g => new RegularNickGroup
            {
                Nick = g.First().Nick,
                Entries = g.ToList()
            })
            .OrderBy(g => g.Nick, StringComparer.OrdinalIgnoreCase)
            .ToList();
        RegularsListBox.ItemsSource = groups;
        RegularsHeading.Text = $"Saved regulars · {groups.Count} nicknames / {allRegulars.Count} identities";
        var selected = groups.FirstOrDefault(g => string.Equals(g.Nick, selectedNick, StringComparison.OrdinalIgnoreCase));
        // Selecting the new group object raises SelectionChanged, which fills the host list. When
        // there is no match, the host list is cleared directly.
        if (selected != null) RegularsListBox.SelectedItem = selected;
        else RegularHostsListBox.ItemsSource = null;
    }

    private void RegularsListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (RegularHostsListBox == null) return;
        RegularHostsListBox.ItemsSource = (RegularsListBox.SelectedItem as RegularNickGroup)?.Entries;
    }

    // -- Regulars ------------------------------------------------------

    private void AddRegular_Click(object sender, RoutedEventArgs e)
    {
        AddRegularFromBox();
    }

    private void RegularNickBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        AddRegularFromBox();
        e.Handled = true;
    }

    /// <summary>
    /// Trims the typed nick. If that user is currently in the channel, their user, host and account
    /// are saved and the nick's casing comes from the channel state; otherwise only the nickname is
    /// stored.
    /// </summary>
    private void AddRegularFromBox()
    {
        var nick = (RegularNickBox.Text ?? string.Empty).Trim();
        if (nick.Length == 0)
        {
            RegularsStatusText.Text = "Enter a nickname first.";
            return;
        }

        ChannelUser? identity = null;
        if (_net.Client.TryGetChannelUserState(_channel, nick, out var online))
        {
            identity = online;
            nick = online.Nick;
        }

        var ok = TorreTia.App.Services.ChannelRegularsService.Instance.AddOrUpdateRegular(
            RegularNetworkKey, _channel, nick, identity?.User, identity?.Host, identity?.Account, isManual: true);
        // A false result means the service could not persist the entry; the text box keeps the
        // nick so the user can retry.
        if (!ok)
        {
            RegularsStatusText.Text = "TorreTia could not save this regular. Check that the TorreTia profile folder is writable and try again.";
            return;
        }
        RegularNickBox.Text = string.Empty;
        RegularsStatusText.Text = identity == null
            ? $"{nick} is now remembered as a regular in {_channel} by nickname. TorreTia will enrich the identity when you mark them while they are online."
            : $"{nick} is now remembered as a regular in {_channel}.";
        RefreshRegularsList();
    }

    private void RemoveRegular_Click(object sender, RoutedEventArgs e)
    {
        RemoveSelectedRegulars();
    }

    private void RegularsListBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Delete) return;
        RemoveSelectedRegulars();
        e.Handled = true;
    }

    /// <summary>
    /// Removes the identities selected in the host list one at a time. It stops at the first failed
    /// save, so the status describes a partial removal, and it refreshes the list in either case.
    /// </summary>
    private void RemoveSelectedRegulars()
    {
        var selected = RegularHostsListBox.SelectedItems
            .Cast<TorreTia.App.Services.ChannelRegularEntry>()
            .ToList();
        if (selected.Count == 0)
        {
            RegularsStatusText.Text = "Select a nickname and then one or more saved hosts/identities first.";
            return;
        }

        var removed = 0;
        foreach (var entry in selected)
        {
            if (!TorreTia.App.Services.ChannelRegularsService.Instance.RemoveRegularById(entry.Id))
            {
                RegularsStatusText.Text = "TorreTia could not save the regulars list while removing an entry. No further entries were removed.";
                RefreshRegularsList();
                return;
            }
            removed++;
        }
        RegularsStatusText.Text = removed == 1
            ? "Saved identity removed."
            : $"{removed} saved identities removed.";
        RefreshRegularsList();
    }

    /// <summary>
    /// Saves the chosen source language immediately, separate from the behaviour profile's Save
    /// button. If the disk write fails, the setting still applies for this session.
    /// </summary>
    private void TranslationSourceCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var value = TranslationSourceCombo.SelectedValue as string;
        if (value == null) return;
        var networkName = _net.Client.NetworkName ?? _net.Profile.Name;
        TorreTia.App.Services.AppSettings.Instance.SetTranslationSourceLanguage(networkName, _channel, value);
        var saved = TorreTia.App.Services.AppSettings.Instance.TrySave();
        TranslationSaveStatusText.Text = (saved ? "Translation preference saved. " : "Translation preference is active for this session, but TorreTia could not save it to disk. ")
            + TorreTia.App.Services.TranslationService.ConversationModeHint(value);
        TranslationSaveStatusText.Visibility = Visibility.Visible;
    }

    // -- Channel behaviour profile ------------------------------------

    private static int OverrideIndex(bool? value) => value == null ? 0 : value.Value ? 1 : 2;
    /// <summary>
    /// Index convention shared with OverrideIndex: 0 means use global (null), 1 means on, 2 means
    /// off. Example: null maps to 0, true to 1 and false to 2, and the indexes map back the same
    /// way.
    /// </summary>
    private static bool? OverrideValue(System.Windows.Controls.ComboBox combo) => combo.SelectedIndex switch
    {
        1 => true,
        2 => false,
        _ => null,
    };

    /// <summary>
    /// Fills the seven override combos and the now-playing box from stored settings. It uses the
    /// client's network name, or the profile name when the client has none.
    /// </summary>
    private void LoadBehaviorProfile()
    {
        var networkName = _net.Client.NetworkName ?? _net.Profile.Name;
        var profile = TorreTia.App.Services.AppSettings.Instance.GetChannelBehaviorProfile(networkName, _channel);
        var legacyMuted = _net.Profile.MutedNotificationChannels.Contains(_channel, StringComparer.OrdinalIgnoreCase);
        // A legacy per-IRC-profile mute counts as an old notification-only override.
        // Once the unified profile has an explicit value, it becomes the sole truth.
        NotificationsProfileCombo.SelectedIndex = OverrideIndex(profile.NotificationsEnabled ??
                                                                (legacyMuted ? false : null));
        SoundProfileCombo.SelectedIndex = OverrideIndex(profile.SoundEnabled);
        FlashProfileCombo.SelectedIndex = OverrideIndex(profile.FlashEnabled);
        ToastProfileCombo.SelectedIndex = OverrideIndex(profile.ToastEnabled);
        TtsProfileCombo.SelectedIndex = OverrideIndex(profile.TextToSpeechEnabled);
        LoggingProfileCombo.SelectedIndex = OverrideIndex(profile.LoggingEnabled);
        TranslationProfileCombo.SelectedIndex = OverrideIndex(profile.TranslationEnabled);
        // The now-playing entry is keyed by profile name and channel joined with '|'. This differs
        // from the behaviour profile, which uses the client network name when known.
        var nowPlayingKey = _net.Profile.Name + "|" + _channel;
        NowPlayingAutoBox.IsChecked = TorreTia.App.Services.AppSettings.Instance.NowPlayingAutoChannels
            .Any(item => string.Equals(item, nowPlayingKey, StringComparison.OrdinalIgnoreCase));
        var settings = TorreTia.App.Services.AppSettings.Instance;
        // Global notifications count as enabled when any of sound, flash, toast or speech is on.
        ProfileInheritanceText.Text =
            $"Global defaults now: notifications {(settings.PlayNotificationSound || settings.FlashTaskbar || settings.ToastNotificationEnabled || settings.TextToSpeechEnabled ? "enabled" : "quiet")}, " +
            $"logging {(settings.EnableLogging ? "on" : "off")}, translation {(settings.TranslationEnabled ? "on" : "off")}. 'Use global' follows future changes to those settings.";
    }

    /// <summary>
    /// Any combo selection change or toggle of the now-playing box afterwards marks the profile
    /// unsaved.
    /// </summary>
    private void WireProfileDirtyTracking()
    {
        foreach (var combo in new[]
        {
            NotificationsProfileCombo, SoundProfileCombo, FlashProfileCombo, ToastProfileCombo,
            TtsProfileCombo, LoggingProfileCombo, TranslationProfileCombo,
        })
            combo.SelectionChanged += (_, _) => MarkProfileDirty();
        NowPlayingAutoBox.Checked += (_, _) => MarkProfileDirty();
        NowPlayingAutoBox.Unchecked += (_, _) => MarkProfileDirty();
    }

    private void MarkProfileDirty()
    {
        if (_loadingProfile) return;
        _profileDirty = true;
        ProfileSavedText.Text = "Unsaved channel profile changes.";
        ProfileSavedText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Asks only while changes are unsaved and not yet answered. Cancel keeps the window open, and
    /// Yes also keeps it open if saving fails so nothing is lost. No, or a successful save, lets
    /// the close proceed.
    /// </summary>
    private void ChannelSettingsWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closingAfterProfileChoice || !_profileDirty) return;
        var answer = MessageBox.Show(this, "You have unsaved channel profile changes.\n\nSave them before closing?",
            "Channel Settings", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel) { e.Cancel = true; return; }
        if (answer == MessageBoxResult.Yes && !TrySaveBehaviorProfile()) { e.Cancel = true; return; }
        _closingAfterProfileChoice = true;
    }

    private void SaveBehaviorProfile_Click(object sender, RoutedEventArgs e)
    {
        TrySaveBehaviorProfile();
    }

    /// <summary>
    /// Writes the unified profile, then rewrites the legacy mute list so it contains this channel
    /// exactly when notifications are overridden to off. It updates the now-playing list the same
    /// way and persists everything with one TrySave. On a failed disk write it returns false and
    /// keeps the dirty flag, while the in-memory settings stay changed.
    /// </summary>
    private bool TrySaveBehaviorProfile()
    {
        var settings = TorreTia.App.Services.AppSettings.Instance;
        var networkName = _net.Client.NetworkName ?? _net.Profile.Name;
        settings.SetChannelBehaviorProfile(networkName, _channel, new TorreTia.App.Services.ChannelBehaviorProfile
        {
            NotificationsEnabled = OverrideValue(NotificationsProfileCombo),
            SoundEnabled = OverrideValue(SoundProfileCombo),
            FlashEnabled = OverrideValue(FlashProfileCombo),
            ToastEnabled = OverrideValue(ToastProfileCombo),
            TextToSpeechEnabled = OverrideValue(TtsProfileCombo),
            LoggingEnabled = OverrideValue(LoggingProfileCombo),
            TranslationEnabled = OverrideValue(TranslationProfileCombo),
        });
        var notificationsOverride = OverrideValue(NotificationsProfileCombo);
        // Removing every case-insensitive match first keeps the list free of duplicates across
        // repeated saves.
        _net.Profile.MutedNotificationChannels.RemoveAll(c => string.Equals(c, _channel, StringComparison.OrdinalIgnoreCase));
        if (notificationsOverride == false) _net.Profile.MutedNotificationChannels.Add(_channel);
        _net.NotifyProfileChanged();
        var nowPlayingKey = _net.Profile.Name + "|" + _channel;
        settings.NowPlayingAutoChannels.RemoveAll(item => string.Equals(item, nowPlayingKey, StringComparison.OrdinalIgnoreCase));
        if (NowPlayingAutoBox.IsChecked == true) settings.NowPlayingAutoChannels.Add(nowPlayingKey);
        if (!settings.TrySave())
        {
            _profileDirty = true;
            ProfileSavedText.Text = "Could not save the channel profile to disk. Your changes are still shown here; try Save channel profile again.";
            ProfileSavedText.Visibility = Visibility.Visible;
            return false;
        }
        _profileDirty = false;
        ProfileSavedText.Text = "Saved. New messages in this channel use these settings immediately.";
        ProfileSavedText.Visibility = Visibility.Visible;
        return true;
    }

    /// <summary>
    /// Offers the other channel buffers on this network, de-duplicated and sorted, as targets. It
    /// saves this channel first, then copies the stored profile, the translation source language
    /// and the now-playing flag.
    /// </summary>
    private void CopyBehaviorProfile_Click(object sender, RoutedEventArgs e)
    {
        var targets = _net.Buffers
            .Where(b => b.Kind == BufferKind.Channel && !_net.Client.IrcEquals(b.Name, _channel))
            .Select(b => b.Name).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
        if (targets.Count == 0)
        {
            MessageBox.Show(this, "Join another channel on this network first, then you can copy this profile to it.",
                "Copy Channel Profile", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var picker = new SelectionPromptWindow("Copy Channel Profile",
            $"Copy {_channel}'s local TorreTia preferences to which joined channel?", targets) { Owner = this };
        if (picker.ShowDialog() != true || string.IsNullOrWhiteSpace(picker.SelectedValue)) return;
        // Saving first makes the copy reflect the combos as shown rather than the last saved
        // values. A failed save aborts the copy.
        if (!TrySaveBehaviorProfile()) return;
        var target = picker.SelectedValue;
        var settings = TorreTia.App.Services.AppSettings.Instance;
        var networkName = _net.Client.NetworkName ?? _net.Profile.Name;
        var profile = settings.GetChannelBehaviorProfile(networkName, _channel);
        settings.SetChannelBehaviorProfile(networkName, target, new TorreTia.App.Services.ChannelBehaviorProfile
        {
            NotificationsEnabled = profile.NotificationsEnabled,
            SoundEnabled = profile.SoundEnabled,
            FlashEnabled = profile.FlashEnabled,
            ToastEnabled = profile.ToastEnabled,
            TextToSpeechEnabled = profile.TextToSpeechEnabled,
            LoggingEnabled = profile.LoggingEnabled,
            TranslationEnabled = profile.TranslationEnabled,
        });
        settings.SetTranslationSourceLanguage(networkName, target, settings.GetTranslationSourceLanguage(networkName, _channel));
        var sourceNowPlayingKey = _net.Profile.Name + "|" + _channel;
        var targetNowPlayingKey = _net.Profile.Name + "|" + target;
        // The target's now-playing entry is cleared and re-added only if the source has one, so
        // the target ends up matching the source either way.
        settings.NowPlayingAutoChannels.RemoveAll(item => string.Equals(item, targetNowPlayingKey, StringComparison.OrdinalIgnoreCase));
        if (settings.NowPlayingAutoChannels.Any(item => string.Equals(item, sourceNowPlayingKey, StringComparison.OrdinalIgnoreCase)))
            settings.NowPlayingAutoChannels.Add(targetNowPlayingKey);
        if (!settings.TrySave())
        {
            ProfileSavedText.Text = "The profile was copied to " + target + " for this session, but TorreTia could not save it to disk.";
            ProfileSavedText.Visibility = Visibility.Visible;
            return;
        }
        ProfileSavedText.Text = "Copied this channel profile to " + target + ".";
        ProfileSavedText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Setting every combo to index 0 means use global. The reset is saved immediately, and on
    /// success this message replaces the generic saved text.
    /// </summary>
    private void ResetBehaviorProfile_Click(object sender, RoutedEventArgs e)
    {
        NotificationsProfileCombo.SelectedIndex = 0;
        SoundProfileCombo.SelectedIndex = 0;
        FlashProfileCombo.SelectedIndex = 0;
        ToastProfileCombo.SelectedIndex = 0;
        TtsProfileCombo.SelectedIndex = 0;
        LoggingProfileCombo.SelectedIndex = 0;
        TranslationProfileCombo.SelectedIndex = 0;
        NowPlayingAutoBox.IsChecked = false;
        if (TrySaveBehaviorProfile()) ProfileSavedText.Text = "Overrides cleared. This channel now follows global settings.";
    }

    // -----------------------------------------------------------
    // Ban list
    // -----------------------------------------------------------

    private void RequestCurrentList()
    {
        // The task is not awaited. Failures that escape RequestCurrentListAsync are reported
        // through TaskReliability under a name that includes the list type.
        TorreTia.App.Services.TaskReliability.Observe(RequestCurrentListAsync(), "Channel Settings " + _currentListType + " list refresh");
    }

    /// <summary>
    /// Fires a request for the currently-selected list type. Send failures
    /// are reported in the list status instead of leaving the list silently
    /// empty with no user-visible hint.
    /// </summary>
    private async Task RequestCurrentListAsync()
    {
        // Refuses when the window is closed, belongs to an older session or is no longer on the
        // channel.
        if (_closed || !_net.IsLiveSessionCurrent(_windowSessionGeneration) || !_net.Client.IsOnChannel(_channel))
        {
            BanListStatus.Text = "This list belongs to an older IRC session/channel state. Reopen Channel Settings to refresh it.";
            return;
        }
        if (_listRequestInProgress)
        {
            BanListStatus.Text = $"Still loading the {CurrentListDisplayName()}. Wait for it to finish before requesting another list.";
            return;
        }
        // Type and a fresh token are captured before awaiting, so the list events and the timeout
        // below refer to this specific request.
        var requestedType = _currentListType;
        _listRequestSerial++;
        var requestToken = _listRequestSerial;
        _listRequestInProgress = true;
        _activeListRequestType = requestedType;
        _activeListRequestToken = requestToken;
        // Clearing here keeps entries from an earlier list from mixing into the new one. The null
        // ItemsSource also makes RemoveMask_Click refuse until entries arrive.
        _currentListEntries.Clear();
        BanListBox.ItemsSource = null;
        BanListStatus.Text = "Loading...";
        try
        {
            // A false result is handled as the session having changed: the request state is reset
            // and no timeout is armed.
            var sent = await _net.TryRunLiveSessionSendAsync(_windowSessionGeneration, () =>
            {
                switch (requestedType)
                {
                    case "except": return _net.Client.RequestExceptListAsync(_channel);
                    case "invex": return _net.Client.RequestInviteExemptListAsync(_channel);
                    default: return _net.Client.RequestBanListAsync(_channel);
                }
            });
            if (!sent && !_closed)
            {
                _listRequestInProgress = false;
                _activeListRequestType = null;
                _activeListRequestToken = 0;
                BanListStatus.Text = "The IRC session changed before the list request could complete. Reopen Channel Settings to refresh it.";
                return;
            }
            // Bound the local request state. Some IRCds omit the End sentinel or
            // reject list queries; do not leave the window permanently locked.
            await Task.Delay(TimeSpan.FromSeconds(15), _lifetimeCts.Token);
            // The token check makes the timeout clear only its own request. Example: request 3
            // ends normally and the user starts request 4; request 3's timer fires, sees token 4
            // and leaves request 4 alone.
            if (!_closed && _listRequestInProgress && _activeListRequestToken == requestToken)
            {
                _listRequestInProgress = false;
                _activeListRequestType = null;
                _activeListRequestToken = 0;
                BanListStatus.Text = $"The server did not finish the {CurrentListDisplayName()} request within 15 seconds. Try Refresh again.";
            }
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
            _listRequestInProgress = false;
            _activeListRequestType = null;
            _activeListRequestToken = 0;
        }
        catch (Exception ex)
        {
            TorreTia.App.Services.ErrorLogService.Write("Channel Settings list request", ex);
            _listRequestInProgress = false;
            _activeListRequestType = null;
            _activeListRequestToken = 0;
            if (!_closed && _net.IsLiveSessionCurrent(_windowSessionGeneration))
                BanListStatus.Text = $"Could not request the {CurrentListDisplayName()}: {ex.Message}";
        }
    }

    /// <summary>
    /// Accepts entries only while a request is active and only for the requested list type,
    /// compared ordinally. Each entry is appended on the UI thread, and the whole display list is
    /// rebuilt each time.
    /// </summary>
    private void OnBanListEntry(string channel, string listType, string mask, string? setBy, DateTimeOffset? setAt)
    {
        if (_closed || !_net.IsLiveSessionCurrent(_windowSessionGeneration) || !_net.Client.IrcEquals(channel, _channel)) return;
        if (!_listRequestInProgress || !string.Equals(listType, _activeListRequestType, StringComparison.Ordinal)) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (_closed || !_net.IsLiveSessionCurrent(_windowSessionGeneration)) return;
            _currentListEntries.Add((mask, setBy, setAt));
            RefreshListDisplay();
        });
    }

    /// <summary>
    /// Clears the request state and shows the entry count. Example: 1 gives "1 entry.", 3 gives "3
    /// entries.", and 0 gives "Nothing here."
    /// </summary>
    private void OnBanListEnd(string channel, string listType)
    {
        if (_closed || !_net.IsLiveSessionCurrent(_windowSessionGeneration) || !_net.Client.IrcEquals(channel, _channel)) return;
        if (!_listRequestInProgress || !string.Equals(listType, _activeListRequestType, StringComparison.Ordinal)) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (_closed || !_net.IsLiveSessionCurrent(_windowSessionGeneration)) return;
            _listRequestInProgress = false;
            _activeListRequestType = null;
            _activeListRequestToken = 0;
            BanListStatus.Text = _currentListEntries.Count == 0
                ? "Nothing here."
                : $"{_currentListEntries.Count} entr{(_currentListEntries.Count == 1 ? "y" : "ies")}.";
        });
    }

    /// <summary>
    /// Builds each display string from the entry at the same index. A setter adds "set by", and a
    /// known time adds the local short date and time.
    /// </summary>
    private void RefreshListDisplay()
    {
        BanListBox.ItemsSource = _currentListEntries
            .Select(e => e.SetBy == null
                ? e.Mask
                : $"{e.Mask}  -  set by {e.SetBy}" + (e.SetAt.HasValue ? $" on {e.SetAt.Value.ToLocalTime():g}" : ""))
            .ToList();
    }

    /// <summary>
    /// Switching is refused while a request runs, because the active type is what filters incoming
    /// entries.
    /// </summary>
    private void ListType_Click(object sender, RoutedEventArgs e)
    {
        if (_listRequestInProgress)
        {
            BanListStatus.Text = $"Still loading the {CurrentListDisplayName()}. Wait for it to finish before switching lists.";
            return;
        }
        // Any sender other than the two named toggles selects invite exceptions.
        _currentListType = sender == BansToggle ? "ban"
                           : sender == ExceptsToggle ? "except" : "invex";
        UpdateListHeading();
        RequestCurrentList();
    }

    private void RefreshList_Click(object sender, RoutedEventArgs e)
    {
        RequestCurrentList();
    }

    /// <summary>
    /// Maps each selected display string back to its mask through its index in the display list.
    /// Identical display strings resolve to the first matching index.
    /// </summary>
    private void CopyMask_Click(object sender, RoutedEventArgs e)
    {
        var selectedTexts = BanListBox.SelectedItems.Cast<string>().ToList();
        if (selectedTexts.Count == 0)
        {
            BanListStatus.Text = "Select one or more entries to copy first.";
            return;
        }
        // Get the actual mask for each selected display text from _currentListEntries
        var displayList = BanListBox.ItemsSource as List<string>;
        if (displayList == null) return;
        var masks = new List<string>();
        foreach (var text in selectedTexts)
        {
            var idx = displayList.IndexOf(text);
            if (idx >= 0 && idx < _currentListEntries.Count)
                masks.Add(_currentListEntries[idx].Mask);
        }
        if (masks.Count == 0) return;
        Clipboard.SetText(string.Join(Environment.NewLine, masks));
        BanListStatus.Text = $"Copied {masks.Count} mask{(masks.Count == 1 ? "" : "s")}.";
    }

    /// <summary>
    /// Delete removes the selection only for moderators, reusing the Remove button handler.
    /// </summary>
    private void BanListBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Delete || !_canModerate) return;
        e.Handled = true;
        RemoveMask_Click(RemoveMaskButton, new RoutedEventArgs());
    }

    private void UpdateListHeading()
    {
        CurrentListHeading.Text = _currentListType switch
        {
            "except" => "Ban exceptions (+e)",
            "invex" => "Invite exceptions (+I)",
            _ => "Bans (+b)",
        };
        BansToggle.FontWeight = _currentListType == "ban" ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        ExceptsToggle.FontWeight = _currentListType == "except" ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        InvitesToggle.FontWeight = _currentListType == "invex" ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        BansToggle.Opacity = _currentListType == "ban" ? 1.0 : 0.72;
        ExceptsToggle.Opacity = _currentListType == "except" ? 1.0 : 0.72;
        InvitesToggle.Opacity = _currentListType == "invex" ? 1.0 : 0.72;
    }
    // -----------------------------------------------------------
    // Topic editor
    // -----------------------------------------------------------

    private System.Windows.Media.Brush? _topicDefaultForeground;

    private void TopicHistoryCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (TopicHistoryCombo.SelectedItem is string topic)
            LoadTopicIntoBox(topic);
    }

    /// <summary>
    /// Rebuilds TopicBox from raw IRC text, turning formatting codes into runs whose default colour
    /// is the AppForeground resource. That same brush is kept, so SetTopic_Click and the colour
    /// reset treat it as "no colour".
    /// </summary>
    private void LoadTopicIntoBox(string? raw)
    {
        _topicDefaultForeground = (Brush)Application.Current.Resources["AppForeground"];
        TopicBox.Foreground = _topicDefaultForeground;
        var doc = new FlowDocument();
        var paragraph = new Paragraph { Margin = new Thickness(0) };
        MircTextFormatter.AppendFormatted(paragraph.Inlines, raw, _topicDefaultForeground);
        doc.Blocks.Add(paragraph);
        TopicBox.Document = doc;
    }

    /// <summary>
    /// Opens the palette with three callbacks: foreground, background and reset. Each one applies
    /// only to the current text selection and returns focus to the box.
    /// </summary>
    private void TopicColorButton_Click(object sender, RoutedEventArgs e)
    {
        ColorPickerPopup.Show(TopicColorButton, code =>
        {
            // mIRC ForeColor
            var brush = (Brush?)new BrushConverter().ConvertFromString(ColorPickerPopup.Palette[code]);
            TopicBox.Selection.ApplyPropertyValue(System.Windows.Documents.TextElement.ForegroundProperty, brush);
            TopicBox.Focus();
        }, code =>
        {
            // mIRC BackColor
            var brush = (Brush?)new BrushConverter().ConvertFromString(ColorPickerPopup.Palette[code]);
            TopicBox.Selection.ApplyPropertyValue(System.Windows.Documents.TextElement.BackgroundProperty, brush);
            TopicBox.Focus();
        }, () =>
        {
            // Reset colours
            TopicBox.Selection.ApplyPropertyValue(System.Windows.Documents.TextElement.ForegroundProperty, _topicDefaultForeground);
            // The reset uses the same default foreground that BuildRawString later receives, plus
            // a transparent background.
            TopicBox.Selection.ApplyPropertyValue(System.Windows.Documents.TextElement.BackgroundProperty, Brushes.Transparent);
            TopicBox.Focus();
        });
    }

    /// <summary>
    /// Converts the edited document back to raw IRC text and sends it as a topic change inside the
    /// mutation gate. An empty result is reported as a clear request. The status confirms only that
    /// the request was sent; the server's reply is not awaited here.
    /// </summary>
    private async void SetTopic_Click(object sender, RoutedEventArgs e)
    {
        var begin = BeginChannelMutation(TopicActionStatus);
        if (begin == null) return;
        var (operation, generation) = begin.Value;
        try
        {
            var topic = MircTextFormatter.BuildRawString(TopicBox.Document, _topicDefaultForeground);
            TopicActionStatus.Text = "Sending topic change...";
            if (!await _net.TryRunLiveSessionSendAsync(generation, () => _net.Client.SetTopicAsync(_channel, topic)))
            {
                if (!_closed) TopicActionStatus.Text = "The IRC session changed before the topic request could be sent.";
                return;
            }
            // Checked again after the await, so a disconnect or part during the send shows a
            // different message instead of the success text.
            if (!IsChannelMutationCurrent(generation))
            {
                if (!_closed) TopicActionStatus.Text = "The IRC session or channel changed before the topic request completed.";
                return;
            }
            TopicActionStatus.Text = topic.Length == 0
                ? "Topic-clear request sent. Server errors will appear in Status."
                : "Topic-change request sent. Server errors will appear in Status.";
        }
        catch (OperationCanceledException) when (_closed || operation.IsCancellationRequested) { }
        catch (Exception ex)
        {
            TorreTia.App.Services.ErrorLogService.Write("Channel Settings topic change", ex);
            if (!_closed && _net.IsLiveSessionCurrent(generation))
                TopicActionStatus.Text = "Could not send the topic change: " + ex.Message;
        }
        finally { EndChannelMutation(operation); }
    }

    private string CurrentListDisplayName() => _currentListType switch
    {
        "except" => "exception list",
        "invex" => "invite-exception list",
        _ => "ban list",
    };

    /// <summary>
    /// Adds one mask to the current list with +b, +e or +I, then requests the list again after a
    /// short pause.
    /// </summary>
    private async void AddMask_Click(object sender, RoutedEventArgs e)
    {
        var mask = AddMaskBox.Text.Trim();
        if (mask.Length == 0)
        {
            BanListStatus.Text = "Enter a nickname or mask to add first.";
            AddMaskBox.Focus();
            return;
        }
        // A bare nickname becomes nick!*@*. Example: "troll" becomes "troll!*@*", while "a@b" is
        // left as typed.
        if (!mask.Contains('!') && !mask.Contains('@'))
            mask = mask + "!*@*";

        var flag = _currentListType switch
        {
            "except" => "e",
            "invex" => "I",
            _ => "b",
        };

        var begin = BeginChannelMutation(BanListStatus);
        if (begin == null) return;
        var (operation, generation) = begin.Value;
        try
        {
            BanListStatus.Text = $"Adding {mask} to the {CurrentListDisplayName()}...";
            if (!await _net.TryRunLiveSessionSendAsync(generation, () => _net.Client.SetModesAsync(_channel, "+" + flag + " " + mask)))
            {
                if (!_closed) BanListStatus.Text = "The IRC session changed before the add request could be sent.";
                return;
            }
            if (!IsChannelMutationCurrent(generation))
            {
                if (!_closed) BanListStatus.Text = "The IRC session or channel changed before the add completed.";
                return;
            }
            AddMaskBox.Text = "";
            BanListStatus.Text = $"Add request sent for {mask}. Refreshing the {CurrentListDisplayName()}...";
            // The 500 ms pause is cancelled through the operation token when the window closes.
            // The refresh then runs only if the session and channel are still current.
            await Task.Delay(500, operation.Token);
            if (IsChannelMutationCurrent(generation)) RequestCurrentList();
        }
        catch (OperationCanceledException) when (_closed || operation.IsCancellationRequested) { }
        catch (Exception ex)
        {
            TorreTia.App.Services.ErrorLogService.Write("Channel Settings add mask", ex);
            if (!_closed && _net.IsLiveSessionCurrent(generation)) BanListStatus.Text = "Could not add the mask: " + ex.Message;
        }
        finally { EndChannelMutation(operation); }
    }

    /// <summary>
    /// Maps the selected rows back to distinct masks, batches them into combined MODE commands and
    /// sends the batches in order. It stops at the first session or channel change.
    /// </summary>
    private async void RemoveMask_Click(object sender, RoutedEventArgs e)
    {
        var selectedTexts = BanListBox.SelectedItems.Cast<string>().ToList();
        if (selectedTexts.Count == 0)
        {
            BanListStatus.Text = "Select one or more masks to remove first.";
            return;
        }
        // Map display texts back to actual masks
        var displayList = BanListBox.ItemsSource as List<string>;
        // ItemsSource is null while a list request is loading, so no row can be mapped to a mask
        // yet.
        if (displayList == null)
        {
            BanListStatus.Text = "The list is still refreshing. Try again in a moment.";
            return;
        }

        var flag = _currentListType switch
        {
            "except" => "e",
            "invex" => "I",
            _ => "b",
        };
        var begin = BeginChannelMutation(BanListStatus);
        if (begin == null) return;
        var (operation, generation) = begin.Value;
        int removed = 0;
        try
        {
            // Indexes outside _currentListEntries are dropped, and masks are de-duplicated
            // case-insensitively.
            var masks = selectedTexts
                .Select(text => displayList.IndexOf(text))
                .Where(index => index >= 0 && index < _currentListEntries.Count)
                .Select(index => _currentListEntries[index].Mask)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (masks.Count == 0)
            {
                BanListStatus.Text = "Those entries changed while the list was refreshing. Refresh and try again.";
                return;
            }
            BanListStatus.Text = $"Removing {masks.Count} selected mask(s) in combined MODE commands...";
            // The number of modes per command is the client's advertised limit clamped to 1–6, or
            // 3 when it reports 0 or less. Example: ModesPerLine 10 gives 6, 4 gives 4, and 0
            // gives 3.
            var maxModes = _net.Client.ModesPerLine <= 0 ? 3 : Math.Clamp(_net.Client.ModesPerLine, 1, 6);
            var groups = new List<List<string>>();
            var currentGroup = new List<string>();
            foreach (var mask in masks)
            {
                // A mask joins the current group unless that would exceed the mode count or push
                // the full MODE line over 400 UTF-8 bytes; then the group is closed and the mask
                // starts a new one. Example with a maximum of 3 and short masks m1..m5: groups
                // [m1,m2,m3] and [m4,m5], sent as -bbb and -bb.
                var candidateGroup = currentGroup.Append(mask).ToList();
                var candidateMode = $"MODE {_channel} -{new string(flag[0], candidateGroup.Count)} {string.Join(" ", candidateGroup)}";
                if (currentGroup.Count > 0 && (candidateGroup.Count > maxModes || Encoding.UTF8.GetByteCount(candidateMode) > 400))
                {
                    groups.Add(currentGroup);
                    currentGroup = new List<string>();
                }
                var singleCommand = $"MODE {_channel} -{flag} {mask}";
                // A mask whose own single command exceeds 400 bytes aborts the whole removal
                // before anything is sent, because every group is built before the first send.
                if (Encoding.UTF8.GetByteCount(singleCommand) > 400)
                    throw new InvalidOperationException("Ban mask is too long to remove safely: " + mask);
                currentGroup.Add(mask);
            }
            if (currentGroup.Count > 0) groups.Add(currentGroup);
            foreach (var group in groups)
            {
                if (!IsChannelMutationCurrent(generation))
                {
                    if (!_closed) BanListStatus.Text = $"Removal stopped after {removed} masks: session or channel changed.";
                    return;
                }
                // The mode letter is repeated once per mask so that each letter pairs with one
                // parameter in order.
                var mode = "-" + new string(flag[0], group.Count) + " " + string.Join(" ", group);
                if (!await _net.TryRunLiveSessionSendAsync(generation, () => _net.Client.SetModesAsync(_channel, mode)))
                {
                    if (!_closed) BanListStatus.Text = $"Removal stopped after {removed} masks: session changed.";
                    return;
                }
                // A session or channel change right after a send ends the loop quietly, without
                // counting that group.
                if (!IsChannelMutationCurrent(generation)) return;
                removed += group.Count;
            }
            if (removed == 0)
            {
                BanListStatus.Text = "Those entries changed while the list was refreshing. Refresh the list and try again.";
                return;
            }
            BanListStatus.Text = $"Remove request sent for {removed} mask{(removed == 1 ? "" : "s")}. Refreshing the {CurrentListDisplayName()}...";
            await Task.Delay(500, operation.Token);
            if (IsChannelMutationCurrent(generation)) RequestCurrentList();
        }
        catch (OperationCanceledException) when (_closed || operation.IsCancellationRequested) { }
        catch (Exception ex)
        {
            TorreTia.App.Services.ErrorLogService.Write("Channel Settings remove mask", ex);
            if (!_closed && _net.IsLiveSessionCurrent(generation)) BanListStatus.Text = $"Could not remove the selected mask{(selectedTexts.Count == 1 ? "" : "s")}: {ex.Message}";
        }
        finally { EndChannelMutation(operation); }
    }

    // --- List import/export ---
    private async void ExportList_Click(object sender, RoutedEventArgs e)
    {
        // Exports only the masks of the currently shown list, one per line with a trailing
        // newline.
        if (_closed || _currentListEntries.Count == 0) { if (!_closed) BanListStatus.Text = "Nothing to export."; return; }
        // The default file name drops the leading channel-prefix character when the client
        // recognises the name as a channel. Example: "#chat" with the ban list gives
        // "chat-bans.txt".
        var dialog = new SaveFileDialog
        {
            FileName = _net.Client.IsChannelName(_channel) && _channel.Length > 1
                ? _channel[1..] + "-" + _currentListType + "s.txt"
                : _channel + "-" + _currentListType + "s.txt",
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != true) return;

        var masks = _currentListEntries.Select(entry => entry.Mask).ToList();
        var operation = BeginLifetimeOperation();
        if (operation == null) return;
        BanListStatus.Text = $"Exporting {masks.Count:N0} mask{(masks.Count == 1 ? "" : "s")}...";
        try
        {
            // Joining the masks and writing the file atomically run on a worker thread. A
            // cancellation check before each step lets a window close stop the export.
            await Task.Run(() =>
            {
                operation.Token.ThrowIfCancellationRequested();
                var content = string.Join(Environment.NewLine, masks) + Environment.NewLine;
                operation.Token.ThrowIfCancellationRequested();
                JsonFileSafety.WriteAllTextAtomic(dialog.FileName, content);
            }, operation.Token);
            if (!_closed && !operation.IsCancellationRequested)
                BanListStatus.Text = $"Exported {masks.Count} mask{(masks.Count == 1 ? "" : "s")}.";
        }
        catch (OperationCanceledException) { if (!_closed) BanListStatus.Text = "Export cancelled."; }
        catch (Exception ex)
        {
            TorreTia.App.Services.ErrorLogService.Write("Channel Settings export list", ex);
            if (!_closed) BanListStatus.Text = "Export failed: " + ex.Message;
        }
        finally { EndLifetimeOperation(operation); }
    }

    /// <summary>
    /// Reads a text file with size and line limits, turns each usable line into a mask and sends
    /// one add command per mask under the mutation gate.
    /// </summary>
    private async void ImportList_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != true) return;

        // The limits are a 2 MiB file, 10,000 lines read and 5,000 masks sent per import.
        const int MaxImportBytes = 2 * 1024 * 1024;
        const int MaxImportLines = 10_000;
        const int MaxImportMasks = 5_000;
        List<string> lines;
        var readOperation = BeginLifetimeOperation();
        try
        {
            var file = new FileInfo(dialog.FileName);
            // The size is checked before reading, so an oversized file is rejected without loading
            // it. The bounded reader also receives the byte cap.
            if (file.Length > MaxImportBytes)
            {
                BanListStatus.Text = "Import file is larger than 2 MB and was not loaded.";
                return;
            }
            BanListStatus.Text = "Reading import file...";
            lines = await JsonFileSafety.ReadLinesWithRetryBoundedAsync(
                dialog.FileName, MaxImportBytes, MaxImportLines, readOperation.Token);
            if (_closed) return;
        }
        catch (OperationCanceledException) when (_closed || readOperation.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            TorreTia.App.Services.ErrorLogService.Write("Channel Settings import list read", ex);
            BanListStatus.Text = "Import failed: " + ex.Message;
            return;
        }
        finally { EndLifetimeOperation(readOperation); }

        // Lines are trimmed, blank lines and lines starting with ';' or '#' are skipped, and bare
        // nicknames get !*@* appended. Example: "  spammer " becomes "spammer!*@*", while "# note"
        // is ignored.
        var masks = lines
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && l[0] != ';' && l[0] != '#')
            .Select(l => l.Contains('!') || l.Contains('@') ? l : l + "!*@*")
            .ToList();
        if (masks.Count == 0)
        {
            BanListStatus.Text = "No masks found in that file.";
            return;
        }
        if (masks.Count > MaxImportMasks)
        {
            BanListStatus.Text = $"That file contains {masks.Count} masks. TorreTia limits one import to {MaxImportMasks} to avoid an accidental mode flood.";
            return;
        }

        // The list type is read after the file has loaded, so the mode letter follows whichever
        // list is selected at this point.
        var flag = _currentListType switch { "except" => "e", "invex" => "I", _ => "b" };
        var begin = BeginChannelMutation(BanListStatus);
        if (begin == null) return;
        var (sendOperation, generation) = begin.Value;
        BanListStatus.Text = $"Importing {masks.Count} mask{(masks.Count == 1 ? "" : "s")}...";
        int sent = 0;
        try
        {
            // Each mask is sent as its own command, unlike removal, which batches. If the session
            // or channel changes midway, the number already sent is reported.
            foreach (var mask in masks)
            {
                if (!IsChannelMutationCurrent(generation))
                {
                    if (!_closed) BanListStatus.Text = $"Import stopped after {sent} of {masks.Count} masks because the IRC session or channel changed.";
                    return;
                }
                if (!await _net.TryRunLiveSessionSendAsync(
                        generation,
                        () => _net.Client.SetModesAsync(_channel, "+" + flag + " " + mask)))
                {
                    if (!_closed) BanListStatus.Text = $"Import stopped after {sent} of {masks.Count} masks because the IRC session changed.";
                    return;
                }
                // A change right after a send ends quietly; that mask is not counted.
                if (!IsChannelMutationCurrent(generation)) return;
                sent++;
            }
            if (!IsChannelMutationCurrent(generation)) return;
            BanListStatus.Text = $"Import requests sent for {sent} mask{(sent == 1 ? "" : "s")}. Refreshing the {CurrentListDisplayName()}...";
            await Task.Delay(500, sendOperation.Token);
            if (IsChannelMutationCurrent(generation)) RequestCurrentList();
        }
        catch (OperationCanceledException) when (_closed || sendOperation.IsCancellationRequested) { }
        catch (Exception ex)
        {
            TorreTia.App.Services.ErrorLogService.Write("Channel Settings import list send", ex);
            if (!_closed && _net.IsLiveSessionCurrent(generation))
                BanListStatus.Text = sent == 0
                    ? "Import could not start: " + ex.Message
                    : $"Import stopped after {sent} of {masks.Count} masks: {ex.Message}";
        }
        finally { EndChannelMutation(sendOperation); }
    }

    /// <summary>
    /// Diffs the checkboxes, key and limit against the baseline and sends one MODE command with
    /// added letters first, removed letters after, and parameters in the order they were added.
    /// Example: baseline +nt; the user ticks m, unticks t, enables key "pw" and limit 50, giving
    /// "+mkl-t pw 50".
    /// </summary>
    private async void ApplyModes_Click(object sender, RoutedEventArgs e)
    {
        var add = "";
        var rem = "";
        var paramTokens = new List<string>();

        // Flag toggles - compute set difference against original.
        foreach (var (flag, box) in _modeBoxes)
        {
            var want = box.IsChecked == true;
            var had = _originalModes.Contains(flag);
            if (want && !had) add += flag;
            else if (!want && had) rem += flag;
        }

        // Parameterised: key (+k / -k). Empty KeyBox while enabled is
        // a user error - flag it instead of silently turning the key off.
        var wantsKey = KeyEnabledBox.IsChecked == true;
        var keyValue = KeyBox.Text.Trim();
        if (wantsKey && keyValue.Length == 0)
        {
            ModeActionStatus.Text = "Enter a channel key, or turn off the key option.";
            KeyBox.Focus();
            return;
        }
        // A changed key is sent as +k with the new value; an unchanged key sends nothing.
        if (wantsKey && keyValue != _originalKey)
        {
            add += "k";
            paramTokens.Add(keyValue);
        }
        else if (!wantsKey && _originalKey != null)
        {
            // -k is sent without a parameter, so paramTokens holds only +k and +l values.
            rem += "k";
        }

        // Parameterised: limit (+l MANY / -l).
        var wantsLimit = LimitEnabledBox.IsChecked == true;
        int? parsedLimit = null;
        if (wantsLimit)
        {
            var limitText = LimitBox.Text.Trim();
            // Rejects non-integers, zero and negatives. Example: "50" sends +l 50 when it differs
            // from the baseline, while "0" or "ten" stop Apply.
            if (!int.TryParse(limitText, out var limit) || limit < 1)
            {
                ModeActionStatus.Text = "User limit must be a whole number of 1 or more.";
                LimitBox.Focus();
                LimitBox.SelectAll();
                return;
            }
            parsedLimit = limit;
            if (_originalLimit != limit)
            {
                add += "l";
                paramTokens.Add(limit.ToString());
            }
        }
        else if (_originalLimit != null)
        {
            // -l is sent without a parameter.
            rem += "l";
        }

        if (add.Length == 0 && rem.Length == 0)
        {
            ModeActionStatus.Text = "No channel mode changes to apply.";
            return;
        }

        // Example: removals alone give "-t". Trim drops the trailing space when there are no
        // parameters.
        var modeString = (add.Length > 0 ? "+" + add : "") + (rem.Length > 0 ? "-" + rem : "");
        var full = (modeString + " " + string.Join(' ', paramTokens)).Trim();
        var begin = BeginChannelMutation(ModeActionStatus);
        if (begin == null) return;
        var (operation, generation) = begin.Value;
        try
        {
            ModeActionStatus.Text = "Sending MODE " + full + "...";
            if (!await _net.TryRunLiveSessionSendAsync(generation, () => _net.Client.SetModesAsync(_channel, full)))
            {
                if (!_closed) ModeActionStatus.Text = "The IRC session changed before the mode request could be sent.";
                return;
            }
            if (!IsChannelMutationCurrent(generation))
            {
                if (!_closed) ModeActionStatus.Text = "The IRC session or channel changed before the mode request completed.";
                return;
            }
            // Update our internal state so subsequent Apply clicks are
            // relative to the new baseline (not to the initial seed).
            foreach (var (flag, box) in _modeBoxes)
            {
                if (box.IsChecked == true) _originalModes.Add(flag);
                else _originalModes.Remove(flag);
            }
            // The baseline changes only after the send succeeded and the session is still current,
            // so a failed Apply can be retried against the old baseline.
            _originalKey = wantsKey ? keyValue : null;
            _originalLimit = wantsLimit ? parsedLimit : null;
            ModeActionStatus.Text = "Mode-change request sent (" + full + "). Server errors will appear in Status.";
        }
        catch (OperationCanceledException) when (_closed || operation.IsCancellationRequested) { }
        catch (Exception ex)
        {
            TorreTia.App.Services.ErrorLogService.Write("Channel Settings mode change", ex);
            if (!_closed && _net.IsLiveSessionCurrent(generation))
                ModeActionStatus.Text = "Could not send the mode change: " + ex.Message;
        }
        finally { EndChannelMutation(operation); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Network retirement, a Disconnected state and channel-buffer retirement all close the window
    /// through the same path.
    /// </summary>
    private void Network_Retired(object? sender, EventArgs e) => CloseForRetiredOwner();
    private void Client_StateChanged(ConnectionState state)
    {
        if (state == ConnectionState.Disconnected) CloseForRetiredOwner();
    }
    private void ChannelBuffer_Retired(object? sender, EventArgs e) => CloseForRetiredOwner();

    /// <summary>
    /// Close is posted through the Dispatcher rather than called directly, and is skipped once the
    /// dispatcher is shutting down. The posted call checks _closed again, because another close may
    /// have run first.
    /// </summary>
    private void CloseForRetiredOwner()
    {
        if (_closed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        Dispatcher.BeginInvoke(() => { if (!_closed) Close(); });
    }
}
