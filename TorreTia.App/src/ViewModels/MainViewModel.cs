/*
 * Holds the main window's state: it owns the sidebar's groups of networks, tracks which buffer or
 * info panel is selected, and raises change notifications for the many derived flags that the
 * toolbar and sidebar bind to. Startup runs in stages. The constructor loads saved profile models
 * on a thread-pool task. LoadProfilesAfterFirstPaintAsync builds group and network view models
 * from those models, yielding between rows. InitializeDeferredProfileDataAsync fills in
 * per-network extras, and StartAutoConnect staggers connections to the networks that were added.
 * Adding, moving and removing a network keeps each group's view-model list and its model's server
 * list in step, and every save goes through TrySaveProfiles, which holds writes back while loading
 * is under way. Typed lines go to a command processor and are then recorded in per-conversation
 * input history kept in the app settings.
 */
using TorreTia.App.Models;
using TorreTia.App.Services;
using TorreTia.Core;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace TorreTia.App.ViewModels;

public sealed class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Set after the first failed input-history save has been logged, so later failures in
    /// SendTextAsync and SendLiteralTextAsync are not logged again for this instance.
    /// </summary>
    private bool _inputHistorySaveFailureLogged;
    /// <summary>
    /// Same once-only logging rule, for the profile save that follows each submitted line.
    /// </summary>
    private bool _backgroundProfileSaveFailureLogged;
    /// <summary>
    /// Makes StartAutoConnect run its staggered connection pass at most once.
    /// </summary>
    private bool _autoConnectStarted;
    /// <summary>
    /// Set only after every group and network view model has been built; together with
    /// _profilesLoading it stops LoadProfilesAfterFirstPaintAsync from running twice.
    /// </summary>
    private bool _profilesLoaded;
    /// <summary>
    /// True while view models are being built; TrySaveProfiles writes nothing during that time and
    /// raises _saveRequestedWhileProfilesLoading instead, which the end of loading turns into a
    /// single real save.
    /// </summary>
    private bool _profilesLoading;
    private bool _saveRequestedWhileProfilesLoading;
    /// <summary>
    /// Started in the constructor and awaited by LoadProfilesAfterFirstPaintAsync.
    /// </summary>
    private readonly Task<List<NetworkGroup>> _profileModelsLoadTask;

    /// <summary>
    /// Temporary groups live here too, but TrySaveProfiles filters them out.
    /// </summary>
    public ObservableCollection<NetworkGroupViewModel> NetworkGroups { get; } = new();

    /// <summary>
    /// Both values are read straight from the profile store on every access.
    /// </summary>
    public string? ServerListLoadFailedBackupPath => _profileStore.LoadFailedBackupPath;
    public bool ServerListRecoveredFromLastGood => _profileStore.RecoveredFromLastGood;

    /// <summary>
    /// A single store instance serves the background Load and every TrySave.
    /// </summary>
    private readonly ProfileStore _profileStore = new();
    private readonly CommandProcessor _commandProcessor = new();
    private readonly object _connectOperationSync = new();
    /// <summary>
    /// Holds each network that has a ConnectAsync call running, guarded by _connectOperationSync. A
    /// network is added at the start of ConnectAsync and removed in its finally block, so a second
    /// overlapping call for the same network returns false.
    /// </summary>
    private readonly HashSet<NetworkViewModel> _connectOperations = [];
    /// <summary>Each network's notify list as last saved; entries go with their network.</summary>
    private readonly ConditionalWeakTable<NetworkViewModel, string[]> _savedNotifyLists = new();

    /// <summary>
    /// Raised through EventReliability after the network has been added to its group and the group
    /// summaries have been refreshed.
    /// </summary>
    public event Action<NetworkViewModel>? NetworkAdded;
    /// <summary>
    /// Raised before the network is retired and its per-network services are released, so handlers
    /// still see a live network.
    /// </summary>
    public event Action<NetworkViewModel>? NetworkRemoving;

    /// <summary>
    /// The three quick filters exclude each other: switching one on switches the other two off.
    /// </summary>
    private bool _sidebarUnreadOnly;
    private bool _sidebarMentionsOnly;
    private bool _sidebarActiveOnly;

    /// <summary>Sidebar search box text.</summary>
    private string _sidebarSearchText = string.Empty;

    /// <summary>Quick sidebar view filter — show only networks/groups with unread activity.</summary>
    public bool SidebarUnreadOnly
    {
        get => _sidebarUnreadOnly;
        set
        {
            // SetField returns false for an unchanged value, so nothing below runs and no
            // notification is raised.
            if (!SetField(ref _sidebarUnreadOnly, value)) return;
            // The other flags are cleared through their fields, not their setters, so each cleared
            // flag raises its own notification here. For example, with Mentions on, setting Unread
            // to true turns Mentions off and notifies SidebarUnreadOnly, SidebarMentionsOnly and
            // IsSidebarFocusModeActive.
            if (value && _sidebarMentionsOnly) { _sidebarMentionsOnly = false; OnPropertyChanged(nameof(SidebarMentionsOnly)); }
            if (value && _sidebarActiveOnly) { _sidebarActiveOnly = false; OnPropertyChanged(nameof(SidebarActiveOnly)); }
            OnPropertyChanged(nameof(IsSidebarFocusModeActive));
        }
    }

    public bool SidebarMentionsOnly
    {
        get => _sidebarMentionsOnly;
        set
        {
            // Same exclusivity rule as SidebarUnreadOnly, applied to the unread and active
            // filters.
            if (!SetField(ref _sidebarMentionsOnly, value)) return;
            if (value && _sidebarUnreadOnly) { _sidebarUnreadOnly = false; OnPropertyChanged(nameof(SidebarUnreadOnly)); }
            if (value && _sidebarActiveOnly) { _sidebarActiveOnly = false; OnPropertyChanged(nameof(SidebarActiveOnly)); }
            OnPropertyChanged(nameof(IsSidebarFocusModeActive));
        }
    }

    public bool SidebarActiveOnly
    {
        get => _sidebarActiveOnly;
        set
        {
            // Same exclusivity rule, applied to the unread and mentions filters.
            if (!SetField(ref _sidebarActiveOnly, value)) return;
            if (value && _sidebarUnreadOnly) { _sidebarUnreadOnly = false; OnPropertyChanged(nameof(SidebarUnreadOnly)); }
            if (value && _sidebarMentionsOnly) { _sidebarMentionsOnly = false; OnPropertyChanged(nameof(SidebarMentionsOnly)); }
            OnPropertyChanged(nameof(IsSidebarFocusModeActive));
        }
    }

    public bool IsSidebarFocusModeActive => SidebarUnreadOnly || SidebarMentionsOnly || SidebarActiveOnly;

    /// <summary>Text of the sidebar search box; never null.</summary>
    public string SidebarSearchText
    {
        get => _sidebarSearchText;
        // Null is stored as an empty string, so readers always get a non-null value and setting
        // null over empty raises no change.
        set => SetField(ref _sidebarSearchText, value ?? string.Empty);
    }
    /// <summary>
    /// Scans every network in every group on each read; its change is raised from
    /// NotifyConnectionButtonStatesChanged.
    /// </summary>
    public bool HasConnectedNetwork => NetworkGroups.SelectMany(g => g.Networks).Any(n => n.State == ConnectionState.Connected);
    public bool IsActiveChannel
    {
        get
        {
            // An open network or group info panel hides the conversation, so every channel flag
            // reads false while one is shown.
            if (IsShowingAnyInfoPanel) return false;
            return ActiveBuffer?.Kind == BufferKind.Channel
                && ActiveBuffer.Network.State == ConnectionState.Connected;
        }
    }

    /// <summary>True only when the active channel is actually joined.</summary>
    public bool IsActiveJoinedChannel => IsActiveChannel && ActiveBuffer?.IsJoinedChannel == true;

    /// <summary>True when the active buffer is a one-to-one query/PM.</summary>
    public bool IsActiveQuery
    {
        get
        {
            if (IsShowingAnyInfoPanel) return false;
            // The buffer must be a query on a connected network, and a query named "VPN", in any
            // case, never counts.
            return ActiveBuffer?.Kind == BufferKind.Query
                && !ActiveBuffer.Name.Equals("VPN", StringComparison.OrdinalIgnoreCase)
                   && ActiveBuffer.Network.State == ConnectionState.Connected;
        }
    }

    /// <summary>True when the conversation-people sidebar should be visible for the active buffer.</summary>
    public bool IsActivePeopleSidebarVisible => IsActiveJoinedChannel || IsActiveQuery;

    /// <summary>True while the active channel is open but not joined.</summary>
    public bool IsActiveChannelNotJoined => IsActiveChannel && ActiveBuffer?.IsJoinedChannel != true;

    /// <summary>True when no info panel is shown and the active buffer is a channel or query.</summary>
    public bool IsActiveConversation
        => !IsShowingAnyInfoPanel && ActiveBuffer?.Kind is BufferKind.Channel or BufferKind.Query;

    /// <summary>True when channel protection is enabled for the active channel's effective profile.
    /// Used by the Protection toolbar button to reflect status via enabled color.</summary>
    public bool IsActiveChannelProtectionEnabled
    {
        get
        {
            // The buffer is read once into a local, so the override lookup and the kind check work
            // on the same buffer.
            BufferViewModel? buf = ActiveBuffer;
            if (buf == null || buf.Kind != BufferKind.Channel) return false;
            AppSettings settings = AppSettings.Instance;
            // When the global switch is off, the result is false whatever the overrides say.
            if (!settings.ChannelProtectionEnabled) return false;
            // The first override whose channel equals the buffer name, ignoring case, wins; for
            // example, an override for "#Help" applies to a buffer named "#help". With no match,
            // the default profile decides.
            ChannelProtectionProfile? match = settings.ChannelProtectionOverrides.FirstOrDefault(p =>
                string.Equals(p.ChannelOverride, buf.Name, StringComparison.OrdinalIgnoreCase));
            ChannelProtectionProfile effective = match ?? settings.DefaultProtectionProfile;
            return effective.Mode != ProtectionRunMode.Off;
        }
    }

    /// <summary>Re-raises the change notification for the active channel's protection state.</summary>
    public void RefreshActiveChannelShortcutStates()
    {
        // This property reads the settings on every get, so calling this method is how this class
        // re-announces it after those settings change.
        OnPropertyChanged(nameof(IsActiveChannelProtectionEnabled));
    }

    private BufferViewModel? _activeBuffer;
    public BufferViewModel? ActiveBuffer
    {
        get => _activeBuffer;
        set
        {
            // A reference check stops reselecting the same buffer from unsubscribing it,
            // resubscribing it or marking it read again.
            if (ReferenceEquals(_activeBuffer, value)) return;
            // The old buffer is unsubscribed and flagged inactive first, so only the current
            // buffer forwards topic and join changes.
            if (_activeBuffer != null)
            {
                _activeBuffer.PropertyChanged -= ActiveBuffer_PropertyChanged;
                _activeBuffer.IsActive = false;
            }

            // With a null value nothing is subscribed, but the tracker update and every
            // notification below still run.
            if (SetField(ref _activeBuffer, value) && value != null)
            {
                value.PropertyChanged += ActiveBuffer_PropertyChanged;
                value.IsActive = true;
                // Whether selection clears the unread state is left to the attention policy, which
                // is given whether the main window is active.
                if (ConversationAttentionPolicy.ShouldMarkReadWhenSelected(NotificationCenter.IsMainWindowActive))
                    value.MarkRead();
                value.RefreshUsersForActivation();
                // The membership check runs only for a live channel on a connected network. If the
                // client reports being on the channel, the buffer is marked joined; otherwise a
                // verification is requested, unless the buffer already believes it is joined.
                if (value.Kind == BufferKind.Channel
                    && !value.IsRetired
                    && value.Network.State == ConnectionState.Connected)
                {
                    if (value.Network.Client.IsOnChannel(value.Name))
                    {
                        value.IsJoinedChannel = true;
                        value.Network.EnsureSelectedChannelIrcOperColours(value.Name);
                    }
                    else if (!value.IsJoinedChannel)
                        value.Network.VerifySelectedChannelMembership(value.Name);
                }
            }
            // The tracker is updated even when the selection becomes null.
            ActiveBufferTracker.Current = value;
            // Every derived property that reads ActiveBuffer is re-announced, because none of them
            // stores its own value.
            OnPropertyChanged(nameof(CanConnectActive));
            OnPropertyChanged(nameof(CanDisconnectActive));
            OnPropertyChanged(nameof(IsActiveChannel));
            OnPropertyChanged(nameof(IsActiveJoinedChannel));
            OnPropertyChanged(nameof(IsActiveQuery));
            OnPropertyChanged(nameof(IsActivePeopleSidebarVisible));
            OnPropertyChanged(nameof(IsActiveChannelNotJoined));
            OnPropertyChanged(nameof(IsActiveConversation));
            OnPropertyChanged(nameof(IsActiveChannelProtectionEnabled));
            OnPropertyChanged(nameof(ActiveTopicRaw));
        }
    }

    /// <summary>The selected channel's topic for rich-text rendering — prefers the raw IRC topic text,
    /// falls back to <see cref="BufferViewModel.TopicOrFallback"/> when no raw topic is present.</summary>
    public string ActiveTopicRaw
    {
        get
        {
            var buf = ActiveBuffer;
            // Non-channel buffers, or no selection, give an empty topic rather than null.
            if (buf == null || buf.Kind != BufferKind.Channel) return "";
            return string.IsNullOrEmpty(buf.RawTopic) ? buf.TopicOrFallback : buf.RawTopic;
        }
    }

    private void ActiveBuffer_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Topic changes are re-announced as well as RawTopic changes, because the getter falls
        // back to TopicOrFallback when RawTopic is empty.
        if (e.PropertyName is nameof(BufferViewModel.RawTopic) or nameof(BufferViewModel.Topic))
        {
            OnPropertyChanged(nameof(ActiveTopicRaw));
            return;
        }

        // Apart from the topic, only the joined state changes any flag this class derives from the
        // active buffer.
        if (e.PropertyName != nameof(BufferViewModel.IsJoinedChannel))
            return;

        OnPropertyChanged(nameof(IsActiveJoinedChannel));
        OnPropertyChanged(nameof(IsActivePeopleSidebarVisible));
        OnPropertyChanged(nameof(IsActiveChannelNotJoined));
    }

    /// <summary>
    /// Returns the network only when exactly one exists across all groups. The enumerator stops
    /// after a second element, so many networks are never fully counted; none or two or more give
    /// null.
    /// </summary>
    public NetworkViewModel? SingleNetwork
    {
        get
        {
            using var enumerator = NetworkGroups.SelectMany(g => g.Networks).GetEnumerator();
            if (!enumerator.MoveNext())
                return null;

            var first = enumerator.Current;
            return enumerator.MoveNext() ? null : first;
        }
    }

    /// <summary>
    /// The network judged is the single network first, then the network info panel's network, then
    /// the active buffer's network. For example, with two networks, no info panel and the selected
    /// buffer on a disconnected network, this is true.
    /// </summary>
    public bool CanConnectActive
        => (SingleNetwork ?? InfoNetwork ?? ActiveBuffer?.Network)?.State == ConnectionState.Disconnected;

    /// <summary>
    /// With no network at all the state is null and this is false; any state other than
    /// Disconnected, connecting included, makes it true.
    /// </summary>
    public bool CanDisconnectActive
        => (SingleNetwork ?? InfoNetwork ?? ActiveBuffer?.Network)?.State is not null
           and not ConnectionState.Disconnected;

    /// <summary>
    /// Called whenever the set of networks or any network's State changes, since every property
    /// listed depends on them.
    /// </summary>
    private void NotifyConnectionButtonStatesChanged()
    {
        OnPropertyChanged(nameof(SingleNetwork));
        OnPropertyChanged(nameof(CanConnectActive));
        OnPropertyChanged(nameof(CanDisconnectActive));
        OnPropertyChanged(nameof(HasConnectedNetwork));
        OnPropertyChanged(nameof(IsActiveQuery));
        OnPropertyChanged(nameof(IsActivePeopleSidebarVisible));
        OnPropertyChanged(nameof(IsActiveChannel));
        OnPropertyChanged(nameof(IsActiveJoinedChannel));
        OnPropertyChanged(nameof(IsActiveChannelNotJoined));
    }

    private NetworkViewModel? _infoNetwork;
    public NetworkViewModel? InfoNetwork
    {
        get => _infoNetwork;
        set
        {
            // Every flag that reads IsShowingAnyInfoPanel or InfoNetwork is re-announced.
            if (SetField(ref _infoNetwork, value))
            {
                OnPropertyChanged(nameof(IsShowingNetworkInfo));
                OnPropertyChanged(nameof(IsActiveQuery));
                OnPropertyChanged(nameof(IsActivePeopleSidebarVisible));
                OnPropertyChanged(nameof(IsShowingAnyInfoPanel));
                OnPropertyChanged(nameof(CanConnectActive));
                OnPropertyChanged(nameof(CanDisconnectActive));
                OnPropertyChanged(nameof(IsActiveChannel));
                OnPropertyChanged(nameof(IsActiveJoinedChannel));
                OnPropertyChanged(nameof(IsActiveChannelNotJoined));
                OnPropertyChanged(nameof(IsActiveConversation));
            }
        }
    }

    public bool IsShowingNetworkInfo => InfoNetwork is not null;

    private NetworkGroupViewModel? _infoGroup;
    public NetworkGroupViewModel? InfoGroup
    {
        get => _infoGroup;
        set
        {
            // The group panel affects only the conversation flags; CanConnectActive and
            // CanDisconnectActive do not read InfoGroup, so they are not notified.
            if (SetField(ref _infoGroup, value))
            {
                OnPropertyChanged(nameof(IsShowingGroupInfo));
                OnPropertyChanged(nameof(IsActiveQuery));
                OnPropertyChanged(nameof(IsActivePeopleSidebarVisible));
                OnPropertyChanged(nameof(IsShowingAnyInfoPanel));
                OnPropertyChanged(nameof(IsActiveChannel));
                OnPropertyChanged(nameof(IsActiveJoinedChannel));
                OnPropertyChanged(nameof(IsActiveChannelNotJoined));
                OnPropertyChanged(nameof(IsActiveConversation));
            }
        }
    }

    public bool IsShowingGroupInfo => InfoGroup is not null;

    public bool IsShowingAnyInfoPanel => IsShowingNetworkInfo || IsShowingGroupInfo;

    private string _inputText = "";
    public string InputText
    { get => _inputText; set => SetField(ref _inputText, value); }

    public RelayCommand SendCommand { get; }

    public MainViewModel()
    {
        // The command runs SendInputAsync, which reads InputText and ActiveBuffer at the moment of
        // execution.
        SendCommand = new RelayCommand(async () => await SendInputAsync());
        // Activation from a notification closes the network info panel and selects the buffer; an
        // open group info panel is left set.
        NotificationCenter.ActivationRequested += buf =>
        { InfoNetwork = null; ActiveBuffer = buf; };
        // Save requests from notifications go through SaveProfiles, so they are held back while
        // profiles are loading.
        NotificationCenter.SaveRequested += SaveProfiles;

        // Profile models are loaded on a background task right away; the view models are built
        // from them later in LoadProfilesAfterFirstPaintAsync.
        StartupTimingService.Mark("profile model background task queued");
        // Only the models load here; the view models are built later, from the same task, when
        // LoadProfilesAfterFirstPaintAsync awaits it.
        _profileModelsLoadTask = Task.Run(_profileStore.Load);
    }

    public async Task LoadProfilesAfterFirstPaintAsync()
    {
        // A second call, whether during loading or after it has finished, returns at once.
        if (_profilesLoaded || _profilesLoading) return;
        _profilesLoading = true;
        StartupTimingService.Mark("profile model load background started");
        try
        {
            List<NetworkGroup> models = await _profileModelsLoadTask;
            StartupTimingService.Mark($"profile model load background finished ({models.Count} groups)");

            foreach (var model in models)
            {
                // Each group is added before its networks, so the sidebar shows it before its rows
                // arrive.
                var group = AddGroup(model);
                // Networks are added one at a time, yielding to the dispatcher after each one.
                foreach (var server in model.Servers)
                {
                    var networkSw = Stopwatch.GetTimestamp();
                    AddNetworkToGroup(group, server);
                    StartupTimingService.Mark($"network row ready: {server.Name} ({Stopwatch.GetElapsedTime(networkSw).TotalMilliseconds:F0} ms)");
                    // Yielding at Background priority lets rendering and input run between rows.
                    await Dispatcher.Yield(DispatcherPriority.Background);
                }
            }

            // If building throws, this stays false while the finally block still clears
            // _profilesLoading.
            _profilesLoaded = true;
            StartupTimingService.Mark($"profile view models finished ({NetworkGroups.Sum(g => g.Networks.Count)} networks)");
        }
        finally { _profilesLoading = false; }

        // All saves requested during loading collapse into one save made after every loaded group
        // is in place, so the written list is the complete one.
        if (_saveRequestedWhileProfilesLoading)
        {
            _saveRequestedWhileProfilesLoading = false;
            TrySaveProfiles();
        }
    }

    /// <summary>
    /// Builds each network's deferred alias and people data one network at a time,
    /// yielding to the dispatcher between networks.
    /// </summary>
    public async Task InitializeDeferredProfileDataAsync()
    {
        // ToList takes a snapshot, so groups changing during the yields cannot break the
        // enumeration.
        foreach (var network in NetworkGroups.SelectMany(group => group.Networks).ToList())
        {
            var sw = Stopwatch.GetTimestamp();
            network.InitializeDeferredAliasPeopleData();
            StartupTimingService.Mark($"deferred alias/people ready: {network.DisplayLabel} ({Stopwatch.GetElapsedTime(sw).TotalMilliseconds:F0} ms)");
            // ApplicationIdle is lower than Background, so this work waits until the dispatcher
            // has nothing more pressing.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        }
    }

    public void StartAutoConnect()
    {
        if (_autoConnectStarted) return;
        _autoConnectStarted = true;
        // The staggered pass is not awaited; TaskReliability observes the task for failures.
        TaskReliability.Observe(StartAutoConnectInUiSlicesAsync(), "staggered startup network connections");
    }

    private async Task StartAutoConnectInUiSlicesAsync()
    {
        // Snapshot of the networks marked for auto-connect when the pass starts.
        var autoConnectNetworks = NetworkGroups
            .SelectMany(group => group.Networks)
            .Where(network => network.Profile.AutoConnect)
            .ToArray();

        foreach (var net in autoConnectNetworks)
        {
            // Yield to the dispatcher between connection requests so they are staggered.
            await Dispatcher.Yield(DispatcherPriority.Background);
            // The conditions are rechecked after each yield, because a network may have been
            // removed, edited or connected in the meantime.
            if (net.IsRetired || !net.Profile.AutoConnect || net.State != ConnectionState.Disconnected) continue;
            // Each connect runs without being awaited, so the attempts overlap; ConnectAsync
            // itself refuses a second attempt on the same network.
            TaskReliability.Observe(ConnectAsync(net), "automatic connect: " + net.Profile.Name);
        }
    }

    public NetworkGroupViewModel AddGroup(NetworkGroup model, bool isTemporary = false)
    {
        var group = new NetworkGroupViewModel(model, isTemporary);
        // The connection-button flags are re-announced because they are computed across all
        // groups.
        NetworkGroups.Add(group); NotifyConnectionButtonStatesChanged(); return group;
    }

    public NetworkViewModel AddNetworkToGroup(NetworkGroupViewModel group, ServerProfile profile)
    {
        // The profile is appended only when absent, so loading, which passes profiles already in
        // the model, does not duplicate them.
        if (!group.Model.Servers.Contains(profile)) group.Model.Servers.Add(profile);
        var net = new NetworkViewModel(profile);
        group.Networks.Add(net);
        // The first network added while nothing is selected has its server buffer selected.
        if (ActiveBuffer == null) ActiveBuffer = net.ServerBuffer;

        // Track connection state changes so the unread badge updates even when connecting
        net.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(NetworkViewModel.State))
            {
                NotifyConnectionButtonStatesChanged();
                OnPropertyChanged(nameof(IsActiveChannel));
            }
            // The owning group is looked up on each change rather than captured, because
            // MoveNetworkToGroup can move the network to another group later.
            var existingGroup = NetworkGroups.FirstOrDefault(g => g.Networks.Contains(net));
            if (e.PropertyName is nameof(NetworkViewModel.UnreadCount)
                or nameof(NetworkViewModel.MentionCount)
                or nameof(NetworkViewModel.HasUnread)
                or nameof(NetworkViewModel.HasMentions))
                existingGroup?.NotifyUnreadSummaryChanged();
            if (e.PropertyName is nameof(NetworkViewModel.State)
                or nameof(NetworkViewModel.CurrentReconnectAttempt)
                or nameof(NetworkViewModel.ConnectionQualityLabel)
                or nameof(NetworkViewModel.ConnectionQualitySummary))
                existingGroup?.NotifyConnectionHealthChanged();
        };
        // The group's unread and health summaries include the new network at once, without waiting
        // for its first property change.
        group.NotifyUnreadSummaryChanged();
        group.NotifyConnectionHealthChanged();

        NotifyConnectionButtonStatesChanged();
        EventReliability.Raise(NetworkAdded, net, nameof(MainViewModel) + "." + nameof(NetworkAdded));
        return net;
    }

    public void MoveNetworkToGroup(NetworkGroupViewModel source, NetworkGroupViewModel target, NetworkViewModel network)
    {
        // Moving within one group, or moving a network the source does not hold, does nothing, not
        // even a save.
        if (ReferenceEquals(source, target)) return;
        if (!source.Networks.Contains(network)) return;
        source.Networks.Remove(network);
        source.Model.Servers.Remove(network.Profile);
        // The guarded adds keep the target's list and model free of duplicates.
        if (!target.Networks.Contains(network)) target.Networks.Add(network);
        if (!target.Model.Servers.Contains(network.Profile)) target.Model.Servers.Add(network.Profile);
        source.NotifyUnreadSummaryChanged();
        source.NotifyConnectionHealthChanged();
        target.NotifyUnreadSummaryChanged();
        target.NotifyConnectionHealthChanged();
        // An emptied temporary group is dropped from the sidebar; regular groups stay even when
        // empty.
        if (source.IsTemporary && source.Networks.Count == 0)
            NetworkGroups.Remove(source);
        // Saves after every move; temporary groups are left out by TrySaveProfiles.
        SaveProfiles();
        NotifyConnectionButtonStatesChanged();
    }

    public void RemoveGroup(NetworkGroupViewModel group)
    {
        // For each network, in order: the removing event is raised, per-network services are
        // released, the network is retired, and disconnect-and-dispose starts without being
        // awaited.
        foreach (var net in group.Networks.ToList())
        {
            EventReliability.Raise(NetworkRemoving, net, nameof(MainViewModel) + "." + nameof(NetworkRemoving));
            AutoAwayService.Instance?.ReleaseNetwork(net);
            RecentlyClosedTracker.RemoveForNetwork(net);
            RepeatOffenderService.ReleaseNetwork(net);
            ChannelEventDigestService.RemoveNetwork(net.Profile.Name, net.Profile.Host);
            net.Retire();
            TaskReliability.Observe(DisconnectAndDisposeRemovedNetworkAsync(net), "removed network cleanup: " + net.Profile.Name);
        }
        // Built before the group is removed, so the checks below can tell whether the selection or
        // the info panel pointed into it.
        var removedNetworks = group.Networks.ToHashSet();
        NetworkGroups.Remove(group);
        if (ActiveBuffer != null && removedNetworks.Contains(ActiveBuffer.Network))
            ActiveBuffer = NetworkGroups.FirstOrDefault()?.Networks.FirstOrDefault()?.ServerBuffer;
        if (InfoNetwork != null && removedNetworks.Contains(InfoNetwork)) InfoNetwork = null;
        if (ReferenceEquals(InfoGroup, group)) InfoGroup = null;
        NotifyConnectionButtonStatesChanged();
    }

    public void RemoveNetwork(NetworkGroupViewModel group, NetworkViewModel net)
    {
        EventReliability.Raise(NetworkRemoving, net, nameof(MainViewModel) + "." + nameof(NetworkRemoving));
        AutoAwayService.Instance?.ReleaseNetwork(net);
        RecentlyClosedTracker.RemoveForNetwork(net);
        RepeatOffenderService.ReleaseNetwork(net);
        ChannelEventDigestService.RemoveNetwork(net.Profile.Name, net.Profile.Host);
        net.Retire();
        TaskReliability.Observe(DisconnectAndDisposeRemovedNetworkAsync(net), "removed network cleanup: " + net.Profile.Name);
        // The network leaves both the group's view list and its saved server list.
        group.Networks.Remove(net);
        group.Model.Servers.Remove(net.Profile);
        group.NotifyUnreadSummaryChanged();
        group.NotifyConnectionHealthChanged();
        // When the removed network owned the selection, it falls back to the same group's first
        // network, then to the first network of another group. For example, removing the only
        // network of group A moves the selection to group B's first server buffer.
        if (ReferenceEquals(ActiveBuffer?.Network, net))
            ActiveBuffer = group.Networks.FirstOrDefault()?.ServerBuffer
                           ?? NetworkGroups.FirstOrDefault(g => g != group)?.Networks.FirstOrDefault()?.ServerBuffer;
        if (ReferenceEquals(InfoNetwork, net)) InfoNetwork = null;
        NotifyConnectionButtonStatesChanged();
    }

    /// <summary>Best-effort courtesy disconnect + dispose after a network has been retired from the UI —
    /// never blocks or fails the close/remove action itself.</summary>
    private static async Task DisconnectAndDisposeRemovedNetworkAsync(NetworkViewModel net)
    {
        // Disconnect and dispose each have their own try, so dispose still runs when disconnect
        // throws; failures are only logged.
        try { await net.Client.DisconnectAsync(AppSettings.Instance.EffectiveQuitMessage); }
        catch (Exception ex) { ErrorLogService.Write("Removed network disconnect", ex); }
        try { await net.Client.DisposeAsync(); }
        catch (Exception ex) { ErrorLogService.Write("Removed network dispose", ex); }
    }

    public async Task<bool> ConnectAsync(NetworkViewModel network)
    {
        // A cheap check before taking the lock; the same conditions are checked again once the
        // network is reserved.
        if (network.IsRetired || network.IsDisconnectOperationInProgress) return false;
        lock (_connectOperationSync)
        {
            // HashSet.Add returns false when the network is already reserved, so a concurrent
            // attempt quits without touching the client.
            if (!_connectOperations.Add(network)) return false;
        }

        bool resumeAutomaticRecoveryOnImmediateFailure = false;
        try
        {
            // Only a Disconnected network is connected; every early return still passes through
            // the finally block, which releases the reservation.
            if (network.IsRetired
                || network.IsDisconnectOperationInProgress
                || network.State != ConnectionState.Disconnected)
            {
                return false;
            }

            // The returned flag records whether automatic reconnecting has to be resumed if this
            // immediate attempt throws.
            resumeAutomaticRecoveryOnImmediateFailure = network.Client.PrepareImmediateConnect();
            await network.Client.ConnectAsync();
            // Success means the network was not retired and did not fall back to Disconnected by
            // the time ConnectAsync returned.
            return !network.IsRetired
                   && network.State != ConnectionState.Disconnected;
        }
        catch (Exception ex)
        {
            if (resumeAutomaticRecoveryOnImmediateFailure && !network.IsRetired)
                network.Client.ResumeAutomaticReconnectAfterImmediateFailure();
            // The error line is written to the server buffer only while the network is still live.
            if (!network.IsRetired)
                network.ServerBuffer.AddLine(MessageKind.Error, "", $"Connection failed: {ex.Message}");
            return false;
        }
        finally
        {
            // The reservation is released on every path: success, early return or exception.
            lock (_connectOperationSync) _connectOperations.Remove(network);
        }
    }

    internal bool IsConnectOperationInProgress(NetworkViewModel network)
    {
        lock (_connectOperationSync) return _connectOperations.Contains(network);
    }

    public async Task ExecuteScheduledInputAsync(NetworkViewModel network, string target, string input)
    {
        // The captured generation is checked before a buffer is picked, again before the command
        // runs, and once more after it, so a reconnect in between surfaces as an exception.
        var sessionGeneration = network.CaptureLiveSessionGeneration();
        if (!network.IsLiveSessionCurrent(sessionGeneration))
            throw new InvalidOperationException("The IRC connection is no longer live.");

        BufferViewModel buffer;
        if (string.IsNullOrWhiteSpace(target))
            buffer = network.ServerBuffer;
        else
        {
            var trimmed = target.Trim();
            // A channel target must already be an open, non-retired buffer matched with the
            // client's IRC name comparison; any other target gets a query buffer, created if
            // missing.
            if (network.Client.IsChannelName(trimmed))
                buffer = network.Buffers.FirstOrDefault(candidate =>
                             candidate.Kind == BufferKind.Channel
                             && !candidate.IsRetired
                             && network.Client.IrcEquals(candidate.Name, trimmed))
                         ?? throw new InvalidOperationException(
                             $"Target channel {trimmed} is no longer open/joined.");
            else
                buffer = network.GetOrCreateBuffer(trimmed, BufferKind.Query);
        }

        if (!network.IsLiveSessionCurrent(sessionGeneration) || !network.OwnsLiveBuffer(buffer))
            throw new InvalidOperationException("The IRC connection or target changed before the command could run.");
        await _commandProcessor.HandleAsync(network, buffer, input);
        // This throws even though the command has already been handled; the exception only reports
        // that the session changed during the call.
        if (!network.IsLiveSessionCurrent(sessionGeneration))
            throw new InvalidOperationException("The IRC connection changed while the command was running.");
    }

    private async Task SendInputAsync()
    {
        var text = InputText;
        var buffer = ActiveBuffer;
        // Blank or whitespace-only input is not sent and stays in the box.
        if (buffer is null || string.IsNullOrWhiteSpace(text)) return;
        await SendTextAsync(text, buffer);
        // The box is cleared only after SendTextAsync returns, so text whose send threw remains
        // for another try.
        InputText = "";
    }

    public async Task SendTextAsync(string text, BufferViewModel? buffer = null)
    {
        var targetBuffer = buffer ?? ActiveBuffer;
        if (targetBuffer is null || string.IsNullOrWhiteSpace(text)) return;
        // A buffer that is retired or no longer owned by its network throws instead of being
        // silently dropped.
        if (targetBuffer.Network.IsRetired || !targetBuffer.Network.OwnsLiveBuffer(targetBuffer))
            throw new InvalidOperationException("That conversation is no longer open.");

        await _commandProcessor.HandleAsync(targetBuffer.Network, targetBuffer, text);

        var history = GetInputHistoryForBuffer(targetBuffer);
        // A repeat of the latest entry is not recorded again; for example, sending "hi" twice in a
        // row stores one "hi".
        if (history.Count == 0 || history[^1] != text)
        {
            history.Add(text);
            // Oldest entries are dropped from the front; with a list one over the limit,
            // RemoveRange(0, 1) removes only the earliest line.
            if (history.Count > AppSettings.InputHistoryMaxEntries) history.RemoveRange(0, history.Count - AppSettings.InputHistoryMaxEntries);
            // The settings are saved after every new history entry; only the first failure is
            // logged.
            if (!AppSettings.Instance.TrySave() && !_inputHistorySaveFailureLogged)
            {
                _inputHistorySaveFailureLogged = true;
                ErrorLogService.WriteMessage("Input history save", "TorreTia could not save submitted-line history. IRC sending was not affected.");
            }
        }

        // Profiles are saved after every submitted line; a save held back while profiles load
        // counts as success.
        if (!TrySaveProfiles() && !_backgroundProfileSaveFailureLogged)
        {
            _backgroundProfileSaveFailureLogged = true;
            ErrorLogService.WriteMessage("Background network profile save", "TorreTia could not save network profiles after a submitted command/message. IRC sending was not affected.");
        }
    }

    public async Task SendLiteralTextAsync(string text, BufferViewModel? buffer = null)
    {
        var targetBuffer = buffer ?? ActiveBuffer;
        if (targetBuffer is null || string.IsNullOrWhiteSpace(text)) return;
        if (targetBuffer.Network.IsRetired || !targetBuffer.Network.OwnsLiveBuffer(targetBuffer))
            throw new InvalidOperationException("That conversation is no longer open.");

        // A leading '/' is doubled before routing the line through the command path;
        // the history entry below keeps the text exactly as typed.
        var submittedText = text.StartsWith('/') ? "/" + text : text;
        // History and saving below follow the same rules as SendTextAsync.
        await _commandProcessor.HandleAsync(targetBuffer.Network, targetBuffer, submittedText);

        var history = GetInputHistoryForBuffer(targetBuffer);
        if (history.Count == 0 || history[^1] != text)
        {
            // Store the literally-typed text — no leading-slash doubling, no normalisation.
            history.Add(text);
            // Trimmed to the same limit as SendTextAsync, dropping the oldest entries first.
            if (history.Count > AppSettings.InputHistoryMaxEntries) history.RemoveRange(0, history.Count - AppSettings.InputHistoryMaxEntries);
            if (!AppSettings.Instance.TrySave() && !_inputHistorySaveFailureLogged)
            {
                _inputHistorySaveFailureLogged = true;
                ErrorLogService.WriteMessage("Input history save", "TorreTia could not save submitted-line history. IRC sending was not affected.");
            }
        }

        if (!TrySaveProfiles() && !_backgroundProfileSaveFailureLogged)
        {
            _backgroundProfileSaveFailureLogged = true;
            ErrorLogService.WriteMessage("Background network profile save", "TorreTia could not save network profiles after a submitted command/message. IRC sending was not affected.");
        }
    }

    /// <summary>The user's nick on the active buffer's network; empty without an active buffer.</summary>
    public string CurrentNick => ActiveBuffer?.Network.Client.CurrentNick ?? string.Empty;

    /// <summary>
    /// Tidies the network's notify list in its profile (blank and repeated nicks dropped, ignoring
    /// case) and tells whether it differs from the list last saved for that network.
    /// </summary>
    public bool ApplyNotifyListToSettings(NetworkViewModel network)
    {
        // The profile's own list is tidied in place, not copied.
        var nicks = network.Profile.NotifyOnlineNicks;
        var tidy = nicks.Where(nick => !string.IsNullOrWhiteSpace(nick))
            .Select(nick => nick.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The list is rewritten only when tidying changed it. For example, ["Ann", " ann ", ""]
        // becomes ["Ann"]: the blank entry is dropped, and " ann " trims to a case-insensitive
        // duplicate of "Ann".
        if (!tidy.SequenceEqual(nicks, StringComparer.Ordinal))
        {
            nicks.Clear();
            nicks.AddRange(tidy);
        }
        // A network with no saved snapshot always counts as changed, and differences of case alone
        // do not count.
        return !_savedNotifyLists.TryGetValue(network, out var saved)
               || !saved.SequenceEqual(tidy, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Saves the profiles when the notify list changed; a failed save is logged and retried next time.</summary>
    public void PersistNotifyListToSettingsIfDirty(NetworkViewModel network, bool dirty)
    {
        if (!dirty) return;
        // The snapshot is recorded only after a successful save, so a failed save leaves the list
        // marked changed for the next call.
        if (TrySaveProfiles())
            _savedNotifyLists.AddOrUpdate(network, network.Profile.NotifyOnlineNicks.ToArray());
        else
            ErrorLogService.WriteMessage("Notify list save", $"TorreTia could not save the notify list for {network.DisplayLabel}.");
    }

    public List<string> GetInputHistoryForBuffer(BufferViewModel buffer)
    {
        // A null buffer gets a new empty list that is not stored in the settings.
        if (buffer is null)
            return [];

        var settings = AppSettings.Instance;
        // The dictionary is created on first use with case-insensitive keys.
        settings.InputHistoryByConversation ??= new(StringComparer.OrdinalIgnoreCase);
        var key = BuildInputHistoryKey(buffer);
        // A missing or null entry is replaced with a new list stored in the settings, so items
        // callers add to the returned list end up in the settings object.
        if (!settings.InputHistoryByConversation.TryGetValue(key, out var history) || history is null)
        {
            history = [];
            settings.InputHistoryByConversation[key] = history;
        }
        return history;
    }

    private static string BuildInputHistoryKey(BufferViewModel buffer)
    {
        // The key is built from the profile name, then the host when the name is blank, and the
        // literal "network" only when the host is null. For example, the name " Home " on a
        // channel buffer gives "home|Channel|" followed by the buffer name as folded by the
        // client.
        var networkName = buffer.Network.Profile.Name?.Trim();
        if (string.IsNullOrWhiteSpace(networkName))
            networkName = buffer.Network.Profile.Host?.Trim();
        networkName ??= "network";
        var bufferName = buffer.Network.Client.FoldIrcIdentifier(buffer.Name ?? string.Empty);
        return $"{networkName.ToLowerInvariant()}|{buffer.Kind}|{bufferName}";
    }

    /// <summary>
    /// Takes over the notification for a line a trigger matched: the buffer is marked notified at
    /// the high highlight level (a critical level stays). The count is left alone. True when
    /// handled, so the caller skips its PM and mention handling.
    /// </summary>
    public bool ProcessTriggerMatch(BufferViewModel buffer, MessageLine line, TriggerMatch match)
    {
        // The line and the match do not affect the result; any call marks the buffer and returns
        // true.
        buffer.IsNotified = true;
        // Levels are compared by enum order, so only levels below High are raised to High.
        if (buffer.NotificationHighlightLevel < ChannelHighlightLevel.High)
            buffer.NotificationHighlightLevel = ChannelHighlightLevel.High;
        return true;
    }

    /// <summary>
    /// Same as TrySaveProfiles, with the result discarded.
    /// </summary>
    public void SaveProfiles() => TrySaveProfiles();

    public bool TrySaveProfiles()
    {
        // While loading, the save is only recorded and true is returned, though nothing has been
        // written yet.
        if (_profilesLoading)
        {
            _saveRequestedWhileProfilesLoading = true;
            return true;
        }
        // Only non-temporary groups' models are written.
        return _profileStore.TrySave(NetworkGroups.Where(g => !g.IsTemporary).Select(g => g.Model));
    }

    public NetworkViewModel CreateTemporaryServerConnection(NetworkViewModel source, string host, int port, bool useTls)
    {
        // Every temporary connection shares one group, created and expanded on first use and never
        // saved.
        var target = NetworkGroups.FirstOrDefault(g => g.IsTemporary);
        if (target is null)
            target = AddGroup(new NetworkGroup { Name = "Temporary Connections", SidebarExpanded = true }, true);

        // A fresh Id sets the cloned profile apart from its source, and the name and address come
        // from the given host.
        var profile = source.Profile.Clone();
        profile.Id = Guid.NewGuid().ToString("N");
        profile.Name = host;
        profile.Host = host;
        profile.Port = port;
        profile.UseTls = useTls;
        // Bouncer and gateway routing and their credentials are cleared, so the connection goes
        // straight to the given host and port.
        profile.ConnectViaBnc = false;
        profile.UseTorreTiaGateway = false;
        profile.BncUsername = "";
        profile.BncNetworkName = "";
        profile.BncPassword = "";
        profile.BncUseSasl = false;
        // No auto-connect or auto-join is kept, so the connection starts only when asked and joins
        // nothing on its own.
        profile.AutoConnect = false;
        profile.AutoJoinChannels.Clear();
        profile.AutoJoinChannelKeys.Clear();
        profile.PinnedChannels.Clear();
        profile.SidebarBufferOrder.Clear();
        // The temporary connection starts without the source profile's connected time,
        // known aliases or channel access levels.
        profile.TotalConnectedSeconds = 0;
        profile.KnownAliases.Clear();
        profile.ChannelAccessLevels.Clear();

        // AddNetworkToGroup also appends the profile to the temporary group's model, which saving
        // skips.
        var net = AddNetworkToGroup(target, profile);
        // The group panel is closed and the new network's info panel opened, showing the new
        // connection.
        InfoGroup = null;
        InfoNetwork = net;
        return net;
    }
}
