/*
 * Builds a local troubleshooting ZIP from network snapshots and local diagnostic files.
 * CaptureNetworks flattens the network view models into immutable NetworkSnapshot records that
 * hold flags, counts and short labels. CreateAsync then runs Create on the thread pool, and Create
 * writes every text entry into a temporary ZIP beside the destination before moving it into place.
 * The summary builders each read their inputs on their own: the snapshot list, the UI
 * responsiveness log (read by three of them), the error log and the local data categories. Free
 * text that reaches the bundle through the builders passes through SanitizeSingleLine.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using TorreTia.App.ViewModels;

namespace TorreTia.App.Services;

/// <summary>
/// Creates local troubleshooting ZIPs without uploading or exporting chat/account secrets.
/// </summary>
public static class SupportBundleService
{
    /// <summary>
    /// Walks every group and every network inside it, adding one snapshot per network in that order
    /// and repeating the group name on each. An empty group sequence yields an empty list.
    /// </summary>
    public static IReadOnlyList<NetworkSnapshot> CaptureNetworks(IEnumerable<NetworkGroupViewModel> groups)
    {
        var snapshots = new List<NetworkSnapshot>();
        foreach (var group in groups)
        {
            foreach (var vm in group.Networks)
            {
                var profile = vm.Profile;
                // Credentials become booleans. SASL counts as configured when the username is
                // non-blank. Services needs AutoIdentify plus a non-blank account or password.
                // Auto-OPER needs the flag plus a non-blank oper name. An enabled script that has
                // an error counts only toward the error count. A lag of 12.6 ms is stored as 13, a
                // negative lag becomes 0, and a missing lag stays null. Only the disconnect reason
                // is sanitised here.
                snapshots.Add(new NetworkSnapshot(
                    Group: group.Name,
                    Name: profile.Name,
                    Host: profile.Host,
                    Port: profile.Port,
                    UseTls: profile.UseTls,
                    AllowInvalidCert: profile.AllowInvalidCert,
                    AutoConnect: profile.AutoConnect,
                    SaslConfigured: !string.IsNullOrWhiteSpace(profile.SaslUsername),
                    ServicesConfigured: profile.AutoIdentify && (!string.IsNullOrWhiteSpace(profile.ServicesAccount) || !string.IsNullOrWhiteSpace(profile.ServicesPassword)),
                    AutoOperConfigured: profile.AutoOper && !string.IsNullOrWhiteSpace(profile.OperName),
                    ConnectViaBnc: profile.ConnectViaBnc,
                    BncNetworkName: profile.BncNetworkName,
                    BncUseSasl: profile.BncUseSasl,
                    AutoJoinCount: profile.AutoJoinChannels.Count,
                    AlternateServerCount: profile.AlternateServers.Count,
                    // Counts only: never include script contents or the full file list.
                    ScriptCount: vm.ScriptManager.LoadedScripts.Count,
                    ScriptEnabledCount: vm.ScriptManager.LoadedScripts.Count(static s => s.Enabled && s.Error is null),
                    ScriptErrorCount: vm.ScriptManager.LoadedScripts.Count(static s => s.Error is not null),
                    State: vm.State.ToString(),
                    ConnectionQuality: vm.ConnectionQualityLabel,
                    LatencyMs: vm.LastLag is { } lag ? Math.Max(0, (int)Math.Round(lag.TotalMilliseconds)) : null,
                    ReconnectAttempt: vm.CurrentReconnectAttempt,
                    LastDisconnectReason: SanitizeSingleLine(vm.LastDisconnectReason, 300)));
            }
        }

        // The mutable list is returned through the read-only interface, so callers get a fixed
        // sequence to pass to CreateAsync.
        return snapshots;
    }

    /// <summary>
    /// Because the token is also given to Task.Run, a token that is already cancelled cancels the
    /// task before Create starts. After that, Create checks the token between steps, and any
    /// exception it throws surfaces through the returned task.
    /// </summary>
    public static Task CreateAsync(
        string destinationPath,
        IReadOnlyList<NetworkSnapshot> networks,
        string? connectionDiagnostics = null,
        CancellationToken cancellationToken = default)
        => Task.Run(() => Create(destinationPath, networks, connectionDiagnostics, cancellationToken), cancellationToken);

    private static void Create(
        string destinationPath,
        IReadOnlyList<NetworkSnapshot> networks,
        string? connectionDiagnostics,
        CancellationToken cancellationToken)
    {
        // Relative paths resolve against the current directory. GetDirectoryName returns null for
        // a root path, which the blank check skips. A missing parent folder is created.
        var destination = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(destination);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // The temp name is the destination plus ".tmp-" and 32 hex digits, so it lands in the same
        // folder. Concurrent exports to the same target do not share a temp file, and a
        // half-written ZIP never sits at the destination path.
        var tempPath = destination + $".tmp-{Guid.NewGuid():N}";
        try
        {
            // Cancellation is only noticed at these checkpoints, not while an entry is being
            // built. The thrown exception leaves through the finally block, which removes the temp
            // file.
            cancellationToken.ThrowIfCancellationRequested();
            // The using block must close the archive before the move, because disposal finishes
            // writing the ZIP and releases the file.
            using (var zip = ZipFile.Open(tempPath, ZipArchiveMode.Create))
            {
                AddText(zip, "README.txt", BuildReadme());
                cancellationToken.ThrowIfCancellationRequested();
                AddText(zip, "system-info.txt", BuildSystemInfo());
                cancellationToken.ThrowIfCancellationRequested();
                AddText(zip, "network-summary.txt", BuildNetworkSummary(networks));
                AddText(zip, "local-data-summary.txt", BuildLocalDataSummary());
                cancellationToken.ThrowIfCancellationRequested();

                // This one path feeds the raw log copy, the UI summary and the beta summary, and
                // each of them reads the file on its own.
                var responsivenessLog = Path.Combine(AppProfilePaths.RootPath, "ui-responsiveness.log");
                // 1024 * 1024 is 1,048,576 bytes. A larger log contributes only its final MiB.
                AddSafeFileIfPresent(zip, responsivenessLog, "diagnostics/ui-responsiveness.log", maxBytes: 1024 * 1024);
                AddText(zip, "diagnostics/ui-responsiveness-summary.txt", BuildUiResponsivenessSummary(responsivenessLog));
                cancellationToken.ThrowIfCancellationRequested();
                AddText(zip, "beta-health-summary.txt", BuildBetaHealthSummary(networks, responsivenessLog));
                AddText(zip, "connection-health-summary.txt", BuildConnectionHealthSummary(networks));
                AddText(zip, "diagnostics/unexpected-error-summary.txt", BuildUnexpectedErrorSummary());
                // The caller's diagnostics text is written as given, without SanitizeSingleLine. A
                // null or blank value leaves the entry out.
                if (!string.IsNullOrWhiteSpace(connectionDiagnostics))
                    AddText(zip, "diagnostics/connection-diagnostics.txt", connectionDiagnostics);
            }

            // A final check before the move means a cancelled export never replaces an existing
            // bundle at the destination.
            cancellationToken.ThrowIfCancellationRequested();
            // Overwrite is on, so exporting to an existing file name replaces that file.
            JsonFileSafety.MoveWithRetry(tempPath, destination, overwrite: true);
        }
        finally
        {
            // This runs after success as well as failure. Cleanup errors are logged and swallowed,
            // so they cannot fail a finished export or hide the exception that caused the unwind.
            try { JsonFileSafety.DeleteWithRetry(tempPath); }
            catch (Exception ex) { ErrorLogService.Write("Support bundle temporary-file cleanup", ex); }
        }
    }

    /// <summary>
    /// In this raw string literal, each line loses the indentation of the closing quotes, and the
    /// blank line before them leaves a trailing newline.
    /// </summary>
    private static string BuildReadme()
        => """
        TorreTia Support Bundle
        ======================

        This ZIP was created locally by TorreTia for troubleshooting.

        Included:
        - TorreTia / Windows / .NET version information
        - a sanitised network/configuration summary including script health counts (never script contents)
        - local data category sizes (not the data itself)
        - UI responsiveness diagnostics, if they exist
        - a message-free UI responsiveness summary (stall/queue counts only)
        - a compact beta-health summary (connection/script/stall counts only)
        - a connection-health summary (TLS/reconnect/latency/config counts only)
        - an unexpected-error summary (timestamps/sources/counts only; no stack traces)

        Deliberately excluded:
        - IRC chat logs and message text
        - server/SASL/NickServ/oper/ZNC passwords
        - channel keys and post-connect commands
        - TorreTia account/beta tokens
        - scripts/plugins and their contents
        - user notes, aliases, bookmarks, activity history and moderation evidence
        - crash-recovery drafts and raw settings/profile files

        Nothing in this ZIP is uploaded automatically. Review it before sharing.

        """;

    private static string BuildSystemInfo()
    {
        // Version data comes from the executing assembly, and absent file or informational
        // versions print as "unknown".
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var assemblyName = assembly.GetName();
        var fileVersion = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion ?? "unknown";
        var informationalVersion = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";
        // Only this Program Files location is searched, so runtimes installed anywhere else are
        // not listed.
        var desktopRuntimeRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "dotnet",
            "shared",
            "Microsoft.WindowsDesktop.App");

        // Names are filtered to the "8.0." prefix and sorted as text, ignoring case, so "8.0.10"
        // is listed before "8.0.2".
        var installedDesktopRuntimes = SafeEnumerateDirectoryNames(desktopRuntimeRoot)
            .Where(static value => value.StartsWith("8.0.", StringComparison.OrdinalIgnoreCase))
            .OrderBy(static value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var text = new StringBuilder();
        text.AppendLine("TorreTia support diagnostics");
        // Both lines use the round-trip "O" format, which keeps the local offset beside the UTC
        // value.
        text.AppendLine($"Created local: {DateTimeOffset.Now:O}");
        text.AppendLine($"Created UTC:   {DateTimeOffset.UtcNow:O}");
        text.AppendLine();
        text.AppendLine($"Assembly version:      {assemblyName.Version}");
        text.AppendLine($"File version:          {fileVersion}");
        text.AppendLine($"Informational version: {informationalVersion}");
        // This label is a fixed literal and does not change with the assembly metadata above.
        text.AppendLine("Client version:        TorreTia 0.9 Beta RC1c");
        text.AppendLine($"Install/base folder:   {AppContext.BaseDirectory}");
        text.AppendLine();
        text.AppendLine($"OS:                    {RuntimeInformation.OSDescription}");
        text.AppendLine($"OS architecture:       {RuntimeInformation.OSArchitecture}");
        text.AppendLine($"Process architecture:  {RuntimeInformation.ProcessArchitecture}");
        text.AppendLine($"Framework:             {RuntimeInformation.FrameworkDescription}");
        text.AppendLine($"64-bit process:        {Environment.Is64BitProcess}");
        text.AppendLine($"64-bit OS:             {Environment.Is64BitOperatingSystem}");
        text.AppendLine($"Processor count:       {Environment.ProcessorCount}");
        // WorkingSet is in bytes. For example, 157,286,400 bytes prints as 150.0.
        text.AppendLine($"Working set MB:        {Environment.WorkingSet / 1024d / 1024d:F1}");
        text.AppendLine();
        text.AppendLine("Installed Microsoft.WindowsDesktop.App 8.0.x folders:");
        if (installedDesktopRuntimes.Length == 0)
            text.AppendLine("  (none found under Program Files)");
        else
            foreach (var runtime in installedDesktopRuntimes)
                text.AppendLine($"  {runtime}");

        text.AppendLine();
        // Only the presence of the backup is reported, never its path.
        text.AppendLine($"settings.json load recovery backup present: {(AppSettings.SettingsLoadFailedBackupPath is null ? "no" : "yes")}");
        return text.ToString();
    }


    /// <summary>
    /// Keeps only header lines from the last 6000 lines of the error log, which are a timestamp,
    /// two spaces, then a source, and counts entries per source. Other lines are dropped because
    /// they do not fit that shape.
    /// </summary>
    private static string BuildUnexpectedErrorSummary()
    {
        var text = new StringBuilder();
        text.AppendLine("Unexpected application error summary");
        text.AppendLine("====================================");
        text.AppendLine("This summary deliberately excludes exception messages and stack traces.");
        text.AppendLine();

        var path = ErrorLogService.LogPath;
        // A missing log ends the summary early with a fixed note.
        if (!File.Exists(path))
        {
            text.AppendLine("No unexpected-error log is present.");
            return text.ToString();
        }

        try
        {
            var lines = JsonFileSafety.ReadLinesShared(path)
                .TakeLast(6000)
                .ToList();
            var headers = new List<(DateTimeOffset Timestamp, string Source)>();
            foreach (var line in lines)
            {
                // Lines under 28 characters are skipped outright, before any parsing.
                if (line.Length < 28) continue;
                // Splits at the first double space. The timestamp is the text before it and the
                // source is the trimmed text after it, so a line with a blank source is skipped.
                var separator = line.IndexOf("  ", StringComparison.Ordinal);
                if (separator < 0) continue;
                var timestampText = line[..separator].Trim();
                var source = line[(separator + 2)..].Trim();
                if (source.Length == 0) continue;
                // TryParse uses the current culture, so a timestamp in another format drops its
                // line silently. Sources are capped at 120 characters.
                if (DateTimeOffset.TryParse(timestampText, out var timestamp))
                    headers.Add((timestamp, SanitizeSingleLine(source, 120)));
            }

            // The count covers only the sampled tail, not the whole log.
            text.AppendLine($"Recorded entries in sampled log: {headers.Count}");
            if (headers.Count == 0)
            {
                text.AppendLine("No parseable error headers were found.");
                return text.ToString();
            }

            text.AppendLine($"Oldest sampled entry: {headers.Min(static h => h.Timestamp):O}");
            text.AppendLine($"Newest sampled entry: {headers.Max(static h => h.Timestamp):O}");
            text.AppendLine();
            text.AppendLine("Sources:");
            // Sources are grouped ignoring case, with the spelling of the first occurrence shown.
            // Groups are ordered by count descending, then by name, and each count is
            // right-aligned to width 4.
            foreach (var group in headers.GroupBy(static h => h.Source, StringComparer.OrdinalIgnoreCase)
                                         .OrderByDescending(static g => g.Count())
                                         .ThenBy(static g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                text.AppendLine($"  {group.Count(),4}  {group.Key}");
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is written, not its message.
            text.AppendLine($"Could not read the local error log: {ex.GetType().Name}");
        }

        return text.ToString();
    }

    /// <summary>
    /// Networks are numbered from 1 in snapshot order. Each free-text field is capped on output,
    /// and an empty list gets a single note instead.
    /// </summary>
    private static string BuildNetworkSummary(IReadOnlyList<NetworkSnapshot> networks)
    {
        var text = new StringBuilder();
        text.AppendLine("Sanitised network summary");
        text.AppendLine("=========================");
        text.AppendLine("Passwords, account names, nicks, channel names, keys and commands are not included.");
        text.AppendLine();

        if (networks.Count == 0)
        {
            text.AppendLine("No configured networks.");
            return text.ToString();
        }

        for (var i = 0; i < networks.Count; i++)
        {
            var network = networks[i];
            text.AppendLine($"Network {i + 1}");
            text.AppendLine($"  Group:                 {SanitizeSingleLine(network.Group, 120)}");
            text.AppendLine($"  Profile:               {SanitizeSingleLine(network.Name, 120)}");
            text.AppendLine($"  Server:                {SanitizeSingleLine(network.Host, 200)}:{network.Port}");
            text.AppendLine($"  TLS:                   {network.UseTls}");
            text.AppendLine($"  Allow invalid cert:    {network.AllowInvalidCert}");
            text.AppendLine($"  Auto-connect:          {network.AutoConnect}");
            text.AppendLine($"  SASL configured:       {network.SaslConfigured}");
            text.AppendLine($"  Services configured:   {network.ServicesConfigured}");
            text.AppendLine($"  Auto-OPER configured:  {network.AutoOperConfigured}");
            text.AppendLine($"  ZNC/BNC enabled:       {network.ConnectViaBnc}");
            // The BNC network name is printed only when BNC is enabled, so a stale name on a
            // non-BNC profile is not shown.
            text.AppendLine($"  ZNC logical network:   {(network.ConnectViaBnc ? SanitizeSingleLine(network.BncNetworkName, 120) : "(not used)")}");
            text.AppendLine($"  ZNC login via SASL:    {network.BncUseSasl}");
            text.AppendLine($"  Auto-join entry count: {network.AutoJoinCount}");
            text.AppendLine($"  Alternate servers:     {network.AlternateServerCount}");
            text.AppendLine($"  Scripts discovered:    {network.ScriptCount}");
            text.AppendLine($"  Scripts enabled/clean: {network.ScriptEnabledCount}");
            text.AppendLine($"  Script load errors:    {network.ScriptErrorCount}");
            text.AppendLine($"  Current state:         {network.State}");
            text.AppendLine($"  Connection quality:    {SanitizeSingleLine(network.ConnectionQuality, 120)}");
            // A null latency, where no lag was recorded, prints as "unknown".
            text.AppendLine($"  Last latency:          {(network.LatencyMs is { } latency ? latency + " ms" : "unknown")}");
            text.AppendLine($"  Reconnect attempt:     {network.ReconnectAttempt}");
            text.AppendLine($"  Last disconnect:       {SanitizeSingleLine(network.LastDisconnectReason, 300)}");
            text.AppendLine();
        }

        return text.ToString();
    }

    /// <summary>
    /// Reads the last 1200 log lines. Each line is split on tabs, the first field is skipped, and
    /// the rest are split at their first '='. A line ending in
    /// "\tstall_ms=1450\trender_queue_peak=37" adds 1450 to the stalls and 37 to the render peaks.
    /// </summary>
    private static string BuildUiResponsivenessSummary(string path)
    {
        var stallMs = new List<long>();
        var renderQueue = new List<int>();
        var trimQueue = new List<int>();

        try
        {
            if (File.Exists(path))
            {
                foreach (var line in JsonFileSafety.ReadLinesShared(path).TakeLast(1200))
                {
                    // ToDictionary throws on a key repeated within one line (ignoring case). The
                    // catch below then stops the scan, and the values gathered so far are still
                    // summarised.
                    var values = line.Split('\t')
                        .Skip(1)
                        .Select(part => part.Split('=', 2))
                        .Where(parts => parts.Length == 2)
                        .ToDictionary(parts => parts[0], parts => parts[1], StringComparer.OrdinalIgnoreCase);

                    if (values.TryGetValue("stall_ms", out var stallText) && long.TryParse(stallText, out var stall))
                        stallMs.Add(stall);
                    if (values.TryGetValue("render_queue_peak", out var renderText) && int.TryParse(renderText, out var render))
                        renderQueue.Add(render);
                    if (values.TryGetValue("trim_queue_peak", out var trimText) && int.TryParse(trimText, out var trim))
                        trimQueue.Add(trim);
                }
            }
        }
        catch
        {
            // Support bundle export must be best-effort.
        }

        var text = new StringBuilder();
        text.AppendLine("UI responsiveness summary");
        text.AppendLine("=========================");
        text.AppendLine("This summary contains counts/timings/queue sizes only. IRC message text is never parsed or included.");
        text.AppendLine();
        text.AppendLine($"Recorded stalls parsed: {stallMs.Count}");
        // The buckets are cumulative. A 5200 ms stall counts in all three, and a 1450 ms stall
        // counts only in the first.
        text.AppendLine($"Stalls 1 second+: {stallMs.Count(static x => x >= 1000)}");
        text.AppendLine($"Stalls 2 seconds+: {stallMs.Count(static x => x >= 2000)}");
        text.AppendLine($"Stalls 5 seconds+: {stallMs.Count(static x => x >= 5000)}");
        text.AppendLine($"Worst stall: {(stallMs.Count == 0 ? "n/a" : stallMs.Max() + " ms")}");
        // Math.Round rounds halves to even by default, so stalls of 1000 and 2001 average to
        // 1500.5 and print as 1500.
        text.AppendLine($"Average stall: {(stallMs.Count == 0 ? "n/a" : Math.Round(stallMs.Average()) + " ms")}");
        text.AppendLine($"Worst render queue peak: {(renderQueue.Count == 0 ? "n/a" : renderQueue.Max().ToString())}");
        text.AppendLine($"Worst trim queue peak: {(trimQueue.Count == 0 ? "n/a" : trimQueue.Max().ToString())}");
        return text.ToString();
    }

    private static string BuildConnectionHealthSummary(IReadOnlyList<NetworkSnapshot> networks)
    {
        // Invalid-certificate tolerance counts only for TLS profiles. High latency means 1000 ms
        // or more, and null latency is never counted.
        var tlsEnabled = networks.Count(n => n.UseTls);
        var tlsBypass = networks.Count(n => n.UseTls && n.AllowInvalidCert);
        var reconnecting = networks.Count(n => n.ReconnectAttempt > 0);
        var highLatency = networks.Count(n => n.LatencyMs is { } latency && latency >= 1000);
        var bnc = networks.Count(n => n.ConnectViaBnc);
        var sasl = networks.Count(n => n.SaslConfigured);
        var autoOper = networks.Count(n => n.AutoOperConfigured);

        var text = new StringBuilder();
        text.AppendLine("TorreTia Connection Health Summary");
        text.AppendLine("================================");
        text.AppendLine("Counts only. Passwords, account names, channel names/keys and post-connect commands are not included.");
        text.AppendLine();
        text.AppendLine($"Configured networks:              {networks.Count}");
        text.AppendLine($"TLS-enabled networks:             {tlsEnabled}");
        text.AppendLine($"TLS allowing invalid certificate: {tlsBypass}");
        text.AppendLine($"Networks currently reconnecting:  {reconnecting}");
        text.AppendLine($"Networks at 1000 ms+ latency:      {highLatency}");
        text.AppendLine($"ZNC/BNC-enabled networks:          {bnc}");
        text.AppendLine($"SASL configured:                   {sasl}");
        text.AppendLine($"Auto-OPER configured:              {autoOper}");
        text.AppendLine();

        // Only invalid certificates, reconnects and latency produce check lines. BNC, SASL and
        // auto-OPER counts are informational.
        if (tlsBypass > 0)
            text.AppendLine("Check: one or more TLS profiles allow invalid certificates; review whether that is still intentional.");
        if (reconnecting > 0)
            text.AppendLine("Check: one or more networks are in a reconnect cycle.");
        if (highLatency > 0)
            text.AppendLine("Check: one or more connected networks recently measured 1000 ms or more latency.");
        // The all-clear line appears only when none of the three warning counts is non-zero.
        if (tlsBypass == 0 && reconnecting == 0 && highLatency == 0)
            text.AppendLine("No obvious connection-health warning was detected by these lightweight checks.");

        return text.ToString();
    }

    private static string BuildBetaHealthSummary(IReadOnlyList<NetworkSnapshot> networks, string responsivenessPath)
    {
        // State is compared to "Connected" ignoring case. Every other state, including
        // reconnecting, counts as not connected.
        var connected = networks.Count(static n => string.Equals(n.State, "Connected", StringComparison.OrdinalIgnoreCase));
        var disconnected = networks.Count - connected;
        var reconnecting = networks.Count(static n => n.ReconnectAttempt > 0);
        var scriptLoadErrors = networks.Sum(static n => n.ScriptErrorCount);
        var discoveredScripts = networks.Sum(static n => n.ScriptCount);

        var stallDurations = new List<long>();
        try
        {
            if (File.Exists(responsivenessPath))
            {
                // Scans the same last 1200 lines as the UI summary, but without a dictionary. A
                // repeated key therefore does not stop this scan, and its stall count can differ
                // from the other file's count.
                foreach (var line in JsonFileSafety.ReadLinesShared(responsivenessPath).TakeLast(1200))
                {
                    foreach (var part in line.Split('\t').Skip(1))
                    {
                        const string prefix = "stall_ms=";
                        if (!part.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Only the first "stall_ms=" field on a line is used. The break comes
                        // after it whether or not its value parses, so any later stall field on
                        // that line is ignored.
                        if (long.TryParse(part[prefix.Length..], out var ms))
                            stallDurations.Add(ms);
                        break;
                    }
                }
            }
        }
        catch
        {
            // Support bundle export must not fail because an optional diagnostics file is malformed.
        }

        var text = new StringBuilder();
        text.AppendLine("TorreTia Beta Health Summary");
        text.AppendLine("==========================");
        text.AppendLine("Quick local-only health overview for beta troubleshooting.");
        text.AppendLine("No IRC message text, script source, passwords, tokens or channel keys are included.");
        text.AppendLine();
        text.AppendLine($"Configured networks:       {networks.Count}");
        text.AppendLine($"Currently connected:       {connected}");
        text.AppendLine($"Not currently connected:   {disconnected}");
        text.AppendLine($"Reconnect attempt active:  {reconnecting}");
        text.AppendLine($"Scripts discovered:        {discoveredScripts}");
        text.AppendLine($"Script load errors:        {scriptLoadErrors}");
        text.AppendLine($"UI stalls recorded:        {stallDurations.Count}");
        text.AppendLine($"Worst UI stall:            {(stallDurations.Count == 0 ? "n/a" : stallDurations.Max() + " ms")}");
        text.AppendLine();
        text.AppendLine("Interpretation:");
        text.AppendLine("- Non-zero script load errors are worth checking in Script Manager → Diagnostics.");
        text.AppendLine("- Reconnect attempts can explain missing channels or delayed auto-join behaviour.");
        text.AppendLine("- Repeated multi-second UI stalls are worth comparing with diagnostics/ui-responsiveness-summary.txt.");
        return text.ToString();
    }

    /// <summary>
    /// Nothing here catches exceptions. A failure in GetCategories propagates out of Create, which
    /// aborts the export and removes the temp file.
    /// </summary>
    private static string BuildLocalDataSummary()
    {
        var text = new StringBuilder();
        text.AppendLine("Local data size summary");
        text.AppendLine("=======================");
        text.AppendLine("Only category names and byte counts are recorded here; file contents and paths are excluded.");
        text.AppendLine();

        foreach (var category in LocalDataManagementService.GetCategories(default))
            text.AppendLine($"{category.Name}: {category.Bytes:N0} bytes");

        return text.ToString();
    }

    /// <summary>
    /// Writes UTF-8 without a byte-order mark. The writer is disposed before the stream, which
    /// flushes the text into the entry. In create mode only one entry can be open at a time, so
    /// each entry must be closed before the next CreateEntry.
    /// </summary>
    private static void AddText(ZipArchive archive, string entryName, string content)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        using var stream = entry.Open();
        using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        writer.Write(content);
    }

    /// <summary>
    /// Opens the log allowing shared write and delete access, so the app can keep logging during
    /// the copy. The length check uses the FileInfo size taken before the open, while CopyTo reads
    /// to the current end. An exception after CreateEntry leaves the entry in the archive with
    /// whatever had been copied.
    /// </summary>
    private static void AddSafeFileIfPresent(ZipArchive archive, string sourcePath, string entryName, long maxBytes)
    {
        try
        {
            if (!File.Exists(sourcePath)) return;
            var info = new FileInfo(sourcePath);

            var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
            using var source = File.Open(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var destination = entry.Open();

            if (info.Length <= maxBytes)
            {
                source.CopyTo(destination);
            }
            else
            {
                // Seeks back from the end so that only the tail is copied. For a 3 MiB file with a
                // 1 MiB cap, copying starts at the 2 MiB offset, possibly mid-line.
                source.Seek(-maxBytes, SeekOrigin.End);
                source.CopyTo(destination);
            }
        }
        catch
        {
            // Diagnostics must not fail because one optional file cannot be read.
        }
    }

    /// <summary>
    /// Returns at most 2048 bare folder names, with no paths. Any error gives an empty sequence
    /// instead.
    /// </summary>
    private static IEnumerable<string> SafeEnumerateDirectoryNames(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return [];
            // ToArray forces the enumeration inside the try. A deferred query would throw its
            // errors later, outside this catch.
            return Directory.EnumerateDirectories(path)
                .Take(2048)
                .Select(static value => Path.GetFileName(value) ?? string.Empty)
                .Where(static value => !string.IsNullOrWhiteSpace(value))
                .ToArray();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Null or whitespace input becomes "-". CR and LF become spaces before trimming, so
    /// "abc\r\ndef" becomes "abc  def". Tabs are kept. Overlong text is cut and "…" is appended, so
    /// "abcdef" with a limit of 3 becomes "abc…", one character over maxLength.
    /// </summary>
    private static string SanitizeSingleLine(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "-";

        var cleaned = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return cleaned.Length <= maxLength
            ? cleaned
            : cleaned[..maxLength] + "…";
    }

    /// <summary>
    /// An immutable positional record holding the values as captured. Group, Name, Host and
    /// ConnectionQuality are only sanitised when the network summary writes them, so anything else
    /// reading these fields gets the raw strings.
    /// </summary>
    public sealed record NetworkSnapshot(
        string Group,
        string Name,
        string Host,
        int Port,
        bool UseTls,
        bool AllowInvalidCert,
        bool AutoConnect,
        bool SaslConfigured,
        bool ServicesConfigured,
        bool AutoOperConfigured,
        bool ConnectViaBnc,
        string BncNetworkName,
        bool BncUseSasl,
        int AutoJoinCount,
        int AlternateServerCount,
        int ScriptCount,
        int ScriptEnabledCount,
        int ScriptErrorCount,
        string State,
        string ConnectionQuality,
        int? LatencyMs,
        int ReconnectAttempt,
        string LastDisconnectReason);
}
