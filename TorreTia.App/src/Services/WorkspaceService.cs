/*
 * Saves named sets of IRC network and channel targets to workspaces.json and restores them, and
 * drives the live client to bring them back. Load and TrySave cap the list and each workspace's
 * targets before reading or writing the file. CaptureCurrent and UpdateFromCurrent build targets
 * from the networks in MainViewModel. ActivateAsync connects each network and joins its channels.
 * FocusPreferredAsync then selects the remembered buffer. Every target is matched to a live
 * network through ResolveNetwork. Waits that run across awaits recheck IsConfiguredLiveNetwork and
 * the session generation, so a network that is removed or reconnects in the meantime stops the
 * work.
 */
using System.IO;
using System.Text.Json;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

/// <summary>
/// Launcher-style workspaces: each profile can mark which IRC channel buffers
/// to bring into focus (connect networks if needed).
/// </summary>
public static class WorkspaceService
{
    /// <summary>
    /// Caps applied on both load and save: extra workspaces, and extra targets within a workspace,
    /// are dropped in order.
    /// </summary>
    private const int MaxWorkspaces = 256;
    private const int MaxTargetsPerWorkspace = 512;

    /// <summary>
    /// The file sits under AppProfilePaths.RootPath. The path is computed once, when the class is
    /// first used.
    /// </summary>
    private static readonly string FilePath = Path.Combine(AppProfilePaths.RootPath, "workspaces.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static List<WorkspaceDefinition> Load()
    {
        try
        {
            // The read is limited to 16 * 1024 * 1024 = 16,777,216 bytes. If the helper reports
            // failure or yields a null list, an empty list is returned instead.
            return JsonFileSafety.TryDeserializeWithLastGood<List<WorkspaceDefinition>>(
                       FilePath,
                       out var list,
                       JsonOptions,
                       maxBytes: 16 * 1024 * 1024) &&
                   list is not null
                ? list.Take(MaxWorkspaces).Select(SanitizeWorkspace).ToList()
                : new();
        }
        catch (Exception ex)
        {
            // On any exception the file path goes to JsonFileSafety.PreserveCorruptFile and the
            // error is logged. Callers get an empty list, never null.
            JsonFileSafety.PreserveCorruptFile(FilePath);
            ErrorLogService.Write("WorkspaceService.Load", ex);
            return new();
        }
    }

    /// <summary>
    /// Discards TrySave's success flag. Callers that must know whether the write succeeded call
    /// TrySave directly.
    /// </summary>
    public static void Save(IEnumerable<WorkspaceDefinition> workspaces)
    {
        TrySave(workspaces);
    }

    public static bool TrySave(IEnumerable<WorkspaceDefinition> workspaces)
    {
        try
        {
            // SanitizeWorkspace changes each passed workspace in place, so the caller's objects
            // lose targets beyond 512. Workspaces past the first 256 are not written.
            var written = workspaces
                .Take(MaxWorkspaces)
                .Select(SanitizeWorkspace)
                .ToList();
            JsonFileSafety.WriteAllTextAtomicWithLastGood(FilePath, JsonSerializer.Serialize(written, JsonOptions));
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogService.Write("WorkspaceService.Save", ex);
            return false;
        }
    }

    /// <summary>Snapshot the currently joined channel buffers as workspace targets.</summary>
    public static WorkspaceDefinition CaptureCurrent(MainViewModel vm, string name)
    {
        // Name.Trim() requires a non-null name.
        var ws = new WorkspaceDefinition { Name = name.Trim() };

        // Networks are visited in group order. For each network, channel names are deduplicated
        // ignoring case, keeping the first spelling, then sorted. For example, buffers #b, #A, #a
        // become #A, #b.
        foreach (var net in vm.NetworkGroups.SelectMany(g => g.Networks))
        {
            var channels = net.Buffers
                .Where(b => b.Kind == BufferKind.Channel)
                .Select(b => b.Name)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (channels.Count == 0)
            {
                // A network with no channel buffers is recorded only while connected, as one
                // empty-channel target. That target makes ActivateAsync connect it without joining
                // anything.
                if (net.State == Core.ConnectionState.Connected)
                {
                    ws.Targets.Add(TargetFor(net, ""));
                }

                continue;
            }

            foreach (var channel in channels)
            {
                ws.Targets.Add(TargetFor(net, channel));
            }
        }

        CapturePreferredTarget(vm, ws);

        return ws;
    }

    /// <summary>Replace targets from the live client.</summary>
    public static void UpdateFromCurrent(MainViewModel vm, WorkspaceDefinition ws)
    {
        // Only the targets and the preferred fields are copied back. ws.Name and the workspace
        // object itself stay as they were.
        var captured = CaptureCurrent(vm, ws.Name);
        ws.Targets = captured.Targets;
        ws.PreferredNetworkName = captured.PreferredNetworkName;
        ws.PreferredNetworkHost = captured.PreferredNetworkHost;
        ws.PreferredChannel = captured.PreferredChannel;
    }

    public static void CapturePreferredTarget(MainViewModel vm, WorkspaceDefinition ws)
    {
        var active = vm.ActiveBuffer;
        if (active is null)
        {
            ws.PreferredNetworkName = "";
            ws.PreferredNetworkHost = "";
            ws.PreferredChannel = "";
            return;
        }

        ws.PreferredNetworkName = active.Network.Profile.Name ?? "";
        ws.PreferredNetworkHost = active.Network.Profile.Host ?? "";
        // A server or query buffer records the network with an empty channel, which
        // FocusPreferredAsync treats as "show the server buffer".
        ws.PreferredChannel = active.Kind == BufferKind.Channel ? active.Name : "";
    }

    /// <summary>
    /// A null target clears the preference. Otherwise the target's three fields are copied as-is,
    /// without trimming.
    /// </summary>
    public static void SetPreferredTarget(WorkspaceDefinition ws, WorkspaceTarget? target)
    {
        if (target is null)
        {
            ws.PreferredNetworkName = "";
            ws.PreferredNetworkHost = "";
            ws.PreferredChannel = "";
            return;
        }

        ws.PreferredNetworkName = target.NetworkName;
        ws.PreferredNetworkHost = target.NetworkHost;
        ws.PreferredChannel = target.Channel;
    }

    /// <summary>
    /// A blank preferred host matches any host. Name and channel must match ignoring case, with a
    /// null channel equal to "". For example, preference ("Net", "", "#x") matches target ("net",
    /// "irc.host", "#X").
    /// </summary>
    public static bool IsPreferredTarget(WorkspaceDefinition ws, WorkspaceTarget target) =>
        string.Equals(ws.PreferredNetworkName, target.NetworkName, StringComparison.OrdinalIgnoreCase) &&
        (string.IsNullOrWhiteSpace(ws.PreferredNetworkHost) ||
         string.Equals(ws.PreferredNetworkHost, target.NetworkHost, StringComparison.OrdinalIgnoreCase)) &&
        string.Equals(ws.PreferredChannel ?? "", target.Channel ?? "", StringComparison.OrdinalIgnoreCase);

    public static async Task<bool> FocusPreferredAsync(
        MainViewModel vm,
        WorkspaceDefinition workspace,
        CancellationToken cancellationToken = default)
    {
        // With neither a name nor a host there is nothing to resolve, so the method returns false
        // without touching the view model.
        if (string.IsNullOrWhiteSpace(workspace.PreferredNetworkName) &&
            string.IsNullOrWhiteSpace(workspace.PreferredNetworkHost))
        {
            return false;
        }

        var target = new WorkspaceTarget
        {
            NetworkName = workspace.PreferredNetworkName,
            NetworkHost = workspace.PreferredNetworkHost,
            Channel = workspace.PreferredChannel
        };

        var net = ResolveNetwork(vm, target);
        if (net is null || !IsConfiguredLiveNetwork(vm, net))
        {
            return false;
        }

        // A generation is captured only if the network is already connected. For a network that is
        // still connecting, stale-session checks are skipped.
        var sessionGeneration = net.State == Core.ConnectionState.Connected
            ? net.CaptureLiveSessionGeneration()
            : (long?)null;

        if (!string.IsNullOrWhiteSpace(workspace.PreferredChannel))
        {
            // Polls up to 20 times at 100 ms, about two seconds, for the channel buffer to appear
            // after a join.
            const int attempts = 20;
            for (var i = 0; i < attempts; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsConfiguredLiveNetwork(vm, net))
                {
                    return false;
                }

                if (sessionGeneration is { } generation && !net.IsLiveSessionCurrent(generation))
                {
                    return false;
                }

                var buffer = net.Buffers.FirstOrDefault(b =>
                    b.Kind == BufferKind.Channel &&
                    string.Equals(b.Name, workspace.PreferredChannel, StringComparison.OrdinalIgnoreCase));

                // Clearing InfoNetwork and InfoGroup before setting ActiveBuffer moves the view
                // from any info pane to the buffer. Retired buffers are passed over until a live
                // one appears.
                if (buffer is not null && !buffer.IsRetired)
                {
                    vm.InfoNetwork = null;
                    vm.InfoGroup = null;
                    vm.ActiveBuffer = buffer;
                    return true;
                }

                await Task.Delay(100, cancellationToken);
            }
        }

        // When the channel never shows up, or none was preferred, the method falls back to the
        // network's server buffer after rechecking the network.
        if (!IsConfiguredLiveNetwork(vm, net))
        {
            return false;
        }

        // A reconnect since the start makes the fallback fail. This check applies only when a
        // generation was captured and the network is connected now.
        if (sessionGeneration is { } finalGeneration &&
            net.State == Core.ConnectionState.Connected &&
            !net.IsLiveSessionCurrent(finalGeneration))
        {
            return false;
        }

        vm.InfoNetwork = null;
        vm.InfoGroup = null;
        vm.ActiveBuffer = net.ServerBuffer;
        return true;
    }

    /// <summary>
    /// Null profile fields become "", and the channel is trimmed, so stored targets never hold
    /// null.
    /// </summary>
    public static WorkspaceTarget TargetFor(NetworkViewModel net, string channel) => new()
    {
        NetworkName = net.Profile.Name ?? "",
        NetworkHost = net.Profile.Host ?? "",
        Channel = channel?.Trim() ?? ""
    };

    /// <summary>
    /// Tries three matches in turn, each taking the first network in group order. The first needs
    /// name and host, both non-blank. The second needs the name only. The third needs the host
    /// only. For example, a target "Libera"/"irc.old" resolves to a network "Libera"/"irc.new"
    /// through the name match. If both fields are blank, the result is null.
    /// </summary>
    public static NetworkViewModel? ResolveNetwork(MainViewModel vm, WorkspaceTarget target)
    {
        var nets = vm.NetworkGroups.SelectMany(g => g.Networks).ToList();
        var exact = nets.FirstOrDefault(n =>
            !string.IsNullOrWhiteSpace(target.NetworkName) &&
            !string.IsNullOrWhiteSpace(target.NetworkHost) &&
            string.Equals(n.Profile.Name, target.NetworkName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(n.Profile.Host, target.NetworkHost, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
        {
            return exact;
        }

        var byName = nets.FirstOrDefault(n =>
            !string.IsNullOrWhiteSpace(target.NetworkName) &&
            string.Equals(n.Profile.Name, target.NetworkName, StringComparison.OrdinalIgnoreCase));
        if (byName is not null)
        {
            return byName;
        }

        return nets.FirstOrDefault(n =>
            !string.IsNullOrWhiteSpace(target.NetworkHost) &&
            string.Equals(n.Profile.Host, target.NetworkHost, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Guards against a network that was retired, or removed from every group, while an await was
    /// pending.
    /// </summary>
    private static bool IsConfiguredLiveNetwork(MainViewModel vm, NetworkViewModel network) =>
        !network.IsRetired &&
        vm.NetworkGroups.Any(group => group.Networks.Contains(network));

    /// <summary>
    /// Returns how many networks this call brought up, how many channel joins were confirmed, and
    /// how many targets could not be served. Cancellation surfaces as OperationCanceledException.
    /// </summary>
    public static async Task<(int Connected, int Joined, int Missing)> ActivateAsync(
        MainViewModel vm,
        WorkspaceDefinition workspace,
        CancellationToken cancellationToken = default,
        IProgress<string>? progress = null)
    {
        var connected = 0;
        var joined = 0;
        var missing = 0;
        var channelTargetCount = workspace.Targets.Count(t => !string.IsNullOrWhiteSpace(t.Channel));
        var channelTargetIndex = 0;

        // Targets are handled one network at a time. The "\n" separator keeps "ab"+"c" and
        // "a"+"bc" in separate groups. Each group is resolved through its first target.
        foreach (var group in workspace.Targets
                     .GroupBy(t => t.NetworkName + "\n" + t.NetworkHost,
                         StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var first = group.First();
            var net = ResolveNetwork(vm, first);
            if (net is null || !IsConfiguredLiveNetwork(vm, net))
            {
                // Every target in the group counts as missing, including empty-channel ones.
                missing += group.Count();
                continue;
            }

            // Recorded before connecting, so only networks this call connects raise the connected
            // count and trigger the login wait.
            var wasConnected = net.State == Core.ConnectionState.Connected;

            if (net.State == Core.ConnectionState.Disconnected)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report($"Connecting {net.Profile.Name}...");
                if (net.IsDisconnectOperationInProgress)
                {
                    // A disconnect still running is given up to 5 seconds to finish before
                    // connecting. If it is still busy after that, the whole group counts as
                    // missing.
                    var disconnectDeadline = DateTimeOffset.Now.AddSeconds(5);
                    while (net.IsDisconnectOperationInProgress &&
                           DateTimeOffset.Now < disconnectDeadline)
                    {
                        await Task.Delay(100, cancellationToken);
                    }

                    if (net.IsDisconnectOperationInProgress)
                    {
                        missing += group.Count();
                        continue;
                    }
                }

                await vm.ConnectAsync(net);
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsConfiguredLiveNetwork(vm, net))
                {
                    missing += group.Count();
                    continue;
                }
            }

            if (net.State != Core.ConnectionState.Connected)
            {
                // deadline holds the moment waiting began. Waiting is capped at 30 seconds from
                // it.
                var deadline = DateTimeOffset.Now;
                var timeoutAt = deadline.AddSeconds(30);
                while (net.State != Core.ConnectionState.Connected && DateTimeOffset.Now < timeoutAt)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Stops early when the network is gone, or when the network and its client are
                    // both disconnected with no connect operation running. This early stop needs
                    // at least 1 second of waiting first, so a connect that has not yet changed
                    // state is not taken as failed.
                    if (!IsConfiguredLiveNetwork(vm, net) ||
                        net.Client.State == Core.ConnectionState.Disconnected &&
                        net.State == Core.ConnectionState.Disconnected &&
                        !vm.IsConnectOperationInProgress(net) &&
                        DateTimeOffset.Now - deadline >= TimeSpan.FromSeconds(1))
                    {
                        break;
                    }

                    progress?.Report($"Waiting for {net.Profile.Name} to finish connecting...");
                    await Task.Delay(100, cancellationToken);
                }
            }

            // Joining needs both the network view and its client to report Connected.
            if (net.State != Core.ConnectionState.Connected ||
                net.Client.State != Core.ConnectionState.Connected ||
                !IsConfiguredLiveNetwork(vm, net))
            {
                missing += group.Count();
                continue;
            }

            if (!wasConnected)
            {
                connected++;
            }

            // Let the client finish login before JOIN (servers reject early JOIN).
            if (!wasConnected && net.Profile.AutoIdentify &&
                !string.IsNullOrWhiteSpace(net.Profile.ServicesPassword) &&
                string.IsNullOrWhiteSpace(net.Profile.SaslUsername) &&
                (!net.Profile.ConnectViaBnc || !net.Profile.BncUseSasl))
            {
                // Waits at most 10 seconds for LastServicesIdentifyAt to be set. After the
                // timeout, joins go ahead anyway.
                var timeoutAt = DateTimeOffset.Now.AddSeconds(10);
                while (net.LastServicesIdentifyAt is null && DateTimeOffset.Now < timeoutAt)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!IsConfiguredLiveNetwork(vm, net) ||
                        net.State != Core.ConnectionState.Connected ||
                        net.Client.State != Core.ConnectionState.Connected)
                    {
                        break;
                    }

                    progress?.Report($"Waiting for {net.Profile.Name} login before joining channels...");
                    await Task.Delay(100, cancellationToken);
                }
            }

            await Task.Yield();
            await Task.Delay(250, cancellationToken);
            // Captured after a 250 ms pause. Every later check compares against it, so a reconnect
            // during the joins stops the remaining targets of this group.
            var sessionGeneration = net.CaptureLiveSessionGeneration();

            foreach (var target in group)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsConfiguredLiveNetwork(vm, net) ||
                    !net.IsLiveSessionCurrent(sessionGeneration))
                {
                    break;
                }

                // Empty-channel targets only make the network connect. They are not counted as
                // joined or missing.
                var channel = target.Channel?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(channel))
                {
                    continue;
                }

                // The index runs across all groups, so the progress text shows, for example, (3/7)
                // over the whole workspace.
                channelTargetIndex++;
                progress?.Report(channelTargetCount > 0
                    ? $"Joining {channel} on {net.Profile.Name} ({channelTargetIndex}/{channelTargetCount})..."
                    : $"Joining {channel} on {net.Profile.Name}...");
                await Task.Yield();

                // A channel the client is already on counts as neither joined nor missing. It also
                // skips the pause between joins.
                if (net.Client.IsOnChannel(channel))
                {
                    continue;
                }

                try
                {
                    var confirmedJoined = false;
                    // Up to 3 JOIN attempts, each followed by up to 4 seconds of 100 ms polls.
                    // Between attempts there is a 750 ms pause, so one channel can take about 3×4
                    // + 2×0.75 = 13.5 seconds.
                    const int attempts = 3;
                    for (var attempt = 1; attempt <= attempts && !confirmedJoined; attempt++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (!IsConfiguredLiveNetwork(vm, net) ||
                            !net.IsLiveSessionCurrent(sessionGeneration) ||
                            net.State != Core.ConnectionState.Connected ||
                            net.Client.State != Core.ConnectionState.Connected)
                        {
                            break;
                        }

                        if (net.Client.IsOnChannel(channel))
                        {
                            confirmedJoined = true;
                            break;
                        }

                        // If JoinKnownChannelAsync returns false, retries stop and the channel
                        // counts as missing.
                        if (!await net.JoinKnownChannelAsync(channel, sessionGeneration))
                        {
                            break;
                        }

                        var joinDeadline = DateTimeOffset.Now.AddSeconds(4);
                        while (!net.Client.IsOnChannel(channel) &&
                               DateTimeOffset.Now < joinDeadline)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            if (!IsConfiguredLiveNetwork(vm, net) ||
                                !net.IsLiveSessionCurrent(sessionGeneration) ||
                                net.State != Core.ConnectionState.Connected ||
                                net.Client.State != Core.ConnectionState.Connected)
                            {
                                break;
                            }

                            await Task.Delay(100, cancellationToken);
                        }

                        confirmedJoined = net.Client.IsOnChannel(channel);
                        if (!confirmedJoined &&
                            attempt < attempts &&
                            IsConfiguredLiveNetwork(vm, net) &&
                            net.IsLiveSessionCurrent(sessionGeneration) &&
                            net.State == Core.ConnectionState.Connected &&
                            net.Client.State == Core.ConnectionState.Connected)
                        {
                            progress?.Report($"Still waiting for {channel} on {net.Profile.Name}; retrying JOIN ({attempt + 1}/{attempts})...");
                            await Task.Delay(750, cancellationToken);
                        }
                    }

                    if (confirmedJoined)
                    {
                        joined++;
                    }
                    else
                    {
                        missing++;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown. Any other exception counts this channel as
                    // missing, and the loop moves on.
                    throw;
                }
                catch
                {
                    missing++;
                }

                // Pauses 100 ms between joins while channel targets remain anywhere in the
                // workspace.
                if (channelTargetIndex < channelTargetCount)
                {
                    await Task.Delay(100, cancellationToken);
                }
            }
        }

        return (connected, joined, missing);
    }

    /// <summary>
    /// Replaces null Targets with an empty list, keeps at most 512 targets, and returns the same
    /// instance it was given.
    /// </summary>
    private static WorkspaceDefinition SanitizeWorkspace(WorkspaceDefinition source)
    {
        source.Targets ??= new();
        source.Targets = source.Targets.Take(MaxTargetsPerWorkspace).ToList();
        return source;
    }
}
